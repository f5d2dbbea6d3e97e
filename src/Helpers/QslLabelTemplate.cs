using System.Collections.Generic;

namespace ShackAssistant.Helpers;

/// <summary>
/// Vertical alignment of the content block within a label.
/// </summary>
public enum QslVAlign
{
    Top,
    Center,
    Bottom
}

/// <summary>
/// One row of the header or footer block. Its text is a format string with tokens.
/// </summary>
public class QslLine
{
    public bool Bold { get; set; }
    /// <summary>Points; 0 = inherit the template base size.</summary>
    public float Size { get; set; }
    /// <summary>Vertical alignment of the whole header/footer block within its band.</summary>
    public QslVAlign VAlign { get; set; }
    public string Text { get; set; } = "";
}

/// <summary>
/// One column of the data table. Width is in body characters.
/// </summary>
public class QslColumn
{
    public string Header { get; set; } = "";
    public string Token { get; set; } = "";
    /// <summary>
    /// Counted in body characters, so the column's printed width scales with the base font size.
    /// </summary>
    public int Width { get; set; } = 8;
}

/// <summary>
/// A QSL label layout: paper and printer, header and footer lines, a table of columns,
/// fonts, margins, and how many QSO rows a single label holds.
/// </summary>
public class QslLabelTemplate
{
    /// <summary>
    /// New instances default to the 11354 layout, but their header, column and footer lists start
    /// empty; only Default11354 fills them.
    /// </summary>
    public string Name { get; set; } = "Default (11354)";
    public string PaperName { get; set; } = "11354 Multi-Purpose";
    public string Printer { get; set; } = "";
    /// <summary>
    /// DEVMODE collected from the printer's own properties dialog, base64 encoded. This is
    /// what holds the paper size and feed mode across sessions. Printer-specific.
    /// </summary>
    public string DevModeBase64 { get; set; } = "";

    /// <summary>
    /// Name of the printer <see cref="DevModeBase64"/> was collected from. A DEVMODE is a
    /// driver structure and is meaningless to any other driver.
    /// </summary>
    public string DevModePrinter { get; set; } = "";
    /// <summary>
    /// Printer input slot name (roll, sheet feeder, ...). Empty = printer default.
    /// </summary>
    public string PaperSource { get; set; } = "";

    // Fonts
    public string FontFamily { get; set; } = "Consolas";
    public float BaseSize { get; set; } = 7f;    // header/footer + data
    public float CallSize { get; set; } = 11f;

    // Margins (mm).
    /// <summary>Horizontal margin (mm).</summary>
    public float MarginXmm { get; set; } = 4f;
    /// <summary>Top margin (mm).</summary>
    public float MarginYmm { get; set; } = 2f;
    /// <summary>Bottom margin (mm).</summary>
    public float MarginBottomMm { get; set; } = 2f;

    /// <summary>Max QSO rows a single label holds before continuing on the next.</summary>
    public int MaxRowsPerLabel { get; set; } = 4;

    /// <summary>
    /// Draw a rule under the table's title row.
    /// </summary>
    public bool HeaderRule { get; set; }

    /// <summary>
    /// Where the table's outer border goes - see QslTableBorder.
    /// </summary>
    public QslTableBorder TableBorder { get; set; }

    /// <summary>
    /// Print the label rotated by 90 degrees.
    /// </summary>
    public bool Rotate90 { get; set; }

    // Header lines printed above the table, footer lines below.
    public List<QslLine> HeaderLines { get; set; } = new();
    public List<QslColumn> Columns { get; set; } = new();
    public List<QslLine> FooterLines { get; set; } = new();

    /// <summary>
    /// The print-mask marks - see MaskMarkItem.
    /// </summary>
    public List<MaskMarkItem> MaskMarks { get; set; } = new();

    /// <summary>Built-in template for 11354 labels.</summary>
    public static QslLabelTemplate Default11354() => new()
    {
        Name = "Default (11354)",
        PaperName = "11354 Multi-Purpose",
        Rotate90 = false,
        FontFamily = "Consolas",
        BaseSize = 7f,
        CallSize = 11f,
        MarginXmm = 4f,
        MarginYmm = 2f,
        MaxRowsPerLabel = 4,

        HeaderLines =
        {
            new QslLine { Text = "To Radio: {CALL}{QSL_VIA_TAG}", Bold = false },
            new QslLine { Text = "{MYCALL} confirms the following QSO(s):", Size = 6f }
        },
        Columns =
        {
            new QslColumn { Header = "DATE", Token = "{DATE}", Width = 10 },
            new QslColumn { Header = "UTC", Token = "{TIME}",  Width = 5 },
            new QslColumn { Header = "FREQ", Token = "{FREQ}", Width = 7 },
            new QslColumn { Header = "MODE", Token = "{MODE}", Width = 4 },
            new QslColumn { Header = "RST", Token = "{RST_SENT}", Width = 3 }
        },
        FooterLines =
        {
            new QslLine { Text = "TNX QSO(s)!  73 de {MYCALL}", Size = 6f }
        }
    };
}
