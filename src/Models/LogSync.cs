using System.Windows.Forms;

namespace ShackAssistant.Models;

/// <summary>Which form a logbook takes when it is saved, and how Open knows what it was handed.</summary>
public static class LogStores
{
    private const string Ext = ".sak";
    private const string DbExt = ".sadb";
    private const string OldExt = ".mbk";

    /// <summary>The store a logbook that already has a name is saved by.  It is looked at when it is
    /// opened, because a file does not tell you what is in it.</summary>
    public static ILogStore For(string path)
    {
        // A file that exists is sniffed for its content and its name is ignored. A missing file is
        // judged by its extension.
        return !File.Exists(path) ? ForName(path) :
            SqliteLogStore.LooksLikeDatabase(path) ? new SqliteLogStore(path) : new JsonLogStore(path);
    }

    /// <summary>The store a named logbook is saved by, without looking at it.  For ones not yet written.</summary>
    public static ILogStore ForName(string path) =>
        path.EndsWith(DbExt, StringComparison.OrdinalIgnoreCase) ? new SqliteLogStore(path) : new JsonLogStore(path);

    /// <summary>
    /// The order of these entries fixes the indexes that NewFilterIndex returns. Index 1 is the
    /// database line and 2 is the file line, counting from 1.
    /// </summary>
    public static string OpenFilter =>
        "ShackAssistant logbook (*.sak;*.sadb;*.mbk)|*.sak;*.sadb;*.mbk" +
        "|Logbook file (*.sak)|*.sak|Logbook database (*.sadb)|*.sadb|MiniBook logbook (*.mbk)|*.mbk";
    public static string SaveFilter => "Logbook database (*.sadb)|*.sadb|Logbook file (*.sak)|*.sak";

    /// <summary>The extension <c>Save As…</c> gives a new logbook.</summary>
    public static string NewExtension(bool databaseAvailable) => databaseAvailable ? DbExt : Ext;

    /// <summary>Which line the dialog opens on: the database one when SQLite is there.</summary>
    public static int NewFilterIndex(bool databaseAvailable) => databaseAvailable ? 1 : 2;

    public static string Describe(LogStoreKind kind) => kind switch
    {
        LogStoreKind.SqliteLocal => "logbook database",
        LogStoreKind.Network => "logbook on the server",
        _ => "logbook file"
    };
}

/// <summary>A logbook kept as one JSON file.</summary>
public sealed class JsonLogStore(string path) : ILogStore
{
    private readonly object _gate = new();
    /// <summary>
    /// The uids seen at the last load or save; the values are never read. It stays null until a
    /// load succeeds, so a save that never followed a load records no removals.
    /// </summary>
    private Dictionary<string, string>? _known;

    public LogStoreKind Kind => LogStoreKind.Json;
    public string Path => path;
    public string Display => System.IO.Path.GetFileName(path);
    public string BackupName => System.IO.Path.GetFileName(path);

    public LogBook? Load(IWin32Window? owner = null)
    {
        LogBook? book = LogBook.Load(path, owner);
        if (book is not null) lock (_gate) { _known = Picture(book); }
        return book;
    }

    private static Dictionary<string, string> Picture(LogBook book)
    {
        var p = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (QsoRecord r in book.Records)
            if (r.Uid.Length > 0) p[r.Uid] = "";
        return p;
    }

    public void Save(LogBook book)
    {
        // Removals are turned into tombstones before writing, so the deletions go into the saved
        // file.
        Removals(book);
        book.Save(path);
        lock (_gate) { if (_known is not null) _known = Picture(book); }
    }

    public void SaveAsync(LogBook book)                        // autosave stays off the UI thread
    {
        Removals(book);
        book.SaveAsync(path);
        lock (_gate) { if (_known is not null) _known = Picture(book); }
    }

    private void Removals(LogBook book) { lock (_gate) LogSync.NoteRemovals(book, _known); }

    public void Added(LogBook book, QsoRecord rec) => SaveAsync(book);   // a whole-file store learns nothing per QSO
}

/// <summary>How a logbook changes are passed around, and how two copies are brought to agree.
///
/// Each logbook has a counter, and every record (and every removal) carries it: who made it and where
/// they got to.  Two copies are level when each has what the other has reached.  While they are level
/// passing a change round is enough: one that arrives late is told apart by the counter and left alone.
/// The moment they have drifted, or one comes up a different thing, passing round no longer tells you
/// which of them is missing anything, so the two are compared.</summary>
public static class LogSync
{
    /// <summary>Which copies live behind this logbook, each of them and how far it has got.  What the
    /// other machine started from.</summary>
    public static Dictionary<string, long> Have(LogBook book)
    {
        // Origins are compared without regard to case, to match Same and Newer.
        var have = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        void Note(string who, long seq)
        {
            if (who.Length == 0 || seq <= 0) return;
            // Only the highest counter for each origin is kept. An empty origin or a counter of
            // zero or below is ignored.
            if (!have.TryGetValue(who, out long so) || seq > so) have[who] = seq;
        }
        foreach (QsoRecord r in book.Records) Note(r.Origin, r.OriginSeq);
        foreach (Tomb t in book.Gone) Note(t.Origin, t.Seq);
        return have;
    }

    /// <summary>The changes a copy has that the one coming to meet it does not: every record and removal
    /// which copy made, made after counter <paramref name="since"/>.</summary>
    public static List<LogChange> Since(LogBook book, string origin, long since)
    {
        var changes = new List<LogChange>();
        foreach (QsoRecord r in book.Records)
            if (r.OriginSeq > since && Same(r.Origin, origin) && r.Uid.Length > 0)
                changes.Add(new LogChange(r.Uid, r) { Origin = r.Origin, Seq = r.OriginSeq });
        foreach (Tomb t in book.Gone)
            if (t.Seq > since && Same(t.Origin, origin) && t.Uid.Length > 0)
                changes.Add(new LogChange(t.Uid, null) { Origin = t.Origin, Seq = t.Seq });
        // Changes are sent in counter order, so the receiver applies each origin's history as it
        // happened.
        changes.Sort((a, b) => a.Seq.CompareTo(b.Seq));
        return changes;
    }

    /// <summary>Every record and removal a book holds, handed back as changes for a copy behind to apply.</summary>
    public static List<LogChange> Everything(LogBook book)
    {
        var changes = new List<LogChange>();
        foreach (QsoRecord r in book.Records)
            if (r.Uid.Length > 0) changes.Add(new LogChange(r.Uid, r) { Origin = r.Origin, Seq = r.OriginSeq });
        foreach (Tomb t in book.Gone)
            if (t.Uid.Length > 0) changes.Add(new LogChange(t.Uid, null) { Origin = t.Origin, Seq = t.Seq });
        return changes;
    }

    /// <summary>The copies the other machine has reached that <paramref name="mine"/> has not, with the
    /// point each is missing from.</summary>
    public static List<(string Origin, long Since)> Behind(Dictionary<string, long> mine, IReadOnlyDictionary<string, long>? his)
    {
        var missing = new List<(string, long)>();
        if (his is null) return missing;
        foreach ((string who, long seq) in his)
        {
            mine.TryGetValue(who, out long have);
            // An origin this side has never seen counts as having reached 0, so everything the
            // other side holds from it is asked for.
            if (seq > have) missing.Add((who, have));
        }
        return missing;
    }

    /// <summary>Finds QSOs a whole-file copy of the book used to have and no longer does: those have been
    /// deleted, and now carry a tombstone.  <paramref name="known"/> is the picture kept between runs.</summary>
    public static List<Tomb> NoteRemovals(LogBook book, IDictionary<string, string>? known)
    {
        // With no earlier picture there is nothing to compare against, and nothing is marked
        // deleted.
        if (known is null || known.Count == 0) return [];

        var here = new HashSet<string>(StringComparer.Ordinal);
        foreach (QsoRecord r in book.Records) if (r.Uid.Length > 0) here.Add(r.Uid);
        var buried = new HashSet<string>(book.Gone.Select(t => t.Uid), StringComparer.Ordinal);

        // The new tombstones take consecutive counters starting from Next. For example, if Next
        // gives 41, three removals get 41, 42 and 43.
        long seq = LogIdentity.Next(book);
        // The ToList is needed because the loop below changes the collections this query reads.
        foreach (string uid in known.Keys.Where(u => !here.Contains(u) && !buried.Contains(u)).ToList())
        {
            book.Gone.Add(new Tomb(uid, LogIdentity.ThisMachine, seq++));
            buried.Add(uid);
        }
        // Every tombstone whose uid was in the picture is returned and taken out of the picture,
        // including tombstones that were already there.
        List<Tomb> noted = book.Gone.Where(t => known.ContainsKey(t.Uid)).ToList();
        foreach (Tomb t in noted) known.Remove(t.Uid);
        return noted;
    }

    private static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
}
