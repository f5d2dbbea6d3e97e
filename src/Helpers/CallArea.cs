namespace ShackAssistant.Helpers;

/// <summary>
/// Turns a worked callsign into the letters and area digit of its call area, by
/// rules entered per main prefix as <c>PREFIX=LETTERS/KEEP/KEEP,...</c>.
///
/// The portable and mobile suffixes (<c>P M MM AM QRP A</c>) are dropped first.
/// The digit is a stand-alone digit part if there is one, else the last digit of
/// the shortest remaining part. The letters are the first keep prefix that part
/// starts with, else the rule's own letters.
/// </summary>
public static class CallArea
{
    /// <param name="Letters">The letters put before the area digit when no keep prefix applies.</param>
    /// <param name="Keep">Prefixes kept as they stand when the callsign starts with one, in the order they are tried.</param>
    public sealed record Rule(string Letters, IReadOnlyList<string> Keep);

    /// <summary>
    /// Reads the rules. Entries without '=' or without letters are skipped, and
    /// the letters and keep prefixes are upper-cased.
    /// </summary>
    public static Dictionary<string, Rule> Parse(string? spec)
    {
        var map = new Dictionary<string, Rule>(StringComparer.OrdinalIgnoreCase);
        // Entries are split on ',' before '=', so neither letters nor keep prefixes can hold a
        // comma; a later entry for the same prefix replaces the earlier one.
        foreach (var entry in (spec ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries))
        {
            var kv = entry.Split('=', 2);
            if (kv.Length != 2)
                continue;
            var prefix = kv[0].Trim();
            var values = kv[1].Split('/', StringSplitOptions.RemoveEmptyEntries)
                .Select(v => v.Trim().ToUpperInvariant())
                .Where(v => v.Length > 0)
                .ToList();
            // A blank prefix or a value of only slashes leaves the entry out, so Letters is never
            // empty in a stored rule.
            if (prefix.Length > 0 && values.Count > 0)
                map[prefix] = new Rule(values[0], values.Skip(1).ToList());
        }
        return map;
    }

    /// <summary>Uppercase; empty when nothing in the string applies.</summary>
    public static string For(string? callsign, string? mainPrefix, IReadOnlyDictionary<string, Rule> map)
    {
        if (map.Count == 0) return "";
        if (!map.TryGetValue((mainPrefix ?? "").Trim(), out var rule)) return "";

        var call = (callsign ?? "").Trim().ToUpperInvariant();
        if (call.Length == 0) return "";

        // "K1ABC/P" loses "P" here; a call of only suffixes, like "/P", leaves no parts and gives
        // empty.
        var parts = call.Split('/', StringSplitOptions.RemoveEmptyEntries)
            .Where(p => p is not ("P" or "M" or "MM" or "AM" or "QRP" or "A"))
            .ToList();
        if (parts.Count == 0) return "";

        var digitPart = parts.FirstOrDefault(p => p.Length == 1 && char.IsDigit(p[0]));
        // With "W1AW/3" the digit part "3" is set aside and "W1AW" is home; a call that is only a
        // digit part falls back to it as home.
        var home = parts.Where(p => p != digitPart).OrderBy(p => p.Length).FirstOrDefault() ?? parts[0];
        var digit = digitPart != null ? digitPart[0] : AreaDigit(home);

        // Keep prefixes are upper-cased in Parse and the call here, so the ordinal match still
        // ignores case; the first listed match wins over a longer later one.
        var letters = rule.Keep.FirstOrDefault(k => home.StartsWith(k, StringComparison.Ordinal)) ?? rule.Letters;
        return letters + digit;
    }

    private static char AreaDigit(string s)
    {
        for (var i = s.Length - 1; i >= 0; i--)
            if (char.IsDigit(s[i]))
                return s[i];
        // A home part with no digit still yields an area, ending in '0'.
        return '0';
    }
}
