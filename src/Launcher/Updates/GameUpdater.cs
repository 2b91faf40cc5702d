using System.IO.Compression;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace OfflineDaoc.Launcher.Updates;

/// <summary>
/// Installs and updates the game piece by piece.
///
/// A manifest lists a set of packs. Each pack (one installable unit; big content is split into
/// several parts) comes as a small zip that unpacks straight onto the game folder, has its own
/// SHA-256, and can be downloaded from several places. The installed list lives in
/// install-state.json, so re-installing fetches and extracts only what is missing or changed.
/// </summary>
public sealed partial class GameUpdater
{
    public const string SourceFile = "update-source.txt";
    public const string StateFile = "install-state.json";
    public const string ManifestCacheFile = "update-manifest-cache.json";

    public string GameRoot { get; }
    public IReadOnlyList<string> ManifestUrls { get; }
    public string ManifestUrl { get; private set; }
    public InstallState State { get; private set; }

    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
    };

    /// <summary>One connection, configured like the launcher downloads over it.</summary>
    private static readonly HttpClient Http = CreateHttp();
    private readonly object _stateLock = new();

    public record Manifest(
        int Format,
        string Version,
        string Published,
        string Notes,
        Dictionary<string, string> Sources,
        Dictionary<string, ComponentInfo> Components,
        string[] Keep,
        PackInfo[] Packs,
        /// <summary>The notes in English, for users who picked English in the menu.</summary>
        string NotesEn = null,
        /// <summary>Further download addresses per source, tried after the source's own address.</summary>
        Dictionary<string, string[]> Fallbacks = null
    );

    public record ComponentInfo(
        string Title, bool Required, string Description, long Size, long ZipSize,
        /// <summary>Title and description for players with the launcher in English.</summary>
        string TitleEn = null, string DescriptionEn = null
    );

    public record PackInfo(string Id, string Component, string Source, string File,
        long Size, int Count, string Content, bool Starter, long ZipSize, string ZipSha256,
        /// <summary>Label of a part of content split into several packs, as shown to the
        /// player. Null for ordinary packs.</summary>
        string Part = null);

    public sealed partial class MissingPacksException : Exception
    {
        public PackInfo[] Missing { get; }

        /// <summary>The message for a player: part names only, duplicates out.</summary>
        public static string Describe(PackInfo[] missing) =>
            Lang.T("Noch nicht gefunden: ", "Not found yet: ")
            + string.Join(", ", missing.Select(p => ShortPart(p.Part ?? p.Source))
                .Distinct().Order(StringComparer.OrdinalIgnoreCase))
            + Lang.T(". Herunterladen (Downloads wird von selbst durchsucht) oder PAKETE SUCHEN klicken.",
                     ". Download them (the Downloads folder is searched by itself) or click FIND FILES.");

        /// <summary>Shortens a longer name to the part number: "Teil 3 von 7" -> "Teil 3".</summary>
        public static string ShortPart(string part)
        {
            var m = Regex.Match(part,
                Lang.German ? @"^(Teil \d+)" : @"\((Part \d+)");
            return m.Success ? m.Groups[1].Value : part;
        }
    }

    public sealed class InstallState
    {
        public int Format { get; set; }
        public string Version { get; set; }
        public List<string> Components { get; set; } = new();
        public Dictionary<string, InstalledPack> Packs { get; set; } = new();
        public List<string> Orphans { get; set; } = new();
        public List<string> Trash { get; set; } = new();
        public List<string> PackFolders { get; set; } = new();
    }

    public sealed class InstalledPack
    {
        public string Content { get; set; } = "";
        public List<string> Files { get; set; } = new();
    }

    public sealed record Plan(Manifest Manifest, string[] Components, PackInfo[] Install, string[] Remove)
    {
        public long DownloadBytes => Install.Sum(p => p.ZipSize);
        public long InstallBytes => Install.Sum(p => p.Size);
        public bool UpToDate => Install.Length == 0 && Remove.Length == 0;
    }

    public sealed record Progress(long Done, long Total, int PacksDone, int PacksTotal, string Activity, double BytesPerSecond);

    public sealed record Result(bool LauncherReplaced, int Packs, int Removed);

    private GameUpdater(string gameRoot, IReadOnlyList<string> manifestUrls)
    {
        GameRoot = gameRoot;
        ManifestUrls = manifestUrls;
        ManifestUrl = manifestUrls[0];
        State = LoadState();
    }

    public static GameUpdater ForLauncher(string launcherFolder)
    {
        var serverDir = MainForm.ServerRootFor(launcherFolder);
        var sourceFile = Path.Combine(serverDir, SourceFile);
        if (!File.Exists(sourceFile))
            return null; // no update source next to the server

        // The source can list several addresses mirroring the same update folder; lines
        // starting with # are comments.
        var urls = File.ReadLines(sourceFile).Select(l => l.Trim())
            .Where(l => l.Length > 0 && !l.StartsWith('#')).Distinct().ToList();
        if (urls.Count == 0)
            return null;

        // The game root is the parent of the server folder.
        var root = Path.GetFullPath(Path.Combine(serverDir, "..")).TrimEnd(Path.DirectorySeparatorChar);
        return new GameUpdater(root, urls);
    }

    public bool IsInstalled => State.Version != null;

    /// <summary>Is the DAoC realm server (CoreServer.exe of this installation) running?</summary>
    public bool ServerRunning() => ServerRunning(GameRoot);

    /// <summary>Is the CoreServer.exe of the installation in this game folder running?</summary>
    public static bool ServerRunning(string gameRoot)
    {
        using var server = ServerProcess(gameRoot);
        return server != null;
    }

    /// <summary>The running CoreServer.exe of the installation in this game folder, or null.</summary>
    public static System.Diagnostics.Process? ServerProcess(string gameRoot)
    {
        var expected = Path.Combine(gameRoot, "runtime", "server", "CoreServer.exe");
        foreach (var proc in System.Diagnostics.Process.GetProcessesByName("CoreServer"))
        {
            try
            {
                // Matches on the full path, so a CoreServer from another installation doesn't
                // block this one. MainModule can throw for another user's process.
                if (string.Equals(proc.MainModule?.FileName, expected, StringComparison.OrdinalIgnoreCase))
                    return proc;
            }
            catch
            {
                // without access to the process: decided by the next one
            }
            proc.Dispose();
        }
        return null;
    }

    private async Task<Manifest> FetchManifestFromAsync(string url, CancellationToken ct)
    {
        string json;
        if (Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.IsFile)
            json = await File.ReadAllTextAsync(uri.LocalPath, ct);
        else
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            // NoCache asks proxies and caches between here and the server for the current
            // manifest.
            request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The 30-second limit covers only the manifest; the shared client itself never times
            // out, so large pack downloads aren't cut off.
            timeout.CancelAfter(TimeSpan.FromSeconds(30));
            using var response = await Http.SendAsync(request, timeout.Token);
            response.EnsureSuccessStatusCode();
            json = await response.Content.ReadAsStringAsync(timeout.Token);
        }

        var m = JsonSerializer.Deserialize<Manifest>(json, Json)
            ?? throw new InvalidDataException("The update manifest is empty.");
        // Only format 1 is understood; any other value stops here, before the manifest is used.
        if (m.Format != 1)
            throw new InvalidDataException(
                "This launcher doesn't know the update manifest's format. Download the new starter package.");

        // The cache is a convenience; failing to write it must not fail the fetch.
        try { File.WriteAllText(Path.Combine(GameRoot, ManifestCacheFile), json); }
        catch { }
        return m;
    }

    /// <summary>Download addresses for one source: the direct one first, then its fallbacks.</summary>
    private static List<string> SourceUrls(Manifest manifest, string source)
    {
        var urls = new List<string>();
        // A source whose own address isn't fetchable still counts through its fallbacks; only http
        // addresses are taken from those.
        if (manifest.Sources.TryGetValue(source, out var url) && !IsOffline(manifest, source))
            urls.Add(url);
        if (manifest.Fallbacks?.TryGetValue(source, out var fallbacks) == true)
            urls.AddRange(fallbacks.Where(u => u.StartsWith("http", StringComparison.OrdinalIgnoreCase)
                                           && !urls.Contains(u)));
        return urls;
    }

    /// <summary>Components to preselect: required ones and those already installed; on a
    /// fresh install all of them.</summary>
    public string[] DefaultComponents(Manifest manifest)
    {
        return manifest.Components
            .Where(c => c.Value.Required || !IsInstalled || State.Components.Contains(c.Key))
            .Select(c => c.Key).ToArray();
    }

    public Plan MakePlan(Manifest manifest, IEnumerable<string> chosen)
    {
        // Required components are always added, whatever the player unchecked.
        var components = manifest.Components.Where(c => c.Value.Required).Select(c => c.Key)
            .Union(chosen).ToArray();

        var wanted = manifest.Packs.Where(p => components.Contains(p.Component)).ToArray();
        // A pack is reinstalled when its Content differs from the installed one, which gives a
        // per-pack version check.
        var install = wanted.Where(p => !State.Packs.TryGetValue(p.Id, out var have) || have.Content != p.Content).ToArray();

        var wantedIds = wanted.Select(p => p.Id).ToHashSet(StringComparer.Ordinal);
        // Any installed pack not in the wanted set, whether from a dropped component or missing
        // from the manifest, is slated for removal.
        var remove = State.Packs.Keys.Where(id => !wantedIds.Contains(id)).ToArray();
        return new Plan(manifest, components, install, remove);
    }

    /// <summary>Has this source no address that can be fetched (http, https or file)?</summary>
    public static bool IsOffline(Manifest manifest, string source)
    {
        return !manifest.Sources.TryGetValue(source, out var address)
            || !(address.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                 || address.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
                 || address.StartsWith("file:", StringComparison.OrdinalIgnoreCase));
    }

    // --- pack files on this computer --------------------------------------------

    /// <summary>Where downloaded packs are kept between starts of the launcher.</summary>
    public string DownloadsFolder => Path.Combine(GameRoot, "downloads");

    /// <summary>Where to look for downloaded packs: the downloads folder, the user's
    /// Downloads folder and every folder the player added.</summary>
    public IEnumerable<string> SearchFolders()
    {
        yield return DownloadsFolder;
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        if (home.Length > 0)
            yield return Path.Combine(home, "Downloads");
        lock (_stateLock)
            foreach (var folder in State.PackFolders.ToArray()) // copy of the list
                yield return folder;
    }

    /// <summary>Remembers a folder the player pointed at, so the next start finds the
    /// zips in it, too.</summary>
    public void AddPackFolder(string folder)
    {
        lock (_stateLock)
        {
            if (State.PackFolders.Contains(folder, StringComparer.OrdinalIgnoreCase))
                return;
            State.PackFolders.Add(folder);
            SaveState();
        }
    }

    /// <summary>Finds local copies of the given packs in the search folders: a zip of the
    /// exact name and size, or a zip that holds an entry of that name and size.</summary>
    public Dictionary<string, List<LocalPack>> FindLocalPacks(IEnumerable<PackInfo> packs)
    {
        var wanted = new Dictionary<string, PackInfo>(StringComparer.OrdinalIgnoreCase);
        foreach (var p in packs) wanted.TryAdd(p.File, p);
        var found = new Dictionary<string, List<LocalPack>>(StringComparer.OrdinalIgnoreCase);
        if (wanted.Count == 0)
            return found;

        void RememberLocal(string name, LocalPack local)
        {
            if (!found.TryGetValue(name, out var list))
                found[name] = list = new List<LocalPack>();
            list.Add(local);
        }

        var checkedFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var options = new EnumerationOptions
        {
            RecurseSubdirectories = true, IgnoreInaccessible = true,
            MatchCasing = MatchCasing.CaseInsensitive
        };

        foreach (var folder in SearchFolders())
        {
            List<string> files;
            try
            {
                files = Directory.Exists(folder)
                    ? Directory.EnumerateFiles(folder, "*.zip", options).ToList()
                    : new List<string>();
            }
            catch { continue; }
            foreach (var path in files)
            {
                // Full paths deduplicate zips reached through overlapping search folders, for
                // example a player folder inside Downloads.
                if (!checkedFiles.Add(Path.GetFullPath(path)))
                    continue; // the same zip can be reached via two search folders
                var name = Path.GetFileName(path);
                try
                {
                    if (wanted.TryGetValue(name, out var exact))
                    {
                        // A zip with the right name but the wrong size is skipped and not opened
                        // as a container.
                        if (new FileInfo(path).Length == exact.ZipSize)
                            RememberLocal(name, new LocalPack(path, null));
                        continue;
                    }
                    // Other zips may hold a pack: it is recognized by the entry's
                    // file name and size.
                    using var zip = ZipFile.OpenRead(path);
                    foreach (var entry in zip.Entries)
                        if (wanted.TryGetValue(entry.Name, out var p) && entry.Length == p.ZipSize)
                            RememberLocal(entry.Name, new LocalPack(path, entry.FullName));
                }
                catch { }
            }
        }
        return found;
    }

    /// <summary>Packs an update would need but that are neither downloadable automatically
    /// (no usable source address) nor to be found on this computer.</summary>
    public static PackInfo[] MissingPacks(Plan plan, Dictionary<string, List<LocalPack>> local) =>
        plan.Install.Where(p => SourceUrls(plan.Manifest, p.Source).Count == 0
                                && !local.ContainsKey(p.File)).ToArray();

    /// <summary>Free space on the game's drive, in bytes; a huge number if it can't be
    /// determined (the update will say otherwise when it doesn't fit).</summary>
    public long FreeBytes()
    {
        // When free space is unknown, the space check always passes.
        try { return new DriveInfo(Path.GetPathRoot(GameRoot)!).AvailableFreeSpace; }
        catch { return long.MaxValue; }
    }

    /// <summary>Disk space the update needs: what is unpacked, plus the four largest zips
    /// that may be on disk at the same time, plus a reserve of 512 MB.</summary>
    public static long NeededBytes(Plan plan) =>
        plan.InstallBytes + plan.Install.Select(p => p.ZipSize).OrderDescending().Take(ParallelDownloads + 1).Sum()
        + 512L * 1024 * 1024;

    private const int ParallelDownloads = 3;

    /// <summary>Installs the plan. Throws if the server is running or a pack fails to verify;
    /// in both cases the packs installed so far remain and the next attempt continues there.</summary>
    public async Task<Result> ApplyAsync(Plan plan, IProgress<Progress> progress, CancellationToken ct)
    {
        if (ServerRunning())
            throw new InvalidOperationException(Lang.T("Der Server läuft noch. Bitte erst STOP SERVER klicken.",
                "The server is still running. Click STOP SERVER first."));
        var keep = Glob(plan.Manifest.Keep);
        var downloads = DownloadsFolder;

        // Local copies of the packs to install. Searching opens every zip, hence off the UI thread.
        progress.Report(new Progress(0, plan.DownloadBytes, 0, plan.Install.Length,
            Lang.T("Suche heruntergeladene Teile…", "Looking for the downloaded parts…"), 0));
        var local = await Task.Run(() => FindLocalPacks(plan.Install), ct);
        var missing = MissingPacks(plan, local);
        if (missing.Length > 0)
            throw new MissingPacksException(missing);

        Directory.CreateDirectory(downloads);

        long total = plan.DownloadBytes, done = 0;
        int packsDone = 0;
        bool launcherReplaced = false;
        var started = System.Diagnostics.Stopwatch.StartNew();
        var activity = Lang.T("Starte…", "Starting…");
        var extractLock = new SemaphoreSlim(1);
        var slots = new SemaphoreSlim(ParallelDownloads);
        var failed = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // From here on every await also stops as soon as one pack fails, so the other downloads
        // don't run on after an error.
        ct = failed.Token;
        void Report(string what = null)
        {
            if (what != null) activity = what;
            // Interlocked.Read because done is a long updated from several threads at once.
            var doneNow = Interlocked.Read(ref done);
            progress.Report(new Progress(doneNow, total, packsDone, plan.Install.Length,
                activity, doneNow / Math.Max(1.0, started.Elapsed.TotalSeconds)));
        }

        async Task InstallOneAsync(PackInfo pack)
        {
            await slots.WaitAsync(ct);
            try { await InstallOneCoreAsync(pack); }
            catch { failed.Cancel(); throw; }
            finally { slots.Release(); }
        }

        async Task InstallOneCoreAsync(PackInfo pack)
        {
            var (zip, oneUse) = await DownloadAsync(plan.Manifest, pack, downloads,
                local.GetValueOrDefault(pack.File) ?? new List<LocalPack>(),
                n => { Interlocked.Add(ref done, n); Report(); }, what => Report(what), ct);

            // One pack is unpacked at a time; the downloads go on meanwhile.
            await extractLock.WaitAsync(ct);
            try
            {
                Report(Lang.T("Entpacke ", "Unpacking ") + pack.Id);
                if (await Task.Run(() => Extract(zip, pack, keep), ct))
                    launcherReplaced = true;
            }
            finally { extractLock.Release(); }
            // Only a zip fetched for this single use is deleted; local copies the player keeps are
            // left in place.
            if (oneUse)
                File.Delete(zip);
            Interlocked.Increment(ref packsDone);
            Report(Lang.T("Fertig: ", "Done: ") + pack.Id);
        }

        try
        {
            // Large packs first: they set the pace and keep all slots busy to the end.
            await Task.WhenAll(plan.Install.OrderByDescending(p => p.ZipSize).Select(InstallOneAsync));

            // Files of packs that are no longer wanted are recorded as orphans and removed below.
            lock (_stateLock)
            {
                foreach (var id in plan.Remove)
                    if (State.Packs.Remove(id, out var old))
                        State.Orphans.AddRange(old.Files);
                SaveState();
            }

            Report(Lang.T("Räume alte Dateien auf…", "Removing old files…"));
            var removedFiles = RemoveOrphans(keep);

            // Version and Components are written last: if anything above throws, the install is
            // not yet marked current and the next plan still finds the work.
            lock (_stateLock)
            {
                State.Version = plan.Manifest.Version;
                State.Components = plan.Components.ToList();
                SaveState();
            }

            // Empty folders in the downloads folder are removed; zips that are still there stay.
            try
            {
                // Longest paths first, so child folders are deleted before their parents. A
                // non-recursive Delete fails on any folder still holding a zip, which is meant.
                foreach (var dir in Directory.EnumerateDirectories(downloads, "*", SearchOption.AllDirectories)
                             .OrderByDescending(f => f.Length))
                    try { Directory.Delete(dir, false); } catch { }
                Directory.Delete(downloads, false);
            }
            catch { }
            Report(Lang.T("Fertig.", "Done."));
            return new Result(launcherReplaced, plan.Install.Length, removedFiles);
        }
        finally
        {
            failed?.Dispose();
        }
    }

    /// <summary>Unpacks a pack into the game folder; files matching Keep that already exist
    /// are skipped. Returns whether a locked file in the launcher's own folder had to be
    /// replaced (the old copy is listed as trash, see CleanTrash).</summary>
    private bool Extract(string zip, PackInfo pack, Func<string, bool> keep)
    {
        // The trailing separator stops a sibling such as "Game2" from passing the prefix test for
        // "Game".
        var root = GameRoot + Path.DirectorySeparatorChar;
        var appDir = Path.GetFullPath(AppContext.BaseDirectory).TrimEnd(Path.DirectorySeparatorChar)
                     + Path.DirectorySeparatorChar;
        var replacedSelf = false;
        var extracted = new List<string>();
        var trash = new List<string>();
        using (var archive = ZipFile.OpenRead(zip))
        {
            foreach (var entry in archive.Entries)
            {
                if (entry.FullName.EndsWith('/')) // folders are created only if a file lands in them
                    continue;
                var rel = entry.FullName.Replace('\\', '/');
                var target = Path.GetFullPath(Path.Combine(GameRoot, rel.Replace('/', Path.DirectorySeparatorChar)));
                // A zip entry with ".." or a rooted path would resolve outside GameRoot; the pack
                // is rejected before anything of it is written.
                if (!target.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException(pack.File + " has a file outside the game folder: " + rel);
                // Kept files go on the list too, so a later content change can still orphan them.
                extracted.Add(rel);
                if (keep(rel) && File.Exists(target))
                    continue; // the player's own file: kept as is
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                // Unpacking to a temporary file first means a target is never left half written if
                // extraction fails.
                var tmp = target + ".dl-tmp";
                entry.ExtractToFile(tmp, true);
                // The flag is set only when a locked file in the launcher's own folder had to be
                // swapped; the caller uses it to know a restart is needed.
                if (ReplaceFile(tmp, target, trash) && target.StartsWith(appDir, StringComparison.OrdinalIgnoreCase))
                    replacedSelf = true;
            }
        }

        lock (_stateLock)
        {
            // Files the pack's previous content had but this one lacks become orphans.
            if (State.Packs.TryGetValue(pack.Id, out var old))
            {
                var now = extracted.ToHashSet(StringComparer.OrdinalIgnoreCase);
                State.Orphans.AddRange(old.Files.Where(f => !now.Contains(f)));
            }
            // State is saved after every pack, so an interrupted update resumes with the packs
            // already done.
            State.Packs[pack.Id] = new InstalledPack { Content = pack.Content, Files = extracted };
            State.Trash.AddRange(trash);
            SaveState();
        }
        return replacedSelf;
    }

    private static bool ReplaceFile(string tmp, string target, List<string> trash)
    {
        try
        {
            File.Move(tmp, target, true);
            return false;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The overwrite failed. If the target doesn't exist, there is no locked file to move
            // aside, so the error is real.
            if (!File.Exists(target))
                throw; // a real problem (disk full, no rights), not a locked file
        }
        // The file is held open (the running launcher, for example): it is moved aside, the
        // new copy takes its place and the old one is remembered as trash.
        var beside = target + ".old-" + DateTime.UtcNow.Ticks;
        // Windows allows renaming a file that is open for execution, even though it can't be
        // overwritten.
        File.Move(target, beside);
        File.Move(tmp, target);
        trash.Add(beside);
        return true;
    }

    /// <summary>Deletes the folder and its parents up to the game folder as long as they
    /// are empty; a folder still holding something is left alone.</summary>
    private void RemoveEmptyFolders(string folder)
    {
        var root = GameRoot.TrimEnd(Path.DirectorySeparatorChar);
        // Stops at GameRoot, so the game folder itself is never deleted.
        while (folder.Length > root.Length && folder.StartsWith(root, StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                if (Directory.EnumerateFileSystemEntries(folder).Any())
                    break; // something left here: leave it
                Directory.Delete(folder);
            }
            catch { break; }
            folder = Path.GetDirectoryName(folder);
        }
    }

    /// <summary>Deletes the files that were moved aside because they were locked.</summary>
    public void CleanTrash()
    {
        lock (_stateLock)
        {
            if (State.Trash.Count == 0)
                return;
            // Entries that can't be deleted yet, because they are still locked, stay listed for
            // the next call.
            State.Trash.RemoveAll(path =>
            {
                try { if (File.Exists(path)) File.Delete(path); return true; }
                catch { return false; }
            });
            try { SaveState(); } catch { }
        }
    }

    private InstallState LoadState()
    {
        var file = Path.Combine(GameRoot, StateFile);
        if (!File.Exists(file))
            return new InstallState();
        var s = JsonSerializer.Deserialize<InstallState>(File.ReadAllText(file), Json) ?? new InstallState();
        // Pack ids are compared case-sensitively.
        s.Packs = new Dictionary<string, InstalledPack>(s.Packs, StringComparer.Ordinal);
        return s;
    }

    private void SaveState()
    {
        var file = Path.Combine(GameRoot, StateFile);
        var tmp = file + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(State, Json));
        // Writes to a temporary file and moves it over the old one, so a crash mid-write leaves
        // the previous state intact.
        File.Move(tmp, file, true);
    }

    /// <summary>
    /// Keep patterns from the manifest: * any characters within one folder, ** any
    /// characters across subfolders, ? one character, case-insensitive, / as separator.
    /// </summary>
    public static Func<string, bool> Glob(IEnumerable<string> patterns)
    {
        var regexes = patterns.Select(p =>
        {
            var sb = new StringBuilder("^");
            for (var i = 0; i < p.Length; i++)
            {
                if (string.CompareOrdinal(p, i, "**/", 0, 3) == 0)
                {
                    sb.Append("(?:.*/)?"); // any subfolders or none
                    i += 2;               // with the loop's step: past "**/"
                }
                else if (string.CompareOrdinal(p, i, "**", 0, 2) == 0)
                {
                    sb.Append(".*");      // across folders
                    i += 1;
                }
                else if (p[i] == '*')
                    sb.Append("[^/]*");   // within one folder
                else if (p[i] == '?')
                    sb.Append("[^/]");    // within one folder
                else
                    sb.Append(Regex.Escape(p[i].ToString()));
            }
            // \z rather than $ so a trailing newline in a path can't make it match.
            sb.Append("\\z");
            return new Regex(sb.ToString(), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        }).ToArray();

        return path => regexes.Any(r => r.IsMatch(path));
    }

    private static string HashFile(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20);
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream));
    }

    private static HttpClient CreateHttp()
    {
        var http = new HttpClient(new SocketsHttpHandler
        {
            // Pack zips are already compressed; byte counts must match what the files hash to.
            AutomaticDecompression = System.Net.DecompressionMethods.None,
        })
        { Timeout = Timeout.InfiniteTimeSpan };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("DAoC-Sandbox-Launcher/1.0");
        return http;
    }

    public static string Size(long bytes) => bytes switch
    {
        >= 1024L * 1024 * 1024 => $"{bytes / (1024.0 * 1024 * 1024):0.0} GB",
        >= 1024L * 1024 => $"{bytes / (1024.0 * 1024):0} MB",
        _ => $"{Math.Max(0, bytes) / 1024.0:0} KB",
    };

    /// <summary>The local copy a pack was found as: the zip file on this computer and, when
    /// that zip holds the pack rather than being it, the entry inside it.</summary>
    public record LocalPack(string Path, string Entry);
}
