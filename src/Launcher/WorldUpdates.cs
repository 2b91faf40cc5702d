/*
 * Brings a runtime's world database up to date. On a first run it copies the release's clean world
 * into place. It then reads a JSON list of update steps and finds the versions missing from the
 * database's patch log. It checks each pending file's SHA-256, backs up the live database, and
 * applies the steps in list order. Prepare drives this through Load and Pending, and returns the
 * collected messages.
 */
using System.Data.SQLite;
using System.Text.Json;

namespace OfflineDaoc.Launcher;

public static class WorldUpdates
{
    public const string CleanWorld = "world-clean.sqlite3.db";
    public const string Folder = "world-updates";
    public const string Index = "world-updates.json";

    /// <summary>
    /// Load accepts only Format 1, and Steps are applied in array order.
    /// </summary>
    public sealed record Chain(int Format, Step[] Steps);
    public sealed record Step(string Version, string File, string Sha256);

    public static Chain? Load(string runtime)
    {
        var path = Path.Combine(runtime, Folder, Index);
        // A missing list means there are no updates, not an error.
        if (!File.Exists(path)) return null;
        var chain = JsonSerializer.Deserialize<Chain>(File.ReadAllText(path))
            ?? throw new InvalidDataException("The world update list is empty.");
        if (chain.Format != 1) throw new InvalidDataException("This launcher doesn't know the world update list's format.");
        return chain;
    }

    public static Step[] Pending(string database, Chain chain)
    {
        // A database that doesn't exist has applied nothing, so every step is pending.
        if (!File.Exists(database)) return chain.Steps;
        using var connection = new SQLiteConnection("Data Source=" + database + ";Pooling=False;Read Only=True");
        connection.Open();
        var done = new HashSet<string>(StringComparer.Ordinal);
        // A database without the offline_patch_log table counts as having no steps recorded.
        using (var tableCheck = new SQLiteCommand("SELECT count(*) FROM sqlite_master WHERE type='table' AND name='offline_patch_log'", connection))
            if (Convert.ToInt64(tableCheck.ExecuteScalar()) > 0)
            {
                using var query = new SQLiteCommand("SELECT Version FROM offline_patch_log", connection);
                using var reader = query.ExecuteReader();
                while (reader.Read()) done.Add(reader.GetString(0));
            }
        // Keeps the list's order and drops a step only when its Version matches a logged one
        // exactly (ordinal, case-sensitive).
        return chain.Steps.Where(s => !done.Contains(s.Version)).ToArray();
    }

    // Returns the messages describing what was done.
    public static List<string> Prepare(string runtime)
    {
        var said = new List<string>();
        var data = Path.Combine(runtime, "data");
        var world = Path.Combine(data, "opendaoc.sqlite3.db");
        var clean = Path.Combine(data, CleanWorld);
        // A first run gets the release's clean world.
        if (!File.Exists(world) && File.Exists(clean))
        {
            // Copying to a temporary name and then moving it means a half-finished copy never sits
            // under the world's name.
            var tmp = world + ".new";
            File.Copy(clean, tmp, true);
            File.Move(tmp, world);
            said.Add("Made a new world from this release's clean world.");
        }
        var chain = Load(runtime);
        if (chain is null || !File.Exists(world)) return said;
        var pending = Pending(world, chain);
        if (pending.Length == 0) return said;

        // Every file is verified before the backup or any change, so one bad file stops the run
        // with the world untouched.
        foreach (var s in pending)
        {
            var f = Path.Combine(runtime, Folder, s.File);
            if (!File.Exists(f) || !Hash(f).Equals(s.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException($"The world update {s.File} is missing or damaged. Extract the whole release again.");
        }
        // The folder is named after the last pending version plus the local time, so pending
        // versions 2 and 3 give a name starting world-update-3-.
        var backup = Path.Combine(runtime, "backups", $"world-update-{pending[^1].Version}-{DateTime.Now:yyyyMMdd-HHmmss}");
        Directory.CreateDirectory(backup);
        using (var from = new SQLiteConnection("Data Source=" + world + ";Pooling=False"))
        using (var to = new SQLiteConnection("Data Source=" + Path.Combine(backup, "opendaoc.sqlite3.db") + ";Pooling=False"))
        {
            from.Open(); to.Open();
            // A page count of -1 copies the whole database in a single step.
            from.BackupDatabase(to, "main", "main", -1, null, 0);
        }
        said.Add("Backed up the world to " + backup + ".");
        // Passing said.Add lets each update's messages join the report.
        foreach (var s in pending)
            new OfflineDaoc.Patcher.WorldUpdate(world, Path.Combine(runtime, Folder, s.File), s.Version, said.Add)
                .Apply();
        // The report is written only if every step finished without throwing.
        File.WriteAllLines(Path.Combine(backup, "UPDATE-REPORT.txt"), said);
        return said;
    }

    static string Hash(string path) { using var f = File.OpenRead(path); return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(f)); }
}
