using System.Text;
using ShackAssistant.Models;

namespace ShackAssistant.Helpers;

/// <summary>
/// The decoder's idea of what a call looks like.
/// </summary>
public static class CwCallsign
{
    public const int Confirmed = 4;

    private static readonly string[] Reports = { "5NN", "599" };

    /// <summary>
    /// Leading and trailing characters that can no longer be part of a call.
    ///
    /// Anything that is not a capital letter, a digit or a slash is cut from both ends, and
    /// then any slashes left at either end.
    /// </summary>
    public static string TrimEnds(string token)
    {
        var a = 0;
        var b = token.Length - 1;
        while (a <= b && !IsCallChar(token[a])) a++;
        while (b >= a && !IsCallChar(token[b])) b--;
        while (a <= b && token[a] == '/') a++;
        while (b >= a && token[b] == '/') b--;
        // Empty when nothing call-like remains, including an empty token.
        return b < a ? "" : token[a..(b + 1)];
    }

    private static bool IsCallChar(char c)
        => c is >= 'A' and <= 'Z' or >= '0' and <= '9' or '/';

    /// <summary>
    /// Whether the token carries a signal report, 5NN or 599.
    /// </summary>
    public static bool CarriesReport(string token)
    {
        foreach (var r in Reports)
            if (token.Contains(r, StringComparison.Ordinal)) return true;
        return false;
    }

    /// <summary>The callsign and the report it carries, for telling overlapping CQ replies apart.</summary>
    public static (string Call, string Rst, string After) SplitOnReport(string token)
    {
        foreach (var r in Reports)
        {
            var i = token.IndexOf(r, StringComparison.Ordinal);
            // The report slot is always "599", even when the text carried 5NN, so both forms
            // compare equal.
            if (i >= 0) return (token[..i], "599", token[(i + r.Length)..]);
        }
        // All three parts are empty when no report is present.
        return ("", "", "");
    }

    /// <summary>Whether the token, or either side of a slash in it, has the shape of a call:
    /// a letter among the first characters, a digit at position one to three, and one to four
    /// letters after the digit.</summary>
    public static bool LooksReal(string token)
    {
        var i = token.IndexOf('/');
        // A slash at index 0 is not split on and the token is judged as a whole.
        if (i > 0) return LooksReal(token[..i]) || LooksReal(token[(i + 1)..]);
        // The digit is tried at positions 1 to 3 in turn; the first placement whose tail is one to
        // four capitals wins.
        for (var d = 1; d <= 3 && d < token.Length; d++)
        {
            if (token[d] is not (>= '0' and <= '9')) continue;
            var letter = false;
            for (var k = 0; k < d; k++)
                if (token[k] is >= 'A' and <= 'Z') letter = true;
            if (!letter) continue;
            var rest = token[(d + 1)..];
            if (rest.Length is < 1 or > 4) continue;
            var ok = true;
            foreach (var c in rest)
                if (c is not (>= 'A' and <= 'Z')) { ok = false; break; }
            if (ok) return true;
        }
        return false;
    }

    /// <summary>When a call is followed by a digit that never was a character in it, the call is
    /// what came before that digit and the rest is somebody else's.</summary>
    public static string UpToStrayDigit(string token)
    {
        var at = -1;
        // Only a digit in the first four characters counts as the call's own digit.
        for (var i = 0; i <= 3 && i < token.Length; i++)
            if (token[i] is >= '0' and <= '9') { at = i; break; }
        if (at < 0) return "";
        for (var i = at + 1; i < token.Length; i++)
        {
            var c = token[i];
            if (c is >= '0' and <= '9')
            {
                // What comes before the second digit counts only if it has the shape of a call.
                return LooksReal(token[..i]) ? token[..i] : "";
            }
        }
        return "";
    }

    public static bool IsShaped(string token)
    {
        // Four to twelve characters, at most one slash and never at an end, only capitals and
        // digits, with at least one digit and two letters.
        if (token.Length is < 4 or > 12) return false;
        var slash = token.IndexOf('/');
        if (slash == 0 || slash == token.Length - 1) return false;
        if (slash >= 0 && token.IndexOf('/', slash + 1) >= 0) return false;
        var digits = 0;
        var letters = 0;
        foreach (var c in token)
        {
            if (c == '/') continue;
            if (c is >= '0' and <= '9') digits++;
            else if (c is >= 'A' and <= 'Z') letters++;
            else return false;
        }
        return digits >= 1 && letters >= 2;
    }

    /// <summary>The callsign in a receiving context, scored by a known prefix, by being repeated
    /// over the text, and by standing next to DE, CQ or QRZ. A token joined to a prosign scores less.</summary>
    public static (string Call, int Score) Find(string text, Func<string, bool>? knownPrefix = null)
    {
        if (string.IsNullOrWhiteSpace(text)) return ("", 0);
        var toks = new List<(string T, bool Bar)>();
        var sb = new StringBuilder();
        var bar = false;
        var prosign = false;
        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            if (c == '<')
            {
                var close = text.IndexOf('>', i);
                // An unclosed prosign ends the scan; text after it, and any token being built, is
                // dropped.
                if (close < 0) break;
                prosign = true;
                bar = true;
                // Skipping to the closing bracket also drops anything glued directly to the
                // prosign on the opening side from separation, since the token keeps building.
                i = close;
                // The prosign is left out of the token, which is only marked as joined to one.
                continue;
            }
            if (char.IsWhiteSpace(c))
            {
                if (sb.Length > 0) toks.Add((sb.ToString(), bar || prosign));
                sb.Clear(); bar = false; prosign = false;
                continue;
            }
            sb.Append(char.ToUpperInvariant(c));
        }
        if (sb.Length > 0) toks.Add((sb.ToString(), bar || prosign));

        var best = "";
        var bestScore = 0;
        for (var i = 0; i < toks.Count; i++)
        {
            var token = toks[i];
            var t = token.T;
            if (!IsShaped(t)) continue;
            var score = 0;
            if (knownPrefix != null && knownPrefix(t)) score += 2;
            // Repeats count a call once as a bonus no matter how often it recurs beyond two.
            if (toks.Count(x => x.T == t) >= 2) score += 2;
            var prev = i > 0 ? toks[i - 1].T : "";
            var next = i + 1 < toks.Count ? toks[i + 1].T : "";
            if (prev is "DE" or "CQ" or "QRZ" || next == "DE") score += 2;
            if (token.Bar) score -= 2;
            // Strictly greater, so on a tie the earliest token keeps the lead.
            if (score > bestScore) { bestScore = score; best = t; }
        }
        // A best score of zero or less means no call is reported, even when a shaped token was
        // seen.
        return bestScore <= 0 ? ("", 0) : (best, bestScore);
    }
}
