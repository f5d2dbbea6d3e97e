using System.Globalization;
using ShackAssistant.Models;

namespace ShackAssistant.Helpers;

/// <summary>Checks a contest definition's <c>Raw</c> block asks for, reported as plain lines.
///
/// <c>MinimumOffTime</c> is the shortest gap between contacts that counts as a break; the breaks are
/// counted and their total length reported. The band change settings give the most changes allowed
/// and the minimum time to stay on a band, per single or multi operator category.
///
/// The QSO's own date and time are used for every measurement.</summary>
public static class ContestCompliance
{
    private static readonly StringComparison O = StringComparison.OrdinalIgnoreCase;

    public static IReadOnlyList<string> Check(ContestProfile? contest, IEnumerable<QsoRecord> qsos)
    {
        var lines = new List<string>();
        if (contest == null) return lines;

        // A missing key reads as an empty string, so Num gives 0 and Yes gives false, and a rule
        // the definition leaves out is skipped.
        string Raw(string k) => contest.Raw.TryGetValue(k, out var v) ? v.Trim() : "";
        int Num(string k) => int.TryParse(Raw(k), out int n) ? n : 0;
        bool Yes(string k) => Raw(k).Equals("True", O);

        // Any operator category containing "MULTI" uses the MO settings; everything else, null
        // included, falls back to SO.
        string op = (contest.CatOperator ?? "").Contains("MULTI", O) ? "MO" : "SO";

        // QSOs whose date and time don't parse are dropped before sorting, so they never open or
        // close a gap.
        var rows = qsos.Select(q => new { q, when = When(q) }).Where(x => x.when != null).OrderBy(x => x.when).ToList();
        bool alsoMode;
        // Declared before use, but only read in the band-change loop after it is set.
        string Key(QsoRecord q) => alsoMode ? q.Band + "|" + q.Mode : q.Band;
        if (rows.Count < 2) return lines;            // nothing to measure a rest or a change against

        // ── rests — how many, and how long in total ──────────────────────────
        int minimumOff = Num("MinimumOffTime");
        if (minimumOff > 0)
        {
            int breaks = 0; double off = 0;
            for (int i = 1; i < rows.Count; i++)
            {
                double gap = (rows[i].when!.Value - rows[i - 1].when!.Value).TotalMinutes;
                // A gap counts as a break from exactly MinimumOffTime on; with a 30 min minimum,
                // gaps of 30 and 45 give 2 breaks, 75 min in total.
                if (gap >= minimumOff) { breaks++; off += gap; }
            }
            lines.Add(breaks == 0
                ? $"Off time: none longer than {minimumOff} min."
                : $"Off time: {breaks} break(s), {Span(off)} in total "
                    + $"(a break counts from {minimumOff} min).");
        }

        // ── band changes ─────────────────────────────────────────────────────
        if (!Yes(op == "SO" ? "SingleOpCountableBandChange" : "MultiOpCountableBandChange")) return lines;
        alsoMode = Yes("CountBandOrModeChange");

        int changes = 0, rushed = 0;
        int hold = Num(op + "BandChangeTimerDuration");
        var movedAt = rows[0].when!.Value;
        for (int i = 1; i < rows.Count; i++)
        {
            // Keys compare without case, so "20m" and "20M" count as the same band.
            if (Key(rows[i].q).Equals(Key(rows[i - 1].q), O)) continue;
            changes++;
            // The hold is timed from the last change, not from the first QSO on the new band; with
            // a 10 min hold, changes at 0, 4 and 20 min count the one at 4 as rushed.
            if (hold > 0 && (rows[i].when!.Value - movedAt).TotalMinutes < hold) rushed++;
            movedAt = rows[i].when!.Value;
        }

        int limit = Num(op + "BandChangeCountMax");
        string word = alsoMode ? "Band or mode changes" : "Band changes";
        // A limit of 0 or less, or none given, reports the count with no judgment.
        lines.Add(limit <= 0
            ? $"{word}: {changes}."
            : changes <= limit
                ? $"{word}: {changes}, and the limit is {limit}."
                : $"{word}: {changes}, which is {changes - limit} OVER the limit of {limit}.");

        if (hold > 0)
            lines.Add(rushed == 0
                ? $"Every band change kept the {hold} min. minimum on a band."
                : $"{rushed} band change(s) came sooner than the {hold} min. minimum on a band.");

        return lines;
    }

    private static string Span(double minutes)
    {
        // Minutes are truncated, not rounded: 125.9 gives "2h05m" and 59.9 gives "59 min".
        int h = (int)(minutes / 60), m = (int)(minutes % 60);
        return h > 0 ? $"{h}h{m:00}m" : $"{m} min";
    }

    /// <summary>
    /// Times are read as UTC and kept as UTC, so the gaps don't shift with the PC's time zone.
    /// </summary>
    private static DateTime? When(QsoRecord q) =>
        DateTime.TryParse(q.Date + " " + q.Time, CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var t) ? t : null;
}
