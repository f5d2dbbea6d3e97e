using System;
using System.Collections.Generic;
using System.Linq;

namespace ShackAssistant.Helpers.Audio.Sstv;

/// <summary>
/// On-air station ID: an FSK callsign burst sent after the SSTV picture.
/// Tones 1900 (bit 1) / 2100 (bit 0) Hz, 22 ms per bit, 6 bits per symbol LSB-first,
/// preceded by 300 ms of a 1500 Hz marker, 100 ms of 2100 Hz and one 1900 Hz start bit.
/// Symbols: start 42, each character minus 32, end 1, then the XOR of the characters.
/// </summary>
public static class SstvFskId
{
    /// <summary>
    /// A 22 ms bit times six bits makes each symbol 132 ms. Seconds and the decoder's millisecond
    /// windows both depend on this value.
    /// </summary>
    public const double BitMs = 22.0;  // ~45 Bd

    /// <summary>Symbol list: 42, the characters minus 32, end 1, XOR of the characters.</summary>
    public static List<int> Symbols(string call)
    {
        var s = new List<int> { 42 };
        int x = 0;
        string c = (call ?? "").Trim().ToUpperInvariant();
        foreach (char ch in c)
        {
            // Characters outside 32..95 are dropped, so every kept value fits in six bits (0..63).
            // An empty or all-invalid call still gives 42, 1, 0.
            if (ch >= 32 && ch <= 95)
            {
                int v = ch - 32;
                s.Add(v);
                x ^= v;
            }
        }
        // The decoder treats a 1 in the second-to-last symbol as the end, and reads the last
        // symbol as the checksum.
        s.Add(1);
        s.Add(x);
        return s;
    }

    public static short[] Encode(string call, int sampleRate = 48000,
        double amplitude = 0.8)
        => Encode(Symbols(call), sampleRate, amplitude, 0);

    /// <summary>
    /// Waveform with an exact sample count per segment, a phase-carried oscillator and a
    /// 10 ms fade-out at the end. offsetHz shifts the whole burst.
    /// </summary>
    public static short[] Encode(IReadOnlyList<int> symbols, int sampleRate = 48000,
        double amplitude = 0.8, double offsetHz = 0)
    {
        // (freq,ms) segments: 300 ms marker at 1500, 100 ms at 2100, one 1900 start bit;
        // then six bits LSB-first at 1900/2100 per symbol.
        var seg = new List<(double F, double Ms)>
        {
            (1500 + offsetHz, 300), (2100 + offsetHz, 100), (1900 + offsetHz, BitMs)  // start state
        };
        foreach (int c in symbols)
            for (int i = 0; i < 6; i++)
                seg.Add((((c >> i & 1) == 1 ? 1900 : 2100) + offsetHz, BitMs));

        var o = new List<short>();
        double ph = 0, cum = 0; long drawn = 0;
        foreach (var (hz, ms) in seg)
        {
            cum += ms / 1000.0;
            // Each segment's sample goal comes from the running total, so rounding error never
            // builds up. At 44100 Hz a 22 ms bit is 970.2 samples, drawn as 970 or 971.
            long goalL = (long)Math.Round(cum * sampleRate);
            double step = 2 * Math.PI * hz / sampleRate;
            // The phase carries over between segments, so tone changes have no waveform jump.
            while (drawn < goalL) { o.Add((short)Math.Round(Math.Sin(ph) * amplitude * short.MaxValue)); ph += step; if (ph > 2 * Math.PI) ph -= 2 * Math.PI; drawn++; }
        }

        // 10 ms is 480 samples at 48 kHz. An output shorter than that fades over its whole length.
        int fade = Math.Min(o.Count, sampleRate / 100);   // 10 ms click guard
        for (int i = 0; i < fade; i++) o[o.Count - fade + i] = (short)(o[o.Count - fade + i] * (fade - i) / fade);
        return o.ToArray();
    }

    /// <summary>Burst duration in seconds (start 422 ms + 132 ms per symbol).</summary>
    public static double Seconds(string call) => (422 + 132.0 * Symbols(call).Count) / 1000.0;

    // ------------------------------------------------------------------ decode

    /// <summary>Per-millisecond instantaneous frequency of the 900-2900 Hz FSK band.
    /// Complex mix down by 1900 Hz, two 1 ms moving averages, then the phase step
    /// between consecutive baseband samples, averaged over each millisecond.</summary>
    public static double[] Track(float[] audio, int sampleRate)
    {
        // k is samples per millisecond, e.g. 48 at 48 kHz. Samples left over after the last whole
        // millisecond are ignored.
        int k = Math.Max(1, sampleRate / 1000);
        int n = audio.Length / k;
        var f = new double[n];
        const double W = 2 * Math.PI * 1900;
        double oscIq = 0;
        var qI = new Queue<double>(); var qQ = new Queue<double>();
        double sI = 0, sQ = 0;                 // first 1 ms boxcar
        var lI = new Queue<double>(); var lQ = new Queue<double>();
        double pI = 0, pQ = 0;                 // second 1 ms boxcar
        // Starting from (1,0) gives the first phase step a non-zero reference. Readings settle
        // once both boxcars hold k samples.
        double prevI = 1, prevQ = 0;           // previous baseband sample
        double reAcc = 0; int kk = 0, m = 0;
        for (int i = 0; i < n * k; i++)
        {
            double s = audio[i];
            double it = s * Math.Cos(oscIq), qt = -s * Math.Sin(oscIq);  // mix down by 1900 Hz
            oscIq += W / sampleRate; if (oscIq > 2 * Math.PI) oscIq -= 2 * Math.PI;
            qI.Enqueue(it); qQ.Enqueue(qt); sI += it; sQ += qt;
            if (qI.Count > k) { sI -= qI.Dequeue(); sQ -= qQ.Dequeue(); }
            double cI = sI / k, cQ = sQ / k;
            lI.Enqueue(cI); lQ.Enqueue(cQ); pI += cI; pQ += cQ;
            if (lI.Count > k) { pI -= lI.Dequeue(); pQ -= lQ.Dequeue(); }
            double zI = pI / k, zQ = pQ / k;
            // arg( z(t) * conj(z(t-1)) ) is the phase step per sample
            double aI = zI * prevI + zQ * prevQ, aQ = zQ * prevI - zI * prevQ;
            // atan2 spans ±π, so one step reads 1900 ± sampleRate/2 Hz before the clamp to
            // 900..2900.
            reAcc += 1900 + Math.Atan2(aQ, aI) * sampleRate / (2 * Math.PI);
            prevI = zI; prevQ = zQ;
            if (++kk == k) { f[m++] = Math.Clamp(reAcc / k, 900, 2900); reAcc = 0; kk = 0; }
        }
        return f;
    }

    private static double Avg(double[] f, double a, double b)
    {
        // Bounds are rounded to whole milliseconds and clipped to the track. An empty window gives
        // NaN so callers can reject it.
        int ia = Math.Max(0, (int)Math.Round(a)), ib = Math.Min(f.Length, (int)Math.Round(b));
        if (ib <= ia) return double.NaN;
        double s = 0; for (int i = ia; i < ib; i++) s += f[i];
        return s / (ib - ia);
    }

    /// <summary>Find and decode the ID in any audio buffer; null if absent/mangled.</summary>
    public static string Read(float[] audio, int sampleRate)
    {
        double[] f = Track(audio, sampleRate);
        // f holds one value per millisecond, so every offset below is in ms from a candidate
        // marker start at i.
        for (int i = 0; i + 430 < f.Length; i++)
        {
            // Only the middle of the 300 ms marker is averaged, skipping 40 ms at each edge. Its
            // error from 1500 Hz (allowed ±120) becomes the offset applied to every later tone.
            double mk = Avg(f, i + 40, i + 290);
            if (double.IsNaN(mk) || Math.Abs(mk - 1500) > 120) continue;
            double off = mk - 1500;
            // The 2100 Hz segment spans i+300..i+400 and is sampled 10 ms inside each end.
            if (Math.Abs(Avg(f, i + 310, i + 390) - off - 2100) > 70) continue;  // joint transition
            // 2100 -> 1900 step (start bit) inside i+392..410
            int t0 = -1;
            // The start bit should begin at i+400. The search allows 8 ms early to 10 ms late.
            // 2000 Hz is the midpoint between the two data tones.
            for (int j = i + 392; j <= i + 410 && j + 1 < f.Length; j++)
                if (f[j] - off < 2000 && f[j - 1] - off >= 2000) { t0 = j; break; }
            if (t0 < 0) continue;
            // Data begins one bit after the start-bit edge.
            string got = Bits(f, t0 + BitMs, off);
            if (got != null) return got;
            // Together with the loop increment, this moves 6 ms past a candidate that failed to
            // decode.
            i += 5;
        }
        return null;
    }

    private static string Bits(double[] f, double at, double off)
    {
        var syms = new List<int>();
        // 14 symbols covers 42, up to 11 characters, the end and the checksum.
        while (syms.Count < 14 && at + 132 <= f.Length)   // mis-sync guard: 14 symbols max
        {
            int v = 0;
            for (int i = 0; i < 6; i++)
            {
                // Each bit is read over its central 12 ms, 5 ms clear of each edge.
                double m = Avg(f, at + i * BitMs + 5, at + (i + 1) * BitMs - 5) - off;
                if (double.IsNaN(m)) return null;
                if (m < 2000) v |= 1 << i;
            }
            at += BitMs * 6;
            syms.Add(v);
            if (syms.Count >= 3 && syms[^2] == 1)
            {
                // A valid burst needs the 42 start and at least one character before the end.
                if (syms[0] != 42 || syms.Count < 4) return null;
                var span = syms.GetRange(1, syms.Count - 3);
                int x = 0; foreach (int s in span) x ^= s;
                if (x != syms[^1]) return null;
                var txt = new string(span.Select(c => (char)(c + 32)).ToArray()).Trim();
                // Decodes that do not look like a callsign are rejected: it must have 3 or more
                // characters, with a digit and a letter.
                return txt.Length >= 3 && txt.Any(char.IsDigit) && txt.Any(char.IsLetter) ? txt : null;
            }
        }
        return null;
    }
}
