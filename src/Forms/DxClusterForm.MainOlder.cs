/*
 * Holds the DX cluster window's fixed data and its constructor. The data covers band edges,
 * frequency ranges per mode, keywords that map spot comments to modes, and the default highlight
 * colours, next to fields for the connection, spot buffers, filters and controls. The constructor
 * stores the host's callbacks and loads the saved settings and lists before calling BuildUi. It
 * then starts two UI timers: one calls FlushLiveBuffer every 150 ms and the other calls
 * CheckWorkedToday every 10 s. When the form loads, it restores the saved window bounds, opens the
 * band map and auto-connects if those boxes are checked.
 */
using System.Net.Sockets;
using ShackAssistant.Helpers;

namespace ShackAssistant.Forms;

public sealed partial class DxClusterForm : Form
{
    /// <summary>
    /// Every data file is resolved against AppContext.BaseDirectory, so all settings and lists sit
    /// beside the executable, not in a per-user folder.
    /// </summary>
    private static readonly string IniFile   = Path.Combine(AppContext.BaseDirectory, "shackassistant.ini");
    private static readonly string AlertFile   = Path.Combine(AppContext.BaseDirectory, "alert_callsigns.json");
    private static readonly string ClusterFile = Path.Combine(AppContext.BaseDirectory, "dx_clusters.json");
    private static readonly string ModesFile       = Path.Combine(AppContext.BaseDirectory, "dx_cluster_modes.json");
    private static readonly string RegexFile       = Path.Combine(AppContext.BaseDirectory, "dx_cluster_regex.json");
    private static readonly string BandMapColorsFile = Path.Combine(AppContext.BaseDirectory, "dx_band_map_colors.json");
    /// <summary>
    /// Each entry has the same label and RGB value as the matching Clr* field and Legend row
    /// further down. Only the own, alert and both worked rows set a flag.
    /// </summary>
    private static readonly List<BandMapColorEntry> DefaultBandMapColors =
    [
        new("Own Calls",           Color.FromArgb(240, 144,   0), Own: true),
        new("New Country (alert)", Color.FromArgb(26, 107, 255),  Alert: true),
        new("Today Band",          Color.FromArgb(  0, 191, 255)),
        new("Today Other Band",    Color.FromArgb(220, 120, 200)),
        new("Worked (band)",       Color.FromArgb(220,  20,  20), Worked: true),
        new("Worked (other band)", Color.FromArgb(139, 105,  20), Worked: true),
    ];

    /// <summary>
    /// Band edges in MHz, in ascending order. Neighbouring entries can share an edge, such as MW
    /// and 160m at 1.8, so which band a value exactly on an edge falls in depends on how the caller
    /// compares it.
    /// </summary>
    private static readonly (string Name, double Low, double High)[] BandList =
    [
        ("MW",     0.5, 1.8),
        ("160m",   1.8, 2.0),
        ("80m",    3.5, 4.0),
        ("60m",    5.3, 5.4),
        ("40m",    7.0, 7.3),
        ("30m",    10.1, 10.15),
        ("20m",    14.0, 14.35),
        ("17m",    18.068, 18.168),
        ("15m",    21.0, 21.45),
        ("12m",    24.89, 24.99),
        ("11m",    26.965, 27.405),
        ("10m",    28.0, 29.7),
        ("6m",     50.0, 54.0),
        ("4m",     70.0, 70.5),
        ("2m",     144.0, 146.0),
        ("1.25m",  222.0, 225.0),
        ("70cm",   420.0, 450.0),
        ("33cm",   902.0, 928.0),
        ("23cm",   1240.0, 1300.0),
        ("13cm",   2300.0, 2450.0),
        ("9cm",    3300.0, 3500.0),
        ("6cm",    5650.0, 5925.0),
        ("3cm",    10000.0, 10500.0),
        ("1.25cm", 24000.0, 24250.0),
        ("6mm",    47000.0, 47200.0),
        ("4mm",    75500.0, 81000.0),
        ("2.5mm",  134000.0, 141000.0),
        ("2mm",    241000.0, 250000.0),
        ("1mm",    300000.0, 7500000.0),
    ];

    /// <summary>
    /// RTTY sub-band ranges in MHz for the HF bands from 160m to 10m. These are kept apart from
    /// DefaultModes, which has no RTTY key.
    /// </summary>
    private static readonly (double Low, double High)[] RttyRanges =
    [
        (1.838, 2.000), (3.570, 3.600), (7.030, 7.060), (7.030, 7.040),
        (10.100, 10.130), (14.025, 14.090), (18.080, 18.095), (21.025, 21.090),
        (24.915, 24.930), (28.025, 28.090),
    ];

    /// <summary>
    /// Maps a mode name to its frequency ranges in MHz. Some ranges are single points whose low
    /// equals high, such as (14.074, 14.074). Ranges in different modes overlap, as 1.838 to 2.000
    /// does in both SSB and Digital, so one frequency can match several modes.
    /// </summary>
    private static readonly Dictionary<string, (double, double)[]> DefaultModes = new()
    {
        ["CW"]          = [(1.800, 1.838), (3.500, 3.570), (7.000, 7.030), (10.100, 10.130), (14.000, 14.070),
                           (18.068, 18.095), (21.000, 21.070), (24.890, 24.915), (28.000, 28.070), (50.000, 50.080),
                           (70.000, 70.100), (144.000, 144.150), (430.000, 430.500), (1240.000, 1240.500)],
        ["SSB"]         = [(1.838, 2.000), (3.570, 3.600), (7.060, 7.200), (10.130, 10.150), (14.090, 14.112),
                           (18.111, 18.121), (21.312, 21.450), (24.940, 24.990), (28.300, 28.700), (50.100, 50.500),
                           (70.000, 70.300), (144.150, 144.300), (430.700, 430.775), (1240.000, 1240.600)],
        ["FM"]          = [(29.600, 29.700), (51.000, 53.000), (52.525, 52.600), (146.430, 146.630),
                           (434.000, 435.000), (438.000, 442.000), (1294.700, 1294.800), (2304.100, 2304.300)],
        ["Digital"]     = [(0.800, 0.900), (1.838, 2.000), (3.575, 3.575), (7.074, 7.075), (10.136, 10.136),
                           (14.074, 14.074), (14.074, 14.075), (14.095, 14.095), (18.100, 18.100), (21.074, 21.074),
                           (21.140, 21.141), (24.074, 24.074), (24.924, 24.924), (27.260, 27.260), (28.074, 28.075)],
        ["CW/Digital"]  = [(1.900, 1.901), (1.910, 1.911), (3.500, 3.512), (3.540, 3.551), (3.560, 3.562),
                           (3.566, 3.567), (7.000, 7.010), (10.100, 10.105), (14.000, 14.002), (14.004, 14.004),
                           (18.068, 18.069), (21.000, 21.001), (21.065, 21.065), (24.890, 24.890), (28.000, 28.001),
                           (28.050, 28.051)],
        ["Microwave"]   = [(50.000, 54.000), (144.100, 144.150), (144.250, 144.400), (144.500, 144.600),
                           (144.750, 145.000), (1296.000, 1296.300), (1296.300, 1296.500), (1296.500, 1296.700),
                           (1296.700, 1296.800), (1296.800, 1297.000), (2304.000, 2304.200), (2304.200, 2304.300),
                           (2304.300, 2304.400), (2304.600, 2304.700), (5760.000, 5760.200), (5760.300, 5760.500),
                           (5760.700, 5760.800), (5760.800, 5761.000), (10368.000, 10368.200), (10368.200, 10368.300),
                           (10368.300, 10368.400), (10368.500, 10368.600), (10368.900, 10369.100),
                           (10369.200, 10369.300), (10369.300, 10369.400), (10369.400, 10369.600),
                           (10369.600, 10369.700)],
    };

    /// <summary>
    /// The value is the same array instance as the Microwave entry in DefaultModes, not a copy, so
    /// both names reach the same ranges.
    /// </summary>
    private static readonly Dictionary<string, (double, double)[]> MicrowaveRanges = new()
    {
        [""] = DefaultModes["Microwave"],
    };

    /// <summary>
    /// A CW/Digital range set that differs from the one held in DefaultModes.
    /// </summary>
    private static readonly Dictionary<string, (double, double)[]> OldDefaultModes = new()
    {
        ["CW/Digital"] = [(7.025, 7.029), (7.045, 7.050), (10.120, 10.125), (14.080, 14.086), (14.094, 14.099),
                          (14.110, 14.116), (18.089, 18.092), (21.150, 21.156), (21.060, 21.065), (21.073, 21.077),
                          (28.040, 28.048), (28.060, 28.070)],
    };

    private static readonly string[] Continents = ["Africa", "Europe", "Asia", "North America", "South America", "Oceania"];

    private readonly DxccHelper _dxcc;
    private readonly AppSettings _settings;
    /// <summary>
    /// All host callbacks are optional and stay null when the caller leaves them out, so every use
    /// must handle null.
    /// </summary>
    private readonly Action<string, double, string, string>? _onSpotClicked;
    private readonly Func<HashSet<string>>? _getWorkedCalls;
    private readonly Func<HashSet<string>>? _getWorkedCallsToday;
    private readonly Func<HashSet<string>>? _getWorkedCallsBand;
    private readonly Func<long>? _getFrequency;
    private readonly Func<HashSet<string>>? _getOwnCalls;

    /// <summary>
    /// Empty until the constructor replaces it with the result of LoadModes.
    /// </summary>
    private Dictionary<string, (double Low, double High)[]> _modes = [];

    private TcpClient?          _tcp;
    private NetworkStream?      _stream;
    private CancellationTokenSource? _cts;
    private bool _connected;
    private bool _manualDisconnect;
    /// <summary>
    /// Cleared just before the Load handler auto-connects.
    /// </summary>
    private bool _bufferingInit;

    /// <summary>
    /// Three spot lists share one lock object, which is separate from _writeLock.
    /// </summary>
    private readonly List<DxSpot> _allSpots  = [];
    private readonly List<DxSpot> _initBuf   = [];
    private readonly List<DxSpot> _liveBuf   = [];
    private readonly object       _bufLock   = new();

    private readonly HashSet<string>      _selectedBands   = [];
    /// <summary>
    /// These defaults match the fallbacks the constructor passes to LoadIniValue, so a missing ini
    /// value gives the same state as a fresh form.
    /// </summary>
    private string                        _mode            = "ALL";
    private string                        _regex           = "None";
    private Dictionary<string, string>    _customFilters   = [];
    private List<string>                  _alertCallsigns  = [];
    private bool                          _spotterAll      = true;
    private HashSet<string>               _spotterContinents = [];
    private bool                          _dxAll           = true;
    private HashSet<string>               _dxContinents    = [];
    private string                        _userCallsign    = "";
    private List<ClusterEntry>            _clusters        = [];

    /// <summary>
    /// Controls stay null until BuildUi runs. The Load handler uses _chkBandMapAuto and
    /// _chkAutoReconnect with the null-forgiving operator, so BuildUi must create both.
    /// </summary>
    private ComboBox?    _cmbMode;
    private ComboBox?    _cmbRegex;
    private CheckBox?    _chkAlertSound;
    private CheckBox?    _chkBandMapAuto;
    private TextBox?     _txtSpotCall;
    private TextBox?     _txtSpotFreq;
    private TextBox?     _txtSpotComment;
    private CheckBox?    _chkSpotterAll;
    private CheckBox?    _chkDxAll;
    private DataGridView? _gridSpots;
    private DataGridView? _gridAlerts;
    private DataGridView? _gridClusters;
    private TextBox?     _txtClusterFind;
    private Label?       _lblClusterCount;
    private BandMapForm? _bandMapForm;
    private TabControl?  _tab;
    private TabPage?     _tabConsole;
    private TabPage?     _tabClusters;
    private RichTextBox? _txtConsole;
    private TextBox?     _txtConsoleInput;
    private Label?       _lblHost;
    private TextBox?     _txtLogin;
    private Button?      _btnConnect;
    private Label?       _lblNet;
    private Button?      _btnSendSpot;
    private CheckBox?    _chkAutoReconnect;
    private readonly Dictionary<string, Button>   _bandBtns    = [];
    private readonly Dictionary<string, CheckBox> _contChks    = [];
    private readonly Dictionary<string, CheckBox> _dxContChks  = [];

    private HashSet<string> _lastWorkedToday = [];
    private List<BandMapColorEntry> _bandMapColors = [];
    /// <summary>
    /// Same RGB values as DefaultBandMapColors, in the same order; Legend pairs each colour with
    /// its label.
    /// </summary>
    internal static readonly Color ClrOwn         = Color.FromArgb(240, 144,   0);
    internal static readonly Color ClrAlert       = Color.FromArgb( 26, 107, 255);
    internal static readonly Color ClrTodayBand   = Color.FromArgb(  0, 191, 255);
    internal static readonly Color ClrTodayOther  = Color.FromArgb(220, 120, 200);
    internal static readonly Color ClrWorkedBand  = Color.FromArgb(220,  20,  20);
    internal static readonly Color ClrWorkedOther = Color.FromArgb(139, 105,  20);

    internal static readonly (string Label, Color Color)[] Legend =
    [
        ("Own Calls",           ClrOwn),
        ("New Country (alert)", ClrAlert),
        ("Today Band",          ClrTodayBand),
        ("Today Other Band",    ClrTodayOther),
        ("Worked (band)",       ClrWorkedBand),
        ("Worked (other band)", ClrWorkedOther),
    ];
    /// <summary>
    /// These are non-nullable and are assigned only in the constructor, after BuildUi.
    /// </summary>
    private System.Windows.Forms.Timer _liveTimer;
    private System.Windows.Forms.Timer _workedTimer;

    // WinForms sub-windows
    private Form? _winManageFilters;
    private Form? _winRegexHelp;
    private Form? _winEditFilter;
    private Form? _winEditAlert;
    private Form? _winBandMapColors;

    // Network role
    private enum NetRole { None, Master, Client }
    /// <summary>
    /// Starts as None, the enum's default value.
    /// </summary>
    private NetRole _netRole;
    /// <summary>
    /// Internal hooks that other components can set. The constructor gives Warn a default that
    /// shows a warning message box, owned by this form and captioned "Send spot".
    /// </summary>
    internal Action<DxSpot, bool>? SpotParsed;
    internal Action<string, double, string>? SendViaMaster;
    internal Action<string>? Warn;

    private readonly object _writeLock = new();

    private static readonly char[] CommentSeparators = ['-', '/'];
    /// <summary>
    /// Lookups are case-insensitive, so "ft8" and "FT8" both give "Digital". Every value except
    /// RTTY is also a key in DefaultModes.
    /// </summary>
    private static readonly Dictionary<string, string> CommentModes = new(StringComparer.OrdinalIgnoreCase)
    {
        ["RTTY"]        = "RTTY",
        ["PAX"]         = "Digital",
        ["PAC"]         = "Digital",
        ["PSK"]         = "Digital",
        ["PSK31"]       = "Digital",
        ["PSK63"]       = "Digital",
        ["JT65"]        = "Digital",
        ["JT9"]         = "Digital",
        ["MFSK"]        = "Digital",
        ["FT8"]         = "Digital",
        ["FT2"]         = "Digital",
        ["SKYPER"]      = "Digital",
        ["PKT"]         = "Digital",
        ["PACKET"]      = "Digital",
        ["FSK441"]      = "Digital",
        ["HSCW"]        = "CW",
        ["PARIS CW"]    = "CW",
        ["SSTV"]        = "Digital",
        ["VARA"]        = "Digital",
        ["CW"]          = "CW",
        ["SSB"]         = "SSB",
        ["FM"]          = "FM",
        ["FMN"]         = "FM",
    };

    private static readonly (string Date, int Id)[] OldDefaults =
    [
        ("2025-01-21", 117), ("2022-02-08", 114), ("2021-04-06", 116),
        ("2021-11-09", 72), ("2021-07-22", 107), ("2020-06-12", 99),
        ("2017-06-01", 61), ("2017-06-08", 62), ("2011-05-12", 51),
        ("2009-01-01", 46), ("2009-02-24", 32), ("2006-06-18", 44),
        ("2005-06-26", 40), ("2004-11-06", 42), ("1997-09-22", 32),
    ];

    /// <summary>
    /// Ini section and key names kept as constants, so every read and write of these markers uses
    /// identical strings.
    /// </summary>
    private const string RttyAddedSection = "dxcluster";
    private const string RttyAddedKey     = "modes_rtty_added";
    private const string BandPlanKey      = "modes_bandplan_v2";
    private const string MicrowaveKey     = "modes_microwave_v1";

    /// <summary>
    /// Only dxcc and settings are required; every other argument defaults to null.
    /// </summary>
    public DxClusterForm(DxccHelper dxcc, AppSettings settings,
        Action<string, double, string, string>? onSpotClicked = null,
        Func<HashSet<string>>? getWorkedCalls = null,
        Func<HashSet<string>>? getWorkedCallsToday = null,
        Func<HashSet<string>>? getWorkedCallsBand = null,
        Func<long>? getFrequency = null,
        Func<HashSet<string>>? getOwnCalls = null)
    {
        _dxcc                 = dxcc;
        _settings             = settings;
        _onSpotClicked        = onSpotClicked;
        _getWorkedCalls       = getWorkedCalls;
        _getWorkedCallsToday  = getWorkedCallsToday;
        _getWorkedCallsBand   = getWorkedCallsBand;
        _getFrequency         = getFrequency;
        _getOwnCalls          = getOwnCalls;
        Warn                  = text => MessageBox.Show(this, text,
            "Send spot", MessageBoxButtons.OK, MessageBoxIcon.Warning);

        // All persisted state is loaded before BuildUi, so the controls it creates can show the
        // loaded values.
        _modes             = LoadModes();
        _bandMapColors     = LoadBandMapColors();
        _customFilters     = LoadCustomFilters();
        _alertCallsigns    = LoadAlertCallsigns();
        LoadSpotterFilter();
        LoadDxFilter();
        LoadBandFilter();
        _mode              = LoadIniValue("ModeFilter", "mode", "ALL");
        _regex             = LoadIniValue("RegexFilter", "regex", "None");
        _clusters          = LoadClusters();

        BuildUi();
        // The theme is applied after BuildUi so that it reaches the controls just created.
        UITheme.Apply(this);

        // A WinForms timer ticks on the UI thread, so FlushLiveBuffer runs there every 150 ms.
        _liveTimer = new System.Windows.Forms.Timer { Interval = 150 };
        _liveTimer.Tick += (_, _) => FlushLiveBuffer();
        _liveTimer.Start();

        _workedTimer = new System.Windows.Forms.Timer { Interval = 10_000 };
        _workedTimer.Tick += (_, _) => CheckWorkedToday();
        _workedTimer.Start();

        // Restore window position before first paint so the user never
        // sees the window flash at a temporary spot before moving.
        var savedBounds = _settings.LoadWindowBounds("DxClusterWindow");
        // Setting Manual only when bounds were saved keeps Windows from placing the form itself
        // before the Load handler moves it.
        if (savedBounds is not null)
            StartPosition = FormStartPosition.Manual;

        Load += (_, _) =>
        {
            if (savedBounds is { } sb)
            {
                var (saved, savedDpi) = sb;
                // Only width and height are rescaled; X and Y stay as saved. For example, 800x600
                // saved at 96 DPI becomes 1200x900 at 144 DPI, since the scale is 1.5. The check
                // that savedDpi is above 0 avoids dividing by zero.
                if (savedDpi != DeviceDpi && savedDpi > 0)
                {
                    float scale = (float)DeviceDpi / savedDpi;
                    saved = new Rectangle(saved.X, saved.Y,
                        (int)(saved.Width * scale), (int)(saved.Height * scale));
                }
                // Saved bounds smaller than MinimumSize are not applied, and the window is centred
                // instead.
                if (saved.Width >= MinimumSize.Width && saved.Height >= MinimumSize.Height)
                {
                    var wa = Screen.FromRectangle(saved).WorkingArea;
                    // The size is capped at the working area but never goes below MinimumSize.
                    int w = Math.Max(MinimumSize.Width,  Math.Min(saved.Width,  wa.Width));
                    int h = Math.Max(MinimumSize.Height, Math.Min(saved.Height, wa.Height));
                    // The position is clamped so the right and bottom edges stay 8 px inside the
                    // working area. For example, with a 1920-wide area starting at 0, w = 1200 and
                    // a saved X of 1000, X becomes min(1000, 1920 - 1200 - 8) = 712.
                    int x = Math.Max(wa.Left, Math.Min(saved.X, Math.Max(wa.Left, wa.Right  - w - 8)));
                    int y = Math.Max(wa.Top,  Math.Min(saved.Y, Math.Max(wa.Top,  wa.Bottom - h - 8)));
                    Bounds = new Rectangle(x, y, w, h);
                }
                else
                {
                    // StartPosition is already Manual here, so the form is centred by hand on the
                    // working area of its current screen.
                    var wa = Screen.GetWorkingArea(this);
                    Location = new Point(wa.Left + (wa.Width - Width) / 2,
                                         wa.Top + (wa.Height - Height) / 2);
                }
            }
            // The band map opens only after the bounds are set, so it appears with the window in
            // its final place.
            if (_chkBandMapAuto!.Checked) OpenBandMap();
            // BeginInvoke queues Connect to run after the Load handler returns, so the form
            // finishes showing before connecting starts.
            if (_chkAutoReconnect!.Checked) { _manualDisconnect = false; BeginInvoke(Connect); }
        };
        FormClosing += DxClusterForm_FormClosing;

        // The cluster grid is filled and the last cluster restored inside the constructor, before
        // the Load event fires.
        PopulateClusterGrid();
        RestoreLastCluster();
    }
}
