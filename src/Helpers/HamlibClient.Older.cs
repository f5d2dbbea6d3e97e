/*
 * Keeps a radio's frequency, mode and transmit state current and sends it commands, either through
 * the native Hamlib library or, for rig model 2, as text lines to a rigctld server over TCP. Start
 * builds an optional Icom LAN bridge and one background task running the matching poll loop; that
 * loop opens or reconnects, polls at the set interval, fills the cached frequency, mode and PTT,
 * and raises the connection and frequency events from its own thread. Setter methods may run on
 * other threads meanwhile: _lock serialises every native call on the handle, and _tcpLock keeps
 * each rigctld command together with its reply. Frequencies the user sees pass through Trv for
 * transverter translation, while the rig is only told rig frequencies. Disconnect cancels the
 * loop, waits for it briefly and closes whatever is still open.
 */
using System;
using System.Diagnostics;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ShackAssistant.Helpers.IcomLan;

namespace ShackAssistant.Helpers
{
    /// <summary>
    /// Dispose runs Disconnect only the first time, so a second Dispose does nothing.
    /// </summary>
    public sealed class HamlibClient : IDisposable
    {
        /// <summary>
        /// Hamlib model number passed to rig_init; the value 2 switches every method in this class
        /// to the rigctld TCP path instead.
        /// </summary>
        private readonly int _rigModel;
        /// <summary>
        /// Port, baud and line settings applied in OpenRig; the port name is replaced by the
        /// bridge's Path when a bridge exists.
        /// </summary>
        private readonly HamlibSerialConfig _serial;
        /// <summary>
        /// Host and port of rigctld, used by TcpConnect on the model 2 path and in its log and
        /// failure texts.
        /// </summary>
        private readonly string _netHost;
        private readonly int _netPort;
        /// <summary>
        /// Pause between polls in both loops; the time the poll's commands take comes on top of it.
        /// </summary>
        private readonly int _pollIntervalMs;

        // native Hamlib handle
        private nint _rig = nint.Zero;
        /// <summary>
        /// Guards _rig and every native Hamlib call made on it, so poll-thread reads and
        /// caller-thread setters never use the handle at once, and a handle zeroed by CloseRig is
        /// seen as zero by the next caller.
        /// </summary>
        private readonly object _lock = new();

        // rigctld
        private TcpClient? _tcpClient;
        /// <summary>
        /// Set and cleared together with _tcpClient under _tcpLock; null means no rigctld
        /// connection, which the direct poll loop takes as its cue to reconnect.
        /// </summary>
        private NetworkStream? _tcpStream;
        /// <summary>
        /// Held across a whole write-then-read exchange, so two threads never receive each other's
        /// reply lines.
        /// </summary>
        private readonly object _tcpLock = new();

        private CancellationTokenSource? _cts;
        private Task? _pollTask;
        private bool _disposed;
        /// <summary>
        /// Set before ConnectionFailed is raised and never cleared in this class, so that event
        /// fires at most once over the client's life, whichever loop or failure caused it.
        /// </summary>
        private bool _failureFired;

        // cached state
        private long _lastFreqHz;
        /// <summary>
        /// Written by the poll thread and by SetMode on caller threads; volatile so the newest
        /// string reference is seen by LastMode readers.
        /// </summary>
        private volatile string _lastMode = "USB";
        /// <summary>
        /// Set at once by SetPtt and overwritten by each poll whose PTT read succeeds.
        /// </summary>
        private volatile bool _lastPtt;
        /// <summary>
        /// Created by Start only for a Lan config on a native model; when present, OpenRig points
        /// Hamlib at its Path and SetPtt tries it first.
        /// </summary>
        private ShackAssistant.Helpers.IcomLan.IcomLanBridge? _bridge;

        // When the bridge is working but the radio stops answering, the
        // connection is kept and this is said once; the first good answer
        // clears it again.
        private bool _lanSilent;

        // Open timeout: generous, because the link may take a real pause:
        // machine asleep, laptop power state, rigctld on another box.
        internal const int MissesBeforeReopen = 3;

        /// <summary>
        /// Used as Hamlib's timeout during rig_open and as the pause before every reopen or
        /// reconnect attempt in both poll loops.
        /// </summary>
        private const int OpenTimeoutMs = 3000;
        /// <summary>
        /// Retry count Hamlib gets during rig_open only; OpenRig sets retry to 0 once the port is
        /// open.
        /// </summary>
        private const int OpenRetries = 2;
        /// <summary>
        /// Hamlib timeout after open and the TCP send and receive timeout for rigctld, so a dead
        /// link fails one poll in about 2 s instead of hanging.
        /// </summary>
        private const int PollTimeoutMs = 2000;

        /// <summary>
        /// Becomes true on a loop's first good poll and false through CloseRig, CloseAll or a lost
        /// rigctld connection; each change raises ConnectionChanged.
        /// </summary>
        public bool IsConnected { get; private set; }
        internal Transverter Trv { get; set; } = Transverter.Off;

        // Supplied by the owner: does this frequency sit in any allocation his
        // licence allows?
        public Func<long, bool>? InAnyBand { get; set; }

        /// <summary>
        /// Raised with the refusal text when Trv will not send a frequency, from SetFrequency or
        /// SetSplit.
        /// </summary>
        public event Action<string>? FrequencyRefused;

        /// <summary>
        /// Why the last open of the rig failed - exactly what went in the log.
        /// </summary>
        internal string LastOpenError = "";

        /// <summary>
        /// Reads the stored rig frequency atomically and passes it through Trv.Displayed, so with a
        /// transverter this is the user's frequency rather than the rig's.
        /// </summary>
        public long LastFrequencyHz => Trv.Displayed(Interlocked.Read(ref _lastFreqHz));

        /// <summary>
        /// What the rig is really set to, regardless of point translation.
        /// </summary>
        public long LastRigFrequencyHz => Interlocked.Read(ref _lastFreqHz);

        public string LastMode => _lastMode;

        /// <summary>
        /// Raised from the poll thread after every good poll, with the displayed frequency in MHz
        /// and the mode text; handlers cannot assume the UI thread.
        /// </summary>
        public event Action<double, string>? FrequencyModeChanged;
        /// <summary>
        /// Raised on the poll thread, or on the thread calling Disconnect when CloseAll still finds
        /// the client connected.
        /// </summary>
        public event Action<bool>? ConnectionChanged;
        public event Action<string>? ConnectionFailed;

        /// <summary>
        /// Read by Start to decide on the bridge, so it has to be set before Start; it also changes
        /// the Where text in logs.
        /// </summary>
        public IcomLanConfig? Lan { get; set; }

        /// <summary>
        /// Location text for logs and messages: the LAN host when Lan is set, otherwise the serial
        /// port name.
        /// </summary>
        private string Where => Lan != null ? "Icom LAN " + Lan.Host : _serial.Port;

        /// <summary>
        /// Only stores settings; nothing is opened until Start runs a poll loop.
        /// </summary>
        public HamlibClient(
            int rigModel,
            HamlibSerialConfig serial,
            string netHost, int netPort,
            int pollIntervalMs = 100)
        {
            _rigModel = rigModel;
            _serial = serial;
            _netHost = netHost;
            _netPort = netPort;
            _pollIntervalMs = pollIntervalMs;
        }

        // ---- public API -------------------------------------------------------

        public void Start()
        {
            // Created before the task starts because the loop reads its token; cancelling it ends
            // the loop's waits.
            _cts = new CancellationTokenSource();

            // An Icom on the network goes through a local bridge that Hamlib
            // talks to. Any other model keeps the path it always had.
            if (Lan != null && _rigModel != 2)
                _bridge = new IcomLan.IcomLanBridge(Lan);

            // The whole connection life, every open and reconnect included, runs on this one pool
            // task, and Start returns at once.
            _pollTask = Task.Run(() =>
            {
                if (_rigModel == 2) PollLoopDirect(_cts.Token);
                else PollLoopHamlib(_cts.Token);
            });
        }

        public void Disconnect()
        {
            // Cancelling makes the loop's pending Task.Delay throw, so it leaves at its next wait;
            // a native call already running finishes first.
            _cts?.Cancel();
            _bridge?.Dispose();
            // Waits at most 4 s and swallows any exception from the task, so Disconnect does not
            // hang on a stuck poll.
            try { _pollTask?.Wait(4000); } catch { }
            // Covers a loop still running after the wait; CloseRig and TcpDisconnect do nothing on
            // an already closed link, so closing twice has no effect.
            CloseAll();
            _bridge = null;
        }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            Disconnect();
        }

        // One path out to the radio for everything that sets a frequency. A
        // frequency on a transverter is the rig's frequency plus the offset, or
        // the wrong rig band entirely.
        public bool SetFrequency(long hz)
        {
            // Trv decides, with InAnyBand handed in for the licence check, whether hz may be sent
            // at all and what the rig must be told.
            var send = Trv.ToRig(hz, InAnyBand);
            if (!send.Send)
            {
                AppLogger.Hamlib.Warn("Set frequency refused: " + send.Refused);
                FrequencyRefused?.Invoke(send.Refused!);
                return false;
            }
            // Only translated sets are logged, with the asked and the rig frequency and which kind
            // of offset applied.
            if (send.Translated)
                AppLogger.Hamlib.Info(
                    $"Set {Transverter.MhzExact(hz)} MHz -> rig {Transverter.MhzExact(send.RigHz)} MHz" +
                    (Trv.IsQo100 ? " (QO-100, offset " + Transverter.FormatOffsetMhz(Trv.OffsetHz) + ")"
                                 : " (TRV " + Transverter.FormatOffsetMhz(Trv.OffsetHz) + ")"));
            return SetRigFrequency(send.RigHz);
        }

        /// <summary>Raw - what the rig is actually told. Points use only this.</summary>
        private bool SetRigFrequency(long hz)
        {
            // So the radio panel shows it at once instead of waiting for the
            // next poll.
            Interlocked.Exchange(ref _lastFreqHz, hz);

            // rigctld confirms a set with a line starting RPRT 0; no line or any other code counts
            // as failure, while _lastFreqHz keeps hz until the next good poll replaces it.
            if (_rigModel == 2)
            {
                var r2 = TcpCommand($"F {hz}");
                return r2 != null && r2.StartsWith("RPRT 0");
            }
            lock (_lock)
            {
                // Before OpenRig succeeds or after CloseRig the handle is zero, and the set fails
                // without touching Hamlib.
                if (_rig == nint.Zero) return false;
                int ret = HamlibNative.rig_set_freq(_rig, HamlibNative.VFO_CURR, hz);
                return ret == HamlibNative.RIG_OK;
            }
        }

        public void SetPtt(bool on)
        {
            // Cached before sending, so GetPtt reflects the request even if the rig refuses; the
            // next poll's PTT read corrects it.
            _lastPtt = on;
            // A bridge that reports success ends the call; otherwise the normal path for the model
            // runs.
            if (_bridge?.SetPtt(on) == true) return;
            // The rigctld reply is read only to keep the stream in step; SetPtt reports nothing
            // either way.
            if (_rigModel == 2) { TcpCommand($"T {(on ? 1 : 0)}"); return; }
            lock (_lock)
            {
                if (_rig == nint.Zero) return;
                try { HamlibNative.rig_set_ptt(_rig, HamlibNative.VFO_CURR, on ? 1 : 0); }
                catch (EntryPointNotFoundException) { /* old Hamlib - nothing to rescue with */ }
            }
        }

        /// <summary>
        /// Returns the cache, not a live read, so it can trail a transmit change by up to one poll.
        /// </summary>
        public bool GetPtt() => _lastPtt;

        /// <summary>
        /// Make the rig stop voice memory playback and let go of the transmitter.
        /// Returns null when it worked, otherwise the reason.
        /// </summary>
        public string? StopVoiceMem()
        {
            if (_rigModel == 2)
                return "a rig over rigctld has no stop-voice command in the protocol";
            lock (_lock)
            {
                if (_rig == nint.Zero) return "the rig is not connected";
                try
                {
                    // Any code other than RIG_OK comes back as text with the raw number, so null
                    // only means Hamlib reported success.
                    int err = HamlibNative.rig_stop_voice_mem(_rig, HamlibNative.VFO_CURR);
                    return err == HamlibNative.RIG_OK ? null : $"Hamlib returned {err}";
                }
                catch (EntryPointNotFoundException)
                {
                    return "this Hamlib has no rig_stop_voice_mem — update it under Settings -> Rig Control";
                }
                catch (Exception ex) { return ex.Message; }
            }
        }

        // Split for a point: transmit somewhere else on the same radio. Always
        // armed by his hand, one point at a time - the rig holds one split at a
        // time, and quietly taking over another program's split would be worse
        // than refusing. txHz is the rig's transmit frequency or 0 just for
        // clearing it; null on success, the reason when it did not happen.
        public string? SetSplit(bool on, long txHz)
        {
            // Only a real transmit frequency goes through Trv; switching off, or on with txHz 0,
            // skips the band check.
            if (on && txHz > 0)
            {
                var t = Trv.ToRig(txHz, InAnyBand);
                if (!t.Send)
                {
                    AppLogger.Hamlib.Warn("Split transmit frequency refused: " + t.Refused);
                    FrequencyRefused?.Invoke(t.Refused!);
                    return t.Refused;
                }
                txHz = t.RigHz;
            }
            if (_rigModel == 2)
            {
                // VFOB is named as transmit VFO when turning split on, VFOA when turning it off.
                var r = TcpCommand(on ? "S 1 VFOB" : "S 0 VFOA");
                if (r == null) return "the rig did not answer";
                if (!r.StartsWith("RPRT 0")) return "rigctld says " + r;
                // Switching off, or on with txHz 0, stops after the split command and leaves the
                // transmit frequency as it was.
                if (!on || txHz <= 0) return null;
                // Then the split transmit frequency.
                var tx = TcpCommand("I " + txHz);
                if (tx == null) return "the rig did not answer";
                if (!tx.StartsWith("RPRT 0")) return "rigctld says " + tx;
                return null;
            }
            lock (_lock)
            {
                if (_rig == nint.Zero) return "the rig is not connected";
                try
                {
                    // Same order as over rigctld: split state and transmit VFO first, frequency
                    // second; a nonzero code stops before the frequency is sent.
                    int e = HamlibNative.rig_set_split_vfo(_rig, HamlibNative.VFO_CURR, on ? 1 : 0,
                                                           on ? HamlibNative.VFO_B : HamlibNative.VFO_A);
                    if (e != 0) return $"Hamlib returned {e}";
                    if (!on || txHz <= 0) return null;
                    e = HamlibNative.rig_set_split_freq(_rig, HamlibNative.VFO_CURR, txHz);
                    return e == 0 ? null : $"Hamlib returned {e} for the transmit frequency";
                }
                catch (EntryPointNotFoundException)
                {
                    return "this Hamlib cannot do split - update it under Settings -> Rig Control";
                }
                catch (Exception ex) { return ex.Message; }
            }
        }

        // An advanced command carried out exactly as written. The reply is decoded
        // the way the command says, because a Kenwood answer is not an Icom one and
        // somebody reading the log has no other way to know what came back.
        public string? SendRaw(byte[] bytes, bool readReply)
        {
            // A null or empty command is refused before any connection check.
            if (bytes == null || bytes.Length == 0)
                return "there are no bytes to send";
            if (_rigModel == 2)
            {
                // The whole exchange stays under _tcpLock so the poll loop cannot take these reply
                // lines as its own.
                lock (_tcpLock)
                {
                    if (_tcpStream == null) return "the rig is not connected";
                    try
                    {
                        string line = CatCommand.RigctlLine(bytes);
                        byte[] outB = Encoding.ASCII.GetBytes(line + "\n");
                        _tcpStream.Write(outB, 0, outB.Length);
                        // Read until a result line, a few lines at most.
                        for (int guard = 0; guard < 8; guard++)
                        {
                            // Each read waits up to PollTimeoutMs, so eight silent reads could
                            // take about 16 s in the worst case.
                            string? rep = TcpReadLine();
                            if (rep == null)
                            {
                                // A missing line drops the connection, so the direct poll loop
                                // reconnects on its next pass.
                                try { _tcpClient?.Close(); } catch { }
                                _tcpClient = null; _tcpStream = null;
                                return "rigctld did not answer";
                            }
                            // A result line ends the exchange. Anything else is
                            // CI-V mirrored back or an echo, not the answer.
                            if (rep.StartsWith("RPRT", StringComparison.Ordinal))
                                return rep == "RPRT 0" ? null : "rigctld says " + rep;
                        }
                        // The connection stays open here, unlike when a line fails to arrive.
                        return "rigctld kept talking"; // no result line - not our answer
                    }
                    catch
                    {
                        try { _tcpClient?.Close(); } catch { }
                        _tcpClient = null; _tcpStream = null;
                        return "the rig connection broke";
                    }
                }
            }
            lock (_lock)
            {
                if (_rig == nint.Zero) return "the rig is not connected";
                try
                {
                    // A 64-byte buffer caps the reply Hamlib may copy back; without readReply no
                    // buffer, length 0 and no terminator are passed.
                    byte[]? answer = readReply ? new byte[64] : null;
                    // The terminator array holds the command's own last byte, then a zero byte.
                    var expected = readReply ? new[] { bytes[^1], byte.MinValue } : null;
                    int got = HamlibNative.rig_send_raw(_rig, bytes, bytes.Length,
                                                        answer,
                                                        answer != null ? answer.Length : 0,
                                                        expected);
                    // A negative count is a Hamlib error code; otherwise the count and buffer go
                    // to CatCommand.AnswerOf, the buffer being null when no reply was wanted.
                    if (got < 0) return $"Hamlib returned {got}";
                    return CatCommand.AnswerOf(answer, got);
                }
                catch (EntryPointNotFoundException)
                {
                    return "this Hamlib has no rig_send_raw — update it under Settings -> Rig Control";
                }
                catch (Exception ex) { return ex.Message; }
            }
        }

        public bool SetMode(string mode, int passband = -1)
        {
            // Cached upper-cased before sending, so LastMode shows the request even if the rig
            // refuses, until the next mode-reading poll.
            _lastMode = mode.ToUpperInvariant();
            ulong rmode;
            if (_rigModel == 2)
            {
                int width = passband < 0 ? 0 : passband;
                // Over rigctld the name goes out as given, upper-cased: SetMode("pktusb") sends M
                // PKTUSB 0; only the native path maps names through ModeStringToRmodeT.
                var r2 = TcpCommand($"M {mode.ToUpperInvariant()} {width}");
                return r2 != null && r2.StartsWith("RPRT 0");
            }
            // Unknown names map to the USB value, so an unrecognised name sets USB on the native
            // path.
            rmode = ModeStringToRmodeT(mode);
            if (rmode == 0) return false;
            lock (_lock)
            {
                if (_rig == nint.Zero) return false;
                return HamlibNative.rig_set_mode(_rig, HamlibNative.VFO_CURR, rmode, passband < 0 ? 0 : passband) == HamlibNative.RIG_OK;
            }
        }

        // ---- rigctld network I/O ---------------------------------------------

        private string? TcpReadLine()
        {
            var sb = new StringBuilder(64);
            try
            {
                int b;
                // Reads one byte at a time up to the newline, so nothing past the line is
                // consumed; end of stream (-1) and a zero byte both end the loop.
                while ((b = _tcpStream!.ReadByte()) > 0)
                {
                    // A line ending in CR LF comes back without the CR.
                    if (b == '\n') return sb.ToString().TrimEnd('\r');
                    sb.Append((char)b);
                }
                // Also reached when the stream ends mid-line; the partial line is discarded.
                return null;
            }
            catch { return null; }
        }

        /// <summary>
        /// One line out, one line in; null means no connection or a lost one, and a lost one is
        /// dropped here so the poll loop sees _tcpStream null and reconnects.
        /// </summary>
        private string? TcpCommand(string cmd)
        {
            lock (_tcpLock)
            {
                if (_tcpStream == null) return null;
                try
                {
                    byte[] outB = Encoding.ASCII.GetBytes($"{cmd}\n");
                    _tcpStream.Write(outB, 0, outB.Length);
                    var rep = TcpReadLine();
                    if (rep == null)
                    {
                        try { _tcpClient?.Close(); } catch { }
                        _tcpClient = null; _tcpStream = null;
                    }
                    return rep;
                }
                catch
                {
                    try { _tcpClient?.Close(); } catch { }
                    _tcpClient = null; _tcpStream = null;
                    return null;
                }
            }
        }

        /// <summary>
        /// For replies two lines long, such as m; both are read so the second line is not taken as
        /// the reply to the next command.
        /// </summary>
        private (string? a, string? b) TcpCommand2(string cmd)
        {
            lock (_tcpLock)
            {
                if (_tcpStream == null) return (null, null);
                try
                {
                    byte[] outB = Encoding.ASCII.GetBytes($"{cmd}\n");
                    _tcpStream.Write(outB, 0, outB.Length);
                    var a = TcpReadLine();
                    var b = a != null ? TcpReadLine() : null;
                    if (a == null || b == null)
                    {
                        try { _tcpClient?.Close(); } catch { }
                        _tcpClient = null; _tcpStream = null;
                    }
                    return (a, b);
                }
                catch
                {
                    try { _tcpClient?.Close(); } catch { }
                    _tcpClient = null; _tcpStream = null;
                    return (null, null);
                }
            }
        }

        /// <summary>
        /// Replaces any earlier client and connects synchronously; only reads and writes get a
        /// timeout here, the connect itself does not.
        /// </summary>
        private bool TcpConnect()
        {
            lock (_tcpLock)
            {
                try
                {
                    _tcpClient?.Close();
                    _tcpClient = null; _tcpStream = null;
                    var c = new TcpClient();
                    c.Connect(_netHost, _netPort);
                    // A read that outlives the poll has to come back, or one reply
                    // eaten by the wire ends the connection until somebody closes
                    // it.
                    c.ReceiveTimeout = PollTimeoutMs;
                    c.SendTimeout = PollTimeoutMs;
                    _tcpClient = c;
                    _tcpStream = c.GetStream();
                    return true;
                }
                catch { _tcpClient = null; _tcpStream = null; return false; }
            }
        }

        private void TcpDisconnect()
        {
            lock (_tcpLock)
            {
                try { _tcpClient?.Close(); } catch { }
                _tcpClient = null; _tcpStream = null;
            }
        }

        // ---- direct rigctld poll loop ----------------------------------------

        private void PollLoopDirect(CancellationToken ct)
        {
            // Counts polls; every fifth (ticks 0, 5, 10, ...) also re-sends the cache-off and
            // reads the mode, roughly every half second at 100 ms plus command time.
            int tick = 0;
            // Mode text reported on every poll; kept between polls because it is refreshed only
            // every fifth one.
            string lastMode = "USB";

            while (!ct.IsCancellationRequested)
            {
                // Null means never connected or dropped by a failed command; reconnecting happens
                // before any poll.
                if (_tcpStream == null)
                {
                    if (!TcpConnect())
                    {
                        if (!_failureFired)
                        {
                            _failureFired = true;
                            AppLogger.Hamlib.Error($"Could not connect to rigctld at {_netHost}:{_netPort}");
                            ConnectionFailed?.Invoke(
                                $"Could not connect to rigctld at {_netHost}:{_netPort}.\n" +
                                "Check that HamlibServer is running.");
                        }
                        // Retries every 3 s; a cancel during this wait ends the loop at once.
                        try { Task.Delay(OpenTimeoutMs, ct).Wait(); } catch { return; }
                        continue;
                    }
                    // Disable rigctld's backend cache.
                    TcpCommand($"\\set_cache 0");
                }

                // A cancel during the poll wait breaks out to the closing log and TcpDisconnect
                // below.
                try { Task.Delay(_pollIntervalMs, ct).Wait(); } catch { break; }
                if (ct.IsCancellationRequested) break;

                bool fetchMode = (tick++ % 5 == 0);

                // Re-send the cache-off on a slow cadence so it sticks across
                // rigctld's own reset behaviour.
                if (fetchMode) TcpCommand($"\\set_cache 0");

                string? r = TcpCommand($"f");
                // A lost connection counts as disconnected at once, with no miss counting as in
                // the native loop.
                if (r == null)
                {
                    TcpDisconnect();
                    if (IsConnected)
                    {
                        IsConnected = false;
                        ConnectionChanged?.Invoke(false);
                    }
                    try { Task.Delay(OpenTimeoutMs, ct).Wait(); } catch { return; }
                    continue;
                }

                // rigctld returns a result code instead of a frequency when the
                // rig is not answering.
                if (r.StartsWith("RPRT") || !long.TryParse(r.Trim(), out long hz) || hz <= 0)
                {
                    // While connected, a bad answer only skips this poll and IsConnected stays
                    // true; the message is for a rig that has not answered since the client
                    // started.
                    if (!_failureFired && !IsConnected)
                    {
                        _failureFired = true;
                        AppLogger.Hamlib.Error($"Rigctld at {_netHost}:{_netPort} not responding to radio");
                        ConnectionFailed?.Invoke(
                            $"Rigctld at {_netHost}:{_netPort} is not responding to the radio.\n" +
                            "Check rig model, baud rate and cable in HamlibServer.");
                    }
                    continue;
                }

                if (fetchMode)
                {
                    var (m, _) = TcpCommand2("m");
                    // An error or empty reply leaves the previous mode in place.
                    if (m != null && !m.StartsWith("RPRT") && m.Length > 0)
                    {
                        lastMode = m.Trim();
                        _lastMode = lastMode;
                    }
                }

                // PTT state - every poll so it sees TX changes within
                // one poll cycle, both on and off.
                var pttReply = TcpCommand($"t");
                // Nonzero means transmitting; an error or unparsable reply leaves the cached PTT
                // unchanged.
                if (pttReply != null && !pttReply.StartsWith("RPRT") && int.TryParse(pttReply.Trim(), out int pttv))
                    _lastPtt = pttv != 0;

                Interlocked.Exchange(ref _lastFreqHz, hz);
                // ConnectionChanged(true) fires on the first parsed frequency, not on the TCP
                // connect.
                if (!IsConnected) { IsConnected = true; AppLogger.Hamlib.Info($"Connected: rigctld at {_netHost}:{_netPort}"); ConnectionChanged?.Invoke(true); }
                // A displayed 14074000 Hz is reported as 14.074 MHz.
                FrequencyModeChanged?.Invoke(Trv.Displayed(hz) / 1e6, lastMode);
            }

            // Reached only through the break after a cancel; a cancel during a reconnect wait
            // returns without this log.
            AppLogger.Hamlib.Info($"Disconnected: rigctld at {_netHost}:{_netPort}");
            TcpDisconnect();
        }

        // ---- native Hamlib helpers --------------------------------------------

        private static string FormatPortPath(string port)
        {
            // A port above COM9 is reached only as \\.\COMn.
            string t = port.Trim().ToUpperInvariant();
            // Only COM10 and above get the device prefix: " com12 " becomes \\.\COM12, while COM3
            // and non-COM names come back trimmed in their original case.
            if (t.StartsWith("COM") && int.TryParse(t[3..], out int n) && n >= 10)
                return @"\\.\" + t;
            return port.Trim();
        }

        private static void Conf(nint rig, string key, string val)
        {
            // A token this backend does not know looks up as 0 and the setting is skipped;
            // rig_set_conf's own result is not checked.
            int tok = HamlibNative.rig_token_lookup(rig, key);
            if (tok != 0)
                HamlibNative.rig_set_conf(rig, tok, val);
        }

        /// <summary>
        /// Runs wholly under _lock, so setters on other threads wait through the bridge wait (up to
        /// 10 s) and rig_open.
        /// </summary>
        private bool OpenRig()
        {
            lock (_lock)
            {
                // With a bridge, Hamlib is not started until the bridge reports up; its error
                // text, or a generic one, becomes LastOpenError.
                if (_bridge != null && !_bridge.WaitUp(TimeSpan.FromSeconds(10)))
                {
                    LastOpenError = _bridge.LastError.Length > 0
                        ? _bridge.LastError : "the radio did not answer";
                    return false;
                }
                // A zero handle returns false and leaves LastOpenError as it was.
                _rig = HamlibNative.rig_init(_rigModel);
                if (_rig == nint.Zero) return false;

                Conf(_rig, "rig_pathname", _bridge?.Path ?? FormatPortPath(_serial.Port));
                Conf(_rig, "serial_speed", _serial.Baud.ToString());
                Conf(_rig, "timeout", OpenTimeoutMs.ToString());
                Conf(_rig, "retry", OpenRetries.ToString());

                if (_serial.DataBits != "Default")
                    Conf(_rig, "data_bits", _serial.DataBits);

                if (_serial.StopBits != "Default")
                    Conf(_rig, "stop_bits", _serial.StopBits);

                // Conf looks every token up before it is set.
                string handshake = _serial.Handshake == "Default" ? "None" : _serial.Handshake;
                Conf(_rig, "serial_handshake", handshake);
                // Only the exact text High raises DTR or RTS; any other setting sends OFF.
                Conf(_rig, "dtr_state", _serial.Dtr == "High" ? "ON" : "OFF");
                Conf(_rig, "rts_state", _serial.Rts == "High" ? "ON" : "OFF");

                var sw = System.Diagnostics.Stopwatch.StartNew();
                int err = HamlibNative.rig_open(_rig);
                // The handle is cleaned up and zeroed so the next loop pass starts from a fresh
                // rig_init.
                if (err != HamlibNative.RIG_OK)
                {
                    // Elapsed time to one decimal, which the loop's failure message then carries.
                    LastOpenError = $"{HamlibNative.ErrorText(err)} after {sw.Elapsed.TotalSeconds:0.0} s";
                    AppLogger.Hamlib.Warn("rig_open on " + Where + " failed: " + LastOpenError);
                    HamlibNative.rig_cleanup(_rig);
                    _rig = nint.Zero;
                    return false;
                }
                AppLogger.Hamlib.Info($"rig_open on {Where} took {sw.Elapsed.TotalSeconds:0.0} s");

                // Shorter timeout for runtime polling - the poll loop needs
                // quick failure cycles on a dead port.
                Conf(_rig, "timeout", PollTimeoutMs.ToString());
                // No retries at runtime, so a missed reply costs one timeout and the loop's miss
                // counting decides when to reopen.
                Conf(_rig, "retry", "0");
                Conf(_rig, "cache_timeout", "0");
                // The port went up and everything Hamlib sent in the handful
                // of milliseconds before is still travelling.
                Thread.Sleep(75);
                // Turn Hamlib's caches off.
                try
                {
                    HamlibNative.rig_set_cache_timeout_ms(_rig, 0, 0);
                    HamlibNative.rig_set_cache_timeout_ms(_rig, 2, 0);
                }
                catch (EntryPointNotFoundException) { /* older hamlib - fallthrough */ }

                return true;
            }
        }

        private void CloseRig()
        {
            bool wasConnected;
            lock (_lock)
            {
                // Returns when already closed, so repeated calls from the loop and from Disconnect
                // do nothing.
                if (_rig == nint.Zero) return;
                HamlibNative.rig_close(_rig);
                HamlibNative.rig_cleanup(_rig);
                _rig = nint.Zero;
                wasConnected = IsConnected;
                IsConnected = false;
            }
            // Raised after the lock is released, and only if the client had been connected.
            if (wasConnected) ConnectionChanged?.Invoke(false);
        }

        private void CloseAll()
        {
            // The rigctld path has no native handle, so connection state is cleared here directly.
            if (_rigModel == 2)
            {
                var wasConnected = IsConnected;
                IsConnected = false;
                TcpDisconnect();
                if (wasConnected) ConnectionChanged?.Invoke(false);
                return;
            }
            CloseRig();
        }

        private void PollLoopHamlib(CancellationToken ct)
        {
            int tick = 0;
            // Mode value from the last mode-reading poll; 0 until the first one succeeds, which
            // MapMode shows as USB.
            ulong lastMode = 0;
            // Failed polls in a row while connected; reset by a good poll and before a reopen.
            int misses = 0;

            while (!ct.IsCancellationRequested)
            {
                // Open if not already open.
                if (_rig == nint.Zero && !OpenRig())
                {
                    if (!_failureFired)
                    {
                        _failureFired = true;
                        string detail = LastOpenError.Length > 0 ? " (" + LastOpenError + ")" : "";
                        string logMsg = $"Could not connect to radio on {Where}{detail}. Check port and settings.";
                        AppLogger.Hamlib.Error(logMsg);
                        ConnectionFailed?.Invoke(
                            $"Could not connect to radio on {Where}{detail}.\n" +
                            "Check port and settings. A Bluetooth radio must be paired, switched on and in range.");
                    }
                    // Wait before retrying port open - port may simply not exist yet.
                    try { Task.Delay(OpenTimeoutMs, ct).Wait(); } catch { return; }
                    continue;
                }

                // Poll at the configured interval.
                try { Task.Delay(_pollIntervalMs, ct).Wait(); } catch { break; }
                if (ct.IsCancellationRequested) break;

                bool fetchMode = (tick++ % 5 == 0);
                double freq = 0;
                ulong mode = 0;
                int ret1, ret2;

                lock (_lock)
                {
                    // Disconnect may have closed the handle since the check above; continue skips
                    // this poll and releases the lock.
                    if (_rig == nint.Zero) continue;

                    // Periodically ask the rig for its active VFO.
                    if (fetchMode)
                    {
                        int vfo;
                        HamlibNative.rig_get_vfo(_rig, out vfo);
                    }

                    // Hamlib gives the frequency as a double in Hz; it is truncated to long when
                    // stored.
                    ret1 = HamlibNative.rig_get_freq(_rig, HamlibNative.VFO_CURR, out freq);
                    if (fetchMode)
                        ret2 = HamlibNative.rig_get_mode(_rig, HamlibNative.VFO_CURR, out mode, out int width);
                    else
                        ret2 = HamlibNative.RIG_OK;
                }

                if (ret1 != HamlibNative.RIG_OK || ret2 != HamlibNative.RIG_OK)
                {
                    var reason = $"get_freq={HamlibNative.ErrorText(ret1)}" +
                                 (ret2 != HamlibNative.RIG_OK ? $", get_mode={HamlibNative.ErrorText(ret2)}" : "");
                    if (IsConnected)
                    {
                        // Grace only for a connected rig: with MissesBeforeReopen 3, misses 1 and
                        // 2 just skip the poll, only the first is logged, and the third falls
                        // through.
                        if (++misses < MissesBeforeReopen)
                        {
                            if (misses == 1)
                                AppLogger.Hamlib.Info($"Radio missed an answer on {Where}: {reason} - trying again");
                            continue;
                        }
                    }
                    // With a bridge the handle is not closed for misses; misses keeps growing past
                    // 3, so every later failure lands here until a good answer.
                    if (IsConnected && _bridge != null)
                    {
                        // A working bridge means this is the network or the radio
                        // busy, not a dead port: say it once, keep the
                        // connection, and recover on the first good answer.
                        if (!_lanSilent)
                        {
                            _lanSilent = true;
                            AppLogger.Hamlib.Warn(
                                $"Radio not answering on {Where}: {reason} ({MissesBeforeReopen} polls in " +
                                "a row) - keeping the connection, the network link recovers by itself");
                        }
                        continue;
                    }
                    // Without a bridge the count resets and the rig is closed; the next pass
                    // reopens it after the 3 s wait.
                    misses = 0;
                    if (IsConnected)
                        AppLogger.Hamlib.Warn($"Radio stopped answering on {Where}: {reason} ({MissesBeforeReopen} polls in a row) - reopening");
                    // A rig that opened but never answered a poll raises the failure once instead
                    // of the reopen warning.
                    if (!_failureFired && !IsConnected)
                    {
                        _failureFired = true;
                        AppLogger.Hamlib.Error($"Radio not responding on {Where} (ret1={ret1} ret2={ret2})");
                        ConnectionFailed?.Invoke(
                            $"Radio not responding on {Where}.\n" +
                            "Check rig model, baud rate and cable.");
                    }
                    CloseRig();
                    try { Task.Delay(OpenTimeoutMs, ct).Wait(); } catch { return; }
                    continue;
                }

                misses = 0;
                if (_lanSilent)
                {
                    _lanSilent = false;
                    AppLogger.Hamlib.Info("Radio answering again on " + Where);
                }

                if (fetchMode)
                {
                    lastMode = mode;
                    _lastMode = MapMode(mode);
                }

                // PTT state every poll so a transmit started elsewhere shows here.
                // ptt_get touches the rig but the connection is already open and
                // talking, and an old Hamlib simply has no function for it.
                try
                {
                    int ptt = 0;
                    int pret;
                    lock (_lock)
                    {
                        // The handle is checked again because it may have been closed after the
                        // poll's lock was released; -1 then skips the update.
                        pret = _rig != nint.Zero
                            ? HamlibNative.rig_get_ptt(_rig, HamlibNative.VFO_CURR, out ptt)
                            : -1;
                    }
                    if (pret == HamlibNative.RIG_OK) _lastPtt = ptt != 0;
                }
                catch (EntryPointNotFoundException) { /* old libhamlib-4.dll — nothing to check */ }

                Interlocked.Exchange(ref _lastFreqHz, (long)freq);
                // ConnectionChanged(true) waits for the first good poll after an open, not for
                // rig_open itself.
                if (!IsConnected) { IsConnected = true; AppLogger.Hamlib.Info($"Connected: model {_rigModel} on {Where} @ {_serial.Baud} baud"); ConnectionChanged?.Invoke(true); }
                FrequencyModeChanged?.Invoke(Trv.Displayed((long)freq) / 1e6, MapMode(lastMode));
            }

            // Reached only after a cancel during the poll wait or at a cancel check; a cancel
            // during an open or reopen wait returns without it.
            AppLogger.Hamlib.Info($"Disconnected: model {_rigModel} on {Where}");
            CloseRig();
        }

        // ---- mode helpers -----------------------------------------------------

        private static string MapMode(ulong mode)
        {
            // Bits are tested in a fixed order and the first match wins; a value matching none, 0
            // included, is shown as USB.
            if ((mode & HamlibNative.RIG_MODE_USB) != 0) return "USB";
            if ((mode & HamlibNative.RIG_MODE_LSB) != 0) return "LSB";
            if ((mode & HamlibNative.RIG_MODE_CW) != 0) return "CW";
            if ((mode & HamlibNative.RIG_MODE_CWR) != 0) return "CWR";
            if ((mode & HamlibNative.RIG_MODE_AM) != 0) return "AM";
            if ((mode & HamlibNative.RIG_MODE_FM) != 0) return "FM";
            if ((mode & HamlibNative.RIG_MODE_WFM) != 0) return "WFM";
            if ((mode & HamlibNative.RIG_MODE_RTTY) != 0) return "RTTY";
            if ((mode & HamlibNative.RIG_MODE_RTTYR) != 0) return "RTTYR";
            if ((mode & HamlibNative.RIG_MODE_PKTLSB) != 0) return "PKTLSB";
            if ((mode & HamlibNative.RIG_MODE_PKTUSB) != 0) return "PKTUSB";
            if ((mode & HamlibNative.RIG_MODE_PKTFM) != 0) return "PKTFM";
            return "USB";
        }

        /// <summary>
        /// Case-insensitive; any other name falls back to the USB value through one recursive call,
        /// so "DSB" gives RIG_MODE_USB.
        /// </summary>
        private static ulong ModeStringToRmodeT(string mode) => mode.ToUpperInvariant() switch
        {
            "USB" => HamlibNative.RIG_MODE_USB,
            "LSB" => HamlibNative.RIG_MODE_LSB,
            "CW" => HamlibNative.RIG_MODE_CW,
            "CWR" => HamlibNative.RIG_MODE_CWR,
            "AM" => HamlibNative.RIG_MODE_AM,
            "FM" => HamlibNative.RIG_MODE_FM,
            "WFM" => HamlibNative.RIG_MODE_WFM,
            "RTTY" => HamlibNative.RIG_MODE_RTTY,
            "RTTYR" => HamlibNative.RIG_MODE_RTTYR,
            "PKTLSB" => HamlibNative.RIG_MODE_PKTLSB,
            "PKTUSB" => HamlibNative.RIG_MODE_PKTUSB,
            "PKTFM" => HamlibNative.RIG_MODE_PKTFM,
            _ => ModeStringToRmodeT("USB"),
        };
    }
}
