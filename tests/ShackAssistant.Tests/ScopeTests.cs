using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using ShackAssistant.Forms;
using ShackAssistant.Helpers.IcomLan;
using ShackAssistant.Helpers.YaesuLan;
using ShackAssistant.Stubs;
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

    [Fact]
    public void SpanMenuTakesTheSpansAnScuRadioListsOnItsNetworkThread()
    {
        var main = new MainForm();
        try
        {
            main.Show();
            Application.DoEvents();
            var menu = (ContextMenuStrip)Field(main, "_spanMenu");
            var ui = System.Environment.CurrentManagedThreadId;
            var threads = new System.Collections.Concurrent.ConcurrentBag<int>();
            menu.ItemAdded += (_, _) => threads.Add(System.Environment.CurrentManagedThreadId);
            // The bridge's login sets up the radio's remote, which lists the FTDX10's spans (from ±500 Hz).
            using (var radio = new ScuRadioStandIn("op", "secret"))
            using (var bridge = new YaesuLanBridge(new ScuConfig("127.0.0.1", radio.BasePort, "op", "secret",
                       CatPort: radio.CatPort, AudioPort: radio.AudioPort, ScopePort: radio.ScopePort)))
            {
                Assert.True(bridge.WaitUp(System.TimeSpan.FromSeconds(10)), bridge.LastError);
                Pump(5000, () => menu.Items.Count > 0 && (long)menu.Items[0].Tag! == 500);
                Assert.Equal(500L, (long)menu.Items[0].Tag!);
            }
            // The menu is filled on the window's own thread, not the network's.
            Assert.All(threads, t => Assert.Equal(ui, t));
        }
        finally { main.Dispose(); }
    }
}
