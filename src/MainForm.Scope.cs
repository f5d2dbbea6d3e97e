/*
 * Builds the band scope block that sits under the logbook: a header row of buttons (scope toggle,
 * span, wheel step, VFO/MEM with channel stepping, RX menu, dock) and the ScopePanel below it.
 * Radio events from IcomLanScope (sweeps, availability, memory, bank, levels, span list) are each
 * passed through RunUi before they touch controls. ShowScopeBlock recomputes visibility, block
 * height and IcomLanScope.Wanted from availability and the open, undocked and paused state, then
 * calls ShowScopeRange to refresh the header texts. Both return early until BuildScopeBlock has
 * created the controls.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using ShackAssistant.Forms;
using ShackAssistant.Helpers;
using ShackAssistant.Helpers.IcomLan;
using Timer = System.Windows.Forms.Timer;

namespace ShackAssistant;

public partial class MainForm
{
    // ---- band scope ----

    /// <summary>
    /// the scope is allowed with the LAN scope setting, with the demo radio running, or for a
    /// LAN rig whose model is on the scope list
    /// </summary>
    private bool ScopeAllowed => (_settings.RigLanScope || IcomLanDemo.Running
                                 || _settings.RigLan && ScuModels.Is(RigModelName()));

    /// <summary>
    /// True when the body should be drawn, either open in the block or undocked, and the scope is
    /// allowed; undocked counts even while _scopeOpen is false.
    /// </summary>
    private bool ScopeBody => (_scopeOpen || _scopeUndocked) && ScopeAllowed;

    private void BuildScopeBlock()
    {
        // With no saved setting the scope starts open.
        _scopeOpen = _settings.GetBool("scope", "open", true);
        // Header height in device pixels; every header control uses it, and the panel's Top starts
        // below it.
        var head = LogicalToDeviceUnits(ScopeHeaderH);
        // Hidden at first; ShowScopeBlock makes it visible only once the radio reports the scope
        // available.
        _scopeBlock = new Panel
        {
            Left = pnlWorkedRow.Left, Width = pnlWorkedRow.Width, Height = head, Visible = false,
        };
        _btnScope = new Button
        {
            Left = 0, Top = 0, Height = head, Width = LogicalToDeviceUnits(112), TabStop = false,
            FlatStyle = FlatStyle.Flat, TextAlign = ContentAlignment.MiddleLeft,
            Font = new Font("Arial", 9f, FontStyle.Bold),
        };
        _btnScope.FlatAppearance.BorderSize = 0;
        // When not allowed, this only shows where the radio's switch is; undocked, it brings the
        // scope window forward instead of collapsing anything.
        _btnScope.Click += (_, _) =>
        {
            if (!ScopeAllowed)
            {
                ShowInfo("Radio switch", "The scope's off - it stays with the radio's own switch, not the PC's.\n\n"
                                         + "Top bar → Radio switch ▾ → Scope on");
                return;
            }
            if (_scopeUndocked) FocusScopeWindow();
            else { _scopeOpen = !_scopeOpen; ShowScopeBlock(); PlaceScopeBlock(); }
        };
        _btnSpan = new Button
        {
            Top = 0, Height = head, Width = LogicalToDeviceUnits(120), TabStop = false,
            FlatStyle = FlatStyle.Flat, Font = new Font("Arial", 9f),
        };
        _btnSpan.FlatAppearance.BorderSize = 0;
        _spanMenu = new ContextMenuStrip();
        FillSpanMenu();
        // The menu is rebuilt whenever the radio's span list changes, so it follows the latest
        // list.
        IcomLanScope.SpansChanged += () => RunUi(FillSpanMenu);
        _spanMenu.Opening += (_, e) =>
        {
            // The menu is cancelled with no scope, so an empty menu never opens; an empty span
            // list is requested so a later opening can fill it.
            if (!IcomLanScope.IsAvailable) { e.Cancel = true; return; }
            if (IcomLanScope.Spans.Count == 0) IcomLanScope.RequestSpanList();
        };
        _btnSpan.Click += (_, _) =>
        {
            if (_spanMenu.Items.Count == 0)
            {
                // first time: the radio's fixed spans are asked for on demand
                IcomLanScope.RequestSpanList();
                // This blocks the UI thread for up to 30 × 100 ms = 3 s, waiting for SpansChanged
                // to fill the menu; one raised on the radio's thread fills it only after this click.
                for (var tries = 0; tries < 30 && _spanMenu.Items.Count == 0; tries++) System.Threading.Thread.Sleep(100);
                // Still empty after the wait: no menu is shown, only a hint to try again.
                if (_spanMenu.Items.Count == 0) { ShowInfo("Scope", "The radio has not listed its spans yet - one moment, then the Span menu again."); return; }
            }
            _spanMenu.Show(_btnSpan, new Point(0, _btnSpan.Height));
        };
        _wheelStepHz = _settings.GetInt("scope", "wheel_step_hz", 1000);
        // A saved step that is not one of WheelSteps falls back to 1000 Hz.
        if (Array.IndexOf(IcomLanScope.WheelSteps, _wheelStepHz) < 0) _wheelStepHz = 1000;
        _btnStep = new Button
        {
            Top = 0, Height = head, Width = LogicalToDeviceUnits(108), TabStop = false,
            FlatStyle = FlatStyle.Flat, Font = new Font("Arial", 9f),
        };
        _btnStep.FlatAppearance.BorderSize = 0; _scopeTips.SetToolTip(_btnStep, "The step of the mouse wheel over the scope.");
        _stepMenu = new ContextMenuStrip();
        foreach (var s in IcomLanScope.WheelSteps)
        {
            var item = new ToolStripMenuItem(IcomLanScope.StepText(s)) { Tag = s };
            item.Click += (sender, _) =>
            {
                // The item's Tag holds the step in Hz as a long; picking it updates the Step
                // button text and saves it under scope/wheel_step_hz.
                _wheelStepHz = (long)((ToolStripMenuItem)sender!).Tag!;
                ShowScopeRange();
                _settings.Set("scope", "wheel_step_hz", (int)_wheelStepHz);
                _settings.Save();
            };
            _stepMenu.Items.Add(item);
        }
        _stepMenu.Opening += (_, e) =>
        {
            if (!IcomLanScope.IsAvailable) { e.Cancel = true; return; }
            if (IcomLanScope.Spans.Count == 0) IcomLanScope.RequestSpanList();
            var n = _stepMenu!.Items.Count;
            // Only steps at least as coarse as the radio's finest step are listed.
            foreach (ToolStripMenuItem item in _stepMenu.Items) item.Visible = (long)item.Tag! >= IcomLanScope.FinestStepHz;
            // The assignment sets Enabled to Visible, walking items until the first visible one,
            // which is enabled; items after it keep their Enabled state.
            foreach (ToolStripMenuItem item in _stepMenu.Items) if (item.Enabled = item.Visible) break;
            // If every step was hidden, the last one in the list is shown and enabled so the menu
            // is never empty.
            if (!_stepMenu.Items.Cast<ToolStripItem>().Any(i => i.Visible)) _stepMenu.Items[n - 1].Visible = _stepMenu.Items[n - 1].Enabled = true;
        };
        _btnStep.Click += (_, _) => _stepMenu!.Show(_btnStep, new Point(0, _btnSpan!.Height));
        _lblScopeRange = new Label
        {
            Top = 0, Height = head, AutoSize = false, Font = new Font("Arial", 9f, FontStyle.Bold),
            ForeColor = SystemColors.ControlText, TextAlign = ContentAlignment.MiddleRight,
            AutoEllipsis = true,
        };
        // The saved channel (1 by default) goes through WrapChannel before it is used for MEM.
        _memChannel = IcomLanScope.WrapChannel(_settings.GetInt("scope", "mem_channel", 1));
        _btnVfo = ScopeButton("VFO", 40, "The radio to VFO mode.");
        _btnMem = ScopeButton("MEM", 40, "The radio to memory mode, on the channel shown next to it.");
        _btnMemDown = ScopeButton("◀", ScopeHeaderH, "The next memory channel down - an empty channel is stepped past.");
        _btnMemUp = ScopeButton("▶", ScopeHeaderH, "The next memory channel up - an empty channel is stepped past.");
        _lblMemCh = new Label
        {
            Top = 0, Height = head, Width = LogicalToDeviceUnits(48), AutoSize = false,
            TextAlign = ContentAlignment.MiddleCenter,
            Font = new Font("Arial", 9f),
        };
        _scopeTips.SetToolTip(_lblMemCh, "The memory channel. The mouse wheel steps through the channels.");
        _btnVfo.Click += (_, _) => IcomLanScope.RequestVfo();
        _btnMem.Click += (_, _) => IcomLanScope.RequestMemory(_memChannel);
        _btnMemDown.Click += (_, _) => StepMemory(-1);
        _btnMemUp.Click += (_, _) => StepMemory(+1);
        // Wheel down (negative Delta) steps one channel up, wheel up one channel down.
        _lblMemCh.MouseWheel += (_, e) => StepMemory(e.Delta < 0 ? 1 : -1);
        _btnRx = ScopeButton("RX ▾", 48, "The radio's receive settings: RF gain, squelch, attenuator and preamp.");
        _btnRx.Click += (_, _) =>
        {
            // The RX menu is built anew on each click, so the dock item follows the current
            // undocked setting.
            var menu = new ContextMenuStrip();
            void Item(string text, Action pick)
            {
                var it = new ToolStripMenuItem(text);
                it.Click += (_, _) => pick();
                menu.Items.Add(it);
            }
            Item("Squelch →", OpenRxMenu);
            Item("Attenuator →", () => { BuildStepMenus(); ShowDropInside(_attMenu, _btnRx); });
            Item("Preamp →", () => { BuildStepMenus(); ShowDropInside(_preampMenu, _btnRx); });
            // ask for a centre frequency, starting from the middle of the scope; the dialog
            // sits over the scope's own window when it is undocked
            Item("Centre here …", () =>
            {
                Form at = _scopeUndocked && _scopeWindow != null && !_scopeWindow.IsDisposed ? _scopeWindow : this;
                // The dialog starts from the frequency at the scope's horizontal middle; a
                // cancelled dialog (null) sends nothing.
                var hz = CenterView.Ask(at, _scope!.HzAt(_scope.Width / 2));
                if (hz != null) IcomLanScope.RequestFrequency(hz.Value);
            });
            menu.Items.Add(new ToolStripSeparator());
            // undocked by setting: offer to put it back under the logbook
            if (_settings.GetBool("scope", "undocked", false))
                Item("Put it back under the logbook", DockScope);
            menu.Show(_btnRx, new Point(0, _btnRx.Height));
        };
        _btnDock = ScopeButton("Undock", 60, "The scope in a window of its own, with RF gain, squelch and PTT always there. Dock, or the window's X, puts it back.");
        _btnDock.Click += (_, _) => ToggleScopeDock();
        _btnDock.BackColor = Color.FromArgb(0x00, 0x6E, 0x8C);
        _btnDock.ForeColor = Color.White;
        _btnDock.Font = new Font("Arial", 9f, FontStyle.Bold);
        _scope = new ScopePanel
        {
            Left = 0, Top = head, Height = LogicalToDeviceUnits(ScopeBodyH),
        };
        // the radio's dial frequency as the last sweep reported it
        _scope.RigHz = () => IcomLanScope.RigHz;
        // The panel's click, wheel and range events tune the radio and refresh the header.
        _scope.Clicked += TuneFromScope;
        _scope.Wheeled += WheelTune;
        _scope.RangeChanged += ShowScopeRange;
        _scopeBlock.Controls.AddRange(new Control[]
        {
            _btnScope, _btnSpan, _btnStep, _btnVfo, _btnMem, _btnMemDown, _lblMemCh, _btnMemUp,
            _btnRx, _btnDock, _lblScopeRange, _scope,
        });
        BuildVolume();
        _scopeBlock.Resize += (_, _) => LayoutScopeHeader();
        pnlOuter.Controls.Add(_scopeBlock);
        // the scope sits under the logbook, which moves with the page layout; its block
        // follows the logbook's width too
        pnlWorkedRow.LocationChanged += (_, _) => PlaceScopeBlock();
        pnlWorkedRow.SizeChanged += (_, _) => PlaceScopeBlock();
        // The handlers are kept in fields; each one hands its work to RunUi so OnSweep,
        // ShowScopeBlock and the Take methods run there.
        _onSweep = sweep => RunUi(() => OnSweep(sweep));
        _onScopeAvail = _ => RunUi(ShowScopeBlock);
        _onMemory = (mem, ch, name) => RunUi(() => TakeMemoryState(mem, ch, name));
        IcomLanScope.Sweep += _onSweep;
        IcomLanScope.AvailabilityChanged += _onScopeAvail;
        IcomLanScope.MemoryStateChanged += _onMemory;
        // the radio reporting its memory bank: the bank key follows it
        _onBank = bank => RunUi(() => TakeBank(bank));
        IcomLanScope.BankChanged += _onBank;
        // the receive level read back from the radio
        _onLevel = (lvl, value) => RunUi(() => TakeLevel(lvl, value));
        IcomLanScope.LevelRead += _onLevel;
        // Initial state: memory display and block layout, then the scope is undocked straight away
        // if it was saved as undocked.
        ShowMemoryState();
        ShowScopeBlock();
        if (_settings.GetBool("scope", "undocked", false)) UndockScope(false);
    }

    /// <summary>
    /// the span menu: one item per span the radio listed
    /// </summary>
    private void FillSpanMenu()
    {
        // Guards a call that comes before the span menu exists.
        if (_spanMenu == null) return;
        _spanMenu.Items.Clear();
        foreach (var s in IcomLanScope.Spans)
        {
            var it = new ToolStripMenuItem(IcomLanScope.SpanText(s)) { Tag = s };
            // The item's Tag holds the span as a long, sent back unchanged to RequestSpan.
            it.Click += (sender, _) => IcomLanScope.RequestSpan((long)((ToolStripMenuItem)sender!).Tag!);
            _spanMenu.Items.Add(it);
        }
    }

    private void ShowScopeBlock()
    {
        // Nothing to do until BuildScopeBlock has created the block, toggle button and panel.
        if (_scopeBlock == null || _btnScope == null || _scope == null) return;
        var avail = IcomLanScope.IsAvailable;
        // _scopeShown is true only when the scope is available and docked.
        _scopeShown = avail && !_scopeUndocked;
        // The block shows whenever the radio has a scope, even when not allowed, so the header can
        // read "Scope off".
        _scopeBlock.Visible = avail;
        // Not allowed gives "Scope off"; undocked gives "Scope"; docked gives "▾  Scope" when
        // open, "▸  Scope" when closed.
        _btnScope.Text = !ScopeAllowed ? "Scope off"
            : _scopeUndocked ? "Scope"
            : (_scopeOpen ? "▾" : "▸") + "  Scope";
        _btnScope.ForeColor = ScopeAllowed ? SystemColors.ControlText : SystemColors.GrayText;
        if (_btnDock != null) _btnDock.Text = _scopeUndocked ? "Dock" : "Undock";
        _scope.Visible = ScopeBody;
        if (!_scopeUndocked)
            _scopeBlock.Height = LogicalToDeviceUnits(ScopeHeaderH) + (ScopeBody ? _scope.Height : 0);
        else ShowScopeWindow(avail);
        // sweeps are wanted only while the scope is drawn; undocked and paused stops them too
        IcomLanScope.Wanted = avail && ScopeBody && (!_scopeUndocked || !_scopePaused);
        // The panel is reset whenever it is not drawn, so a reopened scope does not show stale
        // data.
        if (!avail || !ScopeBody) _scope.Reset();
        // Losing the scope also drops the memory state and channel name.
        if (!avail) { _inMemory = null; _memName = ""; ShowMemoryState(); }
        ShowScopeRange();
        PlaceScopeBlock();
    }

    /// <summary>
    /// the header's span and step buttons, and the memory channel's name in the range label
    /// </summary>
    private void ShowScopeRange()
    {
        if (_lblScopeRange == null || _scope == null) return;
        if (_btnSpan != null)
        {
            // The last sweep drives the Span text; before any sweep it is just "Span ▾".
            var s = _scope.Last;
            _btnSpan.Visible = ScopeBody;
            if (_btnStep != null) { _btnStep.Visible = ScopeBody; _btnStep.Text = "Step " + IcomLanScope.StepText(_wheelStepHz) + " ▾"; }
            LayoutScopeHeader();
            // Centre mode shows the half span; otherwise, with FullSpanNames, half of HiHz - LoHz
            // (14,000,000 to 14,100,000 gives SpanText(50,000)), else "fixed".
            _btnSpan.Text = "Span " + (s == null ? "▾"
                : s.Centre ? IcomLanScope.SpanText(s.HalfSpanHz) + " ▾"
                : IcomLanScope.FullSpanNames ? IcomLanScope.SpanText((s.HiHz - s.LoHz) / 2) + " ▾"
                : "fixed ▾");
        }
        // The memory channel's name shows only while the radio is in memory mode and the name is
        // not empty.
        _lblScopeRange.Text = _inMemory == true && _memName.Length > 0 ? _memName : "";
    }
}
