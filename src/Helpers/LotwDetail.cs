namespace ShackAssistant.Helpers;

/// <summary>The details LoTW gives with a confirmation, in the shape the logbook keeps them.</summary>
public static class LotwDetail
{
    /// <summary>
    /// A subdivision as LoTW writes it, "RM // ROMA" (code, then name), down to its code; any other
    /// value comes back trimmed, and null as "".
    /// </summary>
    public static string CleanSubdivision(string? value)
    {
        var s = (value ?? "").Trim();
        int cut = s.IndexOf("//", StringComparison.Ordinal);
        return cut < 0 ? s : s.Substring(0, cut).Trim();
    }
}
