/*
 * These tests check the logbook's map, Cabrillo and activation exports, and statistics. Each
 * builds QsoRecords in memory with the Qso helper and passes them straight to the form or writer
 * under test. Forms are shown and then searched through their control tree with All instead of
 * private fields. The activation export writes a real file into the export folder and deletes it
 * again.
 */
using System.Windows.Forms;
using ShackAssistant.Forms;
using ShackAssistant.Helpers;
using ShackAssistant.Models;

namespace ShackAssistant.Tests;

/// <summary>The logbook window and the screens it opens, driven through their own controls.</summary>
public class LogbookTests
{
    /// <summary>
    /// All lists every descendant control depth-first, each parent before its children, so tests
    /// find controls without knowing the layout.
    /// </summary>
    private static IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(All(x)));

    /// <summary>
    /// The fixed 12:00 time is why the Cabrillo lines below show 1200.
    /// </summary>
    private static QsoRecord Qso(string call, string date, string band, string mode, string locator = "") =>
        new() { Callsign = call, Date = date, Time = "12:00", Band = band, Mode = mode, Locator = locator };

    [Fact]
    public void MapPlacesQsosByLocatorElseAtTheirCountry()
    {
        // Two QSOs share square JO01, one as six upper-case characters and one as four lower-case
        // ones. The DL call has no locator at all.
        var qsos = new List<QsoRecord>
        {
            Qso("G4AAA", "2024-01-01", "20m", "CW", "JO01ab"),
            Qso("G4BBB", "2024-01-02", "40m", "SSB", "jo01"),
            Qso("DL1CCC", "2024-01-03", "20m", "FT8"),
        };
        // The country lookup knows only DL calls and gives them Germany's coordinates. The home
        // locator is JO01.
        using var form = new LogbookMapForm(() => qsos, call => call.StartsWith("DL") ? (51.0, 10.0, "Germany") : null,
            () => "JO01", _ => { }, new AppSettings());
        form.Show();
        // DoEvents lets the shown form finish loading before the map's points are read.
        Application.DoEvents();

        var map = All(form).OfType<WorldMapPanel>().Single();
        // Both locators fold into one exact point for square JO01. The square spans latitude 51 to
        // 52 and longitude 0 to 2, so its centre is (51.5, 1.0).
        var square = map.Points.Single(p => !p.Approximate);
        Assert.Equal("JO01", square.Label);
        Assert.Equal((51.5, 1.0), (square.Lat, square.Lon));
        Assert.Equal(2, square.Qsos.Count);
        // With no locator, the DL QSO falls back to its country's position and is flagged as
        // approximate.
        Assert.Equal("Germany", map.Points.Single(p => p.Approximate).Label);
        // The home point comes from the home locator JO01, so it is that square's centre too.
        Assert.Equal((51.5, 1.0), map.Home);
        // The shared map data must have loaded land outlines.
        Assert.NotEmpty(WorldMapData.Shared.Land);
    }

    [Fact]
    public void CabrilloExportWritesTheContestLog()
    {
        var log = new LogBook { Contest = new ContestProfile { Name = "Test Contest", ContestId = "TEST-CW" } };
        log.Station["Callsign"] = "PA3TST";
        var a = Qso("DL1ABC", "2024-03-02", "20m", "CW");
        a.Frequency = "14.025"; a.Sent = "599"; a.SentExchange = "001"; a.Received = "599"; a.ReceivedExchange = "123";
        var b = Qso("G4XYZ", "2024-03-02", "40m", "FT8");
        // An empty time makes this QSO unwritable, so the result counts it as skipped.
        b.Time = "";
        log.Records.AddRange([a, b]);

        // The claimed score is given as the text "42" and appears in the header as it was passed.
        var result = CabrilloWriter.Write(log.Records, CabrilloWriter.HeaderFor(log, log.Contest, "42"));

        Assert.Contains("CONTEST: TEST-CW\r\n", result.Text);
        Assert.Contains("CLAIMED-SCORE: 42\r\n", result.Text);
        // The 14.025 MHz frequency is written in kHz as 14025, and the columns are padded to fixed
        // widths.
        Assert.Contains("QSO: 14025 CW 2024-03-02 1200 PA3TST        599 001    DL1ABC        599 123\r\n", result.Text);
        // One QSO is written and the one with no time is skipped.
        Assert.Equal((1, 1), (result.Qsos, result.SkippedNoDateTime));
        Assert.EndsWith("END-OF-LOG:\r\n", result.Text);
    }

    [Fact]
    public void PotaActivationIsExportedToItsOwnFile()
    {
        var qsos = Enumerable.Range(0, 10).Select(i => Qso("DL" + i + "ABC", "2024-05-01", "20m", "SSB")).ToList();
        // Ten QSOs share one park reference and an operating call with a slash.
        qsos.ForEach(q => { q.MyPotaRef = "DE-0001"; q.MyCallsign = "PA3TST/P"; });
        // The eleventh QSO has no park reference and must stay out of the file.
        qsos.Add(Qso("G4XYZ", "2024-05-01", "20m", "SSB"));
        using var form = new ExportActivationForm(qsos, new AppSettings());
        form.Show();

        string status = form.Export();
        // The file name is built from the call with "/" turned into "-", then the park and the
        // date. PA3TST/P, DE-0001 and 2024-05-01 give PA3TST-P@DE-0001-20240501.adi.
        var file = Path.Combine(ExportFolders.For(ExportTopic.Activations), "PA3TST-P@DE-0001-20240501.adi");
        Assert.Contains("1 file(s) written", status);
        var written = AdifHelper.Import(File.ReadAllText(file));
        // The file is deleted before the assertions, so it is removed even when one of them fails.
        File.Delete(file);
        Assert.Equal(10, written.Count);
        Assert.All(written, q => Assert.Equal("DE-0001", q.MyPotaRef));
    }

    [Fact]
    public void StatisticsCountByBandAndMarkTheConfirmedBands()
    {
        var log = new LogBook();
        log.Records.AddRange([Qso("DL1ABC", "2024-01-01", "20m", "CW"), Qso("DL2ABC", "2024-01-02", "20m", "SSB"), Qso("DL3ABC", "2024-01-02", "40m", "FT8")]);
        // All three QSOs are given the same DXCC entity, so the grid has a single row.
        log.Records.ForEach(q => q.Dxcc = "230");
        // Only the first QSO, on 20m, has a received QSL.
        log.Records[0].QslReceived = "Y";
        using var form = new StatisticsForm(log, "Test", new AppSettings(), null);
        form.Show();

        var lists = All(form).OfType<ListBox>().ToList();
        // The band list puts 40m before 20m and pads the counts, and any list box in the form may
        // match.
        Assert.Contains(lists, l => l.Items.Cast<string>().SequenceEqual(["40m:         1", "20m:         2"]));
        var grid = All(form).OfType<DataGridView>().Single();
        // 20m holds a confirmed QSO and shows CFM, while 40m was only worked and shows WKD.
        Assert.Equal(("3", "CFM", "WKD"), (grid["Total", 0].Value?.ToString(), grid["Band_20m", 0].Value, grid["Band_40m", 0].Value));
    }

    [Fact]
    public void CabrilloCountsWhatItCannotWriteAsLogged()
    {
        var vhf = Qso("OK1XYZ", "2024-03-02", "2m", "FM");
        var sstv = Qso("OK2XYZ", "2024-03-02", "20m", "SSTV");
        sstv.ReceivedExchange = "012";
        var header = new CabrilloHeader { Callsign = "PA3TST", CategoryTransmitter = "TWO" };

        // The location column gives every line the sent location NH and adds the LOCATION header.
        var result = CabrilloWriter.Write([vhf, sstv], header, new LocationColumn("LOCATION", [], [], "NH"));

        // The 2m band is written as 144 in the frequency column, and the empty received exchange
        // is written as 0.
        Assert.Contains("QSO:   144 FM 2024-03-02 1200 PA3TST        59 NH      OK1XYZ        59 0\r\n", result.Text);
        Assert.Contains("LOCATION: NH\r\n", result.Text);
        // Both QSOs count as written. The counts also record one mode Cabrillo has no code for,
        // one empty exchange, no missing frequency, and two QSOs with no transmitter under a TWO
        // category header.
        Assert.Equal((2, 1, 1, 0, 2), (result.Qsos, result.UnknownMode, result.EmptyExchange, result.NoFrequency, result.NoTransmitter));
    }
}
