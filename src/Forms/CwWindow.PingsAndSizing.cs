using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using ShackAssistant.Helpers;
using ShackAssistant.Helpers.Audio;
using ShackAssistant.Helpers.Audio.Sstv;
using ShackAssistant.Models;

namespace ShackAssistant.Forms;

public sealed partial class CwWindow : Form
{
private void PingNote(string text)
{
    _bleepsPanel?.SetStatus(text);
    SetStatus($"Bleeps: {text}");
    PingEvent(text);
    if (BleepsPingNoteOverride != null) { BleepsPingNoteOverride(text); return; }
    if (IsDisposed || !IsHandleCreated) return;
    // While a dialog is up, later notes only replace the pending text, so a burst shows the first
    // and the latest. Every note still reaches the log through PingEvent.
    if (_pingNoteOpen) { _pingNotePending = text; return; }
    // The flag is set before BeginInvoke so that calls arriving before the queued dialog runs also
    // go to the pending slot.
    _pingNoteOpen = true;
    BeginInvoke(() =>
    {
        try
        {
            for (; ; )
            {
                // Restore a minimized window before the dialog shows.
                if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
                MessageBox.Show(this, text, "Bleeps - Ping", MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                // The modal dialog pumps messages, so PingNote can fill the pending slot while it
                // is open. Loop until the slot is empty; the finally clears the flag even on the
                // disposed exit.
                if (_pingNotePending == null) break;
                if (IsDisposed) return;
                text = _pingNotePending;
                _pingNotePending = null;
            }
        }
        finally { _pingNoteOpen = false; }
    });
}

private void PingEvent(string text, bool blink = true)
{
    _pingLog.Add((DateTime.UtcNow, text));
    if (_pingLog.Count > 500) _pingLog.RemoveAt(0);
    _pingSign.Visible = _bleepsMode;
    // Only blinking events count as unseen, and only while the log is not
    // showing - the rest just refresh the count.
    if (blink && (_pingLogForm == null || _pingLogForm.IsDisposed || !_pingLogForm.Visible))
        _pingUnseen = true;
    _pingSign.Text = $"⚠ Ping ({_pingLog.Count})";
    FillPingLog();
}

private void BlinkPing()
{
    if (!_pingSign.Visible) return;
    if (!_pingUnseen)
    {
        _pingSign.BackColor = SystemColors.Control;
        _pingSign.ForeColor = SystemColors.ControlText;
        return;
    }
    // Toggles at most every 500 ms, however often it is called.
    if ((DateTime.UtcNow - _pingBlinkAt).TotalMilliseconds < 500) return;
    _pingBlinkAt = DateTime.UtcNow;
    // The current colour decides the next one, so each pass flips the sign.
    bool on = _pingSign.BackColor != Color.Gold;
    _pingSign.BackColor = on ? Color.Gold : SystemColors.Control;
    _pingSign.ForeColor = on ? Color.Black : SystemColors.ControlText;
}

private void ShowPingLog()
{
    // Clearing first lets BlinkPing restore the normal colours at once.
    _pingUnseen = false;
    BlinkPing();
    if (_pingLogForm != null && !_pingLogForm.IsDisposed)
    {
        _pingLogForm.Show();
        _pingLogForm.Activate();
        FillPingLog();
        return;
    }
    var f = new Form
    {
        AutoScaleDimensions = new SizeF(96f, 96f),
        AutoScaleMode = AutoScaleMode.Dpi,
        Text = "Bleeps - Ping log",
        ShowInTaskbar = false,
        StartPosition = FormStartPosition.Manual,
        Size = new Size(560, 320),
        MinimumSize = new Size(380, 200),
        Font = new Font("Arial", 9),
    };
    f.SuspendLayout();
    var list = new ListView
    {
        Dock = DockStyle.Fill,
        View = View.Details,
        FullRowSelect = true,
        HeaderStyle = ColumnHeaderStyle.Nonclickable,
    };
    list.Columns.Add("Time (UTC)", 130);
    list.Columns.Add("Event", 390);
    var bottom = new FlowLayoutPanel
    {
        Dock = DockStyle.Bottom,
        AutoSize = true,
        FlowDirection = FlowDirection.RightToLeft,
        Padding = new Padding(6),
    };
    var close = new Button { Text = "Close", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, MinimumSize = new Size(75, 0) };
    var clear = new Button { Text = "Clear", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, MinimumSize = new Size(75, 0) };
    close.Click += (_, _) => f.Close();
    clear.Click += (_, _) =>
    {
        _pingLog.Clear();
        // Clearing hides the sign until the next event.
        _pingSign.Visible = false;
        _pingSign.Text = "⚠ Ping";
        FillPingLog();
    };
    bottom.Controls.Add(close);
    bottom.Controls.Add(clear);
    f.Controls.Add(list);
    f.Controls.Add(bottom);
    f.CancelButton = close;
    list.Resize += (_, _) =>
    {
        // Keep the Event column filling the width as the window is resized.
        if (list.Columns.Count == 2)
            list.Columns[1].Width = Math.Max(100, list.ClientSize.Width - list.Columns[0].Width - 4);
    };
    // Nulling the fields stops FillPingLog and makes the next ShowPingLog build a new form.
    f.FormClosed += (_, _) => { _pingLogForm = null; _pingList = null; };
    f.ResumeLayout(false);
    f.PerformLayout();
    UITheme.Apply(f);
    _pingLogForm = f;
    _pingList = list;
    FillPingLog();
    // Centred on the main window, kept on screen.
    var wa = Screen.FromControl(this).WorkingArea;
    // The Math.Max keeps Clamp's upper bound at or above the lower when the log is wider or taller
    // than the work area. With a 0..1920 work area, a 560-wide log and the main window at Left
    // 1700, Width 400: 1700 + (400 - 560) / 2 = 1620, clamped to 1360.
    f.Location = new Point(
        Math.Clamp(Left + (Width - f.Width) / 2, wa.Left, Math.Max(wa.Left, wa.Right - f.Width)),
        Math.Clamp(Top + (Height - f.Height) / 2, wa.Top, Math.Max(wa.Top, wa.Bottom - f.Height)));
    f.Show(this);
}

private void FillPingLog()
{
    if (_pingList == null || _pingList.IsDisposed) return;
    // The whole list is rebuilt, with redraws held until EndUpdate.
    _pingList.BeginUpdate();
    _pingList.Items.Clear();
    for (int i = _pingLog.Count - 1; i >= 0; i--) // newest at the top
        _pingList.Items.Add(new ListViewItem(new[]
        {
            _pingLog[i].Utc.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
            _pingLog[i].Text,
        }));
    _pingList.EndUpdate();
}

// Outgoing pings left unanswered for two minutes are dropped and noted.
private void PingTimeouts()
{
    if (_pings.Count == 0) return;
    // ToList takes a snapshot because entries are removed from _pings inside the loop.
    foreach (var (id, p) in _pings.Where(kv => (DateTime.UtcNow - kv.Value.Utc).TotalSeconds > PingTimeoutS).ToList())
    {
        _pings.Remove(id);
        PingNote($"Ping {p.Call} ({id}): no answer within 2 minutes");
    }
}

// Bleeps chat: one line per message in the user folder's bleeps\yyyy-MM-dd.txt,
// UTC, sent and received alike.
internal static string BleepsFolder() =>
    Path.Combine(AppSettings.UserFolder(), "bleeps");

private static void ChatLog(ChatView.Entry e, bool mine)
{
    try
    {
        string folder = BleepsFolder();
        Directory.CreateDirectory(folder);
        // The file follows the entry's UTC date, so a message just after 00:00 UTC goes into the
        // next day's file.
        string file = Path.Combine(folder, e.Utc.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + ".txt");
        // Precedence: own messages are "sent", then late, then complete, else partial. Fast speed
        // adds " F".
        string status = (mine ? "sent" : e.Late ? "late" : e.Complete ? "ok" : "partial")
            + (e.Speed == "Fast" ? " F" : "");
        // Clamped to ±30 with an explicit sign: 12.4 gives "+12 dB", -45 gives "-30 dB". NaN
        // leaves the column blank.
        string snr = double.IsNaN(e.SnrDb) ? "" : $"{Math.Clamp(e.SnrDb, -30, 30):+0;-0} dB";
        string line = string.Format(CultureInfo.InvariantCulture,
            "{0:HH:mm:ss}  {1,-10}  {2,4:0} Hz  {3,7}  {4,-7}  {5}",
            e.Utc, e.Call ?? "?", e.Hz, snr, status,
            e.Text.Replace("\r", " ").Replace("\n", " "));
        // The lock is static, so appends to the same file from different windows or threads don't
        // interleave.
        lock (_chatLogLock)
            File.AppendAllText(file, line + Environment.NewLine, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
    }
    catch (Exception ex) { AppLogger.App.Warn($"Bleeps chat log: {ex.Message}"); }
}

/// <summary>
/// SSTV falls back to the RTTY controller and Bleeps to SSTV, then RTTY. Every other section keys
/// through the CW controller.
/// </summary>
private PttController Ptt => ModeSection switch
{
    "rtty" => _pttRtty,
    "sstv" => _pttSstv ?? _pttRtty,
    "bleeps" => _pttBleeps ?? _pttSstv ?? _pttRtty,
    _ => _pttCw,
};

/// <summary>Definition of the selected mode.</summary>
private ModeChoice Info => Choice(_mode);

private bool _rttyMode => Info.Family == ModeFamily.Rtty;
private bool _cwMode => Info.Family == ModeFamily.Cw;
private bool _sstvMode => Info.Family == ModeFamily.Sstv;
private bool _textMode => Info.Family is ModeFamily.Rtty or ModeFamily.Digital;
private bool _afsk => _textMode && Info.Audio;

/// <summary>RTTY AFSK: USB transmits the RTTY signal inverted (most modern
/// rigs), LSB is straight.</summary>
private bool AfskFlip => _mode == KeyMode.RttyAfsk && _settings.RttyAfskUsb;
private ITextKeyer? Sending => _rttyMode ? _rttyKeyer : _cwMode ? _keyer : null;

public CwWindow(AppSettings settings, PttController pttCw, PttController pttRtty,
    Func<CwLogEntry, string?>? logQso = null, Func<string, Task<QrzInfo?>>? qrzLookup = null,
    Func<(string Band, string Freq)>? bandInfo = null, Action<string>? addAlert = null,
    Func<CwStationInfo>? stationInfo = null, Func<string, bool>? knownPrefix = null,
    ContestState? contest = null, Func<(bool on, long hz, string mode)>? rigState = null,
    Action<long>? tuneRig = null, Action<string>? setRigMode = null,
    Func<string, (string Name, string Grid, string Comment)?>? callHistory = null,
    Func<string, double?>? hisUtcOffset = null)
{
    _settings = settings;
    // This window is the cockpit for every keying mode: make sure the keyer
    // profiles are the global ones (classic per-mode copies migrate once) and
    // retarget live on a band move.
    KeyProfileBook.AdoptLive(settings);
    _pttCw = pttCw;
    _pttRtty = pttRtty;
    _logQso = logQso;
    _qrzLookup = qrzLookup;
    _bandInfo = bandInfo;
    _addAlert = addAlert;
    _contest = contest;
    _rigState = rigState;
    _tuneRig = tuneRig;
    _setRigMode = setRigMode;
    _callHistory = callHistory;
    _stationInfo = stationInfo;
    _knownPrefix = knownPrefix;
    _hisUtcOffset = hisUtcOffset;
    BuildUi();
    // A lambda, so mode and setting changes apply without rewiring.
    _rxLog.Enabled = () => _textMode && _settings.GetBool(_rttyMode ? "rtty" : "cw", "rx_log", true);
    _rxLog.Context = RxLogContext;
    _rxLog.Rtty = _rttyMode;
    UITheme.Apply(this);
    LoadSettings();

    _ui.Tick += (_, _) => Tick();
    _wfClock.Tick += (_, _) => FeedColumns();
    _wfClock.Start();
    _ui.Start();
    FormClosing += (_, _) =>
    {
        // Stop transmitting before the PTT lines are released below.
        _txActive = false;
        _sstvTx.Stop();
        _bleepsTx.Stop();
        StopBleepsRx();
        _tune?.Dispose();
        _keyer?.Dispose();
        _rttyKeyer?.Dispose();
        // If PTT was left on by a crash of the TX loop, release now.
        _pttCw.Release();
        _pttRtty.Release();
        _pttSstv?.Release();
        _pttBleeps?.Release();
        // The static events would otherwise keep the closed window reachable.
        KeyProfileBook.RigChanging -= OnRigChanging;
        KeyProfileBook.RigFollowed -= OnRigFollowed;
        // Clear the busy marker only if it is this window's own.
        if (KeyProfileBook.KeyMasterBusy == TransmitBusy) KeyProfileBook.KeyMasterBusy = null;
        SaveSettings();
        StopCapture();
        _ui.Stop();
        _wfClock.Stop();
        StopLanes();
        StopSstvRec();
        _wavCts?.Cancel();
        _rxLog.Dispose();
    };
    _starting = false;
}

/// <summary>DPI changes of our own: the readback needs the new window
/// size first, hence the deferred passes.</summary>
// Mono's forms never change DPI, so nothing calls this there.
protected void OnDpiChanged(DpiChangedEventArgs e)
{
    BeginInvoke(new Action(LayoutSkimmerBar));
    BeginInvoke(new Action(ApplyWaterfallHeight));
}

/// <summary>Drag grip between the controls strip and the waterfall
/// (SpecView idiom: only the host resizes, the glass follows).</summary>
private void WireWaterfallGrip(Panel grip)
{
    bool drag = false;
    int fromY = 0, fromH = 0;
    grip.MouseDown += (s, e) =>
    {
        if (e.Button != MouseButtons.Left || _wfHost.Dock != DockStyle.Bottom) return;
        drag = true;
        fromY = Cursor.Position.Y;
        fromH = _wfHost.Height;
        grip.Capture = true;
    };
    grip.MouseMove += (s, e) =>
    {
        if (!drag) return;
        // Screen coordinates are used because the grip moves with the resize, so e.Y would drift.
        // Dragging up grows the waterfall. The value is kept in design pixels so it survives DPI
        // changes.
        _wfWant = ToDesign(fromH - (Cursor.Position.Y - fromY));
        ApplyWaterfallHeight();
    };
    grip.MouseUp += (s, e) =>
    {
        if (!drag) return;
        drag = false;
        grip.Capture = false;
        _wfWant = ToDesign(_wfHost.Height);
        // Persisted only on release, not on every move.
        _settings.Set("cw", "wf_height", _wfWant);
        _settings.Save();
    };
    grip.DoubleClick += (s, e) =>
    {
        // A double-click returns to the default height.
        _wfWant = WfHostHeight;
        ApplyWaterfallHeight();
        _settings.Set("cw", "wf_height", _wfWant);
        _settings.Save();
    };
}

/// <summary>Design pixels of a device-pixel distance (96 = 100%).</summary>
private int ToDesign(int device) => (int)Math.Round(device * 96f / DeviceDpi);

/// <summary>What the text column needs at minimum: the log, its status
/// line plus margins, and the Call/RST/Name/QTH row.</summary>
private int TextAreaNeed => Math.Max(LogicalToDeviceUnits(TextMinHeight),
    _qlogHost == null || _quickLog == null || !QuickLogShown
        ? 0 : QuickLogChrome + _quickLog.NeededHeight);

/// <summary>Is QLog active? Its tab lives on the Tools page - off that
/// page the host is detached and the QSO column has the room.</summary>
private bool QuickLogShown
    => _quickLog?.Parent is not TabPage p || p.Parent != null;

/// <summary>Vertical chrome above the QLog list: the host/list difference,
/// measured while the list is laid out on the selected page, else a
/// default floor.</summary>
private int QuickLogChrome
{
    get
    {
        // The measurement is taken only once the list has grown past 40 logical pixels; until
        // then, a cached value or the 40-pixel default is used.
        if (_quickLog.Height > LogicalToDeviceUnits(40)) // list grown past its slim default
        {
            // Only the selected TabPage proves the list is laid out: off that
            // page its host still carries the slim default.
            if (_quickLog.Parent is TabPage active && active.Visible
                && active.Parent is TabControl tabs && tabs.SelectedTab == active)
            {
                int measured = _qlogHost.Height - _quickLog.Height;
                if (measured >= 0 && measured < LogicalToDeviceUnits(120))
                    _qlogChrome = measured;
            }
        }

        return _qlogChrome > 0 ? _qlogChrome : LogicalToDeviceUnits(40);
    }
}

/// <summary>WM_SIZING in SSTV mode: keep the window at the picture's aspect.</summary>
protected override void WndProc(ref Message m)
{
    if (m.Msg == 0x0214 && _sstvMode && m.LParam != IntPtr.Zero)
    {
        WinRect r = Marshal.PtrToStructure<WinRect>(m.LParam);
        // At 65/43, a width of 650 gives a height of 430.
        KeepAspect(ref r, m.WParam.ToInt32(), 65.0 / 43.0);
        Marshal.StructureToPtr(r, m.LParam, false);
        // A nonzero result tells Windows the rectangle was changed.
        m.Result = (IntPtr)1;
        return;
    }
    base.WndProc(ref m);
}

/// <summary>Pull the edge that follows the dragged one back onto the
/// aspect line.</summary>
private static void KeepAspect(ref WinRect r, int edge, double ratio)
{
    int w = r.Right - r.Left;
    int h = r.Bottom - r.Top;
    switch (edge)
    {
        case 3: // WMSZ_TOP
        case 6: // WMSZ_BOTTOM
            // Top or bottom drag: width follows height. At 65/43, a height of 430 gives 650.
            r.Right = r.Left + (int)Math.Round(h * ratio); break;
        case 4: // WMSZ_TOPLEFT
        case 5: // WMSZ_TOPRIGHT
            // Top corners: the bottom edge stays fixed, so the top edge moves.
            r.Top = r.Bottom - (int)Math.Round(w / ratio); break;
        default: r.Bottom = r.Top + (int)Math.Round(w / ratio); break;
    }
}

/// <summary>Keep the window's minimum size large enough for the controls,
/// the waterfall minimum and the text area - capped by the screen - and
/// grow the window when it is below that.</summary>
private void KeepQuickLogWhole()
{
    if (_cwView == null || _qlogHost == null || !IsHandleCreated) return;
    // Height minus the view's client height is everything outside the view: frame, caption and
    // other docked strips.
    int chrome = Height - _cwView.ClientSize.Height + _ctrlBar.Height
        + _wfGrip.Height + LogicalToDeviceUnits(WfMinHeight) + TextAreaNeed;
    if (_sstvMode) chrome = Math.Max(chrome, LogicalToDeviceUnits(SstvMinHeight));
    // Capped by the screen so the minimum can never exceed the work area.
    chrome = Math.Min(chrome, Screen.FromControl(this).WorkingArea.Height);

    // SSTV needs a wider minimum for its picture, capped by the screen.
    int minBaseW = _baseMinWidth <= 0
        ? MinimumSize.Width : _sstvMode
            ? Math.Max(_baseMinWidth, Math.Min(LogicalToDeviceUnits(SstvMinWidth),
                Screen.FromControl(this).WorkingArea.Width)) : _baseMinWidth;
    // Assigned only on change, since each assignment makes the form re-lay out.
    if (MinimumSize.Height != chrome || MinimumSize.Width != minBaseW) MinimumSize = new Size(minBaseW, chrome);
    if (Height < chrome) Height = chrome;
    ApplyWaterfallHeight();
}

/// <summary>Push the remembered waterfall height into the layout, never
/// below the minimum and shrinking only to leave the text area its room.</summary>
private void ApplyWaterfallHeight()
{
    if (_wfHost == null || _wfHost.Dock != DockStyle.Bottom || _cwView == null) return;
    int floor = LogicalToDeviceUnits(WfMinHeight);
    int fit = _cwView.ClientSize.Height - _ctrlBar.Height
        - _wfGrip.Height - TextAreaNeed;
    // _wfWant is in design pixels; convert before comparing with device sizes.
    int want = LogicalToDeviceUnits(Math.Max(WfMinHeight, _wfWant));
    // The floor wins over fit, so the waterfall keeps its minimum when the text area cannot get
    // its room. With client 700, bar 120, grip 6 and text need 300, fit is 274, and a wanted 350
    // gives 274.
    int h = Math.Max(floor, Math.Min(want, fit));
    if (_wfHost.Height != h) _wfHost.Height = h;
}
}
