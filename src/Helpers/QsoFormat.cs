using System.Globalization;
using System.Text.RegularExpressions;

namespace ShackAssistant.Helpers;

/// <summary>The form each QSO field must take, the message when it does not, and the value tidied.</summary>
public static class QsoFormat
{
    public enum Kind { Date, Time, Callsign, Dxcc, Frequency, BandRx, Rst, Locator, CqZone, ItuZone, Propagation, Operator }

    /// <summary>The ADIF propagation modes.</summary>
    private static readonly HashSet<string> PropModes = new(StringComparer.OrdinalIgnoreCase)
    { "AS", "AUE", "AUR", "BS", "ECH", "EME", "ES", "F2", "FAI", "GWAVE", "INTERNET", "ION", "IRL", "LOS", "MS", "RPT", "RS", "SAT", "TEP", "TR" };

    private static readonly Regex Call = new(@"^(?=[A-Z0-9/]*[0-9])(?=[A-Z0-9/]*[A-Z])[A-Z0-9]+(/[A-Z0-9]+)*$");
    private static readonly Regex Single = new(@"^(?=.*[0-9])(?=.*[A-Z])[A-Z0-9]{3,}$");

    /// <summary>The value as it is stored: trimmed, callsigns, locators and modes in capitals, a decimal point in frequencies.</summary>
    public static string Clean(Kind kind, string? value)
    {
        string v = (value ?? "").Trim();
        return kind switch
        {
            Kind.Callsign or Kind.Operator or Kind.Locator or Kind.Propagation => v.ToUpperInvariant(),
            Kind.Frequency => v.Replace(',', '.'),
            Kind.BandRx => v.ToLowerInvariant(),
            _ => v
        };
    }

    /// <summary>Why the value cannot be stored in a field of this kind; null when it can (or is empty).</summary>
    public static string? Problem(Kind kind, string label, string? value)
    {
        string v = Clean(kind, value);
        if (v.Length == 0) return null;
        string? want = kind switch
        {
            Kind.Date => DateTime.TryParseExact(v, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _) ? null : "a date as yyyy-MM-dd, e.g. 2024-05-01",
            Kind.Time => DateTime.TryParseExact(v, new[] { "HH:mm", "HH:mm:ss" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out _) ? null : "a UTC time as HH:mm or HH:mm:ss, e.g. 14:30",
            Kind.Callsign => Call.IsMatch(v) ? null : "a callsign of letters and digits, e.g. PA3XYZ or DL/PA3XYZ/P",
            Kind.Operator => Single.IsMatch(v) ? null : "one person's callsign, without / parts, e.g. PA3XYZ",
            Kind.Dxcc => InRange(v, 0, 999) ? null : "a DXCC entity number, e.g. 263",
            Kind.Frequency => double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out double f) && f > 0 ? null : "a frequency in MHz, e.g. 14.074",
            Kind.BandRx => Regex.IsMatch(v, @"^\d+(\.\d+)?(mm|cm|m)$") ? null : "a band such as 20m or 70cm",
            Kind.Rst => Regex.IsMatch(v, @"^[+-]?\d{1,3}[A-Z]?$", RegexOptions.IgnoreCase) ? null : "a report such as 59, 599 or -10",
            Kind.Locator => DxccHelper.IsValidLocator(v) || Regex.IsMatch(v, "^[A-R]{2}$") ? null : "a Maidenhead locator, e.g. JO22 or JO22OB",
            Kind.CqZone => InRange(v, 1, 40) ? null : "a CQ zone from 1 to 40",
            Kind.ItuZone => InRange(v, 1, 90) ? null : "an ITU zone from 1 to 90",
            Kind.Propagation => PropModes.Contains(v) ? null : "an ADIF propagation mode, e.g. ES, F2, SAT or EME",
            _ => null
        };
        return want is null ? null : $"{label} \"{v}\" is not valid.{Environment.NewLine}It must be {want}.";
    }

    /// <summary>The same problem on one line, for a tooltip or a status line.</summary>
    public static string? ProblemLine(Kind kind, string label, string? value) =>
        Problem(kind, label, value)?.Replace(Environment.NewLine, " ");

    private static bool InRange(string v, int low, int high) =>
        int.TryParse(v, NumberStyles.None, CultureInfo.InvariantCulture, out int n) && n >= low && n <= high;
}
