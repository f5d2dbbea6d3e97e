/*
 * Exercises the networked logbook end to end: several stores sharing one server database, the
 * logbook and stations windows, serial numbers, remembered passwords and direct peer-to-peer sync
 * over loopback. Each server test makes its own database through NewBook and drops it in finally,
 * so tests never see each other's rows. Windows are driven without a user: Pump runs the message
 * loop while waiting on a condition, and the dialog helper answers the password prompt from a
 * timer. Peer tests need no server; each side merges the change list the other serves with
 * LogMerge.Apply.
 */
using System.Reflection;
using System.Windows.Forms;
using MySqlConnector;
using ShackAssistant.Forms;
using ShackAssistant.Helpers;
using ShackAssistant.Helpers.Net;
using ShackAssistant.Models;

namespace ShackAssistant.Tests;

/// <summary>The network logbook against the MariaDB server that .ci/run starts on 127.0.0.1
/// (account sa_test, which may make sa_* databases), and two peers talking on 127.0.0.1.</summary>
public class NetworkTests
{
    /// <summary>
    /// No database is chosen here; NewBook and the rename, drop and list calls all start from this
    /// target.
    /// </summary>
    private static readonly NetworkTarget Server = new("127.0.0.1", 3306, "sa_test", "sa_test", "");

    private static NetworkTarget NewBook()
    {
        // A ten-character slice of a GUID gives each test its own logbook name; Create returns the
        // database it made, or an error that fails the test.
        var (database, error) = NetworkLogbookForm.Create(Server, "t" + Guid.NewGuid().ToString("N").Substring(0, 10), null);
        Assert.Null(error);
        // The with expression copies Server with only the database swapped in, leaving Server as
        // it was for the admin calls.
        return Server with { Database = database };
    }

    private static QsoRecord Qso(string call) => new() { Date = "2026-12-15", Time = "01:02", Callsign = call, Band = "20m", Mode = "CW" };

    /// <summary>
    /// Waits up to twenty seconds for done, pumping window messages so that form timers and UI
    /// callbacks run in between. On timeout it returns quietly and leaves the next assertion to
    /// report the failure.
    /// </summary>
    private static void Pump(Func<bool> done)
    {
        var until = DateTime.UtcNow.AddSeconds(20);
        while (!done() && DateTime.UtcNow < until) { Application.DoEvents(); Thread.Sleep(20); }
    }

    [Fact]
    public void QsoAddedOnOneStoreReachesTheOtherByPoll()
    {
        var target = NewBook();
        try
        {
            // Two stores on one database act as two machines sharing the logbook.
            var one = new NetworkLogStore(target);
            var two = new NetworkLogStore(target);
            var bookOne = one.Load();
            var bookTwo = two.Load();
            var rec = Qso("DL1ABC");
            bookOne.Records.Insert(0, rec);
            // The record goes into the local book first; Added then sends that single record to
            // the server.
            one.Added(bookOne, rec);

            // The second store learns of the contact only by polling, and the polled changes are
            // merged into its own book.
            LogMerge.Apply(bookTwo, two.Poll().Changes);
            Assert.Equal("DL1ABC", Assert.Single(bookTwo.Records).Callsign);
            // The first store's poll comes back empty, so the change it wrote itself is not handed
            // back to it as news.
            Assert.Empty(one.Poll().Changes);
        }
        finally { NetworkLogStore.DropDatabase(Server, target.Database); }
    }

    [Fact]
    public void LogbookIdSurvivesAQueuedSave()
    {
        var target = NewBook();
        try
        {
            var one = new NetworkLogStore(target);
            var book = one.Load();
            book.LogbookId = "contest-id";
            book.Station["call"] = "G4TST";
            one.SaveAsync(book);
            LogBook? seen = null;
            // Each round reloads from the server. The station key appearing means the queued save
            // has landed, and the id from that same load must have been written with it.
            Pump(() => (seen = new NetworkLogStore(target).Load()).Station.ContainsKey("call"));
            Assert.Equal("contest-id", seen!.LogbookId);
        }
        finally { NetworkLogStore.DropDatabase(Server, target.Database); }
    }

    [Fact]
    public void ServerKeepsEditsMadeWhileAQueuedSaveWrites()
    {
        var target = NewBook();
        try
        {
            var store = new NetworkLogStore(target);
            var book = store.Load()!;
            // A thousand records make the queued save long enough for edits to happen during it.
            for (int i = 0; i < 1000; i++) book.Records.Add(Qso("DL" + i));
            store.Save(book);
            foreach (QsoRecord r in book.Records) r.Comment = "a";
            store.SaveAsync(book);
            // The operator goes on editing the contacts until the queued save has committed.
            using (var con = new MySqlConnection(target.ConnectionString))
            {
                con.Open();
                // A separate connection watches the table, so the wait does not go through the
                // store under test.
                using var written = new MySqlCommand("SELECT COUNT(*) FROM qso WHERE comment<>''", con);
                var until = DateTime.UtcNow.AddSeconds(20);
                // The comments flip until the server shows any non-empty one, which means the
                // queued save has committed. The final Save must then write what the book holds,
                // so every reloaded comment matches.
                while (Convert.ToInt64(written.ExecuteScalar()) == 0 && DateTime.UtcNow < until)
                    foreach (QsoRecord r in book.Records) r.Comment = r.Comment == "a" ? "b" : "a";
            }
            store.Save(book);

            var saved = new NetworkLogStore(target).Load()!.Records.ToDictionary(r => r.Uid, r => r.Comment);
            Assert.All(book.Records, r => Assert.Equal(r.Comment, saved[r.Uid]));
        }
        finally { NetworkLogStore.DropDatabase(Server, target.Database); }
    }

    [Fact]
    public void LogbookIsRenamedThenDeleted()
    {
        var target = NewBook();
        var renamed = target.Database + "_r";
        NetworkLogStore.RenameDatabase(Server, target.Database, renamed);
        var names = NetworkLogStore.List(Server).Select(b => b.Database).ToList();
        Assert.Contains(renamed, names);
        Assert.DoesNotContain(target.Database, names);

        NetworkLogStore.DropDatabase(Server, renamed);
        // DatabaseExists confirms the drop directly instead of relying on List.
        Assert.False(NetworkLogStore.DatabaseExists(Server, renamed));
    }

    [Fact]
    public void StationsWindowListsEveryStationThatBeat()
    {
        var target = NewBook();
        try
        {
            var net = new NetworkLogStore(target);
            net.Heartbeat("G4TST", "G4TST", "20m", "CW", "", "1.0");
            // The other machine's beat, as its own copy writes it.
            using (var con = new MySqlConnection(target.ConnectionString))
            {
                con.Open();
                // The other machine's row goes straight into station_seen with the server's
                // current UTC time, so it counts as a fresh beat.
                using var cmd = new MySqlCommand("INSERT INTO station_seen (machine, callsign, seen_utc) VALUES (@m, @c, UTC_TIMESTAMP())", con);
                cmd.Parameters.AddWithValue("@m", "OTHER-PC");
                cmd.Parameters.AddWithValue("@c", "DL1ABC");
                cmd.ExecuteNonQuery();
            }
            // The window is given a function that fetches stations; Pump waits until the list has
            // been filled from it. Column 2 holds the callsign.
            using var window = new NetworkStationsForm(() => net.Stations(), new AppSettings(), net.Display, null, null);
            window.Show();
            var list = window.Controls.OfType<ListView>().Single();
            Pump(() => list.Items.Count > 0);
            Assert.Equal(["DL1ABC", "G4TST"], list.Items.Cast<ListViewItem>().Select(i => i.SubItems[2].Text).OrderBy(c => c));
        }
        finally { NetworkLogStore.DropDatabase(Server, target.Database); }
    }

    [Fact]
    public void SerialIsClaimedOnceAndHandedOutAgainWhenReleased()
    {
        var target = NewBook();
        try
        {
            var one = new NetworkLogStore(target);
            var two = new NetworkLogStore(target);
            // Turns a stored value into its number, or null where the text is not a number;
            // ClaimSerial receives it.
            Func<string, long?> serialOf = s => long.TryParse(s, out var n) ? n : null;
            // The two claims go through the same database, so they must get different numbers.
            long first = one.ClaimSerial(serialOf), second = two.ClaimSerial(serialOf);
            Assert.NotEqual(first, second);
            // Either store sees both held numbers, in ascending order.
            Assert.Equal(new[] { first, second }.OrderBy(n => n), one.HeldSerials().Select(h => h.N));

            two.ReleaseSerial(second);
            // Once released, the second number is the one handed out next.
            Assert.Equal(second, one.ClaimSerial(serialOf));
        }
        finally { NetworkLogStore.DropDatabase(Server, target.Database); }
    }

    // Opens the dialog on a server saved without a password; the password prompt, when it comes,
    // is answered with the one typed.
    private static string DialogSays(string typed, out List<string> books, out bool asked)
    {
        // The saved server entry carries an empty password, so the dialog has to prompt for one.
        using var dialog = new NetworkLogbookForm(new AppSettings(), new NetworkServer("test", Server.Host, Server.Port, Server.User, ""));
        bool prompted = false;
        // Every 100 ms the timer looks for an open modal form, puts the typed text into its only
        // TextBox and closes it with OK.
        using var answer = new System.Windows.Forms.Timer { Interval = 100 };
        answer.Tick += (_, _) =>
        {
            if (Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Modal) is not { } prompt) return;
            prompt.Controls.OfType<TextBox>().Single().Text = typed;
            prompt.DialogResult = DialogResult.OK;
            prompted = true;
        };
        answer.Start();
        dialog.Show();
        // The status label is private, so it is read by reflection through the _status field;
        // renaming that field breaks this helper.
        var status = (Label)typeof(NetworkLogbookForm).GetField("_status", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(dialog)!;
        Pump(() => !status.Text.StartsWith("Connecting"));
        // Collects column 1 of every list inside the dialog's group boxes, which holds the logbook
        // names shown.
        books = dialog.Controls.OfType<GroupBox>().SelectMany(g => g.Controls.OfType<ListView>())
            .SelectMany(l => l.Items.Cast<ListViewItem>()).Select(i => i.SubItems[1].Text).ToList();
        asked = prompted;
        return status.Text;
    }

    [Fact]
    public void LogbookDialogListsTheServerOrSaysWhyNot()
    {
        var target = NewBook();
        try
        {
            // A wrong password must be asked for, refused with the server's Access denied text,
            // and leave the list empty.
            Assert.Contains("Access denied", DialogSays("wrong", out var books, out var asked));
            Assert.True(asked);
            Assert.Empty(books);
            // The refused password is not kept: the next try asks again.
            Assert.StartsWith("Connected", DialogSays(Server.Password, out books, out asked));
            Assert.True(asked);
            // The list shows the name NiceName makes from the database name, not the raw database
            // name.
            Assert.Contains(NetworkLogStore.NiceName(target.Database), books);
        }
        finally
        {
            // Forget clears any password remembered during the test, so later runs start from a
            // server saved without one.
            NetworkServers.Forget(Server.Host, Server.Port, Server.User);
            NetworkLogStore.DropDatabase(Server, target.Database);
        }
    }

    [Fact]
    public void PasswordTypedOnceServesTheSession()
    {
        // Empty password: NeedsAsking stays true until a password is remembered for this host,
        // port and user.
        var bare = new NetworkTarget("127.0.0.1", 3306, "sa_session", "", "");
        Assert.True(ServerLogin.NeedsAsking(bare));
        NetworkServers.Remember(bare.Host, bare.Port, bare.User, "typed");
        try
        {
            Assert.False(ServerLogin.NeedsAsking(bare));
            // With a password remembered, Ensure fills it in without prompting; here it is given
            // null as its first argument.
            Assert.Equal("typed", ServerLogin.Ensure(null, bare)!.Password);
        }
        finally { NetworkServers.Forget(bare.Host, bare.Port, bare.User); }
    }

    [Fact]
    public void TwoPeersMergeTheQsoEachLacks()
    {
        var (a, b) = (LogBook.New(), LogBook.New());
        a.Records.Add(Qso("DL1ABC"));
        b.Records.Add(Qso("JA1XYZ"));
        LogIdentity.Stamp(a);
        LogIdentity.Stamp(b);
        // Each PeerSync answers every ask with the full change list of its own book; Start must
        // succeed for both before Port is read.
        using var syncA = new PeerSync(ask => new PeerSync.Answer(LogSync.Everything(a)));
        using var syncB = new PeerSync(ask => new PeerSync.Answer(LogSync.Everything(b)));
        Assert.True(syncA.Start() && syncB.Start());

        var fromA = PeerSync.AskOf("127.0.0.1", syncA.Port, new PeerSync.Ask("all"), 5000);
        var fromB = PeerSync.AskOf("127.0.0.1", syncB.Port, new PeerSync.Ask("all"), 5000);
        LogMerge.Apply(a, fromB!.Changes!);
        LogMerge.Apply(b, fromA!.Changes!);
        // After both merges, each book holds both contacts; sorting removes any dependence on
        // merge order.
        foreach (var book in new[] { a, b })
            Assert.Equal(["DL1ABC", "JA1XYZ"], book.Records.Select(r => r.Callsign).OrderBy(c => c));
    }

    [Fact]
    public void QsoDeletedHereComesBackWhenThePeerChangedItLater()
    {
        string path = Path.Combine(Path.GetTempPath(), "sa-merge-" + Guid.NewGuid().ToString("N") + ".sadb");
        var store = new SqliteLogStore(path);
        var book = LogBook.New();
        book.Records.Add(Qso("DL1ABC"));
        store.Save(book);
        var edited = Qso("DL1ABC");
        (edited.Uid, edited.Origin, edited.OriginSeq, edited.Mode) = (book.Records[0].Uid, "OTHER-PC", 5, "SSB");
        book.Records.Clear();
        store.Save(book);                                   // leaves a tombstone with counter 1

        // The peer's counter of 5 is above the tombstone's 1, so the merge counts the contact as
        // added back instead of leaving it deleted.
        Assert.Equal(1, LogMerge.Apply(book, [new LogChange(edited.Uid, edited) { Origin = "OTHER-PC", Seq = 5 }]).Added);
        store.Save(book);
        var saved = new SqliteLogStore(path).Load()!;
        Assert.Equal("SSB", Assert.Single(saved.Records).Mode);
        // Saving the restored record must also clear its tombstone.
        Assert.Empty(saved.Gone);
    }

    [Fact]
    public void AskingAPeerThatNeverAnswersEndsAtTheTimeout()
    {
        // Port 0 lets the system pick a free port; the listener never accepts a connection or
        // replies.
        var silent = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        silent.Start();
        try
        {
            int port = ((System.Net.IPEndPoint)silent.LocalEndpoint).Port;
            // AskOf runs on a task with a one-second timeout while the test waits at most ten
            // seconds, so a hang fails the test instead of blocking it; the expected result is
            // null.
            var asking = Task.Run(() => PeerSync.AskOf("127.0.0.1", port, new PeerSync.Ask("all"), 1000));
            Assert.True(asking.Wait(10000));
            Assert.Null(asking.Result);
        }
        finally { silent.Stop(); }
    }
}
