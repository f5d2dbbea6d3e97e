using System.Globalization;
using System.Text.RegularExpressions;

namespace ShackAssistant.Helpers;

public class CtyEntry
{
    public string Name         { get; init; } = "";
    public int    CqZone       { get; init; }
    public int    ItuZone      { get; init; }
    public string Continent    { get; init; } = "";
    public double Latitude     { get; init; }
    public double Longitude    { get; init; }
    public string MainPrefix   { get; init; } = "";
    public double UtcOffset    { get; init; }
    public bool   IsWae        { get; init; }
    public List<string> Prefixes { get; init; } = new();

    /// <summary>
    /// The =CALLSIGN entries from this block — a full callsign that maps to
    /// this entity, kept apart from the prefixes.
    /// </summary>
    public HashSet<string> ExactCalls { get; init; } = new();

    /// <summary>
    /// A CQ or ITU zone that differs from the entity's own, for one prefix
    /// or call. Keyed case-insensitively and already cleaned, the same way
    /// the prefixes and calls above are.
    /// </summary>
    public Dictionary<string, (int Cq, int Itu)> ZoneOverrides { get; init; }
        = new(StringComparer.OrdinalIgnoreCase);
}

public static class CtyParser
{
    // (N) = CQ zone, [N] = ITU zone, used when cleaning prefix names
    private static readonly Regex _stripZones = new(@"\([^)]*\)|\[[^\]]*\]", RegexOptions.Compiled);
    private static readonly Regex _stripChars = new(@"[=;*]", RegexOptions.Compiled);

    // The zone a single prefix or call falls in, when it is not the entity's
    // own: a (5)[8] after it. Unanchored, so both are found wherever they sit.
    private static readonly Regex _cqZone  = new(@"\((\d+)\)", RegexOptions.Compiled);
    private static readonly Regex _ituZone = new(@"\[(\d+)\]", RegexOptions.Compiled);

    /// <summary>
    /// A missing or unreadable zone comes back as 0. Since real zones start at 1, 0 reads as "no
    /// override".
    /// </summary>
    private static (int Cq, int Itu) ZonesOf(string raw) {
        var cq  = _cqZone.Match(raw);
        var itu = _ituZone.Match(raw);
        return (cq.Success  && int.TryParse(cq.Groups[1].Value, out var c) ? c : 0,
                itu.Success && int.TryParse(itu.Groups[1].Value, out var i) ? i : 0);
    }

    private static string Clean(string raw)
        => _stripChars.Replace(_stripZones.Replace(raw, ""), "").Trim();

    public static List<CtyEntry> Parse(string filePath) {
        var lines  = File.ReadAllLines(filePath);
        var result = new List<CtyEntry>();
        var block  = new List<string>();

        foreach (var line in lines) {
            if (string.IsNullOrWhiteSpace(line)) continue;
            // Only a line starting at column 0 begins a new entity. Indented lines continue the
            // previous one.
            bool isHeader = !line.StartsWith(' ') && !line.StartsWith('\t');
            if (isHeader) {
                // The previous block is flushed before the next one starts. The last block gets
                // flushed after the loop.
                if (block.Count > 0) result.Add(ParseBlock(block));
                block = new List<string> { line };
            } else {
                block.Add(line);
            }
        }
        if (block.Count > 0) result.Add(ParseBlock(block));

        return result;
    }

    private static CtyEntry ParseBlock(List<string> block) {
        var header = block[0].Split(':');
        string name       = header.Length > 0 ? header[0].Trim() : "";
        // Missing or malformed header fields fall back to 0 or empty rather than throwing.
        int    cqZone     = header.Length > 1 && int.TryParse(header[1].Trim(), out var cq)  ? cq  : 0;
        int    ituZone    = header.Length > 2 && int.TryParse(header[2].Trim(), out var itu) ? itu : 0;
        string continent  = header.Length > 3 ? header[3].Trim() : "";
        double lat        = header.Length > 4 && double.TryParse(header[4].Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out var la) ? la : 0;
        // The file's longitude has the opposite sign to the one kept here, so it is negated.
        double lon        = header.Length > 5 && double.TryParse(header[5].Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out var lo) ? -lo : 0;
        // This line uses NumberStyles.Float, not Any. That means thousands separators and currency
        // symbols are not accepted in the offset.
        double utc        = header.Length > 6 && double.TryParse(header[6].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var ut) ? ut : 0;
        string rawPrefix  = header.Length > 7 ? header[7].Trim().ToUpper() : "";

        // A leading '*' marks the entity as WAE. It is removed so the prefix itself stays plain.
        bool isWae = rawPrefix.StartsWith('*');
        if (isWae) rawPrefix = rawPrefix.TrimStart('*');

        var mainPrefix  = rawPrefix;
        var prefixes    = new List<string> { mainPrefix };
        var exactCalls  = new HashSet<string>();
        var zoneOverrides = new Dictionary<string, (int Cq, int Itu)>(StringComparer.OrdinalIgnoreCase);

        // Entries written `=CALL` are full callsigns, so they are lifted out
        // rather than left to be mistaken for prefixes.
        var aliases = string.Concat(block.Skip(1)).Split(',', StringSplitOptions.RemoveEmptyEntries);

        foreach (var raw in aliases) {
            // The text is uppercased before matching, so keys and calls come out uppercase
            // whatever the file used.
            var t = raw.Trim().ToUpper();
            var zones = ZonesOf(t);

            // The '=' is tested on the uncleaned text, because Clean would strip it.
            if (t.StartsWith('=')) {
                var call = Clean(t[1..]);
                if (string.IsNullOrEmpty(call)) continue;
                exactCalls.Add(call);
                // An override is recorded only when at least one zone was given. A (0) counts as
                // absent.
                if (zones.Cq > 0 || zones.Itu > 0) zoneOverrides[call] = zones;
                continue;
            }

            var clean = Clean(t);
            if (string.IsNullOrEmpty(clean)) continue;
            prefixes.Add(clean);
            if (zones.Cq > 0 || zones.Itu > 0) zoneOverrides[clean] = zones;
        }

        return new CtyEntry {
            Name         = name,
            CqZone       = cqZone,
            ItuZone      = ituZone,
            Continent    = continent,
            Latitude     = lat,
            Longitude    = lon,
            MainPrefix   = rawPrefix,
            UtcOffset    = utc,
            IsWae        = isWae,
            Prefixes     = prefixes,
            ExactCalls   = exactCalls,
            ZoneOverrides = zoneOverrides,
        };
    }

    /// <summary>Clean a prefix/callsign string for matching (uppercase, no parentheses content)</summary>
    public static string CleanPrefix(string raw) => Clean(raw).ToUpper();
}
