// Stand-in for the web services the program talks to, on 127.0.0.1 only. The setting
// [online] web_base (WebBase.Address) points the program here; a request for
// https://host/path arrives as /host/path. It answers:
//   xmldata.qrz.com      QRZ XML session and callsign lookup, from a small callsign file
//   logbook.qrz.com      QRZ logbook INSERT
//   clublog.org          realtime.php and putlogs.php uploads
//   www.eqsl.cc          ImportADIF.cfm upload, DownloadInBox.cfm and the inbox .adi it builds
//   robot.hrdlog.net     NewEntry.aspx upload and OnAir.aspx
//   qo100dx.club         /api/qso upload (X-API-Key)
//   contestonlinescore.com  score posts
//   lotw.arrl.org        lotwreport.adi (the QSOs TQSL uploaded, as confirmed) and the TQSL upload
//   www.app-updates.example  the release record
//   www.country-files.com    the program's own data/cty.dat
//   and any file put in Files by host/path (reference lists, Hamlib's release feed...).
// Every upload is kept in Uploads (host, body), so a test can read what was sent, and answered
// with the number of ADIF records it held. Each service takes the one password or key the
// stand-in was given and refuses any other.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace ShackAssistant.Stubs;

public sealed class WebStandIn : IDisposable
{
    private readonly HttpListener _http = new();
    private readonly Dictionary<string, string[]> _calls = new(StringComparer.OrdinalIgnoreCase);
    private readonly string _key = Guid.NewGuid().ToString("N");
    private readonly string _secret;

    public string Address { get; }
    public ConcurrentQueue<(string Host, string Body)> Uploads { get; } = new();
    /// <summary>What other stations confirmed on eQSL: ADIF records the inbox hands out.</summary>
    public ConcurrentQueue<string> EqslInbox { get; } = new();
    /// <summary>The version the release record offers.</summary>
    public string LatestVersion { get; set; } = "1.0.0";
    /// <summary>Files served as they are, by "host/path" (cty.dat, reference lists, release feeds).</summary>
    public ConcurrentDictionary<string, byte[]> Files { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <param name="callsignFile">One station a line: CALL|first name|last name|country|grid|dxcc.</param>
    /// <param name="secret">The password or API key every service accepts.</param>
    public WebStandIn(string callsignFile, string secret)
    {
        _secret = secret;
        foreach (var line in File.ReadAllLines(callsignFile))
        {
            var f = line.Split('|');
            if (f.Length >= 6 && !line.StartsWith("#")) _calls[f[0].Trim()] = f.Select(x => x.Trim()).ToArray();
        }
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Address = $"http://127.0.0.1:{port}";
        // The country file the program ships (beside this assembly) is the one the stand-in hands out.
        string cty = Path.Combine(Path.GetDirectoryName(typeof(WebStandIn).Assembly.Location)!, "data", "cty.dat");
        if (File.Exists(cty)) Files["www.country-files.com/bigcty/cty.dat"] = File.ReadAllBytes(cty);
        _http.Prefixes.Add(Address + "/");
        _http.Start();
        new Thread(Serve) { IsBackground = true, Name = "web stand-in" }.Start();
    }

    private void Serve()
    {
        while (_http.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = _http.GetContext(); }
            catch (Exception e) when (e is HttpListenerException or ObjectDisposedException or InvalidOperationException) { return; }
            try { Answer(ctx); }
            catch (Exception e) { Reply(ctx, 500, "stand-in error: " + e.Message); }
        }
    }

    private static void Reply(HttpListenerContext ctx, int status, string body, string type = "text/plain") =>
        Reply(ctx, status, Encoding.UTF8.GetBytes(body), type);

    private static void Reply(HttpListenerContext ctx, int status, byte[] body, string type)
    {
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = type;
        ctx.Response.ContentLength64 = body.Length;
        ctx.Response.OutputStream.Write(body, 0, body.Length);
        ctx.Response.Close();
    }

    private static Dictionary<string, string> Fields(string text)
    {
        var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var pair in (text ?? "").TrimStart('?').Split('&'))
        {
            int eq = pair.IndexOf('=');
            if (eq > 0) d[Uri.UnescapeDataString(pair.Substring(0, eq).Replace('+', ' '))] = Uri.UnescapeDataString(pair.Substring(eq + 1).Replace('+', ' '));
        }
        return d;
    }

    private static int Records(string adif) => Regex.Matches(adif, "<EOR>", RegexOptions.IgnoreCase).Count;

    private void Answer(HttpListenerContext ctx)
    {
        var req = ctx.Request;
        string path = req.Url!.AbsolutePath.TrimStart('/');
        int slash = path.IndexOf('/');
        string host = (slash < 0 ? path : path.Substring(0, slash)).ToLowerInvariant();
        string rest = slash < 0 ? "" : path.Substring(slash + 1);
        string body = new StreamReader(req.InputStream, Encoding.UTF8).ReadToEnd();
        var q = Fields(req.Url.Query);
        var form = req.ContentType?.StartsWith("application/x-www-form-urlencoded") == true ? Fields(body) : new();

        if (Files.TryGetValue(host + "/" + rest, out var file)) { Reply(ctx, 200, file, "application/octet-stream"); return; }
        switch (host)
        {
            case "xmldata.qrz.com": Reply(ctx, 200, Qrz(q), "text/xml"); return;
            case "logbook.qrz.com":
                if (!form.TryGetValue("KEY", out var key) || key != _secret) { Reply(ctx, 200, "RESULT=AUTH&REASON=invalid api key"); return; }
                Uploads.Enqueue((host, form.TryGetValue("ADIF", out var adif) ? adif : ""));
                Reply(ctx, 200, $"RESULT=OK&LOGID={Uploads.Count}&COUNT={Records(adif ?? "")}");
                return;
            case "clublog.org":
                // realtime.php posts a plain form, getmatches.php asks by query; putlogs.php sends a multipart field.
                string clp = form.TryGetValue("password", out var f) || q.TryGetValue("password", out f) ? f
                    : Regex.Match(body, "name=\"?password\"?[^\r\n]*\r\n(?:[^\r\n]+\r\n)*\r\n([^\r\n]*)").Groups[1].Value;
                if (clp != _secret) { Reply(ctx, 403, "Invalid login"); return; }
                Uploads.Enqueue((host, form.TryGetValue("adif", out var cla) ? cla : body));
                Reply(ctx, 200, "OK");
                return;
            case "www.eqsl.cc":
                if (rest.EndsWith("ImportADIF.cfm", StringComparison.OrdinalIgnoreCase))
                {
                    string data = q.TryGetValue("ADIFData", out var a) ? a : body;
                    // The password is an ADIF field of the data, or a form field when it comes as a POST.
                    var pswd = Regex.Match(data, "<EQSL_PSWD:\\d+>([^<\r\n]*)|name=\"?EQSL_PSWD\"?[^\r\n]*\r\n(?:[^\r\n]+\r\n)*\r\n([^\r\n]*)", RegexOptions.IgnoreCase);
                    if (pswd.Groups[1].Value + pswd.Groups[2].Value != _secret)
                    { Reply(ctx, 200, "<HTML>Error: No match on eQSL_User/eQSL_Pswd</HTML>", "text/html"); return; }
                    Uploads.Enqueue((host, data));
                    Reply(ctx, 200, $"<HTML>Result: {Records(data)} out of {Records(data)} records added<BR></HTML>", "text/html");
                    return;
                }
                if (rest.EndsWith("DownloadInBox.cfm", StringComparison.OrdinalIgnoreCase))
                {
                    if (!q.TryGetValue("Password", out var pw) || pw != _secret)
                    { Reply(ctx, 200, "<HTML>Error: No such Username/Password found</HTML>", "text/html"); return; }
                    Reply(ctx, 200, EqslInbox.IsEmpty ? "<HTML>You have no log entries</HTML>"
                        : "<HTML>Your ADIF log file has been built.<BR><A HREF=\"inbox.adi\">.ADI file</A></HTML>", "text/html");
                    return;
                }
                if (rest.EndsWith("inbox.adi", StringComparison.OrdinalIgnoreCase))
                { Reply(ctx, 200, "<EOH>\r\n" + string.Join("\r\n", EqslInbox), "text/plain"); return; }
                break;
            case "robot.hrdlog.net":
                if (!form.TryGetValue("Code", out var code) || code != _secret) { Reply(ctx, 200, "<error>Invalid token</error>", "text/xml"); return; }
                string entry = form.TryGetValue("ADIFData", out var h) ? h : body;
                if (rest.StartsWith("NewEntry", StringComparison.OrdinalIgnoreCase))
                    Uploads.Enqueue((host, entry));
                Reply(ctx, 200, $"<?xml version=\"1.0\"?><RHRDLogResponse><insert>{Records(entry)}</insert></RHRDLogResponse>", "text/xml");
                return;
            case "qo100dx.club":
                if (req.Headers["X-API-Key"] != _secret) { Reply(ctx, 401, "{\"error\":\"api_key missing\"}", "application/json"); return; }
                if (!body.Contains("<CALL:", StringComparison.OrdinalIgnoreCase)) { Reply(ctx, 400, "{\"error\":\"no CALL\"}", "application/json"); return; }
                Uploads.Enqueue((host, body));
                Reply(ctx, 200, "{\"status\":\"ok\"}", "application/json");
                return;
            case "contestonlinescore.com":
                var basic = (req.Headers["Authorization"] ?? "").Split(' ');
                if (basic[0] != "Basic" || !Encoding.UTF8.GetString(Convert.FromBase64String(basic.Last())).EndsWith(":" + _secret)) { Reply(ctx, 401, "{\"status\":401,\"status_message\":\"login required\"}", "application/json"); return; }
                Uploads.Enqueue((host, body));
                Reply(ctx, 200, "{\"status\":200,\"status_message\":\"score received\"}", "application/json");
                return;
            case "lotw.arrl.org":
                if (rest.Contains("upload"))
                {
                    Uploads.Enqueue((host, body));
                    Reply(ctx, 200, "<!-- .UPL. accepted -->");
                    return;
                }
                if (!q.TryGetValue("password", out var lp) || lp != _secret) { Reply(ctx, 200, "Username/password incorrect"); return; }
                var confirmed = Uploads.Where(u => u.Host == "lotw.arrl.org")
                    .SelectMany(u => Regex.Split(u.Body, "<EOR>", RegexOptions.IgnoreCase))
                    .Where(r => r.IndexOf("<CALL:", StringComparison.OrdinalIgnoreCase) >= 0)
                    .Select(r => r.Substring(Math.Max(0, r.IndexOf('<'))).Trim() + " <QSL_RCVD:1>Y <EOR>");
                Reply(ctx, 200, "ARRL Logbook of the World Status Report\r\n<PROGRAMID:4>LoTW\r\n<EOH>\r\n" + string.Join("\r\n", confirmed), "application/x-arrl-adif");
                return;
            case "www.app-updates.example":
                Reply(ctx, 200, "{\"version\":\"" + LatestVersion + "\",\"label\":\"v" + LatestVersion + "\",\"file\":\"ShackAssistant-" + LatestVersion
                    + ".zip\",\"url\":\"" + Address + "/www.app-updates.example/download.php\",\"size\":1048576,\"date\":\"2026-12-01\"}", "application/json");
                return;
        }
        Reply(ctx, 404, "not here: " + host + "/" + rest);
    }

    private string Qrz(Dictionary<string, string> q)
    {
        const string head = "<?xml version=\"1.0\" ?><QRZDatabase version=\"1.34\">";
        if (q.TryGetValue("username", out var user))
            return head + (q.TryGetValue("password", out var pass) && pass == _secret && user.Length > 0
                ? $"<Session><Key>{_key}</Key><Count>1</Count></Session>"
                : "<Session><Error>Username/password incorrect</Error></Session>") + "</QRZDatabase>";
        if (!q.TryGetValue("s", out var s) || s != _key)
            return head + "<Session><Error>Session Timeout</Error></Session></QRZDatabase>";
        string call = q.TryGetValue("callsign", out var c) ? c.ToUpperInvariant() : "";
        if (!_calls.TryGetValue(call, out var f))
            return head + $"<Session><Error>Not found: {call}</Error><Key>{_key}</Key></Session></QRZDatabase>";
        return head + $"<Callsign><call>{f[0]}</call><fname>{f[1]}</fname><name>{f[2]}</name><country>{f[3]}</country>"
               + $"<grid>{f[4]}</grid><dxcc>{f[5]}</dxcc></Callsign><Session><Key>{_key}</Key></Session></QRZDatabase>";
    }

    public void Dispose() => _http.Close();
}
