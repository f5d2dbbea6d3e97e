namespace ShackAssistant.Helpers;

/// <summary>The Cabrillo header fields of an exported contest log.</summary>
public sealed class CabrilloHeader
{
    public string Contest = "";
    public string Callsign = "";
    /// <summary>
    /// Until the caller overrides them, the category defaults describe a single-operator,
    /// non-assisted, low-power, fixed, all-band, mixed-mode entry.
    /// </summary>
    public string CategoryOperator = "SINGLE-OP";
    public string CategoryAssisted = "NON-ASSISTED";
    public string CategoryBand = "ALL";
    public string CategoryMode = "MIXED";
    public string CategoryPower = "LOW";
    public string CategoryStation = "FIXED";
    public string CategoryTransmitter = "ONE";
    public string CategoryOverlay = "";
    public string CategoryTime = "";
    public string ClaimedScore = "";
    public string Operators = "";
    public string Club = "";
    public string Location = "";
    public string GridLocator = "";
    public string Name = "";
    public string Address = "";
    public string AddressCity = "";
    public string AddressState = "";
    public string AddressPostalcode = "";
    public string AddressCountry = "";
    public string Email = "";
    public string Soapbox = "";
}

/// <summary>The location column of a contest.</summary>
/// <param name="Other">The other-section column name; empty for a contest without a location column.</param>
/// <param name="Own">The operator's OWN section choices.</param>
/// <param name="Sections">Multiplier choices; empty for non-location contests.</param>
/// <param name="Mine">The operator's own location, when the profile sets one; empty otherwise.</param>
/// <param name="PrefixOf">The callsign prefixer used for matching the own section choices.</param>
public sealed record LocationColumn(
    string Other,
    IReadOnlyList<string> Own,
    IReadOnlyCollection<string> Sections,
    string Mine,
    Func<string, string>? PrefixOf = null)
{
    /// <summary>Whether the received exchange needs a filled-in location: false when the contest has no
    /// location column or the received exchange already holds one of the section choices; otherwise
    /// true unless the callsign matches the operator's own section choices.</summary>
    public bool NeedsFiller(string rcvdExchange, string callsign)
    {
        // Without a location column, no filler is ever needed, whatever Sections holds.
        if (Other.Length == 0) return false;
        // A null exchange counts as empty, and repeated spaces yield no empty tokens. For example,
        // "599 eng" with "ENG" among the Sections returns false.
        foreach (string token in (rcvdExchange ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            foreach (string section in Sections)
            {
                if (token.Equals(section, StringComparison.OrdinalIgnoreCase)) return false;
            }
        }
        // An empty Own list means a filler is always needed. Without a prefixer, an empty prefix
        // is passed.
        if (Own.Count != 0)
            return !ContestExtras.Matches(Own, callsign, PrefixOf?.Invoke(callsign) ?? "", "");
        return true;
    }
}

internal static class CabrilloSection
{
    /// <summary>Appends <paramref name="section"/> to the sent exchange unless it already ends with it.</summary>
    internal static string Append(string sent, string section)
    {
        if (section.Length == 0) return sent;
        if (sent.Length == 0) return section;
        // Only the last token is compared, case-insensitively. "599 ON" with "on" stays unchanged,
        // while "ON 599" with "ON" becomes "ON 599 ON".
        string[] parts = sent.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0 || !parts[parts.Length - 1].Equals(section, StringComparison.OrdinalIgnoreCase))
            return sent + " " + section;
        return sent;
    }
}
