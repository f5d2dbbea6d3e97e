using ShackAssistant.Models;
using System;
using System.Collections.Generic;
using System.Linq;
namespace ShackAssistant.Helpers.Awards
{
    // What one award/summit says out of a personal log: for each column, where the QSO was
    // confirmed (best source = lowest Rank, or none of the awards'), and for each row, its name
    // and per-column QSOs for the receipt; the possible set (rows missing in every column) includes
    // values never worked (DXCC) and — when known — the denominator's names that have no row at all
    // (SOTA's unnamed refs). Record-driven awards (WAZ/WAS) pass no `values`; rows are what's there.
    public sealed record AwardStanding(
        int Score,
        (int Value, string Name)? Reached,
        (int Value, string Name)? Next,
        string? Missing) // null = all columns complete
    {
        /// <summary>
        /// Needs a level reached and every column complete, so an award with neither Levels nor
        /// Target never qualifies.
        /// </summary>
        public bool Qualifies => Reached.HasValue && Missing == null;
        // Folds the definition's Score/Levels — and Condition, when there is one (Worked All
        // Continents is a set, none a number) — into the scoreboard's one row shape: Compute
        // doesn't know what an award values, so this is where each definition's says it.
        public static AwardStanding Of(AwardResult r)
        {
            var d = r.Definition;
            // With no Levels, Target becomes a single level named after the award; with neither,
            // Reached and Next both stay null.
            var levels = d.Levels.Count > 0 ? d.Levels
                : d.Target > 0 ? new[] { (d.Target, d.Name) } : Array.Empty<(int, string)>();
            var score = r.Score;
            (int, string)? reached = null, next = null;
            // Levels must be ascending: the loop stops at the first unmet one, so Reached is the
            // last level met before it.
            foreach (var l in levels)
                if (score >= l.Item1) reached = l;
                else { next = l; break;
                }
            return new AwardStanding(score, reached, next, d.Condition?.Invoke(r));
        }
    }
    public static class AwardEngine
    {
        // Qsos: the whole log, in logbook order (callsign resolution needs Records, which Compute
        // sets once here); counted: the log's current sources (the engine keeps AllowedSources).
        public static AwardResult Compute(AwardDefinition def, IEnumerable<QsoRecord> records,
            AwardContext ctx, IEnumerable<IConfirmSource> counted)
        {
            // Sorted by Rank so that the first source confirming a QSO is its best one.
            var use = counted.Where(s => def.AllowedSources.Contains(s.Id, StringComparer.OrdinalIgnoreCase))
                .OrderBy(s => s.Rank).ToList();
            var values = def.Values(ctx);
            var rows = new Dictionary<string, AwardRow>(StringComparer.OrdinalIgnoreCase);
            int nc = def.Columns.Count;
            AwardRow NewRow(string key, string name, bool outside) => new()
            {
                Key = key, Name = name, Outside = outside,
                Cells = Enumerable.Range(0, nc).Select(_ => new AwardCell()).ToArray()
            };
            AwardRow RowFor(string key)
            {
                if (!rows.TryGetValue(key, out var row))
                {
                    // Rows from values are added first as inside, so a new key is outside only
                    // when a values set exists.
                    bool outside = values.Count > 0;
                    var name = def.NameOf?.Invoke(key, ctx) ?? key;
                    rows[key] = row = NewRow(key, name, outside);
                }
                return row;
            }
            void Confirm(string key, QsoRecord r)
            {
                var row = RowFor(key);
                for (int c = 0; c < nc; c++)
                    if (def.Columns[c].Includes(r))
                    {
                        var cell = row.Cells[c];
                        cell.Qsos.Add(r);
                        var src = use.FirstOrDefault(s => s.IsConfirmed(r));
                        // The cell keeps the lowest-Rank counted source across its QSOs;
                        // OtherSource keeps the first confirmation from any source, and only when
                        // no counted source confirms.
                        if (src != null) { if (cell.Best == null || src.Rank < cell.Best.Rank) { cell.Best = src; cell.BestQso = r; } }
                        else cell.OtherSource ??= ConfirmSources.All.FirstOrDefault(s => s.IsConfirmed(r));
                    }
            }
            // Must run before the record loop so RowFor finds these rows and leaves them inside.
            foreach (var (key, name) in values)
                rows.TryAdd(key, NewRow(key, name, false));
            var unknown = new List<QsoRecord>();
            // Enumerated once so ctx.Records and the loop see the same records.
            var recs = records as IReadOnlyList<QsoRecord> ?? records.ToList();
            ctx.Records = recs; // record-level gates (distinguish-by-number's unique callsigns)
            foreach (var r in recs)
                if (def.Keys != null) { foreach (var k in def.Keys(r, ctx)) Confirm(k, r); }
                else
                {
                    var (key, demote) = def.Key(r, ctx);
                    // A null key goes to Unknown only when demoted; otherwise the QSO is dropped.
                    if (key == null) { if (demote) unknown.Add(r); }
                    else Confirm(key, r);
                }
            var list = rows.Values.ToList();
            list.Sort((a, b) =>
            {
                if (a.Outside != b.Outside) return a.Outside ? 1 : -1;
                // Falls through to the text comparisons unless both keys parse.
                if (def.NumericKeys && int.TryParse(a.Key, out var na) && int.TryParse(b.Key, out var nb)) return na.CompareTo(nb);
                if (def.Program != null) return string.Compare(a.Key, b.Key, StringComparison.OrdinalIgnoreCase);
                return values.Count > 0 && !def.NumericKeys
                    ? string.Compare(a.Name, b.Name, StringComparison.CurrentCultureIgnoreCase)
                    : string.Compare(a.Key, b.Key, StringComparison.OrdinalIgnoreCase);
            });
            return new AwardResult { Definition = def, Counted = use, Rows = list, Unknown = unknown, Possible = values.Count, Context = ctx };
        }
    }
}
