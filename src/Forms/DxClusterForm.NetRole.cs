/*
 * Declares the form's three-value network role enum and a TabControl subclass whose window is
 * created with the composited extended style.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Windows.Forms;

namespace ShackAssistant.Forms
{
    public sealed partial class DxClusterForm : Form
    {
        // ── Networking state ───────────────────────────────────────────────
        internal enum NetRole { Free, Master, Slave }
    }

    internal sealed class GhostFreeTabControl : TabControl
    {
        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                // OR keeps the base extended styles while adding double-buffered, bottom-to-top
                // painting of all child windows.
                cp.ExStyle |= 0x02000000; // WS_EX_COMPOSITED
                return cp;
            }
        }
    }
}
