using System.Data.SQLite;

namespace OfflineDaoc.Patcher;

/// <summary>Applies one world update step to the world database.</summary>
public sealed class WorldUpdate(string world, string file, string version, Action<string> log)
{
    // The step file is the release's own SQL script, run as given. The script and the line in
    // offline_patch_log share one transaction, so a failing step leaves the world as it was.
    public void Apply()
    {
        var name = Path.GetFileName(file);
        try
        {
            var sql = File.ReadAllText(file);
            using var connection = new SQLiteConnection("Data Source=" + world + ";Pooling=False;FailIfMissing=True");
            connection.Open();
            using var transaction = connection.BeginTransaction();
            using (var step = new SQLiteCommand(sql, connection, transaction))
                step.ExecuteNonQuery();
            using (var table = new SQLiteCommand("CREATE TABLE IF NOT EXISTS offline_patch_log (Version TEXT NOT NULL PRIMARY KEY, AppliedUtc TEXT)", connection, transaction))
                table.ExecuteNonQuery();
            using (var record = new SQLiteCommand("INSERT INTO offline_patch_log (Version, AppliedUtc) VALUES (@version, @applied)", connection, transaction))
            {
                record.Parameters.AddWithValue("@version", version);
                record.Parameters.AddWithValue("@applied", DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ"));
                record.ExecuteNonQuery();
            }
            transaction.Commit();
        }
        catch (Exception error)
        {
            throw new InvalidDataException($"The world update {name} ({version}) failed and was not applied: {error.Message}", error);
        }
        log($"Applied world update {version} ({name}).");
    }
}
