/*
 * Shows statistics for one logbook: summary counts and per-band, per-mode and confirmed lists on
 * the left, and a per-entity grid on the right with one column for each checked band. The summary
 * counts are computed once while the controls are built. The band, mode and confirmed lists and
 * the grid are filled in the Load handler, after DPI scaling is applied. "Update Table" rebuilds
 * only the grid, from the currently checked band boxes. Window bounds are restored on Load under
 * the "StatisticsWindow" key, rescaled for DPI and clamped to the screen, and saved again when the
 * form closes.
 */
using ShackAssistant.Helpers;
using ShackAssistant.Models;

namespace ShackAssistant.Forms;

public class StatisticsForm : Form
{
    private readonly LogBook _logbook;
    private readonly string _logbookName;
    private readonly AppSettings _settings;
    /// <summary>
    /// May be null; entity names then fall back to the raw grouping key.
    /// </summary>
    private readonly DxccHelper? _dxcc;

    /// <summary>
    /// These controls are assigned in BuildUi, which the constructor calls before anything else
    /// reads them.
    /// </summary>
    private DataGridView _grid = null!;
    private ListBox _lstBand = null!;
    private ListBox _lstMode = null!;
    private ListBox _lstCfm = null!;
    private FlowLayoutPanel _pnlBands = null!;

    /// <summary>
    /// Static, so it is shared by every instance of this form. A lookup that fails is cached as
    /// null, so each code hits the disk at most once per process.
    /// </summary>
    private static readonly Dictionary<string, Image?> _flagCache = new();

    public StatisticsForm(LogBook logbook, string logbookName,
                          AppSettings settings, DxccHelper? dxcc)
    {
        _logbook     = logbook;
        _logbookName = logbookName;
        _settings    = settings;
        _dxcc        = dxcc;

        // Controls must exist before the theme is applied. Sizing and data loading wait for the
        // Load handler, where DeviceDpi reflects the monitor the form opens on.
        BuildUi();
        UITheme.Apply(this);

        var savedBounds = _settings.LoadWindowBounds("StatisticsWindow");
        // Manual positioning keeps the CenterParent start position from overriding the Bounds
        // assigned in the Load handler.
        if (savedBounds.HasValue) StartPosition = FormStartPosition.Manual;

        Load += (s, e) =>
        {
            if (savedBounds.HasValue)
            {
                (Rectangle b, int savedDpi) = savedBounds.Value;
                // Saved sizes are in the pixels of the DPI they were saved at. A window saved at
                // 96 DPI with width 960 and reopened at 144 DPI gets f = 1.5 and width 1440. The
                // position is left unscaled.
                if (savedDpi != DeviceDpi && savedDpi > 0)
                {
                    float f = (float)DeviceDpi / savedDpi;
                    b = new Rectangle(b.X, b.Y, (int)(b.Width * f), (int)(b.Height * f));
                }
                // A saved size below MinimumSize is not restored; the form is centred on its
                // current screen at its default size instead.
                if (b.Width >= MinimumSize.Width && b.Height >= MinimumSize.Height)
                {
                    var wa = Screen.FromRectangle(b).WorkingArea;
                    int w = Math.Max(MinimumSize.Width, Math.Min(b.Width, wa.Width));
                    int h = Math.Max(MinimumSize.Height, Math.Min(b.Height, wa.Height));
                    // The window is clamped so it fits inside the working area with an 8 px
                    // margin. With an area of 0..1920, w = 960 and a saved X of 1800: min(1800,
                    // 1920-960-8=952) = 952, and max(0, 952) = 952.
                    int x = Math.Max(wa.Left, Math.Min(b.X, Math.Max(wa.Left, wa.Right - w - 8)));
                    int y = Math.Max(wa.Top, Math.Min(b.Y, Math.Max(wa.Top, wa.Bottom - h - 8)));
                    Bounds = new Rectangle(x, y, w, h);
                }
                else
                {
                    var wa = Screen.GetWorkingArea(this);
                    Location = new Point(wa.Left + (wa.Width - Width) / 2,
                                         wa.Top + (wa.Height - Height) / 2);
                }
            }

            // DPI-scale header/row heights then column widths, then populate
            _grid.ColumnHeadersHeight = LogicalToDeviceUnits(24);
            _grid.RowTemplate.Height  = LogicalToDeviceUnits(22);
            // This runs before PopulateTable, so only the seven fixed columns are multiplied by
            // sf. Band columns are created later already in device units through
            // LogicalToDeviceUnits, so they are not scaled twice.
            float sf = DeviceDpi / 96f;
            foreach (DataGridViewColumn col in _grid.Columns)
                if (col.Width > 0) col.Width = (int)(col.Width * sf);

            PopulateLeft();
            PopulateTable();

            // Set minimum width after layout from actual control widths
            int leftW  = _pnlBands.Controls.OfType<Control>().Sum(c => c.Width + c.Margin.Horizontal) + _pnlBands.Padding.Horizontal;
            // ClientSize.Width minus the band bar's width is the width of the left panel and
            // splitter. Adding the summed width of the bar's labels, checkboxes and buttons gives
            // the client width needed to show the whole bar.
            int tvLeft = ClientSize.Width - _pnlBands.Width + leftW;
            // The difference between Width and ClientSize.Width turns the client width into an
            // outer window width. The new minimum never drops below the existing 800.
            MinimumSize = new Size(Math.Max(MinimumSize.Width, tvLeft + (Width - ClientSize.Width)),
                                   MinimumSize.Height);
        };
        // The DPI is stored with the bounds so the next Load can rescale them.
        FormClosing += (s, e) => _settings.SaveWindowBounds("StatisticsWindow", Bounds, DeviceDpi);
    }

    // ── UI construction ───────────────────────────────────────────────────

    private void BuildUi()
    {
        SuspendLayout();
        // Layout sizes below are written for 96 DPI, and Dpi mode scales them to the monitor.
        AutoScaleDimensions = new SizeF(96F, 96F);
        AutoScaleMode = AutoScaleMode.Dpi;

        string fname = string.IsNullOrEmpty(_logbookName) ? "Logbook" : _logbookName;

        Text = "Logbook Statistics";
        Icon = UITheme.AppIcon;
        MinimumSize   = new Size(800, 500);
        Size          = new Size(960, 620);
        StartPosition = FormStartPosition.CenterParent;
        Font          = new Font("Arial", 9f);

        // Left panel (fixed width)
        var panL = new Panel { Dock = DockStyle.Left, Width = 300, BackColor = SystemColors.Control };

        // Draggable splitter between left panel and grid
        var splitter = new Splitter { Dock = DockStyle.Left, Width = 4, BackColor = SystemColors.ControlDark };

        // Right panel with grid and controls
        var panR = new Panel { Dock = DockStyle.Fill };

        // Docking is laid out from the last-added control back to the first. panL therefore takes
        // the left edge first, the splitter sits beside it, the spacer spans the bottom of what
        // remains, and panR fills the rest.
        Controls.Add(panR);
        Controls.Add(new Panel { Dock = DockStyle.Bottom, Height = 6 }); // small bottom spacer
        Controls.Add(splitter);
        Controls.Add(panL);

        BuildLeftPanel(panL, fname);
        BuildRightPanel(panR);

        ResumeLayout(false);
    }

    private void BuildLeftPanel(Panel panel, string fname)
    {
        // Bold, right-anchored captions for the first summary column; VLabel makes the plain,
        // left-anchored values.
        Label RLabel(string t) => new Label
        {
            Text = t, Anchor = AnchorStyles.Right, AutoSize = true,
            Font = new Font("Arial", 9f, FontStyle.Bold)
        };
        Label VLabel(string t) => new Label
        {
            Text = t, Anchor = AnchorStyles.Left, AutoSize = true
        };

        // Scrollable flow
        var flow = new FlowLayoutPanel
        {
            Dock          = DockStyle.Fill,
            FlowDirection = FlowDirection.TopDown,
            WrapContents  = false,
            AutoScroll    = true,
            Padding       = new Padding(4, 4, 4, 0)
        };

        // Summary group
        var gSum  = MakeGroup("Summary", 284);
        var tblSum = new TableLayoutPanel
        {
            Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 13,
            Padding = new Padding(6, 4, 4, 4)
        };
        tblSum.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        tblSum.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        // Rows 3 and 8 are 10 px rows that hold the horizontal rules added by AddRule; every other
        // row is 21 px.
        for (int i = 0; i < 13; i++)
            tblSum.RowStyles.Add(new RowStyle(SizeType.Absolute, i is 3 or 8 ? 10 : 21));

        // The summary is computed only here, while the controls are built. "Update Table" does not
        // refresh it.
        var records  = _logbook.Records;
        // Counts distinct DXCC values among records whose code passes IsValidCode. Records that
        // only have a Country are not counted here, although the grid can still group them.
        int totalDxcc = records.Where(r => IsValidCode(r.Dxcc))
                               .Select(r => r.Dxcc).Distinct().Count();
        int dxccLotw  = records.Where(r => IsValidCode(r.Dxcc) && IsYes(r.LotwReceived))
                               .Select(r => r.Dxcc).Distinct().Count();
        int dxccQsl   = records.Where(r => IsValidCode(r.Dxcc) && IsYes(r.QslReceived))
                               .Select(r => r.Dxcc).Distinct().Count();
        // An entity counts once if any of its records is confirmed by LoTW or by QSL. For that
        // reason this can be less than dxccLotw + dxccQsl: an entity confirmed both ways appears
        // in both of those counts but only once here.
        int dxccAny   = records.Where(r => IsValidCode(r.Dxcc) &&
                               (IsYes(r.LotwReceived) || IsYes(r.QslReceived)))
                               .Select(r => r.Dxcc).Distinct().Count();

        void AddSum(string lbl, string val, int row)
        {
            tblSum.Controls.Add(RLabel(lbl), 0, row);
            tblSum.Controls.Add(VLabel(val), 1, row);
        }
        void AddRule(int row)
        {
            var p = new Panel { BackColor = Color.Silver, Dock = DockStyle.Fill,
                                Margin = new Padding(4,4,4,4) };
            tblSum.Controls.Add(p, 0, row);
            // The rule panel spans both columns so the separator runs across the full table width.
            tblSum.SetColumnSpan(p, 2);
        }

        AddSum("Logbook:",     _logbookName,                              0);
        AddSum("Total QSOs:",  records.Count.ToString(),                  1);
        AddSum("Unique DXCC:", totalDxcc.ToString(),                      2);
        AddRule(3);
        AddSum("QSL Sent:",    records.Count(r => IsYes(r.QslSent)).ToString(),    4);
        AddSum("QSL Received:",records.Count(r => IsYes(r.QslReceived)).ToString(), 5);
        AddSum("LoTW Sent:",   records.Count(r => IsYes(r.LotwSent)).ToString(),   6);
        AddSum("LoTW Received:",records.Count(r => IsYes(r.LotwReceived)).ToString(), 7);
        AddRule(8);
        AddSum("DXCC LoTW CFM:", dxccLotw.ToString(),  9);
        AddSum("DXCC Other CFM:",dxccQsl.ToString(), 10);
        AddSum("DXCC CFM Total:",dxccAny.ToString(), 11);

        gSum.Controls.Add(tblSum);
        flow.Controls.Add(gSum);

        // QsoBand group
        _lstBand = new ListBox { Font = new Font("Consolas", 9f), IntegralHeight = false };
        // Each list fills its group box; MakeGroup docks the inner control.
        var gBand = MakeGroup("QSOs per Band", 130, _lstBand);
        flow.Controls.Add(gBand);

        // QsoMode group
        _lstMode = new ListBox { Font = new Font("Consolas", 9f, FontStyle.Bold),
                                  ForeColor = Color.Blue, IntegralHeight = false };
        var gMode = MakeGroup("QSOs per Mode", 155, _lstMode);
        flow.Controls.Add(gMode);

        // Band Confirmed group
        _lstCfm = new ListBox { Font = new Font("Consolas", 9f), IntegralHeight = false };
        var gCfm = MakeGroup("Confirmed QSOs", 130, _lstCfm);
        flow.Controls.Add(gCfm);

        panel.Controls.Add(flow);
    }

    /// <summary>
    /// Sort order for bands. Any band not listed gets index 999, so unknown bands come after all
    /// known ones.
    /// </summary>
    private static readonly string[] BandOrder =
        ["160m", "80m", "60m", "40m", "30m", "20m", "17m", "15m", "12m", "10m",
         "6m", "4m", "2m", "70cm", "23cm", "13cm", "560m"];

    /// <summary>
    /// Left-aligns "key:" in 8 characters and right-aligns the count in 6. For example, "20m" with
    /// 42 gives "20m:" plus four spaces, then "    42". The monospaced list fonts keep these
    /// columns lined up.
    /// </summary>
    private static string FmtBand(string key, int n) => $"{key + ":",-8}{n,6}";
    private static string FmtMode(string key, int n) => $"{key + ":",-10}{n,6}";

    private void PopulateLeft()
    {
        var records = _logbook.Records;

        // Band list — sorted by canonical band order
        _lstBand.Items.Clear();
        // Grouping uses the default case-sensitive string comparer. OrderBy is stable, so bands
        // with the same sort index keep the order in which they first appear.
        foreach (var g in records
            .Where(r => !string.IsNullOrEmpty(r.Band))
            .GroupBy(r => r.Band)
            .OrderBy(g => { int i = Array.IndexOf(BandOrder, g.Key); return i < 0 ? 999 : i; }))
            _lstBand.Items.Add(FmtBand(g.Key, g.Count()));

        // Mode list — sorted by count descending
        _lstMode.Items.Clear();
        // Modes are sorted by count, largest first. Modes with equal counts keep the order in
        // which they first appear.
        foreach (var g in records
            .Where(r => !string.IsNullOrEmpty(r.Mode))
            .GroupBy(r => r.Mode)
            .OrderByDescending(g => g.Count()))
            _lstMode.Items.Add(FmtMode(g.Key, g.Count()));

        // Confirmed list — sorted by band order
        _lstCfm.Items.Clear();
        // Counts confirmed QSOs per band, where confirmed means a received QSL or LoTW
        // confirmation, as defined by IsConfirmed.
        foreach (var g in records
            .Where(r => !string.IsNullOrEmpty(r.Band) && IsConfirmed(r))
            .GroupBy(r => r.Band)
            .OrderBy(g => { int i = Array.IndexOf(BandOrder, g.Key); return i < 0 ? 999 : i; }))
            _lstCfm.Items.Add(FmtBand(g.Key, g.Count()));
    }

    private void BuildRightPanel(Panel panel)
    {
        // Band checkboxes bar
        _pnlBands = new FlowLayoutPanel
        {
            Dock = DockStyle.Top, Height = 34,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents  = false,
            Padding       = new Padding(4, 4, 4, 0)
        };
        _pnlBands.Controls.Add(new Label { Text = "Bands:", AutoSize = true,
            Margin = new Padding(2, 7, 4, 0) });

        // One checkbox is made for each distinct non-empty band in the same canonical order. The
        // band text is stored in Tag, and PopulateTable reads it back from there.
        var bandKeys = _logbook.Records
            .Select(r => r.Band)
            .Where(b => !string.IsNullOrEmpty(b))
            .Distinct()
            .OrderBy(b => { int i = Array.IndexOf(BandOrder, b); return i < 0 ? 999 : i; })
            .ToList();

        foreach (var band in bandKeys)
        {
            // Every band box starts checked, so the first table shows all bands.
            bool check = true;

            var cb = new CheckBox
            {
                Text     = band, AutoSize = true, Checked = check,
                Margin   = new Padding(2, 6, 2, 0)
            };
            cb.Tag = band;
            _pnlBands.Controls.Add(cb);
        }

        var btnUpdate = new Button
        {
            Text = "Update Table", Width = 100, Height = 24,
            Margin = new Padding(8, 4, 2, 0)
        };
        // Rebuilds the band columns and all rows from the boxes that are checked now. The
        // left-hand lists are left as they are.
        btnUpdate.Click += (s, e) => PopulateTable();
        _pnlBands.Controls.Add(btnUpdate);

        var btnExit = new Button
        {
            Text = "Exit", Width = 70, Height = 24,
            Margin = new Padding(4, 4, 2, 0)
        };
        btnExit.Click += (s, e) => Close();
        _pnlBands.Controls.Add(btnExit);

        // Grid
        _grid = new DataGridView
        {
            Dock = DockStyle.Fill,
            ReadOnly = true,
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            AllowUserToResizeRows = false,
            RowHeadersVisible = false,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            BackgroundColor = Color.White,
            BorderStyle = BorderStyle.None,
            Font = new Font("Arial", 9f),
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None,
            ScrollBars = ScrollBars.Both,
            ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing,
            ColumnHeadersHeight = 24,
            RowTemplate = { Height = 22 }
        };
        _grid.ColumnHeadersDefaultCellStyle.Font = new Font("Arial", 9f, FontStyle.Bold);
        _grid.ColumnHeadersDefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
        _grid.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
        _grid.CellFormatting += Grid_CellFormatting;

        // The seven fixed columns, DXCC through Digital, must stay first; PopulateTable removes
        // every column after index 6.
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "DXCC",   HeaderText = "DXCC",   Width = 44 });
        _grid.Columns.Add(new DataGridViewImageColumn   {
            Name = "Flag", HeaderText = "Flag", Width = 34,
            ImageLayout = DataGridViewImageCellLayout.Zoom,
            SortMode = DataGridViewColumnSortMode.NotSortable
        });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Entity", HeaderText = "Entity", Width = 200 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Total",  HeaderText = "Total",  Width = 52 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "CW",     HeaderText = "CW",     Width = 45 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Phone",  HeaderText = "Phone",  Width = 55 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Digital",HeaderText = "Digital",Width = 60 });

        panel.Controls.Add(_grid);
        panel.Controls.Add(_pnlBands);  // added after grid → appears at top
    }

    // ── Table population ──────────────────────────────────────────────────

    private void PopulateTable()
    {
        // The selected bands keep the checkbox order, which is the canonical band order, and that
        // order becomes the column order.
        var selectedBands = _pnlBands.Controls.OfType<CheckBox>()
            .Where(c => c.Checked).Select(c => (string)c.Tag!).ToList();

        // Remove dynamic band columns (keep first 7 fixed ones)
        while (_grid.Columns.Count > 7)
            _grid.Columns.RemoveAt(_grid.Columns.Count - 1);

        // Add dynamic band columns for selected bands
        foreach (var band in selectedBands)
        {
            // Old band columns are removed first, so pressing "Update Table" again never adds
            // duplicate columns.
            var col = new DataGridViewTextBoxColumn
            {
                Name      = $"Band_{band}",
                HeaderText = band,
                Width     = LogicalToDeviceUnits(44)
            };
            col.DefaultCellStyle.Alignment     = DataGridViewContentAlignment.MiddleCenter;
            col.HeaderCell.Style.Alignment     = DataGridViewContentAlignment.MiddleCenter;
            _grid.Columns.Add(col);
        }

        // Aggregate data per DXCC entity
        var entityMap = new Dictionary<string, EntityStat>();

        foreach (var r in _logbook.Records)
        {
            // Skip invalid DXCC (none, empty, etc.)
            string key = r.Dxcc;
            // The grouping key is the DXCC value if it is valid, otherwise the Country if that is
            // valid; if neither is valid, the record is skipped. For example, Dxcc "None" with
            // Country "Japan" gives the key "Japan". Codes and country names share one map, so
            // they form separate rows.
            if (!IsValidCode(key))
            {
                key = "";  // will skip being grouped if empty
            }

            // If DXCC is empty/invalid, try Country as fallback; skip if that's empty too
            if (string.IsNullOrEmpty(key) && IsValidCode(r.Country))
                key = r.Country;

            if (!IsValidCode(key)) continue;

            if (!entityMap.TryGetValue(key, out var s))
            {
                s = new EntityStat { Code = key };
                entityMap[key] = s;
            }

            s.Total++;
            // Every counted record adds to exactly one of Cw, Phone or Digital, so the three
            // always sum to Total. Any mode that is neither CW nor phone counts as Digital,
            // including an empty one.
            if (IsCw(r.Mode))      s.Cw++;
            else if (IsPhone(r.Mode)) s.Phone++;
            else                   s.Digital++;

            bool confirmed = IsConfirmed(r);
            // Band matching ignores case, but the flags are stored under the selected band's own
            // spelling so the row loop below can look them up.
            foreach (var band in selectedBands)
                if (r.Band.Equals(band, StringComparison.OrdinalIgnoreCase))
                {
                    // Only true is ever stored, so the presence of a key is what marks a band as
                    // worked or confirmed.
                    s.BandWorked[band] = true;
                    if (confirmed) s.BandConfirmed[band] = true;
                }
        }

        _grid.SuspendLayout();
        _grid.Rows.Clear();

        int no = 0;
        // Rows are sorted by display name, which is the raw key when no DXCC helper is present.
        foreach (var s in entityMap.Values.OrderBy(s => GetEntityName(s.Code)))
        {
            no++;
            int ri  = _grid.Rows.Add();
            var row = _grid.Rows[ri].Cells;
            // The DXCC column shows a 1-based running row number, not the entity code.
            row["DXCC"].Value   = no;
            // Entities with no loadable flag get the shared 1x1 blank bitmap instead of null.
            row["Flag"].Value   = GetFlag(s.Code) ?? (object)_emptyBmp;
            row["Entity"].Value = GetEntityName(s.Code);
            row["Total"].Value  = s.Total;
            // A zero count is left as an empty cell instead of showing 0.
            row["CW"].Value     = s.Cw     > 0 ? s.Cw     : null;
            row["Phone"].Value  = s.Phone  > 0 ? s.Phone  : null;
            row["Digital"].Value= s.Digital> 0 ? s.Digital: null;

            foreach (var band in selectedBands)
            {
                string col2 = $"Band_{band}";
                // A band cell stays empty unless the entity was worked on that band. It shows CFM
                // if at least one record there is confirmed, and WKD otherwise.
                if (!s.BandWorked.ContainsKey(band)) continue;
                // Confirmed takes precedence — store "CFM" or "WKD" as a marker
                row[col2].Value = s.BandConfirmed.ContainsKey(band) ? "CFM" : "WKD";
            }
        }

        _grid.ResumeLayout();
    }

    private readonly Bitmap _emptyBmp = new Bitmap(1, 1);

    /// <summary>
    /// Runs each time a cell is formatted for display. It colours the band markers and stripes
    /// every other cell by row.
    /// </summary>
    private void Grid_CellFormatting(object? sender, DataGridViewCellFormattingEventArgs e)
    {
        // Use the stored string marker for colouring
        bool isBandCol = e.Value is string s2 && (s2 == "CFM" || s2 == "WKD");

        if (e.Value is string s)
        {
            if (s == "CFM")
            {
                // Confirmed cells use an orange background and worked-only cells a green one, both
                // with small bold black text.
                e.CellStyle.BackColor = Color.FromArgb(255, 200, 130);
                e.CellStyle.ForeColor = Color.Black;
                e.CellStyle.Font      = new Font("Arial", 8f, FontStyle.Bold);
            }
            else if (s == "WKD")
            {
                e.CellStyle.BackColor = Color.FromArgb(180, 230, 150);
                e.CellStyle.ForeColor = Color.Black;
                e.CellStyle.Font      = new Font("Arial", 8f, FontStyle.Bold);
            }
        }

        // Alternate row colour (only for non-band columns to avoid clobbering explicit colours)
        if (!isBandCol && e.RowIndex >= 0)
            e.CellStyle.BackColor = e.RowIndex % 2 == 0
                ? Color.White : Color.FromArgb(210, 220, 235);
    }

    /// <summary>
    /// The helper's EntityName may return null, and the code itself is then shown.
    /// </summary>
    private string GetEntityName(string code) =>
        _dxcc?.EntityName(code) ?? code;

    private Image? GetFlag(string code)
    {
        // Cache hits return at once, including cached nulls for codes with no flag.
        if (_flagCache.TryGetValue(code, out var cached)) return cached;
        string path = Path.Combine(AppSettings.FlagsFolder, code + ".png");
        if (!File.Exists(path)) { _flagCache[code] = null; return null; }
        try
        {
            // Decoding from an in-memory copy of the bytes means the image does not keep the PNG
            // file open.
            var img = Image.FromStream(new MemoryStream(File.ReadAllBytes(path)));
            _flagCache[code] = img;
            return img;
        }
        catch { _flagCache[code] = null; return null; }
    }

    // ── Helpers ───────────────────────────────────────────────────────────
    private static bool IsYes(string v) =>
        v.Trim() is "Yes" or "YES" or "yes" or "True" or "true" or "1" or "Y" or "y";

    /// <summary>
    /// Confirmed means the QSL-received or LoTW-received field, after trimming, is one of the
    /// yes-like spellings that IsYes accepts.
    /// </summary>
    private static bool IsConfirmed(QsoRecord r) =>
        IsYes(r.QslReceived) || IsYes(r.LotwReceived);

    /// <summary>
    /// Rejects null, empty and whitespace values, and "None" or "[None]" in any letter case.
    /// </summary>
    private static bool IsValidCode(string code) =>
        !string.IsNullOrWhiteSpace(code) &&
        !code.Equals("None",   StringComparison.OrdinalIgnoreCase) &&
        !code.Equals("[None]", StringComparison.OrdinalIgnoreCase) &&
        !code.Equals("none",   StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// This is a prefix test, so variants such as "CW-R" also count as CW.
    /// </summary>
    private static bool IsCw(string mode) =>
        mode.StartsWith("CW", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// This is an exact match on the upper-cased mode, so any mode not listed here falls through to
    /// Digital.
    /// </summary>
    private static bool IsPhone(string mode) =>
        mode.ToUpper() is "SSB" or "USB" or "LSB" or "FM" or "AM" or "DSTAR" or "PHONE" or "D-STAR" or "C4FM";

    private static GroupBox MakeGroup(string title, int height,
                                       Control? inner = null)
    {
        // The 280 px width fits inside the 300 px left panel together with the flow panel's
        // padding.
        var g = new GroupBox
        {
            Text = title, Font = new Font("Arial", 9f, FontStyle.Bold),
            Width = 280, Height = height, Padding = new Padding(4, 14, 4, 4)
        };
        if (inner != null) { inner.Dock = DockStyle.Fill; g.Controls.Add(inner); }
        return g;
    }

    // ── Entity stat helper ────────────────────────────────────────────────
    private class EntityStat
    {
        /// <summary>
        /// One is created per grouping key during PopulateTable. It collects that entity's counts
        /// and the bands on which it was worked or confirmed.
        /// </summary>
        public string Code { get; init; } = "";
        public int Total { get; set; }
        public int Cw { get; set; }
        public int Phone { get; set; }
        public int Digital { get; set; }
        public Dictionary<string, bool> BandWorked    = new();
        public Dictionary<string, bool> BandConfirmed = new();
    }
}
