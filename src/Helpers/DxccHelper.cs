/*
 * Resolves amateur-radio callsigns to DXCC entities. It matches the longest prefix, lets
 * exact-call overrides take precedence, and attaches a country code from a separate JSON prefix
 * map. The constructor builds all lookup tables once, and Lookup, EntityName and CurrentEntities
 * only read them afterwards; CurrentEntities caches its list after the first call. Static helpers
 * compute great-circle distance, bearings and Maidenhead locator coordinates.
 */
using Newtonsoft.Json;
using System.Text.RegularExpressions;

namespace ShackAssistant.Helpers;

public class DxccHelper
{
    private readonly List<CtyEntry> _entries;
    /// <summary>
    /// Keyed by the whole callsign; the maps use ordinal comparison, so Lookup uppercases the input
    /// before querying them.
    /// </summary>
    private readonly Dictionary<string, CtyEntry> _exact = new(StringComparer.Ordinal);
    private readonly Dictionary<string, CtyEntry> _byPrefix = new(StringComparer.Ordinal);
    /// <summary>
    /// Same as _byPrefix but without WAE entries; Lookup reads it when includeWae is false.
    /// </summary>
    private readonly Dictionary<string, CtyEntry> _byPrefixNoWae = new(StringComparer.Ordinal);
    /// <summary>
    /// Upper bound for the prefix search in Lookup, so it never tries substrings longer than any
    /// known prefix.
    /// </summary>
    private int _longestPrefix;
    private readonly Dictionary<string, string> _prefixToDxcc;
    private readonly Dictionary<string, string> _codeToName;

    public IReadOnlyList<CtyEntry> Entries => _entries;

    public DxccHelper(List<CtyEntry> entries, string prefixToDxccJsonPath)
    {
        _entries = entries;
        foreach (CtyEntry e in entries)
        {
            foreach (string call in e.ExactCalls)
            {
                // TryAdd keeps the first entry that lists a call, and later duplicates are
                // ignored; the prefix maps follow the same rule.
                _exact.TryAdd(call, e);
            }

            foreach (string pfx in e.Prefixes)
            {
                if (pfx.Length == 0)
                {
                    continue;
                }

                _byPrefix.TryAdd(pfx, e);
                if (!e.IsWae)
                {
                    _byPrefixNoWae.TryAdd(pfx, e);
                }

                _longestPrefix = Math.Max(_longestPrefix, pfx.Length);
            }
        }

        // A missing file, or JSON that deserializes to null, leaves an empty map. Lookup then
        // always returns an empty country code and CurrentEntities returns no entities.
        _prefixToDxcc = File.Exists(prefixToDxccJsonPath)
            ? JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(prefixToDxccJsonPath))
              ?? new Dictionary<string, string>()
            : new Dictionary<string, string>();

        // ToDictionary throws if two entries share a MainPrefix under case-insensitive comparison.
        Dictionary<string, string> mainPrefixNames = entries.ToDictionary(e => e.MainPrefix, e => e.Name,
            StringComparer.OrdinalIgnoreCase);
        _codeToName = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // First pass names a code after the entry whose main prefix equals a mapped prefix. The
        // first match in the map's enumeration order wins.
        foreach (KeyValuePair<string, string> kv in _prefixToDxcc)
        {
            (string pfx, string code) = kv;
            if (!_codeToName.ContainsKey(code) && mainPrefixNames.TryGetValue(pfx, out string? name))
            {
                _codeToName[code] = name;
            }
        }

        // Second pass, for codes still unnamed, scans every entry's cleaned prefixes. Its cost
        // grows with map pairs times entries times prefixes.
        foreach (KeyValuePair<string, string> kv in _prefixToDxcc)
        {
            (string pfx, string code) = kv;
            if (!_codeToName.ContainsKey(code))
            {
                CtyEntry? entry = entries.FirstOrDefault(e =>
                    e.Prefixes.Any(p => CtyParser.CleanPrefix(p).Equals(pfx, StringComparison.OrdinalIgnoreCase)));
                if (entry != null)
                {
                    _codeToName[code] = entry.Name;
                }
            }
        }
    }

    // Entity name for a DXCC code. Falls back to the code itself.
    public string EntityName(string? code) =>
        string.IsNullOrEmpty(code) ? "" :
        _codeToName.TryGetValue(code, out string? name) ? name : code;

    // Distinct DXCC entities currently represented in prefixToDxcc, paired with
    // their entity name.
    private List<(string Code, string Name)>? _current;
    public IReadOnlyList<(string Code, string Name)> CurrentEntities()
    {
        if (_current != null)
        {
            return _current;
        }

        Dictionary<string, string> mainIndaName = new(StringComparer.Ordinal);
        foreach (CtyEntry e in _entries)
        {
            if (e.IsWae)
            {
                continue;
            }

            // Picks the code that most of this entry's cleaned prefixes and exact calls map to.
            // For example, three prefixes mapping to "291" and one to "110" gives "291". On a tie,
            // the group seen first wins because OrderByDescending is stable.
            string? code = e.Prefixes.Select(CtyParser.CleanPrefix)
                .Concat(e.ExactCalls)
                .Select(p => _prefixToDxcc.TryGetValue(p, out string? c) ? c : null)
                .Where(c => !string.IsNullOrEmpty(c))
                .Select(c => c!)
                .GroupBy(c => c)
                .OrderByDescending(g => g.Count())
                .FirstOrDefault()?.Key;
            if (code != null)
            {
                // The first non-WAE entry to claim a code names it.
                mainIndaName.TryAdd(code, e.Name);
            }
        }

        var result = new List<(string Code, string Name)>();
        foreach (var g in _prefixToDxcc.GroupBy(kv => kv.Value))
        {
            if (string.IsNullOrEmpty(g.Key))
            {
                continue;
            }

            // Name priority is the majority-vote name, then the constructor's name, then a prefix
            // lookup.
            string name = mainIndaName.TryGetValue(g.Key, out string? entityName) ? entityName
                : _codeToName.TryGetValue(g.Key, out string? gotName) ? gotName : "";
            if (name.Length == 0)
            {
                foreach (KeyValuePair<string, string> kv in g.OrderBy(kv => kv.Key.Length))
                {
                    // Shortest prefixes are tried first. Exact overrides are off so a prefix that
                    // happens to equal an override call still resolves by prefix.
                    string? n = Lookup(kv.Key, useExactOverrides: false)?.Country;
                    if (!string.IsNullOrEmpty(n))
                    {
                        name = n;
                        break;
                    }
                }
            }

            result.Add((g.Key, name.Length > 0 ? name : $"Entity {g.Key}"));
        }

        return _current = result;
    }

    public DxccLookupResult? Lookup(string callsign, bool useExactOverrides = true, bool includeWae = true)
    {
        callsign = callsign.Trim().ToUpper();

        CtyEntry? winner;
        string winnerPrefix;
        if (useExactOverrides && _exact.TryGetValue(callsign, out var exact))
        {
            winner = exact;
            // Using the full callsign as winnerPrefix lets ZoneOverrides keyed by that call apply
            // below.
            winnerPrefix = callsign;
        }
        else
        {
            Dictionary<string, CtyEntry> map = includeWae ? _byPrefix : _byPrefixNoWae;
            winner = null;
            winnerPrefix = "";
            // The longest prefix wins. With prefixes "K" and "KH6", the call "KH6ABC" matches
            // "KH6" at length 3 before "K" is tried.
            for (int len = Math.Min(callsign.Length, _longestPrefix); len > 0; len--)
            {
                string pfx = callsign[..len];
                if (map.TryGetValue(pfx, out CtyEntry? e))
                {
                    winner = e;
                    winnerPrefix = pfx;
                    break;
                }
            }
        }

        if (winner == null)
        {
            return null;
        }

        string countryCode = "";
        // The code comes from the JSON map independently of the winning entry, longest key first,
        // and is not bounded by _longestPrefix. It stays "" if no key matches.
        for (int len = callsign.Length; len > 0; len--)
        {
            if (_prefixToDxcc.TryGetValue(callsign[..len], out string? code))
            {
                countryCode = code;
                break;
            }
        }

        int cq = winner.CqZone;
        int itu = winner.ItuZone;
        // Only values above zero replace the entity's default zones.
        if (winnerPrefix.Length > 0 && winner.ZoneOverrides.TryGetValue(winnerPrefix, out var z))
        {
            if (z.Cq > 0)
            {
                cq = z.Cq;
            }

            if (z.Itu > 0)
            {
                itu = z.Itu;
            }
        }

        return new DxccLookupResult(winner.Name, winner.Continent, cq, itu,
            winner.Latitude, winner.Longitude, countryCode, winner.MainPrefix, winner.UtcOffset);
    }

    /// <summary>
    /// Great-circle distance in kilometres on a sphere of radius 6371 km.
    /// </summary>
    public static double Haversine(double lat1, double lon1, double lat2, double lon2)
    {
        double dLat = ToRad(lat2 - lat1);
        double dLon = ToRad(lon2 - lon1);
        double a = Math.Sin(dLat / 2) * Math.Sin(dLat / 2)
                   + Math.Cos(ToRad(lat1)) * Math.Cos(ToRad(lat2)) * Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
        return 6371 * 2 * Math.Atan2(Math.Sqrt(a), Math.Sqrt(1 - a));
    }

    public static (int QthMm, int EtqthMm) CalculateHeadings(double lat1, double lon1, double lat2, double lon2)
    {
        double dLon = ToRad(lon2 - lon1);
        double y = Math.Sin(dLon) * Math.Cos(ToRad(lat2));
        double x = Math.Cos(ToRad(lat1)) * Math.Sin(ToRad(lat2)) -
                   Math.Sin(ToRad(lat1)) * Math.Cos(ToRad(lat2)) * Math.Cos(dLon);
        // Converts the initial bearing to whole degrees 0..359; for example, an atan2 result of
        // −90° becomes 270, with reciprocal 90.
        int qth = (int)((ToDeg(Math.Atan2(y, x)) + 360) % 360);
        return (qth, (qth + 180) % 360);
    }

    // Maidenhead -> (latitude, longitude).
    public static (double Lat, double Lon)? LocatorToLatLon(string locator)
    {
        try
        {
            // A null locator makes Trim throw, which the catch turns into null. Characters are not
            // range-checked here; IsValidLocator does that.
            locator = locator.Trim().ToUpper();
            if (locator.Length < 4)
            {
                return null;
            }

            // The field is 20° of longitude by 10° of latitude, counted from −180/−90. "JO" gives
            // lon 0, lat 50; the square digits add 2° and 1°, so "JO01" gives lon 0, lat 51.
            double lon = (locator[0] - 'A') * 20 - 180;
            double lat = (locator[1] - 'A') * 10 - 90;
            lon += (locator[2] - '0') * 2;
            lat += (locator[3] - '0') * 1;
            if (locator.Length >= 6)
            {
                // The subsquare is 5′ by 2.5′ and yields its south-west corner. Characters beyond
                // the sixth are ignored.
                lon += (locator[4] - 'A') * 5.0 / 60.0;
                lat += (locator[5] - 'A') * 2.5 / 60.0;
            }
            else
            {
                // A four-character locator returns the square's centre, for example (51.5, 1) for
                // "JO01".
                lon += 1;
                lat += 0.5;
            }

            return (lat, lon);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Accepts 4, 6 or 8 characters: field letters A–R, square digits, subsquare letters A–X, then
    /// optional extended digits, in either case.
    /// </summary>
    public static bool IsValidLocator(string loc) =>
        loc.Length is >= 4 and <= 8 &&
        Regex.IsMatch(loc, @"^[A-Ra-r]{2}[0-9]{2}([A-Xa-x]{2}([0-9]{2})?)?$");

    private static double ToRad(double deg) => deg * Math.PI / 180;
    private static double ToDeg(double rad) => rad * 180 / Math.PI;
}
