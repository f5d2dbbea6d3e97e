/*
 * Runs the logbook's secondary views and column layout tools: a modal duplicate finder, a view
 * reset, a single map window, a statistics window and a dialog for choosing and ordering visible
 * columns. The duplicate finder groups records in `_logbook.Records` by callsign, mode, band and a
 * chosen slice of the time. Every deletion it makes goes through `_logbook.DeleteQso`, then
 * `Save`, `RefreshGrid` and a fresh search. Column choices are written by `SaveLayout` as one
 * comma-joined setting, which `RestoreLayout` reads back. `AutoColumnWidth` sizes columns from a
 * capped sample of the displayed rows.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using ShackAssistant.Helpers;
using ShackAssistant.Models;

namespace ShackAssistant.Forms
{
    public partial class LogbookForm : Form
    {
        /// <summary>
        /// Builds and shows a modal dialog that lists groups of likely duplicate QSOs, each group
        /// in its own background colour. The three flags only set the initial state of the
        /// Hours/Minutes/Seconds boxes; the user can change them and search again.
        /// </summary>
        private void FindDuplicates(bool checkHours = true, bool checkMinutes = true, bool checkSeconds = false)
        {
            // An empty logbook returns here, before any dialog is built.
            if (_logbook.Records.Count == 0)
            { MessageBox.Show(this, "Logbook is empty.", "Duplicates",
                MessageBoxButtons.OK, MessageBoxIcon.Information); return; }

            // `groups` gets an entry only for keys seen at least twice. `rowToIdx` runs parallel
            // to `g2.Rows`, mapping each grid row position to its logbook index. All the closures
            // below share both lists.
            var groups = new Dictionary<(string, string, string), List<int>>();
            var rowToIdx = new List<int>();

            // Scale factor from the form's DPI: at 144 DPI `sc` is 1.5, so `Px(740)` gives 1110
            // device pixels.
            var sc = DeviceDpi / 96f;
            int Px(int v) => (int)Math.Round(v * sc);

            using var dlg = new Form
            {
                Text = "Duplicate Finder",
                Icon = UITheme.AppIcon,
                ClientSize = new Size(Px(740), Px(540)),
                MinimumSize = new Size(Px(640), Px(440)),
                StartPosition = FormStartPosition.CenterParent,
                Font = new Font("Arial", 9f)
            };

            var grpTime = new GroupBox
            {
                Text = "Time comparison precision",
                Dock = DockStyle.Top,
                Height = Px(54)
            };   // giusto per far respirare il testo
            var chkH = new CheckBox { Text = "Hours", Checked = checkHours, AutoSize = true, Location = new Point(Px(10), Px(20)) };
            var chkM = new CheckBox { Text = "Minutes", Checked = checkMinutes, AutoSize = true, Location = new Point(Px(78), Px(20)) };
            var chkS = new CheckBox { Text = "Seconds", Checked = checkSeconds, AutoSize = true, Location = new Point(Px(160), Px(20)) };
            var btnFind = new Button { Text = "Find Duplicates", Size = new Size(Px(130), Px(26)), Anchor = AnchorStyles.Top | AnchorStyles.Right };
            btnFind.Location = new Point(grpTime.Width - Px(138), Px(16));
            // Keeps the Find button 138 scaled pixels in from the group box's right edge whenever
            // the box is resized.
            grpTime.Resize += (_, _) => btnFind.Location = new Point(grpTime.Width - Px(138), Px(16));
            grpTime.Controls.AddRange(new Control[] { chkH, chkM, chkS, btnFind });

            // Status
            var pnlTop = new Panel { Dock = DockStyle.Top, Height = Px(26) };
            var lblInfo = new Label { Text = "", Location = new Point(Px(8), Px(6)), AutoSize = true, Font = new Font("Arial", 9f, FontStyle.Bold) };
            pnlTop.Controls.Add(lblInfo);

            // Pannello bottoni in fondo
            var pnlBtns = new Panel { Dock = DockStyle.Bottom, Height = Px(44) };
            var btnDelSel = new Button { Text = "Delete Selected", Location = new Point(Px(8), Px(8)), Size = new Size(Px(150), Px(28)) };
            var btnDelGroup = new Button { Text = "Delete Dupes (Best Kept)", Location = new Point(Px(168), Px(8)), Size = new Size(Px(180), Px(28)) };
            var btnClose = new Button { Text = "Close", DialogResult = DialogResult.Cancel, Size = new Size(Px(80), Px(28)), Anchor = AnchorStyles.Top | AnchorStyles.Right };
            btnClose.Location = new Point(pnlBtns.Width - Px(88), Px(8));
            pnlBtns.Resize += (_, _) => btnClose.Location = new Point(pnlBtns.Width - Px(88), Px(8));
            pnlBtns.Controls.AddRange(new Control[] { btnDelSel, btnDelGroup, btnClose });

            var g2 = new DataGridView
            {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                AllowUserToResizeRows = false,
                MultiSelect = true,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                RowHeadersVisible = false,
                Font = new Font("Arial", 9f)
            };
            g2.ColumnHeadersDefaultCellStyle.Alignment =
                DataGridViewContentAlignment.MiddleCenter;
            g2.ColumnHeadersDefaultCellStyle.Font =
                new Font(g2.Font, FontStyle.Bold);
            g2.DefaultCellStyle.Alignment =
                DataGridViewContentAlignment.MiddleCenter;
            UITheme.ApplyGrid(g2);
            g2.Columns.AddRange(new DataGridViewColumn[]
            {
                new DataGridViewTextBoxColumn{HeaderText="#",Width=Px(45)},
                new DataGridViewTextBoxColumn{HeaderText="Callsign",Width=Px(100)},
                new DataGridViewTextBoxColumn{HeaderText="Date",Width=Px(88)},
                new DataGridViewTextBoxColumn{HeaderText="Time",Width=Px(68)},
                new DataGridViewTextBoxColumn{HeaderText="Band",Width=Px(55)},
                new DataGridViewTextBoxColumn{HeaderText="Mode",Width=Px(55)},
                new DataGridViewTextBoxColumn{HeaderText="Frequency",Width=Px(80)},
                new DataGridViewTextBoxColumn{HeaderText="Name",Width=Px(110),AutoSizeMode=DataGridViewAutoSizeColumnMode.Fill}
            });

            dlg.SuspendLayout();
            // Docking follows reverse add order, so the fill grid, added first, is docked last and
            // takes only the space the top and bottom panels leave.
            dlg.Controls.Add(g2);  // Fill
            dlg.Controls.Add(pnlBtns);  // Bottom
            dlg.Controls.Add(pnlTop);  // Top
            dlg.Controls.Add(grpTime); // Top (aggiunto dopo, si posiziona sopra)
            dlg.CancelButton = btnClose;

            // Groups take colours in turn; with seven entries the eighth group wraps back to
            // `LightBlue`.
            var palette = new[] { Color.LightBlue, Color.White, Color.LightGreen,
                          Color.LightYellow, Color.LightPink,
                          Color.Lavender, Color.LightGray };

            // The first search runs on `Load`, so the grid is already filled when the dialog
            // appears.
            dlg.Load += (_, _) => SearchDupes();

            void SearchDupes()
            {
                // All three collections are cleared together, so `rowToIdx` never refers to rows
                // from an earlier search.
                groups.Clear(); rowToIdx.Clear(); g2.Rows.Clear();
                // Builds the time part of the key from the checked fields: Time "143512" with
                // Hours and Minutes checked gives "1435". With no box checked it returns an empty
                // string, so time plays no part in matching.
                string findKeyBasis(QsoRecord q)
                {
                    var sb = new System.Text.StringBuilder();
                    if (chkH.Checked) sb.Append(q.Time.Length >= 2 ? q.Time[0..2] : q.Time.PadRight(2, '0'));
                    if (chkM.Checked) sb.Append(q.Time.Length >= 4 ? q.Time[2..4] : q.Time.PadRight(2, '0'));
                    if (chkS.Checked) sb.Append(q.Time.Length >= 6 ? q.Time[4..6] : q.Time.PadRight(2, '0'));
                    return sb.ToString();
                }
                var seen = new Dictionary<(string, string, string), int>();
                for (int i = 0; i < _logbook.Records.Count; i++)
                {
                    var q = _logbook.Records[i];
                    // Submode and mode are joined and lowercased, e.g. Submode "USB" with Mode
                    // "SSB" gives "usb-ssb", so letter case alone never separates two records.
                    var mode = (string.IsNullOrWhiteSpace(q.Submode) ? q.Mode : q.Submode + "-" + q.Mode).ToLowerInvariant();
                    // Example key: ("K1ABC", "ft8", "20m|1435"). The band and time basis share one
                    // tuple slot, separated by "|".
                    var key = (q.Call.ToUpperInvariant(),
                               mode,
                               q.Band.ToLowerInvariant() + "|" + findKeyBasis(q));
                    // `seen` keeps the first index for each key. On the second hit a group is
                    // created, seeded with that first index, so each group holds at least two
                    // indices in ascending logbook order.
                    if (!seen.ContainsKey(key)) seen[key] = i;
                    else { var p = seen[key]; if (!groups.ContainsKey(key)) groups[key] = new List<int> { p }; groups[key].Add(i); }
                }
                int gc = 0;
                foreach (var kv in groups)
                {
                    var clr = palette[gc % palette.Length];
                    foreach (var idx in kv.Value)
                    {
                        var q = _logbook.Records[idx];
                        var row = new DataGridViewRow { DefaultCellStyle = { BackColor = clr } };
                        row.CreateCells(g2);
                        // The "#" column shows the 1-based logbook position; `rowToIdx` keeps the
                        // 0-based index for deletes.
                        row.Cells[0].Value = idx + 1;
                        row.Cells[1].Value = q.Call;
                        row.Cells[2].Value = FormatDate(q.UtcDate);
                        row.Cells[3].Value = q.Time;
                        row.Cells[4].Value = q.Band;
                        row.Cells[5].Value = !string.IsNullOrWhiteSpace(q.Submode) ? $"{q.Submode} · {q.Mode}" : q.Mode;
                        row.Cells[6].Value = q.FrequencyDisplay;
                        row.Cells[7].Value = q.LibreName;
                        g2.Rows.Add(row);
                        // Added once per row in the same order as `g2.Rows.Add`, which keeps the
                        // two lists aligned by position.
                        rowToIdx.Add(idx);
                    }
                    gc++;
                }
                // The group box title echoes the active precision, e.g. "HH:MM" when only Hours
                // and Minutes are checked.
                grpTime.Text = $"Time comparison precision — based on:  {(chkH.Checked ? "HH" : "")}{(chkM.Checked ? ":MM" : "")}{(chkS.Checked ? ":SS" : "")}";
                // Reports the number of groups and the total number of records across them; the
                // same record never appears in two groups.
                lblInfo.Text = groups.Count == 0
                    ? "✓  No duplicates found with current time precision."
                    : $"⚡ {groups.Count} duplicate group(s) · {groups.Sum(kv => kv.Value.Count)} records";
            }

            btnFind.Click += (_, _) => SearchDupes();

            btnDelSel.Click += (_, _) =>
            {
                // Grid row positions are translated to logbook indices through `rowToIdx`. The
                // `Index` check drops any row that has no mapping.
                var keys = g2.SelectedRows.Cast<DataGridViewRow>()
                    .Where(r => r.Index < rowToIdx.Count)
                    .Select(r => rowToIdx[r.Index]).ToList();
                if (keys.Count == 0)
                { MessageBox.Show(dlg, "Select records first.", "Delete", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
                if (MessageBox.Show(dlg, $"Delete {keys.Count} selected record(s)?",
                    "Confirm", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
                // Deleting from the highest index down means that, if a removal shifts later
                // records down, the lower indices still waiting to be deleted keep pointing at the
                // same records.
                foreach (var idx in keys.OrderByDescending(x => x).ToList())
                    _logbook.DeleteQso(idx);
                // The old row-to-index map is stale after deletion, so the search runs again to
                // rebuild it.
                Save(); RefreshGrid(); SearchDupes();
            };

            btnDelGroup.Click += (_, _) =>
            {
                // Selected rows are ordered by grid position. Within a group that is ascending
                // logbook order, so the first row is the lowest "#". The rows are not checked to
                // belong to one group: the topmost selected row is kept and every other selected
                // row is deleted.
                var sorted = g2.SelectedRows.Cast<DataGridViewRow>()
                    .Where(r => r.Index < rowToIdx.Count).OrderBy(r => r.Index).ToList();
                if (sorted.Count < 2)
                { MessageBox.Show(dlg, "Select ≥ 2 records from the same group.", "Delete Dupes",
                    MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
                // Example: selecting rows with # 12, 40 and 57 keeps 12, then deletes 57 and then
                // 40, highest index first.
                var toDelete = sorted.Skip(1).Select(r => rowToIdx[r.Index])
                                     .OrderByDescending(x => x).ToList();
                if (MessageBox.Show(dlg,
                    $"Keep the first (lowest #) and delete the other {toDelete.Count}?",
                    "Confirm", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
                foreach (var idx in toDelete) _logbook.DeleteQso(idx);
                Save(); RefreshGrid(); SearchDupes();
            };

            dlg.ResumeLayout(false);
            // Blocks until the dialog closes; the `using` declaration disposes it when the method
            // returns.
            dlg.ShowDialog(this);
        }

        // ── ResetView ─────────────────────────────────────────────
        private void ResetView()
        {
            // Clears the search text, sets sorting to column 0 descending and empties the display
            // filter, closing its window if one is open, before redrawing.
            _txtSearch.Text = "";
            _sortCol = 0; _sortAsc = false;
            _displayFilter.Clear();
            if (_displayFilterForm is { IsDisposed: false }) _displayFilterForm.Close();
            RefreshGrid();
        }

        private void OpenMap()
        {
            // Only one map window exists at a time; a live one is brought forward instead of a
            // second being created.
            if (_mapForm is { IsDisposed: false })
            { _mapForm.Activate(); return; }

            // The map gets delegates rather than copies, so each time it asks for QSOs it reads
            // the currently displayed records, and each time it asks for the home grid it reads
            // the current station "Locator" (empty if unset).
            _mapForm = new LogbookMapForm(
                qsos: () => _displayedIndices
                    .Select(i => _logbook.Records[i]).ToList(),
                countryPoint: CountryPoint,
                myGridProvider: () => _logbook.Station.TryGetValue("Locator", out var gsq) ? gsq : "",
                onQsoSelected: q =>
                {
                    // Matches by reference, so only the exact record object shown on the map is
                    // found; if that record is no longer in the logbook, `idx` is -1 and nothing
                    // is edited.
                    var idx = _logbook.Records.FindIndex(r => ReferenceEquals(r, q));
                    if (idx >= 0) EditAt(idx);
                },
                settings: _settings);
            _mapForm.Show();   // modeless - the logbook stays usable
        }

        /// <summary>Country centroid for the callsign, or null if unknown.</summary>
        private (double Lat, double Lon, string Country)? CountryPoint(string call)
        {
            // Returns null when no `_dxcc` is loaded, when the lookup finds nothing, or when the
            // entry has an empty country name.
            var dx = _dxcc?.Lookup(call);
            return dx != null && !string.IsNullOrEmpty(dx.Country)
                ? (dx.Latitude, dx.Longitude, dx.Country)
                : null;
        }

        private void OpenStatistics()
        {
            var stats = new StatisticsForm(_logbook, LogbookName, _settings, _dxcc);
            // `Show` is modeless and returns at once, so the wait indicator is disposed as soon as
            // the window has been shown.
            using (ShowWait("Calculating statistics, please wait..."))
                stats.Show(this);   // modeless - the logbook stays usable
        }

        // ── CustomizeLayout ───────────────────────────────────────
        // Column-order names so the custom layout can be saved.
        private void CustomizeLayout()
        {
            var sc = DeviceDpi / 96f;
            int Px(int v) => (int)Math.Round(v * sc);
            var orderedCols = _grid.Columns.Cast<DataGridViewColumn>()
                                   .OrderBy(c => c.DisplayIndex).ToList();
            // The list boxes hold header text, and this map turns it back into column `Name`s on
            // Apply. `ToDictionary` throws if two columns share the same header text.
            var headerToName = orderedCols.ToDictionary(c => c.HeaderText, c => c.Name);
            var visible = orderedCols.Where(c => c.Visible).Select(c => c.HeaderText).ToList();
            var hidden = orderedCols.Where(c => !c.Visible).Select(c => c.HeaderText).ToList();

            using var dlg = new Form
            {
                Text = "Customize Column Layout",
                Icon = UITheme.AppIcon,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false,
                StartPosition = FormStartPosition.CenterParent,
                ClientSize = new Size(Px(490), Px(415)),
                Font = new Font("Arial", 9f)
            };

            dlg.Controls.Add(new Label { Text = "Available columns:", Location = new Point(Px(10), Px(8)), AutoSize = true });
            dlg.Controls.Add(new Label { Text = "Visible columns:", Location = new Point(Px(310), Px(8)), AutoSize = true });
            var lstAvail = new ListBox { Location = new Point(Px(10), Px(28)), Size = new Size(Px(185), Px(MaxFitWidth)), SelectionMode = SelectionMode.MultiExtended };
            var lstVis = new ListBox { Location = new Point(Px(300), Px(28)), Size = new Size(Px(185), Px(MaxFitWidth)), SelectionMode = SelectionMode.MultiExtended };
            dlg.Controls.Add(lstAvail);
            dlg.Controls.Add(lstVis);
            foreach (var h in hidden) lstAvail.Items.Add(h);
            foreach (var h in visible) lstVis.Items.Add(h);

            // Places a button at the shared x position between the two lists and adds it to the
            // dialog.
            Button MiddleButton(string text, int y)
            {
                var btn = new Button { Text = text, Location = new Point(Px(202), Px(y)) };
                dlg.Controls.Add(btn);
                return btn;
            }

            var btnAdd = MiddleButton(">", 38);
            var btnRem = MiddleButton("<", 68);
            var btnAllR = MiddleButton(">>", 98);
            var btnAllL = MiddleButton("<<", 128);
            var btnUp = MiddleButton("↑", 174);
            var btnDn = MiddleButton("↓", 204);
            btnAdd.Click += (_, _) =>
            {
                // The selection is copied with `ToList` first, because removing items changes
                // `SelectedItems` while it is being enumerated.
                foreach (var s in lstAvail.SelectedItems.Cast<string>().ToList())
                { lstAvail.Items.Remove(s); lstVis.Items.Add(s); }
            };
            btnRem.Click += (_, _) =>
            {
                foreach (var s in lstVis.SelectedItems.Cast<string>().ToList())
                { lstVis.Items.Remove(s); lstAvail.Items.Add(s); }
            };
            btnAllR.Click += (_, _) =>
            {
                foreach (var s in lstAvail.Items.Cast<string>().ToList())
                { lstAvail.Items.Remove(s); lstVis.Items.Add(s); }
            };
            btnAllL.Click += (_, _) =>
            {
                foreach (var s in lstVis.Items.Cast<string>().ToList())
                { lstVis.Items.Remove(s); lstAvail.Items.Add(s); }
            };
            // Up/down reorder only the visible list, and that order becomes the grid's display
            // order on Apply.
            btnUp.Click += (_, _) => MoveItem(lstVis, -1);
            btnDn.Click += (_, _) => MoveItem(lstVis, +1);

            // Reset defaults button
            var btnReset = new Button
            {
                Text = "Reset defaults",
                Location = new Point(Px(10), Px(377)),
                Size = new Size(Px(110), Px(28))
            };
            btnReset.Click += (_, _) =>
            {
                // The visible list is filled with `DefaultColumns` in their defined order. Every
                // other column goes to the available list in its current display order.
                lstVis.Items.Clear();
                foreach (var h in DefaultColumns) lstVis.Items.Add(h);
                lstAvail.Items.Clear();
                foreach (var c in orderedCols)
                    if (!DefaultColumns.Contains(c.HeaderText)) lstAvail.Items.Add(c.HeaderText);
                foreach (var h in DefaultColumns) lstAvail.Items.Remove(h);
            };
            dlg.Controls.Add(btnReset);

            var btnCancel = new Button
            {
                Text = "Cancel",
                DialogResult = DialogResult.Cancel,
                Location = new Point(Px(295), Px(377)),
                Size = new Size(Px(85), Px(28))
            };
            var btnApply = new Button
            {
                Text = "Apply",
                DialogResult = DialogResult.OK,
                Location = new Point(Px(395), Px(377)),
                Size = new Size(Px(85), Px(28))
            };
            dlg.Controls.Add(btnCancel); dlg.Controls.Add(btnApply);
            dlg.AcceptButton = btnApply; dlg.CancelButton = btnCancel;

            // Cancel or closing the dialog leaves the grid and the saved layout untouched.
            if (dlg.ShowDialog(this) != DialogResult.OK) return;

            // Converti nomi → name
            var selectedOrder = lstVis.Items.Cast<string>().ToList();
            // Every column is hidden first, so any column left in the available list stays hidden.
            // Each listed column is then shown with `DisplayIndex` equal to its list position.
            foreach (DataGridViewColumn c in _grid.Columns)
                c.Visible = false;
            for (int i = 0; i < selectedOrder.Count; i++)
            {
                if (headerToName.TryGetValue(selectedOrder[i], out var colName))
                {
                    var col = _grid.Columns[colName];
                    if (col != null)
                    {
                        col.Visible = true;
                        col.DisplayIndex = i;
                    }
                }
            }
            // Persists the new order so `RestoreLayout` can reapply it later.
            SaveLayout();
        }

        // ── Layout helpers ────────────────────────────────────────

        private void AutoColumnWidth()
        {
            // Only visible, non-fill columns are sized here; fill columns take the leftover width
            // from the grid.
            var cols = _grid.Columns.Cast<DataGridViewColumn>()
                        .Where(c => c.Visible && c.AutoSizeMode != DataGridViewAutoSizeColumnMode.Fill)
                        .ToArray();
            if (cols.Length == 0) return;

            var oldCursor = Cursor;
            // The wait cursor is put back in `finally`, even if measuring throws.
            Cursor = Cursors.WaitCursor;
            try
            {
                var names = cols.Select(c => c.Name).ToArray();

                // Collect a bounded candidate set per column from the displayed rows -
                // not every string - so this stays fast on thousands of QSOs.
                var candidates = new List<string>[cols.Length];
                for (int i = 0; i < cols.Length; i++) candidates[i] = new List<string>(8);

                // Only the rows currently displayed are sampled, so hidden or filtered rows do not
                // widen any column.
                foreach (int ri in _displayedIndices)
                {
                    var q = _logbook.Records[ri];
                    for (int ci = 0; ci < names.Length; ci++)
                    {
                        var t = CellText(q, names[ci]);
                        if (t.Length == 0) continue;
                        var list = candidates[ci];
                        // Each column keeps its eight longest strings by character count. If
                        // lengths are 3,5,4,6,7,3,5,8 and a 6-character value arrives, the first 3
                        // is replaced.
                        if (list.Count < 8) list.Add(t);   // cap kept per column
                        else
                        {
                            // Replace the shortest when this one is longer, so the
                            // final pick is a genuinely long value, not the first seen.
                            int shortest = 0;
                            for (int k = 1; k < list.Count; k++)
                                if (list[k].Length < list[shortest].Length) shortest = k;
                            if (t.Length > list[shortest].Length) list[shortest] = t;
                        }
                    }
                }

                const int maxFit = MaxFitWidth;                 // DIP before DPI scaling
                // The cap and padding are converted from logical to device units; at 192 DPI the
                // 9-unit padding becomes 18 pixels.
                int capPx = LogicalToDeviceUnits(maxFit);       // device pixels
                int padPx = LogicalToDeviceUnits(9);            // a little breathing room
                var font = _grid.DefaultCellStyle.Font ?? _grid.Font;

                for (int i = 0; i < cols.Length; i++)
                {
                    int w = 0;
                    foreach (var t in candidates[i])
                        w = Math.Max(w, TextRenderer.MeasureText(t, font, Huge,
                            TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width);
                    // Example: longest candidate 120 px plus 18 px padding gives 138, unless the
                    // cap is smaller. A column with no candidates gets just the padding, or its
                    // `MinimumWidth` if that is larger.
                    w = Math.Min(capPx, w + padPx);   // MinimumWidth still wins if larger
                    cols[i].Width = Math.Max(cols[i].MinimumWidth, w);
                }
            }
            finally
            {
                Cursor = oldCursor;
            }
        }
        private void SaveLayout()
        {
            // Only visible columns are saved, as internal `Name`s in display order; hidden columns
            // are recorded by their absence.
            var names = _grid.Columns.Cast<DataGridViewColumn>()
                .Where(c => c.Visible)
                .OrderBy(c => c.DisplayIndex)
                .Select(c => c.Name);
            _settings.Set("LogbookLayout", "visible_columns", string.Join(",", names));
            _settings.Save();
        }

        private void RestoreLayout()
        {
            // An empty or missing setting returns here, leaving the grid's current visibility as
            // it is.
            var saved = _settings.Get("LogbookLayout", "visible_columns", "");
            if (string.IsNullOrEmpty(saved)) return;

            var visible = saved.Split(',', StringSplitOptions.RemoveEmptyEntries);
            // Every column starts hidden, so only names in the saved list are shown.
            foreach (DataGridViewColumn c in _grid.Columns)
                c.Visible = false;
            int slot = 0;
            for (int i = 0; i < visible.Length; i++)
            {
                // Names no longer present in the grid are skipped and take no slot in the
                // display order.
                var col = _grid.Columns[visible[i]];
                if (col != null)
                {
                    col.Visible = true;
                    col.DisplayIndex = slot++;
                }
            }

            // Columns added since this layout was saved start out hidden. Reveal the
            // newly added fields at the end of the grid - after the columns the user
            // picked - rather than leaving them out of sight.
            foreach (var name in new[] { "QslVia", "Contest", "State", "ArrlSect", "MyArrlSect" })
            {
                if (visible.Contains(name)) continue;
                var col = _grid.Columns[name];
                if (col == null) continue;
                col.Visible = true;
                // Each column revealed here is moved to the last position, so they end up after
                // the saved columns, in this array's order.
                col.DisplayIndex = _grid.Columns.Count - 1;
            }
        }

        /// <summary>
        /// Starts the store's asynchronous save and returns without waiting; with no store set,
        /// nothing is saved.
        /// </summary>
        private void Save() => _logStore?.SaveAsync(_logbook);
        /// <summary>
        /// Maps selected rows of the main grid to logbook indices through `_displayedIndices`, the
        /// same row-to-record mapping the duplicate finder keeps in `rowToIdx`.
        /// </summary>
        private List<int> SelectedIndices() =>
            _grid.SelectedRows.Cast<DataGridViewRow>()
                 .Where(r => r.Index < _displayedIndices.Count)
                 .Select(r => _displayedIndices[r.Index]).ToList();

        /// <summary>
        /// Turns a one-letter QSL status into a word. Null or empty shows as "No", and any other
        /// unlisted value is shown unchanged.
        /// </summary>
        private static string QslDisplay(string v) => v switch
        {
            "Y" => "Yes",
            "N" => "No",
            "R" => "Requested",
            "Q" => "Queued",
            "I" => "Invalid",
            "B" => "Bureau",
            "D" => "Direct",
            _ => string.IsNullOrEmpty(v) ? "No" : v
        };

        /// <summary>
        /// Column factory: `fill` gives Fill auto-sizing, otherwise the column keeps the given
        /// fixed `width`.
        /// </summary>
        private static DataGridViewTextBoxColumn Col(string name, string header, int width, bool fill, bool visible = true) => new()
        {
            Name = name,
            HeaderText = header,
            Width = width,
            AutoSizeMode = fill ? DataGridViewAutoSizeColumnMode.Fill : DataGridViewAutoSizeColumnMode.None,
            Visible = visible
        };
    }
}
