/*
 * Lays out one transmitter's PTT settings as a group box: a method list, a serial port box, a Test
 * button and, when a timing section is given, delay and tail spinners. Nothing is read from
 * settings during construction; Load copies the stored values into the controls and Save writes
 * them back. The method list's item order is the index mapping that Load, Save and Test all share
 * (0 None, 1 CAT, 2 RTS, 3 DTR). UpdateEnabled keeps the port and Test controls in step with the
 * chosen method.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using ShackAssistant.Helpers;

namespace ShackAssistant.Forms;

/// <summary>
/// The PTT group carried by each transmitter: how it is keyed (none, CAT, or a serial line),
/// the serial port, optionally the key delay and tail, and a Test button that keys it briefly.
/// Each transmitter keeps its own settings section, so the voice keyer, CW and RTTY may be
/// keyed over different wires.
/// </summary>
internal sealed class PttGroup : GroupBox
{
    /// <summary>The group's designed width at 96 DPI.</summary>
    public const int DesignWidth = 604;

    private readonly AppSettings _settings;
    private readonly string _section;
    private readonly string? _timing;
    /// <summary>
    /// Called at Test time rather than stored as a controller, so each click uses whatever
    /// controller is open at that moment.
    /// </summary>
    private readonly Func<PttController?> _ptt;

    private readonly ComboBox _mode;
    private readonly ComboBox _port;
    private readonly Label _portLabel;
    private readonly Button _test;
    /// <summary>
    /// Both stay null when no timing section is given, and every use checks for that.
    /// </summary>
    private readonly NumericUpDown? _lead;
    private readonly NumericUpDown? _tail;

    /// <param name="section">The settings section holding this transmitter's PTT mode and port.</param>
    /// <param name="timingSection">The section for the delay / tail timing, or null to show none.</param>
    /// <param name="ptt">A controller to drive the Test key, or null if none is open (the test then does nothing)</param>
    /// <param name="width">the group's width at 96 DPI; <paramref name="u"/> scales it for the DPI</param>
    public PttGroup(AppSettings settings, string section, string? timingSection,
        Func<PttController?> ptt, Func<int, int> u, ToolTip? tips = null,
        int width = DesignWidth)
    {
        _settings = settings;
        _section = section;
        _timing = timingSection;
        _ptt = ptt;

        Text = "PTT";
        Font = new Font("Arial", 9F, FontStyle.Bold);

        var plain = new Font("Arial", 9F);

        Controls.Add(Label("Method:", 12, 20, 70));
        _mode = new ComboBox
        {
            Location = new Point(u(84), u(20)),
            Width = u(170),
            DropDownStyle = ComboBoxStyle.DropDownList,
            Font = plain,
        };
        // The order of these items is the index mapping used by Load, Save and Test; reordering
        // them would change which mode gets stored.
        _mode.Items.AddRange(new object[]
        {
            "None (VOX or manual)",
            "CAT (rig control)",
            "Serial RTS",
            "Serial DTR",
        });
        _mode.SelectedIndexChanged += (_, __) => UpdateEnabled();
        Controls.Add(_mode);

        // Design widths derived, not literal, so the line keeps its margins whatever the group's width.
        var rightMargin = width - 12 - 76;                             // the Test button's left edge
        // For the default width of 604: rightMargin = 604 - 12 - 76 = 516, and portW = 516 - 10 -
        // 316 = 190. The port box then spans 316 to 506, leaving a 10 gap before Test, which ends
        // at 592, 12 short of the edge.
        var portW = rightMargin - 10 - 316;
        _portLabel = Label("Port:", 266, 20, 44);
        Controls.Add(_portLabel);
        _port = new ComboBox
        {
            Location = new Point(u(316), u(20)),
            Width = u(portW),
            DropDownStyle = ComboBoxStyle.DropDown,
            Font = plain,
        };
        // The port list is filled once, here; ports attached later appear only in a newly built
        // group.
        foreach (var name in SerialLines.Ports()) _port.Items.Add(name);
        Controls.Add(_port);

        _test = new Button
        {
            Text = "Test",
            Location = new Point(u(rightMargin), u(19)),
            Size = new Size(u(76), u(24)),
            Font = plain,
        };
        _test.Click += (_, __) => Test();
        Controls.Add(_test);

        if (_timing != null)
        {
            Controls.Add(Label("Delay:", 12, 52, 60));
            // Spin adds its spinner and "ms" label to the group itself, while the labels built by
            // Label must be added by the caller.
            _lead = Spin(84, 1000);
            Controls.Add(Label("Tail:", 200, 52, 40));
            _tail = Spin(244, 3000);
        }

        // The height is 88 with the timing row and 58 without it.
        Size = new Size(u(width), u(_timing != null ? 88 : 58));

        if (tips != null)
            tips.Tip(_mode,
                "None leaves keying to the rig (VOX) or to you. CAT keys over the rig-control " +
                "connection - the COM port, or the network for an Icom on Network (Icom LAN); " +
                "RTS and DTR pull a serial line. This one belongs to this transmitter only - " +
                "the voice keyer, CW and RTTY each have their own, and they may well be " +
                "different wires.");
        if (tips != null)
            tips.Tip(_test, "Keys the rig for a moment. Nothing is sent - no tone, no characters - so it " +
                            "only proves the wiring.");
        if (_lead != null && tips != null)
            tips.Tip(_lead, "How long the rig is keyed before the first character goes out. A rig that " +
                            "switches with a relay, or an amplifier in line, needs a moment to be ready - " +
                            "too little and the start of the first letter is simply never transmitted.");
        if (_tail != null && tips != null)
            tips.Tip(_tail, "How long the rig stays keyed once you stop sending. Short is snappy but drops " +
                            "PTT between words if you type slowly; long keeps the channel while you think. " +
                            "The sound card adds about 200 ms of its own on top.");

        // Takes design coordinates at 96 DPI and scales them through u; the extra 4 on y lines the
        // text up with the combo box beside it.
        Label Label(string text, int x, int y, int w) => new()
        {
            Text = text,
            Location = new Point(u(x), u(y + 4)),
            Width = u(w),
            Height = u(16),
            AutoSize = false,
            Font = plain,
            TextAlign = ContentAlignment.MiddleLeft,
        };

        NumericUpDown Spin(int x, int max)
        {
            var n = new NumericUpDown
            {
                Location = new Point(u(x), u(52)),
                Width = u(70),
                Minimum = 0,
                Maximum = max,
                Increment = 10,
                Font = plain,
            };
            Controls.Add(n);
            Controls.Add(new Label
            {
                Text = "ms",
                Location = new Point(u(x + 76), u(56)),
                Width = u(26),
                Height = u(16),
                AutoSize = false,
                Font = plain,
            });
            return n;
        }
    }

    public void Load()
    {
        // A stored mode outside the three listed falls back to index 0, None.
        _mode.SelectedIndex = _settings.PttModeOf(_section) switch
        {
            PttMode.Cat => 1,
            PttMode.Rts => 2,
            PttMode.Dtr => 3,
            _ => 0,
        };
        SelectPort(_settings.PttPortOf(_section));

        // Clamped because NumericUpDown.Value throws on a value outside Minimum..Maximum; 120 and
        // 300 are the defaults handed to GetInt.
        if (_lead != null && _timing != null)
            _lead.Value = Math.Clamp(_settings.GetInt(_timing, "tx_delay_ms", 120),
                (int)_lead.Minimum, (int)_lead.Maximum);
        if (_tail != null && _timing != null)
            _tail.Value = Math.Clamp(_settings.GetInt(_timing, "ptt_tail_ms", 300),
                (int)_tail.Minimum, (int)_tail.Maximum);

        // Called explicitly because assigning an unchanged SelectedIndex does not raise
        // SelectedIndexChanged.
        UpdateEnabled();
    }

    public void Save()
    {
        // An index of -1, meaning nothing is selected (as before Load), is saved as None.
        _settings.SetPttMode(_section, _mode.SelectedIndex switch
        {
            1 => PttMode.Cat,
            2 => PttMode.Rts,
            3 => PttMode.Dtr,
            _ => PttMode.None,
        });
        // Stripped the same way SelectPort strips list items, so a saved name matches its list
        // entry when the group is loaded again.
        _settings.SetPttPort(_section, SerialLines.StripPort(_port.Text));
        if (_lead != null && _timing != null) _settings.Set(_timing, "tx_delay_ms", (int)_lead.Value);
        if (_tail != null && _timing != null) _settings.Set(_timing, "ptt_tail_ms", (int)_tail.Value);
    }

    private void UpdateEnabled()
    {
        // Only RTS and DTR pull a serial line; CAT keys over the rig connection, so the port box
        // is disabled for it.
        var line = _mode.SelectedIndex is 2 or 3;
        _portLabel.Enabled = line;
        _port.Enabled = line;
        _test.Enabled = _mode.SelectedIndex > 0;
    }

    /// <summary>A port may not be attached right now - the saved setting is its name all the same.</summary>
    private void SelectPort(string saved)
    {
        // A blank saved value leaves the port box untouched.
        if (string.IsNullOrWhiteSpace(saved)) return;
        foreach (var item in _port.Items)
        {
            var s = item?.ToString() ?? "";
            // Each listed name is stripped and compared without regard to case, so a saved "COM3"
            // selects an entry whose stripped form is "com3".
            if (SerialLines.StripPort(s).Equals(saved, StringComparison.OrdinalIgnoreCase))
            {
                _port.SelectedItem = item;
                return;
            }
        }
        // A port that is not attached is still shown as typed text, which the DropDown style
        // allows.
        _port.Text = saved;
    }

    /// <summary>
    /// async void because it is run straight from the Click handler.
    /// </summary>
    private async void Test()
    {
        var ptt = _ptt();
        if (ptt == null) return;

        var mode = _mode.SelectedIndex switch
        {
            1 => PttMode.Cat,
            2 => PttMode.Rts,
            3 => PttMode.Dtr,
            _ => PttMode.None,
        };
        // The mode and port are read here on the UI thread, before the work moves to the thread
        // pool.
        var port = SerialLines.StripPort(_port.Text);

        // Disabled while the test runs so clicks cannot start overlapping tests.
        _test.Enabled = false;
        var was = _test.Text;
        _test.Text = "On air...";
        try
        {
            // TestKey runs off the UI thread so the window stays responsive; it returns an error
            // text, or null on success.
            var error = await Task.Run(() => ptt.TestKey(mode, port, 900));
            if (error != null)
                MessageBox.Show(FindForm(), error, "PTT test", MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
        }
        finally
        {
            // The window may close during the await, so the button is only restored if the group
            // still exists.
            if (!IsDisposed)
            {
                _test.Text = was;
                _test.Enabled = true;
            }
        }
    }
}
