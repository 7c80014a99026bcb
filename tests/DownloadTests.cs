/*
 * Integration tests that put fixture files behind a local HTTP server and drive Downloader,
 * InstallManager, AudioStreamBuffer and Mp3Stream over real requests. Serve writes files into a
 * fresh folder under Root and returns the matching URL under BaseUrl, so tests never see each
 * other's files. Text, Sha, Zip and TempDir build payloads, lowercase hex digests, in-memory
 * archives and empty local install targets. The tests cover mirror fallback, size probing, hash
 * checks and resuming a partial file, then installs of each package kind, manifest parsing and
 * version ordering, and finally MP3 playback driven by a ServerClock snapshot.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Accounts;
using App.Text;
using Solronia.Core;

namespace Solronia.Tests;

// Runs against nginx (stubs/nginx.conf) serving DOWNLOAD_DIR at DOWNLOAD_URL; each test fills a
// folder of its own there, named by the library's own StringTable members.
public class DownloadTests
{
    /// <summary>
    /// Root and BaseUrl must describe the same content: a file written to Root/folder/name is
    /// expected at BaseUrl + folder + "/" + name. Either can be overridden through its environment
    /// variable.
    /// </summary>
    static readonly string Root = Environment.GetEnvironmentVariable("DOWNLOAD_DIR") ?? "/tmp/solronia-www/www";
    static readonly string BaseUrl = Environment.GetEnvironmentVariable("DOWNLOAD_URL") ?? "http://127.0.0.1:47822/";

    // A served folder with the given files; returns its URL.
    static string Serve(params (string Name, byte[] Data)[] files)
    {
        // The "N" format gives 32 hex digits with no hyphens, so each call gets an unused folder
        // whose name needs no URL escaping.
        var folder = Guid.NewGuid().ToString("N");
        foreach (var (name, data) in files)
        {
            var path = Path.Combine(Root, folder, name);
            // Creating the parent directory lets a file name carry subfolders.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllBytes(path, data);
        }
        // The trailing slash lets callers append file names directly, and the URL is also usable
        // as a mirror base.
        return BaseUrl + folder + "/";
    }

    static byte[] Text(string text) => System.Text.Encoding.UTF8.GetBytes(text);

    /// <summary>
    /// Lowercase hex is the form the install code's results are compared against; one test
    /// upper-cases it to show the expected hash is matched without regard to case.
    /// </summary>
    static string Sha(byte[] data) => Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();

    static byte[] Zip(params string[] names)
    {
        var memory = new MemoryStream();
        // leaveOpen is true so the MemoryStream survives disposal of the archive, which must be
        // disposed first so its directory is written before ToArray copies the bytes. Each entry's
        // content is its own name.
        using (var zip = new ZipArchive(memory, ZipArchiveMode.Create, true))
            foreach (var name in names)
                using (var writer = new StreamWriter(zip.CreateEntry(name).Open())) writer.Write(name);
        return memory.ToArray();
    }

    static string TempDir() => Directory.CreateTempSubdirectory().FullName;

    [Fact]
    public async Task FirstTextFallsBackToNextMirror()
    {
        var url = Serve(("v.txt", Text("1.2\n")));
        var downloader = new Downloader();
        // Joining a base with extra trailing slashes and a name with a leading slash gives plain
        // url + "v.txt" once each StringTable.CachedText97 occurrence is replaced by a single
        // slash.
        Assert.Equal(url + "v.txt", Downloader.JoinUrl(url + "//", "/v.txt").Replace(StringTable.CachedText97(), "/"));
        // The first mirror lacks the file, so the text comes from the second one, and the served
        // trailing newline is kept.
        Assert.Equal("1.2\n", await downloader.FetchFirstTextAsync(new[] { BaseUrl + "missing/", url }, "v.txt"));
        // When every mirror fails, the result is a CodedException rather than null or an empty
        // string.
        var error = await Assert.ThrowsAsync<CodedException>(() => downloader.FetchFirstTextAsync(new[] { BaseUrl + "missing/" }, "v.txt"));
        Assert.Equal(StringTable.CachedText1(), error.ErrorCode);
    }

    [Fact]
    public async Task DownloadChecksHashProbesSizeAndResumes()
    {
        var data = RandomNumberGenerator.GetBytes(200_000);
        var url = Serve(("blob.bin", data));
        var downloader = new Downloader();
        // Probing skips the missing mirror and returns the 200000-byte length; a file missing on
        // every mirror gives -1 instead of an exception.
        Assert.Equal(data.Length, await downloader.ProbeSizeAsync(new[] { BaseUrl + "missing/", url }, "blob.bin"));
        Assert.Equal(-1, await downloader.ProbeSizeAsync(new[] { url }, "none.bin"));

        var dir = TempDir();
        // An expected size of -1 skips the size check, and the upper-cased hash is still accepted.
        await downloader.DownloadAsync(new[] { url }, "blob.bin", Path.Combine(dir, "a"), -1, Sha(data).ToUpperInvariant());
        Assert.Equal(data, File.ReadAllBytes(Path.Combine(dir, "a")));
        Assert.Equal(Sha(data), await Downloader.ComputeFileSha256Async(Path.Combine(dir, "a")));

        // With an expected hash other than the data's, the download throws, the message carries
        // the hash actually computed, and no file is left at the target.
        var wrong = await Assert.ThrowsAsync<CodedException>(() => downloader.DownloadAsync(new[] { url }, "blob.bin", Path.Combine(dir, "b"), -1, new string('0', 64)));
        Assert.Equal(StringTable.CachedText112(), wrong.ErrorCode);
        Assert.Equal(Sha(data), wrong.Message);
        Assert.False(File.Exists(Path.Combine(dir, "b")));
        // A mirror serving other bytes of the right size is followed by one serving the right ones.
        var bad = Serve(("blob.bin", RandomNumberGenerator.GetBytes(data.Length)));
        // The first mirror serves 200000 random bytes, so the size check passes and only the hash
        // check can reject it before the second mirror is tried.
        await downloader.DownloadAsync(new[] { bad, url }, "blob.bin", Path.Combine(dir, "d"), data.Length, Sha(data));
        Assert.Equal(data, File.ReadAllBytes(Path.Combine(dir, "d")));

        // A 1000-byte prefix of the data already sits at the target, and the download must end
        // with the full 200000 bytes and a last report of 200000 of 200000 for "blob.bin".
        File.WriteAllBytes(Path.Combine(dir, "c"), data[..1000]);
        var reports = new List<DownloadProgress>();
        await downloader.DownloadAsync(new[] { url }, "blob.bin", Path.Combine(dir, "c"), data.Length, null, new SyncProgress(reports.Add));
        Assert.Equal(data, File.ReadAllBytes(Path.Combine(dir, "c")));
        Assert.Equal(new DownloadProgress(data.Length, data.Length, "blob.bin"), reports[^1]);
    }

    /// <summary>
    /// Calls the action on the reporting thread, unlike Progress&lt;T&gt;, which posts through a
    /// captured SynchronizationContext, so reports[^1] is already set when DownloadAsync returns.
    /// </summary>
    sealed class SyncProgress(Action<DownloadProgress> report) : IProgress<DownloadProgress>
    {
        public void Report(DownloadProgress value) => report(value);
    }

    [Fact]
    public async Task ExecutableWithArchiveInstallsLocatesAndRemoves()
    {
        var exe = Text("MZ program");
        // Serves a version text, an executable, an archive holding "lib.txt" and a second entry,
        // and the file named by Target.
        var url = Serve((StringTable.CachedText660(), Text("1.0\n")), (StringTable.CachedText655(), exe),
            (StringTable.CachedText656(), Zip("lib.txt", StringTable.CachedText659())), ("extra.dat", Text("extra")));
        var asset = new PackageAsset { Name = "pkg", Kind = StringTable.CachedText98(), Executable = "app.bin", Target = "extra.dat", Mirrors = new[] { url } };
        var dest = TempDir();
        var manager = new InstallManager(new Downloader());
        // The returned version is the served text with its newline trimmed.
        Assert.Equal("1.0", await manager.InstallAsync(asset, dest));
        Assert.Equal(exe, File.ReadAllBytes(Path.Combine(dest, "app.bin")));
        // "lib.txt" is expected under the CachedText658 folder, the other archive entry at the
        // install root, and the CachedText653 folder must not remain afterwards.
        Assert.True(File.Exists(Path.Combine(dest, StringTable.CachedText658(), "lib.txt")));
        Assert.True(File.Exists(Path.Combine(dest, StringTable.CachedText659())));
        Assert.Equal("extra", File.ReadAllText(Path.Combine(dest, "extra.dat")));
        Assert.False(Directory.Exists(Path.Combine(dest, StringTable.CachedText653())));
        // The marker takes its id from the asset Name, and Adopted is false for a folder the
        // manager installed itself.
        Assert.Equal(("pkg", "1.0", false), (InstallManager.ReadMarker(dest)!.Id, InstallManager.ReadMarker(dest)!.Version, InstallManager.ReadMarker(dest)!.Adopted));
        Assert.Empty(await manager.GetChangedFilesAsync(asset, dest));
        File.WriteAllText(Path.Combine(dest, "extra.dat"), "changed!");
        // After extra.dat is overwritten, GetChangedFilesAsync reports it by its relative name.
        Assert.Equal(new[] { "extra.dat" }, await manager.GetChangedFilesAsync(asset, dest));

        // The duplicate and the empty candidate are dropped, leaving dest once.
        Assert.Equal(new[] { dest }, InstallManager.FindInstallFolders(asset, new[] { dest, dest, "" }));
        Assert.Equal(Path.Combine(dest, "app.bin"), InstallManager.CreateLaunchInfo(asset, dest).FileName);
        // A path inside dest given as the third argument makes removal throw, while an empty list
        // lets dest be deleted.
        Assert.Throws<CodedException>(() => InstallManager.RemoveInstallation(asset, dest, new[] { Path.Combine(dest, "inner") }));
        InstallManager.RemoveInstallation(asset, dest, Array.Empty<string>());
        Assert.False(Directory.Exists(dest));

        var adopted = TempDir();
        File.WriteAllBytes(Path.Combine(adopted, "app.bin"), exe);
        // MarkInstalled on a folder filled by hand records Adopted true, and RemoveInstallation
        // then refuses it with CachedText127.
        manager.MarkInstalled(asset, adopted);
        Assert.True(InstallManager.ReadMarker(adopted)!.Adopted);
        var refused = Assert.Throws<CodedException>(() => InstallManager.RemoveInstallation(asset, adopted, Array.Empty<string>()));
        Assert.Equal(StringTable.CachedText127(), refused.ErrorCode);
    }

    [Fact]
    public async Task ExecutableWithoutPeHeaderIsRefused()
    {
        // The executables that install elsewhere start with "MZ"; this one does not, and the
        // install fails with CachedText433.
        var url = Serve((StringTable.CachedText660(), Text("1.0")), (StringTable.CachedText655(), Text("not a program")));
        var asset = new PackageAsset { Name = "pkg", Kind = StringTable.CachedText98(), Executable = "app.bin", Target = "", Mirrors = new[] { url } };
        var error = await Assert.ThrowsAsync<CodedException>(() => new InstallManager(new Downloader()).InstallAsync(asset, TempDir()));
        Assert.Equal(StringTable.CachedText433(), error.ErrorCode);
    }

    // The manifest's version is read from a fixed offset (8) into its hidden header prefix.
    static (string Version, string Manifest) Manifest(params (string Dir, byte[] Data, string Rel)[] files)
    {
        var header = StringTable.CachedText123() + "2.0";
        // Each file line is "dir sha size rel", separated by spaces; the data "x" gives size 1.
        // The lines sit between the CachedText121 and CachedText122 markers, with the header
        // second.
        var lines = files.Select(f => $"{f.Dir} {Sha(f.Data)} {f.Data.Length} {f.Rel}");
        return (header[8..], string.Join("\n", new[] { StringTable.CachedText121(), header }.Concat(lines).Append(StringTable.CachedText122())));
    }

    [Fact]
    public async Task ManifestPackageInstallsChangedFilesOnly()
    {
        var setup = Text("MZ setup");
        var data = Text("data file");
        var (version, manifest) = Manifest((StringTable.CachedText124(), setup, "setup.bin"), (StringTable.CachedText125(), data, "a/b.txt"), (StringTable.CachedText125(), data, "c.txt"));
        // The version text has a second token that the version must ignore. Blobs are served under
        // CachedText651 plus their hash, so the two files with identical data share one blob.
        var url = Serve((StringTable.CachedText660(), Text(version + " extra\n")), (StringTable.CachedText649(), Text(manifest)),
            (StringTable.CachedText651() + Sha(setup), setup), (StringTable.CachedText651() + Sha(data), data));
        var asset = new PackageAsset { Name = "pkg", Kind = StringTable.CachedText99(), Target = "", Mirrors = new[] { url } };
        var dest = TempDir();
        var manager = new InstallManager(new Downloader());
        Assert.Equal(version, await manager.InstallAsync(asset, dest));
        Assert.Equal(data, File.ReadAllBytes(Path.Combine(dest, "a", "b.txt")));
        Assert.Equal(data, File.ReadAllBytes(Path.Combine(dest, "c.txt")));
        Assert.Equal(setup, File.ReadAllBytes(Path.Combine(dest, "setup.bin")));
        Assert.Equal(version, InstallManager.ReadMarker(dest)!.Version);
        // The edit keeps the length and changes only the content, so detection must come from the
        // hash. It is reported by its manifest path "a/b.txt", and a second install restores it.
        File.WriteAllText(Path.Combine(dest, "a", "b.txt"), "data filE");
        Assert.Equal(new[] { "a/b.txt" }, await manager.GetChangedFilesAsync(asset, dest));
        await manager.InstallAsync(asset, dest);
        Assert.Empty(await manager.GetChangedFilesAsync(asset, dest));
    }

    [Fact]
    public async Task SourceArchivePackageUnpacksIntoInstallFolder()
    {
        // The version text's second token names the archive to fetch, and its "sub/" entry must
        // keep its folder when unpacked.
        var url = Serve((StringTable.CachedText660(), Text("3.1 src.zip\n")), ("src.zip", Zip(StringTable.CachedText663(), "sub/" + StringTable.CachedText663())));
        var asset = new PackageAsset { Name = "pkg", Kind = StringTable.CachedText100(), Target = "", Mirrors = new[] { url } };
        var dest = TempDir();
        Assert.Equal("3.1", await new InstallManager(new Downloader()).InstallAsync(asset, dest));
        Assert.True(File.Exists(Path.Combine(dest, StringTable.CachedText663())));
        Assert.True(File.Exists(Path.Combine(dest, "sub", StringTable.CachedText663())));
        Assert.Equal("3.1", InstallManager.ReadMarker(dest)!.Version);
        var unsupported = new PackageAsset { Kind = "other", Mirrors = new[] { url } };
        // A Kind matching no known kind is rejected with CachedText652 before anything is
        // installed.
        Assert.Equal(StringTable.CachedText652(), (await Assert.ThrowsAsync<CodedException>(() => new InstallManager(new Downloader()).InstallAsync(unsupported, dest))).ErrorCode);
    }

    [Fact]
    public void ParseManifestAcceptsWellFormedAndRejectsMalformed()
    {
        var data = Text("x");
        var (version, good) = Manifest((StringTable.CachedText125(), data, "dir/x.txt"));
        // ParseManifest returns a nullable struct whose Files are (dir, sha, size, rel) tuples;
        // each malformed case below yields null.
        var parsed = InstallManager.ParseManifest(good)!.Value;
        Assert.Equal(version, parsed.Version);
        Assert.Equal((StringTable.CachedText125(), Sha(data), 1L, "dir/x.txt"), parsed.Files.Single());
        Assert.Null(InstallManager.ParseManifest(good.Replace(StringTable.CachedText121(), "x")));
        // The rejected cases are a missing start marker, a hash of the wrong length, an absolute
        // path, a backslash, an unknown dir, and a second CachedText124 entry.
        Assert.Null(InstallManager.ParseManifest(good.Replace(Sha(data), "abc")));
        Assert.Null(InstallManager.ParseManifest(Manifest((StringTable.CachedText125(), data, "/abs")).Manifest));
        Assert.Null(InstallManager.ParseManifest(Manifest((StringTable.CachedText125(), data, "a\\b")).Manifest));
        Assert.Null(InstallManager.ParseManifest(Manifest(("other", data, "a")).Manifest));
        Assert.Null(InstallManager.ParseManifest(Manifest((StringTable.CachedText124(), data, "a"), (StringTable.CachedText124(), data, "b")).Manifest));
        // An empty segment, or a segment equal to CachedText143, makes a relative path unsafe.
        Assert.False(InstallManager.IsSafeRelativePath("a//b"));
        Assert.False(InstallManager.IsSafeRelativePath("a/" + StringTable.CachedText143()));
    }

    [Fact]
    public void VersionsCompareNumericallyAndDecideUpdates()
    {
        // Segments compare as numbers, so "0.10" is newer than "0.9" although it sorts lower as a
        // string.
        Assert.True(InstallManager.CompareVersions("0.10", "0.9") > 0);
        // Surrounding whitespace is ignored, and a "beta" suffix sorts before "rc".
        Assert.Equal(0, InstallManager.CompareVersions(" 1.2 ", "1.2"));
        Assert.True(InstallManager.CompareVersions("1.2-beta", "1.2-rc") < 0);
        // A missing marker or an empty recorded version always needs an update, and an equal
        // version never does.
        Assert.True(InstallManager.NeedsUpdate(null, "1.0"));
        Assert.True(InstallManager.NeedsUpdate(new InstallMarker("p", "", false, 0), "1.0"));
        Assert.True(InstallManager.NeedsUpdate(new InstallMarker("p", "1.0", false, 0), "1.1"));
        Assert.False(InstallManager.NeedsUpdate(new InstallMarker("p", "1.1", false, 0), "1.1"));
    }

    [Fact]
    public async Task Mp3StreamsThroughAudioStreamBufferAtItsRate()
    {
        // tone.mp3 is read from the data folder of the test output directory.
        var mp3 = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "data", "tone.mp3"));
        var folder = Serve(("tone.mp3", mp3), ("next.mp3", mp3));
        var url = folder + "tone.mp3";
        var http = new HttpClient();
        // The buffer gets an opener taking (url, position, token), so tests can swap in delayed or
        // failing opens.
        using var buffer = new AudioStreamBuffer((u, position, ct) => Mp3Stream.OpenAsync(http, new Uri(u), position, ct));
        var clock = new ServerClock();
        // The snapshot sets CachedText339 to 0 and puts the track URL under
        // CachedText343/CachedText14, and is applied at the current time.
        clock.ApplySnapshot(new JsonObject { [StringTable.CachedText339()] = 0, [StringTable.CachedText343()] = new JsonObject { [StringTable.CachedText14()] = url } }, ServerClock.UtcNowMilliseconds());
        await buffer.PumpSourceAsync(clock);
        Assert.Equal(url, buffer.GetCurrentUrl());
        var samples = new float[4096];
        float peak = 0;
        // Decoding fills the buffer in the background, so this polls up to 300 reads 10 ms apart
        // until a sample exceeds 0.1.
        for (int i = 0; i < 300 && peak < 0.1f; i++)
        {
            buffer.ReadSamples(samples, 0, samples.Length);
            peak = samples.Max(Math.Abs);
            await Task.Delay(10);
        }
        Assert.True(peak > 0.1f);
        // The fixture is a 22050 Hz mono file.
        Assert.Equal((22050, 1), (buffer.GetSampleRate(), buffer.GetChannels()));
        Assert.Equal(Phase.Playing, buffer.GetState());
        for (int i = 0; i < 300 && buffer.GetState() != Phase.Ended; i++)
        {
            buffer.ReadSamples(samples, 0, samples.Length);
            await Task.Delay(10);
        }
        // Once playback ends, 23616 frames have been produced and LastError holds CachedText3.
        Assert.Equal((23616L, StringTable.CachedText3()), (buffer.TotalFramesProduced, buffer.LastError));
        clock.IsPaused = true;
        // Pumping with a paused clock returns the buffer to Idle.
        await buffer.PumpSourceAsync(clock);
        Assert.Equal(Phase.Idle, buffer.GetState());

        // A track change that arrives while a session is still opening is played once that open ends.
        var gate = new TaskCompletionSource();
        using var gated = new AudioStreamBuffer(async (u, position, ct) => { await gate.Task; return await Mp3Stream.OpenAsync(http, new Uri(u), position, ct); });
        clock.IsPaused = false;
        // This open blocks on the gate and is not awaited, so the next pump arrives while it is
        // still pending.
        var opening = gated.PumpSourceAsync(clock);
        await gated.PumpSourceAsync(new ServerClock { TrackId = folder + "next.mp3", ClockOffset = clock.ClockOffset });
        gate.SetResult();
        await opening;
        Assert.Equal(folder + "next.mp3", gated.GetCurrentUrl());

        // Opening at 500 ms must give samples and a position already past 500.
        using var direct = await Mp3Stream.OpenAsync(http, new Uri(url), 500);
        Assert.True(direct.ReadSamples(samples, 0, samples.Length) > 0);
        Assert.True(direct.PositionMs > 500);
        await Assert.ThrowsAsync<Audio.ApiException>(() => Mp3Stream.OpenAsync(http, new Uri(url + ".missing"), 0));

        // An open cancelled once its response arrived gives the connection back, so the next open
        // on a one-connection client goes through.
        var cancel = new CancellationTokenSource();
        var single = new HttpClient(new CancelOnResponse(cancel));
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => Mp3Stream.OpenAsync(single, new Uri(url), 0, cancel.Token));
        // The 5-second token bounds the wait, so a connection that was never released fails the
        // test instead of hanging it.
        using var after = await Mp3Stream.OpenAsync(single, new Uri(url), 0, new CancellationTokenSource(5000).Token);
    }

    /// <summary>
    /// Sends through a handler limited to one connection per server and cancels the caller's token
    /// right after a response arrives.
    /// </summary>
    sealed class CancelOnResponse(CancellationTokenSource cancel) : DelegatingHandler(new SocketsHttpHandler { MaxConnectionsPerServer = 1 })
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            var response = await base.SendAsync(request, ct);
            cancel.Cancel();
            return response;
        }
    }
}
