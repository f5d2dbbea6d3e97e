using System.Globalization;
using System.Text;

namespace ShackAssistant.Helpers.Audio.Bleeps;

/// <summary>
/// Emoji in chat text: the typed smileys turned into emoji, text split into emoji and plain runs, and a
/// picture per emoji. The picture bundle is not shipped, so every picture is a blank placeholder.
/// </summary>
public static class BleepsEmoji
{
    private static readonly (string Typed, string Emoji)[] Smileys =
    [
        (":-)", "🙂"), (":)", "🙂"), (":-(", "🙁"), (":(", "🙁"), (":-D", "😀"), (":D", "😀"),
        (";-)", "😉"), (";)", "😉"), (":-P", "😛"), (":P", "😛"), ("<3", "❤️"),
    ];

    private static readonly Dictionary<(string, int), Image> Pictures = [];

    /// <summary>The text as shown: typed smileys as emoji.</summary>
    public static string Render(string? text)
    {
        var sb = new StringBuilder(text ?? "");
        foreach (var (typed, emoji) in Smileys) sb.Replace(typed, emoji);
        return sb.ToString();
    }

    /// <summary>The text's characters as the reader sees them (a surrogate pair or a character with its marks is one).</summary>
    public static IEnumerable<string> Elements(string? text)
    {
        var e = StringInfo.GetTextElementEnumerator(text ?? "");
        string? held = null;
        while (e.MoveNext())
        {
            string el = e.GetTextElement();
            // a joiner, variation selector or skin tone stays with the emoji before it
            if (held != null && (el[0] is '\u200D' or '\uFE0F' || IsSkinTone(el) || held.EndsWith("\u200D", StringComparison.Ordinal)))
            {
                held += el;
                continue;
            }
            if (held != null) yield return held;
            held = el;
        }
        if (held != null) yield return held;
    }

    /// <summary>The text in runs: each emoji on its own, the plain text between them together.</summary>
    public static IEnumerable<(string Text, bool Emoji)> Segments(string? text)
    {
        var plain = new StringBuilder();
        foreach (string el in Elements(text))
        {
            if (!IsEmoji(el)) { plain.Append(el); continue; }
            if (plain.Length > 0) { yield return (plain.ToString(), false); plain.Clear(); }
            yield return (el, true);
        }
        if (plain.Length > 0) yield return (plain.ToString(), false);
    }

    /// <summary>A square picture of the emoji, <paramref name="px"/> wide; null for plain text.</summary>
    public static Image? Picture(string emoji, int px)
    {
        if (string.IsNullOrEmpty(emoji) || !IsEmoji(emoji) || px <= 0) return null;
        lock (Pictures)
        {
            if (!Pictures.TryGetValue((emoji, px), out var img))
                Pictures[(emoji, px)] = img = new Bitmap(px, px);   // blank placeholder
            return img;
        }
    }

    private static int First(string el) => el.Length > 1 && char.IsSurrogatePair(el[0], el[1]) ? char.ConvertToUtf32(el[0], el[1]) : el[0];

    private static bool IsSkinTone(string el) => First(el) is >= 0x1F3FB and <= 0x1F3FF;

    private static bool IsEmoji(string el)
    {
        if (el.IndexOf('\uFE0F') >= 0) return true;
        int cp = First(el);
        return cp is >= 0x1F000 and <= 0x1FAFF or >= 0x2600 and <= 0x27BF or >= 0x2B00 and <= 0x2BFF;
    }
}
