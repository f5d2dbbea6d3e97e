/*
 * Builds and lays out two parts of the main form: the worked-before grid with its wipe and log
 * keys, and the scope block with its control bar, drop-down menus and scope panel. Small factory
 * helpers create uniformly styled group boxes, labels, entries and combos. A counter nests
 * FreezeDrawing and EndFreeze calls so that window redraw is switched off and on only once around
 * a batch of changes. In the scope block, IcomLanScope events are posted to the form's thread with
 * BeginInvoke. ShowScopeBlock then sets visibility and height from the shared flags _scopeOpen,
 * _scopeUndocked and _scopePaused, ShowScopeRange refreshes the header texts, and
 * LayoutScopeHeader positions every header control.
 */
using System.ComponentModel;
using ShackAssistant.Forms;
using ShackAssistant.Helpers;
using ShackAssistant.Helpers.IcomLan;

namespace ShackAssistant;

public partial class MainForm
{
    /// <summary>
    /// Fills grpWorkedBefore with a padded panel holding a read-only grid and places the wipe and
    /// log keys into pnlWorkedRow. It also swaps the group box caption for a clickable link label.
    /// It assigns dgvWorkedBefore, btnWipe, btnLog, tt, PlaceWorkedKeys and lnkWorkedBeforeTitle,
    /// so code that reads any of them must run after it.
    /// </summary>
    private void BuildWorkedBeforePanel()
    {
        System.Windows.Forms.Panel pnlWB = new()
        {
            Dock    = DockStyle.Fill,
            Padding = new Padding(4, 2, 4, 4)
        };
        grpWorkedBefore.Controls.Add(pnlWB);
        dgvWorkedBefore = new DataGridView
        {
            Dock                     = DockStyle.Fill,
            TabStop                  = false,
            ReadOnly                 = true,
            AllowUserToAddRows       = false,
            AllowUserToDeleteRows    = false,
            AllowUserToResizeRows    = false,
            RowHeadersVisible        = false,
            SelectionMode            = DataGridViewSelectionMode.FullRowSelect,
            MultiSelect              = false,
            BackgroundColor          = SystemColors.Window,
            BorderStyle              = BorderStyle.None,
            Font                     = new Font("Arial", 9F),
            AutoSizeColumnsMode      = DataGridViewAutoSizeColumnsMode.Fill,
            RowTemplate              = { Height = 20 }
        };
        dgvWorkedBefore.Columns.AddRange(
            WbCol("Callsign",  18),
            WbCol("Date",      14),
            WbCol("Time",      10),
            WbCol("Band",       8),
            WbCol("Mode",      10));
        // With sorting off, a header click cannot reorder the rows, so they stay in the order they
        // were filled.
        foreach (DataGridViewColumn col in dgvWorkedBefore.Columns)
        {
            col.SortMode = DataGridViewColumnSortMode.NotSortable;
        }
        dgvWorkedBefore.ColumnHeadersDefaultCellStyle.Font      = new Font("Arial", 9F, FontStyle.Bold);
        dgvWorkedBefore.ColumnHeadersDefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
        dgvWorkedBefore.DefaultCellStyle.Alignment               = DataGridViewContentAlignment.MiddleCenter;
        tt = new ToolTip();
        btnWipe = WfWipeButton(
            "🧹",
            "Wipe the entry fields without logging.",
            AppTheme.Pick(Color.FromArgb(255, 175, 175), Color.FromArgb(240, 120, 120)),
            (_, _) =>
            {
                // This handler clears only the callsign box and announces it; no other entry field
                // is touched here.
                txtCallsign.Text = "";
                Speak("Wiped");
            });
        btnLog = WfWipeButton(
            "📝",
            "Log this QSO.",
            Color.FromArgb(150, 220, 150),
            async (_, _) =>
            {
                // The delegate posts LogQsoAsync back to the button's thread with BeginInvoke and
                // does not wait for it. This click handler therefore finishes as soon as the post
                // is made, while the logging itself completes later on the UI thread.
                await MainThreadPump.RunOffPumpAsync(
                    () => btnLog.BeginInvoke(async () => { await LogQsoAsync(); }));
            });
        // Order matters: the first key gets the rightmost slot and each later one moves left by
        // the previous key's width.
        List<Control> wbKeys = [btnWipe, btnLog];
        PlaceWorkedKeys = () =>
        {
            // Example: a panel 400 wide, LockColW 40 and keys 30 wide put wipe at x 360 and log at
            // x 330. Both are bottom-aligned to the panel.
            int x = pnlWorkedRow.ClientSize.Width - LockColW;
            foreach (Control c in wbKeys)
            {
                c.Location = new Point(x, pnlWorkedRow.ClientSize.Height - c.Height);
                x -= c.Width;
            }
        };
        // Re-placing on every resize keeps the keys pinned to the bottom-right; the direct call
        // below sets the first position.
        pnlWorkedRow.Resize += (_, _) => PlaceWorkedKeys();
        PlaceWorkedKeys();
        dgvWorkedBefore.CellFormatting += DgvWorkedBefore_CellFormatting;
        new WorkedBeforeLegend().Attach(dgvWorkedBefore);
        // Never keyboard-selectable.
        dgvWorkedBefore.SelectionChanged += (s, e) =>
        {
            DataGridView g = (DataGridView)s!;
            // Any selection is cleared as soon as it appears. If ClearSelection raises this event
            // again, both counts are then zero, so it does not loop.
            if (g.SelectedRows.Count > 0 || g.SelectedCells.Count > 0)
            {
                g.ClearSelection();
            }
        };
        pnlWB.Controls.Add(dgvWorkedBefore);
        // An empty Text stops the group box drawing its own caption, leaving room for the link
        // label.
        grpWorkedBefore.Text = "";
        // The caption is not the frame's title -- a link label floats over the frame.
        lnkWorkedBeforeTitle = new LinkLabel
        {
            AutoSize        = true,
            TabStop         = false,
            Font            = new Font("Arial", 9F, FontStyle.Bold),
            LinkColor       = SystemColors.ControlText,
            ActiveLinkColor = SystemColors.ControlText,
            VisitedLinkColor= SystemColors.ControlText
        };
        lnkWorkedBeforeTitle.LinkClicked += (_, _) => LocateCurrentWorked();
        grpWorkedBefore.Controls.Add(lnkWorkedBeforeTitle);
        // The padded panel fills the group box, so the label is brought to the front to draw over
        // it.
        lnkWorkedBeforeTitle.BringToFront();
        PositionWorkedBeforeTitle();
        grpWorkedBefore.Resize += (_, _) => PositionWorkedBeforeTitle();
    }

    /// <summary>
    /// Eight logical pixels are scaled for the current DPI, and y 0 puts the label on the frame's
    /// top edge.
    /// </summary>
    private void PositionWorkedBeforeTitle()
        => lnkWorkedBeforeTitle.Location = new Point(LogicalToDeviceUnits(8), 0);

    // --- Layout helpers ---

    private static GroupBox MakeGroupBox(string text, int left, int top, int width, int height)
    {
        return new GroupBox
        {
            Text     = text,
            Left     = left,
            Top      = top,
            Width    = width,
            Height   = height,
            Font     = new Font("Arial", 9F, FontStyle.Bold)
        };
    }

    /// <summary>
    /// AutoSize is off, so the label keeps the given width (60 by default) and height 20, with its
    /// text right-aligned inside.
    /// </summary>
    private static Label MakeLabel(string text, int left, int top, int width = 60)
    {
        return new Label
        {
            Text      = text,
            Left      = left,
            Top       = top,
            Width     = width,
            Height    = 20,
            AutoSize  = false,
            Font      = new Font("Arial", 9F),
            TextAlign = ContentAlignment.MiddleRight
        };
    }

    /// <summary>
    /// While it has focus the entry takes UITheme.EntryNext as its background. On leaving it is set
    /// to white, not to whatever colour it had before.
    /// </summary>
    private static TextBox MakeEntry(int left, int top, int width, bool bold = false, float fontSize = 9F)
    {
        TextBox t = new()
        {
            Left  = left,
            Top   = top,
            Width = width
        };
        t.Font = new Font("Arial", fontSize, bold ? FontStyle.Bold : FontStyle.Regular);
        t.Enter += (s, e) => ((TextBox)s!).BackColor = UITheme.EntryNext;
        t.Leave += (s, e) => ((TextBox)s!).BackColor = Color.White;
        return t;
    }

    /// <summary>
    /// DropDownList allows only the listed items to be chosen. The first item is preselected, and
    /// an empty list leaves SelectedIndex at -1.
    /// </summary>
    private static ComboBox MakeCombo(int left, int top, int width, IEnumerable<string> items)
    {
        ComboBox cb = new()
        {
            Left          = left,
            Top           = top,
            Width         = width,
            DropDownStyle = ComboBoxStyle.DropDownList,
            Font          = new Font("Arial", 14F, FontStyle.Bold)
        };
        cb.Items.AddRange(items.Cast<object>().ToArray());
        if (cb.Items.Count > 0)
        {
            cb.SelectedIndex = 0;
        }

        return cb;
    }

    // --- Redraw freezing ---

    private bool Frozen => _frozen > 0;

    /// <summary>
    /// The counter rises on every call, but only the outermost call (counter was 0) turns redraw
    /// off, and only when the handle exists and the form is visible and not minimized. _redrawOff
    /// records whether it actually did so. Example: freeze 0→1 turns redraw off, freeze 1→2 does
    /// nothing, end 2→1 returns early, end 1→0 turns it back on.
    /// </summary>
    private IDisposable FreezeDrawing()
    {
        if (_frozen++ == 0 && IsHandleCreated && Visible && WindowState != FormWindowState.Minimized)
        {
            SendMessage(Handle, WM_SETREDRAW, IntPtr.Zero, IntPtr.Zero);
            _redrawOff = true;
        }
        return new Thaw(this);
    }

    /// <summary>
    /// Work is done only when the counter falls to zero. Redraw is re-enabled first, and any height
    /// snap flagged in _snapDeferred runs once. The full RedrawWindow comes last, so the repaint
    /// shows the snapped height; it is skipped when redraw was never turned off.
    /// </summary>
    private void EndFreeze()
    {
        if (--_frozen > 0) { return; }
        bool wasOff = _redrawOff;
        if (wasOff)
        {
            SendMessage(Handle, WM_SETREDRAW, new IntPtr(1), IntPtr.Zero);
            _redrawOff = false;
        }
        if (_snapDeferred)
        {
            _snapDeferred = false;
            if (IsHandleCreated) { SnapFormHeight(); }
        }
        if (wasOff)
        {
            // RDW_INVALIDATE | RDW_ERASE | RDW_ALLCHILDREN | RDW_UPDATENOW | RDW_FRAME
            RedrawWindow(Handle, IntPtr.Zero, IntPtr.Zero, 1413u);
        }
    }

    // --- Scope block ---

    private bool ScopeAllowed => _settings.RigLanScope || IcomLanDemo.Running;

    /// <summary>
    /// Example: collapsed (_scopeOpen false) but undocked, with the scope allowed, still shows the
    /// body.
    /// </summary>
    private bool ScopeBody => (_scopeOpen || _scopeUndocked) && ScopeAllowed;

    /// <summary>
    /// Reads the saved open state (default open) and builds a header row of height hdr holding the
    /// scope, span, step, memory, RX and dock controls, with the scope panel below it. It then
    /// subscribes handlers to IcomLanScope events, keeping each handler in a field. The block
    /// starts hidden, and ShowScopeBlock at the end decides what is shown. A saved undocked state
    /// is applied last, once every control exists.
    /// </summary>
    private void BuildScopeBlock()
    {
        _scopeOpen = _settings.GetBool("scope", "open", true);
        int hdr = LogicalToDeviceUnits(ScopeHeaderH);
        _scopeBlock = new Panel
        {
            Left    = pnlWorkedRow.Left,
            Width   = pnlWorkedRow.Width,
            Height  = hdr,
            Visible = false
        };
        _btnScope = new Button
        {
            Left      = 0,
            Top       = 0,
            Height    = hdr,
            Width     = LogicalToDeviceUnits(112),
            TabStop   = false,
            FlatStyle = FlatStyle.Flat,
            TextAlign = ContentAlignment.MiddleLeft,
            Font      = new Font("Arial", 9F, FontStyle.Bold)
        };
        _btnScope.FlatAppearance.BorderSize = 0;
        _btnScope.Click += (_, _) => ToggleScopeInScopeTab();
        _btnSpan = new Button
        {
            Top       = 0,
            Height    = hdr,
            Width     = LogicalToDeviceUnits(120),
            TabStop   = false,
            FlatStyle = FlatStyle.Flat,
            Font      = new Font("Arial", 9F)
        };
        _btnSpan.FlatAppearance.BorderSize = 0;
        _spanMenu = new ContextMenuStrip();
        // One item per span, with the span value kept in Tag. A click only sends the request; the
        // check mark is set on Opening from the latest sweep.
        foreach (long h in IcomLanScope.Spans)
        {
            ToolStripMenuItem mi = new(IcomLanScope.SpanText(h)) { Tag = h };
            mi.Click += (s, e) => IcomLanScope.RequestSpan((long)((ToolStripMenuItem)s!).Tag!);
            _spanMenu.Items.Add(mi);
        }
        _spanMenu.Opening += (s, e) =>
        {
            // A centred sweep gives its half span as the current value; otherwise -1 stands for no
            // current span. Items whose span the rig's caps do not allow are disabled.
            long cur = _scope.Last?.Centre == true ? _scope.Last.HalfSpanHz : -1;
            foreach (ToolStripItem it in _spanMenu.Items)
            {
                it.Enabled = IcomLanScope.Caps.AllowsHalfSpan((long)it.Tag!);
                ((ToolStripMenuItem)it).Checked = (long)it.Tag! == cur;
            }
        };
        // The menu opens just under the button's bottom-left corner.
        _btnSpan.Click += (_, _) => _spanMenu.Show(_btnSpan,
            new Point(0, _btnSpan.Height));
        // The mouse wheel's tuning step; an unknown saved value falls back to 1 kHz.
        long step = _settings.GetInt("scope", "wheel_step_hz", 1000);
        _wheelStepHz = Array.IndexOf(IcomLanScope.WheelSteps, step) >= 0 ? step : 1000L;
        _btnStep = new Button
        {
            Top       = 0,
            Height    = hdr,
            Width     = LogicalToDeviceUnits(108),
            TabStop   = false,
            FlatStyle = FlatStyle.Flat,
            Font      = new Font("Arial", 9F)
        };
        _btnStep.FlatAppearance.BorderSize = 0;
        _scopeTips.SetToolTip(_btnStep, "The step of the mouse wheel over the scope.");
        _stepMenu = new ContextMenuStrip();
        foreach (long s in IcomLanScope.WheelSteps)
        {
            ToolStripMenuItem mi = new(IcomLanScope.StepText(s)) { Tag = s };
            // mi is a fresh variable in each loop pass, so each handler reads its own Tag. The
            // choice is saved as an int and shown on the button at once.
            mi.Click += (_, _) =>
            {
                _wheelStepHz = (long)mi.Tag!;
                _settings.SetInt("scope", "wheel_step_hz", (int)_wheelStepHz);
                _btnStep.Text = "Step " + IcomLanScope.StepText(_wheelStepHz) + " ▾";
            };
            _stepMenu.Items.Add(mi);
        }
        // On each opening, the item equal to the current wheel step gets the check mark.
        _stepMenu.Opening += (_, _) =>
        {
            foreach (ToolStripItem it in _stepMenu.Items)
            { ((ToolStripMenuItem)it).Checked = (long)it.Tag! == _wheelStepHz; }
        };
        _btnStep.Click += (_, _) => _stepMenu.Show(_btnStep, new Point(0, _btnStep.Height));
        _lblScopeRange = new Label
        {
            Top       = 0,
            Height    = hdr,
            AutoSize  = false,
            TextAlign = ContentAlignment.MiddleRight,
            Font      = new Font("Arial", 9F, FontStyle.Bold),
            ForeColor = SystemColors.ControlText,
            AutoEllipsis = true
        };
        _memChannel = IcomLanScope.WrapChannel(_settings.GetInt("scope", "mem_channel", 1));
        _btnVfo = MemButton("VFO", VolumeW, "The radio to VFO mode.");
        _btnMem = MemButton("MEM", VolumeW, "The radio to memory mode, on the channel shown next to it.");
        _btnMemDown = MemButton("◀", ScopeHeaderH, "The next memory channel down - an empty channel is stepped past.");
        _btnMemUp = MemButton("▶", ScopeHeaderH, "The next memory channel up - an empty channel is stepped past.");
        _lblMemCh = new Label
        {
            Top        = 0,
            Height    = hdr,
            Width     = LogicalToDeviceUnits(48),
            AutoSize  = false,
            TextAlign = ContentAlignment.MiddleCenter,
            Font      = new Font("Arial", 9F)
        };
        _scopeTips.SetToolTip(_lblMemCh, "The memory channel. The mouse wheel steps through the channels.");
        _btnVfo.Click += (_, _) => IcomLanScope.RequestVfo();
        _btnMem.Click += (_, _) => IcomLanScope.RequestMemory(_memChannel);
        _btnMemDown.Click += (_, _) => StepMemByPresent(-1);
        _btnMemUp.Click += (_, _) => StepMemByPresent(+1);
        // Each wheel turn steps the channel by its delta. Setting Handled, when the args allow it,
        // keeps the wheel from also reaching a parent control.
        _lblMemCh.MouseWheel += (_, e) => { StepMemByWheel(e.Delta); if (e is HandledMouseEventArgs h) { h.Handled = true; } };
        // The RX menu: RF gain, squelch, attenuator and preamp.
        _btnRx = MemButton("RX ▾", 48,
            "The radio's receive settings: RF gain, squelch, attenuator and preamp.");
        _btnRx.Click += (_, _) => OpenRxMenu();
        _btnDock = MemButton("Undock", 60,
            "The scope in a window of its own, with RF gain, squelch and PTT always there. Dock, or the window's X, puts it back.");
        // One key toggles the dock state, choosing its action from _scopeUndocked at the moment of
        // the click.
        _btnDock.Click += (_, _) => { if (_scopeUndocked) { DockScope(); } else { UndockScope(); } };
        _btnDock.BackColor = Color.FromArgb(0, 110, 140);
        _btnDock.ForeColor = Color.White;
        _btnDock.Font = new Font("Arial", 9F, FontStyle.Bold);
        // The scope panel: the block's lower part, under the control bar.
        _scope = new ScopePanel
        {
            Left   = 0,
            Top    = hdr,
            Height = LogicalToDeviceUnits(ScopeBodyH)
        };
        // The scope reads the rig frequency on demand through this delegate instead of holding a
        // copy.
        _scope.RigHz = () => _radio.GetFrequencyHz();
        _scope.Clicked += TuneFromScope;
        _scope.Wheeled += WheelTune;
        // The range readout follows every redraw.
        _scope.RangeChanged += ShowScopeRange;
        // Every header control and the scope share one panel; LayoutScopeHeader positions them all
        // inside it.
        _scopeBlock.Controls.AddRange(_btnScope, _btnSpan, _btnStep, _btnVfo, _btnMem, _btnMemDown,
            _lblMemCh, _btnMemUp, _btnRx, _btnDock, _lblScopeRange, _scope);
        BuildVolume();
        _scopeBlock.Resize += (_, _) => LayoutScopeHeader();
        pnlOuter.Controls.Add(_scopeBlock);
        // The block copied Left and Width from pnlWorkedRow at build time, so any move or resize
        // of that row triggers StepLayout.
        pnlWorkedRow.LocationChanged += (_, _) => StepLayout();
        pnlWorkedRow.SizeChanged += (_, _) => StepLayout();
        // Sweeps are posted with BeginInvoke so LoadSweep runs on the form's thread.
        _onSweep = s => BeginInvoke(() =>
        {
            // A redraw error inside the scope is contained to the scope.
            try { _scope.LoadSweep(s); }
            catch (Exception ex) { Settings.LogException("scope", "sweep: " + ex.Message); }
        });
        // A change in availability reruns ShowScopeBlock and then StepLayout, in that order, so
        // layout sees the new height.
        _onScopeAvail = _ => BeginInvoke(() => { ShowScopeBlock(); StepLayout(); });
        _onMemory = (inMem, ch, name) => BeginInvoke(() => ShowMemoryState());
        IcomLanScope.Sweep += _onSweep;
        IcomLanScope.AvailabilityChanged += _onScopeAvail;
        IcomLanScope.MemoryStateChanged += _onMemory;
        _onBank = s => BeginInvoke(() => ShowBankStrip(s));
        IcomLanScope.BankChanged += _onBank;
        _onLevel = (k, lv) => BeginInvoke(() => ShowLevel(k, lv));
        IcomLanScope.LevelRead += _onLevel;
        // These first calls show the current memory and block state before any event has arrived.
        ShowMemoryState();
        ShowScopeBlock();
        // The dock the operator left last time, applied now the controls exist.
        if (_settings.GetBool("scope", "undocked", false))
        { UndockScope(false); }
    }

    /// <summary>
    /// Returns early until BuildScopeBlock has created the block, button and panel. The block is
    /// visible whenever the scope is available, while _scopeShown is true only when it is also
    /// docked. Docked, the height is the header plus the panel when the body shows. Undocked, the
    /// separate window is updated instead.
    /// </summary>
    private void ShowScopeBlock()
    {
        if (_scopeBlock is null || _btnScope is null || _scope is null) { return; }
        bool want = IcomLanScope.IsAvailable;
        _scopeShown = want && !_scopeUndocked;
        _scopeBlock.Visible = want;
        _btnScope.Text = !ScopeAllowed ? "Scope off"
                       : _scopeUndocked ? "Scope"
                       : (_scopeOpen ? "▾" : "▸") + "  Scope";
        _btnScope.ForeColor = ScopeAllowed ? SystemColors.ControlText : SystemColors.GrayText;
        if (_btnDock is not null) { _btnDock.Text = _scopeUndocked ? "Dock" : "Undock"; }
        _scope.Visible = ScopeBody;
        if (!_scopeUndocked)
        { _scopeBlock.Height = LogicalToDeviceUnits(ScopeHeaderH)
            + (ScopeBody ? _scope.Height : 0); }
        else
        { ShowScopeWindow(want); }
        // The stream is requested only when available and the body shows, and not while paused in
        // undocked mode. Example: undocked and paused gives false.
        IcomLanScope.Wanted = want && ScopeBody && (!_scopeUndocked || !_scopePaused);
        // A hidden body resets the panel. Losing availability also clears the memory state, so no
        // stale channel name stays on screen.
        if (!want || !ScopeBody) { _scope.Reset(); }
        if (!want) { _inMemory = null; _memName = ""; ShowMemoryState(); }
        ShowScopeRange();
        PlaceScopeBlock();
    }

    // The span and step buttons, and the memory name beside them.
    private void ShowScopeRange()
    {
        if (_lblScopeRange is null || _scope is null) { return; }
        if (_btnSpan is not null)
        {
            ScopeSweep? sw = _scope.Last;
            _btnSpan.Visible = ScopeBody;
            if (_btnStep is not null)
            {
                _btnStep.Visible = ScopeBody;
                _btnStep.Text = "Step " + IcomLanScope.StepText(_wheelStepHz) + " ▾";
            }
            LayoutScopeHeader();
            // With no sweep yet the text is "Span ▾". A centred sweep shows its span, and any
            // other sweep shows "fixed".
            _btnSpan.Text = "Span " + (sw is null ? "▾"
                : sw.Centre ? IcomLanScope.SpanText(sw.HalfSpanHz) + " ▾" : "fixed ▾");
        }
        // A null _inMemory counts as not in memory. The name shows only in memory mode and only
        // when it is not empty.
        string note = (_inMemory ?? false) && _memName.Length > 0 ? _memName : "";
        _lblScopeRange.Text = note;
    }

    /// <summary>
    /// Returns early until every header control exists. Each button is sized to the widest text it
    /// may show, plus padding, so its width stays the same when the text changes. Controls fill in
    /// from the left (scope, span, step, and RX when undocked) and from the right (dock, then the
    /// memory keys). Extra header keys go into the space between them or wrap to a second row. The
    /// range label takes whatever width is left.
    /// </summary>
    private void LayoutScopeHeader()
    {
        if (_scopeBlock is null || _btnScope is null || _btnSpan is null || _btnStep is null
            || _scope is null || _lblScopeRange is null || _btnVfo is null || _btnMem is null
            || _btnMemDown is null || _lblMemCh is null || _btnMemUp is null || _btnRx is null
            || _btnDock is null)
        { return; }
        _scope.Width = _scopeBlock.ClientSize.Width;
        int pad = LogicalToDeviceUnits(14);

        // Width that fits the widest of the texts the control may show.
        int Fit(Control c, IEnumerable<string> texts) =>
            texts.Max(t => TextRenderer.MeasureText(t, c.Font).Width) + pad;
        // A NumericUpDown keeps its own width; every other key fits its current text.
        int KeyWidth(Control c) => c is NumericUpDown ? c.Width : Fit(c, [c.Text]);

        _btnScope.Width = Fit(_btnScope, ["▾  Scope", "▸  Scope", "Scope off"]);
        _btnSpan.Width = Fit(_btnSpan, IcomLanScope.Spans
            .Select(h => "Span " + IcomLanScope.SpanText(h) + " ▾").Append("Span fixed ▾"));
        _btnStep.Width = Fit(_btnStep, IcomLanScope.WheelSteps
            .Select(h => "Step " + IcomLanScope.StepText(h) + " ▾"));
        // The memory controls are sized and placed here only while _btnVfo's parent is this block.
        // Their visibility is still set by the undocked flag in either case.
        bool memHere = _btnVfo.Parent == _scopeBlock;
        bool undocked = _scopeUndocked;
        foreach (Control c in new Control[] { _btnVfo, _btnMem, _btnMemDown, _btnMemUp, _btnRx })
        { c.Visible = undocked; }
        _lblMemCh.Visible = memHere && undocked;
        if (memHere)
        {
            _btnVfo.Width = _btnMem.Width = Fit(_btnMem, ["VFO", "MEM"]);
            _btnMemDown.Width = _btnMemUp.Width = Fit(_btnMemUp, ["◀", "▶"]);
            _lblMemCh.Width = Fit(_lblMemCh, ["Ch 99"]) - pad / 2;
        }
        _btnRx.Width = Fit(_btnRx, ["RX ▾"]);
        _btnDock.Width = Fit(_btnDock, ["Undock", "Dock"]);
        int gap = LogicalToDeviceUnits(6);
        int left = _btnScope.Right;
        _btnSpan.Left = left;
        // The left edge advances past span and step only when the body shows. Hidden buttons keep
        // their place without using any width.
        if (ScopeBody) { left = _btnSpan.Right; }
        _btnStep.Left = left;
        if (ScopeBody) { left = _btnStep.Right; }
        if (undocked)
        {
            _btnRx.Left = left;
            left = _btnRx.Right;
        }
        int right = _scopeBlock.ClientSize.Width;
        right -= _btnDock.Width;
        _btnDock.Left = right;
        right -= gap;
        if (memHere && undocked)
        {
            // Placed right to left, so reading left to right the row is VFO, MEM, ◀, channel, ▶.
            foreach (Control c in new Control[] { _btnMemUp, _lblMemCh, _btnMemDown, _btnMem, _btnVfo })
            {
                right -= c.Width;
                c.Left = right;
            }
        }
        // The header keys follow on the same row, or wrap to a second row of their own.
        int rowH = _btnRx.Height;
        int rows = 1;
        List<Control> keys = _hdrScopeKeys.Where(c => !c.IsDisposed).ToList();
        foreach (Control c in keys) { c.Visible = _scopeUndocked; }
        if (_scopeUndocked && keys.Count > 0)
        {
            int total = keys.Sum(KeyWidth);
            int x = left;
            int y = 0;
            // Example: left 300, keys 250 wide, right 500, gap 6 gives 550 > 494. The keys then
            // start at x 0 on a second row, and the scope moves down by two rows.
            if (left + total > right - gap)
            {
                rows = 2;
                x = 0;
                y = rowH;
            }
            foreach (Control c in keys)
            {
                int w = KeyWidth(c);
                int h = c is NumericUpDown ? c.Height : rowH;
                // Keys are centred vertically in the row; a NumericUpDown keeps its own height.
                c.SetBounds(x, y + (rowH - h) / 2, w, h);
                x = c.Right;
            }
            // Only on a single row does the range label start after the keys.
            if (rows == 1) { left = x; }
        }
        // The scope sits below the header rows. Undocked it fills the rest of the block, while
        // docked it keeps its set height.
        _scope.Top = rowH * rows;
        if (_scopeUndocked)
        { _scope.Height = Math.Max(0, _scopeBlock.ClientSize.Height - _scope.Top); }
        Panel? vol = _volBox;
        if (vol is not null && !vol.IsDisposed && vol.Parent == _scopeBlock)
        {
            // When docked with the body shown, the volume box takes a VolumeW-wide strip on the
            // left and the scope shifts right by that width.
            int volW = LogicalToDeviceUnits(VolumeW);
            vol.Visible = !_scopeUndocked && ScopeBody;
            vol.SetBounds(0, _scope.Top, volW, _scope.Height);
            _scope.Left = vol.Visible ? volW : 0;
        }
        else
        {
            _scope.Left = 0;
        }
        _scope.Width = Math.Max(0, _scopeBlock.ClientSize.Width - _scope.Left);
        SMeterDial? dial = _sDial;
        if (dial is not null && !dial.IsDisposed)
        {
            // Both overlays show only when undocked and when the scope is at least twice their
            // height. They sit 8 units in from the bottom-left and bottom-right corners.
            dial.Visible = _scopeUndocked && _scope.Height > dial.Height * 2;
            dial.Location = new Point(LogicalToDeviceUnits(8),
                Math.Max(0, _scope.Height - dial.Height - LogicalToDeviceUnits(8)));
        }
        TxBarsOverlay? bars = _txBars;
        if (bars is not null && !bars.IsDisposed)
        {
            bars.Visible = _scopeUndocked && _scope.Height > bars.Height * 2;
            bars.Location = new Point(
                Math.Max(0, _scope.Width - bars.Width - LogicalToDeviceUnits(8)),
                Math.Max(0, _scope.Height - bars.Height - LogicalToDeviceUnits(8)));
        }
        _lblScopeRange.Left = left + gap;
        // The label spans from the left edge plus a gap to the right edge minus a gap, and its
        // width is clamped at zero.
        _lblScopeRange.Width = Math.Max(0, right - gap - _lblScopeRange.Left);
    }

    /// <summary>
    /// Builds the menu on first use. It refills the step items only when the caps object is a
    /// different instance from the one last shown. It then asks the rig to read levels, which
    /// arrive through LevelRead, and drops the menu down inside the RX button.
    /// </summary>
    private void OpenRxMenu()
    {
        if (_btnRx is null) { return; }
        _rxMenu ??= BuildRxMenu();
        RxCaps caps = IcomLanScope.Caps;
        if (!ReferenceEquals(caps, _rxCapsShown)) { FillRxSteps(caps); }
        IcomLanScope.RequestLevelsRead();
        ShowDropInside(_rxMenu, _btnRx);
    }

    // The RX menu: RF gain + squelch as trackbar rows with value labels,
    // then ATT and preamp.
    internal ContextMenuStrip BuildRxMenu()
    {
        ContextMenuStrip m = new();
        (TrackBar gb, Label gl) = AddLevelRow(m, "RF gain", RxLevel.RfGain);
        _tbRfGain = gb; _lblRfGain = gl;
        (TrackBar sb, Label sl) = AddLevelRow(m, "Squelch", RxLevel.Squelch);
        _tbSquelch = sb; _lblSquelch = sl;
        m.Items.Add(new ToolStripSeparator());
        _mnuAtt = new ToolStripMenuItem("ATT");
        _mnuPreamp = new ToolStripMenuItem("Preamp");
        m.Items.Add(_mnuAtt);
        m.Items.Add(_mnuPreamp);
        return m;
    }
}
