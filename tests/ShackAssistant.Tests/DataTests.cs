/*
 * Round-trips logbooks through the JSON and SQLite stores and checks the helpers beside them: DXCC
 * lookup, backup cleanup, culture-proof QSO times and the holder's own park references. Each test
 * works in a fresh GUID-named temp directory. The tests show LogStores choosing by content for a
 * file that exists and by extension for a new one. The background-save tests poll until a write
 * has landed, then compare the reloaded book with the one in memory.
 */
using ShackAssistant.Helpers;
using ShackAssistant.Models;

namespace ShackAssistant.Tests;

public class DataTests
{
    private static string TempDir()
    {
        string dir = Path.Combine(Path.GetTempPath(), "sa-data-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>
    /// Records differ only in call and time; the shared park reference is checked later to prove
    /// that an untouched field survives an edit.
    /// </summary>
    private static QsoRecord Qso(string call, string time) =>
        new() { Date = "2026-12-01", Time = time, Callsign = call, Band = "20m", Mode = "CW", PotaRef = "K-0001" };

    [Theory]
    [InlineData("log.sak")]
    [InlineData("log.sadb")]
    public void SaveLoadKeepsAChangeAndADeletion(string name)
    {
        string path = Path.Combine(TempDir(), name);
        var book = new LogBook { LogbookId = "club-log" };   // a shared book keeps tombstones in both forms
        book.AddRecord(Qso("DL1ABC", "10:00:00"));
        book.AddRecord(Qso("JA1XYZ", "11:00:00"));
        book.AddRecord(Qso("VK2AAA", "12:00:00"));
        book.Station["MyCallsign"] = "G4TST";
        // ForName goes by the extension alone, which is all there is to go on before the file
        // exists.
        LogStores.ForName(path).Save(book);

        ILogStore store = LogStores.For(path);
        Assert.Equal(name.EndsWith(".sadb") ? LogStoreKind.SqliteLocal : LogStoreKind.Json, store.Kind);
        LogBook loaded = store.Load()!;
        Assert.Equal(3, loaded.Records.Count);
        // The uid is taken before the row is removed, so the tombstone can be matched to it after
        // reloading.
        string gone = loaded.Records.Single(r => r.Callsign == "JA1XYZ").Uid;
        loaded.Records.Single(r => r.Callsign == "DL1ABC").Comment = "changed";
        loaded.Records.RemoveAll(r => r.Callsign == "JA1XYZ");
        store.Save(loaded);

        LogBook again = LogStores.For(path).Load()!;
        // The latest-added contact comes first, so the test expects AddRecord to put new records
        // at the front and both stores to keep that order.
        Assert.Equal(new[] { "VK2AAA", "DL1ABC" }, again.Records.Select(r => r.Callsign));
        Assert.Equal("changed", again.Records[1].Comment);
        Assert.Equal("K-0001", again.Records[1].PotaRef);
        Assert.Equal("G4TST", again.Station["MyCallsign"]);
        Assert.Contains(again.Gone, t => t.Uid == gone);
    }

    [Fact]
    public void BackgroundSavesAskedWhileOneRunsEndWithTheLastEdit()
    {
        string path = Path.Combine(TempDir(), "quick.sak");
        var book = new LogBook();
        // Two thousand records slow the first background save, so the second SaveAsync is asked
        // while the first still runs.
        for (int i = 0; i < 2000; i++) book.AddRecord(Qso("DL" + i, "10:00:00"));
        book.SaveAsync(path);
        book.AddRecord(Qso("JA1XYZ", "11:00:00"));
        book.SaveAsync(path);

        // Saves run off this thread, so the file is polled every 50 ms for up to ten seconds until
        // the late contact appears.
        var until = DateTime.UtcNow.AddSeconds(10);
        while (!(File.Exists(path) && File.ReadAllText(path).Contains("JA1XYZ")) && DateTime.UtcNow < until) Thread.Sleep(50);
        Assert.Equal("JA1XYZ", LogStores.For(path).Load()!.Records[0].Callsign);
    }

    [Fact]
    public void DatabaseKeepsEditsMadeWhileABackgroundSaveWrites()
    {
        string path = Path.Combine(TempDir(), "busy.sadb");
        var store = new SqliteLogStore(path);
        var first = new LogBook();
        for (int i = 0; i < 1000; i++) first.AddRecord(Qso("DL" + i, "10:00:00"));
        store.Save(first);
        LogBook book = store.Load()!;
        foreach (QsoRecord r in book.Records) r.Comment = "a";
        store.SaveAsync(book);
        // The operator goes on editing the contacts until the background save has committed.
        var until = DateTime.UtcNow.AddSeconds(20);
        // A non-empty comment in the database means the background save has committed. Until then
        // the comments flip between two values, so some edits land mid-write. The final Save must
        // still write them, so every reloaded comment has to match memory.
        while (store.CountWhere("comment<>''") == 0 && DateTime.UtcNow < until)
            foreach (QsoRecord r in book.Records) r.Comment = r.Comment == "a" ? "b" : "a";
        store.Save(book);

        var saved = new SqliteLogStore(path).Load()!.Records.ToDictionary(r => r.Uid, r => r.Comment);
        Assert.All(book.Records, r => Assert.Equal(r.Comment, saved[r.Uid]));
    }

    [Fact]
    public void OpenGoesByContentNotByName()
    {
        // The names are swapped on purpose: SQLite content sits under .sak and JSON under .sadb.
        string dir = TempDir(), db = Path.Combine(dir, "renamed.sak"), json = Path.Combine(dir, "renamed.sadb");
        var book = new LogBook();
        book.AddRecord(Qso("DL1ABC", "10:00:00"));
        new SqliteLogStore(db).Save(book);
        new JsonLogStore(json).Save(book);

        Assert.Equal(LogStoreKind.SqliteLocal, LogStores.For(db).Kind);
        Assert.Equal(LogStoreKind.Json, LogStores.For(json).Kind);
        Assert.Equal("DL1ABC", LogStores.For(db).Load()!.Records.Single().Callsign);
        Assert.Equal(LogStoreKind.SqliteLocal, LogStores.For(Path.Combine(dir, "new.sadb")).Kind);   // a new file goes by its name
    }

    [Fact]
    public void OlderDatabaseLayoutIsRefusedAndLeftAlone()
    {
        string path = Path.Combine(TempDir(), "old.sadb");
        using (var db = new Sqlite.Db(path)) db.Exec("CREATE TABLE qso (id INTEGER PRIMARY KEY, rec TEXT); INSERT INTO qso (rec) VALUES ('{}');");

        var store = new SqliteLogStore(path);
        Assert.Throws<InvalidOperationException>(() => store.Load());
        // The columns come back unchanged, so the refused Load left the table alone.
        Assert.Equal(new[] { "id", "rec" }, store.ColumnNames());
    }

    [Fact]
    public void DxccLookupGivesEntityZonesAndHeading()
    {
        string data = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data");
        var dxcc = new DxccHelper(CtyParser.Parse(Path.Combine(data, "cty.dat")), Path.Combine(data, "prefix_to_dxcc.json"));

        DxccLookupResult de = dxcc.Lookup("DL1ABC")!, ja = dxcc.Lookup("JA1XYZ/P")!;
        Assert.Equal(("Germany", 14, 28, "230"), (de.Country, de.CqZone, de.ItuZone, de.EntityCode));
        Assert.Equal(("Japan", 25, 45, "339", "AS"), (ja.Country, ja.CqZone, ja.ItuZone, ja.EntityCode, ja.Continent));
        Assert.Equal("Hawaii", dxcc.Lookup("KH6AB")!.Country);   // the longest prefix wins over K
        Assert.Equal(138.38, ja.Longitude, 2);                   // cty.dat's west-positive longitude turned round

        var (toJapan, back) = DxccHelper.CalculateHeadings(de.Latitude, de.Longitude, ja.Latitude, ja.Longitude);
        Assert.InRange(toJapan, 30, 45);
        // The reverse heading must be exactly the forward one turned by 180, wrapped into 0–360.
        Assert.Equal((toJapan + 180) % 360, back);
    }

    [Fact]
    public void BackupCleanupKeepsTheNewestPerLogbook()
    {
        string dir = TempDir();
        var now = new DateTime(2026, 12, 10, 12, 0, 0);
        // With now at noon on day 10 and keepDays 7, any file stamped before noon on day 3 is old.
        // The 08:00 files of days 1–3 go, and so does the older stamp-last club file: four in all.
        // Days 4–6 stay. The other logbook's lone old file stays because floorPerLogbook keeps up
        // to three per logbook, and the unstamped file is left untouched.
        for (int day = 1; day <= 6; day++)   // open backups, stamp first, and two older stamp-last ones
            File.WriteAllText(Path.Combine(dir, $"202612{day:00}_080000_club.sak"), "{}");
        File.WriteAllText(Path.Combine(dir, "club_20261120_080000.sak"), "{}");
        File.WriteAllText(Path.Combine(dir, "other_20261101_080000.sak"), "{}");
        File.WriteAllText(Path.Combine(dir, "PreCabrilloBackup.sak"), "{}");

        var (deleted, _) = BackupCleanup.Run(dir, keepDays: 7, floorPerLogbook: 3, now: now);

        Assert.Equal(4, deleted);
        Assert.Equal(new[] { "20261204_080000_club.sak", "20261205_080000_club.sak", "20261206_080000_club.sak",
                             "PreCabrilloBackup.sak", "other_20261101_080000.sak" },
            Directory.GetFiles(dir).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal));
    }

    [Fact]
    public void QsoTimeReadsTheSameUnderACultureWithAnotherCalendar()
    {
        // The culture is restored in finally, so later tests on this thread parse normally.
        var was = Thread.CurrentThread.CurrentCulture;
        try
        {
            // th-TH defaults to the Thai Buddhist calendar, whose year numbers differ from
            // Gregorian ones. QsoDateTime must still give the Gregorian date, reading a time that
            // has no seconds.
            Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("th-TH");
            Assert.Equal(new DateTime(2026, 12, 1, 14, 30, 0), Qso("DL1ABC", "14:30").QsoDateTime);
        }
        finally { Thread.CurrentThread.CurrentCulture = was; }
    }

    [Fact]
    public void MyRefsStampsTheHeldParkOnANewQso()
    {
        var station = new Dictionary<string, string> { ["MyRefPota"] = "DA-0123, da-0456", ["MyRefWwff"] = "" };
        var fresh = new QsoRecord { Date = "2026-12-01", Callsign = "DL1ABC", Band = "20m", Mode = "CW" };
        var carried = new QsoRecord { Date = "2026-12-01", Callsign = "G4AAA", Band = "20m", Mode = "CW", MyWwffRef = "DAFF-0001" };

        MyRefs.Stamp(fresh, station);
        MyRefs.Stamp(carried, station);

        // Each reference is trimmed, upper-cased and joined with a bare comma.
        Assert.Equal("DA-0123,DA-0456", fresh.MyPotaRef);
        Assert.Equal("", carried.MyPotaRef);   // a row with its own reference keeps it alone
        // Only the fresh record counts, because the carried one received no POTA reference.
        Assert.Equal(1, MyRefs.Count(new[] { fresh, carried }, RefProgram.Pota, "DA-0456", "2026-12-01"));
    }
}
