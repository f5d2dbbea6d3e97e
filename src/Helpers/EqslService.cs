/*
 * Talks to eQSL.cc in both directions. For the inbox it builds a GET query and reads the returned
 * HTML page for a login refusal, an empty inbox or a link to a built ADIF file, which it then
 * downloads, decodes and imports. Apply merges those downloaded confirmations into local log
 * records, using Find to pick the matching QSO. For uploads, UploadAdif packs one QSO together
 * with the login and QTH nickname into an ADIF string, UploadAsync sends it, and ReadUploadReply
 * sorts the reply into an UploadResult. When the login is refused, both directions retry with the
 * password trimmed or encoded differently, then log a refusal line built by Shape and Said that
 * keeps the password out.
 */
using System.Globalization;
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;
using ShackAssistant.Helpers.Awards;
using ShackAssistant.Models;

namespace ShackAssistant.Helpers;

public static class EqslService
{
  public const string InboxUrl = "https://www.eQSL.cc/qslcard/DownloadInBox.cfm";
  public const string UploadUrl = "https://www.eQSL.cc/qslcard/ImportADIF.cfm";

  /// <summary>
  /// User, nickname and date are trimmed, but the password is sent as given; trimming it is left to
  /// the retries in FetchInboxAsync. The light flag switches the password alone to LightEscape.
  /// </summary>
  public static string InboxRequest(string user, string password, string nickname, string since, bool light = false)
  {
    StringBuilder sb = new StringBuilder(WebBase.Of(InboxUrl));
    sb.Append("?UserName=").Append(Uri.EscapeDataString(user.Trim()));
    sb.Append("&Password=").Append(light ? LightEscape(password) : Uri.EscapeDataString(password));
    // A blank nickname or since value leaves its parameter out of the query entirely rather than
    // sending it empty.
    if (nickname.Trim().Length > 0)
    {
      sb.Append("&QTHNickname=").Append(Uri.EscapeDataString(nickname.Trim()));
    }
    if (since.Trim().Length > 0)
    {
      sb.Append("&RcvdSince=").Append(Uri.EscapeDataString(since.Trim()));
    }
    return sb.ToString();
  }

  /// <summary>
  /// Keeps ASCII letters, digits and the listed punctuation exactly as typed and percent-escapes
  /// everything else one char at a time, so "a b!" becomes "a%20b!" while Uri.EscapeDataString
  /// would also escape the "!".
  /// </summary>
  public static string LightEscape(string v)
  {
    StringBuilder sb = new StringBuilder();
    foreach (char c in v)
    {
      if (c < 128 && (char.IsLetterOrDigit(c) || "-._~!$'()*,;:@/".IndexOf(c) >= 0))
      {
        sb.Append(c); continue;
      }
      sb.Append(Uri.EscapeDataString(c.ToString()));
    }
    return sb.ToString();
  }

  /// <summary>
  /// Counts any char that is not a letter or digit, so a space counts as a symbol while a non-ASCII
  /// letter such as an accented one does not; null counts as empty and gives false.
  /// </summary>
  public static bool HasSymbols(string password) => (password ?? "").Any(c => !char.IsLetterOrDigit(c));

  /// <summary>
  /// The checks run in a fixed order: the login refusal, then the empty inbox, then the built file,
  /// then an "Error:" line, then a generic message. Only a refusal or an unreadable page sets
  /// Error.
  /// </summary>
  public static (Uri? OpenThis, bool NothingNew, string? Error) ReadInboxPage(string html, Uri page)
  {
    if (html.Contains("No such Username/Password found", StringComparison.OrdinalIgnoreCase))
    {
      return (null, false, "eQSL did not accept the login. Check the callsign, password and QTH nickname " +
        "under Station Setup > Upload (the nickname is case-sensitive).");
    }
    // An empty inbox is reported as NothingNew with no error, so the caller returns an empty list
    // without retrying.
    if (html.Contains("You have no log entries", StringComparison.OrdinalIgnoreCase)) return (null, true, null);

    // Takes the first double-quoted HREF ending in .adi; it is used only together with the "has
    // been built" phrase below.
    var file = Regex.Match(html, "HREF\\s*=\\s*\"([^\"]+\\.adi)\"", RegexOptions.IgnoreCase);
    if (html.Contains("Your ADIF log file has been built", StringComparison.OrdinalIgnoreCase) && file.Success)
    {
      // The link is resolved against the request address, so a relative href becomes an absolute
      // download URL.
      return (new Uri(page, file.Groups[1].Value), false, null);
    }
    Match error = Regex.Match(html, "Error:\\s*([^<\\r\\n]+)", RegexOptions.IgnoreCase);
    return (null, false, error.Success ? "eQSL: " + error.Groups[1].Value.Trim() : "eQSL gave an answer this program does not understand.");
  }

  public static string Decode(byte[] bytes)
  {
    try
    {
      // The second argument makes invalid UTF-8 throw instead of being replaced, which sends such
      // files to Latin-1; Latin-1 maps every byte to a char, so that fallback cannot fail.
      return new UTF8Encoding(false, true).GetString(bytes);
    }
    catch (DecoderFallbackException) { return Encoding.Latin1.GetString(bytes); }
  }

  /// <summary>
  /// Errors from the HTTP calls are not caught here and reach the caller. A refusal leads to up to
  /// two more requests: one with the password trimmed, then one with it trimmed and light-escaped.
  /// Because a space counts as a symbol in HasSymbols, a password whose only oddity is an outer
  /// space reaches both retries.
  /// </summary>
  public static async Task<(List<QsoRecord> Records, string? Error)> FetchInboxAsync(
    HttpClient http, string user, string password, string nickname, string since, CancellationToken ct)
  {
    string url = InboxRequest(user, password, nickname, since);
    string page = await http.GetStringAsync(url, ct);
    var (file, nothing, error) = ReadInboxPage(page, new Uri(url));

    // A password with a space before or after it is tried again without the space.
    if (error is not null && password != password.Trim())
    {
      string retry = InboxRequest(user, password.Trim(), nickname, since);
      string retryPage = await http.GetStringAsync(retry, ct);
      var trimmedTry = ReadInboxPage(retryPage, new Uri(retry));
      AppLogger.Eqsl.Info($"Inbox: the password has a space before or after it - trimmed it is " +
        $"{(trimmedTry.Error is null ? "ACCEPTED" : "refused as well")}");
      if (trimmedTry.Error is null)
      {
        // The page is replaced only when the retry succeeds, so after refused retries the logged
        // text comes from the first reply.
        page = retryPage;
        (file, nothing, error) = trimmedTry;
      }
    }

    // A password full of typed symbols is the one case where leaving them escaped can be the trouble instead.
    if (error is not null && HasSymbols(password))
    {
      // This retry trims the password as well, so a password with both outer spaces and symbols is
      // tried with both changes at once.
      string retry = InboxRequest(user, password.Trim(), nickname, since, light: true);
      string retryPage = await http.GetStringAsync(retry, ct);
      var lightTry = ReadInboxPage(retryPage, new Uri(retry));
      AppLogger.Eqsl.Info($"Inbox: second try with the symbols in the password unescaped - {(lightTry.Error is null ? "ACCEPTED" : "refused as well")}");
      if (lightTry.Error is null)
      {
        page = retryPage;
        (file, nothing, error) = lightTry;
      }
    }

    if (error is not null)
    {
      AppLogger.Eqsl.Info($"Inbox refused for user '{user.Trim()}'" +
        $"{(nickname.Trim().Length > 0 ? ", QTH nickname '" + nickname.Trim() + "'" : "")}, " +
        $"password {Shape(password)}: " + Said(page, password));
      // The refusal message carries the trimmed user and nickname so the user can see which login
      // was actually tried.
      return (new List<QsoRecord>(), error + " (tried user " + user.Trim() +
        (nickname.Trim().Length > 0 ? ", nickname " + nickname.Trim() : "") + ")");
    }
    if (nothing || file is null) return (new List<QsoRecord>(), null);
    byte[] bytes = await http.GetByteArrayAsync(file, ct);
    // The downloaded bytes go through Decode before import, so a file that is not valid UTF-8
    // still imports as Latin-1.
    return (AdifHelper.Import(Decode(bytes)), null);
  }

  /// <summary>
  /// Produces a header (version, program, login) closed by EOH, then one record closed by EOR.
  /// Every field is trimmed and left out when empty, so the password is sent trimmed here.
  /// </summary>
  public static string UploadAdif(QsoRecord r, string user, string password, string nickname)
  {
    StringBuilder sb = new StringBuilder();
    sb.Append("ShackAssistant eQSL upload");
    Field("ADIF_VER", "3.1.6");
    Field("PROGRAMID", "ShackAssistant");
    Field("EQSL_USER", user);
    Field("EQSL_PSWD", password);
    sb.Append("<EOH>");
    Field("CALL", (r.Callsign ?? "").ToUpperInvariant());
    Field("QSO_DATE", (r.Date ?? "").Replace("-", ""));
    // Only the digits of the time are kept and the first four used, so "14:32:10" becomes "143210"
    // and then "1432"; a shorter digit string is sent as it is.
    string dig = new string((r.Time ?? "").Where(char.IsDigit).ToArray());
    Field("TIME_ON", dig.Length >= 4 ? dig[..4] : dig);
    Field("BAND", QsoRecord.NormalizeBand(r.Band));
    var (mode, submode) = AdifHelper.AdifMode(r.Mode, r.Submode);
    Field("MODE", mode);
    Field("SUBMODE", submode);
    Field("RST_SENT", AdifHelper.RstForExport(r.Sent));
    // The satellite fields are written only when propagation is SAT, compared trimmed and ignoring
    // case.
    if ((r.Propagation ?? "").Trim().Equals("SAT", StringComparison.OrdinalIgnoreCase))
    {
      Field("PROP_MODE", "SAT");
      Field("SAT_NAME", r.Satellite);
    }
    Field("APP_EQSL_QTH_NICKNAME", nickname);
    sb.Append("<EOR>");
    return sb.ToString();

    // The length written is the char count of the trimmed value, so Field("CALL", "DL1ABC")
    // appends "<CALL:6>DL1ABC".
    void Field(string tag, string v)
    {
      v = (v ?? "").Trim();
      if (v.Length > 0) sb.Append('<').Append(tag).Append(':').Append(v.Length).Append('>').Append(v);
    }
  }

  /// <summary>
  /// Down covers a maintenance reply, HTTP 500, 502, 503 and 504, and any exception while sending.
  /// </summary>
  public enum UploadResult
  {
    Added,
    Duplicate,
    LoginRefused,
    NicknameRefused,
    Rejected,
    Down
  }

  /// <summary>
  /// Order decides the outcome, since a reply can contain several phrases: login, then nickname,
  /// then "Duplicate" anywhere, then a nonzero Result. Anything else is Down if the Error line
  /// mentions "down", and otherwise Rejected.
  /// </summary>
  public static (UploadResult Result, string Message) ReadUploadReply(string html)
  {
    if (html.Contains("No match on eQSL_User/eQSL_Pswd", StringComparison.OrdinalIgnoreCase))
    {
      return (UploadResult.LoginRefused, "eQSL did not accept the login (Station Setup > Upload > eQSL.cc Settings).");
    }

    if (html.Contains("No match on APP_EQSL_QTH_NICKNAME", StringComparison.OrdinalIgnoreCase))
    {
      return (UploadResult.NicknameRefused, "eQSL does not know this QTH nickname - it is case-sensitive.");
    }

    if (html.Contains("Duplicate", StringComparison.OrdinalIgnoreCase))
    {
      return (UploadResult.Duplicate, "already on eQSL");
    }

    // The count must start with 1-9, so "Result: 0 out of 1" is not Added; it falls through and,
    // with no Error or Bad record line, becomes Rejected with that Result line as the detail.
    if (Regex.IsMatch(html, "Result:\\s*[1-9]\\d*\\s+out of", RegexOptions.IgnoreCase))
    {
      return (UploadResult.Added, Line("Result:"));
    }

    string error = Line("Error:");
    if (error.Contains("down", StringComparison.OrdinalIgnoreCase))
    {
      return (UploadResult.Down, "eQSL.cc is down for maintenance - try again later.");
    }
    string detail = error.Length > 0 ? error : Line("Bad record:");
    if (detail.Length == 0) detail = Line("Result:");
    return (UploadResult.Rejected, detail.Length > 0 ? detail : "eQSL gave an answer this program does not understand.");

    // Returns the key plus the rest of its first occurrence up to the next tag or line break,
    // trimmed, or "" when the key is absent.
    string Line(string key)
    {
      Match m = Regex.Match(html, Regex.Escape(key) + "[^<\\r\\n]*", RegexOptions.IgnoreCase);
      return m.Success ? m.Value.Trim() : "";
    }
  }

  /// <summary>
  /// The ADIF is sent URL-escaped in the query string. A 5xx gateway or server status returns Down
  /// without reading the body, while other statuses still have their body parsed.
  /// </summary>
  public static async Task<(UploadResult Result, string Message)> UploadAsync(
    HttpClient http, QsoRecord r, string user, string password, string nickname, CancellationToken ct = default)
  {
    try
    {
      // The login and the nickname travel inside the ADIF itself.
      string url = WebBase.Of(UploadUrl) + "?ADIFData=" + Uri.EscapeDataString(UploadAdif(r, user, password, nickname));
      using HttpResponseMessage resp = await http.GetAsync(url, ct);
      if (resp.StatusCode == System.Net.HttpStatusCode.InternalServerError ||
        resp.StatusCode == System.Net.HttpStatusCode.BadGateway ||
        resp.StatusCode == System.Net.HttpStatusCode.ServiceUnavailable
        || resp.StatusCode == System.Net.HttpStatusCode.GatewayTimeout)
      {
        // The numeric status goes into the message, e.g. "HTTP 503".
        return (UploadResult.Down, $"eQSL.cc answered HTTP {(int)resp.StatusCode} - try again later.");
      }

      string html = await resp.Content.ReadAsStringAsync(ct);
      var (result, message) = ReadUploadReply(html);

      // A password with typed symbols in it can come out mangled by the query-string round trip, so the same
      // upload is tried again as a form POST before being reported.
      if (result == UploadResult.LoginRefused && HasSymbols(password))
      {
        // The retry rebuilds the same ADIF, still carrying the login, and also sends the trimmed
        // user and password as separate form fields beside the file part.
        string adif = UploadAdif(r, user, password, nickname);
        using var form = new MultipartFormDataContent();
        form.Add(new StringContent(user.Trim()), "EQSL_USER");
        form.Add(new StringContent(password.Trim()), "EQSL_PSWD");
        var file = new ByteArrayContent(Encoding.UTF8.GetBytes(adif));
        file.Headers.ContentType = new MediaTypeHeaderValue("text/plain");
        form.Add(file, "Filename", "upload.adi");
        using HttpResponseMessage resp2 = await http.PostAsync(WebBase.Of(UploadUrl), form, ct);
        string html2 = await resp2.Content.ReadAsStringAsync(ct);
        var (result2, message2) = ReadUploadReply(html2);
        AppLogger.Eqsl.Info($"Upload {r.Callsign}: second try as a form POST (password has symbols) - {result2}");
        // The POST result is kept only if it got past the login; otherwise the GET result and its
        // page stand for the log line.
        if (result2 != UploadResult.LoginRefused)
        {
          html = html2;
          (result, message) = (result2, message2);
        }
      }

      // Only refusals are logged here; Added, Duplicate and Down return without a log line.
      if (result is UploadResult.LoginRefused or UploadResult.NicknameRefused or UploadResult.Rejected)
      {
        // One line that says whose user it tried and what the password looks like, without the password itself.
        AppLog log = AppLogger.Eqsl;
        log.Info($"Upload {r.Callsign} refused for user '{user.Trim()}'" +
          $"{(nickname.Trim().Length > 0 ? ", QTH nickname '" + nickname.Trim() + "'" : ", no QTH nickname")}, " +
          $"password {Shape(password)}: {Said(html, password)}");
        if (result == UploadResult.LoginRefused) {
          message = message + " Tried user " + user.Trim() + ".";
        }
      }
      return (result, message);
    }
    catch (OperationCanceledException) when (ct.IsCancellationRequested)
    {
      // Only cancellation from the caller's own token is rethrown; any other cancellation, such as
      // an HttpClient timeout, falls to the general catch and is reported as Down.
      throw;
    }
    catch (Exception ex)
    {
      return (UploadResult.Down, "eQSL.cc could not be reached: " + ex.Message);
    }
  }

  // What the password looks like - its length and anything unusual in it - without giving the password away.
  public static string Shape(string password)
  {
    // For example, "  abc" gives "(5 characters, a SPACE before or after it)" and "abc" gives "(3
    // characters, plain ASCII)"; ordinary symbols add nothing.
    string p = password ?? "";
    if (p.Length == 0) return "EMPTY";
    List<string> parts = [$"{p.Length} characters"];
    if (p != p.Trim()) parts.Add("a SPACE before or after it");
    int odd = p.Count(c => c > 127);
    if (odd > 0) parts.Add($"{odd} non-ASCII character(s)");
    if (p.IndexOfAny(['<', '>']) >= 0) parts.Add("a < or >");
    if (parts.Count == 1) parts.Add("plain ASCII");
    return "(" + string.Join(", ", parts) + ")";
  }

  // What eQSL said when it refused, reduced to text: the same reply arrives as an HTML page from the web form
  // and as a bare line from the ADIF uploader, so the tags are stripped out and what it actually said is left.
  public static string Said(string html, string password)
  {
    // Script, style and comment blocks go first, across line breaks, so their contents do not
    // survive the general tag strip below.
    string text = Regex.Replace(html ?? "", "<script\\b.*?</script\\s*>|<style\\b.*?</style\\s*>|<!--.*?-->"
      , " ", RegexOptions.Singleline | RegexOptions.IgnoreCase);
    text = Regex.Replace(text, "<[^>]+>", " ");
    text = System.Net.WebUtility.HtmlDecode(text);
    text = Regex.Replace(text, "\\s+", " ").Trim();
    // Masking comes after entity decoding, so a password that appeared entity-escaped in the page
    // is masked too.
    if (!string.IsNullOrEmpty(password)) text = text.Replace(password, "********");
    // Led with the refusal itself, because the bare line the ADIF uploader sends has the header off the front of it.
    Match refusal = Regex.Match(text, "(Error:[^.]*\\.?|No such Username/Password found[^.]*\\.?" +
      "|No match on [^.]*\\.?|Warning:[^.]*\\.?)", RegexOptions.IgnoreCase);
    // The refusal is copied to the front only when it is not already there, so a reply that starts
    // with it is not doubled.
    if (refusal.Success && refusal.Index > 0) text = refusal.Value.Trim() + " | " + text;
    // Text over 600 chars is cut to its first 600 followed by "...".
    return text.Length <= 600 ? text : text[..600] + "...";
  }

  public static void MarkSent(QsoRecord r)
  {
    r.EqslSent = "Y";
    // The sent date is today's UTC date in yyyy-MM-dd form.
    r.EqslSentDate = DateTime.UtcNow.ToString("yyyy-MM-dd");
  }

  // How far apart in time a downloaded QSO and a logged one may be and still be matched.
  public static readonly TimeSpan Slack = TimeSpan.FromMinutes(30);

  /// <summary>
  /// The date must be exactly yyyy-MM-dd or the result is null. The time must give four digits with
  /// an hour below 24 and a minute below 60, or the result falls back to midnight, so "9:05"
  /// (digits "905") counts as midnight.
  /// </summary>
  static DateTime? When(QsoRecord r)
  {
    string d = (r.Date ?? "").Trim();
    string t = new string((r.Time ?? "").Where(char.IsDigit).ToArray());
    if (!DateTime.TryParseExact(d, "yyyy-MM-dd", CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out DateTime day)) return null;
    return t.Length >= 4 && int.TryParse(t[..2], out int h) && int.TryParse(t.Substring(2, 2), out int m) && h < 24 && m < 60
      ? day.AddHours(h).AddMinutes(m) : day;
  }

  /// <summary>
  /// Candidates share the upper-cased callsign and the normalized band and have a matching or
  /// same-group mode; the nearest one within Slack wins. With a download at 14:30, logged QSOs at
  /// 14:10 and 14:45 give gaps of 20 and 15, so 14:45 is chosen, and one at 15:05 (gap 35) is
  /// skipped.
  /// </summary>
  public static QsoRecord? Find(QsoRecord eqsl, ILookup<string, QsoRecord> byCall)
  {
    DateTime? when = When(eqsl);
    if (when is null) return null;
    string band = QsoRecord.NormalizeBand(eqsl.Band);
    string mode = ModeGroups.Of(eqsl.Mode, eqsl.Submode);
    QsoRecord? best = null;
    double gap = double.MaxValue;
    foreach (QsoRecord q in byCall[(eqsl.Callsign ?? "").Trim().ToUpperInvariant()])
    {
      if (QsoRecord.NormalizeBand(q.Band) != band) continue;
      // Same mode literally, or the same grouping.
      if (!(q.Mode ?? "").Trim().Equals((eqsl.Mode ?? "").Trim(), StringComparison.OrdinalIgnoreCase)
        && ModeGroups.Of(q.Mode, q.Submode) != mode)
        continue;
      DateTime? when2 = When(q);
      if (when2 is null) continue;
      double gap2 = Math.Abs((when2.Value - when.Value).TotalMinutes);
      // A gap of exactly 30 minutes still matches; on equal gaps the earlier candidate in the
      // lookup is kept.
      if (gap2 > Slack.TotalMinutes || gap2 >= gap) continue;
      best = q;
      gap = gap2;
    }
    return best;
  }

  public sealed record Applied(int NewlyConfirmed, int AgSet, int LocatorsFilled, List<QsoRecord> Unmatched);

  /// <summary>
  /// Updates the matched log records in place. When two downloaded records match the same QSO, only
  /// the first counts as newly confirmed, because the second finds it already received.
  /// </summary>
  public static Applied Apply(IEnumerable<QsoRecord> log, IEnumerable<QsoRecord> download)
  {
    ILookup<string, QsoRecord> byCall = log.ToLookup(r => (r.Callsign ?? "").Trim().ToUpperInvariant());
    int confirmed = 0, ag = 0, loc = 0;
    var unmatched = new List<QsoRecord>();
    foreach (QsoRecord g in download)
    {
      QsoRecord? local = Find(g, byCall);
      if (local is null) { unmatched.Add(g); continue; }
      // Never lowers what is already there: a card received by hand stays marked.
      if (!ConfirmSources.IsReceived(local.EqslReceived))
      {
        local.EqslReceived = "Y";
        // Uses the download's received date when it has one, otherwise today's UTC date.
        local.EqslReceivedDate = (g.EqslReceivedDate ?? "").Length > 0 ? g.EqslReceivedDate : DateTime.UtcNow.ToString("yyyy-MM-dd");
        confirmed++;
      }
      string wantAg = (g.EqslAg ?? "").Trim().Equals("Y", StringComparison.OrdinalIgnoreCase) ? "Y" : "N";
      // A Y is never lowered. An empty local value with a download of N becomes N without
      // counting, while N to Y is set and counted.
      if (local.EqslAg != "Y" && local.EqslAg != wantAg) { local.EqslAg = wantAg; if (wantAg == "Y") ag++; }
      string dl = (g.Locator ?? "").Trim().ToUpperInvariant();
      // A locator is filled only into an empty field, and only from a downloaded value of at least
      // four chars that passes validation.
      if ((local.Locator ?? "").Trim().Length == 0 && dl.Length >= 4 && DxccHelper.IsValidLocator(dl))
      {
        local.Locator = dl;
        loc++;
      }
    }
    return new Applied(confirmed, ag, loc, unmatched);
  }
}
