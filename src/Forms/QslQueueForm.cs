/*
 * Lets the user review, print and remove the logbook QSOs whose queued flag is set, in a grid that
 * can optionally be ordered for the outgoing QSL bureau. LoadRows rebuilds both the _rows list and
 * the grid from the logbook each time anything changes, so the grid row at index i always
 * describes _rows[i]. Printing hands a snapshot of the queue to one of three print dialogs, then
 * uses what the dialog reports to set the QSL-sent fields and to either drop the printed QSOs from
 * the queue or stamp them with today's date. Every change to a record is followed by the
 * _onLogbookChanged callback and then a reload.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using ShackAssistant.Helpers;
using ShackAssistant.Models;

namespace ShackAssistant.Forms
{
    /// <summary>
    /// Per-user QSL print list: the QSOs flagged "queued to print a card". Printed
    /// as labels, label sheets or pre-printed cards. The actual "QSL sent" status
    /// is only set for QSOs that have really been printed.
    /// </summary>
    public class QslQueueForm : Form
    {
        /// <summary>
        /// Shared logbook; records are changed in place and the owner is told through
        /// _onLogbookChanged.
        /// </summary>
        private readonly LogBook _logbook;
        private readonly AppSettings _settings;
        private readonly Action _onLogbookChanged;
        /// <summary>
        /// May be null; in that case the bureau checkbox is disabled and unticked, and LoadRows
        /// keeps plain logbook order.
        /// </summary>
        private readonly DxccHelper _dxcc;
        /// <summary>
        /// Assigned in BuildUi, which the constructor runs before LoadRows reads these controls.
        /// </summary>
        private DataGridView _dgv = null!;
        private Label _lblCount = null!;
        private CheckBox _chkBureau = null!;
        /// <summary>
        /// Owned by this form and released in Dispose.
        /// </summary>
        private readonly ToolTip _tips = new ToolTip { AutoPopDelay = 12000, InitialDelay = 400, ReshowDelay = 200 };
        // Queued QSOs in display order; parallel to the grid rows.
        private readonly List<QsoRecord> _rows = new List<QsoRecord>();

        public QslQueueForm(LogBook logbook, AppSettings settings, Action onLogbookChanged,
                            DxccHelper? dxcc = null)
        {
            _logbook = logbook;
            _settings = settings;
            _onLogbookChanged = onLogbookChanged;
            // The constructor order matters: BuildUi creates the controls that LoadRows fills, and
            // the theme is applied before the first rows are added.
            _dxcc = dxcc!;
            BuildUi();
            UITheme.Apply(this);
            LoadRows();
        }

        private void BuildUi()
        {
            // Uses _dgv at call time, so it may only be called after the grid is created further
            // down.
            void Col(string name, string header) =>
                _dgv.Columns.Add(new DataGridViewTextBoxColumn { Name = name, HeaderText = header });

            SuspendLayout();
            // The form is DPI-aware; pin the layout baseline to 96 so the fixed
            // pixel sizes below are scaled from a common base.
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            Text = "QSL Print Queue";
            Icon = UITheme.AppIcon;
            StartPosition = FormStartPosition.CenterParent;
            MinimumSize = new Size(820, 400);
            ClientSize = new Size(880, 480);
            Font = new Font("Arial", 9F);

            // A 30-pixel strip above the grid holding the queue count and the bureau checkbox.
            var top = new Panel { Dock = DockStyle.Top, Height = 30 };
            _lblCount = new Label { Dock = DockStyle.Fill, Padding = new Padding(8, 6, 0, 0),
                                    Font = new Font("Arial", 10F, FontStyle.Bold) };
            _chkBureau = new CheckBox
            {
                Dock = DockStyle.Right,
                Width = 200,
                AutoSize = false,
                TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(8, 0, 0, 0),
                Text = "Sort for QSL bureau",
                Enabled = _dxcc != null,
                Checked = _dxcc != null && _settings.GetBool("qsl_queue", "bureau_sort", false)
            };
            // The choice is saved at once and the list is reordered immediately, so the next time
            // this form opens it starts in the same order.
            _chkBureau.CheckedChanged += (s, e) =>
            {
                _settings.Set("qsl_queue", "bureau_sort", _chkBureau.Checked);
                _settings.Save();
                LoadRows();
            };
            _tips.Tip(_chkBureau, "Sort the whole queue by the country's main prefix " +
                "(0-9 before A-Z), ready for the outgoing QSL bureau. QSL VIA (the manager's " +
                "call) leads when it is set. Reorders both the list and the print order.");
            // WinForms docks the last-added control first, so the right-docked checkbox takes its
            // 200 pixels and the label fills what remains.
            top.Controls.Add(_lblCount);
            top.Controls.Add(_chkBureau);

            _dgv = new DataGridView
            {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                AllowUserToResizeRows = false,
                RowHeadersVisible = false,
                BackgroundColor = Color.White,
                BorderStyle = BorderStyle.None,
                Font = new Font("Arial", 9F),
                MultiSelect = true,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.AllCells,
                ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing
            };
            _dgv.ColumnHeadersDefaultCellStyle.Font = new Font("Arial", 9F, FontStyle.Bold);
            // The column names are looked up again in LoadRows through row.Cells["Printed"],
            // ["QSLSent"] and ["QSLRcvd"].
            Col("Printed", "Printed"); Col("Callsign", "Callsign"); Col("Date", "Date");
            Col("Time", "Time"); Col("Band", "Band"); Col("Mode", "Mode");
            Col("QSLSent", "QSL Sent"); Col("QSLRcvd", "QSL Received");

            var bottom = new Panel { Dock = DockStyle.Bottom, Height = 46 };
            var btnLabels = new Button { Text = "Print Labels", Location = new Point(8, 9), Size = new Size(112, 30), BackColor = Color.LimeGreen };
            var btnSheets = new Button { Text = "Print Label Sheets", Location = new Point(126, 9), Size = new Size(146, 30), BackColor = Color.LimeGreen };
            var btnCards = new Button { Text = "Print Pre-Printed Cards", Location = new Point(278, 9), Size = new Size(174, 30), BackColor = Color.LimeGreen };
            var btnRemove = new Button { Text = "Remove selected", Location = new Point(464, 9), Size = new Size(126, 30) };
            var btnClear = new Button { Text = "Clear queue", Location = new Point(596, 9), Size = new Size(96, 30) };
            var btnClose = new Button { Text = "Close", Size = new Size(84, 30), DialogResult = DialogResult.OK };
            btnLabels.Click += (s, e) => PrintQueue(PrintTarget.Labels);
            btnSheets.Click += (s, e) => PrintQueue(PrintTarget.Sheets);
            btnCards.Click += (s, e) => PrintQueue(PrintTarget.Cards);
            btnRemove.Click += (s, e) => RemoveSelected();
            btnClear.Click += (s, e) => ClearQueue();
            bottom.Controls.AddRange(new Control[] { btnLabels, btnSheets, btnCards, btnRemove, btnClear, btnClose });
            // Close has no anchor, so it is moved by hand to sit 10 logical pixels from the right
            // edge; the same formula runs once below for the starting size.
            bottom.Resize += (s, e) => btnClose.Left = bottom.ClientSize.Width - btnClose.Width - this.LogicalToDeviceUnits(10);
            btnClose.Left = bottom.ClientSize.Width - btnClose.Width - this.LogicalToDeviceUnits(10);

            // Grid is added first so that the top and bottom panels dock first and the grid fills
            // the space between them.
            Controls.Add(_dgv);
            Controls.Add(top);
            Controls.Add(bottom);
            AcceptButton = btnClose;
            ResumeLayout(true);
        }

        /// <summary>
        /// Exact, case-sensitive match: "Yes" and "Y" count, while "yes", "y" or null are shown as
        /// "No".
        /// </summary>
        private static bool IsYes(string? v) => v == "Yes" || v == "Y";

        // A queued QSO that has already been printed once (carries the date it
        // was printed); such rows are shown ticked-off.
        private static bool WasPrinted(QsoRecord r) => !string.IsNullOrEmpty(r.QslQueuePrinted);

        /// <summary>
        /// Rebuilds _rows and the grid from scratch; every action that changes a record ends by
        /// calling this method.
        /// </summary>
        private void LoadRows()
        {
            _rows.Clear();
            // Starts in logbook order, which also decides ties in the bureau sort because LINQ
            // OrderBy is stable.
            _rows.AddRange(_logbook.Records.Where(r => r.QslQueued));
            // Bureau order: QSOs with a known main prefix first, grouped by prefix,
            // then the rest; calls A-Z within each group. "Main prefix" = the
            // manager's call if QSL VIA is set, else the station worked.
            if (_chkBureau.Checked && _dxcc != null)
            {
                // Ordinal comparison puts digits before letters, so a prefix starting with '9'
                // sorts before one starting with 'D'. Rows whose prefix is unknown get rank 1 and
                // an empty prefix, so they come last and are ordered only by the looked-up call.
                var bureau = _rows
                    .Select(r => (r, k: BureauKey(r)))
                    .OrderBy(x => x.k.prefixRank)
                    .ThenBy(x => x.k.prefix,     StringComparer.Ordinal)
                    .ThenBy(x => x.k.call,       StringComparer.Ordinal)
                    .Select(x => x.r)
                    .ToList();
                _rows.Clear();
                _rows.AddRange(bureau);
            }
            // The grid is cleared and refilled in the same order as _rows, which keeps row indices
            // and list indices matched.
            _dgv.Rows.Clear();
            foreach (var r in _rows)
            {
                bool printed = WasPrinted(r);
                // The printed marker and the two Yes/No cells are filled from the record's fields;
                // the other cells show the record's values as they are.
                int idx = _dgv.Rows.Add(printed ? "✓ Printed" : "", r.Callsign, r.Date, r.Time, r.Band, r.Mode,
                                        IsYes(r.QslSent) ? "Yes" : "No",
                                        IsYes(r.QslReceived) ? "Yes" : "No");
                var row = _dgv.Rows[idx];
                if (printed)
                {
                    // Greyed-out, ticked-off row: already printed, kept on the list.
                    row.DefaultCellStyle.BackColor = Color.FromArgb(235, 235, 235);
                    row.Cells["Printed"].Style.ForeColor = Color.FromArgb(20, 110, 20);
                }
                // "Yes" QSL fields light green.
                if (IsYes(r.QslSent)) Green(row.Cells["QSLSent"]);
                if (IsYes(r.QslReceived)) Green(row.Cells["QSLRcvd"]);
            }
            // E.g. 10 queued with 3 stamped reads "10 QSO(s) in the queue · 3 already printed".
            int printedCount = _rows.Count(WasPrinted);
            _lblCount.Text = _rows.Count == 0
                ? "The QSL print queue is empty."
                : $"{_rows.Count} QSO(s) in the queue" +
                  (printedCount > 0 ? $"  ·  {printedCount} already printed" : "");
        }

        // Light-green fill + darker-green text for a "Yes" QSL cell.
        private static void Green(DataGridViewCell c)
        {
            // Selection colours are set as well, so a selected "Yes" cell stays green instead of
            // taking the grid's default highlight.
            c.Style.BackColor = Color.FromArgb(150, 220, 150);
            c.Style.ForeColor = Color.FromArgb(20, 80, 20);
            c.Style.SelectionBackColor = Color.FromArgb(70, 160, 70);
            c.Style.SelectionForeColor = Color.White;
        }

        // QSL-bureau sort key: whether the main prefix is known, the prefix, and
        // the call it was looked up for (manager's call first, else the worked call)
        private (int prefixRank, string prefix, string call) BureauKey(QsoRecord r)
        {
            // Both calls are trimmed and upper-cased, and a null becomes an empty string, before
            // any lookup.
            string via = (r.QslVia ?? "").Trim().ToUpperInvariant();
            string call = (r.Callsign ?? "").Trim().ToUpperInvariant();
            string token = via.Length > 0 ? via : call;
            var hit = _dxcc?.Lookup(token, true, true);
            // When QSL VIA is set but the lookup finds nothing, the worked call is tried instead.
            // The returned token is whichever call was looked up last, so it is the manager's call
            // only when that lookup succeeded.
            if (hit == null && via.Length > 0) { token = call; hit = _dxcc?.Lookup(token, true, true); }
            bool known = !string.IsNullOrEmpty(hit?.MainPrefix);
            // The key is (0, prefix, token) when a main prefix was found and (1, "", token) when
            // it was not.
            return (known ? 0 : 1, known ? hit!.MainPrefix : "", token);
        }

        /// <summary>
        /// Clears the printed stamp along with the queued flag, so a QSO queued again later does
        /// not show up as already printed.
        /// </summary>
        private static void Unqueue(QsoRecord r)
        {
            r.QslQueued = false;
            r.QslQueuePrinted = "";
        }

        private void RemoveSelected()
        {
            // Selected grid rows are mapped back to records by index, relying on the grid matching
            // _rows; indices outside _rows are dropped.
            var indices = _dgv.SelectedRows.Cast<DataGridViewRow>()
                                           .Select(r => r.Index)
                                           .Where(i => i >= 0 && i < _rows.Count)
                                           .ToList();
            if (indices.Count == 0) return;
            foreach (int i in indices) Unqueue(_rows[i]);
            // The owner is told only after the records have changed, and the reload makes the
            // removed QSOs disappear from the grid.
            _onLogbookChanged();
            LoadRows();
        }

        private void ClearQueue()
        {
            // An empty queue returns at once, and answering No in the confirmation leaves every
            // record untouched.
            if (_rows.Count == 0) return;
            if (MessageBox.Show(this, $"Remove all {_rows.Count} QSO(s) from the QSL print queue?", "Clear queue",
                                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            foreach (var r in _rows.ToList()) Unqueue(r);
            _onLogbookChanged();
            LoadRows();
        }

        private void PrintQueue(PrintTarget target)
        {
            // Returns before any dialog opens, so no record is changed.
            if (_rows.Count == 0)
            {
                MessageBox.Show(this, "The queue is empty.", "QSL Print Queue",
                                MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // QSOs already printed (greyed rows): ask whether to skip them or print
            // all.
            int already = _rows.Count(WasPrinted);
            List<QsoRecord> toPrint;
            if (already > 0)
            {
                // Choosing Skip prints only the unstamped rows, Print all prints the whole queue
                // again, and Cancel or closing the dialog ends the run.
                switch (AskAlreadyPrinted(already, _rows.Count))
                {
                    case PrintedChoice.Skip:
                        toPrint = _rows.Where(r => !WasPrinted(r)).ToList();
                        if (toPrint.Count == 0)
                        {
                            MessageBox.Show(this, "All queued QSOs are already printed.", "Nothing to print",
                                            MessageBoxButtons.OK, MessageBoxIcon.Information);
                            return;
                        }
                        break;
                    case PrintedChoice.PrintAll:
                        toPrint = _rows.ToList();
                        break;
                    default:
                        return;
                }
            }
            else toPrint = _rows.ToList();

            // This copy is what the print dialog receives, while toPrint stays as the list used to
            // match printed QSOs afterwards.
            var rows = toPrint.ToList();   // this print run

            // Labels, label sheets or pre-printed cards — same queue, same
            // mark-sent and keep-or-remove handling afterwards.
            List<QsoRecord> printed;
            bool markSent;
            string dateVal, viaVal;
            if (target == PrintTarget.Cards)
            {
                using var f = new PrintQslCardForm(rows, _settings);
                f.ShowDialog(this);
                // The card dialog reports exactly which records it printed, whereas the sheet and
                // label dialogs below report success for the whole batch or none of it.
                printed = f.PrintedRecords.ToList();
                markSent = f.MarkQslSent; dateVal = f.QslSentDate; viaVal = f.QslSentVia;
            }
            else if (target == PrintTarget.Sheets)
            {
                using var f = new PrintQslSheetForm(rows, _settings);
                f.ShowDialog(this);
                printed = f.Printed ? rows : new List<QsoRecord>();
                markSent = f.MarkQslSent; dateVal = f.QslSentDate; viaVal = f.QslSentVia;
            }
            else
            {
                using var f = new PrintQslForm(rows, _settings);
                f.ShowDialog(this);
                printed = f.Printed ? rows : new List<QsoRecord>();
                markSent = f.MarkQslSent; dateVal = f.QslSentDate; viaVal = f.QslSentVia;
            }
            // If the dialog printed nothing (closed or cancelled), the method returns here: no
            // QSL-sent fields are set and the queue is left as it was.
            if (printed.Count == 0) return;

            if (markSent)
            {
                // An empty date from the dialog falls back to the local date in yyyy-MM-dd form;
                // QSL VIA is overwritten only when the dialog supplied a value.
                string date = string.IsNullOrEmpty(dateVal) ? DateTime.Now.ToString("yyyy-MM-dd") : dateVal;
                foreach (var r in printed)
                {
                    r.QslSent = "Yes";
                    r.QslSentDate = date;
                    if (!string.IsNullOrEmpty(viaVal)) r.QslSentVia = viaVal;
                }
                _onLogbookChanged();
            }

            // Keep or remove the QSOs that were just printed?
            var printedSet = new HashSet<QsoRecord>(printed);
            // Keeps the toPrint order while limiting the list to QSOs the dialog reported as
            // printed; for cards this may be a subset.
            var printedNow = toPrint.Where(r => printedSet.Contains(r)).ToList();
            if (AskQueueDisposition(printedNow.Count) == QueueDisposition.Remove)
                foreach (var r in printedNow) Unqueue(r);      // drop from the queue
            else
            {
                // Kept QSOs get today's date in QslQueuePrinted, which makes WasPrinted true, so
                // the next reload greys them out. Under Print all, rows that were already stamped
                // get their date replaced.
                string today = DateTime.Now.ToString("yyyy-MM-dd");   // greyed-out, remembered
                foreach (var r in printedNow) r.QslQueuePrinted = today;
            }
            // Called even when QSL-sent was not marked, because the queue flag or printed stamp
            // has changed in either branch.
            _onLogbookChanged();
            LoadRows();
        }

        // Small modal for queued QSOs that were already printed
        private PrintedChoice AskAlreadyPrinted(int printed, int total)
        {
            // Converts sizes laid out at 96 DPI to this screen: at 144 DPI, Px(440) = 660.
            // AutoScaleMode.None stops WinForms from scaling the dialog a second time.
            int Px(int v) => (int)(this.DeviceDpi / 96f * v);
            using var dlg = new Form
            {
                Text = "Some QSOs already printed",
                Icon = UITheme.AppIcon,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                StartPosition = FormStartPosition.CenterParent,
                MaximizeBox = false, MinimizeBox = false,
                ClientSize = new Size(Px(440), Px(154)),
                Font = new Font("Arial", 9F),
                AutoScaleMode = AutoScaleMode.None
            };
            var lbl = new Label
            {
                Text = $"{printed} of the {total} queued QSO(s) are already marked as printed.\n\n" +
                       "What do you want to do with those?",
                Location = new Point(Px(14), Px(14)), Size = new Size(Px(412), Px(66)), AutoSize = false
            };
            var btnSkip = new Button
            {
                Text = $"Skip ({total - printed} new)", Location = new Point(Px(14), Px(108)),
                Size = new Size(Px(134), Px(32)), DialogResult = DialogResult.Yes
            };
            var btnAll = new Button
            {
                Text = "Print all", Location = new Point(Px(158), Px(108)),
                Size = new Size(Px(110), Px(32)), DialogResult = DialogResult.No
            };
            var btnCancel = new Button
            {
                Text = "Cancel", Location = new Point(Px(320), Px(108)),
                Size = new Size(Px(106), Px(32)), DialogResult = DialogResult.Cancel
            };
            dlg.Controls.AddRange(new Control[] { lbl, btnSkip, btnAll, btnCancel });
            // Enter picks Skip, while Esc or the title-bar close button returns Cancel and maps to
            // PrintedChoice.Cancel below.
            dlg.AcceptButton = btnSkip;
            dlg.CancelButton = btnCancel;
            // Yes and No are used only as carriers for the two buttons: Yes means Skip and No
            // means Print all.
            return dlg.ShowDialog(this) switch
            {
                DialogResult.No  => PrintedChoice.PrintAll,
                DialogResult.Yes => PrintedChoice.Skip,
                _                => PrintedChoice.Cancel
            };
        }

        // Small two-choice modal for what to do with the just-printed QSOs
        private QueueDisposition AskQueueDisposition(int count)
        {
            // Same 96-DPI scaling as in AskAlreadyPrinted; the dialog's own automatic scaling is
            // switched off below.
            int Px(int v) => (int)(this.DeviceDpi / 96f * v);   // dp at 96 -> this screen
            using var dlg = new Form
            {
                Text = "Printed",
                Icon = UITheme.AppIcon,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                StartPosition = FormStartPosition.CenterParent,
                MaximizeBox = false, MinimizeBox = false,
                ClientSize = new Size(Px(420), Px(150)),
                Font = new Font("Arial", 9F),
                AutoScaleMode = AutoScaleMode.None
            };
            var lbl = new Label
            {
                Text = $"{count} QSO(s) printed.\n\nWhat do you want to do with them in the queue?",
                Location = new Point(Px(14), Px(14)), Size = new Size(Px(392), Px(60)), AutoSize = false
            };
            var btnRemove = new Button
            {
                Text = "Remove from queue", Location = new Point(Px(14), Px(104)),
                Size = new Size(Px(170), Px(32)), DialogResult = DialogResult.Yes
            };
            var btnKeep = new Button
            {
                Text = "Keep (mark as printed)", Location = new Point(Px(196), Px(104)),
                Size = new Size(Px(210), Px(32)), DialogResult = DialogResult.No
            };
            dlg.Controls.AddRange(new Control[] { lbl, btnRemove, btnKeep });
            dlg.AcceptButton = btnRemove;
            // Esc or closing the dialog counts as Keep, so only a deliberate Remove click or Enter
            // takes QSOs off the queue.
            dlg.CancelButton = btnKeep;
            return dlg.ShowDialog(this) == DialogResult.Yes ? QueueDisposition.Remove : QueueDisposition.Keep;
        }

        /// <summary>
        /// Answer of AskQueueDisposition, which never returns anything other than these two values.
        /// </summary>
        private enum QueueDisposition { Remove, Keep }
        /// <summary>
        /// Answer of AskAlreadyPrinted; Cancel stops the print run before any dialog opens.
        /// </summary>
        private enum PrintedChoice { Skip, PrintAll, Cancel }
        // QSOs can be printed as single labels, as label sheets, or on
        // pre-printed cards.
        private enum PrintTarget { Labels, Sheets, Cards }

        protected override void Dispose(bool disposing)
        {
            // The tooltip is not in a designer components container, so it has to be disposed here
            // along with the form.
            if (disposing) _tips.Dispose();
            base.Dispose(disposing);
        }
    }
}
