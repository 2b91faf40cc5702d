/*
 * A modal dialog and its static entry point keep the profile's copy of the player's own client
 * installed and matching the current patch description. EnsureSetUp loads that description and
 * checks whether the copy exists and whether any of its files are stale. It updates silently when
 * no folder is needed or a remembered donor folder still passes CheckSource. Otherwise it opens
 * the dialog: Browse validates a chosen folder, and RunSetup installs or re-patches on a worker
 * task. The _running token source is shared between RunSetup and the Cancel and FormClosing
 * handlers, and the result is re-checked after the dialog closes.
 */
using System.Drawing;
using System.Windows.Forms;

namespace OfflineDaoc.Launcher;

public sealed class ModernClientSetupForm : Form
{
    private readonly ModernClientProfile _profile;
    private readonly ModernClientSetup.Patch _patch;
    private readonly bool _update;
    /// <summary>
    /// Read-only, so a path can only come from Browse, which runs CheckSource on it before Start
    /// can be enabled.
    /// </summary>
    private readonly TextBox _folder = new() { Dock = DockStyle.Fill, ReadOnly = true };
    private readonly Button _browse = new() { Text = "Browse…", AutoSize = true };
    /// <summary>
    /// Stays disabled until Browse reports that the chosen folder passes CheckSource.
    /// </summary>
    private readonly Button _start = new() { Text = "Set up client", AutoSize = true, Enabled = false };
    private readonly Button _cancel = new() { Text = "Cancel", AutoSize = true };
    /// <summary>
    /// A maximum of 1000 gives tenth-of-a-percent steps; RunSetup scales done/total into this
    /// range.
    /// </summary>
    private readonly ProgressBar _bar = new() { Dock = DockStyle.Fill, Maximum = 1000 };
    private readonly Label _status = new() { Dock = DockStyle.Fill, AutoEllipsis = true };
    /// <summary>
    /// Non-null only while RunSetup is working; the Cancel button and FormClosing turn a close
    /// request into cancellation while it is set.
    /// </summary>
    private CancellationTokenSource? _running;

    private ModernClientSetupForm(ModernClientProfile profile, ModernClientSetup.Patch patch, bool update)
    {
        _profile = profile;
        _patch = patch;
        _update = update;
        // The update flag means a copy already exists but some patched files are stale, so only
        // re-patching is offered.
        Text = update ? "Update your game's client copy" : "Set up your Dark Age of Camelot client";
        if (update)
        {
            _start.Text = "Update client";
        }
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(620, 230);

        var prompt = new Label
        {
            Dock = DockStyle.Fill,
            Text = update
                ? $"This version of the game patches the client differently from the one your client copy was set up with. Choose your own Dark Age of Camelot {patch.ClientVersion} folder (the one with game.dll and camelot.exe) so the changed files can be patched again. Nothing is copied again and your own client is not changed."
                : $"This game plays with your own Dark Age of Camelot {patch.ClientVersion} client. Choose its folder (the one with game.dll and camelot.exe). It is copied into this game's folder (about 6 GB) and the copy is patched for the new classes. Your own client is not changed.",
        };
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 5, Padding = new Padding(12) };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        // Only the prompt row gets a fixed 64-pixel height for its wrapped text; the other rows
        // keep default styles.
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 64));
        layout.Controls.Add(prompt, 0, 0);
        layout.SetColumnSpan(prompt, 2);
        layout.Controls.Add(_folder, 0, 1);
        layout.Controls.Add(_browse, 1, 1);
        layout.Controls.Add(_bar, 0, 2);
        layout.SetColumnSpan(_bar, 2);
        layout.Controls.Add(_status, 0, 3);
        layout.SetColumnSpan(_status, 2);
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft };
        buttons.Controls.Add(_cancel);
        // With right-to-left flow, Cancel (added first) sits at the right edge and Start to its
        // left.
        buttons.Controls.Add(_start);
        layout.Controls.Add(buttons, 0, 4);
        layout.SetColumnSpan(buttons, 2);
        Controls.Add(layout);

        _browse.Click += (_, _) => Browse();
        _start.Click += async (_, _) => await RunSetup();
        _cancel.Click += (_, _) =>
        {
            // During a run this only signals the token; the dialog stays open until RunSetup has
            // unwound.
            if (_running is not null) _running.Cancel();
            else Close();
        };
        FormClosing += (_, e) =>
        {
            if (_running is not null)
            {
                _running.Cancel();
                // Closing during a run is refused and becomes a cancel request; the player closes
                // again once the run has stopped.
                e.Cancel = true;
            }
        };
    }

    /// <summary>
    /// Sets the profile's client copy up if needed, and refreshes it whenever this game's
    /// client patch changed since it was set up: from your own matching client when its
    /// folder is remembered, otherwise through this dialog. Returns false when the player
    /// cancelled or setup did not finish.
    /// </summary>
    public static bool EnsureSetUp(IWin32Window owner, ModernClientProfile profile, string runtime)
    {
        bool setUp = ModernClientSetup.IsSetUp(profile);
        ModernClientSetup.Patch patch;
        try
        {
            patch = ModernClientSetup.Load(runtime);
        }
        catch (Exception error)
        {
            // Without the patch description we cannot say whether the copy needs anything,
            // so leave that copy alone; a missing copy stops the start with the reason.
            if (setUp)
            {
                // An existing copy is trusted as-is when the patch description cannot be read.
                return true;
            }
            MessageBox.Show(owner, error.Message, "Client patch missing", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return false;
        }
        string folder = profile.ClientDirectory;
        if (setUp)
        {
            // No stale files means the copy already matches this patch, so nothing is shown.
            if (ModernClientSetup.Stale(folder, patch).Length == 0)
            {
                return true;
            }
            // Prefer the remembered donor: it does not need to be chosen and updates cannot
            // hit a wrong folder chosen in a hurry.
            string? donor = ModernClientSetup.RememberedSource(folder);
            // Update silently when the stale files need nothing from a source folder, or when the
            // remembered donor still passes CheckSource (null means no problem); in the first case
            // donor may be null.
            if (ModernClientSetup.NeedSource(folder, patch).Length == 0
                || (donor is not null && ModernClientSetup.CheckSource(donor, patch) is null))
            {
                try
                {
                    ModernClientSetup.Update(folder, patch, donor);
                    return true;
                }
                catch (Exception error)
                {
                    MessageBox.Show(owner, error.Message, "Client update failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return false;
                }
            }
        }
        // Reached when there is no copy yet, or the copy is stale and no usable donor is known;
        // setUp selects update mode.
        using var form = new ModernClientSetupForm(profile, patch, setUp);
        form.ShowDialog(owner);
        // Recomputed from disk instead of the dialog result, so closing early or a failed run
        // yields false.
        return ModernClientSetup.IsSetUp(profile) && ModernClientSetup.Stale(folder, patch).Length == 0;
    }

    private void Browse()
    {
        using var dialog = new FolderBrowserDialog { Description = "Your Dark Age of Camelot client folder", UseDescriptionForTitle = true };
        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }
        _folder.Text = dialog.SelectedPath;
        // CheckSource returns null for a usable folder, otherwise a message that goes into the
        // status line.
        string? problem = ModernClientSetup.CheckSource(dialog.SelectedPath, _patch);
        _status.Text = problem ?? "That client can be set up.";
        _start.Enabled = problem is null;
    }

    private async Task RunSetup()
    {
        // Both buttons are locked so a second run cannot start; finally unlocks them on every
        // outcome.
        _start.Enabled = _browse.Enabled = false;
        _running = new CancellationTokenSource();
        var progress = new Progress<(long done, long total, string activity)>(p =>
        {
            // For example, 3 of 4 units done gives 1000 * 3 / 4 = 750; a total of 0 shows an empty
            // bar instead of dividing by zero.
            _bar.Value = p.total == 0 ? 0 : (int)(1000 * p.done / p.total);
            // An empty activity string marks the final report.
            _status.Text = p.activity.Length == 0 ? "Done." : "Copying " + p.activity;
        });
        // Read on the UI thread before Task.Run, because the worker must not touch controls.
        string source = _folder.Text;
        string destination = _profile.ClientDirectory;
        try
        {
            if (_update)
            {
                _status.Text = "Patching the changed client files…";
                // Update receives neither progress nor the token, so only this fixed status text
                // is shown while it runs.
                await Task.Run(() => ModernClientSetup.Update(destination, _patch, source));
            }
            else
            {
                await Task.Run(() => ModernClientSetup.Install(source, destination, _patch, progress, _running.Token));
            }
            // Cleared before Close so the FormClosing handler does not turn that close into a
            // cancel.
            _running = null;
            MessageBox.Show(this,
                _update
                    ? "Your client copy is up to date. Use ENTER REALM to play."
                    : "Your client is set up. Use ENTER REALM to play.",
                "Client ready", MessageBoxButtons.OK, MessageBoxIcon.Information);
            Close();
        }
        catch (OperationCanceledException)
        {
            // Thrown through the token passed to Install when the player cancels.
            _status.Text = "Setup was cancelled. Nothing was set up.";
        }
        catch (Exception error)
        {
            _status.Text = error.Message;
        }
        finally
        {
            // After a failure or cancel, both buttons are re-enabled so another folder can be
            // chosen and the run retried.
            _running = null;
            _start.Enabled = _browse.Enabled = true;
        }
    }
}
