using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using ShackAssistant.Controls;
using ShackAssistant.Helpers;
using ShackAssistant.Models;

using Button   = System.Windows.Forms.Button;
using Cursors  = System.Windows.Forms.Cursors;
using DataTable= System.Data.DataTable;

namespace ShackAssistant.Forms;

public partial class LogbookForm : Form
{
    // ── LoTW upload ──────────────────────────────────────────────────

    private async void UploadToLoTW()
    {
        string stationLocation = cmbLocation.Text.Trim();
        if (string.IsNullOrEmpty(stationLocation))
        {
            MessageBox.Show(this, "Please enter or select a Station Location.",
                "Upload to LoTW", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        btnUpload.Enabled = false;
        btnCancel.Enabled = false;
        lblStatus.Text = "Writing ADIF file...";

        string tempAdif = Path.Combine(Path.GetTempPath(),
            $"shackassistant_lotw_{DateTime.Now:yyyyMMddHHmmss}.adif");

        try
        {
            string myCall = _logbook.StationGet("Callsign", "");
            string adifContent = AdifHelper.Export(_records, myCall);
            await File.WriteAllTextAsync(tempAdif, adifContent);

            lblStatus.Text = "TQSL is running...";

            var psi = new System.Diagnostics.ProcessStartInfo
            {
                FileName               = _tqslPath,
                UseShellExecute        = false,
                CreateNoWindow         = true,
                RedirectStandardError  = true
            };
            // ArgumentList passes each item as its own argument, so a station location containing
            // spaces arrives at TQSL as a single value.
            foreach (var arg in new[] { "-x", "-d", "-a", "compliant", "-l", stationLocation, "-u", tempAdif })
                psi.ArgumentList.Add(arg);

            // Filled from the process's stderr callback and read only after the process has
            // exited.
            var stderrLines = new List<string>();
            using var proc = System.Diagnostics.Process.Start(psi)!;

            proc.ErrorDataReceived += (_, e) =>
            {
                // A null Data marks the end of the redirected stream and carries no line.
                if (e.Data == null) return;
                stderrLines.Add(e.Data);
                // BeginInvoke needs a window handle. Without this check, output arriving after the
                // form's handle is gone would throw on the reader thread.
                if (IsHandleCreated)
                    BeginInvoke(new Action(() =>
                    {
                        txtOutput.AppendText(e.Data + Environment.NewLine);
                        txtOutput.ScrollToCaret();
                    }));
            };

            proc.BeginErrorReadLine();
            // Waiting on a worker thread keeps the form responsive while TQSL runs. The
            // parameterless WaitForExit also waits for the redirected stderr to finish, so
            // stderrLines is complete afterwards.
            await Task.Run(() => proc.WaitForExit());

            int exitCode   = proc.ExitCode;
            int accepted   = 0;
            int duplicates = 0;
            foreach (var err in stderrLines)
            {
                if (err.StartsWith("Attempting to upload", StringComparison.OrdinalIgnoreCase))
                {
                    var parts = err.Split(' ');
                    // The fourth space-separated word is taken as the count. For example,
                    // "Attempting to upload 12 QSOs" gives 12. A line without a number there
                    // leaves the count unchanged.
                    if (parts.Length >= 4 && int.TryParse(parts[3], out int n)) accepted = n;
                }
                if (err.StartsWith("Previously Signed QSO", StringComparison.OrdinalIgnoreCase))
                    duplicates++;
            }

            // The temp file is removed once TQSL has exited. If the delete fails, the file is left
            // in the temp folder and the upload result still stands.
            try { File.Delete(tempAdif); } catch { /* best-effort */ }

            // Exit code 9 is handled as a success, but with a warning colour and log level.
            if (exitCode == 0 || exitCode == 9)
            {
                // Persist station location for future uploads
                AddStationLocation(stationLocation);

                string today = DateTime.UtcNow.ToString("yyyy-MM-dd");
                // Every record in _records is marked as sent, whichever of them TQSL actually
                // accepted or reported as a duplicate.
                foreach (var r in _records)
                {
                    r.LotwSent     = "Y";
                    r.LotwSentDate = today;
                }
                Save();
                RefreshGrid();
                LogbookChanged?.Invoke();
                // With no count parsed from TQSL's output, the message falls back to the number of
                // records handed to it.
                string msg = accepted > 0 || duplicates > 0
                    ? $"Uploaded: {accepted}" + (duplicates > 0 ? $", Duplicates: {duplicates}" : "")
                    : $"{_records.Count} QSO(s) processed";

                if (exitCode == 9)
                {
                    AppLogger.Lotw.Warn($"Upload partial: {msg} (location: {stationLocation}).");
                    lblStatus.ForeColor = Color.OrangeRed;
                    lblStatus.Text = $"Done — {msg}. All marked as sent.";
                }
                else
                {
                    AppLogger.Lotw.Info($"Upload successful: {msg} (location: {stationLocation}).");
                    lblStatus.ForeColor = Color.DarkGreen;
                    lblStatus.Text = $"Done — {msg}.";
                }

                btnCancel.Text    = "Close";
                btnCancel.Enabled = true;
            }
            else
            {
                string errMsg = exitCode switch
                {
                    1 => "User cancelled.",
                    2 => "LoTW rejected the submission.",
                    4 => "TQSL error.",
                    6 => "Cannot open input file.",
                    7 => "Cannot open output file.",
                    8 => "All QSOs were duplicates or out of range.",
                    11 => "Network or LoTW connection failure.",
                    _ => $"Unknown error (code {exitCode})."
                };
                AppLogger.Lotw.Warn($"Upload failed (exit {exitCode}): {errMsg}");
                // Code 8, where everything was a duplicate or out of range, is shown in orange
                // rather than red.
                lblStatus.ForeColor = exitCode == 8 ? Color.OrangeRed : Color.Red;
                lblStatus.Text      = "Upload failed: " + errMsg;
                btnCancel.Enabled   = true;
                btnUpload.Enabled   = true;
            }
        }
        catch (Exception ex)
        {
            try { File.Delete(tempAdif); } catch { /* best-effort */ }
            lblStatus.ForeColor = Color.Red;
            lblStatus.Text      = "Error: " + ex.Message;
            btnCancel.Enabled   = true;
            btnUpload.Enabled   = true;
        }
    }

    private async void CheckLotwConfirmations(bool all)
    {
        var cs = GetCert();
        if (cs == null) return;

        // An empty slice list ends the check silently, before any credentials are asked for.
        var slices = LotwQslService.DownloadSlices(_logbook, all, DateTime.UtcNow);
        if (slices.Count == 0) return;

        string user = _logbook.StationGet("LotwUsername", "");
        string pass = _logbook.StationGet("LotwPassword", "");
        // The user is prompted only when a user name or password is missing. Cancelling or leaving
        // either entry empty returns without saving anything.
        if (user.Length == 0 || pass.Length == 0)
        {
            if (MessageBox.Show(this,
                    "Checking confirmations downloads from LoTW, which needs your LoTW " +
                    "username and password (the ones you use at lotw.arrl.org).\n\n" +
                    "Enter them now? They are saved in the local logbook.",
                    "LoTW credentials", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;

            string typed = UiPrompt.InputBox(
                $"{user}{"\n"}LoTW user name from your certificate", "LoTW credentials",
                user.Length > 0 ? user : cs.Call);
            if (typed == null) return;
            user = typed.Trim();
            if (user.Length == 0) return;
            string passTyped = UiPrompt.InputPassword("LoTW password:", "LoTW credentials", pass);
            if (passTyped == null) return;
            pass = passTyped;
            if (pass.Length == 0) return;

            _logbook.StationSet("LotwUsername", user);
            _logbook.StationSet("LotwPassword", pass);
            _logbook.Save();
        }

        var prog = new LotwProgressForm($"Checking LoTW confirmations{(all ? " (whole log)" : "")}...", StopLotwCheck);
        prog.Show(this);
        // The stop state is reset before the token is taken, so an earlier stop does not cancel
        // this run.
        prog.ResetStop();

        int matched = 0;
        int detailed = 0;
        int slicesDone = 0;
        bool stopped = false;
        // Stays null unless a download fails. The checks after the loop compare it against null.
        string error = null!;
        var token = prog.StopCts.Token;

        try
        {
            // Slices are requested in order, and the first stop or failure ends the loop. Records
            // changed by earlier slices are still saved below.
            for (int s = 0; s < slices.Count && !stopped; s++)
            {
                var (label, since, startDate) = slices[s];
                prog.SetText($"Checking LoTW confirmations — {label} (request {s + 1} of {slices.Count})...");
                prog.SetProgress(s + 1, slices.Count);

                string adif;
                try
                {
                    adif = await LotwQslService.DownloadQsl(user, pass, since, startDate, token);
                }
                catch (OperationCanceledException)
                {
                    stopped = true;
                    break;
                }
                catch (Exception ex)
                {
                    error = ex is HttpRequestException h ? h.Message : ex.Message;
                    stopped = true;
                    break;
                }

                foreach (var record in AdifHelper.Import(adif))
                {
                    var hit = LotwQslService.Match(_records, record);
                    if (hit == null) continue;
                    var r = hit.Value.Record;
                    if (LotwQslService.MarkConfirmed(r, record)) matched++;
                    // Confirmation is marked on any match, but station details are copied only on
                    // an exact match.
                    if (hit.Value.Exact)
                        detailed += LotwQslService.FillDetailsInto(r, record,
                            IsoTime(r.QsoDateOff ?? r.Date, r.TimeOff ?? r.Time) ?? "");
                }

                // The last-check time is stored only after a slice with a since date has been
                // fully applied. A stopped or failed slice exits before reaching here, so it is
                // requested again next time.
                if (since is not null)
                    _lastLotwCheck[LotwQslService.StationKey(_logbook)] = DateTime.UtcNow;
                slicesDone++;
            }
        }
        finally
        {
            // The progress window closes even if importing or matching throws.
            prog.Close();
            prog.Dispose();
        }

        // The logbook is saved only when at least one record changed.
        if (matched > 0 || detailed > 0)
        {
            Save();
            RefreshGrid();
            LogbookChanged?.Invoke();
        }

        AppLogger.Lotw.Info($"Confirmation check{(all ? " (all)" : "")}: {matched} QSO(s) newly confirmed, {detailed} filled in " +
            $"({slicesDone} of {slices.Count} request(s){(stopped ? ", stopped" : "")}{(error != null ? $", {error}" : "")}).");

        string kept = matched > 0 || detailed > 0
            ? $"\n\nWhat came in was kept: {matched} newly confirmed, {detailed} filled in."
            : "";
        if (error != null)
        {
            MessageBox.Show(this, $"{error}{kept}", "Check LoTW Confirmations",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        else if (stopped)
        {
            MessageBox.Show(this,
                $"Stopped after {slicesDone} of {slices.Count} request(s).{kept}\n\n" +
                "The date of the last check was not moved, so nothing is skipped next time.",
                "Check LoTW Confirmations", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        else
        {
            MessageBox.Show(this, matched > 0 || detailed > 0
                    ? $"{matched} QSO(s) newly confirmed by LoTW." +
                      (detailed > 0 ? $"\n{detailed} QSO(s) filled in with what LoTW knows of the other station (state, zones, grid)." : "")
                    : "No new confirmations found.",
                "Check LoTW Confirmations", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }

    private enum SentChoice
    {
        Skip,
        PrintAll,
        Cancel
    }

}
