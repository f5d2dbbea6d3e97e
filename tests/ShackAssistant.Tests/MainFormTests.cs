/*
 * These tests drive MainForm through the private handlers that its keys and menus call, reached by
 * reflection. Open writes settings that skip first-run, exit confirmation, update checks and the
 * radio, then shows the form. Pump and Until run the message loop on the test thread, so timers
 * and async work can finish. Rig tests talk to the rigctld fixture on its port. Other tests use a
 * database server on loopback port 3306, a web fixture and temp logbook files. Answer closes the
 * next modal box the way a user's click would.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Windows.Forms;
using ShackAssistant.Forms;
using ShackAssistant.Helpers;
using ShackAssistant.Models;

namespace ShackAssistant.Tests;

/// <summary>The main window's jobs, driven through its own handlers as its keys and menus call them.</summary>
public class MainFormTests(RigctldFixture rigctld) : IClassFixture<RigctldFixture>
{
    private static MainForm Open(Action<AppSettings>? setUp = null)
    {
        var s = new AppSettings();
        s.Set("General", "setup_done", true);
        s.Set("General", "exit_without_confirm", true);
        s.CheckUpdates = false;
        s.Set("hamlib_settings", "enable_radio", false);
        // setUp changes the settings before they are saved, so the form reads them when it starts.
        setUp?.Invoke(s);
        s.Save();
        var mf = new MainForm();
        mf.Show();
        // The 300 ms pump lets startup work run before the test touches the form.
        Pump(300);
        return mf;
    }

    private static void Pump(int ms)
    {
        var clock = Stopwatch.StartNew();
        // Each pass handles pending UI messages and then sleeps 10 ms, so the loop does not spin.
        while (clock.ElapsedMilliseconds < ms) { Application.DoEvents(); Thread.Sleep(10); }
    }

    private static bool Until(Func<bool> done, int ms)
    {
        var clock = Stopwatch.StartNew();
        while (!done() && clock.ElapsedMilliseconds < ms) { Application.DoEvents(); Thread.Sleep(20); }
        // done is checked once more, so a condition met right at the limit still counts.
        return done();
    }

    /// <summary>
    /// Reads a private field by name, and throws if the field does not exist.
    /// </summary>
    private static T F<T>(object o, string name) =>
        (T)typeof(MainForm).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(o)!;

    /// <summary>
    /// Looks the method up by name only, so a name with several overloads makes reflection throw an
    /// ambiguity error.
    /// </summary>
    private static object? Call(object o, string name, params object?[] args) =>
        typeof(MainForm).GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(o, args);

    // Answers the next message box the way a user would click; disposing it stops waiting, so a
    // box that never came does not get answered in another test.
    private sealed class Answer : IDisposable
    {
        private readonly System.Windows.Forms.Timer _timer = new() { Interval = 200 };
        public bool Given { get; private set; }

        public Answer(DialogResult result)
        {
            _timer.Tick += (_, _) =>
            {
                // The first modal form found is taken as the box to answer.
                var box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Modal);
                if (box == null) return;
                // The timer stops before answering, so only one box is ever answered.
                _timer.Stop();
                // Setting DialogResult on a modal form closes it.
                box.DialogResult = result;
                // Given lets a test wait until the answer has actually been given.
                Given = true;
            };
            _timer.Start();
        }

        public void Dispose() => _timer.Dispose();
    }

    private static string NewLogbookFile()
    {
        string path = Path.Combine(Path.GetTempPath(), $"mf-{Guid.NewGuid():N}{Branding.LogbookExtension}");
        // A new, empty logbook is saved under a random temp name.
        LogBook.New().Save(path);
        return path;
    }

    [Fact]
    public void LogsAQsoShowsItWorkedBeforeWipesDeletesAndSavesOnExit()
    {
        string path = NewLogbookFile();
        var mf = Open();
        try
        {
            Call(mf, "LoadLogbookFile", path, true);
            var call = F<TextBox>(mf, "txtCallsign");
            call.Text = "DL1ABC";
            Pump(300);
            // The country label is filled from the callsign once the pump lets the lookup run.
            Assert.Contains("Germany", F<Label>(mf, "lblCountryContinent").Text);

            Call(mf, "LogQso");
            var book = F<LogBook>(mf, "_logbook");
            Assert.Single(book.Records);
            Assert.Equal("DL1ABC", book.Records[0].Callsign);
            // Logging a QSO clears the call box.
            Assert.Equal("", call.Text);

            call.Text = "DL1ABC";
            Pump(300);
            // Typing the same call again lists the earlier QSO in the worked-before grid.
            Assert.True(F<DataGridView>(mf, "dgvWorkedBefore").Rows.Count >= 1);

            // F12 of the default set is <WIPE>.
            Call(mf, "RunEntryMacro", 11);
            Assert.Equal("", call.Text);

            // Deleting asks for confirmation, and Yes is given.
            using (new Answer(DialogResult.Yes)) Call(mf, "DeleteLastQso");
            Assert.Empty(book.Records);

            call.Text = "JA1XYZ";
            Call(mf, "LogQso");
            Assert.Equal("JA1XYZ", book.Records.Single().Callsign);
            // Closing saves the logbook, so the file is polled afterwards. On failure the message
            // shows the status line and the file text.
            mf.Close();
            Assert.True(Until(() => File.ReadAllText(path).Contains("JA1XYZ"), 5000), F<ToolStripStatusLabel>(mf, "lblStatusLeft").Text + " | " + File.ReadAllText(path));
        }
        finally { mf.Dispose(); }
    }

    [Fact]
    public void AWipedContestEntryGivesItsSerialBack()
    {
        string path = Path.Combine(Path.GetTempPath(), $"mf-{Guid.NewGuid():N}{Branding.LogbookExtension}");
        var contestBook = LogBook.New();
        contestBook.Contest = new ContestProfile { Name = "SERIAL", SourceFile = "Serial.ctd" };
        contestBook.Save(path);
        // The server is a MySQL-protocol database on loopback port 3306 with a test account.
        var server = new NetworkTarget("127.0.0.1", 3306, "sa_test", "sa_test", "");
        // Each run creates its own database, named t followed by ten hex characters.
        var (database, error) = NetworkLogbookForm.Create(server, "t" + Guid.NewGuid().ToString("N").Substring(0, 10), contestBook);
        Assert.Null(error);
        // The with expression copies the target with the new database name.
        var net = server with { Database = database };
        List<string> WipedTwice(Action<MainForm> openLog)
        {
            var mf = Open();
            try
            {
                openLog(mf);
                // For each call, a serial is reserved, its text is recorded and the entry is
                // wiped. Getting 001 twice shows that the wiped serial was handed back.
                var sent = new List<string>();
                foreach (var call in new[] { "DL1ABC", "G4XYZ" })
                {
                    F<TextBox>(mf, "txtCallsign").Text = call;
                    Call(mf, "ReserveSerial");      // leaving the call box holds a serial
                    sent.Add(mf.Contest.Rendered);
                    Call(mf, "RunEntryMacro", 11);  // F12: <WIPE>
                }
                return sent;
            }
            finally { mf.Close(); mf.Dispose(); }
        }
        try
        {
            // With the peer link's port taken, the network logbook's server hands out the serials.
            using (var port = new UdpClient { ExclusiveAddressUse = true })
            {
                // Binding 47730 exclusively keeps the peer link from using that port, so the
                // server has to hand out the serials.
                port.Client.Bind(new IPEndPoint(IPAddress.Any, 47730));
                Assert.Equal(["001", "001"], WipedTwice(mf => Call(mf, "OpenStore", new NetworkLogStore(net), net.Uri, false)));
            }
            // The same check then runs against the file copy of the contest logbook.
            Assert.Equal(["001", "001"], WipedTwice(mf => Call(mf, "LoadLogbookFile", path, true)));
        }
        finally { NetworkLogStore.DropDatabase(server, database); }
    }

    [Fact]
    public void SetupWizardKeepingTheOpenLogbookSavesTheStationInIt()
    {
        string path = NewLogbookFile();
        var mf = Open();
        try
        {
            Call(mf, "LoadLogbookFile", path, true);
            var station = new Dictionary<string, string> { ["Callsign"] = "PA3TST", ["Operator"] = "PA3OP", ["Locator"] = "JO33", ["Location"] = "Leiden" };
            // ApplyFirstRun returns null when it succeeds, and Keep keeps the open logbook as
            // home.
            Assert.Null(Call(mf, "ApplyFirstRun", new FirstRunChoice(station, LogbookHome.Keep, "", "", "", false, false, 4532)));
            // The locator is read back from the file itself, which proves the station was saved
            // into it.
            Assert.Equal("JO33", LogStores.ForName(path).Load()!.Station["Locator"]);
        }
        finally { mf.Close(); mf.Dispose(); }
    }

    [Fact]
    public void KilohertzAndModeWordsTypedAsACallReachTheRig()
    {
        var mf = Open(s =>
        {
            // Rig model 2 reaches a rigctld daemon over the network, here the fixture's port.
            s.RigModel = 2;
            s.RigHost = "127.0.0.1";
            s.RigNetPort = rigctld.Port;
        });
        try
        {
            Call(mf, "ConnectHamlib");
            Assert.True(Until(() => F<HamlibClient?>(mf, "_hamlib")?.IsConnected == true, 10000));

            var call = F<TextBox>(mf, "txtCallsign");
            call.Text = "7074";
            Call(mf, "HandleCallsignInput");
            // A bare number is taken as kHz, so 7074 becomes 7,074,000 Hz and the box is cleared.
            Assert.Equal("", call.Text);
            call.Text = "CW";
            // A mode word typed in the call box goes to the rig as its mode.
            Call(mf, "HandleCallsignInput");

            // Both the frequency and the mode are read back from rigctld itself.
            Assert.True(Until(() => Rigctld("f") == "7074000" && Rigctld("m").StartsWith("CW"), 5000));
        }
        finally { mf.Close(); mf.Dispose(); }
    }

    [Fact]
    public void ASecondPttOffStillUnkeysTheRig()
    {
        var mf = Open(s =>
        {
            s.RigModel = 2;
            s.RigHost = "127.0.0.1";
            s.RigNetPort = rigctld.Port;
            // With CAT as the PTT mode, keying goes through the rig connection.
            s.Set("ptt", "mode", "cat");
        });
        try
        {
            Call(mf, "ConnectHamlib");
            Assert.True(Until(() => F<HamlibClient?>(mf, "_hamlib")?.IsConnected == true, 10000));
            Call(mf, "MicPtt", true);
            // Rigctld reports 1 while the rig is keyed.
            Assert.True(Until(() => Rigctld("t") == "1", 5000));
            // A second release while the first waits for the buffer to drain leaves the unkey in place.
            Call(mf, "MicPtt", false);
            Call(mf, "MicPtt", false);
            // After both releases the rig must end unkeyed.
            Assert.True(Until(() => Rigctld("t") == "0", 5000));
        }
        finally { mf.Close(); mf.Dispose(); }
    }

    private string Rigctld(string cmd)
    {
        // Each query opens a new connection, so no earlier reply is left waiting to be read.
        using var c = new TcpClient("127.0.0.1", rigctld.Port);
        var s = c.GetStream();
        var w = new StreamWriter(s) { AutoFlush = true };
        w.Write(cmd + "\n");
        // The first reply line is returned, or an empty string if the server closed the
        // connection.
        return new StreamReader(s).ReadLine() ?? "";
    }

    [Fact]
    public void CountryFileDownloadsAndReloads()
    {
        using var web = OnlineTests.Web();
        // With no country file yet, DateTime.MinValue makes any written file count as newer.
        var before = File.Exists(AppSettings.CtyDatFile) ? File.GetLastWriteTimeUtc(AppSettings.CtyDatFile) : DateTime.MinValue;
        var mf = Open();
        try
        {
            // The download ends with a message box, which is answered OK, and Given shows it came.
            using var done = new Answer(DialogResult.OK);
            Call(mf, "DownloadCtyDat");
            Assert.True(Until(() => done.Given, 10000));
            Assert.True(File.GetLastWriteTimeUtc(AppSettings.CtyDatFile) > before);
            // The file must now be a country list, with Germany listed in it.
            Assert.Contains("Germany:", File.ReadAllText(AppSettings.CtyDatFile));
        }
        finally { mf.Close(); mf.Dispose(); }
    }

    [Fact]
    public void LeavingAReferenceBoxTidiesPlainNumbersAndLeavesAnOverlongOneAsTyped()
    {
        var mf = Open();
        try
        {
            var pota = F<TextBox>(mf, "txtPota");
            // OnLeave is called through reflection, which runs the box's leave handling without
            // moving the focus.
            void Leave() => typeof(Control).GetMethod("OnLeave", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(pota, [EventArgs.Empty]);
            pota.Text = "12 10 11 15";
            Leave();
            // The numbers are sorted and runs are joined: 10, 11 and 12 become 10-12, and 15 stays
            // on its own.
            Assert.Equal("10-12 15", pota.Text);
            pota.Text = "12 12345678901";
            Leave();
            // With an eleven-digit number in it, the whole text is left exactly as typed.
            Assert.Equal("12 12345678901", pota.Text);
        }
        finally { mf.Close(); mf.Dispose(); }
    }

    [Fact]
    public void StatusMessagesWindowListsTheStatusLines()
    {
        var mf = Open();
        try
        {
            // Setting the status label's text adds the line to the status log.
            F<ToolStripStatusLabel>(mf, "lblStatusLeft").Text = "Test line for the status window";
            Call(mf, "OpenStatusLog");
            var log = F<StatusLogForm>(mf, "_statusLogWindow");
            var list = log.Controls.OfType<ListBox>().Single();
            // EndsWith is used because each listed line has other text in front of the message.
            Assert.Contains(list.Items.Cast<string>(), l => l.EndsWith("Test line for the status window"));
        }
        finally { mf.Close(); mf.Dispose(); }
    }
}
