/*
 * A result record where Code is required and every other member has a default.
 */
namespace Audio;

public sealed record Outcome(
    Slot Code,
    string Reason = "",
    ItemOptions? Options = null,
    Checkpoint? Checkpoint = null,
    byte[]? Payload = null,
    bool IsRetryable = false);
