namespace ShackAssistant.Forms;

using Newtonsoft.Json;

/// <summary>
/// Shared plumbing for the windows whose group boxes become tabs: promoting the groups to tabs,
/// the per-tab Save button, and the dirty mark.
/// </summary>
internal static class PrintTabs
{
    /// <summary>
    /// The Save button shows this text whenever its tab holds no unsaved changes.
    /// </summary>
    const string SaveText = "Save template";

    /// <summary>Every existing group becomes the first tab of its own, in the order given.</summary>
    public static void FramesFirst(TabControl tabs, params (GroupBox frame, string title)[] frames)
    {
        for (int i = 0; i < frames.Length; i++)
        {
            var (frame, title) = frames[i];
            frame.Parent?.Controls.Remove(frame);
            frame.Location = new Point(4, 4);                 // the tab's top-left inset
            frame.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            var tab = new TabPage(title) { AutoScroll = true, UseVisualStyleBackColor = true };
            tab.Controls.Add(frame);
            // Inserting at i puts the groups ahead of any tabs the control already has, in the
            // order given.
            tabs.TabPages.Insert(i, tab);
        }

        tabs.Multiline    = true;
        tabs.SelectedIndex = 0;

        // Docked tabs take whatever width the form gives them; a fixed-size one has to be given some.
        if (tabs.Dock == DockStyle.None)
        {
            // Only reached with at least one frame: Max throws on an empty sequence.
            int want  = frames.Max(f => f.frame.Right);
            // The tab control's border and header width outside the page, e.g. a 600 wide control
            // with a 592 wide page gives 8.
            int edges = tabs.Width - tabs.DisplayRectangle.Width;
            tabs.Width = Math.Max(tabs.Width, want + edges + 8);
            // Widen the host too, or the widened tabs would be clipped at its edge.
            if (tabs.Parent is { } host && host.Width < tabs.Right) host.Width = tabs.Right;
        }
    }

    public static Button SaveButton() => new()
    {
        Text = SaveText, Size = new Size(118, 28), UseVisualStyleBackColor = true
    };

    /// <summary>Yellow while the tab holds changes that have not been saved.</summary>
    public static void ShowDirty(Button b, bool dirty)
    {
        b.Text      = dirty ? "Save template *" : SaveText;
        b.BackColor = dirty ? Color.Gold : SystemColors.Control;
        b.UseVisualStyleBackColor = !dirty;
    }

    /// <summary>
    /// Compared as JSON text, so a template that was never stored always counts as changed.
    /// </summary>
    public static bool Differs(object current, object stored) =>
        stored is null || JsonConvert.SerializeObject(current) != JsonConvert.SerializeObject(stored);

    /// <summary>
    /// The height the tabs need to hold every group, plus the tab control's own edges and a small margin.
    /// </summary>
    public static int NeededHeight(TabControl tabs)
    {
        int height = tabs.LogicalToDeviceUnits(460);          // never shorter than the smallest comfortable fit
        foreach (TabPage tab in tabs.TabPages)
            foreach (Control c in tab.Controls)
                if (c.Dock == DockStyle.None) height = Math.Max(height, c.Bottom);

        // E.g. a control 500 high with a 470 high page and content reaching 520 needs 30 + 520 + 8
        // = 558 at 96 DPI.
        return tabs.Height - tabs.DisplayRectangle.Height + height + tabs.LogicalToDeviceUnits(8);
    }
}
