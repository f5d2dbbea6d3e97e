namespace ShackAssistant.Helpers.Audio;

/// <summary>
/// Reins in the occasional burst so keying stays copyable while the noise and the weak
/// carriers around it stay audible. The level is followed on a look-ahead peak envelope,
/// so the gain is already down when a peak arrives.
/// </summary>
public static class Compressor
{
    public const double AttackMs = 5;
    public const double ReleaseMs = 150;
    public const double KneeDb = 6;
    private const double FloorDb = -120.0;

    public static double Apply(float[] samples, int sampleRate, double thresholdDb, double ratio)
    {
        if (ratio <= 1.0 || samples.Length == 0 || sampleRate <= 0) return 0;
        var attack = Coefficient(AttackMs, sampleRate);
        var release = Coefficient(ReleaseMs, sampleRate);
        var look = Math.Max(1, (int)Math.Round(sampleRate * AttackMs / 1000.0));
        // The envelope at each sample is the peak of the next look samples, so the attack starts
        // before the peak reaches it.
        var env = PeakAhead(samples, look);
        var level = FloorDb;
        var peak = 0.0;
        for (var i = 0; i < samples.Length; i++)
        {
            var mag = (double)env[i];
            // Silence maps to the floor instead of negative infinity, which would poison the
            // smoothed level.
            var lin = mag <= 0 ? FloorDb : 20.0 * Math.Log10(mag);
            // The fast coefficient applies while the level rises, the slow one while it falls.
            level += (lin - level) * (lin > level ? attack : release);
            var r = Reduction(level, thresholdDb, ratio);
            if (r > peak) peak = r;
            if (r > 0) samples[i] = (float)(samples[i] * Math.Pow(10, -r / 20.0));
        }
        // Returns the largest reduction in dB over the buffer; zero when nothing was compressed or
        // the call was skipped.
        return peak;
    }

    /// <summary>
    /// The gain the compressor takes off at a given level: compression by the ratio past the
    /// soft knee, none below it. Pure, so the curve reads separately from the smoothing that applies it.
    /// </summary>
    public static double Reduction(double levelDb, double thresholdDb, double ratio)
    {
        if (ratio <= 1.0) return 0;
        var over = levelDb - thresholdDb;
        var slope = 1.0 - 1.0 / ratio;
        // Within 3 dB either side of the threshold the gain follows a quadratic that meets the
        // straight line at the knee's top: at over = 3, ratio 4, both give 2.25 dB.
        if (over <= -KneeDb / 2) return 0;
        if (over >= KneeDb / 2) return over * slope;
        var x = over + KneeDb / 2;
        return slope * x * x / (2 * KneeDb);
    }

    /// <summary>The larger of each sample and the ones after it within <paramref name="look"/>,
    /// in one pass: a monotonic deque walked from the end, with expired entries dropped from
    /// the front on read rather than rescanned.</summary>
    internal static float[] PeakAhead(float[] samples, int look)
    {
        var n = samples.Length;
        var env = new float[n];
        var dq = new int[n];
        var head = 0;
        var count = 0;
        for (var i = n - 1; i >= 0; i--)
        {
            var mag = Math.Abs(samples[i]);
            while (count > head && Math.Abs(samples[dq[count - 1]]) <= mag) count--;
            dq[count++] = i;
            while (dq[head] >= i + look) head++;
            env[i] = Math.Abs(samples[dq[head]]);
        }
        return env;
    }

    private static double Coefficient(double ms, int sampleRate)
        => 1.0 - Math.Exp(-1.0 / (Math.Max(0.01, ms) / 1000.0 * sampleRate));
}
