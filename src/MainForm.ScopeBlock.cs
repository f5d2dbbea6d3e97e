using System.Globalization;
using ShackAssistant.Forms;
using ShackAssistant.Helpers;
using ShackAssistant.Helpers.IcomLan;

namespace ShackAssistant;

public partial class MainForm
{
    // ---------------------------------------------------------------------
    // Radio scope (Icom LAN): header layout, RX menu, tuning and its own window
    // ---------------------------------------------------------------------

    /// <summary>Lays out the block's header row (and the scope under it).</summary>
    private void LayoutScopeHeader()
    {
        if (_scopeBlock is null || _btnScope is null || _btnSpan is null || _btnStep is null
            || _scope is null || _lblScopeRange is null
            || _btnVfo is null || _btnMem is null || _btnMemDown is null || _lblMemCh is null
            || _btnMemUp is null || _btnRx is null || _btnDock is null) return;

        _scope.Width = _scopeBlock.ClientSize.Width;

        // Every button sizes itself to its own longest caption, so the row
        // fits each rig's labels with no magic widths.
        var pad = LogicalToDeviceUnits(14);
        int Fit(Control c, params IEnumerable<string> captions)
            => captions.Max(t => TextRenderer.MeasureText(t, c.Font).Width) + pad;
        int FitText(Control c) => c is NumericUpDown ? c.Width : Fit(c, c.Text);   // a spin box keeps its own width
        _btnScope.Width = Fit(_btnScope, "▾  Scope", "▸  Scope", "Scope off");
        _btnSpan.Width = Fit(_btnSpan,
            IcomLanScope.Spans.Select(h => $"Span {IcomLanScope.SpanText(h)} ▾").Append("Span fixed ▾").ToArray());
        _btnStep.Width = Fit(_btnStep,
            IcomLanScope.WheelSteps.Select(h => $"Step {IcomLanScope.StepText(h)} ▾").ToArray());
        var memBlock = ReferenceEquals(_btnVfo.Parent, _scopeBlock);
        var shown = _scopeUndocked; // the single-row keys live in the undocked window
        foreach (var b in new Control[] { _btnVfo, _btnMem, _btnMemDown, _btnMemUp, _btnRx })
            b.Visible = shown;
        _lblMemCh.Visible = memBlock && shown;
        if (memBlock)
        {
            _btnVfo.Width = _btnMem.Width = Fit(_btnMem, "VFO", "MEM");
            _btnMemDown.Width = _btnMemUp.Width = Fit(_btnMemUp, "◀", "▶");
            // The label gets only half the padding a button gets.
            _lblMemCh.Width = Fit(_lblMemCh, "Ch 99") - pad / 2;
        }
        _btnRx.Width = Fit(_btnRx, "RX ▾");
        _btnDock.Width = Fit(_btnDock, "Undock", "Dock");

        var gap = LogicalToDeviceUnits(6);
        var x = _btnScope.Right;
        _btnSpan.Left = x; if (ScopeBody) x = _btnSpan.Right; // Scope closed → tuning keys hide
        _btnStep.Left = x; if (ScopeBody) x = _btnStep.Right;
        if (shown) { _btnRx.Left = x; x = _btnRx.Right; }

        // Dock at the right edge, then memory and channel stepping; whatever
        // is left for the range readout.
        var right = _scopeBlock.ClientSize.Width;
        right -= _btnDock.Width;
        _btnDock.Left = right;
        right -= gap;
        if (memBlock && shown)
        {
            // Laid out from the right edge inwards, so on screen the order is VFO, MEM, ◀, Ch, ▶.
            foreach (var b in new Control[] { _btnMemUp, _lblMemCh, _btnMemDown, _btnMem, _btnVfo })
            {
                right -= b.Width;
                b.Left = right;
            }
        }

        // Rigs with ten keys can't fit them all in one row: when they don't
        // fit, the radio keys wrap onto a row of their own instead of hiding.
        var rowH = _btnRx.Height;
        var rows = 1;
        var extra = _hdrScopeKeys.Where(c => !c.IsDisposed).ToList();
        foreach (var c in extra) c.Visible = _scopeUndocked;
        if (_scopeUndocked && extra.Count > 0)
        {
            var need = extra.Sum(FitText);
            var xExtra = x;
            var yExtra = 0;
            // When the extras don't fit between x and the memory keys, they wrap to x = 0 on a
            // second row and the scope drops by one row height.
            if (x + need > right - gap) { rows = 2; xExtra = 0; yExtra = rowH; }
            foreach (var c in extra)
            {
                var w = FitText(c);
                var h = c is NumericUpDown ? c.Height : rowH;
                // A NumericUpDown keeps its own height and is centred in the row, e.g. rowH 30 and
                // h 22 give a top offset of 4.
                c.SetBounds(xExtra, yExtra + (rowH - h) / 2, w, h);
                xExtra = c.Right;
            }
            // Only on a single row does the range readout start after the extras.
            if (rows == 1) x = xExtra;
        }
        _scope.Top = rowH * rows;
        // Only the undocked scope stretches to fill. Docked, it keeps the ScopeBodyH height set in
        // DockScope.
        if (_scopeUndocked) _scope.Height = Math.Max(0, _scopeBlock.ClientSize.Height - _scope.Top);

        // Volume column runs the full scope height on the left when docked;
        // the trace takes what's left of the row.
        if (_volBox is { IsDisposed: false } vb && ReferenceEquals(vb.Parent, _scopeBlock))
        {
            var vw = LogicalToDeviceUnits(VolumeW);
            vb.Visible = !_scopeUndocked && ScopeBody;
            vb.SetBounds(0, _scope.Top, vw, _scope.Height);
            _scope.Left = vb.Visible ? vw : 0;
        }
        else
            _scope.Left = 0;
        // Set again now that the volume column has decided the scope's left edge.
        _scope.Width = Math.Max(0, _scopeBlock.ClientSize.Width - _scope.Left);

        if (_sDial is { IsDisposed: false } dial)
        {
            dial.Visible = _scopeUndocked && _scope.Height > dial.Height * 2;
            dial.Location = new Point(LogicalToDeviceUnits(8), Math.Max(0, _scope.Height - dial.Height - LogicalToDeviceUnits(8)));
        }
        if (_txBars is { IsDisposed: false } bars)
        {
            var dialRight = _sDial is { IsDisposed: false } dial2 && dial2.Visible ? dial2.Right : 0;
            bars.Visible = _scopeUndocked && _scope.Height > bars.Height * 2
                && _scope.Width - bars.Width - LogicalToDeviceUnits(16) > dialRight;
            bars.Location = new Point(Math.Max(0, _scope.Width - bars.Width - LogicalToDeviceUnits(8)),
                Math.Max(0, _scope.Height - bars.Height - LogicalToDeviceUnits(8)));
        }

        _lblScopeRange.Left = x + gap;
        // Clamped at 0 so crowded keys leave an empty readout rather than a negative width.
        _lblScopeRange.Width = Math.Max(0, right - gap - _lblScopeRange.Left);
    }

    /// <summary>The scope's RX menu: gain, squelch, ATT, preamp.</summary>
    private void OpenRxMenu()
    {
        if (_btnRx is null) return;
        _rxMenu ??= BuildRxMenu();
        var caps = IcomLanScope.Caps;
        // Compared by reference: the submenus are rebuilt only when IcomLanScope.Caps is a
        // different object.
        if (!ReferenceEquals(caps, _rxCapsShown)) FillRxSteps(caps); // each radio names its own
        IcomLanScope.RequestLevelsRead();
        ShowDropInside(_rxMenu, _btnRx);
    }

    /// <summary>The RX menu itself: the trackbar rows and the ATT / Preamp
    /// submenus.</summary>
    internal ContextMenuStrip BuildRxMenu()
    {
        var m = new ContextMenuStrip();
        (_tbRfGain, _lblRfGain) = AddLevelRow(m, "RF gain", RxLevel.RfGain);
        (_tbSquelch, _lblSquelch) = AddLevelRow(m, "Squelch", RxLevel.Squelch);
        m.Items.Add(new ToolStripSeparator());
        _mnuAtt = new ToolStripMenuItem("ATT");
        _mnuPreamp = new ToolStripMenuItem("Preamp");
        m.Items.Add(_mnuAtt);
        m.Items.Add(_mnuPreamp);
        return m;
    }

    /// <summary>One RX-menu row: a name, a 0-255 slider, and its value as a percentage.</summary>
    private (TrackBar Bar, Label Val) AddLevelRow(ContextMenuStrip m, string name, RxLevel kind)
    {
        var font = new Font("Arial", 9F);
        int Scaled(int v) => LogicalToDeviceUnits(v);
        var nameW = new[] { "RF gain", "Squelch" }.Max(n => TextRenderer.MeasureText(n, font).Width) + Scaled(8);
        var valW = TextRenderer.MeasureText("100%", font).Width + Scaled(6);
        var rowH = Scaled(30);
        var barW = Scaled(150);
        var row = new Panel { Width = Scaled(6) + nameW + barW + valW + Scaled(6), Height = rowH, BackColor = SystemColors.Window };
        var l = new Label { Text = name, Font = font, AutoSize = false, Left = Scaled(6), Top = 0, Width = nameW, Height = rowH, TextAlign = ContentAlignment.MiddleLeft };
        var bar = new TrackBar
        {
            AutoSize = false, Minimum = 0, Maximum = 255, TickStyle = TickStyle.None,
            SmallChange = 5, LargeChange = 25,
        };
        bar.SetBounds(l.Right, Scaled(2), barW, rowH - Scaled(4));
        var val = new Label { Font = font, AutoSize = false, Left = bar.Right, Top = 0, Width = valW, Height = rowH, TextAlign = ContentAlignment.MiddleRight, Text = "-" };
        bar.ValueChanged += (_, _) =>
        {
            // TakeLevel moves these sliders while _rxFilling is set, so a value the rig reported
            // is never sent straight back to it as a request.
            if (_rxFilling) return;
            val.Text = LevelPercent(bar.Value);
            IcomLanScope.RequestLevel(kind, bar.Value);
        };
        row.Controls.AddRange(new Control[] { l, bar, val });
        // The host keeps the row's fixed size, with no margin or padding.
        m.Items.Add(new ToolStripControlHost(row) { AutoSize = false, Size = row.Size, Margin = Padding.Empty, Padding = Padding.Empty });
        return (bar, val);
    }

    /// <summary>A level's 0-255 native value as the percentage the scope shows.</summary>
    internal static string LevelPercent(int v)
        => $"{(int)Math.Round(Math.Clamp(v, 0, 255) * 100.0 / 255)}%";

    /// <summary>Fills the ATT and Preamp submenus with this radio's own steps.</summary>
    private void FillRxSteps(RxCaps caps)
    {
        if (_mnuAtt is null || _mnuPreamp is null) return;
        _rxCapsShown = caps;
        _mnuAtt.DropDownItems.Clear();
        foreach (var db in caps.AttDb)
        {
            var it = new ToolStripMenuItem(RxCaps.AttText(db)) { Tag = db };
            it.Click += (s, _) =>
            {
                // Tag holds the value sent to the rig: the ATT step in dB, or the preamp's index
                // in caps.Preamps.
                var v = (int)((ToolStripMenuItem)s!).Tag!;
                IcomLanScope.RequestLevel(RxLevel.Att, v);
                _rxAtt = v;
                ShowRxSteps();
            };
            _mnuAtt.DropDownItems.Add(it);
        }
        _mnuPreamp.DropDownItems.Clear();
        for (var n = 0; n < caps.Preamps.Length; n++)
        {
            var it = new ToolStripMenuItem(caps.Preamps[n]) { Tag = n };
            it.Click += (s, _) =>
            {
                var v = (int)((ToolStripMenuItem)s!).Tag!;
                IcomLanScope.RequestLevel(RxLevel.Preamp, v);
                _rxPreamp = v;
                ShowRxSteps();
            };
            _mnuPreamp.DropDownItems.Add(it);
        }
        // A new radio's steps start unchecked, since the previous rig's ATT value or preamp index
        // may mean nothing here.
        _rxPreamp = _rxAtt = -1;
        ShowRxSteps();
    }

    /// <summary>Shows the current ATT / Preamp values: a check beside the
    /// active step, and the submenu's caption names the value.</summary>
    private void ShowRxSteps()
    {
        if (_mnuAtt is null || _mnuPreamp is null) return;
        foreach (ToolStripMenuItem it in _mnuAtt.DropDownItems) it.Checked = (int)it.Tag! == _rxAtt;
        foreach (ToolStripMenuItem it in _mnuPreamp.DropDownItems) it.Checked = (int)it.Tag! == _rxPreamp;
        var caps = _rxCapsShown ?? IcomLanScope.Caps;
        _mnuAtt.Text = "ATT" + (_rxAtt >= 0 ? $"   {RxCaps.AttText(_rxAtt)}" : "");
        // A reported preamp index outside this radio's list shows no value in the caption.
        _mnuPreamp.Text = "Preamp" + (_rxPreamp >= 0 && _rxPreamp < caps.Preamps.Length ? $"   {caps.Preamps[_rxPreamp]}" : "");
    }

    /// <summary>The rig reported a level: the menu's slider and the panel's
    /// controls both show it.</summary>
    internal void TakeLevel(RxLevel kind, int value)
    {
        // Cleared in finally, so a throw while showing a level doesn't leave the sliders deaf to
        // the user.
        _rxFilling = true;
        try
        {
            switch (kind)
            {
                case RxLevel.RfGain:
                    ShowLevel(_tbRfGain, _lblRfGain, value);
                    ShowLevel(_tbRfGainX, _lblRfGainX, value);
                    break;
                case RxLevel.Squelch:
                    ShowLevel(_tbSquelch, _lblSquelch, value);
                    ShowLevel(_tbSquelchX, _lblSquelchX, value);
                    break;
                case RxLevel.Att: _rxAtt = value; ShowRxSteps(); ShowRigSettings(); break;
                case RxLevel.Preamp: _rxPreamp = value; ShowRxSteps(); ShowRigSettings(); break;
            }
        }
        finally { _rxFilling = false; }
    }

    /// <summary>Memory banks: the radio reports which one is open, and the key
    /// shows it.</summary>
    private void TakeBank(int bank)
    {
        _memBank = bank;
        ShowBankKey();
        ShowRigFreq(force: true);
    }

    /// <summary>VFO/Memory mode and the channel the radio is on; a known
    /// channel is remembered.</summary>
    private void TakeMemoryState(bool inMemory, int channel, string name = "")
    {
        _inMemory = inMemory;
        _memName = inMemory ? name : "";
        // In VFO mode the channel counts as known. In memory it is known only when the rig reports
        // one of 0 or more.
        _memChannelKnown = !inMemory || channel >= 0;
        // Saved only when the channel changes, so repeated reports don't rewrite settings. A
        // negative channel keeps the last saved one.
        if (inMemory && channel >= 0 && channel != _memChannel)
        {
            _memChannel = channel;
            _settings.Set("scope", "mem_channel", channel);
            _settings.Save();
        }
        ShowMemoryState();
    }

    private void ShowMemoryState()
    {
        if (_btnVfo is null || _btnMem is null || _lblMemCh is null) return;
        _btnVfo.BackColor = _inMemory == false ? ScopeModeOn : SystemColors.Control;
        _btnMem.BackColor = _inMemory == true ? ScopeModeOn : SystemColors.Control;
        _lblMemCh.Text = _inMemory == true && !_memChannelKnown ? "Ch ?" : $"Ch {_memChannel.ToString(CultureInfo.InvariantCulture)}";
        ShowScopeRange();
    }

    /// <summary>Puts the scope block just under the worked-before row.</summary>
    private void PlaceScopeBlock()
    {
        if (_scopeBlock is null) return;
        _scopeBlock.Left = pnlWorkedRow.Left;
        _scopeBlock.Top = pnlWorkedRow.Bottom + LogicalToDeviceUnits(ScopeGap);
        // SnapFormHeight needs a window handle, so it waits until one exists.
        if (IsHandleCreated) SnapFormHeight();
    }

    /// <summary>The lowest block on the form: the scope when shown, else the
    /// worked-before group.</summary>
    private Control BottomBlock()
        => !_scopeShown || _scopeBlock is null ? grpWorkedBefore : _scopeBlock;

    /// <summary>Tunes the rig to a frequency picked on the scope (or the demo,
    /// when no rig is connected).</summary>
    private void TuneFromScope(long rigHz)
    {
        var h = _hamlib;
        // The demo is tuned only when no rig is connected.
        if (h is null && IcomLanDemo.Running && rigHz > 0)
        {
            IcomLanDemo.Hz = rigHz;
            return;
        }
        if (h is null || rigHz <= 0) return;
        var hz = h.Trv.Displayed(rigHz);
        // Rig I/O runs off the UI thread. A failed tune is logged, not raised.
        Task.Run(() =>
        {
            try { h.SetFrequency(hz); }
            catch (Exception ex) { AppLogger.Hamlib.Warn("Scope tune: " + ex.Message); }
        });
    }

    /// <summary>Chooses a band-scroll step.</summary>
    private void SetWheelStep(long hz)
    {
        _wheelStepHz = hz;
        _settings.Set("scope", "wheel_step_hz", (int)hz);
        _settings.Save();
        ShowScopeRange();
    }

    /// <summary>Scrolls along the band by wheel notches. A spin that goes on
    /// builds on the last target; one loop sends only the latest target.</summary>
    private void WheelTune(int notches)
    {
        var h = _hamlib;
        if (h is null)
        {
            if (IcomLanDemo.Running)
                IcomLanDemo.Hz = IcomLanScope.WheelTarget(IcomLanDemo.Hz, _wheelStepHz, notches);
            return;
        }
        lock (_wheelLock)
        {
            var now = DateTime.UtcNow;
            // A spin that resumes within 1500 ms builds on the pending target rather than the
            // rig's last report, so fast notches add up before the rig catches up. A pause, or no
            // target yet, restarts from h.LastFrequencyHz.
            var from = _wheelTarget <= 0 || (now - _wheelAt).TotalMilliseconds >= WheelCarryMs
                ? h.LastFrequencyHz
                : _wheelTarget;
            if (from <= 0) return;
            _wheelTarget = IcomLanScope.WheelTarget(from, _wheelStepHz, notches);
            _wheelAt = now;
            // At most one sending loop runs; later notches only move _wheelTarget.
            if (_wheelBusy) return; // the sending loop below is running
            _wheelBusy = true;
        }
        Task.Run(() =>
        {
            // Starts at 0, so the loop always sends at least once unless the target is 0. Targets
            // overwritten mid-send are skipped; only the latest is sent.
            long sent = 0;
            while (true)
            {
                long target;
                lock (_wheelLock)
                {
                    target = _wheelTarget;
                    // The busy flag is cleared under the same lock that notches take, so a notch
                    // landing after this check starts a fresh loop instead of being lost.
                    if (target == sent) { _wheelBusy = false; break; }
                }
                try { h.SetFrequency(target); }
                catch (Exception ex) { AppLogger.Hamlib.Warn("Scope wheel: " + ex.Message); }
                sent = target;
            }
        });
    }

    /// <summary>Starts or stops the scope demo, which follows the rig's
    /// frequency; a demo that can't start says why on the status line.</summary>
    private void ToggleScopeDemo()
    {
        if (IcomLanDemo.Running) IcomLanDemo.Stop();
        else
        {
            // The demo reads the rig's frequency through this callback, which gives 0 with no rig.
            var error = IcomLanDemo.Start(() => _hamlib?.LastRigFrequencyHz ?? 0);
            if (error is not null)
            {
                SetStatusLeft("Radio scope demo: " + error);
                return;
            }
            // Starting the demo also opens the scope and remembers it open.
            if (!_scopeOpen)
            {
                _scopeOpen = true;
                _settings.Set("scope", "open", true);
                _settings.Save();
                ShowScopeBlock();
            }
        }
        if (mnuScopeDemo is not null) mnuScopeDemo.Checked = IcomLanDemo.Running;
        ShowScopeBlock();
    }

    /// <summary>Stops the demo and unhooks the scope's events.</summary>
    private void StopScopeBlock()
    {
        IcomLanDemo.Stop();
        // Each handler is unhooked only if it was hooked.
        if (_onSweep is not null) IcomLanScope.Sweep -= _onSweep;
        if (_onScopeAvail is not null) IcomLanScope.AvailabilityChanged -= _onScopeAvail;
        if (_onMemory is not null) IcomLanScope.MemoryStateChanged -= _onMemory;
        if (_onBank is not null) IcomLanScope.BankChanged -= _onBank;
        if (_onLevel is not null) IcomLanScope.LevelRead -= _onLevel;
        IcomLanScope.Wanted = false;
    }

    /// <summary>The scope's dock slot: undocked into its own window or back
    /// on the main form.</summary>
    private void ToggleScopeDock()
    {
        if (_scopeUndocked) DockScope();
        else UndockScope();
    }

    /// <summary>
    /// With remember false, the window opens without changing the saved undocked setting.
    /// </summary>
    private void UndockScope(bool remember = true)
    {
        if (_scopeBlock is null || _scope is null || _scopeUndocked) return;
        // The window is built once and reused after that.
        var w = _scopeWindow ?? (_scopeWindow = BuildScopeWindow());
        _scopeUndocked = true;
        _scopeBlock.Parent = w.Body;
        _scopeBlock.Dock = DockStyle.Fill;
        if (remember)
        {
            _settings.Set("scope", "undocked", true);
            _settings.Save();
        }
        ShowScopeBlock();
        // A freshly shown block asks the rig for its levels and settings.
        if (_scopeBlock.Visible) { IcomLanScope.RequestLevelsRead(); IcomLanControl.RequestRead(); }
    }

    private void DockScope()
    {
        if (_scopeBlock is null || _scope is null || !_scopeUndocked) return;
        CloseScopeWindow();
        _scopeUndocked = false;
        // A docked scope is never left paused.
        _scopePaused = false;
        _scopeBlock.Dock = DockStyle.None;
        _scopeBlock.Parent = pnlOuter;
        // Mono puts a window that changes parent at 0,0 and keeps its old bounds; stating 0,0
        // makes PlaceScopeBlock's placement move it.
        _scopeBlock.Location = Point.Empty;
        _scopeBlock.Width = pnlWorkedRow.Width;
        _scope.Height = LogicalToDeviceUnits(ScopeBodyH);
        _settings.Set("scope", "undocked", false);
        _settings.Save();
        ShowScopeBlock();
        LayoutScopeHeader();
    }

    private void CloseScopeWindow()
    {
        var w = _scopeWindow;
        if (w is null) return;
        // Memory keys are returned while the window still exists.
        ReturnMemKeys();                   // before the window is gone
        // Cleared first, so any nested call while the window closes returns at the null check.
        _scopeWindow = null;
        w.DockRequested = null;
        // A minimised window's bounds aren't saved. A maximised one saves its restore bounds.
        if (w.WindowState != FormWindowState.Minimized)
            _settings.SaveWindowBounds("ScopeWindow",
                w.WindowState == FormWindowState.Normal ? w.Bounds : w.RestoreBounds, w.DeviceDpi);
        // The block is taken back only if it is still in this window's body.
        if (_scopeBlock is not null && ReferenceEquals(_scopeBlock.Parent, w.Body))
        {
            _scopeBlock.Dock = DockStyle.None;
            _scopeBlock.Parent = pnlOuter;
        }
        // Meter polling stops along with the window.
        IcomLanControl.MetersWanted = false;
        w.Close();
        w.Dispose();
    }

    private void ShowScopeWindow(bool avail)
    {
        var w = _scopeWindow;
        if (w is null || w.IsDisposed) return;
        // The rigs' extras go in (and come out) for whichever radio is on
        // the line, so a second radio gets the keys it actually has.
        if (avail && IcomLanScope.Caps.Radio != _stripRadio) BuildScopeExtras(w);
        if (avail && !w.Visible) { w.Show(); IcomLanScope.RequestLevelsRead(); IcomLanControl.RequestRead(); }
        else if (!avail && w.Visible) w.Hide();
        if (!avail)
        {
            // A new rig mustn't inherit the last one's dials and words.
            if (_rig.Count > 0 || _vfoSel >= 0) { _rig.Clear(); _vfoSel = -1; ShowRigSettings(); }
        }
        // Meters are polled only while the window is both available and visible.
        IcomLanControl.MetersWanted = avail && w.Visible;
        ShowScopePtt();
    }

    private ScopeWindow BuildScopeWindow()
    {
        var w = new ScopeWindow();
        var saved = _settings.LoadWindowBounds("ScopeWindow");
        if (saved is (var rect, var dpi))
        {
            if (dpi != w.DeviceDpi && dpi > 0) // DPI changed since it was saved
            {
                // Saved 800×600 at 96 dpi becomes 1200×900 at 144 dpi. The position is not scaled.
                var scale = (float)w.DeviceDpi / dpi;
                rect = new Rectangle(rect.X, rect.Y, (int)(rect.Width * scale), (int)(rect.Height * scale));
            }
            var wa = Screen.FromRectangle(rect).WorkingArea;
            // The window is pulled inside the screen's working area, and its size is raised to at
            // least MinimumSize.
            w.Bounds = new Rectangle(
                Math.Max(wa.Left, Math.Min(rect.X, wa.Right - rect.Width)),
                Math.Max(wa.Top, Math.Min(rect.Y, wa.Bottom - rect.Height)),
                Math.Max(rect.Width, w.MinimumSize.Width), Math.Max(rect.Height, w.MinimumSize.Height));
        }
        else
            w.Location = new Point(Left, Math.Max(0, Bottom - w.Height));
        w.DockRequested = DockScope;
        w.FormClosed += (_, __) => DropScopeStripHooks();
        BuildScopeExtras(w);
        return w;
    }

    /// <summary>A key of the scope's header row: header-high, flat, the width given in logical pixels.</summary>
    private Button ScopeButton(string text, int width, string tip)
    {
        var b = new Button
        {
            Text = text, Top = 0, Height = LogicalToDeviceUnits(ScopeHeaderH), Width = LogicalToDeviceUnits(width),
            TabStop = false, FlatStyle = FlatStyle.Flat, Font = new Font("Arial", 9f),
        };
        b.FlatAppearance.BorderSize = 0;
        _scopeTips.SetToolTip(b, tip);
        return b;
    }

    /// <summary>The next memory channel up or down that is in use; the radio steps past empty ones.</summary>
    private void StepMemory(int step) => IcomLanScope.RequestMemory(_memChannel, step);

    /// <summary>Radio events come from other threads: the work runs on the UI thread, and is dropped
    /// once the window is gone.</summary>
    private void RunUi(Action work)
    {
        if (IsDisposed || !IsHandleCreated) return;
        if (!InvokeRequired) { work(); return; }
        try { BeginInvoke(work); }
        catch (InvalidOperationException) { }   // the handle went while posting
    }

    /// <summary>A sweep from the radio (or the demo) onto the scope.</summary>
    private void OnSweep(ScopeSweep sweep)
    {
        if (_scope is null || _scope.IsDisposed) return;
        // A drawing fault stays with the scope.
        try { _scope.LoadSweep(sweep); }
        catch (Exception ex) { AppLogger.Hamlib.Warn("Scope sweep: " + ex.Message); }
    }

    /// <summary>The undocked scope's window to the front, restored if it was minimised.</summary>
    private void FocusScopeWindow()
    {
        var w = _scopeWindow;
        if (w is null || w.IsDisposed) return;
        if (w.WindowState == FormWindowState.Minimized) w.WindowState = FormWindowState.Normal;
        if (!w.Visible) w.Show();
        w.Activate();
    }

    private void ShowInfo(string title, string text)
        => MessageBox.Show(this, text, title, MessageBoxButtons.OK, MessageBoxIcon.Information);

    /// <summary>Asks for the frequency to centre the radio on, starting from the one given; null when
    /// cancelled or when the entry is no frequency (ParseFreqEntry's forms: 14.074, 14074, 14.074.250).</summary>
    private static class CenterView
    {
        internal static long? Ask(IWin32Window owner, long hz)
        {
            using var f = new Form
            {
                Text = "Centre here", FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent,
                MinimizeBox = false, MaximizeBox = false, ShowInTaskbar = false, ClientSize = new Size(260, 84),
            };
            var box = new TextBox { Text = hz > 0 ? FreqText(hz) : "", Left = 12, Top = 12, Width = 236 };
            var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Left = 92, Top = 48, Width = 75 };
            var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Left = 173, Top = 48, Width = 75 };
            f.Controls.AddRange(new Control[] { box, ok, cancel });
            f.AcceptButton = ok;
            f.CancelButton = cancel;
            return f.ShowDialog(owner) == DialogResult.OK ? ParseFreqEntry(box.Text) : null;
        }
    }
}
