using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using ShackAssistant.Helpers;

namespace ShackAssistant.Forms {
// Edits one message set - its twelve keys and its file - and creates, copies,
// renames, deletes, imports or exports sets. The station's own are changed in
// its folder, never here: see EntryMacros.IsMine.
//
// The Keys tab shows the twelve keys and Label / Colour / Message for the
// selected one. The File tab is there for anyone who would rather write a file.
internal class EntryMacroForm : Form {
	private readonly AppSettings _settings;

	// The set being edited. 'loaded' is the file it came from, kept as it was, so
	// that writing the keys back only changes the keys.
	private EntryMacros _macros;
	private EntryMacros.Macro[] _keys;

	private ComboBox _cboSet;
	private TabControl _tabs;
	private ListBox _list;
	private TextBox _txtLabel, _txtBody, _text;
	private ComboBox _cboColour;
	private Label _lblFile;

	// Set while the editing controls are being FILLED from a key, so that writing
	// them back is not taken for the user typing: LoadKey sets every property on
	// those controls, and each of those fires its change event.
	private bool _loading;

	public string ActiveSet { get { return _macros.SetName; } }
	private string _loaded = "";

	public EntryMacroForm(EntryMacros macros, AppSettings settings) {
		_macros = macros;
		_settings = settings;
		// A copy, so edits on screen do not reach the set's own array until Store writes them and
		// reads them back.
		_keys = (EntryMacros.Macro[])macros.Keys.Clone();
		BuildUi();
		ShowSet(macros);
	}

	/// <summary>
	/// AutoScaleMode is None, so every size is scaled by hand from 96 DPI. At 144 DPI, u(100) is
	/// 150.
	/// </summary>
	private int u(int px) { return (int)(DeviceDpi / 96f * px); }

	private void BuildUi() {
		SuspendLayout();
		AutoScaleMode = AutoScaleMode.None;
		Text = "Message Editor";
		FormBorderStyle = FormBorderStyle.Sizable;
		MinimizeBox = false;
		ClientSize = new Size(u(760), u(500));
		MinimumSize = new Size(u(620), u(400));
		StartPosition = FormStartPosition.CenterParent;
		Font = new Font("Arial", 9f);
		Icon = UITheme.AppIcon;

		// Save and Cancel are docked at the bottom, so they are added before the
		// tabs and end up at the very bottom with the tabs filling what is left.
		var bottom = new FlowLayoutPanel {
			Dock = DockStyle.Bottom, Height = u(46), FlowDirection = FlowDirection.RightToLeft,
			Padding = new Padding(u(8))
		};
		var save = new Button {
			Text = "Save", Width = u(90), Height = u(30), BackColor = Color.LimeGreen
		};
		var cancel = new Button {
			Text = "Cancel", DialogResult = DialogResult.Cancel, Width = u(90), Height = u(30)
		};
		// Store's result decides whether the form closes with OK.
		save.Click += (s, e) => { if (Store()) { DialogResult = DialogResult.OK; Close(); } };
		// The panel flows right to left, so the first control added, Cancel, ends up rightmost.
		bottom.Controls.AddRange(new Control[] { cancel, save });
		CancelButton = cancel;

		// The list of sets, and what happens to them. The list holds names only - the
		// set itself is read when it is chosen.
		var grpSet = new GroupBox {
			Text = "Message set", Dock = DockStyle.Top, Height = u(58),
			Padding = new Padding(u(8), u(4), u(8), u(4))
		};
		_cboSet = new ComboBox {
			DropDownStyle = ComboBoxStyle.DropDownList, Left = u(10), Top = u(22), Width = u(180)
		};
		_cboSet.SelectedIndexChanged += (s, e) => {
			var name = _cboSet.SelectedItem as string;
			// FillSets sets SelectedItem, which fires this event, so _loading keeps a refill from
			// being taken for a choice. Picking the set already shown does nothing.
			if (!_loading && name != null && !name.Equals(_macros.SetName, StringComparison.OrdinalIgnoreCase)) {
				// When the switch is refused, the list is rebuilt so it shows the set that is
				// still being edited again.
				if (AskSave()) ShowSet(EntryMacros.Load(name));
				else FillSets();     // put the list back the way it was
			}
		};
		grpSet.Controls.Add(_cboSet);
		int x = u(200);
		Button AddSet(string text, int w, Action click) {
			var b = new Button { Text = text, Left = x, Top = u(21), Width = u(w), Height = u(25) };
			b.Click += (s, e) => click();
			grpSet.Controls.Add(b);
			x += u(w + 4);
			return b;
		}
		AddSet("New…", 62, NewSet);
		AddSet("Copy", 56, CopySet);
		AddSet("Rename…", 74, RenameSet);
		AddSet("Delete", 62, DeleteSet);
		x += u(10);
		AddSet("Import…", 72, ImportSet);
		AddSet("Export…", 72, ExportSet);
		AddSet("Export all…", 82, ExportAll);

		_tabs = new TabControl { Dock = DockStyle.Fill };
		_tabs.TabPages.Add(KeysPage());
		_tabs.TabPages.Add(FilePage());

		// Switching tabs writes one of them to the other, so the two cannot say
		// different things.
		_tabs.Selecting += (s, e) => {
			// Selecting fires before the switch, so SelectedIndex is still the tab being left.
			// Keys to File composes the keys into the kept file; File to Keys takes the typed text
			// as the new base file and parses the keys out of it.
			if (_tabs.SelectedIndex == 0 && e.TabPageIndex == 1)
				_text.Text = ToWindows(EntryMacros.Compose(_loaded, _keys));
			else if (_tabs.SelectedIndex == 1 && e.TabPageIndex == 0) {
				// The typed text becomes the base that Compose later writes the keys into, so
				// comments and anything else written on the File tab survive the next switch back.
				_loaded = _text.Text;
				_keys = EntryMacros.Parse(_loaded);
				FillKeys();
			}
		};
		_lblFile = new Label {
			Dock = DockStyle.Bottom, Height = u(18), Padding = new Padding(u(10), 0, u(8), 0),
			Font = new Font("Arial", 8f), ForeColor = SystemColors.GrayText
		};
		// The recorder and a way to open the wav folder.
		var rec = new Panel { Dock = DockStyle.Top, Height = u(38) };
		var record = new Button { Text = "Voice recorder...", Left = u(10), Top = u(6), Width = u(130), Height = u(26) };
		record.Click += (a, b) => OpenRecorder();
		rec.Controls.Add(record);
		var open = new Button { Text = "Open wav folder", Left = u(146), Top = u(6), Width = u(130), Height = u(26) };
		open.Click += (a, b) => OpenWavFolder();
		rec.Controls.Add(open);
		rec.Controls.Add(new Label { Text = "Record a voice message, or open the folder a <PLAY name.wav> key reads.",
			Left = u(286), Top = u(11), Width = u(430), Height = u(18),
			ForeColor = SystemColors.GrayText, Font = new Font("Arial", 8f) });
		Controls.Add(_tabs);
		// Later docked controls take their edge first. rec, added last, sits above grpSet at the
		// top; _tabs, added first, fills what is left.
		Controls.Add(_lblFile);
		Controls.Add(bottom);
		Controls.Add(grpSet);
		Controls.Add(rec);
		UITheme.Apply(this);
		_text.BackColor = Color.FromArgb(248, 250, 255);
		ResumeLayout(false);
	}

	// Records a voice message into the wav folder. What came back is only
	// announced on the label below the tab: filling in the file name by hand
	// would mean somebody has to go and find the file.
	private void OpenRecorder() {
		using (var r = new VoiceRecorderForm(_settings, 0)) {
			r.ShowDialog(this);
			// Null or empty means nothing was saved, and the label is left as it was.
			if (r.Saved != null && r.Saved.Length > 0)
				_lblFile.Text = "Recorded " + Path.GetFileName(r.Saved)
					+ " - play it from a key with " + $"<PLAY {Path.GetFileName(r.Saved)}>";
		}
	}

	// Opens the folder the <PLAY name.wav> keys read from, so a recording can be
	// put there with anything that writes a file - the recorder is not the only
	// way in.
	private void OpenWavFolder() {
		try {
			// The folder is created first, so Explorer opens it even before any recording has been
			// made.
			Directory.CreateDirectory(_settings.WavFolder);
			MainForm.OpenFolder(_settings.WavFolder);
		}
		catch (Exception ex) {
			MessageBox.Show(this, "Could not open the folder:" + Environment.NewLine + _settings.WavFolder
				+ Environment.NewLine + Environment.NewLine + ex.Message, Text,
				MessageBoxButtons.OK, MessageBoxIcon.Information);
		}
	}

	private TabPage KeysPage() {
		var page = new TabPage("Keys") { Padding = new Padding(u(8)) };
		_list = new ListBox {
			Dock = DockStyle.Left, Width = u(190), IntegralHeight = false,
			DrawMode = DrawMode.OwnerDrawFixed, ItemHeight = u(22)
		};
		_list.DrawItem += DrawKey;
		_list.SelectedIndexChanged += (s, e) => LoadKey();

		Label Lb(string t) { return new Label { Text = t, AutoSize = false, TextAlign = ContentAlignment.MiddleLeft }; }

		// Three rows, so that one narrow column can be allotted to the labels of
		// all three. The label column is as wide as the widest of them, which is
		// what makes the three boxes line up; the hint under the body spans them.
		var right = new Panel { Dock = DockStyle.Fill, Padding = new Padding(u(10), 0, 0, 0) };
		var lbLabel = Lb("Label:");
		var lbColour = Lb("Colour:");
		var lbBody = Lb("Message:");
		_txtLabel = new TextBox(); _txtLabel.TextChanged += (s, e) => Edit(m => { m.Label = _txtLabel.Text; return m; });

		// Colour in the list is a small square in the exact colour of the palette
		// entry, so what is picked is what appears.
		_cboColour = new ComboBox {
			DropDownStyle = ComboBoxStyle.DropDownList, DrawMode = DrawMode.OwnerDrawFixed,
			ItemHeight = u(18)
		};
		// The items are added in palette order, so SelectedIndex is the colour number a key
		// stores.
		foreach ((string name, Color _) in CwMacros.Palette) _cboColour.Items.Add(name);
		_cboColour.DrawItem += DrawColour;
		_cboColour.SelectedIndexChanged += (s, e) => Edit(m => { m.Colour = _cboColour.SelectedIndex; return m; });
		_txtBody = new TextBox { Multiline = true, Font = new Font("Consolas", 10f) };
		_txtBody.TextChanged += (s, e) => Edit(m => { m.Content = _txtBody.Text; return m; });
		// The menu is built from EntryMacros.Tags.
		var insert = new Button { Text = "Insert tag ▾", Width = u(110), Height = u(25) };
		var tagMenu = new ContextMenuStrip();
		foreach ((string tag, string text) in EntryMacros.Tags) {
			string t = tag;
			tagMenu.Items.Add(new ToolStripMenuItem(tag + "   -   " + text, null, (s, e) => InsertTag(t)));
		}
		insert.Click += (s, e) => tagMenu.Show(insert, new Point(0, insert.Height));
		var clear = new Button { Text = "Clear", Width = u(70), Height = u(25) };
		clear.Click += (s, e) => ClearKey();
		var up = new Button { Text = "▲", Width = u(26), Height = u(25) };
		var down = new Button { Text = "▼", Width = u(26), Height = u(25) };
		up.Click += (s, e) => MoveKey(-1);
		down.Click += (s, e) => MoveKey(1);

		var hint = new Label {
			AutoSize = false, Font = new Font("Arial", 8f), ForeColor = SystemColors.GrayText,
			Text = "<WIPE>  clear the entry          <LOG>  log the QSO" + Environment.NewLine
				 + "<PLAY CQ.wav>  play a recording from the wav folder, with PTT held" + Environment.NewLine
				 + "<CATHEX FE FE 98 E0 28 00 01 FD>     press a button on the radio (CI-V bytes)" + Environment.NewLine
				 + "<CATASC BI1;PB04;>                   the same, for a radio that speaks ASCII"
		};
		right.Controls.AddRange(new Control[] { lbLabel, _txtLabel, lbColour, _cboColour,
			insert, clear, up, down, lbBody, _txtBody, hint });

		// Three boxes in one row cannot all be wide, and the form opens at the
		// smallest shape this one is used in: the label column takes what its own
		// longest label needs and the boxes share the row that is left.
		right.Resize += (s, e) => {
			var left = new[] { lbLabel, lbColour, lbBody };
			int p = u(6), gap = u(8);
			// The label column is the widest label's text plus the gap. For example, labels
			// measuring 40, 46 and 58 pixels with a gap of 8 give a column of 66.
			int col = left.Max(l => l.Text.Length == 0 ? 0
				: TextRenderer.MeasureText(l.Text, l.Font).Width) + gap;
			// The boxes never get narrower than u(120), even when that runs past the panel's edge.
			int bw = Math.Max(u(120), right.ClientSize.Width - right.Padding.Left - col - u(8));
			int rowH = Math.Max(_txtLabel.Height, _cboColour.Height);
			int x = right.Padding.Left + col, y = p;
			void Row(Label lab, Control box, int w, int h) {
				lab.SetBounds(right.Padding.Left, y, col - gap, h);
				box.SetBounds(x, y, w, h);
				y += h + gap;
			}
			Row(lbLabel, _txtLabel, Math.Min(bw, u(260)), _txtLabel.Height);

			// The four buttons beside the colour are at its end, and the colour box gets what
			// is left - so a narrow form loses width off the box, never the buttons off the row.
			int top = right.ClientSize.Width - p, needed = insert.Width + gap + clear.Width + gap + up.Width + gap + down.Width;
			int cw = Math.Min(bw, u(160));
			// The colour box gets at most u(160), and no more than the room left before the
			// buttons, but never less than u(80).
			cw = Math.Max(u(80), Math.Min(cw, top - needed - gap - x));
			Row(lbColour, _cboColour, cw, _cboColour.Height);
			int bt = _cboColour.Top + (_cboColour.Height - insert.Height) / 2;
			int bx = x + cw + gap;
			// The buttons follow the box when they fit. Otherwise they are pushed left to end at
			// the right edge, but never past the start of the box column.
			int bleft = bx + needed <= top ? bx : Math.Max(x, top - needed);
			insert.SetBounds(bleft, bt, insert.Width, insert.Height);
			clear.SetBounds(insert.Right + gap, bt, clear.Width, clear.Height);
			up.SetBounds(clear.Right + gap, bt, up.Width, up.Height);
			down.SetBounds(up.Right + gap, bt, down.Width, down.Height);

			// This falls back to u(72) when the hint has not measured itself yet.
			int hh = hint.PreferredHeight > 0 ? hint.PreferredHeight : u(72);
			int bh = right.ClientSize.Height - y - hh - gap - p;
			// The message box takes the height left above the hint, but never less than one row.
			Row(lbBody, _txtBody, bw, Math.Max(rowH, bh));
			// The hint is kept inside the panel even when the message box's minimum height pushes
			// y below it.
			hint.SetBounds(x, Math.Min(y, right.ClientSize.Height - hh), bw, hh);
		};
		page.Controls.Add(right);
		page.Controls.Add(_list);
		return page;
	}

	// The set's file, as written. Lines starting with '#' are comments and are
	// kept as they are.
	private TabPage FilePage() {
		var page = new TabPage("File") { Padding = new Padding(u(8)) };
		_text = new TextBox {
			Multiline = true, WordWrap = false, AcceptsTab = true, ScrollBars = ScrollBars.Both,
			Dock = DockStyle.Fill, Font = new Font("Consolas", 10f),
			BackColor = Color.FromArgb(248, 250, 255)
		};
		var header = new Label {
			Dock = DockStyle.Top, Height = u(36), Padding = new Padding(u(4), u(4), u(4), 0),
			Text = "One line per key:  F3 -,            the label on the key, a comma, then what it does." + Environment.NewLine
				 + "Lines starting with # are comments and are kept exactly as they are.",
			Font = new Font("Arial", 8f), ForeColor = SystemColors.GrayText
		};
		page.Controls.Add(_text);

		// 'Fill' is added before the header, so the text box ends up below it and
		// takes what is left, rather than being laid over the label.
		page.Controls.Add(header);
		return page;
	}

	// A macro key drawn the way it looks on the main window: its colour and
	// its name at once, instead of a label and a separate swatch.
	private void DrawKey(object sender, DrawItemEventArgs e) {
		// Drawing can be asked for an index that _keys no longer has, while the list is being
		// refilled.
		if (e.Index < 0 || e.Index >= _keys.Length) return;
		e.DrawBackground();
		var k = _keys[e.Index];
		int p = u(3);
		int w = u(16);
		var sw = new Rectangle(e.Bounds.Left + p, e.Bounds.Top + p, w, e.Bounds.Height - 2 * p);
		using (var b = new SolidBrush(CwMacros.Palette[Math.Clamp(k.Colour, 0, CwMacros.Palette.Length - 1)].Colour))
			e.Graphics.FillRectangle(b, sw);
		e.Graphics.DrawRectangle(Pens.Gray, sw);
		string text = $"F{e.Index + 1}   {k.Label}".TrimEnd();
		// An empty key is drawn grey, except when selected, so it stays readable against the
		// highlight.
		var colour = k.IsEmpty && (e.State & DrawItemState.Selected) == 0 ? SystemColors.GrayText : e.ForeColor;
		TextRenderer.DrawText(e.Graphics, text, e.Font, new Rectangle(sw.Right + p, e.Bounds.Top, e.Bounds.Width - sw.Right, e.Bounds.Height),
			colour, TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
		e.DrawFocusRectangle();
	}

	// The combo's choices, each with the colour it is, taken from the palette
	// table together with its name.
	private void DrawColour(object sender, DrawItemEventArgs e) {
		if (e.Index < 0 || e.Index >= CwMacros.Palette.Length) return;
		e.DrawBackground();
		int p = u(2);
		int w = u(24);
		var sw = new Rectangle(e.Bounds.Left + p + u(2), e.Bounds.Top + p, w, e.Bounds.Height - 2 * p);
		using (var b = new SolidBrush(CwMacros.Palette[e.Index].Colour)) e.Graphics.FillRectangle(b, sw);
		e.Graphics.DrawRectangle(Pens.Gray, sw);
		TextRenderer.DrawText(e.Graphics, CwMacros.Palette[e.Index].Name, e.Font,
			new Rectangle(sw.Right + u(6), e.Bounds.Top, e.Bounds.Width - sw.Right, e.Bounds.Height),
			e.ForeColor, TextFormatFlags.VerticalCenter);
	}

	private void ShowSet(EntryMacros m) {
		_macros = m;
		_keys = (EntryMacros.Macro[])m.Keys.Clone();
		_loaded = m.Text;
		_loading = true;
		_text.Text = ToWindows(m.Text);
		FillSets();
		FillKeys();
		// Selecting the first key fires SelectedIndexChanged and so LoadKey, but with no keys the
		// index may not change at all.
		_list.SelectedIndex = _keys.Length == 0 ? -1 : 0;
		_loading = false;
		// Called once more with _loading cleared, so the fields are always filled, or disabled
		// when there are no keys, whether or not the event fired.
		LoadKey();
		_lblFile.Text = m.File_;
		Text = "Message Editor - " + m.SetName;
	}

	// Reads the list of sets back and selects the one being edited.
	private void FillSets() {
		bool was = _loading;
		_loading = true;
		_cboSet.Items.Clear();
		foreach (var name in EntryMacros.Sets()) _cboSet.Items.Add(name);
		_cboSet.SelectedItem = _macros.SetName;
		_loading = was;
	}

	// The twelve keys, under their F numbers, so what the list says is what F1-F12
	// do on the main window. The selection is put back afterwards.
	private void FillKeys() {
		int sel = _list.SelectedIndex;
		bool was = _loading;
		_loading = true;
		_list.BeginUpdate();
		_list.Items.Clear();
		// Each list item is only its index; DrawKey reads the label and colour from _keys, so an
		// edit needs a repaint but never a rebuilt list.
		for (int i = 0; i < _keys.Length; i++) _list.Items.Add(i);
		_list.EndUpdate();
		// The old selection is put back only if it is still in range. After parsing a file with
		// fewer keys it stays at -1.
		if (sel >= 0 && sel < _list.Items.Count) _list.SelectedIndex = sel;
		_loading = was;
	}

	// The selected key, into the fields for it. LoadKey puts the values there,
	// and the change events copy what is typed back through Edit into the array.
	private void LoadKey() {
		int i = _list.SelectedIndex;
		bool any = i >= 0 && i < _keys.Length;
		_txtLabel.Enabled = _cboColour.Enabled = _txtBody.Enabled = any;
		bool was = _loading;
		_loading = true;
		_txtLabel.Text = any ? _keys[i].Label : "";
		_txtBody.Text = any ? _keys[i].Content : "";
		// A colour read from a file can lie outside the palette. It is clamped, so a value past
		// the end shows as the last entry and a negative one as the first.
		_cboColour.SelectedIndex = any ? Math.Clamp(_keys[i].Colour, 0, CwMacros.Palette.Length - 1) : 0;
		_loading = was;
	}

	// Swaps the selected key with its neighbour. Only the two changed rows are
	// invalidated: the rest of the list does not move, so neither does it repaint.
	private void MoveKey(int delta) {
		int i = _list.SelectedIndex;
		if (i < 0 || i >= _keys.Length) return;
		// A negative result means there is no slot to move to in that direction, and the key stays
		// where it is.
		int j = CwMacroForm.FreeSlot(i, delta, _keys.Length, k => IsFree(_keys[k]));
		if (j < 0) { System.Media.SystemSounds.Beep.Play(); return; }
		// ref locals, so the read happens before either write.
		ref var a = ref _keys[i];
		ref var b = ref _keys[j];
		var tmp = _keys[j]; var tmpA = _keys[i];
		a = tmp; b = tmpA;
		_list.Invalidate(_list.GetItemRectangle(i));
		_list.Invalidate(_list.GetItemRectangle(j));
		// Setting the selection fires LoadKey, so the fields follow the key to its new position
		// rather than showing the key that moved into the old one.
		_list.SelectedIndex = j;
	}

	private void ClearKey() {
		int i = _list.SelectedIndex;
		if (i < 0 || i >= _keys.Length) return;
		// A dash as the label and an empty message make a key that IsFree counts as unused.
		_keys[i] = new EntryMacros.Macro("-", "", 0);
		_list.Invalidate(_list.GetItemRectangle(i));
		LoadKey();
		_txtBody.Focus();
	}

	// At the cursor, replacing whatever is selected there - the way a tag typed
	// into the box by hand goes in. The focus goes back to the body box.
	private void InsertTag(string tag) {
		// The clamp keeps Remove and Insert inside the text even if SelectionStart is past its
		// end.
		int i = Math.Max(0, Math.Min(_txtBody.SelectionStart, _txtBody.TextLength));
		// Setting Text fires TextChanged, so Edit copies the new body into the key; no separate
		// write is needed.
		_txtBody.Text = _txtBody.Text.Remove(i, _txtBody.SelectionLength).Insert(i, tag);
		// The caret goes after the inserted tag. For example, inserting "<LOG>" at 4 leaves it at
		// 9.
		_txtBody.SelectionStart = i + tag.Length;
		_txtBody.SelectionLength = 0;
		_txtBody.Focus();
	}

	// One change to the selected key, from any of the three controls. Ignores
	// itself while LoadKey is filling those controls in, so that putting a key on
	// screen is not taken for the operator making an edit. Writes straight into
	// the array: the list reads its rows on demand.
	private void Edit(Func<EntryMacros.Macro, EntryMacros.Macro> change) {
		// This runs for every change LoadKey makes while it fills the fields, and each of those
		// must be ignored.
		if (_loading) return;
		int i = _list.SelectedIndex;
		if (i < 0 || i >= _keys.Length) return;
		_keys[i] = change(_keys[i]);
		_list.Invalidate(_list.GetItemRectangle(i));
	}

	// Whichever tab is on screen is the authority for the file's contents.
	private string Composed() {
		// On the File tab, the text box has not been parsed yet, so composing from _keys there
		// would lose what was typed.
		return _tabs.SelectedIndex == 1 ? _text.Text : EntryMacros.Compose(_loaded, _keys);
	}

	private bool Dirty() {
		// This compares against the set as last saved, not against _loaded, which switching tabs
		// replaces.
		return Normalise(Composed()) != Normalise(_macros.Text);
	}

	// CRLF and a trailing blank line are not differences worth making "save your
	// changes?" for - Compose already writes CRLF, and a file written elsewhere
	// may not end in one.
	private static string Normalise(string s) {
		// For example, "F1 -,\r\n\r\n" and "F1 -," both become "F1 -," and count as the same.
		return (s ?? "").Replace("\r\n", "\n").TrimEnd();
	}

	// Line ends as a Windows text box wants them.
	private static string ToWindows(string s) {
		return (s ?? "").Replace("\r\n", "\n").Replace("\n", Environment.NewLine);
	}

	// Whatever is on screen out to the file. 'loaded' and the key array are then
	// refreshed from what was saved, so the next check finds nothing left to save.
	private bool Store() {
		// This saves whichever tab is on screen, then reads the set's Text and Keys back so
		// _loaded and _keys match what was written.
		_macros.Save(Composed());
		_loaded = _macros.Text;
		_keys = (EntryMacros.Macro[])_macros.Keys.Clone();
		return true;
	}

	// Before any of the operations below: they all switch what is on screen away
	// from the one being edited, and would otherwise throw what was done to it.
	private bool AskSave() {
		if (!Dirty()) return true;
		var r = MessageBox.Show(this, "Save the changes to '" + _macros.SetName + "' first?",
			"Message Editor", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
		if (r == DialogResult.Cancel) return false;
		// No drops the changes and goes on. Only Cancel stops the operation.
		if (r == DialogResult.Yes) Store();
		return true;
	}

	private void NewSet() {
		if (!AskSave()) return;
		string name = Ask("New message set", "Name:", "Contest");
		if (name == null) return;
		ShowSet(EntryMacros.Load(EntryMacros.Create(name)));
	}

	private void CopySet() {
		if (!AskSave()) return;
		string to = Ask("Copy message set", "Name for the copy:", _macros.SetName + " copy");
		if (to == null) return;
		string made = EntryMacros.Copy(_macros.SetName, to);
		if (made != null) ShowSet(EntryMacros.Load(made));
		else MessageBox.Show(this, "That set could not be copied.", "Message Editor", MessageBoxButtons.OK, MessageBoxIcon.Warning);
	}

	private void RenameSet() {
		if (!AskSave()) return;
		if (!EntryMacros.IsMine(_macros.SetName)) {
			MessageBox.Show(this, "'" + _macros.SetName + "' belongs to the station, not to you."
				+ " Change it and you get your own copy — that one you can rename.", "Message Editor",
				MessageBoxButtons.OK, MessageBoxIcon.Information);
			return;
		}
		string to = Ask("Rename message set", "New name:", _macros.SetName);
		if (to == null) return;
		string made = EntryMacros.Rename(_macros.SetName, to);
		if (made != null) ShowSet(EntryMacros.Load(made));
		else MessageBox.Show(this, "That set could not be renamed.", "Message Editor", MessageBoxButtons.OK, MessageBoxIcon.Warning);
	}

	private void DeleteSet() {
		// The count is checked first: deleting the last set would leave nothing to show
		// afterwards.
		if (EntryMacros.Sets().Count <= 1) {
			MessageBox.Show(this, "This is the only set there is, so it cannot be deleted.",
				"Message Editor", MessageBoxButtons.OK, MessageBoxIcon.Information);
			return;
		}
		if (!EntryMacros.IsMine(_macros.SetName)) {
			MessageBox.Show(this, "'" + _macros.SetName + "' belongs to the station, not to you."
				+ " Change it and you get your own copy — the station's own set is removed in its folder, not here.", "Message Editor",
				MessageBoxButtons.OK, MessageBoxIcon.Information);
			return;
		}
		if (MessageBox.Show(this, "Delete the set '" + _macros.SetName + "'?", "Message Editor",
			MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
		// If the delete fails, the set stays on screen as it was.
		if (!EntryMacros.Delete(_macros.SetName)) return;
		// The set is gone, so its changes are not asked about. The first remaining set is shown.
		ShowSet(EntryMacros.Load(EntryMacros.Sets()[0]));
	}

	// Reads in a file the same way an opening one is read - which is why a set can
	// be taken out, changed and put back.
	private void ImportSet() {
		if (!AskSave()) return;
		using (var d = new OpenFileDialog {
			Title = "Import message set",
			Filter = "Message files (*.txt;*.mc)|*.txt;*.mc|All files (*.*)|*.*"
		}) {
			if (d.ShowDialog(this) != DialogResult.OK) return;
			string name = EntryMacros.Import(d.FileName);
			if (name != null) {
				var m = EntryMacros.Load(name);
				ShowSet(m);
				MessageBox.Show(this, $"Imported as '{name}', {InUse(m.Keys)} of 12 keys in use.",
					"Message Editor", MessageBoxButtons.OK, MessageBoxIcon.Information);
			}
			else MessageBox.Show(this, "That file could not be read.", "Message Editor", MessageBoxButtons.OK, MessageBoxIcon.Warning);
		}
	}

	// Writes the set as it is on screen - saved or not - out as a file of its own,
	// composed the same way Store writes it.
	private void ExportSet() {
		if (MessageBox.Show(this, ExportQuestion.ForOne("message set", _macros.SetName), "Message Editor",
				MessageBoxButtons.YesNo, MessageBoxIcon.Question,
				MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
		using (var d = new SaveFileDialog {
			Title = "Export message set",
			FileName = _macros.SetName + ".txt",
			Filter = "Message files (*.txt)|*.txt|All files (*.*)|*.*",
			DefaultExt = "txt"
		}) {
			if (d.ShowDialog(this) != DialogResult.OK) return;
			try {
				string text = Composed();
				File.WriteAllText(d.FileName, text);
				// The count comes from the text actually written, so it agrees with the file even
				// when it has not been saved.
				MessageBox.Show(this, $"Exported '{_macros.SetName}', {InUse(EntryMacros.Parse(text))} of 12 keys in use."
					+ Environment.NewLine + Environment.NewLine + d.FileName,
					"Message Editor", MessageBoxButtons.OK, MessageBoxIcon.Information);
			}
			catch (Exception ex) {
				MessageBox.Show(this, "Could not write it: " + ex.Message, "Message Editor", MessageBoxButtons.OK, MessageBoxIcon.Warning);
			}
		}
	}

	// A key with neither a message nor a label in front of it counts as unused,
	// and so does one with only a dash in front of it.
	internal static bool IsFree(EntryMacros.Macro k) {
		return k.Content.Trim().Length == 0 && (k.Label.Trim().Length == 0 || k.Label.Trim() == "-");
	}

	/// <summary>
	/// Only keys with a message count as in use; a label alone does not.
	/// </summary>
	internal static int InUse(IReadOnlyList<EntryMacros.Macro> keys) {
		return keys.Count(k => k.Content.Trim().Length > 0);
	}

	// Every set, written as a file of its own into a folder picked for it. The
	// open one is written from the screen, saved or not.
	private void ExportAll() {
		var names = EntryMacros.Sets();
		if (MessageBox.Show(this, ExportQuestion.ForAll("message set", names), "Message Editor",
				MessageBoxButtons.YesNo, MessageBoxIcon.Question,
				MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
		var dlg = new FolderBrowserDialog {
			Description = $"Write all {names.Count} message sets here",
			UseDescriptionForTitle = true
		};
		try {
			if (dlg.ShowDialog(this) != DialogResult.OK) return;
			// The sets already live here - a copy of each into their own folder, with
			// their own names, is good for nothing and would clobber them as it went.
			if (Path.GetFullPath(dlg.SelectedPath).TrimEnd(Path.DirectorySeparatorChar)
				  .Equals(Path.GetFullPath(EntryMacros.Folder).TrimEnd(Path.DirectorySeparatorChar),
					StringComparison.OrdinalIgnoreCase)) {
				MessageBox.Show(this, $"That is where the sets already live. Pick another folder.",
					"Message Editor", MessageBoxButtons.OK, MessageBoxIcon.Information);
				return;
			}
			// These are the same names ExportAllTo writes, so the count is exactly the files that
			// would be overwritten.
			int folder = names.Count(n =>
				File.Exists(Path.Combine(dlg.SelectedPath, EntryMacros.Clean(n) + ".txt")));
			if (folder > 0 && MessageBox.Show(this, $"{folder} of the {names.Count} files are already in that folder. Overwrite them?",
					"Message Editor", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
			int saved = ExportAllTo(dlg.SelectedPath, names, out string failed);
			MessageBox.Show(this,
				failed == null ? $"{saved} message set(s) written to:" + Environment.NewLine + dlg.SelectedPath
					: $"{saved} of {names.Count} written. The first that failed was '{failed}'.",
				"Message Editor", MessageBoxButtons.OK, failed == null ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
		}
		finally {
			dlg.Dispose();
		}
	}

	// Split off so the count can be tested without a dialog box on the way: a set
	// that cannot be written has to be counted as the miss it is. Returns the
	// number written and the first that failed, rather than an exception which
	// would lose the ones already written.
	internal int ExportAllTo(string folder, IReadOnlyList<string> sets, out string failed) {
		failed = null;
		int saved = 0;
		foreach (var name in sets) {
			string path = Path.Combine(folder, EntryMacros.Clean(name) + ".txt");
			try {
				// The open set is written from the screen, as ExportSet writes it, so
				// what has not been saved yet is not left out.
				if (name.Equals(_macros.SetName, StringComparison.OrdinalIgnoreCase))
					File.WriteAllText(path, Composed());
				else if (!EntryMacros.Export(name, path)) {
					// Only the first failure is kept; the rest are still tried.
					if (failed == null) failed = name;
					continue;
				}
				saved++;
			}
			catch (Exception ex) {
				AppLogger.App.Exception("Entry macros: export all -> " + path, ex);
				if (failed == null) failed = name;
			}
		}
		return saved;
	}

	// One line typed into a box, in a small modal form built by hand.
	private string Ask(string title, string label, string value) {
		using (var f = new Form {
			Text = title, FormBorderStyle = FormBorderStyle.FixedDialog,
			StartPosition = FormStartPosition.CenterParent, ClientSize = new Size(u(320), u(104)),
			MinimizeBox = false, MaximizeBox = false, Font = Font
		}) {
			var lb = new Label { Text = label, Left = u(12), Top = u(14), Width = u(80), Height = u(18) };
			var t = new TextBox { Left = u(96), Top = u(11), Width = u(210), Text = value };
			var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Left = u(140), Top = u(58), Width = u(78) };
			var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Left = u(226), Top = u(58), Width = u(78) };
			f.Controls.AddRange(new Control[] { lb, t, ok, cancel });
			f.AcceptButton = ok; f.CancelButton = cancel;
			UITheme.Apply(f);
			t.SelectAll();
			// Cancel, or an empty or blank name, gives null. Otherwise the name is returned
			// trimmed.
			return f.ShowDialog(this) == DialogResult.OK && t.Text.Trim().Length > 0 ? t.Text.Trim() : null;
		}
	}
}
}
