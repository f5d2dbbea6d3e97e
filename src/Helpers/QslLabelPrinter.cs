/*
 * Turns logged QSO records into printed QSL address labels. BuildLabelUnits groups the records
 * into label units. RenderLabel draws one unit in millimetres onto any Graphics: header lines with
 * tokens and [b]/[i]/[u] tags, a character-column table of QSOs, a continued marker, footer lines
 * anchored to the bottom, and mask marks. RenderPreview renders a unit to a bitmap and can overlay
 * the printer's hard margins. Print runs a PrintDocument that renders one unit per page after
 * applying the stored device mode, paper size and paper source. Printer sizes arrive in hundredths
 * of an inch and are converted with the factor 0.254.
 */
using System.Drawing;
using System.Drawing.Printing;
using ShackAssistant.Models;

namespace ShackAssistant.Helpers;

/// <summary>
/// The class keeps no state between calls apart from the shared read-only Sf string format.
/// </summary>
public static class QslLabelPrinter
{
    /// <summary>
    /// The token is matched with its braces. An unknown token comes back unchanged, so literal text
    /// such as "{foo}" survives. {TIME} keeps the first five characters, so "14:23:05" becomes
    /// "14:23". The MY* tokens fall back to the station settings when the record's own field is
    /// blank.
    /// </summary>
    static string ResolveToken(string token, QsoRecord r, AppSettings s) => token switch
    {
        "{CALL}"        => r.Callsign,
        "{QSL_VIA}"     => r.QslVia,
        "{QSL_VIA_TAG}" => string.IsNullOrWhiteSpace(r.QslVia) ? "" : " via: " + r.QslVia,
        "{NAME}"        => r.Name,
        "{COUNTRY}"     => r.Country,
        "{LOCATOR}"     => r.Locator,
        "{DATE}"        => r.Date,
        "{TIME}"        => r.Time.Length >= 5 ? r.Time[..5] : r.Time,
        "{BAND}"        => r.Band,
        "{FREQ}"        => TruncFreq(r.Frequency),
        "{MODE}"        => r.Mode,
        "{SUBMODE}"     => r.Submode,
        "{RST_SENT}"    => r.Sent,
        "{RST_RCVD}"    => r.Received,
        "{COMMENT}"     => r.Comment,
        "{STX}"         => r.SentExchange,
        "{SRX}"         => r.ReceivedExchange,
        "{SATELLITE}"   => r.Satellite,
        "{PROP}"        => r.Propagation,
        "{MYCALL}"      => Prefer(r.MyCallsign, s.StationCallsign),
        "{MYOP}"        => Prefer(r.MyOperator, s.StationOperator),
        "{MYLOCATOR}"   => Prefer(r.MyLocator, s.StationLocator),
        "{MYLOCATION}"  => Prefer(r.MyLocation, s.StationLocation),
        _               => token,
    };

    /// <summary>
    /// Returns a unless it is null or whitespace, in which case b is returned; for example,
    /// MyCallsign "" with a station callsign set yields the station callsign.
    /// </summary>
    static string Prefer(string a, string b) => string.IsNullOrWhiteSpace(a) ? b : a;

    // Cuts the frequency text to at most 3 decimals; text without a
    // decimal separator passes through.
    static string TruncFreq(string freq)
    {
        if (string.IsNullOrWhiteSpace(freq)) return freq;
        // Either separator counts, so "14,07412" and "14.07412" are both cut the same way.
        int dot = freq.IndexOfAny(new[] { '.', ',' });
        if (dot < 0) return freq;
        // want is the length up to three decimals, with no rounding: for "14.07412", dot=2 and
        // want=6, giving "14.074"; for "7.1", want=5 is at least the length 3, so the text is
        // unchanged.
        int want = dot + 1 + 3;
        return want >= freq.Length ? freq : freq[..want];
    }

    public static string Fill(string text, QsoRecord r, AppSettings s)
        => Substitute(text, r, s);

    // Single left-to-right pass:
    static string Substitute(string text, QsoRecord r, AppSettings s)
    {
        // Text with no '{' is returned as the same string, with no builder allocated.
        if (string.IsNullOrEmpty(text) || text.IndexOf('{') < 0) return text;
        var sb = new System.Text.StringBuilder(text.Length + 16);
        int i = 0;
        while (i < text.Length)
        {
            if (text[i] == '{')
            {
                // Because text[i] is '{', a found '}' always lies past i. When no '}' exists,
                // close is -1 and the '{' is copied as a literal by the append below.
                int close = text.IndexOf('}', i);
                if (close > i)
                {
                    // The token runs from '{' to the first '}' after it, so "{A{B}" becomes one
                    // unknown token and is kept verbatim.
                    string token = text.Substring(i, close - i + 1);
                    sb.Append(ResolveToken(token, r, s));
                    i = close + 1;
                    continue;
                }
            }
            sb.Append(text[i++]);
        }
        return sb.ToString();
    }

    // One label per callsign and QSL route, QSOs ordered by date/time.
    // MaxRowsPerLabel caps how many QSOs share one label before the rest
    // overflow to a continued label.
    public static List<QslLabelUnit> BuildLabelUnits(IEnumerable<QsoRecord> records, QslLabelTemplate t)
    {
        var labels = new List<QslLabelUnit>();
        var order  = new List<string>();
        // Keys compare case-insensitively, so "dl1abc|" and "DL1ABC|" share a group; order records
        // first-seen keys so label output follows input order, not dictionary order.
        var groups = new Dictionary<string, List<QsoRecord>>(StringComparer.OrdinalIgnoreCase);

        foreach (var r in records)
        {
            string c = r.Callsign?.Trim() ?? "";
            // All records with a blank callsign and the same route fall into one "(no call)"
            // group.
            if (c.Length == 0) c = "(no call)";
            // A null QslVia and an empty one both produce the key "CALL|", so they group together.
            string key = c + "|" + r.QslVia?.Trim();
            if (!groups.TryGetValue(key, out var g)) { groups[key] = g = new(); order.Add(key); }
            g.Add(r);
        }

        // The cap is at least 1, so a zero or negative MaxRowsPerLabel gives one QSO per label and
        // the step below can never be zero.
        int cap = Math.Max(1, t.MaxRowsPerLabel);

        foreach (var key in order)
        {
            // OrderBy is stable, and records without QsoDateTime sort first while keeping their
            // input order.
            var list = groups[key].OrderBy(q => q.QsoDateTime ?? DateTime.MinValue).ToList();
            // The label shows the spelling of the earliest QSO's callsign, because grouping
            // ignores case.
            string call = list[0].Callsign?.Trim() ?? "";
            if (call.Length == 0) call = "(no call)";
            // For example, 7 QSOs with cap 3 give labels of 3, 3 and 1 QSOs, and the second and
            // third are marked Continued.
            for (int start = 0; start < list.Count; start += cap)
                labels.Add(new QslLabelUnit
                {
                    Callsign  = call,
                    Qsos      = list.Skip(start).Take(cap).ToList(),
                    Continued = start > 0,
                });
        }
        return labels;
    }

    /// <summary>
    /// Fixes text to exactly w characters, so table columns line up: ("RST", 5) gives "RST  ",
    /// ("14.074", 4) gives "14.0", and null gives w spaces.
    /// </summary>
    static string Pad(string s, int w)
    {
        s ??= "";
        return s.Length >= w ? s[..w] : s.PadRight(w);
    }

    // Draws the label in millimetres; rotates it when the template asks for it and applyRotation is set.
    public static void RenderLabel(
        Graphics g, QslLabelTemplate t, QslLabelUnit unit, AppSettings s,
        float physWmm, float physHmm, bool applyRotation = true)
    {
        g.SmoothingMode      = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        g.TextRenderingHint  = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
        g.PageUnit           = GraphicsUnit.Millimeter;

        // The label is translated by the physical width and then rotated 90 degrees, so label x
        // runs down the physical page from its right edge. The preview passes applyRotation false
        // because its bitmap is already in display orientation.
        if (t.Rotate90 && applyRotation)
        {
            g.TranslateTransform(physWmm, 0);
            g.RotateTransform(90);
        }

        // Width and height swap whenever Rotate90 is set, even without applying the rotation, so
        // layout always works in label coordinates.
        float labelWmm = t.Rotate90 ? physHmm : physWmm;
        float labelHmm = t.Rotate90 ? physWmm : physHmm;
        Brush brush = Brushes.Black;
        // The first QSO supplies values for header lines, footer lines and mask marks; an empty
        // unit uses a blank record.
        var token = unit.Qsos.Count > 0 ? unit.Qsos[0] : new QsoRecord();

        using var normalFont = new Font(t.FontFamily, t.BaseSize, FontStyle.Regular,  GraphicsUnit.Point);
        using var boldFont   = new Font(t.FontFamily, t.BaseSize, FontStyle.Bold,     GraphicsUnit.Point);

        float mx = t.MarginXmm;
        float y  = t.MarginYmm;
        // lh is the line height of the base font in page millimetres, used for table rows and the
        // continued marker.
        float lh = normalFont.GetHeight(g);

        // Each header line moves y down by the height of its tallest run, as returned by
        // DrawInline.
        foreach (var hl in t.HeaderLines)
            y += DrawInline(g, hl.Text, token, s, t, hl, t.CallSize, brush, mx, y);

        // The rule sits 0.3 mm below the last header line and is followed by a 1.8 mm gap; it is
        // drawn only when header lines exist.
        if (t.HeaderRule && t.HeaderLines.Count > 0)
        {
            using var pen = new Pen(Color.Black, 0.25f);
            g.DrawLine(pen, mx, y + 0.3f, labelWmm - t.MarginXmm, y + 0.3f);
            y += 1.8f;
        }

        if (t.Columns.Count > 0)
        {
            // The table is laid out in character cells: the width of twenty zeros divided by 20
            // gives one cell width cw in millimetres.
            float cw = WidthMm(g, new string('0', 20), normalFont) / 20f;
            // Column widths plus one separating space between columns: widths 5, 8 and 3 give 16 +
            // 2 = 18 cells.
            int totalChars = t.Columns.Sum(c => c.Width) + Math.Max(0, t.Columns.Count - 1);

            // Text is inset half a cell from the left border line, and the right border sits half
            // a cell past the last column.
            float gap   = cw * 0.5f;
            float textX = mx + gap;
            float lineX = mx;
            float lineX2 = textX + totalChars * cw + gap;
            float tableTop = y;

            // The header uses the same Pad widths and single-space joins as the rows, so bold
            // headers line up over the data.
            string header = string.Join(" ", t.Columns.Select(c => Pad(c.Header, c.Width)));
            DrawAt(g, header, boldFont, brush, textX, y);
            y += lh;
            float headerBottom = y;

            var rowBottoms = new List<float>();
            foreach (var q in unit.Qsos)
            {
                // Each column token goes through Substitute, so one column can mix several tokens
                // and literal text.
                string line2 = string.Join(" ",
                    t.Columns.Select(c => Pad(Substitute(c.Token, q, s), c.Width)));
                DrawAt(g, line2, normalFont, brush, textX, y);
                y += lh;
                rowBottoms.Add(y);
            }
            float tableBottom = y;

            // Every style other than None underlines the header and each row; Grid adds the outer
            // box and column separators.
            if (t.TableBorder != QslTableBorder.None)
            {
                using var p = new Pen(Color.Black, 0.2f);
                g.DrawLine(p, lineX, headerBottom, lineX2, headerBottom);
                foreach (var rb in rowBottoms)
                    g.DrawLine(p, lineX, rb, lineX2, rb);

                if (t.TableBorder == QslTableBorder.Grid)
                {
                    g.DrawRectangle(p, lineX, tableTop, lineX2 - lineX, tableBottom - tableTop);
                    float cx = textX;
                    // Each separator is centred in the space after a column: with textX=5, cw=2
                    // and width 4, the text ends at 13, the line is at 14, and the next column
                    // starts at 15.
                    for (int ci = 0; ci < t.Columns.Count - 1; ci++)
                    {
                        cx += t.Columns[ci].Width * cw;
                        g.DrawLine(p, cx + cw * 0.5f, tableTop, cx + cw * 0.5f, tableBottom);
                        cx += cw;
                    }
                }
            }
        }

        // Only labels after the first of a split group get the marker, placed below the table.
        if (unit.Continued)
        {
            DrawAt(g, "(continued)", normalFont, brush, mx, y);
            y += lh;
        }

        if (t.FooterLines.Count > 0)
        {
            // Footer height is summed from each line's own font, so the block can end at the
            // bottom margin.
            float footerTotal = 0f;
            foreach (var fl in t.FooterLines)
            {
                using var f = LineFont(t, fl);
                footerTotal += f.GetHeight(g);
            }

            float fy = labelHmm - t.MarginBottomMm - footerTotal;
            // If anchoring to the bottom would overlap the content above, the footer starts right
            // below it instead.
            if (fy < y) fy = y;

            foreach (var fl in t.FooterLines)
                fy += DrawInline(g, fl.Text, token, s, t, fl, t.CallSize, brush, mx, fy);
        }

        // Mask marks are drawn last, over everything else, using the first QSO and the template's
        // base font settings.
        QslCardPrinter.DrawMaskMarks(g, t.MaskMarks, token, s, t.FontFamily, t.BaseSize);
    }

    // Mono's GDI+ places and measures text in pixels whatever the page unit. Placed through the
    // transform and measured in pixels, text lands on the millimetre page the same on both.
    static void DrawAt(Graphics g, string text, Font font, Brush brush, float xMm, float yMm)
    {
        // Save and Restore undo the translation, so offsets do not build up across calls.
        var state = g.Save();
        g.TranslateTransform(xMm, yMm);
        g.DrawString(text, font, brush, 0, 0, Sf);
        g.Restore(state);
    }

    static float WidthMm(Graphics g, string text, Font font)
    {
        // The page unit is switched to pixels only for measuring and then restored; pixels convert
        // to mm through DpiX, so 300 px at 300 dpi gives 25.4 mm.
        var unit = g.PageUnit;
        g.PageUnit = GraphicsUnit.Pixel;
        float px = g.MeasureString(text, font, int.MaxValue, Sf).Width;
        g.PageUnit = unit;
        return px * 25.4f / g.DpiX;
    }

    /// <summary>
    /// A line size of zero or less falls back to the template base size; only the bold flag is
    /// taken from the line. The caller disposes the font.
    /// </summary>
    static Font LineFont(QslLabelTemplate t, QslLine line)
        => new(t.FontFamily, line.Size > 0 ? line.Size : t.BaseSize,
               line.Bold ? FontStyle.Bold : FontStyle.Regular, GraphicsUnit.Point);

    /// <summary>
    /// If the requested style is not available for the family, Regular is tried; if that also
    /// fails, a generic sans-serif font is created with the requested style.
    /// </summary>
    static Font MakeFont(string family, float sizePt, FontStyle style)
    {
        try { return new Font(family, sizePt, style, GraphicsUnit.Point); }
        catch
        {
            try { return new Font(family, sizePt, FontStyle.Regular, GraphicsUnit.Point); }
            catch { return new Font(FontFamily.GenericSansSerif, sizePt, style); }
        }
    }

    // Font ascent in layout units (graphics page units).
    static float AscentOf(Graphics g, Font f)
    {
        // Scales the line height by cell ascent over line spacing in design units; for example,
        // ascent 1600 and spacing 2000 give 80% of the height. A zero spacing returns the full
        // height.
        var ff = f.FontFamily;
        int lineSpacing = ff.GetLineSpacing(FontStyle.Regular);
        if (lineSpacing <= 0) return f.GetHeight(g);
        return f.GetHeight(g) * ff.GetCellAscent(FontStyle.Regular) / lineSpacing;
    }

    static float CapTopOf(Graphics g, Font f)
    {
        try
        {
            // When the page is in millimetres, the point size is converted to millimetres (1 pt =
            // 25.4/72 mm), so the path is built in the same units the text is drawn in.
            float em = f.SizeInPoints * (g.PageUnit == GraphicsUnit.Millimeter ? 25.4f / 72f : 1f);
            using var path = new System.Drawing.Drawing2D.GraphicsPath();
            path.AddString("H", f.FontFamily, (int)FontStyle.Regular, em,
                           PointF.Empty, Sf);
            var b = path.GetBounds();
            // The top of an "H" laid out at the origin is the empty space above cap height in that
            // font's line box; a negative value or any failure gives 0.
            return b.Top > 0 ? b.Top : 0;
        }
        catch { return 0; }
    }

    // Draws one free-text line in layout units.
    static float DrawInline(Graphics g, string text, QsoRecord r, AppSettings s,
        QslLabelTemplate t, QslLine line, float callSize, Brush brush,
        float x, float y)
    {
        // Parsing splits the line into runs of text, size and style. Callsign tokens get callSize,
        // and everything else gets the line size or the base size.
        float baseSize = line.Size > 0 ? line.Size : t.BaseSize;
        var runs = new List<(string Text, float Size, FontStyle Style)>();

        bool bold      = line.Bold;
        bool italic    = false;
        bool underline = false;

        // Combines the three flags into FontStyle values: Bold=1, Italic=2, Underline=4.
        FontStyle Cur() => (FontStyle)((bold ? 1 : 0) | (italic ? 2 : 0) | (underline ? 4 : 0));

        int i = 0;
        while (i < text.Length)
        {
            char c = text[i];

            if (c == '{')
            {
                int close = text.IndexOf('}', i);
                if (close > i)
                {
                    string token = text.Substring(i, close - i + 1);
                    // The tag becomes two runs, so " via: " uses the line size and the route uses
                    // callSize; a blank route adds nothing.
                    if (token == "{QSL_VIA_TAG}")
                    {
                        if (!string.IsNullOrWhiteSpace(r.QslVia))
                        {
                            runs.Add((" via: ", baseSize, Cur()));
                            runs.Add((r.QslVia, callSize, Cur()));
                        }
                        i = close + 1; continue;
                    }
                    string resolved = ResolveToken(token, r, s);
                    bool isCallsign = token == "{CALL}" || token == "{QSL_VIA}";
                    float size = isCallsign ? callSize : baseSize;
                    // Tokens that resolve to empty text add no run, so they take no width.
                    if (resolved.Length > 0)
                        runs.Add((resolved, size, Cur()));
                    i = close + 1;
                    continue;
                }
            }

            if (c == '[')
            {
                int close = text.IndexOf(']', i);
                if (close > i)
                {
                    // Tags are trimmed and case-insensitive, so "[ B ]" turns bold on.
                    string tag = text.Substring(i + 1, close - i - 1).Trim().ToLowerInvariant();
                    bool consumed = true;
                    switch (tag)
                    {
                        case "b":  bold = true;    break;
                        case "/b": bold = false;   break;
                        case "i":  italic = true;  break;
                        case "/i": italic = false; break;
                        case "u":  underline = true;  break;
                        case "/u": underline = false; break;
                        default: consumed = false; break;
                    }
                    if (consumed) { i = close + 1; continue; }
                }
                // An unknown tag or an unclosed '[' emits just the '[' and continues after it, so
                // the rest of "[x]" is drawn as plain text.
                runs.Add(("[", baseSize, Cur())); i++; continue;
            }

            // Plain text runs up to the next '{' or '[', or to the end of the line.
            int nextBrace = text.IndexOf('{', i);
            if (nextBrace < 0) nextBrace = int.MaxValue;
            int nextTag = text.IndexOf('[', i);
            if (nextTag < 0) nextTag = int.MaxValue;
            int next = Math.Min(nextBrace, nextTag);
            if (next == int.MaxValue) next = text.Length;
            if (next <= i) { i++; continue; }
            runs.Add((text.Substring(i, next - i), baseSize, Cur()));
            i = next;
        }

        // A line with nothing to draw still returns the base font height, so blank lines advance
        // y.
        if (runs.Count == 0)
        {
            using var em = MakeFont(t.FontFamily, baseSize, FontStyle.Regular);
            return em.GetHeight(g);
        }

        // Bottom alignment puts every baseline at y plus the largest ascent: ascents of 3 and 5 mm
        // at y=10 draw runs at 12 and 10. Otherwise each run moves down by maxCap minus its cap
        // top, so capital tops line up.
        bool baseline = line.VAlign == QslVAlign.Bottom;

        var fonts     = new Font[runs.Count];
        float[] asc   = new float[runs.Count];
        float[] caps  = new float[runs.Count];
        float maxAsc = 0f, maxH = 0f, maxCap = 0f;
        for (int ri = 0; ri < runs.Count; ri++)
        {
            var font = MakeFont(t.FontFamily, runs[ri].Size, runs[ri].Style);
            fonts[ri] = font;
            asc[ri]   = AscentOf(g, font);
            caps[ri]  = baseline ? 0 : CapTopOf(g, font);
            if (asc[ri]  > maxAsc) maxAsc = asc[ri];
            if (font.GetHeight(g) > maxH)  maxH   = font.GetHeight(g);
            if (caps[ri] > maxCap) maxCap = caps[ri];
        }

        float blockMax = y + maxAsc;
        float cx = x;
        for (int ri = 0; ri < runs.Count; ri++)
        {
            float drawY = baseline ? blockMax - asc[ri]
                                   : y + (maxCap - caps[ri]);
            DrawAt(g, runs[ri].Text, fonts[ri], brush, cx, drawY);
            // Each run advances x by its measured width, and trailing spaces count because of Sf.
            cx += WidthMm(g, runs[ri].Text, fonts[ri]);
        }
        foreach (var font in fonts) font.Dispose();

        // Returns the tallest run's height, which the caller uses to advance to the next line.
        return maxH;
    }

    public static List<string> PaperNames(string printerName)
    {
        // An invalid printer or any exception gives an empty list, and blank paper names are
        // skipped.
        var list = new List<string>();
        try
        {
            var ps = new PrinterSettings { PrinterName = printerName };
            if (ps.IsValid)
                foreach (PaperSize p in ps.PaperSizes)
                    if (!string.IsNullOrWhiteSpace(p.PaperName)) list.Add(p.PaperName);
        }
        catch { }
        return list;
    }

    public static List<string> PaperSources(string printerName)
    {
        // Works the same way as PaperNames, but lists the paper source names.
        var list = new List<string>();
        try
        {
            var ps = new PrinterSettings { PrinterName = printerName };
            if (ps.IsValid)
                foreach (PaperSource src in ps.PaperSources)
                    if (!string.IsNullOrWhiteSpace(src.SourceName)) list.Add(src.SourceName);
        }
        catch { }
        return list;
    }

    static void ApplyDevMode(PrintDocument doc, QslLabelTemplate t, string printerName)
    {
        // A stored device mode is applied only when it was saved for this printer name (compared
        // case-insensitively).
        if (string.IsNullOrEmpty(t.DevModeBase64)) return;
        if (!string.Equals(t.DevModePrinter, printerName, StringComparison.OrdinalIgnoreCase)) return;

        try
        {
            byte[] bytes = Convert.FromBase64String(t.DevModeBase64);
            // The decoded bytes go into unmanaged memory for SetHdevmode, and the finally block
            // frees it after both settings objects have taken it. Bad Base64 or a failed call
            // leaves the printer defaults in place.
            var hGlobal = System.Runtime.InteropServices.Marshal.AllocHGlobal(bytes.Length);
            try
            {
                System.Runtime.InteropServices.Marshal.Copy(bytes, 0, hGlobal, bytes.Length);
                doc.PrinterSettings.SetHdevmode(hGlobal);
                doc.DefaultPageSettings.SetHdevmode(hGlobal);
            }
            finally
            {
                System.Runtime.InteropServices.Marshal.FreeHGlobal(hGlobal);
            }
        }
        catch { }
    }

    static void ApplyPaperSource(PrintDocument doc, string sourceName)
    {
        if (string.IsNullOrWhiteSpace(sourceName)) return;
        try
        {
            // The first source whose name matches case-insensitively is used; no match leaves the
            // default source.
            foreach (PaperSource src in doc.PrinterSettings.PaperSources)
            {
                if (string.Equals(src.SourceName, sourceName, StringComparison.OrdinalIgnoreCase))
                {
                    doc.DefaultPageSettings.PaperSource = src;
                    return;
                }
            }
        }
        catch { }
    }

    /// <summary>
    /// GenericTypographic drops GDI+'s extra text padding, MeasureTrailingSpaces counts padding
    /// spaces from Pad, and NoWrap keeps each run on one line; the same format is used for drawing
    /// and measuring.
    /// </summary>
    static readonly StringFormat Sf = new(StringFormat.GenericTypographic) { FormatFlags = StringFormatFlags.MeasureTrailingSpaces | StringFormatFlags.NoWrap };

    public static (float W, float H) PaperSizeMm(string printerName, string paperName)
    {
        try
        {
            var ps = new PrinterSettings { PrinterName = printerName };
            if (ps.IsValid)
                foreach (PaperSize p in ps.PaperSizes)
                    if (string.Equals(p.PaperName, paperName, StringComparison.OrdinalIgnoreCase))
                        return ((float)(p.Width * 0.254), (float)(p.Height * 0.254));
        }
        catch { }

        // When the printer has no matching paper, the size is chosen by the name's leading digits,
        // with the first size as the default.
        return paperName switch
        {
            var n when n.StartsWith("11354") => (57.2f, 31.8f),
            var n when n.StartsWith("30252") => (27.7f, 88.9f),
            _ => (57.2f, 31.8f),
        };
    }

    public static (float W, float H) DisplaySizeMm(string printerName, QslLabelTemplate t)
    {
        var (pw, ph) = PaperSizeMm(printerName, t.PaperName);
        // The display size is the physical paper size with width and height swapped when the
        // template rotates.
        return t.Rotate90 ? (ph, pw) : (pw, ph);
    }

    public static Bitmap RenderPreview(QslLabelTemplate t, QslLabelUnit unit, AppSettings s,
        string printerName, int dpi = 300, bool showMargins = false)
    {
        var (dispW, dispH) = DisplaySizeMm(printerName, t);
        // For example, 57.2 mm at 300 dpi is 675.6 px, which rounds to 676; the Math.Max keeps
        // each dimension at least 1 px.
        int pxW = Math.Max(1, (int)Math.Round(dispW / 25.4 * dpi));
        int pxH = Math.Max(1, (int)Math.Round(dispH / 25.4 * dpi));

        var bmp = new Bitmap(pxW, pxH);
        // Setting the resolution makes millimetre page units map to the intended dpi on this
        // bitmap.
        bmp.SetResolution(dpi, dpi);

        var (physW, physH) = PaperSizeMm(printerName, t.PaperName);
        using var g = Graphics.FromImage(bmp);
        g.Clear(Color.White);
        // The bitmap is already in display orientation, so rotation is skipped; RenderLabel still
        // swaps physW and physH, so the label fills the bitmap.
        RenderLabel(g, t, unit, s, physW, physH, applyRotation: !t.Rotate90);

        if (showMargins)
        {
            // The transform is reset so the margin bands are drawn in plain display millimetres.
            g.ResetTransform();
            g.PageUnit = GraphicsUnit.Millimeter;
            var (left, top, right, bottom) = HardMarginsDisplayMm(printerName, t);
            DrawMarginBands(g, dispW, dispH, left, top, right, bottom);
        }
        // The caller owns the returned bitmap and must dispose it.
        return bmp;
    }

    public static (float Left, float Top, float Right, float Bottom) HardMarginsDisplayMm(
        string printerName, QslLabelTemplate t)
    {
        var (pw, ph) = PaperSizeMm(printerName, t.PaperName);
        float l = 0, tt = 0, r = 0, b = 0;
        try
        {
            var ps = new PrinterSettings { PrinterName = printerName };
            if (ps.IsValid)
            {
                var pgs = new PageSettings(ps);
                foreach (PaperSize p in ps.PaperSizes)
                    if (string.Equals(p.PaperName, t.PaperName, StringComparison.OrdinalIgnoreCase))
                    { pgs.PaperSize = p; break; }
                // PrintableArea is in hundredths of an inch; the right and bottom margins are the
                // paper size minus the far edges of that area, clamped at 0.
                var area = pgs.PrintableArea;
                l  = Math.Max(0, area.X * 0.254f);
                tt = Math.Max(0, area.Y * 0.254f);
                r  = Math.Max(0, pw - (area.X + area.Width)  * 0.254f);
                b  = Math.Max(0, ph - (area.Y + area.Height) * 0.254f);
            }
        }
        catch { return (0, 0, 0, 0); }

        // When the template rotates, the four physical margins are reordered into display
        // orientation; any failure gives zero margins.
        return t.Rotate90 ? (tt, l, b, r) : (l, tt, r, b);
    }

    static void DrawMarginBands(Graphics g, float wmm, float hmm,
        float left, float top, float right, float bottom)
    {
        using var hatch = new System.Drawing.Drawing2D.HatchBrush(
            System.Drawing.Drawing2D.HatchStyle.ForwardDiagonal,
            Color.FromArgb(110, 220, 40, 40), Color.Transparent);

        // Semi-transparent hatched bands are drawn only for margins above 0.01 mm.
        if (left > 0.01f)   g.FillRectangle(hatch, 0, 0, left, hmm);
        if (right > 0.01f)  g.FillRectangle(hatch, wmm - right, 0, right, hmm);
        if (top > 0.01f)    g.FillRectangle(hatch, 0, 0, wmm, top);
        if (bottom > 0.01f) g.FillRectangle(hatch, 0, hmm - bottom, wmm, bottom);

        float innerW = Math.Max(0, wmm - left - right);
        float innerH = Math.Max(0, hmm - top - bottom);
        using var pen = new Pen(Color.FromArgb(200, 210, 30, 30), 0.18f);
        // The printable rectangle is outlined only when some area remains inside the margins.
        if (innerW > 0 && innerH > 0)
            g.DrawRectangle(pen, left, top, innerW, innerH);
    }

    public static int Print(IReadOnlyList<QslLabelUnit> units, QslLabelTemplate t,
        AppSettings s, string printerName)
    {
        // An empty list returns 0 without touching the printer; an unknown printer throws.
        if (units.Count == 0) return 0;
        var doc = new PrintDocument();
        doc.PrinterSettings.PrinterName = printerName;
        if (!doc.PrinterSettings.IsValid)
            throw new InvalidOperationException($"Printer '{printerName}' is not available.");
        doc.DocumentName = "ShackAssistant QSL labels";

        // The device mode is applied first, so the paper size and source chosen afterwards
        // override it.
        ApplyDevMode(doc, t, printerName);

        PaperSize? chosen = null;
        foreach (PaperSize pz in doc.PrinterSettings.PaperSizes)
            if (string.Equals(pz.PaperName, t.PaperName, StringComparison.OrdinalIgnoreCase))
            { chosen = pz; break; }
        if (chosen is not null) doc.DefaultPageSettings.PaperSize = chosen;
        ApplyPaperSource(doc, t.PaperSource);

        // Portrait orientation and zero margins are forced because any rotation is done inside
        // RenderLabel. StandardPrintController shows no status dialog.
        doc.DefaultPageSettings.Landscape = false;
        doc.DefaultPageSettings.Margins   = new Margins(0, 0, 0, 0);
        doc.PrintController = new StandardPrintController();

        float pw, ph;
        // The matched paper supplies the size directly; otherwise PaperSizeMm falls back to the
        // name-based size.
        if (chosen is not null) { pw = (float)(chosen.Width * 0.254); ph = (float)(chosen.Height * 0.254); }
        else (pw, ph) = PaperSizeMm(printerName, t.PaperName);

        var (ox, oy) = PrintableOriginMm(printerName, t.PaperName);

        int idx = 0;
        doc.PrintPage += (_, e) =>
        {
            var gfx = e.Graphics!;
            gfx.PageUnit = GraphicsUnit.Millimeter;
            // The page origin lies at the printable-area corner, so the label is shifted back by
            // the hard margin, applied after existing transforms, to start at the paper corner;
            // for example, ox=1.5 moves everything 1.5 mm left.
            gfx.TranslateTransform(-ox, -oy, System.Drawing.Drawing2D.MatrixOrder.Append);
            RenderLabel(gfx, t, units[idx], s, pw, ph);
            // idx is captured across PrintPage calls, so each page renders the next unit until the
            // last one.
            e.HasMorePages = ++idx < units.Count;
        };
        doc.Print();
        return units.Count;
    }

    static (float X, float Y) PrintableOriginMm(string printerName, string paperName)
    {
        try
        {
            var ps = new PrinterSettings { PrinterName = printerName };
            if (ps.IsValid)
            {
                var pgs = new PageSettings(ps);
                foreach (PaperSize p in ps.PaperSizes)
                    if (string.Equals(p.PaperName, paperName, StringComparison.OrdinalIgnoreCase))
                    {
                        pgs.PaperSize = p;
                        break;
                    }
                // The same paper lookup as HardMarginsDisplayMm is used, but only the printable
                // area's left and top offsets are returned, in millimetres; failures give (0, 0).
                var area = pgs.PrintableArea;
                return (Math.Max(0, area.X * 0.254f), Math.Max(0, area.Y * 0.254f));
            }
        }
        catch { }
        return (0, 0);
    }

    /// <summary>
    /// Lists every token ResolveToken recognises, paired with a description.
    /// </summary>
    public static readonly (string Token, string Description)[] AvailableTokens =
    {
        ("{CALL}",        "Worked callsign"),
        ("{QSL_VIA}",     "QSL route / manager callsign (Call size)"),
        ("{QSL_VIA_TAG}", "QSL route as \" via: CALL\" — CALL in Call size, blank if unused"),
        ("{NAME}",        "Operator name"),
        ("{COUNTRY}",     "Country / DXCC"),
        ("{LOCATOR}",     "Worked locator"),
        ("{DATE}",        "QSO date"),
        ("{TIME}",        "QSO time (UTC, HH:mm)"),
        ("{BAND}",        "Band"),
        ("{FREQ}",        "Frequency"),
        ("{MODE}",        "Mode"),
        ("{SUBMODE}",     "Submode"),
        ("{RST_SENT}",    "RST sent"),
        ("{RST_RCVD}",    "RST received"),
        ("{COMMENT}",     "Comment"),
        ("{STX}",         "Sent exchange"),
        ("{SRX}",         "Received exchange"),
        ("{SATELLITE}",   "Satellite"),
        ("{PROP}",        "Propagation"),
        ("{MYCALL}",      "My callsign"),
        ("{MYOP}",        "My operator"),
        ("{MYLOCATOR}",   "My locator"),
        ("{MYLOCATION}",  "My location"),
    };
}
