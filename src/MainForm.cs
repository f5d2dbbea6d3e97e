/*
 * Holds the main window's state across its partial class: a contest state created on first use,
 * the open logbook, and fields for the rig, the network, the scope, the memory channels and the
 * entry layout. Assigning the logbook goes through a setter that releases a departing network
 * logbook in the background and then refreshes the network watch. Several UI timers, peer and
 * cluster helpers, and flag fields sit beside the designer's controls. Native user32 calls are
 * declared at the end for redraw control and for reading a trackbar's thumb rectangle.
 */
using System;
using System.Drawing;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using FlashCap;
using ShackAssistant.Forms;
using ShackAssistant.Helpers;
using ShackAssistant.Helpers.Audio;
using ShackAssistant.Helpers.IcomLan;
using ShackAssistant.Helpers.Net;
using ShackAssistant.Models;

namespace ShackAssistant;

public partial class MainForm : Form
{
    /// <summary>
    /// Stays null until Contest is first read, so no contest state is built unless something asks
    /// for it.
    /// </summary>
    private ContestState? _contestState;
    /// <summary>
    /// Backing field for _logStore; writing it directly skips both the Leave call and
    /// UpdateNetworkWatch, so assign through the property.
    /// </summary>
    private ILogStore? _logStoreField;
    /// <summary>
    /// The ??= operator calls NewContestState only while the field is null and stores the result,
    /// so every later read returns the same instance until the field is set back to null.
    /// </summary>
    internal ContestState Contest => _contestState ??= NewContestState();

    // Whichever logbook is open — a local file, or a network logbook served
    // by a peer. Setting it (re)decides whether to watch the network for
    // dropouts, so every Open/Create/Detach path updates networking at once.
    private ILogStore? _logStore {
        get => _logStoreField;
        set {
            // The outgoing store is captured before the field is overwritten; the as cast yields
            // null for any store that is not a NetworkLogStore, so only network logbooks are left.
            var leaving = _logStoreField as NetworkLogStore;
            if (leaving != null)
                _ = Task.Run(() => leaving.Leave()); // hang up politely

            _logStoreField = value;
            // Runs after the assignment so it sees the new store, and runs even when the new value
            // is null.
            UpdateNetworkWatch();
        }
    }
    // The open logbook's path.
    private string? _logbookPath => _logStore?.Path;
    private DxccHelper _dxcc;
    private HamlibClient _hamlib;
    private RigctldServer _rigctldServer;
    private UdpRadioStatus _udpRadioStatus;
    private UdpAdifListener _udpAdif;
    private WsjtxListener _wsjtx;
    private WsjtxFollower _wsjtxFollower;
    /// <summary>
    /// Written with its full name because System.Threading and System.Windows.Forms are both
    /// imported and each declares Timer; this timer raises Tick on the UI thread, so handlers may
    /// touch controls.
    /// </summary>
    private System.Windows.Forms.Timer _wsjtxTimer;
    private bool _qrzErrorShown, _clErrorShown, _qoErrorShown, _qo100DxBlocked;
    private bool _eqslBlocked, _eqslErrorShown;
    private bool _hrdLogBlocked, _hrdLogErrorShown;
    private bool _hrdOnAirBusy, _hrdOnAirBlocked;
    private bool _trackFreq;
    // Last frequency heard (MHz).
    private double _lastFreqMhz;
    private double _wipeBaseFreqMhz;
    /// <summary>
    /// A const initializer must be a compile-time constant, so AppVersion.Current is itself a const
    /// and its value is built into any assembly that reads VERSION.
    /// </summary>
    internal const string VERSION = AppVersion.Current;

    /// <summary>
    /// Declared readonly, so only a constructor or field initializer can assign it; null means
    /// there are no saved bounds.
    /// </summary>
    private readonly (Rectangle, int)? _savedMainBounds;
    private bool _sizeAfterRestore;
    private bool _saidTemplateOff;
    private ScoreForm _scoreWindow;
    /// <summary>
    /// A jagged array, so each entry row holds its own array of controls and rows may differ in
    /// length.
    /// </summary>
    private Control[][] _entryRows;
    private Control[] _myStationOwn;
    private Control[] _operatorPair;
    private Control[] _operating;
    private int _entryRowStep;
    private int _entryOrigHeight;
    private int _tabInfoOrigTop;
    private int _workedRowOrigTop;
    private int _clientOrigWidth;
    private int _rigOrigWidth;
    private int _entryOrigTop;
    private int _dateBlockH;
    private Label _lblOperating;
    private Button _btnScore;
    private WavPlayer _wav;
    private System.Windows.Forms.Timer _wavStop;
    private EntryMacros _entryMacros;
    private Panel _macroBar;
    private GroupBox _macroFrame;
    private Panel _grpDxcc;
    private int _contestExtraW;
    private const int ContestBoxMin = 46;
    private TextBox _sectionBox;
    private Font _dxccRowFont;
    private Size? _dxccOrigFlag;
    private bool _dxccRow;
    private LanRemoteAudio _lanRemote;
    private bool _micPtt;
    private int _micGen;
    internal const string LanAudioSection = "lan_audio";
    private byte[] _voiceFrame;
    private bool _updateBusy;
    /// <summary>
    /// Static, so the task belongs to the type rather than to one window and can still be read
    /// after the form is gone.
    /// </summary>
    internal static Task RigShutdown;
    private StatusLogForm _statusLogWindow;
    private Color? _opBackColor;
    private Color? _opForeColor;
    private bool _updatingBand;
    private bool _clubLogBlocked;
    private KeyBindings _keyBindings;
    private Color? _callNormalBack;
    private Color? _callNormalFore;
    private Label _lblDupe;
    /// <summary>
    /// The two newlines put a blank line between the sentences when the text is shown.
    /// </summary>
    internal const string NoLogbookText = "No logbook is open, so this QSO was NOT logged.\n\nOpen or create a logbook first (File menu).";
    internal const string KindRegular = "nl_regular";
    internal const string KindContest = "nl_contest";
    internal const string KindOk = "nl_ok";
    /// <summary>
    /// Another UI-thread timer; its interval constant below is in milliseconds, the unit WinForms
    /// Timer.Interval uses.
    /// </summary>
    private System.Windows.Forms.Timer _netWatch;
    private bool _netBusy;
    private const int NetWatchMs = 1000;
    private bool _netWatchQuiet;
    private int _netBeat;
    /// <summary>
    /// A count, not a time; with NetWatchMs at 1000, five watch periods span 5000 ms.
    /// </summary>
    private const int HeartbeatEvery = 5;
    private PeerLink _peers;
    private System.Windows.Forms.Timer _peerTick;
    private DateTime _netUpAt;
    private bool _heardSomeone;
    private bool _saidDeaf;
    /// <summary>
    /// Both this and MasterSettleSeconds are plain seconds, so they must be converted before they
    /// are compared with millisecond values such as NetWatchMs or PeerTickMs.
    /// </summary>
    private const int DeafSeconds = 30;
    private const int MasterSettleSeconds = 15;
    private const int PeerTickMs = 2000;
    private System.Windows.Forms.Timer _cosTick;
    private bool _cosBusy;
    private long _shouted;
    /// <summary>
    /// These short message tags must stay distinct from each other; "cm" is a prefix of "cmq", so
    /// they have to be matched as whole strings and not with StartsWith.
    /// </summary>
    private const string ShoutChange = "chg";
    private ClusterMaster _cluster;
    private const string ShoutMaster = "cm";
    private const string ShoutWhoMaster = "cmq";
    private const string ClusterMasterSection = "cluster_master";
    private const string ShoutSpot = "spot";
    private DateTime _lastMasterSpotUtc;
    private PeerSync _sync;
    private bool _askBusy;
    private Shared _shared;
    private bool _joining;
    private bool _resyncBusy;
    private NetworkStationsForm _netStationsWindow;
    private NetworkServer _sessionServer;
    private bool _sessionServerRead;
    private int _wsjtxPort;
    private bool _trvOffSaid;
    private bool _layingOutEntry;
    private bool _qoRowShown;
    private bool _qoParkPending;
    private Label _lblDownlinkCap;
    private Label _lblDownlink;
    private bool _satOn;
    private long _satRxHz;
    private bool _satFilled;
    private bool _qoSatFilled;
    private bool _qoInTransponder;
    private QrzLookupForm _qrzWindow;
    private LogbookForm _logbookWindow;
    private DxClusterForm _dxClusterWindow;
    private PttController _pttDvk;
    private PttController _pttCw;
    private PttController _pttRtty;
    private PttController _pttSstv;
    private PttController _pttBleeps;
    private CwWindow _cwWindow;
    private bool _keyModePending;
    private DecodeAlertForm _decodeAlert;
    private MemoryManagerForm _memoryManager;
    private (string, string, string) _settingsWere;
    private bool _loadingRigPreset;

    /// <summary>
    /// The designer's component container, declared here next to the control fields.
    /// </summary>
    private System.ComponentModel.IContainer components;
    private MenuStrip menuStrip;
    private ToolStripMenuItem mnuFile;
    private ToolStripMenuItem mnuDxCluster;
    private ToolStripMenuItem mnuLogbook;
    private ToolStripMenuItem mnuCwMaster;
    private ToolStripMenuItem mnuTools;
    private ToolStripMenuItem mnuDecodeAlert;
    private ToolStripMenuItem mnuVoiceRecorder;
    private ToolStripMenuItem mnuMemories;
    private ToolStripMenuItem mnuHelp;
    private ToolStripMenuItem mnuUpdates;
    private ToolStripMenuItem mnuScopeDemo;
    private ToolStripMenuItem mnuNetStations;
    private ToolStripMenuItem mnuNew;
    private ToolStripMenuItem mnuLoad;
    private ToolStripMenuItem mnuNetwork;
    private ToolStripMenuItem mnuSaveAs;
    private ToolStripMenuItem mnuOpenLogbookLocation;
    private ToolStripMenuItem mnuOpenBackup;
    private ToolStripMenuItem mnuStationSetup;
    private ToolStripMenuItem mnuContest;
    private ToolStripMenuItem mnuSettings;
    private ToolStripMenuItem mnuExit;
    private ToolStripMenuItem mnuOpenUserFiles;
    private ToolStripMenuItem mnuOpenLogs;
    private ToolStripMenuItem mnuAbout;
    private ToolStripMenuItem mnuSetupWizard;
    private GroupBox pnlMyStation;
    private Label lblMyCallsign;
    private Label lblMyOperator;
    private Label lblMyLocator;
    private Label lblMyLocation;
    private Label txtMyCallsign;
    private Button btnMyOperator;
    private Button btnMyLocator;
    private Button btnMyLocation;
    private GroupBox grpRigControl;
    private Button btnRigConnect;
    private CheckBox chkRigAutoConnect;
    private Label lblRigPreset;
    private ComboBox cboRigPreset;
    private GroupBox grpDateTime;
    private Label lblDate;
    private Label lblTime;
    private DateTimePicker dtpDate;
    private TextBox txtTime;
    private CheckBox chkTrackTime;
    private GroupBox grpQsoEntry;
    private TabControl tabEntry;
    private TabPage pgEntryQso;
    private TabPage pgEntryStation;
    private TabPage pgEntrySat;
    private TabPage pgEntryQsl;
    private Label lblQslSent;
    private Label lblQslSentVia;
    private Label lblQslRcvd;
    private Label lblQslRcvdVia;
    private Label lblQslHint;
    private ComboBox cmbQslSent;
    private ComboBox cmbQslSentVia;
    private ComboBox cmbQslRcvd;
    private ComboBox cmbQslRcvdVia;
    private CheckBox chkRetainSat;
    private CheckBox chkRetainQsl;
    private Label lblStCountry;
    private Label lblStCountryVal;
    private Label lblState;
    private Label lblCqZone;
    private Label lblItuZone;
    private Label lblArrlSect;
    private Label lblStHint;
    private TextBox txtState;
    private TextBox txtCqZone;
    private TextBox txtItuZone;
    private TextBox txtArrlSect;
    private ComboBox cmbCountry;
    private Label lblFreqRx;
    private Label lblBandRx;
    private TextBox txtFreqRx;
    private ComboBox cmbBandRx;
    private Label lblCallsign;
    private Label lblContest;
    private Label lblSent;
    private Label lblSentEx;
    private Label lblReceived;
    private Label lblRcvEx;
    private Label lblLocator;
    private Label lblMode;
    private Label lblSubmode;
    private Label lblBand;
    private Label lblFreq;
    private Label lblName;
    private Label lblQslVia;
    private Label lblComment;
    private Label lblSatellite;
    private Label lblPropagation;
    private TextBox txtCallsign;
    private TextBox txtSent;
    private TextBox txtReceived;
    private TextBox txtSentEx;
    private TextBox txtRcvEx;
    private TextBox txtLocator;
    private TextBox txtFrequency;
    private TextBox txtName;
    private TextBox txtQslVia;
    private TextBox txtComment;
    private Label lblPota;
    private Label lblWwff;
    private Label lblSota;
    private Label lblIota;
    private Label lblRefsHint;
    private TextBox txtPota;
    private TextBox txtWwff;
    private TextBox txtSota;
    private TextBox txtIota;
    private TabPage pgEntryRefs;
    private Button btnMyRefs;
    private Label lblTrvMark;
    private Button btnRstSent;
    private Button btnRstRcv;
    private Button btnSatEdit;
    private Button btnCallLookup;
    private Label lblContestName;
    private CheckBox chkTrackFreq;
    private ComboBox cmbMode;
    private ComboBox cmbSubmode;
    private ComboBox cmbBand;
    private ComboBox cmbSatellite;
    private ComboBox cmbPropagation;
    private TabControl tabInfo;
    private TabPage tabDxcc;
    private Label lblCountryContinent;
    private Label lblZones;
    private Label lblDistance;
    private Label lblHeading;
    private GroupBox grpZones;
    private GroupBox grpDistance;
    private GroupBox grpHeading;
    private PictureBox picFlag;
    private GroupBox grpWorkedBefore;
    private Panel pnlWorkedRow;
    /// <summary>
    /// A delegate field, not a method; invoking it while it is still null throws
    /// NullReferenceException.
    /// </summary>
    private Action PlaceWorkedKeys;
    private DataGridView dgvWorkedBefore;
    private LinkLabel lnkWorkedBeforeTitle;
    private Panel pnlOuter;
    private Button btnLog;
    private Button btnWipe;
    private StatusStrip statusStrip;
    private ToolStripStatusLabel lblStatusLeft;
    private ToolStripStatusLabel _lblQrzStatus;
    private ToolStripStatusLabel _lblClStatus;
    private ToolStripStatusLabel _lblQoStatus;
    private ToolStripStatusLabel _lblEqslStatus;
    private ToolStripStatusLabel _lblHrdStatus;

    private bool _entryWidthSaid;
    private bool _qoModeSeen;
    private bool _retainSatByQo;
    private AutoText _autoCq;
    private AutoText _autoItu;
    private AutoText _autoState;
    private bool _countryManual;
    private bool _countrySetting;
    /// <summary>
    /// The Win32 WM_SETREDRAW message (0x000B): sending it with wParam 0 stops a window from
    /// repainting, and wParam 1 lets it repaint again.
    /// </summary>
    private const int WM_SETREDRAW = 11;
    const uint RDW_INVALIDATE = 0x0001, RDW_ERASE = 0x0004;   // RedrawWindow flags
    /// <summary>
    /// The flags combine with bitwise OR; for example INVALIDATE | ERASE | ALLCHILDREN | UPDATENOW
    /// | FRAME gives 0x1 + 0x4 + 0x80 + 0x100 + 0x400 = 0x585.
    /// </summary>
    const uint RDW_ALLCHILDREN = 0x0080, RDW_UPDATENOW = 0x0100, RDW_FRAME = 0x0400;
    private int _frozen;
    private bool _snapDeferred;
    private bool _redrawOff;
    private Color? _myBtnBack;
    /// <summary>
    /// Internal, so other code in the assembly can assign it; calling it while null throws.
    /// </summary>
    internal Func<string, bool> AskStillThere;
    private RefPopup _refPopup;

    private Panel _scopeBlock;
    private Button _btnScope;
    private Button _btnSpan;
    private Button _btnStep;
    private ContextMenuStrip _stepMenu;
    private long _wheelTarget;
    private bool _wheelBusy;
    private const int WheelCarryMs = 1500;
    private ContextMenuStrip _spanMenu;
    private Label _lblScopeRange;
    private ScopePanel _scope;
    private bool _scopeOpen, _scopeShown;
    Action<ScopeSweep> _onSweep;
    Action<bool> _onScopeAvail;
    private Button _btnVfo;

    // Memory channels.
    private Button _btnMem, _btnMemDown, _btnMemUp;
    private Label _lblMemCh;
    /// <summary>
    /// A nullable bool has three states, so null stays distinct from both true and false.
    /// </summary>
    bool? _inMemory;
    private Action<bool,int,string> _onMemory;
    private Action<int> _onBank;
    Button _btnRx;
    ContextMenuStrip _rxMenu;
    TrackBar _tbRfGain, _tbSquelch;
    Label _lblRfGain, _lblSquelch;
    ToolStripMenuItem _mnuAtt, _mnuPreamp;
    RxCaps _rxCapsShown;
    bool _rxFilling;
    Action<RxLevel,int> _onLevel;
    /// <summary>
    /// Pixel sizes; placed one after another, a header, a body and a gap take 24 + 170 + 4 = 198
    /// pixels.
    /// </summary>
    const int ScopeHeaderH = 24, ScopeBodyH = 170, ScopeGap = 4;

    // The Scope, when undocked, lives in its own window.
    private ScopeWindow _scopeWindow;
    bool _scopeUndocked;
    Button _btnDock;
    TrackBar _tbRfGainX, _tbSquelchX;
    Label _lblRfGainX, _lblSquelchX;

    private Button _btnScopePtt;
    private Button _btnToneFreq, _btnTsqlFreq;
    private TextBox _txtRigFreq;
    private Label _lblVfoMine, _lblVfoOther, _lblRxInd, _lblTxInd;
    private Button _btnBank;
    long _poTxUntil;
    private TextBox _txtOther;
    private Button _btnRxAnt, _btnAgc, _btnPreamp, _btnAtt, _btnData, _btnScopeOn, _btnScopeFixed, _btnVbw;
    NumericUpDown _nudRef, _nudRit;
    Button _btnRoof;
    TrackBar _tbWidth, _tbPbtIn, _tbPbtOut;
    Label _lblWidth, _lblPbtIn, _lblPbtOut;
    Button _btnShape;
    ContextMenuStrip _preampMenu, _attMenu;
    TxBarsOverlay _txBars;
    EventHandler _txBarsRepaint;
    SMeterDial _sDial;
    EventHandler _sDialRepaint;
    /// <summary>
    /// A UI-thread timer like the others, so its ticks run between other UI messages and never at
    /// the same moment as them.
    /// </summary>
    System.Windows.Forms.Timer _rigTimer;
    int _rigTicks;
    Action<RigSetting,int> _onSetting;
    Action<RigMeter,int> _onMeter;
    bool _scopePaused;
    string _stripRadio;
    EventHandler _stripLay;
    const int VolumeW = 40;
    Panel _volBox;
    TrackBar _tbVolume;
    Label _lblVolCap, _lblVolPct;
    CheckBox _chkMute;
    /// <summary>
    /// The trackbar message TBM_GETTHUMBRECT, which is WM_USER (0x400) plus 25; it fills a RECT
    /// with the thumb's bounds in the trackbar's client coordinates and goes with the ref ThumbRect
    /// overload below.
    /// </summary>
    private const int TBM_GETTHUMBRECT = 0x419;
    /// <summary>
    /// General SendMessage overload, used when both parameters fit in pointer-sized values; C#
    /// picks between the two SendMessage overloads by the type of the last argument.
    /// </summary>
    [DllImport("user32.dll")]
    static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

    /// <summary>
    /// When rect and rgn are both IntPtr.Zero, RedrawWindow applies its flags to the whole window
    /// rather than to one area.
    /// </summary>
    [DllImport("user32.dll")]
    static extern bool RedrawWindow(IntPtr hWnd, IntPtr rect, IntPtr rgn, uint flags);

    /// <summary>
    /// Passing a ThumbRect by ref marshals a pointer to it, so its layout must match a Win32 RECT
    /// (four 32-bit ints: left, top, right, bottom) for the returned bounds to land in the right
    /// fields.
    /// </summary>
    [DllImport("user32.dll")]
    static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, ref ThumbRect lParam);

}
