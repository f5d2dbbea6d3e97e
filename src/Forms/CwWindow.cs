/*
 * Runs the window's Bleeps group-chat mode: the panel and radio bar, switching into and out of the
 * mode, and the receive pipeline, alongside the field set the other modes share and the window's
 * disposal. Audio chunks arrive through BleepsFeed, which meters them and copies them into a
 * bounded queue. A background thread in BleepsLoop drains that queue into a BleepsReceiver and
 * calls PublishBleeps as it goes. BleepsModeChanged starts and stops that thread and shows or
 * hides the Bleeps controls. The transmitter's Finished event is moved onto the UI thread, where
 * it either sends the next queued message or drops the whole queue. OwnEcho links decoded messages
 * back to our own sent records, read under _ownLock.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using ShackAssistant.Helpers;
using ShackAssistant.Helpers.Audio;
using ShackAssistant.Helpers.Audio.Sstv;
using ShackAssistant.Helpers.Audio.Sstv.KgStv;
using ShackAssistant.Helpers.Audio.Bleeps;
using ShackAssistant.Models;

namespace ShackAssistant.Forms
{
    public sealed partial class CwWindow : Form
    {
        /// <summary>
        /// Runs the managed cleanup only when disposing is true, then always hands on to the base
        /// form so its own components are released.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _ui.Dispose();
                _wfClock.Dispose();
                _tips.Dispose();
                // The two fonts go through ?. because either may never have been created.
                _txStrikeFont?.Dispose();
                _paneFont?.Dispose();
            }
            base.Dispose(disposing);
        }

        // ---------------------------------------------------------------- Bleeps (group chat)

        private BleepsPanel _bleepsPanel;
        /// <summary>
        /// The receiver for the current session; StartBleepsRx makes a new one and StopBleepsRx
        /// nulls it, while the loop thread keeps its own reference until it ends.
        /// </summary>
        private BleepsReceiver _bleepsRx;
        private readonly SstvTransmitter _bleepsTx = new SstvTransmitter();
        /// <summary>
        /// Bounded queue of captured chunks, null while not receiving; completing it is what ends
        /// BleepsLoop.
        /// </summary>
        private BlockingCollection<float[]> _bleepsIn;
        /// <summary>
        /// Non-null means receiving has been started; StartBleepsRx returns early on it, so a
        /// second call never starts a second thread.
        /// </summary>
        private Thread _bleepsThread;
        /// <summary>
        /// Texts waiting to be sent after the current one; the Finished handler empties it when a
        /// send fails or is stopped.
        /// </summary>
        private readonly Queue<string> _bleepsOut = new Queue<string>();
        /// <summary>
        /// When set, a clean finish does not go on to the next queued text.
        /// </summary>
        private bool _bleepsStopped;
        /// <summary>What Bleeps is transmitting and at what audio frequency.</summary>
        private (string Text, double Hz) _bleepsNow;
        /// <summary>One row for every message the decoder has found.</summary>
        private readonly Dictionary<BleepsReceiver.Message, (long Id, DateTime First, string Time, bool New)> _bleepsSeen =
            new Dictionary<BleepsReceiver.Message, (long, DateTime, string, bool)>();
        private long _bleepsNextId;
        private List<(double Hz, Color Colour, string Label)> _bleepsMarks = new List<(double, Color, string)>();
        private (double Low, double High, Color Colour)[] _bleepsBands =
            System.Array.Empty<(double Low, double High, Color Colour)>();
        internal Action<short[], double> BleepsPlayOverride;
        private TabControl _logNb;
        private BleepsWaterfall _bleepsWf;
        private TabPage _tabLog;
        private readonly List<OwnSent> _bleepsOwnSent = new List<OwnSent>();
        /// <summary>
        /// Guards _bleepsOwnSent; OwnEcho walks that list only while holding it.
        /// </summary>
        private readonly object _ownLock = new object();
        /// <summary>
        /// Decoded message to own-sent id, filled by OwnEcho so each decode is matched once;
        /// cleared at every StartBleepsRx.
        /// </summary>
        private readonly Dictionary<BleepsReceiver.Message, long> _bleepsEcho =
            new Dictionary<BleepsReceiver.Message, long>();
        private FlowLayoutPanel _bleepsRadioBar;
        private Label _bleepsDial;
        private Label _bleepsRigMode;
        private readonly List<Button> _bleepsBandButtons = new List<Button>();
        /// <summary>
        /// Dial text and rig mode last drawn, joined as one key; UpdateBleepsDial skips all work
        /// while it is unchanged, and BleepsModeChanged blanks it to force a redraw.
        /// </summary>
        private string _bleepsDialShown = "";
        private int _bleepsActive;
        private List<(double Hz, string Call)> _bleepsStations = new List<(double, string)>();
        private readonly BleepsAudioMeter _bleepsLevel = new BleepsAudioMeter();
        /// <summary>
        /// Running maximum of absolute sample values, raised by BleepsFeed for every chunk, even
        /// when no receiver is running.
        /// </summary>
        private volatile float _bleepsInPeak;
        /// <summary>
        /// Count of chunks seen by BleepsFeed, raised with Interlocked.
        /// </summary>
        private int _bleepsInBlocks;
        private readonly Dictionary<string, PendingPing> _pings = new Dictionary<string, PendingPing>();
        private readonly Dictionary<string, DateTime> _pingAnswered = new Dictionary<string, DateTime>();
        private const int PingTimeoutS = 120;
        private readonly Queue<(string From, string Target, double Hz, int PingCount)> _pingIncoming = new Queue<(string, string, double, int)>();
        private bool _pingPromptOpen;
        private bool _pingNoteOpen;
        private string _pingNotePending;
        internal Action<string> BleepsPingSendOverride;
        internal Action<string> BleepsPingNoteOverride;
        private readonly ToolStripStatusLabel _pingSign = new ToolStripStatusLabel();
        private readonly List<(DateTime Utc, string Text)> _pingLog = new List<(DateTime, string)>();
        private bool _pingUnseen;
        private DateTime _pingBlinkAt;
        private Form _pingLogForm;
        private ListView _pingList;

        private readonly AppSettings _settings;
        private readonly PttController _pttCw, _pttRtty;
        internal PttController _pttSstv, _pttBleeps;
        internal Action<string, string, string, IReadOnlyList<string>> Mirror;
        private readonly Func<CwLogEntry, string> _logQso;
        private readonly Func<string, Task<QrzInfo>> _qrzLookup;
        private readonly Func<CwStationInfo> _stationInfo;
        private readonly Func<string, bool> _knownPrefix;
        private readonly Func<(string Locator, string Band)> _bandInfo;
        private CwMacroBook _book = new CwMacroBook();
        private List<CwMacro> _macros = new List<CwMacro>();
        private ComboBox _cboMacroSet;
        private Label _lblMacroSet;
        private bool _loadingSet;
        private CwColours _colours = CwColours.Defaults();
        private Panel _macroBar;
        /// <summary>
        /// Twelve macro slots: six columns by two rows.
        /// </summary>
        private const int MacroCols = 6, MacroRows = 2, MacroSlots = MacroCols * MacroRows;
        private const int MacroBtnW = 88, MacroBtnH = 20, MacroGap = 2, MacroPad = 2;
        private const int SendBtnW = 54, ClearBtnW = 46, TuneBtnW = 76;
        private const int MacroSideW = 192;
        private const int MacroSetMinW = 148, MacroSetH = 22, MacroSetLabelH = 16;
        private readonly Action<string> _addAlert;

        private SplitContainer _split;
        private TextBox _qCall, _qName, _qLocator, _qExS, _qExR, _qComment;
        private QuickLogPanel _quickLog;
        private ComboBox _qRstS, _qRstR, _qBand, _qMode;
        private TextBox _qFreq;
        private Button _qLog, _qClear;
        private Label _qInfo;
        private RichTextBox _txtDecoded;
        private int _charWidth;
        private readonly ToolTip _wordTip = new ToolTip { ShowAlways = true, UseAnimation = false, UseFading = false };
        private readonly System.Windows.Forms.Timer _wordTipWait = new System.Windows.Forms.Timer { Interval = 250 };
        private string _wordTipText = "";
        private Point _wordTipAt;
        private int _hoverIdx = -1;
        private WaterfallPanel _waterfall;
        /// <summary>The CW view: waterfall and decode text, hidden together when another
        /// mode's panel is on.</summary>
        private Panel _cwView;
        private Panel _wfHost;
        /// <summary>Controls that only the CW mode uses, hidden under the others.</summary>
        private Control[] _cwOnly;
        private TabPage _pgSkimmer;
        private Panel _skimBar;
        private CwSkimmerPanel _skimPanel;
        private CwSkimmer _skimmer;
        private CwSkimmer.BandWatch _bandWatch;
        private DateTime _skimDueAt;
        private CwAnalysisPanel _analysis;
        private TabControl _view;
        private TabPage _pgAnalysis;
        private Label _lblThreshold;
        private StatusStrip _statusBar;
        private ToolStripStatusLabel _lblStatus;

        // ---------------------------------------------------------------- signal picture

        private CheckBox _chkAfc;
        private TrackBar _tbContrast, _tbFloor;
        private ComboBox _cboPalette;
        private TrackBar _tbCurve, _tbBackground;
        private Label _lblBackground, _lblCurve;
        private CheckBox _chkHorizontal, _chkVertical;
        private bool _loadingColours;
        private Label _lblContrast, _lblFloor;
        private TrackBar _tbSkimFloor;
        private Label _lblSkimFloor;

        private readonly RttySettings _rtty = new RttySettings();
        private RttyReceiver _rttyRx;
        private KeyMode _mode;
        private bool _switchingMode;
        private ComboBox _cboMode;
        private Button _btnModeSettings;
        private CheckBox _chkReverse;
        private const int RowH = 26, CtlY = 2, CtlH = 22, LabY = 4, LabH = 18;
        private const int WfHostHeight = 234, WfMinHeight = 150, TextMinHeight = 180;
        private int _wfWant = WfHostHeight;
        private Panel _wfGrip;
        private Panel _ctrlBar;
        private Panel _qlogHost;
        private Control[] _cwBarOnly;
        private CheckBox _chkCatTune;
        private CheckBox _chkSplitTx;
        private Control _divSplit;
        private ComboBox _cboWfSpeed;
        private Control[] _cwCtrlOnly;
        private Control[] _rttyCtrlOnly;
        private Control[] _textCtrlOnly;
        private bool _syncingFloor;
        private double _afcAnchorHz;
        private int _afcHold;
        private Button _lblWpm;
        private LevelMeter _meter;
        private RichTextBox _txtSend;
        private int _txSentCount;
        private Font _txStrikeFont;
        private Button _btnTxSend;
        private Button _btnTxClear;
        private Button _btnRxClear;
        private Button _btnTune;
        private TuneTone _tune;
        private TrackBar _tbWpm;
        private Label _lblWpmSet;
        private Label _lblDrive;
        private TrackBar _tbDrive;
        private TrackBar _tbBandwidth;
        private TrackBar _tbRxLevel;
        private CheckBox _chkUnresolved, _chkAutoContrast, _chkCallFix;
        private LevelBar _barRx, _barTx;
        private float[] _wfSmooth;
        private int _wfSmoothing;
        private int _wfEveryNth = 1;
        private int _wfTick;
        private SpectrumTap _hTap;
        private int _hColsPerSec = 100;
        private readonly ColumnShaper _hShape = new ColumnShaper();
        private ColumnPacer _hPace;
        private readonly List<long> _hEnds = new List<long>();
        private readonly Stopwatch _hClock = Stopwatch.StartNew();
        /// <summary>
        /// Redraw timer at 15 ms; disposed with the window.
        /// </summary>
        private readonly System.Windows.Forms.Timer _wfClock = new System.Windows.Forms.Timer { Interval = 15 };
        private float _ceilDb = float.NaN;
        private Label _lblRxLevel;
        private Label _lblRxNote;
        private bool _loadingRx;
        private Label _lblBandwidth;
        private bool _syncingBw;
        private bool _txActive;
        private CwMacro _macroInFlight;
        private bool _txStopSent;
        private bool _syncing;
        private bool _wasSending;
        private CwKeyer _keyer;
        private RttyKeyer _rttyKeyer;
        private WaveInCapture _capture;
        private SpectrumAnalyzer _spectrum;
        private CwDecoder _decoder;
        /// <summary>
        /// The 50 ms UI timer, disposed with the window.
        /// </summary>
        private readonly System.Windows.Forms.Timer _ui = new System.Windows.Forms.Timer { Interval = 50 };
        private readonly ToolTip _tips = new ToolTip { AutoPopDelay = 12000, InitialDelay = 400, ReshowDelay = 200 };
        private string _clickedWord = "";
        private DateTime _lastDecodeAt;
        private readonly RxTextLog _rxLog = new RxTextLog(AppSettings.DefaultReceivedFolder);
        private DateTime _clipUntil;
        private const double NewLineAfterSeconds = 6;
        private int _qlogChrome;
        private const int SstvMinWidth = 1300, SstvMinHeight = 860;
        private int _baseMinWidth;
        private bool _rxSoft;
        /// <summary>
        /// Volatile because it is read outside the UI thread; 1 means unity gain.
        /// </summary>
        private volatile float _rxGain = 1f;
        /// <summary>The gain slider's unity position.</summary>
        private const int RxGainUnity = 50;
        private float _rxPeakDb = -99f, _rxLevelNow = -1f;
        private float _rxProbeDb;
        private float _rxProbeLevel;
        private DateTime _rxProbeDue;
        private bool _rxProbeSaid;
        private const double RxProbeTurn = 2;
        private System.Windows.Forms.Control _colourRow;
        private int _colourRowNeed;
        private Panel _qlHost;
        private const int QuickLogWidth = 252;
        private List<string> _callCandidates = new List<string>();
        private readonly List<ToolStripMenuItem> _callItems = new List<ToolStripMenuItem>();
        private readonly List<ToolStripMenuItem> _fieldItems = new List<ToolStripMenuItem>();
        private readonly CwWordMemory _words = new CwWordMemory();
        private Font _paneFont;
        /// <summary>Opens the main app's rig settings - settings live there, not here.</summary>
        internal Action OpenRigSettings;
        private string _cardBeforeRig;
        private readonly List<Button> _macroButtons = new List<Button>();
        private readonly Func<string, double?> _hisUtcOffset;
        private readonly List<(int pos, string tag)> _txActions = new List<(int pos, string tag)>();
        private const double AfcDeadHz = 6;
        private const string CwHeader = "CW";
        private const string RttyHeader = "RTTY";
        private const string SstvHeader = "SSTV";
        private const string BleepsHeader = "Chat";
        private readonly ContestState _contest;
        private string _qExSAuto = "";
        private Func<string, (string Name, string Grid, string Comment)?> _callHistory;
        private readonly Dictionary<TextBox, string> _histFilled = new Dictionary<TextBox, string>();
        private Func<(bool Connected, long FreqHz, string Mode)> _rigState;
        internal Func<Helpers.Transverter> RigLayer;
        private Action<long> _tuneRig;
        private Action<string> _setRigMode;
        private bool _starting = true;
        private Color _qCallNormalBack;
        private double _lastClickHz = double.NaN;
        internal const double SameSignalFloorHz = 50;

        private readonly SstvTransmitter _sstvTx = new SstvTransmitter();
        private readonly SstvDecoder _sstvRx = new SstvDecoder();
        private readonly KgStvDecoder _kgRx = new KgStvDecoder();
        private bool _kgWasHearing;
        private SstvPanel _sstvPanel;
        private string _sstvWhat;
        private SstvMode _sstvTxMode;
        private double[] _kgTxStarts;
        private double _kgTxSeconds;
        private double _sstvTxLead;
        private List<float> _cwIdBuf;
        /// <summary>Written by the decoding task, which has no window - read by the timer,
        /// which does.</summary>
        private volatile string _cwIdPicture;
        private int _idStep;
        private volatile bool _idBusy;
        /// <summary>
        /// Sized as three seconds at 48000 samples per second, 144000 floats; _recentPos gives the
        /// write position.
        /// </summary>
        private readonly float[] _recent = new float[48000 * 3];
        private int _recentPos;
        private List<float> _midBuf;
        private volatile bool _midReading;
        private string _idCall;
        private string _kgLastPath;
        private string _kgWavPath;
        private Bitmap _kgTxPicture;
        private string _kgTxMode;
        private DateTime _kgTxAt;
        private int[] _bsrAsked;
        private BsrPopup _bsrPopup;
        private int[] _kgMissing;
        private string _kgMissingMode;
        internal Action<short[], string, SstvMode> SstvTextPlayOverride;
        private WavFile.Writer _sstvRec;
        private readonly object _recLock = new object();
        /// <summary>
        /// 600 seconds, ten minutes.
        /// </summary>
        private const double RecMaxSeconds = 600;
        private CancellationTokenSource _wavCts;
        private volatile bool _wavBusy;
        private SstvDecoder _sstvLastDec;
        private readonly object _decLock = new object();
        /// <summary>
        /// Win32 scroll message; sent with SB_BOTTOM it scrolls a control to its end.
        /// </summary>
        private const int WM_VSCROLL = 0x115;
        private const int SB_BOTTOM = 7;
        /// <summary>
        /// Edit-control messages: one reads the first visible line, the other scrolls by a number
        /// of lines.
        /// </summary>
        private const int EM_GETFIRSTVISIBLELINE = 0xCE;
        private const int EM_LINESCROLL = 0xB6;
        private float[] _profDb = new float[32];
        private int[] _profAt = new int[32];
        private float[] _chunkBuf = new float[256];
        private float _lastSnrDb = -99f;
        private const int CaptureWarmupMs = 500;
        private DateTime _captureWarmUntil;
        private const int DriveSteps = 450;
        private double _txToneHz = double.NaN;
        private readonly CwHeard _heard = new CwHeard();
        private CwLanes _lanes;
        private CwRxExtraPanel _rxExtra;
        private Button _rxExtraToggle;
        private Splitter _rxExtraSplitter;
        private bool _rxExtraOpen;
        private DateTime _rxExtraTickAt;
        private DateTime _skimHeardAt;
        private int _rxExtraSplitWanted;

        /// <summary>
        /// Raw user32 SendMessage with pointer-sized arguments, used with the message constants
        /// above.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "SendMessage", CharSet = CharSet.Auto)]
        private static extern nint SendMessage(nint hWnd, int msg, nint wParam, nint lParam);

        /// <summary>
        /// Worked out afresh on every read, so it follows the current mode with no separate flag to
        /// keep in step.
        /// </summary>
        private bool _bleepsMode =>
            Info.Family == ModeFamily.Bleeps;

        /// <summary>Whether Bleeps keeps receiving while it sends (the full duplex setting).</summary>
        internal bool BleepsDuplex => _bleepsMode &&
            _settings.GetBool("bleeps", "full_duplex", false);

        /// <summary>The id of our own sent message that a decode is the echo of, or null.
        /// Matched on the call the decoder put in it, the tone, and the time it was sent;
        /// the link is kept, so it is matched once.</summary>
        private long? OwnEcho(ShackAssistant.Helpers.Audio.Bleeps.BleepsReceiver.Message m,
                              DateTime firstSeen)
        {
            // A cached link returns at once, before the call is checked, so a decode once matched
            // stays matched.
            if (_bleepsEcho.TryGetValue(m, out var known)) return known;
            // No receiver means no own call, and so no match.
            var own = _bleepsRx?.OwnCall;
            // The call must be present and equal to ours, ignoring case; anything else is not an
            // echo.
            if (m.Call == null || own == null ||
                !string.Equals(m.Call, own, StringComparison.OrdinalIgnoreCase)) return null;
            // Walks from the newest send backwards, so when several sends fit, the latest one
            // wins.
            lock (_ownLock)
                for (var i = _bleepsOwnSent.Count - 1; i >= 0; i--)
                {
                    var o = _bleepsOwnSent[i];
                    // The decoder's frequency and ours both name the centre of the tone, but
                    // are measured differently, so they can differ somewhat.
                    if (Math.Abs(o.Hz - m.CenterHz) > 60) continue;
                    // The time window runs from 3 s before the send started to 15 s after its
                    // length; for a send at time t lasting 10 s, first-seen times from t-3 to t+25
                    // match.
                    if (firstSeen < o.Utc.AddSeconds(-3)) continue;
                    if (firstSeen > o.Utc.AddSeconds(o.Seconds + 15)) continue;
                    // Recorded so later calls for the same message return from the cache, before
                    // any of these checks.
                    _bleepsEcho[m] = o.Id;
                    return o.Id;
                }
            return null;
        }

        // ------------------------------------------------------------------ the panel

        private void BuildBleepsPanel(Control host)
        {
            // Created hidden; BleepsModeChanged shows it.
            _bleepsPanel = new BleepsPanel(_settings) { Dock = DockStyle.Fill, Visible = false };
            _bleepsPanel.SendRequested = SendBleeps;
            _bleepsPanel.StopRequested = StopBleeps;
            _bleepsPanel.RemoveQueued = RemoveQueuedBleeps;
            _bleepsPanel.PingRequested = SendBleepsPing;
            // Searches 400 to 2500 Hz at the panel's speed; with no receiver running, the lambda
            // gives null.
            _bleepsPanel.FreeSpotSource = () => _bleepsRx?.FreeSpot(400, 2500, _bleepsPanel.Speed);
            _bleepsPanel.TxHzChanged = _ => UpdateBleepsMarkers();
            // Pushes the thread count to a running receiver at once; 0 is the default when the
            // setting is absent.
            _bleepsPanel.OptionsChanged = () =>
            {
                if (_bleepsRx != null)
                    _bleepsRx.Threads = _settings.GetInt("bleeps", "threads", 0);
            };
            // Finished may be raised off the UI thread, so the work is posted with BeginInvoke;
            // the guard stops the post when there is no window handle.
            _bleepsTx.Finished += why =>
            {
                if (IsDisposed || !IsHandleCreated) return;
                BeginInvoke(new Action(() =>
                {
                    _bleepsPanel?.SetSending(false);
                    UpdateTxButtons();
                    // A null reason means a clean send and "stopped" a user stop; any other text
                    // is shown as the failure, e.g. "Sending failed: " followed by the reason.
                    var msg = why == null ? "Sent" : why == "stopped" ? "Stopped" : "Sending failed: " + why;
                    _bleepsPanel?.SetStatus(msg);
                    SetStatus("Bleeps: " + msg);
                    // Only a clean, unstopped finish moves on to the next text; a stop or a
                    // failure drops everything still queued and clears the panel's list, so the
                    // rest is not sent.
                    if (why == null && !_bleepsStopped)
                        NextBleeps();
                    else
                    {
                        _bleepsOut.Clear();
                        _bleepsPanel?.SetQueued(Array.Empty<string>());
                    }
                }));
            };
            host.Controls.Add(_bleepsPanel);
            host.Controls.Add(BuildBleepsRadioBar());
            // The ping sign and level meter live on the shared status bar; BleepsModeChanged sets
            // whether they show.
            _statusBar.Items.Add(_pingSign);
            _statusBar.Items.Add(_bleepsLevel);
            // The width is worked out from the meter's font, with both sizes scaled to the
            // screen's DPI.
            _bleepsLevel.Width = BleepsAudioMeter.PreferredWidth(
                _bleepsLevel.Font, LogicalToDeviceUnits(120), LogicalToDeviceUnits(12));
            // Clicking the ping sign opens the ping log.
            _pingSign.Click += (_, _) => ShowPingLog();
        }

        // ------------------------------------------------------------------ the radio bar

        /// <summary>A fixed row - dial, band buttons, and the mode - that shows and sets the
        /// radio.</summary>
        private Control BuildBleepsRadioBar()
        {
            // Hidden until Bleeps is the mode; with AutoSize and WrapContents the band buttons
            // move onto more rows when the window is narrow.
            var bar = new FlowLayoutPanel
            {
                Dock = DockStyle.Top, AutoSize = true, WrapContents = true,
                Padding = new Padding(0, 2, 0, 4), Visible = false
            };
            _bleepsDial = new Label
            {
                AutoSize = false, Size = new Size(190, 32), TextAlign = ContentAlignment.MiddleCenter,
                Margin = new Padding(0, 0, 4, 0),
                Font = new Font("Consolas", 16, FontStyle.Bold),
                BackColor = Color.Black, ForeColor = Color.FromArgb(0x50, 0xff, 0x50),
                BorderStyle = BorderStyle.FixedSingle, Text = "no radio"
            };
            _tips.SetToolTip(_bleepsDial, "The dial frequency of the radio, as WSJT-X shows it. Connect the radio in the main window.");
            _bleepsRigMode = new Label
            {
                AutoSize = true, Font = new Font("Arial", 9, FontStyle.Bold),
                Margin = new Padding(2, 9, 10, 0)
            };
            bar.Controls.Add(_bleepsDial);
            bar.Controls.Add(_bleepsRigMode);
            // One button for each known entry; the entry is kept in Tag so UpdateBleepsDial can
            // tell which band each button stands for.
            foreach (var f in BleepsFrequencies.All)
            {
                var b = new Button
                {
                    Text = f.Band, Tag = f, AutoSize = false, Size = new Size(50, 26),
                    Margin = new Padding(2, 3, 0, 0), FlatStyle = FlatStyle.Flat, UseVisualStyleBackColor = false,
                    BackColor = SystemColors.Control
                };
                b.FlatAppearance.BorderColor = Color.Silver;
                // foreach gives each pass its own f, so each button tunes its own entry.
                b.Click += (_, _) => TuneBleeps(f);
                _tips.SetToolTip(b, $"{f.MHz.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture)} MHz - {f.Note}. The radio goes there, in the data mode (PKTUSB).");
                _bleepsBandButtons.Add(b);
                bar.Controls.Add(b);
            }
            _bleepsRadioBar = bar;
            return bar;
        }

        private void TuneBleeps(BleepsFrequencies.Entry f)
        {
            // Tuning is refused while transmitting, and without a connected radio; nothing is sent
            // to the rig in either case.
            if (TransmitBusy()) { SetStatus("Not while sending."); return; }
            var st = _rigState?.Invoke();
            if (st == null || !st.Value.Connected) { SetStatus("No radio connected - connect it in the main window."); return; }
            // MHz to whole hertz, e.g. 14.080 MHz becomes 14080000.
            _tuneRig?.Invoke((long)Math.Round(f.MHz * 1e6));
            // The rig mode is chosen by SpotMode.ForRig for a DATA spot at this frequency, using
            // the window's settings.
            var mode = Helpers.SpotMode.ForRig("DATA", f.MHz, _settings.SpotDataAsPkt, false, false, _settings.RttyAfskUsb, false);
            // The frequency is always set, but the mode only when this setting is on, which it is
            // by default.
            if (_settings.GetBool("bleeps", "mode_sets_rig", true))
                _setRigMode?.Invoke(mode);
            SetStatus($"Radio to {f.MHz.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture)} MHz {mode} ({f.Band}, Bleeps)");
        }

        private void UpdateBleepsDial()
        {
            // Does nothing before the bar is built or outside Bleeps.
            if (_bleepsDial == null || !_bleepsMode) return;
            var st = _rigState?.Invoke();
            // A connected radio reporting 0 Hz counts as no radio.
            var on = st is { Connected: true, FreqHz: > 0 };
            var text = on ? BleepsFrequencies.FormatDial(st.Value.FreqHz) : "no radio";
            // Text and mode are combined, so a change in either one redraws.
            var key = text + "|" + (on ? st.Value.Mode : "");
            if (key == _bleepsDialShown) return;
            _bleepsDialShown = key;
            _bleepsDial.Text = text;
            _bleepsRigMode.Text = on ? st.Value.Mode : "";
            // An empty band when there is no radio; otherwise BandOf picks the band, and buttons
            // for that band turn amber and bold.
            var band = on ? BleepsFrequencies.BandOf(st.Value.FreqHz) : "";
            foreach (var b in _bleepsBandButtons)
            {
                var e = (BleepsFrequencies.Entry)b.Tag;
                var here = e.Band == band;
                b.BackColor = here ? Color.FromArgb(255, 200, 60) : SystemColors.Control;
                b.Font = new Font(b.Font, here ? FontStyle.Bold : FontStyle.Regular);
            }
        }

        // ------------------------------------------------------------------ showing it

        /// <summary>The Bleeps panel and radio bar show only in the Bleeps mode; the level
        /// indicator is a status-bar item, shown and hidden with them.</summary>
        private void BleepsModeChanged()
        {
            var on = _bleepsMode;
            if (_bleepsPanel != null) _bleepsPanel.Visible = on;
            // Blanking the shown key makes the next UpdateBleepsDial redraw, even if the radio has
            // not changed.
            if (_bleepsRadioBar != null) { _bleepsRadioBar.Visible = on; _bleepsDialShown = ""; }
            // The log tab is taken away while Bleeps is on, and comes back when the mode goes.
            if (_logNb != null && _tabLog != null)
            {
                if (on && _logNb.TabPages.Contains(_tabLog)) _logNb.TabPages.Remove(_tabLog);
                else if (!on && !_logNb.TabPages.Contains(_tabLog))
                {
                    // The log tab goes back in first place and is selected.
                    _logNb.TabPages.Insert(0, _tabLog);
                    _logNb.SelectedTab = _tabLog;
                }
            }
            // Entering the mode starts receiving; leaving stops both receiving and any send in
            // progress.
            if (on) StartBleepsRx(); else { StopBleepsRx(); StopBleeps(); }
            // The Bleeps waterfall is active only in Bleeps; switching back off puts the
            // waterfall settings back.
            var wantWf = on;
            // Only acts on a real change, so ApplyWaterfallSettings runs once, when the Bleeps
            // waterfall goes off.
            if (wantWf != (_bleepsWf?.Active ?? false))
            {
                _bleepsWf?.SetActive(wantWf);
                if (!wantWf) ApplyWaterfallSettings();
            }
            // The colour changer is the waterfall's, not Bleeps' - hidden here, and back
            // with the rest.
            if (_colourRow != null) _colourRow.Visible = !on;
            UpdateBleepsMarkers();
            // The ping sign shows only in Bleeps, and only once the ping log has entries.
            _pingSign.Visible = on && _pingLog.Count > 0;
            _bleepsLevel.Visible = on;
            KeepQuickLogWhole();
        }

        // ------------------------------------------------------------------ receiving

        /// <summary>Started when Bleeps is the mode, stopped when leaving it.</summary>
        private void StartBleepsRx()
        {
            if (_bleepsThread != null) return;
            // The thread count comes from settings, 0 when absent.
            var rx = _bleepsRx = new BleepsReceiver(60) { Threads = _settings.GetInt("bleeps", "threads", 0) };
            // Our own call, cleaned, for OwnEcho to compare decodes with.
            rx.OwnCall = BleepsCode.CleanCall(MacroContext().MyCall, out _);
            // A new session baseline.
            _bleepsSeen.Clear();
            _bleepsEcho.Clear();
            // Holds at most 2000 chunks; when it is full, BleepsFeed's TryAdd fails at once
            // instead of blocking the audio.
            var q = _bleepsIn = new BlockingCollection<float[]>(2000);
            // The thread is handed the queue and receiver as locals, so StopBleepsRx nulling the
            // fields cannot pull them from under a chunk in progress.
            var rxr = _bleepsRx;
            // A background thread does not keep the process alive, and below-normal priority keeps
            // decoding behind the UI.
            _bleepsThread = new Thread(() => BleepsLoop(q, rxr)) { IsBackground = true, Name = "Bleeps RX", Priority = ThreadPriority.BelowNormal };
            _bleepsThread.Start();
        }

        /// <summary>Stopped from the main thread (user switches away) - BleepsLoop
        /// exits on its own when its queue is empty after this.</summary>
        private void StopBleepsRx()
        {
            // The field is nulled before the queue is completed, so BleepsFeed sees either null or
            // a completed queue. The thread is not joined: it finishes the queued chunks and then
            // ends, and a quick restart can run beside it.
            var q = _bleepsIn; _bleepsIn = null; q?.CompleteAdding();
            _bleepsThread = null;
            _bleepsRx = null;
        }

        private void BleepsFeed(float[] s)
        {
            // Peak absolute sample of this chunk; an empty chunk gives 0.
            var peak = 0f;
            foreach (var v in s) { var a = Math.Abs(v); if (a > peak) peak = a; }
            _bleepsInPeak = Math.Max(_bleepsInPeak, peak);
            Interlocked.Increment(ref _bleepsInBlocks);
            var q = _bleepsIn;
            // Metering above runs even with no receiver; only the queueing stops here.
            if (q == null || q.IsAddingCompleted) return;
            // copy: the source callback's buffer is reused right after it returns.
            // Stopping can complete the queue between the check above and the add; the chunk is
            // then ignored like any other that arrives after stopping.
            try
            {
                // TryAdd with no timeout returns false at once when 2000 chunks are waiting; that
                // chunk is lost and a warning is logged.
                if (!q.TryAdd((float[])s.Clone()))
                    AppLogger.App.Warn("Bleeps: receiver behind, audio dropped");
            }
            catch (InvalidOperationException) { }
        }

        private void BleepsLoop(BlockingCollection<float[]> q, BleepsReceiver rx)
        {
            // Starting from now means the first publish comes after 250 ms, or as soon as the
            // queue runs dry.
            var lastPublish = DateTime.UtcNow;
            try
            {
                // Blocks while the queue is empty, and ends once CompleteAdding has been called
                // and every queued chunk has been taken.
                foreach (var chunk in q.GetConsumingEnumerable())
                {
                    rx.Feed(chunk);
                    // Publish at least 4x a second while audio keeps arriving, and always once
                    // the queue has run dry - so the trailing edge of a message appears within
                    // a publish of the audio actually ending, not a tick later.
                    if ((DateTime.UtcNow - lastPublish).TotalMilliseconds >= 250 || q.Count == 0)
                    {
                        lastPublish = DateTime.UtcNow;
                        PublishBleeps(rx);
                    }
                }
            }
            catch (Exception ex)
            {
                AppLogger.App.Exception("Bleeps receiver", ex);
            }
        }
    }
}
