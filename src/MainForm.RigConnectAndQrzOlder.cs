/*
 * Connects the main form to a rig through a Hamlib client and looks callsigns up in the QRZ XML
 * service; it also runs the upload status bullets and opens the logbook and CW windows.
 * ConnectHamlib builds a new client from settings and hooks its events to UI updates. It then
 * hands the same client to the rigctld server and the UDP status sender. Both disconnect paths
 * clear _hamlib and the server's reference first, then dispose the old client on a background
 * task. A QRZ lookup logs in for a session key, queries the stripped callsign, and applies the
 * name and grid to the form on the UI thread.
 */
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.RegularExpressions;
using MySqlConnector;
using ShackAssistant.Forms;
using ShackAssistant.Helpers;
using ShackAssistant.Helpers.IcomLan;
using ShackAssistant.Models;

namespace ShackAssistant;

public partial class MainForm : Form
{
    /// <summary>
    /// Returns early and leaves the button at "Connect" when Hamlib is unavailable or the settings
    /// are incomplete; otherwise it replaces any current client. Every event handler is attached
    /// before Start, so events raised once the link starts reach them.
    /// </summary>
    private void ConnectHamlib()
    {
        if (!HamlibNative.IsAvailable)
        {
            MessageBox.Show(
                "Hamlib DLL not found.\nCopy libhamlib-4.dll and dependencies to the hamlib folder.",
                "Rig Control",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
            return;
        }

        // rig section not yet saved/validated, model 0, or remote rig without an IP → nothing to open
        bool hasEntry = _settings.GetSectionKeys("hamlib_settings").Contains("rig_model", StringComparer.OrdinalIgnoreCase);
        bool net      = _settings.RigModel == 2;
        bool cable    = _settings.RigModel == 1;
        bool lanRig   = _settings.RigLan && !net && !cable;
        if (!hasEntry || _settings.RigModel <= 0
            || (net && string.IsNullOrWhiteSpace(_settings.RigHost))
            || (lanRig && string.IsNullOrWhiteSpace(_settings.RigLanHost))
            || (!net && !cable && !lanRig && string.IsNullOrWhiteSpace(_settings.RigPort)))
        {
            AppLogger.Hamlib.Warn($"Rig connect skipped: no rig configured (saved={hasEntry}, model={_settings.RigModel}, " +
                                  $"port='{_settings.RigPort}', host='{_settings.RigHost}').");
            SetRigButtonState("Connect");
            return;
        }

        // The property is read and the value discarded; only what happens on access matters here.
        _ = HamlibNative.RigModels;
        var serial = new HamlibSerialConfig(
            _settings.RigPort, _settings.RigBaud, _settings.RigDataBits,
            _settings.RigStopBits, _settings.RigHandshake, _settings.RigDtr, _settings.RigRts);
        // The old client is stopped on a thread-pool task so a slow disconnect does not freeze the
        // UI; its exceptions are swallowed because the field already points at the new client.
        var staleLink = _hamlib;
        if (staleLink != null)
            Task.Run(() => { try { staleLink.Disconnect(); staleLink.Dispose(); } catch { } });
        _hamlib = new HamlibClient(_settings.RigModel, serial,
            _settings.RigHost, _settings.RigNetPort,
            _settings.HamlibPollInterval);
        if (lanRig)
        {
            if (IcomLanDemo.Running) { IcomLanDemo.Stop(); mnuScopeDemo.Checked = false; } // one engine at a time
            _hamlib.Lan = new IcomLanConfig(
                _settings.RigLanHost.Trim(), _settings.RigLanPort,
                _settings.RigLanUser.Trim(), _settings.RigLanPassword,
                _settings.RigLanCivPort, _settings.RigLanAudioPort, _settings.RigLanAudioSetup);
        }
        _hamlib.Trv = TransverterFromSettings();
        // The client reports hertz and InAnyBand takes megahertz, e.g. 14074000 Hz becomes 14.074.
        _hamlib.InAnyBand = hz => InAnyBand(hz / 1e6);
        _qoParkPending = true;
        // The refusal text is marshalled to the UI thread with BeginInvoke, so the raising thread
        // does not wait.
        _hamlib.FrequencyRefused += why => BeginInvoke(() => lblStatusLeft.Text = why);
        SetRigButtonState("Connecting...");

        // Invoke blocks the raising thread until the UI has caught up. Tracking follows the link:
        // it switches on when the link connects and off when it drops.
        _hamlib.ConnectionChanged += (connected) =>
        {
            Invoke(() =>
            {
                SetRigButtonState(connected ? "Disconnect" : "Connect");
                chkTrackFreq.Enabled = connected;
                if (connected)
                {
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

        // A report that parks the rig on QO-100 stops here. Otherwise the uplink is remembered and
        // the transverter warning checked even with tracking off; the fields change only while
        // tracking is on.
        _hamlib.FrequencyModeChanged += (freqMhz, mode) =>
        {
            BeginInvoke(() =>
            {
                if (ParkOnQo100IfOutside()) return;
                RememberQoUplink();
                WarnIfOffTransverter();
                if (!_trackFreq) return;

                // QSY auto-wipe: the VFO moved beyond the set threshold → fields go
                if (_settings.GetBool("hamlib_settings", "qsy_wipe_enabled", false)
                    && _wipeBaseFreqMhz != 0 && DateTime.UtcNow > _qsyWipeSuppressedUntil)
                {
                    // Slow means 5 kHz, Fast 0.5 kHz, and Medium or any other stored value 2 kHz.
                    double gateKhz = _settings.Get("hamlib_settings", "qsy_wipe_speed", "Medium") switch
                    {
                        "Slow" => 5, "Fast" => 0.5, _ => 2
                    };
                    // Example with Medium: base 14.0740, report 14.0760 gives 2 kHz, which reaches
                    // the gate, so the fields are wiped and the base moves to 14.0760.
                    if (Math.Abs((freqMhz - _wipeBaseFreqMhz) * 1000.0) >= gateKhz)
                    {
                        WipeFields(true, false);
                        _wipeBaseFreqMhz = freqMhz;
                    }
                }
                // When a report lies within 50 Hz of the previous one, the VFO counts as resting
                // and the wipe base follows it, so the gate measures from the last resting point.
                // While the base is still 0, no wipe can happen.
                if (Math.Abs((freqMhz - _lastFreqMhz) * 1000.0) < 0.05)
                    _wipeBaseFreqMhz = freqMhz;
                _lastFreqMhz = freqMhz;

                // The flag is raised around the programmatic write so handlers that check it can
                // tell it from typing; the band is then derived once. F4 with the invariant
                // culture turns 14.074 into "14.0740" on every locale.
                _updatingBand = true;
                txtFrequency.Text = freqMhz.ToString("F4", CultureInfo.InvariantCulture);
                _updatingBand = false;
                UpdateBandFromFrequency();
                // Only change the mode dropdown if the rig mode differs from what's shown
                if (!string.IsNullOrEmpty(mode))
                {
                    // Matching ignores case; a rig mode with no dropdown entry leaves the
                    // selection as it is.
                    var match = cmbMode.Items.Cast<string>()
                        .FirstOrDefault(m => string.Equals(m, mode, StringComparison.OrdinalIgnoreCase));
                    if (match != null && !string.Equals(cmbMode.SelectedItem?.ToString(), match))
                        cmbMode.SelectedItem = match;
                }
            });
        };

        _hamlib.ConnectionFailed += (msg) =>
        {
            // Without a window handle, Invoke would throw, so the failure is dropped.
            if (!IsHandleCreated)
                return;
            Invoke(() =>
            {
                // Shared references are cleared before the modal box, so nothing uses the dead
                // link while it is shown; teardown runs on a background task once the box closes.
                var deadLink = _hamlib;
                _hamlib = null; // so nothing else uses a vanished link any more
                if (_rigctldServer != null) _rigctldServer.Hamlib = null;
                _udpRadioStatus?.Stop();
                _udpRadioStatus = null;
                SetRigButtonState("Connect");
                btnRigConnect.Enabled = true;
                chkTrackFreq.Enabled = false;
                chkTrackFreq.Checked = false;
                _trackFreq = false;
                UpdateFreqFieldColor();
                UpdateTitle();
                MessageBox.Show(this, msg, "Rig Control — Connection failed",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                if (deadLink != null)
                    Task.Run(() => { try { deadLink.Disconnect(); deadLink.Dispose(); } catch { } });
            });
        };

        _hamlib.Start();

        // rigctld API server (independent of whether the connect above worked)
        if (_settings.RigctldServerEnabled)
        {
            // The server is created once and reused across reconnects, so its two handlers are
            // subscribed only once. Each connect restarts it with the current client.
            if (_rigctldServer == null)
            {
                _rigctldServer = new RigctldServer(_settings.RigctldServerPort);
                _rigctldServer.ClientCountChanged += n =>
                {
                    // When the client count falls to zero, any PTT held by CAT clients is
                    // released.
                    if (n == 0 && _lanRemote != null) _lanRemote.ExternalPtt = false; // last CAT client gone with PTT down
                    if (IsHandleCreated) Invoke(UpdateTitle);
                };
                _rigctldServer.PttRequested += on =>
                {
                    if (_lanRemote != null) _lanRemote.ExternalPtt = on;
                };
            }
            RigctldTrace.Enabled = _settings.RigctldTraceEnabled;
            _rigctldServer.Start(_hamlib);
        }

        // UDP status broadcast — user-chosen destinations (IP + port)
        if (_settings.UdpStatusEnabled)
        {
            _udpRadioStatus?.Stop();
            // The sender is rebuilt on every connect so changed destinations or intervals take
            // effect.
            _udpRadioStatus = new UdpRadioStatus(_settings.GetUdpDestinations(), _settings.UdpStatusInterval);
            PushUdpStatus();                        // UI state first, then the first datagram
            _udpRadioStatus.Start(_hamlib);
        }
    }

    /// <summary>
    /// The button text decides the action. The client field is cleared before the await so event
    /// handlers and the server stop using it. The button stays disabled until teardown ends, which
    /// blocks a second click.
    /// </summary>
    private async void BtnRigConnect_Click(object? sender, EventArgs e)
    {
        // disconnect if already connected or still trying (don't block the UI while rigctld dies)
        if (_hamlib != null && (btnRigConnect.Text == "Disconnect" || btnRigConnect.Text == "Connecting..."))
        {
            var h = _hamlib;
            _hamlib = null; // so nothing else uses a vanished link any more
            if (_rigctldServer != null) _rigctldServer.Hamlib = null;
            _udpRadioStatus?.Stop();
            _udpRadioStatus = null;
            SetRigButtonState("Disconnecting...");
            btnRigConnect.Enabled = false;
            chkTrackFreq.Enabled = false;

            await Task.Run(() => { try { h.Disconnect(); h.Dispose(); } catch { } });

            SetRigButtonState("Connect");
            btnRigConnect.Enabled = true;
            _trackFreq = false;
            UpdateFreqFieldColor();
            UpdateTitle();
            return;
        }

        // The enable setting is checked only on the connect path, so an open link can always be
        // closed.
        if (!_settings.HamlibEnabled)
        {
            MessageBox.Show(this, "Enable 'Enable Rig Control' in Settings > Rig Control.",
                "Rig Control", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        ConnectHamlib();
        
    }

    /// <summary>
    /// Three states: disconnected means editable black text; tracking means read-only red text with
    /// the band locked; connected but not tracking means editable blue text. The transverter lock
    /// runs last so it can override the band enable.
    /// </summary>
    private void UpdateFreqFieldColor()
    {
        if (!(_hamlib?.IsConnected ?? false))
        {
            txtFrequency.ReadOnly = false;
            txtFrequency.BackColor = Color.White;
            txtFrequency.ForeColor = Color.Black;
            cmbBand.Enabled = true;
        }
        else if (_trackFreq)
        {
            txtFrequency.ReadOnly = true;
            txtFrequency.BackColor = Color.White;
            txtFrequency.ForeColor = Color.Red;
            cmbBand.Enabled = false;
        }
        else
        {
            txtFrequency.ReadOnly = false;
            txtFrequency.BackColor = Color.White;
            txtFrequency.ForeColor = Color.Blue;
            cmbBand.Enabled = true;
        }
        LockBandToTransverter();
    }

    /// <summary>Transverter with an offset and an output band: the band field shows the output band and is locked.</summary>
    private void LockBandToTransverter()
    {
        // Uses the live client's transverter, falling back to settings, so the lock also applies
        // while disconnected.
        var t = _hamlib?.Trv ?? TransverterFromSettings();
        if (!t.Applies || t.OffsetHz == 0 || t.OutBand.Length == 0) return;
        cmbBand.Enabled = false;
        // The band is set only when it differs and the output band exists in the list; the flag
        // marks the change as programmatic.
        if (cmbBand.SelectedItem as string != t.OutBand && cmbBand.Items.Contains(t.OutBand))
        {
            _updatingBand = true;
            cmbBand.SelectedItem = t.OutBand;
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
        btnCallLookup.Visible = _settings.UseQrzLookup && !Contest.On;   // hidden during a contest
    }

    private void QrzLookup(bool show = false)
    {
        if (Contest.On) return;                                          // contest: nothing — no background call either
        // The call is trimmed and uppercased. Calls under 3 characters are ignored.
        var call = txtCallsign.Text.Trim().ToUpper();
        if (call.Length < 3) return;

        // Name and locator are cleared only when the call differs from the last one looked up, so
        // repeating a lookup keeps what is shown until the answer arrives.
        if (!call.Equals(_qrzCall, StringComparison.OrdinalIgnoreCase))
        {
            txtName.Text    = "";
            txtLocator.Text = "";
            _qrzCall        = call;
        }

        lblStatusLeft.Text = "QRZ...";
        // The network work runs on the thread pool; show decides whether a details window opens on
        // success.
        Task.Run(() => DoQrzLookup(call, show));
    }

    /// <summary>
    /// Fetch the QRZ XML record for a callsign (affix markers stripped).
    /// Returns (info, reached): info is the QrzInfo when the record was found,
    /// reached tells whether the lookup got past the login; reached-but-null means "no such callsign".
    /// Progress is always shown in the left status bar.
    /// </summary>
    private async Task<(QrzInfo? Info, bool Reached)> FetchQrzAsync(string callsign)
    {
        // Two requests share one client with a 10-second timeout each: a login that returns a
        // session Key, then a callsign query carrying that key. Status text goes through
        // SetStatusLeft, which marshals to the UI thread. Any exception, such as a timeout,
        // returns (null, false), so ApplyQrz leaves the fields alone.
        try
        {
            var user = _settings.QrzUsername;
            var pass = _settings.QrzPassword;
            if (string.IsNullOrEmpty(user) || string.IsNullOrEmpty(pass))
            {
                AppLogger.QrzLookup.Warn("Lookup skipped for " + callsign + " — credentials not configured");
                SetStatusLeft("QRZ: no login set");
                return (null, false);
            }
            AppLogger.QrzLookup.Info("Lookup: " + callsign);

            using var http = new HttpClient();
            http.Timeout = TimeSpan.FromSeconds(10);

            string login = await http.GetStringAsync(
                $"https://xmldata.qrz.com/xml/current/?username={Uri.EscapeDataString(user)}&password={Uri.EscapeDataString(pass)}&agent=ShackAssistant");
            // With no Key in the login reply, the service's Error text, or "login failed" when
            // none is present, is shown and logged.
            string? key = ExtractXml(login, "Key");
            if (string.IsNullOrEmpty(key))
            {
                string error = ExtractXml(login, "Error") ?? "login failed";
                AppLogger.QrzLookup.Warn("Login failed for " + callsign + ": " + error);
                SetStatusLeft("QRZ: " + error);
                return (null, false);
            }

            // look up the home call without portable/affix markers
            string stripped = StripCallsignAffixes(callsign);
            // Example: "PA/DL1ABC/P" is queried as "DL1ABC"; the returned record uses the call
            // from the reply, not the typed one.
            string xml = await http.GetStringAsync(
                "https://xmldata.qrz.com/xml/current/?s=" + key + "&callsign=" + Uri.EscapeDataString(stripped));

            // No call element means the login worked but the callsign is unknown, so reached is
            // true and ApplyQrz clears the fields.
            string? rc = ExtractXml(xml, "call");
            if (rc == null)
            {
                AppLogger.QrzLookup.Warn("Not found: " + callsign);
                SetStatusLeft("No Callsign found in QRZ XML.");
                return (null, true);
            }

            AppLogger.QrzLookup.Info("Found: " + rc);
            SetStatusLeft("QRZ: " + rc);
            string fname = ExtractXml(xml, "fname") ?? "";
            string name  = ExtractXml(xml, "name")  ?? "";
            // Name is first name plus surname, trimmed, so a reply with only "Hans" as the first
            // name gives "Hans".
            return (new QrzInfo(rc, (fname + " " + name).Trim(),
                ExtractXml(xml, "grid")    ?? "",
                ExtractXml(xml, "addr1")   ?? "",
                ExtractXml(xml, "addr2")   ?? "",
                ExtractXml(xml, "zip")     ?? "",
                ExtractXml(xml, "qslmgr")  ?? "",
                ReadCallsignFields(xml)), true);
        }
        catch (Exception ex)
        {
            AppLogger.QrzLookup.Exception("Lookup error", ex);
            SetStatusLeft("QRZ lookup error: " + ex.Message);
            return (null, false);
        }
    }

    /// <summary>QRZ lookup for the CW window; nothing during a contest.</summary>
    internal async Task<QrzInfo?> QrzLookupForCw(string callsign)
    {
        if (Contest.On) return null;   // contest: no lookup
        var (info, _) = await FetchQrzAsync(callsign);
        return info;
    }

    /// <summary>
    /// A call made off the UI thread re-enters itself through BeginInvoke; a message for a closed
    /// or not-yet-created form is dropped.
    /// </summary>
    private void SetStatusLeft(string msg)
    {
        if (IsDisposed || !IsHandleCreated)
            return;
        if (InvokeRequired)
        {
            BeginInvoke(() => SetStatusLeft(msg));
            return;
        }
        lblStatusLeft.Text = msg;
    }

    private async Task DoQrzLookup(string callsign, bool show = false)
    {
        var (info, reached) = await FetchQrzAsync(callsign);
        // The form may close during the request, so it is checked again before posting to the UI.
        if (IsDisposed || !IsHandleCreated) return;
        BeginInvoke(() =>
        {
            ApplyQrz(info, reached);
            if (info != null && show) ShowQrzWindow(info);
        });
    }

    internal void ApplyQrz(QrzInfo? info, bool reached)
    {
        if (info == null)
        {
            if (!reached) return;   // no answer from QRZ — don't touch the fields
            txtName.Text = "";
            txtLocator.Text = "";
        }
        else
        {
            // don't clear name / grid if a section came back empty
            if (!string.IsNullOrEmpty(info.Name))
                txtName.Text = info.Name;
            // the grid only fills an empty field
            if (!string.IsNullOrEmpty(info.Grid) && string.IsNullOrEmpty(txtLocator.Text))
                txtLocator.Text = info.Grid;
        }
    }

    /// <summary>
    /// Only one QRZ window exists at a time. Closing the old one runs its FormClosed handler, which
    /// nulls the field before the new window is assigned. Activate hands focus back to the main
    /// form.
    /// </summary>
    private void ShowQrzWindow(QrzInfo info)
    {
        if (_qrzWindow is { IsDisposed: false })
        {
            _qrzWindow.Close();
            _qrzWindow = null;
        }

        _qrzWindow = new QrzLookupForm(info);
        _qrzWindow.FormClosed += (_, _) => _qrzWindow = null;
        _qrzWindow.Show(this);
        Activate();
    }

    /// <summary>
    /// Any colour other than the error colour re-arms the error popup. Stop then Start restarts the
    /// reset timer's full interval on every call.
    /// </summary>
    private void SetQrzBullet(Color c)  
    { 
        if (c != UploadError) _qrzErrorShown = false;
        _lblQrzStatus.BackColor = c;
        _lblQrzStatus.ForeColor = c == UploadError ? Color.White : Color.Black;
        _qrzResetTimer.Stop(); _qrzResetTimer.Start();
    }
    private void SetClBullet(Color c)   
    { 
        if (c != UploadError) _clErrorShown = false;
        _lblClStatus.BackColor  = c; 
        _lblClStatus.ForeColor  = c == UploadError ? Color.White : Color.Black;
        _clResetTimer.Stop(); _clResetTimer.Start();
    }

    private void SetQoBullet(Color c)
    {
        if (c != UploadError) _qoErrorShown = false;   // next error shows a popup again
        _lblQoStatus.BackColor = c;
        _lblQoStatus.ForeColor = c == UploadError ? Color.White : Color.Black;
        _qoResetTimer.Stop();
        _qoResetTimer.Start();
    }

    /// <summary>New log: bullets back to idle and error popups may show again.</summary>
    private void ResetUploadBullets()
    {
        _qrzErrorShown = _clErrorShown = _qoErrorShown = false;
        _lblQoStatus.BackColor  = UploadIdle; _lblQoStatus.ForeColor  = Color.Black;
        _lblQrzStatus.BackColor = UploadIdle; _lblQrzStatus.ForeColor = Color.Black;
        _lblClStatus.BackColor  = UploadIdle; _lblClStatus.ForeColor  = Color.Black;
    }

    private void UpdateUploadLabels()
    {
        // Only a stored "True", in any case, shows a bullet; a missing key reads as "" and hides
        // it.
        bool qrzOn = _logbook.StationGet("QRZUpload",     "").Equals("True", StringComparison.OrdinalIgnoreCase);
        bool clOn  = _logbook.StationGet("ClubLogUpload", "").Equals("True", StringComparison.OrdinalIgnoreCase);
        _lblQrzStatus.Visible = qrzOn;
        _lblClStatus.Visible  = clOn;
        _lblQoStatus.Visible  = _logbook.StationGet("Qo100DxUpload", "").Equals("True", StringComparison.OrdinalIgnoreCase);
    }

    // ── helpers ──────────────────────────────────────────────────────────
    /// <summary>
    /// Drop portable/affix markers from a callsign but keep it as whole as possible:
    /// two parts and the first one holds more than 2 chars (CALL/P) → keep the first,
    /// two parts with a short first one (PA/CALL) → keep the second,
    /// three parts (PA/CALL/P) → the home call is the middle one.
    /// </summary>
    private static string StripCallsignAffixes(string call)
    {
        // Examples: "DL1ABC/P" keeps "DL1ABC" (first part over 2 chars), and "PA/DL1ABC" keeps
        // "DL1ABC". With three or more parts the second is kept, so "A/B/C/D" gives "B".
        var p = call.Split('/');
        if (p.Length == 1) return p[0];
        if (p.Length == 2) return p[0].Length > 2 ? p[0] : p[1];
        return p[1];
    }

    /// <summary>Read all children of the QRZ &lt;Callsign&gt; element as (name, value) pairs.</summary>
    private static List<(string Name, string Value)> ReadCallsignFields(string xml)
    {
        var result = new List<(string Name, string Value)>();
        // The block runs from the first "<Callsign" to the first closing tag, or to the end when
        // that tag is missing.
        int start = xml.IndexOf("<Callsign", StringComparison.OrdinalIgnoreCase);
        int end   = xml.IndexOf("</Callsign>", StringComparison.OrdinalIgnoreCase);
        if (start < 0) return result;
        if (end < 0) end = xml.Length;
        var block = xml[start..end];
        // The backreference matches only leaf elements whose open and close names agree and whose
        // text holds no '<'. Values are entity-decoded and trimmed, and empty ones are dropped;
        // "<fname>Hans</fname>" yields ("fname", "Hans").
        foreach (Match m in System.Text.RegularExpressions.Regex.Matches(block, @"<(\w+)>([^<]*)</\1>"))
        {
            var name  = m.Groups[1].Value;
            var value = System.Net.WebUtility.HtmlDecode(m.Groups[2].Value).Trim();
            if (value.Length > 0) result.Add((name, value));
        }
        return result;
    }

    /// <summary>
    /// Finds the first opening and first closing tag, ignoring case, and returns the trimmed text
    /// between them without decoding. The tag includes '&gt;', so "call" does not match
    /// "&lt;Callsign&gt;".
    /// </summary>
    private static string? ExtractXml(string xml, string tag)
    {
        var open = $"<{tag}>";
        var close = $"</{tag}>";
        int s = xml.IndexOf(open, StringComparison.OrdinalIgnoreCase);
        int e = xml.IndexOf(close, StringComparison.OrdinalIgnoreCase);
        if (s < 0 || e < 0) return null;
        return xml[(s + open.Length)..e].Trim();
    }

    private static void RestoreAndActivate(Form wnd)
    {
        // A minimized window is restored first; Show and Activate alone would leave it on the
        // taskbar.
        if (wnd.WindowState == FormWindowState.Minimized)
            wnd.WindowState = FormWindowState.Normal;

        wnd.Show();
        wnd.Activate();
    }

    private void OpenLogbook()
    {
        if (_logStore == null)
        {
            MessageBox.Show(this, "Please load or create a logbook first.", "No logbook",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // The window is created once and reused until disposed. Each edit there saves the logbook
        // to the store and then refreshes the main form.
        if (_logbookWindow == null || _logbookWindow.IsDisposed)
        {
            _logbookWindow = new LogbookForm(_logbook, _logStore, _settings, _dxcc, Contest);
            _logbookWindow.ScoreOf = ScoreOf;
            // Returns "" when there is no DXCC data or no match.
            _logbookWindow.PrefixOf = call => _dxcc?.Lookup(call, false, true)?.MainPrefix ?? "";
            _logbookWindow.FormClosed += (_, _) => _logbookWindow = null;
            _logbookWindow.LogbookChanged += () =>
            {
                _logStore?.Save(_logbook);
                LogbookContentsChanged();
            };
        }
        RestoreAndActivate(_logbookWindow);
    }

    /// <summary>
    /// Each controller is created lazily with its own settings key. The delegate reads _hamlib at
    /// call time, so it follows reconnects that replace the client.
    /// </summary>
    internal PttController Ptt => _pttDvk ??= new PttController(_settings, () => _hamlib, "ptt");
    internal PttController PttCw => _pttCw ??= new PttController(_settings, () => _hamlib, "ptt_cw");
    internal PttController PttRtty => _pttRtty ??= new PttController(_settings, () => _hamlib, "ptt_rtty");

    private void OpenCwWindow()
    {
        if (_cwWindow == null || _cwWindow.IsDisposed)
        {
            // The CW window gets callbacks, not references. The rig status callback returns
            // (false, 0, "") while disconnected, and an alert call opens the DX cluster window
            // first when needed.
            _cwWindow = new CwWindow(_settings, PttCw, PttRtty, LogCwQso, QrzLookupForCw,
                () => (cmbBand.SelectedItem?.ToString() ?? "", txtFrequency.Text.Trim()),
                call =>
                {
                    if (_dxClusterWindow == null || _dxClusterWindow.IsDisposed) OpenDxCluster();
                    _dxClusterWindow?.AddAlertCallsign(call);
                },
                MyStationInfo,
                call => _dxcc?.Lookup(call, false, true) != null,
                Contest,
                () =>
                {
                    var rig = _hamlib;
                    if (rig == null || !rig.IsConnected) return (false, 0L, "");
                    return (true, rig.LastFrequencyHz, rig.LastMode);
                },
                // our own QSY: don't wipe the fields while the counter moves
                hz => { if (_hamlib?.IsConnected == true) { _qsyWipeSuppressedUntil = DateTime.UtcNow.AddSeconds(3); Task.Run(() => _hamlib.SetFrequency(hz)); } },
                mode => { if (_hamlib?.IsConnected == true) Task.Run(() => _hamlib.SetMode(mode, -1)); },
                call => (_callHistory.Name(call), _callHistory.Grid(call), _callHistory.Exchange(call)),
                // the call's UTC offset
                call => call.Length == 0 ? null : _dxcc?.Lookup(call, true, true)?.UtcOffset)
            {
                Mirror = MirrorFromKeyMaster,
            };
        }
        RestoreAndActivate(_cwWindow);
    }
}
