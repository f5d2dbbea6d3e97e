/*
 * A tab control whose window is created with one extra extended style.
 */
using System.Windows.Forms;

namespace ShackAssistant.Forms
{
    internal sealed class GhostFreeTabControl : TabControl
    {
        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                // WS_EX_COMPOSITED (0x02000000)
                cp.ExStyle |= 0x02000000;
                // That style makes Windows paint the control and its children bottom-to-top,
                // double-buffered.
                return cp;
            }
        }
    }
}
