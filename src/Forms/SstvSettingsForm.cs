/*
 * Builds a modal dialog for the SSTV receive and send options, kept in the "sstv" section of
 * AppSettings. The constructor reads each value into a control and records its settings key in the
 * control's Tag. The OK button's Click handler runs Store, which writes those keys back, lets the
 * upload page store its own values, and saves once. Cancel writes nothing. FitTabs sizes the tab
 * control to the larger of the two pages, since the pages cannot report a usable size until the
 * form is being shown.
 */
using System.Globalization;
using ShackAssistant.Helpers;
using ShackAssistant.Helpers.Audio.Sstv;

namespace ShackAssistant.Forms;

// SSTV settings. Decode / transmit options are stored in AppSettings section "sstv".
// Colours: UITheme.

internal sealed class SstvSettingsForm : Form
{
    private readonly AppSettings _s;

    /// <summary>
    /// Each of these except _chkData is built by Check and carries its settings key in Tag, which
    /// Store reads back.
    /// </summary>
    private readonly CheckBox _chkAfc, _chkSlant, _chkFree, _chkDenoise, _chkPartial,
        _chkCwId, _chkFskId, _chkCal, _chkWarn, _chkData;
    private readonly SstvUploadPage _upload;
    private readonly TabControl _tabs;
    private readonly TableLayoutPanel _main;
    private readonly ToolTip _tips;
    /// <summary>
    /// Sound card clock corrections in ppm, limited to -5000..5000.
    /// </summary>
    private readonly NumericUpDown _numRx, _numTx;

    public SstvSettingsForm(AppSettings settings)
    {
        // The tooltip must exist before Check and Ppm run, since both attach a tip to it.
        // AutoPopDelay of 15000 ms keeps the long tips up for 15 seconds.
        _tips = new ToolTip { AutoPopDelay = 15000 };
        // Assigned before any Check or Ppm call, because both read their starting value from these
        // settings.
        _s = settings;
        Text = "SSTV Settings";
        // Set before Header runs, since Header derives its bold font from this one.
        Font = new Font("Arial", 9f);
        AutoScaleMode = AutoScaleMode.Dpi;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        Padding = new Padding(10);

        _chkAfc = Check("AFC - follow a signal that is a little off tune", "afc", true,
            "The start tone and every sync pulse tell how far off the signal is. The " +
            "picture follows, so the colours stay right.");
        _chkSlant = Check("Auto slant - straighten the picture from its sync pulses", "auto_slant", true,
            "Corrects the clock of the other station, so the picture comes out straight. " +
            "Off: the exact line time of the mode.");
        _chkFree = Check("Start without a header (free-run)", "free_run", true,
            "A picture also starts on its sync pulses when its header was missed - you " +
            "tuned in late, or it was lost in noise. Its top is then missing.");
        _chkWarn = Check("Warn when my call is not in what goes out", "warn_no_call", true,
            "Asks before sending when your call is in no text of the picture, and no CW ID " +
            "or FSK ID sends it.");
        _chkCal = Check("Calibration tones before the picture", "cal_tones", false,
            "800 ms of 1900, 1500 and 2300 Hz before the header: something for the other " +
            "station to tune on and set the level by.");
        _chkDenoise = Check("Denoise the received picture", "denoise", false,
            "Takes out single wrong dots and streaks that noise leaves (a 3 x 3 median), and " +
            "keeps edges sharp. Helps on weak signals.");
        _chkPartial = Check("Keep incomplete pictures", "save_partial", true,
            "A picture that stopped half way is saved too, marked (part).");
        _chkCwId = Check("Listen for a CW ID after a picture", "cw_id_listen", true,
            "The call sent in CW after a picture is read and put with the picture.");
        _chkFskId = Check("Listen for an FSK ID after a picture", "fsk_id_listen", true,
            "The call sent as an FSK ID after a picture is read and put with the picture.");

        _numRx = Ppm("rx_ppm", "Clock error of your sound card when receiving. Leave 0 unless " +
            "every picture leans the same way with auto slant off.");
        _numTx = Ppm("tx_ppm", "Clock error of your sound card when sending. Set it when " +
            "others see your pictures lean.");

        // Built by hand rather than through Check: its starting value comes from
        // SstvFrequencies.UseData, and it has no Tag. Store writes it under the key "rig_data".
        _chkData = new CheckBox
        {
            Text = "Put the radio in DATA mode",
            AutoSize = true,
            Checked = SstvFrequencies.UseData(_s),
            Margin = new Padding(0, 2, 0, 2),
        };
        _tips.SetToolTip(_chkData,
            "PKTUSB / PKTLSB instead of USB / LSB. The sideband follows the band.");

        // Three auto-sized columns. A check box or header spans all three, which gives it a whole
        // row. A clock row fills the three cells with label, number and "ppm".
        var t = new TableLayoutPanel
        {
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            ColumnCount = 3,
            Location = new Point(8, 4),
        };
        t.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        t.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        t.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        Header("Receive");
        Full(_chkAfc, 3);
        Full(_chkSlant, 3);
        Full(_chkFree, 3);
        Full(_chkDenoise, 3);
        Full(_chkPartial, 3);
        Full(_chkCwId, 3);
        Full(_chkFskId, 3);
        // These three single-cell calls together fill one row of the three columns.
        Full(Lbl("Sound card clock:"));
        Full(_numRx);
        Full(Lbl("ppm"));
        Header("Send");
        Full(Lbl("Sound card clock:"));
        Full(_numTx);
        Full(Lbl("ppm"));
        Full(_chkCal, 3);
        Full(_chkWarn, 3);
        Full(_chkData, 3);
        Full(new Label
        {
            Text = "The sound card clocks are kept with the rig profile.",
            AutoSize = true,
            ForeColor = Color.DimGray,
            Margin = new Padding(0, 8, 0, 4),
        }, 3);

        _main = t;
        _upload = new SstvUploadPage(_s) { Location = new Point(8, 10) };
        _tabs = new TabControl();
        var tabM = new TabPage("Receive / Send") { UseVisualStyleBackColor = true };
        var tabU = new TabPage("Upload") { UseVisualStyleBackColor = true };
        tabM.Controls.Add(t);
        tabU.Controls.Add(_upload);
        _tabs.TabPages.AddRange(new[] { tabM, tabU });

        var panel = new TableLayoutPanel
        {
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            ColumnCount = 1,
            Dock = DockStyle.Fill,
        };
        panel.Controls.Add(_tabs);

        var cancel = new Button
        {
            Text = "Cancel",
            AutoSize = true,
            MinimumSize = new Size(80, 27),
            DialogResult = DialogResult.Cancel,
        };
        var ok = new Button
        {
            Text = "OK",
            AutoSize = true,
            MinimumSize = new Size(80, 27),
            DialogResult = DialogResult.OK,
        };
        var buttons = new FlowLayoutPanel
        {
            AutoSize = true,
            FlowDirection = FlowDirection.RightToLeft,
            Anchor = AnchorStyles.Right,
            Margin = new Padding(0, 8, 0, 0),
        };
        buttons.Controls.AddRange(new Control[] { cancel, ok });
        panel.Controls.Add(buttons);
        Controls.Add(panel);
        AcceptButton = ok;
        CancelButton = cancel;
        // This handler runs before the button's DialogResult closes the dialog, so the values are
        // stored first.
        ok.Click += (_, _) => Store();
        UITheme.Apply(this);

        // Local helpers that add to t. C# allows them to be declared after the calls above.
        void Header(string text)
            => Full(new Label
            {
                Text = text,
                AutoSize = true,
                Font = new Font(Font, FontStyle.Bold),
                Margin = new Padding(0, 8, 0, 4),
            }, 3);

        void Full(Control c, int span = 1)
        {
            // The panel places controls in the order they are added, left to right, and starts a
            // new row once three columns are taken.
            t.Controls.Add(c);
            t.SetColumnSpan(c, span);
        }

        static Label Lbl(string text)
            => new() { Text = text, AutoSize = true, Anchor = AnchorStyles.Left,
                Margin = new Padding(0, 6, 6, 3) };
    }

    // The tab pages report a PreferredSize that is too small as long as their
    // content has not been attached. Size the form once, when it is shown.
    protected override void OnHandleCreated(EventArgs e)
    {
        // The handle exists from here on, so the tab control's DisplayRectangle can be measured.
        base.OnHandleCreated(e);
        FitTabs();
    }

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        // Sizes again once layout is done, in case the first pass ran too early.
        FitTabs();
    }

    /// <summary>
    /// Makes the tabs' inner display area just big enough for the larger page. Each page's width
    /// and height is its preferred size plus its offset inside the tab, plus 8. The outer size is
    /// then the current size minus the current inner size plus that content size. Example: tabs
    /// 200x100 with a 192x74 display area and content 400x300 give tabs of 408x326. The auto-sized
    /// form then grows around the result.
    /// </summary>
    internal void FitTabs()
    {
        Size content = new(
            Math.Max(_main.PreferredSize.Width + _main.Left, _upload.PreferredSize.Width + _upload.Left) + 8,
            Math.Max(_main.PreferredSize.Height + _main.Top, _upload.PreferredSize.Height + _upload.Top) + 8);
        Size chrome = _tabs.DisplayRectangle.Size;
        _tabs.Size = new Size(
            _tabs.Width - chrome.Width + content.Width,
            _tabs.Height - chrome.Height + content.Height);
    }

    /// <summary>
    /// The key is kept in Tag so Store can write the value back without a separate list of keys.
    /// </summary>
    private CheckBox Check(string text, string key, bool def, string tip)
    {
        var cb = new CheckBox
        {
            Text = text,
            AutoSize = true,
            Checked = _s.GetBool("sstv", key, def),
            Margin = new Padding(0, 2, 0, 2),
            Tag = key,
        };
        _tips.SetToolTip(cb, tip);
        return cb;
    }

    /// <summary>
    /// A stored value outside the range is clamped before it is assigned, because NumericUpDown
    /// throws on a Value outside Minimum..Maximum.
    /// </summary>
    private NumericUpDown Ppm(string key, string tip)
    {
        var n = new NumericUpDown
        {
            Minimum = -5000,
            Maximum = 5000,
            Width = 80,
            TextAlign = HorizontalAlignment.Right,
            Tag = key,
            Value = (decimal)Math.Clamp(Read(_s, key), -5000d, 5000d),
        };
        _tips.SetToolTip(n, tip);
        return n;
    }

    /// <summary>
    /// Accepts a comma as the decimal sign too, so "12,5" reads as 12.5. A missing, empty or
    /// unparsable value gives 0.
    /// </summary>
    internal static double Read(AppSettings s, string key)
    {
        string text = s.Get("sstv", key, "0").Replace(',', '.');
        return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double v)
            ? v : 0;
    }

    private void Store()
    {
        // Nine check boxes. _chkData is left out because it has no Tag.
        foreach (CheckBox cb in new[] { _chkAfc, _chkSlant, _chkFree, _chkDenoise,
            _chkPartial, _chkCwId, _chkFskId, _chkCal, _chkWarn })
            _s.Set("sstv", (string)cb.Tag!, cb.Checked);
        foreach (NumericUpDown n in new[] { _numRx, _numTx })
            _s.Set("sstv", (string)n.Tag!, ((int)n.Value).ToString(CultureInfo.InvariantCulture));
        _s.Set("sstv", "rig_data", _chkData.Checked);
        // Save comes last so that the upload page's values are written in the same save.
        _upload.Store();
        _s.Save();
    }

    protected override void Dispose(bool disposing)
    {
        // The tooltip is a component, not a child control, so disposing the form's controls does
        // not free it.
        if (disposing) _tips.Dispose();
        base.Dispose(disposing);
    }
}
