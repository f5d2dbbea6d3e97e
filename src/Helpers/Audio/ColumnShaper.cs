namespace ShackAssistant.Helpers.Audio;

/// <summary>
/// Turns one row of bins into the thing that gets drawn.
///
/// The row is split into chunks of about 250 Hz, the median of each chunk is tracked slowly
/// across rows, and the profile interpolated between the chunk centres is subtracted, so a
/// signal still shows against a noise floor that is not flat.
/// </summary>
public sealed class ColumnShaper
{
    /// <summary>The next row carries this much of the previous one.</summary>
    public float Carry = 0.5f;

    /// <summary>How fast the tracked chunk medians follow the newest row.</summary>
    public float TrackRate = 0.03f;

    private float[] _track = Array.Empty<float>();
    private float[] _prev = Array.Empty<float>();
    private float[] _chunk = new float[64];
    private float[] _prof = new float[32];
    private int[] _at = new int[32];

    public void Reset()
    {
        _track = Array.Empty<float>();
        _prev = Array.Empty<float>();
    }

    public void Shape(float[] db, int lastBin, double hzPerBin)
    {
        var n = Math.Min(db.Length, lastBin + 1);
        if (n < 32) return;

        // About 250 Hz per chunk, never fewer than 8 bins; bin widths under 0.5 Hz are treated as
        // 0.5, so at most 500 bins.
        var chunk = Math.Max(8, (int)(250.0 / Math.Max(0.5, hzPerBin)));
        // Ceiling division: with n = 100 and chunk = 30 there are 4 chunks, the last holding 10
        // bins.
        var k = (n + chunk - 1) / chunk;
        if (_chunk.Length < chunk) _chunk = new float[chunk];
        if (_prof.Length < k) { _prof = new float[k]; _at = new int[k]; }
        // A change in chunk count discards the tracked medians and seeds them from this row rather
        // than blending unrelated chunks.
        var fresh = _track.Length != k;
        if (fresh) _track = new float[k];

        var c = 0;
        for (var i = 0; i < n; i += chunk)
        {
            var len = Math.Min(chunk, n - i);
            // Sorted in a scratch copy so db keeps bin order; the median is the upper middle for
            // even lengths.
            Array.Copy(db, i, _chunk, 0, len);
            Array.Sort(_chunk, 0, len);
            var m = _chunk[len / 2];
            _track[c] = fresh ? m : _track[c] + (m - _track[c]) * TrackRate;
            _prof[c] = _track[c];
            // Each chunk's profile value sits at its middle bin, which interpolation below uses as
            // the knot.
            _at[c] = i + len / 2;
            c++;
        }

        // The profile is continuous across the chunk boundaries.
        var j = 1;
        for (var i = 0; i < n; i++)
        {
            float p;
            if (k == 1 || i <= _at[0])
                p = _prof[0];
            else if (i >= _at[k - 1])
                p = _prof[k - 1];
            else
            {
                while (j < k - 1 && _at[j] < i) j++;
                var lo = _at[j - 1];
                var hi = _at[j];
                p = _prof[j - 1] + (_prof[j] - _prof[j - 1]) * (hi == lo ? 0 : (i - lo) / (float)(hi - lo));
            }
            db[i] -= p;
        }

        if (Carry > 0f)
        {
            // A new or resized row seeds the history from itself, so the first carried row equals
            // the current one.
            if (_prev.Length != n)
            {
                _prev = new float[n];
                Array.Copy(db, _prev, n);
            }
            var a2 = Carry;
            var b = 1f - Carry;
            for (var i = 0; i < n; i++)
                _prev[i] = db[i] = b * db[i] + a2 * _prev[i];
        }
    }
}
