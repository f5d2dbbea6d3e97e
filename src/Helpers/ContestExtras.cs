using ShackAssistant.Models;

namespace ShackAssistant.Helpers
{
    /// <summary>
    /// The SA* extension keys, read off a loaded contest.
    /// </summary>
    /// <remarks>
    /// <para>
    /// A .CTD says what a contest is; the keys that start SA add the part of the
    /// scoring rule the plain file cannot say. A .CTD that keeps to its own keys
    /// reads exactly as before, and every key here is optional.
    /// </para>
    /// </remarks>
    public sealed class ContestExtras
    {
        private const string K = "SA";

        public Mult2Spec Mult2 { get; private set; }
        /// <summary>Did the .CTD carry any SA* keys at all? False for every plain .CTD.</summary>
        public bool Any => Points.Count > 0 || Mult2 != null || Mult1Only.Length > 0
            || Mult1Source.Length > 0 || NotSupported.Count > 0 || CallAreas.Count > 0;

        /// <summary>
        /// The bonus-point multiplier for portable and mobile QSOs, or 0 when the file sets none.
        /// </summary>
        public int PortableMult { get; private set; }

        /// <summary>
        /// Work a .CTD's SA* keys into the lookups the scorer needs.
        /// </summary>
        public static ContestExtras From(ContestProfile contest)
            => From(contest.Raw);

        public static ContestExtras From(IReadOnlyDictionary<string, string> raw)
        {
            // A missing key and a key written as blanks both read as "", so every test below
            // checks Length rather than presence.
            string Get(string j) => raw.TryGetValue(j, out var v) ? v.Trim() : "";
            var x = new ContestExtras();

            // Areas: SAAreaN → SAAreaNName → the entries.
            for (int n = 1; n <= 9; n++)
            {
                // Only SAArea1 to SAArea9 are read; SAArea10 and above are ignored, and a gap (1
                // then 3) is skipped, not a stop.
                var list = Get($"{K}Area{n}");
                if (list.Length == 0) continue;
                var name = Get($"{K}Area{n}Name");
                // An area with entries but no name is filed under its number, so "SAArea3" alone
                // becomes area "3".
                if (name.Length == 0) name = n.ToString();
                // A repeated name overwrites the earlier area, and Keys then lists both. Empty
                // entries from stray commas are dropped.
                x.Areas[name] = list.Split(',').Select(p => p.Trim()).Where(p => p.Length > 0).ToList();
                x.Keys.Add($"{K}Area{n} ({name}, {x.Areas[name].Count} entries)");
            }

            // Contact points: SAPointsN with SAPointsBandsN to go with it.
            for (int n = 1; n <= 9; n++)
            {
                var pts = Get($"{K}Points{n}");
                if (pts.Length == 0) continue;
                // An empty or missing SAPointsBandsN gives an empty list, which Keys reports as
                // "all bands".
                var bands = Get($"{K}PointsBands{n}").Split(',').Select(b => b.Trim())
                    .Where(b => b.Length > 0).ToList();
                x.Points.Add(new PointTable(bands, pts));
                x.Keys.Add($"{K}Points{n} ({(bands.Count == 0 ? "all bands" : string.Join(" ", bands))})");
            }

            // The location keys.
            x.LocationOther = Get($"{K}LocationOther");
            x.LocationOwn.AddRange(
                Get($"{K}LocationOwn").Split(',').Select(t => t.Trim()).Where(t => t.Length > 0));
            if (x.LocationOther.Length > 0)
                x.Keys.Add($"{K}LocationOther ({x.LocationOther}"
                    + (x.LocationOwn.Count > 0 ? ", own: " + string.Join(" ", x.LocationOwn) : "") + ")");

            x.Mult1Source = Get($"{K}Mult");
            x.Mult1Only = Get($"{K}MultOnly");
            x.Mult1NotMine = Get($"{K}MultNotMine");
            if (x.Mult1Source.Length > 0) x.Keys.Add($"{K}Mult ({x.Mult1Source})");
            if (x.Mult1Only.Length > 0) x.Keys.Add($"{K}MultOnly (area {x.Mult1Only})");
            var portable = Get($"{K}PointsMultPortable");
            if (portable.Length > 0)
            {
                // Values of 1 or less are refused because 1 would change nothing; the bad value
                // goes to NotSupported so it shows rather than vanishes.
                if (int.TryParse(portable, out var pm) && pm > 1)
                {
                    x.PortableMult = pm;
                    x.Keys.Add($"{K}PointsMultPortable (x{pm} for /P and /M)");
                }
                else x.NotSupported.Add($"{K}PointsMultPortable = {portable} (needs a whole number above 1)");
            }
            x.CallAreas = CallArea.Parse(Get($"{K}CallAreas"));
            if (x.CallAreas.Count > 0)
                x.Keys.Add($"{K}CallAreas ({x.CallAreas.Count} countries counted per call area)");

            // Rules the file says the logger is not to apply. Plainly, not silently.
            foreach (var rule in Get($"{K}NotSupported").Split(';', StringSplitOptions.RemoveEmptyEntries))
                if (rule.Trim().Length > 0) x.NotSupported.Add(rule.Trim());
            if (x.NotSupported.Count > 0)
                x.Keys.Add($"{K}NotSupported ({x.NotSupported.Count} rule(s) the file says are not applied)");

            var m2 = Get($"{K}Mult2");
            if (m2.Length > 0)
            {
                // A missing or non-numeric SAMult2Per falls back to 1; zero or negative numbers
                // pass through unchecked.
                var per = int.TryParse(Get($"{K}Mult2Per"), out var p) ? p : 1;
                var name = Get($"{K}Mult2Name");
                x.Mult2 = new Mult2Spec(name.Length > 0 ? name : "Mult 2", m2, Get($"{K}Mult2Only"),
                    Get($"{K}Mult2NotMine"), per);
                x.Keys.Add($"{K}Mult2 ({m2}" + (Get($"{K}Mult2Only").Length > 0 ? ", only " + Get($"{K}Mult2Only") : "") + ")");
            }
            return x;
        }

        // Areas and contact points by where the other station is ----------------

        /// <summary>
        /// The named areas, each a list of entries.
        /// </summary>
        public Dictionary<string, List<string>> Areas { get; } = new(StringComparer.OrdinalIgnoreCase);
        public List<PointTable> Points { get; } = new();
        /// <summary>The first multiplier as written in the file.</summary>
        public string Mult1Source { get; private set; } = "";
        public string Mult1Only { get; private set; } = "";
        public string Mult1NotMine { get; private set; } = "";

        /// <summary>The SA* rules the file wrote down that this application has not given effect to.</summary>
        public List<string> NotSupported { get; } = new();

        /// <summary>The countries counted per call area.</summary>
        public Dictionary<string, CallArea.Rule> CallAreas { get; private set; } = new();

        /// <summary>Which SA* keys the file carried, for the log.</summary>
        public List<string> Keys { get; } = new();

        /// <summary>The SA* keys the file carried, by the line <see cref="Keys"/> gives each.</summary>
        public IEnumerator<KeyValuePair<string, string>> GetEnumerator()
            => Keys.Select(k => new KeyValuePair<string, string>(k, "")).GetEnumerator();

        public string LocationOther { get; private set; } = "";
        public List<string> LocationOwn { get; } = new();
        /// <summary>Is <paramref name="callsign"/> inside the named area?</summary>
        /// <remarks>
        /// <para>
        /// An entry matches the other station's main prefix exactly, or is a prefix
        /// ending in a digit that the callsign starts with.
        /// </para>
        /// </remarks>
        public bool InArea(string area, string callsign, string mainPrefix)
        {
            // A null area name is looked up as "", and an unknown name is simply not inside.
            if (!Areas.TryGetValue((area ?? "").Trim(), out var list)) return false;
            // The continent is passed as "" so area entries never match by continent here.
            return Matches(list, callsign, mainPrefix, "");
        }

        /// <summary>
        /// Does <paramref name="callsign"/> match any entry in <paramref name="list"/>?
        /// </summary>
        /// <remarks>
        /// An entry matches when it equals the main prefix, when it equals the
        /// continent (if one is given), or when it ends in a digit and the callsign
        /// starts with it.
        /// </remarks>
        public static bool Matches(IEnumerable<string> list, string callsign, string mainPrefix, string continent)
        {
            var c = (callsign ?? "").Trim().ToUpperInvariant();
            var slash = c.IndexOf('/');
            // Only the part before the first slash is tested, so "G4ABC/P" matches as "G4ABC"; a
            // slash at position 0 leaves the call whole.
            if (slash > 0) c = c[..slash];
            var main = (mainPrefix ?? "").Trim();
            var cont = (continent ?? "").Trim();
            foreach (var entry in list)
            {
                if (entry.Equals(main, StringComparison.OrdinalIgnoreCase)) return true;
                if (cont.Length > 0 && entry.Equals(cont, StringComparison.OrdinalIgnoreCase)) return true;
                // An entry ending in a digit matches a callsign that starts with it,
                // as long as the callsign does not carry on with another digit.
                if (entry.Length > 0 && char.IsDigit(entry[^1])
                    && c.StartsWith(entry, StringComparison.OrdinalIgnoreCase)
                    && (c.Length == entry.Length || !char.IsDigit(c[entry.Length]))) return true;
            }
            return false;
        }

        /// <summary>
        /// The WPX prefix of a callsign for scoring: the letters and any digits up
        /// to the last digit, with anything after a slash dropped.
        /// </summary>
        public static string WpxPrefix(string callsign)
        {
            var c = (callsign ?? "").Trim().ToUpperInvariant();
            if (c.Length == 0) return "";
            var slash = c.IndexOf('/');
            if (slash > 0) c = c[..slash];
            int last = -1;
            // The last digit, not the first, ends the prefix: "S53ABC" gives "S53", "3DA0XY" gives
            // "3DA0".
            for (int i = 0; i < c.Length; i++) if (char.IsDigit(c[i])) last = i;
            // With no digit at all the whole call is the prefix: "ABC" gives "ABC", and "PA3XYZ/P"
            // gives "PA3".
            return last < 0 ? c : c[..(last + 1)];
        }
    }
}
