using ShackAssistant.Models;

namespace ShackAssistant.Helpers.Awards;

/// <summary>
/// The awards, most by grid.<para/>
///
/// <b>DXCC</b> - current entities (the ADIF <c>DXCC</c> field, or the callsign)
///   <b>5BDXCC</b> and the <b>DXCC Challenge</b> read off the same grid.<para/>
///
/// <b>WAS</b> - the States of the US, Alaska and Hawaii (DXCC 291 / 6 / 110), read
///   from the ADIF <c>STATE</c> field.<para/>
///
/// <b>WAC</b> - the six continents - and <b>WAZ</b> - the CQ zones: the logged one
///   when there is one, otherwise the one the callsign gives.<para/>
///
/// <b>VUCC</b> - the 4-character grid squares worked on 6 m and up and, as the rules
///   are, each band on its own; satellite contacts go in their own column.<para/>
///
/// Every QSO is credited to each column it fits: Mixed, its mode group
/// (CW/Phone/Digital) and its band, or the satellite column.
/// </summary>
public static class AwardCatalog
{
    /// <summary>DXCC entity of Japan - for AJD and WAJA.</summary>
    private const string JapanEntity = "339";

    /// <summary>Whether the QSO went via satellite (propagation SAT).</summary>
    public static bool IsSat(QsoRecord r)
        => (r.Propagation ?? "").Trim().Equals("SAT", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Band columns are compared with lower-case ids such as "20m", so "20M" in the log still
    /// matches.
    /// </summary>
    public static string BandOf(QsoRecord r) => (r.Band ?? "").Trim().ToLowerInvariant();

    /// <summary>The Mixed, CW, Phone and Digital columns, one column per band given,
    /// then the satellite column.</summary>
    internal static List<AwardColumn> Standard(IEnumerable<string> bands, bool sat = false)
    {
        // Extras and other code look columns up by these ids ("CW", "PHONE", "DIGITAL", the band
        // names), so the ids must not change. Mixed and the mode columns take satellite QSOs as
        // well.
        var cols = new List<AwardColumn>
        {
            new AwardColumn("MIXED", "Mixed", _ => true),
            new AwardColumn("CW", "CW", r => ModeGroups.Of(r.Mode, r.Submode) == "CW"),
            new AwardColumn("PHONE", "Phone", r => ModeGroups.Of(r.Mode, r.Submode) == "PHONE"),
            new AwardColumn("DIGITAL", "Digital", r => ModeGroups.Of(r.Mode, r.Submode) == "DIGITAL"),
        };
        // Band columns leave out satellite QSOs, so a satellite contact on 2m counts under Sat and
        // not under 2m.
        foreach (var band in bands)
            cols.Add(new AwardColumn(band, band,
                r => !IsSat(r) && BandOf(r) == band));
        // Without the Sat column (WPX, WAE, WAIP, the mode-only awards), a satellite QSO counts
        // only in Mixed and its mode column.
        if (sat)
            cols.Add(new AwardColumn("SAT", "Sat", IsSat));
        return cols;
    }

    /// <summary>
    /// An Italian province - from the ADIF code (RM), LoTW's own <c>RM // ROMA</c> or
    /// the name (Roma), whichever the QSO carries.
    /// </summary>
    public static string? Province(string? state)
    {
        // The value is trimmed again after CleanSubdivision, and an empty result means no
        // province.
        string s = LotwDetail.CleanSubdivision(state).Trim();
        if (s.Length == 0)
            return null;
        // Only a whole code or a whole name matches, case-insensitively. "rm" and "Roma" give
        // "RM", but "Reggio" alone matches nothing.
        foreach (var (code, name) in ItProvinces)
            if (code.Equals(s, StringComparison.OrdinalIgnoreCase)
                || name.Equals(s, StringComparison.OrdinalIgnoreCase))
                return code;
        return null;
    }

    /// <summary>
    /// A Japanese prefecture - ADIF PA: the two-digit code (01..47), or the prefecture
    /// name (its first word), matched case-insensitively.
    /// </summary>
    public static string? Prefecture(string? state)
    {
        string s = LotwDetail.CleanSubdivision(state).Trim();
        if (s.Length == 0)
            return null;
        // A number 1..47 is padded to two digits, so "7" becomes "07". A number outside that range
        // falls through to the name lookup and finds nothing.
        if (int.TryParse(s, out int code) && code >= 1 && code <= 47)
            return code.ToString("00");
        // A name that is not a prefecture, or a number above 47, gives null, which the caller
        // flags.
        string name = s.Split('-', ' ')[0];      // "Hyogo-Kobe" - the prefecture is the first word
        foreach (var (c, jcc) in JaPrefectures)
            if (jcc.Equals(name, StringComparison.OrdinalIgnoreCase))
                return c;
        return null;
    }

    /// <summary>
    /// Build runs from the initializer of All, and All is declared after HfBands, UsStates,
    /// VuccBands and the other catalogues because static initializers run in text order. Moving All
    /// above them would make Build read null arrays. Listed in turn has to stay below All.
    /// </summary>
    private static List<AwardDefinition> Build()
    {
        // The HF bands of the log, in band order for the columns.
        var hf = HfBands.Append("2m").ToArray();

        // Extras below look up band columns by id ("80m" .. "10m", and HfBands for the Challenge),
        // so those bands must stay in the list passed to Standard.
        var dxcc = new AwardDefinition
        {
            Id = "DXCC",
            Name = "DXCC",
            Issuer = "ARRL",
            Description = "DX Century Club - current DXCC entities. 5BDXCC and the DXCC "
                        + "Challenge are read from the same grid.",
            Target = 100,
            AllowedSources = new[] { "LOTW", "PAPER" },
            Columns = Standard(hf, sat: true),
            Key = (r, c) =>
            {
                // Key returns null with false when the QSO is not part of the award, and null with
                // true when it belongs but its field gives no usable key. An empty entity here
                // counts as not part of the award.
                string e = c.EntityOf(r);         // DXCC field if set, else the callsign
                return (e.Length > 0 ? e : null, false);
            },
            Values = c => c.Entities,
            NameOf = (k, c) =>
            {
                // When EntityName has no name and gives back the key, this shows "Entity 123
                // (deleted)" rather than "123 (deleted)".
                string n = c.Dxcc?.EntityName(k) ?? k;
                // An entity no longer in the rules - say which it is rather than leaving a bare number.
                return (n == k ? "Entity " + k : n) + " (deleted)";
            },
            NumericKeys = false,
            Extras = res =>
            {
                // The banded merits, by rule.
                var lines = new List<string>
                {
                    $"5BDXCC: {new[] { "80m", "40m", "20m", "15m", "10m" }.Count(b => res.Confirmed(res.ColumnIndex(b)) >= 100)} of 5 bands (80/40/20/15/10 m) at 100 confirmed",
                    $"DXCC Challenge (160-6 m): {HfBands.Sum(b => res.Worked(res.ColumnIndex(b)))} worked, {HfBands.Sum(b => res.Confirmed(res.ColumnIndex(b)))} confirmed of 1000",
                };

                // The deleted entities - worked and in the log, but no longer in the DXCC rules.
                // They are not in the totals - but they should not just vanish from the view.
                int deleted = res.Rows.Count(r => r.Outside && r.Cells[0].Worked);
                // This counts rows worked in Cells[0], which is Mixed because Standard always puts
                // it first. Reordering Standard would change the count. The line only appears when
                // at least one deleted entity was worked.
                if (deleted > 0)
                    lines.Add($"Deleted entities: {deleted} worked (listed at the bottom, not in the totals)");
                return lines;
            },
        };

        var was = new AwardDefinition
        {
            Id = "WAS",
            Name = "WAS",
            Issuer = "ARRL",
            Description = "Worked All States - the 50 US states (from the State field of "
                        + "QSOs with the USA, Alaska and Hawaii).",
            Target = 50,
            AllowedSources = new[] { "LOTW", "PAPER" },
            Columns = Standard(hf.Append("70cm"), sat: true),
            Key = (r, c) =>
            {
                // Only QSOs with entities 291, 6 and 110 take part. Any other entity, including an
                // empty one, is out of scope and not flagged.
                if (!WasEntities.Contains(c.EntityOf(r)))
                    return (null, false);
                // Upper-casing lets "ca" match "CA". A value not on the list of 50, such as "DC",
                // is flagged as not a state.
                string st = LotwDetail.CleanSubdivision(r.State).ToUpperInvariant();
                if (!UsStates.Any(x => x.Code == st))
                    return (null, true);               // a state field that is not a state
                return (st, false);
            },
            Values = _ => UsStates.Select(s => (s.Code, s.Name)).ToList(),
            Extras = res =>
            {
                // Bands reaching 50 confirmed states are counted. 45 on 80m does not count, while
                // 50 on 20m does.
                int band = new[] { "80m", "40m", "20m", "15m", "10m" }.Count(b => res.Confirmed(res.ColumnIndex(b)) >= 50);
                // Triple Play reads the Mixed-less mode columns by the ids Standard gave them.
                int conf(string id) => res.Confirmed(res.ColumnIndex(id));
                return new[]
                {
                    $"5BWAS: {band} of 5 bands (80/40/20/15/10 m) at 50 confirmed",
                    $"Triple Play: CW {conf("CW")}, Phone {conf("PHONE")}, Digital {conf("DIGITAL")} of 50 confirmed (ARRL counts LoTW only)",
                };
            },
        };

        var wac = new AwardDefinition
        {
            Id = "WAC",
            Name = "WAC",
            Issuer = "IARU",
            Description = "Worked All Continents - the six continents.",
            Target = 6,
            AllowedSources = new[] { "LOTW", "PAPER" },
            Columns = Standard(hf.Append("70cm"), sat: true),
            Key = (r, c) =>
            {
                string cont = c.ContinentOf(r);
                // A continent code not among the six gives no key and is not flagged.
                return (Continents.Any(x => x.Code == cont) ? cont : null, false);
            },
            Values = _ => Continents.Select(x => (x.Code, x.Name)).ToList(),
        };

        var waz = new AwardDefinition
        {
            Id = "WAZ",
            Name = "WAZ",
            Issuer = "CQ",
            Description = "Worked All Zones - the 40 CQ zones (the logged zone, else the one "
                        + "the callsign gives).",
            Target = 40,
            AllowedSources = new[] { "LOTW", "PAPER", "EQSL_AG" },
            Columns = Standard(HfBands, sat: true),
            Key = (r, c) =>
            {
                // A zone of 0 or less means none was found, and the QSO is left out without a
                // flag.
                int z = c.CqZoneOf(r);
                return (z > 0 ? z.ToString() : null, false);
            },
            Values = _ => Enumerable.Range(1, 40).Select(z => (z.ToString(), "Zone " + z)).ToList(),
            NumericKeys = true,
            Extras = res =>
            {
                // 5BWAZ is out of 200 because it is 40 zones times 5 bands. The per-band counts
                // are summed, so 30 zones on each of the five bands gives 150.
                string[] band = { "80m", "40m", "20m", "15m", "10m" };
                int w = band.Sum(b => res.Worked(res.ColumnIndex(b)));
                int co = band.Sum(b => res.Confirmed(res.ColumnIndex(b)));
                return new[] { $"5BWAZ (80/40/20/15/10 m): {w} worked, {co} confirmed of 200 zone-bands" };
            },
        };

        // One column for all grids, one per VUCC band with its requirement, and the
        // satellites apart, whatever band they flew on.
        var vuccColumns = new List<AwardColumn> { new AwardColumn("MIXED", "All", _ => true) };
        // The second tuple value is the confirmed-square requirement of that band column. The Sat
        // column needs 100.
        foreach (var (band, needed) in VuccBands)
        {
            var b0 = band;
            vuccColumns.Add(new AwardColumn(b0, b0,
                r => !IsSat(r) && BandOf(r) == b0, needed));
        }
        vuccColumns.Add(new AwardColumn("SAT", "Sat", IsSat, 100));

        // Values is empty, so every valid square counts once with no fixed list.
        var vucc = new AwardDefinition
        {
            Id = "VUCC",
            Name = "VUCC",
            Issuer = "ARRL",
            Description = "VHF/UHF Century Club - 4-character grid squares on 6 m and up, "
                        + "per band; satellite apart.",
            Target = 100,
            AllowedSources = new[] { "LOTW", "PAPER" },
            Columns = vuccColumns,
            Key = (r, c) =>
            {
                // Satellite QSOs count whatever band they are on. Other QSOs must be on a VUCC
                // band, so a 20m QSO is out of scope and not flagged.
                if (!IsSat(r) && !VuccBands.Any(v => v.Band == BandOf(r)))
                    return (null, false);                       // HF - not part of VUCC
                string g = (r.Locator ?? "").Trim().ToUpperInvariant();
                // A 6-character locator is cut to its square, so "FN31PR" becomes "FN31".
                if (g.Length >= 4) g = g[..4];
                // The length test catches input shorter than 4, such as "FN", which is flagged as
                // having no grid.
                if (!DxccHelper.IsValidLocator(g) || g.Length != 4)
                    return (null, true);                        // no valid grid square
                return (g, false);
            },
            Values = _ => Array.Empty<(string, string)>(),
        };

        // WPX by the CQ WPX rules - the prefix the callsign gives. It has no fixed
        // list - every prefix counts once.
        var wpx = new AwardDefinition
        {
            Id = "WPX",
            Name = "WPX",
            Issuer = "CQ",
            Description = "Worked Prefixes - every different prefix, worked out from the "
                        + "callsign by the CQ WPX rules (WB8ZRL -> WB8, PA/DL1ABC -> PA0, "
                        + "WB8ZRL/4 -> WB4).",
            Target = 300,                                       // the CQ WPX Award minimum
            AllowedSources = new[] { "LOTW", "PAPER", "EQSL_AG" },
            Columns = Standard(HfBands, sat: false),
            Key = (r, c) =>
            {
                string pfx = WpxPrefix.Of(r.Callsign);
                return (pfx.Length > 0 ? pfx : null, false);    // '' = no prefix found
            },
            Values = _ => Array.Empty<(string, string)>(),      // every prefix counts once
        };

        // ITU zones - about 75 of the 90 have land.
        var itu = new AwardDefinition
        {
            Id = "ITU",
            Name = "ITU Zones",
            Issuer = "-",
            Description = "The ITU zones (1-90; about 75 have land and so can be worked). "
                        + "The logged zone, else the one the callsign gives.",
            Target = 75,
            AllowedSources = new[] { "LOTW", "PAPER", "EQSL_AG", "EQSL" },
            Columns = Standard(HfBands, sat: true),
            Key = (r, c) =>
            {
                // The Values list has all 90 zones, but the target is 75 because only the zones
                // with land can be worked.
                int z = c.ItuZoneOf(r);
                return (z > 0 ? z.ToString() : null, false);
            },
            Values = _ => Enumerable.Range(1, 90).Select(z => (z.ToString(), "ITU zone " + z)).ToList(),
            NumericKeys = true,
        };

        // WAE - the Worked-All-Europe countries: the European DXCC entities plus the
        // WAE-only ones.
        var wae = new AwardDefinition
        {
            Id = "WAE",
            Name = "WAE",
            Issuer = "DARC",
            Description = "Worked All Europe - the European countries of the WAE list: "
                        + "the DXCC entities in Europe plus the WAE-only ones (Sicily, "
                        + "Shetland, Bear Island, Vienna Intl Ctr, European Turkey).",
            Target = 40,                                        // the WAE Award minimum
            AllowedSources = new[] { "LOTW", "PAPER" },
            Columns = Standard(HfBands, sat: false),            // 160-6 m
            Key = (r, c) =>
            {
                // An empty WAE code means the QSO is not a WAE country; it is left out, not
                // flagged.
                string code = c.WaeOf(r);
                return (code.Length > 0 ? code : null, false);
            },
            Values = c => c.WaeCountries,
            Extras = res =>
            {
                // Band points - each country counts on at most 5 bands (160-10 m).
                int w = 0, cf = 0;
                // Only 160-10 m count, so 6m is left out. Any band ColumnIndex does not find (a
                // negative index) is dropped rather than indexing the cells.
                int[] cols = HfBands.Where(b => b != "6m").Select(res.ColumnIndex).Where(i => i >= 0).ToArray();
                // Outside rows are left out, so keys not on the WAE list earn no band points.
                foreach (var row in res.Rows.Where(r => !r.Outside))
                {
                    // There are nine such bands, but a country gives at most 5 points. A country
                    // worked on 7 bands scores 5 and one worked on 3 scores 3.
                    w += Math.Min(5, cols.Count(i => row.Cells[i].Worked));
                    cf += Math.Min(5, cols.Count(i => row.Cells[i].Confirmed));
                }
                return new[] { $"Band points (160-10 m, at most 5 per country): {w} worked, {cf} confirmed" };
            },
        };

        var ajd = new AwardDefinition
        {
            Id = "AJD",
            Name = "AJD",
            Issuer = "JARL",
            Description = "All Japan Districts - the ten Japanese call areas JA0..JA9, from the "
                        + "digit of the callsign (a /digit after the call moves it). Only QSOs "
                        + "with Japan (DXCC 339).",
            Target = 10,
            AllowedSources = new[] { "LOTW", "PAPER" },
            Columns = Standard(HfBands.Append("2m").Append("70cm"), sat: true),
            Key = (r, c) =>
            {
                // Only entity 339 takes part. By the description's rule a /digit moves the
                // district, so a call signing /3 counts for district 3.
                if (c.EntityOf(r) != JapanEntity)
                    return (null, false);                       // not a Japanese QSO
                string pfx = WpxPrefix.Of(r.Callsign);          // JA2IXW -> "JA2"
                // The last digit of the prefix is the district, whatever came before it.
                if (pfx.Length == 0 || !char.IsDigit(pfx[^1]))
                    return (null, true);
                // The district is a single character "0".."9", matching the keys of Values.
                return (pfx[^1].ToString(), false);
            },
            Values = _ => Enumerable.Range(0, 10).Select(d => (d.ToString(), $"District {d} (JA{d})")).ToList(),
            NumericKeys = true,
        };

        var waja = new AwardDefinition
        {
            Id = "WAJA",
            Name = "WAJA",
            Issuer = "JARL",
            Description = "Worked All Japan prefectures - the 47 prefectures, from the State "
                        + "field of QSOs with Japan (the ADIF codes 01..47, which Check LoTW "
                        + "fills in; a prefecture name is understood too).",
            Target = 47,
            AllowedSources = new[] { "LOTW", "PAPER" },
            Columns = Standard(HfBands.Append("2m").Append("70cm"), sat: true),
            Key = (r, c) =>
            {
                // Non-Japanese QSOs are out of scope. A Japanese QSO without a recognisable
                // prefecture is flagged instead.
                if (c.EntityOf(r) != JapanEntity)
                    return (null, false);
                string? p = Prefecture(r.State);
                if (p is null)
                    return (null, true);                        // a state field that is not a prefecture
                return (p, false);
            },
            Values = _ => JaPrefectures.Select(p => (p.Code, p.Name)).ToList(),
            NumericKeys = true,
        };

        // ----- CQ DX Award and CQ DX Marathon -----

        // Mixed and the mode groups only - shared by CQ DX and CQ DX Field.
        var modeColumns = Standard(Array.Empty<string>(), sat: false);

        var cqdx = new AwardDefinition
        {
            Id = "CQDX",
            Name = "CQ DX",
            Issuer = "CQ",
            Description = "CQ DX Award - 100 countries, Mixed and per mode. Counted on the "
                        + "DXCC entities.",
            Target = 100,
            AllowedSources = new[] { "LOTW", "PAPER", "EQSL_AG" },
            Columns = modeColumns,
            Key = (r, c) =>
            {
                // This is the same key as DXCC, but there are no Extras, so deleted entities get
                // no summary line.
                string e = c.EntityOf(r);
                return (e.Length > 0 ? e : null, false);
            },
            Values = c => c.Entities,
            NameOf = (k, c) =>
            {
                string n = c.Dxcc?.EntityName(k) ?? k;
                return (n == k ? "Entity " + k : n) + " (deleted)";
            },
        };

        // The Columns list is the same object as CQ DX's, so changing one in place changes both.
        var cqdxField = new AwardDefinition
        {
            Id = "CQDXFIELD",
            Name = "CQ DX Field",
            Issuer = "CQ",
            Description = "CQ DX Field Award - the 324 Maidenhead fields (the two letters of "
                        + "the locator, AA..RR).",
            Target = 100,
            AllowedSources = new[] { "LOTW", "PAPER", "EQSL_AG" },
            Columns = modeColumns,
            Key = (r, c) =>
            {
                string g = (r.Locator ?? "").Trim().ToUpperInvariant();
                // The field is the first two letters, each A..R after upper-casing. "jo31" gives
                // "JO", while "SA12" or an empty locator is flagged.
                if (g.Length < 2 || g[0] < 'A' || g[0] > 'R' || g[1] < 'A' || g[1] > 'R')
                    return (null, true);
                // Values builds 18 x 18 = 324 fields from char codes 65..82 ('A'..'R'), with the
                // first letter outer: AA, AB .. AR, BA .. RR.
                return (g[..2], false);
            },
            Values = _ => Enumerable.Range(65, 18)
                .SelectMany(c => Enumerable.Range(65, 18), (d, b) => ((char)d + "" + (char)b, "Field " + (char)d + (char)b))
                .ToList(),
        };

        // Every calendar year starts at zero; its total is what the marathon shows.
        int year = DateTime.UtcNow.Year;
        // The current UTC year and the four before it, newest first. The list is computed once
        // when All is built, so the columns keep the year the program started in.
        var years = Enumerable.Range(0, 5).Select(i => year - i).ToArray();
        var marathon = new AwardDefinition
        {
            Id = "MARATHON",
            Name = "Marathon",
            Issuer = "CQ",
            Description = "CQ DX Marathon - every calendar year starts at zero; each country "
                        + "(DXCC entity) and each CQ zone counts once, WORKED is enough. One "
                        + "column per year; the score is countries + zones.",
            Target = 0,                                         // the score, not a target
            AllowedSources = new[] { "LOTW", "PAPER", "EQSL_AG" },
            Columns = years.Select(y => new AwardColumn(y.ToString(), y.ToString(),
                r => YearOf(r) == y)).ToList(),
            Key = (r, c) =>
            {
                string e = c.EntityOf(r);
                // The "C" prefix has to match the one added in Values. If it changes in one place
                // and not the other, every key falls outside the list.
                return (e.Length > 0 ? "C" + e : null, false);  // countries only; the zones are counted in the banner
            },
            Values = c => c.Entities.Select(e => ("C" + e.Item1, e.Item2)).ToList(),
            Extras = res => MarathonLines(res, years),
        };

        // This order is the order of All and of Listed. The RefAwards come after the fixed awards.
        return new List<AwardDefinition>
            { dxcc, was, wac, waz, vucc, wpx, itu, wae, ajd, waja, cqdx, cqdxField, marathon, waip() }
            .Concat(RefAwards.Build())
            .ToList();
    }

    /// <summary>
    /// WAIP - Worked All Italian Provinces, from the State field of QSOs with Italy
    /// and Sardinia.
    /// </summary>
    private static AwardDefinition waip()
    {
        var wa = new AwardDefinition
        {
            Id = "WAIP",
            Name = "WAIP",
            Issuer = "ARI",
            Description = "Worked All Italian Provinces - the 107 provinces, from the State "
                        + "field of QSOs with Italy (Sicily included) and Sardinia: the ADIF "
                        + "code (RM), LoTW's \"RM // ROMA\" or the name.",
            Target = 100,                                       // the WAIP Award minimum
            AllowedSources = new[] { "LOTW", "PAPER" },
            Columns = Standard(HfBands, sat: false),            // 160-6 m
            Key = (r, c) =>
            {
                // Sicily has no entity of its own here, so it comes in through 248.
                if (!ItalyEntities.Contains(c.EntityOf(r)))
                    return (null, false);                       // another country
                string? p = Province(r.State);
                if (p is null)
                    return (null, true);                        // a state field that is not a province
                return (p, false);
            },
            Values = _ => ItProvinces.Select(p => (p.Code, p.Name)).ToList(),
        };
        return wa;
    }

    /// <summary>The year of a QSO - from the ADIF QSO_DATE (yyyyMMdd), 0 without one.</summary>
    public static int YearOf(QsoRecord r)
    {
        // The first four characters of yyyyMMdd give the year. A value shorter than 4 or not
        // numeric gives 0, which matches no marathon column.
        string d = (r.Date ?? "").Trim();
        return d.Length >= 4 && int.TryParse(d[..4], out int y) ? y : 0;
    }

    /// <summary>The marathon banner: per year the countries and the zones, and the total.</summary>
    private static IEnumerable<string> MarathonLines(AwardResult res, int[] years)
    {
        // Zones are taken only from QSOs credited to some cell. A QSO whose entity gave no key has
        // no row, so its zone is not counted either.
        var qsos = res.Rows.SelectMany(r => r.Cells.SelectMany(c => c.Qsos)).Distinct().ToList();
        for (int i = 0; i < years.Length; i++)
        {
            // Column i of the marathon is years[i], since the columns are built from years in the
            // same order. The country count for a year is the Worked count of that column.
            int countries = res.Worked(i);
            // Only zones 1..40 count, once per year. Without a Context the zone is 0 and is
            // dropped.
            int zones = qsos.Where(q => YearOf(q) == years[i])
                .Select(q => res.Context?.CqZoneOf(q) ?? 0).Where(z => z is >= 1 and <= 40).Distinct().Count();
            // A year with neither countries nor zones gets no line.
            if (countries + zones > 0)
                yield return $"{years[i]}: {countries} countries + {zones} zones = {countries + zones}";
        }
    }

    /// <summary>
    /// The match ignores case and gives null when nothing matches. It searches All, so activator
    /// views left out of Listed are found too.
    /// </summary>
    public static AwardDefinition? ById(string id)
        => All.FirstOrDefault(a => a.Id.Equals(id, StringComparison.OrdinalIgnoreCase));

    // ----- catalogues the awards are built from -----

    internal static readonly string[] HfBands =
        { "160m", "80m", "40m", "30m", "20m", "17m", "15m", "12m", "10m", "6m" };

    /// <summary>The 50 United States - code and name.</summary>
    public static readonly (string Code, string Name)[] UsStates =
    {
        ("AL", "Alabama"), ("AK", "Alaska"), ("AZ", "Arizona"), ("AR", "Arkansas"),
        ("CA", "California"), ("CO", "Colorado"), ("CT", "Connecticut"), ("DE", "Delaware"),
        ("FL", "Florida"), ("GA", "Georgia"), ("HI", "Hawaii"), ("ID", "Idaho"),
        ("IL", "Illinois"), ("IN", "Indiana"), ("IA", "Iowa"), ("KS", "Kansas"),
        ("KY", "Kentucky"), ("LA", "Louisiana"), ("ME", "Maine"), ("MD", "Maryland"),
        ("MA", "Massachusetts"), ("MI", "Michigan"), ("MN", "Minnesota"), ("MS", "Mississippi"),
        ("MO", "Missouri"), ("MT", "Montana"), ("NE", "Nebraska"), ("NV", "Nevada"),
        ("NH", "New Hampshire"), ("NJ", "New Jersey"), ("NM", "New Mexico"), ("NY", "New York"),
        ("NC", "North Carolina"), ("ND", "North Dakota"), ("OH", "Ohio"), ("OK", "Oklahoma"),
        ("OR", "Oregon"), ("PA", "Pennsylvania"), ("RI", "Rhode Island"), ("SC", "South Carolina"),
        ("SD", "South Dakota"), ("TN", "Tennessee"), ("TX", "Texas"), ("UT", "Utah"),
        ("VT", "Vermont"), ("VA", "Virginia"), ("WA", "Washington"), ("WV", "West Virginia"),
        ("WI", "Wisconsin"), ("WY", "Wyoming"),
    };

    /// <summary>DXCC entities that carry WAS - 291 United States, 6 Alaska, 110 Hawaii.</summary>
    private static readonly HashSet<string> WasEntities = new() { "291", "6", "110" };

    public static readonly (string Code, string Name)[] Continents =
    {
        ("AF", "Africa"), ("AS", "Asia"), ("EU", "Europe"),
        ("NA", "North America"), ("OC", "Oceania"), ("SA", "South America"),
    };

    /// <summary>
    /// The VUCC bands (6 m and up) with the per-band requirement in confirmed squares:
    /// 100 on 6 m and 2 m, fewer up the microwave ladder (ARRL).
    /// </summary>
    private static readonly (string Band, int Needed)[] VuccBands =
    {
        ("6m", 100), ("2m", 100), ("1.25m", 50), ("70cm", 50),
        ("33cm", 25), ("23cm", 25), ("13cm", 10), ("9cm", 5),
        ("6cm", 5), ("3cm", 5), ("1.25cm", 5),
    };

    /// <summary>DXCC entities of the WAIP award - Italy (248, Sicily included) and Sardinia (225).</summary>
    private static readonly HashSet<string> ItalyEntities = new() { "248", "225" };

    /// <summary>
    /// The 107 Italian provinces of the WAIP list - ADIF code and name. Sicily
    /// (AG CL CT EN ME PA RG SR TP) and Sardinia (CA NU OR SS SU) count.
    /// </summary>
    public static readonly (string Code, string Name)[] ItProvinces =
    {
        ("AG", "Agrigento"), ("AL", "Alessandria"), ("AN", "Ancona"), ("AO", "Aosta"),
        ("AP", "Ascoli Piceno"), ("AQ", "L'Aquila"), ("AR", "Arezzo"), ("AT", "Asti"),
        ("AV", "Avellino"), ("BA", "Bari"), ("BG", "Bergamo"), ("BI", "Biella"),
        ("BL", "Belluno"), ("BN", "Benevento"), ("BO", "Bologna"), ("BR", "Brindisi"),
        ("BS", "Brescia"), ("BT", "Barletta-Andria-Trani"), ("BZ", "Bolzano"), ("CA", "Cagliari"),
        ("CB", "Campobasso"), ("CE", "Caserta"), ("CH", "Chieti"), ("CL", "Caltanissetta"),
        ("CN", "Cuneo"), ("CO", "Como"), ("CR", "Cremona"), ("CS", "Cosenza"),
        ("CT", "Catania"), ("CZ", "Catanzaro"), ("EN", "Enna"), ("FC", "Forli-Cesena"),
        ("FE", "Ferrara"), ("FG", "Foggia"), ("FI", "Firenze"), ("FM", "Fermo"),
        ("FR", "Frosinone"), ("GE", "Genova"), ("GO", "Gorizia"), ("GR", "Grosseto"),
        ("IM", "Imperia"), ("IS", "Isernia"), ("KR", "Crotone"), ("LC", "Lecco"),
        ("LE", "Lecce"), ("LI", "Livorno"), ("LO", "Lodi"), ("LT", "Latina"),
        ("LU", "Lucca"), ("MB", "Monza e Brianza"), ("MC", "Macerata"), ("ME", "Messina"),
        ("MI", "Milano"), ("MN", "Mantova"), ("MO", "Modena"), ("MS", "Massa-Carrara"),
        ("MT", "Matera"), ("NA", "Napoli"), ("NO", "Novara"), ("NU", "Nuoro"),
        ("OR", "Oristano"), ("PA", "Palermo"), ("PC", "Piacenza"), ("PD", "Padova"),
        ("PE", "Pescara"), ("PG", "Perugia"), ("PI", "Pisa"), ("PN", "Pordenone"),
        ("PO", "Prato"), ("PR", "Parma"), ("PT", "Pistoia"), ("PU", "Pesaro e Urbino"),
        ("PV", "Pavia"), ("PZ", "Potenza"), ("RA", "Ravenna"), ("RC", "Reggio Calabria"),
        ("RE", "Reggio Emilia"), ("RG", "Ragusa"), ("RI", "Rieti"), ("RM", "Roma"),
        ("RN", "Rimini"), ("RO", "Rovigo"), ("SA", "Salerno"), ("SI", "Siena"),
        ("SO", "Sondrio"), ("SP", "La Spezia"), ("SR", "Siracusa"), ("SS", "Sassari"),
        ("SU", "Sud Sardegna"), ("SV", "Savona"), ("TA", "Taranto"), ("TE", "Teramo"),
        ("TN", "Trento"), ("TO", "Torino"), ("TP", "Trapani"), ("TR", "Terni"),
        ("TS", "Trieste"), ("TV", "Treviso"), ("UD", "Udine"), ("VA", "Varese"),
        ("VB", "Verbano-Cusio-Ossola"), ("VC", "Vercelli"), ("VE", "Venezia"), ("VI", "Vicenza"),
        ("VR", "Verona"), ("VT", "Viterbo"), ("VV", "Vibo Valentia"),
    };

    /// <summary>
    /// The 47 Japanese prefectures - ADIF code and name.
    /// </summary>
    public static readonly (string Code, string Name)[] JaPrefectures =
    {
        ("01", "Hokkaido"), ("02", "Aomori"), ("03", "Iwate"), ("04", "Akita"),
        ("05", "Yamagata"), ("06", "Miyagi"), ("07", "Fukushima"), ("08", "Niigata"),
        ("09", "Nagano"), ("10", "Tokyo"), ("11", "Kanagawa"), ("12", "Chiba"),
        ("13", "Saitama"), ("14", "Ibaraki"), ("15", "Tochigi"), ("16", "Gunma"),
        ("17", "Yamanashi"), ("18", "Shizuoka"), ("19", "Gifu"), ("20", "Aichi"),
        ("21", "Mie"), ("22", "Kyoto"), ("23", "Shiga"), ("24", "Nara"),
        ("25", "Osaka"), ("26", "Wakayama"), ("27", "Hyogo"), ("28", "Toyama"),
        ("29", "Fukui"), ("30", "Ishikawa"), ("31", "Okayama"), ("32", "Shimane"),
        ("33", "Yamaguchi"), ("34", "Tottori"), ("35", "Hiroshima"), ("36", "Kagawa"),
        ("37", "Tokushima"), ("38", "Ehime"), ("39", "Kochi"), ("40", "Fukuoka"),
        ("41", "Saga"), ("42", "Nagasaki"), ("43", "Kumamoto"), ("44", "Oita"),
        ("45", "Miyazaki"), ("46", "Kagoshima"), ("47", "Okinawa"),
    };

    /// <summary>Every award, built once.</summary>
    public static readonly IReadOnlyList<AwardDefinition> All = Build();

    /// <summary>
    /// The award list shown and counted - the activator-only views kept out.
    /// </summary>
    public static readonly IReadOnlyList<AwardDefinition> Listed =
        All.Where(a => !a.IsActivatorView).ToList();
}
