/*
 * Builds a group box with two drop-down lists of sound devices: the input list is filled from
 * WaveInCapture.Devices() and the output list from WaveOutPlayer.Devices(). Fill reads the saved
 * names from the "cw" section and picks the matching entries through KeyingFrames.SelectByName.
 * Save writes the selected texts back under the same two keys.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using ShackAssistant.Helpers;
using ShackAssistant.Helpers.Audio;

namespace ShackAssistant.Forms;

/// <summary>
/// The audio cards of the Keying page: a card in and a card out, both on the shared
/// CW device settings.
/// </summary>
internal sealed class KeyingAudio : GroupBox
{
	private readonly ComboBox _in, _out;

	/// <summary>
	/// u scales layout units to pixels, and w is the box width in those units; every position below
	/// is computed in units first and then passed through u.
	/// </summary>
	public KeyingAudio(Func<int, int> u, ToolTip? tips, int w)
	{
		Text = "Audio (CW, RTTY, SSTV, Bleeps)";
		Font = new Font("Arial", 9f, FontStyle.Bold);
		Size = new Size(u(w), u(54));
		var plain = new Font("Arial", 9f);

		// Two equal columns share the width. For example, w=400 gives colw=190: the input list
		// sits at 40 and is 152 wide, ending at 192, while the output caption starts at 204 and
		// its list at 238 is 148 wide.
		int colw = (w - 20) / 2;
		int lw = 30;

		Label Caption(string t, int lx) => new Label
		{
			Text = t,
			Location = new Point(u(lx), u(26)),
			AutoSize = true, Font = plain
		};

		Label inLabel = Caption("In:", 10);
		_in = new ComboBox
		{
			Location = new Point(u(10 + lw), u(22)),
			Width = u(colw - lw - 8),
			DropDownWidth = u(420),
			DropDownStyle = ComboBoxStyle.DropDownList,
			Font = plain
		};
		foreach (string name in WaveInCapture.Devices()) _in.Items.Add(name);

		Label outLabel = Caption("Out:", 10 + colw + 4);
		_out = new ComboBox
		{
			Location = new Point(u(10 + colw + 4 + lw + 4), u(22)),
			Width = u(colw - lw - 12),
			DropDownWidth = u(420),
			DropDownStyle = ComboBoxStyle.DropDownList,
			Font = plain
		};
		foreach (string name in WaveOutPlayer.Devices()) _out.Items.Add(name);

		Controls.AddRange(new Control[] { inLabel, _in, outLabel, _out });

		ToolTipExtensions.Tip(tips, _in,
			"The card Mode Master listens on, in every mode: the decoders and the waterfall run on it.");
		ToolTipExtensions.Tip(tips, _out,
			"The card Mode Master sends sound on, in every mode: the AFSK tones and the SSTV pictures. Hardware-keyed " +
			"CW and RTTY key a line instead and leave it alone. A voice keyer without a card of its own uses it too.");
	}

	/// <summary>
	/// If no saved name matches, SelectByName falls back to the first device. An empty list is left
	/// without a selection.
	/// </summary>
	public void Fill(Func<string, string, string, string> get)
	{
		KeyingFrames.SelectByName(_in,  get("cw", "device", ""));
		KeyingFrames.SelectByName(_out, get("cw", "tx_device", ""));
	}

	/// <summary>
	/// A list with no selection saves an empty string. After Fill this only happens when the list
	/// has no devices.
	/// </summary>
	public void Save(Action<string, string, string> set)
	{
		set("cw", "device",    _in.SelectedItem?.ToString() ?? "");
		set("cw", "tx_device", _out.SelectedItem?.ToString() ?? "");
	}

}
