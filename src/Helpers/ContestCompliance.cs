using System.Globalization;
using System.Linq;
using ShackAssistant.Models;

namespace ShackAssistant.Helpers;

/// Checks a contest log against the contest's own rules: off time (pauses at least
/// as long as the contest minimum) and band changes (count, limit and minimum time on a band).
public static class ContestCompliance
{
    private static readonly StringComparison O = StringComparison.OrdinalIgnoreCase;

    /// The findings to show next to the log. Empty when there is no contest or fewer
    /// than two QSOs with a readable time.
    public static IReadOnlyList<string> Check(ContestProfile? contest, IEnumerable<QsoRecord> qsos)
    {
        var findings = new List<string>();
        bool alsoMode;
        if (contest is null) return findings;
        string Raw(string s) => contest.Raw.TryGetValue(s, out var v) ? v.Trim() : "";
        // A missing or unreadable rule value gives 0, which switches that rule off.
        int Num(string v) => int.TryParse(Raw(v), out var n) ? n : 0;
        bool Yes(string y) => Raw(y).Equals("True", O);
        // Single operator or a multi-op category, from the contest's own entry class.
        string sec = (contest.CatOperator ?? "").Contains("MULTI", O) ? "MO" : "SO";
        // QSOs whose date and time cannot be read take no part in any check below.
        var stamped = qsos.Select(q => (q, t: When(q))).Where(x => x.t.HasValue)
                          .OrderBy(x => x.t!.Value).ToList();
        // alsoMode is read when KeyOf runs, so KeyOf may only be called after it is set further
        // down.
        string KeyOf(QsoRecord q) => alsoMode ? $"{q.Band}|{q.Mode}" : q.Band;
        if (stamped.Count < 2) return findings;

        var minOff = Num("MinimumOffTime");
        if (minOff > 0)
        {
            int breaks = 0; double total = 0;
            for (int i = 1; i < stamped.Count; i++)
            {
                var gap = (stamped[i].t!.Value - stamped[i - 1].t!.Value).TotalMinutes;
                // Only gaps of at least minOff count. With a 60 min minimum, a 75 min gap adds one
                // break and 75 min.
                if (gap >= minOff) { breaks++; total += gap; }
            }
            findings.Add(breaks == 0
                ? $"Off time: none longer than {minOff} min."
                : $"Off time: {breaks} break(s), {Span(total)} in total "
                  + $"(a break counts from {minOff} min).");
        }
        if (!Yes(sec == "SO" ? "SingleOpCountableBandChange" : "MultiOpCountableBandChange"))
            return findings;

        alsoMode = Yes("CountBandOrModeChange");
        int changes = 0, toosoon = 0;
        // A band has to stand for a minimum number of minutes before the next change;
        // the timer is read like every other rule of the contest.
        var minOnBand = Num(sec + "BandChangeTimerDuration");
        var holdsSince = stamped[0].t!.Value;
        for (int i = 1; i < stamped.Count; i++)
        {
            // The first QSO starts the first hold. Each change restarts the timer, so it measures
            // time since the previous change.
            if (!KeyOf(stamped[i].q).Equals(KeyOf(stamped[i - 1].q), O))
            {
                changes++;
                if (minOnBand > 0 && (stamped[i].t!.Value - holdsSince).TotalMinutes < minOnBand) toosoon++;
                holdsSince = stamped[i].t!.Value;
            }
        }
        var max = Num(sec + "BandChangeCountMax");
        string word = alsoMode ? "Band or mode changes" : "Band changes";
        // A limit of 0 or less is treated as no limit, and only the count is shown.
        findings.Add(max <= 0 ? $"{word}: {changes}."
            : changes <= max ? $"{word}: {changes}, and the limit is {max}."
            : $"{word}: {changes}, which is {changes - max} OVER the limit of {max}.");
        if (minOnBand > 0)
            findings.Add(toosoon == 0
                ? $"Every band change kept the {minOnBand} min. minimum on a band."
                : $"{toosoon} band change(s) came sooner than the {minOnBand} min. minimum on a band.");
        return findings;
    }

    private static string Span(double minutes)
    {
        // Fractions are cut off: 135.7 gives "2h15m", and 45 gives "45 min".
        int h = (int)(minutes / 60), m = (int)(minutes % 60);
        return h > 0 ? $"{h}h{m:00}m" : $"{m} min";
    }

    private static DateTime? When(QsoRecord q) =>
        DateTime.TryParse(q.Date + " " + q.Time, CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var t) ? t : null;
}
