/*
 * A WinForms control that edits a caller-supplied list of CardField objects in place. A list box
 * shows one summary row per field, built by Describe. Selecting a row copies that field into the
 * detail controls through LoadDetail, and each detail control's change handler writes back through
 * Edit, which changes the selected field, rewrites its row and raises Changed. The _busy flag
 * mutes those handlers while the code itself fills controls or rewrites rows, so these updates are
 * not read back as user edits. Add, remove and move rebuild the whole list through ReloadList and
 * then raise Changed.
 */
using System.Drawing;
using System.Runtime.Versioning;
using System.Windows.Forms;
using ShackAssistant.Helpers;

namespace ShackAssistant.Forms;

/// <summary>
/// Edits a list of <see cref="CardField"/> — a card's text fields: their text, position,
/// font size, style and anchoring.
/// </summary>
[SupportedOSPlatform("windows")]
public class CardFieldListEditor : UserControl
{
    private ListBox _list = null!;
    private TextBox _txt = null!;
    private NumericUpDown _numX = null!, _numY = null!, _numSize = null!;
    private CheckBox _chkB = null!, _chkI = null!, _chkU = null!;
    private ComboBox _cboAlign = null!, _cboVAlign = null!;

    private readonly string _newItemText;

    /// <summary>
    /// Starts as an empty list so the control works before Bind. After Bind it is the caller's own
    /// list object, changed directly rather than copied.
    /// </summary>
    private List<CardField> _items = new();
    /// <summary>
    /// True while the code itself sets controls or list rows. Edit and the list's selection handler
    /// return at once while it is set.
    /// </summary>
    private bool _busy;
    private readonly ToolTip _tips = new() { AutoPopDelay = 12000, InitialDelay = 400, ReshowDelay = 200 };

    /// <param name="newItemText">Text a freshly added field starts with.</param>
    public CardFieldListEditor(string newItemText = "{CALL}")
    {
        _newItemText = newItemText;
        BuildUi();
        // Runs with the empty list, so nothing is selected and LoadDetail disables every detail
        // control.
        ReloadList();
    }

    /// <summary>Fires when a field is added, removed, moved or edited.</summary>
    public event Action? Changed;

    /// <summary>Bind to a field list — edits that list in place.</summary>
    public void Bind(List<CardField> items)
    {
        // A null argument is replaced by a new list that the caller does not hold. ReloadList
        // keeps the current row index if it still fits, and Bind does not raise Changed.
        _items = items ?? new List<CardField>();
        ReloadList();
    }

    private void BuildUi()
    {
        Label Lb(string t, int x, int y, int w) => new Label
        {
            Text = t,
            Location = new Point(x, y),
            Width = w,
            Height = 23,
            AutoSize = false,
            TextAlign = ContentAlignment.MiddleLeft
        };

        SuspendLayout();
        AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
        Size = new Size(452, 300);

        // --- top: the list of fields ---
        _list = new ListBox { Location = new Point(8, 8), Size = new Size(330, 132), IntegralHeight = false };
        // Skipped while _busy, because ReloadList and Edit set the selection themselves and decide
        // whether the detail controls must be reloaded.
        _list.SelectedIndexChanged += (_, _) => { if (!_busy) LoadDetail(); };
        Controls.Add(_list);
        _tips.Tip(_list, "The text fields on the card. Select one to edit it below.");

        var btnAdd = new Button { Text = "Add", Location = new Point(344, 8), Width = 100, Height = 26 };
        var btnRemove = new Button { Text = "Remove", Location = new Point(344, 40), Width = 100, Height = 26 };
        var btnUp = new Button { Text = "▲ Up", Location = new Point(344, 80), Width = 100, Height = 26 };
        var btnDown = new Button { Text = "▼ Down", Location = new Point(344, 112), Width = 100, Height = 26 };
        btnAdd.Click += (_, _) => AddItem();
        btnRemove.Click += (_, _) => RemoveItem();
        btnUp.Click += (_, _) => MoveItem(-1);
        btnDown.Click += (_, _) => MoveItem(1);
        Controls.AddRange(new Control[] { btnAdd, btnRemove, btnUp, btnDown });
        _tips.Tip(btnAdd, "Add a new text field.");
        _tips.Tip(btnRemove, "Remove the selected text field.");
        _tips.Tip(btnUp, "Move the selected field up (drawing order).");
        _tips.Tip(btnDown, "Move the selected field down (drawing order).");

        // --- below: the selected field's text, position, style ---
        Controls.Add(new Label { Text = "Text:", Location = new Point(8, 150), Width = 44, Height = 52,
            AutoSize = false, TextAlign = ContentAlignment.MiddleLeft });
        _txt = new TextBox { Location = new Point(56, 150), Width = 286, Height = 52, Multiline = true,
            AcceptsReturn = true, WordWrap = true, ScrollBars = ScrollBars.Vertical };
        // Every keystroke goes through Edit, so the row text is rewritten and Changed fires on
        // each character.
        _txt.TextChanged += (_, _) => Edit(f => f.Text = _txt.Text);
        Controls.Add(_txt);
        _tips.Tip(_txt, "The text to print — can span multiple lines. Use {tokens} (see “Insert field”), mix text and " +
            "tokens, or free text. Empty tokens print nothing.");

        // Token picker: inserts a {CALL}/{NAME}/etc. token at the caret of the Text box — the exact
        // tokens the card recognises (see QslLabelPrinter.AvailableTokens).
        var btnTok = new Button { Text = "Insert field ▾", Location = new Point(344, 150), Width = 100, Height = 24 };
        btnTok.Click += (_, _) => ShowTokenMenu(btnTok);
        Controls.Add(btnTok);
        _tips.Tip(btnTok, "Insert a {token} that is filled from the QSO (callsign, date, band…).");

        Controls.Add(Lb("X:", 8, 212, 20));
        // Positions accept -200 to 2000 mm and the size accepts 0 to 200, all in 0.5 steps with
        // one decimal shown (see Num).
        _numX = Num(30, 212, -200, 2000); _numX.Width = 58;
        _numX.ValueChanged += (_, _) => Edit(f => f.Xmm = (float)_numX.Value);
        Controls.Add(_numX);
        Controls.Add(Lb("Y:", 96, 212, 20));
        _numY = Num(118, 212, -200, 2000); _numY.Width = 58;
        _numY.ValueChanged += (_, _) => Edit(f => f.Ymm = (float)_numY.Value);
        Controls.Add(_numY);
        Controls.Add(Lb("pt:", 184, 212, 22));
        _numSize = Num(210, 212, 0, 200); _numSize.Width = 48;
        _numSize.ValueChanged += (_, _) => Edit(f => f.Size = (float)_numSize.Value);
        Controls.Add(_numSize);
        _tips.Tip(_numX, "Horizontal position on the card (mm from the top-left).");
        _tips.Tip(_numY, "Vertical position on the card (mm from the top-left).");
        _tips.Tip(_numSize, "Font size in points. 0 = use the card's base size.");

        _chkB = new CheckBox { Text = "B", Location = new Point(266, 214), AutoSize = true };
        _chkI = new CheckBox { Text = "I", Location = new Point(302, 214), AutoSize = true };
        _chkU = new CheckBox { Text = "U", Location = new Point(336, 214), AutoSize = true };
        _chkB.CheckedChanged += (_, _) => Edit(f => f.Bold = _chkB.Checked);
        _chkI.CheckedChanged += (_, _) => Edit(f => f.Italic = _chkI.Checked);
        _chkU.CheckedChanged += (_, _) => Edit(f => f.Underline = _chkU.Checked);
        Controls.AddRange(new Control[] { _chkB, _chkI, _chkU });
        _tips.Tip(_chkB, "Bold");
        _tips.Tip(_chkI, "Italic");
        _tips.Tip(_chkU, "Underline");

        Controls.Add(Lb("X anchor:", 8, 244, 62));
        _cboAlign = new ComboBox { Location = new Point(74, 244), Width = 90, DropDownStyle = ComboBoxStyle.DropDownList };
        _cboAlign.Items.AddRange(new object[] { "Left", "Center", "Right" });
        // The cast maps the item index straight to the enum value, so the item order must match
        // CardHAlign's numeric order. The same holds for _cboVAlign and CardVAlign.
        _cboAlign.SelectedIndexChanged += (_, _) => Edit(f => f.Align = (CardHAlign)_cboAlign.SelectedIndex);
        Controls.Add(_cboAlign);
        _tips.Tip(_cboAlign, "What the X number means: Left = X is the left edge of the text, Center = X is its middle, Right = X is its right edge.");

        Controls.Add(Lb("Y anchor:", 172, 244, 62));
        _cboVAlign = new ComboBox { Location = new Point(238, 244), Width = 96, DropDownStyle = ComboBoxStyle.DropDownList };
        _cboVAlign.Items.AddRange(new object[] { "Top", "Middle", "Baseline", "Bottom" });
        _cboVAlign.SelectedIndexChanged += (_, _) => Edit(f => f.VAlign = (CardVAlign)_cboVAlign.SelectedIndex);
        Controls.Add(_cboVAlign);
        _tips.Tip(_cboVAlign, "What the Y number means: Top = Y is the top of the line, Middle = Y is the middle of the capitals, Baseline = Y is the line the letters stand on, Bottom = Y is the bottom of the line.");

        ResumeLayout(true);
    }

    private static NumericUpDown Num(int x, int y, decimal min, decimal max) => new()
    {
        Location = new Point(x, y),
        Width = 70,
        Minimum = min,
        Maximum = max,
        DecimalPlaces = 1,
        Increment = 0.5M
    };

    private int Sel => _list.SelectedIndex;

    /// <summary>
    /// Builds the summary row. For example, a new field with text {CALL} at 20,20, size 0, no style
    /// and Center/Middle anchors gives "{CALL}  @(20,20) C M". Size 0, Left and Top are left out,
    /// and a bold, italic field at size 12 adds " 12pt BI".
    /// </summary>
    private static string Describe(CardField f)
    {
        var st = (f.Bold ? "B" : "") + (f.Italic ? "I" : "") + (f.Underline ? "U" : "");
        // Each anchor is shown by the first letter of its enum name, so Center gives "C" and
        // Middle gives "M".
        var anchor = (f.Align == CardHAlign.Left ? "" : $" {f.Align.ToString()[0]}")
                   + (f.VAlign == CardVAlign.Top ? "" : $" {f.VAlign.ToString()[0]}");
        return $"{(string.IsNullOrEmpty(f.Text) ? "(empty)" : f.Text)}  @({f.Xmm:0.#},{f.Ymm:0.#})"
             + (f.Size > 0 ? $" {f.Size:0}pt" : "")
             + (st.Length > 0 ? $" {st}" : "")
             + anchor;
    }

    private void ReloadList()
    {
        _busy = true;
        // The index is read before Clear so the same row can be selected again after the rebuild.
        var keep = _list.SelectedIndex;
        _list.Items.Clear();
        foreach (var f in _items)
            _list.Items.Add(Describe(f));
        // If the old index no longer fits, the first row is selected. For example, removing row 2
        // of 3 leaves two rows, so row 0 becomes selected.
        if (keep >= 0 && keep < _list.Items.Count)
            _list.SelectedIndex = keep;
        else if (_list.Items.Count > 0)
            _list.SelectedIndex = 0;
        _busy = false;
        // Called once here, because the selection handler was muted during the rebuild.
        LoadDetail();
    }

    private void LoadDetail()
    {
        _busy = true;
        var has = Sel >= 0 && Sel < _items.Count;
        _txt.Enabled = _numX.Enabled = _numY.Enabled = _numSize.Enabled = _chkB.Enabled = _chkI.Enabled =
            _chkU.Enabled = _cboAlign.Enabled = _cboVAlign.Enabled = has;
        if (has)
        {
            var f = _items[Sel];
            _txt.Text = f.Text;
            // Setting a NumericUpDown Value outside its Minimum and Maximum throws, so values are
            // clamped for display only. The field keeps its own value because _busy blocks Edit.
            _numX.Value = Clamp(_numX, (decimal)f.Xmm);
            _numY.Value = Clamp(_numY, (decimal)f.Ymm);
            _numSize.Value = Clamp(_numSize, (decimal)f.Size);
            _chkB.Checked = f.Bold;
            _chkI.Checked = f.Italic;
            _chkU.Checked = f.Underline;
            _cboAlign.SelectedIndex = (int)f.Align;
            _cboVAlign.SelectedIndex = (int)f.VAlign;
        }
        else
        {
            // With no selection the controls are disabled and show zeros and Center/Middle.
            _txt.Text = ""; _numX.Value = _numY.Value = _numSize.Value = 0;
            _chkB.Checked = _chkI.Checked = _chkU.Checked = false;
            _cboAlign.SelectedIndex = _cboVAlign.SelectedIndex = 1; // Center / Middle
        }
        _busy = false;
    }

    private static decimal Clamp(NumericUpDown n, decimal v) => Math.Clamp(v, n.Minimum, n.Maximum);

    /// <summary>Apply <paramref name="apply"/> to the selected field and refresh its list row.</summary>
    private void Edit(Action<CardField> apply)
    {
        // Ignores changes made by the code itself and changes made while no row is selected.
        if (_busy || Sel < 0 || Sel >= _items.Count)
            return;
        var i = Sel;
        apply(_items[i]);
        // Rewriting the row and selecting it again under _busy keeps the selection handler from
        // reloading the detail controls while the user is still typing.
        _busy = true;
        _list.Items[i] = Describe(_items[i]);
        _list.SelectedIndex = i;
        _busy = false;
        Changed?.Invoke();
    }

    private void AddItem()
    {
        // New fields start at 20,20 mm with size 0, which the size tooltip describes as the card's
        // base size, and are centred on both axes.
        _items.Add(new CardField
        {
            Text = _newItemText,
            Xmm = 20,
            Ymm = 20,
            Size = 0,
            Align = CardHAlign.Center,
            VAlign = CardVAlign.Middle
        });
        ReloadList();
        // Set outside _busy, so the selection handler loads the new field into the detail
        // controls.
        _list.SelectedIndex = _items.Count - 1;
        Changed?.Invoke();
    }

    private void RemoveItem()
    {
        // Does nothing without a selection. After removal, ReloadList picks which row is selected.
        if (Sel < 0) return;
        _items.RemoveAt(Sel);
        ReloadList();
        Changed?.Invoke();
    }

    /// <summary>
    /// dir is -1 for up and 1 for down. For example, with three rows and row 1 selected, dir 1
    /// swaps rows 1 and 2 and selects row 2. Moving the top row up or the bottom row down returns
    /// without any change.
    /// </summary>
    private void MoveItem(int dir)
    {
        var a = Sel;
        var b = a + dir;
        if (a < 0 || b < 0 || b >= _items.Count) return;
        (_items[a], _items[b]) = (_items[b], _items[a]);
        ReloadList();
        _list.SelectedIndex = b;
        Changed?.Invoke();
    }

    /// <summary>
    /// Pop up the list of insertable tokens; picking one inserts it at the caret of the Text box.
    /// </summary>
    private void ShowTokenMenu(Control anchor)
    {
        // A new menu is built each time the button is clicked, listing every token from
        // QslLabelPrinter.AvailableTokens.
        var menu = new ContextMenuStrip();
        foreach (var (token, desc) in QslLabelPrinter.AvailableTokens)
        {
            var t = token; // capture
            menu.Items.Add($"{t}  —  {desc}", null, (_, _) =>
            {
                if (!_txt.Enabled) return; // no field selected to edit
                var at = _txt.SelectionStart;
                // The token is inserted at the caret without replacing any selected text.
                // Assigning Text raises TextChanged, so Edit stores the new text in the field and
                // raises Changed.
                _txt.Text = _txt.Text.Insert(at, t);
                _txt.SelectionStart = at + t.Length; // keep typing right after the token
                _txt.Focus();
            });
        }

        // Opens just below the anchor button.
        menu.Show(anchor, new Point(0, anchor.Height));
    }

    protected override void Dispose(bool disposing)
    {
        // The tooltip component is created without a container, so it is disposed here together
        // with the control.
        if (disposing)
            _tips.Dispose();
        base.Dispose(disposing);
    }
}
