using System.Buffers.Binary;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace ShackAssistant.Helpers.IcomLan;

/// <summary>
/// Talks to an Icom radio over LAN with no middleware - the three UDP "tunnels" the radio uses. No
/// Hamlib in the path.
/// </summary>
public sealed class IcomLanLink : IDisposable, ILanAudioLink
{
    public const int DefaultControlPort = 50001;
    public const int DefaultSerialPort = 50002;
    public const int DefaultAudioPort = 50003;

    private IcomStream? _control, _serial, _audio;
    private bool _serialOpen, _disposed;
    private ushort _authSeq, _civSeq, _rxNext;
    private byte[] _authId = new byte[6], _replyId = new byte[16];
    private string _user = "";
    private bool _rxStarted;
    private DateTime _lastAuth = DateTime.UtcNow;

    /// <summary>CI-V frames from the radio, unwrapped from the serial stream.</summary>
    public Action<byte[]>? CivReceived;
    /// <summary>Whether to open the audio stream as well. Set it before <see cref="OpenAsync"/>.</summary>
    public bool WithAudio { get; set; } = true;
    /// <summary>The rates, codecs and buffers asked of the radio for audio.</summary>
    public IcomLanAudioSetup Audio { get; set; } = IcomLanAudioSetup.Default;
    public IcomLanAudioFormat Format => Audio.Rx;
    public IcomLanAudioFormat TxFormat => Audio.Tx;
    /// <summary>The transmit prebuffer asked of the radio for the current session, 0 when transmit audio is off.</summary>
    public static int TxBufferMs { get; private set; } = 150;
    /// <summary>Raised once if the session dies, with the reason.</summary>
    public Action<string>? Lost;
    /// <summary>The radio's own name, asked for during login.</summary>
    public string RadioName { get; private set; } = "";
    public bool IsOpen => _serialOpen && !_disposed;

    /// <summary>
    /// Logs in, gets the CI-V port granted and opens it. Returns null on success, or why it did not.
    /// </summary>
    public async Task<string?> OpenAsync(string host, int controlPort, string user, string password,
        TimeSpan? timeout = null, int serialPort = 0, int audioPort = 0)
    {
        var t = timeout ?? TimeSpan.FromSeconds(3);
        try
        {
            var ips = await Dns.GetHostAddressesAsync(host).ConfigureAwait(false);
            var ip = ips.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);
            if (ip == null) return "no IPv4 address for " + host;
            _user = user;

            _control = new IcomStream("control", ip, controlPort);
            var error = await _control.HandshakeAsync(t).ConfigureAwait(false);
            if (error != null) return error;

            // The login answer is 0x60 long, with type 0 at byte 4.
            var loginAnswerTask = _control.WaitFor(r => r.Length == 0x60 && r[0] == 0x60 && r[4] == 0, t);
            _control.SendTracked(LoginPacket(user, password));
            var login = await loginAnswerTask.ConfigureAwait(false);
            if (login == null) return "the radio did not answer the login";
            // A wrong user or password comes back as FF FF FF FE in the error field.
            if (login[48] == 0xFF && login[49] == 0xFF && login[50] == 0xFF && login[51] == 0xFE)
                return "the radio refused the user name or password (its network user, set in the radio's menu)";

            // The six bytes from the login answer identify this session in every later auth and
            // stream request.
            Array.Copy(login, 26, _authId, 0, 6);
            _control.StartKeepAlive(2, sign: true);

            var loginOk = _control.WaitFor(r => r.Length == 0x40 && r[0] == 0x40 && r[21] == 0x05, t);
            var capsTask = _control.WaitFor(r => r.Length == 0xA8 && r[0] == 0xA8, t);
            _control.SendTracked(AuthPacket(0x02));
            _control.SendTracked(AuthPacket(0x05));
            if (await loginOk.ConfigureAwait(false) == null) return "the radio did not confirm the login";
            var caps = await capsTask.ConfigureAwait(false);
            if (caps == null) return "the radio did not send its capabilities";
            Array.Copy(caps, 66, _replyId, 0, 16);
            RadioName = CString(caps, 82, 32);
            if (caps.Length >= 153)
            {
                AppLogger.Hamlib.Info($"Icom LAN: {RadioName} offers receive rates {caps[149]:X2}{caps[150]:X2}, " +
                               $"transmit rates {caps[151]:X2}{caps[152]:X2}; asking receive " +
                               (Audio.RxOn ? $"{Format.Rate} Hz codec {Format.Codec:X2} prebuffer {Audio.RxPrebufferMs} ms" : "off") + ", transmit " +
                               (Audio.TxOn ? $"{TxFormat.Rate} Hz codec {TxFormat.Codec:X2} prebuffer {Audio.TxPrebufferMs} ms" : "off") +
                               ", retransmission " + (Audio.Retransmit ? "on" : "off"));
            }
            _lastAuth = DateTime.UtcNow;

            // Without explicit ports, serial and audio use the next two ports after control, 50002
            // and 50003 by default.
            _serial = new IcomStream("serial", ip, serialPort > 0 ? serialPort : controlPort + 1);
            if (WithAudio) _audio = new IcomStream("audio", ip, audioPort > 0 ? audioPort : controlPort + 2);
            // Wait for either the grant or a refusal, so a refusal is not taken for a silent radio.
            var granted = _control.WaitFor(r => r.Length == 0x90 && r[0] == 0x90 && r[96] == 0x01, t);
            var refused = _control.WaitFor(r => r.Length == 0x50 && r[0] == 0x50 && r[48] == 0xff && r[49] == 0xff && r[50] == 0xff, t);
            _control.SendTracked(StreamRequest(_serial.LocalPort, _audio?.LocalPort ?? 0));
            // Whichever answers first decides; a refusal that timed out (null) falls through to
            // the grant check.
            if (await Task.WhenAny(granted, refused).ConfigureAwait(false) == refused && refused.Result != null)
                return "the radio refused the session - another program may hold it (RS-BA1, wfview), or it needs a restart";
            if (await granted.ConfigureAwait(false) == null) return "the radio did not open the CI-V stream";

            error = await _serial.HandshakeAsync(t).ConfigureAwait(false);
            if (error != null) return error;
            // The handler is set only after the handshake, so handshake replies are not taken for
            // CI-V.
            _serial.Packet = OnSerialPacket;
            _serial.StartKeepAlive(1, sign: true);

            _serial.SendTracked(OpenClose(true));
            _serialOpen = true;

            if (_audio != null)
            {
                error = await _audio.HandshakeAsync(t).ConfigureAwait(false);
                if (error == null)
                {
                    _audio.Packet = OnAudioPacket;
                    _audio.AnswerResends = Audio.Retransmit;
                    TxBufferMs = Audio.TxOn ? Audio.TxPrebufferMs : 0;
                    _audio.StartKeepAlive(1, sign: false);
                    IcomLanAudio.Attach(this);
                }
                else { AppLogger.Hamlib.Warn("Icom LAN: no audio - " + error); _audio.Dispose(); _audio = null; }
            }
            // The control handler goes on last, so replies still being awaited during login are
            // not read as the radio ending the session.
            _control.Packet = OnControlPacket;
            _watch = new System.Threading.Timer(_ => Watch(), null, WatchMs, WatchMs);
            AppLogger.Hamlib.Info($"Icom LAN: session with {RadioName} on {host} is up");
            return null;
        }
        catch (Exception ex) { return ex.Message; }
    }

    // --- CI-V through the link ---------------------------------------------------------------------

    private readonly object _civSendLock = new();

    /// <summary>Wraps one CI-V frame for the radio and sends it. One Icom packet per frame.</summary>
    public void SendCiv(Span<byte> frame)
    {
        // Frames above 0xC8 (200) bytes are dropped silently, and nothing is sent before the
        // stream is open.
        if (!IsOpen || _serial is null || frame.Length == 0 || frame.Length > 0xC8) return;
        // More than one thread sends CI-V - the sequence number must not be handed out twice.
        lock (_civSendLock)
        {
        var p = _serial.NewPacket(21 + frame.Length, 0, 0);
        p[16] = 0xC1;
        BinaryPrimitives.WriteUInt16LittleEndian(p.AsSpan(17), (ushort)frame.Length);
        // The CI-V sequence is written big-endian here, unlike the little-endian length before it.
        p[19] = (byte)(_civSeq >> 8);
        // _civSeq is shared with OpenClose, so that one must also be built under _civSendLock.
        p[20] = (byte)_civSeq++;
        frame.CopyTo(p.AsSpan(21));
        Remember("out", frame);
        _civOut++;
        _lastCivOut = DateTime.UtcNow;
        _serial.SendTracked(p);
        }
    }

    /// <summary>Audio from the radio, checked and handed on to be put back in order.</summary>
    private void OnAudioPacket(byte[] r)
    {
        // Only types 0x80 and 0x81 are accepted, and the length at 22-23 must match the payload
        // after the 24-byte header.
        if (r.Length < 25 || (r[16] & 0xFE) != 0x80) return;
        if (((r[22] << 8) | r[23]) != r.Length - 24) return;
        TakeRxAudio(BinaryPrimitives.ReadUInt16LittleEndian(r.AsSpan(6)), r, Environment.TickCount64);
    }

    /// <summary>
    /// Received audio is held until it is in order; a gap is asked for again and given up once it
    /// is older than the receive prebuffer.
    /// </summary>
    private readonly SortedDictionary<int, (byte[] Packet, long At)> _afHeld = new();
    private ushort _rxNextSeq;
    private int _rxSkipped, _rxLate, _rxAsked;
    private bool _afStarted;
    const int MaxReorder = 200;
    const int WatchMs = 50;
    internal void TakeRxAudio(ushort seq, byte[] r, long now)
    {
        lock (_afHeld)
        {
            if (!_afStarted) { _afStarted = true; _rxNextSeq = seq; }
            // Signed 16-bit distance from the expected sequence, so wrap-around works: expected
            // 65535 and seq 2 gives ahead 3, while seq 65530 gives -5 and counts as late.
            int ahead = (short)(ushort)(seq - _rxNextSeq);
            if (ahead < 0) { _rxLate++; return; }               // already skipped: late
            // A jump of more than 2000 is taken as the radio restarting its count; everything held
            // is dropped and the new packet becomes the start.
            if (ahead > 2000) { _afHeld.Clear(); _rxNextSeq = seq; ahead = 0; }
            if (!_afHeld.ContainsKey(ahead)) _afHeld[ahead] = (r, now);
            else return;
            // First sign of a gap: ask, but wait before accepting it is lost.
            if (ahead > 0 && Audio.Retransmit && _afHeld.Count == 1)
            {
                _audio?.AskAgain(_rxNextSeq, (ushort)(seq - 1));
                _rxAsked++;
            }
            ReleaseRx(now);
        }
    }
    private void ReleaseRx(long now)
    {
        while (_afHeld.Count > 0)
        {
            var first = _afHeld.First();
            if (first.Key != 0)
            {
                // A gap has to be older than the buffer before it is accepted lost.
                if (now - _afHeld.Values.Min(v => v.At) < Audio.RxPrebufferMs) return;
                // The whole hole is skipped at once: if key 3 is first, three packets are counted
                // lost and the held ones move down by three.
                _rxSkipped += first.Key;
                ShiftAf(first.Key);                              // ShiftAf moves _rxNextSeq too - no separate add
            }
            else
            {
                _afHeld.Remove(0); ShiftAf(1);
                // _rxPrev carries the last sample between packets, so upsampling is continuous
                // across packet boundaries and across skipped gaps.
                IcomLanAudio.Deliver(DecodeAudio(first.Value.Packet.AsSpan(24), Format, ref _rxPrev));
            }
        }
    }
    /// <summary>
    /// Keys are offsets from _rxNextSeq, so every key must drop by the same amount the expected
    /// sequence rises, or held packets would be released at the wrong place.
    /// </summary>
    private void ShiftAf(int by)
    {
        _rxNextSeq = (ushort)(_rxNextSeq + by);
        var keep = _afHeld.ToList(); _afHeld.Clear();
        foreach (var kv in keep) _afHeld[kv.Key - by] = kv.Value;
    }

    /// <summary>The last decoded sample, where the next packet's upsampling starts.</summary>
    private short _rxPrev;
    /// <summary>
    /// Queues our microphone audio for the radio and sends it a 20 ms frame at a time.
    /// </summary>
    private readonly List<short> _txAudio = new();
    private readonly object _txAudioLock = new();
    private ushort _audioSeq = 1;
    /// <summary>The PTT state the radio last reported - -1 until it has.</summary>
    private volatile int _pttState = -1;
    public void SendAudio(short[] pcm, int count)
    {
        var audio = _audio;
        if (audio is null || !IsOpen || !Audio.TxOn) return;
        lock (_txAudioLock)
        {
            for (int i = 0; i < count; i++) _txAudio.Add(pcm[i]);
            // 960 samples is 20 ms at 48 kHz; samples left over stay queued for the next call.
            while (_txAudio.Count >= 960)
            {
                var frame = EncodeFrame(_txAudio, TxFormat);
                int peak = 0; double sumSq = 0;
                for (int i = 0; i < 960; i++) { int v = _txAudio[i]; int a = v < 0 ? -v : v; if (a > peak) peak = a; sumSq += (double)v * v; }
                NoteTxFrame(frame.Length, peak, sumSq);
                _txAudio.RemoveRange(0, 960);
                // A frame goes out in chunks of at most this many bytes.
                const int Chunk = 1364;
                for (int i = 0; i < frame.Length; i += Chunk)
                    audio.SendTracked(AudioPacket(audio, frame, i, Math.Min(Chunk, frame.Length - i)));
            }
        }
    }

    // Per-burst transmit statistics, logged when the burst ends.
    private int _txBurstFrames; private long _txBurstStart, _txLastAt;
    private int _txPeak, _txSilentFrames, _txPttOnAnswers, _txPttOffAnswers;
    private double _txSumSq; private long _txSamples;
    void NoteTxFrame(int bytes, int peak, double sumSq)
    {
        long now = Environment.TickCount64;
        // More than 500 ms since the last frame ends the previous burst before this frame starts a
        // new one.
        if (_txBurstFrames > 0 && now - _txLastAt > 500) EndTxBurst();
        if (_txBurstFrames == 0)
        {
            _txBurstStart = now; _txPeak = 0; _txSilentFrames = 0; _txSumSq = 0; _txSamples = 0;
            _txPttOnAnswers = _txPttOffAnswers = 0;
            AppLogger.Hamlib.Info($"Icom LAN: transmit audio starts - {TxFormat.Rate} Hz, codec {TxFormat.Codec:X2}, {bytes} bytes per 20 ms frame; PTT before: {PttWord(_pttState)}");
        }
        _txBurstFrames++; _txLastAt = now; _txPeak = Math.Max(_txPeak, peak);
        if (peak == 0) _txSilentFrames++;
        _txSumSq += sumSq; _txSamples += 960;
    }
    void EndTxBurst()
    {
        if (_txBurstFrames == 0) return;
        // The span runs from the first frame's start to the last frame's start, so 20 ms is added
        // for the last frame: 50 frames over 980 ms gives 1.0 s.
        double seconds = Math.Max(0.02, (_txLastAt - _txBurstStart) / 1000.0 + 0.02); // last 20 ms frame's worth
        double rms = _txSamples > 0 ? Math.Sqrt(_txSumSq / _txSamples) : 0;
        string ptt = _txPttOnAnswers + _txPttOffAnswers == 0
            ? "the radio was not asked"
            : $"radio said ON {_txPttOnAnswers}x, OFF {_txPttOffAnswers}x";
        AppLogger.Hamlib.Info($"Icom LAN: transmit audio ended - {_txBurstFrames} frames in {seconds:0.0} s " +
                       $"({_txBurstFrames / seconds:0} a second, 50 is real time); " +
                       $"level peak {Dbfs(_txPeak)}, rms {Dbfs(rms)}, {_txSilentFrames} silent frames; PTT: {ptt}");
        _txBurstFrames = 0;
    }

    /// <summary>
    /// Relative to full scale 32768: a peak of 16384 gives -6.0 dBFS.
    /// </summary>
    internal static string Dbfs(double level) => level <= 0 ? "silence" :
        (20 * Math.Log10(level / 32768.0)).ToString("0.0", CultureInfo.InvariantCulture) + " dBFS";

    static string PttWord(int state) => state == 0 ? "off" : state == 1 ? "on" : "not asked yet";
    internal static int PttAnswer(byte[] f)
    {
        // Accepts only an eight-byte FE FE answer to command 1C 00 addressed to a controller (E0
        // and up), closed by FD.
        if (f.Length != 8 || f[0] != 0xFE || f[1] != 0xFE || f[2] < 0xE0 || f[4] != 0x1C || f[5] != 0x00 || f[7] != 0xFD) return -1;
        return f[6] == 0 ? 0 : 1;
    }
    void NotePtt(byte[] f)
    {
        int state = PttAnswer(f);
        if (state < 0) return;
        _pttState = state;
        lock (_txAudioLock) { if (_txBurstFrames > 0) { if (state == 1) _txPttOnAnswers++; else _txPttOffAnswers++; } }
    }
    internal static short[] DecodeAudio(Span<byte> data, IcomLanAudioFormat f, ref short prev)
    {
        // With 8-bit codecs one byte is one sample; with 16-bit codecs a trailing odd byte is
        // ignored.
        int n = data.Length / f.BytesPerSample;
        var outS = new short[n * f.Factor];
        for (int i = 0; i < n; i++)
        {
            short s = f.Codec switch
            {
                1 => IcomLanAudioFormat.UlawDecode(data[i]),
                2 => (short)((data[i] - 128) << 8),
                _ => BinaryPrimitives.ReadInt16LittleEndian(data.Slice(i * 2))
            };
            // Upsample to 48 kHz with a linear step.
            for (int k = 0; k < f.Factor; k++) outS[i * f.Factor + k] = (short)(prev + (s - prev) * (k + 1) / f.Factor);
            prev = s;
        }
        return outS;
    }
    /// <summary>48 kHz mono into one frame at the radio's own rate and codec, averaging down what it cannot take.</summary>
    internal static byte[] EncodeFrame(IReadOnlyList<short> pcm48, IcomLanAudioFormat f)
    {
        // Factor is how many 48 kHz samples go into one radio sample, so at Factor 6 (8 kHz) a 20
        // ms frame holds 160 samples.
        int n = 960 / f.Factor;
        var outB = new byte[n * f.BytesPerSample];
        for (int i = 0; i < n; i++)
        {
            int sum = 0;
            for (int k = 0; k < f.Factor; k++) sum += pcm48[i * f.Factor + k];
            // The average is an integer division, so it rounds toward zero.
            short s = (short)(sum / f.Factor);
            switch (f.Codec)
            {
                case 1: outB[i] = IcomLanAudioFormat.UlawEncode(s); break;
                case 2: outB[i] = (byte)((s >> 8) + 128); break;
                default: BinaryPrimitives.WriteInt16LittleEndian(outB.AsSpan(2 * i), s); break;
            }
        }
        return outB;
    }
    /// <param name="pcm">The encoded frame; this packet carries <paramref name="len"/> bytes of it from <paramref name="at"/>.</param>
    byte[] AudioPacket(IcomStream a, byte[] pcm, int at, int len)
    {
        var p = a.NewPacket(24 + len, 0, 0);
        // A 160-byte payload gets type 0x81 with 0x97; every other length gets 0x80.
        if (len == 160) { p[16] = 0x81; p[17] = 0x97; } else { p[16] = 0x80; p[17] = 0; }
        // The id written is the sequence before this packet's increment, so the first packet
        // carries 0.
        ushort id = (ushort)(_audioSeq - 1);
        p[18] = (byte)(id >> 8); p[19] = (byte)id;
        p[22] = (byte)(len >> 8); p[23] = (byte)len;
        Array.Copy(pcm, at, p, 24, len);
        _audioSeq++;
        return p;
    }

    /// <summary>Replies arrive reordered, so they pass through a small reassembly buffer.</summary>
    private readonly object _rxLock = new();
    private readonly SortedDictionary<int, byte[]> _rxHeld = new();
    private DateTime _rxGapSince = DateTime.MinValue, _rxLastAsk = DateTime.MinValue;

    internal const int ReopenEveryMs = 200;    // while the radio is believed open and not answering
    internal const int CivQuietMs = 2000;      // two seconds without a CI-V packet while we are asking
    private const int QuietGiveUpSeconds = 60;
    bool _civStalled;

    /// <summary>The radio ending the session on the control stream.</summary>
    private void OnControlPacket(byte[] r)
    {
        if (r.Length == 0x50 && r[0] == 0x50 && r[48] == 0 && r[49] == 0 && r[50] == 0 && r[64] == 1)
            Fail("the radio ended the session");
    }

    private void OnSerialPacket(byte[] r)
    {
        // A 16-byte packet with zero type bytes counts as a NACK and is ordered along with the
        // CI-V packets, since it also takes a sequence number.
        bool isNack = r.Length == 16 && r[4] == 0 && r[5] == 0;
        bool isCiv = r.Length >= 22 && r[16] == 0xC1 &&
                     BinaryPrimitives.ReadInt32LittleEndian(r) - 21 == BinaryPrimitives.ReadUInt16LittleEndian(r.AsSpan(17));
        if (!isNack && !isCiv) return;
        ushort seq = BinaryPrimitives.ReadUInt16LittleEndian(r.AsSpan(6));
        // Frames are collected under the lock and handed on after it, so a CivReceived handler
        // that sends CI-V cannot hold _rxLock while doing so.
        var deliver = new List<byte[]>(); // CivReceived is raised outside _rxLock
        lock (_rxLock)
        {
            if (!_rxStarted) { _rxStarted = true; _rxNext = seq; }
            // Unsigned distance: values of 0x8000 and up mean the packet is behind the expected
            // sequence, for example seq 10 against _rxNext 12 gives 65534.
            int ahead = (ushort)(seq - _rxNext);
            // Only packets at most MaxReorder behind are looked at as late; anything further
            // behind falls to the restart branch below.
            if (ahead >= 0x8000 && unchecked(0x10000 - ahead) <= MaxReorder)
            {
                // Late reply to a gap we already skipped - deliver it after all
                if (isCiv && _skipped.Remove(seq)) { _lateDelivered++; deliver.Add(r); }
                else return;
            }
            else
            {
                // More than MaxReorder ahead is taken as a restarted count, not a gap; holding it
                // would leave nothing deliverable for a long time.
                if (ahead > MaxReorder) { _rxHeld.Clear(); _rxNext = seq; ahead = 0; _rxGapSince = DateTime.MinValue; _restarts++; }
                _rxHeld[ahead] = r;
                // First sign of a gap: ask for it now rather than wait for the radio.
                if (ahead > 0 && !_rxHeld.ContainsKey(0) && _rxGapSince == DateTime.MinValue)
                { _rxGapSince = _rxLastAsk = DateTime.UtcNow; _rxAsks = 1; AskForFirstGap(); }
                Drain(deliver, force: false);
            }
        }
        foreach (var p in deliver) DeliverCiv(p);
    }

    private int _rxAsks;
    internal const int AskEveryMs = 100;
    internal const int MaxAsks = 4;            // asks, AskEveryMs apart, before the gap is given up
    void Drain(List<byte[]> deliver, bool force)
    {
        while (true)
        {
            // Key 0 is always the next expected packet; a delivered packet moves every key down by
            // one.
            if (_rxHeld.Remove(0, out var next)) { deliver.Add(next); Shift(1); continue; }
            if (!force || _rxHeld.Count == 0) break;
            // Give up the whole hole at once, so the packets behind it are not held any longer.
            _gapsSkipped++;
            int gap = _rxHeld.Keys.First();
            // Given-up sequences are remembered so a resend that arrives afterwards can still be
            // delivered once.
            for (int i = 0; i < gap; i++) Remember((ushort)(_rxNext + i));
            Shift(gap);
            force = false;
        }
        // The gap timer is cleared only when no hole remains; with key 0 present, Drain has not
        // run to its end, so that case never reaches here with a hole open.
        if (_rxHeld.Count == 0 || _rxHeld.ContainsKey(0)) _rxGapSince = DateTime.MinValue;
    }
    private readonly HashSet<ushort> _skipped = new();
    private readonly Queue<ushort> _skippedOrder = new();
    const int SkippedKept = 256;
    /// <summary>
    /// Keeps at most SkippedKept sequences, dropping the oldest first, so the set cannot grow
    /// without bound over a long session.
    /// </summary>
    void Remember(ushort seq)
    {
        if (!_skipped.Add(seq)) return;
        _skippedOrder.Enqueue(seq);
        while (_skippedOrder.Count > SkippedKept) _skipped.Remove(_skippedOrder.Dequeue());
    }
    void AskForFirstGap()
    {
        if (_rxHeld.Count == 0 || _rxHeld.ContainsKey(0)) return;   // nothing missing any more
        int gap = _rxHeld.Keys.First();
        _serial?.AskAgain(_rxNext, (ushort)(_rxNext + gap - 1));
    }
    void Shift(int by)
    {
        var keep = _rxHeld.ToList();
        _rxHeld.Clear();
        foreach (var kv in keep) _rxHeld[kv.Key - by] = kv.Value;
        _rxNext = (ushort)(_rxNext + by);
    }

    void DeliverCiv(byte[] p)
    {
        if (p.Length < 22 || p[16] != 0xC1) return;
        _civIn++;
        _lastCivIn = DateTime.UtcNow;
        byte[] frame = p[21..];
        Remember("in ", frame);
        NotePtt(frame);
        CivReceived?.Invoke(frame);
    }

    int _civIn, _civOut, _gapsSkipped, _restarts, _lateDelivered, _reopens, _scopeSkipped;
    DateTime _lastCivIn = DateTime.UtcNow, _lastCivOut = DateTime.MinValue, _lastReopen = DateTime.MinValue;
    DateTime _lastStats = DateTime.UtcNow;
    string _lastStatsLine = "";
    DateTime _stallSince = DateTime.MinValue;

    // The last CI-V each way, so a stream failure can print what was exchanged right up to it.
    private readonly Queue<string> _recent = new();
    void Remember(string dir, Span<byte> f)
    {
        // Scope sweeps would push everything else out - counted instead
        if (f.Length > 5 && f[4] == 0x27 && f[5] == 0x00) { Interlocked.Increment(ref _scopeSkipped); return; }
        string line = $"{DateTime.Now:HH:mm:ss.fff} {dir} {Convert.ToHexString(f.Length > 24 ? f[..24] : f)}{(f.Length > 24 ? "..." : "")}";
        lock (_recent) { _recent.Enqueue(line); while (_recent.Count > 16) _recent.Dequeue(); }
    }
    string Recent()
    {
        lock (_recent)
            return string.Concat(_recent.Select(l => Environment.NewLine + "    " + l)) +
                   Environment.NewLine + $"    (+ {Interlocked.Exchange(ref _scopeSkipped, 0)} scope sweeps not listed)";
    }

    void WatchCivStream()
    {
        var now = DateTime.UtcNow;
        // A stall is declared only when CI-V was sent within the last CivQuietMs and nothing came
        // back in that time; an idle link is not a stall.
        bool expecting = (now - _lastCivOut).TotalMilliseconds < CivQuietMs;
        bool quiet = (now - _lastCivIn).TotalMilliseconds > CivQuietMs;
        if (!(expecting && quiet))
        {
            // Recovery is logged only once a frame has arrived after the stall began.
            if (_civStalled && _lastCivIn > _stallSince)
            { AppLogger.Hamlib.Info($"Icom LAN: CI-V is back after {(now - _stallSince).TotalSeconds:0} s"); _civStalled = false; }
            return;
        }
        if (!_civStalled)
        {
            _civStalled = true; _stallSince = now;
            AppLogger.Hamlib.Warn($"Icom LAN: no CI-V from the radio for {CivQuietMs / 1000} s - asking it to open the stream again. " +
                           $"Last CI-V before it went quiet:{Recent()}");
        }
        // Re-sent every ReopenEveryMs until an answer comes
        if ((now - _lastReopen).TotalMilliseconds < ReopenEveryMs) return;
        if (_serial is null || !IsOpen) return;
        _lastReopen = now; _reopens++;
        // Sent under _civSendLock because OpenClose takes a CI-V sequence number just as SendCiv
        // does.
        lock (_civSendLock) _serial.SendTracked(OpenClose(true));
    }

    /// <summary>Watches the streams after login: keep-alives, re-login, missing replies.</summary>
    private System.Threading.Timer? _watch;

    /// <summary>Asks again for a CI-V gap, and gives it up after <see cref="MaxAsks"/> asks.</summary>
    void GiveUpGaps()
    {
        var deliver = new List<byte[]>();
        lock (_rxLock)
        {
            // Asks repeat every AskEveryMs; after MaxAsks the hole is given up, roughly 400 ms
            // after the first ask.
            if (_rxGapSince != DateTime.MinValue && (DateTime.UtcNow - _rxLastAsk).TotalMilliseconds >= AskEveryMs)
            {
                if (_rxAsks < MaxAsks) { _rxAsks++; _rxLastAsk = DateTime.UtcNow; AskForFirstGap(); }
                else
                {
                    Drain(deliver, force: true);
                    // If another hole lies behind the one just skipped, its timer and ask count
                    // start afresh.
                    if (_rxGapSince != DateTime.MinValue)
                    { _rxGapSince = _rxLastAsk = DateTime.UtcNow; _rxAsks = 1; AskForFirstGap(); }
                }
            }
        }
        foreach (var p in deliver) DeliverCiv(p);
    }

    void Watch()
    {
        if (_disposed || _control == null || _serial == null) return;
        GiveUpGaps();
        // Close a transmit burst that has gone quiet.
        lock (_txAudioLock) if (_txBurstFrames > 0 && Environment.TickCount64 - _txLastAt > 500) EndTxBurst();

        if ((DateTime.UtcNow - _lastStats).TotalSeconds >= 10)
        {
            _lastStats = DateTime.UtcNow;
            int trouble = _serial.AskedOfUs + _serial.WeAsked + _gapsSkipped + _restarts + _lateDelivered + _reopens
                          + _control.AskedOfUs + (_audio?.AskedOfUs ?? 0);
            if (trouble > 0)
            {
                string line = $"Icom LAN, last 10 s: CI-V {_civOut} out / {_civIn} in; CI-V stream: radio asked again {_serial.AskedOfUs} ({_serial.CouldNotResend} gone), we asked again {_serial.WeAsked}, " +
                              $"gaps skipped {_gapsSkipped}, late but delivered {_lateDelivered}, count restarted {_restarts}, " +
                              $"stream reopened {_reopens}; control asked again {_control.AskedOfUs}; audio asked again {_audio?.AskedOfUs ?? 0}";
                // Identical lines are not repeated, so a steady trouble count logs once until it
                // changes.
                if (line != _lastStatsLine) AppLogger.Hamlib.Warn(line);
                _lastStatsLine = line;
            }
            _civIn = _civOut = _gapsSkipped = _restarts = _lateDelivered = _reopens = 0;
            _serial.AskedOfUs = _serial.CouldNotResend = _serial.WeAsked = 0;
            _control.AskedOfUs = 0; if (_audio != null) _audio.AskedOfUs = 0;
        }

        // The session's auth is refreshed every 60 seconds while it is up.
        if ((DateTime.UtcNow - _lastAuth).TotalSeconds >= 60)
        {
            _lastAuth = DateTime.UtcNow;
            _control.SendTracked(AuthPacket(0x05));
        }

        WatchCivStream();

        // The CI-V stream may be idle; the control and serial streams exchange keep-alives all
        // the time, so their silence is the dead-link signal.
        var idle = DateTime.UtcNow - (_serial.LastHeard < _control.LastHeard ? _serial.LastHeard : _control.LastHeard);
        if (idle.TotalSeconds > QuietGiveUpSeconds) Fail($"the radio stopped answering ({idle.TotalSeconds:0} s without a packet)");
    }

    // --- packet builders ---------------------------------------------------------------------------

    byte[] LoginPacket(string user, string password)
    {
        var p = _control!.NewPacket(0x80, 0, 0);
        p[19] = 0x70; p[20] = 0x01;
        // The auth sequence is little-endian here, and every control request takes the next
        // number.
        p[23] = (byte)_authSeq; p[24] = (byte)(_authSeq >> 8);
        Random.Shared.NextBytes(p.AsSpan(26, 2)); // two random bytes at 26-27
        _authSeq++;
        IcomPasscode.Encode(user).CopyTo(p, 64);
        IcomPasscode.Encode(password).CopyTo(p, 80);
        var who = Encoding.ASCII.GetBytes(Environment.MachineName);
        // At most 31 bytes of the machine name are copied, leaving the field zero-terminated.
        Array.Copy(who, 0, p, 96, Math.Min(who.Length, 31));
        return p;
    }

    byte[] AuthPacket(byte what)
    {
        var p = _control!.NewPacket(0x40, 0, 0);
        p[19] = 0x30; p[20] = 0x01;
        p[21] = what;
        p[23] = (byte)_authSeq; p[24] = (byte)(_authSeq >> 8);
        _authSeq++;
        _authId.CopyTo(p, 26);
        return p;
    }

    byte[] StreamRequest(int civLocalPort, int audioLocalPort)
    {
        var p = _control!.NewPacket(0x90, 0, 0);
        p[19] = 0x80; p[20] = 0x01;
        p[21] = 0x03;
        p[23] = (byte)_authSeq; p[24] = (byte)(_authSeq >> 8);
        _authSeq++;
        _authId.CopyTo(p, 26);
        // The 16 bytes come from the capabilities answer, read at offset 66.
        _replyId.CopyTo(p, 32);      // ours, as the radio's capabilities told it
        var who = Encoding.ASCII.GetBytes(RadioName);
        Array.Copy(who, 0, p, 64, Math.Min(who.Length, 31));
        IcomPasscode.Encode(_user).CopyTo(p, 96);
        bool audio = audioLocalPort > 0;
        p[112] = (byte)(audio && Audio.RxOn ? 1 : 0);
        p[113] = (byte)(audio && Audio.TxOn ? 1 : 0);
        p[114] = Format.Codec;
        p[115] = TxFormat.Codec;
        // Rates and ports in this packet are big-endian.
        BinaryPrimitives.WriteUInt16BigEndian(p.AsSpan(118), (ushort)Format.Rate);
        BinaryPrimitives.WriteUInt16BigEndian(p.AsSpan(122), (ushort)TxFormat.Rate);
        BinaryPrimitives.WriteUInt16BigEndian(p.AsSpan(126), (ushort)civLocalPort);
        BinaryPrimitives.WriteUInt16BigEndian(p.AsSpan(130), (ushort)audioLocalPort);
        // The transmit prebuffer passes through IcomLanAudioSetup.Clamp before being sent.
        BinaryPrimitives.WriteUInt16BigEndian(p.AsSpan(134), (ushort)IcomLanAudioSetup.Clamp(Audio.TxPrebufferMs));
        p[136] = 0x01;
        return p;
    }

    byte[] OpenClose(bool open)
    {
        var p = _serial!.NewPacket(22, 0, 0);
        p[16] = 0xC0; p[17] = 0x01; p[18] = 0x00;
        p[19] = (byte)(_civSeq >> 8); p[20] = (byte)_civSeq; _civSeq++;
        // 0x05 asks the radio to open the CI-V stream, 0x00 to close it.
        p[21] = (byte)(open ? 0x05 : 0x00);
        return p;
    }

    static string CString(byte[] b, int at, int max)
    {
        int end = at;
        while (end < b.Length && end < at + max && b[end] != 0) end++;
        return Encoding.ASCII.GetString(b, at, end - at);
    }

    void Fail(string why)
    {
        // Runs only once per session; after the first failure _serialOpen is false and Lost is not
        // raised again.
        if (_disposed || !_serialOpen) return;
        _serialOpen = false;
        IcomLanAudio.Detach(this);
        AppLogger.Hamlib.Warn("Icom LAN: " + why);
        Lost?.Invoke(why);
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _watch?.Dispose();
        try
        {
            // The close is sent only when the stream was open, before the sign-off on control.
            if (_serialOpen) _serial?.SendTracked(OpenClose(false));
            if (_control != null && _control.GotRemoteSid) // only sign off if the radio actually accepted us
            {
                _control.SendTracked(AuthPacket(0x01));
                // Sending is not awaited, so the pause lets the sign-off leave before the sockets
                // are disposed.
                Thread.Sleep(300); // give it a chance to go out before we drop the socket
                AppLogger.Hamlib.Info("Icom LAN: signed off");
            }
        }
        catch { }
        _serialOpen = false;
        IcomLanAudio.Detach(this);
        _audio?.Dispose();
        _serial?.Dispose();
        _control?.Dispose();
    }
}
