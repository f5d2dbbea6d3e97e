/*
 * Holds 48 kHz audio in a ring buffer and, on each Feed, turns new samples into per-speed power
 * frames, scans them for a four-tone sync pattern, and spawns a decoder for each distinct hit. It
 * then steps the unfinished decoders and judges whether each message is shown or finished. Every
 * speed keeps its own Search state: frames keyed by index, plus how far the start and late scans
 * have reached. A slow running average of Normal-speed frames lets FreeSpot and AutoSpot pick a
 * quiet frequency away from shown signals. _sync is taken when searches add messages and when Spot
 * and Forget read or prune the list.
 */
using System.Collections.Concurrent;
using System.Diagnostics;

namespace ShackAssistant.Helpers.Audio.Bleeps;

public sealed class BleepsReceiver : IAudioHistory
{
    public volatile string? OwnCall;
    public int Threads;
    /// <summary>
    /// Zero or less means automatic: one fewer than the processor count, but at least one, so 8
    /// cores give 7.
    /// </summary>
    public int ThreadsInUse => Threads <= 0 ? Math.Max(1, Environment.ProcessorCount - 1) : Threads;
    /// <summary>
    /// Wall-clock seconds accumulated across all Feed calls for frame building, searching and
    /// decoding.
    /// </summary>
    public double FrameSeconds, SearchSeconds, DecodeSeconds;
    public double MinHz = 150, MaxHz = 2950;
    public BleepsSpeed[] Speeds = BleepsSpeed.All;
    private readonly Search[] _search;
    private readonly float[] _ring;
    private long _end;
    private readonly List<Message> _all = [];
    private readonly object _sync = new();
    private const int Span = 48 + 4;

    /// <summary>
    /// Properties read through to the decoder, while Call, Text and Complete are copies of its
    /// latest snapshot. Shown is set once and never cleared.
    /// </summary>
    public sealed class Message
    {
        public required BleepsDecoder Decoder;
        public double FreqHz => Decoder.FreqHz;
        public double SnrDb => Decoder.SnrDb;
        public long StartSample => Decoder.StartSample;
        public bool Late => Decoder.Late;
        public BleepsSpeed Speed => Decoder.Speed;
        public double CenterHz => Decoder.FreqHz + Decoder.Speed.CenterOffset;
        public string? Call;
        public string Text = "";
        public bool Complete;
        public bool Finished, Shown;
    }

    /// <summary>
    /// Frames are one symbol long and hop a quarter symbol, so four frames make one symbol. Each
    /// frame is zero-padded to the FFT size; a 4096-point FFT gives 11.71875 Hz bins.
    /// </summary>
    private sealed class Search
    {
        public required BleepsSpeed Sp;
        public long NextFrame, SearchedStart, SearchedLate;
        public readonly Dictionary<long, float[]> Frames = [];
        public int Fn => Sp.SamplesPerSymbol;
        public int Hop => Fn / 4;
        public int Nfft => Fn <= 2048 ? 4096 : 8192;
        public double BinHz => 48000.0 / Nfft;
    }

    public BleepsReceiver(double seconds = 60)
    {
        // Sample indices are absolute and map to slot index modulo length, so the default 60 s
        // holds 2,880,000 samples.
        _ring = new float[(int)(seconds * 48000)];
        _search = BleepsSpeed.All.Select(s => new Search { Sp = s }).ToArray();
    }

    public long Begin => Math.Max(0, _end - _ring.Length);
    public long End => _end;
    /// <summary>
    /// Reads outside [Begin, End) return silence rather than stale or unwritten data.
    /// </summary>
    public float this[long i] => i < Begin || i >= _end ? 0 : _ring[i % _ring.Length];
    public IReadOnlyList<Message> Messages => _all;

    public void Feed(IReadOnlyList<float> chunk)
    {
        foreach (var c in chunk) { _ring[_end % _ring.Length] = c; _end++; }

        var sw = Stopwatch.StartNew();
        foreach (var se in _search)
        {
            if (!Speeds.Contains(se.Sp)) continue;
            // Frames are built in pairs, and only once audio reaches a hop past the end of the
            // pair's second frame.
            while ((se.NextFrame + 2) * se.Hop + se.Fn <= _end)
            {
                var (pa, pb) = FramePair(se, se.NextFrame);
                foreach (var p in new[] { pa, pb })
                {
                    se.Frames[se.NextFrame++] = p;
                    // Only Normal-speed frames feed the average. It restarts when the frame length
                    // changes; otherwise it moves 1/2490 of the way toward each frame.
                    if (se.Sp == BleepsSpeed.Normal)
                    {
                        if (_avg == null || _avg.Length != p.Length) _avg = (float[])p.Clone();
                        else for (int i = 0; i < p.Length; i++) _avg[i] += (p[i] - _avg[i]) * AvgAlpha;
                    }
                }
            }
        }
        FrameSeconds += sw.Elapsed.TotalSeconds; sw.Restart();
        foreach (var se in _search) if (Speeds.Contains(se.Sp)) SearchOne(se);
        SearchSeconds += sw.Elapsed.TotalSeconds; sw.Restart();
        StepAll(false);
        DecodeSeconds += sw.Elapsed.TotalSeconds;
        foreach (var se in _search)
        {
            // Frames more than 546 indices behind the next one are dropped, which bounds each
            // dictionary.
            long old = se.NextFrame - 496 - 50;
            foreach (var k in se.Frames.Keys.Where(k => k < old).ToList()) se.Frames.Remove(k);
        }
    }

    public void Flush() => StepAll(true);

    /// <summary>
    /// Extend runs serially, then Work runs in parallel only when more than one thread and at least
    /// two decoders are ready. Judge sees every unfinished message afterward.
    /// </summary>
    private void StepAll(bool final)
    {
        var live = _all.Where(m => !m.Finished).ToList();
        foreach (var m in live) m.Decoder.Extend(this, final);
        var ready = live.Where(m => m.Decoder.Ready(final)).ToList();
        int threads = ThreadsInUse;
        if (threads <= 1 || ready.Count < 2)
        {
            foreach (var m in ready) Work(m, final);
        }
        else
        {
            Parallel.ForEach(ready, new ParallelOptions { MaxDegreeOfParallelism = threads }, m => Work(m, final));
        }
        foreach (var m in live) Judge(m);
    }

    /// <summary>
    /// A snapshot is taken only when the decoder gained data symbols or ended, and a null snapshot
    /// keeps the previous fields.
    /// </summary>
    private static void Work(Message m, bool final)
    {
        int before = m.Decoder.DataSymbols;
        m.Decoder.Work(final);
        bool advanced = m.Decoder.DataSymbols != before
            || m.Decoder.Now is BleepsDecoder.State.Complete or BleepsDecoder.State.Failed;
        if (!advanced) return;
        var snap = m.Decoder.Snapshot();
        if (snap != null)
        {
            m.Call = snap.Call;
            m.Text = snap.Text;
            m.Complete = snap.Complete;
        }
    }

    private void Judge(Message m)
    {
        // An unshown late candidate that overlaps an already decoded normal message is dropped
        // outright. Normal messages show once a call exists; late ones need 3 confirmations and
        // readable text.
        if (!m.Shown && m.Late && Covered(m)) { m.Finished = true; return; }
        if (!m.Shown)
            m.Shown = m.Late ? m.Decoder.Confirmed >= 3 && Readable(m.Text) : m.Call != null;

        if (m.Decoder.Now is BleepsDecoder.State.Complete or BleepsDecoder.State.Failed)
            m.Finished = true;
    }

    /// <summary>
    /// Example: two 50 Hz-wide signals overlap when their centres are within (50 + 50) / 4 = 25 Hz.
    /// </summary>
    private static bool Overlap(double c1, BleepsSpeed s1, double c2, BleepsSpeed s2)
        => Math.Abs(c1 - c2) <= (s1.WidthHz + s2.WidthHz) / 4;

    private bool Covered(Message late)
    {
        foreach (var m in _all)
        {
            if (ReferenceEquals(m, late) || m.Late || m.Call == null) continue;
            if (!Overlap(m.CenterHz, m.Speed, late.CenterHz, late.Speed)) continue;
            // The normal message's span runs from its start to 60 of its symbols after it was last
            // heard, and must intersect the late message's span.
            if (m.StartSample <= late.Decoder.LastHeard && m.Decoder.LastHeard + 60L * m.Speed.SamplesPerSymbol >= late.StartSample)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Replacement characters and control characters other than newline and tab may make up at most
    /// a tenth; 20 characters allow 2.
    /// </summary>
    public static bool Readable(string s) => s.Length >= 8
        && s.Count(c => c == 0xFFFD || (char.IsControl(c) && c != '\n' && c != '\t')) * 10 <= s.Length;

    /// <summary>
    /// Two real frames a hop apart share one complex FFT and are separated by conjugate symmetry: X
    /// = (Z[k] + conj Z[N-k]) / 2 and Y = (Z[k] - conj Z[N-k]) / 2i.
    /// </summary>
    private (float[] A, float[] B) FramePair(Search se, long f)
    {
        int n = se.Nfft;
        var re = new float[n];
        var im = new float[n];
        long a = f * se.Hop, b = (f + 1) * se.Hop;
        for (int i = 0; i < se.Fn; i++)
        {
            re[i] = this[a + i];
            im[i] = this[b + i];
        }
        Fft.Forward(re, im);
        int lo = (int)(MinHz / se.BinHz);
        // The top bin reaches four tone spacings and 8 bins past MaxHz, so tone offsets above a
        // base bin stay inside the array. Bins below lo stay zero.
        int hi = (int)((MaxHz + 4 * se.Sp.ToneSpacing) / se.BinHz) + 8;
        var pa = new float[hi + 1];
        var pb = new float[hi + 1];
        for (int b2 = lo; b2 <= hi && b2 < n / 2; b2++)
        {
            int w = (n - b2) % n;
            float ar = re[b2], ai = im[b2], br = re[w], bi = -im[w];
            float xr = (ar + br) / 2, xi = (ai + bi) / 2;
            float yr = (ai - bi) / 2, yi = -(ar - br) / 2;
            pa[b2] = xr * xr + xi * xi;
            pb[b2] = yr * yr + yi * yi;
        }
        return (pa, pb);
    }

    private float[] Frame(Search se, long f)
    {
        int n = se.Nfft;
        var re = new float[n];
        var im = new float[n];
        long a = f * se.Hop;
        for (int i = 0; i < se.Fn; i++)
            re[i] = this[a + i];
        Fft.Forward(re, im);
        int lo = (int)(MinHz / se.BinHz);
        int hi = (int)((MaxHz + 4 * se.Sp.ToneSpacing) / se.BinHz) + 8;
        var power = new float[hi + 1];
        for (int b = lo; b <= hi && b < n / 2; b++)
            power[b] = re[b] * re[b] + im[b] * im[b];
        return power;
    }

    private static (double Score, int Clean) Score(
        Search se, long f, int b, int spacing, double tonesPerBin)
    {
        double sig = 0, tot = 0;
        int clean = 0;
        Span<float> levels = stackalloc float[4];
        var costas = se.Sp.Costas;
        // The 12 sync symbols form three groups of four, with groups spacing * 4 symbols apart.
        // With spacing 1 they are contiguous; with 13 they start at symbols 0, 52 and 104. A
        // missing frame scores (0, 0).
        for (int k = 0; k < 12; k++)
        {
            long f2 = f + 4L * (k / 4 * spacing * 4 + k % 4);
            if (!se.Frames.TryGetValue(f2, out var p)) return (0, 0);
            int t = costas[k % 4];
            for (int q = 0; q < 4; q++)
            {
                int offset = b + (int)Math.Round(q * tonesPerBin);
                // Each tone's level is two adjacent bins summed, which catches a tone falling
                // between bins.
                levels[q] = (offset < p.Length ? p[offset] : 0) + (offset + 1 < p.Length ? p[offset + 1] : 0);
                tot += levels[q];
            }
            sig += levels[t];
            if (levels[t] >= levels[0] && levels[t] >= levels[1] && levels[t] >= levels[2] && levels[t] >= levels[3])
                clean++;
        }
        // The score is the expected tone's share of all tone energy; Clean counts the symbols
        // where the expected tone is the strongest.
        return (tot > 0 ? sig / tot : 0, clean);
    }

    public static double Threshold = 0.45;

    private void SearchOne(Search se)
    {
        double tpb = se.Sp.ToneSpacing / se.BinHz;
        int lo = (int)(MinHz / se.BinHz);
        int hi = (int)(MaxHz / se.BinHz);
        int threads = ThreadsInUse;
        // gapn is one more than the last sync symbol offset: 12 for start, 108 for late (2 * 52 +
        // 3 + 1). That makes last the newest frame whose sync frames all exist.
        foreach (var (late, spacing, gapn) in new[] { (false, 1, 12), (true, 13, 108) })
        {
            long last = se.NextFrame - 4L * gapn - 1;
            // Each pass resumes where the previous one ended, but looks back at most 120 frames
            // (30 symbols).
            long first = Math.Max(late ? se.SearchedLate : se.SearchedStart, last - 120);
            if (last < first) continue;
            var hits = new ConcurrentBag<(long, int, double)>();
            void Range(int b0, int b1)
            {
                for (long f = Math.Max(0, first); f <= last; f++)
                {
                    for (int b = b0; b < b1; b++)
                    {
                        if (!Promising(se, f, b, tpb)) continue;
                        var (s, clean) = Score(se, f, b, spacing, tpb);
                        if (s >= Threshold && clean >= (late ? 10 : 9))
                            hits.Add((f, b, s));
                    }
                }
            }
            // Example of the split: 240 bins on 7 threads give chunk = max(16, 240 / 7 + 1) = 35
            // and 7 tasks.
            if (threads <= 1 || last - first < 40)
            {
                Range(lo, hi + 1);
            }
            else
            {
                int chunk = Math.Max(16, (hi - lo + 1) / threads + 1);
                Parallel.For(0, (hi - lo + 1 + chunk - 1) / chunk, new ParallelOptions { MaxDegreeOfParallelism = threads },
                    k => Range(lo + k * chunk, Math.Min(hi + 1, lo + (k + 1) * chunk)));
            }
            // Sorting makes the result order deterministic despite the bag. A hit survives only if
            // no neighbour within ±2 frames and ±1 bin scores higher.
            foreach (var (f, b, s) in hits.OrderBy(h => h.Item1).ThenBy(h => h.Item2))
            {
                bool peak = true;
                for (long f2 = f - 2; f2 <= f + 2 && peak; f2++)
                    for (int b2 = b - 1; b2 <= b + 1 && peak; b2++)
                        if ((f2 != f || b2 != b) && Score(se, f2, b2, spacing, tpb).Score > s) peak = false;
                if (!peak) continue;
                long start = f * se.Hop;
                // The base frequency is the centre of the hit's bin.
                double f0 = b * se.BinHz + se.BinHz / 2;
                if (Busy(se.Sp, f0, start, late)) continue;
                lock (_sync)
                {
                    _all.Add(new Message { Decoder = new BleepsDecoder(start, f0, late, 0.25, Math.Max(4, se.BinHz * 0.7), -1, -1, se.Sp) });
                }
            }
            // Recording progress keeps the next Feed from rescanning the same frames.
            if (late) se.SearchedLate = last + 1; else se.SearchedStart = last + 1;
        }
    }

    /// <summary>
    /// A cheap prefilter on the first four consecutive sync symbols: it needs a 0.35 energy share
    /// and 2 clean symbols before the full 12-symbol score runs.
    /// </summary>
    private static bool Promising(Search se, long f, int b, double tpb)
    {
        double sig = 0, tot = 0;
        int clean = 0;
        var costas = se.Sp.Costas;
        for (int k = 0; k < 4; k++)
        {
            if (!se.Frames.TryGetValue(f + 4L * k, out var p)) return false;
            int e = costas[k];
            double es = 0, em = 0;
            for (int q = 0; q < 4; q++)
            {
                int o = b + (int)Math.Round(q * tpb);
                double v = (o < p.Length ? p[o] : 0) + (o + 1 < p.Length ? p[o + 1] : 0);
                tot += v;
                if (q == e) es = v;
                if (v > em) em = v;
            }
            sig += es;
            if (es >= em) clean++;
        }
        return tot > 0 && sig / tot >= 0.35 && clean >= 2;
    }

    private bool Busy(BleepsSpeed sp, double f0, long start, bool late)
    {
        double c0 = f0 + sp.CenterOffset;
        foreach (var m in _all)
        {
            // A near-duplicate of the same kind is rejected: same speed, within 10 Hz and within
            // one symbol of start.
            if (m.Speed == sp && Math.Abs(m.CenterHz - c0) < 10
                && Math.Abs(start - m.StartSample) < sp.SamplesPerSymbol && m.Late == late) return true;
            if (!Overlap(m.CenterHz, m.Speed, c0, sp)) continue;
            bool decoded = m.Late ? m.Shown : m.Call != null;
            // An unfinished overlapping message blocks a candidate if it is decoded, or always
            // when the candidate is late.
            if (!m.Finished && (decoded || late)) return true;
            if (!m.Finished) continue;
            int d = m.Speed.SamplesPerSymbol;
            // Against finished overlapping messages, late candidates are blocked from 2 symbols
            // before the message's start to 60 symbols after it was last heard. Start candidates
            // at the same speed are blocked within one symbol of its start.
            if (late && start >= m.StartSample - 2 * d && start <= m.Decoder.LastHeard + 60L * d) return true;
            if (!late && m.Speed == sp && Math.Abs(start - m.StartSample) < d) return true;
        }
        return false;
    }

    private float[]? _avg;
    private const float AvgAlpha = 1f / 2490;
    private double AvgBinHz => _search[0].BinHz;

    public double? FreeSpot(double lo = 400, double hi = 2500, BleepsSpeed? sp = null)
        => Spot(lo, hi, sp);

    public double? AutoSpot(double current, BleepsSpeed sp, double lo = 400, double hi = 2500, bool oursThere = false)
        => Spot(lo, hi, sp, current, oursThere);

    private double? Spot(double lo, double hi, BleepsSpeed? sp, double? current = null, bool oursThere = false)
    {
        sp ??= BleepsSpeed.Normal;
        var avg = _avg;
        // No answer until the first search has built 249 frames.
        if (avg == null || _search[0].NextFrame < 249) return null;
        double bin = AvgBinHz;
        var own = OwnCall;
        List<(double C, BleepsSpeed S)> busy;
        lock (_sync)
            busy = _all.Where(m => !m.Finished && m.Shown && (own == null || !string.Equals(m.Call, own, StringComparison.OrdinalIgnoreCase)))
                .Select(m => (m.CenterHz, m.Speed)).ToList();
        double Power(double a, double b)
        {
            int i0 = Math.Max(0, (int)(a / bin)), i1 = Math.Min(avg.Length - 1, (int)(b / bin));
            double s = 0;
            for (int i = i0; i <= i1; i++) s += avg[i];
            return s;
        }
        // A centre is taken when it lies within half the summed widths plus 30 Hz of a busy
        // signal.
        bool Covered(double c) => busy.Any(b => Math.Abs(b.C - c) < (b.S.WidthHz + sp.WidthHz) / 2 + 30);
        double edge = sp.WidthHz / 2 + 20;
        double best = double.MaxValue;
        double at = double.NaN;
        // Candidates step by 5 Hz and keep the highest tone, 3 spacings up, inside hi.
        for (double b = lo; b + 3 * sp.ToneSpacing <= hi; b += 5)
        {
            double c = b + sp.CenterOffset;
            if (Covered(c)) continue;
            // Cost is the energy across the signal plus a tenth of a 150 Hz surround, scaled by
            // distance from 1500 Hz; at 2000 Hz the factor is 1.1.
            double e = (Power(c - edge, c + edge) + 0.1 * Power(c - edge - 150, c + edge + 150))
                * (1 + Math.Abs(c - 1500) / 5000);
            if (e < best) { best = e; at = b; }
        }
        if (double.IsNaN(at)) return null;
        // The current frequency is kept if it is free and either already ours or costs at most
        // twice the best.
        if (current is double cur && cur >= lo && cur + 3 * sp.ToneSpacing <= hi)
        {
            double c = cur + sp.CenterOffset;
            if (!Covered(c) && (oursThere || (Power(c - edge, c + edge) + 0.1 * Power(c - edge - 150, c + edge + 150))
                * (1 + Math.Abs(c - 1500) / 5000) <= 2 * best + 1e-9))
                return cur;
        }
        return at;
    }

    public void Forget(double seconds)
    {
        // Example: 30 s removes finished messages last heard more than 1,440,000 samples before
        // End.
        long cut = _end - (long)(seconds * 48000);
        lock (_sync) _all.RemoveAll(m => m.Finished && m.Decoder.LastHeard < cut);
    }
}
