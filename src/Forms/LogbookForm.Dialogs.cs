/*
 * Supports the logbook window's dialogs: a LoTW upload, an import scan, a choice prompt, a mode
 * filter, a simple OK dialog, a duplicate finder and a column chooser. Each nested class holds the
 * controls and values one dialog needs, so its event handlers can share them as fields instead of
 * captured locals. The upload writes the chosen records to a temporary ADIF file and runs TQSL on
 * it, then marks the records as sent if the exit code allows. The duplicate finder groups records
 * by callsign, date and a time cut to the chosen precision. It can delete a selection, or every
 * record in a group except the most complete one.
 */
using ShackAssistant.Helpers;
using ShackAssistant.Models;

namespace ShackAssistant.Forms
{
    public partial class LogbookForm : Form
    {
        private sealed partial class LotwUploadJob
        {
            /// <summary>
            /// Handled as async void. Everything after the location check runs inside the try, so a
            /// failed export, file write or process start becomes a status message rather than an
            /// unhandled exception. On success the buttons stay disabled except Cancel, which is
            /// relabelled Close. On failure both buttons come back so the user can retry.
            /// </summary>
            internal async void OnUploadClick(object? s, EventArgs e)
            {
                var location = cmbLocation.Text.Trim();
                if (string.IsNullOrEmpty(location))
                {
                    MessageBox.Show(wnd,
                        "Please enter or select a Station Location.",
                        "Upload to LoTW",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
                    return;
                }

                // Both buttons stay disabled while TQSL runs, so a second upload cannot start and
                // the window cannot be closed mid-run. Each exit path below re-enables at least
                // Cancel.
                btnUpload.Enabled = false;
                btnCancel.Enabled = false;
                lblStatus.Text    = "Writing ADIF file...";

                // Write ADIF to temp file
                var tempPath = Path.Combine(Path.GetTempPath(),
                    $"shackassistant_lotw_{DateTime.Now:yyyyMMddHHmmss}.adif");

                try
                {
                    // The station callsign comes from the logbook's station settings and defaults
                    // to an empty string.
                    var callsign = form._logbook.StationGet("Callsign", "");
                    var adif = AdifHelper.Export(recs, callsign, AdifHelper.ExportFormat.Normal);
                    File.WriteAllText(tempPath, adif);

                    lblStatus.Text = "TQSL is running...";

                    var psi = new System.Diagnostics.ProcessStartInfo
                    {
                        FileName               = tqslPath,
                        UseShellExecute        = false,
                        CreateNoWindow         = true,
                        RedirectStandardError  = true
                    };
                    // Mono's Process.Start reads Arguments only and ignores ArgumentList, so each
                    // argument is added there, quoted where it needs it.
                    foreach (var arg in new[] { "-x", "-d", "-a", "compliant", "-l", location, "-u", tempPath })
                        new System.Diagnostics.ProcessArgumentList(psi).Add(arg);

                    var stderrLines = new System.Collections.Generic.List<string>();

                    using var proc = System.Diagnostics.Process.Start(psi)!;
                    // This handler runs off the UI thread. Lines are stored for parsing after
                    // exit, and screen output goes through BeginInvoke. Screen output is skipped
                    // if the window handle no longer exists.
                    proc.ErrorDataReceived += (ps, pe) =>
                    {
                        if (pe.Data == null) return;
                        stderrLines.Add(pe.Data);
                        if (wnd.IsHandleCreated)
                            wnd.BeginInvoke(() =>
                            {
                                txtOutput.AppendText(pe.Data + Environment.NewLine);
                                txtOutput.ScrollToCaret();
                            });
                    };
                    // Asynchronous reading must start after Start and after the handler is
                    // attached, or no stderr lines are delivered.
                    proc.BeginErrorReadLine();
                    // The blocking wait runs on a pool thread so the dialog stays responsive. The
                    // await resumes on the UI thread, so the label and grid updates below touch
                    // controls from their own thread.
                    await Task.Run(() => proc.WaitForExit());

                    var exitCode = proc.ExitCode;

                    // Parse TQSL summary
                    var attempted   = 0;
                    var duplicates  = 0;
                    foreach (var line in stderrLines)
                    {
                        // The count is the fourth space-separated word. For example, "Attempting
                        // to upload 12 QSOs" splits into Attempting, to, upload, 12, so attempted
                        // becomes 12. A later matching line overwrites an earlier one.
                        if (line.StartsWith("Attempting to upload", StringComparison.OrdinalIgnoreCase))
                        {
                            var parts = line.Split(' ');
                            if (parts.Length >= 4 && int.TryParse(parts[3], out var n)) attempted = n;
                        }
                        // Each line with this prefix counts as one duplicate.
                        if (line.StartsWith("Previously Signed QSO", StringComparison.OrdinalIgnoreCase))
                            duplicates++;
                    }

                    // Delete temp file
                    try { File.Delete(tempPath); } catch { }

                    if (exitCode == 0 || exitCode == 9) // 9 = partial success, all marked uploaded
                    {
                        RememberLocation(location);

                        // Mark all records as uploaded
                        var sentDate = DateTime.UtcNow.ToString("yyyy-MM-dd");
                        foreach (var rec in recs)
                        {
                            rec.LotwSent     = "Y";
                            rec.LotwSentDate = sentDate;
                        }
                        // The records are saved first, then the grid is redrawn, and only then are
                        // listeners told the logbook changed.
                        form.Save();
                        form.RefreshGrid();
                        form.LogbookChanged?.Invoke();

                        // If neither count was found in TQSL's output, the summary falls back to
                        // the number of records handed over. With counts 12 and 3 it reads
                        // "Uploaded: 12, Duplicates: 3". With 0 and 2 it reads "Uploaded: 0,
                        // Duplicates: 2".
                        var summary = (duplicates > 0 || attempted > 0)
                            ? $"Uploaded: {attempted}" +
                              (duplicates > 0 ? $", Duplicates: {duplicates}" : "")
                            : $"{recs.Count} QSO(s) processed";

                        if (exitCode == 9)
                        {
                            AppLogger.Lotw.Warn($"Upload partial: {summary} (location: {location}).");
                            lblStatus.ForeColor = Color.OrangeRed;
                            lblStatus.Text = $"Done — {summary}. All marked as sent.";
                        }
                        else
                        {
                            AppLogger.Lotw.Info($"Upload successful: {summary} (location: {location}).");
                            lblStatus.ForeColor = Color.DarkGreen;
                            lblStatus.Text = $"Done — {summary}.";
                        }
                        btnCancel.Text    = "Close";
                        btnCancel.Enabled = true;
                    }
                    else
                    {
                        // Only the listed exit codes have their own text. Any other code is
                        // reported with its number.
                        var msg = exitCode switch
                        {
                            1  => "User cancelled.",
                            2  => "LoTW rejected the submission.",
                            4  => "TQSL error.",
                            6  => "Cannot open input file.",
                            7  => "Cannot open output file.",
                            8  => "All QSOs were duplicates or out of range.",
                            11 => "Network or LoTW connection failure.",
                            _  => $"Unknown error (code {exitCode})."
                        };
                        AppLogger.Lotw.Warn($"Upload failed (exit {exitCode}): {msg}");
                        // Exit code 8 gets the orange colour also used for partial success, not
                        // the red used for other failures.
                        lblStatus.ForeColor = exitCode == 8 ? Color.OrangeRed : Color.Red;
                        lblStatus.Text      = $"Upload failed: {msg}";
                        btnCancel.Enabled   = true;
                        btnUpload.Enabled   = true;
                    }
                }
                catch (Exception ex)
                {
                    // The temp file may not have been written yet, so a failed delete is ignored.
                    try { File.Delete(tempPath); } catch { }
                    lblStatus.ForeColor = Color.Red;
                    lblStatus.Text      = $"Error: {ex.Message}";
                    btnCancel.Enabled   = true;
                    btnUpload.Enabled   = true;
                }
            }
        }

        /// <summary>
        /// Holds the values the import scan needs: the parsed records, fallback callsign and
        /// operator, the keys of records already in the log, the two output lists, and the progress
        /// controls.
        /// </summary>
        private sealed class ImportScanState
        {
            public float sc;
            public System.Collections.Generic.List<QsoRecord> parsed = null!;
            public string cs = null!;
            public string op = null!;
            public bool isContestLog;
            public LogbookForm form = null!;
            public System.Collections.Generic.HashSet<string> existingKeys = null!;
            public System.Collections.Generic.List<QsoRecord> dupeRecs = null!;
            public System.Collections.Generic.List<QsoRecord> newRecs = null!;
            public System.Windows.Forms.ProgressBar pgBar = null!;
            public System.Windows.Forms.Label lblCounter = null!;

            /// <summary>
            /// Truncates toward zero. With sc 1.25, 95 becomes 118.
            /// </summary>
            internal int Scaled(int px) { return (int)(px * sc); }

            /// <summary>
            /// Fills in missing fields on each parsed record, then sorts it into dupeRecs or
            /// newRecs by its callsign/date/time key. pgBar.Invoke runs each progress update on the
            /// control's thread and waits for it. pgBar.Maximum must be at least parsed.Count, or
            /// setting Value throws.
            /// </summary>
            internal void ScanRecords()
            {
                for (int i = 0; i < parsed.Count; i++)
                {
                    var rec = parsed[i];

                    // Station callsign and operator are filled in only where the imported record
                    // left them empty.
                    if (string.IsNullOrEmpty(rec.MyCallsign)) rec.MyCallsign = cs;
                    if (string.IsNullOrEmpty(rec.MyOperator)) rec.MyOperator = op;

                    if (isContestLog)
                    {
                        // For a contest log with a non-empty contest name, that name replaces
                        // whatever Contest value the record carried.
                        var contestName = form._logbook.Contest?.Name.Trim() ?? "";
                        if (contestName.Length > 0) rec.Contest = contestName;
                    }

                    // The DXCC lookup runs only when a lookup table exists and the country is
                    // blank. Zones and entity code are then filled only where they are also blank.
                    if (form._dxcc != null && string.IsNullOrEmpty(rec.Country))
                    {
                        var info = form._dxcc.Lookup(rec.Callsign, true, true);
                        if (info != null)
                        {
                            rec.Country = info.Country;
                            if (string.IsNullOrEmpty(rec.CqZone))  rec.CqZone  = info.CqZone.ToString();
                            if (string.IsNullOrEmpty(rec.ItuZone)) rec.ItuZone = info.ItuZone.ToString();
                            if (string.IsNullOrEmpty(rec.Dxcc))    rec.Dxcc    = info.EntityCode;
                        }
                    }

                    // The time is cut to its first five characters, and a shorter time is used
                    // whole. For example, "12:34:56" gives "12:34". A null time gives "".
                    var hhmm = rec.Time?.Length >= 5 ? rec.Time[..5] : rec.Time ?? "";
                    // The callsign is upper-cased before joining. existingKeys must be built in
                    // the same form for any match to happen.
                    var key = $"{rec.Callsign.ToUpper()}_{rec.Date}_{hhmm}";
                    if (existingKeys.Contains(key)) dupeRecs.Add(rec);
                    else newRecs.Add(rec);

                    var prog = i + 1;
                    pgBar.Invoke(() =>
                    {
                        pgBar.Value = prog;
                        lblCounter.Text = $"{prog} / {parsed.Count}";
                    });
                }
            }
        }

        /// <summary>
        /// Lays out a row of action buttons for a choice prompt and records which one was pressed.
        /// </summary>
        private sealed class ChoiceDialogState
        {
            public float sc;
            public int bx;
            public string result = null!;
            public System.Windows.Forms.Form dlg = null!;

            /// <summary>
            /// Scales a layout value by sc and truncates toward zero.
            /// </summary>
            internal int Scaled(int px) { return (int)(px * sc); }

            /// <summary>
            /// The caller sets bx to the first button's x. Each call places a 95-wide button there
            /// at y 74, all scaled, then moves bx on by 103, which leaves an 8-unit gap. A click
            /// stores the action string in result and ends the modal dialog with OK.
            /// </summary>
            internal void AddButton(string text, string action, Color bg)
            {
                var btn = new System.Windows.Forms.Button
                {
                    Text = text, Location = new Point(bx, Scaled(74)),
                    Size = new Size(Scaled(95), Scaled(30)), BackColor = bg
                };
                btn.Click += (s, e) => { result = action; dlg.DialogResult = DialogResult.OK; };
                dlg.Controls.Add(btn);
                bx += Scaled(103);
            }
        }

        /// <summary>
        /// Keeps a tri-state "all" checkbox in step with the per-mode checkboxes.
        /// </summary>
        private sealed class ModeFilterState
        {
            public LogbookForm form = null!;
            public bool updating;
            public System.Collections.Generic.List<CheckBox> modeChks = null!;
            public CheckBox chkAll = null!;
            public System.EventHandler? modeCheckedHandler;
            public Action<CheckBox>? applyAllAction;

            /// <summary>
            /// Scales by the form's DPI. At 144 DPI the factor is 1.5, so 20 becomes 30.
            /// </summary>
            internal int Scaled(int px) { return (int)((form.DeviceDpi / 96f) * px); }

            /// <summary>
            /// The updating flag blocks re-entry. Setting chkAll's state raises its own event,
            /// which would otherwise push its value back onto every mode box. The result is Checked
            /// when all are checked, Indeterminate when some are, and Unchecked when none are.
            /// </summary>
            internal void ModeCheckedChanged(object? a, EventArgs b)
            {
                if (updating) return;
                updating = true;
                bool all  = modeChks.All(c => c.Checked);
                bool some = modeChks.Any(c => c.Checked);
                chkAll.CheckState = all ? CheckState.Checked : (some ? CheckState.Indeterminate : CheckState.Unchecked);
                updating = false;
            }

            /// <summary>
            /// Copies chkAll's checked value to every mode box. The guard stops each box's change
            /// from recomputing chkAll midway.
            /// </summary>
            internal void AllCheckedChanged(object? a, EventArgs b)
            {
                if (updating) return;
                updating = true;
                // The delegate is created once and kept in applyAllAction, so later clicks reuse
                // it.
                modeChks.ForEach(applyAllAction ?? (applyAllAction = ApplyAllState));
                updating = false;
            }

            internal void ApplyAllState(CheckBox c) { c.Checked = chkAll.Checked; }
        }

        private sealed class SimpleDialogState
        {
            public LogbookForm form = null!;
            public System.Windows.Forms.Form dlg = null!;

            /// <summary>
            /// Scales by the form's DPI relative to 96, as in ModeFilterState.
            /// </summary>
            internal int Scaled(int px) { return (int)((form.DeviceDpi / 96f) * px); }

            /// <summary>
            /// Setting DialogResult on a dialog shown with ShowDialog closes it and returns OK to
            /// the caller.
            /// </summary>
            internal void OkClick(object? s, EventArgs e)
            {
                dlg.DialogResult = DialogResult.OK;
            }
        }

        /// <summary>
        /// Runs the duplicate finder. groups maps each duplicate key to its record positions, and
        /// rowToIdx maps each grid row back to a position in the logbook.
        /// </summary>
        private sealed class DuplicateDialogState
        {
            public float sc;
            public System.Windows.Forms.Button btnFind = null!;
            public System.Windows.Forms.GroupBox grpTime = null!;
            public System.Windows.Forms.Button btnClose = null!;
            public System.Windows.Forms.Panel pnlBtns = null!;
            public System.Collections.Generic.Dictionary<(string, string, string), System.Collections.Generic.List<int>> groups = null!;
            public LogbookForm form = null!;
            public CheckBox chkS = null!;
            public CheckBox chkM = null!;
            public CheckBox chkH = null!;
            public System.Windows.Forms.Label lblInfo = null!;
            public System.Windows.Forms.DataGridView g2 = null!;
            public System.Collections.Generic.List<int> rowToIdx = null!;
            public System.Drawing.Color[] palette = null!;
            public System.Windows.Forms.Form dlg = null!;
            public Func<DataGridViewRow, int>? rowIndexSelector;
            public Func<int, int>? completenessSelector;

            internal int Scaled(int px) { return (int)(px * sc); }
            /// <summary>
            /// Keeps the Find button anchored near the right edge of the time group as it resizes.
            /// </summary>
            internal void TimeGroupResize(object? s, EventArgs e) { btnFind.Left = grpTime.Width - Scaled(138); }
            /// <summary>
            /// Keeps the Close button anchored near the right edge of the button panel as it
            /// resizes.
            /// </summary>
            internal void ButtonPanelResize(object? s, EventArgs e) { btnClose.Left = pnlBtns.Width - Scaled(88); }

            internal void FindDuplicates()
            {
                // Holds the first record position seen for each key. A group is created only when
                // a key repeats.
                var firstSeen = new System.Collections.Generic.Dictionary<(string, string, string), int>();
                groups.Clear();

                for (int i = 0; i < form._logbook.Records.Count; i++)
                {
                    var r  = form._logbook.Records[i];
                    var cs = r.Callsign.Trim().ToUpper();
                    // Records with a blank callsign never take part in duplicate matching.
                    if (string.IsNullOrEmpty(cs)) continue;

                    var hhmm = r.Time.Trim();
                    // Each unchecked box shortens the time further, and later steps override
                    // earlier ones. With "12:34:56": seconds off gives "12:34", minutes off gives
                    // "12", hours off gives "" and matches on date alone.
                    if (!chkS.Checked && hhmm.Length >= 5) hhmm = hhmm[..5];
                    if (!chkM.Checked && hhmm.Length >= 2) hhmm = hhmm[..2];
                    if (!chkH.Checked) hhmm = "";

                    var key = (cs, r.Date, hhmm);
                    // On a repeat, the group is seeded with the first position and then gets the
                    // current one. Groups therefore hold two or more positions in ascending order.
                    if (firstSeen.TryGetValue(key, out int first))
                    {
                        if (!groups.ContainsKey(key)) groups[key] = new() { first };
                        groups[key].Add(i);
                    }
                    else firstSeen[key] = i;
                }

                int numGroups = groups.Count;
                // This total includes the first record of each group. Three matching QSOs give one
                // group and three duplicates.
                int numDupes  = groups.Values.Sum(g => g.Count);

                lblInfo.Text = $"{numGroups} duplicate group(s) found, {numDupes} total duplicate QSO(s).";

                g2.Rows.Clear();
                rowToIdx.Clear();
                int color = 0;
                // Each group gets the next palette colour, cycling when groups outnumber colours.
                // rowToIdx is filled in the same order as the grid rows.
                foreach (var ((_, _, _), idxList) in groups)
                {
                    var bg = palette[color % palette.Length];
                    foreach (var i in idxList)
                    {
                        var r   = form._logbook.Records[i];
                        // The first cell shows the record's position in the logbook.
                        int row = g2.Rows.Add(new object[] { i, r.Callsign, r.Date, r.Time, r.Band, r.Mode, r.Frequency, r.Name });
                        g2.Rows[row].DefaultCellStyle.BackColor = bg;
                        rowToIdx.Add(i);
                    }
                    color++;
                }
            }

            internal void DialogLoad(object? a, EventArgs b)
            {
                // Header and row heights are converted from logical to device units when the
                // dialog loads, and the first scan runs then.
                g2.ColumnHeadersHeight = dlg.LogicalToDeviceUnits(24);
                g2.RowTemplate.Height  = dlg.LogicalToDeviceUnits(22);
                FindDuplicates();
            }

            internal void FindClick(object? s, EventArgs e)
            {
                using var wait = form.ShowWait("Scanning for duplicates, please wait...");
                FindDuplicates();
            }

            internal void DeleteSelectedClick(object? s, EventArgs e)
            {
                // Selected rows are mapped to record positions through rowToIdx and passed highest
                // first. AutoDeleteClick uses the same order.
                var selected = g2.SelectedRows.Cast<DataGridViewRow>()
                    .Select(rowIndexSelector ?? (rowIndexSelector = RowToRecordIndex))
                    .OrderByDescending(x => x)
                    .ToList();

                if (selected.Count == 0) return;

                if (MessageBox.Show(
                        form,
                        $"Delete {selected.Count} selected QSO(s)?",
                        "Confirm", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                    return;

                using (var wait = form.ShowWait("Deleting, please wait..."))
                {
                    form._logbook.DeleteRecords(selected);
                    form.Save();
                    form.RefreshGrid();
                    form.LogbookChanged?.Invoke();
                }

                // After deletion, groups and rowToIdx still refer to the old record positions, and
                // the dialog closes rather than reusing them.
                dlg.Close();
                MessageBox.Show(form, $"{selected.Count} QSO(s) deleted.", "Done", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }

            internal int RowToRecordIndex(DataGridViewRow row)
            {
                return rowToIdx[row.Index];
            }

            /// <summary>
            /// In each group, the record with the highest Completeness score is kept and the rest
            /// are deleted. With positions 3 and 17 scoring 2 and 4, record 3 is deleted.
            /// </summary>
            internal void AutoDeleteClick(object? s, EventArgs e)
            {
                var toDelete = new System.Collections.Generic.List<int>();
                foreach (var ((_, _, _), indices) in groups)
                {
                    var best = indices.MaxBy(completenessSelector ?? (completenessSelector = Completeness))!;
                    toDelete.AddRange(indices.Where(i => i != best));
                }

                // Nothing happens if no groups were found.
                if (toDelete.Count == 0) return;

                if (MessageBox.Show(
                        form,
                        $"Delete {toDelete.Count} duplicate(s), keeping the most complete record per group?",
                        "Confirm", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                    return;

                using (var wait = form.ShowWait("Deleting duplicates, please wait..."))
                {
                    form._logbook.DeleteRecords(toDelete.OrderByDescending(x => x).ToList());
                    form.Save();
                    form.RefreshGrid();
                    form.LogbookChanged?.Invoke();
                }

                dlg.Close();
                MessageBox.Show(form, $"{toDelete.Count} duplicate(s) deleted.", "Done", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }

            /// <summary>
            /// Scores a record from 0 to 5 by how many of name, locator, country, frequency and
            /// comment are non-empty.
            /// </summary>
            internal int Completeness(int i)
            {
                var r = form._logbook.Records[i];
                return (!string.IsNullOrEmpty(r.Name) ? 1 : 0)
                     + (!string.IsNullOrEmpty(r.Locator) ? 1 : 0)
                     + (!string.IsNullOrEmpty(r.Country) ? 1 : 0)
                     + (!string.IsNullOrEmpty(r.Frequency) ? 1 : 0)
                     + (!string.IsNullOrEmpty(r.Comment) ? 1 : 0);
            }
        }

        /// <summary>
        /// Moves column header texts between the available and visible lists. headerToName maps
        /// header text to column name.
        /// </summary>
        private sealed class ColumnChooserState
        {
            public float sc;
            public Form dlg = null!;
            public ListBox lstAvail = null!;
            public ListBox lstVis = null!;
            public Dictionary<string, string> headerToName = null!;
            public List<DataGridViewColumn> orderedCols = null!;

            internal int Scaled(int px) { return (int)(px * sc); }

            /// <summary>
            /// Buttons share a fixed scaled x of 204. The caller supplies y and wires the click.
            /// </summary>
            internal Button AddButton(string t, int y)
            {
                var btn = new Button { Text = t, Location = new Point(Scaled(204), Scaled(y)), Size = new Size(Scaled(88), Scaled(26)) };
                dlg.Controls.Add(btn);
                return btn;
            }

            internal void AddClick(object? s, EventArgs e)
            {
                // The selection is copied to a list first, because removing items changes
                // SelectedItems while it is being read. The last moved item is then selected in
                // the target list.
                var toMove = lstAvail.SelectedItems.Cast<string>().ToList();
                foreach (var h in toMove) { lstAvail.Items.Remove(h); lstVis.Items.Add(h); }
                if (toMove.Count > 0) lstVis.SelectedItem = toMove.Last();
            }

            internal void RemoveClick(object? s, EventArgs e)
            {
                var toMove = lstVis.SelectedItems.Cast<string>().ToList();
                foreach (var h in toMove) { lstVis.Items.Remove(h); lstAvail.Items.Add(h); }
                if (toMove.Count > 0) lstAvail.SelectedItem = toMove.Last();
            }

            internal void AddAllClick(object? s, EventArgs e)
            {
                while (lstAvail.Items.Count > 0) { var item = (string)lstAvail.Items[0]; lstAvail.Items.RemoveAt(0); lstVis.Items.Add(item); }
            }

            internal void RemoveAllClick(object? s, EventArgs e)
            {
                while (lstVis.Items.Count > 0) { var item = (string)lstVis.Items[0]; lstVis.Items.RemoveAt(0); lstAvail.Items.Add(item); }
            }

            internal void MoveUpClick(object? s, EventArgs e)
            {
                // An index of 0 (already at the top) or -1 (nothing selected) leaves the list
                // unchanged. The moved item stays selected.
                int i = lstVis.SelectedIndex;
                if (i > 0) { var item = lstVis.Items[i]; lstVis.Items.RemoveAt(i); lstVis.Items.Insert(i - 1, item); lstVis.SelectedIndex = i - 1; }
            }

            internal void MoveDownClick(object? s, EventArgs e)
            {
                // Nothing happens when nothing is selected or the item is already last.
                int i = lstVis.SelectedIndex;
                if (i >= 0 && i < lstVis.Items.Count - 1) { var item = lstVis.Items[i]; lstVis.Items.RemoveAt(i); lstVis.Items.Insert(i + 1, item); lstVis.SelectedIndex = i + 1; }
            }

            /// <summary>
            /// The default headers that exist in headerToName become visible, in the defaults'
            /// order. Every other column goes to the available list in orderedCols order.
            /// </summary>
            internal void ResetClick(object? s, EventArgs e)
            {
                lstVis.Items.Clear();
                lstAvail.Items.Clear();
                foreach (var h in _defaultVisibleHeaders)
                    if (headerToName.ContainsKey(h)) lstVis.Items.Add(h);
                foreach (var col in orderedCols)
                    if (!_defaultVisibleHeaders.Contains(col.HeaderText)) lstAvail.Items.Add(col.HeaderText);
            }
        }
    }
}
