using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using ShackAssistant.Forms;
using ShackAssistant.Helpers;
using ShackAssistant.Helpers.IcomLan;
using ShackAssistant.Models;

namespace ShackAssistant;

public partial class MainForm : Form
{
    // ── Hamlib ────────────────────────────────────────────────────────────────

    private void ConnectHamlib()
    {
        if (!HamlibNative.IsAvailable)
        {
            MessageBox.Show(
                "Hamlib DLL not found.\nCopy libhamlib-4.dll and dependencies to the hamlib folder.",
                "Rig Control",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // Check for the conditions off the SAVED settings: a profile without a
        // saved rig_model, or with model 0, has no rig anyone chose.
        bool before107 =
            _settings.GetSectionKeys("hamlib_settings")
                     .Contains("rig_model", StringComparer.OrdinalIgnoreCase);
        bool needsHost    = _settings.RigModel == 2;
        bool dummyRig     = _settings.RigModel == 1;
        bool lanRig       = _settings.RigLan && !needsHost && !dummyRig;
        bool yaesuDirect  = lanRig && ScuModels.Is(RigModelName());

        FollowLanAudioName();

        // The rig counts as unconfigured if no rig_model key was ever saved, the model is 0 or
        // below, model 2 has no host, a LAN rig has no LAN host, or a serial rig has no port.
        // Model 1 needs none of these.
        bool noRig = !before107
            || _settings.RigModel <= 0
            || (needsHost && string.IsNullOrWhiteSpace(_settings.RigHost))
            || (lanRig   && string.IsNullOrWhiteSpace(_settings.RigLanHost))
            || (!needsHost && !dummyRig && !lanRig && string.IsNullOrWhiteSpace(_settings.RigPort));
        if (noRig)
        {
            // When it fails it should say why in the log.
            AppLogger.Hamlib.Warn(
                $"Rig connect skipped: no rig configured (saved={before107}, model={_settings.RigModel}, " +
                $"port='{_settings.RigPort}', host='{_settings.RigHost}').");
            SetRigButtonState("Connect");
            return;
        }

        // The value is thrown away, so this line runs only for whatever the getter does when read.
        _ = HamlibNative.RigModels;

        var serial = new HamlibSerialConfig(
            _settings.RigPort,
            _settings.RigBaud,
            _settings.RigDataBits,
            _settings.RigStopBits,
            _settings.RigHandshake,
            _settings.RigDtr,
            _settings.RigRts);

        if (_hamlib is { } stale) Task.Run(() => { try { stale.Disconnect(); stale.Dispose(); } catch { } });
        _hamlib = new HamlibClient(_settings.RigModel, serial, _settings.RigHost, _settings.RigNetPort,
                                   _settings.HamlibPollInterval);

        // A running scope demo is stopped only for a non-Yaesu LAN connection, and the menu tick
        // is cleared to match.
        if (lanRig && !yaesuDirect && IcomLanDemo.Running)
        {
            IcomLanDemo.Stop();
            mnuScopeDemo.Checked = false;
        }
        // At most one of Scu and Lan is set: Yaesu models go direct, and other LAN rigs use the
        // Icom configuration.
        if (yaesuDirect)
            _hamlib.Scu = new Helpers.YaesuLan.ScuConfig(
                _settings.RigLanHost.Trim(), _settings.RigLanPort,
                _settings.RigLanUser.Trim(), _settings.RigLanPassword,
                ScuModels.RelativeMode(RigModelName()),
                _settings.ScuAudioFormat,
                _settings.ScuSendBufferMs, _settings.ScuReceiveBufferMs,
                _settings.ScuCatPort, _settings.ScuAudioPort, _settings.ScuScopePort);
        else if (lanRig)
            _hamlib.Lan = new IcomLanConfig(
                _settings.RigLanHost.Trim(), _settings.RigLanPort,
                _settings.RigLanUser.Trim(), _settings.RigLanPassword,
                _settings.RigLanCivPort, _settings.RigLanAudioPort, _settings.RigLanAudioSetup);

        _hamlib.Trv = TransverterFromSettings();
        // The client reports in Hz and the band check works in MHz, so 14074000 Hz is checked as
        // 14.074.
        _hamlib.InAnyBand = hz => InAnyBand(hz / 1e6);
        // _keyModePending is cleared on the first frequency/mode report handled below.
        _qoParkPending = true;
        _keyModePending = true;

        // A rejected frequency is reported in the status bar.
        _hamlib.FrequencyRefused += why => BeginInvoke(() =>
        {
            lblStatusLeft.Text = why;
        });

        SetRigButtonState("Connecting...");

        _hamlib.ConnectionChanged += connected =>
        {
            // Unlike the other rig events, this uses Invoke, so the event's thread waits until the
            // controls are updated.
            Invoke(() =>
            {
                SetRigButtonState(connected ? "Disconnect" : "Connect");
                chkTrackFreq.Enabled = connected;
                if (connected)
                {
                    // Tracking is switched back on at every connect, even if it was unchecked
                    // before, and switched off at every disconnect.
                    chkTrackFreq.Checked = true;
                    _trackFreq = true;
                }
                else
                {
                    chkTrackFreq.Checked = false;
                    _trackFreq = false;
                }
                UpdateFreqFieldColor();
                UpdateTitle();
            });
        };

        _hamlib.SatelliteChanged += (on, rxHz) =>
        {
            BeginInvoke(() =>
            {
                // The state change is logged only on a real change, not on every repeated report.
                var wasOn = _satOn;
                _satOn    = on;
                _satRxHz  = rxHz;
                if (on != wasOn)
                    AppLogger.App.Info(on
                        ? "Radio in satellite mode: transmit and receive band shown apart"
                        : "Radio out of satellite mode");
                // The receive line is part of the entry panel, and the panel's
                // height decides where everything below it starts.
                if (!_layingOutEntry && QoRowWanted() != _qoRowShown) LayoutQsoEntry();
                else UpdateDownlink();
                ApplySatFields();
                UpdateTitle();
            });
        };

        _hamlib.FrequencyModeChanged += (freqMhz, mode) =>
        {
            BeginInvoke(() =>
            {
                // Has to precede the frequency seeding below.
                if (ParkOnQo100IfOutside()) return;

                // A keyer sidebar opened while connecting said so then — this is the
                // first word from the radio on the CAT link.
                if (_keyModePending)
                {
                    _keyModePending = false;
                    if (_cwWindow is not null && !_cwWindow.IsDisposed)
                        _cwWindow.RigConnected();
                }

                RememberQoUplink();
                WarnIfOffTransverter();
                // With tracking off, the QO-100 uplink is still remembered and the transverter
                // warning still runs. The wipe and the field updates are skipped.
                if (!_trackFreq) return;

                // QSY wipe: clears the entry fields once the dial has moved far
                // enough from the wipe base, unless suppressed for a while.
                if (_settings.GetBool("hamlib_settings", "qsy_wipe_enabled", false)
                    && _wipeBaseFreqMhz != 0
                    && DateTime.UtcNow > _qsyWipeSuppressedUntil)
                {
                    // Wipe distance in kHz: Slow 5, Fast 0.5, and 2 for Medium or any unknown
                    // value. On Medium, moving from 14.2000 to 14.2021 MHz is 2.1 kHz, so the
                    // fields are wiped.
                    var wipeKhz = _settings.Get("hamlib_settings", "qsy_wipe_speed", "Medium") switch
                    {
                        "Slow" => 5.0,
                        "Fast" => 0.5,
                        _      => 2.0
                    };
                    if (Math.Abs((freqMhz - _wipeBaseFreqMhz) * 1000) >= wipeKhz)
                    {
                        WipeFields(true, false);
                        _wipeBaseFreqMhz = freqMhz;
                    }
                }
                // Sub-50 Hz wander shouldn't shift the wipe base. Re-anchor when
                // steady state is within the threshold of where we last were, so
                // the wipe ref tracks the actual tune direction.
                if (Math.Abs((freqMhz - _lastFreqMhz) * 1000) < 0.05)
                    _wipeBaseFreqMhz = freqMhz;
                // Must run after the 50 Hz comparison above, which needs the previous report's
                // frequency. The wipe base stays 0, and no wipe happens, until two reports fall
                // within 0.05 kHz of each other.
                _lastFreqMhz = freqMhz;

                // _updatingBand is raised only around this write and cleared straight after it.
                _updatingBand = true;
                // Invariant culture and four decimals always give a dot and 100 Hz steps. For
                // example, 14.07412 MHz is shown as "14.0741".
                txtFrequency.Text = freqMhz.ToString("F4", CultureInfo.InvariantCulture);
                _updatingBand = false;

                UpdateBandFromFrequency();

                // Mode off the rig lands the Mode box, matched case-insensitively
                // so the report's spelling meets the combo's.
                if (!string.IsNullOrEmpty(mode))
                {
                    // A mode missing from the combo leaves the selection unchanged.
                    var match = cmbMode.Items.Cast<string>()
                                       .FirstOrDefault(m => string.Equals(m, mode,
                                                          StringComparison.OrdinalIgnoreCase));
                    // The selection is assigned only when it differs, so repeated reports of the
                    // same mode don't reselect it.
                    if (match is not null && !string.Equals(cmbMode.SelectedItem?.ToString(), match))
                        cmbMode.SelectedItem = match;
                }
            });
        };

        _hamlib.ConnectionFailed += msg =>
        {
            // Invoke throws without a window handle, for example while the form is closing.
            if (!IsHandleCreated) return;
            Invoke(() =>
            {
                var failed = _hamlib;
                // The field is cleared before the message box, so code running while the dialog is
                // open sees no rig.
                _hamlib = null;
                if (_rigctldServer is not null) _rigctldServer.Hamlib = null;
                _udpRadioStatus?.Stop(); _udpRadioStatus = null;
                SetRigButtonState("Connect");
                btnRigConnect.Enabled = true;
                chkTrackFreq.Enabled = false;
                chkTrackFreq.Checked = false;
                _trackFreq = false;
                UpdateFreqFieldColor();
                UpdateTitle();
                MessageBox.Show(this, msg, "Rig Control — Connection failed",
                                MessageBoxButtons.OK, MessageBoxIcon.Warning);
                // Disconnect and dispose run off the UI thread with errors swallowed, so a slow or
                // failing teardown can't freeze the form.
                if (failed is not null) Task.Run(() => { try { failed.Disconnect(); failed.Dispose(); } catch { } });
            });
        };

        _hamlib.Start();

        // rigctld server — makes Shack Assistant look like a local rigctld so
        // other apps (JS8Call / WSJT-X rig control) can borrow its rig.
        if (_settings.RigctldServerEnabled)
        {
            // The server is created once and reused across connects. Its handlers are attached
            // only here, so reconnecting never adds a second subscription.
            if (_rigctldServer is null)
            {
                _rigctldServer = new RigctldServer(_settings.RigctldServerPort);
                // When the last client leaves, external PTT is dropped, so the radio isn't left
                // keyed by a client that has gone.
                _rigctldServer.ClientCountChanged += n => { if (n == 0 && _lanRemote is not null) _lanRemote.ExternalPtt = false; if (IsHandleCreated) Invoke(() => UpdateTitle()); };
                _rigctldServer.PttRequested += on => { if (_lanRemote is not null)
                        _lanRemote.ExternalPtt = on; };
            }
            RigctldTrace.Enabled = _settings.RigctldTraceEnabled;
            _rigctldServer.Start(_hamlib);
        }

        // UDP broadcast of the radio's state to the configured destinations.
        if (_settings.UdpStatusEnabled)
        {
            // Any earlier broadcaster is stopped before it is replaced, so two never run at once.
            _udpRadioStatus?.Stop();
            _udpRadioStatus = new UdpRadioStatus(_settings.GetUdpDestinations(), _settings.UdpStatusInterval);
            PushUdpStatus();
            _udpRadioStatus.Start(_hamlib);
        }
    }

    private async void BtnRigConnect_Click(object? sender, EventArgs e)
    {
        // The button's caption is the connection state. A click during "Connecting..." also
        // disconnects.
        if (_hamlib is not null &&
            (btnRigConnect.Text == "Disconnect" || btnRigConnect.Text == "Connecting..."))
        {
            await DisconnectRigAsync();
        }
        else
        {
            if (!_settings.HamlibEnabled)
            {
                MessageBox.Show(this,
                    "Enable 'Enable Rig Control' in Settings > Rig Profile.",
                    "Rig Control",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }
            ConnectHamlib();
        }
    }

    private async Task DisconnectRigAsync()
    {
        if (_hamlib is null) return;

        var h = _hamlib;
        // Detached before the slow disconnect, so the rigctld server and UDP status stop using
        // this client at once.
        _hamlib = null;
        if (_rigctldServer is not null) _rigctldServer.Hamlib = null;
        _udpRadioStatus?.Stop(); _udpRadioStatus = null;

        SetRigButtonState("Disconnecting...");
        // Disabled until the background disconnect ends, so a second click can't start another
        // connect or disconnect.
        btnRigConnect.Enabled  = false;
        chkTrackFreq.Enabled   = false;

        await Task.Run(() =>
        {
            try { h.Disconnect(); h.Dispose(); } catch { }
        });

        SetRigButtonState("Connect");
        btnRigConnect.Enabled = true;
        _trackFreq = false;
        UpdateFreqFieldColor();
        UpdateTitle();
    }

    private void UpdateFreqFieldColor()
    {
        var connected = _hamlib?.IsConnected ?? false;
        if (!connected)
        {
            // Rig-off, manual, idle. Any stale rig-driven styling needs to be
            // wiped explicitly.
            txtFrequency.ReadOnly  = false;
            txtFrequency.BackColor = Color.White;
            txtFrequency.ForeColor = Color.Black;
            cmbBand.Enabled = true;
        }
        else if (_trackFreq)
        {
            // Following the radio — edits would be overwritten on the next report.
            // Red text is the "rig drives this field" signal.
            txtFrequency.ReadOnly  = true;
            txtFrequency.BackColor = Color.White;
            txtFrequency.ForeColor = Color.Red;
            cmbBand.Enabled = false;
        }
        else
        {
            // Connected but tracking off — safe to type. Blue text keeps the
            // "user has taken manual control" cue.
            txtFrequency.ReadOnly  = false;
            txtFrequency.BackColor = Color.White;
            txtFrequency.ForeColor = Color.Blue;
            cmbBand.Enabled = true;
        }

        // A transverter's band is fixed, not chosen in the band box.
        LockBandToTransverter();
    }

    /// <summary>Lock the band box to the transverter's region, whenever one applies.</summary>
    private void LockBandToTransverter()
    {
        var trv = _hamlib?.Trv ?? TransverterFromSettings();
        // Only an applicable transverter with a non-zero offset and a named band locks the box.
        // Otherwise the caller's Enabled state stands.
        if (!trv.Applies || trv.OffsetHz == 0 || trv.OutBand.Length == 0) return;

        cmbBand.Enabled = false;
        // The band is selected only if the combo lists it. Otherwise the box stays locked on its
        // current band.
        if (cmbBand.SelectedItem as string != trv.OutBand
            && cmbBand.Items.Contains(trv.OutBand))
        {
            _updatingBand = true;
            cmbBand.SelectedItem = trv.OutBand;
            _updatingBand = false;
        }
    }

    private void ChkTrackFreq_CheckedChanged(object? sender, EventArgs e)
    {
        _trackFreq = chkTrackFreq.Checked;
        UpdateFreqFieldColor();
    }

    private void UpdateCallLookupButton()
    {
        // In a contest the button lets go and the QSO entry gets the width for
        // the exchange beside the callsign.
        btnCallLookup.Visible = _settings.UseQrzLookup && !Contest.On;
    }

    private void QrzLookup(bool show = false)
    {
        if (Contest.On) return;   // the exchange replaces everything it would fetch
        var call = txtCallsign.Text.Trim().ToUpper();
        // Callsigns of fewer than three characters are never looked up.
        if (call.Length < 3) return;
        // A different callsign clears the previous lookup's name and locator first,
        // so stale details from another callsign don't hang around.
        if (!call.Equals(_qrzCall, StringComparison.OrdinalIgnoreCase))
        {
            txtName.Text = "";
            txtLocator.Text = "";
            _qrzCall = call;
        }
        lblStatusLeft.Text = "QRZ...";
        // Fire and forget: the reply is applied later on the UI thread by DoQrzLookup.
        _ = Task.Run(() => DoQrzLookup(call, show));
    }

    /// <summary>
    /// Logs in to QRZ and fetches a callsign. Shared by the callsign lookup and the CW window.
    /// Off the UI thread: reports status but does no control updates.
    ///   info       — the callsign details, or null when there is none
    ///   lookedUp   — true if QRZ was actually asked (a definitive answer, even "not found")
    /// </summary>
    private async Task<(QrzInfo? info, bool lookedUp)> FetchQrzAsync(string callsign)
    {
        try
        {
            var username = _settings.QrzUsername;
            var password = _settings.QrzPassword;
            if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
            {
                AppLogger.QrzLookup.Warn($"Lookup skipped for {callsign} — credentials not configured");
                SetStatusLeft("QRZ: no login set");
                return (null, false);
            }

            AppLogger.QrzLookup.Info($"Lookup: {callsign}");
            // The 10 s timeout applies to each request. A timeout throws into the catch below,
            // which reports "not asked", so the fields are kept.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };

            // QRZ is still QRZ-speak on the wire: these tags are the service's.
            var login = await http.GetStringAsync(WebBase.Of(
                $"https://xmldata.qrz.com/xml/current/?username={Uri.EscapeDataString(username)}" +
                $"&password={Uri.EscapeDataString(password)}&agent=ShackAssistant"));

            // A missing session key means the login failed. The reply's Error text is shown
            // instead, with "login failed" as the fallback.
            var sessionKey = ExtractXml(login, "Key");
            if (string.IsNullOrEmpty(sessionKey))
            {
                var error = ExtractXml(login, "Error") ?? "login failed";
                AppLogger.QrzLookup.Warn($"Login failed for {callsign}: {error}");
                SetStatusLeft("QRZ: " + error);
                return (null, false);
            }

            // Prefix and suffix affixes are stripped so the bare callsign is queried.
            var queried = StripCallsignAffixes(callsign);
            string result = await http.GetStringAsync(WebBase.Of(
                $"https://xmldata.qrz.com/xml/current/?s={sessionKey}&callsign={Uri.EscapeDataString(queried)}"));

            // Tag matching ignores case. The returned "lookedUp" is true only here and on a found
            // callsign. Missing credentials, a failed login or an exception return false, and
            // ApplyQrz then leaves the fields alone.
            var found = ExtractXml(result, "call");
            if (found is null) { AppLogger.QrzLookup.Warn($"Not found: {callsign}"); SetStatusLeft("No Callsign found in QRZ XML."); return (null, true); }

            AppLogger.QrzLookup.Info($"Found: {found}");
            SetStatusLeft("QRZ: " + found);
            var first = ExtractXml(result, "fname") ?? "";
            // "<name>" can't match inside "<fname>", because the search includes the opening angle
            // bracket.
            var last  = ExtractXml(result, "name")  ?? "";
            var info  = new QrzInfo(
                found,
                $"{first} {last}".Trim(),
                ExtractXml(result, "grid")   ?? "",
                ExtractXml(result, "addr1")  ?? "",
                ExtractXml(result, "addr2")  ?? "",
                ExtractXml(result, "zip")    ?? "",
                ExtractXml(result, "qslmgr") ?? "",
                ReadCallsignFields(result));
            return (info, true);
        }
        catch (Exception ex)
        {
            AppLogger.QrzLookup.Exception("Lookup error", ex);
            SetStatusLeft("QRZ lookup error: " + ex.Message);
            return (null, false);
        }
    }

    /// <summary>Logs in and fetches a callsign from QRZ. Never touches controls — safe to call from anywhere. Null if unavailable.</summary>
    internal async Task<QrzInfo?> QrzLookupForCw(string callsign)
    {
        // No lookups while a contest is on.
        if (Contest.On) return null;
        var (info, _) = await FetchQrzAsync(callsign);
        return info;
    }

    /// <summary>Status strip, from any thread. Fetches happen off the UI thread, so the
    /// update is marshalled back with BeginInvoke.</summary>
    private void SetStatusLeft(string msg)
    {
        if (IsDisposed || !IsHandleCreated) return;
        // Re-enters on the UI thread with the same message.
        if (InvokeRequired) { BeginInvoke(() => SetStatusLeft(msg)); return; }
        lblStatusLeft.Text = msg;
    }

    /// <summary>
    /// Runs a QRZ lookup and applies the reply when the callsign box still holds that callsign.
    /// <paramref name="show"/> additionally opens the lookup window.
    /// </summary>
    private async Task DoQrzLookup(string callsign, bool show = false)
    {
        var (info, reached) = await FetchQrzAsync(callsign);
        // BeginInvoke needs a live handle, so a form closed during the fetch drops the reply.
        if (IsDisposed || !IsHandleCreated) return;
        BeginInvoke(() =>
        {
            // A reply for a callsign that has since been replaced in the box is not applied, but
            // the lookup window is still shown for it.
            if (callsign.Equals(txtCallsign.Text.Trim(), StringComparison.OrdinalIgnoreCase))
                ApplyQrz(info, reached);
            if (info is not null && show) ShowQrzWindow(info);
        });
    }

    internal void ApplyQrz(QrzInfo? info, bool reached)
    {
        if (info is null)
        {
            // Only a definite "not found" clears the name and locator. Errors and skipped lookups
            // keep what is typed.
            if (!reached) return;   // never asked — nothing to say about it
            txtName.Text = "";
            txtLocator.Text = "";
            return;
        }
        if (!string.IsNullOrEmpty(info.Name))
            txtName.Text = info.Name;
        if (_settings.QrzFillStation)
            StationFromQrz(info);
        // The grid fills only an empty locator, so a locator already typed is kept.
        if (!string.IsNullOrEmpty(info.Grid) && string.IsNullOrEmpty(txtLocator.Text))
            txtLocator.Text = info.Grid;
    }

    /// <summary>Open the QRZ lookup window with the given info</summary>
    private void ShowQrzWindow(QrzInfo info)
    {
        // Close existing window if open to ensure fresh data
        if (_qrzWindow is not null && !_qrzWindow.IsDisposed)
        {
            // The old window is closed before the new one is assigned. Its FormClosed handler
            // nulls the field then, and can't wipe the new reference.
            _qrzWindow.Close();
            _qrzWindow = null;
        }

        _qrzWindow = new QrzLookupForm(info);
        _qrzWindow.FormClosed += (_, _) => _qrzWindow = null;
        _qrzWindow.Show(this);
        Activate();
    }

    /// <summary>QRZ upload bullet: red = problem, green = sent.</summary>
    private void SetQrzBullet(Color c)
    {
        // Any colour other than the error colour clears the "error shown" flag. Restarting the
        // timer makes its interval count from this change.
        if (c != UploadError) _qrzErrorShown = false;
        _lblQrzStatus.BackColor = c;
        _lblQrzStatus.ForeColor = c == UploadError ? Color.White : Color.Black;
        _qrzResetTimer.Stop(); _qrzResetTimer.Start();
    }

    /// <summary>ClubLog upload bullet.</summary>
    private void SetClBullet(Color c)
    {
        if (c != UploadError) _clErrorShown = false;
        _lblClStatus.BackColor = c;
        _lblClStatus.ForeColor = c == UploadError ? Color.White : Color.Black;
        _clResetTimer.Stop(); _clResetTimer.Start();
    }

    /// <summary>Qo-100 DX Club entry bullet, green for sent.</summary>
    private void SetQoBullet(Color c)
    {
        if (c != UploadError) _qoErrorShown = false;
        _lblQoStatus.BackColor = c;
        _lblQoStatus.ForeColor = c == UploadError ? Color.White : Color.Black;
        _qoResetTimer.Stop(); _qoResetTimer.Start();
    }

    /// <summary>eQSL status bullet.</summary>
    private void SetEqslBullet(Color c)
    {
        if (c != UploadError) _eqslErrorShown = false;
        _lblEqslStatus.BackColor = c;
        _lblEqslStatus.ForeColor = c == UploadError ? Color.White : Color.Black;
        _eqslResetTimer.Stop(); _eqslResetTimer.Start();
    }

    /// <summary>Put every status bullet back to idle.</summary>
    private void ResetUploadBullets()
    {
        _qrzErrorShown = false; _clErrorShown = false; _qoErrorShown = false;
        _lblQoStatus.BackColor  = UploadIdle;
        _lblQoStatus.ForeColor  = Color.Black;
        _lblQrzStatus.BackColor = UploadIdle; _lblQrzStatus.ForeColor = Color.Black;
        _lblClStatus.BackColor = UploadIdle; _lblClStatus.ForeColor = Color.Black;
        _eqslErrorShown = false;
        _lblEqslStatus.BackColor = UploadIdle; _lblEqslStatus.ForeColor = Color.Black;
        _hrdLogErrorShown = false;
        _lblHrdStatus.BackColor = UploadIdle; _lblHrdStatus.ForeColor = Color.Black;
    }

    private void UpdateUploadLabels()
    {
        // Visibility follows the current logbook's upload settings.
        var qrzOn = _logbook!.StationGet("QRZUpload", "")
                             .Equals("True", StringComparison.OrdinalIgnoreCase);
        var clOn  = _logbook.StationGet("ClubLogUpload", "")
                            .Equals("True", StringComparison.OrdinalIgnoreCase);
        _lblQrzStatus.Visible = qrzOn;
        _lblClStatus.Visible  = clOn;
        _lblQoStatus.Visible  = _logbook.StationGet("Qo100DxUpload", "")
                                         .Equals("True", StringComparison.OrdinalIgnoreCase);
        _lblEqslStatus.Visible = _logbook.StationGet("EqslUpload", "")
                                         .Equals("True", StringComparison.OrdinalIgnoreCase);
        _lblHrdStatus.Visible  = _logbook.StationGet("HrdLogUpload", "")
                                         .Equals("True", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Strip /prefix and /suffix so the bare callsign goes to QRZ.</summary>
    private static string StripCallsignAffixes(string call)
    {
        // "N0CALL/P" gives "N0CALL", "F/N0CALL" gives "N0CALL" because the first part has two
        // characters or fewer, and "F/N0CALL/P" gives the middle part. An empty string comes back
        // empty.
        var tokens = call.Split('/');
        if (tokens.Length == 1) return tokens[0];
        if (tokens.Length == 2)
            return tokens[0].Length > 2 ? tokens[0] : tokens[1];
        // 3+ tokens: callsign is typically the middle
        return tokens[1];
    }

    /// <summary>
    /// Pull each <c>&lt;FieldName&gt;value&lt;/FieldName&gt;</c> out of the <c>&lt;Callsign&gt;</c>
    /// block, keeping only fields with a value.
    /// </summary>
    private static List<(string Name, string Value)> ReadCallsignFields(string xml)
    {
        var rows = new List<(string, string)>();
        // Only the stretch from the first "<Callsign" to the first "</Callsign>" is scanned, or to
        // the end if no closing tag is found.
        var start = xml.IndexOf("<Callsign", StringComparison.OrdinalIgnoreCase);
        if (start < 0) return rows;
        var end = xml.IndexOf("</Callsign>", StringComparison.OrdinalIgnoreCase);
        if (end < 0) end = xml.Length;

        // Only elements with no child tags match. Values are HTML-decoded and trimmed, and empty
        // ones are dropped.
        foreach (Match m in Regex.Matches(xml.Substring(start, end - start),
                                          @"<(\w+)>([^<]*)</\1>"))
        {
            var name  = m.Groups[1].Value;
            var value = WebUtility.HtmlDecode(m.Groups[2].Value).Trim();
            if (value.Length > 0) rows.Add((name, value));
        }
        return rows;
    }

    /// <summary>Pull <c>&lt;tag&gt;value&lt;/tag&gt;</c> from QRZ XML response.</summary>
    private static string? ExtractXml(string xml, string tag)
    {
        var startTag = "<" + tag + ">";
        var endTag = "</" + tag + ">";
        // The first occurrence of each tag wins, matched without regard to case. A tag carrying
        // attributes is not found.
        int s = xml.IndexOf(startTag, StringComparison.OrdinalIgnoreCase);
        int e = xml.IndexOf(endTag, StringComparison.OrdinalIgnoreCase);
        if (s < 0 || e < 0) return null;
        return xml.Substring(s + startTag.Length, e - s - startTag.Length).Trim();
    }

    // ── Logbook ───────────────────────────────────────────────────────────────

    private static void RestoreAndActivate(Form wnd)
    {
        // A minimized window is restored before Show, otherwise activating it would leave it on
        // the taskbar.
        if (wnd.WindowState == FormWindowState.Minimized) wnd.WindowState = FormWindowState.Normal;
        wnd.Show();
        wnd.Activate();
    }

    private void OpenLogbook()
    {
        if (_logStore is null) { MessageBox.Show(this, "Please load or create a logbook first.",
            "No logbook", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
        // One logbook window is kept. Reopening brings the existing one forward instead of
        // creating a second.
        if (_logbookWindow is null || _logbookWindow.IsDisposed)
        {
            _logbookWindow = new LogbookForm(_logbook!, _logStore, _settings, _dxcc, Contest);
            _logbookWindow.ScoreOf = ScoreOf;
            _logbookWindow.PrefixOf = call => _dxcc?.Lookup(call, false, true)?.MainPrefix ?? "";
            _logbookWindow.FormClosed += (_, _) => _logbookWindow = null;
            _logbookWindow.LogbookChanged += () =>
            {
                // Saved before the main form refreshes, so the refresh reflects what is stored.
                _logStore?.Save(_logbook!);
                LogbookContentsChanged();
            };
        }
        RestoreAndActivate(_logbookWindow);
    }

    /// <summary>Lazily create the DVK controller (needs the Hamlib lookup).</summary>
    internal PttController Ptt =>
        _pttDvk ??= new PttController(_settings, () => _hamlib, "ptt");

    /// <summary>Separate PTT for the CW sidebar, with its own PTT settings.</summary>
    internal PttController PttCw =>
        _pttCw ??= new PttController(_settings, () => _hamlib, "ptt_cw");

    /// <summary>PTT for the RTTY side sidebar — its own set of options.</summary>
    internal PttController PttRtty => _pttRtty ??= new PttController(_settings, () => _hamlib, "ptt_rtty");

    /// <summary>PTT for SSTV.</summary>
    internal PttController PttSstv => _pttSstv ??= new PttController(_settings, () => _hamlib, "ptt_sstv");

    /// <summary>PTT for Bleeps.</summary>
    internal PttController PttBleeps => _pttBleeps ??= new PttController(_settings, () => _hamlib, "ptt_bleeps");

}
