/*
 * Value record of a file's name, length and modification time.
 */
namespace Accounts;

public sealed record FileStamp(string Name, long Length, long Modified);
