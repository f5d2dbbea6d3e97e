using System.Diagnostics;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Net;

namespace ShackAssistant.Helpers;

/// <summary>
/// Static class, so the session key and the diagnostics flag are shared by every caller in the
/// process.
/// </summary>
public static class QrzService
{
    private const string LogbookApi = "https://logbook.qrz.com/api";
    /// <summary>
    /// Null means no session. It is filled from the login answer's Key element and stays null when
    /// that element is missing.
    /// </summary>
    private static string? _sessionKey;
    /// <summary>
    /// Starts at 0 and is set to 1 by the first failed upload. InvalidateSession does not touch it,
    /// and nothing shown resets it to 0.
    /// </summary>
    private static int _diagnosed; // one self-diagnostic per session

    public record StationInfo(string? Name, string? Country, string? Locator, string? Dxcc);

    /// <summary>Full lookup: name, country, locator and DXCC.</summary>
    public static async Task<(StationInfo? Info, bool Success, string Error)> LookupStationAsync(
        string callsign, string user, string pass)
    {
        try
        {
            // A new client per call with a 10 s limit. A timeout throws and ends up in the catch
            // as a failed lookup.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            await EnsureSession(http, user, pass);
            // EnsureSession leaves the key null when the login answer has no Key element. This is
            // the only signal of a rejected login.
            if (string.IsNullOrEmpty(_sessionKey))
                return (null, false, "QRZ login failed");

            // Uppercased before stripping, so "dl/ea8za" becomes "EA8ZA".
            var c = StripAffixes(callsign.Trim().ToUpper());
            var resp = await http.GetStringAsync(
                WebBase.Of($"https://xmldata.qrz.com/xml/current/?s={_sessionKey}&callsign={Uri.EscapeDataString(c)}"));
            // "John" and "Smith" give "John Smith". Only one of them gives that one, trimmed.
            // Neither gives "", which becomes null below.
            var name = ((ExtractXml(resp, "fname") ?? "") + " " + (ExtractXml(resp, "name") ?? "")).Trim();
            var country = ExtractXml(resp, "country");
            var grid = ExtractXml(resp, "grid");
            var dxcc = ExtractXml(resp, "dxcc");
            // Empty values become null, so callers test one case for "not known".
            return (new StationInfo(
                string.IsNullOrEmpty(name) ? null : name,
                string.IsNullOrEmpty(country) ? null : country,
                string.IsNullOrEmpty(grid) ? null : grid,
                string.IsNullOrEmpty(dxcc) ? null : dxcc), true, "");
        }
        catch (Exception ex)
        {
            // Any failure, such as timeout, HTTP error or bad input, is returned rather than
            // thrown.
            return (null, false, ex.Message);
        }
    }

    /// <summary>
    /// Unlike LookupStationAsync, an unknown name comes back as "" with Success true, not as null.
    /// </summary>
    public static async Task<(string? Name, bool Success, string Error)> LookupNameAsync(
        string callsign, string user, string pass)
    {
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };

            await EnsureSession(http, user, pass);
            if (string.IsNullOrEmpty(_sessionKey))
                return (null, false, "QRZ login failed");

            var call = StripAffixes(callsign.Trim().ToUpper());
            var resp = await http.GetStringAsync(WebBase.Of($"https://xmldata.qrz.com/xml/current/?s={_sessionKey}&callsign={Uri.EscapeDataString(call)}"));
            var fname = ExtractXml(resp, "fname") ?? "";
            var name = ExtractXml(resp, "name") ?? "";
            return ((fname + " " + name).Trim(), true, "");
        }
        catch (Exception ex)
        {
            return (null, false, ex.Message);
        }
    }

    // Credentials of the cached session; a change of either forces a new login.
    private static string _lastUser = "";
    private static string _lastPass = "";

    /// <summary>
    /// Credentials are recorded even when no Key came back. Since the early return also needs a
    /// non-null key, the next call logs in again.
    /// </summary>
    private static async Task EnsureSession(HttpClient http, string user, string pass)
    {
        // Reuse the session while the credentials stay the same.
        if (_sessionKey != null && _lastUser == user && _lastPass == pass) return;

        var loginUrl = WebBase.Of($"https://xmldata.qrz.com/xml/current/?username={Uri.EscapeDataString(user)}&password={Uri.EscapeDataString(pass)}&agent=ShackAssistant");
        var loginResp = await http.GetStringAsync(loginUrl);
        // The tag is matched without regard to case, so "<key>" works as well.
        _sessionKey = ExtractXml(loginResp, "Key");
        _lastUser = user;
        _lastPass = pass;
    }

    /// <summary>
    /// Uploads one QSO via the QRZ Logbook API (live upload while logging).
    /// </summary>
    public static async Task<string> UploadQsoAsync(string adifRecord, string apiKey)
    {
        // Returns before any logging or network traffic.
        if (string.IsNullOrEmpty(apiKey)) return "QRZ upload skipped: no API key configured.";

        var log = AppLogger.QrzUpload;
        // Only the length and shape of the key are logged, never its characters.
        log.Info($"Request: ACTION=INSERT, API key {DescribeKey(apiKey)}, ADIF {adifRecord.Length} characters");
        log.Debug("ADIF sent: " + OneLine(adifRecord));
        // Started before the client exists, so the time includes DNS, connect and TLS.
        var watch = Stopwatch.StartNew();

        string answer;
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };

            var content = new FormUrlEncodedContent(new[]
            {
                new KeyValuePair<string, string>("KEY", apiKey),
                new KeyValuePair<string, string>("ACTION", "INSERT"),
                new KeyValuePair<string, string>("ADIF", adifRecord),
            });

            // PostAsync does not throw on a 4xx/5xx answer, so the status is checked below.
            var resp = await http.PostAsync(WebBase.Of(LogbookApi), content);
            var result = await resp.Content.ReadAsStringAsync();

            // The server header and the elapsed time separate "QRZ never answered" from
            // "QRZ answered slowly" from "answered", so the body is logged unconditionally.
            log.Info(
                $"Response: HTTP {(int)resp.StatusCode} {resp.ReasonPhrase} in {watch.ElapsedMilliseconds} ms, " +
                $"server '{resp.Headers.Server}', body: {Masked(result, apiKey)}");

            // Order matters: the HTTP status comes first, then OK, AUTH and FAIL as plain
            // substring tests on the body.
            if (!resp.IsSuccessStatusCode)
            {
                answer = $"QRZ upload failed: HTTP {(int)resp.StatusCode}";
            }
            else if (result.Contains("RESULT=OK"))
            {
                answer = "QRZ upload OK";
            }
            else if (result.Contains("RESULT=AUTH"))
            {
                answer = "QRZ upload failed: invalid API key";
            }
            else if (result.Contains("RESULT=FAIL"))
            {
                // "RESULT=FAIL&REASON=duplicate&COUNT=0" gives "duplicate". The reason text is not
                // URL-decoded.
                var reason = result.Contains("REASON=")
                    ? result.Split("REASON=")[1].Split('&')[0].Trim()
                    : "unknown reason";
                answer = "QRZ upload failed: " + reason;
            }
            else
            {
                answer = "QRZ upload: unknown server response";
            }
        }
        catch (Exception ex)
        {
            // An elapsed time near 10000 ms points to the client timeout, not to a refusal.
            log.Warn($"No answer after {watch.ElapsedMilliseconds} ms: {Chain(ex)}");
            answer = "QRZ upload failed: " + ex.Message;
        }

        // Every failure goes to the log: this file is the only record of
        // what QRZ said, once a dialog box has been closed.
        if (answer != "QRZ upload OK")
        {
            // Masked as well, since an exception message could echo the key.
            log.Warn("Result: " + Masked(answer, apiKey));

            // First failure of the session: gather once what a bug report usually
            // lacks, so the session log stands alone without reproducing anything.
            if (Interlocked.Exchange(ref _diagnosed, 1) == 0)
                await LogDiagnosticsAsync(apiKey);
        }

        // "QRZ upload OK" is the only success value. Every other string is a failure text.
        return answer;
    }

    /// <summary>
    /// One ACTION=STATUS call plus a few facts that support cannot derive from
    /// the answer: proxy setting, resolved address, and the firewall rules.
    /// </summary>
    private static async Task LogDiagnosticsAsync(string apiKey)
    {
        // Each probe has its own try, so one failing probe does not stop the rest from being
        // logged.
        var log = AppLogger.QrzUpload;
        log.Info("--- Diagnostics (once per session) ---");
        log.Info($"Program v1.0.807, " +
                 $"{RuntimeInformation.OSDescription}, {RuntimeInformation.ProcessArchitecture}, " +
                 $"exe {Environment.ProcessPath}");

        // The probes use the same endpoint as the upload, so their results apply to it.
        var host = new Uri(LogbookApi);
        try
        {
            var proxy = HttpClient.DefaultProxy.GetProxy(host);
            log.Info("Proxy: " + (proxy == null ? "none" : proxy.GetLeftPart(UriPartial.Authority)));
        }
        catch (Exception pex) { log.Warn("Proxy: " + Chain(pex)); }

        try
        {
            var addrs = await Dns.GetHostAddressesAsync(host.Host);
            log.Info($"DNS {host.Host}: {string.Join(", ", addrs.Select(i => i.ToString()))}");
        }
        catch (Exception dex) { log.Warn($"DNS {host.Host}: " + Chain(dex)); }

        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            // STATUS with the same key tells a key problem apart from a path problem without
            // inserting a QSO.
            var resp = await http.PostAsync(WebBase.Of(LogbookApi), new FormUrlEncodedContent(new[]
            {
                new KeyValuePair<string, string>("KEY", apiKey),
                new KeyValuePair<string, string>("ACTION", "STATUS"),
            }));
            log.Info($"ACTION=STATUS: HTTP {(int)resp.StatusCode}, body: " +
                     Masked(await resp.Content.ReadAsStringAsync(), apiKey));
        }
        catch (Exception sex) { log.Warn("ACTION=STATUS: " + Chain(sex)); }

        try
        {
            log.Info("Firewall: " + await FirewallHelper.DescribeRulesAsync());
        }
        catch (Exception fex) { log.Warn("Firewall: " + Chain(fex)); }

        log.Info("--- End of diagnostics ---");
    }

    // -------- upload-log formatting (part of the QRZ write path) --------

    /// <summary>Shape and length of the key, never the key itself.</summary>
    private static string DescribeKey(string key)
    {
        // "AB12-CD34-EF56-GH78", 19 characters, matches. Anything else is reported as "other".
        var shaped = Regex.IsMatch(key, @"^[0-9A-Za-z]{4}(-[0-9A-Za-z]{4}){3}$")
            ? "XXXX-XXXX-XXXX-XXXX" : "other";
        return $"length {key.Length}, shape {shaped}";
    }

    /// <summary>One line, with the key scrubbed out.</summary>
    private static string Masked(string text, string key) =>
        OneLine(key.Length > 0 ? text.Replace(key, "***", StringComparison.OrdinalIgnoreCase) : text);

    /// <summary>
    /// Collapses runs of whitespace, line breaks included, to one space: "A\r\n  B" gives "A B".
    /// </summary>
    private static string OneLine(string text)
    {
        text = string.Join(' ', text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        // Capped at 2000 characters plus "...", so one log line stays at most 2003 characters.
        return text.Length <= 2000 ? text : text[..2000] + "...";
    }

    /// <summary>"HttpRequestException: ... <- SocketException (AccessDenied): ...".</summary>
    private static string Chain(Exception ex)
    {
        // Outermost exception first, then each inner one, joined by " <- ".
        var parts = new List<string>();
        for (var cur = ex; cur != null; cur = cur.InnerException)
            parts.Add(cur is SocketException se
                ? $"{cur.GetType().Name} ({se.SocketErrorCode}): {cur.Message}"
                : cur.GetType().Name + ": " + cur.Message);
        return string.Join(" <- ", parts);
    }

    /// <summary>Forget the session so the next lookup logs in again (settings changed).</summary>
    public static void InvalidateSession() => _sessionKey = null;

    /// <summary>
    /// Strips portable/prefix affixes for the QRZ lookup: "EA8ZA/P" -> "EA8ZA",
    /// "DL/EA8ZA" -> "EA8ZA".
    /// </summary>
    private static string StripAffixes(string c)
    {
        // The first part is kept when it is longer than two characters. Otherwise the second part
        // is taken.
        var parts = c.Split('/');
        // No slash: the call is used unchanged.
        if (parts.Length == 1) return parts[0];
        if (parts.Length == 2)
        {
            // "EA8ZA/P" -> part0 is the call; "DL/EA8ZA" -> part0 is the prefix
            return parts[0].Length > 2 ? parts[0] : parts[1];
        }
        // Three or more parts, as in "DL/EA8ZA/P", give the middle part.
        return parts[1];
    }

    /// <summary>
    /// Plain text search, not XML parsing: first opening tag, first closing tag, case-insensitive.
    /// Tags with attributes do not match. "&lt;fname&gt; Jo &lt;/fname&gt;" gives "Jo".
    /// </summary>
    private static string? ExtractXml(string xml, string tag)
    {
        var open = $"<{tag}>";
        var close = $"</{tag}>";
        var s = xml.IndexOf(open, StringComparison.OrdinalIgnoreCase);
        var e = xml.IndexOf(close, StringComparison.OrdinalIgnoreCase);
        if (s < 0 || e < 0) return null;
        return xml[(s + open.Length)..e].Trim();
    }

}
