using System.Drawing;
using System.Globalization;

namespace ShackAssistant.Helpers;

/// <summary>
/// The CW textbox's look — where a received character and a sent one sit against
/// each other visually — and its font. A station that has never saved these gets
/// the defaults below.
/// </summary>
public sealed class CwColours
{
    public Color ReceivedBack { get; set; } = Color.FromArgb(0, 0, 0);
    public Color ReceivedText { get; set; } = Color.FromArgb(0, 255, 0);
    public Color SendBack     { get; set; } = Color.FromArgb(0, 0, 0);
    public Color SendText     { get; set; } = Color.FromArgb(255, 0, 0);
    public Color SentEcho     { get; set; } = Color.FromArgb(255, 255, 0);
    public Color SentMark     { get; set; } = Color.FromArgb(150, 150, 150);

    /// <summary>
    /// The colour a prosign is shown in — KN, SK, BK, AR and the like — so it
    /// reads at a glance apart from a normal exchange.
    /// </summary>
    public Color Prosign      { get; set; } = Color.FromArgb(0, 110, 170);

    /// <summary>
    /// The filter's edges, in a colour of their own so they are not confused
    /// with the red centreline.
    /// </summary>
    public Color FilterEdge  { get; set; } = Color.FromArgb(60, 255, 60);
    public Color CentreLine  { get; set; } = Color.FromArgb(255, 80, 80);

    /// <summary>
    /// The textbox's own type — how big what you are reading comes out.
    /// </summary>
    public string TextFontFamily { get; set; } = "Consolas";
    public float  TextFontSize   { get; set; } = 12;
    public bool   TextFontBold   { get; set; }
    public bool   TextFontItalic { get; set; }

    public Font TextFont()
    {
        var st = (TextFontBold ? FontStyle.Bold : 0) | (TextFontItalic ? FontStyle.Italic : 0);
        // The size is clamped to 6–48. If construction throws, for example on a bad family name,
        // the result falls back to Consolas 12 rather than failing.
        try { return new Font(TextFontFamily, Math.Clamp(TextFontSize, 6, 48), st); }
        catch { return new Font("Consolas", 12f); }
    }

    public static CwColours Defaults() => new();
    /// <summary>
    /// A shallow copy is enough because Color, string and the other fields are all values or
    /// immutable.
    /// </summary>
    public CwColours Clone() => (CwColours)MemberwiseClone();

    public static CwColours Load(AppSettings s)
    {
        var d = Defaults();
        return new CwColours
        {
            ReceivedBack = Get(s, "col_rx_back",    d.ReceivedBack),
            ReceivedText = Get(s, "col_rx_text",    d.ReceivedText),
            SendBack     = Get(s, "col_tx_back",    d.SendBack),
            SendText     = Get(s, "col_tx_text",    d.SendText),
            SentEcho     = Get(s, "col_echo",       d.SentEcho),
            SentMark     = Get(s, "col_sentmark",   d.SentMark),
            Prosign      = Get(s, "col_prosign",    d.Prosign),
            FilterEdge   = Get(s, "col_filter_edge", d.FilterEdge),
            CentreLine   = Get(s, "col_centre_line", d.CentreLine),
            TextFontFamily = s.Get("cw", "text_font", d.TextFontFamily),
            TextFontSize   = s.GetInt("cw", "text_font_size", (int)d.TextFontSize),
            TextFontBold   = s.GetBool("cw", "text_font_bold", d.TextFontBold),
            TextFontItalic = s.GetBool("cw", "text_font_italic", d.TextFontItalic),
        };
    }

    public void Save(AppSettings s)
    {
        s.Set("cw", "col_rx_back",  Hex(ReceivedBack));
        s.Set("cw", "col_rx_text",  Hex(ReceivedText));
        s.Set("cw", "col_tx_back",  Hex(SendBack));
        s.Set("cw", "col_tx_text",  Hex(SendText));
        s.Set("cw", "col_echo",     Hex(SentEcho));
        s.Set("cw", "col_sentmark", Hex(SentMark));
        s.Set("cw", "col_prosign",  Hex(Prosign));
        s.Set("cw", "col_filter_edge", Hex(FilterEdge));
        s.Set("cw", "col_centre_line", Hex(CentreLine));
        s.Set("cw", "text_font", TextFontFamily);
        s.Set("cw", "text_font_size", (int)TextFontSize);
        s.Set("cw", "text_font_bold", TextFontBold);
        s.Set("cw", "text_font_italic", TextFontItalic);
    }

    /// <summary>Family plus size plus face, as one line that can be shown beside
    /// a font button.</summary>
    public string FontDescription()
    {
        string face = (TextFontBold, TextFontItalic) switch
        {
            (true,  true)  => ", bold italic",
            (true,  false) => ", bold",
            (false, true)  => ", italic",
            _              => ""
        };
        return $"{TextFontFamily} {TextFontSize:0}{face}";
    }

    /// <summary>
    /// This is the same #RRGGBB form that Get reads back.
    /// </summary>
    private static string Hex(Color c) => $"#{c.R:X2}{c.G:X2}{c.B:X2}";

    private static Color Get(AppSettings s, string key, Color fallback)
    {
        string v = s.Get("cw", key, "").Trim();
        if (v.StartsWith('#')) v = v[1..];
        // Only exactly six hex digits are accepted, with or without '#'. Anything else keeps the
        // default, and alpha is always forced to 255.
        return v.Length == 6 && int.TryParse(v, NumberStyles.HexNumber,
                    CultureInfo.InvariantCulture, out int n)
            ? Color.FromArgb(255, (n >> 16) & 0xFF, (n >> 8) & 0xFF, n & 0xFF)
            : fallback;
    }
}
