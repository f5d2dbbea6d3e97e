namespace ShackAssistant.Helpers.Audio;

/// <summary>Renders RTTY as float samples at a caller supplied rate.</summary>
public sealed class RttyEncoder
{
    public double MarkHz { get; set; } = 2125;
    public double ShiftHz { get; set; } = 170;
    public double Baud { get; set; } = 45.45;
    public int Bits { get; set; } = 5;
    public double StopBits { get; set; } = 1.5;
    public bool Reverse { get; set; }

    /// <summary>Full scale is a hot FSK signal and radios clip it.</summary>
    public double Drive { get; set; } = 0.8;
    public double LeadMs { get; set; } = 300;
    public double TailMs { get; set; } = 100;

    /// <summary>Raised cosine ramp at the start and end of the burst, in ms.</summary>
    public double RampMs { get; set; } = 5;

    /// <summary>Encodes <paramref name="text"/> with the character set for <see cref="Bits"/> and renders it.</summary>
    public float[] Render(string text, int rate) => Render(RttyCodec.Encode(text, Bits), rate);

    /// <summary>Renders pre-formed character codes.</summary>
    public float[] Render(IReadOnlyList<byte> codes, int rate)
    {
        double spb = rate / Math.Max(1, Baud);
        double markHz = Reverse ? MarkHz + ShiftHz : MarkHz;
        double spaceHz = Reverse ? MarkHz : MarkHz + ShiftHz;

        // The lead-in is MARK, so the receiver sees idle before the first start bit's
        // MARK-to-SPACE edge.
        var segs = new List<(bool Mark, double Samples)> { (true, LeadMs * rate / 1000.0) };
        foreach (byte code in codes)
        {
            segs.Add((false, spb));                                      // start
            for (int i = 0; i < Bits; i++)
                segs.Add((((code >> i) & 1) != 0, spb));
            // Stop length can be fractional; with 1.5 stop bits at 45.45 baud and 48 kHz that is
            // about 1584 samples.
            segs.Add((true, spb * StopBits));                            // stop
        }
        segs.Add((true, TailMs * rate / 1000.0));

        double total = 0;
        foreach (var (_, s) in segs) total += s;
        // Lengths are kept as doubles and rounded only at bit boundaries, so rounding error does
        // not build up over a long message.
        int n = (int)Math.Round(total);
        if (n <= 0) return Array.Empty<float>();

        var output = new float[n];
        double phase = 0, at = 0;
        // Phase carries over segment boundaries, so tone switches are continuous, without clicks.
        foreach (var (mark, samples) in segs)
        {
            double hz = mark ? markHz : spaceHz;
            double step = 2 * Math.PI * hz / rate;
            int from = (int)Math.Round(at);
            int to = Math.Min(n, (int)Math.Round(at + samples));
            for (int i = from; i < to; i++)
            {
                output[i] = (float)(Math.Sin(phase) * Drive);
                phase += step;
                if (phase > 2 * Math.PI) phase -= 2 * Math.PI;
            }
            at += samples;
        }
        ApplyRamps(output, rate);
        return output;
    }

    private void ApplyRamps(float[] x, int rate)
    {
        // The ramp is limited to half the buffer, so the rising and falling ramps never overlap.
        int r = Math.Min((int)(RampMs * rate / 1000.0), x.Length / 2);
        for (int i = 0; i < r; i++)
        {
            double g = 0.5 - 0.5 * Math.Cos(Math.PI * i / r);
            x[i] *= (float)g;
            x[x.Length - 1 - i] *= (float)g;
        }
    }
}
