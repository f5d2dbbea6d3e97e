using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using ShackAssistant.Helpers;
using ShackAssistant.Helpers.Audio;

namespace ShackAssistant.Forms;

/// <summary>
/// The CW / RTTY window: waterfall, tuning, RX decoder, and transmit.
/// </summary>
public sealed partial class CwWindow : Form
{
    /// <summary>Remove everything queued to be sent.</summary>
    private void ClearTxBuffer()
    {
        // Drop what is still waiting in the sender and the queued actions.
        Sending?.ClearPending();
        _txActions.Clear();

        // _syncing is set so the send box's change handlers do not treat this clear as operator
        // editing.
        _syncing = true;
        try { _txtSend.Clear(); _txSentCount = 0; _txtSend.SelectionFont = _txtSend.Font; _txtSend.SelectionColor = _txtSend.ForeColor; }
        finally { _syncing = false; }

        _txtSend.Focus();
    }

    /// <summary>Clear the decoded text and the receive log.</summary>
    private void ClearRxText()
    {
        _txtDecoded.Clear();
        _txtDecoded.SelectionColor = _txtDecoded.ForeColor;
        _rxLog.Cleared();
    }

    /// <summary>Right-click menu for the send line: Copy and Paste.</summary>
    private ContextMenuStrip BuildSendMenu()
    {
        var items = new ContextMenuStrip();
        items.Items.Add("Copy", null, (s, e) => { if (_txtSend.SelectionLength > 0) Clipboard.SetText(_txtSend.SelectedText); });
        items.Items.Add("Paste", null, (s, e) =>
        {
            if (!Clipboard.ContainsText()) return;
            // Paste at the cursor, but never into text that has already gone out.
            if (_txtSend.SelectionStart < _txSentCount) { _txtSend.SelectionStart = _txtSend.TextLength; _txtSend.SelectionLength = 0; }
            // Pasted text is upper-cased to match the send line.
            _txtSend.SelectedText = Clipboard.GetText().ToUpperInvariant();
        });
        return items;
    }

    /// <summary>
    /// Feed the keyer from the send line, a little ahead of what is being sent,
    /// marking the text as each character goes out. Sent/unsent is position,
    /// because only the leading part has been keyed.
    /// </summary>
    private void PumpTx()
    {
        if (!_txActive || _txSentCount >= _txtSend.TextLength) return;
        var keyer = Keyer();
        // Keep no more than two characters queued in the keyer. This is enough to avoid gaps, yet
        // few enough that text typed or deleted later is still picked up.
        while (keyer.PendingCount < 2 && _txSentCount < _txtSend.TextLength)
        {
            char ch = _txtSend.Text[_txSentCount];
            // Mark and count before enqueueing, so a Finished callback that calls PumpTx again
            // starts at the next character and never sends one twice.
            MarkSent(_txSentCount);
            _txSentCount++;

            // What actually goes on air: in RTTY a CR is dropped and a LF is
            // sent as CR LF (or CR CR LF), see OnAir.
            keyer.Enqueue(OnAir(ch));

            // What the operator sees being sent, echoed into the decoded text.
            AppendTx(ch);
        }
    }

    /// <summary>
    /// The text that goes on air for one character of the send line: identical to
    /// it for CW and the RTTY printing characters, but in RTTY a carriage return
    /// is dropped and a line feed is sent as CR LF, or CR CR LF when configured.
    /// </summary>
    private string OnAir(char ch)
    {
        if (!_rttyMode) return ch.ToString();
        if (ch == '\r') return ""; // sent as part of the LF's CR LF
        if (ch == '\n') return _rtty.SendCrCrLf ? "\r\r\n" : "\r\n";
        return ch.ToString(); // space and the rest of ITA2
    }

    /// <summary>The transmitter whose text is on the air now: CW or RTTY.</summary>
    private ShackAssistant.Helpers.Audio.ITextKeyer Keyer() => _rttyMode ? RttyKeyerFor() : CwKeyerFor();

    /// <summary>Keying uses PTT when a PTT method is set and
    /// <c>[cw] / [rtty] use_ptt</c> is not turned off.</summary>
    private bool UsePtt => Ptt.Mode != PttMode.None && _settings.GetBool(_rttyMode ? "rtty" : "cw", "use_ptt", true);

    /// <summary>Key lines are [cw] / [rtty] key_line = RTS or DTR; RTS by default.</summary>
    private bool KeysOnDtr(string section) =>
        "DTR".Equals(_settings.Get(section, "key_line", "RTS").Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>The RTTY transmitter, made on first use and refreshed on every key so a settings change lands on the next press.</summary>
    private ShackAssistant.Helpers.Audio.RttyKeyer RttyKeyerFor()
    {
        if (_rttyKeyer == null)
        {
            _rttyKeyer = new ShackAssistant.Helpers.Audio.RttyKeyer();
            _rttyKeyer.Failed += msg => OnKeyerFailed(msg);
            _rttyKeyer.Finished += OnKeyerFinished;
        }
        // Settings are read again on every call, so a change to the delay, tail, line or port
        // applies on the next transmission without rebuilding the keyer. The delay is clamped to
        // 0..1000 ms and the tail to 0..3000 ms.
        _rttyKeyer.Ptt = UsePtt ? Ptt.Set : null; _rttyKeyer.PttLeadMs = Math.Clamp(_settings.GetInt("rtty", "tx_delay_ms", 120), 0, 1000);
        _rttyKeyer.Baud = _rtty.Baud; _rttyKeyer.ShiftHz = _rtty.ShiftHz; _rttyKeyer.Bits = _rtty.Bits; _rttyKeyer.StopBits = _rtty.StopBits;
        // AfskFlip is XORed in so the sideband flip and the operator's reverse setting cancel out
        // when both are on.
        _rttyKeyer.Reverse = _rtty.Reverse ^ AfskFlip;
        _rttyKeyer.Volume = _tbDrive.Value / 100.0; _rttyKeyer.PttHangMs = Math.Clamp(_settings.GetInt("rtty", "ptt_tail_ms", 300), 0, 3000);
        _rttyKeyer.Output = _mode == KeyMode.RttyAfsk ? RttyKeyOutput.Audio
            : KeysOnDtr("rtty") ? RttyKeyOutput.Dtr : RttyKeyOutput.Rts;
        _rttyKeyer.InvertFsk = _settings.GetBool("rtty", "fsk_invert", false);
        _rttyKeyer.KeyPort = _settings.Get("rtty", "key_port", "").Trim();
        _rttyKeyer.DeviceIndex = OutputDeviceIndex();
        _rttyKeyer.MarkHz = MarkFor(_waterfall.CursorHz); // the tone tracks the waterfall cursor
        return _rttyKeyer;
    }

    /// <summary>The keyer hit a device error on its own thread - show it and stop.</summary>
    private void OnKeyerFailed(string msg)
    {
        if (IsDisposed) return;
        // The keyer raises this on its own thread, so the UI state is changed through BeginInvoke.
        // The IsDisposed check avoids invoking on a closed window.
        BeginInvoke(new Action(() => { _txActive = false; UpdateTxButtons(); SetStatus("Sending failed: " + msg); }));
    }

    /// <summary>The keyer finished what it had: release PTT when drained, fire due actions and feed it more.</summary>
    private void OnKeyerFinished()
    {
        if (IsDisposed) return;
        // Order matters: release PTT first, then fire actions that may be due now that the keyer
        // has drained, and only then refill it.
        BeginInvoke(new Action(() => { ReleaseTxWhenDrained(); UpdateTxButtons(); FireDueActions(); if (_txActive) PumpTx(); }));
    }

    /// <summary>The CW transmitter, made on first use and refreshed on every key so a settings change lands on the next press.</summary>
    private ShackAssistant.Helpers.Audio.CwKeyer CwKeyerFor()
    {
        if (_keyer == null)
        {
            _keyer = new ShackAssistant.Helpers.Audio.CwKeyer();
            // Same marshalling as the RTTY keyer's Failed and Finished handlers.
            _keyer.Failed += msg => { if (IsDisposed) return;
                BeginInvoke(new Action(() => { _txActive = false; UpdateTxButtons(); SetStatus("Sending failed: " + msg); })); };
            _keyer.Finished += () => { if (IsDisposed) return;
                BeginInvoke(new Action(() => { ReleaseTxWhenDrained(); UpdateTxButtons(); FireDueActions(); if (_txActive) PumpTx(); })); };
        }
        _keyer.Ptt = UsePtt ? Ptt.Set : null; _keyer.PttLeadMs = Math.Clamp(_settings.GetInt("cw", "tx_delay_ms", 120), 0, 1000);
        _keyer.Wpm = _tbWpm.Value;
        _keyer.Volume = _tbDrive.Value / 100.0; _keyer.PttHangMs = Math.Clamp(_settings.GetInt("cw", "ptt_tail_ms", 300), 0, 3000);
        _keyer.Output = _mode == KeyMode.CwAfsk ? CwKeyOutput.Audio
            : KeysOnDtr("cw") ? CwKeyOutput.Dtr : CwKeyOutput.Rts;
        _keyer.KeyPort = _settings.Get("cw", "key_port", "").Trim();
        _keyer.DeviceIndex = OutputDeviceIndex();
        _keyer.ToneHz = TxToneHz;
        return _keyer;
    }

    /// <summary>Is this the moment to explain ALC? Switching to AFSK, until the operator turns the notice off.</summary>
    private bool AlcNoticeDue(bool wasAfsk) => !_starting && _afsk && !wasAfsk
        && !_settings.GetBool("cw", "afsk_alc_seen", false);

    private void WarnAboutAlc(bool wasAfsk)
    {
        if (!AlcNoticeDue(wasAfsk)) return;
        using var dlg = new AlcNoticeForm(Choice(_mode).Text);
        dlg.ShowDialog(this);
        if (!dlg.DoNotShowAgain) return;
        _settings.Set("cw", "afsk_alc_seen", true);
        _settings.Save();
    }

    /// <summary>The TX bar: the tune button right-aligned, the status label filling the rest.</summary>
    private void LayoutTxBar()
    {
        var bottom = _lblStatus.Parent;
        if (bottom == null) return;
        int margin = LogicalToDeviceUnits(6), gap = LogicalToDeviceUnits(8);
        _btnTune.Left = Math.Max(0, bottom.ClientSize.Width - margin - _btnTune.Width);
        int right = _afsk ? _btnTune.Left - gap : bottom.ClientSize.Width - gap;
        _lblStatus.Width = Math.Max(LogicalToDeviceUnits(60), right - _lblStatus.Left);
    }

    // ---- Tuning ---------------------------------------------------------------

    private bool Tuning => _tune?.IsRunning ?? false;

    /// <summary>
    /// Key a steady carrier at the cursor's TX frequency, so the power goes
    /// where the waterfall is.
    /// </summary>
    private void StartTune()
    {
        if (_txActive || Tuning) return;
        // Tuning is only offered in AFSK.
        if (!_afsk) return;
        if (UsePtt && !Ptt.IsReady(out var why))
        {
            MessageBox.Show(this, why + " Set it under Settings -> Rig Control.", UITheme.WindowTitle(ModeName + " — tune"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        _tune ??= new ShackAssistant.Helpers.Audio.TuneTone();
        // Unsubscribing first keeps a reused tone from having the handler attached twice across
        // several tune presses.
        _tune.Finished -= OnTuneFinished; _tune.Finished += OnTuneFinished;
        _tune.Failed -= OnTuneFailed; _tune.Failed += OnTuneFailed;
        _tune.DeviceIndex = OutputDeviceIndex();
        _tune.Volume = _tbDrive.Value / 100.0;
        _tune.ToneHz = _rttyMode ? MarkFor(_waterfall.CursorHz) // the mark tone
                                 : TxToneHz; // the CW transmit tone
        _tune.Ptt = UsePtt ? Ptt.Set : null;
        _tune.Start();
        ShowTuneButton();
        SetStatus($"Tune {_tune.ToneHz:0} Hz");
    }

    private void StopTune() { _tune?.Stop(); ShowTuneButton(); }

    private void OnTuneFinished()
    {
        // A tone that ends after the window closes, or before its handle exists, cannot
        // BeginInvoke.
        if (IsDisposed || !IsHandleCreated) return;
        BeginInvoke(new Action(() => { ShowTuneButton(); SetStatus("RX"); }));
    }

    private void OnTuneFailed(string msg)
    {
        if (IsDisposed || !IsHandleCreated) return;
        BeginInvoke(new Action(() => { ShowTuneButton(); SetStatus("Tuning failed: " + msg); }));
    }

    private void ShowTuneButton()
    {
        bool on = Tuning;
        _btnTune.BackColor = on ? TxRed : SystemColors.Control;
        _btnTune.ForeColor = on ? Color.White : SystemColors.ControlText;
        // Tuning is disabled while a message is being sent.
        _btnTune.Enabled = !_txActive; // you cannot tune over a message
        ShowTuneCountdown();
    }

    /// <summary>TUNE, or TUNE with the seconds left while tuning; the text is set only when it changes.</summary>
    private void ShowTuneCountdown()
    {
        var text = Tuning ? $"TUNE {_tune.SecondsLeft}" : "TUNE";
        // Tick calls this every frame, so the text is only assigned when it changes, which avoids
        // redrawing the button.
        if (_btnTune.Text != text) _btnTune.Text = text;
    }

    private void UpdateTxButtons()
    {
        bool busy = _txActive;
        ShowTuneButton();
        _btnTxSend.Text = busy ? "TX" : "RX"; _btnTxSend.BackColor = busy ? TxRed : RxGreen;
        _btnTxSend.ForeColor = busy ? Color.White : SystemColors.ControlText;
    }

    // ---- Text on air ----------------------------------------------------------

    private void AppendTx(char ch)
    {
        if (IsDisposed) return;
        // Marshal to the UI thread when called from elsewhere.
        if (InvokeRequired) { BeginInvoke(new Action(() => AppendTx(ch))); return; }
        _txtDecoded.SelectionStart = _txtDecoded.TextLength; _txtDecoded.SelectionLength = 0;
        _txtDecoded.SelectionColor = _colours.SentEcho;
        _txtDecoded.AppendText(ch.ToString());
        _rxLog.Tx(ch.ToString()); // the log holds everything sent
        _txtDecoded.SelectionColor = _txtDecoded.ForeColor;
        _txtDecoded.SelectionStart = _txtDecoded.TextLength;
        ScrollRxToEnd();
    }

    // ---- Audio ----------------------------------------------------------------

    /// <summary>Index of the saved device, falling back to the default when the saved name is gone.</summary>
    private static int IndexOfDevice(System.Collections.Generic.List<string> devices, string name)
    {
        if (devices.Count == 0) return -1;
        var i = ShackAssistant.Helpers.Audio.AudioDeviceName.IndexIn(devices, name);
        // A saved name that is no longer present falls back to the first device. -1 only means the
        // list is empty.
        return i >= 0 ? i : 0;
    }

    /// <summary>The settings section for the devices: each mode keeps its own.</summary>
    private string ModeSection => _rttyMode ? "rtty" : "cw";

    private string RxDevice => _settings.Get(ModeSection, "device", "");
    /// <summary>Input is -1 when there is no device; output falls back to the first device.</summary>
    private int InputDeviceIndex() => IndexOfDevice(WaveInCapture.Devices(), RxDevice);
    private int OutputDeviceIndex() => Math.Max(0, IndexOfDevice(WaveOutPlayer.Devices(), _settings.Get(ModeSection, "tx_device", "")));

    /// <summary>
    /// The RX device changed: reopen capture on the new device when it is
    /// running, and reload the input level for it.
    /// </summary>
    private void ReopenCaptureIfDeviceChanged(string was)
    {
        if (RxDevice == was) return;
        // A new device starts with no measured level and no probe verdict, so the probe runs again
        // for it.
        _rxProbeSaid = false; _rxProbeDue = default; _rxPeakDb = -99f; // the new device owes us a proof
        if (_capture?.IsRunning ?? false) { StopCapture(); StartCapture(); }
        LoadRxLevel();
    }

    private void StartCapture(bool announceErrors = true)
    {
        var index = InputDeviceIndex();
        if (index < 0) { SetStatus("No audio input"); return; }

        try
        {
            // FFT length from [cw] wf_fft: 4096, 8192 or 16384; the shorter the
            // FFT, the more frames per second.
            int requested = _settings.GetInt("cw", "wf_fft", 8192);
            // Any other value snaps to a supported size: up to 4096 gives 4096, up to 16383 gives
            // 8192, and anything above gives 16384.
            int size = requested > 4096 ? (requested >= 16384 ? 16384 : 8192) : 4096;
            int fps = size == 4096 ? 4 : size == 8192 ? 2 : 1;
            _spectrum = new ShackAssistant.Helpers.Audio.SpectrumAnalyzer(48000, size, fps, 30);
            _hTap = new ShackAssistant.Helpers.Audio.SpectrumTap(_spectrum, 2048, 4);
            _hPace = new ShackAssistant.Helpers.Audio.ColumnPacer(_spectrum.SampleRate, _hColsPerSec); // one per capture
            _hShape.Reset();
            _capture = new ShackAssistant.Helpers.Audio.WaveInCapture(index, 48000, 4096, 4);
            _decoder = new ShackAssistant.Helpers.Audio.CwDecoder { ToneHz = _waterfall.CursorHz, BandwidthHz = _waterfall.BandwidthHz, ThresholdDb = ThresholdDb };
            _decoder.TextDecoded += AppendDecoded;
            WireAnalysis();
            // Samples arriving in the first 500 ms after start fall within _captureWarmUntil.
            _captureWarmUntil = DateTime.UtcNow.AddMilliseconds(CaptureWarmupMs);
            _capture.SamplesAvailable += OnCaptureSamples;
            _capture.Failed += msg => { if (IsDisposed) return;
                BeginInvoke(new Action(() => { StopCapture(); SetStatus("Audio stopped: " + msg); })); };
            _capture.Start();
            _txtDecoded.Clear();
            _waterfall.Clear();
            _ui.Start();
            SetStatus("Listening — 48 kHz");
        }
        catch (Exception ex)
        {
            AppLogger.App.Exception("CW audio start", ex);
            StopCapture();
            SetStatus("Audio input: " + ex.Message);
            if (announceErrors) MessageBox.Show(this, ex.Message, "CW — audio input", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private void StopCapture()
    {
        // Clear the fields first, so Tick and the handlers stop using this capture before it is
        // disposed.
        var c = _capture; _capture = null; _decoder = null;
        // Dispose the capture off the UI thread so a slow device close cannot
        // stall the window.
        if (c != null)
            Task.Run(() => { try { c.Dispose(); } catch { } });
        _spectrum = null;
        if (IsDisposed) return; // the window is closing; controls are being torn down
        _meter.SetLevel(-100f);
        _lblWpm.Text = "";
        _lblWpm.Enabled = false;
        SetStatus("Stopped");
    }

    // ---- Periodic -------------------------------------------------------------

    private float ThresholdDb => _meter.Threshold;

    private void Tick()
    {
        bool busy = Sending?.IsSending ?? false;
        if (busy != _wasSending)
        {
            _wasSending = busy;
            // Break the decoder when sending starts, so our own keying is not decoded as copy.
            if (busy) { _decoder?.Break(); SetStatus("TX"); } // our own keying is not copy
            else SetStatus("RX");
        }

        PumpTx();
        FireDueActions();
        UpdateQuickLogInfo();
        CheckRxProbe();
        ShowTuneCountdown();

        // TX meter: the sender's peak while sending, the tune tone's while tuning, otherwise
        // silent. A linear peak of 0.5 reads about -6 dB.
        double txPeak = (Sending?.IsSending ?? false) ? Sending.OutputPeak : (Tuning ? _tune.OutputPeak : 0);
        _barTx.SetDb(txPeak > 0 ? (float)(20 * Math.Log10(txPeak)) : -99f);

        // While sending, nothing on the receive side is processed.
        if (busy)
            return;

        if (ReferenceEquals(_view.SelectedTab, _pgAnalysis))
            _analysis.Invalidate(); // repaint even when the spectrum is idle
        var sp = _spectrum;
        if (sp == null || !sp.HasFrame) return;

        var db = sp.Frame();
        // Only bins up to the waterfall's top frequency are considered, and the index is capped to
        // the frame length.
        NormaliseToLocalNoise(db, Math.Min(db.Length - 1, sp.HzToBin(_waterfall.MaxHz)), sp.HzPerBin);
        if (_wfSmoothing > 0 && (_wfSmooth == null || _wfSmooth.Length != db.Length))
        { _wfSmooth = new float[db.Length]; Array.Copy(db, _wfSmooth, db.Length); }
        if (++_wfTick >= _wfEveryNth)
        {
            _wfTick = 0;
            var frame = db;
            if (_wfSmoothing > 0 && _wfSmooth != null)
            {
                // Exponential smoothing. Setting 1 moves halfway to the new frame each time,
                // setting 4 moves a fifth.
                float a = 1f / (_wfSmoothing + 1);
                for (int i = 0; i < db.Length && i < _wfSmooth.Length; i++) _wfSmooth[i] += (db[i] - _wfSmooth[i]) * a;
                frame = _wfSmooth;
            }
            // The horizontal waterfall is drawn from _ui's own clock; here only
            // the vertical one takes the frame.
            if (!_waterfall.Horizontal) _waterfall.AddFrame(frame, sp.HzPerBin);
            if (ReferenceEquals(_view.SelectedTab, _pgSkimmer))
                _skimPanel.AddFrame(frame, sp.HzPerBin); // the activity graph rides the same frames
        }

        // Skimmer retracks twice a second, and only while its tab is open.
        if (ReferenceEquals(_view.SelectedTab, _pgSkimmer) && _skimmer != null && _bandWatch != null)
        {
            _bandWatch.Add(db);
            _skimPanel.FloorDb = _waterfall.FloorDb;
            _skimPanel.CeilingDb = _waterfall.CeilingDb;
            _skimPanel.ShowUnresolved = _chkUnresolved.Checked;
            _skimPanel.ProsignCol = _colours.Prosign;
            if (DateTime.UtcNow >= _skimDueAt)
            {
                _skimDueAt = DateTime.UtcNow.AddMilliseconds(500);
                var peaks = ShackAssistant.Helpers.Audio.CwSkimmer.FindPeaks(
                    _bandWatch.Swing(), sp.BinToHz, sp.HzToBin,
                    _waterfall.MinHz, _waterfall.MaxHz, 12, 60, _skimPanel.Capacity);
                _skimmer.Retarget(peaks);
            }
            _skimPanel.SetStations(_skimmer.Stations());
        }

        // Median of the shown band as the noise floor, and the strongest bin
        // inside the receive bandwidth for the AFC.
        var sorted = new float[Math.Min(db.Length - 1, sp.HzToBin(_waterfall.MaxHz)) + 1];
        Array.Copy(db, sorted, sorted.Length);
        Array.Sort(sorted);
        // The median of the shown band is the noise floor, which strong carriers barely move.
        float median = sorted[sorted.Length / 2];
        double half = _waterfall.BandwidthHz / 2;
        int b0 = Math.Max(0, sp.HzToBin(_waterfall.CursorHz - half));
        int b1 = Math.Min(db.Length - 1, sp.HzToBin(_waterfall.CursorHz + half));
        float peak = -200f;
        int peakBin = b0;
        for (int i = b0; i <= b1; i++)
        {
            if (db[i] > peak) { peak = db[i]; peakBin = i; }
        }

        float floor = median + _tbFloor.Value;
        // The floor eases 10% of the way to its target each frame, so the shading does not
        // flicker.
        _waterfall.FloorDb += (floor - _waterfall.FloorDb) * 0.1f;
        if (!_chkAutoContrast.Checked) _ceilDb = _waterfall.FloorDb + _tbContrast.Value;
        else
        {
            // Follow the loudest bin, kept 15..75 dB above the floor: rise fast, fall slowly.
            float target = Math.Clamp(sorted[sorted.Length - 1], _waterfall.FloorDb + 15f, _waterfall.FloorDb + 75f);
            if (float.IsNaN(_ceilDb)) _ceilDb = target; // snap on first use
            // The ceiling rises at 35% per frame and falls at 3%, so a burst shows at once and
            // fades slowly.
            _ceilDb += (target - _ceilDb) * (target > _ceilDb ? 0.35f : 0.03f);
        }
        _waterfall.CeilingDb = _ceilDb;

        // The decoder follows the cursor, bandwidth and threshold.
        if (_decoder != null)
        {
            _decoder.ToneHz = _waterfall.CursorHz;
            _decoder.BandwidthHz = _waterfall.BandwidthHz;
            _decoder.ThresholdDb = ThresholdDb;
            double rxwpm = _decoder.SteadyWpm;
            _lblWpm.Text = rxwpm > 0 ? $"RX {rxwpm:0} WPM ▶" : "";
            _lblWpm.Enabled = rxwpm > 0;
            // Warn when the receive bandwidth is narrow for the decoded speed.
            bool tight = rxwpm > 0 && _waterfall.BandwidthHz < rxwpm * 1.5;
            _lblBandwidth.ForeColor = tight ? Color.FromArgb(200, 110, 0) : SystemColors.ControlText;
            _lblBandwidth.Text = tight
                ? $"{_waterfall.BandwidthHz:0} Hz !" : $"{_waterfall.BandwidthHz:0} Hz";
        }
        {
            // On RTTY the receiver's demodulator drives the meter.
            bool hasLevel; float snr, decide;
            if (_rttyMode)
            {
                var rx = _rttyRx?.Demod;
                hasLevel = rx?.HasLevel ?? false;
                snr = hasLevel ? (float)rx!.SnrDb : -99f; decide = float.NaN;
            }
            else
            {
                hasLevel = _decoder?.HasLevel ?? false;
                snr = hasLevel ? _decoder!.SquelchSnrDb : -99f;
                decide = hasLevel ? _decoder!.DecideSnrDb : float.NaN;
            }
            _meter.SetDecide(decide); // NaN hides it
            _meter.SetLevel(hasLevel ? snr : -100f);
            _lastSnrDb = snr;
        }
        UpdateThresholdLabel();
        bool overload = DateTime.UtcNow < _clipUntil;
        _barRx.Overload = overload;
        float inputDb = sp.PeakDb(2048);
        _barRx.SetDb(inputDb);
        // At or below -98 dB the peak holds no reading yet, so it takes the first value straight,
        // then averages 10% per frame.
        _rxPeakDb = _rxPeakDb < -98f ? inputDb : (float)(_rxPeakDb * 0.9 + inputDb * 0.1);
        if (overload) SetStatus("RX audio overload");

        UpdateAfc(sp, db, peakBin, b0, b1);
    }

    /// <summary>
    /// AFC: pull the cursor onto the carrier, within half the bandwidth of the
    /// anchor frequency.
    /// </summary>
    private void UpdateAfc(ShackAssistant.Helpers.Audio.SpectrumAnalyzer sp, float[] db, int peakBin, int b0, int b1)
    {
        if (_rttyMode) { UpdateRttyAfc(sp, db); return; }
        // The anchor is set once, from the first cursor seen, and the AFC may only move within
        // half the bandwidth of it.
        if (_afcAnchorHz <= 0) _afcAnchorHz = _waterfall.CursorHz;
        // A peak on either edge bin of the bandwidth window is probably a signal just outside it,
        // so only a peak strictly inside lets the AFC pull.
        bool peakInView = peakBin > b0 && peakBin < b1;
        var r = AfcStep(_chkAfc.Checked && peakInView,
            _decoder?.SquelchSnrDb ?? -99f, ThresholdDb,
            _waterfall.CursorHz, sp.BinToHz(peakBin), _waterfall.BandwidthHz, _afcAnchorHz, _afcHold);
        var cursor = r.cursor;
        _afcHold = r.hold;
        if (Math.Abs(cursor - _waterfall.CursorHz) > 0.01) _waterfall.CursorHz = cursor;
    }

    /// <summary>
    /// Strongest mark+space pair near <paramref name="aroundHz"/> on a measured spectrum,
    /// as the frequency of the lower tone, or NaN when there is none.
    /// </summary>
    public static double RttyPairHz(float[] db, double hzPerBin, double aroundHz, double shiftHz, double searchHz)
    {
        if (db.Length == 0 || hzPerBin <= 0 || shiftHz <= 0) return double.NaN;
        // A shift smaller than half a bin rounds to zero bins and would score a bin against
        // itself, so it is refused.
        int shiftBins = (int)Math.Round(shiftHz / hzPerBin); if (shiftBins < 1) return double.NaN;
        int lo = Math.Max(0, (int)Math.Round((aroundHz - searchHz) / hzPerBin));
        // When aroundHz sits so high that hi falls below lo, there is no room for a pair and the
        // result is NaN rather than a guess.
        int hi = Math.Min(db.Length - 1 - shiftBins, (int)Math.Round((aroundHz + searchHz) / hzPerBin));
        if (hi < lo) return double.NaN;
        int best = -1; float bestScore = float.NegativeInfinity;
        for (int m = lo; m <= hi; m++)
        {
            // Each candidate m is scored as the lower tone plus the bin one shift above it, so hi
            // stops shiftBins short of the end to keep m + shiftBins in range. Example: 170 Hz
            // shift at 5.86 Hz per bin is 29 bins.
            float score = db[m] + db[m + shiftBins];
            if (score > bestScore) { bestScore = score; best = m; }
        }
        return best >= 0 ? best * hzPerBin : double.NaN;
    }

    /// <summary>AFC on RTTY: find the tone pair in this frame and move the cursor and receiver towards it.</summary>
    private void UpdateRttyAfc(ShackAssistant.Helpers.Audio.SpectrumAnalyzer sp, float[] db)
    {
        if (_afcAnchorHz <= 0) _afcAnchorHz = _waterfall.CursorHz;
        var rx = _rttyRx?.Demod;
        bool heard = rx != null && rx.HasLevel && rx.SnrDb >= ThresholdDb;
        if (!_chkAfc.Checked || !heard) { _afcHold = 0; return; }
        // The search window is at least 30 Hz, and half the shift when that is wider. A 170 Hz
        // shift gives 85 Hz either side of the anchor's mark.
        double window = Math.Max(30, _rtty.ShiftHz / 2.0);
        double peak = RttyPairHz(db, sp.HzPerBin, MarkFor(_afcAnchorHz), _rtty.ShiftHz, window);
        if (double.IsNaN(peak)) { _afcHold = 0; return; }
        // The pair is reported as its lower tone, so it is converted back to a cursor position
        // before comparing.
        double error = CentreFor(peak) - _waterfall.CursorHz;
        if (Math.Abs(error) < 6) { _afcHold = 0; return; }
        // Same five-check hold as the CW AFC, so a one-frame blip does not retune the receiver.
        if (++_afcHold < 5) return;
        _afcHold = 0;
        double next = Math.Clamp(_waterfall.CursorHz + error * 0.25, _afcAnchorHz - window, _afcAnchorHz + window);
        if (Math.Abs(next - _waterfall.CursorHz) > 0.01)
        {
            _waterfall.CursorHz = next;
            // The receiver is also used by the decode path, so it is retuned under the decoder
            // lock, and skipped when it has gone away in the meantime.
            lock (_decLock) { var r = _rttyRx; if (r == null) return;
                r.Apply(_rtty, MarkFor(next), AfskFlip); }
        }
    }

    /// <summary>
    /// One step of the AFC: the new cursor and the new hold count. The cursor
    /// moves a quarter of the way to the peak once the error has held for five
    /// checks, and stays within half the bandwidth of the anchor.
    /// </summary>
    public static (double cursor, int hold) AfcStep(bool enabled, float squelchSnrDb, float thresholdDb,
        double cursorHz, double peakHz, double bandwidthHz, double anchorHz, int hold)
    {
        if (!enabled) return (cursorHz, 0);
        // Below the threshold the peak is likely noise, so the cursor stays put and the hold count
        // restarts.
        if (squelchSnrDb < thresholdDb) return (cursorHz, 0); // tone lock decides, not line noise
        double half = bandwidthHz / 2.0;
        double error = peakHz - cursorHz;
        if (Math.Abs(error) < 6) return (cursorHz, 0);
        // The hold count makes the AFC ignore a single stray peak: the error must stay 6 Hz or
        // more for five checks in a row before the cursor moves, and any check inside 6 Hz resets
        // it.
        if (++hold < 5) return (cursorHz, hold);
        // A quarter step with a clamp to the anchor stops the cursor from wandering off onto a
        // neighbour. Example: cursor 700, peak 740, bandwidth 100, anchor 700 gives 710, and at
        // most 750 however far the peak is.
        return (Math.Clamp(cursorHz + error * 0.25, anchorHz - half, anchorHz + half), 0);
    }

    /// <summary>
    /// Push the Waterfall settings onto the scroller.
    /// </summary>
    internal void ApplyWaterfallSettings()
    {
        double lo = _settings.GetInt("cw", "wf_min_hz", 100), hi = _settings.GetInt("cw", "wf_max_hz", 3000);
        // A span under 200 Hz, including inverted limits, is rejected and both ends go back to the
        // defaults.
        if (hi - lo < 200) { lo = 100; hi = 3000; } // nonsense in the file: back to the defaults
        _waterfall.MinHz = lo;
        _waterfall.MaxHz = hi;
        _waterfall.CursorHz = Math.Clamp(_waterfall.CursorHz, lo, hi);

        _wfSmoothing = Math.Clamp(_settings.GetInt("cw", "wf_smoothing", 1), 0, 4);
        _wfSmooth = null;

        // Frames per second of the vertical waterfall, as every Nth Tick frame.
        int wfFps = Math.Clamp(_settings.GetInt("cw", "wf_fps", 20), 5, 20);
        // Tick frames are counted against a 20 per second basis. Example: 10 fps draws every 2nd
        // frame.
        _wfEveryNth = Math.Max(1, (int)Math.Round(20.0 / wfFps));

        // Columns per second of the horizontal waterfall.
        _hColsPerSec = ColsPerSecFrom(_settings.GetInt("cw", "wf_cols_per_sec", 100));
        // A running pacer takes the new rate at once, and its step never drops below one sample.
        if (_hPace != null) _hPace.Step = Math.Max(1, _hPace.SampleRate / _hColsPerSec);

        _waterfall.Horizontal = WantHorizontal;

        // The curve band: 3..30 dB.
        _waterfall.CurveDb = Math.Clamp(_settings.GetInt("cw", "wf_curve_db", 11), 3, 30);
        _waterfall.Background = Math.Clamp(_settings.GetInt("cw", "wf_background", 8), 0, 50) / 100f;

        ShowColourRow();
        _waterfall.Invalidate();
    }

    /// <summary>Columns per second from the stored setting: a slow rate up to 70,
    /// then 100, and 200 for the fastest settings.</summary>
    internal static int ColsPerSecFrom(int v) => v <= 70 ? 50 : v < 150 ? 100 : 200;

}
