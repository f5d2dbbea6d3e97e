using System.Globalization;
using System.IO;
using System.Text;

namespace ShackAssistant.Helpers.Audio;

/// <summary>
/// Saves the text the decoders print, one file per day, received and sent
/// lines stamped and marked. Writing is skipped while Enabled returns false.
/// </summary>
public sealed class RxTextLog : IDisposable
{
    /// <summary>
    /// Created on first write, so it need not exist beforehand.
    /// </summary>
    public string Folder { set; get; }
    /// <summary>true for the RTTY window, false for the CW window.</summary>
    public bool Rtty { set; get; }

    /// <summary>
    /// Null means always enabled. Turning it off also closes an open line, so the text does not run
    /// on when writing resumes.
    /// </summary>
    public Func<bool> Enabled { set; get; }
    // the clock the file names and line stamps use
    public Func<DateTime> Clock { set; get; } = () => DateTime.UtcNow;
    // context written above a line whenever it changes
    public Func<string> Context { set; get; }
    public Action<Exception> OnError { set; get; }

    private string _path;
    /// <summary>
    /// Must keep matching _lineOpen; StartLine compares it to decide whether RX and TX need
    /// separate lines.
    /// </summary>
    private string _lineKind = "";
    /// <summary>
    /// _needsBreak is set when a failure left a line open, so the next line starts on a fresh row.
    /// </summary>
    private bool _lineOpen, _needsBreak, _dirtySinceMark, _warned;
    private string _lastContext = "";
    private DateTime _retryAt = DateTime.MinValue;
    private const int RetrySeconds = 30; // after a locked/missing disk

    public RxTextLog(string folder) => Folder = folder;

    /// <summary>
    /// the file the text goes to at a given moment, one per day, named by
    /// UTC date so it matches the stamps inside
    /// </summary>
    public static string FileFor(string folder, bool rtty, DateTime utc)
        => Path.Combine(folder, "rx_" + (rtty ? "rtty" : "cw") + "_"
            + utc.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + ".txt");

    /// <summary>
    /// The name is taken from the clock on every call, so at UTC midnight Ready moves the text to
    /// the next day's file.
    /// </summary>
    public string PathFor(bool rtty) => FileFor(Folder, rtty, Clock());

    /// <summary>RX text; Tx the operator's own sending, marked.</summary>
    public void Rx(string text) => Write("RX", text);
    public void Tx(string text) => Write("TX", text);

    /// <summary>End the current line.</summary>
    public void NewLine()
    {
        if (!Ready()) return;
        // Never lets an exception escape; any failure goes through Fail and the backoff.
        try { EndLine(); }
        catch (Exception e) { Fail(e); }
    }
    /// <summary>The screen text was erased. If new text was written since the
    /// last mark, the log says the text ended instead of running on next to
    /// older text.</summary>
    public void Cleared()
    {
        // A clear with nothing new written since the last mark adds no line, so repeated clears do
        // not pile up markers.
        if (!_dirtySinceMark || !Ready()) return;
        try { EndLine(); Append(Stamp() + " -- cleared\r\n"); _dirtySinceMark = false; }
        catch (Exception e) { Fail(e); }
    }

    private void Write(string kind, string text)
    {
        if (text.Length == 0) return;
        if (!Ready()) return;
        try
        {
            // CR is dropped and LF splits the text, so CRLF, LF and lone CR all end up as one line
            // break each.
            var parts = text.Replace("\r", "").Split('\n');
            for (var i = 0; i < parts.Length; i++)
            {
                var part = parts[i];
                // whitespace alone must not open a line
                if (part.Length > 0 && (_lineOpen || part.Trim().Length > 0))
                {
                    StartLine(kind);
                    Append(part);
                    _dirtySinceMark = true;
                }
                // Only separators between parts end a line. Text without a trailing LF leaves the
                // line open for the next chunk.
                if (i < parts.Length - 1) EndLine();
            }
        }
        catch (Exception e) { Fail(e); }
    }

    private bool Ready()
    {
        try
        {
            // During the backoff writes are dropped silently, not queued.
            if (Clock() < _retryAt) return false;
            if (Enabled != null && !Enabled()) { EndLine(); return false; }
            var path = PathFor(Rtty);
            // Runs on the first write, after a date change, and after Fail cleared _path.
            if (path != _path)
            {
                EndLine();
                _path = path;
                _lastContext = "";
                _dirtySinceMark = false; // a new day's file starts fresh
                Directory.CreateDirectory(Folder);
                // The header goes only into a new or empty file, so reopening the same day's file
                // after a restart or failure adds none.
                if (!File.Exists(path) || new FileInfo(path).Length == 0)
                    Append("# Key Master received text (" + (Rtty ? "RTTY" : "CW")
                        + "), " + Clock().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
                        + ", times UTC. A stamp is when the text reached the screen;"
                        + " after a click on the waterfall the first line can be up to"
                        + " ten seconds older (replay).\r\n");
            }
            return true;
        }
        catch (Exception e) { Fail(e); return false; }
    }

    private void StartLine(string kind)
    {
        // RX and TX never share a line
        if (_lineOpen && _lineKind != kind) EndLine();
        if (_lineOpen) return;
        // Closes the row that Fail left half written.
        if (_needsBreak) { Append("\r\n"); _needsBreak = false; }
        var context = Context?.Invoke() ?? "";
        // A context line is written only when the context changes, and again at the start of each
        // new file.
        if (context.Length > 0 && context != _lastContext)
        {
            Append(Stamp() + " == " + context + "\r\n");
            _lastContext = context;
        }
        Append(Stamp() + " " + kind + "  ");
        _lineOpen = true;
        _lineKind = kind;
    }

    private void EndLine()
    {
        if (!_lineOpen) return;
        _lineOpen = false;
        Append("\r\n");
    }

    private void Append(string s)
    {
        // _path is null until Ready succeeds, so nothing is written before then.
        if (_path != null) File.AppendAllText(_path, s, Utf8);
    }

    private string Stamp() => Clock().ToString("HH:mm:ss", CultureInfo.InvariantCulture);
    /// <summary>
    /// UTF-8 without a BOM, so appending to an existing file never puts a BOM in the middle.
    /// </summary>
    private static readonly Encoding Utf8 = new UTF8Encoding(false);

    /// <summary>
    /// A locked or missing disk must not break the Tx/Rx feed, so the log
    /// backs off and tries again later instead of retrying on every write,
    /// and reports the error only once.
    /// </summary>
    private void Fail(Exception ex)
    {
        // Only the first failure is reported; later ones just restart the backoff.
        if (!_warned)
        {
            _warned = true;
            // A throwing handler must not stop the backoff, so its exception is swallowed.
            try { if (OnError != null) OnError(ex); else AppLogger.App.Exception("RX text log", ex); }
            catch { }
        }
        _retryAt = Clock().AddSeconds(RetrySeconds);
        _needsBreak = _lineOpen; // the later stamp says where the lost text was
        _lineOpen = false;
        // Clearing the path makes the next Ready reopen the file and recheck the header.
        _path = null;
    }

    public void Dispose()
    {
        try { EndLine(); } catch { }
    }
}
