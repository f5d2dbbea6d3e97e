/*
 * Two dialogs for a LoTW confirmation check: one asks whether to request only new confirmations or
 * all of them again, and one shows progress while the requests run. The choice dialog preselects
 * ALL when recommendAll is set, and All reports which option is checked. The progress dialog owns
 * a CancellationTokenSource. Stop cancels it, and ResetStop swaps in a fresh one before another
 * run. Status and title setters can be called from any thread and are posted to the UI thread.
 * Both forms place their controls on Load in device units, so spacing follows the screen DPI.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Threading;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Net.Http;
using System.Media;
using Microsoft.Win32;
using Newtonsoft.Json;

namespace ShackAssistant.Forms
{
    // Which LoTW query

    internal sealed class LotwChoiceForm : Form
    {
        private readonly RadioButton _new, _all;
        /// <summary>
        /// Both radio buttons sit in the same container, so WinForms keeps them mutually exclusive,
        /// and false here means the new-confirmations option.
        /// </summary>
        public bool All => _all.Checked;

        public LotwChoiceForm(string? lastChecked, int years, bool recommendAll)
        {
            SuspendLayout();
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            Text = "Check LoTW Confirmations";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            Font = new Font("Arial", 9);

            var lbl = new Label
            {
                Text = "What should LoTW be asked for?",
                AutoSize = true,
                Font = new Font("Arial", 9, FontStyle.Bold)
            };
            _new = new RadioButton
            {
                AutoSize = true,
                Text = string.IsNullOrEmpty(lastChecked)
                    ? "New confirmations (this logbook was never checked - this asks for all of them)"
                    : "New confirmations since the last check (" + lastChecked + ")"
            };
            _all = new RadioButton
            {
                AutoSize = true,
                Text = "ALL confirmations again (" + years + " year(s) of QSOs, one request per year)"
            };
            var note = new Label
            {
                AutoSize = true,
                ForeColor = Color.DimGray,
                Text = "ALL fills in the other station's state, zones and grid where they are empty,\n" +
                       "also in QSOs that were confirmed long ago. It can take a long time." +
                       (recommendAll ? "\nIt has not been done for this program version yet - recommended once." : "")
            };
            // Exactly one option starts checked, so the dialog never opens with neither selected.
            if (recommendAll) _all.Checked = true; else _new.Checked = true;

            var ok = new Button { Text = "Start", DialogResult = DialogResult.OK, AutoSize = true, MinimumSize = new Size(80, 26) };
            var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, AutoSize = true, MinimumSize = new Size(80, 26) };
            AcceptButton = ok; CancelButton = cancel;

            Controls.AddRange(new Control[] { lbl, _new, _all, note, ok, cancel });
            ResumeLayout(false);
            // Each control is placed below the previous one's Bottom, so a longer AutoSize text
            // pushes everything beneath it down instead of overlapping.
            Load += (s, e) =>
            {
                int m = LogicalToDeviceUnits(14), g = LogicalToDeviceUnits(8);
                int y = m;
                lbl.Location = new Point(m, y);
                y = lbl.Bottom + g;
                _new.Location = new Point(m + LogicalToDeviceUnits(4), y);
                y = _new.Bottom + LogicalToDeviceUnits(4);
                _all.Location = new Point(m + LogicalToDeviceUnits(4), y);
                y = _all.Bottom + g;
                note.Location = new Point(m + LogicalToDeviceUnits(22), y);
                y = note.Bottom + g * 2;
                // The width is the rightmost control edge plus one margin, with the buttons
                // right-aligned. At 96 DPI with m = 14 and the widest label ending at 400, w = 414
                // and Cancel ends at x = 400.
                int w = new[] { lbl.Right, _new.Right, _all.Right, note.Right }.Max() + m;
                cancel.Location = new Point(w - m - cancel.Width, y);
                ok.Location = new Point(cancel.Left - g - ok.Width, y);
                ClientSize = new Size(w, cancel.Bottom + m);
            };
            Helpers.UITheme.Apply(this);
        }
    }

    internal sealed class LotwProgressForm : Form
    {
        private readonly Label _status;
        private readonly Button _stop;
        /// <summary>
        /// This field is not readonly because ResetStop replaces it, so Token must be read again
        /// after a reset to get the current source.
        /// </summary>
        private CancellationTokenSource _cts = new CancellationTokenSource();
        private readonly string _title;

        public CancellationToken Token => _cts.Token;
        public CancellationTokenSource StopCts => _cts;
        public bool Stopped => _cts.IsCancellationRequested;

        public LotwProgressForm(string first, string title = "Check LoTW Confirmations")
        {
            SuspendLayout();
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            Text = _title = title;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            // With ControlBox off there is no close button, so Stop is the only way for the user
            // to end the run from this form.
            MinimizeBox = MaximizeBox = ControlBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            Font = new Font("Arial", 9);

            _status = new Label { Text = first, AutoSize = true, Font = new Font("Arial", 10, FontStyle.Bold) };
            _stop = new Button { Text = "Stop", AutoSize = true, MinimumSize = new Size(80, 26) };
            // Stop only requests cancellation and leaves the form open. Disabling the button
            // prevents a second click.
            _stop.Click += (s, e) => { _cts.Cancel(); _stop.Enabled = false; SetStatus("Stopping - what came in so far is kept..."); };

            Controls.AddRange(new Control[] { _status, _stop });
            ResumeLayout(false);
            Load += (s, e) => Relayout();
            Helpers.UITheme.Apply(this);
        }

        /// <summary>The caller's stop action runs on Stop as well as the token's cancel.</summary>
        public LotwProgressForm(string first, Action onStop) : this(first)
        {
            // Handlers run in subscription order, so onStop runs after the token is cancelled and
            // the status text is set.
            _stop.Click += (s, e) => onStop();
        }

        /// <summary>A fresh token for a new run, so an earlier Stop does not cancel it.</summary>
        public void ResetStop()
        {
            // A cancelled source cannot be un-cancelled, so it is replaced. An uncancelled source
            // is kept. Tokens taken before the swap stay tied to the old, disposed source.
            if (_cts.IsCancellationRequested) { _cts.Dispose(); _cts = new CancellationTokenSource(); }
            _stop.Enabled = true;
        }

        public void SetText(string text) => SetStatus(text);

        /// <summary>Request n of total, shown in the title.</summary>
        public void SetProgress(int n, int total)
        {
            if (IsDisposed) return;
            // The call is posted and returns at once. InvalidOperationException, raised when there
            // is no window handle, is ignored, so the update is dropped. For example, n = 3 and
            // total = 10 gives the title "Check LoTW Confirmations (3/10)".
            if (InvokeRequired) { try { BeginInvoke(new Action(() => SetProgress(n, total))); } catch (InvalidOperationException) { } return; }
            Text = $"{_title} ({n}/{total})";
        }

        private void Relayout()
        {
            int m = LogicalToDeviceUnits(16);
            _status.Location = new Point(m, m);
            // The form is at least 420 logical units wide, which is 630 pixels at 144 DPI, and it
            // grows with long status text.
            int w = Math.Max(LogicalToDeviceUnits(420), _status.Right + m);
            _stop.Location = new Point(w - m - _stop.Width, _status.Bottom + m);
            ClientSize = new Size(w, _stop.Bottom + m);
        }

        public void SetStatus(string text)
        {
            if (IsDisposed) return;
            if (InvokeRequired)
            {
                try { BeginInvoke(new Action(() => SetStatus(text))); } catch (InvalidOperationException) { }
                return;
            }
            _status.Text = text;
            // Before the handle exists, the Load handler does the layout, so only the text is
            // stored here.
            if (IsHandleCreated) Relayout();
        }

        protected override void Dispose(bool disposing)
        {
            // Only the current source is disposed here. Sources replaced earlier were already
            // disposed in ResetStop.
            if (disposing) _cts.Dispose();
            base.Dispose(disposing);
        }
    }
}
