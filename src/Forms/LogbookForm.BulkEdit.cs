/*
 * Holds two helpers of the logbook form, which reach its records and settings through their
 * back-reference. The bulk edit Apply handler checks that fields are ticked, validates every
 * ticked formatted value, and asks for confirmation. It then notes which selected QSOs count as
 * new and writes each ticked field into every selected record by index before closing the dialog
 * with OK. The LoTW upload job holds the window's controls and state. It keeps the station
 * locations, most recent first, in the "lotw_locations" settings section.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using ShackAssistant.Helpers;
using ShackAssistant.Models;

namespace ShackAssistant.Forms;

public partial class LogbookForm : Form
{
    // Bulk edit dialog: validates the ticked fields and writes them into
    // every selected QSO.
    private sealed partial class BulkEditState
    {
        /// <summary>
        /// The steps run in a fixed order: count, validate, confirm, capture new records, write.
        /// Every early return happens before any record changes, so a refused or invalid edit
        /// leaves the log untouched and the dialog open.
        /// </summary>
        internal void ApplyClick(object? s, EventArgs e)
        {
            int count = fields.Count(BulkFieldSelected);
            if (count == 0)
            {
                MessageBox.Show(owner, "No fields selected.", "Bulk Edit", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // All ticked formatted fields are validated before any write, so one bad value aborts
            // the whole batch; only the first problem is shown, and its input gets focus.
            foreach (var (check, input, key) in fields)
            {
                if (check.Checked && BulkFormats.TryGetValue(key, out QsoFormat.Kind kind))
                {
                    // The checkbox text serves as the field label in the problem message.
                    string? problem = QsoFormat.Problem(kind, check.Text, input.Text);
                    if (problem != null)
                    {
                        MessageBox.Show(owner, problem, "Bulk Edit", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        input.Focus();
                        return;
                    }
                }
            }

            if (MessageBox.Show(owner, $"Apply {count} field change(s) to {selected.Count} QSO(s)?\n\nThis cannot be undone.",
                    "Bulk Edit — Confirm", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                return;

            // The date is taken once in local time, so every record stamped by this apply gets the
            // same date.
            string today = DateTime.Now.ToString("yyyy-MM-dd");
            // The new-record list is materialised with ToList before any field is written, so
            // BulkRecordIsNew judges each record as it was before the edit; with no ticked field
            // that marks new, the list is empty.
            owner._bulkNewlyIn = fields.Any(BulkFieldMarksNew)
                ? selected.Select(RecordAt).Where(BulkRecordIsNew).ToList()
                : new List<QsoRecord>();

            foreach (var (check, input, key) in fields)
            {
                if (!check.Checked) continue;

                // Each ticked field is read and, if it has a format, cleaned once, and then the
                // same value goes into every selected record.
                string value = ReadBulkValue(input);
                if (BulkFormats.TryGetValue(key, out QsoFormat.Kind kind))
                    value = QsoFormat.Clean(kind, value);

                // The selected entries are indices into the logbook's record list, so that list
                // must not be reordered between selection and apply.
                foreach (int index in selected)
                {
                    QsoRecord rec = owner._logbook.Records[index];
                    switch (key)
                    {
                        case "band": rec.Band = value; break;
                        case "mode": rec.Mode = value; break;
                        case "submode": rec.Submode = value; break;
                        case "sent": rec.Sent = value; break;
                        case "received": rec.Received = value; break;
                        case "stx": rec.SentExchange = value; break;
                        case "srx": rec.ReceivedExchange = value; break;
                        case "contest": rec.Contest = value; break;
                        case "frequency": rec.Frequency = value; break;
                        case "name": rec.Name = value; break;
                        case "country": rec.Country = value; break;
                        case "locator": rec.Locator = value; break;
                        case "cqzone": rec.CqZone = value; break;
                        case "ituzone": rec.ItuZone = value; break;
                        case "state": rec.State = value; break;
                        case "arrlsect": rec.ArrlSect = value; break;
                        case "transmitter": rec.Transmitter = value; break;
                        case "station": rec.StationName = value; break;
                        case "radionr": rec.RadioNr = value; break;
                        case "prop": rec.Propagation = value; break;
                        case "satellite": rec.Satellite = value; break;
                        case "freqrx": rec.FrequencyRx = value; break;
                        case "bandrx": rec.BandRx = value; break;
                        case "mycall": rec.MyCallsign = value; break;
                        case "myop": rec.MyOperator = value; break;
                        case "myloc": rec.MyLocator = value; break;
                        case "myloc2": rec.MyLocation = value; break;
                        case "myarrlsect": rec.MyArrlSect = value; break;
                        // Reference fields, own and worked, pass through Refs.Join before storing,
                        // unlike the plain text fields above.
                        case "pota": rec.PotaRef = Refs.Join(value); break;
                        case "wwff": rec.WwffRef = Refs.Join(value); break;
                        case "sota": rec.SotaRef = Refs.Join(value); break;
                        case "iota": rec.IotaRef = Refs.Join(value); break;
                        case "mypota": rec.MyPotaRef = Refs.Join(value); break;
                        case "mywwff": rec.MyWwffRef = Refs.Join(value); break;
                        case "mysota": rec.MySotaRef = Refs.Join(value); break;
                        case "myiota": rec.MyIotaRef = Refs.Join(value); break;
                        // The stored status is ConfirmCode of the value, but the date logic tests
                        // the raw "Yes"/"No". When the sent-date field is not ticked too, "Yes"
                        // stamps today and "No" clears the date, while any other value leaves it.
                        // When it is ticked, its own case sets the date whatever the field order.
                        case "qslsent":
                            rec.QslSent = EditQsoForm.ConfirmCode(value);
                            if (!IsChecked("qslsentdate"))
                            {
                                if (value == "Yes") rec.QslSentDate = today;
                                else if (value == "No") rec.QslSentDate = "";
                            }
                            break;
                        case "qslsentdate": rec.QslSentDate = value; break;
                        case "qslsentvia": rec.QslSentVia = value; break;
                        case "qslrcvd":
                            rec.QslReceived = EditQsoForm.ConfirmCode(value);
                            if (!IsChecked(""))
                            {
                                if (value == "Yes") rec.QslReceivedDate = today;
                                else if (value == "No") rec.QslReceivedDate = "";
                            }
                            break;
                        case "qslrcvddate": rec.QslReceivedDate = value; break;
                        case "qslrcvdvia": rec.QslReceivedVia = value; break;
                        case "lotwsent":
                            rec.LotwSent = EditQsoForm.ConfirmCode(value);
                            if (!IsChecked("lotwsentdate"))
                            {
                                if (value == "Yes") rec.LotwSentDate = today;
                                else if (value == "No") rec.LotwSentDate = "";
                            }
                            break;
                        case "lotwsentdate": rec.LotwSentDate = value; break;
                        case "lotwrcvd":
                            rec.LotwReceived = EditQsoForm.ConfirmCode(value);
                            if (!IsChecked(""))
                            {
                                if (value == "Yes") rec.LotwReceivedDate = today;
                                else if (value == "No") rec.LotwReceivedDate = "";
                            }
                            break;
                        case "lotwrcvddate": rec.LotwReceivedDate = value; break;
                        case "eqslsent":
                            rec.EqslSent = EditQsoForm.ConfirmCode(value);
                            if (!IsChecked("eqslsentdate"))
                            {
                                if (value == "Yes") rec.EqslSentDate = today;
                                else if (value == "No") rec.EqslSentDate = "";
                            }
                            break;
                        case "eqslsentdate": rec.EqslSentDate = value; break;
                        case "eqslrcvd":
                            rec.EqslReceived = EditQsoForm.ConfirmCode(value);
                            if (!IsChecked(""))
                            {
                                if (value == "Yes") rec.EqslReceivedDate = today;
                                else if (value == "No") rec.EqslReceivedDate = "";
                            }
                            break;
                        case "eqslrcvddate": rec.EqslReceivedDate = value; break;
                        case "comment": rec.Comment = value; break;
                    }
                }
            }

            // Setting the result closes the modal dialog only after all records have been written.
            dlg.DialogResult = DialogResult.OK;
        }

        internal bool IsChecked(string key)
        {
            // A key that is not among the fields yields the default tuple, whose null checkbox
            // makes ?. and ?? return false.
            return fields.FirstOrDefault(x => x.Item3 == key).Item1?.Checked ?? false;
        }

        /// <summary>
        /// Used by the new-record capture to map a selected index to its record.
        /// </summary>
        internal QsoRecord RecordAt(int i)
        {
            return owner._logbook.Records[i];
        }
    }

    // LoTW upload window; keeps the ten most recent station locations.
    private sealed partial class LotwUploadJob
    {
        public LogbookForm form = null!;
        /// <summary>
        /// This is the scale factor that Scale multiplies pixel sizes by.
        /// </summary>
        public float sc;
        public string defaultLocation = null!;
        public Form wnd = null!;
        public ComboBox cmbLocation = null!;
        public Button btnUpload = null!;
        public Button btnCancel = null!;
        public Label lblStatus = null!;
        public List<QsoRecord> recs = null!;
        public string tqslPath = null!;
        public TextBox txtOutput = null!;

        internal QsoRecord RecordAt(int i)
        {
            return form._logbook.Records[i];
        }

        internal int Scale(int px)
        {
            // The cast truncates, so 10 px at a factor of 1.25 gives 12, not 13.
            return (int)(px * sc);
        }

        internal string LocationAt(string key)
        {
            // Returns "" when the key is absent from the section.
            return form._settings.Get("lotw_locations", key, "");
        }

        internal bool IsNotDefault(string location)
        {
            return location != defaultLocation;
        }

        internal void CancelClick(object? s, EventArgs e)
        {
            wnd.Close();
        }

        /// <summary>
        /// Keeps at most ten locations, the new one first; a blank location changes nothing. With
        /// loc_00=A and loc_01=B stored, remembering B gives loc_00=B and loc_01=A.
        /// </summary>
        internal void RememberLocation(string location)
        {
            if (string.IsNullOrWhiteSpace(location))
                return;

            // The keys are zero-padded, so sorting them by text gives the stored recency order.
            // Blanks and copies of the new location are dropped, and nine are kept to leave room
            // for it at the front.
            List<string> recent = form._settings.GetSectionKeys("lotw_locations")
                .OrderBy(k => k)
                .Select(k => form._settings.Get("lotw_locations", k, ""))
                .Where(v => !string.IsNullOrWhiteSpace(v) && v != location)
                .Take(9)
                .ToList();
            recent.Insert(0, location);

            // Every old key is removed before rewriting, so no entry from a longer earlier list or
            // under another key name survives beside the new loc_00 to loc_09.
            foreach (string key in form._settings.GetSectionKeys("lotw_locations").ToList())
                form._settings.RemoveKey("lotw_locations", key);
            for (int i = 0; i < recent.Count; i++)
                form._settings.Set("lotw_locations", $"loc_{i:D2}", recent[i]);
            // Saving right away persists the list even if the upload later fails or the window is
            // cancelled.
            form._settings.Save();
        }
    }
}
