using System.Windows.Forms;

namespace ShackAssistant.Forms;

/// <summary>A panel that scrolls up and down only: its contents follow its width, so no
/// horizontal scroll bar ever shows.</summary>
internal sealed class UpDownOnlyPanel : Panel
{
    protected override void OnLayout(LayoutEventArgs levent)
    {
        base.OnLayout(levent);
        if (HorizontalScroll.Visible)
        {
            HorizontalScroll.Value = 0;
            HorizontalScroll.Visible = false;
        }
    }
}
