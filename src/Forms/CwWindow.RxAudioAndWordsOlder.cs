using System.Diagnostics;
using System.Drawing;
using ShackAssistant.Helpers;
using ShackAssistant.Helpers.Audio;
using ShackAssistant.Models;
using Timer = System.Windows.Forms.Timer;

namespace ShackAssistant.Forms;

public sealed partial class CwWindow : Form
{
    float _rxGain = 1f;
    float _rxLevelNow = -1f;  // what we last asked for; -1 before there is a reading
    bool _rxSoft;              // no control, or it does not reach our reading - scale here instead
    bool _loadingRx;
    DateTime _rxProbeDue;     // when the check on the control's reach is due
    float _rxProbeDb = -120f; // the level before we moved it
    float _rxProbeLevel = -1f;
    bool _rxProbeSaid;        // one answer per run

    /// <summary>
    /// The audio tab: the receive level and the transmit drive. The receive level is the Windows
    /// recording level of the input device, the gain in front of the converter, so turning it up
    /// brings more signal in; where the card has no such control, a software gain stands in.
    /// </summary>
    void BuildAudioTab(TabPage tab)
    {
        var capRx = Axis("RX level", true);
        var capTx = Axis("TX drive", true);

        _lblRxLevel = Axis("", false);
        _lblDrive = Axis("", false);

        _tbRxLevel = new TrackBar
        {
            Orientation = Orientation.Vertical,
            TickStyle = TickStyle.Both,
            TickFrequency = 10,
            Minimum = 0,
            Maximum = 100,
            SmallChange = 2,
            LargeChange = 10,
            AutoSize = false
        };
        _tbRxLevel.ValueChanged += (_, _) => ApplyRxLevel();

        _tbDrive = new TrackBar
        {
            Orientation = Orientation.Vertical,
            TickStyle = TickStyle.Both,
            TickFrequency = 10,
            Minimum = 5,
            Maximum = 100,
            SmallChange = 5,
            LargeChange = 10,
            Value = RxGainUnity,
            AutoSize = false
        };
        _tbDrive.ValueChanged += (_, _) => UpdateDrive();

        _lblRxNote = new Label
        {
            AutoSize = false,
            ForeColor = SystemColors.GrayText,
            Font = new Font("Arial", 8f)
        };

        _barRx = new LevelBar();
        _barTx = new LevelBar();

        var btnSound = new Button
        {
            // Windows' own sound dialog, where the input and output devices, their levels
            // and any enhancement live.
            Text = "More sound settings...",
            Font = new Font("Arial", 8f),
            FlatStyle = FlatStyle.System
        };
        btnSound.Click += (_, _) => OpenSoundSettings();

        tab.Controls.AddRange(new Control[]
        {
            capRx, capTx, _lblRxLevel, _lblDrive, _tbRxLevel, _tbDrive,
            _barRx, _barTx, _lblRxNote, btnSound
        });
        tab.Resize += (_, _) => SizeAudioTab(tab);
        SizeAudioTab(tab);

        _tips.Tip(_tbRxLevel, "The Windows recording level of the input device — the same slider as in the sound settings. This is the gain in front of the converter: turning it up here really does bring more signal in.");
        _tips.Tip(btnSound, "Opens Windows' Sound dialog (Control Panel, Sound): playback and recording devices, their levels, formats and enhancements.");
        _tips.Tip(_tbDrive, "How loud the keyed tone leaves the sound card. Set it so the rig reaches the power you want without the ALC moving — more drive past that point only makes the signal wider.");

        LoadRxLevel();
    }

    void LoadRxLevel()
    {
        // Every modem has a section of its own, so the choice of software gain is kept per mode.
        var device = RxDevice;
        // Setting the slider Value below raises ValueChanged; this flag makes ApplyRxLevel ignore
        // those so loading neither writes the saved gain nor moves the Windows level.
        _loadingRx = true;
        var hasControl = CaptureVolume.TryGet(device, out var level);
        // Software gain is used when there is no control at all, or when this mode was earlier
        // found to have one that does not reach the audio.
        _rxSoft = !hasControl || _settings.GetBool(ModeSection, "rx_soft_gain", false);
        _tbRxLevel.Enabled = true;

        if (_rxSoft)
        {
            // The saved gain is clamped because the settings file may hold any number and the
            // slider throws outside 0 to 100.
            _tbRxLevel.Value = Math.Clamp(_settings.GetInt(ModeSection, "rx_gain", RxGainUnity), 0, 100);
            _lblRxNote.Text = (hasControl
                                  ? "This card's own level does not reach its audio, so this is a gain here instead. "
                                  : "This input has no volume control in Windows, so this is a gain here instead. ")
                              + "Shut is silence, halfway is the signal as it arrived, wide open is "
                              + "four times as loud. It scales what comes in, which is worth doing to the "
                              + "picture and the meters - but it cannot make a weak signal any better than "
                              + "it arrived. For that, set the level where the sound is made.";
        }
        else
        {
            // The Windows level is a fraction from 0 to 1; 0.734 becomes 73 on the slider.
            _tbRxLevel.Value = Math.Clamp((int)Math.Round(level * 100), 0, 100);
            _lblRxNote.Text = "Windows recording level of the input device. Changing it here changes it for Windows too.";
        }

        _loadingRx = false;
        // Records the starting level that ArmRxProbe compares against, replacing the -1 that means
        // no reading yet.
        _rxLevelNow = _tbRxLevel.Value / 100f;
        ShowRxGain();
        UpdateRxLabel();
        UpdateDrive();
    }

    // Shut is shut; halfway is unity gain.
    static float RxGainOf(int value) => value <= 0 ? 0f : (float)Math.Pow(value / 50.0, 2);
    /// <summary>
    /// The dB figure matches RxGainOf as 20*log10 of the squared ratio, so 40*log10(value/50): 100
    /// reads +12 dB, 25 reads -12 dB, 50 reads 0.
    /// </summary>
    static double RxGainDb(int value) => value <= 0 ? double.NegativeInfinity : 40 * Math.Log10(value / 50.0);

    void ShowRxGain()
    {
        if (_rxSoft)
        {
            _rxGain = RxGainOf(_tbRxLevel.Value);
        }
        else
            _rxGain = 1f;
    }

    /// <summary>
    /// Scales the samples by the software gain, cutting off at full scale.
    /// </summary>
    /// <returns>True when anything had to be cut off.</returns>
    bool ApplyRxGain(float[] block)
    {
        var gain = _rxGain;
        // At unity the block is left untouched and nothing counts as clipped; with hardware level
        // control the gain is always 1.
        if (gain == 1f) return false;

        var clipped = false;
        for (var i = 0; i < block.Length; i++)
        {
            var sample = block[i] * gain;
            // Samples are kept in the -1 to 1 full-scale range; anything past it is held at the
            // limit, and the return value reports that it happened.
            if (sample > 1f || sample < -1f)
            {
                sample = sample > 0 ? 1f : -1f;
                clipped = true;
            }

            block[i] = sample;
        }

        return clipped;
    }

    void ApplyRxLevel()
    {
        if (_loadingRx) return;

        if (_rxSoft)
        {
            ShowRxGain();
            _settings.Set(ModeSection, "rx_gain", _tbRxLevel.Value);
            UpdateRxLabel();
            return;
        }

        // The slider percent becomes the fraction CaptureVolume takes: 45 becomes 0.45.
        var want = _tbRxLevel.Value / 100f;
        // Armed before the level is set, so the recorded starting peak is the one from before this
        // move.
        ArmRxProbe(want);

        CaptureVolume.TrySet(RxDevice, want);
        _rxLevelNow = want;
        UpdateRxLabel();
    }

    /// <summary>
    /// Remembers the peak and the level from before the control was first moved, and sets the
    /// check on whether the signal followed it for two seconds after the last move.
    /// </summary>
    void ArmRxProbe(float want)
    {
        if (_rxProbeSaid) return;

        // Only the first move of a run of moves records the starting point; later moves within two
        // seconds only push the deadline back, so the check compares against the level before the
        // whole run.
        if (_rxProbeDue == default)
        {
            _rxProbeDb = _rxPeakDb;
            // Before there has been a reading, the value being asked for stands in for the
            // previous level.
            _rxProbeLevel = _rxLevelNow < 0 ? want : _rxLevelNow;
        }

        _rxProbeDue = DateTime.UtcNow.AddSeconds(2);
    }

    void CheckRxProbe()
    {
        if (_rxProbeSaid || _rxProbeDue == default || DateTime.UtcNow < _rxProbeDue) return;

        // Cleared before the tests below, so a check that returns early is not repeated; the next
        // slider move arms a fresh one.
        _rxProbeDue = default;
        // The ratio is taken between the level before the first move and the level now, each
        // floored at 0.01 so a slider at zero cannot divide by zero. Example: from 0.30 to 0.90
        // gives 3.
        double wanted = Math.Max(_rxLevelNow, 0.01f) / Math.Max(_rxProbeLevel, 0.01f);
        // A move down counts the same as a move up, so the ratio is always 1 or more: 0.80 to 0.20
        // gives 4.
        if (wanted < 1) wanted = 1 / wanted;

        // Need a signal to measure, and to have asked for enough of a change that the answer
        // can be trusted either way.
        if (wanted < 2 || _rxProbeDb < -60 || _rxPeakDb < -60) return;

        // An asked-for ratio of 3 is about 9.5 dB, so a peak that moved by less than about 3.2 dB
        // counts as the control not reaching the signal.
        var wantedDb = 20 * Math.Log10(wanted);

        // A peak that moved by more than a third of the change asked for means the control
        // reaches the signal.
        if (Math.Abs(_rxPeakDb - _rxProbeDb) > wantedDb / 3) return;

        // Set before LoadRxLevel so that reloading, which can move the slider, cannot arm another
        // check; the software gain is then only answered for once per run.
        _rxProbeSaid = true;
        // Saved at once so the switch to software gain holds for this mode on the next start as
        // well.
        _settings.Set(ModeSection, "rx_soft_gain", true);
        _settings.Save();

        LoadRxLevel();
        SetStatus("RX level: software gain");
    }

    void UpdateRxLabel()
    {
        _lblRxLevel.Text = !_tbRxLevel.Enabled ? "n/a"
                         : !_rxSoft ? $"{_tbRxLevel.Value}%"
                         : _tbRxLevel.Value <= 0 ? "off"
                         : $"{RxGainDb(_tbRxLevel.Value):+0.#;-0.#;0} dB";
    }

    /// <summary>
    /// The QSO logging box for this mode, on a tab beside the audio levels.
    /// </summary>
    Panel BuildQuickLog()
    {
        var host = new Panel { Dock = DockStyle.Right, Width = 252, Padding = new Padding(4, 1, 4, 2) };

        // The logging box takes the first tab, the audio levels the second.
        var tabs = new TabControl { Dock = DockStyle.Fill };
        var logTab = new TabPage("Add Log") { UseVisualStyleBackColor = true, Padding = new Padding(2) };
        var audioTab = new TabPage("Audio") { UseVisualStyleBackColor = true, Padding = new Padding(2) };
        tabs.TabPages.AddRange(new[] { logTab, audioTab });
        BuildAudioTab(audioTab);
        host.Controls.Add(tabs);

        _quickLog = new QuickLogPanel
        {
            Dock = DockStyle.Fill,
            QrzLookup = _qrzLookup,
            LogQso = _logQso == null ? null : entry =>
            {
                // Carry a contest on the entry, and count it only once the QSO is in.
                var invalid = ContestEntryProblem(entry);
                if (invalid != null) return invalid;
                var name = _contest?.Name;
                // The contest name is only carried when one is set and not empty.
                if (name is { Length: > 0 }) entry = entry with { Contest = name };

                // The named values of the exchange travel in the entry.
                if (_contest?.On == true)
                {
                    var fields = _quickLog.NamedValues;
                    var received = ContestState.MainRcvFeeds(_contest.Current);
                    if (received.Length > 0)
                        fields.Add((received, _quickLog.ExchRcvdBox.Text.Trim()));
                    if (fields.Count > 0) entry = entry with { Named = fields };
                }
                var result = _logQso(entry);
                // A null result means the entry went in; only then does the contest count move on.
                if (result == null) OnContestLogged();
                return result;
            },
            BandInfo = _bandInfo,
            Status = SetStatus,
            DefaultMode = "CW",
            Logged = () => _txtSend.Focus()
        };

        // The rendered exchange is also kept in _qExSAuto as a side effect of the assignment.
        _quickLog.ContestExchange = () => ContestOn ? _qExSAuto = _contest.RenderedFor(_qBand.Text) : null;
        _quickLog.ContestOn = () => ContestOn;
        _quickLog.SectionValues = () => ContestOn ? _contest?.Sections?.Values : null;
        _quickLog.EntryChanged = () =>
        {
            if (Mirror == null) return;
            var (fields, adif, header, named) = _quickLog.CurrentEntry();
            Mirror(fields, adif, header, named);
        };

        logTab.Controls.Add(_quickLog);

        // The rest of the window talks to these boxes under the names it always used.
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
        _qCallNormalBack = _qCall.BackColor;
        // Both the dupe check and the call history follow every edit of the callsign.
        _qCall.TextChanged += (_, _) => { UpdateContestDupe(); ApplyCallHistory(); };
        _qCall.Leave += (_, _) => ReserveSerial();
        _qBand.TextChanged += (_, _) => UpdateContestDupe();

        _qClear = _quickLog.ClearButton;
        return host;
    }

    /// <summary>
    /// Turns the speed the far end has actually been using into the send speed, clamped to what
    /// the slider can express, and says so - so setting the pace is one click rather than
    /// reading a number off the decode and typing it in.
    /// </summary>
    void MatchRxSpeed()
    {
        var rx = _decoder?.SteadyWpm ?? 0;
        if (rx <= 0) return;

        // Rounded and clamped to the slider range so the assignment cannot throw: a steady 52.6
        // WPM on a slider capped lower is set to the cap.
        var wpm = (int)Math.Clamp(Math.Round(rx), _tbWpm.Minimum, _tbWpm.Maximum);
        _tbWpm.Value = wpm;
        SetStatus($"TX {wpm} WPM");
    }

    void ShowAbout()
    {
        const string version = "v1.0.455";
        using var dlg = new AboutForm(version);
        dlg.ShowDialog(this);
    }
    
    /// <summary>
    /// Takes the callsign into the QSO - the one the operator named, or the one picked out of
    /// the decoded text - and looks it up there and then, rather than after they have typed it,
    /// or forgotten to.
    /// </summary>
    void TakeCallsign(string word)
    {
        // Drop embedded whitespace too, not only at the ends.
        var stripped = new string(word.Where(c => !char.IsWhiteSpace(c)).ToArray()).ToUpperInvariant();
        _qCall.Text = CwCallsign.TrimEnds(stripped);
        QuickLogLookup();
        SetStatus("Callsign: " + _qCall.Text);
    }

    /// <summary>
    /// Puts the callsign into the logging boxes and looks it up — the same as picking one out
    /// of the decode, but for a spot: the callsign is already unambiguous, so there is no
    /// clicked text to mend and no menu to open. Internal so the main window can call it.
    /// </summary>
    internal void SetCallsignFromSpot(string call)
    {
        if (string.IsNullOrWhiteSpace(call)) return;
        TakeCallsign(call);
    }

    /// <summary>
    /// The decoded text's shortcut menu: log-field fills from the clicked word, the RST
    /// reports, a Copy that works on the selection, and links for what the clicked word is.
    /// Built once - its handlers read the clicked word when they run.
    /// </summary>
    ContextMenuStrip BuildWordMenu()
    {
        var ctx = new ContextMenuStrip();
        var noCall = new ToolStripMenuItem("Callsign") { Enabled = false };
        ctx.Items.Add(noCall);

        ToolStripMenuItem FillTo(string label, Action<string> set)
        {
            var item = new ToolStripMenuItem(label);
            // Every fill reads _clickedWord when clicked, and does nothing when no word was
            // picked.
            item.Click += (_, _) => { if (_clickedWord.Length > 0) set(_clickedWord); };
            ctx.Items.Add(item);
            return item;
        }

        FillTo("Name", s => _qName.Text = s.Trim());
        FillTo("Locator", s => _qLocator.Text = s.ToUpperInvariant());
        ctx.Items.Add(new ToolStripSeparator());
        FillTo("Received (RST)", s => _qRstR.Text = s);
        FillTo("Sent (RST)", s => _qRstS.Text = s);
        var miRcvdExch = FillTo("Rcvd Exch", s => (_rttyMode ? _qExR : _qRstR).Text = s);
        var miSentExch = FillTo("Sent Exch", s => _qExS.Text = s);
        ctx.Items.Add(new ToolStripSeparator());
        FillTo("Comment", s => _qComment.Text = s);
        ctx.Items.Add(new ToolStripSeparator());
        ctx.Items.Add("Copy", null, (_, _) =>
        {
            if (_decodedSel.Length > 0) Clipboard.SetText(_decodedSel);
            else if (_clickedWord.Length > 0) Clipboard.SetText(_clickedWord);
        });
        ctx.Items.Add("Add to DX Cluster alerts", null, (_, _) =>
        {
            if (_clickedWord.Length == 0) return;
            var call = _clickedWord.Trim().ToUpperInvariant();
            var added = ParseFilterKeywords(_cluster.DecodedKeywords, call);
            if (added.Count == 0) return;
            // The parse is run again on the same inputs to build the stored list; added is only
            // used for the count and the status text.
            _cluster.DecodedKeywords = string.Join(",", ParseFilterKeywords(_cluster.DecodedKeywords, call));
            _settings.Set("cluster", "decoded_keywords", _cluster.DecodedKeywords);
            // With more than one keyword added, the status names the first of them as the one
            // standing alone.
            SetStatus(added.Count == 1 ? $"Alerting on {call}" : $"Alerting on {call} (alone: {added[0]})");
            if (ClusterConnected) ApplyKeywordFilter();
        });
        ctx.Items.Add(new ToolStripSeparator());
        ctx.Items.Add("Open QRZ page", null, (_, _) => { if (_clickedWord.Length > 0) OpenUrl($"https://www.qrz.com/db/{_clickedWord.Trim().TrimEnd('.', ',', ':', ';', '?', '!')}"); });

        ctx.Opening += (_, _) =>
        {
            var word = _clickedWord.Trim();
            var isCall = CwCallsign.Looks(word);
            // The greyed "Callsign" entry is shown only when the clicked word does not look like a
            // callsign.
            noCall.Visible = !isCall;
            miRcvdExch.Text = "Rcvd Exch: " + (word.Length == 0 ? "" : word);
            miSentExch.Text = "Sent Exch: " + (word.Length == 0 ? "" : word);
        };
        return ctx;
    }

    /// <summary>
    /// The callsigns that can be read out of the clicked word: the word itself, its parts around
    /// a report or a stray digit, and - with call mending on - the word joined to a neighbour on
    /// the same side of the decode, the splits the word memory knows, the halves either side of a
    /// slash, and the figures-shift readings. Shortest first.
    /// </summary>
    List<string> CallCandidates(string text, int a, int b, Func<int, bool> mine = null)
    {
        var outp = new List<string>();

        // A reading is trimmed to the shape of a callsign and offered only when it still is one.
        void Offer(string bg)
        {
            // Every reading is upper-cased and trimmed the same way, so the duplicate test
            // compares like with like.
            bg = CwCallsign.TrimEnds(bg.Trim().ToUpperInvariant());
            if (CwCallsign.CarriesReport(bg)) return;
            if (!CwCallsign.LooksReal(bg)) return;

            if (CwCallsign.IsShaped(bg) && !outp.Contains(bg))
                outp.Add(bg);
        }

        // Whether a character is on the clicked word's side of the decode.
        bool Mine(int i) => mine?.Invoke(i) ?? false;
        // With no probe every character counts as the same side, so joins are never blocked by
        // side.
        bool SameSide(int i) => Mine(i) == Mine(a);

        var clicked = text.Substring(a, b - a + 1);
        Offer(clicked);
        var trailing = CwCallsign.UpToStrayDigit(clicked.Trim().ToUpperInvariant());
        if (trailing.Length > 0) Offer(trailing);
        var (head, _, rest) = CwCallsign.SplitOnReport(clicked.Trim().ToUpperInvariant());
        if (head.Length > 0) Offer(head);
        if (rest.Length > 0) Offer(rest);
        // Joins, splits, slash halves and figures readings are only tried with call mending on and
        // outside RTTY, so the figures branch below is never reached here.
        if (_rttyMode || !_chkCallFix.Checked) return outp;

        // A join needs exactly one space between the two words and the neighbour to start on the
        // clicked word's side.
        if (b + 2 < text.Length && text[b + 1] == ' ' && SameSide(b + 2))
        {
            // The next stretch on this side's own signal: one decode holds both sides, so the
            // neighbouring word may be the other station's.
            var d = b + 2;
            // Extends to the end of the neighbour: stops at whitespace, the readout brackets or a
            // change of side.
            while (d < text.Length - 1 && text[d + 1] is not ('\n' or '\r' or ' ' or '<' or '>') &&
                   SameSide(d + 1)) d++;
            if (d >= b + 2)
            {
                var next = text.Substring(b + 2, d - (b + 2) + 1);
                if (JoinableNeighbour(next) && JoinableNeighbour(clicked))
                    Offer(clicked + next);
            }
        }
        // The stretch before it, the other way.
        if (a - 2 >= 0 && text[a - 1] == ' ' && SameSide(a - 2))
        {
            var d = a - 2;
            while (d > 0 && text[d - 1] is not ('\n' or '\r' or ' ' or '<' or '>') &&
                   SameSide(d - 1)) d--;
            if (d <= a - 2)
            {
                var prev = text.Substring(d, (a - 2) - d + 1);
                if (JoinableNeighbour(prev) && JoinableNeighbour(clicked))
                    Offer(prev + clicked);
            }
        }

        // Splits of the word into two, where the word memory knows one half.
        foreach (var (pair1, pair2, _) in _words.Splits(clicked.Trim().ToUpperInvariant()).Take(6))
        {
            if (_words.TimesSeen(pair1) > 0 || CwWordMemory.Standard.Contains(pair2))
                Offer(pair1);
            if (_words.TimesSeen(pair2) > 0 || CwWordMemory.Standard.Contains(pair1))
                Offer(pair2);
        }

        // A copy is walked because Offer adds to the list while the halves are offered.
        var all = outp.ToArray();
        foreach (var o in all)
        {
            var slash = o.IndexOf('/');
            if (slash > 0)
            {
                Offer(o[..slash]);
                Offer(o[(slash + 1)..]);
            }
        }

        var upper = clicked.Trim().ToUpperInvariant();
        if (outp.Count == 0 && _rttyMode && !upper.All(char.IsDigit))
            foreach (var reading in FigsReadings(upper))
                Offer(reading);

        // Shortest first; List.Sort is not stable, so equal lengths may come in any order.
        outp.Sort((x, y) => x.Length.CompareTo(y.Length));
        return outp;
    }

    /// <summary>
    /// The readings of a word with each figure taken either as itself or as the letter on the
    /// same Baudot code, for a word that came through in the wrong shift. Every combination of
    /// the digits is offered; a word with more than 256 readings gives none.
    /// </summary>
    static IEnumerable<string> FigsReadings(string word)
    {
        var options = new List<string>();
        long readings = 1;

        foreach (var c in word)
        {
            // A letter is always kept as it is; a character with no letter on the same Baudot code
            // has only one reading.
            var slip = char.IsAsciiLetter(c) ? null : BaudotCodec.LetterForFigure(c);
            if (char.IsAsciiLetter(c) || slip == null)
            {
                options.Add(c.ToString());
                continue;
            }

            // Digits and the slash get two readings and double the count; other figures are always
            // read as their letter, giving one reading.
            if (char.IsAsciiDigit(c) || c == '/')
            {
                options.Add($"{c}{slip}");
                readings *= 2;
            }
            else
                options.Add(slip.Value.ToString());

            // Each digit doubles the readings; past this there are too many to be a suggestion.
            if (readings > 256) yield break;
        }

        var chars = new char[options.Count];
        // Each reading number's bits choose, digit by digit, the figure (0) or the letter (1):
        // with two digits the numbers 0 to 3 give all four mixes.
        for (long n = 0; n < readings; n++)
        {
            long bits = n;
            for (var i = 0; i < options.Count; i++)
            {
                var alt = options[i];
                chars[i] = alt.Length == 1 ? alt[0] : alt[(int)(bits % 2)];
                if (alt.Length > 1) bits /= 2;
            }
            var reading = new string(chars);
            // The all-figures reading equals the word and is skipped, as it was already offered.
            if (reading != word) yield return reading;
        }
    }

    /// <summary>
    /// Whether a neighbouring word may be glued to the clicked one: at least two characters,
    /// not one of the glue words, and not all digits.
    /// </summary>
    static bool JoinableNeighbour(string w) => w.Length >= 2 && !GlueWords.Contains(w)
                                             && !w.All(char.IsDigit);

    /// <summary>
    /// Moving the pointer over the decode shows the word under it in a tooltip - navigation
    /// rather than a decision, so it never takes the log input with it.
    /// </summary>
    void Decoded_MouseMove(object? sender, MouseEventArgs e)
    {
        // While a button is down the pointer is selecting text.
        if (e.Button != MouseButtons.None) return;

        if (!OverClickableWord(e.Location))
        {
            // Resetting the index means a return to the same character counts as a change and
            // brings the tip back.
            _hoverIdx = -1;              // re-arm for when the pointer comes back to a word
            HideWordTip();
            return;
        }

        var idx = _txtDecoded.GetCharIndexFromPosition(e.Location);
        _wordTipAt = e.Location;
        // The position is still stored above so the tip opens where the pointer now is.
        if (idx == _hoverIdx) return;    // still on the same character - let the tooltip idle
        _hoverIdx = idx;

        UpdateWordTip(e.Location);
    }

    /// <summary>
    /// The word at that point - the selection when the point is inside it, the word under it
    /// otherwise - or "" when the point is not over the copy at all.
    /// </summary>
    string WordTipFor(Point pt)
    {
        if (!OverClickableWord(pt)) return "";

        var text = _txtDecoded.Text;
        var idx = _txtDecoded.GetCharIndexFromPosition(pt);
        var selStart = _txtDecoded.SelectionStart;
        var selLen = _txtDecoded.SelectionLength;
        var selText = _txtDecoded.SelectedText;
        if (!WordAt(text, idx, EchoProbe(), out var a, out var b)) return "";
        return ClickedWord(text, idx, a, b, selStart, selLen, selText);
    }

    /// <summary>
    /// The hover tooltip: left alone while it already shows the same text, otherwise closed and
    /// set to show again after a wait.
    /// </summary>
    void UpdateWordTip(Point pt)
    {
        _wordTipAt = pt;

        var tip = WordTipFor(pt);
        if (tip.Length == 0) { HideWordTip(); return; }

        // The same text keeps its open tip, so small moves within a word do not make it flicker.
        if (tip == _wordTipText) return;

        HideWordTip();
        _wordTipText = tip;
        _wordTipWait.Start();
    }

    /// <summary>
    /// Shows the waiting tooltip beside the pointer for five seconds.
    /// </summary>
    void ShowWordTip()
    {
        if (_wordTipText.Length == 0 || !_txtDecoded.IsHandleCreated) return;
        _wordTip.Show(_wordTipText, _txtDecoded, _wordTipAt.X + 16, _wordTipAt.Y + 20,
                      5000);
    }

    void HideWordTip()
    {
        _wordTipWait.Stop();
        if (_wordTipText.Length == 0) return;
        _wordTipText = "";
        if (_txtDecoded.IsHandleCreated) _wordTip.Hide(_txtDecoded);
    }

    /// <summary>
    /// True when the pointer is over the copy that is actually there. The rest of the box - the
    /// empty band under the last line, the space beside the end of a line - is blank padding,
    /// and anything over it must answer exactly the way it answers off the box.
    /// GetCharIndexFromPosition only ever answers with a character index, so without this the
    /// last line's words would be one never-ending button.
    /// </summary>
    bool OverClickableWord(Point pt)
    {
        var length = _txtDecoded.TextLength;
        if (length == 0) return false;

        var idx = _txtDecoded.GetCharIndexFromPosition(pt);
        // The index is checked against the length as GetCharIndexFromPosition can answer at the
        // very end of the text.
        if (idx < 0 || idx >= length) return false;

        var at = _txtDecoded.GetPositionFromCharIndex(idx);
        // The font height is the row height, so only the current line's band counts.
        if (pt.Y < at.Y || pt.Y >= at.Y + _txtDecoded.Font.Height) return false;  // the band under the last line

        if (pt.X < at.X || pt.X >= at.X + CharWidth(idx, at)) return false;       // beside the character

        // A separator is where a word is not.
        return !WordBoundary(_txtDecoded.GetCharFromPosition(pt));
    }

    int _charWidth;

    /// <summary>
    /// What one character of this box's text advances by: the distance to the next character
    /// along the row, falling back to the width of one letter for the last character of a line,
    /// where there is nothing to measure from.
    /// </summary>
    int CharWidth(int idx, Point p)
    {
        if (idx + 1 < _txtDecoded.TextLength)
        {
            var along = _txtDecoded.GetPositionFromCharIndex(idx + 1);
            // Only a next character on the same row and further right gives a width; a wrapped
            // line falls through to the letter width.
            if (along.Y == p.Y && along.X > p.X) return along.X - p.X;
        }

        if (_charWidth <= 0)
        {
            var letter = TextRenderer.MeasureText("n", _txtDecoded.Font,
                                                  new Size(int.MaxValue, int.MaxValue),
                                                  TextFormatFlags.NoPadding);
            // Measured once and kept; at least 1 so the X range above is never empty.
            _charWidth = Math.Max(1, letter.Width);
        }

        return _charWidth;
    }

    /// <summary>
    /// A right click anywhere on the copy picks the word under it for the shortcut menu,
    /// together with the callsigns that can be read out of it.
    /// </summary>
    void Decoded_MouseDown(object? sender, MouseEventArgs e)
    {
        HideWordTip();
        if (e.Button != MouseButtons.Right) return;

        var idx = _txtDecoded.GetCharIndexFromPosition(e.Location);
        var text = _txtDecoded.Text;
        var selStart = _txtDecoded.SelectionStart;
        var selLen = _txtDecoded.SelectionLength;
        var selText = _txtDecoded.SelectedText;
        var probe = EchoProbe();
        if (!WordAt(text, idx, probe, out var a, out var b))
        {
            _clickedWord = "";
            return;
        }

        _clickedWord = ClickedWord(text, idx, a, b, selStart, selLen, selText);

        // A selected word stays selected - that is the point of making a selection - but
        // one that no longer covers the click is replaced by the clicked word.
        if (selLen <= 0 || idx < selStart || idx >= selStart + selLen)
            _txtDecoded.Select(a, (b - a) + 1);

        _callCandidates = CallCandidates(text, a, b, probe);
    }

    /// <summary>
    /// What the operator pointed at: the selection when the click is inside it, otherwise the
    /// word under the pointer without its punctuation.
    /// </summary>
    static string ClickedWord(string text, int idx, int a, int b, int selStart, int selLen, string selText)
    {
        return selLen > 0 && idx >= selStart && idx < selStart + selLen
            ? selText.Trim()
            : text[a..(b + 1)].Trim().Trim('.', ',', ':', ';', '?', '!');
    }

    /// <summary>
    /// Characters that end a word - whitespace, the hyphen, and the &lt; and &gt; around the
    /// speed readouts, so a click on a readout does not take it as a callsign.
    /// </summary>
    static bool WordBoundary(char c) => char.IsWhiteSpace(c) || c is '-' or '<' or '>';

    /// <summary>
    /// A probe for whether a character of the decode is shown in the sent-echo colour, asked one
    /// character at a time and remembered; out of range is not.
    /// </summary>
    Func<int, bool> EchoProbe()
    {
        var seen = new Dictionary<int, bool>();
        var echo = _colours.SentEcho.ToArgb();

        bool Run(int i)
        {
            if (i < 0 || i >= _txtDecoded.TextLength) return false;
            // Each answer is kept, so the selection dance runs at most once per character per
            // probe.
            if (!seen.TryGetValue(i, out var hit))
            {
                var start = _txtDecoded.SelectionStart;
                var len = _txtDecoded.SelectionLength;
                // The colour is read by selecting the character, then putting the earlier
                // selection back, with the view held still so the box does not scroll.
                KeepingTheView(() =>
                {
                    _txtDecoded.Select(i, 1);
                    hit = _txtDecoded.SelectionColor.ToArgb() == echo;
                    _txtDecoded.Select(start, len);
                });
                seen[i] = hit;
            }
            return hit;
        }

        return Run;
    }

    static bool WordAt(string text, int idx, Func<int, bool> mine, out int a, out int b)
    {
        a = b = 0;
        if (text.Length == 0) return false;

        // An index past the end is taken as the last character.
        var i = Math.Clamp(idx, 0, text.Length - 1);
        if (WordBoundary(text[i])) return false;

        // A word also ends where the decode passes from one side to the other.
        var here = mine?.Invoke(i) ?? false;
        // Side changes end a word only when a probe is given; without one only separators do.
        bool Edge(int n, char c) => WordBoundary(c) || (mine?.Invoke(n) ?? false) != here;

        a = b = i;
        while (a > 0     && !Edge(a - 1, text[a - 1])) a--;
        while (b < text.Length - 1 && !Edge(b + 1, text[b + 1])) b++;
        return true;
    }

    /// <summary>
    /// Double-clicking a word selects it and takes it into the logging boxes as the callsign.
    /// </summary>
    void Decoded_DoubleClick(object? sender, MouseEventArgs e)
    {
        if (e.Button != MouseButtons.Left) return;

        var text = _txtDecoded.Text;
        var idx = _txtDecoded.GetCharIndexFromPosition(e.Location);
        if (!WordAt(text, idx, EchoProbe(), out var a, out var b)) return;

        _txtDecoded.Select(a, (b - a) + 1);

        var word = text.Substring(a, (b - a) + 1).Trim().Trim('.', ',', ':', ';', '?', '!');
        if (word.Length == 0) return;

        TakeCallsign(word);
    }

    /// <summary>
    /// Opens a link for the clicked word in the default browser, saying so when that fails.
    /// </summary>
    void OpenUrl(string url)
    {
        // Returns without opening when no word was clicked, whatever URL is passed.
        if (_clickedWord.Length == 0) return;
        try
        {
            // The shell opens the URL in the default browser; the returned process is disposed at
            // once as nothing waits on it.
            using (Process.Start(new ProcessStartInfo(url) { UseShellExecute = true })) { }
        }
        catch (Exception ex)
        {
            SetStatus(ex.Message);
        }
    }
    
    /// <summary>
    /// Whether the decoder marks the token as an unresolved symbol.
    /// </summary>
    static bool IsUnresolved(string token) => CwDecoder.IsUnresolvedSymbol(token);
}
