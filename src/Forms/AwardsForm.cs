/*
 * Computes every catalog award over the open logbook's QSOs and shows, for the award picked in the
 * left list, a grid of its references with worked and confirmed status per column. ComputeAll
 * rebuilds the band list, filters the records by band and mode, runs AwardEngine.Compute once per
 * catalog award into _results, refills the list and calls ShowAward. ShowAward picks the hunter or
 * activator definition, rebuilds the confirmation-source check boxes and the region picker, and
 * FillGrid then draws columns, rows and the summary from _current. _full holds the result for the
 * shown definition and _current is either it or a region-restricted recompute made by ApplyRegion.
 * The _filling flag is raised while controls are refilled in code, so their change handlers skip
 * recomputing or redrawing halfway through.
 */
using ShackAssistant.Helpers;
using ShackAssistant.Helpers.Awards;
using ShackAssistant.Models;

namespace ShackAssistant.Forms;

// Overview of the awards reached from the open logbook: per award, what was
// worked and confirmed and what is still needed.
public sealed class AwardsForm : Form
{
    /// <summary>
    /// Item 0 of the band and mode boxes; selected index 0 means no filter, which Filtered and
    /// FilteredRecords test by index rather than by text.
    /// </summary>
    private const string AllBands = "All bands";
    private const string AllModes = "All modes";
    /// <summary>
    /// Extra band item matched through AwardCatalog.IsSat rather than by band name, and matched to
    /// the award column with Id "SAT".
    /// </summary>
    private const string SatBand = "Satellite";
    /// <summary>
    /// Green for confirmed cells, and also for worked cells of awards with a CreditNote, where a
    /// worked QSO already counts.
    /// </summary>
    private static readonly Color ConfirmedBack = Color.FromArgb(198, 239, 206);
    /// <summary>
    /// Yellow for cells that are worked but not confirmed through a counted source.
    /// </summary>
    private static readonly Color WorkedBack = Color.FromArgb(255, 235, 156);

    private readonly LogBook _logbook;
    private readonly AppSettings _settings;
    private readonly DxccHelper _dxcc;
    private ListBox _lstAwards;
    private Label _lblTitle;
    private Label _lblDesc;
    private Label _lblSummary;
    private FlowLayoutPanel _pnlSources;
    /// <summary>
    /// AutoPopDelay is in milliseconds, so the long source and cell tips stay up for 15 seconds.
    /// </summary>
    private readonly ToolTip _tip = new() { AutoPopDelay = 15000 };
    private ComboBox _cboShow;
    private ComboBox _cboView;
    private Label _lblView;
    private ComboBox _cboBand, _cboMode;
    private DataGridView _grid;
    private LinkLabel _lnkUnknown;
    /// <summary>
    /// Built afresh by each ComputeAll; SourcesChanged and ApplyRegion reuse it with the
    /// null-forgiving operator, so they rely on ComputeAll having run first.
    /// </summary>
    private AwardContext? _ctx;
    /// <summary>
    /// _full is the result for the definition being shown over the filtered records; _current is
    /// what the grid, tooltips and QSO lists read, and differs from _full only while a region is
    /// chosen.
    /// </summary>
    private AwardResult? _current, _full;
    private ComboBox _cboRegion;
    private Label _lblRegion;
    private ProgressBar _barRegion;
    /// <summary>
    /// Raised while code fills combo boxes, the award list or the source panel, so their handlers
    /// return early instead of recomputing.
    /// </summary>
    private bool _filling;
    /// <summary>
    /// Holds the local LayoutTop so FillGrid can lay the top panel out again after the summary text
    /// or the unknown-QSO link change its height.
    /// </summary>
    private Action? _layoutTop;
    /// <summary>
    /// Tells LayoutTop whether the unknown-QSO link takes space below the summary.
    /// </summary>
    private bool _unknownShown;
    /// <summary>
    /// Keyed by definition Id over AwardCatalog.All, so it also holds the activator results that
    /// ShowAward switches to without recomputing.
    /// </summary>
    private readonly Dictionary<string, AwardResult> _results = new();
    /// <summary>
    /// FillGrid sets it to 3 when the award has a RowNote column; Grid_ToolTip and ShowQsos
    /// subtract it to turn a grid column index into an award cell index.
    /// </summary>
    private int _lead = 2; // columns before the award cells: key, name

    public AwardsForm(LogBook logbook, string logbookName, AppSettings settings, DxccHelper dxcc)
    {
        _logbook = logbook;
        _settings = settings;
        _dxcc = dxcc;
        BuildUi(logbookName);
        UITheme.Apply(this);
        // The saved value carries the bounds and the DPI they were saved at; a Manual start
        // position stops the CenterParent set in BuildUi from overriding them.
        var saved = _settings.LoadWindowBounds("AwardsWindow");
        if (saved != null) StartPosition = FormStartPosition.Manual;
        // On Load the saved size is scaled by the DPI ratio (saved 1000 wide at 96 dpi, shown at
        // 144 dpi, gives 1500), the size is clamped between MinimumSize and the screen's working
        // area, and the position is clamped so the whole window lies inside it. Grid heights are
        // then set in device units and the first ComputeAll runs once the form is loading rather
        // than in the constructor.
        Load += (s, e) => { if (saved != null) { var (b, dpi) = saved.Value; if (dpi > 0 && dpi != this.DeviceDpi) { var k = (float)this.DeviceDpi / dpi; b = new Rectangle(b.X, b.Y, (int)(b.Width * k), (int)(b.Height * k)); } var wa = Screen.FromRectangle(b).WorkingArea; int w = Math.Max(MinimumSize.Width, Math.Min(b.Width, wa.Width)), h = Math.Max(MinimumSize.Height, Math.Min(b.Height, wa.Height)); Bounds = new Rectangle(Math.Max(wa.Left, Math.Min(b.X, wa.Right - w)), Math.Max(wa.Top, Math.Min(b.Y, wa.Bottom - h)), w, h); } _grid.RowTemplate.Height = this.LogicalToDeviceUnits(22); _grid.ColumnHeadersHeight = this.LogicalToDeviceUnits(38); ComputeAll(); };
        // Saved with the current DPI so the next Load can rescale the bounds.
        FormClosing += (s, e) => _settings.SaveWindowBounds("AwardsWindow", Bounds, this.DeviceDpi);
    }

    private void BuildUi(string logbookName)
    {
        // Layout is suspended while controls are created; the fixed locations in the initializers
        // below are replaced by LayoutTop.
        SuspendLayout();
        AutoScaleDimensions = new SizeF(96f, 96f);
        AutoScaleMode = AutoScaleMode.Dpi;
        Text = string.IsNullOrEmpty(logbookName) ? "Awards" : "Awards - " + logbookName;
        MinimumSize = new Size(900, 520);
        Size = new Size(1180, 720);
        StartPosition = FormStartPosition.CenterParent;
        Font = new Font("Arial", 9);

        _lstAwards = new ListBox
        {
            Dock = DockStyle.Left,
            Width = 250,
            IntegralHeight = false,
            Font = new Font("Consolas", 10),
            DrawMode = DrawMode.Normal,
        };
        // ComputeAll sets _filling while it refills the list and then calls ShowAward once itself,
        // so this handler only reacts to the user's picks.
        _lstAwards.SelectedIndexChanged += (s, e) => { if (!_filling) ShowAward(); };

        var body = new Panel { Dock = DockStyle.Fill, Padding = new Padding(8, 4, 8, 4) };
        // 132 is only a start height; LayoutTop sets the panel height to fit its content.
        var top = new Panel { Dock = DockStyle.Top, Height = 132 };
        _lblTitle = new Label { Location = new Point(0, 2), AutoSize = true, Font = new Font("Arial", 12, FontStyle.Bold) };
        _lblDesc = new Label { Location = new Point(0, 26), AutoSize = true, ForeColor = Color.DimGray };
        var lblSrc = new Label { Text = "Count confirmations from:", Location = new Point(0, 50), AutoSize = true };

        _pnlSources = new FlowLayoutPanel
        {
            Location = new Point(165, 45),
            Height = 26,
            Width = 400,
            WrapContents = false
        };

        var lblBand = new Label { Text = "Band:", AutoSize = true };
        // Holds only "All bands" until FillBands adds the bands found in the log.
        _cboBand = new ComboBox { Width = 110, DropDownStyle = ComboBoxStyle.DropDownList };
        _cboBand.Items.Add(AllBands);
        _cboBand.SelectedIndex = 0;
        var lblMode = new Label { Text = "Mode:", AutoSize = true };
        _cboMode = new ComboBox { Width = 100, DropDownStyle = ComboBoxStyle.DropDownList };
        _cboMode.Items.AddRange(new object[] { AllModes, "CW", "Phone", "Digital" });
        // Nothing is selected before this line, so a stored value that matches no item
        // (FilterChanged stores an empty string for all modes) leaves the index at -1, and the
        // next line falls back to All modes.
        _cboMode.SelectedItem = _settings.Get("awards", "filter_mode", AllModes);
        if (_cboMode.SelectedIndex < 0) { _cboMode.SelectedIndex = 0; }
        // Attached after the first selections are made, so building the form raises no
        // FilterChanged.
        _cboBand.SelectedIndexChanged += (s, e) => FilterChanged();
        _cboMode.SelectedIndexChanged += (s, e) => FilterChanged();
        _tip.SetToolTip(_cboBand, "Count only QSOs on this band.");
        _tip.SetToolTip(_cboMode, "Count only QSOs in this mode - with Band, e.g. 20m CW.");
        var lblShow = new Label { Text = "Show:", Location = new Point(0, 80), AutoSize = true };
        _cboShow = new ComboBox
        {
            Location = new Point(165, 76),
            Width = 190,
            DropDownStyle = ComboBoxStyle.DropDownList
        };
        // The index order matters: FillGrid reads 1 as not confirmed, 2 as worked but not
        // confirmed and 3 as not worked, judged on the main column's cell.
        _cboShow.Items.AddRange(new object[] { "All", "Needed (not confirmed)", "Worked, not confirmed", "Not worked" });
        _cboShow.SelectedIndex = 0;
        // Changing which rows show only redraws the grid; the results stay as computed.
        _cboShow.SelectedIndexChanged += (s, e) => { if (!_filling) FillGrid(); };
        _tip.SetToolTip(_cboShow, "Which rows to show, judged on the main column - with Band or Mode, that is the filter.");
        _lblView = new Label { Text = "View:", AutoSize = true };
        _cboView = new ComboBox { Width = 110, DropDownStyle = ComboBoxStyle.DropDownList };
        _cboView.Items.AddRange(new object[] { "Hunter", "Activator" });
        // Index 1 is Activator; any other stored text gives Hunter.
        _cboView.SelectedIndex = _settings.Get("awards", "view", "Hunter") == "Activator" ? 1 : 0;
        // No recompute is needed here, since ComputeAll already stored activator results in
        // _results; ShowAward just swaps to the other definition.
        _cboView.SelectedIndexChanged += (s, e) => { if (_filling) return; _settings.Set("awards", "view", (string)_cboView.SelectedItem); _settings.Save(); ShowAward(); };
        _tip.SetToolTip(_cboView, "Hunter: the references of the stations you worked. Activator: your own (My POTA, My WWFF, My SOTA).");
        _lblRegion = new Label { Text = "Region:", AutoSize = true };
        _cboRegion = new ComboBox { Width = 280, DropDownStyle = ComboBoxStyle.DropDownList, MaxDropDownItems = 25 };
        _cboRegion.SelectedIndexChanged += (s, e) => { if (!_filling) RegionChanged(); };
        _tip.SetToolTip(_cboRegion, "One country (POTA, WWFF), association (SOTA) or continent (IOTA): all its references, with what you still need.");
        // Hidden until ApplyRegion applies a chosen region.
        _barRegion = new ProgressBar { Width = 120, Height = 16, Visible = false };
        _lblSummary = new Label { Location = new Point(0, 106), AutoSize = true, Font = new Font("Arial", 9, FontStyle.Bold) };
        _lnkUnknown = new LinkLabel { AutoSize = true, Visible = false };
        // Lists the QSOs of the displayed result that lack the data the award needs, region
        // restriction included.
        _lnkUnknown.LinkClicked += (s, e) => { if (_current != null) ShowQsoList(_current.Unknown, "QSOs that miss what this award needs"); };
        top.Controls.AddRange(new Control[] { _lblTitle, _lblDesc, lblSrc, _pnlSources, lblBand, _cboBand, lblMode, _cboMode, lblShow, _cboShow, _lblView, _cboView, _lblRegion, _cboRegion, _barRegion, _lblSummary, _lnkUnknown });
        // Stacks title and description, then aligns every combo to one left edge as wide as the
        // widest label plus padding; the Region picker sits on the band row right of Mode, View
        // sits right of Show, and the panel ends as tall as its content so the docked grid below
        // gets the rest.
        void LayoutTop()
        {
            int pad = this.LogicalToDeviceUnits(8);
            int y = 0;
            _lblTitle.Location = new Point(0, y);
            y = _lblTitle.Bottom + this.LogicalToDeviceUnits(2);
            // A MaximumSize width makes the AutoSize label wrap at the panel's width; Math.Max(10,
            // ...) keeps that width positive before the panel has been sized.
            _lblDesc.MaximumSize = new Size(Math.Max(10, top.ClientSize.Width), 0);
            _lblDesc.Location = new Point(0, y);
            y = _lblDesc.Bottom + pad;
            int left = new[] { lblSrc.PreferredWidth, lblShow.PreferredWidth, lblBand.PreferredWidth }.Max() + pad;
            // The sources row is as tall as the Show combo or the tallest source control with its
            // margins; DefaultIfEmpty(0) keeps Max from throwing while the panel is still empty.
            int rows = Math.Max(_cboShow.Height, _pnlSources.Controls.OfType<Control>().Select(c => c.Height + c.Margin.Vertical).DefaultIfEmpty(0).Max());
            lblSrc.Location = new Point(0, y + (rows - lblSrc.Height) / 2);
            _pnlSources.SetBounds(left, y, Math.Max(10, top.ClientSize.Width - left), rows); y += rows + this.LogicalToDeviceUnits(4);
            lblBand.Location = new Point(0, y + (_cboBand.Height - lblBand.Height) / 2);
            _cboBand.Location = new Point(left, y);
            lblMode.Location = new Point(_cboBand.Right + pad, y + (_cboMode.Height - lblMode.Height) / 2);
            _cboMode.Location = new Point(lblMode.Right + this.LogicalToDeviceUnits(4), y);
            y = _cboBand.Bottom + this.LogicalToDeviceUnits(4);
            lblShow.Location = new Point(0, y + (_cboShow.Height - lblShow.Height) / 2);
            _cboShow.Location = new Point(left, y);
            _lblView.Location = new Point(_cboShow.Right + pad * 2, y + (_cboView.Height - _lblView.Height) / 2);
            _cboView.Location = new Point(_lblView.Right + this.LogicalToDeviceUnits(4), y);
            _lblRegion.Location = new Point(_cboMode.Right + pad * 2, _cboMode.Top + (_cboRegion.Height - _lblRegion.Height) / 2);
            _cboRegion.Location = new Point(_lblRegion.Right + this.LogicalToDeviceUnits(4), _cboMode.Top);
            _barRegion.SetBounds(_cboRegion.Right + pad, _cboRegion.Top + (_cboRegion.Height - _barRegion.Height) / 2, this.LogicalToDeviceUnits(120), _barRegion.Height);
            y = _cboShow.Bottom + pad;
            _lblSummary.Location = new Point(0, y);
            _lblSummary.MaximumSize = new Size(Math.Max(10, top.ClientSize.Width), 0);
            y = _lblSummary.Bottom;
            // The link only takes space while FillGrid has marked it shown.
            if (_unknownShown) { _lnkUnknown.Location = new Point(0, y + this.LogicalToDeviceUnits(4)); y = _lnkUnknown.Bottom; }
            top.Height = y + this.LogicalToDeviceUnits(6);
        }
        _layoutTop = LayoutTop;
        // Re-run on each resize so the description and summary re-wrap to the new width.
        top.Resize += (s, e) => LayoutTop();
        LayoutTop();

        _grid = new DataGridView
        {
            Dock = DockStyle.Fill,
            ReadOnly = true,
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            AllowUserToResizeRows = false,
            RowHeadersVisible = false,
            SelectionMode = DataGridViewSelectionMode.CellSelect,
            MultiSelect = false,
            BackgroundColor = Color.White,
            BorderStyle = BorderStyle.None,
            Font = new Font("Arial", 9),
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None,
            ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing,
            ColumnHeadersHeight = 38, // two lines: the columns hold the "worked / confirmed" counts
            RowTemplate = { Height = 22 },
            ShowCellToolTips = true,
        };
        _grid.ColumnHeadersDefaultCellStyle.Font = new Font("Arial", 9, FontStyle.Bold);
        _grid.ColumnHeadersDefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
        _grid.ColumnHeadersDefaultCellStyle.WrapMode = DataGridViewTriState.True;
        _grid.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
        // Header clicks give a row index of -1, which ShowQsos ignores.
        _grid.CellDoubleClick += (s, e) => ShowQsos(e.RowIndex, e.ColumnIndex);
        _grid.CellToolTipTextNeeded += Grid_ToolTip;

        var bottom = new Panel { Dock = DockStyle.Bottom, Height = 34 };
        var lblLegend = new Label
        {
            AutoSize = true,
            Location = new Point(0, 9),
            ForeColor = Color.DimGray,
            Text = "L = LoTW   P = paper QSL   W = worked (green: counts for POTA, WWFF, SOTA)   double-click a cell for the QSOs",
        };
        var btnRefresh = new Button { Text = "Refresh", Width = 80, Height = 25, Anchor = AnchorStyles.Top | AnchorStyles.Right };
        btnRefresh.Click += (s, e) => ComputeAll();
        var btnClose = new Button { Text = "Close", Width = 80, Height = 25, Anchor = AnchorStyles.Top | AnchorStyles.Right };
        btnClose.Click += (s, e) => Close();
        bottom.Controls.AddRange(new Control[] { lblLegend, btnRefresh, btnClose });
        // Keeps Close at the right edge and Refresh to its left with a 6-pixel logical gap, both
        // centred vertically in the bar.
        bottom.Resize += (s, e) => { int m = this.LogicalToDeviceUnits(6); btnClose.Location = new Point(bottom.ClientSize.Width - btnClose.Width, (bottom.ClientSize.Height - btnClose.Height) / 2); btnRefresh.Location = new Point(btnClose.Left - m - btnRefresh.Width, btnClose.Top); };

        // Docked controls are laid out from the last added to the first, so top and bottom claim
        // their edges before the Fill grid takes what is left; on the form the list docks left
        // first, then the splitter beside it, then the body fills.
        body.Controls.Add(_grid);
        body.Controls.Add(bottom);
        body.Controls.Add(top);
        Controls.Add(body);
        Controls.Add(new Splitter { Dock = DockStyle.Left, Width = 4 });
        Controls.Add(_lstAwards);
        ResumeLayout(false);
        PerformLayout();
    }

    /// <summary>
    /// Returns the confirmation sources counted for an award: the stored comma-separated Ids, or
    /// the award's AllowedSources when nothing is stored. SourcesChanged writes "NONE" for an empty
    /// choice, so an all-unchecked panel does not fall back to the defaults; Ids that
    /// ConfirmSources.ById maps to null are dropped.
    /// </summary>
    private List<IConfirmSource> CountedFor(AwardDefinition def)
    {
        var stored = _settings.Get("awards", "sources_" + def.Id.ToLowerInvariant(), "");
        var ids = stored.Length == 0 ? (IReadOnlyList<string>)def.AllowedSources
                                     : stored.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return ids.Select(ConfirmSources.ById).Select(s => s!).Where(s => s != null).ToList();
    }

    /// <summary>
    /// True when either box is past item 0; FilterLabel then joins the picks, e.g. "20m CW", or
    /// just "CW" when only the mode is set.
    /// </summary>
    private bool Filtered => _cboBand.SelectedIndex > 0 || _cboMode.SelectedIndex > 0;
    private string FilterLabel => string.Join(" ", new[] { _cboBand.SelectedIndex > 0 ? (string)_cboBand.SelectedItem! : "", _cboMode.SelectedIndex > 0 ? (string)_cboMode.SelectedItem! : "" }.Where(s => s.Length > 0));

    // The main column is the filter's own column, so a filtered grid lists what is
    // still needed on that band or in that mode; 0 is the award's main count.
    private int MainColumn(AwardDefinition def)
    {
        // An award whose first column is MIXED keeps column 0 as main even when filtered: the
        // records are already filtered, so that column counts only filter QSOs and FillGrid labels
        // it with FilterLabel. Otherwise the column matching the filter is used, or 0 if none
        // matches.
        if (!Filtered || def.Columns[0].Id == "MIXED") return 0;
        int i = def.Columns.ToList().FindIndex(SameAsFilter);
        return i >= 0 ? i : 0;
    }

    /// <summary>
    /// A column matches the band when the band is Satellite and the column Id is "SAT", or the Id
    /// equals the band name ignoring case; failing that it matches when the mode's group Id equals
    /// the column Id.
    /// </summary>
    private bool SameAsFilter(AwardColumn col)
    {
        if (_cboBand.SelectedIndex > 0)
        {
            string band = (string)_cboBand.SelectedItem!;
            if (band == SatBand ? col.Id == "SAT" : col.Id.Equals(band, StringComparison.OrdinalIgnoreCase)) return true;
        }
        // The mode index maps to group Ids in the order of the items added to the mode box, so
        // that order and this switch must stay in step.
        string mode = _cboMode.SelectedIndex switch { 1 => "CW", 2 => "PHONE", 3 => "DIGITAL", _ => "" };
        return mode.Length > 0 && col.Id == mode;
    }

    /// <summary>
    /// With band "20m" only non-satellite QSOs whose BandOf is "20m" remain; satellite QSOs pass
    /// only under Satellite, never under their own band. The mode test compares ModeGroups.Of(mode,
    /// submode) with CW, PHONE or DIGITAL.
    /// </summary>
    private List<QsoRecord> FilteredRecords()
    {
        string band = _cboBand.SelectedIndex > 0 ? (string)_cboBand.SelectedItem! : "";
        string mode = _cboMode.SelectedIndex switch { 1 => "CW", 2 => "PHONE", 3 => "DIGITAL", _ => "" };
        return _logbook.Records.Where(r => (band.Length == 0 ||
            (band == SatBand ? AwardCatalog.IsSat(r) : !AwardCatalog.IsSat(r) && AwardCatalog.BandOf(r) == band)) &&
            (mode.Length == 0 || ModeGroups.Of(r.Mode, r.Submode) == mode)).ToList();
    }

    /// <summary>
    /// Refills the band box from the log: non-satellite bands in MainForm.BandOptions order, bands
    /// not in that list last in text order, and Satellite appended if any QSO is a satellite one.
    /// The current pick, else the stored band, is kept when still present, otherwise All bands; the
    /// stored empty string never matches.
    /// </summary>
    private void FillBands()
    {
        string keep = _cboBand.SelectedIndex > 0 ? (string)_cboBand.SelectedItem! : _settings.Get("awards", "filter_band", AllBands);
        var found = _logbook.Records.Where(r => !AwardCatalog.IsSat(r)).Select(AwardCatalog.BandOf).Where(b => b.Length > 0).Distinct().ToList();
        int Order(string b) { int i = Array.FindIndex(MainForm.BandOptions, o => o.Equals(b, StringComparison.OrdinalIgnoreCase)); return i >= 0 ? i : int.MaxValue; }
        _cboBand.Items.Clear();
        _cboBand.Items.Add(AllBands);
        foreach (string b in found.OrderBy(Order).ThenBy(b => b)) _cboBand.Items.Add(b);
        if (_logbook.Records.Any(AwardCatalog.IsSat)) _cboBand.Items.Add(SatBand);
        _cboBand.SelectedItem = _cboBand.Items.Contains(keep) ? keep : AllBands;
    }

    /// <summary>
    /// The stored band or mode is an empty string for "all"; a full recompute follows because the
    /// filtered record set changes for every award.
    /// </summary>
    private void FilterChanged()
    {
        if (_filling) return;
        _settings.Set("awards", "filter_band", _cboBand.SelectedIndex > 0 ? (string)_cboBand.SelectedItem! : "");
        _settings.Set("awards", "filter_mode", _cboMode.SelectedIndex > 0 ? (string)_cboMode.SelectedItem! : "");
        _settings.Save();
        ComputeAll();
    }

    private void ComputeAll()
    {
        Cursor = Cursors.WaitCursor;
        try
        {
            // AllRecords is always the whole log, while the computations below get only the
            // filtered records.
            _ctx = new AwardContext(_dxcc) { AllRecords = _logbook.Records };
            // FillBands changes the band selection, which would otherwise call FilterChanged and
            // recurse into ComputeAll.
            _filling = true;
            FillBands();
            _filling = false;
            var records = FilteredRecords();
            _results.Clear();
            // Every catalog award is recomputed, activator definitions included, each with its own
            // counted sources.
            foreach (var def in AwardCatalog.All) _results[def.Id] = AwardEngine.Compute(def, records, _ctx, CountedFor(def));
            // The definition on screen wins over the stored one; matching on ActivatorId too lets
            // an activator Id find its hunter entry in the list, which falls back to the first
            // entry if nothing matches.
            string? want = _current?.Definition.Id ?? _settings.Get("awards", "last", "DXCC");
            _filling = true;
            _lstAwards.Items.Clear();
            foreach (var def in AwardCatalog.Listed) _lstAwards.Items.Add(ListText(_results[def.Id]));
            int idx = AwardCatalog.Listed.ToList().FindIndex(a => a.Id == want || a.ActivatorId == want);
            _lstAwards.SelectedIndex = idx >= 0 ? idx : 0;
            _filling = false;
            ShowAward();
        }
        finally { _filling = false; Cursor = Cursors.Default; }
    }
    /// <summary>
    /// Builds a list line from column 0: points for score awards, a worked count for CreditNote
    /// awards, otherwise worked / confirmed. Widths keep the monospaced list aligned; name "WAS"
    /// with 50 worked and 48 confirmed gives "WAS     50 / 48  ". A check mark, with the short
    /// level name when the award has levels, follows once it qualifies.
    /// </summary>
    private static string ListText(AwardResult r)
    {
        int i = 0;
        var def = r.Definition;
        var st = AwardStanding.Of(r);
        string mark = st.Qualifies ? (st.Reached is { } rl && def.Levels.Count > 0 ? " ✓ " + ShortLevel(rl.Name) : " ✓") : "";
        if (def.Score != null) return $"{def.Name,-6} {st.Score,5} pts{mark}";
        if (def.CreditNote != null) return $"{def.Name,-6} {r.Worked(i),5} wkd{mark}";
        return $"{def.Name,-5} {r.Worked(i),4} / {r.Confirmed(i),-4}{mark}";
    }

    // The levels' names carry their designation ("WWFF-H 44 parks", "IOTA 100 Islands"):
    // the list shows them without it.
    private static string ShortLevel(string name)
    {
        // Each listed prefix is removed if present, then a trailing count in brackets such as "
        // (12)" and a trailing " points" are cut.
        foreach (string p in new[] { "WWFF-H ", "WWFF-A ", "IOTA ", "Uniques " }) if (name.StartsWith(p, StringComparison.Ordinal)) name = name[p.Length..];
        name = System.Text.RegularExpressions.Regex.Replace(name, @"\s*\(\d+\)$", "");
        return name.EndsWith(" points", StringComparison.Ordinal) ? name[..^" points".Length] : name;
    }

    // One line that goes with the grid: the level reached and what the next one still needs.
    private static string StandingLine(AwardResult r)
    {
        var def = r.Definition;
        var st = AwardStanding.Of(r);
        // The unit is the award's ScoreUnit, else "worked" for awards credited on worked QSOs,
        // else "confirmed".
        string unit = def.ScoreUnit.Length > 0 ? def.ScoreUnit : def.CreditNote != null ? "worked" : "confirmed";
        // A reached level reads "Qualifies" when nothing is Missing and "Counted enough for" when
        // something is; with no level reached the line names the next one, e.g. next at 100 with a
        // score of 73 gives "27 more (now 73)". With neither the line is empty and FillGrid leaves
        // it out.
        string line = st.Reached is { } rl
            ? (st.Missing == null ? "Qualifies: " : "Counted enough for: ") + $"{rl.Name} ({rl.Value} {unit})"
                + (st.Next is { } n ? $"   - next: {n.Name} at {n.Value}, {n.Value - st.Score} more" : "   - the highest level")
            : st.Next is { } nx ? $"Not yet: {nx.Name} at {nx.Value} {unit} - {nx.Value - st.Score} more (now {st.Score})" : "";
        // Missing explains why a level counted enough is not yet a qualification.
        if (line.Length > 0 && st.Missing != null) line += "   (" + st.Missing + ")";
        return line;
    }

    /// <summary>
    /// Shows the listed award at the selected index, switching to its activator definition when
    /// View is Activator and one exists. _current and _full must be set before FillRegions, which
    /// reads _full's rows. The source panel is rebuilt under _filling: a note for awards credited
    /// on worked QSOs, else one check box per known source, disabled when the issuer does not
    /// accept it and checked when it is accepted and counted.
    /// </summary>
    private void ShowAward()
    {
        if (_lstAwards.SelectedIndex < 0) return;
        var def = AwardCatalog.Listed[_lstAwards.SelectedIndex];
        // Only set here; a later Save, e.g. after a filter or view change, writes it out.
        _settings.Set("awards", "last", def.Id);
        _lblView.Visible = _cboView.Visible = def.ActivatorId != null;
        bool activator = def.ActivatorId != null && _cboView.SelectedIndex == 1; // falls back to the hunter award when there is no activator count
        var def2 = activator ? AwardCatalog.ById(def.ActivatorId)! : def;
        _current = _full = _results[def2.Id];
        FillRegions(def2);
        _lblTitle.Text = $"{def2.Name}{(activator ? " activator" : def.ActivatorId != null ? " hunter" : "")}  ({def2.Issuer})";
        _lblDesc.Text = def2.Description;
        _filling = true;
        _pnlSources.Controls.Clear();
        if (def2.CreditNote != null)
        {
            var note = new Label { Text = "None - " + def2.CreditNote + ".", AutoSize = true, ForeColor = Color.DimGray, Margin = new Padding(0, 4, 0, 0) };
            _tip.SetToolTip(note, def2.CreditNote);
            _pnlSources.Controls.Add(note);
        }
        else
            foreach (var src in ConfirmSources.All)
            {
                var counted = CountedFor(def2).Select(s => s.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
                bool allowed = def2.AllowedSources.Contains(src.Id, StringComparer.OrdinalIgnoreCase);
                var cb = new CheckBox
                {
                    Text = src.Name,
                    AutoSize = true,
                    Tag = src,
                    Enabled = allowed,
                    Checked = allowed && counted.Contains(src.Id),
                    Margin = new Padding(0, 3, 14, 0),
                };
                _tip.SetToolTip(cb, allowed ? $"Count QSOs confirmed via {src.Name} for {def2.Name}." : $"{def2.Issuer} does not accept {src.Name} for {def2.Name}.");
                // The lambda captures def2, so a change recomputes the hunter or activator
                // definition that is actually on screen.
                cb.CheckedChanged += (s, e) => SourcesChanged(def2);
                _pnlSources.Controls.Add(cb);
            }
        _filling = false;
        FillGrid();
    }

    /// <summary>
    /// Stores the checked source Ids in panel order, "NONE" when none is checked, and recomputes
    /// only this award over the current filter. _current and _full are both reset so ApplyRegion
    /// can re-restrict to a chosen region; the list line is rewritten under _filling so the list's
    /// selection handler does not run ShowAward meanwhile.
    /// </summary>
    private void SourcesChanged(AwardDefinition def)
    {
        if (_filling) return;
        var chosen = _pnlSources.Controls.OfType<CheckBox>().Where(c => c.Checked).Select(c => ((IConfirmSource)c.Tag!).Id);
        var list = string.Join(",", chosen);
        _settings.Set("awards", "sources_" + def.Id.ToLowerInvariant(), list.Length == 0 ? "NONE" : list);
        _settings.Save();
        _results[def.Id] = AwardEngine.Compute(def, FilteredRecords(), _ctx!, CountedFor(def));
        _current = _full = _results[def.Id];  // region on top: recomputed onto its restriction below
        ApplyRegion();
        var idx = _lstAwards.SelectedIndex;
        _filling = true;
        _lstAwards.Items[idx] = ListText(_results[AwardCatalog.Listed[idx].Id]);
        _filling = false;
        FillGrid();
    }

    /// <summary>
    /// At most one decimal, invariant culture: 37 of 120 gives "30.8"; a total of 0 gives "0".
    /// </summary>
    private static string Pct(int have, int total)
        => (total == 0 ? 0 : 100.0 * have / total).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);

    // The region picker, for awards the log counts in references: the whole list
    // of that region's references, with what is lacking.
    private void FillRegions(AwardDefinition def)
    {
        // Only definitions with both a Program and a Keys function get the picker; for others it
        // is hidden and ApplyRegion shows the full result.
        bool any = def.Program != null && def.Keys != null;
        _filling = true;
        _cboRegion.Items.Clear();
        _lblRegion.Visible = _cboRegion.Visible = any;
        if (any)
        {
            // A reference counts as worked for a region when its row in the full result has column
            // 0 worked.
            var worked = _full!.Rows.Where(r => r.Cells[0].Worked).Select(r => r.Key).ToHashSet(StringComparer.OrdinalIgnoreCase);
            var items = new List<RegionItem>();
            foreach (var (key, (name, list)) in RefAwards.Regions(def.Program!.Value, _dxcc))
            {
                var refs = list.Select(e => e.Ref).ToHashSet(StringComparer.OrdinalIgnoreCase);
                items.Add(new RegionItem(key, name, refs.Count(worked.Contains), refs.Count, refs,
                    list.OrderBy(e => e.Ref, StringComparer.Ordinal).Select(e => (e.Ref, e.Name)).ToList()));
            }
            // The first item has an empty key and shows as "All references", meaning no
            // restriction.
            _cboRegion.Items.Add(new RegionItem("", "", 0, 0, new(), new()));
            // Regions with anything worked come first, then by name in the current culture,
            // ignoring case.
            foreach (var it in items.OrderByDescending(i => i.Have > 0).ThenBy(i => i.Name, StringComparer.CurrentCultureIgnoreCase)) _cboRegion.Items.Add(it);
            // Keep this run's choice, by key; none is the default.
            string want = _regionChoice.GetValueOrDefault(def.Id, "");
            int idx = _cboRegion.Items.Cast<RegionItem>().ToList().FindIndex(i => i.Key == want);
            _cboRegion.SelectedIndex = Math.Max(0, idx);
        }
        _filling = false;
        // Called whether or not the picker shows, so _current and the progress bar always follow
        // the new selection.
        ApplyRegion();
    }

    // The region chosen per award, by key, for this run.
    private readonly Dictionary<string, string> _regionChoice = new();

    /// <summary>
    /// Have counts worked references, Total the distinct references of the region; Refs restricts
    /// the award's keys and Values lists the region's references by Ref for the restricted
    /// definition. ToString gives the combo text, e.g. "Name   12 / 40".
    /// </summary>
    private sealed record RegionItem(string Key, string Name, int Have, int Total, HashSet<string> Refs, List<(string Ref, string Name)> Values)
    {
        public override string ToString() => Key.Length == 0 ? "All references" : $"{Name}   {Have} / {Total}";
    }

    private void RegionChanged()
    {
        if (_full == null) return;
        // Remembered per definition Id, so hunter and activator views keep separate regions.
        _regionChoice[_full.Definition.Id] = (_cboRegion.SelectedItem as RegionItem)?.Key ?? "";
        ApplyRegion();
        FillGrid();
    }

    // Re-computes the displayed award restricted to the chosen region; none puts
    // the full result back.
    private void ApplyRegion()
    {
        if (_full == null) return;
        var def = _full.Definition;
        if (_cboRegion.Visible && _cboRegion.SelectedItem is RegionItem ri && ri.Key.Length > 0 && def.Keys != null)
        {
            var keys = def.Keys;
            // A copy of the definition whose Values is the region's own reference list and whose
            // Keys calls the original Keys and keeps only references inside the region; the
            // counted sources still come from the unrestricted definition's Id.
            var restricted = def with
            {
                Values = _ => ri.Values,
                Keys = (r, c) => keys(r, c).Where(ri.Refs.Contains),
            };
            _current = AwardEngine.Compute(restricted, FilteredRecords(), _ctx!, CountedFor(def));
            // Maximum is kept at least 1 and Value clamped to it, so an empty region cannot set a
            // value past the bar's range.
            _barRegion.Maximum = Math.Max(1, ri.Total);
            _barRegion.Value = Math.Min(_barRegion.Maximum, ri.Have);
            _barRegion.Visible = true;
            _tip.SetToolTip(_barRegion, $"{ri.Name}: {ri.Have} of {ri.Total} ({Pct(ri.Have, ri.Total)} %)");
        }
        else { _current = _full; _barRegion.Visible = false; }
    }

    /// <summary>
    /// Rebuilds every column and row from _current: key, name, an optional RowNote column, then one
    /// column per award column whose header shows worked/confirmed counts (worked only for awards
    /// credited on worked QSOs). Rows pass the Show filter on the main column; the summary lines
    /// and the unknown-QSO link follow, and the top panel is laid out again.
    /// </summary>
    private void FillGrid()
    {
        var r = _current;
        if (r == null) return;
        var def = r.Definition;
        int main = MainColumn(def);
        _grid.SuspendLayout();
        _grid.Rows.Clear();
        _grid.Columns.Clear();
        _grid.Columns.Add(new DataGridViewTextBoxColumn
        {
            HeaderText = def.Id == "DXCC" ? "Code" : def.Program != null ? "Reference" : "",
            Width = Scaled(def.Program != null ? 92 : 50),
            SortMode = DataGridViewColumnSortMode.NotSortable,
        });
        _grid.Columns.Add(new DataGridViewTextBoxColumn
        {
            HeaderText = def.Id == "VUCC" ? "Grid" : "Name",
            Width = Scaled(def.Id == "VUCC" ? 70 : 210),
            SortMode = DataGridViewColumnSortMode.NotSortable,
            DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleLeft },
        });
        // Set before the rows are built, since the value array and the colouring loop index cells
        // from it.
        _lead = def.RowNote != null ? 3 : 2;
        if (def.RowNote != null) _grid.Columns.Add(new DataGridViewTextBoxColumn
        {
            HeaderText = def.RowNoteHeader,
            Width = Scaled(96),
            SortMode = DataGridViewColumnSortMode.NotSortable,
        });
        for (int i = 0; i < def.Columns.Count; i++)
        {
            var col = def.Columns[i];
            string header = Filtered && i == 0 && col.Id == "MIXED" ? FilterLabel : col.Header;
            // Under a filter only the main column, plus other columns with something worked that
            // are not the filter's own column, stay visible; with a band filter on a MIXED-first
            // award the column named for that band is hidden because column 0 already counts the
            // same QSOs.
            _grid.Columns.Add(new DataGridViewTextBoxColumn
            {
                Visible = !Filtered || i == main || r.Worked(i) > 0 && !SameAsFilter(col),
                HeaderText = def.CreditNote != null ? $"{header}\n{r.Worked(i)}" : $"{header}\n{r.Worked(i)}/{r.Confirmed(i)}",
                Width = Math.Max(Scaled(i == 0 ? 62 : 54), TextRenderer.MeasureText(header, _grid.ColumnHeadersDefaultCellStyle.Font).Width + Scaled(14)),
                SortMode = DataGridViewColumnSortMode.NotSortable,
                ToolTipText = $"{col.Header}: {r.Worked(i)} worked, {r.Confirmed(i)} confirmed" + (col.Target > 0 ? $" (award: {col.Target})" : ""),
            });
        }
        // VUCC rows are keyed by grid, shown in the Name column headed "Grid", so the key column
        // is hidden.
        if (def.Id == "VUCC") _grid.Columns[0].Visible = false;
        int show = _cboShow.SelectedIndex;
        foreach (var rowData in r.Rows)
        {
            var cell = rowData.Cells[main];
            // Judged on the main column only: 1 keeps unconfirmed rows, 2 worked but unconfirmed,
            // 3 not worked, anything else all rows.
            bool have =
                show == 1 ? !cell.Confirmed :
                show == 2 ? cell.Worked && !cell.Confirmed :
                show == 3 ? !cell.Worked : true;
            if (!have) continue;
            var values = new object[_lead + rowData.Cells.Length];
            values[0] = rowData.Key;
            values[1] = rowData.Name;
            if (_lead == 3) values[2] = def.RowNote!(rowData);
            for (int i = 0; i < rowData.Cells.Length; i++)
                values[_lead + i] = rowData.Cells[i].Confirmed ? rowData.Cells[i].Best.Letter : rowData.Cells[i].Worked ? "W" : "";
            int idx = _grid.Rows.Add(values);
            var row = _grid.Rows[idx];
            // The Tag lets tooltips and double-clicks reach the row's cells and QSOs.
            row.Tag = rowData;
            if (rowData.Outside) row.DefaultCellStyle.ForeColor = Color.Gray;
            for (int i = 0; i < rowData.Cells.Length; i++)
            {
                var c = rowData.Cells[i];
                // Cells of awards credited on worked QSOs turn green once worked, matching the
                // legend's note.
                if (c.Confirmed || (c.Worked && def.CreditNote != null)) row.Cells[_lead + i].Style.BackColor = ConfirmedBack;
                else if (c.Worked) row.Cells[_lead + i].Style.BackColor = WorkedBack;
            }
        }
        _grid.ResumeLayout();
        _grid.ClearSelection();
        // The summary always counts column 0, while the Show filter above may use another main
        // column.
        int m = 0;
        // " of N" is added only when the result knows how many are possible.
        string total = r.Possible > 0 ? $" of {r.Possible}" : "";
        string mainName = Filtered && def.Columns[m].Id == "MIXED" ? FilterLabel : def.Columns[m].Header;
        var summary = new List<string> { def.CreditNote == null
            ? $"{mainName}: {r.Worked(m)} worked, {r.Confirmed(m)} confirmed{total}   " +
              $"(award at {def.Target}; counting {(r.Counted.Count == 0 ? "nothing" : string.Join(" + ", r.Counted.Select(s => s.Name)))})"
            : $"{mainName}: {r.Worked(m)} worked{total}   ({def.CreditNote})" };
        if (Filtered) summary[0] += "   - only " + FilterLabel + " QSOs";
        // Shown only unfiltered, and taken from _full so a chosen region does not change the
        // award's level line; it goes first.
        if (!Filtered && StandingLine((_full ?? r)) is { Length: > 0 } line) summary.Insert(0, line);
        if (_cboRegion.Visible && _cboRegion.SelectedItem is RegionItem ri && ri.Key.Length > 0)
            summary.Insert(1, $"{ri.Name}: {ri.Have} of {ri.Total} {(def.ScoreUnit is "points" or "" ? "references" : def.ScoreUnit)} ({Pct(ri.Have, ri.Total)} %) - \"Show: Not worked\" lists what is still needed");
        // Extra lines come only from the unfiltered result.
        if (def.Extras != null && !Filtered) summary.AddRange(def.Extras(r));
        _lblSummary.Text = string.Join(Environment.NewLine, summary);
        _tip.SetToolTip(_lblSummary, string.Join(Environment.NewLine, summary));
        if (r.Unknown.Count > 0)
        {
            // WAS and VUCC get their own wording; every other award a generic one.
            _lnkUnknown.Text = def.Id switch { "WAS" => $"{r.Unknown.Count} US QSOs have no state - show", "VUCC" => $"{r.Unknown.Count} VHF+ QSOs have no grid - show", _ => $"{r.Unknown.Count} QSOs miss data - show" };
            _lnkUnknown.Visible = _unknownShown = true;
        }
        else _lnkUnknown.Visible = _unknownShown = false;
        // The summary and link may have changed height, so the top panel is re-stacked.
        _layoutTop?.Invoke();
    }

    private void Grid_ToolTip(object? sender, DataGridViewCellToolTipTextNeededEventArgs e)
    {
        // Header cells, the leading key/name/note columns and rows without an AwardRow tag get no
        // tooltip.
        if (e.RowIndex < 0 || e.ColumnIndex < _lead || _grid.Rows[e.RowIndex].Tag is not AwardRow rowData) return;
        var cell = rowData.Cells[e.ColumnIndex - _lead];
        var col = _current!.Definition.Columns[e.ColumnIndex - _lead];
        if (!cell.Worked) { e.ToolTipText = rowData.Name + ", " + col.Header + ": not worked"; return; }
        if (cell.Confirmed)
        {
            // A confirmed cell names its best source, that source's date text when it has one, the
            // best QSO and how many QSOs the cell holds.
            var q = cell.BestQso!;
            string via = cell.Best.Date(q);
            e.ToolTipText = $"{rowData.Name}, {col.Header}: confirmed via {cell.Best.Name}" +
                (via.Length > 0 ? " " + via : "") + $"\n{q.Callsign}  {q.Date} {q.Time}  {q.Band} {q.Mode}\n{cell.Qsos.Count} QSO(s)";
        }
        else e.ToolTipText = $"{rowData.Name}, {col.Header}: worked, not confirmed ({cell.Qsos.Count} QSO(s))" +
            (cell.OtherSource != null ? "\nconfirmed via " + cell.OtherSource.Name + ", which is not counted here" : "");
    }

    private void ShowQsos(int rowIndex, int colIndex)
    {
        if (rowIndex < 0 || _grid.Rows[rowIndex].Tag is not AwardRow rowData) return;
        // Double-clicking a key, name or note cell opens the QSOs of column 0; an empty list opens
        // nothing.
        var qsos = colIndex >= _lead ? rowData.Cells[colIndex - _lead].Qsos : rowData.Cells[0].Qsos;
        if (qsos.Count == 0) return;
        string colName = colIndex >= _lead ? _current!.Definition.Columns[colIndex - _lead].Header : "";
        // Trim removes the trailing space when no column name is added.
        ShowQsoList(qsos, $"{_current!.Definition.Name}: {rowData.Name} {colName}".Trim());
    }

    /// <summary>
    /// Opens a modal list of QSOs sorted by date and then time; the Refs column joins the QSO's
    /// non-empty POTA, WWFF, SOTA, IOTA and own POTA references with spaces. The using declaration
    /// disposes the dialog once ShowDialog returns.
    /// </summary>
    private void ShowQsoList(IReadOnlyList<QsoRecord> qsos, string title)
    {
        using var f = new Form
        {
            Text = title,
            Size = new Size(this.LogicalToDeviceUnits(760), this.LogicalToDeviceUnits(420)),
            StartPosition = FormStartPosition.CenterParent,
            Font = new Font("Arial", 9),
            MinimizeBox = false,
            ShowInTaskbar = false
        };
        var grid = new DataGridView
        {
            Dock = DockStyle.Fill,
            ReadOnly = true,
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            RowHeadersVisible = false,
            BackgroundColor = Color.White,
            BorderStyle = BorderStyle.None,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect,
        };
        grid.RowTemplate.Height = this.LogicalToDeviceUnits(22);
        foreach (var h in new[] { "Date", "Time", "Callsign", "Band", "Mode", "Country", "State", "Grid", "Refs", "QSL rcvd", "LoTW rcvd" })
            grid.Columns.Add(h, h);
        foreach (var q in qsos.OrderBy(q => q.Date).ThenBy(q => q.Time))
            grid.Rows.Add(q.Date, q.Time, q.Callsign, q.Band, q.Mode, q.Country, q.State, q.Locator,
                string.Join(" ", new[] { q.PotaRef, q.WwffRef, q.SotaRef, q.IotaRef, q.MyPotaRef }.Where(s => !string.IsNullOrEmpty(s))),
                q.QslReceived, q.LotwReceived);
        f.Controls.Add(grid);
        UITheme.Apply(f);
        f.ShowDialog(this);
    }

    /// <summary>
    /// Converts 96-dpi logical pixels to the form's device pixels.
    /// </summary>
    private int Scaled(int px) => this.LogicalToDeviceUnits(px);
}
