/*
 * Two nested helpers for LogbookForm. WindowEvents holds references to the form and its controls
 * and turns their events into calls on the owner. On load it restores saved bounds, rescaled from
 * the DPI they were saved at and clamped into the screen's working area, then sizes the grid for
 * the current DPI. On close it saves the bounds and DPI back. It also re-lays out the wrapping top
 * panel. BulkEditState places checkbox and editor pairs in two alternating columns for a bulk-edit
 * dialog, keeping a separate y cursor for each column.
 */
using ShackAssistant.Models;

namespace ShackAssistant.Forms;

public partial class LogbookForm : Form
{
    /// <summary>
    /// The handlers use owner and the control fields without null checks, so every field must be
    /// assigned before any attached event can fire.
    /// </summary>
    private sealed class WindowEvents
    {
        /// <summary>
        /// The bounds together with the DPI they were recorded at; null skips restoring and leaves
        /// the form where it already is.
        /// </summary>
        public (Rectangle Bounds, int Dpi)? savedBounds;
        public LogbookForm owner;
        /// <summary>
        /// Reentrancy guard: LayoutTop resizes flow and pnlTop, which raise the very Layout and
        /// Resize events that call LayoutTop again.
        /// </summary>
        public bool laying;
        public FlowLayoutPanel flow;
        public Panel pnlTop;
        public ToolStripSeparator sepCab;
        public ToolStripMenuItem miCab;
        public Button btnClose;
        public Panel pnlBottom;
        public EventHandler layoutHandler;
        internal void OnLoad(object? s, EventArgs e)
        {
            if (savedBounds is { } sb)
            {
                var (bounds, savedDpi) = sb;
                // Only the size is rescaled, not the position; savedDpi > 0 avoids dividing by
                // zero. Example: 800x600 saved at 96 DPI and opened at 144 gives a scale of 1.5
                // and a size of 1200x900.
                if (savedDpi != owner.DeviceDpi && savedDpi > 0)
                {
                    var scale = (float)owner.DeviceDpi / savedDpi;
                    bounds = new Rectangle(bounds.X, bounds.Y,
                        (int)(bounds.Width * scale), (int)(bounds.Height * scale));
                }
                // A saved size below the form's minimum is not used; the form is centred at its
                // current size instead.
                if (bounds.Width >= owner.MinimumSize.Width && bounds.Height >= owner.MinimumSize.Height)
                {
                    var wa = Screen.FromRectangle(bounds).WorkingArea;
                    // Width is capped at the working-area width but never falls below the minimum
                    // width.
                    int w2 = Math.Max(owner.MinimumSize.Width, Math.Min(bounds.Width, wa.Width));
                    int h2 = Math.Max(owner.MinimumSize.Height, Math.Min(bounds.Height, wa.Height));
                    // Pulls the window back so its right edge sits 8 px inside the screen, but
                    // never past the left edge. Example: a work area of 0..1920, w2 1200 and X
                    // 1000 gives min(1000, 712), so x2 is 712.
                    int x2 = Math.Max(wa.Left, Math.Min(bounds.X, Math.Max(wa.Left, wa.Right - w2 - 8)));
                    int y2 = Math.Max(wa.Top, Math.Min(bounds.Y, Math.Max(wa.Top, wa.Bottom - h2 - 8)));
                    owner.Bounds = new Rectangle(x2, y2, w2, h2);
                }
                else
                {
                    var ref2 = Screen.GetWorkingArea(owner);
                    owner.Location = new Point(
                        ref2.Left + (ref2.Width - owner.Width) / 2,
                        ref2.Top + (ref2.Height - owner.Height) / 2);
                }
            }
            // Scale grid rows/headers and fixed widths for window DPI
            owner._grid.ColumnHeadersHeight = owner.LogicalToDeviceUnits(24);
            owner._grid.RowTemplate.Height = owner.LogicalToDeviceUnits(22);
            // Factor relative to 96 DPI. Only fixed-width columns are scaled, because auto-sized
            // columns size themselves.
            float scale4 = owner.DeviceDpi / 96f;
            var headerFont = owner._grid.ColumnHeadersDefaultCellStyle.Font ?? owner._grid.Font;
            foreach (DataGridViewColumn col in owner._grid.Columns)
            {
                if (col.AutoSizeMode == DataGridViewAutoSizeColumnMode.None && col.Width > 0)
                    col.Width = (int)(col.Width * scale4);
                // The minimum width is the header text's measured width plus 14 logical px, so a
                // header cannot be squeezed until it is clipped.
                col.MinimumWidth = TextRenderer.MeasureText(col.HeaderText, headerFont).Width
                                   + owner.LogicalToDeviceUnits(14);
            }
            owner.RefreshGrid();
        }
        internal void OnFormClosing(object? s, FormClosingEventArgs e)
        {
            // Saving the DPI alongside the bounds lets OnLoad rescale them if the next session
            // runs at a different DPI.
            owner._settings.SaveWindowBounds("LogbookWindow", owner.Bounds, owner.DeviceDpi);
            if (owner._mapForm is { IsDisposed: false }) owner._mapForm.Close();
        }
        internal void OnSearchKeyDown(object? s, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Return)
            {
                // Marks the Enter key as handled so it is not passed on as a key press.
                e.SuppressKeyPress = true;
                // The wait indicator is disposed when RefreshGrid returns or throws.
                using (owner.ShowWait("Searching, please wait...")) owner.RefreshGrid();
            }
        }
        internal void OnSearchClick(object? s, EventArgs e)
        {
            using (owner.ShowWait("Searching, please wait...")) owner.RefreshGrid();
        }
        internal void OnResetClick(object? s, EventArgs e) => owner.ResetView();
        internal void OnSearchFieldsClick(object? s, EventArgs e) => owner.OpenSelectSearchFields();
        internal void OnDuplicatesClick(object? s, EventArgs e) => owner.FindDuplicates(true, true, false);
        internal void OnDisplayFilterClick(object? s, EventArgs e) => owner.OpenDisplayFilter();
        internal void OnCustomizeLayoutClick(object? s, EventArgs e) => owner.CustomizeLayout();
        internal void OnAutoWidthClick(object? s, EventArgs e) => owner.AutoColumnWidth();
        /// <summary>
        /// Holding Shift while clicking passes true to the check; the same applies to the eQSL and
        /// Club Log handlers.
        /// </summary>
        internal void OnLotwClick(object? s, EventArgs e) => owner.CheckLotwConfirmations((ModifierKeys & Keys.Shift) != 0);
        internal void OnEqslClick(object? s, EventArgs e)
            => owner.CheckEqslConfirmations((ModifierKeys & Keys.Shift) != 0);
        internal void OnClubLogClick(object? s, EventArgs e)
            => owner.CheckClubLogMatches((ModifierKeys & Keys.Shift) != 0);
        internal void OnStatisticsClick(object? s, EventArgs e) => owner.OpenStatistics();
        internal void OnAwardsClick(object? s, EventArgs e) => owner.OpenAwards();
        internal void OnMapClick(object? s, EventArgs e) => owner.OpenMap();
        internal void OnQslQueueClick(object? s, EventArgs e) => owner.OpenQslQueue();
        internal void LayoutTop()
        {
            if (laying) return;
            laying = true;
            try
            {
                int m = owner.LogicalToDeviceUnits(4);
                // Items may shrink from their designer minimum; mutual min = tallest preferred height
                foreach (Control g in flow.Controls) g.MinimumSize = Size.Empty;
                // Requires flow to hold at least one control, since Max throws on an empty
                // sequence. Giving every item the tallest preferred height lines up each wrapped
                // row.
                int minH = flow.Controls.Cast<Control>()
                    .Max(g => g.GetPreferredSize(Size.Empty).Height);
                foreach (Control g in flow.Controls) g.MinimumSize = new Size(0, minH);
                flow.Top = owner._lblCount.Bottom + m;
                // Keeps the same margin on both sides as on the left, and never shrinks below 100
                // logical px.
                flow.Width = Math.Max(owner.LogicalToDeviceUnits(100), pnlTop.ClientSize.Width - flow.Left * 2);
                // Preferred height given the width, so items that barely overflow wrap
                flow.Height = flow.GetPreferredSize(new Size(flow.Width, 0)).Height;
                // The panel grows or shrinks to wrap the flow plus a bottom margin of m.
                pnlTop.Height = flow.Bottom + m;
            }
            finally { laying = false; }
        }
        /// <summary>
        /// Panel resizes, flow layouts and count-label size changes all funnel into LayoutTop, and
        /// the laying flag absorbs the re-entry they trigger.
        /// </summary>
        internal void OnTopPanelResize(object? s, EventArgs e) => LayoutTop();
        internal void OnFlowLayout(object? s, EventArgs e) => LayoutTop();
        internal void OnCountSizeChanged(object? s, EventArgs e) => LayoutTop();
        internal void OnColumnHeaderClick(object? s, DataGridViewCellMouseEventArgs e)
            => owner.SortByColumn(e.ColumnIndex);
        internal void OnCellDoubleClick(object? s, DataGridViewCellEventArgs e)
        {
            // RowIndex is -1 for the header row, so double-clicking a header does not open an
            // editor.
            if (e.RowIndex >= 0) owner.EditSelected();
        }

        internal void OnCellMouseDown(object? s, DataGridViewCellMouseEventArgs e)
        {
            // A right-click on an unselected row selects only that row. A right-click on a row
            // that is already selected keeps a multi-row selection intact: Mono selects the
            // clicked row alone after this handler, so the selection is put back after it.
            if (e.Button == MouseButtons.Right && e.RowIndex >= 0 && !owner._grid.Rows[e.RowIndex].Selected)
            {
                owner._grid.ClearSelection();
                owner._grid.Rows[e.RowIndex].Selected = true;
            }
            else if (e.Button == MouseButtons.Right && e.RowIndex >= 0)
            {
                var rows = owner._grid.SelectedRows.Cast<DataGridViewRow>().ToList();
                // BeginInvoke runs the reselection after the current mouse handling finishes,
                // which is after the grid has applied its own selection.
                owner.BeginInvoke(() => rows.ForEach(r => r.Selected = true));
            }
        }
        internal void OnImportClick(object? s, EventArgs e) => owner.ImportAdif();
        internal void OnExportClick(object? s, EventArgs e) => owner.ExportAll();
        internal void OnExportActivationClick(object? s, EventArgs e)
        {
            using var dlg = new ExportActivationForm(owner._logbook.Records, owner._settings);
            dlg.ShowDialog(owner);
        }
        internal void OnExportCabrilloClick(object? s, EventArgs e) => owner.ExportCabrilloAll();
        internal void OnExitClick(object? s, EventArgs e) => owner.Close();
        internal void OnFileMenuOpening(object? s, EventArgs e)
            => sepCab.Available = miCab.Available = owner._logbook.IsContestLog;
        internal void OnBottomResize(object? s, EventArgs e)
        {
            // Keeps the close button right-aligned, 6 logical px from the panel edge.
            btnClose.Left = pnlBottom.ClientSize.Width - btnClose.Width - owner.LogicalToDeviceUnits(6);
        }
        internal void OnCloseClick(object? s, EventArgs e) => owner.Close();
    }

    private sealed partial class BulkEditState
    {
        /// <summary>
        /// sc is the scale factor for Scale; col says which column gets the next field (0 left, 1
        /// right); yL and yR are the next free y in each column.
        /// </summary>
        public float sc;
        public int col;
        public int yL;
        public int yR;
        public List<(CheckBox Chk, Control Ctrl, string Field)> fields;
        public int step;
        public List<Label> heads;
        public LogbookForm owner;
        public List<int> selected;
        public Form dlg;
        public Func<int, QsoRecord> recordAt;
        internal int Scale(int px) => (int)(px * sc);
        internal Control AddField(string label, Control ctrl, string field)
        {
            // The right column is offset by 370 scaled px. Example at sc 1.25: Scale(370) is 462,
            // so the right checkbox lands at x 474 and its editor at 647.
            int xb = col == 0 ? 0 : Scale(370);
            int yy = col == 0 ? yL : yR;
            var chk = new CheckBox { Text = label, Location = new Point(Scale(10) + xb, yy), Width = Scale(130), Height = Scale(22) };
            ctrl.Location = new Point(Scale(148) + xb, yy);
            ctrl.Width = Scale(210);
            // Combo boxes are switched to DropDownList, so only values from their lists can be
            // chosen.
            if (ctrl is ComboBox cb) cb.DropDownStyle = ComboBoxStyle.DropDownList;
            fields.Add((chk, ctrl, field));
            // advance the row in the current column and alternate columns for the next field
            if (col == 0) { yL += step; col = 1; } else { yR += step; col = 0; }
            return ctrl;
        }
        internal void AddHeading(string title)
        {
            // A heading goes below the lower of the two columns, with a 6 px gap before every
            // heading except the first.
            int yy = Math.Max(yL, yR) + (heads.Count == 0 ? 0 : Scale(6));
            heads.Add(new Label { Text = title, Location = new Point(Scale(10), yy),
                                  AutoSize = true, Font = new Font("Arial", 9f, FontStyle.Bold) });
            // Both columns restart just under the heading, and the next field goes in the left
            // column.
            yL = yR = yy + Scale(22);
            col = 0;
        }
        internal void FinishRow()
        {
            // finish a just-opened right column before adding a full-width item
            if (col == 1) { yR += step; col = 0; }
        }
    }
}
