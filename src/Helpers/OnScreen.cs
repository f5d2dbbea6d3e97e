namespace ShackAssistant.Helpers;

/// <summary>
/// Keeps windows where the user can reach them: a window that would open off every screen
/// (a monitor unplugged since its place was saved) opens on the screen of the window that
/// opened it instead, inside that screen's working area.
/// </summary>
internal static class OnScreen
{
    private static bool _installed;

    /// <summary>Called once at start, before the main window is created.</summary>
    public static void Install() => _installed = true;

    /// <summary>Notes the window that is active now as the opener of <paramref name="form"/>.</summary>
    public static void TrackOpener(Form form)
    {
        if (!_installed) return;
        var opener = Form.ActiveForm;
        form.Load += (s, e) => Keep(form, opener);
    }

    private static void Keep(Form form, Form? opener)
    {
        if (Screen.AllScreens.Any(s => s.WorkingArea.IntersectsWith(form.Bounds))) return;
        var area = (opener != null && !opener.IsDisposed ? Screen.FromControl(opener) : Screen.PrimaryScreen).WorkingArea;
        form.Location = new Point(
            Math.Max(area.Left, area.Left + (area.Width - form.Width) / 2),
            Math.Max(area.Top, area.Top + (area.Height - form.Height) / 2));
    }
}
