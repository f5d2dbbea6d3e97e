using ShackAssistant.Helpers;
using ShackAssistant.Models;
using System.Globalization;

namespace ShackAssistant;

public partial class MainForm : Form
{
    /// <summary>
    /// The DUPE label is created lazily inside the QSO entry group and then repositioned over the
    /// given cell on every call, so layout changes or DPI moves keep it aligned.
    /// </summary>
    private void PlaceDupeFlag(Rectangle cell)
    {
        if (_lblDupe == null)
        {
            _lblDupe = new Label { Text = "DUPE", AutoSize = false, Visible = false, ForeColor = Color.Red };
            grpQsoEntry.Controls.Add(_lblDupe);
        }
        _lblDupe.Font = DupeFont();
        _lblDupe.TextAlign = ContentAlignment.MiddleRight;
        _lblDupe.SetBounds(cell.X, cell.Y, cell.Width, cell.Height);
        // Brought to front so the flag is drawn over the control occupying the same cell.
        _lblDupe.BringToFront();
    }

    /// <summary>
    /// Colours the callsign box for the contest dupe state and, when the call would add one, the
    /// new multiplier, and writes the matching status text.
    /// </summary>
    private void UpdateContestDupe(string call)
    {
        // The callsign's own yellow/pink fills yield to their meaning.
        _callNormalBack ??= txtCallsign.BackColor;
        _callNormalFore ??= txtCallsign.ForeColor;
        // The value to fall back on when no tint applies: the pink focus fill while the box has
        // focus, otherwise the captured normal background.
        var myFocusColor = txtCallsign.Focused ? PinkFocus : _callNormalBack.Value;

        var band = cmbBand.Text.Trim();
        var mode = cmbMode.Text.Trim();
        var (dupe, bands) = Contest.DupeFor(call, band, mode);
        var isDupe = dupe == ContestState.Dupe.Yes;

        // The flag exists only after PlaceDupeFlag has run; until then only the box colour and
        // status text react.
        if (_lblDupe != null)
            _lblDupe.Visible = isDupe && Contest.On;

        // The dupe area is tinted. When the call has been worked on another
        // band or mode, a blank QSO on the current band would NOT be a dupe.
        txtCallsign.BackColor = dupe == ContestState.Dupe.Elsewhere ? Color.FromArgb(255, 255, 140) : myFocusColor;

        // A new multiplier on screen is the fact the log most wants to know
        // before it is committed.
        var newMult = Contest.CanScore && call.Length >= 3 && Contest.Current != null && !isDupe
            ? ContestScorer.NewMultiplierFor(Contest.Current, _logbook.Records, call, band, mode, dx =>
            {
                // Any call that fails the DXCC lookup reaches the scorer as null and adds no
                // country, continent or prefix multiplier.
                var dxr = _dxcc?.Lookup(dx, false, true);
                return dxr == null ? null : (dxr.Country, dxr.Continent, dxr.MainPrefix);
            }, _settings.StationCallsign)
            : "";
        // Red text marks a new multiplier; otherwise the foreground goes back to the captured
        // normal colour.
        txtCallsign.ForeColor = newMult.Length > 0 ? Color.FromArgb(200, 0, 0) : _callNormalFore.Value;

        // A call never worked needs no dupe text, so the status line is written only when there is
        // a multiplier to announce.
        if (dupe == ContestState.Dupe.No)
        {
            if (newMult.Length > 0) lblStatusLeft.Text = call + " — new multiplier: " + newMult;
            return;
        }

        // Any remaining state is Yes or Elsewhere: Yes names the current band, Elsewhere lists
        // every band the call is already on.
        lblStatusLeft.Text = isDupe
            ? "DUPE — " + call + " already worked on " + band
            : call + " on " + string.Join(", ", bands) + (newMult.Length > 0 ? " - new mult " + newMult : "");
    }

    // ---- Operating info -----------------------------------------------------------

    private void LookupDxcc(string callsign)
    {
        if (_dxcc == null) return;

        var r = _dxcc.Lookup(callsign, false, true);

        if (r == null)
        {
            ClearDxccDisplay();
            return;
        }

        lblCountryContinent.Text = r.Country + ", (" + ContinentName(r.Continent) + ")";
        lblZones.Text = $"CQ: {r.CqZone}, ITU: {r.ItuZone}";

        UpdateDistanceAndHeading(r.Latitude, r.Longitude);
        LoadFlagImage(r.EntityCode);
    }

    // "My Station" comes from the logbook itself; missing fields come back empty.
    private CwStationInfo MyStationInfo() => new(
        _logbook.StationGet("Name"),
        _logbook.StationGet("Street"),
        _logbook.StationGet("Postalcode"),
        _logbook.StationGet("City"),
        _logbook.StationGet("County"),
        _logbook.StationGet("Country"),
        _logbook.StationGet("CQ Zone"),
        _logbook.StationGet("ITU Zone"));

    private void ClearDxccDisplay()
    {
        lblCountryContinent.Text = "----";
        lblZones.Text = "----";
        lblDistance.Text = "----";
        lblHeading.Text = "----";
        LoadFlagImage(null);
    }

    private void UpdateDistanceAndHeading(double lat2, double lon2)
    {
        // Locator takes priority over lat/lon if station locator is set
        double lat1, lon1;
        var locator = _settings.StationLocator;
        // A valid Setup locator wins over the own-callsign DXCC position; if it fails to convert,
        // nothing is shown rather than falling back.
        if (!string.IsNullOrEmpty(locator) && DxccHelper.IsValidLocator(locator))
        {
            var coords = DxccHelper.LocatorToLatLon(locator);
            if (!coords.HasValue) return;
            (lat1, lon1) = coords.Value;
        }
        else
        {
            var ownCallsign = _settings.StationCallsign;
            // Without a locator the own callsign's DXCC position is used; an unknown own call
            // leaves the distance and heading labels untouched.
            var own = _dxcc?.Lookup(ownCallsign, true, true);
            if (own == null) return;
            lat1 = own.Latitude; lon1 = own.Longitude;
        }

        var distKm = DxccHelper.Haversine(lat1, lon1, lat2, lon2);
        var (spHeading, lpHeading) = DxccHelper.CalculateHeadings(lat1, lon1, lat2, lon2);

        // Kilometres are converted to statute miles by 0.621371, so 1000 km shows as "1000.0km /
        // 621.4mi".
        lblDistance.Text = $"{distKm:F1}km / {distKm * 0.621371:F1}mi";
        lblHeading.Text  = $"SP: {spHeading}°  /  LP: {lpHeading}°";
    }

    // Attempts to recalculate distance/heading from the locator TextBox
    private void UpdateHeadingFromLocator()
    {
        var locator = txtLocator.Text.Trim().ToUpper();
        // Fewer than four characters cannot name a square, so partial typing does not move the
        // heading.
        if (locator.Length < 4 || !DxccHelper.IsValidLocator(locator))
            return;

        var coords = DxccHelper.LocatorToLatLon(locator);
        if (!coords.HasValue) return;

        UpdateDistanceAndHeading(coords.Value.lat, coords.Value.lon);
    }

    private void LoadFlagImage(string entityCode)
    {
        // An empty code, or a code with no flag image, falls back to the image for "0".
        picFlag.Image = (!string.IsNullOrEmpty(entityCode) ? FlagImage(entityCode) : null) ?? FlagImage("0");
    }

    /// <summary>
    /// Unknown continent codes are shown as the code itself.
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
        _    => code
    };

    // ---- Worked Before grid -------------------------------------------------------

    private void UpdateWorkedBefore()
    {
        var call = txtCallsign.Text.Trim().ToUpper();
        dgvWorkedBefore.Rows.Clear();

        // One character matches too much of the log to be useful, so the grid stays empty.
        if (call.Length < 2) return;

        var selectedBand = cmbBand.SelectedItem?.ToString() ?? "";
        var selectedMode = cmbMode.SelectedItem?.ToString() ?? "";
        var todayStr     = DateTime.UtcNow.ToString("yyyy-MM-dd");

        // Base callsign: portable prefixes and suffixes stripped
        var typedBase = StripPortable(call);

        IEnumerable<QsoRecord> source = _logbook.Records;

        // Optional event-period limit (e.g. a contest weekend)
        if (_settings.EventPeriodEnabled)
        {
            var evStart = _settings.EventPeriodStart;
            var evEnd   = _settings.EventPeriodEnd;
            // Dates are "yyyy-MM-dd", so ordinal comparison orders them as calendar dates and both
            // ends are inclusive.
            source = source.Where(r =>
                string.Compare(r.Date, evStart, StringComparison.Ordinal) >= 0 &&
                string.Compare(r.Date, evEnd,   StringComparison.Ordinal) <= 0);
        }

        // A match is a prefix match on the full logged call or on its portable-stripped base, so
        // typing "DL1" lists every call starting with it.
        var matches = source.Where(r =>
            r.Callsign.ToUpper().StartsWith(call) ||
            StripPortable(r.Callsign.ToUpper()).StartsWith(call));

        foreach (var rec in matches)
        {
            bool isExact    = rec.Callsign.ToUpper() == call;
            bool isBase     = StripPortable(rec.Callsign.ToUpper()) == typedBase;
            bool isToday    = rec.Date == todayStr;
            bool sameBand   = rec.Band == selectedBand;
            bool sameMode   = rec.Mode == selectedMode;

            string tag;
            // Tags are tested from most to least specific; the first that fits wins and drives the
            // row colours in the cell formatter.
            if (isExact && isToday && sameBand && sameMode) tag = "exact_today";
            else if (isBase && !isExact && isToday && sameBand && sameMode) tag = "base_today";
            else if (isExact && isToday) tag = "exact_date";
            else tag = "worked";

            var rowIdx = dgvWorkedBefore.Rows.Add(rec.Callsign, rec.Date, rec.Time, rec.Band, rec.Mode);
            dgvWorkedBefore.Rows[rowIdx].Tag = tag;
        }
    }


    // ---- Event period filter ------------------------------------------------------

  private void OpenEventPeriodDialog()
  {
    // The dialog switches off auto-scaling and scales every pixel value by the form's DPI instead;
    // at 144 DPI PX(280) gives 420.
    int PX(int px) => (int)(DeviceDpi / 96f * px);

    var dlg = new Form
    {
        Text            = "Event Period",
        Icon            = UITheme.AppIcon,
        FormBorderStyle = FormBorderStyle.FixedDialog,
        MaximizeBox     = false,
        MinimizeBox     = false,
        ShowInTaskbar   = false,
        StartPosition   = FormStartPosition.CenterParent,
        ClientSize      = new Size(PX(280), PX(130)),
        AutoScaleMode   = AutoScaleMode.None
    };

    var chkEnable = new CheckBox
    {
        Text     = "Limit worked-before to event period",
        Checked  = _settings.EventPeriodEnabled,
        Location = new Point(PX(12), PX(14)),
        AutoSize = true,
        Font     = new Font("Arial", 9f)
    };

    var lblStart = new Label
    {
        Text     = "Start:",
        Location = new Point(PX(12), PX(42)),
        AutoSize = true,
        Font     = new Font("Arial", 9f)
    };

    var dtpStart = new DateTimePicker
    {
        Format   = DateTimePickerFormat.Short,
        Location = new Point(PX(60), PX(38)),
        Width    = PX(140),
        Font     = new Font("Arial", 9f),
        Value    = DateTime.TryParse(_settings.EventPeriodStart, out var startDt)
                        ? startDt : DateTime.Today
    };

    var lblEnd = new Label
    {
        Text     = "End:",
        Location = new Point(PX(12), PX(70)),
        AutoSize = true,
        Font     = new Font("Arial", 9f)
    };

    var dtpEnd = new DateTimePicker
    {
        Format   = DateTimePickerFormat.Short,
        Location = new Point(PX(60), PX(66)),
        Width    = PX(140),
        Font     = new Font("Arial", 9f),
        Value    = DateTime.TryParse(_settings.EventPeriodEnd, out var endDt)
                        ? endDt : DateTime.Today
    };

    var btnOk = new Button
    {
        Text     = "OK",
        DialogResult = DialogResult.OK,
        Location = new Point(PX(116), PX(97)),
        Size     = new Size(PX(70), PX(24)),
        Font     = new Font("Arial", 9f)
    };

    var btnCancel = new Button
    {
        Text     = "Cancel",
        DialogResult = DialogResult.Cancel,
        Location = new Point(PX(196), PX(97)),
        Size     = new Size(PX(70), PX(24)),
        Font     = new Font("Arial", 9f)
    };

    dlg.AcceptButton = btnOk;
    dlg.CancelButton = btnCancel;
    dlg.Controls.AddRange(new Control[] { chkEnable, lblStart, lblEnd, dtpStart, dtpEnd, btnOk, btnCancel });

    if (dlg.ShowDialog(this) == DialogResult.OK)
    {
        _settings.EventPeriodEnabled = chkEnable.Checked;
        // Stored in the same "yyyy-MM-dd" form that the worked-before filter compares against.
        _settings.EventPeriodStart   = dtpStart.Value.ToString("yyyy-MM-dd");
        _settings.EventPeriodEnd     = dtpEnd.Value.ToString("yyyy-MM-dd");
        _settings.Save();
        UpdateEventPeriodIndicator();
        UpdateWorkedBefore();
    }
  }

  private void UpdateEventPeriodIndicator()
  {
    // An orange title signals that the event period filter is on.
    bool active = _settings.EventPeriodEnabled;
    lnkWorkedBeforeTitle.Text       = active ? "Worked Before Lookup  [Event]" : "Worked Before Lookup";
    lnkWorkedBeforeTitle.ForeColor  = active ? Color.DarkOrange : SystemColors.ControlText;
    // The link colours are set to the same colour so the title does not change colour when
    // hovered, clicked or visited.
    lnkWorkedBeforeTitle.LinkColor  = lnkWorkedBeforeTitle.ForeColor;
    lnkWorkedBeforeTitle.ActiveLinkColor = lnkWorkedBeforeTitle.ForeColor;
    lnkWorkedBeforeTitle.VisitedLinkColor = lnkWorkedBeforeTitle.ForeColor;
  }


    private void DgvWorkedBefore_CellFormatting(object? sender, DataGridViewCellFormattingEventArgs e)
    {
        // Colours come from the tag set in UpdateWorkedBefore; a row without a tag gets the
        // legend's entry for null.
        var row    = dgvWorkedBefore.Rows[e.RowIndex];
        var entry = WorkedBeforeLegend.For(row.Tag?.ToString());
        row.DefaultCellStyle.BackColor = entry.Back;
        row.DefaultCellStyle.ForeColor = entry.Fore;
    }

    // Decide, per source, whether a QSO being committed should go straight onto the
    // QSL queue.
    private bool AutoQueue(QsoRecord rec, bool sourceEnabled)
    {
        if (!_settings.AutoQueue || !sourceEnabled) return false;
        // Card already sent - nothing to queue.
        if (rec.QslSent is "Yes" or "Y") return false;
        // Contest QSOs are only queued when the setting allows it.
        if (!string.IsNullOrWhiteSpace(rec.Contest) && !_settings.AutoQueueContests) return false;
        // Side effect: the record is flagged queued before it is added, so the caller can ignore
        // the return value.
        rec.QslQueued = true;
        return true;
    }

    // A duplicate is the logbook's own definition: callsign, band, date, and the 5-character
    // time window (HH:mm), and a mode that agrees after resolving. Exposed as a static so
    // the rule is testable without a form - it returns the record it collides with so the
    // message can name it, or null when there is no dupe.
    internal static QsoRecord? DuplicateOf(IEnumerable<QsoRecord> book, QsoRecord rec)
    {
        // Times are compared only to the minute; "14:05:33" and "14:05" count as the same time.
        static string Min(string t) => t.Length >= 5 ? t[..5] : t;
        // Modes are resolved through ADIF first so a mode/submode pair and its plain mode compare
        // as one.
        var mode = AdifHelper.AdifMode(rec.Mode, rec.Submode).mode;
        foreach (var r in book)
        {
            if (!string.Equals(r.Callsign, rec.Callsign, StringComparison.OrdinalIgnoreCase)) continue;
            if (!string.Equals(r.Band, rec.Band, StringComparison.OrdinalIgnoreCase)) continue;
            if (r.Date != rec.Date) continue;
            if (Min(r.Time) != Min(rec.Time)) continue;
            if (!string.Equals(AdifHelper.AdifMode(r.Mode, r.Submode).mode, mode,
                               StringComparison.OrdinalIgnoreCase)) continue;
            return r;
        }
        return null;
    }

    // Warns about a duplicate and returns the status text for it, or null when the
    // QSO is not a duplicate.
    private string RefuseDuplicate(QsoRecord rec)
    {
        var dupe = DuplicateOf(_logbook.Records, rec);
        if (dupe == null) return null;

        var msg = $"{rec.Callsign} is already in the logbook on {dupe.Band} {dupe.Mode} at {dupe.Date} {Min5(dupe.Time)} UTC."
                + Environment.NewLine + Environment.NewLine
                + "This QSO has NOT been logged. The entry is kept, so you can correct it and log again.";
        // Parented to the active form so the warning also appears over the CW window when that is
        // in front.
        MessageBox.Show(Form.ActiveForm ?? (IWin32Window)this, msg, "Duplicate QSO",
            MessageBoxButtons.OK, MessageBoxIcon.Warning);
        return $"Not logged - {rec.Callsign} is a duplicate of the QSO at {Min5(dupe.Time)}.";
    }

    private static string Min5(string t) => t.Length >= 5 ? t[..5] : t;

    private void LogQso()
    {
        if (string.IsNullOrEmpty(txtCallsign.Text.Trim().ToUpper()))
        {
            MessageBox.Show(this, "Please enter a callsign.", "Missing data",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            txtCallsign.Focus();
            return;
        }

        if (_logStore == null)
        {
            MessageBox.Show(this, NoLogbookText, "No logbook open",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // The serial is reserved before the record is built, and stays reserved even if the QSO is
        // then refused as a dupe.
        ReserveSerial();

        var rec = BuildQsoRecord();

        var dupeMsg = RefuseDuplicate(rec);
        if (dupeMsg != null)
        {
            lblStatusLeft.Text = dupeMsg;
            txtCallsign.Focus();
            return;
        }

        var status = CommitQso(rec, _settings.AutoQueueManual);

        if (Contest.On)
        {
            // Contest state advances only after the commit, so the next sent exchange is rendered
            // from the updated state.
            Contest.OnLogged();
            txtSentEx.Text = _sentExAuto = Contest.RenderedFor(cmbBand.Text);
            // Said aloud only once the QSO is in the log.
            var note = Contest.TakeSerialNote();
            if (!string.IsNullOrEmpty(note)) Say(note, true);
        }
        chkTrackTime.Checked = true;
        WipeFields(false, true);
        txtCallsign.Focus();
        UpdateTitle();
        lblStatusLeft.Text = status;
    }

    private void DeleteLastQso()
    {
        // Records[0] is the most recent QSO.
        if (_logbook.Records.Count == 0)
        {
            lblStatusLeft.Text = "There is no QSO to delete.";
            return;
        }

        // Records[0] is the most recent QSO, so index 0 is both shown and deleted.
        var last = _logbook.Records[0];

        string freq;
        if (double.TryParse(last.Frequency, NumberStyles.Any, CultureInfo.InvariantCulture, out var fMhz))
            freq = fMhz.ToString("F3") + " MHz";
        else
            freq = last.Frequency ?? "";
        var summary = $"{last.Callsign}    {last.Date} {last.Time}    {freq}    {last.Mode}";

        var ok = MessageBox.Show(this,
            "Delete the last QSO?" + Environment.NewLine + Environment.NewLine
            + summary + Environment.NewLine + Environment.NewLine
            + "It is removed from the logbook straight away, and there is no undo.",
            UITheme.WindowTitle("Delete last QSO"),
            MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
        if (ok != DialogResult.Yes) return;

        _logbook.DeleteRecord(0);
        // The save is started and not awaited; the UI refresh below does not wait for it.
        _logStore?.SaveAsync(_logbook);
        // The last-worked call becomes the new newest record, or empty when the log is now empty.
        _sessionLastWorked = _logbook.Records.Count > 0 ? _logbook.Records[0].Callsign ?? "" : "";
        PushUdpStatus();
        _logbookWindow?.RefreshGrid();
        _logbookWindow?.UpdateQueueButton();
        _logbookWindow?.UpdateLotwButton();
        LogbookContentsChanged();
        AppLogger.App.Info("Last QSO deleted: " + summary);

        lblStatusLeft.Text = $"Deleted: {last.Callsign} at {last.Time}.";
        txtCallsign.Focus();
    }

    // The tail end of logging a QSO, shared by LogQso and LogCwQso: add, save, refresh, notify.
    // autoQueueSource: which auto-queue toggle applies (manual log vs CW log).
    private string CommitQso(QsoRecord rec, bool autoQueueSource)
    {
        // Received exchange normalised before it is stored.
        rec.ReceivedExchange = ContestProfiles.NormaliseReceived(rec.ReceivedExchange);
        // Transverter fields stamped from the active transverter.
        Helpers.Qo100.StampLog(rec, _hamlib?.Trv ?? TransverterFromSettings());

        // Queuing must run before AddRecord so the record enters the log already flagged.
        AutoQueue(rec, autoQueueSource);

        _logbook.AddRecord(rec);
        _sessionLastWorked = rec.Callsign ?? "";
        PushUdpStatus();
        // BackupAndSave is guarded for a missing store because CommitQso does not check it itself.
        if (_logStore != null) BackupAndSave(rec);

        _logbookWindow?.RefreshGrid();
        _logbookWindow?.UpdateQueueButton();
        _logbookWindow?.UpdateLotwButton();
        UpdateOperatingInfo();
        _scoreWindow?.Refresh_();
        ShoutMyChanges();
        QrzUploadAsync(rec);
        ClubLogUploadAsync(rec);
        Qo100DxUploadAsync(rec);

        if (_dxClusterWindow != null && !_dxClusterWindow.IsDisposed)
            _dxClusterWindow.SetSpottingFields(rec.Callsign ?? "", rec.Frequency, rec.Comment);

        // An unparsable frequency is shown as typed; a parsed one gets three decimals, e.g. "14.2"
        // shows as "14.200".
        var freqFormatted = double.TryParse(rec.Frequency, System.Globalization.NumberStyles.Any,
            System.Globalization.CultureInfo.InvariantCulture, out var f)
            ? $"{f:F3}" : rec.Frequency;
        return $"Last QSO: {rec.Callsign} at {rec.Time} on {freqFormatted} MHz ({rec.Mode})";
    }

    // Log a QSO taken from the CW panel: date/time straight from the UTC clock,
    // DXCC / CQ / ITU zones from the callsign, everything else from the entry.
    // Deliberately does NOT touch txtCallsign/sentEx/etc. - CW has its own entry boxes.
    // Returns null when it logged, or an error message (nothing logged).
    internal string? LogCwQso(CwLogEntry e)
    {
        var call = e.Callsign.Trim().ToUpper();
        if (call.Length == 0) return "Enter a callsign first.";
        if (_logStore == null)
        {
            MessageBox.Show(Form.ActiveForm ?? (IWin32Window)this, NoLogbookText,
                "No logbook open", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return "No logbook is open - QSO NOT logged.";
        }

        // One UTC read feeds both date and time so they cannot straddle midnight.
        var now = DateTime.UtcNow;
        var ctry = _dxcc?.Lookup(call, true, true);

        var rec = new QsoRecord
        {
            Date     = now.ToString("yyyy-MM-dd"),
            Time     = now.ToString("HH:mm"),
            Callsign = call,
            Name     = e.Name.Trim(),
            Country  = ctry?.Country ?? "",
            Dxcc     = ctry?.EntityCode ?? "",
            CqZone   = ctry?.CqZone.ToString() ?? "",
            ItuZone  = ctry?.ItuZone.ToString() ?? "",
            Band     = e.Band.Trim().Length > 0 ? e.Band.Trim() : (cmbBand.SelectedItem?.ToString() ?? ""),
            // Mode defaults to CW when the entry leaves it blank.
            Mode     = e.Mode.Trim().Length > 0 ? e.Mode.Trim() : "CW",
            Submode  = "",
            Frequency = LoggedFrequency(
                e.Frequency.Trim().Length > 0 ? e.Frequency.Trim() : txtFrequency.Text.Trim(),
                e.Mode.Trim().Length > 0 ? e.Mode.Trim() : "CW"),
            Sent     = e.RstSent.Trim(),
            Received = e.RstReceived.Trim(),
            SentExchange     = e.ExchangeSent.Trim(),
            ReceivedExchange = e.ExchangeReceived.Trim(),
            Contest          = e.Contest.Trim(),
            Locator  = e.Locator.Trim().ToUpper(),
            Comment  = e.Comment.Trim(),
            // Your own identity stamped from Setup.
            MyCallsign  = _settings.StationCallsign,
            MyOperator  = _settings.StationOperator,
            MyLocator   = _settings.StationLocator,
            MyLocation  = _settings.StationLocation,
            // Your own section as well as the one worked - together they show the
            // log's section multiplier at a glance.
            MyArrlSect  = _logbook.IsContestLog ? _settings.StationSection : "",
            // Transmitter - stamped only if this log is a contest one where it is counted.
            Transmitter = Helpers.TransmitterRule.Applies(_logbook.Contest) ? _settings.Transmitter : "",
            // This machine's name - a contest log keeps it, for a station on several
            // machines.
            StationName = _logbook.IsContestLog ? System.Environment.MachineName : "",
        };

        // Contest exchange fields - used instead of Sent/Received which are for RST.
        if (Contest.On && e.Named is { Count: > 0 })
            ContestState.ApplyNamedFields(rec, e.Named);

        // The CW path applies the same dupe rule as manual logging but returns the text instead of
        // writing the status line.
        var cwDupe = RefuseDuplicate(rec);
        if (cwDupe != null) return cwDupe;

        lblStatusLeft.Text = CommitQso(rec, _settings.AutoQueueCw);
        UpdateTitle();
        return null;
    }

    private QsoRecord BuildQsoRecord()
    {
        // Country and zones come from the DXCC lookup of the callsign.
        var ctry = _dxcc == null ? null : _dxcc.Lookup(txtCallsign.Text.Trim().ToUpper(), true, true);

        var rec = new QsoRecord
        {
            Date     = dtpDate.Value.ToString("yyyy-MM-dd"),
            Time     = txtTime.Text,
            Callsign = txtCallsign.Text.Trim().ToUpper(),
            Name     = txtName.Text.Trim(),
            Country  = ctry?.Country ?? "",
            Dxcc     = ctry?.EntityCode ?? "",
            CqZone   = ctry?.CqZone.ToString() ?? "",
            ItuZone  = ctry?.ItuZone.ToString() ?? "",
            Band     = cmbBand.SelectedItem?.ToString() ?? "",
            Mode     = cmbMode.SelectedItem?.ToString() ?? "",
            Submode  = cmbSubmode.SelectedItem?.ToString() ?? "",
            Frequency = LoggedFrequency(txtFrequency.Text.Trim(), cmbMode.SelectedItem?.ToString()),
            Sent     = txtSent.Text.Trim(),
            Received = txtReceived.Text.Trim(),
            SentExchange     = Contest.On ? txtSentEx.Text.Trim() : "",
            // The received exchange is the serial PLUS any exch-N fields filled in.
            ReceivedExchange = Contest.On ? $"{txtRcvEx.Text.Trim()} {ExtraExchange()}".Trim() : "",
            Contest          = Contest.Name,
            Locator  = txtLocator.Text.Trim().ToUpper(),
            QslVia   = txtQslVia.Text.Trim().ToUpper(),
            Comment  = txtComment.Text.Trim(),
            Satellite   = cmbSatellite.SelectedItem?.ToString() ?? "",
            Propagation = cmbPropagation.SelectedItem?.ToString() ?? "",
            // Your own identity - snapshotted from Setup at log time.
            MyCallsign  = _settings.StationCallsign,
            MyOperator  = _settings.StationOperator,
            MyLocator   = _settings.StationLocator,
            MyLocation  = _settings.StationLocation,
            // Your own section as well as the one worked - together they show the
            // log's section multiplier at a glance.
            MyArrlSect  = _logbook.IsContestLog ? _settings.StationSection : "",
            // Transmitter - stamped only if this log is a contest one where it is counted.
            Transmitter = Helpers.TransmitterRule.Applies(_logbook.Contest) ? _settings.Transmitter : "",
            // This machine's name - a contest log keeps it, for a station on several
            // machines.
            StationName = _logbook.IsContestLog ? System.Environment.MachineName : "",
        };
        // Named contest fields are applied after construction and may overwrite exchange values
        // set above.
        if (Contest.On) ContestState.ApplyNamedFields(rec, NamedFieldValues());
        return rec;
    }

}
