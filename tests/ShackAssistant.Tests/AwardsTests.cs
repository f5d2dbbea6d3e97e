/*
 * Builds a four-contact logbook in which DL1ABC and K6XYZ are LoTW-confirmed, opens the awards
 * window over it with a DXCC lookup made from the bundled data files, and checks the worked and
 * confirmed counts the window lists. The form must be shown and its messages pumped before its
 * list is read.
 */
using System.Reflection;
using System.Windows.Forms;
using ShackAssistant.Forms;
using ShackAssistant.Helpers;
using ShackAssistant.Models;

namespace ShackAssistant.Tests;

public class AwardsTests
{
    [Fact]
    public void AwardsWindowCountsDxccAndWasWithTheLotwConfirmation()
    {
        string data = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data");
        var dxcc = new DxccHelper(CtyParser.Parse(Path.Combine(data, "cty.dat")), Path.Combine(data, "prefix_to_dxcc.json"));
        var book = LogBook.New();
        QsoRecord Qso(string call, string state = "", bool lotw = false) => new()
        {
            Callsign = call, Date = "2026-12-01", Time = "12:00", Band = "20m", Mode = "SSB", Frequency = "14.200",
            State = state, LotwReceived = lotw ? "Y" : "", LotwReceivedDate = lotw ? "2026-12-05" : "",
        };
        book.AddRecord(Qso("DL1ABC", lotw: true));
        book.AddRecord(Qso("JA1XYZ"));
        book.AddRecord(Qso("W1AW", "CT"));
        book.AddRecord(Qso("K6XYZ", "CA", lotw: true));

        using var form = new AwardsForm(book, "test", new AppSettings(), dxcc);
        form.Show();
        Application.DoEvents();
        // The award list is a private field, so it is read through reflection, and a renamed field
        // makes the test throw here.
        var list = (ListBox)typeof(AwardsForm).GetField("_lstAwards", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(form)!;
        // Splitting on spaces and dropping empty entries collapses padding, so a line such as
        // "DXCC   3 / 2" compares as "DXCC 3 / 2".
        string Line(string award) => string.Join(" ", list.Items.Cast<object>().Select(o => o.ToString()!)
            .First(l => l.StartsWith(award + " ")).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));

        // Four calls give three entities, and two of them are confirmed by the LoTW contacts.
        Assert.Equal("DXCC 3 / 2", Line("DXCC"));
        // Only the two contacts that carry a state count, and only K6XYZ in CA is confirmed.
        Assert.Equal("WAS 2 / 1", Line("WAS"));
    }
}
