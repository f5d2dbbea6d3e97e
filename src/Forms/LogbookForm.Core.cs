/*
 * Runs the logbook window, where a read-only virtual-mode grid shows the logbook's records through
 * _displayedIndices, a list of record indices. RefreshGrid rebuilds that list from the display
 * filter, the search text and the sort column, and CellValueNeeded reads each cell through
 * reflection on QsoRecord. Toolbar buttons, menus and the context menu reach the actions through a
 * WindowEvents object or lambdas: edit, delete, import, export, lookups, uploads and confirmation
 * checks. Most actions that change records save, then call RefreshGrid so the indices match the
 * records again, then raise LogbookChanged for the main window. Each dialog keeps its controls and
 * values in a small state object.
 */
using System.Reflection;
using ShackAssistant.Helpers;
using ShackAssistant.Models;

namespace ShackAssistant.Forms;

// The window's core: its fields, the grid and its columns, the toolbar and menus, search, sort and
// the display filter, and the dialogs the other parts' handlers belong to.
public partial class LogbookForm : Form
{
    /// <summary>The widest a column is made by the auto width, in 96-DPI pixels.</summary>
    private const int MaxFitWidth = 340;
    /// <summary>An unbounded size for measuring text on one line.</summary>
    private static readonly Size Huge = new(int.MaxValue, int.MaxValue);

    /// <summary>Every grid column: property name, header, width and whether it shows by default.</summary>
    private static readonly (string Name, string Header, int Width, bool Visible)[] DefaultColumns =
    [
        ("Date", "Date", 80, true), ("Time", "Time", 60, true), ("Callsign", "Callsign", 90, true), ("Name", "Name", 100, true),
        ("Band", "Band", 50, true), ("Mode", "Mode", 55, true), ("Submode", "Submode", 60, false), ("Frequency", "Frequency", 75, true),
        ("Sent", "Sent", 45, true), ("Received", "Rcvd", 45, true), ("SentExchange", "STX", 60, false), ("ReceivedExchange", "SRX", 60, false),
        ("Locator", "Locator", 65, true), ("Country", "Country", 110, true), ("Dxcc", "DXCC", 45, false), ("CqZone", "CQ", 35, false),
        ("ItuZone", "ITU", 35, false), ("State", "State", 45, false), ("ArrlSect", "ARRL Sect", 60, false), ("Contest", "Contest", 90, false),
        ("QslSent", "QSL Sent", 65, true), ("QslReceived", "QSL Rcvd", 65, true), ("QslVia", "QSL Via", 80, false),
        ("LotwSent", "LoTW Sent", 65, false), ("LotwReceived", "LoTW Rcvd", 65, true), ("EqslSent", "eQSL Sent", 65, false),
        ("EqslReceived", "eQSL Rcvd", 65, false), ("ClubLogMatch", "Club Log", 60, false), ("Satellite", "Satellite", 70, false),
        ("Propagation", "Prop", 50, false), ("PotaRef", "POTA", 70, false), ("WwffRef", "WWFF", 70, false), ("SotaRef", "SOTA", 70, false),
        ("IotaRef", "IOTA", 60, false), ("MyCallsign", "My Call", 80, false), ("MyOperator", "Operator", 70, false),
        ("MyLocator", "My Locator", 70, false), ("MyArrlSect", "My Sect", 55, false), ("MyPotaRef", "My POTA", 70, false),
        ("Comment", "Comment", 150, true),
    ];

    /// <summary>
    /// Computed once when the type loads, in DefaultColumns order, from the entries whose Visible
    /// flag is true (Date, Time, Callsign and so on).
    /// </summary>
    private static readonly string[] _defaultVisibleHeaders = DefaultColumns.Where(c => c.Visible).Select(c => c.Header).ToArray();
    /// <summary>
    /// Property names whose values CellText passes through QslDisplay, so the grid and the search
    /// both see the displayed meaning rather than the stored value.
    /// </summary>
    private static readonly string[] QslColumns = ["QslSent", "QslReceived", "LotwSent", "LotwReceived", "EqslSent", "EqslReceived", "ClubLogMatch"];
    /// <summary>
    /// Built once from DefaultColumns, so every Name there must be unique (ToDictionary throws on a
    /// duplicate) and must match a public QsoRecord property, or CellText gets no usable property.
    /// </summary>
    private static readonly Dictionary<string, PropertyInfo> Props =
        DefaultColumns.ToDictionary(c => c.Name, c => typeof(QsoRecord).GetProperty(c.Name)!);
    /// <summary>
    /// Used whenever the saved search-field setting yields no known column name.
    /// </summary>
    private static readonly string[] DefaultSearchFields = ["Callsign", "Name", "Locator", "Country", "Comment"];

    private readonly LogBook _logbook;
    private readonly ILogStore? _logStore;
    private readonly AppSettings _settings;
    private readonly DxccHelper? _dxcc;
    private readonly ContestState _contest;
    private readonly DataGridView _grid;
    private readonly TextBox _txtSearch;
    private readonly Label _lblCount, _lblProg;
    private readonly ProgressBar _pgBar;
    private readonly Button _btnQueue, _btnLotw;
    private readonly DisplayFilter _displayFilter = new();
    private DisplayFilterForm? _displayFilterForm;
    private LogbookMapForm? _mapForm;
    /// <summary>
    /// Maps a grid row to an index into _logbook.Records. After records are added or removed these
    /// indices no longer line up, which is why every path that changes the log calls RefreshGrid
    /// before the grid is painted again.
    /// </summary>
    private List<int> _displayedIndices = [];
    /// <summary>
    /// Index into _grid.Columns, not a display position, so it still points at the same column
    /// after the user drags columns around.
    /// </summary>
    private int _sortCol;
    /// <summary>
    /// Starts false, so the first refresh sorts column 0 (Date) descending, putting the greatest
    /// date string first.
    /// </summary>
    private bool _sortAsc;
    /// <summary>The QSOs the last bulk edit put into the QSL queue.</summary>
    private List<QsoRecord> _bulkNewlyIn = [];

    /// <summary>The contest score of a set of QSOs, for the Cabrillo CLAIMED-SCORE (set by the main window).</summary>
    public Func<IReadOnlyList<QsoRecord>, ContestScore>? ScoreOf;
    /// <summary>The DXCC prefix of a callsign (set by the main window).</summary>
    public Func<string, string>? PrefixOf;
    /// <summary>Raised after the window changed the logbook.</summary>
    public event Action? LogbookChanged;

    /// <summary>
    /// Falls back to "Logbook" when no store is given; the title bar and the default ADIF export
    /// file name both use it.
    /// </summary>
    private string LogbookName => _logStore?.Display ?? "Logbook";

    public LogbookForm(LogBook logbook, ILogStore? logStore, AppSettings settings, DxccHelper? dxcc, ContestState contest)
    {
        _logbook = logbook;
        _logStore = logStore;
        _settings = settings;
        _dxcc = dxcc;
        _contest = contest;

        // Paired with ResumeLayout(true) at the end of the constructor, so the controls below are
        // laid out once instead of after each addition.
        SuspendLayout();
        // Sizes in this constructor are written for 96 DPI; with DPI scaling the form grows them
        // to the screen's DPI.
        AutoScaleDimensions = new SizeF(96f, 96f);
        AutoScaleMode = AutoScaleMode.Dpi;
        Text = "Logbook - " + LogbookName;
        Icon = UITheme.AppIcon;
        Font = new Font("Arial", 9F);
        MinimumSize = new Size(760, 420);
        Size = new Size(1180, 700);
        StartPosition = FormStartPosition.CenterScreen;
        // WindowEvents holds the handlers; it gets this form and the saved window bounds now, and
        // the controls its handlers need are handed to it further down.
        var ev = new WindowEvents { owner = this, savedBounds = settings.LoadWindowBounds("LogbookWindow") };

        // In virtual mode the rows hold no data; each visible cell asks CellValueNeeded for its
        // text, so a large log costs only the index list.
        _grid = new DataGridView
        {
            Dock = DockStyle.Fill, VirtualMode = true, ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false,
            AllowUserToResizeRows = false, RowHeadersVisible = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            MultiSelect = true, AllowUserToOrderColumns = true, BackgroundColor = SystemColors.Window,
        };
        // Columns are named by QsoRecord property, which is what CellText looks up and what the
        // sort and search work with.
        foreach (var c in DefaultColumns)
            _grid.Columns.Add(Col(c.Name, c.Header, c.Width, false, c.Visible));
        // Programmatic sort mode stops the grid from sorting by itself on a header click; the
        // click goes to WindowEvents and RefreshGrid draws the glyph.
        foreach (DataGridViewColumn c in _grid.Columns) c.SortMode = DataGridViewColumnSortMode.Programmatic;
        _grid.CellValueNeeded += (_, e) =>
        {
            // The guard skips any row past the index list, so a cell request never reads beyond
            // _displayedIndices.
            if (e.RowIndex < _displayedIndices.Count)
                e.Value = CellText(_logbook.Records[_displayedIndices[e.RowIndex]], _grid.Columns[e.ColumnIndex].Name);
        };
        _grid.ColumnHeaderMouseClick += ev.OnColumnHeaderClick;
        _grid.CellDoubleClick += ev.OnCellDoubleClick;
        _grid.CellMouseDown += ev.OnCellMouseDown;
        // The Delete key runs the same confirmed delete as the context menu.
        _grid.KeyDown += (_, e) => { if (e.KeyCode == Keys.Delete) DeleteSelected(); };
        _grid.ContextMenuStrip = BuildContextMenu();

        // Top: the count line and a flow of toolbar groups that wraps with the width.
        var pnlTop = new Panel { Dock = DockStyle.Top, Height = 90 };
        _lblCount = new Label { Location = new Point(8, 6), AutoSize = true };
        // The flow panel wraps its groups as the window narrows; WindowEvents resizes the top
        // panel to fit through the Resize and Layout handlers hooked below.
        var flow = new FlowLayoutPanel { Left = 6, WrapContents = true };
        _txtSearch = new TextBox { Width = 180 };
        _txtSearch.KeyDown += ev.OnSearchKeyDown;
        // Local helper that makes an auto-sized button already wired to its click handler.
        Button Btn(string text, EventHandler click) { var b = new Button { Text = text, AutoSize = true }; b.Click += click; return b; }
        // Wraps controls in a non-wrapping inner flow panel placed below the group title, so each
        // group stays on one row and only whole groups wrap.
        GroupBox Group(string title, params Control[] items)
        {
            var inner = new FlowLayoutPanel { Location = new Point(6, 18), AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = false };
            inner.Controls.AddRange(items);
            var g = new GroupBox { Text = title, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
            g.Controls.Add(inner);
            return g;
        }
        // These two buttons are kept as fields because UpdateQueueButton and UpdateLotwButton
        // rewrite their text later.
        _btnQueue = Btn("QSL Queue", ev.OnQslQueueClick);
        _btnLotw = Btn("LoTW", ev.OnLotwClick);
        flow.Controls.Add(Group("Search", _txtSearch, Btn("Search", ev.OnSearchClick), Btn("Reset", ev.OnResetClick), Btn("Fields...", ev.OnSearchFieldsClick)));
        flow.Controls.Add(Group("View", Btn("Display Filter...", ev.OnDisplayFilterClick), Btn("Columns...", ev.OnCustomizeLayoutClick),
            Btn("Auto Width", ev.OnAutoWidthClick), Btn("Duplicates...", ev.OnDuplicatesClick)));
        flow.Controls.Add(Group("Confirmations", _btnLotw, Btn("eQSL", ev.OnEqslClick), Btn("Club Log", ev.OnClubLogClick)));
        flow.Controls.Add(Group("Logbook", Btn("Statistics", ev.OnStatisticsClick), Btn("Awards", ev.OnAwardsClick), Btn("Map", ev.OnMapClick), _btnQueue));
        pnlTop.Controls.Add(_lblCount);
        pnlTop.Controls.Add(flow);
        // WindowEvents gets the flow and the top panel so its layout handlers can change the
        // panel's height when the groups wrap onto more rows.
        ev.flow = flow;
        ev.pnlTop = pnlTop;
        pnlTop.Resize += ev.OnTopPanelResize;
        flow.Layout += ev.OnFlowLayout;
        _lblCount.SizeChanged += ev.OnCountSizeChanged;

        // Bottom: progress of the uploads and the Close button.
        var pnlBottom = new Panel { Dock = DockStyle.Bottom, Height = 36 };
        // Hidden until an import or upload shows it; those set Maximum and hide it again in a
        // finally block.
        _pgBar = new ProgressBar { Location = new Point(8, 8), Size = new Size(220, 20), Visible = false };
        _lblProg = new Label { Location = new Point(236, 10), AutoSize = true };
        var btnClose = new Button { Text = "Close", Size = new Size(90, 26), Top = 5 };
        btnClose.Click += ev.OnCloseClick;
        pnlBottom.Controls.AddRange(new Control[] { _pgBar, _lblProg, btnClose });
        // The Close button and its panel go to WindowEvents for OnBottomResize, which receives
        // them on each resize of the panel.
        ev.btnClose = btnClose;
        ev.pnlBottom = pnlBottom;
        pnlBottom.Resize += ev.OnBottomResize;

        var menu = new MenuStrip();
        var file = new ToolStripMenuItem("File");
        // The Cabrillo item and its separator are stored on WindowEvents so OnFileMenuOpening can
        // reach them each time the File menu opens.
        ev.sepCab = new ToolStripSeparator();
        ev.miCab = new ToolStripMenuItem("Export Cabrillo...", null, ev.OnExportCabrilloClick);
        file.DropDownItems.AddRange(new ToolStripItem[]
        {
            new ToolStripMenuItem("Import ADIF...", null, ev.OnImportClick),
            new ToolStripMenuItem("Export ADIF...", null, ev.OnExportClick),
            new ToolStripMenuItem("Export Activation...", null, ev.OnExportActivationClick),
            ev.sepCab, ev.miCab, new ToolStripSeparator(),
            new ToolStripMenuItem("Close", null, ev.OnExitClick),
        });
        // The handler runs before every showing of the drop-down, not once, so the menu follows
        // the logbook's current state.
        file.DropDownOpening += ev.OnFileMenuOpening;
        menu.Items.Add(file);

        // Docking is done in reverse order of adding: the menu docks first at the very top, then
        // the bottom panel, then the top panel under the menu, and the grid, added first, fills
        // what is left. Changing this order changes which control takes space first.
        Controls.Add(_grid);
        Controls.Add(pnlTop);
        Controls.Add(pnlBottom);
        Controls.Add(menu);
        MainMenuStrip = menu;
        // Column 0 is set as the sort column before the saved layout is restored.
        _sortCol = 0;
        RestoreLayout();
        Load += ev.OnLoad;
        FormClosing += ev.OnFormClosing;
        ResumeLayout(true);
        // Applied after the layout so the theme reaches every control created above.
        UITheme.Apply(this);
        // Both toolbar texts reflect the logbook state at opening time and are refreshed by the
        // actions that change it.
        UpdateQueueButton();
        UpdateLotwButton();
    }

    /// <summary>
    /// Every item acts on the selected rows at the moment it is clicked.
    /// </summary>
    private ContextMenuStrip BuildContextMenu()
    {
        var m = new ContextMenuStrip();
        m.Items.Add("Edit...", null, (_, _) => EditSelected());
        m.Items.Add("Bulk Edit...", null, (_, _) => BulkEdit());
        m.Items.Add("Delete", null, (_, _) => DeleteSelected());
        m.Items.Add(new ToolStripSeparator());
        // The flag chooses between the name lookup (false) and the station-info lookup (true).
        m.Items.Add("QRZ: Look up Names", null, (_, _) => QrzLookup(false));
        m.Items.Add("QRZ: Look up Station Info", null, (_, _) => QrzLookup(true));
        m.Items.Add(new ToolStripSeparator());
        // The target strings must match the cases UploadSelected checks; any string other than
        // "QRZ", "ClubLog" or "LoTW" is handled as the QO-100 DX Club upload.
        m.Items.Add("Upload to QRZ Logbook", null, (_, _) => UploadSelected("QRZ"));
        m.Items.Add("Upload to QO-100 DX Club", null, (_, _) => UploadSelected("QO100"));
        m.Items.Add("Upload to Club Log", null, (_, _) => UploadSelected("ClubLog"));
        m.Items.Add("Upload to LoTW", null, (_, _) => UploadSelected("LoTW"));
        return m;
    }

    /// <summary>Sizes in 96-DPI pixels, scaled to the window's DPI.</summary>
    private int U(int px) => (int)(px * DeviceDpi / 96f);

    /// <summary>The wait cursor and a note in the progress line until disposed.</summary>
    private IDisposable ShowWait(string text)
    {
        // The previous cursor is kept so disposal puts back whatever was showing, not always the
        // default arrow.
        var prev = Cursor.Current;
        Cursor.Current = Cursors.WaitCursor;
        _lblProg.Text = text;
        // Refresh paints the label at once, because the UI thread may stay busy until the work
        // ends and would not repaint it earlier.
        _lblProg.Refresh();
        return new Wait(() => { Cursor.Current = prev; _lblProg.Text = ""; });
    }

    /// <summary>
    /// Runs its action once; a second Dispose does nothing because the action is cleared after the
    /// first call.
    /// </summary>
    private sealed class Wait(Action done) : IDisposable
    {
        private Action? _done = done;
        public void Dispose() { _done?.Invoke(); _done = null; }
    }

    /// <summary>The text a QSO shows in a column; QSL columns show their meaning.</summary>
    private static string CellText(QsoRecord q, string column)
    {
        // A column name with no entry in Props, such as one of the extra grid columns, shows as an
        // empty cell.
        if (!Props.TryGetValue(column, out var p)) return "";
        // A null property value becomes an empty string, so every column sorts and searches as
        // text.
        var v = p.GetValue(q)?.ToString() ?? "";
        // An empty QSL value stays empty instead of going through QslDisplay.
        return QslColumns.Contains(column) ? (v.Length == 0 ? "" : QslDisplay(v)) : v;
    }

    /// <summary>
    /// Read fresh from the settings at each access, so a change saved by the fields dialog applies
    /// on the next refresh.
    /// </summary>
    private List<string> SearchFields
    {
        get
        {
            var saved = _settings.Get("LogbookLayout", "search_fields", "");
            // The setting is a comma-separated list of property names; unknown names are dropped,
            // so "Callsign,Foo" gives [Callsign] and an empty or all-unknown setting falls back to
            // the defaults.
            var list = saved.Split(',', StringSplitOptions.RemoveEmptyEntries).Where(Props.ContainsKey).ToList();
            return list.Count > 0 ? list : DefaultSearchFields.ToList();
        }
    }

    /// <summary>Shows the QSOs that pass the display filter and the search, in the chosen order.</summary>
    public void RefreshGrid()
    {
        // An empty term after trimming turns the search off, so only the display filter applies.
        string term = _txtSearch.Text.Trim();
        var fields = SearchFields;
        var records = _logbook.Records;
        // A record must pass the display filter and, when there is a term, contain it
        // case-insensitively in the displayed text of at least one search field; for QSL columns
        // that is the displayed meaning, not the stored code.
        var shown = Enumerable.Range(0, records.Count).Where(i => _displayFilter.Allows(records[i])
            && (term.Length == 0 || fields.Any(f => CellText(records[i], f).IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0)));
        // If the sort index is out of range, for instance while the columns are still being built,
        // the sort falls back to Date.
        string col = _grid.Columns.Count > _sortCol ? _grid.Columns[_sortCol].Name : "Date";
        // Date and Time share one key of date, a space and time, so both columns sort
        // chronologically as text; two QSOs on the same date are ordered by their times.
        Func<int, string> key = col is "Date" or "Time"
            ? i => records[i].Date + " " + records[i].Time
            : i => CellText(records[i], col);
        // All keys compare as case-insensitive ordinal strings, so numbers sort as text:
        // ascending, a frequency of "14.074" comes before "7.074" because '1' sorts before '7'.
        // OrderBy is stable, so equal keys keep their record order.
        _displayedIndices = (_sortAsc ? shown.OrderBy(key, StringComparer.OrdinalIgnoreCase)
                                      : shown.OrderByDescending(key, StringComparer.OrdinalIgnoreCase)).ToList();
        foreach (DataGridViewColumn c in _grid.Columns)
            c.HeaderCell.SortGlyphDirection = c.Index == _sortCol ? (_sortAsc ? SortOrder.Ascending : SortOrder.Descending) : SortOrder.None;
        // Dropping the row count to zero first makes the grid discard every cached row, so all
        // cells are asked for again even when the count stays the same.
        _grid.RowCount = 0;
        _grid.RowCount = _displayedIndices.Count;
        _grid.Invalidate();
        // With 120 records and 30 shown the label reads "30 of 120 QSO(s) shown", plus a note when
        // the display filter is active; when all show it gives just the total.
        _lblCount.Text = _displayedIndices.Count == records.Count
            ? $"{records.Count} QSO(s)"
            : $"{_displayedIndices.Count} of {records.Count} QSO(s) shown" + (_displayFilter.IsActive ? " (display filter on)" : "");
        // An open map is refreshed along with the grid.
        if (_mapForm is { IsDisposed: false }) _mapForm.Refresh_();
    }

    /// <summary>A click on a column header sorts by it; a second click turns the order round.</summary>
    private void SortByColumn(int column)
    {
        // A negative column index is ignored.
        if (column < 0) return;
        // A new column starts ascending; clicking the current sort column again turns the order
        // around.
        _sortAsc = column == _sortCol ? !_sortAsc : true;
        _sortCol = column;
        RefreshGrid();
    }

    private void ResetView()
    {
        // Clearing the search text, the sort and the display filter together puts the grid back to
        // all records, newest first.
        _txtSearch.Text = "";
        // Sorting goes back to the first column, descending.
        _sortCol = 0; _sortAsc = false;
        _displayFilter.Clear();
        // The filter form is closed only if it still exists, which avoids touching a disposed
        // window.
        if (_displayFilterForm is { IsDisposed: false }) _displayFilterForm.Close();
        RefreshGrid();
    }

    public void UpdateQueueButton()
    {
        // Counts every queued record in the whole log, not only the shown ones; with 3 queued the
        // button reads "QSL Queue (3)".
        int n = _logbook.Records.Count(r => r.QslQueued);
        _btnQueue.Text = n > 0 ? $"QSL Queue ({n})" : "QSL Queue";
    }

    public void UpdateLotwButton()
    {
        // The last LoTW check is kept in the logbook's station data, so the label belongs to this
        // logbook.
        string last = _logbook.StationGet("LotwLastCheck", "");
        _btnLotw.Text = last.Length > 0 ? $"LoTW (checked {last})" : "LoTW";
    }

    private void OpenQslQueue()
    {
        // The callback lets the queue dialog save and refresh this window while it is still open;
        // the count is set again after it closes.
        using var queue = new QslQueueForm(_logbook, _settings, () => { Save(); RefreshGrid(); UpdateQueueButton(); LogbookChanged?.Invoke(); }, _dxcc);
        queue.ShowDialog(this);
        UpdateQueueButton();
    }

    private void EditSelected()
    {
        var sel = SelectedIndices();
        // Only the first selected record is opened.
        if (sel.Count > 0) EditAt(sel[0]);
    }

    /// <summary>Edits one QSO; Delete in the dialog removes it.</summary>
    private void EditAt(int index)
    {
        // The dialog ends three ways: OK with a result replaces the record, Abort (its Delete
        // button) removes it, and anything else returns with nothing saved or refreshed.
        using var dlg = new EditQsoForm(_logbook.Records[index]);
        var answer = dlg.ShowDialog(this);
        if (answer == DialogResult.OK && dlg.Result != null) _logbook.UpdateRecord(index, dlg.Result);
        else if (answer == DialogResult.Abort) _logbook.DeleteRecord(index);
        else return;
        Save();
        RefreshGrid();
        LogbookChanged?.Invoke();
    }

    private void DeleteSelected()
    {
        // The indices are handed over highest first, the order in which removing them one at a
        // time leaves the indices still waiting unchanged.
        var sel = SelectedIndices().OrderByDescending(i => i).ToList();
        // Nothing happens on an empty selection or when the user answers anything but Yes.
        if (sel.Count == 0 || MessageBox.Show(this, $"Delete {sel.Count} selected QSO(s)?", "Confirm",
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
        _logbook.DeleteRecords(sel);
        Save();
        RefreshGrid();
        LogbookChanged?.Invoke();
    }

    private void OpenDisplayFilter()
    {
        // Only one filter window exists at a time; a second request brings the open one to the
        // front.
        if (_displayFilterForm is { IsDisposed: false }) { _displayFilterForm.Activate(); return; }
        // Collects the distinct non-empty values of one field across the whole log, ignoring case
        // and sorted the same way; "ft8", "FT8" and "" give one entry, spelled as first seen.
        List<string> Values(Func<QsoRecord, string> f) => _logbook.Records.Select(f).Where(v => v.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(v => v, StringComparer.OrdinalIgnoreCase).ToList();
        // RefreshGrid is passed in so the filter window can update the grid as the user changes
        // it; Show(this) keeps it modeless and owned by this form.
        _displayFilterForm = new DisplayFilterForm(_displayFilter, Values(r => r.Mode), Values(r => r.Band), RefreshGrid);
        _displayFilterForm.Show(this);
    }

    /// <summary>Picks the columns the search looks in.</summary>
    private void OpenSelectSearchFields()
    {
        var st = new SimpleDialogState { form = this };
        using var dlg = st.dlg = new Form
        {
            Text = "Search Fields", Icon = UITheme.AppIcon, FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent,
            MinimizeBox = false, MaximizeBox = false, ClientSize = new Size(st.Scaled(260), st.Scaled(380)), Font = new Font("Arial", 9F),
        };
        var list = new CheckedListBox { Location = new Point(st.Scaled(10), st.Scaled(10)), Size = new Size(st.Scaled(240), st.Scaled(320)), CheckOnClick = true };
        var current = SearchFields;
        // Items are added in DefaultColumns order, so a checked index maps straight back to
        // DefaultColumns[i].Name.
        foreach (var c in DefaultColumns) list.Items.Add(c.Header, current.Contains(c.Name));
        var ok = new Button { Text = "OK", Location = new Point(st.Scaled(90), st.Scaled(342)), Size = new Size(st.Scaled(75), st.Scaled(28)) };
        var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(st.Scaled(175), st.Scaled(342)), Size = new Size(st.Scaled(75), st.Scaled(28)) };
        ok.Click += st.OkClick;
        dlg.Controls.AddRange(new Control[] { list, ok, cancel });
        dlg.AcceptButton = ok; dlg.CancelButton = cancel;
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        var picked = list.CheckedIndices.Cast<int>().Select(i => DefaultColumns[i].Name);
        // When nothing is ticked an empty string is saved, which SearchFields turns back into the
        // default fields.
        _settings.Set("LogbookLayout", "search_fields", string.Join(",", picked));
        _settings.Save();
        RefreshGrid();
    }

    /// <summary>"Reset defaults" of the column dialog: the default columns in their default order.</summary>
    private void HideAllOptionalQsos_Click(object? sender, EventArgs e)
    {
        // Every column is hidden first, so optional columns the user had turned on are hidden
        // again.
        foreach (DataGridViewColumn c in _grid.Columns) c.Visible = false;
        foreach (var c in DefaultColumns.Where(c => c.Visible))
        {
            var col = _grid.Columns[c.Name];
            col.Visible = true;
            // Moving each default column to the end in turn leaves them in DefaultColumns order.
            MoveLast(col);
        }
        // The restored layout is stored at once.
        SaveLayout();
    }

    private void FindDuplicates(bool hours, bool minutes, bool seconds)
    {
        // The state object carries the scale factor, the result containers and four background
        // colours for the dialog's handlers.
        var st = new DuplicateDialogState { form = this, sc = DeviceDpi / 96f, groups = new(), rowToIdx = new(),
            palette = [Color.FromArgb(255, 240, 200), Color.FromArgb(210, 235, 255), Color.FromArgb(220, 245, 220), Color.FromArgb(245, 220, 245)] };
        using var dlg = st.dlg = new Form
        {
            Text = "Find Duplicates", Icon = UITheme.AppIcon, StartPosition = FormStartPosition.CenterParent, MinimizeBox = false,
            ClientSize = new Size(st.Scaled(760), st.Scaled(480)), Font = new Font("Arial", 9F),
        };
        // The callsign and date always have to match; the three boxes add which parts of the time
        // must match too, starting from the values passed in.
        st.grpTime = new GroupBox { Text = "Same callsign and date, and the same", Dock = DockStyle.Top, Height = st.Scaled(52) };
        st.chkH = new CheckBox { Text = "Hour", Checked = hours, Location = new Point(st.Scaled(10), st.Scaled(20)), AutoSize = true };
        st.chkM = new CheckBox { Text = "Minute", Checked = minutes, Location = new Point(st.Scaled(80), st.Scaled(20)), AutoSize = true };
        st.chkS = new CheckBox { Text = "Second", Checked = seconds, Location = new Point(st.Scaled(160), st.Scaled(20)), AutoSize = true };
        // Only the top and size are set here; the group's Resize handler places the Find button
        // across.
        st.btnFind = new Button { Text = "Find", Top = st.Scaled(16), Size = new Size(st.Scaled(120), st.Scaled(26)) };
        st.btnFind.Click += st.FindClick;
        st.grpTime.Controls.AddRange(new Control[] { st.chkH, st.chkM, st.chkS, st.btnFind });
        st.grpTime.Resize += st.TimeGroupResize;
        st.lblInfo = new Label { Dock = DockStyle.Top, Height = st.Scaled(24), TextAlign = ContentAlignment.MiddleLeft };
        st.g2 = new DataGridView { Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, RowHeadersVisible = false,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill };
        // Columns are named by their headers, so the state object fills rows by these names.
        foreach (var h in new[] { "#", "Callsign", "Date", "Time", "Band", "Mode", "Frequency", "Name" }) st.g2.Columns.Add(h, h);
        st.pnlBtns = new Panel { Dock = DockStyle.Bottom, Height = st.Scaled(40) };
        var del = new Button { Text = "Delete Selected", Location = new Point(st.Scaled(8), st.Scaled(7)), Size = new Size(st.Scaled(130), st.Scaled(26)) };
        var auto = new Button { Text = "Keep Most Complete", Location = new Point(st.Scaled(146), st.Scaled(7)), Size = new Size(st.Scaled(150), st.Scaled(26)) };
        st.btnClose = new Button { Text = "Close", DialogResult = DialogResult.Cancel, Top = st.Scaled(7), Size = new Size(st.Scaled(80), st.Scaled(26)) };
        del.Click += st.DeleteSelectedClick;
        auto.Click += st.AutoDeleteClick;
        st.pnlBtns.Controls.AddRange(new Control[] { del, auto, st.btnClose });
        st.pnlBtns.Resize += st.ButtonPanelResize;
        // Reverse docking order again: the button panel docks at the bottom, the time group at the
        // top, the info label under it, and the grid fills the rest.
        dlg.Controls.AddRange(new Control[] { st.g2, st.lblInfo, st.grpTime, st.pnlBtns });
        dlg.CancelButton = st.btnClose;
        // The state's load handler runs when the dialog first shows.
        dlg.Load += st.DialogLoad;
        dlg.ShowDialog(this);
    }

    private void Notify(string text, string title, MessageBoxIcon icon = MessageBoxIcon.Information) =>
        MessageBox.Show(this, text, title, MessageBoxButtons.OK, icon);

    /// <summary>
    /// The trimmed station callsign, or an empty string when none is set; uploads, exports and
    /// checks use it, and several refuse to run without it.
    /// </summary>
    private string MyCall => _logbook.StationGet("Callsign", "").Trim();

    /// <summary>Reads an ADIF file, fills own call, contest and country, and adds the QSOs that are
    /// not in the log yet (or all of them, when asked to).</summary>
    private void ImportAdif()
    {
        using var ofd = new OpenFileDialog { Filter = "ADIF files (*.adi;*.adif)|*.adi;*.adif|All files (*.*)|*.*", Title = "Import ADIF" };
        if (ofd.ShowDialog(this) != DialogResult.OK) return;
        // The whole file is read into memory and parsed in one go.
        ImportAdif(File.ReadAllText(ofd.FileName));
    }

    private void ImportAdif(string adif)
    {
        var st = new ImportScanState
        {
            sc = DeviceDpi / 96f, form = this, parsed = AdifHelper.Import(adif), cs = MyCall, op = _logbook.StationGet("Operator", "").Trim(),
            isContestLog = _logbook.IsContestLog, dupeRecs = new(), newRecs = new(),
            existingKeys = new HashSet<string>(_logbook.Records.Select(r => $"{r.Callsign.ToUpper()}_{r.Date}_{(r.Time.Length >= 5 ? r.Time[..5] : r.Time)}")),
            pgBar = _pgBar, lblCounter = _lblProg,
        };
        // Nothing is scanned or added when the file yields no QSOs.
        if (st.parsed.Count == 0) { Notify("The file holds no QSOs.", "Import ADIF", MessageBoxIcon.Warning); return; }
        // The progress bar counts parsed QSOs; the state gets the bar and the label to advance
        // while it scans.
        _pgBar.Maximum = st.parsed.Count;
        _pgBar.Visible = true;
        // The finally block hides the bar and clears the label even if the scan throws.
        try { st.ScanRecords(); }
        finally { _pgBar.Visible = false; _lblProg.Text = ""; }

        // Only QSOs not yet in the log are added unless the user asks for all.
        var add = st.newRecs;
        if (st.dupeRecs.Count > 0)
        {
            // The result starts as "cancel", so closing the choice dialog without pressing a
            // button cancels the import.
            var choice = new ChoiceDialogState { sc = st.sc, bx = st.Scaled(10), result = "cancel" };
            using var dlg = choice.dlg = new Form
            {
                Text = "Import ADIF", Icon = UITheme.AppIcon, FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent,
                MinimizeBox = false, MaximizeBox = false, ClientSize = new Size(choice.Scaled(330), choice.Scaled(116)), Font = new Font("Arial", 9F),
            };
            dlg.Controls.Add(new Label { Location = new Point(choice.Scaled(10), choice.Scaled(10)), Size = new Size(choice.Scaled(310), choice.Scaled(56)),
                Text = $"{st.parsed.Count} QSO(s) read: {st.newRecs.Count} new, {st.dupeRecs.Count} already in the log." });
            choice.AddButton("Skip Dupes", "skip", SystemColors.Control);
            choice.AddButton("Import All", "all", SystemColors.Control);
            choice.AddButton("Cancel", "cancel", SystemColors.Control);
            if (dlg.ShowDialog(this) != DialogResult.OK || choice.result == "cancel") return;
            // "Import All" appends the duplicates after the new QSOs; "Skip Dupes" keeps only the
            // new ones.
            if (choice.result == "all") add = st.newRecs.Concat(st.dupeRecs).ToList();
        }
        foreach (var r in add) _logbook.AddRecord(r);
        RefreshGrid();
        // Saved once, by the main window on LogbookChanged.
        LogbookChanged?.Invoke();
        // The count is of what was added, so with skipped duplicates it can be less than the count
        // read.
        Notify($"{add.Count} QSO(s) imported.", "Import ADIF");
    }

    /// <summary>Writes the QSOs of the ticked modes (all of the shown ones by default) to an ADIF file.</summary>
    private void ExportAll()
    {
        var st = new ModeFilterState { form = this, modeChks = new() };
        using var dlg = new Form
        {
            Text = "Export ADIF", Icon = UITheme.AppIcon, FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent,
            MinimizeBox = false, MaximizeBox = false, Font = new Font("Arial", 9F), AutoScroll = true,
        };
        // Only modes among the currently shown rows are offered, ignoring case, so the filter and
        // search also limit the export.
        var modes = _displayedIndices.Select(i => _logbook.Records[i].Mode).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(m => m).ToList();
        st.chkAll = new CheckBox { Text = "All modes", Checked = true, Location = new Point(st.Scaled(10), st.Scaled(10)), AutoSize = true };
        int y = st.Scaled(36);
        foreach (var m in modes)
        {
            // An empty mode shows as "(none)" while its Tag keeps the empty string, so the match
            // later still works.
            var c = new CheckBox { Text = m.Length > 0 ? m : "(none)", Tag = m, Checked = true, Location = new Point(st.Scaled(26), y), AutoSize = true };
            // One handler is made on first use and shared, so every mode box hooks the same
            // delegate.
            c.CheckedChanged += st.modeCheckedHandler ??= st.ModeCheckedChanged;
            st.modeChks.Add(c);
            y += st.Scaled(24);
        }
        st.chkAll.CheckedChanged += st.AllCheckedChanged;
        var ok = new Button { Text = "Export...", DialogResult = DialogResult.OK, Location = new Point(st.Scaled(10), y + st.Scaled(8)), Size = new Size(st.Scaled(90), st.Scaled(28)) };
        var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(st.Scaled(110), y + st.Scaled(8)), Size = new Size(st.Scaled(90), st.Scaled(28)) };
        dlg.Controls.Add(st.chkAll);
        dlg.Controls.AddRange(st.modeChks.ToArray());
        dlg.Controls.AddRange(new Control[] { ok, cancel });
        // The height follows the number of modes up to 560 scaled pixels; AutoScroll lets the user
        // reach the rest.
        dlg.ClientSize = new Size(st.Scaled(260), Math.Min(y + st.Scaled(46), st.Scaled(560)));
        dlg.AcceptButton = ok; dlg.CancelButton = cancel;
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        // The set ignores case, so a ticked "FT8" also takes records stored as "ft8".
        var picked = new HashSet<string>(st.modeChks.Where(c => c.Checked).Select(c => (string)c.Tag!), StringComparer.OrdinalIgnoreCase);
        // The records are written in the grid's current order.
        var recs = _displayedIndices.Select(i => _logbook.Records[i]).Where(r => picked.Contains(r.Mode)).ToList();
        using var sfd = new SaveFileDialog
        {
            Filter = "ADIF files (*.adi)|*.adi", Title = "Export ADIF", InitialDirectory = ExportFolders.Ensure(ExportTopic.Adif),
            FileName = $"{LogbookName}_{DateTime.Now:yyyyMMdd}.adi",
        };
        if (sfd.ShowDialog(this) != DialogResult.OK) return;
        File.WriteAllText(sfd.FileName, AdifHelper.Export(recs, MyCall));
        Notify($"{recs.Count} QSO(s) exported to {sfd.FileName}.", "Export ADIF");
    }

    /// <summary>The contest log as a Cabrillo file, with the claimed score when the main window can score it.</summary>
    private void ExportCabrilloAll()
    {
        // The export runs only for a logbook that has a contest set.
        if (_logbook.Contest is not { } contest) return;
        // The score stays empty when no scoring function is set or it returns nothing.
        string score = ScoreOf?.Invoke(_logbook.Records) is { } s ? s.Total.ToString() : "";
        // The station's section goes on the LOCATION: line and behind the sent exchange.
        string section = _logbook.StationGet("ARRL Section", "").Trim();
        // The location column is added only when a section is set.
        var location = section.Length > 0 ? new LocationColumn("LOCATION", [], [], section, PrefixOf) : null;
        var result = CabrilloWriter.Write(_logbook.Records, CabrilloWriter.HeaderFor(_logbook, contest, score), location);
        using var sfd = new SaveFileDialog
        {
            Filter = "Cabrillo files (*.log;*.cbr)|*.log;*.cbr|All files (*.*)|*.*", Title = "Export Cabrillo",
            InitialDirectory = ExportFolders.Ensure(ExportTopic.Cabrillo), FileName = $"{MyCall.Replace('/', '-')}_{contest.Name}.log",
        };
        if (sfd.ShowDialog(this) != DialogResult.OK) return;
        File.WriteAllText(sfd.FileName, result.Text);
        // Each non-zero counter of the writer result adds one line, and any note switches the
        // message to a warning.
        var notes = new List<string>();
        if (result.SkippedNoDateTime > 0) notes.Add($"{result.SkippedNoDateTime} without date or time left out");
        if (result.UnknownMode > 0) notes.Add($"{result.UnknownMode} with a mode Cabrillo does not know (written as CW)");
        if (result.EmptyExchange > 0) notes.Add($"{result.EmptyExchange} with an empty received exchange");
        if (result.NoFrequency > 0) notes.Add($"{result.NoFrequency} without frequency or band");
        if (result.NoTransmitter > 0) notes.Add($"{result.NoTransmitter} without a transmitter number");
        Notify($"{result.Qsos} QSO(s) written to {sfd.FileName}." + (notes.Count > 0 ? "\n\n" + string.Join("\n", notes) : ""), "Export Cabrillo",
            notes.Count > 0 ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
    }

    /// <summary>Field key of the bulk edit to the check its value must pass.</summary>
    private static readonly Dictionary<string, QsoFormat.Kind> BulkFormats = new()
    {
        ["frequency"] = QsoFormat.Kind.Frequency, ["freqrx"] = QsoFormat.Kind.Frequency, ["bandrx"] = QsoFormat.Kind.BandRx,
        ["sent"] = QsoFormat.Kind.Rst, ["received"] = QsoFormat.Kind.Rst, ["locator"] = QsoFormat.Kind.Locator, ["myloc"] = QsoFormat.Kind.Locator,
        ["cqzone"] = QsoFormat.Kind.CqZone, ["ituzone"] = QsoFormat.Kind.ItuZone, ["prop"] = QsoFormat.Kind.Propagation,
        ["myop"] = QsoFormat.Kind.Operator, ["mycall"] = QsoFormat.Kind.Callsign,
    };

    /// <summary>
    /// The preset modes come first when the mode list is built, so their spelling wins when the log
    /// holds the same mode in another case.
    /// </summary>
    private static readonly string[] BulkModes = ["CW", "SSB", "AM", "FM", "RTTY", "PSK31", "FT8", "FT4", "JT65", "MFSK", "OLIVIA", "SSTV", "DIGITALVOICE"];
    /// <summary>
    /// Preset bands for the band combo box.
    /// </summary>
    private static readonly string[] BulkBands = ["160m", "80m", "60m", "40m", "30m", "20m", "17m", "15m", "12m", "10m", "6m", "4m", "2m", "70cm", "23cm", "13cm"];
    /// <summary>
    /// Choices for all six confirmation combos; "Queued" under QSL sent also puts the QSO into the
    /// QSL queue.
    /// </summary>
    private static readonly string[] BulkConfirm = ["Yes", "No", "Requested", "Queued", "Invalid"];

    /// <summary>Changes the ticked fields of every selected QSO at once.</summary>
    private void BulkEdit()
    {
        // The dialog works on record indices taken now; nothing opens without a selection.
        var selected = SelectedIndices();
        if (selected.Count == 0) return;
        // recordAt gives the state access to records by index without handing it the logbook.
        var st = new BulkEditState { owner = this, sc = DeviceDpi / 96f, fields = new(), heads = new(), selected = selected, recordAt = i => _logbook.Records[i] };
        // Each field row moves down by 28 pixels at 96 DPI.
        st.step = st.Scale(28);
        using var dlg = st.dlg = new Form
        {
            Text = $"Bulk Edit — {selected.Count} QSO(s)", Icon = UITheme.AppIcon, FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition = FormStartPosition.CenterParent, MinimizeBox = false, MaximizeBox = false, Font = new Font("Arial", 9F),
        };
        // Duplicate items are dropped ignoring case; the combo box keeps its default editable
        // style, so a value can be typed as well as picked.
        ComboBox Cbo(IEnumerable<string> items) { var c = new ComboBox(); c.Items.AddRange(items.Distinct(StringComparer.OrdinalIgnoreCase).Cast<object>().ToArray()); return c; }
        // For example, log entries of "ft8" collapse into the preset "FT8".
        var modes = BulkModes.Concat(_logbook.Records.Select(r => r.Mode).Where(m => m.Length > 0));
        st.AddHeading("QSO");
        // The third argument is the field key; keys listed in BulkFormats are checked against the
        // matching format.
        st.AddField("Band", Cbo(BulkBands), "band");
        st.AddField("Mode", Cbo(modes), "mode");
        st.AddField("Frequency", new TextBox(), "frequency");
        st.AddField("Submode", new TextBox(), "submode");
        st.AddField("Sent", new TextBox(), "sent");
        st.AddField("Received", new TextBox(), "received");
        st.AddField("Sent exch. (STX)", new TextBox(), "stx");
        st.AddField("Rcvd exch. (SRX)", new TextBox(), "srx");
        st.AddField("Contest", new TextBox(), "contest");
        st.AddField("Propagation", new TextBox(), "prop");
        st.AddField("Satellite", new TextBox(), "satellite");
        st.AddField("Comment", new TextBox(), "comment");
        st.AddHeading("Station worked");
        st.AddField("Name", new TextBox(), "name");
        st.AddField("Country", new TextBox(), "country");
        st.AddField("Locator", new TextBox(), "locator");
        st.AddField("State", new TextBox(), "state");
        st.AddField("CQ zone", new TextBox(), "cqzone");
        st.AddField("ITU zone", new TextBox(), "ituzone");
        st.AddField("POTA", new TextBox(), "pota");
        st.AddField("WWFF", new TextBox(), "wwff");
        st.AddHeading("My station");
        st.AddField("My callsign", new TextBox(), "mycall");
        st.AddField("My operator", new TextBox(), "myop");
        st.AddField("My locator", new TextBox(), "myloc");
        st.AddField("My POTA", new TextBox(), "mypota");
        st.AddHeading("Confirmations");
        st.AddField("QSL sent", Cbo(BulkConfirm), "qslsent");
        st.AddField("QSL received", Cbo(BulkConfirm), "qslrcvd");
        st.AddField("LoTW sent", Cbo(BulkConfirm), "lotwsent");
        st.AddField("LoTW received", Cbo(BulkConfirm), "lotwrcvd");
        st.AddField("eQSL sent", Cbo(BulkConfirm), "eqslsent");
        st.AddField("eQSL received", Cbo(BulkConfirm), "eqslrcvd");
        st.FinishRow();
        // Every field starts disabled and is enabled only while its tick box is checked, so only
        // ticked fields take part.
        foreach (var (chk, ctrl, _) in st.fields)
        {
            ctrl.Enabled = false;
            var c = ctrl;
            chk.CheckedChanged += (_, _) => c.Enabled = chk.Checked;
            dlg.Controls.Add(chk);
            dlg.Controls.Add(ctrl);
        }
        dlg.Controls.AddRange(st.heads.ToArray());
        // The buttons sit below the longer of the two field columns.
        int y = Math.Max(st.yL, st.yR) + st.Scale(8);
        var apply = new Button { Text = "Apply", Location = new Point(st.Scale(560), y), Size = new Size(st.Scale(80), st.Scale(28)) };
        var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(st.Scale(650), y), Size = new Size(st.Scale(80), st.Scale(28)) };
        apply.Click += st.ApplyClick;
        dlg.Controls.AddRange(new Control[] { apply, cancel });
        dlg.CancelButton = cancel;
        dlg.ClientSize = new Size(st.Scale(740), y + st.Scale(40));
        // Nothing below runs unless the dialog ends with OK.
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        // The QSOs collected in _bulkNewlyIn are queued only once the dialog has closed with OK.
        foreach (var r in _bulkNewlyIn) r.QslQueued = true;
        Save();
        RefreshGrid();
        UpdateQueueButton();
        LogbookChanged?.Invoke();
    }

    private sealed partial class BulkEditState
    {
        /// <summary>
        /// A field counts only while its tick box is checked.
        /// </summary>
        internal static bool BulkFieldSelected((CheckBox Chk, Control Ctrl, string Field) f) => f.Chk.Checked;

        /// <summary>Setting QSL sent to Queued puts the QSOs into the QSL queue.</summary>
        internal static bool BulkFieldMarksNew((CheckBox Chk, Control Ctrl, string Field) f) =>
            f.Chk.Checked && f.Field == "qslsent" && ReadBulkValue(f.Ctrl) == "Queued";

        /// <summary>
        /// A record counts as new to the queue only if it is not queued yet, so queuing it again
        /// does not count twice.
        /// </summary>
        internal static bool BulkRecordIsNew(QsoRecord r) => !r.QslQueued;

        /// <summary>
        /// A combo box gives its selected item, or the typed text when none is selected; any other
        /// control gives its text; both trimmed.
        /// </summary>
        internal static string ReadBulkValue(Control c) => c is ComboBox cb ? (cb.SelectedItem?.ToString() ?? cb.Text).Trim() : c.Text.Trim();
    }

    private void QrzLookup(bool station)
    {
        // Nothing happens without a selection.
        var sel = SelectedIndices();
        if (sel.Count == 0) return;
        // Both the QRZ.com user name and password must be set before any request is made.
        if (_settings.QrzUsername.Length == 0 || _settings.QrzPassword.Length == 0)
        {
            Notify("Enter your QRZ.com user name and password in the settings first.", "QRZ Lookup", MessageBoxIcon.Warning);
            return;
        }
        // The wait is not disposed here; it goes to the lookup along with the selection and the
        // login.
        var wait = ShowWait($"Looking up {sel.Count} QSO(s) on QRZ.com, please wait...");
        // The task is discarded, not awaited, so this method returns at once while the lookup
        // continues.
        _ = station ? ApplyQrzStation(sel, _settings.QrzUsername, _settings.QrzPassword, wait)
                    : ApplyQrzNames(sel, _settings.QrzUsername, _settings.QrzPassword, wait);
    }

    /// <summary>Sends the selected QSOs to one of the online logbooks.</summary>
    private async void UploadSelected(string target)
    {
        // The selected records are taken before any await, so a later change of selection does not
        // change what is sent.
        var recs = SelectedIndices().Select(i => _logbook.Records[i]).ToList();
        if (recs.Count == 0) return;
        // Reads a trimmed value from the logbook's station data; a missing key gives an empty
        // string.
        string S(string key) => _logbook.StationGet(key, "").Trim();
        switch (target)
        {
            case "ClubLog":
                // Club Log needs both the e-mail and the password; the upload is awaited and
                // returns without the progress bar used below.
                if (S("ClubLogEmail").Length == 0 || S("ClubLogPassword").Length == 0) { Notify("Enter your Club Log e-mail and password in the station setup first.", "Club Log", MessageBoxIcon.Warning); return; }
                await UploadToClubLog(recs, MyCall, S("ClubLogEmail"), S("ClubLogPassword"));
                return;
            case "LoTW":
                // LoTW needs a TQSL path that exists on disk.
                if (_settings.TqslPath.Length == 0 || !File.Exists(_settings.TqslPath)) { Notify("Set the path to TQSL in the settings first.", "LoTW", MessageBoxIcon.Warning); return; }
                UploadLotw(recs, MyCall, S("LoTWLocation"), _settings.TqslPath);
                return;
        }
        // QRZ uses its API key; every other target falls to the QO-100 DX Club key.
        string key = target == "QRZ" ? S("QRZAPI") : S("Qo100DxApiKey");
        if (key.Length == 0) { Notify("Enter the API key in the station setup first.", target == "QRZ" ? "QRZ Logbook" : "QO-100 DX Club", MessageBoxIcon.Warning); return; }
        // The bar counts records for the QRZ and QO-100 uploads.
        _pgBar.Maximum = recs.Count;
        _pgBar.Value = 0;
        _pgBar.Visible = true;
        (int ok, int fail, List<string> failures, bool refused) r;
        try
        {
            // The uploads run on a pool thread so the window stays responsive; the QRZ result has
            // no refusal flag, so false is filled in.
            if (target == "QRZ") { var q = await Task.Run(() => UploadToQRZ(recs, MyCall, key)); r = (q.Ok, q.Fail, q.Failures, false); }
            else r = await Task.Run(() => UploadToQO100Dx(recs, MyCall, key));
        }
        finally { _pgBar.Visible = false; _lblProg.Text = ""; }
        // At most 15 failure lines are listed; any failure turns the message into a warning.
        Notify($"{r.ok} QSO(s) uploaded, {r.fail} failed." + (r.refused ? "\nThe key was refused; the rest were not sent." : "")
            + (r.failures.Count > 0 ? "\n\n" + string.Join("\n", r.failures.Take(15)) : ""), "Upload", r.fail > 0 ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
    }

    /// <summary>The station callsign the LoTW check downloads for; null (after saying so) when none is set.</summary>
    private LotwCall? GetCert()
    {
        // Without a station callsign the check cannot run; the user is told and null comes back.
        if (MyCall.Length > 0) return new LotwCall(MyCall);
        Notify("Set the station callsign in the station setup first.", "Check LoTW Confirmations", MessageBoxIcon.Warning);
        return null;
    }

    private sealed record LotwCall(string Call);

    /// <summary>
    /// Only logs that the check stopped.
    /// </summary>
    private void StopLotwCheck() => AppLogger.Lotw.Info("Confirmation check stopped.");

    /// <summary>"yyyy-MM-dd HH:mm" of a QSO's date and time, or null without a date.</summary>
    private static string? IsoTime(string date, string time) =>
        date.Trim().Length == 0 ? null : (date.Trim() + " " + (time.Trim().Length >= 5 ? time.Trim()[..5] : time.Trim())).Trim();

    /// <summary>
    /// One shared client for the eQSL and Club Log checks, with a 120-second timeout per request.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(120) };

    /// <summary>Downloads the eQSL inbox (since the last check, or all of it with Shift) and marks what it confirms.</summary>
    private async void CheckEqslConfirmations(bool all)
    {
        // The user name is trimmed but the password is kept exactly as stored.
        string user = _logbook.StationGet("EqslUser", "").Trim(), pass = _logbook.StationGet("EqslPassword", "");
        // An empty eQSL user name falls back to the station callsign.
        if (user.Length == 0) user = MyCall;
        if (user.Length == 0 || pass.Length == 0) { Notify("Enter your eQSL user name and password in the station setup first.", "Check eQSL", MessageBoxIcon.Warning); return; }
        // An empty "since" asks for the whole inbox.
        string since = all ? "" : _logbook.StationGet("EqslLastCheck", "");
        // The using keeps the wait cursor until the method ends, including after the await and in
        // the error paths.
        using var wait = ShowWait("Checking eQSL confirmations, please wait...");
        try
        {
            // No cancellation is passed, so the request runs until it ends or times out.
            var (records, error) = await EqslService.FetchInboxAsync(Http, user, pass, _logbook.StationGet("EqslQthNickname", ""), since, CancellationToken.None);
            if (error != null) { Notify(error, "Check eQSL", MessageBoxIcon.Error); return; }
            var applied = EqslService.Apply(_logbook.Records, records);
            // The last-check date is written as yyyyMMdd in UTC only after a successful fetch; an
            // error or exception leaves the old date.
            _logbook.Station["EqslLastCheck"] = DateTime.UtcNow.ToString("yyyyMMdd");
            Save();
            RefreshGrid();
            LogbookChanged?.Invoke();
            Notify($"{applied.NewlyConfirmed} QSO(s) newly confirmed by eQSL, {applied.Unmatched.Count} not found in the log.", "Check eQSL");
        }
        catch (Exception ex) { Notify(ex.Message, "Check eQSL", MessageBoxIcon.Error); }
    }

    /// <summary>Asks Club Log which QSOs it matched (since the last check, or all with Shift) and marks them.</summary>
    private async void CheckClubLogMatches(bool all)
    {
        string email = _logbook.StationGet("ClubLogEmail", "").Trim(), pass = _logbook.StationGet("ClubLogPassword", "");
        if (email.Length == 0 || pass.Length == 0 || MyCall.Length == 0) { Notify("Enter your callsign and Club Log e-mail and password in the station setup first.", "Club Log", MessageBoxIcon.Warning); return; }
        // A missing or unparsable last-check date, or Shift, gives null, which asks for all
        // matches.
        DateTime? since = !all && DateTime.TryParse(_logbook.StationGet("ClubLogLastCheck", ""), out var d) ? d : null;
        using var wait = ShowWait("Checking Club Log matches, please wait...");
        try
        {
            var (matches, error) = await ClubLogService.FetchMatchesAsync(Http, email, pass, MyCall, since, CancellationToken.None);
            if (error != null) { Notify(error, "Club Log", MessageBoxIcon.Error); return; }
            var applied = ClubLogService.ApplyMatches(_logbook.Records, matches, DateTime.UtcNow);
            // Stored as yyyy-MM-dd, a form the TryParse above reads back next time; it differs
            // from the eQSL date form.
            _logbook.Station["ClubLogLastCheck"] = DateTime.UtcNow.ToString("yyyy-MM-dd");
            Save();
            RefreshGrid();
            LogbookChanged?.Invoke();
            Notify($"{applied.NewlyMatched} QSO(s) newly matched by Club Log, {applied.Unmatched.Count} not found in the log.", "Club Log");
        }
        catch (Exception ex) { Notify(ex.Message, "Club Log", MessageBoxIcon.Error); }
    }
}
