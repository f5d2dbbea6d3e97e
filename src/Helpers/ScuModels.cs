/*
 * Tells whether a rig name is "Yaesu" followed by one of four listed models, and whether it is one
 * of the two handled in relative mode.
 */
namespace ShackAssistant.Helpers;

/// <summary>The Yaesu models recognised by their rig name.</summary>
public static class ScuModels
{
    static readonly string[] Names = ["FTDX10", "FTDX101D", "FTDX101MP", "FT710"];

    public static bool Is(string rigName)
    {
        var m = (rigName ?? "").Trim();
        if (!m.StartsWith("Yaesu", StringComparison.OrdinalIgnoreCase)) return false;
        // Drops the five-letter "Yaesu" prefix and keeps only letters and digits, so "Yaesu
        // FT-710" becomes "FT710". Matching is exact, so "FTDX10" never matches "FTDX101D".
        var model = new string(m[5..].Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
        return Names.Contains(model);
    }

    /// <summary>True for the FTDX10 and the FT-710 only.</summary>
    public static bool RelativeMode(string rigName)
    {
        var m = (rigName ?? "").Trim();
        if (!m.StartsWith("Yaesu", StringComparison.OrdinalIgnoreCase)) return false;
        var model = new string(m[5..].Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
        return model is "FTDX10" or "FT710";
    }
}
