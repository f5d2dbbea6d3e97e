/*
 * Handles the window's receive-side extras: saving buffered audio as a WAV file with a text note,
 * building and laying out the skimmer page, starting and stopping the skimmer as its tab comes and
 * goes, and keeping the two noise-floor bars in step. Controls on the skimmer bar write each
 * change straight to the settings store. The count box then restarts the skimmer, the filter bar
 * retunes it in place, and the callsign box only repaints the panel. LoadSettings restores
 * everything in a set order, because some steps read values that earlier steps put back.
 * SaveSettings writes the current state back when the window closes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Windows.Forms;
using ShackAssistant.Helpers;
using ShackAssistant.Helpers.Audio;

namespace ShackAssistant.Forms
{
    public sealed partial class CwWindow : Form
    {
        /// <summary>Saves the audio still held for the waterfall as a WAV file, with a
        /// text note of the receive settings beside it.</summary>
        private void SaveReceivedAudio()
        {
            var spec = _spectrum;
            // At least one second of audio is required, since Available is compared with
            // SampleRate: at 48000 Hz, anything under 48000 samples reports nothing recorded.
            if (spec is null || spec.Available < spec.SampleRate)
            {
                SetStatus("Nothing recorded yet");
                return;
            }
            // Reads every sample still available, so the length of the file is whatever the buffer
            // holds at this point.
            float[] audio = spec.Recent(spec.Available);
            int rate = spec.SampleRate;
            string folder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "ShackAssistant", "audio");
            // A folder that cannot be created is only logged, and the dialog still opens.
            try
            {
                Directory.CreateDirectory(folder);
            }
            catch (Exception ex)
            {
                AppLogger.App.Exception("Save received audio: folder", ex);
            }
            // The stamp makes the suggested file name change every second.
            string stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");

            using var dlg = new SaveFileDialog
            {
                Title = "Save received audio",
                Filter = "WAV audio (*.wav)|*.wav",
                InitialDirectory = folder,
                FileName = "rx_" + stamp + ".wav",
                OverwritePrompt = true,
            };
            if (dlg.ShowDialog(this) != DialogResult.OK) return;

            // For example, 480000 samples at 48000 Hz gives 10.0 s, which is shown in the note,
            // the status line and the log.
            double seconds = (double)audio.Length / rate;
            try
            {
                // The WAV is written first; if it throws, no note is written and the warning box
                // is shown instead.
                WavFile.Write(dlg.FileName, audio, rate);

                // In RTTY mode the cursor is the centre, so the note gives the mark tone from
                // MarkFor and the space tone as mark plus the shift.
                string tones = _rttyMode
                    ? $"Tones      {MarkFor(_waterfall.CursorHz):0} / {MarkFor(_waterfall.CursorHz) + _rtty.ShiftHz:0} Hz" +
                      $"  (centre {_waterfall.CursorHz:0}, shift {_rtty.ShiftHz:0})"
                    : $"Tone       {_waterfall.CursorHz:0} Hz";
                // An SNR at or below -90 is treated as no reading at all.
                string signal = _lastSnrDb > -90
                    ? $"{_lastSnrDb:0} dB above the noise floor at the time of saving"
                    : "not measured";
                // A missing decoder, a missing speed or a speed of zero all give "not tracked".
                string speed = _decoder?.SteadyWpm is double wpm && wpm > 0
                    ? $"{wpm:0} WPM as tracked"
                    : "not tracked";
                string[] notes =
                {
                    "ShackAssistant v1.0.455 — received audio",
                    $"Saved      {DateTime.Now:yyyy-MM-dd HH:mm:ss} local",
                    $"Length     {seconds:0.0} s at {rate} Hz, mono",
                    "",
                    tones,
                    $"Bandwidth  {_waterfall.BandwidthHz:0} Hz",
                    $"Squelch    {ThresholdDb:0} dB above the noise floor",
                    "Signal     " + signal,
                    "Speed      " + speed,
                    "AFC        " + (_chkAfc.Checked ? "on" : "off"),
                    "",
                    "The audio is the raw sound card input, before the filter.",
                };
                // The note takes the WAV's name with a .txt extension, so saving over an existing
                // WAV overwrites its note without a second prompt.
                File.WriteAllText(Path.ChangeExtension(dlg.FileName, ".txt"),
                    string.Join(Environment.NewLine, notes) + Environment.NewLine);

                SetStatus($"Saved {seconds:0.0} s to {Path.GetFileName(dlg.FileName)}");
                AppLogger.App.Info($"Received audio saved: {dlg.FileName} " + $"({seconds:0.0} s, {rate} Hz)");
            }
            catch (Exception ex)
            {
                AppLogger.App.Exception("Save received audio", ex);
                MessageBox.Show(this, "Could not write the file:" + Environment.NewLine + ex.Message, Text,
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>The skimmer page: a settings bar over the panel of followed stations.</summary>
        private Panel BuildSkimmerPage()
        {
            var page = new Panel { Dock = DockStyle.Fill };
            var bar = new Panel { Dock = DockStyle.Top, Height = RowH, BackColor = SystemColors.Control };
            // Kept in a field so LayoutSkimmerBar can resize the bar and its controls later.
            _skimBar = bar;

            bar.Controls.Add(new Label
            {
                Text = "Stations:", Location = new Point(8, 4), Width = 58, Height = LabH, AutoSize = false,
                TextAlign = ContentAlignment.MiddleLeft, Font = new Font("Arial", 9f),
            });
            // The stored count is clamped to 4–40 before it is assigned, because a NumericUpDown
            // throws on a Value outside its range.
            var maxUpDown = new NumericUpDown
            {
                Location = new Point(68, 2), Size = new Size(52, 22), Minimum = 4, Maximum = 40,
                Value = Math.Clamp(_settings.GetInt("cw", "skim_max", 28), 4, 40),
            };
            // The count is fixed when a skimmer is built, so a change restarts it, but only while
            // its tab is showing; otherwise StartSkimmer reads the new value the next time the tab
            // opens.
            maxUpDown.ValueChanged += (_, _) =>
            {
                _settings.Set("cw", "skim_max", (int)maxUpDown.Value);
                _settings.Save();
                if (_view.SelectedTab == _pgSkimmer)
                {
                    StopSkimmer();
                    StartSkimmer();
                }
            };
            bar.Controls.Add(maxUpDown);
            _tips.Tip(maxUpDown, "How many signals may be followed at once. Each one costs about a third of a percent of a processor core.");

            AddDivider(bar, 130, 4);
            bar.Controls.Add(new Label
            {
                Text = "Filter:", Location = new Point(138, 4), Width = 40, Height = LabH, AutoSize = false,
                TextAlign = ContentAlignment.MiddleLeft, Font = new Font("Arial", 9f),
            });
            // The filter width runs from 40 to 300 Hz, with 70 Hz as the default, and is clamped
            // the same way as the count.
            var bw = new TrackBar
            {
                AutoSize = false, Location = new Point(180, 2), Size = new Size(90, 22),
                Minimum = 40, Maximum = 300, TickStyle = TickStyle.None, SmallChange = 10, LargeChange = 25,
                Value = Math.Clamp(_settings.GetInt("cw", "skim_bw_hz", 70), 40, 300),
            };
            var bwLabel = new Label
            {
                Location = new Point(274, 4), Width = 52, Height = LabH, AutoSize = false,
                TextAlign = ContentAlignment.MiddleLeft, Font = new Font("Arial", 9f), Text = $"{bw.Value} Hz",
            };
            bw.ValueChanged += (_, _) =>
            {
                bwLabel.Text = $"{bw.Value} Hz";
                _settings.Set("cw", "skim_bw_hz", bw.Value);
                _settings.Save();
                // Unlike the count, a new width is applied to the running skimmer without a
                // restart; nothing happens while the skimmer is stopped.
                _skimmer?.Retune(bw.Value, ThresholdDb);
            };
            bar.Controls.Add(bw);
            bar.Controls.Add(bwLabel);

            AddDivider(bar, 334, 4);
            var callsOnly = new CheckBox
            {
                Text = "Callsign only", Location = new Point(342, 4), AutoSize = true, Font = new Font("Arial", 9f),
                Checked = _settings.GetBool("cw", "skim_calls_only", false),
            };
            // Only the panel's display changes here; the skimmer keeps following every station
            // whether or not its callsign has been read.
            callsOnly.CheckedChanged += (_, _) =>
            {
                _settings.Set("cw", "skim_calls_only", callsOnly.Checked);
                _settings.Save();
                _skimPanel.CallsOnly = callsOnly.Checked;
                _skimPanel.Invalidate();
            };
            bar.Controls.Add(callsOnly);
            _tips.Tip(callsOnly, "Show only the stations whose callsign has been read. A callsign is the sharpest test of " +
                "whether anything is really there — noise does not produce a real prefix, shaped like a callsign, twice. " +
                "It also hides a station you have only just tuned into, before it has identified.");

            AddDivider(bar, 458, 4);
            _lblSkimFloor = new Label
            {
                Location = new Point(466, 4), Width = 68, Height = LabH, AutoSize = false,
                TextAlign = ContentAlignment.MiddleLeft, Font = new Font("Arial", 9f), Text = "Noise +10",
            };
            bar.Controls.Add(_lblSkimFloor);
            // Takes its range and value from the waterfall bar's _tbFloor, so that bar must
            // already exist when this page is built.
            _tbSkimFloor = new TrackBar
            {
                AutoSize = false, Location = new Point(538, 2), Size = new Size(58, 22),
                Minimum = _tbFloor.Minimum, Maximum = _tbFloor.Maximum, TickStyle = TickStyle.None,
                SmallChange = 1, LargeChange = 5, Value = _tbFloor.Value,
            };
            // Goes through SetFloorDb so that both floor bars and the stored value move together.
            _tbSkimFloor.ValueChanged += (_, _) => SetFloorDb(_tbSkimFloor.Value);
            bar.Controls.Add(_tbSkimFloor);
            _tips.Tip(_tbSkimFloor, "How far above the measured noise the colours start, in decibels. High keeps the " +
                "background black and shows only real signals; wind it down and the noise itself comes up, so a weak " +
                "station buried in it becomes visible. The same setting as on the waterfall bar.");

            _skimPanel = new CwSkimmerPanel { Dock = DockStyle.Fill, BorderStyle = BorderStyle.Fixed3D };
            _skimPanel.CallsOnly = callsOnly.Checked;
            // Clicking a station moves the receive cursor to its tone, switches to the first tab,
            // starts a new line, replays the history at that frequency and moves the AFC anchor
            // there.
            _skimPanel.StationClicked += hz =>
            {
                _waterfall.CursorHz = hz;
                _view.SelectedIndex = 0;
                StartNewLine();
                ReplayHistory(hz);
                _afcAnchorHz = hz;
                SetStatus($"Tuned to {hz:0} Hz");
            };
            // Dropping a station tells the running skimmer to stop following that frequency;
            // nothing happens while the skimmer is stopped.
            _skimPanel.StationDropped += hz => _skimmer?.Drop(hz);

            var host = new Panel { Dock = DockStyle.Fill, Padding = new Padding(4, 2, 4, 4) };
            host.Controls.Add(_skimPanel);
            // The bar is added last so it is docked first and takes the top edge, and the host
            // then fills what is left; in the other order, the filled host would lie under the
            // bar.
            page.Controls.Add(host);
            page.Controls.Add(bar);
            return page;
        }

        /// <summary>Sizes the skimmer bar to its tallest control and centres the rest on it.</summary>
        private void LayoutSkimmerBar()
        {
            // Nothing is laid out until BuildSkimmerPage has filled the bar.
            if (_skimBar is null || _skimBar.Controls.Count == 0) return;

            // Only undocked controls count; their heights are already in device pixels, so the
            // logical constants below are scaled to match.
            int tallest = 0;
            foreach (Control c in _skimBar.Controls)
                if (c.Dock == DockStyle.None)
                    tallest = Math.Max(tallest, c.Height);

            // For example, at 150% scaling with a tallest control of 33 px, the bar becomes 33 + 6
            // = 39 px, unless the scaled RowH is larger.
            _skimBar.Height = Math.Max(LogicalToDeviceUnits(RowH), tallest + LogicalToDeviceUnits(4));
            foreach (Control c in _skimBar.Controls)
            {
                if (c.Dock != DockStyle.None) continue;
                // Undocked panels are stretched to the bar height less 8 logical pixels, which
                // leaves 4 above and 4 below.
                if (c is Panel) c.Height = _skimBar.Height - LogicalToDeviceUnits(8);
                // Centres each control: a 33 px control in a 39 px bar gets Top = 3.
                c.Top = (_skimBar.Height - c.Height) / 2;
            }
        }

        /// <summary>On the skimmer tab the waterfall fills the window and the CW-only
        /// controls are hidden; the skimmer runs only while its tab is shown.</summary>
        private void ApplySkimmerTab()
        {
            bool skim = _view.SelectedTab == _pgSkimmer;
            // A filled waterfall means the skimmer layout is already applied, so repeated calls
            // neither reflow the window nor touch the skimmer.
            if (skim == (_wfHost.Dock == DockStyle.Fill)) return;

            // Suspending layout lets the hidden controls and the new dock style reflow the window
            // once.
            SuspendLayout();
            foreach (Control c in _cwOnly)
                c.Visible = !skim;
            _wfHost.Dock = skim ? DockStyle.Fill : DockStyle.Bottom;
            ResumeLayout(true);

            if (skim)
            {
                StartSkimmer();
            }
            else
            {
                // Going back to bottom docking needs the waterfall height applied again.
                ApplyWaterfallHeight();
                StopSkimmer();
            }
        }

        private void StartSkimmer()
        {
            // A second call while the skimmer runs does nothing, which is why the count box stops
            // it before starting it again.
            if (_skimmer is not null) return;
            // These are the same defaults and clamps as the bar controls, so a skimmer started
            // before either control is touched matches what they show.
            int max = Math.Clamp(_settings.GetInt("cw", "skim_max", 28), 4, 40);
            double bw = Math.Clamp(_settings.GetInt("cw", "skim_bw_hz", 70), 40, 300);
            _skimmer = new CwSkimmer(max, bw, ThresholdDb) { KnownPrefix = _knownPrefix };
            _bandWatch = new CwSkimmer.BandWatch();
            // The panel is sized and ranged to the new skimmer and the waterfall's span, and
            // emptied of the previous session's stations.
            _skimPanel.Capacity = max;
            _skimPanel.MinHz = _waterfall.MinHz;
            _skimPanel.MaxHz = _waterfall.MaxHz;
            _skimPanel.Clear();
            // MinValue compares as earlier than any real time.
            _skimDueAt = DateTime.MinValue;
            SetStatus($"Skimmer on: up to {max} signals at once");
        }

        private void StopSkimmer()
        {
            // Disposing and clearing the field lets StartSkimmer's null check build a fresh
            // skimmer; the band watch is dropped along with it.
            _skimmer?.Dispose();
            _skimmer = null;
            _bandWatch = null;
        }

        /// <summary>Sets the colour floor on both the waterfall bar and the skimmer bar.</summary>
        private void SetFloorDb(int db)
        {
            // Setting _tbSkimFloor.Value raises its ValueChanged, which calls back into this
            // method; the flag stops that nested call.
            if (_syncingFloor) return;
            _syncingFloor = true;
            try
            {
                // The waterfall bar's range also bounds the skimmer bar, since that bar copies it.
                db = Math.Clamp(db, _tbFloor.Minimum, _tbFloor.Maximum);
                _tbFloor.Value = db;
                // The format writes 10 as "Noise +10", -5 as "Noise -5" and 0 as "Noise 0".
                _lblFloor.Text = $"Noise {db:+0;-0;0}";
                // The skimmer's floor controls are null until BuildSkimmerPage has run.
                if (_tbSkimFloor is not null) _tbSkimFloor.Value = db;
                if (_lblSkimFloor is not null) _lblSkimFloor.Text = $"Noise {db:+0;-0;0}";
                _settings.Set("cw", "floor_db", db);
                _settings.Save();
            }
            finally { _syncingFloor = false; }
        }

        private void UpdateContrastEnabled()
        {
            // The contrast bar is only usable while automatic contrast is off.
            bool manual = !_chkAutoContrast.Checked;
            _tbContrast.Enabled = manual;
            _lblContrast.Enabled = manual;
        }

        /// <summary>
        /// Shows the squelch and the signal arriving now, and warns when the squelch
        /// is keeping the strongest signal from being decoded.
        /// </summary>
        private void UpdateThresholdLabel()
        {
            // The bracketed reading is left out while the SNR is at or below -90.
            string snr = _lastSnrDb > -90 ? $"  ({_lastSnrDb:0})" : "";
            _lblThreshold.Text = $"{ThresholdDb:0} dB{snr}";
            _analysis.ThresholdDb = ThresholdDb;

            // The warning only fires for a real signal held back: an SNR of 8 under a squelch of
            // 12 turns the label red, but an SNR of 2 does not.
            bool blocked = _lastSnrDb > 3 && _lastSnrDb < ThresholdDb;
            _lblThreshold.ForeColor = blocked ? Color.Firebrick : SystemColors.ControlText;
            _tips.Tip(_lblThreshold, blocked
                ? $"Nothing is being decoded: the strongest signal in the passband is " +
                  $"{_lastSnrDb:0} dB out of the noise and the squelch is set to " +
                  $"{ThresholdDb:0} dB. Drag the squelch down."
                : "Squelch: signals less far out of the noise than this are ignored. " +
                  "The figure in brackets is what is arriving now.");
        }

        private void UpdateBandwidthLabel()
        {
            _lblBandwidth.Text = $"{_waterfall.BandwidthHz:0} Hz";
        }

        private void UpdateWpmSet()
        {
            _lblWpmSet.Text = $"{_tbWpm.Value} WPM";
            if (_keyer is not null) _keyer.Wpm = _tbWpm.Value;
        }

        private void UpdateDrive()
        {
            // Drive is shown as attenuation in tenths of a decibel below DriveSteps: 15 steps
            // below reads -1.5 dB, DriveSteps itself reads 0.0 dB, and 0 or less reads Off.
            _lblDrive.Text = _tbDrive.Value <= 0 ? "Off" : $"{-(DriveSteps - _tbDrive.Value) / 10.0:0.0} dB";
            // Every output that currently exists gets the same gain.
            if (_keyer is not null) _keyer.Volume = DriveGain;
            if (_tune is not null) _tune.Volume = DriveGain;
            if (_rttyKeyer is not null) _rttyKeyer.Volume = DriveGain;
        }

        private void SetStatus(string msg)
        {
            // Status messages that arrive after the window is disposed are dropped.
            if (!IsDisposed) _lblStatus.Text = msg;
        }

        /// <summary>True when the TX tone may differ from the received centre
        /// (CW over AFSK only).</summary>
        private bool SplitTx => _mode == KeyMode.CwAfsk
            && _settings.GetBool("cw", "afsk_split", false);

        /// <summary>Where the next AFSK key will put its tone on the audio line.</summary>
        private double TxToneHz
            => SplitTx && !double.IsNaN(_txToneHz) ? _txToneHz : _waterfall.CursorHz;

        /// <summary>
        /// Moves the transmit tone without wandering off the operating frequency:
        /// the received CW filter and the click-to-tune cursor stay where they are.
        /// </summary>
        private void SetTxTone(double hz)
        {
            // Rounded to whole hertz and stored as an invariant-culture string, which is how
            // LoadSettings parses it back.
            _txToneHz = Math.Round(hz);
            _settings.Set("cw", "afsk_tx_hz", ((int)_txToneHz).ToString(CultureInfo.InvariantCulture));
            ShowTxTone();
            SetStatus($"TX {_txToneHz:0} Hz");
        }

        /// <summary>Shows where the transmitted tone will be on the picture.</summary>
        private void ShowTxTone()
        {
            // The first time split is on with no stored tone, the TX tone starts at the cursor, so
            // turning split on does not move the transmitted tone.
            if (SplitTx && double.IsNaN(_txToneHz))
                _txToneHz = Math.Round(_waterfall.CursorHz);
            _waterfall.SplitTx = SplitTx;
            // Zero is passed when split is off.
            _waterfall.TxMarkHz = SplitTx ? _txToneHz : 0;

            bool afsk = _mode == KeyMode.CwAfsk;
            if (_chkSplitTx is not null)
            {
                _chkSplitTx.Visible = _divSplit.Visible = afsk;
                // The earlier flag value is put back rather than false, so a call made during a
                // mode switch leaves the flag set.
                bool prev = _switchingMode;
                _switchingMode = true;     // no events wanted
                _chkSplitTx.Checked = _settings.GetBool("cw", "afsk_split", false);
                _switchingMode = prev;
            }
        }

        private void LoadSettings()
        {
            // Unlike the TX tone, the cursor is parsed in the current culture; 700 Hz is the
            // default.
            if (double.TryParse(_settings.Get("cw", "cursor_hz", "700"), out double c))
                _waterfall.CursorHz = c;
            // The AFC anchor starts at the restored cursor.
            _afcAnchorHz = _waterfall.CursorHz;

            // A missing or non-positive stored tone leaves _txToneHz unchanged, and TxToneHz then
            // falls back to the cursor while it is NaN.
            if (double.TryParse(_settings.Get("cw", "afsk_tx_hz", ""),
                System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double tx)
                && tx > 0)
                _txToneHz = tx;
            // This must follow the cursor restore, because ShowTxTone may seed the TX tone from
            // the cursor.
            ShowTxTone();

            if (int.TryParse(_settings.Get("cw", "bandwidth_hz", "120"), out int b))
            {
                // _syncingBw is held while the bar is set, and the value is clamped a second time
                // in case the waterfall adjusted it.
                _syncingBw = true;
                try
                {
                    _waterfall.BandwidthHz = Math.Clamp(b, _tbBandwidth.Minimum, _tbBandwidth.Maximum);
                    _tbBandwidth.Value = (int)Math.Clamp(_waterfall.BandwidthHz, _tbBandwidth.Minimum, _tbBandwidth.Maximum);
                }
                finally { _syncingBw = false; }
            }
            if (int.TryParse(_settings.Get("cw", "threshold_db", "12"), out int th))
                _meter.Threshold = th;
            _chkAfc.Checked = _settings.GetBool("cw", "afc", true);
            _chkUnresolved.Checked = _settings.GetBool("cw", "show_unresolved", false);
            // One-time reset of the callsign readings to off; the marker makes sure it
            // happens once only, so an operator who turns them on keeps them on.
            if (!_settings.GetBool("cw", "call_readings_v2", false))
            {
                // The marker is saved along with the reset, so a later load finds it set and skips
                // this block.
                _settings.Set("cw", "call_readings", false);
                _settings.Set("cw", "call_readings_v2", true);
                _settings.Save();
            }
            // Both migrations run after the one-time reset and before _chkCallFix reads
            // call_readings.
            MigrateClickSettings(_settings);
            MigrateKeying(_settings);
            _chkCallFix.Checked = _settings.GetBool("cw", "call_readings", false);
            _chkAutoContrast.Checked = _settings.GetBool("cw", "auto_contrast", true);
            // The RTTY parameters are always remembered.
            _rtty.Load(_settings);
            ShowRttySettings();
            // The mode left behind when this window was last closed comes first, so
            // the scope is already the right shape when its settings are put back.
            SetMode(StoredMode());

            // The contest exchange and dupe check follow the contest settings.
            if (_contest is not null)
            {
                _contest.Changed += OnContestChanged;
                // The handler is removed when the window closes, so contest changes stop calling
                // into the closed window.
                FormClosed += (_, _) => _contest.Changed -= OnContestChanged;
                ApplyContestExchange();
                _quickLog.SetContestFields(ContestOn
                    ? ContestState.ExtraFields(_contest.Current)
                    : Array.Empty<ContestField>());
                ApplySectionSuggestions();
                SkipSentExchangeOnTab();
                UpdateContestDupe();
            }

            // The time span of the analysis graph is remembered.
            _analysis.SpanSec = _settings.GetInt("cw", "analysis_span_sec", 8);
            // Every change of span is saved at once.
            _analysis.SpanChanged += sec =>
            {
                _settings.Set("cw", "analysis_span_sec", (int)sec);
                _settings.Save();
            };

            _tbContrast.Value = Math.Clamp(_settings.GetInt("cw", "contrast_db", 55),
                _tbContrast.Minimum, _tbContrast.Maximum);
            _lblContrast.Text = $"Contrast {_tbContrast.Value}";
            // SetFloorDb clamps the stored value and writes it back, and also sets the skimmer bar
            // if that bar exists.
            SetFloorDb(_settings.GetInt("cw", "floor_db", 10));
            UpdateContrastEnabled();
            ApplyWaterfallSettings();

            _tbWpm.Value = Math.Clamp(_settings.GetInt("cw", "tx_wpm", 28),
                _tbWpm.Minimum, _tbWpm.Maximum);
            // Sets the label and pushes the speed to a keyer if one exists; UpdateDrive below does
            // the same for the gain.
            UpdateWpmSet();
            _tbDrive.Value = Math.Clamp(_settings.GetInt("cw", "tx_drive", 90),
                _tbDrive.Minimum, _tbDrive.Maximum);
            UpdateDrive();
            LoadMacroBook();

            _colours = CwColours.Load(_settings);
            ApplyColours();

            // These run after the threshold and bandwidth have been restored.
            UpdateThresholdLabel();
            UpdateBandwidthLabel();

            var place = _settings.LoadWindowBounds("CwWindow");
            if (place is { } pl)
            {
                var r = pl.Item1;
                int dpi = pl.Item2;
                // The size was saved at the DPI of the screen it was on.
                if (dpi != DeviceDpi && dpi > 0)
                {
                    // For example, a 1000×700 window saved at 96 DPI and opened at 144 DPI becomes
                    // 1500×1050.
                    float scale = (float)DeviceDpi / dpi;
                    r = new Rectangle(r.X, r.Y, (int)(r.Width * scale), (int)(r.Height * scale));
                }
                // A window saved on a monitor that is no longer plugged in lands
                // off every screen and looks exactly like a lost window.
                var work = Screen.FromRectangle(r).WorkingArea;

                // Never smaller than the minimum the designer set.
                if (r.Width >= MinimumSize.Width && r.Height >= MinimumSize.Height)
                {
                    StartPosition = FormStartPosition.Manual;
                    // The position is first pulled back so the right and bottom edges fit, then
                    // pushed so left and top win: X 3000 with width 800 on a 0–1920 area gives X
                    // 1120. A saved size under the minimum is ignored, and the window keeps its
                    // default placement.
                    Bounds = new Rectangle(
                        Math.Max(work.Left, Math.Min(r.X, work.Right - r.Width)),
                        Math.Max(work.Top, Math.Min(r.Y, work.Bottom - r.Height)),
                        r.Width, r.Height);
                }
            }
        }

        private void SaveSettings()
        {
            SaveCursorForMode();
            _settings.Set("cw", "bandwidth_hz", (int)Math.Round(_waterfall.BandwidthHz));
            // In RTTY mode the meter threshold is not written, so the stored CW squelch stays as
            // it was.
            if (!_rttyMode) _settings.Set("cw", "threshold_db", (int)Math.Round(_meter.Threshold));
            _settings.Set("cw", "afc", _chkAfc.Checked);
            _settings.Set("cw", "tx_wpm", _tbWpm.Value);
            _settings.Set("cw", "tx_drive", _tbDrive.Value);
            // For example, a splitter at 300 in a 600 px split gives 50, clamped to 10–90. A
            // height of zero, as when minimised, skips the write entirely.
            if (_split.Height > 0)
                _settings.Set("cw", "split_pct",
                    Math.Clamp(_split.SplitterDistance * 100 / Math.Max(1, _split.Height), 10, 90));
            // When the window is maximised or minimised, RestoreBounds stores its normal size; the
            // DPI is saved so LoadSettings can rescale it.
            _settings.SaveWindowBounds("CwWindow",
                WindowState == FormWindowState.Normal ? Bounds : RestoreBounds, DeviceDpi);
            _settings.Save();
        }
    }
}
