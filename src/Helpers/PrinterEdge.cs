using System.Drawing.Printing;

namespace ShackAssistant.Helpers;

/// <summary>
/// The distance, in millimetres, from the physical edge of the paper to the printer's
/// printable area, on each side. The clip-rendered preview uses this as the paper margin
/// so the design matches what comes out of the printer rather than a hand-typed guess.
/// The sides differ on many label rolls, so they are read and shown separately.
/// </summary>
public readonly record struct PrinterEdges(float Left, float Top, float Right, float Bottom)
{
    /// <summary>
    /// All-zero edges mean "no reading"; Any treats anything up to 0.05 mm as unmeasured.
    /// </summary>
    public static PrinterEdges None => new(0, 0, 0, 0);

    /// <summary>True when at least one side has a usable measurement.</summary>
    public bool Any => Left > 0.05f || Top > 0.05f || Right > 0.05f || Bottom > 0.05f;
}

public static class PrinterEdge
{
    /// <summary>
    /// Reads the printer's own printable-area margins for the named paper size, in
    /// millimetres. How far the label starts from the physical edge differs by printer
    /// and by paper size, so it is read here rather than typed by hand.
    /// </summary>
    public static PrinterEdges Read(string? printerName, string? paperName)
    {
        if (string.IsNullOrWhiteSpace(printerName)) return PrinterEdges.None;
        try
        {
            // An unknown printer name yields IsValid false rather than an exception, so this is
            // checked before reading anything.
            var settings = new PrinterSettings { PrinterName = printerName };
            if (!settings.IsValid) return PrinterEdges.None;

            // The printable area reflects orientation, so force portrait, which is how
            // the label is printed.
            var page = new PageSettings(settings) { Landscape = false };
            // When the paper name is empty or not offered by the driver, the printer's default
            // paper size is used.
            if (!string.IsNullOrWhiteSpace(paperName))
                foreach (PaperSize size in settings.PaperSizes)
                    if (string.Equals(size.PaperName, paperName, StringComparison.OrdinalIgnoreCase))
                    {
                        page.PaperSize = size;
                        break;
                    }

            // System.Drawing.Printing reports sizes in hundredths of an inch; right and bottom are
            // derived from paper size minus the area's far edge.
            var area = page.PrintableArea;
            float paperW = page.PaperSize.Width;
            float paperH = page.PaperSize.Height;
            // A zero paper size or an empty printable area would make the derived right and bottom
            // meaningless.
            if (paperW <= 0 || paperH <= 0 || area.Width <= 0 || area.Height <= 0) return PrinterEdges.None;

            var edges = new PrinterEdges(
                Left: Mm(area.X),
                Top: Mm(area.Y),
                Right: Mm(paperW - area.X - area.Width),
                Bottom: Mm(paperH - area.Y - area.Height));

            // A side outside -0.5 mm to 25 mm means the reading is wrong rather than right.
            return Ok(edges.Left) && Ok(edges.Top) && Ok(edges.Right) && Ok(edges.Bottom)
                ? edges : PrinterEdges.None;
        }
        catch { return PrinterEdges.None; }
    }

    /// <summary>
    /// Reads the printer's edge distances together with the paper size it reports, in
    /// millimetres. The paper size is what lets a template made for a different roll
    /// detect the mismatch rather than quietly printing off the label.
    /// </summary>
    public static (PrinterEdges Edges, float PaperWidth, float PaperHeight) ReadPage(string? printerName, string? paperName)
    {
        // Edges come from Read, which can return None on its own while the paper size below still
        // succeeds.
        var edges = Read(printerName, paperName);
        try
        {
            var settings = new PrinterSettings { PrinterName = printerName };
            if (settings.IsValid)
            {
                var page = new PageSettings(settings) { Landscape = false };
                if (!string.IsNullOrWhiteSpace(paperName))
                    foreach (PaperSize size in settings.PaperSizes)
                        if (string.Equals(size.PaperName, paperName, StringComparison.OrdinalIgnoreCase))
                        {
                            page.PaperSize = size;
                            break;
                        }
                // Uses the same paper lookup as Read so the size and the edges describe the same
                // paper.
                return (edges, Mm(page.PaperSize.Width), Mm(page.PaperSize.Height));
            }
        }
        catch { }
        // A width and height of 0 signal that no paper size could be read.
        return (edges, 0, 0);
    }

    /// <summary>
    /// For example, 100 hundredths of an inch is 25.4 mm.
    /// </summary>
    private static float Mm(float hundredthsOfAnInch) => hundredthsOfAnInch * 0.254f;

    private static bool Ok(float mm) => mm >= -0.5f && mm <= 25f;
}
