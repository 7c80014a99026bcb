/*
 * An immutable value holding an expiry, a serial number and a subject.
 */
namespace Accounts
{
    public readonly record struct Lease(long ExpiresAt, long Serial, string Subject);
}
