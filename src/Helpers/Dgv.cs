using System.Text;

namespace ShackAssistant.Helpers;

/// <summary>Grid helpers.</summary>
internal static class Dgv
{
    /// <summary>
    /// Puts the visible rows of a grid on the clipboard as tab-separated text, headers first, so
    /// they paste into a spreadsheet; says so, or why not, in a message.
    /// </summary>
    public static void CopyContentsToClipboardUi(DataGridView grid)
    {
        var cols = grid.Columns.Cast<DataGridViewColumn>().Where(c => c.Visible).OrderBy(c => c.DisplayIndex).ToList();
        var sb = new StringBuilder();
        sb.AppendLine(string.Join("\t", cols.Select(c => c.HeaderText)));
        int rows = 0;
        foreach (DataGridViewRow row in grid.Rows)
        {
            if (!row.Visible || row.IsNewRow) continue;
            sb.AppendLine(string.Join("\t", cols.Select(c => row.Cells[c.Index].FormattedValue?.ToString() ?? "")));
            rows++;
        }
        if (rows == 0)
        {
            MessageBox.Show(grid.FindForm(), "There is nothing in the list to copy.", "Copy", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        try
        {
            Clipboard.SetText(sb.ToString());
            MessageBox.Show(grid.FindForm(), $"{rows} row{(rows == 1 ? "" : "s")} copied to the clipboard.", "Copy", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(grid.FindForm(), "The clipboard could not be used: " + ex.Message, "Copy", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }
}
