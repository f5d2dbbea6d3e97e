using System;
using System.Drawing;
using System.Windows.Forms;
using ShackAssistant.Helpers;

namespace ShackAssistant.Forms;

/// <summary>
/// A bare window for the radio scope, shown on its own or docked back into the
/// main window. Not a dialog, so there is no OK button to answer.
/// </summary>
internal sealed class ScopeWindow : Form
{
    // The body carries the spectrum rendering; the side panels start empty.
    internal readonly Panel Body, Side, SideRight;

    // The extras band below the display.
    internal readonly Panel Extras;

    /// <summary>
    /// Set when the scope can be docked back. Null for a stand-alone scope,
    /// so closing it closes it.
    /// </summary>
    internal Action DockRequested;

    public ScopeWindow()
    {
        SuspendLayout();
        AutoScaleDimensions = new SizeF(96f, 96f);
        AutoScaleMode = AutoScaleMode.Dpi;
        Text = UITheme.WindowTitle("Radio scope");
        ClientSize = new Size(1100, 720);
        MinimumSize = new Size(640, 480);
        StartPosition = FormStartPosition.Manual;

        // Side panels start at width zero, so until something widens them the body takes the full
        // width.
        Body = new Panel { Dock = DockStyle.Fill };
        Extras = new Panel { Dock = DockStyle.Bottom, Height = 36 };
        Side = new Panel { Dock = DockStyle.Left, Width = 0 };
        SideRight = new Panel { Dock = DockStyle.Right, Width = 0 };
        // Fill is added first so it sits lowest in the z-order; the Left, Right and Bottom panels
        // docked after it take their space before the body fills the rest.
        Controls.Add(Body);
        Controls.Add(Side);
        Controls.Add(SideRight);
        Controls.Add(Extras);
        // Theming runs after every panel is added so it reaches the child controls too.
        UITheme.Apply(this);
        ResumeLayout(performLayout: false);
        PerformLayout();
    }

    /// <summary>
    /// Showing the scope must not take keyboard focus away from the window the user is in.
    /// </summary>
    protected override bool ShowWithoutActivation => true;

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // A user closing a dockable scope docks it back instead of closing it.
        if (e.CloseReason == CloseReason.UserClosing && DockRequested is { } dock)
        {
            // Cancelling keeps the form alive; the dock callback runs after this handler returns,
            // once the close has been abandoned.
            e.Cancel = true;
            // Posted rather than called directly so docking does not reparent or hide the form
            // from inside its own closing event.
            BeginInvoke(dock);
            return;
        }
        base.OnFormClosing(e);
    }
}
