namespace ShackAssistant.Helpers.Audio;

// FFT-based spectrum for the waterfall and scope. Thread-safe ring buffer: the
// capture thread calls Add(), the UI thread reads via Frame(). Window/FFT scratch
// buffers are reused so repeated UI paints allocate nothing.
public sealed class SpectrumAnalyzer
{
    /// <summary>
    /// Holds at least four FFT windows or historySeconds of audio, whichever is larger. The default
    /// 4096 samples at 48 kHz keep 480000 samples.
    /// </summary>
    private readonly float[] _ring;
    private int _write;
    private long _total;
    private readonly object _lock = new();
    private readonly float[] _window;
    private readonly float[] _re;
    private readonly float[] _im;
    private readonly float[] _db;

    public int SampleRate { get; }
    public int FftSize { get; }       // measurement length (window applied to this many samples)
    public int TransformSize { get; } // FftSize times the zero-padding factor
    /// <summary>
    /// Zero padding only interpolates the bins. At 48 kHz with 4096 and pad 4 the bins are 2.93 Hz
    /// apart, but the resolution is still set by the 4096 samples measured.
    /// </summary>
    public double HzPerBin => SampleRate / (double)TransformSize;
    public int BinCount => TransformSize / 2;

    public SpectrumAnalyzer(int sampleRate, int fftSize = 4096, int padFactor = 4, int historySeconds = 10)
    {
        SampleRate = sampleRate;
        FftSize = fftSize;
        TransformSize = fftSize * System.Math.Max(1, padFactor);
        // A historySeconds or padFactor below 1 is treated as 1.
        _ring = new float[System.Math.Max(fftSize * 4, sampleRate * System.Math.Max(1, historySeconds))];
        _window = Fft.BlackmanHarrisWindow(fftSize);
        _re = new float[TransformSize];
        _im = new float[TransformSize];
        _db = new float[TransformSize / 2];
    }

    public void Add(float[] samples)
    {
        lock (_lock)
        {
            foreach (var s in samples)
            {
                _ring[_write] = s;
                _write = (_write + 1) % _ring.Length;
            }
            // A count that never wraps, needed by CopyEnding to tell overwritten samples apart
            // from ones not yet written.
            _total += samples.Length;
        }
    }

    /// <summary>
    /// Before this point Frame would also read zeros that were never written, since the ring starts
    /// zeroed.
    /// </summary>
    public bool HasFrame => _total >= FftSize;

    // Spectrum in dB of the latest measurement window.
    public float[] Frame()
    {
        lock (_lock)
        {
            // copy the latest measurement window out of the ring under the lock
            var start = _write - FftSize;
            if (start < 0) start += _ring.Length;
            // The mean is removed so a DC offset does not spill into the low bins through the
            // window.
            double mean = 0;
            for (var i = 0; i < FftSize; i++) mean += _ring[(start + i) % _ring.Length];
            var avg = (float)(mean / FftSize);
            for (var i = 0; i < FftSize; i++)
            {
                _re[i] = (_ring[(start + i) % _ring.Length] - avg) * _window[i];
                _im[i] = 0;
            }
            // The padding tail must be zeroed every time, because the previous transform left its
            // results there.
            System.Array.Clear(_re, FftSize, TransformSize - FftSize);
            System.Array.Clear(_im, FftSize, TransformSize - FftSize);
        }

        // Runs outside the lock so capture is not held up. The scratch arrays are shared, so only
        // one thread may call Frame at a time, and the array returned is reused by the next call.
        Fft.Forward(_re, _im);
        for (var k = 0; k < _db.Length; k++) _db[k] = Fft.MagnitudeDb(_re[k], _im[k], FftSize);
        return _db;
    }

    public float PeakDb(int samples = 2048)
    {
        // peak level of the latest samples in dB; total silence reads as -140 dB
        float peak = 0;
        lock (_lock)
        {
            var n = System.Math.Min(samples, _ring.Length);
            var start = _write - n; if (start < 0) start += _ring.Length;
            for (var i = 0; i < n; i++)
            {
                var a = System.Math.Abs(_ring[(start + i) % _ring.Length]);
                if (a > peak) peak = a;
            }
        }
        // The floor of 1e-7 gives -140 dB, so Log10 never sees zero.
        return (float)(20 * System.Math.Log10(System.Math.Max(peak, 1e-7)));
    }

    public int Available => (int)System.Math.Min(_total, _ring.Length);

    /// <summary>
    /// A count above the ring length would read wrapped samples more than once.
    /// </summary>
    public float[] Recent(int count)
    {
        var buffer = new float[count];
        lock (_lock)
        {
            var start = _write - count;
            if (start < 0) start += _ring.Length;
            for (var i = 0; i < count; i++) buffer[i] = _ring[(start + i) % _ring.Length];
        }
        return buffer;
    }

    public double BinToHz(int bin) => bin * HzPerBin;
    public int HzToBin(double hz) => (int)System.Math.Round(hz / HzPerBin);

    public long Total { get { lock (_lock) return _total; } }

    // copies the dest.Length samples that end at sample number endTotal;
    // false when they are not there yet or the ring has overwritten them
    internal bool CopyEnding(long endTotal, float[] dest)
    {
        lock (_lock)
        {
            var count = dest.Length;
            // Rejects windows that end in the future, have already been overwritten, or start
            // before the first sample.
            if (endTotal > _total || endTotal - count < _total - _ring.Length || endTotal - count < 0)
                return false;
            var back = _total - endTotal;
            // The double modulo keeps the index positive, because % in C# keeps the sign of a
            // negative left side.
            var i0 = (int)((((_write - back - count) % _ring.Length) + _ring.Length) % _ring.Length);
            for (var i = 0; i < count; i++) dest[i] = _ring[(i0 + i) % _ring.Length];
            return true;
        }
    }
}
