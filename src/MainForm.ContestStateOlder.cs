/*
 * Sets up and drives contest operation on the main form: the contest state, serial numbers shared
 * with other stations, scoring, and the entry and station-frame layout. NewContestState gives the
 * state delegates that read the logbook, the log store and the peer link whenever they are called.
 * A serial comes from peers first, then from a network log store, otherwise there is none. With
 * peers, a taken serial is announced and each peer is asked on a background task, and
 * GiveWayIfBeaten then runs on the UI thread and may take another. CaptureEntryLayout must run
 * before the layout helpers, since they index the dictionaries it fills.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using ShackAssistant.Forms;
using ShackAssistant.Helpers;
using ShackAssistant.Helpers.Net;
using ShackAssistant.Models;

namespace ShackAssistant
{
    public partial class MainForm : Form
    {
    private ContestState NewContestState()
    {
        // The delegates close over the fields rather than over their current values, so they use
        // whatever logbook and store are open when called. With no logbook they give zero or empty
        // lists.
        var c = new ContestState(_settings);
        c.QsosInLog = () => _logbook?.Records.Count ?? 0;

        c.PreviousQso = call => _logbook?.PreviousQso(call);
        // Counting per band for multipliers is on unless the profile's MultsPerBand is exactly
        // "No"; with no profile it counts as "No".
        c.CountInLog = call => _logbook?.CountWorked(call, c.OneBandOnly, (c.Current?.MultsPerBand ?? "No") != "No") ?? 0;
        c.SentExchanges = call => _logbook?.SentExchangesFor(call) ?? (IReadOnlyList<string>)Array.Empty<string>();
        c.SentExchangesOnBand = (call, band) => _logbook?.SentExchangesFor(call, band) ?? (IReadOnlyList<string>)Array.Empty<string>();
        c.NamesInLog = () => _logbook?.NamesInUse() ?? (IReadOnlyList<string>)Array.Empty<string>();
        c.WorkedBands = call => _logbook?.WorkedBands(call) ?? (IReadOnlyList<(string Band, string Mode)>)Array.Empty<(string, string)>();

        c.SaveLog = () => _logStore?.Save(_logbook);

        c.NextSharedSerial = tpl => SharedSerial(tpl);
        // Gives the next serial without taking it, and null without peers, even on a network log
        // store.
        c.PeekSharedSerial = tpl => _peers == null ? null : (long?)_serials.Next(SerialsInLog(tpl));
        c.SharesSerials = () => _peers != null || _logStore is NetworkLogStore;
        // Releases the held serial, then re-advertises and beacons so peers stop counting it as
        // held.
        c.ReservationDropped = () => { _serials.Drop(); PushPeerAdvert(); _peers?.Beacon(); };
        c.Changed += ApplyContestUi;
        return c;
    }

    /// <summary>The serial number to send. With peers the stations agree over
    /// the network; on a shared network log the next one is claimed in the
    /// database. Otherwise there is no shared serial.</summary>
    private long? SharedSerial(string template)
    {
        // Peers take precedence over a network log store.
        if (_peers != null)
            return PeerSerial(template);

        var channel = _logStore as NetworkLogStore;
        if (channel == null)
            return null;

        // The database claim reads existing serials with the same template reader as SerialsInLog;
        // a result of zero or less means no serial.
        long ours = channel.ClaimSerial(ContestProfiles.SerialReader(template));
        return ours > 0 ? ours : null;
    }

    private long? PeerSerial(string template)
    {
        // Take is given the serials already in the log, so a new one is chosen with them in view.
        long mine = _serials.Take(SerialsInLog(template));

        PushPeerAdvert();
        _peers?.Beacon();
        // Conflicts with peers are only resolved once the peers answer, in GiveWayIfBeaten.
        TellPeersWeHold(mine);
        return mine;
    }

    /// <summary>The serial numbers the log shows, read with the given send
    /// template. When nothing matches the template but plain numbers were
    /// sent, those are read as serials instead, and the operator is told
    /// once.</summary>
    private List<long> SerialsInLog(string template)
    {
        // Example: the template matches nothing, and the sent exchanges are "001", "002" and "5NN
        // 003". Then held is empty and unmatched is 2, since "5NN 003" is not all digits. The
        // fallback yields 1 and 2, and "000" would be skipped because it parses to zero.
        var read = ContestProfiles.SerialReader(template);
        var held = new List<long>();
        int unmatched = 0;
        foreach (var r in _logbook.Records)
        {
            var n = read(r.SentExchange);
            if (n != null) { held.Add(n.Value); continue; }
            var text = (r.SentExchange ?? "").Trim();
            if (text.Length > 0 && text.All(char.IsDigit))
                unmatched++;
        }
        if (held.Count == 0 && unmatched > 0)
        {
            foreach (var r in _logbook.Records)
            {
                var text = (r.SentExchange ?? "").Trim();
                if (text.Length > 0 && text.All(char.IsDigit)
                    && long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var bare)
                    && bare > 0)
                    held.Add(bare);
            }
            // The warning is given once per form, even for a later, different template; the
            // fallback list is still returned.
            if (_saidTemplateOff) return held;
            _saidTemplateOff = true;
            var said = $"The sent exchange in this logbook does not match \"{template}\" - "
                     + $"{unmatched} plain numbers are being read as serials instead.";
            AppLogger.App.Warn("Contest network: " + said);
            _notes.Say(said, false);
        }
        return held;
    }

    /// <summary>Tell every reachable peer which serial this station holds, note
    /// what each of them holds, and give way afterwards if another station had
    /// the number first.</summary>
    private void TellPeersWeHold(long n)
    {
        // Uses a local copy, so the check and the later use see the same link even if _peers
        // changes.
        var link = _peers;
        if (link == null)
            return;
        string who = LogIdentity.ThisMachine;
        string mine = _logbook.LogbookId;
        // Only peers that advertise a TCP port and have an address can be asked.
        var peers = link.Peers().Where(p => p.Says.TcpPort > 0 && p.Address.Length > 0).ToList();
        if (peers.Count == 0)
            return;
        // The asks run off the UI thread one after another, each with its own 5000 timeout, so the
        // total wait grows with the number of peers.
        Task.Run(() =>
        {
            foreach (var peer in peers)
            {
                var answer = PeerSync.AskOf(peer.Address, peer.Says.TcpPort, new PeerSync.Ask("hold", who, n, mine, who, ""), 5000);
                // Each answer with a positive held serial is recorded in _serials, which
                // MustGiveWay consults later.
                if (answer?.Held > 0)
                    _serials.Heard(peer.Says.Machine, answer.Held);
            }
            // BeginInvoke needs a window handle; the empty catch drops the call if the form goes
            // away between this check and the invoke.
            if (!IsHandleCreated)
                return;
            try
            {
                BeginInvoke(new Action(GiveWayIfBeaten));
            }
            catch
            {
            }
        });
    }

    private void GiveWayIfBeaten()
    {
        // Acts only while a contest runs and this station holds a reservation.
        if (!Contest.On || !Contest.HasReservation)
            return;
        if (!_serials.MustGiveWay(LogIdentity.ThisMachine))
            return;
        // The lost number is read before TakeAnother, which changes Mine.
        long lost = _serials.Mine;
        long now = _serials.TakeAnother(SerialsInLog(Contest.Current?.SendTemplate ?? ""));
        Contest.AdoptReservation(now);
        RefreshSentExchange();
        PushPeerAdvert();
        _peers?.Beacon();
        // The new number is announced again, so if another peer holds it too, this runs once more
        // after the answers.
        TellPeersWeHold(now);
        string holders = string.Join(", ", _serials.Holders(lost));
        Say($"{holders} had {lost} first - this station is now on {now}.", true);
    }

    private void ReserveSerial()
    {
        // A serial is reserved only once a callsign has been typed.
        if (!Contest.On || txtCallsign.Text.Trim().Length == 0)
            return;
        Contest.Reserve();
        RefreshSentExchange();
    }

    /// <summary>Shows the serial state on the sent exchange and rebuilds it,
    /// unless the operator has edited it.</summary>
    private void RefreshSentExchange()
    {
        if (!Contest.On)
            return;
        UITheme.ShowSerialState(txtSentEx, Contest.ClaimsSerial, Contest.HasReservation);
        // _sentExAuto is the text last filled in automatically. If the box differs, the operator
        // edited it and it is left alone, although the serial state is still shown.
        if (txtSentEx.Text != _sentExAuto)
            return;
        txtSentEx.Text = _sentExAuto = Contest.RenderedFor(cmbBand.Text);
    }

    /// <summary>
    /// Returns the display name, profile file, section values, section type, compliance problems
    /// and score, or null with no profile or no score. ScoreForm calls it through a delegate.
    /// </summary>
    private (string, string, IReadOnlyList<string>, string, IReadOnlyList<string>, ContestScore)? ComputeScore()
    {
        var profile = Contest.Current;
        if (profile == null)
            return null;
        var score = ScoreOf(_logbook.Records);
        if (score == null)
            return null;
        // A non-blank DisplayName from the profile's raw values is preferred over the profile
        // name.
        string name = profile.Raw.TryGetValue("DisplayName", out var display) && display.Trim().Length > 0
            ? display.Trim()
            : profile.Name;
        IReadOnlyList<string> problems = ContestCompliance.Check(profile, _logbook.Records);
        return (name, profile.SourceFile, Contest.Sections?.Values, Contest.SectionType, problems, score);
    }

    internal ContestScore ScoreOf(IReadOnlyList<QsoRecord> qsos)
    {
        var profile = Contest.Current;
        if (profile == null)
            return null;
        // WAE countries apply only when the raw value, trimmed, equals "True" in any letter case;
        // a missing key gives false.
        bool wae = (profile.Raw.TryGetValue("UsesWAECountries", out var uses) ? uses : "").Trim()
            .Equals("True", StringComparison.OrdinalIgnoreCase);
        // The station's own entry gives the home continent and country, which are empty strings
        // when it is not found.
        var home = _dxcc?.Lookup(_settings.StationCallsign, true, wae);
        return ContestScorer.Score(profile, Contest.Sections, qsos,
            new ContestScorer.CallInfo(call =>
            {
                // A call that cannot be resolved gives null to the scorer.
                var hit = _dxcc?.Lookup(call, true, wae);
                if (hit != null)
                    return (hit.Country, hit.Continent, hit.MainPrefix);
                return null;
            }),
            home?.Continent ?? "", home?.Country ?? "", _settings.StationCallsign, Contest.SectionType,
            ContestState.SectionFeeds(profile));
    }

    private void OpenScore()
    {
        // A single score window is reused; clearing the field on close makes the next open build a
        // new one.
        if (_scoreWindow == null || _scoreWindow.IsDisposed)
        {
            _scoreWindow = new ScoreForm(_settings, ComputeScore);
            _scoreWindow.FormClosed += (_, _) => _scoreWindow = null;
        }
        RestoreAndActivate(_scoreWindow);
    }

    private void OpenContest()
    {
        var profile = Contest.Current;
        if (profile == null)
        {
            MessageBox.Show(this,
                "This is an ordinary logbook, so there is no contest to edit." + Environment.NewLine + Environment.NewLine
                + "File -> New logbook makes one - pick the contest kind.",
                "Contest", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        using (var form = new NewContestLogForm(_settings, profile) { QsosInLog = Contest.QsosInLog })
        {
            // Lets the dialog apply definition changes while still open; false tells it
            // UpdateFromDefinition failed.
            form.Updated = () =>
            {
                if (!Contest.UpdateFromDefinition())
                    return false;
                ApplyContestUi();
                return true;
            };
            if (form.ShowDialog(this) != DialogResult.OK)
                return;
            // Only OK saves the contest; a cancel keeps what Updated has already applied.
            Contest.Save();
            ApplyContestUi();
        }
    }

    /// <summary>Remembers the designed layout of the entry rows once, so the
    /// contest layout can be undone.</summary>
    private void CaptureEntryLayout()
    {
        void Remember(Control c)
        {
            _entryOrigBounds[c] = c.Bounds;
            if (c is Label label)
                _entryOrigAlign[label] = label.TextAlign;
            _entryOrigFont[c] = c.Font;
            _entryOrigText[c] = c.Text;
            _entryOrigTabIndex[c] = c.TabIndex;
            _entryOrigTabStop[c] = c.TabStop;
        }

        // A non-null _entryRows marks the layout as captured, so later calls do nothing.
        if (_entryRows != null)
            return;
        // Runs before the operator pair is recorded, so _opPairBounds holds the station-frame
        // layout, not the designer positions.
        LayoutMyStationFrame();
        _entryRows = new Control[][]
        {
            new Control[] { lblCallsign, txtCallsign, btnCallLookup, lblSent, txtSent, btnRstSent, lblReceived, txtReceived, btnRstRcv },
            new Control[] { lblContest, lblContestName, lblSentEx, txtSentEx, lblRcvEx, txtRcvEx },
            new Control[] { lblLocator, txtLocator, lblMode, cmbMode, lblSubmode, cmbSubmode },
            new Control[] { lblBand, cmbBand, lblFreq, txtFrequency, chkTrackFreq, lblTrvMark },
            new Control[] { lblName, txtName, lblQslVia, txtQslVia },
            new Control[] { lblComment, txtComment },
            new Control[] { lblSatellite, cmbSatellite, btnSatEdit, lblPropagation, cmbPropagation }
        };
        _myStationOwn = new Control[] { lblMyCallsign, txtMyCallsign, lblMyLocator, btnMyLocator, lblMyLocation, btnMyLocation };
        _operatorPair = new Control[] { lblMyOperator, btnMyOperator };
        foreach (var c in _operatorPair)
            _opPairBounds[c] = c.Bounds;
        _operating = new Control[] { lblBand, cmbBand, lblMode, cmbMode, lblFreq, txtFrequency, chkTrackFreq, lblTrvMark };
        for (int row = 0; row < _entryRows.Length; row++)
        {
            foreach (var c in _entryRows[row])
            {
                Remember(c);
                _entryRowOf[c] = row;
            }
        }
        Remember(chkTrackFreq);
        // Row pitch: the distance from the first row's top to the second row's top in the designed
        // layout.
        _entryRowStep = _entryOrigBounds[lblSentEx].Top - _entryOrigBounds[lblCallsign].Top;
        _entryOrigHeight = grpQsoEntry.Height;
        _entryOrigTop = grpQsoEntry.Top;
        // Height taken by the date block above the entry group.
        _dateBlockH = grpQsoEntry.Top - grpDateTime.Top;
        _tabInfoOrigTop = tabInfo.Top;
        _workedRowOrigTop = pnlWorkedRow.Top;
        _clientOrigWidth = ClientSize.Width;
        _rigOrigWidth = grpRigControl.Width;
    }

    private int Px(int logical)
    {
        return LogicalToDeviceUnits(logical);
    }

    private static int TextW(IEnumerable<string> candidates, Font f)
    {
        // Widest rendered width among the strings, or 0 for none.
        return candidates.Select(s => TextRenderer.MeasureText(s, f).Width).DefaultIfEmpty(0).Max();
    }

    /// <summary>Lays out the station frame as two rows of label and value
    /// pairs, sized to the text they hold.</summary>
    private void LayoutMyStationFrame()
    {
        // Skipped during a contest, when the operating layout owns this frame.
        if (_contestState?.On ?? false)
            return;
        var labelFont = lblMyCallsign.Font;
        var boxFont = txtMyCallsign.Font;
        int margin = Px(8);
        int labelGap = Px(6);
        int columnGap = Px(16);
        int textH = TextRenderer.MeasureText("Wg", boxFont).Height;
        // Rows are at least 20 logical pixels tall, or the text height plus 8.
        int rowH = Math.Max(Px(20), textH + Px(8));
        Rectangle area = pnlMyStation.DisplayRectangle;
        int rowGap = Px(2);
        // If two rows do not fit, the gap goes and each row gets half the area. Example: area
        // height 40 with rowH 24 needs 50, so rowH becomes 20 with no gap.
        if (2 * rowH + rowGap > area.Height)
        {
            rowGap = 0;
            rowH = area.Height / 2;
        }
        // Centres the two rows vertically.
        int top1 = area.Top + Math.Max(0, (area.Height - 2 * rowH - rowGap) / 2);
        int top2 = top1 + rowH + rowGap;
        int labelW = TextW(new[] { lblMyCallsign.Text, lblMyOperator.Text, lblMyLocator.Text, lblMyLocation.Text }, labelFont) + Px(4);
        // Box width covers sample call and locator shapes and the current texts, so no value is
        // clipped.
        int boxW = TextW(new[] { "3DA0ZZ/MM", "JO00XX00", txtMyCallsign.Text, btnMyLocator.Text, btnMyOperator.Text }, boxFont) + Px(10);
        int col1 = margin;
        int col2 = col1 + labelW + labelGap;
        int col3 = col2 + boxW + columnGap;
        int col4 = col3 + labelW + labelGap;
        int right = pnlMyStation.Width - margin;
        lblMyCallsign.SetBounds(col1, top1, labelW, rowH);
        txtMyCallsign.SetBounds(col2, top1, boxW, rowH);
        lblMyOperator.SetBounds(col3, top1, labelW, rowH);
        btnMyOperator.SetBounds(col4, top1, boxW, rowH);
        lblMyLocator.SetBounds(col1, top2, labelW, rowH);
        btnMyLocator.SetBounds(col2, top2, boxW, rowH);
        lblMyLocation.SetBounds(col3, top2, labelW, rowH);
        // The last box stretches to the right edge, but never below VolumeW.
        btnMyLocation.SetBounds(col4, top2, Math.Max(Px(VolumeW), right - col4), rowH);
    }

    private void MoveOperatingControls(bool toFrame)
    {
        Control from = toFrame ? (Control)grpQsoEntry : pnlMyStation;
        Control to = toFrame ? (Control)pnlMyStation : grpQsoEntry;
        // All operating controls move together, so checking the first one tells whether the move
        // has already happened.
        if (_operating[0].Parent == to)
            return;
        foreach (var c in _operating)
        {
            from.Controls.Remove(c);
            to.Controls.Add(c);
            // Going back to the entry group restores the designed font and bounds; in the frame,
            // LayoutOperatingFrame sets them.
            if (!toFrame)
            {
                c.Font = _entryOrigFont[c];
                c.Bounds = _entryOrigBounds[c];
            }
        }
    }

    /// <summary>Lays out band, mode and frequency in the station frame during
    /// a contest, with the operator, the operating line and the Score key
    /// above them.</summary>
    private void LayoutOperatingFrame()
    {
        // New fonts are created on every layout call.
        var labelFont = new Font("Arial", 9f);
        var valueFont = new Font("Arial", 10f, FontStyle.Bold);
        foreach (var c in _operating)
            c.Font = c is Label || c is CheckBox ? labelFont : valueFont;
        chkTrackFreq.Font = new Font("Arial", 9f, FontStyle.Bold);
        lblTrvMark.Font = new Font("Arial", 9f, FontStyle.Bold);

        int margin = Px(8);
        int gap = Px(10);
        int labelPad = Px(6);
        int dropPad = Px(20);
        // Row 1 holds the operator, the operating line and the Score key; row 2 holds band, mode
        // and frequency.
        int row1 = Px(16);
        int row1H = Px(ScopeHeaderH);
        int row2 = Px(44);
        int row2H = Px(ScopeHeaderH);
        int labH = Px(18);

        int bandW = TextW(cmbBand.Items.Cast<object>().Select(o => o.ToString() ?? ""), valueFont) + dropPad;
        int modeW = TextW(cmbMode.Items.Cast<object>().Select(o => o.ToString() ?? ""), valueFont) + dropPad;
        int freqW = TextW(new[] { "1296.100.00" }, valueFont) + labelPad + Px(6);
        int bandLabelW = TextW(new[] { lblBand.Text }, labelFont) + labelPad;
        int modeLabelW = TextW(new[] { lblMode.Text }, labelFont) + labelPad;
        int freqLabelW = TextW(new[] { lblFreq.Text }, labelFont) + labelPad;
        // Room for the value boxes: panel width less the margins, the three labels, three 2-pixel
        // spacers and two gaps.
        int room = pnlMyStation.ClientSize.Width - 2 * margin - (bandLabelW + modeLabelW + freqLabelW) - 3 * Px(2) - 2 * gap;
        // Example: room 300, freqW 100, bandW 120, modeW 180. That is 400, over 300, so share is
        // 200 if the minimum allows; band gets 200*120/300 = 80 and mode 120.
        if (bandW + modeW + freqW > room)
        {
            int min = Px(ContestBoxMin);
            int share = Math.Max(2 * min, room - freqW);
            bandW = Math.Max(min, share * bandW / Math.Max(1, bandW + modeW));
            modeW = Math.Max(min, share - bandW);
        }

        int x = margin;
        // Places a label, centred on the value's height, then its value, and moves x past both.
        void Put(Label lab, Control val, int labW, int valW)
        {
            lab.SetBounds(x, row2 + (row2H - labH) / 2, labW, labH);
            x += labW + Px(2);
            val.SetBounds(x, row2, valW, row2H);
            x += valW + gap;
        }
        Put(lblBand, cmbBand, bandLabelW, bandW);
        Put(lblMode, cmbMode, modeLabelW, modeW);
        Put(lblFreq, txtFrequency, freqLabelW, freqW);
        chkTrackFreq.Visible = false;

        if (_btnScore == null)
            _btnScore = MakeScoreKey();
        int scoreW = TextW(new[] { _btnScore.Text }, _btnScore.Font) + Px(18);
        // The Score key is right-aligned on row 1.
        _btnScore.SetBounds(pnlMyStation.ClientSize.Width - margin - scoreW, row1, scoreW, row1H);

        int operatorW = TextW(new[] { btnMyOperator.Text, "PA/PA9ZZ/P", "3DA0ZZ/MM" }, btnMyOperator.Font) + Px(10) + Px(4);
        int operatorLabelW = TextW(new[] { lblMyOperator.Text }, labelFont) + labelPad;
        lblMyOperator.SetBounds(margin, row1 + (row1H - labH) / 2, operatorLabelW, labH);
        btnMyOperator.SetBounds(lblMyOperator.Right + Px(2), row1, operatorW, row1H);

        if (_lblOperating == null)
        {
            _lblOperating = new Label
            {
                AutoSize = false,
                AutoEllipsis = true,
                Font = new Font("Arial", 9f, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleLeft
            };
        }
        if (_lblOperating.Parent == null)
            pnlMyStation.Controls.Add(_lblOperating);

        // The transverter mark takes space only when it has text, and then sits just left of the
        // Score key.
        int trvW = lblTrvMark.Text.Length > 0 ? TextW(new[] { lblTrvMark.Text }, lblTrvMark.Font) + Px(8) : 0;
        int right = _btnScore.Left - gap;
        if (trvW > 0)
        {
            lblTrvMark.SetBounds(right - trvW, row1 + (row1H - labH) / 2, trvW, labH);
            right = lblTrvMark.Left - gap;
        }
        int left = btnMyOperator.Right + gap;
        // The operating line fills the room between the operator button and whatever stands to its
        // right, never narrower than VolumeW.
        _lblOperating.SetBounds(left, row1, Math.Max(Px(VolumeW), right - left), row1H);
    }

    private Button MakeScoreKey()
    {
        var key = new Button
        {
            Text = "Score",
            Font = new Font("Arial", 9f, FontStyle.Bold),
            TabStop = false,
            UseVisualStyleBackColor = true
        };
        key.Click += (s, e) => OpenScore();
        pnlMyStation.Controls.Add(key);
        return key;
    }

    private void LogbookContentsChanged()
    {
        UpdateTitle();
        UpdateWorkedBefore();
        UpdateOperatingInfo();
        UpdateContestDupe(txtCallsign.Text);
        _scoreWindow?.Refresh_();
        ShoutMyChanges();
    }

    private void ApplySectionSuggestions(TextBox box)
    {
        // Suggestions come from the section list only during a contest; otherwise, or with no
        // sections, autocomplete is turned off.
        var sections = Contest.On ? Contest.Sections : null;
        if (sections == null || sections.Count == 0)
        {
            box.AutoCompleteMode = AutoCompleteMode.None;
            box.AutoCompleteSource = AutoCompleteSource.None;
            box.AutoCompleteCustomSource = null;
            return;
        }
        var list = new AutoCompleteStringCollection();
        foreach (string s in sections.Values)
            list.Add(s);
        box.AutoCompleteCustomSource = list;
        box.AutoCompleteSource = AutoCompleteSource.CustomSource;
        box.AutoCompleteMode = AutoCompleteMode.Suggest;
    }

    private static void ClearSuggestions(TextBox box)
    {
        box.AutoCompleteMode = AutoCompleteMode.None;
        box.AutoCompleteSource = AutoCompleteSource.None;
        box.AutoCompleteCustomSource = null;
    }

    private void UpdateOperatingInfo()
    {
        if (_lblOperating == null || !Contest.On)
            return;
        // Counts through the state's delegate, so it reflects the current logbook.
        int count = Contest.QsosInLog?.Invoke() ?? 0;
        _lblOperating.Text = $"{Contest.Name}  —  {count} QSO";
    }

    /// <summary>
    /// Designed label left and width, then box left and width: column 0 is the callsign, 1 the sent
    /// exchange, any other the received exchange.
    /// </summary>
    private (int, int, int, int) EntryCol(int i)
    {
        switch (i)
        {
            case 0:
                return (_entryOrigBounds[lblCallsign].Left, _entryOrigBounds[lblCallsign].Width,
                        _entryOrigBounds[txtCallsign].Left, _entryOrigBounds[txtCallsign].Width);
            case 1:
                return (_entryOrigBounds[lblSentEx].Left, _entryOrigBounds[lblSentEx].Width,
                        _entryOrigBounds[txtSentEx].Left, _entryOrigBounds[txtSentEx].Width);
            default:
                return (_entryOrigBounds[lblRcvEx].Left, _entryOrigBounds[lblRcvEx].Width,
                        _entryOrigBounds[txtRcvEx].Left, _entryOrigBounds[txtRcvEx].Width);
        }
    }

    /// <summary>
    /// Keeps a control's offset inside its designed row while moving it to another row. Example:
    /// base 20, step 26, a control designed in row 2 at top 74 has offset 2; placed in row 0 it
    /// gets 22.
    /// </summary>
    private int EntryTop(Control c, int row)
    {
        int baseTop = _entryOrigBounds[txtCallsign].Top;
        return baseTop + row * _entryRowStep + (_entryOrigBounds[c].Top - (_entryRowOf[c] * _entryRowStep + baseTop));
    }

    /// <summary>Puts the contest entry on one row: call, reports, the
    /// exchanges and the contest's own fields, in tab order.</summary>
    private int LayoutContestEntry()
    {
        // All entry controls still in the entry group are hidden first.
        foreach (var row in _entryRows)
            foreach (var c in row)
                if (c.Parent == grpQsoEntry)
                    c.Visible = false;

        // The report boxes are the narrower of their designed width and the width of "5999" plus
        // 8.
        int rstW = Math.Min(_entryOrigBounds[txtSent].Width, TextRenderer.MeasureText("5999", txtSent.Font).Width + Px(8));
        int callW = _entryOrigBounds[txtCallsign].Width;
        var cells = new List<ContestCell>
        {
            new ContestCell(lblCallsign, txtCallsign, btnCallLookup, callW, 0),
            new ContestCell(lblSent, txtSent, null, rstW, 0),
            new ContestCell(lblSentEx, txtSentEx, null, 0, ContestWeight(txtSentEx)),
            new ContestCell(lblReceived, txtReceived, null, rstW, 0),
            new ContestCell(lblRcvEx, txtRcvEx, null, 0, ContestWeight(txtRcvEx))
        };
        foreach (var field in _contestFields)
            cells.Add(new ContestCell(field.Item1, field.Item2, null, 0, field.Item4));
        LayoutContestRow(cells);

        // Tab order follows the cell order; the sent exchange is not a tab stop, so tabbing passes
        // over it.
        int tab = 0;
        foreach (var cell in cells)
        {
            cell.Box.TabIndex = tab++;
            cell.Box.TabStop = cell.Box != txtSentEx;
        }
        return 2;
    }

    private void ApplyContestWidth()
    {
        // Zero means the layout has not been captured yet.
        if (_clientOrigWidth == 0)
            return;
        // While minimized, only a flag is set, so the resize waits until the window is restored.
        if (WindowState == FormWindowState.Minimized)
        {
            _sizeAfterRestore = true;
            return;
        }
        int width = _clientOrigWidth + (Contest.On ? _contestExtraW : 0);
        if (ClientSize.Width == width)
            return;
        ClientSize = new Size(width, ClientSize.Height);
        // The rig control group widens by the same amount as the form.
        if (grpRigControl != null)
            grpRigControl.Width = _rigOrigWidth + (width - _clientOrigWidth);
    }

    private int ContestWeight(Control box)
    {
        // Boxes without a weight get 0.
        if (!_contestWeight.TryGetValue(box, out var weight))
            return 0;
        return weight;
    }
    }
}
