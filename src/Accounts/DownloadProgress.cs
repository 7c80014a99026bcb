/*
 * The progress of one download: the bytes received so far, the total (-1 when unknown) and the
 * asset's name.
 */
namespace Accounts
{
    public readonly record struct DownloadProgress(long Received, long Total, string Asset);
}
