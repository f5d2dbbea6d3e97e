/*
 * Edits a copy of an SSTV template as a stack of layers over a background and shows the result
 * live. Every control writes straight into the selected layer of Result, and then Redraw renders
 * the whole template at the mode's shown width and line count. The list box and Result.Layers
 * share indexes, so the selected layer is always looked up through the list's selection. While the
 * form fills its own controls it sets _filling, and every change handler returns early so nothing
 * is written back. Mouse drags, the wheel and the arrow keys turn canvas pixels into fractions of
 * the picture, and templates are loaded, saved and deleted by name through SstvTemplate's static
 * members.
 */
using ShackAssistant.Helpers;
using ShackAssistant.Helpers.Audio.Sstv;

namespace ShackAssistant.Forms;

// Builds an SSTV picture out of layers: a background (test card, picture, received picture or plain
// colour) with text, pictures and shapes on top, every macro of the CW templates usable in the text.
internal sealed class SstvEditorForm : Form
{
    /// <summary>
    /// Supplies ShowWidth and Lines, the pixel size at which the picture is rendered, hit-tested
    /// and aligned; Name and Width appear only in the note under the canvas.
    /// </summary>
    private readonly SstvMode _mode;
    /// <summary>
    /// Handed on unchanged to Render and Bounds; the form never calls it itself.
    /// </summary>
    private readonly Func<string, string> _expand;
    /// <summary>
    /// Handed on to Render only.
    /// </summary>
    private readonly Action<Graphics, int, int> _testCard;
    private readonly PictureBox _canvas;
    private readonly ListBox _lstLayers;
    /// <summary>
    /// The combo boxes for the text font, the shape kind and the fill are filled from fixed lists,
    /// and their indexes map back into SstvLayer.Shapes and SstvLayer.Fills.
    /// </summary>
    private readonly ComboBox _cboTemplates, _cboFont, _cboShape, _cboFill;
    private readonly TextBox _txtText;
    private readonly NumericUpDown _numSize, _numW, _numH, _numThick;
    private readonly CheckBox _chkBold, _chkOutline, _chkBevel, _chkRising;
    private readonly Button _btnColour, _btnOutline, _btnMacro, _btnLineColour, _btnFillColour, _btnFit;
    private readonly Panel _pnlText, _pnlImage;
    private readonly Control _pnlAlign, _pnlShape, _rowFill;
    private readonly NumericUpDown _numScale;
    // the largest size in the per cent boxes
    private const int MaxScalePct = 400;
    private readonly ComboBox _cboBorder;
    private readonly Button _btnBorderColour;
    /// <summary>
    /// True while the form itself sets list items or control values, so the change handlers ignore
    /// those changes instead of writing them into a layer or loading a template.
    /// </summary>
    private bool _filling;
    /// <summary>
    /// The mouse position in canvas pixels when a drag began; CanvasMove measures the movement from
    /// here.
    /// </summary>
    private Point _dragFrom;
    /// <summary>
    /// The layer's X,Y or the background pan at the moment the drag began, and null when no drag is
    /// running; MouseUp clears it.
    /// </summary>
    private (float X, float Y)? _dragStart;
    /// <summary>
    /// Chooses what CanvasMove moves: the background pan when true, the selected layer when false.
    /// </summary>
    private bool _dragBackground;

    /// <summary>
    /// Starts as a clone of the template passed in, so the edits land on that copy; picking a saved
    /// template replaces it as a whole.
    /// </summary>
    public SstvTemplate Result { get; private set; }
    // Takes a picture with a camera and returns its file, null when none was taken; unset, the
    // camera buttons do nothing.
    public Func<IWin32Window?, string?>? CameraPicture;
    private readonly ToolTip _tips = new() { AutoPopDelay = 15000 };

    public SstvEditorForm(SstvTemplate template, SstvMode mode, Func<string, string> expand, Action<Graphics, int, int> testCard)
    {
        Result = template.Clone();
        _mode = mode;
        _expand = expand;
        _testCard = testCard;
        // Paired with ResumeLayout(false) and PerformLayout at the end, so the many controls below
        // are laid out once rather than after each Add.
        SuspendLayout();
        // Sizes below are given at 96 dpi, and the Dpi scale mode enlarges them on a larger
        // screen.
        AutoScaleDimensions = new SizeF(96F, 96F);
        AutoScaleMode = AutoScaleMode.Dpi;
        Text = UITheme.WindowTitle("SSTV picture editor");
        Font = new Font("Arial", 9F);
        ClientSize = new Size(1060, 680);
        MinimumSize = new Size(900, 560);
        StartPosition = FormStartPosition.CenterParent;
        ShowInTaskbar = false;

        _canvas = new PictureBox
        {
            Dock = DockStyle.Fill,
            SizeMode = PictureBoxSizeMode.Zoom,
            BackColor = Color.FromArgb(40, 40, 40)
        };
        // The mouse handlers pick, drag and size layers. Each of them converts through the zoomed
        // picture, not the canvas.
        _canvas.MouseDown += CanvasDown;
        _canvas.MouseMove += CanvasMove;
        // Ending the drag here makes CanvasMove ignore later moves until the next MouseDown.
        _canvas.MouseUp += (_, _) => { _dragStart = null; _dragBackground = false; };
        _canvas.MouseWheel += CanvasWheel;
        _canvas.MouseEnter += (_, _) => _canvas.Focus();   // the wheel only reaches what has the focus

        // Every button of the side rail is made here, with its click handler and tooltip wired at
        // once, so callers only pass a lambda and a tip text.
        Button Btn(string t, EventHandler click, string tip)
        {
            // the os's own size: hand sized buttons stay at the 96 dpi width on a larger screen
            var b = new Button
            {
                Text = t,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                MinimumSize = new Size(60, 26),
                Padding = new Padding(4, 0, 4, 0),
                Margin = new Padding(0, 0, 4, 4)
            };
            b.Click += click;
            _tips.Tip(b, tip);
            return b;
        }
        // the section heads and the row labels
        static Label Head(string text) => new()
        {
            Text = text,
            AutoSize = true,
            Font = new Font("Arial", 9F, FontStyle.Bold),
            Margin = new Padding(0, 6, 0, 4)
        };
        static Label Lbl(string text) => new()
        {
            Text = text,
            AutoSize = true,
            Margin = new Padding(0, 6, 4, 0)
        };

        _tips.Tip(_canvas, "Drag a text or picture to move it; drag elsewhere to move the background. " +
                           "The wheel sizes what is selected, or zooms the background.");
        // Shows the mode's name and size, so the operator sees which format the picture is built
        // for.
        var note = new Label
        {
            Dock = DockStyle.Bottom,
            Height = 34,
            ForeColor = Color.DimGray,
            TextAlign = ContentAlignment.MiddleCenter,
            Text = $"{mode.Name}, {mode.Width} × {mode.Lines} - drag to move, wheel to size. " +
                   "Macros are filled in when you press Send."
        };
        // The canvas fills the left panel and the note takes its bottom strip.
        var left = new Panel { Dock = DockStyle.Fill, Padding = new Padding(8) };
        left.Controls.Add(_canvas);
        left.Controls.Add(note);

        // One column; each Add call below appends the next row of the rail, top to bottom.
        var side = new TableLayoutPanel
        {
            Dock = DockStyle.Right,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowOnly,
            ColumnCount = 1,
            Padding = new Padding(4, 8, 8, 8)
        };
        void Add(Control c) => side.Controls.Add(c);

        _cboTemplates = new ComboBox { Width = 160, DropDownStyle = ComboBoxStyle.DropDownList,
                                       Margin = new Padding(0, 1, 6, 4) };
        // Loads the chosen template by name and shows it; a null from Load leaves the current
        // picture as it was. The _filling guard keeps FillTemplates from loading one while it
        // refills the list.
        _cboTemplates.SelectedIndexChanged += (_, _) =>
        {
            if (_filling || _cboTemplates.SelectedItem is not string name) return;
            var t = SstvTemplate.Load(name);
            if (t != null) { Result = t; FillLayers(); Redraw(); }
        };
        _tips.Tip(_cboTemplates, "Your saved pictures. Choosing one loads it here.");
        Add(Head("Template"));
        Add(Row(_cboTemplates));
        // Save reuses the template's own name unless it is empty or starts with '_'. In that case
        // it falls back to the Save as prompt, so a name such as "_x" always asks for a new one.
        Add(Row(
            Btn("Save", (_, _) => SaveTemplate(Result.Name.Length > 0 && !Result.Name.StartsWith('_') ? Result.Name : null),
                "Save under the template's name."),
            Btn("Save as…", (_, _) => SaveTemplate(null), "Save under a new name."),
            Btn("Delete", (_, _) => DeleteTemplate(), "Delete the template chosen in the list (the file goes to the Recycle Bin).")));

        Add(Head("Background"));
        // Background holds a file path, "{RXPIC}", a '#' colour or an empty string for the test
        // card; each choice here resets zoom and pan so the new background starts unmoved.
        Add(Row(
            Btn("Picture…", (_, _) => PickBackground(), "Choose a picture for the background. Drag it on the left to move it, the wheel zooms."),
            Btn("Camera…", (_, _) => CameraBackground(), "Take a picture with a camera for the background."),
            Btn("Received", (_, _) => { Result.Background = "{RXPIC}"; Result.Zoom = 1F; Result.PanX = Result.PanY = 0F; Redraw(); },
                "The RECEIVED picture as background (macro {RXPIC}): filled in at Send with the picture in the RX panel."),
            Btn("Test card", (_, _) => { Result.Background = ""; Result.Zoom = 1F; Result.PanX = Result.PanY = 0F; Redraw(); },
                "The built-in test card as background."),
            Btn("Colour…", (_, _) => PickBackgroundColour(), "A plain colour as background."),
            Btn("Fit", (_, _) => { Result.Zoom = 1F; Result.PanX = Result.PanY = 0F; Redraw(); },
                "Undo the zoom and the move of the background.")));

        Add(Head("Layers"));
        // Its items mirror Result.Layers index for index; FillLayers, RefreshLayerName and
        // MoveLayer keep the two in step.
        _lstLayers = new ListBox { Size = new Size(200, 132), IntegralHeight = false, Margin = new Padding(0, 0, 6, 4) };
        // A selection change shows the matching property panel and redraws, so the dashed box
        // moves to the new layer.
        _lstLayers.SelectedIndexChanged += (_, _) =>
        {
            if (_filling) return;
            ShowLayer();
            Redraw();
        };
        var layerButtons = new FlowLayoutPanel
        {
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowOnly,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            Margin = new Padding(0)
        };
        Button addText = Btn("Add text", (_, _) => AddText(),
            "Add a line of text. Macros such as {MYCALL} and {CALL} are filled in at Send.");
        Button addPic = Btn("Add picture…", (_, _) => AddPicture(null),
            "Add a picture on top, for instance one you received.");
        // The click handler is empty; the menu is opened by the second handler added below, once
        // the menu exists.
        Button addShape = Btn("Add shape ▾", (_, _) => { },
            "Add a rectangle, circle or line.");
        var shapeMenu = new ContextMenuStrip();
        // One menu item for each entry of SstvLayer.Shapes; each adds a shape of that kind through
        // AddShape.
        foreach (var (k, name) in SstvLayer.Shapes)
        {
            var kind = k;
            shapeMenu.Items.Add(name, null, (_, _) => AddShape(kind));
        }
        addShape.Click += (_, _) => shapeMenu.Show(addShape, new Point(0, addShape.Height));
        Button addRx = Btn("Add received", (_, _) => AddPicture("{RXPIC}"),
            "Add the RECEIVED picture on top (macro {RXPIC}): filled in at Send with the picture in the " +
            "RX panel, so a reply template always carries the other station's latest picture.");
        Button addLogo = Btn("Add SA logo", (_, _) => AddPicture("{SALOGO}"),
            "Add the SA logo (macro {SALOGO}): built into the program, so the template works on every pc.");
        // When CameraPicture is unset or returns null, nothing is added.
        Button addCam = Btn("Add camera…", (_, _) =>
        {
            var p = CameraPicture?.Invoke(this);
            if (p != null) AddPicture(p);
        }, "Take a picture with a camera and add it on top.");
        Button remove = Btn("Remove", (_, _) => RemoveLayer(), "Remove the selected layer.");
        Button up = Btn("▲", (_, _) => MoveLayer(-1), "Move the layer up (drawn earlier).");
        Button down = Btn("▼", (_, _) => MoveLayer(1), "Move the layer down (drawn later, on top).");
        up.MinimumSize = down.MinimumSize = new Size(40, 26);
        // the seven buttons all as wide as the widest; ▲ and ▼ share that width
        Button[] all = [addText, addPic, addShape, addRx, addLogo, addCam, remove];
        // On each layout pass the widest preferred width w is given to all seven buttons, and ▲
        // and ▼ each get half of it less up's right margin. For example, w = 120 with a margin of
        // 4 gives two buttons of 58. The width checks only set sizes that differ, so an unchanged
        // pass does not resize anything.
        layerButtons.Layout += (_, _) =>
        {
            int w = all.Max(b => b.GetPreferredSize(Size.Empty).Width);
            foreach (var b in all)
                if (b.MinimumSize.Width != w) b.MinimumSize = new Size(w, b.MinimumSize.Height);
            int n = (w - up.Margin.Right) / 2;
            foreach (var b in new[] { up, down })
                if (b.Width != n) { b.AutoSize = false; b.MinimumSize = Size.Empty; b.Size = new Size(n, 26); }
            down.Margin = new Padding(0, 0, 0, 4);
        };

        // The order here is the order on screen; the array above only serves the width
        // measurement.
        layerButtons.Controls.AddRange([addText, addPic, addRx, addLogo, addCam, addShape, remove,
                                        Row(up, down)]);
        Add(Row(_lstLayers, layerButtons));

        // the text of the selected text layer
        var text = new TableLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowOnly, ColumnCount = 4,
                                          Margin = new Padding(0, 6, 0, 0) };
        _pnlText = text;
        _txtText = new TextBox { Width = 230, Margin = new Padding(0, 1, 4, 4) };
        // The text is written into the layer at once, but the redraw waits for the timer. Because
        // the timer is only started when it is idle, steady typing redraws about every half
        // second.
        _txtText.TextChanged += (_, _) =>
        {
            if (_filling || Selected is not { } l) return;
            l.Text = _txtText.Text;
            if (!_typeTimer.Enabled) _typeTimer.Start();   // redraw once the typing pauses, not per key
        };
        // Leaving the box draws at once when a redraw is still pending.
        _txtText.Leave += (_, _) => { if (_typeTimer.Enabled) TypedDraw(); };
        // Places a control in the text table at a column and row, spanning the given number of
        // columns.
        void Cell(Control c, int col, int row, int span = 1)
        {
            text.Controls.Add(c, col, row);
            text.SetColumnSpan(c, span);
        }
        _btnMacro = Btn("Macro ▾", (_, _) => { },
                        "Insert a macro: filled in from the quick log and Station Setup when the picture is sent.");
        var macroMenu = new ContextMenuStrip();
        // the same macros as the CW templates, a separator between the groups; RST becomes RSV
        string? macroGroup = null;
        // CwMacros.Tags gives tag, label and group. A separator goes in whenever the group
        // changes, but never before the first group, because macroGroup starts as null.
        foreach (var (tag, label, tipGroup) in CwMacros.Tags)
        {
            if (tipGroup != macroGroup)
            {
                if (macroGroup != null) macroMenu.Items.Add(new ToolStripSeparator());
                macroGroup = tipGroup;
            }
            // Only the two RST tags are renamed; every other tag keeps its own text and label as
            // menu tip.
            var (insert, tip) = tag switch
            {
                "{RST_SENT}" => ("{RSV_SENT}", "RSV sent (e.g. 595)"),
                "{RST_RCVD}" => ("{RSV_RCVD}", "RSV received"),
                _ => (tag, label)
            };
            // Replacing the selection in the text box raises TextChanged, so the inserted macro
            // reaches the layer through the same handler as typing.
            macroMenu.Items.Add($"{insert}   {tip}", null,
                (_, _) => { _txtText.SelectedText = insert; _txtText.Focus(); });
        }
        _btnMacro.Click += (_, _) => macroMenu.Show(_btnMacro, new Point(0, _btnMacro.Height));
        _cboFont = new ComboBox { Width = 150, DropDownStyle = ComboBoxStyle.DropDownList, Margin = new Padding(0, 1, 6, 4) };
        // Only the fonts installed on this machine are listed; ShowLayer shows "Arial" for a layer
        // whose font is not in the list.
        foreach (var f in new[] { "Arial", "Arial Black", "Impact", "Verdana", "Segoe UI", "Tahoma", "Georgia", "Courier New", "Comic Sans MS" })
            if (FontFamily.Families.Any(ff => ff.Name == f)) _cboFont.Items.Add(f);
        _cboFont.SelectedIndexChanged += (_, _) =>
        {
            if (_filling || Selected is not { } l || _cboFont.SelectedItem is not string f) return;
            l.Font = f;
            Redraw();
        };
        _chkBold = new CheckBox { Text = "Bold", AutoSize = true, Margin = new Padding(0, 4, 0, 0) };
        _chkBold.CheckedChanged += (_, _) =>
        {
            if (_filling || Selected is not { } l) return;
            l.Bold = _chkBold.Checked;
            Redraw();
        };
        // Text size in whole per cent of the picture height, 2 to 60, stored as a fraction: 12
        // becomes 0.12.
        _numSize = new NumericUpDown { Width = 60, Minimum = 2, Maximum = 60, DecimalPlaces = 0,
                                       Margin = new Padding(0, 1, 4, 4) };
        _numSize.ValueChanged += (_, _) =>
        {
            if (_filling || Selected is not { } l) return;
            l.Size = (float)_numSize.Value / 100F;
            Redraw();
        };
        // The colour picker writes the layer colour, then ShowLayer repaints the button in it.
        _btnColour = Btn("Colour…", (_, _) =>
        {
            if (Selected is not { } l) return;
            var c = PickColour(l.Colour);
            if (c != null) { l.Colour = c; ShowLayer(); Redraw(); }
        }, "The colour of the text.");
        _chkOutline = new CheckBox { Text = "Outline", AutoSize = true, Margin = new Padding(0, 5, 4, 0) };
        _chkOutline.CheckedChanged += (_, _) =>
        {
            if (_filling || Selected is not { } l) return;
            // Turning the outline on keeps a colour already set, or black when there is none;
            // turning it off stores an empty string.
            l.Outline = _chkOutline.Checked ? (l.Outline.Length > 0 ? l.Outline : "#000000") : "";
            Redraw();
        };
        _btnOutline = Btn("Outline colour…", (_, _) =>
        {
            if (Selected is not { } l) return;
            var c = PickColour(l.Outline.Length > 0 ? l.Outline : "#000000");
            if (c != null) { l.Outline = c; ShowLayer(); Redraw(); }
        }, "The colour of the edge round the letters.");
        _tips.Tip(_chkOutline, "A dark edge round the letters: text stays readable on any picture, and through noise.");
        _tips.Tip(_txtText, "The text of this layer. Macros such as {CALL} are filled in when the picture is made; \\n starts the next line.");
        Cell(Row(_txtText, _btnMacro), 0, 0, 4);
        Cell(Lbl("Font:"), 0, 1, 1);
        Cell(Row(_cboFont, _chkBold), 1, 1, 3);
        Cell(Lbl("Size:"), 0, 2, 1);
        Cell(Row(_numSize, Lbl("% of the height")), 1, 2, 3);
        Cell(Row(_btnColour, _chkOutline, _btnOutline), 0, 3, 4);
        Add(text);

        // the picture layer: its width and a border
        _pnlImage = new FlowLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowOnly,
                                          FlowDirection = FlowDirection.TopDown, WrapContents = false,
                                          Visible = false, Margin = new Padding(0, 6, 0, 0) };
        // Picture width from 5 to 400 per cent, stored as 0.05 to 4, the same range the wheel
        // keeps for pictures.
        _numScale = new NumericUpDown { Width = 60, Minimum = 5, Maximum = MaxScalePct, Margin = new Padding(0, 1, 4, 4) };
        _numScale.ValueChanged += (_, _) =>
        {
            if (_filling || Selected is not { } l) return;
            l.Scale = (float)_numScale.Value / 100F;
            Redraw();
        };
        _pnlImage.Controls.Add(Row(Lbl("Width:"), _numScale, Lbl("% of the picture width")));
        _cboBorder = new ComboBox { Width = 90, DropDownStyle = ComboBoxStyle.DropDownList, Margin = new Padding(0, 1, 6, 4) };
        // The box lists the names of SstvLayer.Borders in order, so its index maps back to the
        // tuple whose first item is stored.
        foreach (var (_, name) in SstvLayer.Borders) _cboBorder.Items.Add(name);
        _cboBorder.SelectedIndexChanged += (_, _) =>
        {
            // The Kind check keeps a border from being set on a layer of another kind.
            if (_filling || Selected is not { Kind: "image" } l || _cboBorder.SelectedIndex < 0) return;
            l.Border = SstvLayer.Borders[_cboBorder.SelectedIndex].Item1;
            // The colour button only works while a border is chosen, that is while the stored
            // value is not empty.
            _btnBorderColour.Enabled = l.Border != "";
            Redraw();
        };
        _btnBorderColour = Btn("Colour…", (_, _) =>
        {
            if (Selected is not { Kind: "image" } l) return;
            var c = PickColour(l.BorderColour);
            if (c != null) { l.BorderColour = c; ShowLayer(); Redraw(); }
        }, "The colour of the border.");
        // Makes the small per cent boxes of the shape panel with the given range.
        NumericUpDown Num(int min, int max) => new()
        {
            Width = 56, Minimum = min, Maximum = max, Margin = new Padding(0, 1, 4, 4)
        };
        _tips.Tip(_cboBorder, "A border round the picture.");
        _pnlImage.Controls.Add(Row(Lbl("Border:"), _cboBorder, _btnBorderColour));
        Add(_pnlImage);

        // the shape layer: its kind, size, line and fill
        _pnlShape = new FlowLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowOnly,
                                          FlowDirection = FlowDirection.TopDown, WrapContents = false,
                                          Visible = false, Margin = new Padding(0, 6, 0, 0) };
        _cboShape = new ComboBox { Width = 150, DropDownStyle = ComboBoxStyle.DropDownList, Margin = new Padding(0, 1, 6, 4) };
        foreach (var (_, name) in SstvLayer.Shapes) _cboShape.Items.Add(name);
        _cboShape.SelectedIndexChanged += (_, _) =>
        {
            if (_filling || Selected is not { Kind: "shape" } l || _cboShape.SelectedIndex < 0) return;
            l.Shape = SstvLayer.Shapes[_cboShape.SelectedIndex].Item1;
            // A shape turned into a line with no thickness gets 0.012, so the line does not
            // vanish.
            if (l.Shape == "line" && l.Thickness <= 0F) l.Thickness = 0.012F;
            // The list shows the shape's name, so the entry is renewed after the kind changes.
            RefreshLayerName();
            ShowLayer();
            Redraw();
        };
        // Width 1 to 400 per cent, height 0 to 400 so a shape can be flat, and thickness 0 to 40.
        _numW = Num(1, MaxScalePct);
        _numH = Num(0, MaxScalePct);
        _numThick = Num(0, 40);
        _numW.ValueChanged += (_, _) =>
        {
            if (!_filling && Selected is { Kind: "shape" } l) { l.W = (float)_numW.Value / 100F; Redraw(); }
        };
        _numH.ValueChanged += (_, _) =>
        {
            if (!_filling && Selected is { Kind: "shape" } l) { l.H = (float)_numH.Value / 100F; Redraw(); }
        };
        _numThick.ValueChanged += (_, _) =>
        {
            // Thickness is stored as the box value over 256: 3 gives about 0.0117, and ShowLayer
            // turns 0.012 back into 0.012 × 256 = 3.07, rounded to 3.
            if (!_filling && Selected is { Kind: "shape" } l) { l.Thickness = (float)_numThick.Value / 256F; Redraw(); }
        };
        _btnLineColour = Btn("Colour…", (_, _) =>
        {
            if (Selected is not { Kind: "shape" } l) return;
            var c = PickColour(l.Colour);
            if (c != null) { l.Colour = c; ShowLayer(); Redraw(); }
        }, "The colour of the line.");
        _cboFill = new ComboBox { Width = 90, DropDownStyle = ComboBoxStyle.DropDownList, Margin = new Padding(0, 1, 6, 4) };
        foreach (var (_, name) in SstvLayer.Fills) _cboFill.Items.Add(name);
        // Choosing a fill calls ShowLayer so the fill colour button is enabled or disabled to
        // match.
        _cboFill.SelectedIndexChanged += (_, _) =>
        {
            if (_filling || Selected is not { Kind: "shape" } l || _cboFill.SelectedIndex < 0) return;
            l.Fill = SstvLayer.Fills[_cboFill.SelectedIndex].Item1;
            ShowLayer();
            Redraw();
        };
        _btnFillColour = Btn("Colour…", (_, _) =>
        {
            if (Selected is not { Kind: "shape" } l) return;
            var c = PickColour(l.FillColour);
            if (c != null) { l.FillColour = c; ShowLayer(); Redraw(); }
        }, "The colour of the fill.");
        // a 3D edge on the fill (bevel), and for a line its rising or falling direction
        _chkBevel = new CheckBox { Text = "3D edge", AutoSize = true, Margin = new Padding(0, 5, 4, 0) };
        _chkBevel.CheckedChanged += (_, _) =>
        {
            if (!_filling && Selected is { Kind: "shape" } l) { l.Bevel = _chkBevel.Checked; Redraw(); }
        };
        _chkRising = new CheckBox { Text = "Rising", AutoSize = true, Margin = new Padding(0, 5, 4, 0) };
        _chkRising.CheckedChanged += (_, _) =>
        {
            if (!_filling && Selected is { Kind: "shape" } l) { l.Rising = _chkRising.Checked; Redraw(); }
        };
        _tips.Tip(_cboShape, "The kind of shape.");
        _tips.Tip(_numW, "Width, in % of the picture width.");
        _tips.Tip(_numH, "Height, in % of the picture height. 0 makes a flat line.");
        _tips.Tip(_numThick, "Line thickness in pixels; 0 = no line round a filled shape.");
        _tips.Tip(_cboFill, "How the shape is filled. Metallic gives a polished look.");
        _tips.Tip(_chkBevel, "A raised 3D edge.");
        _tips.Tip(_chkRising, "Draw the line upwards instead of downwards.");
        // the fill rows only while the shape has a fill (a 'line' shape has none)
        _rowFill = Row(Lbl("Fill:"), _cboFill, _btnFillColour, _chkBevel);
        _pnlShape.Controls.Add(Row(Lbl("Shape:"), _cboShape));
        _pnlShape.Controls.Add(Row(Lbl("Size:"), _numW, Lbl("×"), _numH, Lbl("%")));
        _pnlShape.Controls.Add(Row(Lbl("Line:"), _numThick, Lbl("px"), _btnLineColour, _chkRising));
        _pnlShape.Controls.Add(_rowFill);
        Add(_pnlShape);

        // aligning the selected layer, and fitting a picture
        _btnFit = Btn("Fit", (_, _) => FitLayer(), "Make the picture as large as fits, centred.");
        // Hidden until a layer is selected; ShowLayer switches it on.
        var align = new TableLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowOnly,
                                           ColumnCount = 1, Visible = false, Margin = new Padding(0, 6, 0, 0) };
        _pnlAlign = align;
        align.Controls.Add(Row(Lbl("Align:"),
                               Btn("Left",   (_, _) => AlignLayer('L'), "Against the left edge."),
                               Btn("Centre", (_, _) => AlignLayer('C'), "In the middle, left to right."),
                               Btn("Right",  (_, _) => AlignLayer('R'), "Against the right edge.")));
        // The blank label lines the second row of buttons up under the first.
        align.Controls.Add(Row(Lbl("          "),
                               Btn("Top",    (_, _) => AlignLayer('T'), "Against the top."),
                               Btn("Middle", (_, _) => AlignLayer('M'), "In the middle, top to bottom."),
                               Btn("Bottom", (_, _) => AlignLayer('B'), "Against the bottom."),
                               _btnFit));
        _tips.Tip(align, "Arrow keys move the layer, Shift for bigger steps.");
        Add(align);

        // Both buttons close the form through their DialogResult; the caller reads Result after
        // Use.
        var ok = new Button { Text = "Use", Size = new Size(90, 28), DialogResult = DialogResult.OK,
                              Anchor = AnchorStyles.Right | AnchorStyles.Bottom };
        var cancel = new Button { Text = "Cancel", Size = new Size(90, 28), DialogResult = DialogResult.Cancel,
                                  Anchor = AnchorStyles.Right | AnchorStyles.Bottom };
        var bottom = new Panel { Dock = DockStyle.Bottom, Height = 40 };
        bottom.Controls.AddRange([ok, cancel]);
        // Keeps both buttons at the bottom right on every resize, Cancel outermost.
        bottom.Resize += (_, _) =>
        {
            cancel.Location = new Point(bottom.ClientSize.Width - cancel.Width - 8, 6);
            ok.Location = new Point(cancel.Left - ok.Width - 6, 6);
        };
        _tips.Tip(ok, "Use this picture for sending.");
        AcceptButton = ok;
        CancelButton = cancel;

        // Docking works from the last added control back, so the bottom bar takes the full width
        // first, then the rail, and the left panel fills the rest.
        Controls.Add(left);
        // the side rail sits in a scrolling panel, as wide as its rows plus a scroll bar
        var sideScroll = new Panel { Dock = DockStyle.Right, AutoScroll = true };
        // Left undocked inside the scrolling panel so it keeps its natural height and the panel
        // can scroll it.
        side.Dock = DockStyle.None;
        side.Location = Point.Empty;
        sideScroll.Controls.Add(side);
        // The rail is as wide as the table's preferred width plus a scroll bar and 2 pixels, and
        // follows every size change of the table.
        void FitRail() => sideScroll.Width = side.PreferredSize.Width + SystemInformation.VerticalScrollBarWidth + 2;
        side.SizeChanged += (_, _) => FitRail();
        FitRail();
        Controls.Add(sideScroll);
        Controls.Add(bottom);

        // Both lists are filled before the form shows; the first render waits for Load, when the
        // canvas has its size.
        FillTemplates();
        FillLayers();
        Load += (_, _) => Redraw();
        _typeTimer.Tick += (_, _) => TypedDraw();
        // The timer is a field, not a child control, so it is disposed here.
        FormClosed += (_, _) => _typeTimer.Dispose();
        ResumeLayout(false);
        PerformLayout();
        // The theme is applied last, once every control exists.
        UITheme.Apply(this);
    }

    // while typing, the picture is only redrawn after a pause of half a second, or when the
    // text box is left
    private readonly System.Windows.Forms.Timer _typeTimer = new() { Interval = 500 };
    /// <summary>
    /// Called by the timer tick or when the text box is left; it stops the timer so only one redraw
    /// follows, and does nothing once the form is disposed.
    /// </summary>
    private void TypedDraw()
    {
        _typeTimer.Stop();
        if (IsDisposed) return;
        // The list entry shows the layer's text, so it is renewed before drawing.
        RefreshLayerName();
        Redraw();
    }

    /// <summary>
    /// Null when nothing is selected or the list index lies past the end of Result.Layers.
    /// </summary>
    private SstvLayer? Selected => _lstLayers.SelectedIndex >= 0 && _lstLayers.SelectedIndex < Result.Layers.Count
        ? Result.Layers[_lstLayers.SelectedIndex] : null;

    private void Redraw()
    {
        // The whole template is rendered fresh at ShowWidth × Lines on every call.
        var img = Result.Render(_mode.ShowWidth, _mode.Lines, _expand, _testCard);
        if (Selected is { } l)
        {
            using var g = Graphics.FromImage(img);
            // The layer's bounds are measured with the same size and expansion as the render, so
            // the dashed box sits on what was drawn.
            var b = l.Bounds(g, _mode.ShowWidth, _mode.Lines, _expand);
            using var pen = new Pen(Color.Yellow, 1F) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dash };
            g.DrawRectangle(pen, b.X, b.Y, b.Width, b.Height);
        }
        // The new image is set before the old one is disposed, so the PictureBox never holds a
        // disposed bitmap.
        var old = _canvas.Image;
        _canvas.Image = img;
        old?.Dispose();
    }

    // the mouse position in the picture: the shown picture is zoomed, not stretched
    private PointF ToPicture(Point p)
    {
        // Zoom mode scales by the smaller ratio and centres the picture. For a 640 × 480 canvas
        // with 320 × 256: scale = min(2, 1.875) = 1.875, left = 20 and top = 0, so the mouse at
        // (340, 240) maps to about (170.7, 128).
        float scale = Math.Min((float)_canvas.ClientSize.Width / _mode.ShowWidth, (float)_canvas.ClientSize.Height / _mode.Lines);
        float left = (_canvas.ClientSize.Width - _mode.ShowWidth * scale) / 2F;
        float top = (_canvas.ClientSize.Height - _mode.Lines * scale) / 2F;
        return new PointF((p.X - left) / scale, (p.Y - top) / scale);
    }

    private void CanvasDown(object? sender, MouseEventArgs e)
    {
        var pt = ToPicture(e.Location);
        // the topmost layer under the mouse, or the background itself
        using var bmp = new Bitmap(1, 1);
        using var g = Graphics.FromImage(bmp);
        // The walk starts at the last layer, the one drawn on top, so where layers overlap the
        // uppermost is picked.
        for (int i = Result.Layers.Count - 1; i >= 0; i--)
        {
            if (!Result.Layers[i].Bounds(g, _mode.ShowWidth, _mode.Lines, _expand).Contains(pt)) continue;
            // Setting the index raises the list handler, which shows the layer's panel and
            // redraws.
            _lstLayers.SelectedIndex = i;
            _dragFrom = e.Location;
            _dragStart = (Result.Layers[i].X, Result.Layers[i].Y);
            _dragBackground = false;
            return;
        }
        // With no layer selected the property panels hide as well.
        _lstLayers.SelectedIndex = -1;   // no layer under the mouse: the background moves
        _dragFrom = e.Location;
        _dragStart = (Result.PanX, Result.PanY);
        _dragBackground = true;
    }

    private void CanvasMove(object? sender, MouseEventArgs e)
    {
        // Moves without a running drag, or with another button than the left, change nothing.
        if (_dragStart is not var (x0, y0) || e.Button != MouseButtons.Left) return;
        float scale = Math.Min((float)_canvas.ClientSize.Width / _mode.ShowWidth, (float)_canvas.ClientSize.Height / _mode.Lines);
        // The movement becomes a fraction of the picture: with scale 1.875 and 320 pixels, a 60
        // pixel drag gives 60 / 1.875 / 320 = 0.1.
        float dx = (e.X - _dragFrom.X) / scale / _mode.ShowWidth;
        float dy = (e.Y - _dragFrom.Y) / scale / _mode.Lines;
        // The pan is not clamped. A layer's X and Y stay between 0 and 1, so its centre stays on
        // the picture.
        if (_dragBackground) { Result.PanX = x0 + dx; Result.PanY = y0 + dy; }
        else if (Selected is { } l)
        {
            l.X = Math.Clamp(x0 + dx, 0F, 1F);
            l.Y = Math.Clamp(y0 + dy, 0F, 1F);
        }
        Redraw();
    }

    private void CanvasWheel(object? sender, MouseEventArgs e)
    {
        // Every wheel event zooms by 8 per cent up or down, whatever the size of Delta.
        float f = e.Delta > 0 ? 1.08F : 1F / 1.08F;
        // With nothing selected the background zoom changes instead, kept between 1 and 6.
        if (Selected is { } l)
        {
            // Pictures keep 0.05 to 4 like the width box, shapes keep W 0.01 to 4 and H 0 to 4,
            // and text keeps 0.02 to 0.6, the 2 to 60 per cent of its box.
            if (l.Kind == "image") l.Scale = Math.Clamp(l.Scale * f, 0.05F, 4F);
            else if (l.Kind == "shape") { l.W = Math.Clamp(l.W * f, 0.01F, 4F); l.H = Math.Clamp(l.H * f, 0F, 4F); }
            else l.Size = Math.Clamp(l.Size * f, 0.02F, 0.6F);
            // Brings the per cent boxes up to date with the new size.
            ShowLayer();
        }
        else Result.Zoom = Math.Clamp(Result.Zoom * f, 1F, 6F);
        Redraw();
    }

    /// <summary>
    /// Rebuilds the list from Result.Layers under _filling, then shows the panel for whatever ends
    /// up selected.
    /// </summary>
    private void FillLayers()
    {
        _filling = true;
        int keep = _lstLayers.SelectedIndex;
        _lstLayers.BeginUpdate();
        try
        {
            _lstLayers.Items.Clear();
            foreach (var l in Result.Layers) _lstLayers.Items.Add(l.ToString());
            // Keeps the old index, clamped to the last item. After removing the last layer of
            // three at index 2, index 1 is selected; an empty list or no earlier selection gives
            // -1.
            _lstLayers.SelectedIndex = Math.Min(keep, _lstLayers.Items.Count - 1);
        }
        finally { _lstLayers.EndUpdate(); _filling = false; }
        ShowLayer();
    }

    // the selected layer's name in the list, after its text or shape changed
    private void RefreshLayerName()
    {
        // Replacing an item could raise the selection handler, so _filling is set around it.
        int n = _lstLayers.SelectedIndex;
        if (n < 0) return;
        _filling = true;
        _lstLayers.Items[n] = Result.Layers[n].ToString();
        _filling = false;
    }

    // moves the selected layer against an edge or into the middle (how: L/C/R, T/M/B), by the
    // layer's measured size, with an edge of 2% of the picture
    private void AlignLayer(char how)
    {
        // X and Y are the layer's centre. For a 320 pixel picture and a layer 100 pixels wide, the
        // edge is 6.4 pixels, so Left sets X = (6.4 + 50) / 320 = 0.17625.
        if (Selected is not { } l) return;
        int w = _mode.ShowWidth, h = _mode.Lines;
        using var bmp = new Bitmap(1, 1);
        using var g = Graphics.FromImage(bmp);
        var b = l.Bounds(g, w, h, _expand);
        float pad = 0.02F * w, padY = 0.02F * h;
        switch (how)
        {
            case 'L': l.X = (pad + b.Width / 2F) / w; break;
            case 'C': l.X = 0.5F; break;
            case 'R': l.X = (w - pad - b.Width / 2F) / w; break;
            case 'T': l.Y = (padY + b.Height / 2F) / h; break;
            case 'M': l.Y = 0.5F; break;
            case 'B': l.Y = (h - padY - b.Height / 2F) / h; break;
        }
        Redraw();
    }

    // a colour button painted in its colour, with black or white text to match
    private static void PaintColourButton(Button b, string colour)
    {
        // An unreadable colour paints white, and bright colours get black text.
        b.BackColor = SstvTemplate.ParseColour(colour, Color.White);
        b.ForeColor = b.BackColor.GetBrightness() > 0.5 ? Color.Black : Color.White;
        b.UseVisualStyleBackColor = false;
    }

    /// <summary>
    /// New shapes are centred, white lined and solid filled in a blue, except a line, which is flat
    /// and has no fill.
    /// </summary>
    private void AddShape(string kind)
    {
        // a line flat and without fill; an ellipse as high as it is wide on the picture
        bool isLine = kind == "line";
        // For an ellipse the height fraction is scaled by width over lines: at 320 × 256, H = 0.4
        // × 320 / 256 = 0.5, so it is 128 pixels wide and 128 high.
        Result.Layers.Add(new SstvLayer
        {
            Kind = "shape",
            Shape = kind,
            X = 0.5F,
            Y = 0.5F,
            W = isLine ? 0.6F : 0.4F,
            H = isLine ? 0F : kind == "ellipse" ? 0.4F * _mode.ShowWidth / _mode.Lines : 0.3F,
            Colour = "#FFFFFF",
            Fill = isLine ? "" : "solid",
            FillColour = "#3060C0",
            Thickness = 0.012F
        });
        // FillLayers rebuilds the list, and selecting the new last item shows its panel.
        FillLayers();
        _lstLayers.SelectedIndex = Result.Layers.Count - 1;
        Redraw();
    }

    // the largest size at which the whole picture is on the shown picture, centred: if the
    // picture is taller than the shown proportion it is scaled on its height instead of its width.
    private void FitLayer()
    {
        // Only a picture layer can be fitted; for any other selection the button does nothing.
        if (Selected is not { Kind: "image" } l) return;
        // A picture that fails to load gives null, and the ratio then assumes 3 high to 4 wide.
        using var img = SstvTemplate.LoadImage(l.ImagePath);
        double showRatio = (double)_mode.Lines / _mode.ShowWidth;
        double picRatio = img == null ? 3.0 / 4 : (double)img.Height / img.Width;
        // Scale is a fraction of the picture width. At 320 × 256 (0.8), a landscape 4:3 picture
        // (0.75) gives 1.07, capped to the full width 1. A portrait 3:4 picture (1.33) gives 0.6,
        // so its height is 0.6 × 320 × 1.33 = 256 lines.
        l.Scale = (float)Math.Min(1D, showRatio / picRatio);
        l.X = l.Y = 0.5F;
        ShowLayer();
        Redraw();
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // the selected layer moves a pixel at a time (Shift: ten); not while a text box is edited
        var key = keyData & ~(Keys.Control | Keys.Shift | Keys.Alt | Keys.Control);
        // The arrows move the layer only while a layer is selected and no text, number or combo
        // box has the focus; otherwise the keys go on to the normal handling.
        if (key is Keys.Left or Keys.Right or Keys.Up or Keys.Down && Selected is { } l &&
            ActiveControl is not (TextBoxBase or NumericUpDown or ComboBox))
        {
            // One step is one pixel of the picture, converted to a fraction by dividing by the
            // width or line count.
            float step = (keyData & Keys.Shift) != 0 ? 10 : 1;
            if (key == Keys.Left) l.X -= step / _mode.ShowWidth;
            if (key == Keys.Right) l.X += step / _mode.ShowWidth;
            if (key == Keys.Up) l.Y -= step / _mode.Lines;
            if (key == Keys.Down) l.Y += step / _mode.Lines;
            // Keeps the centre on the picture, as dragging does.
            l.X = Math.Clamp(l.X, 0F, 1F);
            l.Y = Math.Clamp(l.Y, 0F, 1F);
            Redraw();
            // True marks the key as handled, so it does not also move the focus or the list
            // selection.
            return true;
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    private void ShowLayer()
    {
        // Only the panel of the selected kind shows, and the align rail shows for any layer.
        _pnlText.Visible = Selected is { Kind: "text" };
        _pnlImage.Visible = Selected is { Kind: "image" };
        _pnlShape.Visible = Selected is { Kind: "shape" };
        _pnlAlign.Visible = Selected != null;
        _btnFit.Visible = Selected is { Kind: "image" };
        if (Selected is not { } l) return;
        // The values below are set under _filling so their change handlers don't write rounded
        // values back into the layer.
        _filling = true;
        try
        {
            if (l.Kind == "text")
            {
                _txtText.Text = l.Text;
                // A font missing from the list shows as Arial, but the layer keeps its own font
                // until another is chosen.
                _cboFont.SelectedItem = _cboFont.Items.Contains(l.Font) ? l.Font : "Arial";
                _chkBold.Checked = l.Bold;
                // Rounded and clamped to the box range, because a NumericUpDown throws when given
                // a value outside its Minimum and Maximum.
                _numSize.Value = (decimal)Math.Clamp(Math.Round(l.Size * 100F), 2, 60);
                _chkOutline.Checked = l.Outline.Length > 0;
                _btnColour.BackColor = SstvTemplate.ParseColour(l.Colour, Color.White);
                _btnColour.ForeColor = _btnColour.BackColor.GetBrightness() > 0.5 ? Color.Black : Color.White;
                return;
            }
            if (l.Kind == "shape")
            {
                // An unknown shape or fill name shows the first entry of its list.
                int ix = Array.FindIndex(SstvLayer.Shapes, x => x.Item1 == l.Shape);
                _cboShape.SelectedIndex = ix < 0 ? 0 : ix;
                _numW.Value = (decimal)Math.Clamp(Math.Round(l.W * 100F), 1, MaxScalePct);
                _numH.Value = (decimal)Math.Clamp(Math.Round(l.H * 100F), 0, MaxScalePct);
                _numThick.Value = (decimal)Math.Clamp(Math.Round(l.Thickness * 256F), 0, 40);
                int fx = Array.FindIndex(SstvLayer.Fills, x => x.Item1 == l.Fill);
                _cboFill.SelectedIndex = fx < 0 ? 0 : fx;
                _chkBevel.Checked = l.Bevel;
                _chkRising.Checked = l.Rising;
                bool isLine = l.Shape == "line";
                // The Rising box only shows for lines and the fill row only for other shapes.
                _rowFill.Visible = !isLine;
                _chkRising.Visible = isLine;
                _btnFillColour.Enabled = l.Fill != "";
                // each colour button painted in its own colour
                PaintColourButton(_btnLineColour, l.Colour);
                PaintColourButton(_btnFillColour, l.FillColour);
                return;
            }
            // Any kind other than text and shape reaches this picture branch.
            _numScale.Value = (decimal)Math.Clamp(Math.Round(l.Scale * 100F), 5, MaxScalePct);
            int barix = Array.FindIndex(SstvLayer.Borders, x => x.Item1 == l.Border);
            _cboBorder.SelectedIndex = barix < 0 ? 0 : barix;
            _btnBorderColour.Enabled = l.Border != "";
            _btnBorderColour.BackColor = SstvTemplate.ParseColour(l.BorderColour, Color.White);
            _btnBorderColour.ForeColor = _btnBorderColour.BackColor.GetBrightness() > 0.5 ? Color.Black : Color.White;
        }
        finally { _filling = false; }
    }

    private void AddText()
    {
        // The first text layer is a CQ line near the top; later ones are a report line near the
        // bottom. All other properties keep SstvLayer's defaults.
        Result.Layers.Add(new SstvLayer
        {
            Text = Result.Layers.Count == 0 ? "CQ de {MYCALL}" : "{CALL} UR {RSV_SENT}",
            Y = Result.Layers.Count == 0 ? 0.15F : 0.85F
        });
        FillLayers();
        _lstLayers.SelectedIndex = Result.Layers.Count - 1;
        // Focus and select all, so typing at once replaces the sample text.
        _txtText.Focus();
        _txtText.SelectAll();
        Redraw();
    }

    // adds a picture layer; without a path the operator picks the file. The SA logo gets its
    // own place and size at the top left.
    public void AddPicture(string? path)
    {
        // A cancelled dialog adds nothing.
        if (path == null)
        {
            using var d = new OpenFileDialog { Title = "Picture to add", Filter = "Pictures|*.png;*.jpg;*.jpeg;*.bmp;*.gif|All files|*.*" };
            if (d.ShowDialog(this) != DialogResult.OK) return;
            path = d.FileName;
        }
        // The SA logo goes small at the top left; any other picture goes lower right at 40 per
        // cent of the width.
        Result.Layers.Add(SstvTemplate.IsSaLogo(path)
            ? new SstvLayer { Kind = "image", ImagePath = path, X = 0.1F, Y = 0.07F, Scale = 0.16F, Outline = "" }
            : new SstvLayer { Kind = "image", ImagePath = path, X = 0.76F, Y = 0.70F, Scale = 0.4F, Outline = "" });
        FillLayers();
        _lstLayers.SelectedIndex = Result.Layers.Count - 1;
        Redraw();
    }

    private void RemoveLayer()
    {
        // FillLayers keeps the index, so the layer that moved into the removed place, or else the
        // new last one, becomes selected.
        int i = _lstLayers.SelectedIndex;
        if (i < 0) return;
        Result.Layers.RemoveAt(i);
        FillLayers();
        Redraw();
    }

    // the whole window painted double-buffered, against flicker while dragging and zooming
    protected override CreateParams CreateParams
    {
        get
        {
            // A well-known Windows extended style: the window and its children are painted bottom
            // to top into one buffer.
            const int WS_EX_COMPOSITED = 0x02000000;   // paint into a back buffer, set whole
            var cp = base.CreateParams;
            cp.ExStyle |= WS_EX_COMPOSITED;
            return cp;
        }
    }

    private void MoveLayer(int d)
    {
        // d is -1 to move a layer up and 1 to move it down; nothing happens at either end of the
        // list or with nothing selected.
        int i = _lstLayers.SelectedIndex, j = i + d;
        if (i < 0 || j < 0 || j >= Result.Layers.Count) return;
        (Result.Layers[i], Result.Layers[j]) = (Result.Layers[j], Result.Layers[i]);
        // Only the two swapped entries are renewed and the selection follows the moved layer;
        // _filling keeps the list handler quiet, and the explicit Redraw then draws it.
        _filling = true;
        try
        {
            _lstLayers.Items[i] = Result.Layers[i].ToString();
            _lstLayers.Items[j] = Result.Layers[j].ToString();
            _lstLayers.SelectedIndex = j;
        }
        finally { _filling = false; }
        Redraw();
    }

    private void PickBackground()
    {
        using var d = new OpenFileDialog { Title = "Background picture", Filter = "Pictures|*.png;*.jpg;*.jpeg;*.bmp;*.gif|All files|*.*" };
        if (d.ShowDialog(this) != DialogResult.OK) return;
        // The file is loaded once as a test and disposed again; only a file that loads becomes the
        // background.
        using var probe = SstvTemplate.LoadImage(d.FileName);
        if (probe == null) { MessageBox.Show(this, "That file is not a picture.", Text); return; }
        Result.Background = d.FileName;
        Result.Zoom = 1F;
        Result.PanX = Result.PanY = 0F;
        Redraw();
    }

    private void CameraBackground()
    {
        var p = CameraPicture?.Invoke(this);
        if (p == null) return;
        Result.Background = p;
        Result.Zoom = 1F;
        Result.PanX = Result.PanY = 0F;
        Redraw();
    }

    private void PickBackgroundColour()
    {
        // The dialog starts at the current background when that is a colour, or at a fixed
        // starting colour otherwise.
        var c = PickColour(Result.Background.StartsWith('#') ? Result.Background : "#000040");
        if (c != null) { Result.Background = c; Redraw(); }
    }

    // a custom colour dialog with the current colour; #RRGGBB, null on cancel
    private string? PickColour(string current)
    {
        // FullOpen shows the custom colour part at once; the chosen colour comes back as hex
        // through ToHex.
        using var d = new ColorDialog { Color = SstvTemplate.ParseColour(current, Color.White), FullOpen = true };
        return d.ShowDialog(this) == DialogResult.OK ? SstvTemplate.ToHex(d.Color) : null;
    }

    private void FillTemplates()
    {
        // Under _filling, so refilling and reselecting do not load a template over the one being
        // edited.
        _filling = true;
        _cboTemplates.Items.Clear();
        foreach (var n in SstvTemplate.Names()) _cboTemplates.Items.Add(n);
        // The current template is selected only when its name is among the saved ones.
        if (Result.Name.Length > 0 && _cboTemplates.Items.Contains(Result.Name)) _cboTemplates.SelectedItem = Result.Name;
        _filling = false;
    }

    private void SaveTemplate(string? name)
    {
        // Without a name the operator is asked for one, starting from the current name or "CQ". A
        // blank answer or Cancel saves nothing, and a typed name is passed through Clean.
        if (name == null)
        {
            name = Microsoft.VisualBasic.Interaction.InputBox("Name for this picture:", "Save as",
                Result.Name.Length > 0 ? Result.Name : "CQ");
            if (string.IsNullOrWhiteSpace(name)) return;
            name = SstvTemplate.Clean(name);
        }
        // A failed save shows the template folder and leaves the list as it was.
        if (!Result.Save(name))
        {
            MessageBox.Show(this, $"Could not write to {SstvTemplate.Folder}", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // Refilled so a new name appears and gets selected.
        FillTemplates();
    }

    private void DeleteTemplate()
    {
        // Deletes the template chosen in the list after a question whose default answer is No.
        if (_cboTemplates.SelectedItem is not string name) return;
        if (MessageBox.Show(this, $"Delete the template \"{name}\"? The file goes to the Recycle Bin.", Text,
                MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
        try
        {
            // The file name is built the same way as the saved name, Clean(name) plus ".json",
            // inside the template folder.
            Microsoft.VisualBasic.FileIO.FileSystem.DeleteFile(
                Path.Combine(SstvTemplate.Folder, SstvTemplate.Clean(name) + ".json"),
                Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs,
                Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin);
        }
        catch (Exception ex) { AppLogger.App.Exception("SSTV template delete", ex); }
        // Clearing the name makes the next Save ask for one, since Save only reuses a non-empty
        // name.
        if (Result.Name == name) Result.Name = "";
        FillTemplates();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // The canvas image is the bitmap made by the last Redraw, so the form disposes it with
            // the tooltip.
            _canvas.Image?.Dispose();
            _tips.Dispose();
        }
        base.Dispose(disposing);
    }

    // a row of controls side by side
    internal static FlowLayoutPanel Row(params Control[] cs)
    {
        // No wrapping and no margin, so the controls stay on one line and the row's width is
        // theirs.
        var row = new FlowLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowOnly,
                                        WrapContents = false, Margin = new Padding(0) };
        row.Controls.AddRange(cs);
        return row;
    }
}
