/*
 * Shows the entries of a MemoryBook in a modeless window, filtered by the group chosen on the left
 * and by a search box, and lets the user recall, store, add, edit, duplicate, move and delete
 * entries and manage the groups. Every change to the book goes through Changed, which saves it,
 * rebuilds the group list and refills the grid, keeping the selection and the column sort the user
 * chose. The radio is reached only through the RigNow and Recall delegates the caller sets; while
 * RigNow is unset or reports not Ok, Recall and Store current are disabled. The dialogs sit in
 * replaceable delegates, and the window bounds are saved on closing and restored, rescaled for
 * DPI, on load.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using ShackAssistant.Helpers;

namespace ShackAssistant.Forms;

/// <summary>Memory Manager: the list of named frequency+mode entries of <see cref="MemoryBook"/>,
/// in groups (Nets, SSTV, Contest, ...), with Recall, Store current and plain editing. Modeless,
/// like Call Book and Solar Monitor.</summary>
internal sealed class MemoryManagerForm : Form
{
    /// <summary>
    /// Asked for whether a radio answers and where it is, with its frequency in Hz and its mode; it
    /// is called on every button update and before each recall or store, and null is treated as no
    /// radio.
    /// </summary>
    public Func<(bool Ok, long Hz, string Mode)>? RigNow;
    /// <summary>
    /// A null return makes DoRecall show "Radio to" plus the entry; any other text goes to the
    /// status label as it is.
    /// </summary>
    public Func<MemoryEntry, string>? Recall;   // puts the memory on the radio; returns the report

    private readonly AppSettings _settings;
    /// <summary>
    /// Edits change this book's entries and groups in place; they reach disk only through Changed.
    /// </summary>
    private readonly MemoryBook _book;

    private readonly ListBox _groups;
    private readonly DataGridView _grid;
    private readonly TextBox _search;
    private readonly Button _btnStore, _btnRecall, _btnNew, _btnEdit, _btnDelete;
    private readonly Button _btnAddGroup, _btnRenameGroup, _btnDeleteGroup;
    private readonly Label _status;
    private readonly ToolTip _tips = new() { AutoPopDelay = 15_000 };
    private const string All = "All", NoGroup = "(no group)";

    public MemoryManagerForm(AppSettings settings, MemoryBook? book = null)
    {
        _settings = settings;
        // A failed load leaves Problem set, which the Load handler below reports.
        _book = book ?? MemoryBook.Load();

        // Yes deletes the memories with the group, No keeps them without a group, and Cancel (the
        // default button) aborts; DeleteGroup maps these three answers.
        AskDeleteGroup = (g, n) => MessageBox.Show(this,
            $"Delete the group '{g}'?\n\nYes: together with its {n} memories\nNo: keep the memories, without a group",
            "Memory Manager", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question, MessageBoxDefaultButton.Button3);
        // Returns the dialog's Result on OK and null on cancel, so callers add or replace nothing
        // when the user cancels.
        EditDialog = (e, title) =>
        {
            using var f = new MemoryEditForm(e, _book.Groups, title);
            return f.ShowDialog(this) == DialogResult.OK ? f.Result : null;
        };

        // Layout is suspended while the controls are built and resumed at the end of the
        // constructor.
        SuspendLayout();
        AutoScaleDimensions = new SizeF(96f, 96f);
        AutoScaleMode = AutoScaleMode.Dpi;
        Text = UITheme.WindowTitle("Memory Manager");
        Font = new Font("Arial", 9f);
        ClientSize = new Size(760, 440);
        MinimumSize = new Size(620, 320);
        StartPosition = FormStartPosition.CenterParent;

        // Left: the groups.
        _groups = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false };
        _groups.SelectedIndexChanged += (_, _) => { FillGrid(); UpdateButtons(); };
        _btnAddGroup = Btn("New group…", "Make a group, for instance Nets, SSTV or Contest.");
        _btnRenameGroup = Btn("Rename…", "Give the chosen group another name; its memories go along.");
        _btnDeleteGroup = Btn("Delete", "Delete the chosen group - you are asked what happens to its memories.");
        _btnAddGroup.Click += (_, _) => AddGroup();
        _btnRenameGroup.Click += (_, _) => RenameGroup();
        _btnDeleteGroup.Click += (_, _) => DeleteGroup();
        var left = new Panel { Dock = DockStyle.Left, Width = 190, Padding = new Padding(8, 8, 4, 8) };
        left.Controls.Add(_groups);
        left.Controls.Add(Row(DockStyle.Bottom, _btnAddGroup, _btnRenameGroup, _btnDeleteGroup));

        // Top of the list: search and Store current.
        _search = new TextBox { Width = 220, PlaceholderText = "Search", Margin = new Padding(0, 2, 12, 0) };
        _search.TextChanged += (_, _) => FillGrid();
        _tips.SetToolTip(_search, "Search in name, note and frequency.");
        _btnStore = Btn("Store current", "Store where the radio is now - frequency and mode - in the chosen group.");
        _btnStore.Click += (_, _) => StoreCurrent();
        var top = Row(DockStyle.Top, _search, _btnStore);

        _grid = new DataGridView
        {
            Dock = DockStyle.Fill,
            ReadOnly = true,
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            AllowUserToResizeRows = false,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            MultiSelect = true,
            RowHeadersVisible = false,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
            BackgroundColor = SystemColors.Window,
        };
        // FillWeight shares the grid width in proportion, 30:18:10:16:26; the column names are
        // looked up by the Freq alignment and by SortCompare.
        foreach (var (name, head, weight) in new[]
        {
            ("Name",  "Name",      30f), ("Freq", "Frequency", 18f), ("Mode", "Mode", 10f),
            ("Group", "Group",     16f), ("Note", "Note",      26f),
        })
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = name, HeaderText = head, FillWeight = weight, SortMode = DataGridViewColumnSortMode.Automatic });
        _grid.Columns["Freq"].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
        _grid.SortCompare += (_, e) =>
        {
            // Click on the Freq column sorts by the frequency number - "7.030" and "14.074"
            // would otherwise compare as text.
            if (e.Column.Name != "Freq") return;
            // Tag holds the MemoryEntry that FillGrid put on the row, so 7030000 Hz sorts before
            // 14074000 Hz.
            var a = (MemoryEntry)_grid.Rows[e.RowIndex1].Tag!;
            var b = (MemoryEntry)_grid.Rows[e.RowIndex2].Tag!;
            e.SortResult = a.Hz.CompareTo(b.Hz);
            e.Handled = true;
        };
        // RowIndex is -1 on the header row, so double-clicking a header only sorts.
        _grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) DoRecall(); };
        _grid.KeyDown += (_, e) =>
        {
            // Enter recalls and Delete asks and deletes; Handled keeps the grid from also acting
            // on these keys.
            if (e.KeyCode == Keys.Enter) { e.Handled = true; DoRecall(); }
            else if (e.KeyCode == Keys.Delete) { e.Handled = true; DeleteSelected(); }
        };
        _grid.SelectionChanged += (_, _) => UpdateButtons();
        _grid.ContextMenuStrip = GridMenu();

        _btnRecall = Btn("Recall", "Put the radio on the chosen memory (double-click or Enter does the same).");
        _btnNew = Btn("New…", "Type a memory in yourself - also without a radio.");
        _btnEdit = Btn("Edit…", "Change the chosen memory.");
        _btnDelete = Btn("Delete", "Delete the chosen memories.");
        _btnRecall.Click += (_, _) => DoRecall();
        _btnNew.Click += (_, _) => NewEntry();
        _btnEdit.Click += (_, _) => EditSelected();
        _btnDelete.Click += (_, _) => DeleteSelected();
        _status = new Label { AutoSize = true, ForeColor = Color.DimGray, Margin = new Padding(12, 6, 0, 0) };
        var bottom = Row(DockStyle.Bottom, _btnRecall, _btnNew, _btnEdit, _btnDelete, _status);

        var right = new Panel { Dock = DockStyle.Fill, Padding = new Padding(4, 2, 8, 2) };
        // Docking takes the last added control first, so top and bottom take their strips and the
        // grid, added first, fills what is left; on the form, left docks before right fills.
        right.Controls.Add(_grid);
        right.Controls.Add(top);
        right.Controls.Add(bottom);
        Controls.Add(right);
        Controls.Add(left);

        // The warning runs on Load, so it is owned by the form and comes with the window.
        if (_book.Problem != null)
            Load += (_, _) => MessageBox.Show(this, "The memory file could not be read. It was put aside as\n" + _book.Problem + "\nand the list starts empty.",
                "Memory Manager", MessageBoxButtons.OK, MessageBoxIcon.Warning);

        RestoreBounds_();
        // The DPI is saved with the bounds so RestoreBounds_ can rescale them on a screen with
        // another DPI.
        FormClosing += (_, _) => _settings.SaveWindowBounds("MemoryManagerWindow", Bounds, DeviceDpi);
        // Selecting All sets SelectedIndex, whose handler fills the grid for the first time.
        FillGroups(All);
        ResumeLayout(false);
        PerformLayout();
        UITheme.Apply(this);
    }

    private void RestoreBounds_()
    {
        // With nothing saved, the window keeps CenterParent.
        var saved = _settings.LoadWindowBounds("MemoryManagerWindow");
        if (saved is null) return;
        StartPosition = FormStartPosition.Manual;
        Load += (_, _) =>
        {
            var (b, oldDpi) = saved.Value;
            // A size saved at 96 DPI and shown at 144 DPI grows by 1.5, so 800 x 500 becomes 1200
            // x 750; the position is not scaled.
            if (oldDpi > 0 && oldDpi != DeviceDpi)
            {
                float s = (float)DeviceDpi / oldDpi;
                b = new Rectangle(b.X, b.Y, (int)(b.Width * s), (int)(b.Height * s));
            }
            var work = Screen.FromRectangle(b).WorkingArea;
            // The size is clamped between MinimumSize and the working area of the screen the saved
            // rectangle is on.
            int w = Math.Max(MinimumSize.Width, Math.Min(b.Width, work.Width));
            int h = Math.Max(MinimumSize.Height, Math.Min(b.Height, work.Height));
            // The window is then moved inside that working area: with a 1920-wide area, a width of
            // 800 and a saved X of 1500, X becomes 1120.
            Bounds = new Rectangle(
                Math.Max(work.Left, Math.Min(b.X, work.Right - w)),
                Math.Max(work.Top, Math.Min(b.Y, work.Bottom - h)), w, h);
        };
    }

    #region groups

    /// <summary>The group of the chosen list item; null means "All" and "" means "(no group)".</summary>
    private string? ChosenGroup => (_groups.SelectedItem as GroupItem)?.Group;

    /// <summary>Fills the group list (All, the groups alphabetically, (no group)) and selects
    /// the given group - continuously after add, rename and delete.</summary>
    private void FillGroups(string select)
    {
        // Each label carries its entry count, for instance "Nets (4)"; All counts every entry.
        _groups.BeginUpdate();
        _groups.Items.Clear();
        _groups.Items.Add(new GroupItem(null, $"{All} ({_book.Entries.Count})"));
        foreach (var g in _book.Groups.OrderBy(g => g, StringComparer.OrdinalIgnoreCase))
            _groups.Items.Add(new GroupItem(g, $"{g} ({_book.Count(g)})"));
        _groups.Items.Add(new GroupItem("", $"{NoGroup} ({_book.Count("")})"));
        _groups.EndUpdate();

        // Index 0 (All) stays chosen when no item matches, as after a delete; "" matches the (no
        // group) item, and only All picks the null item.
        int idx = 0;
        for (int i = 0; i < _groups.Items.Count; i++)
        {
            var gi = (GroupItem)_groups.Items[i];
            if (select == All ? gi.Group == null : gi.Group != null && gi.Group.Equals(select, StringComparison.OrdinalIgnoreCase))
                idx = i;
        }
        _groups.SelectedIndex = idx;
    }

    /// <summary>
    /// ToString gives the ListBox its label, count included.
    /// </summary>
    private sealed record GroupItem(string? Group, string Text)
    {
        public override string ToString() => Text;
    }

    #endregion

    #region grid

    private void FillGrid()
    {
        // Entries that were selected are selected again if they are still shown after the refill.
        var keep = Selected().ToHashSet();
        string? group = ChosenGroup;   // null = All
        string q = _search.Text.Trim();

        // The sort is read before the rows are rebuilt, so it can be applied again to the new
        // rows.
        var sortCol = _grid.SortedColumn;
        var sortOrder = _grid.SortOrder;
        _grid.Rows.Clear();
        // Default order: frequency (Hz is a number - sorting on the string "7.030" and "14.074" would put 14 first).
        foreach (var e in _book.Entries.OrderBy(e => e.Hz))
        {
            // A chosen group of "" keeps only entries whose Group is empty; null (All) skips this
            // filter.
            if (group != null && !e.Group.Equals(group, StringComparison.OrdinalIgnoreCase)) continue;
            var shown = MemoryBook.FormatMHz(e.Hz);
            // In the frequency text a comma typed in the search becomes a dot, so "7,03" finds
            // "7.030"; name and note are compared as typed, without case.
            if (q.Length > 0 && !(e.Name.Contains(q, StringComparison.OrdinalIgnoreCase)
                || e.Note.Contains(q, StringComparison.OrdinalIgnoreCase)
                || shown.Contains(q.Replace(',', '.')))) continue;
            int r = _grid.Rows.Add(e.Name, shown, e.Mode, e.Group.Length > 0 ? e.Group : "", e.Note);
            _grid.Rows[r].Tag = e;
            _grid.Rows[r].Selected = keep.Contains(e);
        }
        // The sort the user chose is kept when entries are added, switched or changed.
        if (sortCol != null && sortOrder != SortOrder.None)
            _grid.Sort(sortCol, sortOrder == SortOrder.Ascending ? System.ComponentModel.ListSortDirection.Ascending : System.ComponentModel.ListSortDirection.Descending);
        // The count is of rows after group and search filtering.
        _status.Text = $"{_grid.Rows.Count} shown";
        UpdateButtons();
    }

    private List<MemoryEntry> Selected() =>
        _grid.SelectedRows.Cast<DataGridViewRow>().Select(r => r.Tag).OfType<MemoryEntry>().ToList();

    private void UpdateButtons()
    {
        int n = Selected().Count;
        // RigNow is called on every update, so each change of selection asks the radio again.
        bool rig = RigNow is not null && RigNow().Ok;
        _btnRecall.Enabled = n == 1 && rig;
        _tips.SetToolTip(_btnRecall, rig ? "Put the radio on the chosen memory (double-click or Enter does the same)."
            : "No radio connected - connect it in the main window.");
        _btnStore.Enabled = rig;
        _btnEdit.Enabled = n == 1;
        _btnDelete.Enabled = n > 0;
        string? g = ChosenGroup;
        _btnRenameGroup.Enabled = _btnDeleteGroup.Enabled = !string.IsNullOrEmpty(g);   // No group cannot be renamed
    }

    #endregion

    #region act

    /// <summary>
    /// A failed save is logged and shown, but the lists are still rebuilt, so the change stays on
    /// screen without being saved; the group to select is the one given, else the current one, else
    /// All.
    /// </summary>
    private void Changed(string? selectGroup = null)
    {
        try { _book.Save(); }
        catch (Exception ex) { AppLogger.App.Exception("Memories save", ex); MessageBox.Show(this, "Could not save: " + ex.Message, "Memory Manager"); }
        FillGroups(selectGroup ?? ChosenGroup ?? All);
        FillGrid();
    }

    private void DoRecall()
    {
        var sel = Selected();
        if (sel.Count != 1) return;
        // Checked again here because double-click, Enter and the menu reach this method without
        // going through the button's enabled state.
        if (Recall is null || RigNow is null || !RigNow().Ok) { _status.Text = "No radio connected."; return; }
        string why = Recall(sel[0]);
        _status.Text = why ?? "Radio to " + sel[0].Shown;
    }

    private void StoreCurrent()
    {
        if (RigNow is null) return;
        var (ok, hz, mode) = RigNow();
        if (!ok) return;
        // The chosen group is preset, with All (null) becoming no group.
        var e = new MemoryEntry { Hz = hz, Mode = mode, Group = ChosenGroup ?? "",
            Name = ($"{MainForm.BandFor(hz / 1e6)} {MemoryBook.FormatMHz(hz)}").Trim() };
        var made = EditDialog!(e, "Store current");
        if (made == null) return;
        _book.Entries.Add(made);
        // Registers a group typed in the dialog that the book does not have yet.
        if (made.Group.Length > 0) _book.AddGroup(made.Group);
        Changed();
        // Select runs after Changed because Changed has rebuilt every row.
        Select(made);
    }

    /// <summary>Adds a memory by hand - the normal case without a radio, where entering is the whole job.</summary>
    private void NewEntry()
    {
        var rig = RigNow?.Invoke();
        // With no radio answering, the frequency starts at 0 Hz.
        var e = new MemoryEntry { Hz = rig is { Ok: true } ? rig.Value.Hz : 0, Group = ChosenGroup ?? "" };
        if (EditDialog!(e, "New memory") is not { } made) return;
        _book.Entries.Add(made);
        if (made.Group.Length > 0) _book.AddGroup(made.Group);
        Changed();
        Select(made);
    }

    private void EditSelected()
    {
        var sel = Selected();
        if (sel.Count != 1) return;
        // The dialog works on a clone, so a cancel leaves the stored entry as it was; the result
        // replaces it at the same index in the list.
        var made = EditDialog!(sel[0].Clone(), "Edit memory");
        if (made == null) return;
        int i = _book.Entries.IndexOf(sel[0]);
        _book.Entries[i] = made;
        if (made.Group.Length > 0) _book.AddGroup(made.Group);
        Changed();
        Select(made);
    }

    private void DeleteSelected()
    {
        var sel = Selected();
        if (sel.Count == 0) return;
        string what = sel.Count == 1 ? "'" + sel[0].Shown + "'" : $"{sel.Count} memories";
        if (MessageBox.Show(this, "Delete " + what + "?", "Memory Manager", MessageBoxButtons.YesNo,
            MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
        foreach (var e in sel) _book.Entries.Remove(e);
        Changed();
    }

    /// <summary>
    /// Tag is compared by reference; moving CurrentCell to the matching row brings it into view and
    /// makes it the current row.
    /// </summary>
    private void Select(MemoryEntry e)
    {
        foreach (DataGridViewRow r in _grid.Rows)
        {
            r.Selected = r.Tag == e;
            if (r.Selected) _grid.CurrentCell = r.Cells[0];
        }
    }

    private ContextMenuStrip GridMenu()
    {
        var menu = new ContextMenuStrip();
        var recall = menu.Items.Add("Recall", null, (_, _) => DoRecall());
        var edit = menu.Items.Add("Edit…", null, (_, _) => EditSelected());
        var dup = menu.Items.Add("Duplicate", null, (_, _) =>
        {
            var sel = Selected();
            if (sel.Count != 1) return;
            // The copy keeps all fields, group included, and shows up in frequency order after the
            // refill.
            var copy = sel[0].Clone();
            _book.Entries.Add(copy);
            Changed();
            Select(copy);
        });
        var move = new ToolStripMenuItem("Move to group");
        menu.Items.Add(move);
        menu.Items.Add(new ToolStripSeparator());
        var del = menu.Items.Add("Delete", null, (_, _) => DeleteSelected());
        // Enabled states and the Move to group list are rebuilt on every opening, so groups made
        // since the last opening are offered.
        menu.Opening += (_, _) =>
        {
            int n = Selected().Count;
            bool rig = RigNow?.Invoke() is { Ok: true };
            recall.Enabled = n == 1 && rig;
            edit.Enabled = dup.Enabled = n == 1;
            move.Enabled = del.Enabled = n > 0;
            move.DropDownItems.Clear();
            foreach (var g in _book.Groups.OrderBy(g => g, StringComparer.OrdinalIgnoreCase).Append(""))
            {
                string gg = g;
                move.DropDownItems.Add(gg.Length > 0 ? gg : NoGroup, null, (_, _) =>
                {
                    // The selected entries in the book get the new group directly; "" puts them in
                    // no group.
                    foreach (var e in Selected()) e.Group = gg;
                    Changed();
                });
            }
        };
        return menu;
    }

    #endregion

    #region groups edit

    private void AddGroup()
    {
        string? name = AskName("New group", "");
        if (name == null) return;
        // A false result means the name is already there, and nothing is saved.
        if (!_book.AddGroup(name)) { _status.Text = $"There is already a group '{name}'."; return; }
        Changed(name);
    }

    private void RenameGroup()
    {
        string? g = ChosenGroup;
        if (string.IsNullOrEmpty(g)) return;
        string? name = AskName("Rename group", g);
        if (name == null) return;
        // False again means the new name is already taken.
        if (!_book.RenameGroup(g, name)) { _status.Text = $"There is already a group '{name}'."; return; }
        Changed(name);
    }

    /// <summary>Delete a group: empty - just away; with memories - the form asks including whether
    /// the memories are deleted too (otherwise they stay, without a group).</summary>
    private void DeleteGroup()
    {
        string? g = ChosenGroup;
        if (string.IsNullOrEmpty(g)) return;
        int n = _book.Count(g);
        // An empty group is deleted without asking, counted as Yes, which has no memories to
        // remove.
        var r = n == 0 ? DialogResult.Yes : AskDeleteGroup!(g, n);
        if (r == DialogResult.Cancel) return;
        _book.DeleteGroup(g, r == DialogResult.Yes);
        // All is selected because the deleted group no longer has an item.
        Changed(All);
    }

    #endregion

    #region overridable

    // Small, replaceable pieces for asking a group name, confirming a group delete and
    // entering or editing a memory.
    internal Func<string, string, string?> AskName = (title, current) =>
    {
        // InputBox gives an empty string on cancel, so cancel and a blank name both return null
        // and abort.
        string s = Microsoft.VisualBasic.Interaction.InputBox("Name of the group:", title, current).Trim();
        return s.Length > 0 ? s : null;
    };
    /// <summary>
    /// Both are set in the constructor; the callers use them with ! on that basis.
    /// </summary>
    internal Func<string, int, DialogResult>? AskDeleteGroup;
    internal Func<MemoryEntry, string, MemoryEntry?>? EditDialog;

    #endregion

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // The buttons are updated again once the window is shown, so the radio state is the one at
        // display time.
        UpdateButtons();
    }

    protected override void Dispose(bool disposing)
    {
        // The ToolTip is not in any container of the form, so it is disposed here.
        if (disposing) _tips.Dispose();
        base.Dispose(disposing);
    }

    #region helpers

    /// <summary>Button with a tooltip that explains what it does.</summary>
    private Button Btn(string text, string tip)
    {
        var b = new Button
        {
            Text = text,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            MinimumSize = new Size(70, 27),
            Padding = new Padding(4, 0, 4, 0),
            Margin = new Padding(0, 0, 6, 0),
        };
        _tips.SetToolTip(b, tip);
        return b;
    }

    internal static FlowLayoutPanel Row(DockStyle dock, params Control[] cs)
    {
        // The row wraps its controls when the window gets narrow, and with GrowOnly it does not
        // shrink below its first size.
        var f = new FlowLayoutPanel
        {
            Dock = dock,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowOnly,
            WrapContents = true,
            Padding = new Padding(0, 6, 0, 6),
        };
        f.Controls.AddRange(cs);
        return f;
    }

    #endregion
}
