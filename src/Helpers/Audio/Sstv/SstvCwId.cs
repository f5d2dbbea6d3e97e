/*
 * Builds Morse identification audio and recovers text and a callsign from received audio. Encode
 * turns the text into on/off segments measured in dits, then renders them as a sine with shaped
 * edges whose phase carries over between elements. Read locates the strongest tone with a Goertzel
 * scan of a 4x averaged copy and tests it against the median scan power. It then feeds the
 * full-rate audio through a CwDecoder twice, keeping only the second pass, and hands the text to
 * CallIn. ToneEnded compares the tone's power in the last window with its earlier peak.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace ShackAssistant.Helpers.Audio.Sstv;

/// <summary>Morse identification for SSTV transmissions: synthesizes keyed tones (5 ms raised cosine, no clicks)
/// and reads a callsign from received Morse audio.</summary>
public static class SstvCwId
{
    public const double ListenSeconds = 8;

    /// <param name="gapMs">Silence before the first character.</param>
    public static short[] Encode(string text, double hz, int wpm, int sampleRate = 48000,
        double amplitude = 0.8, double gapMs = 400)
    {
        // Dit length in seconds by the 1.2/wpm rule, with wpm clamped to 5..60: 20 wpm gives 60
        // ms, and 100 wpm is treated as 60, giving 20 ms.
        double dit = 1.2 / Math.Clamp(wpm, 5, 60);

        var parts = new List<(bool On, double Sec)> { (false, gapMs / 1000) };
        // first suppresses the 3-dit letter gap before the first character and right after a
        // space, so the gap between words is the space's 6 dits alone.
        bool first = true;
        foreach (char c in (text ?? "").ToUpperInvariant())
        {
            if (c == ' ') { parts.Add((false, 6 * dit)); first = true; continue; }
            // Characters without a Morse entry are skipped and leave first unchanged, so they add
            // no gap.
            if (!CwKeyer.Morse.TryGetValue(c, out var code)) continue;
            if (!first) parts.Add((false, 3 * dit));
            first = false;
            for (int i = 0; i < code.Length; i++)
            {
                // One dit of silence separates the elements inside a character.
                if (i > 0) parts.Add((false, dit));
                parts.Add((true, code[i] == '-' ? 3 * dit : dit));
            }
        }
        // 100 ms of trailing silence so the last element's falling edge is not cut.
        parts.Add((false, 0.1));

        // The buffer is the summed duration plus one sample. Each part's end is rounded from the
        // running total t, so per-part rounding never accumulates, and Math.Min keeps the last end
        // inside the buffer.
        int count = (int)Math.Ceiling(parts.Sum(p => p.Sec) * sampleRate) + 1;
        var samples = new short[count];
        // Edge ramp of 5 ms in samples, at least 1: 240 samples at 48000 Hz.
        int n = 0, edge = Math.Max(1, sampleRate * 5 / 1000);
        double phase = 0, dp = 2 * Math.PI * hz / sampleRate;
        double amp = amplitude * 32767;
        double t = 0;
        foreach (var (on, sec) in parts)
        {
            t += sec;
            int end = Math.Min(count, (int)Math.Round(t * sampleRate));
            int start = n;
            int total = end - start;
            for (; n < end; n++)
            {
                if (!on) { samples[n] = 0; continue; }
                int i = n - start;
                // Raised-cosine rise over the first edge samples and fall over the last edge
                // samples. In an element shorter than two edges, the rise wins where the ramps
                // overlap.
                double env = i < edge ? 0.5 - 0.5 * Math.Cos(Math.PI * i / edge)
                    : (total - i) <= edge ? 0.5 - 0.5 * Math.Cos(Math.PI * (total - i) / edge) : 1.0;
                samples[n] = (short)Math.Round(Math.Sin(phase) * amp * env);
                // Phase only advances while keyed, so each element resumes where the previous one
                // stopped.
                phase += dp;
                if (phase > 2 * Math.PI) phase -= 2 * Math.PI;
            }
        }
        // n stops at the last rounded end, which is usually short of count, so the unwritten tail
        // is trimmed.
        return n == samples.Length ? samples : samples[..n];
    }

    /// <summary>Finds the dominant tone (Goertzel, 400-2500 Hz, 10 Hz step) and decodes the Morse on it.
    /// Returns an empty text, no call and 0 Hz when the audio is too short or no tone stands out.</summary>
    public static (string Text, string? Call, double Hz) Read(float[] audio, int sampleRate)
    {
        // Less than half a second of audio returns the empty result.
        if (audio.Length < sampleRate / 2) return ("", null, 0);

        // decimate by 4 before the tone scan
        int factor = 4;
        // Averaging groups of 4 samples low-passes the audio and quarters the scan cost. Leftover
        // samples that do not fill a group are ignored, and at 48000 Hz the scan runs at 12000 Hz.
        int n = audio.Length / factor;
        var small = new float[n];
        for (int i = 0; i < n; i++)
        {
            float s = 0;
            for (int j = 0; j < factor; j++) s += audio[i * factor + j];
            small[i] = s / factor;
        }
        int sr = sampleRate / factor;

        var scan = new List<(double Hz, double Power)>();
        // 211 candidate frequencies, from 400 to 2500 Hz inclusive.
        for (double hz = 400; hz <= 2500; hz += 10)
        {
            double w = 2 * Math.PI * hz / sr, c = 2 * Math.Cos(w);
            double prev = 0, prev2 = 0;
            for (int i = 0; i < n; i++)
            {
                double s = small[i] + c * prev - prev2;
                prev2 = prev;
                prev = s;
            }
            // Squared Goertzel magnitude taken from the last two filter states.
            scan.Add((hz, prev * prev + prev2 * prev2 - c * prev * prev2));
        }

        var best = scan.MaxBy(p => p.Power);
        // The median scan power (element 105 of 211) serves as the noise floor, and the peak must
        // be at least 12 times it.
        double noise = scan.Select(p => p.Power).OrderBy(p => p).ElementAt(scan.Count / 2);
        if (best.Power < 12 * noise) return ("", null, 0);  // no tone stands out above the noise

        var decoder = new CwDecoder { ToneHz = best.Hz, BandwidthHz = 120, ThresholdDb = 8f };
        var sb = new StringBuilder();
        // The handler appends only while reading is set. The first pass runs the audio through the
        // decoder with its output discarded, so only the second pass's text is kept.
        bool reading = false;
        decoder.TextDecoded += t => { if (reading) sb.Append(t); };

        for (int pass = 0; pass < 2; pass++)
        {
            reading = pass == 1;
            // Full-rate audio in 4800-sample chunks, each copied to its own array.
            for (int i = 0; i < audio.Length; i += 4800)
                decoder.Process(audio.AsSpan(i, Math.Min(4800, audio.Length - i)).ToArray(), sampleRate);
            // One second of silence and a Break close each pass.
            decoder.Process(new float[sampleRate], sampleRate);
            decoder.Break();
        }

        // Runs of whitespace collapse to one space before the call search.
        var text = Regex.Replace(sb.ToString(), @"\s+", " ").Trim();
        return (text, CallIn(text), best.Hz);
    }

    /// <summary>Whether the tone at hz has faded in the last 0.8 s compared with its earlier peak.</summary>
    public static bool ToneEnded(float[] audio, int sampleRate, double hz)
    {
        // 0.8 s window: 38400 samples at 48000 Hz.
        int win = (int)(0.8 * sampleRate);

        // Goertzel power at hz over one window
        double Power(int from)
        {
            double coeff = 2 * Math.Cos(2 * Math.PI * hz / sampleRate);
            double prev = 0, prev2 = 0;
            for (int i = from; i < from + win; i++)
            {
                double s = audio[i] + coeff * prev - prev2;
                prev2 = prev;
                prev = s;
            }
            return prev * prev + prev2 * prev2 - coeff * prev * prev2;
        }

        // Needs at least three windows (2.4 s) and a positive frequency, otherwise false.
        if (hz <= 0 || audio.Length < 3 * win) return false;
        double peak = 0;
        // Half-overlapping windows, all ending before the final window starts. With exactly 3
        // windows of audio these are starts 0, win/2 and win.
        for (int i = 0; i + win <= audio.Length - win; i += win / 2) peak = Math.Max(peak, Power(i));
        // Ended means the last window is below 10% of that peak. A silent recording (peak 0) gives
        // false.
        return peak > 0 && Power(audio.Length - win) < 0.1 * peak;
    }

    public static string? CallIn(string text)
    {
        // Splits a DE run directly into a callsign: "DEK1ABC" becomes "DE K1ABC", so the word
        // boundary in the next pattern can match.
        text = Regex.Replace(text.ToUpperInvariant(), @"\bDE(?=[A-Z0-9/]*[0-9])", "DE ");
        // Optional prefix of up to 4 characters plus a slash, up to 3 characters, a digit, up to 3
        // characters, a final letter, then an optional slash suffix. In "CQ DE K1ABC K" the first
        // match is K1ABC, and two-character hits such as "1A" are rejected.
        foreach (Match m in Regex.Matches(text, @"\b(?:[A-Z0-9]{1,4}/)?[A-Z0-9]{0,3}[0-9][A-Z0-9]{0,3}[A-Z](?:/[A-Z0-9]{1,4})?\b"))
            if (m.Value.Length >= 3 && m.Value.Any(char.IsLetter)) return m.Value;
        return null;
    }
}
