/*
 * Keeps the DX cluster window's settings up to date and puts them to use. Saved mode band plans
 * get one-time upgrades: microwave ranges are merged in, an untouched old default set is swapped
 * for the current one, and an RTTY entry is added. Each one-time step records a flag in _settings
 * before it changes anything. Band map colours are loaded from and saved to a JSON file, and the
 * colour editor and band map are opened as single windows. Band and continent filters and the last
 * cluster login are read from and written to INI values. The last method shuts the connection down
 * when the form closes.
 */
using System.Drawing;
using System.IO;
using System.Net.Sockets;
using System.Windows.Forms;
using Newtonsoft.Json;
using ShackAssistant.Helpers;

namespace ShackAssistant.Forms
{
    public sealed partial class DxClusterForm : Form
    {
        /// <summary>
        /// Merges each MicrowaveRanges category into the entry with the same name, ignoring case.
        /// Categories that match no entry are skipped. Ranges already present, by exact tuple
        /// equality, are not added twice. Returns true only if at least one range was added.
        /// </summary>
        internal static bool AddMicrowaveTo(List<(string category, List<(double lo, double hi)> ranges)> entries)
        {
            bool added = false;
            foreach (var (cat, ranges) in MicrowaveRanges)
            {
                // The tuple is copied, but its ranges field still points at the list inside
                // entries. Adding to existing.ranges therefore changes the caller's list. When no
                // name matches, FirstOrDefault returns the default tuple, whose ranges is null.
                var existing = entries.FirstOrDefault(x => x.category.Equals(cat, StringComparison.OrdinalIgnoreCase));
                if (existing.ranges == null) continue;
                foreach (var r in ranges)
                {
                    if (!existing.ranges.Contains(r))
                    {
                        existing.ranges.Add(r);
                        added = true;
                    }
                }
            }
            return added;
        }

        private static bool AddMicrowave(List<ModeEntry> entries)
        {
            // Builds the tuple list in the same order as entries, so index i refers to the same
            // mode in both lists when the ranges are copied back.
            var catEntries = entries.Select(e => (name: e.Name,
                ranges: e.Ranges.Select(r => (lo: r.Low, hi: r.High)).ToList())).ToList();
            // Nothing is rewritten and nothing is logged unless at least one range was actually
            // merged.
            if (!AddMicrowaveTo(catEntries)) return false;
            for (int i = 0; i < entries.Count; i++)
            {
                // Every entry's Ranges is rebuilt from the merged tuples, not only the entries
                // that changed.
                entries[i].Ranges = catEntries[i].ranges.Select(r => new ModeRange { Low = r.lo, High = r.hi }).ToList();
            }
            AppLogger.App.Info("DX Cluster: 6 cm, 3 cm and the QO-100 narrowband plan added to " + ModesFile);
            return true;
        }

        /// <summary>
        /// Runs at most once per settings store. Returns true only when the entries were replaced
        /// by DefaultModes.
        /// </summary>
        private bool AdoptModeDefaults(List<ModeEntry> entries)
        {
            if (_settings.GetBool(RttyAddedSection, BandPlanKey, false))
                return false;
            // The flag is set and saved before the comparison, so a file that differs from the old
            // defaults is checked once and then never again.
            _settings.Set(RttyAddedSection, BandPlanKey, true);
            _settings.Save();
            if (!SameAsOldDefaults(entries))
                return false;
            // Clears the list in place so the caller's list reference holds the new set.
            entries.Clear();
            entries.AddRange(DefaultModes.Select(kv => new ModeEntry()
            {
                Name = kv.Key,
                Ranges = kv.Value.Select(r => new ModeRange { Low = r.Item1, High = r.Item2 }).ToList()
            }));
            AppLogger.App.Info("DX Cluster: the band limits in " + ModesFile
                + " were still the ones this program wrote, so they have been replaced with "
                + "the corrected set (v1.0.208).");
            return true;
        }

        // True when the file still holds exactly the set this program wrote before the
        // split — nothing was added to these lists since, so no manual band definition
        // is lost and the corrected set can go in its place. Any deviation leaves the
        // file alone.
        private static bool SameAsOldDefaults(List<ModeEntry> entries)
        {
            // The counts must match first. A file with an extra or missing mode fails here before
            // any ranges are compared.
            if (entries.Count != OldDefaultModes.Count)
                return false;
            foreach (var e in entries)
            {
                // A name missing from OldDefaultModes gives the default KeyValuePair, whose Value
                // is null. That is caught by the null check below.
                var old = OldDefaultModes.FirstOrDefault(kv =>
                    kv.Key.Equals(e.Name, StringComparison.OrdinalIgnoreCase)).Value;
                if (old == null || e.Ranges == null || e.Ranges.Count != old.Length)
                    return false;
                // Compares as sets, so the order of ranges in the file does not matter. The length
                // check above still requires the same number of ranges.
                if (!e.Ranges.Select(r => (r.Low, r.High)).ToHashSet().SetEquals(old))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Adds the RTTY mode at most once, tracked by its own flag in the same section as the band
        /// plan flag. An RTTY entry that is already present, or one the user deleted later, is left
        /// as it is.
        /// </summary>
        private bool AddRttyOnce(List<ModeEntry> entries)
        {
            if (_settings.GetBool(RttyAddedSection, RttyAddedKey, false))
                return false;
            // The flag is saved before the name check, so the attempt is recorded even when RTTY
            // already exists and nothing is inserted.
            _settings.Set(RttyAddedSection, RttyAddedKey, true);
            _settings.Save();
            if (entries.Any(e => e.Name.Equals("RTTY", StringComparison.OrdinalIgnoreCase)))
                return false;
            var rtty = new ModeEntry()
            {
                Name = "RTTY",
                Ranges = RttyRanges.Select(r => new ModeRange { Low = r.Item1, High = r.Item2 }).ToList()
            };
            int digitalIndex = entries.FindIndex(e => e.Name.Equals("DIGITAL", StringComparison.OrdinalIgnoreCase));
            // Places RTTY just before DIGITAL. For example, [CW, DIGITAL, PHONE] becomes [CW,
            // RTTY, DIGITAL, PHONE]. Without a DIGITAL entry, RTTY is appended at the end.
            entries.Insert(digitalIndex >= 0 ? digitalIndex : entries.Count, rtty);
            AppLogger.App.Info("DX Cluster: RTTY stretches added to " + ModesFile);
            return true;
        }

        /// <summary>
        /// Falls back to DefaultBandMapColors when the file is missing, unreadable, invalid JSON,
        /// null or an empty list. The defaults are then written to disk, replacing any bad file.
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
                catch
                {
                }
            }
            var defaults = DefaultBandMapColors;
            SaveBandMapColors(defaults);
            return defaults;
        }

        private void SaveBandMapColors(List<BandMapColorEntry> list = null)
        {
            // Called without an argument, this saves the form's current _bandMapColors.
            if (list == null)
                list = _bandMapColors;
            // Creates the settings folder if needed. The call does nothing when the folder already
            // exists.
            Directory.CreateDirectory(Path.GetDirectoryName(BandMapColorsFile));
            File.WriteAllText(BandMapColorsFile, JsonConvert.SerializeObject(list, Formatting.Indented));
        }

        private void OpenBandMapColorEditor()
        {
            // Only one editor window at a time: a live one is brought to the front instead of
            // opening a second.
            if (_winBandMapColors != null && !_winBandMapColors.IsDisposed)
            {
                _winBandMapColors.BringToFront();
                return;
            }
            var ed = new BandMapColorEditor { owner = this };
            // Scaling factor relative to 96 DPI. For example, at 144 DPI sc is 1.5.
            ed.sc = DeviceDpi / 96f;
            // Copies each entry and each of its ranges, so editing in the window works on this
            // copy rather than on _bandMapColors.
            ed.entries = _bandMapColors.Select(e => new BandMapColorEntry()
            {
                Name = e.Name,
                Color = e.Color,
                Ranges = e.Ranges.Select(r => new BandMapRange(r.Low, r.High)).ToList()
            }).ToList();

            ed.win = new Form()
            {
                Text = "Band Map Color Ranges",
                Icon = UITheme.AppIcon,
                Size = new Size(ed.Scale(580), ed.Scale(440)),
                MinimumSize = new Size(ed.Scale(580), ed.Scale(440)),
                StartPosition = FormStartPosition.Manual,
                Font = new Font("Arial", 9f)
            };
            // Centres the editor over this form. For example, Left 100, Width 800 and an editor
            // width of 580 give x = 100 + 110 = 210.
            ed.win.Location = new Point(Left + (Width - ed.win.Width) / 2, Top + (Height - ed.win.Height) / 2);
            // Stored so the single-window check above can find the open editor.
            _winBandMapColors = ed.win;
            ed.win.FormClosed += ed.OnFormClosed;
            // Layout is suspended while the controls are added and resumed just before Show.
            ed.win.SuspendLayout();

            ed.pnlBottom = new Panel() { Dock = DockStyle.Bottom, Height = ed.Scale(40) };
            ed.win.Controls.Add(ed.pnlBottom);
            var btnSave = new Button()
            {
                Text = "💾 Save",
                Left = ed.Scale(80),
                Top = ed.Scale(7),
                Width = ed.Scale(110),
                Height = ed.Scale(26),
                BackColor = Color.FromArgb(46, 139, 87),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat
            };
            var btnCancel = new Button() { Text = "Cancel", Left = ed.Scale(280), Top = ed.Scale(7), Width = ed.Scale(110), Height = ed.Scale(26) };
            btnSave.FlatAppearance.BorderSize = 0;
            ed.pnlBottom.Controls.AddRange(new Control[] { btnSave, btnCancel });

            ed.pnlLeft = new Panel() { Left = ed.Scale(6), Top = ed.Scale(6), Width = ed.Scale(150) };
            ed.win.Controls.Add(ed.pnlLeft);
            ed.listEntries = new ListBox() { Left = 0, Top = 0, Width = ed.Scale(150) };
            ed.pnlLeft.Controls.Add(ed.listEntries);
            ed.pnlListBtns = new Panel() { Left = 0, Height = ed.Scale(28) };
            ed.pnlLeft.Controls.Add(ed.pnlListBtns);
            var btnAdd = new Button() { Text = "+ Add", Left = 0, Top = ed.Scale(2), Width = ed.Scale(70), Height = ed.Scale(24) };
            var btnDel = new Button() { Text = "✕ Del", Left = ed.Scale(74), Top = ed.Scale(2), Width = ed.Scale(70), Height = ed.Scale(24) };
            ed.pnlListBtns.Controls.AddRange(new Control[] { btnAdd, btnDel });

            ed.pnlRight = new Panel() { Left = ed.Scale(164), Top = ed.Scale(6) };
            ed.win.Controls.Add(ed.pnlRight);
            ed.pnlRight.Controls.Add(new Label() { Text = "Name:", Left = 0, Top = ed.Scale(4), AutoSize = true });
            ed.txtName = new TextBox() { Left = ed.Scale(60), Top = ed.Scale(2), Width = ed.Scale(180) };
            ed.pnlRight.Controls.Add(ed.txtName);
            ed.pnlRight.Controls.Add(new Label() { Text = "Color:", Left = 0, Top = ed.Scale(36), AutoSize = true });
            ed.btnColor = new Button() { Left = ed.Scale(60), Top = ed.Scale(32), Width = ed.Scale(50), Height = ed.Scale(24), FlatStyle = FlatStyle.Flat };
            ed.btnColor.FlatAppearance.BorderSize = 1;
            ed.pnlRight.Controls.Add(ed.btnColor);
            ed.pnlRight.Controls.Add(new Label() { Text = "Ranges (MHz, one per line):", Left = 0, Top = ed.Scale(64), AutoSize = true });
            ed.txtRanges = new TextBox()
            {
                Left = 0,
                Top = ed.Scale(80),
                Width = ed.Scale(340),
                Multiline = true,
                ScrollBars = ScrollBars.Vertical,
                Font = new Font("Consolas", 9f)
            };
            ed.pnlRight.Controls.Add(ed.txtRanges);
            ed.lblFmt = new Label() { Text = "e.g. 14.000-14.100", Left = 0, AutoSize = true, ForeColor = Color.Gray };
            ed.pnlRight.Controls.Add(ed.lblFmt);

            // No entry is selected yet when the selection handler is attached.
            ed.current = null;
            ed.listEntries.SelectedIndexChanged += ed.OnEntrySelected;
            ed.btnColor.Click += ed.OnColorClick;
            btnAdd.Click += ed.OnAddClick;
            btnDel.Click += ed.OnDeleteClick;
            btnCancel.Click += ed.OnCancelClick;
            btnSave.Click += ed.OnSaveClick;
            ed.win.Load += ed.OnLoad;
            ed.win.ResumeLayout(false);
            // Shown modeless, with this form as owner.
            ed.win.Show(this);
        }

        private sealed partial class BandMapColorEditor
        {
            public DxClusterForm owner;
            public float sc;
            public List<BandMapColorEntry> entries;
            public Form win;
            public Panel pnlBottom;
            public Panel pnlLeft;
            public ListBox listEntries;
            public Panel pnlListBtns;
            public Panel pnlRight;
            public TextBox txtName;
            public Button btnColor;
            public TextBox txtRanges;
            public Label lblFmt;
            public BandMapColorEntry current;
        }

        private void LoadBandFilter()
        {
            // "ALL" or an empty set both mean that no band filter is applied. Otherwise the value
            // is a comma list: "20m, 40m," gives {20m, 40m}, because pieces are trimmed and blank
            // ones dropped.
            string bands = LoadIniValue("BandFilter", "bands", "ALL");
            _selectedBands.Clear();
            if (bands != "ALL")
            {
                foreach (string band in bands.Split(',').Select(s => s.Trim()).Where(s => s.Length > 0))
                    _selectedBands.Add(band);
            }
        }

        private void SaveBandFilter()
        {
            // An empty selection is stored as "ALL", which matches what LoadBandFilter reads back.
            SaveIniValue("BandFilter", "bands", _selectedBands.Count == 0 ? "ALL" : string.Join(",", _selectedBands));
        }

        private void LoadSpotterFilter()
        {
            string continents = LoadIniValue("SpotterFilter", "continents", "ALL");
            // Only the exact text "ALL" turns the filter off. Any other value is read as a comma
            // list of continents, for example "EU, NA" gives {EU, NA}.
            if (continents == "ALL")
            {
                _spotterAll = true;
                _spotterContinents.Clear();
                return;
            }
            _spotterAll = false;
            // Replaces the set object instead of refilling it.
            _spotterContinents = continents.Split(',').Select(s => s.Trim()).ToHashSet();
        }

        private void SaveSpotterFilter()
        {
            SaveIniValue("SpotterFilter", "continents", _spotterAll ? "ALL" : string.Join(",", _spotterContinents));
        }

        private void LoadDxFilter()
        {
            string continents = LoadIniValue("DxFilter", "continents", "ALL");
            if (continents == "ALL")
            {
                _dxAll = true;
                _dxContinents.Clear();
                return;
            }
            _dxAll = false;
            // Works like the spotter filter, but for the DX station's continent.
            _dxContinents = continents.Split(',').Select(s => s.Trim()).ToHashSet();
        }

        private void SaveDxFilter()
        {
            SaveIniValue("DxFilter", "continents", _dxAll ? "ALL" : string.Join(",", _dxContinents));
        }

        private void RestoreLastCluster()
        {
            string host = LoadIniValue("LAST", "host", "");
            string port = LoadIniValue("LAST", "port", "");
            string user = LoadIniValue("LOGIN", "user", "");
            // The host label is shown only when both host and port were saved. An empty login
            // leaves the text box as it is.
            if (!string.IsNullOrEmpty(host) && !string.IsNullOrEmpty(port))
                _lblHost.Text = host + ":" + port;
            if (!string.IsNullOrEmpty(user))
                _txtLogin.Text = user;
        }

        private void SaveLastCluster(string host, int port, string login)
        {
            SaveIniValue("LAST", "host", host);
            SaveIniValue("LAST", "port", port.ToString());
            SaveIniValue("LOGIN", "user", login);
        }

        private void OpenBandMap()
        {
            // Only one band map at a time: an open one is brought forward.
            if (_bandMapForm != null && !_bandMapForm.IsDisposed)
            {
                _bandMapForm.BringToFront();
                return;
            }
            _bandMapForm = new BandMapForm(_getFrequency, FireSpotClicked, SpotColor, _settings, _bandMapColors, OpenBandMapColorEditor);
            // Clearing the field on close lets the next call create a new window.
            _bandMapForm.FormClosed += (_, _) => _bandMapForm = null;
            _bandMapForm.Show();
            // The new window is filled with only the spots that pass the current filters.
            _bandMapForm.UpdateSpots(_allSpots.Where(SpotMatchesFilters));
        }

        /// <summary>
        /// Overwrites all three spotting text boxes, including with empty or null values.
        /// </summary>
        public void SetSpottingFields(string callsign, string freq, string comment)
        {
            _txtSpotCall.Text = callsign;
            _txtSpotFreq.Text = freq;
            _txtSpotComment.Text = comment;
        }

        private void DxClusterForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Stops the timers and cancels the read loop's token before the socket is closed.
            _liveTimer.Stop();
            _workedTimer.Stop();
            _cts?.Cancel();
            _tcp?.Close();
            _bandMapForm?.Close();
            // Window bounds are recorded together with the DPI, then the settings are saved so the
            // bounds are written out.
            _settings.SaveWindowBounds("DxClusterWindow", Bounds, DeviceDpi);
            _settings.Save();
        }
    }
}
