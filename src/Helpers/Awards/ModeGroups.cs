namespace ShackAssistant.Helpers.Awards;

/// <summary>
/// Mode grouping for awards that endorse counts per group (DXCC, WAS, WPX).
/// </summary>
public static class ModeGroups
{
    public const string Cw = "CW";
    public const string Phone = "PHONE";
    public const string Digital = "DIGITAL";

    /// <summary>
    /// Derive the group from a mode and optional submode. SSB, USB, LSB, AM, and FM
    /// are phone modes. Digital voice submodes (C4FM, DMR, D-STAR) are also phone.
    /// DIGITAL mode with a phone submode counts as phone for DXCC/WAS/WPX.
    /// Everything else falls back to DIGITAL.
    /// </summary>
    public static string Of(string mode, string? submode = null)
    {
        var m = (mode ?? "").Trim();
        // Empty or missing mode gives no group, not DIGITAL.
        if (m.Length == 0) return "";
        // CW is recognised only as the mode. A CW submode under another mode doesn't make it CW.
        if (m.Equals(Cw, StringComparison.OrdinalIgnoreCase)) return Cw;

        // Check mode first (covers non-standard actual-mode values), then submode.
        if (PhoneModes.Contains(m) || PhoneModes.Contains((submode ?? "").Trim()))
            return Phone;

        // Any mode not listed ends up here, including DIGITAL with no phone submode.
        return Digital;
    }

    /// <summary>
    /// Case-insensitive, so "usb" and "Dmr" match. Example: mode DIGITAL, submode DMR gives PHONE.
    /// </summary>
    private static readonly HashSet<string> PhoneModes = new(StringComparer.OrdinalIgnoreCase)
    {
        "SSB", "USB", "LSB", "AM", "FM", "DSB", "PHONE",
        // Digital voice submodes — radios often report these as their mode.
        "PH", "DIGITALVOICE", "DSTAR", "D-STAR", "C4FM", "DMR",
        // FreeDV is a digital air mode, but most loggers report voicing as PHONE.
        "FREEDV",
        // Image modes count as phone here.
        "SSTV", "ATV", "FAX",
        // M17 is a digital voice mode; treat it as phone for award purposes.
        "M17",
    };
}
