using System.Net;
using System.Net.Sockets;

namespace ShackAssistant.Helpers.IcomLan;

/// <summary>
/// Puts an Icom radio that is on the network where a serial cable would be. The bridge logs in
/// to the radio over its LAN control link and listens on a loopback port, TCP and UDP, that
/// Hamlib connects to, passing CI-V frames both ways.
/// <para>The band scope, memory channels and banks, VFO selection, levels, radio settings,
/// meters and PTT are spoken to the radio directly over the <see cref="IcomLanLink"/>.</para>
/// </summary>
public sealed class IcomLanBridge : IDisposable
{
    /// <summary>The controller address the bridge's own requests go out from.</summary>
    internal const byte ScopeController = 0xE1;

    /// <summary>How long one of our own requests waits for the radio's answer.</summary>
    internal const int OwnAnswerMs = 600;

    private readonly IcomLanConfig _cfg;
    private readonly object _lock = new();
    private readonly ManualResetEventSlim _up = new(false);
    private readonly CancellationTokenSource _cts = new();
    private readonly TcpListener _listener;
    // Hamlib 4.5 opens an Icom model's network path as UDP, so the same port answers CI-V there too.
    private readonly UdpClient _udp;
    private volatile IPEndPoint? _udpPeer;
    private readonly List<byte> _frame = new();
    private readonly ScopeAssembler _scope = new();
    private int _scopeAmpMax = 160;

    private TcpClient? _client;
    private volatile IcomLanLink? _link;
    private volatile bool _stop;
    private volatile bool _pttOn;
    private bool _scopeOn;

    /// <summary>Why the session is not up right now - the UI shows it.</summary>
    public string LastError { get; private set; } = "";

    /// <summary>What the radio calls itself, once connected.</summary>
    public string RadioName { get; private set; } = "";

    /// <summary>One of our own requests at a time.</summary>
    private readonly SemaphoreSlim _ownGate = new(1, 1);
    private volatile TaskCompletionSource<byte>? _ownAnswer;

    /// <summary>The data answer our own read waits for, matched by command and sub-command
    /// (any sub-command when it is negative).</summary>
    private volatile TaskCompletionSource<byte[]>? _ownData;
    private volatile byte _ownDataCmd;
    private volatile int _ownDataSub;

    /// <summary>Level pairs not yet taken onto the radio. Latest value wins; an empty map means
    /// the pump has finished and the next request starts another (both under <c>_levelWant</c>).</summary>
    private readonly Dictionary<RxLevel, int> _levelWant = new();
    private bool _levelBusy;

    /// <summary>The radio controls not yet taken - same pump, same rule.</summary>
    private readonly Dictionary<RigSetting, int> _settingWant = new();
    private bool _settingBusy;

    /// <summary>The loopback port rigctld connects to.</summary>
    public int Port { get; }

    /// <summary>Where Hamlib should be pointed - <c>host:port</c>.</summary>
    public string Path => "127.0.0.1:" + Port;

    private volatile byte _radioAddr;
    private volatile byte _hamlibAddr;

    /// <summary>The memory's name is 10 or 16 characters depending on the model.</summary>
    private int _memNameLen = 10;
    private IcomModel _model = IcomModel.Unknown;

    /// <summary>The group we last found the channel in - asked first on the next name read.</summary>
    private int _lastGroup = -1;

    /// <summary>Whether the radio is in memory mode.</summary>
    private volatile bool _inMemory;
    /// <summary>
    /// Outstanding 25 00 queries from rigctld that went out as 03 reads while in memory mode.
    /// </summary>
    private int _freqPending;

    private long _traceUntil;
    private int _traceLeft;

    // ---- setup ----------------------------------------------------------

    /// <param name="cfg">Which radio, where, with what user.</param>
    public IcomLanBridge(IcomLanConfig cfg)
    {
        _cfg = cfg;
        _listener = new TcpListener(IPAddress.Loopback, 0);
        _listener.Start(1);
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        new Thread(AcceptLoop) { IsBackground = true, Name = "IcomLan bridge" }.Start();
        _udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, Port));
        new Thread(UdpLoop) { IsBackground = true, Name = "IcomLan bridge UDP" }.Start();
        IcomLanScope.WantedChanged += ApplyScope;
        IcomLanScope.SpanRequested += SendSpan;
        IcomLanScope.FrequencyRequested += SetFrequency;
        IcomLanScope.VfoRequested += SelectVfo;
        IcomLanScope.MemoryRequested += SelectMemory;
        IcomLanScope.BankRequested += SelectBank;
        IcomLanScope.LevelRequested += SetLevel;
        IcomLanScope.LevelsReadRequested += ReadLevels;
        IcomLanControl.Requested += SetSetting;
        IcomLanControl.ReadRequested += ReadSettings;
        IcomLanControl.MetersWantedChanged += OnMetersWanted;
        if (IcomLanControl.MetersWanted) OnMetersWanted(true);

        _ = Task.Run(() => SessionLoop());
    }

    /// <summary>Waits - capped - for the radio to be connected; true if it is.</summary>
    public bool WaitUp(TimeSpan timeout)
    {
        try { return _up.Wait(timeout, _cts.Token); }
        catch (OperationCanceledException) { return false; }
    }

    private async Task SessionLoop()
    {
        string lastSaid = "";
        while (!_stop)
        {
            var link = new IcomLanLink
            {
                Audio = _cfg.Audio ?? IcomLanAudioSetup.Default
            };
            var lost = new TaskCompletionSource<string?>(TaskCreationOptions.RunContinuationsAsynchronously);
            link.Lost = why => lost.TrySetResult(why);
            var err = await link.OpenAsync(_cfg.Host, _cfg.Port, _cfg.User, _cfg.Password,
                serialPort: _cfg.CivPortOrDefault, audioPort: _cfg.AudioPortOrDefault).ConfigureAwait(false);
            if (_stop) { link.Dispose(); return; }
            if (err == null)
            {
                RadioName = link.RadioName;
                LastError = "";
                lastSaid = "";
                link.CivReceived = ToHamlib;
                _scopeAmpMax = IcomLanScope.AmpMaxFor(link.RadioName);
                _memNameLen = IcomLanScope.MemNameLength(link.RadioName);
                _model = IcomModel.For(link.RadioName);
                _lastGroup = -1;
                _abVfo = -1;
                IcomLanScope.Caps = RxCaps.For(link.RadioName);
                _scopeOn = false;   // a fresh connection - ApplyScope re-sends on the new link
                _link = link;
                var detected = await DetectMode(link, IcomLanScope.DefaultAddress(link.RadioName), waitForAddress: false).ConfigureAwait(false);
                _up.Set();
                IcomLanScope.SetAvailable(true);
                ApplyScope();
                if (IcomLanControl.MetersWanted) OnMetersWanted(true);
                if (!detected)
                    _ = Task.Run(() => DetectMode(link, 0, waitForAddress: true));
                else if (!_inMemory)
                    _ = Task.Run(() => DetectAB(link));
                try { err = await lost.Task.WaitAsync(_cts.Token).ConfigureAwait(false); }
                catch (OperationCanceledException) { err = null; }
                _up.Reset();
                _link = null;
                _inMemory = false;
                IcomLanScope.SetAvailable(false);
            }
            link.Dispose();
            if (_stop) return;
            LastError = err ?? "the session ended";
            if (LastError != lastSaid)
            {
                AppLogger.Hamlib.Warn("Icom LAN: " + LastError);
                lastSaid = LastError;
            }
            try { await Task.Delay(TimeSpan.FromSeconds(3), _cts.Token).ConfigureAwait(false); }
            catch { break; }
        }
    }

    private void AcceptLoop()
    {
        while (!_stop)
        {
            TcpClient c;
            try { c = _listener.AcceptTcpClient(); }
            catch { if (_stop) break; continue; }
            c.NoDelay = true;
            lock (_lock)
            {
                try { _client?.Close(); } catch { }
                _client = c;
                _frame.Clear();
            }
            new Thread(() => ReadLoop(c)) { IsBackground = true, Name = "IcomLan bridge read" }.Start();
        }
    }

    /// <summary>CI-V from Hamlib's UDP path; the answers go back to whoever wrote last.</summary>
    private void UdpLoop()
    {
        var from = new IPEndPoint(IPAddress.Any, 0);
        while (!_stop)
        {
            byte[] d;
            try { d = _udp.Receive(ref from); }
            catch { continue; }
            _udpPeer = from;
            foreach (var b in d) FromHamlib(b);
        }
    }

    private void ReadLoop(TcpClient c)
    {
        var buf = new byte[512];
        try
        {
            var s = c.GetStream();
            int n;
            while (!_stop && (n = s.Read(buf, 0, buf.Length)) > 0)
                for (var i = 0; i < n; i++) FromHamlib(buf[i]);
        }
        catch { }
    }

    // ---- directions ------------------------------------------------------

    private void FromHamlib(byte b)
    {
        byte[]? done = null;
        lock (_lock)
        {
            // Only a 0xFE can open a frame, and the second byte must be 0xFE as well; anything
            // else drops the partial frame and waits for the next preamble.
            if (_frame.Count == 0 && b != 0xFE) return;     // the line can start mid-frame
            if (_frame.Count == 1 && b != 0xFE) { _frame.Clear(); return; }
            _frame.Add(b);
            // A frame ends on FD, on FC, or at 80 bytes, so a lost terminator cannot make the
            // buffer grow without bound.
            if (b == 0xFD || b == 0xFC || _frame.Count >= 80)
            {
                done = _frame.ToArray();
                _frame.Clear();
            }
        }
        // Everything past here runs outside _lock, so sending to the link never holds up the
        // accept thread or another reader.
        if (done == null) return;
        // The address rigctld writes from.
        if (done.Length >= 4 && _hamlibAddr == 0) _hamlibAddr = done[3];
        // The radio's own address, as rigctld addresses it.
        if (done.Length >= 4 && _radioAddr == 0 && done[2] != 0)
        {
            _radioAddr = done[2];
            // The scope could not be switched until the radio's address was known, so learning it
            // is the moment to try again.
            ApplyScope();
        }
        Trace("Hamlib -> radio", done);
        // In memory mode a 25 00 read of the selected frequency goes out as a 03 read; the answer
        // is turned back into a 25 00 answer on its way to rigctld.
        if (_inMemory && IsReadSelectedFreq(done))
        {
            Interlocked.Increment(ref _freqPending);
            done = [0xFE, 0xFE, done[2], done[3], 0x03, 0xFD];
        }
        else Interlocked.Exchange(ref _freqPending, 0);
        var link = _link;
        link?.SendCiv(done);
    }

    /// <summary>Whether a frame is a read of the selected VFO's frequency (<c>25 00</c>).</summary>
    internal static bool IsReadSelectedFreq(byte[] f) =>
        f.Length == 7 && f[0] == 0xFE && f[1] == 0xFE && f[4] == 0x25 && f[5] == 0x00 && f[6] == 0xFD;

    /// <summary>Turns a <c>03</c> frequency answer into the <c>25 00</c> answer rigctld asked for.</summary>
    internal static byte[] AsSelectedFreqAnswer(Span<byte> f)
    {
        // Example: a 03 answer FE FE E0 94 03 f1 f2 f3 f4 f5 FD (11 bytes) becomes FE FE E0 94 25
        // 00 f1 f2 f3 f4 f5 FD (12 bytes); the five frequency bytes move up one place to make room
        // for the 00 sub-command.
        var a = new byte[12];
        a[0] = 0xFE;
        a[1] = 0xFE;
        a[2] = f[2];
        a[3] = f[3];
        a[4] = 0x25;
        a[5] = 0x00;
        f.Slice(5, 5).CopyTo(a.AsSpan(6));
        a[11] = 0xFD;
        return a;
    }

    /// <summary>Logs the frames in both directions for a few seconds - at most 40 of them.</summary>
    private void StartTrace()
    {
        _traceLeft = 40;
        // The count and the deadline both bound the trace; whichever runs out first stops it.
        Interlocked.Exchange(ref _traceUntil, Environment.TickCount64 + 4000);
    }

    private void Trace(string dir, Span<byte> f)
    {
        if (_traceLeft <= 0 || Environment.TickCount64 > Interlocked.Read(ref _traceUntil)) return;
        // Scope frames are skipped and not counted, so a running sweep cannot use up the 40 trace
        // lines.
        if (ScopeAssembler.IsScope(f)) return;
        _traceLeft--;
        AppLogger.Hamlib.Info("Icom LAN trace " + dir + ": " + Convert.ToHexString(f));
    }

    private void ToHamlib(byte[] civ)
    {
        var outb = new List<byte>(civ.Length);
        var at = 0;
        // The link may hand over several frames in one buffer; each one ends at an FD, and a
        // trailing part with no FD is taken as a frame of its own.
        for (var i = 0; i < civ.Length; i++)
        {
            if (civ[i] != 0xFD && i != civ.Length - 1) continue;
            var f = civ.AsSpan(at, i - at + 1);
            at = i + 1;
            // A frame from the radio carries the radio's address as its sender, so the address can
            // be learnt here before rigctld has sent anything.
            if (f.Length >= 4 && f[0] == 0xFE && f[1] == 0xFE && _radioAddr == 0 && f[3] != ScopeController)
                _radioAddr = f[3];
            // Scope data is consumed by the assembler and never forwarded.
            if (ScopeAssembler.IsScope(f))
            {
                var sweep = _scope.Take(f, _scopeAmpMax);
                if (sweep != null) IcomLanScope.Deliver(sweep);
                continue;
            }
            // An ack/nack to our own address answers our own request.
            if (f.Length == 6 && f[2] == ScopeController && (f[4] == 0xFB || f[4] == 0xFA))
                _ownAnswer?.TrySetResult(f[4]);
            // A data answer matching the command and sub-command our own read asked for.
            if (f.Length > 5 && f[2] == ScopeController && f[4] == _ownDataCmd)
                if (_ownDataSub < 0 || f[5] == _ownDataSub) _ownData?.TrySetResult(f.ToArray());
            // Every frame is traced here, before the filters below decide whether it goes on to
            // rigctld.
            Trace("radio -> " + (f.Length >= 3 && f[2] == ScopeController ? "bridge" : "Hamlib"), f);
            // Our own requests echoed back are not passed on.
            if (f.Length >= 4 && f[3] == ScopeController && f[2] != ScopeController)
                continue;
            // This is the echo of the rewritten 03 read, sent from rigctld's address. It is turned
            // back into the 25 00 frame that rigctld wrote, so rigctld sees its own request
            // echoed.
            if (Volatile.Read(ref _freqPending) > 0 && f.Length == 6 && f[3] == _hamlibAddr && f[4] == 0x03)
            {
                outb.AddRange([0xFE, 0xFE, f[2], f[3], 0x25, 0x00, 0xFD]);
                continue;
            }
            // The answer to a 25 00 read that went out as 03.
            if (Volatile.Read(ref _freqPending) > 0 && f.Length >= 6 && f[2] == _hamlibAddr && f[2] != ScopeController)
            {
                if (f.Length == 11 && f[4] == 0x03)
                {
                    Interlocked.Decrement(ref _freqPending);
                    outb.AddRange(AsSelectedFreqAnswer(f));
                    continue;
                }
                // An ack or a nack also uses up one pending read, so the count cannot stay above
                // zero after the radio refuses.
                if (f.Length == 6 && (f[4] == 0xFA || f[4] == 0xFB))
                    Interlocked.Decrement(ref _freqPending);
            }
            // Answers to the bridge's own requests stay here.
            if (f.Length >= 3 && f[2] == ScopeController) continue;
            // Scope frames not addressed to rigctld stay here too.
            if (f.Length >= 5 && f[4] == 0x27 && f[2] != _hamlibAddr) continue;
            outb.AddRange(f.ToArray());
        }
        // Nothing is written when every frame was kept back.
        if (outb.Count == 0) return;
        // Hamlib reads its UDP port a byte at a time and a datagram's unread rest is lost, so each
        // byte goes in a datagram of its own.
        if (_udpPeer is { } peer) try { foreach (var b in outb) _udp.Send([b], 1, peer); } catch { }
        TcpClient? c;
        lock (_lock) c = _client;
        if (c == null) return;
        // A write to a client that has gone away is dropped; the next AcceptLoop connection
        // replaces it.
        try { c.GetStream().Write(outb.ToArray(), 0, outb.Count); } catch { }
    }

    // ---- scope -----------------------------------------------------------

    /// <summary>Sets the scope's span, in half-hertz.</summary>
    private void SendSpan(long halfHz)
    {
        var to = _radioAddr;
        // halfHz must be positive; zero or a negative span is ignored.
        if (_link == null || to == 0 || halfHz <= 0) return;
        _ = Task.Run(async () =>
        {
            // The centre-mode frame goes first, then the span. SendOwn's gate keeps them in that
            // order.
            foreach (var frame in SpanFrames(to, halfHz)) await SendOwn(frame);
        });
        AppLogger.Hamlib.Info("Icom LAN: scope span " + IcomLanScope.SpanText(halfHz));
    }

    /// <summary>Tunes the radio from the scope: CI-V 05 with the frequency in BCD.</summary>
    private void SetFrequency(long hz)
    {
        var to = _radioAddr;
        if (_link == null || to == 0 || hz <= 0) return;
        _ = SendOwn([0xFE, 0xFE, to, ScopeController, 0x05, .. ScopeAssembler.FreqBcd(hz), 0xFD]);
    }

    /// <summary>The frames that set the scope to centre mode with the given span.</summary>
    internal static byte[][] SpanFrames(byte to, long halfHz) =>
        new[]
        {
            new byte[] { 0xFE, 0xFE, to, ScopeController, 0x27, 0x14, 0x00, 0x00, 0xFD },
            new byte[] { 0xFE, 0xFE, to, ScopeController, 0x27, 0x15, 0x00 }
                .Concat(ScopeAssembler.FreqBcd(halfHz)).Append((byte)0xFD).ToArray()
        };

    /// <summary>Switches the scope output on or off as wanted, once the radio is known.</summary>
    private void ApplyScope()
    {
        var link = _link;
        var to = _radioAddr;
        // Until the link is up and the radio's address is known there is nothing to send to; the
        // call is repeated once both exist.
        if (link == null || to == 0) return;
        var want = IcomLanScope.Wanted;
        lock (_lock)
        {
            // _scopeOn is flipped under the lock before anything is sent, so a second caller with
            // the same wish returns at once and the frames go out only once.
            if (want == _scopeOn) return;
            _scopeOn = want;
        }
        _ = Task.Run(async () =>
        {
            // Switching on sends 27 10 01 before 27 11; switching off sends only 27 11 00.
            if (want) await SendOwn([0xFE, 0xFE, to, ScopeController, 0x27, 0x10, 0x01, 0xFD]);
            await SendOwn([0xFE, 0xFE, to, ScopeController, 0x27, 0x11, (byte)(want ? 1 : 0), 0xFD]);
        });
        AppLogger.Hamlib.Info("Icom LAN: scope output " + (want ? "on" : "off"));
    }

    /// <summary>Sends a frame of our own and reports the radio's answer - <c>FB</c> or
    /// <c>FA</c>, 0 when it gave none. One at a time.</summary>
    internal async Task<byte> SendOwn(byte[] frame)
    {
        var link = _link;
        if (link == null) return 0;
        // Only one own request is outstanding at a time; the radio's ack carries nothing that says
        // which request it answers.
        await _ownGate.WaitAsync().ConfigureAwait(false);
        try
        {
            var answer = new TaskCompletionSource<byte>(TaskCreationOptions.RunContinuationsAsynchronously);
            _ownAnswer = answer;
            link.SendCiv(frame);
            // After OwnAnswerMs with no answer the result is 0. A late ack that arrives after this
            // finds _ownAnswer cleared and is dropped.
            return await Task.WhenAny(answer.Task, Task.Delay(OwnAnswerMs)).ConfigureAwait(false) == answer.Task
                ? answer.Task.Result : (byte)0;
        }
        finally
        {
            _ownAnswer = null;
            _ownGate.Release();
        }
    }

    /// <summary>Sends a read of our own and returns the frame that answers it, or null.
    /// Matching is by the command and sub-command asked for.</summary>
    internal async Task<byte[]?> SendOwnRead(byte[] frame, byte cmd = 0x1A, int sub = 0) =>
        (await SendOwnAsk(frame, cmd, sub).ConfigureAwait(false)).Item1;

    /// <summary>Sends a read of our own and returns the data answer, or the radio's
    /// <c>FB</c>/<c>FA</c> when it gave that instead (0 when it gave nothing).</summary>
    internal async Task<(byte[]?, byte)> SendOwnAsk(byte[] frame, byte cmd, int sub)
    {
        var link = _link;
        if (link == null) return (null, 0);
        await _ownGate.WaitAsync().ConfigureAwait(false);
        try
        {
            var data = new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Both completions are set up before sending, so either a data answer or an FB/FA can
            // end the wait, whichever comes first.
            var ng = new TaskCompletionSource<byte>(TaskCreationOptions.RunContinuationsAsynchronously);
            _ownDataCmd = cmd;
            _ownDataSub = sub;
            _ownData = data;
            _ownAnswer = ng;
            link.SendCiv(frame);
            var first = await Task.WhenAny(data.Task, ng.Task, Task.Delay(OwnAnswerMs)).ConfigureAwait(false);
            if (first == data.Task) return (data.Task.Result, 0);
            if (first == ng.Task) return (null, ng.Task.Result);
            return (null, 0);
        }
        finally
        {
            _ownData = null;
            _ownAnswer = null;
            _ownGate.Release();
        }
    }

    private async Task<string> ReadMemoryName(byte to, int ch)
    {
        var m = _model;
        // Models with no group bytes have one flat list; the channel is read directly.
        if (m.GroupBytes == 0)
        {
            var own = await SendOwnRead(IcomLanScope.MemoryReadFrame(to, ScopeController, ch), 0x1A, 0).ConfigureAwait(false);
            AppLogger.Hamlib.Info("Icom LAN: memory channel " + ch + " contents: " +
                                  (own == null ? "no answer or NG" : Convert.ToHexString(own)));
            return own != null ? IcomLanScope.MemoryName(own, _memNameLen, 0) : "";
        }

        // The channel is looked for in the group that holds the frequency the radio is on now.
        var byFreq = await SendOwnRead(new byte[] { 0xFE, 0xFE, to, ScopeController, 0x03, 0xFD }, 0x03, -1).ConfigureAwait(false);
        // A 03 answer shorter than 11 bytes holds no full five-byte frequency to match against.
        if (byFreq == null || byFreq.Length < 11)
        {
            AppLogger.Hamlib.Info("Icom LAN: could not read the frequency to match a memory");
            return "";
        }
        var now = byFreq.AsSpan(5, 5).ToArray();

        // The last group it answered first
        IEnumerable<int> pages = (_lastGroup >= 0 ? new[] { _lastGroup } : Array.Empty<int>())
            .Concat(m.Groups.Where(g => g != _lastGroup));
        var asked = 0;
        foreach (var g in pages)
        {
            if (_link == null) return "";   // the link dropped mid-sweep - nobody is left to answer
            asked++;
            var full = await SendOwnRead(IcomLanScope.MemoryReadFrame(to, ScopeController, ch, g, m.GroupBytes), 0x1A, 0).ConfigureAwait(false);
            if (full == null) continue;
            // Group data sits after the header and the group bytes, and two more bytes are
            // skipped; the group matches only if the current frequency bytes appear in what
            // follows.
            if (full.AsSpan(6 + m.GroupBytes + 2).IndexOf(now) < 0) continue;

            // The group that matched is remembered and asked first next time, which saves a sweep
            // through the others.
            _lastGroup = g;
            if (m.BankSelect) IcomLanScope.ReportBank(g);
            AppLogger.Hamlib.Info("Icom LAN: memory group " + g + " channel " + ch + " contents: " +
                                  Convert.ToHexString(full));
            return IcomLanScope.MemoryName(full, _memNameLen, m.GroupBytes);
        }
        AppLogger.Hamlib.Info("Icom LAN: memory channel " + ch + " not found in any of " + asked +
                              " group(s) at the frequency the radio is on");
        return "";
    }

    /// <summary>Asks <c>25 00</c> - the answer says whether the radio is in VFO or memory
    /// mode.</summary>
    private async Task<bool> DetectMode(IcomLanLink link, byte guess, bool waitForAddress)
    {
        // Without a guess, wait for the radio's address to be learnt from rigctld.
        for (var i = 0; waitForAddress && i < 80 && _radioAddr == 0; i++) await Task.Delay(100).ConfigureAwait(false);
        var to = guess != 0 ? guess : _radioAddr;
        // A link that has been replaced or dropped makes the answer meaningless, so detection
        // stops.
        if (to == 0 || _link != link) return false;
        // The 25 00 read is tried twice before the mode is given up as unknown.
        for (var i = 0; i < 2; i++)
        {
            var (ans, ng) = await SendOwnAsk(IcomLanScope.SelectedFreqReadFrame(to, ScopeController), 0x25, 0).ConfigureAwait(false);
            // The link may have changed while the bridge waited for the answer.
            if (_link != link) return false;
            var mode = IcomLanScope.ModeFromSelectedFreq(ans, ng);
            if (mode != null)
            {
                _inMemory = mode.Value;
                IcomLanScope.ReportMemory(mode.Value, -1, "");
                AppLogger.Hamlib.Info("Icom LAN: the radio is in " + (mode.Value ? "memory" : "VFO") + " mode");
                return true;
            }
        }
        if (waitForAddress)
            AppLogger.Hamlib.Info("Icom LAN: could not tell VFO or memory mode (no answer to 25 00)");
        return false;
    }

    /// <summary>
    /// Finds which VFO of an A/B radio is selected: both frequencies are read, A is selected,
    /// and if the selected frequency changed, B was the one and is selected back.
    /// </summary>
    private async Task DetectAB(IcomLanLink? link)
    {
        var f = RigFeatures.For(link?.RadioName ?? "");
        var to = _radioAddr != 0 ? _radioAddr : IcomLanScope.DefaultAddress(link?.RadioName ?? "");
        // Only radios with A/B VFOs and no main/sub, in VFO mode, are probed.
        if (link == null || _link != link || to == 0 || !f.VfoAB || f.MainSub || _inMemory) return;
        var sel = FreqFrom((await SendOwnAsk(new byte[] { 0xFE, 0xFE, to, ScopeController, 0x25, 0x00, 0xFD }, 0x25, 0).ConfigureAwait(false)).Item1);
        var other = FreqFrom((await SendOwnAsk(new byte[] { 0xFE, 0xFE, to, ScopeController, 0x25, 0x01, 0xFD }, 0x25, 1).ConfigureAwait(false)).Item1);
        if (_link != link || sel == null || other == null)
        {
            AppLogger.Hamlib.Info("Icom LAN: VFO A/B could not be told (no frequency)");
            return;
        }
        // With A and B on the same frequency, selecting A would change nothing, so B could not be
        // told apart from A.
        if (sel == other)
        {
            AppLogger.Hamlib.Info("Icom LAN: VFO A and B on the same frequency - A/B not told");
            return;
        }
        var was = await SendOwn([0xFE, 0xFE, to, ScopeController, 0x07, 0x00, 0xFD]).ConfigureAwait(false);
        // Without an ack for selecting A, the comparison below would be meaningless.
        if (was != 0xFB) return;
        var selNow = FreqFrom((await SendOwnAsk(new byte[] { 0xFE, 0xFE, to, ScopeController, 0x25, 0x00, 0xFD }, 0x25, 0).ConfigureAwait(false)).Item1);
        if (_link != link || selNow == null)
        {
            AppLogger.Hamlib.Info("Icom LAN: VFO A/B could not be told (no frequency)");
            return;
        }
        // Example: selected 14.074 MHz, other 7.074 MHz. After selecting A the selected frequency
        // reads 7.074, so B had been selected and is selected again.
        var ab = selNow != sel ? 1 : 0;
        if (ab == 1) await SendOwn([0xFE, 0xFE, to, ScopeController, 0x07, 0x01, 0xFD]).ConfigureAwait(false);
        _abVfo = ab;
        IcomLanControl.Report(RigSetting.Vfo, ab);
        AppLogger.Hamlib.Info("Icom LAN: the radio is on VFO " +
                              (ab == 0 ? "A" : "B"));
    }

    /// <summary>The frequency in a <c>25</c> answer, or null when there is none.</summary>
    internal static long? FreqFrom(byte[]? d)
    {
        if (d == null || d.Length < 12) return null;
        return ScopeAssembler.BcdFreq(d.AsSpan(6, 5));
    }

    /// <summary>The VFO the bridge last selected or found (0 = A, 1 = B), -1 until known.</summary>
    private volatile int _abVfo = -1;

    private void SelectVfo()
    {
        var to = _radioAddr;
        if (_link == null || to == 0) return;
        _ = Task.Run(async () =>
        {
            var ack = await SendOwn([0xFE, 0xFE, to, ScopeController, 0x07, 0xFD]);   // 7(VFO)
            if (ack == 0xFB)
            {
                _inMemory = false;
                IcomLanScope.ReportMemory(false, 0, "");
                AppLogger.Hamlib.Info("Icom LAN: VFO mode");
                StartTrace();
                await DetectAB(_link);
            }
            else AppLogger.Hamlib.Warn("Icom LAN: the radio did not go to VFO mode (" + Said(ack) + ')');
        });
    }

    private void SelectMemory(int from, int step)
    {
        var to = _radioAddr;
        if (_link == null || to == 0) return;
        _ = Task.Run(async () =>
        {
            var ack = await SendOwn([0xFE, 0xFE, to, ScopeController, 0x08, 0xFD]);
            if (ack != 0xFB)
            {
                AppLogger.Hamlib.Warn("Icom LAN: the radio did not go to memory mode (" + Said(ack) + ')');
                return;
            }
            // 0 selects the channel given; otherwise the next one up or down that is in use.
            var dir = step < 0 ? -1 : 1;
            // The starting channel is wrapped into range before the first try.
            var ch = IcomLanScope.WrapChannel(step == 0 ? from : from + dir);
            var count = IcomLanScope.MemLast - IcomLanScope.MemFirst + 1;
            var tries = 0;
            // At most one pass over every channel; an NG moves on to the next one, and any other
            // answer stops the search.
            while (tries < count)
            {
                var ans = await SendOwn(IcomLanScope.MemoryChannelFrame(to, ScopeController, ch));
                if (ans == 0xFB)
                {
                    _inMemory = true;
                    StartTrace();
                    IcomLanScope.ReportMemory(true, ch, "");
                    var name = await ReadMemoryName(to, ch);
                    // The channel is reported twice, first without a name and then with one, so
                    // the display changes at once even if the name read takes a while or fails.
                    if (name.Length > 0) IcomLanScope.ReportMemory(true, ch, name);
                    AppLogger.Hamlib.Info("Icom LAN: memory channel " + ch + (name.Length > 0 ? " '" + name + "'" : ""));
                    return;
                }
                if (ans != 0xFA)
                {
                    AppLogger.Hamlib.Warn("Icom LAN: no answer selecting memory channel " + ch);
                    return;
                }
                tries++;
                ch = IcomLanScope.WrapChannel(ch + dir);
            }
            AppLogger.Hamlib.Warn("Icom LAN: the radio refused every memory channel - are any in use?");
        });
    }

    /// <summary>
    /// Puts the radio into memory mode, selects the bank and tells the desk the new group,
    /// then selects the bank's first channel.
    /// </summary>
    private void SelectBank(int bank)
    {
        var to = _radioAddr;
        var m = _model;
        // Only models with bank select get this; elsewhere the request is ignored.
        if (_link == null || to == 0 || !m.BankSelect) return;
        _ = Task.Run(async () =>
        {
            var ack = await SendOwn([0xFE, 0xFE, to, ScopeController, 0x08, 0xFD]);
            if (ack != 0xFB)
            {
                AppLogger.Hamlib.Warn("Icom LAN: the radio did not go to memory mode (" + Said(ack) + ')');
                return;
            }
            var frame = IcomLanScope.BankFrame(to, ScopeController, bank);
            var ans = await SendOwn(frame);
            AppLogger.Hamlib.Info("Icom LAN: memory bank " + bank + " (" + Convert.ToHexString(frame) + "): " + Said(ans));
            if (ans != 0xFB) return;
            _lastGroup = bank;      // the next name read asks this group first
            IcomLanScope.ReportBank(bank);
            // SelectMemory sends 08 again before choosing the channel; the radio is already in
            // memory mode by then.
            SelectMemory(m.MemFirst, 0);
        });
    }

    /// <summary>
    /// Takes the radio's levels from the band meter's menu. The latest request per kind wins -
    /// a drag sends a burst, and an older value taking the radio after a newer one would leave
    /// it where the knob happens to have been last.
    /// </summary>
    private void SetLevel(RxLevel kind, int value)
    {
        var to = _radioAddr;
        if (_link == null || to == 0) return;
        // The map holds only the newest value per kind, so a burst from a drag collapses to the
        // last value. _levelBusy makes sure only one pump runs.
        lock (_levelWant)
        {
            _levelWant[kind] = value;
            if (_levelBusy) return;
            _levelBusy = true;
        }
        _ = Task.Run(async () =>
        {
            while (true)
            {
                RxLevel kind;
                int value;
                lock (_levelWant)
                {
                    // Clearing _levelBusy under the same lock that adds work closes the race: a
                    // request arriving just now either is picked up by this pump or starts a new
                    // one.
                    if (_levelWant.Count == 0) { _levelBusy = false; break; }
                    var first = _levelWant.First();
                    kind = first.Key;
                    value = first.Value;
                    _levelWant.Remove(kind);
                }
                var ack = await SendOwn(IcomLanScope.LevelFrame(to, ScopeController, kind, value)).ConfigureAwait(false);
                if (ack != 0xFB)
                    AppLogger.Hamlib.Warn($"Icom LAN: {kind} {value} not taken ({Said(ack)})");
            }
        });
    }

    /// <summary>Reads each of the band meter's levels from the radio, one at a time.</summary>
    private void ReadLevels()
    {
        var to = _radioAddr;
        if (_link == null || to == 0) return;
        _ = Task.Run(async () =>
        {
            foreach (RxLevel kind in Enum.GetValues<RxLevel>())
            {
                var (frame, cmd, sub) = IcomLanScope.LevelReadFrame(to, ScopeController, kind);
                var ans = await SendOwnRead(frame, cmd, sub).ConfigureAwait(false);
                if (ans != null && IcomLanScope.LevelValue(ans, kind) is { } v)
                    IcomLanScope.ReportLevel(kind, v);
                else
                    AppLogger.Hamlib.Info($"Icom LAN: {kind} could not be read");
            }
        });
    }

    /// <summary>Takes the radio controls from the Radio operation panel's menu - the levels'
    /// twin, rides the same pump under the same rule (one frame at a time, latest value).</summary>
    private void SetSetting(RigSetting s, int value)
    {
        var to = _radioAddr;
        if (_link == null || to == 0) return;
        lock (_settingWant)
        {
            _settingWant[s] = value;
            if (_settingBusy) return;
            _settingBusy = true;
        }
        _ = Task.Run(async () =>
        {
            while (true)
            {
                RigSetting s; int value;
                lock (_settingWant)
                {
                    if (_settingWant.Count == 0) { _settingBusy = false; break; }
                    var first = _settingWant.First();
                    s = first.Key; value = first.Value;
                    _settingWant.Remove(s);
                }
                var frame = IcomLanControl.Frame(to, ScopeController, s, value);
                // A setting with no frame for this model is dropped quietly.
                if (frame == null) continue;
                var ack = await SendOwn(frame).ConfigureAwait(false);
                // An A/B selection the radio took is remembered by the bridge.
                if (ack == 0xFB && s == RigSetting.Vfo && value is 0 or 1) _abVfo = value;
                if (ack == 0xFB) IcomLanControl.Report(s, value);
                else AppLogger.Hamlib.Warn($"Icom LAN: {s} {value} not taken ({Said(ack)})");
            }
        });
    }

    /// <summary>Reads the given controls (all when none are given) from the radio onto the
    /// Radio operation panel's menus, one at a time.</summary>
    private void ReadSettings(RigSetting[]? only)
    {
        var to = _radioAddr;
        if (_link == null || to == 0) return;
        _ = Task.Run(async () =>
        {
            foreach (RigSetting s in only ?? Enum.GetValues<RigSetting>())
            {
                // A/B's selection the radio cannot be asked for is the bridge's own to tell.
                if (s == RigSetting.Vfo && _abVfo >= 0 && !IcomLanControl.Readable(s))
                { IcomLanControl.Report(s, _abVfo); continue; }
                if (IcomLanControl.ReadFrame(to, ScopeController, s) is (var frame, var cmd, var sub))
                {
                    var ans = await SendOwnRead(frame, cmd, sub).ConfigureAwait(false);
                    if (ans != null && IcomLanControl.Value(ans, s) is { } v)
                        IcomLanControl.Report(s, v);
                    else if (Unread(s))
                        AppLogger.Hamlib.Info($"Icom LAN: {s} could not be read");
                }
            }
        });
    }

    /// <summary>Keeps the meters current while they are wanted - each meter read in turn with a
    /// short pause between.</summary>
    private int _metersRunning;

    private void OnMetersWanted(bool want)
    {
        // The exchange lets only one meter loop run; wanting the meters again while it runs does
        // nothing.
        if (!want || Interlocked.Exchange(ref _metersRunning, 1) == 1) return;
        _ = Task.Run(async () =>
        {
            try
            {
                // The loop ends when the meters are no longer wanted or the link drops. The flag
                // is released in finally, so the next want starts it again.
                while (IcomLanControl.MetersWanted && _link != null)
                {
                    var to = _radioAddr;
                    if (to == 0) { await Task.Delay(500).ConfigureAwait(false); continue; }
                    foreach (RigMeter m in Enum.GetValues<RigMeter>())
                    {
                        var (f, cmd, sub) = IcomLanControl.MeterFrame(to, ScopeController, m);
                        var ans = await SendOwnRead(f, cmd, sub).ConfigureAwait(false);
                        if (ans != null && IcomLanControl.MeterValue(ans, m) is { } v)
                            IcomLanControl.ReportMeter(m, v);
                        // Reads are spaced 80 ms apart so other own requests can get through the
                        // gate.
                        await Task.Delay(80).ConfigureAwait(false);
                    }
                }
            }
            finally { Interlocked.Exchange(ref _metersRunning, 0); }
        });
    }

    /// <summary>Which controls have been reported unreadable - logged once each.</summary>
    private readonly HashSet<RigSetting> _settingUnread = new();
    private bool Unread(RigSetting k) { lock (_settingUnread) return _settingUnread.Add(k); }

    private static string Said(byte ack) => ack == 0xFA ? "it said NG" : "no answer";

    // ---- PTT -------------------------------------------------------------

    internal static byte[] PttFrame(byte to, bool on) =>
        [0xFE, 0xFE, to, ScopeController, 0x1C, 0x00, (byte)(on ? 1 : 0), 0xFD];

    /// <summary>Keys or unkeys the radio directly over the control link; an unkey is repeated
    /// twice more unless keyed again. False when there is no radio to send to.</summary>
    public bool SetPtt(bool on)
    {
        var link = _link;
        // With the address not learnt yet, the model's default address is used instead.
        byte to = _radioAddr != 0 ? _radioAddr : _model.Address;
        if (link == null || to == 0) return false;
        // _pttOn is set before sending, so a key-up pending from an earlier unkey sees it and
        // stops repeating.
        _pttOn = on;
        IcomLanScope.TransmittingByLan = on;
        var frame = PttFrame(to, on);
        StartTrace();
        link.SendCiv(frame);
        if (!on)
        {
            _ = Task.Run(async () =>
            {
                // The unkey is sent twice more, 150 ms apart, in case a frame was lost; keying
                // again cancels the repeats.
                for (var i = 0; i < 2 && !_pttOn; i++)
                {
                    await Task.Delay(150).ConfigureAwait(false);
                    if (!_pttOn) _link?.SendCiv(frame);
                }
            });
        }
        AppLogger.Hamlib.Info("Icom LAN: PTT " + (on ? "on" : "off") + " sent to the radio directly");
        return true;
    }

    public void Dispose()
    {
        // Dispose runs once; _stop marks it done.
        if (_stop) return;
        // The radio is unkeyed before anything is torn down, while the link can still carry the
        // frame.
        if (_pttOn && _link != null)
        {
            byte to = _radioAddr != 0 ? _radioAddr : _model.Address;
            if (to != 0)
            {
                var off = PttFrame(to, false);
                _link.SendCiv(off);
                _link.SendCiv(off);
            }
            _pttOn = false;
            IcomLanScope.TransmittingByLan = false;
        }
        IcomLanScope.WantedChanged -= ApplyScope;
        IcomLanScope.SpanRequested -= SendSpan;
        IcomLanScope.FrequencyRequested -= SetFrequency;
        IcomLanScope.VfoRequested -= SelectVfo;
        IcomLanScope.MemoryRequested -= SelectMemory;
        IcomLanScope.BankRequested -= SelectBank;
        IcomLanScope.LevelRequested -= SetLevel;
        IcomLanScope.LevelsReadRequested -= ReadLevels;
        IcomLanControl.Requested -= SetSetting;
        IcomLanControl.ReadRequested -= ReadSettings;
        IcomLanControl.MetersWantedChanged -= OnMetersWanted;
        // The scope output is switched off while the link is still there to carry it.
        if (_scopeOn && _link != null && _radioAddr != 0)
            _link.SendCiv(new byte[] { 0xFE, 0xFE, _radioAddr, ScopeController, 0x27, 0x11, 0x00, 0xFD });
        // _stop is set before the listener and client close, so the accept and read loops take the
        // exceptions this causes as a stop and do not retry.
        _stop = true;
        _cts.Cancel();
        try { _listener.Stop(); } catch { }
        _udp.Close();
        lock (_lock)
        {
            try { _client?.Close(); } catch { }
            _client = null;
        }
        _link?.Dispose();
        _link = null;
    }
}
