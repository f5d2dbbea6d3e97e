/*
 * Edits an ordered list of QslColumn entries in place. A list box shows one summary line per
 * column, and a detail pad below it edits the selected column's header, width and data token. Each
 * edit writes straight into the bound list, refreshes that column's summary line and then calls
 * the callback supplied at construction. The _busy flag is raised while the code itself fills the
 * list or the fields, so the change events this triggers don't write back into a column.
 */
namespace ShackAssistant.Forms;

using ShackAssistant.Helpers;

/// <summary>Column editor: list of columns (header / width / data token) in order, with add /
/// remove / move, all bound to a shared column list.</summary>
internal sealed class ColumnEditor
{
    public Panel Root { get; } = new();
    private readonly ListBox _list = new() { Dock = DockStyle.Fill, IntegralHeight = false };
    private readonly TextBox _hdr = new();
    private readonly ComboBox _token = new() { DropDownStyle = ComboBoxStyle.DropDown };
    private readonly NumericUpDown _width = new() { Minimum = 1, Maximum = 40, Width = 48 };
    private readonly Action _changed;
    private readonly ToolTip _tips;
    /// <summary>
    /// Starts as an empty list owned by the editor. Bind swaps in the caller's list, and edits then
    /// change that list in place.
    /// </summary>
    private List<QslColumn> _cols = [];
    /// <summary>
    /// True while code sets control values, so Edit and the list's selection handler ignore the
    /// events that follow.
    /// </summary>
    private bool _busy;

    public ColumnEditor(Action changed, ToolTip tips)
    {
        _changed = changed;
        _tips = tips;
        // The three fields the selected column edits, in a detail pad below the list.
        var detail = new Panel { Dock = DockStyle.Bottom, Height = 96 };
        var lblHdr = new Label { Text = "Header:", Location = new Point(2, 6), AutoSize = true };
        detail.Controls.Add(lblHdr);
        _hdr.Location = new Point(60, 3); _hdr.Width = 120;
        _hdr.TextChanged += (_, _) => Edit(c => c.Header = _hdr.Text);
        detail.Controls.Add(_hdr);
        var lblWidth = new Label { Text = "Width:", Location = new Point(196, 6), AutoSize = true };
        detail.Controls.Add(lblWidth);
        _width.Location = new Point(246, 3);
        _width.ValueChanged += (_, _) => Edit(c => c.Width = (int)_width.Value);
        detail.Controls.Add(_width);
        var lblField = new Label { Text = "Field:", Location = new Point(2, 40), AutoSize = true };
        detail.Controls.Add(lblField);
        _token.Location = new Point(60, 37); _token.Width = 240;
        // The DropDown style still lets a token be typed that isn't among the offered items.
        foreach (var (tok, _) in QslLabelPrinter.AvailableTokens) _token.Items.Add(tok);
        _token.TextChanged += (_, _) => Edit(c => c.Token = _token.Text);
        detail.Controls.Add(_token);
        // Lay the rows out in the detail pad and let the list above take whatever height
        // remains. Re-done on resize / font / show.
        bool laying = false;
        int Rows()
        {
            // Guards against re-entry: if Stack changes the pad's size, detail.Resize calls Rows
            // again, and that nested call just returns 0.
            if (laying) return 0;
            laying = true;
            try
            {
                var h = DetailRows.Stack(detail, 6,
                    [lblHdr, _hdr, lblWidth, _width],
                    [lblField, _token]) + detail.LogicalToDeviceUnits(4);   // scale for the display DPI
                return h;
            }
            finally { laying = false; }
        }
        void Fit() => DetailRows.Fit(detail, Rows(), _list);
        detail.Resize += (_, _) => Rows();
        // Sizing at first show is unreliable (the child wasn't fully laid out yet), so
        // fit again once the handle is live.
        void FitLater() { if (Root.IsHandleCreated) Root.BeginInvoke(Fit); else Fit(); }

        var btns = new Panel { Dock = DockStyle.Bottom, Height = 30 };
        var add = new Button { Text = "Add", Location = new Point(2, 2), Width = 60, Height = 26 };
        var rem = new Button { Text = "Remove", Location = new Point(66, 2), Width = 68, Height = 26 };
        var up = new Button { Text = "◀", Location = new Point(140, 2), Width = 34, Height = 26 };
        var dn = new Button { Text = "▶", Location = new Point(178, 2), Width = 34, Height = 26 };
        // A new column gets the defaults COL, {CALL} and width 8. Selecting the last index after
        // Reload loads it into the detail fields through SelectedIndexChanged.
        add.Click += (_, _) => { _cols.Add(new QslColumn { Header = "COL", Token = "{CALL}", Width = 8 }); Reload(); _list.SelectedIndex = _cols.Count - 1; Changed(); };
        // Reload clears the list, which leaves no selection, so the detail fields end up disabled
        // and blank.
        rem.Click += (_, _) => { if (Sel >= 0) { _cols.RemoveAt(Sel); Reload(); Changed(); } };
        up.Click += (_, _) => Move(-1);
        dn.Click += (_, _) => Move(1);
        btns.Controls.AddRange(new Control[] { add, rem, up, dn });
        _list.SelectedIndexChanged += (_, _) => { if (!_busy) LoadDetail(); };
        _tips.Tip(_list, "The QSO-table columns, left to right. Select one to edit it below.");
        _tips.Tip(_hdr, "Column header text shown at the top of the column.");
        _tips.Tip(_width, "Column width in characters (relative to the other columns).");
        _tips.Tip(_token, "The data field for this column ({DATE}, {BAND}, {MODE}, {RST_SENT}…).");
        _tips.Tip(add, "Add a new column."); _tips.Tip(rem, "Remove the selected column.");
        _tips.Tip(up, "Move the selected column left."); _tips.Tip(dn, "Move the selected column right.");
        Root.Controls.Add(_list);        // Fill
        Root.Controls.Add(btns);         // Bottom (added before detail: bottom-most)
        Root.Controls.Add(detail);       // Bottom
        Fit();
        Root.Resize += (_, _) => FitLater();
        Root.FontChanged += (_, _) => FitLater();
        Root.HandleCreated += (_, _) => FitLater();
    }

    private int Sel => _list.SelectedIndex;

    /// <summary>Bind to the (shared, editable) column list and reload.</summary>
    public void Bind(List<QslColumn> cols) { _cols = cols; Reload(); }

    private void Reload()
    {
        _busy = true;
        _list.Items.Clear();
        foreach (var c in _cols) _list.Items.Add(Describe(c));
        _busy = false;
        LoadDetail();
    }

    /// <summary>
    /// Pads the header to 10 characters, left-aligned, so a column with header DATE, token {DATE}
    /// and width 8 reads "DATE" plus seven spaces, then "{DATE}  (w8)".
    /// </summary>
    private static string Describe(QslColumn c) => $"{c.Header,-10} {c.Token}  (w{c.Width})";

    private void LoadDetail()
    {
        _busy = true;
        // With no selection, Sel is -1, and the fields are disabled, blanked and given width 8.
        var has = Sel >= 0 && Sel < _cols.Count;
        _hdr.Enabled = _token.Enabled = _width.Enabled = has;
        if (has)
        {
            var c = _cols[Sel];
            _hdr.Text = c.Header;
            _token.Text = c.Token;
            // NumericUpDown rejects values outside 1..40, so a stored width of 60 shows as 40. It
            // is not written back, because _busy is set.
            _width.Value = Math.Clamp(c.Width, 1, 40);
        }
        else { _hdr.Text = ""; _token.Text = ""; _width.Value = 8; }
        _busy = false;
    }

    private void Edit(Action<QslColumn> apply)
    {
        // Skips events raised while Reload or LoadDetail fill the fields, and skips edits made
        // while nothing is selected.
        if (_busy || Sel < 0 || Sel >= _cols.Count) return;
        var i = Sel;
        apply(_cols[i]);
        _busy = true;
        // Replacing the item's text may drop the selection, so it is restored under _busy to keep
        // LoadDetail from refilling the fields while the user types.
        _list.Items[i] = Describe(_cols[i]);
        if (_list.SelectedIndex != i) _list.SelectedIndex = i;
        _busy = false;
        Changed();
    }

    private void Move(int dir)
    {
        // At the ends nothing moves: with three columns, Sel 0 and dir -1 give j = -1, and Sel 2
        // and dir +1 give j = 3, and both return.
        var i = Sel; var j = i + dir;
        if (i < 0 || j < 0 || j >= _cols.Count) return;
        (_cols[i], _cols[j]) = (_cols[j], _cols[i]);
        Reload();
        // The selection follows the moved column, and that reloads its detail fields.
        _list.SelectedIndex = j;
        Changed();
    }

    private void Changed() => _changed();
}
