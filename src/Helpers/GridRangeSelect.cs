using System.Runtime.CompilerServices;

namespace ShackAssistant.Helpers;

// Lets Ctrl+Shift+click on a data grid add the rows from the last clicked row to the clicked one to the selection that was there
// before, instead of replacing it.
//
// Attach once per grid; further calls for the same grid are ignored. A click without Shift only remembers the row as the anchor.
public static class GridRangeSelect
{
    // Per grid state: the anchor row, the selection as it was before the Ctrl+Shift click, and whether the selection is being
    // changed from here.
    private sealed class State
    {
        public int Anchor = -1;
        public HashSet<int> Before = new();
        public bool Applying;
    }

    /// <summary>
    /// Weak keys let each grid's state be collected with the grid.
    /// </summary>
    private static readonly ConditionalWeakTable<DataGridView, State> States = new();

    private static bool CtrlShift => (Control.ModifierKeys & (Keys.Control | Keys.Shift)) == (Keys.Control | Keys.Shift);

    public static void Attach(DataGridView grid)
    {
        if (States.TryGetValue(grid, out _)) return;
        var st = new State();
        States.Add(grid, st);
        // The snapshot freezes while Ctrl+Shift is held or rows are set from here, so the grid's
        // own range click cannot overwrite it.
        grid.SelectionChanged += (_, _) => { if (!st.Applying && !CtrlShift) st.Before = Selected(grid); };
        grid.MouseUp += (_, e) =>
        {
            if (e.Button != MouseButtons.Left) return;
            var hit = grid.HitTest(e.X, e.Y);
            int row = hit.RowIndex;
            if (row < 0 || hit.Type != DataGridViewHitTestType.Cell) return;
            if ((Control.ModifierKeys & Keys.Shift) == 0) { st.Anchor = row; return; }
            // The anchor may point past the last row after rows were removed.
            if (!CtrlShift || st.Anchor < 0 || st.Anchor >= grid.RowCount) return;
            var keep = new HashSet<int>(st.Before);
            // Anchor 7, click 3: rows 3 to 7 join the earlier selection.
            int lo = Math.Min(st.Anchor, row), hi = Math.Max(st.Anchor, row);
            for (int i = lo; i <= hi; i++) keep.Add(i);
            st.Applying = true;
            try
            {
                foreach (DataGridViewRow r in grid.SelectedRows) if (!keep.Contains(r.Index)) r.Selected = false;
                // Earlier indices may exceed the current row count.
                foreach (int i in keep) if (i < grid.RowCount && !grid.Rows[i].Selected) grid.Rows[i].Selected = true;
            }
            finally { st.Applying = false; }
            st.Before = keep;
        };
    }

    private static HashSet<int> Selected(DataGridView grid)
    {
        var s = new HashSet<int>();
        foreach (DataGridViewRow r in grid.SelectedRows) s.Add(r.Index);
        return s;
    }
}
