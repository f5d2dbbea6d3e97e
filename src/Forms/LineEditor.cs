/*
 * Edits a caller-supplied list of QslLine objects in place: a listbox mirrors the list, and a
 * detail pane below it shows the selected line's fields. Handlers on the detail controls go
 * through Edit, which changes the selected line, refreshes its list entry and calls the owner's
 * callback. Reload and LoadDetail copy the model into the controls with _busy set, so the change
 * events those writes raise are ignored. The detail pane is laid out by DetailRows.Stack and sized
 * by DetailRows.Fit, and refitting is deferred through BeginInvoke on resize, font change and
 * handle creation. Bind attaches the list; until it is called, edits go to an empty private list.
 */
using ShackAssistant.Helpers;

namespace ShackAssistant.Forms;

// Editor for one list of QslLines: a listbox of lines with Add/Remove/Up/Down, plus the selected
// line open for editing — its text (free text + {tokens}), bold, font size, alignment — and, for
// markup, inline Format ▾ (bold/italic/underline wrapped round the selection) and Insert field ▾
// (the label-data tokens) menus. Renders nothing; calls `_changed` whenever the model changes so
// the owner can update its live preview.
internal sealed class LineEditor
{
    public Panel Root { get; } = new();
    private readonly Action _changed;
    private readonly System.Windows.Forms.ToolTip _tips;

    private readonly ListBox _list = new() { Dock = DockStyle.Fill, IntegralHeight = false };
    private readonly TextBox _txt = new();
    private readonly CheckBox _bold = new() { Text = "Bold", AutoSize = true };
    /// <summary>
    /// The range is 0–40 because NumericUpDown.Value throws outside Minimum and Maximum, which is
    /// why LoadDetail clamps the model value before assigning it.
    /// </summary>
    private readonly NumericUpDown _size = new() { Minimum = 0, Maximum = 40, Width = 48 };
    /// <summary>
    /// Item index 0 stands for Bottom and 1 for Top; both the handler and LoadDetail rely on this
    /// mapping.
    /// </summary>
    private readonly ComboBox _valign = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 150 };
    /// <summary>
    /// After Bind this is the caller's own list, and Add, Remove and Move change it directly.
    /// </summary>
    private List<QslLine> _lines = [];
    /// <summary>
    /// While set, the list and control event handlers do nothing, so code that writes to the
    /// controls doesn't feed back into Edit or LoadDetail.
    /// </summary>
    private bool _busy;

    public LineEditor(Action changed, System.Windows.Forms.ToolTip tips)
    {
        _changed = changed;
        _tips = tips;

        const int left = 2;
        const int btnW = 110;
        const int btnH = 26;
        // The gap is in logical units; Stack scales it to device units, but the width arithmetic
        // in the Resize handler uses it unscaled.
        const int gap = 4;                                   // between field columns
        var detail = new Panel { Dock = DockStyle.Bottom, Height = 150 };
        var lblText = new Label { Text = "Text:", Location = new(left, 4), AutoSize = true };
        _txt.Location = new(left, 22); _txt.Width = 380; _txt.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        _txt.TextChanged += (_, _) => Edit(l => l.Text = _txt.Text);
        var btnInsert = new Button { Text = "Insert field ▾", Location = new(left, 50), Width = btnW, Height = btnH };
        btnInsert.Click += (_, _) => ShowTokenMenu(btnInsert);
        _bold.Location = new(122, 54);
        _bold.CheckedChanged += (_, _) => Edit(l => l.Bold = _bold.Checked);
        var lblSize = new Label { Text = "Size pt (0=base):", Location = new(196, 56), AutoSize = true };
        _size.Location = new(300, 52);
        _size.ValueChanged += (_, _) => Edit(l => l.Size = (float)_size.Value);
        var btnFormat = new Button { Text = "Format ▾", Location = new(left, 82), Width = btnW, Height = btnH };
        btnFormat.Click += (_, _) => ShowFormatMenu(btnFormat);
        var lblAlign = new Label { Text = "Align:", Location = new(124, 86), AutoSize = true };   // right of Format
        _valign.Location = new(168, 82);
        _valign.Items.AddRange(["Bottom (baseline)", "Top"]);
        // Any index other than 1, including -1, maps to Bottom.
        _valign.SelectedIndexChanged += (_, _) => Edit(l => l.VAlign = _valign.SelectedIndex == 1 ? QslVAlign.Top : QslVAlign.Bottom);
        var hint = new Label
        {
            Text = "Markup: [b]bold[/b]  [i]italic[/i]  [u]underline[/u]  - may be combined.  Align = how a small caption lines up with a big {CALL}.",
            Location = new(left, 116), AutoSize = false, Height = 32,
            ForeColor = SystemColors.GrayText
        };
        detail.Controls.AddRange([lblText, _txt, btnInsert, _bold, lblSize, _size, btnFormat, lblAlign, _valign, hint]);

        // A nested call to Layout made while it is already running returns 0 instead of stacking
        // the rows again.
        bool laying = false;
        int Layout()
        {
            if (laying) return 0;
            laying = true;
            try
            {
                // In the third row, if the four controls don't fit the pane width, Stack pins
                // _size to the right and ellipsises lblSize, or moves _size onto its own line.
                int used = DetailRows.Stack(detail, gap,
                    [lblText],
                    [_txt],
                    [btnInsert, _bold, lblSize, _size],
                    [btnFormat, lblAlign, _valign]);
                // The hint is placed after Stack rather than as a row of its own, and its bottom
                // plus the gap becomes the pane's full height.
                hint.Top = used;
                return hint.Bottom + detail.LogicalToDeviceUnits(gap);
            }
            finally
            {
                laying = false;
            }
        }

        // Layout's return value is the needed height that Fit trims to the room the window leaves.
        void FitDetail() => DetailRows.Fit(detail, Layout(), _list);

        detail.Resize += (_, _) =>
        {
            // For a pane 400 wide, _txt.Left 2 and gap 4, the text box becomes 394 wide. Because
            // _txt is anchored right, Stack treats it as stretchy.
            _txt.Width = detail.ClientSize.Width - _txt.Left - gap;
            hint.Width = detail.ClientSize.Width - hint.Left - gap;
            Layout();
        };

        // BeginInvoke needs a window handle, so before one exists the fit runs at once. Afterwards
        // it is queued and runs after the triggering event returns.
        void FitDetailAsync()
        {
            if (Root.IsHandleCreated) Root.BeginInvoke(FitDetail);
            else FitDetail();
        }

        Root.Resize += (_, _) => FitDetailAsync();
        Root.FontChanged += (_, _) => FitDetailAsync();
        Root.HandleCreated += (_, _) => FitDetailAsync();

        var bar = new Panel { Dock = DockStyle.Bottom, Height = 30 };
        var add = new Button { Text = "Add", Location = new(2, 2), Width = 60, Height = btnH };
        var remove = new Button { Text = "Remove", Location = new(66, 2), Width = 68, Height = btnH };
        var up = new Button { Text = "▲", Location = new(140, 2), Width = 34, Height = btnH };
        var down = new Button { Text = "▼", Location = new(178, 2), Width = 34, Height = btnH };
        // Reload leaves nothing selected, so the new last line is selected afterwards; that
        // selection loads it into the detail through the SelectedIndexChanged handler.
        add.Click += (_, _) => { _lines.Add(new QslLine { Text = "New line" }); Reload(); _list.SelectedIndex = _lines.Count - 1; Changed(); };
        // After the removal Reload leaves nothing selected, so the detail controls are disabled
        // and emptied.
        remove.Click += (_, _) => { if (Sel >= 0) { _lines.RemoveAt(Sel); Reload(); Changed(); } };
        up.Click += (_, _) => Move(-1);
        down.Click += (_, _) => Move(1);
        bar.Controls.AddRange([add, remove, up, down]);

        _list.SelectedIndexChanged += (_, _) => { if (!_busy) LoadDetail(); };

        _tips.Tip(_list, "The lines in this section, in print order. Select one to edit it below.");
        _tips.Tip(_txt, "The line's text — free text and/or {tokens} like {CALL}. Markup: [b]…[/b], [i]…[/i], [u]…[/u].");
        _tips.Tip(btnInsert, "Insert a data token ({CALL}, {DATE}…) at the cursor.");
        _tips.Tip(_bold, "Print this whole line in bold.");
        _tips.Tip(_size, "Text size (points) for this line. 0 = use the label's Base pt.");
        _tips.Tip(btnFormat, "Wrap the selected text in bold / italic / underline markup.");
        _tips.Tip(_valign, "How a small caption lines up next to a big {CALL}: bottom (baseline) or top.");
        _tips.Tip(add, "Add a new line.");
        _tips.Tip(remove, "Remove the selected line.");
        _tips.Tip(up, "Move the selected line up.");
        _tips.Tip(down, "Move the selected line down.");

        Root.Controls.Add(_list);
        Root.Controls.Add(bar);
        Root.Controls.Add(detail);
        FitDetail();
    }

    /// <summary>
    /// The value is -1 when no line is selected.
    /// </summary>
    private int Sel => _list.SelectedIndex;

    public void Bind(List<QslLine> lines)
    {
        _lines = lines;
        Reload();
    }

    private void Reload()
    {
        _busy = true;
        _list.Items.Clear();
        // Item i always describes _lines[i]; Edit and Move rely on this when they index both.
        foreach (var l in _lines) _list.Items.Add(Describe(l));
        _busy = false;
        // Clearing the items drops the selection, so LoadDetail shows the empty, disabled state
        // unless the caller selects an index afterwards.
        LoadDetail();
    }

    /// <summary>
    /// For Text "{CALL}", Bold true and Size 14, the entry reads "{CALL}  [B]  14pt"; a size of 0
    /// adds no suffix.
    /// </summary>
    private static string Describe(QslLine l) =>
        (string.IsNullOrEmpty(l.Text) ? "(empty)" : l.Text)
        + (l.Bold ? "  [B]" : "")
        + (l.Size > 0 ? $"  {l.Size:0}pt" : "");

    private void LoadDetail()
    {
        _busy = true;
        // Checking the upper bound keeps a stale selection index from reaching past the end of
        // _lines.
        bool any = Sel >= 0 && Sel < _lines.Count;
        _txt.Enabled = _bold.Enabled = _size.Enabled = _valign.Enabled = any;
        if (any)
        {
            var l = _lines[Sel];
            _txt.Text = l.Text;
            _bold.Checked = l.Bold;
            // A line with size 55 shows 40 here. The model keeps 55, because _busy stops
            // ValueChanged from writing the value back.
            _size.Value = Math.Clamp((decimal)l.Size, 0, 40);
            _valign.SelectedIndex = l.VAlign == QslVAlign.Top ? 1 : 0;
        }
        else
        {
            _txt.Text = "";
            _bold.Checked = false;
            _size.Value = 0;
            _valign.SelectedIndex = 0;
        }
        _busy = false;
    }

    // Apply a change to the selected line, then refresh its list entry + the preview.
    private void Edit(Action<QslLine> apply)
    {
        if (_busy || Sel < 0 || Sel >= _lines.Count) return;
        int sel = Sel;
        apply(_lines[sel]);
        _busy = true;
        // The re-selection runs with _busy set so it can't reload the detail, which would reset
        // _txt and its caret in the middle of typing.
        _list.Items[sel] = Describe(_lines[sel]);
        if (_list.SelectedIndex != sel) _list.SelectedIndex = sel;
        _busy = false;
        Changed();
    }

    private void Move(int dir)
    {
        // Moving the first line up (j = -1) or the last line down (j = Count) does nothing.
        int i = Sel, j = i + dir;
        if (i < 0 || j < 0 || j >= _lines.Count) return;
        (_lines[i], _lines[j]) = (_lines[j], _lines[i]);
        // Reload clears the selection, so the moved line is selected again at its new index.
        Reload();
        _list.SelectedIndex = j;
        Changed();
    }

    // "Insert field ▾" — pick a Field to drop in at the text cursor as a {token}.
    private void ShowTokenMenu(Control anchor)
    {
        var menu = new ContextMenuStrip();
        foreach (var (token, desc) in QslLabelPrinter.AvailableTokens)
        {
            var tk = token;
            menu.Items.Add(token + "  —  " + desc, null, (_, _) =>
            {
                if (!_txt.Enabled) return;
                // The token goes in at the caret and any selected text is kept. Setting Text
                // raises TextChanged, which stores the new text through Edit.
                int p = _txt.SelectionStart;
                _txt.Text = _txt.Text.Insert(p, tk);
                _txt.SelectionStart = p + tk.Length;
                _txt.Focus();
            });
        }
        // The menu opens just under the button's bottom-left corner.
        menu.Show(anchor, new Point(0, anchor.Height));
    }

    // "Format ▾" — wrap the selected text in a markup pair (or drop the placeholder at the cursor
    // with nothing selected, caret between the tags).
    private void ShowFormatMenu(Control anchor)
    {
        var menu = new ContextMenuStrip();
        menu.Items.Add("Bold  [b] … [/b]", null, (_, _) => Wrap("[b]", "[/b]"));
        menu.Items.Add("Italic  [i] … [/i]", null, (_, _) => Wrap("[i]", "[/i]"));
        menu.Items.Add("Underline  [u] … [/u]", null, (_, _) => Wrap("[u]", "[/u]"));
        menu.Show(anchor, new Point(0, anchor.Height));
    }

    private void Wrap(string open, string close)
    {
        if (!_txt.Enabled) return;
        // For "CQ DX" with "DX" selected (start 3, length 2) the text becomes "CQ [b]DX[/b]" and
        // the caret moves to 12, after the closing tag. With nothing selected at 3 it becomes "CQ
        // [b][/b]DX" with the caret at 6, between the tags.
        int start = _txt.SelectionStart, len = _txt.SelectionLength;
        string sel = _txt.Text.Substring(start, len);
        string repl = open + sel + close;
        _txt.Text = _txt.Text.Remove(start, len).Insert(start, repl);
        _txt.SelectionStart = len > 0 ? start + repl.Length : start + open.Length;
        _txt.SelectionLength = 0;
        _txt.Focus();
    }

    /// <summary>
    /// Every change to the model reaches the owner through this single call.
    /// </summary>
    private void Changed() => _changed();
}
