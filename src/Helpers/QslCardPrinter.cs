using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using ShackAssistant.Helpers.Awards;
using ShackAssistant.Models;

namespace ShackAssistant.Helpers;

/// <summary>
/// Prints onto pre-printed QSL cards: each field of the card template at its place in mm, filled
/// from the QSO (several QSOs a card go one row below the other), and the mask marks.
/// </summary>
public static class QslCardPrinter
{
    /// <summary>The QSOs grouped onto cards: one call a card, at most QsosPerCard each.</summary>
    public static List<List<QsoRecord>> Cards(IEnumerable<QsoRecord> records, QslCardTemplate t)
    {
        int per = Math.Max(1, t.QsosPerCard);
        return records.GroupBy(r => (r.Callsign ?? "").Trim().ToUpperInvariant())
            .SelectMany(g => g.Select((r, i) => (r, i)).GroupBy(x => x.i / per).Select(c => c.Select(x => x.r).ToList()))
            .ToList();
    }

    /// <summary>Draws one card in mm, unrotated, from its top-left corner.</summary>
    public static void RenderCard(Graphics g, QslCardTemplate t, List<QsoRecord> qsos, AppSettings s)
    {
        g.PageUnit = GraphicsUnit.Millimeter;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        var first = qsos.Count > 0 ? qsos[0] : new QsoRecord();
        for (int row = 0; row < Math.Max(1, qsos.Count); row++)
        {
            var q = qsos.Count > 0 ? qsos[row] : first;
            foreach (var f in t.Fields)
                DrawText(g, f, QslLabelPrinter.Fill(f.Text, q, s), t.FontFamily, t.BaseSize, row * t.RowDistanceMm);
        }
        foreach (var f in t.CustomTexts)
            DrawText(g, f, QslLabelPrinter.Fill(f.Text, first, s), t.FontFamily, t.BaseSize, 0);
        DrawMaskMarks(g, t.MaskMarks, first, s, t.FontFamily, t.BaseSize);
    }

    static void DrawText(Graphics g, CardField f, string text, string family, float baseSize, float dy)
    {
        if (text.Length == 0) return;
        var style = (f.Bold ? FontStyle.Bold : 0) | (f.Italic ? FontStyle.Italic : 0) | (f.Underline ? FontStyle.Underline : 0);
        using var font = new Font(family, f.Size > 0 ? f.Size : baseSize, style, GraphicsUnit.Point);
        var size = g.MeasureString(text, font);
        float x = f.Align switch { CardHAlign.Center => f.Xmm - size.Width / 2, CardHAlign.Right => f.Xmm - size.Width, _ => f.Xmm };
        float y = f.VAlign switch { CardVAlign.Middle => f.Ymm - size.Height / 2, CardVAlign.Bottom => f.Ymm - size.Height, _ => f.Ymm } + dy;
        DrawAt(g, text, font, x, y);
    }

    /// <summary>
    /// Text at a place in mm, reached by moving the origin there: Mono's GDI+ takes a DrawString
    /// position in pixels whatever the page unit, but follows the transform.
    /// </summary>
    internal static void DrawAt(Graphics g, string text, Font font, float xMm, float yMm)
    {
        var state = g.Save();
        g.TranslateTransform(xMm, yMm);
        g.DrawString(text, font, Brushes.Black, 0, 0);
        g.Restore(state);
    }

    /// <summary>
    /// The extra paints of a card or label, in mm: each enabled mark whose condition holds for the
    /// QSO - its caption (Auto: the mark's name), a text with tokens, a line, a rectangle or an ellipse.
    /// </summary>
    public static void DrawMaskMarks(Graphics g, List<MaskMarkItem> marks, QsoRecord qso, AppSettings s, string fontFamily, float baseSize)
    {
        if (marks is null) return;
        bool received = ConfirmSources.IsReceived(qso.QslReceived);
        foreach (var m in marks)
        {
            if (!m.Enabled) continue;
            if (m.When == MaskMarkWhen.QslReceived && !received) continue;
            if (m.When == MaskMarkWhen.QslNotReceived && received) continue;
            float lw = m.LineMm > 0 ? m.LineMm : MaskMarkItem.DefaultLineMm;
            using var pen = new Pen(Color.Black, lw);
            switch (m.Kind)
            {
                case MaskMarkKind.Auto:
                case MaskMarkKind.Text:
                    var text = m.Kind == MaskMarkKind.Auto ? m.Name : QslLabelPrinter.Fill(m.Text, qso, s);
                    var f = new CardField { Xmm = m.Xmm, Ymm = m.Ymm, Size = m.Size, Bold = m.Bold, Align = m.Align, VAlign = m.VAlign };
                    DrawText(g, f, text, fontFamily, baseSize, 0);
                    break;
                case MaskMarkKind.Line:
                    g.DrawLine(pen, m.Xmm, m.Ymm, m.Xmm + m.Wmm, m.Ymm + m.Hmm);
                    break;
                case MaskMarkKind.Rect:
                    if (m.Filled) g.FillRectangle(Brushes.Black, m.Xmm, m.Ymm, m.Wmm, m.Hmm);
                    else g.DrawRectangle(pen, m.Xmm, m.Ymm, m.Wmm, m.Hmm);
                    break;
                case MaskMarkKind.Ellipse:
                    if (m.Filled) g.FillEllipse(Brushes.Black, m.Xmm, m.Ymm, m.Wmm, m.DrawHmm);
                    else g.DrawEllipse(pen, m.Xmm, m.Ymm, m.Wmm, m.DrawHmm);
                    break;
            }
        }
    }

    /// <summary>One card as a bitmap at <paramref name="dpi"/>.</summary>
    public static Bitmap RenderPreview(QslCardTemplate t, List<QsoRecord> qsos, AppSettings s, int dpi = 150)
    {
        var bmp = new Bitmap(Math.Max(1, (int)Math.Round(t.WidthMm / 25.4 * dpi)), Math.Max(1, (int)Math.Round(t.HeightMm / 25.4 * dpi)));
        bmp.SetResolution(dpi, dpi);
        using var g = Graphics.FromImage(bmp);
        g.Clear(Color.White);
        RenderCard(g, t, qsos, s);
        return bmp;
    }

    /// <summary>Prints the cards, one a page, turned by the template's Rotation and placed by its offsets; returns the cards sent.</summary>
    public static int Print(List<List<QsoRecord>> cards, QslCardTemplate t, AppSettings s, string printerName)
    {
        if (cards.Count == 0) return 0;
        using var doc = new PrintDocument { DocumentName = "ShackAssistant QSL cards" };
        doc.PrinterSettings.PrinterName = printerName;
        if (!doc.PrinterSettings.IsValid)
            throw new InvalidOperationException($"Printer '{printerName}' is not available.");
        foreach (PaperSource src in doc.PrinterSettings.PaperSources)
            if (string.Equals(src.SourceName, t.PaperSource, StringComparison.OrdinalIgnoreCase))
            { doc.DefaultPageSettings.PaperSource = src; break; }
        doc.PrintController = new StandardPrintController();
        int i = 0;
        doc.PrintPage += (_, e) =>
        {
            var g = e.Graphics!;
            g.PageUnit = GraphicsUnit.Millimeter;
            float pageW = e.PageBounds.Width * 0.254f, pageH = e.PageBounds.Height * 0.254f;
            bool turned = t.Rotation is 90 or 270;
            float w = turned ? t.HeightMm : t.WidthMm, h = turned ? t.WidthMm : t.HeightMm;
            float x = (t.CenterOnPage ? (pageW - w) / 2 : 0) + t.CalXmm, y = (t.CenterOnPage ? (pageH - h) / 2 : 0) + t.CalYmm;
            g.TranslateTransform(x + w / 2, y + h / 2);
            g.RotateTransform(t.Rotation);
            g.TranslateTransform(-t.WidthMm / 2, -t.HeightMm / 2);
            RenderCard(g, t, cards[i], s);
            e.HasMorePages = ++i < cards.Count;
        };
        doc.Print();
        return cards.Count;
    }
}
