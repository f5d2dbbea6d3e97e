/*
 * Handles the entry side of logging a contact. As a callsign is typed, it colours the callsign box
 * for contest dupes and new multipliers, shows the DXCC country, zones, distance and headings, and
 * fills the worked-before grid. A QSO from the entry form (BuildQsoRecord) or from a decoded CW
 * entry (LogCwQso) is first checked by RefuseDuplicate against _logbook.Records. Only if no match
 * is found does it go to CommitQso, which stores and saves it, refreshes the open windows and
 * starts the uploads. LogQso reserves a contest serial before building the record and advances the
 * contest state only after the commit succeeds.
 */
namespace ShackAssistant;

using System.Windows.Forms;
using Newtonsoft.Json;
using MySqlConnector;
using System.Net.Http;
using System.Net.Mail;
using System.Net.Sockets;
using FlashCap;
using System.Drawing;
using System.Drawing.Printing;
using ShackAssistant.Helpers;
using ShackAssistant.Models;
using static global::ShackAssistant.Helpers.UITheme;

public partial class MainForm : Form
{
    // ----------------------------------------------------------------
    // Contest dupe / new-multiplier halo around the callsign field.
    // ----------------------------------------------------------------
    private void UpdateContestDupe(string call)
    {
        // The ??= captures the box's original colours on the first call only, so later calls can
        // restore them after a dupe or multiplier tint.
        _callNormalBack ??= txtCallsign.BackColor;
        _callNormalFore ??= txtCallsign.ForeColor;
        // While the box has focus, PinkFocus stands in for the stored normal background.
        var back = txtCallsign.Focused ? PinkFocus : _callNormalBack.Value;

        string band = cmbBand.Text.Trim(), mode = cmbMode.Text.Trim();
        // DupeFor gives a three-way state (No, Yes, Elsewhere) plus a list of bands that is used
        // only in the Elsewhere message below.
        var (dupe, bands) = Contest.DupeFor(call, band, mode);
        bool isDupe = dupe == ContestState.Dupe.Yes;

        // The DUPE label appears only for a true dupe, and only while contest mode is on.
        if (_lblDupe != null) _lblDupe.Visible = isDupe && Contest.On;

        // The Elsewhere state tints the box yellow. Yes and No both fall back to the focus or
        // normal background chosen above.
        txtCallsign.BackColor = dupe == ContestState.Dupe.Elsewhere
            ? Color.FromArgb(255, 255, 140) : back;

        // A multiplier is checked only when scoring is possible, the call has at least 3
        // characters, a contest is loaded and the QSO is not a dupe. Otherwise mult is empty. The
        // CallInfo delegate maps a call to (Country, Continent, MainPrefix) through the DXCC
        // lookup and yields null when there is no DXCC data or the call is unknown.
        string mult = Contest.CanScore && call.Length >= 3 && Contest.Current != null && !isDupe
            ? ContestScorer.NewMultiplierFor(Contest.Current, _logbook.Records, call,
                                             band, mode, new ContestScorer.CallInfo(c =>
                                             {
                                                 var k = _dxcc?.Lookup(c, false,
                                                                       true);
                                                 if (k == null) return null;
                                                 return (k.Country, k.Continent, k.MainPrefix);
                                             }), _settings.StationCallsign)
            : "";
        // Red text marks a new multiplier. An empty mult restores the captured normal colour.
        txtCallsign.ForeColor = mult.Length > 0 ? Color.FromArgb(200, 0, 0) : _callNormalFore.Value;

        // With state No and no multiplier, the status bar is left unchanged rather than cleared.
        if (dupe == ContestState.Dupe.No)
        {
            if (mult.Length > 0)
                lblStatusLeft.Text = $"{call} — new multiplier: {mult}";
        }
        else
        {
            // Yes reports the current band. Elsewhere lists the bands joined by commas, for
            // example "… on 20m, 40m", and adds " - new mult …" when a multiplier is found.
            lblStatusLeft.Text = isDupe
                ? $"DUPE — {call} already worked on {band}"
                : $"{call} on {string.Join(", ", bands)}"
                  + (mult.Length > 0 ? $" - new mult {mult}" : "");
        }
    }

    // ----------------------------------------------------------------
    // DXCC lookup
    // ----------------------------------------------------------------
    private void LookupDxcc(string callsign)
    {
        // Without DXCC data nothing is shown or cleared, so the labels keep their previous values.
        if (_dxcc == null) return;
        var info = _dxcc.Lookup(callsign, false, true);
        // An unknown call resets every label to the placeholder and shows the fallback flag.
        if (info == null) { ClearDxccDisplay(); return; }

        // The continent code is spelled out, for example "EU" becomes "(Europe)". Unknown codes
        // pass through unchanged.
        lblCountryContinent.Text = $"{info.Country}, ({ContinentName(info.Continent)})";
        lblZones.Text = $"CQ: {info.CqZone}, ITU: {info.ItuZone}";
        // Distance and headings run from this station to the entity's reference latitude and
        // longitude.
        UpdateDistanceAndHeading(info.Latitude, info.Longitude);
        LoadFlagImage(info.EntityCode);
    }

    /// <summary>
    /// Reads eight station fields from the logbook by key. The argument order must match the
    /// CwStationInfo constructor.
    /// </summary>
    private CwStationInfo MyStationInfo() => new(_logbook.StationGet("Name"),
        _logbook.StationGet("Street"), _logbook.StationGet("Postalcode"),
        _logbook.StationGet("City"), _logbook.StationGet("County"),
        _logbook.StationGet("Country"), _logbook.StationGet("CQ Zone"),
        _logbook.StationGet("ITU Zone"));

    /// <summary>
    /// Resets the DXCC panel to "----". LoadFlagImage(null) falls back to the "0" flag.
    /// </summary>
    private void ClearDxccDisplay()
    {
        lblCountryContinent.Text = "----";
        lblZones.Text = "----";
        lblDistance.Text = "----";
        lblHeading.Text = "----";
        LoadFlagImage(null);
    }

    /// <summary>
    /// This station's position comes from the configured locator if it is valid, otherwise from the
    /// DXCC entity of the station's own callsign.
    /// </summary>
    private void UpdateDistanceAndHeading(double lat2, double lon2)
    {
        string locator = _settings.StationLocator;
        double lat1, lon1;

        if (!string.IsNullOrEmpty(locator) && DxccHelper.IsValidLocator(locator))
        {
            var latLon = DxccHelper.LocatorToLatLon(locator);
            // A locator that cannot be converted leaves the distance and heading labels as they
            // were.
            if (latLon == null) return;
            (lat1, lon1) = latLon.Value;
        }
        else
        {
            // Fall back to calculating from the station callsign's DXCC entity
            var myInfo = _dxcc?.Lookup(_settings.StationCallsign, true,
                                       true);
            // With no DXCC data, or an unknown own callsign, the labels also stay unchanged.
            if (myInfo == null) return;
            lat1 = myInfo.Latitude;
            lon1 = myInfo.Longitude;
        }

        // The distance is read as kilometres and converted below.
        double dist = DxccHelper.Haversine(lat1, lon1, lat2, lon2);
        // sph is the short-path bearing and lph the long-path bearing, both shown in degrees.
        var (sph, lph) = DxccHelper.CalculateHeadings(lat1, lon1, lat2, lon2);

        // 0.621371 converts kilometres to miles. For example, 1000 km gives "1000.0km / 621.4mi".
        lblDistance.Text = $"{dist:F1}km / {dist * 0.621371:F1}mi";
        lblHeading.Text = $"SP: {sph}°  /  LP: {lph}°";
    }

    /// <summary>
    /// Recomputes distance and heading from the typed grid locator, which is more precise than the
    /// entity position used by LookupDxcc.
    /// </summary>
    private void UpdateHeadingFromLocator()
    {
        string locator = txtLocator.Text.Trim().ToUpper();
        // At least 4 characters are needed, so a 4-character square such as a two-letter,
        // two-digit grid is the shortest accepted. Anything shorter or invalid leaves the labels
        // alone.
        if (locator.Length < 4 || !DxccHelper.IsValidLocator(locator)) return;
        var latLon = DxccHelper.LocatorToLatLon(locator);
        if (latLon == null) return;
        UpdateDistanceAndHeading(latLon.Value.Lat, latLon.Value.Lon);
    }

    /// <summary>
    /// A null or empty code, or a code with no image (FlagImage returns null), ends on the "0"
    /// image.
    /// </summary>
    private void LoadFlagImage(string? entityCode)
    {
        picFlag.Image = (!string.IsNullOrEmpty(entityCode)
                            ? FlagImage(entityCode) : null)
                         ?? FlagImage("0");
    }

    /// <summary>
    /// Maps a two-letter continent code to its name. Any other code is returned as given.
    /// </summary>
    private static string ContinentName(string code) => code switch
    {
        "EU" => "Europe",
        "NA" => "North America",
        "SA" => "South America",
        "AS" => "Asia",
        "AF" => "Africa",
        "OC" => "Oceania",
        "AN" => "Antarctica",
        _ => code
    };

    // ----------------------------------------------------------------
    // Worked Before
    // ----------------------------------------------------------------
    private void UpdateWorkedBefore()
    {
        // The grid is cleared before the length check, so a call of 0 or 1 characters leaves an
        // empty grid.
        string call = txtCallsign.Text.Trim().ToUpper();
        dgvWorkedBefore.Rows.Clear();
        if (call.Length < 2) return;

        // With no band or mode selected these are "", which matches only records with an empty
        // band or mode.
        string band = cmbBand.SelectedItem?.ToString() ?? "";
        string mode = cmbMode.SelectedItem?.ToString() ?? "";
        // Today's date is taken in UTC and formatted yyyy-MM-dd to compare directly with r.Date.
        string today = DateTime.UtcNow.ToString("yyyy-MM-dd");
        // The base call lets a portable or prefixed variant of the same call be recognised.
        string baseCall = QsoRecord.BaseOf(call);

        // Optionally limit to the event period.
        var source = _logbook.Records.AsEnumerable();
        // Record dates are yyyy-MM-dd strings, so ordinal comparison orders them chronologically.
        // Both ends are inclusive, so a QSO on the end date is kept.
        if (_settings.EventPeriodEnabled)
        {
            string periodStart = _settings.EventPeriodStart;
            string periodEnd = _settings.EventPeriodEnd;
            source = source.Where(r =>
                string.Compare(r.Date, periodStart, StringComparison.Ordinal) >= 0 &&
                string.Compare(r.Date, periodEnd,   StringComparison.Ordinal) <= 0);
        }

        // This is a prefix match: typing "DL1" lists every record whose call or base call starts
        // with "DL1", not only exact matches.
        foreach (var r in source.Where(r =>
                     r.Callsign.ToUpper().StartsWith(call) || QsoRecord.BaseOf(r.Callsign.ToUpper()).StartsWith(call)))
        {
            bool exactCall = r.Callsign.ToUpper() == call;
            bool baseMatch = QsoRecord.BaseOf(r.Callsign.ToUpper()) == baseCall;
            bool todayMatch = r.Date == today;
            bool bandMatch = r.Band == band;
            bool modeMatch = r.Mode == mode;

            string colorKey;
            // The first matching colour wins. exact_today means the same call, date, band and
            // mode. base_today means another variant of the base call with the same date, band and
            // mode. exact_date means the same call today on any band or mode. Everything else is
            // worked.
            if (exactCall && todayMatch && bandMatch && modeMatch) colorKey = "exact_today";
            else if (baseMatch && !exactCall && todayMatch && bandMatch && modeMatch) colorKey = "base_today";
            else if (exactCall && todayMatch) colorKey = "exact_date";
            else colorKey = "worked";

            int rowIdx = dgvWorkedBefore.Rows.Add(
                r.Callsign, r.Date, r.Time, r.Band, r.Mode);
            // The key is kept in the row's Tag for DgvWorkedBefore_CellFormatting to turn into
            // colours.
            dgvWorkedBefore.Rows[rowIdx].Tag = colorKey;
        }
    }

    private void OpenEventPeriodDialog()
    {
        // Scales 96-dpi design pixels to the form's DPI. At 144 dpi, px(280) is 420.
        int px(int v) => (int)(DeviceDpi / 96f * v);
        // AutoScaleMode is None because every size is already scaled by px, which avoids scaling
        // twice.
        var dlg = new Form
        {
            Text = "Event Period",
            Icon = UITheme.AppIcon,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false,
            MinimizeBox = false,
            ShowInTaskbar = false,
            StartPosition = FormStartPosition.CenterParent,
            ClientSize = new Size(px(280), px(130)),
            AutoScaleMode = AutoScaleMode.None,
        };

        var chkEnabled = new CheckBox
        {
            Text = "Limit worked-before to event period",
            Checked = _settings.EventPeriodEnabled,
            Location = new Point(px(12), px(14)),
            AutoSize = true,
            Font = new Font("Arial", 9),
        };
        var lbl1 = new Label
        {
            Text = "Start:",
            Location = new Point(px(12), px(42)),
            AutoSize = true,
            Font = new Font("Arial", 9),
        };
        var lbl2 = new Label
        {
            Text = "End:",
            Location = new Point(px(12), px(70)),
            AutoSize = true,
            Font = new Font("Arial", 9),
        };
        // A stored date that cannot be parsed opens the picker on today. The same applies to the
        // end picker below.
        var dtpStart = new DateTimePicker
        {
            Format = DateTimePickerFormat.Short,
            Location = new Point(px(60), px(38)),
            Width = px(140),
            Font = new Font("Arial", 9),
            Value = DateTime.TryParse(_settings.EventPeriodStart, out var s) ? s : DateTime.Today,
        };
        var dtpEnd = new DateTimePicker
        {
            Format = DateTimePickerFormat.Short,
            Location = new Point(px(60), px(66)),
            Width = px(140),
            Font = new Font("Arial", 9),
            Value = DateTime.TryParse(_settings.EventPeriodEnd, out var e) ? e : DateTime.Today,
        };
        var btnOk = new Button
        {
            Text = "OK",
            DialogResult = DialogResult.OK,
            Location = new Point(px(116), px(97)),
            Size = new Size(px(70), px(24)),
            Font = new Font("Arial", 9),
        };
        var btnCancel = new Button
        {
            Text = "Cancel",
            DialogResult = DialogResult.Cancel,
            Location = new Point(px(196), px(97)),
            Size = new Size(px(70), px(24)),
            Font = new Font("Arial", 9),
        };

        // Enter triggers OK and Escape triggers Cancel.
        dlg.AcceptButton = btnOk;
        dlg.CancelButton = btnCancel;
        dlg.Controls.AddRange(new Control[] { chkEnabled, lbl1, lbl2, dtpStart, dtpEnd, btnOk, btnCancel });

        // Settings change only on OK. Dates are saved as yyyy-MM-dd, the format UpdateWorkedBefore
        // compares against, and the grid is rebuilt at once under the new period.
        if (dlg.ShowDialog(this) == DialogResult.OK)
        {
            _settings.EventPeriodEnabled = chkEnabled.Checked;
            _settings.EventPeriodStart = dtpStart.Value.ToString("yyyy-MM-dd");
            _settings.EventPeriodEnd = dtpEnd.Value.ToString("yyyy-MM-dd");
            _settings.Save();
            UpdateEventPeriodIndicator();
            UpdateWorkedBefore();
        }
    }

    /// <summary>
    /// Tags the worked-before title with "[Event]" and shows it in orange while the period filter
    /// is on.
    /// </summary>
    private void UpdateEventPeriodIndicator()
    {
        bool enabled = _settings.EventPeriodEnabled;
        lnkWorkedBeforeTitle.Text = enabled
            ? "Worked Before Lookup  [Event]"
            : "Worked Before Lookup";
        lnkWorkedBeforeTitle.ForeColor = enabled ? Color.DarkOrange : SystemColors.ControlText;
        // All link colours are set to the same colour so the title does not change colour when
        // hovered, clicked or visited.
        lnkWorkedBeforeTitle.LinkColor = lnkWorkedBeforeTitle.ForeColor;
        lnkWorkedBeforeTitle.ActiveLinkColor = lnkWorkedBeforeTitle.ForeColor;
        lnkWorkedBeforeTitle.VisitedLinkColor = lnkWorkedBeforeTitle.ForeColor;
    }

    /// <summary>
    /// Colours each row from the key stored in its Tag. A row with no Tag passes null to
    /// WorkedBeforeLegend.For.
    /// </summary>
    private void DgvWorkedBefore_CellFormatting(object? sender, DataGridViewCellFormattingEventArgs e)
    {
        var row = dgvWorkedBefore.Rows[e.RowIndex];
        var style = WorkedBeforeLegend.For(row.Tag?.ToString());
        row.DefaultCellStyle.BackColor = style.Back;
        row.DefaultCellStyle.ForeColor = style.Fore;
    }

    /// <summary>
    /// Sets QslQueued on the record and returns true only when the global switch and the per-path
    /// switch are both on. It also requires that QSL has not been sent, and that the QSO is not a
    /// contest QSO unless contests are allowed.
    /// </summary>
    private bool AutoQueue(QsoRecord rec, bool sourceEnabled)
    {
        if (!_settings.AutoQueue || !sourceEnabled) return false;
        string sent = rec.QslSent;
        if (sent == "Yes" || sent == "Y") return false; // already sent, nothing to queue
        if (rec.Contest.Trim().Length > 0 && !_settings.AutoQueueContests) return false;
        rec.QslQueued = true;
        return true;
    }

    // Refuse a QSO that is already in the log (same call / band / mode / date / time to the minute).
    internal static QsoRecord? DuplicateOf(IEnumerable<QsoRecord> book, QsoRecord rec)
    {
        static string Min(string t) => t.Length >= 5 ? t[..5] : t;
        string mode = AdifHelper.AdifMode(rec.Mode, rec.Submode).mode;
        foreach (var r in book)
        {
            if (!String.Equals(r.Callsign, rec.Callsign, StringComparison.OrdinalIgnoreCase)) continue;
            if (!String.Equals(r.Band, rec.Band, StringComparison.OrdinalIgnoreCase)) continue;
            if (r.Date != rec.Date) continue;
            if (Min(r.Time) != Min(rec.Time)) continue;
            if (!String.Equals(AdifHelper.AdifMode(r.Mode, r.Submode).mode, mode,
                               StringComparison.OrdinalIgnoreCase)) continue;
            return r;
        }
        return null;
    }

    /// <summary>
    /// Returns null when the QSO is new. Otherwise it warns and returns the status text for the
    /// caller to show. The owner is the active form, so the box appears over the CW window when
    /// logging from there.
    /// </summary>
    private string? RefuseDuplicate(QsoRecord rec)
    {
        var dup = DuplicateOf(_logbook.Records, rec);
        if (dup == null) return null;
        string text = $"{rec.Callsign} is already in the logbook on {dup.Band} {dup.Mode} at "
                      + $"{dup.Date} {Min5(dup.Time)} UTC.{Environment.NewLine}{Environment.NewLine}"
                      + $"This QSO has NOT been logged. The entry is kept, so you can correct it "
                      + $"and log again.";
        MessageBox.Show(Form.ActiveForm ?? this, text, "Duplicate QSO",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
        return $"Not logged - {rec.Callsign} is a duplicate of the QSO at {Min5(dup.Time)}.";
    }

    /// <summary>
    /// Trims a time to HH:mm. Shorter strings are returned whole.
    /// </summary>
    private static string Min5(string t) => t.Length >= 5 ? t[..5] : t;

    private void LogQso()
    {
        // A callsign that is empty after trimming stops logging before any serial is reserved.
        if (string.IsNullOrEmpty(txtCallsign.Text.Trim().ToUpper()))
        {
            MessageBox.Show(this, "Please enter a callsign.", "Missing data",
                            MessageBoxButtons.OK, MessageBoxIcon.Warning);
            txtCallsign.Focus();
            return;
        }
        // Without an open log store nothing is built or stored.
        if (_logStore == null) { MessageBox.Show(this, NoLogbookText, "No logbook open",
            MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }

        ReserveSerial(); // claim a serial before building the record
        var rec = BuildQsoRecord();
        // Refuse a duplicate up front — the entry stays in the box for a correction.
        var refused = RefuseDuplicate(rec);
        if (refused != null) { lblStatusLeft.Text = refused; txtCallsign.Focus(); return; }
        // The manual path uses the AutoQueueManual switch. LogCwQso passes AutoQueueCw instead.
        string status = CommitQso(rec, _settings.AutoQueueManual);

        if (Contest.On)
        {
            // Reached only after a successful commit, so a refused duplicate does not advance the
            // contest state.
            Contest.OnLogged();     // advance serial/state
            // The sent exchange is re-rendered for the current band and remembered in _sentExAuto.
            txtSentEx.Text = _sentExAuto = Contest.RenderedFor(cmbBand.Text);
            // A serial/format problem: name it.
            string? note = Contest.TakeSerialNote();
            // A serial note is announced only when it is present and not empty.
            if (note != null && note.Length > 0) Say(note);
        }

        // The entry is reset after logging: time tracking is re-checked, the fields are wiped and
        // focus returns to the callsign box.
        chkTrackTime.Checked = true;
        WipeFields(true, false);
        txtCallsign.Focus();
        UpdateTitle();
        // The status from CommitQso is written last, after the title update.
        lblStatusLeft.Text = status;
    }

    // ----------------------------------------------------------------
    // Delete the last QSO — the newest in the log, which is record 0.
    // ----------------------------------------------------------------
    private void DeleteLastQso()
    {
        // An empty log only sets a status message. No dialog opens.
        if (_logbook.Records.Count == 0)
        {
            lblStatusLeft.Text = "There is no QSO to delete.";
            return;
        }

        var r = _logbook.Records[0];
        // Show the frequency tidily.
        string freq = double.TryParse(r.Frequency, System.Globalization.NumberStyles.Any,
                                      System.Globalization.CultureInfo.InvariantCulture, out var f)
            ? $"{f:F3} MHz" : r.Frequency;
        string summary = $"{r.Callsign}    {r.Date} {r.Time}    {freq}    {r.Mode}";

        // Button2 (No) is the default, so pressing Enter does not delete.
        var ans = MessageBox.Show(this,
            "Delete the last QSO?" + Environment.NewLine + Environment.NewLine
            + summary + Environment.NewLine + Environment.NewLine
            + "It is removed from the logbook straight away, and there is no undo.",
            WindowTitle("Delete last QSO"),
            MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
        if (ans != DialogResult.Yes) return;

        // The removal is saved only when a store is open. The windows and counters below are
        // refreshed to match.
        _logbook.DeleteRecord(0);
        _logStore?.SaveAsync(_logbook);
        // The last-worked call becomes the call now at index 0, or "" once the log is empty.
        _sessionLastWorked = _logbook.Records.Count > 0 ? _logbook.Records[0].Callsign ?? "" : "";
        PushUdpStatus();
        _logbookWindow?.RefreshGrid();
        _logbookWindow?.UpdateQueueButton();
        _logbookWindow?.UpdateLotwButton();
        LogbookContentsChanged();
        AppLogger.App.Info("Last QSO deleted: " + summary);

        lblStatusLeft.Text = $"Deleted: {r.Callsign} at {r.Time}.";
        txtCallsign.Focus();
    }

    /// <summary>Tail of logging a QSO: store it, upload it to QRZ/Club Log, queue it for QSL, refresh views.</summary>
    /// <param name="autoQueueSource">
    /// The "Automatically queue for QSL on manual/CW logging" setting for the way
    /// this QSO was logged — the caller knows which path it came in by.
    /// </param>
    private string CommitQso(QsoRecord rec, bool autoQueueSource)
    {
        // The received exchange is normalised before anything reads or stores it.
        rec.ReceivedExchange = ContestProfiles.NormaliseReceived(rec.ReceivedExchange);
        // The transverter comes from the radio link when connected, otherwise from settings.
        Qo100.StampLog(rec, _hamlib?.Trv ?? TransverterFromSettings());
        StampMyRefs(rec);
        // Runs before AddRecord so the QslQueued flag is stored with the record.
        AutoQueue(rec, autoQueueSource);
        // The record is added first. The UDP status, save and window refreshes that follow all
        // read the updated log.
        _logbook.AddRecord(rec);
        _sessionLastWorked = rec.Callsign ?? "";
        PushUdpStatus();
        // The file is written only when a log store exists. Both callers refuse to log without
        // one.
        if (_logStore != null) BackupAndSave(rec);
        _logbookWindow?.RefreshGrid();
        _logbookWindow?.UpdateQueueButton();
        _logbookWindow?.UpdateLotwButton();
        UpdateOperatingInfo();
        _scoreWindow?.Refresh_();
        UpdateMyRefsCounter();
        ShoutMyChanges();
        // Uploads start only after the record is stored, and each gets the same record.
        QrzUploadAsync(rec);
        ClubLogUploadAsync(rec);
        Qo100DxUploadAsync(rec);
        EqslUploadAsync(rec);
        HrdLogUploadAsync(rec);
        _decodeAlert?.LogbookChanged();
        // The spotting fields are prefilled only while the cluster window exists and has not been
        // disposed.
        if (_dxClusterWindow != null && !_dxClusterWindow.IsDisposed)
            _dxClusterWindow.SetSpottingFields(rec.Callsign ?? "", rec.Frequency, rec.Comment);

        // Same formatting as in DeleteLastQso, for example "7.1" becomes "7.100". Non-numeric text
        // passes through.
        string freq = double.TryParse(rec.Frequency, System.Globalization.NumberStyles.Any,
                                      System.Globalization.CultureInfo.InvariantCulture, out var f)
            ? $"{f:F3}" : rec.Frequency;
        return $"Last QSO: {rec.Callsign} at {rec.Time} on {freq} MHz ({rec.Mode})";
    }

    /// <summary>Store one decoded CW QSO.</summary>
    /// <returns>Null if logged, otherwise why it was not.</returns>
    internal string? LogCwQso(ShackAssistant.Models.CwLogEntry e)
    {
        // Returns null when logged, or a reason string the CW window can show.
        string call = e.Callsign.Trim().ToUpper();
        if (call.Length == 0) return "Enter a callsign first.";
        if (_logStore == null)
        {
            MessageBox.Show(Form.ActiveForm ?? this, NoLogbookText, "No logbook open",
                            MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return "No logbook is open - QSO NOT logged.";
        }

        // Date and time come from the current UTC moment in invariant culture, with the time to
        // the minute only.
        var now = DateTime.UtcNow;
        // The DXCC lookup fills country, entity code and zones. An unknown call leaves them empty.
        var info = _dxcc?.Lookup(call, true, true);
        // Band falls back to the main form's selection and mode to "CW". The frequency uses the
        // entry's value or else the main frequency box, with the same mode default.
        var rec = new QsoRecord
        {
            Date = now.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture), Time = now.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture),
            Callsign = call, Name = e.Name.Trim(),
            Country = info?.Country ?? "", Dxcc = info?.EntityCode ?? "",
            CqZone = info?.CqZone.ToString() ?? "", ItuZone = info?.ItuZone.ToString() ?? "",
            Band = e.Band.Trim().Length > 0 ? e.Band.Trim() : cmbBand.SelectedItem?.ToString() ?? "",
            Mode = e.Mode.Trim().Length > 0 ? e.Mode.Trim() : "CW", Submode = "",
            // FREQ from the radio or a typed figure.
            Frequency = LoggedFrequency(
                e.Frequency.Trim().Length > 0 ? e.Frequency.Trim() : txtFrequency.Text.Trim(),
                e.Mode.Trim().Length > 0 ? e.Mode.Trim() : "CW"),
            Sent = e.RstSent.Trim(), Received = e.RstReceived.Trim(),
            SentExchange = e.ExchangeSent.Trim(), ReceivedExchange = e.ExchangeReceived.Trim(),
            Contest = e.Contest.Trim(), Locator = e.Locator.Trim().ToUpper(),
            Comment = e.Comment.Trim(),
            // This station's own identity, stamped straight from Settings.
            MyCallsign = _settings.StationCallsign, MyOperator = _settings.StationOperator,
            MyLocator = _settings.StationLocator, MyLocation = _settings.StationLocation,
            // This station's section and name on a contest log only; the transmitter where its rule applies.
            MyArrlSect = _logbook.IsContestLog ? _settings.StationSection : "",
            Transmitter = TransmitterRule.Applies(_logbook.Contest) ? _settings.Transmitter : "",
            StationName = _logbook.IsContestLog ? Environment.MachineName : "",
        };
        // In contest mode, the named exchange fields.
        if (Contest.On && e.Named != null && e.Named.Count > 0) ContestState.ApplyNamedFields(rec, e.Named);
        // A duplicate is refused - the decode is read, the QSO is not logged.
        var cwRefused = RefuseDuplicate(rec);
        // The duplicate check runs after the record is fully built, because DuplicateOf compares
        // band, mode and time.
        if (cwRefused != null) return cwRefused;
        // The CW path uses its own AutoQueueCw switch.
        lblStatusLeft.Text = CommitQso(rec, _settings.AutoQueueCw);
        // Unlike LogQso, the main entry fields are not wiped here.
        UpdateTitle();
        return null;
    }

    private QsoRecord BuildQsoRecord()
    {
        // The DXCC lookup supplies country, entity code and zones in contest mode, and the country
        // when none is picked by hand.
        var dxcc = _dxcc?.Lookup(txtCallsign.Text.Trim().ToUpper(),
                                 true, true);
        // Every text field is trimmed. Callsign, locator and QSL-via are upper-cased. Date uses
        // invariant culture, while the time is taken as typed.
        var rec = new QsoRecord
        {
            Date = dtpDate.Value.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
            Time = txtTime.Text,
            Callsign = txtCallsign.Text.Trim().ToUpper(),
            Name = txtName.Text.Trim(),
            // Outside contest mode a hand-picked country and the auto zone fields win;
            // in contest mode the DXCC lookup fills Country/DXCC/zones.
            Country = !Contest.On && CountryByHand() is { } cy ? cy.Name : dxcc?.Country ?? "",
            Dxcc    = !Contest.On && CountryByHand() is { } dc ? dc.Code : dxcc?.EntityCode ?? "",
            CqZone  = Contest.On ? dxcc?.CqZone.ToString() ?? "" : _autoCq.Value,
            ItuZone = Contest.On ? dxcc?.ItuZone.ToString() ?? "" : _autoItu.Value,
            // A contest QSO gets neither state nor ARRL section.
            State   = Contest.On ? "" : _autoState.Value.ToUpperInvariant(),
            ArrlSect = Contest.On ? "" : txtArrlSect.Text.Trim().ToUpperInvariant(),
            Band = cmbBand.SelectedItem?.ToString() ?? "",
            Mode = cmbMode.SelectedItem?.ToString() ?? "",
            Submode = cmbSubmode.SelectedItem?.ToString() ?? "",
            Frequency = LoggedFrequency(txtFrequency.Text.Trim(),
                                        cmbMode.SelectedItem?.ToString()),
            Sent = txtSent.Text.Trim(),
            Received = txtReceived.Text.Trim(),
            SentExchange     = Contest.On ? txtSentEx.Text.Trim() : "",
            ReceivedExchange = Contest.On
                ? (txtRcvEx.Text.Trim() + " " + ExtraExchange()).Trim() : "",
            Contest = Contest.Name,
            Locator = txtLocator.Text.Trim().ToUpper(),
            QslVia = txtQslVia.Text.Trim().ToUpper(),
            Comment = txtComment.Text.Trim(),
            Satellite = cmbSatellite.SelectedItem?.ToString() ?? "",
            Propagation = cmbPropagation.SelectedItem?.ToString() ?? "",
            // A contest QSO is on a single band — no split RX leg.
            FrequencyRx = Contest.On ? "" : EntryRxFrequency(),
            BandRx = Contest.On ? "" : (cmbBandRx.SelectedItem?.ToString() ?? ""),

            // This station's own identity, stamped straight from Settings.
            MyCallsign = _settings.StationCallsign,
            MyOperator = _settings.StationOperator,
            MyLocator  = _settings.StationLocator,
            MyLocation = _settings.StationLocation,

            // This station's ARRL section and name go on a contest log only;
            // the transmitter where the contest's rule applies.
            MyArrlSect  = _logbook.IsContestLog ? _settings.StationSection : "",
            Transmitter = TransmitterRule.Applies(_logbook.Contest) ? _settings.Transmitter : "",
            StationName = _logbook.IsContestLog ? Environment.MachineName : "",
        };

        // QSL tab values and activity references apply only outside contest mode. In contest mode
        // those fields keep their initial values.
        if (!Contest.On) ApplyQslTab(rec); // the per-QSO QSL fields
        if (!Contest.On) ApplyRefs(rec);   // activity references
        // The named exchange pairs land last, over the fixed fields.
        if (Contest.On) ContestState.ApplyNamedFields(rec, NamedFieldValues());

        return rec;
    }
}
