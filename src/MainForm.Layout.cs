using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using ShackAssistant.Helpers;
using ShackAssistant.Helpers.IcomLan;

#pragma warning disable WFO1000
namespace ShackAssistant;

public partial class MainForm
{
    /// <summary>
    /// Lay this site's live info out as one row across grpDxcc.  The labels of the
    /// three frames and the country / continent label are moved into the group, left
    /// to right.  Sizes are remembered when the row is first built, and the originals
    /// are what <see cref="UndoDxccRow"/> puts back.
    /// </summary>
    private int LayoutDxccRow()
    {
        Label[] cols = [lblCountryContinent, lblZones, lblDistance, lblHeading];

        if (!_dxccRow)
        {
            _dxccRowFont ??= new Font("Arial", 10, FontStyle.Bold);

            foreach ((Label label, GroupBox frame) in new[]
                     {
                         (lblZones, grpZones), (lblDistance, grpDistance),
                         (lblHeading, grpHeading)
                     })
            {
                frame.Controls.Remove(label);
                _grpDxcc!.Controls.Add(label);
                label.Dock = DockStyle.None;
                frame.Visible = false;
            }

            // The country / continent line sits in the same fixed box as the frames it
            // now heads; torn free of its docking it would spill into the row beside it.
            lblCountryContinent.Dock = DockStyle.None;

            foreach (Label label in cols)
            {
                // Only the first font seen is recorded. A second build would otherwise save the
                // row font as the original.
                if (!_dxccOrigFont.ContainsKey(label))
                    _dxccOrigFont[label] = label.Font;
                label.Font = _dxccRowFont;
                label.TextAlign = ContentAlignment.MiddleCenter;
                label.AutoEllipsis = true;     // never grow, whatever the content is
            }

            // Dividers are made once and reused, so there are never more than one fewer than the
            // columns.
            while (_dxccDividers.Count < cols.Length - 1)
            {
                var line = new Panel
                {
                    BackColor = SystemColors.ControlDark,
                    Width = 1
                };
                _dxccDividers.Add(line);
                _grpDxcc!.Controls.Add(line);
            }
            _dxccRow = true;
        }

        foreach (Panel divider in _dxccDividers)
            divider.Visible = true;

        // Sized to what the text asks, as now, but never beyond the room the group
        // has: shorter field names or a larger font simply win back the space.
        int[] preferred = new[] { "Netherlands, (Europe)", "CQ: 14, ITU: 27",
                "12345.6km / 7654.3mi", "SP: 359°  /  LP: 179°" }
            .Select(t => TextRenderer.MeasureText(t, _dxccRowFont!).Width).ToArray();
        int pad = Px(4);
        int div = Px(1);                       // a slim stroke between the columns
        // "Hg" covers both ascender and descender height.
        int rowH = TextRenderer.MeasureText("Hg", _dxccRowFont!).Height + Px(2);

        // The flag, full height on the left.  Its normal size is remembered from the
        // first use.
        _dxccOrigFlag ??= picFlag.Size;
        int flagH = rowH;
        // The flag keeps its first aspect ratio at row height. A zero original height falls back
        // to a square.
        int flagW = (_dxccOrigFlag.Value.Height == 0 ? rowH
            : flagH * _dxccOrigFlag.Value.Width / _dxccOrigFlag.Value.Height);
        picFlag.SetBounds(pad, div, flagW, flagH);
        picFlag.Visible = true;

        int x = pad + flagW + pad;
        // Room for the labels alone. This is the group width less the right pad, less everything
        // left of x, less one pad-stroke-pad gap for each of the three dividers.
        int avail = _grpDxcc!.ClientSize.Width - pad - x - (cols.Length - 1) * (pad * 2 + 1);
        int total = preferred.Sum();
        int dealt = 0;
        for (int i = 0; i < cols.Length; i++)
        {
            if (i > 0)
            {
                _dxccDividers[i - 1].SetBounds(x + pad, div + Px(1), 1, rowH - Px(2));
                x += pad * 2 + 1;
            }
            // The last column takes whatever is left, so rounding losses never leave a gap at the
            // right edge. The long cast keeps avail * preferred from overflowing. With avail 500
            // and preferred 100, 80, 120, 100 (total 400), the columns get 125, 100, 150 and then
            // 500 - 375 = 125.
            int w = (i == cols.Length - 1 ? avail - dealt
                     : (int)((long)avail * preferred[i] / total));
            dealt += w;
            cols[i].SetBounds(x, div, w, rowH);
            cols[i].Visible = true;
            x += w;
        }

        // Row height plus the top stroke and one pixel below.
        return div + rowH + Px(1);             // the space the row asks for
    }

    /// <summary>
    /// Back to the tab the info started on - the labels back in their frames, the
    /// country line back to its own strip, the flag size and fonts restored and the
    /// small dividers hidden.
    /// </summary>
    private void UndoDxccRow()
    {
        if (!_dxccRow)
            return;
        foreach ((Label label, GroupBox frame) in new[]
                 {
                     (lblZones, grpZones), (lblDistance, grpDistance),
                     (lblHeading, grpHeading)
                 })
        {
            _grpDxcc?.Controls.Remove(label);
            frame.Controls.Add(label);
            label.Dock = DockStyle.Fill;
            frame.Visible = true;
        }
        lblCountryContinent.Dock = DockStyle.Bottom;
        if (_dxccOrigFlag is { } fit)
            picFlag.Size = fit;
        foreach (KeyValuePair<Control, Font> f in _dxccOrigFont)
            f.Key.Font = f.Value;
        foreach (Panel divider in _dxccDividers)
            divider.Visible = false;               // kept around, kept out of the way
        _dxccRow = false;
    }

    // -- DXCC info as a frame over the QSO entry ------------------------------
    // The tab holding the country / zones info is hidden and its parts move into
    // a panel in its place.

    private void ShowDxccAsFrame(bool asFrame)
    {
        Control[] parts = [picFlag, lblCountryContinent, grpZones, grpDistance, grpHeading];
        if (asFrame)
        {
            if (_grpDxcc == null)
            {
                // Made once and reused on later layouts.
                _grpDxcc = new Panel { Anchor = AnchorStyles.Top | AnchorStyles.Left };
                pnlOuter.Controls.Add(_grpDxcc);
            }
            // Same place and size as the tab it was displayed on.
            _grpDxcc.SetBounds(tabInfo.Left, tabInfo.Top, tabInfo.Width, tabInfo.Height);
            // Undocked parts are shifted down by the top of the group's display area.
            var page = _grpDxcc.DisplayRectangle;
            int captionH = page.Top;
            foreach (Control c in parts)
            {
                // TryAdd keeps the first top seen. Repeated calls start from the tab's own
                // position and never add the caption height twice.
                _dxccOrigTop.TryAdd(c, c.Top);
                tabDxcc.Controls.Remove(c);
                _grpDxcc.Controls.Add(c);
                if (c.Dock == DockStyle.None)
                    c.Top = _dxccOrigTop[c] + captionH;
            }
            tabInfo.Visible = false;
            _grpDxcc.Visible = true;
        }
        else
        {
            if (_grpDxcc != null)
            {
                // The labels must be back in their frames before the frames return to the tab.
                UndoDxccRow();                 // the row first
                foreach (Control c in parts)
                {
                    _grpDxcc.Controls.Remove(c);
                    tabDxcc.Controls.Add(c);
                    if (c.Dock == DockStyle.None && _dxccOrigTop.TryGetValue(c, out var t))
                        c.Top = t;
                }
                _grpDxcc.Visible = false;
            }
            tabInfo.Visible = true;
        }
    }
    // -- QSO entry layout ------------------------------------------------------

    private void LayoutQsoEntry()
    {
        _layingOutEntry = true;
        CaptureEntryLayout();
        bool contesting = Contest.On;
        bool[] rowFields = contesting
            ? [true, true, false, false, false, false]
            : [true, false, true, true, true, true];
        // The suspends are resumed in reverse order further down.
        grpQsoEntry.SuspendLayout();
        pnlMyStation.SuspendLayout();
        MoveOperatingControls(contesting);
        foreach (Control c in _myStationOwn)
            c.Visible = !contesting;

        foreach (Control c in _operatorPair)
        {
            c.Visible = true;
            if (!contesting && _opPairBounds.TryGetValue(c, out var b))
                c.Bounds = b;
        }
        if (_lblOperating != null)
            _lblOperating.Visible = contesting;
        if (_btnScore != null)
            _btnScore.Visible = contesting && Contest.CanScore;
        btnLog.Visible = btnWipe.Visible = !contesting;
        // Worked keys are placed after the visibility of the log and wipe buttons is settled.
        PlaceWorkedKeys?.Invoke();

        pnlMyStation.Text = contesting ? "Operating" : "My Station";
        if (contesting)
        {
            LayoutOperatingFrame();
            UpdateOperatingInfo();          // fill it straight away
        }
        UpdateTransverterMark();
        // The downlink row is never shown during a contest.
        bool qoRow = !contesting && QoRowWanted();
        _qoRowShown = qoRow;
        if (!qoRow && _lblDownlinkCap != null)
        {
            _lblDownlinkCap.Visible = _lblDownlink.Visible = false;
            ApplyQoSatFields();
        }

        int shown;
        if (contesting)
        {
            shown = LayoutContestEntry();
        }
        else
        {
            if (_lblDupe != null) _lblDupe.Visible = false;
            // Hidden rows close up: each shown row moves up by the rows hidden above it.
            int steps = 0;
            for (int i = 0; i < _entryRows.Length; i++)
            {
                foreach (Control c in _entryRows[i])
                    if (ReferenceEquals(c.Parent, grpQsoEntry))
                    {
                        c.Visible = rowFields[i];
                        if (rowFields[i])
                            c.Bounds = new Rectangle(_entryOrigBounds[c].Left, _entryOrigBounds[c].Top - (i - steps) * _entryRowStep,
                                                     _entryOrigBounds[c].Width, _entryOrigBounds[c].Height);
                        c.TabIndex = _entryOrigTabIndex[c];
                        c.TabStop = _entryOrigTabStop[c];
                        // The transverter mark shows only with its row, with some text, and
                        // without the downlink row.
                        if (c == lblTrvMark)
                            c.Visible = rowFields[i] && lblTrvMark.Text.Length > 0 && !qoRow;
                        // Restore captions - not lblContestName (a name, not a caption)
                        // and not lblTrvMark (the transverter mark sets its own text).
                        if (c is Label && c != lblContestName && c != lblTrvMark)
                        {
                            c.Text = _entryOrigText[c];
                            if (c is Label labelCaption && _entryOrigAlign.TryGetValue(labelCaption, out var align))
                                labelCaption.TextAlign = align;
                        }
                        if (c == lblFreq && qoRow)
                            c.Text = "TX (MHz):";
                    }
                if (rowFields[i]) steps++;
                if (i == 3 && qoRow)
                {
                    PlaceDownlinkRow();
                    // With the downlink row, steps reaches 4 after row 3 (three shown rows plus
                    // this one). Row 4 then shifts by 4 - 4 = 0, so the downlink row takes the
                    // hidden row's place and nothing below it moves.
                    steps++;                                  // an extra real row in the stack
                }
            }

            // Contest captions and fields that were built stay hidden outside a contest
            foreach ((Label label, Control field, bool isBuilt, int _, string _) in _contestFields)
                if (isBuilt)
                    label.Visible = field.Visible = false;
            shown = steps;
        }

        // Shrinks by one step per hidden row. Outside a contest shown is 5, so one step comes off.
        // With the downlink row shown is 6 and the group keeps its full height.
        grpQsoEntry.Height = _entryOrigHeight - (_entryRows.Length - shown) * _entryRowStep;
        pnlMyStation.ResumeLayout();
        grpQsoEntry.ResumeLayout();

        grpDateTime.Visible = !contesting;

        int dateH = contesting ? _dateBlockH : 0;
        grpQsoEntry.Top = _entryOrigTop - dateH;
        if (!contesting)
            txtFreqRx.Enabled = cmbBandRx.Enabled = !qoRow;
        int notebookTop = FitEntryNotebook(contesting,
        _entryOrigTop - dateH);
        // How far the lower blocks move up: the height given back by hidden rows, less whatever
        // the notebook takes.
        int gap = (_entryRows.Length - shown) * _entryRowStep - notebookTop;
        int macroH = LayoutMacroBar();
        // The message bar sits between the entry and the info, so everything below moves down by
        // its height.
        tabInfo.Top = _tabInfoOrigTop - gap - dateH + macroH;
        pnlWorkedRow.Top = _workedRowOrigTop - gap - dateH + macroH;

        // DXCC / Distance / Heading as one row in grpDxcc.
        ShowDxccAsFrame(true);
        if (_grpDxcc != null)
        {
            _grpDxcc.SetBounds(tabInfo.Left, tabInfo.Top, tabInfo.Width, tabInfo.Height);
            int rowH = LayoutDxccRow();
            // The group shrinks to the row it holds, and the worked row moves up by the height
            // given back.
            _grpDxcc.Height = rowH;
            // Release what the row does not use.
            pnlWorkedRow.Top -= tabInfo.Height - _grpDxcc.Height;
        }
        UpdateCallLookupButton();
        RestrictTabStops();
        ApplyContestWidth();
        _layingOutEntry = false;
        // SnapFormHeight runs only once the window handle exists.
        if (IsHandleCreated)
            SnapFormHeight();                // grpDxcc's new height must reach the form's minimum
    }

    // Tab stops are switched off everywhere outside the QSO entry and its page.
    private void RestrictTabStops()
    {
        // The entry's own fields and its page keep their tab stops.
        foreach (Control c in AllControls(this))
            if (!ReferenceEquals(c.Parent, grpQsoEntry) && !OnEntryPage(c))
                c.TabStop = false;
        // Tab should not visit this.
        txtSentEx.TabStop = false;
    }

    // -- Message keys ------------------------------------------------

    // The frame and key bar below the QSO entry, one key per slot of the set in use.
    // Needs the entry already laid out, so it is placed inside LayoutQsoEntry.

    // Whether a point of the macro frame lies on its caption, the name of the message set.
    private bool IsOnMacroCaption(Point p)
    {
        var size = TextRenderer.MeasureText(_macroFrame.Text, _macroFrame.Font);
        return p.Y >= 0 && p.Y < size.Height && p.X >= Px(6) && p.X < Px(6) + size.Width + Px(4);
    }

    private int LayoutMacroBar()
    {
        // The remembered set is loaded on first use only.
        _entryMacros ??= LoadRememberedMacroSet();

        if (_macroBar == null)
        {
            _macroBar = new Panel { Anchor = AnchorStyles.Top | AnchorStyles.Left };
            pnlOuter.Controls.Add(_macroBar);
            _macroFrame = new GroupBox { Dock = DockStyle.Fill };
            _macroBar.Controls.Add(_macroFrame);
            _macroFrame.Font = grpQsoEntry.Font;
            _macroFrame.MouseMove += (_, e) =>
                _macroFrame.Cursor = IsOnMacroCaption(e.Location) ? Cursors.Hand : Cursors.Default;
            _macroFrame.MouseLeave += (_, _) => _macroFrame.Cursor = Cursors.Default;
            ToolTipExtensions.Tip(_trvTip, _macroFrame,
                "The message set in use. Click its name (or right-click a key) to choose another set or edit the messages.");

            var menu = new ContextMenuStrip();
            _macroFrame.MouseClick += (_, e) =>
            {
                if (e.Button == MouseButtons.Left && IsOnMacroCaption(e.Location))
                    menu.Show(_macroFrame, new Point(Px(6), _macroFrame.Font.Height));
            };
            // The menu is rebuilt on each opening, so the tick follows the set in use.
            menu.Opening += (_, _) => BuildMacroMenu(menu);

            for (int i = 0; i < 12; i++)
            {
                // Each key gets its own copy of the index. The loop variable itself would be
                // captured once for all twelve handlers.
                int slot = i;
                var key = new Button
                {
                    Font = new Font("Arial", 8f),
                    TabStop = false,
                    UseVisualStyleBackColor = true,
                    ContextMenuStrip = menu
                };
                key.Click += (_, _) => RunEntryMacro(slot);
                _macroKeys.Add(key);
                _macroFrame.Controls.Add(key);
            }
            // Right-clicking the bar, the frame or any key opens the same menu.
            _macroBar.ContextMenuStrip = _macroFrame.ContextMenuStrip = menu;
            UITheme.Apply(_macroBar);
        }

        int keyGap = Px(2);
        int keyH = Px(22);
        Control block = EntryBlock;
        int width = block.Width;
        int side = Px(5);
        int captionH = _macroFrame!.Font.Height + Px(1);
        int bottom = Px(5);
        // Six keys to a row with five gaps between them. With a width of 600, side 5 and gap 2,
        // each key is (600 - 10 - 10) / 6 = 96 wide.
        int keyW = (width - 2 * side - 5 * keyGap) / 6;

        _macroFrame.Text = _entryMacros.SetName;
        _macroBar.SetBounds(block.Left, block.Bottom + Px(4), width, captionH + 2 * keyH + keyGap + bottom);
        for (int n = 0; n < _macroKeys.Count; n++)
        {
            // n % 6 gives the column and n / 6 the row, so F7 starts the second row.
            _macroKeys[n].SetBounds(side + n % 6 * (keyW + keyGap), captionH + n / 6 * (keyH + keyGap), keyW, keyH);
            // Keys must hold at least as many entries as there are buttons (twelve).
            EntryMacros.Macro macro = _entryMacros.Keys[n];
            _macroKeys[n].Text = macro.Label.Length > 0 ? $"F{n + 1} {macro.Label}" : $"F{n + 1}";
            _macroKeys[n].ForeColor = macro.IsEmpty ? SystemColors.GrayText : SystemColors.ControlText;
            // Out-of-range colours are clamped into the palette. Index 0 means the normal button
            // look.
            int colour = Math.Clamp(macro.Colour, 0, CwMacros.Palette.Length - 1);
            _macroKeys[n].UseVisualStyleBackColor = colour == 0;
            _macroKeys[n].BackColor = colour == 0 ? SystemColors.Control : CwMacros.Palette[colour].Item2;
        }
        _macroBar.Visible = true;
        return _macroBar.Height + Px(4);
    }

    /// <summary>The sets to choose from, the one in use ticked, and the editor.</summary>
    private void BuildMacroMenu(ContextMenuStrip menu)
    {
        menu.Items.Clear();
        _entryMacros ??= LoadRememberedMacroSet();
        foreach (string name in EntryMacros.Sets())
        {
            var item = new ToolStripMenuItem(name, null, (_, _) => SelectMacroSet(name))
            {
                Checked = name.Equals(_entryMacros.SetName, StringComparison.OrdinalIgnoreCase),
                CheckOnClick = false
            };
            menu.Items.Add(item);
        }
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Edit messages…", null, (_, _) => EditEntryMacros());
    }

    private EntryMacros LoadRememberedMacroSet()
    {
        // "Default" is used when no set has been remembered.
        return EntryMacros.Load(_settings.Get("macros", "entry_set", "Default"));
    }

    private void SelectMacroSet(string name)
    {
        _entryMacros = EntryMacros.Load(name);
        _settings.Set("macros", "entry_set", _entryMacros.SetName);
        _settings.Save();
        LayoutQsoEntry();
        lblStatusLeft.Text = "Message set: " + _entryMacros.SetName;
    }

    // -- Phone-mode voice macros --------------------------------------

    /// <summary>
    /// The file a macro body plays: a name ending in .wav, or a &lt;PLAY&gt; tag
    /// around a file name (.wav is added when missing). Null for a CW message.
    /// </summary>
    private string WavPath(string body)
    {
        string t = body.Trim().Trim('"');
        if (t.Length == 0) return null;
        // Drops "<PLAY" and the closing ">". For example, "<PLAY:cq>" becomes "cq", which then
        // becomes "cq.wav".
        if (t.StartsWith("<PLAY", StringComparison.OrdinalIgnoreCase) && t.EndsWith(">"))
            t = t[5..^1].TrimStart(':', '=', ' ').Trim();       // <PLAY blah> or <PLAY:blah>
        else if (!t.EndsWith(".wav", StringComparison.OrdinalIgnoreCase))
            return null;                                        // not a sound at all: CW text
        // "<PLAY>" with no name plays nothing.
        if (t.Length == 0) return null;
        if (!t.EndsWith(".wav", StringComparison.OrdinalIgnoreCase)) t += ".wav";
        // A rooted path is used as it is. A bare name is resolved by WavToRead.
        return Path.IsPathRooted(t) ? t : ShackAssistant.Helpers.AppSettings.WavToRead(t);
    }

    /// <summary>
    /// The card a voice message plays out of: its own choice when one is set,
    /// otherwise the CW output card.
    /// </summary>
    internal static string WavOutputName(ShackAssistant.Helpers.AppSettings s)
    {
        string own = s.Get("cw", "wav_device", "").Trim();
        // An empty own choice falls back to the CW output card.
        return own.Length > 0 ? own : s.Get("cw", "tx_device", "").Trim();
    }

    private async void PlayWav(string path, int slot, string label)
    {
        if (!System.IO.File.Exists(path))
        {
            lblStatusLeft.Text = $"F{slot + 1} ({label}): {Path.GetFileName(path)} is not in {Path.GetDirectoryName(path)}";
            return;
        }
        // A negative index from the lookup is played on device 0 (see Math.Max below).
        int dev = ShackAssistant.Helpers.Audio.AudioDeviceName.IndexIn(
            ShackAssistant.Helpers.Audio.WaveOutPlayer.Devices(), WavOutputName(_settings));
        _wav ??= new ShackAssistant.Helpers.Audio.WavPlayer();

        // -1 means nothing was muted, so the unkey has nothing to restore.
        int muteGen = -1;
        var rig = _hamlib;
        // The mic is muted before the file is played and restored after it.
        if (_settings.GetBool("dvk", "mute_mic", false))
        {
            // What is to be restored is kept in the settings, written on the UI thread.
            _micMute.Persist ??= v =>
            {
                if (IsDisposed || !IsHandleCreated)
                    return;
                BeginInvoke(() =>
                {
                    _settings.Set("dvk", "mic_restore", v);
                    _settings.Save();
                });
            };
            string card = WavOutputName(_settings), model = RigModelName();
            // Muting talks to the rig, so it runs off the UI thread. The generation it returns
            // ties the later restore to this mute.
            var (problem, gen) = await Task.Run(() => (_micMute.Mute(rig, model, card, out int g), g));
            muteGen = gen;
            if (problem != null)
                ShackAssistant.Helpers.AppLogger.App.Warn("DVK: mic not muted - " + problem);
            // Everything after the await touches the form.
            if (IsDisposed) return;      // closed while the rig was answering
        }

        // PTT on while the message plays and back off when it stops. A failure to
        // key is ignored; the file still plays.
        var ptt = Ptt;
        string error = _wav.Play(path, Math.Max(0, dev), on =>
        {
            try { ptt.Set(on); } catch { }
            // The mic mute is restored after the unkey.
            if (!on && muteGen >= 0)
            {
                // The value is copied before the restore is queued.
                int g = muteGen;
                Task.Run(() => _micMute.Restore(rig, g));
            }
        });
        // Without playback no timer is started.
        if (error != null) { lblStatusLeft.Text = error; return; }

        _wavPlaying = $"F{slot + 1} ({label}): playing {Path.GetFileName(path)}";
        lblStatusLeft.Text = _wavPlaying;

        // The count-down is restarted for each message; when it runs out the
        // playback is stopped and the status line cleared.
        if (_wavStop == null)
        {
            _wavStop = new System.Windows.Forms.Timer();
            _wavStop.Tick += (_, _) =>
            {
                _wavStop.Stop();
                _wav?.Stop();
                // The line is cleared only if it still shows this message. A newer status is left
                // alone.
                if (lblStatusLeft.Text == _wavPlaying) lblStatusLeft.Text = "";
            };
        }
        // Stopping first makes the new interval count from now.
        _wavStop.Stop();
        int ms = _wav.PlayoutMs + 40;
        // Never below 40 ms, even when PlayoutMs is zero or negative. A Windows Forms timer
        // interval must be positive.
        _wavStop.Interval = Math.Max(40, ms);
        _wavStop.Start();
    }

    /// <summary>Opens the message editor. A different set chosen there is selected and
    /// remembered; otherwise the set in use is reloaded and the keys laid out again.</summary>
    private void EditEntryMacros()
    {
        _entryMacros ??= LoadRememberedMacroSet();

        using (var dlg = new ShackAssistant.Forms.EntryMacroForm(_entryMacros, _settings))
        {
            var res = dlg.ShowDialog(this);
            // The editor picked a different set.
            if (!dlg.ActiveSet.Equals(_entryMacros.SetName, StringComparison.OrdinalIgnoreCase))
            {
                SelectMacroSet(dlg.ActiveSet);      // fresh keys, restyle, remember
                return;
            }
            // Reloaded whatever the dialog result, so the keys match the set as it now stands.
            _entryMacros = ShackAssistant.Helpers.EntryMacros.Load(_entryMacros.SetName);
            LayoutQsoEntry();
            if (res == DialogResult.OK) lblStatusLeft.Text = "Message keys saved.";
        }
    }


    // -- Remote audio over LAN ---------------------------------------------------

    /// <summary>
    /// Creates the LAN remote audio link and applies its settings.  Problems it
    /// reports are logged and shown on the status line.  A <c>speaker2</c> key left
    /// from older settings is moved to <c>speaker</c> and removed.
    /// </summary>
    private void StartLanRemote()
    {
        string onlySpeaker2 = _settings.Get(LanAudioSection, "speaker2", "").Trim();
        // The old key is removed even when it is present but empty.
        if (onlySpeaker2.Length > 0 ||
            _settings.GetSectionKeys(LanAudioSection).Contains("speaker2"))
        {
            // An existing speaker setting is never overwritten.
            if (_settings.Get(LanAudioSection, "speaker", "").Trim().Length == 0
                && onlySpeaker2.Length > 0)
                _settings.Set(LanAudioSection, "speaker", onlySpeaker2);
            _settings.RemoveKey(LanAudioSection, "speaker2");
            _settings.Save();
        }
        _lanRemote = new ShackAssistant.Helpers.IcomLan.LanRemoteAudio();
        _lanRemote.Problem += why =>
        {
            AppLogger.Hamlib.Warn(why);
            // Only ever surface through the UI thread - this can be raised from
            // another thread, which WinForms will not stand for.
            if (IsHandleCreated)
            {
                // BeginInvoke can throw while the form is closing. That is swallowed.
                try { BeginInvoke(() => lblStatusLeft.Text = why); } catch { /* closing */ }
            }
        };
        ApplyLanRemote();
    }

    private void ApplyLanRemote()
    {
        _lanRemote?.Configure(_settings.Get(LanAudioSection, "speaker", ""),
                              _settings.Get(LanAudioSection, "mic", ""));
        ShowVolume();        // keeps the volume label's path in line with the setting
    }

    /// <summary>
    /// PTT for the mic: keying opens the LAN mic when it is ready and keys the rig
    /// off the UI thread.  Unkeying closes the mic at once and unkeys the rig once
    /// the transmit buffer has had time to drain - unless a newer press has come
    /// in meanwhile, which a generation counter tells.
    /// </summary>
    // The scope's PTT display follows as well.
    private void MicPtt(bool on)
    {
        MicPttCore(on);
        ShowScopePtt();
    }

    private void MicPttCore(bool on)
    {
        var ptt = Ptt;
        // Every accepted press and release bumps the generation. A delayed unkey that finds a
        // different value knows another call came after it.
        int gen = _micGen;
        if (on)
        {
            // Nothing is opened or keyed when the PTT reports it is not ready.
            if (!ptt.IsReady(out string why))
            {
                lblStatusLeft.Text = "PTT: " + why;
                return;
            }
            var lan = _lanRemote;
            // The LAN mic goes live only when it reports ready. The rig is keyed either way.
            bool openMic = lan is { MicReady: true };
            ++_micGen;
            _micPtt = true;
            if (openMic)
                _lanRemote!.Live = true;
            _ = Task.Run(() =>
            {
                try { ptt.Set(true); }
                catch (Exception ex)
                {
                    AppLogger.App.Warn("PTT on failed: " + ex.Message);
                }
            });
            lblStatusLeft.Text = "TX";
        }
        else
        {
            // A release without a press only resets the status line.
            if (!_micPtt)
            {
                lblStatusLeft.Text = "RX";
                return;
            }
            _micPtt = false;
            gen = ++_micGen;
            if (_lanRemote != null)
                _lanRemote.Live = false;
            _ = Task.Run(async () =>
            {
                // The mic is already closed. The rig stays keyed until what was buffered has gone
                // out.
                await Task.Delay(IcomLanLink.TxBufferMs + 60);
                // Any later accepted press or release changes _micGen, so only the newest
                // release ever unkeys.
                if (gen != _micGen) return;     // reasserted - stay keyed
                try { ptt.Set(false); }
                catch (Exception ex)
                {
                    AppLogger.App.Warn("PTT off failed: " + ex.Message);
                    if (IsHandleCreated) try { BeginInvoke(() => lblStatusLeft.Text = "PTT off failed: " + ex.Message); } catch { }
                }
            });
            lblStatusLeft.Text = "RX";
        }
    }
}
