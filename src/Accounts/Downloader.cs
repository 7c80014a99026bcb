/*
 * Downloads a named asset from an ordered list of mirror roots, moving to the next root when a
 * request fails with a network, timeout or coded error, and throwing the last recorded error once
 * the roots run out. DownloadAsync drives each attempt through DownloadFileAsync, which resumes
 * from the bytes already at the destination path using a Range request, streams into the file,
 * throttles to SpeedLimit and reports progress. When a hash is given, DownloadAsync then checks
 * the finished file with ComputeFileSha256Async. FetchFirstTextAsync and ProbeSizeAsync walk the
 * roots in the same order for a short text body or a HEAD size, and all requests share one
 * HttpClient.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using App.Text;

namespace Accounts;

public sealed class Downloader
{
    private int _retryCount = 2;
    public int RetryCount { get => _retryCount; set => _retryCount = value; }
    /// <summary>
    /// Bytes per second for the throttle in DownloadFileAsync; zero or a negative value turns
    /// throttling off.
    /// </summary>
    public long SpeedLimit { get; set; } = 0;

    private readonly HttpClient _client;

    public Downloader(HttpClient? httpClient = null)
    {
        // The default client does no automatic decompression, so the bytes written are the bytes
        // the server sent. Its overall timeout is infinite, so long downloads are bounded only by
        // cancellation tokens and the 20 s connect limit.
        _client = httpClient ?? new HttpClient(new SocketsHttpHandler
        {
            AutomaticDecompression = DecompressionMethods.None,
            ConnectTimeout = TimeSpan.FromSeconds(20),
        })
        { Timeout = Timeout.InfiniteTimeSpan };

        // A caller-supplied client keeps its own User-Agent; one is added only when none is set.
        if (!_client.DefaultRequestHeaders.UserAgent.Any())
            _client.DefaultRequestHeaders.UserAgent.ParseAdd(StringTable.CachedText96());
    }

    /// <summary>
    /// Strips every trailing slash from root and every leading slash from id before inserting the
    /// separator, so "a//" and "/b" join without doubled slashes.
    /// </summary>
    public static string JoinUrl(string root, string id)
        => root.TrimEnd('/') + StringTable.CachedText97() + id.TrimStart('/');

    public async Task<string> FetchFirstTextAsync(IEnumerable<string> mirrors, string asset, CancellationToken ct = default)
    {
        Exception? lastError = null;
        foreach (var root in mirrors)
        {
            try
            {
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // When this 15 s limit fires, a TaskCanceledException is raised while ct is still
                // live, so the filter below records it and the next mirror is tried.
                cts.CancelAfter(TimeSpan.FromSeconds(15));

                string url = JoinUrl(root, asset);
                // The connector depends on whether the asset already carries a query string, and
                // the random number makes each request URL differ.
                string bust = asset.Contains('?') ? StringTable.CachedText643() : StringTable.CachedText642();
                string cacheBust = $"{StringTable.CachedText644()}{Random.Shared.Next(1, int.MaxValue)}";
                url = url + bust + cacheBust;

                using var resp = await _client.GetAsync(url, cts.Token);
                if (resp.StatusCode == HttpStatusCode.OK)
                {
                    string body = await resp.Content.ReadAsStringAsync(cts.Token);
                    // A 200 body is rejected when it has 100,000 or more characters or starts with
                    // the given prefix. It then falls through to record an error carrying the
                    // status and URL.
                    if (body.Length < 100_000 && !body.TrimStart().StartsWith(StringTable.CachedText645()))
                        return body;
                }

                lastError = new CodedException(StringTable.CachedText1(), $"{(int)resp.StatusCode}{StringTable.CachedText356()}{url}");
            }
            catch (Exception ex) when ((ex is HttpRequestException ||
                ex is TaskCanceledException) && !ct.IsCancellationRequested)
            {
                lastError = ex;
            }
        }

        // With no mirrors, lastError is null and the thrown CodedException carries a null detail.
        throw lastError as CodedException ?? new CodedException(StringTable.CachedText636(), lastError?.Message);
    }

    public async Task<long> ProbeSizeAsync(IEnumerable<string> roots, string id, CancellationToken ct = default)
    {
        foreach (var root in roots)
        {
            using var req = new HttpRequestMessage(HttpMethod.Head, JoinUrl(root, id));
            try
            {
                using var resp = await _client.SendAsync(req, ct);
                // A success without Content-Length counts as a miss, and the next mirror is tried.
                if (resp.IsSuccessStatusCode && resp.Content.Headers.ContentLength is { } len)
                    return len;
            }
            catch (Exception ex) when ((ex is HttpRequestException ||
                ex is TaskCanceledException) && !ct.IsCancellationRequested) { /* try next mirror */ }
        }
        // -1 means no mirror reported a size, the same "unknown" value DownloadAsync takes for
        // expectedSize.
        return -1;
    }

    public async Task DownloadAsync(
        IEnumerable<string> mirrors,
        string asset,
        string destPath,
        long expectedSize = -1,
        string? sha256 = null,
        IProgress<DownloadProgress>? progress = null,
        CancellationToken ct = default)
    {
        Exception? lastError = null;
        foreach (string server in mirrors)
        {
            string url = JoinUrl(server, asset);
            // Caller cancellation and disk-full IO errors escape the filter at once, since
            // another mirror cannot help; other listed failures move on to the next root.
            try
            {
                await DownloadFileAsync(url, destPath, expectedSize, progress, asset, ct);

                if (sha256 is not null)
                {
                    string actual = await ComputeFileSha256Async(destPath, ct);
                    // A mismatch deletes the file and is caught by the filter below, so the
                    // next mirror downloads it afresh.
                    if (!actual.Equals(sha256.ToLowerInvariant(), StringComparison.OrdinalIgnoreCase))
                    {
                        File.Delete(destPath);
                        throw new CodedException(StringTable.CachedText112(), actual);
                    }
                }
                return;
            }
            catch (Exception ex) when ((ex is HttpRequestException || ex is TaskCanceledException
                || ex is CodedException || ex is IOException io && !IsDiskFull(io))
                && !ct.IsCancellationRequested)
            {
                lastError = ex;
            }
        }

        throw lastError as CodedException ?? new CodedException(StringTable.CachedText636(), lastError?.Message);
    }

    private static bool IsDiskFull(IOException ex)
    {
        // Compares the low 16 bits of HResult with two codes; a match stops DownloadAsync from
        // retrying.
        int code = ex.HResult & 0xFFFF;
        return code == 39 || code == 112;
    }

    private async Task<long> DownloadFileAsync(
        string url, string destPath, long expectedSize,
        IProgress<DownloadProgress>? progress, string asset,
        CancellationToken ct)
    {
        // Existing file length is the resume offset.
        long resumeFrom = File.Exists(destPath) ? new FileInfo(destPath).Length : 0;
        // A file already at the expected size, e.g. 5000 of 5000 bytes, returns without any
        // request.
        if (expectedSize >= 0 && resumeFrom == expectedSize && resumeFrom > 0) return expectedSize;

        if (expectedSize >= 0 && resumeFrom > expectedSize)
        {
            File.Delete(destPath);
            resumeFrom = 0;
        }

        using var req = new HttpRequestMessage(HttpMethod.Get, url);
        if (resumeFrom > 0)
            req.Headers.Range = new RangeHeaderValue(resumeFrom, null);

        using var resp = await _client.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);

        long serverTotal;
        // Resuming only counts as applied on 206; a 200 means the server sent the whole body.
        bool rangeApplied = resumeFrom > 0 && resp.StatusCode == HttpStatusCode.PartialContent;

        if (rangeApplied)
        {
            // Content-Range must start exactly at resumeFrom. An unknown complete length ("*")
            // leaves serverTotal at -1.
            if (resp.Content.Headers.ContentRange is not { From: var from, Length: var l } ||
                from != resumeFrom)
                throw new CodedException(StringTable.CachedText639(), null);
            serverTotal = l ?? -1;
        }
        else if (resp.StatusCode == HttpStatusCode.OK)
        {
            // Server ignored range - start from scratch
            serverTotal = resp.Content.Headers.ContentLength ?? -1;
            // The file is then opened with Create, overwriting the partial bytes.
            resumeFrom = 0;
        }
        else
        {
            if (resp.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable && resumeFrom > 0)
            {
                // Deleting the file makes the next mirror's attempt start at zero.
                File.Delete(destPath); // Restart from zero
                throw new CodedException(StringTable.CachedText639(), null);
            }
            throw new CodedException(StringTable.CachedText1(), ((int)resp.StatusCode).ToString());
        }

        if (serverTotal < 0 && expectedSize < 0)
            throw new CodedException(StringTable.CachedText112(), StringTable.CachedText640());

        // expectedSize wins over the server's figure when both are known.
        long total = expectedSize >= 0 ? expectedSize : serverTotal;

        await using var body = await resp.Content.ReadAsStreamAsync(ct);
        await using var fs = new FileStream(destPath, rangeApplied ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024);

        byte[] buf = new byte[64 * 1024];
        long received = resumeFrom;
        Stopwatch sw = Stopwatch.StartNew();
        long startBytes = received;
        long lastReport = 0;

        int n;
        while ((n = await body.ReadAsync(buf, ct)) > 0)
        {
            await fs.WriteAsync(buf.AsMemory(0, n), ct);
            received += n;
            // Resumed at 900 of 1000, a 200-byte chunk gives 1100 and throws after writing.
            // Because the file is then longer than expected, the next attempt deletes it when
            // expectedSize is known.
            if (total >= 0 && received > total)
                throw new CodedException(StringTable.CachedText112(), StringTable.CachedText641());

            // Progress is reported at most about every 250 ms, plus once after the loop.
            if (progress is not null && sw.ElapsedMilliseconds - lastReport > 250)
            {
                lastReport = sw.ElapsedMilliseconds;
                progress.Report(new DownloadProgress(received, total, asset));
            }

            if (SpeedLimit > 0)
            {
                // Bytes received in this call divided by the limit give the time they should have
                // taken. At 1,000,000 B/s, 3,000,000 bytes after 2000 ms wait 1000 ms; waits are
                // capped at 1 s per chunk and skipped at 5 ms or less.
                double waitMs = (double)(received - startBytes) / SpeedLimit * 1000 - sw.ElapsedMilliseconds;
                if (waitMs > 5) await Task.Delay((int)Math.Min(waitMs, 1000), ct);
            }
        }

        progress?.Report(new DownloadProgress(received, total, asset));
        // Returns -1 when the server gave no length; the early return above yields expectedSize
        // instead.
        return serverTotal;
    }

    public static async Task<string> ComputeFileSha256Async(string path, CancellationToken ct = default)
    {
        await using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024, useAsync: true);

        // Hashes the file as a stream rather than loading it whole, and returns lowercase hex.
        var hash = await System.Security.Cryptography.SHA256.HashDataAsync(fs, ct);
        return Convert.ToHexString(hash).ToLowerInvariant();
    }
}
