/*
 * Runs the launcher's main window for one installation. The server root comes from ServerRootFor,
 * and GameUpdater is asked whether the server runs on every two-second tick and after each action,
 * keeping the state line and the START/STOP label in step. START SERVER prepares the world on a
 * worker thread before it starts CoreServer.exe. ENTER REALM starts the server when needed, sets
 * up a modern client copy when a profile exists, and starts the client against loopback with this
 * installation's own account. The other buttons open their windows through Open, or write and open
 * the Herald page.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Net;
using OfflineDaoc.Launcher.Updates;

namespace OfflineDaoc.Launcher;

/// <summary>
/// The launcher's main window: starts and stops this installation's server, starts the game
/// client, and opens every other part (Join Friend, Host for Friends, Living Server, Camelot
/// Herald, Updates).
/// </summary>
internal sealed class MainForm : Form
{
    /// <summary>
    /// The field initializer runs before the constructor, so _gameRoot can be derived from it
    /// there.
    /// </summary>
    private readonly string _runtime = ServerRootFor(AppContext.BaseDirectory);
    private readonly string _gameRoot;
    /// <summary>
    /// Null when there is no update source; the UPDATES button is then hidden.
    /// </summary>
    private readonly GameUpdater? _updater = UpdateForm.TryCreate(AppContext.BaseDirectory);

    private readonly Label _state = Line(12, FontStyle.Bold, DaocTheme.GoldLight);
    private readonly Label _status = Line(8.5f, FontStyle.Regular, DaocTheme.Parchment);
    private readonly RuneButton _server = Action("START SERVER", Color.FromArgb(110, 128, 70));
    private readonly RuneButton _enter = Action("ENTER REALM", Color.FromArgb(150, 112, 52));
    private readonly RuneButton _join = Action("JOIN FRIEND", Color.FromArgb(65, 94, 145));
    private readonly RuneButton _host = Action("HOST FOR FRIENDS", Color.FromArgb(65, 94, 145));
    private readonly RuneButton _living = Action("LIVING SERVER", Color.FromArgb(92, 84, 128));
    private readonly RuneButton _herald = Action("CAMELOT HERALD", Color.FromArgb(92, 84, 128));
    private readonly RuneButton _updates = Action("UPDATES", DaocTheme.Iron);
    private readonly System.Windows.Forms.Timer _refresh = new() { Interval = 2000 };

    public MainForm()
    {
        // The game folder is the parent of the server root: D:\game\runtime gives D:\game.
        _gameRoot = Path.GetDirectoryName(_runtime)!;
        Text = "DAoC Sandbox";
        ClientSize = new Size(720, 400);
        MinimumSize = new Size(700, 380);
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = DaocTheme.Void;
        ForeColor = DaocTheme.Text;
        Font = new Font("Georgia", 8.5f);
        AutoScaleMode = AutoScaleMode.Dpi;

        StoneSurface frame = new() { Dock = DockStyle.Fill, Padding = new Padding(14) };
        Controls.Add(frame);

        TableLayoutPanel layout = new()
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 4,
            BackColor = Color.Transparent,
            Padding = new Padding(4)
        };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 32));
        // The button row has a fixed 134-pixel height, and the status row below takes the rest.
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 134));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.Controls.Add(new Label
        {
            Text = "DAOC SANDBOX",
            Dock = DockStyle.Fill,
            ForeColor = DaocTheme.GoldLight,
            Font = new Font("Georgia", 18, FontStyle.Bold),
            TextAlign = ContentAlignment.MiddleLeft
        }, 0, 0);
        layout.Controls.Add(_state, 0, 1);

        FlowLayoutPanel buttons = new()
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.LeftToRight,
            BackColor = Color.Transparent
        };
        buttons.Controls.AddRange([_server, _enter, _join, _host, _living, _herald, _updates]);
        layout.Controls.Add(buttons, 0, 2);
        _status.TextAlign = ContentAlignment.TopLeft;
        layout.Controls.Add(_status, 0, 3);
        frame.Controls.Add(layout);

        // The click checks the live server state rather than the button text, which may lag by up
        // to one tick.
        _server.Click += async (_, _) =>
        {
            if (ServerRunning()) StopServer();
            else await StartServerAsync();
        };
        _enter.Click += async (_, _) => await EnterRealmAsync();
        _join.Click += (_, _) => Open(() =>
        {
            // As --join: from inside the new-client folder, no modern profile is loaded.
            ModernClientProfile? profile = IsNewClientFolder(AppContext.BaseDirectory) ? null : ModernClientProfile.Load(_runtime);
            return new JoinFriendForm(_runtime, profile);
        });
        _host.Click += (_, _) => Open(() => new HostForFriendsForm(_runtime, ServerRunning));
        _living.Click += (_, _) => Open(() => new LivingServerForm(_runtime, ServerRunning));
        _herald.Click += (_, _) => ShowHerald();
        // Without an update source there is nothing to update from.
        _updates.Visible = _updater is not null;
        _updates.Click += (_, _) =>
        {
            // A replaced launcher has been started again, so this one closes.
            if (UpdateForm.ShowUpdates(this, _updater!)) Close();
        };

        _refresh.Tick += (_, _) => ShowServerState();
        // The timer is disposed with the window, so no tick reaches a closed form.
        FormClosed += (_, _) => _refresh.Dispose();
        Shown += async (_, _) =>
        {
            ShowServerState();
            _refresh.Start();
            // The update check runs after the window is shown, so the window doesn't wait for it;
            // IsDisposed covers a window closed during the await.
            if (_updater is not null && await UpdateForm.CheckAsync(_updater) is { UpToDate: false } && !IsDisposed)
            {
                _updates.Text = "UPDATES (NEW)";
                _updates.Accent = Color.FromArgb(150, 112, 52);
            }
        };
    }

    private bool ServerRunning() => GameUpdater.ServerRunning(_gameRoot);

    private void ShowServerState()
    {
        bool running = ServerRunning();
        _state.Text = running ? "Your server is running." : "Your server is stopped.";
        _state.ForeColor = running ? DaocTheme.Success : DaocTheme.GoldLight;
        _server.Text = running ? "STOP SERVER" : "START SERVER";
    }

    /// <summary>
    /// Brings the world up to this release first and shows what that did; an error there stops
    /// the start. Returns whether the server was started.
    /// </summary>
    private async Task<bool> StartServerAsync()
    {
        // Disabled so a second click can't start a second server; the finally block re-enables it
        // on every return.
        _server.Enabled = false;
        try
        {
            List<string> said;
            try
            {
                // Preparing runs off the UI thread; the lines it returns are shown above the
                // result of the start.
                said = await Task.Run(() => WorldUpdates.Prepare(_runtime));
            }
            catch (Exception error)
            {
                SetStatus("The world could not be prepared, the server was not started: " + error.Message, DaocTheme.Danger);
                return false;
            }
            string server = Path.Combine(_runtime, "server", "CoreServer.exe");
            try
            {
                // The server runs with its own folder as working directory; the Process handle is
                // disposed at once and the server keeps running.
                Process.Start(new ProcessStartInfo(server) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(server)! })?.Dispose();
            }
            catch (Exception error) when (error is Win32Exception or InvalidOperationException)
            {
                // The preparation messages stay visible with the start error added after them.
                SetStatus(string.Join("\n", said.Append("Could not start " + server + ": " + error.Message)), DaocTheme.Danger);
                return false;
            }
            SetStatus(string.Join("\n", said.Append("Server started.")), DaocTheme.Success);
            return true;
        }
        finally
        {
            _server.Enabled = true;
            ShowServerState();
        }
    }

    private void StopServer()
    {
        // Null when no server process is found; the ?. calls then do nothing and the status still
        // reads stopped.
        using var server = GameUpdater.ServerProcess(_gameRoot);
        try
        {
            server?.Kill();
            // Waits at most five seconds for the process to exit.
            server?.WaitForExit(5000);
            SetStatus("Server stopped.", DaocTheme.Success);
        }
        catch (Exception error) when (error is Win32Exception or InvalidOperationException)
        {
            SetStatus("Could not stop the server: " + error.Message, DaocTheme.Danger);
        }
        ShowServerState();
    }

    /// <summary>Starts the server when it is stopped, then the client with this installation's own account.</summary>
    private async Task EnterRealmAsync()
    {
        // With the server already up, the status is cleared so that AppendStatus starts it on a
        // fresh line.
        if (ServerRunning()) SetStatus("", DaocTheme.Success);
        else if (!await StartServerAsync()) return;
        try
        {
            var profile = ModernClientProfile.Load(_runtime);
            // A declined or failed setup ends here, leaving the current status as it is.
            if (profile is not null && !ModernClientSetupForm.EnsureSetUp(this, profile, _runtime)) return;
            var client = JoinClient.For(_runtime, profile);
            if (!client.IsInstalled)
            {
                // Names whichever file is absent: when the connector exists, game.dll is the
                // missing one; otherwise the connector is reported.
                string missing = File.Exists(client.Connector) ? Path.Combine(client.ClientDirectory, "game.dll") : client.Connector;
                SetStatus($"The game client is not installed in {client.ClientDirectory}: {Path.GetFileName(missing)} is missing.", DaocTheme.Danger);
                return;
            }
            var account = PortableCredentials.ReadOrCreate(_runtime);
            // Loopback, because ENTER REALM always plays on this installation's own server.
            Process.Start(client.CreateStartInfo(IPAddress.Loopback, account.Account, account.Password))?.Dispose();
            AppendStatus("The game client is starting.");
        }
        catch (Exception error)
        {
            SetStatus("The game client could not start: " + error.Message, DaocTheme.Danger);
        }
    }

    private void ShowHerald()
    {
        string page;
        try
        {
            // HeraldPage.Write builds the page from the world database and realm-events.txt into
            // the herald folder and returns its path.
            page = HeraldPage.Write(Path.Combine(_runtime, "data", "opendaoc.sqlite3.db"), Path.Combine(_runtime, "server", "realm-events.txt"),
                Path.Combine(_runtime, "herald"), DateTime.Now);
        }
        catch (Exception error)
        {
            SetStatus("The Camelot Herald could not be written: " + error.Message, DaocTheme.Danger);
            return;
        }
        SetStatus("The Camelot Herald is at " + page, DaocTheme.Success);
        try
        {
            // Shell execution opens the page with the program registered for its file type.
            Process.Start(new ProcessStartInfo(page) { UseShellExecute = true })?.Dispose();
        }
        catch (Exception error) when (error is Win32Exception or InvalidOperationException)
        {
            AppendStatus("Nothing here opens it: " + error.Message);
        }
    }

    /// <summary>Shows another window over this one; a window that can't open says why here.</summary>
    private void Open(Func<Form> make)
    {
        try
        {
            // ShowDialog blocks until the window closes, and using then disposes it.
            using var form = make();
            form.ShowDialog(this);
        }
        catch (Exception error)
        {
            SetStatus("The window could not open: " + error.Message, DaocTheme.Danger);
        }
        // The dialog may have started or stopped the server, so the state is shown again.
        ShowServerState();
    }

    private void SetStatus(string text, Color color)
    {
        _status.Text = text;
        _status.ForeColor = color;
    }

    /// <summary>
    /// Adds a line without changing the colour the last SetStatus chose.
    /// </summary>
    private void AppendStatus(string text) => _status.Text = _status.Text.Length == 0 ? text : _status.Text + "\n" + text;

    private static Label Line(float size, FontStyle style, Color color) => new()
    {
        AutoSize = false,
        Dock = DockStyle.Fill,
        ForeColor = color,
        Font = new Font("Georgia", size, style),
        TextAlign = ContentAlignment.MiddleLeft
    };

    private static RuneButton Action(string text, Color accent) => new() { Text = text, Width = 210, Height = 34, Accent = accent, Margin = new Padding(4) };

    /// <summary>
    /// The folder this installation's server lives in. The launcher lives in &lt;game&gt;/runtime,
    /// which is its own server root; a copy in &lt;game&gt;/new-client/runtime uses &lt;game&gt;/runtime.
    /// </summary>
    public static string ServerRootFor(string folder)
    {
        // Trimming trailing separators keeps GetFileName from returning empty: D:\game\runtime\
        // becomes D:\game\runtime.
        string full = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        // From D:\game\new-client\runtime this goes up two folders and gives D:\game\runtime; any
        // other folder is its own root.
        return IsNewClientFolder(full) ? Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(full)!)!, "runtime") : full;
    }

    /// <summary>Whether the folder is &lt;game&gt;/new-client/runtime.</summary>
    public static bool IsNewClientFolder(string folder)
    {
        string full = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        // Both folder names are compared case-insensitively, so New-Client\Runtime matches too.
        return string.Equals(Path.GetFileName(full), "runtime", StringComparison.OrdinalIgnoreCase)
            && string.Equals(Path.GetFileName(Path.GetDirectoryName(full)), "new-client", StringComparison.OrdinalIgnoreCase);
    }
}
