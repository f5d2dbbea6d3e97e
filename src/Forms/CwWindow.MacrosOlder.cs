using System.Runtime.InteropServices;
using ShackAssistant.Helpers;
using ShackAssistant.Helpers.Audio;
using ShackAssistant.Models;
using ShackAssistant.Services;
using ToolTipX = ShackAssistant.Helpers.ToolTipExtensions;
using ShackAssistant.Transport;

namespace ShackAssistant.Forms;

/// <summary>CW and RTTY window, both keyed through <see cref="ITextKeyer"/>.</summary>
public sealed partial class CwWindow : Form
{
    /// <summary>Appends newly decoded text to the window.</summary>
    public void AppendDecoded(string text)
    {
        if (IsDisposed || text.Length == 0) { return; }
        if (InvokeRequired) { BeginInvoke(() => AppendDecoded(text)); return; }

        var now = DateTime.UtcNow;
        // A pause of more than six seconds since the last decode starts a new line in both the
        // pane and the RX log, splitting separate overs. The first decode and an empty pane never
        // get a leading blank line.
        if (_lastDecodeAt != DateTime.MinValue && _txtDecoded.TextLength > 0
            && (now - _lastDecodeAt).TotalSeconds > NewLineAfterSeconds)
        {
            _txtDecoded.SelectionStart = _txtDecoded.TextLength;
            _txtDecoded.SelectionLength = 0;
            _txtDecoded.SelectionColor = _txtDecoded.ForeColor;
            _txtDecoded.AppendText(Environment.NewLine);
            _rxLog.NewLine();
        }

        _lastDecodeAt = now;
        // With unresolved symbols hidden, such a chunk is dropped; if it began with whitespace a
        // single space is kept instead, so the word gap it carried is not lost.
        if (!_chkUnresolved.Checked && IsUnresolved(text.TrimStart()))
        {
            if (text.Length == 0 || !char.IsWhiteSpace(text[0])) { return; }
            text = " ";
        }
        var trail = text.TrimStart();
        // A chunk that is wholly an angle-bracketed prosign of at least three characters, and not
        // an unresolved marker, is shown in the prosign colour.
        bool prosign = trail.Length > 2 && trail[0] == '<' && trail[^1] == '>' && !IsUnresolved(trail);
        _txtDecoded.SelectionStart = _txtDecoded.TextLength;
        _txtDecoded.SelectionLength = 0;
        _txtDecoded.SelectionColor = prosign ? _colours.Prosign : _txtDecoded.ForeColor;
        _txtDecoded.AppendText(text);
        _rxLog.Rx(text);
        // The colour is reset after the append so the next insertion does not inherit the prosign
        // colour.
        _txtDecoded.SelectionColor = _txtDecoded.ForeColor;
        _txtDecoded.SelectionStart = _txtDecoded.TextLength;
        ScrollRxToEnd();
        _words.Learn(text);
    }

    /// <summary>Apply the chosen fonts/colours to both panes and the waterfall.</summary>
    private void ApplyColours()
    {
        var font = _colours.TextFont();
        // The old pane font is disposed only after both panes have moved onto the new one, so
        // neither control is ever left holding a disposed font. The strike font is dropped because
        // it was derived from the old send font.
        var old = _paneFont;
        _txtDecoded.Font = font;
        // Zero marks the cached character width as stale, to be measured again with the new font.
        _charWidth = 0;
        _txtSend.Font = font;
        _txStrikeFont?.Dispose(); _txStrikeFont = null;
        _paneFont = font; old?.Dispose();
        _txtDecoded.BackColor = _colours.ReceivedBack;
        _txtDecoded.ForeColor = _colours.ReceivedText;
        if (_txtDecoded.Parent is not null) { _txtDecoded.Parent.BackColor = _colours.ReceivedBack; }
        _txtSend.BackColor = _colours.SendBack;
        _txtSend.ForeColor = _colours.SendText;
        if (_txtSend.Parent is not null) { _txtSend.Parent.BackColor = _colours.SendBack; }
        _waterfall.EdgeColour = _colours.FilterEdge;
        _waterfall.CentreColour = _colours.CentreLine;
        _waterfall.Invalidate();
    }

    // ---- one-off settings migrations ----

    /// <summary>Carry an older single-mode keying setup into the four-mode <see cref="KeyMode"/> and per-mode PTT.</summary>
    internal static void MigrateKeying(AppSettings s)
    {
        // The marker is set only after every key has been written, so the migration runs once and
        // a run that fails part way is repeated.
        if (s.GetBool("cw", "keymodes_v2")) { return; }

        s.Set("cw", "key_mode", ModeFromOldKeys(s).ToString());
        foreach (var section in new[] { "cw", "rtty" })
        {
            // In the old setting, output 2 meant DTR, and every other value now maps to RTS.
            s.Set(section, "key_line", s.GetInt(section, "key_output", 0) == 2 ? "DTR" : "RTS");
        }
        foreach (var key in new[] { "device", "tx_device" })
        {
            // RTTY takes CW's devices only where its own are blank, so devices already chosen for
            // RTTY are kept.
            if (s.Get("rtty", key, "").Trim().Length == 0) { s.Set("rtty", key, s.Get("cw", key, "")); }
        }
        bool legacy = s.PttMode != PttMode.None;
        s.Set("cw", "use_ptt", legacy);
        s.Set("rtty", "use_ptt", legacy);

        s.Set("cw", "keymodes_v2", true);
        s.Save();
    }

    private static KeyMode ModeFromOldKeys(AppSettings s)
    {
        bool rtty = s.GetBool("cw", "mode_rtty");
        // Output 0 in the active mode's section meant audio keying (AFSK); any other value means
        // the keyed variant.
        bool afsk = s.GetInt(rtty ? "rtty" : "cw", "key_output", 0) == 0;
        return !rtty ? (afsk ? KeyMode.CwAfsk : KeyMode.Cw)
                     : (afsk ? KeyMode.RttyAfsk : KeyMode.Rtty);
    }

    /// <summary>Give RTTY its own "clear sent once transmitted" and "clear RX log on transmit" settings,
    /// starting from CW's.</summary>
    internal static void MigrateClickSettings(AppSettings s)
    {
        if (s.GetBool("rtty", "click_v2")) { return; }

        s.Set("rtty", "clear_on_click", s.GetBool("cw", "clear_on_click"));
        // The clear-log setting defaults to true when CW never stored one, so RTTY starts with the
        // same default.
        s.Set("rtty", "clear_log_on_click", s.GetBool("cw", "clear_log_on_click", true));
        s.Set("rtty", "click_v2", true);
        s.Save();
    }

    private void EditCwSettings()
    {
        string cardWas = RxDevice;

        using var dlg = new CwSettingsForm(_settings, _colours, _pttCw, _pttRtty);
        // After each Apply the current device becomes the new baseline, so a later Apply or Save
        // reopens capture only if the device changed again.
        dlg.Applied += () => { ApplyCwSettings(dlg, cardWas); cardWas = RxDevice; };
        dlg.ShowDialog(this);
    }

    /// <summary>Apply an open CW dialog's values to the window, saving nothing — for the Apply button and Save alike.</summary>
    private void ApplyCwSettings(CwSettingsForm dlg, string cardWas)
    {
        _colours = dlg.Colours;
        ApplyColours();
        ApplyWaterfallSettings();
        _rtty.Load(_settings);
        ShowRttySettings();
        // Done under the decoder lock so the receive thread does not see RTTY settings that are
        // only partly applied.
        lock (_decLock) { _rttyRx?.Apply(_rtty, MarkFor(_waterfall.CursorHz), AfskFlip); }
        ShowTonePair();
        ShowRttySettings();

        // Only audio RTTY has its mode pushed to the rig here, since the new settings can change
        // its tones.
        if (_mode == KeyMode.RttyAfsk) { PutModeOnRig(); }
        ReopenCaptureIfDeviceChanged(cardWas);
        SetStatus("Settings applied");
    }

    // ---- macro bar ----

    /// <summary>Pad the macro list out to every slot.</summary>
    private void EnsureMacroSlots()
    {
        while (_macros.Count < MacroSlots) { _macros.Add(new CwMacro { Enabled = false }); }
    }

    private Button FlatKey(string text, int width) => new KeyButton
    {
        Text = text, AutoSize = false, Font = new Font("Arial", 8f), Width = width, Height = MacroBtnH,
        BackColor = SystemColors.Control,
    };

    /// <summary>Ten F-key buttons, each taking its colour from its macro. Cheap enough that the editor dialog
    /// simply rebuilds this when it closes, rather than pushing changes through.</summary>
    private void RebuildMacroBar()
    {
        EnsureMacroSlots();
        _macroBar.SuspendLayout();
        foreach (var b in _macroButtons) { _macroBar.Controls.Remove(b); b.Dispose(); }
        _macroButtons.Clear();

        var font = new Font("Arial", 8f);
        for (int i = 0; i < MacroSlots; i++)
        {
            int index = i;
            var m = _macros[i];
            var shown = CwMacros.ButtonLabel(m.Button.Length > 0 ? m.Button : m.Title);
            // Fires nothing — the point of the slot is the right-click.
            bool empty = m.Text.Length == 0;   // fires nothing — point of the slot is the right-click
            bool tinted = !empty && m.Colour != 0;
            var b = new Button
            {
                Text = $"F{i + 1}" + (empty ? "" : " " + shown),
                AutoSize = false, AutoEllipsis = true, Font = font,
                FlatStyle = FlatStyle.Flat, TabStop = false,
                ForeColor = empty ? SystemColors.GrayText : SystemColors.ControlText,
                UseVisualStyleBackColor = !tinted,               // out of Visual Styles only when coloured
                BackColor = tinted ? CwMacros.ColourOf(m) : SystemColors.Control,
            };
            // Empty slots still take the right-click, so the way to add a macro is sitting on the row.
            if (!empty)
            {
                b.Click += (_, _) => RunMacro(m);   // click runs — the macro itself decides whether to send now
            }
            b.MouseUp += (_, e) => { if (e.Button == MouseButtons.Right) { EditMacros(index); } };
            // i is always below MacroSlots inside the loop, so every tip carries the F-key name.
            var key = i < MacroSlots ? $"  (F{i + 1})" : "";
            ToolTipX.Tip(_tips, b, empty ? "Empty macro slot" + key + "\n\nRight-click to set it up."
                : $"{m.Title}{key}\n{m.Text}\n\nRight-click to edit.");
            _macroBar.Controls.Add(b);
            _macroButtons.Add(b);
        }
        _macroBar.ResumeLayout(true);
        LayoutMacroBar();
    }

    private void LayoutMacroBar()
    {
        if (_macroButtons.Count == 0) { return; }   // nothing built yet

        int margin = LogicalToDeviceUnits(2), pad = LogicalToDeviceUnits(2), w = LogicalToDeviceUnits(MacroBtnW), h = LogicalToDeviceUnits(MacroBtnH),
            sendW = LogicalToDeviceUnits(SendBtnW), clearW = LogicalToDeviceUnits(ClearBtnW), setGap = LogicalToDeviceUnits(6), setH = LogicalToDeviceUnits(MacroSetH),
            setLabelH = LogicalToDeviceUnits(MacroSetLabelH);
        // The Send button spans both rows of F-keys.
        int sendH = 2 * h + pad;   // the Send button spans both rows of F-keys

        // the F-keys share what is left after the set panel and the send/clear column, six to a row
        int span = _macroBar.ClientSize.Width - margin * 2 - pad * 5 - setGap - LogicalToDeviceUnits(MacroSetMinW) - setGap - sendW - pad - clearW;
        // The key width has a floor, and when the bar is too narrow for any span, the default
        // width is kept.
        if (span > 0) { w = Math.Max(LogicalToDeviceUnits(16), span / 6); }
        for (int i = 0; i < _macroButtons.Count; i++)
        {
            _macroButtons[i].SetBounds(margin + (i % 6) * (w + pad), margin + (i / 6) * (h + pad), w, h);
        }

        int right = Math.Max(0, _macroBar.ClientSize.Width - margin);
        _btnRxClear.SetBounds(right - clearW, margin, clearW, h);
        _btnTxClear.SetBounds(right - clearW, margin + h + pad, clearW, h);
        _btnTxSend.SetBounds(right - clearW - pad - sendW, margin, sendW, sendH);

        // the set panel sits between the last F-key column and the Send button
        int keysEnd = margin + 6 * (w + pad) - pad;
        // The set panel fills the gap between the keys and Send, kept between its minimum and side
        // width.
        int setW = Math.Clamp(_btnTxSend.Left - setGap - (keysEnd + setGap), LogicalToDeviceUnits(MacroSetMinW), LogicalToDeviceUnits(MacroSideW));
        int setX = keysEnd + setGap;
        _lblMacroSet.SetBounds(setX + 2, margin, setW, setLabelH);
        _cboMacroSet.SetBounds(setX, margin + setLabelH + pad, setW, setH);
    }

    /// <summary>The values macros substitute, taken from the QSO fields and the station setup.</summary>
    private CwMacroContext MacroContext()
    {
        var (band, freq) = _bandInfo?.Invoke() ?? ("", "");
        var si = _stationInfo?.Invoke();
        var (first, last) = SplitName(si?.Name ?? "");   // legacy store has one name; first word is the forename
        return new CwMacroContext(
            _qCall.Text.Trim(), _qName.Text.Trim(), _qLocator.Text.Trim(),
            _qRstS.Text.Trim(), _qRstR.Text.Trim(), _qExS.Text.Trim(), _qExR.Text.Trim(),
            _qComment.Text.Trim(), band, freq,
            _settings.StationCallsign, _settings.StationOperator, _settings.StationLocator, _settings.StationLocation,
            !_rttyMode && _settings.GetBool("cw", "cut_numbers"))   // RTTY does not use cut numbers
        {
            Mode = ModeName,
            MyName = si?.Name ?? "",
            HisUtcOffset = _hisUtcOffset?.Invoke(_qCall.Text.Trim()),
            MyForename = first, MySurname = last,
            MyStreet = si?.Street ?? "", MyPostalcode = si?.Postalcode ?? "", MyCity = si?.City ?? "",
            MyCounty = si?.County ?? "", MyCountry = si?.Country ?? "",
            MyCqZone = si?.CqZone ?? "", MyItuZone = si?.ItuZone ?? ""
        };
    }

    /// <summary>Split a full name into its first word as forename and the remainder as surname.</summary>
    private static (string Forename, string Surname) SplitName(string name)
    {
        name = name.Trim();
        if (name.Length == 0) { return ("", ""); }
        int i = name.IndexOf(' ');
        return i < 0 ? (name, "") : (name[..i].Trim(), name[(i + 1)..].Trim());
    }

    /// <summary>Expand a macro into the send box and act on it.</summary>
    private void RunMacro(CwMacro m)
    {
        // Macros are typed in a multi-line box, so a CR there is the Return key's \r\n; every line
        // break is made a single \n before splitting.
        var (text, controls) = CwMacros.SplitControls(CwMacros.Expand(m.Text, MacroContext()).Replace("\r\n", "\n").Replace('\r', '\n'));   // macros live in a multi-line box, so a "CR" there is the Return key's \r\n
        // Counted before Trim so control-tag offsets can be shifted back by the same amount below.
        int dropped = text.Length - text.TrimStart().Length;             // characters the Trim below eats from the *front*
        text = text.Trim();                                              // sending has no use for leading/trailing whitespace, and a stray trailing newline would just ghost a blank line at the end of the next send
        if (text.Length == 0 && controls.Count == 0) { return; }        // an empty macro slot does nothing

        // A second macro with text is refused while one is still being keyed, so its tags cannot
        // mix with those already queued; a control-only macro still runs.
        if (text.Length > 0 && _txActive && _macroInFlight is not null)
        {
            SetStatus(m.Button + " ignored - busy");
            return;
        }

        if (m.ClearFirst) { ClearTxBuffer(); }
        else if (m.NewLine && _txtSend.TextLength > 0) { AppendToSendBox("\n"); }

        if (text.Length == 0)
        {
            foreach (var (_, tag) in controls)
            {
                RunControlTag(tag);
            }
            _txtSend.Focus();
            return;
        }

        int start = _txtSend.TextLength;
        AppendToSendBox(text);
        int end = _txtSend.TextLength - start;   // what actually went in

        // Each tag fires once the text ahead of it has been sent.
        foreach (var (where, tag) in controls)
        {
            // Tag offsets were measured in the untrimmed text, so the leading whitespace Trim
            // dropped is taken off, then kept between the start and end of what was appended.
            // Example: a tag at 5 with 2 leading spaces dropped lands 3 characters past start.
            int placed = start + Math.Clamp(where - dropped, 0, end);   // kept within the macro's own text
            _txActions.Add((placed, tag));
        }

        _macroInFlight = m;
        if (m.SendNow && !_txActive) { StartSending(); }
        else { PumpTx(); }
        _txtSend.Focus();
    }

    /// <summary>Append to the Send box, leaving the caret at the end.</summary>
    private void AppendToSendBox(string text)
    {
        // Held while the code edits the box, so the change handlers can tell these edits apart
        // from the user's typing.
        _syncing = true;
        try
        {
            _txtSend.SelectionStart = _txtSend.TextLength; _txtSend.SelectionLength = 0;
            // A stale per-selection font, such as the strike font, would otherwise win over the
            // box font.
            _txtSend.SelectionFont = _txtSend.Font;        // a stale per-selection font would win over the box font
            _txtSend.SelectionColor = _txtSend.ForeColor;
            _txtSend.SelectedText = text;
            _txtSend.SelectionStart = _txtSend.TextLength; _txtSend.ScrollToCaret();
        }
        finally { _syncing = false; }
        PumpTx();
    }

    /// <summary>Load the macro book afresh.</summary>
    internal void ReloadMacroBook()
    {
        LoadMacroBook();
    }

    /// <summary>Load the book and point <see cref="_macros"/> at its active set, then rebuild the bar.</summary>
    private void LoadMacroBook()
    {
        _book = CwMacros.Load();
        _book.Active = _book.ActiveSet.Name;
        _macros = _book.ActiveSet.Macros;
        RefreshMacroSets();
        RebuildMacroBar();
    }

    /// <summary>Switching sets only changes which F-keys are live — typed text, the QSO and both logs are untouched.</summary>
    private void SelectMacroSet(string name)
    {
        // Our own rebind of the list bounced the change back.
        if (_loadingSet) { return; }                            // our own rebind bounced the change back
        var set = _book.Sets.FirstOrDefault(s => s.Name == name) ?? _book.ActiveSet;
        _book.Active = set.Name;
        _macros = set.Macros;
        CwMacros.Save(_book);                                   // remember it for next launch
        RebuildMacroBar();
        SetStatus("Macro set: " + set.Name);
    }

    private void RefreshMacroSets()
    {
        _loadingSet = true;
        try
        {
            _cboMacroSet.Items.Clear();
            foreach (var s in _book.Sets) { _cboMacroSet.Items.Add(s.Name); }
            _cboMacroSet.SelectedItem = _book.ActiveSet.Name;
        }
        finally { _loadingSet = false; }
    }

    /// <summary>Open the macro editor on a copy of the book, optionally with one slot selected.</summary>
    private void EditMacros(int select = -1)
    {
        // The editor works on a clone, so Cancel leaves the live book and the bar as they were.
        using var dlg = new CwMacroForm(_book.Clone(), MacroContext());
        if (select >= 0) { dlg.Select(select); }
        if (dlg.ShowDialog(this) != DialogResult.OK) { return; }

        _book = dlg.Book;
        _macros = _book.ActiveSet.Macros;
        CwMacros.Save(_book);
        RefreshMacroSets();
        RebuildMacroBar();
    }

    /// <summary>F1–F12 fire the matching macro slots.</summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        if (keyData >= Keys.F1 && keyData <= Keys.F12)
        {
            int slot = keyData - Keys.F1;
            // A matching slot swallows the key even when it is empty, so the F-key never reaches
            // other handlers.
            if (slot < _macros.Count)
            {
                var m = _macros[slot];
                if (m.Text.Length > 0) { RunMacro(m); }
                return true;
            }
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    // ---- contest tab ----

    /// <summary>Pull whatever matches the typed callsign from the log, deduplicated.</summary>
    private void QuickLogLookup() => _quickLog.Lookup();

    /// <summary>Reserve the contest serial, then write the row.</summary>
    private void QuickLogSave()
    {
        ReserveSerial();
        _quickLog.Save();
    }

    private void QuickLogClear(bool focus) { _contest?.DropReservation(); _quickLog.Clear(focus); }

    /// <summary>Refresh the preview of the row that would be written.</summary>
    private void UpdateQuickLogInfo() => _quickLog.UpdateInfo();

    private void TxKeyPress(object? sender, KeyPressEventArgs e)
    {
        // Typing inside the already-sent part would change text the keyer has consumed, so the
        // caret is moved to the end first; only the caret moves, nothing is deleted.
        if (_txtSend.SelectionStart < _txSentCount)                          // typing lands at the end, never into the sent part
        {
            _txtSend.SelectionStart = _txtSend.TextLength; _txtSend.SelectionLength = 0;
        }
        if (!char.IsControl(e.KeyChar)) { e.KeyChar = char.ToUpperInvariant(e.KeyChar); }
    }

    private void TxKeyDown(object? sender, KeyEventArgs e)
    {
        int s = _txtSend.SelectionStart, l = _txtSend.SelectionLength;
        bool editKey = e.KeyCode is Keys.Back or Keys.Delete || (e.Control && e.KeyCode == Keys.X);
        // Backspace with no selection deletes the character before the caret, so a caret sitting
        // exactly at the sent boundary would eat a sent character; with a selection, or for Delete
        // and Ctrl+X, only a start inside the sent part matters.
        bool intoSent = e.KeyCode == Keys.Back ? (l == 0 ? s <= _txSentCount : s < _txSentCount) : s < _txSentCount;
        if (editKey && intoSent) { e.SuppressKeyPress = true; e.Handled = true; }
    }

    /// <summary>Strike out one sent character in the Send pane.</summary>
    private void MarkSent(int index)
    {
        if (index < 0 || index >= _txtSend.TextLength) { return; }
        int selStart = _txtSend.SelectionStart, selLength = _txtSend.SelectionLength;
        _syncing = true;
        try
        {
            _txtSend.Select(index, 1);
            // Select moves the caret, so the user's selection is restored afterwards. With only a
            // caret, the typing attributes are reset so new input is not struck out.
            _txtSend.SelectionFont = StrikeFont();
            _txtSend.SelectionColor = _colours.SentMark;
            _txtSend.Select(selStart, selLength);
            if (selLength == 0)
            {
                _txtSend.SelectionFont = _txtSend.Font;
                _txtSend.SelectionColor = _txtSend.ForeColor;
            }
        }
        finally { _syncing = false; }
    }

    /// <summary>The struck-through send font, reused until the send font's family or size changes.</summary>
    private Font StrikeFont()
    {
        var f = _txtSend.Font;
        // The strike font is rebuilt when the family or the size has changed by more than 0.1
        // points; the old one is disposed because only this cache holds it.
        if (_txStrikeFont is null || !ReferenceEquals(_txStrikeFont.FontFamily, f.FontFamily) || Math.Abs(_txStrikeFont.Size - f.Size) > 0.1f)
        {
            _txStrikeFont?.Dispose();
            _txStrikeFont = new Font(f, FontStyle.Strikeout);
        }
        return _txStrikeFont;
    }

    /// <summary>Fire the macro tags whose place in the text has been sent.</summary>
    private void FireDueActions()
    {
        if (_txActions.Count == 0) { return; }
        var k = Sending;
        // Tags wait until the keyer has drained, so an action like LOG or STOP fires after the
        // text ahead of it has actually gone out, not just been queued.
        if (k is not null && !k.Drained) { return; }

        List<string>? due = null;
        // Actions are kept in send order, so the loop stops at the first one whose place has not
        // yet been reached. They are collected first and run afterwards, because a tag such as
        // CLEARTX or STOP changes _txActions and the sent count while it runs.
        while (_txActions.Count > 0 && _txActions[0].Index <= _txSentCount)
        {
            (due ??= []).Add(_txActions[0].Control);
            _txActions.RemoveAt(0);
        }
        if (due is null) { return; }
        foreach (var c in due) { RunControlTag(c); }
    }

    private void RunControlTag(string tag)
    {
        switch (tag.ToUpperInvariant())
        {
            case "<STOP>": StopSending(); break;
            case "<LOG>": QuickLogSave(); break;
            case "<CLEARLOG>": QuickLogClear(false); break;
            case "<CLEARTX>": ClearTxBuffer(); break;
            case "<CLEARRX>": _txtDecoded.Clear(); break;
            case "<SERIAL+>": StepSerial(+1); break;
            case "<SERIAL->": StepSerial(-1); break;
        }
    }

    private void StepSerial(int by)
    {
        // A contest's serial is stepped in the contest state and pushed back to the exchange.
        // Otherwise a purely numeric sent exchange is stepped and kept at zero or above.
        if (ContestOn) { if (!_contest.StepSerial(by)) { SetStatus(_contest.TakeSerialNote() ?? "No serial in this exchange"); return; } ApplyContestExchange(); return; }
        var text = _qExS.Text.Trim();
        if (text.Length == 0 || !text.All(char.IsDigit) || !long.TryParse(text, out var n)) { SetStatus("No serial in this exchange"); return; }
        n = Math.Max(0, n + by);
        // Keeps the leading zeroes: 0001 stepped by +1 becomes 0002. A longer number grows past
        // the pattern, so 9999 becomes 10000.
        _qExS.Text = n.ToString(new string('0', text.Length));            // keep the leading zeroes, so 0001 stays 0001
    }

    /// <summary>Pass a logged QSO on to the contest state.</summary>
    private void OnContestLogged() => _contest?.OnLogged();

    private void OnContestChanged()
    {
        if (IsDisposed || !IsHandleCreated) { return; }
        BeginInvoke(() =>
        {
            // Only overwrite the field when it is empty or still holds our own fill, so text the
            // operator typed stays.
            if (ContestOn && (string.IsNullOrWhiteSpace(_qExS.Text) || _qExS.Text == _qExSAuto))   // only when empty or still holding our own fill
            {
                _qExS.Text = _qExSAuto = _contest.RenderedFor(_qBand.Text);
            }
            _quickLog.SetContestFields(!ContestOn ? [] : ContestState.ExtraFields(_contest?.Current));
            ApplySectionSuggestions();
            SkipSentExchangeOnTab();
            UpdateContestDupe();
        });
    }

    /// <summary>The sent exchange is left out of the Tab order while a contest is on, and put back when none is.</summary>
    private void SkipSentExchangeOnTab()
    {
        _quickLog.ExchSentBox.TabStop = !ContestOn;
    }

    /// <summary>Suggest the contest's sections in the received-exchange box, or switch the autocomplete off when
    /// no section list applies or the contest has its own section field.</summary>
    private void ApplySectionSuggestions()
    {
        var box = _quickLog.ExchRcvdBox;
        // A contest with its own Section extra field gets no suggestions in the received box.
        bool addon = ContestOn && ContestState.ExtraFields(_contest?.Current).Any(f => f.Key == "Section");
        var list = ContestOn && !addon ? _contest?.Sections : null;
        if (list is not { Count: > 0 })
        {
            box.AutoCompleteMode = AutoCompleteMode.None;
            box.AutoCompleteSource = AutoCompleteSource.None;
            box.AutoCompleteCustomSource = null;
            return;
        }
        var source = new AutoCompleteStringCollection();
        foreach (var s in list.Values) { source.Add(s); }
        box.AutoCompleteCustomSource = source;
        box.AutoCompleteSource = AutoCompleteSource.CustomSource;
        box.AutoCompleteMode = AutoCompleteMode.Suggest;
    }

    /// <summary>True when keying through a serial line and the active keyer has no port chosen.</summary>
    private bool NoKeyPort => !_afsk && Keyer() is { } k && (k is CwKeyer c ? c.KeyPort.Length == 0
        : k is RttyKeyer r && r.KeyPort.Length == 0);

    private void StartSending()
    {
        if (_txActive) { _txtSend.Focus(); return; }
        if (Tuning) { StopTune(); return; }
        _txStopSent = false;

        if (UsePtt && !Ptt.IsReady(out var pttError))
        {
            MessageBox.Show(this, $"{pttError} Set it under Settings -> CW.", "CW — PTT", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        var k = Keyer();
        if (NoKeyPort)
        {
            MessageBox.Show(this, "Choose the serial port carrying the key line under Settings.", UITheme.WindowTitle($"{ModeName} — keying"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // When everything already sent has gone, starting again clears the box, so the new text is
        // not appended after struck-out text.
        if (_txSentCount > 0 && _txSentCount >= _txtSend.TextLength) { ClearTxBuffer(); }

        _txActive = true;
        // RTTY holds the key down between characters while sending is active.
        if (k is RttyKeyer rt) { rt.KeepKeyed = true; rt.Start(); }
        UpdateTxButtons();
        _txtSend.Focus();
        PumpTx();
    }

    /// <summary>End transmission once the keyer has nothing left.</summary>
    private void ReleaseTxWhenDrained()
    {
        if (!_txActive) { return; }
        var k = Sending;
        // Transmission is released only once the keyer is idle and every character in the box has
        // been sent.
        if (k is not null && (k.IsSending || k.PendingCount > 0)) { return; }
        if (_txSentCount < _txtSend.TextLength) { return; }   // text still waiting to be sent
        _txActive = false; _macroInFlight = null;
        UpdateTxButtons();
    }

    private void StopSending()
    {
        _txActive = false;
        _macroInFlight = null;
        // Nothing past the stop may fire on a later restart.
        _txActions.Clear();                                   // nothing past the stop may fire on a later restart
        if (_rttyMode && _rttyKeyer is { } rtk)
        {
            rtk.KeepKeyed = false;                           // key released once the queue drains, so the tail is kept
            // The closing CR CR LF is queued at most once per transmission, since the flag is
            // cleared only when sending starts again.
            if (_rtty.StopCrCrLf && !_txStopSent)
            {
                _txStopSent = true;
                rtk.Enqueue("\r\r\n");                       // closes the transmission after what is already queued
            }
        }
        else
        {
            Sending?.Abort();                                // stop transmitting and drop what had not been keyed yet
        }
        UpdateTxButtons();
        SetStatus("Ready");
    }
}
