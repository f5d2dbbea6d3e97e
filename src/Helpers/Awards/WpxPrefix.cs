namespace ShackAssistant.Helpers.Awards;

using System;
using System.Collections.Generic;
using System.Linq;

// CQ's WPX prefix. A call with a trailing single-digit part (W1AW/4) keeps its leading
// letters and takes that digit (W4); with several parts, the shortest one gives the prefix.
public static class WpxPrefix
{
    // Portable, mobile and similar suffixes, never prefixes.
    private static readonly HashSet<string> Ignore = new(StringComparer.OrdinalIgnoreCase)
        { "P", "M", "MM", "AM", "QRP", "A", "LH", "R", "B", "J", "LGT", "PM" };
    public static string Of(string callsign)
    {
        // Null counts as empty; empty parts and listed suffixes are dropped, so W1AW/P leaves one
        // part.
        var parts = new List<string>((callsign ?? "").Trim().ToUpperInvariant()
            .Split('/', StringSplitOptions.RemoveEmptyEntries).Where(p => !Ignore.Contains(p)));
        if (parts.Count == 0) return "";
        // a trailing single digit in a multi-part call replaces the prefix's digits (W1AW/7 ⇒ W7).
        string tail = null;
        if (parts.Count > 1 && parts[^1].Length == 1 && char.IsDigit(parts[^1][0]))
        { tail = parts[^1]; parts.RemoveAt(parts.Count - 1); }
        string p;
        if (parts.Count == 1) p = Base(parts[0]);
        else
        {
            // Ties keep the earlier part.
            var pre = parts.OrderBy(p => p.Length).First();
            // A letters-only part gains a 0: PJ/K1XX gives PJ0.
            p = pre.Any(char.IsDigit) ? Base(pre) : pre + "0";
        }
        if (p.Length == 0) return "";
        if (tail != null) // take the leading letters, replace the trailing digit
        {
            int i = p.Length - 1;
            while (i >= 0 && char.IsDigit(p[i])) i--;
            // W1AW/7: Base gives W1, the digit is stripped to W, and the result is W7.
            p = p[..(i + 1)] + tail;
        }
        return p;
    }
    // everything up to the last digit (KC4AAA⇒KC4, W1A⇒W1); letters only ⇒ call + 0 (AB⇒AB0).
    private static string Base(string call)
    {
        int last = -1;
        for (int i = 0; i < call.Length; i++) if (char.IsDigit(call[i])) last = i;
        // A part with other characters and no digit yields "", which Of returns as is.
        if (last < 0) return call.All(char.IsLetter) && call.Length > 0 ? call + "0" : "";
        return call[..(last + 1)];
    }
}
