/*
 * Loads, migrates and saves the DX cluster window's stored configuration: mode frequency ranges
 * and custom regex filters in JSON files, band-map colours, and the band, spotter, DX and
 * last-cluster values kept through the ini helpers. Mode loading runs three one-time migrations
 * (RTTY insertion, replacement of untouched old defaults, microwave ranges). Each migration is
 * guarded by a boolean in _settings that is set and saved before the change is tried, so it runs
 * at most once even when it changes nothing. Band-map colours are edited in a modeless window that
 * works on a deep copy; only Save replaces _bandMapColors, rewrites the file and updates an open
 * band map.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Drawing;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Newtonsoft.Json;
using ShackAssistant.Helpers;

namespace ShackAssistant.Forms
{
    public sealed partial class DxClusterForm : Form
    {
        /// <summary>
        /// Returns a case-insensitive map from mode name to its frequency ranges. A usable file is
        /// migrated in place, with RTTY first, then the old-default check, then microwave, and
        /// rewritten only if a step changed it. Anything else falls back to DefaultModes.
        /// </summary>
        private Dictionary<string, (double Low, double High)[]> LoadModes()
        {
            if (File.Exists(ModesFile))
            {
                try
                {
                    var entries = JsonConvert.DeserializeObject<List<ModeEntry>>(File.ReadAllText(ModesFile));
                    // The && short-circuit keeps a null or empty list from reaching the migration
                    // methods, so their flags are not consumed here; the defaults path below sets
                    // them instead.
                    bool change = entries != null && entries.Count > 0 && AddRttyOnce(entries);
                    if (entries != null && entries.Count > 0 && AdoptModeDefaults(entries)) change = true;
                    if (entries != null && entries.Count > 0 && AddMicrowaveOnce(entries)) change = true;
                    if (change)
                    {
                        // A failed rewrite is only logged; the migrated list is still returned for
                        // this session, and since the flags are already saved, the migrations will
                        // not retry next time.
                        try { File.WriteAllText(ModesFile, JsonConvert.SerializeObject(entries, Formatting.Indented)); }
                        catch (Exception ex) { AppLogger.App.Info("DX Cluster: could not update " + ModesFile + ": " + ex.Message); }
                    }
                    // A null or empty list lands on the defaults path, which overwrites the file;
                    // a read or parse error uses the defaults but leaves the file as it is.
                    if (entries != null && entries.Count > 0)
                        return entries.ToDictionary(e => e.Name,
                            e => e.Ranges.Select(r => (r.Low, r.High)).ToArray(), StringComparer.OrdinalIgnoreCase);
                }
                catch (Exception ex)
                {
                    // This path leaves both the file and the migration flags untouched.
                    AppLogger.App.Info("DX Cluster: could not read " + ModesFile + ", using built-in modes: " + ex.Message);
                    return DefaultModes;
                }
            }
            // Even when RTTY was not added, it must not be treated as brand new the
            // next time a file does turn up.
            _settings.Set(RttyAddedSection, RttyAddedKey, true);
            // The band-plan and microwave flags are set as well, so neither migration runs later
            // against the file written below.
            _settings.Set(RttyAddedSection, BandPlanKey, true);
            _settings.Set(RttyAddedSection, MicrowaveKey, true);
            _settings.Save();

            var defaults = DefaultModes;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(ModesFile));
                var entries = defaults.Select(kv => new ModeEntry
                {
                    Name  = kv.Key,
                    Ranges = kv.Value.Select(r => new ModeRange { Low = r.Low, High = r.High }).ToList()
                });
                File.WriteAllText(ModesFile, JsonConvert.SerializeObject(entries, Formatting.Indented));
            }
            catch { }
            return defaults;
        }

        // An existing JSON always wins; otherwise any filter already in the .ini's
        // [CustomFilters] section is carried across once.
        private Dictionary<string, string> LoadCustomFilters()
        {
            // The ini scan happens only when the JSON is missing and the ini exists.
            if (!File.Exists(RegexFile) && File.Exists(IniFile))
            {
                var carried = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                bool inSection = false;
                foreach (string raw in File.ReadAllLines(IniFile))
                {
                    string t = raw.Trim();
                    if (t.Equals("[CustomFilters]", StringComparison.OrdinalIgnoreCase)) { inSection = true; continue; }
                    // The section ends at the next line starting with '[', so later sections are
                    // never read.
                    if (inSection && t.StartsWith("[")) break;
                    // Lines starting with ';' are comments. The split is at the first '=', so a
                    // value may contain '='. For example, "FT8=a=b" gives key "FT8" and value
                    // "a=b". A later duplicate key, compared case-insensitively, overwrites an
                    // earlier one.
                    if (inSection && t.Contains('=') && !t.StartsWith(';'))
                    {
                        int eq = t.IndexOf('=');
                        carried[t.Substring(0, eq).Trim()] = t.Substring(eq + 1).Trim();
                    }
                }
                // If nothing was carried across, no JSON is written, so the ini is scanned again
                // on the next load.
                if (carried.Count > 0)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(RegexFile));
                    File.WriteAllText(RegexFile, JsonConvert.SerializeObject(carried, Formatting.Indented));
                    return carried;
                }
            }

            if (!File.Exists(RegexFile))
                return new Dictionary<string, string>();
            try
            {
                // A dictionary read from JSON uses the default case-sensitive key comparer, unlike
                // the carried one above.
                var custom = JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(RegexFile));
                return custom ?? new Dictionary<string, string>();
            }
            catch { return new Dictionary<string, string>(); }
        }

        /// <summary>
        /// Writes the whole of _customFilters, replacing the file. Unlike the loaders, it lets I/O
        /// exceptions reach the caller.
        /// </summary>
        private void SaveCustomFilters()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(RegexFile));
            File.WriteAllText(RegexFile, JsonConvert.SerializeObject(_customFilters, Formatting.Indented));
        }

        // The 6cm/3cm entries go in once, on their own switch.
        private bool AddMicrowaveOnce(List<ModeEntry> entries)
        {
            // The flag is set before the attempt, so an addition that changes nothing is not
            // retried either.
            if (_settings.GetBool(RttyAddedSection, MicrowaveKey, false)) return false;
            _settings.Set(RttyAddedSection, MicrowaveKey, true);
            _settings.Save();
            return AddMicrowave(entries);
        }

        /// <summary>
        /// For each category in MicrowaveRanges, it finds the entry by case-insensitive name. A
        /// missing category gives a default tuple with null Ranges and is skipped, never created.
        /// Because the tuple's Ranges refers to the same list held in entries, Add changes that
        /// list directly. A range is added only if no exactly equal (Low, High) pair is already
        /// present. The method returns true if at least one range was added.
        /// </summary>
        internal static bool AddMicrowaveTo(List<(string Name, List<(double Low, double High)> Ranges)> entries)
        {
            bool changed = false;
            foreach (var cat in MicrowaveRanges)
            {
                var existing = entries.FirstOrDefault(x => x.Name.Equals(cat.Key, StringComparison.OrdinalIgnoreCase));
                if (existing.Ranges == null) continue;
                foreach (var r in cat.Value)
                    if (!existing.Ranges.Contains(r)) { existing.Ranges.Add(r); changed = true; }
            }
            return changed;
        }

        private static bool AddMicrowave(List<ModeEntry> entries)
        {
            // Builds a tuple view in the same order as entries, so the copy-back below can pair
            // them by index.
            var work = entries
                .Select(e => (Name: e.Name, Ranges: e.Ranges.Select(r => (r.Low, r.High)).ToList()))
                .ToList();
            // Nothing is copied back or logged unless a range was actually added.
            if (!AddMicrowaveTo(work)) return false;
            for (int i = 0; i < entries.Count; i++)
                entries[i].Ranges = work[i].Ranges
                    .Select(r => new ModeRange { Low = r.Low, High = r.High }).ToList();
            AppLogger.App.Info("DX Cluster: 6 cm, 3 cm and the QO-100 narrowband plan added to " + ModesFile);
            return true;
        }

        private bool AdoptModeDefaults(List<ModeEntry> entries)
        {
            // The check is consumed on the first load with a non-empty file, whatever the outcome.
            if (_settings.GetBool(RttyAddedSection, BandPlanKey, false)) return false;
            _settings.Set(RttyAddedSection, BandPlanKey, true);
            _settings.Save();

            // A file that differs in any way from the old defaults is treated as the user's own
            // and kept.
            if (!SameAsOldDefaults(entries)) return false;

            // Only a file that still holds exactly the old defaults gets here, so
            // the whole set is replaced with the corrected one.
            entries.Clear();
            entries.AddRange(DefaultModes.Select(kv => new ModeEntry
            {
                Name   = kv.Key,
                Ranges = kv.Value.Select(r => new ModeRange { Low = r.Low, High = r.High }).ToList()
            }));
            AppLogger.App.Info("DX Cluster: the band limits in " + ModesFile
                + " were still the ones this program wrote, so they have been replaced with the corrected set (v1.0.208).");
            return true;
        }

        /// <summary>
        /// Matches when the file has the same number of entries as OldDefaultModes and each entry's
        /// name (case-insensitive) has the same count and set of (Low, High) pairs. Order of ranges
        /// does not matter: [(7.0,7.2),(3.5,3.8)] matches [(3.5,3.8),(7.0,7.2)].
        /// </summary>
        private static bool SameAsOldDefaults(List<ModeEntry> entries)
        {
            if (entries.Count != OldDefaultModes.Count) return false;
            foreach (var e in entries)
            {
                // When no name matches, FirstOrDefault returns a default pair whose Value is null,
                // which the next line rejects.
                var old = OldDefaultModes.FirstOrDefault(kv => kv.Key.Equals(e.Name, StringComparison.OrdinalIgnoreCase)).Value;
                if (old == null || e.Ranges == null || e.Ranges.Count != old.Length) return false;
                // A count check plus SetEquals is needed because a set ignores duplicates. For
                // example, [(1,2),(1,2)] against [(1,2),(3,4)] passes the count but fails
                // SetEquals.
                var have = e.Ranges.Select(r => (r.Low, r.High)).ToHashSet();
                if (!have.SetEquals(old)) return false;
            }
            return true;
        }

        // The RTTY stretches go in once rather than on every load, so a user who
        // meant to blank a category can make that stick.  If a file already
        // carries its own RTTY entry it wins.
        private bool AddRttyOnce(List<ModeEntry> entries)
        {
            if (_settings.GetBool(RttyAddedSection, RttyAddedKey, false)) return false;
            _settings.Set(RttyAddedSection, RttyAddedKey, true);
            _settings.Save();

            // The flag is already consumed, so a file that has its own RTTY entry never gets the
            // built-in one, even if that entry is removed later.
            if (entries.Any(e => e.Name.Equals("RTTY", StringComparison.OrdinalIgnoreCase))) return false;

            var rtty = new ModeEntry
            {
                Name   = "RTTY",
                Ranges = RttyRanges.Select(r => new ModeRange { Low = r.Low, High = r.High }).ToList()
            };
            // RTTY goes just before DIGITAL, or at the end if there is none. For example, [CW,
            // DIGITAL, SSB] becomes [CW, RTTY, DIGITAL, SSB].
            int at = entries.FindIndex(e => e.Name.Equals("DIGITAL", StringComparison.OrdinalIgnoreCase));
            entries.Insert(at >= 0 ? at : entries.Count, rtty);
            AppLogger.App.Info("DX Cluster: RTTY stretches added to " + ModesFile);
            return true;
        }

        /// <summary>
        /// A missing, unreadable or empty file gives DefaultBandMapColors, which is also written
        /// back so the file exists afterwards.
        /// </summary>
        private List<BandMapColorEntry> LoadBandMapColors()
        {
            if (File.Exists(BandMapColorsFile))
            {
                try
                {
                    var list = JsonConvert.DeserializeObject<List<BandMapColorEntry>>(File.ReadAllText(BandMapColorsFile));
                    if (list != null && list.Count > 0)
                        return list;
                }
                catch { }
            }
            var defaults = DefaultBandMapColors;
            SaveBandMapColors(defaults);
            return defaults;
        }

        /// <summary>
        /// A null argument means the current _bandMapColors.
        /// </summary>
        private void SaveBandMapColors(List<BandMapColorEntry> list = null)
        {
            if (list == null) list = _bandMapColors;
            Directory.CreateDirectory(Path.GetDirectoryName(BandMapColorsFile));
            File.WriteAllText(BandMapColorsFile, JsonConvert.SerializeObject(list, Formatting.Indented));
        }

        /// <summary>
        /// Only one editor window is open at a time, and _winBandMapColors tracks it. Edits go to a
        /// copy and are committed only by Save.
        /// </summary>
        private void OpenBandMapColorEditor()
        {
            if (_winBandMapColors != null && !_winBandMapColors.IsDisposed)
            {
                _winBandMapColors.BringToFront();
                return;
            }

            // Pixel sizes are designed at 96 DPI. At 144 DPI, scale is 1.5 and Ds(580) gives 870.
            float scale = DeviceDpi / 96f;
            int Ds(int px) => (int)(px * scale);

            // A deep copy, including new range lists, so Cancel or closing the window leaves
            // _bandMapColors unchanged, colour changes included.
            var entries = _bandMapColors.Select(e => new BandMapColorEntry
            {
                Name = e.Name,
                Color = e.Color,
                Ranges = e.Ranges.Select(r => new BandMapRange(r.Low, r.High)).ToList()
            }).ToList();

            var win = new Form
            {
                Text = "Band Map Color Ranges",
                Icon = UITheme.AppIcon,
                Size = new Size(Ds(580), Ds(440)),
                MinimumSize = new Size(Ds(580), Ds(440)),
                StartPosition = FormStartPosition.Manual,
                Font = new Font("Arial", 9f)
            };
            // Centres the editor over this form; Manual start position makes this Location take
            // effect.
            win.Location = new Point(Left + (Width - win.Width) / 2, Top + (Height - win.Height) / 2);
            _winBandMapColors = win;
            // Clearing the reference on close lets the next call build a fresh window.
            win.FormClosed += (_, _) => { _winBandMapColors = null; };
            win.SuspendLayout();

            var pnlBottom = new Panel { Dock = DockStyle.Bottom, Height = Ds(40) };
            win.Controls.Add(pnlBottom);
            var btnSave = new Button { Text = "💾 Save", Left = Ds(80), Top = Ds(7), Width = Ds(110), Height = Ds(26), BackColor = Color.FromArgb(46, 139, 87), ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
            var btnCancel = new Button { Text = "Cancel", Left = Ds(280), Top = Ds(7), Width = Ds(110), Height = Ds(26) };
            btnSave.FlatAppearance.BorderSize = 0;
            pnlBottom.Controls.AddRange(new Control[] { btnSave, btnCancel });

            var pnlLeft = new Panel { Left = Ds(6), Top = Ds(6), Width = Ds(150) };
            win.Controls.Add(pnlLeft);
            var listEntries = new ListBox { Left = 0, Top = 0, Width = Ds(150) };
            pnlLeft.Controls.Add(listEntries);
            var pnlListBtns = new Panel { Left = 0, Height = Ds(28) };
            pnlLeft.Controls.Add(pnlListBtns);
            var btnAdd = new Button { Text = "+ Add", Left = 0, Top = Ds(2), Width = Ds(70), Height = Ds(24) };
            var btnRemove = new Button { Text = "✕ Del", Left = Ds(74), Top = Ds(2), Width = Ds(70), Height = Ds(24) };
            pnlListBtns.Controls.AddRange(new Control[] { btnAdd, btnRemove });

            var pnlRight = new Panel { Left = Ds(164), Top = Ds(6) };
            win.Controls.Add(pnlRight);

            pnlRight.Controls.Add(new Label { Text = "Name:", Left = 0, Top = Ds(4), AutoSize = true });
            var txtName = new TextBox { Left = Ds(60), Top = Ds(2), Width = Ds(180) };
            pnlRight.Controls.Add(txtName);

            pnlRight.Controls.Add(new Label { Text = "Color:", Left = 0, Top = Ds(36), AutoSize = true });
            var btnColor = new Button { Left = Ds(60), Top = Ds(32), Width = Ds(50), Height = Ds(24), FlatStyle = FlatStyle.Flat };
            btnColor.FlatAppearance.BorderSize = 1;
            pnlRight.Controls.Add(btnColor);

            pnlRight.Controls.Add(new Label { Text = "Ranges (MHz, one per line):", Left = 0, Top = Ds(64), AutoSize = true });
            var txtRanges = new TextBox { Left = 0, Top = Ds(80), Width = Ds(340), Multiline = true, ScrollBars = ScrollBars.Vertical, Font = new Font("Consolas", 9f) };
            pnlRight.Controls.Add(txtRanges);

            var lblFmt = new Label { Text = "e.g. 14.000-14.100", Left = 0, AutoSize = true, ForeColor = Color.Gray };
            pnlRight.Controls.Add(lblFmt);

            BandMapColorEntry current = null;

            // When nothing is selected, the fields clear and the colour button falls back to this
            // form's BackColor.
            listEntries.SelectedIndexChanged += (_, _) =>
            {
                if (listEntries.SelectedIndex < 0)
                {
                    current = null;
                    txtName.Text = "";
                    txtRanges.Text = "";
                    btnColor.BackColor = BackColor;
                    return;
                }
                current = entries[listEntries.SelectedIndex];
                txtName.Text = current.Name;
                btnColor.BackColor = current.Color;
                // "0.###" drops trailing zeros: 14.000 shows as "14" and 14.350 as "14.35".
                txtRanges.Text = string.Join(Environment.NewLine,
                    current.Ranges.Select(r => r.Low.ToString("0.###") + "-" + r.High.ToString("0.###")));
            };

            btnColor.Click += (_, _) =>
            {
                // A colour pick applies at once to the selected copy, not only at Save.
                if (current == null) return;
                using var cdlg = new ColorDialog { Color = current.Color };
                if (cdlg.ShowDialog(win) == DialogResult.OK)
                {
                    current.Color = cdlg.Color;
                    btnColor.BackColor = current.Color;
                }
            };

            btnAdd.Click += (_, _) =>
            {
                // A new entry starts with no ranges; Save drops it unless ranges are entered for
                // it.
                var e = new BandMapColorEntry { Name = "New Band", Color = Color.Orange };
                entries.Add(e);
                listEntries.Items.Add(e);
                listEntries.SelectedIndex = listEntries.Items.Count - 1;
            };
            btnRemove.Click += (_, _) =>
            {
                if (current == null) return;
                // The entries list and the list box are kept in step, so the selected index
                // addresses both.
                int idx = listEntries.SelectedIndex;
                entries.RemoveAt(idx);
                listEntries.Items.RemoveAt(idx);
                current = null;
            };

            btnCancel.Click += (_, _) => { win.DialogResult = DialogResult.Cancel; win.Close(); };
            btnSave.Click += (_, _) =>
            {
                // Only the selected entry takes its name and range text from the text boxes here;
                // other entries keep what they hold.
                if (current != null)
                {
                    current.Name = txtName.Text.Trim();
                    current.Ranges.Clear();
                    // Splitting on '\n' and trimming also removes the '\r' of Windows line ends.
                    foreach (string line in txtRanges.Text.Split('\n'))
                    {
                        string l = line.Trim();
                        if (l.Length == 0) continue;
                        int dash = l.IndexOf('-');
                        // A line with no dash, or with a dash first, is skipped. For
                        // "14.000-14.100", dash is 6, lo is 14.0 and hi is 14.1. A line where
                        // either side fails to parse is dropped silently.
                        if (dash < 1) continue;
                        if (double.TryParse(l.Substring(0, dash).Trim(), out double lo) &&
                            double.TryParse(l.Substring(dash + 1).Trim(), out double hi))
                            current.Ranges.Add(new BandMapRange(lo, hi));
                    }
                }

                // Entries left with no ranges are discarded. The rest are ordered by their lowest
                // range start, so a 7 MHz entry comes before a 14 MHz one.
                var rebuilt = entries.Where(e => e.Ranges.Count > 0).ToList();
                rebuilt.Sort((a, b) =>
                {
                    double aLow = a.Ranges.Min(r => r.Low);
                    double bLow = b.Ranges.Min(r => r.Low);
                    return aLow.CompareTo(bLow);
                });
                _bandMapColors = rebuilt;
                SaveBandMapColors(rebuilt);
                // An open band map gets the new list at once; a band map opened later receives
                // _bandMapColors when it is created.
                _bandMapForm?.SetBandColors(_bandMapColors);
                win.DialogResult = DialogResult.OK;
                win.Close();
            };

            // Filled on Load so that selecting index 0 runs the handler and shows the first entry.
            win.Load += (_, _) =>
            {
                listEntries.Items.Clear();
                foreach (var e in entries) listEntries.Items.Add(e);
                if (listEntries.Items.Count > 0) listEntries.SelectedIndex = 0;
            };
            win.ResumeLayout(false);

            // Modeless and owned by this form, so this method returns while the editor stays open.
            win.Show(this);
        }

        private void OpenBandMap()
        {
            // An existing band map is brought forward instead of opening a second one.
            if (_bandMapForm != null && !_bandMapForm.IsDisposed) { _bandMapForm.BringToFront(); return; }
            // It receives the live colour list and OpenBandMapColorEditor, so the band map can
            // open the same single editor.
            _bandMapForm = new BandMapForm(_getFrequency, FireSpotClicked, SpotColor, _settings, _bandMapColors, OpenBandMapColorEditor);
            _bandMapForm.FormClosed += (_, _) => _bandMapForm = null;
            _bandMapForm.Show();
            // Spots are pushed right after Show, so the map is filled without waiting for the next
            // update.
            _bandMapForm.UpdateSpots(MapSpots());
        }

        public void SetSpottingFields(string callsign, string freq, string comment)
        {
            _txtSpotCall.Text = callsign;
            _txtSpotFreq.Text = freq;
            _txtSpotComment.Text = comment;
        }

        private void DxClusterForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Both timers are stopped first so no tick runs while the connection is cancelled and
            // closed.
            _liveTimer.Stop();
            _workedTimer.Stop();
            _cts?.Cancel();
            _tcp?.Close();
            _bandMapForm?.Close();
            // Bounds are stored with the current DPI, and _settings.Save persists them along with
            // everything set above.
            _settings.SaveWindowBounds("DxClusterWindow", this.Bounds, DeviceDpi);
            _settings.Save();
        }

        private void LoadBandFilter()
        {
            // "ALL" is stored when no band is selected, so an empty _selectedBands means no band
            // filter. Entries are trimmed and blanks dropped: "20m, ,40m" gives {20m, 40m}.
            string bandsStr = LoadIniValue("BandFilter", "bands", "ALL");
            _selectedBands.Clear();
            if (bandsStr != "ALL")
                foreach (string b in bandsStr.Split(',').Select(s => s.Trim()).Where(s => s.Length > 0))
                    _selectedBands.Add(b);
        }

        private void SaveBandFilter()
        {
            // This writes the same "ALL" or comma-joined form that LoadBandFilter reads.
            SaveIniValue("BandFilter", "bands",
                _selectedBands.Count == 0 ? "ALL" : string.Join(",", _selectedBands));
        }

        private void LoadSpotterFilter()
        {
            string continents = LoadIniValue("SpotterFilter", "continents", "ALL");
            // The comparison is exact, so only "ALL" in capitals selects every spotter continent.
            if (continents == "ALL")
            {
                _spotterAll = true;
                _spotterContinents.Clear();
            }
            else
            {
                _spotterAll = false;
                // A new set replaces the old instance rather than filling it. Blank items are kept
                // here, unlike in the band filter.
                _spotterContinents = continents.Split(',')
                    .Select(s => s.Trim()).ToHashSet();
            }
        }

        private void SaveSpotterFilter()
        {
            // When _spotterAll is set, "ALL" is written and the continent set is ignored.
            SaveIniValue("SpotterFilter", "continents",
                _spotterAll ? "ALL" : string.Join(",", _spotterContinents));
        }

        private void LoadDxFilter()
        {
            // Same pattern as the spotter filter, read from the DxFilter section into the DX
            // fields.
            string continents = LoadIniValue("DxFilter", "continents", "ALL");
            if (continents == "ALL")
            {
                _dxAll = true;
                _dxContinents.Clear();
            }
            else
            {
                _dxAll = false;
                _dxContinents = continents.Split(',')
                    .Select(s => s.Trim()).ToHashSet();
            }
        }

        private void SaveDxFilter()
        {
            SaveIniValue("DxFilter", "continents",
                _dxAll ? "ALL" : string.Join(",", _dxContinents));
        }

        private void RestoreLastCluster()
        {
            // A missing key comes back as "", which leaves the matching control as it is.
            string host = LoadIniValue("LAST", "host", "");
            string port = LoadIniValue("LAST", "port", "");
            string login = LoadIniValue("LOGIN", "user", "");
            // The host label is shown only when both host and port are present; the login is
            // restored on its own.
            if (!string.IsNullOrEmpty(host) && !string.IsNullOrEmpty(port))
                _lblHost.Text = host + ":" + port;
            if (!string.IsNullOrEmpty(login))
                _txtLogin.Text = login;
        }

        /// <summary>
        /// The port is written as text, and the login goes in a separate LOGIN section that
        /// RestoreLastCluster reads back.
        /// </summary>
        private void SaveLastCluster(string host, int port, string login)
        {
            SaveIniValue("LAST", "host", host);
            SaveIniValue("LAST", "port", port.ToString());
            SaveIniValue("LOGIN", "user", login);
        }
    }
}
