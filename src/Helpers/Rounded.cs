using System.Drawing.Drawing2D;

namespace ShackAssistant.Helpers;

/// <summary>
/// The slate theme draws its buttons with rounded corners: a button taken in here gets a
/// rounded region, renewed whenever its size changes.
/// </summary>
internal static class Rounded
{
    private const int Radius = 6;

    public static void Take(Control c)
    {
        if (c is not Button b || !AppTheme.IsSlate) return;
        Shape(b);
        b.SizeChanged += (s, e) => Shape(b);
    }

    private static void Shape(Button b)
    {
        if (b.Width <= 2 * Radius || b.Height <= 2 * Radius) return;
        var path = new GraphicsPath();
        int d = 2 * Radius;
        path.AddArc(0, 0, d, d, 180, 90);
        path.AddArc(b.Width - d, 0, d, d, 270, 90);
        path.AddArc(b.Width - d, b.Height - d, d, d, 0, 90);
        path.AddArc(0, b.Height - d, d, d, 90, 90);
        path.CloseFigure();
        var old = b.Region;
        b.Region = new Region(path);
        old?.Dispose();
    }
}
