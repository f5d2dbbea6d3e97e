/*
 * Handles three things on the main form: following WSJT-X, logging QSOs that arrive as ADIF over
 * UDP, and keeping the transverter, QO-100 and satellite parts of the QSO entry up to date. A
 * double-click in WSJT-X fills the entry through FillFromWsjtx. TakeWsjtxDecode caches the reports
 * heard per call in _wsjtxHeard. OnUdpQsoReceived then stamps, stores, saves and uploads the
 * logged record and clears the followed entry. The transverter comes from the rig's Trv or, with
 * no rig, from TransverterFromSettings; UpdateTransverterMark and UpdateDownlink drive the
 * downlink row and fill or undo the satellite and propagation boxes, tracked by _qoSatFilled and
 * _satFilled. RememberQoUplink writes the last uplink to settings, where ParkOnQo100IfOutside
 * reads it on the first rig reading.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Linq;
using ShackAssistant.Models;
using ShackAssistant.Helpers;
using ShackAssistant.Helpers.Audio;
using ShackAssistant.Forms;
using FlashCap;

namespace ShackAssistant
{
    public partial class MainForm : Form
    {
        // ── WSJT-X follow ────────────────────────────────────────────────────────

        void StopWsjtxFollow()
        {
            // The timer goes first, then the connection; every follow field is reset, including
            // the port to 0, so a later start finds nothing left over.
            _wsjtxTimer?.Stop();
            _wsjtxTimer?.Dispose();
            _wsjtxTimer = null;
            _wsjtx?.Dispose();
            _wsjtx = null;
            _wsjtxFollower = null;
            _wsjtxPort = 0;
        }

        /// <summary>A decode has been double-clicked in WSJT-X: its call, grid and report are put down.</summary>
        void FillFromWsjtx(string call, string grid, string sent)
        {
            // A non-empty callsign that is not the one last filled from WSJT-X counts as typed by
            // hand and is never overwritten: with _wsjtxFilled "DL1ABC" and "F4XYZ" typed, a click
            // on any call is refused.
            string current = txtCallsign.Text.Trim();
            if (current.Length > 0 && !current.Equals(_wsjtxFilled, StringComparison.OrdinalIgnoreCase))
            {
                // _wsjtxRefused makes the log line appear once per refused call, so repeated
                // clicks on the same call stay quiet, while the follower is told each time.
                if (!call.Equals(_wsjtxRefused, StringComparison.OrdinalIgnoreCase))
                {
                    _wsjtxRefused = call;
                    AppLogger.App.Info($"WSJT-X: {call} not taken over - the entry window holds {current}, typed by hand (empty it or log to follow again)");
                }
                _wsjtxFollower?.NotTaken();
                return;
            }
            // Accepted, so the refusal memory is cleared and a later refusal of the same call is
            // logged again.
            _wsjtxRefused = "";
            // A click on the call already in the box keeps the other fields and only refreshes
            // grid, report and received. A different call first wipes the old entry and records
            // the new call in _wsjtxFilled, so the next click may replace it. The QRZ lookup runs
            // only when the call changes.
            if (!current.Equals(call, StringComparison.OrdinalIgnoreCase))
            {
                if (current.Length > 0)
                    WipeFields(true, true);
                txtCallsign.Text = _wsjtxFilled = call;
                if (_settings.UseQrzLookup)
                    QrzLookup(false);
            }
            // Empty grid or report text leaves whatever the field already holds.
            if (grid.Length > 0)
                txtLocator.Text = grid;
            if (sent.Length > 0)
                txtSent.Text = sent;
            // A report already heard from this call before the click goes straight into Received.
            if (_wsjtxHeard.TryGetValue(call, out var heard))
                txtReceived.Text = heard;
        }

        // ── WSJT-X: filling the QSO from what has been heard ─────────────────────

        /// <summary>A decode that might be the last received report on the call being filled.</summary>
        void TakeWsjtxDecode(string message)
        {
            // Nothing is cached unless a follow is running; a null from HeardReport means the
            // message is not a report for _wsjtxDe.
            var heard = _wsjtxFollower == null
                ? null : Wsjtx.HeardReport(message, _wsjtxDe);
            if (heard == null)
                return;
            // Keyed by call, so a later decode overwrites an earlier one and the last report heard
            // wins.
            _wsjtxHeard[heard.Value.call] = heard.Value.report;
            // Received changes only when the call was filled from WSJT-X and still stands in the
            // callsign box; otherwise the report is only cached for a later fill.
            if (heard.Value.call.Equals(_wsjtxFilled, StringComparison.OrdinalIgnoreCase)
                && heard.Value.call.Equals(txtCallsign.Text.Trim(), StringComparison.OrdinalIgnoreCase))
                txtReceived.Text = heard.Value.report;
        }

        // ── UDP ADIF QSO received ─────────────────────────────────────────────────

        void OnUdpQsoReceived(QsoRecord rec)
        {
            // If the logbook is missing, we can't log the QSO!
            if (_logStore == null)
            {
                // The record is not kept anywhere; after this warning it is gone.
                MessageBox.Show(this,
                    $"UDP ADIF record received, but no logbook is loaded!\nOpen a logbook and try again.",
                    "UDP ADIF", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Outside contests, while following WSJT-X with the setting on, the typed callsign,
            // name and locator are handed over with the record.
            if (_settings.WsjtxLogQrz && _wsjtxFollower != null && !Contest.On)
                Wsjtx.AddFromEntry(rec, txtCallsign.Text, txtName.Text, txtLocator.Text);

            // A QSO inside the QO-100 transponder is stamped with the satellite fields
            if (decimal.TryParse((rec.Frequency ?? "").Trim().Replace(',', '.'),
                NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var mhz) && Qo100.InTransponder((long)decimal.Round(mhz * 1_000_000)))
                Qo100.StampLog(rec, _hamlib?.Trv ?? TransverterFromSettings());
            // Before this, the frequency is read as MHz with a comma allowed: "10489,750" gives
            // 10489.75 MHz, then 10_489_750_000 Hz, which is checked against the transponder. The
            // satellite fields, own references and queue flags all go on the record before it is
            // added and saved, so the stored copy carries them.
            StampMyRefs(rec);
            AutoQueue(rec, _settings.AutoQueueUdp);
            _logbook.AddRecord(rec);
            // Remembered as an empty string when the record has no callsign.
            _sessionLastWorked = rec.Callsign ?? "";
            PushUdpStatus();
            // Saving follows the add, so the backup and the file include this QSO.
            BackupAndSave(rec);

            // Open windows are refreshed only after the record is in the logbook; a window that is
            // not open is skipped.
            _logbookWindow?.RefreshGrid();
            _logbookWindow?.UpdateQueueButton();
            _logbookWindow?.UpdateLotwButton();
            UpdateWorkedBefore();
            UpdateTitle();
            UpdateOperatingInfo();
            _scoreWindow?.Refresh_();
            UpdateMyRefsCounter();
            // The value is printed as MHz with three decimals, "14.074" stays "14.074";
            // unparseable text is shown as it came, and null as empty.
            string freqLabel = double.TryParse(rec.Frequency,
                System.Globalization.NumberStyles.Any, CultureInfo.InvariantCulture,
            out double freqHz) ? $"{freqHz:F3}" : (rec.Frequency ?? "");
            lblStatusLeft.Text = $"Last QSO (UDP): {rec.Callsign} at {rec.Time} on " +
                                  $"{freqLabel} MHz ({rec.Mode})";

            // The popup shows before the uploads start.
            ShowUdpQsoPopup(rec);

            // None of the uploads is awaited here.
            QrzUploadAsync(rec);
            ClubLogUploadAsync(rec);
            Qo100DxUploadAsync(rec);
            EqslUploadAsync(rec);
            HrdLogUploadAsync(rec);
            _decodeAlert?.LogbookChanged();

            // DX cluster: the spotting fields are filled from the QSO
            if (_dxClusterWindow != null && !_dxClusterWindow.IsDisposed)
            {
                // Example: mode FT8, received "-12", own locator JO31, grid JO62 gives "FT8 -12dB
                // JO31 <> JO62 TNX QSO". Other modes take the report as it came, and no grid drops
                // the locator part.
                string grid = rec.Locator;
                string gridPart = !string.IsNullOrEmpty(grid) ? " " + _settings.StationLocator + " <> " + grid : "";
                var reportModes = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "FT8", "FT4", "MFSK" };
                string reportPart = reportModes.Contains(rec.Mode) ? rec.Received + "dB" : rec.Received;
                string comment = $"{rec.Mode} {reportPart}{gridPart} TNX QSO".Trim();
                _dxClusterWindow.SetSpottingFields(rec.Callsign ?? "", rec.Frequency, comment);
            }

            // The followed WSJT-X QSO is done: the entry is cleared for the next one
            if (_wsjtxFollower != null)
            {
                // The heard cache is emptied for every logged QSO. The entry is wiped only while
                // it still holds the logged call, and the filled-call memory is reset with it.
                _wsjtxFollower.Logged(rec.Callsign);
                _wsjtxHeard.Clear();
                if (txtCallsign.Text.Trim().Equals(rec.Callsign?.Trim(),
                        StringComparison.OrdinalIgnoreCase))
                {
                    WipeFields(true, true);
                    _wsjtxFilled = "";
                }
            }
        }

        /// <summary>
        /// Created once and shared by every popup.
        /// </summary>
        static readonly Font UdpPopupFont = new("Arial", 14F, FontStyle.Bold);

        void ShowUdpQsoPopup(QsoRecord rec)
        {
            // Sizes scale with the form's DPI: at 144 DPI, sc is 1.5, so the 300x100 popup becomes
            // 450x150 and the 16 margin becomes 24.
            float sc = DeviceDpi / 96f;
            int dpx(int v) => (int)Math.Round(v * sc);

            var popup = new ToastForm
            {
                FormBorderStyle = FormBorderStyle.None,
                StartPosition = FormStartPosition.Manual,
                Size = new Size(dpx(300), dpx(100)),
                BackColor = Color.FromArgb(30, 30, 30),
                ShowInTaskbar = false
            };

            var lbl = new Label
            {
                Text = $"QSO logged!\n\n{rec.Callsign}   {rec.Time}   {rec.Band}   {rec.Mode}",
                ForeColor = Color.LimeGreen,
                Font = UdpPopupFont,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleCenter
            };

            UITheme.Outline(popup);
            popup.Controls.Add(lbl);

            // Placed at the top-left corner of the working area of the screen that holds the main
            // form.
            var screenBounds = Screen.FromControl(this).WorkingArea;
            popup.Location = new Point(
                screenBounds.Left + dpx(16),
                screenBounds.Top + dpx(16));
            popup.Show();

            // After 3000 ms the timer stops itself before closing the popup, so the tick fires
            // once.
            var timer = new System.Windows.Forms.Timer { Interval = 3000 };
            timer.Tick += (_, _) => { timer.Stop(); popup.Close(); popup.Dispose(); };
            timer.Start();
        }

        /// <summary>The transverter setup, from settings alone. Once a rig is connected
        /// the rig's own object is used</summary>
        internal Transverter TransverterFromSettings()
        {
            // QO-100 ignores TrvOn and TrvOffsetHz; Qo100.For builds it from the IF start, and
            // OutBand stays empty when it does not apply.
            if (_settings.TrvMode == "qo100")
            {
                var q = Qo100.For(true, _settings.TrvIfStartHz);
                q.OutBand = q.Applies ? BandFor(q.OutLowHz / 1e6) : "";
                return q;
            }
            // An unknown IF band gives a transverter with a 0..0 IF range and no OutBand.
            // Otherwise the MHz bounds become Hz: band 144-146 gives 144_000_000..146_000_000, and
            // OutBand is the band of the output's low edge.
            var band = BandRange(_settings.TrvIfBand);
            if (band == null)
                return new Transverter(_settings.TrvOn, _settings.TrvOffsetHz, 0, 0);
            var t = new Transverter(_settings.TrvOn, _settings.TrvOffsetHz,
                (long)Math.Round(band.Value.Min * 1e6), (long)Math.Round(band.Value.Max * 1e6));
            t.OutBand = BandFor(t.OutLowHz / 1e6);
            return t;
        }

        /// <summary>The rig's dial has to stay inside the transverter IF. Said once per visit
        /// outside it</summary>
        void WarnIfOffTransverter()
        {
            // No rig or no active transverter: the flag is reset, so a later excursion warns
            // again.
            var t = _hamlib?.Trv;
            if (t == null || !t.Applies || _hamlib == null)
            {
                _trvOffSaid = false;
                return;
            }
            long hz = _hamlib.LastRigFrequencyHz;
            // A dial of 0 or below counts as not yet read. Coming back inside the IF resets the
            // flag. With IF 28_000_000..30_000_000, a dial of 27_900_000 warns once, however long
            // it stays there.
            if (!(hz > 0 && (hz < t.IfLowHz || hz > t.IfHighHz)))
            {
                _trvOffSaid = false;
                return;
            }
            if (_trvOffSaid)
                return;
            _trvOffSaid = true;
            // The QO-100 message reports the uplink from LastFrequencyHz, and the other one the
            // rig dial.
            if (t.IsQo100)
            {
                long uplink = _hamlib.LastFrequencyHz;
                lblStatusLeft.Text = "Outside the QO-100 transponder";
                AppLogger.Hamlib.Warn($"Outside the QO-100 transponder: uplink {Transverter.Mhz(uplink)} MHz");
            }
            else
            {
                lblStatusLeft.Text = "Radio outside the " + (t.IsQo100 ? "QO-100" : "transverter") + " IF";
                AppLogger.Hamlib.Warn("Rig outside the transverter IF: " + Transverter.Mhz(hz) + " MHz");
            }
        }

        void UpdateTransverterMark()
        {
            // A connected rig's transverter wins over the one built from settings.
            var t = _hamlib?.Trv ?? TransverterFromSettings();
            bool act = t.Applies;
            bool shifted = act && t.OffsetHz != 0;
            // The mark shows only for an active transverter with a nonzero offset. For QO-100 it
            // shows only in contests, since otherwise the QO row carries it.
            lblTrvMark.Visible = shifted && (!t.IsQo100 || Contest.On); // QO-100: its own row beside the frequency box
            UpdateFreqFieldColor();
            lblTrvMark.Text = shifted ? t.Label : "";
            if (shifted && t.IsQo100)
                _trvTip.Tip(lblTrvMark,
                    $"QO-100 mode: the radio works on {Transverter.Mhz(t.IfLowHz)} - {Transverter.Mhz(t.IfHighHz)} MHz, " +
                    $"you see and log the uplink {Transverter.Mhz(t.OutLowHz)} - {Transverter.Mhz(t.OutHighHz)} MHz, " +
                    $"and every QSO " +
                    $"in that window is logged with the downlink (+{Transverter.Mhz(8_089_500_000L)} MHz), " +
                    $"PROP_MODE {"SAT"} and SAT_NAME {"QO-100"}. " +
                    $"Switch it off under Settings -> Rig Profile -> Transverter.");
            else if (shifted)
                _trvTip.Tip(lblTrvMark,
                    $"A transverter is in line: the radio works on {Transverter.Mhz(t.IfLowHz)} - {Transverter.Mhz(t.IfHighHz)} MHz " +
                    $"and everything you see and log is the real frequency, " +
                    $"{Transverter.Mhz(t.OutLowHz)} - {Transverter.Mhz(t.OutHighHz)} MHz. " +
                    $"Switch it off under Settings -> Rig Profile -> Transverter.");
            // The entry is laid out again only when the wanted row state differs from the shown
            // one and no layout is running, which keeps LayoutQsoEntry from re-entering; otherwise
            // only the downlink text is refreshed.
            UpdateTitle();
            // The RX pill appears and goes with QO-100 / sat, even when the frequency only changed.
            if (!_layingOutEntry && QoRowWanted() != _qoRowShown)
                LayoutQsoEntry();
            else
                UpdateDownlink();
        }

        /// <summary>
        /// Contests never get the row. Outside them it is wanted for an active QO-100 transverter
        /// or a rig in satellite mode.
        /// </summary>
        bool QoRowWanted()
        {
            if (Contest.On)
                return false;
            var t = _hamlib?.Trv ?? TransverterFromSettings();
            return (t.IsQo100 && t.Applies) || SatRowWanted;
        }

        /// Hamlib says the rig is flying a satellite
        bool SatRowWanted => _satOn && _hamlib != null && !(_hamlib.Trv.IsQo100 && _hamlib.Trv.Applies);

        // The satellite glyph from the emoji font
        static Image SatIcon(int px) => Helpers.Audio.Bleeps.BleepsEmoji.Picture("🛰", px);

        /// <summary>
        /// Fills FREQ_RX and SAT while the satellite row shows a known MAIN frequency: _satRxHz
        /// 435_300_000 gives "435.300000". The undo runs only after a fill, clears FREQ_RX only if
        /// the text is still the one put in, so a hand edit survives, and resets SAT to the first
        /// item.
        /// </summary>
        void ApplySatFields()
        {
            if (SatRowWanted && _qoRowShown && _satRxHz > 0)
            {
                // The MAIN frequency is the receive band and sets what is logged: FREQ is the
                // uplink (SUB), FREQ_RX the MAIN.
                string rx = (_satRxHz / 1e6).ToString("0.000000", CultureInfo.InvariantCulture);
                // Written only on a change, so an unchanged value raises no TextChanged.
                if (txtFreqRx.Text != rx)
                    txtFreqRx.Text = rx;
                if (cmbPropagation.Items.Contains("SAT")
                    && cmbPropagation.SelectedItem as string != "SAT")
                    cmbPropagation.SelectedItem = "SAT";
                _satFilled = true;
                _satFilledRx = rx; // The exact text put in, emptied only if still there
                return;
            }
            if (_satFilled && !SatRowWanted)
            {
                if (txtFreqRx.Text == _satFilledRx)
                    txtFreqRx.Text = "";
                if (cmbPropagation.SelectedItem as string == "SAT"
                    && cmbPropagation.Items.Count > 0)
                    cmbPropagation.SelectedIndex = 0;
                _satFilled = false;
                _satFilledRx = "";
            }
        }

        void PlaceDownlinkRow()
        {
            // The labels, their tooltip and the TextChanged hook are made on the first call only,
            // so the handler is not added again on every layout.
            if (_lblDownlinkCap == null)
            {
                _lblDownlinkCap = new Label
                {
                    Text = "RX (MHz):", AutoSize = false,
                    TextAlign = lblFreq.TextAlign, ForeColor = lblFreq.ForeColor
                };
                _lblDownlink = new Label
                {
                    AutoSize = false, TextAlign = ContentAlignment.MiddleLeft,
                    ForeColor = Color.FromArgb(0, 110, 60)
                };
                _trvTip.Tip(_lblDownlink, "The QO-100 downlink: where your signal comes back, " +
                    $"{Transverter.Mhz(8_089_500_000L)} MHz above the uplink in the frequency box. " +
                    $"It is logged with every QSO as FREQ_RX.");
                grpQsoEntry.Controls.AddRange(new Control[] { _lblDownlinkCap, _lblDownlink });
                _lblDownlinkCap.Font = lblFreq.Font;
                _lblDownlink.Font = txtFrequency.Font;
                txtFrequency.TextChanged += (_, _) => UpdateDownlink();
            }
            // Each call places the row one entry step below the frequency label and box.
            int dy = _entryRowStep;
            _lblDownlinkCap.Bounds = new Rectangle(lblFreq.Left, lblFreq.Top + dy, lblFreq.Width, lblFreq.Height);
            _lblDownlink.Bounds = new Rectangle(txtFrequency.Left, txtFrequency.Top + dy, txtFrequency.Width, txtFrequency.Height);
            _lblDownlinkCap.Visible = _lblDownlink.Visible = true;
            UpdateDownlink();
        }

        void UpdateDownlink()
        {
            // Nothing to do before the row exists or while it is hidden.
            if (_lblDownlink == null || !_qoRowShown) return;
            // Cap height 24 gives an 18 px icon, never under 12. It is rebuilt only when the
            // current image's height differs from that value clamped to 8..144.
            int pillH = Math.Max(12, _lblDownlinkCap.Height - 6);
            if (_lblDownlinkCap.Image == null || _lblDownlinkCap.Image.Height != Math.Clamp(pillH, 8, 144))
            {
                _lblDownlinkCap.Image = SatIcon(pillH);
                _lblDownlinkCap.ImageAlign = ContentAlignment.MiddleLeft;
            }
            if (SatRowWanted)
            {
                // The rig flies a satellite: MAIN is the receive band, the one shown
                // and logged as FREQ_RX. _satRxHz is nonzero only once the radio itself
                // has made MAIN the read-write band - before that the pill says -
                _qoInTransponder = false;
                // Four decimals here: 435_300_000 shows as "435.3000".
                _lblDownlink.Text = _satRxHz > 0
                    ? (_satRxHz / 1e6).ToString("F4", CultureInfo.InvariantCulture) : "-";
                _trvTip.Tip(_lblDownlink, _satRxHz > 0
                    ? "The radio is in SATELLITE mode: this is MAIN, the receive band (downlink); " +
                      "the frequency box above is SUB, the transmit band (uplink). The radio only " +
                      "lets the SELECTED band be read: the other one shows the value it had when " +
                      "it was last selected. Logged as FREQ_RX, with PROP_MODE SAT."
                    : "The radio is in SATELLITE mode. MAIN (the receive band, downlink) shows " +
                      "here once it has been selected on the radio - the radio only lets the " +
                      "selected band be read.");
                ApplyQoSatFields();
                ApplySatFields();
                return;
            }
            _trvTip.Tip(_lblDownlink, $"The QO-100 downlink: where your signal comes back, " +
                $"{Transverter.Mhz(8_089_500_000L)} MHz above the uplink in the frequency box. " +
                $"It is logged with every QSO as FREQ_RX.");
            // A probe record with the box's text goes through StampLog just as a logged QSO would.
            // Its result sets _qoInTransponder, and its FrequencyRx is shown, or "-" when none was
            // set.
            var probe = new QsoRecord { Frequency = txtFrequency.Text };
            var t = _hamlib?.Trv ?? TransverterFromSettings();
            _qoInTransponder = Qo100.StampLog(probe, t);
            _lblDownlink.Text = probe.FrequencyRx.Length > 0 ? probe.FrequencyRx : "-";
            ApplyQoSatFields();
        }

        /// <summary>
        /// Puts QO-100 in the satellite box, adding it to the list if missing, and SAT in
        /// propagation while the uplink is in the transponder. The undo only runs after such a fill
        /// and resets each box to its first item only if it still holds the filled value.
        /// </summary>
        void ApplyQoSatFields()
        {
            FollowQoRetain();
            if (_lblDownlink != null && _qoRowShown && _qoInTransponder)
            {
                if (!cmbSatellite.Items.Contains("QO-100"))
                    cmbSatellite.Items.Add("QO-100");
                cmbSatellite.SelectedItem = "QO-100";
                cmbPropagation.SelectedItem = "SAT";
                _qoSatFilled = true;
                return;
            }
            if (_qoSatFilled)
            {
                if (cmbSatellite.SelectedItem as string == "QO-100" && cmbSatellite.Items.Count > 0)
                    cmbSatellite.SelectedIndex = 0;
                if (cmbPropagation.SelectedItem as string == "SAT" && cmbPropagation.Items.Count > 0)
                    cmbPropagation.SelectedIndex = 0;
                _qoSatFilled = false;
            }
        }

        /// <summary>First reading of the rig: a microphone level left over from the DVK is
        /// restored, and under a QO-100 transverter a dial outside the IF is sent back to the
        /// uplink last used, or to the transponder's lower edge. False while no retune is done</summary>
        bool ParkOnQo100IfOutside()
        {
            // Runs once: the pending flag clears only on a positive reading, and until then false
            // is returned so a later reading tries again.
            if (!_qoParkPending || _hamlib == null)
                return false;
            long hz = _hamlib.LastRigFrequencyHz;
            if (hz <= 0)
                return false;
            _qoParkPending = false;
            // Our own microphone level left over from the DVK is put back first
            string leftover = _settings.Get("dvk", "mic_restore", "").Trim();
            if (leftover.Length > 0)
            {
                _micMute.Persist ??= v => { if (!IsDisposed && IsHandleCreated) BeginInvoke(() => { _settings.Set("dvk", "mic_restore", v); _settings.Save(); }); };
                var rig = _hamlib;
                Task.Run(() => _micMute.RestoreLeftover(rig, leftover));
            }
            var t = _hamlib.Trv;
            if (!t.Applies || !t.IsQo100)
                return false;
            // A dial inside the IF needs no retune.
            if (hz >= t.IfLowHz && hz <= t.IfHighHz)
                return false;
            // Digits only; missing or unparseable text leaves last at 0. A stored uplink inside
            // the transponder is the target; otherwise the transverter's output low edge.
            long.TryParse(_settings.Get("hamlib_settings", "trv_qo100_last_hz", "0"),
                NumberStyles.None, CultureInfo.InvariantCulture, out long last);
            long target = Qo100.InTransponder(last) ? last : t.OutLowHz;
            // Timestamp three seconds ahead, covering the retune sent next.
            _qsyWipeSuppressedUntil = DateTime.UtcNow.AddSeconds(3);
            var rigRef = _hamlib;
            // Not awaited: the status text and log line are written at once, before the rig has
            // moved.
            Task.Run(() => rigRef.SetFrequency(target));
            lblStatusLeft.Text = "QO-100: radio set to " + Transverter.Mhz(target) + " MHz";
            AppLogger.Hamlib.Info($"QO-100 park: rig {Transverter.Mhz(hz)} MHz -> uplink {Transverter.Mhz(target)} MHz");
            return true;
        }

        /// <summary>The uplink to come back to: while the dial is in the window, it is
        /// written to settings on a change, so the restart lands on it</summary>
        void RememberQoUplink()
        {
            // Only under an active QO-100 transverter with a rig; an uplink outside the
            // transponder is not stored.
            var t = _hamlib?.Trv;
            if (t == null || !t.Applies || !t.IsQo100 || _hamlib == null)
                return;
            long hz = _hamlib.LastFrequencyHz;
            if (!Qo100.InTransponder(hz))
                return;
            string hzText = hz.ToString(CultureInfo.InvariantCulture);
            // Set only when the stored text differs, so repeated calls on the same dial write
            // nothing.
            if (_settings.Get("hamlib_settings", "trv_qo100_last_hz", "") != hzText)
                _settings.Set("hamlib_settings", "trv_qo100_last_hz", hzText);
        }
    }
}
