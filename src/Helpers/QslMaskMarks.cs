namespace ShackAssistant.Helpers;

/// <summary>
/// Generic rectangle in card space (mm): {X, Y, W, H}.
/// </summary>
public class CardRect
{
    /// <summary>
    /// Units are millimetres; a size of 0.1 mm or less counts as no area.
    /// </summary>
    public float Xmm { get; set; }
    public float Ymm { get; set; }
    public float Wmm { get; set; }
    public float Hmm { get; set; }

    /// <summary>The rectangle only counts as a covering area when it has a non-zero size.</summary>
    public bool HasArea => Wmm > 0.1f && Hmm > 0.1f;
}

/// <summary>
/// Mask mark: an editable printed item on a card template (e.g. Please QSL, TNX QSL),
/// printed depending on its condition when enabled.
/// </summary>
public class MaskMarkItem
{
    public MaskMarkKind Kind { get; set; }

    /// <summary>Editor caption/name in the Mask marks list (e.g. "Please QSL").</summary>
    public string Name { get; set; } = "Item";

    public MaskMarkWhen When { get; set; }

    public bool Enabled { get; set; } = true;
    public string Text { get; set; } = "";
    /// <summary>Field name (e.g. "QSL_SENT").</summary>
    public string Field { get; set; } = "";
    /// <summary>
    /// Position and size are in mm in card space, like CardRect.
    /// </summary>
    public float Xmm { get; set; }
    public float Ymm { get; set; }
    public float Wmm { get; set; }
    public float Hmm { get; set; }
    public float Size { get; set; }
    public bool Bold { get; set; }
    public CardHAlign Align { get; set; }
}

/// <summary>A printed item on a card template: position in mm.</summary>
public class CardField
{
    public string Text { get; set; } = "{CALL}"; // content or {FIELD} token
    public float Xmm { get; set; }
    public float Ymm { get; set; }
    public float Size { get; set; }
    public bool Bold { get; set; }
    public bool Italic { get; set; }
    public bool Underline { get; set; }
    public CardHAlign Align { get; set; }
    public CardVAlign VAlign { get; set; }
}

/// <summary>QSL card template — a printable card and label designer.</summary>
public class QslCardTemplate
{
    public string Name { get; set; } = "New card";

    // ---- placement / orientation
    public float WidthMm { get; set; } = 148;
    /// <summary>
    /// 148 × 105 mm is the default card size, matching the sample template.
    /// </summary>
    public float HeightMm { get; set; } = 105;

    /// <summary>Rotation of the card on the page in degrees.</summary>
    public int Rotation { get; set; } = 270;

    public int TextRotation { get; set; }

    public string FontFamily { get; set; } = "Arial";
    public float BaseSize { get; set; } = 11;
    public bool CenterOnPage { get; set; } = true;

    /// <summary>
    /// Calibration offsets in mm applied to the card position on the page.
    /// </summary>
    public float CalXmm { get; set; }
    public float CalYmm { get; set; }

    // ---- printer / paper source
    public string Printer { get; set; } = "";
    public string PaperSource { get; set; } = "";
    /// <summary>DEVMODE of the printer (Base64).</summary>
    public string DevModeBase64 { get; set; } = "";

    /// <summary>Areas covered over the Please QSL / TNX QSL mask marks.</summary>
    public CardRect PleaseCover { get; set; } = new CardRect();
    public CardRect TnxCover { get; set; } = new CardRect();
    /// <summary>
    /// The cover rectangles are only used as covering areas when HasArea is true.
    /// </summary>
    public bool CoverEnabled { get; set; }

    public string MediaTypeName { get; set; } = "";
    public string DevModePrinter { get; set; } = "";

    // ---- multi-QSO card: one physical card = N QSOs in a list
    public int QsosPerCard { get; set; } = 1;
    /// <summary>Line distance in mm.</summary>
    public float RowDistanceMm { get; set; } = 8;

    // ---- contents
    /// <summary>Printed mask marks; a fresh template gets the two built-in ones, both off.</summary>
    public List<MaskMarkItem> MaskMarks { get; set; } = new List<MaskMarkItem>();

    /// <summary>A sample template with the usual fields and the two built-in mask marks.</summary>
    public static QslCardTemplate Default() => new QslCardTemplate
    {
        Name = "Sample card (148×105)",
        WidthMm = 148,
        HeightMm = 105,
        Rotation = 270,
        FontFamily = "Arial",
        BaseSize = 12,
        Fields =
        {
            new CardField { Text = "{CALL}", Xmm = 25, Ymm = 40, Size = 18, Bold = true },
            new CardField { Text = "{DATE}", Xmm = 25, Ymm = 60 },
            new CardField { Text = "{TIME}", Xmm = 55, Ymm = 60 },
            new CardField { Text = "{BAND}", Xmm = 80, Ymm = 60 },
            new CardField { Text = "{MODE}", Xmm = 105, Ymm = 60 },
            new CardField { Text = "{RST_SENT}", Xmm = 128, Ymm = 60 },
        },
        MaskMarks =
        {
            new MaskMarkItem { Name = "Please QSL", When = MaskMarkWhen.QslNotReceived, Enabled = false },
            new MaskMarkItem { Name = "TNX QSL", When = MaskMarkWhen.QslReceived, Enabled = false },
        },
    };

    /// <summary>
    /// Seeds the list with the two built-in mask marks (off by default — the operator turns on what is needed).
    /// </summary>
    public static void SeedMaskMarks(List<MaskMarkItem> list)
    {
        // Both built-in marks start disabled; calling this on a list that already holds them adds
        // duplicates.
        list.Add(new MaskMarkItem
        {
            Name = "Please QSL",
            When = MaskMarkWhen.QslNotReceived,
            Enabled = false,
        });
        // Order matters to callers that expect the Please QSL entry first and TNX QSL second, as
        // in Default.
        list.Add(new MaskMarkItem
        {
            Name = "TNX QSL",
            When = MaskMarkWhen.QslReceived,
            Enabled = false,
        });
    }

    // ---- printed fields
    public List<CardField> Fields { get; set; } = new List<CardField>();

    // ---- user-added texts; empty by default
    public List<CardField> CustomTexts { get; set; } = new List<CardField>();
}
