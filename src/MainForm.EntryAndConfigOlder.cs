/*
 * Handles the main window's startup offers, its shutdown, and the QSO entry row. The update check,
 * transmitter offer and setup wizard are awaited or queued with BeginInvoke so the form keeps
 * responding. Closing stops timers, child windows, PTT lines and the LAN remote, then hands the
 * rig disconnect to a background task stored in RigShutdown. The band and frequency fields are
 * kept in step through BandMap, with _updatingBand guarding against feedback between them. The
 * callsign box doubles as a rig command line, and each edit to it drives the worked-before, dupe,
 * call-history and DXCC lookups.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using ShackAssistant.Forms;
using ShackAssistant.Helpers;
using ShackAssistant.Models;

namespace ShackAssistant
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// quiet hides the status text and the "no answer" and "up to date" boxes, but a newer
        /// release is offered either way. An async void method returns at its first await, so
        /// _updateBusy is what stops a second click from starting an overlapping check. The finally
        /// clears the flag on every exit, including the early returns.
        /// </summary>
        private async void CheckForUpdates(bool quiet)
        {
            if (_updateBusy)
                return;
            _updateBusy = true;
            try
            {
                if (!quiet)
                    SetStatusLeft("Looking for a newer version...");

                // The call returns either a release or null together with an error text. The error
                // text is logged, and shown only when the check was not quiet.
                var (release, error) = await UpdateCheck.FetchAsync(null, 8);
                if (release == null)
                {
                    // An empty error text is logged as "no answer" so the log line is never blank.
                    AppLogger.App.Info("Update check: " + (error.Length > 0 ? error : "no answer"));
                    if (!quiet)
                    {
                        SetStatusLeft("");
                        MessageBox.Show(this, "Could not reach https://www.app-updates.example." + Environment.NewLine + Environment.NewLine + error,
                            "Check for updates", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                    return;
                }

                // A release that is equal to or older than VERSION counts as current.
                if (!UpdateCheck.IsNewer(VERSION, release.Version))
                {
                    AppLogger.App.Info("Update check: v1.0.455 is current, the site has " + release.Label);
                    if (!quiet)
                    {
                        SetStatusLeft("");
                        MessageBox.Show(this, UpdateCheck.UpToDateText(VERSION), "Check for updates",
                            MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                    return;
                }

                AppLogger.App.Info("Update check: " + release.Label + " is available, running v1.0.455");
                // The status line keeps showing the available release even if the user declines
                // the offer below.
                SetStatusLeft(release.Label + " available");
                if (MessageBox.Show(this, UpdateCheck.Text(release, VERSION), "A newer version is available",
                        MessageBoxButtons.YesNo, MessageBoxIcon.Information) != DialogResult.Yes)
                    return;

                try
                {
                    // UseShellExecute hands the URL to the shell so the default browser opens it.
                    // A failure is logged, and the URL is shown in a box so the user can open it
                    // by hand.
                    Process.Start(new ProcessStartInfo(UpdateCheck.PageUrl) { UseShellExecute = true });
                }
                catch (Exception ex)
                {
                    AppLogger.App.Exception("Update page", ex);
                    MessageBox.Show(this, "Could not open the page:" + Environment.NewLine + UpdateCheck.PageUrl,
                        "Check for updates", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
            finally
            {
                _updateBusy = false;
            }
        }

        private void OfferTransmitter()
        {
            // Only contest logs whose contest the transmitter rule applies to get the transmitter
            // form.
            if (!_logbook.IsContestLog || !TransmitterRule.Applies(_logbook.Contest))
                return;
            try
            {
                // BeginInvoke defers the form until the current message has finished. It throws if
                // the window handle does not exist yet, and the empty catch drops the offer in
                // that case.
                BeginInvoke(new Action(() => TransmitterForm.Ensure(this, _logbook.Contest, _settings, false)));
            }
            catch
            {
            }
        }

        private void OfferSetupWizard()
        {
            // When the wizard is not due, setup_done is written once, so later starts find it set
            // and skip the save.
            if (!FirstRunForm.WizardDue(_settings, _hadSettings))
            {
                if (!_settings.GetBool("General", "setup_done", false))
                {
                    _settings.Set("General", "setup_done", true);
                    _settings.Save();
                    AppLogger.App.Info("Setup wizard skipped: this machine was already set up.");
                }
                return;
            }
            // The wizard is queued rather than shown directly, so it opens after the current
            // message is handled.
            BeginInvoke(new Action(RunSetupWizard));
        }

        private void RunSetupWizard()
        {
            // The second argument tells the wizard whether a log store is open. Settings tabs and
            // first-run choices are reached through the callbacks assigned below.
            using (var wizard = new FirstRunForm(_settings, _logStore != null))
            {
                wizard.OpenSettings = tab => OpenSettings(tab);
                wizard.Apply = ApplyFirstRun;
                // Only OK marks setup as done; cancelling leaves the wizard due for the next
                // start.
                if (wizard.ShowDialog(this) != DialogResult.OK)
                    return;

                _settings.Set("General", "setup_done", true);
                _settings.Save();
                // The rig is auto-connected after the wizard only if it is enabled, set to
                // auto-connect and not connected yet. A connect error is logged rather than
                // thrown, so the saved setup_done stays in place.
                if (_settings.HamlibEnabled && _settings.RigAutoConnect && _hamlib == null)
                {
                    try
                    {
                        ConnectHamlib();
                    }
                    catch (Exception ex)
                    {
                        AppLogger.Hamlib.Exception("Rig connect after the setup wizard", ex);
                    }
                }
            }
        }

        internal void OpenStatusLog()
        {
            var existing = _statusLogWindow;
            // Only one status log window exists at a time: an open one is restored if minimised
            // and brought to the front.
            if (existing != null && !existing.IsDisposed)
            {
                if (_statusLogWindow.WindowState == FormWindowState.Minimized)
                    _statusLogWindow.WindowState = FormWindowState.Normal;
                _statusLogWindow.Activate();
                return;
            }

            var window = new StatusLogForm();
            Rectangle strip = statusStrip.RectangleToScreen(statusStrip.ClientRectangle);
            // The new window's bottom edge sits on the status strip's top edge in screen
            // coordinates. For example, a strip top at y 900 and a window height of 300 place the
            // window at y 600.
            window.Location = new Point(strip.Left, strip.Top - window.Height);
            // Clearing the field on close makes the next call create a fresh window instead of
            // touching a disposed one.
            window.FormClosed += (_, _) => _statusLogWindow = null;
            _statusLogWindow = window;
            window.Show();
        }

        private void MainForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Confirmation is asked only for a user close and only while exit_without_confirm is
            // off. Closes for other reasons skip the question.
            if (e.CloseReason == CloseReason.UserClosing
                && !_settings.GetBool("General", "exit_without_confirm", false)
                && MessageBox.Show(this, "Are you sure you want to quit the program?", "Confirmation",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            {
                // Cancelling returns before any teardown, so the program keeps running fully
                // intact.
                e.Cancel = true;
                return;
            }

            // If a network log store still holds records the server never received, a full backup
            // copy is written before closing, and the user is told where it is.
            if (_logStore is NetworkLogStore networkStore && networkStore.Unsent)
            {
                WriteBackupCopy(_logbook, networkStore.BackupName);
                MessageBox.Show(this,
                    "Not everything reached the logbook server - the connection was down.\n\nA full copy of the logbook is in the backup folder:\n" + _settings.BackupFolder,
                    "Logbook server", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }

            CloseScopeWindow();
            StopScopeBlock();
            _statusLogWindow?.Close();
            Contest.DropReservation();
            _clockTimer.Stop();
            _qrzResetTimer.Stop();
            _clResetTimer.Stop();
            _qoResetTimer.Stop();

            // Each child window is closed inside its own try, so one failure does not stop the
            // rest. Null and already disposed windows are skipped.
            foreach (Form form in new Form[] { _cwWindow, _dxClusterWindow, _logbookWindow, _netStationsWindow })
            {
                try
                {
                    if (form != null && !form.IsDisposed)
                        form.Close();
                }
                catch
                {
                }
            }

            // Each PTT line is released separately so one failing release does not keep the others
            // keyed.
            try { _pttDvk?.Release(); } catch { }
            try { _pttCw?.Release(); } catch { }
            try { _pttRtty?.Release(); } catch { }
            try
            {
                if (_lanRemote != null)
                {
                    // Live and ExternalPtt are switched off before Dispose.
                    _lanRemote.Live = false;
                    _lanRemote.ExternalPtt = false;
                    _lanRemote.Dispose();
                }
            }
            catch
            {
            }

            // The field is cleared first so no other code on the UI thread reaches the rig being
            // shut down. Disconnect and Dispose then run on the thread pool, and RigShutdown lets
            // other code wait for that task to finish.
            var rig = _hamlib;
            _hamlib = null;
            RigShutdown = Task.Run(() =>
            {
                try
                {
                    rig?.Disconnect();
                    rig?.Dispose();
                }
                catch
                {
                }
            });

            _netWatch?.Stop();
            _netWatch?.Dispose();
            _rigctldServer?.Dispose();
            _udpAdif?.Stop();
            _udpRadioStatus?.Dispose();

            // When the window is maximised or minimised, RestoreBounds supplies the normal-size
            // rectangle, so that size is what gets stored. DeviceDpi is saved with it so the
            // bounds can be scaled on a screen with a different DPI.
            _settings.SaveWindowBounds("MainWindow", WindowState == FormWindowState.Normal ? Bounds : RestoreBounds, DeviceDpi);
            _settings.Save();
        }

        private void LoadDxccData()
        {
            // With no cty.dat on disk, a download is started and _dxcc is not built here.
            if (!System.IO.File.Exists(AppSettings.CtyDatFile))
            {
                DownloadCtyDat();
                return;
            }
            try
            {
                List<CtyEntry> entries = CtyParser.Parse(AppSettings.CtyDatFile);
                _dxcc = new DxccHelper(entries, AppSettings.PrefixDxccFile);
            }
            catch (Exception ex)
            {
                // A parse error is shown to the user and leaves _dxcc as it was.
                MessageBox.Show(this, "Error loading cty.dat:\n" + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void LoadConfig()
        {
            _settings.Load();
            // The mode and band are reset on every load, and the frequency is then taken from the
            // band's entry in BandMap.
            cmbMode.SelectedItem = "USB";
            cmbBand.SelectedItem = "20m";
            UpdateFrequencyFromBand();
        }

        private void SwitchOperator()
        {
            using (var dialog = new OperatorForm(_settings.StationOperator))
            {
                if (dialog.ShowDialog(this) != DialogResult.OK)
                    return;
                // Nothing changes if the dialog is cancelled or the same operator is chosen again;
                // the comparison ignores case.
                if (dialog.Callsign.Equals(_settings.StationOperator, StringComparison.OrdinalIgnoreCase))
                    return;

                // The operator is stored in the logbook's station data and pushed out through
                // ApplyStationSetup. Peers are then told through the advert and the beacon.
                _logbook.Station["Operator"] = dialog.Callsign;
                ApplyStationSetup();
                PushPeerAdvert();
                _peers?.Beacon();
                lblStatusLeft.Text = "Operator: " + dialog.Callsign;
                AppLogger.App.Info($"Operator switched to {dialog.Callsign} (files in {AppSettings.UserFolder(null)})");
            }
        }

        private void EditMyLocator()
        {
            // The validator returns null for an accepted value or an error text to show. The value
            // is limited to 8 characters and forced to upper case.
            EditStationField("Locator", "Locator", 8, true, v =>
            {
                if (v.Length == 0)
                    return "A locator is required.";
                if (!StationSetupForm.IsValidLocator(v))
                    return "Not a Maidenhead locator - e.g. JO22 or JO22TC.";
                return null;
            });
        }

        private void EditMyLocation()
        {
            EditStationField("Location", "Location", 80, false, v =>
                v.Length == 0 ? "A QSO location is required." : null);
        }

        /// <summary>
        /// Shows a one-field dialog for a station key. check runs inside the dialog to accept or
        /// reject the typed value.
        /// </summary>
        private void EditStationField(string key, string caption, int maxLength, bool upper, Func<string, string> check)
        {
            string current = _logbook.StationGet(key, "");
            using (var dialog = new StationFieldForm(caption, current, maxLength, upper, check))
            {
                if (dialog.ShowDialog(this) != DialogResult.OK)
                    return;
                // The ordinal comparison means any difference, including letter case, counts as a
                // change and is saved.
                if (dialog.Value.Equals(current, StringComparison.Ordinal))
                    return;

                _logbook.Station[key] = dialog.Value;
                ApplyStationSetup();
                lblStatusLeft.Text = caption + ": " + dialog.Value;
                AppLogger.App.Info($"My Station {key} changed to '{dialog.Value}'");
            }
        }

        private void UpdateMyStationDisplay()
        {
            txtMyCallsign.Text = _settings.StationCallsign;
            btnMyOperator.Text = _settings.StationOperator;
            btnMyLocator.Text = _settings.StationLocator;
            btnMyLocation.Text = _settings.StationLocation;
            LayoutMyStationFrame();
            // The operating frame is laid out again only in contest mode and only once it exists.
            if (Contest.On && _operating != null)
                LayoutOperatingFrame();
        }

        private void ClockTimer_Tick(object sender, EventArgs e)
        {
            // While tracking is off, the ticks leave the time and date alone so the user can type
            // their own.
            if (!_trackTime)
                return;
            // UTC is used for both the time text and the date picker.
            DateTime now = DateTime.UtcNow;
            txtTime.Text = now.ToString("HH:mm:ss");
            dtpDate.Value = now.Date;
        }

        private void ChkTrackTime_CheckedChanged(object sender, EventArgs e)
        {
            _trackTime = chkTrackTime.Checked;
            // While tracking, the box is read-only and its red text marks it as a live clock.
            // Unchecking turns it back into an editable field with black text.
            txtTime.ReadOnly = _trackTime;
            txtTime.BackColor = Color.White;
            txtTime.ForeColor = _trackTime ? Color.Red : Color.Black;
            // An immediate tick fills the fields at once rather than waiting for the next timer
            // tick.
            if (_trackTime)
                ClockTimer_Tick(null, EventArgs.Empty);
        }

        internal static string BandFor(double mhz)
        {
            // Returns the first band whose inclusive low-to-high range holds mhz, or "" when no
            // band matches; InAnyBand relies on that empty result.
            foreach (var (band, range) in BandMap)
            {
                if (mhz >= range.Item1 && mhz <= range.Item2)
                    return band;
            }
            return "";
        }

        internal static bool InAnyBand(double mhz) => BandFor(mhz).Length > 0;

        internal static (double, double)? BandRange(string band)
        {
            // Returns null for a null or unknown band name, otherwise only the low and high
            // limits.
            if (band == null || !BandMap.TryGetValue(band, out var range))
                return null;
            return (range.Item1, range.Item2);
        }

        private void UpdateFrequencyFromBand()
        {
            // This returns while UpdateBandFromFrequency is setting the band combo, so a typed
            // frequency is not replaced by the band default.
            if (_updatingBand)
                return;
            string band = cmbBand.SelectedItem?.ToString() ?? "";
            if (BandMap.TryGetValue(band, out var range))
            {
                _updatingBand = true;
                // Item3 is written as the band's frequency, with four decimals and an invariant
                // point, so 7.1 becomes "7.1000".
                txtFrequency.Text = range.Item3.ToString("F4", CultureInfo.InvariantCulture);
                _updatingBand = false;
            }
        }

        private void UpdateBandFromFrequency()
        {
            // Unparsable text leaves the band selection untouched.
            if (!double.TryParse(txtFrequency.Text, NumberStyles.Any, CultureInfo.InvariantCulture, out double mhz))
                return;
            _updatingBand = true;
            string band = BandFor(mhz);
            // A frequency outside every band clears the band selection instead of keeping a band
            // that no longer matches.
            cmbBand.SelectedItem = band.Length > 0 ? band : null;
            _updatingBand = false;
        }

        private void SelectRst(TextBox target)
        {
            using (var dialog = new RstSelectorDialog(RstOptions, target.Text))
            {
                // Only OK replaces the report; cancelling keeps what was typed.
                if (dialog.ShowDialog(this) == DialogResult.OK)
                    target.Text = dialog.SelectedValue;
            }
        }

        private void UpdateRstForMode()
        {
            string rst = Rst.DefaultFor(cmbMode.SelectedItem?.ToString());
            // Only reports still at a default value are replaced, so a report the user typed
            // survives a mode change.
            if (Rst.IsDefault(txtSent.Text))
                txtSent.Text = rst;
            if (Rst.IsDefault(txtReceived.Text))
                txtReceived.Text = rst;
        }

        private void EditSatelliteNames()
        {
            // Opens the satellite file in Notepad and blocks until the editor exits, then reloads
            // the list. Process.Start can return null, which the null-conditional call skips.
            SatelliteNames(AppSettings.SatelliteFile);
            var psi = new ProcessStartInfo("notepad.exe", AppSettings.SatelliteFile);
            psi.UseShellExecute = true;
            Process.Start(psi)?.WaitForExit();
            PopulateSatellites();
        }

        private void ApplyKeyBindings()
        {
            // Each call attaches the handlers again, so calling this twice would run every handler
            // twice per key.
            _keyBindings = KeyBindings.Load(_settings);
            // KeyPreview lets MainForm_KeyDown see keys before the focused control does.
            KeyPreview = true;
            KeyDown += MainForm_KeyDown;
            txtCallsign.KeyDown += TxtCallsign_KeyDown;
            txtFrequency.KeyPress += (s, e) =>
            {
                // The frequency box accepts only digits, backspace and a single decimal point.
                if (!char.IsDigit(e.KeyChar) && e.KeyChar != '.' && e.KeyChar != '\b')
                    e.Handled = true;
                if (e.KeyChar == '.' && txtFrequency.Text.Contains('.'))
                    e.Handled = true;
            };
        }

        private List<(string, Control)> ContestMissingFields()
        {
            // Lists the label and control of each visible field left empty. The list is empty
            // outside contest mode.
            var missing = new List<(string, Control)>();

            void Need(string label, Control field)
            {
                if (field.Visible && field.Text.Trim().Length == 0)
                    missing.Add((label, field));
            }

            if (!Contest.On)
                return missing;

            Need("callsign", txtCallsign);
            Need("sent report", txtSent);
            Need("sent exchange", txtSentEx);
            Need("received report", txtReceived);
            Need("received exchange", txtRcvEx);

            ContestProfile profile = Contest.Current;
            // The extra contest fields are required when there is no profile, when the profile has
            // no source file, or when it sets RequireFields.
            if (profile == null || profile.SourceFile.Length == 0 || profile.RequireFields)
            {
                foreach (var field in _contestFields)
                    Need(field.Item1.Text.TrimEnd(':').Trim().ToLowerInvariant(), field.Item2);
            }
            return missing;
        }

        private void TryContestLog()
        {
            // The QSO is logged only when nothing is missing. Otherwise the missing fields are
            // listed, nothing is logged, and focus goes to the first missing field.
            var missing = ContestMissingFields();
            if (missing.Count == 0)
            {
                LogQso();
                return;
            }

            string nl = Environment.NewLine;
            string text = missing.Count == 1
                ? "The " + missing[0].Item1 + " is still empty."
                : "These are still empty:" + nl + "  " + string.Join(nl + "  ", missing.Select(m => m.Item1));
            MessageBox.Show(this, text + nl + nl + "The QSO has NOT been logged.", Contest.Name + " — incomplete entry",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            missing[0].Item2.Focus();
        }

        private static bool IsRigCommand(string value)
        {
            value = value.Trim().ToUpper();
            // These are the same three inputs HandleCallsignInput acts on: a signed kHz offset, a
            // 4 to 7 digit kHz frequency, or a mode word.
            return Regex.IsMatch(value, "^[+-]\\d{1,5}$")
                || Regex.IsMatch(value, "^\\d{4,7}$")
                || RigModeWords.Contains(value);
        }

        private void MainForm_KeyDown(object sender, KeyEventArgs e)
        {
            // Escape is consumed only when StopVoice reports it stopped something; otherwise it
            // falls through to the key bindings.
            if (e.KeyCode == Keys.Escape && e.Modifiers == Keys.None && StopVoice())
            {
                e.Handled = e.SuppressKeyPress = true;
                return;
            }

            Keys key = e.KeyCode;
            if (key >= Keys.F1 && key <= Keys.F12 && e.Modifiers == Keys.None)
            {
                // Unmodified F1 to F12 map to macro indexes 0 to 11, so F5 runs macro 4.
                RunEntryMacro(e.KeyCode - Keys.F1);
                e.Handled = e.SuppressKeyPress = true;
                return;
            }

            if (Contest.On && e.KeyCode == Keys.Enter && !e.Alt && !e.Control)
            {
                // In contest mode Enter logs the QSO, except when the callsign box holds a rig
                // command. That key is left unhandled so TxtCallsign_KeyDown can carry out the
                // command.
                if (txtCallsign.Focused && IsRigCommand(txtCallsign.Text))
                    return;
                e.Handled = e.SuppressKeyPress = true;
                TryContestLog();
                return;
            }

            // Remaining keys are looked up in the configured bindings; unmatched keys pass through
            // unhandled.
            switch (_keyBindings.Match(e.KeyData))
            {
                case "log_qso":
                    LogQso();
                    e.Handled = true;
                    break;
                case "lookup":
                    QrzLookup(true);
                    e.Handled = true;
                    break;
                case "logbook":
                    OpenLogbook();
                    e.Handled = true;
                    break;
                case "dx_cluster":
                    OpenDxCluster();
                    e.Handled = true;
                    break;
                case "wipe":
                    WipeFields(true, false);
                    txtCallsign.Focus();
                    e.Handled = true;
                    break;
                case "key_master":
                    OpenCwWindow();
                    e.Handled = true;
                    break;
                case "delete_last":
                    DeleteLastQso();
                    e.Handled = e.SuppressKeyPress = true;
                    break;
            }
        }

        private void TxtCallsign_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Enter)
            {
                // SuppressKeyPress stops the Enter character from reaching the text box.
                e.SuppressKeyPress = true;
                HandleCallsignInput();
            }
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Tab with at least 3 characters in the callsign box sends the call to the DX cluster
            // window and runs a lookup if enabled. The base call still moves focus as normal.
            if (keyData == Keys.Tab && txtCallsign.Focused && txtCallsign.Text.Trim().ToUpper().Length >= 3)
            {
                SendCallsignToDxCluster();
                if (_settings.UseQrzLookup)
                    QrzLookup(false);
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        private void HandleCallsignInput()
        {
            string input = txtCallsign.Text.Trim().ToUpper();

            // A signed number is an offset in kHz from the shown frequency. For example, "+5" at
            // 14.2 MHz gives (14.2 + 0.005) × 1e6 = 14205000 Hz.
            if (Regex.IsMatch(input, "^[+-]\\d{1,5}$"))
            {
                if ((_hamlib?.IsConnected ?? false)
                    && double.TryParse(txtFrequency.Text, NumberStyles.Any, CultureInfo.InvariantCulture, out double mhz))
                {
                    double offsetKhz = int.Parse(input);
                    double hz = (mhz + offsetKhz / 1000d) * 1e6;
                    // _qsyWipeSuppressedUntil is set to three seconds ahead just before tuning.
                    _qsyWipeSuppressedUntil = DateTime.UtcNow.AddSeconds(3);
                    _hamlib.SetFrequency((long)hz);
                }
                // The command text is cleared even when no rig is connected, so it is never left
                // behind as a callsign.
                ClearCallsignFocus();
                return;
            }

            if (RigModeWords.Contains(input))
            {
                if (_hamlib?.IsConnected ?? false)
                    _hamlib.SetMode(input, 0);
                ClearCallsignFocus();
                return;
            }

            if (Regex.IsMatch(input, "^\\d{4,7}$"))
            {
                if (_hamlib?.IsConnected ?? false)
                {
                    // A plain 4 to 7 digit number is read as kHz, so "7074" tunes to 7074000 Hz.
                    long hz = long.Parse(input) * 1000L;
                    _qsyWipeSuppressedUntil = DateTime.UtcNow.AddSeconds(3);
                    _hamlib.SetFrequency(hz);
                }
                ClearCallsignFocus();
                return;
            }

            // Anything else is treated as a callsign: it is looked up if enabled and at least 3
            // characters long, and focus moves to the name box.
            if (_settings.UseQrzLookup && input.Length >= 3)
                QrzLookup(false);
            txtName.Focus();
        }

        private void ClearCallsignFocus()
        {
            txtCallsign.Text = "";
            txtCallsign.Focus();
        }

        private void SendCallsignToDxCluster()
        {
            if (_dxClusterWindow == null || _dxClusterWindow.IsDisposed)
                return;
            // Does nothing when the DX cluster window is closed. Otherwise it fills in the
            // upper-cased call and the frequency, leaving the last spotting field empty.
            _dxClusterWindow.SetSpottingFields(txtCallsign.Text.Trim().ToUpper(), txtFrequency.Text.Trim(), "");
        }

        private void MirrorFromKeyMaster(string call, string sentEx, string rcvdEx, IReadOnlyList<string> extra)
        {
            // Can be called from another thread: it returns when the form is gone and otherwise
            // re-runs itself on the UI thread.
            if (IsDisposed || !IsHandleCreated)
                return;
            if (InvokeRequired)
            {
                BeginInvoke(new Action(() => MirrorFromKeyMaster(call, sentEx, rcvdEx, extra)));
                return;
            }

            // Each box is written only when its text differs, so an unchanged value does not raise
            // TextChanged and re-run its lookups.
            if (txtCallsign.Text != call)
                txtCallsign.Text = call;
            if (txtRcvEx.Text != rcvdEx)
                txtRcvEx.Text = rcvdEx;
            if (txtSentEx.Text != sentEx)
                txtSentEx.Text = _sentExAuto = sentEx;

            var mirrored = _contestFields.Where(f => f.Item3).ToList();
            // The extra values match the contest fields whose Item3 flag is set, by position. If
            // the counts differ, none of them is copied.
            if (mirrored.Count != extra.Count)
                return;
            for (int i = 0; i < mirrored.Count; i++)
            {
                if (mirrored[i].Item2.Text != extra[i])
                    mirrored[i].Item2.Text = extra[i];
            }
        }

        private void TxtCallsign_TextChanged(object sender, EventArgs e)
        {
            string call = txtCallsign.Text.Trim().ToUpper();
            // The worked-before, dupe and call-history steps run at any length. The DXCC lookup
            // waits for 3 characters and is cleared below that.
            UpdateWorkedBefore();
            UpdateContestDupe(call);
            ApplyCallHistory(call);
            if (call.Length < 3)
            {
                ClearDxccDisplay();
                return;
            }
            LookupDxcc(call);
        }

        private void LoadCallHistory()
        {
            // Starts from the empty history, so a contest without a history file, a missing file
            // or a load error leaves the history empty.
            _callHistory = CallHistory.Empty;
            string historyFolder = _settings.CallHistoryFolder.Trim();
            string ctdFolder = _settings.CtdFolder;
            string historyFile = Contest.Current?.HistoryFile.Trim() ?? "";
            if (historyFile.Length == 0)
                return;

            // Locate searches the configured folders and the contest's source location, and
            // returns null when the file is not found.
            string path = CallHistory.Locate(historyFile, ctdFolder, Contest.Current?.SourceFile ?? "", historyFolder);
            try
            {
                if (path != null)
                {
                    _callHistory = CallHistory.Load(path);
                    AppLogger.App.Info($"Call history: {_callHistory.Count} stations from {historyFile} "
                        + $"[{string.Join(", ", _callHistory.Fields)}]");
                }
                else
                {
                    AppLogger.App.Warn("Call history file not found: " + historyFile);
                }
            }
            catch (Exception ex)
            {
                AppLogger.App.Exception("Call history", ex);
            }
        }

        private void ApplyCallHistory(string call)
        {
            // Fills a box only if it is enabled, visible and still empty, and only with a
            // non-empty value. Each fill is recorded in _histFilled.
            void Fill(TextBox box, string value)
            {
                if (value.Length == 0 || !box.Enabled || !box.Visible || box.Text.Trim().Length > 0)
                    return;
                box.Text = value;
                _histFilled[box] = value;
            }

            // Values filled last time are removed only if the box still holds them unchanged, so
            // user edits survive a change of callsign.
            foreach (var filled in _histFilled.ToList())
            {
                if (filled.Key.Text == filled.Value)
                    filled.Key.Text = "";
            }
            _histFilled.Clear();
            if (call.Length < 3)
                return;

            QsoRecord previous = Contest.On ? Contest.PreviousQso?.Invoke(call) : null;
            // A serial-number exchange differs for each QSO, so it is never copied from an earlier
            // contact or from the history.
            bool serialExchange = Contest.On && ContestState.MainRcvIsSerial(Contest.Current);
            if (previous != null && !serialExchange)
                Fill(txtRcvEx, ContestState.ValueOf(previous, ContestState.MainRcvFeeds(Contest.Current)));

            foreach (var field in _contestFields)
            {
                if (field.Item5.Length > 0 && field.Item2 is TextBox box)
                    Fill(box, ContestState.ValueOf(previous, field.Item5));
            }

            // Values from a previous QSO are filled first and so take precedence; the call history
            // only fills the boxes still empty. The count taken here separates the two sources.
            int fromPrevious = _histFilled.Count;
            Fill(txtName, _callHistory.Name(call));
            Fill(txtLocator, _callHistory.Grid(call));
            if (!serialExchange)
                Fill(txtRcvEx, _callHistory.Exchange(call));

            if (_histFilled.Count > 0)
            {
                // For example, an exchange and a field filled from a previous QSO plus a name from
                // the history give 2 of 3 fills, so the label reads "worked before + call
                // history".
                lblStatusLeft.Text = call + ": " + string.Join(", ", _histFilled.Values) + " — "
                    + (fromPrevious == 0 ? "from call history"
                        : fromPrevious == _histFilled.Count ? "worked before"
                        : "worked before + call history");
            }
        }

        private Font DupeFont()
        {
            // Each call creates a new bold Font in the callsign box's family and size, and the
            // caller is responsible for disposing it.
            return new Font(txtCallsign.Font.FontFamily, txtCallsign.Font.SizeInPoints, FontStyle.Bold);
        }
    }
}
