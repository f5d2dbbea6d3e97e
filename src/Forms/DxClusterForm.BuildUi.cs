/*
 * Builds the whole DX cluster window in one pass. A top panel holds band buttons, mode and regex
 * combos, spotting fields, alert controls, and spotter and DX continent checkboxes. Below it a tab
 * control holds the spot, alert, cluster-host and console views. Most handlers store a selection
 * and call ApplyFilter, or save a checkbox to the INI through WriteIni. Fields such as _gridSpots,
 * _cmbMode, _lblHost and _txtConsole stay null until this runs. Initial states come from INI reads
 * and from fields like _spotterAll and _dxContinents, so those must already be loaded.
 */
using System.Net.Sockets;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using ShackAssistant.Helpers;

namespace ShackAssistant.Forms
{
    public sealed partial class DxClusterForm : Form
    {
        // ── Build UI ──────────────────────────────────────────────────────
        private void BuildUi()
        {
            // Layout is suspended while the controls are added and resumed only at the end. With
            // AutoScaleDimensions of 96 and Dpi mode, the fixed pixel positions below are treated
            // as 96-DPI values and scaled on denser screens.
            SuspendLayout();
            AutoScaleDimensions = new(96f, 96f);
            AutoScaleMode       = AutoScaleMode.Dpi;
            Text            = UITheme.WindowTitle("DX Cluster Telnet Client");
            Icon            = UITheme.AppIcon;
            Font            = new Font("Arial", 9f);
            FormBorderStyle = FormBorderStyle.Sizable;
            // The border can still resize the window down to MinimumSize even though the maximize
            // button is hidden.
            MaximizeBox     = false;
            MinimumSize     = new Size(680, 460);
            Size            = new Size(720, 700);
            StartPosition   = FormStartPosition.CenterParent;

            // ── TOP PANEL ─────────────────────────────────────────────────
            var pnlTop = new Panel
            {
                Dock    = DockStyle.Top,
                Height  = 222,
                Padding = new Padding(6, 4, 6, 2)
            };

            // Band buttons (two rows)
            var grpBand = new GroupBox
            {
                Text = "Filter by band", Font = new Font("Arial", 9f, FontStyle.Bold),
                Left = 4, Top = 4, Width = 472, Height = 80
            };
            pnlTop.Controls.Add(grpBand);

            // Buttons sit on a 46 px grid with no gap, but each is drawn 44 px wide, so neighbours
            // keep a 2 px space. Rows are 26 px apart, starting 18 px below the group caption.
            const int BtnW = 46, BtnGap = 0, RowH = 26;
            int bx = 4, by = 18;
            // "ALL" is put in front of the bands, which are ordered by their lower edge, so the
            // buttons run from low to high frequency whatever order BandList holds.
            var bandOrder = BandList.OrderBy(b => b.Low).Select(b => b.Name).ToArray();
            var displayBands = new[] { "ALL" }.Concat(bandOrder).ToArray();
            for (int i = 0; i < displayBands.Length; i++)
            {
                // Ten buttons go in each row. Index 12 gives col 2, row 1, so Left = 4 + 2*46 = 96
                // and Top = 18 + 26 = 44. Rows at 18 and 44 fit inside the 80 px group.
                int col = i % 10, row = i / 10;
                // band is declared inside the loop, so each click handler captures its own band
                // name rather than the last one.
                string band = displayBands[i];
                var btn = new Button
                {
                    Text      = band,
                    Left      = bx + col * (BtnW + BtnGap),
                    Top       = by + row * RowH,
                    Width     = BtnW - 2,
                    Height    = 24,
                    FlatStyle = FlatStyle.Flat,
                    Font      = new Font("Arial", 8f)
                };
                btn.FlatAppearance.BorderSize = 1;
                // A click stores the band, repaints the button highlights and re-runs the spot
                // filter.
                btn.Click += (_, _) => { _selectedBand = band; UpdateBandHighlight(); ApplyFilter(); };
                grpBand.Controls.Add(btn);
                // Each button is kept in _bandBtns, keyed by the band name it shows.
                _bandBtns[band] = btn;
            }
            // This runs once every button exists, so the starting _selectedBand is marked before
            // any click.
            UpdateBandHighlight();

            // Mode + Regex
            var grpMode = new GroupBox
            {
                Text = "Filter", Font = new Font("Arial", 9f, FontStyle.Bold),
                Left = 4, Top = 92, Width = 447, Height = 52
            };
            pnlTop.Controls.Add(grpMode);

            // mx is a running x cursor across the group. Labels land at 8 and 194, combos at 54
            // and 242, the ⚙ button at 380 and ? at 410. The row ends at 436, inside the 447 px
            // group.
            int mx = 8;
            grpMode.Controls.Add(new Label { Text = "Mode:", Left = mx, Top = 20, AutoSize = true });
            mx += 46;
            _cmbMode = new ComboBox
            {
                Left = mx, Top = 17, Width = 130,
                DropDownStyle = ComboBoxStyle.DropDownList,
                Font = new Font("Arial", 10f)
            };
            // The combo is filled before its SelectedIndexChanged handler is attached. Filling it
            // here therefore does not call ApplyFilter while _gridSpots is still unassigned.
            RebuildModeCombo();
            _cmbMode.SelectedIndexChanged += (_, _) => ApplyFilter();
            grpMode.Controls.Add(_cmbMode);
            mx += 140;

            grpMode.Controls.Add(new Label { Text = "Regex:", Left = mx, Top = 20, AutoSize = true });
            mx += 48;
            _cmbRegex = new ComboBox
            {
                Left = mx, Top = 17, Width = 130,
                DropDownStyle = ComboBoxStyle.DropDownList,
                Font = new Font("Arial", 10f)
            };
            // The same order as the mode combo applies: fill first, then hook up ApplyFilter.
            RebuildRegexCombo();
            _cmbRegex.SelectedIndexChanged += (_, _) => ApplyFilter();
            grpMode.Controls.Add(_cmbRegex);
            mx += 138;

            var btnCfg = new Button { Text = "⚙", Left = mx, Top = 17, Width = 26, Height = 26, Font = new Font("Arial", 10f) };
            btnCfg.Click += (_, _) => OpenConfig();
            grpMode.Controls.Add(btnCfg);
            mx += 30;

            var btnHelp = new Button { Text = "?", Left = mx, Top = 17, Width = 26, Height = 26 };
            // The help text is shown in a plain message box with no icon.
            btnHelp.Click += (_, _) => MessageBox.Show(RegexHelpText,
                "Regex Filter Help", MessageBoxButtons.OK, MessageBoxIcon.None);
            grpMode.Controls.Add(btnHelp);

            // ── RIGHT COLUMN within top panel ──────────────────────────────
            // Spotting + Callsign Alert in one panel right of the band and mode filters
            var pnlRight = new Panel
            {
                Left = 480, Top = 2, Width = 226, Height = 220,
                Anchor = AnchorStyles.Top | AnchorStyles.Left
            };
            // The right column starts at x 480, just past the band group's right edge at 476. With
            // a fixed Left and a Top|Left anchor, it stays put when the form widens.
            pnlTop.Controls.Add(pnlRight);

            // ── Spotting ──────────────────────────────────────────────────
            var grpSpotting = new GroupBox
            {
                Text = "Spotting", Font = new Font("Arial", 9f, FontStyle.Bold),
                Left = 0, Top = 0, Width = 222, Height = 130
            };
            pnlRight.Controls.Add(grpSpotting);

            // The three fields are stacked 26 px apart. AddLabelPair hands each TextBox back
            // through its out parameter into the fields the Clear button empties below.
            AddLabelPair(grpSpotting, "Callsign:", out _txtSpotCall, 16);
            AddLabelPair(grpSpotting, "Freq(MHz):", out _txtSpotFreq,   42);
            AddLabelPair(grpSpotting, "Comment:", out _txtSpotComment,  68);

            _btnSendSpot = new Button
            {
                Text = "Send Spot", Left = 6, Top = 100, Width = 100, Height = 24,
                BackColor = Color.Green, ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat
            };
            _btnSendSpot.FlatAppearance.BorderSize = 0;
            _btnSendSpot.Click += (_, _) => SendSpot();
            grpSpotting.Controls.Add(_btnSendSpot);

            var btnClear = new Button
            {
                Text = "Clear", Left = 110, Top = 100, Width = 100, Height = 24,
                BackColor = Color.LightGray, FlatStyle = FlatStyle.Flat
            };
            btnClear.FlatAppearance.BorderSize = 1;
            // The handler reads _gridSpots at click time, so it can use the grid even though the
            // grid is created later in this method.
            btnClear.Click += (_, _) =>
            {
                _txtSpotCall.Clear(); _txtSpotFreq.Clear(); _txtSpotComment.Clear();
                _gridSpots.ClearSelection();
            };
            grpSpotting.Controls.Add(btnClear);

            // ── Callsign Alert ────────────────────────────────────────────
            var grpAlert = new GroupBox
            {
                Text = "Callsign Alert", Font = new Font("Arial", 9f, FontStyle.Bold),
                Left = 0, Top = 134, Width = 222, Height = 84
            };
            pnlRight.Controls.Add(grpAlert);

            // Layout: [Edit Filter] [Clear Alerts] [Play sound on alert]; 25 px high, as under Mono a
            // 24 px key drops a 9 pt label whose emoji comes from the taller Symbola font.
            var btnEditFilter  = new Button { Text = "✏️ Edit Filter",  Left = 6, Top = 20, Width = 104, Height = 25, FlatStyle = FlatStyle.Flat};
            btnEditFilter.FlatAppearance.BorderSize = 1;
            btnEditFilter.Click += (_, _) => OpenAlertConfig();
            grpAlert.Controls.Add(btnEditFilter);

            var btnClearAlerts = new Button { Text = "🗑️ Clear Alerts", Left = 112, Top = 20, Width = 104, Height = 25, FlatStyle = FlatStyle.Flat};
            btnClearAlerts.FlatAppearance.BorderSize = 1;
            // The alerted-spot collection is emptied first and then the alert view is refreshed
            // from it.
            btnClearAlerts.Click += (_, _) => { _alertedSpots.Clear(); UpdateAlerts(); };
            grpAlert.Controls.Add(btnClearAlerts);

            _chkAlertSound = new CheckBox
            {
                Text    = "Play sound on alert",
                Left = 8, Top = 52, AutoSize = true,
                Checked  = LoadAlertSoundSetting()
            };
            // Checked is set in the initializer before CheckedChanged is attached, so loading the
            // stored value does not save it straight back.
            _chkAlertSound.CheckedChanged += (_, _) => SaveAlertSoundIni();
            grpAlert.Controls.Add(_chkAlertSound);

            // ── Spotter filter (below the band and mode filters) ──────────
            var grpSpotter = new GroupBox
            {
                Text = "Spotter Filter", Font = new Font("Arial", 9f, FontStyle.Bold),
                Left = 4, Top = 152, Width = 220, Height = 66
            };
            pnlTop.Controls.Add(grpSpotter);
            // The items are ALL followed by each continent name. The flag marks which item gets
            // the ALL handler instead of the continent handler.
            var spotterItems = new[] { ("ALL", true) }
                .Concat(Continents.Select(c => (c, false))).ToArray();
            for (int ci = 0; ci < spotterItems.Length; ci++)
            {
                var (label, isAll) = spotterItems[ci];
                // Four checkboxes go in each row on a 54 by 22 px grid. Item 5 lands at col 1, row
                // 1, giving Left 58 and Top 38. Two rows fit inside the 66 px group.
                int col = ci % 4, row = ci / 4;
                var chk = new CheckBox
                {
                    Text   = label,
                    Left   = 4 + col * 54,
                    Top    = 16 + row * 22,
                    Width  = 52, Height = 18
                };
                // The starting Checked value is set before the handler is attached, so building
                // the UI does not run the change logic.
                if (isAll)
                {
                    _chkSpotterAll = chk;
                    chk.Checked = _spotterAll;
                    chk.CheckedChanged += SpotterAll_Changed;
                }
                else
                {
                    // Continent boxes are stored in _contChks by their label. The ALL box is held
                    // on its own in _chkSpotterAll.
                    _contChks[label] = chk;
                    chk.Checked = _spotterContinents.Contains(label);
                    chk.CheckedChanged += SpotterContinent_Changed;
                }
                grpSpotter.Controls.Add(chk);
            }

            // ── DX Filter (mirrors Spotter Filter) ────────────────────────
            var grpDx = new GroupBox
            {
                Text = "DX Filter", Font = new Font("Arial", 9f, FontStyle.Bold),
                Left = 228, Top = 152, Width = 220, Height = 66
            };
            pnlTop.Controls.Add(grpDx);
            // The layout and wiring match the spotter filter, but bind to _dxAll, _dxContinents,
            // _dxContChks and the Dx handlers. The group sits at x 228, right of the 220 px
            // spotter group.
            var dxItems = new[] { ("ALL", true) }
                .Concat(Continents.Select(c => (c, false))).ToArray();
            for (int ci = 0; ci < dxItems.Length; ci++)
            {
                var (label, isAll) = dxItems[ci];
                int col = ci % 4, row = ci / 4;
                var chk = new CheckBox
                {
                    Text = label,
                    Left = 4 + col * 54, Top = 16 + row * 22,
                    Width = 52, Height = 18
                };
                if (isAll)
                {
                    _chkDxAll = chk;
                    chk.Checked = _dxAll;
                    chk.CheckedChanged += DxAll_Changed;
                }
                else
                {
                    _dxContChks[label] = chk;
                    chk.Checked = _dxContinents.Contains(label);
                    chk.CheckedChanged += DxContinent_Changed;
                }
                grpDx.Controls.Add(chk);
            }

            // ── TAB CONTROL ───────────────────────────────────────────────
            int tabHeaderH = (int)(DeviceDpi / 96f * 28);  // 28 logical px
            // Together with tabHeaderH, this value is scaled by hand from DeviceDpi, and the cast
            // truncates. At 120 DPI, 28 becomes 35 and 10 becomes 12.
            int tabHPad    = (int)(DeviceDpi / 96f * 10);  // 10 logical px horizontal padding
            _tab = new GhostFreeTabControl
            {
                Dock     = DockStyle.Fill,
                ItemSize = new Size(0, tabHeaderH),
                SizeMode = TabSizeMode.Normal,
                Padding  = new Point(tabHPad, 0) // no vertical padding fixes text cutoff
            };

            // Tab 1: Spots
            var tabSpots  = new TabPage("Spots");
            var tabAlerts = new TabPage("Alerts");
            _tabClusters  = new TabPage("Clusters");
            _tabConsole    = new TabPage("Console");
            // The tab strip reads Spots, Alerts, Console, Clusters, which is not the order the
            // pages are created in.
            _tab.TabPages.AddRange(new[] { tabSpots, tabAlerts, _tabConsole, _tabClusters });

            // Spots tab content
            var spotsPanel = new Panel { Dock = DockStyle.Fill };
            tabSpots.Controls.Add(spotsPanel);

            // The spots grid and the alerts grid are both built by MakeSpotGrid.
            _gridSpots = MakeSpotGrid();
            _gridSpots.Dock = DockStyle.Fill;
            _gridSpots.MouseClick += (_, e) =>
            {
                // A right-click anywhere on the grid clears the selection.
                if (e.Button == MouseButtons.Right)
                    _gridSpots.ClearSelection();
            };
            _gridSpots.CellMouseDown += (_, e) =>
            {
                // On a right mouse-down, a header or empty-area hit (index -1) only clears the
                // selection. A cell hit leaves just that cell's row selected.
                if (e.Button != MouseButtons.Right) return;
                if (e.RowIndex < 0 || e.ColumnIndex < 0) { _gridSpots.ClearSelection(); return; }
                _gridSpots.ClearSelection();
                _gridSpots.Rows[e.RowIndex].Selected = true;
            };
            // The Fill grid is added before the Top-docked toolbar. WinForms docks the last-added
            // control first, so the toolbar claims the top edge and the grid fills what is left.
            spotsPanel.Controls.Add(_gridSpots);

            // Band Map toggle: toolbar at top (Button opens band map, CheckBox toggles auto) + legend strip
            var bandMapTool = new Panel { Dock = DockStyle.Top, Height = 30 };
            var btnBandMap  = new Button
            {
                Text      = "📡 Band Map",
                Left      = 6, Top = 3, Width = 100, Height = 24,
                FlatStyle = FlatStyle.Flat,
                Font      = new Font("Arial", 8.5f)
            };
            btnBandMap.FlatAppearance.BorderSize = 1;
            btnBandMap.Click += (_, _) => OpenBandMap();
            bandMapTool.Controls.Add(btnBandMap);

            _chkBandMapAuto = new CheckBox
            {
                Text    = "Open with DX Cluster",
                Left    = btnBandMap.Right + 8, Top = 3, Height = 24,
                AutoSize = false,
                Font    = new Font("Arial", 8.5f),
                Checked = LoadIniValue("Settings", "bandmap_with_cluster", "0") == "1"
            };
            // AutoSize is off, so the width comes from the measured caption plus 24 px for the
            // check glyph and its gap.
            _chkBandMapAuto.Width = TextRenderer.MeasureText(_chkBandMapAuto.Text, _chkBandMapAuto.Font).Width + 24;
            _chkBandMapAuto.CheckedChanged += (_, _) =>
            {
                // The setting is stored as "1" or "0". Turning it on while spots are listed opens
                // the band map at once.
                WriteIni("Settings", "bandmap_with_cluster", _chkBandMapAuto.Checked ? "1" : "0");
                if (_chkBandMapAuto.Checked && _gridSpots.Rows.Count > 0)
                    OpenBandMap();
            };
            bandMapTool.Controls.Add(_chkBandMapAuto);
            spotsPanel.Controls.Add(bandMapTool);

            var specLegend = BuildLegendPanel();
            spotsPanel.Controls.Add(specLegend);

            // Alerts tab content
            var alertsPanel = new Panel { Dock = DockStyle.Fill };
            tabAlerts.Controls.Add(alertsPanel);

            _gridAlerts = MakeSpotGrid();
            _gridAlerts.Dock = DockStyle.Fill;
            _gridAlerts.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            _gridAlerts.CellClick += (_, e) =>
            {
                // Clicks on the header row (index -1) are ignored.
                if (e.RowIndex < 0) return;
                var row  = _gridAlerts.Rows[e.RowIndex];
                // Cells are read by column name, and null values become empty strings.
                var freq = row.Cells["Freq"].Value?.ToString() ?? "";
                var call = row.Cells["Callsign"].Value?.ToString() ?? "";
                var spot = new Spot();
                // Commas are stripped before an invariant-culture parse, so "14,025.5" becomes
                // 14025.5. If parsing fails, FreqKhz keeps its default.
                if (decimal.TryParse(freq.Replace(",",""), System.Globalization.NumberStyles.Any,
                    System.Globalization.CultureInfo.InvariantCulture, out var f))
                    spot.FreqKhz = f;
                spot.Call = call;
                // Only the frequency and callsign are filled into the new Spot before it is passed
                // on along with the callsign.
                ZC.TriggerDxRadioTune(DXE(spot), callsign: call);
            };
            alertsPanel.Controls.Add(_gridAlerts);

            // Clusters tab content
            _gridClusters = new DataGridView
            {
                Dock = DockStyle.Fill,
                ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize,
                SelectionMode               = DataGridViewSelectionMode.FullRowSelect,
                MultiSelect                 = false,
                ReadOnly                    = true,
                AllowUserToAddRows          = false,
                AllowUserToResizeRows       = false,
                RowHeadersVisible           = false,
                AutoSizeColumnsMode         = DataGridViewAutoSizeColumnsMode.Fill,
                Font                        = new Font("Arial", 9f)
            };
            _gridClusters.ColumnHeadersDefaultCellStyle.Font      = new Font("Arial", 9f, FontStyle.Bold);
            _gridClusters.ColumnHeadersDefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
            _gridClusters.DefaultCellStyle.Alignment              = DataGridViewContentAlignment.MiddleCenter;
            // Fill weights of 55 and 20 give Host about 73% of the width and Port about 27%.
            _gridClusters.Columns.AddRange(
                new DataGridViewTextBoxColumn { Name="Host", HeaderText="Host",  FillWeight=55,
                    SortMode=DataGridViewColumnSortMode.NotSortable },
                new DataGridViewTextBoxColumn { Name="Port", HeaderText="Port",  FillWeight=20,
                    SortMode=DataGridViewColumnSortMode.NotSortable }
            );
            _gridClusters.CellDoubleClick += (_, e) =>
            {
                // The row index is used directly as an index into _clusters. Header clicks (-1)
                // and rows past the list's end are ignored.
                if (e.RowIndex < 0 || e.RowIndex >= _clusters.Count) return;
                _selectedCluster = _clusters[e.RowIndex];
                // Picking a host only stores it and shows its DisplayName in the connection bar.
                // Connecting is left to the Connect button.
                _lblHost.Text = _selectedCluster.DisplayName;
            };

            // Grid panel fills the Clusters tab
            var clusterGridPanel = new Panel { Dock = DockStyle.Fill };
            _tabClusters.Controls.Add(clusterGridPanel);
            clusterGridPanel.Controls.Add(_gridClusters);

            // Search bar — X clears text when search is active
            var findBorder = new Panel { Dock = DockStyle.Top, Height = 30 };
            _txtClusterFind = new TextBox { Left = 6, Top = 4, Width = 220, Font = new Font("Arial", 9f) };
            CueBanner.Set(_txtClusterFind, "Search hosts…");
            // Every change to the search text rebuilds the host grid.
            _txtClusterFind.TextChanged += (_, _) => RefreshClusterGrid();
            findBorder.Controls.Add(_txtClusterFind);
            _lblClusterCount = new Label
            {
                Left = 232, Top = 7, Width = 220, Height = 18,
                ForeColor = SystemColors.GrayText, Font = new Font("Arial", 9f)
            };
            findBorder.Controls.Add(_lblClusterCount);
            clusterGridPanel.Controls.Add(findBorder);

            // CRUD buttons — own bottom strip
            var borderClusters = new Panel { Dock = DockStyle.Bottom, Height = 34 };
            clusterGridPanel.Controls.Add(borderClusters);
            var btnAdd  = new Button { Text = "+ Add",    Left = 6,   Top = 4, Width = 70, Height = 24 };
            var btnEdit = new Button { Text = "✏ Edit",   Left = 82,  Top = 4, Width = 70, Height = 24 };
            var btnDel  = new Button { Text = "✕ Delete", Left = 158, Top = 4, Width = 70, Height = 24 };
            btnAdd.Click  += (_, _) => { if (HostEditorDialog.ShowAdd(this)) RefreshClusterGrid(); };
            // Edit runs only when a current row exists that maps into _clusters. The grid is
            // rebuilt only if the dialog returns true.
            btnEdit.Click += (_, _) => { if (_gridClusters.CurrentRow is { } r && r.Index < _clusters.Count && HostEditorDialog.ShowEdit(_clusters[r.Index], this)) RefreshClusterGrid(); };
            btnDel.Click  += (_, _) => HostDeleteButton_Click();
            borderClusters.Controls.AddRange(new Control[] { btnAdd, btnEdit, btnDel });

            // Connection bar
            var grpConn = new GroupBox
            {
                Text = "Connection", Dock = DockStyle.Bottom, Height = 66
            };
            // Of the two Bottom-docked panels, grpConn is added last and so docks first. That puts
            // the connection bar at the very bottom, with the add/edit/delete strip just above it.
            clusterGridPanel.Controls.Add(grpConn);
            var lblHostCaption = new Label { Text = "Host:", Left = 4, Top = 17, AutoSize = true };
            grpConn.Controls.Add(lblHostCaption);

            _lblHost = new Label
            {
                Left = 42, Top = 17, Width = 220, Height = 18,
                BorderStyle     = BorderStyle.Fixed3D,
                TextAlign       = ContentAlignment.MiddleLeft
            };
            grpConn.Controls.Add(_lblHost);

            _btnConnect = new Button
            {
                Text = "Connect", Left = 268, Top = 12,
                Width = 82, Height = 22
            };
            _btnConnect.Click += (_, _) => ConnectToggle();
            grpConn.Controls.Add(_btnConnect);

            _chkAutoReconnect = new CheckBox
            {
                Text     = "Auto reconnect",
                Left     = 150, Top = 39,
                AutoSize = true,
                Checked  = LoadIniValue("Settings", "AutoReconnect", "0") == "1"
            };
            _chkAutoReconnect.CheckedChanged += (_, _) =>
                WriteIni("Settings", "AutoReconnect", _chkAutoReconnect.Checked ? "1" : "0");
            grpConn.Controls.Add(_chkAutoReconnect);

            var lblLoginCaption = new Label { Text = "Login:", Left = 4, Top = 40, AutoSize = true };
            grpConn.Controls.Add(lblLoginCaption);

            // The login name is prefilled from the user key of the LOGIN section.
            _txtLogin = new TextBox
            {
                Left = 42, Top = 37, Width = 100, Height = 22,
                Text = LoadIniValue("LOGIN", "user", "")
            };
            grpConn.Controls.Add(_txtLogin);

            grpConn.Resize += (_, _) =>
            {
                int w = grpConn.ClientSize.Width;
                // 42 px is the left offset of the field, and 108 px leaves room for the connect
                // button on the right. The width never drops below 40. For example, a 400 px group
                // gives 250 px. The login box keeps its width, so "Auto reconnect" stays beside it.
                _lblHost.Width  = Math.Max(40, w - 42 - 108);
                // The button is right-aligned 3 px from the edge but never moves left of 268 = 42
                // + 220 + 6, its place beside the host label's starting width. A 400 px group puts
                // it at 315.
                _btnConnect.Left = Math.Max(42 + 220 + 6, w - 3 - 82);
            };

            // The host grid is filled only now, after every cluster-tab control it might update
            // has been created.
            RefreshClusterGrid();

            // Console tab content
            _txtConsole = new RichTextBox
            {
                Dock        = DockStyle.Fill,
                BackColor   = Color.Black,
                ForeColor   = Color.White,
                Font        = new Font("Courier New", 9f),
                ReadOnly    = true,
                ScrollBars  = RichTextBoxScrollBars.Vertical
            };
            var grpConsole = new GroupBox
            {
                Text = "DX Cluster Console", Font = new Font("Arial", 9f, FontStyle.Bold),
                Dock = DockStyle.Fill
            };
            // The Fill console box is added before the Bottom input strip, so the strip keeps its
            // 32 px and the text area takes the rest.
            grpConsole.Controls.Add(_txtConsole);
            var borderConsoleInput = new Panel { Dock = DockStyle.Bottom, Height = 32, Padding = new Padding(4) };
            _txtConsoleInput = new TextBox
            {
                Font            = new Font("Courier New", 9f), Dock = DockStyle.Fill,
                PlaceholderText = "Type command and press Enter or Send…"
            };
            var btnConsoleSend = new Button { Text = "Send", Dock = DockStyle.Right, Width = 64, Font = new Font("Arial", 9f) };
            btnConsoleSend.Click += (_, _) => SendConsoleCommand();
            _txtConsoleInput.KeyDown += (_, e) =>
            {
                if (e.KeyCode == Keys.Return)
                {
                    // Marking the key handled and suppressing the key press stops Enter from
                    // reaching the single-line box as a character.
                    e.Handled = e.SuppressKeyPress = true;
                    SendConsoleCommand();
                }
            };
            borderConsoleInput.Controls.Add(_txtConsoleInput);
            // Added after the Fill input, the Send button docks to the right first, and the input
            // fills the remaining width.
            borderConsoleInput.Controls.Add(btnConsoleSend);
            grpConsole.Controls.Add(borderConsoleInput);
            _tabConsole.Controls.Add(grpConsole);

            // _tab (Fill) is added before pnlTop so the top panel claims its 222 px first and the
            // tabs take what remains.
            Controls.Add(_tab);
            Controls.Add(pnlTop);

            // Status label at top — visible only when connected
            _lblNet = new Label
            {
                Dock      = DockStyle.Top,
                Height    = 22,
                Visible   = false,
                AutoEllipsis = true,
                TextAlign = ContentAlignment.MiddleLeft,
                Padding   = new Padding(6, 0, 6, 0),
                Font      = new Font("Arial", 9f, FontStyle.Bold),
                BackColor = AppTheme.Pick(Color.FromArgb(225, 235, 245), Color.FromArgb(50, 60, 75)),
                ForeColor = AppTheme.Pick(Color.FromArgb(30, 50, 80),    Color.FromArgb(190, 210, 235))
            };
            // Added last, the status label docks first and sits above pnlTop when visible. While
            // hidden, it takes no space.
            Controls.Add(_lblNet);

            // Passing false resumes layout without forcing a pass now; the pending layout runs on
            // the next layout cycle.
            ResumeLayout(false);
        }
    }
}
