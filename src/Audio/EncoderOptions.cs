/*
 * Holds mutable capture and encode settings, with defaults set by the field initializers.
 */
namespace Audio;

/// <summary>Settings for the capture and encode pipeline.</summary>
public sealed class EncoderOptions
{
    public bool HearMyself;
    public bool EnableDucking;
    public bool EnablePanning;
    public const int DefaultBitrateKbps = 96;
    public TalkMode Mode = TalkMode.Always;
    public double ThresholdDb = -45;
    public bool EnableDenoise = true;
    public bool EnableNormalize = true;
    public int BitrateKbps = 32;
    public int InputVolume = 100;
    public int OutputVolume = 100;
    public bool EnableAutoBitrate = true;
    public bool EnableStereoInput = true;
}
