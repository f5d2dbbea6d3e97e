namespace ShackAssistant.Helpers.Awards
{
    using global::ShackAssistant.Models;
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// The catalogue of reference awards: POTA, WWFF, SOTA and IOTA, as hunter and activator boards.
    /// Each award counts one thing - the references you worked: POTA parks, WWFF references, SOTA summits, IOTA groups.
    /// Names, regions, DXCC entities and summit points come from the reference lists (RefLists), so they
    /// show only once those lists are on this PC.
    /// </summary>
    public static class RefAwards
    {
        /// <summary>
        /// These are the award columns: the HF bands plus 2m and 70cm.
        /// </summary>
        private static readonly string[] Bands = [.. AwardCatalog.HfBands, "2m", "70cm"];

        /// <summary>The IOTA continent codes and names.</summary>
        private static readonly Dictionary<string, string> IotaContinentNames = new()
        {
            ["AF"] = "Africa",
            ["AN"] = "Antarctica",
            ["AS"] = "Asia",
            ["EU"] = "Europe",
            ["NA"] = "North America",
            ["OC"] = "Oceania",
            ["SA"] = "South America",
        };

        /// <summary>The seven IOTA continents.</summary>
        private static readonly string[] IotaContinents = ["AF", "AN", "AS", "EU", "NA", "OC", "SA"];

        /// <summary>The references inside a QSO's references field.</summary>
        private static IEnumerable<string> RefsOf(QsoRecord r, RefProgram p, bool mine)
        {
            // Activator boards read the station's own reference through MyRefs. Any program other
            // than POTA, WWFF or SOTA reads the IOTA field.
            var field = mine ? MyRefs.Get(r, p) : p switch
            {
                RefProgram.Pota => r.PotaRef,
                RefProgram.Wwff => r.WwffRef,
                RefProgram.Sota => r.SotaRef,
                _ => r.IotaRef,
            };
            // References are split, made bare and upper-cased, so one given twice or in another
            // case counts once for the QSO. Empty pieces are dropped.
            return Refs.Split(field).Select(x => Refs.Bare(x).ToUpperInvariant()).Where(x => x.Length > 0).Distinct();
        }

        /// <summary>The region a reference belongs to: the Region tab groups by it.</summary>
        public static (string Key, string Name) RegionOf(RefProgram p, string reference, DxccHelper? dx)
        {
            // Codes of 0 or less give no name. Without a DxccHelper, or without a name from it,
            // "Entity N" is used.
            string Entity(int code) => code > 0 ? (dx?.EntityName($"{code}") ?? $"Entity {code}") : "";
            var refData = RefLists.Get(p)?.ByRef.GetValueOrDefault(reference);
            if (p == RefProgram.Sota)
            {
                // The association is the part before '/', so "G/LD-001" gives "G". The "S" key
                // prefix keeps it apart from the "D" and "P" keys.
                var summit = reference.Split('/')[0];
                // When the entity name matches the association text, it is not repeated in the
                // region name.
                var country = refData is not null ? Entity(refData.Dxcc) : "";
                return ("S" + summit,
                    country.Length > 0 && !country.Equals(summit, StringComparison.OrdinalIgnoreCase) ? $"{summit} - {country}" : summit);
            }
            if (p == RefProgram.Iota)
            {
                // IOTA regions are the two-letter continents, and an unknown code is used as its
                // own name.
                var continent = Continent(reference);
                return (continent, IotaContinentNames.GetValueOrDefault(continent, continent));
            }
            // The prefix is the part before '-', so "US-1234" gives "US".
            var code = reference.Split('-')[0];
            // A reference with a known DXCC entity groups under "D" plus the number. Its name
            // falls back to "prefix (entity N)" when the lookup gives nothing or only the number.
            // Others group by prefix under "P", so one country can appear both ways.
            return refData is not null && refData.Dxcc > 0
                ? ("D" + refData.Dxcc, Entity(refData.Dxcc) is { Length: > 0 } name && name != $"{refData.Dxcc}" ? name : $"{code} (entity {refData.Dxcc})")
                : ("P" + code, code);
        }

        /// <summary>The references of a program grouped by region, each with its name.</summary>
        public static Dictionary<string, (string Name, List<RefEntry> Items)> Regions(RefProgram p, DxccHelper? dx)
        {
            // Region keys compare ignoring case.
            var list = new Dictionary<string, (string Name, List<RefEntry> Items)>(StringComparer.OrdinalIgnoreCase);
            // Without a list on this PC the result is empty.
            foreach (var r in RefLists.Get(p)?.ByRef.Values ?? Enumerable.Empty<RefEntry>())
            {
                // Inactive POTA, WWFF and SOTA references are left out, while IOTA keeps every
                // group.
                if (!r.Active && p != RefProgram.Iota) continue;
                var (key, name) = RegionOf(p, r.Ref, dx);
                // bin is a copy of the stored tuple, but its list is the same object as the one in
                // the dictionary, so adding to bin.Items fills the stored region.
                if (!list.TryGetValue(key, out var bin)) list[key] = bin = (name, new List<RefEntry>());
                bin.Items.Add(r);
            }
            return list;
        }

        /// <summary>The reference's name, or the reference itself.</summary>
        private static string NameOf(RefProgram p, string key) =>
            RefLists.Get(p)?.ByRef.TryGetValue(key, out var e) == true ? e.Name : key;

        /// <summary>The QSOs that made up a row.</summary>
        private static IEnumerable<QsoRecord> Qsos(AwardResult res) => res.Rows.SelectMany(r => r.Cells[0].Qsos).Distinct();

        /// <summary>
        /// The catalogue: POTA and WWFF (hunter and activator), SOTA (chaser, Uniques and activator) and IOTA,
        /// each with a "New this year" line added to its extras.
        /// </summary>
        public static IEnumerable<AwardDefinition> Build() =>
            BuildRaw().Select(d => d with
            {
                Extras = res => (d.Extras?.Invoke(res) ?? []).Append(NewThisYear(res)),
            });

        /// <summary>"New this year": the rows whose first worked date falls in the current UTC year.</summary>
        private static string NewThisYear(AwardResult res)
        {
            // The year is read on every call and turns at UTC midnight, not at local midnight.
            var year = DateTime.UtcNow.Year.ToString();
            // Dates compare as strings, so finding the earliest relies on a fixed-width,
            // year-first form. A missing date becomes "", which sorts before every date and keeps
            // the row out of the count.
            var n = res.Rows.Count(r => r.Cells[0].Worked && (r.Cells[0].Qsos.Min(q => q.Date ?? "") ?? "").StartsWith(year));
            // The SOTA boards score in points, but their rows are summits, so this line counts
            // summits. An empty unit reads "references".
            var unit = res.Definition.ScoreUnit == "points" ? "summits" : res.Definition.ScoreUnit.Length > 0 ? res.Definition.ScoreUnit : "references";
            return $"New in {year}: {n} {unit}";
        }

        /// <summary>The QSOs with a station that held a reference of the program as well.</summary>
        private static int ParkToPark(AwardResult res, RefProgram p) => Qsos(res).Count(q => RefsOf(q, p, false).Any());

        /// <summary>
        /// Build wraps every definition here and appends "New this year" after its own extras. The
        /// yield order is the catalogue order, and hunter boards name their activator board through
        /// ActivatorId.
        /// </summary>
        private static IEnumerable<AwardDefinition> BuildRaw()
        {
            // POTA: the tiers from the POTA rules page, 10 to 100 unique parks.
            (int, string)[] potaLevels =
            [
                (10, "Bronze"), (20, "Silver"), (30, "Gold"), (40, "Platinum"), (50, "Diamond"),
                (75, "Sapphire"), (100, "Advanced (first level, see pota.app)"),
            ];
            yield return new AwardDefinition
            {
                Id = "POTA", Name = "POTA", Issuer = "Parks on the Air", Program = RefProgram.Pota,
                // The board also shows the activator's own column: the same award as the activator sees it.
                ActivatorId = "POTA-A",
                Description = "POTA hunter - the different parks you worked (a two-fer counts for both parks).",
                CreditNote = "worked is what counts: POTA credits a park from the activator's log on pota.app, no QSL needed",
                Target = 10, Levels = potaLevels,
                ScoreUnit = "parks", AllowedSources = [],
                Columns = AwardCatalog.Standard(Bands),
                Key = (r, c) => (null, false),
                Keys = (r, c) => RefsOf(r, RefProgram.Pota, false),
                Values = _ => [],
                NameOf = (k, c) => NameOf(RefProgram.Pota, k),
                Extras = res =>
                {
                    var qsos = Qsos(res).ToList();
                    // Countries come from the POTA list's DXCC for each row key. Parks missing
                    // from the list or with no DXCC are not counted.
                    var countries = res.Rows.Select(r => RefLists.Get(RefProgram.Pota)?.ByRef.GetValueOrDefault(r.Key)?.Dxcc ?? 0)
                        .Where(d => d > 0).Distinct().Count();
                    // Activators are counted by base callsign, ignoring case, and empty calls are
                    // dropped.
                    var operators = qsos.Select(x => QsoRecord.BaseOf(x.Callsign ?? "")).Where(s => s.Length > 0)
                        .Distinct(StringComparer.OrdinalIgnoreCase).Count();
                    var sixMetres = res.Worked(res.ColumnIndex("6m"));
                    // Only bands that have a column are checked, and a band counts once it has 10
                    // worked parks.
                    var tenBands = Bands.Count(b => res.ColumnIndex(b) >= 0 && res.Worked(res.ColumnIndex(b)) >= 10);
                    return [
                        $"DX: parks in {countries} DXCC entities (an award per 5)",
                        $"Operator to Operator: {operators} different activators (an award per 50)",
                        $"6 Pack: {sixMetres} of 6 parks on 6 m" + (sixMetres >= 6 ? " - made" : ""),
                        $"N1CC: {tenBands} of 10 bands with 10 parks" + (tenBands >= 10 ? " - made" : ""),
                    ];
                },
            };

            // POTA activator: the parks on your own log (My POTA).
            yield return new AwardDefinition
            {
                Id = "POTA-A", Name = "POTA", Issuer = "Parks on the Air", Program = RefProgram.Pota,
                IsActivatorView = true,
                Description = "POTA activator - your parks (My POTA) with a valid activation: 10 QSOs in one UTC day.",
                CreditNote = "your own QSOs count: POTA credits a park from the log you upload, with 10 QSOs in one UTC day",
                Target = 10, Levels = potaLevels,
                ScoreUnit = "parks", AllowedSources = [],
                Columns = AwardCatalog.Standard(Bands),
                Key = (r, c) => (null, false),
                Keys = (r, c) => RefsOf(r, RefProgram.Pota, true).Where(p => c.ActivationCount(RefProgram.Pota, p, r.Date ?? "") >= MyRefs.Needed(RefProgram.Pota)),
                Values = _ => [],
                NameOf = (k, c) => NameOf(RefProgram.Pota, k),
                Extras = res =>
                {
                    // This counts every own-log QSO per park from the whole log, whether the
                    // activation is valid or not, and a tie goes to the park met first. With no
                    // such QSOs the default tuple has a null Park and no Kilo line is added.
                    var most = (res.Context?.Records ?? []).SelectMany(r => RefsOf(r, RefProgram.Pota, true).Select(p => p))
                        .GroupBy(p => p).Select(g => (Park: g.Key, QsoCount: g.Count())).OrderByDescending(x => x.QsoCount).FirstOrDefault();
                    // Park to Park counts this board's QSOs where the other station's POTA field
                    // names a park.
                    var lines = new List<string> { $"Park to Park: {ParkToPark(res, RefProgram.Pota)} QSOs with a station in a park as well" };
                    if (most.Park != null) lines.Add($"Kilo: most QSOs from one park {most.QsoCount} ({most.Park}) of 1000"
                        + (most.QsoCount >= 1000 ? " - made" : ""));
                    return lines;
                },
            };

            // WWFF: the hunter's award - the different references worked, in steps up to 12 444.
            var wwffHunterLevels = new List<(int, string)> { (10, "WWFF-H 10") };
            // The levels are added in ascending order: 10, then 44, 88 ... 440, then 544, 644 ...
            // 4444, then 4644 ... 8444 by 200, and 8844 ... 12444 by 400.
            for (var n = 44; n <= 444; n += 44) wwffHunterLevels.Add((n, $"WWFF-H {n}"));
            for (var n = 544; n <= 4444; n += 100) wwffHunterLevels.Add((n, $"WWFF-H {n}"));
            for (var n = 4644; n <= 8444; n += 200) wwffHunterLevels.Add((n, $"WWFF-H {n}"));
            for (var n = 8844; n <= 12444; n += 400) wwffHunterLevels.Add((n, $"WWFF-H {n}"));
            yield return new AwardDefinition
            {
                Id = "WWFF", Name = "WWFF", Issuer = "WWFF", Program = RefProgram.Wwff,
                ActivatorId = "WWFF-A", // the board's other column: the activator's award
                Description = "WWFF hunter (WWFF-H) - the different references you worked.",
                CreditNote = "worked is what counts: WWFF credits only what is in WWFF Logsearch (QSL, LoTW and eQSL are not used)",
                Target = 10, Levels = wwffHunterLevels,
                ScoreUnit = "references", AllowedSources = [],
                Columns = AwardCatalog.Standard(Bands),
                Key = (r, c) => (null, false),
                Keys = (r, c) => RefsOf(r, RefProgram.Wwff, false),
                Values = _ => [],
                NameOf = (k, c) => NameOf(RefProgram.Wwff, k),
                Extras = res =>
                {
                    var qsos = Qsos(res).ToList();
                    var ctx = res.Context;
                    // DXFF takes each QSO's entity from the context, not the list's DXCC. Without
                    // a context it is 0.
                    var countries = qsos.Select(x => ctx?.EntityOf(x) ?? "").Where(e => e.Length > 0).Distinct().Count();
                    // For each continent of the QSOs this counts the distinct entities. QSOs with
                    // no continent or no entity are dropped, and with no context the line shows
                    // "-".
                    var byContinent = qsos.Where(x => ctx != null)
                        .GroupBy(x => ctx.ContinentOf(x)).Where(g => g.Key.Length > 0)
                        .Select(g => (Continent: g.Key, Countries: g.Select(x => ctx.EntityOf(x)).Where(e => e.Length > 0).Distinct().Count()))
                        .OrderBy(x => x.Continent).ToList();
                    return [
                        $"DXFF-H: {countries} DXCC entities (from 10, then per 10)",
                        "CFF-H (7 entities per continent): " + (byContinent.Count == 0
                            ? "-" : string.Join(", ", byContinent.Select(x => $"{x.Continent} {x.Countries}"
                                + (x.Countries >= 7 ? " made" : "")))),
                    ];
                },
            };

            // SOTA: the chase by points (the value of each summit, 1..10), a summit worked once per UTC day.
            yield return new AwardDefinition
            {
                Id = "SOTA", Name = "SOTA", Issuer = "Summits on the Air", Program = RefProgram.Sota,
                ActivatorId = "SOTA-A",
                Description = "SOTA chaser - points: the value of each summit (1-10), a summit once per UTC day. 1000 = Shack Sloth.",
                CreditNote = "worked is what counts: SOTA credits what you enter in the SOTA database (sotadata), no QSL",
                // The first level is 100 points, so the bar fills towards it.
                Target = 100, ScoreUnit = "points",
                Levels = [(100, "100 points"), (250, "250 points"), (500, "500 points"), (1000, "Shack Sloth (1000)"),
                          (2500, "2500 points"), (5000, "5000 points"), (10000, "10000 points")],
                AllowedSources = [],
                Columns = AwardCatalog.Standard(Bands),
                Key = (r, c) => (null, false),
                Keys = (r, c) => RefsOf(r, RefProgram.Sota, false),
                Values = _ => [],
                NameOf = (k, c) => NameOf(RefProgram.Sota, k),
                Score = res => SotaPoints(res, false),
                // The list on the board: how the figure is reached.
                RowNoteHeader = "Points",
                RowNote = row => PointsNote(row, false),
                Condition = res => res.Rows.Count > 0 && RefLists.Get(RefProgram.Sota) is { } sota
                    && !sota.ByRef.Values.Any(e => e.Points > 0)
                    ? "the SOTA list on this PC has no points yet - Settings > General > Reference Lists > Update now" : null,
                Extras = res =>
                {
                    // Rows marked Outside are skipped. An association counts once it has two
                    // different worked summits.
                    var peaks = res.Rows.Where(r => !r.Outside && r.Cells[0].Worked)
                        .GroupBy(r => r.Key.Split('/')[0]).Count(g => g.Count() >= 2);
                    return [$"Mountain Hunter (all bands): {peaks} associations with 2 different summits (Bronze 5, Silver 10, Gold 15, Platinum 20 - the higher levels also need another continent)"];
                },
            };

            // SOTA-U: the number of different summits chased, whatever their points.
            yield return new AwardDefinition
            {
                Id = "SOTA-U", Name = "SOTA-U", Issuer = "Summits on the Air", Program = RefProgram.Sota,
                Description = "SOTA Uniques - the number of different summits you chased, whatever their points.",
                CreditNote = "worked is what counts: SOTA credits what you enter in the SOTA database (sotadata), no QSL",
                // Uniques fill towards the first level too.
                Target = 100, ScoreUnit = "summits",
                Levels = [(100, "Uniques 100"), (250, "Uniques 250"), (500, "Uniques 500"), (1000, "Uniques 1000"),
                          (2500, "Uniques 2500"), (5000, "Uniques 5000")],
                AllowedSources = [],
                Columns = AwardCatalog.Standard(Bands),
                Key = (r, c) => (null, false),
                Keys = (r, c) => RefsOf(r, RefProgram.Sota, false),
                Values = _ => [],
                NameOf = (k, c) => NameOf(RefProgram.Sota, k),
            };

            // WWFF activator: the references on your own log (My WWFF) with a valid activation;
            // the references that do not make it are not counted.
            var wwffActivatorLevels = new List<(int, string)>();
            // These loops give 11, 22 ... 440, then 462 by 22 up to 858, then 888 by 44 up to
            // 1988.
            for (var n = 11; n <= 440; n += 11) wwffActivatorLevels.Add((n, $"WWFF-A {n}"));
            for (var n = 462; n <= 862; n += 22) wwffActivatorLevels.Add((n, $"WWFF-A {n}"));
            for (var n = 888; n <= 2000; n += 44) wwffActivatorLevels.Add((n, $"WWFF-A {n}"));
            yield return new AwardDefinition
            {
                Id = "WWFF-A", Name = "WWFF", Issuer = "WWFF", Program = RefProgram.Wwff,
                IsActivatorView = true,
                Description = "WWFF activator (WWFF-A) - your references (My WWFF) with a valid activation: 44 QSOs in one UTC day.",
                CreditNote = "your own QSOs count: WWFF credits a reference from the log in Logsearch, with 44 QSOs for a valid activation",
                Target = 11, Levels = [.. wwffActivatorLevels],
                ScoreUnit = "references", AllowedSources = [],
                Columns = AwardCatalog.Standard(Bands),
                Key = (r, c) => (null, false),
                Keys = (r, c) => RefsOf(r, RefProgram.Wwff, true).Where(p => c.ActivationCount(RefProgram.Wwff, p, r.Date ?? "") >= MyRefs.Needed(RefProgram.Wwff)),
                Values = _ => [],
                NameOf = (k, c) => NameOf(RefProgram.Wwff, k),
                Extras = res =>
                {
                    // Each worked reference scores once per distinct year among its QSOs, so one
                    // worked in two years scores 2. PadRight keeps dates shorter than four
                    // characters from throwing, and they group by what they hold.
                    var seasons = res.Rows.Where(r => r.Cells[0].Worked)
                        .Sum(r => r.Cells[0].Qsos.Select(q => (q.Date ?? "").PadRight(4)[..4]).Distinct().Count());
                    var friendly = ParkToPark(res, RefProgram.Wwff);
                    return [
                        $"Points (WWFF[Pts]-A, a reference counts again every year): {seasons} (from 10, then the steps of WWFF-H)",
                        $"Park to Park (P2P-A): {friendly} QSOs with a station in an area as well (from 10; WWFF matches both logs)",
                    ];
                },
            };

            // SOTA activator: the summits on your own log (My SOTA), with a valid activation,
            // a summit once per calendar year. 1000 = Mountain Goat; the winter bonus is not counted.
            yield return new AwardDefinition
            {
                Id = "SOTA-A", Name = "SOTA", Issuer = "Summits on the Air", Program = RefProgram.Sota,
                IsActivatorView = true,
                Description = "SOTA activator - points: your summit's value with 4 QSOs or more, a summit once per calendar year. 1000 = Mountain Goat. The winter bonus is not counted here.",
                CreditNote = "your own QSOs count: SOTA credits the activation you enter in the SOTA database (sotadata)",
                // The first level is 100 points, so the bar fills towards it.
                Target = 100, ScoreUnit = "points",
                Levels = [(100, "100 points"), (250, "250 points"), (500, "500 points"), (1000, "Mountain Goat (1000)"),
                          (2500, "2500 points"), (5000, "5000 points"), (10000, "10000 points")],
                AllowedSources = [],
                Columns = AwardCatalog.Standard(Bands),
                Key = (r, c) => (null, false),
                Keys = (r, c) => RefsOf(r, RefProgram.Sota, true).Where(p => c.ActivationCount(RefProgram.Sota, p, r.Date ?? "") >= MyRefs.Needed(RefProgram.Sota)),
                Values = _ => [],
                NameOf = (k, c) => NameOf(RefProgram.Sota, k),
                Score = res => SotaPoints(res, true),
                RowNoteHeader = "Points",
                RowNote = row => PointsNote(row, true),
                Condition = res => res.Rows.Count > 0 && RefLists.Get(RefProgram.Sota) is { } sota
                    && !sota.ByRef.Values.Any(e => e.Points > 0)
                    ? "the SOTA list on this PC has no points yet - Settings > General > Reference Lists > Update now" : null,
            };

            // IOTA: worked and confirmed columns; LoTW, a QSL card or a Club Log match count.
            var iotaLevels = new List<(int, string)>();
            for (var n = 100; n <= 1100; n += 100)
            {
                // 750 goes in just before 800 so the list stays ascending: 100 ... 700, 750, 800
                // ... 1100, with 1000 named as the trophy.
                if (n == 800) iotaLevels.Add((750, "IOTA 750 Plaque"));
                iotaLevels.Add((n, n == 1000 ? "IOTA 1000 Trophy" : $"IOTA {n}"));
            }
            yield return new AwardDefinition
            {
                Id = "IOTA", Name = "IOTA", Issuer = "IOTA", Program = RefProgram.Iota,
                Description = "Islands on the Air - island groups, confirmed: LoTW, a QSL card, or a Club Log match (Check Club Log in the logbook window).",
                Target = 100, Levels = iotaLevels,
                ScoreUnit = "groups", AllowedSources = ["LOTW", "PAPER", "CLUBLOG"],
                Columns = AwardCatalog.Standard(Bands, true),
                Key = (r, c) => (null, false),
                Keys = (r, c) => RefsOf(r, RefProgram.Iota, false),
                // The reference list carries the groups with their full names.
                Values = a => RefLists.Get(RefProgram.Iota)?.ByRef.Values.Select(e => (e.Ref, e.Name)).ToList() ?? [],
                NameOf = (k, c) => NameOf(RefProgram.Iota, k),
                // IOTA 100: one confirmed group on every continent before the 100 gets its icon.
                Condition = res =>
                {
                    // Only confirmed rows not marked Outside count, and the set holds the
                    // continent codes that have one.
                    var have = res.Rows.Where(r => !r.Outside && r.Cells[0].Confirmed)
                        .Select(r => Continent(r.Key)).ToHashSet();
                    var missing = IotaContinents.Where(c => !have.Contains(c)).ToList();
                    // Null means all seven continents are covered, so no condition is shown.
                    return missing.Count == 0 ? null
                        : "IOTA 100 needs one group on each continent - none confirmed yet in " + string.Join(", ", missing);
                },
                // The Continental table and the World one (50% on every continent).
                Extras = IotaLines,
            };
        }

        /// <summary>The continent half of an IOTA reference (NA-142 gives NA).</summary>
        private static string Continent(string iotaRef) =>
            iotaRef.Length >= 2 ? iotaRef[..2].ToUpperInvariant() : "";

        /// <summary>SOTA points: the value of each worked summit, once per calendar year for an activation, once per UTC day otherwise.</summary>
        private static int SotaPoints(AwardResult res, bool perYear)
        {
            var sota = RefLists.Get(RefProgram.Sota);
            var total = 0;
            foreach (var row in res.Rows)
            {
                var points = sota?.ByRef.TryGetValue(row.Key, out var e) == true ? e.Points : 0;
                // The summit's value is multiplied by the distinct dates (chaser) or distinct
                // years (activator) of its QSOs, so an 8-point summit on three days gives 24.
                // Summits missing from the list or worth 0 add nothing, and QSOs without a date
                // share one bucket.
                if (points != 0) total += points * row.Cells[0].Qsos
                    .Select(q => perYear ? (q.Date ?? "").PadRight(4)[..4] : q.Date).Distinct().Count();
            }
            return total;
        }

        /// <summary>
        /// How a summit row reaches its points: the summit's value, times the days (or years) it was logged on.
        /// </summary>
        private static string PointsNote(AwardRow row, bool perYear)
        {
            if (!row.Cells[0].Worked)
            {
                // An unworked summit shows its value as a hint, or nothing when the value is
                // unknown.
                var pts = RefLists.Get(RefProgram.Sota)?.ByRef.GetValueOrDefault(row.Key)?.Points is > 0 and var v ? v : 0;
                return pts > 0 ? $"{pts}" : "";
            }
            var points = RefLists.Get(RefProgram.Sota)?.ByRef.GetValueOrDefault(row.Key)?.Points ?? 0;
            var days = row.Cells[0].Qsos
                .Select(q => perYear ? (q.Date ?? "").PadRight(4)[..4] : q.Date).Distinct().Count();
            // "?" marks a summit with no points in the list. One day shows the value alone, and
            // more days show a sum such as "6 x 3 = 18".
            return points != 0 ? (days == 1 ? $"{points}" : $"{points} x {days} = {points * days}") : "?";
        }

        /// <summary>The IOTA award lines: the continental table (75%) and the World one (50% on every continent).</summary>
        private static IEnumerable<string> IotaLines(AwardResult res)
        {
            // The totals per continent come from every group in the IOTA list, active or not. No
            // list gives an empty table.
            var all = RefLists.Get(RefProgram.Iota)?.ByRef.Keys.GroupBy(Continent).ToDictionary(g => g.Key, g => g.Count()) ?? [];
            var have = res.Rows.Where(r => !r.Outside && r.Cells[0].Confirmed)
                .GroupBy(r => Continent(r.Key)).ToDictionary(g => g.Key, g => g.Count());
            var cells = new List<string>();
            var worldMade = true;
            foreach (var c in IotaContinents)
            {
                var total = all.GetValueOrDefault(c);
                var done = have.GetValueOrDefault(c);
                // Integer division rounds down. A continent of 90 groups gives 67 for gold and 45
                // for silver, and one of 200 is capped at 75 and 50.
                var gold = Math.Min(75, total * 3 / 4); // 75% of the continent, at most 75 groups
                var silver = Math.Min(50, total / 2);
                // A continent with no groups in the list is left out of both lines, so it cannot
                // hold back the World Diploma.
                if (total == 0) continue;
                // World needs every listed continent at its silver figure, which is 50 or half the
                // continent.
                if (done < silver) worldMade = false;
                cells.Add($"{c} {done}/{gold}" + (done >= gold ? " made" : ""));
            }
            // Reaching this line means no continent had groups, which happens when the IOTA list
            // is not on this PC.
            if (cells.Count == 0) return ["Continental awards: the IOTA list is not on this PC yet"];
            return [
                "Continental (75 groups, or 75%): " + string.Join(", ", cells),
                "World Diploma (50 groups, or 50%, on every continent): " + (worldMade ? "made" : "not yet"),
            ];
        }
    }
}
