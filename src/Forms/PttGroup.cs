/*
 * Lets the user pick how one transmitter's PTT is keyed (none, CAT, RTS or DTR), its serial port
 * and, for some sections, lead and tail times in milliseconds. The constructor lays the controls
 * out in logical pixels scaled through the caller's u function. LoadFrom and SaveTo move the
 * values between the controls and any key-value store, and Load and Save bind both to the
 * AppSettings. Method, LoadFrom, SaveTo, UpdateEnabled and Test all rely on the same combo order,
 * 0 to 3, so the item list must keep that order.
 */
namespace ShackAssistant.Forms;

using ShackAssistant.Helpers;

/// <summary>
/// Where the shack's PTT comes from, one group per transmitter — the voice keyer, CW, RTTY and SSTV
/// each have their own wiring.
/// </summary>
internal sealed class PttGroup : GroupBox
{
    public const int DesignWidth = 604;

    readonly AppSettings _settings;
    readonly string _section;        // ptt_cw, ptt_rtty, ...
    /// <summary>
    /// When this is null, no delay or tail boxes are built, and neither value is loaded or saved.
    /// </summary>
    readonly string _timing;         // section holding the delay and tail, null when there are none
    readonly Func<PttController?> _ptt;
    readonly ComboBox _mode, _port;
    readonly Label _portLabel;
    readonly Button _test;
    readonly NumericUpDown? _lead, _tail;

    /// <summary>
    /// u turns a logical (96 DPI) pixel count into device pixels, and width is a logical width, so
    /// every position below is written unscaled.
    /// </summary>
    public PttGroup(AppSettings settings, string section, string? timingSection,
                    Func<PttController?> ptt, Func<int, int> u, ToolTip? tips = null, int width = DesignWidth)
    {
        _settings = settings;
        _section  = section;
        _timing   = timingSection;
        _ptt      = ptt;

        Text = section switch
        {
            "ptt_cw"    => "PTT for CW",
            "ptt_rtty"  => "PTT for RTTY",
            "ptt_sstv"  => "PTT for SSTV",
            "ptt_bleeps"=> "PTT for Bleeps",
            _           => "PTT for the voice keyer (DVK)"
        };
        Font = new Font("Arial", 9f, FontStyle.Bold);
        var plain = new Font("Arial", 9f);

        // The label sits 4 pixels lower than its row so its text lines up with a combo placed at
        // the same y. It is not added here; the caller adds it.
        Label Row(string text, int x, int y, int w)
        {
            var l = new Label { Text = text, Location = new Point(u(x), u(y + 4)), Width = u(w), Height = u(16),
                                AutoSize = false, Font = plain, TextAlign = ContentAlignment.MiddleLeft };
            return l;
        }

        // Adds both the box and its "ms" label on the second row; x + 76 places the label just
        // past the 70-wide box.
        NumericUpDown MsBox(int x, int max)
        {
            var n = new NumericUpDown { Location = new Point(u(x), u(52)), Width = u(70),
                                        Minimum = 0, Maximum = max, Increment = 10, Font = plain };
            Controls.Add(n);
            Controls.Add(new Label { Text = "ms", Location = new Point(u(x + 76), u(56)), Width = u(26), Height = u(16),
                                     AutoSize = false, Font = plain });
            return n;
        }

        Controls.Add(Row("Method:", 12, 20, 70));
        _mode = new ComboBox { Location = new Point(u(84), u(20)), Width = u(170),
                               DropDownStyle = ComboBoxStyle.DropDownList, Font = plain };
        _mode.Items.AddRange(new object[] { "None (VOX or manual)", "CAT (rig control)", "Serial RTS", "Serial DTR" });
        _mode.SelectedIndexChanged += (_, _) => { UpdateEnabled(); MethodChanged?.Invoke(); };
        Controls.Add(_mode);

        // The test button sits at the right edge of the group; the port box takes the width up to it.
        int btnX = width - 12 - 76, comboW = btnX - 10 - 316;
        _portLabel = Row("Port:", 266, 20, 44);
        Controls.Add(_portLabel);
        // With the default width of 604, btnX = 604 - 12 - 76 = 516 and comboW = 516 - 10 - 316 =
        // 190, so the port box ends 10 pixels short of the Test button.
        _port = new ComboBox { Location = new Point(u(316), u(20)), Width = u(comboW),
                               DropDownStyle = ComboBoxStyle.DropDown, Font = plain };
        // The DropDown style allows a port that is not listed to be typed in, which SelectPort
        // relies on for saved ports that are absent now.
        foreach (string p in SerialLines.Ports()) _port.Items.Add(p);
        Controls.Add(_port);

        _test = new Button { Text = "Test", Location = new Point(u(btnX), u(19)),
                             Size = new Size(u(76), u(24)), Font = plain };
        _test.Click += (_, _) => Test();
        Controls.Add(_test);

        if (_timing != null)
        {
            Controls.Add(Row("Delay:", 12, 52, 60));
            _lead = MsBox(84, 1000);
            Controls.Add(Row("Tail:", 200, 52, 40));
            _tail = MsBox(244, 3000);
        }

        // 88 leaves room for the delay and tail row; 58 holds the first row alone.
        Size = new Size(u(width), u(_timing != null ? 88 : 58));

        tips?.Tip(_mode,
            "None leaves keying to the rig (VOX) or to you. " +
            "CAT keys over the rig-control connection - the COM port, or the network for an " +
            "Icom on Network (Icom LAN); RTS and DTR pull a serial line. " +
            "This one belongs to this transmitter only - the voice keyer, CW and RTTY each have " +
            "their own, and they may well be different wires.");
        tips?.Tip(_test, "Keys the rig for a moment. Nothing is sent - no tone, no characters - so it only proves the wiring.");
        if (_lead != null) tips?.Tip(_lead,
            "How long the rig is keyed before the first character goes out. A rig that switches with a relay, " +
            "or an amplifier in line, needs a moment to be ready - too little and the start of the first " +
            "letter is simply never transmitted.");
        if (_tail != null) tips?.Tip(_tail,
            "How long the rig stays keyed once you stop sending. Short is snappy but drops PTT between words " +
            "if you type slowly; long keeps the channel while you think. The sound card adds about 200 ms of " +
            "its own on top.");
    }

    public PttMode Method => _mode.SelectedIndex switch { 1 => PttMode.Cat, 2 => PttMode.Rts, 3 => PttMode.Dtr, _ => PttMode.None };

    /// <summary>Raised when the method is changed, so a window can keep what it knows about the rig complete.</summary>
    public event Action? MethodChanged;

    public void Load() => LoadFrom((s, k, d) => _settings.Get(s, k, d));

    /// <summary>Load from any store.</summary>
    public void LoadFrom(Func<string, string, string, string> get)
    {
        // Returns the default when the key is missing or not an integer. The null-forgiving
        // _timing is only reached through the guarded calls below.
        int Int(string key, int d) => int.TryParse(get(_timing!, key, d.ToString()), out var v) ? v : d;

        // Matching ignores case and surrounding spaces; any other value, blank included, falls
        // back to None.
        _mode.SelectedIndex = get(_section, "mode", "none").Trim().ToLowerInvariant() switch
        {
            "cat" => 1, "rts" => 2, "dtr" => 3, _ => 0,
        };
        _port.SelectedIndex = -1;                 // no stale highlight left behind by an earlier load
        _port.Text          = "";
        SelectPort(get(_section, "port", ""));
        // NumericUpDown throws when Value is set outside its range, so a stored tail of 5000
        // becomes 3000 rather than failing the load.
        if (_lead != null && _timing != null) _lead.Value = Math.Clamp(Int("tx_delay_ms", 120), (int)_lead.Minimum, (int)_lead.Maximum);
        if (_tail != null && _timing != null) _tail.Value = Math.Clamp(Int("ptt_tail_ms", 300), (int)_tail.Minimum, (int)_tail.Maximum);
        // Called directly because SelectedIndexChanged does not fire when the index is set to the
        // value it already has.
        UpdateEnabled();
    }

    public void Save() => SaveTo((s, k, v) => _settings.Set(s, k, v));

    /// <summary>Save through any store.</summary>
    public void SaveTo(Action<string, string, string> set)
    {
        set(_section, "mode", _mode.SelectedIndex switch { 1 => "cat", 2 => "rts", 3 => "dtr", _ => "none" });
        set(_section, "port", SerialLines.StripPort(_port.Text));
        if (_lead != null && _timing != null) set(_timing, "tx_delay_ms", ((int)_lead.Value).ToString());
        if (_tail != null && _timing != null) set(_timing, "ptt_tail_ms", ((int)_tail.Value).ToString());
    }

    void UpdateEnabled()
    {
        // Only RTS and DTR use the port. Test stays enabled for every method except None.
        bool serial = _mode.SelectedIndex is 2 or 3;
        _portLabel.Enabled = serial;
        _port.Enabled      = serial;
        _test.Enabled      = _mode.SelectedIndex > 0;
    }

    /// <summary>Pick the saved port out of the list, matching on the name alone so "COM3 — FT-2000D" still selects.</summary>
    void SelectPort(string saved)
    {
        if (string.IsNullOrWhiteSpace(saved)) return;

        foreach (object item in _port.Items)
            if (SerialLines.StripPort(item?.ToString() ?? "").Equals(saved, StringComparison.OrdinalIgnoreCase))
                { _port.SelectedItem = item; return; }

        // A port that is not in the list is kept as typed text, so it is shown and saved again
        // unchanged.
        _port.Text = saved;
    }

    async void Test()
    {
        PttController? ptt = _ptt();
        // Without a controller the test quietly does nothing.
        if (ptt == null) return;

        // The mode and port are read here on the UI thread, because the worker task below must not
        // touch the controls.
        PttMode mode = _mode.SelectedIndex switch { 1 => PttMode.Cat, 2 => PttMode.Rts, 3 => PttMode.Dtr, _ => PttMode.None };
        string port = SerialLines.StripPort(_port.Text);

        _test.Enabled = false;
        string was = _test.Text;
        _test.Text = "On air...";
        try
        {
            string? error = await Task.Run(() => ptt.TestKey(mode, port, 900));
            if (error != null) MessageBox.Show(FindForm(), error, "PTT test", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        finally
        {
            // The window may close while the key is down, so the button is restored only if the
            // group still exists.
            if (!IsDisposed) { _test.Text = was; _test.Enabled = true; }
        }
    }
}
