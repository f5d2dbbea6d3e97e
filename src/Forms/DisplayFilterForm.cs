using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using ShackAssistant.Helpers;

namespace ShackAssistant.Forms;

// Modeless companion window for the Filter menu: a checkbox per distinct Mode and
// Band, plus Contest / QSL Sent Y/N / QSL Rcvd Y/N. Every checkbox just edits the
// shared DisplayFilter and fires onChanged (the grid re-filters live); nothing applies
// explicitly. The window stays open so toggles can be adjusted while reading the log.
// "Show all" resets to no filtering. Groups longer than MaxRowsPerColumn fold into
// extra columns in a horizontal row, keeping the window short instead of very tall.
public class DisplayFilterForm : Form
{
    // Maximum checkbox rows per column when folding a group into columns.
    private const int MaxRowsPerColumn = 12;

    private readonly DisplayFilter _filter;
    private readonly Action        _onChanged;
    private bool                   _busy;          // suppress events while syncing UI

    private GroupBox   _grpMode, _grpBand, _grpSent, _grpRcvd;
    private Button     _modeAll, _modeNone, _bandAll, _bandNone;
    private CheckBox   _contest, _sentYes, _sentNo, _rcvdYes, _rcvdNo;
    private Button     _btnShowAll, _btnClose;
    private readonly List<CheckBox> _modeBoxes = new();
    private readonly List<CheckBox> _bandBoxes = new();

    public DisplayFilterForm(DisplayFilter filter,
                             IReadOnlyList<string> modes,
                             IReadOnlyList<string> bands,
                             Action onChanged)
    {
        _filter    = filter;
        _onChanged = onChanged;

        SuspendLayout();
        AutoScaleDimensions = new SizeF(96F, 96F);
        AutoScaleMode       = AutoScaleMode.Dpi;
        Text            = "Display Filter";
        Icon            = ShackAssistant.Helpers.UITheme.AppIcon;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition   = FormStartPosition.CenterParent;
        MaximizeBox     = false;
        MinimizeBox     = false;
        Font = new Font("Arial", 9F);

        // Keeps Apply from firing during construction, so onChanged is never called before the
        // form exists.
        _busy = true;

        _grpMode  = BuildValueGroup("Mode", modes, _filter.HiddenModes, _modeBoxes, out _modeAll, out _modeNone);
        _grpBand  = BuildValueGroup("Band", bands, _filter.HiddenBands, _bandBoxes, out _bandAll, out _bandNone);

        _contest = new CheckBox { Text = "Contest", AutoSize = true, Checked = _filter.ShowContest };
        // Contest is a single flag, so it writes straight to the filter.
        _contest.CheckedChanged += (_, _) => { _filter.ShowContest = _contest.Checked; Apply(); };

        _grpSent  = BuildYesNoGroup("QSL Sent", _filter.QslSentYes, _filter.QslSentNo, out _sentYes, out _sentNo,
            v => _filter.QslSentYes = v, v => _filter.QslSentNo = v);
        _grpRcvd  = BuildYesNoGroup("QSL Received", _filter.QslRcvdYes, _filter.QslRcvdNo, out _rcvdYes, out _rcvdNo,
            v => _filter.QslRcvdYes = v, v => _filter.QslRcvdNo = v);

        Controls.AddRange([_grpMode, _grpBand, _contest, _grpSent, _grpRcvd]);

        _btnShowAll = new Button { Text = "Show all", AutoSize = false, Size = new Size(96, 30) };
        // With DialogResult set, a modal ShowDialog would also end on this button. The Click
        // handler also closes the form when it is shown modeless.
        _btnClose   = new Button { Text = "Close", AutoSize = false, Size = new Size(84, 30), DialogResult = DialogResult.OK };
        _btnShowAll.Click += (_, _) => ShowAll();
        _btnClose.Click   += (_, _) => Close();
        Controls.AddRange([_btnShowAll, _btnClose]);
        // Enter triggers Close.
        AcceptButton = _btnClose;

        _busy = false;

        // Defer final layout until handle exists so Logical↔Device conversions use
        // the correct monitor DPI; the one-shot Load handler re-positions controls
        // before the first paint, so no visible snap.
        Load += (_, _) => LayoutAll();

        UITheme.Apply(this);
        ResumeLayout(performLayout: true);
    }

    // A titled group of check-box rows (one per value) with All/None; unchecking a
    // row toggles that value hidden. When the list is longer than MaxRowsPerColumn the
    // rows fold into extra columns in a horizontal row to keep the window compact.
    // LayoutValueGroup walks the boxes when the form is laid out.
    private GroupBox BuildValueGroup(string title, IReadOnlyList<string> values,
                                     HashSet<string> hidden, List<CheckBox> boxes,
                                     out Button all, out Button none)
    {
        var grp = new GroupBox { Text = title };
        foreach (var val in values)
        {
            // The hidden set is the filter's own set, so the handler below edits the filter
            // directly. Checked is set in the initializer, before the handler is attached, so
            // building the box causes no change event.
            var cb = new CheckBox { Text = val, AutoSize = true, Checked = !hidden.Contains(val) };
            cb.CheckedChanged += (_, _) =>
            {
                if (cb.Checked) hidden.Remove(val); else hidden.Add(val);
                Apply();
            };
            grp.Controls.Add(cb);
            boxes.Add(cb);
        }

        all  = new Button { Text = "All",  AutoSize = false, Size = new Size(60, 26) };
        none = new Button { Text = "None", AutoSize = false, Size = new Size(60, 26) };
        all.Click  += (_, _) => SetGroup(boxes, hidden, visible: true);
        none.Click += (_, _) => SetGroup(boxes, hidden, visible: false);
        grp.Controls.AddRange([all, none]);
        return grp;
    }

    // A titled Yes/No check-box pair writing back through the given callbacks.
    private GroupBox BuildYesNoGroup(string title, bool yesOn, bool noOn,
                                     out CheckBox yesBox, out CheckBox noBox,
                                     Action<bool> setYes, Action<bool> setNo)
    {
        var grp = new GroupBox { Text = title };
        yesBox = new CheckBox { Text = "Yes", AutoSize = true, Checked = yesOn };
        noBox  = new CheckBox { Text = "No",  AutoSize = true, Checked = noOn };
        // Out parameters cannot be captured by a lambda, so the handlers close over these locals
        // instead.
        var y = yesBox;
        var n = noBox;
        y.CheckedChanged += (_, _) => { setYes(y.Checked); Apply(); };
        n.CheckedChanged += (_, _) => { setNo(n.Checked);   Apply(); };
        grp.Controls.AddRange([yesBox, noBox]);
        return grp;
    }

    private void LayoutAll()
    {
        // Converts logical 96-DPI pixels to device pixels. At 144 DPI, D(24) gives 36.
        int D(int px) => LogicalToDeviceUnits(px);

        // MaxRowsPerColumn rows fit in one column; more values fold into extra columns
        // (horizontal layout) instead of growing the window taller.
        int rowH  = D(24);
        int boxPx = D(22);
        int maxRows      = D(MaxRowsPerColumn);
        int spacing      = D(MaxRowsPerColumn);

        LayoutValueGroup(_grpMode, _modeBoxes, _modeAll, _modeNone, D, rowH, boxPx, maxRows);
        LayoutValueGroup(_grpBand, _bandBoxes, _bandAll, _bandNone, D, rowH, boxPx, maxRows);

        _grpMode.Location = new Point(D(10), D(10));
        _grpBand.Location = new Point(_grpMode.Right + spacing, D(10));

        int y = Math.Max(_grpMode.Bottom, _grpBand.Bottom);

        int yesNoH = D(72);
        _contest.Location = new Point(_grpMode.Left + D(6), y + D(10));
        y = _contest.Bottom;

        int y2 = y + D(10);
        // Both QSL groups share the same minimum height so their bottoms align.
        int groupH = yesNoH;

        LayoutYesNoGroup(_grpSent, _sentYes, _sentNo, _grpMode.Left, y2, _grpMode.Width, groupH, D);
        LayoutYesNoGroup(_grpRcvd, _rcvdYes, _rcvdNo,
                         Math.Max(_grpBand.Left, _grpSent.Right + spacing), y2, _grpBand.Width, groupH, D);

        int footerTop = _grpSent.Bottom + spacing;
        _btnShowAll.Location = new Point(_grpMode.Left, footerTop);
        // Close is right-aligned to whichever right edge reaches further, the Band group or the
        // Received group.
        _btnClose.Location   = new Point(Math.Max(_grpBand.Right, _grpRcvd.Right) - _btnClose.Width, footerTop);

        // The Contest box is included because its label can reach further right than either column
        // of groups.
        ClientSize = new Size(Math.Max(Math.Max(_grpBand.Right, _grpRcvd.Right), _contest.Right) + D(10),
                              _btnClose.Bottom + D(10));
    }

    // Move the value rows into MaxRowsPerColumn-row columns, left to right, and place
    // the All/None buttons and the group box under them. Column width is the widest
    // natural checkbox width so long labels aren't clipped.
    private void LayoutValueGroup(GroupBox grp, List<CheckBox> boxes, Button all, Button none,
                                  Func<int, int> D, int rowH, int top, int lm)
    {
        int n     = boxes.Count;
        // Ceiling division: 20 values give (20 + 11) / 12 = 2 columns. Zero values still give 1
        // column.
        int cols  = Math.Max(1, (n + MaxRowsPerColumn - 1) / MaxRowsPerColumn);
        // Recalculate rows per column so columns are balanced (e.g. 20 items over 2
        // columns → 10 rows each rather than 12 + 8).
        int rows  = Math.Max(1, (n + cols - 1) / cols);

        int colW = D(16);
        // Every column takes the widest preferred width plus padding, so all columns line up and
        // no label is clipped.
        foreach (var cb in boxes) colW = Math.Max(colW, cb.PreferredSize.Width + D(MaxRowsPerColumn));

        for (int i = 0; i < n; i++)
        {
            // Values fill top to bottom, then move to the next column.
            int col = i / rows, row = i % rows;
            boxes[i].Location = new Point(lm + col * colW, top + row * rowH);
        }

        int rowsBottom = top + (n == 0 ? 0 : rows * rowH);
        int btnTop = rowsBottom + D(6);
        all.Location  = new Point(lm, btnTop);
        none.Location = new Point(lm + all.Width + D(6), btnTop);

        int gw = lm + cols * colW + D(4);
        // The group is never narrower than the All and None buttons side by side.
        gw = Math.Max(gw, lm + all.Width + none.Width + D(10));
        int gh = none.Bottom + D(10);
        grp.Size = new Size(gw, gh);
    }

    private void LayoutYesNoGroup(GroupBox grp, CheckBox yes, CheckBox no,
                                  int x, int y, int w, int h, Func<int, int> D)
    {
        grp.Location = new Point(x, y);
        yes.Location = new Point(D(16), D(30));
        // No starts at half the group width, unless the Yes label would then overlap it.
        int noX = Math.Max(D(16) + yes.PreferredSize.Width + D(24), w / 2);
        no.Location  = new Point(noX, D(30));
        // The group grows past the requested size if its labels need more room. The shared minimum
        // only sets a lower bound.
        grp.Size     = new Size(Math.Max(w, noX + no.PreferredSize.Width + D(16)),
                                Math.Max(h, D(30) + Math.Max(yes.Height, no.Height) + D(MaxRowsPerColumn)));
    }

    // Select All / None for a value group, writing the hidden set directly then syncing
    // the boxes (with events muted) and refreshing once.
    private void SetGroup(List<CheckBox> boxes, HashSet<string> hidden, bool visible)
    {
        // Without _busy, each Checked write would fire its handler and refresh the grid once per
        // box. With it, the handlers still run but only touch the hidden set, which is rebuilt
        // directly afterwards.
        _busy = true;
        foreach (var cb in boxes) cb.Checked = visible;
        hidden.Clear();
        if (!visible)
            foreach (var cb in boxes) hidden.Add(cb.Text);
        _busy = false;
        Apply();
    }

    // Reset to "everything shown": every box, including both Yes and No, is turned
    // back on.
    private void ShowAll()
    {
        _busy = true;
        // Clear the filter first. The box writes below run with _busy set, so their handlers only
        // remove values from sets that are already empty and set the flags Clear left behind. The
        // grid then refreshes once at the end instead of once per box.
        _filter.Clear();
        foreach (var cb in _modeBoxes) cb.Checked = true;
        foreach (var cb in _bandBoxes) cb.Checked = true;
        _contest.Checked   = true;
        _sentYes.Checked   = _sentNo.Checked   = true;
        _rcvdYes.Checked   = _rcvdNo.Checked   = true;
        _busy = false;
        Apply();
    }

    /// <summary>
    /// Single gate for every change. While _busy is set, the checkbox handlers still run and edit
    /// the filter, but the grid is not refreshed.
    /// </summary>
    private void Apply()
    {
        if (_busy) return;
        _onChanged();
    }
}
