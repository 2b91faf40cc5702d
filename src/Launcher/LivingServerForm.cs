/*
 * Edits the Living Server settings stored in the world database. The constructor builds one editor
 * per entry of SocialExpansionSettings.Settings, with a heading each time the group changes.
 * Reload fills the editors from SocialExpansionSettings.Load and lists stored values the server
 * would read differently. Every edit reads the controls back through Current, turning them into
 * stored-value strings and then into a record, which keeps the all-off banner up to date. SAVE
 * passes that record, the loaded one, the problem keys and a check that the server is stopped to
 * Save, then reloads.
 */
using System.Globalization;

namespace OfflineDaoc.Launcher;

/// <summary>
/// The Living Server settings of the world database. One control per key of
/// <see cref="SocialExpansionSettings.Settings"/>, filled from the record's stored values and read back
/// through <see cref="SocialExpansionSettings.FromStoredValues"/>.
/// </summary>
internal sealed class LivingServerForm : Form
{
    /// <summary>
    /// The share is a fraction when stored but a percent on screen: a stored 0.25 shows as 25, and
    /// 25 is written back as 0.25.
    /// </summary>
    private const string ShareKey = "bot_guild_share";

    private readonly string _database;
    private readonly Func<bool> _serverRunning;
    /// <summary>
    /// ShowValues looks up every key of ToStoredValues here with the indexer, so a stored key
    /// without an editor would throw KeyNotFoundException.
    /// </summary>
    private readonly Dictionary<string, Control> _editors = [];
    private readonly Label _allOff = Line(10, FontStyle.Bold, DaocTheme.GoldLight);
    private readonly Label _problems = Line(8.5f, FontStyle.Regular, DaocTheme.Parchment);
    private readonly Label _status = Line(8.5f, FontStyle.Regular, DaocTheme.GoldLight);
    private readonly TableLayoutPanel _settings = new()
    {
        Dock = DockStyle.Top,
        ColumnCount = 2,
        AutoSize = true,
        AutoSizeMode = AutoSizeMode.GrowAndShrink,
        BackColor = DaocTheme.Void
    };
    private readonly Button _recommended = Action("RECOMMENDED", Color.FromArgb(110, 128, 70));
    private readonly Button _off = Action("ALL OFF", Color.FromArgb(150, 112, 52));
    private readonly Button _save = Action("SAVE", Color.FromArgb(65, 94, 145));
    private readonly Button _close = Action("CLOSE", DaocTheme.Iron);

    /// <summary>
    /// Null when loading failed; the editors and the RECOMMENDED, ALL OFF and SAVE buttons are then
    /// disabled.
    /// </summary>
    private SocialExpansionSettings? _loaded;
    /// <summary>
    /// The keys Load reported as problems, handed back to Save so those values are written
    /// repaired.
    /// </summary>
    private HashSet<string> _problemKeys = [];

    public LivingServerForm(string runtime, Func<bool> serverRunning)
    {
        _database = Path.Combine(runtime, "data", "opendaoc.sqlite3.db");
        _serverRunning = serverRunning;
        Text = "Living Server — DAoC Sandbox";
        ClientSize = new Size(760, 680);
        MinimumSize = new Size(720, 560);
        StartPosition = FormStartPosition.CenterParent;
        BackColor = DaocTheme.Void;
        ForeColor = DaocTheme.Text;
        Font = new Font("Georgia", 8.5f);
        AutoScaleMode = AutoScaleMode.Dpi;

        StoneSurface frame = new() { Dock = DockStyle.Fill, Padding = new Padding(14) };
        Controls.Add(frame);
        // Six rows: title, all-off banner, problem list, scrolling settings, status line and
        // buttons.
        TableLayoutPanel layout = new() { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 6, BackColor = Color.Transparent, Padding = new Padding(4) };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 38));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));
        // The problems take the lines they need; the settings get the leftover height.
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 46));
        layout.Controls.Add(new Label { Text = "LIVING SERVER", Dock = DockStyle.Fill, ForeColor = DaocTheme.GoldLight, Font = new Font("Georgia", 18, FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft }, 0, 0);
        layout.Controls.Add(_allOff, 0, 1);
        _problems.AutoSize = true;
        _problems.MaximumSize = new Size(700, 0);
        layout.Controls.Add(_problems, 0, 2);
        // _settings grows with its rows because it is auto-sized and docked at the top, so this
        // panel is what scrolls when they outgrow the window.
        Panel scroll = new() { Dock = DockStyle.Fill, AutoScroll = true, BackColor = DaocTheme.Void };
        scroll.Controls.Add(_settings);
        layout.Controls.Add(scroll, 0, 3);
        layout.Controls.Add(_status, 0, 4);
        // Right-to-left flow puts the first button added at the far right, so the buttons read
        // RECOMMENDED, ALL OFF, SAVE, CLOSE from left to right.
        FlowLayoutPanel buttons = new() { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, WrapContents = false, BackColor = Color.Transparent };
        buttons.Controls.Add(_close);
        buttons.Controls.Add(_save);
        buttons.Controls.Add(_off);
        buttons.Controls.Add(_recommended);
        layout.Controls.Add(buttons, 0, 5);
        frame.Controls.Add(layout);

        _settings.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 190));
        _settings.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        // A heading is added only when an entry's group differs from the one before it, so entries
        // of the same group share a heading only when they sit next to each other in Settings.
        string? category = null;
        foreach (var (key, group, description) in SocialExpansionSettings.Settings)
        {
            if (group != category)
            {
                category = group;
                var heading = Line(10, FontStyle.Bold, DaocTheme.GoldLight);
                heading.Text = group.ToUpperInvariant();
                heading.AutoSize = true;
                // With no fixed rows, controls fill cells in the order they are added: a heading
                // spans both columns, each editor takes the 190-pixel column and its note the
                // other.
                _settings.Controls.Add(heading);
                _settings.SetColumnSpan(heading, 2);
            }
            // Any key not named here gets a check box, and ShowValues then reads its stored value
            // with bool.Parse.
            Control editor = key switch
            {
                ShareKey => new NumericUpDown { Minimum = 0, Maximum = 100, Width = 70 },
                "bot_guild_min_level" => new NumericUpDown { Minimum = 0, Maximum = 50, Width = 70 },
                "bot_schedule_mode" => new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 100 },
                "xp_rate_by_level" or "bot_xp_rate_by_level" => new TextBox { Width = 180 },
                _ => new CheckBox { AutoSize = true, BackColor = Color.Transparent }
            };
            if (editor is ComboBox list)
                list.Items.AddRange(SocialExpansionSettings.ScheduleModes);
            _editors[key] = editor;
            _settings.Controls.Add(editor);
            var note = Line(8.5f, FontStyle.Regular, DaocTheme.Parchment);
            // The share is shown in percent, as the record holds it.
            note.Text = key + ": " + description.Replace("(0 to 1)", "(0 to 100%)");
            note.AutoSize = true;
            note.MaximumSize = new Size(480, 0);
            _settings.Controls.Add(note);
            if (editor is TextBox box)
            {
                // XpError as the player types, under the box it is about.
                var error = Line(8.5f, FontStyle.Bold, DaocTheme.Danger);
                error.AutoSize = true;
                error.MaximumSize = new Size(660, 0);
                _settings.Controls.Add(error);
                // The error line spans both columns on its own row, right under its text box.
                _settings.SetColumnSpan(error, 2);
                string label = key == "xp_rate_by_level" ? "Your XP by level" : "Bot XP by level";
                // XpError returns null for acceptable text, and the empty string then clears the
                // line.
                box.TextChanged += (_, _) => error.Text = SocialExpansionSettings.XpError(label, box.Text) ?? "";
            }
            // TextChanged covers the text boxes and the drop-down; check boxes and number boxes
            // also report edits through the events below.
            editor.TextChanged += (_, _) => ShowAllOff();
            if (editor is CheckBox check)
                check.CheckedChanged += (_, _) => ShowAllOff();
            if (editor is NumericUpDown number)
                number.ValueChanged += (_, _) => ShowAllOff();
        }

        // RECOMMENDED and ALL OFF only change the controls; nothing reaches the database until
        // SAVE.
        _recommended.Click += (_, _) => ShowValues(SocialExpansionSettings.Recommended);
        // AllOff starts from what the controls show now.
        _off.Click += (_, _) => ShowValues(Current().AllOff());
        _save.Click += (_, _) => Save();
        _close.Click += (_, _) => Close();
        // Escape closes the window without saving.
        CancelButton = _close;
        Reload();
    }

    /// <summary>Loads the world's values and lists what the server would read otherwise; a missing world says so.</summary>
    private void Reload()
    {
        var problems = new List<string>();
        // A fresh set for each load, so keys from an earlier load don't carry over into the next
        // save.
        _problemKeys = [];
        try
        {
            _loaded = SocialExpansionSettings.Load(_database, problems, _problemKeys);
        }
        catch (Exception exception)
        {
            _loaded = null;
            // The error message appears without the repair header because _loaded is null.
            problems.Add(exception.Message);
        }
        _problems.Text = problems.Count == 0
            ? "The stored values read as shown."
            : (_loaded is null ? "" : "The server reads these stored values otherwise; SAVE writes them back repaired:\n") + string.Join("\n", problems);
        _problems.ForeColor = problems.Count == 0 ? DaocTheme.Parchment : DaocTheme.Danger;
        // The chained assignment enables or disables the editors and three buttons together; CLOSE
        // always stays usable.
        _settings.Enabled = _recommended.Enabled = _off.Enabled = _save.Enabled = _loaded is not null;
        if (_loaded is not null)
            ShowValues(_loaded);
    }

    private void ShowValues(SocialExpansionSettings settings)
    {
        foreach (var (key, value) in settings.ToStoredValues())
        {
            switch (_editors[key])
            {
                // bool.Parse needs "True" or "False" in any letter case, which is how
                // ToStoredValues and Current write switches.
                case CheckBox check: check.Checked = bool.Parse(value); break;
                // Invariant culture reads "0.25" the same in every locale; for the share it
                // becomes 25, and other numbers are shown unchanged.
                case NumericUpDown number: number.Value = decimal.Parse(value, CultureInfo.InvariantCulture) * (key == ShareKey ? 100 : 1); break;
                case ComboBox list: list.SelectedItem = value; break;
                case TextBox box: box.Text = value; break;
            }
        }
        // The handlers already update the banner as each control changes; this call also covers
        // the case where no control's value changed.
        ShowAllOff();
    }

    /// <summary>The record the controls show, read back as stored values.</summary>
    private SocialExpansionSettings Current() => SocialExpansionSettings.FromStoredValues(_editors.ToDictionary(pair => pair.Key, pair => pair.Value switch
    {
        CheckBox check => check.Checked ? "True" : "False",
        NumericUpDown number => (decimal.Round(number.Value) / (pair.Key == ShareKey ? 100 : 1)).ToString(CultureInfo.InvariantCulture),
        _ => pair.Value.Text
    }), []);

    private void ShowAllOff()
    {
        // The banner is worked out from the record rebuilt from every control, not only the one
        // just edited.
        bool off = Current().IsAllOff;
        _allOff.Text = off
            ? "The Living Server is all off: no bot guilds, personalities, voices, server life or XP tables."
            : "The Living Server is on: some of the settings below are turned on.";
        _allOff.ForeColor = off ? DaocTheme.Muted : DaocTheme.Success;
    }

    private void Save()
    {
        try
        {
            // The callback reports whether the server is stopped when Save asks.
            Current().Save(_database, _loaded, () => !_serverRunning(), _problemKeys);
        }
        catch (Exception exception)
        {
            // On failure the form is not reloaded, so the typed values stay in place for another
            // try.
            SetStatus(exception.Message, DaocTheme.Danger);
            return;
        }
        // Reloading after a save refreshes the problem list from what is now stored.
        Reload();
        SetStatus("Saved in the world database. The server uses them from its next start.", DaocTheme.Success);
    }

    private void SetStatus(string text, Color color)
    {
        _status.Text = text;
        _status.ForeColor = color;
    }

    private static Label Line(float size, FontStyle style, Color color) => new()
    {
        AutoSize = false,
        Dock = DockStyle.Fill,
        ForeColor = color,
        Font = new Font("Georgia", size, style),
        TextAlign = ContentAlignment.MiddleLeft
    };

    /// <summary>
    /// Every button in the row has the same size; only the text and accent differ.
    /// </summary>
    private static Button Action(string text, Color accent) => new RuneButton { Text = text, Width = 150, Height = 34, Accent = accent, Margin = new Padding(4) };
}
