/*
 * Declares, inside the partial MainForm, a two-value enum (Regular or Contest) and a sequential
 * struct of four ints whose field order fixes its native memory layout.
 */
using Microsoft.Win32;
using Newtonsoft.Json;
using ShackAssistant.Forms;
using ShackAssistant.Helpers;
using ShackAssistant.Helpers.IcomLan;
using System;
using System.Drawing;
using System.Linq;
using System.Net.Sockets;
using System.Windows.Forms;

namespace ShackAssistant
{
    public partial class MainForm : Form
    {
        internal enum NewLocalKind { Regular, Contest }

        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)]
        private struct ThumbRect { public int Left, Top, Right, Bottom; }

    }
}
