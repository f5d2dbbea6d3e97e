using System.Windows.Forms;
using System.Drawing;
using ShackAssistant.Helpers;
using ShackAssistant.Models;

namespace ShackAssistant.Forms;

/// <summary>Window for viewing and editing a single QSO log.</summary>
public partial class LogbookForm : Form
{
    /// <summary>Plots every mappable QSO of the current display on a map,
    /// highlighting the selected row. Grid edits update it live.</summary>
    private void OpenMap()
    {
        // Reuses the open map window rather than opening a second one.
        if (_mapForm is { IsDisposed: false })
        {
            _mapForm.Activate();
            return;
        }
        // These delegates are called later, so the map always reads the current display and
        // station locator.
        _mapForm = new LogbookMapForm(
            () => _displayedIndices.Select(i => _logbook.Records[i]).ToList(),
            CountryPoint,
            () => _logbook.Station.TryGetValue("Locator", out var loc) ? loc : "",
            q =>
            {
                // Matches by reference so QSOs with identical fields aren't confused. A record no
                // longer in the log yields -1 and nothing is edited.
                int i = _logbook.Records.FindIndex(r => ReferenceEquals(r, q));
                if (i >= 0) EditAt(i);
            },
            _settings);
        _mapForm.Show();
    }

    /// <summary>Centroid (lat, lon, name) for a call via the CTY prefix
    /// analysis — the fallback when a QSO has no grid.</summary>
    private (double Lat, double Lon, string Name)? CountryPoint(string call)
    {
        // Null when _dxcc is null or the call resolves to no country.
        var r = _dxcc?.Lookup(call, true, true);
        if (r == null || string.IsNullOrEmpty(r.Country)) return null;
        return (r.Latitude, r.Longitude, r.Country);
    }

    /// <summary>Opens the Logs menu's Statistics view against the same
    /// logbook object, so it always reflects QSOs logged this session.</summary>
    private void OpenStatistics()
    {
        var stats = new StatisticsForm(_logbook, LogbookName, _settings, _dxcc);
        // The wait indicator is disposed once the modeless Show returns.
        using (ShowWait("Calculating statistics, please wait..."))
            stats.Show(this);
    }

    /// <summary>Opens the Logs menu's Awards view against the same logbook
    /// object, so it always reflects QSOs logged this session.</summary>
    private void OpenAwards()
    {
        var awards = new AwardsForm(_logbook, LogbookName, _settings, _dxcc);
        using (ShowWait("Calculating awards, please wait..."))
            awards.Show(this);
    }

    /// <summary>Dialog to choose visible columns and their order. Saved to
    /// the settings under [LogbookLayout].visible_columns.</summary>
    private void CustomizeLayout()
    {
        // 96 DPI is the 100% baseline. At 144 DPI, sc = 1.5 and DPI(490) = 735.
        float sc = DeviceDpi / 96f;
        int DPI(int v) => (int)Math.Round(v * sc);

        // Both lists follow the on-screen order. Header texts must be unique, or ToDictionary
        // throws.
        var orderedCols = _grid.Columns.Cast<DataGridViewColumn>()
            .OrderBy(c => c.DisplayIndex).ToList();
        // Map header text back to column name (headers preserved).
        var headerToName = orderedCols.ToDictionary(c => c.HeaderText, c => c.Name);

        var visibleHeaders = orderedCols.Where(c => c.Visible)
            .Select(c => c.HeaderText).ToList();
        // Holds only the hidden columns, which seed the Available list.
        var allHeaders = orderedCols.Where(c => !c.Visible)
            .Select(c => c.HeaderText).ToList();

        using var dlg = new Form
        {
            Text = "Customize Column Layout",
            Icon = UITheme.AppIcon,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false,
            StartPosition = FormStartPosition.CenterParent,
            ClientSize = new Size(DPI(490), DPI(415)),
            Font = new Font("Arial", 9F),
        };

        Button Btn(string text, int y)
        {
            var b = new Button
            {
                Text = text, Location = new Point(DPI(217), DPI(y)), Size = new Size(DPI(60), DPI(26))
            };
            dlg.Controls.Add(b);
            return b;
        }

        dlg.Controls.Add(new Label
        {
            Text = "Available columns:", Location = new Point(DPI(10), DPI(8)), AutoSize = true
        });
        dlg.Controls.Add(new Label
        {
            Text = "Visible columns:", Location = new Point(DPI(310), DPI(8)), AutoSize = true
        });

        var lstAvail = new ListBox
        {
            Location = new Point(DPI(10), DPI(28)), Size = new Size(DPI(185), DPI(MaxFitWidth)),
            SelectionMode = SelectionMode.MultiExtended
        };
        var lstVis = new ListBox
        {
            Location = new Point(DPI(300), DPI(28)), Size = new Size(DPI(185), DPI(MaxFitWidth)),
            SelectionMode = SelectionMode.MultiExtended
        };
        dlg.Controls.Add(lstAvail);
        dlg.Controls.Add(lstVis);

        foreach (var h in allHeaders) lstAvail.Items.Add(h);
        foreach (var h in visibleHeaders) lstVis.Items.Add(h);

        var btnAdd = Btn(">", 38); var btnRemove = Btn("<", 68);
        var btnAddAll = Btn(">>", 98); var btnRemoveAll = Btn("<<", 128);
        var btnUp = Btn("↑", 174); var btnDown = Btn("↓", 204);

        var btnDefaults = new Button
        {
            Text = "Reset defaults", Location = new Point(DPI(10), DPI(377)),
            Size = new Size(DPI(110), DPI(28))
        };
        var btnOk = new Button { Text = "Apply", DialogResult = DialogResult.OK, Location = new Point(DPI(395), DPI(377)), Size = new Size(DPI(85), DPI(28)) };
        var btnCancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(DPI(295), DPI(377)), Size = new Size(DPI(85), DPI(28)) };
        dlg.Controls.AddRange(new Control[] { btnDefaults, btnCancel, btnOk });
        dlg.AcceptButton = btnOk; dlg.CancelButton = btnCancel;

        // Walk the selection from last to first so each RemoveAt leaves the indices still to be
        // read unchanged. The moved items land at the end of the Visible list in reverse order.
        btnAdd.Click += (_, __) => { for (int i = lstAvail.SelectedIndices.Count - 1; i >= 0; i--) { lstVis.Items.Add(lstAvail.Items[lstAvail.SelectedIndices[i]]); lstAvail.Items.RemoveAt(lstAvail.SelectedIndices[i]); } };
        // Same last-to-first walk as the add button, in the other direction.
        btnRemove.Click += (_, __) => { for (int i = lstVis.SelectedIndices.Count - 1; i >= 0; i--) { lstAvail.Items.Add(lstVis.Items[lstVis.SelectedIndices[i]]); lstVis.Items.RemoveAt(lstVis.SelectedIndices[i]); } };
        btnAddAll.Click += (_, __) => { while (lstAvail.Items.Count > 0) { lstVis.Items.Add(lstAvail.Items[0]); lstAvail.Items.RemoveAt(0); } };
        btnRemoveAll.Click += (_, __) => { while (lstVis.Items.Count > 0) { lstAvail.Items.Add(lstVis.Items[0]); lstVis.Items.RemoveAt(0); } };
        // The copy goes in above, which pushes the original down to i + 1, so that is the slot
        // removed. For i = 3: insert at 2, remove 4.
        btnUp.Click += (_, __) => { int i = lstVis.SelectedIndex; if (i > 0) { lstVis.Items.Insert(i - 1, lstVis.Items[i]); lstVis.Items.RemoveAt(i + 1); lstVis.SelectedIndex = i - 1; } };
        // Inserting at i + 2 puts the copy after the next item while the original stays at i. Once
        // the original is removed, the copy sits at i + 1.
        btnDown.Click += (_, __) => { int i = lstVis.SelectedIndex; if (i >= 0 && i < lstVis.Items.Count - 1) { lstVis.Items.Insert(i + 2, lstVis.Items[i]); lstVis.Items.RemoveAt(i); lstVis.SelectedIndex = i + 1; } };
        btnDefaults.Click += (_, __) => { HideAllOptionalQsos_Click(null, null!); dlg.DialogResult = DialogResult.OK; dlg.Tag = "defaults"; };

        // Cancel leaves the grid as it was; Reset defaults has applied and saved the defaults itself.
        if (dlg.ShowDialog(this) != DialogResult.OK || dlg.Tag is "defaults") return;

        // Apply new layout
        var newOrder = lstVis.Items.Cast<string>().ToList();

        // Hide everything first so any column not in the Visible list ends up hidden.
        foreach (DataGridViewColumn col in _grid.Columns)
            col.Visible = false;

        for (int i = 0; i < newOrder.Count; i++)
        {
            // Headers with no matching column are skipped.
            if (!headerToName.TryGetValue(newOrder[i], out var name)) continue;
            var col = _grid.Columns[name]; if (col == null) continue;
            col.Visible = true;
            MoveLast(col);
        }

        SaveLayout();
    }

    /// <summary>Sizes each visible column to its contents: widest of up to
    /// 8 of the longest cell values, capped at MaxFitWidth,
    /// never below MinimumWidth. Fill columns are never touched.</summary>
    private void AutoColumnWidth()
    {
        var cols = _grid.Columns.Cast<DataGridViewColumn>()
            .Where(c => c.Visible && c.AutoSizeMode != DataGridViewAutoSizeColumnMode.Fill)
            .ToArray();
        // With nothing to size, the cursor is never changed.
        if (cols.Length == 0) return;

        // Restored in finally so a failed measurement never leaves the wait cursor showing.
        var prev = Cursor;
        Cursor = Cursors.WaitCursor;
        try
        {
            var names = cols.Select(c => c.Name).ToArray();
            var samples = new List<string>[cols.Length];
            for (int i = 0; i < cols.Length; i++) samples[i] = new List<string>(8);

            // Gather up to 8 non-empty values per column from the displayed QSOs.
            foreach (var i in _displayedIndices)
            {
                var q = _logbook.Records[i];
                for (int c = 0; c < names.Length; c++)
                {
                    var t = CellText(q, names[c]);
                    if (t.Length == 0) continue;
                    var list = samples[c];
                    if (list.Count < 8) list.Add(t);
                    else
                    {
                        // Replace the shortest kept value if this one is longer.
                        int minIdx = 0;
                        for (int k = 1; k < list.Count; k++)
                            if (list[k].Length < list[minIdx].Length) minIdx = k;
                        if (t.Length > list[minIdx].Length) list[minIdx] = t;
                    }
                }
            }

            // MaxFitWidth and the padding are logical units, scaled here to the current DPI.
            int maxFit = LogicalToDeviceUnits(MaxFitWidth);
            int pad = LogicalToDeviceUnits(9);
            var font = _grid.DefaultCellStyle.Font ?? _grid.Font;

            for (int c = 0; c < names.Length; c++)
            {
                int width = 0;
                foreach (var t in samples[c])
                    width = Math.Max(width, TextRenderer.MeasureText(
                        t, font, Huge, TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width);
                // Padding is added before the cap, so the cap includes it. A 120 px text gets 129,
                // limited to maxFit. A column with no non-empty values gets just the padding, then
                // is raised to MinimumWidth.
                width = Math.Min(maxFit, width + pad);
                cols[c].Width = Math.Max(cols[c].MinimumWidth, width);
            }
        }
        finally { Cursor = prev; }
    }

    private void SaveLayout()
    {
        var visible = _grid.Columns.Cast<DataGridViewColumn>()
            .Where(c => c.Visible)
            .OrderBy(c => c.DisplayIndex)
            .Select(c => c.Name);
        // Stores column Names, not header texts, in display order, comma-joined. A name containing
        // a comma would not restore.
        _settings.Set("LogbookLayout", "visible_columns", string.Join(",", visible));
        _settings.Save();
    }

    private void RestoreLayout()
    {
        var saved = _settings.Get("LogbookLayout", "visible_columns", "");
        // With no saved layout, the grid keeps the visibility given when the columns were built.
        if (string.IsNullOrEmpty(saved)) return;
        var names = saved.Split(',', StringSplitOptions.RemoveEmptyEntries);
        foreach (DataGridViewColumn col in _grid.Columns)
            col.Visible = false;
        for (int i = 0; i < names.Length; i++)
        {
            // Saved names with no matching column are skipped.
            var col = _grid.Columns[names[i]];
            if (col == null) continue;
            col.Visible = true;
            MoveLast(col);
        }
        // Columns missing from the saved list are shown at the end.
        foreach (var n in new[] { "QslVia", "Contest", "State", "ArrlSect", "MyArrlSect" })
        {
            if (!names.Contains(n))
            {
                var col = _grid.Columns[n];
                if (col != null) { col.Visible = true; MoveLast(col); }
            }
        }
    }

    /// <summary>Moves a column behind all others, so columns moved in turn stand in that order.
    /// Count - 1 does it on .NET; Mono sorts the two columns that then share that index either
    /// way round, but takes an index past the end, which puts the column last.</summary>
    private void MoveLast(DataGridViewColumn col)
    {
        col.DisplayIndex = _grid.Columns.Count - 1;
        if (col.DisplayIndex < _grid.Columns.Count - 1) col.DisplayIndex = _grid.Columns.Count;
    }

    private void Save()
    {
        // The returned task is not awaited, so this returns before the write finishes. It does
        // nothing when _logStore is null.
        _logStore?.SaveAsync(_logbook);
    }

    private List<int> SelectedIndices()
    {
        // Returns indices into _logbook.Records, not grid rows. Rows past the end of
        // _displayedIndices are dropped.
        return _grid.SelectedRows.Cast<DataGridViewRow>()
            .Where(row => row.Index < _displayedIndices.Count)
            .Select(row => _displayedIndices[row.Index])
            .ToList();
    }

    /// <summary>
    /// Null or empty shows as "No". Any code not listed passes through unchanged.
    /// </summary>
    private static string QslDisplay(string? v) => v switch
    {
        "Y" => "Yes",
        "N" => "No",
        "R" => "Requested",
        "Q" => "Queued",
        "I" => "Invalid",
        "B" => "Bureau",
        "D" => "Direct",
        "V" => "Verified",
        _ => string.IsNullOrEmpty(v) ? "No" : v
    };

    private static DataGridViewTextBoxColumn Col(string name, string header, int width,
        bool fill, bool visible = true)
    {
        return new DataGridViewTextBoxColumn
        {
            Name = name,
            HeaderText = header,
            Width = width,
            AutoSizeMode = fill
                ? DataGridViewAutoSizeColumnMode.Fill
                : DataGridViewAutoSizeColumnMode.None,
            Visible = visible
        };
    }
}
