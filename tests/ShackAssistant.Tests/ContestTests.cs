/*
 * Tests for the contest features: seeding and loading definition files, picking one for a new
 * logbook, dupe and serial tracking, scoring with grid-square multipliers and bonus stations, the
 * score window, posting score XML, saving drafts, off-time checks, and serial sharing between
 * stations. Seeded and Adopted build the settings and contest state most tests start from, and Qso
 * makes the records they score. The posting test points CosService at an HttpListener on a free
 * loopback port and checks the exact body and Basic credentials that arrive.
 */
using System.Net;
using ShackAssistant.Forms;
using ShackAssistant.Helpers;
using ShackAssistant.Models;

namespace ShackAssistant.Tests;

public class ContestTests
{
    /// <summary>Settings whose contest folder holds the default definitions.</summary>
    private static AppSettings Seeded()
    {
        var settings = new AppSettings();
        Directory.CreateDirectory(settings.CtdFolder);
        // The flag is cleared before Seed so the definitions are written; the first test checks
        // that a second Seed then returns 0.
        settings.Set("contest", "defaults_seeded", false);
        ContestDefaults.Seed(settings);
        return settings;
    }

    private static ContestState Adopted(AppSettings settings, string file, List<QsoRecord> log)
    {
        // WorkedBands reads the list passed in at call time, so QSOs added to it later show up in
        // dupe checks.
        var state = new ContestState(settings)
        {
            WorkedBands = call => log.Where(q => q.Callsign == call).Select(q => (q.Band, q.Mode)).ToList(),
        };
        state.Adopt(new ContestProfile { Name = Path.GetFileNameWithoutExtension(file), SourceFile = file });
        return state;
    }

    /// <summary>
    /// Every record has the same date and mode CW; only call, band, time and locator vary.
    /// </summary>
    private static QsoRecord Qso(string call, string band, string time, string locator = "") =>
        new() { Callsign = call, Band = band, Mode = "CW", Date = "2026-12-05", Time = time, Locator = locator };

    [Fact]
    public void SeedsTheDefaultDefinitionsOnceAndLoadsOne()
    {
        var settings = Seeded();
        foreach (var (name, _) in ContestDefaults.Files)
            Assert.True(File.Exists(Path.Combine(settings.CtdFolder, name)), name);
        Assert.Equal(0, ContestDefaults.Seed(settings));

        var ctd = CtdFile.Load(Path.Combine(settings.CtdFolder, "VHF-Serial.ctd"));
        Assert.Equal("VHFSERIAL", ctd.Id);
        Assert.Equal(2, ctd.DupeType);
        Assert.Contains("Serial.ctd", CtdFile.FilesIn(settings.CtdFolder));
    }

    [Fact]
    public void NewContestLogbookAdoptsThePickedDefinition()
    {
        var settings = Seeded();
        using var form = new NewContestLogForm(settings, null);
        // On Shown, the handler picks the file and clicks OK, so ShowDialog returns with no user.
        // It needs the form to hold exactly one ListBox and one FlowLayoutPanel.
        form.Shown += (_, _) =>
        {
            form.Controls.OfType<ListBox>().Single().SelectedItem = "VHF-Serial.ctd";
            form.Controls.OfType<FlowLayoutPanel>().Single().Controls.OfType<Button>().First(b => b.Text == "OK").PerformClick();
        };
        Assert.Equal(DialogResult.OK, form.ShowDialog());

        Assert.Equal("VHFSERIAL", form.Contest.Name);
        Assert.Equal("VHF-Serial.ctd", form.Contest.SourceFile);
        var state = new ContestState(settings);
        state.Adopt(form.Contest);
        Assert.True(state.On && state.CanScore);
        Assert.Equal("001", state.Rendered);
    }

    [Fact]
    public void ThreeQsosFlagTheDupeAndStepTheSerial()
    {
        var log = new List<QsoRecord>();
        var state = Adopted(Seeded(), "Serial.ctd", log);
        var dupes = new List<ContestState.Dupe>();
        var sent = new List<string>();
        // Dupe and serial are read before the QSO is logged and OnLogged runs. The third DL1ABC on
        // 20m is a dupe, and the serials run 001, 002, 003.
        foreach (var (call, band) in new[] { ("DL1ABC", "20m"), ("G4XYZ", "20m"), ("DL1ABC", "20m") })
        {
            dupes.Add(state.DupeFor(call, band, "CW").Kind);
            sent.Add(state.Rendered);
            log.Add(Qso(call, band, "10:00"));
            state.OnLogged();
        }
        Assert.Equal([ContestState.Dupe.No, ContestState.Dupe.No, ContestState.Dupe.Yes], dupes);
        Assert.Equal(["001", "002", "003"], sent);
        // The same call on a band not yet worked is reported as Elsewhere, not as a dupe.
        Assert.Equal(ContestState.Dupe.Elsewhere, state.DupeFor("DL1ABC", "40m", "CW").Kind);
    }

    private static ContestScore VhfScore(AppSettings settings, out ContestProfile contest)
    {
        var state = Adopted(settings, "VHF-Serial.ctd", new List<QsoRecord>());
        contest = state.Current!;
        // Three 2m contacts in squares JO62 and JN79, plus DL1ABC again on 70cm in JO62.
        var qsos = new[]
        {
            Qso("DL1ABC", "2m", "10:00", "JO62QM"), Qso("DL2XYZ", "2m", "10:05", "JO62AA"),
            Qso("OK1AB", "2m", "10:10", "JN79FX"), Qso("DL1ABC", "70cm", "10:20", "JO62QM"),
        };
        return ContestScorer.Score(contest, null, qsos);
    }

    [Fact]
    public void ScoresPerBandWithSquaresAsMultipliers()
    {
        var s = VhfScore(Seeded(), out _);
        // Four contacts at one point each give 4. The squares counted per band give 3 multipliers,
        // and 4 × 3 = 12.
        Assert.Equal(4, s.Points);
        Assert.Equal(3, s.Multipliers);          // JO62 and JN79 on 2m, JO62 again on 70cm
        Assert.Equal(12, s.Total);
        Assert.Equal(2, s.Detail.Count(d => d.Qso.Band == "2m" && d.IsMultiplier));
    }

    [Fact]
    public void ABonusStationWorkedOnTwoBandsGivesItsBonusOnce()
    {
        var settings = Seeded();
        string file = Path.Combine(settings.CtdFolder, "bonus-stations.txt");
        File.WriteAllText(file, "DL1ABC\r\n");
        try
        {
            var contest = Adopted(settings, "VHF-Serial.ctd", new List<QsoRecord>()).Current!;
            // BonusPoints2 names the file above; 10 points for DL1ABC.
            contest.Raw["BonusPoints2"] = "10,bonus-stations.txt";
            var s = ContestScorer.Score(contest, null, [Qso("DL1ABC", "2m", "10:00", "JO62QM"), Qso("DL1ABC", "70cm", "10:20", "JO62QM")]);
            // Two contacts at one point plus a single 10-point bonus gives 12, though the station
            // is on two bands.
            Assert.Equal(12, s.Points);          // one point a contact, and the bonus once
        }
        finally { File.Delete(file); }
    }

    [Fact]
    public void ScoreWindowShowsScoreMultipliersAndRules()
    {
        var settings = Seeded();
        var score = VhfScore(settings, out _);
        // The delegate hands the form its title, file and the precomputed score; the total label
        // must read 12.
        using var form = new ScoreForm(settings, () => ("VHF serial", "VHF-Serial.ctd", null, "", [], score));
        var tabs = form.Controls.OfType<TabControl>().Single();
        Assert.Equal(["Score", "Multipliers", "Rules"], tabs.TabPages.Cast<TabPage>().Select(p => p.Text));
        Assert.Contains(tabs.TabPages[0].Controls.OfType<Label>(), l => l.Text == "12");
        var bands = tabs.TabPages[0].Controls.OfType<ListView>().Single();
        Assert.Equal(["2m", "70cm"], bands.Items.Cast<ListViewItem>().Select(i => i.Text));
        Assert.Contains("JN79", tabs.TabPages[1].Controls.OfType<RichTextBox>().Single().Text);
    }

    [Fact]
    public async Task PostsTheScoreXmlToTheScoreboard()
    {
        var settings = Seeded();
        var score = VhfScore(settings, out var contest);
        var xml = CosScore.Build(score, contest, new Dictionary<string, string>(), "G4TST", "ShackAssistant", "1.0", DateTime.UtcNow);

        // Binding port 0 gets a free port from the system. It is released at once so the
        // HttpListener can take it.
        var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using var server = new HttpListener();
        server.Prefixes.Add($"http://127.0.0.1:{port}/post/");
        server.Start();
        // Serves one request only, returning its body and Authorization header for the checks
        // below.
        var received = Task.Run(() =>
        {
            var ctx = server.GetContext();
            var body = new StreamReader(ctx.Request.InputStream).ReadToEnd();
            var auth = ctx.Request.Headers["Authorization"];
            var reply = System.Text.Encoding.UTF8.GetBytes("{\"status\":200,\"status_message\":\"Score accepted\"}");
            ctx.Response.OutputStream.Write(reply, 0, reply.Length);
            ctx.Response.Close();
            return (body, auth);
        });

        var (ok, status, message) = await CosService.PostAsync(xml, "G4TST", "secret", $"http://127.0.0.1:{port}/post/");
        var (body, auth) = await received;
        Assert.True(ok, message);
        Assert.Equal(200, status);
        Assert.Equal(xml, body);
        Assert.Contains("G4TST", body);
        // The credentials must be the call and password joined by a colon, Base64-encoded, after
        // "Basic ".
        Assert.Equal("Basic " + Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes("G4TST:secret")), auth);
    }

    [Fact]
    public void ADraftSavedBackCountsAKeptSecondMultiplierAndKeepsTheThird()
    {
        var file = Path.GetTempFileName();
        // A definition with three multipliers, where the second and third use per-value 2.
        File.WriteAllLines(file, ["[Contest]", "Name=TRY", "NumMults=3", "MultSqlString=WPXPrefix", "IsMultPer=1",
            "MultSqlString2=Country", "IsMult2Per=2", "MultSqlString3=CQZONE", "IsMult3Per=2"]);
        try
        {
            // The draft is built to text, split into lines and parsed again, so the test checks
            // the saved form.
            var saved = CtdFile.Parse(CtdDraft.Load(file).Build().Split('\n')).Raw;
            Assert.Equal("3", saved["NumMults"]);
            Assert.Equal("Country", saved["MultSqlString2"]);
            Assert.Equal("CQZONE", saved["MultSqlString3"]);
        }
        finally { File.Delete(file); }
    }

    [Fact]
    public void ComplianceCountsOnlyBreaksOfTheMinimumOffTime()
    {
        var contest = new ContestProfile { Raw = new() { ["MinimumOffTime"] = "60" } };
        // A 40-minute gap is under the 60-minute minimum, so no break is counted.
        var short_ = ContestCompliance.Check(contest, [Qso("DL1ABC", "20m", "10:00"), Qso("G4XYZ", "20m", "10:40")]);
        Assert.Equal(["Off time: none longer than 60 min."], short_);
        // A gap from 10:00 to 11:15 is 75 minutes, one break reported as 1h15m.
        var long_ = ContestCompliance.Check(contest, [Qso("DL1ABC", "20m", "10:00"), Qso("G4XYZ", "20m", "11:15")]);
        Assert.Equal(["Off time: 1 break(s), 1h15m in total (a break counts from 60 min)."], long_);
    }

    [Fact]
    public void SharedSerialsGiveWayAndTransmitterClashesAreNamed()
    {
        var b = new SerialPeers();                   // the ledger of station B-PC
        // Take returns 8, one above the highest number in use (7).
        Assert.Equal(8, b.Take([5, 7]));
        // After A-PC claims 8 too, B-PC must give way, while a name sorting before A-PC would not.
        b.Heard("A-PC", 8);                          // A took the same number: A sorts first and keeps it
        Assert.True(b.MustGiveWay("B-PC"));
        Assert.False(b.MustGiveWay("0-PC"));
        Assert.Equal(["A-PC"], b.Holders(8));
        // TakeAnother moves on to 9. Hearing C-PC's top of 20 then makes the next number 21.
        Assert.Equal(9, b.TakeAnother([5, 7]));
        b.HeardTop("C-PC", 20);
        Assert.Equal(21, b.Next([5, 7]));
        // Keeping only A-PC drops C-PC's 20, so Next falls back to 10. After ResetTo(7) it gives
        // 8.
        b.OnlyThese(["A-PC"]);
        Assert.Equal(10, b.Next([5, 7]));
        b.ResetTo(7);
        Assert.Equal(8, b.Next([5, 7]));

        // A-PC and C-PC share transmitter 0, so the note names both; with no shared transmitter
        // the note is empty.
        var clash = TransmitterRule.Clash([("A-PC", "0"), ("B-PC", "1"), ("C-PC", "0")]);
        Assert.StartsWith("transmitter 0 is set on A-PC and C-PC", TransmitterRule.ClashNote(clash));
        Assert.Equal("", TransmitterRule.ClashNote(TransmitterRule.Clash([("A-PC", "0"), ("B-PC", "1")])));
        // The rule applies to a MULTI-OP, TWO-transmitter profile but not to a default one.
        Assert.True(TransmitterRule.Applies(new ContestProfile { CatOperator = "MULTI-OP", CatTransmitter = "TWO" }));
        Assert.False(TransmitterRule.Applies(new ContestProfile()));
    }
}
