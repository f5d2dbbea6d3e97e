using System.Drawing;
using ShackAssistant.Models;

namespace ShackAssistant.Helpers;

/// <summary>The plotting maths of the logbook map: where each QSO goes, the worked squares and
/// the band colours.</summary>
public static class LogMapPoints
{
    /// <summary>How the QSOs of one build were placed.</summary>
    public sealed record Counts(int ByLocator, int ByCountry, int NotPlaced);

    /// <summary>Bands in frequency order, each with its map colour.</summary>
    public static readonly Dictionary<string, Color> BandColours = new(StringComparer.OrdinalIgnoreCase)
    {
        ["2190m"] = Color.FromArgb(90, 90, 90), ["630m"] = Color.FromArgb(120, 60, 60),
        ["160m"] = Color.FromArgb(120, 40, 40), ["80m"] = Color.FromArgb(200, 40, 40),
        ["60m"] = Color.FromArgb(220, 90, 60), ["40m"] = Color.FromArgb(230, 140, 0),
        ["30m"] = Color.FromArgb(200, 180, 0), ["20m"] = Color.FromArgb(40, 160, 40),
        ["17m"] = Color.FromArgb(0, 150, 150), ["15m"] = Color.FromArgb(40, 120, 200),
        ["12m"] = Color.FromArgb(60, 60, 200), ["10m"] = Color.FromArgb(130, 60, 190),
        ["6m"] = Color.FromArgb(200, 40, 160), ["4m"] = Color.FromArgb(160, 90, 130),
        ["2m"] = Color.FromArgb(110, 80, 40), ["70cm"] = Color.FromArgb(30, 30, 30),
        ["23cm"] = Color.FromArgb(70, 100, 70), ["13cm"] = Color.FromArgb(80, 80, 140),
    };

    public static Color BandColour(string band) =>
        BandColours.TryGetValue(band ?? "", out var c) ? c : Color.Gray;

    /// <summary>Confirmed by a paper QSL or LoTW.</summary>
    public static bool Confirmed(QsoRecord q) =>
        q.QslReceived is "Y" or "V" || q.LotwReceived == "Y";

    /// <summary>One point per locator square (its first four characters); QSOs without a usable
    /// locator go to their country's point, and those without either are only counted.</summary>
    public static List<MapPoint> Build(IReadOnlyList<QsoRecord> qsos, Func<string, (double Lat, double Lon, string Name)?> country,
        out Counts counts, Action<int>? progress)
    {
        var points = new Dictionary<string, MapPoint>(StringComparer.OrdinalIgnoreCase);
        int byLocator = 0, byCountry = 0, notPlaced = 0;
        for (int i = 0; i < qsos.Count; i++)
        {
            var q = qsos[i];
            var loc = q.Locator.Trim();
            var centre = LocatorCentre(loc.Length >= 4 ? loc.Substring(0, 4) : "");
            if (centre is { } c)
            {
                var key = loc.Substring(0, 4).ToUpperInvariant();
                if (!points.TryGetValue(key, out var p))
                    points[key] = p = new MapPoint { Lat = c.Lat, Lon = c.Lon, Label = key };
                p.Qsos.Add(q);
                byLocator++;
            }
            else if (country(q.Callsign) is { } k)
            {
                var key = "=" + k.Name;
                if (!points.TryGetValue(key, out var p))
                    points[key] = p = new MapPoint { Lat = k.Lat, Lon = k.Lon, Label = k.Name, Approximate = true };
                p.Qsos.Add(q);
                byCountry++;
            }
            else
                notPlaced++;
            if (progress != null && (i + 1) % 500 == 0)
                progress(i + 1);
        }
        progress?.Invoke(qsos.Count);
        counts = new Counts(byLocator, byCountry, notPlaced);
        return points.Values.ToList();
    }

    /// <summary>Squares of the given length (4 or 6) that were worked, true where one of their
    /// QSOs is confirmed.</summary>
    public static Dictionary<string, bool> WorkedSquares(IEnumerable<QsoRecord> qsos, int len)
    {
        var squares = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        foreach (var q in qsos)
        {
            var loc = q.Locator.Trim();
            if (loc.Length < len || LocatorCentre(loc.Substring(0, len)) == null)
                continue;
            var key = loc.Substring(0, 4).ToUpperInvariant() + loc.Substring(4, len - 4).ToLowerInvariant();
            squares.TryGetValue(key, out var done);
            squares[key] = done || Confirmed(q);
        }
        return squares;
    }

    /// <summary>The centre of a Maidenhead field, square, subsquare or extended square; null for
    /// anything that is not a locator.</summary>
    public static (double Lat, double Lon)? LocatorCentre(string? loc)
    {
        loc = (loc ?? "").Trim().ToUpperInvariant();
        if (loc.Length is not (2 or 4 or 6 or 8) || !(loc.Length == 2 || DxccHelper.IsValidLocator(loc))
            || loc[0] is < 'A' or > 'R' || loc[1] is < 'A' or > 'R')
            return null;
        double lon = (loc[0] - 'A') * 20 - 180, lat = (loc[1] - 'A') * 10 - 90;
        if (loc.Length >= 4) { lon += (loc[2] - '0') * 2; lat += loc[3] - '0'; }
        if (loc.Length >= 6) { lon += (loc[4] - 'A') * 2 / 24.0; lat += (loc[5] - 'A') / 24.0; }
        if (loc.Length >= 8) { lon += (loc[6] - '0') * 2 / 240.0; lat += (loc[7] - '0') / 240.0; }
        var (half, vHalf) = SquareHalf(loc);
        return (lat + vHalf, lon + half);
    }

    /// <summary>Half the width and half the height, in degrees, of the square a locator names.</summary>
    public static (double Half, double VHalf) SquareHalf(string loc) => (loc?.Trim().Length ?? 0) switch
    {
        >= 8 => (1 / 240.0, 1 / 480.0),
        >= 6 => (1 / 24.0, 1 / 48.0),
        >= 4 => (1, 0.5),
        _ => (10, 5),
    };
}
