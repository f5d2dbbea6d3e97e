using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using ShackAssistant.Helpers.IcomLan;
using ShackAssistant.Helpers.YaesuLan;

namespace ShackAssistant.Helpers;

public sealed class HamlibClient : IDisposable
{
    private readonly int _rigModel;
    private readonly HamlibSerialConfig _serial;
    private readonly string _netHost;
    private readonly int _netPort;
    private readonly int _pollIntervalMs;

    private TcpClient? _tcpClient;

    private nint _rig = IntPtr.Zero;
    private readonly object _lock = new();
    private readonly object _tcpLock = new();
    private CancellationTokenSource? _cts;
    private Task? _pollTask;
    private bool _disposed;
    /// <summary>
    /// A latch: ConnectionFailed fires at most once per client, and nothing clears it.
    /// </summary>
    private bool _failureFired;
    /// <summary>
    /// Rig-side Hz, written by callers and the poll thread, hence Interlocked.
    /// </summary>
    private long _lastFreqHz;
    private volatile bool _lastPtt;
    private volatile string _lastMode = "USB";
    private NetworkStream? _tcpStream;

    // 3 s: an Icom LAN rig wakes on demand and answers ~1 s later; 1.4 s lost it.
    private const int OpenTimeoutMs = 3000;
    private const int OpenRetries = 2;
    // 2 s per poll command once the rig is open
    private const int PollTimeoutMs = 2000;

    /// Hamlib's answer when the rig refuses a command (-RIG_ERJCTED)
    private const int RigErrRejected = -9;

    /// Length of a CI-V 07 D2 reply: FE FE E0 addr 07 D2 nn FD
    private const int D2ReplyLength = 8;

    /// Whether the rig is in satellite mode. Asked once per connection,
    /// again when a poll is refused and periodically while connected.
    private bool _satMode;
    private bool _satAsked;
    private bool _satWarned;

    /// The CI-V address Hamlib assigned to this rig, so a band can be
    /// read directly (07 D2)
    private byte _civAddr;

    /// What was last read for the SUB receiver in satellite mode
    private long _satSubHz;

    /// What was last read for the MAIN receiver in satellite mode
    private long _satMainHz;
    /// <summary>
    /// What was last sent through SatelliteChanged, so it fires only on a change.
    /// </summary>
    private bool _satShownOn;
    private long _satShownRx;

    /// Whether the CI-V bus echoes our frames back before the answer
    private bool _civEcho;
    /// <summary>
    /// Refused band selects are logged once until one is accepted.
    /// </summary>
    private bool _otherWarned;

    /// Misses in a row before the port is given up on -- one lost datagram costs nothing
    internal const int MissesBeforeReopen = 3;

    /// The network link is silent and that has been logged once
    private bool _lanSilent;

    /// The last raw answer to a 07 D2 read, for the log
    private string _lastD2Raw = "";

    public bool IsConnected { get; private set; }

    /// The transverter being translated -- `Transverter.Off` passes the frequency through
    internal Transverter Trv { get; set; } = Transverter.Off;

    /// Band check that every frequency sent to the rig passes through;
    /// a frequency outside every band is refused before it reaches the rig.
    public Func<long, bool>? InAnyBand { get; set; }
    /// <summary>
    /// Why the last open failed, added to the failure message; empty when not known.
    /// </summary>
    internal string LastOpenError = "";
    public event Action<string>? FrequencyRefused;

    /// The frequency the dial would *show*; with a transverter this is not the rig's one
    public long LastFrequencyHz => Trv.Displayed(Interlocked.Read(ref _lastFreqHz));

    /// The frequency the rig itself reports
    public long LastRigFrequencyHz => Interlocked.Read(ref _lastFreqHz);

    public string LastMode => _lastMode;

    public event Action<double, string>? FrequencyModeChanged;
    public event Action<bool>? ConnectionChanged;
    public event Action<string>? ConnectionFailed;

    /// An Icom rig on the network instead of a serial port
    public IcomLanConfig? Lan { get; set; }

    /// A Yaesu rig behind an SCU-LAN10 interface
    public ScuConfig? Scu { get; set; }

    /// <summary>
    /// True only when Start built a bridge, which it never does for rigctld.
    /// </summary>
    private bool OverLan => _bridge is not null || _scu is not null;

    private string Where => Lan is not null ? "Icom LAN " + Lan.Host
        : Scu is not null ? "SCU-LAN10 " + Scu.Host
        : _serial.Port;

    public HamlibClient(int rigModel, HamlibSerialConfig serial,
                        string netHost, int netPort,
                        int pollIntervalMs = 100)
    {
        _rigModel = rigModel;
        _serial = serial;
        _netHost = netHost;
        _netPort = netPort;
        _pollIntervalMs = pollIntervalMs;
    }

    /// An Icom rig over the network; Hamlib talks to it through the port the bridge provides.
    private IcomLanBridge? _bridge;

    /// A Yaesu rig behind an SCU-LAN10 interface; the rig's own COM port is passed through.
    private YaesuLanBridge? _scu;


    public void Start()
    {
        _cts = new CancellationTokenSource();
        // Hamlib model 2 is rigctld over the network. No bridge is built for it and the
        // text-protocol loop runs instead.
        if (Lan is not null && _rigModel != 2)
            _bridge = new IcomLanBridge(Lan);
        else if (Scu is not null && _rigModel != 2)
            _scu = new YaesuLanBridge(Scu);
        // The loop runs on the thread pool, and the events are raised from that thread.
        _pollTask = Task.Run(() =>
        {
            if (_rigModel == 2) PollLoopDirect(_cts.Token);
            else PollLoopHamlib(_cts.Token);
        });
    }

    public void Disconnect()
    {
        _cts?.Cancel();
        _bridge?.Dispose();
        _scu?.Dispose(); // before the wait and the close, whichever takes longest
        // The wait is capped at 4 s; CloseAll runs even if the loop has not ended by then.
        try { _pollTask?.Wait(4000); } catch { }
        CloseAll();
        _bridge = null;
        _scu = null;
    }

    public void Dispose()
    {
        // Disconnect may run repeatedly; Dispose runs it only once.
        if (_disposed) return;
        _disposed = true;
        Disconnect();
    }

    /// Hz is what the dial points at; the rig gets translated on the way out
    public bool SetFrequency(long hz)
    {
        // Band validation is based on the displayed frequency, before any
        // transverter translation
        TrvSend send = Trv.ToRig(hz, InAnyBand);
        // A refused frequency is logged, raised through FrequencyRefused and never sent; false is
        // returned.
        if (!send.Send) { AppLogger.Hamlib.Warn("Set frequency refused: " + send.Refused); FrequencyRefused?.Invoke(send.Refused); return false; }
        long rig = send.RigHz;
        if (send.Translated)
            AppLogger.Hamlib.Info($"Set {Transverter.MhzExact(hz)} MHz -> rig {Transverter.MhzExact(rig)} MHz" +
                     (Trv.IsQo100 ? $" (QO-100, offset {Transverter.FormatOffsetMhz(Trv.OffsetHz)})" : $" (TRV {Transverter.FormatOffsetMhz(Trv.OffsetHz)})"));
        return SetRigFrequency(rig);
    }

    private bool SetRigFrequency(long hz)
    {
        // Stored before sending, even if the rig refuses. The next poll replaces it with what the
        // rig reports.
        Interlocked.Exchange(ref _lastFreqHz, hz);
        if (_rigModel == 2)
        {
            var r = TcpCommand($"F {hz}");
            return r != null && r.StartsWith("RPRT 0");
        }
        lock (_lock)
        {
            if (_rig == IntPtr.Zero) return false;
            int ret = HamlibNative.rig_set_freq(_rig, HamlibNative.RIG_VFO_CURRENT, hz);
            return ret == 0;
        }
    }
    public void SetPtt(bool on)
    {
        // Set before keying, so ReadOtherBand already holds off. A bridge that cannot key falls
        // through to Hamlib.
        _lastPtt = on;
        // Over the LAN the bridge keys the rig itself when it can.
        if (_bridge is not null && _bridge.SetPtt(on)) return;
        if (_rigModel == 2)
            TcpCommand($"T {(on ? 1 : 0)}");
        else lock (_lock)
        {
            if (_rig == IntPtr.Zero) return;
            try
            {
                HamlibNative.rig_set_ptt(_rig, HamlibNative.RIG_VFO_CURRENT, on ? 1 : 0);
            }
            catch (EntryPointNotFoundException) { /* optional function */ }
        }
    }

    /// Whether the rig is keyed, as last set or polled
    public bool GetPtt() => _lastPtt;


    /// Stop a voice memory playing on the rig. `null` on success or the
    /// error as text.
    public string? StopVoiceMem()
    {
        if (_rigModel == 2)
            return "a rig over rigctld has no stop-voice command in the protocol";
        lock (_lock)
        {
            if (_rig == IntPtr.Zero) return "the rig is not connected";
            try
            {
                int e = HamlibNative.rig_stop_voice_mem(_rig, HamlibNative.RIG_VFO_CURRENT);
                return e == 0 ? null : $"Hamlib returned {e}";
            }
            catch (EntryPointNotFoundException)
            {
                return "this Hamlib has no rig_stop_voice_mem — update it under Settings -> Rig Options";
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }
    }

    /// Set or clear split operation. When `on` and `txHz > 0` the transmit
    /// frequency is set too.
    ///
    /// Returns an error message, or `null` where it worked.
    public string? SetSplit(bool on, long txHz)
    {
        // The VFO actually used for transmit must pass the gate too
        if (on && txHz > 0)
        {
            var send = Trv.ToRig(txHz, InAnyBand);
            if (!send.Send) { AppLogger.Hamlib.Warn("Split transmit frequency refused: " + send.Refused); FrequencyRefused?.Invoke(send.Refused); return send.Refused; }
            // From here on txHz is the rig-side frequency after transverter translation.
            txHz = send.RigHz;
        }
        if (_rigModel == 2)
        {
            var vfo = TcpCommand(on ? "S 1 VFOB" : "S 0 VFOA");
            if (vfo == null) return "the rig did not answer";
            if (!vfo.StartsWith("RPRT 0")) return "rigctld says " + vfo;
            // Split off, or no transmit frequency given, changes only the split state.
            if (!on || txHz <= 0) return null;
            // The TX frequency goes with `I` (set_split_freq), not `F`.
            var f = TcpCommand("I " + txHz);
            if (f == null) return "the rig did not answer";
            return f.StartsWith("RPRT 0") ? null : "rigctld says " + f;
        }
        lock (_lock)
        {
            if (_rig == IntPtr.Zero) return "the rig is not connected";
            try
            {
                // On sets VFO B as the transmit VFO; off names VFO A.
                int e = HamlibNative.rig_set_split_vfo(
                    _rig, HamlibNative.RIG_VFO_CURRENT, on ? 1 : 0,
                    on ? HamlibNative.RIG_VFO_B : HamlibNative.RIG_VFO_A);
                if (e != 0) return $"Hamlib returned {e}";
                if (!on || txHz <= 0) return null;
                e = HamlibNative.rig_set_split_freq(_rig, HamlibNative.RIG_VFO_CURRENT, txHz);
                return e == 0 ? null : $"Hamlib returned {e} for the transmit frequency";
            }
            catch (EntryPointNotFoundException) { return "this Hamlib cannot do split - update it under Settings -> Rig Options"; }
            catch (Exception ex) { return ex.Message; }
        }
    }

    /// Split as the rig reports it, with the transmit VFO in rigctld's words; null where the
    /// rig does not answer.
    public (bool On, string TxVfo)? GetSplit()
    {
        if (_rigModel == 2)
            return TcpCommand2("s") is ({ } on and ("0" or "1"), { } tx) ? (on == "1", tx) : null;
        lock (_lock)
        {
            if (_rig == IntPtr.Zero) return null;
            try
            {
                return HamlibNative.rig_get_split_vfo(_rig, HamlibNative.RIG_VFO_CURRENT, out int on, out int tx) == 0
                    ? (on != 0, tx == HamlibNative.RIG_VFO_B ? "VFOB" : "VFOA") : null;
            }
            catch (EntryPointNotFoundException) { return null; }
        }
    }

    /// Whether the rig is reached through rigctld.
    public bool IsNetworkRig => _rigModel == 2;

    /// Bytes to the rig and what it sent back. Fills `reply` and `length`
    /// with what came back. `exactLength > 0` names how many bytes the
    /// answer takes; otherwise the read stops at the command's last byte.
    public string? SendRawRead(byte[] bytes, out byte[]? reply, out int length,
        int exactLength = 0)
    {
        reply = null; length = 0;
        if (bytes == null || bytes.Length == 0) return "there are no bytes to send";
        if (_rigModel == 2) return "not over rigctld";
        lock (_lock)
        {
            if (_rig == IntPtr.Zero) return "the rig is not connected";
            try
            {
                // Read an exact length when one is named, or up to the
                // terminator with space to spare.
                var buf = new byte[exactLength > 0 ? exactLength + 1 : 64];
                // A CI-V command ends in FD, so without an exact length the read stops at the
                // reply's FD.
                int r = HamlibNative.rig_send_raw(_rig, bytes, bytes.Length, buf, buf.Length,
                    exactLength > 0 ? null : [bytes[^1], 0]);
                if (r < 0) return $"Hamlib returned {r}";
                // Clamped so a count larger than the buffer never reaches AnswerOf or the caller.
                reply = buf; length = Math.Min(r, buf.Length);
                // Only CI-V replies are decoded. For other protocols null is returned with the
                // bytes in reply.
                return CatCommand.IsCiv(bytes) ? CatCommand.AnswerOf(buf, length) : null;
            }
            catch (EntryPointNotFoundException)
            {
                return "this Hamlib has no rig_send_raw - update it under Settings -> Rig Options";
            }
            catch (Exception ex) { return ex.Message; }
        }
    }

    /// Bytes straight onto the port. `null` on success or the error as text.
    public string? SendRaw(byte[] bytes, bool readReply)
    {
        if (bytes == null || bytes.Length == 0) return "there are no bytes to send";
        if (_rigModel == 2)
        {
            // Takes the same lock as TcpCommand and reads until rigctld
            // reports a result.
            lock (_tcpLock)
            {
                if (_tcpStream == null) return "the rig is not connected";
                try
                {
                    var txt = Encoding.ASCII.GetBytes(CatCommand.RigctlLine(bytes) + "\n");
                    _tcpStream.Write(txt, 0, txt.Length);
                    // At most eight lines are read. rigctld ends each answer with an RPRT line,
                    // and only that line decides the result.
                    for (int i = 0; i < 8; i++)
                    {
                        var line = TcpReadLine();
                        // Dropping the stream makes the poll loop reconnect and send \set_cache 0
                        // again.
                        if (line == null) { try { _tcpClient?.Close(); } catch { } _tcpClient = null; _tcpStream = null; return "rigctld did not answer"; }
                        if (line.StartsWith("RPRT", StringComparison.Ordinal))
                            return line == "RPRT 0" ? null : "rigctld says " + line;
                    }
                    return "rigctld kept talking";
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
            if (_rig == IntPtr.Zero) return "the rig is not connected";
            try
            {
                var buf = readReply ? new byte[64] : null;
                int r = HamlibNative.rig_send_raw(_rig, bytes, bytes.Length, buf,
                    buf != null ? buf.Length : 0, readReply ? [bytes[^1], 0] : null);
                if (r < 0) return $"Hamlib returned {r}";
                return CatCommand.AnswerOf(buf, r);
            }
            catch (EntryPointNotFoundException)
            {
                return "this Hamlib has no rig_send_raw — update it under Settings -> Rig Options";
            }
            catch (Exception ex) { return ex.Message; }
        }
    }

    public bool SetMode(string mode, int passband = -1)
    {
        // Remembered even if the rig refuses, so LastMode shows the request until the next mode
        // poll.
        _lastMode = mode.ToUpperInvariant();
        if (_rigModel == 2)
        {
            int w = Width(passband);
            var r = TcpCommand($"M {mode.ToUpperInvariant()} {w}");
            return r != null && r.StartsWith("RPRT 0");
        }
        var rmode = ModeStringToRmodeT(mode);
        if (rmode == 0) return false;
        lock (_lock)
        {
            if (_rig == IntPtr.Zero) return false;
            int width = Width(passband);
            int ret = HamlibNative.rig_set_mode(_rig, HamlibNative.RIG_VFO_CURRENT, rmode, width);
            return ret == 0;
        }
    }

    /// Passband width, or `-1` (= keep the current one)
    internal static int Width(int passband) => passband > 0 ? passband : -1;

    // ── TCP mode (rigctld client) ───────────────────────────────────

    private string? TcpReadLine()
    {
        var sb = new StringBuilder();
        try
        {
            int b;
            // ReadByte gives -1 at end of stream, and a 0 byte also ends the loop. A receive
            // timeout throws and is caught, so every failure comes back as null.
            while ((b = _tcpStream!.ReadByte()) > 0)
            {
                if (b == '\n') return sb.ToString().TrimEnd('\r');
                sb.Append((char)b);
            }
            return null;
        }
        catch { return null; }
    }

    private string? TcpCommand(string cmd)
    {
        lock (_tcpLock)
        {
            if (_tcpStream == null) return null;
            try
            {
                var data = Encoding.ASCII.GetBytes(cmd + "\n");
                _tcpStream.Write(data, 0, data.Length);
                string? line = TcpReadLine();
                // No answer means the link is unusable. Clearing the stream makes PollLoopDirect
                // reconnect on its next pass.
                if (line == null)
                {
                    try { _tcpClient?.Close(); } catch { }
                    _tcpClient = null;
                    _tcpStream = null;
                }
                return line;
            }
            catch
            {
                try { _tcpClient?.Close(); } catch { }
                _tcpClient = null;
                _tcpStream = null;
                return null;
            }
        }
    }

    // A command whose answer takes two lines, e.g. `m` (mode and passband).
    private (string? first, string? second) TcpCommand2(string cmd)
    {
        lock (_tcpLock)
        {
            if (_tcpStream == null) return (null, null);
            try
            {
                var data = Encoding.ASCII.GetBytes(cmd + "\n");
                _tcpStream.Write(data, 0, data.Length);
                string? first = TcpReadLine();
                // The second line is read only if the first came. If either is missing the
                // connection is dropped.
                string? second = first != null ? TcpReadLine() : null;
                if (first == null || second == null)
                {
                    try { _tcpClient?.Close(); } catch { }
                    _tcpClient = null;
                    _tcpStream = null;
                }
                return (first, second);
            }
            catch
            {
                try { _tcpClient?.Close(); } catch { }
                _tcpClient = null;
                _tcpStream = null;
                return (null, null);
            }
        }
    }

    private bool TcpConnect()
    {
        lock (_tcpLock)
        {
            try
            {
                _tcpClient?.Close();
                _tcpClient = null;
                _tcpStream = null;
                var client = new TcpClient();
                client.Connect(_netHost, _netPort);
                // Timeouts are set after Connect, so they bound each command but not the connect
                // itself.
                client.ReceiveTimeout = PollTimeoutMs;
                client.SendTimeout = PollTimeoutMs;
                _tcpClient = client;
                _tcpStream = client.GetStream();
                return true;
            }
            catch
            {
                _tcpClient = null;
                _tcpStream = null;
                return false;
            }
        }
    }

    /// Thread safe: it runs on the polling thread and on app exit,
    /// under the same lock as `TcpCommand` and `TcpConnect`.
    private void TcpDisconnect()
    {
        lock (_tcpLock)
        {
            try { _tcpClient?.Close(); } catch { }
            _tcpClient = null;
            _tcpStream = null;
        }
    }

    private void PollLoopDirect(CancellationToken ct)
    {
        int tick = 0;
        string lastMode = "USB";

        while (!ct.IsCancellationRequested)
        {
            // Any failed command nulls _tcpStream, so this is also the reconnect path.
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
                    try { Task.Delay(OpenTimeoutMs, ct).Wait(); } catch { return; }
                    continue;
                }
                // Switch rigctld's cache off for each new connection
                TcpCommand("\\set_cache 0");
            }

            try { Task.Delay(_pollIntervalMs, ct).Wait(); } catch { break; }
            if (ct.IsCancellationRequested) break;

            // At the default 100 ms the mode and the cache setting are refreshed every fifth poll,
            // about every 500 ms plus command time.
            bool modeTick = (tick++ % 5 == 0);
            if (modeTick) TcpCommand("\\set_cache 0");

            string? freqStr = TcpCommand("f");
            if (freqStr == null)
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

            // An RPRT line means rigctld answered but the radio did not. The TCP connection is
            // kept and the next poll tries again.
            if (freqStr.StartsWith("RPRT") || !long.TryParse(freqStr.Trim(), out long freq) || freq <= 0)
            {
                // Reported only while never connected, and at most once per client, since
                // _failureFired is never cleared.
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

            // The first line of the answer to `m` is the mode
            if (modeTick)
            {
                // The passband on the second line must still be read, so it is not taken as the
                // answer to the next command.
                var (m, _) = TcpCommand2("m");
                if (m != null && !m.StartsWith("RPRT") && m.Length > 0)
                { lastMode = m.Trim(); _lastMode = lastMode; }
            }
            string? pt = TcpCommand("t");
            if (pt != null && !pt.StartsWith("RPRT") && int.TryParse(pt.Trim(), out int pv))
                _lastPtt = pv != 0;

            // Stored as the rig's own Hz; the transverter offset is applied only for display.
            Interlocked.Exchange(ref _lastFreqHz, freq);

            if (!IsConnected)
            {
                IsConnected = true;
                AppLogger.Hamlib.Info($"Connected: rigctld at {_netHost}:{_netPort}");
                ConnectionChanged?.Invoke(true);
            }

            // The UI gets the frequency as translated by the transverter
            FrequencyModeChanged?.Invoke(Trv.Displayed(freq) / 1e6, lastMode);
        }

        AppLogger.Hamlib.Info($"Disconnected: rigctld at {_netHost}:{_netPort}");
        TcpDisconnect();
    }

    // ── Locally run poll loop (rig_open / rig_get_freq) ─────────────

    /// Hamlib takes the device path as-is. COM10+ must be
    /// given in the Win32 namespace form `\\.\COM11`.
    private static string FormatPortPath(string port)
    {
        string normalized = port.Trim().ToUpperInvariant();
        // Example: " com12 " becomes \\.\COM12. COM3 or a device path comes back trimmed, with its
        // case unchanged.
        if (normalized.StartsWith("COM") && int.TryParse(normalized[3..], out int number) && number >= 10)
            return @"\\.\" + normalized;
        return port.Trim();
    }

    private static void Conf(nint rig, string key, string val)
    {
        // A token of 0 means this backend has no such setting; it is skipped, not an error.
        int tok = HamlibNative.rig_token_lookup(rig, key);
        if (tok != 0) HamlibNative.rig_set_conf(rig, tok, val);
    }

    private bool OpenRig()
    {
        // Over LAN the bridge opens the radio's own session first and
        // hands Hamlib a port that keeps that session open.
        lock (_lock)
        {
            // Both waits come before rig_init, so Hamlib never opens a bridge port that is not up
            // yet.
            if (_bridge is not null && !_bridge.WaitUp(TimeSpan.FromSeconds(10)))
            { LastOpenError = _bridge.LastError.Length > 0 ? _bridge.LastError : "the radio did not answer"; return false; }
            if (_scu is not null && !_scu.WaitUp(TimeSpan.FromSeconds(10)))
            { LastOpenError = _scu.LastError.Length > 0 ? _scu.LastError : "the SCU-LAN10 did not answer"; return false; }
            // Everything below holds _lock, so no other call can use _rig before it is configured
            // and open.
            _rig = HamlibNative.rig_init(_rigModel);
            if (_rig == IntPtr.Zero) return false;

            Conf(_rig, "rig_pathname",  _bridge?.Path ?? _scu?.Path ?? FormatPortPath(_serial.Port));
            Conf(_rig, "serial_speed",  _serial.Baud.ToString());
            // Open gets the longer timeout and retries. The polling values are set only after a
            // successful open.
            Conf(_rig, "timeout",       OpenTimeoutMs.ToString());
            Conf(_rig, "retry",         OpenRetries.ToString());
            if (_serial.DataBits != "Default") Conf(_rig, "data_bits",  _serial.DataBits);
            if (_serial.StopBits != "Default") Conf(_rig, "stop_bits",  _serial.StopBits);
            string hs = _serial.Handshake == "Default" ? "None" : _serial.Handshake;
            Conf(_rig, "serial_handshake", hs);
            Conf(_rig, "dtr_state", _serial.Dtr == "High" ? "ON" : "OFF");
            Conf(_rig, "rts_state", _serial.Rts == "High" ? "ON" : "OFF");

            var opened = System.Diagnostics.Stopwatch.StartNew();
            int ret = HamlibNative.rig_open(_rig);
            if (ret != 0)
            {
                LastOpenError = $"{HamlibNative.ErrorText(ret)} after {opened.Elapsed.TotalSeconds:0.0} s";
                AppLogger.Hamlib.Warn($"rig_open on {Where} failed: {LastOpenError}");
                // Cleaned up and zeroed, so the poll loop retries a fresh rig_init after
                // OpenTimeoutMs.
                HamlibNative.rig_cleanup(_rig);
                _rig = IntPtr.Zero;
                return false;
            }
            AppLogger.Hamlib.Info($"rig_open on {Where} took {opened.Elapsed.TotalSeconds:0.0} s");
            Conf(_rig, "timeout", PollTimeoutMs.ToString());
            // No Hamlib retries while polling. The poll loop counts misses itself and reopens
            // after MissesBeforeReopen.
            Conf(_rig, "retry", "0");
            // "0" switches Hamlib's cache off entirely
            Conf(_rig, "cache_timeout", "0");
            // Some models drop what is sent right after open
            Thread.Sleep(75);
            try
            {
                HamlibNative.rig_set_cache_timeout_ms(_rig, 0, 0); // RIG_CACHE_ALL
                HamlibNative.rig_set_cache_timeout_ms(_rig, 2, 0); // RIG_CACHE_VFO
            }
            catch (EntryPointNotFoundException)
            {
                // not in every Hamlib; the cache_timeout setting above covers it
            }
            // Read after every open. 0 disables every direct CI-V read (07 D2, band select).
            _civAddr = CivAddressOf(_rig);
            // A newly opened link looks at satellite mode and the bus again
            _satSubHz = 0;
            _satWarned = false;
            _satMode = false;
            _civEcho = false;
            _nextOther = DateTime.MinValue;
            _otherWarned = false;
            AskSatMode("after rig_open");
            return true;
        }
    }

    /// `true` if the rig advertises RIG_FUNC_SATMODE and is in it. `false`
    /// where it does not or cannot say. Every change is logged.
    private bool AskSatMode(string when)
    {
        // Callers hold _lock. Logging compares with the previous _satMode, so only changes are
        // logged.
        try
        {
            if (_rig == IntPtr.Zero) return false;
            if (HamlibNative.rig_get_func(_rig, HamlibNative.RIG_VFO_CURRENT,
                HamlibNative.RIG_FUNC_SATMODE, out int on) != 0) return false;
            if (on != 0 && !_satMode)
                AppLogger.Hamlib.Info($"Satellite mode is ON on {Where} ({when}) - Hamlib now reads frequency and mode without 0x25/0x26, which the rig refuses in satellite mode");
            else if (on == 0 && _satMode)
                AppLogger.Hamlib.Info($"Satellite mode is OFF on {Where} ({when})");
            _satMode = on != 0;
            return _satMode;
        }
        catch (EntryPointNotFoundException) { return false; }
        catch (Exception ex)
        {
            AppLogger.Hamlib.Warn($"Satellite mode check on {Where}: {ex.Message}");
            return false;
        }
    }

    /// The MAIN receiver's frequency in satellite mode, 0 otherwise
    public long LastRxFrequencyHz => _satMode ? Interlocked.Read(ref _satMainHz) : 0;

    /// Satellite mode came on or went off, with the MAIN receiver's
    /// frequency -- `false, 0` on the way out.
    public event Action<bool, long>? SatelliteChanged;

    /// The CI-V address the rig listens to, from Hamlib's `civaddr`
    /// setting. `0` where there is none (Yaesu etc.) or it is not a valid
    /// CI-V address.
    private static byte CivAddressOf(nint rig)
    {
        try
        {
            int t = HamlibNative.rig_token_lookup(rig, "civaddr");
            // A token of 0 or less means the backend has no civaddr setting.
            if (t <= 0) return 0;
            var sb = new StringBuilder(32);
            if (HamlibNative.rig_get_conf2(rig, t, sb, sb.Capacity) != 0) return 0;
            string s = sb.ToString().Trim();
            // The address may come as hex with 0x or as decimal. Anything that does not parse
            // throws and becomes 0.
            int n = s.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
                ? Convert.ToInt32(s[2..], 16) : int.Parse(s, System.Globalization.CultureInfo.InvariantCulture);
            return n > 0 && n < CatCommand.Pc ? (byte)n : (byte)0; // not 0xE0, that is the PC
        }
        catch { return 0; }
    }

    /// Which receiver is selected: 0 main, 1 sub, -1 if unknown.
    /// `_lastD2Raw` keeps what came back, so a log line explains itself.
    private int ReadSelectedBand()
    {
        if (_civAddr == 0)
        { _lastD2Raw = "no CI-V address"; return -1; }
        byte[] ask = [0xFE, 0xFE, _civAddr, CatCommand.Pc, 0x07, 0xD2, CatCommand.CivEnd];
        var got = new List<byte>();
        // With a known echo, echo and reply are read together: 7 + 8 = 15 bytes. Otherwise the
        // read stops at the first FD, which may be only the echo.
        RawInto(ask, got, _civEcho ? ask.Length + D2ReplyLength : 0);
        int band = SelectedBandIn(got, _civAddr);
        // Only our frame came back, so the reply is read again and appended. The scan finds it
        // past the echo bytes.
        if (band < 0 && got.Count >= ask.Length && got.Take(ask.Length).SequenceEqual(ask))
        {
            NoteEcho();
            RawInto(ask, got, ask.Length + D2ReplyLength);
            band = SelectedBandIn(got, _civAddr);
        }
        _lastD2Raw = got.Count == 0 ? "nothing" : Convert.ToHexString(got.ToArray());
        return band;
    }

    /// Sends bytes and puts what came back on the end of `into`
    private void RawInto(byte[] ask, List<byte> into, int exactLength = 0)
    {
        SendRawRead(ask, out var raw, out int n, exactLength);
        if (raw != null && n > 0) into.AddRange(raw.AsSpan(0, Math.Min(n, raw.Length)).ToArray());
    }

    /// The bus echoes our frames, so from now on echo and answer are read
    /// in one go. Logged once.
    private void NoteEcho()
    {
        if (!_civEcho)
            AppLogger.Hamlib.Info($"CI-V on {Where}: the bus echoes our frames - reading echo + answer in one go from now on");
        _civEcho = true;
    }

    /// Body of one CI-V frame in -> the body of its answer out, or `null`.
    private byte[]? Civ(byte[] body, int answerLen)
    {
        if (_civAddr == 0) return null;
        var frame = new byte[] { 0xFE, 0xFE, _civAddr, CatCommand.Pc }
            .Concat(body).Append(CatCommand.CivEnd).ToArray();
        var got = new List<byte>();
        // Without a known echo the read stops at the first FD, the last byte of the frame.
        RawInto(frame, got, _civEcho ? frame.Length + answerLen : 0);
        var ans = AnswerIn(got, _civAddr, body[0]);
        // Only our own frame came back: the bus echoes, so read echo and
        // answer together.
        if (ans == null && got.Count >= frame.Length && got.Take(frame.Length).SequenceEqual(frame))
        {
            NoteEcho();
            got.Clear();
            RawInto(frame, got, frame.Length + answerLen);
            ans = AnswerIn(got, _civAddr, body[0]);
        }
        return ans;
    }

    /// The body of the first frame from the rig to the PC that answers
    /// `cmd`, or an OK/NG acknowledgement; the echo of our own frame is skipped.
    internal static byte[]? AnswerIn(IReadOnlyList<byte> b, byte addr, byte cmd)
    {
        // A frame needs at least six bytes from i: FE FE, destination, source, one body byte and
        // FD. Our own echo is addressed to the rig, fails the destination test and is skipped.
        for (int i = 0; i + 5 < b.Count; i++)
        {
            if (b[i] != 0xFE || b[i + 1] != 0xFE || b[i + 2] != CatCommand.Pc || b[i + 3] != addr) continue;
            int j = i + 4;
            while (j < b.Count && b[j] != CatCommand.CivEnd) j++;
            // An unterminated frame ends the search instead of moving on, so a cut-off read gives
            // null.
            if (j >= b.Count) return null;
            var body = b.Skip(i + 4).Take(j - i - 4).ToArray();
            // An OK or NG acknowledgement is accepted whatever command was asked.
            if (body.Length > 0 && (body[0] == cmd
                || body[0] is CatCommand.Ack or CatCommand.Rejected))
                return body;
        }
        return null;
    }

    /// BCD, least significant byte first, as Hz. `-1` where a digit is not BCD.
    internal static long BcdHz(ReadOnlySpan<byte> b)
    {
        // Each byte holds two decimal digits, tens in the high nibble. Example: 00 50 14 07 00
        // gives 0 + 50×100 + 14×10 000 + 7×1 000 000 = 7 145 000 Hz.
        long hz = 0, mult = 1;
        foreach (byte p in b)
        {
            int lo = p & 0x0F, hi = p >> 4;
            if (lo > 9 || hi > 9) return -1;
            hz += (lo + hi * 10) * mult;
            mult *= 100;
        }
        return hz;
    }

    /// In satellite mode the unselected receiver is read by selecting it,
    /// reading its frequency and selecting the original one again -- at
    /// most once every two seconds.
    private DateTime _nextOther = DateTime.MinValue;

    private void ReadOtherBand(int selected)
    {
        byte[] Select(int band) => [0x07, band == 0 ? (byte)0xD0 : (byte)0xD1];
        string Name(int band) => band == 0 ? "MAIN" : "SUB";
        // An unknown selection (-1) or no CI-V address means nothing is switched.
        if (_civAddr == 0 || selected is not (0 or 1)) return;
        if (DateTime.UtcNow < _nextOther) return;
        // C# locks are re-entrant, so the Civ calls below take _lock again through SendRawRead on
        // this same thread without blocking.
        lock (_lock)
        {
            // Not while transmitting
            if (_rig == IntPtr.Zero || _lastPtt) return;
            // The next attempt is scheduled before this one, so a refused select also waits two
            // seconds.
            _nextOther = DateTime.UtcNow.AddSeconds(2);
            int other = 1 - selected;
            // FE FE, two addresses, one status byte and FD make 6. With the echo the exact read is
            // 7 + 6 = 13.
            var got = Civ(Select(other), 6); // FB, or FA on refusal
            // Anything but a single FB, including no answer, counts as refused. It is logged once
            // until a select succeeds.
            if (got == null || got.Length != 1 || got[0] != CatCommand.Ack)
            {
                if (!_otherWarned)
                    AppLogger.Hamlib.Info($"Satellite mode on {Where}: selecting {Name(other)} to read it was not accepted ({Hex(got)}) - checking satellite mode");
                _otherWarned = true;
                AskSatMode("a band select was refused");
                return;
            }
            _otherWarned = false;
            try
            {
                // FE FE, two addresses, 03, five BCD bytes and FD make 11. With the echo 6 + 11 =
                // 17 bytes are read.
                var f = Civ([0x03], 11); // frequency of the selected receiver
                // The body is 03 plus five BCD bytes, so any other length is not a frequency.
                if (f != null && f.Length == 6 && f[0] == 0x03)
                {
                    long hz = BcdHz(f.AsSpan(1, 5));
                    if (hz > 0)
                    {
                        // MAIN is written through Interlocked because LastRxFrequencyHz reads it
                        // from other threads.
                        if (other == 1) _satSubHz = hz;
                        else Interlocked.Exchange(ref _satMainHz, hz);
                        return;
                    }
                }
                AppLogger.Hamlib.Warn($"Satellite mode on {Where}: reading {Name(other)} gave {Hex(f)}");
            }
            finally
            {
                // The original receiver is selected again, even after an exception
                Civ(Select(selected), 6);
                // 07 D2 confirms the select took effect. A wrong or missing answer gets one more
                // select, then only a log line.
                if (ReadSelectedBand() != selected)
                {
                    Civ(Select(selected), 6); // one more try, but only once
                    if (ReadSelectedBand() != selected)
                        AppLogger.Hamlib.Warn($"Satellite mode on {Where}: could not select {Name(selected)} again (07 D2 read: {_lastD2Raw})");
                }
            }
        }
    }

    private static string Hex(byte[]? b) => b != null ? Convert.ToHexString(b) : "no answer";

    /// Which receiver is selected, from the answer to `07 D2`. `-1` if it
    /// did not answer.
    internal static int SelectedBandIn(IReadOnlyList<byte> b, byte addr)
    {
        // i + 7 < Count requires all eight bytes of the reply. The band byte must be 0 or 1, or
        // the frame is skipped.
        for (int i = 0; i + 7 < b.Count; i++)
        {
            if (b[i] == 0xFE && b[i + 1] == 0xFE && b[i + 2] == CatCommand.Pc && b[i + 3] == addr
                && b[i + 4] == 0x07 && b[i + 5] == 0xD2 && b[i + 7] == CatCommand.CivEnd && b[i + 6] <= 1)
                return b[i + 6];
        }
        return -1;
    }

    /// Whether the rig is in satellite mode
    public bool SatMode => _satMode;

    private void CloseRig()
    {
        bool was;
        lock (_lock)
        {
            if (_rig == IntPtr.Zero) return;
            HamlibNative.rig_close(_rig);
            HamlibNative.rig_cleanup(_rig);
            _rig = IntPtr.Zero;
            was = IsConnected;
            IsConnected = false;
        }
        // Raised after _lock is released, and only if the client had been connected.
        if (was) ConnectionChanged?.Invoke(false);
        _satMode = false;
        _satSubHz = 0;
        Interlocked.Exchange(ref _satMainHz, 0);
        // A shown satellite state is withdrawn with (false, 0), so listeners do not keep an old RX
        // frequency.
        if (_satShownOn)
        {
            _satShownOn = false;
            _satShownRx = 0;
            SatelliteChanged?.Invoke(false, 0);
        }
    }

    private void CloseAll()
    {
        if (_rigModel == 2)
        {
            bool was = IsConnected;
            IsConnected = false;
            TcpDisconnect();
            if (was) ConnectionChanged?.Invoke(false);
        }
        else CloseRig();
    }

    private void PollLoopHamlib(CancellationToken ct)
    {
        int tick = 0;
        int led = 0;
        ulong lastMode = 0;
        // CONSECUTIVE failures, not total failures -- `_failureFired` is a latch
        // that nothing ever clears.
        int misses = 0;

        while (!ct.IsCancellationRequested)
        {
            if (_rig == IntPtr.Zero)
            {
                if (!OpenRig())
                {
                    if (!_failureFired)
                    {
                        _failureFired = true;
                        var detail = LastOpenError.Length > 0 ? $" ({LastOpenError})" : "";
                        string line = $"Could not connect to radio on {Where}{detail}. Check port and settings.";
                        AppLogger.Hamlib.Error(line);
                        ConnectionFailed?.Invoke($"Could not connect to radio on {Where}{detail}.\nCheck port and settings. A Bluetooth radio must be paired, switched on and in range.");
                    }
                    try { Task.Delay(OpenTimeoutMs, ct).Wait(); } catch { return; }
                    continue;
                }
            }

            try { Task.Delay(_pollIntervalMs, ct).Wait(); } catch { break; }
            if (ct.IsCancellationRequested) break;

            // Mode is read on every fifth poll only
            bool wantMode = (tick++ % 5 == 0);
            ulong mode = 0; int vfo = 0, ret2 = 0;
            int ret;
            double freq = 0;
            lock (_lock)
            {
                if (_rig == IntPtr.Zero) continue;
                if (wantMode) HamlibNative.rig_get_vfo(_rig, out vfo);
                ret = HamlibNative.rig_get_freq(_rig, HamlibNative.RIG_VFO_CURRENT, out freq);
                if (wantMode)
                    ret2 = HamlibNative.rig_get_mode(_rig, HamlibNative.RIG_VFO_CURRENT, out mode, out vfo);
                // A refusal triggers one satellite check. _satAsked stays set until a poll fully
                // succeeds, so a rig that refuses every poll is not asked each time.
                if ((ret == RigErrRejected || ret2 == RigErrRejected) && !_satAsked)
                {
                    // A refused poll may mean the rig has gone into satellite
                    // mode; ask once and poll again if it has.
                    _satAsked = true;
                    if (AskSatMode("a poll was refused"))
                    {
                        // Polled again at once, so this pass can still succeed in satellite mode.
                        ret = HamlibNative.rig_get_freq(_rig, HamlibNative.RIG_VFO_CURRENT, out freq);
                        if (wantMode) ret2 = HamlibNative.rig_get_mode(_rig, HamlibNative.RIG_VFO_CURRENT, out mode, out vfo);
                    }
                }
                else if (ret == 0 && ret2 == 0) _satAsked = false;
            }

            if (ret != 0 || ret2 != 0)
            {
                var why = $"get_freq={HamlibNative.ErrorText(ret)}" + (ret2 != 0 ? $", get_mode={HamlibNative.ErrorText(ret2)}" : "");
                // With MissesBeforeReopen = 3, misses 1 and 2 while connected only retry and are
                // logged on the first. The third goes on below.
                if (IsConnected && ++misses < MissesBeforeReopen)
                {
                    if (misses == 1) AppLogger.Hamlib.Info($"Radio missed an answer on {Where}: {why} - trying again");
                    continue;
                }
                // A network link recovers by itself; the connection is kept.
                if (IsConnected && OverLan)
                {
                    // misses is not reset here, so every further miss comes straight back to this
                    // branch, logged once, until a poll succeeds.
                    if (!_lanSilent) { _lanSilent = true; AppLogger.Hamlib.Warn($"Radio not answering on {Where}: {why} ({MissesBeforeReopen} polls in a row) - keeping the connection, the network link recovers by itself"); }
                    continue;
                }
                misses = 0;
                if (IsConnected) AppLogger.Hamlib.Warn($"Radio stopped answering on {Where}: {why} ({MissesBeforeReopen} polls in a row) - reopening");
                // Only once, for a radio that never answered at all
                if (!_failureFired && !IsConnected)
                {
                    _failureFired = true;
                    AppLogger.Hamlib.Error($"Radio not responding on {Where} (ret1={ret} ret2={ret2})");
                    ConnectionFailed?.Invoke($"Radio not responding on {Where}.\nCheck rig model, baud rate and cable.");
                }
                // Closing zeroes _rig, so the next pass reopens after the wait.
                CloseRig();
                try { Task.Delay(OpenTimeoutMs, ct).Wait(); } catch { return; }
            }
            else
            {
                misses = 0;
                if (_lanSilent) { _lanSilent = false; AppLogger.Hamlib.Info($"Radio answering again on {Where}"); }
                if (wantMode)
                {
                    lastMode = mode;
                    _lastMode = MapMode(mode);
                }
                try
                {
                    int pv = 0; int pr;
                    // -1 if the rig was closed meanwhile; PTT then keeps its last value.
                    lock (_lock) pr = _rig != IntPtr.Zero ? HamlibNative.rig_get_ptt(_rig, HamlibNative.RIG_VFO_CURRENT, out pv) : -1;
                    if (pr == 0) _lastPtt = pv != 0;
                }
                catch (EntryPointNotFoundException) { /* optional */ }

                bool dial = true; // whether the dial gets this frequency
                // Every 30th successful poll, about every 3 s at 100 ms, satellite mode is checked
                // even without a refusal.
                if (++led % 30 == 0)
                    lock (_lock) AskSatMode("periodic check");
                // In satellite mode the polled frequency belongs to whichever
                // receiver is selected; the other one is read separately.
                if (_satMode)
                {
                    int selected = ReadSelectedBand();
                    if (selected < 0) selected = ReadSelectedBand(); // one more try
                    // The cast drops any fraction of Hamlib's double Hz.
                    if (selected == 1) _satSubHz = (long)freq;
                    else if (selected == 0) Interlocked.Exchange(ref _satMainHz, (long)freq);
                    else if (selected < 0 && !_satWarned)
                    {
                        _satWarned = true;
                        AppLogger.Hamlib.Warn($"Satellite mode on {Where}: which band is selected (CI-V 07 D2, address {_civAddr:X2}h) did not answer (read: {_lastD2Raw}) - " +
                                 "the frequencies stay as last read. Is CI-V Transceive on in the radio? ShackAssistant does not need it.");
                    }
                    ReadOtherBand(selected);
                }
                // In satellite mode the dial shows the SUB receiver
                if (_satMode)
                {
                    // Until SUB has been read once, the dial is not updated and _lastFreqHz keeps
                    // its old value.
                    if (_satSubHz > 0) freq = _satSubHz; else dial = false;
                }
                else { _satSubHz = 0; Interlocked.Exchange(ref _satMainHz, 0); }

                // LastRxFrequencyHz is 0 outside satellite mode, so leaving it fires
                // SatelliteChanged(false, 0) once.
                long rx = LastRxFrequencyHz;
                // Fires only when on/off or the MAIN frequency changes, not on every poll.
                if (_satMode != _satShownOn || rx != _satShownRx)
                {
                    _satShownOn = _satMode;
                    _satShownRx = rx;
                    SatelliteChanged?.Invoke(_satMode, rx);
                }

                if (dial) Interlocked.Exchange(ref _lastFreqHz, (long)freq);

                if (!IsConnected && ret == 0)
                {
                    IsConnected = true;
                    AppLogger.Hamlib.Info($"Connected: model {_rigModel} on {Where} @ {_serial.Baud} baud");
                    ConnectionChanged?.Invoke(true);
                }

                // Between mode reads, the mode read last is sent again.
                if (dial) FrequencyModeChanged?.Invoke(Trv.Displayed((long)freq) / 1e6, MapMode(lastMode));
            }
        }

        AppLogger.Hamlib.Info($"Disconnected: model {_rigModel} on {Where}");
        CloseRig();
    }

    // ── Hamlib mode map values ───────────────────────────────────────────

    /// Hamlib's RIG_MODE_* bits
    private static class RigMode
    {
        public const ulong AM = 1;
        public const ulong CW = 2;
        public const ulong USB = 4;
        public const ulong LSB = 8;
        public const ulong RTTY = 16;
        public const ulong FM = 32;
        public const ulong WFM = 64;
        public const ulong CWR = 128;
        public const ulong RTTYR = 256;
        public const ulong PKTLSB = 1024;
        public const ulong PKTUSB = 2048;
        public const ulong PKTFM = 4096;
    }

    /// <summary>
    /// The first matching bit wins, in this order. A mask with none of these bits, including 0,
    /// reads as USB.
    /// </summary>
    private static string MapMode(ulong mode)
    {
        if ((mode & RigMode.USB) != 0) return "USB";
        if ((mode & RigMode.LSB) != 0) return "LSB";
        if ((mode & RigMode.CW) != 0) return "CW";
        if ((mode & RigMode.CWR) != 0) return "CWR";
        if ((mode & RigMode.AM) != 0) return "AM";
        if ((mode & RigMode.FM) != 0) return "FM";
        if ((mode & RigMode.WFM) != 0) return "WFM";
        if ((mode & RigMode.RTTY) != 0) return "RTTY";
        if ((mode & RigMode.RTTYR) != 0) return "RTTYR";
        if ((mode & RigMode.PKTLSB) != 0) return "PKTLSB";
        if ((mode & RigMode.PKTUSB) != 0) return "PKTUSB";
        if ((mode & RigMode.PKTFM) != 0) return "PKTFM";
        return "USB";
    }

    /// <summary>
    /// Matching ignores case, and any other string maps to USB.
    /// </summary>
    private static ulong ModeStringToRmodeT(string mode) => mode.ToUpperInvariant() switch
    {
        "USB"    => RigMode.USB,
        "LSB"    => RigMode.LSB,
        "CW"     => RigMode.CW,
        "CWR"    => RigMode.CWR,
        "AM"     => RigMode.AM,
        "FM"     => RigMode.FM,
        "WFM"    => RigMode.WFM,
        "RTTY"   => RigMode.RTTY,
        "RTTYR"  => RigMode.RTTYR,
        "PKTLSB" => RigMode.PKTLSB,
        "PKTUSB" => RigMode.PKTUSB,
        "PKTFM"  => RigMode.PKTFM,
        _        => RigMode.USB
    };
}
