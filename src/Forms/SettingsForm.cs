using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using ShackAssistant.Helpers;
using ShackAssistant.Helpers.Audio;
using ShackAssistant.Helpers.IcomLan;
using ShackAssistant.Helpers.YaesuLan;

namespace ShackAssistant.Forms;

public partial class SettingsForm : Form
{
    private readonly AppSettings _settings;

    /// <summary>Downloads a fresh cty.dat (the General page's button); the main window hands it in.</summary>
    public Action? DownloadCty;
    /// <summary>The voice keyer's PTT, which the DVK frame's Test button keys.</summary>
    public PttController? Ptt { get; set; }
    public PttController? PttCw { get; set; }
    public PttController? PttRtty { get; set; }
    public PttController? PttSstv { get; set; }
    public PttController? PttBleeps { get; set; }
    /// <summary>The network logbook server this session is connected to ("" for none).</summary>
    public string SessionServerName { get; set; } = "";
    /// <summary>Runs after Apply, Save or a profile taken into use wrote the settings.</summary>
    public Action? Applied;

    private readonly ToolTip _tips = new() { AutoPopDelay = 30000, InitialDelay = 400, ReshowDelay = 200 };
    /// <summary>Marks a page whose frames stand in columns (the Tag of the page).</summary>
    private static readonly object ColumnPage = new();
    private readonly bool _twoCols;
    private readonly TabControl _tabs;
    private TabPage _tabRigPage = null!;
    private int _designHeight;
    private bool _loadingPreset;
    private KeyBindings _keys = null!;
    private readonly string _rigctldLogPath = RigctldTrace.LogFile;

    // Rig Control and Rig options
    private CheckBox _chkHamlibEnabled = null!, _chkQsyWipe = null!, _chkSpotMode = null!, _chkAfskTone = null!, _chkRigLan = null!;
    private CheckBox _chkRigctldEnabled = null!, _chkRigctldTrace = null!;
    private ComboBox _cmbQsySpeed = null!, _cmbSpotData = null!, _cmbRttySpot = null!, _cmbPreset = null!, _cmbRigModel = null!;
    private ComboBox _cmbRigPort = null!, _cmbRigBaud = null!, _cmbDtr = null!, _cmbRts = null!, _cmbPollInterval = null!;
    private ComboBox _cmbTrvMode = null!, _cmbTrvIf = null!;
    private GroupBox _grpQsy = null!, _grpSpot = null!, _grpRigConn = null!, _grpTrv = null!, _grpKeyMaster = null!, _grpDvk = null!;
    private GroupBox _grpSrv = null!, _grpHamlib = null!;
    private Panel _pnlProfile = null!, _pnlRigSerial = null!, _pnlRigNetwork = null!, _pnlRigLan = null!;
    private RadioButton _radDataDefault = null!, _radDataSeven = null!, _radDataEight = null!;
    private RadioButton _radStopDefault = null!, _radStopOne = null!, _radStopTwo = null!;
    private RadioButton _radHsDefault = null!, _radHsNone = null!, _radHsXon = null!, _radHsHard = null!;
    private TextBox _txtRigHost = null!, _txtRigNetPort = null!, _txtLanHost = null!, _txtLanPort = null!, _txtLanCiv = null!;
    private TextBox _txtLanAudio = null!, _txtLanUser = null!, _txtLanPassword = null!, _txtTrvOffset = null!, _txtTrvStart = null!;
    private TextBox _txtRigctldPort = null!, _txtScuCat = null!, _txtScuAudio = null!, _txtScuScope = null!;
    private Label _lblPollCap = null!, _lblPollMs = null!, _lblTrvModeCap = null!, _lblTrvIfCap = null!, _lblTrvOffCap = null!;
    private Label _lblTrvStartCap = null!, _lblTrvLine = null!, _lblHamlibVersion = null!, _lblHamlibPath = null!, _lblHamlibStatus = null!;
    private Button _btnHamlibCheck = null!, _btnHamlibFile = null!, _btnHamlibRestore = null!;
    private int _lanFullHeight;
    private Control[] _lanIcomOnly = [], _lanScuOnly = [], _lanShared = [];
    private bool? _lanWasScu;
    private ComboBox _lanSpk = null!, _lanMic = null!;

    // Mode Master keying and the voice keyer
    private KeyingAudio _kmAudio = null!;
    private KeyingFrames _kmCw = null!, _kmRtty = null!, _kmSstv = null!, _kmBleeps = null!;
    private ComboBox _ioWav = null!;
    private CheckBox _chkDvkMute = null!;
    private PttGroup _grpDvkPtt = null!;

    // UDP and WSJT-X
    private CheckBox _chkUdpStatusEnabled = null!, _chkWsjtxFollow = null!, _chkWsjtxLogQrz = null!;
    private ListView _lvUdpDest = null!, _lvWsjtx = null!;
    private ComboBox _cmbUdpStatusInterval = null!, _cmbWsjtxActive = null!;
    private TextBox _txtUdpPort = null!, _txtWsjtxName = null!, _txtWsjtxNewPort = null!;

    // QSL, QRZ, LoTW
    private CheckBox _chkAutoQueue = null!, _chkAutoQueueManual = null!, _chkAutoQueueCw = null!, _chkAutoQueueUdp = null!;
    private CheckBox _chkAutoQueueAdif = null!, _chkAutoQueueContests = null!, _chkUseQrz = null!, _chkQrzFillStation = null!;
    private TextBox _txtQrzUser = null!, _txtQrzPass = null!, _txtTqslPath = null!, _txtLotwUser = null!, _txtLotwPass = null!;
    private Button _btnShowPw = null!, _btnShowLotwPw = null!;

    // Network logbook
    private ListView _lstNetServers = null!;
    private Button _btnNetNew = null!, _btnNetRename = null!, _btnNetDel = null!, _btnNetShow = null!, _btnNetTest = null!;
    private TextBox _txtNetHost = null!, _txtNetUser = null!, _txtNetPass = null!;
    private NumericUpDown _numNetPort = null!;
    private Label _lblNetTest = null!;
    private List<NetworkServer> _netServers = new();
    private int _netIndex = -1;
    private bool _netLoading, _netFilling, _netQuiet;

    // Keys
    private ListView _lvKeys = null!;
    private TextBox _txtCapture = null!;
    private Label _lblKeyHint = null!;

    // General
    private ComboBox _cboTheme = null!;
    private CheckBox _chkShowSplash = null!, _chkExitNoConfirm = null!, _chkReloadLogbook = null!, _chkCheckUpdates = null!;
    private CheckBox _chkAutoStartDxCluster = null!, _chkAutoStartLogbook = null!, _chkAutoStartKeyMaster = null!;
    private CheckBox _chkBackupClean = null!, _chkRefsAuto = null!;
    private NumericUpDown _numBackupDays = null!, _numBackupFloor = null!;
    private TextBox _txtBackupFolder = null!;

    /// <summary>A length laid out for 96 dpi, in this screen's pixels.</summary>
    private int u(int px) => (int)(DeviceDpi / 96f * px);
    private int U(int px) => u(px);

    /// <summary>The width of one column of frames.</summary>
    private int ColWidth => u(604);

    /// <summary>
    /// Builds every page, fills it from the settings and opens on the page named by tab (its
    /// caption or its name; null or unknown opens the first).
    /// </summary>
    public SettingsForm(AppSettings settings, string? tab)
    {
        _settings = settings;
        SuspendLayout();
        AutoScaleMode = AutoScaleMode.None;
        Text = "Settings";
        Icon = UITheme.AppIcon;
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = false;
        ShowInTaskbar = false;
        Font = new Font("Arial", 9F);
        // Two columns of frames when the screen has room for them side by side.
        _twoCols = Screen.FromPoint(Cursor.Position).WorkingArea.Width >= 2 * ColWidth + u(80);

        _tabs = new TabControl { Dock = DockStyle.Fill };
        var rig = Page("Rig Control", "Rig Profile");
        var opt = Page("Rig options");
        opt.Tag = ColumnPage;
        BuildRigTab(rig, opt);
        BuildUdpTab(Page("UDP"));
        BuildQslTab(Page("QSL"));
        BuildQrzTab(Page("QRZ"));
        BuildLotwTab(Page("LoTW"));
        BuildNetworkTab(Page("Network Logbook"));
        BuildKeysTab(Page("Keys"));
        BuildGeneralTab(Page("General"));
        _cmbPreset.SelectedIndexChanged += (_, _) => UpdateProfileButtons();

        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = u(40), FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(u(6)) };
        var cancel = new Button { Text = "Cancel", Width = u(90), Height = u(28), DialogResult = DialogResult.Cancel };
        var save = new Button { Text = "Save", Width = u(90), Height = u(28) };
        var apply = new Button { Text = "Apply", Width = u(90), Height = u(28) };
        save.Click += (_, _) => { SaveValues(); DialogResult = DialogResult.OK; };
        apply.Click += (_, _) => SaveValues();
        _tips.Tip(apply, "Write the settings and put them to work, with this window staying open.");
        buttons.Controls.AddRange(new Control[] { cancel, save, apply });
        Controls.Add(_tabs);
        Controls.Add(buttons);
        CancelButton = cancel;

        FillValues();
        int colsW = _twoCols ? 2 * ColWidth + u(8) : ColWidth;
        ClientSize = new Size(colsW + u(40), u(560));
        _tabs.SelectedTab = _tabs.TabPages.Cast<TabPage>().FirstOrDefault(p =>
            string.Equals(p.Text, tab, StringComparison.OrdinalIgnoreCase) || string.Equals(p.Name, tab, StringComparison.OrdinalIgnoreCase))
            ?? _tabs.TabPages[0];
        ResumeLayout(true);
    }

    private TabPage Page(string caption, string? name = null)
    {
        var p = new TabPage(caption) { Name = name ?? caption, UseVisualStyleBackColor = true, AutoScroll = true };
        _tabs.TabPages.Add(p);
        return p;
    }

    /// <summary>Apply and Save: the pages go into the settings, the file is written, and the owner puts them to work.</summary>
    private void SaveValues()
    {
        WriteValues();
        _settings.Save();
        Applied?.Invoke();
    }

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        _designHeight = ClientSize.Height;
        StretchFrames();
        SnapHeightToPages();
        FillColumnsFirst();
    }

    // ---- General ----

    private void BuildGeneralTab(TabPage tab)
    {
        var gbLook = new GroupBox { Text = "Start and look", Font = new Font("Arial", 9f, FontStyle.Bold), Left = u(8), Top = u(8), Width = u(604), Height = u(190) };
        gbLook.Controls.Add(new Label { Text = "Theme:", Left = u(8), Top = u(24), AutoSize = true });
        _cboTheme = new ComboBox { Left = u(90), Top = u(21), Width = u(200), DropDownStyle = ComboBoxStyle.DropDownList };
        foreach (var (_, name) in ThemeChoices) _cboTheme.Items.Add(name);
        _chkShowSplash = new CheckBox { Text = "Show the splash screen at start", Left = u(8), Top = u(52), AutoSize = true };
        _chkReloadLogbook = new CheckBox { Text = "Open the last logbook at start", Left = u(8), Top = u(76), AutoSize = true };
        _chkAutoStartLogbook = new CheckBox { Text = "Open the logbook window at start", Left = u(8), Top = u(100), AutoSize = true };
        _chkAutoStartDxCluster = new CheckBox { Text = "Open the DX cluster at start", Left = u(8), Top = u(124), AutoSize = true };
        _chkAutoStartKeyMaster = new CheckBox { Text = "Open Mode Master at start", Left = u(8), Top = u(148), AutoSize = true };
        _chkExitNoConfirm = new CheckBox { Text = "Exit without asking", Left = u(320), Top = u(52), AutoSize = true };
        _chkCheckUpdates = new CheckBox { Text = "Check for updates at start", Left = u(320), Top = u(76), AutoSize = true };
        gbLook.Controls.AddRange(new Control[] { _cboTheme, _chkShowSplash, _chkReloadLogbook, _chkAutoStartLogbook,
            _chkAutoStartDxCluster, _chkAutoStartKeyMaster, _chkExitNoConfirm, _chkCheckUpdates });
        tab.Controls.Add(gbLook);

        var gbBackup = new GroupBox { Text = "Logbook backups", Font = new Font("Arial", 9f, FontStyle.Bold), Left = u(8), Top = u(206), Width = u(604), Height = u(110) };
        gbBackup.Controls.Add(new Label { Text = "Folder:", Left = u(8), Top = u(24), AutoSize = true });
        _txtBackupFolder = new TextBox { Left = u(90), Top = u(21), Width = u(400) };
        var browse = new Button { Text = "Browse", Left = u(496), Top = u(19), Width = u(80), Height = u(26) };
        browse.Click += (_, _) =>
        {
            using var d = new FolderBrowserDialog { SelectedPath = _txtBackupFolder.Text };
            if (d.ShowDialog(this) == DialogResult.OK) _txtBackupFolder.Text = d.SelectedPath;
        };
        _chkBackupClean = new CheckBox { Text = "Remove backups older than", Left = u(8), Top = u(54), AutoSize = true };
        _numBackupDays = new NumericUpDown { Left = u(200), Top = u(52), Width = u(60), Minimum = 1, Maximum = 3650 };
        _numBackupFloor = new NumericUpDown { Left = u(200), Top = u(78), Width = u(60), Minimum = 1, Maximum = 1000 };
        _chkBackupClean.CheckedChanged += (_, _) => _numBackupDays.Enabled = _numBackupFloor.Enabled = _chkBackupClean.Checked;
        gbBackup.Controls.AddRange(new Control[] { _txtBackupFolder, browse, _chkBackupClean, _numBackupDays,
            new Label { Text = "days", Left = u(266), Top = u(54), AutoSize = true },
            new Label { Text = "but keep at least", Left = u(26), Top = u(80), AutoSize = true }, _numBackupFloor,
            new Label { Text = "per logbook", Left = u(266), Top = u(80), AutoSize = true } });
        tab.Controls.Add(gbBackup);

        var gbRefs = new GroupBox { Text = "Reference lists and cty.dat", Font = new Font("Arial", 9f, FontStyle.Bold), Left = u(8), Top = u(324), Width = u(604), Height = u(150) };
        _chkRefsAuto = new CheckBox { Text = "Update the POTA, SOTA, WWFF and IOTA lists by themselves", Left = u(8), Top = u(22), AutoSize = true };
        var refsStatus = new Label { Text = RefListsStatus(), Left = u(26), Top = u(46), Width = u(560), Height = u(64), AutoSize = false, ForeColor = SystemColors.GrayText };
        var cty = new Button { Text = "Download cty.dat", Left = u(8), Top = u(114), Width = u(150), Height = u(26) };
        cty.Click += (_, _) => DownloadCty?.Invoke();
        _tips.Tip(cty, "Fetch the newest country file, which tells the entity, zones and continent of a call.");
        gbRefs.Controls.AddRange(new Control[] { _chkRefsAuto, refsStatus, cty });
        tab.Controls.Add(gbRefs);
        ResetChildFonts(tab);
    }

    // ---- Rig: LAN audio, voice keyer ----

    /// <summary>
    /// The rows below the LAN login: the computer's speakers and microphone for the radio's audio
    /// and the scope, then the Icom stream rows, or in their place the SCU-LAN10's ports, audio
    /// format and buffers.
    /// </summary>
    private void AddLanAudioRows(Panel p)
    {
        p.Controls.Add(new Label { Text = "Speakers:", Left = u(6), Top = u(63), AutoSize = true });
        _lanSpk = new ComboBox { Left = u(88), Top = u(60), Width = u(188), DropDownStyle = ComboBoxStyle.DropDownList };
        _lanSpk.Items.Add("(none)");
        foreach (var d in WaveOutPlayer.Devices()) _lanSpk.Items.Add(d);
        p.Controls.Add(new Label { Text = "Microphone:", Left = u(284), Top = u(63), AutoSize = true });
        _lanMic = new ComboBox { Left = u(370), Top = u(60), Width = u(204), DropDownStyle = ComboBoxStyle.DropDownList };
        _lanMic.Items.Add("(none)");
        foreach (var d in WaveInCapture.Devices()) _lanMic.Items.Add(d);
        _tips.Tip(_lanSpk, "Where this computer plays the radio's audio. (none): not played here.");
        _tips.Tip(_lanMic, "The microphone that goes to the radio while PTT is down. (none): nothing is sent.");
        _chkLanScope = new CheckBox { Text = "Scope", Left = u(6), Top = u(90), AutoSize = true };
        _chkLanRetransmit = new CheckBox { Text = "Ask again for lost audio packets", Left = u(120), Top = u(90), AutoSize = true };
        p.Controls.AddRange(new Control[] { _lanSpk, _lanMic, _chkLanScope, _chkLanRetransmit });
        var rx = LanAudioRow(p, "RX audio", u(116));
        var tx = LanAudioRow(p, "TX audio", u(144));
        (_chkLanRx, _cboLanRxRate, _cboLanRxCodec, _numLanRxPre) = rx;
        (_chkLanTx, _cboLanTxRate, _cboLanTxCodec, _numLanTxPre) = tx;

        // The SCU-LAN10 in the place of the Icom stream rows.
        var scu = new List<Control>();
        Label Cap(string text, int left, int top) { var l = new Label { Text = text, Left = left, Top = top + u(3), AutoSize = true }; scu.Add(l); return l; }
        TextBox Port(int left, int top) { var b = new TextBox { Left = left, Top = top, Width = u(60) }; CueBanner.Set(b, "auto"); scu.Add(b); return b; }
        Cap("CAT port:", u(6), u(116)); _txtScuCat = Port(u(88), u(116));
        Cap("Audio port:", u(160), u(116)); _txtScuAudio = Port(u(240), u(116));
        Cap("Scope port:", u(312), u(116)); _txtScuScope = Port(u(392), u(116));
        Cap("Audio:", u(6), u(146));
        _cboScuFormat = new ComboBox { Left = u(88), Top = u(143), Width = u(100), DropDownStyle = ComboBoxStyle.DropDownList };
        foreach (var f in Enum.GetNames(typeof(ScuAudioFormat))) _cboScuFormat.Items.Add(f);
        Cap("Send buffer:", u(196), u(146));
        _cboScuSend = new ComboBox { Left = u(276), Top = u(143), Width = u(80), DropDownStyle = ComboBoxStyle.DropDownList };
        Cap("Receive buffer:", u(364), u(146));
        _cboScuRecv = new ComboBox { Left = u(466), Top = u(143), Width = u(80), DropDownStyle = ComboBoxStyle.DropDownList };
        for (int ms = 100; ms <= 500; ms += 100) { _cboScuSend.Items.Add(ms + " ms"); _cboScuRecv.Items.Add(ms + " ms"); }
        scu.AddRange(new Control[] { _cboScuFormat, _cboScuSend, _cboScuRecv });
        foreach (var c in scu) { c.Visible = false; p.Controls.Add(c); }
        _tips.Tip(_txtScuCat, "Empty: the control port + 1. Fill in only when a router forwards another outside port.");
        _lanScuOnly = scu.ToArray();
        // The login, speakers, microphone and scope serve both families.
        _lanShared = p.Controls.Cast<Control>().Where(c => c.Top >= u(28) && c.Top < u(110) && c != _chkLanRetransmit).ToArray();
        p.Height = _numLanTxPre.Bottom + u(8);
    }

    /// <summary>
    /// The first row ends in the Icom CI-V and audio ports; an SCU has its three ports on a row of
    /// their own, so these two and their captions stand down for it. The rows both families use
    /// stay in sight either way.
    /// </summary>
    private void LayoutLanFirstRow(bool scu)
    {
        foreach (Control c in _pnlRigLan.Controls)
            if (c.Top < _txtLanUser.Top - u(10) && c.Left >= _txtLanCiv.Left - u(40)) c.Visible = !scu;
        foreach (Control c in _lanShared) c.Visible = true;
    }

    private void FillScuAudio()
    {
        int f = (int)_settings.ScuAudioFormat;
        _cboScuFormat.SelectedIndex = f >= 0 && f < _cboScuFormat.Items.Count ? f : -1;
        _cboScuSend.SelectedIndex = Math.Clamp(_settings.ScuSendBufferMs / 100 - 1, 0, _cboScuSend.Items.Count - 1);
        _cboScuRecv.SelectedIndex = Math.Clamp(_settings.ScuReceiveBufferMs / 100 - 1, 0, _cboScuRecv.Items.Count - 1);
    }

    /// <summary>The voice keyer: the card its messages play out of, the mic mute and its PTT.</summary>
    private GroupBox BuildDvkGroup()
    {
        var grp = new GroupBox { Text = "Voice keyer (DVK)", Font = new Font("Arial", 9f, FontStyle.Bold), Left = u(8), Width = u(604) };
        grp.Controls.Add(new Label { Text = "Plays on:", Left = u(8), Top = u(25), AutoSize = true, Font = new Font("Arial", 9f) });
        _ioWav = new ComboBox { Left = u(90), Top = u(22), Width = u(300), DropDownStyle = ComboBoxStyle.DropDownList, Font = new Font("Arial", 9f) };
        foreach (var d in WaveOutPlayer.Devices()) _ioWav.Items.Add(d);
        _chkDvkMute = new CheckBox { Text = "Mute the radio's microphone while a message plays", Left = u(8), Top = u(52), AutoSize = true, Font = new Font("Arial", 9f) };
        _grpDvkPtt = new PttGroup(_settings, AppSettings.PttDvkSection, null, () => Ptt, u, _tips, 588) { Left = u(8), Top = u(80) };
        grp.Controls.AddRange(new Control[] { _ioWav, _chkDvkMute, _grpDvkPtt });
        grp.Height = _grpDvkPtt.Bottom + u(8);
        _tips.Tip(_ioWav, "The sound card the F-key voice messages go out of - the one the radio's data input hangs on.");
        return grp;
    }

    /// <summary>The DVK fields from one source: the settings, or the profile book's copy of a rig.</summary>
    private void FillDvk(Func<string, string, string, string> from)
    {
        string wav = from("cw", "wav_device", "").Trim();
        // With no card of its own the voice keyer plays on Mode Master's output card.
        if (wav.Length == 0) wav = from("cw", "tx_device", "").Trim();
        var names = _ioWav.Items.Cast<object>().Select(o => o?.ToString() ?? "").ToList();
        int i = wav.Length > 0 ? AudioDeviceName.IndexIn(names, wav) : -1;
        if (_ioWav.Items.Count > 0) _ioWav.SelectedIndex = i >= 0 ? i : 0;
        _chkDvkMute.Checked = from("dvk", "mute_mic", "false").Equals("true", StringComparison.OrdinalIgnoreCase);
        _grpDvkPtt.LoadFrom(from);
    }

    /// <summary>Save, Rename and Delete act on a chosen profile, so they wait for one.</summary>
    private void UpdateProfileButtons()
    {
        bool have = _cmbPreset.SelectedItem is string;
        foreach (Control c in _pnlProfile.Controls)
            if (c is Button b && b.Text != "New") b.Enabled = have;
    }

    // ---- Page layout ----

    /// <summary>Every frame on a column page takes the column's width.</summary>
    private void StretchFrames()
    {
        foreach (TabPage p in _tabs.TabPages)
            if (p.Tag == ColumnPage)
                foreach (Control c in p.Controls)
                    if (c is GroupBox g) g.Width = ColWidth;
        LayoutRigTab(ColWidth);
    }

    /// <summary>
    /// The window as tall as its tallest page, no lower than it was designed and no taller than
    /// the screen.
    /// </summary>
    private void SnapHeightToPages()
    {
        int content = _tabs.TabPages.Cast<TabPage>().Max(p => p.Controls.Cast<Control>().Select(c => c.Bottom).DefaultIfEmpty(0).Max());
        int chrome = ClientSize.Height - _tabs.DisplayRectangle.Height;
        int screen = Screen.FromControl(this).WorkingArea.Height - (Height - ClientSize.Height);
        ClientSize = new Size(ClientSize.Width, Math.Min(screen, Math.Max(_designHeight, content + chrome + u(16))));
    }

    /// <summary>On a column page other than the rig's, the frames fill the left column first, then the right.</summary>
    private void FillColumnsFirst()
    {
        if (!_twoCols) return;
        foreach (TabPage p in _tabs.TabPages)
            if (p.Tag == ColumnPage && p != _tabRigPage)
                FlowFrames(p.Controls.OfType<GroupBox>().OrderBy(g => g.Top).ToList(), u(8), u(8), ColWidth, u(8), p.ClientSize.Height - u(8));
    }
    private ComboBox _cboScuFormat = null!, _cboScuSend = null!, _cboScuRecv = null!;
    private CheckBox _chkLanScope = null!, _chkLanRx = null!, _chkLanTx = null!, _chkLanRetransmit = null!;
    private ComboBox _cboLanRxRate = null!, _cboLanRxCodec = null!, _cboLanTxRate = null!, _cboLanTxCodec = null!;
    private NumericUpDown _numLanRxPre = null!, _numLanTxPre = null!;

    private void WriteScuAudio()
    {
        // With no selection (-1) the stored value is left unchanged. The enum cast relies on the
        // list order matching the enum values.
        if (_cboScuFormat.SelectedIndex >= 0)
            _settings.ScuAudioFormat = (ScuAudioFormat)_cboScuFormat.SelectedIndex;
        if (_cboScuSend.SelectedIndex >= 0)
            _settings.ScuSendBufferMs = (_cboScuSend.SelectedIndex + 1) * 100;
        if (_cboScuRecv.SelectedIndex >= 0)
            _settings.ScuReceiveBufferMs = (_cboScuRecv.SelectedIndex + 1) * 100;
    }

    /// <summary>One LAN audio row: enable, sample rate, codec, prebuffer.</summary>
    private (CheckBox Enable, ComboBox Rate, ComboBox Codec, NumericUpDown Pre) LanAudioRow(
        Panel p, string caption, int top)
    {
        var chk = new CheckBox { Text = caption, Left = u(6), Top = top + u(2), Width = u(80),
            Checked = true, Font = new Font("Arial", 9F) };
        var cboRate = new ComboBox { Left = u(88), Top = top, Width = u(76),
            DropDownStyle = ComboBoxStyle.DropDownList, Font = new Font("Arial", 9F) };
        foreach (var r in IcomLanAudioFormat.Rates) cboRate.Items.Add($"{r / 1000} kHz");
        var cboCodec = new ComboBox { Left = u(170), Top = top, Width = u(130),
            DropDownStyle = ComboBoxStyle.DropDownList, Font = new Font("Arial", 9F) };
        foreach (var c in IcomLanAudioFormat.Codecs) cboCodec.Items.Add(c.Item3);
        var lPre = new Label { Text = "Prebuffer:", Left = u(312), Top = top + u(3), AutoSize = true };
        var numPre = new NumericUpDown { Left = u(384), Top = top, Width = u(60),
            Font = new Font("Arial", 9F), Minimum = 20, Maximum = 500, Increment = 10, Value = 150 };
        var lMs = new Label { Text = "ms", Left = u(448), Top = top + u(3), AutoSize = true };
        // The row starts on the last listed rate and the first codec.
        cboRate.SelectedIndex = cboRate.Items.Count - 1;
        cboCodec.SelectedIndex = 0;
        p.Controls.AddRange(new Control[] { chk, cboRate, cboCodec, lPre, numPre, lMs });
        return (chk, cboRate, cboCodec, numPre);
    }

    private static IcomLanAudioFormat FormatOf(ComboBox rate, ComboBox codec)
    {
        // With no selection (-1), the first rate and first codec are used.
        int r = IcomLanAudioFormat.Rates[Math.Max(0, rate.SelectedIndex)];
        byte c = IcomLanAudioFormat.Codecs[Math.Max(0, codec.SelectedIndex)].Item1;
        return IcomLanAudioFormat.Of(r, c);
    }

    private static void ShowFormat(ComboBox rate, ComboBox codec, IcomLanAudioFormat f)
    {
        // A rate or codec missing from the tables shows as the first entry instead of leaving the
        // box empty.
        rate.SelectedIndex = Math.Max(0, Array.IndexOf(IcomLanAudioFormat.Rates, f.Rate));
        codec.SelectedIndex = Math.Max(0,
            Array.FindIndex(IcomLanAudioFormat.Codecs, c => c.Item1 == f.Codec));
    }

    /// <summary>The setup as the controls currently show it.</summary>
    private IcomLanAudioSetup LanAudioFromBoxes() => new(
        _chkLanRx.Checked, FormatOf(_cboLanRxRate, _cboLanRxCodec), (int)_numLanRxPre.Value,
        _chkLanTx.Checked, FormatOf(_cboLanTxRate, _cboLanTxCodec), (int)_numLanTxPre.Value,
        _chkLanRetransmit.Checked);

    /// <summary>Push a saved setup into the controls.</summary>
    private void ShowLanAudio(IcomLanAudioSetup a)
    {
        _chkLanRx.Checked = a.RxOn;
        ShowFormat(_cboLanRxRate, _cboLanRxCodec, a.Rx);
        // NumericUpDown.Value throws when set outside Minimum..Maximum, so stored prebuffers are
        // clamped before being shown.
        _numLanRxPre.Value = IcomLanAudioSetup.Clamp(a.RxPrebufferMs);
        _chkLanTx.Checked = a.TxOn;
        ShowFormat(_cboLanTxRate, _cboLanTxCodec, a.Tx);
        _numLanTxPre.Value = IcomLanAudioSetup.Clamp(a.TxPrebufferMs);
        _chkLanRetransmit.Checked = a.Retransmit;
    }

    /// <summary>Reconstruct the stream setup a saved profile was recorded with (indices:
    /// 23 rx format, 25 tx format, 26 rx ms, 27 tx ms, 28 retransmit, 29 rx on, 30 tx on).
    /// Missing prebuffers use the defaults; a missing tx format uses codec 4 at the rx rate.</summary>
    internal static IcomLanAudioSetup LanAudioFromProfile(string[] p)
    {
        // Fields past the end of a short profile read as empty, so every reader below sees a
        // missing field as empty text.
        string F(int i) => p.Length > i ? p[i] : "";
        // Text that doesn't parse falls back to the default; a parsed number is clamped even when
        // it came from the file.
        int Ms(int i, int def) => int.TryParse(F(i), out int v) ? IcomLanAudioSetup.Clamp(v) : def;
        // Only the text "false" in any case turns a flag off, so a missing or empty flag means
        // enabled.
        bool On(int i) => !F(i).Equals("false", StringComparison.OrdinalIgnoreCase);
        var d = IcomLanAudioSetup.Default;
        var rx = IcomLanAudioFormat.For(F(23));
        var tx = F(25).Length > 0 ? IcomLanAudioFormat.For(F(25)) : IcomLanAudioFormat.Of(rx.Rate, 4);
        return new IcomLanAudioSetup(On(29), rx, Ms(26, d.RxPrebufferMs),
                                     On(30), tx, Ms(27, d.TxPrebufferMs), On(28));
    }

    /// <summary>Profile tail fields for tune-record / apply: rx format key, scope, tx format
    /// key, rx/tx prebuffer, retransmit, rx on, tx on.</summary>
    private string LanAudioProfileTail()
    {
        // Written lowercase; On() only recognises "false", so any other spelling of off would read
        // back as on.
        string B(bool v) => v ? "true" : "false";
        var a = LanAudioFromBoxes();
        // The field order here must match the indices read back in LanAudioFromProfile: rx key at
        // 23, scope at 24, tx key at 25, then 26 to 30.
        return $"|{a.Rx.Key}|{B(_chkLanScope.Checked)}|{a.Tx.Key}"
             + $"|{a.RxPrebufferMs}|{a.TxPrebufferMs}|{B(a.Retransmit)}|{B(a.RxOn)}|{B(a.TxOn)}";
    }
    /// <summary>Select a saved device by name; if the device isn't currently enumerable,
    /// append the saved name so it stays selected.</summary>
    private static void PickByName(ComboBox box, string saved)
    {
        var items = new List<string>();
        foreach (var it in box.Items) items.Add(it?.ToString() ?? "");
        int i = saved.Length > 0 ? AudioDeviceName.IndexIn(items, saved) : -1;
        if (i <= 0 && saved.Length > 0)
        {
            box.Items.Add(saved);
            i = box.Items.Count - 1;
        }
        box.SelectedIndex = i > 0 ? i : 0;
    }

    /// <summary>Select a COM port in the combo: match the saved port exactly ("COM9") or
    /// as a whole token at the start of an item ("COM9 (Silicon Labs CP210x)"). Never
    /// prefix-matches, so COM1 can't select the "COM10" item. A remembered port that isn't
    /// listed is inserted at the top.</summary>
    private static void SelectComPort(ComboBox combo, string saved)
    {
        // An empty saved port leaves the current selection as it is.
        if (string.IsNullOrWhiteSpace(saved)) return;
        for (int i = 0; i < combo.Items.Count; i++)
        {
            string item = combo.Items[i]?.ToString() ?? "";
            // Matching "COM1 " rather than "COM1" keeps COM1 from selecting "COM10".
            if (item.Equals(saved, StringComparison.OrdinalIgnoreCase) ||
                item.StartsWith(saved + " ", StringComparison.OrdinalIgnoreCase))
            {
                combo.SelectedIndex = i;
                return;
            }
        }
        combo.Items.Insert(0, saved);
        combo.Text = saved;
    }
}
