/*
 * The result of a sign-up: whether another step is pending, with the two texts the server sent for
 * it; compared by value.
 */
namespace Accounts
{
    public sealed record SignUpResult(ToggleState Pending, string? Scope = null, string? Tag = null);
}
