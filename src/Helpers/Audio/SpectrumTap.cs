namespace ShackAssistant.Helpers.Audio;

// An FFT of a SpectrumAnalyzer's ring with its own window and scratch
// buffers, so it shares them with nobody else.
public sealed class SpectrumTap
{
    /// <summary>
    /// Only the ring is shared; the copy under the lock happens in CopyEnding.
    /// </summary>
    private readonly SpectrumAnalyzer _src;
    private readonly int _n, _size;
    private readonly float[] _raw, _window, _re, _im, _db;

    public double HzPerBin { get; }
    public int HzToBin(double hz) => (int)System.Math.Round(hz / HzPerBin);

    public SpectrumTap(SpectrumAnalyzer src, int fftSize, int padFactor)
    {
        _src = src;
        _n = fftSize;
        _size = fftSize * System.Math.Max(1, padFactor);
        _raw = new float[fftSize];
        _window = Fft.BlackmanHarrisWindow(fftSize);
        _re = new float[_size];
        _im = new float[_size];
        _db = new float[_size / 2];
        // At 48 kHz with fftSize 2048 and pad 2, the bins are 11.72 Hz apart.
        HzPerBin = (double)src.SampleRate / _size;
    }

    // the highest bin the caller will draw; 0 computes all
    public int LastBin { get; set; }

    // null when the ring no longer holds the samples or does not hold them yet
    public float[] FrameEndingAt(long endTotal)
    {
        if (!_src.CopyEnding(endTotal, _raw)) return null;
        double mean = 0;
        for (var i = 0; i < _n; i++) mean += _raw[i];
        var avg = (float)(mean / _n);
        for (var i = 0; i < _n; i++)
        {
            _re[i] = (_raw[i] - avg) * _window[i];
            _im[i] = 0;
        }
        System.Array.Clear(_re, _n, _size - _n);
        System.Array.Clear(_im, _n, _size - _n);
        Fft.Forward(_re, _im);
        // With LastBin 100, only bins 0 to 100 are converted. The rest of the returned array keeps
        // values from earlier frames.
        var bins = LastBin > 0 ? System.Math.Min(_db.Length, LastBin + 1) : _db.Length;
        for (var k = 0; k < bins; k++) _db[k] = Fft.MagnitudeDb(_re[k], _im[k], _n);
        // The same array is returned each time and overwritten by the next frame.
        return _db;
    }
}
