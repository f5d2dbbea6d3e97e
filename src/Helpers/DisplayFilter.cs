using ShackAssistant.Models;

namespace ShackAssistant.Helpers;

/// <summary>
/// Session-only focus filter for the log grid: hide any combination of mode /
/// band, contest rows, and QSL-status buckets. Empty = show everything.
/// This is a view filter — it never touches the logbook.
/// </summary>
public class DisplayFilter
{
    /// <summary>
    /// Matching ignores case. A null mode or band is matched as "".
    /// </summary>
    public HashSet<string> HiddenModes { get; } = new(StringComparer.OrdinalIgnoreCase);
    public HashSet<string> HiddenBands { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// A row is a contest QSO when it has a contest name, an exchange, a
    /// section, or per-row station info.
    /// </summary>
    public static bool IsContest(QsoRecord r)
        => !string.IsNullOrWhiteSpace(r.Contest)
            || !string.IsNullOrWhiteSpace(r.SentExchange)
            || !string.IsNullOrWhiteSpace(r.ReceivedExchange)
            || !string.IsNullOrWhiteSpace(r.ArrlSect)
            || !string.IsNullOrWhiteSpace(r.Transmitter)
            || !string.IsNullOrWhiteSpace(r.StationName);

    public bool ShowContest = true;

    /// <summary>QSL buckets: "Yes"/"Y" counts as yes, anything else as no.</summary>
    public bool QslSentYes = true;
    public bool QslSentNo = true;
    public bool QslRcvdYes = true;
    public bool QslRcvdNo = true;

    /// <summary>
    /// This is true as soon as anything is hidden or any QSL bucket is switched off.
    /// </summary>
    public bool IsActive =>
        HiddenModes.Count > 0 || HiddenBands.Count > 0 || !ShowContest || !QslSentYes || !QslSentNo || !QslRcvdYes || !QslRcvdNo;

    public void Clear()
    {
        HiddenModes.Clear();
        HiddenBands.Clear();
        ShowContest = true;
        QslSentYes = QslSentNo = QslRcvdYes = QslRcvdNo = true;
    }

    public bool Allows(QsoRecord r)
    {
        if (HiddenModes.Count > 0 && HiddenModes.Contains(r.Mode ?? "")) return false;
        if (HiddenBands.Count > 0 && HiddenBands.Contains(r.Band ?? "")) return false;
        if (!ShowContest && IsContest(r)) return false;

        // This is skipped while both buckets are on. With both off, every row is hidden. The Yes/Y
        // test is case-sensitive, so "yes" falls into the no bucket.
        if (!QslSentYes || !QslSentNo)
        {
            var s = r.QslSent;
            if ((s == "Yes" || s == "Y") ? !QslSentYes : !QslSentNo) return false;
        }
        if (!QslRcvdYes || !QslRcvdNo)
        {
            var s = r.QslReceived;
            if ((s == "Yes" || s == "Y") ? !QslRcvdYes : !QslRcvdNo) return false;
        }

        return true;
    }
}
