/*
 * Event handlers and small helper classes nested in the CwWindow form, each reaching into the
 * owning window's private fields to do its work. WindowHandlers routes control events such as mode
 * toggles, tuning, sending and waterfall clicks to methods on the window. SoundTab lays out the
 * audio level tab, and WordMenu rebuilds the decoded-text context menu each time it opens.
 * BleepsBatch carries one batch of receiver results to the UI, ColourBar applies and persists
 * waterfall display options through _settings.Set followed by Save, and KgReceiverHandlers posts
 * decoder callbacks onto the UI thread with BeginInvoke.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing.Imaging;
using ShackAssistant.Helpers;
using ShackAssistant.Helpers.Audio;
using ShackAssistant.Helpers.Audio.Bleeps;
using ShackAssistant.Helpers.Audio.Sstv;

namespace ShackAssistant.Forms;

public sealed partial class CwWindow : Form
{
    private sealed partial class WindowHandlers
    {
        internal void OnReverseChanged(object s, EventArgs e)
        {
            // While _switchingMode is set, the checkbox change is neither copied into _rtty nor
            // saved.
            if (owner._switchingMode)
            {
                return;
            }
            // Copies the checkbox into the RTTY settings object first, so SaveRtty persists the
            // new value.
            owner._rtty.Reverse = owner._chkReverse.Checked;
            owner.SaveRtty();
        }

        internal void OnTuneClick(object s, EventArgs e)
        {
            // The same button both starts and stops tuning, depending on the Tuning state.
            if (owner.Tuning)
            {
                owner.StopTune();
                return;
            }
            owner.StartTune();
        }

        internal void OnTxBarResize(object s, EventArgs e)
        {
            owner.LayoutTxBar();
        }

        internal void OnBandwidthChanged(object s, EventArgs e)
        {
            // Re-entrancy guard: if setting BandwidthHz or updating the label raises this handler
            // again, the nested call returns at once.
            if (owner._syncingBw)
            {
                return;
            }
            owner._syncingBw = true;
            try
            {
                owner._waterfall.BandwidthHz = owner._tbBandwidth.Value;
                owner.UpdateBandwidthLabel();
            }
            finally
            {
                // Cleared in finally so a throwing setter cannot leave later bandwidth changes
                // ignored.
                owner._syncingBw = false;
            }
        }

        internal void OnSendClick(object s, EventArgs e)
        {
            // One button toggles transmit: stop while _txActive is set, start otherwise.
            if (owner._txActive)
            {
                owner.StopSending();
                return;
            }
            owner.StartSending();
        }

        internal void OnClearRxClick(object s, EventArgs e)
        {
            owner.ClearRxText();
        }

        internal void OnClearTxClick(object s, EventArgs e)
        {
            owner.ClearTxBuffer();
        }

        internal void OnMacroBarResize(object s, EventArgs e)
        {
            owner.LayoutMacroBar();
        }

        internal void OnMacroSetChanged(object s, EventArgs e)
        {
            owner.SelectMacroSet(owner._cboMacroSet.SelectedItem as string);
        }

        internal void OnEditMacrosClick(object s, EventArgs e)
        {
            owner.EditMacros(-1);
        }

        internal void OnThresholdChanged(float db)
        {
            // The threshold arrives in dB and goes straight to the meter before the label is
            // refreshed.
            owner._meter.Threshold = db;
            owner.UpdateThresholdLabel();
        }

        internal void OnViewTabChanged(object s, EventArgs e)
        {
            // Rewires analysis and reapplies the skimmer tab, then stores the selected index under
            // cw/view_tab so the choice survives a restart.
            owner.WireAnalysis();
            owner.ApplySkimmerTab();
            owner._settings.Set("cw", "view_tab", owner._view.SelectedIndex);
            owner._settings.Save();
        }

        internal void OnTuned(double hz)
        {
            owner.SetStatus($"Tuned to {hz:0} Hz");
        }

        internal void OnTxToneSet(double hz)
        {
            owner.SetTxTone(hz);
        }

        internal void OnSignalClicked(double hz)
        {
            // Bleeps mode takes every click, ahead of the text-mode handling below; outside text
            // mode the click is ignored.
            if (owner._bleepsMode)
            {
                owner.BleepsClick(hz);
                return;
            }
            if (!owner._textMode)
            {
                return;
            }
            // Only a click judged to be on a different signal resets the received text and, by
            // default, the quick log. clear_on_click defaults to false, so with no setting saved a
            // new signal starts a new line instead of wiping the text.
            bool another = owner.IsAnotherSignal(hz);
            string section = owner._rttyMode ? "rtty" : "cw";
            if (another)
            {
                if (owner._settings.GetBool(section, "clear_on_click", false))
                {
                    owner.ClearRxText();
                }
                else
                {
                    owner.StartNewLine();
                }
            }
            // clear_log_on_click defaults to true, so a new signal normally starts a fresh
            // quick-log entry.
            if (another && owner._settings.GetBool(section, "clear_log_on_click", true))
            {
                owner._quickLog.NewSignal();
            }
            if (owner._rttyMode)
            {
                // With CAT tuning on, RigTuneForClick may return a different audio frequency; the
                // click frequency and the waterfall cursor then follow it. A null result keeps the
                // clicked value.
                if (owner._rtty.CatTune)
                {
                    double? tuned = owner.RigTuneForClick(hz);
                    if (tuned.HasValue)
                    {
                        hz = tuned.Value;
                        owner._waterfall.CursorHz = hz;
                    }
                }
                // Applying the new mark frequency and resetting the decoder happen under _decLock,
                // so other code that takes this lock never sees a half-applied setup.
                lock (owner._decLock)
                {
                    owner._rttyRx?.Apply(owner._rtty, owner.MarkFor(hz), owner.AfskFlip);
                    owner._rttyRx?.Reset();
                }
            }
            else
            {
                // In CW, clicking replays stored history at the new frequency instead of
                // reconfiguring a decoder.
                owner.ReplayHistory(hz);
            }
            // Whichever frequency was finally chosen becomes the AFC anchor and the last click,
            // and the AFC hold count restarts at zero.
            owner._afcAnchorHz = hz;
            owner._lastClickHz = hz;
            owner._afcHold = 0;
        }

        internal void OnSplitLinePaint(object s, PaintEventArgs e)
        {
            // Draws a single horizontal rule across the middle of the split line control.
            int y = splitLine.ClientSize.Height / 2;
            e.Graphics.DrawLine(SystemPens.ControlDark, 0, y, splitLine.ClientSize.Width, y);
        }
    }

    /// <summary>
    /// Lays out the audio tab: receive level and transmit drive columns, each a trackbar with a
    /// level bar beside it, a note underneath, then a button that opens the system sound settings.
    /// </summary>
    private sealed class SoundTab
    {
        public CwWindow owner;
        public TabPage tab;
        public Label capRx;
        public Label capTx;
        public Button btnSound;

        internal int Px(int px)
        {
            // Converts a logical size to device pixels for the window's current DPI.
            return owner.LogicalToDeviceUnits(px);
        }

        internal void OnRxLevelChanged(object s, EventArgs e)
        {
            owner.ApplyRxLevel();
        }

        internal void OnDriveChanged(object s, EventArgs e)
        {
            owner.UpdateDrive();
        }

        internal void OnSoundSettingsClick(object s, EventArgs e)
        {
            try
            {
                // Opens the Windows Sound control panel through the shell; any failure is reported
                // in the status line instead of being thrown.
                Process.Start(new ProcessStartInfo("control.exe", "mmsys.cpl") { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                owner.SetStatus("Could not open the Windows sound settings: " + ex.Message);
            }
        }

        internal void LayoutTab()
        {
            int width = tab.ClientSize.Width;
            int height = tab.ClientSize.Height;
            // Skips layout while the tab is too small to hold the controls, leaving the last
            // bounds in place.
            if (width < Px(40) || height < Px(80))
            {
                return;
            }
            // Two equal columns share the width after a 12-unit margin. At a scale where Px
            // returns its input, a 300 by 400 tab gives colW 144, bottom 400-24-4-58-6 = 308, and
            // sliderH max(60, 308-46) = 262.
            int colW = (width - Px(12)) / 2;
            int noteH = Px(58);
            int buttonH = Px(24);
            int top = Px(46);
            int bottom = height - buttonH - Px(4) - noteH - Px(6);
            // Sliders never shrink below 60 units, even if that pushes the note and button past
            // the bottom edge.
            int sliderH = Math.Max(Px(60), bottom - top);
            capRx.Bounds = new Rectangle(Px(4), Px(4), colW, Px(LabH));
            capTx.Bounds = new Rectangle(Px(8) + colW, Px(4), colW, Px(LabH));
            owner._lblRxLevel.Bounds = new Rectangle(Px(4), Px(24), colW, Px(LabH));
            owner._lblDrive.Bounds = new Rectangle(Px(8) + colW, Px(24), colW, Px(LabH));
            int trackW = Px(45);
            int barW = Px(14);
            int gap = Px(6);
            int pairW = trackW + gap + barW;
            // Each trackbar-and-bar pair is centred in its column. With colW 144 and pairW 45+6+14
            // = 65, rxLeft is 4+39 = 43 and txLeft is 8+144+39 = 191.
            int rxLeft = Px(4) + (colW - pairW) / 2;
            int txLeft = Px(8) + colW + (colW - pairW) / 2;
            owner._tbRxLevel.Bounds = new Rectangle(rxLeft, top, trackW, sliderH);
            // Level bars are inset 4 units at the top and bottom so they line up inside the
            // trackbar's travel.
            owner._barRx.Bounds = new Rectangle(rxLeft + trackW + gap, top + Px(4), barW, sliderH - Px(8));
            owner._tbDrive.Bounds = new Rectangle(txLeft, top, trackW, sliderH);
            owner._barTx.Bounds = new Rectangle(txLeft + trackW + gap, top + Px(4), barW, sliderH - Px(8));
            owner._lblRxNote.Bounds = new Rectangle(Px(4), top + sliderH + Px(4), width - Px(8), noteH);
            // The button sits directly under the note, using the note's Bottom after it has been
            // placed.
            btnSound.Bounds = new Rectangle(Px(4), owner._lblRxNote.Bottom, width - Px(8), buttonH);
        }

        internal void OnTabResize(object s, EventArgs e)
        {
            LayoutTab();
        }
    }

    private sealed class WordMenu
    {
        public ContextMenuStrip ctx;
        public CwWindow owner;
        public ToolStripMenuItem noCall;
        public ToolStripItem miRcvdExch;
        public ToolStripItem miSentExch;

        /// <summary>
        /// Adds a menu item that passes the clicked word to the given setter and reports it in the
        /// status line; clicks do nothing when no word was clicked. The item is returned so callers
        /// can hold on to it.
        /// </summary>
        internal ToolStripItem AddField(string label, Action<string> set)
        {
            return ctx.Items.Add(label, null, (s, e) =>
            {
                if (owner._clickedWord.Length == 0)
                {
                    return;
                }
                set(owner._clickedWord);
                owner.SetStatus(label + ": " + owner._clickedWord);
            });
        }

        internal void TakeCallsign(string w)
        {
            owner.TakeCallsign(w);
        }

        internal void SetName(string w)
        {
            owner._qName.Text = w;
        }

        internal void SetLocator(string w)
        {
            owner._qLocator.Text = w.ToUpperInvariant();
        }

        internal void SetRstReceived(string w)
        {
            owner._qRstR.Text = cdz(w);
        }

        internal void SetRstSent(string w)
        {
            owner._qRstS.Text = cdz(w);
        }

        internal void SetExchangeReceived(string w)
        {
            owner._qExR.Text = w.ToUpperInvariant();
        }

        internal void SetExchangeSent(string w)
        {
            owner._qExS.Text = w.ToUpperInvariant();
        }

        internal void AppendComment(string w)
        {
            // Appends the word to any existing comment with a single space; an empty comment just
            // takes the word.
            owner._qComment.Text = owner._qComment.TextLength == 0 ? w : owner._qComment.Text + " " + w;
        }

        internal void OnCopyClick(object s, EventArgs e)
        {
            // A text selection takes priority over the clicked word; nothing is copied when both
            // are empty.
            string text = owner._txtDecoded.SelectedText.Length > 0 ? owner._txtDecoded.SelectedText : owner._clickedWord;
            if (text.Length > 0)
            {
                Clipboard.SetText(text);
            }
        }

        internal void OnAddAlertClick(object s, EventArgs e)
        {
            if (owner._clickedWord.Length == 0)
            {
                return;
            }
            owner._addAlert?.Invoke(owner._clickedWord);
            owner.SetStatus("Alert added for " + owner._clickedWord);
        }

        internal void OnLookUpClick(object s, EventArgs e)
        {
            // The word is escaped with Uri.EscapeDataString, so characters such as a slash in a
            // portable call are encoded before the lookup page opens.
            owner.OpenUrl("https://www.qrz.com/db/" + Uri.EscapeDataString(owner._clickedWord));
        }

        internal void OnMenuOpening(object s, CancelEventArgs e)
        {
            // Fixed items are enabled only when a word was clicked, except Copy, which can still
            // use a selection. This runs before the dynamic items are rebuilt, and those set their
            // own enabled state.
            bool hasWord = owner._clickedWord.Length > 0;
            foreach (object entry in ctx.Items)
            {
                if (entry is ToolStripMenuItem menuItem)
                {
                    menuItem.Enabled = hasWord || menuItem.Text == "Copy";
                }
            }
            ctx.Text = owner._clickedWord;
            // Callsign and contest-field items from the previous opening are removed and disposed,
            // so they never pile up.
            foreach (ToolStripMenuItem menuItem in owner._callItems)
            {
                ctx.Items.Remove(menuItem);
                menuItem.Dispose();
            }
            owner._callItems.Clear();
            foreach (ToolStripMenuItem menuItem in owner._fieldItems)
            {
                ctx.Items.Remove(menuItem);
                menuItem.Dispose();
            }
            owner._fieldItems.Clear();

            // The clicked word is trimmed, upper-cased and passed through TrimEnds. It is dropped
            // as a callsign if it carries a report or does not look like a real call.
            string call = CwCallsign.TrimEnds(owner._clickedWord.Trim().ToUpperInvariant());
            if (CwCallsign.CarriesReport(call) || !CwCallsign.LooksReal(call))
            {
                call = "";
            }
            // Candidates gathered elsewhere win over the clicked word; otherwise the list holds
            // the derived call or nothing.
            List<string> calls = owner._callCandidates.Count > 0
                ? owner._callCandidates
                : call.Length > 0 ? new List<string> { call } : new List<string>();
            int at = 0;
            foreach (string c in calls)
            {
                ToolStripMenuItem callItem = new("Callsign: " + c);
                callItem.Click += (s2, e2) => TakeCallsign(c);
                // Callsign items go at the very top in candidate order, each bound to its own
                // call.
                ctx.Items.Insert(at++, callItem);
                owner._callItems.Add(callItem);
            }
            // The placeholder shows only when there is no callsign and stays disabled, so it is
            // just a label.
            noCall.Available = calls.Count == 0;
            noCall.Enabled = false;

            bool contest = owner.ContestOn;
            // In contest mode every separator and every fixed item is hidden, except Locator,
            // Received (RST) and Rcvd Exch. Outside contest mode all fixed items show. Dynamic
            // items and the placeholder are skipped here.
            foreach (ToolStripItem item in ctx.Items)
            {
                if (item == noCall)
                {
                    continue;
                }
                if (item is ToolStripMenuItem menuItem
                    && (owner._callItems.Contains(menuItem) || owner._fieldItems.Contains(menuItem)))
                {
                    continue;
                }
                if (item is ToolStripSeparator)
                {
                    item.Available = !contest;
                }
                else
                {
                    item.Available = !contest || item.Text is "Locator" or "Received (RST)" or "Rcvd Exch";
                }
            }

            // Rcvd Exch moves to the top once a call is entered in the log, and otherwise sits
            // just before Sent Exch.
            ctx.Items.Remove(miRcvdExch);
            if (owner._qCall.Text.Trim().Length > 0)
            {
                ctx.Items.Insert(0, miRcvdExch);
            }
            else
            {
                ctx.Items.Insert(ctx.Items.IndexOf(miSentExch), miRcvdExch);
            }
            // Contest-field items follow Rcvd Exch in the order ContestBoxes lists them. Each
            // writes the trimmed, upper-cased clicked word into its own box and is enabled only
            // when a word was clicked.
            int next = ctx.Items.IndexOf(miRcvdExch) + 1;
            foreach ((string label, TextBox target) in owner._quickLog.ContestBoxes)
            {
                ToolStripMenuItem fieldItem = new(label);
                fieldItem.Click += (s2, e2) => target.Text = owner._clickedWord.Trim().ToUpperInvariant();
                fieldItem.Enabled = hasWord;
                ctx.Items.Insert(next++, fieldItem);
                owner._fieldItems.Add(fieldItem);
            }
        }
    }

    /// <summary>
    /// Holds one batch of results gathered from a bleeps receiver: pings as sender, parsed ping and
    /// frequency, changed chat entries, echo reports and the list of active stations.
    /// </summary>
    private sealed class BleepsBatch
    {
        public BleepsReceiver rx;
        public List<(string, BleepsPing.Parsed, double)> pings;
        public CwWindow owner;
        public List<ChatView.Entry> changed;
        public List<(long, bool, bool, double)> echoes;
        public List<(double, string)> active;

        internal bool IsGone(BleepsReceiver.Message k)
        {
            // True once the message is no longer in the receiver's Messages collection;
            // IsGoneFromReceiver below makes the same test.
            return !rx.Messages.Contains(k);
        }

        internal bool IsGoneFromReceiver(BleepsReceiver.Message k)
        {
            return !rx.Messages.Contains(k);
        }

        internal void ReportPings()
        {
            foreach ((string from, BleepsPing.Parsed ping, double hz) in pings)
            {
                owner.OnBleepsPing(from, ping, hz);
            }
        }

        internal void ShowChanges()
        {
            // Without a panel nothing is shown, and the station list and markers are not updated
            // either.
            if (owner._bleepsPanel == null)
            {
                return;
            }
            if (changed.Count > 0)
            {
                owner._bleepsPanel.Show(changed);
            }
            foreach ((long id, bool first, bool second, double value) in echoes)
            {
                owner._bleepsPanel.HeardBack(id, first, second, value);
            }
            // The batch's active list replaces the window's station list by reference before the
            // markers are redrawn.
            owner._bleepsStations = active;
            owner.UpdateBleepsMarkers();
        }
    }

    private sealed class ColourBar
    {
        public CwWindow owner;
        public Label lblWfSpeed;
        public Panel bar;
        public Panel divOrient;
        public Panel divWfSpeed;

        internal void OnPaletteChanged(object s, EventArgs e)
        {
            // Every handler here returns early while _loadingColours is set, so values pushed in
            // during a load are not written back to settings.
            if (owner._loadingColours || owner._cboPalette.SelectedItem is not string palette)
            {
                return;
            }
            owner._waterfall.Palette = palette;
            // Horizontal and vertical waterfalls keep separate palettes, under wf_palette_h and
            // wf_palette.
            owner._settings.Set("cw", owner._waterfall.Horizontal ? "wf_palette_h" : "wf_palette", palette);
            owner._settings.Save();
        }

        internal void OnCurveChanged(object s, EventArgs e)
        {
            // The label updates before the loading check, so it shows the loaded value too.
            owner._lblCurve.Text = $"Curve {owner._tbCurve.Value} dB";
            if (owner._loadingColours)
            {
                return;
            }
            owner._waterfall.CurveDb = owner._tbCurve.Value;
            owner._settings.Set("cw", "wf_curve_db", owner._tbCurve.Value);
            owner._settings.Save();
        }

        internal void OnVerticalChanged(object s, EventArgs e)
        {
            if (owner._loadingColours)
            {
                return;
            }
            // Ticking Vertical switches orientation. Unticking either box only redraws the colour
            // row, which leaves the orientation unchanged.
            if (owner._chkVertical.Checked)
            {
                owner.SetHorizontal(false);
                return;
            }
            owner.ShowColourRow();
        }

        internal void OnHorizontalChanged(object s, EventArgs e)
        {
            if (owner._loadingColours)
            {
                return;
            }
            if (owner._chkHorizontal.Checked)
            {
                owner.SetHorizontal(true);
                return;
            }
            owner.ShowColourRow();
        }

        internal void OnWfSpeedChanged(object s, EventArgs e)
        {
            if (owner._loadingColours || owner._cboWfSpeed.SelectedIndex < 0)
            {
                return;
            }
            // WfSpeeds is indexed by the combo position, so the two must list speeds in the same
            // order.
            owner._hColsPerSec = WfSpeeds[owner._cboWfSpeed.SelectedIndex];
            if (owner._hPace != null)
            {
                // Step is the number of audio samples per waterfall column, kept at least 1; for
                // example, a 12000 Hz sample rate at 10 columns a second gives 1200.
                owner._hPace.Step = Math.Max(1, owner._hPace.SampleRate / owner._hColsPerSec);
            }
            owner._settings.Set("cw", "wf_cols_per_sec", owner._hColsPerSec);
            owner._settings.Save();
        }

        internal void LayoutBar()
        {
            int gap = owner.LogicalToDeviceUnits(2);
            int space = owner.LogicalToDeviceUnits(8);
            // leftEnd is where the right-hand group may start at the earliest, after the
            // auto-contrast box, a 16-unit gap and the vertical box.
            int leftEnd = owner._chkAutoContrast.Right + owner.LogicalToDeviceUnits(16) + owner._chkVertical.Width + gap;
            int speedW = space + space + lblWfSpeed.Width + gap + owner._cboWfSpeed.Width;
            // _colourRowNeed records the full width the row needs for its controls to fit without
            // overlap.
            owner._colourRowNeed = leftEnd + owner._chkHorizontal.Width + speedW + space;
            // The orientation boxes and speed controls are right-aligned, but never pushed left of
            // leftEnd; on a narrow bar they spill past the right edge instead.
            owner._chkHorizontal.Left = Math.Max(leftEnd, bar.ClientSize.Width - space - owner._chkHorizontal.Width - speedW);
            owner._chkVertical.Left = owner._chkHorizontal.Left - gap - owner._chkVertical.Width;
            divOrient.Left = owner._chkVertical.Left - space;
            divWfSpeed.Left = owner._chkHorizontal.Right + space;
            lblWfSpeed.Left = divWfSpeed.Left + space;
            owner._cboWfSpeed.Left = lblWfSpeed.Right + gap;
        }

        internal void OnBarResize(object s, EventArgs e)
        {
            LayoutBar();
        }

        internal void OnBackgroundChanged(object s, EventArgs e)
        {
            owner._lblBackground.Text = $"Background {owner._tbBackground.Value}%";
            if (owner._loadingColours)
            {
                return;
            }
            // The slider percentage becomes a fraction, so 35 gives 0.35.
            owner._waterfall.Background = owner._tbBackground.Value / 100f;
            owner._settings.Set("cw", "wf_background", owner._tbBackground.Value);
            owner._settings.Save();
        }
    }

    private sealed partial class KgReceiverHandlers
    {
        public CwWindow owner;
        public KgStv.KgStvDecoder dec;
        public bool live;

        /// <summary>
        /// True once the window is disposed or has no handle, when BeginInvoke can no longer be
        /// used.
        /// </summary>
        private bool Gone => owner.IsDisposed || !owner.IsHandleCreated;

        internal void OnStarted()
        {
            if (Gone)
            {
                return;
            }
            // The mode name is read before posting, so the UI shows the mode that was current when
            // the callback fired.
            string mode = dec.ModeName;
            owner.BeginInvoke(new Action(() =>
            {
                owner._sstvPanel?.KgStarted(mode);
                owner.SetStatus("Receiving " + mode);
            }));
        }

        internal void OnProgress(Bitmap pic, int bx, int by)
        {
            string mode = dec.ModeName;
            // The mode and block count are captured now, because the decoder may move on before
            // the posted action runs.
            int blocks = dec.BlocksIn;
            if (Gone)
            {
                // Ownership of the bitmap passes to the panel; in every path that doesn't reach
                // the panel it is disposed here or in the posted action.
                pic.Dispose();
                return;
            }
            owner.BeginInvoke(new Action(() =>
            {
                if (owner._sstvPanel != null)
                {
                    owner._sstvPanel.KgProgress(pic, blocks, mode);
                    return;
                }
                pic.Dispose();
            }));
        }

        internal void OnCallsign(string call)
        {
            if (Gone)
            {
                return;
            }
            owner.BeginInvoke(new Action(() => owner.SetStatus(dec.ModeName + ": " + call)));
        }

        internal void OnText(string text)
        {
            // Whitespace-only text is ignored. Anything else is shown, put in the status line with
            // line breaks flattened to spaces, and saved as received text with the live flag.
            text = text.Trim();
            if (text.Length == 0 || Gone)
            {
                return;
            }
            string mode = dec.ModeName;
            owner.BeginInvoke(new Action(() =>
            {
                owner._sstvPanel?.RxText(text);
                owner.SetStatus("Text (" + mode + "): " + text.ReplaceLineEndings(" "));
                SaveSstvText(text, mode, live, "rx");
            }));
        }

        internal void OnBsrIncoming(int count, string mode)
        {
            if (Gone)
            {
                return;
            }
            owner.BeginInvoke(new Action(() =>
            {
                owner._sstvPanel?.KgBsrIncoming(count, mode);
                // The count grows as the request comes in, with singular or plural wording for one
                // block.
                owner.SetStatus($"Receiving a BSR request ({mode}): {count} block{(count == 1 ? "" : "s")} asked so far");
            }));
        }

        internal void OnBsrRequest(string call, int[] blocks, string mode)
        {
            if (Gone)
            {
                return;
            }
            owner.BeginInvoke(new Action(() =>
            {
                string who = call.Length > 0 ? call : "A station";
                AppLogger.App.Info($"SSTV: BSR request heard from '{call}' in {mode}: {blocks.Length} blocks");
                // A resend is offered only while receiving live, with a picture of ours kept, and
                // within 30 minutes of sending it.
                bool canResend = live && owner._kgTxPicture != null
                    && DateTime.UtcNow - owner._kgTxAt < TimeSpan.FromMinutes(30);
                if (canResend)
                {
                    // The requested block numbers are stored for SendResend, and the panel shows
                    // how many there are.
                    owner._bsrAsked = blocks;
                    owner._sstvPanel?.SetResend(blocks.Length);
                }
                owner.SetStatus($"{who} asks for {blocks.Length} blocks again (BSR, {mode})" + (canResend ? " - Resend sends them" : ""));
                owner._sstvPanel?.RxText($"BSR: {who} asks for {blocks.Length} blocks again");
                // Any earlier popup is closed before the new one is made. Its close handler clears
                // _bsrPopup, which is then reassigned at once.
                owner._bsrPopup?.Close();
                owner._bsrPopup = new BsrPopup(
                    $"{who} asks for {blocks.Length} block{(blocks.Length == 1 ? "" : "s")} again ({mode})."
                        + (canResend ? "" : "\nNo picture of ours to send again."),
                    canResend ? new Action(owner.SendResend) : null);
                owner._bsrPopup.FormClosed += OnBsrPopupClosed;
                owner._bsrPopup.ShowOver(owner);
            }));
        }

        internal void OnBsrPopupClosed(object s, FormClosedEventArgs e)
        {
            // Clears the reference only if the closing popup is still the current one, so an older
            // popup closing cannot drop the newer one.
            if (owner._bsrPopup == s)
            {
                owner._bsrPopup = null;
            }
        }

        internal void OnRepaired(Bitmap pic, bool complete)
        {
            string mode = dec.ModeName;
            if (Gone)
            {
                pic.Dispose();
                return;
            }
            owner.BeginInvoke(new Action(() =>
            {
                // Live reception repairs the last saved picture; otherwise the picture loaded from
                // a WAV file is used.
                string path = live ? owner._kgLastPath : owner._kgWavPath;
                // The repaired image overwrites only a file that already exists, then its
                // completeness is recorded. Save errors are logged and do not stop the panel
                // update.
                if (path != null && System.IO.File.Exists(path))
                {
                    try
                    {
                        pic.Save(path, ImageFormat.Png);
                        SstvInfo.SetPicture(path, complete);
                    }
                    catch (Exception ex)
                    {
                        AppLogger.App.Exception("SSTV repair", ex);
                    }
                }
                AppLogger.App.Info($"SSTV: {mode} picture repaired by resent blocks{(complete ? ", complete now" : "")}, {path ?? "not saved"}");
                if (owner._sstvPanel != null)
                {
                    owner._sstvPanel.KgDone(pic, complete, mode + " (repaired)", path);
                }
                else
                {
                    pic.Dispose();
                }
                owner.SetStatus(mode + " picture repaired" + (complete ? " - complete now" : ""));
                // Automatic upload applies only to live reception with a saved path, and only when
                // SstvUpload.AutoRx allows it for the current settings.
                if (live && path != null && SstvUpload.AutoRx(owner._settings))
                {
                    owner.UploadSstv(path, true);
                }
                if (live)
                {
                    // After a live repair, the blocks still missing are taken from the decoder,
                    // and the panel's BSR count is updated from them.
                    owner._kgMissing = dec.LastMissing;
                    owner._sstvPanel?.SetBsr(owner._kgMissing.Length);
                }
            }));
        }
    }
}
