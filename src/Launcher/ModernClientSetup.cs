using System.Security.Cryptography;
using System.Text.Json;

namespace OfflineDaoc.Launcher;

/// <summary>Copies the player's own client into the profile's folder and patches the copy.</summary>
public static class ModernClientSetup
{
    public const string PatchFile = "client-patch.json";
    /// <summary>Written into the copy last, so a cancelled or failed copy has none; holds the source folder.</summary>
    public const string SetUpFile = "client-setup.json";

    /// <summary>This game's client patch, from runtime/client-patch.json. Shipped paths are relative to
    /// runtime in the file and full paths after Load.</summary>
    public sealed record Patch(string ClientVersion, PatchedFile[] Files);
    /// <summary>A client file as this patch makes it: either the original client file (SHA-256 Original)
    /// with Edits, or a file shipped with the game.</summary>
    public sealed record PatchedFile(string Path, string Sha256, string? Original = null, Edit[]? Edits = null, string? Shipped = null);
    /// <summary>Bytes (hex) written at Offset.</summary>
    public sealed record Edit(long Offset, string Bytes);
    sealed record SetUp(string? Source);

    public static Patch Load(string runtime)
    {
        var path = Path.Combine(runtime, PatchFile);
        if (!File.Exists(path)) throw new InvalidDataException("This game's client patch (" + PatchFile + ") is missing. Extract the whole release again.");
        Patch? patch;
        try { patch = JsonSerializer.Deserialize<Patch>(File.ReadAllText(path)); }
        catch (JsonException) { patch = null; }
        if (patch is null || string.IsNullOrWhiteSpace(patch.ClientVersion) || patch.Files is null || !patch.Files.All(f =>
                !string.IsNullOrWhiteSpace(f.Path) && IsHash(f.Sha256) && (f.Edits is null) != (f.Shipped is null)
                && (f.Edits is null || (IsHash(f.Original) && f.Edits.All(e => e.Offset >= 0 && e.Bytes is { Length: > 0 } b && b.Length % 2 == 0 && b.All(Uri.IsHexDigit))))))
            throw new InvalidDataException("This game's client patch (" + PatchFile + ") is damaged. Extract the whole release again.");
        return patch with { Files = patch.Files.Select(f => f.Shipped is null ? f : f with { Shipped = Path.GetFullPath(f.Shipped, Path.GetFullPath(runtime)) }).ToArray() };
    }
    static bool IsHash(string? value) => value is { Length: 64 } && value.All(Uri.IsHexDigit);

    public static bool IsSetUp(ModernClientProfile profile) => File.Exists(Path.Combine(profile.ClientDirectory, SetUpFile));

    public static string? CheckSource(string folder, Patch patch)
    {
        if (!File.Exists(Path.Combine(folder, "game.dll")) || !File.Exists(Path.Combine(folder, "camelot.exe")))
            return $"{folder} is not a Dark Age of Camelot client folder: it needs game.dll and camelot.exe.";
        foreach (var f in patch.Files.Where(f => f.Original is not null))
        {
            var file = Path.Combine(folder, f.Path);
            if (!File.Exists(file) || !Hash(file).Equals(f.Original, StringComparison.OrdinalIgnoreCase))
                return $"{folder} is not the original Dark Age of Camelot {patch.ClientVersion} client: its {f.Path} is missing or different.";
        }
        return null;
    }

    public static void Install(string source, string destination, Patch patch, IProgress<(long done, long total, string activity)>? progress, CancellationToken ct)
    {
        source = Path.GetFullPath(source);
        destination = Path.GetFullPath(destination);
        if (CheckSource(source, patch) is { } problem) throw new InvalidDataException(problem);
        // The copy must not land in the player's folder.
        if ((destination + Path.DirectorySeparatorChar).StartsWith(source.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("The client copy can't be made inside your own client folder.");
        // An earlier setup no longer counts once a new copy starts.
        Directory.CreateDirectory(destination);
        File.Delete(Path.Combine(destination, SetUpFile));
        var files = Directory.GetFiles(source, "*", SearchOption.AllDirectories);
        long total = files.Sum(f => new FileInfo(f).Length), done = 0;
        var buffer = new byte[1 << 20];
        foreach (var file in files)
        {
            string relative = file.Substring(source.TrimEnd(Path.DirectorySeparatorChar).Length + 1);
            string target = Path.Combine(destination, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            progress?.Report((done, total, relative));
            using (var from = File.OpenRead(file))
            using (var to = File.Create(target))
                for (int n; (n = from.Read(buffer, 0, buffer.Length)) > 0;)
                {
                    ct.ThrowIfCancellationRequested();
                    to.Write(buffer, 0, n);
                    done += n;
                    progress?.Report((done, total, relative));
                }
        }
        ct.ThrowIfCancellationRequested();
        progress?.Report((total, total, ""));
        // The fresh copy holds the originals, so patching it reads nothing more from the source.
        Update(destination, patch, source);
    }

    public static string[] Stale(string folder, Patch patch) =>
        patch.Files.Where(f => !File.Exists(Path.Combine(folder, f.Path)) || !Hash(Path.Combine(folder, f.Path)).Equals(f.Sha256, StringComparison.OrdinalIgnoreCase))
            .Select(f => f.Path).ToArray();

    /// <summary>Stale edited files whose copy is no longer the original (a file this patch newly edits still is).</summary>
    public static string[] NeedSource(string folder, Patch patch)
    {
        var stale = Stale(folder, patch);
        return patch.Files.Where(f => f.Edits is not null && stale.Contains(f.Path)
                && (!File.Exists(Path.Combine(folder, f.Path)) || !Hash(Path.Combine(folder, f.Path)).Equals(f.Original, StringComparison.OrdinalIgnoreCase)))
            .Select(f => f.Path).ToArray();
    }

    public static string? RememberedSource(string folder)
    {
        var path = Path.Combine(folder, SetUpFile);
        return File.Exists(path) ? JsonSerializer.Deserialize<SetUp>(File.ReadAllText(path))?.Source : null;
    }

    public static void Update(string folder, Patch patch, string? source)
    {
        var need = NeedSource(folder, patch);
        string? problem = source is null ? null : CheckSource(source, patch);
        if (need.Length > 0 && (source is null || problem is not null))
            throw new InvalidDataException(problem ?? $"Patching {string.Join(", ", need)} needs your own Dark Age of Camelot {patch.ClientVersion} client folder.");
        var stale = Stale(folder, patch);
        foreach (var f in patch.Files.Where(f => stale.Contains(f.Path)))
        {
            var target = Path.Combine(folder, f.Path);
            byte[] data = File.ReadAllBytes(f.Shipped ?? Path.Combine(need.Contains(f.Path) ? source! : folder, f.Path));
            foreach (var e in f.Edits ?? [])
            {
                var bytes = Convert.FromHexString(e.Bytes);
                Buffer.BlockCopy(bytes, 0, data, checked((int)e.Offset), bytes.Length);
            }
            if (!Convert.ToHexString(SHA256.HashData(data)).Equals(f.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException($"Patching {f.Path} did not give the file this game expects. Extract the whole release again.");
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            // Written beside and moved over, so a failed write never leaves a half file under the real name.
            File.WriteAllBytes(target + ".new", data);
            File.Move(target + ".new", target, true);
        }
        // A source that isn't the right client is not remembered; the one from before stays.
        string? remember = source is not null && problem is null ? Path.GetFullPath(source) : RememberedSource(folder);
        File.WriteAllText(Path.Combine(folder, SetUpFile), JsonSerializer.Serialize(new SetUp(remember)));
    }

    static string Hash(string path) { using var f = File.OpenRead(path); return Convert.ToHexString(SHA256.HashData(f)); }
}
