namespace ShackAssistant.Helpers.Audio.Sstv;

public sealed partial class SstvDecoder
{
    /// <summary>
    /// Slant tracking: how far, in samples, the syncs heard around line <paramref name="line"/> sit from
    /// the straight clock they are measured against (the fit, or in a redraw the fit the picture was first
    /// drawn with), averaged over <see cref="Near"/> lines each side. Syncs more than 2 ms off are left out.
    /// </summary>
    double Track(int line)
    {
        var (a, b) = _trackRef ?? (_fitA, _fitB);
        double sum = 0;
        int n = 0;
        for (int k = line - Near; k <= line + Near; k++)
        {
            if (!_syncAt.TryGetValue(k, out double pos)) continue;
            double off = pos - (a + k * b);
            if (Math.Abs(off) >= Ms(2)) continue;
            sum += off;
            n++;
        }
        return n == 0 ? 0 : sum / n;
    }
}
