/*
 * Declares a private four-integer rectangle struct inside the window, laid out for native interop.
 */
using System.Runtime.InteropServices;
using FlashCap;
using ShackAssistant.Helpers;
using ShackAssistant.Helpers.Audio;
using ShackAssistant.Helpers.Audio.Sstv;

namespace ShackAssistant.Forms;

public sealed partial class CwWindow : Form
{
    /// <summary>
    /// Sequential layout keeps the fields in their declared order when the struct is marshaled.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct WinRect
    {
        public int Left, Top, Right, Bottom;
    }

}
