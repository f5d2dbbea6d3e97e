/*
 * Builds and runs the CW window's extra-decodes sidebar: a CwRxExtraPanel docked to the right,
 * with a splitter and a narrow toggle button. Its open state, width and inner split are stored in
 * the "cw" settings section. BuildRxExtra must run first to create the controls. LoadRxExtra then
 * restores their size, and ApplyRxExtra matches visibility to _cwMode and _rxExtraOpen, creating
 * the multi-lane decoder when the panel opens and disposing it when it closes. Text from the main
 * decoder, the lanes and the skimmer feeds the shared _heard list, and RxExtraTick refreshes the
 * panel at most every 250 ms. The file also holds shared colour, mode and marker tables, label
 * factories, QSO logging and the form-closing cleanup.
 */
using FlashCap;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using ShackAssistant.Helpers;
using ShackAssistant.Helpers.Audio;
using ShackAssistant.Helpers.Audio.Sstv;
using ShackAssistant.Models;
namespace ShackAssistant.Forms;

public sealed partial class CwWindow : Form
{
    // ----------------------------------------------------------------------
    // Integrated RxExtra sidebar - the overflow decodes the lane wall can't show,
    // each one-click tunable.
    // ----------------------------------------------------------------------
    private void BuildRxExtra(Control host)
    {
        _heard.KnownPrefix = _knownPrefix;
        // Returns the rig's dial frequency only when the rig state's first item is true. It
        // returns 0 when the callback is null, reports false or throws, so a rig fault never
        // escapes into the heard list.
        _heard.DialHz = () =>
        {
            try
            {
                var state = _rigState?.Invoke();
                return state.HasValue && state.Value.Item1 ? state.Value.Item2 : 0L;
            }
            catch
            {
                return 0L;
            }
        };
        // Starts hidden. ApplyRxExtra alone decides when the panel is shown.
        _rxExtra = new CwRxExtraPanel(_heard)
        {
            Dock = DockStyle.Right,
            Width = 380,
            Visible = false
        };
        _rxExtra.Status = HeardStatusFor;
        _rxExtra.ConfirmedOnly = _settings.GetBool("cw", "heard_confirmed_only", true);
        // The stored minutes are clamped to 1..1440, so a saved 0 becomes 1 minute and 5000
        // becomes 1440 (one day).
        _rxExtra.MaxAge = TimeSpan.FromMinutes(Math.Clamp(_settings.GetInt("cw", "heard_minutes", 30), 1, 1440));
        _rxExtra.CallPicked += (call) => TakeCallsign(call);
        // Moves the cursor and starts a new line before replaying history at the new tone. The AFC
        // anchor and last-click frequency are reset so later tracking starts from the picked tone.
        _rxExtra.TuneTo += (hz) =>
        {
            _waterfall.CursorHz = hz;
            StartNewLine();
            ReplayHistory(hz);
            _afcAnchorHz = hz;
            _lastClickHz = hz;
            SetStatus($"Tuned to {hz:0} Hz");
        };
        // Updates the running lanes, if any, then rewrites the persisted comma list of
        // switched-off lane kinds. The list is rebuilt from the stored settings each time.
        _rxExtra.LaneToggled += (kind, on) =>
        {
            _lanes?.SetOn(kind, on);
            HashSet<string> off = LanesOff();
            if (on)
                off.Remove(kind.ToString());
            else
                off.Add(kind.ToString());
            _settings.Set("cw", "lanes_off", string.Join(",", off));
            _settings.Save();
        };
        _rxExtra.UseSettings += (lane) =>
        {
            // Narrow and wide lanes copy their bandwidth into the filter trackbar, rounded and
            // clamped to the trackbar's range. Squelch lanes copy their threshold to the meter
            // instead, and other lane kinds change nothing but the status text.
            if (lane.Kind is CwLanes.Kind.Narrow or CwLanes.Kind.Wide)
            {
                _tbBandwidth.Value = (int)Math.Clamp(Math.Round(lane.BandwidthHz), _tbBandwidth.Minimum, _tbBandwidth.Maximum);
            }
            else if (lane.Kind is CwLanes.Kind.LowSquelch or CwLanes.Kind.HighSquelch)
            {
                _meter.Threshold = (float)Math.Round(lane.ThresholdDb);
            }
            SetStatus($"Tuned decoder: filter {_waterfall.BandwidthHz:0} Hz, squelch {_meter.Threshold:0} dB (from {lane.Name})");
        };
        _rxExtra.ConfirmedOnlyChanged += (on) =>
        {
            _settings.Set("cw", "heard_confirmed_only", on);
            _settings.Save();
        };
        _rxExtra.CallsOnly = _settings.GetBool("cw", "lanes_calls_only", false);
        _rxExtra.CallsOnlyChanged += (on) =>
        {
            _settings.Set("cw", "lanes_calls_only", on);
            _settings.Save();
        };
        _rxExtra.SplitMoved += () => _settings.Set("cw", "rx_extra_split", _rxExtra.SplitLogical);
        _rxExtraSplitter = new Splitter
        {
            Dock = DockStyle.Right,
            Width = 4,
            MinExtra = 120,
            MinSize = 200,
            Visible = false
        };
        // The width is stored in 96-dpi logical units, so a 570 px panel at 144 dpi is saved as
        // 380.
        _rxExtraSplitter.SplitterMoved += (s, e) =>
            _settings.Set("cw", "rx_extra_width", (int)Math.Round(_rxExtra.Width * 96d / DeviceDpi));
        _rxExtraToggle = new Button
        {
            Dock = DockStyle.Right,
            Width = 16,
            FlatStyle = FlatStyle.Flat,
            TabStop = false,
            Text = "◂",
            Font = new Font(Font.FontFamily, 9f, FontStyle.Bold),
            Padding = Padding.Empty,
            Margin = Padding.Empty,
            BackColor = SystemColors.Control,
            ForeColor = SystemColors.ControlText,
            Cursor = Cursors.Hand
        };
        _rxExtraToggle.FlatAppearance.BorderSize = 1;
        _rxExtraToggle.FlatAppearance.BorderColor = SystemColors.ControlDark;
        // Flips the open flag and saves it immediately, then lets ApplyRxExtra show or hide the
        // panel and start or stop the lanes.
        _rxExtraToggle.Click += (s, e) =>
        {
            _rxExtraOpen = !_rxExtraOpen;
            _settings.Set("cw", "rx_extra_open", _rxExtraOpen);
            _settings.Save();
            ApplyRxExtra();
        };
        ShackAssistant.Helpers.ToolTipExtensions.Tip(_tips, _rxExtraToggle, "Extra decodes and heard callsigns. Click to show or hide.");
        // The add order sets the docking order of these three right-docked controls, which keeps
        // the splitter beside the panel it resizes.
        host.Controls.Add(_rxExtraToggle);
        host.Controls.Add(_rxExtraSplitter);
        host.Controls.Add(_rxExtra);
        // Only reads the flag here. LoadRxExtra applies it through ApplyRxExtra.
        _rxExtraOpen = _settings.GetBool("cw", "rx_extra_open", false);
    }

    private void LoadRxExtra()
    {
        // The saved logical width is clamped to 200..1200, then scaled to device pixels.
        int width = Math.Clamp(_settings.GetInt("cw", "rx_extra_width", 380), 200, 1200);
        _rxExtra.Width = LogicalToDeviceUnits(width);
        // A value of 0 means no saved split, so ApplyRxExtra derives one from the lanes height.
        // After it is applied, the value is set to -1.
        _rxExtraSplitWanted = _settings.GetInt("cw", "rx_extra_split", 0);
        ApplyRxExtra();
    }

    private HashSet<string> LanesOff()
    {
        return _settings.Get("cw", "lanes_off", "")
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .ToHashSet();
    }

    private void ApplyRxExtra()
    {
        if (_rxExtra == null)
            return;
        // The panel opens only in CW mode. In any other mode, the toggle is hidden as well.
        bool open = _cwMode && _rxExtraOpen;
        _rxExtraToggle.Visible = _cwMode;
        _rxExtraToggle.Text = open ? "▸" : "◂";
        // Assumes 800 px of room when there is no split container.
        int room = _split == null ? 800 : _split.Panel1.ClientSize.Width;
        // Leaves 160 logical px for the rest of the window, but never goes below 200. At 96 dpi, a
        // room of 500 gives 340 and a room of 300 gives 200.
        int maxWidth = Math.Max(LogicalToDeviceUnits(200), room - LogicalToDeviceUnits(160));
        if (_rxExtra.Width > maxWidth)
            _rxExtra.Width = maxWidth;
        _rxExtra.Visible = _rxExtraSplitter.Visible = open;
        // The split is applied only once, and only after the panel is open and has real height.
        if (open && _rxExtraSplitWanted >= 0 && _rxExtra.Height > 0)
        {
            // Caps the lanes height so that at least 110 logical px remain below it, then converts
            // to logical units with a floor of 40. A 400 px panel at 96 dpi with LanesHeight 350
            // gives min(350, 290) = 290.
            int lanesHeight = Math.Min(_rxExtra.LanesHeight, _rxExtra.Height - LogicalToDeviceUnits(110));
            _rxExtra.SplitLogical = _rxExtraSplitWanted > 0
                ? _rxExtraSplitWanted
                : Math.Max(40, (int)Math.Round(lanesHeight * 96d / DeviceDpi));
            _rxExtraSplitWanted = -1;
        }
        // The lanes are created on the first open. Stored kind names that fail to parse are
        // skipped.
        if (open && _lanes == null)
        {
            CwLanes lanes = new(true);
            foreach (string name in LanesOff())
            {
                if (Enum.TryParse(name, out CwLanes.Kind kind))
                    lanes.SetOn(kind, false);
            }
            lanes.Follow(_waterfall.CursorHz, _waterfall.BandwidthHz, ThresholdDb);
            lanes.Printed = (lane, text, tone, wpm) => _heard.Add(lane, text, tone, wpm);
            lanes.ReplayRead = (lane, text, tone, wpm) => _heard.Snapshot(lane, text, tone, wpm);
            SpectrumAnalyzer spectrum = _spectrum;
            // Seeds the lanes with recent audio unless a send is in progress. It uses up to 10 s,
            // and skips seeding below half a second. At 48000 Hz that is at most 480000 samples
            // and at least 24000.
            if (spectrum != null && Sending?.IsSending != true)
            {
                int samples = Math.Min(spectrum.Available, spectrum.SampleRate * 10);
                if (samples >= spectrum.SampleRate / 2)
                    lanes.Retune(_waterfall.CursorHz, spectrum.Recent(samples), spectrum.SampleRate);
            }
            // The field is assigned only after setup, so RxExtraTick and WireHeard see a fully
            // configured instance.
            _lanes = lanes;
            _rxExtra.Lanes = lanes;
        }
        else if (!open && _lanes != null)
        {
            StopLanes();
        }
        if (open)
            _rxExtra.RefreshNow();
    }

    private void StopLanes()
    {
        // The field and the panel reference are cleared before disposal, so calls through _lanes?.
        // skip the instance being torn down.
        CwLanes? lanes = _lanes;
        _lanes = null;
        if (_rxExtra != null)
            _rxExtra.Lanes = null;
        if (lanes != null)
        {
            if (lanes.Dropped > 0)
                AppLogger.App.Info($"CW lanes: {lanes.Dropped} block(s) dropped - the machine could not keep up");
            lanes.Dispose();
        }
    }

    private void WireHeard(CwDecoder decoder)
    {
        // Main-decoder text is ignored outside CW mode. Otherwise it goes to the heard list under
        // "Main" and to the lanes with the steady WPM.
        decoder.TextDecoded += (text) =>
        {
            if (!_cwMode)
                return;
            _heard.Add("Main", text, decoder.ToneHz, decoder.SteadyWpm);
            _lanes?.AddMain(text, decoder.SteadyWpm);
        };
    }

    private void RxExtraRetune(double hz, float[] history, int rate)
    {
        // Breaks the "Main" heard entry before the lanes retune on the same audio history.
        _heard.Break("Main");
        _lanes?.Retune(hz, history, rate);
    }

    private void RxExtraTick()
    {
        if (_rxExtra == null || !_cwMode)
            return;
        DateTime now = DateTime.UtcNow;
        // Throttles this tick to one run per 250 ms. Skimmer stations are snapshotted at most
        // every 2 s.
        if ((now - _rxExtraTickAt).TotalMilliseconds < 250d)
            return;
        _rxExtraTickAt = now;
        _lanes?.Follow(_waterfall.CursorHz, _waterfall.BandwidthHz, ThresholdDb);
        if (_skimmer != null && (now - _skimHeardAt).TotalSeconds >= 2d)
        {
            _skimHeardAt = now;
            foreach (CwSkimmer.Slot slot in _skimmer.Stations())
            {
                if (slot.Shown && slot.Text.Length > 0)
                    _heard.Snapshot($"Skimmer@{Math.Round(slot.Hz)}", slot.Text, slot.Hz, slot.Wpm);
            }
        }
        if (_rxExtra.Visible)
            _rxExtra.RefreshNow();
    }

    private CwHeardStatus? HeardStatusFor(string call)
    {
        // Combines the lookup result with a contest dupe check. Band falls back from the band box
        // to the rig's band info, and mode falls back to the quick log's default. An exception
        // from DupeFor counts as not a dupe.
        var found = HeardLookup?.Invoke(call);
        bool dupe = false;
        if (ContestOn && _contest != null)
        {
            string band = _qBand.Text.Trim();
            if (band.Length == 0)
                band = _bandInfo?.Invoke().Item1 ?? "";
            string mode = _qMode.Text.Trim();
            if (mode.Length == 0)
                mode = _quickLog.DefaultMode;
            try
            {
                dupe = _contest.DupeFor(call, band, mode).Item1 == ContestState.Dupe.Yes;
            }
            catch
            {
            }
        }
        if (!found.HasValue && !dupe)
            return null;
        // When only the dupe check hit, the lookup fields are filled with empty and false
        // placeholders.
        var heard = found ?? ("", "", false, false, false);
        return new CwHeardStatus(heard.Item1, heard.Item2, heard.Item3, heard.Item4, heard.Item5, dupe);
    }

    private void SaveRxExtra()
    {
        if (_rxExtra == null)
            return;
        _settings.Set("cw", "rx_extra_open", _rxExtraOpen);
        // Width and split are recorded only while the panel is visible, so a hidden panel keeps
        // its last values. This method does not call Save().
        if (_rxExtra.Visible)
        {
            _settings.Set("cw", "rx_extra_width", (int)Math.Round(_rxExtra.Width * 96d / DeviceDpi));
            _settings.Set("cw", "rx_extra_split", _rxExtra.SplitLogical);
        }
    }

    private static readonly object _chatLogLock = new();
    private static readonly Color MacroGround = Color.FromArgb(206, 206, 206);
    private static readonly Color RxGreen = Color.FromArgb(120, 200, 120);
    private static readonly Color TxRed = Color.FromArgb(210, 60, 60);
    private static readonly int[] WfSpeeds = [50, 100, 200];
    /// <summary>
    /// Matched case-insensitively.
    /// </summary>
    private static readonly HashSet<string> GlueWords = new(StringComparer.OrdinalIgnoreCase)
    {
        "DE", "CQ", "K", "KN", "BK", "AR", "SK", "TU", "R", "QRZ", "UP", "PSE", "TEST", "ES", "UR", "RST",
        "OP", "QTH", "NR", "NAME", "TNX", "TKS", "GM", "GA", "GE", "73", "5NN"
    };
    private static readonly Color ToggleOn = Color.FromArgb(150, 220, 150);
    private static readonly Color ToggleOver = Color.FromArgb(128, 205, 128);
    private static readonly Color ToggleDown = Color.FromArgb(110, 190, 110);
    private static readonly ModeChoice[] ModeChoices =
    [
        new ModeChoice(KeyMode.Cw, "CW", ModeFamily.Cw, false, "CW", "CW", "cw"),
        new ModeChoice(KeyMode.CwAfsk, "CW-AFSK", ModeFamily.Cw, true, "CW", "CW", "cw"),
        new ModeChoice(KeyMode.Rtty, "RTTY", ModeFamily.Rtty, false, "RTTY", "RTTY", "rtty"),
        new ModeChoice(KeyMode.RttyAfsk, "RTTY-AFSK", ModeFamily.Rtty, true, "RTTY", "RTTY", "rtty"),
        new ModeChoice(KeyMode.Sstv, "SSTV", ModeFamily.Sstv, true, "SSTV", "SSTV", "sstv"),
        new ModeChoice(KeyMode.KgStv, "KG-STV", ModeFamily.Sstv, true, "SSTV", "SSTV", "sstv"),
        new ModeChoice(KeyMode.Bleeps, "Bleeps (experimental)", ModeFamily.Bleeps, true, "BLEEPS", "Chat", "bleeps")
    ];

    private static readonly ValueTuple<double, Color, string>[] SstvMarkers = new ValueTuple<double, Color, string>[4] { new ValueTuple<double, Color, string>(1200.0, Color.FromArgb(255, 140, 0), "SYNC"), new ValueTuple<double, Color, string>(1500.0, Color.FromArgb(150, 150, 150), "BLACK"), new ValueTuple<double, Color, string>(1900.0, Color.FromArgb(0, 190, 255), "VIS"), new ValueTuple<double, Color, string>(2300.0, Color.FromArgb(235, 235, 235), "WHITE") };

    private static readonly ValueTuple<double, Color, string>[] MskMarkers = new ValueTuple<double, Color, string>[2] { new ValueTuple<double, Color, string>(1200.0, Color.FromArgb(255, 140, 0), "MSK 0"), new ValueTuple<double, Color, string>(1800.0, Color.FromArgb(0, 190, 255), "MSK 1") };

    private static readonly ValueTuple<double, Color, string>[] FourLevelMarkers = new ValueTuple<double, Color, string>[4] { new ValueTuple<double, Color, string>(1200.0, Color.FromArgb(255, 140, 0), "00"), new ValueTuple<double, Color, string>(1400.0, Color.FromArgb(255, 220, 60), "01"), new ValueTuple<double, Color, string>(1600.0, Color.FromArgb(120, 230, 120), "10"), new ValueTuple<double, Color, string>(1800.0, Color.FromArgb(0, 190, 255), "11") };

    private static readonly double[] IdChecks = new double[5] { 2.5, 4.0, 5.5, 7.0, 8.0 };

    private bool RxLogOn()
    {
        // The receive log applies only in text mode. It reads the "rtty" or "cw" section with a
        // default of true.
        if (_textMode)
            return _settings.GetBool(_rttyMode ? "rtty" : "cw", "rx_log", true);
        return false;
    }

    private void OnUiTick(object s, EventArgs e)
    {
        Tick();
    }

    private void OnFeedTick(object s, EventArgs e)
    {
        FeedColumns();
    }

    private void OnClosingCleanup(object s, FormClosingEventArgs e)
    {
        _txActive = false;
        _sstvTx.Stop();
        _bleepsTx.Stop();
        StopBleepsRx();
        _tune?.Dispose();
        _keyer?.Dispose();
        _rttyKeyer?.Dispose();
        _pttCw.Release();
        _pttRtty.Release();
        _pttSstv?.Release();
        _pttBleeps?.Release();
        KeyProfileBook.RigChanging -= OnRigChanging;
        KeyProfileBook.RigFollowed -= OnRigFollowed;
        // Delegate equality compares target and method, so a new Func over this instance's
        // TransmitBusy matches the stored one. The hook is cleared only if this window set it.
        if (KeyProfileBook.KeyMasterBusy == new Func<bool>(TransmitBusy))
            KeyProfileBook.KeyMasterBusy = null;
        // Settings are saved before capture, timers and lanes stop.
        SaveSettings();
        StopCapture();
        _ui.Stop();
        _wfClock.Stop();
        StopLanes();
        StopSstvRec();
        _wavCts?.Cancel();
        _rxLog.Dispose();
    }

    internal static Label MakeLabel(string text, int x, int w, System.Drawing.Font? font = null)
    {
        // Sits at a fixed y of 4 and height LabH. The default font is 9 pt Arial.
        Label l3 = new()
        {
            Text = text,
            Location = new Point(x, 4),
            Width = w,
            Height = LabH,
            AutoSize = false,
            TextAlign = ContentAlignment.MiddleLeft,
            Font = font ?? new System.Drawing.Font("Arial", 9f)
        };
        return l3;
    }

    internal static Label MakeCenteredLabel(string text, bool bold = false)
    {
        Label l3 = new()
        {
            Text = text,
            AutoSize = false,
            TextAlign = ContentAlignment.MiddleCenter,
            Font = new Font("Arial", 9f)
        };
        if (bold)
        {
            // Bold replaces the regular font already assigned.
            l3.Font = new Font("Arial", 9f, FontStyle.Bold);
        }
        return l3;
    }

    /// <summary>Sends the entry through the contest checks and the logger; returns problem text or null.</summary>
    private string? LogEntry(CwLogEntry entry)
    {
        // A contest problem returns early, so nothing is logged.
        string? text = ContestEntryProblem(entry);
        if (text != null)
        {
            return text;
        }
        string? name = _contest?.Name;
        if (name != null && name.Length > 0)
        {
            entry = entry with
            {
                Contest = name
            };
        }
        // While a contest is on, the quick log's named values are attached. The received exchange
        // is added under the field name from MainRcvFeeds when that name is non-empty.
        if (_contest?.On ?? false)
        {
            List<(string field, string value)> list = _quickLog.NamedValues;
            string text2 = ContestState.MainRcvFeeds(_contest.Current);
            if (text2.Length > 0)
                list.Add((text2, _quickLog.ExchRcvdBox.Text.Trim()));
            if (list.Count > 0)
            {
                entry = entry with
                {
                    Named = list
                };
            }
        }
        // A null result means the entry was logged. Contest state then updates and the panel
        // forgets its remembered statuses so the call markings refresh.
        string? result = _logQso(entry);
        if (result == null)
        {
            OnContestLogged();
            _rxExtra?.ForgetStatus();
        }
        return result;
    }

    internal static string ReportOf(string w)
    {
        // Takes the report part of the trimmed, upper-cased word. When that part is empty, it
        // falls back to CwReport.FromCut on the raw word.
        string report = CwCallsign.SplitOnReport(w.Trim().ToUpperInvariant()).Item2;
        if (report.Length <= 0)
            return CwReport.FromCut(w);
        return report;
    }

    private double? RecordedSeconds()
    {
        // Reads the recorder's seconds under _recLock. Returns null when no recording exists.
        lock (_recLock)
            return _sstvRec?.Seconds;
    }

    private void HeardAdd(string lane, string text, double tone, double wpm)
    {
        _heard.Add(lane, text, tone, wpm);
    }

    private void HeardSnapshot(string lane, string text, double tone, double wpm)
    {
        _heard.Snapshot(lane, text, tone, wpm);
    }

    private sealed record OwnSent(long Id, string Text, double Hz, DateTime Utc, double Seconds);
    private sealed record PendingPing(string Call, DateTime Utc);
    internal sealed partial class PingAnswerDialog : Form
    {
        private readonly System.Windows.Forms.Timer _tick;

        private readonly Label _count;

        private int _left;

        /// <summary>
        /// Settable only inside the dialog.
        /// </summary>
        public bool ByTimer
        {
            get;
            private set;
        }
    }
}
