namespace ShackAssistant.Helpers;

public enum SheetLabelShape { Rectangle, RoundedRectangle }

/// <summary>A sheet of labels as the operator measured it: page, grid, label size and spacing, in mm.</summary>
public class QslSheetTemplate
{
    public string Name { get; set; } = "A4, 3 × 8 labels 70 × 37 mm";
    public string ArticleCode { get; set; } = "";
    public int Columns { get; set; } = 3;
    public int Rows { get; set; } = 8;
    public float PageWmm { get; set; } = 210;
    public float PageHmm { get; set; } = 297;
    public float MarginLeftMm { get; set; }
    public float MarginTopMm { get; set; } = 0.5f;
    public float LabelWmm { get; set; } = 70;
    public float LabelHmm { get; set; } = 37;
    public float SpacingXmm { get; set; }
    public float SpacingYmm { get; set; }
    public float RoundCornersMm { get; set; }
    public SheetLabelShape Shape { get; set; }
    /// <summary>The sheet goes in the other short edge first: label 1 is in the opposite corner.</summary>
    public bool FlipFeed { get; set; }
    /// <summary>Calibration offsets, mm, added to every label.</summary>
    public float CalXmm { get; set; }
    public float CalYmm { get; set; }
    public string PaperName { get; set; } = "A4";
    public string PaperSource { get; set; } = "";
}

/// <summary>What follows from a sheet's numbers.</summary>
public static class QslSheetGeometry
{
    public static float PitchX(QslSheetTemplate t) => t.LabelWmm + t.SpacingXmm;
    public static float PitchY(QslSheetTemplate t) => t.LabelHmm + t.SpacingYmm;

    static float GridW(QslSheetTemplate t) => t.Columns <= 0 ? 0 : t.Columns * t.LabelWmm + (t.Columns - 1) * t.SpacingXmm;
    static float GridH(QslSheetTemplate t) => t.Rows <= 0 ? 0 : t.Rows * t.LabelHmm + (t.Rows - 1) * t.SpacingYmm;

    /// <summary>What is left right of the grid; negative when it runs off the page.</summary>
    public static float RemainderXmm(QslSheetTemplate t) => t.PageWmm - t.MarginLeftMm - GridW(t);
    public static float RemainderYmm(QslSheetTemplate t) => t.PageHmm - t.MarginTopMm - GridH(t);

    public static bool FitsOnPage(QslSheetTemplate t) =>
        t.Columns > 0 && t.Rows > 0 && RemainderXmm(t) >= -0.05f && RemainderYmm(t) >= -0.05f;

    public static int CellCount(QslSheetTemplate t) => Math.Max(0, t.Columns) * Math.Max(0, t.Rows);

    /// <summary>The paper the grid needs, from the page corner to the far edge of the last label.</summary>
    public static (float Width, float Height) Footprint(QslSheetTemplate t) =>
        (t.MarginLeftMm + GridW(t), t.MarginTopMm + GridH(t));

    /// <summary>The sheet feeds short side first: that side's length.</summary>
    public static float FeedEdgeMm(QslSheetTemplate t) => Math.Min(t.PageWmm, t.PageHmm);

    /// <summary>How many columns and rows fit between the margins, the same margin kept on the far sides.</summary>
    public static (int Columns, int Rows) MaxFit(QslSheetTemplate t)
    {
        static int Fit(float page, float margin, float label, float space) =>
            label <= 0 ? 0 : (int)Math.Floor((page - 2 * margin + space + 0.01f) / (label + space));
        return (Fit(t.PageWmm, t.MarginLeftMm, t.LabelWmm, t.SpacingXmm), Fit(t.PageHmm, t.MarginTopMm, t.LabelHmm, t.SpacingYmm));
    }

    /// <summary>Where cell <paramref name="index"/> (0 = label 1) lies on the page, in mm, with the offsets and the feed flip.</summary>
    public static RectangleF Cell(QslSheetTemplate t, int index)
    {
        int col = index % Math.Max(1, t.Columns), row = index / Math.Max(1, t.Columns);
        float x = t.MarginLeftMm + col * PitchX(t) + t.CalXmm, y = t.MarginTopMm + row * PitchY(t) + t.CalYmm;
        if (t.FlipFeed) { x = t.PageWmm - x - t.LabelWmm; y = t.PageHmm - y - t.LabelHmm; }
        return new RectangleF(x, y, t.LabelWmm, t.LabelHmm);
    }
}
