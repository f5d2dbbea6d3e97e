/*
 * Exercises rig-side helpers and windows directly: the transverter's mapping from dial to rig
 * frequency, the memory book's parsing, saving, reloading and group handling, the memory edit
 * dialog's checks, the camera window's capture, and the release check pointed at a local web
 * server. Each test builds its own objects and removes the files it makes. The camera and
 * memory-form tests drive real WinForms controls. The updater test sets WebBase.Address to the
 * server's address and sets it back to empty at the end.
 */
using ShackAssistant.Forms;
using System.Text;
using ShackAssistant.Helpers;
using ShackAssistant.Stubs;

namespace ShackAssistant.Tests;

public class RigTests
{
    [Fact]
    public void TransverterPutsTwoMetreDialOnTheRigsIf()
    {
        // A 2 m transverter on a 10 m rig: 28-30 MHz comes out on 144-146 MHz.
        var trv = new Transverter(true, 116_000_000, 28_000_000, 30_000_000);
        // With a 116,000,000 Hz offset, the dial 144,300,000 maps to 144,300,000 − 116,000,000 =
        // 28,300,000, which lies inside the 28,000,000–30,000,000 window. Displayed adds the
        // offset back.
        var send = trv.ToRig(144_300_000, hz => hz >= 144_000_000 && hz <= 146_000_000);
        Assert.True(send.Send && send.Translated);
        Assert.Equal(28_300_000, send.RigHz);
        Assert.Equal(144_300_000, trv.Displayed(28_300_000));

        // The band check refuses, and so does the dial outside the transverter's window.
        Assert.False(trv.ToRig(144_300_000, _ => false).Send);
        // 14,074,000 minus the offset falls far below the window, so nothing is sent even with no
        // band check (null). Transverter.Off passes the dial through unchanged.
        Assert.False(trv.ToRig(14_074_000, null).Send);
        Assert.Equal(14_074_000, Transverter.Off.ToRig(14_074_000, null).RigHz);
        // The offset survives a format-then-parse round trip, including a negative value with a
        // part below one megahertz.
        Assert.True(Transverter.TryParseOffsetMhz(Transverter.FormatOffsetMhz(-1_152_500_000), out long off));
        Assert.Equal(-1_152_500_000, off);
    }

    [Fact]
    public void MemoryBookKeepsTwoMemoriesAndRefusesANonFrequency()
    {
        // A unique temp name keeps runs from sharing a file, and the finally block removes it.
        string file = Path.Combine(Path.GetTempPath(), $"rig-mem-{Guid.NewGuid():N}.json");
        try
        {
            // Loading a path that does not exist yet gives an empty book bound to that path,
            // because Save later writes there and the reload finds both entries.
            var book = MemoryBook.Load(file);
            // As the later assertions show, "14,230" parses to 14,230,000 Hz and "7074" to
            // 7,074,000 Hz. Trailing letters and a negative value are refused.
            Assert.True(MemoryBook.TryParseFrequency("14,230", out long ssb));
            Assert.True(MemoryBook.TryParseFrequency("7074", out long ft8));
            Assert.False(MemoryBook.TryParseFrequency("14.2x", out _));
            Assert.False(MemoryBook.TryParseFrequency("-7", out _));
            book.AddGroup("Nets");
            book.Entries.Add(new MemoryEntry { Name = "Net", Hz = ssb, Mode = "USB", Group = "Nets" });
            book.Entries.Add(new MemoryEntry { Name = "FT8", Hz = ft8, Mode = "PKTUSB" });
            book.Save();

            var back = MemoryBook.Load(file);
            Assert.Null(back.Problem);
            Assert.Equal(2, back.Entries.Count);
            Assert.Equal(14_230_000, back.Entries[0].Hz);
            Assert.Equal(7_074_000, back.Entries[1].Hz);
            // Only the first entry is in Nets, so the count is 1. Renaming moves that entry to
            // Evening. DeleteGroup with false keeps both entries but leaves them ungrouped, so
            // Count("") is 2.
            Assert.Equal(1, back.Count("Nets"));
            Assert.True(back.RenameGroup("Nets", "Evening"));
            Assert.Equal("Evening", back.Entries[0].Group);
            back.DeleteGroup("Evening", false);
            Assert.Equal(2, back.Count(""));

            // A corrupt file makes Load return an empty book and set Problem to the path of a file
            // that exists, which the test then deletes.
            File.WriteAllText(file, "{ not json");
            var bad = MemoryBook.Load(file);
            Assert.Empty(bad.Entries);
            Assert.True(File.Exists(bad.Problem));
            File.Delete(bad.Problem!);
        }
        finally { File.Delete(file); }
    }

    [Fact]
    public void MemoryEditFormRefusesWhatTheBookCannotParse()
    {
        using var form = new MemoryEditForm(new MemoryEntry { Name = "Net", Hz = 3_760_000 }, new[] { "Nets" }, "Edit memory");
        // The text boxes are collected from the form's first child control, and the second of them
        // is used as the frequency box.
        Control grid = ((Form)form).Controls[0];
        var boxes = new List<TextBox>();
        foreach (Control c in grid.Controls) if (c is TextBox t) boxes.Add(t);
        var freq = boxes[1];
        freq.Text = "three point seven";
        // Take refuses text it cannot parse and leaves Result at the old 3,760,000 Hz. "3.7" is
        // read as megahertz and gives 3,700,000 Hz.
        Assert.False(form.Take());
        Assert.Equal(3_760_000, form.Result.Hz);
        freq.Text = "3.7";
        Assert.True(form.Take());
        Assert.Equal(3_700_000, form.Result.Hz);
    }

    [Fact]
    public void CameraWindowShowsAFrameAndTakesThePicture()
    {
        using var form = new CameraForm(new AppSettings());
        form.Show();
        var take = (Button)form.AcceptButton;
        var until = DateTime.UtcNow.AddSeconds(20);
        // The loop pumps messages every 20 ms, for at most 20 seconds, until the AcceptButton
        // becomes enabled. Without Application.DoEvents the form's events could not run on this
        // thread.
        while (!take.Enabled && DateTime.UtcNow < until) { Application.DoEvents(); Thread.Sleep(20); }
        Assert.True(take.Enabled);
        take.PerformClick();
        Assert.NotNull(form.Picture);
        Assert.Equal(1280, form.Picture!.Width);
    }

    [Fact]
    public async Task HamlibUpdaterFetchesTheReleaseWhereWebBasePoints()
    {
        using var web = new WebStandIn(Path.Combine(AppContext.BaseDirectory, "standin-callsigns.txt"), "secret");
        // Assigning WebBase.Address sends the updater's requests to the local server. Its Files
        // map is keyed by host and path with no scheme, as the two keys show.
        WebBase.Address = web.Address;
        const string zip = "https://github.com/Hamlib/Hamlib/releases/download/4.6.2/hamlib-w64-4.6.2.zip";
        web.Files["api.github.com/repos/Hamlib/Hamlib/releases/latest"] = Encoding.UTF8.GetBytes(
            "{\"tag_name\":\"Hamlib-4.6.2\",\"assets\":[{\"name\":\"hamlib-w32-4.6.2.zip\"}," +
            "{\"name\":\"hamlib-w64-4.6.2.zip\",\"browser_download_url\":\"" + zip + "\",\"size\":4}]}");
        web.Files["github.com/Hamlib/Hamlib/releases/download/4.6.2/hamlib-w64-4.6.2.zip"] = [1, 2, 3, 4];

        var release = await HamlibUpdater.CheckLatestAsync();
        // Of the two assets only the second carries a download link, and that link is what Url
        // returns. Version is the tag with its leading text dropped.
        Assert.Equal("4.6.2", release!.Version);
        Assert.Equal(zip, release.Url);
        string file = await HamlibUpdater.DownloadAsync(release);
        Assert.Equal(new byte[] { 1, 2, 3, 4 }, File.ReadAllBytes(file));
        File.Delete(file);
        WebBase.Address = "";
    }
}
