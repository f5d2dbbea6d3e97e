using ShackAssistant.Forms;
using ShackAssistant.Helpers;
using ShackAssistant.Helpers.IcomLan;
using ShackAssistant.Models;

namespace ShackAssistant;

/// <summary>Main window.</summary>
public partial class MainForm : Form
{
    private void ShowScopePtt()
    {
        // Runs before the button check, so the RX/TX display updates even when there is no live
        // scope PTT button.
        ShowRxTx();
        if (_btnScopePtt is not { IsDisposed: false } b) return;
        // The phase flips every 500 ms (ticks 0 to 499 give true, 500 to 999 false), so the button
        // flashes only as often as this method is called while on the air.
        bool flash = Environment.TickCount64 / 500 % 2 == 0;
        b.Text = _micPtt ? "TX" : "PTT";
        b.BackColor = _micPtt ? (flash ? PttOn : PttOn2) : PttIdle;
        b.ForeColor = _micPtt ? Color.Yellow : Color.White;
        b.FlatAppearance.BorderColor = _micPtt ? Color.Yellow : Color.FromArgb(90, 10, 10);
        // The on-air border is 4 logical pixels scaled to the display, and never thinner than 2
        // device pixels.
        b.FlatAppearance.BorderSize = _micPtt ? Math.Max(2, b.LogicalToDeviceUnits(4)) : 1;

        if (_scopeWindow is { IsDisposed: false } w)
        {
            // The title is compared before it is set, so repeated calls with an unchanged PTT
            // state leave the caption alone.
            string t = UITheme.WindowTitle("Radio scope") + (_micPtt ? "  -  ON AIR" : "");
            if (w.Text != t) w.Text = t; // keeps the Alt+Tab entry honest
        }
    }

    /// <summary>Builds the volume block - caption, vertical slider, percentage and mute tick-box - inside the
    ///          scope block. Its values are restored from and saved to the lan_audio section and drive the
    ///          LAN remote audio live.</summary>
    private void BuildVolume()
    {
        if (_scopeBlock is null) return;

        _volBox = new Panel();

        _lblVolCap = new Label { Text = "Vol", AutoSize = false, TextAlign = ContentAlignment.MiddleCenter,
            Font = new("Arial", 8F) };
        _lblVolPct = new Label { AutoSize = false, TextAlign = ContentAlignment.MiddleCenter, Font = new("Arial", 8F) };
        _tbVolume = new TrackBar { AutoSize = false, Orientation = Orientation.Vertical, TickStyle = TickStyle.None,
            Minimum = 0, Maximum = 100, SmallChange = 2, LargeChange = 10, TabStop = false };
        // The TrackBar throws on a value outside Minimum..Maximum, so a stored value out of range
        // is clamped first. 100 is used when none is stored.
        _tbVolume.Value = Math.Clamp(_settings.GetInt(LanAudioSection, "volume", 100), 0, 100);
        _lblVolPct.Text = _tbVolume.Value + "%";
        // The remote takes volume as a fraction: 75 % becomes 0.75.
        if (_lanRemote is not null) _lanRemote.Volume = _tbVolume.Value / 100f;

        // This handler is attached after the restored value is set, so restoring does not write
        // the setting straight back.
        _tbVolume.ValueChanged += (_, _) =>
        {
            if (_lanRemote is not null) _lanRemote.Volume = _tbVolume.Value / 100f;
            _lblVolPct.Text = _tbVolume.Value + "%";
            _settings.Set(LanAudioSection, "volume", _tbVolume.Value);
            _settings.Save();
        };

        // A CheckBox toggles on its own, so it needs no Click handler: CheckedChanged runs after the
        // check has changed.
        _chkMute = new CheckBox { Text = "Mute", Appearance = Appearance.Button, FlatStyle = FlatStyle.Flat,
            TextAlign = ContentAlignment.MiddleCenter, Font = new("Arial", 8F), TabStop = false,
            UseVisualStyleBackColor = false,
            Checked = _settings.GetBool(LanAudioSection, "mute", false) };
        _chkMute.FlatAppearance.BorderColor = SystemColors.ControlDark;
        _chkMute.FlatAppearance.CheckedBackColor = MuteOn;
        _chkMute.CheckedChanged += (_, _) =>
        {
            if (_lanRemote is not null) _lanRemote.Mute = _chkMute.Checked;
            ShowMute();
            _settings.Set(LanAudioSection, "mute", _chkMute.Checked);
            _settings.Save();
        };
        _volBox.Controls.AddRange(_lblVolCap, _tbVolume, _lblVolPct, _chkMute);
        _volBox.Resize += (_, _) => LayoutVolume();
        _tbVolume.HandleCreated += (_, _) => LayoutVolume(); // the thumb exists once the handle does

        var tips = new ToolTip();
        tips.Tip(_chkMute,"Silences the radio's audio on this computer's speakers; the slider keeps its place.");
        tips.Tip(_tbVolume, "The volume of the radio's audio on this computer's speakers (Icom LAN remote audio). "
          + "Greyed out while no speaker card is chosen in Settings, Rig Control.");

        _scopeBlock.Controls.Add(_volBox);
        // The handlers were attached after the restored values were set, so this is what first
        // hands the saved mute state to the remote audio and greys the block out when no speaker
        // card is chosen.
        ShowVolume();
        LayoutVolume();
    }

    /// <summary>Stacks the caption on top, the mute tick-box at the bottom with the percentage above it, and
    ///          lets the vertical slider fill the rest, its thumb centred on the block's width.</summary>
    private void LayoutVolume()
    {
        // LayoutVolume can be called when BuildVolume returned early, so it does nothing until
        // every part of the block exists.
        if (_volBox is null || _tbVolume is null || _lblVolCap is null || _lblVolPct is null || _chkMute is null) return;

        int w = _volBox.ClientSize.Width, h = _volBox.ClientSize.Height;
        // Row heights are given in logical pixels and scaled to the display: at 150 % they become
        // 24 and 33.
        int capH = _volBox.LogicalToDeviceUnits(16), muteH = _volBox.LogicalToDeviceUnits(22); // caption rows, the mute tick

        _lblVolCap.SetBounds(0, 0, w, capH);
        // Keeps the mute tick-box at the bottom but never above the caption. At 100 % scaling with
        // h = 200, mute sits at 178, the percentage at 162, and the slider fills 16 to 162.
        _chkMute.SetBounds(0, Math.Max(capH, h - muteH), w, muteH);
        _lblVolPct.SetBounds(0, Math.Max(capH, _chkMute.Top - capH), w, capH);
        // Max(0) keeps the height from going negative when the block is shorter than its fixed
        // rows.
        _tbVolume.SetBounds(0, capH, w, Math.Max(0, _lblVolPct.Top - capH));

        if (_tbVolume.IsHandleCreated)
        {
            ThumbRect tr = default;
            // Asks the track bar for its thumb rectangle in its own client coordinates; this needs
            // a window handle, which is why the block is laid out again on HandleCreated.
            SendMessage(_tbVolume.Handle, TBM_GETTHUMBRECT, IntPtr.Zero, ref tr);
            int ctrX = (tr.Left + tr.Right) / 2;
            // Shifts the slider so the thumb's centre sits at the block's middle: with w = 40 and
            // the thumb centred at 12, Left becomes 8. An empty rectangle leaves Left as it is.
            if (tr.Right > tr.Left) _tbVolume.Left = w / 2 - ctrX;
        }
    }

    /// <summary>Greys the volume block out while no speaker card is chosen, and hands the slider and mute
    ///          values to the remote audio.</summary>
    private void ShowVolume()
    {
        if (_volBox is null || _lblVolCap is null || _lblVolPct is null) return;
        // Only a non-blank speaker setting counts as streaming. A value of spaces alone greys the
        // block out.
        bool streaming = _settings.Get(LanAudioSection, "speaker", "").Trim().Length > 0;
        // Reapplied on every call, so remote audio set up after BuildVolume still gets the slider
        // and mute values.
        if (_lanRemote is not null && _tbVolume is not null) _lanRemote.Volume = _tbVolume.Value / 100f;
        if (_lanRemote is not null && _chkMute is not null) _lanRemote.Mute = _chkMute.Checked;
        _volBox.Enabled = streaming;
        _lblVolCap.ForeColor = _lblVolPct.ForeColor = streaming ? SystemColors.ControlText : SystemColors.GrayText;
        // Must come after Enabled is set, because the mute text colour reads _volBox.Enabled.
        ShowMute();
    }

    /// <summary>The mute tick-box's colours: red while muted so its state reads at a glance, a matching
    ///          hover tint, and grey text while the block is disabled.</summary>
    private void ShowMute()
    {
        if (_chkMute is null || _volBox is null) return;
        _chkMute.BackColor = _chkMute.Checked ? MuteOn : SystemColors.Control;
        _chkMute.FlatAppearance.MouseOverBackColor = _chkMute.Checked ? Color.FromArgb(225, 85, 85) : SystemColors.ControlLight;
        // Disabled grey takes precedence over the white text used while muted.
        _chkMute.ForeColor = !_volBox.Enabled ? SystemColors.GrayText : _chkMute.Checked ? Color.White : SystemColors.ControlText;
    }

    /// <summary>Moves the volume block into a pop-out scope window's extras strip.</summary>
    private void PutVolumeInStrip(ScopeWindow w)
    { if (_volBox is not { IsDisposed: false } a) return; a.Parent = w.Extras; a.Visible = true; }

    /// <summary>Back to the scope block when no pop-out has it.</summary>
    private void ReturnVolume()
    { if (_scopeBlock is null || _volBox is not { IsDisposed: false } a || a.Parent == _scopeBlock) return; a.Parent = _scopeBlock; }

    private readonly partial record struct ContestCell(Label Label, Control Box, Control Key, int Fixed, int Weight);

    private bool TryGetRigSetting(RigSetting k,out int v) => _rig.TryGetValue(k,out v);


    /// <summary>Band names with their lower and upper edge and default frequency in MHz, in display order.</summary>
    private static readonly Dictionary<string,(double Min,double Max,double Default)> BandMap = new()
    {
        ["2200m"]=(.1357,.1358,.1356),
        ["160m"] =(1.8,  2.0,  1.85),
        ["80m"]  =(3.5,  4.0,  3.65),
        ["60m"]  =(5.3515,5.3665,5.36),
        ["40m"]  =(7.0,  7.3,  7.0),
        ["30m"]  =(10.1, 10.15,10.1),
        ["20m"]  =(14.0, 14.35,14.0),
        ["17m"]  =(18.068,18.168,18.1),
        ["15m"]  =(21.0, 21.45,21.0),
        ["12m"]  =(24.89,24.99,24.89),
        ["11m"]  =(26.0, 27.99,27.0),
        ["10m"]  =(28.0, 29.97,28.0),
        ["6m"]   =(50.0, 54.0, 50.0),
        ["4m"]   =(70.0, 70.5, 70.0),
        ["2m"]   =(144.0,148.0,144.0),
        ["1.25m"]=(220.0,225.0,220.0),
        ["70cm"] =(420.0,450.0,430.0),
        ["33cm"] =(902.0,928.0,902.0),
        ["23cm"] =(1200.0,1300.0,1296.0),
        ["13cm"] =(2300.0,2450.0,2300.0),
    };

    /// <summary>Every band of BandMap in its display order.</summary>
    internal static readonly string[] BandOptions = BandMap.Keys.ToArray();

    /// <summary>Signal reports offered for RST: 51 to 59, then 59+10dB to 59+40dB.</summary>
    private static readonly string[] RstOptions = Enumerable.Range(51, 9) .Select(i => i.ToString()) .Concat(["59+10dB","59+20dB","59+30dB","59+40dB"]).ToArray();

    /// <summary>Mode names a rig reports over CAT.</summary>
    private static readonly HashSet<string> RigModeWords = new(StringComparer.OrdinalIgnoreCase) { "USB","LSB","CW","CWR","RTTY","RTTYR","AM","FM","WFM","AMS",
        "PKTLSB","PKTUSB","PKTFM","ECSSUSB","ECSSLSB","SAM","SAL","SAH","DSB" };

    private static readonly Color UploadIdle = StatusTag.Idle, UploadOk = Color.FromArgb(100,200,100), UploadDupe = Color.FromArgb(255,190,80), UploadError = Color.FromArgb(220,80,80);
    private static readonly Color PinkFocus = UITheme.EntryNext;

    /// <summary>Satellite names offered by default.</summary>
    internal static readonly string[] DefaultSatellites = ["QO-100","AO-7","AO-27","AO-73","AO-91","FO-29","HO-113","IO-86","IO-117","ISS","PO-101","RS-44","SO-50","SO-121","TEVEL"];

    /// <summary>ADIF mode names.</summary>
    internal static readonly string[] ModeOptions =
    [
        "","AM","AMS","AMTORFEC","ARDOP","ASCI","ATV","C4FM","CHIP","CHIP128","CHIP64","CLO","CONTESTI","CW","CWR",
        "DIGITALVOICE","DOMINO","DOMINOF","DSB","DSTAR","DYNAMIC","ECSSUSB","ECSSLSB","FAX","FM","FMHELL","FSK",
        "FSK31","FSK441","FT4","FT8","GTOR","HELL","HELL80","HFSK","ISCAT","JS8","JT4","JT4A","JT4B","JT4C",
        "JT4D","JT4E","JT4F","JT4G","JT6M","JT9","JT44","JT65","JT65A","JT65B","JT65C","LSB","MFSK","MFSK16",
        "MFSK8","MSK144","MT63","MTONE","OLIVIA","OPERA","PAC","PAC2","PAC3","PAX","PAX2","PCW","PKT","PKTFM",
        "PKTLSB","PKTUSB","PSK","PSK10","PSK125","PSK31","PSK63","PSK63F","PSKAM10","PSKAM31","PSKAM50","PSKFEC31",
        "PSKHELL","Q15","Q65","QPSK125","QPSK31","QPSK63","QRA64","ROS","RTTY","RTTYM","RTTYR","SAH","SAL","SAM",
        "SSB","SSTV","T10","THOR","THRB","THRBX","TOR","USB","V4","VARA","VARAFM","VOI","WFM","WINMOR","WSPR",
    ];

    /// <summary>ADIF submode names.</summary>
    internal static readonly string[] SubmodeOptions =
    [
        "","AMTOR_A","AMTOR_AUTO","AMTOR_B","AMTOR_FEC","ARDOP_AUTO","ARDOP_FEC","ARDOP_PKT","ARDOP_P2P","ASCI_FAST","ASCI_SLOW","ASCI_ULTRA",
        "BAUDOT_45_45","BAUDOT_50_50","CHIP128","CHIP64","CLO","CONTESTI","DSTAR_D","DSTAR_G","DSTAR_R","DSTAR_S",
        "DOMINO_11","DOMINO_16","DOMINO_22","DOMINO_4","DOMINO_44","DOMINO_5","DOMINO_8","DOMINO_88","DOMINO_EX",
        "DOMINO_F","DOMINO_M","DMR_AMBE","DMR_Data1","DMR_Data2","DMR_Data3","DSC","DV_C4FM","DV_DMR","DV_DSTAR",
        "DV_FREEDV","DV_M17","FT4","FT8","FTx","HELL_100","HELL_150","HELL_200","HELL_50","HELL_75","JTTY",
        "MFSK_1024","MFSK_128","MFSK_16","MFSK_256","MFSK_32","MFSK_512","MFSK_64","MFSK_8","MFSK_FST4","MFSK_Q65",
        "MSK144","MSK441","PSK_1000","PSK_125","PSK_250","PSK_31","PSK_500","PSK_63","QPSK_1000","QPSK_125","QPSK_250",
        "QPSK_31","QPSK_500","QPSK_63","RTTY45","RTTY50","RTTY75","SSTV_BW256","SSTV_BW512","SCAMP_FAST","SCAMP_SLOW",
        "SCAMP_VSLOW","TOR_1000","TOR_200","TOR_500","VARA_FM_1200","VARA_FM_9600","VARA_HF","VARA_SATELLITE","WINMOR_1700",
        "WINMOR_900","WSPR_1","WSPR_2","WSPR_4","WSPR_8",
    ];

    /// <summary>ADIF propagation modes.</summary>
    internal static readonly string[] PropagationModes =
    [
        "","AS","AUE","AUR","BS","ECH","EME","ES","F2","FAI","GWAVE","INTERNET","ION","IRL","LOS","MS","RPT","RS","SAT","TEP","TR",
    ];

    private static readonly Color ScopeModeOn = Color.FromArgb(150,220,150);

    /// <summary>The scope PTT button's colours: at rest, and the two phases it flashes between while on the air.</summary>
    private static readonly Color PttIdle = Color.FromArgb(150,28,28);

    private static readonly Color PttOn = Color.FromArgb(255,20,20);
    private static readonly Color PttOn2 = Color.FromArgb(200,0,0);

    /// <summary>Amateur bands for the scope: name, band edges and dial frequency in Hz.</summary>
    internal static readonly ScopeBand[] ScopeBands =
    [
        new( "1.8", 1800000, 2000000, 1840000),
        new( "3.5", 3500000, 4000000, 3700000),
        new( "7",   7000000, 7300000, 7100000),
        new("10", 10100000,10150000,10120000),
        new("14", 14000000,14350000,14200000),
        new("18", 18068000,18168000,18130000),
        new("21", 21000000,21450000,21200000),
        new("24", 24890000,24990000,24940000),
        new("28", 28000000,29700000,28500000),
        new("50", 50000000,54000000,50150000),
        new("144",144000000,148000000,144300000),
        new("430",430000000,450000000,432200000),
        new("1200",1240000000,1300000000,1296200000),
    ];

    /// <summary>The mute tick-box's background while muted.</summary>
    private static readonly Color MuteOn = Color.FromArgb(210,60,60);

    /// <summary>Every control below root, depth first.</summary>
    internal static IEnumerable<Control> AllControls(Control root)
    {
        // A parent is yielded before its children, then the next sibling follows. The walk is lazy
        // and runs as the caller enumerates.
        foreach (Control c in root.Controls) { yield return c; foreach (Control d in AllControls(c)) yield return d; }
    }

    /// <summary>
    /// Exact callsign match ignoring case, with no trimming. The result is null when there is no
    /// logbook or no match.
    /// </summary>
    private QsoRecord? FindQso(string call) => _logbook?.Records.FirstOrDefault(r => r.Callsign.Equals(call,StringComparison.OrdinalIgnoreCase));

    /// <summary>Records in this contest, the exchanges sent in it, and the contest names in the log.</summary>
    private int ContestQsoCount(string name) => _logbook is null ? 0 : _logbook.Records.Count(r => r.Contest.Equals(name,StringComparison.OrdinalIgnoreCase));
    private IReadOnlyList<string> ContestSentExchanges(string name)
        => _logbook is null ? [] : _logbook.Records.Where(r => r.Contest.Equals(name,StringComparison.OrdinalIgnoreCase)).Select(r => r.SentExchange).ToList();
    /// <summary>
    /// Only the record's band is trimmed, so the band argument must already be trimmed.
    /// </summary>
    private IReadOnlyList<string> ContestSentExchangesOnBand(string name,string band)
        => _logbook is null ? [] : _logbook.Records.Where(r => r.Contest.Equals(name, StringComparison.OrdinalIgnoreCase) && r.Band.Trim().Equals(band, StringComparison.OrdinalIgnoreCase)).Select(r => r.SentExchange).ToList();
    /// <summary>
    /// Names are trimmed and blanks dropped. Names differing only in case collapse to the first
    /// spelling met.
    /// </summary>
    private IReadOnlyList<string> ContestNames()
        => _logbook is null ? [] : _logbook.Records.Select(r => r.Contest.Trim()).Where(x => x.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    /// <summary>
    /// Pairs are compared case-sensitively, so "SSB" and "ssb" on the same band both appear.
    /// Records with an empty band are skipped.
    /// </summary>
    private IReadOnlyList<(string,string)> WorkedBandModes(string call)
        => _logbook is null ? [] : _logbook.Records.Where(r => r.Callsign.Equals(call, StringComparison.OrdinalIgnoreCase) && r.Band.Length > 0).Select(r => (r.Band, r.Mode)).Distinct().ToList();

    /// <summary>Country flag for a country code, read from one PNG per code in the flags folder, loaded on
    ///          first use and cached; null when the file is missing or unreadable.</summary>
    private Image? FlagImage(string code)
    {
        // Only successful loads are cached. A missing or unreadable file is looked for again on
        // every call.
        if (_flagCache.TryGetValue(code, out Image? img)) return img;
        string path = Path.Combine(AppSettings.FlagsFolder, code + ".png");
        if (!File.Exists(path)) return null;
        try
        {
            // Image.FromFile keeps the file open while the image lives, so a cached flag's PNG
            // stays in use.
            img = Image.FromFile(path);
            _flagCache[code] = img;
            return img;
        }
        catch { return null; /* corrupt file: no flag rather than an exception */ }
    }

    /// <summary>
    /// The width starts at 0, so no text shows until the caller sizes the caption.
    /// </summary>
    internal static Label MakeCaption(string text, int left, int top) => new() { Text = text, Left = left, Top = top, Width = 0, Height = 22, AutoSize = false, AutoEllipsis = true, Font = new("Arial", 9F), TextAlign = ContentAlignment.MiddleRight };
    internal static Label MakeValueLabel(int left, int top, int width) => new() { Left = left, Top = top, Width = width, Height = 22, AutoSize = false, AutoEllipsis = true,
        Font = new("Arial", 10F, FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft };
    /// <summary>
    /// TabStop is false, so keyboard focus passes over these buttons.
    /// </summary>
    internal static Button MakeValueButton(int left, int top, int width) => new() { Left = left, Top = top, Width = width, Height = 22, Font = new("Arial", 10F, FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft,
        FlatStyle = FlatStyle.Flat, AutoEllipsis = true, TabStop = false, Cursor = Cursors.Hand, Padding = new(0),
        FlatAppearance = { BorderColor = SystemColors.ControlDark, BorderSize = 1, MouseOverBackColor = SystemColors.ControlLight } };

    /// <summary>A field caption of the given width.</summary>
    internal static Label MakeFieldLabel(string text, int left, int top, int lw) => new() { Text = text, Left = left, Top = top, Width = lw, Height = 20, AutoSize = false, Font = new("Arial", 9F), TextAlign = ContentAlignment.MiddleRight };

    /// <summary>A grid text column that fills by weight.</summary>
    internal static DataGridViewTextBoxColumn MakeFillColumn(string name, int weight) => new() { Name = name, HeaderText = name, AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill, FillWeight = weight };
}
