/*
 * Holds the CW and RTTY window's state and the work of setting it up, tearing it down and sizing
 * its waterfall. The constructor stores the injected collaborators, builds and themes the controls
 * and loads saved settings. It then starts two timers: _ui calls Tick every 50 ms and _wfClock
 * calls FeedColumns every 15 ms. OnLoad runs once the window has a handle; it restores the split
 * position, the waterfall height and the selected tab from settings and starts audio capture. The
 * waterfall height is stored in 96-DPI design pixels, and ApplyWaterfallHeight converts it to
 * device pixels whenever the grip is dragged, the view resizes or the DPI changes.
 */
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using ShackAssistant.Helpers;
using ShackAssistant.Helpers.Audio;
using ShackAssistant.Helpers.DigitalModes;
using ShackAssistant.Models;

namespace ShackAssistant.Forms;

public sealed partial class CwWindow : Form
{
    private readonly AppSettings _settings;
    private readonly PttController _pttCw;
    private readonly PttController _pttRtty;
    internal System.Action<string, string, string, IReadOnlyList<string>>? Mirror;
    private readonly Func<CwLogEntry, string>? _logQso;
    private readonly Func<string, Task<QrzInfo?>>? _qrzLookup;
    private readonly Func<CwStationInfo>? _stationInfo;
    private readonly Func<string, bool>? _knownPrefix;
    private readonly Func<(string band, string mode)>? _bandInfo;
    /// <summary>
    /// The PTT line follows the mode, so switching between a CW and an RTTY mode also switches
    /// which controller gets keyed; on close both are released whatever the mode.
    /// </summary>
    private PttController Ptt => _rttyMode ? _pttRtty : _pttCw;

    /// <summary>
    /// True for both RTTY variants, FSK and AFSK; _afsk is true for the AFSK variant of either CW
    /// or RTTY.
    /// </summary>
    private bool _rttyMode =>
        _mode is KeyMode.RttyFsk or KeyMode.RttyAfsk;
    private bool _afsk =>
        _mode is KeyMode.CwAfsk or KeyMode.RttyAfsk;
    /// <summary>
    /// Only RTTY AFSK with the RttyAfskUsb setting on flips; CW AFSK never does.
    /// </summary>
    private bool AfskFlip => _mode == KeyMode.RttyAfsk && _settings.RttyAfskUsb;
    /// <summary>
    /// Returns the keyer that matches the current mode, which may still be null if that keyer has
    /// not been created.
    /// </summary>
    private ITextKeyer? Sending => _rttyMode ? _rttyKeyer : _keyer;

    private KeyMode _mode;
    private bool _switchingMode;
    private ComboBox _cboMode = null!;
    private Button _btnModeSettings = null!;

    private ShackAssistant.Helpers.CwMacroBook _book = new();
    private List<CwMacro> _macros = new();
    private CwColours _colours = CwColours.Defaults();

    private ComboBox _cboMacroSet = null!;
    private Label _lblMacroSet = null!;
    private bool _loadingSet;

    // ---- macro strip -----------------------------------------------------
    private Panel _macroBar = null!;
    private const int MacroCols = 6;
    private const int MacroRows = 2;
    /// <summary>
    /// Twelve macro buttons in all, six columns by two rows.
    /// </summary>
    private const int MacroSlots = MacroCols * MacroRows;
    private const int MacroBtnW = 88;
    private const int MacroBtnH = 20;
    private const int MacroGap = 2;
    private const int MacroPad = 2;
    private const int SendBtnW = 54;
    private const int ClearBtnW = 46;
    private const int TuneBtnW = 76;
    private const int MacroSideW = 192;
    private const int MacroSetMinW = 148;
    private const int MacroSetH = 22;
    private const int MacroSetLabelH = 16;
    private readonly Action<string>? _addAlert;

    private SplitContainer _split = null!;
    private TextBox _qCall = null!;
    private TextBox _qName = null!;
    private TextBox _qLocator = null!;
    private TextBox _qExS = null!;
    private TextBox _qExR = null!;
    private TextBox _qComment = null!;
    private QuickLogPanel _quickLog = null!;
    private ComboBox _qRstS = null!;
    private ComboBox _qRstR = null!;
    private ComboBox _qBand = null!;
    private ComboBox _qMode = null!;
    private TextBox _qFreq = null!;
    private Button _qLog = null!;
    private Button _qClear = null!;
    private Label _qInfo = null!;
    private RichTextBox _txtDecoded = null!;
    private int _charWidth;
    // One tooltip for the receive pane serves every word under the pointer.
    private readonly ToolTip _wordTip = new() { ShowAlways = true, UseAnimation = false, UseFading = false };
    private readonly System.Windows.Forms.Timer _wordTipWait = new() { Interval = 250 };
    private string _wordTipText = "";
    private int _hoverIdx = -1;
    private Point _wordTipAt;
    private WaterfallPanel _waterfall = null!;
    private Panel _cwView = null!;
    private Panel _wfHost = null!;
    private TabPage _pgSkimmer = null!;
    private Panel  _skimBar = null!;
    private CwSkimmerPanel _skimPanel = null!;
    private CwSkimmer? _skimmer;
    private CwSkimmer.BandWatch? _bandWatch;
    private DateTime _skimDueAt = DateTime.MinValue;
    private CwAnalysisPanel _analysis = null!;
    private TabControl _view = null!;
    private TabPage _pgAnalysis = null!;
    private Label _lblThreshold = null!;
    private Label _lblStatus = null!;
    private CheckBox _chkAfc = null!;
    private const int RowH = 26;
    private const int CtlY = 2;
    private const int CtlH = 22;
    private const int LabY = 4;
    private const int LabH = 18;

    private TrackBar _tbContrast = null!;
    private TrackBar _tbFloor = null!;
    private CheckBox _chkAutoContrast = null!;
    private TrackBar _tbCurve = null!;
    private const int WfHostHeight = 234;   // design pixels
    /// <summary>
    /// Also the floor for the saved wf_height when OnLoad reads it back, and the smallest height
    /// ApplyWaterfallHeight will ever set.
    /// </summary>
    private const int WfMinHeight  = 150;   // design pixels
    private const int TextMinHeight = 180;  // design pixels
    private Panel _wfGrip = null!;
    private Panel _ctrlBar  = null!;
    private ComboBox _cboPalette = null!;
    private ComboBox _cboWfSpeed = null!;
    private TrackBar _tbBackground = null!;
    private CheckBox _chkUnresolved = null!;
    private CheckBox _chkCallFix = null!;
    private Label _lblBackground = null!;
    private Label _lblCurve = null!;
    private CheckBox _chkHorizontal = null!;
    private CheckBox _chkVertical = null!;
    private CheckBox _chkReverse = null!;
    private bool _loadingColours;
    private Label _lblContrast = null!;
    private Label _lblFloor = null!;
    private Control _divSplit = null!;
    private TrackBar _tbSkimFloor = null!;
    private Label _lblSkimFloor = null!;
    private RttyReceiver? _rttyRx;
    private readonly RttySettings _rtty = new();
    private CheckBox _chkCatTune = null!;
    private CheckBox _chkSplitTx = null!;
    private const double NewLineAfterSeconds = 6.0;
    private int _statusLeftCw;
    private bool _syncingFloor;
    private double _afcAnchorHz;
    private int _afcHold;
    private const double AfcDeadHz = 6;

    private Button _lblWpm = null!;
    private LevelMeter _meter = null!;
    private LevelBar _barRx = null!;
    private LevelBar _barTx = null!;
    private RichTextBox _txtSend = null!;
    private int _txSentCount;
    private Font? _txStrikeFont;
    private Button _btnTxSend = null!;
    private Button _btnTxClear = null!;
    private Button _btnRxClear = null!;
    private Button _btnTune = null!;
    private TuneTone? _tune;
    private TrackBar _tbWpm = null!;
    private Label _lblWpmSet = null!;
    private Label _lblDrive = null!;
    private bool _rxSoft;
    private TrackBar _tbDrive = null!;
    private TrackBar _tbBandwidth = null!;
    private TrackBar _tbRxLevel = null!;
    private const int RxGainUnity = 50;
    private float _rxProbeDb;
    private float _rxProbeLevel;
    private DateTime _rxProbeDue = DateTime.MinValue;
    private bool _rxProbeSaid;
    private const double RxProbeTurn = 2.0;
    private Label _lblBandwidth = null!;
    private Label _lblRxLevel = null!;
    private Label _lblRxNote = null!;
    private bool _loadingRx;
    private bool _syncingBw;

    private bool _txActive;
    private CwMacro? _macroInFlight;
    private bool _txStopSent;
    private bool _syncing;
    private bool _wasSending;
    private CwKeyer? _keyer;
    private RttyKeyer? _rttyKeyer;
    private WaveInCapture? _capture;
    private SpectrumAnalyzer? _spectrum;
    private CwDecoder? _decoder;

    private Font _paneFont = null!;
    private Func<string, double?>? _hisUtcOffset;
    private const string CwHeader  = "CW";
    private const string RttyHeader = "RTTY";
    private ContestState? _contest;
    private Func<string, (string country, string cont, string ituzone)>? _callHistory;
    private Func<(bool active, long hz, string mode)>? _rigState;
    private Action<long>? _tuneRig;
    private Action<string>? _setRigMode;
    private Color _qCallNormalBack;
    internal const double SameSignalFloorHz = 50.0;
    private float[] _wfSmooth = null!;
    private int _wfSmoothing;

    private int _wfTick;
    private SpectrumTap? _hTap;

    private ColumnPacer? _hPace;

    private int _hColsPerSec = 100;
    private int _wfEveryNth = 1;

    private readonly ColumnShaper _hShape = new();
    private readonly List<long> _hEnds = new();
    private readonly Stopwatch _hClock = Stopwatch.StartNew();
    private readonly System.Windows.Forms.Timer _wfClock = new() { Interval = 15 };
    private Control[] _cwBarOnly = Array.Empty<Control>();
    private Control[] _cwCtrlOnly = Array.Empty<Control>();
    private Control[] _rttyCtrlOnly = Array.Empty<Control>();
    private Control[] _cwOnly = Array.Empty<Control>();
    /// <summary>
    /// Starts at the design height; OnLoad replaces it with the saved wf_height, never below
    /// WfMinHeight.
    /// </summary>
    private int _wfWant = WfHostHeight;  // design pixels
    private float _ceilDb = float.NaN;
    private readonly System.Windows.Forms.Timer _ui = new() { Interval = 50 };
    private readonly ToolTip _tips = new() { AutoPopDelay = 12000, InitialDelay = 400, ReshowDelay = 200 };
    private string _clickedWord = "";
    private DateTime _lastDecodeAt = DateTime.MinValue;
    private readonly RxTextLog _rxLog = new(AppSettings.DefaultReceivedFolder);
    private DateTime _clipUntil = DateTime.MinValue;
    /// <summary>
    /// Being volatile, every read sees the most recent write, whichever thread made it.
    /// </summary>
    private volatile float _rxGain = 1.0f;
    private float _rxPeakDb = -99f;
    private float _rxLevelNow = -1f;
    private List<string> _callCandidates = new();
    private readonly List<ToolStripMenuItem> _callItems = new();
    private readonly List<ToolStripMenuItem> _fieldItems = new();
    private readonly CwWordMemory _words = new();
    private readonly List<Button> _macroButtons = new();
    private readonly List<(int mins, string text)> _txActions = new();
    private string _qExSAuto = "";
    private readonly Dictionary<TextBox, string> _histFilled = new();
    private bool _starting = true;
    private double _lastClickHz = double.NaN;
    private readonly object _decLock = new();
    private float[] _profDb = new float[32];
    private int[] _profAt = new int[32];
    private float[] _chunkBuf = new float[256];
    private float _lastSnrDb = -99f;

    /// <summary>
    /// Win32 message numbers for scrolling an edit control: WM_VSCROLL with SB_BOTTOM scrolls to
    /// the end, EM_GETFIRSTVISIBLELINE reads the top line and EM_LINESCROLL scrolls by a line
    /// count.
    /// </summary>
    private const int WM_VSCROLL = 0x115, SB_BOTTOM = 7;
    private const int EM_GETFIRSTVISIBLELINE = 0x0CE, EM_LINESCROLL = 0x0B6;
    private const int CaptureWarmupMs = 500;
    private DateTime _captureWarmUntil = DateTime.MinValue;
    private double _txToneHz = double.NaN;
    /// <summary>
    /// Raw user32 SendMessage, the call through which the scroll messages above are sent.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Auto)]
    private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);
    /// <summary>
    /// Only the settings and both PTT controllers are required; every other collaborator defaults
    /// to null and is stored exactly as passed.
    /// </summary>
    public CwWindow(AppSettings settings, PttController pttCw, PttController pttRtty,
        Func<CwLogEntry, string>? logQso = null,
        Func<string, Task<QrzInfo?>>? qrzLookup = null,
        Func<(string band, string mode)>? bandInfo = null,
        Action<string>? addAlert = null,
        Func<CwStationInfo>? stationInfo = null,
        Func<string, bool>? knownPrefix = null,
        ContestState? contest = null,
        Func<(bool active, long hz, string mode)>? rigState = null,
        Action<long>? tuneRig = null,
        Action<string>? setRigMode = null,
        Func<string, (string country, string cont, string ituzone)>? callHistory = null,
        Func<string, double?>? hisUtcOffset = null)
    {
        _settings = settings;
        _pttCw = pttCw;
        _pttRtty = pttRtty;
        _logQso = logQso;
        _qrzLookup = qrzLookup;
        _bandInfo = bandInfo;
        _addAlert = addAlert;
        _contest = contest;
        _rigState = rigState;
        _tuneRig = tuneRig;
        _setRigMode = setRigMode;
        _callHistory = callHistory;
        _stationInfo = stationInfo;
        _knownPrefix = knownPrefix;
        _hisUtcOffset = hisUtcOffset;

        // BuildUi comes first so the controls exist before the theme and the saved settings are
        // applied to them.
        BuildUi();
        // A lambda, so rx_log is re-read on each check and taken from the "rtty" or "cw" section
        // for the mode current at that moment; it defaults to on.
        _rxLog.Enabled = () => _settings.GetBool(_rttyMode ? "rtty" : "cw", "rx_log", true);
        _rxLog.Context = RxLogContext;
        // Unlike Enabled, this is a snapshot of the mode at construction, not re-evaluated later.
        _rxLog.Rtty = _rttyMode;
        UITheme.Apply(this);
        LoadSettings();

        // The timers start only after LoadSettings, so their first ticks see the loaded state.
        _ui.Tick += (_, _) => Tick();
        _wfClock.Tick += (_, _) => FeedColumns();
            _wfClock.Start();
        _ui.Start();

        // Clearing _txActive comes first, then the tune tone and both keyers are disposed and both
        // PTT lines released before anything else, so no transmitter is left keyed; settings are
        // saved before capture and the timers stop.
        FormClosing += (_, _) =>
        {
            _txActive = false;
            _tune?.Dispose();
            _keyer?.Dispose();
            _rttyKeyer?.Dispose();
            _pttCw.Release();
            _pttRtty.Release();
            SaveSettings();
            StopCapture();
            _ui.Stop();
            _wfClock.Stop();
            _rxLog.Dispose();
        };
        // Stays true for the whole of construction and is cleared last, so handlers fired while
        // controls are being filled can tell setup from user action.
        _starting = false;
    }

    /// <summary>
    /// The relayouts are queued with BeginInvoke, so they run only after the base class has
    /// finished rescaling for the new DPI.
    /// </summary>
    protected override void OnDpiChanged(DpiChangedEventArgs e)
    {
        base.OnDpiChanged(e);
        BeginInvoke(new Action(LayoutSkimmerBar));
        BeginInvoke(new Action(ApplyWaterfallHeight));
    }

    // Dragging the grip resizes the waterfall; double-clicking it puts the
    // height back to the design's.  Either way the height is saved.
    private void WireWaterfallGrip(Panel grip)
    {
        // Drag state lives in locals captured by the handlers, so each grip wired here keeps its
        // own.
        var drag = false;
        var fromY = 0;
        var fromH = 0;
        grip.MouseDown += (_, e) =>
        {
            // Only a left-button drag starts, and only while the waterfall is docked at the
            // bottom; in any other layout the grip does nothing.
            if (e.Button != MouseButtons.Left || _wfHost.Dock != DockStyle.Bottom) return;
            drag = true;
            fromY = Cursor.Position.Y;
            fromH = _wfHost.Height;
            // Capturing the mouse keeps MouseMove and MouseUp coming to the grip even after the
            // pointer leaves it.
            grip.Capture = true;
        };
        grip.MouseMove += (_, _) =>
        {
            if (!drag) return;
            // Moving up lowers the cursor's Y, so the height grows: from 300 device pixels at Y
            // 500, a pointer at Y 450 gives 350, which is 233 design pixels at 144 DPI.
            _wfWant = ToDesign(fromH - (Cursor.Position.Y - fromY));
            ApplyWaterfallHeight();
        };
        grip.MouseUp += (_, _) =>
        {
            if (!drag) return;
            drag = false;
            grip.Capture = false;
            // Read back from the actual height, which ApplyWaterfallHeight may have clamped, so
            // what is saved matches what is shown.
            _wfWant = ToDesign(_wfHost.Height);
            _settings.Set("cw", "wf_height", _wfWant);
            _settings.Save();
        };
        grip.DoubleClick += (_, _) =>
        {
            // Back to the 234 design pixels of the default layout.
            _wfWant = WfHostHeight;
            ApplyWaterfallHeight();
            _settings.Set("cw", "wf_height", _wfWant);
            _settings.Save();
        };
    }

    // Back onto the design's scale — wf_height is design pixels, the grip
    // deals in device pixels, and the two differ at any DPI but 96.
    private int ToDesign(int device) => (int)Math.Round(device * 96f / DeviceDpi);

    // One place sizes the waterfall: it leaves _ctrlBar its full height and
    // a minimum of text behind, and otherwise gives the pane whatever the
    // user dragged it to last.
    private void ApplyWaterfallHeight()
    {
        // Nothing to do before the controls are built, or when the waterfall is not docked at the
        // bottom.
        if (_wfHost == null || _wfHost.Dock != DockStyle.Bottom || _cwView == null) return;
        int minH = LogicalToDeviceUnits(WfMinHeight);
        // The room left over once the control bar, the grip and the minimum text height are taken
        // out of the view.
        int cap  = _cwView.ClientSize.Height - _ctrlBar.Height - _wfGrip.Height
                 - LogicalToDeviceUnits(TextMinHeight);
        int want = LogicalToDeviceUnits(Math.Max(WfMinHeight, _wfWant));
        // The minimum beats the cap. At 96 DPI with a 600 px view, a 30 px bar and a 6 px grip,
        // cap is 384, so a want of 500 gives 384. In a 300 px view cap is 84 and h stays 150,
        // which leaves the text less than its minimum.
        int h    = Math.Max(minH, Math.Min(want, cap));
        if (_wfHost.Height != h) _wfHost.Height = h;
    }

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        // Set here rather than in BuildUi so LogicalToDeviceUnits scales them for the DPI the
        // window actually opened at.
        _split.SplitterWidth  = LogicalToDeviceUnits(2);
        _split.Panel1MinSize  = LogicalToDeviceUnits(60);
        _split.Panel2MinSize  = LogicalToDeviceUnits(70);
        // Saved as a percentage of the split's height, default 62 and held to 10–90; at a height
        // of 500, 62 % puts the splitter at 310, never above Panel1MinSize.
        var pct = Math.Clamp(_settings.GetInt("cw", "split_pct", 62), 10, 90);
        try { _split.SplitterDistance = Math.Max(_split.Panel1MinSize,
                                                  _split.Height * pct / 100); }
        catch (InvalidOperationException) { /* window too small to take the request */ }
        LayoutSkimmerBar();
        _view.ItemSize = new Size(LogicalToDeviceUnits(90), LogicalToDeviceUnits(21));
        // The saved height is floored at the 150 design-pixel minimum before it is applied.
        _wfWant = Math.Max(WfMinHeight, _settings.GetInt("cw", "wf_height", WfHostHeight));
        ApplyWaterfallHeight();
        // Hooked after the first sizing, so every later resize of the view reapplies the cap.
        _cwView.Resize += (_, _) => ApplyWaterfallHeight();
        // The saved tab index is clamped to the tabs that exist, so a stale value cannot select
        // past the end.
        _view.SelectedIndex = Math.Clamp(_settings.GetInt("cw", "view_tab", 0),
                                          0, _view.TabCount - 1);
        WireAnalysis();
        // Capture starts last, after the analysis panel is wired and every control has its size.
        StartCapture(false);
        _txtSend.Focus();
    }
}
