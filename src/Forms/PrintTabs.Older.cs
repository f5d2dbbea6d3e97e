using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Newtonsoft.Json;

namespace ShackAssistant.Forms;

/// <summary>
/// The mechanics around the print dialog's tabs: moving the designed frames onto tab pages,
/// sizing the tabs to them, and the Save button with its unsaved-changes mark.
/// </summary>
internal static class PrintTabs
{
    private const string SaveText = "Save template";

    /// <summary>
    /// Each frame becomes a tab page of its own, in the order given, at the front of the tabs; each
    /// page scrolls. Should a page be wider than the tabs, the tabs widen, and their host with them
    /// when it is narrower than the tabs' right edge.
    /// </summary>
    public static void FramesFirst(TabControl tabs, params (GroupBox frame, string title)[] frames)
    {
        // Insert at index i so the frames land at the front in the order given, ahead of any pages
        // the tabs already held.
        for (var i = 0; i < frames.Length; i++)
        {
            var (frame, title) = frames[i];
            // A control has one parent at a time; it is detached from the designed form before
            // being added to its page.
            frame.Parent?.Controls.Remove(frame);
            // A fixed corner anchor keeps the frame its designed size, so the page's AutoScroll
            // shows scroll bars when the page is smaller.
            frame.Location = new Point(4, 4);
            frame.Anchor = AnchorStyles.Left | AnchorStyles.Top;

            var page = new TabPage(title) { AutoScroll = true, UseVisualStyleBackColor = true };
            page.Controls.Add(frame);
            tabs.TabPages.Insert(i, page);
        }
        tabs.Multiline = true;
        tabs.SelectedIndex = 0;

        // A docked control takes its size from its host, so widening only applies to undocked
        // tabs.
        if (tabs.Dock == DockStyle.None)
        {
            var widest = frames.Max(f => f.frame.Right);
            // The chrome is the border and tab strip around the page area; the 8 is a small margin
            // past the widest frame.
            var chrome = tabs.Width - tabs.DisplayRectangle.Width;
            tabs.Width = Math.Max(tabs.Width, widest + chrome + 8);
            var host = tabs.Parent;
            if (host is not null && host.Width < tabs.Right)
                host.Width = tabs.Right;
        }
    }

    /// <summary>A new Save template button; the caller places it.</summary>
    public static Button SaveButton() => new()
    {
        Text = SaveText,
        Size = new Size(118, 28),
        UseVisualStyleBackColor = true,
    };

    /// <summary>Keeps the Save button's promise visible: gold while the tab holds unsaved changes.</summary>
    public static void ShowDirty(Button b, bool dirty)
    {
        // The star marks unsaved changes; without changes the text returns to exactly SaveText.
        b.Text = dirty ? SaveText + " *" : SaveText;
        b.BackColor = dirty ? Color.Gold : SystemColors.Control;
        // Visual styles would paint over BackColor, so they are turned off only while the gold is
        // meant to show.
        b.UseVisualStyleBackColor = !dirty;
    }

    /// <summary>
    /// Was the page changed compared with what was stored? Both are compared through their JSON
    /// serialisation; nothing stored counts as changed.
    /// </summary>
    public static bool Differs(object current, object? stored)
        => stored is null || JsonConvert.SerializeObject(current) != JsonConvert.SerializeObject(stored);

    /// <summary>
    /// The height the tabs need to show their pages: at least 460 logical pixels of page, more
    /// where an undocked control reaches lower, plus the tabs' own chrome and a small margin.
    /// </summary>
    public static int NeededHeight(TabControl tabs)
    {
        // Scaled so the 460 logical pixels hold at any DPI; c.Bottom is already in device pixels.
        var content = tabs.LogicalToDeviceUnits(460);
        foreach (TabPage page in tabs.TabPages)
            foreach (Control c in page.Controls)
                if (c.Dock == DockStyle.None)
                    content = Math.Max(content, c.Bottom);
        // For example, a 30 pixel difference between the tabs' height and their page area, with
        // content 520 and margin 8, gives 558 at 96 DPI.
        return tabs.Height - tabs.DisplayRectangle.Height + content + tabs.LogicalToDeviceUnits(8);
    }
}
