using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using ShackAssistant.Forms;
using ShackAssistant.Helpers.IcomLan;
using Xunit;

namespace ShackAssistant.Tests;

/// <summary>The main window's radio scope and its rig strip, driven by the scope demo (no radio).
/// The scope's state is shared with the LAN radios, so it runs in their collection.</summary>
[Collection("LAN radios")]
public class ScopeTests
{
    private static object Field(object o, string name)
        => o.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)!.GetValue(o)!;

    private static void Pump(int ms, System.Func<bool> done)
    {
        var sw = Stopwatch.StartNew();
        while (!done() && sw.ElapsedMilliseconds < ms) { Application.DoEvents(); System.Threading.Thread.Sleep(10); }
    }

    [Fact]
    public void ScopeDemoOpensTheScopeWindowWhoseStripDrivesTheRadio()
    {
        var main = new MainForm();
        try
        {
            main.Show();
            Application.DoEvents();
            // Help → Radio scope demo (no radio), then the scope in its own window
            ((ToolStripMenuItem)Field(main, "mnuScopeDemo")).PerformClick();
            var dock = (Button)Field(main, "_btnDock");
            dock.PerformClick();
            var w = (ScopeWindow)Field(main, "_scopeWindow");
            Pump(2000, () => w.Visible);
            Assert.True(w.Visible);
            Assert.Contains(w.Side.Controls.Cast<Control>(), c => c.Text == "Mode");
            Assert.Contains(w.SideRight.Controls.Cast<Control>(), c => c.Text == "Band");
            Assert.Contains(w.Extras.Controls.Cast<Control>(), c => c.Text == "Filter");

            // The CW key goes to the radio, and its answer lights the key.
            var cw = (Button)w.Side.Controls.Cast<Control>().First(c => c.Text == "Mode").Controls.Cast<Control>().First(c => c.Text == "CW");
            cw.PerformClick();
            Pump(3000, () => cw.BackColor != SystemColors.Control);
            Assert.NotEqual(SystemColors.Control, cw.BackColor);

            // The same key, now Dock, puts the scope back under the logbook.
            dock.PerformClick();
            Assert.False(w.Visible);
            Assert.Same(Field(main, "pnlOuter"), ((Control)Field(main, "_scopeBlock")).Parent);
        }
        finally
        {
            IcomLanDemo.Stop();
            main.Dispose();   // Close would ask whether to quit
        }
    }
}
