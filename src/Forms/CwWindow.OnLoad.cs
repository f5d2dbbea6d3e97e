using System.Drawing;
using ShackAssistant.Helpers;

namespace ShackAssistant.Forms;

public sealed partial class CwWindow : Form
{
    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        _baseMinWidth = MinimumSize.Width;
        KeyProfileBook.KeyMasterBusy = TransmitBusy;
        KeyProfileBook.RigChanging += OnRigChanging;
        KeyProfileBook.RigFollowed += OnRigFollowed;

        LayoutTxBar();
        _split.SplitterWidth = LogicalToDeviceUnits(2); // tighter than the ~4px default - window keeps the room
        _split.Panel1MinSize = LogicalToDeviceUnits(60);
        _split.Panel2MinSize = LogicalToDeviceUnits(70);
        // Clamped to 10-90 % so neither pane is restored at zero height.
        int pct = Math.Clamp(_settings.GetInt("cw", "split_pct", 62), 10, 90);
        // At 400 px height and 62 %, the splitter sits at 248 px; Max keeps it from landing inside
        // the top panel's minimum.
        try { _split.SplitterDistance = Math.Max(_split.Panel1MinSize, _split.Height * pct / 100); }
        catch (InvalidOperationException) { /* window shrank below the two minimums */ }
        LayoutSkimmerBar();
        LoadRxExtra();

        // On Windows the tab strip is larger than the UI base suggests - keep the row slim.
        _view.ItemSize = new Size(LogicalToDeviceUnits(90), LogicalToDeviceUnits(21));

        // Restore the saved waterfall height.
        _wfWant = Math.Max(WfMinHeight, _settings.GetInt("cw", "wf_height", WfHostHeight));
        ApplyWaterfallHeight();
        _cwView.Resize += (_, _) => ApplyWaterfallHeight();
        KeepQuickLogWhole();
        // BeginInvoke throws without a window handle, hence the guard; deferring lets the current
        // layout pass finish first.
        _quickLog.ContentHeightChanged += () => { if (IsHandleCreated) BeginInvoke(KeepQuickLogWhole); };
        _quickLog.VerticalBarChanged += _ => { if (IsHandleCreated) BeginInvoke(FitQuickLogColumn); };
        DpiChanged += (_, _) => BeginInvoke(FitQuickLogColumn);                  // deferred so children re-layout first
        Shown += (_, _) => FitQuickLogColumn();
        Shown += (_, _) => FitColourRow();
        DpiChanged += (_, _) => BeginInvoke(FitColourRow);
        DpiChanged += (_, _) => BeginInvoke(KeepQuickLogWhole);                  // whole QuickLog survives a per-monitor DPI change
        // Clamped so a saved index beyond the current tab count still selects a real tab; needs at
        // least one tab.
        int viewTab = Math.Clamp(_settings.GetInt("cw", "view_tab", 0), 0, _view.TabCount - 1);
        _view.SelectedIndex = viewTab;
        WireAnalysis();
        StartCapture(false);
        _txtSend.Focus();
    }
}
