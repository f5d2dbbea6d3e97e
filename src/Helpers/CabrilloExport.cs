namespace ShackAssistant.Helpers;

/// <summary>A location column of a contest exchange: when the received exchange
/// carries none of its section words and our own identity doesn't match, a
/// location value has to be filled in.</summary>
public sealed record LocationColumn(string Other, IReadOnlyList<string> Own, IReadOnlyCollection<string> Sections, string Mine, Func<string, string>? PrefixOf = null)
{
    /// <summary>True when a filler is needed: the column has a location name
    /// (non-empty Other), none of its section words occurs in the received
    /// exchange, and our own identity is either not on record or doesn't match.</summary>
    public bool NeedsFiller(string rcvdExchange, string callsign)
    {
        // A column without a location name never asks for a filler.
        if (Other.Length == 0) return false;
        // A null exchange counts as empty. Section words must match a whole space-separated token,
        // ignoring case.
        foreach (var p in (rcvdExchange ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries))
            foreach (var s in Sections)
                if (p.Equals(s, StringComparison.OrdinalIgnoreCase)) return false;
        // With no own identity on record, a filler is always needed once no section word is found.
        // A missing PrefixOf passes an empty prefix.
        return Own.Count == 0 || !ContestExtras.Matches(Own, callsign, PrefixOf?.Invoke(callsign) ?? "", "");
    }
}

/// <summary>Helpers for the section part of a sent Cabrillo exchange.</summary>
internal static class CabrilloSection
{
    /// <summary>Appends the section to a space separated exchange, unless the
    /// exchange already ends with it.</summary>
    internal static string Append(string sent, string section)
        => section.Length == 0 ? sent
         : sent.Length == 0 ? section
         : sent.Split(' ', StringSplitOptions.RemoveEmptyEntries) is var p && p.Length > 0 && p[^1].Equals(section, StringComparison.OrdinalIgnoreCase) ? sent
         : $"{sent} {section}";
}

/// <summary>
/// The optional members come last with defaults, so existing positional constructions keep
/// compiling.
/// </summary>
public sealed record CabrilloResult(string Text, int Qsos, int SkippedNoDateTime, int UnknownMode, int EmptyExchange,
    int NoFrequency, IReadOnlyList<string>? LayoutNotes = null, string FormatNote = "",
    int NoTransmitter = 0);
