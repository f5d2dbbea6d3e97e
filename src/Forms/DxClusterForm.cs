/*
 * Holds the state and startup logic of a DX cluster window, as one part of a partial form class.
 * The constructor stores the injected lookups and callbacks, then reads the mode plan, band map
 * colours, filters, alert callsigns and cluster list from files beside the executable, and only
 * after that builds the UI and applies the theme. Two UI timers then run for the life of the form:
 * one calls FlushLiveBuffer every 150 ms and the other calls CheckWorkedToday every 10 s. The Load
 * handler restores saved window bounds, rescaled for DPI and clamped to the screen, and may open
 * the band map and start a deferred connect. A subscription to the static BandMapMarks.Changed
 * event is added at construction and removed when the form closes.
 */
using System.Net.Sockets;
using FluentFTP;
using MySqlConnector;
using Renci.SshNet;
using ShackAssistant.Helpers;

namespace ShackAssistant.Forms;

// ==================== DXCluster Window ====================
public sealed partial class DxClusterForm : Form
{
    /// <summary>
    /// Paths are built from AppContext.BaseDirectory, so they follow the executable's folder and
    /// not the current working directory.
    /// </summary>
    private static readonly string IniFile = Path.Combine(
        AppContext.BaseDirectory, "ShackAssistant.ini");

    private static readonly string AlertFile = Path.Combine(
        AppContext.BaseDirectory, "DXCluster_Alerts.txt");

    private static readonly string ClusterFile = Path.Combine(
        AppContext.BaseDirectory, "DXCluster_Servers.txt");

    private static readonly string ModesFile = Path.Combine(
        AppContext.BaseDirectory, "DXCluster_Modes.txt");

    private static readonly string RegexFile = Path.Combine(
        AppContext.BaseDirectory, "DXCluster_Regex.txt");

    // Editable band map colour scheme.
    private static readonly string BandMapColorsFile = Path.Combine(
        AppContext.BaseDirectory, "ShackAssistant.Colors.ini");

    // Built-in defaults.
    private static readonly List<BandMapColorEntry> DefaultBandMapColors = new()
    {
        new("[DXSpot]",  -24.0,  0, "", "", System.Drawing.Color.DarkOrange),
        new("[DXSpot]",  -60.0,  0, "", "", System.Drawing.Color.Gold),
        new("[DXSpot]", -240.0,  0, "", "", System.Drawing.Color.LightGreen),
        new("[DXSpot]", 0, 12, "", "", System.Drawing.Color.LightGray),
        new("[DXSpot]", 0,  0, "", "", System.Drawing.Color.DarkGray),
        new("[DXSpot]", 0, 0, "Worked", "", System.Drawing.ColorTranslator.FromHtml("#8F8F8F")),
        new("[DXSpot]", 0, 0, "all",    "", System.Drawing.ColorTranslator.FromHtml("#D08AD0")),
        new("[Unknown]", 0, 0, "", "", System.Drawing.Color.DarkGray),
    };

    // (Name, LowerFreqMHz, UpperFreqMHz)
    private static readonly (string Name, double Low, double High)[] BandList =
    {
        ("160m", 1.8,     2.0),
        ("80m",  3.5,     4.0),
        ("60m",  5.25,    5.45),
        ("40m",  7.0,     7.3),
        ("30m",  10.1,    10.15),
        ("20m",  14.0,    14.35),
        ("17m",  18.068,  18.168),
        ("15m",  21.0,    21.45),
        ("12m",  24.89,   24.99),
        ("10m",  28.0,    29.7),
        ("6m",   50.0,    54.0),
        ("4m",   70.0,    70.5),
        ("2m",   144.0,   148.0),
    };

    // RTTY frequency ranges.
    private static readonly (double Low, double High)[] RttyRanges =
    {
        (60,    3600),
        (1800,  14000),
        (34000, 46000),
        (52000, 68000),
        (75500, 90000),
        (510e3, 1800e3),
        (3.2e6, 6.8e6),
        (5.25e6, 5.45e6),
        (6.9e6, 7.45e6),
        (9.40e6, 9.90e6),
        (10.1e6,13.49e6),
        (13.58e6,14.35e6),
        (20.0e6,21.45e6),
        (24.89e6,24.99e6),
        (40.0e6,42.0e6),
        (40.60e6,40.69e6),
        (50.00e6,52.00e6),
    };

    // ---- Expanded default mode band-plan (HF..6m Phone/CW/Digital) ------
    private static readonly Dictionary<string, (double Low, double High)[]> DefaultModes = new()
    {
        ["160m.Americas.CW"]  = new[]{(1.8000e6,1.9125e6)},
        ["160m.Americas.Phone"]= new[]{(1.8000e6,1.9125e6)},
        ["160m.Americas.Digital"]= new[]{(1.8000e6,1.9125e6)},
        ["80m.Americas.CW"]   = new[]{(3.5000e6,3.6000e6)},
        ["80m.Americas.Phone"]= new[]{(3.5000e6,3.6000e6),(3.9000e6,4.0000e6)},
        ["80m.Americas.Digital"]= new[]{(3.5000e6,3.6000e6)},
        ["60m.Americas.CW"]   = new[]{(5.2500e6,5.2830e6),(5.3500e6,5.3795e6)},
        ["60m.Americas.Phone"]= new[]{(5.2500e6,5.2830e6),(5.3500e6,5.3795e6)},
        ["60m.Americas.Digital"]= new[]{(5.2500e6,5.2830e6),(5.3500e6,5.3795e6)},
        ["40m.Americas.CW"]   = new[]{(7.0000e6,7.1250e6)},
        ["40m.Americas.Phone"]= new[]{(7.0000e6,7.1250e6),(7.1750e6,7.3000e6)},
        ["40m.Americas.Digital"]= new[]{(7.0000e6,7.1250e6)},
        ["30m.All.CW"]        = new[]{(10.1000e6,10.1500e6)},
        ["30m.All.Digital"]   = new[]{(10.1000e6,10.1500e6)},
        ["20m.All.CW"]        = new[]{(14.0000e6,14.3250e6)},
        ["20m.All.Phone"]     = new[]{(14.0000e6,14.3250e6),(14.2000e6,14.3500e6)},
        ["20m.All.Digital"]   = new[]{(14.0000e6,14.3500e6)},
        ["17m.All.CW"]        = new[]{(18.0680e6,18.1100e6)},
        ["17m.All.Phone"]     = new[]{(18.0680e6,18.1100e6),(18.1380e6,18.1680e6)},
        ["17m.All.Digital"]   = new[]{(18.0680e6,18.1100e6),(18.1380e6,18.1680e6)},
        ["15m.All.CW"]        = new[]{(21.0000e6,21.4500e6)},
        ["15m.All.Phone"]     = new[]{(21.0000e6,21.4500e6),(21.2000e6,21.4500e6)},
        ["15m.All.Digital"]   = new[]{(21.0000e6,21.4500e6)},
        ["12m.All.CW"]        = new[]{(24.8900e6,24.9300e6)},
        ["12m.All.Phone"]     = new[]{(24.8900e6,24.9900e6)},
        ["12m.All.Digital"]   = new[]{(24.8900e6,24.9900e6)},
        ["10m.All.CW"]        = new[]{(28.0000e6,28.3000e6)},
        ["10m.All.Phone"]     = new[]{(28.0000e6,28.8000e6),(29.0000e6,29.7000e6)},
        ["10m.All.Digital"]   = new[]{(28.0000e6,28.3000e6)},
        ["6m.All.CW"]         = new[]{(50.0500e6,50.1000e6)},
        ["6m.All.Phone"]      = new[]{(50.1000e6,50.5500e6)},
        ["6m.All.Digital"]    = new[]{(50.0100e6,50.0500e6)},
    };

    // Microwave calling/beacon frequencies.
    private static readonly Dictionary<string, (double Low, double High)[]> MicrowaveRanges = new()
    {
        ["1296 MHz"]   = new[] { (1296.000e6, 1296.200e6) },
        ["2304 MHz"]   = new[] { (2304.060e6, 2304.160e6) },
        ["3456/5760"]  = new[] { (3456.000e6, 3456.100e6), (5760.000e6, 5760.100e6) },
        ["10368 MHz"]  = new[] { (10368.000e6, 10368.200e6) },
        ["24192/47088"]= new[] { (24192.000e6, 24192.200e6), (47088.000e6, 47088.200e6) },
    };

    // ---- Previous (older-version) default mode band-plan ------------
    private static readonly Dictionary<string, (double Low, double High)[]> OldDefaultModes = new()
    {
        ["160m"] = new[]{(1.8000e6,1.9000e6)},
        ["80m"]  = new[]{(3.5000e6,4.0000e6)},
        ["60m"]  = new[]{(5.2500e6,5.3795e6)},
        ["40m"]  = new[]{(7.0000e6,7.3000e6)},
        ["30m"]  = new[]{(10.1000e6,10.1500e6)},
        ["20m"]  = new[]{(14.0000e6,14.3500e6)},
        ["17m"]  = new[]{(18.0680e6,18.1380e6)},
        ["15m"]  = new[]{(21.0000e6,21.4500e6)},
        ["12m"]  = new[]{(24.8900e6,24.9900e6)},
        ["10m"]  = new[]{(28.0000e6,29.7000e6)},
        ["6m"]   = new[]{(50.0000e6,54.0000e6)},
    };

    /// <summary>
    /// Same key and range shape as DefaultModes, whose bounds are in hertz (1.8e6 for 1.8 MHz),
    /// while BandList bounds are in MHz. Mixing the two tables without converting units gives
    /// ranges that never match. The constructor replaces this empty dictionary with the result of
    /// LoadModes.
    /// </summary>
    private System.Collections.Generic.Dictionary<string, (double, double)[]> _modes = new();

    /// <summary>
    /// Seven two-letter continent codes.
    /// </summary>
    private static readonly string[] Continents = { "AF", "AS", "EU", "NA", "SA", "OC", "AN" };

    private readonly System.Collections.Generic.List<DxSpot>  _allSpots     = new();
    private readonly System.Collections.Generic.List<DxSpot>  _initBuf       = new();
    private readonly System.Collections.Generic.List<DxSpot>  _liveBuf       = new();
    /// <summary>
    /// This lock object is kept separate from _writeLock, so holding it never blocks socket writes,
    /// and the reverse is also true.
    /// </summary>
    private readonly object _bufLock = new();
    private readonly System.Collections.Generic.HashSet<string> _selectedBands = new();

    /// <summary>
    /// "ALL" and "None" are repeated as the fallback values passed to LoadIniValue in the
    /// constructor. Keep both places in step if a default changes.
    /// </summary>
    private string _mode  = "ALL";
    private string _regex = "None";
    private System.Collections.Generic.Dictionary<string, string> _customFilters = new();
    private System.Collections.Generic.List<string> _alertCallsigns = new();
    /// <summary>
    /// Starts as true and is then overwritten by the constructor's filter loading; the same applies
    /// to _dxAll.
    /// </summary>
    private bool _spotterAll = true;
    private System.Collections.Generic.HashSet<string> _spotterContinents = new();
    private bool _dxAll = true;

    private System.Collections.Generic.HashSet<string> _dxContinents = new();
    private string _userCallsign = "";
    private System.Collections.Generic.List<ClusterEntry> _clusters = new();
    private readonly System.Collections.Generic.Dictionary<string, Button>   _bandBtns     = new();
    private readonly System.Collections.Generic.Dictionary<string, CheckBox> _contChks     = new();
    private readonly System.Collections.Generic.Dictionary<string, CheckBox> _dxContChks   = new();

    private TcpClient?   _tcp;
    private NetworkStream? _stream;
    private System.Threading.CancellationTokenSource? _cts;
    private bool _connected;
    /// <summary>
    /// The Load handler clears this flag just before its automatic Connect.
    /// </summary>
    private bool _manualDisconnect;
    private bool _bufferingInit;
    private NetRole _netRole;
    private System.Collections.Generic.HashSet<string> _lastWorkedToday = new();
    private System.Collections.Generic.List<BandMapColorEntry> _bandMapColors = new();
    private System.Collections.Generic.HashSet<string> _ownDxcc = new();

    private const string OwnDxccKey = "DXCC";
    /// <summary>
    /// Nullable and starts as null.
    /// </summary>
    private string? _ownDxccKeyCalls;

    // Serialises writes to the socket
    private readonly object _writeLock = new();

    /// <summary>
    /// These callbacks are internal and assignable, so other code in the assembly can set or
    /// replace them. The constructor gives only Warn a default.
    /// </summary>
    internal Action<DxSpot, bool>? SpotParsed;
    internal Action<string, double, string>? SendViaMaster;
    internal Action<string>? Warn;

    /// <summary>
    /// Fixed ARGB colours that the Legend pairs with their display labels.
    /// </summary>
    internal static readonly System.Drawing.Color ClrOwn         = System.Drawing.Color.FromArgb(240, 144,   0);
    internal static readonly System.Drawing.Color ClrAlert       = System.Drawing.Color.FromArgb( 26, 107, 255);
    internal static readonly System.Drawing.Color ClrMark        = System.Drawing.Color.FromArgb(128,  64, 192);
    internal static readonly System.Drawing.Color ClrTodayBand   = System.Drawing.Color.FromArgb(  0, 191, 255);
    internal static readonly System.Drawing.Color ClrTodayOther  = System.Drawing.Color.FromArgb(220, 120, 200);
    internal static readonly System.Drawing.Color ClrWorkedBand  = System.Drawing.Color.FromArgb(220,  20,  20);
    internal static readonly System.Drawing.Color ClrWorkedOther = System.Drawing.Color.FromArgb(139, 105,  20);
    /// <summary>
    /// Has seven entries. ClrWorkedBand and ClrWorkedOther appear under "Worked" labels here, and
    /// ClrMark appears last as "My marks".
    /// </summary>
    internal static readonly (string, System.Drawing.Color)[] Legend =
    [
        ("Own Calls",           ClrOwn),
        ("New Country (alert)", ClrAlert),
        ("Today Band",          ClrTodayBand),
        ("Today Other Band",    ClrTodayOther),
        ("Worked (band)",       ClrWorkedBand),
        ("Worked (other band)", ClrWorkedOther),
        ("My marks",            ClrMark),
    ];

    /// <summary>
    /// Holds only the characters '-' and '/'.
    /// </summary>
    private static readonly char[] CommentSeparators = ['-', '/'];
    /// <summary>
    /// Lookup is case-insensitive (OrdinalIgnoreCase), so "ft8" and "Ft8" both map to "Digital".
    /// Most keys map to the broad category "Digital", while "FMN" folds into "FM" and "HSCW" folds
    /// into "CW".
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<string, string> CommentModes = new(StringComparer.OrdinalIgnoreCase)
    {
        ["RTTY"] = "RTTY", ["PAX"] = "Digital", ["PAC"] = "Digital", ["PSK"] = "Digital", ["PSK31"] = "Digital",
        ["PSK63"] = "Digital", ["JT65"] = "Digital", ["JT9"] = "Digital", ["MFSK"] = "Digital", ["FT8"] = "Digital",
        ["FT4"] = "Digital", ["FT2"] = "Digital", ["SKYPER"] = "Digital", ["PKT"] = "Digital", ["PACKET"] = "Digital",
        ["FSK441"] = "Digital", ["HSCW"] = "CW", ["PARIS CW"] = "CW", ["SSTV"] = "Digital", ["VARA"] = "Digital",
        ["CW"] = "CW", ["SSB"] = "SSB", ["FM"] = "FM", ["FMN"] = "FM",
    };
    private static readonly (string, int)[] OldDefaults =
    [
        ("2025-01-21", 117), ("2022-02-08", 114), ("2021-04-06", 116),
        ("2021-11-09", 72), ("2021-07-22", 107), ("2020-06-12", 99),
        ("2017-06-01", 61), ("2017-06-08", 62), ("2011-05-12", 51),
        ("2009-01-01", 46), ("2009-02-24", 32), ("2006-06-18", 44),
        ("2005-06-26", 40), ("2004-11-06", 42), ("1997-09-22", 32),
    ];

    // UI
    private System.Windows.Forms.ComboBox     _cmbMode    = null!;
    private System.Windows.Forms.ComboBox     _cmbRegex   = null!;
    private System.Windows.Forms.CheckBox     _chkAlertSound   = null!;
    private System.Windows.Forms.CheckBox     _chkBandMapAuto  = null!;
    private System.Windows.Forms.TextBox      _txtSpotCall     = null!;
    private System.Windows.Forms.TextBox      _txtSpotFreq     = null!;
    private System.Windows.Forms.TextBox      _txtSpotComment  = null!;
    private System.Windows.Forms.CheckBox     _chkSpotterAll   = null!;
    private System.Windows.Forms.CheckBox     _chkOwnDxcc      = null!;
    private System.Windows.Forms.CheckBox     _chkDxAll        = null!;
    private System.Windows.Forms.DataGridView _gridSpots     = null!;
    /// <summary>
    /// These are the INI section and key names. Renaming any of them changes which stored entries
    /// are read and written.
    /// </summary>
    private const string RttyAddedSection = "dxcluster";
    private const string RttyAddedKey = "modes_rtty_added";
    private const string BandPlanKey = "modes_bandplan_v2";
    private const string MicrowaveKey = "modes_microwave_v1";
    private System.Windows.Forms.DataGridView _gridAlerts    = null!;
    private System.Windows.Forms.DataGridView _gridClusters  = null!;
    private System.Windows.Forms.Label        _lblClusterCount = null!;
    /// <summary>
    /// Stays null until a band map window is opened, for example by OpenBandMap from the Load
    /// handler.
    /// </summary>
    private BandMapForm?                      _bandMapForm;
    private System.Windows.Forms.TabControl   _tab          = null!;
    private System.Windows.Forms.TabPage      _tabConsole   = null!;
    private System.Windows.Forms.TabPage      _tabClusters  = null!;
    private System.Windows.Forms.RichTextBox  _txtConsole   = null!;
    private System.Windows.Forms.TextBox      _txtConsoleInput = null!;
    private System.Windows.Forms.Label        _lblHost      = null!;
    private System.Windows.Forms.TextBox      _txtLogin     = null!;
    private System.Windows.Forms.Button       _btnConnect   = null!;
    private System.Windows.Forms.Label        _lblNet       = null!;
    private System.Windows.Forms.Button       _btnSendSpot  = null!;
    private System.Windows.Forms.CheckBox     _chkAutoReconnect = null!;
    /// <summary>
    /// Declared with null! but always assigned in the constructor, before the first Tick can fire.
    /// </summary>
    private System.Windows.Forms.Timer        _liveTimer    = null!;
    private System.Windows.Forms.Timer        _workedTimer  = null!;
    private System.Windows.Forms.TextBox      _txtClusterFind  = null!;
    /// <summary>
    /// Child windows that start as null.
    /// </summary>
    private System.Windows.Forms.Form? _winManageFilters;
    private System.Windows.Forms.Form? _winRegexHelp;
    private System.Windows.Forms.Form? _winEditFilter;
    private System.Windows.Forms.Form? _winEditAlert;
    private System.Windows.Forms.Form? _winBandMapColors;

    /// <summary>
    /// Only the helper and the settings are required. Every Func and Action below defaults to null,
    /// so callers must check for null before invoking them.
    /// </summary>
    private readonly DxccHelper  _dxcc;
    private readonly AppSettings _settings;
    private readonly Action<string, double, string, string>? _onSpotClicked;
    private readonly Func<HashSet<string>>? _getWorkedCalls;
    private readonly Func<HashSet<string>>? _getWorkedCallsToday;
    private readonly Func<HashSet<string>>? _getWorkedCallsBand;
    private readonly Func<long>? _getFrequency;
    private readonly Func<HashSet<string>>? _getOwnCalls;

    /// <summary>
    /// The order of steps is fixed. State is loaded first, then the UI is built, then the timers
    /// start and the Load handler is wired. PopulateClusterGrid and RestoreLastCluster run last,
    /// once _clusters is loaded and the grid controls exist.
    /// </summary>
    public DxClusterForm(DxccHelper dxcc, AppSettings settings,
        Action<string, double, string, string>? onSpotClicked  = null,
        Func<HashSet<string>>?                  getWorkedCalls      = null,
        Func<HashSet<string>>?                  getWorkedCallsToday = null,
        Func<HashSet<string>>?                  getWorkedCallsBand  = null,
        Func<long>?                             getFrequency        = null,
        Func<HashSet<string>>?                  getOwnCalls         = null)
    {
        _dxcc        = dxcc;
        _settings    = settings;
        _onSpotClicked = onSpotClicked;
        _getWorkedCalls      = getWorkedCalls;
        _getWorkedCallsToday = getWorkedCallsToday;
        _getWorkedCallsBand  = getWorkedCallsBand;
        _getFrequency        = getFrequency;
        _getOwnCalls         = getOwnCalls;
        // The default warning is a modal box owned by this form, titled "Send spot", so it stays
        // above the window.
        Warn = text => MessageBox.Show(this, text, "Send spot",
            MessageBoxButtons.OK, MessageBoxIcon.Warning);

        // Replaces the empty field initialisers with data read from disk, before BuildUi creates
        // any controls.
        _modes = LoadModes();
        _bandMapColors = LoadBandMapColors();
        _customFilters = LoadCustomFilters();
        _alertCallsigns = LoadAlertCallsigns();
        LoadSpotterFilter();
        LoadDxFilter();
        LoadBandFilter();
        // Each call reads one INI value, using the given section and key and falling back to the
        // literal third argument.
        _mode  = LoadIniValue("ModeFilter",  "mode",  "ALL");
        _regex = LoadIniValue("RegexFilter", "regex", "None");
        _clusters = LoadClusters();

        // Runs after all the loaders, and the theme is applied only after BuildUi has created the
        // controls.
        BuildUi();
        UITheme.Apply(this);

        // A WinForms Timer raises Tick on the UI thread, so FlushLiveBuffer can touch controls
        // without Invoke.
        _liveTimer = new System.Windows.Forms.Timer { Interval = 150 };
        _liveTimer.Tick += (_, _) => FlushLiveBuffer();
        _liveTimer.Start();

        // Every 10 000 ms, CheckWorkedToday runs on the UI thread.
        _workedTimer = new System.Windows.Forms.Timer { Interval = 10_000 };
        _workedTimer.Tick += (_, _) => CheckWorkedToday();
        _workedTimer.Start();

        // Restore the saved bounds once, before the first display.
        var savedBounds = _settings.LoadWindowBounds("DxClusterWindow");
        // Setting StartPosition to Manual before the form is shown lets the Bounds or Location
        // assigned in Load take effect instead of the default placement.
        if (savedBounds.HasValue) StartPosition = FormStartPosition.Manual;

        // Restores the window geometry first, then opens the band map, then starts the connection.
        // All three depend on controls that BuildUi created.
        Load       += (_, _) =>
        {
            if (savedBounds.HasValue)
            {
                var (bounds, dpi) = savedBounds.Value;
                // The dpi > 0 check prevents dividing by zero when stored bounds carry no DPI
                // value.
                if (dpi != DeviceDpi && dpi > 0)
                {
                    // For example, 800×600 saved at 96 DPI and shown at 144 DPI gives a ratio of
                    // 1.5 and a size of 1200×900. X and Y are kept unchanged.
                    float ratio = (float)DeviceDpi / dpi;
                    bounds = new Rectangle(bounds.X, bounds.Y,
                        (int)(bounds.Width  * ratio), (int)(bounds.Height * ratio));
                }
                // A saved size smaller than MinimumSize is treated as unusable, and the form is
                // centred instead.
                if (bounds.Width >= MinimumSize.Width && bounds.Height >= MinimumSize.Height)
                {
                    // Uses the working area of the screen holding the saved rectangle, which
                    // excludes the taskbar.
                    var wa = Screen.FromRectangle(bounds).WorkingArea;
                    // Width and height are capped to the working area but never go below
                    // MinimumSize.
                    int w = Math.Max(MinimumSize.Width,  Math.Min(bounds.Width,  wa.Width));
                    int h = Math.Max(MinimumSize.Height, Math.Min(bounds.Height, wa.Height));
                    // X is pulled back so the window fits with an 8-pixel margin. In a 0–1920
                    // working area with w = 1200 and a saved X of 1000, the right limit is
                    // 1920−1200−8 = 712, so x = 712. The outer Max keeps x at or above the left
                    // edge.
                    int x = Math.Max(wa.Left, Math.Min(bounds.X, Math.Max(wa.Left, wa.Right  - w - 8)));
                    int y = Math.Max(wa.Top,  Math.Min(bounds.Y, Math.Max(wa.Top,  wa.Bottom - h - 8)));
                    Bounds = new Rectangle(x, y, w, h);
                }
                else
                {
                    // This fallback centres the form on the working area of its current screen.
                    var wa = Screen.GetWorkingArea(this);
                    Location = new Point(wa.Left + (wa.Width - Width) / 2,
                                         wa.Top  + (wa.Height - Height) / 2);
                }
            }
            // Reads the checkbox after BuildUi has set it, so the band map opens only when that
            // option is on.
            if (_chkBandMapAuto.Checked)
                OpenBandMap();

            if (_chkAutoReconnect.Checked)
            {
                // Clears any earlier manual-disconnect flag so that the automatic connect can
                // proceed.
                _manualDisconnect = false;
                // BeginInvoke queues Connect to run after the Load handler returns, so the window
                // is shown before the connection starts.
                BeginInvoke(new System.Action(Connect));
            }
        };
        FormClosing += DxClusterForm_FormClosing;
        // BandMapMarks.Changed is a static event. The matching unsubscribe in FormClosed stops the
        // event from holding a reference to this closed form.
        BandMapMarks.Changed += OnMarksChanged;
        FormClosed  += (_, _) => BandMapMarks.Changed -= OnMarksChanged;

        // Runs after _clusters has been loaded and the cluster grid has been built.
        PopulateClusterGrid();
        RestoreLastCluster();
    }

}
