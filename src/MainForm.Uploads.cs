/*
 * Sends each newly logged QSO to the online logbooks that are switched on in the logbook's station
 * settings. These are QRZ, Club Log, HRDLog.net, eQSL and the QO-100 Dx Club. It also reports the
 * rig's on-air frequency to HRDLog.net and starts the UDP ADIF and WSJT-X listeners. Every upload
 * method reads its settings and credentials on the calling thread and returns early when the
 * service is off or incomplete. It then runs the network call in Task.Run and posts the bullet
 * colour and any dialog back to the form with Invoke or BeginInvoke. The shared *Blocked flags
 * stop later attempts after a refused login, and the *ErrorShown flags keep repeated failures to a
 * single message box. ResetClubLogBlocked clears all the blocked flags at once.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Media;
using System.Net.Http;
using System.Windows.Forms;
using System.Threading.Tasks;
using Newtonsoft.Json;
using ShackAssistant.Forms;
using ShackAssistant.Helpers;
using ShackAssistant.Models;

namespace ShackAssistant;

public partial class MainForm : Form
{
    /// <summary>
    /// Returns at once and sends the upload as a fire-and-forget task. Unlike the other services,
    /// QRZ has no blocked flag, so every logged QSO is attempted while the setting stays on.
    /// </summary>
    private void QrzUploadAsync(QsoRecord rec)
    {
        // A missing setting reads as "", which is not "True", so the upload is skipped. Any letter
        // case of "True" enables it.
        if (!_logbook.StationGet("QRZUpload", "").Equals("True", StringComparison.OrdinalIgnoreCase)) return;
        string apiKey = _logbook.StationGet("QRZAPI", "").Trim();
        if (string.IsNullOrEmpty(apiKey))
        {
            AppLogger.QrzUpload.Warn("Upload skipped — API key not configured");
            SetStatusLeft(rec.Callsign + ": QRZ upload skipped - no API key set");
            return;
        }
        // The ADIF text and callsign are taken here, before the task starts, so the background
        // code only uses these copies and not the record.
        string adif = AdifHelper.ExportSingle(rec, _settings.StationCallsign);
        string cs = rec.Callsign;
        Task.Run(async () =>
        {
            try
            {
                AppLogger.QrzUpload.Info("Uploading " + cs);
                string msg = await QrzService.UploadQsoAsync(adif, apiKey);
                // Success is judged only by this message prefix, so any other text from the
                // service counts as a failure and turns the bullet red.
                bool ok = msg.StartsWith("QRZ upload OK");
                if (ok)
                    AppLogger.QrzUpload.Info("Upload OK: " + cs);
                else
                    AppLogger.QrzUpload.Warn("Upload failed: " + cs + " — " + msg);
                SetStatusLeft(cs + ": " + msg);
                // Invoke waits for the UI thread to run the block, because bullets and message
                // boxes must be touched there.
                Invoke(() =>
                {
                    if (ok) { SetQrzBullet(Color.LimeGreen); return; }
                    SetQrzBullet(Color.Red);
                    // Only the first failure opens a dialog. Later failures only change the bullet
                    // and the status text.
                    if (!_qrzErrorShown)
                    {
                        _qrzErrorShown = true;
                        MessageBox.Show(this, msg, "QRZ Upload Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                });
            }
            catch (Exception ex)
            {
                // Catches exceptions thrown by the service call and by the Invoke above. The user
                // sees the exception message instead of a service message.
                AppLogger.QrzUpload.Exception("Upload exception", ex);
                SetStatusLeft(cs + ": QRZ upload failed: " + ex.Message);
                Invoke(() =>
                {
                    SetQrzBullet(Color.Red);
                    if (!_qrzErrorShown)
                    {
                        _qrzErrorShown = true;
                        MessageBox.Show(this, ex.Message, "QRZ Upload Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                });
            }
        });
    }

    /// <summary>
    /// _clubLogBlocked is set by a 403 answer and cleared only by ResetClubLogBlocked. It is
    /// checked before the settings so a refused login stops all further requests.
    /// </summary>
    private void ClubLogUploadAsync(QsoRecord rec)
    {
        if (_clubLogBlocked) return;

        if (!_logbook.StationGet("ClubLogUpload", "").Equals("True", StringComparison.OrdinalIgnoreCase))
            return;

        string email    = _logbook.StationGet("ClubLogEmail", "").Trim();
        string password = _logbook.StationGet("ClubLogPassword", "").Trim();
        if (string.IsNullOrEmpty(email) || string.IsNullOrEmpty(password))
        {
            AppLogger.ClubLog.Warn("Upload skipped — email or App Password not configured");
            SetStatusLeft(rec.Callsign + ": Club Log upload skipped - e-mail or App Password not set");
            return;
        }

        string adif      = AdifHelper.ExportSingle(rec, _settings.StationCallsign);
        // The station's own callsign is sent along with the credentials, not the worked station's
        // callsign.
        string callsign  = _settings.StationCallsign;

        Task.Run(async () =>
        {
            try
            {
                AppLogger.ClubLog.Info("Uploading " + rec.Callsign);
                var (status, body) = await ClubLogService.UploadQsoAsync(
                    adif, email, password, callsign);
                AppLogger.ClubLog.Info($"Response HTTP {status}: {body}");
                // The status bar gets a condensed line, while the full HTTP status and body go to
                // the Club Log log above.
                SetStatusLeft(rec.Callsign + ": " + ClubLogResultLine(status, body));

                Invoke(() =>
                {
                    switch (status)
                    {
                        // The body is lowercased before the prefix test, so "Duplicate QSO" and
                        // "duplicate qso" both give the orange bullet.
                        case 200:
                            // Club Log answers 200 for duplicates too.
                            string b = body.ToLowerInvariant();
                            SetClBullet(b.StartsWith("duplicate")
                                ? Color.DarkOrange : Color.LimeGreen);
                            // A good answer re-arms the error dialog, so the next failure after a
                            // success is shown again.
                            _clErrorShown = false;
                            break;
                        // A 403 disables auto-upload in the station settings and saves the logbook
                        // when a store exists. The dialog here is always shown and is not limited
                        // by _clErrorShown.
                        case 403:
                            _clubLogBlocked = true;   // stop further attempts
                            _logbook.Station["ClubLogUpload"] = "False";
                            _logStore?.Save(_logbook);
                            AppLogger.ClubLog.Warn(
                                $"403 Auth failed — auto-upload disabled for {callsign}");
                            SetClBullet(Color.Red);
                            MessageBox.Show(this,
                                "Club Log authentication failed (403).\n\n" +
                                "Check your e-mail and Application Password in\n" +
                                "File → Station Setup → Upload.\n\n" +
                                "Auto-upload has been disabled to prevent IP blocking.",
                                "Club Log — Authentication Error",
                                MessageBoxButtons.OK, MessageBoxIcon.Warning);
                            break;
                        case 400:
                            AppLogger.ClubLog.Warn(
                                $"400 Bad Request for {rec.Callsign}: {body}");
                            SetClBullet(Color.Red);
                            if (!_clErrorShown) { _clErrorShown = true;
                                MessageBox.Show(this,
                                    "Club Log rejected this QSO (HTTP 400 — invalid data).\n\n" + body,
                                    "Club Log Upload Error", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
                            break;
                        case 500:
                            AppLogger.ClubLog.Warn(
                                $"500 Server Error for {rec.Callsign}: {body}");
                            SetClBullet(Color.Red);
                            if (!_clErrorShown) { _clErrorShown = true;
                                MessageBox.Show(this,
                                    "Club Log server error (HTTP 500). Try again later.",
                                    "Club Log Upload Error", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
                            break;
                        // Status 0 is treated as a network error, and the body text is shown to
                        // the user as the reason.
                        case 0:
                            AppLogger.ClubLog.Warn(
                                $"Network error for {rec.Callsign}: {body}");
                            SetClBullet(Color.Red);
                            if (!_clErrorShown) { _clErrorShown = true;
                                MessageBox.Show(this,
                                    "Club Log network error:\n" + body,
                                    "Club Log Upload Error", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
                            break;
                        default:
                            AppLogger.ClubLog.Warn(
                                $"Unexpected HTTP {status} for {rec.Callsign}: {body}");
                            SetClBullet(Color.Red);
                            if (!_clErrorShown) { _clErrorShown = true;
                                MessageBox.Show(this,
                                    $"Club Log unexpected response (HTTP {status}):\n{body}",
                                    "Club Log Upload Error", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
                            break;
                    }
                });
            }
            catch (Exception ex)
            {
                // This catch covers exceptions from ClubLogService and from Invoke. The bullet
                // turns red and at most one dialog is shown.
                AppLogger.ClubLog.Exception("Upload exception for " + rec.Callsign, ex);
                SetStatusLeft(rec.Callsign + ": Club Log upload failed: " + ex.Message);
                Invoke(() =>
                {
                    SetClBullet(Color.Red);
                    if (!_clErrorShown) { _clErrorShown = true;
                        MessageBox.Show(this, ex.Message,
                            "Club Log Upload Error", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
                });
            }
        });
    }

    /// <summary>
    /// Condensed one-line description of a Club Log realtimelog result,
    /// for the status bar. The full response body and the HTTP code are
    /// already in the Club Log debug log.
    /// </summary>
    private static string ClubLogResultLine(int status, string body)
    {
        // Splitting on null separators splits on any whitespace, and rejoining with single spaces
        // flattens the body onto one line. For example, "Duplicate\r\n  QSO" becomes "Duplicate
        // QSO". A null body becomes "".
        string b = string.Join(' ', (body ?? "").Split((char[])null,
                        StringSplitOptions.RemoveEmptyEntries));
        // Bodies longer than 200 characters are cut to 200 and get "...", for 203 characters in
        // all.
        if (b.Length > 200) b = b.Substring(0, 200) + "...";
        // The body is appended only when it is non-empty. For example, status 500 with an empty
        // body gives "Club Log upload failed: HTTP 500", and 403 never shows the body.
        return status switch
        {
            200 => b.StartsWith("duplicate", StringComparison.OrdinalIgnoreCase)
                    ? "Club Log already has this QSO (duplicate)"
                    : "Club Log upload OK",
            403 => "Club Log upload failed: login refused, auto-upload switched off",
            0   => "Club Log upload failed: network error: " + b,
            _   => $"Club Log upload failed: HTTP {status}" + (b.Length > 0 ? ": " + b : "")
        };
    }

    /// <summary>
    /// Re-enables auto-upload attempts (e.g. after user changes settings).
    /// </summary>
    private void ResetClubLogBlocked()
    {
        // Clears the blocked flags for Club Log, QO-100, eQSL, HRDLog uploads and HRDLog on-air
        // together, so every service tries again on its next call. It does not change the
        // persisted upload settings.
        _clubLogBlocked  = false;
        _qo100DxBlocked  = false;
        _eqslBlocked     = false;
        _hrdLogBlocked   = false;
        _hrdOnAirBlocked = false;
        // An empty last-sent key makes the next HrdOnAirTick see a change, so on-air data goes out
        // once 30 seconds have passed since the last send.
        _hrdOnAirSent    = "";
    }

    /// <summary>
    /// Only HrdLogService.Result.AuthFailed blocks and switches the setting off. Other failures
    /// only turn the bullet red and may show one dialog.
    /// </summary>
    private void HrdLogUploadAsync(QsoRecord rec)
    {
        if (_hrdLogBlocked) return;
        if (!_logbook.StationGet("HrdLogUpload", "").Equals("True", StringComparison.OrdinalIgnoreCase)) return;

        string user = _logbook.StationGet("HrdLogCallsign", "").Trim();
        // When no HRDLog callsign is set, the station's own callsign is used. The upload needs
        // both a user and an upload code.
        if (user.Length == 0) user = _logbook.StationGet("Callsign", "").Trim();
        string code = _logbook.StationGet("HrdLogCode", "").Trim();
        if (user.Length == 0 || code.Length == 0)
        {
            SetStatusLeft(rec.Callsign + ": HRDLog upload skipped - no upload code set (Station Setup > Upload)");
            return;
        }

        string adif = AdifHelper.ExportSingle(rec, _settings.StationCallsign);
        string call = rec.Callsign;
        Task.Run(async () =>
        {
            // The user is upper-cased before it is sent, so "dl1abc" is sent as "DL1ABC".
            var (result, msg) = await HrdLogService.UploadQsoAsync(adif, user.ToUpperInvariant(), code);
            AppLogger.HrdLog.Info($"Upload {call}: {result} {msg}");
            // Only a login refusal is permanent.
            bool sent = result == HrdLogService.Result.Added ||
                        result == HrdLogService.Result.Duplicate;
            SetStatusLeft(sent
                ? call + ": HRDLog upload OK" + (result == HrdLogService.Result.Duplicate ? " (already there)" : "")
                : call + ": HRDLog upload failed: " + msg);
            // BeginInvoke throws when the form has no window handle, so the bullet and dialog are
            // skipped if the form was never shown or has been destroyed.
            if (!IsHandleCreated) return;
            try
            {
                // BeginInvoke queues the block without waiting, and ObjectDisposedException from a
                // form closing at this moment is swallowed below.
                BeginInvoke(() =>
                {
                    if (sent)
                    {
                        SetHrdBullet(result == HrdLogService.Result.Duplicate ? UploadDupe : UploadOk);
                    }
                    else
                    {
                        SetHrdBullet(UploadError);
                        // A refused login disables the upload, saves the logbook and refreshes the
                        // upload labels. It always shows its dialog, whatever _hrdLogErrorShown
                        // holds.
                        if (result == HrdLogService.Result.AuthFailed)
                        {
                            _hrdLogBlocked = true;
                            _logbook.Station["HrdLogUpload"] = "False";
                            _logStore?.Save(_logbook);
                            UpdateUploadLabels();
                            AppLogger.HrdLog.Warn("Login refused for " + user + " - auto-upload switched off for this logbook");
                            MessageBox.Show(this,
                                msg + "\n\nAuto-upload to HRDLog.net has been switched off for this logbook.",
                                "HRDLog.net Upload", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        }
                        else if (!_hrdLogErrorShown)
                        {
                            _hrdLogErrorShown = true;
                            MessageBox.Show(this, "HRDLog.net, " + call + ": " + msg, "HRDLog.net Upload Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        }
                    }
                });
            }
            catch (System.ObjectDisposedException) { }
        });
    }

    /// <summary>
    /// Reports the current frequency, mode and rig name to the HRDLog.net on-air service.
    /// _hrdOnAirBusy keeps at most one request in flight and is cleared on the UI thread when the
    /// request returns. The method does nothing without a connected Hamlib client.
    /// </summary>
    private void HrdOnAirTick()
    {
        if (_hrdOnAirBusy || _hrdOnAirBlocked) return;
        if (!_logbook.StationGet("HrdLogOnAir", "").Equals("True", StringComparison.OrdinalIgnoreCase)) return;
        HamlibClient hm = _hamlib;
        if (hm == null || !hm.IsConnected) return;

        long hz = 0;
        // The frequency box holds MHz, and a comma is accepted as the decimal mark. For example,
        // "14,074" parses as 14.074 and becomes 14074000 Hz.
        if (double.TryParse(txtFrequency.Text.Trim().Replace(',', '.'), System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out double mhz) && mhz > 0)
            hz = (long)Math.Round(mhz * 1e6);
        // An empty, unparsable or non-positive entry falls back to the last frequency reported by
        // Hamlib. If that is also 0, nothing is sent.
        if (hz <= 0) hz = hm.LastFrequencyHz;
        if (hz <= 0) return;
        string mode = cmbMode.Text.Trim();
        // An empty mode box falls back to Hamlib's last mode, or "" if Hamlib has none.
        if (mode.Length == 0) mode = hm.LastMode ?? "";
        string user = _logbook.StationGet("HrdLogCallsign", "").Trim();
        if (user.Length == 0) user = _logbook.StationGet("Callsign", "").Trim();
        string code = _logbook.StationGet("HrdLogCode", "").Trim();
        if (user.Length == 0 || code.Length == 0) return;

        // Send when anything changed, at most every 30 seconds, otherwise
        // refresh every 5 minutes so the on-air display does not go stale.
        string key = hz + "|" + mode;
        // _hrdOnAirAt is DateTime.MinValue-like until the first send, so the first eligible tick
        // always sends.
        TimeSpan since = DateTime.UtcNow - _hrdOnAirAt;
        // The method sends only if the key changed and at least 30 s passed, or if 5 minutes
        // passed in any case. For example, a QSY 10 s after a send waits until the 30 s mark, and
        // an unchanged "14074000|FT8" is resent after 5 minutes.
        if (!(key != _hrdOnAirSent && since.TotalSeconds >= 30) && since.TotalMinutes < 5)
            return;

        _hrdOnAirBusy = true;
        // The time is stamped before the request, so a failed request also counts toward the
        // 30-second gap.
        _hrdOnAirAt = DateTime.UtcNow;
        string radio = RigModelName();
        Task.Run(async () =>
        {
            var (result, msg) = await HrdLogService.OnAirAsync(
                user.ToUpperInvariant(), code, hz, mode, radio);
            try
            {
                BeginInvoke(() =>
                {
                    // Clearing the busy flag here, on the UI thread, keeps it in step with the
                    // tick that reads it.
                    _hrdOnAirBusy = false;
                    if (result == HrdLogService.Result.Added)
                    {
                        // Log every frequency change, not the periodic
                        // refresh that goes out every five minutes.
                        if (key != _hrdOnAirSent)
                            AppLogger.HrdLog.Info($"On Air: {hz} Hz {mode} {radio}");
                        // The key is recorded only after an Added answer, so the next tick
                        // compares against what HRDLog actually accepted.
                        _hrdOnAirSent = key;
                    }
                    else
                    {
                        // Clearing the key makes any later tick treat the state as changed and
                        // retry once 30 s have passed.
                        _hrdOnAirSent = "";   // retry on the next change
                        AppLogger.HrdLog.Warn($"On Air failed: {result} {msg}");
                        // Login refusals will not get better on their own.
                        if (result == HrdLogService.Result.AuthFailed)
                        {
                            // This blocks only on-air reports, and only until ResetClubLogBlocked.
                            // The setting in the logbook is not changed.
                            _hrdOnAirBlocked = true;
                            SetStatusLeft("HRDLog On Air stopped: " + msg);
                        }
                    }
                });
            }
            catch (Exception e) when (e is ObjectDisposedException or InvalidOperationException) { }
        });
    }

    private void SetHrdBullet(Color c)
    {
        // Any colour other than UploadError re-arms the error dialog, so one dialog is shown per
        // run of consecutive failures.
        if (c != UploadError) _hrdLogErrorShown = false;   // only once per outage
        _lblHrdStatus.BackColor = c;
        _lblHrdStatus.ForeColor = (c == UploadError) ? Color.White : Color.Black;
        // Stop followed by Start restarts the reset timer's interval from now, so each new result
        // gets the full interval.
        _hrdResetTimer.Stop();
        _hrdResetTimer.Start();
    }

    /// <summary>
    /// Sends the QSO record itself to eQSL rather than ADIF text, with an optional QTH nickname.
    /// The password is used untrimmed, while the user and nickname are trimmed.
    /// </summary>
    private void EqslUploadAsync(QsoRecord rec)
    {
        if (_eqslBlocked) return;
        if (!_logbook.StationGet("EqslUpload", "").Equals("True", StringComparison.OrdinalIgnoreCase)) return;

        string user = _logbook.StationGet("EqslUser", "").Trim();
        // When no eQSL user is set, the station's own callsign is used.
        if (user.Length == 0) user = _logbook.StationGet("Callsign", "").Trim();
        string pass = _logbook.StationGet("EqslPassword", "");
        string nick = _logbook.StationGet("EqslQthNickname", "").Trim();
        if (user.Length == 0 || pass.Length == 0)
        {
            SetStatusLeft(rec.Callsign + ": eQSL upload skipped - no eQSL password set (Station Setup > Upload)");
            return;
        }

        string call = rec.Callsign;
        Task.Run(async () =>
        {
            // Each upload gets its own HttpClient with a 30-second timeout, disposed when the task
            // finishes.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
            var (result, msg) = await EqslService.UploadAsync(http, rec, user.ToUpperInvariant(), pass, nick);
            AppLogger.Eqsl.Info($"Upload {call}: {result} {msg}");

            // A password refusal or a locked account is permanent.
            // "Already on file" still counts as sent.
            bool sent = result == EqslService.UploadResult.Added ||
                        result == EqslService.UploadResult.Duplicate;
            SetStatusLeft(sent
                ? call + ": eQSL upload OK" + (result == EqslService.UploadResult.Duplicate ? " (already there)" : "")
                : call + ": eQSL upload failed: " + msg);

            // This is the same handle check as the HRDLog upload, because BeginInvoke needs a
            // created window handle.
            if (!IsHandleCreated) return;
            try
            {
            BeginInvoke(() =>
            {
                if (sent)
                {
                    SetEqslBullet(result == EqslService.UploadResult.Duplicate ? UploadDupe : UploadOk);
                    // The sent mark is set on the record on the UI thread, and the logbook is
                    // saved asynchronously without waiting for the save to finish.
                    EqslService.MarkSent(rec);
                    _logStore?.SaveAsync(_logbook);
                    return;
                }
                SetEqslBullet(UploadError);
                // A refused login is permanent: it does not go away by
                // retrying.
                if (result is EqslService.UploadResult.LoginRefused)
                {
                    // A refused login disables eQSL upload in the station settings and saves the
                    // logbook synchronously, unlike the asynchronous save after a success.
                    _eqslBlocked = true;
                    _logbook.Station["EqslUpload"] = "False";
                    _logStore?.Save(_logbook);
                    UpdateUploadLabels();
                    MessageBox.Show(this, msg + "\n\nAuto-upload to eQSL has been switched off for this logbook.",
                        "eQSL Upload", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
                else if (!_eqslErrorShown)
                {
                    _eqslErrorShown = true;
                    MessageBox.Show(this, "eQSL, " + call + ": " + msg, "eQSL Upload Error",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            });
            } catch (System.ObjectDisposedException) { }
        });
    }

    /// <summary>
    /// Only QSOs that Qo100DxService.IsQo100 recognises are sent. All other QSOs return before any
    /// setting is read.
    /// </summary>
    private void Qo100DxUploadAsync(QsoRecord rec)
    {
        if (_qo100DxBlocked) return;
        if (!Qo100DxService.IsQo100(rec)) return;

        if (!_logbook.StationGet("Qo100DxUpload", "").Equals("True", StringComparison.OrdinalIgnoreCase))
            return;

        string key = _logbook.StationGet("Qo100DxApiKey", "").Trim();
        if (key.Length == 0)
        {
            AppLogger.App.Warn("QO-100 Dx Club upload skipped - no API key");
            SetStatusLeft(rec.Callsign + ": QO-100 Dx Club upload skipped - no API key set");
            return;
        }

        string adif = AdifHelper.ExportSingle(rec, _settings.StationCallsign);
        string call = rec.Callsign;
        Task.Run(async () =>
        {
            var (status, body) = await Qo100DxService.UploadQsoAsync(adif, key);
            // Explain turns the HTTP status and body into the text used for the log, the status
            // bar and the dialog.
            string what = Qo100DxService.Explain(status, body);
            if (status == 200) AppLogger.App.Info("QO-100 Dx Club: " + call + " accepted");
            else AppLogger.App.Warn("QO-100 Dx Club: " + call + " " + what);

            SetStatusLeft(status == 200
                ? call + ": QO-100 Dx Club upload OK"
                : call + ": QO-100 Dx Club upload failed: " + what);

            if (!IsHandleCreated) return;
            try
            {
                BeginInvoke(() =>
                {
                    // Status 200 alone means success, and any other status, including 0, turns the
                    // bullet red.
                    if (status == 200) { SetQoBullet(UploadOk); return; }
                    SetQoBullet(UploadError);
                    // A 401 disables the upload, saves the logbook and returns after its own
                    // dialog, leaving _qoErrorShown unchanged.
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
                            "QO-100 Dx Club - API key", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }

                    if (!_qoErrorShown)
                    {
                        _qoErrorShown = true;
                        MessageBox.Show(this,
                            "QO-100 Dx Club, " + call + ": " + what,
                            "QO-100 Dx Club Upload Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                });
            }
            catch (ObjectDisposedException) { }
        });
    }

    /// <summary>
    /// Stops any running listener before building a new one, so calling this again restarts the
    /// listener on the current port setting.
    /// </summary>
    private void StartUdpAdif()
    {
        _udpAdif?.Stop();
        // A setting that is not a number or lies outside 1 to 65535 falls back to 2333. For
        // example, "70000" gives 2333.
        if (!int.TryParse(_settings.Get("UDP_ADIF_Settings", "udp_adif_port", "2333"), out int port)
            || port < 1 || port > 65535)
            port = 2333;
        // The QsoReceived handler is attached to each new listener instance before Start is
        // called.
        _udpAdif = new UdpAdifListener(_dxcc, _settings, this);
        _udpAdif.QsoReceived += OnUdpQsoReceived;
        try { _udpAdif.Start(port); }
        catch (Exception ex)
        {
            // A failed Start is reported in a dialog, and _udpAdif still refers to the listener
            // that did not start.
            MessageBox.Show(this, $"Could not start UDP ADIF listener on port {port}:\n{ex.Message}",
                "UDP ADIF", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// What to broadcast about this station right now - config plus the
    /// live state.
    /// </summary>
    private void PushUdpStatus()
    {
        // Does nothing when no status broadcaster exists. The contest name is sent only while a
        // contest is on, and "" otherwise.
        _udpRadioStatus?.UpdateStation(
            _settings.StationCallsign,
            _settings.StationOperator,
            RigModelName(),
            _settings.StationLocator,
            _settings.StationLocation,
            _sessionLastWorked,
            Contest.On ? Contest.Name : "");
    }

    /// <summary>
    /// The contest's display name, or its name when none is set.
    /// </summary>
    private string ContestDisplayName()
    {
        // Returns "" when no contest is loaded. A DisplayName that is blank after trimming falls
        // back to the contest's Name.
        var p = Contest.Current;
        if (p == null) return "";
        return p.Raw.TryGetValue("DisplayName", out string dn) && dn.Trim().Length > 0
            ? dn.Trim() : p.Name;
    }

    /// <summary>
    /// Sets the Icom LAN adapter's USB input name to match the rig.
    /// </summary>
    private void FollowLanAudioName()
    {
        // Failures are logged as warnings and are not thrown to the caller.
        try { Helpers.IcomLan.IcomLanAudio.FollowRig(ScuModels.Is(RigModelName())); }
        catch (Exception ex) { AppLogger.App.Warn("LAN audio name: " + ex.Message); }
    }

    private string RigModelName()
    {
        // A model of zero or less means no rig is configured. An unknown model number also gives
        // "".
        int m = _settings.RigModel;
        if (m <= 0) return "";
        return HamlibNative.RigModels.FirstOrDefault(r => r.Model == m)?.Name ?? "";
    }

    /// <summary>
    /// Decode Alert still needs the listener when Follow is off, so a live, undisposed Decode Alert
    /// window keeps the port open.
    /// </summary>
    private void StartWsjtxFollow()
    {
        // "Both simultaneously" goes to DecodeAlert even with Follow off.
        bool alertWants = _decodeAlert is { IsDisposed: false };
        // Port 0 means no listener is wanted, which is the case when Follow is off and no Decode
        // Alert window is open.
        int port = (_settings.WsjtxFollow || alertWants) ? _settings.WsjtxFollowPort : 0;
        // Nothing is done when the port is unchanged and a listener exists exactly when one is
        // wanted. This makes repeated calls cheap, and a port change causes a restart.
        if (port == _wsjtxPort && (_wsjtx != null) == (port != 0)) return;
        StopWsjtxFollow();
        if (port == 0) return;
        var ws = new WsjtxListener
        {
            Prefer = _settings.WsjtxInstances.FirstOrDefault(i => i.Port == port)?.Name ?? ""
        };
        // Two WSJT-X set to the same port: say which one is kept.
        ws.OtherHeard += (other, from, kept) =>
        {
            // The event passes the ignored sender's name, its source and the kept instance's name,
            // and Decode Alert is told on the UI thread.
            AppLogger.App.Warn($"WSJT-X port {port}: '{other}' (from {from}) also sends here and is left out - " +
                               $"listening to '{kept}'. Give each WSJT-X its own UDP Server port.");
            if (IsDisposed || !IsHandleCreated) return;
            try
            {
                BeginInvoke(() =>
                {
                    _decodeAlert?.OtherWsjtx(other, port);
                });
            }
            catch (InvalidOperationException) { }
        };
        // When Start fails, the method returns before the listener, follower and port fields are
        // assigned.
        try { ws.Start(port); }
        catch (Exception ex) {
            AppLogger.App.Warn($"WSJT-X port {port}: {ex.Message}");
            lblStatusLeft.Text = $"WSJT-X: port {port} is in use by another program, the entry window will not follow";
            return;
        }
        var follower = new WsjtxFollower();
        AppLogger.App.Info($"WSJT-X: listening on port {port} ({ws.Prefer})" + (_settings.WsjtxFollow ? ", the entry window follows" : ", Decode Alert only"));
        _wsjtx = ws;
        _wsjtxFollower = follower;
        _wsjtxPort = port;
        // firstStatus is local to this listener, so only its first Status is logged, and a
        // restarted listener logs its own first one.
        bool firstStatus = true;
        ws.StatusReceived += s =>
        {
            if (firstStatus)
            {
                firstStatus = false;
                AppLogger.App.Info($"WSJT-X: first Status on port {port} from '{s.Id}'");
            }
            // Every listener event follows the same pattern. It returns if the form is disposed or
            // has no handle, posts to the UI thread with BeginInvoke, and ignores
            // InvalidOperationException from a form closing meanwhile.
            if (IsDisposed || !IsHandleCreated) return;
            try
            {
                BeginInvoke(() =>
                {
                    // Decode Alert hears this one, Follow or not.
                    _decodeAlert?.OnStatus(s);
                    if (!_settings.WsjtxFollow) return;
                    _wsjtxDe = s.De;
                    // The follower receives each Status with a millisecond tick count, and the
                    // timer below asks it later what is due.
                    follower.Update(s, Environment.TickCount64);
                });
            }
            catch (InvalidOperationException) { }
        };
        ws.DecodeReceived += m =>
        {
            // Short decodes go to the entry window only with Follow on, while DecodeFull below
            // always reaches Decode Alert.
            if (IsDisposed || !IsHandleCreated || !_settings.WsjtxFollow) return;
            try { BeginInvoke(() => TakeWsjtxDecode(m)); }
            catch (InvalidOperationException) { }
        };
        ws.DecodeFull += (d, from) =>
        {
            if (IsDisposed || !IsHandleCreated) return;
            try { BeginInvoke(() => _decodeAlert?.OnDecode(d, from)); }
            catch (InvalidOperationException) { }
        };
        // Clear (Type 3) clears Decode Alert.
        ws.Cleared += _ =>
        {
            if (IsDisposed || !IsHandleCreated) return;
            try { BeginInvoke(() => _decodeAlert?.OnClear()); }
            catch (InvalidOperationException) { }
        };
        // A Windows Forms timer ticks on the UI thread, so every 200 ms it can poll the follower
        // and fill the entry fields directly.
        _wsjtxTimer = new System.Windows.Forms.Timer { Interval = 200 };
        _wsjtxTimer.Tick += (s, e) =>
        {
            if (!_settings.WsjtxFollow) return;
            var due = follower.Due(Environment.TickCount64);
            // Due returns a value only when the follower has a callsign, grid and sent report
            // ready, and those three are passed on to FillFromWsjtx.
            if (due.HasValue) FillFromWsjtx(due.Value.call, due.Value.grid, due.Value.sent);
        };
        _wsjtxTimer.Start();
    }
}
