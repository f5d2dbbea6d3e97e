/*
 * Keeps a logbook in one SQLite file: a key/value meta table, a station table, one JSON contest
 * row, and a qso table whose field columns come from QsoColumns.All plus identity columns. Load
 * creates or migrates the schema, reads live contacts and deleted-row tombstones, and records a
 * uid-to-mark map in _known. Later saves compare each record's LogIdentity mark with that map, so
 * only added, edited, merged or removed contacts are written, each taking the next change_seq.
 * Before any Load, the first save rewrites the whole qso table instead. Deleted contacts stay as
 * rows flagged deleted=1, and _gate serialises the UI thread and the SaveAsync task.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json;
using ShackAssistant.Helpers;

namespace ShackAssistant.Models {
    public sealed class SqliteLogStore : ILogStore {
        public const string Extension = ".sadb";
        /// <summary>
        /// Written to meta under the key "schema" on each save; nothing in this class reads it
        /// back.
        /// </summary>
        public const int SchemaVersion = 1;

        /// <summary>
        /// SchemaSql replaces {FIELDS} with the QsoColumns field columns, so they follow
        /// created_utc inside the qso definition. The CHECK limits the contest table to the single
        /// row with id 1.
        /// </summary>
        private const string Schema = @"
CREATE TABLE IF NOT EXISTS meta (
    key   TEXT PRIMARY KEY,
    value TEXT NOT NULL
);
CREATE TABLE IF NOT EXISTS station (
    key   TEXT PRIMARY KEY,
    value TEXT NOT NULL
);
CREATE TABLE IF NOT EXISTS contest (
    id  INTEGER PRIMARY KEY CHECK (id = 1),
    rec TEXT NOT NULL
);
CREATE TABLE IF NOT EXISTS qso (
    id          INTEGER PRIMARY KEY AUTOINCREMENT,
    uid         TEXT NOT NULL DEFAULT '',
    change_seq  INTEGER NOT NULL,
    origin_seq  INTEGER NOT NULL DEFAULT 0,
    deleted     INTEGER NOT NULL DEFAULT 0,
    qso_utc     TEXT,
    origin      TEXT,
    created_utc TEXT
{FIELDS});
CREATE INDEX IF NOT EXISTS ix_qso_seq  ON qso(change_seq);
CREATE INDEX IF NOT EXISTS ix_qso_call ON qso(callsign);";

        /// <summary>
        /// Migrate adds these columns to an existing qso table that lacks them, since CREATE TABLE
        /// IF NOT EXISTS leaves an existing table's columns as they are.
        /// </summary>
        private static readonly (string Name, string Type)[] IdentityColumns = {
            ("uid", "TEXT NOT NULL DEFAULT ''"),
            ("origin_seq", "INTEGER NOT NULL DEFAULT 0"),
        };

        private static readonly JsonSerializer Json = JsonSerializer.CreateDefault();

        /// <summary>
        /// Maps uid to the LogIdentity mark for each contact as last loaded or written. It stays
        /// null until Load or a full write, and while it is null Write rewrites every row. Guarded
        /// by _gate.
        /// </summary>
        private Dictionary<string, string> _known;
        /// <summary>
        /// 1 while a SaveAsync background write is running, 0 otherwise; switched with Interlocked.
        /// </summary>
        private int _savePending;
        /// <summary>
        /// C# lock is re-entrant, so Write taking this again inside the SaveAsync task's lock does
        /// not block.
        /// </summary>
        private readonly object _gate = new object();

        public SqliteLogStore(string path) {
            Path = path;
        }

        /// <summary>
        /// Empty when the SQLite engine is not available.
        /// </summary>
        public static string EngineVersion => Sqlite.Available ? Sqlite.Version : "";

        public LogStoreKind Kind => LogStoreKind.SqliteLocal;

        public string Path { get; }

        public string Display => System.IO.Path.GetFileName(Path);

        public string BackupName => System.IO.Path.GetFileName(Path);

        /// <summary>
        /// Stored on rows whose record has no origin of its own.
        /// </summary>
        private static string Origin => Environment.MachineName;

        public string IntegrityCheck() {
            using (var db = new Sqlite.Db(Path)) {
                return db.ScalarText("PRAGMA integrity_check");
            }
        }

        /// <summary>
        /// Compares the first 16 bytes with the SQLite 3 file header. A file shorter than 16 bytes,
        /// or any error while opening or reading it, counts as not a database.
        /// </summary>
        public static bool LooksLikeDatabase(string path) {
            try {
                using (FileStream stream = File.OpenRead(path)) {
                    byte[] header = new byte[16];
                    if (stream.Read(header, 0, 16) < 16) {
                        return false;
                    }
                    return Encoding.ASCII.GetString(header) == "SQLite format 3\0";
                }
            } catch {
                return false;
            }
        }

        /// <summary>
        /// Each column becomes ",\n    `name` type", so the joined text continues the column list
        /// after created_utc.
        /// </summary>
        private static string SchemaSql() {
            return Schema.Replace("{FIELDS}", string.Join("", QsoColumns.All.Select(c => ",\n    `" + c.Name + "` " + QsoColumns.Type(c, false))));
        }

        private static void Migrate(Sqlite.Db db) {
            var existing = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using (Sqlite.Stmt info = db.Prepare("PRAGMA table_info(qso)")) {
                while (info.Step()) {
                    existing.Add(info.Text(1));
                }
            }
            // Every caller runs SchemaSql first, so qso exists here. The ALTERs below only add
            // columns missing from a table created before those columns were defined.
            if (existing.Count > 0) {
                // A rec column marks a layout this code cannot read. The file is refused before
                // any ALTER, so it is left unchanged.
                if (existing.Contains("rec")) {
                    throw new InvalidOperationException("This logbook file was made by an older ShackAssistant and cannot be read." + Environment.NewLine + Environment.NewLine + "Make a new one and import your QSOs into it. This file is not changed or deleted.");
                }
                foreach (QsoColumns.Col column in QsoColumns.All) {
                    if (!existing.Contains(column.Name)) {
                        db.Exec("ALTER TABLE qso ADD COLUMN `" + column.Name + "` " + QsoColumns.Type(column, false));
                    }
                }
                foreach (var (name, type) in IdentityColumns) {
                    if (!existing.Contains(name)) {
                        db.Exec("ALTER TABLE qso ADD COLUMN `" + name + "` " + type);
                    }
                }
            }
            // These indexes come after the ALTERs, so uid and origin_seq exist even on an older
            // table. The unique index skips empty uids, so any number of rows may lack a uid. It
            // is also what lets INSERT OR REPLACE swap out a row with the same uid.
            db.Exec("CREATE UNIQUE INDEX IF NOT EXISTS ux_qso_uid ON qso(uid) WHERE uid <> ''");
            db.Exec("CREATE INDEX IF NOT EXISTS ix_qso_origin ON qso(origin, origin_seq)");
        }

        /// <summary>
        /// Produces "`a` = ?, `b` = ?" in QsoColumns.All order, the order Bind fills, so parameter
        /// positions line up.
        /// </summary>
        private static string SetList() {
            return string.Join(", ", QsoColumns.All.Select(c => "`" + c.Name + "` = ?"));
        }

        /// <summary>
        /// Binds every field column starting at parameter index at, in QsoColumns.All order. Bool
        /// columns become 1 or 0, and anything other than true gives 0. Other values that are not
        /// strings, null included, become "".
        /// </summary>
        private static void Bind(Sqlite.Stmt st, QsoRecord rec, int at) {
            for (int i = 0; i < QsoColumns.All.Count; i++) {
                QsoColumns.Col column = QsoColumns.All[i];
                if (column.IsBool) {
                    object value = column.Get(rec);
                    st.Bind(at + i, (value is bool flag && flag) ? 1L : 0L);
                } else {
                    st.Bind(at + i, column.Get(rec) as string ?? "");
                }
            }
        }

        /// <summary>
        /// Returns the qso table's column names. When the file does not exist, it returns an empty
        /// list without opening the database.
        /// </summary>
        public IReadOnlyList<string> ColumnNames() {
            var names = new List<string>();
            if (!File.Exists(Path)) {
                return names;
            }
            using (var db = new Sqlite.Db(Path))
            using (Sqlite.Stmt info = db.Prepare("PRAGMA table_info(qso)")) {
                while (info.Step()) {
                    names.Add(info.Text(1));
                }
                return names;
            }
        }

        /// <summary>
        /// where is SQL text placed inside parentheses, so an OR in it stays within the deleted=0
        /// filter.
        /// </summary>
        public long CountWhere(string where) {
            using (var db = new Sqlite.Db(Path)) {
                return db.ScalarInt("SELECT COUNT(*) FROM qso WHERE deleted=0 AND (" + where + ")");
            }
        }

        /// <summary>
        /// The reverse of Bind: reads field columns from index at onward in QsoColumns.All order,
        /// with bool columns read as integers.
        /// </summary>
        private static QsoRecord ReadRow(Sqlite.Stmt st, int at) {
            var rec = new QsoRecord();
            for (int i = 0; i < QsoColumns.All.Count; i++) {
                QsoColumns.Col column = QsoColumns.All[i];
                if (column.IsBool) {
                    column.Set(rec, st.Int(at + i));
                } else {
                    column.Set(rec, st.Text(at + i));
                }
            }
            return rec;
        }

        /// <summary>
        /// Compact JSON used for the contest row; Read&lt;T&gt; parses it back with the same
        /// serializer.
        /// </summary>
        private static string Write(object value) {
            var text = new StringWriter();
            using (var writer = new JsonTextWriter(text) { Formatting = Formatting.None }) {
                Json.Serialize(writer, value);
            }
            return text.ToString();
        }

        private static T Read<T>(string text) {
            using (var reader = new JsonTextReader(new StringReader(text))) {
                return Json.Deserialize<T>(reader);
            }
        }

        /// <summary>
        /// owner is not used here.
        /// </summary>
        public LogBook Load(IWin32Window owner = null) {
            var known = new Dictionary<string, string>(StringComparer.Ordinal);
            using (var db = new Sqlite.Db(Path)) {
                db.Exec(SchemaSql());
                Migrate(db);
                var book = new LogBook();
                // book_version is parsed with the invariant culture and used only when it is
                // positive; otherwise the new LogBook keeps its own version.
                if (double.TryParse(db.ScalarText("SELECT value FROM meta WHERE key='book_version'"), NumberStyles.Float, CultureInfo.InvariantCulture, out double version) && version > 0d) {
                    book.Version = version;
                }
                book.LogbookId = db.ScalarText("SELECT value FROM meta WHERE key='logbook_id'");
                using (Sqlite.Stmt station = db.Prepare("SELECT key, value FROM station")) {
                    while (station.Step()) {
                        book.Station[station.Text(0)] = station.Text(1);
                    }
                }
                // An empty result leaves book.Contest as the new LogBook set it.
                string contest = db.ScalarText("SELECT rec FROM contest WHERE id=1");
                if (contest.Length > 0) {
                    book.Contest = Read<ContestProfile>(contest);
                }
                // Field columns start at index 3, after uid, origin and origin_seq. Text
                // timestamps sort in time order, so the newest contacts come first. A contact with
                // no time has qso_utc "" and sorts last, and id breaks ties.
                using (Sqlite.Stmt rows = db.Prepare("SELECT uid, origin, origin_seq, " + QsoColumns.NameList("") + " FROM qso WHERE deleted=0 ORDER BY qso_utc DESC, id DESC")) {
                    while (rows.Step()) {
                        QsoRecord rec = ReadRow(rows, 3);
                        rec.Uid = rows.Text(0);
                        rec.Origin = rows.Text(1);
                        rec.OriginSeq = rows.Int(2);
                        book.Records.Add(rec);
                        // Only contacts with a uid enter _known, so incremental saves never
                        // compare the others.
                        if (rec.Uid.Length > 0) {
                            known[rec.Uid] = LogIdentity.Mark(rec);
                        }
                    }
                }
                // Deleted rows with a uid go into book.Gone with their origin and origin_seq.
                using (Sqlite.Stmt gone = db.Prepare("SELECT uid, origin, origin_seq FROM qso WHERE deleted=1 AND uid<>''")) {
                    while (gone.Step()) {
                        book.Gone.Add(new Tomb(gone.Text(0), gone.Text(1), gone.Int(2)));
                    }
                }
                // _known is replaced only after every read has succeeded, so a failing Load leaves
                // the previous map in place.
                _known = known;
                return book;
            }
        }

        /// <summary>
        /// Removals since the last load or write become tombstones and the records are stamped.
        /// Write then takes every other value from book.
        /// </summary>
        public void Save(LogBook book) {
            List<Tomb> tombs;
            lock (_gate) {
                tombs = LogSync.NoteRemovals(book, _known);
            }
            Stamp(book);
            Write(book, null, null, null, 0d, null, null, tombs);
        }

        private static void Stamp(LogBook book) {
            LogIdentity.Stamp(book.Records);
        }

        /// <summary>
        /// Follows the same steps as Save, but the write runs on a background task from a snapshot.
        /// The snapshot holds cloned records, a copied station map and a copy of _known as the
        /// baseline, so edits made meanwhile do not change what is written.
        /// </summary>
        public void SaveAsync(LogBook book) {
            List<Tomb> tombs;
            lock (_gate) {
                tombs = LogSync.NoteRemovals(book, _known);
            }
            Stamp(book);
            // live holds the book's own record objects in the same order as the clones, so index i
            // pairs each original with its copy below.
            List<QsoRecord> live = book.Records.ToList();
            List<QsoRecord> records = live.Select(r => r.Clone()).ToList();
            var station = new Dictionary<string, string>(book.Station);
            ContestProfile contest = book.Contest;
            double version = book.Version;
            string id = book.LogbookId;
            Dictionary<string, string> baseline;
            // Copied under the gate, so the task compares against _known as it stood when this
            // call was made.
            lock (_gate) {
                baseline = _known == null ? null : new Dictionary<string, string>(_known, StringComparer.Ordinal);
            }
            // While a background save is still running, this call returns without writing. The
            // finally block clears the flag, so a later call goes ahead.
            if (Interlocked.Exchange(ref _savePending, 1) == 1) {
                return;
            }
            Task.Run(() => {
                try {
                    lock (_gate) {
                        Write(null, records, station, contest, version, id, baseline, tombs);
                        // Write stamps the copies of the contacts it changed. The book's own
                        // records take the same stamps before the gate opens, so the next save
                        // compares them with what was written.
                        for (int i = 0; i < live.Count; i++) {
                            live[i].Origin = records[i].Origin;
                            live[i].OriginSeq = records[i].OriginSeq;
                        }
                    }
                } catch (Exception ex) {
                    // Failures are logged and not rethrown, because nothing awaits the task.
                    AppLogger.App.Exception("Logbook database save", ex);
                } finally {
                    Interlocked.Exchange(ref _savePending, 0);
                }
            });
        }

        /// <summary>
        /// From SaveAsync, book is null, so every value comes from the arguments and a missing
        /// version falls back to 3.8. Save passes only book and tombs, so the other values come
        /// from book.
        /// </summary>
        private void Write(LogBook book, List<QsoRecord> records = null, Dictionary<string, string> station = null, ContestProfile contest = null, double version = 0d, string logbookId = null, Dictionary<string, string> baseline = null, List<Tomb> tombs = null) {
            if (records == null) {
                records = book.Records;
            }
            if (station == null) {
                station = book.Station;
            }
            if (contest == null) {
                contest = book?.Contest;
            }
            if (logbookId == null) {
                logbookId = book?.LogbookId ?? "";
            }
            if (version <= 0d) {
                version = book?.Version ?? 3.8;
            }
            lock (_gate) {
                using (var db = new Sqlite.Db(Path)) {
                    db.Exec(SchemaSql());
                    Migrate(db);
                    db.InTransaction(() => {
                        // Station and contest are cleared and rewritten in full each time, so they
                        // match the book exactly. Meta rows are replaced by key.
                        db.Exec("DELETE FROM station");
                        db.Exec("DELETE FROM contest");
                        using (Sqlite.Stmt meta = db.Prepare("INSERT OR REPLACE INTO meta (key,value) VALUES (?,?)")) {
                            meta.Bind(1, "schema").Bind(2, SchemaVersion.ToString(CultureInfo.InvariantCulture));
                            meta.Run();
                            meta.Bind(1, "book_version").Bind(2, version.ToString("G", CultureInfo.InvariantCulture));
                            meta.Run();
                            meta.Bind(1, "logbook_id").Bind(2, logbookId);
                            meta.Run();
                        }
                        using (Sqlite.Stmt insert = db.Prepare("INSERT INTO station (key,value) VALUES (?,?)")) {
                            foreach (KeyValuePair<string, string> pair in station) {
                                insert.Bind(1, pair.Key).Bind(2, pair.Value ?? "");
                                insert.Run();
                            }
                        }
                        if (contest != null) {
                            using (Sqlite.Stmt insert = db.Prepare("INSERT INTO contest (id,rec) VALUES (1,?)")) {
                                insert.Bind(1, Write(contest));
                                insert.Run();
                            }
                        }
                        // When there is a map to compare against, only the differences are written
                        // and the shared _known is updated in place, even when the comparison used
                        // SaveAsync's copy. With neither map, the qso table is rebuilt and becomes
                        // the new _known.
                        Dictionary<string, string> was = baseline ?? _known;
                        if (was != null) {
                            if (_known == null) {
                                _known = new Dictionary<string, string>(StringComparer.Ordinal);
                            }
                            WriteChanges(db, records, was, _known, tombs);
                            // This return leaves only the lambda, ending the transaction body.
                            return;
                        }
                        _known = WriteEverything(db, records);
                    });
                }
            }
        }

        /// <summary>
        /// Full rewrite: every qso row is removed, deleted ones included, and the records are
        /// reinserted with change_seq counting up from 1.
        /// </summary>
        private static Dictionary<string, string> WriteEverything(Sqlite.Db db, List<QsoRecord> records) {
            db.Exec("DELETE FROM qso");
            var known = new Dictionary<string, string>(StringComparer.Ordinal);
            long seq = 0L;
            string now = UtcNow();
            using (Sqlite.Stmt insert = db.Prepare("INSERT INTO qso (uid,change_seq,origin_seq,deleted,qso_utc,origin,created_utc," + QsoColumns.NameList("") + ") VALUES (?,?,?,0,?,?,?," + string.Join(",", QsoColumns.All.Select(_ => "?")) + ")")) {
                // Walks from the end, so the last record gets change_seq 1. With the newest-first
                // order Load builds, records [C, B, A] are inserted as A=1, B=2, C=3.
                for (int i = records.Count - 1; i >= 0; i--) {
                    QsoRecord rec = records[i];
                    // created_utc is the time of this rewrite for every row.
                    insert.Bind(1, rec.Uid).Bind(2, ++seq).Bind(3, rec.OriginSeq).Bind(4, Utc(rec)).Bind(5, rec.Origin.Length > 0 ? rec.Origin : Origin).Bind(6, now);
                    Bind(insert, rec, 7);
                    insert.Run();
                    if (rec.Uid.Length > 0) {
                        known[rec.Uid] = LogIdentity.Mark(rec);
                    }
                }
            }
            return known;
        }

        /// <summary>
        /// Sorts each record that has a uid against was. An unknown uid is an add, a changed mark
        /// from the same writer is a local edit, and any other changed mark is a merge. Records
        /// with no uid are not written here.
        /// </summary>
        private static void WriteChanges(Sqlite.Db db, List<QsoRecord> records, Dictionary<string, string> was, Dictionary<string, string> known, List<Tomb> tombs) {
            var added = new List<QsoRecord>();
            var changed = new List<QsoRecord>();
            var merged = new List<QsoRecord>();
            foreach (QsoRecord rec in records) {
                if (rec.Uid.Length == 0) {
                    continue;
                }
                string mark = LogIdentity.Mark(rec);
                if (!was.TryGetValue(rec.Uid, out string before)) {
                    added.Add(rec);
                } else if (before != mark) {
                    if (LogIdentity.SameWriter(before, mark)) {
                        changed.Add(rec);
                    } else {
                        merged.Add(rec);
                    }
                }
            }
            List<Tomb> removed = tombs ?? new List<Tomb>();
            // With nothing new and no tombstones, the qso table is left untouched, change_seq
            // included.
            if (added.Count == 0 && changed.Count == 0 && merged.Count == 0 && removed.Count == 0) {
                return;
            }
            // TouchAll runs with the local edits only, before merges join the list, so merged rows
            // are written with the identity values they already carry.
            LogIdentity.TouchAll(records, changed);
            changed.AddRange(merged);
            // Continues from the highest change_seq in the table, deleted rows included. For
            // example, with a maximum of 41, two adds and one edit take 42, 43 and 44.
            long seq = db.ScalarInt("SELECT IFNULL(MAX(change_seq),0) FROM qso");
            string now = UtcNow();
            if (added.Count > 0) {
                // OR REPLACE lets a row brought back by a merge take the place of its tombstone.
                using (Sqlite.Stmt insert = db.Prepare("INSERT OR REPLACE INTO qso (uid,change_seq,origin_seq,deleted,qso_utc,origin,created_utc," + QsoColumns.NameList("") + ") VALUES (?,?,?,0,?,?,?," + string.Join(",", QsoColumns.All.Select(_ => "?")) + ")")) {
                    foreach (QsoRecord rec in added) {
                        insert.Bind(1, rec.Uid).Bind(2, ++seq).Bind(3, rec.OriginSeq).Bind(4, Utc(rec)).Bind(5, rec.Origin.Length > 0 ? rec.Origin : Origin).Bind(6, now);
                        Bind(insert, rec, 7);
                        insert.Run();
                        known[rec.Uid] = LogIdentity.Mark(rec);
                    }
                }
            }
            if (changed.Count > 0) {
                // The update also clears deleted, so an edited or merged contact whose row was
                // tombstoned comes back. Field parameters start at 5, and uid follows the last one
                // at 5 plus the column count.
                using (Sqlite.Stmt update = db.Prepare("UPDATE qso SET change_seq=?, origin_seq=?, deleted=0, qso_utc=?, origin=?, " + SetList() + " WHERE uid=?")) {
                    foreach (QsoRecord rec in changed) {
                        // Unlike the inserts, origin is bound here without the machine-name
                        // fallback.
                        update.Bind(1, ++seq).Bind(2, rec.OriginSeq).Bind(3, Utc(rec)).Bind(4, rec.Origin);
                        Bind(update, rec, 5);
                        update.Bind(5 + QsoColumns.All.Count, rec.Uid);
                        update.Run();
                        known[rec.Uid] = LogIdentity.Mark(rec);
                    }
                }
            }
            if (removed.Count > 0) {
                // Tombstoning keeps the row and its fields and changes only the flag, change_seq,
                // origin and origin_seq. A uid with no row updates nothing.
                using (Sqlite.Stmt delete = db.Prepare("UPDATE qso SET deleted=1, change_seq=?, origin=?, origin_seq=? WHERE uid=?")) {
                    foreach (Tomb tomb in removed) {
                        delete.Bind(1, ++seq).Bind(2, tomb.Origin).Bind(3, tomb.Seq).Bind(4, tomb.Uid);
                        delete.Run();
                        known.Remove(tomb.Uid);
                    }
                }
            }
        }

        /// <summary>
        /// Records a single new contact: LogIdentity.Touch runs against the book first, then Append
        /// writes just that row.
        /// </summary>
        public void Added(LogBook book, QsoRecord rec) {
            LogIdentity.Touch(book.Records, rec);
            Append(rec);
        }

        /// <summary>
        /// Writes one row without comparing the whole book. OR REPLACE overwrites any row with the
        /// same uid, a tombstone included.
        /// </summary>
        public void Append(QsoRecord rec) {
            lock (_gate) {
                using (var db = new Sqlite.Db(Path)) {
                    db.Exec(SchemaSql());
                    Migrate(db);
                    db.InTransaction(() => {
                        // Read inside the transaction, so the new row takes the change_seq after
                        // every existing row.
                        long seq = db.ScalarInt("SELECT IFNULL(MAX(change_seq),0)+1 FROM qso");
                        using (Sqlite.Stmt insert = db.Prepare("INSERT OR REPLACE INTO qso (uid,change_seq,origin_seq,deleted,qso_utc,origin,created_utc," + QsoColumns.NameList("") + ") VALUES (?,?,?,0,?,?,?," + string.Join(",", QsoColumns.All.Select(_ => "?")) + ")")) {
                            insert.Bind(1, rec.Uid).Bind(2, seq).Bind(3, rec.OriginSeq).Bind(4, Utc(rec)).Bind(5, rec.Origin.Length > 0 ? rec.Origin : Origin).Bind(6, UtcNow());
                            Bind(insert, rec, 7);
                            insert.Run();
                        }
                    });
                    // Updates _known only if a Load or full write has created it. Until then, the
                    // next save rewrites everything anyway.
                    Dictionary<string, string> known = _known;
                    if (known != null && rec.Uid.Length > 0) {
                        known[rec.Uid] = LogIdentity.Mark(rec);
                    }
                }
            }
        }

        /// <summary>
        /// Zero-padded yyyy-MM-dd HH:mm:ss makes text order match time order, which ORDER BY
        /// qso_utc relies on. A record without a time gives "".
        /// </summary>
        private static string Utc(QsoRecord r) {
            DateTime? when = r.QsoDateTime;
            if (!when.HasValue) {
                return "";
            }
            return when.Value.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Same format as Utc, taken from the clock at call time and used for created_utc.
        /// </summary>
        private static string UtcNow() {
            return DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        }
    }
}
