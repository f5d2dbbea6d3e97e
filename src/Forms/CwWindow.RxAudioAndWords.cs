using System.Diagnostics;
using ShackAssistant.Helpers;
using ShackAssistant.Helpers.Audio;
using ShackAssistant.Models;

namespace ShackAssistant.Forms;

public sealed partial class CwWindow : Form
{
    private void BuildAudioTab(TabPage tab)
    {
        var capRx = MakeCenteredLabel("RX level", true);
        var capTx = MakeCenteredLabel("TX drive", true);
        _lblRxLevel = MakeCenteredLabel("", false);
        _lblDrive = MakeCenteredLabel("", false);

        _tbRxLevel = new TrackBar
        {
            Orientation = Orientation.Vertical, TickStyle = TickStyle.Both,
            TickFrequency = 10, Minimum = 0, Maximum = 100, SmallChange = 2, LargeChange = 10, AutoSize = false,
        };
        _tbRxLevel.ValueChanged += (_, _) => ApplyRxLevel();

        // Drive is the WSJT-X steps: attenuation in tenths of a dB, top slot 0 dB,
        // the bottom one off.
        _tbDrive = new TrackBar
        {
            Orientation = Orientation.Vertical, TickStyle = TickStyle.Both,
            TickFrequency = 50, Minimum = 0, Maximum = DriveSteps, SmallChange = 5, LargeChange = 30, Value = 390, AutoSize = false,
        };
        _tbDrive.ValueChanged += (_, _) => UpdateDrive();

        _lblRxNote = new Label { AutoSize = false, ForeColor = SystemColors.GrayText, Font = new Font("Arial", 8F) };

        _barRx = new LevelBar();
        _barTx = new LevelBar();

        var btnSound = new Button
        {
            Text = "More sound settings...",
            Font = new Font("Arial", 8F),
            FlatStyle = FlatStyle.System,
        };
        btnSound.Click += (_, _) =>
        {
            // If control.exe cannot start, the error text goes to the status line.
            try { _ = Process.Start("control.exe", "mmsys.cpl,,0"); }
            catch (Exception ex) { SetStatus(ex.Message); }
        };

        tab.Controls.AddRange(new Control[] { capRx, capTx, _lblRxLevel, _lblDrive, _tbRxLevel, _tbDrive, _barRx, _barTx, _lblRxNote, btnSound });

        void LayoutAudio()
        {
            var w = tab.ClientSize.Width - 12;
            // Each bar takes half the width, but never less than 60 pixels.
            var barW = Math.Max(60, (w - 6) / 2);
            _barRx.Bounds = new Rectangle(6, tab.Padding.Top + 10, barW, 7);
            _barTx.Bounds = new Rectangle(6 + barW + 6, tab.Padding.Top + 10, w - barW - 6, 7);
            _tbRxLevel.Bounds = new Rectangle(6, tab.Padding.Top + 26, barW, 30);
            _tbDrive.Bounds = new Rectangle(6 + barW + 6, tab.Padding.Top + 26, w - barW - 6, 30);
            _lblRxNote.Bounds = new Rectangle(6, tab.Padding.Top + 60, w, 34);
            btnSound.Bounds = new Rectangle(6, tab.Padding.Top + 88, w, 22);
        }

        // Layout is redone on every resize of the tab, and once now for the initial size.
        tab.Resize += (_, _) => LayoutAudio();
        LayoutAudio();
        _tips.Tip(_tbRxLevel, "The Windows recording level of the input device — the same slider as in the sound settings. This is the gain in front of the converter: turning it up here really does bring more signal in.");
        _tips.Tip(btnSound, "Opens Windows' Sound dialog (Control Panel, Sound): playback and recording devices, their levels, formats and enhancements.");
        _tips.Tip(_tbDrive, "How loud the tone leaves the sound card, as attenuation in dB like WSJT-X's Pwr slider: top 0 dB (full), 0.1 dB steps down to -45 dB, the very bottom is Off. Set it so the rig reaches the power you want without the ALC moving — more drive past that point only makes the signal wider.");
        LoadRxLevel();
    }

    /// <summary>
    /// Read the device's own level onto the slider. When the card has no volume of its
    /// own, or one that has been found to do nothing, the control becomes a gain instead,
    /// and says so.
    /// </summary>
    private void LoadRxLevel()
    {
        var device = RxDevice;
        _loadingRx = true;
        // Setting Value would fire ApplyRxLevel, and that would write the level back to the card
        // or settings. _loadingRx keeps that from happening while the slider is being filled in.
        var hasControl = CaptureVolume.TryGet(device, out var was);
        _rxSoft = !hasControl || _settings.GetBool(ModeSection, "rx_soft_gain", false);
        _tbRxLevel.Enabled = true;
        if (_rxSoft)
        {
            // TrackBar throws if Value is outside Minimum to Maximum, so stored or device values
            // are clamped first.
            _tbRxLevel.Value = Math.Clamp(_settings.GetInt(ModeSection, "rx_gain", RxGainUnity), 0, 100);
            _lblRxNote!.Text = (hasControl ? "This card's own level has no effect, so this slider is a gain. " : "No Windows volume for this input, so this slider is a gain. ")
                + "Middle = as received, right = 4x louder.";
        }
        else
        {
            _tbRxLevel.Value = Math.Clamp((int)Math.Round((double)(was * 100f)), 0, 100);
            _lblRxNote!.Text = "Windows recording level of the input device. Changing it here changes it for Windows too.";
        }
        _loadingRx = false;
        _rxLevelNow = _tbRxLevel.Value / 100f;
        ShowRxGain();
        UpdateRxLabel();
        UpdateDrive();
    }

    /// <summary>The software gain a slider value gives: 1 at the middle, four times at the right.</summary>
    private static float RxGainOf(int value) => value > 0 ? (float)Math.Pow(value / (double)RxGainUnity, 2) : 0f;

    /// <summary>What that gain is in decibels, for the label.</summary>
    private static double RxGainDb(int value) => value > 0 ? 40d * Math.Log10(value / (double)RxGainUnity) : double.NegativeInfinity;

    /// <summary>The gain that will apply now, from the slider as it stands.</summary>
    private void ShowRxGain() => _rxGain = _rxSoft ? RxGainOf(_tbRxLevel.Value) : 1f;

    /// <summary>
    /// Gain each block in place, limiting to full scale, and say whether it had to limit.
    /// </summary>
    private bool ApplyRxGain(float[] block)
    {
        var gain = _rxGain;
        // At unity the block is left untouched, and the result never reports clipping.
        if (gain == 1f)
            return false;
        var clipped = false;
        for (var i = 0; i < block.Length; i++)
        {
            var v = block[i] * gain;
            // Each sample is clamped to ±1. For example 0.6 at a gain of 4 becomes 1.0, and that
            // marks the block as clipped.
            if (v > 1f || v < -1f)
            {
                v = v > 0 ? 1f : -1f;
                clipped = true;
            }
            block[i] = v;
        }
        return clipped;
    }

    /// <summary>Apply the RX slider — to the card where there is one, else to the signal.</summary>
    private void ApplyRxLevel()
    {
        if (_loadingRx)
            return;
        if (_rxSoft)
        {
            ShowRxGain();
            _settings.Set(ModeSection, "rx_gain", _tbRxLevel.Value);
            UpdateRxLabel();
            return;
        }
        var wanted = _tbRxLevel.Value / 100f;
        // This must run before _rxLevelNow is updated, so the probe records the level as it was
        // before this change.
        ArmRxProbe(wanted);
        _ = CaptureVolume.TrySet(RxDevice, wanted);
        _rxLevelNow = wanted;
        UpdateRxLabel();
    }

    /// <summary>
    /// Remember the level before the first change since the last check, and check two
    /// seconds after the latest change whether it did anything.
    /// </summary>
    private void ArmRxProbe(float want)
    {
        if (_rxProbeSaid)
            return;
        // Only the first change since the last check records the before-level and peak, so a run
        // of slider moves is judged as one step. Later moves only push the due time back.
        if (_rxProbeDue == default)
        {
            _rxProbeDb = _rxPeakDb;
            // _rxLevelNow below zero stands for "no level known yet", and then the requested level
            // is used instead.
            _rxProbeLevel = _rxLevelNow < 0 ? want : _rxLevelNow;
        }
        _rxProbeDue = DateTime.UtcNow.AddSeconds(2);
    }

    /// <summary>
    /// Say if the last change was real. The card takes a beat to apply it, so this runs
    /// once the probe is due and compares the peak level with the one from before.
    /// </summary>
    private void CheckRxProbe()
    {
        if (_rxProbeSaid || _rxProbeDue == default || DateTime.UtcNow < _rxProbeDue)
            return;
        _rxProbeDue = default;
        // Both levels are floored at 0.01 so a slider at 0 cannot divide by zero. The ratio is
        // then folded to 1 or more, so turning the level down counts the same as turning it up.
        // Going from 25% to 100% gives 4; going from 100% to 25% gives 0.25, which folds to 4.
        double applied = Math.Max(_rxLevelNow, 0.01f) / Math.Max(_rxProbeLevel, 0.01f);
        if (applied < 1)
            applied = 1 / applied;                                  // either way, more or less
        if (applied < 2 || _rxProbeDb < -60 || _rxPeakDb < -60)
            return;                                                 // a small change, or nothing heard at all to check against
        var expected = 20 * Math.Log10(applied);                    // +12 dB for a factor of four
        // For a factor of four the expected change is about 12 dB. If the peak moved by more than
        // a third of that (4 dB), the card is taken to work. A smaller move means the card's level
        // is judged to do nothing.
        if (Math.Abs(_rxPeakDb - _rxProbeDb) > expected / 3)
            return;            // the level followed the change
        // From here on this runs only once. The flag is saved, so later loads start in software
        // gain without probing again.
        _rxProbeSaid = true;
        _settings.Set(ModeSection, "rx_soft_gain", true);
        _settings.Save();
        LoadRxLevel();         // flips the slider over to a gain
        SetStatus("RX level: software gain");
    }

    /// <summary>
    /// In gain mode 0 shows as "off" instead of minus infinity. The format gives one decimal with a
    /// sign, so +6.02 reads "+6 dB".
    /// </summary>
    private void UpdateRxLabel() => _lblRxLevel!.Text = !_tbRxLevel.Enabled ? "n/a" :
        !_rxSoft ? $"{_tbRxLevel.Value}%"
        : _tbRxLevel.Value <= 0 ? "off"
        : $"{RxGainDb(_tbRxLevel.Value):+0.#;-0.#;0} dB";

    /// <summary>
    /// Give the window the width the colour row asks for. Grows only.
    /// </summary>
    private void FitColourRow()
    {
        if (_colourRow == null || _colourRowNeed <= 0)
            return;
        // _colourRowNeed is the row's own width; the rest of the window is added around it.
        var need = _colourRowNeed + (Width - _colourRow.ClientSize.Width);
        // Never wider than the screen.
        var workWidth = Screen.FromControl(this).WorkingArea.Width;
        need = Math.Min(need, workWidth);
        // MinimumSize and Width are only ever raised here, never lowered.
        if (MinimumSize.Width < need)
            MinimumSize = new Size(need, MinimumSize.Height);
        if (Width < need)
            Width = need;
    }

    /// <summary>
    /// Hold the Add Log column at QuickLogWidth, plus the scroll bar when the panel shows one.
    /// </summary>
    private void FitQuickLogColumn()
    {
        if (_qlHost == null)
            return;
        var bar = _quickLog.VerticalBarShown ? SystemInformation.GetVerticalScrollBarWidthForDpi(DeviceDpi) : 0;
        var want = LogicalToDeviceUnits(QuickLogWidth) + bar;
        // The width is set only when it differs, so no layout pass starts when nothing changed.
        if (_qlHost.Width != want)
            _qlHost.Width = want;
    }

    // -------------------------------------------------------------------------
    // The Add Log tab
    // -------------------------------------------------------------------------
    /// <summary>
    /// The Add Log column: the log entry panel and the Audio tab.
    /// </summary>
    private Panel BuildQuickLog()
    {
        var host = new Panel { Dock = DockStyle.Left, Width = QuickLogWidth, Padding = new Padding(4, 1, 4, 2) };
        _qlHost = host;

        // Add Log and Audio as two tabs in this column.
        var nb = new TabControl { Dock = DockStyle.Fill };
        var addLog = new TabPage("Add Log") { UseVisualStyleBackColor = true, Padding = new Padding(2) };
        var audio = new TabPage("Audio") { UseVisualStyleBackColor = true, Padding = new Padding(2) };
        nb.TabPages.AddRange(new[] { addLog, audio });
        _logNb = nb;

        _tabLog = addLog;
        BuildAudioTab(audio);
        host.Controls.Add(nb);

        _quickLog = new QuickLogPanel
        {
            Dock = DockStyle.Fill,
            QrzLookup = _qrzLookup,
            LogQso = _logQso == null ? null : LogEntry,
            BandInfo = _bandInfo,
            Status = SetStatus,
            DefaultMode = "CW",
            Logged = () => _txtSend.Focus(),
        };
        // This also stores the rendered exchange in _qExSAuto each time the panel asks for it.
        _quickLog.ContestExchange = () => ContestOn ? (_qExSAuto = _contest.RenderedFor(_qBand.Text)) : null;
        _quickLog.ContestOn = () => ContestOn;
        _quickLog.SectionValues = () => ContestOn ? _contest?.Sections?.Values : null;
        _quickLog.EntryChanged = () =>
        {
            if (Mirror == null)
                return;
            var (call, comment, band, roam) = _quickLog.CurrentEntry();
            Mirror(call, comment, band, roam);
        };
        addLog.Controls.Add(_quickLog);

        _qCall = _quickLog.CallBox;
        _qName = _quickLog.NameBox;
        _qLocator = _quickLog.LocatorBox;
        _qFreq = _quickLog.FreqBox;
        _qBand = _quickLog.BandBox;
        _qMode = _quickLog.ModeBox;
        _qRstS = _quickLog.RstSentBox;
        _qRstR = _quickLog.RstRcvdBox;
        _qExS = _quickLog.ExchSentBox;
        _qExR = _quickLog.ExchRcvdBox;
        _qComment = _quickLog.CommentBox;
        _qInfo = _quickLog.InfoLabel;
        _qLog = _quickLog.LogButton;
        // The callsign box's normal colour is taken before any dupe highlight can change it.
        _qCallNormalBack = _qCall.BackColor;

        // What is known of a call already worked fills in, and the dupe warning when it
        // has been worked on this band.
        _qCall.TextChanged += (_, _) => { UpdateContestDupe(); ApplyCallHistory(); };
        _qCall.Leave += (_, _) => ReserveSerial();
        _qBand.TextChanged += (_, _) => UpdateContestDupe();
        _qClear = _quickLog.ClearButton;
        return host;
    }

    /// <summary>Speed follows the station being worked, once they have settled to a pace.</summary>
    private void MatchRxSpeed()
    {
        var wpm = _decoder?.SteadyWpm ?? 0;
        if (wpm <= 0)
            return;
        // Clamped to the WPM slider's range because setting Value outside it throws. A decoder
        // with no steady speed, or none at all, leaves the speed alone.
        var target = (int)Math.Clamp(Math.Round(wpm), _tbWpm.Minimum, _tbWpm.Maximum);
        _tbWpm.Value = target;
        SetStatus($"TX {target} WPM");
    }

    /// <summary>The About box.</summary>
    private void ShowAbout()
    {
        using var about = new AboutForm("v1.0.807");
        _ = about.ShowDialog(this);
    }

    /// <summary>
    /// Put a call into the log's callsign box, the way Add Log and the decode window
    /// take one, and look it up.
    /// </summary>
    private void TakeCallsign(string word)
    {
        // All white space inside the word is removed, so "DL 1 ABC" becomes "DL1ABC".
        var call = new string([.. word.Where(c => !char.IsWhiteSpace(c))]).ToUpperInvariant();
        _qCall.Text = CwCallsign.TrimEnds(call);
        QuickLogLookup();
        SetStatus("Callsign: " + _qCall.Text);
    }

    internal void SetCallsignFromSpot(string call)
    {
        if (string.IsNullOrWhiteSpace(call))
            return;
        TakeCallsign(call);
    }

    /// <summary>
    /// Right-click on a word in the decode window.
    /// </summary>
    private ContextMenuStrip BuildWordMenu()
    {
        var ctx = new ContextMenuStrip();
        var noCall = new ToolStripMenuItem("Callsign") { Enabled = false };
        ctx.Items.Add(noCall);

        ToolStripMenuItem Plain(string text, Action<string> set)
        {
            var item = new ToolStripMenuItem(text);
            item.Click += (_, _) =>
            {
                if (_clickedWord.Length > 0)
                    set(_clickedWord);
            };
            _ = ctx.Items.Add(item);
            return item;
        }

        _ = Plain("Name", w => _qName.Text = w);
        _ = Plain("Locator", w => _qLocator.Text = w);
        _ = ctx.Items.Add(new ToolStripSeparator());
        _ = Plain("Received (RST)", w => _qRstR.Text = ReportOf(w));
        _ = Plain("Sent (RST)", w => _qRstS.Text = ReportOf(w));
        var miRcvdExch = Plain("Rcvd Exch", w => _qExR.Text = ContestField(w));
        var miSentExch = Plain("Sent Exch", w => AdoptOwnExchange(ContestField(w)));
        _ = ctx.Items.Add(new ToolStripSeparator());
        _ = Plain("Comment", w => _qComment.Text = w);
        _ = ctx.Items.Add(new ToolStripSeparator());
        _ = ctx.Items.Add("Copy", null, (_, _) =>
        {
            // Clipboard.SetText throws on an empty string, so nothing is copied when no word was
            // clicked.
            if (_clickedWord.Length > 0)
                Clipboard.SetText(_clickedWord);
        });
        _ = ctx.Items.Add("Add to DX Cluster alerts", null, (_, _) =>
        {
            if (_clickedWord.Length == 0) return;
            _addAlert?.Invoke(_clickedWord);
            SetStatus($"Alert added for {_clickedWord}");
        });
        _ = ctx.Items.Add(new ToolStripSeparator());
        _ = ctx.Items.Add("Open QRZ page", null, (_, _) =>
            OpenUrl($"https://www.qrz.com/db/{Uri.EscapeDataString(_clickedWord)}"));
        ctx.Opening += (_, _) =>
        {
            // Each reading of the clicked word that could be a callsign, to take as the call.
            noCall.DropDownItems.Clear();
            // The submenu is rebuilt on every opening from the candidates of the last right-click.
            // With none, the Callsign item is disabled.
            if (_clickedWord.Length > 0 && _callCandidates != null)
            {
                foreach (var call in _callCandidates)
                    _ = noCall.DropDownItems.Add(call, null, (_, _) => TakeCallsign(call));
            }
            noCall.Enabled = noCall.DropDownItems.Count > 0;
            miRcvdExch.Visible = ContestOn;
            miSentExch.Visible = ContestOn;
        };
        return ctx;
    }

    /// <summary>Whether the decoder marked this token as a symbol it could not resolve.</summary>
    private static bool IsUnresolved(string token) => CwDecoder.IsUnresolvedSymbol(token);

    /// <summary>
    /// Readings of the clicked word that could be a callsign, shortest first: the word
    /// itself, cut at a stray digit or at a report, joined with a neighbouring word on the
    /// same side, split where the word memory knows one half, and either side of a slash.
    /// </summary>
    private List<string> CallCandidates(string text, int a, int b, Func<int, bool>? mine = null)
    {
        var found = new List<string>();

        void Offer(string candidate)
        {
            // Every candidate is trimmed, uppercased and end-trimmed before testing. The duplicate
            // check then compares like with like.
            candidate = CwCallsign.TrimEnds(candidate.Trim().ToUpperInvariant());
            if (CwCallsign.CarriesReport(candidate) || !CwCallsign.LooksReal(candidate))
                return;
            if (CwCallsign.IsShaped(candidate) && !found.Contains(candidate))
                found.Add(candidate);
        }

        bool Mine(int i) => mine?.Invoke(i) ?? false;
        bool SameSide(int i) => Mine(i) == Mine(a);
        static bool Gap(char c) => c is ' ' or '\r' or '\n' or '<' or '>';

        // a and b are inclusive indices of the clicked word.
        var word = text.Substring(a, b - a + 1);
        var upper = word.Trim().ToUpperInvariant();
        Offer(word);
        var upToStray = CwCallsign.UpToStrayDigit(upper);
        if (upToStray.Length > 0)
            Offer(upToStray);
        var (beforeReport, _, afterReport) = CwCallsign.SplitOnReport(upper);
        if (beforeReport.Length > 0)
            Offer(beforeReport);
        if (afterReport.Length > 0)
            Offer(afterReport);

        // In RTTY, or with call fixing unchecked, only the word and its cuts are offered.
        // Figure-shift readings are tried only when nothing else came out.
        if (_rttyMode || !_chkCallFix.Checked)
        {
            // A word read in the wrong shift: its letters taken as figures and back.
            if (_rttyMode && found.Count == 0 && !upper.All(char.IsDigit))
            {
                foreach (var reading in FigsReadings(upper))
                    Offer(reading);
            }
            return found;
        }

        // The next word, when it was sent by the same side.
        if (b + 2 < text.Length && text[b + 1] == ' ' && SameSide(b + 2))
        {
            var start = b + 2;
            var end = start;
            while (end < text.Length - 1 && !Gap(text[end + 1]) && SameSide(end + 1))
                end++;
            var next = text.Substring(start, end - start + 1);
            if (JoinableNeighbour(next) && JoinableNeighbour(word))
                Offer(word + next);
        }

        // The word before.
        if (a - 2 >= 0 && text[a - 1] == ' ')
        {
            var end = a - 2;
            var start = end;
            while (start > 0 && !Gap(text[start - 1]))
                start--;
            var previous = text.Substring(start, end - start + 1);
            if (JoinableNeighbour(previous) && JoinableNeighbour(word))
                Offer(previous + word);
        }

        // Only the first six splits are tried. A half is offered when it has been seen before, or
        // when the other half is a standard word.
        foreach (var (left, right, _) in _words.Splits(upper).Take(6))
        {
            if (_words.TimesSeen(left) > 0 || CwWordMemory.Standard.Contains(right))
                Offer(left);
            if (_words.TimesSeen(right) > 0 || CwWordMemory.Standard.Contains(left))
                Offer(right);
        }

        // The loop works on a copy, because Offer adds to found while it runs.
        foreach (var call in found.ToArray())
        {
            var slash = call.IndexOf('/');
            if (slash > 0)
            {
                Offer(call[..slash]);
                Offer(call[(slash + 1)..]);
            }
        }

        // Shortest first, so the plainest reading heads the menu.
        found.Sort((x, y) => x.Length.CompareTo(y.Length));
        return found;
    }

    /// <summary>
    /// Every way a word could read with its digits and slashes taken as the letters on the
    /// same keys, leaving out the word as it stands. Gives up past 256 readings.
    /// </summary>
    private static IEnumerable<string> FigsReadings(string word)
    {
        var options = new List<string>();
        long total = 1;
        foreach (var c in word)
        {
            var letter = BaudotCodec.LetterForFigure(c);
            if (char.IsAsciiLetter(c) || letter == null)
            {
                options.Add(c.ToString());
            }
            else if (char.IsAsciiDigit(c) || c == '/')
            {
                options.Add($"{c}{letter}");
                total *= 2;
            }
            else
            {
                // A character with a letter but no figure role is always replaced by that letter.
                // So even reading 0 can differ from the word.
                options.Add(letter.Value.ToString());
            }
            // Each digit or slash doubles the count, so the cap allows up to eight of them. The
            // check sits inside the loop, so a ninth makes the method yield nothing at all, not
            // even partial readings.
            if (total > 256)
                yield break;
        }

        var buf = new char[options.Count];
        // Each bit of n chooses, for one ambiguous character in turn, either the character as it
        // stands (bit 0) or its letter (bit 1). Two digits give four readings, and the one equal
        // to the word is dropped.
        for (long n = 0; n < total; n++)
        {
            var bits = n;
            for (var i = 0; i < options.Count; i++)
            {
                var option = options[i];
                if (option.Length == 1)
                {
                    buf[i] = option[0];
                }
                else
                {
                    buf[i] = option[(int)(bits % 2)];
                    bits /= 2;
                }
            }
            var reading = new string(buf);
            if (reading != word)
                yield return reading;
        }
    }

    /// <summary>Whether a word may be joined to the one clicked: not a glue word, not just digits.</summary>
    private static bool JoinableNeighbour(string w) => w.Length >= 2 && !GlueWords.Contains(w) && !w.All(char.IsDigit);

    /// <summary>Called on mouse move over the decode pane.</summary>
    private void Decoded_MouseMove(object? sender, MouseEventArgs e)
    {
        if (e.Button != MouseButtons.None)
            return;                                      // a drag selects; the word under it is not the one to show

        if (!OverClickableWord(e.Location))
        {
            _hoverIdx = -1;
            HideWordTip();
            return;
        }
        var idx = _txtDecoded.GetCharIndexFromPosition(e.Location);
        _wordTipAt = e.Location;                         // where the card is to sit once it is shown
        // The card position follows the mouse, but the card restarts only when the character under
        // the pointer changes.
        if (idx == _hoverIdx)
            return;

        _hoverIdx = idx;
        UpdateWordTip(e.Location);
    }

    /// <summary>
    /// What the card should say at a point, computed the same way for the settle and for
    /// the check that it is still true — so the two can only ever agree.
    /// </summary>
    private string WordTipFor(Point pt)
    {
        if (!OverClickableWord(pt))
            return "";
        var text = _txtDecoded.Text;
        var idx = _txtDecoded.GetCharIndexFromPosition(pt);
        // Selection is read here, before the echo probe starts selecting single characters.
        var selStart = _txtDecoded.SelectionStart;            // the drag's
        var selLen = _txtDecoded.SelectionLength;
        var selText = _txtDecoded.SelectedText;
        return WordAt(text, idx, EchoProbe(), out int a, out int b)
            ? ClickedWord(text, idx, a, b, selStart, selLen, selText)
            : "";
    }

    private void UpdateWordTip(Point pt)
    {
        _wordTipAt = pt;
        var word = WordTipFor(pt);
        if (word.Length == 0)
        {
            HideWordTip();
            return;
        }
        // The same text as already pending or shown keeps its timer running rather than restarting
        // the delay.
        if (word == _wordTipText)
            return;                                      // already showing it; nothing to restart

        HideWordTip();
        _wordTipText = word;
        _wordTipWait.Start();
    }

    private void ShowWordTip()
    {
        // ToolTip.Show needs the text box's handle, so nothing is shown before it exists.
        if (_wordTipText.Length == 0 || !_txtDecoded.IsHandleCreated)
            return;
        _wordTip.Show(_wordTipText, _txtDecoded, _wordTipAt.X + 16, _wordTipAt.Y + 20, 5000);
    }

    private void HideWordTip()
    {
        // The timer is stopped even when nothing is shown, so a pending card cannot appear after
        // leaving the word.
        _wordTipWait.Stop();
        if (_wordTipText.Length == 0)
            return;
        _wordTipText = "";
        if (_txtDecoded.IsHandleCreated)
            _wordTip.Hide(_txtDecoded);
    }

    private bool OverClickableWord(Point pt)
    {
        var textLength = _txtDecoded.TextLength;
        if (textLength == 0)
            return false;

        // The empty space below the last line belongs to the last character, so the point
        // is checked against that character's own box.
        var idx = _txtDecoded.GetCharIndexFromPosition(pt);
        if (idx < 0 || idx >= textLength)
            return false;

        var at = _txtDecoded.GetPositionFromCharIndex(idx);
        if (pt.Y < at.Y || pt.Y >= at.Y + _txtDecoded.Font.Height)
            return false;
        if (pt.X < at.X || pt.X >= at.X + CharWidth(idx, at))
            return false;
        return !WordBoundary(_txtDecoded.GetCharFromPosition(pt));
    }

    /// <summary>
    /// The width of one character here, for the hit test. Most fonts are not fixed width, so
    /// this asks the next character's position where it can and measures one otherwise.
    /// </summary>
    private int CharWidth(int idx, Point p)
    {
        // The next character's position gives the exact width, but only when it is on the same
        // line and further right. Otherwise the measured width of "n" is used, and it is cached in
        // _charWidth.
        if (idx + 1 < _txtDecoded.TextLength)
        {
            var next = _txtDecoded.GetPositionFromCharIndex(idx + 1);
            if (next.Y == p.Y && next.X > p.X)
                return next.X - p.X;
        }
        return _charWidth > 0
            ? _charWidth
            : _charWidth = Math.Max(1, TextRenderer.MeasureText("n", _txtDecoded.Font, new(int.MaxValue, int.MaxValue), TextFormatFlags.NoPadding).Width);
    }

    private void Decoded_MouseDown(object? sender, MouseEventArgs e)
    {
        HideWordTip();
        if (e.Button != MouseButtons.Right)
            return;

        var idx = _txtDecoded.GetCharIndexFromPosition(e.Location);
        var text = _txtDecoded.Text;
        // These are captured before EchoProbe and WordAt run, because the probe moves the
        // selection while it reads colours.
        var selStart = _txtDecoded.SelectionStart;   // a selection the click is in
        var selLen = _txtDecoded.SelectionLength;   // is what the menu acts on
        var selText = _txtDecoded.SelectedText;
        var mine = EchoProbe();
        if (!WordAt(text, idx, mine, out var a, out var b))
        {
            _clickedWord = "";
            return;
        }
        _clickedWord = ClickedWord(text, idx, a, b, selStart, selLen, selText);
        if (selLen > 0 && idx >= selStart && idx < selStart + selLen)
        {
            // keep the selection the drag made
        }
        else
        {
            _txtDecoded.Select(a, b - a + 1);
        }
        _callCandidates = CallCandidates(text, a, b, mine);
    }

    /// <summary>What a right-click acts on: the selection if the click was in it, else the word.</summary>
    private static string ClickedWord(string text, int idx, int a, int b, int selStart, int selLen, string selText)
    {
        // A selection counts only when the click falls inside it. Otherwise the word is used
        // without its surrounding punctuation.
        if (selLen > 0 && idx >= selStart && idx < selStart + selLen)
            return selText.Trim();
        return text[a..(b + 1)].Trim().Trim('.', ',', ':', ';', '?', '!');
    }

    /// <summary>What ends a word: white space, a dash or an angle bracket.</summary>
    private static bool WordBoundary(char c) => char.IsWhiteSpace(c) || c is '-' or '<' or '>';

    /// <summary>
    /// Which word the click is on: the run of characters around it up to a word boundary
    /// or to where who is speaking changes.
    /// </summary>
    private static bool WordAt(string text, int idx, Func<int, bool>? mine, out int a, out int b)
    {
        a = b = 0;
        if (text.Length == 0)
            return false;
        // The index is clamped because a point past the end of the text can still map to an index.
        // A boundary character under the click means there is no word.
        idx = Math.Clamp(idx, 0, text.Length - 1);
        if (WordBoundary(text[idx]))
            return false;

        bool here = mine?.Invoke(idx) ?? false;
        // The edge is the end of the word, and it also falls where who is speaking changes.
        bool Edge(int i, char c) => WordBoundary(c) || (mine?.Invoke(i) ?? false) != here;

        a = b = idx;
        while (a > 0 && !Edge(a - 1, text[a - 1])) a--;
        while (b < text.Length - 1 && !Edge(b + 1, text[b + 1])) b++;
        return true;
    }

    /// <summary>Mine, judged by the colour each character was written in, looked up once.</summary>
    private Func<int, bool> EchoProbe()
    {
        // The cache lasts only as long as this probe. Each lookup briefly selects one character to
        // read its colour, so caching keeps a word scan from selecting the same character twice.
        var seen = new Dictionary<int, bool>();
        int echo = _colours.SentEcho.ToArgb();
        return i =>
        {
            if (i < 0 || i >= _txtDecoded.TextLength)
                return false;
            if (seen.TryGetValue(i, out var known))
                return known;
            var start = _txtDecoded.SelectionStart;
            var len = _txtDecoded.SelectionLength;
            bool hit = false;
            // The old selection is put back inside KeepingTheView, so a hover or click leaves
            // neither the selection nor the scroll position changed.
            KeepingTheView(() =>
            {
                _txtDecoded.Select(i, 1);
                hit = _txtDecoded.SelectionColor.ToArgb() == echo;
                _txtDecoded.Select(start, len);
            });
            seen[i] = hit;
            return hit;
        };
    }

    private void Decoded_DoubleClick(object? sender, MouseEventArgs e)
    {
        if (e.Button != MouseButtons.Left)
            return;
        var text = _txtDecoded.Text;
        var idx = _txtDecoded.GetCharIndexFromPosition(e.Location);
        if (!WordAt(text, idx, EchoProbe(), out var a, out var b))
            return;
        _txtDecoded.Select(a, b - a + 1);
        var word = text[a..(b + 1)].Trim().Trim('.', ',', ':', ';', '?', '!');
        if (word.Length == 0)
            return;
        TakeCallsign(word);
    }

    private void OpenUrl(string url)
    {
        // Nothing opens when no word was clicked. Launch errors go to the status line instead of
        // being thrown.
        if (_clickedWord.Length == 0)
            return;
        try
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true })?.Dispose();
        }
        catch (Exception ex) { SetStatus(ex.Message); }
    }
}
