/*
 * Lays out the logbook window's toolbar row and passes grid, menu and panel events on to the
 * form's own actions. The bar and top-panel resize handlers both rerun LayoutToolbar, which itself
 * resizes the top panel, so a guard flag stops the recursion.
 */
using ShackAssistant.Helpers;
using ShackAssistant.Models;

namespace ShackAssistant.Forms;

public partial class LogbookForm : Form
{
    private void LayoutToolbar()
    {
        // _laying blocks re-entry from the resize events raised by the height changes below;
        // finally clears it even if a step throws.
        if (_laying)
        {
            return;
        }

        _laying = true;

        try
        {
            LayoutQueueIndicator();

            int gap = LogicalToDeviceUnits(6);
            int button1Top = _pnlBar.Bottom + gap;

            int x = _pnlBar.Left;

            foreach (Button btn in new[] { _btnSearchFields, _btnDisplayFilter, _btnQueue })
            {
                // Each button gets at least its text width plus 16 logical units but never shrinks
                // below its current width, and the next one starts a gap further right; at 144 DPI
                // the 6-unit gap is 9 pixels.
                int width = Math.Max(btn.Width, TextRenderer.MeasureText(btn.Text, btn.Font).Width + LogicalToDeviceUnits(16));
                btn.SetBounds(x, button1Top, width, btn.Height);
                x += width + gap;
            }

            _btnColumns.Top = button1Top;

            foreach (Button btn in new[] { _btnColumns, _btnFit })
            {
                btn.Width = Math.Max(LogicalToDeviceUnits(120), TextRenderer.MeasureText(btn.Text, btn.Font).Width + LogicalToDeviceUnits(16));
            }

            LayoutSearchStrip();
            _grp.Height = button1Top + _btnColumns.Height + LogicalToDeviceUnits(10);
            _pnlTop.Height = _grp.Bottom + gap;
        }
        finally
        {
            _laying = false;
        }
    }

    private void OnBarResize(object? s, EventArgs e)
    {
        LayoutToolbar();
    }

    private void OnTopPanelResize(object? s, EventArgs e)
    {
        LayoutToolbar();
    }

    private void OnColumnHeaderClick(object? s, DataGridViewCellMouseEventArgs e)
    {
        SortByColumn(e.ColumnIndex);
    }

    private void OnCellDoubleClick(object? s, DataGridViewCellEventArgs e)
    {
        if (e.RowIndex >= 0)
        {
            EditSelected();
        }
    }

    private void OnCellMouseDown(object? s, DataGridViewCellMouseEventArgs e)
    {
        // Right-clicking an unselected row makes it the only selection, while right-clicking a
        // selected row keeps a multi-row selection.
        if (e.Button == MouseButtons.Right && e.RowIndex >= 0 && !_grid.Rows[e.RowIndex].Selected)
        {
            _grid.ClearSelection();
            _grid.Rows[e.RowIndex].Selected = true;
        }
    }

    private void OnImportClick(object? s, EventArgs e)
    {
        ImportAdif();
    }

    private void OnExportAllClick(object? s, EventArgs e)
    {
        ExportAll();
    }

    private void OnExportCabrilloClick(object? s, EventArgs e)
    {
        ExportCabrilloAll();
    }

    private void OnCloseMenuClick(object? s, EventArgs e)
    {
        Close();
    }

    private void OnFileMenuOpening(object? s, EventArgs e)
    {
        // The Cabrillo export item and its separator appear only for contest logs.
        _sepCab.Available = _miCab.Available = _logbook.IsContestLog;
    }

    private void OnBottomPanelResize(object? s, EventArgs e)
    {
        // Keeps the close button 6 logical units from the panel's right edge.
        _btnClose.Left = _pnlBottom.ClientSize.Width - _btnClose.Width - LogicalToDeviceUnits(6);
    }

    private void OnCloseButtonClick(object? s, EventArgs e)
    {
        Close();
    }
}
