/*
 * Entry point of the launcher. It first handles windowless command-line modes: verifying the
 * profile, setting up the client from a given folder, preparing the world, creating the portable
 * account, saving recommended settings, and updating headlessly. Each of these reports through the
 * console, a file next to the executable, or Environment.ExitCode, and returns before WinForms is
 * initialized. Otherwise it opens the Join Friend window, or runs the installer check and may hand
 * off to the new client runtime. If neither applies, it opens the main launcher window.
 */
using System.Diagnostics;
using System.Threading;
using OfflineDaoc.Launcher.Updates;

namespace OfflineDaoc.Launcher;

internal static class Program
{
    /// <summary>
    /// Windows Forms and its dialogs require a single-threaded apartment on the main thread.
    /// </summary>
    [STAThread]
    private static void Main(string[] args)
    {
        if (args.Length == 1 && args[0] == "--verify-modern-profile")
        {
            try
            {
                var profile = ModernClientProfile.Load(AppContext.BaseDirectory) ?? throw new InvalidDataException("No modern client profile is installed.");
                // Exercise argument creation without launching the Windows client or writing credentials.
                profile.CreateStartInfo("verification-only", "not-used", null);
                // Written only on success, so a missing file together with exit code 1 marks a
                // failed verification.
                File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "modern-profile-verification.json"),
                    System.Text.Json.JsonSerializer.Serialize(new { success = true, endpoint = profile.Endpoint, runningClient = false, writesCredentials = false }));
            }
            catch
            {
                Environment.ExitCode = 1;
            }
            return;
        }
        // args[1] is the player's client folder: an existing copy is updated from it, otherwise a
        // full install runs with no progress and no cancellation.
        if (args.Length == 2 && args[0] == "--setup-modern-client")
        {
            try
            {
                var profile = ModernClientProfile.Load(AppContext.BaseDirectory) ?? throw new InvalidDataException("No modern client profile is installed.");
                var patch = ModernClientSetup.Load(AppContext.BaseDirectory);
                if (ModernClientSetup.IsSetUp(profile))
                {
                    ModernClientSetup.Update(profile.ClientDirectory, patch, args[1]);
                }
                else
                {
                    ModernClientSetup.Install(args[1], profile.ClientDirectory, patch, null, CancellationToken.None);
                }
                // Confirms the profile can still build its start arguments against the copy that
                // was just set up.
                profile.CreateStartInfo("verification-only", "not-used", null);
            }
            catch (Exception error)
            {
                // The full exception text goes to a file, because this mode has no window and no
                // other error channel.
                File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "modern-client-setup-error.txt"), error.ToString());
                Environment.ExitCode = 1;
            }
            return;
        }
        if (args.Length == 1 && args[0] == "--prepare-world")
        {
            try
            {
                // Each log line from Prepare is printed; a failure goes to standard error with
                // exit code 1.
                foreach (string log in WorldUpdates.Prepare(MainForm.ServerRootFor(AppContext.BaseDirectory)))
                {
                    Console.WriteLine(log);
                }
            }
            catch (Exception error)
            {
                Console.Error.WriteLine(error);
                Environment.ExitCode = 1;
            }
            return;
        }
        if (args.Length == 1 && args[0] == "--prepare-portable-account")
        {
            PortableCredentials.ReadOrCreate(MainForm.ServerRootFor(AppContext.BaseDirectory));
            return;
        }
        if (args.Length == 1 && args[0] == "--apply-recommended-settings")
        {
            Environment.ExitCode = ApplyRecommendedSettings();
            return;
        }
        if (args.Length >= 1 && args[0] == "--update-headless")
        {
            Environment.ExitCode = UpdateHeadless(args.Skip(1).ToArray());
            return;
        }

        // Only the modes that show UI reach this point; the headless modes returned above.
        ApplicationConfiguration.Initialize();
        if (args.Length == 1 && args[0] == "--join")
        {
            try
            {
                string root = MainForm.ServerRootFor(AppContext.BaseDirectory);
                // When running from the new client's folder, no modern profile is loaded and Join
                // Friend gets null.
                ModernClientProfile? profile = MainForm.IsNewClientFolder(AppContext.BaseDirectory)
                    ? null
                    : ModernClientProfile.Load(root);
                Application.Run(new JoinFriendForm(root, profile));
            }
            catch (Exception error)
            {
                MessageBox.Show(error.Message, "Join Friend could not start", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            return;
        }
        // TryCreate returns null when there is no updater; if EnsureInstalled reports false, the
        // launcher stops.
        var updater = UpdateForm.TryCreate(AppContext.BaseDirectory);
        if (updater is not null)
        {
            try
            {
                if (!UpdateForm.EnsureInstalled(updater))
                {
                    return;
                }
            }
            catch (Exception error)
            {
                MessageBox.Show(error.Message, "DAoC Sandbox installation", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
        }
        if (args.Length == 1 && args[0] == "--new-client" && !MainForm.IsNewClientFolder(AppContext.BaseDirectory))
        {
            // The game root is the parent of the server root; the new client counts as installed
            // only if both its runtime executable and its Godot project file exist.
            string gameRoot = Path.GetFullPath(Path.Combine(MainForm.ServerRootFor(AppContext.BaseDirectory), ".."));
            string newRuntime = Path.Combine(gameRoot, "new-client", "runtime", "OfflineDAoC.exe");
            if (File.Exists(newRuntime) && File.Exists(Path.Combine(gameRoot, "new-client", "godot", "project.godot")))
            {
                // The executable is started directly from its own folder, and this launcher exits
                // at once.
                Process.Start(new ProcessStartInfo(newRuntime) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(newRuntime)! });
                return;
            }
            // The new client is missing, so the player is told and control falls through to the
            // old launcher window.
            MessageBox.Show(Lang.T("Der neue Client ist nicht installiert. Mit UPDATES im Launcher kann er nachinstalliert werden.\n\nJetzt startet der Launcher für den alten Client.",
                    "The new client isn't installed. UPDATES in the launcher can add it.\n\nThe launcher for the old client starts now."),
                "DAoC Sandbox", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        try
        {
            Application.Run(new MainForm());
        }
        catch (Exception error)
        {
            MessageBox.Show(error.Message, "DAoC Sandbox launcher could not start", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Installs the patch packs this client has not taken yet without any UI, using the
    /// update-source.txt next to the runtime. Without arguments the default components are used.
    /// </summary>
    private static int UpdateHeadless(string[] components)
    {
        try
        {
            // Fails with exit code 1 when the runtime has no update source configured.
            var updater = GameUpdater.ForLauncher(AppContext.BaseDirectory)
                ?? throw new InvalidOperationException("No runtime\\update-source.txt.");
            updater.CleanTrash();
            var manifest = updater.FetchManifestAsync().GetAwaiter().GetResult();
            // Components named on the command line replace the manifest's defaults.
            var plan = updater.MakePlan(manifest, components.Length > 0 ? components : updater.DefaultComponents(manifest));
            Console.WriteLine($"Installed {updater.State.Version ?? "-"}, newest {manifest.Version}: {plan.Install.Length} packs " +
                $"({GameUpdater.Size(plan.DownloadBytes)}), {plan.Remove.Length} to remove, components {string.Join(",", plan.Components)}");
            // Integer division truncates toward zero, so -1 / 10 is 0 and a 0% report does not
            // print. With 9%, 10%, 15% and 20% in turn, only 10% and 20% print, because last
            // changes only when a line is printed.
            int last = -1;
            var progress = new SynchronousProgress(p =>
            {
                // A total of 0 counts as 100% instead of dividing by zero.
                int percent = p.Total == 0 ? 100 : (int)(p.Done * 100 / p.Total);
                if (percent / 10 != last / 10)
                {
                    last = percent;
                    Console.WriteLine($"  {percent}% {p.PacksDone}/{p.PacksTotal} {p.Activity}");
                }
            });
            // Blocking on the task keeps this synchronous path simple, and GetResult rethrows the
            // original exception into the catch below.
            var result = updater.ApplyAsync(plan, progress, CancellationToken.None).GetAwaiter().GetResult();
            Console.WriteLine($"Done: {result.Packs} packs, {result.Removed} files removed, launcher replaced: {result.LauncherReplaced}");
            return 0;
        }
        catch (Exception error)
        {
            Console.Error.WriteLine(error);
            return 1;
        }
    }

    private static int ApplyRecommendedSettings()
    {
        string databasePath = Path.Combine(MainForm.ServerRootFor(AppContext.BaseDirectory), "data", "opendaoc.sqlite3.db");
        try
        {
            // Running server processes are counted once, before saving; the delegate handed to
            // Save answers from that single count.
            int servers = Process.GetProcessesByName("CoreServer").Length;
            SocialExpansionSettings.Recommended.Save(databasePath, null, () => servers == 0, null);
            var problems = new List<string>();
            var reread = SocialExpansionSettings.Load(databasePath, problems);
            // The settings are read back and compared: exit code 0 if they equal Recommended with
            // no problems, 2 if they differ, and 1 if an exception occurs.
            bool saved = reread == SocialExpansionSettings.Recommended && problems.Count == 0;
            Console.WriteLine(saved
                ? "Recommended Living Server settings saved in " + databasePath
                : "Saved, but reading back differs: " + string.Join("; ", problems));
            return saved ? 0 : 2;
        }
        catch (Exception error)
        {
            Console.WriteLine("Recommended settings not saved: " + error.Message);
            return 1;
        }
    }

    /// <summary>
    /// Calls the callback directly on whatever thread reports, rather than posting to a
    /// synchronization context as Progress&lt;T&gt; does. The lock serializes concurrent reports so
    /// the shared last value and the console lines stay consistent.
    /// </summary>
    private sealed class SynchronousProgress(Action<GameUpdater.Progress> report) : IProgress<GameUpdater.Progress>
    {
        private readonly object _lock = new();

        public void Report(GameUpdater.Progress value)
        {
            lock (_lock)
            {
                report(value);
            }
        }
    }
}
