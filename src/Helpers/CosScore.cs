/*
 * Builds the XML "dynamicresults" score report for a contest. It reports QSO, multiplier and point
 * counts per band and mode, then totals, along with the entrant's class and QTH. Build walks
 * score.Detail once, filling the count dictionaries, then writes elements in a fixed order. Every
 * text value passes through Esc. The normalizers (Band, Mode, Class, ClassBand, ClassMode,
 * Version, OnlyCalls) map free-form profile values onto the fixed vocabularies below, each with a
 * fallback. Multiplier types come from TypeFor per slot, so the same profile yields the same type
 * names across calls.
 */
using System.Globalization;
using System.Text;

namespace ShackAssistant.Helpers;

public static class CosScore
{

    /// <summary>
    /// Breakdown mult rows are written in this order, and only these types are written; a type that
    /// TypeFor returns outside this list is still counted but never appears in the output.
    /// </summary>
    public static readonly string[] MultTypes =
        { "zone", "country", "state", "gridsquare", "wpxprefix", "prefix", "hq" };

    /// <summary>
    /// Length cap for the ops string, used by OnlyCalls and Fit.
    /// </summary>
    public const int MaxOps = 250;

    /// <summary>
    /// Class returns the matching entry from lists like this one, so output values are always one
    /// of these spellings or the given fallback.
    /// </summary>
    public static readonly string[] Powers =
        { "LOW", "HIGH", "QRP" };

    public static readonly string[] Assisteds =
        { "NON-ASSISTED", "ASSISTED" };

    public static readonly string[] Transmitters =
        { "UNLIMITED", "TWO", "ONE" };

    public static readonly string[] OperatorCats =
        { "SINGLE-OP", "MULTI-OP", "MULTI-ONE", "MULTI-TWO", "MULTI-MULTI" };

    public static readonly string[] Overlays =
        { "N/A", "TB-WIRES", "ROOKIE", "CLASSIC", "WIRE-ONLY" };

    public static readonly string[] ClassModes =
        { "MIXED", "CW", "PH", "RTTY", "PSK", "FT8", "FT4", "DIGI" };

    public static string MultTypeFromSource(string source)
    {
        // Matching is case-insensitive after trimming, so " grid6" gives "gridsquare"; null or an
        // unknown source gives "", which Build treats as a slot with no multiplier.
        return (source ?? "").Trim().ToUpperInvariant() switch
        {
            "COUNTRYPREFIX" or "COUNTRY" => "country",
            "CQZONE" or "IARUZONE"       => "zone",
            "WPXPREFIX"                  => "wpxprefix",
            "2LPREFIX"                   => "prefix",
            "GRID" or "GRID6" or "FIELD" => "gridsquare",
            "SECTION" or "EXCHANGE" or "CALLSIGN"
                or "SECTIONINEXCHANGE" or "LASTLETTER" => "state",
            _                            => "",
        };
    }

    public static string TypeFor(ContestProfile? contest, int slot)
    {
        // An explicit "SACosMult<slot>" wins; "N/A" turns the slot off, and any other value is
        // lowercased but not checked against MultTypes.
        var typed = Raw(contest, "SACosMult" + slot);
        if (typed.Length > 0)
            return typed.Equals("N/A", StringComparison.OrdinalIgnoreCase) ? "" : typed.ToLowerInvariant();
        // Slot 1 reads the unsuffixed "MultSqlString"; slot 2 reads "MultSqlString2", and so on.
        return MultTypeFromSource(Raw(contest, slot == 1 ? "MultSqlString" : "MultSqlString" + slot));
    }

    public static string ContestId(ContestProfile? contest)
    {
        var id = Raw(contest, "SACosContest");
        return id.Length > 0 ? id : (contest?.CabrilloName ?? "").Trim();
    }

    private static string Raw(ContestProfile? c, string key)
    {
        // A null profile or a missing key both give "", so callers only test Length.
        return c != null && c.Raw.TryGetValue(key, out var v) ? v.Trim() : "";
    }

    /// <summary>
    /// Strips one trailing "m" and keeps only digit-and-dot bands: "20m" gives "20", "1.25M" gives
    /// "1.25", while "70cm", "" or "abc" give "", which Build counts only in the totals.
    /// </summary>
    public static string Band(string band)
    {
        var b = (band ?? "").Trim();
        if (b.Length == 0) return "";
        if (b.EndsWith("m", StringComparison.OrdinalIgnoreCase)) b = b[..^1];
        if (b.EndsWith("cm", StringComparison.OrdinalIgnoreCase)) return "";
        return b.All(c => char.IsDigit(c) || c == '.') ? b : "";
    }

    /// <summary>
    /// Empty defaults to "CW"; any "PSK…" such as "PSK31" gives "PSK", phone variants give "PH",
    /// and anything unlisted, e.g. "OLIVIA", falls to "DIGI".
    /// </summary>
    public static string Mode(string mode)
    {
        var m = (mode ?? "").Trim().ToUpperInvariant();
        if (m.Length == 0) return "CW";
        if (m == "CW") return "CW";
        if (m is "RTTY" or "RY") return "RTTY";
        if (m == "FT8") return "FT8";
        if (m == "FT4") return "FT4";
        if (m.StartsWith("PSK")) return "PSK";
        if (m is "SSB" or "USB" or "LSB" or "PH" or "AM" or "FM" or "PHONE") return "PH";
        return "DIGI";
    }

    public static string ClassMode(string catMode)
    {
        var m = (catMode ?? "").Trim().ToUpperInvariant();
        // Empty, "MIXED" or "BOTH" give "MIXED"; otherwise it reuses Mode, so "SSB" gives "PH".
        return m is "MIXED" or "BOTH" or "" ? "MIXED" : Mode(m);
    }

    // -- The document ---------------------------------------------------

    public static string Build(
        ContestScore score, ContestProfile? contest,
        IDictionary<string, string> station,
        string callsign, string software, string version, DateTime now)
    {
        // Index 0..2 matches the slot numbers used in the flags array below.
        var types = new[] { TypeFor(contest, 1), TypeFor(contest, 2), TypeFor(contest, 3) };

        var qsos = new Dictionary<(string band, string mode), int>();
        var pts  = new Dictionary<(string band, string mode), int>();
        var mlts = new Dictionary<(string band, string mode, string type), int>();

        int totalQ = 0, totalP = 0;
        // Counts multipliers per type across all QSOs, including those whose band was dropped, so
        // total mult rows can exceed the sum of per-band rows.
        var seen = new Dictionary<string, int>(StringComparer.Ordinal);

        foreach (var sc in score.Detail)
        {
            var band = Band(sc.Qso.Band);
            var mode = Mode(sc.Qso.Mode);

            // QSOs with an unusable band still add to totalQ and totalP below, only not to the
            // breakdown.
            if (band.Length > 0)
            {
                qsos[(band, mode)] = qsos.GetValueOrDefault((band, mode)) + 1;
                pts [(band, mode)] = pts .GetValueOrDefault((band, mode)) + sc.Points;
            }
            totalQ++;
            totalP += sc.Points;

            // Each QSO can count for up to three slots; if two slots share a type, one QSO adds 2
            // to that type.
            var flags = new[] { (sc.IsMultiplier, 0), (sc.IsMultiplier2, 1), (sc.IsMultiplier3, 2) };
            foreach (var (did, slot) in flags)
            {
                if (!did) continue;
                var type = types[slot];
                if (type.Length == 0) continue;
                if (band.Length > 0)
                    mlts[(band, mode, type)] = mlts.GetValueOrDefault((band, mode, type)) + 1;
                seen[type] = seen.GetValueOrDefault(type) + 1;
            }
        }

        var sb = new StringBuilder();
        // CRLF line endings are used for every line of the document.
        sb.Append("<?xml version=\"1.0\"?>\r\n<dynamicresults>\r\n");

        Tag(sb, "contest",   ContestId(contest));
        Tag(sb, "call",      callsign);
        // Falls back to the entrant callsign when no operator token passes OnlyCalls.
        Tag(sb, "ops",       OnlyCalls(contest?.Operators ?? "", callsign));
        // Each attribute is normalized with a fallback, e.g. power " qrp" gives "QRP" and "MEDIUM"
        // gives "LOW".
        sb.Append($"  <class power=\"{Esc(Class(contest?.CatPower, Powers, "LOW"))}\" "
                + $"assisted=\"{Esc(Class(contest?.CatAssisted, Assisteds, "NON-ASSISTED"))}\" "
                + $"transmitter=\"{Esc(Class(contest?.CatTransmitter, Transmitters, "ONE"))}\" "
                + $"ops=\"{Esc(Class(contest?.CatOperator, OperatorCats, "SINGLE-OP"))}\" "
                + $"bands=\"{Esc(ClassBand(contest?.CatBand))}\" "
                + $"mode=\"{Esc(ClassMode(contest?.CatMode))}\" "
                + $"overlay=\"{Esc(Class(contest?.CatOverlay, Overlays, "N/A"))}\"></class>\r\n");
        Tag(sb, "club",      contest?.Club ?? "");
        Tag(sb, "soft",      software);
        Tag(sb, "version",   Version(version));

        sb.Append("  <qth>\r\n");
        Tag(sb, "dxcccountry", S(station, "Country"), 4);
        Tag(sb, "cqzone",      S(station, "CQ Zone"), 4);
        Tag(sb, "iaruzone",    S(station, "ITU Zone"), 4);
        // These two are always written empty.
        Tag(sb, "arrlsection", "", 4);
        Tag(sb, "stprvoth",    "", 4);
        var grid = S(station, "Locator").ToUpperInvariant();
        // "fn31pr" gives grid6 "FN31PR", "FN31PR12" is cut to grid6 "FN31PR", and "FN31" or an
        // empty locator gives grid4.
        Tag(sb, grid.Length >= 6 ? "grid6" : "grid4", grid.Length > 6 ? grid[..6] : grid, 4);
        sb.Append("  </qth>\r\n");

        sb.Append("  <breakdown>\r\n");
        // Bands sort as text, not numerically, so "160" comes before "20".
        foreach (var k in qsos.Keys.OrderBy(k => k.band).ThenBy(k => k.mode))
        {
            Row(sb, "qso", k.band, k.mode, null, qsos[k]);
            foreach (var type in MultTypes)
                if (mlts.TryGetValue((k.band, k.mode, type), out var n))
                    Row(sb, "mult", k.band, k.mode, type, n);
            Row(sb, "point", k.band, k.mode, null, pts.GetValueOrDefault(k));
        }
        // Totals use band "total" and mode "ALL", and follow the per-band rows.
        Row(sb, "qso", "total", "ALL", null, totalQ);
        foreach (var type in MultTypes)
            if (seen.TryGetValue(type, out var n))
                Row(sb, "mult", "total", "ALL", type, n);
        Row(sb, "point", "total", "ALL", null, totalP);
        sb.Append("  </breakdown>\r\n");

        // The score is written as given in score.Total, not recomputed from the breakdown.
        Tag(sb, "score",     score.Total.ToString(CultureInfo.InvariantCulture));
        Tag(sb, "timestamp", now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
        sb.Append("</dynamicresults>\r\n");

        return sb.ToString();
    }

    private static string S(IDictionary<string, string> st, string k)
        => st.TryGetValue(k, out var v) ? v.Trim() : "";

    public static string Class(string? v, string[] allowed, string fallback)
    {
        var x = (v ?? "").Trim().ToUpperInvariant();
        var i = Array.IndexOf(allowed, x);
        // Returns the canonical list entry only on an exact upper-case match.
        return i >= 0 ? allowed[i] : fallback;
    }

    public static string ClassBand(string? v)
    {
        // "20m" gives "20M"; "70CM", empty, "ALL" or non-numeric input all give "ALL".
        var x = (v ?? "").Trim().ToUpperInvariant();
        if (x is "" or "ALL") return "ALL";
        if (x.EndsWith("M")) x = x[..^1];
        return x.EndsWith("C") || x.Length == 0 || !x.All(c => char.IsDigit(c) || c == '.')
             ? "ALL" : x + "M";
    }

    public static string Version(string? v)
    {
        var x = (v ?? "").Trim();
        // Drops a leading v only when a digit follows: "v1.2" gives "1.2", "version 2" stays
        // unchanged.
        return x.Length > 1 && (x[0] == 'v' || x[0] == 'V') && char.IsDigit(x[1]) ? x[1..] : x;
    }

    public static string OnlyCalls(string operators, string fallback)
    {
        // Keeps tokens of 3–16 letters, digits or slashes that hold both a digit and a letter,
        // uppercased and deduplicated in first-seen order; "k1abc, w2xyz;K1ABC" gives
        // "K1ABC,W2XYZ".
        var valid = (operators ?? "").Split(new[] { ',', ';', ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(x => x.Trim().ToUpperInvariant())
            .Where(x => x.Length is >= 3 and <= 16
                     && x.Any(char.IsDigit) && x.Any(char.IsLetter)
                     && x.All(c => char.IsLetterOrDigit(c) || c == '/'))
            .Distinct(StringComparer.Ordinal)
            .ToList();

        // With no valid call, the fallback is used, or "" if it is longer than MaxOps.
        if (valid.Count == 0) return Fit((fallback ?? "").Trim().ToUpperInvariant());

        var sb = new StringBuilder();
        foreach (var v in valid)
        {
            // Counts the comma too; the loop stops at the first call that would pass MaxOps, so
            // later calls are dropped even if shorter.
            if (sb.Length + (sb.Length > 0 ? 1 : 0) + v.Length > MaxOps) break;
            if (sb.Length > 0) sb.Append(',');
            sb.Append(v);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Returns empty rather than truncating, so a partial callsign is never written.
    /// </summary>
    private static string Fit(string s) => s.Length <= MaxOps ? s : "";

    private static void Row(StringBuilder sb, string name, string band, string mode, string? type, int n)
    {
        sb.Append("    <").Append(name)
          .Append(" band=\"").Append(Esc(band)).Append("\" mode=\"").Append(Esc(mode)).Append('"');
        // Only mult rows pass a type, so qso and point rows have no type attribute.
        if (type != null) sb.Append(" type=\"").Append(Esc(type)).Append('"');
        sb.Append('>').Append(n.ToString(CultureInfo.InvariantCulture))
          .Append("</").Append(name).Append(">\r\n");
    }

    private static void Tag(StringBuilder sb, string name, string value, int indent = 2)
        => sb.Append(new string(' ', indent)).Append('<').Append(name)
             .Append('>').Append(Esc(value)).Append("</").Append(name).Append(">\r\n");

    /// <summary>
    /// "&amp;" is replaced first so the entities added afterwards are not escaped again; every
    /// attribute here is double-quoted, which &amp;quot; covers.
    /// </summary>
    private static string Esc(string? s) => (s ?? "")
        .Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");
}
