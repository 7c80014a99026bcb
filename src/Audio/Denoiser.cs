/*
 * Wraps one native rnnoise state that processes fixed 480-sample frames in place. Create installs
 * an import resolver once per assembly, checks the native frame size, and returns null on any
 * failure, so callers must handle a missing denoiser. Measure blends the denoised and dry signal
 * and returns the voice probability. Dispose frees the native state.
 */
using System.Runtime.InteropServices;
using App.Text;

namespace Audio;

// Noise suppression through the native RNNoise library, blended with the dry signal.
public sealed class Denoiser : IAmplitudeMeter, IDisposable
{
    public const int FrameLength = 480;
    public static string? LibraryPath;
    /// <summary>
    /// The runtime accepts only one import resolver per assembly, so this flag prevents a second
    /// registration.
    /// </summary>
    private static bool resolverInstalled;
    private nint state;

    [DllImport("rnnoise", EntryPoint = "rnnoise_create", CallingConvention = CallingConvention.Cdecl)]
    private static extern nint CreateState(nint model);

    [DllImport("rnnoise", EntryPoint = "rnnoise_destroy", CallingConvention = CallingConvention.Cdecl)]
    private static extern void DestroyState(nint state);

    [DllImport("rnnoise", EntryPoint = "rnnoise_process_frame", CallingConvention = CallingConvention.Cdecl)]
    private static extern float ProcessFrame(nint state, float[] output, float[] input);

    [DllImport("rnnoise", EntryPoint = "rnnoise_get_frame_size", CallingConvention = CallingConvention.Cdecl)]
    private static extern int GetFrameSize();

    private readonly float[] input = new float[FrameLength];
    private readonly float[] output = new float[FrameLength];
    public float DryWetMix = 0.3f;

    private Denoiser(nint state)
    {
        this.state = state;
    }

    public static Denoiser? Create()
    {
        try
        {
            if (!resolverInstalled)
            {
                resolverInstalled = true;
                // Loads from LibraryPath for the matching name; IntPtr.Zero tells the runtime to
                // fall back to its default probing.
                NativeLibrary.SetDllImportResolver(typeof(Denoiser).Assembly, (name, assembly, searchPath) =>
                    name == StringTable.CachedText721() && LibraryPath != null && NativeLibrary.TryLoad(LibraryPath, out nint library)
                        ? library
                        : IntPtr.Zero);
            }
            // Measure assumes 480 samples, so any other native frame size is treated as unusable.
            if (GetFrameSize() != FrameLength)
            {
                return null;
            }
            // A zero model pointer requests the library's built-in model.
            nint created = CreateState(IntPtr.Zero);
            return created == IntPtr.Zero ? null : new Denoiser(created);
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Processes only the first 480 samples, so frame must hold at least that many; with a mix of
    /// 0.3, input 1000 and output 200 give 200 + 0.3 × 800 = 440.
    /// </summary>
    public float Measure(Span<short> frame)
    {
        for (int i = 0; i < FrameLength; i++)
        {
            input[i] = frame[i];
        }
        float voiceProbability = ProcessFrame(state, output, input);
        float mix = DryWetMix;
        for (int i = 0; i < FrameLength; i++)
        {
            frame[i] = (short)Math.Clamp(output[i] + mix * (input[i] - output[i]), -32768f, 32767f);
        }
        return voiceProbability;
    }

    /// <summary>
    /// Safe to call twice because the handle is cleared after destruction.
    /// </summary>
    public void Dispose()
    {
        if (state != IntPtr.Zero)
        {
            DestroyState(state);
            state = IntPtr.Zero;
        }
    }
}
