/*
 * Runs one window that either installs the game on first start or applies updates later, and the
 * static entry points decide afterwards whether the launcher must restart. When the form is shown,
 * LoadAsync fetches the manifest and adds one checkbox per component. UpdatePlan then turns the
 * ticked ids into a plan and checks it against free disk space. When the plan contains packs from
 * offline sources, ScanAsync looks for them on disk and enables the start button only when none
 * are missing. RunAsync applies the plan with progress reports, and the shared cancellation source
 * lets a close request pause it. The fields _manifest, _plan, _running and _scan are shared by
 * these methods, and UpdatePlan does nothing until LoadAsync has set _manifest.
 */
using System.Diagnostics;

namespace OfflineDaoc.Launcher.Updates;

/// <summary>
/// Downloading and updating. One window for both moments: on the very first start it installs
/// the game; on later starts it finds out what is new, shows how big it is and how much space
/// is there, and waits for the player to say yes.
/// </summary>
internal sealed class UpdateForm : Form
{
    private readonly GameUpdater _updater;
    private readonly bool _firstInstall;

    private readonly Label _title = Line(15, FontStyle.Bold, DaocTheme.GoldLight);
    private readonly Label _state = Line(10, FontStyle.Bold, DaocTheme.Text);
    private readonly Label _notes = Line(8.5f, FontStyle.Italic, DaocTheme.Parchment);
    private readonly FlowLayoutPanel _components = new()
    {
        Dock = DockStyle.Fill,
        FlowDirection = FlowDirection.TopDown,
        WrapContents = false,
        AutoScroll = true,
        BackColor = Color.Transparent
    };
    private readonly Label _size = Line(9, FontStyle.Regular, DaocTheme.Parchment);
    private readonly ProgressBar _bar = new()
    {
        Dock = DockStyle.Fill,
        Minimum = 0,
        Maximum = ProgressSteps,
        Margin = new Padding(0, 6, 0, 6)
    };
    private readonly Label _activity = Line(8.5f, FontStyle.Regular, DaocTheme.Muted);
    private readonly Button _go = Action(Lang.T("INSTALLIEREN", "INSTALL"), Color.FromArgb(110, 128, 70));
    private readonly Button _close = Action(Lang.T("SCHLIESSEN", "CLOSE"), DaocTheme.Iron);
    private readonly Button _find = Action(Lang.T("PAKETE SUCHEN…", "FIND FILES…"), Color.FromArgb(150, 112, 52));
    private readonly Dictionary<string, CheckBox> _boxes = [];

    /// <summary>
    /// Null until LoadAsync succeeds; UpdatePlan returns early while it is null.
    /// </summary>
    private GameUpdater.Manifest? _manifest;
    /// <summary>
    /// Recomputed on every checkbox change and folder pick; RunAsync applies whichever plan was
    /// computed last.
    /// </summary>
    private GameUpdater.Plan? _plan;
    /// <summary>
    /// Non-null exactly while ApplyAsync runs. FormClosing and ScanAsync read it as "a download is
    /// in progress".
    /// </summary>
    private CancellationTokenSource? _running;
    /// <summary>
    /// Generation counter for folder scans. Each scan takes the next number, and UpdatePlan and
    /// RunAsync bump it to outdate a scan still running. For example, scan 3 starts and a box is
    /// unticked, which starts scan 4; when scan 3 finishes, 3 != 4 and its result is dropped.
    /// </summary>
    private int _scan;
    /// <summary>
    /// Whether _activity currently shows scan text, so UpdatePlan clears it only when a scan
    /// message is on screen.
    /// </summary>
    private bool _scanShown;

    /// <summary>The caller must restart the launcher: its own file was replaced, or another instance is open.</summary>
    public bool RestartNeeded { get; private set; }

    /// <summary>
    /// Private; the form is only built through EnsureInstalled or ShowUpdates.
    /// </summary>
    private UpdateForm(GameUpdater updater, bool firstInstall)
    {
        _updater = updater;
        _firstInstall = firstInstall;
        Text = firstInstall ? Lang.T("DAoC Sandbox installieren", "Install DAoC Sandbox") : Lang.T("DAoC Sandbox — Updates", "DAoC Sandbox — Updates");
        ClientSize = new Size(680, 540);
        MinimumSize = new Size(640, 500);
        // A first install runs before any main window exists, so it centres on the screen; the
        // updates dialog centres over its owner.
        StartPosition = firstInstall ? FormStartPosition.CenterScreen : FormStartPosition.CenterParent;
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
            RowCount = 8,
            BackColor = Color.Transparent,
            Padding = new Padding(4)
        };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        // The components region gets the leftover height, so every button stays in view.
        foreach (float height in new float[] { 40, 30, 40 })
        {
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
        }
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        foreach (float height in new float[] { 44, 30, 48, 46 })
        {
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
        }

        _title.Text = firstInstall
            ? Lang.T("DAOC SANDBOX INSTALLIEREN", "INSTALL DAOC SANDBOX")
            : Lang.T("UPDATES", "UPDATES");
        _state.Text = Lang.T("Frage nach der neuesten Version…", "Asking for the newest version…");

        layout.Controls.Add(_title, 0, 0);
        layout.Controls.Add(_state, 0, 1);
        layout.Controls.Add(_notes, 0, 2);
        layout.Controls.Add(_components, 0, 3);
        layout.Controls.Add(_size, 0, 4);
        layout.Controls.Add(_bar, 0, 5);
        layout.Controls.Add(_activity, 0, 6);

        FlowLayoutPanel buttons = new()
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.RightToLeft,
            BackColor = Color.Transparent
        };
        // With RightToLeft flow, the first control added sits at the right edge, so the order on
        // screen is Find, Go, Close.
        buttons.Controls.Add(_close);
        buttons.Controls.Add(_go);
        buttons.Controls.Add(_find);
        layout.Controls.Add(buttons, 0, 7);
        frame.Controls.Add(layout);

        // Go stays off until UpdatePlan finds a plan that fits, and Find stays hidden until the
        // manifest has offline sources.
        _go.Enabled = false;
        _find.Visible = false;
        _find.Click += (_, _) => PickFolder();
        _go.Click += async (_, _) => await RunAsync();
        _close.Click += (_, _) => Close();

        // A download is cancelled, never killed; the player is told what the pause costs.
        FormClosing += (_, e) =>
        {
            // No download running, so the window closes normally.
            if (_running is null)
            {
                return;
            }
            if (MessageBox.Show(this,
                    Lang.T("Download anhalten? Beim nächsten Mal geht es dort weiter, wo er aufgehört hat.", "Pause the download? Next time it continues where it stopped."),
                    Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
            {
                // Cancel only requests a stop. RunAsync's OperationCanceledException handler then
                // clears _running, so the next close goes through.
                _running.Cancel();
            }
            // The close is refused whether or not the player agreed, so the window stays up to
            // show the paused state.
            e.Cancel = true;
        };

        // Fetching starts once the window is shown, so the "Asking for the newest version" text is
        // already painted during the network call.
        Shown += async (_, _) => await LoadAsync();
    }

    /// <summary>The updater for the launcher in that folder, for the main window to build one from.</summary>
    public static GameUpdater? TryCreate(string launcherFolder)
    {
        // Any exception while building the updater gives null, and the caller decides what to do
        // without one.
        try
        {
            return GameUpdater.ForLauncher(launcherFolder);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Installs the game before the launcher hands over. Returns whether there is a game to
    /// hand over to; false also when the launcher has just been restarted and this process should stop.
    /// </summary>
    public static bool EnsureInstalled(GameUpdater updater)
    {
        // Runs on every start before the installed check, so it happens even when no window opens.
        updater.CleanTrash();
        if (updater.IsInstalled)
        {
            return true;
        }

        using UpdateForm form = new(updater, firstInstall: true);
        // Runs a message loop for this form alone, because no main window exists yet; it returns
        // when the form closes.
        Application.Run(form);
        if (form.RestartNeeded)
        {
            // The new process is started here; returning false tells the caller that this process
            // should stop.
            Restart();
            return false;
        }
        // If the player closed early or the install failed, this is false and there is no game to
        // hand over to.
        return updater.IsInstalled;
    }

    /// <summary>The settings page's "Updates" button. Returns whether the launcher was replaced and restarted.</summary>
    public static bool ShowUpdates(IWin32Window? owner, GameUpdater updater)
    {
        using UpdateForm form = new(updater, firstInstall: false);
        form.ShowDialog(owner);
        // RunAsync sets RestartNeeded after every successful update from this dialog, so any
        // completed update ends in a restart.
        if (!form.RestartNeeded)
        {
            return false;
        }
        Restart();
        return true;
    }

    /// <summary>
    /// Whether there is something to download, for the main window to show a marker on the button.
    /// Null on any failure — a marker that can't be trusted stays off, and the settings are never
    /// blocked by the network being down.
    /// </summary>
    public static async Task<GameUpdater.Plan?> CheckAsync(GameUpdater updater)
    {
        try
        {
            // Not cancellable; the marker check waits for the fetch or its failure.
            GameUpdater.Manifest manifest = await updater.FetchManifestAsync(CancellationToken.None);
            // No checkboxes exist here, so the plan uses the default components.
            return updater.MakePlan(manifest, updater.DefaultComponents(manifest));
        }
        catch
        {
            return null;
        }
    }

    private static void Restart()
    {
        // Starts the entry assembly's file again from the application's base directory; the
        // callers then let the current process end.
        Process.Start(new ProcessStartInfo(System.Reflection.Assembly.GetEntryAssembly()!.Location)
        {
            UseShellExecute = false,
            WorkingDirectory = AppContext.BaseDirectory
        });
    }

    private async Task LoadAsync()
    {
        try
        {
            // On failure the form stays open with Go disabled, so Close is the only action left.
            _manifest = await _updater.FetchManifestAsync(CancellationToken.None);
        }
        catch (Exception ex)
        {
            _state.Text = Lang.T("Die Update-Quelle ist nicht erreichbar.", "The update source can't be reached.");
            _state.ForeColor = DaocTheme.Danger;
            // Shows which URL failed and why, below the state line.
            _activity.Text = _updater.ManifestUrl + ": " + ex.Message;
            return;
        }

        // Shows a dash when no installed version is recorded.
        string installed = _updater.State.Version ?? "–";
        _state.Text = _firstInstall
            ? Lang.T($"Version {_manifest.Version} herunterladen", $"Download version {_manifest.Version}")
            : Lang.T($"Installiert: {installed}     Neueste: {_manifest.Version}",
                     $"Installed: {installed}     Newest: {_manifest.Version}");
        // German uses Notes; English prefers NotesEn and falls back to Notes, then to an empty
        // text.
        _notes.Text = Lang.German ? _manifest.Notes ?? "" : _manifest.NotesEn ?? _manifest.Notes ?? "";

        string[] defaults = _updater.DefaultComponents(_manifest);
        // Ordering by a bool descending puts required components first. LINQ ordering is stable,
        // so each group keeps its manifest order.
        foreach (var (id, component) in _manifest.Components.OrderByDescending(c => c.Value.Required))
        {
            // Required components are always ticked and locked; optional ones start ticked when
            // they are among the defaults.
            CheckBox box = new()
            {
                Text = Lang.German ? component.Title : component.TitleEn ?? component.Title,
                Checked = component.Required || defaults.Contains(id),
                Enabled = !component.Required,
                AutoSize = true,
                ForeColor = DaocTheme.Text,
                BackColor = Color.Transparent,
                Font = new Font("Georgia", 9.5f, FontStyle.Bold),
                Margin = new Padding(2, 4, 2, 0)
            };
            // Attached after Checked is set, so building the list does not run UpdatePlan once per
            // box; a single call follows the loop.
            box.CheckedChanged += (_, _) => UpdatePlan();
            // Keyed by component id, the same ids UpdatePlan passes to MakePlan.
            _boxes[id] = box;
            _components.Controls.Add(box);

            // A height of 0 in MaximumSize leaves the height free, so the note wraps at 570 pixels
            // and grows downward.
            Label note = new()
            {
                Text = Lang.T($"{GameUpdater.Size(component.ZipSize)} Download, {GameUpdater.Size(component.Size)} auf der Platte.  ",
                              $"{GameUpdater.Size(component.ZipSize)} download, {GameUpdater.Size(component.Size)} on disk.  ") +
                       (component.Required ? Lang.T("Immer dabei. ", "Always included. ") : "") +
                       (Lang.German ? component.Description : component.DescriptionEn ?? component.Description),
                MaximumSize = new Size(570, 0),
                AutoSize = true,
                ForeColor = DaocTheme.Muted,
                BackColor = Color.Transparent,
                Font = new Font("Georgia", 8.5f),
                Margin = new Padding(22, 0, 2, 8)
            };
            _components.Controls.Add(note);
        }

        UpdatePlan();
    }

    private void UpdatePlan()
    {
        if (_manifest is null)
        {
            return;
        }

        // Built only from the ticked boxes, including the locked required ones.
        _plan = _updater.MakePlan(_manifest, _boxes.Where(b => b.Value.Checked).Select(b => b.Key));
        long free = _updater.FreeBytes();
        long needed = GameUpdater.NeededBytes(_plan);

        // An up-to-date plan can still remove packs of unticked components; Go is enabled only in
        // that case.
        if (_plan.UpToDate)
        {
            _size.Text = Lang.T("Alles ist auf dem neuesten Stand.", "Everything is up to date.");
            _size.ForeColor = DaocTheme.Success;
            _go.Enabled = _plan.Remove.Length > 0;
            _go.Text = Lang.T("AKTUALISIEREN", "UPDATE");
            return;
        }

        string remove = _plan.Remove.Length > 0
            ? Lang.T($", {_plan.Remove.Length} Pakete werden entfernt", $", {_plan.Remove.Length} packs are removed")
            : "";
        // Packs with an offline source are not fetched from the repository and must be found among
        // files the player already has.
        GameUpdater.PackInfo[] local = _plan.Install.Where(p => GameUpdater.IsOffline(_manifest, p.Source)).ToArray();
        // For example, a DownloadBytes of 5 GB with 2 GB of offline packs shows "Download: 3 GB,
        // from downloaded parts 2 GB".
        long fromRepo = _plan.DownloadBytes - local.Sum(p => p.ZipSize);
        string reused = local.Length > 0
            ? Lang.T($", aus heruntergeladenen Teilen {GameUpdater.Size(local.Sum(p => p.ZipSize))}",
                     $", from downloaded parts {GameUpdater.Size(local.Sum(p => p.ZipSize))}")
            : "";
        _size.Text = $"{Lang.T("Download", "Download")}: {GameUpdater.Size(fromRepo)}{reused}{remove}.   " +
                     $"{Lang.T("Frei auf", "Free on")} {Path.GetPathRoot(_updater.GameRoot)}: {GameUpdater.Size(free)}";
        // Compares free space with NeededBytes for the whole plan, not with the repository share
        // alone.
        bool fits = free >= needed;
        _size.ForeColor = fits ? DaocTheme.Parchment : DaocTheme.Danger;
        if (!fits)
        {
            _size.Text += Lang.T($"  — zu wenig Platz, gebraucht etwa {GameUpdater.Size(needed)}", $"  — not enough space, about {GameUpdater.Size(needed)} needed");
        }
        _go.Text = _firstInstall ? Lang.T("INSTALLIEREN", "INSTALL") : Lang.T("AKTUALISIEREN", "UPDATE");
        // With offline packs Go stays off here; only a finished scan that finds every pack can
        // enable it.
        _go.Enabled = fits && local.Length == 0;
        // Find is shown whenever the manifest has any offline pack, even if this plan needs none.
        _find.Visible = local.Length > 0 || _manifest.Packs.Any(p => GameUpdater.IsOffline(_manifest, p.Source));

        if (local.Length > 0)
        {
            // Not awaited; the scan updates the window when it finishes, unless a newer scan or a
            // download has outdated it.
            ScanAsync(_plan, fits);
        }
        else if (_scanShown)
        {
            // No offline packs are left, so any scan still running is outdated and its message is
            // cleared.
            _scan++;
            _scanShown = false;
            _activity.Text = "";
            _activity.ForeColor = DaocTheme.Muted;
        }
    }

    /// <summary>
    /// Turns the folder list into a green light or a missing-parts message;
    /// a stale scan is dropped by its number.
    /// </summary>
    private async Task ScanAsync(GameUpdater.Plan plan, bool fits)
    {
        // Runs on the UI thread up to the first await, so taking the number and the later
        // comparison never race with UpdatePlan.
        int scan = ++_scan;
        _scanShown = true;
        _activity.ForeColor = DaocTheme.Muted;
        _activity.Text = Lang.T("Suche die heruntergeladenen Teile…", "Looking for the downloaded parts…");

        Dictionary<string, List<GameUpdater.LocalPack>> found;
        string? error = null;
        try
        {
            // The search runs on the thread pool so the window keeps responding. It searches the
            // plan captured when the scan began.
            found = await Task.Run(() => _updater.FindLocalPacks(plan.Install));
        }
        catch (Exception ex)
        {
            // A failed search counts as nothing found, and the error text is kept for display.
            found = [];
            error = ex.Message;
        }

        // Dropped when a newer scan started, a download began (RunAsync also bumps _scan), or the
        // window is gone.
        if (scan != _scan || _running is not null || IsDisposed)
        {
            return;
        }

        GameUpdater.PackInfo[] missing = GameUpdater.MissingPacks(plan, found);
        // Number of offline packs in the plan, used in the success message.
        int local = plan.Install.Count(p => GameUpdater.IsOffline(plan.Manifest, p.Source));
        if (missing.Length == 0)
        {
            _activity.Text = Lang.T($"Alle {local} Dateien aus den heruntergeladenen Teilen gefunden.", $"All {local} files of the downloaded parts found.");
            _activity.ForeColor = DaocTheme.Success;
        }
        else
        {
            // A failed scan shows its cause instead of the parts it could not look for.
            _activity.Text = error ?? GameUpdater.MissingPacksException.Describe(missing);
            _activity.ForeColor = DaocTheme.GoldLight;
        }
        // Uses the space check from when the scan began, combined with the scan result.
        _go.Enabled = fits && missing.Length == 0;
    }

    private void PickFolder()
    {
        using FolderBrowserDialog dialog = new()
        {
            Description = Lang.T("Ordner mit den heruntergeladenen Teilen (Unterordner und ZIPs werden mit durchsucht)", "Folder with the downloaded parts (subfolders and ZIPs are searched too)"),
            UseDescriptionForTitle = true
        };
        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }

        // Recomputing the plan starts a fresh scan whenever the plan still has offline packs.
        _updater.AddPackFolder(dialog.SelectedPath);
        UpdatePlan();
    }

    private async Task RunAsync()
    {
        if (_plan is null)
        {
            return;
        }
        // Checked before anything changes; with the server running, nothing is touched.
        if (_updater.ServerRunning())
        {
            MessageBox.Show(this, Lang.T("Der Server läuft noch. Bitte erst das Spiel schließen und STOP SERVER klicken.", "The server is still running. Close the game and click STOP SERVER first."),
                Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        _go.Enabled = false;
        _find.Enabled = false;
        // Outdates a scan still running so it cannot re-enable Go during the download.
        _scan++;
        foreach (CheckBox box in _boxes.Values)
        {
            box.Enabled = false;
        }
        _close.Text = Lang.T("ANHALTEN", "PAUSE");
        _running = new CancellationTokenSource();
        bool finished = false;

        // Created on the UI thread, so it captures that thread's context and the callback may
        // touch controls.
        Progress<GameUpdater.Progress> progress = new(p =>
        {
            // Progress<T> posts reports to the UI thread asynchronously, so a report can arrive
            // after the result, a pause or an error is in and would overwrite what that shows.
            if (finished)
            {
                return;
            }
            // The bar has 1000 steps: 300 MB done of 1200 MB gives 250. A total of 0 shows full,
            // and the clamp keeps the value in range.
            _bar.Value = p.Total == 0 ? ProgressSteps : (int)Math.Clamp(p.Done * ProgressSteps / p.Total, 0, ProgressSteps);
            // Shown only with a measurable speed and bytes left. The German phrase puts "noch
            // etwa" first and needs no trailing word.
            string eta = p.BytesPerSecond > 1 && p.Total > p.Done
                ? Lang.T(", noch etwa ", ", about ") + Eta((p.Total - p.Done) / p.BytesPerSecond) + Lang.T("", " left")
                : "";
            _size.Text = $"{GameUpdater.Size(p.Done)} {Lang.T("von", "of")} {GameUpdater.Size(p.Total)}   " +
                         $"({p.PacksDone}/{p.PacksTotal} {Lang.T("Pakete", "packs")}, {GameUpdater.Size((long)p.BytesPerSecond)}/s{eta})";
            _activity.Text = p.Activity;
        });

        try
        {
            GameUpdater.Result result = await _updater.ApplyAsync(_plan, progress, _running.Token);
            // Set before any UI write so late progress reports cannot overwrite the final texts.
            finished = true;
            _running = null;
            // Forces a full bar, and the totals use the plan's own byte count in place of the last
            // report.
            _bar.Value = ProgressSteps;
            _size.Text = $"{GameUpdater.Size(_plan.DownloadBytes)} {Lang.T("von", "of")} {GameUpdater.Size(_plan.DownloadBytes)}   " +
                         $"({result.Packs}/{result.Packs} {Lang.T("Pakete", "packs")})";
            _state.Text = Lang.T($"Version {_manifest!.Version} ist installiert.", $"Version {_manifest!.Version} is installed.");
            _state.ForeColor = DaocTheme.Success;
            _activity.Text = Lang.T($"{result.Packs} Pakete installiert, {result.Removed} alte Dateien entfernt.",
                $"{result.Packs} packs installed, {result.Removed} old files removed.");
            // A first install whose launcher file was not replaced continues in this process once
            // Close is clicked.
            if (_firstInstall && !result.LauncherReplaced)
            {
                _close.Text = Lang.T("WEITER", "CONTINUE");
                _close.Enabled = true;
            }
            else
            {
                // After any update from settings, or when the launcher replaced its own file, the
                // caller restarts.
                RestartNeeded = true;
                _close.Text = Lang.T("NEU STARTEN", "RESTART");
            }
        }
        catch (OperationCanceledException)
        {
            finished = true;
            _running = null;
            _state.Text = Lang.T("Angehalten. Beim nächsten Start geht der Download weiter.", "Paused. The download continues next time.");
            _state.ForeColor = DaocTheme.GoldLight;
            _close.Text = Lang.T("SCHLIESSEN", "CLOSE");
            // Unlocks the choices and recomputes what is still to download.
            UpdatePlanAfterStop();
        }
        catch (GameUpdater.MissingPacksException ex)
        {
            finished = true;
            _running = null;
            _state.Text = Lang.T("Es fehlen noch heruntergeladene Teile.", "Some downloaded parts are still missing.");
            _state.ForeColor = DaocTheme.GoldLight;
            _close.Text = Lang.T("SCHLIESSEN", "CLOSE");
            UpdatePlanAfterStop();
            // Set after UpdatePlanAfterStop, whose scan writes _activity immediately, so the
            // missing-parts message is what shows.
            _activity.Text = ex.Message;
        }
        catch (Exception ex)
        {
            finished = true;
            _running = null;
            _state.Text = Lang.T("Das hat nicht geklappt. Nochmal versuchen setzt dort fort, wo es aufgehört hat.", "That didn't work. Trying again continues where it stopped.");
            _state.ForeColor = DaocTheme.Danger;
            _activity.Text = ex.Message;
            _close.Text = Lang.T("SCHLIESSEN", "CLOSE");
            UpdatePlanAfterStop();
        }
    }

    /// <summary>
    /// After a pause or a failure the optional components can be chosen again and the plan
    /// shows what is still to download.
    /// </summary>
    private void UpdatePlanAfterStop()
    {
        _find.Enabled = true;
        foreach (var (id, box) in _boxes)
        {
            // Only components still found in the manifest and not required become tickable again;
            // required ones stay locked.
            box.Enabled = _manifest?.Components.TryGetValue(id, out var c) == true && !c.Required;
        }
        UpdatePlan();
    }

    /// <summary>How long is left, in words a player understands.</summary>
    private static string Eta(double seconds) => seconds switch
    {
        > 5400 => $"{seconds / 3600:0.0} {Lang.T("Std.", "h")}",
        > 90 => $"{seconds / 60:0} min",
        _ => $"{seconds:0} {Lang.T("Sek.", "s")}"
    };

    /// <summary>
    /// Progress bar resolution: 1000 steps, one per tenth of a percent.
    /// </summary>
    private const int ProgressSteps = 1000;

    /// <summary>
    /// Labels fill their table row at a fixed height, so long text is cut off and does not push the
    /// layout.
    /// </summary>
    private static Label Line(float size, FontStyle style, Color color) => new()
    {
        AutoSize = false,
        Dock = DockStyle.Fill,
        ForeColor = color,
        BackColor = Color.Transparent,
        Font = new Font("Georgia", size, style),
        TextAlign = ContentAlignment.MiddleLeft
    };

    private static Button Action(string text, Color accent) => new RuneButton
    {
        Text = text,
        Width = 190,
        Height = 34,
        Accent = accent,
        Margin = new Padding(4)
    };
}
