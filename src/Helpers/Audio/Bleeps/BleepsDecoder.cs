using System.Text;

namespace ShackAssistant.Helpers.Audio.Bleeps;

/// <summary>
/// Reads one Bleeps signal found by the search. It first settles the start and the tone frequency on
/// the sync groups (within the given slack), then reads the data symbols as they arrive, checking each
/// later sync group to follow the sender's clock and tone. <see cref="BleepsCode"/> has the frame.
/// A late decoder is one that joined a message already under way, on three of its sync groups; it reads
/// the data spans without the header.
/// </summary>
public sealed class BleepsDecoder
{
    public enum State { Acquiring, Receiving, Complete, Failed }

    private readonly double _startSlack, _freqSlack;
    private readonly int _branches, _step;
    private IAudioHistory? _audio;
    private long _end;
    private double _timeAdj;                 // samples the clock has moved since the start
    private readonly List<byte> _bytes = [];
    private readonly List<int> _dibits = [];
    private double _sigSum, _noiseSum;
    private int _misses, _spanChecked;
    private int _total = -1;                 // bytes in the frame, once the header is read

    public BleepsDecoder(long start, double f0, bool late, double startSlack, double freqSlack, int branches, int step, BleepsSpeed? speed)
    {
        StartSample = start;
        FreqHz = f0;
        Late = late;
        Speed = speed ?? BleepsSpeed.Normal;
        _startSlack = Math.Max(0, startSlack);
        _freqSlack = Math.Max(0, freqSlack);
        _branches = branches;
        _step = step;
        LastHeard = start;
    }

    public BleepsSpeed Speed { get; }
    public bool Late { get; }
    public long StartSample { get; private set; }
    /// <summary>Frequency of tone 0.</summary>
    public double FreqHz { get; private set; }
    /// <summary>The sender's clock against ours, from the drift of the sync groups.</summary>
    public double Ppm => DataSymbols > 0 ? _timeAdj / Math.Max(1, LastHeard - StartSample) * 1e6 : 0;
    /// <summary>Signal to noise in 2500 Hz.</summary>
    public double SnrDb { get; private set; } = double.NaN;
    public int DataSymbols { get; private set; }
    public bool EndSeen { get; private set; }
    public long LastHeard { get; private set; }
    /// <summary>Sync groups found where they belong.</summary>
    public int Confirmed { get; private set; }
    public State Now { get; private set; } = State.Acquiring;

    private int N => Speed.SamplesPerSymbol;
    private long SymbolAt(int k) => StartSample + (long)k * N + (long)Math.Round(_timeAdj);

    public void Extend(IAudioHistory audio, bool final)
    {
        _audio = audio;
        _end = audio.End;
    }

    /// <summary>True when enough new audio has come for more work, or at the end.</summary>
    public bool Ready(bool final)
    {
        if (Now is State.Complete or State.Failed || _audio == null) return false;
        return final || _end >= NeededEnd();
    }

    /// <summary>Extend and work through everything the audio holds.</summary>
    public void Advance(IAudioHistory audio, bool final)
    {
        Extend(audio, final);
        Work(final);
    }

    private long NeededEnd()
    {
        if (Now == State.Acquiring)
            return StartSample + (long)(_startSlack * N) + (Late ? 2 * BleepsCode.Span + 4 : 12) * (long)N + N;
        return SymbolAt(NextPosition()) + 2L * N;
    }

    /// <summary>Symbol position of the next thing to read: a sync group due, or the next data symbol.</summary>
    private int NextPosition()
    {
        int dataPos = BleepsCode.DataPosition(DataSymbols, Late);
        int span = dataPos / BleepsCode.Span;
        return span > _spanChecked ? span * BleepsCode.Span : dataPos;
    }

    public void Work(bool final)
    {
        if (_audio == null) return;
        if (Now == State.Acquiring)
        {
            if (_end < NeededEnd()) { if (final) Now = State.Failed; return; }
            Acquire();
            if (Now != State.Receiving) return;
        }
        while (Now == State.Receiving)
        {
            if (_end < NeededEnd()) { if (final) Finish(); return; }
            int dataPos = BleepsCode.DataPosition(DataSymbols, Late);
            int span = dataPos / BleepsCode.Span;
            if (span > _spanChecked)
            {
                // The frame ends with a reversed sync group where the next span would start.
                if (_total >= 0 && _bytes.Count >= _total) { CheckEnd(span); return; }
                CheckSync(span);
                continue;
            }
            ReadSymbol(dataPos);
        }
    }

    private void Finish()
    {
        bool ok = !Late && _total >= 0 && _bytes.Count >= _total && CrcOk();
        Now = ok ? State.Complete : State.Failed;
    }

    // ---- acquisition ---------------------------------------------------------------------------------------

    /// <summary>The sync symbols this decoder locks on: the 12 opening ones, or three groups 52 symbols apart.</summary>
    private IEnumerable<(int Pos, int Tone)> SyncSymbols()
    {
        int[] c = Speed.Costas;
        for (int g = 0; g < 3; g++)
            for (int k = 0; k < c.Length; k++)
                yield return ((Late ? g * BleepsCode.Span : g * c.Length) + k, c[k]);
    }

    private void Acquire()
    {
        double best = 0, bestDt = 0, bestDf = 0;
        int tSteps = _step > 0 ? _step : N / 16;
        int fCount = _branches > 1 ? _branches : Math.Min(41, 2 * (int)Math.Ceiling(_freqSlack) + 1);
        double fStep = fCount > 1 ? 2 * _freqSlack / (fCount - 1) : 0;
        var syncs = SyncSymbols().ToList();
        for (int fi = 0; fi < fCount; fi++)
        {
            double df = -_freqSlack + fi * fStep;
            for (double dt = -_startSlack * N; dt <= _startSlack * N; dt += tSteps)
            {
                double s = Score(syncs, StartSample + (long)dt, FreqHz + df);
                if (s > best) { best = s; bestDt = dt; bestDf = df; }
            }
        }
        // a finer look around the best, a quarter of the steps either side
        double dt0 = bestDt, df0 = bestDf;
        for (double dt = dt0 - tSteps; dt <= dt0 + tSteps; dt += Math.Max(1, tSteps / 4))
            for (double df = df0 - fStep; df <= df0 + fStep + 1e-9; df += Math.Max(0.25, fStep / 4))
            {
                double s = Score(syncs, StartSample + (long)dt, FreqHz + df);
                if (s > best) { best = s; bestDt = dt; bestDf = df; }
            }
        if (best < 0.5) { Now = State.Failed; return; }
        StartSample += (long)bestDt;
        FreqHz += bestDf;
        Confirmed = 3;
        _spanChecked = Late ? 2 : 0;
        LastHeard = SymbolAt(syncs[^1].Pos + 1);
        Now = State.Receiving;
    }

    /// <summary>Share of the energy that sits on the expected tones of the given symbols.</summary>
    private double Score(IEnumerable<(int Pos, int Tone)> symbols, long start, double f0)
    {
        double on = 0, all = 0;
        foreach (var (pos, tone) in symbols)
        {
            long at = start + (long)pos * N;
            for (int q = 0; q < 4; q++)
            {
                double e = Energy(at, f0 + q * Speed.ToneSpacing);
                all += e;
                if (q == tone) on += e;
            }
        }
        return all > 0 ? on / all : 0;
    }

    /// <summary>Goertzel power of one symbol at <paramref name="hz"/>.</summary>
    private double Energy(long at, double hz)
    {
        var a = _audio!;
        double w = 2 * Math.PI * hz / 48000, coeff = 2 * Math.Cos(w), s1 = 0, s2 = 0;
        for (int i = 0; i < N; i++)
        {
            double s0 = a[at + i] + coeff * s1 - s2;
            s2 = s1;
            s1 = s0;
        }
        return s1 * s1 + s2 * s2 - coeff * s1 * s2;
    }

    // ---- following the signal -------------------------------------------------------------------------------

    private void CheckSync(int span)
    {
        int[] c = Speed.Costas;
        var group = Enumerable.Range(0, c.Length).Select(k => (span * BleepsCode.Span + k, c[k])).ToList();
        if (Track(group) >= 0.45) { Confirmed++; _misses = 0; }
        else if (++_misses >= 2) { Finish(); return; }
        _spanChecked = span;
    }

    private void CheckEnd(int span)
    {
        int[] c = Speed.Costas;
        var group = Enumerable.Range(0, c.Length).Select(k => (span * BleepsCode.Span + k, c[c.Length - 1 - k])).ToList();
        EndSeen = Track(group) >= 0.45;
        if (EndSeen) LastHeard = SymbolAt(span * BleepsCode.Span + c.Length);
        _spanChecked = span;
        Finish();
    }

    /// <summary>Scores a sync group, moving the clock (±⅛ symbol) and the tone (±2 Hz) to where it fits best.</summary>
    private double Track(List<(int Pos, int Tone)> group)
    {
        double best = -1, bestDt = 0, bestDf = 0;
        for (int dt = -N / 8; dt <= N / 8; dt += Math.Max(1, N / 64))
            for (double df = -2; df <= 2; df += 1)
            {
                double s = Score(group, StartSample + (long)Math.Round(_timeAdj) + dt, FreqHz + df);
                if (s > best) { best = s; bestDt = dt; bestDf = df; }
            }
        if (best >= 0.45)
        {
            _timeAdj += bestDt;
            FreqHz += bestDf / 2;
        }
        return best;
    }

    private void ReadSymbol(int pos)
    {
        long at = SymbolAt(pos);
        double max = -1, sum = 0;
        int tone = 0;
        for (int q = 0; q < 4; q++)
        {
            double e = Energy(at, FreqHz + q * Speed.ToneSpacing);
            sum += e;
            if (e > max) { max = e; tone = q; }
        }
        _sigSum += max;
        _noiseSum += (sum - max) / 3;
        // per-symbol energy against the noise in one tone's bandwidth, taken to 2500 Hz
        double noise = Math.Max(_noiseSum, 1e-12), sig = Math.Max(_sigSum - _noiseSum, 1e-12);
        SnrDb = 10 * Math.Log10(sig / noise) - 10 * Math.Log10(2500 / Speed.ToneSpacing);
        LastHeard = at + N;
        DataSymbols++;
        _dibits.Add(BleepsCode.DibitOf[tone]);
        if (_dibits.Count == 8)
        {
            int w1 = 0, w2 = 0;
            for (int k = 0; k < 4; k++) { w1 = w1 << 2 | _dibits[k]; w2 = w2 << 2 | _dibits[k + 4]; }
            _dibits.Clear();
            int hi = BleepsCode.Unhamming(w1), lo = BleepsCode.Unhamming(w2);
            _bytes.Add((byte)((hi < 0 ? 0xF : hi) << 4 | (lo < 0 ? 0xF : lo)));
            if (!Late && _bytes.Count > 0 && (_bytes[0] < 3 || _bytes[0] > 10)) { Now = State.Failed; return; }
            if (!Late && _total < 0 && _bytes.Count >= _bytes[0] + 3) _total = _bytes[0] + 3 + (_bytes[_bytes[0] + 1] << 8 | _bytes[_bytes[0] + 2]) + 2;
        }
    }

    private bool CrcOk()
    {
        int n = _total - 2;
        return BleepsCode.Crc16(_bytes, n) == (_bytes[n] << 8 | _bytes[n + 1]);
    }

    /// <summary>What has been read so far; null until the sender's call is in (or, late, until any text is).</summary>
    public BleepsCode.Decoded? Snapshot()
    {
        if (Late)
            return _bytes.Count == 0 ? null : new BleepsCode.Decoded(null, Encoding.UTF8.GetString(_bytes.ToArray()), false);
        if (_bytes.Count == 0 || _bytes[0] == 0 || _bytes.Count < _bytes[0] + 1) return null;
        int callLen = _bytes[0];
        string call = Encoding.ASCII.GetString(_bytes.ToArray(), 1, callLen);
        string text = "";
        if (_total >= 0)
        {
            int from = callLen + 3, count = Math.Min(_bytes.Count, _total - 2) - from;
            if (count > 0) text = Encoding.UTF8.GetString(_bytes.ToArray(), from, count);
        }
        return new BleepsCode.Decoded(call, text, _total >= 0 && _bytes.Count >= _total && CrcOk());
    }
}
