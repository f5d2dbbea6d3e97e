using System.Globalization;
using ShackAssistant.Models;

namespace ShackAssistant.Helpers;

/// <summary>LoTW confirmations: which report requests a check makes, the download, matching a
/// confirmation to a logged QSO, marking it confirmed and taking over what LoTW knows of the other
/// station.</summary>
public static class LotwQslService
{
    public const string ReportUrl = "https://lotw.arrl.org/lotwuser/lotwreport.adi";

    /// <summary>The station whose last check is remembered: the logbook's callsign.</summary>
    public static string StationKey(LogBook log) => log.StationGet("Callsign", "").Trim().ToUpperInvariant();

    /// <summary>The report requests of one check. A new-confirmations check is one request from the
    /// last check on (from the start when there was none); ALL asks again, one request per year of QSOs.</summary>
    public static List<(string Label, string? Since, string? StartDate)> DownloadSlices(LogBook log, bool all, DateTime nowUtc)
    {
        var slices = new List<(string, string?, string?)>();
        if (log.Records.Count == 0) return slices;
        if (!all)
        {
            string last = log.StationGet("LotwLastCheck", "").Trim();
            slices.Add((last.Length > 0 ? "since " + last : "all", last.Length > 0 ? last : "1900-01-01", null));
            return slices;
        }
        var years = log.Records.Select(r => r.Date ?? "").Where(d => d.Length >= 4 && char.IsDigit(d[0]))
            .Select(d => int.Parse(d.Substring(0, 4))).Where(y => y <= nowUtc.Year).Distinct().OrderBy(y => y);
        foreach (int y in years) slices.Add((y.ToString(), null, $"{y}-01-01"));
        return slices;
    }

    /// <summary>The confirmations (with the other station's details) of one request, as ADIF.
    /// A refused login or any other answer without an ADIF header throws.</summary>
    public static async Task<string> DownloadQsl(string user, string pass, string? since, string? startDate, CancellationToken token)
    {
        var q = new List<string>
        {
            "login=" + Uri.EscapeDataString(user), "password=" + Uri.EscapeDataString(pass),
            "qso_query=1", "qso_qsl=yes", "qso_qsldetail=yes", "qso_mydetail=yes",
        };
        if (since != null) q.Add("qso_qslsince=" + since);
        if (startDate != null)
        {
            q.Add("qso_startdate=" + startDate);
            q.Add("qso_enddate=" + startDate.Substring(0, 4) + "-12-31");
        }
        using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(5) };
        string body = await http.GetStringAsync(WebBase.Of(ReportUrl) + "?" + string.Join("&", q), token).ConfigureAwait(false);
        if (body.IndexOf("<EOH>", StringComparison.OrdinalIgnoreCase) < 0)
            throw new HttpRequestException("LoTW: " + (body.Split('\n').FirstOrDefault(l => l.Trim().Length > 0)?.Trim() ?? "no answer"));
        return body;
    }

    private static DateTime? When(QsoRecord r)
    {
        string date = (r.Date ?? "").Trim(), time = new string((r.Time ?? "").Where(char.IsDigit).ToArray()).PadRight(4, '0');
        return DateTime.TryParseExact(date + " " + time.Substring(0, 4), "yyyy-MM-dd HHmm", CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var t) ? t : null;
    }

    private static string ModeGroup(string? mode) => (mode ?? "").Trim().ToUpperInvariant() switch
    {
        "SSB" or "USB" or "LSB" or "AM" or "FM" or "PHONE" => "PHONE",
        "CW" => "CW",
        _ => "DATA",
    };

    /// <summary>The logged QSO a confirmation belongs to: same call and band, nearest in time. Exact
    /// when the time is within 30 minutes and the mode agrees; a QSO of the same day that is neither
    /// still matches, not exactly. Null when none.</summary>
    public static (QsoRecord Record, bool Exact)? Match(IEnumerable<QsoRecord> records, QsoRecord lotw)
    {
        var at = When(lotw);
        string call = (lotw.Callsign ?? "").Trim().ToUpperInvariant(), band = QsoRecord.NormalizeBand(lotw.Band);
        var best = records
            .Where(r => (r.Callsign ?? "").Trim().ToUpperInvariant() == call && QsoRecord.NormalizeBand(r.Band) == band)
            .Select(r => (r, gap: When(r) is { } w && at is { } a ? Math.Abs((w - a).TotalMinutes) : double.MaxValue))
            .OrderBy(x => x.gap).FirstOrDefault();
        if (best.r == null) return null;
        bool exact = best.gap <= 30 && ModeGroup(best.r.Mode) == ModeGroup(lotw.Mode);
        if (!exact && (best.r.Date ?? "") != (lotw.Date ?? "")) return null;
        return (best.r, exact);
    }

    /// <summary>Marks the QSO confirmed by LoTW with the confirmation's date; false when it already was.</summary>
    public static bool MarkConfirmed(QsoRecord r, QsoRecord lotw)
    {
        if ((r.LotwReceived ?? "").Trim().Equals("Y", StringComparison.OrdinalIgnoreCase)) return false;
        r.LotwReceived = "Y";
        string date = (lotw.LotwReceivedDate ?? "").Length > 0 ? lotw.LotwReceivedDate : lotw.QslReceivedDate ?? "";
        r.LotwReceivedDate = date.Length > 0 ? date : DateTime.UtcNow.ToString("yyyy-MM-dd");
        return true;
    }

    /// <summary>Fills what the QSO lacks from what LoTW knows of the other station (state, zones,
    /// grid, DXCC); 1 when anything was filled, else 0. <paramref name="isoTime"/> names the QSO in the log.</summary>
    public static int FillDetailsInto(QsoRecord r, QsoRecord lotw, string isoTime)
    {
        int filled = 0;
        void Fill(Func<string> get, Action<string> set, string value)
        {
            value = (value ?? "").Trim();
            if ((get() ?? "").Trim().Length == 0 && value.Length > 0) { set(value); filled++; }
        }
        Fill(() => r.State, v => r.State = v, LotwDetail.CleanSubdivision(lotw.State));
        Fill(() => r.CqZone, v => r.CqZone = v, lotw.CqZone);
        Fill(() => r.ItuZone, v => r.ItuZone = v, lotw.ItuZone);
        Fill(() => r.Locator, v => r.Locator = v.ToUpperInvariant(), lotw.Locator);
        Fill(() => r.Dxcc, v => r.Dxcc = v, lotw.Dxcc);
        if (filled > 0) AppLogger.Lotw.Info($"{r.Callsign} {isoTime}: {filled} detail(s) taken from LoTW");
        return filled > 0 ? 1 : 0;
    }
}
