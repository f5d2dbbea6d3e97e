using System.Drawing;
using System.Windows.Forms;

namespace ShackAssistant.Helpers;

/// <summary>
/// The app's owner-drawn tooltip. Lines before the first blank line are drawn
/// as a bold heading; the rest is drawn as the body in the normal font.
/// </summary>
public sealed class KeyTip : ToolTip
{
  private readonly Font _head;
  private readonly Font _body;
  const TextFormatFlags Flags = TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding;
  const int PadX = 8, PadY = 6, HeadGap = 4;

  public KeyTip()
  {
    _body = new Font(SystemFonts.DefaultFont.FontFamily, SystemFonts.DefaultFont.Size);
    // The heading is bold and one point larger than the body.
    _head = new Font(_body.FontFamily, _body.Size + 1, FontStyle.Bold);
    OwnerDraw = true;
    Popup += OnPopup;
    Draw += OnDraw;
  }

  // The first blank line splits heading from body; without one, all is body.
  static (string[] First, string[] Body) Split(string? text)
  {
    var all = (text ?? "").Replace("\r\n", "\n").Split('\n');
    var i = Array.FindIndex(all, l => l.Trim().Length == 0);
    // With no blank line, or a blank first line, there is no heading. "Title\n\nBody" gives
    // ["Title"] and ["Body"].
    return i <= 0 ? ([], all) : (all[..i], all[(i + 1)..]);
  }

  void OnPopup(object? sender, PopupEventArgs e)
  {
    // Measured line by line with the same fonts and flags it is drawn with.
    var (first, body) = Split(GetToolTip(e.AssociatedControl));
    int w = 0, h = PadY * 2;
    foreach (var l in first)
    {
      // Unbounded size, so nothing wraps and the width is that of the widest line.
      var s = TextRenderer.MeasureText(l, _head, new Size(int.MaxValue, int.MaxValue), Flags);
      w = Math.Max(w, s.Width); h += s.Height;
    }
    if (first.Length > 0) h += HeadGap;
    foreach (var l in body)
    {
      // An empty line is measured as a space so it still takes up a line's height.
      var s = TextRenderer.MeasureText(l.Length == 0 ? " " : l, _body, new Size(int.MaxValue, int.MaxValue), Flags);
      w = Math.Max(w, s.Width); h += s.Height;
    }
    // For example, a widest line of 200 gives a width of 216.
    e.ToolTipSize = new Size(w + PadX * 2, h);
  }

  void OnDraw(object? sender, DrawToolTipEventArgs e)
  {
    e.DrawBackground();
    e.DrawBorder();
    var (first, body) = Split(e.ToolTipText);
    int y = e.Bounds.Top + PadY;
    foreach (var l in first)
    {
      var s = TextRenderer.MeasureText(l, _head, new Size(int.MaxValue, int.MaxValue), Flags);
      TextRenderer.DrawText(e.Graphics, l, _head, new Point(e.Bounds.Left + PadX, y), SystemColors.InfoText, Flags);
      y += s.Height;
    }
    if (first.Length > 0) y += HeadGap;
    foreach (var l in body)
    {
      var s = TextRenderer.MeasureText(l.Length == 0 ? " " : l, _body, new Size(int.MaxValue, int.MaxValue), Flags);
      // Empty lines are skipped when drawing but still move y down, matching the measured height.
      if (l.Length > 0)
        TextRenderer.DrawText(e.Graphics, l, _body, new Point(e.Bounds.Left + PadX, y), SystemColors.InfoText, Flags);
      y += s.Height;
    }
  }

  protected override void Dispose(bool disposing)
  {
    // Both fonts are created and owned here.
    if (disposing) { _head.Dispose(); _body.Dispose(); }
    base.Dispose(disposing);
  }
}
