using System.Collections.Concurrent;

namespace ShackAssistant.Helpers.Audio.Bleeps;

/// <summary>
/// The air format: Gaussian-filtered, continuous-phase FSK at 48 kHz with a constant envelope
/// (so rigs with ALC survive). A symbol is f = f₀ + tone·spacing, the spacing and symbol length
/// coming from the chosen speed.
/// </summary>
public static class BleepsModem
{
    /// <summary>
    /// 2304 / 48 000 = 48 ms per symbol.
    /// </summary>
    public const int N = 2304;    // samples per symbol at 48 kHz
    public const double Bt = 1.0; // Gaussian BT product

    /// <summary>Gaussian frequency pulse, t in symbols, centred at 0.</summary>
    public static double Pulse(double t)
    {
        // The pulse is a one-symbol rectangle smoothed by a Gaussian. Copies shifted by whole
        // symbols sum to 1, so a held tone settles exactly on tone·spacing.
        double a = Math.PI * Math.Sqrt(2.0 / Math.Log(2)) * Bt;
        return 0.5 * (Erf(a * (t + 0.5)) - Erf(a * (t - 0.5)));
    }

    /// <summary>Abramowitz &amp; Stegun 7.1.26.</summary>
    public static double Erf(double x)
    {
        // The fit holds only for x ≥ 0, so erf(-x) = -erf(x) restores the sign. Erf(0) is 0.
        double s = Math.Sign(x);
        x = Math.Abs(x);
        double t = 1.0 / (1.0 + 0.3275911 * x);
        double y = 1.0 - (((((1.061405429 * t - 1.453152027) * t) + 1.421413741) * t - 0.284496736) * t + 0.254829592) * t * Math.Exp(-x * x);
        return s * y;
    }

    /// <summary>
    /// GetOrAdd may run the factory twice under contention. Both tables are identical, so either
    /// may be kept.
    /// </summary>
    private static readonly ConcurrentDictionary<int, double[]> _pulses = new();

    // Pulse sampled over three symbols, n samples each. Keyed by samples/symbol so each speed
    // gets its own table.
    private static double[] PulseTable(int n)
    {
        return _pulses.GetOrAdd(n, k =>
        {
            double[] t = new double[3 * k];
            // Sampled at sample centres from -1.5 to +1.5 symbols. The pulse is cut off outside
            // that span.
            for (int l = 0; l < t.Length; l++) t[l] = Pulse((l + 0.5) / k - 1.5);
            return t;
        });
    }

    /// <summary>Instantaneous frequency (Hz) per sample for a tone sequence placed at f0.</summary>
    /// <param name="tones">Tone value per symbol.</param>
    public static double[] Frequencies(IReadOnlyList<int> tones, double f0) => Frequencies(tones, f0, BleepsSpeed.Normal);
    public static double[] Frequencies(IReadOnlyList<int> tones, double f0, BleepsSpeed sp)
    {
        int n = sp.SamplesPerSymbol;
        double[] p = PulseTable(n);
        int numSym = tones.Count;
        // The extra symbol makes the output start half a symbol before the first tone and end half
        // a symbol after the last. Tones must be non-empty, or the clamp below gets max -1 below
        // min 0 and throws.
        double[] f = new double[(numSym + 1) * n];

        for (int k = 0; k < f.Length; k++)
        {
            double t = (k + 0.5) / n - 0.5;
            // Four neighbouring symbols cover the ±1.5-symbol pulse. Offsets that fall outside the
            // table are skipped.
            int i0 = (int)Math.Floor(t) - 1;
            double sum = 0;
            for (int i = i0; i <= i0 + 3; i++)
            {
                int u = (int)Math.Floor((t - (i + 0.5) + 1.5) * n);
                if (u < 0 || u >= p.Length) continue;
                // Clamping repeats the first and last tone past the ends, so the edges hold those
                // tones instead of sliding toward f0.
                int m = tones[Math.Clamp(i, 0, numSym - 1)];
                sum += m * p[u];
            }
            f[k] = f0 + sum * sp.ToneSpacing;
        }
        return f;
    }

    /// <summary>float32 mono audio (~0.5 symbol ramps at both ends to avoid key clicks).</summary>
    public static float[] Modulate(IReadOnlyList<int> tones, double f0, double amp = 0.9) => Modulate(tones, f0, amp, BleepsSpeed.Normal);
    public static float[] Modulate(IReadOnlyList<int> tones, double f0, double amp, BleepsSpeed sp) => ModulateIq(tones, f0, amp, sp).i;

    /// <summary>Constant-envelope I/Q of the message: amp·cos / amp·sin of the accumulated
    /// phase, with about half-symbol amplitude ramps at the ends (key-click guard).</summary>
    public static (float[] i, float[] q) ModulateIq(IReadOnlyList<int> tones, double f0, double amp = 0.9) => ModulateIq(tones, f0, amp, BleepsSpeed.Normal);
    public static (float[] i, float[] q) ModulateIq(IReadOnlyList<int> tones, double f0, double amp, BleepsSpeed sp)
    {
        int n = sp.SamplesPerSymbol;
        double[] f = Frequencies(tones, f0, sp);
        float[] buf = new float[f.Length];
        float[] qb = new float[f.Length];
        double ph = 0;
        // With n = 2304, each end gets a 1152-sample raised-cosine ramp.
        int ramp = n / 2;
        for (int k = 0; k < f.Length; k++)
        {
            double a = amp;
            if (k < ramp) a *= 0.5 - 0.5 * Math.Cos(Math.PI * (k + 0.5) / ramp);
            else if (k >= f.Length - ramp) a *= 0.5 - 0.5 * Math.Cos(Math.PI * (f.Length - k - 0.5) / ramp);
            buf[k] = (float)(a * Math.Cos(ph));
            qb[k] = (float)(a * Math.Sin(ph));
            // Phase advances after the sample is written and is never reset between symbols, which
            // keeps the phase continuous and the envelope constant.
            ph += 2 * Math.PI * f[k] / 48000.0;
            // Wrapping keeps the phase small so precision doesn't fade over long messages. One
            // subtraction is enough while f stays below 48 kHz.
            if (ph > Math.PI) ph -= 2 * Math.PI;
        }
        return (buf, qb);
    }

    public sealed record Found(
        BleepsCode.Decoded Message,
        long StartSample,
        double FreqHz,
        double Ppm,
        double SnrDb,
        int DataSymbols,
        bool EndSeen)
    { }

    /// <summary>Offline decode of a recorded buffer: find the start pulse near
    /// <paramref name="approxStart"/>/<paramref name="approxF0"/> (so an end pulse elsewhere
    /// in the buffer is not picked up first), then feed the decoder to the end.</summary>
    public static Found? Receive(IReadOnlyList<float> audio, long approxStart, double approxF0,
        double startSlack = 1.0, double freqSlack = 12.0, int branches = -1, int step = -1, BleepsSpeed? speed = null)
    {
        var d = new BleepsDecoder(approxStart, approxF0, false, startSlack, freqSlack, branches, step, speed);
        d.Advance(new ArrayAudio(audio), true);
        return new Found(d.Snapshot(), d.StartSample, d.FreqHz, d.Ppm, d.SnrDb, d.DataSymbols, d.EndSeen);
    }
}

/// <summary>
/// Ping/pong over Bleeps — the "first QSO" exchange: <c>ping &lt;call&gt; &lt;id&gt;</c>
/// (two base32 characters, no 0/1/I/O) gets answered by <c>pong &lt;call&gt; &lt;id&gt; +N</c>
/// when that station is the one being called and the answering checkbox is on. PING carries
/// no SNR (it is sent before anything is heard); PONG always carries the station's SNR of the
/// ping, -30..+30 dB.
/// </summary>
public static class BleepsPing
{
    private const string IdChars = "23456789ABCDEFGHJKLMNPQRSTUVWXYZ"; // base32, no 0/1/I/O

    /// <summary>A fresh two-character id.</summary>
    public static string NewId() => string.Concat(
        Enumerable.Range(0, 2).Select(_ => IdChars[Random.Shared.Next(IdChars.Length)]));

    /// <summary>Outbound ping text (SNR arrives in the PONG, not the PING).</summary>
    public static string PingText(string call, string id) => $"ping {call.ToLowerInvariant()} {id.ToLowerInvariant()}";

    /// <summary>Pong text with the ping's SNR rounded into ±30 dB (a concrete number, not ?).</summary>
    public static string PongText(string call, string id, double snrDb)
    {
        // NaN becomes 0 and is sent as "+0". Math.Round rounds halves to even (2.5 → 2), and -31.6
        // → -32 → "-30".
        int v = (int)Math.Round(double.IsNaN(snrDb) ? 0 : snrDb);
        return $"pong {call.ToLowerInvariant()} {id.ToLowerInvariant()} {Math.Clamp(v, -30, 30).ToString("+0;-0;+0", System.Globalization.CultureInfo.InvariantCulture)}";
    }

    /// <summary>The "first QSO" reading of one decoded message — reconstructed from the
    /// text. PING carries no SNR (a <c>ping ME XY +5</c> reads as free chat, not a
    /// machine ping).</summary>
    public enum Kind { Ping, Pong }

    public sealed record Parsed(Kind Kind, string Call, string Id, int? SnrDb);
    /// <summary>
    /// The call is 3–10 characters and the id exactly two letters or digits, with 0/1/I/O accepted.
    /// The SNR is an optional sign plus one or two digits, so up to ±99 parses unclamped.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex Rx = new(
        "^\\s*(PING|PONG)\\s+([A-Z0-9/]{3,10})\\s+([A-Z0-9]{2})(?:\\s+([+-]?\\d{1,2}))?\\s*$",
        System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    public static Parsed? Parse(string? text)
    {
        var m = Rx.Match(text ?? "");
        if (!m.Success) return null;
        var kind = m.Groups[1].Value.Equals("PING", StringComparison.OrdinalIgnoreCase) ? Kind.Ping : Kind.Pong;
        int? snr = m.Groups[4].Success && int.TryParse(m.Groups[4].Value,
            System.Globalization.NumberStyles.AllowLeadingSign,
            System.Globalization.CultureInfo.InvariantCulture, out int v) ? v : null;
        // A PING carrying an SNR is refused, so it shows as ordinary chat.
        if (kind == Kind.Ping && snr is not null) return null;
        return new Parsed(kind, m.Groups[2].Value.ToUpperInvariant(), m.Groups[3].Value.ToUpperInvariant(), snr);
    }

    /// <summary>Should this text be left out of the chat? Ping-shaped text is held even
    /// before it is finished, so the chat doesn't show "p", "pi", "pin"… while it comes in.</summary>
    public static bool HideInChat(string? text, bool finished)
    {
        string t = (text ?? "").TrimStart().ToLowerInvariant();
        if (Parse(t) is not null) return true; // complete ping/pong
        if (finished) return false;
        if (t.Length < 5) return t.Length == 0 || "ping ".StartsWith(t, StringComparison.Ordinal) || "pong ".StartsWith(t, StringComparison.Ordinal);
        if (!t.StartsWith("ping ", StringComparison.Ordinal) && !t.StartsWith("pong ", StringComparison.Ordinal)) return false;
        // 24 leaves room for the longest pong: "pong " + a 10-character call + " " + id + " " +
        // "+30" is 22 characters.
        return t.Length <= 24 && t.All(c => char.IsLetterOrDigit(c) || c == ' ' || c == '+' || c == '-' || c == '/');
    }

    /// <summary>Why a pong is or isn't sent back.</summary>
    public enum Reply { NotForUs, Answer, AlreadyAnswered, Blacklisted, AnsweringOff }

    /// <summary>One pong per (asker, id).</summary>
    public static Reply Decide(string? myCall, string from, Parsed p, bool autoReply, System.Collections.Generic.ISet<string> blacklist, System.Collections.Generic.ISet<string> answered)
    {
        // Own echoes and pings for other calls go first. Answered is checked before blacklist, so
        // a repeat always reads AlreadyAnswered. Decide never records the "FROM ID" key; the
        // caller must add it.
        if (p.Kind != Kind.Ping || myCall is null || !p.Call.Equals(myCall, StringComparison.OrdinalIgnoreCase)
            || from.Equals(myCall, StringComparison.OrdinalIgnoreCase)) return Reply.NotForUs;
        if (answered.Contains($"{from.ToUpperInvariant()} {p.Id}")) return Reply.AlreadyAnswered;
        if (blacklist.Contains(from)) return Reply.Blacklisted;
        if (!autoReply) return Reply.AnsweringOff;
        return Reply.Answer;
    }

    /// <summary>"+7 dB" for logs.</summary>
    public static string FormatDb(double db)
        => double.IsNaN(db) ? "?" : $"{(int)Math.Round(db):+0;-0;+0} dB";
}
