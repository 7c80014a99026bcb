/*
 * Stand-in for the native rnnoise library: the four functions that src/Audio/Denoiser.cs imports,
 * on 480-sample frames. It tracks a noise floor (the frame energy's running minimum, rising slowly),
 * attenuates each frame by a Wiener-like gain computed from that floor, and returns a voice
 * probability from the frame's signal-to-noise ratio. Build: gcc -shared -fPIC -O2 -o librnnoise.so rnnoise.c -lm
 */
#include <math.h>
#include <stdlib.h>

#define FRAME 480

typedef struct { float noise; } DenoiseState;

int rnnoise_get_frame_size(void) { return FRAME; }

DenoiseState *rnnoise_create(void *model) {
    (void)model;
    DenoiseState *st = malloc(sizeof *st);
    if (st) st->noise = 1e2f;
    return st;
}

void rnnoise_destroy(DenoiseState *st) { free(st); }

float rnnoise_process_frame(DenoiseState *st, float *out, const float *in) {
    float energy = 0;
    for (int i = 0; i < FRAME; i++) energy += in[i] * in[i];
    energy = energy / FRAME + 1e-3f;
    /* The floor follows quiet frames at once and loud ones only slowly. */
    st->noise = energy < st->noise ? energy : st->noise * 1.01f;
    float snr = energy / st->noise;
    float gain = 1.0f - 1.0f / snr;
    if (gain < 0) gain = 0;
    for (int i = 0; i < FRAME; i++) out[i] = in[i] * gain;
    float db = 10.0f * log10f(snr);
    return 1.0f / (1.0f + expf(-(db - 6.0f) / 2.0f));
}
