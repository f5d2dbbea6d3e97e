using ShackAssistant.Models;

namespace ShackAssistant.Helpers;

/// <summary>
/// Shared display filters for the log and search lists. By default
/// everything is shown. Only the local caches filter; the underlying data
/// and statistics are unchanged.
/// </summary>
public class DisplayFilter
{
    /// <summary>
    /// Set lookups ignore case, so hiding "ssb" also hides records logged as "SSB".
    /// </summary>
    public HashSet<string> HiddenModes { get; } = new(StringComparer.OrdinalIgnoreCase);
    public HashSet<string> HiddenBands { get; } = new(StringComparer.OrdinalIgnoreCase);
    public bool ShowContest = true;
    public bool QslSentYes = true, QslSentNo = true;
    public bool QslRcvdYes = true, QslRcvdNo = true;

    /// <summary>
    /// True when any contest fields are populated. This approximates a
    /// contest QSO, since the record has no dedicated contest flag.
    /// </summary>
    public static bool IsContest(QsoRecord r) =>
        !string.IsNullOrWhiteSpace(r.Contest)
        || !string.IsNullOrWhiteSpace(r.SentExchange)
        || !string.IsNullOrWhiteSpace(r.ReceivedExchange)
        || !string.IsNullOrWhiteSpace(r.ArrlSect)
        || !string.IsNullOrWhiteSpace(r.Transmitter)
        || !string.IsNullOrWhiteSpace(r.StationName);

    /// <summary>
    /// True when any setting differs from the defaults that Clear restores. Use it to tell whether
    /// the lists are showing only part of the log.
    /// </summary>
    public bool IsActive => HiddenModes.Count > 0 || HiddenBands.Count > 0
        || !ShowContest || !QslSentYes || !QslSentNo || !QslRcvdYes || !QslRcvdNo;

    public void Clear()
    {
        HiddenModes.Clear();
        HiddenBands.Clear();
        ShowContest = true;
        QslSentYes = QslSentNo = QslRcvdYes = QslRcvdNo = true;
    }

    public bool Allows(QsoRecord r)
    {
        // A null Mode or Band is matched as "", so an empty entry in a hidden set hides records
        // that have no value.
        if (HiddenModes.Count > 0 && HiddenModes.Contains(r.Mode ?? "")) return false;
        if (HiddenBands.Count > 0 && HiddenBands.Contains(r.Band ?? "")) return false;
        if (!ShowContest && IsContest(r)) return false;
        // Each QSL pair splits records into sent or not sent. Clearing both flags of a pair hides
        // every record.
        if (!QslSentYes || !QslSentNo)
        {
            var s = r.QslSent;
            // Only the exact, case-sensitive strings "Yes" and "Y" count as sent. Null, "N", "yes"
            // and any other value fall into the not-sent group.
            bool sent = s == "Yes" || s == "Y";
            if (sent ? !QslSentYes : !QslSentNo) return false;
        }
        if (!QslRcvdYes || !QslRcvdNo)
        {
            var s = r.QslReceived;
            bool rcvd = s == "Yes" || s == "Y";
            if (rcvd ? !QslRcvdYes : !QslRcvdNo) return false;
        }
        return true;
    }
}
