/*
 * Holds mutable capture and encode settings, with defaults set by the field initializers.
 */
namespace Audio;

/// <summary>Settings for the capture and encode pipeline.</summary>
public sealed class EncoderOptions
{
    public bool UseVbr;
    public bool UseDtx;
    public bool UseFec;
    public const int DefaultBitrateKbps = 96;
    public Alignment Mode = Alignment.Right;
    public double ThresholdDb = -45;
    public bool EnableDenoise = true;
    public bool EnableNormalize = true;
    public int MinBitrate = 32;
    public int Quality = 100;
    public int MaxBitrate = 100;
    public bool EnableAutoGain = true;
    public bool EnableLimiter = true;
}
