using System.Net.Http;
using System.Text;
using Newtonsoft.Json.Linq;

namespace ShackAssistant.Helpers;

/// <summary>Upload to Club Log. The application key identifies this program, not the user; the
/// logbook is chosen by the e-mail, password and callsign passed with each upload.</summary>
public static class ClubLogService
{
    // Club Log application API key.
    private const string AppApiKey = "YOUR_CLUBLOG_APP_API_KEY";

    /// <summary>
    /// One client for every upload, shared so connections are reused; 120 s gives a whole-logbook
    /// upload time to finish.
    /// </summary>
    private static readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(120) };

    /// <summary>Upload one QSO as ADIF to Club Log's realtime endpoint, as a URL-encoded form:
    /// email, password, callsign, api, adif.</summary>
    public static async Task<(int status, string body)> UploadQsoAsync(string adif,
        string email, string password, string callsign)
    {
        try
        {
            var form = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["email"] = email, ["password"] = password, ["callsign"] = callsign,
                ["api"] = AppApiKey, ["adif"] = adif,
            });
            // The realtime endpoint takes one QSO as a URL-encoded form, with the key sent as
            // "api" next to the logbook's own credentials.
            var resp = await _http.PostAsync("https://clublog.org/realtime.php", form);
            string body = (await resp.Content.ReadAsStringAsync()).Trim();
            // The raw status goes back unread, so the caller decides what a code means; status 0
            // stands for an exception, with its message as the body.
            return ((int)resp.StatusCode, body);
        }
        catch (Exception ex) { return (0, ex.Message); }
    }

    /// <summary>Bulk upload via the standard putlogs endpoint, for backfilling a whole logbook.</summary>
    public static async Task<(bool ok, string message)> UploadAdifBulkAsync(string adif,
        string email, string password, string callsign)
    {
        try
        {
            // The bulk endpoint wants a file part named "file", so the logbook goes as an
            // octet-stream attachment rather than a form field.
            using var form = new MultipartFormDataContent();
            form.Add(new StringContent(email), "email");
            form.Add(new StringContent(password), "password");
            form.Add(new StringContent(callsign), "callsign");
            form.Add(new StringContent(AppApiKey), "api");
            var file = new ByteArrayContent(Encoding.UTF8.GetBytes(adif));
            file.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/octet-stream");
            form.Add(file, "file", "logbook.adi");
            var resp = await _http.PostAsync("https://clublog.org/putlogs.php", form);
            string body = (await resp.Content.ReadAsStringAsync()).Trim();
            // An empty body still gets a readable message: "Upload queued" on success, the HTTP
            // status on failure.
            return resp.IsSuccessStatusCode
                ? (true, body.Length > 0 ? body : "Upload queued")
                : (false, body.Length > 0 ? body : $"HTTP {(int)resp.StatusCode}");
        }
        catch (Exception ex) { return (false, ex.Message); }
    }
}
