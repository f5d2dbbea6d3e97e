using System.Globalization;
using ShackAssistant.Models;

namespace ShackAssistant.Helpers;

/// <summary>
/// Scores a log under a contest file: the QSO points, the multipliers and the
/// total, and tells whether a callsign would be a new multiplier.
/// </summary>
public static class ContestScorer
{
    private const string K = "SA";
    private const StringComparison O = StringComparison.OrdinalIgnoreCase;

    private const int Slots = 3;

    private static List<string> ListOf(string raw) =>
        raw.Split(',').Select(t => t.Trim()).Where(t => t.Length > 0).ToList();

    private static List<string> AreaOrList(ContestExtras x, string token)
    {
        return x.Areas.TryGetValue(token.Trim(), out var area)
            ? new List<string>(area) : ListOf(token);
    }

    // Built once per scoring pass, so each QSO is tested against the same rule object.
    private static MultRule? BuildMult(ContestProfile c, ContestExtras x, int slot,
                                       (string Country, string Continent, string Cqz)? mine,
                                       string myCallsign, List<string> notSupported)
    {
        var n = slot == 1 ? "" : slot.ToString();
        // The first slot's keys carry no number and the others carry theirs, so slot 2 reads
        // MultSqlString2.
        var source = Raw(c, "MultSqlString" + n).Trim();
        var scope = Num(Raw(c, slot == 1 ? "IsMultPer" : $"IsMult{slot}Per"));
        // IsMult1Per is a second name for the first slot's scope; it is read only when IsMultPer
        // gives nothing.
        if (slot == 1 && scope == 0) scope = Num(Raw(c, "IsMult1Per"));
        var only = AreaOrList(x, Raw(c, "CountMultOnlyFor" + n));
        var never = ListOf(Raw(c, "DoNotCountMultOnlyFor" + n));
        var onlySections = ListOf(Raw(c, "CountMultOnlyForSec" + n));
        var notMine = Raw(c, "DoNotCountMeAsMult" + n).Trim()
                           .Equals("True", StringComparison.OrdinalIgnoreCase);
        // Any value but "0", including an empty one, leaves the slot counted in the total.
        var counts = Raw(c, slot == 1 ? "MultMult" : $"MultMult{slot}").Trim() != "0";

        if (slot == 1)
        {
            // The SAMult* settings override the file's own first multiplier.
            if (x.Mult1Source.Length > 0) source = x.Mult1Source;
            if (x.Mult1Only.Length > 0) only = AreaOrList(x, x.Mult1Only);
            // The first multiplier is dropped entirely when the user's own callsign is in the
            // named area.
            if (x.Mult1NotMine.Length > 0 && x.InArea(x.Mult1NotMine, myCallsign, mine?.Cqz ?? "")) return null;
        }
        else if (slot == 2 && x.Mult2 is { } m)
        {
            // The extra second multiplier replaces the file's own.
            source = m.Source;
            scope = m.Scope;
            if (m.OnlyArea.Length > 0) only = AreaOrList(x, m.OnlyArea);
            if (m.NotMineArea.Length > 0 && x.InArea(m.NotMineArea, myCallsign, mine?.Cqz ?? "")) return null;
        }

        if (source.Length == 0 || source.Equals("N/A", O)) return null;
        var numMults = Num(Raw(c, "NumMults"));
        // NumMults caps the slots read from the file, but an extra second multiplier is kept even
        // when NumMults is 1.
        if (numMults > 0 && slot > numMults && x.Mult2 is null) return null;

        if (!KnownMultiplier(source))
        {
            notSupported.Add("MultSqlString" + n + " = " + source);
            return null;
        }
        // A second or third slot with no scope of its own borrows the first slot's scope.
        if (scope == 0 && slot > 1) scope = Num(Raw(c, "IsMultPer"));
        if (scope == 0)
        {
            // A scope of 0 here means none was given at all, so the multiplier would never be
            // counted; it is listed instead of dropped in silence.
            notSupported.Add($"MultSqlString{n} = {source} (no IsMult{n}Per, so it is not counted)");
            return null;
        }
        return new MultRule(source, scope, counts, only, never, onlySections, notMine);
    }

    private static int Num(string s) => int.TryParse(s.Trim(), out var n) ? n : 0;

    private static bool Says(ContestProfile c, string key)
    {
        var v = Raw(c, key).Trim();
        return v.Length > 0
            && !v.Equals("N/A", StringComparison.OrdinalIgnoreCase)
            && !v.Equals("None", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Scores a log under a contest: the sum of the points of its QSOs, the
    /// number of distinct multipliers worked, and the product of the two.
    /// Any rule this cannot apply is listed in <see cref="ContestScore.NotSupported"/>
    /// rather than silently ignored, so the total is never mistaken for complete.
    /// </summary>
    /// <param name="contest">The contest file.</param>
    /// <param name="sections">
    /// The section list for the contest, or <see langword="null"/> when there is
    /// none. Without it every exchange counts as a section multiplier, except
    /// for a SectionInExchange multiplier, which then counts nothing.
    /// </param>
    /// <param name="qsos">The log.</param>
    /// <param name="callInfo">
    /// Resolves a callsign to its country data. <see langword="null"/> when no
    /// country file is loaded, in which case every rule that needs it does not fire.
    /// </param>
    /// <param name="myContinent">
    /// The continent of the user's own callsign, for the "same continent" and
    /// "other continent" rules. Empty turns those off and says so.
    /// </param>
    /// <param name="myCountry">The country of the user's own callsign.</param>
    /// <param name="myCallsign">
    /// The user's own callsign, for the rules that leave out the station's own area.
    /// </param>
    /// <param name="sectionType">The name of the section list the contest uses.</param>
    /// <param name="sectionFeeds">The log field that carries the section, if any.</param>
    public static ContestScore Score(ContestProfile contest, SectionList? sections, IEnumerable<QsoRecord> qsos,
                                     CallInfo? callInfo = null,
                                     string myContinent = "", string myCountry = "", string myCallsign = "",
                                     string sectionType = "", string sectionFeeds = "")
    {
        var notSupported = new List<string>();
        // A section list that is named but missing: say what that does to the count.
        if (sectionType.Trim().Length > 0 && sections is null)
        {
            var secMult = new[] { "MultSqlString", "MultSqlString2", "MultSqlString3" }
                .Any(k => Raw(contest, k).Trim().Equals("SectionInExchange", StringComparison.OrdinalIgnoreCase));
            notSupported.Add($"the section list '{sectionType.Trim()}' was not found, so " +
                             (secMult ? "that multiplier is not counted at all"
                                      : "every exchange counts as a multiplier"));
        }
        var extras = ContestExtras.From(contest);
        notSupported.AddRange(extras.NotSupported);

        // The band-specific points lists: the first whose bands fit the QSO is used.
        var bandPoints = extras.Points
            .Select(t => (t.Bands, ParsePairs(t.Rules, notSupported, "SAPoints"))).ToList();

        var contactPoints = ParsePairs(Raw(contest, "PointsPerContact"), notSupported, "PointsPerContact");
        var countryMults = ParsePairs(Raw(contest, "PointsMultByCountry"), notSupported, "PointsMultByCountry");
        // A single number here is a flat points value per contact, not a list of pairs.
        var perContact = 1;
        var perContactRaw = Raw(contest, "PointsPerContact").Trim();
        if (perContactRaw.Length > 0 && int.TryParse(perContactRaw, out var fixedPoints))
        {
            perContact = fixedPoints;
            // A flat rate clears the pair list, so PointsFor returns that number for every QSO.
            contactPoints.Clear();
        }
        var bandMults = ParsePairs(Raw(contest, "PointsMultByBand"), notSupported, "PointsMultByBand");
        var portableMult = extras.PortableMult;
        // A points table with its own Portable rule decides on its own; the
        // portable factor on top of it would count those QSOs twice.
        var tableKnowsPortable = contactPoints.Concat(bandPoints.SelectMany(t => t.Item2))
            .Any(r => r.Item1.Split('+').Any(x => x.Trim().Equals("Portable", O)));
        if (portableMult > 1 && tableKnowsPortable)
        {
            notSupported.Add("SAPointsMultPortable is set AND the points table has a Portable rule - the factor is ignored, the table decides");
            // Zero turns the factor off, since it only applies when it is above 1.
            portableMult = 0;
        }
        var modeMults = ParsePairs(Raw(contest, "PointsMultByMode"), notSupported, "PointsMultByMode");
        var contMults = ParsePairs(Raw(contest, "PointsMultByContinent"), notSupported, "PointsMultByContinent");
        var catMults = ParsePairs(Raw(contest, "PointsMultByCategory"), notSupported, "PointsMultByCategory");
        var powerMults = ParsePairs(Raw(contest, "PowerMult"), notSupported, "PowerMult");
        var bonus = LoosePairs(Raw(contest, "BonusPoints"));
        var bonusFile = BonusFile(Raw(contest, "BonusPoints2"), contest, notSupported);
        var timeWindow = TimeWindow(Raw(contest, "PointsMultAtTimeGMT"), notSupported, "PointsMultAtTimeGMT");
        var timeWindowLocal = TimeWindow(Raw(contest, "PointsMultAtTimeLocal"), notSupported, "PointsMultAtTimeLocal");
        // The station's own power class is read once, not once per QSO.
        var ownPower = (contest.CatPower ?? "").Trim();

        (string Country, string Continent, string Cqz)? mine =
            myCallsign.Trim().Length > 0 ? callInfo?.Invoke(myCallsign) : null;
        var mults = new MultRule?[Slots];
        for (var i = 0; i < Slots; i++) mults[i] = BuildMult(contest, extras, i + 1, mine, myCallsign, notSupported);
        // A zone contest with no second multiplier of its own counts the zone there.
        if (mults[1] is null && Raw(contest, "CQZoneMultContest").Trim().Equals("True", StringComparison.OrdinalIgnoreCase))
        {
            var system = Raw(contest, "ZoneType").Trim().Equals("IARU", StringComparison.OrdinalIgnoreCase);
            var scope = Num(Raw(contest, "IsMult2Per"));
            if (scope == 0) scope = Num(Raw(contest, "IsMultPer"));
            if (scope > 0)
                mults[1] = new MultRule(system ? "IARUZONE" : "CQZONE", scope, true,
                    new List<string>(), new List<string>(), new List<string>(), false);
        }
        if (myContinent.Trim().Length == 0
            && contactPoints.Any(r => r.Item1.Equals("SameContinent", O) || r.Item1.Equals("OtherContinent", O)))
            notSupported.Add("your own continent is unknown — fill in Station setup");
        if (myCountry.Trim().Length == 0
            && contactPoints.Any(r => r.Item1.Equals("MyCountry", O)))
            notSupported.Add("your own country is unknown — fill in Station setup");

        // IsWorkable: which stations may be worked at all.
        var workable = Raw(contest, "IsWorkable").Trim();
        var notWorkable = 0;

        var dupeType = contest.DupeType;
        var dupeMinute = Num(Raw(contest, "DupeSqlString"));
        var dupeMinutesAgo = MinutesAgo(Raw(contest, "DupeQSOMinutesAgo"), notSupported);
        var lastByKey = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        var seenKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var scored = new List<ScoredQso>();
        // Each multiplier slot's own worked set.
        var multiSeen = new HashSet<string>[Slots];
        for (var i = 0; i < Slots; i++) multiSeen[i] = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Every new multiplier value, in the order it was worked.
        var inOrder = new List<string>();
        var total = 0;
        // The callsigns that have already had their BonusPoints2 bonus.
        var bonusGiven = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // QSOs are scored in time order so the first contact with a key is the one that counts and
        // later ones are dupes; a QSO with no time sorts first.
        foreach (var q in qsos.OrderBy(q => q.QsoDateTime ?? DateTime.MinValue))
        {
            var info = callInfo?.Invoke(q.Callsign);

            // A contact off the workable list scores nothing and never reaches
            // the dupe check, so a repeat of it is not a dupe either.
            if (workable.Length > 0 && !IsWorkable(workable, info, myCountry, myContinent))
            {
                notWorkable++;
                scored.Add(new ScoredQso(q, 0, false, "", false));
                // Such a QSO is never entered into the dupe set, so a later contact with the same
                // station is judged on its own.
                continue;
            }

            var key = DupeKey(q, dupeType) + DupeExtra(q, dupeMinute, sections);
            // Type 4 never makes a dupe, but the key is still added so the seen set stays the same
            // for the other types.
            var isDupe = dupeType != 4 && !seenKeys.Add(key);

            // A repeat after DupeQSOMinutesAgo minutes counts again.
            if (isDupe && dupeMinutesAgo > 0 && When(q) is { } when)
            {
                // The time is measured from the last counted contact with this key, not from the
                // dupe itself; with a 30 minute window, contacts at 10:00, 10:20 and 10:35 count
                // the first and third.
                if (lastByKey.TryGetValue(key, out var prev) && (when - prev).TotalMinutes >= dupeMinutesAgo)
                    isDupe = false;
            }
            // Only a counted contact moves the window start, so a run of dupes cannot keep pushing
            // the next counted repeat further away.
            if (!isDupe && When(q) is { } seenAt) lastByKey[key] = seenAt;

            if (isDupe)
            {
                scored.Add(new ScoredQso(q, 0, false, "", true));
                continue;
            }

            var rules = contactPoints;
            var fromBandList = false;
            foreach (var (bands, pairs) in bandPoints)
            {
                // A points list with no bands fits every band, so it catches every QSO that
                // earlier lists did not take.
                if (bands.Count == 0 || bands.Any(b => b.Equals(q.Band, O))) { rules = pairs; fromBandList = true; break; }
            }
            var pts = PointsFor(q, info, rules, perContact, myContinent, myCountry,
                area => extras.InArea(area, q.Callsign, info?.Cqz ?? ""));
            if (countryMults.Count > 0 && info is { } info3)
                foreach (var (tok, val) in countryMults)
                    if (MatchesCountry(tok, info3, myCountry) && int.TryParse(val, out var p3)) { pts *= p3; break; }
            // The per-band multiplier applies only where no band-specific points list was used.
            if (!fromBandList)
                foreach (var (token, value) in bandMults)
                    if (MatchesBand(token, q.Band) && int.TryParse(value, out var b2)) { pts *= b2; break; }
            foreach (var (token, value) in modeMults)
                if (MatchesMode(token, q.Mode) && int.TryParse(value, out var mm)) { pts *= mm; break; }
            foreach (var (token, value) in contMults)
                if (MatchesContinent(token, info?.Continent ?? "", myContinent) && int.TryParse(value, out var mm)) { pts *= mm; break; }
            // PointsMultByCategory and PowerMult are both keyed on the station's own power class.
            foreach (var (token, value) in catMults.Concat(powerMults))
                if (MatchesPower(token, ownPower) && int.TryParse(value, out var mm)) { pts *= mm; break; }
            if (portableMult > 1 && IsPortable(q.Callsign)) pts *= portableMult;
            // A window with End below Start wraps past midnight; for example 2200 to 0200 covers
            // 2300 and 0100.
            if (timeWindow is { } w && InWindow(q.Date, q.Time, w, local: false)) pts *= w.Mult;
            if (timeWindowLocal is { } wl && InWindow(q.Date, q.Time, wl, local: true)) pts *= wl.Mult;
            var value1 = new string[Slots];
            var isMult = new bool[Slots];
            for (var i = 0; i < Slots; i++)
            {
                if (mults[i] is not { } rule) continue;
                var value = MultiplierValue(q, info, rule.Source, sections, sectionFeeds);
                // Where the contest splits countries into call areas, the call
                // area stands in for the country.
                if (value.Length > 0 && extras.CallAreas.Count > 0
                    && (rule.Source.Equals("CountryPrefix", O) || rule.Source.Equals("Country", O)))
                    if (CallArea.For(q.Callsign, info?.Cqz ?? "", extras.CallAreas) is { Length: > 0 } area)
                        value = area;
                // A value the rule does not allow is cleared, so the QSO is neither a new
                // multiplier nor shown with one.
                if (value.Length > 0 && !rule.Allows(q, info, myCountry)) value = "";
                value1[i] = value;
                if (value.Length == 0) continue;
                var scopedValue = rule.Scope switch
                {
                    1 => value + "|" + q.Band,
                    2 => value + "|" + q.Mode,
                    3 => $"{value}|{q.Band}|{q.Mode}",
                    _ => value,
                };
                // The multiplier flag is set only for the first QSO that adds the scoped value, so
                // each distinct value is counted once per slot; the unscoped value goes to the
                // worked list.
                if ((isMult[i] = multiSeen[i].Add(scopedValue))) inOrder.Add(value);
            }
            // Bonus runs after the multiplier slots so IsMult1 and IsMult2 targets see this QSO's
            // own flags; a "*" bonus multiplies the points already multiplied.
            pts = ApplyBonus(pts, q, info, bonus, isMult[0], isMult[1]);
            // BonusPoints2: one bonus for a callsign listed in the file.
            if (bonusFile.Points != 0 && bonusFile.Set.Contains(q.Callsign.Trim())
                && bonusGiven.Add(q.Callsign.Trim()))
                pts += bonusFile.Points;
            scored.Add(new ScoredQso(q, pts, isMult[0], value1[0] ?? "", false, isMult[1], value1[1] ?? "", isMult[2], value1[2] ?? ""));
            total += pts;
        }

        if (notWorkable > 0)
            notSupported.Add($"IsWorkable = {workable}: {notWorkable} QSO(s) in the log do not count");

        // A slot with no rule still adds its flags, but those flags are never set because the loop
        // skips empty slots; a rule with Counts false keeps its flags on the QSOs but adds nothing
        // here.
        var multipliers =
            (mults[0]?.Counts ?? true ? scored.Count(d => d.IsMultiplier) : 0)
          + (mults[1]?.Counts ?? true ? scored.Count(d => d.IsMultiplier2) : 0)
          + (mults[2]?.Counts ?? true ? scored.Count(d => d.IsMultiplier3) : 0);
        // The total is widened to long before the product so a large log cannot overflow int; with
        // no multipliers the total counts once, for example 250 points and 0 multipliers give 250,
        // not 0.
        return new ContestScore(scored.Count, total, multipliers,
            (long)total * Math.Max(multipliers, 1), notSupported, inOrder, scored);
    }

    /// <summary>
    /// IsWorkable: Any, MyCountryOnly, ExceptMyCountry, MyContinentOnly, a
    /// continent followed by "only", or a list. Against the station's own
    /// country and continent, or against an explicit list. An unknown station
    /// is always workable.
    /// </summary>
    private static bool IsWorkable(string rule,
                                   (string Country, string Continent, string Cqz)? info,
                                   string myCountry, string myContinent)
    {
        var r = rule.Trim();
        if (r.Length == 0 || r.Equals("Any", O)) return true;
        if (info is not { } i) return true;
        if (r.Equals("MyCountryOnly", O)) return i.Country.Equals(myCountry, O);
        if (r.Equals("ExceptMyCountry", O)) return !i.Country.Equals(myCountry, O);
        if (r.Equals("MyContinentOnly", O)) return i.Continent.Equals(myContinent, O);
        // "ASIA only" is read as AS; a word before "only" that is no continent falls through to
        // the list test.
        if (r.EndsWith("only", O) && r[..^4].Trim() is { } co
            && (co.Equals("ASIA", O) ? "AS" : co) is { } c && Continents.Contains(c))
            return i.Continent.Equals(c, O);
        var list = ListOf(r);
        // An empty list after splitting lets every station through.
        return list.Count == 0 || list.Any(t => t.Equals(i.Cqz, O));
    }

    /// <summary>
    /// The part the DupeSqlString setting adds to the dupe key: 1 the exchange
    /// when it is on the section list, 2 the exchange, 3 the mode, 4 the locator.
    /// </summary>
    private static string DupeExtra(QsoRecord q, int kind, SectionList? sections) => kind switch
    {
        1 => "|" + (sections is not null && sections.Contains(q.ReceivedExchange.Trim())
                        ? q.ReceivedExchange.Trim().ToUpperInvariant() : ""),
        2 => "|" + q.ReceivedExchange.Trim().ToUpperInvariant(),
        3 => "|" + q.Mode.Trim().ToUpperInvariant(),
        4 => "|" + q.Locator.Trim().ToUpperInvariant(),
        _ => "",
    };

    /// <summary>
    /// DupeQSOMinutesAgo: minutes, or "minutes,..." - only the minutes count
    /// here. Zero (or none given) is no window at all.
    /// </summary>
    private static int MinutesAgo(string spec, List<string> notSupported)
    {
        spec = spec.Trim();
        if (spec.Length == 0 || spec.Equals("N/A", O)) return 0;
        if (int.TryParse(spec.Split(',')[0].Trim(), out var n) && n > 0) return n;
        notSupported.Add("DupeQSOMinutesAgo: " + spec);
        return 0;
    }

    /// <summary>The QSO's own start time, in UTC.</summary>
    private static DateTime? When(QsoRecord q) =>
        DateTime.TryParse(q.Date + " " + q.Time, CultureInfo.InvariantCulture,
                          DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var dt) ? dt : null;

    /// <summary>
    /// The dupe key for the configured duplicate check: callsign alone (1),
    /// callsign, band and mode (3), otherwise callsign and band. Type 4 never
    /// makes a dupe; the caller handles that.
    /// </summary>
    private static string DupeKey(QsoRecord q, int dupeType) => dupeType switch
    {
        1 => q.Callsign.Trim().ToUpperInvariant(),
        3 => q.Callsign.Trim().ToUpperInvariant() + "|" + q.Band + "|" + q.Mode,
        _ => q.Callsign.Trim().ToUpperInvariant() + "|" + q.Band,
    };

    private sealed record MultRule(string Source, int Scope, bool Counts, IReadOnlyList<string> Only,
                                   IReadOnlyList<string> Never, IReadOnlyList<string> OnlySections, bool NotMine)
    {
        public bool Allows(QsoRecord q, (string Country, string Continent, string Cqz)? info, string myCountry)
        {
            var country = info?.Cqz ?? "";
            var continent = info?.Continent ?? "";
            // CountMultOnlyFor* / DoNotCountMultOnlyFor*: the areas that must -
            // or must not - hold the callsign.
            if (Only.Count > 0 && !ContestExtras.Matches(Only, q.Callsign, country, continent)) return false;
            if (Never.Count > 0 && ContestExtras.Matches(Never, q.Callsign, country, continent)) return false;
            // CountMultOnlyForSec: only these sections count.
            if (OnlySections.Count > 0
                && !OnlySections.Any(v => v.Equals(q.ReceivedExchange.Trim(), StringComparison.OrdinalIgnoreCase)))
                return false;
            // DoNotCountMeAsMult: a station in the user's own country is not a multiplier.
            if (NotMine && myCountry.Trim().Length > 0
                && (info?.Country ?? "").Equals(myCountry.Trim(), O)) return false;
            return true;
        }
    }

    private static int PointsFor(QsoRecord q, (string Country, string Continent, string Cqz)? info,
                                 List<(string Token, string Value)> rules, int flat,
                                 string myContinent, string myCountry,
                                 Func<string, bool>? inArea = null)
    {
        // With no rules, or no rule that fits, the flat rate is used.
        if (rules.Count == 0) return flat;
        var ex = q.ReceivedExchange.Trim();
        var cont = info?.Continent ?? "";
        var same = cont.Length > 0 && myContinent.Length > 0 && cont.Equals(myContinent, StringComparison.OrdinalIgnoreCase);
        bool Term(string t)
        {
            // A band or mode name only matches its own field, so such a token never falls through
            // to the country test.
            if (Bands.Contains(t) && t.Equals(q.Band, StringComparison.OrdinalIgnoreCase)) return true;
            if (Modes.Contains(t) && t.Equals(q.Mode, StringComparison.OrdinalIgnoreCase)) return true;
            if (t.StartsWith("ExchIs_", StringComparison.OrdinalIgnoreCase) && !t.Equals("ExchIs_Empty", O)
                && ex.Length > 0 && t[7..].Equals(ex, StringComparison.OrdinalIgnoreCase)) return true;
            if (t.Equals("ExchIs_Empty", O) && ex.Length == 0) return true;
            if (t.Equals("ExchIsNum", O) && ex.Length > 0 && ex.All(char.IsDigit)) return true;
            if (t.Equals("ExchIsNotNum", O) && ex.Length > 0 && !ex.All(char.IsDigit)) return true;
            // Any exchange at all.
            if (t.Equals("Exch", O) && ex.Length > 0) return true;
            // Area_<name>: the callsign is in that area.
            if (t.StartsWith("Area_", O) && inArea is not null && inArea(t[5..])) return true;
            // Portable is a callsign ending in /P, /M, /AM or /MM; anything else is fixed.
            if (t.Equals("Portable", O) && IsPortable(q.Callsign)) return true;
            if (t.Equals("Fixed", O) && !IsPortable(q.Callsign)) return true;
            // The continent and country terms need country data; without it they never hold.
            if (!info.HasValue) return false;
            if (t.Equals("SameContinent", O) && same) return true;
            if (t.Equals("OtherContinent", O) && !same && cont.Length > 0) return true;
            if (Continents.Contains(t) && t.Equals(cont, O)) return true;
            return MatchesCountry(t, info.Value, myCountry);
        }
        // A rule "T1+T2": every term must hold; the value is a number or "*"
        // (the exchange taken as the points). The first rule that fits wins.
        foreach (var (tokens, value) in rules)
        {
            if (!tokens.Split('+').All(part => Term(part.Trim()))) continue;
            if (int.TryParse(value, out var n)) return n;
            // "*" takes the exchange as points only when it is a whole number; otherwise the
            // search goes on to the next rule.
            if (value.Trim() == "*" && int.TryParse(ex, out var e)) return e;
        }
        return flat;
    }

    // A callsign ending in /P, /M, /AM or /MM.
    private static bool IsPortable(string callsign)
    {
        var c = (callsign ?? "").Trim();
        var i = c.LastIndexOf('/');
        // A slash as the last character is not a portable suffix.
        return i >= 0 && i < c.Length - 1
            && c[(i + 1)..].Trim().ToUpperInvariant() is "P" or "M" or "AM" or "MM";
    }

    private static bool MatchesBand(string token, string band)
    {
        // A band name is compared as a name; only a token that is not a band name is read as MHz,
        // so 14.2 means 20m.
        if (Bands.Contains(token)) return token.Equals(band, StringComparison.OrdinalIgnoreCase);
        // A number is a frequency in MHz and means the band it is in.
        return double.TryParse(token, NumberStyles.Float, CultureInfo.InvariantCulture, out var mhz)
            && BandOf(mhz).Equals(band, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// MHz to band name; a frequency outside every band gives an empty string.
    /// </summary>
    private static string BandOf(double mhz) => mhz switch
    {
        >= 0.13  and <= 0.14 => "2200m",
        >= 1.7   and <= 2.1  => "160m",
        >= 3.4   and <= 4.1  => "80m",
        >= 5.2   and <= 5.5  => "60m",
        >= 6.9   and <= 7.4  => "40m",
        >= 10.0  and <= 10.2 => "30m",
        >= 13.9  and <= 14.4 => "20m",
        >= 18.0  and <= 18.2 => "17m",
        >= 20.9  and <= 21.5 => "15m",
        >= 24.8  and <= 25.0 => "12m",
        >= 27.9  and <= 30.0 => "10m",
        >= 49.0  and <= 55.0 => "6m",
        >= 69.0  and <= 71.0 => "4m",
        >= 143.0 and <= 149.0 => "2m",
        >= 429.0 and <= 441.0 => "70cm",
        _ => "",
    };

    private static bool MatchesMode(string token, string mode)
    {
        // The same mode name always matches; otherwise the phone and digital families do.
        var tokenFamily = token.Trim();
        var qsoFamily = (mode ?? "").Trim();
        if (tokenFamily.Equals(qsoFamily, O)) return true;
        var tSSB = tokenFamily is "SSB" or "USB" or "LSB" or "PH" or "PHONE";
        var mSSB = qsoFamily is "SSB" or "USB" or "LSB" or "PH" or "PHONE";
        if (tSSB && mSSB) return true;
        var tDigit = tokenFamily is "DIGI" or "DIGITAL";
        // Only a DIGI or DIGITAL token matches the digital modes; a token of FT8 matches FT8
        // alone.
        var mDigit = qsoFamily is "RTTY" or "DIGI" or "MFSK" or "JT65" or "JTTY" or "PSK" or "FT8" or "FT4" or "DIGITAL";
        return tDigit && mDigit;
    }

    /// <summary>
    /// MyContinent / OtherContinent are relative to the user's own continent;
    /// otherwise the token is a continent code. A QSO whose continent is
    /// unknown matches nothing.
    /// </summary>
    private static bool MatchesContinent(string token, string his, string mine)
    {
        var t = token.Trim();
        // An unknown continent matches nothing, even OtherContinent.
        if (his.Length == 0) return false;
        if (t.Equals("MyContinent", O)) return mine.Length > 0 && his.Equals(mine, O);
        if (t.Equals("OtherContinent", O)) return mine.Length > 0 && !his.Equals(mine, O);
        return Continents.Contains(t) && t.Equals(his, O);
    }

    /// <summary>
    /// Whether a category token names the station's own power class; LP and
    /// LOW, HP and HIGH are the same class.
    /// </summary>
    private static bool MatchesPower(string token, string mine)
    {
        var tok = token.Trim();
        var own = mine.Trim();
        if (own.Length == 0) return false;
        if (tok.Equals(own, O)) return true;
        return (tok.Equals("LP", O) && own.Equals("LOW", O))
            || (tok.Equals("HP", O) && own.Equals("HIGH", O))
            || (tok.Equals("LOW", O) && own.Equals("LP", O))
            || (tok.Equals("HIGH", O) && own.Equals("HP", O));
    }

    /// <summary>PointsMultAtTime: start,end,multiplier, the times as HHMM.</summary>
    private static (int Start, int End, int Mult)? TimeWindow(string spec, List<string> notSupported, string what)
    {
        spec = spec.Trim();
        if (spec.Length == 0 || spec.Equals("N/A", O)) return null;
        var p = spec.Split(',').Select(x => x.Trim()).Where(x => x.Length > 0).ToList();
        if (p.Count == 3 && int.TryParse(p[0], out var s) && int.TryParse(p[1], out var e) && int.TryParse(p[2], out var m))
            return (s, e, m);
        notSupported.Add(what + ": " + spec);
        return null;
    }

    private static bool InWindow(string date, string time, (int Start, int End, int Mult) w, bool local)
    {
        if (!DateTime.TryParse(date + " " + time, CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var dt)) return false;
        // The local window converts the UTC time to the clock of this machine.
        var t = (local ? dt.ToLocalTime() : dt);
        var hhmm = t.Hour * 100 + t.Minute;
        // Both ends are inclusive; the times are HHMM as numbers, so 0930 is 930.
        return w.Start <= w.End ? hhmm >= w.Start && hhmm <= w.End   // a window past midnight wraps
                                : hhmm >= w.Start || hhmm <= w.End;
    }

    // BonusPoints: pairs of target and points. The target is a callsign, a "/"
    // suffix, IsMult1/IsMult2 for a new multiplier, or a country; a value with a
    // leading "*" multiplies instead of adding. The first match applies.
    private static int ApplyBonus(int p, QsoRecord q, (string Country, string Continent, string Cqz)? info,
                                  List<(string, string)> bonus, bool isMult1 = false, bool isMult2 = false)
    {
        if (bonus.Count == 0) return p;
        var mycall = q.Callsign.Trim().ToUpperInvariant();
        foreach (var (pref, pts) in bonus)
        {
            var target = pref.Trim();
            var match = target.Equals(mycall, O)
                     || (target.StartsWith("/") && mycall.EndsWith(target, O))
                     || (target.Equals("IsMult1", O) && isMult1)
                     || (target.Equals("IsMult2", O) && isMult2)
                     || (info.HasValue && target.Equals(info.Value.Cqz, O));
            if (!match) continue;
            var v = pts.Trim();
            var mult = v.StartsWith("*");
            // A leading "+" or "*" is stripped before parsing; a value that does not parse lets
            // the next entry be tried.
            if (int.TryParse(v.TrimStart('+', '*').Trim(), out var n))
                return mult ? p * n : p + n;
        }
        return p;
    }

    /// <summary>
    /// BonusPoints2: "Amount,File" - [Amount] points for a callsign named in
    /// the file, once. The file is looked for in the contest file's folder
    /// first, then in the default folder.
    /// </summary>
    private static (int Points, HashSet<string> Set) BonusFile(string spec, ContestProfile c, List<string> notSupported)
    {
        var empty = (0, new HashSet<string>(StringComparer.OrdinalIgnoreCase));
        spec = spec.Trim();
        if (spec.Length == 0 || spec.Equals("N/A", O)) return empty;
        var p = spec.Split(',').Select(x => x.Trim()).Where(x => x.Length > 0).ToList();
        if (p.Count != 2 || !int.TryParse(p[0], out var amount))
        {
            notSupported.Add("BonusPoints2: " + spec);
            return empty;
        }
        var folder = AppSettings.DefaultCtdFolder;
        var dir = CtdFile.FolderOf(folder, c.SourceFile);
        var path = new[] { Path.Combine(dir, p[1]), Path.Combine(folder, p[1]) }
                   .FirstOrDefault(File.Exists);
        if (path is null)
        {
            notSupported.Add($"BonusPoints2: '{p[1]}' was not found");
            return empty;
        }
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            foreach (var line in File.ReadAllLines(path))
            {
                var t = line.Trim();
                // Lines starting with ";" or "'" are comments; only the first word of a line is
                // the callsign.
                if (t.Length > 0 && t[0] != ';' && t[0] != '\'')
                    set.Add(t.Split(',', ' ')[0].Trim());
            }
        }
        catch
        {
            notSupported.Add($"BonusPoints2: '{p[1]}' could not be read");
            return empty;
        }
        return (amount, set);
    }

    // "Target,Points,Target,Points,...".
    private static List<(string Prefix, string Points)> LoosePairs(string spec)
    {
        var pairs = new List<(string, string)>();
        spec = spec.Trim();
        if (spec.Length == 0 || spec.Equals("N/A", O)) return pairs;
        var p = spec.Split(',').Select(x => x.Trim()).Where(x => x.Length > 0).ToList();
        // A last target with no points is left out without a note.
        for (var i = 0; i + 1 < p.Count; i += 2) pairs.Add((p[i], p[i + 1]));
        return pairs;
    }

    // "MyCountry" in a country list means the user's own country.
    private static bool MatchesCountry(string token, (string Country, string Continent, string Cqz) info, string myCountry) =>
        token.Equals("MyCountry", O) ? info.Country.Equals(myCountry, O) : token.Equals(info.Cqz, O);

    private static bool KnownMultiplier(string source) =>
        Sources.Contains(source.Trim()) || ContinentCountry(source) is not null || source.Equals("N/A", O);

    private static readonly HashSet<string> Bands = new(StringComparer.OrdinalIgnoreCase)
    {
        "2200m", "160m", "80m", "60m", "40m", "30m", "20m", "17m", "15m", "12m", "11m",
        "10m", "6m", "4m", "2m", "1.25m", "70cm", "33cm", "23cm", "13cm",
    };

    private static readonly HashSet<string> Modes = new(StringComparer.OrdinalIgnoreCase)
    {
        "CW", "SSB", "PH", "PHONE", "RTTY", "DIGI", "FM", "AM", "FT8", "FT4", "PSK",
    };

    private static readonly HashSet<string> Continents = new(StringComparer.OrdinalIgnoreCase)
    {
        "EU", "NA", "SA", "AS", "AF", "OC", "AN",
    };

    // The multiplier sources this can count.
    private static readonly HashSet<string> Sources = new(StringComparer.OrdinalIgnoreCase)
    {
        "Section", "SectionInExchange", "Exchange", "Country", "CountryPrefix",
        "CallSign", "Grid", "Grid6", "WpxPrefix", "WPXPREFIX", "CQZONE", "IARUZONE",
        "2LPREFIX", "LASTLETTER", "FIELD",
    };

    // "EU_Country" and the like: the continent whose countries alone count.
    private static string? ContinentCountry(string source)
    {
        var t = source.Trim();
        var u = t.IndexOf('_');
        if (u <= 0 || !t[(u + 1)..].Equals("Country", O)) return null;
        var name = t[..u];
        return Continents.Contains(name) ? name.ToUpperInvariant() : null;
    }

    // A zone is a positive number; anything else is no zone.
    private static string Zone(string raw)
        => int.TryParse(raw?.Trim(), out var z) && z > 0 ? z.ToString() : "";

    private static string MultiplierValue(QsoRecord q, (string Country, string Continent, string Cqz)? info, string source,
                                          SectionList? sections, string sectionFeeds = "")
    {
        var ex = q.ReceivedExchange.Trim();
        // The log field named by sectionFeeds carries the section and outranks
        // the exchange.
        if (sectionFeeds.Length > 0 && (source.Equals("Section", O) || source.Equals("SectionInExchange", O)))
        {
            var sec = ContestState.OwnFieldValue(q, sectionFeeds);
            if (sec is { Length: > 0 })
            {
                if (sections is not null && !sections.Contains(sec)) return "";
                return sec.ToUpperInvariant();
            }
        }
        // Section / Exchange: the exchange itself, checked against the section
        // list where there is one.
        if (source.Equals("Section", O) || source.Equals("Exchange", O))
        {
            if (sections is null || sections.Contains(ex)) return ex;
            return "";
        }
        // SectionInExchange: the first word of the exchange that is on the
        // section list; without a list nothing counts.
        if (source.Equals("SectionInExchange", O))
        {
            if (sections is null) return "";
            foreach (var word in ex.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))
                if (sections.Contains(word)) return word.ToUpperInvariant();
            return "";
        }
        // Country and CountryPrefix count the same thing.
        if (source.Equals("Country", O) || source.Equals("CountryPrefix", O)) return info?.Cqz ?? "";
        if (source.Equals("CallSign", O)) return q.Callsign.Trim().ToUpperInvariant();
        if (source.Equals("Grid", O))
        {
            var g = q.Locator.Trim().ToUpperInvariant();
            return g.Length >= 4 ? g[..4] : "";
        }
        if (source.Equals("Grid6", O))
        {
            var g = q.Locator.Trim().ToUpperInvariant();
            // Six or fewer characters are kept whole, so a five-character locator stays five
            // characters long.
            return g.Length >= 4 ? (g.Length <= 6 ? g : g[..6]) : "";
        }
        if (source.Equals("WpxPrefix", O) || source.Equals("WPXPREFIX", O)) return ContestExtras.WpxPrefix(q.Callsign);
        // A zone of 0 is no zone.
        if (source.Equals("CQZONE", O)) return Zone(q.CqZone);
        if (source.Equals("IARUZONE", O)) return Zone(q.ItuZone);
        if (source.Equals("2LPREFIX", O))
        {
            var pref = ContestExtras.WpxPrefix(q.Callsign);
            return pref.Length < 2 ? pref : pref[..2];
        }
        // The callsign's last letter, with everything after the first "/" left off.
        if (source.Equals("LASTLETTER", O))
        {
            var callsign = q.Callsign.Trim().ToUpperInvariant();
            var slash = callsign.IndexOf('/');
            // A slash at position 0 is not cut, so the whole callsign is searched.
            if (slash > 0) callsign = callsign[..slash];
            for (var i = callsign.Length - 1; i >= 0; i--)
                if (char.IsLetter(callsign[i])) return callsign[i].ToString();
            return "";
        }
        // The locator's field: its first two letters.
        if (source.Equals("FIELD", O))
        {
            var g = q.Locator.Trim().ToUpperInvariant();
            return g.Length >= 2 ? g[..2] : "";
        }
        // A country, but only one in that continent; a QSO outside it is not a multiplier.
        if (ContinentCountry(source) is { } continent)
            return info?.Continent.Equals(continent, O) == true ? info.Value.Cqz : "";
        return "";
    }

    private static string Raw(ContestProfile c, string key) => c.Raw.TryGetValue(key, out var v) ? v : "";

    // "Token1,Points1,Token2,Points2,..." - a single number means a flat rate.
    private static List<(string Token, string Value)> ParsePairs(string spec, List<string> notSupported, string what)
    {
        var pairs = new List<(string, string)>();
        spec = spec.Trim();
        if (spec.Length == 0) return pairs;
        // A single number is handled by the caller as a flat rate and gives no pairs here.
        if (int.TryParse(spec, out _)) return pairs; // a flat per-QSO rate - nothing to list
        if (spec.Contains(';'))
        {
            // A distance table is not supported.
            notSupported.Add(what + ": distance table");
            return pairs;
        }
        var p = spec.Split(',').Select(x => x.Trim()).Where(x => x.Length > 0).ToList();
        for (var i = 0; i + 1 < p.Count; i += 2)
        {
            var band = p[i];
            var points = p[i + 1];
            // A pair whose points are neither a number nor "*" is listed and skipped; the next
            // pair is still read.
            if (!int.TryParse(points, out _) && points != "*") { notSupported.Add($"{what}: {band}, {points}"); continue; }
            pairs.Add((band, points));
        }
        // An odd count leaves the last token with no value; it is dropped and noted.
        if (p.Count % 2 != 0) notSupported.Add(what + ": odd number of terms");
        return pairs;
    }

    /// <summary>
    /// Resolves a callsign to its country data, so scoring needs no knowledge
    /// of the country file.
    /// </summary>
    public delegate (string Country, string Continent, string Cqz)? CallInfo(string callsign);

    public static string NewMultiplierFor(ContestProfile contest, IEnumerable<QsoRecord> log,
                                          string callsign, string band, string mode,
                                          CallInfo? callInfo = null, string myCallsign = "")
    {
        var callsign2 = (callsign ?? "").Trim();
        if (callsign2.Length == 0) return "";
        var extras = ContestExtras.From(contest);
        (string Country, string Continent, string Cqz)? mine =
            myCallsign.Trim().Length > 0 ? callInfo?.Invoke(myCallsign) : null;
        var notSupported = new List<string>();
        // The callsign as if logged now on the given band and mode, checked
        // against the log that does not hold it yet.
        var probe = new QsoRecord { Callsign = callsign2, Band = band, Mode = mode };
        // Only the first two slots are checked here, unlike scoring, which has three.
        foreach (var slot in new[] { 1, 2 })
        {
            var rule = BuildMult(contest, extras, slot, mine, myCallsign, notSupported);
            if (rule is null) continue;
            // Only a multiplier that follows from the callsign alone can be
            // judged before the QSO is logged.
            if (!FromCallsignAlone(rule.Source)) continue;
            var probeInfo = callInfo?.Invoke(callsign2);
            // No section list is passed, since only callsign-based sources get this far and they
            // do not use it.
            var v = MultiplierValue(probe, probeInfo, rule.Source, null);
            if (v.Length == 0) continue;
            if (extras.CallAreas.Count > 0
                && (rule.Source.Equals("CountryPrefix", O) || rule.Source.Equals("Country", O)))
                if (CallArea.For(callsign2, probeInfo?.Cqz ?? "", extras.CallAreas) is { Length: > 0 } ar)
                    v = ar;
            // The rule's own filters drop a callsign that could never count, before the log is
            // searched.
            if (!rule.Allows(probe, probeInfo, mine?.Country ?? "")) continue;
            var val = Scoped(v, band, mode, rule.Scope); // the multiplier slot's own scope
            var worked = false;
            foreach (var q2 in log)
            {
                var i2 = callInfo?.Invoke(q2.Callsign);
                var qv = MultiplierValue(q2, i2, rule.Source, null);
                if (qv.Length > 0 && extras.CallAreas.Count > 0
                    && (rule.Source.Equals("CountryPrefix", O) || rule.Source.Equals("Country", O)))
                    if (CallArea.For(q2.Callsign, i2?.Cqz ?? "", extras.CallAreas) is { Length: > 0 } ar2)
                        qv = ar2;
                // The log entry's value is scoped with its own band and mode, so a per-band
                // multiplier worked on 20m is still new on 40m.
                if (qv.Length > 0 && Scoped(qv, q2.Band, q2.Mode, rule.Scope).Equals(val, O))
                { worked = true; break; }
            }
            // The first slot with an unworked value answers; a later slot is not checked.
            if (!worked) return v;
        }
        return "";
    }

    // The multiplier value is the same for any contact with the same callsign,
    // whatever the QSO's other fields say.
    private static bool FromCallsignAlone(string source)
        => source.Equals("Country", O) || source.Equals("CountryPrefix", O)
        || source.Equals("WpxPrefix", O) || source.Equals("CallSign", O);
    private static string Scoped(string value, string band, string mode, int scope) => scope switch
    {
        1 => value + "|" + band, // per band
        2 => value + "|" + mode, // per mode
        3 => $"{value}|{band}|{mode}", // per band and mode
        _ => value,              // once per contest
    };
}
