/*
 * A modal editor for a book of macro sets in which each set has twelve F-key macros, each with a
 * title, button text, definition, send options and a palette colour. A combo box picks the set,
 * and picking one points the working list at that set's own macro list, so every edit lands
 * directly in the book. An owner-drawn list shows the keys, and the editors write back through
 * Store only when the _loading guard is off. That guard lets LoadSelected fill the controls
 * without writing them back. The strip of set buttons handles new, copy, rename, delete, import
 * and export. Rows are laid out by pixel height once the form has DPI scaling.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using ShackAssistant.Helpers;

namespace ShackAssistant.Forms;

/// <summary>The Key Master window: the keys, and the text each one sends.</summary>
public sealed class CwMacroForm : Form
{
    private readonly CwMacroBook _book;
    /// <summary>
    /// Aliases the selected set's Macros list rather than holding a copy, so Clear, AddRange and
    /// slot swaps here change the book itself.
    /// </summary>
    private List<CwMacro> _macros = new();
    /// <summary>
    /// Sample context handed to CwMacros.Expand for the preview; it may be null.
    /// </summary>
    private readonly CwMacroContext? _sample;
    private readonly ComboBox _sets = new() { Location = new Point(10, 20), Width = 200, DropDownStyle = ComboBoxStyle.DropDownList,
        Font = new Font("Arial", 9) };
    /// <summary>
    /// Set while RefreshSets refills the combo, so the SelectedIndexChanged events raised by that
    /// refill do not each reload a set.
    /// </summary>
    private bool _switchingSet;
    /// <summary>
    /// Items are just the integers 0 to 11; DrawKey paints each row from _macros by index, not from
    /// the item value.
    /// </summary>
    private readonly ListBox _list = new()
    {
        Location = new Point(10, 30), Size = new Size(190, 300), IntegralHeight = false,
        DrawMode = DrawMode.OwnerDrawFixed, ItemHeight = 22,
    };
    private readonly TextBox _title = new() { Location = new Point(304, 30), Width = 250 };
    private readonly TextBox _button = new() { Location = new Point(304, 60), Width = 150 };
    private readonly TextBox _text = new()
    {
        Location = new Point(212, 130), Size = new Size(410, 100), Multiline = true,
        ScrollBars = ScrollBars.Vertical, CharacterCasing = CharacterCasing.Upper, Font = new Font("Consolas", 10),
        AcceptsReturn = false,   // a key is a short thing; return does not belong in one
    };
    private readonly CheckBox _sendNow = new() { Text = "Send immediately", Location = new Point(10, 22), AutoSize = true,
        Font = new Font("Arial", 9) };
    private readonly CheckBox _newLine = new() { Text = "Start on a new line", Location = new Point(10, 46), AutoSize = true,
        Font = new Font("Arial", 9) };
    private readonly CheckBox _clearFirst = new() { Text = "Erase send box first", Location = new Point(10, 70), AutoSize = true,
        Font = new Font("Arial", 9) };
    private readonly List<ListView> _tagLists = new();
    private readonly TabControl _tagBook = new() { Location = new Point(212, 446), Size = new Size(534, 212) };
    private readonly Button _btnInsert = new() { Text = "Insert", Location = new Point(752, 446), Size = new Size(84, 26) };
    private Button _btnSave;
    private Button _btnCancel;
    private Button _btnReset;
    private Label _lblGoes;
    private Label _lblTags;
    /// <summary>
    /// Bottom of the left column's Clear and arrow buttons, so the Save row can sit below whichever
    /// is lower, that column or the tag book.
    /// </summary>
    private int _leftBottom;
    private readonly TextBox _preview = new()
    {
        Location = new Point(212, 318), Size = new Size(410, 100), Multiline = true, ReadOnly = true, TabStop = false,
        BorderStyle = BorderStyle.None, ScrollBars = ScrollBars.Vertical, BackColor = SystemColors.Control,
        ForeColor = Color.FromArgb(30, 90, 30), Font = new Font("Consolas", 9),
    };
    private readonly Label _buttonPreview = new()
    {
        Location = new Point(462, 62), Width = 120, Height = 20, AutoSize = false, TextAlign = ContentAlignment.MiddleLeft,
        Font = new Font("Arial", 9, FontStyle.Bold), ForeColor = Color.FromArgb(30, 90, 30),
    };
    /// <summary>
    /// True while controls are being filled from a macro or the list is being rebuilt; Store and
    /// LoadSelected return at once while it is set.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// Guards LayoutRows against re-entry, because changing ClientSize raises Resize, which calls
    /// LayoutRows again.
    /// </summary>
    private bool _sizing;
    private readonly List<Button> _swatches = new();
    private readonly ToolTip _tips = new();

    private const string Caption = "Key Master Macros";

    /// <summary>How far everything below the set strip moves down to make room for it.</summary>
    private const int SetRowH = 62;
    /// <summary>
    /// Both delegates are set inside BuildUi so code outside the local LayoutRows function can
    /// trigger it and fix its anchor.
    /// </summary>
    private Action? _layoutRows;
    private Action? _setRowsTop;

    private const int MacroSlots = 12;   // F1 through F12

    /// <summary>The macros as they stand while the window is open, for the caller to save when it closes with OK.</summary>
    public CwMacroBook Book => _book;

    /// <summary>Edits the given book.</summary>
    public CwMacroForm(CwMacroBook book, CwMacroContext? sample)
    {
        // The order matters: the controls must exist before RefreshSets fills the combo and the
        // list and loads the active set into the editors.
        _book = book;
        _sample = sample;
        BuildUi();
        UITheme.Apply(this);
        // Selecting by the active set's name makes the window open on the set the book was last
        // using.
        RefreshSets(_book.ActiveSet.Name);
    }

    private void BuildUi()
    {
        SuspendLayout();
        AutoScaleDimensions = new SizeF(96f, 96f);
        AutoScaleMode = AutoScaleMode.Dpi;
        Text = Caption;
        Icon = UITheme.AppIcon;
        FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent; ClientSize = new Size(846, 712);
        Font = new Font("Arial", 9);

        var grpSet = new GroupBox { Text = "Macro sets", Font = new Font("Arial", 9, FontStyle.Bold),
            Location = new Point(10, 6), Size = new Size(826, 56) };
        // Each change of set reloads the working list unless _switchingSet is set.
        _sets.SelectedIndexChanged += (_, _) => LoadSet();
        grpSet.Controls.Add(_sets);
        // Adds one button to the set strip at a fixed height, with its x position and width given
        // and its click running the given action.
        void Set(string text, int x, int w, Action go)
        {
            var b = new Button { Text = text, Location = new Point(x, 19), Size = new Size(w, 24), Font = new Font("Arial", 9) };
            b.Click += (_, _) => go();
            grpSet.Controls.Add(b);
        }
        Set("New", 220, 60, NewSet);
        Set("Copy", 284, 60, CopySet);
        Set("Rename", 348, 70, RenameSet);
        Set("Delete", 422, 70, DeleteSet);
        Set("Import...", 516, 80, ImportSetsFromFile);
        Set("Export...", 600, 80, () => ExportSets(all: false));
        Set("Export all...", 684, 100, () => ExportSets(all: true));
        Controls.Add(grpSet);

        Controls.Add(new Label { Text = "Macros:", Location = new Point(10, 10), Width = 100, Height = 16, AutoSize = false });
        // The list is owner-drawn, so this handler alone decides what each row shows.
        _list.DrawItem += DrawKey;
        _list.SelectedIndexChanged += (_, _) => LoadSelected();
        Controls.Add(_list);
        var btnClear = new Button { Text = "Clear", Location = new Point(10, 336), Size = new Size(70, 26) };
        btnClear.Click += (_, _) => ClearMacro();
        var up = new Button { Text = "▲", Location = new Point(86, 336), Size = new Size(26, 26) };
        var down = new Button { Text = "▼", Location = new Point(116, 336), Size = new Size(26, 26) };
        up.Click += (_, _) => Move(-1);
        down.Click += (_, _) => Move(1);
        // Captured here, before the shift by SetRowH, and never moved afterwards; LayoutRows
        // compares it with the tag book's bottom.
        _leftBottom = down.Bottom;
        Controls.AddRange(new Control[] { btnClear, up, down });

        var lblTitle = new Label { Text = "Title:", Location = new Point(212, 34), Width = 92, Height = 16, AutoSize = false };
        Controls.Add(lblTitle);
        // Each editor writes its value into the current macro through Store, which ignores the
        // change while _loading is set.
        _title.TextChanged += (_, _) => Store(m => m.Title = _title.Text);
        Controls.Add(_title);

        var lblButton = new Label { Text = "Button text:", Location = new Point(212, 64), Width = 92, Height = 16, AutoSize = false };
        Controls.Add(lblButton);
        // The label beside the box shows how the button text will render, so it is refreshed on
        // every keystroke.
        _button.TextChanged += (_, _) => { Store(m => m.Button = _button.Text); ShowButtonLabel(); };
        Controls.Add(_button);
        Controls.Add(_buttonPreview);

        var lblSymbols = new Label
        {
            Text = "Symbols: " + string.Join("  ", CwMacros.ButtonSymbols.Select(x => x.Glyph + " " + x.Meaning)),
            Location = new Point(212, 88), Width = 410, Height = 18, AutoSize = false, Font = new Font("Arial", 8),
            ForeColor = SystemColors.GrayText,
        };
        Controls.Add(lblSymbols);

        var lblDefinition = new Label { Text = "Definition:", Location = new Point(212, 110), Width = 92, Height = 16, AutoSize = false };
        Controls.Add(lblDefinition);

        // Storing first means the macro holds the new text, and the preview is then rebuilt from
        // what the box now holds.
        _text.TextChanged += (_, _) => { Store(m => m.Text = _text.Text); UpdatePreview(); };
        Controls.Add(_text);

        // Once the rows are in place, they are stacked from the title row down, each against the real height of the one above
        int rowsTop = 0;
        // Stacks the rows downward from rowsTop using each control's real height after scaling,
        // then sizes the window to fit the Save row.
        void LayoutRows()
        {
            // rowsTop stays 0 until _setRowsTop runs near the end of BuildUi, so earlier Resize or
            // FontChanged passes change nothing.
            if (rowsTop == 0) return;
            int gap = LogicalToDeviceUnits(6);
            int y = rowsTop;
            // Places one row at y and centres the label and any side control vertically on the
            // box; for a box 23 high and a label 16 high, the label sits at y + 3. Then y moves
            // past the row plus a 4-unit gap.
            void Row(Label lab, Control box, Control? beside = null)
            {
                int h = box.Height;
                lab.SetBounds(lab.Left, y + (h - lab.Height) / 2, lab.Width, lab.Height);
                box.SetBounds(box.Left, y, box.Width, h);
                beside?.SetBounds(box.Right + LogicalToDeviceUnits(8), y + (h - beside.Height) / 2, beside.Width, beside.Height);
                y += h + LogicalToDeviceUnits(4);
            }
            Row(lblTitle, _title);
            Row(lblButton, _button, _buttonPreview);
            lblSymbols.Top = y;
            y += lblSymbols.Height + gap;
            lblDefinition.Top = y;
            y += lblDefinition.Height + LogicalToDeviceUnits(2);
            _text.Top = y;
            y = _text.Bottom + gap;
            _lblGoes.Top = y;
            y += _lblGoes.Height + LogicalToDeviceUnits(2);
            _preview.SetBounds(_text.Left, y, _text.Width, _preview.Height);
            y = _preview.Bottom + gap + gap;
            _lblTags.Top = y;
            y += _lblTags.Height + LogicalToDeviceUnits(4);
            _tagBook.Top = _btnInsert.Top = y;
            // The buttons go below whichever ends lower, the tag book or the left column's
            // buttons, plus two gaps.
            int buttonsTop = Math.Max(_tagBook.Bottom, _leftBottom) + gap + gap;
            _btnSave.Top = _btnCancel.Top = _btnReset.Top = buttonsTop;
            int wanted = buttonsTop + _btnSave.Height + gap;
            // _sizing stops the Resize raised by this ClientSize change from running a nested
            // layout pass.
            if (!_sizing && ClientSize.Height != wanted)
            {
                _sizing = true;
                try { ClientSize = new Size(ClientSize.Width, wanted); }
                finally { _sizing = false; }
            }
        }
        _layoutRows = LayoutRows;
        // Records the title's Top after it has been shifted down by SetRowH, which becomes the
        // anchor for every later layout pass.
        _setRowsTop = () => rowsTop = _title.Top;
        Resize += (_, _) => LayoutRows();
        FontChanged += (_, _) => LayoutRows();
        // Load runs one more pass once the form has its final scaling, which resets the height to
        // what the rows need.
        Load += (_, _) => LayoutRows();

        var opts = new GroupBox { Text = "Options", Location = new Point(636, 94), Size = new Size(200, 220),
            Font = new Font("Arial", 9, FontStyle.Bold) };
        _sendNow.CheckedChanged += (_, _) => Store(m => m.SendNow = _sendNow.Checked);
        _newLine.CheckedChanged += (_, _) => Store(m => m.NewLine = _newLine.Checked);
        _clearFirst.CheckedChanged += (_, _) => Store(m => m.ClearFirst = _clearFirst.Checked);
        opts.Controls.AddRange(new Control[] { _sendNow, _newLine, _clearFirst });
        var lblColour = new Label { Text = "Button colour:", Location = new Point(10, 120), Width = 120, Height = 16, AutoSize = false,
            Font = new Font("Arial", 9) };
        opts.Controls.Add(lblColour);
        // Swatches go four to a row, 26 pixels apart; for i = 5 the swatch lands at column 1, row
        // 1, at (36, 166) within the group.
        for (int i = 0; i < CwMacros.Palette.Length; i++)
        {
            // Copied into a local so that each click handler keeps its own index rather than the
            // loop variable.
            int index = i;
            var swatch = new Button
            {
                Location = new Point(10 + i % 4 * 26, 140 + i / 4 * 26), Size = new Size(22, 22),
                BackColor = CwMacros.Palette[i].Colour, FlatStyle = FlatStyle.Flat, Text = "",
            };
            swatch.FlatAppearance.BorderSize = 1;
            _tips.Tip(swatch, CwMacros.Palette[i].Item1);
            // The colour is stored as an index into CwMacros.Palette, not as a colour value.
            swatch.Click += (_, _) => { Store(m => m.Colour = index); ShowColour(); };
            _swatches.Add(swatch);
            opts.Controls.Add(swatch);
        }
        // Repositions the check boxes, the label and the swatches in device units so the group
        // follows the DPI; swatches keep four per row with a step of their own height plus 4.
        void LayoutOptions()
        {
            int left = opts.LogicalToDeviceUnits(10);
            int spacing = opts.LogicalToDeviceUnits(8);
            int top = opts.LogicalToDeviceUnits(20);
            foreach (CheckBox cb in new[] { _sendNow, _newLine, _clearFirst })
            {
                cb.Location = new Point(left, top);
                top += cb.Height + opts.LogicalToDeviceUnits(3);
            }
            top += spacing;
            // Math.Max keeps the width at 0 or more if the group is narrower than the two margins.
            lblColour.SetBounds(left, top, Math.Max(0, opts.ClientSize.Width - 2 * left), lblColour.PreferredHeight);
            top += lblColour.Height + opts.LogicalToDeviceUnits(4);
            if (_swatches.Count > 0)
            {
                int step = _swatches[0].Height + opts.LogicalToDeviceUnits(4);
                for (int k = 0; k < _swatches.Count; k++)
                    _swatches[k].Location = new Point(left + k % 4 * step, top + k / 4 * step);
            }
        }
        opts.Resize += (_, _) => LayoutOptions();
        LayoutOptions();
        Controls.Add(opts);

        _lblGoes = new Label { Text = "Goes out as:", Location = new Point(212, 320), Width = 200, Height = 16, AutoSize = false };
        Controls.Add(_lblGoes);
        Controls.Add(_preview);
        _lblTags = new Label { Text = "Tags and actions — double-click to insert at the caret:", Location = new Point(212, 426), Width = 400, Height = 16, AutoSize = false };
        Controls.Add(_lblTags);

        // The tab titles double as the group names that CwMacros.Tags entries are filtered by; the
        // Control tab lists CwMacros.ControlTags instead, under a Does column.
        string[] titles = { "My station", "His station", "QSO", "Control" };
        foreach (string title in titles)
        {
            var page = new TabPage(title) { UseVisualStyleBackColor = true };
            var lv = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true,
                MultiSelect = false, HideSelection = false, GridLines = false, BorderStyle = BorderStyle.None };
            lv.Columns.Add("Tag");
            lv.Columns.Add(title == "Control" ? "Does" : "Stands for");
            if (title == "Control")
            {
                foreach (var (tag, does) in CwMacros.ControlTags)
                    lv.Items.Add(new ListViewItem(new[] { tag, does }));
            }
            else
            {
                foreach (var (tag, meaning, group) in CwMacros.Tags)
                    if (group == title) lv.Items.Add(new ListViewItem(new[] { tag, meaning }));
            }
            lv.DoubleClick += (_, _) => InsertTag();
            page.Controls.Add(lv);
            // _tagLists is filled in the same order as the tab pages, so a tab index also indexes
            // this list in ActiveTags.
            _tagLists.Add(lv);
            _tagBook.TabPages.Add(page);
        }
        Controls.Add(_tagBook);

        _btnInsert.Click += (_, _) => InsertTag();
        Controls.Add(_btnInsert);

        _btnSave = new Button { Text = "Save", Location = new Point(668, 674), Size = new Size(84, 28), DialogResult = DialogResult.OK };
        _btnCancel = new Button { Text = "Cancel", Location = new Point(758, 674), Size = new Size(78, 28), DialogResult = DialogResult.Cancel };
        Controls.AddRange(new Control[] { _btnSave, _btnCancel });
        // Only Cancel is wired to Escape; there is no AcceptButton, so Return does not close the
        // window.
        CancelButton = _btnCancel;
        _btnReset = new Button { Text = "Restore defaults", Location = new Point(10, 674), Size = new Size(140, 28) };
        _btnReset.Click += (_, _) =>
        {
            // The defaults replace the keys of the active set only and can be declined.
            if (MessageBox.Show(this, "Replace the keys in " + _book.ActiveSet.Name + " with the built-in set?", Caption,
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            // Clearing and refilling in place, rather than assigning a new list, keeps _macros the
            // same object as the set's Macros, so the book sees the defaults.
            _macros.Clear();
            _macros.AddRange(CwMacros.Defaults());
            RefreshList(0);
        };
        Controls.Add(_btnReset);

        // One row up for the set strip, then everything laid out against the bottom it asked for
        foreach (Control c in Controls)
            if (!ReferenceEquals(c, grpSet)) c.Top += SetRowH;
        // The anchor is read only after the shift, so rows start below the set strip.
        _setRowsTop?.Invoke();
        _layoutRows?.Invoke();
        // The layout pass just above already sized the window; this adds the strip height on top,
        // and the Load pass sizes it again.
        ClientSize = new Size(ClientSize.Width, ClientSize.Height + SetRowH);
        ResumeLayout(true);
    }

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        foreach (ListView lv in _tagLists)
        {
            // The width a column can use, leaving room for a vertical scroll bar plus 4 pixels of
            // margin.
            int fits = lv.ClientSize.Width - SystemInformation.VerticalScrollBarWidth - 4;
            lv.Columns[0].Width = LogicalToDeviceUnits(130);
            // The second column takes what is left but never less than 180 logical units, so on a
            // narrow page it can run past the edge.
            lv.Columns[1].Width = Math.Max(LogicalToDeviceUnits(180), fits - lv.Columns[0].Width);
        }
        // Tall enough for the list's font at this DPI
        _list.ItemHeight = Math.Max(LogicalToDeviceUnits(22),
            TextRenderer.MeasureText("Fg", _list.Font).Height + LogicalToDeviceUnits(6));
    }

    // --- the keys ----------------------------------------------------------
private static string Describe(CwMacro m) => m.Title.Trim().Length == 0 && m.Text.Trim().Length == 0 ? "" : m.Title;

    private void DrawKey(object? sender, DrawItemEventArgs e)
    {
        // Windows can ask for an index of -1, or one past the list when the list is short; those
        // rows are skipped.
        if (e.Index < 0 || e.Index >= _macros.Count) return;
        e.DrawBackground();
        var m = _macros[e.Index];
        int pad = LogicalToDeviceUnits(3);
        int sw = LogicalToDeviceUnits(16);
        var swatch = new Rectangle(e.Bounds.Left + pad, e.Bounds.Top + pad, sw, e.Bounds.Height - 2 * pad);
        // Clamping the colour guards against indexes outside the palette, for example from an
        // imported file; a Colour of 99 draws with the last palette entry.
        using (var b = new SolidBrush(CwMacros.Palette[Math.Clamp(m.Colour, 0, CwMacros.Palette.Length - 1)].Colour))
            e.Graphics.FillRectangle(b, swatch);
        e.Graphics.DrawRectangle(Pens.Gray, swatch);

        // The F-number is the key's own label; its title follows it
        string title = Describe(m);
        // For index 2 and title "CQ" this gives "F3   CQ"; with an empty title TrimEnd leaves just
        // "F3".
        string label = ("F" + (e.Index + 1) + "   " + title).TrimEnd();
        // Rows with no title are greyed, except when selected, so the selection colour stays
        // readable.
        var colour = title.Length == 0 && (e.State & DrawItemState.Selected) == 0 ? SystemColors.GrayText : e.ForeColor;
        TextRenderer.DrawText(e.Graphics, label, e.Font,
            new Rectangle(swatch.Right + pad, e.Bounds.Top, e.Bounds.Width - swatch.Right, e.Bounds.Height), colour,
            TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
        e.DrawFocusRectangle();
    }

    /// <summary>
    /// Refills the combo with every set name and selects the one called select; if it is not found,
    /// Math.Max(0, -1) falls back to the first set. LoadSet then runs once, after the guard is
    /// cleared.
    /// </summary>
    private void RefreshSets(string select)
    {
        _switchingSet = true;
        try
        {
            _sets.Items.Clear();
            foreach (var set in _book.Sets) _sets.Items.Add(set.Name);
            int at = _book.Sets.FindIndex(s => s.Name == select);
            _sets.SelectedIndex = _book.Sets.Count == 0 ? -1 : Math.Max(0, at);
        }
        finally { _switchingSet = false; }
        LoadSet();
    }

    private void LoadSet()
    {
        if (_switchingSet) return;
        // If nothing in the combo matches a set, the book's active set is used instead, so _macros
        // always ends up pointing at some set.
        var set = _book.Sets.FirstOrDefault(s => s.Name == _sets.SelectedItem as string) ?? _book.ActiveSet;
        // The active set is recorded by name, so the set last viewed is the one the book treats as
        // active.
        _book.Active = set.Name;
        _macros = set.Macros;
        RefreshList(0);
    }

    private void NewSet()
    {
        // The suggestion is already free, and FreeName runs again on what the user typed, because
        // that name may match an existing set.
        string? name = AskName("Name for the new set:", _book.FreeName("New set"));
        if (name == null) return;
        _book.Sets.Add(new CwMacroSet { Name = _book.FreeName(name), Macros = new List<CwMacro>() });
        // The new set was added last, so selecting it by that index's name opens it straight away.
        RefreshSets(_book.Sets[^1].Name);
    }

    private void CopySet()
    {
        var from = _book.Sets.FirstOrDefault(s => s.Name == _sets.SelectedItem as string);
        if (from == null) return;
        string? name = AskName("Name for the copy:", _book.FreeName(from.Name + " copy"));
        if (name == null) return;
        // A Clone, so that edits to the copy do not reach the set it came from.
        var copy = from.Clone();
        copy.Name = _book.FreeName(name);
        _book.Sets.Add(copy);
        RefreshSets(copy.Name);
    }

    private void RenameSet()
    {
        var set = _book.Sets.FirstOrDefault(s => s.Name == _sets.SelectedItem as string);
        if (set == null) return;
        string? name = AskName("New name:", set.Name);
        // Cancelling, a blank answer or an unchanged name leaves the set as it is.
        if (name == null || name == set.Name) return;
        string was = set.Name;
        set.Name = "";                       // free its own name so it is offered back for itself
        set.Name = _book.FreeName(name);
        // Active holds a name, so it must follow the rename or LoadSet would no longer match it.
        if (_book.Active == was) _book.Active = set.Name;
        RefreshSets(set.Name);
    }

    private void DeleteSet()
    {
        var set = _book.Sets.FirstOrDefault(s => s.Name == _sets.SelectedItem as string);
        if (set == null) return;
        // The book must keep at least one set, since LoadSet falls back to ActiveSet and
        // RefreshSets selects index 0.
        if (_book.Sets.Count == 1)
        {
            MessageBox.Show(this, "There has to be at least one set. Rename this one, or make another first.", Caption,
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        if (MessageBox.Show(this, "Delete the set " + set.Name + " and all its keys?", Caption,
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
        _book.Sets.Remove(set);
        // After a deletion the first remaining set is shown.
        RefreshSets(_book.Sets[0].Name);
    }

    private void ImportSetsFromFile()
    {
        using var dlg = new OpenFileDialog
        {
            Title = "Import macro sets", Filter = "Macro sets (*.json)|*.json|All files (*.*)|*.*",
        };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            // Each imported set is renamed with FreeName if it clashes, then appended; the first
            // name given is the one selected afterwards.
            var added = CwMacros.ImportSets(dlg.FileName);
            string first = "";
            foreach (var set in added)
            {
                set.Name = _book.FreeName(set.Name);     // never overwrite one the book already has
                _book.Sets.Add(set);
                if (first.Length == 0) first = set.Name;
            }
            // If nothing was imported, first is empty and RefreshSets falls back to the first set.
            RefreshSets(first);
            MessageBox.Show(this, added.Count == 1 ? "Imported the set " + first + "." : $"Imported {added.Count} sets.",
                Caption, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "Key Master Macros - import", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
    }

    /// <summary>
    /// Builds the confirmation text for either the whole book or one set; with no set it passes an
    /// empty name.
    /// </summary>
    internal static string ExportQuestionFor(CwMacroBook book, CwMacroSet? set, bool all) =>
        all ? ExportQuestion.ForAll("macro set", book.Sets.Select(x => x.Name).ToList()) : ExportQuestion.ForOne("macro set", set?.Name ?? "");

    private void ExportSets(bool all)
    {
        var set = _book.Sets.FirstOrDefault(s => s.Name == _sets.SelectedItem as string);
        // A single-set export needs a selected set, while an export of everything does not.
        if (!all && set == null) return;

        // The default button is No, so pressing Return at the prompt does not export.
        if (MessageBox.Show(this, ExportQuestionFor(_book, set, all), Caption,
                MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2)
            != DialogResult.Yes) return;

        using var dlg = new SaveFileDialog
        {
            Title = all ? "Export every macro set" : "Export this macro set",
            Filter = "Macro sets (*.json)|*.json",
            FileName = all ? "macro_sets.json" : "macros_" + SafeName(set!.Name) + ".json",
        };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            int keys;
            int sets;
            if (all)
            {
                CwMacros.ExportBook(_book, dlg.FileName);
                sets = _book.Sets.Count;
                // The counts in the message include only keys that Used reports as filled, not the
                // twelve padded slots.
                keys = _book.Sets.Sum(x => x.Macros.Count(Used));
            }
            else
            {
                CwMacros.ExportSet(set!, dlg.FileName);
                sets = 1;
                keys = set!.Macros.Count(Used);
            }
            MessageBox.Show(this, (all ? $"{sets} macro sets exported, {keys} macros in total." : $"Macro set '{set!.Name}' exported, {keys} macros.")
                + Environment.NewLine + Environment.NewLine + dlg.FileName,
                "Key Master Macros - export", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "Key Master Macros - export", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
    }

    /// <summary>The nearest free key from the given one in the direction of delta, or -1 when there is none.</summary>
    internal static int FreeSlot(int from, int delta, int count, Func<int, bool> free)
    {
        if (delta == 0) return -1;
        for (int at = from + Math.Sign(delta); at >= 0 && at < count; at += Math.Sign(delta))
            if (free(at)) return at;
        return -1;
    }

    /// <summary>
    /// A key counts as used if any of title, definition or button text has something other than
    /// whitespace; this is the free test for Move and the count in exports.
    /// </summary>
    internal static bool Used(CwMacro m) => m.Title.Trim().Length > 0 || m.Text.Trim().Length > 0 || m.Button.Trim().Length > 0;

    private static string SafeName(string name)
    {
        // Each character the file system forbids becomes an underscore, and an all-blank result
        // becomes "macros".
        foreach (char c in System.IO.Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
        return name.Trim().Length == 0 ? "macros" : name.Trim();
    }

    /// <summary>One line of text. Null when cancelled or left empty.</summary>
    private string? AskName(string prompt, string initial)
    {
        // Scales from 96 DPI by hand, and the dialog uses AutoScaleMode.None so it is not scaled
        // twice; at 144 DPI, u(360) is 540.
        int u(int px) => (int)(DeviceDpi / 96f * px);   // the prompt sizes itself to whatever display it lands on
        using var dlg = new Form
        {
            Text = Caption, FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent,
            MaximizeBox = false, MinimizeBox = false, AutoScaleMode = AutoScaleMode.None,
            ClientSize = new Size(u(360), u(110)), Font = new Font("Arial", 9), Icon = UITheme.AppIcon,
        };
        dlg.Controls.Add(new Label { Text = prompt, Location = new Point(u(12), u(14)), Width = u(336), Height = u(18), AutoSize = false });
        var box = new TextBox { Text = initial, Location = new Point(u(12), u(38)), Width = u(336), Font = new Font("Arial", 10) };
        dlg.Controls.Add(box);
        var ok = new Button { Text = "OK", Location = new Point(u(176), u(72)), Size = new Size(u(80), u(26)), DialogResult = DialogResult.OK };
        var cancel = new Button { Text = "Cancel", Location = new Point(u(264), u(72)), Size = new Size(u(84), u(26)), DialogResult = DialogResult.Cancel };
        dlg.Controls.AddRange(new Control[] { ok, cancel });
        // Return accepts and Escape cancels.
        dlg.AcceptButton = ok; dlg.CancelButton = cancel;
        if (dlg.ShowDialog(this) != DialogResult.OK) return null;
        string name = box.Text.Trim();
        // The answer is trimmed, and a blank answer is treated the same as a cancel.
        return name.Length == 0 ? null : name;
    }

    // --- editing -----------------------------------------------------------
    private CwMacro? Current => _list.SelectedIndex >= 0 && _list.SelectedIndex < _macros.Count ? _macros[_list.SelectedIndex] : null;

    /// <summary>Fills the list with F1 through F12 and selects the given key.</summary>
    private void RefreshList(int select)
    {
        // Pads the set to twelve keys first, so each row has a macro behind it.
        EnsureSlots();
        // Clearing the items changes the selection, and _loading makes LoadSelected ignore that
        // change.
        _loading = true;
        _list.BeginUpdate();
        _list.Items.Clear();
        for (int i = 0; i < MacroSlots; i++) _list.Items.Add(i);
        _list.EndUpdate();
        _loading = false;
        // After Clear the selection is -1, so this always raises SelectedIndexChanged and loads
        // the key into the editors; the index is clamped to 0 to 11.
        _list.SelectedIndex = Math.Clamp(select, 0, MacroSlots - 1);
    }

    private void EnsureSlots()
    {
        while (_macros.Count < MacroSlots) _macros.Add(new CwMacro { Enabled = false });
    }

    /// <summary>
    /// Copies the selected macro into the editors, with Store disabled, and enables the editors
    /// only when there is a macro to edit.
    /// </summary>
    private void LoadSelected()
    {
        if (_loading) return;
        var m = Current;
        _loading = true;
        try
        {
            bool any = m != null;
            // With no current macro these controls are disabled and shown empty or unchecked.
            foreach (Control c in new Control[] { _title, _button, _text, _sendNow, _newLine, _clearFirst, _btnInsert })
                c.Enabled = any;
            _title.Text = m?.Title ?? ""; _button.Text = m?.Button ?? ""; _text.Text = m?.Text ?? "";
            _sendNow.Checked = m?.SendNow ?? false; _newLine.Checked = m?.NewLine ?? false; _clearFirst.Checked = m?.ClearFirst ?? false;
            foreach (Button s in _swatches) s.Enabled = any;
        }
        finally { _loading = false; }
        // These run after the guard is cleared; they only read Current and set labels, so no edit
        // is written.
        ShowColour();
        ShowButtonLabel();
        UpdatePreview();
    }

    /// <summary>Writes an edit into the selected macro and redraws its row.</summary>
    private void Store(Action<CwMacro> set)
    {
        // Ignores changes made by LoadSelected and changes made when no key is selected.
        if (_loading || Current == null) return;
        set(Current);
        // Redraws only the selected row, so a new title or colour shows in the list straight away.
        _list.Invalidate(_list.GetItemRectangle(_list.SelectedIndex));
    }


    private void ShowColour()
    {
        // With no current macro, swatch 0 is the one marked.
        int colour = Current?.Colour ?? 0;
        for (int i = 0; i < _swatches.Count; i++)
        {
            // The chosen swatch gets a thick dark border and the others a thin grey one.
            _swatches[i].FlatAppearance.BorderSize = i == colour ? 3 : 1;
            _swatches[i].FlatAppearance.BorderColor = i == colour ? Color.FromArgb(40, 40, 40) : Color.FromArgb(160, 160, 160);
        }
    }

    /// <summary>Select the macro at the given F-key index (0-11).</summary>
    public void Select(int index)
    {
        // Out-of-range indexes are ignored; a valid one loads that key through the list's
        // selection event.
        if (index >= 0 && index < _list.Items.Count) _list.SelectedIndex = index;
    }

    private void ClearMacro()
    {
        int i = _list.SelectedIndex;
        if (i < 0 || i >= _macros.Count) return;
        // The key is replaced by a new blank macro, not edited field by field, so every setting
        // goes back to its default.
        _macros[i] = new CwMacro { Enabled = false };
        _list.Invalidate(_list.GetItemRectangle(i));
        // Reloads the now-empty macro into the editors and puts the cursor in the title box for
        // the next entry.
        LoadSelected();
        _title.Focus();
    }

    /// <summary>Swaps this macro with the nearest empty key in the given direction.</summary>
private void Move(int delta)
    {
        int at = _list.SelectedIndex;
        if (at < 0 || at >= _macros.Count) return;
        // Only keys that Used reports as empty count as targets, so a key never moves onto another
        // filled one; the search stops at the twelfth key.
        int slot = FreeSlot(at, delta, Math.Min(MacroSlots, _macros.Count), k => !Used(_macros[k]));
        if (slot < 0) { System.Media.SystemSounds.Beep.Play(); return; }
        (_macros[at], _macros[slot]) = (_macros[slot], _macros[at]);
        _list.Invalidate(_list.GetItemRectangle(at));
        _list.Invalidate(_list.GetItemRectangle(slot));
        // The selection follows the moved macro, which reloads it into the editors.
        _list.SelectedIndex = slot;
    }


    /// <summary>
    /// Null if no tab is selected or the index has no matching list.
    /// </summary>
    private ListView? ActiveTags => _tagBook.SelectedIndex >= 0 && _tagBook.SelectedIndex < _tagLists.Count
        ? _tagLists[_tagBook.SelectedIndex] : null;

    private void InsertTag()
    {
        var lv = ActiveTags;
        // Nothing is inserted without both a chosen tag and a selected key.
        if (lv == null || lv.SelectedItems.Count == 0 || Current == null) return;
        string tag = lv.SelectedItems[0].Text;
        int at = _text.SelectionStart;
        // The tag is inserted at the caret without replacing any selected text; setting Text
        // raises TextChanged, which stores the macro and updates the preview.
        _text.Text = _text.Text.Insert(at, tag);
        // Puts the caret right after the inserted tag, so several tags can be added in a row.
        _text.SelectionStart = at + tag.Length;
        _text.SelectionLength = 0;
        _text.Focus();
    }

    private void ShowButtonLabel() =>
        _buttonPreview.Text = Current == null ? "" : "→  " + CwMacros.ButtonLabel(_button.Text);

    /// <summary>Shows what the definition sends, followed by the actions that come after it.</summary>
    private void UpdatePreview()
    {
        if (Current == null) { _preview.Text = ""; return; }
        // Tags are expanded against the sample context, and the control actions are split off the
        // end, leaving the text to send.
        var (send, tail) = CwMacros.SplitControls(CwMacros.Expand(_text.Text, _sample));
        // The output is the trimmed text, then, if there are actions, a new line with "then:" and
        // their descriptions joined by two spaces.
        _preview.Text = send.Trim() + (tail.Count == 0 ? "" : Environment.NewLine + "then: " + string.Join("  ", tail.Select(a => a.what)));
    }
}
