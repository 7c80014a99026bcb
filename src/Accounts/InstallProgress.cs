/*
 * The progress of an install: the file being fetched, the bytes received so far and the total (-1
 * when unknown).
 */
namespace Accounts;

public sealed record InstallProgress(string Name, long Received, long Total);
