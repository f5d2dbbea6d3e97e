namespace ShackAssistant.Forms;

using System.Linq;
using ShackAssistant.Helpers;
using ShackAssistant.Helpers.Audio.Bleeps;

/// <summary>One programmatically drawn scroll surface for the 'Bleeps' receive and send panels.
/// Rather than one control per line, every line is measured and word wrapped once per layout
/// rather than once per paint, and paints draw only the visible window.
///
/// Every entry shows its time, callsign and text. Hovering one shows what is known about it, mine
/// or heard; clicking a callsign calls that station, and a right click offers the station's
/// colour, a ping and copying.</summary>
internal sealed class ChatView : Control
{
    private readonly AppSettings _settings;
    private readonly List<Entry> _entries = new();
    private readonly List<Entry> _waiting = new();   // queued messages, drawn greyed below everything with their place in the queue
    private readonly VScrollBar _sb = new() { Dock = DockStyle.Right };
    private readonly ToolTip _tip = new() { InitialDelay = 300, AutoPopDelay = 15000 };
    private readonly Dictionary<string, Color> _colours = new(StringComparer.OrdinalIgnoreCase);
    private long _own = -1;

    // -------- palette: in light mode every colour is dark enough to read on the light
    // background; in dark mode every colour is light enough to read on the dark background. --------
    public static readonly Color[] LightPalette =
    {
        Color.FromArgb(0, 92, 175),  Color.FromArgb(176, 40, 30),  Color.FromArgb(15, 105, 45),
        Color.FromArgb(130, 50, 160), Color.FromArgb(140, 75, 0),   Color.FromArgb(0, 104, 110),
        Color.FromArgb(170, 30, 110), Color.FromArgb(70, 85, 20),   Color.FromArgb(40, 60, 140),
        Color.FromArgb(120, 60, 40),
    };

    public static readonly Color[] DarkPalette =
    {
        Color.FromArgb(110, 180, 255), Color.FromArgb(255, 130, 115), Color.FromArgb(120, 220, 130),
        Color.FromArgb(205, 150,255), Color.FromArgb(255, 190, 90),   Color.FromArgb(90, 215, 215),
        Color.FromArgb(255, 130,200), Color.FromArgb(200, 215, 110),  Color.FromArgb(150, 170,255),
        Color.FromArgb(225, 175,140),
    };

    public static Color OwnLight = Color.FromArgb(60, 60, 60);
    public static Color OwnDark = Color.FromArgb(200, 200, 200);

    // Logical pixels to device pixels at the control's current DPI.
    private int Px(int logical) => LogicalToDeviceUnits(logical);

    public Action<string>? CallClicked;
    public Action<string>? PingCall;      // right click: one packet, is this station on
    public Action<double>? TxNear;        // right click: transmit next to here
    public Action<int>? NewBelow;
    public Action<int>? RemoveWaiting;    // take a waiting entry out of the queue
    private int _newBelow;
    private Font _font, _bold;
    private int _fontDpi;
    private int _total;
    private object? _tipFor;   // what the tooltip is currently about, so it does not blink on every mouse move
    private bool _mono;
    /// <summary>
    /// Only the values "call" and "end" show anything; any other value hides the figure.
    /// </summary>
    private string _showHz = "hidden", _showDb = "hidden";
    private string _fmtHz = "hz", _fmtDb = "db";

    public ChatView(AppSettings settings)
    {
        _settings = settings;
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint
            | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint, true);
        Controls.Add(_sb);
        _sb.Scroll += (_, _) => { if (AtEnd) { _newBelow = 0; NewBelow?.Invoke(0); } Invalidate(); };
        // One wheel notch is a delta of 120 and scrolls three lines. A smaller delta scrolls
        // in proportion.
        MouseWheel += (_, e) => ScrollBy(-e.Delta * 3 * LineH / 120);
        MakeFonts();
        ReloadOptions();
    }

    /// <summary>Fonts at the monitor's current DPI.</summary>
    private void MakeFonts()
    {
        if (_fontDpi == DeviceDpi && _font != null) { return; }
        _fontDpi = DeviceDpi;
        var old = _font;
        var oldBold = _bold;
        // The size is in pixels: 10 points at the monitor DPI. At 96 DPI that is about 13.3 px; at
        // 144 DPI it is 20 px.
        _font = new Font("Arial", 10f * DeviceDpi / 72, FontStyle.Regular, GraphicsUnit.Pixel);
        _bold = new Font("Arial", 10f * DeviceDpi / 72, FontStyle.Bold, GraphicsUnit.Pixel);
        // The old fonts are disposed only after the new ones exist, so _font never points at a
        // disposed font.
        old?.Dispose();
        oldBold?.Dispose();
    }

    // Mono's controls never change DPI, so nothing calls this there.
    protected void OnDpiChangedAfterParent(EventArgs e)
    {
        MakeFonts();
        // This is read before Relayout for the same reason: the new fonts change every height.
        bool atEnd = AtEnd;
        Relayout();
        if (atEnd) { ScrollToEnd(); }
        Invalidate();
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // The handle may be created at a DPI other than the one the constructor saw.
        if (_fontDpi != DeviceDpi) { MakeFonts(); Relayout(); }
    }

    // --------------------------------------------------------------- view state

    private int LineH => (int)Math.Ceiling(_font.GetHeight()) + Px(2);
    /// <summary>
    /// WinForms lets a scroll bar reach only Maximum - LargeChange + 1, so that is the true bottom.
    /// Being within 2 pixels of it still counts as at the end. With 1000 px of content in a 300 px
    /// view, the bottom is 701, so any value from 699 up is at the end.
    /// </summary>
    private bool AtEnd => _sb.Value >= Math.Max(0, _sb.Maximum - _sb.LargeChange + 1) - 2;

    /// <summary>Reread the checked presentation options (3.57, 3.58). Called when settings change.</summary>
    public void ReloadOptions()
    {
        _showHz = _settings.Get("bleeps", "show_hz", "hidden");
        _showDb = _settings.Get("bleeps", "show_db", "hidden");
        _fmtHz = _settings.Get("bleeps", "fmt_hz", "hz");
        _fmtDb = _settings.Get("bleeps", "fmt_db", "db");
        _mono = _settings.Get("bleeps", "colours", "colours").Equals("mono", StringComparison.OrdinalIgnoreCase);
        Relayout();
        Invalidate();
    }

    /// <summary>The colour a callsign is drawn in, read in the current theme (3.58).</summary>
    public Color ColourOf(string? call)
    {
        bool dark = AppTheme.IsDark;
        // This returns before any settings are touched, so in mono no station is handed a colour.
        // Otherwise the first paint of an unseen call assigns and stores one.
        if (_mono) { return ForeColor; }
        if (string.IsNullOrEmpty(call))
        {
            // kept apart from the palette, because teal sits in it and reads as a call
            return dark ? Color.FromArgb(170, 170, 170) : Color.FromArgb(110, 110, 110);
        }
        // the colour is chosen once, in rotation, and kept with the station
        if (!int.TryParse(_settings.Get("bleeps", "colour_" + call!.ToUpperInvariant(), ""), out int idx))
        {
            // The stored counter never exceeds the palette length, because it is written back as
            // idx + 1. When it reaches 10 it reads as 0 on the next new station.
            idx = _settings.GetInt("bleeps", "next_colour", 0) % LightPalette.Length;
            _settings.Set("bleeps", "colour_" + call.ToUpperInvariant(), idx);
            _settings.Set("bleeps", "next_colour", idx + 1);
        }
        var pal = dark ? DarkPalette : LightPalette;
        // The second modulo turns a negative stored index into a valid one, so -3 becomes 7 with
        // ten colours. One index picks the same slot in either palette, which is why
        // LightPalette.Length is used for both when rotating.
        return pal[((idx % pal.Length) + pal.Length) % pal.Length];
    }

    private void SetColour(string call, int idx)
    {
        _settings.Set("bleeps", "colour_" + call.ToUpperInvariant(), idx);
        Invalidate();
    }

    // -------------------------------------------------------------- data in

    /// <summary>Upsert by id: a new id is added, a known one is replaced. Entries are kept in time
    /// order, at most 1000 of them. At the end the view follows; otherwise the number of new lines
    /// below is reported.</summary>
    public void Upsert(IReadOnlyList<Entry> list)
    {
        // This is read before the list changes, because Relayout moves Maximum and AtEnd would
        // then answer for the new layout.
        bool atEnd = AtEnd;
        bool added = false;
        foreach (var e in list)
        {
            int i = _entries.FindIndex(x => x.Id == e.Id);
            if (i < 0) { _entries.Add(e); added = true; }
            else { _entries[i] = e; }
        }
        // List.Sort is not stable, so entries with equal times may swap places between updates.
        _entries.Sort((a, b) => a.Utc.CompareTo(b.Utc));
        // Trimming after the sort drops the oldest by time, not the first added. Waiting entries
        // are kept apart and do not count towards the 1000.
        if (_entries.Count > 1000) { _entries.RemoveRange(0, _entries.Count - 1000); }
        Relayout();
        // The badge counts updates that added at least one entry, not the entries themselves.
        if (atEnd) { ScrollToEnd(); } else if (added) { _newBelow++; NewBelow?.Invoke(_newBelow); }
        Invalidate();
    }

    /// <summary>The waiting entries at the end, greyed, each carrying its place in the queue (3.23).
    /// Redrawn wholesale.</summary>
    public void SetWaiting(IReadOnlyList<string> texts)
    {
        bool atEnd = AtEnd;
        _waiting.Clear();
        for (int n = 0; n < texts.Count; n++)
        {
            // Queued ids count up from long.MinValue, far from the own ids counting down from -1.
            // Waiting is 1-based, and Waiting > 0 is the mark of a queued line everywhere else.
            _waiting.Add(new Entry { Id = long.MinValue + n, Utc = DateTime.UtcNow, Text = texts[n],
                Mine = true, Complete = true, Finished = true, SnrDb = double.NaN, Waiting = n + 1 });
        }
        // Queued lines are new objects on every call, so a stale _tipFor would never match again
        // anyway.
        _tipFor = null;   // forget the old line, so a numbered one under the mouse gets fresh text
        Relayout();
        // Any non-empty queue scrolls to the end, so newly queued lines come into view.
        if (atEnd || texts.Count > 0) { ScrollToEnd(); }
        Invalidate();
    }

    /// <summary>A transmission of my own appears on my own pane, with what was sent.</summary>
    public long AddOwn(string? call, string text, double hz, string speed)
    {
        // Own ids count down from -1, so each call gets a fresh one. The returned id is what
        // HeardBack later takes.
        long id = _own--;
        Upsert(new[] { new Entry { Id = id, Utc = DateTime.UtcNow, Call = call, Text = text, Complete = true,
            Finished = true, Mine = true, Hz = hz, SnrDb = double.NaN, Speed = speed } });
        return id;
    }

    /// <summary>Our own transmission as we heard it come back over our own receiver (3.35). A
    /// capture still in progress cannot overwrite one that finished.</summary>
    public void HeardBack(long id, bool finished, bool complete, double db)
    {
        var e = _entries.Find(x => x.Id == id);
        // An unknown id is ignored, including one already trimmed away. Once Echo is true, only
        // another finished capture replaces it.
        if (e == null || (e.Echo == true && !finished)) { return; }
        // Echo is null when never heard back, false while still coming in, and true once finished.
        e.Echo = finished;
        e.EchoComplete = complete;
        e.EchoDb = db;
        _tipFor = null;
        bool atEnd = AtEnd;
        Relayout();
        if (atEnd) { ScrollToEnd(); }
        Invalidate();
    }

    public void ScrollToEnd()
    {
        _sb.Value = Math.Max(0, _sb.Maximum - _sb.LargeChange + 1);
        _newBelow = 0;
        NewBelow?.Invoke(0);
        Invalidate();
    }

    private void ScrollBy(int dy)
    {
        _sb.Value = Math.Clamp(_sb.Value + dy, 0, Math.Max(0, _sb.Maximum - _sb.LargeChange + 1));
        if (AtEnd) { _newBelow = 0; NewBelow?.Invoke(0); }
        Invalidate();
    }

    // ------------------------------------------------------------- display

    public string HzText(Entry e)
        => _fmtHz == "brackets" ? $"[{e.Hz:0}]" : $"{e.Hz:0} Hz";

    public string DbText(Entry e)
    {
        if (double.IsNaN(e.SnrDb)) { return ""; }
        // at the ceiling or the floor it is recorded as being there rather than as a measurement
        if (e.SnrDb > 15) { return _fmtDb == "brackets" ? "(>15)" : "> +15 dB"; }
        if (e.SnrDb < -20) { return _fmtDb == "brackets" ? "(<-20)" : "< -20 dB"; }
        // The format gives "+3 dB" for 3.4 and "-13 dB" for -12.6; zero shows as "+0".
        return _fmtDb == "brackets" ? $"({e.SnrDb:+0;-0})" : $"{e.SnrDb:+0;-0} dB";
    }

    /// <summary>What follows the callsign, once: only when checked after the callsign.</summary>
    private string AfterCall(Entry e)
        => string.Join("  ", new[] { _showHz == "call" ? HzText(e) : null, _showDb == "call" ? DbText(e) : null }
            .Where(s => !string.IsNullOrEmpty(s)));

    /// <summary>What follows the message, once: only when checked at its end.</summary>
    private string AtEndOf(Entry e)
        => string.Join("  ", new[] { _showHz == "end" ? HzText(e) : null, _showDb == "end" ? DbText(e) : null }
            .Where(s => !string.IsNullOrEmpty(s)));

    private int TimeW => TextRenderer.MeasureText("00:00:00", _font).Width + Px(6);

    /// <summary>Enough for a long suffixed callsign.</summary>
    private int CallW => TextRenderer.MeasureText("DL/PA0ZZ/P", _bold).Width + Px(8);

    private int EmojiPx => Math.Max(10, (int)Math.Round(_font.GetHeight()));

    // The measure used by layout and paint both, so the wrap points agree with what is drawn.
    private int Measure(string s)
    {
        int w = 0;
        foreach (var (seg, emo) in BleepsEmoji.Segments(s))
        {
            // The +2 for each emoji must match DrawRich, which draws the picture 1 px in and
            // advances by EmojiPx + 2. If the two differ, wrap points drift from what is drawn. An
            // emoji with no picture is measured as text, just as it is drawn.
            w += emo && BleepsEmoji.Picture(seg, EmojiPx) != null
                ? EmojiPx + 2
                : TextRenderer.MeasureText(seg, _font,
                    new Size(0, 0), TextFormatFlags.NoPadding).Width;
        }
        return w;
    }

    /// <summary>Draws a line: emoji as real pictures where the bundle has them, text otherwise.</summary>
    private void DrawRich(Graphics g, string s, Point at, Color col)
    {
        int x = at.X;
        foreach (var (seg, emo) in BleepsEmoji.Segments(s))
        {
            var img = emo ? BleepsEmoji.Picture(seg, EmojiPx) : null;
            if (img != null)
            {
                // The picture is centred in the line without the 2 px gap, and never placed above
                // the line top.
                g.DrawImage(img, new Rectangle(x + 1, at.Y + Math.Max(0, (LineH - 2 - EmojiPx) / 2),
                    EmojiPx, EmojiPx));
                x += EmojiPx + 2;
                continue;
            }
            // NoPadding: drawn apart, segment by segment, every text run would otherwise start
            // further right of where Measure put it.
            TextRenderer.DrawText(g, seg, _font, new Point(x, at.Y), col, TextFormatFlags.NoPadding);
            x += TextRenderer.MeasureText(seg, _font,
                new Size(0, 0), TextFormatFlags.NoPadding).Width;
        }
    }

    private void Relayout()
    {
        _layout.Clear();
        int y = 0;
        int colW = TimeW + CallW;
        // The text column never drops below 80 px, so Wrap always has some width to fill.
        int textW = Math.Max(80, ClientSize.Width - _sb.Width - colW - Px(8));
        foreach (var e in _entries.Concat(_waiting))
        {
            string text = BleepsEmoji.Render(e.Text);
            string after = AfterCall(e);
            if (after.Length > 0) { text = after + "  " + text; }
            string end = AtEndOf(e);
            if (end.Length > 0) { text += "   " + end; }
            // the completion mark (3.8, 3.36)
            text += Mark(e);
            var lines = Wrap(text, textW);
            // Each entry is its wrapped lines plus a 2 px gap. Three lines at LineH 18 give 56 px,
            // and an empty text still takes one line.
            int h = Math.Max(1, lines.Count) * LineH + 2;
            // the call is a target to click, and only the call cell is (also 3.36)
            var hot = new Rectangle(TimeW, y, CallW, LineH);
            _layout.Add((e, y, h, hot, lines));
            y += h;
        }
        _total = y;
        _sb.Minimum = 0;
        // Maximum is the full content height and LargeChange is the view height. Together they
        // make the scroll value a pixel offset into the content, which OnPaint and Hit both rely
        // on.
        _sb.Maximum = Math.Max(0, _total);   // the extent of what is scrolled
        _sb.LargeChange = Math.Max(1, ClientSize.Height);
        _sb.SmallChange = LineH;
        // After content shrinks or the view grows, the old value may lie past the new bottom, so
        // it is pulled back.
        if (_sb.Value > Math.Max(0, _sb.Maximum - _sb.LargeChange + 1))
        {
            _sb.Value = Math.Max(0, _sb.Maximum - _sb.LargeChange + 1);
        }
    }

    private static string Mark(Entry e)
    {
        if (e.Waiting > 0) { return ""; }   // the number is the whole tell
        if (!e.Mine)
        {
            // 3.53: an incomplete station line is marked where it is seen, the same way our own
            // line is.
            return e.Finished ? (e.Complete ? "  ✓" : "  ⚠") : " …";
        }
        return e.Echo switch
        {
            // Both are checked the same for us and for the station: complete and checked, or a
            // miss that a clean re-send may clear (3.11).
            null => "",
            false => "  ↩ …",
            true => e.EchoComplete ? "  ↩ ✓" : "  ↩ ⚠",
        };
    }

    private List<string> Wrap(string s, int width)
    {
        var lines = new List<string>();
        // Each paragraph yields at least one line, so a blank one still takes a line.
        foreach (var par in s.Replace("\r", "").Split('\n'))
        {
            var words = par.Split(' ');
            string cur = "";
            foreach (var w in words)
            {
                var test = cur.Length == 0 ? w : cur + " " + w;
                // The first word always goes on an empty line, even when it is too wide.
                if (Measure(test) <= width || cur.Length == 0)
                {
                    if (cur.Length == 0 && Measure(test) > width)
                    {
                        // a word longer than the line, broken between emoji
                        string piece = "";
                        foreach (var el in BleepsEmoji.Elements(w))
                        {
                            // A piece is never left empty before adding, so a single element wider
                            // than the line still goes in alone and the loop always advances.
                            if (Measure(piece + el) > width && piece.Length > 0) { lines.Add(piece); piece = ""; }
                            piece += el;
                        }
                        // The last piece of a broken word stays open, so following words may join
                        // it.
                        cur = piece;
                    }
                    else { cur = test; }
                }
                else
                {
                    lines.Add(cur);
                    cur = w;
                }
            }
            lines.Add(cur);
        }
        return lines;
    }

    // ------------------------------------------------------------- painting

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        bool atEnd = AtEnd;
        Relayout();
        if (atEnd) { ScrollToEnd(); }
    }

    protected override void OnFontChanged(EventArgs e)
    {
        base.OnFontChanged(e);
        Relayout();
    }

    protected override void OnPaint(PaintEventArgs pe)
    {
        var g = pe.Graphics;
        g.Clear(AppTheme.Field);
        int first = _sb.Value;
        int lh = LineH;
        int colW = TimeW + CallW;
        var dim = AppTheme.IsDark ? Color.FromArgb(150, 150, 150) : Color.FromArgb(110, 110, 110);
        foreach (var (e, y, h, _, lines) in _layout)
        {
            int sy = y - first;
            // Entries wholly above or below the view are skipped, so paint cost follows the
            // window, not the list.
            if (sy + h < 0 || sy > ClientSize.Height) { continue; }
            // Mine in their agreed pair; the other station in its own colour.
            Color col = e.Mine ? (AppTheme.IsDark ? OwnDark : OwnLight) : ColourOf(e.Call);
            // Mono overrides both the own pair and station colours.
            if (_mono) { col = AppTheme.IsDark ? Color.Gainsboro : Color.Black; }
            if (e.Waiting > 0)
            {
                TextRenderer.DrawText(g, "waiting", _font, new Point(Px(2), sy), dim, TextFormatFlags.NoPadding);
                TextRenderer.DrawText(g, $"#{e.Waiting}", _bold,
                    new Point(TimeW, sy), dim, TextFormatFlags.NoPadding);
                for (int k = 0; k < lines.Count; k++) { DrawRich(g, lines[k], new Point(colW, sy + k * lh), dim); }
                continue;
            }
            TextRenderer.DrawText(g, e.Utc.ToString("HH:mm:ss"), _font, new Point(Px(2), sy), dim, TextFormatFlags.NoPadding);
            TextRenderer.DrawText(g, e.Call ?? "?", _bold,
                new Point(TimeW, sy), col, TextFormatFlags.NoPadding);
            for (int k = 0; k < lines.Count; k++)
            {
                DrawRich(g, lines[k], new Point(colW, sy + k * lh), col);
            }
        }
    }

    private (Entry, Rectangle, int, int)? Hit(Point p)
    {
        // This turns view coordinates into content coordinates, the ones stored in _layout.
        int gy = p.Y + _sb.Value;
        foreach (var (e, y, h, hot, _) in _layout)
        {
            if (gy >= y && gy < y + h)
            {
                // The hot zone is the call cell, moved into view coordinates.
                var r = new Rectangle(hot.X, hot.Y - _sb.Value, hot.Width, hot.Height);
                return (e, r, y, h);
            }
        }
        return null;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        var hit = Hit(e.Location);
        object? key = hit?.Item1;
        // Entries are compared by reference. Upsert stores the object it is given, so a replaced
        // entry gets a fresh tooltip.
        if (key == _tipFor) { return; }
        _tipFor = key;
        if (hit is not { } found) { _tip.SetToolTip(this, null); return; }
        var (ent, hot, _, _) = found;
        if (ent.Waiting > 0)
        {
            _tip.SetToolTip(this, (ent.Waiting == 1
                    ? "Waiting: goes out as soon as the message on the air is done"
                    : $"Waiting: number {ent.Waiting} in the queue")
                + "\nRight-click: take it out of the queue. Stop (Esc) empties the whole queue.");
            Cursor = Cursors.Default;   // the hand cursor promises a click, and nothing is one
            return;
        }
        string detail = ent.Mine
            ? $"Sent on {HzText(ent)}, {ent.Speed}"
              + (ent.Echo is null ? ""
                : "\nHeard back on your own receiver (full duplex)"
                  + (ent.Echo == false ? ", still coming in"
                    : ent.EchoComplete ? ": ✓ complete and checked" : ": ⚠ something was missed")
                  + (double.IsNaN(ent.EchoDb) ? "" : $", {ent.EchoDb:+0;-0} dB"))
            : $"{HzText(ent)}" + (DbText(ent).Length > 0 ? $", {DbText(ent)}" : "")
              + $", {ent.Speed}"
              + $"\nStarted {ent.Utc:HH:mm:ss} UTC"
              + (ent.Length > TimeSpan.Zero ? $", {ent.Length.TotalSeconds:0} s" : "")
              + (ent.Late ? "\nCame in halfway: no call, the text cannot be checked"
                : !ent.Finished ? "\nStill coming in"
                : ent.Complete ? "\n✓ complete and checked" : "\n⚠ something was missed");
        _tip.SetToolTip(this, detail);
        Cursor = hot.Contains(e.Location) && ent.Call != null && !ent.Mine
            ? Cursors.Hand : Cursors.Default;
    }

    protected override void OnMouseClick(MouseEventArgs e)
    {
        base.OnMouseClick(e);
        if (Hit(e.Location) is not { } found) { return; }
        var (en, hot, _, _) = found;
        if (en.Waiting > 0)
        {
            if (e.Button != MouseButtons.Right) { return; }
            // Taking a message out of the queue is the one edit the wait allows (3.23), with
            // everything behind it moving up a number.
            var menu0 = new ContextMenuStrip();
            // The 0-based queue index is taken when the menu opens.
            int idxW = en.Waiting - 1;
            menu0.Items.Add("Remove from the queue", null, (_, _) => RemoveWaiting?.Invoke(idxW));
            // Queued text is copied as typed; the received-line copy below renders emoji first.
            menu0.Items.Add("Copy text", null, (_, _) => { if (en.Text.Length > 0) { Clipboard.SetText(en.Text); } });
            menu0.Show(this, e.Location);
            return;
        }
        if (e.Button == MouseButtons.Left && hot.Contains(e.Location) && en.Call != null && !en.Mine)
        {
            CallClicked?.Invoke(en.Call);
        }
        if (e.Button == MouseButtons.Right)
        {
            // 3.58: the colour one station is drawn in, here where the colour shows,
            // rather than a setting away where it does not.
            var menu = new ContextMenuStrip();
            menu.Items.Add($"TX next to this station ({en.Hz + 100:0} Hz)", null,
                (_, _) => TxNear?.Invoke(en.Hz));
            if (en.Call != null && !en.Mine)
            {
                var colours = new ToolStripMenuItem("Colour for " + en.Call);
                var pal = AppTheme.IsDark ? DarkPalette : LightPalette;
                for (int k = 0; k < pal.Length; k++)
                {
                    int idx = k;
                    var sw = new Bitmap(16, 16);
                    using (var sg = Graphics.FromImage(sw)) { sg.Clear(pal[k]); }
                    colours.DropDownItems.Add($"Colour {k + 1}", sw, (_, _) => SetColour(en.Call, idx));
                }
                menu.Items.Add(colours);
                menu.Items.Add("Ping " + en.Call, null, (_, _) => PingCall?.Invoke(en.Call));
                // Call is known to be non-null inside this branch.
                menu.Items.Add("Copy call " + en.Call, null, (_, _) => Clipboard.SetText(en.Call!));
            }
            menu.Items.Add("Copy text", null, (_, _) =>
            {
                // What is seen is what is copied (3.14).
                if (en.Text.Length > 0) { Clipboard.SetText(BleepsEmoji.Render(en.Text)); }
            });
            menu.Show(this, e.Location);
        }
    }

    /// <summary>Wrapped lines per entry, measured once per layout rather than per paint. Laid out
    /// again on resize, font change and every update; a scroll only hit-tests and draws.</summary>
    private readonly List<(Entry e, int y, int h, Rectangle hot, List<string> lines)> _layout = new();

    /// <summary>One line of the conversation, received or sent.</summary>
    public sealed class Entry
    {
        public required long Id;
        public DateTime Utc;
        public string? Call;
        public bool Complete;
        public bool Finished;
        public bool Mine;
        public bool Late;
        public double Hz;
        /// <summary>
        /// NaN means no measurement, and DbText then returns an empty string.
        /// </summary>
        public double SnrDb;
        public bool? Echo;
        public bool EchoComplete;
        public TimeSpan Length;
        /// <summary>
        /// Zero for ordinary lines; otherwise the 1-based place in the queue.
        /// </summary>
        public int Waiting;
        public string Text = "";
        /// <summary>
        /// NaN leaves the level out of the tooltip.
        /// </summary>
        public double EchoDb = double.NaN;
        public string Speed = "Normal";
    }
}
