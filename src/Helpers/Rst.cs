namespace ShackAssistant.Helpers;

/// <summary>The signal report a new QSO starts with, by mode.</summary>
public static class Rst
{
    private static readonly string[] Defaults = { "599", "59", "595" };

    /// <summary>"595" (RSV) for SSTV, "599" for CW and the other text modes, "59" for voice.</summary>
    public static string DefaultFor(string? mode)
    {
        string m = (mode ?? "").Trim().ToUpperInvariant();
        if (m.Contains("SSTV")) return "595";
        return m is "SSB" or "USB" or "LSB" or "AM" or "FM" or "DV" or "DIGITALVOICE" or "C4FM" or "DSTAR" or "DMR" or "" ? "59" : "599";
    }

    /// <summary>Whether a report is still one of the defaults, so a change of mode may replace it.</summary>
    public static bool IsDefault(string? value) => Defaults.Contains((value ?? "").Trim());

    /// <summary>What the entry boxes start with: the mode's default, in a contest and out of one.</summary>
    public static string EntryDefaultFor(string? mode, bool contestOn) => DefaultFor(mode);

    /// <summary>Whether an entry box still holds what it started with (or nothing).</summary>
    public static bool IsEntryDefault(string? value) => (value ?? "").Trim().Length == 0 || IsDefault(value);
}
