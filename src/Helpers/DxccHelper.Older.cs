/*
 * Resolves a callsign to its DXCC entity from parsed CTY entries, and offers great-circle and
 * Maidenhead helpers. The constructor indexes exact calls and prefixes into ordinal tables, one of
 * which leaves out WAE entries. It also loads an optional prefix-to-DXCC-code JSON map and builds
 * code-to-name pairs from it. Lookup tries an exact call when allowed, then the longest indexed
 * prefix. It takes the DXCC code from the map by its own scan, then applies any zone override for
 * the matched string. The static geographic helpers don't use the tables.
 */
using Newtonsoft.Json;
using System.IO;

namespace ShackAssistant.Helpers;

public record DxccLookupResult(
    string Country,
    string Continent,
    int CqZone,
    int ItuZone,
    double Latitude,
    double Longitude,
    string EntityCode,
    string MainPrefix,
    double UtcOffset
);

/// <summary>
/// Callsign → DXCC resolution driven by the CTY file (see CtyParser):
/// exact-call overrides first ("=CALL"), then longest-prefix match with
/// zone overrides. WAE entities can be excluded from the prefix match.
/// The prefix→DXCC-code map supplies entity codes and names for the map and
/// reports. Also provides great-circle distance/bearing and Maidenhead helpers.
/// </summary>
public class DxccHelper
{
    private readonly List<CtyEntry> _entries;
    public IReadOnlyList<CtyEntry> Entries => _entries;
    private readonly Dictionary<string, CtyEntry> _exact = new(StringComparer.Ordinal);
    private readonly Dictionary<string, CtyEntry> _byPrefix = new(StringComparer.Ordinal);
    private readonly Dictionary<string, CtyEntry> _byPrefixNoWae = new(StringComparer.Ordinal);
    private readonly Dictionary<string, string> _prefixToDxcc;
    private readonly Dictionary<string, string> _codeToName;
    private int _longestPrefix;

    public DxccHelper(List<CtyEntry> entries, string prefixToDxccJsonPath)
    {
        _entries = entries;
        foreach (var e in entries)
        {
            // TryAdd keeps the first entry when a call or prefix repeats, so earlier entries in
            // the list win.
            foreach (string x in e.ExactCalls) _exact.TryAdd(x, e);
            foreach (string p in e.Prefixes)
            {
                // Skipped because the lookup loop stops at length 1 and could never reach an empty
                // key.
                if (p.Length == 0) continue;
                _byPrefix.TryAdd(p, e);
                if (!e.IsWae) _byPrefixNoWae.TryAdd(p, e);
                // Caps the lookup loop so it never slices substrings longer than any indexed
                // prefix.
                _longestPrefix = Math.Max(_longestPrefix, p.Length);
            }
        }

        // A missing file or a JSON null gives an empty map, so every lookup then returns an empty
        // entity code.
        _prefixToDxcc = File.Exists(prefixToDxccJsonPath)
            ? JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(prefixToDxccJsonPath)) ?? []
            : [];

        // Entity names keyed by DXCC code, for the map/report panels.
        var nameByPrefix = entries.ToDictionary(e => e.MainPrefix, e => e.Name, StringComparer.OrdinalIgnoreCase);
        // First pass names a code only when a map key equals an entry's main prefix. Within the
        // pass, the first key that reaches a code wins.
        _codeToName = new(StringComparer.OrdinalIgnoreCase);
        foreach (var (pfx, code) in _prefixToDxcc)
            if (!_codeToName.ContainsKey(code) && nameByPrefix.TryGetValue(pfx, out var n))
                _codeToName[code] = n;
        // Codes not matched by main prefix fall back to any cleaned prefix.
        foreach (var (pfx, code) in _prefixToDxcc)
            if (!_codeToName.ContainsKey(code))
            {
                // Second pass, only for codes still unnamed: compares each entry's cleaned
                // prefixes to the map key, ignoring case.
                var e = entries.FirstOrDefault(e => e.Prefixes.Any(p => CtyParser.CleanPrefix(p).Equals(pfx, StringComparison.OrdinalIgnoreCase)));
                if (e != null) _codeToName[code] = e.Name;
            }
    }

    /// <summary>
    /// Unknown codes fall back to the code itself, and null or empty codes give "".
    /// </summary>
    public string EntityName(string code) =>
        string.IsNullOrEmpty(code) ? "" : _codeToName.TryGetValue(code, out var n) ? n : code;

    public DxccLookupResult? Lookup(string callsign, bool useExactOverrides = true, bool includeWae = true)
    {
        // The tables use case-sensitive ordinal keys, so input is trimmed and upper-cased to match
        // them.
        callsign = callsign.Trim().ToUpper();

        // 1. exact-call override — a "=CALL" callsign wins wholesale
        CtyEntry? entry = null;
        if (useExactOverrides && _exact.TryGetValue(callsign, out var hit)) entry = hit;
        string matched = entry == null ? "" : callsign;

        // 2. longest-prefix match
        if (entry == null)
        {
            var table = includeWae ? _byPrefix : _byPrefixNoWae;
            // For "DL1ABC" with a longest prefix of 4, it tries "DL1A", "DL1", "DL", then "D", and
            // stops at the first hit.
            for (int len = Math.Min(callsign.Length, _longestPrefix); len > 0; len--)
            {
                string part = callsign[..len];
                if (table.TryGetValue(part, out var e)) { entry = e; matched = part; break; }
            }
        }
        if (entry == null) return null;

        // DXCC code comes from the prefix map; names from the CTY file
        string dxccCode = "";
        // Runs apart from the CTY match. It starts at the full callsign length and ignores
        // includeWae, and leaves the code empty when nothing matches.
        for (int len = callsign.Length; len > 0; len--)
            if (_prefixToDxcc.TryGetValue(callsign[..len], out var code)) { dxccCode = code; break; }

        int cqZone = entry.CqZone, ituZone = entry.ItuZone;
        // A zero or negative override part keeps the entity's default zone.
        if (matched.Length > 0 && entry.ZoneOverrides.TryGetValue(matched, out var z))
        {
            if (z.Item1 > 0) cqZone = z.Item1;
            if (z.Item2 > 0) ituZone = z.Item2;
        }

        return new DxccLookupResult(entry.Name, entry.Continent, cqZone, ituZone,
            entry.Latitude, entry.Longitude, dxccCode, entry.MainPrefix, entry.UtcOffset);
    }

    public static double Haversine(double lat1, double lon1, double lat2, double lon2)
    {
        double dLat = ToRad(lat2 - lat1), dLon = ToRad(lon2 - lon1);
        double a = Math.Sin(dLat / 2) * Math.Sin(dLat / 2) +
                   Math.Cos(ToRad(lat1)) * Math.Cos(ToRad(lat2)) *
                   Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
        // 12742 is twice a 6371 km Earth radius, so the result is in kilometres.
        return 12742.0 * Math.Atan2(Math.Sqrt(a), Math.Sqrt(1 - a));
    }

    public static (int, int) CalculateHeadings(double lat1, double lon1, double lat2, double lon2)
    {
        double dLon = ToRad(lon2 - lon1);
        double y = Math.Sin(dLon) * Math.Cos(ToRad(lat2));
        double x = Math.Cos(ToRad(lat1)) * Math.Sin(ToRad(lat2)) - Math.Sin(ToRad(lat1)) * Math.Cos(ToRad(lat2)) * Math.Cos(dLon);
        // Adding 360 and taking the remainder maps atan2's degrees into 0–359, and the cast
        // truncates. A bearing of 270 gives a reverse of 90.
        int dir = (int)((ToDeg(Math.Atan2(y, x)) + 360) % 360);
        int rev = (dir + 180) % 360;
        return (dir, rev);
    }

    public static (double lat, double lon)? LocatorToLatLon(string locator)
    {
        try
        {
            locator = locator.Trim().ToUpper();
            if (locator.Length < 4) return null;

            // "JN48": J gives 9*20-180=0, N gives 13*10-90=40. The digits add 8° and 8°, and the
            // centre offset makes it (48.5, 9).
            double lon = (locator[0] - 'A') * 20 - 180;
            double lat = (locator[1] - 'A') * 10 - 90;
            lon += (locator[2] - '0') * 2;
            lat += (locator[3] - '0') * 1;

            if (locator.Length >= 6)
            {
                // Subsquares add 5′ of longitude and 2.5′ of latitude with no centring, and
                // characters past six are ignored.
                lon += (locator[4] - 'A') * 5 / 60.0;
                lat += (locator[5] - 'A') * 2.5 / 60.0;
            }
            else
            {
                lon += 1;
                lat += 0.5;
            }
            return (lat, lon);
        }
        catch { return null; }
    }

    /// <summary>
    /// Accepts 4, 6 or 8 characters in either case, with letter ranges A–R, then digits, then A–X.
    /// </summary>
    public static bool IsValidLocator(string loc) =>
        loc.Length >= 4 && loc.Length <= 8 &&
        System.Text.RegularExpressions.Regex.IsMatch(loc, @"^[A-Ra-r]{2}[0-9]{2}([A-Xa-x]{2}([0-9]{2})?)?$");

    private static double ToRad(double deg) => deg * Math.PI / 180.0;
    private static double ToDeg(double rad) => rad * 180.0 / Math.PI;
}
