/*
 * Runs a five-page first-start wizard (welcome, station, logbook, radio, ready) whose pages all
 * live in one host panel, with only the current page visible. The constructor builds every page,
 * applies the theme, prefills the boxes from AppSettings and then shows page 0. Each edit calls
 * UpdateButtons, which asks Problem() about the current page and enables Next or Finish only when
 * it returns null. Finish turns the answers into a FirstRunChoice and hands it to the Apply
 * callback. It sets Choice and closes with OK only when that succeeds. Before Finish, the form
 * itself creates nothing except the short-lived probe file that FolderProblem writes and deletes.
 */
using ShackAssistant.Helpers;
using ShackAssistant.Models;

namespace ShackAssistant.Forms;

/// <summary>
/// The questions that have to be answered before ShackAssistant can do anything: who is this
/// station, and where does its logbook live. Asked once, on the first start on a computer.
/// </summary>
public sealed class FirstRunForm : Form
{
    /// <summary>The settings section and key that mark a finished wizard, so it can be skipped
    /// at the next start.</summary>
    internal const string DoneSection = "General";
    /// <summary>
    /// Only WizardDue reads this section and key in this class, and nothing here writes them, so
    /// recording that the wizard finished is left to whoever receives the result.
    /// </summary>
    internal const string DoneKey = "setup_done";

    // ---- control names ----
    internal const string BoxCall = "fr_call", BoxOperator = "fr_op", BoxLocator = "fr_loc", BoxLocation = "fr_qth";
    /// <summary>
    /// Each string becomes the Name of a control, so the control can be found by name from
    /// elsewhere in the assembly; renaming a constant changes that lookup key.
    /// </summary>
    internal const string BoxName = "fr_name", BoxFolder = "fr_folder", BoxServerBook = "fr_srvbook", ListServers = "fr_servers";
    internal const string RadioHere = "fr_here", RadioServer = "fr_server", RadioKeep = "fr_keep", RadioDatabase = "fr_db", RadioFile = "fr_file";
    internal const string ChkRigStart = "fr_rigstart", ChkRigctld = "fr_rigctld", BoxRigctldPort = "fr_rigctldport";
    internal const string BtnBack = "fr_back", BtnNext = "fr_next", BtnFinish = "fr_finish", LblProblem = "fr_problem";
    internal const string BoxReady = "fr_ready";

    /// <summary>
    /// Read to prefill the pages and to describe the radio, and handed to SettingsForm when no
    /// OpenSettings callback is set; the form never writes to it.
    /// </summary>
    private readonly AppSettings _settings;
    /// <summary>
    /// Decides whether the "keep using" choice is visible on the logbook page, and so how far down
    /// the two logbook panels sit.
    /// </summary>
    private readonly bool _haveLogbook;
    private readonly KeyTip _tips = new();
    /// <summary>
    /// Index into _steps of the visible page; Problem() and UpdateButtons both key off it.
    /// </summary>
    private int _step;

    // ---- the frame and the station page ----
    private Label _lblTitle = null!, _lblProblem = null!;
    private Panel _host = null!;
    /// <summary>
    /// Pages in display order; an index here matches _step and the cases in Problem(), where 1 is
    /// the station page, 2 the logbook and 3 the radio.
    /// </summary>
    private readonly List<(Panel Page, string Title)> _steps = new();
    private Button _btnBack = null!, _btnNext = null!, _btnFinish = null!;
    private TextBox _txtCall = null!, _txtOp = null!, _txtLoc = null!, _txtQth = null!;

    // ---- the logbook page ----
    private RadioButton _rbHere = null!, _rbServer = null!, _rbKeep = null!;
    private Panel _pnlHere = null!, _pnlServer = null!;
    private TextBox _txtName = null!, _txtFolder = null!, _txtServerBook = null!;
    private RadioButton _rbDatabase = null!, _rbFile = null!;
    private ComboBox _cboServers = null!;
    private Label _lblServerNote = null!;

    // ---- the radio page ----
    private CheckBox _chkRigStart = null!, _chkRigctld = null!;
    private TextBox _txtRigctldPort = null!;
    private Label _lblRig = null!;

    // ---- the ready page ----
    private TextBox _txtReady = null!;

    /// <summary>Opens Settings on the named tab. Null shows a SettingsForm directly.</summary>
    public Action<string>? OpenSettings;

    /// <summary>
    /// Anything the wizard cannot do for itself - creating the logbook, which needs the program's
    /// machinery, and saving the server it was given. Returns what went wrong, or null.
    /// </summary>
    public Func<FirstRunChoice, string?>? Apply;

    /// <summary>
    /// Set only by a successful Finish, so it stays null after Cancel or after Apply reports a
    /// failure.
    /// </summary>
    public FirstRunChoice? Choice { get; private set; }

    /// <summary>
    /// BuildUi has to run before Fill, because Fill writes into the controls it creates. ShowStep
    /// comes last because it calls UpdateButtons, which reads every page's controls through
    /// Problem().
    /// </summary>
    public FirstRunForm(AppSettings settings, bool haveLogbook = false)
    {
        _settings = settings;
        _haveLogbook = haveLogbook;
        BuildUi();
        UITheme.Apply(this);
        Fill();
        ShowStep(0);
    }

    /// <summary>
    /// True if this is a first start that has never been through the wizard. A settings file that
    /// already exists but lacks the marker belongs to someone who set the program up by editing it
    /// by hand - asking them for a station they entered an hour ago would be a poor welcome.
    /// </summary>
    internal static bool WizardDue(AppSettings s, bool settingsFileExisted)
    {
        // No marker and no earlier settings file gives true. An existing file without the marker
        // gives false, and a set marker gives false whether or not the file existed.
        return !s.GetBool(DoneSection, DoneKey, false) && !settingsFileExisted;
    }

    // =====================================================================
    // construction
    // =====================================================================

    private void BuildUi()
    {
        Text = UITheme.WindowTitle("Setup");
        Icon = UITheme.AppIcon;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        // Paired with ResumeLayout at the end of this method, so the many control additions below
        // are laid out once rather than one at a time.
        SuspendLayout();
        AutoScaleDimensions = new SizeF(96F, 96F);
        AutoScaleMode = AutoScaleMode.Dpi;
        ClientSize = new Size(660, 452);
        Font = new Font("Arial", 9F);

        _lblTitle = new Label { Dock = DockStyle.Top, Height = 34, Padding = new Padding(12, 8, 10, 0),
                                Font = new Font("Arial", 11F, FontStyle.Bold) };

        // ---------- the buttons ----------
        var bottom = new Panel { Dock = DockStyle.Bottom, Height = 44 };
        _btnBack = new Button { Name = BtnBack, Text = "< Back", Width = 90, Height = 27, Left = 12, Top = 8 };
        _btnNext = new Button { Name = BtnNext, Text = "Next >", Width = 90, Height = 27, Top = 8 };
        _btnFinish = new Button { Name = BtnFinish, Text = "Finish", Width = 90, Height = 27, Top = 8,
                                  Font = new Font("Arial", 9F, FontStyle.Bold) };
        var cancel = new Button { Text = "Cancel", Width = 90, Height = 27, Top = 8, DialogResult = DialogResult.Cancel };
        // Back stays at the left edge. Cancel sits 12 pixels from the right, Finish 8 pixels to
        // its left, and Next 8 pixels left of Finish; Next and Finish are never shown together.
        bottom.Resize += (_, _) =>
        {
            cancel.Left = bottom.ClientSize.Width - cancel.Width - 12;
            _btnFinish.Left = cancel.Left - _btnFinish.Width - 8;
            _btnNext.Left = _btnFinish.Left - _btnNext.Width - 8;
        };
        // ShowStep ignores an index out of range, so this needs no guard on the first page.
        _btnBack.Click += (_, _) => ShowStep(_step - 1);
        // Next moves forward only when the current page reports no problem; otherwise the problem
        // text goes into the red label and the page stays.
        _btnNext.Click += (_, _) => { if (Problem() == null) ShowStep(_step + 1); else ShowProblem(); };
        _btnFinish.Click += (_, _) => Finish();
        bottom.Controls.AddRange(new Control[] { _btnBack, _btnNext, _btnFinish, cancel });

        _lblProblem = new Label { Name = LblProblem, Dock = DockStyle.Bottom, Height = 34,
                                  Padding = new Padding(12, 2, 12, 0), ForeColor = Color.Firebrick };

        _host = new Panel { Dock = DockStyle.Fill, Padding = new Padding(12, 6, 12, 0) };
        // WinForms lays out docked controls from the end of the collection backwards. Adding the
        // fill panel first lets the title, the button strip and the problem line claim their edges
        // before the host takes what is left.
        Controls.Add(_host);
        Controls.Add(_lblProblem);
        Controls.Add(bottom);
        Controls.Add(_lblTitle);

        // The order of these calls is the page order, and it must stay in step with the indexes
        // that Problem() switches on.
        AddStep(BuildWelcome(), "Welcome");
        AddStep(BuildStation(), "Your station");
        AddStep(BuildLogbook(), "Your logbook");
        AddStep(BuildRadio(), "Your radio");
        AddStep(BuildReady(), "Ready");

        // Escape presses Cancel, whose DialogResult closes the dialog without setting Choice.
        CancelButton = cancel;
        ResumeLayout(true);
    }

    /// <summary>
    /// Every page starts hidden and fills the host; ShowStep makes exactly one visible.
    /// </summary>
    private void AddStep(Panel page, string title)
    {
        page.Dock = DockStyle.Fill;
        page.Visible = false;
        _host.Controls.Add(page);
        _steps.Add((page, title));
    }

    /// <summary>
    /// AutoSize with a maximum width and no height limit makes the label wrap at the given width
    /// and grow downward to fit its text.
    /// </summary>
    private static Label Head(string text, int top, int width = 620)
        => new()
        {
            Text = text, Left = 0, Top = top, Width = width, Height = 0, AutoSize = true,
            MaximumSize = new Size(width, 0),
        };

    private Panel BuildWelcome()
    {
        var p = new Panel();
        p.Controls.Add(Head(
            "This is the first time ShackAssistant has been started on this computer, so there are a few things to set up. It " +
            "takes a minute.\r\n\r\n" +
            "•  Your station: the callsign, the operator, the locator and where you are.\r\n" +
            "•  A logbook: on this computer, or on a MySQL / MariaDB server you share with other machines.\r\n" +
            "•  Your radio, and whether other programs such as WSJT-X may talk to it through ShackAssistant.\r\n\r\n" +
            "Nothing is created or changed until the last page, so you can walk away at any point with Cancel. Everything asked " +
            "here can be changed afterwards in Settings and in Station Setup.", 8));
        return p;
    }

    private Panel BuildStation()
    {
        var p = new Panel();
        p.Controls.Add(Head(
            "These four go into the logbook itself and travel with every QSO in it: a Cabrillo header asks for them, and so " +
            "does an ADIF file somebody else reads. Your address, your zones and the upload accounts are in Station Setup once " +
            "the logbook is there.", 4));
        // The entry boxes start at 124 so the 120-wide captions fit on their left; the first row
        // sits at 74, below the wrapped header text.
        const int left = 124;
        int top = 74;

        // The local function captures p and top. Each call places a caption and a box at the
        // current top and then moves down 32, so the order of the calls is the order on screen.
        // Every box re-runs UpdateButtons on each change, so the problem line follows the typing.
        TextBox Box(string caption, string name, int width, string tip)
        {
            p.Controls.Add(new Label { Text = caption, Left = 0, Top = top + 4, Width = 120, ForeColor = Color.Firebrick });
            var t = new TextBox { Name = name, Left = left, Top = top, Width = width, Font = new Font("Arial", 9F) };
            t.TextChanged += (_, _) => UpdateButtons();
            _tips.Tip(t, tip);
            p.Controls.Add(t);
            top += 32;
            return t;
        }

        _txtCall = Box("Callsign:", BoxCall, 200,
                       "The callsign this station transmits with. It goes in the logbook and in every export.");
        _txtOp = Box("Operator:", BoxOperator, 200,
                     "Who is at the key. The same as the callsign for a single operator; at a club station or in a multi-operator " +
                     "contest it is the person, and the callsign is the station.");
        _txtLoc = Box("Locator:", BoxLocator, 200,
                      "Your Maidenhead locator, four or six characters - JO22 or JO22TC. It is what distances and headings are worked " +
                      "out from.");
        _txtQth = Box("QSO Location:", BoxLocation, 300,
                      "Where you are operating from, in words - your town, or the site of a portable operation.");
        p.Controls.Add(new Label { Text = "All four are required.", Left = left, Top = top + 4, Width = 400,
                                   ForeColor = Color.Firebrick });
        return p;
    }

    private Panel BuildLogbook()
    {
        var p = new Panel();

        // On this computer is the default choice. The keep option is only visible when the
        // constructor was told a logbook is already open.
        _rbHere = new RadioButton { Name = RadioHere, Text = "On this computer", Left = 0, Top = 6, Width = 300, Checked = true };
        _rbServer = new RadioButton { Name = RadioServer, Text = "On a database server (MySQL / MariaDB)", Left = 0, Top = 30, Width = 380 };
        _rbKeep = new RadioButton { Name = RadioKeep, Text = "Keep using the logbook I have open", Left = 0, Top = 54, Width = 380,
                                    Visible = _haveLogbook };
        foreach (var r in new[] { _rbHere, _rbServer, _rbKeep })
        {
            // Switching radio buttons raises CheckedChanged on both the old and the new one, so
            // this handler runs twice per switch; both runs leave the same panel visibility.
            r.CheckedChanged += (_, _) => { ShowLogbookKind(); UpdateButtons(); };
            p.Controls.Add(r);
        }
        // 84 leaves room for the third radio button; 60 is used when it is hidden.
        int top = _haveLogbook ? 84 : 60;

        // ---------- here ----------
        _pnlHere = new Panel { Left = 16, Top = top, Width = 620, Height = 190 };
        _pnlHere.Controls.Add(new Label { Text = "Name:", Left = 0, Top = 6, Width = 100 });
        _txtName = new TextBox { Name = BoxName, Left = 104, Top = 3, Width = 220, Font = new Font("Arial", 9F) };
        _txtName.TextChanged += (_, _) => UpdateButtons();
        _pnlHere.Controls.Add(_txtName);
        _pnlHere.Controls.Add(new Label { Text = "Folder:", Left = 0, Top = 38, Width = 100 });
        _txtFolder = new TextBox { Name = BoxFolder, Left = 104, Top = 35, Width = 400, Font = new Font("Arial", 9F) };
        _txtFolder.TextChanged += (_, _) => UpdateButtons();
        _pnlHere.Controls.Add(_txtFolder);
        var browse = new Button { Text = "Browse…", Left = 510, Top = 33, Width = 90, Height = 26 };
        browse.Click += (_, _) =>
        {
            // The dialog opens at whatever folder is typed, trimmed, so browsing starts from the
            // current answer.
            using var f = new FolderBrowserDialog { SelectedPath = _txtFolder.Text.Trim() };
            if (f.ShowDialog(this) == DialogResult.OK) _txtFolder.Text = f.SelectedPath;
        };
        _pnlHere.Controls.Add(browse);

        // Checked here only as a starting state; Fill overrides both format buttons according to
        // whether the SQLite engine is available.
        _rbDatabase = new RadioButton { Name = RadioDatabase, Left = 104, Top = 68, Width = 500, Checked = true,
                                        Text = "Database (.sadb) - recommended" };
        _rbFile = new RadioButton { Name = RadioFile, Left = 104, Top = 92, Width = 500, Text = "One file (.sak)" };
        _pnlHere.Controls.Add(_rbDatabase);
        _pnlHere.Controls.Add(_rbFile);
        _tips.Tip(_rbDatabase, "A logbook as a database. Logging a QSO writes that one QSO, so it stays fast however many there are.");
        _tips.Tip(_rbFile, "A logbook as a single file, which you can read and repair by hand. Every QSO rewrites the whole file, which " +
                           "on a large logbook is noticeably slower.");
        _pnlHere.Controls.Add(new Label
        {
            Left = 0, Top = 126, Width = 600, Height = 44, AutoSize = false,
            Text = "The folder is checked as you type it: on some machines Documents is redirected to a network share that can be read but not " +
                   "written, and that is worth finding out here rather than on the last page.",
        });
        p.Controls.Add(_pnlHere);

        // ---------- a server ----------
        _pnlServer = new Panel { Left = 16, Top = top, Width = 620, Height = 190, Visible = false };
        _pnlServer.Controls.Add(new Label { Text = "Server:", Left = 0, Top = 6, Width = 100 });
        _cboServers = new ComboBox { Name = ListServers, Left = 104, Top = 3, Width = 280,
                                     DropDownStyle = ComboBoxStyle.DropDownList, Font = new Font("Arial", 9F) };
        _cboServers.SelectedIndexChanged += (_, _) => UpdateButtons();
        _pnlServer.Controls.Add(_cboServers);
        var configure = new Button { Text = "Configure server…", Left = 392, Top = 1, Width = 150, Height = 26 };
        // After the settings window is opened, the server list is reloaded and the buttons are
        // re-checked, because the number of servers decides whether LogbookProblem passes.
        configure.Click += (_, _) =>
        {
            if (OpenSettings != null) OpenSettings("Network Logbook");
            else using (var f = new SettingsForm(_settings, "Network Logbook")) f.ShowDialog(this);
            FillServers();
            UpdateButtons();
        };
        _tips.Tip(configure, "Opens Settings on the Network Logbook tab, where the servers live: the machine, the port, the account and " +
                             "Test connection. What you add there is in this list when you come back.");
        _pnlServer.Controls.Add(configure);
        _pnlServer.Controls.Add(new Label { Text = "Logbook name:", Left = 0, Top = 38, Width = 100 });
        _txtServerBook = new TextBox { Name = BoxServerBook, Left = 104, Top = 35, Width = 220, Font = new Font("Arial", 9F) };
        _txtServerBook.TextChanged += (_, _) => UpdateButtons();
        _pnlServer.Controls.Add(_txtServerBook);
        _lblServerNote = new Label
        {
            Left = 0, Top = 74, Width = 600, Height = 96, AutoSize = false,
            Text = "A logbook on a server is shared: every machine that opens it logs into the same one, and they see each other's QSOs as they " +
                   "are made. It is created as a database of its own, named after what you type above.",
        };
        _pnlServer.Controls.Add(_lblServerNote);
        p.Controls.Add(_pnlServer);
        return p;
    }

    private Panel BuildRadio()
    {
        var p = new Panel();
        p.Controls.Add(Head(
            "This page is optional - a logbook works without a radio, and everything here is in Settings -> Rig Control " +
            "afterwards.", 4));
        // Its text comes from ShowRig, which runs in Fill and again after each visit to the radio
        // settings.
        _lblRig = new Label { Left = 0, Top = 44, Width = 620, Height = 20 };
        var configure = new Button { Text = "Configure radio…", Left = 0, Top = 68, Width = 150, Height = 26 };
        configure.Click += (_, _) =>
        {
            if (OpenSettings != null) OpenSettings("Rig Control");
            else using (var f = new SettingsForm(_settings, "Rig Control")) f.ShowDialog(this);
            // Re-reads the radio settings, which the settings window may have changed.
            ShowRig();
        };
        _tips.Tip(configure, "Opens Settings on the Rig Control tab: the model, the port and the speed, the presets, and the test that says " +
                             "whether the radio answers.");

        _chkRigStart = new CheckBox { Name = ChkRigStart, Text = "Connect to the radio when ShackAssistant starts", Left = 0, Top = 104, Width = 420 };
        _chkRigctld = new CheckBox { Name = ChkRigctld, Left = 0, Top = 140, Width = 460,
                                     Text = "Let other programs use this radio (rigctld server) on port" };
        _txtRigctldPort = new TextBox { Name = BoxRigctldPort, Left = 464, Top = 137, Width = 60, Font = new Font("Arial", 9F) };
        _txtRigctldPort.TextChanged += (_, _) => UpdateButtons();
        // The port is only validated while this box is ticked, so ticking or clearing it has to
        // re-run the check.
        _chkRigctld.CheckedChanged += (_, _) => UpdateButtons();
        p.Controls.Add(new Label
        {
            Left = 0, Top = 168, Width = 620, Height = 76, AutoSize = false,
            Text = "WSJT-X, JS8Call, JTDX and anything else that speaks to Hamlib's rigctld can then read and set the frequency through " +
                   "ShackAssistant, so only one program holds the serial port. The server starts listening once ShackAssistant is connected " +
                   "to the radio, so leave the box above ticked as well if you want it there from the start.",
        });
        p.Controls.AddRange(new Control[] { _lblRig, configure, _chkRigStart, _chkRigctld, _txtRigctldPort });
        return p;
    }

    private Panel BuildReady()
    {
        // The header is added through a collection initializer on the new panel's Controls.
        var p = new Panel { Controls = { Head("This is what Finish will do. Nothing has been created or changed yet.", 4) } };
        _txtReady = new TextBox
        {
            Name = BoxReady, Left = 0, Top = 34, Width = 624, Height = 288, Multiline = true, ReadOnly = true,
            ScrollBars = ScrollBars.Vertical, BackColor = Color.White, Font = new Font("Consolas", 9F),
        };
        p.Controls.Add(_txtReady);
        return p;
    }

    // =====================================================================
    // contents
    // =====================================================================

    private void Fill()
    {
        _txtCall.Text = _settings.StationCallsign;
        // The operator box starts as the callsign, which is the usual single-operator answer.
        _txtOp.Text = _settings.StationCallsign;
        _txtFolder.Text = AppSettings.LogFolder;
        // An empty engine version turns off the database option and selects the single-file
        // format. Otherwise the database format is selected and both formats stay selectable.
        _rbDatabase.Checked = SqliteLogStore.EngineVersion.Length > 0;
        _rbFile.Checked = !_rbDatabase.Checked;
        _rbFile.Enabled = true;
        _rbDatabase.Enabled = SqliteLogStore.EngineVersion.Length > 0;
        FillServers();
        // Connecting at start is proposed when auto-connect is already on, or when a serial port
        // has been configured.
        _chkRigStart.Checked = _settings.RigAutoConnect || _settings.RigPort.Trim().Length > 0;
        // With no stored value yet (empty or blank), the box starts ticked; once a value exists,
        // it follows RigctldServerEnabled.
        _chkRigctld.Checked = _settings.Get("rigctld_server", "enabled", "").Trim().Length == 0 ||
                              _settings.RigctldServerEnabled;
        _txtRigctldPort.Text = _settings.RigctldServerPort.ToString();
        ShowRig();
        // Runs last, so panel visibility matches the radio button states that Fill has just set.
        ShowLogbookKind();
    }

    private void FillServers()
    {
        var servers = NetworkServers.Load(_settings);
        // Keeps the user's current pick across a reload, falling back to the active server name.
        // With servers "club" and "home" and a previous pick of "Home", the case-insensitive
        // search finds index 1. A name not found selects the first server, and an empty list
        // leaves nothing selected.
        string? want = _cboServers.SelectedItem as string ?? _settings.ActiveServerName;
        _cboServers.Items.Clear();
        foreach (var s in servers) _cboServers.Items.Add(s.Name);
        if (servers.Count > 0)
        {
            int at = servers.FindIndex(x => string.Equals(x.Name, want, StringComparison.OrdinalIgnoreCase));
            _cboServers.SelectedIndex = at >= 0 ? at : 0;
        }
        _lblServerNote.Visible = true;
    }

    private void ShowRig()
    {
        _lblRig.Text = _settings.RigPort.Trim().Length == 0
            ? "No radio is configured yet."
            : $"Radio: {RigName(_settings.RigModel)} on {_settings.RigPort} at {_settings.RigBaud} baud.";
    }

    /// <summary>
    /// A model number missing from the list, or any exception while reading the list, gives the
    /// plain "model N" text instead of a name.
    /// </summary>
    private static string RigName(int model)
    {
        try
        {
            foreach (var m in HamlibNative.RigModels)
                if (m.Model == model) return m.Name;
        }
        catch { }
        return $"model {model}";
    }

    private void ShowLogbookKind()
    {
        _pnlHere.Visible = _rbHere.Checked;
        _pnlServer.Visible = _rbServer.Checked;
    }

    private void ShowStep(int n)
    {
        // Out-of-range requests, such as Back on the first page or Next on the last, change
        // nothing.
        if (n < 0 || n >= _steps.Count) return;
        _step = n;
        for (int i = 0; i < _steps.Count; i++) _steps[i].Page.Visible = i == n;
        _lblTitle.Text = $"Step {n + 1} of {_steps.Count} — {_steps[n].Title}";
        // The summary is rebuilt each time the last page is shown, so it reflects edits made after
        // going back.
        if (n == _steps.Count - 1) _txtReady.Text = Summary();
        UpdateButtons();
    }

    /// <summary>
    /// Problem() returns null on the welcome and ready pages, so both buttons are always enabled
    /// there. On the other pages Next and Finish follow the same check, and the red label is
    /// cleared once the page is valid.
    /// </summary>
    private void UpdateButtons()
    {
        bool last = _step == _steps.Count - 1;
        _btnBack.Enabled = _step > 0;
        _btnNext.Visible = !last;
        _btnFinish.Visible = last;
        string? problem = Problem();
        _btnNext.Enabled = problem == null;
        _btnFinish.Enabled = problem == null;
        _lblProblem.Text = problem ?? "";
    }

    private void ShowProblem()
    {
        // Used by Next when the page has a problem; it refreshes the label without touching the
        // buttons.
        _lblProblem.Text = Problem() ?? "";
    }

    /// <summary>What has to be put right before the wizard moves on, or null.</summary>
    internal string? Problem() => _step switch
    {
        1 => StationProblem(),
        2 => LogbookProblem(),
        3 => RigProblem(),
        _ => null,
    };

    /// <summary>
    /// Locator format is only checked once all four boxes have text. With one missing field X the
    /// message reads "X is still empty."; with X and Y missing it reads "X, Y are still empty.".
    /// </summary>
    private string? StationProblem()
    {
        var missing = StationSetupForm.MissingRequired(_txtCall.Text, _txtOp.Text, _txtLoc.Text, _txtQth.Text, null);
        if (missing.Length > 0)
            return (missing.Length == 1 ? missing[0] + " is" : string.Join(", ", missing) + " are") + " still empty.";
        if (!StationSetupForm.IsValidLocator(_txtLoc.Text.Trim()))
            return "That is not a Maidenhead locator. Four or six characters, like JO22 or JO22TC.";
        return null;
    }

    private string? LogbookProblem()
    {
        // Keeping the open logbook needs no further answers.
        if (_rbKeep.Checked) return null;
        if (_rbServer.Checked)
        {
            if (_cboServers.Items.Count == 0)
                return "There is no server yet. Configure server… adds one.";
            if (_txtServerBook.Text.Trim().Length == 0)
                return "The logbook needs a name.";
            // The database name derived from the typed logbook name must be longer than the three
            // characters of "sa_"; anything that short counts as having nothing usable.
            if (NetworkLogStore.DatabaseNameFor(_txtServerBook.Text.Trim()).Length <= "sa_".Length)
                return "That name has nothing a database can use - try letters or digits.";
            return null;
        }
        if (_txtName.Text.Trim().Length == 0) return "The logbook needs a name.";
        // The untrimmed name is searched for characters that are invalid in file names; the
        // message lists the usual ones.
        if (_txtName.Text.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            return "That name cannot be a file name. Leave out \\ / : * ? \" < > |";
        if (_txtFolder.Text.Trim().Length == 0) return "The logbook needs a folder.";
        // The folder must be writable first; only then is the would-be file checked for a clash
        // with an existing logbook.
        return FolderProblem(_txtFolder.Text.Trim()) ?? LocalConflict(LocalPath());
    }

    private string? RigProblem()
    {
        if (_chkRigctld.Checked)
        {
            // The port text is ignored while the box is clear; when it is ticked, the port must
            // parse as a whole number from 1 to 65535.
            if (!int.TryParse(_txtRigctldPort.Text.Trim(), out int p) || p <= 0 || p >= 65536)
                return "The rigctld port is a number between 1 and 65535 (4532 is the usual one).";
        }
        return null;
    }

    /// <summary>
    /// Whether ShackAssistant can put a logbook in this folder. This is asked while the folder is
    /// still being typed, because it is the one place this wizard can learn the setting is wrong
    /// rather than guess at it: on some machines Documents is redirected to a network share that
    /// can be read and not written, and until the first attempt it looks exactly like everything
    /// else. Returns the problem, or null.
    /// </summary>
    internal static string? FolderProblem(string folder)
    {
        // Any failure along the way, including a path that GetFullPath rejects, ends in the catch
        // block and becomes the returned message.
        try
        {
            // This runs on every keystroke in the folder box, so no directory is created here: the
            // probe goes into the nearest folder on the path that already exists.
            string dir = Path.GetFullPath(folder);
            while (!Directory.Exists(dir) && Path.GetDirectoryName(dir) is string parent) dir = parent;
            // The GUID in its "N" form (32 hex digits, no dashes) keeps the probe from colliding
            // with a real file. A failed delete is ignored, because only the successful write
            // matters to the answer.
            string probe = Path.Combine(dir, "~sa_" + Guid.NewGuid().ToString("N") + ".tmp");
            File.WriteAllText(probe, "x");
            try { File.Delete(probe); } catch { }
            return null;
        }
        catch (Exception ex)
        {
            // The message ends by suggesting FallbackFolder, so the user is given a place to try.
            return $"That folder cannot be written to: {ex.Message} Try {FallbackFolder}.";
        }
    }

    /// <summary>
    /// Whether the name the wizard would create already names a logbook on this computer. Creating
    /// over it would replace somebody's log, and the wizard runs once, so "it was empty" is not a
    /// safe assumption about a machine an older version of the program was used on.
    /// </summary>
    internal static string? LocalConflict(string path)
    {
        // Only a file at the exact path counts; a folder of that name is not treated as a clash.
        if (!File.Exists(path)) return null;
        return $"There is already a logbook called {Path.GetFileName(path)} in that folder. " +
               "Open it with File -> Load logbook, or choose another name here.";
    }

    /// <summary>Where a logbook goes when the user's own Documents folder would not take one -
    /// which is about computers whose Documents has been redirected onto a share it cannot be
    /// written to.</summary>
    internal static string FallbackFolder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ShackAssistant", "logs");

    /// <summary>
    /// The extension follows the format choice. A folder Logs with the name main and the database
    /// format gives Logs\main.sadb; with the single-file format, Logs\main.sak.
    /// </summary>
    internal string LocalPath()
    {
        string ext = _rbDatabase.Checked ? ".sadb" : ".sak";
        return Path.Combine(_txtFolder.Text.Trim(), _txtName.Text.Trim() + ext);
    }

    /// <summary>
    /// Callsign, operator and locator are upper-cased. The location is only trimmed. Paths and
    /// names that do not belong to the chosen home are left empty.
    /// </summary>
    internal FirstRunChoice Collect()
    {
        var station = new Dictionary<string, string>
        {
            ["Callsign"] = _txtCall.Text.Trim().ToUpper(),
            ["Operator"] = _txtOp.Text.Trim().ToUpper(),
            ["Locator"] = _txtLoc.Text.Trim().ToUpper(),
            ["Location"] = _txtQth.Text.Trim(),
        };
        // The keep option wins over the server option, and anything else means this computer.
        LogbookHome home = _rbKeep.Checked ? LogbookHome.Keep : _rbServer.Checked ? LogbookHome.Server : LogbookHome.ThisComputer;
        // A failed parse leaves rigctld at 0, which the range test below replaces with 4532;
        // "70000" also ends up as 4532.
        int.TryParse(_txtRigctldPort.Text.Trim(), out int rigctld);
        return new FirstRunChoice(
            station,
            home,
            home == LogbookHome.ThisComputer ? LocalPath() : "",
            home == LogbookHome.Server ? _cboServers.SelectedItem as string ?? "" : "",
            home == LogbookHome.Server ? _txtServerBook.Text.Trim() : "",
            _chkRigStart.Checked,
            _chkRigctld.Checked,
            rigctld is > 0 and < 65536 ? rigctld : 4532);
    }

    /// <summary>
    /// What Finish will do, in the words the user is answering for. Shown before anything is
    /// created - creating a logbook is the one part of this wizard that cannot be taken back by
    /// Cancel.
    /// </summary>
    internal string Summary() => Summarise(Collect());

    /// <summary>
    /// Static, so it can describe any choice. It looks up the four station keys that Collect always
    /// fills, and a dictionary missing any of them would throw.
    /// </summary>
    internal static string Summarise(FirstRunChoice c)
    {
        var sb = new System.Text.StringBuilder();
        sb.AppendLine("Station");
        sb.AppendLine($"    Callsign      {c.Station["Callsign"]}");
        sb.AppendLine($"    Operator      {c.Station["Operator"]}");
        sb.AppendLine($"    Locator       {c.Station["Locator"]}");
        sb.AppendLine($"    QSO location  {c.Station["Location"]}");
        sb.AppendLine();
        sb.AppendLine("Logbook");
        switch (c.Home)
        {
            case LogbookHome.ThisComputer:
                sb.AppendLine("    A new logbook on this computer:");
                sb.AppendLine($"    {c.LocalPath}");
                break;
            case LogbookHome.Server:
                sb.AppendLine($"    A new logbook named {c.ServerLogbook} on the server {c.ServerName}.");
                sb.AppendLine("    It is created there and opened; other machines can open the same one.");
                break;
            default:
                sb.AppendLine("    The logbook you already have open stays open. Nothing is created.");
                break;
        }
        sb.AppendLine();
        sb.AppendLine("Radio");
        sb.AppendLine(c.RigAtStartup ? "    ShackAssistant connects to the radio when it starts."
                                     : "    ShackAssistant does not connect to the radio by itself.");
        sb.AppendLine(c.RigctldEnabled ? $"    Other programs may use the radio through port {c.RigctldPort} (rigctld)."
                                       : "    Other programs cannot use the radio through ShackAssistant.");
        return sb.ToString();
    }

    /// <summary>
    /// Problem() on the last page is always null, so this check relies on Next having refused to
    /// leave each earlier page while it had a problem.
    /// </summary>
    private void Finish()
    {
        string? problem = Problem();
        if (problem != null) { _lblProblem.Text = problem; return; }
        var choice = Collect();
        // With no Apply set, the wizard succeeds without creating anything; the caller receives
        // only Choice. The logbook's folder is made here, not while its path is typed.
        string? failed = null;
        // The folder is created only when a local logbook is about to be made through Apply;
        // without Apply, nothing is created on disk.
        if (Apply != null && choice.Home == LogbookHome.ThisComputer)
            try { Directory.CreateDirectory(_txtFolder.Text.Trim()); } catch (Exception ex) { failed = ex.Message; }
        // The ??= means Apply runs only when the folder was created; a creation error skips it. An
        // empty string from Apply counts as success.
        failed ??= Apply?.Invoke(choice);
        if (failed is { Length: > 0 })
        {
            // The label shows only the first line of the error, while the ready box shows all of
            // it above the summary, and the dialog stays open so the user can change the answers.
            _lblProblem.Text = failed.Split('\n')[0];
            _txtReady.Text = failed + Environment.NewLine + Environment.NewLine + Summarise(choice);
            return;
        }
        Choice = choice;
        // Setting DialogResult closes the modal dialog with OK, after Choice has been filled.
        DialogResult = DialogResult.OK;
    }
}
