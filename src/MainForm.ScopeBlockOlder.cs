/*
 * Builds and drives the main form's receiver-level controls and scope block. Level sliders and the
 * ATT and Preamp menus send requests through IcomLanScope, while TakeLevel, TakeBank and
 * TakeMemoryState apply values reported back and refresh the display. The _rxFilling flag is set
 * only while TakeLevel runs, so sliders moved by a report do not send that value back to the
 * radio. Scope and wheel tuning go to the hamlib connection on worker tasks, or to IcomLanDemo
 * when there is no connection and the demo is running. Docking moves the same scope block between
 * pnlOuter and a ScopeWindow, and the choice and window bounds are saved in settings.
 */
using System.Globalization;
using ShackAssistant.Forms;
using ShackAssistant.Helpers;

namespace ShackAssistant
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Builds one menu row holding a name label, a 0–255 trackbar and a percent label, and
        /// hosts it in the menu. It returns the bar and value label so reported levels can be shown
        /// on them later.
        /// </summary>
        private (TrackBar Bar, Label Val) AddLevelRow(ContextMenuStrip m, string name, Helpers.IcomLan.RxLevel kind)
        {
            int DU(int v) => LogicalToDeviceUnits(v);
            Font f = new("Arial", 9);
            // The label column is sized to the wider of the two known names, so rows built for
            // either name line up.
            int lg = new[] { "RF gain", "Squelch" }.Max(s => DU(8) + TextRenderer.MeasureText(s, f).Width);
            int w = TextRenderer.MeasureText("100%", f).Width + DU(6);
            int rh = DU(30);
            int bw = DU(150);
            Panel row = new() { Width = DU(6) + lg + bw + w + DU(6), Height = rh, BackColor = SystemColors.Window };
            Label l = new() { Text = name, Font = f, AutoSize = false, Left = DU(6), Top = 0, Width = lg, Height = rh, TextAlign = ContentAlignment.MiddleLeft };
            TrackBar bar = new() { AutoSize = false, Minimum = 0, Maximum = 255, TickStyle = TickStyle.None, SmallChange = 5, LargeChange = 25,
                Bounds = new(l.Right, DU(2), bw, rh - DU(4)) };
            Label val = new() { Font = f, AutoSize = false, Left = bar.Right, Top = 0, Width = w, Height = rh, TextAlign = ContentAlignment.MiddleRight, Text = "-" };
            // The percent text follows every change, but the request goes out only when the user
            // moves the bar, not when TakeLevel fills it.
            bar.ValueChanged += (_, _) =>
            {
                val.Text = LevelPercent(bar.Value);
                if (_rxFilling) return;
                Helpers.IcomLan.IcomLanScope.RequestLevel(kind, bar.Value);
            };
            row.Controls.AddRange(new Control[] { l, bar, val });
            // AutoSize is off and the host is given the panel's size, so the menu does not resize
            // the row.
            m.Items.Add(new ToolStripControlHost(row) { AutoSize = false, Size = row.Size, Margin = Padding.Empty, Padding = Padding.Empty });
            return (bar, val);
        }

        /// <summary>
        /// Clamps a raw level to 0–255 and rounds it to a percent. For example, 128 gives
        /// 128*100/255 = 50.2, shown as "50%", and -3 gives "0%".
        /// </summary>
        internal static string LevelPercent(int v) => ((int)Math.Round(Math.Clamp(v, 0, 255) * 100.0 / 255)).ToString() + "%";

        /// <summary>
        /// Rebuilds the ATT and Preamp submenus from the radio's capabilities. An ATT item's Tag is
        /// its dB value and a Preamp item's Tag is its index in Preamps. A click sends the request
        /// and marks the item as selected at once, without waiting for the radio to confirm.
        /// </summary>
        private void FillRxSteps(Helpers.IcomLan.RxCaps caps)
        {
            if (_mnuAtt == null || _mnuPreamp == null) return;
            _rxCapsShown = caps;
            _mnuAtt.DropDownItems.Clear();
            foreach (int db in caps.AttDb)
            {
                ToolStripMenuItem d = new(Helpers.IcomLan.RxCaps.AttText(db)) { Tag = db };
                d.Click += (s, _) => { int v = (int)((ToolStripMenuItem)s!).Tag!;
                    Helpers.IcomLan.IcomLanScope.RequestLevel(Helpers.IcomLan.RxLevel.Att, v); _rxAtt = v; ShowRxSteps(); };
                _mnuAtt.DropDownItems.Add(d);
            }
            _mnuPreamp.DropDownItems.Clear();
            for (int i = 0; i < caps.Preamps.Length; i++)
            {
                ToolStripMenuItem d = new(caps.Preamps[i]) { Tag = i };
                d.Click += (s, _) => { int v = (int)((ToolStripMenuItem)s!).Tag!;
                    Helpers.IcomLan.IcomLanScope.RequestLevel(Helpers.IcomLan.RxLevel.Preamp, v); _rxPreamp = v; ShowRxSteps(); };
                _mnuPreamp.DropDownItems.Add(d);
            }
            // -1 means the setting is not yet known, so nothing is checked and the titles stay
            // bare until the radio reports.
            _rxAtt = _rxPreamp = -1;
            ShowRxSteps();
        }

        /// <summary>
        /// Checks the item whose Tag equals the current value and adds the current setting to each
        /// menu title. A preamp index outside the Preamps array leaves the title as just "Preamp".
        /// </summary>
        private void ShowRxSteps()
        {
            if (_mnuAtt == null || _mnuPreamp == null) return;
            foreach (ToolStripMenuItem d in _mnuAtt.DropDownItems) d.Checked = (int)d.Tag! == _rxAtt;
            foreach (ToolStripMenuItem d in _mnuPreamp.DropDownItems) d.Checked = (int)d.Tag! == _rxPreamp;
            var caps = _rxCapsShown ?? Helpers.IcomLan.IcomLanScope.Caps;
            _mnuAtt.Text = "ATT" + (_rxAtt >= 0 ? "   " + Helpers.IcomLan.RxCaps.AttText(_rxAtt) : "");
            _mnuPreamp.Text = "Preamp" + (_rxPreamp >= 0 && _rxPreamp < caps.Preamps.Length
                ? "   " + caps.Preamps[_rxPreamp] : "");
        }

        /// <summary>
        /// Applies a level reported by the radio. RF gain and squelch each update two slider/label
        /// pairs. _rxFilling covers the whole switch so the sliders' handlers do not echo values
        /// back, and finally clears it even if a display call throws.
        /// </summary>
        internal void TakeLevel(Helpers.IcomLan.RxLevel kind, int value)
        {
            _rxFilling = true;
            try
            {
                switch (kind)
                {
                    case Helpers.IcomLan.RxLevel.RfGain: ShowLevel(_tbRfGain, _lblRfGain, value); ShowLevel(_tbRfGainX, _lblRfGainX, value); break;
                    case Helpers.IcomLan.RxLevel.Squelch: ShowLevel(_tbSquelch, _lblSquelch, value); ShowLevel(_tbSquelchX, _lblSquelchX, value); break;
                    case Helpers.IcomLan.RxLevel.Att: _rxAtt = value; ShowRxSteps(); ShowRigSettings(); break;
                    case Helpers.IcomLan.RxLevel.Preamp: _rxPreamp = value; ShowRxSteps(); ShowRigSettings(); break;
                }
            }
            finally { _rxFilling = false; }
        }

        /// <summary>
        /// Stores the reported memory bank and refreshes the bank key and the frequency display.
        /// </summary>
        private void TakeBank(int bank)
        {
            _memBank = bank;
            ShowBankKey();
            ShowRigFreq(true);
        }

        /// <summary>
        /// A negative channel means unknown, and VFO mode counts as known. Settings are written
        /// only when a known channel in memory mode differs from the stored one, so repeated
        /// reports do not save each time.
        /// </summary>
        private void TakeMemoryState(bool inMemory, int channel, string name = "")
        {
            _inMemory = inMemory;
            _memName = inMemory ? name : "";
            _memChannelKnown = !inMemory || channel >= 0;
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
            if (_btnVfo == null || _btnMem == null || _lblMemCh == null) return;
            _btnVfo.BackColor = _inMemory == false ? ScopeModeOn : SystemColors.Control;
            _btnMem.BackColor = _inMemory == true ? ScopeModeOn : SystemColors.Control;
            // Shows "Ch ?" only in memory mode with an unknown channel; otherwise it shows the
            // last stored channel, even in VFO mode.
            _lblMemCh.Text = _inMemory == true && !_memChannelKnown ? "Ch ?" : "Ch " + _memChannel.ToString(CultureInfo.InvariantCulture);
            ShowScopeRange();
        }

        /// <summary>
        /// Puts the scope block 4 logical units below the worked row. Form height is snapped only
        /// after the handle exists.
        /// </summary>
        private void PlaceScopeBlock()
        {
            if (_scopeBlock == null) return;
            _scopeBlock.Left = pnlWorkedRow.Left;
            _scopeBlock.Top = pnlWorkedRow.Bottom + LogicalToDeviceUnits(4);
            if (IsHandleCreated) SnapFormHeight();
        }

        /// <summary>
        /// Gives the lowest control in the form's layout: the scope block when it is shown,
        /// otherwise the worked-before group.
        /// </summary>
        private Control BottomBlock() => (_scopeShown && _scopeBlock != null) ? _scopeBlock : grpWorkedBefore;

        /// <summary>
        /// With no hamlib connection and the demo running, the demo frequency is set directly.
        /// Otherwise the rig frequency is mapped through h.Trv.Displayed and sent on a worker task,
        /// and errors are only logged.
        /// </summary>
        private void TuneFromScope(long rigHz)
        {
            if (_hamlib == null && Helpers.IcomLan.IcomLanDemo.Running) { if (rigHz > 0) Helpers.IcomLan.IcomLanDemo.Hz = rigHz; return; }
            var h = _hamlib;
            if (h == null || rigHz <= 0) return;
            long displayed = h.Trv.Displayed(rigHz);
            _ = Task.Run(() => { try { h.SetFrequency(displayed); }
                catch (Exception ex) { AppLogger.Hamlib.Warn("Scope tune: " + ex.Message); } });
        }

        private void SetWheelStep(long hz)
        {
            _wheelStepHz = hz;
            _settings.Set("scope", "wheel_step_hz", (int)hz);
            _settings.Save();
            ShowScopeRange();
        }

        /// <summary>
        /// Collects wheel notches into _wheelTarget. Only one worker runs at a time (_wheelBusy).
        /// Later notches move the target, and the running worker picks it up.
        /// </summary>
        private void WheelTune(int notches)
        {
            var h = _hamlib;
            if (h == null)
            {
                if (Helpers.IcomLan.IcomLanDemo.Running)
                    Helpers.IcomLan.IcomLanDemo.Hz = Helpers.IcomLan.IcomLanScope.WheelTarget(Helpers.IcomLan.IcomLanDemo.Hz, _wheelStepHz, notches);
                return;
            }
            lock (_wheelLock)
            {
                var now = DateTime.UtcNow;
                // A target set less than 1500 ms ago is the base for new steps. For example, after
                // a target of 14,200,000 Hz, the next notches step from that value rather than
                // from a reported frequency that may lag behind.
                long from = (_wheelTarget > 0 && (now - _wheelAt).TotalMilliseconds < 1500) ? _wheelTarget : h.LastFrequencyHz;
                if (from <= 0) return;
                _wheelTarget = Helpers.IcomLan.IcomLanScope.WheelTarget(from, _wheelStepHz, notches);
                _wheelAt = now;
                if (_wheelBusy) return;
                _wheelBusy = true;
            }
            _ = Task.Run(() =>
            {
                // The worker keeps sending the newest target until it matches what was last sent.
                // It clears _wheelBusy under the same lock as that check, so a target set after
                // the check starts a new worker.
                long sent = 0;
                while (true)
                {
                    long target;
                    lock (_wheelLock) { target = _wheelTarget; if (target == sent) { _wheelBusy = false; break; } }
                    try { h.SetFrequency(target); }
                    catch (Exception ex) { AppLogger.Hamlib.Warn("Scope wheel: " + ex.Message); }
                    // A failed send still counts as sent, so the loop does not retry the same
                    // frequency.
                    sent = target;
                }
            });
        }

        /// <summary>
        /// Start returns a warning on failure; the status bar then shows it and the menu check is
        /// left unchanged. A successful start opens the scope block and saves the open state.
        /// </summary>
        private void ToggleScopeDemo()
        {
            if (Helpers.IcomLan.IcomLanDemo.Running)
                Helpers.IcomLan.IcomLanDemo.Stop();
            else
            {
                string? warn = Helpers.IcomLan.IcomLanDemo.Start(() => _hamlib?.LastRigFrequencyHz ?? 0);
                if (warn != null)
                {
                    SetStatusLeft("Radio scope demo: " + warn);
                    return;
                }
                if (!_scopeOpen) { _scopeOpen = true; _settings.Set("scope", "open", true); _settings.Save(); ShowScopeBlock(); }
            }
            if (mnuScopeDemo != null) mnuScopeDemo.Checked = Helpers.IcomLan.IcomLanDemo.Running;
            ShowScopeBlock();
        }

        /// <summary>
        /// Stops the demo, detaches each stored scope event handler and tells IcomLanScope that
        /// scope data is no longer wanted.
        /// </summary>
        private void StopScopeBlock()
        {
            Helpers.IcomLan.IcomLanDemo.Stop();
            if (_onSweep != null) Helpers.IcomLan.IcomLanScope.Sweep -= _onSweep;
            if (_onScopeAvail != null) Helpers.IcomLan.IcomLanScope.AvailabilityChanged -= _onScopeAvail;
            if (_onMemory != null) Helpers.IcomLan.IcomLanScope.MemoryStateChanged -= _onMemory;
            if (_onBank != null) Helpers.IcomLan.IcomLanScope.BankChanged -= _onBank;
            if (_onLevel != null) Helpers.IcomLan.IcomLanScope.LevelRead -= _onLevel;
            Helpers.IcomLan.IcomLanScope.Wanted = false;
        }

        private void ToggleScopeDock()
        {
            if (_scopeUndocked) DockScope();
            else UndockScope();
        }

        /// <summary>
        /// Reuses the existing window or builds one and moves the scope block into its body. If
        /// remember is false the saved docking choice is left as it was. When visible, levels and
        /// control state are read again for the new window.
        /// </summary>
        private void UndockScope(bool remember = true)
        {
            if (_scopeBlock == null || _scope == null || _scopeUndocked) return;
            var w = _scopeWindow ?? (_scopeWindow = BuildScopeWindow());
            _scopeUndocked = true;
            _scopeBlock.Parent = w.Body;
            _scopeBlock.Dock = DockStyle.Fill;
            if (remember) { _settings.Set("scope", "undocked", true); _settings.Save(); }
            ShowScopeBlock();
            if (_scopeBlock.Visible) { Helpers.IcomLan.IcomLanScope.RequestLevelsRead(); Helpers.IcomLan.IcomLanControl.RequestRead(); }
        }

        /// <summary>
        /// Closing the window first returns the block to pnlOuter; then paused state is cleared and
        /// the docked width and scope height are restored.
        /// </summary>
        private void DockScope()
        {
            if (_scopeBlock == null || _scope == null || !_scopeUndocked) return;
            CloseScopeWindow();
            _scopeUndocked = false;
            _scopePaused = false;
            _scopeBlock.Dock = DockStyle.None;
            _scopeBlock.Parent = pnlOuter;
            _scopeBlock.Width = pnlWorkedRow.Width;
            _scope.Height = LogicalToDeviceUnits(ScopeBodyH);
            _settings.Set("scope", "undocked", false);
            _settings.Save();
            ShowScopeBlock();
            LayoutScopeHeader();
        }

        /// <summary>
        /// Clears the field and DockRequested before closing so the closing window cannot call back
        /// into docking. Bounds are saved unless the window is minimized, using RestoreBounds when
        /// it is maximized. The block is moved out first so disposing the window does not dispose
        /// it.
        /// </summary>
        private void CloseScopeWindow()
        {
            var w = _scopeWindow;
            if (w == null) return;
            ReturnMemKeys();
            _scopeWindow = null;
            w.DockRequested = null;
            if (w.WindowState != FormWindowState.Minimized)
                _settings.SaveWindowBounds("ScopeWindow", w.WindowState == FormWindowState.Normal ? w.Bounds : w.RestoreBounds, w.DeviceDpi);
            if (_scopeBlock != null && _scopeBlock.Parent == w.Body)
            {
                _scopeBlock.Dock = DockStyle.None;
                _scopeBlock.Parent = pnlOuter;
            }
            Helpers.IcomLan.IcomLanControl.MetersWanted = false;
            w.Close();
            w.Dispose();
        }

        /// <summary>
        /// Shows or hides the window as scope availability changes and rebuilds the extras when the
        /// radio model changes. Losing availability clears the rig settings, and meters are wanted
        /// only while the window is available and visible.
        /// </summary>
        private void ShowScopeWindow(bool avail)
        {
            var w = _scopeWindow;
            if (w == null || w.IsDisposed) return;
            if (avail && Helpers.IcomLan.IcomLanScope.Caps.Radio != _stripRadio) BuildScopeExtras(w);
            if (avail && !w.Visible)
            {
                w.Show();
                Helpers.IcomLan.IcomLanScope.RequestLevelsRead();
                Helpers.IcomLan.IcomLanControl.RequestRead();
            }
            else if (!avail && w.Visible) w.Hide();
            if (!avail) if (_rig.Count > 0 || _vfoSel >= 0) { _rig.Clear(); _vfoSel = -1; ShowRigSettings(); }
            Helpers.IcomLan.IcomLanControl.MetersWanted = avail && w.Visible;
            ShowScopePtt();
        }

        /// <summary>
        /// Saved bounds are scaled by the DPI ratio. For example, 800x600 saved at 96 DPI becomes
        /// 1200x900 at 144 DPI. Size is kept at least MinimumSize. Without saved bounds, the window
        /// sits at the form's left with bottom edges aligned, but never above the screen top.
        /// </summary>
        private ScopeWindow BuildScopeWindow()
        {
            ScopeWindow w = new();
            var b = _settings.LoadWindowBounds("ScopeWindow");
            if (b.HasValue)
            {
                (Rectangle r, int dpi) = b.Value;
                if (dpi != w.DeviceDpi && dpi > 0)
                {
                    float f = (float)w.DeviceDpi / dpi;
                    r = new(r.X, r.Y, (int)(r.Width * f), (int)(r.Height * f));
                }
                var wa = Screen.FromRectangle(r).WorkingArea;
                // Keeps the right and bottom edges inside the working area. When the window is
                // larger than the area, the left and top limits take priority.
                w.Bounds = new(Math.Max(wa.Left, Math.Min(r.X, wa.Right - r.Width)), Math.Max(wa.Top, Math.Min(r.Y, wa.Bottom - r.Height)),
                    Math.Max(r.Width, w.MinimumSize.Width), Math.Max(r.Height, w.MinimumSize.Height));
            }
            else w.Location = new(Left, Math.Max(0, Bottom - w.Height));
            w.DockRequested = () => DockScope();
            w.FormClosed += (_, _) => DropScopeStripHooks();
            BuildScopeExtras(w);
            return w;
        }

        /// <summary>
        /// Matches the radio name as a case-insensitive substring, with null treated as empty.
        /// "9700" gives bands from 144 MHz up, "705" gives bands below 1 GHz, and any other name
        /// gives bands below 100 MHz. "9700" is checked first.
        /// </summary>
        internal static ScopeBand[] BandsFor(string radio)
        {
            string r = (radio ?? "").ToUpperInvariant();
            if (r.Contains("9700")) return ScopeBands.Where(b => b.Low >= 144000000).ToArray();
            if (r.Contains("705")) return ScopeBands.Where(b => b.Low < 1000000000).ToArray();
            return ScopeBands.Where(b => b.Low < 100000000).ToArray();
        }

        /// <summary>
        /// Returns 0 when there is no scope or no RigHz delegate.
        /// </summary>
        private long RigHzNow() => _scope?.RigHz?.Invoke() ?? 0;

        private static string ModeName(int code) => code switch
        {
            0 => "LSB", 1 => "USB", 2 => "AM", 3 => "CW", 4 => "RTTY", 5 => "FM", 18 => "PSK", 23 => "DV", _ => "?"
        };

        /// <summary>
        /// Pairs some mode codes with a companion code (3 with 7, 4 with 8, 18 with 19); any other
        /// code stands alone.
        /// </summary>
        private static int[] ModeCodes(int code) => code switch
        {
            3 => new[] { 3, 7 }, 4 => new[] { 4, 8 }, 18 => new[] { 18, 19 }, _ => new[] { code }
        };
    }
}
