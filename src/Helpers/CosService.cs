/*
 * Posts a score XML document with HTTP Basic auth and reduces the reply to (ok, status, message).
 * CleanUrl fixes up the endpoint, and ReadReply pulls status and status_message out with regexes
 * instead of a JSON parser. PlainSaysOk judges replies that carry no status. A single shared
 * HttpClient with a 30-second timeout serves every post.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;

namespace ShackAssistant.Helpers;

// One place that talks to contestonlinescore.com.
//
// Basic auth is <userID>:<password>. The userID is the callsign.
public static class CosService
{
    public const string DefaultUrl  = "https://contestonlinescore.com/post/";
    public const string ProfileUrl  = "https://contestonlinescore.com/profile/";

    /// <summary>
    /// Shared across all posts; a timeout surfaces as an exception that PostAsync turns into a
    /// failed result.
    /// </summary>
    private static readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(30) };

    public static string CleanUrl(string? url)
    {
        var u = (url ?? "").Trim();
        // An empty url falls back to WebBase.Of(DefaultUrl), and a trailing slash is always
        // ensured.
        if (u.Length == 0) u = WebBase.Of(DefaultUrl);
        return u.EndsWith('/') ? u : u + "/";
    }

    /// Pull the status and the status_message out of the JSON reply;
    /// without a status_message the whole reply is the message.
    public static (int status, string message) ReadReply(string body)
    {
        var text = (body ?? "").Trim();
        if (text.Length == 0) return (0, "the server said nothing");

        var status = 0;
        // Accepts a quoted or bare number, so "status":"200" and "status": 200 both give 200; no
        // match leaves 0.
        var s = Regex.Match(text, "\"status\"\\s*:\\s*\"?(\\d+)");
        if (s.Success) int.TryParse(s.Groups[1].Value, out status);

        var m = Regex.Match(text, "\"status_message\"\\s*:\\s*\"([^\"]*)\"");
        return (status, OneLine(m.Success ? m.Groups[1].Value : text));
    }

    public static string OneLine(string? s)
        => Regex.Replace((s ?? "").Replace("\\r\\n", " ").Replace("\\n", " ").Replace("\\r", " ").Replace("\\t", " "),
                         @"\s+", " ").Trim();

    /// A "plain" post answers without a status. A success code and a message
    /// that says nothing went wrong count as a win.
    public static bool PlainSaysOk(bool httpOk, string? message)
        => httpOk && !(message ?? "").Contains("error", StringComparison.OrdinalIgnoreCase);

    // -- Post -----------------------------------------------------------

    public static async Task<(bool ok, int status, string message)> PostAsync(
        string xml, string callsign, string password, string? url = null)
    {
        // Both checks run before any network call.
        if (string.IsNullOrWhiteSpace(callsign)) return (false, 0, "no callsign to post under");
        if (string.IsNullOrEmpty(password))      return (false, 0, "no password set");

        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, CleanUrl(url));
            req.Content = new StringContent(xml, Encoding.UTF8, "text/xml");

            // Only the callsign is trimmed; the password is sent exactly as given.
            var pair  = callsign.Trim() + ":" + password;
            var basic = Convert.ToBase64String(Encoding.UTF8.GetBytes(pair));
            req.Headers.Authorization = new AuthenticationHeaderValue("Basic", basic);

            var resp = await _http.SendAsync(req).ConfigureAwait(false);
            var body = (await resp.Content.ReadAsStringAsync().ConfigureAwait(false)).Trim();

            var (status, msg) = ReadReply(body);
            // Status 0 means the reply had no status, so the HTTP code decides; the reason phrase
            // is used when status_message was empty.
            if (status == 0)
                return (PlainSaysOk(resp.IsSuccessStatusCode, msg), (int)resp.StatusCode,
                        msg.Length > 0 ? msg : OneLine(resp.ReasonPhrase));
            // With a reported status, only exactly 200 counts as success, whatever the HTTP code
            // was.
            return (status == 200, status, msg);
        }
        catch (Exception e) { return (false, 0, e.Message); }
    }
}
