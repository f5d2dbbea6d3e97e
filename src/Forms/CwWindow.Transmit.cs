using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using ShackAssistant.Helpers;
using ShackAssistant.Helpers.Audio;
using ShackAssistant.Helpers.Audio.Sstv;

namespace ShackAssistant.Forms;

public sealed partial class CwWindow : Form
{
    private void StartSending()
    {
        if (!_textMode)                                // RX-only window: nothing to send with
            return;
        if (_txActive)                                 // Enter while sending: straight back to the box
        {
            _txtSend.Focus();
            return;
        }
        if (Tuning)                                    // the TUNE carrier is up
        {
            StopTune();                                // Enter means "I have finished tuning": drop to RX
            return;
        }
        // Re-armed here so a cancel during this send may add its closing CR CR LF once.
        _txStopSent = false;
        if (UsePtt && !Ptt.IsReady(out var why))
        {
            MessageBox.Show(this, why + " Set it under Settings -> Rig Profile -> Mode Master.",
                            "CW — PTT", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        var keyer = Keyer();
        if (NoKeyPort)
        {
            MessageBox.Show(this, "Choose the serial port carrying the key line under Settings -> Rig Profile -> Mode Master.",
                            UITheme.WindowTitle(ModeName + " — keying"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // Only a fully sent box is cleared; text typed but not yet sent (count 0, or behind the
        // count) is kept and sent now.
        if (_txSentCount > 0 && _txSentCount >= _txtSend.TextLength)     // previous send finished
            ClearTxBuffer();
        _txActive = true;
        if (keyer is RttyKeyer r)
        {
            r.KeepKeyed = true;
            r.Start();                                 // open the port and start keying now
        }
        UpdateTxButtons();
        _txtSend.Focus();
        PumpTx();
    }

    // Release the channel only once everything the transmitter accepted has finished keying;
    // aborting at the last typed character would cut the ending of the final message off.
    private void ReleaseTxWhenDrained()
    {
        if (!_txActive)
            return;
        var t = Sending;
        if (t != null && (t.IsSending || t.PendingCount > 0))
            return;
        if (_txSentCount < _txtSend.TextLength)        // the pump buffers ahead of the keying: more may follow
            return;
        _txActive = false;
        _macroInFlight = null;
        UpdateTxButtons();
    }

    private void StopSending()
    {
        _txActive = false;
        _macroInFlight = null;
        _txActions.Clear();
        if (_rttyMode && _rttyKeyer is { } r)
        {
            r.KeepKeyed = false;
            if (_rtty.StopCrCrLf && !_txStopSent)      // once per cancelled send
            {
                _txStopSent = true;
                // Queued after whatever RTTY characters are still pending, which are not dropped,
                // so the line ends after them.
                r.Enqueue("\r\r\n");
            }
        }
        else
            Sending?.Abort();                          // CW: unkey at once; the pending dits go too
        UpdateTxButtons();
        SetStatus("Ready");
    }

    // Empties the send box and drops whatever is still queued for sending.
    private void ClearTxBuffer()
    {
        Sending?.ClearPending();
        _txActions.Clear();
        // _syncing is raised around the edit and always lowered again by the finally.
        _syncing = true;
        try
        {
            _txtSend.Clear();                          // empty, and the next key typed starts there
            _txSentCount = 0;
            _txtSend.SelectionFont = _txtSend.Font;    // so what is typed next is not already struck
            _txtSend.SelectionColor = _txtSend.ForeColor;
        }
        finally { _syncing = false; }
        _txtSend.Focus();                              // and keyboard focus goes to the send box
    }

    private void ClearRxText()
    {
        _txtDecoded.Clear();
        _txtDecoded.SelectionColor = _txtDecoded.ForeColor;
        _rxLog.Cleared();                              // note it in the log
    }

    // Copy/Paste for the send box, like the RX box's own menu. A paste never lands inside
    // text already sent; it goes to the end of the box instead.
    private ContextMenuStrip BuildSendMenu()
    {
        var m = new ContextMenuStrip();
        m.Items.Add("Copy", null, (s, e) =>
        {
            if (_txtSend.SelectionLength > 0)              // a copy never disturbs the send progress
                Clipboard.SetText(_txtSend.SelectedText);
        });
        m.Items.Add("Paste", null, (s, e) =>
        {
            if (!Clipboard.ContainsText())
                return;
            if (_txtSend.SelectionStart < _txSentCount)    // struck-through text is never edited
            {
                _txtSend.SelectionStart = _txtSend.TextLength;
                _txtSend.SelectionLength = 0;
            }
            _txtSend.SelectedText = Clipboard.GetText().ToUpperInvariant();
        });
        return m;
    }

    // Keep the keyer topped up, keep the box struck through as each character goes out.
    private void PumpTx()
    {
        if (!_txActive || _txSentCount >= _txtSend.TextLength)
            return;
        var keyer = Keyer();
        // Refill once the keyer's queue is running dry, keeping no more than two characters
        // queued ahead of the keying.
        while (keyer.PendingCount < 2 && _txSentCount < _txtSend.TextLength)
        {
            char ch = _txtSend.Text[_txSentCount];
            MarkSent(_txSentCount);                    // struck through now, what is on air next
            _txSentCount++;
            // OnAir can return an empty string for a CR; the queue then stays short and the loop
            // simply takes the next character.
            keyer.Enqueue(OnAir(ch));
            AppendTx(ch);                              // the same text, echoed into the receive box
        }
    }

    /// <summary>
    /// What actually goes out for a character typed in the send box. In RTTY a carriage return
    /// is dropped and a line feed goes out as CR+LF, or CR+CR+LF when that is configured.
    /// </summary>
    private string OnAir(char ch)
    {
        if (!_rttyMode)
            return ch.ToString();
        // A CR LF pair in the box therefore goes out as a single CR LF (or CR CR LF), not twice.
        if (ch == '\r') return "";                         // the line feed below carries the return
        if (ch == '\n')
            return _rtty.SendCrCrLf ? "\r\r\n" : "\r\n";
        return ch.ToString();
    }

    private ITextKeyer Keyer()
        => !_rttyMode ? (ITextKeyer)CwKeyerFor() : RttyKeyerFor();

    private bool UsePtt => Ptt.Mode != PttMode.None && _settings.GetBool(ModeSection, "use_ptt", true);

    /// <summary>
    /// Only "DTR", trimmed and in any case, picks DTR; anything else, including the default, keys
    /// RTS.
    /// </summary>
    private bool KeysOnDtr(string section)
        => _settings.Get(section, "key_line", "RTS")!.Trim().Equals("DTR", StringComparison.OrdinalIgnoreCase);

    private RttyKeyer RttyKeyerFor()
    {
        // Handlers are attached once, on creation; the settings below are read again on every
        // call, so changes apply to the next send.
        if (_rttyKeyer == null)
        {
            _rttyKeyer = new RttyKeyer();
            _rttyKeyer.Failed += msg => OnKeyerFailed(msg);
            _rttyKeyer.Finished += OnKeyerFinished;
        }
        _rttyKeyer.Ptt = UsePtt ? Ptt.Set : null;
        _rttyKeyer.Baud = _rtty.Baud;
        _rttyKeyer.ShiftHz = _rtty.ShiftHz;
        _rttyKeyer.Bits = _rtty.Bits;
        _rttyKeyer.StopBits = _rtty.StopBits;
        // Both flags set cancel out to normal shift.
        _rttyKeyer.Reverse = _rtty.Reverse ^ AfskFlip;
        _rttyKeyer.Volume = DriveGain;
        // Lead is held to 0–1000 ms and tail to 0–3000 ms, whatever is saved.
        _rttyKeyer.PttLeadMs = Math.Clamp(_settings.GetInt("rtty", "tx_delay_ms", 120), 0, 1000);
        _rttyKeyer.PttHangMs = Math.Clamp(_settings.GetInt("rtty", "ptt_tail_ms", 300), 0, 3000);
        _rttyKeyer.Output = _mode == KeyMode.RttyAfsk ? RttyKeyOutput.AfskAudio
                          : KeysOnDtr("rtty")         ? RttyKeyOutput.DtrFsk : RttyKeyOutput.RtsFsk;
        _rttyKeyer.InvertFsk = _settings.GetBool("rtty", "fsk_invert", false);
        _rttyKeyer.KeyPort = _settings.Get("rtty", "key_port", "")!.Trim();
        _rttyKeyer.DeviceIndex = OutputDeviceIndex();
        // The mark tone follows the waterfall cursor at the moment of the call.
        _rttyKeyer.MarkHz = MarkFor(_waterfall.CursorHz);
        return _rttyKeyer;
    }

    // Failed/Finished both fire on the keyer's own thread; the form is only touched on its own.
    private void OnKeyerFailed(string msg)
    {
        if (IsDisposed)
            return;
        BeginInvoke(new Action(() =>
        {
            _txActive = false;
            UpdateTxButtons();
            SetStatus("Sending failed: " + msg);
        }));
    }

    private void OnKeyerFinished()
    {
        if (IsDisposed)
            return;
        BeginInvoke(new Action(() =>
        {
            ReleaseTxWhenDrained();                    // more may have been typed meanwhile
            UpdateTxButtons();
            // Due actions run only after the release check, so they see whether sending has ended.
            FireDueActions();
            if (_txActive)
                PumpTx();
        }));
    }

    private CwKeyer CwKeyerFor()
    {
        if (_keyer == null)
        {
            _keyer = new CwKeyer();
            _keyer.Failed += msg =>
            {
                if (IsDisposed) return;
                BeginInvoke(new Action(() =>
                {
                    _txActive = false;
                    UpdateTxButtons();
                    SetStatus("Sending failed: " + msg);
                }));
            };
            _keyer.Finished += () =>
            {
                if (IsDisposed) return;               // a late finish after the window closed
                BeginInvoke(new Action(() =>
                {
                    ReleaseTxWhenDrained();           // more may have been typed meanwhile
                    UpdateTxButtons();
                    FireDueActions();
                    if (_txActive)
                        PumpTx();
                }));
            };
        }
        // The CW keyer is reconfigured the same way on every call; its handlers are attached only
        // once.
        _keyer.Ptt = UsePtt ? Ptt.Set : null;                            // apply CW Options live, every press
        _keyer.Wpm = _tbWpm.Value;
        _keyer.PttLeadMs = Math.Clamp(_settings.GetInt("cw", "tx_delay_ms", 120), 0, 1000);
        _keyer.PttHangMs = Math.Clamp(_settings.GetInt("cw", "ptt_tail_ms", 300), 0, 3000);
        _keyer.Volume = DriveGain;
        _keyer.Output = _mode == KeyMode.CwAfsk ? CwKeyOutput.AfskAudio
                      : KeysOnDtr("cw") ? CwKeyOutput.DtrKey : CwKeyOutput.RtsKey;
        _keyer.KeyPort = _settings.Get("cw", "key_port", "")!.Trim();
        _keyer.DeviceIndex = OutputDeviceIndex();
        _keyer.ToneHz = TxToneHz;
        return _keyer;
    }

    /// <summary>
    /// Not during start-up, only for audio output, only when coming from a non-audio mode, and not
    /// once opted out.
    /// </summary>
    private bool AlcNoticeDue(bool wasAfsk)
        => !_starting && Info.Audio && !wasAfsk && !_settings.GetBool("cw", "afsk_alc_seen", false);

    // Shown once when switching into an audio keying mode, until the user opts out.
    private void WarnAboutAlc(bool wasAfsk)
    {
        if (!AlcNoticeDue(wasAfsk))
            return;
        using var notice = new AlcNoticeForm(Choice(_mode).Text);
        notice.ShowDialog(this);
        if (!notice.DoNotShowAgain)
            return;
        // Saved only when the box is ticked; otherwise the notice returns on the next switch.
        _settings.Set("cw", "afsk_alc_seen", true);
        _settings.Save();
    }

    // TUNE sits at the right-hand end of its bar.
    private void LayoutTxBar()
    {
        var bar = _btnTune.Parent;
        if (bar == null)
            return;
        int margin = LogicalToDeviceUnits(6);
        // With a 200 px bar, a 6 px margin and a 75 px button, Left is 119; it never goes below 0
        // on a narrow bar.
        _btnTune.Left = Math.Max(0, bar.ClientSize.Width - margin - _btnTune.Width);
    }

    private bool Tuning => _tune?.IsRunning == true;

    private void StartTune()
    {
        if (_txActive || Tuning)
            return;
        if (!_afsk)                                    // the tune carrier is an audio tone
            return;
        if (UsePtt && !Ptt.IsReady(out var why))
        {
            MessageBox.Show(this, why + " Set it under Settings -> Rig Profile -> Mode Master.",
                            UITheme.WindowTitle(ModeName + " — tune"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        _tune ??= new TuneTone();
        // _tune is reused across presses, so removing first keeps each handler wired exactly once.
        _tune.Finished -= OnTuneFinished;              // never wire the handlers twice
        _tune.Finished += OnTuneFinished;
        _tune.Failed -= OnTuneFailed;
        _tune.Failed += OnTuneFailed;
        _tune.DeviceIndex = OutputDeviceIndex();
        _tune.Volume = DriveGain;
        // RTTY tunes on the mark tone at the cursor; CW tunes on its own TX tone.
        _tune.ToneHz = _rttyMode ? MarkFor(_waterfall.CursorHz) : TxToneHz;
        _tune.Ptt = UsePtt ? Ptt.Set : null;
        _tune.Start();
        ShowTuneButton();
        SetStatus($"Tune {_tune.ToneHz:0} Hz");
    }

    private void StopTune()
    {
        _tune?.Stop();
        ShowTuneButton();
    }

    private void OnTuneFinished()
    {
        if (IsDisposed || !IsHandleCreated)
            return;
        BeginInvoke(new Action(() =>
        {
            ShowTuneButton();
            SetStatus("RX");
        }));
    }

    private void OnTuneFailed(string msg)
    {
        if (IsDisposed || !IsHandleCreated)
            return;
        BeginInvoke(new Action(() =>
        {
            ShowTuneButton();
            SetStatus("Tuning failed: " + msg);
        }));
    }

    private void ShowTuneButton()
    {
        bool on = Tuning;
        _btnTune.BackColor = on ? TxRed : SystemColors.Control;
        _btnTune.ForeColor = on ? Color.White : SystemColors.ControlText;
        // TUNE is disabled while sending, matching StartTune's own check.
        _btnTune.Enabled = !_txActive;
        ShowTuneCountdown();
    }

    private void ShowTuneCountdown()
    {
        // Tuning is true only with _tune set.
        string text = Tuning ? $"TUNE {_tune!.SecondsLeft}" : "TUNE";
        if (_btnTune.Text != text)                     // no flicker from rewriting the same text
            _btnTune.Text = text;
    }

    private void UpdateTxButtons()
    {
        bool tx = _txActive;
        ShowTuneButton();
        _btnTxSend.Text = tx ? "TX" : "RX";
        _btnTxSend.BackColor = tx ? TxRed : RxGreen;
        _btnTxSend.ForeColor = tx ? Color.White : SystemColors.ControlText;
    }

    // Echo each sent character into the receive box in the sent colour, and into the log.
    private void AppendTx(char ch)
    {
        if (IsDisposed)
            return;
        // Callers may be on a keyer thread; the call is re-posted to the UI thread.
        if (InvokeRequired)
        {
            BeginInvoke(new Action(() => AppendTx(ch)));
            return;
        }
        _txtDecoded.SelectionStart = _txtDecoded.TextLength;
        _txtDecoded.SelectionLength = 0;
        _txtDecoded.SelectionColor = _colours.SentEcho;
        _txtDecoded.AppendText(ch.ToString());
        _rxLog.Tx(ch.ToString());
        // The colour is reset so decoded text that follows is not drawn in the sent colour.
        _txtDecoded.SelectionColor = _txtDecoded.ForeColor;
        _txtDecoded.SelectionStart = _txtDecoded.TextLength;
        ScrollRxToEnd();
    }

    // -1 when there are no devices at all; the first device when the saved one is gone.
    private static int IndexOfDevice(List<string> devices, string name)
    {
        // No devices gives -1; a saved name no longer present gives 0, the first device.
        if (devices.Count == 0)
            return -1;
        int i = AudioDeviceName.IndexIn(devices, name);
        return i < 0 ? 0 : i;
    }

    private string ModeSection => Info.Section;

    private string RxDevice => _settings.Get("cw", "device", "")!;

    private int InputDeviceIndex() => IndexOfDevice(WaveInCapture.Devices(), RxDevice);

    private int OutputDeviceIndex()
        => Math.Max(0, IndexOfDevice(WaveOutPlayer.Devices(), _settings.Get("cw", "tx_device", "")!));

    private void ReopenCaptureIfDeviceChanged(string was)
    {
        if (RxDevice == was)
            return;
        // A new device starts with no probe verdict and no peak history; capture is reopened only
        // if it was running.
        _rxProbeSaid = false;
        _rxProbeDue = default;
        _rxPeakDb = -99f;
        if (_capture?.IsRunning == true)
        {
            StopCapture();
            StartCapture(true);
        }
        LoadRxLevel();
    }

    private void StartCapture(bool announceErrors = true)
    {
        int inIdx = InputDeviceIndex();
        if (inIdx < 0)
        {
            SetStatus("No audio input");
            return;
        }
        try
        {
            // Any saved size snaps to one of three: 3000 gives 4096, 6000 gives 8192, 20000 gives
            // 16384.
            int fftSize = _settings.GetInt("cw", "wf_fft", 8192) switch
            {
                <= 4096 => 4096,
                >= 16384 => 16384,
                _ => 8192,
            };
            // fftSize × mult is 16384 in every case: 4096 × 4, 8192 × 2, 16384 × 1.
            int mult = fftSize switch { 4096 => 4, 8192 => 2, _ => 1 };
            _spectrum = new SpectrumAnalyzer(48000, fftSize, mult, 30);
            _hTap = new SpectrumTap(_spectrum, 2048, 4);
            _hPace = new ColumnPacer(_spectrum.SampleRate, _hColsPerSec);
            _hShape.Reset();
            _capture = new WaveInCapture(inIdx, sampleRate: 48000, framesPerBuffer: 4096, buffers: 4);
            _decoder = new CwDecoder
            {
                ToneHz = _waterfall.CursorHz,
                BandwidthHz = _waterfall.BandwidthHz,
                ThresholdDb = ThresholdDb,
            };
            _decoder.TextDecoded += AppendDecoded;
            WireHeard(_decoder);
            WireAnalysis();
            // OnCaptured drops every buffer during these 500 ms.
            _captureWarmUntil = DateTime.UtcNow.AddMilliseconds(CaptureWarmupMs);   // skip the initial burst
            // Handlers are wired before Start so the first buffer is not lost.
            _capture.SamplesAvailable += OnCaptured;
            _capture.Failed += msg =>
            {
                if (IsDisposed) return;               // Failed can fire just as the window closes
                BeginInvoke(new Action(() =>
                {
                    StopCapture();
                    SetStatus("Audio stopped: " + msg);
                }));
            };
            _capture.Start();
            _txtDecoded.Clear();
            _waterfall.Clear();
            _ui.Start();
            SetStatus("Listening — 48 kHz");
        }
        catch (Exception ex)
        {
            AppLogger.App.Exception("CW audio start", ex);
            // Tears down whatever was built before the exception, so no half-open capture remains.
            StopCapture();
            SetStatus("Audio input: " + ex.Message);
            if (announceErrors)
                MessageBox.Show(this, ex.Message, "CW — audio input", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    // Runs on the capture thread for every buffer of received audio.
    internal void OnCaptured(float[] s)
    {
        if (DateTime.UtcNow < _captureWarmUntil)
            return;
        // Our own transmission is not received audio.
        if (Sending?.IsSending == true || _sstvTx.IsRunning || _bleepsTx.IsRunning && !BleepsDuplex)
            return;
        // One sample at or above 0.985 of full scale holds the overload mark for 2 s; the raw
        // input is checked before any gain.
        for (int i = 0; i < s.Length; i++)
        {
            if (Math.Abs(s[i]) >= 0.985f)
            {
                _clipUntil = DateTime.UtcNow.AddSeconds(2);
                break;
            }
        }
        // A true result from ApplyRxGain holds the overload mark the same way.
        if (ApplyRxGain(s))
            _clipUntil = DateTime.UtcNow.AddSeconds(2);
        _spectrum?.Add(s);
        if (_bleepsMode)
            _bleepsWf?.Add(s);
        lock (_decLock)
        {
            if (_rttyMode)
                _rttyRx?.Process(s, 48000);
            else if (_cwMode)
                _decoder?.Process(s, 48000);
            else if (_sstvMode)
            {
                if (!_wavBusy)
                {
                    _kgRx.Process(s);
                    bool hearing = _kgRx.Hearing;
                    if (hearing && !_kgWasHearing && _sstvRx.Current != null)
                    {
                        _sstvRx.Reset();
                        if (IsHandleCreated)
                            BeginInvoke(new Action(() => _sstvPanel?.RxIdle()));
                    }
                    _kgWasHearing = hearing;
                    // The SSTV receiver is fed only while _kgRx hears nothing; at the moment it
                    // starts hearing, a picture in progress is reset.
                    if (!hearing)
                        _sstvRx.Process(s);
                    CollectCwId(s);
                    CollectMidId(s);
                }
                // Recording runs even while _wavBusy keeps the decoders idle.
                RecordSstv(s);
            }
            else if (_bleepsMode)
                BleepsFeed(s);
        }
        // The skimmer and lanes are fed outside _decLock.
        _skimmer?.Feed(s, 48000);
        if (_cwMode)
            _lanes?.Feed(s, 48000);
    }

    private void StopCapture()
    {
        // The field is cleared first, so Tick and the other handlers see no capture while the old
        // one is being disposed.
        var doomed = _capture;                         // close the callback before disposing it
        _capture = null;
        _decoder = null;
        // Closing the device can block; do it off the UI thread.
        if (doomed != null)
            Task.Run(() => { try { doomed.Dispose(); } catch { } });
        _spectrum = null;
        if (IsDisposed) return;                       // never touch controls after Close()
        _meter.SetLevel(-100);
        _lblWpm.Text = "";
        _lblWpm.Enabled = false;
        SetStatus("Stopped");
    }

    private float ThresholdDb => _meter.Threshold;     // the meter's marker is the single source

    private void Tick()
    {
        BleepsTick();
        RxExtraTick();
        if (_sstvTx.IsRunning && _sstvTxMode is { Layout: SstvLayout.Digital } && _kgTxStarts is { } ks)
        {
            // Digital modes: progress follows the recording's block start times.
            double t = _sstvTx.PlayedSeconds;
            // -2 once playback is 0.1 s past the recording's length; otherwise the last block
            // whose start time has been reached.
            int k = t > _kgTxSeconds + 0.1
                ? -2
                : Array.FindLastIndex(ks, s => s <= t);                // -1 before the first block
            _sstvPanel?.SetTxBlock(k, t, _sstvTx.TotalSeconds);
        }
        else if (_sstvTx.IsRunning && _sstvTxMode is { } tm)
        {
            // The picture starts a fixed lead into the audio (_sstvTxLead), so counting lines
            // from zero would reach the bottom of the transmission row early. Measure from the
            // first picture sample instead.
            double picT = _sstvTx.PlayedSeconds - _sstvTxLead;
            // -2 means finished, -3 still in the lead-in. With a 1.5 s lead and 1.52 s played,
            // picT is 0.02 s, so the row is -3.
            int row = picT > tm.Seconds + 0.1 ? -2
                : _sstvTxLead > 0 && picT < 0.05 ? -3     // still in the lead-in
                : SstvTxRow(tm, picT);
            _sstvPanel?.SetTxLine(row, tm.Lines, _sstvTx.PlayedSeconds, _sstvTx.TotalSeconds);
        }
        else if (_sstvTx.IsRunning)
            _sstvPanel?.SetTxProgress(_sstvWhat, _sstvTx.PlayedSeconds, _sstvTx.TotalSeconds);
        bool busy = Sending?.IsSending == true;
        // Acts only on the change between sending and not, not on every tick.
        if (busy != _wasSending)
        {
            _wasSending = busy;
            if (busy)
            {
                _decoder?.Break();   // keying bled through while transmitting: discard it, or the
                _lanes?.Break();     // TX tone decodes above the threshold as spurious RX text
                SetStatus("TX");
            }
            else
                SetStatus("RX");
        }
        PumpTx();
        FireDueActions();
        UpdateQuickLogInfo();
        CheckRxProbe();
        ShowTuneCountdown();
        // Output peak for the bottom-row TX bar.
        double txPeak = Sending?.IsSending == true ? Sending.OutputPeak
                      : Tuning                    ? _tune.OutputPeak
                      : _sstvTx.IsRunning          ? _sstvTx.OutputPeak
                      : _bleepsTx.IsRunning        ? _bleepsTx.OutputPeak
                      : 0.0;
        // Peak 0.5 shows as about -6 dB; silence (0) shows as -99 instead of the log of zero.
        _barTx.SetDb(txPeak > 0 ? (float)(20.0 * Math.Log10(txPeak)) : -99f);
        if (WaterfallFrozen)
            return;
        if (_bleepsMode)
            _bleepsWf?.Step();   // newest line enters at the bottom, as every other mode does
        // Analysis view keeps drawing regardless of RX/TX.
        if (_view.SelectedTab == _pgAnalysis)
            _analysis.Invalidate();
        var spec = _spectrum;
        if (spec == null || !spec.HasFrame)
            return;
        var frame = spec.Frame();
        NormaliseToLocalNoise(frame, Math.Min(frame.Length - 1, spec.HzToBin(_waterfall.MaxHz)), spec.HzPerBin);
        // The floor estimate uses the RAW frame: feeding the smoothed one back to it would close
        // a loop (smoothed → floor → contrast → display). Smoothing is a display filter only.
        if (_wfSmoothing > 0 && (_wfSmooth is null || _wfSmooth.Length != frame.Length))
            _wfSmooth = (float[])frame.Clone();
        if (++_wfTick >= _wfEveryNth)
        {
            _wfTick = 0;
            float[] show = frame;
            if (_wfSmoothing > 0 && _wfSmooth is { } sm)
            {
                // With smoothing 3, k is 0.25: each frame moves every bin a quarter of the way to
                // the new value.
                float k = 1f / (_wfSmoothing + 1);
                for (int i = 0; i < frame.Length && i < sm.Length; i++)
                    sm[i] += (frame[i] - sm[i]) * k;
                show = sm;
            }
            if (!_waterfall.Horizontal && !_bleepsMode)   // BLEEPS drives the FFT itself — no double-add
                _waterfall.AddFrame(show, spec.HzPerBin);
            if (_view.SelectedTab == _pgSkimmer)
                _skimPanel.AddFrame(show, spec.HzPerBin);
        }
        // Skimmer: the band is re-scanned for peaks every 0.5 s and the decoders retargeted.
        if (_view.SelectedTab == _pgSkimmer && _skimmer != null && _bandWatch != null)
        {
            _bandWatch.Add(frame);
            _skimPanel.FloorDb = _waterfall.FloorDb;      // the same floor/ceiling the CW waterfall uses
            _skimPanel.CeilingDb = _waterfall.CeilingDb;
            _skimPanel.ShowUnresolved = _chkUnresolved.Checked;
            _skimPanel.ProsignCol = _colours.Prosign;
            if (DateTime.UtcNow >= _skimDueAt)
            {
                _skimDueAt = DateTime.UtcNow.AddMilliseconds(500);
                var peaks = CwSkimmer.FindPeaks(_bandWatch.Swing(), spec.BinToHz, spec.HzToBin,
                                                _waterfall.MinHz, _waterfall.MaxHz,
                                                12, 60, _skimPanel.Capacity);
                _skimmer.Retarget(peaks);
            }
            _skimPanel.SetStations(_skimmer.Stations());
        }
        // Bins 0 up to the bin for MaxHz inclusive; 1001 bins give a median at index 500.
        var sorted = new float[Math.Min(frame.Length - 1, spec.HzToBin(_waterfall.MaxHz)) + 1];
        Array.Copy(frame, sorted, sorted.Length);
        Array.Sort(sorted);
        float median = sorted[sorted.Length / 2];
        double halfSel = _waterfall.BandwidthHz / 2;   // signal search follows the selection
        int selLow = Math.Max(0, spec.HzToBin(_waterfall.CursorHz - halfSel));
        int selHigh = Math.Min(frame.Length - 1, spec.HzToBin(_waterfall.CursorHz + halfSel));
        float peakDb = -200f; int peakBin = selLow;
        for (int i = selLow; i <= selHigh; i++)
            if (frame[i] > peakDb) { peakDb = frame[i]; peakBin = i; }
        float floorTarget = median + _tbFloor.Value;
        // BLEEPS owns the floor and ceiling itself.
        if (!_bleepsMode)
            _waterfall.FloorDb += (floorTarget - _waterfall.FloorDb) * 0.1f;   // slow drift
        if (!_chkAutoContrast.Checked)
            _ceilDb = _waterfall.FloorDb + _tbContrast.Value;
        else
        {
            // The ceiling stays 15 to 75 dB above the floor: with the floor at -120 dB the loudest
            // bin counts only between -105 and -45.
            float target = Math.Clamp(sorted[sorted.Length - 1],
                                      _waterfall.FloorDb + 15f, _waterfall.FloorDb + 75f);
            // _ceilDb starts as NaN; the first frame takes the target directly instead of blending
            // from NaN.
            if (float.IsNaN(_ceilDb)) _ceilDb = target;           // first frame
            // The ceiling rises quickly and falls slowly: a new strong signal does not clip,
            // while brief wander of the strongest tone barely moves it.
            _ceilDb += (target - _ceilDb) * (target > _ceilDb ? 0.35f : 0.03f);
        }
        _waterfall.CeilingDb = _ceilDb;
        if (_decoder is { } d)
        {
            d.ToneHz = _waterfall.CursorHz;           // the marker line positions the decoder
            d.BandwidthHz = _waterfall.BandwidthHz;   // and the selection sets what it listens to
            d.ThresholdDb = ThresholdDb;
            double wpm = d.SteadyWpm;                 // the receiving speed
            // Empty text and a disabled label while no speed has been measured.
            _lblWpm.Text = wpm > 0 ? $"RX {wpm:0} WPM ▶" : "";    // ▶ = apply to my sending
            _lblWpm.Enabled = wpm > 0;
            // At 20 WPM a selection narrower than 30 Hz is flagged.
            bool tight = wpm > 0 && _waterfall.BandwidthHz < wpm * 1.5;
            _lblBandwidth.ForeColor = tight ? Color.FromArgb(200, 110, 0) : SystemColors.ControlText;
            _lblBandwidth.Text = tight ? $"{_waterfall.BandwidthHz:0} Hz !" : $"{_waterfall.BandwidthHz:0} Hz";
        }
        // Drive the meter from what the decoder measures.
        bool baselined, tightHit;
        float headroom;
        if (_rttyMode)
        {
            var dm = _rttyRx?.Demod;
            baselined = dm?.HasLevel ?? false;
            headroom = baselined ? (float)dm!.SnrDb : -99f;
            _meter.SetDecide(float.NaN);           // no second mark for RTTY: the whole width is squelch
        }
        else
        {
            baselined = _decoder?.HasLevel ?? false;
            headroom = baselined ? _decoder!.SquelchSnrDb : -99f;
            _meter.SetDecide(baselined ? _decoder!.DecideSnrDb : float.NaN);
        }
        // -100 keeps the meter at its bottom until the decoder has a baseline.
        _meter.SetLevel(baselined ? headroom : -100f);
        _lastSnrDb = headroom;                     // so opening the table this frame sees it
        UpdateThresholdLabel();
        bool rxClipping = DateTime.UtcNow < _clipUntil;
        _barRx.Overload = rxClipping;
        float rxPeak = spec.PeakDb(2048);          // what is actually coming in, watched or not
        _barRx.SetDb(rxPeak);
        // -99 is the "no reading yet" mark that ReopenCaptureIfDeviceChanged sets, so the first
        // reading is taken as is; later ones blend 90 % old with 10 % new.
        _rxPeakDb = _rxPeakDb < -98f ? rxPeak : (float)(_rxPeakDb * 0.9 + rxPeak * 0.1);
        if (rxClipping)
            SetStatus("RX audio overload");

        UpdateAfc(spec, frame, peakBin, selLow, selHigh);
    }
}
