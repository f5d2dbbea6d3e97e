namespace ShackAssistant.Helpers;

/// <summary>
/// Which contests number their transmitters (the Cabrillo transmitter column of a multi-transmitter
/// entry), and which stations on the contest network have set the same number.
/// </summary>
public static class TransmitterRule
{
    /// <summary>Does this contest's category log a transmitter number with each QSO?</summary>
    public static bool Applies(ContestProfile? contest)
    {
        if (contest is null) return false;
        var op = (contest.CatOperator ?? "").Trim().ToUpperInvariant();
        var tx = (contest.CatTransmitter ?? "").Trim().ToUpperInvariant();
        if (op is "MULTI-TWO" or "MULTI-MULTI") return true;
        return op.StartsWith("MULTI", StringComparison.Ordinal) && tx is "TWO" or "LIMITED" or "UNLIMITED";
    }

    /// <summary>Each transmitter number that more than one machine has set, with those machines.</summary>
    public static List<(string Transmitter, List<string> Machines)> Clash(IEnumerable<(string Machine, string Transmitter)> stations)
        => stations.Where(s => (s.Transmitter ?? "").Trim().Length > 0)
            .GroupBy(s => s.Transmitter.Trim(), StringComparer.OrdinalIgnoreCase)
            .Select(g => (g.Key, g.Select(s => s.Machine).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(m => m).ToList()))
            .Where(c => c.Item2.Count > 1)
            .OrderBy(c => c.Key, StringComparer.Ordinal)
            .ToList();

    /// <summary>The same text for the same clash, "" when there is none.</summary>
    public static string ClashNote(List<(string Transmitter, List<string> Machines)> clash)
        => clash.Count == 0 ? ""
            : string.Join("; ", clash.Select(c => $"transmitter {c.Transmitter} is set on {string.Join(" and ", c.Machines)}"))
              + " - each transmitter needs a number of its own (File -> Contest -> Transmitter).";
}
