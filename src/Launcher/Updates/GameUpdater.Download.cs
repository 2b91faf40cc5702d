using System.IO.Compression;

namespace OfflineDaoc.Launcher.Updates;

/// <summary>The download half of the updater: the manifest, the pack zips and the orphans.</summary>
public sealed partial class GameUpdater
{
    /// <summary>Fetches the manifest from the first of the addresses that answers; ManifestUrl
    /// is left at the one that did (or, when none did, at the last one tried).</summary>
    public async Task<Manifest> FetchManifestAsync(CancellationToken ct = default)
    {
        Exception? last = null;
        foreach (var url in ManifestUrls)
        {
            ManifestUrl = url;
            try { return await FetchManifestFromAsync(url, ct); }
            catch (Exception ex) when (!ct.IsCancellationRequested) { last = ex; }
        }
        throw last!;
    }

    /// <summary>Gets one pack's zip: a verified local copy, a complete zip left in the downloads
    /// folder by an interrupted run, or a download from the source's addresses in turn. Returns
    /// the zip and whether it was fetched for this one use (deleted once unpacked).</summary>
    private async Task<(string Zip, bool OneUse)> DownloadAsync(Manifest manifest, PackInfo pack, string downloadsFolder,
        List<LocalPack> localCopies, Action<long> onBytes, Action<string> onActivity, CancellationToken ct)
    {
        var target = Path.Combine(downloadsFolder, pack.File);
        // Hashing and unpacking run off the caller's thread, which is the window's in the Updates window.
        Task<bool> VerifiedAsync(string zip) => Task.Run(() =>
            string.Equals(HashFile(zip), pack.ZipSha256, StringComparison.OrdinalIgnoreCase), ct);

        onActivity(Lang.T("Prüfe ", "Checking ") + pack.Id);
        foreach (var copy in localCopies)
        {
            // A pack inside a bigger zip is first taken out to the downloads folder; that file is one-use.
            if (copy.Entry != null)
                await Task.Run(() =>
                {
                    using var outer = ZipFile.OpenRead(copy.Path);
                    outer.GetEntry(copy.Entry)!.ExtractToFile(target, true);
                }, ct);
            var zip = copy.Entry == null ? copy.Path : target;
            if (await VerifiedAsync(zip))
            {
                onBytes(pack.ZipSize);
                return (zip, copy.Entry != null);
            }
        }
        if (File.Exists(target) && await VerifiedAsync(target))
        {
            onBytes(pack.ZipSize);
            return (target, true);
        }

        async Task<Stream> OpenAsync(string address)
        {
            if (Uri.TryCreate(address, UriKind.Absolute, out var uri) && uri.IsFile)
                return File.OpenRead(uri.LocalPath);
            var response = await Http.GetAsync(address, HttpCompletionOption.ResponseHeadersRead, ct);
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadAsStreamAsync();
        }

        // Downloads go to a part file that gets the pack's name only once its hash matches.
        var part = target + ".part";
        Exception? last = null;
        foreach (var url in SourceUrls(manifest, pack.Source))
        {
            onActivity(Lang.T("Lade ", "Downloading ") + pack.Id);
            long got = 0;
            try
            {
                using (var input = await OpenAsync(url + "/" + pack.File))
                using (var output = File.Create(part))
                {
                    var buffer = new byte[1 << 16];
                    int n;
                    while ((n = await input.ReadAsync(buffer, 0, buffer.Length, ct)) > 0)
                    {
                        await output.WriteAsync(buffer, 0, n, ct);
                        got += n;
                        onBytes(n);
                    }
                }
                if (await VerifiedAsync(part))
                {
                    File.Move(part, target, true);
                    return (target, true);
                }
                last = new InvalidDataException(Lang.T("falsche Prüfsumme von ", "wrong checksum from ") + url);
            }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                last = ex;
            }
            // The bytes of a failed try are taken back, so the progress still ends at the plan's total.
            onBytes(-got);
        }
        throw new InvalidDataException(
            Lang.T($"Paket {pack.Id} ließ sich nicht laden: ", $"Pack {pack.Id} could not be downloaded: ") + last?.Message, last);
    }

    /// <summary>Deletes the recorded orphan files that no installed pack lists any more and that
    /// aren't the player's kept files, with the folders they leave empty. Returns how many.</summary>
    private int RemoveOrphans(Func<string, bool> keep)
    {
        lock (_stateLock)
        {
            var listed = State.Packs.Values.SelectMany(p => p.Files).ToHashSet(StringComparer.OrdinalIgnoreCase);
            var removed = 0;
            foreach (var rel in State.Orphans.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                var path = Path.Combine(GameRoot, rel.Replace('/', Path.DirectorySeparatorChar));
                if (listed.Contains(rel) || keep(rel) || !File.Exists(path))
                    continue;
                File.Delete(path);
                removed++;
                RemoveEmptyFolders(Path.GetDirectoryName(path)!);
            }
            State.Orphans.Clear();
            SaveState();
            return removed;
        }
    }

    public sealed partial class MissingPacksException
    {
        public MissingPacksException(PackInfo[] missing) : base(Describe(missing))
        {
            Missing = missing;
        }
    }
}
