using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using ShackAssistant.Helpers;
namespace ShackAssistant.Models;

/// <summary>
/// Loads and saves the JSON logbook file.
/// </summary>
public class LogBook
{
    /// <summary>
    /// Current logbook format version; files saved by this build.
    /// </summary>
    public  const  double CurrentVersion = 3.8;
    /// <summary>
    /// Contest session profile when this book is a contest log; null for a DX log.
    /// Persisted in the logfile "Contest" block.
    /// </summary>
    public ContestProfile? Contest { get; set; }

    /// <summary>True when the log tracks a contest entry.</summary>
    public bool IsContestLog => Contest != null;
    public double Version { get; set; } = CurrentVersion;
    public List<QsoRecord> Records { get; private set; } = new();
    public Dictionary<string, string> Station { get; private set; } = new();

    public string StationGet(string key, string def = "")
        => Station.TryGetValue(key, out string? v) ? v : def;

    /// <summary>
    /// Copies the logbook's station identity (callsign, operator, locator,
    /// location, section) into any record that lacks its own, so the
    /// My-Station columns are always filled in exports and views.
    /// Returns the number of records filled.
    /// </summary>
    internal static int FillOwnStationFields(LogBook book)
    {
        string call = book.StationGet("Callsign", "");
        // Without a header callsign nothing is filled, including the other fields.
        if (string.IsNullOrEmpty(call)) return 0;
        string op = book.StationGet("Operator", "");
        string loc = book.StationGet("Locator", "");
        string place = book.StationGet("Location", "");
        string sec = book.StationGet("ARRL Section", "");
        int filled = 0;
        foreach (var r in book.Records)
        {
            // Counts a record whenever any field was empty, even if the header value is empty too.
            // For example, a blank Operator stays blank but the record still counts. ARRL Section
            // is considered only for contest logs.
            bool hadAny = string.IsNullOrEmpty(r.MyCallsign) || string.IsNullOrEmpty(r.MyOperator)
                       || string.IsNullOrEmpty(r.MyLocator) || string.IsNullOrEmpty(r.MyLocation)
                       || (string.IsNullOrEmpty(r.MyArrlSect) && book.IsContestLog);
            if (string.IsNullOrEmpty(r.MyCallsign)) r.MyCallsign = call;
            if (string.IsNullOrEmpty(r.MyOperator)) r.MyOperator = op;
            if (string.IsNullOrEmpty(r.MyLocator)) r.MyLocator = loc;
            if (string.IsNullOrEmpty(r.MyLocation)) r.MyLocation = place;
            if (string.IsNullOrEmpty(r.MyArrlSect) && book.IsContestLog) r.MyArrlSect = sec;
            if (hadAny) filled++;
        }
        return filled;
    }

    /// <summary>
    /// Stable identity of this logbook. Every copy (standalone and other
    /// Hams' local pools) carries the same id; synchronization files are
    /// keyed by it. Created when the logbook is first saved.
    /// </summary>
    public string LogbookId { get; set; } = "";

    /// <summary>
    /// Tombstones for QSOs deleted logbook-wide (others' QSOs included),
    /// applied on the next merge so the deletion propagates.
    /// </summary>
    public List<Tomb> Gone { get; private set; } = new();

    /// <summary>Loads a logbook from disk. Returns null when declined/failed.</summary>
    public static LogBook? Load(string path, IWin32Window? owner = null)
    {
        var file = ReadFile(path);
        double version;
        {
            // BookInfo.Version takes precedence over the top-level Version. A string that does not
            // parse under the invariant culture (e.g. "3,8") gives 0. So does a file with neither
            // field, and so does an empty file. Each of these forces the conversion prompt.
            string infoBlockStr = file.BookInfo?.Version ?? "";
            version = infoBlockStr.Length > 0
                ? (double.TryParse(infoBlockStr, NumberStyles.Float, CultureInfo.InvariantCulture, out double v) ? v : 0)
                : file.Version ?? 0;
        }

        // Versions above CurrentVersion load without a prompt and keep their number in Version.
        // Save still writes CurrentVersion.
        if (version < CurrentVersion)
        {
            var result = MessageBox.Show(owner,
                $"This logbook was created with an older Book version: {version.ToString("G", CultureInfo.InvariantCulture)}\n\n" +
                $"It must be converted to Book version: {CurrentVersion.ToString("G", CultureInfo.InvariantCulture)}.\n" +
                "After conversion it will NOT work with older ShackAssistant versions.\n\nDo you want to continue?",
                "Logbook Conversion Required",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Warning);
            if (result == DialogResult.No)
            {
                MessageBox.Show(owner,
                    "The logbook will not be loaded until it has been converted.\n\n" +
                    "No data has been changed.",
                    "Conversion Cancelled",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return null;
            }
        }

        var book = new LogBook
        {
            // A conversion stamps the in-memory book with the current version
            // so it saves up to date; the identifier comes from BookInfo.
            Version = version < CurrentVersion ? CurrentVersion : version,
            LogbookId = file.BookInfo?.LogbookId ?? "",
        };

        // Tombstones with an empty Uid are dropped.
        if (file.Gone != null && file.Gone.Count > 0)
            book.Gone.AddRange(file.Gone.Where(t => t.Uid.Length > 0));

        book.Contest = file.Contest;

        // Read logfile station fields (can be string or bool like Is_VHF in Station blocks)
        if (file.Station != null)
        {
            foreach (var kvp in file.Station)
            {
                // Booleans are stored as "True"/"False". A null token becomes "".
                string? strVal = (kvp.Value?.Type == JTokenType.Boolean)
                    ? kvp.Value?.Value<bool>().ToString()
                    : kvp.Value?.Value<string>();
                book.Station[kvp.Key] = strVal ?? "";
            }
        }

        if (file.Logbook != null)
            foreach (var qso in file.Logbook)
                if (qso != null)
                    book.Records.Add(qso);

        // Newest first, with undated records last. The sort is stable, so equal times keep file
        // order. AddRecord's insert at 0 follows the same order.
        book.Records = book.Records.OrderByDescending(r => r.QsoDateTime ?? DateTime.MinValue)
                                   .ToList();

        // Records saved without their own station identity (own-call QSOs)
        // inherit it from the logbook header.
        FillOwnStationFields(book);

        // Fold any legacy sidecar queue into the logbook itself.
        int folded = MigrateQslQueueFile(book, path);

        // The conversion save rewrites the file in the new format, and it runs only after the user
        // agreed. The queue fold may already have saved once.
        if (version < CurrentVersion)
        {
            book.Save(path);
            MessageBox.Show(owner,
                $"The logbook has been successfully converted to\nBook version: {CurrentVersion.ToString("G", CultureInfo.InvariantCulture)}.\n\n" +
                $"Total QSOs converted: {book.Records.Count}\n" +
                (folded > 0 ? $"QSL print queue moved into the logbook: {folded} QSO(s)\n" : "") +
                $"\n⚠\uFE0F Not compatible with ShackAssistant versions older than this release.",
                "Logbook Converted",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
        }

        return book;
    }

    private sealed class LogFile
    {
        public BookInfoBlock? BookInfo { get; set; }
        public double? Version { get; set; }
        public Dictionary<string, JToken>? Station { get; set; }
        public ContestProfile? Contest { get; set; }
        public List<Tomb>? Gone { get; set; }
        public List<QsoRecord>? Logbook { get; set; }
    }
    private sealed class BookInfoBlock
    {
        public string? Version { get; set; }
        public string? LogbookId { get; set; }
    }

    private static LogFile ReadFile(string path)
    {
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read,
            FileShare.Read, 64 * 1024);
        using var sr = new StreamReader(fs);
        using var reader = new JsonTextReader(sr);   // the QSO list streams
        var result = JsonSerializer.CreateDefault()
                       .Deserialize<LogFile>(reader);
        // An empty file deserializes to null. An empty LogFile stands in, so loading continues
        // with version 0 and no records.
        return result ?? new LogFile();
    }

    /// <summary>
    /// Moves a logbook's legacy sidecar QSL print queue
    /// ({logbook}.qslqueue.json) into the logbook records: each queue entry
    /// maps onto its QsoRecord as QslQueued (+ printed date). The queue file
    /// is deleted once moved.
    /// </summary>
    private static int MigrateQslQueueFile(LogBook book, string path)
    {
        // For example, "log.json" pairs with "log.json.qslqueue.json".
        string legacy = path + ".qslqueue.json";
        if (!File.Exists(legacy)) return 0;
        try
        {
            // A missing or non-array "Entries" gives null and the file is deleted. Text that is
            // not a JSON object throws, so the file is kept.
            var entries = JObject.Parse(File.ReadAllText(legacy))["Entries"] as JArray;
            // An empty queue is deleted without saving the book.
            if (entries == null || entries.Count == 0)
            {
                TryDelete(legacy); return 0;
            }
            var index = new Dictionary<string, QsoRecord>(StringComparer.OrdinalIgnoreCase);
            // Keys look like "CALL|date|time|band|mode". On duplicates TryAdd keeps the first
            // record, which after the descending sort is the newest.
            foreach (var r in book.Records)
                index.TryAdd($"{r.Callsign}|{r.Date}|{r.Time}|{r.Band}|{r.Mode}".ToUpperInvariant(), r);
            int matched = 0, missed = 0;
            foreach (var e in entries)
            {
                string? key = e["Key"]?.Value<string>();
                if (string.IsNullOrEmpty(key)) continue;
                if (index.TryGetValue(key, out var rec))
                {
                    rec.QslQueued = true;
                    if (e["Printed"]?.Value<bool>() == true)
                        rec.QslQueuePrinted = e["PrintedDate"]?.Value<string>() ?? DateTime.Now.ToString("yyyy-MM-dd");
                    matched++;
                }
                else missed++;
            }
            // The book is saved before the queue file is deleted. If the save throws, the catch
            // keeps the queue file, and the fold runs again on the next load. Saving here also
            // rewrites the logbook even when no conversion was asked for.
            book.Save(path);                                   // persist the folded queue
            TryDelete(legacy);
            AppLogger.App.Info($"QSL queue migrated into logbook: {matched} matched, {missed} not found ({legacy})");
            return matched;
        }
        catch (Exception ex)
        {
            AppLogger.App.Exception("QSL queue migration", ex);
            return 0;
        }
    }

    private static void TryDelete(string? file)
    { try { File.Delete(file!); } catch { } }            // migration leftover; retried next load

    /// <summary>
    /// Saves off the caller's thread. Callers may keep editing the book
    /// while the stream drains — the save works from an immediate snapshot.
    /// At most one save runs at a time; a save asked for meanwhile writes its snapshot after it.
    /// </summary>
    public void SaveAsync(string path)
    {
        // Runs before the snapshot, so LogbookId is read after any change this call makes to the
        // book.
        LogIdentity.StampShared(this);
        // Only the list is copied. The QsoRecord objects are shared with the live book, so field
        // edits made during the write can still reach the file.
        var records = Records.ToList();                        // immediate snapshots
        var station = new Dictionary<string, string>(Station);
        var contest = Contest;
        string id = LogbookId;                                 // stamped on the UI thread
        var gone = Gone.ToList();

        // When a save is already running, this snapshot waits as the next one and the running
        // save writes it when it is done; a newer snapshot replaces a waiting one. A failed save
        // is logged and the next one still runs.
        lock (_saveLock)
        {
            _nextSave = () => DoSave(path, station, records, CurrentVersion, contest, id, gone);
            if (_saving) return;
            _saving = true;
        }
        Task.Run(() =>
        {
            while (true)
            {
                Action save;
                lock (_saveLock)
                {
                    if (_nextSave == null) { _saving = false; return; }
                    save = _nextSave;
                    _nextSave = null;
                }
                try { save(); }
                catch (Exception ex) { AppLogger.App.Exception("Background logbook save", ex); }
            }
        });
    }

    private readonly object _saveLock = new();
    private Action? _nextSave;
    private bool _saving;

    public void Save(string path)
    {
        LogIdentity.StampShared(this);
        DoSave(path, Station, Records, CurrentVersion, Contest, LogbookId, Gone);
    }

    private static void DoSave(string path,
                               Dictionary<string, string> station,
                               List<QsoRecord> records,
                               double version,
                               ContestProfile? contest,
                               string logbookId = "",
                               List<Tomb>? gone = null)
    {
        // Atomic: write the whole JSON to a sibling temp file, then rename it
        // over the original — a crash, a forced close or a power cut
        // mid-write never leaves the logbook truncated.
        var folder = Path.GetDirectoryName(Path.GetFullPath(path)) ?? ".";
        // The temp file goes in the same folder as the logbook, so the move is a rename on one
        // volume. The random name keeps overlapping foreground and background saves from sharing a
        // temp file.
        var tmp = Path.Combine(folder, $"~sa_{Guid.NewGuid():N}.tmp");
        try
        {
            using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write,
                                           FileShare.None, 64 * 1024))
            using (var sw = new StreamWriter(fs, new UTF8Encoding(false)))
            using (var writer = new JsonTextWriter(sw)
            { Formatting = Formatting.None })                 // one dense line
            {
                var serializer = JsonSerializer.CreateDefault();
                // Stream the QSO list: no whole-document string in memory,
                // and the I/O overlaps the serialization itself.
                string ver = version.ToString("G", CultureInfo.InvariantCulture);
                // LogbookId is written only when set. Gone is written only when non-empty, and
                // Contest only when non-null.
                object bookInfo = logbookId.Length > 0
                    ? new { Version = ver, LogbookId = logbookId }
                    : (object)new { Version = ver };
                var tombs = gone != null && gone.Count > 0 ? gone : null;
                object document;
                if (contest != null)
                    document = tombs != null
                        ? new { BookInfo = bookInfo, Station = station, Contest = contest, Gone = tombs, Logbook = records }
                        : (object)new { BookInfo = bookInfo, Station = station, Contest = contest, Logbook = records };
                else
                    document = tombs != null
                        ? new { BookInfo = bookInfo, Station = station, Gone = tombs, Logbook = records }
                        : (object)new { BookInfo = bookInfo, Station = station, Logbook = records };
                serializer.Serialize(writer, document);
                writer.Flush();
            }
            try
            {
                File.Move(tmp, path, overwrite: true);        // atomic on NTFS
            }
            catch (Exception f) when (f is IOException || f is UnauthorizedAccessException)
            {
                // The rename was refused, so the temp contents are copied over the logbook
                // instead.
                File.Copy(tmp, path, overwrite: true);        // a reader held it open
                try { File.Delete(tmp); } catch { }
            }
        }
        catch
        {
            // Any failure removes the temp file and rethrows. A failure before the move leaves the
            // original file unchanged.
            try { File.Delete(tmp); } catch { }
            throw;
        }
    }

    /// <summary>
    /// Creates a fresh, empty logbook.
    /// </summary>
    public static LogBook New() => new();

    // ---- record helpers ---- mutations below update the list in place; the form re-reads Records after each call.

    public void AddRecord(QsoRecord rec) => Records.Insert(0, rec);

    public void UpdateRecord(int index, QsoRecord updated)
    {
        // Out-of-range indices are ignored without error.
        if (index >= 0 && index < Records.Count) Records[index] = updated;
    }

    public void DeleteRecord(int index)
    {
        if (index >= 0 && index < Records.Count) Records.RemoveAt(index);
    }

    public void DeleteRecords(IEnumerable<int> indices)
    {
        // Indices are deleted highest first, so each removal leaves the lower indices valid. A
        // repeated index removes two records: {2,2} deletes item 2 and then the item that was at
        // 3.
        foreach (int idx in indices.OrderByDescending(x => x)) DeleteRecord(idx);
    }

    /// <summary>
    /// Normalises every record's band to the canonical value (DBBandValue),
    /// correcting case, configured labels, group forms (e.g. "Micro"), etc.
    /// Returns the number of records changed.
    /// </summary>
    public int NormalizeBands()
    {
        int changed = 0;
        foreach (var r in Records)
        {
            string norm = QsoRecord.NormalizeBand(r.Band);
            // The comparison is ordinal, so a case-only correction counts as a change.
            if (!string.Equals(norm, r.Band, StringComparison.Ordinal))
            {
                r.Band = norm;
                changed++;
            }
        }
        return changed;
    }

    public HashSet<string> WorkedCallsigns()
        => new(Records.Select(r => r.Callsign.ToUpper()));

    public HashSet<string> WorkedToday(string todayDate)
        => new(Records.Where(r => r.Date == todayDate)
                      .Select(r => r.Callsign.ToUpper()));

    /// <summary>
    /// Keys are "CALL|band", with the band as stored.
    /// </summary>
    public HashSet<string> WorkedCallsignsBand()
        => new(Records.Select(r => r.Callsign.ToUpper() + "|" + r.Band));

    public List<QsoRecord> FindByCallsign(string callsign)
    {
        callsign = callsign.ToUpper();
        // Matches either the full or the base callsign, ignoring case.
        return Records.Where(r =>
            r.Callsign.ToUpper() == callsign ||
            r.BaseCallsign.ToUpper() == callsign)
            .ToList();
    }


    // ---- contest look-ups (ContestState's callbacks) ----

    private static bool SameText(string? a, string? b) =>
        string.Equals((a ?? "").Trim(), (b ?? "").Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>The most recent QSO with this callsign; null when it was never worked.</summary>
    public QsoRecord? PreviousQso(string callsign) =>
        Records.Where(r => SameText(r.Callsign, callsign))
               .OrderByDescending(r => r.QsoDateTime ?? DateTime.MinValue).FirstOrDefault();

    /// <summary>
    /// The QSOs that count in one contest: each station once, or once per band unless the
    /// contest allows one band only (and counts no multipliers per band).
    /// </summary>
    public int CountWorked(string contest, bool oneBandOnly, bool multsPerBand) =>
        Records.Where(r => SameText(r.Contest, contest))
               .Select(r => r.Callsign.Trim().ToUpperInvariant() + (oneBandOnly && !multsPerBand ? "" : "|" + QsoRecord.NormalizeBand(r.Band)))
               .Distinct().Count();

    /// <summary>The exchanges sent in one contest's QSOs, optionally on one band only.</summary>
    public IReadOnlyList<string> SentExchangesFor(string contest, string? band = null) =>
        Records.Where(r => SameText(r.Contest, contest)
                           && (band is null || QsoRecord.NormalizeBand(r.Band) == QsoRecord.NormalizeBand(band)))
               .Select(r => r.SentExchange).ToList();

    /// <summary>The contest names the log's QSOs carry, each once.</summary>
    public IReadOnlyList<string> NamesInUse() =>
        Records.Select(r => r.Contest.Trim()).Where(n => n.Length > 0)
               .Distinct(StringComparer.OrdinalIgnoreCase).ToList();

    /// <summary>The band and mode of every QSO with this callsign.</summary>
    public IReadOnlyList<(string Band, string Mode)> WorkedBands(string callsign) =>
        Records.Where(r => SameText(r.Callsign, callsign)).Select(r => (r.Band, r.Mode)).ToList();
}
