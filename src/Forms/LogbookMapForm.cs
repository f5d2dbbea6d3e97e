using ShackAssistant.Helpers;
using ShackAssistant.Models;

namespace ShackAssistant.Forms;

// World map of the logbook window - whatever the search currently narrows the logbook to; a map of every
// contact is useless once there's a few thousand. You only want to see where you've been during a contest or
// POTA activation anyway.
//
// It reads the logbook through a callback rather than holding its own list, so it never goes stale: Refresh_
// re-runs whenever the logbook's filter changes, and the map is redrawn from the current rows.
//
// One pin per locator square - the station position you'd already attach to a contact - or, where there's no
// locator, the country's point. Clicking a pin pops up its contacts and opens whichever one you pick.
public sealed class LogbookMapForm : Form
{
    private readonly Func<IReadOnlyList<QsoRecord>> _records;
    private readonly Func<string, (double Lat, double Lon, string Name)?> _country;
    private readonly Func<string> _homeLocator;
    private readonly Action<QsoRecord> _edit;
    private readonly AppSettings _settings;
    private readonly WorldMapPanel _map;
    private readonly ComboBox _cboColour, _cboBand, _cboSat;
    private readonly Label _lblSat;
    private readonly CheckBox _chkGrid;
    private readonly CheckBox _chkSquares;
    private readonly ComboBox _cboSqLen;
    private readonly Label _lblCount;
    private const string Section = "logmap";

    private int _gen;
    // The threshold at which Refresh_ moves Build to a worker thread.
    internal const int AsyncFrom = 2000;

    // How long a background build runs before the loading notice appears.
    internal const int NoticeAfterMs = 250;
    // Painted over the map while a large logbook is grouped.
    private Panel? _loading;
    private ProgressBar? _loadBar;
    private Label? _loadText;

    private bool _fillingBands;
    private bool _barReady;

    // Whether the satellite filter is on the toolbar, and the minimum width the form had before the toolbar
    // was measured.
    private bool _satShown;
    private int _minW;
    private readonly Action _layoutBar;
    private const string NoSat = "(none)";

    // Locator length the worked squares are counted at: squares, subsquares or both.
    private static readonly string[] SquareLevels = ["4", "6", "Both"];

    // "Confirmed" is QSL or LoTW received. Colouring only - it says nothing about filters, so it needs no
    // legend item of its own beyond what it draws.
    private static readonly string[] ColourBy = ["Band", "Mode", "QSL confirmed"];
    private static readonly Color Confirmed_ = Color.FromArgb(40, 160, 40);
    private static readonly Color NotConfirmed = Color.FromArgb(210, 60, 60);

    // Modes are free text - FT8, CW, FT4, USB, JS8 and whatever else has been typed - so each is hashed onto
    // this fixed palette.
    private static readonly Color[] ModePalette =
    [
        Color.FromArgb(200, 40, 40), Color.FromArgb(40, 120, 200), Color.FromArgb(40, 160, 40),
        Color.FromArgb(230, 140, 0), Color.FromArgb(130, 60, 190), Color.FromArgb(0, 150, 150),
        Color.FromArgb(200, 40, 160), Color.FromArgb(110, 80, 40), Color.FromArgb(30, 30, 30)
    ];

    public LogbookMapForm(Func<IReadOnlyList<QsoRecord>> records, Func<string, (double Lat, double Lon, string Name)?> country, Func<string> homeLocator, Action<QsoRecord> edit, AppSettings settings)
    {
        _records = records;
        _country = country;
        _homeLocator = homeLocator;
        _edit = edit;
        _settings = settings;

        SuspendLayout();
        AutoScaleDimensions = new SizeF(96f, 96f);
        AutoScaleMode = AutoScaleMode.Dpi;
        Text = UITheme.WindowTitle("Logbook Map");
        ClientSize = new Size(1000, 560);
        MinimumSize = new Size(520, 320);
        StartPosition = FormStartPosition.CenterParent;
        ShowInTaskbar = true;

        _map = new WorldMapPanel { Dock = DockStyle.Fill };
        _map.PointActivated = OpenPoint;

        var bar = new Panel { Dock = DockStyle.Top, Height = 32 };
        var lblColour = new Label { Text = "Colour by:", AutoSize = true, Location = new Point(8, 8) };
        _cboColour = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(76, 4), Width = 130 };
        _cboColour.Items.AddRange(ColourBy);

        _chkGrid = new CheckBox { Text = "Grid", AutoSize = true, Location = new Point(216, 7) };
        var lblBand = new Label { Text = "Band:", AutoSize = true, Location = new Point(216, 8) };
        _cboBand = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(256, 4), Width = 80 };

        // Satellite sits between Band and Colour by, and only exists when something in the logbook was worked
        // through one.
        _lblSat = new Label { Text = "Satellite:", AutoSize = true, Location = new Point(216, 8), Visible = false };
        _cboSat = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(256, 4), Width = 100, Visible = false };

        _chkSquares = new CheckBox { Text = "Worked squares", AutoSize = true, Location = new Point(216, 7) };
        _cboSqLen = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(216, 4), Width = 60 };
        _cboSqLen.Items.AddRange(SquareLevels);
        var btnReset = new Button { Text = "Reset view", Location = new Point(216, 3), Width = 100, Height = 26 };
        btnReset.Click += (_, _) => _map.ResetView();

        _lblCount = new Label { Dock = DockStyle.Bottom, Height = 22, AutoEllipsis = true, ForeColor = Color.DimGray,
            TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(6, 0, 6, 0) };

        bar.Controls.AddRange([lblBand, _cboBand, _lblSat, _cboSat, lblColour, _cboColour, _chkGrid, _chkSquares, _cboSqLen, btnReset]);
        Controls.Add(_map);
        Controls.Add(_lblCount);
        Controls.Add(bar);
        ResumeLayout(performLayout: false);
        // Laid out once at the design DPI, before auto-scaling and the toolbar layout adjust the
        // sizes.
        PerformLayout();

        // The toolbar is placed control by control once the form's DPI is known, since every control's width
        // scales with it.
        _layoutBar = () =>
        {
            int gap = LogicalToDeviceUnits(6);
            int barH = bar.ClientSize.Height;
            lblBand.Left = LogicalToDeviceUnits(8);
            _cboBand.Left = lblBand.Right + gap;
            int x = _cboBand.Right + gap * 2;
            if (_satShown)
            {
                _lblSat.Left = x;
                _cboSat.Left = _lblSat.Right + gap;
                x = _cboSat.Right + gap * 2;
            }
            lblColour.Left = x;
            _cboColour.Left = lblColour.Right + gap;
            _chkGrid.Left = _cboColour.Right + gap * 2;
            _chkSquares.Left = _chkGrid.Right + gap;
            _cboSqLen.Left = _chkSquares.Right + gap;
            btnReset.Left = _cboSqLen.Right + gap * 2;
            foreach (Control c in bar.Controls)
                c.Top = (barH - c.Height) / 2;

            // The form is kept wide enough to show the whole toolbar.
            MinimumSize = new Size(Math.Max(_minW, btnReset.Right + gap + (Width - ClientSize.Width)), MinimumSize.Height);
        };
        Load += (_, _) =>
        {
            // The minimum width is read before the first layout, so later layouts never shrink it
            // below the designed value.
            _minW = MinimumSize.Width;
            _barReady = true;
            _layoutBar();
        };

        // Remembered between sessions.
        string colour = _settings.Get(Section, "colour_by", "Band");
        // A stored value that isn't one of the three choices falls back to Band.
        _cboColour.SelectedItem = ColourBy.Contains(colour) ? colour : "Band";
        _cboColour.SelectedIndexChanged += (_, _) =>
        {
            _settings.Set(Section, "colour_by", _cboColour.SelectedItem as string ?? "Band");
            Refresh_();
        };

        // Lines of latitude and longitude over the map. Off by default.
        string grid = _settings.Get(Section, "grid", "false");
        _chkGrid.Checked = grid is "true" or "True" or "1" or "4" or "6";   // 4/6 are an older meaning, kept so an
                                                                            // upgrade with a square selected comes
                                                                            // up with lines still drawn
        _map.ShowGrid = _chkGrid.Checked;
        _chkGrid.CheckedChanged += (_, _) =>
        {
            _map.ShowGrid = _chkGrid.Checked;
            _settings.Set(Section, "grid", _chkGrid.Checked);
        };

        _chkSquares.Checked = _settings.Get(Section, "squares", "false") is "true" or "True";
        _chkSquares.CheckedChanged += (_, _) =>
        {
            _settings.Set(Section, "squares", _chkSquares.Checked);
            _cboSqLen.Enabled = _chkSquares.Checked;
            Refresh_();
        };
        // 4-character squares, 6-character subsquares or both.
        _cboSqLen.SelectedIndex = _settings.Get(Section, "square_len", "4") switch { "6" => 1, "both" => 2, _ => 0 };
        _cboSqLen.Enabled = _chkSquares.Checked;
        _cboSqLen.SelectedIndexChanged += (_, _) =>
        {
            _settings.Set(Section, "square_len", _cboSqLen.SelectedIndex switch { 1 => "6", 2 => "both", _ => "4" });
            Refresh_();
        };

        // Band and satellite changes rebuild the map; the flag keeps the refills in FillBands and
        // FillSatellites from doing so.
        _cboBand.SelectedIndexChanged += (_, _) => { if (!_fillingBands) Refresh_(); };
        _cboSat.SelectedIndexChanged += (_, _) => { if (!_fillingBands) Refresh_(); };

        // Position and size are remembered with the DPI they were saved at, and rescaled when restored on a
        // screen with another DPI.
        Rectangle? restored = null;
        var saved = _settings.LoadWindowBounds("LogbookMapWindow");
        if (saved is { } b)
        {
            StartPosition = FormStartPosition.Manual;
            (Rectangle rect, int dpi) rs = b;
            // Only the size is rescaled; the position is kept as saved. For example, a window
            // saved at 96 DPI and 800×500, restored at 144 DPI, gives k = 1.5 and 1200×750. A
            // saved DPI of 0 or less skips the rescale.
            Load += (_, _) => { if (rs.dpi > 0 && rs.dpi != DeviceDpi) { float k = (float)DeviceDpi / rs.dpi; rs.rect = new Rectangle(rs.rect.X, rs.rect.Y, (int)(rs.rect.Width * k), (int)(rs.rect.Height * k)); } Bounds = rs.rect; };
        }
        FormClosing += (_, _) => _settings.SaveWindowBounds("LogbookMapWindow", Bounds, DeviceDpi);
        UITheme.Apply(this);
        // This runs before Load, while _barReady is still false, so the toolbar layout waits for
        // Load.
        Refresh_();
    }

    // Rebuild from the logbook's current rows, narrowed by the band and satellite chosen here. The callback is
    // always asked rather than handed a result, so the map shows whatever the logbook window is narrowed to.
    public void Refresh_()
    {
        // The logbook can still call Refresh_ after this window has closed.
        if (IsDisposed)
            return;

        var records = _records();
        FillBands(records);
        FillSatellites(records);
        // Index 0 is "All", which means no band narrowing.
        string? band = _cboBand.SelectedIndex > 0 ? _cboBand.SelectedItem as string : null;

        // "(none)" picks the contacts made without a satellite; matching is case-insensitive like the list the
        // menu was filled from.
        string? sat = _satShown && _cboSat.SelectedIndex > 0 ? _cboSat.SelectedItem as string : null;
        var qsos = band is null && sat is null
            ? records
            : records.Where(q => (band is null || q.Band.Equals(band, StringComparison.OrdinalIgnoreCase))
                && (sat is null || (sat == NoSat ? q.Satellite.Trim().Length == 0 : q.Satellite.Trim().Equals(sat, StringComparison.OrdinalIgnoreCase)))).ToList();

        // Each rebuild takes a generation number; a result that arrives after a newer rebuild started is dropped.
        int gen = ++_gen;
        // Small logbooks are built directly on the UI thread and shown at once; large ones go to a worker
        // thread so the window stays responsive.
        if (qsos.Count < AsyncFrom)
        {
            // No progress callback is passed, because nothing is shown while a small build runs.
            var small = LogMapPoints.Build(qsos, _country, out var smallCounts, null);
            ApplyPoints(qsos, small, smallCounts, band, sat);
            return;
        }
        // The loading notice only appears once the build has run for NoticeAfterMs; progress is reported back
        // on the UI thread.
        int doneSoFar = 0;
        // The timer disposes itself on its first tick, and the continuation disposes it again if
        // the build finishes sooner. If it fires after a newer rebuild has started, it shows
        // nothing.
        var later = new System.Windows.Forms.Timer { Interval = NoticeAfterMs };
        later.Tick += (_, _) =>
        {
            later.Dispose();
            if (!IsDisposed && gen == _gen)
                ShowLoading(doneSoFar, qsos.Count);
        };
        later.Start();
        // Progress<T> is created here on the UI thread, so its callback runs there too. doneSoFar
        // and the notice are therefore only touched from that thread. Reports only move the bar
        // once the notice is already visible.
        var report = new Progress<int>(n =>
        {
            doneSoFar = n;
            if (gen == _gen && _loading is { Visible: true })
                ShowLoading(n, qsos.Count);
        });
        // The worker and the continuation both use this same list, so the counts shown match the
        // points built.
        var snapshot = qsos;
        Task.Run(() =>
        {
            var built = LogMapPoints.Build(snapshot, _country, out var builtCounts, ((IProgress<int>)report).Report);
            return (Points: built, Counts: builtCounts);
        }).ContinueWith(t =>
        {
            later.Dispose();
            // A closed form or a superseded rebuild discards the result, including a failure.
            if (IsDisposed || gen != _gen)
                return;
            HideLoading();
            if (t.IsFaulted)
            {
                // Task exceptions arrive wrapped in an AggregateException. GetBaseException
                // reaches the one Build threw.
                _lblCount.Text = "The map could not be built: " + t.Exception!.GetBaseException().Message;
                return;
            }
            ApplyPoints(snapshot, t.Result.Points, t.Result.Counts, band, sat);
        }, TaskScheduler.FromCurrentSynchronizationContext());
    }

    private void ShowLoading(int done, int total)
    {
        if (_loading is null)
        {
            _loading = new Panel
            {
                BorderStyle = BorderStyle.FixedSingle,
                BackColor = SystemColors.Window,
                Size = new Size(LogicalToDeviceUnits(320), LogicalToDeviceUnits(70))
            };

            _loadText = new Label
            {
                AutoSize = false,
                TextAlign = ContentAlignment.MiddleCenter,
                Bounds = new Rectangle(LogicalToDeviceUnits(10), LogicalToDeviceUnits(8), LogicalToDeviceUnits(298), LogicalToDeviceUnits(22))
            };
            _loadBar = new ProgressBar { Bounds = new Rectangle(LogicalToDeviceUnits(10), LogicalToDeviceUnits(36), LogicalToDeviceUnits(298), LogicalToDeviceUnits(20)) };
            _loading.Controls.Add(_loadText);
            _loading.Controls.Add(_loadBar);
            _map.Controls.Add(_loading);

            // Re-centred whenever the map is resized.
            _map.Resize += (_, _) => CentreLoading();
        }
        // Maximum is kept at least 1, so an empty total still gives a valid bar. The value is
        // clamped into 0..Maximum, because a ProgressBar throws outside that range.
        _loadBar!.Maximum = Math.Max(1, total);
        _loadBar.Value = Math.Clamp(done, 0, _loadBar.Maximum);
        _loadText!.Text = $"Loading the map - {done:N0} of {total:N0} QSO's";
        _lblCount.Text = $"Loading the map: {total:N0} QSO's...";
        CentreLoading();
        _loading.Visible = true;
        _loading.BringToFront();
    }

    private void CentreLoading()
    {
        if (_loading is null)
            return;
        // If the map is smaller than the notice, the notice is pinned to the top-left corner
        // rather than placed at a negative position.
        _loading.Location = new Point(Math.Max(0, (_map.ClientSize.Width - _loading.Width) / 2),
                                      Math.Max(0, (_map.ClientSize.Height - _loading.Height) / 2));
    }

    private void HideLoading()
    {
        if (_loading is not null)
            _loading.Visible = false;
    }

    private void ApplyPoints(IReadOnlyList<QsoRecord> qsos, List<MapPoint> points, LogMapPoints.Counts counts, string? band, string? sat)
    {
        HideLoading();
        string by = _cboColour.SelectedItem as string ?? "Band";
        var legend = new List<(string Label, Color Colour)>();
        if (by == "QSL confirmed")
        {
            foreach (var p in points)
                p.Colour = p.Qsos.Any(LogMapPoints.Confirmed) ? Confirmed_ : NotConfirmed;
            legend.Add(("Confirmed (QSL or LoTW)", Confirmed_));
            legend.Add(("Not confirmed", NotConfirmed));
        }
        else
        {
            bool byBand = by == "Band";
            // What counts for a point is whatever its newest contact did - today's band, not the band it was
            // first worked on, so a footprint that grows in CW and then carries on in FT8 reads as current.
            string key(QsoRecord q) => byBand ? q.Band : q.Mode;
            foreach (var p in points)
                p.Colour = ColourFor(byBand, key(p.Qsos.OrderByDescending(q => q.Date + q.Time).First()));
            // Empty bands or modes get no legend entry. Only the first 20 keys are listed, so the
            // legend stays on the map.
            var keys = points.SelectMany(p => p.Qsos).Select(key).Where(k => k.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase);
            keys = byBand ? keys.OrderBy(BandRank) : keys.OrderBy(k => k, StringComparer.OrdinalIgnoreCase);
            foreach (string k in keys.Take(20))
                legend.Add((k, ColourFor(byBand, k)));
        }

        // The level decides which locator lengths are counted: squares, subsquares or both.
        var squares = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        string squareNote = "";
        if (_chkSquares.Checked)
        {
            int level = _cboSqLen.SelectedIndex;
            var notes = new List<string>();
            foreach (var (len, unit) in new[] { (4, "squares"), (6, "subsquares") })
            {
                // Level 0 keeps only 4-character squares, level 1 only 6-character ones, and level
                // 2 both. Both lengths go into one dictionary; their keys differ in length, so
                // they never overwrite each other.
                if (level == 0 && len == 6 || level == 1 && len == 4)
                    continue;
                var worked = LogMapPoints.WorkedSquares(qsos, len);
                foreach (var kv in worked)
                    squares[kv.Key] = kv.Value;
                notes.Add($"{worked.Count} {unit} worked, {worked.Count(s => s.Value)} confirmed");
            }
            // For example: " - 120 squares worked, 45 confirmed; 300 subsquares worked, 80
            // confirmed".
            squareNote = " - " + string.Join("; ", notes);
        }
        if (_chkSquares.Checked)
        {
            // The map's square colours may be translucent, so they are made opaque here for the
            // legend swatch.
            legend.Add(("Square confirmed", Color.FromArgb(255, WorldMapPanel.SquareConfirmed)));
            legend.Add(("Square worked", Color.FromArgb(255, WorldMapPanel.SquareWorked)));
        }
        _map.Squares = squares;
        _map.Points = points;
        _map.Legend = legend;
        // A missing or unusable station locator gives null, and the count line then says there is
        // no home cross.
        var home = LogMapPoints.LocatorCentre(_homeLocator());
        _map.Home = home;
        _lblCount.Text = $"{qsos.Count} QSO's{(band is not null ? " on " + band : "")}{(sat == NoSat ? " without a satellite" : sat is not null ? " via " + sat : "")} from the logbook window (its filter and search apply): {counts.ByLocator} by locator, {counts.ByCountry} at the country's point"
            + (counts.NotPlaced > 0 ? $", {counts.NotPlaced} without a place" : "")
            + (home is null ? " - no station locator, so no home cross" : "") + squareNote;
    }

    // The satellites actually worked in the logbook rather than a fixed list - entered free text, so the set
    // is whatever has been typed, and OrdinalIgnoreCase for the same reason as the band list.
    // "All" is first and means no narrowing at all; "(none)" selects the rows people have not worked through
    // one, since most logbooks have some - leaving that set out entirely would make the picker look like it
    // had forgotten some contacts exist.
    private void FillSatellites(IReadOnlyList<QsoRecord> qsos)
    {
        var sats = qsos.Select(q => q.Satellite.Trim()).Where(s => s.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(s => s, StringComparer.OrdinalIgnoreCase).ToList();
        bool show = sats.Count > 0;
        if (show != _satShown)
        {
            // The toolbar can only be re-laid after Load, once the DPI is known. Before that,
            // Load's own layout call picks up this state.
            _cboSat.Visible = _lblSat.Visible = _satShown = show;
            if (_barReady)
                _layoutBar();
        }
        if (!show)
            return;

        // The current selection is preferred, so a refill keeps what is chosen. The stored choice
        // is used only when nothing is selected yet.
        string remembered = _cboSat.SelectedItem as string ?? _settings.Get(Section, "satellite", "All");
        _fillingBands = true;   // reused for the same reason the band one has it - this is a set-up, not a query
        try
        {
            _cboSat.Items.Clear();
            _cboSat.Items.Add("All");
            _cboSat.Items.Add(NoSat);
            foreach (string s in sats)
                _cboSat.Items.Add(s);
            int idx = -1;
            for (int i = 0; i < _cboSat.Items.Count; i++)
                if (string.Equals((string)_cboSat.Items[i]!, remembered, StringComparison.OrdinalIgnoreCase))
                {
                    idx = i;
                    break;
                }
            _cboSat.SelectedIndex = idx < 0 ? 0 : idx;
        }
        finally { _fillingBands = false; }
        // Written back after the refill, so a choice that vanished from the logbook is stored as
        // "All".
        _settings.Set(Section, "satellite", _cboSat.SelectedItem as string ?? "All");
    }

    // The bands actually worked in the logbook rather than a fixed list - entered free text, so the set is
    // whatever has been typed. OrdinalIgnoreCase, since the stored case of a band can vary.
    private void FillBands(IReadOnlyList<QsoRecord> qsos)
    {
        // The current selection wins over the stored one, so settings only matter on the first
        // fill.
        string remembered = _cboBand.SelectedItem as string ?? _settings.Get(Section, "band", "All");
        var bands = qsos.Select(q => q.Band).Where(b => b.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(BandRank).ToList();
        _fillingBands = true;
        try
        {
            _cboBand.Items.Clear();
            _cboBand.Items.Add("All");
            foreach (string b in bands)
                _cboBand.Items.Add(b);
            // Items.IndexOf compares the strings exactly. A remembered band that is no longer in
            // the logbook falls back to "All".
            int idx = _cboBand.Items.IndexOf(remembered);
            _cboBand.SelectedIndex = idx < 0 ? 0 : idx;
        }
        finally { _fillingBands = false; }
        _settings.Set(Section, "band", _cboBand.SelectedItem as string ?? "All");
    }

    private static int BandRank(string band)
    {
        int i = LogMapPoints.BandColours.Keys.ToList().FindIndex(k => k.Equals(band, StringComparison.OrdinalIgnoreCase));
        // Bands outside the colour table rank 999 and sort after every known band. OrderBy is
        // stable, so those unknown bands keep their first-seen order.
        return i >= 0 ? i : 999;
    }

    private static Color ColourFor(bool band, string key)
    {
        if (band)
            return LogMapPoints.BandColour(key);
        // A mode that was left blank is shown grey rather than taking a palette slot.
        if (string.IsNullOrEmpty(key))
            return Color.Gray;
        unchecked
        {
            int hash = 0;
            foreach (char ch in key.ToUpperInvariant())
                hash = hash * 31 + ch;
            // Masking the sign bit keeps the index non-negative after an overflowing hash.
            // Upper-casing first gives "ft8" and "FT8" the same colour.
            return ModePalette[(hash & 0x7fffffff) % ModePalette.Length];
        }
    }

    // One contact opens straight away; a pin covering several asks which one. Edited through the same
    // callback the logbook grid uses.
    private void OpenPoint(MapPoint p)
    {
        // Newest first - what you usually want to double-check.
        var contacts = p.Qsos.OrderByDescending(q => q.Date + q.Time).ToList();
        // A single contact skips the menu and goes straight to the editor.
        if (contacts.Count == 1)
        {
            _edit(contacts[0]);
            return;
        }
        // A contest can stack hundreds of contacts on one pin, and a menu listing all of them is taller than
        // the screen. The newest 30 are listed, and the count says how deep the stack goes.
        var menu = new ContextMenuStrip();
        // Only the newest 30 are listed; the disabled item below says how many more there are.
        foreach (var q in contacts.Take(30))
        {
            var item = new ToolStripMenuItem($"{q.Callsign}  {q.Date} {q.Time}  {q.Band} {q.Mode}");
            item.Click += (_, _) => _edit(q);
            menu.Items.Add(item);
        }
        if (contacts.Count > 30)
            menu.Items.Add(new ToolStripMenuItem($"...and {contacts.Count - 30} more") { Enabled = false });
        // The menu is disposed once it has closed; BeginInvoke lets a clicked item's handler run first.
        menu.Closed += (_, _) => BeginInvoke(new Action(menu.Dispose));
        menu.Show(Cursor.Position);
    }
}
