/*
 * Lays out one mode's keying settings on a page as up to three stacked group boxes. Modes other
 * than sstv and bleeps get a hardware-keying box with a port and a line, and rtty also gets a
 * mark/space swap. Every mode gets a PttGroup and a Sending box. Fill and Save read and write the
 * mode's own section through caller-supplied get and set callbacks, and the PttGroup loads and
 * saves itself. UpdateEnabled ties the use-PTT checkbox to the chosen PTT method; it runs on
 * MethodChanged and again at the end of Fill. The static helpers SelectPort and SelectByName are
 * also used by KeyingAudio.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using ShackAssistant.Helpers;
using ShackAssistant.Helpers.Audio;

namespace ShackAssistant.Forms;

/// <summary>
/// The keying frames of one mode on the Keying page. CW, RTTY, SSTV and Bleeps all
/// want the same things below what is specific to the mode: a keying port and
/// line for the modes that key a serial port, PTT, and whether to key PTT while
/// sending.
///
/// They are drawn by this one class so that the four pages stay laid out the same
/// way.
/// </summary>
internal sealed class KeyingFrames
{
	private readonly string _mode;
	/// <summary>
	/// These stay null for sstv and bleeps, and _invert is created only for rtty, so Fill and Save
	/// check them before use.
	/// </summary>
	private readonly ComboBox? _port, _line;
	private readonly CheckBox? _invert;
	private readonly CheckBox _usePtt;
	private readonly PttGroup _ptt;
	/// <summary>
	/// This is in page pixels, already scaled, so callers can place further controls below it.
	/// </summary>
	public int Bottom { get; }

	private const string UsePttText = "Key PTT while transmitting";
	private const string NoPttText = " (PTT method is None)";

	private const string UsePttTip = "Off, this mode transmits without touching PTT. That is how AFSK on " +
		"VOX works, and how the sets that go on the air on the FSK line by themselves want it.\n\n" +
		"It is asked per mode because one station can want it one way in CW and the other in RTTY. " +
		"It only stops KEY MASTER keying PTT; the message keys and the CAT tags of the main window " +
		"keep their own way.";

	/// <summary>
	/// Mode names are compared exactly, and any mode other than these three is handled like cw,
	/// with hardware keying and the "ptt_cw" key.
	/// </summary>
	private bool Rtty => _mode == "rtty";
	private bool Sstv => _mode == "sstv";
	private bool Bleeps => _mode == "bleeps";
	private bool SoundOnly => Sstv || Bleeps;

	public KeyingFrames(AppSettings settings, string mode, Func<PttController?> ptt, Func<int, int> u,
		ToolTip? tips, Control page, int x, int y, int w)
	{
		_mode = mode;
		var plain = new Font("Arial", 9f);
		var bold = new Font("Arial", 9f, FontStyle.Bold);
		int cw = w;
		// at holds pixels, not units. It starts at the scaled y and moves below the hardware box
		// when that box is drawn.
		int at = u(y);

		Label Caption(string text, int lx, int ly, int lw) => new Label
		{
			Text = text,
			Location = new Point(u(lx), u(ly + 4)),
			Width = u(lw), Height = u(16),
			AutoSize = false, Font = plain,
			TextAlign = ContentAlignment.MiddleLeft
		};

		if (!SoundOnly) {
			var hardware = new GroupBox
			{
				Text = Rtty ? "Hardware keying (FSK)" : "Hardware keying",
				Font = bold,
				Location = new Point(u(x), u(y)), Size = new Size(u(cw), u(Rtty ? 104 : 80))
			};

			hardware.Controls.Add(Caption("Port:", 10, 22, 40));
			_port = new ComboBox
			{
				Location = new Point(u(54), u(22)),
				Width = u(Math.Min(cw - 54 - 14, 300)),
				DropDownStyle = ComboBoxStyle.DropDown,
				Font = plain
			};
			foreach (string port in SerialLines.Ports()) _port.Items.Add(port);
			hardware.Controls.Add(_port);

			hardware.Controls.Add(Caption("Line:", 10, 48, 40));
			_line = new ComboBox
			{
				Location = new Point(u(54), u(48)),
				Width = u(100),
				DropDownStyle = ComboBoxStyle.DropDownList,
				Font = plain
			};
			_line.Items.AddRange(new object[] { "RTS", "DTR" });
			hardware.Controls.Add(_line);

			if (Rtty) {
				ToolTipExtensions.Tip(tips, _port,
					"The port carrying the FSK line. It may be the same port as PTT or the CW key - the lines are " +
					"handed out per port and shared, which is exactly the classic wiring.");
				ToolTipExtensions.Tip(tips, _line, "Which of the port's two lines carries the FSK keying.");
				_invert = new CheckBox
				{
					Text = "Swap mark and space",
					Location = new Point(u(10), u(76)),
					Width = u(cw - 24), Height = u(20),
					AutoEllipsis = true, Font = plain
				};
				hardware.Controls.Add(_invert);
				ToolTipExtensions.Tip(tips, _invert,
					"Whether the interface between the port and the rig inverts. About half of them do, and getting " +
					"it wrong sends everything upside down while the wiring looks perfectly fine.\n\n" +
					"This is the WIRE. Reverse in Mode Master's Mode Settings swaps the two TONES and applies to AFSK " +
					"as well - they are different faults with the same symptom.");
			}
			else
			{
				ToolTipExtensions.Tip(tips, _port,
					"Serial port carrying the key line. It may be the same port as PTT: RTS and DTR are separate wires.");
				ToolTipExtensions.Tip(tips, _line,
					"Which of the port's two lines carries the key. Both are on the same connector, so this is a " +
					"question of how your interface is wired and not of which is better.");
			}

			page.Controls.Add(hardware);
			at = hardware.Bottom + u(8);
		}

		// The method group sits below the hardware, or at the top when there is
		// no hardware (SSTV, Bleeps).
		_ptt = new PttGroup(settings, Rtty ? "ptt_rtty" : Sstv ? "ptt_sstv" : Bleeps ? "ptt_bleeps" : "ptt_cw", _mode, ptt, u, tips, w)
			{ Location = new Point(u(x), at) };
		// The handler is attached before any Fill, so the method loaded there also updates the
		// checkbox.
		_ptt.MethodChanged += UpdateEnabled;
		page.Controls.Add(_ptt);

		var sending = new GroupBox
		{
			Text = "Sending",
			Font = bold,
			Location = new Point(u(x), _ptt.Bottom + u(8)),
			Size = new Size(u(w), u(50))
		};
		_usePtt = new CheckBox
		{
			Text = UsePttText,
			Location = new Point(u(10), u(20)),
			AutoSize = true, Font = plain
		};
		sending.Controls.Add(_usePtt);
		ToolTipExtensions.Tip(tips, _usePtt, UsePttTip);
		page.Controls.Add(sending);
		Bottom = sending.Bottom;
	}

	/// <summary>
	/// Only "1", "true", "True" and "yes" count as true after trimming, so "TRUE" or "on" read as
	/// false.
	/// </summary>
	private static bool Bool(string v)
	{
		string t = v.Trim();
		return t == "1" || t == "true" || t == "True" || t == "yes";
	}

	public void Fill(Func<string, string, string, string> get)
	{
		_ptt.LoadFrom(get);
		if (_port != null && _line != null) {
			// The old selection and text are cleared first, because SelectPort returns without
			// changing anything when the saved value is blank.
			_port.SelectedIndex = -1;
			_port.Text = "";
			SelectPort(_port, get(_mode, "key_port", ""));
			// Any value other than DTR, compared case-insensitively, falls back to RTS at index 0,
			// and a missing key also means RTS.
			_line.SelectedIndex = get(_mode, "key_line", "RTS").Trim().Equals("DTR", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
		}
		// A missing key defaults to keying PTT.
		_usePtt.Checked = Bool(get(_mode, "use_ptt", "true"));
		if (_invert != null)
			_invert.Checked = Bool(get(_mode, "fsk_invert", "false"));
		UpdateEnabled();
	}

	public void Save(Action<string, string, string> set)
	{
		_ptt.SaveTo(set);
		if (_port != null && _line != null) {
			set(_mode, "key_port", SerialLines.StripPort(_port.Text));
			set(_mode, "key_line", _line.SelectedIndex == 1 ? "DTR" : "RTS");
		}
		set(_mode, "use_ptt", _usePtt.Checked ? "true" : "false");
		if (_invert != null)
			set(_mode, "fsk_invert", _invert.Checked ? "true" : "false");
	}

	private void UpdateEnabled()
	{
		// Only Enabled and the label change; Checked is left alone, so the saved choice survives
		// switching the method to None and back.
		bool hasPtt = _ptt.Method != PttMode.None;
		_usePtt.Enabled = hasPtt;
		_usePtt.Text = hasPtt ? UsePttText : UsePttText + NoPttText;
	}

	/// <summary>
	/// A saved value matches an item that equals it or begins with it followed by a space. For
	/// example, "COM3" matches "COM3 (USB Serial)" but not "COM30". When nothing matches, the value
	/// is inserted at the top and shown as text, so a port that is currently absent is still kept.
	/// </summary>
	internal static void SelectPort(ComboBox combo, string saved)
	{
		if (string.IsNullOrWhiteSpace(saved)) return;
		for (int i = 0; i < combo.Items.Count; i++) {
			string item = combo.Items[i]?.ToString() ?? "";
			if (item.Equals(saved, StringComparison.OrdinalIgnoreCase) ||
				item.StartsWith(saved + " ", StringComparison.OrdinalIgnoreCase)) {
				combo.SelectedIndex = i;
				return;
			}
		}
		combo.Items.Insert(0, saved);
		combo.Text = saved;
	}

	internal static void SelectByName(ComboBox combo, string name)
	{
		// An empty list keeps no selection. Otherwise a name that AudioDeviceName.IndexIn cannot
		// place selects the first item.
		if (combo.Items.Count == 0) return;
		var names = new List<string>(combo.Items.Count);
		foreach (object item in combo.Items)
			names.Add(item?.ToString() ?? "");
		int index = AudioDeviceName.IndexIn(names, name);
		combo.SelectedIndex = index >= 0 ? index : 0;
	}
}
