/*
 * Downloads LoTW confirmations in one or more date-sliced requests and merges them into the open
 * logbook. It needs a certificate from GetCert and a slice list from
 * LotwQslService.DownloadSlices. If the stored LoTW username or password is blank, it asks for
 * both and saves them. A progress window supplies the stop token passed to each download. Each
 * downloaded ADIF record is matched against the log: matches are marked confirmed, and exact
 * matches also get details filled in. The two change counts decide whether to save and refresh,
 * and they feed a log line and the closing message.
 */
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
using ShackAssistant.Helpers;
using ShackAssistant.Models;

using Button   = System.Windows.Forms.Button;
using Cursors  = System.Windows.Forms.Cursors;
using DataTable= System.Data.DataTable;

namespace ShackAssistant.Forms;

public partial class LogbookForm : Form
{
    /// <summary>
    /// The all flag picks the slices from DownloadSlices and adds a note to the progress and log
    /// text.
    /// </summary>
    private async void CheckLotwConfirmations(bool all)
    {
        var cs = GetCert();
        if (cs == null) return;

        var slices = LotwQslService.DownloadSlices(_logbook, all, DateTime.UtcNow);
        if (slices.Count == 0) return;

        string user = _logbook.StationGet("LotwUsername", "");
        string pass = _logbook.StationGet("LotwPassword", "");
        // Declining the prompt, cancelling either input, or leaving either value blank ends the
        // check before anything is downloaded.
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

            // The credentials are saved before any download, so they are kept even if every
            // request later fails.
            _logbook.Station["LotwUsername"] = user;
            _logbook.Station["LotwPassword"] = pass;
            Save();
        }

        var prog = new LotwProgressForm($"Checking LoTW confirmations{(all ? " (whole log)" : "")}...", StopLotwCheck);
        prog.Show(this);
        // The stop state is reset before the token is read below, so each request in this run
        // watches a fresh token.
        prog.ResetStop();

        int matched = 0;
        int detailed = 0;
        int slicesDone = 0;
        bool stopped = false;
        // This stays null unless a download throws; it is not set when the user stops the check.
        string error = null!;
        var token = prog.StopCts.Token;

        try
        {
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
                    // A stop from the progress window ends the loop quietly, and records from
                    // earlier slices stay applied.
                    stopped = true;
                    break;
                }
                catch (Exception ex)
                {
                    // Any other failure keeps its message and ends the loop. Slices already
                    // processed are not undone.
                    error = ex is HttpRequestException h ? h.Message : ex.Message;
                    stopped = true;
                    break;
                }

                foreach (var record in AdifHelper.Import(adif))
                {
                    var hit = LotwQslService.Match(_logbook.Records, record);
                    if (hit == null) continue;
                    var r = hit.Value.Record;
                    // The matched count only goes up when MarkConfirmed reports a change, so
                    // records already confirmed are not counted again.
                    if (LotwQslService.MarkConfirmed(r, record)) matched++;
                    // Only exact matches get details filled in. When IsoTime gives null, an empty
                    // string is passed instead.
                    if (hit.Value.Exact)
                        detailed += LotwQslService.FillDetailsInto(r, record,
                            IsoTime(r.Date, r.Time) ?? "");
                }

                // The last-check date is written only for slices that have a since value, and only
                // after all of that slice's records were applied.
                if (since is not null)
                    _logbook.Station["LotwLastCheck"] = DateTime.UtcNow.ToString("yyyy-MM-dd");
                slicesDone++;
            }
        }
        finally
        {
            // The finally block closes the progress window even if matching or parsing throws.
            prog.Close();
            prog.Dispose();
        }

        // Nothing is saved or refreshed when no record changed.
        if (matched > 0 || detailed > 0)
        {
            Save();
            RefreshGrid();
            LogbookChanged?.Invoke();
        }

        AppLogger.Lotw.Info($"Confirmation check{(all ? " (all)" : "")}: {matched} QSO(s) newly confirmed, {detailed} filled in " +
            $"({slicesDone} of {slices.Count} request(s){(stopped ? ", stopped" : "")}{(error != null ? $", {error}" : "")}).");

        // For example, with 3 matched and 0 detailed this adds "3 newly confirmed, 0 filled in" to
        // the error or stop message.
        string kept = matched > 0 || detailed > 0
            ? $"\n\nWhat came in was kept: {matched} newly confirmed, {detailed} filled in."
            : "";
        // An error is checked first because a failed download also sets stopped.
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
