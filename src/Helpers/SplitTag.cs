using System.Globalization;

namespace ShackAssistant.Helpers;

/// <summary>
/// The split tags of the message keys (EntryMacros.Tags): &lt;SPLIT +1000&gt; and &lt;SPLIT -5000&gt;
/// transmit that many hertz from the receive frequency, &lt;SPLIT 14205000&gt; (or 7.060 in MHz) on
/// that frequency, &lt;SPLIT ON&gt; and &lt;SPLIT OFF&gt; only switch it; &lt;SPLITASK&gt; asks first.
/// </summary>
public static class SplitTag
{
    /// <summary>What a tag or an answer asks for; Ok false carries the reason in Error.</summary>
    public readonly record struct Split(bool Ok, string Error, bool On, long OffsetHz, long FrequencyHz);

    /// <summary>&lt;SPLITASK&gt; or &lt;SPLITASK +1000&gt;: the preset is the text after the tag word.</summary>
    public static bool Ask(string content, out string preset)
    {
        preset = "";
        string body = Body(content, "SPLITASK");
        if (body == null) return false;
        preset = body;
        return true;
    }

    /// <summary>A &lt;SPLIT …&gt; tag read; null when the content is no split tag.</summary>
    public static Split? Parse(string content)
    {
        string body = Body(content, "SPLIT");
        return body == null ? null : FromAnswer(body);
    }

    /// <summary>An offset with its sign, a frequency, ON or OFF, as typed or as in a tag.</summary>
    public static Split FromAnswer(string answer)
    {
        string a = (answer ?? "").Trim().ToUpperInvariant();
        if (a == "OFF") return new Split(true, "", false, 0, 0);
        if (a == "ON") return new Split(true, "", true, 0, 0);
        if (a.Length == 0) return Bad("no offset or frequency given");
        if (a[0] is '+' or '-')
            return long.TryParse(a, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out long off)
                ? new Split(true, "", true, off, 0)
                : Bad($"'{answer!.Trim()}' is not an offset in hertz");
        if (a.Contains('.'))
            return double.TryParse(a, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out double mhz) && mhz > 0
                ? new Split(true, "", true, 0, (long)Math.Round(mhz * 1e6))
                : Bad($"'{answer!.Trim()}' is not a frequency in MHz");
        return long.TryParse(a, NumberStyles.None, CultureInfo.InvariantCulture, out long hz) && hz > 0
            ? new Split(true, "", true, 0, hz)
            : Bad($"'{answer!.Trim()}' is not an offset, a frequency or OFF");
    }

    /// <summary>The transmit frequency for the rig's receive frequency.</summary>
    public static long TxFrequency(Split split, long rigHz)
        => !split.On ? rigHz : split.FrequencyHz > 0 ? split.FrequencyHz : rigHz + split.OffsetHz;

    public static string Describe(Split split, long txHz)
        => split.On ? $"Split on, transmitting on {(txHz / 1e6).ToString("0.000000", CultureInfo.InvariantCulture)} MHz" : "Split off";

    private static Split Bad(string why) => new(false, why, false, 0, 0);

    // The text after the tag word when the whole content is that one tag, else null.
    private static string? Body(string content, string word)
    {
        string c = (content ?? "").Trim();
        if (c.Length < word.Length + 2 || c[0] != '<' || c[c.Length - 1] != '>') return null;
        string inner = c.Substring(1, c.Length - 2).Trim();
        if (!inner.StartsWith(word, StringComparison.OrdinalIgnoreCase)) return null;
        string rest = inner.Substring(word.Length);
        if (rest.Length > 0 && !char.IsWhiteSpace(rest[0])) return null;
        return rest.Trim();
    }
}
