using System.Text;
using System.Text.RegularExpressions;
using ShackAssistant.Models;

namespace ShackAssistant.Helpers;

/// <summary>
/// qo100dx.club logtransfer — native REST upload: one QSO per POST, raw ADIF text body,
/// auth by the personal key in the X-API-Key header.
/// </summary>
public static class Qo100DxService
{
    public const string Url = "https://qo100dx.club/api/qso";

    /// <summary>
    /// Satellite QSOs go to qo100dx.club: PROP_MODE=SAT + SAT_NAME=QO-100.
    /// </summary>
    public static bool IsQo100(QsoRecord r)
        => (r.Propagation ?? "").Trim().Equals("SAT", StringComparison.OrdinalIgnoreCase)
        && (r.Satellite ?? "").Trim().Equals(Qo100.Name, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Uploads one ADIF record with the personal key. HTTP 200 = accepted, 401 api_key
    /// missing/invalid, 400 QSO rejected plus a text reason in the body.
    /// url: an explicit upload address; without it the global address is used.
    /// </summary>
    public static async Task<(int status, string body)> UploadQsoAsync(string adifRecord, string apiKey, string? url = null)
    {
        try
        {
            // The ADIF record is sent as the raw UTF-8 body, one QSO per request.
            using var content = new ByteArrayContent(Encoding.UTF8.GetBytes(adifRecord));
            content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("text/plain");
            // A null url falls back to the global endpoint; an empty string is not treated as
            // missing.
            using var req = new HttpRequestMessage(HttpMethod.Post, url ?? WebBase.Of(Url)) { Content = content };
            req.Headers.Add("X-API-Key", apiKey);
            // ConfigureAwait(false) keeps the await off the UI thread's context, so a caller
            // blocking on the task does not deadlock.
            using var resp = await _http.SendAsync(req).ConfigureAwait(false);
            var body = (await resp.Content.ReadAsStringAsync().ConfigureAwait(false)).Trim();
            return ((int)resp.StatusCode, body);
        }
        catch (Exception ex)
        {
            // Status 0 is reserved for transport failures and timeouts; Explain maps it to
            // "network error".
            return (0, ex.Message);
        }
    }

    /// <summary>
    /// The per-QSO outcome text: 200 accepted, 400 the server's reject reason,
    /// 401 bad/missing key, 0 network error. Long answers are collapsed and cut.
    /// </summary>
    public static string Explain(int status, string body)
        => status switch
        {
            200 => "accepted",
            400 => "rejected (invalid QSO or a missing field)" + (body.Length > 0 ? ": " + OneLine(body) : ""),
            401 => "the API key is missing or not valid",
            0 => "network error: " + OneLine(body),
            _ => $"HTTP {status}" + (body.Length > 0 ? ": " + OneLine(body) : ""),
        };

    /// Collapses an answer into one line, strips HTML tags and cuts overly long answers.
    private static string OneLine(string s)
    {
        // Tags become spaces rather than being removed so that words on either side stay apart
        // before whitespace is collapsed.
        s = Regex.Replace(s, "<[^>]+>", " "); // HTML strip-down
        s = Regex.Replace(s, @"\s+", " ").Trim();
        // Cut to 200 characters plus an ellipsis so a full HTML error page does not flood the
        // per-QSO status.
        return s.Length <= 200 ? s : s[..200] + "...";
    }

    /// A network/DNS problem must not make the upload hang.
    private static readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(15) };
}
