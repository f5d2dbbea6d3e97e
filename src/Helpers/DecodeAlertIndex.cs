using ShackAssistant.Helpers.Awards;
using ShackAssistant.Models;

namespace ShackAssistant.Helpers;

/// <summary>What the logbook already contains, for the Decode Alert highlighter: O(1) lookups
/// by (kind × band × mode group). A key counts as confirmed when any of the counted sources
/// confirms the QSO. Call keys are base callsigns.</summary>
public sealed class DecodeAlertIndex
{
    private readonly HashSet<string> _w = new(StringComparer.Ordinal);
    private readonly HashSet<string> _c = new(StringComparer.Ordinal);
    public int Records { get; }

    public DecodeAlertIndex(IReadOnlyList<QsoRecord> records, AwardContext ctx,
                            IReadOnlyCollection<IConfirmSource> counted)
    {
        Records = records.Count;
        foreach (var r in records)
        {
            // keys use the normalized band name
            var band = QsoRecord.NormalizeBand(r.Band);
            var grp = ModeGroups.Of(r.Mode, r.Submode);
            bool cfm = counted.Any(s => s.IsConfirmed(r));

            // Each value is stored under up to four keys. For cqz 14 on band B in group G these
            // are "cqz:14", "cqz:14|B", "cqz:14@G" and "cqz:14|B@G". Lookups must build keys in
            // the same form.
            void add(string kind, string v)
            {
                // An empty value adds no key, so a record without an entity or prefix is not
                // counted for that kind.
                if (v.Length == 0) return;
                Add(kind + ":" + v, cfm);
                if (band.Length > 0) Add($"{kind}:{v}|{band}", cfm);
                if (grp.Length > 0)  Add($"{kind}:{v}@{grp}", cfm);
                if (band.Length > 0 && grp.Length > 0) Add($"{kind}:{v}|{band}@{grp}", cfm);
            }
            add("call", QsoRecord.BaseOf((r.Callsign ?? "").Trim().ToUpperInvariant()));
            add("dxcc", ctx.EntityOf(r));
            int cqz = ctx.CqZoneOf(r);
            if (cqz > 0) add("cqz", cqz.ToString());
            // ITU zone as stored on the record, 1-90
            if (int.TryParse((r.ItuZone ?? "").Trim(), out var ituz) && ituz >= 1 && ituz <= 90)
                add("ituz", ituz.ToString());
            add("cont", ctx.ContinentOf(r));
            // grid keys: the 4-char square and the 2-letter field
            var loc = (r.Locator ?? "").Trim().ToUpperInvariant();
            // Only the first four characters are checked, so "JO22AB" gives grid JO22 and field
            // JO.
            if (loc.Length >= 4 && DxccHelper.IsValidLocator(loc[..4]))
            {
                add("grid", loc[..4]);
                add("field", loc[..2]);
            }
            add("pfx", WpxPrefix.Of(r.Callsign));
        }
    }

    /// <summary>
    /// A key is confirmed once any record that produced it is confirmed. _c stays a subset of _w.
    /// </summary>
    private void Add(string key, bool confirmed)
    {
        _w.Add(key);
        if (confirmed) _c.Add(key);
    }

    public bool Worked(string key) => _w.Contains(key);
    public bool Confirmed(string key) => _c.Contains(key);
}
