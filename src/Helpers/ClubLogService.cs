/*
 * Exchanges log data with Club Log over HTTP. A single ADIF record is posted as a form for
 * realtime upload, a whole ADIF log is posted as a multipart file for bulk upload, and matches are
 * fetched with a GET query. FetchMatchesAsync turns the reply into either an error message or the
 * list built by ParseMatches. ApplyMatches then uses those Match records to set the Club Log match
 * flag and date on local QSOs. Both upload methods share one static HttpClient, while the fetch
 * uses the client its caller passes in.
 */
using System.Globalization;
using Newtonsoft.Json.Linq;
using ShackAssistant.Models;

namespace ShackAssistant.Helpers;

/// Talks to clublog.org: upload a QSO (realtime or bulk) and fetch matches back.
public static class ClubLogService
{
    // Registered Application API key for ShackAssistant (issued by Club Log)
    private const string AppApiKey = "YOUR_CLUBLOG_API_KEY";
    public const string MatchesUrl = "https://clublog.org/getmatches.php";
    /// <summary>
    /// One instance serves both upload methods; a request still running after 120 seconds fails
    /// with an exception, which their catch blocks turn into a message.
    /// </summary>
    private static readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(120) };

    /// <summary>
    /// Returns the HTTP status and trimmed body exactly as received, without judging success, so
    /// the caller decides what a given code means.
    /// </summary>
    public static async Task<(int code, string body)> UploadQsoAsync(string adif, string email, string password, string callsign)
    {
        try
        {
            var form = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["email"] = email,
                ["password"] = password,
                ["callsign"] = callsign,
                ["api"] = AppApiKey,
                ["adif"] = adif
            });
            var resp = await _http.PostAsync(WebBase.Of("https://clublog.org/realtime.php"), form);
            var body = (await resp.Content.ReadAsStringAsync()).Trim();
            return ((int)resp.StatusCode, body);
        }
        catch (Exception ex)
        {
            // Code 0 marks a failure before any HTTP status arrived, such as a network error or
            // timeout, with the exception message in place of a body.
            return (0, ex.Message);
        }
    }

    /// One match as Club Log reports it: who was worked, when, and where.
    public sealed record Match(string Call, string Dxcc, DateTime Utc, string Band);

    /// Fetches the matches Club Log holds for a callsign, optionally from a date on.
    /// Club Log takes the APPLICATION password, not the real one.
    public static async Task<(List<Match> matches, string? error)> FetchMatchesAsync(
        HttpClient http, string email, string password, string callsign, DateTime? since,
        CancellationToken ct, string url = "https://clublog.org/getmatches.php")
    {
        // Every value is percent-escaped, so characters such as @ in the e-mail or & in the
        // password cannot split the query string.
        var qs = new List<string>
        {
            $"api={Uri.EscapeDataString(AppApiKey)}",
            $"email={Uri.EscapeDataString(email)}",
            $"password={Uri.EscapeDataString(password)}",
            $"callsign={Uri.EscapeDataString(callsign)}",
        };
        // Only year, month and day are sent, so the time of day inside since has no effect on the
        // query.
        if (since is { } s)
        {
            qs.Add($"startyear={s.Year}"); qs.Add($"startmonth={s.Month}"); qs.Add($"startday={s.Day}");
        }
        using var req = new HttpRequestMessage(HttpMethod.Get, url + "?" + string.Join("&", qs));
        // The user agent is the app name with its spaces removed, a slash, then the current
        // version without a leading 'v'.
        req.Headers.UserAgent.ParseAdd($"{Branding.AppName.Replace(" ", "")}/{AppVersion.Current.TrimStart('v')}");
        // Unlike the upload methods, this one has no catch, so network failures and cancellation
        // propagate to the caller.
        using var resp = await http.SendAsync(req, ct).ConfigureAwait(false);
        var body = (await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false)).Trim();

        // Club Log tells errors inside a 200 body, and a block on the connection itself.
        if (resp.StatusCode == System.Net.HttpStatusCode.Forbidden)
            return (new(), "Club Log refused the request (HTTP 403) - it does that when asked too often. Try again in a few minutes.");
        // The body checks come before the general status check because Club Log can report these
        // failures inside a success response; a 403 is tested first.
        if (body.Contains("Login rejected", StringComparison.OrdinalIgnoreCase))
            return (new(), "Club Log rejected the login. Check the e-mail and the APPLICATION password under Station Setup > Upload > Club Log.");
        if (body.Contains("Invalid callsign", StringComparison.OrdinalIgnoreCase))
            return (new(), "Club Log does not know " + callsign + " as a log of this account.");
        if (!resp.IsSuccessStatusCode)
            return (new(), $"Club Log answered HTTP {(int)resp.StatusCode}.");

        return ParseMatches(body);
    }

    /// Club Log JSON: [[call, dxcc, "yyyy-MM-dd HH:mm:ss", band], ...]
    public static (List<Match> matches, string? error) ParseMatches(string body)
    {
        var list = new List<Match>();
        // An empty body or a literal "[]" yields an empty list and no error.
        if (body.Length == 0 || body == "[]") return (list, null);
        JArray arr;
        // On a parse failure, at most the first 80 characters of the body are quoted in the error,
        // followed by "..." when cut.
        try { arr = JArray.Parse(body); }
        catch { return (list, "Club Log answered something that is not a list of matches: "
            + (body.Length > 80 ? body[..80] + "..." : body)); }
        foreach (var tok in arr)
        {
            // Short or non-array rows are skipped silently, as are rows with a blank call or
            // unreadable time; none of them count as an error.
            if (tok is not JArray row || row.Count < 4) continue;
            var call = ((string?)row[0] ?? "").Trim().ToUpperInvariant();
            if (call.Length == 0) continue;
            // The time is accepted with or without seconds and read as UTC, so "… 14:05" becomes
            // 14:05:00 UTC.
            if (!DateTime.TryParseExact((string?)row[2] ?? "",
                    new[] { "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm" },
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var utc))
                continue;
            list.Add(new Match(call, ((string?)row[1] ?? "").Trim(), utc, ((string?)row[3] ?? "").Trim()));
        }
        return (list, null);
    }

    /// "20m" and "20 m" and "20" are the same band; "cm" and "mm" units are stripped too.
    private static string BandNum(string? b) => new(
        ((b ?? "").Trim().ToLowerInvariant().Replace("cm", "").Replace("mm", "")
            .TakeWhile(c => char.IsDigit(c) || c == '.')).ToArray());

    /// <summary>
    /// Unmatched holds the matches for which no local QSO fell inside the two-minute window.
    /// </summary>
    public sealed record Applied(int NewlyMatched, int AlreadyMatched, List<Match> Unmatched);

    /// Marks every matching QSO. A match is the same call, the same band, and a time
    /// within two minutes; the closest QSO wins.
    /// The Y flag is never cleared here: a QSO already marked is only counted.
    public static Applied ApplyMatches(IList<QsoRecord> records, IEnumerable<Match> matches, DateTime todayUtc)
    {
        // Calls are trimmed and upper-cased here, the same way ParseMatches normalises Match.Call,
        // so the lookup ignores case and padding.
        var byCall = records.GroupBy(r => (r.Callsign ?? "").Trim().ToUpperInvariant())
                            .ToDictionary(g => g.Key, g => g.ToList());
        int fresh = 0, already = 0;
        var unmatched = new List<Match>();
        foreach (var m in matches)
        {
            QsoRecord? best = null;
            double bestDiff = double.MaxValue;
            // An unknown call gives an empty candidate list, so the match ends up in unmatched.
            foreach (var cand in byCall.GetValueOrDefault(m.Call) ?? new List<QsoRecord>())
            {
                // Bands are compared through BandNum, so "20m" and "20" both reduce to "20" and
                // count as equal.
                if (BandNum(cand.Band) != BandNum(m.Band)) continue;
                if (!DateTime.TryParseExact(cand.Date + " " + cand.Time, new[] { "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm" },
                        CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
                        out var t)) continue;
                // For example, with a match at 14:06:30, a QSO at 14:05:00 (90 s) qualifies but
                // loses to one at 14:07:00 (30 s); on an exact tie the strict < keeps the earlier
                // record.
                var diff = Math.Abs((t - m.Utc).TotalSeconds);
                if (diff <= 120 && diff < bestDiff) { best = cand; bestDiff = diff; }
            }
            if (best is null) { unmatched.Add(m); continue; }
            // A QSO whose flag IsYes already accepts is only counted, and its stored match date is
            // left unchanged.
            if (Awards.ConfirmSources.IsYes(best.ClubLogMatch)) { already++; continue; }
            best.ClubLogMatch = "Y";
            // The stamp comes from the caller's todayUtc rather than the clock, written in
            // invariant yyyy-MM-dd form.
            best.ClubLogMatchDate = todayUtc.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            fresh++;
        }
        return new Applied(fresh, already, unmatched);
    }

    /// <summary>
    /// On success with an empty body the message is "Upload queued"; on failure with an empty body
    /// it is the HTTP status code.
    /// </summary>
    public static async Task<(bool ok, string message)> UploadAdifBulkAsync(string adif, string email, string password, string callsign)
    {
        try
        {
            using var form = new MultipartFormDataContent();
            form.Add(new StringContent(email), "email");
            form.Add(new StringContent(password), "password");
            form.Add(new StringContent(callsign), "callsign");
            form.Add(new StringContent(AppApiKey), "api");
            // The log goes as UTF-8 bytes in the "file" field, named logbook.adi, beside the
            // credential fields.
            var fileContent = new ByteArrayContent(System.Text.Encoding.UTF8.GetBytes(adif));
            fileContent.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/octet-stream");
            form.Add(fileContent, "file", "logbook.adi");
            var resp = await _http.PostAsync(WebBase.Of("https://clublog.org/putlogs.php"), form);
            var body = (await resp.Content.ReadAsStringAsync()).Trim();
            return resp.IsSuccessStatusCode ? (true, body.Length > 0 ? body : "Upload queued")
                                            : (false, body.Length > 0 ? body : $"HTTP {(int)resp.StatusCode}");
        }
        catch (Exception ex)
        {
            return (false, ex.Message);
        }
    }
}
