using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Runtime.InteropServices;

namespace ShackAssistant.Helpers.Audio.Sstv;

/// <summary>
/// SSTV receiver: turns audio into mean instantaneous frequency, waits for a VIS header (or, with free run on,
/// a regular train of sync pulses that fits one of the known modes), then follows the line syncs and paints
/// the scan lines into a bitmap.
/// </summary>
public sealed partial class SstvDecoder
{
    private double _rxPpm;
    private double _offset;


    const int Decimate = 2;
    readonly int _rate;
    double _pairRe, _pairIm;
    int _pairN;
    const double Fc = 1900;        // centre of the decimated signal

    // Hamming-windowed low-pass FIR, cutoff 1.1 kHz, 2.5 ms long, applied to the signal mixed down by Fc.
    readonly float[] _taps;
    readonly float[] _iHist;
    readonly float[] _qHist;
    int _histPos;
    double _osc;
    readonly double _oscStep;
    float _lastQ;
    float _lastI = 1;

    // ---- frequency accumulator: prefix sums of the phase products, so any window's mean is two lookups ----
    long _freeHold;
    double _levelSq;
    long _lastInputTick;
    double _compensation = 1.0;
    int _n,_pulsesHeard;
    long _base;
    long _abs;                                   // absolute count of decimated samples
    long _nextVisCheck;
    (long End, double Score, int Code, double Off, double Comp)? _visBest;

    /// <summary>
    /// Prefix sums: _cre[k] is the sum of the first k products since _base.
    /// </summary>
    double[] _cre = new double[(1 << 16) + 1], _cim = new double[(1 << 16) + 1];

    // ---- line clock --------------------------------------------------------------------------------------
    readonly List<(int Line, double Pos)> _syncs = [];
    Dictionary<int, double> _syncAt = [];
    (double A, double B)? _trackRef;
    int _realPulses;
    (int Line, double Pos)? _lastReal;
    bool[] _chromaIsV = [];
    long _nextFreeCheck;
    readonly Stopwatch _shown = Stopwatch.StartNew();
    int _shownRows = -1;
    double _q = 1;

    // ---- Robot 36: luma and chroma kept per row so two neighbouring lines can share their chroma ---------
    byte[][] _robotY = [], _robotC = [];


    // ---- live state -----------------------------------------------------------------------------------------
    SstvMode? _mode;
    byte[,,]? _rgb;

    // Sync(k) = _fitA + k·_fitB in samples, least squares over the syncs found, refitted with outliers clipped.
    long _lineZero;      // VIS end (plus the first sync for Scottie), in samples
    double _linePer;     // nominal line period, samples
    double _syncOffset;  // samples from a line's start to its sync
    double _fitA, _fitB; // samples: Sync(k) = _fitA + k·_fitB
    double _fitPivot;
    bool _fitOk;
    int _nextLine;
    int _rowsDone;
    int _missed;
    Kept? _last;

    // ---------------------------------------------------------------------------------------------------------
    public event Action<SstvMode>? Started;
    public event Action<Bitmap, int>? Progress;
    public event Action<Bitmap, SstvMode, bool>? Finished;

    public SstvDecoder(int sampleRate = 48000)
    {
        SampleRate = sampleRate;
        // Rate of the phase sums after 2:1 decimation, e.g. 24 000 at 48 kHz.
        _rate = sampleRate / Decimate;

        // An odd length gives a centre tap at n = 0; at 48 kHz, 120 | 1 = 121 taps.
        int taps = (int)(0.0025 * sampleRate) | 1;
        _taps = new float[taps];
        double fc = 1100.0 / sampleRate, s = 0;
        for (int i = 0; i < taps; i++)
        {
            int n = i - taps / 2;
            double v = n == 0 ? 2 * fc : Math.Sin(2 * Math.PI * fc * n) / (Math.PI * n);
            // Hamming window
            double w = 0.54 - 0.46 * Math.Cos(2 * Math.PI * i / (taps - 1));
            _taps[i] = (float)(v * w);
            s += _taps[i];
        }
        // The taps are scaled to sum to one, so a tone at Fc passes with unit gain.
        for (int i = 0; i < taps; i++) _taps[i] /= (float)s;
        _iHist = new float[taps];
        _qHist = new float[taps];
        _oscStep = 2 * Math.PI * Fc / sampleRate;   // 11938.05 rad/s
    }

    public int SampleRate { get; }
    /// <summary>RX clock error: every sample clock in the demod runs (1 + 1e-6 * <see cref="RxPpm"/>) times nominal.</summary>
    public double RxPpm { get => _rxPpm; set => _rxPpm = Math.Clamp(value, -5000, 5000); }
    public double OffsetHz => _offset;
    /// <summary>Maps a measured frequency back through the offset and <see cref="Compression"/> found for this signal.</summary>
    double Cor(double raw) => Fc + (raw - Fc - _offset) / _compensation;

    public void Reset()
    {
        _mode = null; _rgb = null; _syncs.Clear(); _syncAt.Clear(); _visBest = null; _fitOk = false;
        Trim(1);
    }

    // ---------------------------------------------------------------------------------------------------------
    public void Process(float[] samples)
    {
        if (samples.Length > 0)
        {
            // input level, smoothed over about half a second
            double ss = 0; foreach (float q in samples) ss += q * q;
            double w = Math.Min(1, samples.Length / (.5 * SampleRate));
            // Exponential smoothing weighted by block length; a 4800-sample block at 48 kHz moves
            // the level 20 % of the way.
            _levelSq += w * (ss / samples.Length - _levelSq);
            _lastInputTick = Environment.TickCount64;
        }

        foreach (float v in samples)
        {
            // Multiplying by e^(−jωt) moves Fc to 0 Hz, so 1200 Hz lands at −700 Hz and 2300 Hz at
            // +400 Hz, both inside the 1.1 kHz cutoff.
            float i = (float)(v * Math.Cos(_osc)), q = (float)(-v * Math.Sin(_osc));
            _osc += _oscStep; if (_osc > 2 * Math.PI) _osc -= 2 * Math.PI;

            _iHist[_histPos] = i; _qHist[_histPos] = q;
            float yi = 0, yq = 0;
            int n = _taps.Length, j = _histPos;
            for (int k = 0; k < n; k++) { yi += _taps[k] * _iHist[j]; yq += _taps[k] * _qHist[j]; if (--j < 0) j = n - 1; }

            _histPos = (_histPos + 1) % n;

            // accumulate phase, decimated 2:1
            double re = yi * _lastI + yq * _lastQ;   // y * conj(y_prev)
            double im = yq * _lastI - yi * _lastQ;
            _lastI = yi; _lastQ = yq;
            _pairRe += re; _pairIm += im;
            if (++_pairN == Decimate)
            {
                Push(_pairRe, _pairIm);
                _pairRe = _pairIm = 0; _pairN = 0;
            }
        }

        if (_mode == null) LookForVis();
        else
        {
            DecodeLines();
            // a VIS heard while a mode is running starts the new mode
            if (_mode != null) LookForVis();
        }
    }

    void Push(double re, double im)
    {
        // The next write goes to index _n + 1; doubling keeps growth amortised.
        if (_n + 2 >= _cre.Length) { Array.Resize(ref _cre, _cre.Length * 2); Array.Resize(ref _cim, _cim.Length * 2); }

        _cre[_n + 1] = _cre[_n] + re; _cim[_n + 1] = _cim[_n] + im; _n++; _abs++;
        // Free run needs several seconds of history to find a sync grid; without it only the VIS window is kept.
        if (_mode == null && _n > _rate * (FreeRun ? 11 : 3)) Trim(FreeRun ? 9 : 2);
    }

    /// <summary>
    /// Drop all but the last <paramref name="keepSeconds"/> of history, re-basing the prefix sums so that
    /// later means over the kept part are unchanged.
    /// </summary>
    void Trim(double keepSeconds)
    {
        int drop = Math.Min(_n, (int)(keepSeconds * _rate));
        int i = _n - drop; if (i <= 0) return;
        double re0 = _cre[i], im0 = _cim[i];
        // The prefix array has drop + 1 entries. Subtracting the value at the cut keeps every
        // difference, and so every Mean, unchanged while _base moves on by i.
        for (int k = 0; k <= drop; k++) { _cre[k] = _cre[i + k] - re0; _cim[k] = _cim[i + k] - im0; }
        _n = drop; _base += i;
    }

    /// <summary>
    /// Mean frequency between absolute sample positions <paramref name="a"/> and <paramref name="b"/>, from the
    /// prefix sums of the phase products; NaN when the range is outside the buffer or carries no signal.
    /// </summary>
    double Mean(double a, double b)
    {
        // Positions are absolute decimated sample counts, and _base is the absolute index of
        // _cre[0].
        long i = (long)Math.Round(a) - _base, j = (long)Math.Round(b) - _base;
        if (i < 0 || j > _n || j <= i) return double.NaN;
        double re = _cre[j] - _cre[i], im = _cim[j] - _cim[i];
        // The products are summed before one angle is taken, so the angle is phase per input
        // sample even after 2:1 decimation, hence SampleRate and not _rate; louder samples weigh
        // more.
        return re == 0 && im == 0 ? double.NaN : Math.Clamp(Fc + Math.Atan2(im, re) * SampleRate / (2 * Math.PI), 900, 2700);
    }

    /// <summary>
    /// Milliseconds to decimated samples, stretched by the RX clock error; e.g. 30 ms at 24 000/s
    /// and +100 ppm is 720.072.
    /// </summary>
    double Ms(double ms) => ms * _rate * (1 + _rxPpm * 1e-6) / 1000;

    // ---------------------------------------------------------------------------------------------------------
    void LookForVis()
    {
        long have = _abs;
        if (have < _nextVisCheck) return;

        // Starts at the first end whose 910 ms window lies wholly in the buffer, then steps 1 ms.
        for (long end = Math.Max(_nextVisCheck, _base + (long)Ms(915)); end <= have; end += (long)Ms(1))
        {
            // keep the best-scoring end position of the pattern seen so far
            if (VisAt(end) is { } v && (_visBest is null || v.Score < _visBest.Value.Score))
                _visBest = (end, v.Score, v.Code, v.Off, v.Comp);

            // 15 ms past the best end without a better one: take it
            if (_visBest is { } best && end - best.End > Ms(15))
            {
                _visBest = null;
                if (SstvModes.All.FirstOrDefault(m => m.Vis == best.Code) is { } mm)
                {
                    // a new VIS ends a running mode; with no line decoded yet there is nothing to keep
                    if (_mode != null) { if (_nextLine > 0) End(true); else { _mode = null; _rgb = null; } }

                    StartedWithoutHeader = false;
                    Begin(mm, best.End, best.Off, best.Comp);
                    return;
                }
            }
        }

        _nextVisCheck = have + (long)Ms(1);
        if (_mode == null && have >= _nextFreeCheck)
        {
            _nextFreeCheck = have + (long)Ms(500);
            var pulses = PulsesInHistory();
            // Counts pulses of at least 4 ms in the last 4 s; the count only feeds the status
            // hint.
            _pulsesHeard = pulses.Count(p => p.Pos > _abs - Ms(4000) && p.Width >= Ms(4));
            if (FreeRun && pulses.Count >= 6) TryFreeRun(pulses);
        }
    }

    /// <summary>
    /// Sync-like pulses in the buffered history: a 2–30 ms run below the sync threshold with higher frequencies
    /// just before and after it. Returns start, width and mean frequency of each.
    /// </summary>
    List<(double Pos, double Width, double Freq)> PulsesInHistory()
    {
        var pulses = new List<(double Pos, double Width, double Freq)>();
        double step1 = Ms(1), step = Ms(.25);
        double hi = Afc ? 1400 : 1350;
        // never look back into an image already decoded
        double i = Math.Max(_base + Ms(3), _freeHold);

        // Stops 35 ms short of the newest sample so the neighbourhood after a pulse is already
        // buffered.
        while (i < _abs - Ms(35))
        {
            if (!(Mean(i, i + step1) < hi)) { i += step; continue; }
            double run = i;
            while (i < _abs - Ms(35) && Mean(i, i + step1) < hi) i += step;
            double len = i - run + step1 * .5;
            if (len < Ms(2) || len > Ms(30)) { i += step; continue; }

            double a = Mean(run + len * .15, run + len * .85);
            double lo = Mean(run - Ms(2.5), run - Ms(.8)), hi2 = Mean(run + len + Ms(.3), run + len + Ms(1.3));

            // A pulse needs both sides at least 150 Hz above the mean of its middle 70 %.
            if (a < hi && lo > a + 150 && hi2 > a + 150) pulses.Add((run, len, a));

            i += step;
        }

        return pulses;
    }

    /// <summary>
    /// Free-running start without a header: for every mode, chain the pulses of that mode's sync width that
    /// sit on its line grid, fit the grid by least squares and score it by how many pulses fall on it and how
    /// densely. The best mode is started at the earliest pulse of its chain.
    /// </summary>
    void TryFreeRun(List<(double Pos, double Width, double Freq)> pulses)
    {
        (SstvMode M, List<(double Pos, double Width, double Freq)> Run, double B, double Err, double Score)? found = null;
        foreach (var m in SstvModes.All)
        {
            double line = Ms(m.LineMs), sw = Ms(m.SyncMs);
            // Chain gaps may span up to about 1.2 s of lines, and never fewer than 3 lines.
            int maxK = Math.Max(3, (int)Math.Round(Ms(1200) / line));
            var cand = pulses.Where(p => Math.Abs(p.Width - sw) < Math.Max(Ms(2.5), .5 * sw)).ToList();
            if (cand.Count < 6) continue;
            // ords holds each chained pulse's line number relative to this newest pulse, so every
            // entry is zero or negative.
            var run = new List<(double Pos, double Width, double Freq)> { cand[^1] };       // newest pulse anchors the chain
            var ords = new List<int> { 0 }; int singles = 0;
            for (int i = cand.Count - 2; i >= 0; i--)
            {
                double d = run[^1].Pos - cand[i].Pos;
                int k = (int)Math.Round(d / line);
                if (k < 1) continue;
                if (k > maxK) break;
                // The tolerance grows by 0.4 % of a line per line spanned, so longer gaps can
                // absorb clock error.
                if (Math.Abs(d - k * line) <= Ms(1.5) + line * .004 * k) { run.Add(cand[i]); ords.Add(ords[^1] - k); if (k == 1) singles++; }
            }
            // At least a quarter of the gaps must be a single line.
            if (run.Count < 6 || singles < .25 * (run.Count - 1)) continue;   // no chain of single syncs = noise

            double cnt = run.Count;
            double tot = 0, y = 0, k2 = 0, yk = 0;
            foreach (var (p, k) in run.Zip(ords)) { tot += k; y += p.Pos; k2 += (double)k * k; yk += k * p.Pos; }
            double den = cnt * k2 - tot * tot; if (den <= 0) continue;
            double slope = (cnt * yk - tot * y) / den, icpt = (y - slope * tot) / cnt;
            // The fitted period may differ from nominal by at most 0.4 %, i.e. 4000 ppm.
            if (Math.Abs(slope / line - 1) > .004) continue;

            double err = 0;
            foreach (var (p, k) in run.Zip(ords)) err += Math.Abs(p.Pos - (icpt + slope * k));
            err /= cnt;

            // pulses on the fitted grid, weighted by how densely they fill the lines they span
            int hits = 0, lo = int.MaxValue, hi = int.MinValue;
            foreach (var p in cand)
            {
                double kk = Math.Round((p.Pos - icpt) / slope);
                if (Math.Abs(p.Pos - (icpt + kk * slope)) > Ms(1.5)) continue;
                hits++; lo = Math.Min(lo, (int)kk); hi = Math.Max(hi, (int)kk);
            }
            double density = (double)hits / Math.Max(1, hi - lo + 1);
            // E.g. 20 hits spread over 40 lines give density 0.5 and score 15, while 20 hits over
            // 20 lines give 20.
            double score = hits * (.5 + .5 * density);
            if (found == null || score > found.Value.Score + 1e-9 || Math.Abs(score - found.Value.Score) < 1e-9 && err < found.Value.Err)
                found = (m, run, slope, err, score);
        }
        if (found is not { } f) return;
        var (mode, fr, fb, _, _) = f;
        // The run is built from newest to oldest, so its last entry is the earliest.
        var start = fr[^1];                       // earliest pulse of the chain is line 0
        double offset = 0;
        if (Afc)
        {
            // median sync frequency against the nominal 1200 Hz
            var freqs = fr.Select(p => p.Freq).OrderBy(v => v).ToList();
            // The median keeps a few false pulses from pulling the offset, which is clamped to
            // ±200 Hz.
            offset = Math.Clamp(freqs[freqs.Count / 2] - 1200, -200, 200);
        }
        // For Scottie the sync lies after two porches and two scans. Subtracting those and the
        // sync width here, while Begin adds the sync width back, puts SyncAt(0) on the pulse
        // itself.
        double off = mode.Layout == SstvLayout.Scottie ? Ms(mode.SyncMs + 2 * mode.PorchMs + 2 * mode.ScanMs) : 0;
        StartedWithoutHeader = true;
        Begin(mode, (long)Math.Round(start.Pos - off), offset, 1);
        // Begin resets the fit, so the grid found here must be set after it.
        _fitA = start.Pos; _fitB = AutoSlant ? fb : _linePer; _fitPivot = 0;
    }

    // ---------------------------------------------------------------------------------------------------------
    // VIS header ending at `end`: 300 ms leader at 1900, 10 ms break at 1200, 300 ms leader, then start bit,
    // seven data bits (1100 = one, 1300 = zero), even parity and stop bit, 30 ms each. Returns the summed
    // deviation from the ideal tones (lower is better), the code, the carrier offset and the deviation scale.
    (double Score, int Code, double Off, double Comp)? VisAt(long end)
    {
        // h is the start of the first leader. The break is at 300–310 ms, the start bit at
        // 610–640, the data bits from 640 and the stop bit at 880–910; each slot is measured
        // inside a margin.
        double h = end - Ms(SstvEncoder.VisMs);
        double lead1 = Mean(h + Ms(50), h + Ms(250));
        double lead2 = Mean(h + Ms(360), h + Ms(560));
        double off = (lead1 + lead2) / 2 - Fc;
        // Both leaders must agree within 40 Hz. The offset limit is 200 Hz with AFC and 70 Hz
        // without, and without AFC an accepted offset is then dropped.
        if (double.IsNaN(off) || Math.Abs(lead1 - lead2) > 40 || Math.Abs(off) > (Afc ? 200 : 70)) return null;
        if (!Afc) off = 0;

        double sync = (Mean(h + Ms(615), h + Ms(635)) + Mean(h + Ms(885), h + Ms(905))) / 2;
        // Leader-to-sync distance against the nominal 700 Hz. Leaders at 1900 and syncs at 1270
        // give span 0.9, and a bit then read at 1360 maps back to 1300.
        double span = ((lead1 + lead2) / 2 - sync) / 700;
        if (double.IsNaN(span) || span < .35 || span > 1.15) return null;
        // Spans from 0.35 to 1.15 are accepted, but compensation only goes as far as 0.6–1.
        double comp = Math.Clamp(span, .6, 1);
        // Seg captures the variable comp itself, so snapping comp to 1 on the next line also
        // applies to every later Seg call.
        double Seg(double fromMs, double toMs) => Fc + (Mean(h + Ms(fromMs), h + Ms(toMs)) - Fc - off) / comp;
        if (comp > .985) comp = 1;

        if (!(Seg(302, 308) < 1450)) return null;
        double startBit = Seg(615, 635), stopBit = Seg(885, 905);
        if (!(Math.Abs(startBit - 1200) < 80) || !(Math.Abs(stopBit - 1200) < 80)) return null;

        int code = 0, ones = 0;
        double score = Math.Abs(startBit - 1200) + Math.Abs(stopBit - 1200);
        for (int bit = 0; bit < 8; bit++)
        {
            double f = Seg(640 + 30 * bit + 6, 670 + 30 * bit - 6);
            if (double.IsNaN(f) || f < 1000 || f > 1400) return null;
            bool one = f < 1200;
            score += Math.Abs(f - (one ? 1100 : 1300));
            // Bits arrive least significant first; the eighth is parity and must make the count of
            // ones even.
            if (bit < 7) { if (one) { code |= 1 << bit; ones++; } }
            else if ((ones + (one ? 1 : 0)) % 2 != 0) return null;
        }
        return (score, code, off, comp);
    }

    void Begin(SstvMode mode, long visEnd, double offset = 0, double comp = 1)
    {
        _mode = mode;
        _offset = offset;
        _compensation = comp;
        int lines = mode.Lines;
        _rgb = new byte[lines, mode.Width, 3];
        _chromaIsV = new bool[lines];
        _shownRows = -1;
        _syncs.Clear();
        _syncAt = [];
        _fitOk = false;
        _nextLine = 0;
        _rowsDone = 0;
        _missed = 0;
        _lastReal = null;
        _realPulses = 0;
        _linePer = Ms(mode.LineMs);
        _syncOffset = mode.Layout == SstvLayout.Scottie ? Ms(2 * mode.PorchMs + 2 * mode.ScanMs) : 0;
        _lineZero = visEnd + (mode.Layout == SstvLayout.Scottie ? (long)Ms(mode.SyncMs) : 0);
        _fitA = _lineZero + _syncOffset;
        _fitB = _linePer;
        _fitPivot = 0;
        Trim(Math.Max(.05, (double)(_abs - visEnd) / _rate + .05));
        PrepareRows(lines);
        Started?.Invoke(mode);
    }

    /// <summary>
    /// A PD sync line carries two image rows.
    /// </summary>
    int LineCount => _mode is null ? 0 : _mode.Layout != SstvLayout.Pd ? _mode.Lines : _mode.Lines / 2;

    double SyncAt(int k) => _fitA + k * _fitB;

    double LineStart(int k) => SyncAt(k) + (AutoSlant ? Track(k) : 0) - _syncOffset;

    // lines rendered behind the one being synced, so tracking can see the syncs after them
    int Near => Math.Clamp((int)Math.Round(Ms(350) / _linePer), 1, 3);

    double LineScale(int k)
    {
        if (!AutoSlant || _syncAt.Count == 0) return 1;
        // Ratio of this line's tracked length to the fitted period, held within ±2 %.
        return Math.Clamp((LineStart(k + 1) - LineStart(k)) / _fitB, .98, 1.02);
    }

    void DecodeLines()
    {
        var mode = _mode!;
        while (_nextLine < LineCount)
        {
            int k = _nextLine;
            // Waits until the next line's sync and 12 ms more are buffered, so the search window
            // and both pulse edges can be measured.
            if (_abs < LineStart(k) + _linePer + Ms(mode.SyncMs) + Ms(12)) return;
            FindSync(k);
            int lag = AutoSlant ? Near : 0;
            if (k - lag >= 0) RenderLine(k - lag);
            _nextLine++;
            if (Progress != null && _rowsDone != _shownRows && _shown.ElapsedMilliseconds >= 80)
            {
                _shownRows = _rowsDone;
                _shown.Restart();
                Progress.Invoke(Snapshot(), _rowsDone);
            }
        }
        // Once every sync is in, all rows are redrawn with the final fit.
        for (int k = 0; k < LineCount; k++) RenderLine(k);
        End(SignalLost);
    }

    /// <summary>
    /// Look for the sync of line <paramref name="k"/> around where the fitted clock expects it. A low enough
    /// pulse near the expected place is added to the fit; one with clean edges also counts as a real pulse
    /// and, with AFC, nudges the carrier offset.
    /// </summary>
    void FindSync(int k)
    {
        var mode = _mode!;
        double expect = SyncAt(k);
        // The window is 1 % of a line with tracking and 6 % without, never under 6 ms; the search
        // steps 2 decimated samples.
        double span = Math.Max(Ms(6), _linePer * (AutoSlant ? .01 : .06));
        double sw = Ms(mode.SyncMs);
        double bestCost = double.MaxValue, pos = expect;
        for (double t = expect - span; t <= expect + span; t += 2)
        {
            double f = Cor(Mean(t, t + sw));
            if (double.IsNaN(f)) continue;
            double before = Cor(Mean(t - Ms(1.5), t)), after = Cor(Mean(t + sw, t + sw + Ms(1.5)));
            // Deviation from 1200 Hz plus half of how far each edge falls below 1450 Hz; a NaN
            // edge costs nothing.
            double cost = Math.Abs(f - 1200) + .5 * ((double.IsNaN(before) ? 0 : Math.Max(0, 1450 - before)) + (double.IsNaN(after) ? 0 : Math.Max(0, 1450 - after)));
            if (cost < bestCost) { bestCost = cost; pos = t; }
        }

        double a = Mean(pos + sw * .15, pos + sw * .85);
        // Without tracking the period is held, so the expected place follows from the last real
        // pulse.
        double at = !AutoSlant && _lastReal is { } lr ? lr.Pos + (k - lr.Line) * _fitB : expect;
        // The first four syncs are taken without a position check, because no fit exists before
        // four.
        if (Cor(a) < 1330 && (_syncs.Count < 4 || Math.Abs(pos - at) < Ms(3)))
        {
            _syncs.Add((k, pos));
            _syncAt[k] = pos;
            double lo = Mean(pos - Ms(2.5), pos - Ms(.8)), hi = Mean(pos + sw + Ms(.3), pos + sw + Ms(1.3));
            if (Math.Abs(pos - at) < Ms(3) && Cor(lo) > Cor(a) + 150 && Cor(hi) > Cor(a) + 150)
            {
                _missed = 0;
                _lastReal = (k, pos);
                _realPulses++;
            }
            else _missed++;

            double edgeIn = Cor(Mean(pos - Ms(1.5), pos)), edgeOut = Cor(Mean(pos + sw, pos + sw + Ms(1.5)));
            bool clean = Math.Abs(pos - expect) < Ms(1.5) && edgeIn > Cor(a) + 200 && edgeOut > Cor(a) + 200;
            // The expected sync lies 700 Hz below Fc, scaled by the compression, in raw terms.
            // Each clean pulse moves the offset 8 % of the error, at most 4.8 Hz per line; e.g.
            // offset 0, comp 1 and a sync at 1230 Hz give +2.4 Hz.
            if (Afc && clean) _offset += .08 * Math.Clamp(a - (Fc + _offset - 700 * _compensation), -60, 60);
            Refit();
            return;
        }
        // _missed counts lines since the last real pulse; SignalLost compares it with 2 s of
        // lines, and never fewer than 4.
        _missed++;
    }

    void Refit()
    {
        if (_syncs.Count < 4) return;
        var pts = _syncs.ToList();
        if (!AutoSlant)
        {
            // line period held; only the intercept is fitted
            for (int pass = 0; pass < 2; pass++)
            {
                double a = pts.Average(p => p.Pos - _fitB * p.Line);
                _fitA = a;
                _fitOk = true;
                _fitPivot = pts.Average(p => p.Line);
                // Points more than 2 ms off the line are dropped and the fit is repeated once, as
                // long as four remain.
                pts = pts.Where(p => Math.Abs(p.Pos - (a + _fitB * p.Line)) < Ms(2)).ToList();
                if (pts.Count < 4) break;
            }
            return;
        }
        for (int pass = 0; pass < 2; pass++)
        {
            double cnt = pts.Count, sk = 0, sp = 0, skk = 0, skp = 0;
            foreach (var (line, pos) in pts) { sk += line; sp += pos; skk += (double)line * line; skp += line * pos; }
            double den = cnt * skk - sk * sk;
            if (den <= 0) return;
            double b = (cnt * skp - sk * sp) / den;
            double a = (sp - b * sk) / cnt;
            // A slope more than 1 % from nominal is refused, and the previous fit is kept.
            if (Math.Abs(b / _linePer - 1) > .01) return;
            _fitA = a; _fitB = b; _fitOk = true;
            // The mean line index is kept so Redo can turn the slant about it.
            _fitPivot = pts.Average(p => p.Line);
            pts = pts.Where(p => Math.Abs(p.Pos - (a + b * p.Line)) < Ms(2)).ToList();
            if (pts.Count < 4) break;
        }
    }

    // ---- pixels --------------------------------------------------------------------------------------------
    static byte Px(double f) => double.IsNaN(f) ? (byte)0 : (byte)Math.Clamp(Math.Round((f - 1500) * 255 / 800), 0, 255);

    byte[] Scan(double t, double ms, int width)
    {
        var px = new byte[width];
        // Each pixel averages its own slice of the scan; _q stretches the slices to the line's
        // measured length.
        double w = Ms(ms) * _q / width;
        for (int i = 0; i < width; i++) px[i] = Px(Cor(Mean(t + i * w, t + (i + 1) * w)));
        return px;
    }

    void RenderLine(int k)
    {
        var mode = _mode!;
        var rgb = _rgb!;
        // _q applies only while this line is drawn; finally puts it back to 1 even if drawing
        // throws.
        _q = LineScale(k);
        try { RenderLineScaled(k, mode, rgb); }
        finally { _q = 1; }
    }

    double Mq(double ms) => Ms(ms) * _q;

    void RenderLineScaled(int k, SstvMode m, byte[,,] rgb)
    {
        double t = LineStart(k);
        double sync = Mq(m.SyncMs), porch = Mq(m.PorchMs), scan = Mq(m.ScanMs);
        int w = m.Width;
        switch (m.Layout)
        {
            case SstvLayout.Martin:
            {
                byte[] g = Scan(t + sync + porch, m.ScanMs, w);
                byte[] b = Scan(t + sync + porch + (scan + porch), m.ScanMs, w);
                byte[] r = Scan(t + sync + porch + 2 * (scan + porch), m.ScanMs, w);
                PutRgb(k, r, g, b);
                break;
            }
            case SstvLayout.Pasokon:
            {
                byte[] r = Scan(t + sync + porch, m.ScanMs, w);
                byte[] g = Scan(t + sync + porch + (scan + porch), m.ScanMs, w);
                byte[] b = Scan(t + sync + porch + 2 * (scan + porch), m.ScanMs, w);
                PutRgb(k, r, g, b);
                break;
            }
            case SstvLayout.Wraase:
            {
                byte[] r = Scan(t + sync + porch, m.ScanMs, w);
                byte[] g = Scan(t + sync + porch + scan, m.ScanMs, w);
                byte[] b = Scan(t + sync + porch + 2 * scan, m.ScanMs, w);
                PutRgb(k, r, g, b);
                break;
            }
            case SstvLayout.Scottie:
            {
                // A Scottie line starts with the porch before green, and the sync sits between
                // blue and the red porch.
                byte[] g = Scan(t + porch, m.ScanMs, w);
                byte[] b = Scan(t + 2 * porch + scan, m.ScanMs, w);
                byte[] r = Scan(t + 3 * porch + 2 * scan + sync, m.ScanMs, w);
                PutRgb(k, r, g, b);
                break;
            }
            case SstvLayout.Robot72:
            {
                double t0 = t + sync + porch;
                byte[] y = Scan(t0, m.ScanMs, w);
                double tc = t0 + scan + Mq(6);
                byte[] v = Scan(tc, m.ChromaMs, w);
                byte[] u = Scan(tc + Mq(m.ChromaMs) + Mq(6), m.ChromaMs, w);
                PutYuv(k, y, v, u);
                break;
            }
            case SstvLayout.Robot36:
            {
                double t0 = t + sync + porch;
                byte[] y = Scan(t0, m.ScanMs, w);
                // the separator after luma tells which chroma this line carries
                double sep = Mean(t0 + scan + Mq(.5), t0 + scan + Mq(4));
                // A separator below Fc marks V. When it cannot be read, even rows are taken as V.
                bool isV = double.IsNaN(sep) ? k % 2 == 0 : Cor(sep) < Fc;
                _chromaIsV[k] = isV;
                byte[] c = Scan(t0 + scan + Mq(6), m.ChromaMs, w);
                _robotY[k] = y;
                _robotC[k] = c;
                // Rows 0/1, 2/3 and so on share chroma; once the partner has arrived, both rows
                // are painted with the pair.
                int pair = k % 2 == 0 ? k + 1 : k - 1;
                if (pair < m.Lines && _robotY[pair] != null)
                {
                    byte[] v, u;
                    if (!_chromaIsV[k]) { v = _robotC[pair]; u = c; }
                    else { v = c; u = _robotC[pair]; }
                    PutYuv(k, y, v, u);
                    PutYuv(pair, _robotY[pair], v, u);
                }
                else PutYuv(k, y, isV ? c : Grey(w), isV ? Grey(w) : c);
                break;
            }
            case SstvLayout.Pd:
            {
                double t0 = t + sync + porch;
                byte[] y0 = Scan(t0, m.ScanMs, w);
                byte[] v = Scan(t0 + scan, m.ScanMs, w);
                byte[] u = Scan(t0 + 2 * scan, m.ScanMs, w);
                byte[] y1 = Scan(t0 + 3 * scan, m.ScanMs, w);
                PutYuv(2 * k, y0, v, u);
                if (2 * k + 1 < m.Lines) PutYuv(2 * k + 1, y1, v, u);
                break;
            }
        }
        // PD counts image rows, so sync line k completes rows 2k and 2k + 1.
        _rowsDone = Math.Max(_rowsDone, m.Layout == SstvLayout.Pd ? Math.Min(m.Lines, 2 * k + 2) : k + 1);
    }

    static byte[] Grey(int w)
    {
        var px = new byte[w];
        Array.Fill(px, (byte)128);
        return px;
    }

    void PutRgb(int row, byte[] r, byte[] g, byte[] b)
    {
        var rgb = _rgb!;
        for (int i = 0; i < r.Length; i++)
        {
            rgb[row, i, 0] = r[i];
            rgb[row, i, 1] = g[i];
            rgb[row, i, 2] = b[i];
        }
    }

    void PutYuv(int row, byte[] y, byte[] v, byte[] u)
    {
        var rgb = _rgb!;
        for (int i = 0; i < y.Length; i++)
        {
            // BT.601 studio-range YCbCr: Y 16 gives black and Y 235 gives 1.164·219 ≈ 255.
            double l = 1.164 * (y[i] - 16);
            double cr = v[i] - 128;
            double cb = u[i] - 128;
            rgb[row, i, 0] = Clip(l + 1.596 * cr);
            rgb[row, i, 1] = Clip(l - 0.813 * cr - 0.391 * cb);
            rgb[row, i, 2] = Clip(l + 2.018 * cb);
        }
    }

    static byte Clip(double v) => (byte)Math.Clamp(Math.Round(v), 0, 255);

    public Bitmap Snapshot()
    {
        var mode = _mode ?? SstvModes.All[0];
        var rgb = _rgb;
        int width = mode.ShowWidth;
        // Integer horizontal stretch when the shown width is wider than the mode width.
        int scale = Math.Max(1, width / mode.Width);
        var bmp = new Bitmap(width, mode.Lines, PixelFormat.Format24bppRgb);
        if (rgb == null) return bmp;
        BitmapData data = bmp.LockBits(new Rectangle(0, 0, width, mode.Lines), ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);
        try
        {
            var row = new byte[data.Stride];
            for (int y = 0; y < mode.Lines; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    int src = Math.Min(mode.Width - 1, x / scale);
                    // 24 bpp bitmaps store blue, green and red in that order.
                    row[x * 3] = rgb[y, src, 2];
                    row[x * 3 + 1] = rgb[y, src, 1];
                    row[x * 3 + 2] = rgb[y, src, 0];
                }
                // The whole stride is copied; bytes past width·3 stay zero.
                Marshal.Copy(row, 0, data.Scan0 + y * data.Stride, data.Stride);
            }
        }
        finally
        {
            bmp.UnlockBits(data);
        }
        return bmp;
    }

    void End(bool partial)
    {
        var mode = _mode!;
        if (partial)
            for (int k = 0; k < Math.Min(_nextLine, LineCount); k++) RenderLine(k);
        var bmp = Snapshot();
        _last = new Kept(mode, _cre, _cim, _n, _base, _fitA, _fitB, _fitPivot, _syncOffset, _linePer, _offset, _syncAt, AutoSlant, _compensation);

        // the old history now belongs to _last; carry the last second over into fresh arrays
        int keep = Math.Min(_n, _rate);
        var re = new double[Math.Max((1 << 16) + 1, keep + 2)];
        var im = new double[Math.Max((1 << 16) + 1, keep + 2)];
        double re0 = _cre[_n - keep], im0 = _cim[_n - keep];
        for (int i = 0; i <= keep; i++)
        {
            re[i] = _cre[_n - keep + i] - re0;
            im[i] = _cim[_n - keep + i] - im0;
        }
        _cre = re;
        _cim = im;
        _base += _n - keep;
        _n = keep;
        _mode = null;
        _rgb = null;
        _freeHold = _abs;   // free run must not rebuild a grid from this image's syncs
        Finished?.Invoke(bmp, mode, partial);
    }

    void PrepareRows(int rows)
    {
        _robotY = new byte[rows][];
        _robotC = new byte[rows][];
    }

    public SstvMode? Current => _mode;
    public int RowsDone => _rowsDone;
    public bool AutoSlant { get; set; } = true;
    public bool Afc { get; set; } = true;
    public bool FreeRun { get; set; } = true;
    public double Compression => _compensation;
    public bool StartedWithoutHeader { get; private set; }
    public SstvStatus Status
    {
        get
        {
            double a = Mean(_abs - Ms(200), _abs);
            double slant = _mode is not null && _fitOk && AutoSlant ? (_fitB / _linePer - 1) * 1e6 : double.NaN;
            // Listening means input arrived within the last 1.5 s. The level is mean square in dB,
            // or −120 when silent.
            return new(Environment.TickCount64 - _lastInputTick < 1500, _levelSq > 0 ? 10 * Math.Log10(_levelSq) : -120,
                a, _mode?.Name, _mode is null ? 0 : Math.Min(_rowsDone, _mode.Lines),
                _mode?.Lines ?? 0, StartedWithoutHeader, _offset, _compensation, slant,
                _mode is not null && _nextLine > 0 ? 100.0 * _realPulses / _nextLine : double.NaN, _pulsesHeard, FreeRun);
        }
    }
    public (double Slant, bool Tracked, int NSyncs) Clock => (_fitB, _fitOk, _syncs.Count);
    public bool SignalLost => _mode is not null && _nextLine > 0 && _missed >= Math.Max(4, (int)Math.Ceiling(Ms(2000) / _linePer));
    public void EndNow()
    {
        if (_mode is not null && _nextLine > 0) End(partial: true);
    }
    public SstvMode? LastMode => _last?.Mode;
    public Bitmap? Redo(double slantPpm, double shiftMs)
    {
        if (_last is not { } last) return null;

        // redraw the last image from its kept history with another slant and shift
        var copy = new SstvDecoder(SampleRate) { _mode = last.Mode, _cre = last.Re, _cim = last.Im, _compensation = last.Comp, _n = last.N, _base = last.Base, _syncOffset = last.SyncOffset, _linePer = last.LinePer, _offset = last.Offset, _rxPpm = _rxPpm, _syncAt = last.SyncAt, _trackRef = (last.A, last.B), AutoSlant = last.Tracked };
        copy._rgb = new byte[last.Mode.Lines, last.Mode.Width, 3];
        copy._chromaIsV = new bool[last.Mode.Lines];
        copy.PrepareRows(last.Mode.Lines);
        // E.g. +100 ppm turns a 10 000-sample period into 10 001.
        copy._fitB = last.B * (1 + slantPpm * 1e-6);
        // Keeps SyncAt(Pivot) in place, since A' + Pivot·B' = A + Pivot·B, so a slant change turns
        // the picture about the middle of the fitted syncs. E.g. Pivot 100 and B from 10000 to
        // 10001 move A by −100 samples.
        copy._fitA = last.A + last.Pivot * (last.B - copy._fitB) + copy.Ms(shiftMs);
        for (int k = 0; k < copy.LineCount; k++) copy.RenderLine(k);
        return copy.Snapshot();
    }
    public static string Hint(SstvStatus s)
    {
        if (s.Paused != null) return s.Paused;
        if (!s.Listening) return "Card closed";
        if (s.LevelDb < -70) return "No audio";
        if (s.LevelDb > -1.5) return "Overload";
        if (s.Mode != null) return double.IsNaN(s.SyncPct) || s.SyncPct >= 50 || s.Line <= 20 ? "Receiving" : "Weak signal";
        if (s.PulsesHeard < 3) return "Idle";
        return s.FreeRun ? "Sync found" : "No header";
    }

    private sealed record Kept(SstvMode Mode, double[] Re, double[] Im, int N, long Base, double A, double B, double Pivot,
        double SyncOffset, double LinePer, double Offset, Dictionary<int, double> SyncAt, bool Tracked, double Comp);
}
