namespace ShackAssistant.Helpers.Audio;

/// <summary>Frequency-shift demodulator for MARK/SPACE pairs.</summary>
public sealed class RttyDemodulator
{
    public double MarkHz { get; set; } = 2125;
    public double ShiftHz { get; set; } = 170;
    public double Baud { get; set; } = 45.45;
    public int Bits { get; set; } = 5;
    public double StopBits { get; set; } = 1.5;

    /// <summary>Swaps the MARK and SPACE tones.</summary>
    public bool Reverse { get; set; }

    public float SquelchDb { get; set; }

    /// <summary>Raised with each character code whose frame closes on a MARK stop bit.</summary>
    public event Action<byte>? CodeReceived;

    private int _rate = -1;
    private double _markUsed = -1, _spaceUsed = -1, _baudUsed = -1;
    private int _n, _hop;
    private double _markCoeff, _spaceCoeff;
    private float[] _ring = Array.Empty<float>();
    private float[] _win = Array.Empty<float>();
    private float[] _shape = Array.Empty<float>();
    private double _shapeGain = 1;
    private int _ringAt, _since;

    private long _hopIndex;
    /// <summary>Hops per bit.</summary>
    private double _hopsPerBit;
    private double _prevD;
    private bool _havePrev, _framing;
    private double _edge;
    private int _bitIndex, _acc;
    private double _idleUntil;
    public double MarkDb { get; private set; }
    public double SpaceDb { get; private set; }
    /// <summary>Signal above noise, for display.</summary>
    public double SnrDb
    {
        // Zero until a non-silent level has been seen, so the display and squelch do not act on
        // uninitialised trackers.
        get => _primed ? _signalDb - _noiseDb : 0;
    }

    /// <summary>True once the level trackers have seen something above silence.</summary>
    public bool HasLevel => _primed;

    /// <summary>Levels below this are treated as silence and do not prime the trackers.</summary>
    private const double SilenceDb = -150;
    private double _noiseDb, _signalDb;
    private bool _primed;

    /// <summary>Counts frames whose stop bit reads SPACE.</summary>
    public int FrameErrors { get; private set; }

    public void Reset()
    {
        _framing = _havePrev = false;
        _bitIndex = _acc = 0;
        _hopIndex = 0;
        _idleUntil = 0;
        _primed = false;
        FrameErrors = 0;
        _ringAt = _since = 0;
        Array.Clear(_ring);
    }

    public void Process(float[] samples, int rate)
    {
        if (samples.Length == 0) return;
        EnsureFilter(rate);

        foreach (float s in samples)
        {
            _ring[_ringAt] = s;
            if (++_ringAt == _n) _ringAt = 0;
            // Goertzel runs once per hop rather than per sample; the window still covers the last
            // n samples.
            if (++_since < _hop) continue;
            _since = 0;

            // Unwind the ring so Goertzel sees the window in time order.
            Array.Copy(_ring, _ringAt, _win, 0, _n - _ringAt);
            Array.Copy(_ring, 0, _win, _n - _ringAt, _ringAt);

            MarkDb = 10 * Math.Log10(Goertzel(_markCoeff));
            SpaceDb = 10 * Math.Log10(Goertzel(_spaceCoeff));
            TrackNoise();

            // Positive means MARK; Reverse swaps the tones.
            Step(Reverse ? SpaceDb - MarkDb : MarkDb - SpaceDb);
            _hopIndex++;
        }
    }

    private void TrackNoise()
    {
        // The weaker tone stands for the noise floor, the stronger for the signal.
        double noise = Math.Min(MarkDb, SpaceDb), signal = Math.Max(MarkDb, SpaceDb);
        if (!_primed)
        {
            // Silence stays unprimed, so the first real signal seeds both trackers instead of
            // dragging them up from a meaningless value.
            if (noise < SilenceDb) return;
            _noiseDb = noise;
            _signalDb = signal;
            _primed = true;
            return;
        }
        // Smoothed with a 300 ms time constant.
        double windowMs = 1000.0 * _hop / _rate;
        double k = 1 - Math.Exp(-windowMs / 300.0);
        _noiseDb += (noise - _noiseDb) * k;
        _signalDb += (signal - _signalDb) * k;
    }

    /// <summary>One hop of the tone-difference signal.</summary>
    private void Step(double d)
    {
        if (!_havePrev)
        {
            _prevD = d;
            _havePrev = true;
            return;
        }

        if (_framing)
        {
            // Each bit is sampled at its middle, half a bit past its start, measured in hops from
            // the interpolated edge.
            if (_hopIndex >= _edge + (_bitIndex + 0.5) * _hopsPerBit)
                SampleBit(d > 0);
        }
        // A MARK-to-SPACE crossing opens a frame; the edge is interpolated between the two hops.
        else if (_hopIndex >= _idleUntil && _prevD >= 0 && d < 0)
        {
            // Linear interpolation of the zero crossing: with prevD 6 and d -2 the edge sits 0.75
            // of a hop after the previous hop.
            _edge = _hopIndex - 1 + _prevD / (_prevD - d);
            _framing = true;
            _bitIndex = 0;
            _acc = 0;
        }
        _prevD = d;
    }

    private void SampleBit(bool mark)
    {
        // A start bit that reads MARK at its middle was a glitch, so framing is dropped without
        // counting an error.
        if (_bitIndex == 0)
        {
            if (mark) { _framing = false; return; }
            _bitIndex++;
        }
        else if (_bitIndex <= Bits)
        {
            // LSB first.
            if (mark) _acc |= 1 << (_bitIndex - 1);
            _bitIndex++;
        }
        else
        {
            _framing = false;
            // No new start bit before the whole character has passed.
            _idleUntil = _edge + (1 + Bits + 1.0) * _hopsPerBit;
            if (!mark) { FrameErrors++; return; }

            // Squelch: drop characters while the signal is too weak.
            if (SquelchDb > 0 && _primed && SnrDb < SquelchDb) return;
            CodeReceived?.Invoke((byte)_acc);
        }
    }

    private void EnsureFilter(int rate)
    {
        double spaceHz = MarkHz + ShiftHz;
        // Rebuilt only when rate, tones or baud change; changing only Bits, StopBits or Reverse
        // keeps the filter and its state.
        if (rate == _rate && MarkHz == _markUsed && spaceHz == _spaceUsed && Baud == _baudUsed
            && _ring.Length > 0) return;
        _rate = rate;
        _markUsed = MarkHz; _spaceUsed = spaceHz; _baudUsed = Baud;

        // One bit wide, sixteen hops per bit.
        double spb = rate / Math.Max(1, Baud);
        // The window stays between 16 and 8192 samples, so very low baud rates get a window
        // shorter than one bit.
        _n = Math.Clamp((int)Math.Round(spb), 16, 8192);
        _hop = Math.Max(1, (int)Math.Round(spb / 16));
        _hopsPerBit = spb / _hop;
        _markCoeff = 2 * Math.Cos(2 * Math.PI * MarkHz / rate);
        _spaceCoeff = 2 * Math.Cos(2 * Math.PI * spaceHz / rate);

        if (_ring.Length != _n)
        {
            _ring = new float[_n];
            _win = new float[_n];
            // Hann taper.
            _shape = new float[_n];
            double gain = 0;
            for (int i = 0; i < _n; i++)
            {
                _shape[i] = (float)(0.5 - 0.5 * Math.Cos(2 * Math.PI * i / (_n - 1)));
                gain += _shape[i];
            }
            // Mean of the taper, used to normalise power so a full-scale tone reads about the same
            // whatever the window length.
            _shapeGain = Math.Max(1e-6, gain / _n);
        }
        // Any rebuild drops an open frame and the previous difference sample, so a character
        // straddling a change is lost.
        _ringAt = _since = 0;
        _havePrev = _framing = false;
    }

    private double Goertzel(double coeff)
    {
        double s1 = 0, s2 = 0;
        for (int i = 0; i < _n; i++)
        {
            double s0 = _win[i] * _shape[i] + coeff * s1 - s2;
            s2 = s1;
            s1 = s0;
        }
        // Clamped so the log never sees zero or a rounding-negative value.
        return Math.Max(s1 * s1 + s2 * s2 - coeff * s1 * s2, 1e-20) / ((double)_n * _n / 4 * _shapeGain * _shapeGain);
    }
}
