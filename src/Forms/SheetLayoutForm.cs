/*
 * Edits a JSON deep copy of a label-sheet template, so the caller's object stays unchanged until
 * it reads Result after the dialog closes. Each control's change handler passes one field update
 * through Apply, which writes to the copy, refreshes the derived text and redraws the preview
 * bitmap. The swap, centre and fill buttons change several fields at once, then set their controls
 * while _loading is true so those controls' handlers do not apply the values a second time. The
 * printer's unprintable border is read on first use and cached. The nested preview panel scales
 * the rendered page to fit and hatches that border on top.
 */
using Newtonsoft.Json;
using ShackAssistant.Helpers;
using UI = ShackAssistant.Helpers.UITheme;

namespace ShackAssistant.Forms;

/// <summary>
/// Edits <b>one</b> <see cref="QslSheetTemplate"/> as a plain description: page size, grid,
/// spacing, label shape, feed, calibration offsets, and where the printer's unprintable margin is.
/// <para>
/// The preview is drawn from these numbers, so it only proves the arithmetic. Whether the
/// description matches a real sheet is what the printed test sheet is for.
/// </para>
/// </summary>
public class SheetLayoutForm : Form
{
    /// <summary>
    /// The private copy that every handler edits. Result returns this same object whichever button
    /// closed the dialog, so the caller must check DialogResult before keeping it.
    /// </summary>
    private readonly QslSheetTemplate _sheet;
    private readonly string _printerName;
    private readonly AppSettings _settings;

    public QslSheetTemplate Result => _sheet;

    private NumericUpDown _numCols = null!, _numRows = null!;
    private NumericUpDown _numPageW = null!, _numPageH = null!;
    private NumericUpDown _numMarginL = null!, _numMarginT = null!;
    private NumericUpDown _numLabelW = null!, _numLabelH = null!;
    private NumericUpDown _numSpaceX = null!, _numSpaceY = null!, _numCorner = null!;
    private NumericUpDown _numCalX = null!, _numCalY = null!;
    private TextBox _txtName = null!, _txtArticle = null!;
    private ComboBox _cboShape = null!;
    private CheckBox _chkFlip = null!;
    private CheckBox _chkEdges = null!;
    private Label _lblEdges = null!, _lblEdgeWarn = null!;
    /// <summary>
    /// Null until the Edges property reads the driver for the first time, then reused for the rest
    /// of the dialog's life.
    /// </summary>
    private PrinterEdges? _edges;
    private Label _lblDerived = null!, _lblFit = null!, _lblFootprint = null!, _lblInfo = null!;
    private SheetPreview _preview = null!;
    /// <summary>
    /// While true, Apply and the text handlers ignore control events, so setting values from code
    /// does not write back into the template.
    /// </summary>
    private bool _loading;

    /// <summary>
    /// Delays are in milliseconds. This ToolTip is not in a components container, so Dispose
    /// releases it explicitly.
    /// </summary>
    private readonly ToolTip _tips = new()
    {
        AutoPopDelay = 12000,
        InitialDelay = 400,
        ReshowDelay = 200
    };

    public SheetLayoutForm(QslSheetTemplate sheet, string printerName, AppSettings settings)
    {
        // The serialize-then-deserialize round trip gives a copy that shares no references with
        // the caller's template. Only members that Json.NET serializes survive it.
        _sheet = JsonConvert.DeserializeObject<QslSheetTemplate>(JsonConvert.SerializeObject(sheet))!;
        _printerName = printerName;
        _settings = settings;
        // Order matters: the controls must exist before FillValues assigns them, and FillValues
        // computes the derived labels before the first preview is rendered.
        BuildUi();
        UI.Apply(this);
        FillValues();
        RenderPreview();
    }

    private void BuildUi()
    {
        // A local factory for spinners. Min and max are also the bounds that Clamp later enforces
        // when values are set from code.
        NumericUpDown Num(int x, int y, int w, decimal min, decimal max, int dec, decimal inc) => new()
        { Location = new Point(x, y), Width = w, Minimum = min, Maximum = max, DecimalPlaces = dec, Increment = inc };

        SuspendLayout();
        // The pixel coordinates below are designed at 96 DPI. Dpi mode rescales them on high-DPI
        // screens.
        AutoScaleDimensions = new SizeF(96F, 96F);
        AutoScaleMode = AutoScaleMode.Dpi;
        Text = "Sheet layout";
        Icon = UI.AppIcon;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(960, 660);
        Font = new Font("Arial", 9f);

        var bottom = new Panel { Dock = DockStyle.Bottom, Height = 42 };
        var btnOk = new Button { Text = "OK", Size = new Size(88, 28), DialogResult = DialogResult.OK, BackColor = Color.LimeGreen };
        var btnCancel = new Button { Text = "Cancel", Size = new Size(88, 28), DialogResult = DialogResult.Cancel };
        _lblInfo = new Label { Location = new Point(10, 12), Size = new Size(560, 20), ForeColor = SystemColors.GrayText };
        // Buttons pinned to the right edge so they never collapse onto the info text when the
        // dialog gets narrow.
        void BottomResize(object? s, EventArgs e)
        {
            // Margins are converted from logical to device pixels, so the gap stays the same
            // visual size at any DPI.
            int m = this.LogicalToDeviceUnits(10), gap = this.LogicalToDeviceUnits(8), y = this.LogicalToDeviceUnits(7);
            btnCancel.Location = new Point(bottom.ClientSize.Width - btnCancel.Width - m, y);
            btnOk.Location = new Point(btnCancel.Left - btnOk.Width - gap, y);
        }
        bottom.Resize += BottomResize;
        bottom.Controls.AddRange(new Control[] { _lblInfo, btnOk, btnCancel });
        AcceptButton = btnOk;
        CancelButton = btnCancel;

        var preview = new Panel { Dock = DockStyle.Fill, BackColor = Color.FromArgb(232, 232, 235) };
        _preview = new SheetPreview { Dock = DockStyle.Fill };
        preview.Controls.Add(_preview);

        var left = new Panel { Dock = DockStyle.Left, Width = 476, Padding = new Padding(8), AutoScroll = true };
        var y = 6;

        var info = new GroupBox { Text = "Description", Location = new Point(6, y), Size = new Size(450, 46) };
        info.Controls.Add(Label("Name:", 10, 16, 46));
        _txtName = new TextBox { Location = new Point(58, 16), Width = 150, Font = new Font("Arial", 9f) };
        // The name and article code do not affect geometry, so they go straight into the copy with
        // no recompute or re-render.
        _txtName.TextChanged += delegate { if (!_loading) _sheet.Name = _txtName.Text; };
        info.Controls.Add(_txtName);
        info.Controls.Add(Label("Article code:", 218, 16, 76));
        _txtArticle = new TextBox { Location = new Point(296, 16), Width = 140, Font = new Font("Arial", 9f) };
        _txtArticle.TextChanged += delegate { if (!_loading) _sheet.ArticleCode = _txtArticle.Text; };
        info.Controls.Add(_txtArticle);
        left.Controls.Add(info);
        y += 54;

        // The doubled ampersand shows a single "&" instead of being read as a mnemonic marker.
        var grid = new GroupBox { Text = "Page && grid", Location = new Point(6, y), Size = new Size(450, 278) };
        grid.Controls.Add(Label("horizontal", 142, 18, 96, ContentAlignment.MiddleCenter));
        grid.Controls.Add(Label("vertical", 250, 18, 96, ContentAlignment.MiddleCenter));
        var row = 42;

        grid.Controls.Add(Label("Number of labels:", 10, row, 128));
        _numCols = Num(142, row, 96, 1, 50, 0, 1);
        _numRows = Num(250, row, 96, 1, 50, 0, 1);
        // Each grid spinner has no decimals, so the cast to int loses nothing. The range is 1 to
        // 50.
        _numCols.ValueChanged += delegate { Apply(t => t.Columns = (int)_numCols.Value); };
        _numRows.ValueChanged += delegate { Apply(t => t.Rows = (int)_numRows.Value); };
        grid.Controls.AddRange(new Control[] { _numCols, _numRows });
        row += 28;

        grid.Controls.Add(Label("Page size (mm):", 10, row, 128));
        _numPageW = Num(142, row, 96, 10, 2000, 1, 1);
        _numPageH = Num(250, row, 96, 10, 2000, 1, 1);
        // Page size uses one decimal and 1 mm steps. The decimal value is narrowed to the
        // template's float.
        _numPageW.ValueChanged += delegate { Apply(t => t.PageWmm = (float)_numPageW.Value); };
        _numPageH.ValueChanged += delegate { Apply(t => t.PageHmm = (float)_numPageH.Value); };
        // Swapping the two numbers is how a portrait sheet comes out of one that was set up as
        // landscape (or back) without retyping anything.
        var btnSwap = new Button { Text = "⇄", Location = new Point(352, row - 1), Width = 32, Height = 25 };
        // SwapPage updates both spinners itself, so the preview renders once rather than once per
        // spinner.
        btnSwap.Click += delegate { SwapPage(); };
        grid.Controls.AddRange(new Control[] { _numPageW, _numPageH, btnSwap });
        _tips.Tip(btnSwap, "Swap width and height — this is the whole orientation choice: 297 × 210 is landscape, 210 × 297 is portrait.");
        row += 28;

        grid.Controls.Add(Label("Page margin (mm):", 10, row, 128));
        // Margins and label sizes step by 0.5 mm with one decimal place. The same precision is
        // used when CenterLabels rounds its margins.
        _numMarginL = Num(142, row, 96, 0, 500, 1, 0.5M);
        _numMarginT = Num(250, row, 96, 0, 500, 1, 0.5M);
        _numMarginL.ValueChanged += delegate { Apply(t => t.MarginLeftMm = (float)_numMarginL.Value); };
        _numMarginT.ValueChanged += delegate { Apply(t => t.MarginTopMm = (float)_numMarginT.Value); };
        var btnCenter = new Button { Text = "Center Labels", Location = new Point(348, row - 1), Width = 98, Height = 25 };
        btnCenter.Click += delegate { CenterLabels(); };
        grid.Controls.AddRange(new Control[] { _numMarginL, _numMarginT, btnCenter });
        _tips.Tip(btnCenter, "Center all labels on the page: sets the margins so the grid sits in the middle, overriding the current margins.");
        row += 28;

        grid.Controls.Add(Label("Label size (mm):", 10, row, 128));
        _numLabelW = Num(142, row, 96, 1, 500, 1, 0.5M);
        _numLabelH = Num(250, row, 96, 1, 500, 1, 0.5M);
        _numLabelW.ValueChanged += delegate { Apply(t => t.LabelWmm = (float)_numLabelW.Value); };
        _numLabelH.ValueChanged += delegate { Apply(t => t.LabelHmm = (float)_numLabelH.Value); };
        grid.Controls.AddRange(new Control[] { _numLabelW, _numLabelH });
        row += 28;

        grid.Controls.Add(Label("Label spacing (mm):", 10, row, 128));
        _numSpaceX = Num(142, row, 96, 0, 200, 1, 0.5M);
        _numSpaceY = Num(250, row, 96, 0, 200, 1, 0.5M);
        _numSpaceX.ValueChanged += delegate { Apply(t => t.SpacingXmm = (float)_numSpaceX.Value); };
        _numSpaceY.ValueChanged += delegate { Apply(t => t.SpacingYmm = (float)_numSpaceY.Value); };
        grid.Controls.AddRange(new Control[] { _numSpaceX, _numSpaceY });
        _tips.Tip(_numSpaceX, "Gap between two labels — what you measure with a ruler. The pitch (centre to centre) is shown below.");
        row += 30;

        // Filled by UpdateDerived with the pitch and the space left over after the grid.
        _lblDerived = Label("", 10, row, 426);
        _lblDerived.ForeColor = SystemColors.GrayText;
        grid.Controls.Add(_lblDerived);
        _tips.Tip(_lblDerived, "Pitch is centre to centre. What is left over should come out close to the margin on a factory sheet, because those are laid out symmetrically — a very different number usually means a measurement was typed in wrong.");
        row += 24;

        // Filled by UpdateDerived. It turns red when the grid overruns the page.
        _lblFit = Label("", 10, row, 300);
        grid.Controls.Add(_lblFit);
        var btnFill = new Button { Text = "Fill page", Location = new Point(320, row - 1), Width = 116, Height = 25 };
        btnFill.Click += delegate { FillPage(); };
        grid.Controls.Add(btnFill);
        _tips.Tip(btnFill, "Work out how many columns and rows fit with the current margins, label size and spacing.");
        row += 30;

        grid.Controls.Add(Label("Label shape:", 10, row, 128));
        _cboShape = new ComboBox { Location = new Point(142, row), Width = 140, DropDownStyle = ComboBoxStyle.DropDownList };
        _cboShape.Items.AddRange(new object[] { "Rectangle", "Rounded rectangle" });
        // Item order must match the SheetLabelShape values: index 0 is Rectangle and index 1 is
        // Rounded rectangle. FillValues sets the index from the enum, so an enum value with no
        // matching item would make the ComboBox throw.
        _cboShape.SelectedIndexChanged += delegate { Apply(t => t.Shape = (SheetLabelShape)_cboShape.SelectedIndex); };
        grid.Controls.Add(_cboShape);
        grid.Controls.Add(Label("Radius:", 290, row, 52));
        _numCorner = Num(344, row, 60, 0, 30, 1, 0.5M);
        _numCorner.ValueChanged += delegate { Apply(t => t.RoundCornersMm = (float)_numCorner.Value); };
        grid.Controls.Add(_numCorner);
        grid.Controls.Add(Label("mm", 408, row, 30));
        left.Controls.Add(grid);
        y += 286;

        var feed = new GroupBox { Text = "Feed", Location = new Point(6, y), Size = new Size(450, 76) };
        _chkFlip = new CheckBox { Text = "Flip 180° (other short edge first)", Location = new Point(10, 20), AutoSize = true };
        // Flipping does not change any measured geometry here, but it still goes through Apply so
        // the rendered preview reflects it.
        _chkFlip.CheckedChanged += delegate { Apply(t => t.FlipFeed = _chkFlip.Checked); };
        feed.Controls.Add(_chkFlip);
        _tips.Tip(_chkFlip, "Both short edges can go in first, and the two put label 1 in opposite corners of the sheet. Tick this if the print lands at the wrong end.");
        _lblFootprint = Label("", 10, 48, 430);
        feed.Controls.Add(_lblFootprint);
        _tips.Tip(_lblFootprint, "A sheet always enters the printer short side first, so the page size decides how it is fed — there is nothing to set.");
        left.Controls.Add(feed);
        y += 84;

        var edges = new GroupBox { Text = "Printer margin", Location = new Point(6, y), Size = new Size(450, 92) };
        _chkEdges = new CheckBox
        {
            Text = "Show the unprintable border in the preview",
            Location = new Point(10, 18),
            AutoSize = true,
            Checked = _settings.GetBool("qsl_sheet", "show_printer_margin", true)
        };
        // The setting is saved on every toggle. Only the edge display is refreshed, because the
        // template itself is unchanged.
        _chkEdges.CheckedChanged += delegate
        {
            _settings.Set("qsl_sheet", "show_printer_margin", _chkEdges.Checked);
            _settings.Save();
            UpdateEdgeInfo(_sheet);
        };
        edges.Controls.Add(_chkEdges);
        _tips.Tip(_chkEdges, "Every printer needs to grip the sheet, so it cannot print right up to the edge. The red hatching shows where nothing will come out — read from this printer's driver.");
        _lblEdges = Label("", 10, 42, 430);
        _lblEdges.ForeColor = SystemColors.GrayText;
        edges.Controls.Add(_lblEdges);
        _lblEdgeWarn = Label("", 10, 64, 430);
        _lblEdgeWarn.ForeColor = Color.Firebrick;
        edges.Controls.Add(_lblEdgeWarn);
        left.Controls.Add(edges);
        y += 100;

        var cal = new GroupBox { Text = "Calibration", Location = new Point(6, y), Size = new Size(450, 52) };
        cal.Controls.Add(Label("Offset X", 10, 18, 56));
        // Calibration offsets can be negative, from -50 to 50 mm in 0.5 mm steps, to shift the
        // print either way.
        _numCalX = Num(70, 18, 62, -50, 50, 1, 0.5M);
        _numCalX.ValueChanged += delegate { Apply(t => t.CalXmm = (float)_numCalX.Value); };
        cal.Controls.Add(_numCalX);
        cal.Controls.Add(Label("Offset Y", 144, 18, 56));
        _numCalY = Num(204, 18, 62, -50, 50, 1, 0.5M);
        _numCalY.ValueChanged += delegate { Apply(t => t.CalYmm = (float)_numCalY.Value); };
        cal.Controls.Add(_numCalY);
        var btnTestPrint = new Button { Text = "Print test sheet", Location = new Point(300, 17), Width = 136, Height = 25 };
        btnTestPrint.Click += delegate { PrintTestSheet(); };
        cal.Controls.Add(btnTestPrint);
        _tips.Tip(btnTestPrint, "Print the grid only, on plain paper. Lay it on a real label sheet: a margin error shifts everything evenly, a pitch error grows towards the bottom right.");
        left.Controls.Add(cal);

        // Minimum size from the measured content: a fixed MinimumSize smaller than the content
        // would crop it.
        int contentBottom = cal.Bottom + 6;
        void FitWidth(object? s, EventArgs e)
        {
            // Runs at Load, after DPI scaling has been applied, so the group-box and panel
            // measurements are in real device pixels.
            foreach (Control c in left.Controls)
                if (c is GroupBox gb) RowSpacing.FixAndGrow(gb, 4);
            RowSpacing.Fix(left, 8);
            // Widen the panel to its content plus padding so the group boxes don't hug the
            // window border.
            int contentW = left.Controls.Cast<Control>().Max(c => c.Right) + left.Padding.Right + this.LogicalToDeviceUnits(6);
            // The panel is only ever widened, never narrowed below its designed width.
            if (contentW > left.Width) left.Width = contentW;
            contentBottom = left.Controls.Cast<Control>().Max(c => c.Bottom) + this.LogicalToDeviceUnits(6);
        }
        void FitHeight(object? s, EventArgs e)
        {
            // The difference between the outer size and the client size is the title bar and the
            // borders.
            int nonClient = Height - ClientSize.Height, nonClientW = Width - ClientSize.Width;
            // Needed outer height: for example, content bottom 600, padding 16, button strip 42
            // and non-client 39 give 697 px.
            int want = contentBottom + left.Padding.Vertical + bottom.Height + nonClient;
            int avail = Screen.FromControl(this).WorkingArea.Height;
            // Capped at the screen's working area, so a tall form never demands more than the
            // screen. The left panel scrolls instead.
            int minH = Math.Min(want, avail);
            // The minimum width keeps at least 300 logical pixels for the preview beside the
            // settings panel.
            MinimumSize = new Size(left.Width + this.LogicalToDeviceUnits(300) + nonClientW, minH);
            // The form only grows to meet the minimum. A form that is already taller keeps its
            // height.
            Height = Math.Max(Height, minH);
        }

        // The Fill panel is added first and the docked edges after it, so the bottom strip and the
        // left panel are laid out before the preview takes the remaining space.
        Controls.Add(preview);
        Controls.Add(left);
        Controls.Add(bottom);
        // Places the buttons now, because Resize only fires when the strip's size later changes.
        BottomResize(null, EventArgs.Empty);
        // Load handlers run in subscription order, so the width and contentBottom are settled
        // before FitHeight uses them.
        Load += FitWidth;
        Load += FitHeight;
        ResumeLayout(true);
    }

    /// <summary>
    /// Every geometry control routes through here: change one field, then recompute the text and
    /// preview. It does nothing while _loading is set.
    /// </summary>
    private void Apply(Action<QslSheetTemplate> change)
    {
        if (_loading) return;
        change(_sheet);
        UpdateDerived();
        RenderPreview();
    }

    /// <summary>
    /// Setting NumericUpDown.Value outside Minimum..Maximum throws, so values from code are clamped
    /// first. A page width of 2500 shows as 2000, while the template keeps 2500 until the user
    /// edits that spinner.
    /// </summary>
    private static decimal Clamp(NumericUpDown n, decimal v) => Math.Clamp(v, n.Minimum, n.Maximum);

    private void FillValues()
    {
        // Suppresses the handlers, so clamped display values do not overwrite the template's own
        // numbers.
        _loading = true;
        _txtName.Text = _sheet.Name;
        _txtArticle.Text = _sheet.ArticleCode;
        _numCols.Value = Clamp(_numCols, _sheet.Columns);
        _numRows.Value = Clamp(_numRows, _sheet.Rows);
        _numPageW.Value = Clamp(_numPageW, (decimal)_sheet.PageWmm);
        _numPageH.Value = Clamp(_numPageH, (decimal)_sheet.PageHmm);
        _numMarginL.Value = Clamp(_numMarginL, (decimal)_sheet.MarginLeftMm);
        _numMarginT.Value = Clamp(_numMarginT, (decimal)_sheet.MarginTopMm);
        _numLabelW.Value = Clamp(_numLabelW, (decimal)_sheet.LabelWmm);
        _numLabelH.Value = Clamp(_numLabelH, (decimal)_sheet.LabelHmm);
        _numSpaceX.Value = Clamp(_numSpaceX, (decimal)_sheet.SpacingXmm);
        _numSpaceY.Value = Clamp(_numSpaceY, (decimal)_sheet.SpacingYmm);
        _numCorner.Value = Clamp(_numCorner, (decimal)_sheet.RoundCornersMm);
        _numCalX.Value = Clamp(_numCalX, (decimal)_sheet.CalXmm);
        _numCalY.Value = Clamp(_numCalY, (decimal)_sheet.CalYmm);
        _cboShape.SelectedIndex = (int)_sheet.Shape;
        _chkFlip.Checked = _sheet.FlipFeed;
        _loading = false;
        // Called explicitly because Apply was skipped for every assignment above.
        UpdateDerived();
    }

    private void UpdateDerived()
    {
        var t = _sheet;
        // The signed space left on the right and bottom after the grid. A negative value means the
        // grid runs past the page.
        var lx = QslSheetGeometry.RemainderXmm(t);
        var ly = QslSheetGeometry.RemainderYmm(t);
        _lblDerived.Text = $"Pitch {QslSheetGeometry.PitchX(t):0.#} × {QslSheetGeometry.PitchY(t):0.#} mm" +
                           $"      left over {lx:0.#} × {ly:0.#} mm";
        bool fits = QslSheetGeometry.FitsOnPage(t);
        _lblFit.Text = fits
            ? $"{t.Columns} × {t.Rows} = {QslSheetGeometry.CellCount(t)} labels fit on this sheet"
            : $"Grid runs {Math.Max(0f, -lx):0.#} mm off the right and {Math.Max(0f, -ly):0.#} mm off the bottom";
        _lblFit.ForeColor = fits ? Color.FromArgb(20, 110, 20) : Color.Firebrick;

        var fp = QslSheetGeometry.Footprint(t);
        _lblFootprint.Text = $"Feeds short side first ({QslSheetGeometry.FeedEdgeMm(t):0.#} mm) — " +
                             $"needs paper of {fp.Width:0.#} × {fp.Height:0.#} mm";
        // Refreshed on every geometry change, because the overlap warning depends on the margins
        // and remainders.
        UpdateEdgeInfo(t);
    }

    /// <summary>
    /// Read once, using the template's paper name, which this form never edits, and then cached.
    /// </summary>
    private PrinterEdges Edges => _edges ??= PrinterEdge.Read(_printerName, _sheet.PaperName);

    private void UpdateEdgeInfo(QslSheetTemplate t)
    {
        var e = Edges;
        // The checkbox is disabled when the driver reports no border, since there would be nothing
        // to show.
        _chkEdges.Enabled = e.Any;
        if (!e.Any)
        {
            _lblEdges.Text = "This printer reports no unprintable border.";
            _lblEdgeWarn.Text = "";
            _preview.Edges = PrinterEdges.None;
            _preview.Invalidate();
            return;
        }
        _lblEdges.Text = $"Unprintable:  left {e.Left:0.#} · top {e.Top:0.#} · " +
                         $"right {e.Right:0.#} · bottom {e.Bottom:0.#} mm";

        // How far the grid reaches into the dead margin, per edge. Zero or negative means the
        // labels clear it and nothing will be cut off.
        float toLeft = e.Left - t.MarginLeftMm;
        // Example: a driver left edge of 4.2 mm and a left margin of 3 mm give 1.2, reported as
        // "left 1.2".
        float toTop = e.Top - t.MarginTopMm;
        // The right and bottom edges are compared against the space left after the grid, not
        // against a margin field.
        float toRight = e.Right - QslSheetGeometry.RemainderXmm(t);
        float toBottom = e.Bottom - QslSheetGeometry.RemainderYmm(t);
        var overlaps = new List<string>();
        // Overlaps under 0.05 mm are ignored, since the one-decimal format would mostly show them
        // as 0.
        if (toLeft > 0.05f) overlaps.Add($"left {toLeft:0.#}");
        if (toTop > 0.05f) overlaps.Add($"top {toTop:0.#}");
        if (toRight > 0.05f) overlaps.Add($"right {toRight:0.#}");
        if (toBottom > 0.05f) overlaps.Add($"bottom {toBottom:0.#}");
        _lblEdgeWarn.Text = overlaps.Count == 0
            ? ""
            : "⚠  Labels run into it: " + string.Join(" · ", overlaps) + " mm is lost";

        // The warning text always shows, but the hatching is drawn only while the checkbox is
        // ticked.
        _preview.Edges = _chkEdges.Checked ? e : PrinterEdges.None;
        _preview.Invalidate();
    }

    // Portrait/landscape is just the two page dimensions trading places; the grid, margins and
    // pitch stay where they were.
    private void SwapPage()
    {
        var t = _sheet;
        (t.PageWmm, t.PageHmm) = (_sheet.PageHmm, _sheet.PageWmm);
        // Guarded so the two spinner handlers do not re-apply the values. The template keeps the
        // exact swapped numbers even where a spinner clamps them.
        _loading = true;
        _numPageW.Value = Clamp(_numPageW, (decimal)_sheet.PageWmm);
        _numPageH.Value = Clamp(_numPageH, (decimal)_sheet.PageHmm);
        _loading = false;
        UpdateDerived();
        RenderPreview();
    }

    private void FillPage()
    {
        var (cols, rows) = QslSheetGeometry.MaxFit(_sheet);
        // A result of zero or less in either direction means not even one label fits with the
        // current margins.
        if (cols <= 0 || rows <= 0)
        {
            _lblInfo.Text = "A label that size does not fit on this page.";
            return;
        }
        _sheet.Columns = cols;
        _sheet.Rows = rows;
        _loading = true;
        // The template takes MaxFit's counts unclamped. If 60 columns fit, the template stores 60
        // while the spinner shows its maximum of 50.
        _numCols.Value = Clamp(_numCols, cols);
        _numRows.Value = Clamp(_numRows, rows);
        _loading = false;
        _lblInfo.Text = $"{cols} × {rows} labels fit with these margins.";
        UpdateDerived();
        RenderPreview();
    }

    // Centre the label grid on the page by setting the margins.
    private void CenterLabels()
    {
        var t = _sheet;
        // Grid width is n labels plus n-1 gaps. For example, 2 columns of 70 mm with 5 mm spacing
        // give 145 mm.
        float gridW = t.Columns <= 0 ? 0 : t.Columns * t.LabelWmm + (t.Columns - 1) * t.SpacingXmm;
        float gridH = t.Rows <= 0 ? 0 : t.Rows * t.LabelHmm + (t.Rows - 1) * t.SpacingYmm;
        // Half of what is left becomes the margin: (210 - 145) / 2 = 32.5 mm. It is floored at 0
        // when the grid is wider than the page and rounded to the spinners' single decimal.
        float ml = (float)Math.Round(Math.Max(0f, (t.PageWmm - gridW) / 2f), 1);
        float mt = (float)Math.Round(Math.Max(0f, (t.PageHmm - gridH) / 2f), 1);
        t.MarginLeftMm = ml;
        t.MarginTopMm = mt;
        _loading = true;
        _numMarginL.Value = Clamp(_numMarginL, (decimal)ml);
        _numMarginT.Value = Clamp(_numMarginT, (decimal)mt);
        _loading = false;
        _lblInfo.Text = $"Labels centred — margins set to {ml:0.#} × {mt:0.#} mm.";
        UpdateDerived();
        RenderPreview();
    }

    private void PrintTestSheet()
    {
        // A test print needs a target printer, so it stops here with a status message instead of
        // opening the confirmation.
        if (string.IsNullOrEmpty(_printerName))
        {
            _lblInfo.Text = "No printer selected.";
            return;
        }
        // The print proceeds only when the confirmation returns true.
        if (!PrintNotice.Confirm(this, "Print test sheet",
                "A test sheet is about to be printed on plain paper.",
                _printerName, _sheet.PaperName, _sheet.PaperSource,
                "It prints the label grid with the cell numbers and the feed arrow — no QSO data.\r\n" +
                "Hold it against a real label sheet to check the fit, then correct the difference with\r\n" +
                "the offset X / Y."))
        {
            _lblInfo.Text = "Test print cancelled.";
            return;
        }
        try
        {
            // Failures are logged and shown in a message box, and the dialog stays open so the
            // user can adjust and retry.
            QslSheetPrinter.PrintTestSheet(_sheet, _settings, _printerName);
            _lblInfo.Text = "Test sheet sent — lay it on a real label sheet and adjust the offset.";
        }
        catch (Exception ex)
        {
            AppLogger.App.Exception("QSL sheet test print", ex);
            MessageBox.Show(this, ex.Message, "Test print failed", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>One page of the current design, rendered with no data.</summary>
    private void RenderPreview()
    {
        // The page size is pushed to the panel before the image, so OnPaint scales the bitmap to
        // the template's aspect ratio.
        _preview.PageWmm = _sheet.PageWmm;
        _preview.PageHmm = _sheet.PageHmm;
        try
        {
            // SetImage disposes the previous bitmap and takes ownership of this one. If rendering
            // throws, the exception is only logged and the old image stays on screen.
            _preview.SetImage(QslSheetPrinter.RenderPreview(_sheet, null, new List<QslLabelUnit>(), _settings, 0, 150));
        }
        catch (Exception ex)
        {
            AppLogger.App.Exception("Sheet layout preview", ex);
        }
    }

    protected override void Dispose(bool disposing)
    {
        // SetImage(null) disposes the current bitmap. The tooltip component is released here
        // because nothing else owns it.
        if (disposing) { _preview?.SetImage(null); _tips?.Dispose(); }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Fixed-height, non-autosizing label, so long text is cut at the given width instead of
    /// pushing other controls aside.
    /// </summary>
    internal static Label Label(string t, int x, int y, int w, ContentAlignment a = ContentAlignment.MiddleLeft) => new()
    { Text = t, Location = new Point(x, y), Width = w, Height = 23, AutoSize = false, TextAlign = a };

    /// <summary>
    /// White page on grey, with the printer's unprintable margin hatched in red so the operator
    /// sees where labels cannot print.
    /// </summary>
    private sealed class SheetPreview : Panel
    {
        /// <summary>
        /// Owned by this panel: replaced through SetImage and disposed with the panel.
        /// </summary>
        private Bitmap? _img;
        /// <summary>
        /// Page size in millimetres, used only to work out the drawing scale and the caption. The
        /// defaults hold until the form sets them.
        /// </summary>
        public float PageWmm = 210f, PageHmm = 297f;
        public PrinterEdges Edges = PrinterEdges.None;

        public SheetPreview()
        {
            // Double buffering prevents flicker, and ResizeRedraw repaints the whole panel when it
            // resizes, so the page re-centres.
            DoubleBuffered = true;
            ResizeRedraw = true;
            BackColor = Color.FromArgb(232, 232, 235);
        }

        public void SetImage(Bitmap? b) { _img?.Dispose(); _img = b; Invalidate(); }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            var g = e.Graphics;
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            // A strip at the bottom is reserved for the size caption, made taller when the red
            // legend line is also needed.
            int reserve = Edges.Any ? 40 : 22;
            var area = new Rectangle(12, 12, ClientSize.Width - 24, ClientSize.Height - 24 - reserve);
            // Nothing is drawn when the panel is too small or the page size is not positive, which
            // would otherwise give a zero or infinite scale.
            if (area.Width <= 4 || area.Height <= 4 || PageWmm <= 0 || PageHmm <= 0) return;
            // Pixels per millimetre that fit the whole page. For example, a 600 × 500 area with a
            // 210 × 297 page gives min(2.857, 1.684) = 1.684, so the page is drawn at about 353.6
            // × 500 px.
            float scale = Math.Min(area.Width / PageWmm, area.Height / PageHmm);
            float w = PageWmm * scale, h = PageHmm * scale;
            // Centred in the area along whichever axis has space to spare.
            var rect = new RectangleF(area.X + (area.Width - w) / 2f, area.Y + (area.Height - h) / 2f, w, h);

            // A translucent copy offset 3 px down and to the right acts as a drop shadow.
            using (var sh = new SolidBrush(Color.FromArgb(45, 0, 0, 0)))
                g.FillRectangle(sh, rect.X + 3, rect.Y + 3, rect.Width, rect.Height);
            using (var wb = new SolidBrush(Color.White)) g.FillRectangle(wb, rect);
            // The rendered bitmap is stretched into the page rectangle, so its pixel size does not
            // matter, only its proportions.
            if (_img != null) g.DrawImage(_img, rect);
            using (var border = new Pen(Color.FromArgb(150, 150, 150)))
                g.DrawRectangle(border, rect.X, rect.Y, rect.Width, rect.Height);
            // Drawn after the image and border, so the hatching sits on top of the labels it
            // covers.
            DrawUnprintable(g, rect, scale);

            string size = $"{PageWmm:0.#} × {PageHmm:0.#} mm";
            using var f = new Font("Arial", 8f);
            var sz = g.MeasureString(size, f);
            // The caption is centred horizontally, just below the drawing area inside the reserved
            // strip.
            g.DrawString(size, f, Brushes.DimGray, (ClientSize.Width - sz.Width) / 2f, ClientSize.Height - reserve + 3);
            if (Edges.Any) DrawDeadLegend(g, ClientSize.Width, ClientSize.Height - reserve + 21);
        }

        private static void DrawDeadLegend(Graphics g, int clientW, float y)
        {
            using var font = new Font("Arial", 8f, FontStyle.Bold);
            const string text = "red = NON-PRINTABLE by this printer";
            var sz = g.MeasureString(text, font);
            const float sw = 12f, gap = 5f;
            // Centres the swatch, the gap and the text as one unit.
            float x = (clientW - (sz.Width + sw + gap)) / 2f;
            using (var fill = new SolidBrush(Color.FromArgb(60, 210, 0, 0)))
                g.FillRectangle(fill, x, y + 2, sw, 10);
            using (var edge = new Pen(Color.FromArgb(190, 200, 0, 0)) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dash })
                g.DrawRectangle(edge, x, y + 2, sw, 10);
            using var tb = new SolidBrush(Color.FromArgb(170, 40, 40));
            g.DrawString(text, font, tb, x + sw + gap, y);
        }

        private void DrawUnprintable(Graphics g, RectangleF page, float scale)
        {
            var e = Edges;
            if (!e.Any) return;
            // Millimetre edges are converted to pixels with the same scale as the page.
            float l = e.Left * scale, t = e.Top * scale, r = e.Right * scale, b = e.Bottom * scale;
            // The top and bottom bands run the full width. The side bands fill only the height
            // between them, so the translucent corners are not painted twice and darkened.
            var bands = new[]
            {
                new RectangleF(page.X, page.Y, page.Width, t),
                new RectangleF(page.X, page.Bottom - b, page.Width, b),
                new RectangleF(page.X, page.Y + t, l, page.Height - t - b),
                new RectangleF(page.Right - r, page.Y + t, r, page.Height - t - b)
            };
            using var hatch = new System.Drawing.Drawing2D.HatchBrush(System.Drawing.Drawing2D.HatchStyle.ForwardDiagonal,
                Color.FromArgb(120, 200, 0, 0), Color.FromArgb(28, 220, 0, 0));
            foreach (var band in bands)
                if (band.Width > 0.4f && band.Height > 0.4f) g.FillRectangle(hatch, band);
            using var edge = new Pen(Color.FromArgb(170, 200, 0, 0)) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dash };
            // A dashed outline marks the printable area inside the bands. Each side is at least 1
            // px, so very large edges still give a valid rectangle.
            g.DrawRectangle(edge, page.X + l, page.Y + t, Math.Max(1, page.Width - l - r), Math.Max(1, page.Height - t - b));
        }

        protected override void Dispose(bool disposing)
        {
            // Releases the last bitmap that SetImage handed over.
            if (disposing) _img?.Dispose();
            base.Dispose(disposing);
        }
    }
}
