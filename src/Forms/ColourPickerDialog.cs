namespace ShackAssistant.Forms;

/// <summary>The colour picker's DPI helper, which the main window's layout shares.</summary>
internal static class ColourPickerDialog
{
    /// <summary>A length of 96-dpi pixels in the control's own pixels.</summary>
    public static int Dp(Control c, int px) => (int)Math.Round(px * c.DeviceDpi / 96.0);
}
