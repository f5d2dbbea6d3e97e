/*
 * Holds much of the main window's state and connects the contest machinery to the logbook. The
 * constructor starts the clock and on-air timers, sets up five status-reset timers and restores
 * the saved window position. The form height is snapped to the bottom block once the form is
 * shown, and again after a restore from minimized. NewContestState gives ContestState logbook
 * queries and serial callbacks. Serials are shared either with LAN peers (take a number, advertise
 * it, ask each peer to confirm, give way on a clash) or by claiming one from a network logbook
 * store. Scoring and the contest editor read the current profile, and CaptureEntryLayout records
 * the entry controls' designer layout once.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using ShackAssistant.Forms;
using ShackAssistant.Helpers;
using ShackAssistant.Helpers.Audio;
using ShackAssistant.Helpers.IcomLan;
using ShackAssistant.Helpers.Net;
using ShackAssistant.Models;

namespace ShackAssistant
{
    public partial class MainForm : Form
    {
        private AppSettings _settings = new();
        /// <summary>
        /// Evaluated when the form is constructed, before the constructor body runs.
        /// </summary>
        private readonly bool _hadSettings = File.Exists(AppSettings.ConfigFile);
        private LogBook _logbook = LogBook.New();
        private CallHistory _callHistory = CallHistory.Empty;
        private readonly Dictionary<TextBox, string> _histFilled = new();

        private string _wsjtxFilled = "";
        private string _wsjtxDe = "";
        private string _wsjtxRefused = "";
        /// <summary>
        /// Keyed case-insensitively, so the same callsign in upper or lower case maps to one entry.
        /// </summary>
        private readonly Dictionary<string, string> _wsjtxHeard = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Each of these five timers, once running, fires once after 5 seconds. Its handler in the
        /// constructor stops it and sets the matching status label back to the idle colours.
        /// </summary>
        private readonly System.Windows.Forms.Timer _qoResetTimer = new() { Interval = 5000 };
        private readonly System.Windows.Forms.Timer _qrzResetTimer = new() { Interval = 5000 };
        private readonly System.Windows.Forms.Timer _clResetTimer = new() { Interval = 5000 };
        private readonly System.Windows.Forms.Timer _eqslResetTimer = new() { Interval = 5000 };
        private readonly System.Windows.Forms.Timer _hrdResetTimer = new() { Interval = 5000 };
        /// <summary>
        /// Started in the constructor and never stopped here, so HrdOnAirTick runs every 15 seconds
        /// for the life of the form.
        /// </summary>
        private readonly System.Windows.Forms.Timer _hrdOnAirTimer = new() { Interval = 15000 };
        private string _hrdOnAirSent = "";
        private DateTime _hrdOnAirAt = DateTime.MinValue;
        private readonly Dictionary<string, Image?> _flagCache = new();

        private readonly System.Windows.Forms.Timer _clockTimer = new() { Interval = 1000 };
        private bool _trackTime = true;

        private DateTime _qsyWipeSuppressedUntil = DateTime.MinValue;
        private readonly NetworkNotes _notes = new();
        private readonly SerialPeers _serials = new();
        private string _sentExAuto = "";

        /// <summary>
        /// These maps hold each entry control's designer bounds, font, text, tab order and label
        /// alignment. CaptureEntryLayout fills them once.
        /// </summary>
        private readonly Dictionary<System.Windows.Forms.Control, Rectangle> _entryOrigBounds = new Dictionary<System.Windows.Forms.Control, Rectangle>();
        private readonly Dictionary<System.Windows.Forms.Control, Font> _entryOrigFont = new Dictionary<System.Windows.Forms.Control, Font>();
        private readonly Dictionary<System.Windows.Forms.Control, string> _entryOrigText = new Dictionary<System.Windows.Forms.Control, string>();
        private readonly Dictionary<System.Windows.Forms.Control, int> _entryOrigTabIndex = new Dictionary<System.Windows.Forms.Control, int>();
        private readonly Dictionary<System.Windows.Forms.Control, bool> _entryOrigTabStop = new Dictionary<System.Windows.Forms.Control, bool>();
        private readonly Dictionary<System.Windows.Forms.Control, Rectangle> _opPairBounds = new Dictionary<System.Windows.Forms.Control, Rectangle>();
        private readonly Dictionary<System.Windows.Forms.Label, ContentAlignment> _entryOrigAlign = new Dictionary<System.Windows.Forms.Label, ContentAlignment>();

        private string _wavPlaying = "";

        private string _qrzCall = "";
        private readonly List<System.Windows.Forms.Button> _macroKeys = new List<System.Windows.Forms.Button>();
        private readonly Dictionary<System.Windows.Forms.Control, int> _dxccOrigTop = new Dictionary<System.Windows.Forms.Control, int>();
        private readonly Dictionary<System.Windows.Forms.Control, int> _entryRowOf = new Dictionary<System.Windows.Forms.Control, int>();
        private readonly Dictionary<System.Windows.Forms.Control, int> _contestWeight = new Dictionary<System.Windows.Forms.Control, int>();
        private readonly List<(Label Label, Control Value, bool Dynamic, int Min, string Feeds)> _contestFields = new();
        private readonly Dictionary<System.Windows.Forms.Control, Font> _dxccOrigFont = new Dictionary<System.Windows.Forms.Control, Font>();
        private readonly List<Panel> _dxccDividers = new List<Panel>();

        private readonly Helpers.Audio.DvkMicMute _micMute = new Helpers.Audio.DvkMicMute();

        private readonly ToolTip _opWarnTip = new ToolTip();
        private string _cosSaid = "";
        private string _saidClash = "";
        private readonly List<NetSpot> _recentSpots = new();
        private readonly object _recentLock = new();
        private string _backlogFrom = "";
        private string _backlogHost = "";
        private readonly HashSet<string> _asked = new(StringComparer.OrdinalIgnoreCase);
        private string _serialSaid = "";
        private string _sessionLastWorked = "";
        private readonly ToolTip _contestTip = new();
        private readonly System.Windows.Forms.ToolTip _trvTip = new();
        private string _satFilledRx = "";
        private DateTime _lastBackupDate = DateTime.MinValue;
        private string _countryAuto = ""; private string _countryAutoNote = "";

        private readonly List<StatusTag> _myRefTags = new();
        private string _myRefsDay = "";
        private readonly ToolTip _myRefsTip = new ToolTip();
        private readonly Dictionary<TextBox, int> _refPrefixChoice = new();

        private long _wheelStepHz = 1000;

        private DateTime _wheelAt = DateTime.MinValue;
        private readonly object _wheelLock = new object();
        private ToolTip _scopeTips = new ToolTip();

        private int _memChannel = 1;
        private int _memBank = -1;
        private string _memName = "";
        private bool _memChannelKnown = true;
        private int _rxAtt = -1;
        private int _rxPreamp = -1;

        private readonly Dictionary<RigSetting, int> _rig = new();
        private readonly Dictionary<RigSetting, Button> _rigToggles = new();
        private readonly List<(Button Key, int[] Codes)> _modeKeys = new();
        private readonly List<Button> _filterKeys = new();
        private readonly List<(Button Key, ScopeBand Band)> _bandKeys = new();
        private readonly List<(Button Key, int Code)> _vfoKeys = new();
        private readonly List<(Button Key, int Level)> _antKeys = new();
        private readonly List<(Button Key, int Value)> _dupKeys = new();
        private readonly List<(Button Key, int Value)> _toneKeys = new();
        private readonly List<(RigSetting Setting, TrackBar Bar, Label Legend)> _rigBars = new();
        private readonly List<(RigSetting Setting, Button Key, int Value)> _rigChoices = new();

        private readonly List<ToolStripDropDown> _stripPops = new();
        private readonly List<Control> _hdrScopeKeys = new();
        private int _vfoSel = -1;
        private string _rigFreqShown = "";

        public MainForm()
        {
            // Theme and key bindings are applied right after the designer builds the controls, so
            // both act on the full control tree.
            InitializeComponent();
            UITheme.Apply(this);
            ApplyKeyBindings();

            _clockTimer.Tick += ClockTimer_Tick;
            // Ticks every second into ClockTimer_Tick from the moment the form is built, not only
            // once it is shown.
            _clockTimer.Start();

            // The reset handlers below share one pattern: stop first so the timer fires only once,
            // then paint the label idle with black text.
            _qrzResetTimer.Tick += (s, e) =>
            {
                _qrzResetTimer.Stop();
                _lblQrzStatus.BackColor = UploadIdle;
                _lblQrzStatus.ForeColor = Color.Black;
            };
            _clResetTimer.Tick += (s, e) =>
            {
                _clResetTimer.Stop();
                _lblClStatus.BackColor = UploadIdle;
                _lblClStatus.ForeColor = Color.Black;
            };
            _qoResetTimer.Tick += (s, e) =>
            {
                _qoResetTimer.Stop();
                _lblQoStatus.BackColor = UploadIdle;
                _lblQoStatus.ForeColor = Color.Black;
            };
            _eqslResetTimer.Tick += (s, e) =>
            {
                _eqslResetTimer.Stop();
                _lblEqslStatus.BackColor = UploadIdle;
                _lblEqslStatus.ForeColor = Color.Black;
            };
            _hrdResetTimer.Tick += (s, e) =>
            {
                _hrdResetTimer.Stop();
                _lblHrdStatus.BackColor = UploadIdle;
                _lblHrdStatus.ForeColor = Color.Black;
            };
            _hrdOnAirTimer.Tick += (s, e) => HrdOnAirTick();
            _hrdOnAirTimer.Start();

            // A Manual start position is needed for a location set in code to take effect;
            // otherwise Windows picks the position.
            _savedMainBounds = _settings.LoadWindowBounds("MainWindow");
            if (_savedMainBounds.HasValue)
                StartPosition = FormStartPosition.Manual;
            PlaceAtSavedSpot();

            Load += MainForm_Load;
            // Height is snapped after the first show, when controls have real screen positions for
            // PointToScreen.
            Shown += (s, e) => SnapFormHeight();
            FormClosing += MainForm_FormClosing;
        }

        protected override void OnClientSizeChanged(EventArgs e)
        {
            base.OnClientSizeChanged(e);
            // SnapFormHeight sets _sizeAfterRestore when it is called while minimized. The first
            // resize back to Normal replays the width and height fit. The flag is cleared first,
            // so the ClientSize change that SnapFormHeight makes does not re-enter this branch.
            if (_sizeAfterRestore && WindowState == FormWindowState.Normal)
            {
                _sizeAfterRestore = false;
                ApplyContestWidth();
                SnapFormHeight();
            }
            // Runs on every client size change, including the one SnapFormHeight causes.
            ResizePanels();
        }

        private void SnapFormHeight()
        {
            // A minimized window has no usable client size, so the snap waits until
            // OnClientSizeChanged sees the window restored.
            if (WindowState == FormWindowState.Minimized)
            {
                _sizeAfterRestore = true;
                return;
            }
            // While Frozen, the snap is only flagged as deferred and the size is left as it is.
            if (Frozen)
            {
                _snapDeferred = true;
                return;
            }
            Control bottom = BottomBlock();
            Point bottomEdge = bottom.PointToScreen(new Point(0, bottom.Height));
            // The wanted height is the bottom block's lower edge in client coordinates, plus a
            // 10-logical-pixel gap, plus the status strip. For example, an edge at y=600 and a 22
            // px strip at 100% scale give 632.
            int wanted = PointToClient(bottomEdge).Y + LogicalToDeviceUnits(10) + statusStrip.Height;
            // ClientSize is set only when the height differs, which avoids a needless resize and a
            // second pass through OnClientSizeChanged.
            if (ClientSize.Height != wanted)
                ClientSize = new Size(ClientSize.Width, wanted);
        }

        private void ResizePanels()
        {
            // pnlOuter is null when a size change arrives before the designer has created it.
            if (pnlOuter == null)
                return;
            int margin = LogicalToDeviceUnits(6);
            int width = ClientSize.Width - 2 * margin;
            // Every direct child of pnlOuter except the My Station panel and the rig-control group
            // is stretched to the client width less a 6-logical-pixel margin on each side. At 100%
            // scale, a 1000 px client gives 988 px.
            foreach (Control panel in pnlOuter.Controls)
            {
                if (panel != pnlMyStation && panel != grpRigControl)
                    panel.Width = width;
            }
        }

        // The logbook queries that ContestState asks for. Records are kept newest first.
        private IEnumerable<QsoRecord> InContest(string contest) =>
            _logbook?.Records.Where(r => string.Equals(r.Contest, contest, StringComparison.OrdinalIgnoreCase)) ?? [];

        /// <summary>
        /// Inside a contest, only that contest's records are searched; otherwise the whole logbook
        /// is searched. FirstOrDefault gives the most recent match, or null if the call was never
        /// worked.
        /// </summary>
        private QsoRecord? PreviousQsoFor(string call) =>
            (Contest.Current is { } c ? InContest(c.Name) : _logbook?.Records ?? [])
                .FirstOrDefault(r => string.Equals(r.Callsign, call, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Counts by enumerating the filtered records; a missing logbook counts as zero.
        /// </summary>
        private int CountInLogFor(string contest) => InContest(contest).Count();

        /// <summary>
        /// The order follows the records, so index 0 is the latest exchange sent.
        /// </summary>
        private IReadOnlyList<string> SentExchangesFor(string contest) =>
            InContest(contest).Select(r => r.SentExchange).ToList();

        private IReadOnlyList<string> SentExchangesOnBandFor(string contest, string band) =>
            InContest(contest).Where(r => string.Equals(r.Band, band, StringComparison.OrdinalIgnoreCase))
                .Select(r => r.SentExchange).ToList();

        /// <summary>
        /// Names are trimmed, blanks are dropped and duplicates are removed case-insensitively.
        /// Distinct keeps the first spelling it meets, which is the newest.
        /// </summary>
        private IReadOnlyList<string> NamesInLogbook() =>
            _logbook?.Records.Select(r => r.Name.Trim()).Where(n => n.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase).ToList() ?? [];

        /// <summary>
        /// Unlike PreviousQsoFor, this ignores the contest and returns one pair per matching
        /// record, duplicates included.
        /// </summary>
        private IReadOnlyList<(string Band, string Mode)> WorkedBandsFor(string call) =>
            _logbook?.Records.Where(r => string.Equals(r.Callsign, call, StringComparison.OrdinalIgnoreCase))
                .Select(r => (r.Band, r.Mode)).ToList() ?? [];

        private ContestState NewContestState()
        {
            // ContestState reaches the logbook and network only through these delegates. They read
            // the form's fields at call time, so a logbook or store swapped in later is seen
            // without rebuilding the state.
            var state = new ContestState(_settings)
            {
                QsosInLog = () => _logbook?.Records.Count ?? 0,
                PreviousQso = PreviousQsoFor,
                CountInLog = CountInLogFor,
                SentExchanges = SentExchangesFor,
                SentExchangesOnBand = SentExchangesOnBandFor,
                NamesInLog = NamesInLogbook,
                WorkedBands = WorkedBandsFor,
                SaveLog = () => _logStore?.Save(_logbook),
                NextSharedSerial = tpl => SharedSerial(tpl),
                PeekSharedSerial = tpl =>
                {
                    // A peek answers only when LAN peers are connected; with a network store or no
                    // sharing it returns null.
                    if (_peers == null)
                        return null;
                    return _serials.Next(SerialsInLog(tpl));
                },
                SharesSerials = () => _peers != null || _logStore is NetworkLogStore,
                ReservationDropped = wiped =>
                {
                    // The local reservation is dropped first, and the change is then advertised
                    // and beaconed to peers.
                    _serials.Drop();
                    // A wiped entry's claim on a network logbook goes back to the server, so the
                    // next entry gets the same number.
                    if (wiped is long n && _peers == null && _logStore is NetworkLogStore store)
                        store.ReleaseSerial(n);
                    PushPeerAdvert();
                    _peers?.Beacon();
                }
            };
            // Every state change repaints the contest UI through ApplyContestUi.
            state.Changed += ApplyContestUi;
            return state;
        }

        private long? SharedSerial(string template)
        {
            // LAN peers take precedence over a network store; with neither, no shared serial is
            // returned.
            if (_peers != null)
                return PeerSerial(template);
            if (_logStore is not NetworkLogStore store)
                return null;
            long serial = store.ClaimSerial(ContestProfiles.SerialReader(template));
            // A claim of zero or less from the store is treated as no serial, so such numbers
            // never reach the exchange.
            if (serial <= 0)
                return null;
            return serial;
        }

        private long? PeerSerial(string template)
        {
            // Takes the next number given the serials already in the log, then advertises it and
            // beacons. Each peer is then asked in the background, and a clash found there is
            // settled by GiveWayIfBeaten.
            long serial = _serials.Take(SerialsInLog(template));
            PushPeerAdvert();
            _peers?.Beacon();
            TellPeersWeHold(serial);
            return serial;
        }

        private List<long> SerialsInLog(string template)
        {
            // Gathers the serials already sent in this logbook, read with the template's serial
            // reader.
            Func<string, long?> readSerial = ContestProfiles.SerialReader(template);
            var serials = new List<long>();
            int plainNumbers = 0;

            foreach (QsoRecord qso in _logbook.Records)
            {
                // First pass: records the template can parse contribute their serial. Other
                // records are only counted when the whole sent exchange is digits.
                long? parsed = readSerial(qso.SentExchange);
                if (parsed is long serial)
                {
                    serials.Add(serial);
                    continue;
                }
                string sent = (qso.SentExchange ?? "").Trim();
                if (sent.Length > 0 && sent.All(char.IsDigit))
                    plainNumbers++;
            }

            // The parsed list stands if the template matched any record or there are no bare
            // numbers. The fallback reads plain digits only when the template matched nothing and
            // some exchanges are digits. For example, "001", "002" and "59 TX" against a template
            // that parses none give the serials 1 and 2.
            if (serials.Count > 0 || plainNumbers == 0)
                return serials;

            foreach (QsoRecord qso in _logbook.Records)
            {
                string sent = (qso.SentExchange ?? "").Trim();
                if (sent.Length == 0 || !sent.All(char.IsDigit))
                    continue;
                // Zero is skipped. Digit strings too long for a long fail TryParse and are skipped
                // too.
                if (long.TryParse(sent, NumberStyles.Integer, CultureInfo.InvariantCulture, out long number) && number > 0)
                    serials.Add(number);
            }

            // The mismatch warning is logged and shown once while _saidTemplateOff stays set;
            // later calls fall back silently.
            if (_saidTemplateOff)
                return serials;
            _saidTemplateOff = true;

            string message = $"The sent exchange in this logbook does not match \"{template}\" - {plainNumbers} plain numbers are being read as serials instead.";
            AppLogger.App.Warn("Contest network: " + message);
            _notes.Say(message, false);
            return serials;
        }

        private void TellPeersWeHold(long n)
        {
            // Read once into a local, so the checks and the peer list below use one link even if
            // _peers changes.
            PeerLink link = _peers;
            if (link == null)
                return;

            string who = LogIdentity.ThisMachine;
            string mine = _logbook.LogbookId;
            // Only peers that advertise a TCP port and an address can be asked. The list is built
            // on the UI thread before the background task starts.
            List<PeerLink.Peer> peers = link.Peers()
                .Where(p => p.Says.TcpPort > 0 && p.Address.Length > 0)
                .ToList();
            if (peers.Count == 0)
                return;

            // Peers are asked one after another off the UI thread, so the form stays responsive
            // while they answer.
            Task.Run(() =>
            {
                foreach (PeerLink.Peer peer in peers)
                {
                    PeerSync.Answer answer = PeerSync.AskOf(peer.Address, peer.Says.TcpPort,
                        new PeerSync.Ask("hold", who, n, mine, who, ""), 5000);
                    // A positive Held in the answer is recorded as that peer machine's claim; a
                    // null answer is skipped.
                    if (answer?.Held > 0)
                        _serials.Heard(peer.Says.Machine, answer.Held);
                }
                // The outcome is handed back to the UI thread. If the handle is gone, or
                // BeginInvoke throws while the form closes, the result is dropped.
                if (!IsHandleCreated)
                    return;
                try
                {
                    BeginInvoke(new Action(GiveWayIfBeaten));
                }
                catch
                {
                }
            });
        }

        private void GiveWayIfBeaten()
        {
            // Acts only while a contest is on with a live reservation, and only when the serial
            // peers report that this machine must yield.
            if (!Contest.On || !Contest.HasReservation)
                return;
            if (!_serials.MustGiveWay(LogIdentity.ThisMachine))
                return;

            // The lost number is kept for the message. A fresh number is taken against the log,
            // adopted by the contest, shown, advertised and confirmed with peers again, so a
            // further clash repeats this cycle.
            long lost = _serials.Mine;
            long taken = _serials.TakeAnother(SerialsInLog(Contest.Current?.SendTemplate ?? ""));
            Contest.AdoptReservation(taken);
            RefreshSentExchange();
            PushPeerAdvert();
            _peers?.Beacon();
            TellPeersWeHold(taken);

            // The holders are the machines the serial peers list for the lost number. The message
            // names them along with the newly taken number.
            string holders = string.Join(", ", _serials.Holders(lost));
            Say($"{holders} had {lost} first - this station is now on {taken}.", true);
        }

        private void ReserveSerial()
        {
            // Nothing is reserved until a callsign has been typed, so an empty entry holds no
            // serial.
            if (!Contest.On || txtCallsign.Text.Trim().Length == 0)
                return;
            Contest.Reserve();
            RefreshSentExchange();
        }

        private void RefreshSentExchange()
        {
            if (!Contest.On)
                return;
            // The serial-state look of the box is updated even when its text was edited by hand.
            UITheme.ShowSerialState(txtSentEx, Contest.ClaimsSerial, Contest.HasReservation);
            // The text is replaced only when it still equals the last automatic value; an
            // operator's edit is left alone.
            if (txtSentEx.Text != _sentExAuto)
                return;
            // Rendering depends on the band, so a band change can alter the exchange. The result
            // becomes the new automatic value.
            txtSentEx.Text = _sentExAuto = Contest.RenderedFor(cmbBand.Text);
        }

        /// <summary>
        /// Returns null when no contest is loaded or scoring gives nothing. Otherwise it returns
        /// what the score window shows, including the compliance problems.
        /// </summary>
        private (string Title, string File, IReadOnlyList<string> Sections, string SectionType, IReadOnlyList<string> Problems, ContestScore Score)? ComputeScore()
        {
            ContestProfile profile = Contest.Current;
            if (profile == null)
                return null;
            ContestScore score = ScoreOf(_logbook.Records);
            if (score == null)
                return null;

            // A non-blank DisplayName in the profile's raw keys wins, trimmed; otherwise the
            // profile name is used.
            string title = profile.Raw.TryGetValue("DisplayName", out string shown) && shown.Trim().Length > 0
                ? shown.Trim()
                : profile.Name;
            IReadOnlyList<string> problems = ContestCompliance.Check(profile, _logbook.Records);
            return (title, profile.SourceFile, Contest.Sections?.Values, Contest.SectionType, problems, score);
        }

        internal ContestScore ScoreOf(IReadOnlyList<QsoRecord> qsos)
        {
            ContestProfile profile = Contest.Current;
            if (profile == null)
                return null;

            // The flag is true only for the text True, in any case and with spaces trimmed; a
            // missing key means false. The same flag goes to the home lookup and to every
            // worked-call lookup, so both use one country list.
            bool wae = (profile.Raw.TryGetValue("UsesWAECountries", out string flag) ? flag : "")
                .Trim().Equals("True", StringComparison.OrdinalIgnoreCase);
            DxccLookupResult home = _dxcc?.Lookup(_settings.StationCallsign, true, wae);

            return ContestScorer.Score(profile, Contest.Sections, qsos,
                new ContestScorer.CallInfo(call =>
                {
                    // A call the lookup cannot resolve, or a missing lookup, yields null.
                    DxccLookupResult found = _dxcc?.Lookup(call, true, wae);
                    if (found == null)
                        return null;
                    return (found.Country, found.Continent, found.MainPrefix);
                }),
                home?.Continent ?? "", home?.Country ?? "", _settings.StationCallsign,
                Contest.SectionType, ContestState.SectionFeeds(profile));
        }

        private void OpenScore()
        {
            if (_scoreWindow == null || _scoreWindow.IsDisposed)
            {
                // The window receives the ComputeScore method rather than a computed score.
                // Clearing the field on close lets the next call build a new window.
                _scoreWindow = new ScoreForm(_settings, ComputeScore);
                _scoreWindow.FormClosed += (_, _) => _scoreWindow = null;
            }
            RestoreAndActivate(_scoreWindow);
        }

        private void OpenContest()
        {
            ContestProfile profile = Contest.Current;
            if (profile == null)
            {
                MessageBox.Show(this,
                    "This is an ordinary logbook, so there is no contest to edit." + Environment.NewLine + Environment.NewLine +
                    "File -> New logbook makes one - pick the contest kind.",
                    "Contest", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            using var form = new NewContestLogForm(_settings, profile) { QsosInLog = Contest.QsosInLog };
            // Updated lets the dialog reload the definition while it is open. A failed reload
            // returns false and leaves the UI as it was.
            form.Updated = () =>
            {
                if (!Contest.UpdateFromDefinition())
                    return false;
                ApplyContestUi();
                return true;
            };
            // Cancel skips the save, but any reload already applied through Updated stays.
            if (form.ShowDialog(this) != DialogResult.OK)
                return;
            Contest.Save();
            ApplyContestUi();
        }

        private void CaptureEntryLayout()
        {
            // Runs once: a non-null _entryRows marks the layout as captured, so later calls keep
            // the first snapshot.
            if (_entryRows != null)
                return;

            LayoutMyStationFrame();
            // Rows are listed top to bottom, and each control's row index goes into _entryRowOf.
            _entryRows = new Control[][]
            {
                new Control[] { lblCallsign, txtCallsign, btnCallLookup, lblSent, txtSent, btnRstSent, lblReceived, txtReceived, btnRstRcv },
                new Control[] { lblContest, lblContestName, lblSentEx, txtSentEx, lblRcvEx, txtRcvEx },
                new Control[] { lblLocator, txtLocator, lblMode, cmbMode, lblSubmode, cmbSubmode },
                new Control[] { lblBand, cmbBand, lblFreq, txtFrequency, chkTrackFreq, lblTrvMark },
                new Control[] { lblName, txtName, lblQslVia, txtQslVia },
                new Control[] { lblComment, txtComment }
            };
            _myStationOwn = new Control[] { lblMyCallsign, txtMyCallsign, lblMyLocator, btnMyLocator, lblMyLocation, btnMyLocation };
            _operatorPair = new Control[] { lblMyOperator, btnMyOperator };
            // The operator pair's bounds go into their own map, apart from the entry maps.
            foreach (Control c in _operatorPair)
                _opPairBounds[c] = c.Bounds;
            _operating = new Control[] { lblBand, cmbBand, lblMode, cmbMode, lblFreq, txtFrequency, chkTrackFreq, lblTrvMark };

            for (int row = 0; row < _entryRows.Length; row++)
            {
                foreach (Control c in _entryRows[row])
                {
                    Remember(c);
                    _entryRowOf[c] = row;
                }
            }
            // chkTrackFreq is already in the band row, so this call records its current values
            // again.
            Remember(chkTrackFreq);

            // The row step is the vertical distance between the first two rows, measured on the
            // callsign and sent-exchange labels. For example, tops of 20 and 48 give 28.
            _entryRowStep = _entryOrigBounds[lblSentEx].Top - _entryOrigBounds[lblCallsign].Top;
            _entryOrigHeight = grpQsoEntry.Height;
            _entryOrigTop = grpQsoEntry.Top;
            // Height of the date block above the entry group.
            _dateBlockH = grpQsoEntry.Top - grpDateTime.Top;
            _tabInfoOrigTop = tabInfo.Top;
            _workedRowOrigTop = pnlWorkedRow.Top;
            _clientOrigWidth = ClientSize.Width;
            _rigOrigWidth = grpRigControl.Width;

            void Remember(Control c)
            {
                _entryOrigBounds[c] = c.Bounds;
                if (c is Label label)
                    _entryOrigAlign[label] = label.TextAlign;
                _entryOrigFont[c] = c.Font;
                _entryOrigText[c] = c.Text;
                _entryOrigTabIndex[c] = c.TabIndex;
                _entryOrigTabStop[c] = c.TabStop;
            }
        }

        /// <summary>
        /// Converts logical pixels (96 DPI) to this form's device pixels; for example, 10 becomes
        /// 15 at 150% scale.
        /// </summary>
        private int Px(int logical) => LogicalToDeviceUnits(logical);

        /// <summary>
        /// Pixel width of the widest candidate in the given font. An empty list gives 0 because of
        /// DefaultIfEmpty.
        /// </summary>
        private static int TextW(IEnumerable<string> candidates, Font f) =>
            candidates.Select(s => TextRenderer.MeasureText(s, f).Width).DefaultIfEmpty(0).Max();
    }
}
