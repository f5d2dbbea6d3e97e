/*
 * After a QSO is logged, this code sends it as single-record ADIF to Club Log and to the QO-100 Dx
 * Club on background tasks. Each response is passed back to the UI thread, which sets a status
 * bullet and shows error boxes held back by a shown-once flag. An authentication refusal switches
 * that upload off in the logbook's station settings, saves the logbook and sets a blocked flag,
 * which ResetClubLogBlocked clears. The code also runs the UDP ADIF listener, whose records pass
 * through OnUdpQsoReceived: QO-100 stamping, queueing, saving, window refreshes, a toast, the
 * uploads and the cluster spot fields. The rest keeps the transverter state in step with the form:
 * the off-IF warning, the mark and tooltip, the QO-100 downlink row and satellite fields, parking
 * the rig on the uplink, and remembering the last uplink frequency.
 */
using System.Diagnostics;
using System.IO.Compression;
using ShackAssistant.Helpers;
using ShackAssistant.Models;

namespace ShackAssistant
{
    public partial class MainForm : Form
    {
        // ── Club Log auto-upload ─────────────────────────────────────────

        private void ClubLogUploadAsync(QsoRecord rec)
        {
            // The blocked flag, set after a 403, stops every later attempt until it is reset. The
            // station switch must also read "True" in any letter case.
            if (_clubLogBlocked) return;
            if (!_logbook.StationGet("ClubLogUpload", "").Equals("True", StringComparison.OrdinalIgnoreCase))
                return;

            // Both credentials are trimmed, so a value made only of spaces counts as missing and
            // the upload is skipped with a warning.
            string email    = _logbook.StationGet("ClubLogEmail",    "").Trim();
            string password = _logbook.StationGet("ClubLogPassword", "").Trim();
            if (string.IsNullOrEmpty(email) || string.IsNullOrEmpty(password))
            {
                AppLogger.ClubLog.Warn("Upload skipped — email or App Password not configured");
                return;
            }
            // The ADIF text and the callsign are captured here on the UI thread. The background
            // task then works only on these copies and on the record.
            string adif     = AdifHelper.ExportSingle(rec, _settings.StationCallsign);
            string callsign = _settings.StationCallsign;

            // The task is discarded and the caller returns at once. Anything thrown inside, by the
            // upload or by the UI update, lands in the catch below.
            _ = Task.Run(async () =>
            {
                try
                {
                    AppLogger.ClubLog.Info($"Uploading {rec.Callsign}");
                    var (status, body) = await ClubLogService.UploadQsoAsync(
                        adif, email, password, callsign);

                    AppLogger.ClubLog.Info($"Response HTTP {status}: {body}");

                    // Invoke makes the worker wait until the UI thread has run the switch, because
                    // bullets and message boxes must be handled on that thread.
                    this.Invoke(() =>
                    {
                        switch (status)
                        {
                            case 200:
                                // "OK" normal, "Duplicate QSO" = Club Log already has it (not an error)
                                string lower = body.ToLowerInvariant();
                                // A 200 whose body starts with "duplicate" in any case, for
                                // example "Duplicate QSO", gets the orange bullet instead of the
                                // green one.
                                if (lower.StartsWith("duplicate"))
                                    SetClBullet(Color.DarkOrange); // already in logbook
                                else
                                    SetClBullet(Color.LimeGreen);  // OK
                                // Only a success clears the guard. After one error box, every
                                // further error stays silent, apart from the log, until an upload
                                // gets a 200.
                                _clErrorShown = false; // reset popup guard for next error
                                break;

                            case 403:
                                // Wrong e-mail or App Password — disable auto-upload to avoid IP ban
                                _clubLogBlocked = true;
                                _logbook.Station["ClubLogUpload"] = "False";
                                _logStore?.Save(_logbook);
                                AppLogger.ClubLog.Warn($"403 Auth failed — auto-upload disabled for {callsign}");
                                SetClBullet(Color.Red);
                                // This box is not held back by _clErrorShown. Because the block is
                                // already set, it can appear only once until the block is reset.
                                MessageBox.Show(this,
                                    "Club Log authentication failed (403).\n\n" +
                                    "Check your e-mail and Application Password in\n" +
                                    "File → Station Setup → Upload.\n\n" +
                                    "Auto-upload has been disabled to prevent IP blocking.",
                                    "Club Log — Authentication Error",
                                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                                break;

                            case 400:
                                // Bad request — likely an invalid ADIF field (bad mode, missing field, etc.)
                                AppLogger.ClubLog.Warn($"400 Bad Request for {rec.Callsign}: {body}");
                                SetClBullet(Color.Red);
                                // The same shown-once guard covers 400, 500, 0, any other status
                                // and the exception path, so one popup stands for a run of
                                // failures.
                                if (!_clErrorShown)
                                {
                                    _clErrorShown = true;
                                    MessageBox.Show(this,
                                        "Club Log rejected this QSO (HTTP 400 — invalid data).\n\n" + body,
                                        "Club Log Upload Error",
                                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                                }
                                break;

                            case 500:
                                // Club Log server error — may be temporary
                                AppLogger.ClubLog.Warn($"500 Server Error for {rec.Callsign}: {body}");
                                SetClBullet(Color.Red);
                                if (!_clErrorShown)
                                {
                                    _clErrorShown = true;
                                    MessageBox.Show(this,
                                        "Club Log server error (HTTP 500). Try again later.",
                                        "Club Log Upload Error",
                                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                                }
                                break;

                            case 0:
                                // Network / DNS / connection failure
                                AppLogger.ClubLog.Warn($"Network error for {rec.Callsign}: {body}");
                                SetClBullet(Color.Red);
                                if (!_clErrorShown)
                                {
                                    _clErrorShown = true;
                                    MessageBox.Show(this,
                                        "Club Log network error:\n" + body,
                                        "Club Log Upload Error",
                                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                                }
                                break;

                            default:
                                AppLogger.ClubLog.Warn($"Unexpected HTTP {status} for {rec.Callsign}: {body}");
                                SetClBullet(Color.Red);
                                if (!_clErrorShown)
                                {
                                    _clErrorShown = true;
                                    MessageBox.Show(this,
                                        $"Club Log unexpected response (HTTP {status}):\n{body}",
                                        "Club Log Upload Error",
                                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                                }
                                break;
                        }
                    });
                }
                catch (Exception ex)
                {
                    // The exception is logged with the record's callsign. The red bullet and the
                    // guarded box are then shown on the UI thread, as for an HTTP error.
                    AppLogger.ClubLog.Exception($"Upload exception for {rec.Callsign}", ex);
                    this.Invoke(() =>
                    {
                        SetClBullet(Color.Red);
                        if (!_clErrorShown)
                        {
                            _clErrorShown = true;
                            MessageBox.Show(this,
                                ex.Message,
                                "Club Log Upload Error",
                                MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        }
                    });
                }
            });
        }

        // Called when station settings are saved (user may have fixed the password)
        private void ResetClubLogBlocked()
        {
            // Only the in-memory blocks of both uploaders are cleared here. Each upload still
            // reads its station switch on every call, so that switch must be "True" again too.
            _clubLogBlocked = false;
            _qo100DxBlocked = false;
        }

        private void Qo100DxUploadAsync(QsoRecord rec)
        {
            // Only records that Qo100DxService.IsQo100 accepts are sent. A key that is empty after
            // trimming skips the upload with a warning.
            if (_qo100DxBlocked || !Qo100DxService.IsQo100(rec)) return;
            if (!_logbook.StationGet("Qo100DxUpload", "").Equals("True", StringComparison.OrdinalIgnoreCase))
                return;

            string key = _logbook.StationGet("Qo100DxApiKey", "").Trim();
            if (key.Length == 0)
            {
                AppLogger.App.Warn("QO-100 Dx Club upload skipped - no API key");
                return;
            }

            // The ADIF text and the callsign are taken before the task starts, so the worker uses
            // only these values and the key.
            string adif = AdifHelper.ExportSingle(rec, _settings.StationCallsign);
            string call = rec.Callsign;
            _ = Task.Run(async () =>
            {
                var (status, bodyRaw) = await Qo100DxService.UploadQsoAsync(adif, key);
                string body = bodyRaw;
                // Explain turns the status and body into the text used both in the log warning and
                // in the error box.
                string what = Qo100DxService.Explain(status, body);
                if (status == 200) AppLogger.App.Info("QO-100 Dx Club: " + call + " accepted");
                else AppLogger.App.Warn("QO-100 Dx Club: " + call + " " + what);

                // With no window handle there is nothing to update, so the result ends with the
                // log line.
                if (!IsHandleCreated) return;
                // BeginInvoke, not Invoke: the upload does not wait for the UI thread.
                // Skip it if the window is gone.
                try { BeginInvoke(() =>
                {
                    // A 200 sets the OK bullet and stops. Any other status first sets the error
                    // bullet.
                    if (status == 200) { SetQoBullet(UploadOk); return; }
                    SetQoBullet(UploadError);
                    // A 401 is handled like Club Log's 403: blocked in memory, switched off,
                    // saved, labels refreshed, and shown without the shown-once guard.
                    if (status == 401)
                    {
                        _qo100DxBlocked = true;
                        _logbook.Station["Qo100DxUpload"] = "False";
                        _logStore?.Save(_logbook);
                        UpdateUploadLabels();
                        MessageBox.Show(this,
                            "The QO-100 Dx Club refused the API key (401).\n\n" +
                            "Check it in File -> Station Setup -> Upload.\n\n" +
                            "Auto-upload to the QO-100 Dx Club has been switched off for this logbook.",
                            "QO-100 Dx Club - API key",
                            MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }
                    // Other failures show a single box while _qoErrorShown stays set. Later ones
                    // are only logged.
                    if (_qoErrorShown) return;
                    _qoErrorShown = true;
                    MessageBox.Show(this,
                        "QO-100 Dx Club, " + call + ": " + what,
                        "QO-100 Dx Club Upload Error",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }); } catch (ObjectDisposedException) { }
            });
        }

        private void StartUdpAdif()
        {
            // Any running listener is stopped before a new one is made, so a second call rebinds
            // instead of running two. A port that does not parse or lies outside 1–65535 falls
            // back to 2333; for example, "70000" gives 2333.
            _udpAdif?.Stop();
            if (!int.TryParse(_settings.Get("UDP_ADIF_Settings", "udp_adif_port", "2333"),
                              out int port) || port < 1 || port > 65535) port = 2333;
            _udpAdif = new UdpAdifListener(_dxcc, _settings, this);
            // The handler is attached before Start, so a record arriving right after the socket
            // opens already has a receiver.
            _udpAdif.QsoReceived += OnUdpQsoReceived;
            try { _udpAdif.Start(port); }
            catch (Exception ex)
            {
                // A start failure, such as a port already in use, is only reported. No retry is
                // made.
                MessageBox.Show(this, $"Could not start UDP ADIF listener on port {port}:\n{ex.Message}",
                    "UDP ADIF", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private void PushUdpStatus()
        {
            // The UDP status gets the station data, the rig name, the last callsign worked in this
            // session, and the contest name only while a contest is on.
            _udpRadioStatus?.UpdateStation(
                _settings.StationCallsign, _settings.StationOperator, RigModelName(),
                _settings.StationLocator, _settings.StationLocation,
                _sessionLastWorked, Contest.On ? Contest.Name : "");
        }

        // The running contest's display name, or its short name when none is set.
        private string ContestDisplayName()
        {
            // With no current contest, the result is "". Otherwise a DisplayName entry with
            // non-blank text wins, trimmed, over the contest's Name.
            var cp = Contest.Current;
            if (cp == null) return "";
            return cp.Raw.TryGetValue("DisplayName", out var d) && d.Trim().Length > 0 ? d.Trim() : cp.Name;
        }

        // The name of the connected rig, as the radio list spells it: a UDP client can
        // then show which radio the log was made with. Empty when no rig model is set.
        private string RigModelName()
        {
            int model = _settings.RigModel;
            // A model of zero or below, or a model number missing from HamlibNative.RigModels,
            // gives "".
            return model <= 0 ? "" : HamlibNative.RigModels.FirstOrDefault(r => r.Model == model)?.Name ?? "";
        }

        private void OnUdpQsoReceived(QsoRecord rec)
        {
            // Without a loaded logbook the record is dropped; nothing is queued, saved or
            // uploaded.
            if (_logStore == null)
            {
                MessageBox.Show(this, "UDP ADIF record received, but no logbook is loaded!\nOpen a logbook and try again.",
                    "UDP ADIF", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // The frequency is read as MHz, with a comma accepted as the decimal point. For
            // example, "10489,55" becomes 10489.55 MHz, that is 10489550000 Hz. If that lies in
            // the transponder, the record is stamped using the live rig's transverter or, with no
            // rig, the one from settings.
            if (decimal.TryParse((rec.Frequency ?? "").Trim().Replace(',', '.'),
                    System.Globalization.NumberStyles.AllowDecimalPoint,
                    System.Globalization.CultureInfo.InvariantCulture, out decimal urxMhz)
                && Qo100.InTransponder((long)decimal.Round(urxMhz * 1000000m)))
                Qo100.StampLog(rec, _hamlib?.Trv ?? TransverterFromSettings());
            // Order matters: the record is queued and added, the last-worked callsign and UDP
            // status are updated, the logbook is saved, and only then are the windows and labels
            // refreshed to show it.
            AutoQueue(rec, _settings.AutoQueueUdp);
            _logbook.AddRecord(rec);
            _sessionLastWorked = rec.Callsign ?? "";
            PushUdpStatus();
            BackupAndSave(rec);
            _logbookWindow?.RefreshGrid();
            _logbookWindow?.UpdateQueueButton();
            _logbookWindow?.UpdateLotwButton();
            UpdateWorkedBefore();
            UpdateTitle();
            UpdateOperatingInfo();
            _scoreWindow?.Refresh_();

            // The status bar shows the frequency with three decimals when it parses, so "14.07400"
            // shows as "14.074". Text that does not parse is shown as received.
            string frequency = double.TryParse(rec.Frequency,
                System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture, out var fv)
                ? $"{fv:F3}" : rec.Frequency;
            lblStatusLeft.Text = $"Last QSO (UDP): {rec.Callsign} at {rec.Time} on {frequency} MHz ({rec.Mode})";
            ShowUdpQsoPopup(rec);
            // Each upload returns at once and checks its own switch and block, so one service
            // being off or failing does not affect the others.
            QrzUploadAsync(rec);
            ClubLogUploadAsync(rec);
            Qo100DxUploadAsync(rec);
            // The cluster spot fields are filled only while that window is open. For example, FT8
            // with Received "-12", station locator JO22 and locator JO31 gives "FT8 -12dB JO22 <>
            // JO31 TNX QSO". Other modes keep Received without "dB".
            if (_dxClusterWindow != null && !_dxClusterWindow.IsDisposed)
            {
                string gridA = rec.Locator;
                string grids = !string.IsNullOrEmpty(gridA) ? $" {_settings.StationLocator} <> {gridA}" : "";
                var sigmodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
                { "FT8", "FT4", "MFSK" };
                string signal = sigmodes.Contains(rec.Mode) ? $"{rec.Received}dB" : rec.Received;
                string desc = $"{rec.Mode} {signal}{grids} TNX QSO".Trim();
                _dxClusterWindow.SetSpottingFields(rec.Callsign ?? "", rec.Frequency, desc);
            }
        }

        private void ShowUdpQsoPopup(QsoRecord rec)
        {
            // Sizes are scaled from 96 DPI. At 144 DPI, sc is 1.5, so the toast is 450×150 and
            // sits 24 pixels in from the top-left of the working area.
            float sc = DeviceDpi / 96f;
            var toast = new ToastForm
            {
                FormBorderStyle = FormBorderStyle.None,
                StartPosition = FormStartPosition.Manual,
                Size = new Size((int)(300 * sc), (int)(100 * sc)),
                BackColor = Color.FromArgb(30, 30, 30),
                ShowInTaskbar = false,
            };
            toast.Controls.Add(new Label
            {
                Text = $"QSO logged!\n\n{rec.Callsign}   {rec.Time}   {rec.Band}   {rec.Mode}",
                ForeColor = Color.LimeGreen,
                Font = new Font("Arial", 10f, FontStyle.Bold),
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleCenter,
            });
            UITheme.Outline(toast);
            var wa = Screen.FromControl(this).WorkingArea;
            toast.Location = new Point(wa.Left + (int)(16 * sc), wa.Top + (int)(16 * sc));
            toast.Show();

            // This Windows Forms timer ticks on the UI thread. Its single tick stops it and
            // disposes the toast about three seconds after showing.
            var fade = new System.Windows.Forms.Timer { Interval = 3000 };
            fade.Tick += (_, _) =>
            {
                fade.Stop();
                toast.Dispose();
            };
            fade.Start();
        }
        // Transverter description from the settings box.
        internal Transverter TransverterFromSettings()
        {
            // In "qo100" mode the transverter comes from Qo100.For with the IF start, and OutBand
            // is named only when it applies.
            if (_settings.TrvMode == "qo100")
            {
                var q = Qo100.For(true, _settings.TrvIfStartHz);
                q.OutBand = q.Applies ? BandFor(q.OutLowHz / 1e6) : "";
                return q;
            }
            // Otherwise the IF band name is looked up. An unknown band gives a transverter with
            // switch and offset only, while a known one turns its MHz edges into Hz, for example
            // 28.0–29.7 into 28000000–29700000, and names the output band from its low edge.
            var r = BandRange(_settings.TrvIfBand);
            if (r == null) return new Transverter(_settings.TrvOn, _settings.TrvOffsetHz);
            var tr = new Transverter(_settings.TrvOn, _settings.TrvOffsetHz,
                (long)Math.Round(r.Value.Low * 1e6), (long)Math.Round(r.Value.High * 1e6));
            tr.OutBand = BandFor(tr.OutLowHz / 1e6);
            return tr;
        }

        /// <summary>
        /// The rig is not inside the transverter IF: say so once, in the status bar.
        /// </summary>
        private void WarnIfOffTransverter()
        {
            var trv = _hamlib?.Trv;
            // _trvOffSaid makes the warning fire once per excursion. It is cleared whenever no
            // transverter applies, no rig frequency is known yet, or the rig is back inside the
            // IF, so the next departure warns again.
            if (trv is not { Applies: true } || _hamlib == null) { _trvOffSaid = false; return; }
            long hz = _hamlib.LastRigFrequencyHz;
            if (!(hz > 0 && (hz < trv.IfLowHz || hz > trv.IfHighHz)))
            {
                _trvOffSaid = false;
                return;
            }
            if (_trvOffSaid) return;
            _trvOffSaid = true;
            // For QO-100 the log names the uplink frequency; for any other transverter it names
            // the rig's own frequency.
            if (trv.IsQo100)
            {
                long ul = _hamlib.LastFrequencyHz;
                lblStatusLeft.Text = "Outside the QO-100 transponder";
                AppLogger.Hamlib.Warn("Outside the QO-100 transponder: uplink " + Transverter.Mhz(ul) + " MHz");
            }
            else
            {
                lblStatusLeft.Text = "Radio outside the " + (trv.IsQo100 ? "QO-100" : "transverter") + " IF";
                AppLogger.Hamlib.Warn("Rig outside the transverter IF: " + Transverter.Mhz(hz) + " MHz");
            }
        }

        // Shows the transverter mark and its tooltip while a transverter with an
        // offset is active, then refreshes the title and the downlink row.
        private void UpdateTransverterMark()
        {
            var trv = _hamlib?.Trv ?? TransverterFromSettings();
            // The mark needs an active transverter with a nonzero offset. For QO-100 it is shown
            // only in a contest, since QoRowWanted shows the downlink row only outside one.
            bool on = trv.Applies && trv.OffsetHz != 0;
            lblTrvMark.Visible = on && (!trv.IsQo100 || Contest.On);
            UpdateFreqFieldColor();
            lblTrvMark.Text = on ? trv.Label : "";
            if (on && trv.IsQo100) {
                _trvTip.Tip(lblTrvMark, $"QO-100 mode: the radio works on {Transverter.Mhz(trv.IfLowHz)} - {Transverter.Mhz(trv.IfHighHz)} MHz, you see and log the uplink {Transverter.Mhz(trv.OutLowHz)} - {Transverter.Mhz(trv.OutHighHz)} MHz, and every QSO " +
                    $"in that window is logged with the downlink (+{Transverter.Mhz(8089500000L)} MHz), " +
                    $"PROP_MODE SAT and SAT_NAME {"QO-100"}. " +
                    "Switch it off under Settings -> Rig Control -> Transverter.");
            } else if (on) {
                _trvTip.Tip(lblTrvMark, $"A transverter is in line: the radio works on {Transverter.Mhz(trv.IfLowHz)} - {Transverter.Mhz(trv.IfHighHz)} MHz and everything you see and log is the real " +
                    $"frequency, {Transverter.Mhz(trv.OutLowHz)} - {Transverter.Mhz(trv.OutHighHz)} MHz. " +
                    "Switch it off under Settings -> Rig Control -> Transverter.");
            }
            UpdateTitle();
            // The row is built once and only shown per change: re-checked against the
            // current state, not waited for a change, so it is right from the first frame.
            if (!_layingOutEntry && QoRowWanted() != _qoRowShown) LayoutQsoEntry(); else UpdateDownlink();
        }

        // The downlink row: own labelled boxes, not appended text.
        private bool QoRowWanted()
        {
            // A contest never gets the row. Outside a contest, the row needs a QO-100 transverter
            // that applies, taken from the rig or else from settings.
            if (Contest.On) return false;
            var t = _hamlib?.Trv ?? TransverterFromSettings();
            return t.IsQo100 && t.Applies;
        }
        private void PlaceDownlinkRow()
        {
            // The two labels are created on the first call only, with fonts and colours copied
            // from the frequency caption and box. The TextChanged handler is hooked here too, so
            // it is attached just once. Later calls only move them.
            if (_lblDownlinkCap == null)
            {
                _lblDownlinkCap = new Label { Text = "RX (MHz):", AutoSize = false,
                    TextAlign = lblFreq.TextAlign, Font = lblFreq.Font, ForeColor = lblFreq.ForeColor };
                _lblDownlink = new Label { AutoSize = false, TextAlign = ContentAlignment.MiddleLeft,
                    Font = txtFrequency.Font, ForeColor = Color.FromArgb(0, 110, 60) };
                _trvTip.Tip(_lblDownlink, "The QO-100 downlink: where your signal comes back, " + Transverter.Mhz(8089500000L) + " MHz above the uplink in the frequency box. It is logged with every QSO as FREQ_RX.");
                grpQsoEntry.Controls.AddRange(new Control[] { _lblDownlinkCap, _lblDownlink });
                txtFrequency.TextChanged += (_, _) => UpdateDownlink();
            }
            // The row sits exactly one entry-row step below the frequency caption and box, at the
            // same widths.
            int step = _entryRowStep;
            _lblDownlinkCap.Bounds = new Rectangle(lblFreq.Left, lblFreq.Top + step,
                lblFreq.Width, lblFreq.Height);
            _lblDownlink.Bounds = new Rectangle(txtFrequency.Left, txtFrequency.Top + step,
                txtFrequency.Width, txtFrequency.Height);
            _lblDownlinkCap.Visible = _lblDownlink.Visible = true;
            UpdateDownlink();
        }

        private void UpdateDownlink()
        {
            // A throwaway record holding the frequency box text is stamped to get its FrequencyRx.
            // The return value records whether that frequency is in the transponder, and "-" is
            // shown when no downlink results.
            if (_lblDownlink == null || !_lblDownlink.Visible) return;
            var qp = new QsoRecord { Frequency = txtFrequency.Text };
            var t = _hamlib?.Trv ?? TransverterFromSettings();
            _qoInTransponder = Qo100.StampLog(qp, t);
            _lblDownlink.Text = qp.FrequencyRx.Length > 0 ? qp.FrequencyRx : "-";
            ApplyQoSatFields();
        }

        private void ApplyQoSatFields()
        {
            // Inside the transponder, "QO-100" is added to the satellite list if missing and
            // selected with SAT propagation. _qoSatFilled remembers this, so on leaving only
            // values still equal to those set are put back to the first item, and other choices
            // stay.
            if (_lblDownlink is { Visible: true } && _qoInTransponder)
            {
                if (!cmbSatellite.Items.Contains("QO-100")) cmbSatellite.Items.Add("QO-100");
                cmbSatellite.SelectedItem = "QO-100";
                cmbPropagation.SelectedItem = "SAT";
                _qoSatFilled = true;
            }
            else if (_qoSatFilled)
            {
                if (cmbSatellite.SelectedItem as string == "QO-100" && cmbSatellite.Items.Count > 0)
                    cmbSatellite.SelectedIndex = 0;
                if (cmbPropagation.SelectedItem as string == "SAT" && cmbPropagation.Items.Count > 0)
                    cmbPropagation.SelectedIndex = 0;
                _qoSatFilled = false;
            }
        }

        // Enabling QO-100 parks on the uplink once, and only once the rig has
        // actually given us a frequency (the button is often pressed before the
        // first GetFrequency reply). Returns true when it moved the radio.
        private bool ParkOnQo100IfOutside()
        {
            // The pending flag is cleared only once a rig frequency above zero is known. A rig
            // already inside the IF, or a transverter that is not an applying QO-100 one, then
            // returns false without moving it.
            if (!_qoParkPending || _hamlib == null) return false;
            long hz = _hamlib.LastRigFrequencyHz;
            if (hz <= 0) return false;
            _qoParkPending = false;
            var trvq = _hamlib.Trv;
            if (!trvq.Applies || !trvq.IsQo100 || (hz >= trvq.IfLowHz && hz <= trvq.IfHighHz)) return false;
            // A remembered frequency inside the transponder is used as the target. Otherwise the
            // target is the uplink's low edge.
            long.TryParse(_settings.Get("hamlib_settings", "trv_qo100_last_hz", "0"), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out long last);
            long target = Qo100.InTransponder(last) ? last : trvq.OutLowHz;
            // The suppression time is set three seconds ahead before the frequency change is
            // issued, so it is already in place when the new frequency is seen.
            _qsyWipeSuppressedUntil = DateTime.UtcNow.AddSeconds(3);
            // The rig is copied to a local, so the task tunes the instance current now even if
            // _hamlib is replaced later.
            var rig = _hamlib;
            // SetFrequency runs on the thread pool, so the UI does not wait for the rig.
            _ = Task.Run(() => rig.SetFrequency(target));
            lblStatusLeft.Text = "QO-100: radio set to " + Transverter.Mhz(target) + " MHz";
            AppLogger.Hamlib.Info($"QO-100 park: rig {Transverter.Mhz(hz)} MHz -> uplink {Transverter.Mhz(target)} MHz");
            return true;
        }

        // Remember where the QO-100 uplink is - the next session opens there.
        // Off the QO-100, the last QO-100 frequency stays.
        private void RememberQoUplink()
        {
            var trv = _hamlib?.Trv;
            // A value is stored only while an applying QO-100 transverter is active and the uplink
            // lies inside the transponder. Any other frequency leaves the last stored value.
            if (trv is not { Applies: true, IsQo100: true } || _hamlib == null) return;
            long fb = _hamlib.LastFrequencyHz;
            if (!Qo100.InTransponder(fb)) return;
            string v = fb.ToString(System.Globalization.CultureInfo.InvariantCulture);
            // The setting is written only when the text differs, so repeated calls at the same
            // frequency do not write it again.
            if (_settings.Get("hamlib_settings", "trv_qo100_last_hz", "") != v)
                _settings.Set("hamlib_settings", "trv_qo100_last_hz", v);
        }

    }

    /// <summary>Always-on-top toast notification.</summary>
    file class ToastForm : Form
    {
        /// <summary>
        /// Showing the toast does not take focus from the main window, and TopMost keeps it above
        /// other windows.
        /// </summary>
        protected override bool ShowWithoutActivation => true;
        public ToastForm() => TopMost = true;
    }
}
