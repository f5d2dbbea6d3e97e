namespace ShackAssistant.Helpers;

/// <summary>The reference programs a QSO can carry: parks, flora and fauna, summits and islands.</summary>
public enum RefProgram { Pota, Wwff, Sota, Iota }

/// <summary>A QSO field holding references as a comma list, e.g. "K-1234,K-5678".</summary>
public static class Refs
{
    /// <summary>The references in a field, trimmed and in capitals, each once, in order.</summary>
    public static List<string> Split(string? field) =>
        (field ?? "").Split(new[] { ',', ';', ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(x => x.Trim().ToUpperInvariant()).Where(x => x.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();

    /// <summary>A field written back in its one form: "k-1234; K-5678" gives "K-1234,K-5678".</summary>
    public static string Join(string? field) => string.Join(",", Split(field));

    /// <summary>The reference without the location ADIF may add after an '@': "K-1234@US-CA" gives "K-1234".</summary>
    public static string Bare(string? reference)
    {
        string r = (reference ?? "").Trim();
        int at = r.IndexOf('@');
        return (at >= 0 ? r[..at] : r).Trim();
    }
}
