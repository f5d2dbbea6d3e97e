using System.Windows.Forms;
using ShackAssistant.Forms;
using ShackAssistant.Helpers;
using ShackAssistant.Models;

namespace ShackAssistant.Tests;

/// <summary>The logbook window and the screens it opens, driven through their own controls.</summary>
public class LogbookTests
{
    private static IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(All(x)));

    private static QsoRecord Qso(string call, string date, string band, string mode, string locator = "") =>
        new() { Callsign = call, Date = date, Time = "12:00", Band = band, Mode = mode, Locator = locator };

    [Fact]
    public void MapPlacesQsosByLocatorElseAtTheirCountry()
    {
        var qsos = new List<QsoRecord>
        {
            Qso("G4AAA", "2024-01-01", "20m", "CW", "JO01ab"),
            Qso("G4BBB", "2024-01-02", "40m", "SSB", "jo01"),
            Qso("DL1CCC", "2024-01-03", "20m", "FT8"),
        };
        using var form = new LogbookMapForm(() => qsos, call => call.StartsWith("DL") ? (51.0, 10.0, "Germany") : null,
            () => "JO01", _ => { }, new AppSettings());
        form.Show();
        Application.DoEvents();

        var map = All(form).OfType<WorldMapPanel>().Single();
        var square = map.Points.Single(p => !p.Approximate);
        Assert.Equal("JO01", square.Label);
        Assert.Equal((51.5, 1.0), (square.Lat, square.Lon));
        Assert.Equal(2, square.Qsos.Count);
        Assert.Equal("Germany", map.Points.Single(p => p.Approximate).Label);
        Assert.Equal((51.5, 1.0), map.Home);
        Assert.NotEmpty(WorldMapData.Shared.Land);
    }
}
