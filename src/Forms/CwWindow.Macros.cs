using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using ShackAssistant.Helpers;
using ShackAssistant.Helpers.Audio;
using ShackAssistant.Models;

namespace ShackAssistant.Forms;

public sealed partial class CwWindow : Form
{
    // Thread-safe tail
    public void AppendDecoded(string text)
    {
        if (IsDisposed || text.Length == 0) return;
        if (InvokeRequired) { BeginInvoke(() => AppendDecoded(text)); return; }
        var now = DateTime.UtcNow;
        if (_lastDecodeAt != DateTime.MinValue && _txtDecoded.TextLength > 0
            && (now - _lastDecodeAt).TotalSeconds > NewLineAfterSeconds)
        {
            // Long silence: break the line.
            _txtDecoded.SelectionStart  = _txtDecoded.TextLength;
            _txtDecoded.SelectionLength = 0;
            // The break is in the normal colour, not a prosign colour left from the last append.
            _txtDecoded.SelectionColor  = _txtDecoded.ForeColor;
            _txtDecoded.AppendText(Environment.NewLine);
            _rxLog.NewLine();
        }
        // The time is updated even when the text is hidden below, so a hidden unit still counts as
        // activity and holds off the line break.
        _lastDecodeAt = now;

        // Unresolved units are hidden unless asked for; a leading gap is kept.
        if (!_chkUnresolved.Checked && IsUnresolved(text.TrimStart()))
        {
            // A hidden unit with a leading gap becomes a single space, so the word gap survives.
            if (text.Length > 0 && char.IsWhiteSpace(text[0])) text = " ";
            else return;
        }

        // A prosign arrives in angle brackets; unresolved units do too, so
        // those are left out.
        var tok = text.TrimStart();
        // More than two characters are needed, so "<>" alone is not coloured.
        bool prosign = tok.Length > 2 && tok[0] == '<' && tok[^1] == '>'
            && !IsUnresolved(tok);
        _txtDecoded.SelectionStart  = _txtDecoded.TextLength;
        _txtDecoded.SelectionLength = 0;
        _txtDecoded.SelectionColor  = prosign ? _colours.Prosign : _txtDecoded.ForeColor;
        _txtDecoded.AppendText(text);
        _rxLog.Rx(text);
        // The colour goes back to normal, so nothing appended later takes the prosign colour.
        _txtDecoded.SelectionColor  = _txtDecoded.ForeColor;
        _txtDecoded.SelectionStart  = _txtDecoded.TextLength;

        ScrollRxToEnd();
        _words.Learn(text);
    }

    void ApplyColours()
    {
        var f = _colours.TextFont();
        _txtDecoded.Font = f;
        _charWidth = 0;
        _txtSend.Font    = f;
        _txStrikeFont?.Dispose();
        _txStrikeFont = null;                       // rebuilt lazily at the new size
        _paneFont = f;

        _txtDecoded.BackColor = _colours.ReceivedBack;
        _txtDecoded.ForeColor = _colours.ReceivedText;
        if (_txtDecoded.Parent != null) _txtDecoded.Parent.BackColor = _colours.ReceivedBack;

        _txtSend.BackColor    = _colours.SendBack;
        _txtSend.ForeColor    = _colours.SendText;
        if (_txtSend.Parent != null) _txtSend.Parent.BackColor = _colours.SendBack;

        _waterfall.EdgeColour   = _colours.FilterEdge;
        _waterfall.CentreColour = _colours.CentreLine;
        _waterfall.Invalidate();
    }

    // ----------------------------------------------------------------
    // Settings dialog
    // ----------------------------------------------------------------

    /// <summary>
    /// One-time move to the per-mode keying model: the old keying becomes the
    /// key mode, CW and RTTY each get their own key line, RTTY takes CW's
    /// devices where it has none, and the PTT flag goes to both modes.
    /// </summary>
    internal static void MigrateKeying(AppSettings s)
    {
        // The flag is written last, just before Save, so a run that fails part way is repeated in
        // full next time.
        if (s.GetBool("cw", "keymodes_v2", false)) return;

        s.Set("cw", "key_mode", ModeFromOldKeys(s).ToString());

        foreach (var mode in new[] { "cw", "rtty" })
        {
            // Only key_output 2 maps to DTR; any other value gives RTS.
            s.Set(mode, "key_line", s.GetInt(mode, "key_output", 0) == 2
                ? "DTR" : "RTS");
        }

        // RTTY had no device fields of its own until now
        foreach (var field in new[] { "device", "tx_device" })
        {
            // An RTTY device that is blank or whitespace counts as unset and is replaced.
            if (s.Get("rtty", field, "").Trim().Length > 0) continue;
            s.Set("rtty", field, s.Get("cw", field, ""));
        }

        // The old shared PTT flag decides for both modes.
        bool keying = s.PttMode != default;
        s.Set("cw", "use_ptt", keying);
        s.Set("rtty", "use_ptt", keying);

        s.Set("cw", "keymodes_v2", true);
        s.Save();
    }

    static KeyMode ModeFromOldKeys(AppSettings s)
    {
        var rtty = s.GetBool("cw", "mode_rtty", false);
        // key_output 0 means AFSK and is read from the old mode's own section. With mode_rtty set
        // and RTTY key_output 0 the result is RttyAfsk.
        var afsk = s.GetInt(rtty ? "rtty" : "cw", "key_output", 0) == 0;
        return rtty ? (afsk ? KeyMode.RttyAfsk : KeyMode.Rtty)
                    : (afsk ? KeyMode.CwAfsk   : KeyMode.Cw);
    }

    /// <summary>
    /// One-time copy of CW's "clear on click" and "clear log on click" settings
    /// to RTTY.
    /// </summary>
    internal static void MigrateClickSettings(AppSettings s)
    {
        if (s.GetBool("rtty", "click_v2", false)) return;
        s.Set("rtty", "clear_on_click",     s.GetBool("cw", "clear_on_click", false));
        // The defaults match CW's, so a CW value never saved still carries over unchanged.
        s.Set("rtty", "clear_log_on_click", s.GetBool("cw", "clear_log_on_click", true));
        s.Set("rtty", "click_v2", true);
        s.Save();
    }

    void EditCwSettings()
    {
        var cardWas = RxDevice;
        using var dlg = new CwSettingsForm(_settings, _colours);
        // Applied can fire more than once while the dialog is open. Each apply compares the card
        // with the one the previous apply left.
        dlg.Applied += () => { ApplyCwSettings(dlg, cardWas); cardWas = RxDevice; };
        dlg.ShowDialog(this);

        // Rig settings open only after this dialog has closed.
        if (dlg.WantsRigSettings) OpenRigSettings?.Invoke();
    }

    void ApplyCwSettings(CwSettingsForm dlg, string cardWas)
    {
        _colours = dlg.Colours;
        ApplyColours();
        ApplyWaterfallSettings();
        _rtty.Load(_settings);
        ShowRttySettings();

        // The RX decoder keeps its own copy of the tone pair; without this the
        // mark/space change lands in the saved settings and nowhere else.
        lock (_decLock) _rttyRx?.Apply(_rtty, MarkFor(_waterfall.CursorHz), AfskFlip);

        ShowTonePair();
        ShowRttySettings();

        // Re-keys on the fresh tones.
        if (_mode == KeyMode.RttyAfsk) PutModeOnRig();

        // This compares the card with the one before the dialog or the last apply, and reopens
        // capture only on a change.
        ReopenCaptureIfDeviceChanged(cardWas);
        Helpers.KeyProfileBook.StoreCurrent(_settings);
        SetStatus("Settings applied");
    }

    // ----------------------------------------------------------------
    // Waterfall
    // ----------------------------------------------------------------

    /// <summary>
    /// While anything is transmitting the waterfall holds still.
    /// </summary>
    bool WaterfallFrozen => _txActive || Tuning || _sstvTx.IsRunning
                            || (_bleepsTx.IsRunning && !BleepsDuplex)
                            || (Sending?.IsSending ?? false);

    /// <summary>
    /// Busy while anything transmits, or while the keyer is sending or still
    /// has characters pending.
    /// </summary>
    bool TransmitBusy()
        => _txActive || _sstvTx.IsRunning || _bleepsTx.IsRunning || Tuning
           ? true
           : (Sending is { } k && (k.IsSending || k.PendingCount > 0));

    /// <summary>
    /// Any other section is treated as CW.
    /// </summary>
    string ProfileMode => ModeSection == "rtty" ? "rtty"
                        : ModeSection == "sstv" ? "sstv"
                        : ModeSection == "bleeps" ? "bleeps" : "cw";

    void OnRigChanging()
    {
        if (IsDisposed) return;
        _cardBeforeRig = RxDevice;             // compared once the rig has followed
        // Every PTT line is released before the rig switches, so none is left keyed. The SSTV and
        // bleeps lines may be null.
        _pttCw.Release();
        _pttRtty.Release();
        _pttSstv?.Release();
        _pttBleeps?.Release();
    }

    void OnRigFollowed()
    {
        if (IsDisposed || !IsHandleCreated) return;
        ReopenCaptureIfDeviceChanged(_cardBeforeRig);

        // Report the rig profile's devices that this computer doesn't have.
        var missing = Helpers.KeyProfileBook.Load(_settings).Missing(
            _settings.LastPreset, ProfileMode,
            Helpers.Audio.WaveInCapture.Devices(),
            Helpers.Audio.WaveOutPlayer.Devices(),
            Helpers.SerialLines.Ports());
        if (missing.Count > 0)
            SetStatus("Rig profile " + Helpers.KeyProfileBook.RigLabel(_settings.LastPreset)
                + ": not on this computer: " + string.Join(", ", missing));
    }

    // ----------------------------------------------------------------
    // Macro buttons
    // ----------------------------------------------------------------

    /// <summary>
    /// Pads the active set with empty slots up to a full bar.
    /// </summary>
    void EnsureMacroSlots()
    {
        while (_macros.Count < MacroSlots) _macros.Add(new CwMacro { Enabled = false });
    }

    /// <summary>
    /// One of the bar's buttons, at the given width.
    /// </summary>
    Button FlatKey(string text, int width)
        => new KeyButton { Text = text, AutoSize = false,
            Font = new Font("Arial", 8), Width = width, Height = MacroBtnH,
            BackColor = SystemColors.Control };

    void RebuildMacroBar()
    {
        EnsureMacroSlots();
        _macroBar.SuspendLayout();
        // The old buttons are removed and disposed before new ones are made.
        foreach (var b in _macroButtons) { _macroBar.Controls.Remove(b); b.Dispose(); }
        _macroButtons.Clear();

        var f = new Font("Arial", 8);
        for (int i = 0; i < MacroSlots; i++)
        {
            int index = i;                                 // the lambdas close over it, not one slot
            var m = _macros[i];
            string c = CwMacros.ButtonLabel(m.Button.Length > 0 ? m.Button : m.Title);
            bool empty    = m.Text.Length > 0;
            // Only a tile with text and a set colour is painted in that colour.
            bool coloured = empty && m.Colour != 0;
            var b = new Button
            {
                Text = $"F{i + 1}" + (empty ? " " + c : ""), AutoSize = false,
                AutoEllipsis = true,                       // a real label is longer than a tile
                Font = f, FlatStyle = FlatStyle.Standard, TabStop = false,
                ForeColor = empty ? SystemColors.ControlText : SystemColors.GrayText,

                // Off this, a BackColor is painted and then thrown away - the button
                // wears the system theme and the chosen colour never appears.
                UseVisualStyleBackColor = !coloured,
                BackColor = coloured ? CwMacros.ColourOf(m) : SystemColors.Control,
            };

            // Only a tile with text runs; any tile opens the editor on right-click.
            if (empty) b.Click += (_, _) => RunMacro(m);
            b.MouseUp += (_, e) =>
            {
                if (e.Button == MouseButtons.Right) EditMacros(index);
            };

            string og = i < MacroSlots ? $"  (F{i + 1})" : "";
            _tips.Tip(b, empty
                ? $"{m.Title}{og}\n{m.Text}\n\nRight-click to edit."
                : $"Empty macro slot{og}\n\nRight-click to set it up.");

            _macroBar.Controls.Add(b);
            _macroButtons.Add(b);
        }
        _macroBar.ResumeLayout(true);
        // The tiles are placed by hand after layout resumes.
        LayoutMacroBar();
    }

    /// <summary>
    /// The macro grid, six columns, on the left; the send and clear buttons on
    /// the right; the set name and selector between them.
    /// </summary>
    void LayoutMacroBar()
    {
        if (_macroButtons.Count == 0) return;
        int pad = LogicalToDeviceUnits(MacroPad);
        int gap = LogicalToDeviceUnits(MacroGap);
        int w   = LogicalToDeviceUnits(MacroBtnW);
        int h   = LogicalToDeviceUnits(MacroBtnH);
        int send  = LogicalToDeviceUnits(SendBtnW);
        int clear = LogicalToDeviceUnits(ClearBtnW);
        int sep   = LogicalToDeviceUnits(6);
        int set   = LogicalToDeviceUnits(MacroSetH);
        int setH  = LogicalToDeviceUnits(MacroSetLabelH);
        int groupH = 2 * h + gap;

        // Whatever's left after the send controls and the set selector goes to
        // the grid
        int spare = _macroBar.ClientSize.Width - pad * 2
            - gap * 5 - sep - LogicalToDeviceUnits(MacroSetMinW)
            - sep - send - gap - clear;
        // When there is room, the six columns share the spare width, but never narrower than
        // 16 px. With a spare of 600 each tile is 100 wide; with none at all the tiles
        // keep MacroBtnW.
        if (spare > 0) w = Math.Max(LogicalToDeviceUnits(16), spare / 6);

        // Tile i goes to column i % 6 and row i / 6, so with twelve tiles F7 starts the second
        // row.
        for (int i = 0; i < _macroButtons.Count; i++)
            _macroButtons[i].SetBounds(pad + (i % 6) * (w + gap),
                                     pad + (i / 6) * (h + gap), w, h);

        // Clamped at zero so a collapsed bar never gives negative positions.
        int x0 = Math.Max(0, _macroBar.ClientSize.Width - pad);
        _btnRxClear.SetBounds(x0 - clear, pad, clear, h);
        _btnTxClear.SetBounds(x0 - clear, pad + h + gap, clear, h);
        _btnTxSend.SetBounds (x0 - clear - gap - send, pad, send, groupH);
        int grid = pad + 6 * (w + gap) - gap;
        int setW = Math.Clamp(_btnTxSend.Left - sep - (grid + sep), LogicalToDeviceUnits(MacroSetMinW), LogicalToDeviceUnits(MacroSideW));
        int setX = grid + sep;
        _lblMacroSet.SetBounds  (setX + 2,       pad,                setW, setH);
        _cboMacroSet.SetBounds(setX, pad + setH + gap, setW, set);
    }

    /// <summary>
    /// Everything a macro can expand: the contact's fields, band and frequency,
    /// and my own station.
    /// </summary>
    CwMacroContext MacroContext()
    {
        // With no band source, band and frequency are empty.
        var (band, freq) = _bandInfo?.Invoke() ?? ("", "");
        var st = _stationInfo?.Invoke();
        var (fore, sur) = SplitName(st?.Name ?? "");
        return new CwMacroContext(
            _qCall.Text.Trim(), _qName.Text.Trim(),
            _qLocator.Text.Trim(),
            _qRstS.Text.Trim(), _qRstR.Text.Trim(),
            _qExS.Text.Trim(), _qExR.Text.Trim(), _qComment.Text.Trim(), band, freq,
            _settings.StationCallsign, _settings.StationOperator,
            _settings.StationLocator, _settings.StationLocation,

            // Cut numbers, in CW only and when enabled.
            _cwMode && _settings.GetBool("cw", "cut_numbers", false))
        {
            Mode = ModeName,
            MyName = st?.Name ?? "", MyForename = fore, MySurname = sur,
            MyStreet = st?.Street ?? "", MyPostalcode = st?.Postalcode ?? "",
            MyCity = st?.City ?? "", MyCounty = st?.County ?? "",
            MyCountry = st?.Country ?? "", MyCqZone = st?.CqZone ?? "", MyItuZone = st?.ItuZone ?? "",
            // The contact's UTC offset, looked up by call.
            HisUtcOffset = _hisUtcOffset?.Invoke(_qCall.Text.Trim()),
        };
    }

    /// <summary>A name split into first word and the rest.</summary>
    static (string Fore, string Sur) SplitName(string name)
    {
        name = name.Trim();
        if (name.Length == 0) return ("", "");
        var sp = name.IndexOf(' ');
        // The first word goes to Fore and the rest to Sur: "A B C" gives ("A", "B C").
        return sp < 0 ? (name, "") : (name[..sp].Trim(), name[(sp + 1)..].Trim());
    }

    void RunMacro(CwMacro m)
    {
        if (!_textMode)
        {
            SetStatus(m.Button + ": no text macros in " + ModeName);
            return;
        }

        // Line breaks are made "\n" before the tags are split out, so their positions count in
        // that text.
        var (text, controls) = CwMacros.SplitControls(
            CwMacros.Expand(m.Text, MacroContext(), true).Replace("\r\n", "\n").Replace('\r', '\n'));

        // Control positions count from the untrimmed text; lead is what
        // trimming takes off the front.
        int lead = text.Length - text.TrimStart().Length;
        text = text.Trim();
        if (text.Length == 0 && controls.Count == 0) return;   // nothing to send and nothing to do

        // Another macro's text is still going out: ignore this one.
        if (text.Length > 0 && _txActive && _macroInFlight != null) { SetStatus(m.Button + " ignored - busy"); return; }

        // Clearing or breaking the line happens before the tags-only path, so a tags-only macro
        // with ClearFirst still empties the box.
        if (m.ClearFirst) ClearTxBuffer();
        else if (m.NewLine && _txtSend.TextLength > 0) AppendToSendBox("\n");

        // Actions with nothing to send happen now, and keep their order
        if (text.Length == 0)
        {
            foreach (var (_, tag) in controls) RunControlTag(tag);
            _txtSend.Focus();
            return;
        }

        int offset = _txtSend.TextLength;
        AppendToSendBox(text);
        // The span is measured in the box, not from text.Length. The clamp puts a tag that sat in
        // trailing blanks at the end of the appended text.
        int span = _txtSend.TextLength - offset;
        foreach (var (pos, tag) in controls)
            _txActions.Add((offset + Math.Clamp(pos - lead, 0, span), tag));
        _macroInFlight = m;

        // SendNow starts a send only when idle; otherwise the new text waits for PumpTx.
        if (m.SendNow && !_txActive) StartSending();
        else PumpTx();
        _txtSend.Focus();
    }

    /// <summary>
    /// A macro's text goes on the end of whatever's already there.
    /// </summary>
    void AppendToSendBox(string text)
    {
        _syncing = true;
        try
        {
            _txtSend.SelectionStart  = _txtSend.TextLength;
            _txtSend.SelectionLength = 0;
            // Without this the appended text would pick up the format of the character before it,
            // which may carry the struck sent mark.
            _txtSend.SelectionFont   = _txtSend.Font;
            _txtSend.SelectionColor  = _txtSend.ForeColor;
            _txtSend.SelectedText    = text;
            _txtSend.SelectionStart  = _txtSend.TextLength;
            _txtSend.ScrollToCaret();
        }
        finally { _syncing = false; }
        PumpTx();
    }

    internal void ReloadMacroBook() => LoadMacroBook();

    void LoadMacroBook()
    {
        _book = CwMacros.Load();
        _book.Active = _book.ActiveSet.Name;          // the file's Active key gets the active set's name
        _macros = _book.ActiveSet.Macros;
        RefreshMacroSets();
        RebuildMacroBar();
    }

    void SelectMacroSet(string name)
    {
        // The flag makes selection events raised while the list is refilled do nothing.
        if (_loadingSet) return;
        // A name not in the book falls back to the active set.
        var set = _book.Sets.FirstOrDefault(s => s.Name == name) ?? _book.ActiveSet;
        _book.Active = set.Name;
        _macros = set.Macros;
        CwMacros.Save(_book);
        RebuildMacroBar();
        SetStatus("Macro set: " + set.Name);
    }

    void RefreshMacroSets()
    {
        _loadingSet = true;
        try
        {
            _cboMacroSet.Items.Clear();
            foreach (var set in _book.Sets) _cboMacroSet.Items.Add(set.Name);
            // Setting the item raises a selection change; the flag is cleared in finally even if
            // this throws.
            _cboMacroSet.SelectedItem = _book.ActiveSet.Name;
        }
        finally { _loadingSet = false; }
    }

    void EditMacros(int select = -1)
    {
        // The dialog edits a clone, so Cancel leaves the book as it was.
        using var dlg = new CwMacroForm(_book.Clone(), MacroContext());
        if (select >= 0) dlg.Select(select);
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        _book = dlg.Book;
        _macros = _book.ActiveSet.Macros;
        CwMacros.Save(_book);
        RefreshMacroSets();
        RebuildMacroBar();
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // F1..F12 run the macro in that slot, wherever the focus is in the window.
        if (keyData >= Keys.F1 && keyData <= Keys.F12
            && keyData - Keys.F1 < _macros.Count)
        {
            var m = _macros[keyData - Keys.F1];
            if (m.Text.Length > 0) { RunMacro(m); return true; }
            // The key is swallowed even for an empty slot.
            return true;                   // an empty slot does nothing, and doesn't go anywhere else
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    void QuickLogLookup() => _quickLog.Lookup();

    void QuickLogSave()
    {
        // The serial is reserved before saving.
        ReserveSerial();
        _quickLog.Save();
    }

    void QuickLogClear(bool focus)
    {
        // Clearing gives back a serial reserved and not logged.
        _contest?.DropReservation();
        _quickLog.Clear(focus);
    }

    void UpdateQuickLogInfo() => _quickLog.UpdateInfo();

    // Typing inside the part already sent moves the caret to the end.
    void TxKeyPress(object? sender, KeyPressEventArgs e)
    {
        if (_txtSend.SelectionStart < _txSentCount)
        {
            _txtSend.SelectionStart  = _txtSend.TextLength;
            _txtSend.SelectionLength = 0;
        }

        // Force uppercase
        if (!char.IsControl(e.KeyChar)) e.KeyChar = char.ToUpperInvariant(e.KeyChar);
    }

    void TxKeyDown(object? sender, KeyEventArgs e)
    {
        int start = _txtSend.SelectionStart;
        int len   = _txtSend.SelectionLength;

        // Keys that would delete from the send box
        bool clear = e.KeyCode == Keys.Back || e.KeyCode == Keys.Delete || (e.Control && e.KeyCode == Keys.X);

        // Blocked when they would reach into what has already been sent
        bool joining = e.KeyCode == Keys.Back ? (len == 0 ? start <= _txSentCount : start < _txSentCount) : start < _txSentCount;
        if (clear && joining) { e.SuppressKeyPress = true; e.Handled = true; }
    }

    // Mark a sent character in the box, so it shows how far the send has got.
    void MarkSent(int index)
    {
        if (index < 0 || index >= _txtSend.TextLength) return;
        int savedStart = _txtSend.SelectionStart, savedLen = _txtSend.SelectionLength;
        _syncing = true;
        try
        {
            _txtSend.Select(index, 1);
            _txtSend.SelectionFont  = StrikeFont();
            _txtSend.SelectionColor = _colours.SentMark;
            _txtSend.Select(savedStart, savedLen);
            // With no selection, the typing format goes back to plain, so the next typed character
            // is not struck through.
            if (savedLen == 0) { _txtSend.SelectionFont = _txtSend.Font; _txtSend.SelectionColor = _txtSend.ForeColor; }
        }
        finally { _syncing = false; }
    }

    /// <summary>
    /// The box font with strike-through - the mark a sent character wears. One
    /// derived font, rebuilt only when the configured one changes.
    /// </summary>
    Font StrikeFont()
    {
        var f = _txtSend.Font;
        // Sizes within 0.1 count as the same font, so float noise doesn't rebuild it.
        if (_txStrikeFont is null || _txStrikeFont.FontFamily != f.FontFamily
            || Math.Abs(_txStrikeFont.Size - f.Size) > 0.1f)
        {
            _txStrikeFont?.Dispose();
            _txStrikeFont = new Font(f, FontStyle.Strikeout);
        }
        return _txStrikeFont;
    }

    void FireDueActions()
    {
        if (_txActions.Count == 0) return;
        // Actions wait until the keyer has drained.
        var k = Sending;
        if (k is { Drained: false }) return;
        var due = new List<string>();
        // Only the front of the list is taken, so an action whose position is not yet reached
        // holds back those queued after it.
        while (_txActions.Count > 0 && _txActions[0].pos <= _txSentCount)
        {
            due.Add(_txActions[0].tag);
            _txActions.RemoveAt(0);
        }
        // Due tags are collected first and run only once they are off the list.
        foreach (var tag in due) RunControlTag(tag);
    }

    // Unknown tags are ignored
    void RunControlTag(string tag)
    {
        switch (tag.ToUpperInvariant())
        {
            case "<STOP>":     StopSending();     break;
            case "<LOG>":      QuickLogSave();    break;
            case "<CLEARLOG>": QuickLogClear(false); break;
            case "<CLEARTX>":  ClearTxBuffer();   break;
            case "<CLEARRX>":  _txtDecoded.Clear(); break;
            case "<SERIAL+>":  StepSerial(1);      break;
            case "<SERIAL->":  StepSerial(-1);     break;
        }
    }

    // Steps the sent serial: the contest's own in a contest, otherwise an
    // all-digit exchange, never below zero and keeping its width.
    void StepSerial(int by)
    {
        if (ContestOn)
        {
            if (!_contest!.StepSerial(by))
            {
                SetStatus(_contest.TakeSerialNote() ?? "No serial in this exchange");
                return;
            }
            ApplyContestExchange();
            return;
        }

        var cur = _qExS.Text.Trim();
        // The digit check rejects signs that long.TryParse would take, such as "+5".
        if (cur.Length == 0 || !cur.All(char.IsDigit) || !long.TryParse(cur, out var n))
        {
            SetStatus("No serial in this exchange");
            return;
        }
        n = Math.Max(0, n + by);
        // The custom format pads to the old width and grows past it: "007"+1 gives "008", "99"+1
        // gives "100", "000"-1 stays "000".
        _qExS.Text = n.ToString(new string('0', cur.Length));   // leading zeroes, too
    }

    // ----------------------------------------------------------------
    // Contest mode
    // ----------------------------------------------------------------

    /// <summary>
    /// A contact was logged; the contest keeps its count.
    /// </summary>
    void OnContestLogged() => _contest?.OnLogged();

    /// <summary>
    /// The logbook or the contest changed: refresh the sent exchange, the
    /// contest fields, the section suggestions and the dupe check.
    /// </summary>
    void OnContestChanged()
    {
        if (IsDisposed || !IsHandleCreated) return;
        // BeginInvoke needs a window handle, hence the check above.
        BeginInvoke(() =>
        {
            if (ContestOn)
            {
                // Only an empty or still automatic exchange is replaced.
                if (_qExS.Text.Trim().Length == 0 || _qExS.Text == _qExSAuto)
                    _qExS.Text = _qExSAuto = _contest.RenderedFor(_qBand.Text);
            }

            _quickLog.SetContestFields(ContestOn ? Helpers.ContestState.ExtraFields(_contest?.Current) : Array.Empty<ContestField>());
            ApplySectionSuggestions();

            // The exchange box's place in tab order follows the mode
            SkipSentExchangeOnTab();
            UpdateContestDupe();
        });
    }

    /// <summary>
    /// In a contest the sent exchange is filled in for you, so Tab skips it.
    /// </summary>
    void SkipSentExchangeOnTab()
        => _quickLog.ExchSentBox.TabStop = !ContestOn;

    /// <summary>
    /// Suggests sections on the received exchange in a contest that has a
    /// section list, unless it has a Section field of its own.
    /// </summary>
    void ApplySectionSuggestions()
    {
        var box = _quickLog.ExchRcvdBox;
        bool ownSection = ContestOn && ContestState.ExtraFields(_contest?.Current).Any(f => f.Key == "Section");
        var sections = ContestOn && !ownSection ? _contest?.Sections : null;
        if (sections == null || sections.Count == 0)
        {
            // The mode goes off before the source is dropped; when enabling, the source is set
            // before the mode goes on.
            box.AutoCompleteMode = AutoCompleteMode.None;
            box.AutoCompleteSource = AutoCompleteSource.None;
            box.AutoCompleteCustomSource = null;
            return;
        }
        var source = new AutoCompleteStringCollection();
        foreach (var s in sections.Values) source.Add(s);
        box.AutoCompleteCustomSource = source;
        box.AutoCompleteSource = AutoCompleteSource.CustomSource;
        box.AutoCompleteMode = AutoCompleteMode.Suggest;
    }

    /// <summary>
    /// True only when not AFSK and the keyer is a CW or RTTY keyer with an empty port; any other
    /// keyer gives false.
    /// </summary>
    bool NoKeyPort => !_afsk
        && Keyer() is CwKeyer { KeyPort.Length: 0 } or RttyKeyer { KeyPort.Length: 0 };
}
