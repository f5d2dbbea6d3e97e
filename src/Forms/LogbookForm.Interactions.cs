/*
 * Runs the logbook's bulk actions against online services for a set of QSO records. The QRZ
 * lookups go through the selected record indices one call at a time and patch fields in place.
 * They then switch to the UI thread to close the wait indicator, save, refresh the grid and raise
 * LogbookChanged. The QRZ and QO-100 uploaders send one single-record ADIF per request, update the
 * shared progress bar and label after each record, and return counts and failure lines. Club Log
 * and LoTW open their own modal dialog instead, and nothing is sent until its upload button is
 * clicked.
 */
using ShackAssistant.Helpers;
using ShackAssistant.Models;

namespace ShackAssistant.Forms;

public partial class LogbookForm
{
    /// <summary>
    /// Looks up each selected record's callsign in turn. A record whose lookup fails or returns an
    /// empty name keeps its old name and is not counted, and a duplicated index is looked up and
    /// counted twice.
    /// </summary>
    private async Task ApplyQrzNames(List<int> sel, string user, string pass, IDisposable wait)
    {
        int updated = 0;

        foreach (int idx in sel)
        {
            var rec = _logbook.Records[idx];
            var (name, ok, _) = await QrzService.LookupNameAsync(rec.Callsign, user, pass);

            if (ok && !string.IsNullOrEmpty(name))
            {
                rec.Name = name;
                updated++;
            }
        }

        // Invoke runs the finishing steps on the UI thread, whichever thread the loop resumed on,
        // and the wait indicator is disposed before the summary box appears.
        Invoke(() =>
        {
            wait.Dispose();
            Save();
            RefreshGrid();
            LogbookChanged?.Invoke();
            MessageBox.Show(this, $"Updated name for {updated} QSO(s).", "QRZ Lookup", MessageBoxButtons.OK, MessageBoxIcon.Information);
        });
    }

    /// <summary>
    /// A successful lookup counts as updated even if every returned field is empty. Each non-empty
    /// field overwrites the record and empty ones leave the old value, so a station with only a
    /// name and country changes two fields and adds one to the count.
    /// </summary>
    private async Task ApplyQrzStation(List<int> sel, string user, string pass, IDisposable wait)
    {
        int updated = 0;

        foreach (int idx in sel)
        {
            QsoRecord rec = _logbook.Records[idx];
            var (station, ok, _) = await QrzService.LookupStationAsync(rec.Callsign, user, pass);

            if (!ok || station is null)
            {
                continue;
            }

            if (!string.IsNullOrEmpty(station.Name))
            {
                rec.Name = station.Name;
            }

            if (!string.IsNullOrEmpty(station.Country))
            {
                rec.Country = station.Country;
            }

            if (!string.IsNullOrEmpty(station.Locator))
            {
                rec.Locator = station.Locator;
            }

            if (!string.IsNullOrEmpty(station.Dxcc))
            {
                rec.Dxcc = station.Dxcc;
            }

            updated++;
        }

        Invoke(() =>
        {
            wait.Dispose();
            Save();
            RefreshGrid();
            LogbookChanged?.Invoke();
            MessageBox.Show(this, $"Updated station info for {updated} QSO(s).", "QRZ Lookup", MessageBoxButtons.OK, MessageBoxIcon.Information);
        });
    }

    /// <summary>
    /// A record counts as sent only if the reply text begins with the success prefix; any other
    /// reply is kept word for word after the callsign in Failures. Every record is tried, whatever
    /// earlier ones returned.
    /// </summary>
    private async Task<(int Ok, int Fail, List<string> Failures)> UploadToQRZ(List<QsoRecord> recs, string myCall, string apiKey)
    {
        int ok = 0, fail = 0;
        var failures = new List<string>();

        for (int i = 0; i < recs.Count; i++)
        {
            QsoRecord rec = recs[i];
            string result = await QrzService.UploadQsoAsync(AdifHelper.ExportSingle(rec, myCall), apiKey);

            if (result.StartsWith("QRZ upload OK"))
            {
                ok++;
            }
            else
            {
                fail++;
                failures.Add(rec.Callsign + ": " + result);
            }

            // Update progress on UI thread
            int prog = i + 1;
            // Invoke waits until the bar and label are updated; after the second of three records
            // they show 2 and "Uploading 2 / 3...".
            _pgBar.Invoke(() =>
            {
                _pgBar.Value = prog;
                _lblProg.Text = $"Uploading {prog} / {recs.Count}...";
            });
        }

        return (ok, fail, failures);
    }

    /// <summary>
    /// Only status 200 counts as success, and every other status adds a line with the callsign,
    /// date and Explain's wording. A 401 ends the loop, so with five records and a 401 on the third
    /// the result is 2 ok, 1 fail, KeyRefused true, and the last two are neither sent nor counted.
    /// </summary>
    private async Task<(int Ok, int Fail, List<string> Failures, bool KeyRefused)> UploadToQO100Dx(List<QsoRecord> recs, string myCall, string apiKey)
    {
        int ok = 0, fail = 0, done = 0;
        var failures = new List<string>();
        bool refused = false;

        for (int i = 0; i < recs.Count && !refused; i++)
        {
            QsoRecord rec = recs[i];
            (int status, string body) = await Qo100DxService.UploadQsoAsync(AdifHelper.ExportSingle(rec, myCall), apiKey, null);

            if (status == 200)
            {
                ok++;
            }
            else
            {
                fail++;
                failures.Add($"{rec.Callsign} {rec.Date}: {Qo100DxService.Explain(status, body)}");

                // A dead key is a dead key — don't retry it against every QSO.
                if (status == 401)
                {
                    refused = true;
                }
            }

            // done holds how far the loop got, so after an early stop the bar shows the number
            // tried rather than recs.Count.
            done = i + 1;
            _pgBar.Invoke(() =>
            {
                _pgBar.Value = done;
                _lblProg.Text = $"Uploading {done} / {recs.Count}...";
            });
        }

        return (ok, fail, failures, refused);
    }

    /// <summary>
    /// Builds a modal dialog that sends all records as one bulk ADIF upload when Upload is clicked;
    /// the method returns only after the dialog closes.
    /// </summary>
    private async Task UploadToClubLog(List<QsoRecord> recs, string myCall, string email, string password)
    {
        Form wnd = new()
        {
            Text = $"Club Log Bulk Upload — {recs.Count} QSOs",
            Size = new Size(U(560), U(460)),
            StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MinimizeBox = false,
            MaximizeBox = false,
        };

        Label lblStatus = new()
        {
            Text = $"Ready to upload {recs.Count} QSO(s) to Club Log for {myCall}.",
            Location = new Point(U(12), U(12)),
            Size = new Size(U(532), U(22)),
            AutoEllipsis = true,
        };
        TextBox txtOutput = new()
        {
            Location = new Point(U(12), U(40)),
            Size = new Size(U(532), U(320)),
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Vertical,
            Font = new Font("Consolas", 9f),
            BackColor = Color.FromArgb(0x1E, 0x1E, 0x1E),
            ForeColor = Color.FromArgb(0xCC, 0xFF, 0xCC),
        };
        Button btnUpload = new()
        {
            Text = "Upload",
            Location = new Point(U(348), U(375)),
            Size = new Size(U(86), U(28)),
        };
        Button btnCancel = new()
        {
            Text = "Cancel",
            Location = new Point(U(442), U(375)),
            Size = new Size(U(86), U(28)),
            DialogResult = DialogResult.Cancel,
        };
        new ToolTip().SetToolTip(txtOutput, "Club Log's response to the upload — success or error detail.");
        wnd.Controls.AddRange([lblStatus, txtOutput, btnUpload, btnCancel]);
        wnd.CancelButton = btnCancel;

        btnCancel.Click += (_, _) => wnd.Close();
        // Both buttons stay disabled during the upload so it cannot be started twice. Cancel comes
        // back as Close once a result is shown, whether the upload succeeded or failed.
        btnUpload.Click += async (_, _) =>
        {
            btnUpload.Enabled = false;
            btnCancel.Enabled = false;
            lblStatus.Text = "Building ADIF...";
            txtOutput.AppendText($"Preparing {recs.Count} QSO(s) for upload...{Environment.NewLine}");

            string adif = AdifHelper.Export(recs, myCall, AdifHelper.ExportFormat.Normal);

            lblStatus.Text = "Uploading to Club Log...";
            txtOutput.AppendText("Sending to https://clublog.org/putlogs.php ..." + Environment.NewLine);

            (bool submitted, string message) = await Task.Run(() => ClubLogService.UploadAdifBulkAsync(adif, email, password, myCall));

            // This runs on the UI thread again after the awaited Task.Run, so the controls are
            // updated directly, and the service's message is shown in either case.
            txtOutput.AppendText(message + Environment.NewLine);
            txtOutput.ScrollToCaret();

            if (submitted)
            {
                lblStatus.ForeColor = Color.DarkGreen;
                lblStatus.Text = "Submitted — processing may take up to 60 seconds.";
            }
            else
            {
                lblStatus.ForeColor = Color.OrangeRed;
                lblStatus.Text = "Upload failed.";
            }

            btnCancel.Text = "Close";
            btnCancel.Enabled = true;
        };

        _ = wnd.ShowDialog(this);
    }

    /// <summary>
    /// Opens a LoTW signing dialog; a LotwUploadJob holds its controls and handles both button
    /// clicks.
    /// </summary>
    private void UploadLotw(List<QsoRecord> recs, string myCall, string defaultLocation, string tqslPath)
    {
        Form wnd = new()
        {
            Text = $"LoTW Upload — {recs.Count} QSOs",
            Size = new Size(U(560), U(480)),
            StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MinimizeBox = false,
            MaximizeBox = false,
        };

        Label lblLoc = new()
        {
            Text = $"Station Location ({myCall}):",
            Location = new Point(U(12), U(15)),
            AutoSize = true,
        };
        ComboBox cmbLocation = new()
        {
            Location = new Point(U(12), U(35)),
            Width = U(280),
            DropDownStyle = ComboBoxStyle.DropDown,
        };
        // Saved locations come from the lotw_locations section, ordered by key ignoring case, with
        // blank values dropped and at most nine kept.
        List<string> savedLocs = _settings.GetSectionKeys("lotw_locations")
            .OrderBy(k => k, StringComparer.OrdinalIgnoreCase)
            .Select(k => _settings.Get("lotw_locations", k, ""))
            .Where(v => !string.IsNullOrWhiteSpace(v))
            .Take(9)
            .ToList();

        // The default moves to the front without a duplicate, so saved [A, B] with default B
        // become [B, A], and the list can reach ten entries.
        if (!string.IsNullOrWhiteSpace(defaultLocation))
        {
            savedLocs = savedLocs.Where(l => l != defaultLocation).ToList();
            savedLocs.Insert(0, defaultLocation);
        }
        cmbLocation.Items.AddRange([.. savedLocs]);

        if (cmbLocation.Items.Count > 0)
        {
            cmbLocation.SelectedIndex = 0;
        }
        // Setting Text last makes the editable box show defaultLocation whatever item was selected
        // above.
        cmbLocation.Text = defaultLocation;
        Label lblStatus = new()
        {
            Text = $"Ready to upload {recs.Count} QSO(s) to LoTW for {myCall}.",
            Location = new Point(U(12), U(70)),
            Size = new Size(U(532), U(26)),
        };
        TextBox txtOutput = new()
        {
            Location = new Point(U(12), U(108)),
            Size = new Size(U(532), U(310)),
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Vertical,
            Font = new Font("Consolas", 9f),
            BackColor = Color.FromArgb(0x1E, 0x1E, 0x1E),
            ForeColor = Color.FromArgb(0xCC, 0xFF, 0xCC),
        };
        Button btnUpload = new() { Text = "Upload to LoTW", Location = new Point(U(270), U(430)), Size = new Size(U(110), U(28)) };
        Button btnCancel = new() { Text = "Cancel", Location = new Point(U(440), U(430)), Size = new Size(U(104), U(28)), DialogResult = DialogResult.Cancel };
        wnd.Controls.AddRange([lblLoc, cmbLocation, lblStatus, txtOutput, btnUpload, btnCancel]);
        wnd.CancelButton = btnCancel;

        // sc is the display scale against 96 DPI, for example 1.5 on a 144 DPI screen.
        var job = new LotwUploadJob
        {
            form = this, sc = DeviceDpi / 96f, defaultLocation = defaultLocation, wnd = wnd, cmbLocation = cmbLocation, btnUpload = btnUpload,
            btnCancel = btnCancel, lblStatus = lblStatus, recs = recs, tqslPath = tqslPath, txtOutput = txtOutput,
        };
        btnCancel.Click += job.CancelClick;
        new ToolTip().SetToolTip(txtOutput, "TQSL's response to the upload — success or signing error detail.");
        new ToolTip().SetToolTip(cmbLocation, "TQSL Station Location to sign with — must match the selected callsign.");
        btnUpload.Click += job.OnUploadClick;
        _ = wnd.ShowDialog(this);
    }
}
