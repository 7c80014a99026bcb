/*
 * Installs, updates, checks and removes an app described by a PackageAsset, with every network
 * fetch going through one Downloader and a JSON marker file in the app folder recording what was
 * put there. InstallAsync fetches the released version, then takes one of three install routes
 * chosen by the asset's Kind. Each route downloads into a stage folder inside the destination,
 * checks that no file it will replace is locked, and only then moves or copies files into place.
 * The marker is written only after all of that succeeds. RemoveInstallation reads the marker back
 * and deletes a folder only when the marker names the asset and its Adopted flag is not set.
 */
using System.Diagnostics;
using System.IO.Compression;
using App.Text;
using Solronia.Core;

namespace Accounts;

/// <summary>
/// Installs, locates and removes the app released by a <see cref="PackageAsset"/>.
/// </summary>
public sealed class InstallManager
{
    public const string MarkerFileName = ".solronia.json";
    public const string StageFolderName = ".solronia_stage";
    /// <summary>
    /// Every network fetch goes through this downloader, which is why the install and check methods
    /// are instance methods while the file-only helpers are static.
    /// </summary>
    readonly Downloader _downloader;

    public InstallManager(Downloader downloader) => _downloader = downloader;

    // -- The marker that tells us what is sitting in a folder ---------------

    /// <summary>Reads the marker, or null when there is none / it cannot be read.</summary>
    public static InstallMarker? ReadMarker(string appDir)
    {
        // Any failure, including a file that is not valid JSON, yields null, so callers treat an
        // unreadable marker the same as a missing one.
        try
        {
            var p = Path.Combine(appDir, StringTable.CachedText118());
            return File.Exists(p)
                ? System.Text.Json.JsonSerializer.Deserialize(File.ReadAllText(p), SolroniaJson.Default.InstallMarker)
                : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Overwrites any existing marker; exceptions from the write propagate to the caller.
    /// </summary>
    public static void WriteMarker(string appDir, InstallMarker m) => File.WriteAllText(
        Path.Combine(appDir, StringTable.CachedText118()),
        System.Text.Json.JsonSerializer.Serialize(m, SolroniaJson.Default.InstallMarker));

    /// <summary>
    /// An asset with an empty Executable never counts as installed anywhere.
    /// </summary>
    public static bool ExecutableExists(PackageAsset asset, string appDir) => asset.Executable.Length > 0 &&
        File.Exists(Path.Combine(appDir, asset.Executable));

    /// <summary>Folders where the app is already installed, in the order of the given places.</summary>
    public static List<string> FindInstallFolders(PackageAsset asset, IEnumerable<string> prefer)
    {
        var o = new List<string>();
        // Places are scanned in the given order, so the result keeps that preference order.
        foreach (var start in prefer.Where(s => !string.IsNullOrEmpty(s)))
        {
            // An exception in one place is swallowed so that an unreadable folder does not stop
            // the search of the rest.
            try
            {
                if (!Directory.Exists(start)) continue;
                var cand = new List<string> { start };
                cand.AddRange(asset.Subfolders.Select(s => Path.Combine(start, s)));
                // Each folder is compared by full path, ignoring case, so reaching the same folder
                // through two places adds it only once.
                foreach (var d in cand)
                    if (ExecutableExists(asset, d) && !o.Contains(Path.GetFullPath(d), StringComparer.OrdinalIgnoreCase))
                        o.Add(Path.GetFullPath(d));
            }
            catch (Exception) { }
        }
        return o;
    }

    /// <summary>
    /// Records a folder the user already had as installed; the executable must be present or this
    /// throws before anything is written.
    /// </summary>
    public void MarkInstalled(PackageAsset asset, string appDir)
    {
        if (!ExecutableExists(asset, appDir))
            throw new CodedException(StringTable.CachedText119(), appDir);
        // Keeps the version from an existing marker, falls back to CachedText3 otherwise, and
        // passes true as the third marker value where InstallAsync passes false.
        WriteMarker(appDir, new InstallMarker(asset.Name, ReadMarker(appDir)?.Version ?? StringTable.CachedText3(),
            true, DateTimeOffset.UtcNow.ToUnixTimeSeconds()));
    }

    // -- Installing and updating --------------------------------------------

    /// <summary>Reads the latest released version.</summary>
    public async Task<string> FetchVersionAsync(PackageAsset asset, CancellationToken ct = default)
    {
        var v = await _downloader.FetchFirstTextAsync(asset.Mirrors, StringTable.CachedText660(), ct);
        // Only the first line of the server text matters; for the CachedText99 and CachedText100
        // kinds it is further cut to its first space-separated word, because ExtractSourceAsync
        // reads an archive name from the second word.
        var line = v.Split('\n')[0].Trim();
        return asset.Kind == StringTable.CachedText99() || asset.Kind == StringTable.CachedText100()
            ? line.Split(' ')[0]
            : line;
    }

    /// <summary>True when an installed version is worth replacing with an available one.</summary>
    public static bool NeedsUpdate(InstallMarker? m, string wanted) =>
        m == null || m.Version.Length == 0 || CompareVersions(wanted, m.Version) > 0;

    /// <summary>Compares two dotted/numeric versions: negative / zero / positive. Numeric
    /// segments compare as numbers ("0.9" is older than "0.10"); anything else falls back to
    /// a plain string compare, which is all we can do with a non-numeric release name.</summary>
    public static int CompareVersions(string a, string b)
    {
        // Splitting on '.', ' ' and '-' makes "1.2-rc" yield the segments 1, 2 and rc.
        var x = a.Trim().Split('.', ' ', '-');
        var y = b.Trim().Split('.', ' ', '-');
        for (var i = 0; i < Math.Max(x.Length, y.Length); i++)
        {
            // A version with fewer segments is padded with CachedText120, so "1.2" against "1.2.3"
            // compares CachedText120 with 3 in the third step.
            var sx = i < x.Length ? x[i] : StringTable.CachedText120();
            var sy = i < y.Length ? y[i] : StringTable.CachedText120();
            // Numbers compare by value: "0.9" against "0.10" gives 9 against 10, so the result is
            // negative. If either side is not a number, an ordinal string compare is used, so
            // "rc1" against "rc2" is also negative.
            int r = long.TryParse(sx, out var nx) && long.TryParse(sy, out var ny)
                ? nx.CompareTo(ny)
                : string.CompareOrdinal(sx, sy);
            if (r != 0) return Math.Sign(r);
        }
        return 0;
    }

    /// <summary>Downloads and installs the latest release into <paramref name="destDir"/>,
    /// staging the download in a subfolder first.</summary>
    /// <returns>The version now installed.</returns>
    public async Task<string> InstallAsync(PackageAsset asset, string destDir, IProgress<InstallProgress>? p = null, CancellationToken ct = default)
    {
        // Rejects unsupported assets before any folder is created.
        if (!asset.IsSupported)
            throw new CodedException(StringTable.CachedText652(), null);
        Directory.CreateDirectory(destDir);
        // The stage folder lives inside destDir, so the staged files are on the same volume as
        // their final place before File.Move moves them.
        var stageDir = Path.Combine(destDir, StringTable.CachedText653());
        Directory.CreateDirectory(stageDir);
        // The version is fetched before any download, and CommitFilesAsync needs it to check the
        // manifest.
        var version = await FetchVersionAsync(asset, ct);

        // Wraps the caller's progress so that per-file download reports reach it as
        // InstallProgress; it stays null when no progress is wanted.
        var downloadProgress = p == null ? null : new Progress<DownloadProgress>(x => p.Report(new InstallProgress(x.Asset, x.Received, x.Total)));
        // A Kind matching none of the three cases installs nothing here, and only the Target file
        // below is fetched.
        switch (asset.Kind)
        {
            case var s when s == StringTable.CachedText98():
                await SyncArchiveAsync(asset, destDir, stageDir, downloadProgress, ct);
                break;
            case var s when s == StringTable.CachedText99():
                await CommitFilesAsync(asset, destDir, stageDir, version, downloadProgress, ct);
                break;
            case var s when s == StringTable.CachedText100():
                await ExtractSourceAsync(asset, destDir, stageDir, downloadProgress, ct);
                break;
        }
        if (asset.Target.Length > 0)
        {
            // A total of -1 is reported while the size of the Target file is still unknown.
            p?.Report(new InstallProgress(asset.Target, 0, -1));
            var size = await _downloader.ProbeSizeAsync(asset.Mirrors, asset.Target, ct);
            var path = Path.Combine(destDir, asset.Target);
            // The Target file is downloaded only when the server reports a positive size and the
            // local copy does not already have exactly that size.
            if (size > 0 && !(File.Exists(path) && new FileInfo(path).Length == size))
                await _downloader.DownloadAsync(asset.Mirrors, asset.Target, path, size, null, downloadProgress, ct);
        }

        // Written only after every download above has succeeded, so a failed install leaves any
        // previous marker as it was.
        WriteMarker(destDir, new InstallMarker(asset.Name, version, false, DateTimeOffset.UtcNow.ToUnixTimeSeconds()));
        // A stage folder that cannot be deleted is left behind without failing an install that has
        // already completed.
        try { Directory.Delete(stageDir, true); }
        catch (IOException) { }
        p?.Report(new InstallProgress(StringTable.CachedText654(), 1, 1));
        return version;
    }

    /// <summary>Downloads the executable and, when the server has one, its companion archive
    /// into <paramref name="stageDir"/>, then moves them into <paramref name="targetDir"/>.</summary>
    async Task SyncArchiveAsync(PackageAsset asset, string targetDir, string stageDir, IProgress<DownloadProgress>? p, CancellationToken ct)
    {
        var exe = Path.Combine(stageDir, StringTable.CachedText655());
        var archive = Path.Combine(stageDir, StringTable.CachedText656());
        // The companion archive is optional: a size of zero or less from the probe means it is
        // skipped everywhere below.
        var archiveSize = await _downloader.ProbeSizeAsync(asset.Mirrors, StringTable.CachedText656(), ct);
        var hasArchive = archiveSize > 0;
        if (hasArchive)
            await _downloader.DownloadAsync(asset.Mirrors, StringTable.CachedText656(), archive, archiveSize, null, p, ct);

        var exeSize = await _downloader.ProbeSizeAsync(asset.Mirrors, StringTable.CachedText655(), ct);
        await _downloader.DownloadAsync(asset.Mirrors, StringTable.CachedText655(), exe, exeSize, null, p, ct);
        // Reject a download that is not an executable image before anything in targetDir is
        // touched.
        if (!HasPeHeader(exe))
        {
            File.Delete(exe);
            throw new CodedException(StringTable.CachedText433(), null);
        }

        var unpacked = Path.Combine(stageDir, StringTable.CachedText657());
        if (hasArchive)
        {
            // Clears any leftover extraction from an earlier attempt so old files cannot mix in.
            if (Directory.Exists(unpacked))
                Directory.Delete(unpacked, true);
            ExtractArchive(archive, unpacked);
        }

        var launch = Path.Combine(targetDir, asset.Executable);
        // The lock check comes before any change to targetDir, so a running app makes the whole
        // sync fail with nothing replaced.
        if (File.Exists(launch) && IsFileLocked(launch))
            throw new CodedException(StringTable.CachedText128(), null);

        if (hasArchive)
        {
            var libDir = Path.Combine(targetDir, StringTable.CachedText658());
            // The library folder is replaced as a whole, which removes files dropped from the
            // newer archive.
            if (Directory.Exists(libDir))
                Directory.Delete(libDir, true);
            Directory.Move(unpacked, libDir);
            // Files in the library folder that match CachedText659 are also copied up beside the
            // executable, overwriting older copies.
            foreach (var f in Directory.GetFiles(libDir, StringTable.CachedText659()))
                File.Copy(f, Path.Combine(targetDir, Path.GetFileName(f)), true);
        }
        // The executable is moved last, with overwrite.
        File.Move(exe, launch, true);
    }

    /// <summary>Reads the manifest, downloads every listed file whose size or SHA-256 differs
    /// from the copy in <paramref name="installDir"/> into <paramref name="stageDir"/>, then
    /// copies them into <paramref name="installDir"/>.</summary>
    async Task CommitFilesAsync(PackageAsset asset, string installDir, string stageDir, string expectedVersion, IProgress<DownloadProgress>? p, CancellationToken ct)
    {
        var parsed = ParseManifest(await _downloader.FetchFirstTextAsync(asset.Mirrors, StringTable.CachedText649(), ct));
        // A manifest that does not parse, or that belongs to another version than the one fetched
        // first, stops the install before any download.
        if (parsed == null || parsed.Value.Version != expectedVersion)
            throw new CodedException(StringTable.CachedText650(), null);

        var files = new List<(string Dir, string Hash, long Size, string Rel)>();
        foreach (var f in parsed.Value.Files)
        {
            var fn = Path.Combine(installDir, f.Rel.Replace('/', Path.DirectorySeparatorChar));
            // The size is compared first, so a file is hashed only when its size already matches.
            var same = File.Exists(fn) && new FileInfo(fn).Length == f.Size &&
                       (await Downloader.ComputeFileSha256Async(fn, ct)) == f.Hash;
            if (!same) files.Add(f);
        }

        foreach (var f in files)
        {
            // Staged files are named by hash, so entries with the same content land on one staged
            // path.
            var fsd = Path.Combine(stageDir, StringTable.CachedText125(), f.Hash);
            Directory.CreateDirectory(Path.GetDirectoryName(fsd)!);
            await _downloader.DownloadAsync(asset.Mirrors, StringTable.CachedText651() + f.Hash, fsd, f.Size, f.Hash, p, ct);
            // Entries tagged CachedText124 must start with the DOS signature.
            if (f.Dir == StringTable.CachedText124() && !HasPeHeader(fsd))
                throw new CodedException(StringTable.CachedText433(), null);
        }

        // All downloads finish before any lock check, and all lock checks finish before any copy,
        // so installDir changes only once everything is ready.
        foreach (var f in files)
        {
            var target = Path.Combine(installDir, f.Rel.Replace('/', Path.DirectorySeparatorChar));
            if (File.Exists(target) && IsFileLocked(target))
                throw new CodedException(StringTable.CachedText128(), null);
        }
        foreach (var f in files)
        {
            var fsd = Path.Combine(installDir, f.Rel.Replace('/', Path.DirectorySeparatorChar));
            Directory.CreateDirectory(Path.GetDirectoryName(fsd)!);
            // Copied, since files with the same content share one staged file; the stage folder
            // is deleted after the install.
            File.Copy(Path.Combine(stageDir, StringTable.CachedText125(), f.Hash), fsd, true);
        }
    }

    /// <summary>
    /// Returns the version and the file entries, or null for any malformed manifest.
    /// </summary>
    public static (string Version, List<(string Dir, string Hash, long Size, string Rel)> Files)? ParseManifest(string mani)
    {
        var lines = mani.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).ToList();
        // At least four non-empty lines are required: the CachedText121 header, a line starting
        // with CachedText123, at least one file line, and the CachedText122 footer.
        if (lines.Count < 4 || lines[0] != StringTable.CachedText121() || lines[^1] != StringTable.CachedText122() ||
            !lines[1].StartsWith(StringTable.CachedText123()))
            return null;

        var files = new List<(string Dir, string Hash, long Size, string Rel)>();
        int installers = 0;
        for (int i = 2; i < lines.Count - 1; i++)
        {
            // Split into at most four parts, so the relative path in the last field may itself
            // contain spaces.
            var f = lines[i].Split(' ', 4);
            // Each file line is "dir hash size path": the dir is CachedText124 or CachedText125,
            // the hash is 64 hex digits as for SHA-256, the size is a non-negative long, and the
            // path must pass IsSafeRelativePath. A single bad line rejects the whole manifest.
            if (f.Length != 4 ||
                (f[0] != StringTable.CachedText124() && f[0] != StringTable.CachedText125()) ||
                f[1].Length != 64 || !f[1].All(Uri.IsHexDigit) ||
                !long.TryParse(f[2], out var size) || size < 0 ||
                !IsSafeRelativePath(f[3]))
                return null;

            if (f[0] == StringTable.CachedText124()) installers++;
            // The hash is lowercased so it compares equal to locally computed hashes regardless of
            // the case used in the manifest.
            files.Add((f[0], f[1].ToLowerInvariant(), size, f[3]));
        }
        // More than one CachedText124 entry rejects the manifest.
        if (installers > 1)
            return null;

        // The version is the second line with its first eight characters removed and the rest
        // trimmed.
        return (lines[1][8..].Trim(), files);
    }

    /// <summary>Downloads the source archive named by the server into <paramref name="stageDir"/>,
    /// unpacks it and moves its files into <paramref name="installDir"/>.</summary>
    async Task ExtractSourceAsync(PackageAsset asset, string installDir, string stageDir, IProgress<DownloadProgress>? p, CancellationToken ct)
    {
        var v = await _downloader.FetchFirstTextAsync(asset.Mirrors, StringTable.CachedText660(), ct);
        var parts = v.Split('\n')[0].Trim().Split(' ');
        // The archive name is the second word of the first server line, or CachedText661 when that
        // line has only one word.
        var name = parts.Length > 1 ? parts[1] : StringTable.CachedText661();
        var zip = Path.Combine(stageDir, StringTable.CachedText661());
        // A name starting with CachedText1 is split at its last '/' into a base and a file name,
        // and is fetched from that single base instead of the asset's mirrors.
        if (name.StartsWith(StringTable.CachedText1()))
        {
            var cut = name.LastIndexOf('/') + 1;
            // A size of -1 is passed because no size is known in advance for this archive.
            await _downloader.DownloadAsync(new[] { name[..cut] }, name[cut..], zip, -1, null, p, ct);
        }
        else
        {
            await _downloader.DownloadAsync(asset.Mirrors, name, zip, -1, null, p, ct);
        }

        var unpacked = Path.Combine(stageDir, StringTable.CachedText662());
        if (Directory.Exists(unpacked))
            Directory.Delete(unpacked, true);
        ExtractArchive(zip, unpacked);

        // As in CommitFilesAsync, every target is checked for a lock before any file is moved, so
        // a locked file aborts the install with nothing replaced.
        foreach (var f in Directory.GetFiles(unpacked, StringTable.CachedText663(), SearchOption.AllDirectories))
        {
            var target = Path.Combine(installDir, Path.GetRelativePath(unpacked, f));
            if (File.Exists(target) && IsFileLocked(target))
                throw new CodedException(StringTable.CachedText128(), null);
        }
        foreach (var f in Directory.GetFiles(unpacked, StringTable.CachedText663(), SearchOption.AllDirectories))
        {
            // Keeps each file's path relative to the unpacked folder, so the archive's folder
            // layout is recreated under installDir.
            var target = Path.Combine(installDir, Path.GetRelativePath(unpacked, f));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Move(f, target, true);
        }
    }

    public static bool IsSafeRelativePath(string n)
    {
        // Rejects empty or overlong paths, absolute paths, backslashes and colons. For example,
        // "bin/app.dll" passes, while "/etc/x", "a\\b" and "c:x" fail.
        if (n.Length == 0 || n.Length > 200 || n.StartsWith('/') || n.Contains('\\') || n.Contains(':'))
            return false;
        // Empty segments fail, so "a//b" and a trailing '/' are rejected, as are the segments
        // CachedText143 and CachedText648.
        return n.Split('/').All(part => part.Length > 0 && part != StringTable.CachedText143() && part != StringTable.CachedText648());
    }

    public static void ExtractArchive(string zippath, string destinationDirectory)
    {
        Directory.CreateDirectory(destinationDirectory);
        // The trailing separator makes the prefix test below reject a sibling such as "out2" when
        // the destination is "out".
        var fulldest = Path.GetFullPath(destinationDirectory) + Path.DirectorySeparatorChar;

        try
        {
            using var z = ZipFile.OpenRead(zippath);
            foreach (var entry in z.Entries)
            {
                // Backslashes are turned into '/' first so entries written with either separator
                // resolve to the same place.
                var target = Path.GetFullPath(Path.Combine(destinationDirectory,
                    entry.FullName.Replace('\\', '/')));
                // Any entry whose resolved path falls outside the destination aborts extraction.
                // Entries processed before it stay extracted.
                if (!target.StartsWith(fulldest, StringComparison.OrdinalIgnoreCase))
                    throw new CodedException(StringTable.CachedText100(), null);
                // Names ending in a separator are folder entries and produce only a folder.
                if (entry.FullName.EndsWith('/') || entry.FullName.EndsWith('\\'))
                    Directory.CreateDirectory(target);
                else
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                    entry.ExtractToFile(target, true);
                }
            }
        }
        catch (InvalidDataException) { throw new CodedException(StringTable.CachedText100(), null); }
    }

    public static bool HasPeHeader(string file)
    {
        // a PE image begins with the DOS signature
        try
        {
            using var fs = File.OpenRead(file);
            // A file shorter than two bytes makes ReadByte return -1, so it counts as having no
            // header.
            return fs.ReadByte() == 0x4D && fs.ReadByte() == 0x5A;
        }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
    }

    /// <summary>
    /// Treats a file as locked when it cannot be opened read-write with no sharing.
    /// </summary>
    public static bool IsFileLocked(string file)
    {
        try
        {
            using (new FileStream(file, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { }
            return false;
        }
        catch (IOException) { return true; }
        catch (UnauthorizedAccessException) { return true; }
    }

    // -- Removing -----------------------------------------------------------

    /// <summary>Removes the installation housed in <paramref name="appDir"/>.</summary>
    /// <param name="shared">Places that must not be taken down with it.</param>
    public static void RemoveInstallation(PackageAsset asset, string appDir, IEnumerable<string>? shared = null)
    {
        // Trailing separators are removed so that the root test and the prefix test below compare
        // like with like.
        var dir = Path.GetFullPath(appDir).TrimEnd(Path.DirectorySeparatorChar);
        // A drive or volume root is never removed.
        if (Path.GetPathRoot(dir)?.TrimEnd(Path.DirectorySeparatorChar) == dir)
            throw new CodedException(StringTable.CachedText126(), null);

        // With no executable present, the marker must still name this asset before going on.
        if (!ExecutableExists(asset, dir))
        {
            var m0 = ReadMarker(dir);
            if (m0?.Id != asset.Name)
                throw new CodedException(StringTable.CachedText126(), null);
        }

        // With no shared list given, GetCandidateRoots is used. Removal is refused when any of
        // those places equals dir or lies inside it, ignoring case; for example, dir "C:\Apps"
        // with "C:\Apps\Docs" in the list is refused.
        foreach (var f in (shared ?? GetCandidateRoots()).Where(f => !string.IsNullOrEmpty(f)).Select(Path.GetFullPath))
        {
            var f2 = f.TrimEnd(Path.DirectorySeparatorChar);
            if (!string.Equals(f2, dir, StringComparison.OrdinalIgnoreCase) &&
                !f2.StartsWith(dir + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                continue;
            throw new CodedException(StringTable.CachedText127(), null);
        }

        var m = ReadMarker(dir);
        // Only a folder whose marker names this asset and does not have Adopted set may be
        // deleted.
        if (m == null || m.Adopted || m.Id != asset.Name)
            throw new CodedException(StringTable.CachedText127(), null);

        // A running executable blocks removal before anything is deleted.
        if (ExecutableExists(asset, dir) && IsFileLocked(Path.Combine(dir, asset.Executable)))
            throw new CodedException(StringTable.CachedText128(), null);

        // The delete is recursive and takes everything in the folder, not only files this class
        // wrote.
        Directory.Delete(dir, true);
    }

    // -- Where it is likely to be -------------------------------------------

    public static List<string> GetCandidateRoots()
    {
        var o = new List<string>();
        foreach (var f in new[]
        {
            Environment.SpecialFolder.DesktopDirectory,
            Environment.SpecialFolder.Desktop,
            Environment.SpecialFolder.MyDocuments,
            Environment.SpecialFolder.UserProfile,
            Environment.SpecialFolder.ProgramFiles,
            Environment.SpecialFolder.ProgramFilesX86,
            Environment.SpecialFolder.ApplicationData,
            Environment.SpecialFolder.LocalApplicationData,
            Environment.SpecialFolder.Windows,
            Environment.SpecialFolder.MyMusic,
            Environment.SpecialFolder.MyVideos,
            Environment.SpecialFolder.MyPictures,
            Environment.SpecialFolder.CommonDocuments,
            Environment.SpecialFolder.CommonApplicationData,
            Environment.SpecialFolder.CommonDesktopDirectory
        })
        {
            // Folders that do not exist on the platform give an empty path and are skipped.
            // Duplicate paths are not removed.
            try
            {
                var p = Environment.GetFolderPath(f);
                if (p.Length > 0) o.Add(p);
            }
            catch (Exception) { }
        }
        var up = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // A CachedText129 subfolder of the user profile is added as a further place.
        if (up.Length > 0) o.Add(Path.Combine(up, StringTable.CachedText129()));
        return o;
    }

    /// <summary>
    /// Returns the relative names of files that are missing or differ from the server; an empty
    /// list means nothing was found to differ.
    /// </summary>
    public async Task<List<string>> GetChangedFilesAsync(PackageAsset asset, string appDir, CancellationToken ct = default)
    {
        var bad = new List<string>();

        if (asset.Kind == StringTable.CachedText99())
        {
            var v = await _downloader.FetchFirstTextAsync(asset.Mirrors, StringTable.CachedText649(), ct);
            // An unreadable manifest throws here, while InstallAsync reports it with the same
            // message.
            var parsed = ParseManifest(v) ?? throw new CodedException(StringTable.CachedText650(), null);
            foreach (var f in parsed.Files)
            {
                var fn = Path.Combine(appDir, f.Rel.Replace('/', Path.DirectorySeparatorChar));
                // Size is checked before hashing, so a file is hashed only when its size matches.
                var bf = !File.Exists(fn) || new FileInfo(fn).Length != f.Size;
                if (!bf) bf = (await Downloader.ComputeFileSha256Async(fn, ct)) != f.Hash;
                if (bf) bad.Add(f.Rel);
            }
        }
        else if (asset.Kind == StringTable.CachedText98())
        {
            long size = await _downloader.ProbeSizeAsync(asset.Mirrors, StringTable.CachedText655(), ct);
            var fn = Path.Combine(appDir, asset.Executable);
            // When the server gives no positive size, only the file's presence is checked.
            if (!File.Exists(fn) || (size > 0 && new FileInfo(fn).Length != size))
                bad.Add(asset.Executable);
        }

        // For every kind, the Target file is checked the same way as in InstallAsync.
        if (asset.Target.Length > 0)
        {
            long size = await _downloader.ProbeSizeAsync(asset.Mirrors, asset.Target, ct);
            var fn = Path.Combine(appDir, asset.Target);
            if (!File.Exists(fn) || (size > 0 && new FileInfo(fn).Length != size))
                bad.Add(asset.Target);
        }

        return bad;
    }

    public static ProcessStartInfo CreateLaunchInfo(PackageAsset asset, string appDir)
    {
        // With UseShellExecute false the executable is started directly, and relative paths it
        // uses resolve against appDir.
        return new ProcessStartInfo(Path.Combine(appDir, asset.Executable))
        {
            WorkingDirectory = appDir,
            UseShellExecute = false
        };
    }
}
