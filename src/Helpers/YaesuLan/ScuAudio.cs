/*
 * Bridges a ScuSession and the shared IcomLanAudio bus. The constructor sends an open packet,
 * subscribes to session audio and attaches to the bus. Received packets are dropped if they repeat
 * the previous one, measured for peak levels, then decoded and linearly interpolated up to 48 kHz
 * before delivery. Outgoing bus samples pass a ring-buffered FIR low-pass, are decimated by
 * 48000/rate and collected into fixed-size frames sent under a lock. After Dispose, both
 * directions return early.
 */
using ShackAssistant.Helpers.IcomLan;

namespace ShackAssistant.Helpers.YaesuLan;

/// <summary>
/// SCU-LAN10 audio stream. Opens the stream, decodes the radio's PCM or u-law onto the 48 kHz bus
/// (identical repeated packets are dropped), and sends bus audio back resampled to the radio's rate.
/// </summary>
internal sealed class ScuAudio : ILanAudioLink, IDisposable
{
    internal const int Header = 24;
    internal const int TxHeader = 28;

    private readonly ScuSession _s;
    private readonly ScuAudioFormat _fmt;
    private byte[]? _lastBody;
    private short _prev;
    private int _rxPackets, _rxCopies, _rxDelivered, _peak0, _peak1, _statsLogged, _loggedFormat;
    private readonly long _statsFrom = Environment.TickCount64;
    private volatile bool _disposed;

    public ScuAudio(ScuSession s, ScuConfig cfg)
    {
        _s = s;
        _fmt = cfg.Format;
        _txULaw = _fmt is ScuAudioFormat.ULaw8k or ScuAudioFormat.ULaw16k;
        _txRate = _fmt is ScuAudioFormat.ULaw8k or ScuAudioFormat.Pcm8k ? 8000 : 16000;
        // Frames per voice packet: 160 PCM frames is 20 ms at 8 kHz or 10 ms at 16 kHz, 320 u-law
        // frames at 16 kHz is 20 ms, and 80 at 8 kHz is 10 ms.
        _txFrames = _fmt == ScuAudioFormat.ULaw16k ? 320 : _fmt == ScuAudioFormat.ULaw8k ? 80 : 160;
        _txFactor = 48000 / _txRate;
        // The factor is 6 for 8 kHz and 3 for 16 kHz. The cutoff, as a fraction of 48 kHz, sits
        // below the new Nyquist: (4000-500)/48000 gives 3.5 kHz, and (8000-1000)/48000 gives 7
        // kHz.
        _taps = MakeTaps(_txFactor == 6 ? 47 : 31, (_txRate / 2 - _txRate / 16) / 48000.0);
        _hist = new float[_taps.Length];
        _txBuf = new short[_txFrames];
        // The buffer lengths are stored in tenths of a millisecond, so 200 ms becomes 2000.
        // OpenPacket below gets the raw config values and clamps them itself.
        _sndTenths = Math.Clamp(cfg.SendBufferMs, 100, 1000) * 10;
        _rcvTenths = Math.Clamp(cfg.ReceiveBufferMs, 100, 1000) * 10;
        var open = OpenPacket(s.SessionId, _fmt, cfg.SendBufferMs, cfg.ReceiveBufferMs);
        s.SendAudio(open);
        _s.AudioReceived += OnAudio;
        IcomLanAudio.Attach(this);
        AppLogger.Hamlib.Info($"SCU-LAN10: radio audio up - asked {_fmt}, buffers send {cfg.SendBufferMs} ms / receive {cfg.ReceiveBufferMs} ms");
    }

    /// <summary>The audio-open packet: session id, codec (3 = u-law, 1 = PCM), channels, rate, the send
    /// and receive buffer lengths (milliseconds x 10, clamped to 100-1000 ms) and the 0x64 pair.</summary>
    internal static byte[] OpenPacket(byte sid, ScuAudioFormat f, int sendMs, int receiveMs)
    {
        var pkt = new byte[TxHeader];
        pkt[0] = sid;
        // Codec byte: 3 for either u-law format, 1 for PCM.
        pkt[6] = f == ScuAudioFormat.ULaw16k || f == ScuAudioFormat.ULaw8k ? (byte)3 : (byte)1;
        pkt[7] = 0x02;
        // 0x1F40 is 8000 and 0x3E80 is 16000, written little-endian at offsets 8-9.
        var rate = f == ScuAudioFormat.Pcm8k || f == ScuAudioFormat.ULaw8k ? 0x1F40 : 0x3E80;
        pkt[8] = (byte)rate;
        pkt[9] = (byte)(rate >> 8);
        pkt[12] = 0x01;
        var snd = Math.Clamp(sendMs, 100, 1000) * 10;
        var rcv = Math.Clamp(receiveMs, 100, 1000) * 10;
        pkt[20] = (byte)snd;
        pkt[21] = (byte)(snd >> 8);
        pkt[22] = (byte)rcv;
        pkt[23] = (byte)(rcv >> 8);
        // Bytes 24 and 25 both get 0x64. Offsets 26-27 stay zero, as the open packet carries no
        // samples.
        pkt[Header] = pkt[0x19] = 0x64;
        return pkt;
    }

    private void OnAudio(byte[] body)
    {
        // Needs at least one 16-bit sample past the 24-byte header.
        if (_disposed || body.Length < Header + 2)
            return;
        _rxPackets++;
        // Compares contents, not references, so a resent copy with identical bytes is counted and
        // skipped.
        if (_lastBody is { } last && last.Length == body.Length && last.AsSpan().SequenceEqual(body))
        {
            _rxCopies++; // an identical copy of the previous packet
            return;
        }
        _lastBody = body;
        Stats(body);
        // Interlocked makes the format line log only once, on the first distinct packet.
        if (Interlocked.Exchange(ref _loggedFormat, 1) == 0)
            AppLogger.Hamlib.Info($"SCU-LAN10 audio: the radio sends format {body[2]:X2}, {body[3]} channels, {Rate(body)} Hz, {body.Length - Header} bytes a packet");
        // _prev carries the last sample across packets, so interpolation continues smoothly from
        // the previous packet instead of restarting at zero.
        var pcm = Decode(body, ref _prev);
        if (pcm.Length == 0)
            return;
        _rxDelivered++;
        IcomLanAudio.Deliver(pcm);
    }

    /// <summary>Tracks the peak level of both channels and logs a summary after 3 s and again after 30 s.</summary>
    private void Stats(byte[] body)
    {
        // Format 3 is u-law, so peaks are only scanned for 16-bit stereo PCM, reading left at i
        // and right at i+2.
        if (body[2] != 3)
            for (var i = Header; i + 3 < body.Length; i += 4)
            {
                var a = Math.Abs((short)(body[i] | body[i + 1] << 8));
                var b = Math.Abs((short)(body[i + 2] | body[i + 3] << 8));
                if (a > _peak0)
                    _peak0 = a;
                if (b > _peak1)
                    _peak1 = b;
            }
        var elapsed = Environment.TickCount64 - _statsFrom;
        // Logs at most twice, once past 3 s and once past 30 s; after that _statsLogged is 2 and
        // neither test matches. Peaks reset after each log.
        if ((_statsLogged == 0 && elapsed > 3000) || (_statsLogged == 1 && elapsed > 30000))
        {
            _statsLogged++;
            AppLogger.Hamlib.Info($"SCU-LAN10 audio after {elapsed / 1000} s: {_rxPackets} packets, {_rxCopies} copies dropped, {_rxDelivered} played; " +
                $"peak channel 0 {_peak0}, channel 1 {_peak1} (of 32767); header {Convert.ToHexString(body, 0, Header)}, first samples {Convert.ToHexString(body, Header, Math.Min(16, body.Length - Header))}");
            _peak0 = _peak1 = 0;
        }
    }

    /// <summary>
    /// 24-bit little-endian rate from bytes 4-6; any value other than 8000 or 16000 is treated as
    /// 16000.
    /// </summary>
    private static int Rate(byte[] body) { var r = body[4] | body[5] << 8 | body[6] << 16; return r is 8000 or 16000 ? r : 16000; }

    internal static short[] Decode(byte[] body, ref short prev)
    {
        var rate = Rate(body);
        var size = body[0x16] | body[0x17] << 8; // the header says how much follows
        // A zero or oversized length falls back to everything after the header.
        if (size <= 0 || size > body.Length - Header)
            size = body.Length - Header;
        // Only 8 kHz u-law is read as one byte per 2-byte slot; every other packet is read as
        // 4-byte stereo frames, keeping the first channel.
        var ulaw = body[2] == 3 && rate == 8000;
        var stride = ulaw ? 2 : 4;
        var n = size / stride;
        var fill = 48000 / rate;
        var pcm = new short[n * fill];
        var p = prev;
        for (var i = 0; i < n; i++)
        {
            var at = Header + i * stride;
            var s = ulaw ? IcomLanAudioFormat.UlawDecode(body[at]) : (short)(body[at] | body[at + 1] << 8);
            for (var k = 1; k <= fill; k++)
                pcm[i * fill + k - 1] = (short)(p + (s - p) * k / fill); // interpolated onto the bus rate
            p = s;
        }
        prev = p;
        return pcm;
    }

    private readonly int _txRate, _txFrames, _txFactor;
    private readonly bool _txULaw;
    private readonly float[] _taps, _hist;
    private int _histAt, _phase, _txCount;
    private readonly short[] _txBuf;
    private ushort _txSeq;
    private readonly int _sndTenths, _rcvTenths;
    private readonly object _txLock = new();

    /// <summary>Sends PCM from the bus, low-pass filtered (windowed sinc) and decimated to the radio's rate.</summary>
    public void SendAudio(short[] pcm, int count)
    {
        if (_disposed)
            return;
        lock (_txLock)
            for (var i = 0; i < count; i++)
            {
                _hist[_histAt] = pcm[i];
                // After advancing, _histAt points at the oldest sample, so tap k=0 multiplies the
                // oldest value.
                _histAt = (_histAt + 1) % _hist.Length;
                if (++_phase < _txFactor)
                    continue;
                // One output is produced per _txFactor inputs; the phase carries across calls, so
                // partial groups continue on the next call.
                _phase = 0;
                float v = 0;
                for (var k = 0; k < _taps.Length; k++)
                    v += _taps[k] * _hist[(_histAt + k) % _hist.Length];
                // Rounded and clamped so filter overshoot cannot wrap around the short range.
                _txBuf[_txCount++] = (short)Math.Clamp((int)MathF.Round(v), short.MinValue, short.MaxValue);
                if (_txCount == _txFrames)
                {
                    // _txBuf is refilled in place once the packet is built. Only the low byte of
                    // the ushort sequence reaches offset 4.
                    _s.SendAudio(TxPacket(_s.SessionId, _txSeq++, _txBuf, _txFrames, _txRate, _txULaw, _sndTenths, _rcvTenths));
                    _txCount = 0;
                }
            }
    }

    /// <summary>One voice packet: the sequence at offset 4, a rate marker at 5, codec, channels and rate,
    /// the send and receive buffer lengths at 20-23, the 0x64 pair at 24-25, the data length at 26-27,
    /// then the samples written twice (both channels for PCM, two bytes for u-law).</summary>
    internal static byte[] TxPacket(byte sid, ushort seq, short[] frames, int count, int rate, bool ulaw,
        int sndTenths = 2000, int rcvTenths = 1000)
    {
        // Each frame takes 4 bytes for PCM (two channels) or 2 for u-law. For example, 160 PCM
        // frames give 640 data bytes and a 668-byte packet.
        var datalen = count * (ulaw ? 2 : 4);
        var pkt = new byte[TxHeader + datalen];
        pkt[0] = sid;
        pkt[4] = (byte)seq;
        pkt[5] = rate == 8000 ? (byte)0x43 : (byte)0x71;
        pkt[6] = ulaw ? (byte)3 : (byte)1;
        pkt[7] = 0x02;
        pkt[8] = (byte)rate;
        pkt[9] = (byte)(rate >> 8);
        pkt[12] = 0x01;
        pkt[20] = (byte)sndTenths;
        pkt[21] = (byte)(sndTenths >> 8);
        pkt[22] = (byte)rcvTenths;
        pkt[23] = (byte)(rcvTenths >> 8);
        pkt[Header] = pkt[0x19] = 0x64;
        pkt[0x1A] = (byte)datalen;
        pkt[0x1B] = (byte)(datalen >> 8);
        for (var f = 0; f < count; f++)
        {
            var s = frames[f];
            if (ulaw)
            {
                var u = IcomLanAudioFormat.UlawEncode(s);
                pkt[TxHeader + f * 2] = u;
                // The u-law byte is duplicated, matching the 2-byte stride that Decode reads.
                pkt[TxHeader + f * 2 + 1] = u;
            }
            else
            {
                var o = TxHeader + f * 4;
                pkt[o] = (byte)s; pkt[o + 1] = (byte)(s >> 8);
                pkt[o + 2] = (byte)s; pkt[o + 3] = (byte)(s >> 8);
            }
        }
        return pkt;
    }

    internal static float[] MakeTaps(int n, double fc)
    {
        var h = new float[n];
        double sum = 0;
        var mid = n / 2;
        for (var i = 0; i < n; i++)
        {
            var x = i - mid;
            // At the centre tap, sin(2πfc·x)/(πx) tends to 2fc, so that value is used directly to
            // avoid dividing by zero.
            var sinc = x == 0 ? 2 * fc : Math.Sin(2 * Math.PI * fc * x) / (Math.PI * x);
            // Hamming window.
            var w = 0.54 - 0.46 * Math.Cos(2 * Math.PI * i / (n - 1));
            h[i] = (float)(sinc * w);
            sum += h[i];
        }
        for (var i = 0; i < n; i++)
            h[i] = (float)(h[i] / sum);
        return h;
    }

    public void Dispose()
    {
        if (_disposed)
            return;
        // The flag is set before unsubscribing; it is volatile so the receive and send paths on
        // other threads see it and stop.
        _disposed = true;
        _s.AudioReceived -= OnAudio;
        IcomLanAudio.Detach(this);
    }
}
