// Stand-in: members of .NET 5+ and of .NET's Windows Forms that Mode Master calls and net48 and
// Mono lack (TaskDialog, the DPI-aware scroll bar width, ProcessStartInfo.ArgumentList, the
// form's DPI event), written as the framework names them so the project's calls stay as written.
global using static System.Windows.Forms.FormDpiEvent;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;

namespace System.Diagnostics
{
    /// <summary>Arguments added one by one, each quoted as Windows' argument rules want.</summary>
    public sealed class ProcessArgumentList(ProcessStartInfo psi)
    {
        public void Add(string arg)
        {
            string quoted = arg.Length > 0 && arg.IndexOfAny([' ', '\t', '"']) < 0 ? arg : "\"" + arg.Replace("\"", "\\\"") + "\"";
            psi.Arguments = psi.Arguments.Length == 0 ? quoted : psi.Arguments + " " + quoted;
        }
    }

    public static class ProcessShims
    {
        extension(ProcessStartInfo psi)
        {
            public ProcessArgumentList ArgumentList => new(psi);
        }

        extension(Process)
        {
            public static Process Start(string fileName, IEnumerable<string> arguments)
            {
                var psi = new ProcessStartInfo(fileName);
                foreach (var a in arguments) psi.ArgumentList.Add(a);
                return Process.Start(psi);
            }
        }
    }
}

namespace System.Windows.Forms
{
    /// <summary>A form's DPI-change event, for the calls a form makes on itself; Mono never moves a
    /// window to another DPI, so it never fires.</summary>
    public static class FormDpiEvent
    {
        public static DpiChangedEventHandler? DpiChanged { get => null; set { } }
    }

    public static class SystemInformationShims
    {
        extension(SystemInformation)
        {
            public static int GetVerticalScrollBarWidthForDpi(int dpi) => SystemInformation.VerticalScrollBarWidth * dpi / 96;
        }
    }

    public enum TaskDialogStartupLocation { CenterScreen, CenterOwner }

    public sealed class TaskDialogButton(string text, bool enabled = true, bool allowCloseDialog = true)
    {
        public static TaskDialogButton Cancel { get; } = new("Cancel");
        public string Text { get; } = text;
        public bool Enabled { get; } = enabled;
        public bool AllowCloseDialog { get; } = allowCloseDialog;
    }

    public sealed class TaskDialogPage
    {
        public string? Caption { get; set; }
        public string? Heading { get; set; }
        public string? Text { get; set; }
        public List<TaskDialogButton> Buttons { get; } = new();
        public TaskDialogButton? DefaultButton { get; set; }
    }

    /// <summary>The page as a plain dialog: heading, text and one button each; closing it answers Cancel.</summary>
    public static class TaskDialog
    {
        public static TaskDialogButton ShowDialog(IWin32Window owner, TaskDialogPage page,
            TaskDialogStartupLocation location = TaskDialogStartupLocation.CenterOwner)
        {
            TaskDialogButton answer = TaskDialogButton.Cancel;
            using var f = new Form
            {
                Text = page.Caption ?? "", FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false,
                AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, ShowInTaskbar = false,
                StartPosition = location == TaskDialogStartupLocation.CenterOwner ? FormStartPosition.CenterParent : FormStartPosition.CenterScreen,
            };
            var t = new TableLayoutPanel { AutoSize = true, ColumnCount = 1, Padding = new Padding(12) };
            if (!string.IsNullOrEmpty(page.Heading))
                t.Controls.Add(new Label { Text = page.Heading, AutoSize = true, Font = new Font(f.Font.FontFamily, f.Font.Size * 1.2f, FontStyle.Bold) });
            if (!string.IsNullOrEmpty(page.Text))
                t.Controls.Add(new Label { Text = page.Text, AutoSize = true, MaximumSize = new Size(420, 0), Margin = new Padding(3, 8, 3, 8) });
            var row = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Fill };
            foreach (var b in Enumerable.Reverse(page.Buttons))
            {
                var btn = new Button { Text = b.Text, AutoSize = true, Enabled = b.Enabled };
                btn.Click += (_, _) => { answer = b; if (b.AllowCloseDialog) f.Close(); };
                row.Controls.Add(btn);
                if (b == page.DefaultButton) f.AcceptButton = btn;
            }
            t.Controls.Add(row);
            f.Controls.Add(t);
            f.ShowDialog(owner);
            return answer;
        }
    }
}
