namespace ShackAssistant.Helpers;

/// <summary>
/// One text placed on the card at mm offsets. Text may hold placeholders such as {CALL}.
/// </summary>
public class CardField
{
    public string Text { get; set; } = "{CALL}";
    public float Xmm { get; set; }
    public float Ymm { get; set; }
    /// <summary>
    /// Fields built without a size keep 0, as most of those in Default() do.
    /// </summary>
    public float Size { get; set; }
    public bool Bold { get; set; }

    public bool Italic { get; set; }

    public bool Underline { get; set; }

    public string DateFormat { get; set; } = "";
    public CardHAlign Align { get; set; } = CardHAlign.Left;
    public CardVAlign VAlign { get; set; } = CardVAlign.Top;
}

public enum CardHAlign { Left, Center, Right }

public enum CardVAlign { Top, Middle, Bottom }

public class CardRect
{
    public float Xmm { get; set; }
    public float Ymm { get; set; }
    public float Wmm { get; set; }
    public float Hmm { get; set; }

    /// <summary>
    /// Below 0.1 mm on either side the rectangle counts as unset, so a zeroed rectangle falls back
    /// to the defaults.
    /// </summary>
    public bool HasArea => Wmm > 0.1f && Hmm > 0.1f;
}

/// <summary>
/// One more paint on the QSL card. Kind decides what it is: the automatic
/// caption, a text, or one of the drawings.
/// </summary>
public enum MaskMarkKind { Auto, Text, Line, Rect, Ellipse }

/// <summary>
/// When a caption is inked.
/// </summary>
public enum MaskMarkWhen { Always, QslReceived, QslNotReceived }

public class MaskMarkItem
{
    public const float DefaultLineMm = 0.6f;

    public string Name { get; set; } = "Item";
    public bool Enabled { get; set; } = true;

    public MaskMarkKind Kind { get; set; }
    public MaskMarkWhen When { get; set; }

    // Geometry, mm.
    public float Xmm { get; set; }
    public float Ymm { get; set; }
    public float Wmm { get; set; }
    public float Hmm { get; set; }

    public string Text { get; set; } = "";
    public string Value { get; set; } = "";
    public string Field { get; set; } = "";
    public float Size { get; set; }
    public bool Bold { get; set; }
    public CardHAlign Align { get; set; }
    public CardVAlign VAlign { get; set; }

    // Line/Rect/Ellipse: stroke width and a solid fill for the two shapes.
    public float LineMm { get; set; }
    public bool Filled { get; set; }

    // Ellipse only. On: the width is used for both axes, so it draws a circle.
    public bool Circle { get; set; }

    /// <summary>
    /// A Line is not a shape, so Filled has effect only for Rect and Ellipse.
    /// </summary>
    public bool IsShape => Kind is MaskMarkKind.Rect or MaskMarkKind.Ellipse;

    /// <summary>
    /// An ellipse with Circle on and Wmm 20, Hmm 10 is drawn 20 × 20. Every other case uses Hmm.
    /// </summary>
    public float DrawHmm => Kind == MaskMarkKind.Ellipse && Circle ? Wmm : Hmm;
}

public class QslCardTemplate
{
    public string Name { get; set; } = "New card";
    public float WidthMm { get; set; } = 148;
    public float HeightMm { get; set; } = 105;
    public int Rotation { get; set; } = 270;       // rotation of the output
    public int TextRotation { get; set; }          // text rotation before placing
    public string FontFamily { get; set; } = "Arial";
    public float BaseSize { get; set; } = 11;
    public float CalXmm { get; set; }
    public float CalYmm { get; set; }

    /// <summary>Where the calibration offsets apply: "page" = same for every card,
    /// "card" (default) = per card size.</summary>
    public string CalAxes { get; set; } = "card";
    public bool CenterOnPage { get; set; } = true;
    public string Printer { get; set; } = "";
    public string PaperSource { get; set; } = "";
    public bool CoverEnabled { get; set; }

    /// <summary>How printed cards are fed to the printer: "" = ask per card,
    /// "batch" = one job with every card on it, "auto" = each card printed as it is made.</summary>
    public string Feed { get; set; } = "";

    /// <summary>How many QSOs go on one card (default 1).</summary>
    public int QsosPerCard { get; set; } = 1;

    /// <summary>Gap between two QSOs on one card, mm (default 8).</summary>
    public float RowDistanceMm { get; set; } = 8;

    /// <summary>Devmode of the selected printer, Base64.</summary>
    public string DevModeBase64 { get; set; } = "";

    /// <summary>MediaType of the Devmode.</summary>
    public string MediaTypeName { get; set; } = "";

    /// <summary>Device the Devmode was taken from.</summary>
    public string DevModePrinter { get; set; } = "";

    /// <summary>Optional cover rectangles (no area = use defaults).</summary>
    public CardRect PleaseCover { get; set; } = new();

    public CardRect TnxCover { get; set; } = new();

    /// <summary>Every extra paint on the card, in order: captions, texts and shapes.</summary>
    public List<MaskMarkItem> MaskMarks { get; set; } = new();

    public List<CardField> Fields { get; set; } = new();
    public List<CardField> CustomTexts { get; set; } = new();

    /// <summary>
    /// Rotation 270 and BaseSize 12 differ from the property defaults of a new template.
    /// </summary>
    public static QslCardTemplate Default() => new()
    {
        Name = "Sample card (148×105)",
        WidthMm = 148, HeightMm = 105, Rotation = 270,
        FontFamily = "Arial", BaseSize = 12,
        Fields = new List<CardField>
        {
            new() { Text = "{CALL}", Xmm = 25, Ymm = 40, Size = 18, Bold = true },
            new() { Text = "{DATE}", Xmm = 25, Ymm = 60 },
            new() { Text = "{TIME}", Xmm = 55, Ymm = 60 },
            new() { Text = "{BAND}", Xmm = 80, Ymm = 60 },
            new() { Text = "{MODE}", Xmm = 105, Ymm = 60 },
            new() { Text = "{RST_SENT}", Xmm = 128, Ymm = 60 },
        },
        MaskMarks = new List<MaskMarkItem>
        {
            new() { Name = "Please QSL", When = MaskMarkWhen.QslNotReceived, Enabled = false },
            new() { Name = "TNX QSL", When = MaskMarkWhen.QslReceived, Enabled = false },
        },
    };

    /// <summary>Adds the two default caption marks, switched off.</summary>
    public static void SeedMaskMarks(List<MaskMarkItem> list)
    {
        // Appends without checking, so calling this twice gives duplicate marks.
        list.Add(new MaskMarkItem { Name = "Please QSL", When = MaskMarkWhen.QslNotReceived, Enabled = false });
        list.Add(new MaskMarkItem { Name = "TNX QSL", When = MaskMarkWhen.QslReceived, Enabled = false });
    }
}

/// <summary>
/// The three ways a print action can go.
/// Ask: ask before printing; Batch: every card in one print job;
/// Automatic: each card printed as it is made, no clicks.
/// </summary>
public static class QslCardFeed
{
    /// <summary>
    /// Equal to the Feed default, so a template saved without Feed asks per card.
    /// </summary>
    public const string AskPerCard = "";
    public const string Batch = "batch";
    public const string Automatic = "auto";

    public static readonly (string Value, string Label)[] Choices =
    {
        (AskPerCard, "Ask per card (click Print for each card)"),
        (Batch, "Batch (all cards in one print job)"),
        (Automatic, "Automatic (one job per card, no clicks)"),
    };

    /// <summary>
    /// Comparison is exact: "Batch", null or any unknown text falls back to ask per card.
    /// </summary>
    public static string Norm(string feed) => feed == Batch || feed == Automatic ? feed : AskPerCard;
}
