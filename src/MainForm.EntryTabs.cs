using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Cursors = System.Windows.Forms.Cursors;
using System.Text.Json;
using System.Windows.Forms;
using ShackAssistant.Forms;
using ShackAssistant.Helpers;
using ShackAssistant.Models;
using Newtonsoft.Json.Linq;

namespace ShackAssistant
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Wires the entry notebook's pages and controls to layout, tab marks and the station fields.
        /// </summary>
        private void WireEntryTabs()
        {
            tabEntry.Resize += (s, e) => PlaceEntryFrame();                     // the notebook reports its NEW width via Resize, after it has resized itself.
            pgEntryQso.Resize += (s, e) => PlaceEntryFrame();
            tabEntry.VisibleChanged += (s, e) => PlaceEntryFrame();
            // This re-places the frame once the form is active, covering widths that were wrong
            // while it was hidden.
            Activated += (s, e) => PlaceEntryFrame();
            tabEntry.SelectedIndexChanged += (s, e) => EntryTabChosen();        // land on the first control without arming focus-follows-tabs.
            cmbSatellite.SelectedIndexChanged += (s, e) => UpdateEntryTabMarks();
            cmbPropagation.SelectedIndexChanged += (s, e) => UpdateEntryTabMarks();
            cmbBandRx.SelectedIndexChanged += (s, e) => UpdateEntryTabMarks();
            // The band is set before the marks are updated, so the Prop dot already counts the new
            // band.
            txtFreqRx.TextChanged += (s, e) => { BandRxFromFrequency(); UpdateEntryTabMarks(); };
            _autoCq = new AutoText(txtCqZone);
            _autoItu = new AutoText(txtItuZone);
            _autoState = new AutoText(txtState);
            cmbCountry.SelectedIndexChanged += (s, e) => CountryChosen();
            cmbCountry.DropDown += (s, e) => EnsureCountryList();               // fill the list the first time it is opened.
            foreach (var t in new[] { txtCqZone, txtItuZone })
                t.KeyPress += (s, e) => { if (!char.IsControl(e.KeyChar) && !char.IsDigit(e.KeyChar)) e.Handled = true; };
            foreach (var t in new[] { txtState, txtCqZone, txtItuZone, txtArrlSect })
                t.TextChanged += (s, e) => UpdateEntryTabMarks();
            foreach (var c in new[] { cmbQslSent, cmbQslSentVia, cmbQslRcvd, cmbQslRcvdVia })
                c.SelectedIndexChanged += (s, e) => UpdateEntryTabMarks();
            chkRetainSat.CheckedChanged += (s, e) => UpdateEntryTabMarks();
            // Click fires for the user's mouse or keyboard action, not when Checked is set in
            // code. Because of that, the automatic ticks in FollowQoRetain do not clear the flag.
            chkRetainSat.Click += (s, e) => _retainSatByQo = false;             // a click makes the box a user choice, not an automatic one
            chkRetainQsl.CheckedChanged += (s, e) => UpdateEntryTabMarks();
            UpdateStationAuto(txtCallsign.Text.Trim().ToUpperInvariant());
            UpdateEntryTabMarks();
        }

        /// <summary>
        /// Re-arms both entry checkboxes for a new logbook.
        /// </summary>
        private void ResetRetains()
        {
            chkRetainQsl.Checked = false;
            chkRetainSat.Checked = false;
            _retainSatByQo = false;
            // Forgetting the last seen mode makes the next FollowQoRetain treat QO mode as newly
            // started and tick the box again.
            _qoModeSeen = false;
            WipeSatTab();
            WipeQslTab();
            _qoSatFilled = false;
            ApplyQoSatFields();
        }

        /// <summary>
        /// Clears all Prop tab controls.
        /// </summary>
        private void WipeSatTab()
        {
            if (cmbSatellite.Items.Count > 0) cmbSatellite.SelectedIndex = 0;
            if (cmbPropagation.Items.Count > 0) cmbPropagation.SelectedIndex = 0;
            txtFreqRx.Text = "";
            if (cmbBandRx.Items.Count > 0) cmbBandRx.SelectedIndex = 0;
            _satFilled = false;
            if (_satOn) ApplySatFields();
        }

        /// <summary>
        /// Ticks the Prop retain box automatically when QO mode starts and unticks it again when it ends, unless the user took it over.
        /// </summary>
        private void FollowQoRetain()
        {
            bool wanted = QoRowWanted();
            // Only a change into or out of QO mode acts. Repeated calls in the same mode leave the
            // box alone.
            if (wanted == _qoModeSeen) return;
            _qoModeSeen = wanted;
            if (wanted)
            {
                // A box the user had already ticked is not flagged, so it is never unticked when
                // QO mode ends.
                if (!chkRetainSat.Checked) { chkRetainSat.Checked = true; _retainSatByQo = true; }
            }
            else if (_retainSatByQo)
            {
                _retainSatByQo = false;
                chkRetainSat.Checked = false;
            }
        }

        /// <summary>
        /// Writes the QSL sent and received choices into the record.
        /// </summary>
        private void ApplyQslTab(QsoRecord rec)
        {
            string today = DateTime.UtcNow.ToString("yyyy-MM-dd");
            string sent = cmbQslSent.SelectedItem?.ToString() ?? "";
            string rcvd = cmbQslRcvd.SelectedItem?.ToString() ?? "";
            // Only "Yes" stamps today's UTC date; other answers leave any date already on the
            // record.
            if (sent.Length > 0) { rec.QslSent = EditQsoForm.ConfirmCode(sent); if (sent == "Yes") rec.QslSentDate = today; }  // "" stays "" - left blank for later
            if (rcvd.Length > 0) { rec.QslReceived = EditQsoForm.ConfirmCode(rcvd); if (rcvd == "Yes") rec.QslReceivedDate = today; }
            // Unlike sent and received, the via fields are always written, as "" when nothing is
            // selected.
            rec.QslSentVia = cmbQslSentVia.SelectedItem?.ToString() ?? "";
            rec.QslReceivedVia = cmbQslRcvdVia.SelectedItem?.ToString() ?? "";
        }

        /// <summary>
        /// Clears all QSL sent and received controls.
        /// </summary>
        private void WipeQslTab()
        {
            foreach (var c in new[] { cmbQslSent, cmbQslSentVia, cmbQslRcvd, cmbQslRcvdVia })
                if (c.Items.Count > 0) c.SelectedIndex = 0;
        }

        /// <summary>
        /// Fills the entry country list on first use, sorted by name. Not filtered to the callsign: the operator may be mobile or DXpeditioning, and a fixed list could not go empty and leave them nothing to correct.
        /// </summary>
        private void EnsureCountryList()
        {
            // The list is filled only once. If _dxcc is null, the list stays empty and the next
            // DropDown tries again.
            if (cmbCountry.Items.Count > 0 || _dxcc == null) return;
            _countrySetting = true;
            // The blank first item is what SelectCountry falls back to when no code matches.
            cmbCountry.Items.Add(new CountryItem("", ""));
            foreach (var (code, name) in _dxcc.CurrentEntities().OrderBy(e => e.Item2, StringComparer.OrdinalIgnoreCase))
                cmbCountry.Items.Add(new CountryItem(code, name));
            _countrySetting = false;
        }

        /// <summary>
        /// Selects the country item matching a DXCC code. Selects the blank first item when none matches.
        /// </summary>
        private void SelectCountry(string code)
        {
            // The guard stops this programmatic selection from being read by CountryChosen as a
            // choice by hand.
            _countrySetting = true;
            var hit = cmbCountry.Items.Cast<CountryItem>().FirstOrDefault(i => i.Code == code);
            if (hit != null) cmbCountry.SelectedItem = hit;
            else if (cmbCountry.Items.Count > 0) cmbCountry.SelectedIndex = 0;
            _countrySetting = false;
        }

        /// <summary>
        /// The country to SAVE: the chosen item, but only after the user deviated from the callsign-derived one. Returns nothing for a QSO left to follow the call, which keeps a wrong first guess from being locked into the logbook.
        /// </summary>
        private CountryItem? CountryByHand()
        {
            // The blank item never counts, even when _countryManual is set.
            return _countryManual && cmbCountry.SelectedItem is CountryItem c && c.Code.Length > 0 ? c : null;
        }

        /// <summary>
        /// Counts a choice by hand only as one that differs from the identified country.
        /// </summary>
        private void CountryChosen()
        {
            if (_countrySetting) return;
            var chosen = cmbCountry.SelectedItem as CountryItem;
            // Picking the blank item or the callsign's own country does not count as a choice by
            // hand.
            _countryManual = chosen != null && chosen.Code.Length > 0 && chosen.Code != _countryAuto;
            // The combo snaps back to the callsign's country, so picking blank shows the derived
            // country again, or blank when there is none.
            if (!_countryManual) SelectCountry(_countryAuto);
            ShowCountryNote();
        }

        /// <summary>
        /// Shows the identified country as secondary text.
        /// </summary>
        private void ShowCountryNote()
        {
            var hand = CountryByHand();
            if (hand != null)
            {
                lblStCountryVal.Text = "DXCC " + hand.Code + " - chosen by hand";
                lblStCountryVal.ForeColor = SystemColors.ControlText;
            }
            else
            {
                lblStCountryVal.Text = _countryAutoNote;
                lblStCountryVal.ForeColor = SystemColors.GrayText;
            }
            cmbCountry.ForeColor = _countryManual ? SystemColors.WindowText : SystemColors.GrayText;
        }

        /// <summary>
        /// Offers zone and state values identified from the callsign without writing them into the entry.
        /// </summary>
        private void UpdateStationAuto(string call)
        {
            if (_autoCq == null) return;
            // Calls shorter than 3 characters are not looked up; country and zones then go blank.
            var hit = call.Length >= 3 ? _dxcc?.Lookup(call, true, true) : null;
            _countryAuto = hit?.EntityCode ?? "";
            _countryAutoNote = hit == null ? "" : "DXCC " + hit.EntityCode + ", " + ContinentName(hit.Continent);
            EnsureCountryList();                        // the list fills on first use; selecting before it has items selects nothing and leaves the "" sentinel there.
            // A country chosen by hand survives edits to the callsign until WipeStationTab clears
            // it.
            if (!_countryManual) SelectCountry(_countryAuto);
            ShowCountryNote();
            _autoCq.SetAuto(hit != null ? hit.CqZone.ToString() : "");
            _autoItu.SetAuto(hit != null ? hit.ItuZone.ToString() : "");
            // Only the QRZ.com lookup offers a state, so every callsign change withdraws the old
            // one.
            _autoState.SetAuto("");
        }

        /// <summary>
        /// Offers QRZ.com zone and state data without writing it into the entry.
        /// </summary>
        private void StationFromQrz(QrzInfo info)
        {
            if (_autoCq == null) return;
            string state = info.Get("state").Trim().ToUpperInvariant();
            // An empty or out-of-range QRZ field leaves the callsign-derived offer in place.
            if (state.Length > 0) _autoState.SetAuto(state);
            // Non-numeric zones are ignored, as are zones outside the accepted range; ITU zones
            // must be 1 to 90.
            if (int.TryParse(info.Get("cqzone").Trim(), out int cq) && cq >= 1 && cq <= 40) _autoCq.SetAuto(cq.ToString());
            if (int.TryParse(info.Get("ituzone").Trim(), out int itu) && itu >= 1 && itu <= 90) _autoItu.SetAuto(itu.ToString());
        }

        /// <summary>
        /// Clears offered station zones and state, then offers them again from the current callsign.
        /// </summary>
        private void WipeStationTab()
        {
            _autoState?.Reset("");
            txtArrlSect.Text = "";
            _countryManual = false;                                                     // a new QSO falls back to the callsign.
            var hit = txtCallsign.Text.Trim().Length >= 3 ? _dxcc?.Lookup(txtCallsign.Text.Trim().ToUpperInvariant(), true, true) : null;
            _autoCq?.Reset(hit?.CqZone.ToString() ?? "");
            _autoItu?.Reset(hit?.ItuZone.ToString() ?? "");
            UpdateStationAuto(txtCallsign.Text.Trim().ToUpperInvariant());
        }

        /// <summary>
        /// Places the QSO entry frame. Single-call SCP and standalone entry put grpQsoEntry straight on pnlOuter with the notebook hidden; QSO entry re-parents the same frame into pgEntryQso and sizes the notebook to fit it. Returns how much taller the notebook is than the frame.
        /// </summary>
        private int FitEntryNotebook(bool contest, int top)
        {
            // This is null when focus is outside the frame, and then focus is not moved
            // afterwards.
            var focused = grpQsoEntry.ContainsFocus ? FocusedIn(grpQsoEntry) : null;        // SetBounds on a re-parent keeps focus but can drop the caret.
            int notebookGrowth;
            if (contest)
            {
                tabEntry.Visible = false;                   // no strip in SCP or standalone entry
                // The frame is moved only when it has another parent, and it is removed from the
                // old one before being added.
                if (!ReferenceEquals(grpQsoEntry.Parent, pnlOuter))                        // keep SCP/standalone grouped-entry controls on the single-call lower layout.
                {
                    grpQsoEntry.Parent?.Controls.Remove(grpQsoEntry);
                    pnlOuter.Controls.Add(grpQsoEntry);
                }
                grpQsoEntry.Text = "QSO Entry";
                // The frame takes the notebook's left and width so both layouts line up.
                grpQsoEntry.SetBounds(tabEntry.Left, top, tabEntry.Width, grpQsoEntry.Height);
                notebookGrowth = 0;
            }
            else
            {
                if (!ReferenceEquals(grpQsoEntry.Parent, pgEntryQso))
                {
                    grpQsoEntry.Parent?.Controls.Remove(grpQsoEntry);  // detach from pnlOuter
                    pgEntryQso.Controls.Add(grpQsoEntry);           // attach to the QSO Entry page
                }

                // The same group frame is the page's single border.
                grpQsoEntry.Text = "";
                Point frameOffset = EntryFrameOffset;
                // The page height is taken from the frame height plus its vertical offset, less 2.
                // For example, a 200 px frame at offset Y 4 gives 202.
                var headerTop = grpQsoEntry.Height + frameOffset.Y - 2;
                // The page has to be DISPLAYED before .NET will report its real
                // display rectangle.
                tabEntry.Visible = true;
                // Reading Handle forces the notebook's window to exist, so DisplayRectangle
                // reflects the real tab strip.
                _ = tabEntry.Handle;
                // Chrome is the tab strip plus borders. For example, a 300 px notebook with a 276
                // px display area gives 24, so the notebook ends up 24 px taller than the header
                // height.
                var chrome = tabEntry.Height - tabEntry.DisplayRectangle.Height;
                tabEntry.SetBounds(tabEntry.Left, top, tabEntry.Width, headerTop + chrome);
                PlaceEntryFrame();
                // Returned growth is the notebook resize only.
                notebookGrowth = tabEntry.Height - grpQsoEntry.Height;
            }

            // A control that was hidden or disabled by the re-layout cannot take focus and is
            // skipped.
            if (focused != null && focused.CanFocus) focused.Focus();        // give focus back to where it was.
            // A layout change can start or end QO mode, so the retain box is rechecked.
            FollowQoRetain();
            return notebookGrowth;
        }

        private void PlaceEntryFrame()
        {
            // In SCP or standalone layout the frame sits on pnlOuter, and its bounds come from
            // FitEntryNotebook instead.
            if (!ReferenceEquals(grpQsoEntry.Parent, pgEntryQso)) return;
            Point o = EntryFrameOffset;
            int w = tabEntry.DisplayRectangle.Width;
            // A display width under half the notebook means the value is stale. Using it would
            // squeeze the frame to a sliver.
            if (w < tabEntry.Width / 2)                 // the notebook has not sized itself yet, or the form is hidden.
            {
                // The page width is used if it looks sized; otherwise the notebook width less 8 is
                // used as an estimate.
                int backup = pgEntryQso.Width >= tabEntry.Width / 2 ? pgEntryQso.Width : tabEntry.Width - 8;
                // The flag keeps the warning from repeating on every Resize and Activated.
                if (!_entryWidthSaid)
                {
                    _entryWidthSaid = true;
                    AppLogger.App.Warn($"QSO Entry: the notebook reported a display width of {w} (notebook {tabEntry.Width} x {tabEntry.Height}, " +
                        $"page {pgEntryQso.Width}, handle {tabEntry.IsHandleCreated}, visible {tabEntry.Visible}, window {WindowState}); used {backup}");
                }
                w = backup;
            }
            if (w <= 0) return;                         // first run: the window has not been shown yet.
            // The frame is inset by the offset on both sides. For example, a 600 px display with X
            // 3 gives 594.
            int frameWidth = w - 2 * o.X;
            // Bounds are set only when they differ, because this runs on every Resize,
            // VisibleChanged and Activated.
            if (grpQsoEntry.Left != o.X || grpQsoEntry.Top != o.Y || grpQsoEntry.Width != frameWidth)
                grpQsoEntry.SetBounds(o.X, o.Y, frameWidth, grpQsoEntry.Height);
        }

        /// <summary>
        /// The focused control under root, if focus is inside it.
        /// </summary>
        private static Control? FocusedIn(Control root)
        {
            foreach (Control c in root.Controls)
            {
                if (c.Focused) return c;
                // The search is depth-first and returns the innermost focused control.
                if (c.ContainsFocus && FocusedIn(c) is Control found) return found;
            }
            return null;
        }

        /// <summary>
        /// True when c is a data-entry control on one of the entry pages other than the QSO page.
        /// </summary>
        private bool OnEntryPage(Control c)
        {
            // Only text and combo boxes placed directly on a page count; the QSO page is excluded.
            bool on = c.Parent is TabPage p && p.Parent == tabEntry && p != pgEntryQso && (c is TextBox || c is ComboBox);
            return on;
        }

        /// <summary>
        /// After landing on a tab, focus its first control directly, without handing focus to a control on another tab.
        /// </summary>
        private void EntryTabChosen()
        {
            // A tab change made while focus is elsewhere leaves focus where it is.
            if (!tabEntry.ContainsFocus) return;
            if (tabEntry.SelectedTab == pgEntryQso) txtCallsign.Focus();
            else tabEntry.SelectedTab?.SelectNextControl(null, true, true, true, false);
        }

        /// <summary>
        /// Shows which entry pages have data: "Prop" and "QSL" get a dot once anything was chosen, "Refs" once My Refs are set; the Station page carries no dot. Titles are padded on the left to make room for the painted dot.
        /// </summary>
        private void UpdateEntryTabMarks()
        {
            bool prop = Chosen(cmbSatellite) || Chosen(cmbPropagation) || Chosen(cmbBandRx) || txtFreqRx.Text.Trim().Length > 0;
            SetMark(pgEntrySat, "Prop", prop, chkRetainSat.Checked);
            // The Station page keeps a plain title with no padding and no dot.
            if (pgEntryStation.Text != "Station") pgEntryStation.Text = "Station";
            if (UITheme.TabDot(pgEntryStation) != null) UITheme.SetTabDot(pgEntryStation, null);
            bool qsl = Chosen(cmbQslSent) || Chosen(cmbQslSentVia) || Chosen(cmbQslRcvd) || Chosen(cmbQslRcvdVia);
            SetMark(pgEntryQsl, "QSL", qsl, chkRetainQsl.Checked);
            // Refs is never marked as filled; it shows only the retain colour while My Refs are
            // set.
            SetMark(pgEntryRefs, "Refs", false, _logbook != null && MyRefs.Any(_logbook.Station));   // its marks (park, summit, locator) are on the Station logbook
        }

        /// <summary>
        /// True when the combo box has a non-blank selection.
        /// </summary>
        private static bool Chosen(ComboBox c) => (c.SelectedItem?.ToString() ?? "").Trim().Length > 0;
        // A dot marks that a page has something in it. The dot is PAINTED, not
        // typed. Retained data gets the active colour so a page kept from the last
        // QSO stands out as carried over rather than looking freshly filled.
        private static void SetMark(TabPage page, string title, bool on, bool retain = false)
        {
            // The four leading spaces leave room for the painted dot.
            string label = "    " + title;
            // Title and dot are assigned only on change, because this runs on every keystroke in
            // the watched fields.
            if (page.Text != label) page.Text = label;
            // Retained beats filled, so a page carried over never looks newly entered.
            var color = retain ? UITheme.DotActive : on ? UITheme.DotFilled : UITheme.DotIdle;
            if (UITheme.TabDot(page) != color)
                UITheme.SetTabDot(page, color);
        }

        /// <summary>
        /// The Rx Frequency box as Hamlib and the logbook want it: hertz in the invariant culture, blank when nothing usable is there.
        /// </summary>
        private string EntryRxFrequency()
        {
            // A comma is read as a decimal point: "14,074" parses as 14.074. A value with both
            // separators, such as "1,000.5", becomes "1.000.5", fails to parse, and gives blank.
            string t = txtFreqRx.Text.Trim().Replace(',', '.');
            // Zero, negative or unparseable input gives "" rather than a number.
            return double.TryParse(t, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double hz) && hz > 0
                ? hz.ToString(System.Globalization.CultureInfo.InvariantCulture) : "";
        }

        /// <summary>
        /// Follows the frequency: typing into Rx Frequency sets Rx Band too, so the two cannot disagree. The reverse is not done - a band pick must not drag the frequency with it.
        /// </summary>
        private void BandRxFromFrequency()
        {
            // A blank frequency fails to parse, so Rx Band keeps its current pick.
            if (!double.TryParse(EntryRxFrequency(), System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out double hz)) return;
            string b = BandFor(hz);
            // A band that is not in the list leaves the current pick unchanged.
            if (b.Length > 0 && cmbBandRx.Items.Contains(b)) cmbBandRx.SelectedItem = b;
        }

        private bool Frozen => _frozen > 0;

        /// <summary>
        /// Holds WM_SETREDRAW off until the returned handle is disposed. Nests.
        /// </summary>
        private IDisposable FreezeDrawing()
        {
            // The count rises on every call, but redraw is switched off only by the outermost
            // freeze, and only when the window can paint. _redrawOff records whether it really
            // went off, so EndFreeze never turns on a redraw it did not turn off.
            if (_frozen++ == 0 && IsHandleCreated && Visible && WindowState != FormWindowState.Minimized)
            {
                // Only while shown and not minimized.
                SendMessage(Handle, WM_SETREDRAW, IntPtr.Zero, IntPtr.Zero);
                _redrawOff = true;
            }
            return new Thaw(this);
        }

        private void EndFreeze()
        {
            // Inner thaws only drop the count. Every FreezeDrawing needs exactly one matching
            // dispose, or redraw stays off.
            if (--_frozen > 0) return;
            bool wasOff = _redrawOff;
            if (wasOff)
            {
                SendMessage(Handle, WM_SETREDRAW, new IntPtr(1), IntPtr.Zero);
                _redrawOff = false;
            }
            // The deferred height snap runs after redraw is back on but before the single repaint,
            // so that one repaint already shows the new height.
            if (_snapDeferred) { _snapDeferred = false; if (IsHandleCreated) SnapFormHeight(); }
            // Once, and only now that redraw is back ON: invalidate, erase, all
            // children, frame, and update now.
            if (wasOff) RedrawWindow(Handle, IntPtr.Zero, IntPtr.Zero, RDW_INVALIDATE | RDW_ERASE | RDW_ALLCHILDREN | RDW_FRAME | RDW_UPDATENOW);
        }

        // ---------------------------------------------------------------------
        // My Refs: a single dialog the toolbar and the status strip both open.
        // The active refs are kept on the Station logbook and go on every QSO.
        // See MyRefsForm for the rules a ref has to pass before switching on.
        // ---------------------------------------------------------------------
        private void OpenMyRefs()
        {
            if (_logStore == null) { MessageBox.Show(this, NoLogbookText, "My Refs", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            string mine = _settings.StationCallsign;
            var own = mine.Length > 0 ? _dxcc?.Lookup(mine, true, true) : null;
            // When the call has no entity, or its code is not numeric, entity is 0.
            int.TryParse(own?.EntityCode, out int entity);
            // Opened even with no refs on: "not activating anything" has to be a
            // state you can choose, not an absence of anywhere to say so.
            bool grid = !_logbook.StationGet("MyRefLocator", "").Equals("False", StringComparison.OrdinalIgnoreCase);
            using var dlg = new MyRefsForm(MyRefs.Active(_logbook.Station), mine, entity, own?.Country ?? "", grid, _settings.StationLocator);
            if (dlg.ShowDialog(this) != DialogResult.OK) return;
            // An OK with every program left blank is handled as Clear, which also restores the
            // home locator.
            if (dlg.Cleared || dlg.Result.Values.All(v => v.Length == 0)) ClearMyRefs();
            else SetMyRefs(dlg.Result, dlg.UseParkLocator);
        }

        internal void SetMyRefs(IReadOnlyDictionary<RefProgram, string> refs, bool useParkLocator)
        {
            // Programs absent from the result are written as "", so they switch off.
            foreach (var (p, key) in MyRefs.Keys) _logbook.Station[key] = Refs.Join(refs.GetValueOrDefault(p) ?? "");
            _logbook.Station["MyRefLocator"] = useParkLocator ? "True" : "False";
            // While a ref is on, the locator on every QSO is the one of the ref.
            // When that is switched off the home one comes back, which is why the
            // home locator is remembered the first time it is replaced.
            string home = _logbook.StationGet("MyRefHomeLocator", "");
            // When no active ref yields a locator, want is null and the station locator is left
            // unchanged.
            string? want = useParkLocator ? MyRefs.LocatorOf(MyRefs.Active(_logbook.Station)) : null;
            if (want != null)
            {
                // The home locator is saved only on the first replacement. Switching from one ref
                // to another then does not overwrite it with a ref's locator.
                if (home.Length == 0) _logbook.Station["MyRefHomeLocator"] = _logbook.StationGet("Locator", "");
                _logbook.Station["Locator"] = want;
            }
            else if (!useParkLocator && home.Length > 0) { _logbook.Station["Locator"] = home; _logbook.Station.Remove("MyRefHomeLocator"); }
            ApplyStationSetup();
            string active = ActiveText();
            lblStatusLeft.Text = "My Refs: " + active + (want != null ? " - Station Locator " + want : "");
            AppLogger.App.Info("My Refs set: " + active + (want != null ? $", locator {want} (home {_logbook.StationGet("MyRefHomeLocator", "")})" : ""));
        }

        internal void ClearMyRefs()
        {
            foreach (var (_, key) in MyRefs.Keys) _logbook.Station[key] = "";
            string home = _logbook.StationGet("MyRefHomeLocator", "");
            if (home.Length > 0) _logbook.Station["Locator"] = home;
            // The saved home locator is removed even when empty, so the next SetMyRefs captures
            // the locator current at that time.
            _logbook.Station.Remove("MyRefHomeLocator");
            ApplyStationSetup();
            lblStatusLeft.Text = "My Refs cleared" + (home.Length > 0 ? " - Station Locator back to " + home : "");
            AppLogger.App.Info("My Refs cleared" + (home.Length > 0 ? ", locator back to " + home : ""));
        }

        private string ActiveText() => string.Join(" · ", MyRefs.Active(_logbook.Station).SelectMany(kv => kv.Value));

        /// <summary>
        /// Paints the button and the per-program status tags from the station record and today's count, counted from the in-memory records rather than the database. The tags are rebuilt on every call.
        /// </summary>
        private void UpdateMyRefsDisplay()
        {
            // This can run before the button or status strip exist.
            if (btnMyRefs == null || statusStrip == null) return;
            var active = MyRefs.Active(_logbook.Station);
            bool on = active.Values.Any(l => l.Count > 0);
            // The original back colour is captured once, so switching refs off restores it.
            _myBtnBack ??= btnMyRefs.BackColor;
            btnMyRefs.Text = on ? "My Refs: " + ActiveText() : "My Refs (activating)…";
            btnMyRefs.BackColor = on ? UITheme.DotActive : _myBtnBack.Value;
            // Visual styles are dropped while on, so the custom back colour shows.
            btnMyRefs.UseVisualStyleBackColor = !on;
            UpdateEntryTabMarks();
            _myRefsTip.SetToolTip(btnMyRefs, on ? "You are activating " + ActiveText() + ". Every QSO you log carries it. Click to change or Clear."
                                                  : "Activating a park, summit or island yourself? Set it here once; every QSO you log then carries it.");
            // Counts are per UTC day, so the tag set is rebuilt fresh each time.
            _myRefsDay = MyRefs.UtcToday();
            // Old tags are removed and disposed, along with their click handlers, before the new
            // set is built.
            foreach (var tag in _myRefTags) { statusStrip.Items.Remove(tag); tag.Dispose(); }
            _myRefTags.Clear();
            // New tags are inserted in order right after lblStatusLeft.
            int at = statusStrip.Items.IndexOf(lblStatusLeft) + 1;
            foreach (var (p, refs) in active)
                foreach (string r in refs)
                {
                    // A need of 0 means the program has no threshold, and the tag shows only the
                    // count. For example, need 10 with 4 logged reads "ref 4/10".
                    int need = MyRefs.Needed(p), got = MyRefs.Count(_logbook.Records, p, r, _myRefsDay);
                    var tag = new StatusTag(need > 0 ? $"{r} {got}/{need}" : $"{r} {got}") { BackColor = need > 0 && got >= need ? UploadOk : UITheme.DotActive };
                    tag.ToolTipText = $"{MyRefs.ProgramName(p)} {r}: {got} QSO{(got == 1 ? "" : "s")} today (UTC)"
                        + (need > 0 ? $", {need} make a valid activation" + (got >= need ? " - done." : ".") : ".")
                        + " Click to change My Refs.";
                    tag.Click += (s, e) => OpenMyRefs();
                    statusStrip.Items.Insert(at++, tag);
                    _myRefTags.Add(tag);
                }
        }

        private void MyRefsLogbookOpened()
        {
            if (!MyRefs.Any(_logbook.Station)) return;
            // Before the window is shown, the question waits for Shown.
            if (!Visible || !IsHandleCreated) { Shown += (s, e) => BeginInvoke(new Action(AskStillActivating)); return; }   // ask once the window is shown
            BeginInvoke(new Action(AskStillActivating));                                                                  // after start-up, so it never blocks the window appearing
        }
    }
}
