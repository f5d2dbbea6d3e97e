/*
 * Shows a modal dialog that edits a copy of one memory entry. The constructor fills five boxes
 * from the entry and lays them out in a two-column grid, with an inline error line and OK/Cancel
 * buttons below, then applies the shared theme. OK, or Enter through AcceptButton, runs Take. Take
 * parses the frequency, and only when that succeeds does it copy the trimmed box contents into
 * Result and close with OK. Cancel leaves Result as the unchanged clone.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using ShackAssistant.Helpers;

namespace ShackAssistant.Forms
{
    /// <summary>
    /// Edit dialog for one memory. The frequency box takes MHz, kHz or Hz; the
    /// group box doubles as the group picker and accepts a new name.
    /// </summary>
    internal sealed class MemoryEditForm : Form
    {
        private readonly TextBox _name;
        private readonly TextBox _freq;
        private readonly TextBox _note;
        private readonly ComboBox _mode;
        private readonly ComboBox _group;
        private readonly Label _error;
        private const string NoGroup = "(no group)";

        /// <summary>Modes offered in the mode box; the empty entry stands for "(keep)".</summary>
        internal static readonly string[] Modes = { "", "USB", "LSB", "CW", "CWR", "AM", "FM", "RTTY", "PKTUSB", "PKTLSB", "PKTFM" };

        /// <summary>The entry as edited - only meaningful when DialogResult is OK.</summary>
        public MemoryEntry Result { get; private set; }

        public MemoryEditForm(MemoryEntry e, IEnumerable<string> groups, string title)
        {
            // Editing a clone keeps the caller's entry untouched, and any field Take does not set
            // keeps its original value.
            Result = e.Clone();

            Text = title;
            Font = new Font("Arial", 9F);
            AutoScaleMode = AutoScaleMode.Font;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            Padding = new Padding(10);

            _name = new TextBox { Width = 260, Text = e.Name };
            // Hz of zero or less shows an empty box, which also makes the Shown handler focus the
            // frequency box instead of the name.
            _freq = new TextBox { Width = 130, Text = e.Hz > 0 ? MemoryBook.FormatMHz(e.Hz) : "" };
            _mode = new ComboBox { Width = 130, DropDownStyle = ComboBoxStyle.DropDown };
            // The empty mode is listed as "(keep)", so Take maps that text back to an empty mode.
            _mode.Items.AddRange(Modes.Select(m => m.Length > 0 ? (object)m : "(keep)").ToArray());
            _mode.Text = e.Mode.Length > 0 ? e.Mode : "(keep)";

            _group = new ComboBox { Width = 180, DropDownStyle = ComboBoxStyle.DropDown };
            _group.Items.Add(NoGroup);
            // Groups are sorted case-insensitively below the fixed NoGroup entry; the DropDown
            // style lets a typed new name come through Text.
            foreach (var g in groups.OrderBy(g => g, StringComparer.OrdinalIgnoreCase)) _group.Items.Add(g);
            _group.Text = e.Group.Length > 0 ? e.Group : NoGroup;

            _note = new TextBox { Width = 260, Text = e.Note };
            _error = new Label { AutoSize = true, ForeColor = Color.Firebrick, Margin = new Padding(0, 4, 0, 0) };

            var tips = new ToolTip();
            tips.SetToolTip(_freq, "In MHz: 14.230 (a comma is fine too). 14230 kHz or 14230000 Hz also work.");
            tips.SetToolTip(_mode, "The mode the radio is put in. (keep) leaves the radio's mode as it is.");
            tips.SetToolTip(_group, "Choose a group, or type a new name to make one.");
            // The ToolTip is not a child control, so it is disposed explicitly along with the
            // form.
            Disposed += (s, ev) => tips.Dispose();

            var grid = new TableLayoutPanel
            {
                AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 2, Dock = DockStyle.Fill
            };
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            // Each pair adds a label and then its control, filling the two columns row by row, so
            // this array order is the row order.
            foreach (var (cap, ctl) in new (string, Control)[]
                     { ("Name:", _name), ("Frequency (MHz):", _freq), ("Mode:", _mode), ("Group:", _group), ("Note:", _note) })
            {
                ctl.Margin = new Padding(0, 3, 0, 3);
                grid.Controls.Add(L(cap));
                grid.Controls.Add(ctl);
            }
            grid.Controls.Add(_error);
            grid.SetColumnSpan(_error, 2);

            // AutoSize with a MinimumSize keeps the two buttons the same size.
            var ok = new Button { Text = "OK", AutoSize = true, MinimumSize = new Size(80, 27) };
            var cancel = new Button { Text = "Cancel", AutoSize = true, MinimumSize = new Size(80, 27), DialogResult = DialogResult.Cancel };
            var buttons = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Anchor = AnchorStyles.Right, Margin = new Padding(0, 8, 0, 0) };
            // With RightToLeft flow, the first control added (cancel) sits at the right edge and
            // ok sits to its left.
            buttons.Controls.AddRange(new Control[] { cancel, ok });
            grid.Controls.Add(buttons);
            grid.SetColumnSpan(buttons, 2);

            Controls.Add(grid);
            AcceptButton = ok;
            CancelButton = cancel;
            // OK has no DialogResult of its own, so the dialog stays open with the error shown
            // when Take fails.
            ok.Click += (s, ev) => { if (Take()) { DialogResult = DialogResult.OK; Close(); } };
            Shown += (s, ev) => (_freq.Text.Length == 0 ? _freq : _name).Focus();

            Label L(string s) => new Label { Text = s, AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(0, 6, 8, 3) };
            UITheme.Apply(this);
        }

        /// <summary>Read the boxes into Result; shows an inline error and returns false if the frequency will not parse.</summary>
        internal bool Take()
        {
            // All writes to Result come after this check, so a failed parse changes nothing in
            // Result.
            if (!MemoryBook.TryParseFrequency(_freq.Text, out long hz))
            {
                _error.Text = "That is not a frequency - for instance 14.230";
                _freq.Focus();
                return false;
            }
            Result.Name = _name.Text.Trim();
            Result.Hz = hz;
            var mode = _mode.Text.Trim();
            // A typed mode is upper-cased, so "usb" becomes "USB". Only the exact text "(keep)" is
            // treated as keep.
            Result.Mode = mode == "(keep)" ? "" : mode.ToUpperInvariant();
            var group = _group.Text.Trim();
            // Choosing or typing exactly "(no group)" stores an empty group.
            Result.Group = group == NoGroup ? "" : group;
            Result.Note = _note.Text.Trim();
            return true;
        }
    }
}
