/*
 * Checks QSL printing by rendering labels, label sheets and cards to bitmaps and inspecting their
 * pixels. Ink counts dark pixels inside a rectangle given in millimetres, and Same compares two
 * bitmaps. Together they show whether something was drawn where a template places it and whether
 * two renders differ. The queue test also drives the queue form's grid through its bureau-sort
 * checkbox.
 */
using ShackAssistant.Forms;
using ShackAssistant.Helpers;
using ShackAssistant.Models;

namespace ShackAssistant.Tests;

public class QslTests
{
    /// <summary>
    /// Both contacts are queued; only the second already has a QSL received, which decides the card
    /// marks below.
    /// </summary>
    private static List<QsoRecord> TwoQueued() =>
    [
        new() { Callsign = "JA1XYZ", Date = "2026-12-01", Time = "08:05", Band = "40m", Mode = "CW", Sent = "599", QslQueued = true },
        new() { Callsign = "DL1ABC", Date = "2026-12-02", Time = "12:34", Band = "20m", Mode = "SSB", Sent = "59", QslQueued = true, QslReceived = "Y" },
    ];

    /// <summary>Dark pixels inside a rectangle given in mm of a bitmap drawn at <paramref name="dpi"/>.</summary>
    private static int Ink(Bitmap b, RectangleF mm, int dpi)
    {
        // Millimetres become pixels as mm / 25.4 × dpi, truncated, so at 100 dpi a 10 mm edge
        // lands on pixel 39. A pixel below half brightness counts as ink.
        int n = 0;
        for (int x = (int)(mm.Left / 25.4 * dpi); x < (int)(mm.Right / 25.4 * dpi); x++)
            for (int y = (int)(mm.Top / 25.4 * dpi); y < (int)(mm.Bottom / 25.4 * dpi); y++)
                if (b.GetPixel(x, y).GetBrightness() < 0.5f) n++;
        return n;
    }

    private static bool Same(Bitmap a, Bitmap b)
    {
        if (a.Size != b.Size) return false;
        // Every second pixel is compared in each direction, a quarter of the image.
        for (int x = 0; x < a.Width; x += 2)
            for (int y = 0; y < a.Height; y += 2)
                if (a.GetPixel(x, y) != b.GetPixel(x, y)) return false;
        return true;
    }

    [Fact]
    public void QueueSortsForTheBureauAndPreviewsOneLabelACall()
    {
        var settings = new AppSettings();
        // Bureau sort starts off, so the grid shows the book's own order until the checkbox is
        // ticked.
        settings.Set("qsl_queue", "bureau_sort", false);
        var book = new LogBook();
        book.Records.AddRange(TwoQueued());
        using var queue = new QslQueueForm(book, settings, () => { }, OnlineTests.SmallDxcc());
        var grid = queue.Controls.OfType<DataGridView>().Single();
        string Calls() => string.Join(" ", grid.Rows.Cast<DataGridViewRow>().Select(r => r.Cells["Callsign"].Value));
        Assert.Equal("JA1XYZ DL1ABC", Calls());
        // Ticking the checkbox must re-sort the open grid at once, here moving the second contact
        // to the top.
        queue.Controls.OfType<Panel>().SelectMany(p => p.Controls.OfType<CheckBox>()).Single(c => c.Text == "Sort for QSL bureau").Checked = true;
        Assert.Equal("DL1ABC JA1XYZ", Calls());

        var bureau = book.Records.OrderBy(r => r.Callsign).ToList();
        using var labels = new PrintQslForm(bureau, settings);
        Assert.Equal(2, labels.PageCount);
        var template = QslLabelTemplate.Default11354();
        using var first = labels.RenderPage(0);
        using var dl = QslLabelPrinter.RenderPreview(template, new QslLabelUnit { Callsign = "DL1ABC", Qsos = [bureau[0]] }, settings, labels.PrinterName, 300, true);
        using var ja = QslLabelPrinter.RenderPreview(template, new QslLabelUnit { Callsign = "JA1XYZ", Qsos = [bureau[1]] }, settings, labels.PrinterName, 300, true);
        // The form's first page must match a 300 dpi preview of the first call's label and differ
        // from the other call's.
        Assert.True(Same(first, dl));
        Assert.False(Same(first, ja));
        Assert.True(labels.MarkQslSent);
    }

    [Fact]
    public void SheetGeometryAndPreviewPutTheLabelsInTheirCells()
    {
        var sheet = new QslSheetTemplate();
        // The default sheet has a 70 mm pitch across and three by eight cells, 24 in all, with 0.5
        // mm to spare down the page.
        Assert.Equal(70f, QslSheetGeometry.PitchX(sheet));
        Assert.True(QslSheetGeometry.FitsOnPage(sheet));
        Assert.Equal(24, QslSheetGeometry.CellCount(sheet));
        Assert.Equal((3, 8), QslSheetGeometry.MaxFit(sheet));
        Assert.Equal(0.5f, QslSheetGeometry.RemainderYmm(sheet), 3);
        sheet.Columns = 4;
        Assert.False(QslSheetGeometry.FitsOnPage(sheet));
        // A fourth column overruns the width by one full 70 mm pitch, so the sheet no longer fits.
        Assert.Equal(-70f, QslSheetGeometry.RemainderXmm(sheet), 3);
        sheet.Columns = 3;

        var settings = new AppSettings();
        var label = QslLabelTemplate.Default11354();
        var units = QslLabelPrinter.BuildLabelUnits(TwoQueued(), label);
        // Each cell is shrunk by 1 mm on every side, so ink from a neighbour or from its edge is
        // not counted.
        RectangleF Inside(int cell) { var r = QslSheetGeometry.Cell(sheet, cell); r.Inflate(-1, -1); return r; }
        using (var page = QslSheetPrinter.RenderPreview(sheet, label, units, settings, 0, 100))
        {
            Assert.True(Ink(page, Inside(0), 100) > 0);
            Assert.True(Ink(page, Inside(1), 100) > 0);
            // Two units fill cells 0 and 1 and leave cell 2 blank.
            Assert.Equal(0, Ink(page, Inside(2), 100));
        }
        // Starting at cell 23, the last one, puts the first label there and leaves cell 0 empty;
        // the second label spills onto a second page.
        using (var page = QslSheetPrinter.RenderPreview(sheet, label, units, settings, 0, 100, startCell: 23))
            Assert.True(Ink(page, Inside(23), 100) > 0 && Ink(page, Inside(0), 100) == 0);
        Assert.Equal(2, QslSheetPrinter.PageCount(sheet, units.Count, 23));
        // With no label template and no units, the preview prints the test sheet.
        using var test = QslSheetPrinter.RenderPreview(sheet, null, [], settings, 0, 100);
        Assert.True(Ink(test, Inside(23), 100) > 0);      // the test sheet numbers every cell
    }

    [Fact]
    public void CardPreviewFillsTheFieldsAndInksTheMarkThatApplies()
    {
        var settings = new AppSettings();
        var qsos = TwoQueued();
        using var form = new PrintQslCardForm(qsos, settings);
        Assert.Equal(2, form.PageCount);

        var card = QslCardTemplate.Default();
        var box = new RectangleF(10, 80, 8, 8);
        // A filled rectangle is drawn only while no QSL has been received, so the first contact
        // gets ink in the box and the already received second one gets none.
        card.MaskMarks.Add(new MaskMarkItem { Kind = MaskMarkKind.Rect, Filled = true, When = MaskMarkWhen.QslNotReceived, Xmm = box.X, Ymm = box.Y, Wmm = box.Width, Hmm = box.Height });
        var please = card.MaskMarks.Single(m => m.Name == "Please QSL");   // the built-in caption: none received yet
        // The built-in caption is switched on and moved to 60, 80 mm, where the same received rule
        // is checked.
        please.Enabled = true; please.Xmm = 60; please.Ymm = 80;
        using var ja = QslCardPrinter.RenderPreview(card, [qsos[0]], settings, 100);
        using var dl = QslCardPrinter.RenderPreview(card, [qsos[1]], settings, 100);
        Assert.True(Ink(ja, new RectangleF(20, 35, 40, 10), 100) > 0);    // {CALL} at 25, 40 mm
        Assert.True(Ink(ja, box, 100) > 0);
        Assert.Equal(0, Ink(dl, box, 100));
        Assert.True(Ink(ja, new RectangleF(60, 80, 20, 5), 100) > 0);
        Assert.Equal(0, Ink(dl, new RectangleF(60, 80, 20, 5), 100));
        Assert.False(Same(ja, dl));
    }
}
