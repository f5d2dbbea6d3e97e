/*
 * Dialog that edits an RttySettings object in place. The constructor copies the current values
 * into editable combo boxes (which offer the standard choices but also accept typed values),
 * range-limited spin boxes and check boxes, then lays them out in a two-column table. OK runs
 * Take, which validates the four numeric combos before writing anything. Only after all four pass
 * are every field written, Changed raised and the dialog closed with OK. Cancel leaves the
 * settings untouched.
 */
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using ShackAssistant.Helpers;
using ShackAssistant.Helpers.Audio;

namespace ShackAssistant.Forms;

/// <summary>Mode Master's RTTY "Mode Settings…": speed, shift, bits, stop bits, squelch and the
/// text rules, written into the window's RttySettings and handed back through Changed on OK.</summary>
public sealed class RttyModeSettingsForm : Form
{
    private readonly RttySettings _r;
    /// <summary>
    /// Pick combos keep the default editable style, so a value outside the listed choices can be
    /// typed; Take checks the range.
    /// </summary>
    private readonly ComboBox _baud = Pick(RttySettings.Bauds), _shift = Pick(RttySettings.Shifts),
        _bits = Pick(RttySettings.BitCounts.Select(b => (double)b).ToArray()), _stop = Pick(RttySettings.Stops);
    private readonly NumericUpDown _squelch = new() { Minimum = 0, Maximum = 45, Width = 60 };
    private readonly NumericUpDown _pitch = new() { Minimum = 300, Maximum = 3000, Width = 70 };
    private readonly CheckBox _reverse = new() { Text = "Reverse (mark and space swapped)", AutoSize = true };
    private readonly CheckBox _uos = new() { Text = "Unshift on space", AutoSize = true };
    private readonly CheckBox _crLf = new() { Text = "Add CR to a received LF", AutoSize = true };
    private readonly CheckBox _sendCr = new() { Text = "Send CR CR LF at the start", AutoSize = true };
    private readonly CheckBox _stopCr = new() { Text = "Send CR CR LF at the end", AutoSize = true };
    private readonly CheckBox _catTune = new() { Text = "A click tunes the rig to the mark pitch", AutoSize = true };

    /// <summary>The settings were taken over.</summary>
    public Action? Changed { get; set; }

    public RttyModeSettingsForm(RttySettings r)
    {
        _r = r;
        Text = UITheme.WindowTitle("RTTY Mode Settings");
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        _baud.Text = Num(r.Baud); _shift.Text = Num(r.ShiftHz); _bits.Text = Num(r.Bits); _stop.Text = Num(r.StopBits);
        // Values are clamped because NumericUpDown.Value throws outside Minimum..Maximum; a stored
        // squelch of 60 shows as 45 and is saved as 45 on OK.
        _squelch.Value = (decimal)Math.Clamp(r.SquelchDb, 0, 45);
        _pitch.Value = (decimal)Math.Clamp(r.CatPitchHz, 300, 3000);
        _reverse.Checked = r.Reverse; _uos.Checked = r.UnshiftOnSpace; _crLf.Checked = r.AddCrToLf;
        _sendCr.Checked = r.SendCrCrLf; _stopCr.Checked = r.StopCrCrLf; _catTune.Checked = r.CatTune;

        var t = new TableLayoutPanel { AutoSize = true, ColumnCount = 2, Padding = new Padding(10) };
        void Row(string label, Control c) { t.Controls.Add(new Label { Text = label, AutoSize = true, Margin = new Padding(3, 7, 3, 0) }); t.Controls.Add(c); }
        Row("Baud", _baud); Row("Shift (Hz)", _shift); Row("Bits", _bits); Row("Stop bits", _stop);
        Row("Squelch (dB)", _squelch); Row("Mark pitch (Hz)", _pitch);
        // Each check box spans both columns, so it sits on a row of its own under the label/value
        // pairs.
        foreach (var c in new Control[] { _reverse, _uos, _crLf, _sendCr, _stopCr, _catTune }) { t.Controls.Add(c); t.SetColumnSpan(c, 2); }
        var ok = new Button { Text = "OK" };
        var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
        var buttons = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Fill };
        buttons.Controls.Add(cancel); buttons.Controls.Add(ok);
        t.Controls.Add(buttons); t.SetColumnSpan(buttons, 2);
        Controls.Add(t);
        // OK has no DialogResult of its own, so neither a click nor Enter closes the form until
        // Take succeeds; Cancel closes through its DialogResult.
        AcceptButton = ok; CancelButton = cancel;
        ok.Click += (_, _) => { if (Take()) { DialogResult = DialogResult.OK; Close(); } };
    }

    private static ComboBox Pick(double[] values)
    {
        var c = new ComboBox { Width = 80 };
        c.Items.AddRange(values.Select(v => (object)Num(v)).ToArray());
        return c;
    }

    /// <summary>
    /// Formats without trailing zeros and with a dot in any locale: 170.0 gives "170" and 45.45
    /// gives "45.45".
    /// </summary>
    private static string Num(double v) => v.ToString("0.##", CultureInfo.InvariantCulture);

    /// <summary>Writes the boxes into the settings; a value out of range is refused and named.</summary>
    private bool Take()
    {
        // A comma is read as a decimal point, so "1,5" reads as 1.5; text that isn't a number, or
        // lies outside lo..hi, fails.
        static bool Read(ComboBox c, double lo, double hi, out double v) =>
            double.TryParse(c.Text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out v) && v >= lo && v <= hi;
        if (!Read(_baud, RttySettings.MinBaud, RttySettings.MaxBaud, out var baud)) return Refuse(_baud, "Baud");
        if (!Read(_shift, RttySettings.MinShiftHz, RttySettings.MaxShiftHz, out var shift)) return Refuse(_shift, "Shift");
        // Besides the 5–8 range, the value must be one of the listed bit counts.
        if (!Read(_bits, 5, 8, out var bits) || !RttySettings.BitCounts.Contains((int)bits)) return Refuse(_bits, "Bits");
        if (!Read(_stop, 1, 2, out var stop)) return Refuse(_stop, "Stop bits");
        // Nothing is written before all four checks pass, so a refused value leaves the settings
        // exactly as they were.
        _r.Baud = baud; _r.ShiftHz = shift; _r.Bits = (int)bits; _r.StopBits = stop;
        _r.SquelchDb = (double)_squelch.Value; _r.CatPitchHz = (double)_pitch.Value;
        _r.Reverse = _reverse.Checked; _r.UnshiftOnSpace = _uos.Checked; _r.AddCrToLf = _crLf.Checked;
        _r.SendCrCrLf = _sendCr.Checked; _r.StopCrCrLf = _stopCr.Checked; _r.CatTune = _catTune.Checked;
        // Changed runs before the dialog closes, while the form is still showing.
        Changed?.Invoke();
        return true;
    }

    private bool Refuse(Control c, string what)
    {
        // The message names the field and focus moves to it, so the user can correct it at once.
        MessageBox.Show(this, $"{what}: that value is out of range.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        c.Focus();
        return false;
    }
}
