/*
 * Window listing every status-line message. It loads the existing history from
 * StatusLineLabel.Lines, then appends each new line from LineAdded and scrolls to the newest. The
 * handler is removed on FormClosed, so a closed window stops receiving lines.
 */
using ShackAssistant.Helpers;

namespace ShackAssistant.Forms;

/// <summary>The Status messages window: every line the main window's status line has shown.</summary>
internal sealed class StatusLogForm : Form
{
    private readonly ListBox _list;

    public StatusLogForm()
    {
        Text = "Status messages";
        StartPosition = FormStartPosition.Manual;
        Size = new Size(640, 300);
        _list = new ListBox { Dock = DockStyle.Fill, Font = new Font("Consolas", 9), IntegralHeight = false, HorizontalScrollbar = true };
        _list.Items.AddRange(StatusLineLabel.Lines);
        Controls.Add(_list);
        ScrollToEnd();
        StatusLineLabel.LineAdded += OnLine;
        FormClosed += (_, _) => StatusLineLabel.LineAdded -= OnLine;
        UITheme.Apply(this);
    }

    private void OnLine(string line)
    {
        if (IsDisposed) return;
        // LineAdded may arrive on another thread; the call is re-posted to the UI thread, where
        // IsDisposed is checked again.
        if (InvokeRequired) { BeginInvoke(new Action(() => OnLine(line))); return; }
        _list.Items.Add(line);
        ScrollToEnd();
    }

    private void ScrollToEnd()
    {
        // Setting TopIndex to the last item keeps the newest line in view; an empty list is
        // skipped.
        if (_list.Items.Count > 0) _list.TopIndex = _list.Items.Count - 1;
    }
}
