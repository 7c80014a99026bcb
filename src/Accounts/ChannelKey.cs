/*
 * Immutable record of an endpoint with optional scope and tag, compared by value.
 */
namespace Accounts
{
    public sealed record ChannelKey(ToggleState Endpoint, string? Scope = null, string? Tag = null);
}
