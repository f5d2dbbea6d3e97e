/*
 * Looks up callsign data through the QRZ.com XML interface and posts single ADIF records to the
 * QRZ.com logbook. Both lookup methods call EnsureSession first, which logs in only when no key is
 * held or the credentials differ from the last login, and stores the key in static state that
 * later lookups reuse. Replies are parsed by plain substring search rather than an XML parser.
 * Uploads skip the session and authenticate with their own API key.
 */
using System.Net.Http;

namespace ShackAssistant.Helpers;

/// <summary>QRZ.com service: lookup callsign name via XML API and QSO upload via logbook API.</summary>
public static class QrzService
{
    /// <summary>
    /// Null until a login yields a Key element, and again after InvalidateSession; either case
    /// makes the next lookup log in again.
    /// </summary>
    private static string? _sessionKey;
    private static string _lastUser = "";
    private static string _lastPass = "";

    /// <summary>Looks up a callsign and returns the name.</summary>
    public static async Task<(string? name, bool ok, string? error)> LookupNameAsync(string callsign, string user, string pass)
    {
        try
        {
            using var http = new HttpClient();
            http.Timeout = TimeSpan.FromSeconds(10);

            // If the login reply carries no Key, _sessionKey becomes null and the check below
            // turns that into a "QRZ login failed" result instead of an exception.
            await EnsureSession(http, user, pass);
            if (string.IsNullOrEmpty(_sessionKey))
                return (null, false, "QRZ login failed");

            // Affixes are stripped after upper-casing, so "ok1abc/p" is looked up as OK1ABC.
            var url = $"https://xmldata.qrz.com/xml/current/?s={_sessionKey}&callsign={Uri.EscapeDataString(StripAffixes(callsign.Trim().ToUpper()))}";
            var resp = await http.GetStringAsync(url);

            var fname = ExtractXml(resp, "fname") ?? "";
            var name = ExtractXml(resp, "name") ?? "";
            // Trim drops the space when a part is missing: fname "Jan" with no name gives "Jan",
            // and both missing gives "", which still counts as success.
            var fullName = $"{fname} {name}".Trim();
            return (fullName, true, "");
        }
        catch (Exception ex)
        {
            return (null, false, ex.Message);
        }
    }

    /// <summary>
    /// Looks up a callsign and returns name, country, locator and DXCC in one round trip.
    /// </summary>
    public static async Task<(StationInfo? station, bool ok, string? error)> LookupStationAsync(
        string callsign, string user, string pass)
    {
        try
        {
            using var http = new HttpClient();
            http.Timeout = TimeSpan.FromSeconds(10);

            await EnsureSession(http, user, pass);
            if (string.IsNullOrEmpty(_sessionKey))
                return (null, false, "QRZ login failed");

            var url = $"https://xmldata.qrz.com/xml/current/?s={_sessionKey}&callsign={Uri.EscapeDataString(StripAffixes(callsign.Trim().ToUpper()))}";
            var resp = await http.GetStringAsync(url);

            var fname = ExtractXml(resp, "fname") ?? "";
            var name = ExtractXml(resp, "name") ?? "";
            var fullName = $"{fname} {name}".Trim();
            var country = ExtractXml(resp, "country");
            var grid = ExtractXml(resp, "grid");
            var dxcc = ExtractXml(resp, "dxcc");
            // Each field that is missing or empty becomes null, so callers only test for null.
            return (new StationInfo(string.IsNullOrEmpty(fullName) ? null : fullName,
                    string.IsNullOrEmpty(country) ? null : country,
                    string.IsNullOrEmpty(grid) ? null : grid,
                    string.IsNullOrEmpty(dxcc) ? null : dxcc),
                true, "");
        }
        catch (Exception ex)
        {
            return (null, false, ex.Message);
        }
    }

    /// <summary>Reused session key for both lookup methods.</summary>
    private static async Task EnsureSession(HttpClient http, string user, string pass)
    {
        // The key is reused only when both user and password match the previous login exactly.
        if (_sessionKey != null && _lastUser == user && _lastPass == pass) return;
        var respLogin = await http.GetStringAsync($"https://xmldata.qrz.com/xml/current/?username={Uri.EscapeDataString(user)}&password={Uri.EscapeDataString(pass)}&agent=ShackAssistant");
        _sessionKey = ExtractXml(respLogin, "Key");
        _lastUser = user;
        _lastPass = pass;
    }

    /// <summary>Uploads a QSO to the QRZ.com logbook via API.</summary>
    public static async Task<string> UploadQsoAsync(string adifRecord, string apiKey)
    {
        // A missing key returns a message without any network call; like every outcome here, it is
        // text rather than an exception.
        if (string.IsNullOrEmpty(apiKey)) return "QRZ upload skipped: no API key configured.";

        try
        {
            using var http = new HttpClient();
            http.Timeout = TimeSpan.FromSeconds(10);

            var values = new[]
            {
                new KeyValuePair<string,string>("KEY", apiKey),
                new KeyValuePair<string,string>("ACTION", "INSERT"),
                new KeyValuePair<string,string>("ADIF", adifRecord),
            };
            using var content = new FormUrlEncodedContent(values);
            var resp = await http.PostAsync("https://logbook.qrz.com/api", content);
            var body = await resp.Content.ReadAsStringAsync();

            // A non-success HTTP status is reported before the body is inspected, so the RESULT
            // checks below only apply to successful replies.
            if (!resp.IsSuccessStatusCode)
                return $"QRZ upload failed: HTTP {(int)resp.StatusCode}";
            if (body.Contains("RESULT=OK")) return "QRZ upload OK";
            if (body.Contains("RESULT=AUTH")) return "QRZ upload failed: invalid API key";
            if (body.Contains("RESULT=FAIL"))
            {
                // The reason is the text after the first "REASON=" up to the next '&': a body
                // "RESULT=FAIL&REASON=duplicate&COUNT=0" yields "duplicate".
                var reason = body.Contains("REASON=") ? body.Split("REASON=")[1].Split('&')[0].Trim() : "unknown reason";
                return $"QRZ upload failed: {reason}";
            }
            return $"QRZ upload: unknown server response";
        }
        catch (Exception ex)
        {
            return $"QRZ upload failed: {ex.Message}";
        }
    }

    /// <summary>Call this if credentials change so the session key is refreshed.</summary>
    public static void InvalidateSession() => _sessionKey = null;

    /// <summary>Base callsign for lookup from an affix form ("OK1ABC/P", "XX/OK1ABC").</summary>
    private static string StripAffixes(string c)
    {
        // "OK1ABC/P" keeps the first part because it is longer than two characters; "XX/OK1ABC"
        // keeps the second; with three parts, as in "XX/OK1ABC/P", the middle part is kept.
        var parts = c.Split('/');
        if (parts.Length == 1) return parts[0];
        if (parts.Length == 2)
            return parts[0].Length <= 2 ? parts[1] : parts[0];
        return parts[1];
    }

    private static string? ExtractXml(string xml, string tag)
    {
        // The search includes the angle brackets, so looking for "name" does not match inside
        // "<fname>".
        var open = xml.IndexOf($"<{tag}>", StringComparison.OrdinalIgnoreCase);
        var close = xml.IndexOf($"</{tag}>", StringComparison.OrdinalIgnoreCase);
        if (open < 0 || close < 0) return null;
        // The value starts after the opening tag, whose length is the tag name plus the two
        // bracket characters.
        return xml[(open + tag.Length + 2)..close].Trim();
    }

    /// <summary>
    /// Station data for a callsign from one QRZ XML lookup (empty fields => null).
    /// </summary>
    public record StationInfo(string? Name, string? Country, string? Locator, string? Dxcc);
}
