namespace ShackAssistant.Helpers.Audio.Sstv;

/// <summary>The usual SSTV calling frequencies, and the radio mode to listen and send there in.</summary>
public static class SstvFrequencies
{
    public sealed record Entry(string Band, double MHz, string Side, string Note = "");

    public static readonly IReadOnlyList<Entry> All =
    [
        new("80m", 3.730, "LSB", "Europe"),
        new("80m", 3.845, "LSB", "Americas"),
        new("40m", 7.165, "LSB"),
        new("40m", 7.171, "LSB"),
        new("20m", 14.230, "USB"),
        new("20m", 14.233, "USB", "digital SSTV"),
        new("17m", 18.160, "USB"),
        new("15m", 21.340, "USB"),
        new("12m", 24.975, "USB"),
        new("10m", 28.680, "USB"),
        new("6m", 50.510, "USB"),
        new("2m", 144.500, "USB"),
    ];

    /// <summary>The sideband for a frequency: LSB below 10 MHz, USB above; with no frequency, what the rig is on.</summary>
    public static string SideFor(double mhz, string? rigMode)
    {
        if (mhz > 0) return mhz < 10 ? "LSB" : "USB";
        return (rigMode ?? "").IndexOf("LSB", StringComparison.OrdinalIgnoreCase) >= 0 ? "LSB" : "USB";
    }

    /// <summary>The rig mode: the sideband, or its data (packet) form.</summary>
    public static string RigMode(string side, bool data) => data ? "PKT" + side : side;

    /// <summary>Whether the radio goes to its DATA mode for SSTV (Settings, SSTV).</summary>
    public static bool UseData(AppSettings s) => s.GetBool("sstv", "rig_data", false);
}
