/*
 * Runs the network features against local servers: a DX cluster node, UDP senders and a web server
 * that records uploads and serves lookups and files. Web sets WebBase.Address so the services'
 * requests go to that server instead of the public sites. SmallDxcc gives a three-entity country
 * table, so country and zone results are fixed. Window tests show real forms and use Pump to run
 * the message loop until a condition holds. Tests that change shared files, folders or static
 * state put them back afterwards for the tests that run later.
 */
using System.Net;
using System.Net.Http;
using System.Reflection;
using ShackAssistant.Forms;
using ShackAssistant.Helpers;
using ShackAssistant.Stubs;

namespace ShackAssistant.Tests;

public class OnlineTests
{
    /// <summary>
    /// Writes a small country file in the cty.dat layout to a fixed temp path, rewritten on every
    /// call, and parses it.
    /// </summary>
    internal static DxccHelper SmallDxcc()
    {
        string cty = Path.Combine(Path.GetTempPath(), "online-cty.dat");
        File.WriteAllText(cty,
            "Fed. Rep. of Germany:     14:  28:  EU:   51.00:   -10.00:    -1.0:  DL:\n    DA,DB,DC,DD,DE,DF,DG,DH,DJ,DK,DL,DM,DO;\n" +
            "Japan:                    25:  45:  AS:   36.40:  -138.38:    -9.0:  JA:\n    JA,JE,JF,JG,JH,JI,JJ,JK,JL,JM,JN,JO,JP,JQ,JR,JS;\n" +
            "United States:            05:  08:  NA:   37.53:    91.67:     5.0:  K:\n    AA,K,N,W;\n");
        return new DxccHelper(CtyParser.Parse(cty), Path.Combine(Path.GetTempPath(), "online-none.json"));
    }

    /// <summary>
    /// Pumps messages until done is true or ms runs out. It returns done's final value, so callers
    /// can assert on it.
    /// </summary>
    internal static bool Pump(Func<bool> done, int ms = 10_000)
    {
        var until = DateTime.UtcNow.AddMilliseconds(ms);
        while (!done() && DateTime.UtcNow < until) { Application.DoEvents(); Thread.Sleep(20); }
        return done();
    }

    /// <summary>
    /// Walks the control tree depth first, each control before its children, so deeply nested
    /// controls can be found by type.
    /// </summary>
    internal static IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(All(x)));

    [Fact]
    public void ClusterSpotsFilterClickSendAndBandMap()
    {
        using var node = new ClusterStandIn(new[]
        {
            "DX de W3LPL:     14025.0  DL1ABC       CW 599 up 1                    1200Z",
            "DX de K1TTT:      7074.0  JA1XYZ       FT8 -12 dB                     1201Z",
        });
        // The window keeps its filters in its own INI file beside the program; start from none.
        File.Delete(Path.Combine(AppContext.BaseDirectory, "ShackAssistant.ini"));
        // A modes file with a slip in it is read as the built-in modes and left as it is.
        string modes = Path.Combine(AppContext.BaseDirectory, "DXCluster_Modes.txt");
        // A truncated JSON list; the assertion after the form opens checks that the form left the
        // file as written.
        File.WriteAllText(modes, "[{\"Name\": \"CW\", ");
        (string call, double mhz, string mode, string kind)? clicked = null;
        var settings = new AppSettings();
        var dxcc = SmallDxcc();
        var form = new DxClusterForm(dxcc, settings, (c, f, m, k) => clicked = (c, f, m, k));
        Assert.Equal("[{\"Name\": \"CW\", ", File.ReadAllText(modes));
        File.Delete(modes);
        form.Show();
        // Before any connection WriteSpot returns an error text; a successful send returns null.
        Assert.Equal("Not connected to a DX cluster.", form.WriteSpot("DL1ABC", 14.025, ""));
        // The Clusters page, where a cluster is added and connected, opens.
        var tabs = All(form).OfType<TabControl>().Single();
        tabs.SelectedIndex = 3;
        Assert.Equal("Clusters", tabs.SelectedTab.Text);
        tabs.SelectedIndex = 0;
        // The login callsign is sent to the node, which records it in Login.
        form.Connect(new ClusterEntry("127.0.0.1", node.Port), "G4TST");
        var grid = All(form).OfType<DataGridView>().First(g => g.Columns.Contains("Comment"));
        // Incoming spots wait in a live buffer, so every poll flushes it before counting the grid
        // rows.
        Assert.True(Pump(() => { form.FlushLiveBuffer(); return grid.Rows.Count == 2; }));
        Assert.Equal("G4TST", node.Login);
        Assert.True(form.IsConnected);
        Assert.Equal("127.0.0.1:" + node.Port, form.ConnectedTo);
        Assert.Equal("Fed. Rep. of Germany", grid.Rows.Cast<DataGridViewRow>().Single(r => (string)r.Cells["Callsign"].Value == "DL1ABC").Cells["Country"].Value);

        // The 20 m band button hides the 40 m spot.
        All(form).OfType<Button>().First(b => b.Text == "20m").PerformClick();
        Assert.Equal("DL1ABC", Assert.Single(grid.Rows.Cast<DataGridViewRow>()).Cells["Callsign"].Value);

        // A clicked spot goes to the entry with its frequency and the rig mode.
        typeof(DataGridView).GetMethod("OnCellClick", BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(grid, new object[] { new DataGridViewCellEventArgs(0, 0) });
        // The callback gets the call, the frequency in MHz, the rig mode and the spot's mode.
        Assert.Equal(("DL1ABC", 14.025, "CW", "CW"), clicked);
        // FT8 on 40 m goes in the data mode; RTTY in RTTY when Mode Master keys FSK, else in its AFSK data mode.
        form.FireSpotClicked(DxClusterForm.ParseSpot("DX de K1TTT:      7074.0  JA1XYZ       FT8 -12 dB                     1201Z", dxcc)!);
        Assert.Equal("PKTUSB", clicked?.mode);
        var rtty = DxClusterForm.ParseSpot("DX de K1TTT:      3585.0  JA1XYZ       RTTY 45 bd                     1201Z", dxcc)!;
        // The afsk setting is read when each spot is clicked, so flipping it changes the next
        // click's mode.
        settings.Set("rtty", "afsk", false);
        form.FireSpotClicked(rtty);
        Assert.Equal("RTTY", clicked?.mode);
        settings.Set("rtty", "afsk", true);
        form.FireSpotClicked(rtty);
        Assert.Equal("PKTLSB", clicked?.mode);

        // The band map shows the spots that pass the filter.
        All(form).OfType<Button>().First(b => b.Text.Contains("Band Map")).PerformClick();
        var map = Application.OpenForms.OfType<BandMapForm>().Single();
        var panel = All(map).OfType<BandMapPanel>().Single();
        // The panel keeps its spots in a private list, read through reflection. The 20 m band
        // filter is still on, so only the 20 m spot is shown.
        var shown = (List<DxSpot>)typeof(BandMapPanel).GetField("_spots", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(panel);
        Assert.Equal("DL1ABC", Assert.Single(shown).Dx);

        // A spot sent reaches the node, which spots it back.
        Assert.Null(form.WriteSpot("JA1XYZ", 14.0251, "TNX QSO"));
        // 14.0251 MHz is sent as 14025.1 kHz in the node's DX command.
        Assert.True(Pump(() => node.Received.Contains("DX 14025.1 JA1XYZ TNX QSO")));
        // The node spots the sent spot back. It is also on 20 m, so it passes the filter and the
        // grid goes back to two rows.
        Assert.True(Pump(() => { form.FlushLiveBuffer(); return grid.Rows.Count == 2; }));
        form.Close();
    }

    /// <summary>
    /// Binds port 0 to get a free port and then releases it, so the port number can be handed to
    /// the listener.
    /// </summary>
    internal static int FreeUdpPort()
    {
        using var u = new System.Net.Sockets.UdpClient(new System.Net.IPEndPoint(System.Net.IPAddress.Loopback, 0));
        return ((System.Net.IPEndPoint)u.Client.LocalEndPoint).Port;
    }

    [Fact]
    public void UdpAdifDatagramIsLoggedWithItsCountry()
    {
        using var owner = new Form();
        owner.CreateControl();
        // Forces the window handle to exist before the form is given to the listener.
        _ = owner.Handle;
        var settings = new AppSettings { StationCallsign = "G4TST" };
        using var udp = new UdpAdifListener(SmallDxcc(), settings, owner);
        var got = new List<Models.QsoRecord>();
        udp.QsoReceived += got.Add;
        int port = FreeUdpPort();
        udp.Start(port);
        using var wsjtx = new WsjtxStandIn();
        // WSJT-X's status is not a QSO; its Logged ADIF is.
        wsjtx.Send(wsjtx.Status("G4TST", "IO91", "DL1ABC", "JO62", 14_074_000, "FT8", false, ""), port);
        wsjtx.Send(wsjtx.LoggedAdif("<adif_ver:5>3.1.0<eoh><call:6>DL1ABC <gridsquare:4>JO62 <mode:3>FT8 <qso_date:8>20261215 " +
                                    "<time_on:6>120000 <band:3>20m <freq:9>14.074512 <rst_sent:3>-10 <rst_rcvd:3>-12 <eor>"), port);
        Assert.True(Pump(() => got.Count > 0));
        var rec = Assert.Single(got);
        Assert.Equal("DL1ABC", rec.Callsign);
        Assert.Equal("JO62", rec.Locator);
        // The country and CQ zone come from the small country table. The station's own call comes
        // from the settings.
        Assert.Equal("Fed. Rep. of Germany", rec.Country);
        Assert.Equal("14", rec.CqZone);
        Assert.Equal("G4TST", rec.MyCallsign);
    }

    [Fact]
    public void WsjtxFollowGivesTheCalledStationAndItsGrid()
    {
        using var listener = new WsjtxListener();
        var follower = new WsjtxFollower();
        WsjtxStatus? last = null;
        // Each status goes to the follower with a time of 1000 ms.
        listener.StatusReceived += s => { last = s; follower.Update(s, 1000); };
        int port = FreeUdpPort();
        listener.Start(port);
        using var wsjtx = new WsjtxStandIn();
        wsjtx.Send(wsjtx.Status("G4TST", "IO91", "DL1ABC", "JO62", 14_074_000, "FT8", true, "DL1ABC G4TST IO91"), port);
        Assert.True(Pump(() => last != null));
        Assert.Equal(14_074_000, last!.Frequency);
        Assert.Null(follower.Due(1500));   // still settling
        // Worked example: updated at 1000, the follower has nothing due at 1500 and gives the
        // called station, its grid and an empty third field at 1900.
        Assert.Equal(("DL1ABC", "JO62", ""), follower.Due(1900));
    }

    internal static WebStandIn Web()
    {
        var web = new WebStandIn(Path.Combine(AppContext.BaseDirectory, "standin-callsigns.txt"), "secret");
        // This address is static, so each test that uses the web server sets it again.
        WebBase.Address = web.Address;
        return web;
    }

    internal static Models.QsoRecord Qso(string call = "DL1ABC") => new()
    {
        Date = "2026-12-15", Time = "12:00", Callsign = call, Band = "20m", Mode = "SSB", Frequency = "14.250", Sent = "59", Received = "57",
    };

    [Fact]
    public async Task QrzLookupFillsNameAndGridAndReportsAnUnknownCall()
    {
        using var web = Web();
        // Clears any cached login so the lookups below log in afresh.
        QrzService.InvalidateSession();
        var (a, okA, _) = await QrzService.LookupStationAsync("dl1abc", "G4TST", "secret");
        // The lookup must also match a call given in lowercase or with a /P suffix.
        var (b, okB, _) = await QrzService.LookupStationAsync("JA1XYZ/P", "G4TST", "secret");
        Assert.True(okA && okB);
        Assert.Equal(("Hans Mueller", "JO62QM"), (a!.Name, a.Locator));
        Assert.Equal(("Taro Yamada", "PM95VQ"), (b!.Name, b.Locator));
        var (none, okNone, _) = await QrzService.LookupStationAsync("ZZ9ZZZ", "G4TST", "secret");
        // An unknown call is still a successful lookup; it just has no name and no locator.
        Assert.True(okNone);
        Assert.Null(none!.Name);
        Assert.Null(none.Locator);
        // Without clearing the session again, the cached login would be reused and the empty key
        // would never be tested.
        QrzService.InvalidateSession();
        var refused = await QrzService.LookupStationAsync("DL1ABC", "G4TST", "");
        Assert.Equal((false, "QRZ login failed"), (refused.Success, refused.Error));
    }

    [Fact]
    public async Task OneQsoUploadsToQrzEqslAndQo100Dx()
    {
        using var web = Web();
        var rec = Qso();
        string adif = AdifHelper.ExportSingle(rec, "G4TST");
        Assert.Equal("QRZ upload OK", await QrzService.UploadQsoAsync(adif, "secret"));
        using var http = new HttpClient();
        Assert.Equal(EqslService.UploadResult.Added, (await EqslService.UploadAsync(http, rec, "G4TST", "secret", "")).Result);
        var sat = Qso("JA1XYZ");
        // A QSO counts for the QO-100 upload only when its propagation is SAT and its satellite is
        // Qo100.Name.
        sat.Propagation = "SAT"; sat.Satellite = Qo100.Name;
        Assert.Equal(200, (await Qo100DxService.UploadQsoAsync(AdifHelper.ExportSingle(sat, "G4TST"), "secret")).status);
        // The web server records each upload's host in order, so the three services must each be
        // called exactly once, in this sequence.
        Assert.Equal(new[] { "logbook.qrz.com", "www.eqsl.cc", "qo100dx.club" }, web.Uploads.Select(u => u.Host));
        Assert.All(web.Uploads.Take(2), u => Assert.Contains("DL1ABC", u.Body));
    }

    [Fact]
    public async Task UpdateCheckFindsANewerVersion()
    {
        using var web = Web();
        web.LatestVersion = "99.1.0";
        var (release, error) = await UpdateCheck.FetchAsync();
        // An empty error text means the fetch worked.
        Assert.Equal("", error);
        Assert.True(UpdateCheck.IsNewer("1.0.807", release.Version));
    }

    [Fact]
    public async Task LotwUploadThroughTqslThenTheCheckMarksTheQsoConfirmed()
    {
        using var web = Web();
        // Gives the tqsl program in the build folder the address to post its upload to.
        Environment.SetEnvironmentVariable("TQSL_STANDIN_UPLOAD", web.Address + "/lotw.arrl.org/upload");
        var log = new List<Models.QsoRecord> { Qso(), Qso("JA1XYZ") };
        var (ok, said) = await LotwService.UploadAdifBulkAsync(AdifHelper.Export(log.Take(1), "G4TST"), "G4TST",
            Path.Combine(AppContext.BaseDirectory, "standin-tqsl"));
        Assert.True(ok, said);
        Assert.Contains("Attempting to upload 1 QSOs", said);

        // Downloads the confirmations received since the given date.
        string adif = await LotwQslService.DownloadQsl("G4TST", "secret", "1900-01-01", null, CancellationToken.None);
        var confirmation = Assert.Single(AdifHelper.Import(adif));
        var hit = LotwQslService.Match(log, confirmation);
        // Only the first QSO was uploaded, so only it matches, and the match is exact.
        Assert.Same(log[0], hit!.Value.Record);
        Assert.True(hit.Value.Exact);
        Assert.True(LotwQslService.MarkConfirmed(log[0], confirmation));
        Assert.Equal("Y", log[0].LotwReceived);
        // Marking a QSO that is already confirmed reports no change.
        Assert.False(LotwQslService.MarkConfirmed(log[0], confirmation));
        // A download with an empty password must throw instead of returning an empty result.
        await Assert.ThrowsAsync<HttpRequestException>(() => LotwQslService.DownloadQsl("G4TST", "", null, null, CancellationToken.None));
    }

    [Fact]
    public async Task UploadsRefusedWithoutTheirKeysOrLogin()
    {
        using var web = Web();
        var rec = Qso();
        string adif = AdifHelper.ExportSingle(rec, "G4TST");
        Assert.Equal("QRZ upload skipped: no API key configured.", await QrzService.UploadQsoAsync(adif, ""));
        Assert.Equal(401, (await Qo100DxService.UploadQsoAsync(adif, "")).status);
        using var http = new HttpClient();
        Assert.Equal(EqslService.UploadResult.LoginRefused, (await EqslService.UploadAsync(http, rec, "G4TST", "wrong", "")).Result);
        // None of the refused calls may have reached the server.
        Assert.Empty(web.Uploads);
    }

    [Fact]
    public void SpotLinesAndTheRigModeAndDialTheyGive()
    {
        var dxcc = SmallDxcc();
        var s = DxClusterForm.ParseSpot("DX de W3LPL-#:   7025.5  dl1abc       CW 23 dB 25 WPM CQ             2358Z", dxcc)!;
        // The frequency comes in kHz and is kept in MHz, for example 7025.5 becomes 7.0255. The DX
        // call is upper-cased, and the spotter call keeps its suffix.
        Assert.Equal((7.0255, "DL1ABC", "W3LPL-#", "CW 23 dB 25 WPM CQ", "2358Z"), (s.Freq, s.Dx, s.Spotter, s.Comment, s.Time));
        Assert.Equal(("EU", "NA"), (s.DxContinent, s.SpotterContinent));
        Assert.True(s.Dt <= DateTime.UtcNow.AddHours(1));
        // Lines that are not DX spots, such as the node's prompt or a WWV report, give null.
        Assert.Null(DxClusterForm.ParseSpot("G4TST de STANDIN >", dxcc));
        Assert.Null(DxClusterForm.ParseSpot("WWV de VE7CC <18>:   SFI=150, A=5, K=1", dxcc));

        // Frequencies below 10 MHz give LSB for SSB, with 5.36 MHz as the exception that gives
        // USB; data spots give PKTUSB.
        Assert.Equal("LSB", SpotMode.ForRig("SSB", 7.1, true, false, false, false, false));
        Assert.Equal("USB", SpotMode.ForRig("SSB", 5.36, true, false, false, false, false));
        Assert.Equal("PKTUSB", SpotMode.ForRig("DATA", 14.074, true, false, false, false, false));
        Assert.Equal("RTTY", SpotMode.ForRig("RTTY", 14.085, true, false, false, false, false));
        // A CW spot heard at a 700 Hz cursor: the dial sits below it on USB, above it on LSB.
        Assert.Equal(14_024_300, SpotMode.DialHz("CW", "USB", 14_025_000, 700, 2125, 170, false));
        Assert.Equal(7_025_700, SpotMode.DialHz("CW", "LSB", 7_025_000, 700, 2125, 170, false));
        // An RTTY spot on its mark is 85 Hz above the centre that goes on the 2125 Hz cursor.
        Assert.Equal(14_082_790, SpotMode.DialHz("RTTY", "USB", 14_085_000, 700, 2125, 170, true));
        Assert.Equal(14_085_000, SpotMode.DialHz("RTTY", "RTTY", 14_085_000, 700, 2125, 170, true));
        // SignalHz works the other way: 14,082,790 + 2125 gives back the 14,084,915 centre.
        Assert.Equal(14_085_000 - 85, SpotMode.SignalHz("RTTY", "USB", 14_082_790, 700, 2125));
    }

    [Fact]
    public async Task OneQsoUploadsToClubLogAndHrdLog()
    {
        using var web = Web();
        string adif = AdifHelper.ExportSingle(Qso(), "G4TST");
        Assert.Equal(200, (await ClubLogService.UploadQsoAsync(adif, "me@example.org", "secret", "G4TST")).code);
        var (result, _) = await HrdLogService.UploadQsoAsync(adif, "G4TST", "secret");
        Assert.Equal(HrdLogService.Result.Added, result);
        // Each service must be called once, in this order.
        Assert.Equal(new[] { "clublog.org", "robot.hrdlog.net" }, web.Uploads.Select(u => u.Host));
    }

    [Fact]
    public void DecodeAlertFlagsANewDxccAndNotAWorkedOne()
    {
        var log = new List<Models.QsoRecord> { Qso("DL1ABC") };
        string data = Path.Combine(AppContext.BaseDirectory, "data");
        // Uses the full country data from the build's data folder, not the small table.
        var dxcc = new DxccHelper(CtyParser.Parse(Path.Combine(data, "cty.dat")), Path.Combine(data, "prefix_to_dxcc.json"));
        using var form = new DecodeAlertForm(new AppSettings(), dxcc, () => log,
            () => new HashSet<string> { "G4TST" }, () => "IO91", (_, _) => { }, (_, _) => false, _ => false, _ => true);
        // The status sets the alert form's own call and grid before any decode arrives.
        form.OnStatus(new WsjtxStatus("G4TST", "", "", false, "", 14_074_000, "FT8", "WSJT-X", "IO91"));
        var from = new IPEndPoint(IPAddress.Loopback, 2237);
        var ja = form.OnDecode(new WsjtxDecode("WSJT-X", true, 0, -10, 0.1, 1200, "~", "CQ JA1XYZ PM95", false, false), from)!;
        // A CQ from a country not yet in the log is flagged as a new DXCC. The second call is in
        // the same country as a QSO already logged, so it is not flagged.
        Assert.Contains(ja.Matched, r => r.Id == "NEWDXCC");
        var dl = form.OnDecode(new WsjtxDecode("WSJT-X", true, 0, -10, 0.1, 1300, "~", "CQ DL2XYZ JO62", false, false), from)!;
        Assert.DoesNotContain(dl.Matched, r => r.Id == "NEWDXCC");
    }

    [Fact]
    public void DecodeAlertKeepsTheConfirmationSourcesSaved()
    {
        // Saves the real settings file's text, if there is one, so the finally block can put it
        // back or remove the test's file.
        string? before = File.Exists(DecodeAlertSettings.FilePath) ? File.ReadAllText(DecodeAlertSettings.FilePath) : null;
        try
        {
            Directory.CreateDirectory(AppSettings.SettingsFolder);
            var set = DecodeAlertSettings.Load();
            set.Sources = ["LOTW"];
            set.Save();
            // A fresh Load must read back the sources that were saved.
            Assert.Equal(["LOTW"], DecodeAlertSettings.Load().Sources);
        }
        finally
        {
            if (before != null) File.WriteAllText(DecodeAlertSettings.FilePath, before);
            else File.Delete(DecodeAlertSettings.FilePath);
        }
    }

    [Fact]
    public async Task ReferenceListDownloads()
    {
        using var web = Web();
        RefLists.Folder = Path.Combine(Path.GetTempPath(), "online-refs-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(RefLists.Folder);
        var csv = "\"reference\",\"name\",\"active\",\"entityId\",\"locationDesc\",\"latitude\",\"longitude\",\"grid\"\n"
            + string.Concat(Enumerable.Range(1, 120).Select(i => $"\"DE-{i:0000}\",\"Park {i}\",\"1\",\"230\",\"DE-BY\",\"48.1\",\"11.5\",\"JN58\"\n"));
        web.Files["pota.app/all_parks_ext.csv"] = System.Text.Encoding.UTF8.GetBytes(csv);
        await RefLists.UpdateAsync(RefProgram.Pota);
        Assert.Equal(120, RefLists.Get(RefProgram.Pota)!.Count);
        // Leaves no POTA list behind for the tests that run later.
        Directory.Delete(RefLists.Folder, true);
        ((Dictionary<RefProgram, DateTime>)typeof(RefLists).GetField("LastLook", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!).Clear();
    }
}
