namespace ShackAssistant.Helpers.Audio.Sstv.KgStv;

using System.Drawing;
using System.Drawing.Imaging;

/// <summary>
/// Streaming KG-STV receiver: FM discriminator → sync search and confirm →
/// whitened, Viterbi-decoded header → CRC-checked JPEG blocks.
/// </summary>
public sealed class KgStvDecoder
{
    public const int Width = 320, Height = 240, BlocksX = 20, BlocksY = 15;
    /// <summary>
    /// Ring must stay a power of two because every ring index is masked with Ring - 1. 2^19 samples
    /// hold about 10.9 s at 48 kHz. Sps = 40 gives 1200 symbols/s, and Dec = 10 gives four
    /// decimated values per symbol.
    /// </summary>
    private const int Fs = 48000, Sps = 40, Ring = 1 << 19, Dec = 10;

    /// <summary>Recent discriminator traces folded at the symbol clock — an oscilloscope
    /// of how cleanly the decoder has resolved this signal's eyes. The readout only
    /// snapshots the buffer.</summary>
    private const int EyeTraces = 160;
    public const int EyeLength = 80;   // one 2-symbol window
    private readonly float[][] _eye = new float[EyeTraces][];
    private int _eyeNext, _eyeCount, _eyeSkip;
    private string _eyeLabel = "";
    private double _eyePh, _eyePrevPh, _eyePrevF; private long _eyeMid = -1;
    private readonly object _eyeLock = new();

    /// <summary>A copy of the most recent traces, or null if nothing has been decoded yet.</summary>
    public (float[][] Traces, string Label, DateTime At)? Eye()
    {
        lock (_eyeLock)
        {
            if (_eyeCount == 0)
            {
                return null;
            }

            var t = new float[_eyeCount][];
            for (int i = 0; i < _eyeCount; i++)
            {
                // Oldest first. Adding EyeTraces keeps the index non-negative. AddEye never writes
                // into a stored trace.
                t[i] = _eye[(_eyeNext - _eyeCount + i + EyeTraces) % EyeTraces];
            }

            return (t, _eyeLabel, _eyeAt);
        }
    }

    /// <summary>
    /// A free-running symbol clock for the eye display. It advances one sample at a time and
    /// is nudged towards the discriminator's own zero crossings, so the traces stay folded at
    /// the signal's symbol boundaries.
    /// </summary>
    private void EyeClock(double f)
    {
        _eyePh++;
        // A crossing only counts if the jump exceeds 60 Hz, so small dithering around zero does
        // not pull the clock.
        if (_eyePrevF < 0 != f < 0 && Math.Abs(f - _eyePrevF) > 60)
        {
            // Snap gently to the nearer symbol boundary to damp jitter around it.
            double r = _eyePh % Sps;
            // r lies in (-20, 20]. Example: r = 6 moves the phase back 0.3 samples.
            if (r > Sps / 2) r -= Sps;
            _eyePh -= r * 0.05;
        }
        _eyePrevF = f;

        if (_eyePh >= Sps) _eyePh -= Sps;
        else if (_eyePh < 0) _eyePh += Sps;

        if (_eyePrevPh < Sps / 2 && _eyePh >= Sps / 2)
        {
            // Keep only every fourth window: the scope needs speed rather than volume.
            if (_eyeMid > 0 && ++_eyeSkip % 4 == 0)
            {
                // The previous centre is stored, not this one, because the Sps samples after it
                // have arrived by now.
                AddEye(_eyeMid);
            }
            _eyeMid = _n - 1;   // the crossing just observed is the centre of the trace
        }
        _eyePrevPh = _eyePh;
    }

    private void AddEye(long at)
    {
        long start = at - Sps;
        // The window needs sample start-1 and Sps samples after the centre, and none of them may
        // be overwritten in the ring yet.
        if (start < 1 || at + Sps > _n || _n - start > Ring - 10)
        {
            return;
        }

        var trace = new float[EyeLength];
        for (int i = 0; i < EyeLength; i++)
        {
            // A difference of the running sum gives back the discriminator value of one sample.
            trace[i] = (float)(_cf[(start + i) & (Ring - 1)] - _cf[(start + i - 1) & (Ring - 1)]);
        }

        lock (_eyeLock)
        {
            _eye[_eyeNext] = trace;
            _eyeNext = (_eyeNext + 1) % EyeTraces;
            _eyeCount = Math.Min(_eyeCount + 1, EyeTraces);
            _eyeAt = DateTime.UtcNow;
        }
    }

    /// <summary>
    /// Fires for every decoded frame with the header and (if its CRC passed) the raw data,
    /// whatever the application will do with it — so the receiver tab can see the mode payload
    /// and frames that Handle() throws away.
    /// </summary>
    public event Action<Frame>? FrameDecoded;
    public event Action? Started;
    public event Action<Bitmap, int, int>? Block;
    public event Action<string>? Callsign;
    public event Action<string>? Text;
    public event Action<Bitmap, bool, string>? Finished;
    /// <summary>A finished image mended by slow-repair frames, with whether it is now complete.</summary>
    public event Action<Bitmap, bool>? Repaired;
    public event Action<string, int[], string>? BsrRequest;
    public event Action<int, string>? BsrHeard;

    public string ModeName { get; private set; } = "MSK";

    /// <summary>Quiet time after the last frame that ends a transmission.</summary>
    public double IdleSeconds { get; set; } = 8.0;

    public bool Busy => _active;
    /// <summary>
    /// Also true for 3 s after the last frame ended.
    /// </summary>
    public bool Hearing => _active || _frameStart >= 0
        || _bsr.Count > 0 || _n - _lastFrameEnd < Fs * 3;

    /// <summary>Slow-repair frames mend a finished picture for this long.</summary>
    public double RepairSeconds { get; set; } = 180.0;

    /// <summary>
    /// In this sinc, fc is in cycles per sample: 0.01875 × 48000 = 900 Hz either side of the
    /// mixed-down 1500 Hz.
    /// </summary>
    private static readonly double[] Fir = MakeFir(129, 0.01875);  // CUTOFF=(AFC_WIDTH/2)/(Fs/2)

    static KgStvDecoder()
    {
        try
        {
            // If this fails, code page 932 is unavailable and Text falls back to Latin-1.
            System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
        }
        catch
        {
            // code page 932 then falls back to Latin-1
        }
    }

    private void Step(float x)
    {
        // Mix the audio down to baseband before filtering, so the tones around 1500 Hz
        // are read as ~0 Hz and land inside the FIR's pass band.
        double cos = Math.Cos(_ncoPhase), sin = Math.Sin(_ncoPhase);
        // The phase is wrapped to stay within ±π, so Cos and Sin keep their precision over long
        // runs.
        _ncoPhase -= 2 * Math.PI * 1500 / Fs;
        if (_ncoPhase < -Math.PI) _ncoPhase += 2 * Math.PI;
        _xr[_xp] = (double)x * cos;
        _xi[_xp] = (double)x * sin;
        double fi = 0, fq = 0;
        for (int k = 0, p = _xp; k < Fir.Length; k++)
        {
            fi += Fir[k] * _xr[p];
            fq += Fir[k] * _xi[p];
            // Walks the delay line from newest to oldest sample. _xr and _xi must be exactly
            // Fir.Length long.
            p = p == 0 ? Fir.Length - 1 : p - 1;
        }
        _xp = (_xp + 1) % Fir.Length;

        // Phase step between consecutive filtered I/Q samples: the FM discriminator, in Hz.
        double zr = fi * _prevI + fq * _prevQ;
        double zi = fq * _prevI - fi * _prevQ;
        _prevI = fi;
        _prevQ = fq;
        // Atan2 gives the phase step in radians per sample. Scaling by Fs / 2π turns it into Hz,
        // within ±24000.
        double d = Math.Atan2(zi, zr) * Fs / (2 * Math.PI);
        _sum += d;
        _cf[_n & (Ring - 1)] = _sum;
        _n++;
        EyeClock(d);

        // The 256-slot _dec ring holds at most 64 sync symbols of template at four values each, so
        // Tmpl must not outgrow it.
        if (_n % Dec == 0 && _n >= Dec)
        {
            _dec[_decN & 255] = Mean(_n - Dec, _n);    // decimated FMD, the template-match rate
            _decN++;
            if (_decN >= Tmpl.Length && _frameStart < 0)
            {
                Search();
            }
        }
        if (_frameStart >= 0 && _n >= NeedUntil())
        {
            DecodeFrame();
        }
        if (_active && _frameStart < 0 && _n - _lastFrameEnd > Fs * IdleSeconds)
        {
            Finish();
        }
        if (_bsr.Count > 0 && _frameStart < 0 && _n - _bsrAt > Fs * IdleSeconds)
        {
            EndBsr();
        }
    }

    private static double[] MakeFir(int taps, double fc)
    {
        // Hamming-windowed sinc, unity at DC.
        var h = new double[taps];
        int m = taps / 2;
        double sum = 0;
        for (int n = 0; n < taps; n++)
        {
            int i = n - m;
            double s = i == 0 ? 2 * fc : Math.Sin(2 * Math.PI * fc * i) / (Math.PI * i);
            h[n] = s * (0.54 - 0.46 * Math.Cos(2 * Math.PI * n / (taps - 1)));
            sum += h[n];
        }
        for (int n = 0; n < taps; n++)
        {
            h[n] /= sum;
        }

        return h;
    }

    /// <summary>
    /// Mean of the discriminator over samples [a, b) from two entries of the running sum. Both ends
    /// must still be in the ring, and a-1 is read, so a should be at least 1. Example: Mean(at + 4,
    /// at + 36) averages 32 of a symbol's 40 samples.
    /// </summary>
    private double Mean(long a, long b) => b > a ? (_cf[(b - 1) & (Ring - 1)] - _cf[(a - 1) & (Ring - 1)]) / (b - a) : 0;

    private bool _active, _repairing;
    private long _bsrAt;
    /// <summary>
    /// Sentinels of long.MinValue / 2 let _n - x stay clear of overflow while always reading as
    /// long ago.
    /// </summary>
    private long _finishedAt = long.MinValue / 2;

    // Discriminator + symbol timing.
    private readonly double[] _xr = new double[129], _xi = new double[129];
    private int _xp;
    private double _prevI = 1, _prevQ, _ncoPhase;
    private readonly double[] _cf = new double[Ring];   // cumulative FMS, also ring-indexed
    private long _n, _decN;
    private double _sum;
    private readonly double[] _dec = new double[256];

    // Frame acquisition.
    private static readonly double[] Tmpl = [.. KgStvCode.Sync.SelectMany(b => Enumerable.Repeat(b == 1 ? 1.0 : -1.0, Sps / Dec))];
    private long _candAt = -1, _frameStart = -1, _searchFrom;
    private double _candScore;
    private double _offset;

    // Frame header, once decoded, while a frame is in the air.
    private KgHeader? _hdr;

    // Image assembly, the viewer's way: blocks stay where they land, gaps stay grey.
    private readonly byte[] _rgb = new byte[Width * Height * 3];
    private readonly bool[] _have = new bool[BlocksX * BlocksY];
    private long _lastFrameEnd = long.MinValue / 2;
    private string _call = "";
    private long _callAt = long.MinValue / 2;

    private readonly SortedSet<int> _bsr = [];   // blocks a BSR asked for, for the current break-in
    private string _bsrMode = "";

    /// <summary>Raw discriminator ring, symbol timing etc. resume where they left off.</summary>
    public void Process(float[] samples)
    {
        foreach (float x in samples)
        {
            Step(x);
        }
    }

    /// <summary>
    /// Data begins after 63 sync symbols and 108 header bits, one symbol each: 171 × 40 = 6840
    /// samples past the frame start.
    /// </summary>
    private long DataStart => _frameStart + (63 + KgStvCode.HeaderCoded) * Sps;

    /// <summary>The sample index the frame needs before it can be decoded.</summary>
    private long NeedUntil()
    {
        if (_hdr == null)
        {
            return DataStart + Sps;
        }

        // Four-level symbols carry two bits, rounded up. The 2 spare symbols leave room for the
        // phase shifts tried in DecodeFrame. Example: 1000 air bits → 500 symbols → DataStart +
        // 20080 samples.
        int bits = _hdr.FourLevel ? (_hdr.AirBits + 1) / 2 : _hdr.AirBits;
        return DataStart + bits * Sps + 2 * Sps;
    }

    private DateTime _eyeAt;     // when the newest eye trace was taken
    private long _askedAt = long.MinValue / 2;

    /// <summary>
    /// Averages samples 4–35 of the symbol, away from the transitions, against the sync-derived
    /// offset.
    /// </summary>
    private byte Bit(long at) => Mean(at + 4, at + 36) > _offset ? (byte)1 : (byte)0;

    private void DecodeFrame()
    {
        if (_hdr == null)
        {
            var raw = new byte[KgStvCode.HeaderCoded];
            for (int i = 0; i < raw.Length; i++)
            {
                raw[i] = Bit(_frameStart + (63 + i) * Sps);
            }

            // Whitening is removed before Viterbi. 108 coded bits give 54 header bits.
            KgStvCode.Whiten(raw, raw.Length);
            _hdr = KgHeader.From(KgStvCode.Viterbi(raw, KgStvCode.HeaderBits));
            if (_hdr == null)
            {
                // Bad header: step one symbol and hunt for sync again.
                _searchFrom = _frameStart + Sps;
                _frameStart = -1;
                return;
            }

            // For frames with data, the next Step calls re-check NeedUntil with the header set.
            if (_hdr.Size > 0)
            {
                return;   // data bits still to come
            }
        }

        var h = _hdr;
        byte[]? data = null;
        if (h.Size > 0)
        {
            // 4-level modes try a few symbol-centre shifts; the first whose CRC passes wins.
            foreach (int phase in h.FourLevel ? new[] { -8, -6, -10, -4, -12, 0 } : [0])
            {
                var raw = Raw(h, phase);
                KgStvCode.Whiten(raw, raw.Length);
                // Viterbi yields Size + 16 bits. Only the first Size bits are kept as data.
                var bits = h.Conv ? KgStvCode.Viterbi(raw, h.Size + 16) : raw;
                if (KgStvCode.CrcOk(bits, h.Size))
                {
                    data = bits[..h.Size];
                    break;
                }
            }
        }

        _eyeLabel = (h.FourLevel ? "4L-FSK" : "MSK") + (h.Conv ? " Conv" : "");
        // The next sync search resumes where this frame's symbols end, so a frame sent straight
        // after this one is still found.
        long next = h.Size > 0 ? NeedUntil() - 2 * Sps : DataStart;
        _searchFrom = next;
        _frameStart = -1;
        _hdr = null;
        _lastFrameEnd = _n;
        // Raised before Handle, and also when no CRC passed (Data null).
        FrameDecoded?.Invoke(new Frame(h, data));
        Handle(h, data);
    }

    /// <summary>One bit per 40-sample symbol, or two per symbol in the 4-level modes, whose
    /// symbol centres are moved by the alignment shift.</summary>
    private byte[] Raw(KgHeader h, int shift)
    {
        int n = h.AirBits;
        var bits = new byte[n];
        if (!h.FourLevel)
        {
            for (int i = 0; i < n; i++)
            {
                bits[i] = Bit(DataStart + i * Sps);
            }
            return bits;
        }

        // One symbol carries two bits, averaged over its central 24 samples.
        int waves = (n + 1) / 2;
        var ys = new double[waves];
        for (int i = 0; i < waves; i++)
        {
            // Symbol centre plus the trial shift, averaged over ±12 samples.
            long c = DataStart + i * Sps + shift + Sps / 2;
            ys[i] = Mean(c - 12, c + 12);
        }

        var (q0, q1, q2) = Levels(ys);
        for (int i = 0; i < waves; i++)
        {
            // The thresholds between the adapted levels pick the symbol.
            double y = ys[i];
            // The level index gives two bits, high bit first. With an odd n the last low bit is
            // dropped.
            int q = y < q0 ? 0 : y < q1 ? 1 : y < q2 ? 2 : 3;
            if (2 * i < n)
            {
                bits[2 * i] = (byte)(q >> 1);
            }
            if (2 * i + 1 < n)
            {
                bits[2 * i + 1] = (byte)(q & 1);
            }
        }

        return bits;
    }

    /// <summary>k-means the symbol levels into 4 clusters, starting at the octile points,
    /// and returns the three thresholds midway between the sorted centres.</summary>
    internal static (double q0, double q1, double q2) Levels(double[] ys)
    {
        if (ys.Length < 8)
        {
            // With fewer than 8 symbols the levels are not estimated. Fixed ±150 Hz thresholds are
            // used instead.
            return (-150, 0, 150);
        }

        var sorted = ys.ToArray();
        Array.Sort(sorted);
        var c = new double[4];
        for (int Q = 0; Q < 4; Q++)
        {
            // Seeds at 12.5, 37.5, 62.5 and 87.5 % of the sorted values. With 100 values that is
            // indices 12, 37, 62 and 87.
            c[Q] = sorted[Math.Min(sorted.Length - 1, (int)((Q + 0.5) / 4 * sorted.Length))];
        }

        var sum2 = new double[4];
        var cnt = new int[4];
        for (int iter = 0; iter < 8; iter++)
        {
            Array.Clear(sum2);
            Array.Clear(cnt);
            foreach (double y in ys)
            {
                int q = 0;
                double best = Math.Abs(y - c[0]);
                for (int k = 1; k < 4; k++)
                {
                    double d = Math.Abs(y - c[k]);
                    if (d < best)
                    {
                        best = d;
                        q = k;
                    }
                }

                sum2[q] += y;
                cnt[q]++;
            }

            for (int Q = 0; Q < 4; Q++)
            {
                // An empty cluster keeps its old centre.
                if (cnt[Q] > 0)
                {
                    c[Q] = sum2[Q] / cnt[Q];
                }
            }

            // Sorting keeps the centres ordered, so the returned thresholds are always ascending.
            Array.Sort(c);
        }

        return ((c[0] + c[1]) / 2, (c[1] + c[2]) / 2, (c[2] + c[3]) / 2);
    }

    private void Handle(KgHeader h, byte[]? data)
    {
        switch (h.Command)
        {
            case 1:
            case 2:
                if (data is null)
                {
                    break;
                }

                if (h.X < 0 || h.X >= BlocksX || h.Y < 0 || h.Y >= BlocksY)
                {
                    break;
                }

                byte[] rec;
                try
                {
                    rec = KgJpeg.Decode(data, data.Length, h.Sc);
                }
                catch
                {
                    break;   // undecodable block
                }

                // A type 2 block mends the last picture rather than starting a new one. This needs
                // no picture in progress, a finished one, and either the finish or a repair
                // request within RepairSeconds.
                if (h.Command == 2 && !_active && _finishedAt > long.MinValue / 2
                    && (_n - _finishedAt < Fs * RepairSeconds || _n - _askedAt < Fs * RepairSeconds))
                {
                    // A slow-repair frame keeps mending the picture after completion.
                    _active = true;
                    _repairing = true;
                }
                else
                {
                    // The name is updated even when Begin returns early because a picture is
                    // already open.
                    ModeName = (h.FourLevel ? "4L-FSK" : "MSK") + (h.Conv ? " Conv" : "");
                    Begin();
                }

                int ox = h.X * 16, oy = h.Y * 16;
                Bitmap snap;
                lock (_picLock)
                {
                    for (int y = 0; y < 16; y++)
                    {
                        // Each 16×16 block is copied as 16 rows of 48 bytes, so the decoded block
                        // must hold at least 768 bytes.
                        Buffer.BlockCopy(rec, y * 48, _rgb, ((oy + y) * Width + ox) * 3, 48);
                    }
                    _have[h.Y * BlocksX + h.X] = true;

                    // Copied out while the lock is held, so a half-written block is never painted.
                    snap = Picture();
                }
                Block?.Invoke(snap, h.X, h.Y);
                break;
            case 6:   // Code 6, callsign
                if (data != null)
                {
                    var call = Bytes(data, System.Text.Encoding.Latin1).Trim('\0', ' ');
                    if (call.Length > 0)
                    {
                        bool changed = call != _call;
                        _call = call;
                        _callAt = _n;            // per received sample, not wall clock
                        if (changed)
                        {
                            Callsign?.Invoke(call);
                        }
                    }
                }
                break;
            case 0:   // Code 0, text (Shift_JIS, Latin-1 where that is unavailable)
                if (data != null)
                {
                    System.Text.Encoding enc;
                    try
                    {
                        enc = System.Text.Encoding.GetEncoding(932);
                    }
                    catch
                    {
                        enc = System.Text.Encoding.Latin1;
                    }
                    Text?.Invoke(Bytes(data, enc).Trim('\0'));
                }
                break;
            case 4:   // BSR: merged into one repair request for the break-in
                if (h.X < BlocksX && h.Y < BlocksY)
                {
                    _bsr.Add(h.Y * BlocksX + h.X);
                    _bsrAt = _n;
                    _bsrMode = (h.FourLevel ? "4L-FSK" : "MSK") + (h.Conv ? " Conv" : "");
                    BsrHeard?.Invoke(_bsr.Count, _bsrMode);
                }
                break;
            case 3:
            case 5:
                if (_bsr.Count > 0)
                {
                    EndBsr();
                }
                if (_active)
                {
                    Finish();
                }
                break;
        }
    }

    /// <summary>One NUL-padded character array from Code 0/6 bits, MSB first per octet.</summary>
    private static string Bytes(byte[] bits, System.Text.Encoding enc)
    {
        // Trailing bits short of a full octet are dropped.
        var b = new byte[bits.Length / 8];
        for (int i = 0; i < b.Length; i++)
        {
            b[i] = (byte)KgStvCode.Num(bits, i * 8, 8);
        }

        return enc.GetString(b);
    }

    private void Begin()
    {
        if (_active)
        {
            return;
        }

        lock (_picLock)
        {
            for (int i = 0; i < _rgb.Length; i++)
            {
                _rgb[i] = 40;   // unreceived blocks show as dark grey, as the viewer's do
            }
            Array.Clear(_have);
        }

        // 120 s of received audio is 5 760 000 samples.
        if (_n - _callAt > 120L * Fs)  // remembered per received sample, not wall clock
        {
            _call = "";   // not the last session's caller
        }
        _active = true;
        Started?.Invoke();
    }

    /// <summary>A BSR silence after a batch of block addresses: asks for exactly those blocks
    /// again, naming the caller if one was heard recently.</summary>
    private void EndBsr()
    {
        int[] req = [.. _bsr];
        _bsr.Clear();
        // The caller is named only if heard within the last 300 s of audio.
        BsrRequest?.Invoke(_n - _callAt < 300L * Fs ? _call : "", req, _bsrMode);
    }

    private void Finish()
    {
        if (!_active)
        {
            return;
        }

        _active = false;
        _finishedAt = _n;
        Bitmap pic;
        bool complete;
        lock (_picLock)
        {
            pic = Picture();
            complete = _have.All(v => v);
            // Taken under the same lock as the picture, so both describe the same blocks.
            LastMissing = Enumerable.Range(0, _have.Length).Where(k => !_have[k]).ToArray();
        }

        if (_repairing)
        {
            _repairing = false;
            Repaired?.Invoke(pic, complete);
        }
        else
        {
            Finished?.Invoke(pic, complete, _call);
        }
    }

    private Bitmap Picture()
    {
        var bmp = new Bitmap(Width, Height, PixelFormat.Format24bppRgb);
        var data = bmp.LockBits(new Rectangle(0, 0, Width, Height), ImageLockMode.WriteOnly,
            PixelFormat.Format24bppRgb);
        var row = new byte[Width * 3];
        for (int y = 0; y < Height; y++)
        {
            for (int x = 0; x < Width; x++)
            {
                int s = (y * Width + x) * 3;
                row[x * 3] = _rgb[s + 2];     // GDI+ 24bpp is BGR in memory
                row[x * 3 + 1] = _rgb[s + 1];
                row[x * 3 + 2] = _rgb[s];
            }
            // Copied row by row because Stride can exceed Width × 3.
            System.Runtime.InteropServices.Marshal.Copy(row, 0, data.Scan0 + y * data.Stride, row.Length);
        }

        bmp.UnlockBits(data);
        return bmp;
    }

    /// <summary>Marks that a repair was requested, so slow-repair frames are accepted for a while.</summary>
    public void AskedForRepair()
    {
        _askedAt = _n;
    }

    /// <summary>Finishes a picture that is still being received.</summary>
    public void Flush()
    {
        if (_active)
        {
            Finish();
        }
    }

    /// <summary>
    /// Drops the half-written state so the next transmission starts a fresh picture.
    /// </summary>
    public void Reset()
    {
        _active = false;
        _repairing = false;
        _finishedAt = long.MinValue / 2;
        _askedAt = long.MinValue / 2;
        _bsr.Clear();
        LastMissing = [];
        _frameStart = -1;
        _hdr = null;
        _candAt = -1;
        _candScore = 0;
        // Sync already in the ring before this point is ignored. The picture and callsign are
        // kept.
        _searchFrom = _n;
    }

    /// <summary>One received frame, exactly as the decoder handed it over.</summary>
    public sealed record Frame(KgHeader Header, byte[]? Data);

    /// <summary>Missing blocks (row-major index) of the last completed airing.</summary>
    public int[] LastMissing { get; private set; } = [];

    public int BlocksIn { get { lock (_picLock) return _have.Count(h => h); } }
    public string Call => _call;
    private readonly object _picLock = new();

    /// <summary>Correlates the decimated discriminator with the sync template and hands the
    /// best candidate to Confirm.</summary>
    private void Search()
    {
        double c = 0, e = 0;
        int L = Tmpl.Length;
        for (int i = 0; i < L; i++)
        {
            double y = _dec[(_decN - L + i) & 255];
            c += Tmpl[i] * y;
            e += Math.Abs(y);
        }

        double score = e > 1e-9 ? c / e : 0;   // 1.0 = clean sync, 0 = no signal, -1 = inverted
        // Sample index where the correlated window starts. With a 252-value template that is 2520
        // samples back.
        long p = _decN * Dec - L * Dec;
        if (score > 0.6 && p >= _searchFrom && score > _candScore)
        {
            _candScore = score;
            _candAt = p;
        }

        // A candidate waits one symbol past its position, so a stronger peak inside that symbol
        // can replace it before Confirm runs.
        if (_candAt >= 0 && _decN * Dec - L * Dec > _candAt + Sps)
        {
            long at = _candAt;
            _candAt = -1;
            _candScore = 0;
            Confirm(at);
        }
    }

    private void Confirm(long approx)
    {
        // Sync against its own clock, refined to the best full-chain correlation near approx.
        long best = -1;
        double bestC = double.MinValue;
        for (long adj = approx - 24; adj <= approx + 24; adj++)
        {
            // Skip positions whose samples may already be overwritten in the ring, and positions
            // below 1, where Mean would read index -1.
            if (adj < _n - Ring + 8000 || adj < 1)
            {
                continue;
            }

            double c = 0;
            for (int i = 0; i < 63; i++)
            {
                c += (KgStvCode.Sync[i] == 1 ? 1 : -1)
                     * Mean(adj + i * Sps + Sps / 10, adj + i * Sps + Sps - Sps / 10);
            }

            if (c > bestC)
            {
                bestC = c;
                best = adj;
            }
        }

        long s0 = best;
        if (s0 < 0)
        {
            return;
        }

        int score = 0;
        for (int i = 0; i < 63; i++)
        {
            if ((Mean(s0 + i * Sps + Sps / 10, s0 + i * Sps + Sps - Sps / 10) > 0 ? (byte)1 : (byte)0) == KgStvCode.Sync[i])
            {
                score++;
            }
        }

        // The sign of each sync symbol is checked against the template. At least 59 of 63 must
        // match.
        if (score < 63 - 4)
        {
            return;
        }

        _frameStart = s0;
        _hdr = null;
        double off = 0;
        for (int i = 0; i < 63; i++)
        {
            off += Mean(s0 + i * Sps + Sps / 10, s0 + i * Sps + Sps - Sps / 10) - (KgStvCode.Sync[i] == 1 ? 1 : -1) * SyncScale(s0);
        }

        // If the +1 symbols read 700 Hz and the −1 symbols −500 Hz, in equal number, SyncScale is
        // 600 and _offset is 100. Bit() then splits the two tones at that midpoint.
        _offset = off / 63;
    }

    private double SyncScale(long s0)
    {
        double c = 0;
        for (int i = 0; i < 63; i++)
        {
            c += (KgStvCode.Sync[i] == 1 ? 1 : -1) * Mean(s0 + i * Sps + Sps / 10, s0 + i * Sps + Sps - Sps / 10);
        }
        return c / 63;
    }
}
