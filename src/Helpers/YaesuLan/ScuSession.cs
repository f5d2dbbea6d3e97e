using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;

namespace ShackAssistant.Helpers.YaesuLan;

/// <summary>
/// One logged-in SCU-LAN10 session.
///
/// The login goes out on the control port. The unit answers with a session offer (type 131)
/// that carries the session id and capability bytes. After that the CAT, audio and scope
/// channels are set up, and keepalives are sent on all four channels.
///
/// A wrong password gets no refusal, only silence, so it looks the same as a unit that is
/// not there.
/// </summary>
public sealed partial class ScuSession : IDisposable
{
    readonly ScuConfig _cfg;
    readonly UdpClient[] _sock = new UdpClient[4];
    /// <summary>
    /// There is one sequence counter per socket, indexed like _sock: 0 control, 1 CAT, 2 audio, 3
    /// scope.
    /// </summary>
    readonly byte[] _seq = new byte[4];
    readonly BlockingCollection<(byte Type, byte A, byte[] Body)> _ctrl = new();
    /// <summary>
    /// The CAT port's handshake answers, kept on their own queue apart from the control port's.
    /// </summary>
    readonly BlockingCollection<(byte Type, byte A, byte[] Body)> _catCtl = new();
    readonly CancellationTokenSource _cts = new();
    readonly object _sendLock = new();
    /// <summary>
    /// This holds the tick of the last valid frame on any port. The four receive threads write it
    /// and the keepalive loop reads it, so every access goes through Interlocked.
    /// </summary>
    long _heard;
    byte _cmdSeq;
    volatile bool _up;
    volatile bool _disposed;
    /// <summary>
    /// This goes from 0 to 1 once, so Lost is raised at most once per session.
    /// </summary>
    int _lostSaid;
    /// <summary>The last CAT answer passed on. An identical answer with the same transaction id
    /// is not raised again, so only changes reach <see cref="CatReceived"/>.</summary>
    (byte Tid, string Cat) _lastCat = (0, "");
    /// <summary>No packet for longer than this means the unit has gone away</summary>
    public const int SilentMs = 5000;

    public string Capabilities { get; private set; } = "";
    public byte SessionId { get; private set; }

    public event Action<string>? CatReceived;      // one CAT answer
    public event Action<byte[]>? ScopeReceived;    // a scope channel data body
    public event Action<byte[]>? AudioReceived;    // the body, not the header
    public event Action<string>? Lost;

    public ScuSession(ScuConfig cfg) { _cfg = cfg; }

    public bool IsUp => _up;

    /// <summary>Log in and bring the four channels up. Returns null on success, or the reason.</summary>
    public async Task<string?> OpenAsync()
    {
        try
        {
            var ip = (await Dns.GetHostAddressesAsync(_cfg.Host).ConfigureAwait(false))
                   .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);
            if (ip == null)
                return _cfg.Host + " has no IPv4 address (the SCU-LAN10 knows no IPv6)";

            for (var i = 0; i < 4; i++)
            {
                // Bind to ANY:0 so the system picks an ephemeral source port, then connect
                // to the resolved IPv4 endpoint for this channel.
                var s = new UdpClient(new IPEndPoint(IPAddress.Any, 0));
                s.Client.ReceiveBufferSize = 256 * 1024;
                s.Connect(new IPEndPoint(ip, _cfg.PortFor(i)));
                // SIO_UDP_CONNRESET off: keeps ICMP port-unreachable replies from turning
                // into SocketException(10054) on receive.
                try { s.Client.IOControl(unchecked((int)0x9800000C), new byte[1], null); }
                catch { /* older stacks lack it - the receive loop catches the resets */ }
                _sock[i] = s;
                // This copies i, because the lambda would otherwise capture the loop variable that
                // every iteration shares.
                var port = i;
                new Thread(() => ReceiveLoop(port)) { IsBackground = true, Name = $"SCU-LAN10 rx {port}" }.Start();
            }

            // the init packets go out on the control port first
            foreach (var p in ScuCodec.InitPackets) _sock[0].Send(p, p.Length);
            // The login frame below carries sequence 6, so the control counter stands one below
            // it.
            _seq[0] = 5;
            await Task.Delay(50).ConfigureAwait(false);

            // the login on the control port, at sequence 6
            var body = ScuCodec.AuthBody(_cfg.User, _cfg.Password);
            var req = ScuCodec.Frame(6, 252, 3, body, 58);
            _sock[0].Send(req, req.Length);
            _seq[0] = 6;

            // WaitFor drops any packet of another type. A null result here means the unit stayed
            // silent.
            var offer = await WaitFor(_ctrl, 131, SilentMs).ConfigureAwait(false);
            if (offer == null || offer.Length < 1)
                return $"no answer to the login from {_cfg.Host}:{_cfg.BasePort} - wrong user or password, the unit is " +
                       "not there, or the ports are blocked (the unit says nothing on a wrong password)";

            // The session id from the offer leads every channel-setup body that follows.
            SessionId = offer[0];
            // With 14 or more bytes, the capabilities are offer bytes 9 to 13 as hex. A shorter
            // offer is logged whole.
            Capabilities = offer.Length >= 14 ? Convert.ToHexString(offer, 9, 5) : Convert.ToHexString(offer);
            AppLogger.Hamlib.Info($"SCU-LAN10 {_cfg.Host}: logged in, session {SessionId:X2}, capabilities {Capabilities}");

            // CAT channel setup: announce it on the control port, then open it on the CAT port
            var sid = SessionId;
            Send(0, 253, 1, new byte[] { sid, 0, 0, 0, 0x51, 0xC3, 0x00, 0x96, 0, 0 }, reliable: false);
            // The answer is waited for but not checked. A timeout only delays the next step.
            await WaitFor(_ctrl, 129, 1500).ConfigureAwait(false);
            Send(1, 253, 6, new byte[] { sid, 0, 0, 0 }, reliable: true);
            await WaitFor(_catCtl, 134, 1000).ConfigureAwait(false);
            await Task.Delay(150).ConfigureAwait(false);
            // audio, then scope: each announced on the control port and opened on its own port,
            // with a pause between the requests
            Send(0, 254, 1, new byte[] { sid, 0, 0, 0, 0x52, 0xC3 }, reliable: false);
            await WaitFor(_ctrl, 129, 1000).ConfigureAwait(false);
            await Task.Delay(150).ConfigureAwait(false);
            Send(2, 254, 6, new byte[] { sid, 0, 0, 0 }, reliable: true);
            await Task.Delay(150).ConfigureAwait(false);
            Send(0, 250, 1, new byte[] { sid, 0, 0, 0, 0x53, 0xC3 }, reliable: false);
            await WaitFor(_ctrl, 129, 1000).ConfigureAwait(false);
            await Task.Delay(150).ConfigureAwait(false);
            Send(3, 250, 6, new byte[] { sid, 0, 0, 0 }, reliable: true);
            await Task.Delay(150).ConfigureAwait(false);

            // a first keepalive on every channel
            SendKeepalives();
            // The silence clock restarts here, so the link gets a full SilentMs after setup before
            // it counts as lost.
            Interlocked.Exchange(ref _heard, Environment.TickCount64);

            // Until this is set, control and CAT-port handshake frames are queued. After it,
            // control frames are dropped.
            _up = true;
            _ = Task.Run(KeepaliveLoop);
            AppLogger.Hamlib.Info($"SCU-LAN10 {_cfg.Host}: channels set up");
            return null;
        }
        catch (Exception ex) when (ex is SocketException or ObjectDisposedException or InvalidOperationException)
        {
            // Only these exception types become a returned reason. Any other exception propagates
            // to the caller.
            return ex.Message;
        }
    }

    /// <summary>A CAT command out on the CAT port</summary>
    public void SendCat(string cat)
    {
        if (!_up || _disposed) return;
        byte tid;
        lock (_sendLock)
        {
            // transaction ids wrap at 255; 0 is skipped
            if (++_cmdSeq == 0) _cmdSeq = 1;
            tid = _cmdSeq;
        }
        var body = ScuCodec.CatBody(SessionId, tid, cat);
        // sent twice, as the unit does not acknowledge each command
        Send(1, 253, 7, body, reliable: false);
        Send(1, 253, 7, body, reliable: false);
    }

    /// <summary>Audio out on the audio port, each block sent twice</summary>
    public void SendAudio(byte[] body)
    {
        if (!_up || _disposed) return;
        Send(2, 254, 7, body, reliable: false);
        Send(2, 254, 7, body, reliable: false);
    }

    /// <summary>The keepalive body and the channel byte for each of the four ports</summary>
    static readonly byte[] KeepaliveBody = new byte[4];
    static readonly byte[] Channels = { 252, 253, 254, 250 };

    void SendKeepalives()
    {
        for (var i = 0; i < 4; i++) Send(i, Channels[i], 5, KeepaliveBody, false);
    }

    async Task KeepaliveLoop()
    {
        while (!_cts.IsCancellationRequested)
        {
            try { await Task.Delay(1000, _cts.Token).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
            SendKeepalives();
            // This is checked after each round of keepalives. Once the unit is lost, the loop ends
            // and no more keepalives go out.
            if (Environment.TickCount64 - Interlocked.Read(ref _heard) > SilentMs)
            {
                SayLost($"the SCU-LAN10 at {_cfg.Host} stopped answering");
                return;
            }
        }
    }

    void ReceiveLoop(int port)
    {
        var remote = new IPEndPoint(IPAddress.Any, 0);
        while (!_disposed)
        {
            byte[] data;
            // Dispose closes the socket to unblock this call. The resulting exception ends the
            // loop through the _disposed check.
            try { data = _sock[port].Receive(ref remote); }
            catch (Exception ex) when (ex is SocketException or ObjectDisposedException or NullReferenceException)
            {
                if (_disposed) break;
                // connection resets from ICMP port-unreachable replies can still come through
                continue;
            }
            if (!ScuCodec.TryOpen(data, out var ch, out var a, out var type, out var body)) continue;
            // A valid frame on any of the four ports counts as hearing the unit.
            Interlocked.Exchange(ref _heard, Environment.TickCount64);
            switch (port)
            {
                case 0:  // the control channel - only read during the startup
                    if (!_up) TryQueue(_ctrl, (type, a, body));
                    break;
                case 1:  // the CAT channel
                    if (type == 135) OnCat(body);
                    else if (!_up) TryQueue(_catCtl, (type, a, body));
                    break;
                case 2:  // the audio channel
                    if (type == 135) AudioReceived?.Invoke(body);
                    break;
                case 3:  // the scope channel
                    if (type == 135) ScopeReceived?.Invoke(body);
                    break;
            }
        }
    }

    static void TryQueue(BlockingCollection<(byte, byte, byte[])> q, (byte, byte, byte[]) item)
    {
        // After Dispose has completed the queue, TryAdd throws. Swallowing that keeps a late frame
        // from ending the receive thread.
        try { q.TryAdd(item); } catch (InvalidOperationException) { }
    }

    void OnCat(byte[] body)
    {
        // too short to hold a CAT answer
        if (body.Length <= 4) return;
        foreach (var r in ScuCodec.CatMessages(body))
        {
            lock (_sendLock)
            {
                // A repeat with the same id and text is skipped. A new id or changed text is
                // raised.
                if (_lastCat.Tid == body[0] && _lastCat.Cat == r) continue;
                _lastCat = (body[0], r);
            }
            CatReceived?.Invoke(r);
        }
    }

    /// <summary>
    /// The deadline is fixed once at the start. Non-matching packets taken meanwhile are lost. The
    /// wait returns null on timeout or after Dispose.
    /// </summary>
    static Task<byte[]?> WaitFor(BlockingCollection<(byte Type, byte A, byte[] Body)> q, int type, int ms)
    {
        var until = Environment.TickCount64 + ms;
        return Task.Run<byte[]?>(() =>
        {
            while (true)
            {
                // The remaining time is recomputed each pass, so discarded packets do not extend
                // the wait.
                var wait = (int)(until - Environment.TickCount64);
                if (wait <= 0) return null;
                try
                {
                    if (q.TryTake(out var p, wait) && p.Type == type) return p.Body;
                }
                catch (ObjectDisposedException) { return null; }
            }
        });
    }

    void SayLost(string why)
    {
        // _up drops on every call, even when Lost was already raised.
        _up = false;
        if (Interlocked.Exchange(ref _lostSaid, 1) == 0) Lost?.Invoke(why);
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _up = false;
        // This stops the keepalive loop before the sockets close.
        _cts.Cancel();
        foreach (var s in _sock) { try { s?.Close(); } catch { } }
        // After completion, late frames are refused through TryQueue.
        _ctrl.CompleteAdding();
        _catCtl.CompleteAdding();
    }
}
