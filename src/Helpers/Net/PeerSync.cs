/*
 * Runs both ends of a one-question, one-answer exchange over TCP, and declares the project-wide
 * global usings. Start opens a listener on a system-chosen port, and Accept hands each connection
 * to its own Serve task. Serve reads one length-prefixed frame, capped at MaxAsk, unpacks it into
 * an Ask, passes it to the answer callback, and writes back the packed Answer. AskOf is the asking
 * side: it connects, writes a packed Ask and reads back one frame without a size cap. _listen and
 * _stop are shared between Start, Accept and Dispose, and Dispose cancels everything Start began.
 */
global using System;
global using System.Collections.Generic;
global using System.Linq;
global using System.Threading.Tasks;
global using System.Collections;

using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ShackAssistant.Models;

namespace ShackAssistant.Helpers.Net
{
    /// <summary>
    /// The TCP conversation two machines have about a contest log. A machine that wants
    /// something of another asks it one question; the other answers with what it has: changes
    /// to the log, each with its origin and sequence, the station, the contest and spots. The
    /// asker merges what it gets.
    ///
    /// Connections, not a background stream: a conversation opens when somebody asks for one,
    /// exchanges one question and one answer, and closes. The listener takes a port the system
    /// chooses.
    ///
    /// A frame is a four-byte length and a UTF-8 JSON body, both ways. A question may be at most
    /// 64 KiB. A conversation that does not finish inside the timeout is dropped.
    /// </summary>
    public sealed class PeerSync : IDisposable
    {
        /// <summary>What one machine asks of another.</summary>
        public sealed record Ask(
            string What,
            string Machine = "", long Since = 0, string LogbookId = "", string Who = "", string Body = "");

        /// <summary>What one machine answers. The asker merges it.</summary>
        public sealed record Answer(
            IReadOnlyList<LogChange>? Changes = null,
            Dictionary<string, string>? Station = null,
            ContestProfile? Contest = null,
            string LogbookId = "",
            int Qsos = 0,
            string Why = "", long Held = 0,
            IReadOnlyList<NetSpot>? Spots = null);

        // ------------------------------------------------------------------ the wire

        /// <summary>
        /// A question packs to compact JSON with short keys.
        /// </summary>
        public static string Pack(Ask a)
        {
            // Every key is always written, even when its value is an empty string or zero, so the
            // reader never meets a missing key from this packer.
            var j = new JObject
            {
                ["q"] = a.What,
                ["m"] = a.Machine,
                ["n"] = a.Since,
                ["id"] = a.LogbookId,
                ["w"] = a.Who,
                ["b"] = a.Body
            };
            // Formatting.None gives single-line JSON with no whitespace, which keeps the frame
            // small.
            return j.ToString(Newtonsoft.Json.Formatting.None);
        }

        /// <summary>
        /// Returns null when the text is not a JSON object or when "q" is missing or empty. Every
        /// other field falls back to an empty string or zero.
        /// </summary>
        public static Ask? UnpackAsk(string json)
        {
            try
            {
                var j = JObject.Parse(json);
                var what = j["q"]?.ToString() ?? "";
                if (what.Length == 0) return null;
                long since = 0;
                // The parse result is ignored because a failed TryParse leaves since at 0, so
                // "n":"abc" yields Since 0 rather than rejecting the question.
                long.TryParse(j["n"]?.ToString(), NumberStyles.Integer,
                    CultureInfo.InvariantCulture, out since);
                return new Ask(what, j["m"]?.ToString() ?? "",
                    since, j["id"]?.ToString() ?? "",
                    j["w"]?.ToString() ?? "",
                    j["b"]?.ToString() ?? "");
            }
            catch { return null; }
        }

        /// <summary>
        /// An answer carries every change it is given, each with its origin and sequence, so
        /// the asker can place what it lacks under its own origin.
        /// </summary>
        public static string Pack(Answer a)
        {
            // Scalars are always written. Station, spots, contest and changes are added only when
            // non-null, so an absent key reads back as null on the other side.
            var j = new JObject
            {
                ["id"] = a.LogbookId,
                ["n"] = a.Qsos,
                ["hd"] = a.Held,
                ["why"] = a.Why
            };
            if (a.Station != null) j["st"] = JObject.FromObject(a.Station);
            if (a.Spots != null)
                j["sp"] = new JArray(a.Spots.Select(s => s.ToJson()));
            // The contest goes through the shared serializer and back into a JObject, so it is
            // embedded as a nested object and not as a quoted string.
            if (a.Contest != null) j["ct"] = JObject.Parse(Write(a.Contest));
            if (a.Changes != null)
            {
                var arr = new JArray();
                foreach (var x in a.Changes)
                {
                    // u, o and s carry the change's identity. r is left out when Rec is null, and
                    // such a change reads back as a LogChange with a null record.
                    var c = new JObject { ["u"] = x.Uid, ["o"] = x.Origin, ["s"] = x.Seq };
                    if (x.Rec != null) c["r"] = JObject.Parse(Write(x.Rec));
                    arr.Add(c);
                }
                j["q"] = arr;
            }
            return j.ToString(Newtonsoft.Json.Formatting.None);
        }

        /// <summary>
        /// Any exception, including a type mismatch inside ToObject, makes the whole answer null
        /// rather than a partial one.
        /// </summary>
        public static Answer? UnpackAnswer(string json)
        {
            try
            {
                var j = JObject.Parse(json);
                List<LogChange>? changes = null;
                if (j["q"] is JArray qo)
                {
                    changes = new List<LogChange>(qo.Count);
                    foreach (var o in qo.OfType<JObject>())
                    {
                        var rj = o["r"] as JObject;
                        var rec = rj?.ToObject<QsoRecord>();
                        var u = o["u"]?.ToString() ?? "";
                        // A change without a uid is skipped, so the list can come back shorter
                        // than the array that was sent.
                        if (u.Length == 0) continue;
                        var origin = o["o"]?.ToString() ?? "";
                        long seq = 0;
                        long.TryParse(o["s"]?.ToString(), NumberStyles.Integer,
                            CultureInfo.InvariantCulture, out seq);
                        if (rec != null)
                        {
                            // The envelope's uid, origin and sequence overwrite whatever the
                            // record's own fields held, so the wire keys always win.
                            rec.Uid = u;
                            rec.Origin = origin;
                            rec.OriginSeq = seq;
                        }
                        changes.Add(new LogChange(u, rec) { Origin = origin, Seq = seq });
                    }
                }
                Dictionary<string, string>? station = null;
                if (j["st"] is JObject so)
                {
                    station = new Dictionary<string, string>();
                    // Each station value is kept in its string form whatever its JSON type, so
                    // numbers arrive as text.
                    foreach (var p in so.Properties())
                        station[p.Name] = p.Value?.ToString() ?? "";
                }
                // The contest's whole state, as the other machine sent it.
                ContestProfile? contest = null;
                if (j["ct"] is JObject co) contest = co.ToObject<ContestProfile>();
                int qsos = 0;
                // A count that fails int parsing, for example one beyond int range, leaves Qsos at
                // 0.
                int.TryParse(j["n"]?.ToString(), NumberStyles.Integer,
                    CultureInfo.InvariantCulture, out qsos);
                long held = 0;
                long.TryParse(j["hd"]?.ToString(), NumberStyles.Integer,
                    CultureInfo.InvariantCulture, out held);
                List<NetSpot>? spots = null;
                if (j["sp"] is JArray spA)
                    spots = spA.Select(NetSpot.FromJson).Where(s => s != null).Select(s => s!).ToList();
                return new Answer(changes, station, contest, j["id"]?.ToString() ?? "",
                    qsos, j["why"]?.ToString() ?? "", held, spots);
            }
            catch { return null; }
        }

        /// <summary>
        /// One default serializer is shared by Write. Write produces compact JSON used for the
        /// contest and for records.
        /// </summary>
        static readonly JsonSerializer Json = JsonSerializer.CreateDefault();
        static string Write(object value)
        {
            var sw = new StringWriter();
            using (var jw = new JsonTextWriter(sw) { Formatting = Newtonsoft.Json.Formatting.None })
                Json.Serialize(jw, value);
            return sw.ToString();
        }

        // ------------------------------------------------------------------ listening

        readonly Func<Ask, Answer> _answer;
        /// <summary>
        /// _listen and _stop are set together in Start and cleared together in Dispose. A non-null
        /// _listen is what Start treats as already listening.
        /// </summary>
        TcpListener? _listen;
        CancellationTokenSource? _stop;

        /// <summary>
        /// Caps the size of a question a connection can send.
        /// </summary>
        const int MaxAsk = 64 * 1024;

        /// <summary>
        /// The callback runs on a thread-pool task for each connection, so two questions can call
        /// it at the same time.
        /// </summary>
        public PeerSync(Func<Ask, Answer> answer) { _answer = answer; }

        /// <summary>The port actually listening (the asker asks on it), 0 when not listening.</summary>
        public int Port { get; private set; }

        /// <summary>Start listening on a port the system chooses. Returns false when the port
        /// could not be opened; the reason has gone to the log as well.</summary>
        public bool Start()
        {
            // A second Start does nothing and returns true, and Port still holds the first port.
            if (_listen != null) return true;
            try
            {
                // Port 0 lets the system choose a free port, and IPAddress.Any accepts connections
                // on every interface.
                var l = new TcpListener(IPAddress.Any, 0);
                l.Start();
                Port = ((IPEndPoint)l.LocalEndpoint).Port;
                _listen = l;
                _stop = new CancellationTokenSource();
            }
            catch (Exception ex)
            {
                AppLogger.App.Exception("Contest network could not listen", ex);
                Note?.Invoke("The contest network could not listen for other machines: "
                    + ex.Message);
                return false;
            }
            // Accepting runs in the background, so Start returns as soon as the port is open.
            _ = Task.Run(() => Accept(_stop.Token));
            return true;
        }

        /// <summary>The reason start failed, for whoever would tell the operator. Raised
        /// synchronously, so it is there by the time Start returns false.</summary>
        public event Action<string>? Note;

        async Task Accept(CancellationToken ct)
        {
            // Each client gets its own task, so a slow conversation does not hold up the next
            // accept. Cancellation or disposal ends the loop quietly, and any other failure ends
            // it after logging.
            while (!ct.IsCancellationRequested)
            {
                TcpClient client;
                try { client = await _listen!.AcceptTcpClientAsync(ct); }
                catch (OperationCanceledException) { break; }
                catch (ObjectDisposedException) { break; }
                catch (Exception ex)
                {
                    AppLogger.App.Exception("Contest network accept", ex);
                    break;
                }
                _ = Task.Run(() => Serve(client, ct));
            }
        }

        async Task Serve(TcpClient client, CancellationToken ct)
        {
            using (client)
            {
                try
                {
                    // The 10-second receive timeout is also the deadline for reading the question:
                    // readCts cancels after 10000 ms, or earlier when the listener stops. The
                    // reply write is bounded only by ct and the 30-second SendTimeout.
                    client.ReceiveTimeout = 10000;
                    client.SendTimeout = 30000;
                    var s = client.GetStream();
                    using var readCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                    readCts.CancelAfter(client.ReceiveTimeout);
                    var text = await ReadFrame(s, MaxAsk, readCts.Token);
                    // A failed read, an oversized frame or an unparsable question closes the
                    // connection without a reply. The asker then sees the stream end and gets
                    // null.
                    if (text == null) return;
                    var ask = UnpackAsk(text);
                    if (ask == null) return;
                    Answer ans;
                    // An exception from the callback becomes an answer carrying only Why, so the
                    // asker gets a readable reason instead of a dropped connection.
                    try { ans = _answer(ask); }
                    catch (Exception ex)
                    {
                        AppLogger.App.Exception("Contest network answering", ex);
                        // The asker gets a reason it can show.
                        ans = new Answer(null, null, null, "",
                            0, "the other machine could not answer: " + ex.Message, 0);
                    }
                    await WriteFrame(s, Pack(ans), ct);
                }
                catch (Exception ex)
                {
                    // Any other failure is only logged as a warning, and the using block still
                    // disposes the client.
                    AppLogger.App.Warn("Contest network conversation: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// One question put to one machine. Null when the machine could not be reached or did
        /// not answer; the whole conversation must finish inside <paramref name="timeoutMs"/>.
        /// </summary>
        public static Answer? AskOf(string host, int port, Ask ask, int timeoutMs = 30000)
        {
            // This call blocks the calling thread for the whole exchange.
            try
            {
                using var c = new TcpClient();
                // The connect wait is the smaller of timeoutMs and 5 seconds, so timeoutMs 2000
                // waits 2 s. On a timeout it returns null and the using block disposes the client.
                if (!c.ConnectAsync(host, port).Wait(Math.Min(timeoutMs, 5000))) return null;
                c.ReceiveTimeout = timeoutMs;
                c.SendTimeout = timeoutMs;
                var s = c.GetStream();
                // One token covers both the write and the read. It starts after the connect, so
                // with the defaults the call can take up to 5 s plus 30 s.
                using var cts = new CancellationTokenSource(timeoutMs);
                WriteFrame(s, Pack(ask), cts.Token).GetAwaiter().GetResult();
                // Answers have no size cap beyond int.MaxValue, unlike questions, which are capped
                // at MaxAsk.
                var text = ReadFrame(s, int.MaxValue, cts.Token).GetAwaiter().GetResult();
                return text == null ? null : UnpackAnswer(text);
            }
            catch (Exception ex)
            {
                AppLogger.App.Warn($"Contest network asking {host}:{port}: {ex.Message}");
                return null;
            }
        }

        // ------------------------------------------------------------------ the frame

        static async Task WriteFrame(NetworkStream s, string text, CancellationToken ct)
        {
            var body = Encoding.UTF8.GetBytes(text);
            // The prefix is the byte count of the UTF-8 body, not its character count.
            // BitConverter uses the host's byte order, so both ends must share endianness.
            var len = BitConverter.GetBytes(body.Length);
            await s.WriteAsync(len, ct).ConfigureAwait(false);
            await s.WriteAsync(body, ct).ConfigureAwait(false);
            await s.FlushAsync(ct).ConfigureAwait(false);
        }

        static async Task<string?> ReadFrame(NetworkStream s, int max, CancellationToken ct)
        {
            var head = new byte[4];
            if (!await Fill(s, head, ct).ConfigureAwait(false)) return null;
            int n = BitConverter.ToInt32(head, 0);
            // A zero, negative or over-limit length returns null before any body bytes are read,
            // so a hostile length cannot force a huge allocation on the listening side.
            if (n <= 0 || n > max) return null;
            var body = new byte[n];
            if (!await Fill(s, body, ct).ConfigureAwait(false)) return null;
            return Encoding.UTF8.GetString(body);
        }

        /// <summary>
        /// A single read may return fewer bytes than asked for, so this loops until the buffer is
        /// full. It returns false when the peer closes early.
        /// </summary>
        static async Task<bool> Fill(NetworkStream s, byte[] buf, CancellationToken ct)
        {
            // A pending read does not heed the token, so the token closes the stream instead.
            using var abort = ct.Register(s.Close);
            int at = 0;
            while (at < buf.Length)
            {
                int n = await s.ReadAsync(buf.AsMemory(at), ct).ConfigureAwait(false);
                if (n <= 0) return false;
                at += n;
            }
            return true;
        }

        /// <summary>
        /// Cancelling the token stops the accept loop and aborts the reads of conversations in
        /// progress, and Stop closes the socket. Because the fields are cleared first, a later
        /// Start opens a fresh listener on a new port.
        /// </summary>
        public void Dispose()
        {
            var stop = _stop;
            var l = _listen;
            _stop = null;
            _listen = null;
            Port = 0;
            // Exceptions from cancelling or stopping are swallowed, so a second Dispose or a
            // half-started instance does not throw.
            try { stop?.Cancel(); stop?.Dispose(); } catch { }
            try { l?.Stop(); } catch { }
        }
    }
}
