/*
 * Awards are defined as data: each AwardDefinition carries delegates that turn a QSO into a key
 * and list every possible key, and AwardContext gives those delegates cached DXCC lookups plus
 * zone, continent and activation-count helpers. A result is a list of AwardRow, each holding one
 * AwardCell per definition column. AwardResult counts only rows not flagged Outside, and its Score
 * uses the definition's own delegate or else the credited count of the first column.
 */
using System.Windows.Forms;
using ShackAssistant.Models;

namespace ShackAssistant.Helpers.Awards;

public sealed record AwardDefinition
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    public required string Issuer { get; init; }
    public required string Description { get; init; }
    public int Target { get; init; }
    public required string[] AllowedSources { get; init; }
    public required IReadOnlyList<AwardColumn> Columns { get; init; }
    public required Func<QsoRecord, AwardContext, (string Key, bool Active)> Key { get; init; }
    public required Func<AwardContext, IReadOnlyList<(string Key, string Name)>> Values { get; init; }
    public Func<string, AwardContext, string>? NameOf { get; init; }
    public Func<AwardResult, IEnumerable<string>>? Extras { get; init; }
    public bool NumericKeys { get; init; }
    public Func<QsoRecord, AwardContext, IEnumerable<string>>? Keys { get; init; }
    public string? CreditNote { get; init; }
    /// <summary>
    /// Optional collections and strings default to empty rather than null, so callers can enumerate
    /// or print them without null checks.
    /// </summary>
    public IReadOnlyList<(int Value, string Name)> Levels { get; init; } = [];
    public Func<AwardResult, int>? Score { get; init; }
    public string ScoreUnit { get; init; } = "";
    public RefProgram? Program { get; init; }
    public Func<AwardResult, string?>? Condition { get; init; }
    public string ActivatorId { get; init; } = "";
    public bool IsActivatorView { get; init; }
    public Func<AwardRow, string?>? RowNote { get; init; }
    public string RowNoteHeader { get; init; } = "";
}

// Shared inputs for Key/Values: DXCC lookups are cached per callsign.
public sealed class AwardContext
{
    /// <summary>
    /// Keyed on the trimmed callsign, case-insensitively; null results are stored too, so a failed
    /// lookup is not retried for the same call.
    /// </summary>
    private readonly Dictionary<string, DxccLookupResult?> _cache = new(StringComparer.OrdinalIgnoreCase);
    public AwardContext(DxccHelper dxcc) => Dxcc = dxcc;
    public DxccHelper Dxcc { get; }
    public IReadOnlyList<QsoRecord> Records { get; internal set; } = Array.Empty<QsoRecord>();
    public IReadOnlyList<QsoRecord>? AllRecords { get; set; }
    private readonly Dictionary<string, int> _dayCount = new(StringComparer.OrdinalIgnoreCase);
    private IReadOnlyList<QsoRecord>? _dayCountOf;
    public int ActivationCount(RefProgram p, string reference, string date)
    {
        // Counts span AllRecords when it is set, else Records.
        var all = AllRecords ?? Records;
        // The count cache is cleared when a different list instance arrives, compared by
        // reference; adding to the same list in place keeps stale counts.
        if (!ReferenceEquals(_dayCountOf, all)) { _dayCount.Clear(); _dayCountOf = all; }
        // Program, reference and date joined by '|' form one cache key per activation day.
        var k = $"{p}|{reference}|{date}";
        if (!_dayCount.TryGetValue(k, out var n)) _dayCount[k] = n = MyRefs.Count(all, p, reference, date);
        return n;
    }
    public DxccLookupResult? Lookup(string call)
    {
        call = (call ?? "").Trim();
        // Blank calls or a missing helper yield null instead of calling the helper.
        if (call.Length == 0 || Dxcc == null) return null;
        if (!_cache.TryGetValue(call, out var r)) _cache[call] = r = Dxcc.Lookup(call, true, true);
        return r;
    }
    public string EntityOf(QsoRecord r)
    {
        // A positive integer in the log's own DXCC field wins; "0", blank or non-numeric text
        // falls through to the looked-up entity code, and an empty string means neither gave a
        // positive number.
        if (int.TryParse((r.Dxcc ?? "").Trim(), out var d) && d > 0) return d.ToString();
        return int.TryParse(Lookup(r.Callsign)?.EntityCode ?? "", out var l) && l > 0 ? l.ToString() : "";
    }
    public string ContinentOf(QsoRecord r) => (Lookup(r.Callsign)?.Continent ?? "").Trim().ToUpperInvariant();
    // Log's own value where sane, otherwise the looked-up zone.
    public int CqZoneOf(QsoRecord r) => int.TryParse((r.CqZone ?? "").Trim(), out var z) && z is >= 1 and <= 40 ? z : Lookup(r.Callsign) is { CqZone: >= 1 and <= 40 } l ? l.CqZone : 0;
    /// <summary>
    /// Same rule as CQ zones but with the range 1 to 90; 0 means no valid zone from either source.
    /// </summary>
    public int ItuZoneOf(QsoRecord r) => int.TryParse((r.ItuZone ?? "").Trim(), out var z) && z is >= 1 and <= 90 ? z : Lookup(r.Callsign) is { ItuZone: >= 1 and <= 90 } l ? l.ItuZone : 0;
    // WAE keys on the main prefix of European entities.
    public string WaeOf(QsoRecord r) { var l = Lookup(r.Callsign); return l is not null && l.Continent.Trim().Equals("EU", StringComparison.OrdinalIgnoreCase) ? l.MainPrefix.Trim() : ""; }
    private IReadOnlyList<(string Key, string Name)>? _wae;
    /// <summary>
    /// Built once: European entries grouped by main prefix, named after the first entry of each
    /// group, with " (WAE)" added when that entry is flagged WAE.
    /// </summary>
    public IReadOnlyList<(string Key, string Name)> WaeCountries => _wae ??= (Dxcc?.Entries ?? [])
        .Where(e => e.Continent.Trim().Equals("EU", StringComparison.OrdinalIgnoreCase) && e.MainPrefix.Trim().Length > 0)
        .GroupBy(e => e.MainPrefix.Trim(), StringComparer.OrdinalIgnoreCase)
        .Select(g => (g.Key, g.First().Name + (g.First().IsWae ? " (WAE)" : "")))
        .ToList<(string, string)>();
    private IReadOnlyList<(string, string)>? _entities;
    /// <summary>
    /// Cached on first use; an empty list stands in when there is no DXCC helper.
    /// </summary>
    public IReadOnlyList<(string Key, string Name)> Entities => _entities ??= Dxcc?.CurrentEntities() ?? (IReadOnlyList<(string, string)>)new List<(string, string)>();
}

// Cells are indexed by column.
public sealed class AwardCell
{
    public List<QsoRecord> Qsos { get; } = [];
    public IConfirmSource? Best { get; set; }
    public QsoRecord? BestQso { get; set; }
    public IConfirmSource? OtherSource { get; set; }
    public bool Worked => Qsos.Count > 0;
    /// <summary>
    /// A cell is confirmed once a best confirmation source has been assigned, whether or not it has
    /// QSOs.
    /// </summary>
    public bool Confirmed => Best != null;
}

public sealed class AwardRow
{
    public required string Key { get; init; }
    public required string Name { get; init; }
    /// <summary>
    /// Outside rows stay in Rows but are skipped by every Worked and Confirmed total.
    /// </summary>
    public bool Outside { get; init; }
    public required AwardCell[] Cells { get; init; }
}

public sealed class AwardResult
{
    public required AwardDefinition Definition { get; init; }
    public required IReadOnlyList<IConfirmSource> Counted { get; init; }
    public required List<AwardRow> Rows { get; init; }
    public required List<QsoRecord> Unknown { get; init; }
    public int Possible { get; init; }
    public AwardContext? Context { get; init; }

    public int Worked(int col) => Rows.Count(r => !r.Outside && r.Cells[col].Worked);
    public int Confirmed(int col) => Rows.Count(r => !r.Outside && r.Cells[col].Confirmed);
    /// <summary>
    /// Returns -1 when no column has the given id.
    /// </summary>
    public int ColumnIndex(string id) => Definition.Columns.ToList().FindIndex(c => c.Id == id);
    // Awards with a credit note count the worked QSO, not the confirmation.
    public int Credited(int col) => Definition.CreditNote == null ? Confirmed(col) : Worked(col);
    /// <summary>
    /// With no Score delegate, the score is Credited(0), so the first column sets the headline
    /// total.
    /// </summary>
    public int Score => Definition.Score?.Invoke(this) ?? Credited(0);
}
