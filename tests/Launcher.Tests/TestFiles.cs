using System.Data.SQLite;

namespace OfflineDaoc.Launcher.Tests;

/// <summary>What several tests need: SQL run on a world file, and the repository's stand-in program.</summary>
internal static class TestFiles
{
    public static void Sql(string database, string sql)
    {
        using var connection = new SQLiteConnection("Data Source=" + database + ";Pooling=False");
        connection.Open();
        using var command = new SQLiteCommand(sql, connection);
        command.ExecuteNonQuery();
    }

    /// <summary>The repository's top folder, found upwards from the test build.</summary>
    public static string Top()
    {
        var folder = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
        while (!File.Exists(Path.Combine(folder.FullName, "stubs", "Stubs.csproj"))) folder = folder.Parent!;
        return folder.FullName;
    }

    /// <summary>The native stand-in program copied into the folder under the name it stands in for, as the demo layout does.</summary>
    public static string StandIn(string folder, string name)
    {
        string built = Path.Combine(Top(), "stubs", "bin", "Debug", "net10.0");
        Directory.CreateDirectory(folder);
        foreach (string file in new[] { "Stubs.dll", "Stubs.deps.json", "Stubs.runtimeconfig.json" })
            File.Copy(Path.Combine(built, file), Path.Combine(folder, file));
        File.Copy(Path.Combine(built, "Stubs"), Path.Combine(folder, name));
        return Path.Combine(folder, name);
    }
}
