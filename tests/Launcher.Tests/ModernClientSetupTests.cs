/*
 * Tests ModernClientSetup and ModernClientProfile on a temporary tree: a player-client folder
 * holding game.dll, camelot.exe and a 3 MiB data file, and a runtime folder holding connect.exe, a
 * server config, client-patch.json and modern-client.json. The constructor writes the patch and
 * records game.dll's patched hash and connect.exe's hash in the profile, so the profile and the
 * copy it describes must agree. The tests cover install with progress and cancel, refusing a wrong
 * source client, naming stale files after the patch changes, refusing a bad profile or server
 * config, and the launcher's --setup-modern-client command run as a separate process.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using System.Xml.Linq;

namespace OfflineDaoc.Launcher.Tests;

public sealed class ModernClientSetupTests : IDisposable
{
    readonly string root = Path.Combine(Path.GetTempPath(), "modern-setup-" + Guid.NewGuid().ToString("N"));
    string Runtime => Path.Combine(root, "runtime");
    string Player => Path.Combine(root, "player-client");
    string Copy => Path.Combine(Runtime, "modern-client");
    /// <summary>
    /// 4096 bytes counting 0 to 255 over and over, so any byte a patch writes at offset 16 changes
    /// the hash.
    /// </summary>
    static readonly byte[] Game = Enumerable.Range(0, 4096).Select(i => (byte)i).ToArray();

    public ModernClientSetupTests()
    {
        Directory.CreateDirectory(Path.Combine(Player, "data"));
        File.WriteAllBytes(Path.Combine(Player, "game.dll"), Game);
        File.WriteAllText(Path.Combine(Player, "camelot.exe"), "client");
        // Bigger than one copy buffer, so a cancel can land inside a file.
        File.WriteAllBytes(Path.Combine(Player, "data", "zones.mpk"), new byte[3 << 20]);
        Directory.CreateDirectory(Path.Combine(Runtime, "server", "config"));
        File.WriteAllText(Path.Combine(Runtime, "connect.exe"), "connector");
        // The first call creates serverconfig.xml with its default elements and then sets IP,
        // since Server changes one element at a time.
        Server("IP", "127.0.0.1");
        string game = WritePatch("4F46464C494E45", "classes");
        // The profile names the copy folder, the connector and the hashes the installed game.dll
        // and connector must have; Port matches the default in serverconfig.xml.
        File.WriteAllText(Path.Combine(Runtime, "modern-client.json"), JsonSerializer.Serialize(new
        {
            ClientDirectory = "modern-client", ConnectorPath = "connect.exe", GameSha256 = game,
            ConnectorSha256 = Hash(File.ReadAllBytes(Path.Combine(Runtime, "connect.exe"))), Port = 10301,
        }));
    }

    public void Dispose() => Directory.Delete(root, true);

    /// <summary>
    /// Upper-case hex with the dashes removed; for example the bytes 0x0A, 0xFF come out as 0AFF.
    /// </summary>
    static string Hash(byte[] data) { using var sha = SHA256.Create(); return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", ""); }

    void Server(string element, string value)
    {
        var path = Path.Combine(Runtime, "server", "config", "serverconfig.xml");
        // An existing config is loaded, so earlier edits survive. A missing one starts from Port
        // 10301, SQLITE and a connection string relative to the server folder.
        var xml = File.Exists(path) ? XDocument.Load(path) : new XDocument(new XElement("root", new XElement("Server",
            new XElement("Port", "10301"), new XElement("DBType", "SQLITE"), new XElement("DBConnectionString", "Data Source=../data/opendaoc.sqlite3.db"))));
        xml.Root!.Element("Server")!.SetElementValue(element, value);
        xml.Save(path);
    }

    /// <summary>A patch that writes bytes into game.dll at 16, ships data/classes.ini and, when asked, newly edits
    /// data/zones.mpk. Returns game.dll's patched hash.</summary>
    string WritePatch(string bytes, string classes, bool zones = false)
    {
        var game = (byte[])Game.Clone();
        // Each two hex characters become one byte, so a 14-character string writes 7 bytes at
        // offsets 16 to 22.
        for (int i = 0; i < bytes.Length / 2; i++) game[16 + i] = Convert.ToByte(bytes.Substring(2 * i, 2), 16);
        Directory.CreateDirectory(Path.Combine(Runtime, "client-patch"));
        File.WriteAllText(Path.Combine(Runtime, "client-patch", "classes.ini"), classes);
        // The zones edit sets byte 5 of a zero-filled 3 MiB file to 1, matching the one-byte edit
        // listed below, so its target hash is known.
        var zoneData = new byte[3 << 20];
        zoneData[5] = 1;
        // game.dll is described by in-place edits checked against its original hash, while
        // classes.ini is shipped whole from client-patch.
        var files = new List<object>
        {
            new { Path = "game.dll", Sha256 = Hash(game), Original = Hash(Game), Edits = new[] { new { Offset = 16, Bytes = bytes } } },
            new { Path = "data/classes.ini", Sha256 = Hash(System.Text.Encoding.UTF8.GetBytes(classes)), Shipped = "client-patch/classes.ini" },
        };
        if (zones) files.Add(new { Path = "data/zones.mpk", Sha256 = Hash(zoneData), Original = Hash(new byte[3 << 20]), Edits = new[] { new { Offset = 5, Bytes = "01" } } });
        File.WriteAllText(Path.Combine(Runtime, "client-patch.json"), JsonSerializer.Serialize(new { ClientVersion = "1.127", Files = files }));
        return Hash(game);
    }

    /// <summary>
    /// Adapter that forwards each progress report to a delegate, so a test can collect reports in a
    /// list or cancel on a chosen one.
    /// </summary>
    sealed class Reports(Action<(long done, long total, string activity)> report) : IProgress<(long done, long total, string activity)>
    {
        public void Report((long done, long total, string activity) value) => report(value);
    }

    [Fact]
    public void InstallCopiesAndPatchesSoTheProfileStarts()
    {
        var profile = ModernClientProfile.Load(Runtime)!;
        var reports = new List<(long done, long total, string activity)>();

        // Installs from the player's folder into profile.ClientDirectory, the modern-client folder
        // under runtime.
        ModernClientSetup.Install(Player, profile.ClientDirectory, ModernClientSetup.Load(Runtime), new Reports(reports.Add), CancellationToken.None);

        Assert.True(ModernClientSetup.IsSetUp(profile));
        var info = profile.CreateStartInfo("account", "pass word");
        Assert.Equal(Copy, info.WorkingDirectory);
        Assert.Equal(Path.Combine(Runtime, "connect.exe"), info.FileName);
        // The final report must show done equal to total, with an empty activity. That total is
        // 4096 bytes of game.dll, 6 of camelot.exe and 3145728 of zones.mpk, so 4096 + 6 + 3145728
        // = 3149830.
        Assert.Equal((Game.Length + 6 + (3L << 20), Game.Length + 6 + (3L << 20), ""), reports[^1]);
        Assert.Contains(reports, r => r.activity == Path.Combine("data", "zones.mpk"));
        // The source folder must stay unpatched and gain no shipped file; patches land only in the
        // copy.
        Assert.Equal(Game, File.ReadAllBytes(Path.Combine(Player, "game.dll")));
        Assert.False(File.Exists(Path.Combine(Player, "data", "classes.ini")));
        // The copy must remember the full path of the folder it was made from.
        Assert.Equal(Path.GetFullPath(Player), ModernClientSetup.RememberedSource(Copy));
    }

    [Fact]
    public void CancelledInstallLeavesNothingSetUp()
    {
        var profile = ModernClientProfile.Load(Runtime)!;
        var patch = ModernClientSetup.Load(Runtime);
        // A first full install leaves a finished copy, so the check below shows that a cancelled
        // reinstall undoes an existing setup, not just an empty one.
        ModernClientSetup.Install(Player, Copy, patch, null, CancellationToken.None);
        using var cancel = new CancellationTokenSource();

        // Cancels on the first report whose activity starts with data, which is while zones.mpk is
        // being copied.
        Assert.Throws<OperationCanceledException>(() => ModernClientSetup.Install(Player, Copy, patch,
            new Reports(r => { if (r.activity.StartsWith("data")) cancel.Cancel(); }), cancel.Token));

        Assert.False(ModernClientSetup.IsSetUp(profile));
    }

    [Theory]
    [InlineData("camelot.exe", null)]
    [InlineData("game.dll", "another client")]
    public void CheckSourceRefusesAWrongClient(string file, string? content)
    {
        var patch = ModernClientSetup.Load(Runtime);
        // The untouched folder passes first, so the failure after the edit comes only from the
        // deleted or rewritten file, whose name the message must contain.
        Assert.Null(ModernClientSetup.CheckSource(Player, patch));
        if (content is null) File.Delete(Path.Combine(Player, file));
        else File.WriteAllText(Path.Combine(Player, file), content);

        Assert.Contains(file, ModernClientSetup.CheckSource(Player, patch));
        // Install must refuse the same source with InvalidDataException rather than copy a wrong
        // client.
        Assert.Throws<InvalidDataException>(() => ModernClientSetup.Install(Player, Copy, patch, null, CancellationToken.None));
    }

    [Fact]
    public void AChangedPatchNamesTheStaleFilesAndUpdateRemakesThem()
    {
        ModernClientSetup.Install(Player, Copy, ModernClientSetup.Load(Runtime), null, CancellationToken.None);
        // The new patch writes different bytes into game.dll, changes classes.ini's text and adds
        // an edit to zones.mpk, so all three installed files no longer match it.
        WritePatch("4E4557", "more classes", zones: true);
        var patch = ModernClientSetup.Load(Runtime);

        Assert.Equal(["game.dll", "data/classes.ini", "data/zones.mpk"], ModernClientSetup.Stale(Copy, patch));
        // game.dll is the only file expected to need the player's folder; Update without a source
        // throws, and with it leaves nothing stale.
        Assert.Equal(["game.dll"], ModernClientSetup.NeedSource(Copy, patch));
        Assert.Throws<InvalidDataException>(() => ModernClientSetup.Update(Copy, patch, null));
        ModernClientSetup.Update(Copy, patch, Player);

        Assert.Empty(ModernClientSetup.Stale(Copy, patch));
    }

    [Theory]
    [InlineData("GameSha256", "abc")]
    [InlineData("IP", "192.0.2.7")]
    [InlineData("DBConnectionString", "Data Source=../data/other.sqlite3.db")]
    public void ProfileLoadRefusesABadHashOrAnotherServer(string setting, string value)
    {
        // Inserting text right after the opening quote keeps the JSON valid but makes the stored
        // hash longer than any SHA-256 hex string.
        if (setting == "GameSha256")
            File.WriteAllText(Path.Combine(Runtime, "modern-client.json"), File.ReadAllText(Path.Combine(Runtime, "modern-client.json")).Replace("\"GameSha256\":\"", "\"GameSha256\":\"" + value));
        else Server(setting, value);

        Assert.Throws<InvalidDataException>(() => ModernClientProfile.Load(Runtime));
    }

    [Fact]
    public void SetupModernClientCommandSetsUpTheCopyOrSaysWhy()
    {
        // Copies the test output's assemblies and executables into runtime, so the launched
        // Launcher.exe runs from the folder that holds modern-client.json.
        foreach (var file in Directory.GetFiles(AppContext.BaseDirectory).Where(f => f.EndsWith(".dll") || f.EndsWith(".exe") || f.EndsWith(".config")))
            File.Copy(file, Path.Combine(Runtime, Path.GetFileName(file)));
        int Run(string client)
        {
            // The client path is quoted so a temporary path with spaces stays one argument.
            var info = new ProcessStartInfo(Path.Combine(Runtime, "Launcher.exe")) { UseShellExecute = false, Arguments = $"--setup-modern-client \"{client}\"" };
            using var process = Process.Start(info)!;
            Assert.True(process.WaitForExit(120_000));
            return process.ExitCode;
        }

        // Pointing at runtime, which has no game.dll, must exit with 1 and write the reason to
        // modern-client-setup-error.txt. The player folder must exit with 0 and leave a copy that
        // IsSetUp accepts.
        Assert.Equal(1, Run(Runtime));
        Assert.Contains("game.dll", File.ReadAllText(Path.Combine(Runtime, "modern-client-setup-error.txt")));
        Assert.Equal(0, Run(Player));
        Assert.True(ModernClientSetup.IsSetUp(ModernClientProfile.Load(Runtime)!));
    }
}
