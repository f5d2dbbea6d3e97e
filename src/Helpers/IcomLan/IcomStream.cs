using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace ShackAssistant.Helpers.IcomLan;

/// <summary>
/// A UDP connection to an Icom LAN radio, at one port.
///
/// One of these per port (control, CI-V, audio). Its receive loop runs on
/// its own background thread.
/// </summary>
internal sealed class IcomStream : IDisposable
{
    public string Name { get; }
    public uint LocalSid { get; set; }
    public uint RemoteSid { get; set; }
    /// <summary>Stays false until the radio answers the LOGIN.</summary>
    public bool GotRemoteSid { get; private set; }
    /// <summary>The local UDP port this stream is bound to.</summary>
    public int LocalPort => ((IPEndPoint)_udp.Client.LocalEndPoint!).Port;
    public DateTime LastHeard { get; private set; } = DateTime.UtcNow;

    public Action<byte[]>? Packet;

    private readonly object _sendLock = new();
    private ushort _seq = 1;
    // What we sent, with when — a radio that missed a datagram asks for it to be sent again;
    // the newest ten seconds are kept.
    private readonly List<(ushort Seq, byte[] Packet, DateTime At)> _sent = new();
    internal const int KeepSentSeconds = 10;   // how much of our past the radio can still ask to be sent again
    internal const int PingEveryTicks = 5;
    private DateTime _lastIdle = DateTime.MinValue;

    private UdpClient _udp;
    private ushort _pingSeq;
    private bool _pinging;                    // whether to answer the radio's pings
    private bool _idle = true;                // whether to send the "still here" packet
    private int _tick;                        // the 100 ms ticks it has been called for
    private System.Threading.Timer? _timer;
    private Thread _rx;
    private volatile bool _stop;
    private ushort _pingInner = 0x8304;

    private readonly object _waitLock = new();
    private readonly List<(Func<byte[], bool> Match, TaskCompletionSource<byte[]> Done)> _waiters = new();

    /// <summary>Whether a radio's ask-again for a packet already sent is answered with
    /// the packet itself; when off, an idle packet under the asked-for number goes instead.</summary>
    public bool AnswerResends = true;

    public int AskedOfUs, CouldNotResend, WeAsked;

    public IcomStream(string name, IPAddress host, int port)
    {
        Name = name;
        // Port 0 lets the system pick a free local port; Connect then makes the stream send to and
        // hear from the radio's port only.
        _udp = new UdpClient(new IPEndPoint(IPAddress.Any, 0));
        _udp.Connect(host, port);
        var ep = (IPEndPoint)_udp.Client.LocalEndPoint!;
        // SID = local IP number shifted up 16 bits, or'd with the low 16 bits of the port.
        var b = ep.Address.MapToIPv4().GetAddressBytes();
        LocalSid = (BinaryPrimitives.ReadUInt32BigEndian(b) << 16) | (uint)(ep.Port & 0xFFFF);

        _rx = new Thread(ReceiveLoop) { IsBackground = true, Name = "IcomLan " + name };
        _rx.Start();
    }

    // ---- sending ---------------------------------------------------------

    /// <summary>A packet with the common header: 16 bytes and the SIDs, ready for the type's payload.</summary>
    public byte[] NewPacket(int length, ushort type, ushort seq = 0)
    {
        var p = new byte[length];
        // The first four bytes carry the total length, so a caller that shortens the header field
        // (as SendPing and AskAgain do with byte 0) must keep it matching the array.
        BinaryPrimitives.WriteUInt32LittleEndian(p.AsSpan(0), (uint)length);
        BinaryPrimitives.WriteUInt16LittleEndian(p.AsSpan(4), type);
        BinaryPrimitives.WriteUInt16LittleEndian(p.AsSpan(6), seq);
        BinaryPrimitives.WriteUInt32BigEndian(p.AsSpan(8), LocalSid);
        BinaryPrimitives.WriteUInt32BigEndian(p.AsSpan(12), RemoteSid);
        return p;
    }

    /// <summary>
    /// Send failures are swallowed: a lost datagram is the protocol's to recover through resend
    /// requests, not the caller's.
    /// </summary>
    public void SendRaw(byte[] p) { try { _udp.Send(p, p.Length); } catch { } }
    private void SendTwice(byte[] p) { SendRaw(p); SendRaw(p); }

    /// <summary>
    /// A packet that carries its own sequence number, one per packet on the stream. It is
    /// kept for <see cref="KeepSentSeconds"/> so the radio can ask for it again.
    /// </summary>
    public void SendTracked(byte[] p)
    {
        lock (_sendLock)
        {
            // The sequence is stamped under the same lock that stores the copy, so a resend always
            // finds the exact bytes that went out under that number.
            BinaryPrimitives.WriteUInt16LittleEndian(p.AsSpan(6), _seq);
            _sent.Add((_seq, p, DateTime.UtcNow));
            while (_sent.Count > 0 && (DateTime.UtcNow - _sent[0].At).TotalSeconds > KeepSentSeconds) _sent.RemoveAt(0);
            // The ushort wraps from 65535 to 0; old entries with a reused number are gone by then
            // unless over 65536 packets go out in ten seconds.
            SendRaw(p); _seq++;
        }
    }

    /// <summary>The opening exchange: 0x03 out, the radio's 0x04 (with its SID) back,
    /// then 0x06 out and the radio's 0x06 back. Returns what went wrong, or null once
    /// the radio has answered both.</summary>
    public async Task<string?> HandshakeAsync(TimeSpan timeout)
    {
        var login = NewPacket(16, 0x03);
        // The waiter is registered before sending, so a reply that arrives at once is not missed.
        var got = WaitFor(r => r.Length == 16 && r[4] == 0x04 && r[5] == 0, timeout);
        // Each handshake packet goes twice, because a single lost datagram would otherwise cost a
        // whole timeout.
        SendTwice(login);
        var status = await got;
        if (status == null) return $"{Name}: the radio did not answer (is Network Control on?)";
        // The radio's SID is read from bytes 8–11 of its reply, where NewPacket puts the local SID
        // of the sender.
        RemoteSid = BinaryPrimitives.ReadUInt32BigEndian(status.AsSpan(8));
        GotRemoteSid = true;

        var ready = NewPacket(16, 0x06, 1);
        var got2 = WaitFor(r => r.Length == 16 && r[4] == 0x06 && r[5] == 0, timeout);
        SendTwice(ready);
        return (await got2) == null ? $"{Name}: the radio did not get ready" : null;
    }

    public async Task<byte[]?> WaitFor(Func<byte[], bool> match, TimeSpan timeout)
    {
        var done = new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously);
        var entry = (match, done);
        lock (_waitLock) _waiters.Add(entry);
        // On timeout the result is null; the waiter is removed either way so a late reply flows on
        // to Packet instead.
        var first = await Task.WhenAny(done.Task, Task.Delay(timeout)).ConfigureAwait(false);
        lock (_waitLock) _waiters.Remove(entry);
        return ReferenceEquals(first, done.Task) ? done.Task.Result : null;
    }

    /// <summary>Idle + PING timers: idle every
    /// 100 ms when <paramref name="sign"/>, PING every 500 ms from
    /// <paramref name="firstPingSeq"/>.</summary>
    public void StartKeepAlive(ushort firstPingSeq, bool sign = true)
    {
        _pingSeq = firstPingSeq; _pinging = true; _idle = sign;
        // The timer fires every 100 ms; pings go out every fifth tick, so once every 500 ms.
        _timer = new System.Threading.Timer(_ => KeepAlive(), null, 100, 100);
    }

    private void KeepAlive()
    {
        if (_stop) return;
        var now = DateTime.UtcNow;
        // The idle packet says "we are still here".
        if (_idle && (now - _lastIdle).TotalSeconds >= 0.09)
        {
            _lastIdle = now;
            SendTracked(NewPacket(16, 0x00));
        }
        if (++_tick % IcomStream.PingEveryTicks == 0) SendPing(null, _pingSeq++);
    }

    private void SendPing(byte[]? replyId, ushort seq)
    {
        var p = NewPacket(21, 0x07, seq);
        p[0] = 0x15;
        // Our own ping request: a random byte, then the running inner counter low byte first, then
        // 0x06; a reply copies back these four bytes 17–20.
        if (replyId == null) { p[16] = 0x00; p[17] = (byte)Random.Shared.Next(256); p[18] = (byte)_pingInner; p[19] = (byte)(_pingInner >> 8); p[20] = 0x06; _pingInner++; }
        else { p[16] = 0x01; replyId.CopyTo(p, 17); }
        SendRaw(p);
    }

    // ---- receiving -------------------------------------------------------

    private void ReceiveLoop()
    {
        var ep = new IPEndPoint(IPAddress.Any, 0);
        while (!_stop)
        {
            byte[] r;
            try { r = _udp.Receive(ref ep); }
            catch { if (_stop) break; Thread.Sleep(50); continue; }   // a disconnect interrupted it
            LastHeard = DateTime.UtcNow;
            try { Handle(r); } catch (Exception ex) { AppLogger.Hamlib.Warn($"Icom LAN {Name}: {ex.Message}"); }
        }
    }

    private void Handle(byte[] r)
    {
        // PING: a request is answered at once; a reply to our own request is dropped.
        if (r.Length == 21 && r[1] == 0 && r[2] == 0 && r[3] == 0 && r[4] == 0x07 && r[5] == 0)
        {
            // The reply carries the radio's own sequence number and the four id bytes, so the
            // radio can pair it with its request.
            if (r[16] == 0x00 && _pinging) SendPing(r[17..21], BinaryPrimitives.ReadUInt16LittleEndian(r.AsSpan(6)));
            return;
        }

        // A retransmit request: one packet (16) or a range of ours (24).
        if (r.Length >= 16 && r[4] == 0x01 && r[5] == 0x00 && r[1] == 0 && r[2] == 0 && r[3] == 0)
        {
            if (r[0] == 16) Resend(BinaryPrimitives.ReadUInt16LittleEndian(r.AsSpan(6)));
            else if (r[0] == 24) for (int p = 16; p + 4 <= r.Length; p += 4)  // first(LE) last(LE)
            {
                ushort first = BinaryPrimitives.ReadUInt16LittleEndian(r.AsSpan(p));
                ushort last = BinaryPrimitives.ReadUInt16LittleEndian(r.AsSpan(p + 2));
                // A range is walked with wrap past 65535 and capped at 64 resends, so a reversed
                // or huge range cannot flood the link.
                for (ushort s = first, n = 0; n < 64; s++, n++) { Resend(s); if (s == last) break; }
            }
            return;
        }

        // The first waiter that matches takes the packet, and it is not passed on to Packet.
        lock (_waitLock)
            foreach (var (match, done) in _waiters)
                if (match(r)) { done.TrySetResult(r); return; }

        Packet?.Invoke(r);
    }

    /// <summary>Send one of our packets back, as the radio asked — a packet we do not have
    /// (never sent, or sent too long ago) is counted.</summary>
    private void Resend(ushort seq)
    {
        AskedOfUs++;
        if (!AnswerResends) { SendTwice(NewPacket(16, 0x00, seq)); return; }   // an idle packet under the asked-for number stands in
        byte[]? held = null;
        lock (_sendLock) foreach (var (s, p, _) in _sent) if (s == seq) { held = p; break; }
        if (held == null) CouldNotResend++;
        SendTwice(held ?? NewPacket(16, 0x00, seq));
    }

    /// <summary>Ask the radio, once, for a packet we missed — one word, or from..to
    /// when it is clear what is missing. The radio does the resending.</summary>
    public void AskAgain(ushort from, ushort to)
    {
        WeAsked++;
        if (from == to) { SendTwice(NewPacket(16, 0x01, from)); return; }   // retransmit request, type 0x01
        var p = NewPacket(24, 0x01);
        // Byte 0 is 24, the array's length: this is the length field the radio reads
        // for a range request, matching the 24 checked on receipt.
        p[0] = 0x18;
        BinaryPrimitives.WriteUInt16LittleEndian(p.AsSpan(16), from);  // the range goes low-then-high
        BinaryPrimitives.WriteUInt16LittleEndian(p.AsSpan(18), to);
        BinaryPrimitives.WriteUInt16LittleEndian(p.AsSpan(20), from);
        BinaryPrimitives.WriteUInt16LittleEndian(p.AsSpan(22), to);
        SendTwice(p);
    }

    public void Dispose()
    {
        if (_stop) return;                    // already disposed
        _timer?.Dispose(); _pinging = false;
        // The goodbye is sent only when the radio knows our SID; before the handshake finished
        // there is no session to close.
        if (GotRemoteSid) SendTwice(NewPacket(16, 0x05));   // DISCONNECT
        // Set after the last send, so the closing packet still goes out; closing the socket then
        // breaks the blocked Receive and the loop sees the flag.
        _stop = true;
        try { _udp.Close(); } catch { }
    }
}
