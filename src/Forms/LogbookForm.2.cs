using ShackAssistant.Models;

namespace ShackAssistant.Forms;

public partial class LogbookForm : Form
{
    private sealed partial class akx
    {
        internal void OnDeleteSelectedClick(object? s, EventArgs e)
        {
            // Grid row positions are translated to logbook record indices through rowToIdx and
            // ordered highest first, the same order the duplicate deletion passes to
            // DeleteRecords.
            var checkedIdx = g2.SelectedRows.Cast<DataGridViewRow>()
                .Select(jeh ?? (jeh = (DataGridViewRow row) => 
rowToIdx[row.Index])).OrderByDescending(x => x).ToList();
            // An empty selection returns without a prompt.
            if (checkedIdx.Count == 0) return;
            if (MessageBox.Show(jeg,
                    $"Delete {checkedIdx.Count} selected QSO(s)?", "Confirm",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Warning) !=
                DialogResult.Yes) return;
            using (jeg.ShowWait("Deleting, please wait..."))
            {
                jeg._logbook.DeleteRecords(checkedIdx);
                jeg.Save();
                jeg.RefreshGrid();
                jeg.LogbookChanged?.Invoke();
            }
            // Only runs after the wait scope has been disposed, so the wait indicator is gone
            // before the dialog closes and the result box appears.
            dlg.Close();
            MessageBox.Show(jeg, $"{checkedIdx.Count} QSO(s) deleted.", "Done",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        internal int RecordIndexOf(DataGridViewRow row) => rowToIdx[row.Index];
        internal void OnDeleteDuplicatesClick(object? s, EventArgs e)
        {
            var toDelete = new List<int>();
            foreach (var (_, idxs) in groups)
            {
                // MaxBy keeps the first of equally complete records, so ties keep the earliest
                // index in the group. A group with no indices makes MaxBy throw, so each group
                // needs at least one member.
                int bestIdx = idxs.MaxBy(jei ?? (jei = CompletenessOf));
                // Every other member of the group is deleted; a group of one adds nothing.
                toDelete.AddRange(idxs.Where(i => i != bestIdx));
            }
            if (toDelete.Count == 0) return;
            if (MessageBox.Show(jeg,
                    $"Delete {toDelete.Count} duplicate(s), keeping the most complete record per group?", "Confirm",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Warning) !=
                DialogResult.Yes) return;
            using (jeg.ShowWait("Deleting duplicates, please wait..."))
            {
                jeg._logbook.DeleteRecords(toDelete.OrderByDescending(x => x).ToList());
                jeg.Save();
                jeg.RefreshGrid();
                jeg.LogbookChanged?.Invoke();
            }
            dlg.Close();
            MessageBox.Show(jeg, $"{toDelete.Count} duplicate(s) deleted.", "Done",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        /// <summary>
        /// Counts how many of five optional fields are filled, giving 0 to 5. For example, Name and
        /// Locator set with the rest empty or null gives 2.
        /// </summary>
        internal int CompletenessOf(int i)
        {
            QsoRecord q = jeg._logbook.Records[i];
            return (string.IsNullOrEmpty(q.Name) ? 0 : 1) +
                   (string.IsNullOrEmpty(q.Locator) ? 0 : 1) +
                   (string.IsNullOrEmpty(q.Country) ? 0 : 1) +
                   (string.IsNullOrEmpty(q.Frequency) ? 0 : 1) +
                   (string.IsNullOrEmpty(q.Comment) ? 0 : 1);
        }
    }

    private sealed class BestRecordFilter
    {
        public int bestIdx;
        internal bool IsNotBest(int i) => i != bestIdx;
    }

    private sealed class ColumnChooserState
    {
        public float sc;
        public Form dlg;
        public ListBox lstAvail;
        public ListBox lstVis;
        public Dictionary<string, string> headerToName;
        public List<DataGridViewColumn> orderedCols;
        /// <summary>
        /// Truncates toward zero; with sc = 1.5, 88 becomes 132.
        /// </summary>
        internal int Scale(int px) => (int)(px * sc);
        internal Button AddButton(string t, int y)
        {
            var b = new Button { Text = t, Location = new Point(Scale(204), Scale(y)), Size = new Size(Scale(88), Scale(26)) };
            dlg.Controls.Add(b);
            return b;
        }
        internal void OnAddClick(object? s, EventArgs e)
        {
            var sel = lstAvail.SelectedItems.Cast<string>().ToList();
            foreach (var h in sel)
            {
                lstAvail.Items.Remove(h);
                lstVis.Items.Add(h);
            }
            // Selecting the last moved header lets the user keep working on it in the visible
            // list.
            if (sel.Count > 0) lstVis.SelectedItem = sel.Last();
        }
        internal void OnRemoveClick(object? s, EventArgs e)
        {
            var sel = lstVis.SelectedItems.Cast<string>().ToList();
            foreach (var h in sel)
            {
                lstVis.Items.Remove(h);
                lstAvail.Items.Add(h);
            }
            if (sel.Count > 0) lstAvail.SelectedItem = sel.Last();
        }
        internal void OnAddAllClick(object? s, EventArgs e)
        {
            // Always taking item 0 moves the headers across in their current order.
            while (lstAvail.Items.Count > 0)
            {
                var h = (string)lstAvail.Items[0]!;
                lstAvail.Items.RemoveAt(0);
                lstVis.Items.Add(h);
            }
        }
        internal void OnRemoveAllClick(object? s, EventArgs e)
        {
            while (lstVis.Items.Count > 0)
            {
                var h = (string)lstVis.Items[0]!;
                lstVis.Items.RemoveAt(0);
                lstAvail.Items.Add(h);
            }
        }
        internal void OnMoveUpClick(object? s, EventArgs e)
        {
            int i = lstVis.SelectedIndex;
            // Also covers no selection (-1); the top item cannot move up.
            if (i <= 0) return;
            var it = lstVis.Items[i];
            lstVis.Items.RemoveAt(i);
            lstVis.Items.Insert(i - 1, it);
            // Reselecting the moved item lets repeated clicks keep moving the same header.
            lstVis.SelectedIndex = i - 1;
        }
        internal void OnMoveDownClick(object? s, EventArgs e)
        {
            int i = lstVis.SelectedIndex;
            // Returns on no selection or when the last item is selected.
            if (i < 0 || i >= lstVis.Items.Count - 1) return;
            var it = lstVis.Items[i];
            lstVis.Items.RemoveAt(i);
            lstVis.Items.Insert(i + 1, it);
            lstVis.SelectedIndex = i + 1;
        }
        internal void OnDefaultsClick(object? s, EventArgs e)
        {
            lstVis.Items.Clear();
            lstAvail.Items.Clear();
            // Visible headers follow the default list's order, skipping any default not among the
            // grid's columns. The rest go to the available list in column order.
            foreach (var h in _defaultVisibleHeaders)
                if (headerToName.ContainsKey(h))
                    lstVis.Items.Add(h);
            foreach (var c in orderedCols)
                if (!_defaultVisibleHeaders.Contains(c.HeaderText))
                    lstAvail.Items.Add(c.HeaderText);
        }
    }

    private sealed class WindowState
    {
        public (Rectangle Bounds, int Dpi)? savedBounds;
        public LogbookForm owner;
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
                // A bounds saved at another DPI has its size rescaled but keeps its position.
                // Saved 1000x600 at 96 and opened at 144 gives 1500x900. The savedDpi > 0 check
                // avoids dividing by zero.
                if (savedDpi != owner.DeviceDpi && savedDpi > 0)
                {
                    var scale = (float)owner.DeviceDpi / savedDpi;
                    bounds = new Rectangle(bounds.X, bounds.Y,
                        (int)(bounds.Width * scale), (int)(bounds.Height * scale));
                }
                // Bounds smaller than the minimum size are dropped, and the window is centred on
                // its current working area instead.
                if (bounds.Width >= owner.MinimumSize.Width && bounds.Height >= owner.MinimumSize.Height)
                {
                    var wa = Screen.FromRectangle(bounds).WorkingArea;
                    // Size is capped to the working area but never below the minimum size.
                    int w2 = Math.Max(owner.MinimumSize.Width, Math.Min(bounds.Width, wa.Width));
                    int h2 = Math.Max(owner.MinimumSize.Height, Math.Min(bounds.Height, wa.Height));
                    // Keeps the window 8 px inside the right and bottom edges. The inner Max pins
                    // it to the left or top edge when it is wider or taller than the area.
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
            // Fixed-width columns are taken as designed at 96 DPI; at 120 DPI the factor is 1.25,
            // so an 80 px column becomes 100.
            float scale4 = owner.DeviceDpi / 96f;
            var headerFont = owner._grid.ColumnHeadersDefaultCellStyle.Font ?? owner._grid.Font;
            foreach (DataGridViewColumn col in owner._grid.Columns)
            {
                if (col.AutoSizeMode == DataGridViewAutoSizeColumnMode.None && col.Width > 0)
                    col.Width = (int)(col.Width * scale4);
                // Keeps each header readable: the measured header text plus 14 logical pixels of
                // padding.
                col.MinimumWidth = TextRenderer.MeasureText(col.HeaderText, headerFont).Width
                                   + owner.LogicalToDeviceUnits(14);
            }
            owner.RefreshGrid();
        }
        internal void OnFormClosing(object? s, FormClosingEventArgs e)
        {
            // DPI is stored with the bounds so OnLoad can rescale the size on a screen with a
            // different DPI.
            owner._settings.SaveWindowBounds("LogbookWindow", owner.Bounds, owner.DeviceDpi);
            if (owner._mapForm is { IsDisposed: false }) owner._mapForm.Close();
        }
        internal void OnSearchKeyDown(object? s, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Return)
            {
                // Stops Enter from also being passed on as a key press to the search box.
                e.SuppressKeyPress = true;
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
        internal void OnLotwClick(object? s, EventArgs e) => owner.CheckLotwConfirmations();
        /// <summary>
        /// Holding Shift while clicking passes true.
        /// </summary>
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
            // Guards against re-entry while this method itself resizes flow and pnlTop.
            if (laying) return;
            laying = true;
            try
            {
                int m = owner.LogicalToDeviceUnits(4);
                // Items may shrink from their designer minimum; mutual min = tallest preferred height
                foreach (Control g in flow.Controls) g.MinimumSize = Size.Empty;
                // Max throws if flow has no controls, so the panel must hold at least one.
                int minH = flow.Controls.Cast<Control>()
                    .Max(g => g.GetPreferredSize(Size.Empty).Height);
                foreach (Control g in flow.Controls) g.MinimumSize = new Size(0, minH);
                flow.Top = owner._lblCount.Bottom + m;
                // Leaves a margin equal to flow.Left on both sides, and never goes below 100
                // logical pixels.
                flow.Width = Math.Max(owner.LogicalToDeviceUnits(100), pnlTop.ClientSize.Width - flow.Left * 2);
                // Preferred height given the width, so items that barely overflow wrap
                flow.Height = flow.GetPreferredSize(new Size(flow.Width, 0)).Height;
                // The top panel grows or shrinks with the wrapped flow height.
                pnlTop.Height = flow.Bottom + m;
            }
            finally { laying = false; }
        }
        internal void OnLayoutTrigger1(object? s, EventArgs e) => LayoutTop();
        internal void OnLayoutTrigger2(object? s, EventArgs e) => LayoutTop();
        internal void OnLayoutTrigger3(object? s, EventArgs e) => LayoutTop();
        internal void OnColumnHeaderClick(object? s, DataGridViewCellMouseEventArgs e)
            => owner.SortByColumn(e.ColumnIndex);
        internal void OnCellDoubleClick(object? s, DataGridViewCellEventArgs e)
        {
            if (e.RowIndex >= 0) owner.EditSelected();
        }

        internal void OnCellMouseDown(object? s, DataGridViewCellMouseEventArgs e)
        {
            // A right-click on an unselected row selects only that row. A right-click on a row
            // that is already selected keeps a multi-row selection intact.
            if (e.Button == MouseButtons.Right && e.RowIndex >= 0 && !owner._grid.Rows[e.RowIndex].Selected)
            {
                owner._grid.ClearSelection();
                owner._grid.Rows[e.RowIndex].Selected = true;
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
            // Keeps the close button right-aligned with a 6 logical pixel margin at every width.
            btnClose.Left = pnlBottom.ClientSize.Width - btnClose.Width - owner.LogicalToDeviceUnits(6);
        }
        internal void OnCloseClick(object? s, EventArgs e) => owner.Close();
    }

    private sealed partial class alg
    {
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
            // Fields alternate between a left column and a right column offset by 370 scaled
            // pixels, each column tracking its own y in yL and yR.
            int xb = col == 0 ? 0 : Scale(370);
            int yy = col == 0 ? yL : yR;
            var chk = new CheckBox { Text = label, Location = new Point(Scale(10) + xb, yy), Width = Scale(130), Height = Scale(22) };
            ctrl.Location = new Point(Scale(148) + xb, yy);
            ctrl.Width = Scale(210);
            if (ctrl is ComboBox cb) cb.DropDownStyle = ComboBoxStyle.DropDownList;
            fields.Add((chk, ctrl, field));
            // advance the row in the current column and alternate columns for the next field
            if (col == 0) { yL += step; col = 1; } else { yR += step; col = 0; }
            return ctrl;
        }
        internal void AddHeading(string title)
        {
            // A heading goes below the taller column, with a 6 pixel gap unless it is the first
            // heading.
            int yy = Math.Max(yL, yR) + (heads.Count == 0 ? 0 : Scale(6));
            heads.Add(new Label { Text = title, Location = new Point(Scale(10), yy),
                                  AutoSize = true, Font = new Font("Arial", 9f, FontStyle.Bold) });
            // Both columns restart under the heading, and the next field goes left.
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
