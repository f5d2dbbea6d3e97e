namespace ShackAssistant.Helpers.Audio;

/// <summary>In-place radix-2 complex FFT and the window and level helpers the spectrum code uses.</summary>
public static class Fft
{
    /// <summary>Forward transform of <paramref name="re"/> + j·<paramref name="im"/> in place; the length must be a power of two.</summary>
    public static void Forward(float[] re, float[] im)
    {
        int n = re.Length;
        if (n < 2) return;
        if ((n & (n - 1)) != 0) throw new ArgumentException("FFT length must be a power of two.", nameof(re));

        // bit-reversal permutation
        for (int i = 1, j = 0; i < n; i++)
        {
            int bit = n >> 1;
            for (; (j & bit) != 0; bit >>= 1) j ^= bit;
            j ^= bit;
            if (i < j)
            {
                (re[i], re[j]) = (re[j], re[i]);
                (im[i], im[j]) = (im[j], im[i]);
            }
        }

        for (int len = 2; len <= n; len <<= 1)
        {
            double ang = -2 * Math.PI / len;
            double wr = Math.Cos(ang), wi = Math.Sin(ang);
            int half = len / 2;
            for (int i = 0; i < n; i += len)
            {
                double cr = 1, ci = 0;
                for (int k = 0; k < half; k++)
                {
                    int a = i + k, b = a + half;
                    double tr = re[b] * cr - im[b] * ci, ti = re[b] * ci + im[b] * cr;
                    re[b] = (float)(re[a] - tr); im[b] = (float)(im[a] - ti);
                    re[a] = (float)(re[a] + tr); im[a] = (float)(im[a] + ti);
                    double nr = cr * wr - ci * wi;
                    ci = cr * wi + ci * wr;
                    cr = nr;
                }
            }
        }
    }

    /// <summary>Four-term Blackman-Harris window of <paramref name="n"/> points.</summary>
    public static float[] BlackmanHarrisWindow(int n)
    {
        var w = new float[n];
        for (int i = 0; i < n; i++)
        {
            double x = 2 * Math.PI * i / Math.Max(1, n - 1);
            w[i] = (float)(0.35875 - 0.48829 * Math.Cos(x) + 0.14128 * Math.Cos(2 * x) - 0.01168 * Math.Cos(3 * x));
        }
        return w;
    }

    /// <summary>Level of one bin in dB, scaled by the frame length <paramref name="n"/>; silence reads as −200 dB.</summary>
    public static float MagnitudeDb(float re, float im, int n)
    {
        double mag = 2 * Math.Sqrt((double)re * re + (double)im * im) / Math.Max(1, n);
        return (float)(20 * Math.Log10(mag + 1e-10));
    }
}
