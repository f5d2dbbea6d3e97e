using System.Collections.Generic;

namespace ShackAssistant.Models;

/// <summary>
/// Applies changes from another copy of the logbook to this one, letting the per-machine counters
/// decide which edit or removal wins.
/// </summary>
public static class LogMerge
{
    public sealed record Done(int Added, int Edited, int Removed)
    {
        public bool Nothing => Added == 0 && Edited == 0 && Removed == 0;

        public override string ToString()
        {
            List<string> parts = [];
            if (Added > 0) parts.Add($"{Added} logged");
            if (Edited > 0) parts.Add($"{Edited} changed");
            if (Removed > 0) parts.Add($"{Removed} deleted");
            return parts.Count == 0 ? "nothing" : string.Join(", ", parts);
        }
    }

    /// <summary>
    /// The book is read once into lookups, then changed in three passes: removals, then
    /// replacements in place, then new rows at the top.
    /// </summary>
    public static Done Apply(LogBook book, IReadOnlyList<LogChange> changes)
    {
        if (changes.Count == 0) return new Done(0, 0, 0);

        var position = new Dictionary<string, int>(StringComparer.Ordinal);
        var have = new Dictionary<string, (string Origin, long Seq)>(StringComparer.Ordinal);
        for (int i = 0; i < book.Records.Count; i++)
        {
            QsoRecord r = book.Records[i];
            if (r.Uid.Length == 0) continue;
            position[r.Uid] = i;
            have[r.Uid] = (r.Origin, r.OriginSeq);
        }
        // Uids that already carry a tombstone; its counter is what a change adding one of these
        // must beat.
        var buried = new HashSet<string>(book.Gone.Select(t => t.Uid), StringComparer.Ordinal);
        foreach (Tomb t in book.Gone) have.TryAdd(t.Uid, (t.Origin, t.Seq));

        var deleted = new HashSet<string>(StringComparer.Ordinal);    // rows gone from the book
        var replaced = new Dictionary<string, QsoRecord>(StringComparer.Ordinal);
        var grown = new List<QsoRecord>();                            // new rows, in the order they came
        var slot = new Dictionary<string, int>(StringComparer.Ordinal);
        int added = 0, edited = 0, removed = 0;

        foreach (LogChange c in changes)
        {
            if (c.Uid.Length == 0) continue;

            // A uid counts as held if it is already in the book or was added earlier in this same
            // batch.
            bool mine = (position.ContainsKey(c.Uid) && !deleted.Contains(c.Uid)) || slot.ContainsKey(c.Uid);

            // A change with a counter of zero or below is never skipped by this test.
            if (c.Seq > 0 && have.TryGetValue(c.Uid, out var had) && !Newer(c.Origin, c.Seq, had))
                continue;                                   // that is the one we already had

            if (c.Rec is null)                              // deleted on the other machine
            {
                // The tombstone is only written when it carries an origin, but the uid is still
                // treated as buried for the rest of the batch.
                if (buried.Add(c.Uid) && c.Origin.Length > 0)
                    book.Gone.Add(new Tomb(c.Uid, c.Origin, c.Seq));
                have[c.Uid] = (c.Origin, c.Seq);

                if (!mine) continue;                        // already gone
                // A row added earlier in this batch is blanked in place rather than removed, so
                // the slot numbers kept for later rows still point at the right entries.
                if (slot.Remove(c.Uid, out int s)) { grown[s] = null!; added--; }
                else { deleted.Add(c.Uid); replaced.Remove(c.Uid); removed++; }
                continue;
            }

            if (mine)                                       // edited there
            {
                // A second edit to the same uid in one batch replaces the first and is counted
                // once.
                if (slot.TryGetValue(c.Uid, out int s)) grown[s] = c.Rec;
                else if (replaced.TryAdd(c.Uid, c.Rec)) edited++;
                else replaced[c.Uid] = c.Rec;
                have[c.Uid] = (c.Origin, c.Seq);
                continue;
            }

            // A tombstone here outranks an add that came through without a newer counter; a newer
            // one brings the row back and the tombstone goes.
            if (buried.Contains(c.Uid) && c.Seq <= 0) continue;   // deleted here after, so stays deleted
            if (buried.Remove(c.Uid)) book.Gone.RemoveAll(t => t.Uid == c.Uid);
            slot[c.Uid] = grown.Count;
            grown.Add(c.Rec);
            have[c.Uid] = (c.Origin, c.Seq);
            added++;
        }

        if (removed > 0) book.Records.RemoveAll(r => r.Uid.Length > 0 && deleted.Contains(r.Uid));
        if (replaced.Count > 0)
            for (int i = 0; i < book.Records.Count; i++)
            {
                string u = book.Records[i].Uid;
                if (u is not null && u.Length > 0 && replaced.TryGetValue(u, out QsoRecord rec))
                    book.Records[i] = rec;
            }
        // Rows are inserted in reverse before going in at the top, so the last to arrive ends up
        // first. Blanked slots are filtered out.
        if (added > 0) book.Records.InsertRange(0, ((IEnumerable<QsoRecord>)grown).Reverse().Where(r => r is not null));
        return new Done(added, edited, removed);
    }

    /// <summary>True when (<paramref name="origin"/>, <paramref name="seq"/>) is later than what the book holds for that QSO.
    /// The counter rules, and the id breaks a tie so both machines agree on one winner.</summary>
    public static bool Newer(string origin, long seq, QsoRecord have) =>
        Newer(origin, seq, (have.Origin, have.OriginSeq));

    /// <summary>
    /// The higher counter wins. On a tie the origin that sorts later, ignoring case, wins; for
    /// example ("B", 5) beats ("a", 5), and neither beats ("a", 6).
    /// </summary>
    private static bool Newer(string origin, long seq, (string Origin, long Seq) have)
    {
        if (seq != have.Seq) return seq > have.Seq;
        return string.Compare(origin, have.Origin, StringComparison.OrdinalIgnoreCase) > 0;
    }
}
