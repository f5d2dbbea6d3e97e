/*
 * Posts QSOs and on-air status to HRDLog.net as URL-encoded forms carrying the callsign, upload
 * code and application name. Both public senders go through PostAsync, which makes up to three
 * attempts spaced RetryDelayMs apart and hands the answer body to a classifier: Classify for
 * uploads, ClassifyOnAir for status. A reply is judged by its error and insert elements rather
 * than by the HTTP status, and any text shown to the user is squeezed to one line by OneLine.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Security.Authentication;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace ShackAssistant.Helpers
{
    /// <summary>
    /// HRDLog.net live upload and OnAir.
    ///
    /// The same QSO that lands in the station logbook is also sent to
    /// HRDLog. A wrong login is not an HTTP error - HRDLog answers with an
    /// &lt;error&gt; element, so the answer body is what gets classified.
    /// </summary>
    public static class HrdLogService
    {
        public const string Url         = "https://robot.hrdlog.net/NewEntry.aspx";
        public const string UrlHttp     = "http://robot.hrdlog.net/NewEntry.aspx";

        public const string OnAirUrl    = "https://robot.hrdlog.net/OnAir.aspx";
        public const string OnAirUrlHttp = "http://robot.hrdlog.net/OnAir.aspx";

        /// <summary>Application name sent with every request.</summary>
        public static string App => "ShackAssistant " + AppVersion.Current;

        /// <summary>
        /// Outcome of one send; Network covers unreachable hosts, time-outs and cancellation, while
        /// every other value means HRDLog answered.
        /// </summary>
        public enum Result
        {
            /// <summary>HRDLog wrote the QSO down</summary>
            Added,
            /// <summary>HRDLog already has this exact QSO</summary>
            Duplicate,
            /// <summary>HRDLog refused the login - callsign or code wrong</summary>
            AuthFailed,
            /// <summary>HRDLog understood the request and refused it</summary>
            Error,
            /// <summary>could not be reached</summary>
            Network
        }

        /// <summary>One shared client with its own 10 s timeout.</summary>
        private static readonly HttpClient _http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };

        /// <summary>Spacing between the three attempts.</summary>
        internal static int RetryDelayMs = 3000;

        /// <summary>Uploads one QSO. <paramref name="adifRecord"/> is a single
        /// ADIF record ending in &lt;EOR&gt;.</summary>
        public static async Task<(Result, string)> UploadQsoAsync(string adifRecord,
            string callsign, string code, CancellationToken token = default, string? url = null)
        {
            // The ADIF record is sent unchanged in the ADIFData field; an explicit url replaces
            // the default address.
            return await PostAsync(new Dictionary<string, string>
            {
                ["Callsign"]  = callsign,
                ["Code"]      = code,
                ["App"]       = App,
                ["ADIFData"]  = adifRecord
            }, url, Url, UrlHttp, Classify, token).ConfigureAwait(false);
        }

        /// <summary>Sends the OnAir status: frequency in Hz, mode and radio.</summary>
        public static async Task<(Result, string)> OnAirAsync(string callsign, string code,
            long frequencyHz, string mode, string radio, CancellationToken token = default, string? url = null)
        {
            // The frequency is formatted with the invariant culture, so it is always plain digits,
            // e.g. 14074000, whatever the system locale.
            return await PostAsync(new Dictionary<string, string>
            {
                ["Callsign"]  = callsign,
                ["Code"]      = code,
                ["App"]       = App,
                ["Frequency"] = frequencyHz.ToString(System.Globalization.CultureInfo.InvariantCulture),
                ["Mode"]      = mode,
                ["Radio"]     = radio
            }, url, OnAirUrl, OnAirUrlHttp, ClassifyOnAir, token).ConfigureAwait(false);
        }

        private static async Task<(Result, string)> PostAsync(Dictionary<string, string> form,
            string? url, string https, string http,
            Func<string, (Result, string)> classify, CancellationToken token)
        {
            // An explicit url is used unchanged; otherwise the https address goes through
            // WebBase.Of.
            string target = url ?? WebBase.Of(https);
            string last   = "";

            // At most three attempts; only an exception leads to a retry, while any answer from
            // the server, even an error status, returns at once.
            for (int attempt = 0; attempt < 3; attempt++)
            {
                // Cancellation during the wait ends the send as Network "stopped" instead of
                // throwing.
                if (attempt > 0) try { await Task.Delay(RetryDelayMs, token).ConfigureAwait(false); }
                                 catch (OperationCanceledException) { return (Result.Network, "stopped"); }

                try
                {
                    // The content is rebuilt on every attempt because it is disposed after each
                    // post.
                    using var content = new FormUrlEncodedContent(form);
                    using var resp = await _http.PostAsync(target, content, token).ConfigureAwait(false);
                    var body       = await resp.Content.ReadAsStringAsync(token).ConfigureAwait(false);

                    // A failing status whose body has no markup is reported as the HTTP code plus
                    // its text; a failing status whose body has markup still goes to the
                    // classifier.
                    if (!resp.IsSuccessStatusCode && !body.Contains("<"))
                        return (Result.Error, $"HTTP {(int)resp.StatusCode}" +
                               (body.Trim().Length > 0 ? ": " + OneLine(body) : ""));

                    return classify(body);
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested)
                {
                    // Only the caller's token counts as a stop; a cancellation from the client's
                    // own 10 s timeout falls to the next catch and is retried.
                    return (Result.Network, "stopped");
                }
                catch (Exception ex)
                {
                    // Only the last failure's text survives to be reported.
                    last = ex is TaskCanceledException ? "no answer (time-out)" : ex.Message;
                }
            }
            return (Result.Network, last);
        }


        /// <summary>Upload answer. An &lt;error&gt; element is a refusal;
        /// &lt;insert&gt;0&lt;/insert&gt; means the QSO was already there.</summary>
        public static (Result, string) Classify(string body)
        {
            var b = body ?? "";

            // Singleline lets the message span lines, and the lazy group between \s* runs drops
            // surrounding whitespace.
            var error = Regex.Match(b, @"<error>\s*(.*?)\s*</error>",
                                    RegexOptions.IgnoreCase | RegexOptions.Singleline);
            if (error.Success)
            {
                var msg = OneLine(error.Groups[1].Value);
                // These two phrases in the error text are read as a login failure; any other error
                // text is a plain Error.
                if (msg.Contains("unknown user", StringComparison.OrdinalIgnoreCase) ||
                    msg.Contains("invalid token", StringComparison.OrdinalIgnoreCase))
                    return (Result.AuthFailed, "HRDLog refused the login (" + msg + ") - check the callsign and the upload code");
                return (Result.Error, msg.Length > 0 ? msg : "error without a message");
            }

            var insert = Regex.Match(b, @"<insert>\s*(\d+)\s*</insert>", RegexOptions.IgnoreCase);
            if (insert.Success)
            {
                // An insert count of 0 means the QSO was a duplicate; any other number, e.g. 1,
                // means it was added.
                if (insert.Groups[1].Value == "0")
                    return (Result.Duplicate, "already in HRDLog");
                return (Result.Added, "added");
            }

            var text = OneLine(b);
            return (Result.Error, text.Length > 0 ? "unexpected answer: " + text : "empty answer");
        }

        /// <summary>
        /// OnAir answer. An error element wins; any &lt;insert&gt; element
        /// counts as success; anything else is classified like an upload.
        /// </summary>
        public static (Result, string) ClassifyOnAir(string body)
        {
            var b = body ?? "";
            // Any error tag, even one without a closing tag, sends the body through Classify, with
            // "HRDLog: " put before the message.
            if (Regex.IsMatch(b, @"<error>", RegexOptions.IgnoreCase))
            {
                var (r, m) = Classify(b);
                return (r, $"HRDLog: {m}");
            }
            // Matches <insert followed by a space, > or /, so an insert element with attributes or
            // a self-closing one counts, but a tag such as <inserted> does not.
            if (Regex.IsMatch(b, @"<insert[\s>/]", RegexOptions.IgnoreCase))
                return (Result.Added, "on air");
            return Classify(b);
        }

        /// <summary>HRDLog sends HTML, and an error page can run to whole
        /// screens - a status line has room for one sentence, not the page.
        /// Tags and blank runs go, the rest is passed through untouched.</summary>
        private static string OneLine(string s)
        {
            // Tags become spaces, so the words on either side stay apart.
            s = Regex.Replace(s, "<[^>]+>", " ");
            s = Regex.Replace(s, @"\s+", " ").Trim();
            // Cut at 200 characters; e.g. a 500-character page becomes its first 200 characters
            // plus "...".
            return s.Length <= 200 ? s : s.Substring(0, 200) + "...";
        }
    }
}
