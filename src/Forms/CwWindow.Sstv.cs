/*
 * Handles the SSTV side of the window: received pictures are saved, renamed with the station's
 * call and uploaded, KG-STV repair requests, resends and texts are sent, and audio is recorded or
 * decoded from WAV files. Audio blocks come in through CollectCwId, CollectMidId and RecordSstv,
 * which buffer them and hand reads to background tasks. Those tasks return their results to the UI
 * thread through BeginInvoke, most often into ApplyCwId. The decoders are touched under _decLock
 * and the WAV writer under _recLock. _cwIdPicture, the saved picture's path, is shared between
 * ApplyCwId and UploadRxAfterId.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Text;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using ShackAssistant.Helpers;
using ShackAssistant.Helpers.Audio;
using ShackAssistant.Helpers.Audio.Sstv;
using ShackAssistant.Helpers.Audio.Sstv.KgStv;

namespace ShackAssistant.Forms;

/// <summary>
/// A CW operating window: QuickLog, and the Analysis and Skimmer tabs.
/// </summary>
public sealed partial class CwWindow : Form
{
    void ShowCwViewTabs(bool show)
    {
        // Before the view and both pages exist there is nothing to show or hide.
        if (_view is null || _pgAnalysis is null || _pgSkimmer is null)
        {
            return;
        }

        if (show)
        {
            if (!_view.TabPages.Contains(_pgAnalysis))
            {
                // Math.Min keeps the insert index within the collection when it holds fewer tabs,
                // so Analysis goes second where it can and Skimmer third.
                _view.TabPages.Insert(Math.Min(1, _view.TabCount), _pgAnalysis);
            }

            if (!_view.TabPages.Contains(_pgSkimmer))
            {
                _view.TabPages.Insert(Math.Min(2, _view.TabCount), _pgSkimmer);
            }
        }
        else
        {
            // The selection is moved to the first tab before its page is removed, so it does not
            // rest on a page that is no longer there.
            if (_view.SelectedTab == _pgAnalysis || _view.SelectedTab == _pgSkimmer)
            {
                _view.SelectedIndex = 0;
            }

            _view.TabPages.Remove(_pgAnalysis);
            _view.TabPages.Remove(_pgSkimmer);
        }
    }

    /// <summary>
    /// The waterfall's time markers for this mode: the digital modes have their own.
    /// </summary>
    internal static (double x, Color c, string when)[] SstvMarkersFor(SstvMode m)
    {
        if (m.Layout == SstvLayout.Digital)
        {
            return SstvModes.IsFourLevel(m) ? FourLevelMarkers : MskMarkers;
        }

        return SstvMarkers;
    }

    /// <summary>
    /// The scan line the transmitter is on, given how much of the current picture has been
    /// sent. The preamble and the synchronisation precede the first line.
    /// </summary>
    internal static int SstvTxRow(SstvMode m, double played)
    {
        double picture = played - 0.050 - 0.910 - (m.Layout == SstvLayout.Scottie ? m.SyncMs / 1000.0 : 0);
        if (picture < 0)
        {
            // -1 means the transmitter is still in the preamble or sync.
            return -1;
        }

        int line = (int)(picture / (m.LineMs / 1000.0));
        return Math.Min(m.Layout == SstvLayout.Pd ? line * 2 : line, m.Lines - 1);
    }

    /// <summary>Where received pictures and the messages read off them are kept.</summary>
    internal static string SstvFolder(string which)
    {
        return Path.Combine(AppSettings.UserFolder(), "sstv", which);
    }

    static string SaveSstvPicture(System.Drawing.Image pic, string which, string mode, string suffix = "")
    {
        try
        {
            string folder = SstvFolder(which);
            Directory.CreateDirectory(folder);
            // The name is yyyyMMdd_HHmmss in UTC, then the mode with its spaces removed, then the
            // suffix, so "Scottie 1" ends in _Scottie1.png.
            string path = Path.Combine(folder, $"{DateTime.UtcNow:yyyyMMdd_HHmmss}_{mode.Replace(" ", "")}{suffix}.png");
            pic.Save(path, System.Drawing.Imaging.ImageFormat.Png);
            return path;
        }
        catch (Exception ex)
        {
            AppLogger.App.Exception("SSTV save", ex);
            // A failed save is logged and returned as null, not thrown.
            return null;
        }
    }

    // After a received picture: wait for its ID - FSK or CW - so it is uploaded renamed
    // with the station's call.
    async Task UploadRxAfterId(string path)
    {
        // The 10 s wait gives CollectCwId time to read the ID and ApplyCwId time to rename the
        // file; with both listeners off the upload starts at once.
        if (_settings.GetBool("sstv", "cw_id_listen", true) || _settings.GetBool("sstv", "fsk_id_listen", true))
        {
            await Task.Delay(TimeSpan.FromSeconds(10));
        }

        if (IsDisposed)
        {
            return;
        }

        string stem = Path.GetFileNameWithoutExtension(path);
        string picture = _cwIdPicture;
        // ApplyCwId keeps the old name and adds _CALL to it, so a renamed copy of this picture
        // still begins with the original stem.
        if (picture != null && Path.GetFileName(picture).StartsWith(stem, StringComparison.OrdinalIgnoreCase)
            && File.Exists(picture))
        {
            path = picture; // ApplyCwId already renamed it with the call
        }

        // A file that has been moved or deleted in the meantime is not uploaded.
        if (!File.Exists(path))
        {
            return;
        }

        await UploadSstv(path, rx: true);
    }

    async Task UploadSstv(string path, bool rx)
    {
        SstvUploadConfig cfg = SstvUploadConfig.Read(_settings);
        if (!cfg.Usable)
        {
            SetStatus("SSTV upload: no server set");
            return;
        }

        SstvUpload.Result r = await SstvUpload.UploadAsync(cfg, path, rx, false, default);
        // The window may have closed while the upload was awaited.
        if (IsDisposed)
        {
            return;
        }

        // TOFU: store the key the server showed for pinning
        if (r.Ok && cfg.Protocol != "FTP" && cfg.KeyForThisServer.Length == 0 && r.SeenKey.Length > 0)
        {
            _settings.Set("sstv_upload", "sftp_hostkey", $"{cfg.Host}:{cfg.Port}|{r.SeenKey}");
            _settings.Save();
        }

        SetStatus(r.Ok ? "Uploaded " + Path.GetFileName(path) : "SSTV upload failed: " + r.Message);
    }

    // The audio after the picture buffered, and read for its ID at a few points (IdChecks
    // seconds in), each time on a copy of the buffer
    void CollectCwId(float[] s)
    {
        // A null buffer means no picture is waiting for its ID, or its last check has run.
        var buf = _cwIdBuf;
        if (buf == null)
        {
            return;
        }

        buf.AddRange(s);
        int rate = 48000;
        // Each check waits until the buffer holds IdChecks[_idStep] seconds of 48 kHz audio; a
        // check at 4 s, for example, needs 192000 samples. While a read is running, blocks are
        // still added, but no new read starts.
        if (_idBusy || _idStep >= IdChecks.Length || buf.Count < IdChecks[_idStep] * rate)
        {
            return;
        }

        bool last = _idStep == IdChecks.Length - 1;
        _idStep++;
        if (last)
        {
            // After the last check the buffer is detached, so no more audio is collected for this
            // picture.
            _cwIdBuf = null;
        }

        // The read works on this copy, because the list keeps growing on the audio thread.
        float[] audio = buf.ToArray();
        bool fsk = _settings.GetBool("sstv", "fsk_id_listen", true);
        bool cw = _settings.GetBool("sstv", "cw_id_listen", true);
        _idBusy = true;
        Task.Run(() =>
        {
            try
            {
                string call = null;
                string kind = "CW ID";
                if (fsk)
                {
                    // FSK is tried first; CW is only read when FSK found nothing.
                    call = SstvFskId.Read(audio, rate);
                    if (call != null || last)
                    {
                        AppLogger.App.Info("SSTV: FSK ID after the picture -> " + (call ?? "none"));
                    }

                    if (call != null)
                    {
                        kind = "FSK ID";
                    }
                }

                if (call == null && cw)
                {
                    (string text, string id, double hz) = SstvCwId.Read(audio, rate);
                    bool over = id != null && (last || SstvCwId.ToneEnded(audio, rate, hz));
                    if (over || last)
                    {
                        AppLogger.App.Info($"SSTV: CW ID after the picture ({audio.Length / (double)rate:0.0} s): '{text}' at {hz:0} Hz -> {id ?? "no call"}");
                    }

                    // a call only counts once its tone has ended, or at the last check
                    if (over)
                    {
                        call = id;
                    }
                }

                if (call == null)
                {
                    return;
                }

                // The buffer is dropped only if it is still this picture's buffer; a newer picture
                // may have set up its own.
                if (_cwIdBuf == buf)
                {
                    _cwIdBuf = null;
                }

                if (IsDisposed || !IsHandleCreated)
                {
                    return;
                }

                string found = call;
                string kindNow = kind;
                // The call and kind go to the UI thread, where ApplyCwId renames files and fills
                // the QuickLog.
                BeginInvoke(new Action(() => ApplyCwId(found, kindNow)));
            }
            finally
            {
                // The flag is cleared even when a read throws, so later checks can still run.
                _idBusy = false;
            }
        });
    }

    /// <summary>
    /// Listens for an ID while the decoder has lost the signal mid-picture: the recent audio
    /// and the seconds after it are read, and a call found there ends the picture.
    /// </summary>
    void CollectMidId(float[] s)
    {
        // _recent is a ring buffer of the latest audio. _recentPos is the next slot to write, and
        // so also the oldest sample.
        foreach (float v in s)
        {
            _recent[_recentPos] = v;
            _recentPos = (_recentPos + 1) % _recent.Length;
        }

        if (!_sstvRx.SignalLost)
        {
            // Once the signal is back, any partly gathered dropout audio is thrown away.
            _midBuf = null;
            return;
        }

        // During a background read, dropout audio is not gathered.
        if (_midReading)
        {
            return;
        }

        // On the first lost block the ring is copied oldest-first, so the read also covers the
        // audio from just before the loss. This block is already inside that copy.
        if (_midBuf == null)
        {
            _midBuf = new List<float>(_recent.Length * 3);
            for (int i = 0; i < _recent.Length; i++)
            {
                _midBuf.Add(_recent[(_recentPos + i) % _recent.Length]);
            }

            return;
        }

        _midBuf.AddRange(s);
        // The read waits until 8 s, 384000 samples, have been gathered counting the ring's copy.
        if (_midBuf.Count < 48000 * 8)
        {
            return;
        }

        float[] audio = _midBuf.ToArray();
        _midBuf = null;
        _midReading = true;
        bool fsk = _settings.GetBool("sstv", "fsk_id_listen", true);
        bool cw = _settings.GetBool("sstv", "cw_id_listen", true);
        Task.Run(() =>
        {
            try
            {
                // When FSK is off, or finds nothing, CW is read if it is on, and the kind label
                // follows whichever reader ran last.
                string call = fsk ? SstvFskId.Read(audio, 48000) : null;
                string kind = "FSK ID";
                if (call == null && cw)
                {
                    call = SstvCwId.Read(audio, 48000).Item2;
                    kind = "CW ID";
                }

                AppLogger.App.Info("SSTV: listened in a dropout -> " + (call != null ? kind + " " + call : "no ID, the picture runs on"));
                if (call == null || IsDisposed || !IsHandleCreated)
                {
                    return;
                }

                BeginInvoke(new Action(() =>
                {
                    lock (_decLock)
                    {
                        // A picture that has already ended by the time this runs is left alone,
                        // and no ID is applied.
                        if (_sstvRx.Current == null)
                        {
                            return;
                        }

                        // Ending the picture here and clearing the post-picture buffer keeps
                        // CollectCwId from looking for the same ID again.
                        _sstvRx.EndNow();
                        _cwIdBuf = null;
                    }

                    // ApplyCwId is queued as its own UI message, after the decoder lock has been
                    // released.
                    BeginInvoke(new Action(() => ApplyCwId(call, kind)));
                }));
            }
            finally
            {
                _midReading = false;
            }
        });
    }

    /// <summary>
    /// A call read off the picture's ID: the saved picture renamed with it, shown, and taken
    /// into the QuickLog when the call box is empty or still holds the last ID's call.
    /// </summary>
    void ApplyCwId(string call, string kind = "CW ID")
    {
        string picture = _cwIdPicture;
        // Without a saved picture, the call is still shown and offered to the QuickLog; only the
        // rename is skipped.
        if (picture != null && File.Exists(picture))
        {
            string next = Path.Combine(Path.GetDirectoryName(picture),
                Path.GetFileNameWithoutExtension(picture) + "_" + call.Replace('/', '-') + Path.GetExtension(picture));
            try
            {
                File.Move(picture, next);
                SstvInfo.Renamed(picture, next, call);
                _cwIdPicture = next;
            }
            catch (Exception ex)
            {
                AppLogger.App.Exception("SSTV rename", ex);
            }
        }

        _sstvPanel?.RxCwId(call, _cwIdPicture, kind);
        SetStatus(kind + ": " + call);
        string typed = _qCall.Text.Trim();
        // A call the operator typed is kept; it is only replaced when the box is empty or still
        // holds the call the last ID put there.
        if (typed.Length == 0 || typed.Equals(_idCall, StringComparison.OrdinalIgnoreCase))
        {
            _quickLog.TakeCall(call);
            _idCall = call;
            // The lookup runs only when both QRZ credentials are set.
            if (!string.IsNullOrWhiteSpace(_settings.QrzUsername) && !string.IsNullOrWhiteSpace(_settings.QrzPassword))
            {
                QuickLogLookup();
            }
        }
    }

    void ApplySstvOptions()
    {
        // The live decoder is changed under the same lock the decoder work uses elsewhere, so an
        // option never changes in the middle of a block.
        lock (_decLock)
        {
            _sstvRx.Afc = _settings.GetBool("sstv", "afc", true);
            _sstvRx.AutoSlant = _settings.GetBool("sstv", "auto_slant", true);
            _sstvRx.RxPpm = SstvSettingsForm.Read(_settings, "rx_ppm");
            _sstvRx.FreeRun = _settings.GetBool("sstv", "free_run", true);
        }
    }

    /// <summary>Answer a BSR: the blocks asked for, sent again from the last picture.</summary>
    void SendResend()
    {
        // Nothing is sent without a request, a picture to resend from, or a free transmitter.
        if (_bsrAsked.Length == 0 || _kgTxPicture is null || _sstvTx.IsRunning || TransmitBusy())
        {
            return;
        }

        if (UsePtt && !Ptt.IsReady(out string why))
        {
            MessageBox.Show(this, why + " Set it under Settings -> Rig Profile -> Mode Master, SSTV.", "SSTV — PTT", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        string mode = _kgTxMode;
        _sstvTx.Volume = DriveGain;
        // Convolutional coding is taken from a mode name ending in " Conv" and four-level from one
        // starting with "4L".
        short[] audio = KgStvEncoder.EncodeResent(_kgTxPicture, _bsrAsked, mode.EndsWith(" Conv", StringComparison.Ordinal),
            mode.StartsWith("4L", StringComparison.Ordinal), 10, 1d, MacroContext().MyCall);
        _sstvWhat = $"Resend ({_bsrAsked.Length} blocks)";
        _sstvTxMode = null;
        _kgTxStarts = null;
        // The key-up delay is clamped to 0-1000 ms and the PTT tail to 0-3000 ms. Without PTT a
        // null callback is passed and the radio is left to VOX.
        int delay = Math.Clamp(_settings.GetInt(ModeSection, "tx_delay_ms", 120), 0, 1000);
        int tail = Math.Clamp(_settings.GetInt(ModeSection, "ptt_tail_ms", 300), 0, 3000);
        _sstvPanel?.SetSending(true);
        _sstvTx.Start(audio, OutputDeviceIndex(), UsePtt ? new Action<bool>(Ptt.Set) : null, delay, tail);
        UpdateTxButtons();
        SetStatus($"Resending {_bsrAsked.Length} blocks in {mode} ({audio.Length / 48000d:0} s)");
        AppLogger.App.Info($"SSTV: BSR answer in {mode}: {_bsrAsked.Length} blocks, card {OutputDeviceIndex()}, PTT {(UsePtt ? Ptt.Describe() : "none (VOX)")}");
        // The request is used up once it has been answered, and the panel's resend count goes back
        // to zero.
        _bsrAsked = [];
        _sstvPanel?.SetResend(0);
    }

    /// <summary>Ask for the blocks the last received picture is missing.</summary>
    void SendBsr()
    {
        if (_kgMissing.Length == 0 || _sstvTx.IsRunning || TransmitBusy())
        {
            return;
        }

        if (UsePtt && !Ptt.IsReady(out string why))
        {
            MessageBox.Show(this, why + " Set it under Settings -> Rig Profile -> Mode Master, SSTV.", "SSTV — PTT", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        string mode = _kgMissingMode;
        _sstvTx.Volume = DriveGain;
        // The request carries our call and the block numbers still missing, in the mode the
        // picture came in.
        short[] audio = KgStvEncoder.EncodeBsrRequest(MacroContext().MyCall, _kgMissing, mode.EndsWith(" Conv", StringComparison.Ordinal),
            mode.StartsWith("4L", StringComparison.Ordinal), 1d);
        _sstvWhat = $"BSR ({_kgMissing.Length} blocks)";
        _sstvTxMode = null;
        _kgTxStarts = null;
        int delay = Math.Clamp(_settings.GetInt(ModeSection, "tx_delay_ms", 120), 0, 1000);
        int tail = Math.Clamp(_settings.GetInt(ModeSection, "ptt_tail_ms", 300), 0, 3000);
        _sstvPanel?.SetSending(true);
        lock (_decLock)
        {
            // The KG-STV receiver is told a repair was asked for before the request goes out.
            _kgRx.AskedForRepair();
        }

        _sstvTx.Start(audio, OutputDeviceIndex(), UsePtt ? new Action<bool>(Ptt.Set) : null, delay, tail);
        UpdateTxButtons();
        SetStatus($"Sending a BSR request in {mode}: {_kgMissing.Length} blocks ({audio.Length / 48000d:0} s)");
        AppLogger.App.Info($"SSTV: BSR request in {mode} for {_kgMissing.Length} blocks, card {OutputDeviceIndex()}, PTT {(UsePtt ? Ptt.Describe() : "none (VOX)")}");
    }

    /// <summary>Send a text message in a KG-STV mode; it is also kept in the tx messages file.</summary>
    void SendSstvText(string text, SstvMode mode)
    {
        if (_sstvTx.IsRunning || TransmitBusy())
        {
            return;
        }

        if (UsePtt && !Ptt.IsReady(out string why))
        {
            MessageBox.Show(this, why + " Set it under Settings -> Rig Profile -> Mode Master, SSTV.", "SSTV — PTT", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        Encoding encoding = KgStvEncoder.TextEncoding;
        // The text is turned into bytes and back, so that what is logged, saved and shown is what
        // will actually be sent.
        byte[] bytes = KgStvEncoder.TextBytes(text);
        string sent = encoding.GetString(bytes);
        _sstvTx.Volume = DriveGain;
        short[] audio = KgStvEncoder.EncodeText(text, SstvModes.IsConv(mode), SstvModes.IsFourLevel(mode), 1d);
        _sstvWhat = "Text";
        _sstvTxMode = null;
        _kgTxStarts = null;
        // The text is saved as sent before playing, including when the override handles playback.
        SaveSstvText(sent, mode.Name, true, "tx");
        if (SstvTextPlayOverride != null)
        {
            // When the override is set it gets the audio, and the real transmitter and PTT are not
            // used.
            SstvTextPlayOverride(audio, sent, mode);
            return;
        }

        int delay = Math.Clamp(_settings.GetInt(ModeSection, "tx_delay_ms", 120), 0, 1000);
        int tail = Math.Clamp(_settings.GetInt(ModeSection, "ptt_tail_ms", 300), 0, 3000);
        _sstvPanel?.SetSending(true);
        _sstvTx.Start(audio, OutputDeviceIndex(), UsePtt ? new Action<bool>(Ptt.Set) : null, delay, tail);
        UpdateTxButtons();
        // A byte array shorter than the full encoding means the text was truncated.
        bool cut = bytes.Length < encoding.GetByteCount(text);
        SetStatus($"Sending a text in {mode.Name} ({audio.Length / 48000d:0.0} s){(cut ? ", cut at 510 characters" : "")}: {sent.ReplaceLineEndings(" ")}");
        AppLogger.App.Info($"SSTV: text in {mode.Name}, {bytes.Length} bytes, card {OutputDeviceIndex()}, PTT {(UsePtt ? Ptt.Describe() : "none (VOX)")}");
    }

    static void SaveSstvText(string text, string mode, bool live, string folder = "rx")
    {
        try
        {
            string dir = SstvFolder(folder);
            Directory.CreateDirectory(dir);
            string path = Path.Combine(dir, "messages.txt");
            // Line endings become spaces, so each message stays on a single CRLF line, marked
            // "(WAV file)" when it was not received live.
            File.AppendAllText(path, $"{DateTime.UtcNow:yyyy-MM-dd HH:mm:ss} UTC  {mode}{(live ? "" : " (WAV file)")}  {text.ReplaceLineEndings(" ")}\r\n");
            AppLogger.App.Info($"SSTV: text {(folder == "tx" ? "sent" : "received")} ({mode}): {text.ReplaceLineEndings(" ")}");
        }
        catch (Exception ex)
        {
            AppLogger.App.Exception("SSTV text", ex);
        }
    }

    #region SSTV files and recording
    /// <summary>
    /// The same _CALL rename as in ApplyCwId; when the move fails the error is logged and the old
    /// path is returned.
    /// </summary>
    static string WithCall(string path, string call)
    {
        string next = Path.Combine(Path.GetDirectoryName(path),
            Path.GetFileNameWithoutExtension(path) + "_" + call.Replace('/', '-') + Path.GetExtension(path));
        try
        {
            File.Move(path, next);
            SstvInfo.Renamed(path, next, call);
            return next;
        }
        catch (Exception ex)
        {
            AppLogger.App.Exception("SSTV rename", ex);
            return path;
        }
    }

    Bitmap Denoised(Bitmap pic)
    {
        if (!_settings.GetBool("sstv", "denoise", false))
        {
            return pic;
        }

        // The input bitmap is disposed here, and only the returned bitmap may be used afterwards.
        Bitmap clean = SstvImage.Median3(pic); // a 3x3 median against speckle
        pic.Dispose();
        return clean;
    }

    /// <summary>
    /// Band picked in the list: the radio goes to it with the mode it listens to that frequency
    /// in. Idle only.
    /// </summary>
    void TuneSstv(SstvFrequencies.Entry f)
    {
        if (TransmitBusy())
        {
            SetStatus("Not while sending.");
            return;
        }

        (bool ok, _, _) = _rigState?.Invoke() ?? (false, 0, null);
        // A missing rig-state delegate counts as no radio.
        if (!ok)
        {
            SetStatus("No radio connected - connect it in the main window.");
            return;
        }

        string digital = SstvFrequencies.RigMode(f.Side, SstvFrequencies.UseData(_settings));
        // The frequency is converted from MHz to whole Hz, so 14.230 becomes 14230000.
        _tuneRig?.Invoke((long)Math.Round(f.MHz * 1e6));
        _setRigMode?.Invoke(digital);
        SetStatus("Radio to " + f.MHz.ToString("0.000", CultureInfo.InvariantCulture) + " MHz " + digital + (f.Note.Length > 0 ? " (" + f.Note + ")" : ""));
    }

    /// <summary>
    /// Records what the decoder listens to into the open WAV file, if any; the recording stops
    /// at its length cap.
    /// </summary>
    void RecordSstv(float[] s)
    {
        bool cap = false;
        // The check and the append are both done under _recLock, so StopSstvRec cannot dispose the
        // writer during an append.
        lock (_recLock)
        {
            if (_sstvRec == null)
            {
                return;
            }
            try
            {
                _sstvRec.Append(s);
                cap = _sstvRec.Seconds >= RecMaxSeconds; // ten minutes at most
            }
            catch (Exception ex)
            {
                AppLogger.App.Exception("SSTV record", ex);
                // A write error ends the recording the same way the length cap does.
                cap = true;
            }
        }

        if (cap && IsHandleCreated && !IsDisposed)
        {
            // The stop is posted outside the lock, since StopSstvRec takes the lock itself and
            // updates the panel. Extra stops find no writer and return.
            BeginInvoke(new Action(() => StopSstvRec()));
        }
    }

    /// <summary>
    /// Returns whether a recording is running after the toggle.
    /// </summary>
    bool ToggleSstvRec()
    {
        if (_sstvRec != null)
        {
            StopSstvRec();
            return false;
        }

        try
        {
            string folder = SstvFolder("rec");
            Directory.CreateDirectory(folder);
            WavFile.Writer w = new WavFile.Writer(Path.Combine(folder, $"{DateTime.UtcNow:yyyyMMdd_HHmmss}.wav"), 48000);
            lock (_recLock)
            {
                // The writer is published only once its file is open, so RecordSstv never sees a
                // half-made one.
                _sstvRec = w;
            }

            SetStatus("Recording to " + w.Path);
            return true;
        }
        catch (Exception ex)
        {
            AppLogger.App.Exception("SSTV record", ex);
            SetStatus("Could not record: " + ex.Message);
            return false;
        }
    }

    void StopSstvRec()
    {
        WavFile.Writer w;
        lock (_recLock)
        {
            w = _sstvRec;
            // The writer is detached under the lock before it is disposed, so no append can reach
            // it afterwards.
            _sstvRec = null;
        }

        if (w == null)
        {
            return;
        }

        try
        {
            w.Dispose();
        }
        catch (Exception ex)
        {
            AppLogger.App.Exception("SSTV record", ex);
        }

        _sstvPanel?.SetRecording(false);
        // The length is shown as m:ss, so 125.4 s reads 2:05.
        SetStatus($"Recorded {(int)w.Seconds / 60}:{(int)w.Seconds % 60:00} - {Path.GetFileName(w.Path)}");
    }

    /// <summary>Open a WAV: the transmissions in it decoded, as if received live.</summary>
    void DecodeSstvWav()
    {
        // While a WAV is being decoded, the same action stops it.
        if (_wavCts != null)
        {
            _wavCts.Cancel();
            return;
        }

        using OpenFileDialog dlg = new()
        {
            Title = "Decode a WAV file",
            Filter = "WAV files|*.wav|All files|*.*",
            InitialDirectory = Directory.Exists(SstvFolder("rec")) ? SstvFolder("rec") : SstvFolder("rx"),
        };
        if (dlg.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }

        DecodeSstvWavFile(dlg.FileName);
    }

    // The file is resampled to the receiver's 48 kHz and fed in blocks on its own thread,
    // through decoders wired up as the live ones are
    void DecodeSstvWavFile(string file)
    {
        if (_wavCts != null)
        {
            return; // one at a time
        }

        float[] audio;
        try
        {
            (float[] mono, int rate) = WavFile.Read(file);
            audio = WavFile.Resample(mono, rate, 48000);
        }
        catch (Exception ex)
        {
            SetStatus("Could not read " + Path.GetFileName(file) + ": " + ex.Message);
            return;
        }

        // Fresh decoders are used with the live settings, and the live SSTV receiver is reset
        // below.
        var dec = new SstvDecoder(48000) { Afc = _settings.GetBool("sstv", "afc", true), AutoSlant = _settings.GetBool("sstv", "auto_slant", true), FreeRun = _settings.GetBool("sstv", "free_run", true) };
        WireSstvReceiver(dec, live: false);
        var kg = new KgStvDecoder();
        WireKgReceiver(kg, live: false);
        var cts = _wavCts = new CancellationTokenSource();
        _wavBusy = true;
        lock (_decLock)
        {
            _sstvRx.Reset();
        }

        _sstvPanel?.RxIdle();
        _sstvPanel?.SetWavBusy(true);
        string name = Path.GetFileName(file);
        int pictures = 0;
        dec.Finished += (_, _, _) => pictures++;
        if (kg != null)
        {
            kg.Finished += (_, _, _) => pictures++;
        }

        Task.Run(() =>
        {
            long tick = 0;
            // Blocks are 4800 samples, 0.1 s at 48 kHz, and cancellation is checked between
            // blocks.
            for (int i = 0; i < audio.Length && !cts.IsCancellationRequested; i += 4800)
            {
                float[] block = new float[Math.Min(4800, audio.Length - i)];
                Array.Copy(audio, i, block, 0, block.Length);
                kg?.Process(block);

                // while the KG-STV decoder hears a transmission, the SSTV decoder is kept
                // out of it
                if (kg != null && kg.Hearing)
                {
                    if (dec.Current != null)
                    {
                        dec.Reset();
                    }
                }
                else
                {
                    dec.Process(block);
                }

                // Progress goes out once per 5 s of audio, 240000 samples. The 100L product avoids
                // overflow, since 100 * i passes int range after about 21.5 million samples,
                // roughly 447 s.
                if (i >= tick && IsHandleCreated && !IsDisposed)
                {
                    tick = i + 48000 * 5;
                    int pct = (int)(100L * i / audio.Length);
                    BeginInvoke(new Action(() => _sstvPanel?.SetStatus($"WAV {pct} %")));
                }
            }

            if (!cts.IsCancellationRequested)
            {
                // Four seconds of silence, 192000 samples, push a picture cut off at the end of
                // the file through to its finish.
                dec.Process(new float[48000 * 4]); // the last picture may end at the record's edge
            }

            if (!cts.IsCancellationRequested)
            {
                kg?.Flush(); // and the KG-STV one's
            }
        }).ContinueWith(_ =>
        {
            if (IsDisposed || !IsHandleCreated)
            {
                return;
            }

            BeginInvoke(new Action(() =>
            {
                _wavBusy = false;
                _wavCts = null;
                _sstvPanel?.SetWavBusy(false);
                // The picture count adds up the Finished events of both decoders, e.g. "WAV done -
                // 1 picture".
                string result = (cts.IsCancellationRequested ? "WAV stopped" : "WAV done") + $" - {pictures} picture" + (pictures == 1 ? "" : "s");
                _sstvPanel?.SetStatus(result);
                SetStatus(result + " - " + name);
            }));
        });
    }
    #endregion
}
