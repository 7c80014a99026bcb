/*
 * An immutable record of a labeled tick span with validity and enabled flags.
 */
namespace Audio;

public sealed record Checkpoint(long StartTicks, long EndTicks, string Label, bool IsValid, bool IsEnabled);
