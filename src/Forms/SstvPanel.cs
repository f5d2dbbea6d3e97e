/*
 * A Windows Forms user control for sending and receiving SSTV pictures. It sets out a receive
 * frame, a decoder box with status lines and slant/shift correction, and a send frame with its
 * mode picker and galleries. The host wires the public delegate fields: requests go out through
 * them (send, stop, tune, record, redraw, folders), and data comes in through them (status, eye,
 * station, rig frequency). The host then drives the panel with the Rx*, Kg*, SetTx* and SetSending
 * calls. The picture to send is an SstvTemplate kept in the "_current" slot and rendered at the
 * chosen mode's size. All positions come from LayoutFrames, with pixel sizes scaled by the static
 * factor K, and two timers poll the decoder status and re-render the outgoing picture.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using ShackAssistant.Helpers;
using ShackAssistant.Helpers.Audio.Sstv;
using ShackAssistant.Helpers.Audio.Sstv.KgStv;

namespace ShackAssistant.Forms
{
    /// <summary>The SSTV tab. The picture being received is on the left, with the decoder's controls and
    /// status next to it. The picture that goes out is on the right, with the mode and the buttons for it.
    /// Received pictures, sent pictures and templates each have a gallery.</summary>
    internal sealed class SstvPanel : UserControl
    {
        /// <summary>Send this picture, with this mode.</summary>
        public Action<SstvMode, Image> SendRequested;
        /// <summary>
        /// Raised by the Stop button; the panel itself changes nothing until the host calls
        /// SetSending(false).
        /// </summary>
        public Action StopRequested;

        /// <summary>The call and the location for the macros; empty means that it does not know.</summary>
        public Func<(string Call, string Location)> Station;

        /// <summary>Expands {MYCALL}, {UTC} and the rest in a text, for drawing only. What goes back into
        /// the template stays untouched.</summary>
        public Func<string, string> Expand;

        /// <summary>The gallery folder of "tx", "rx" or "camera".</summary>
        public Func<string, string> Folder;

        /// <summary>Redraws the last received picture with a slant (ppm) and shift (ms) correction. Returns
        /// null when the picture cannot be redrawn.</summary>
        public Func<double, double, Bitmap> Redo;
        /// <summary>
        /// Raised after AFC or auto slant is toggled, and after the settings dialog closes with OK,
        /// so the host can reload decoder options from the settings.
        /// </summary>
        public Action OptionsChanged;
        /// <summary>
        /// Raised with the new mode whenever the TX mode picker changes, including when SetKgStv
        /// swaps the mode list.
        /// </summary>
        public Action<SstvMode> TxModeChanged;

        /// <summary>
        /// The shared settings store; the panel reads and writes section "sstv" and calls Save
        /// itself after most changes.
        /// </summary>
        private readonly AppSettings _settings;
        private readonly ComboBox _cboMode;
        private readonly PictureBox _picTx;
        private readonly PictureBox _picRx;
        private readonly Button _btnSend, _btnStop;
        private readonly Button _btnPicture, _btnCamera, _btnEdit, _btnSettings;
        private readonly Button _btnRec, _btnWav, _btnFreq;

        /// <summary>Tunes the radio to a band's SSTV frequency.</summary>
        public Action<SstvFrequencies.Entry> TuneRequested;

        /// <summary>The radio's frequency, for ticking the band you are on; null when the rig says
        /// nothing, and then nothing is ticked.</summary>
        public Func<double?> RigMHz;

        /// <summary>Starts or stops recording; the result is whether it is recording now.</summary>
        public Func<bool> RecToggle;

        /// <summary>Whole seconds recorded so far, null when it is not recording.</summary>
        public Func<double?> RecSeconds;
        /// <summary>
        /// Raised by the WAV button; the host decides whether that starts or stops decoding, and
        /// reports back through SetWavBusy.
        /// </summary>
        public Action WavRequested;
        /// <summary>
        /// CW ID after the picture; the right-click menu edits its text, tone and speed.
        /// </summary>
        private readonly CheckBox _chkCwId;

        /// <summary>
        /// FSK ID after the picture; when ticked, CarriesCall treats the call as sent.
        /// </summary>
        private readonly CheckBox _chkFskId;
        private readonly CheckBox _chkAfc, _chkSlant;
        /// <summary>
        /// Correction buttons for the last decoded picture, plus the KG-STV BSR request and Resend
        /// buttons.
        /// </summary>
        private readonly Button _btnSlantL, _btnSlantR, _btnShiftL, _btnShiftR, _btnReset, _btnSave, _btnBsr, _btnResend;

        /// <summary>Sends the blocks another station asked for again.</summary>
        public Action ResendRequested;

        /// <summary>
        /// Raised by the BSR button, which SetBsr enables only while blocks are missing and nothing
        /// is being sent.
        /// </summary>
        public Action BsrRequested;

        /// <summary>The KG-STV eye of the last reception: the traces of the sectors, the path text and the
        /// time it was made, so a repeat is not painted again; null while there is nothing to show.</summary>
        public Func<(float[][] Sectors, string Path, DateTime At)?> EyeSource;

        /// <summary>
        /// Draws the KG-STV eye diagram from _eyeShown; LayoutFrames hides it when the decoder box
        /// is too short.
        /// </summary>
        private readonly PictureBox _eye;
        /// <summary>
        /// The eye data last painted; the status timer compares its At time with EyeSource's so the
        /// same eye is not invalidated twice.
        /// </summary>
        private (float[][] Sectors, string Path, DateTime At)? _eyeShown;
        private readonly Label _lblSlant;
        private readonly Label _lblShift;

        /// <summary>The correction applied to the last decoded picture, in ppm and in ms.</summary>
        private double _slantPpm, _shiftMs;

        /// <summary>
        /// The file of the received picture on show, or null when it is unsaved; SaveCorrected
        /// writes over it and ReceivedPicture prefers it.
        /// </summary>
        private string _rxPath;

        /// <summary>On when the picture came in without a header and its mode was assumed.</summary>
        private bool _rxNoHeader;

        /// <summary>
        /// The mode of the last decoded analog picture; null for gallery pictures and KG-STV, which
        /// turns the correction tools off.
        /// </summary>
        private SstvMode _rxMode;
        /// <summary>
        /// _rxBusy is true while a picture is coming in, and _rxCorrected is true once Correct has
        /// changed the picture since the last decode or save.
        /// </summary>
        private bool _rxBusy, _rxCorrected;
        private readonly Label _lblTx, _lblRx, _lblProgress;
        private readonly ProgressBar _bar;
        private readonly Panel _txStatus, _msgRow;
        private readonly TextBox _txtMsg;
        private readonly Button _btnSendText;

        /// <summary>The message to send as text, and the text-capable mode of the TX picker: the main form
        /// does the modulation.</summary>
        public Action<string, SstvMode> TextSendRequested;

        private readonly TabControl _rxTabs, _txTabs;
        private readonly ListView _galRx, _galTx, _galTemplates;
        private readonly ImageList _thumbsRx, _thumbsTx, _thumbsTpl;
        /// <summary>
        /// A property, so each read computes the size from the current K.
        /// </summary>
        private static Size ThumbSize => Sz(120, 96);

        /// <summary>What the decoder is hearing and doing. Null while nothing is attached.</summary>
        public Func<SstvStatus> StatusSource;

        /// <summary>
        /// Value labels of the status grid, filled by ShowStatus.
        /// </summary>
        private readonly Label _stLevel, _stTone, _stOffset, _stClock, _stSync, _stHint;

        /// <summary>
        /// The picture ready to send; it is saved under CurrentName by SetCurrent so it is there
        /// again at the next start.
        /// </summary>
        private SstvTemplate _template;
        /// <summary>
        /// True between SetSending(true) and SetSending(false); it blocks editing, sending twice
        /// and the refresh timer's re-render.
        /// </summary>
        private bool _sending;

        /// <summary>The slot the picture ready to send is kept under.</summary>
        private const string CurrentName = "_current";

        private readonly GroupBox _frameRx, _frameTx;
        private readonly Panel _area;

        // The button columns next to the two pictures.
        private readonly FlowLayoutPanel _txBar, _rxBar;

        // The decoder box, and the column inside it.
        private readonly Control _rxTools, _rxToolsInner;
        /// <summary>
        /// The decoder box's required size, set by SizeDecoder and adjusted by LayoutFrames when
        /// the eye appears or disappears.
        /// </summary>
        private Size _decoderNeed;
        /// <summary>
        /// Set while LayoutFrames runs, so the size-change events its own changes raise do not
        /// start a nested layout.
        /// </summary>
        private bool _laying;
        /// <summary>
        /// The frame border sizes used by the last layout; PicResized only lays out again when
        /// Chrome measures something different.
        /// </summary>
        private (int cw, int ch) _chromeUsed;

        /// <summary>
        /// Slant change per click in ppm; StepFactor multiplies it by 5 with Shift, giving 100 ppm.
        /// </summary>
        private const double SlantStep = 20;
        /// <summary>
        /// Shift change per click in ms, 2.5 ms with Shift.
        /// </summary>
        private const double ShiftStep = 0.5;
        /// <summary>
        /// True in KG-STV mode; it selects the digital mode list, its settings key and the text
        /// message row.
        /// </summary>
        private bool _kg;
        /// <summary>
        /// True while FillModes rebuilds the picker, so the selection change that causes is not
        /// saved or acted on.
        /// </summary>
        private bool _filling;

        /// <summary>Asks whether to send anyway; the answer is whether to go on.</summary>
        internal Func<string, bool> AskSendAnyway;

        /// <summary>
        /// Number of points in one eye trace; DrawEye's point buffer has this length.
        /// </summary>
        private const int KgStvDecoderEyeLength = 80;
        /// <summary>
        /// Counts last reported through SetBsr and SetResend, kept so that SetSending can re-enable
        /// those buttons only when there is something to ask or send.
        /// </summary>
        private int _bsrMissing;
        private int _resendBlocks;

        /// <summary>
        /// Scales a 96-DPI pixel value by K and rounds: at 144 DPI K is 1.5, so D(26) is 39, and at
        /// 120 DPI D(3) is 3.75, rounded to 4.
        /// </summary>
        private static int D(int v)
        {
            return (int)Math.Round((double)(v * K));
        }

        /// <summary>
        /// A Padding with each side scaled by D.
        /// </summary>
        private static Padding P(int l, int t, int r, int b)
        {
            return new Padding(D(l), D(t), D(r), D(b));
        }

        /// <summary>
        /// A Size with both sides scaled by D.
        /// </summary>
        private static Size Sz(int w, int h)
        {
            return new Size(D(w), D(h));
        }

        /// <summary>
        /// The band list under the Freq button, built once in the constructor.
        /// </summary>
        private readonly ContextMenuStrip _freqMenu = new();
        private readonly ToolTip _tips = new() { AutoPopDelay = 15000 };
        /// <summary>
        /// Re-renders the outgoing picture every 1.5 s so macros such as {UTC} stay current;
        /// ShowPicture skips the render when nothing changed.
        /// </summary>
        private readonly System.Windows.Forms.Timer _refresh = new() { Interval = 1500 };
        /// <summary>
        /// Polls decoder status, the eye and the recording time twice a second.
        /// </summary>
        private readonly System.Windows.Forms.Timer _statusTick = new() { Interval = 500 };
        /// <summary>
        /// The key of the last rendered outgoing picture; see ShowPicture.
        /// </summary>
        private string _shownSignature = "";
        /// <summary>
        /// The picture row under the marker line while sending or receiving; -1 means no marker is
        /// drawn.
        /// </summary>
        private int _txRow = -1, _rxRow = -1;
        /// <summary>
        /// The DPI the controls are currently sized for; OnDpiChangedAfterParent scales by the
        /// ratio from it to the new DPI.
        /// </summary>
        private int _builtDpi = 96;

        /// <summary>
        /// Builds every control in order, wires the handlers, loads the current template and starts
        /// the timers once the handle exists. K must be set before the first D, P or Sz call, or
        /// all sizes would be built for 96 DPI.
        /// </summary>
        public SstvPanel(AppSettings settings)
        {
            _settings = settings;
            // Registers this panel's lookup of the received picture on SstvTemplate's static hook,
            // which templates showing the received picture use when rendering.
            SstvTemplate.ReceivedPicture = ReceivedPicture;

            // The default question before sending without the call; No is the default button, and
            // only Yes lets the send go on.
            AskSendAnyway = text => MessageBox.Show(FindForm(), text, "SSTV - your call",
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2)
                == DialogResult.Yes;

            // Sets the shared scale before any control is built; every D, P and Sz call below
            // depends on it.
            K = DeviceDpi / 96f;
            _builtDpi = DeviceDpi;
            // Automatic scaling is off because sizes are already scaled by hand through D.
            AutoScaleMode = AutoScaleMode.None;
            Font = new Font("Arial", 9);

            var txBar = new FlowLayoutPanel
            {
                Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                WrapContents = true, Padding = P(2, 2, 2, 0)
            };
            var lblModeTx = new Label { Text = "TX mode:", AutoSize = true, Margin = P(3, 8, 0, 3) };
            _cboMode = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList, Width = D(120), Margin = P(3, 4, 6, 3)
            };
            // A TX mode saved as a digital mode is moved to the KG-STV key, unless that key is
            // already filled, and the regular key falls back to Scottie S1. This is done here
            // without a Save call.
            if (SstvModes.Digital.Contains(SstvModes.ByName(_settings.Get("sstv", "tx_mode",
                    "Scottie S1"))))
            {
                // A user who picked an MSK/4L-FSK mode in the old single-mode control keeps it as the
                // KG-STV mode.
                if (_settings.Get("sstv", "kg_tx_mode", "").Trim().Length == 0)
                    _settings.Set("sstv", "kg_tx_mode", _settings.Get("sstv", "tx_mode", "MSK"));
                _settings.Set("sstv", "tx_mode", "Scottie S1");
            }

            // Filled before the SelectedIndexChanged handler is attached, and _filling is set
            // during the fill as well.
            FillModes();
            UITheme.HeaderCombo(_cboMode);
            // The drop-down width is worked out again when the handle is made and after a DPI
            // change, because text widths change with DPI.
            _cboMode.HandleCreated += (_, _) => _cboMode.DropDownWidth = UITheme.ComboDetailWidth(_cboMode);
            _cboMode.DpiChangedAfterParent += (_, _) =>
                _cboMode.DropDownWidth = UITheme.ComboDetailWidth(_cboMode);
            UITheme.KeepDropDownInWindow(_cboMode);
            // A real user change: the mode is saved under the key of the current list, the
            // outgoing picture is redrawn at the new size, and template thumbnails are rebuilt if
            // that tab is showing, since they are rendered at the mode's size.
            _cboMode.SelectedIndexChanged += (_, _) =>
            {
                if (_cboMode.SelectedItem is not SstvMode || _filling) return;
                _settings.Set("sstv", ModeKey, Mode.Name);
                _settings.Save();
                ShowPicture(force: true);
                // _txTabs is assigned later in the constructor, so the null-conditional keeps this
                // from failing if the handler runs before then.
                if (_txTabs?.SelectedIndex == 1) FillTemplates();
                TxModeChanged?.Invoke(Mode);
                // The text tip names TextMode, which follows Mode; the null check covers a run
                // before the text box is created further down.
                if (_txtMsg != null) TextTip();
            };
            _btnPicture = Btn("Picture…");
            _btnCamera = Btn("Camera…");
            _btnEdit = Btn("Edit…");
            _btnSend = Btn("Send");
            // The flat colour only shows with visual styles off for this button.
            _btnSend.BackColor = Color.FromArgb(120, 200, 120);
            _btnSend.UseVisualStyleBackColor = false;
            _btnStop = Btn("Stop");
            _btnStop.Enabled = false;
            _btnSettings = Btn("Settings…");

            // Each ID checkbox writes its state to settings and saves on every change; the send
            // path reads them through CwIdOn and FskIdOn.
            _chkCwId = new CheckBox
            {
                Text = "CW ID", AutoSize = true,
                Checked = _settings.GetBool("sstv", "cw_id", true),
                Margin = P(6, 7, 6, 3)
            };
            _chkCwId.CheckedChanged += (_, _) =>
            {
                _settings.Set("sstv", "cw_id", _chkCwId.Checked);
                _settings.Save();
            };
            _chkCwId.ContextMenuStrip = CwIdMenu();

            _chkFskId = new CheckBox
            {
                Text = "FSK ID", AutoSize = true,
                Checked = _settings.GetBool("sstv", "fsk_id", false),
                Margin = P(0, 7, 6, 3)
            };
            _chkFskId.CheckedChanged += (_, _) =>
            {
                _settings.Set("sstv", "fsk_id", _chkFskId.Checked);
                _settings.Save();
            };

            // The status strip under the Send frame: a progress bar, visible only while sending,
            // and a text label.
            _bar = new ProgressBar { Width = D(140), Height = D(14), Visible = false };
            _lblProgress = new Label
                { AutoSize = false, AutoEllipsis = true, TextAlign = ContentAlignment.MiddleLeft, Height = D(20) };
            _txStatus = new Panel { Height = D(22) };
            _txStatus.Controls.Add(_bar);
            _txStatus.Controls.Add(_lblProgress);
            // Places the bar at the left, centred vertically, and stretches the label over the
            // rest with a 10-pixel margin. The width is clamped at 0 so a very narrow strip gives
            // an empty label rather than a negative width.
            _txStatus.Resize += (_, _) =>
            {
                // With a 22-pixel strip and a 14-pixel bar at K = 1, the bar sits at y = (22 − 14)
                // / 2 = 4.
                _bar.Location = new Point(D(2), (_txStatus.Height - _bar.Height) / 2);
                _lblProgress.Bounds = new Rectangle(_bar.Right + D(8), (_txStatus.Height - _lblProgress.Height) / 2,
                    Math.Max(0, _txStatus.Width - _bar.Right - D(10)), _lblProgress.Height);
            };

            // The KG-STV text message.
            _txtMsg = new TextBox { MaxLength = 510, Text = _settings.Get("sstv", "text_message", "") };
            // Sets a grey hint shown while the box is empty.
            CueBanner.Set(_txtMsg, "Text message (KG-STV)");
            _btnSendText = Btn("Send Text");
            _btnSendText.Margin = new Padding(0);
            _btnSendText.Click += (_, _) => SendText();
            // Enter sends the message; SuppressKeyPress keeps the key from being handled by the
            // text box as well.
            _txtMsg.KeyDown += (_, e) =>
            {
                if (e.KeyCode == Keys.Return)
                {
                    e.SuppressKeyPress = true;
                    SendText();
                }
            };
            // The text is put in settings on every keystroke but only saved on Leave or on send;
            // the tip is rebuilt to list characters that cannot be sent.
            _txtMsg.TextChanged += (_, _) =>
            {
                _settings.Set("sstv", "text_message", _txtMsg.Text);
                TextTip();
            };
            _txtMsg.Leave += (_, _) => _settings.Save();
            // Hidden until SetKgStv(true), and LayoutFrames only reserves room for it in KG-STV
            // mode.
            _msgRow = new Panel { Height = D(28), Visible = false };
            _msgRow.Controls.Add(_txtMsg);
            _msgRow.Controls.Add(_btnSendText);
            // One line, Send at the right end, the text taking the rest.
            _msgRow.Resize += (_, _) =>
            {
                // The button keeps its preferred width and is at least D(26) high. The text box
                // gets everything left of it less 8 pixels, but never less than D(40).
                int w = _btnSendText.PreferredSize.Width;
                int h = Math.Max(_btnSendText.PreferredSize.Height, D(26));
                _btnSendText.AutoSize = false;
                _btnSendText.Bounds = new Rectangle(_msgRow.Width - w - D(2), (_msgRow.Height - h) / 2, w, h);
                _txtMsg.Bounds = new Rectangle(D(2), (_msgRow.Height - _txtMsg.PreferredHeight) / 2,
                    Math.Max(D(40), _btnSendText.Left - D(8)), _txtMsg.PreferredHeight);
            };
            TextTip();

            _btnFreq = Btn("Freq ▾");
            // One menu entry per known SSTV frequency. The foreach variable is fresh on each pass,
            // so each Click handler tunes to its own entry.
            foreach (var fe in SstvFrequencies.All)
            {
                // Band padded to 5 characters and MHz with three decimals in invariant culture, so
                // the columns line up and the decimal point does not depend on the user's locale.
                var item = new ToolStripMenuItem($"{fe.Band,-5} {fe.MHz.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture)} {fe.Side}" +
                                                 (fe.Note.Length > 0 ? "   " + fe.Note : "")) { Tag = fe };
                item.Click += (_, _) => TuneRequested?.Invoke(fe);
                _freqMenu.Items.Add(item);
            }

            // On each opening, the entry within 0.002 MHz (2 kHz) of the rig is ticked: a rig at
            // 14.2305 MHz is 0.0005 from a 14.230 entry, so that entry is ticked. With no rig
            // reading nothing is ticked.
            _freqMenu.Opening += (_, _) =>
            {
                double? rig = RigMHz?.Invoke();
                foreach (ToolStripMenuItem item in _freqMenu.Items)
                    item.Checked = rig != null
                                   && Math.Abs(((SstvFrequencies.Entry)item.Tag).MHz - (double)rig) < 0.002;
            };
            // Opens the menu just below the button's left edge.
            _btnFreq.Click += (_, _) => _freqMenu.Show(_btnFreq, new Point(0, _btnFreq.Height));
            _tips.Tip(_btnFreq, "The usual SSTV frequencies. A click puts the radio there, in the right sideband (LSB on 40 and 80 m).");

            _btnRec = Btn("● Rec");
            _btnWav = Btn("WAV…");
            _btnBsr = Btn("BSR");
            _btnBsr.Enabled = false;
            _btnResend = Btn("Resend");
            _btnResend.Visible = false;
            // The Rec button is made wide enough for "● 10:00", the longest timer text, so it does
            // not grow while a recording counts up.
            int recW = TextRenderer.MeasureText("● 10:00", Font).Width + D(16);
            _btnRec.MinimumSize = new Size(recW, _btnRec.MinimumSize.Height);
            // RecToggle reports whether recording is now on, and the button text and colour follow
            // that answer rather than the click.
            _btnRec.Click += (_, _) => { if (RecToggle != null) SetRecording(RecToggle()); };
            _btnWav.Click += (_, _) => WavRequested?.Invoke();
            _tips.Tip(_btnRec, "Record what comes in to a WAV file (sstv\\rec, at most 10 minutes). Click again to stop.");
            _tips.Tip(_btnWav, "Decode a WAV file - a recording of your own or one from a WebSDR. Click again to stop.");

            lblModeTx.Margin = P(3, 6, 3, 0);
            _chkCwId.Margin = P(5, 6, 3, 2);
            _chkFskId.Margin = P(5, 2, 3, 2);
            // The two side columns: TX controls next to the Send frame, receive tools next to the
            // Receive frame.
            _txBar = Column(lblModeTx, _cboMode, _btnPicture, _btnCamera, _btnEdit, _chkCwId, _chkFskId,
                _btnSend, _btnStop);
            _rxBar = Column(_btnFreq, _btnRec, _btnWav, _btnBsr, _btnResend, _btnSettings);
            EvenColumn(_txBar, "TX mode:");
            // "Resend (300)" sets the width so the Resend button does not change size when
            // SetResend puts a block count in it.
            EvenColumn(_rxBar, "Resend (300)", "● 10:00");
            txBar.Visible = false;

            _btnSettings.Click += (_, _) => OpenSettings();
            _tips.Tip(_btnSettings, "AFC, auto slant, the sound card clock, keeping incomplete pictures, the CW ID and the radio mode.");
            _btnPicture.Click += (_, _) => PickPicture();
            _btnCamera.Click += (_, _) => TakeCameraPicture();
            _tips.Tip(_btnCamera, "Take a picture with a camera to send.");
            // Edits the current template with no extra picture inset.
            _btnEdit.Click += (_, _) => Edit(_template, null);
            _btnSend.Click += (_, _) => SendNow();
            _btnStop.Click += (_, _) => StopRequested?.Invoke();
            _tips.Tip(_cboMode, "The SSTV mode to send in. Scottie S1 and Martin M1 are the usual ones on HF, PD120 for the ISS.");
            _tips.Tip(_btnPicture, "Put a picture of your own behind the picture that goes out. It is fitted to the mode, never stretched.");
            _tips.Tip(_btnEdit, "Open the picture editor: background, texts with macros, pictures on top - and save it as a template.");
            _tips.Tip(_btnSend, "Send the picture on the right. PTT and the sound card are the RTTY ones of the rig profile.");
            _tips.Tip(_btnStop, "Stop sending now. PTT drops at once.");
            _tips.Tip(_chkCwId, "Send your call in CW after the picture. Right-click for text, tone and speed.");
            _tips.Tip(_chkFskId, "Send your call as an FSK ID after the picture.");

            _picRx = Pic();
            _lblRx = Caption("Listening for a picture (the mode is read from its header)");
            // Draws the yellow row marker over the received picture while a line is coming in.
            _picRx.Paint += (_, e) =>
                DrawRowMarker(e.Graphics, _picRx, _rxRow, Color.FromArgb(255, 210, 0));
            var galRx = Gallery();
            _galRx = galRx.List;
            _thumbsRx = galRx.Images;
            // Double-clicking a received picture shows it large on the Live tab.
            _galRx.ItemActivate += (_, _) =>
            {
                string f = Chosen(_galRx);
                if (f != null) ShowReceived(f);
            };
            _galRx.ContextMenuStrip = RxMenu();
            var liveMenu = new ContextMenuStrip();
            // Copy on the live picture copies what is displayed, including a picture still coming
            // in.
            ToolStripItem liveCopy = liveMenu.Items.Add("Copy", null, (_, _) =>
            {
                if (_picRx.Image != null) CopyImage(_picRx.Image);
            });
            // Copy is only enabled when there is a picture to copy.
            liveMenu.Opening += (_, _) => liveCopy.Enabled = _picRx.Image != null;
            _picRx.ContextMenuStrip = liveMenu;

            // AFC and auto slant default to on; each change is saved and reported through
            // OptionsChanged.
            _chkAfc = new CheckBox { Text = "AFC", AutoSize = true,
                Checked = _settings.GetBool("sstv", "afc", true),
                Margin = P(3, 6, 6, 3) };
            _chkSlant = new CheckBox { Text = "Auto slant", AutoSize = true,
                Checked = _settings.GetBool("sstv", "auto_slant", true),
                Margin = P(3, 6, 12, 3) };
            _chkAfc.CheckedChanged += (_, _) =>
            {
                _settings.Set("sstv", "afc", _chkAfc.Checked);
                _settings.Save();
                OptionsChanged?.Invoke();
            };
            _chkSlant.CheckedChanged += (_, _) =>
            {
                _settings.Set("sstv", "auto_slant", _chkSlant.Checked);
                _settings.Save();
                OptionsChanged?.Invoke();
            };
            _btnSlantL = Arrow("◀");
            _btnSlantR = Arrow("▶");
            _btnShiftL = Arrow("◀");
            _btnShiftR = Arrow("▶");
            // Value fields are sized for the widest text they can hold, so the arrows beside them
            // never move.
            _lblSlant = Value("-9999 ppm");
            _lblShift = Value("-99.9 ms");
            // Both value fields get the width of the wider one, so the slant and shift rows line
            // up.
            _lblShift.Width = _lblSlant.Width = Math.Max(_lblSlant.Width, _lblShift.Width);
            _btnReset = Btn("Reset");
            _btnSave = Btn("Save");

            // The decoder column: option checkboxes, the two correction rows, Reset/Save, the
            // status grid and the eye, stacked top to bottom.
            var rxTools = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.TopDown, WrapContents = false,
                AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Anchor = AnchorStyles.Top, Margin = P(4, 22, 4, 0),
                Font = new Font("Arial", 9)
            };
            var lblSlantWord = Word("Slant");
            var lblShiftWord = Word("Shift");
            // Fixed word width equal to the longer of "Slant" and "Shift", so the arrows of both
            // rows start at the same x.
            lblSlantWord.AutoSize = lblShiftWord.AutoSize = false;
            lblSlantWord.Width = lblShiftWord.Width =
                Math.Max(lblSlantWord.PreferredWidth, lblShiftWord.PreferredWidth) + 2;
            lblSlantWord.Height = lblShiftWord.Height = D(26);
            lblSlantWord.TextAlign = lblShiftWord.TextAlign = ContentAlignment.MiddleLeft;
            lblSlantWord.Margin = lblShiftWord.Margin = P(3, 3, 2, 3);
            _chkSlant.Margin = P(3, 6, 3, 3);
            rxTools.Controls.AddRange([
                Row(_chkAfc, _chkSlant),
                Row(lblSlantWord, _btnSlantL, _lblSlant, _btnSlantR),
                Row(lblShiftWord, _btnShiftL, _lblShift, _btnShiftR),
                Row(_btnReset, _btnSave)
            ]);

            // The decoder's status: a word and its value on each line.
            var grid = new TableLayoutPanel
            {
                ColumnCount = 2, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Margin = P(3, 8, 0, 0)
            };
            // Both grid columns size to their content.
            for (int i = 0; i < 2; i++) grid.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            // The value column is as wide as the longest sample value in the column's font, so the
            // grid does not jump as readings change.
            int valW = new[] { "-120 dB", "2300 Hz", "+999 Hz", "+9999 ppm", "100 %",
                    "Decoding WAV", "Weak signal", "Card closed" }.Max(v => TextRenderer.MeasureText(v, rxTools.Font).Width)
                + 2;
            // Makes a fixed-width value label with the width measured above.
            Label Inf()
            {
                return new Label
                {
                    AutoSize = false, Width = valW, Height = rxTools.Font.Height + D(2),
                    Margin = P(4, 1, 10, 1)
                };
            }

            _stHint = Inf();
            _stLevel = Inf();
            _stTone = Inf();
            _stOffset = Inf();
            _stClock = Inf();
            _stSync = Inf();
            // Each status line is a grey word and its value label, both carrying the same tooltip.
            foreach (var (word, lbl, tip) in new[]
                     {
                         ("State", _stHint, "What the decoder is doing."),
                         ("Level", _stLevel, "Receive audio level. About -20 dB is good."),
                         ("Tone", _stTone, "Average tone now: black 1500, white 2300, sync 1200 Hz."),
                         ("Offset", _stOffset, "How far the signal is off tune."),
                         ("Clock", _stClock, "Clock error of the other station's sound card."),
                         ("Sync", _stSync, "Share of the sync pulses found in this picture.")
                     })
            {
                var w = new Label
                {
                    Text = word, AutoSize = true, ForeColor = Color.DimGray,
                    Margin = P(0, 1, 0, 1)
                };
                grid.Controls.Add(w);
                grid.Controls.Add(lbl);
                _tips.Tip(w, tip);
                _tips.Tip(lbl, tip);
            }

            rxTools.Controls.Add(grid);
            // The eye is at least as wide as the status grid and never narrower than D(150).
            _eye = new PictureBox
            {
                Size = new Size(Math.Max(grid.PreferredSize.Width, D(150)), D(74)),
                BackColor = Color.Black, Margin = P(3, 6, 3, 0)
            };
            _eye.Paint += (_, e) => DrawEye(e.Graphics, _eye.ClientSize);
            rxTools.Controls.Add(_eye);
            // Anchored only to the top, each item is centred across the column's width in the
            // top-down flow panel.
            foreach (Control c in rxTools.Controls) c.Anchor = AnchorStyles.Top;

            // The decoder column in its box, a little lower under the title.
            var decoder = new GroupBox
            {
                Text = "Decoder", AutoSize = false,
                Font = new Font("Arial", 9, FontStyle.Bold),
                Margin = P(4, 8, 4, 0), Padding = P(6, 4, 6, 6)
            };

            // The column is placed inside the group box below its title, at the font height plus 8
            // pixels.
            rxTools.Margin = Padding.Empty;
            rxTools.Location = new Point(D(8), rxTools.Font.Height + D(8));
            rxTools.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            decoder.Controls.Add(rxTools);

            // Records the size the decoder box needs: the column's width plus 16, and its height
            // plus title and padding. The box is resized to that width but never made shorter than
            // it is, since LayoutFrames may have stretched it taller.
            void SizeDecoder()
            {
                Size pref = rxTools.PreferredSize;
                // Title height (font height + 8), the column, then 8 more for the bottom.
                var need = new Size(pref.Width + D(16), rxTools.Font.Height + D(8) + pref.Height + D(8));
                _decoderNeed = need;
                var size = new Size(need.Width, Math.Max(need.Height, decoder.Height));
                if (decoder.Size != size) decoder.Size = size;
            }

            // Re-sized whenever the column's content changes and once the box has a handle.
            rxTools.SizeChanged += (_, _) => SizeDecoder();
            decoder.HandleCreated += (_, _) => SizeDecoder();
            SizeDecoder();
            // Skips all work while the panel is hidden. Otherwise it refreshes the status,
            // invalidates the eye only when a newer eye has arrived, and shows the recording time.
            _statusTick.Tick += (_, _) =>
            {
                if (!Visible) return;
                ShowStatus();
                var eye = EyeSource?.Invoke();
                if (eye != null && (_eyeShown == null || eye.Value.At != _eyeShown.Value.At))
                {
                    _eyeShown = eye;
                    _eye.Invalidate();
                }

                var rec = RecSeconds?.Invoke();
                // Whole minutes and seconds: 75.4 s is "● 1:15".
                if (rec != null) _btnRec.Text = $"● {(int)rec / 60}:{(int)rec % 60:00}";
            };

            // Corrects the last picture: each click is redrawn from the picture as it was decoded.
            _btnSlantL.Click += (_, _) => Correct(-SlantStep * StepFactor(), 0);
            // Each click adds a step to the running total; Correct redraws from the decoded
            // picture with that total.
            _btnSlantR.Click += (_, _) => Correct(SlantStep * StepFactor(), 0);
            _btnShiftL.Click += (_, _) => Correct(0, -ShiftStep * StepFactor());
            _btnShiftR.Click += (_, _) => Correct(0, ShiftStep * StepFactor());
            // Reset passes the negated totals, bringing both corrections back to zero.
            _btnReset.Click += (_, _) => Correct(-_slantPpm, -_shiftMs);
            _btnSave.Click += (_, _) => SaveCorrected();
            _btnBsr.Click += (_, _) => BsrRequested?.Invoke();
            _btnResend.Click += (_, _) => ResendRequested?.Invoke();
            _tips.Tip(_chkAfc, "Follow a signal that is a little off tune, so the colours stay right.");
            _tips.Tip(_chkSlant, "Straighten the picture from its sync pulses while it comes in. Off: the exact line time of the mode.");
            _tips.Tip(_btnSlantL, "The last picture leans: turn it. Shift+click for bigger steps.");
            _tips.Tip(_btnSlantR, "The last picture leans: turn it. Shift+click for bigger steps.");
            _tips.Tip(_btnShiftL, "Move the last picture sideways. Shift+click for bigger steps.");
            _tips.Tip(_btnShiftR, "Move the last picture sideways. Shift+click for bigger steps.");
            _tips.Tip(_btnReset, "Back to the picture as it was received.");
            _tips.Tip(_btnSave, "Save the corrected picture over the saved one.");
            _tips.Tip(_btnBsr, "Ask the sender to send the missing blocks of the last MSK / 4L-FSK picture again.");
            _tips.Tip(_btnResend, "Send the blocks another station asked for again.");
            // Sets the initial enabled state; no picture has been decoded yet, so the correction
            // tools start off.
            SetRxTools();
            // Receive tabs: 0 is the live picture, 1 is the received gallery.
            _rxTabs = Tabs(("Live", new Control[] { _picRx, _lblRx }), ("Received", new Control[] { _galRx }));
            // The received gallery is loaded only when its tab is opened, and again by
            // GalleryChanged while it stays open.
            _rxTabs.SelectedIndexChanged += (_, _) =>
            {
                if (_rxTabs.SelectedIndex == 1) FillGallery(_galRx, _thumbsRx, "rx");
            };
            _tips.Tip(_galRx, "What came in, newest first. Double-click to see it large; right-click to reply with it or to use it.");

            _picTx = Pic();
            _lblTx = Caption("");
            // Draws the red row marker over the outgoing picture while it is being sent.
            _picTx.Paint += (_, e) =>
                DrawRowMarker(e.Graphics, _picTx, _txRow, Color.FromArgb(255, 60, 60));
            var galTpl = Gallery();
            _galTemplates = galTpl.List;
            _thumbsTpl = galTpl.Images;
            // Selecting a template makes it the picture to send at once; double-clicking also
            // switches to the Picture tab.
            _galTemplates.SelectedIndexChanged += (_, _) =>
            {
                if (_galTemplates.SelectedItems.Count == 1)
                    UseTemplate((string)_galTemplates.SelectedItems[0].Tag);
            };
            _galTemplates.ItemActivate += (_, _) =>
            {
                if (_galTemplates.SelectedItems.Count == 1)
                {
                    UseTemplate((string)_galTemplates.SelectedItems[0].Tag);
                    _txTabs.SelectedIndex = 0;
                }
            };
            _galTemplates.ContextMenuStrip = TemplateMenu();
            _tips.Tip(_galTemplates, "Your templates. Click to put one ready to send; right-click for new, edit, delete.");
            var galTx = Gallery();
            _galTx = galTx.List;
            _thumbsTx = galTx.Images;
            // Double-clicking a sent picture makes it the picture to send again.
            _galTx.ItemActivate += (_, _) =>
            {
                string f = Chosen(_galTx);
                if (f != null) UsePicture(f);
            };
            _galTx.ContextMenuStrip = TxMenu();
            _tips.Tip(_galTx, "What you sent, newest first. Double-click to put it ready again.");
            // Send tabs: 0 is the picture, 1 the templates and 2 the sent gallery, each gallery
            // filled when its tab opens.
            _txTabs = Tabs(("Picture", new Control[] { _picTx, _lblTx }),
                ("Templates", new Control[] { _galTemplates }),
                ("Sent", new Control[] { _galTx }));
            _txTabs.SelectedIndexChanged += (_, _) =>
            {
                if (_txTabs.SelectedIndex == 1) FillTemplates();
                if (_txTabs.SelectedIndex == 2) FillGallery(_galTx, _thumbsTx, "tx");
            };

            _frameRx = Frame("Receive", _rxTabs);
            _frameTx = Frame("Send", _txTabs);
            // The frames are placed by LayoutFrames, not docked.
            _frameRx.Dock = _frameTx.Dock = DockStyle.None;
            _rxTools = decoder;
            _rxToolsInner = rxTools;

            decoder.Anchor = AnchorStyles.Top | AnchorStyles.Left;

            // Every part sits directly in this panel and is given its bounds by LayoutFrames.
            _area = new Panel { Dock = DockStyle.Fill, Padding = P(0, 2, 0, 0) };
            _area.Controls.AddRange([_frameRx, decoder, _frameTx, _rxBar, _txBar, _msgRow, _txStatus]);

            // Everything in the area is placed by LayoutFrames, again whenever a part changes size.
            _txBar.SizeChanged += (_, _) =>
            {
                // Size changes of the columns can come from inside a layout pass, so the relayout
                // is posted to run afterwards, and skipped while one is running or before there is
                // a handle.
                if (!_laying && IsHandleCreated) BeginInvoke(LayoutFrames);
            };
            _rxBar.SizeChanged += (_, _) =>
            {
                if (!_laying && IsHandleCreated) BeginInvoke(LayoutFrames);
            };

            // A resize of the area itself lays out at once.
            _area.Resize += (_, _) => LayoutFrames();
            decoder.SizeChanged += (_, _) =>
            {
                if (!_laying && IsHandleCreated) BeginInvoke(LayoutFrames);
            };
            // A picture box size change can mean the frame borders changed; PicResized decides
            // whether to lay out again.
            _picRx.SizeChanged += (_, _) => PicResized();
            // Layout is skipped while hidden, because of the minimum-size check in LayoutFrames,
            // so it is redone on becoming visible.
            VisibleChanged += (_, _) =>
            {
                if (Visible) LayoutFrames();
            };

            Controls.Add(_area);
            Controls.Add(txBar);

            // Makes sure a default template exists before the current one is loaded.
            SstvTemplate.SeedDefault();
            // The last picture to send, or on first use one built from the older single-picture
            // setting.
            _template = SstvTemplate.Load(CurrentName) ?? Migrate();

            // The periodic re-render is skipped while sending, so the picture on show does not
            // change under the row marker.
            _refresh.Tick += (_, _) => { if (Visible && !_sending) ShowPicture(false); };
            // Rendering and the timers wait for the handle, since LayoutFrames and BeginInvoke
            // need one.
            HandleCreated += (_, _) =>
            {
                ShowPicture(force: true);
                _refresh.Start();
                _statusTick.Start();
            };
        }

        /// <summary>What the decoder hears and measures, on the status lines.</summary>
        internal void ShowStatus()
        {
            // Shows "-" for a reading that is NaN, otherwise the formatted text.
            string F(double v, string s)
            {
                return double.IsNaN(v) ? "-" : s;
            }

            // No status source means nothing is attached, and the lines keep their last text.
            SstvStatus st = StatusSource?.Invoke();
            if (st is null) return;
            // Level and tone only mean something while listening; offset, clock and sync only once
            // a mode has been found. The "+0;-0;0" format gives "+12", "-3" and "0".
            _stLevel.Text = st.Listening ? $"{st.LevelDb:0} dB" : "-";
            _stTone.Text = st.Listening ? F(st.ToneHz, $"{st.ToneHz:0} Hz") : "-";
            _stOffset.Text = st.Mode != null ? $"{st.OffsetHz:+0;-0;0} Hz" : "-";
            _stClock.Text = st.Mode != null ? F(st.ClockPpm, $"{st.ClockPpm:+0;-0;0} ppm") : "-";
            _stSync.Text = st.Mode != null ? F(st.SyncPct, $"{st.SyncPct:0} %") : "-";
            _stHint.Text = SstvDecoder.Hint(st);
        }

        /// <summary>
        /// Places both frames, the decoder box, the two button columns, the text row and the status
        /// strip. The picture boxes get the ratio of BoxAspect, and the frames are as tall as the
        /// area allows while everything still fits across.
        /// </summary>
        private void LayoutFrames()
        {
            // Nothing sensible comes of a layout before the area has a real size.
            if (_laying || _area.ClientSize.Width < 100 || _area.ClientSize.Height < 80) return;
            // The flag is cleared in finally, so an exception cannot leave layout switched off for
            // good.
            _laying = true;
            try
            {
                Rectangle full = _area.DisplayRectangle;
                // Under the pictures: the text message row in KG-STV, and the status strip.
                int below = (_kg ? _msgRow.Height + D(2) : 0) +
                            _txStatus.Height + D(2);
                // The pictures' area: the full client area less the rows below it, never negative.
                var area = new Rectangle(full.Left, full.Top, full.Width,
                    Math.Max(0, full.Height - below));

                // Each button column takes its preferred width plus 4 pixels.
                int needleRx = _rxBar.PreferredSize.Width + D(4);
                int needleTx = _txBar.PreferredSize.Width + D(4);
                int gap = D(8);

                double aspectRx = BoxAspect;
                double aspectTx = BoxAspect;
                // Widens the recorded decoder width if its column has grown since SizeDecoder last
                // ran.
                _decoderNeed.Width = Math.Max(_decoderNeed.Width, _rxToolsInner.PreferredSize.Width + D(16));
                // Horizontal space taken by everything that is not a picture frame: the decoder
                // box and its margins, and both button columns.
                int need = _decoderNeed.Width + _rxTools.Margin.Horizontal
                           + needleRx + needleTx;
                int eyeH = _eye.Height + _eye.Margin.Vertical;
                // The minimum row height: the decoder without the eye, or the taller button column
                // plus its top gap.
                int settingsH = Math.Max(_decoderNeed.Height - (_eye.Visible ? eyeH : 0),
                    gap + Math.Max(_rxBar.PreferredSize.Height,
                        _txBar.PreferredSize.Height));

                // Two passes because Chrome measures the frame borders from the current bounds.
                // The first pass sets bounds that can change those borders, and the second lays
                // out again with the measured values.
                for (int pass = 0; pass < 2; pass++)
                {
                    (int ChromeW, int ChromeH) meas = Chrome();
                    // Width and height of a frame's borders, title and tab strip around its
                    // picture box.
                    int chromeW = meas.ChromeW, chromeH = meas.ChromeH;
                    _chromeUsed = (chromeW, chromeH);

                    // Both boxes get the same height; their widths follow from the picture ratio.
                    double boxH = Math.Max(area.Height, settingsH);
                    // When frames of the full height would not fit across, the height is solved
                    // from total width = 2·chromeW + (boxH − chromeH)·(aRx + aTx) + need. Say area
                    // 1000 wide, need 400, chrome 16×70 and both ratios 1.25: boxH = 70 + (1000 −
                    // 400 − 32) / 2.5 = 297.2.
                    if (2 * chromeW + (boxH - chromeH) * (aspectRx + aspectTx) + need > area.Width)
                        boxH = chromeH + (area.Width - need - 2 * chromeW) / (aspectRx + aspectTx);
                    // At least 40 pixels of picture, and no taller than the area unless the area
                    // is smaller than that minimum.
                    boxH = Math.Clamp(boxH, chromeH + 40, Math.Max(chromeH + 40, area.Height));

                    int hH = (int)boxH;
                    // Continuing the example: hH = 297 gives wRx = 16 + round(227 × 1.25) = 300.
                    int wRx = chromeW + (int)Math.Round((hH - chromeH) * aspectRx);
                    int wTx = chromeW + (int)Math.Round((hH - chromeH) * aspectTx);

                    int x = area.Left;
                    _frameRx.Bounds = new Rectangle(x, area.Top, wRx, hH);
                    // The decoder box is at least as tall as its settings need, even when the
                    // frames are shorter.
                    int rowH = Math.Max(hH, settingsH);
                    // The eye only shows when the box is tall enough for it.
                    bool withEye = hH >= settingsH + eyeH;
                    // The eye is shown only when the frame height has room for it above the
                    // settings; when that changes, the recorded decoder height follows.
                    if (_eye.Visible != withEye)
                    {
                        _eye.Visible = withEye;
                        _decoderNeed = new Size(_decoderNeed.Width, settingsH + (withEye ? eyeH : 0));
                    }

                    _rxBar.Location = new Point(_frameRx.Right + D(2), area.Top + gap);
                    // The decoder box sits right of the receive frame's button column.
                    _rxTools.Bounds = new Rectangle(_frameRx.Right + needleRx + _rxTools.Margin.Left,
                        area.Top, _decoderNeed.Width, rowH);
                    int caption = _rxTools.Font.Height + D(8);
                    // The decoder column is centred vertically in the box, but never higher than
                    // just under its title.
                    _rxToolsInner.Location = new Point(D(8),
                        Math.Max(caption, caption + (rowH - _decoderNeed.Height) / 2));
                    // The send frame starts after the receive column, the decoder box and its own
                    // column's width, so its buttons end up on its right.
                    _frameTx.Bounds = new Rectangle(_frameRx.Right + need - needleTx, area.Top, wTx, hH);
                    _txBar.Location = new Point(_frameTx.Right + D(2), area.Top + gap);
                    // The text message and the status strip below the Send frame, as wide as it.
                    _msgRow.Bounds = new Rectangle(_frameTx.Left, _frameTx.Bottom + D(2),
                        _frameTx.Width, _msgRow.Height);
                    // The status strip goes under the text row in KG-STV and straight under the
                    // Send frame otherwise.
                    _txStatus.Bounds = new Rectangle(_frameTx.Left,
                        (_kg ? _msgRow.Bottom : _frameTx.Bottom) + D(2), _frameTx.Width, _txStatus.Height);
                }
            }
            finally
            {
                _laying = false;
            }
        }

        /// <summary>
        /// Measures a frame's border as frame size minus picture size. If the picture is not yet
        /// sized (20 pixels or less) or the result is outside 1 to 60 wide or 1 to 140 high in
        /// logical units, it falls back to 16 × 70 logical units.
        /// </summary>
        private (int ChromeW, int ChromeH) Chrome()
        {
            int chromeW = _frameRx.Width - _picRx.Width, chromeH = _frameRx.Height - _picRx.Height;
            if (_picRx.Width <= 20 || _picRx.Height <= 20
                                   || chromeW <= 0 || chromeH <= 0 || chromeW >= LogicalToDeviceUnits(60)
                                   || chromeH >= LogicalToDeviceUnits(140))
            {
                chromeW = LogicalToDeviceUnits(16);
                chromeH = LogicalToDeviceUnits(70);
            }

            return (chromeW, chromeH);
        }

        /// <summary>
        /// Lays out again only when the measured borders differ from those of the last layout;
        /// equal values end here, which keeps a layout from triggering itself through picture
        /// resizes.
        /// </summary>
        private void PicResized()
        {
            if (_laying || !IsHandleCreated) return;
            (int chromeW, int chromeH) = Chrome();
            // The compare uses the values of the last pass of LayoutFrames.
            if (chromeW == _chromeUsed.cw && chromeH == _chromeUsed.ch) return;
            BeginInvoke(new Action(() =>
            {
                _chromeUsed = Chrome();
                LayoutFrames();
            }));
        }

        /// <summary>A column of controls, top to bottom, as big as what it holds.</summary>
        internal static FlowLayoutPanel Column(params Control[] rows)
        {
            var col = new FlowLayoutPanel
            {
                AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.TopDown, WrapContents = false, Margin = new Padding(0)
            };
            col.Controls.AddRange(rows);
            return col;
        }

        /// <summary>A row of controls, left to right, as big as what it holds.</summary>
        internal static FlowLayoutPanel Row(params Control[] cs)
        {
            var ws = new FlowLayoutPanel
            {
                AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                WrapContents = false, Margin = new Padding(0)
            };
            ws.Controls.AddRange(cs);
            return ws;
        }

        /// <summary>Makes every button and combo box in a column as wide as the widest one in it, or as
        /// the longest of the given texts.</summary>
        private void EvenColumn(FlowLayoutPanel col, params string[] longest)
        {
            int w = 0;
            foreach (Control c in col.Controls)
                if (c is Button or ComboBox)
                    w = Math.Max(w, c.PreferredSize.Width);
            // Each given text adds its measured width plus 16 for the button's padding.
            foreach (string text in longest)
                w = Math.Max(w, TextRenderer.MeasureText(text, Font).Width + D(16));
            // Buttons lose AutoSize so the common width sticks, and get at least D(26) of height;
            // combo boxes only get the width.
            foreach (Control c in col.Controls)
                switch (c)
                {
                    case Button b:
                        b.AutoSize = false;
                        b.Size = new Size(w, Math.Max(b.PreferredSize.Height, D(26)));
                        break;
                    case ComboBox cb:
                        cb.Width = w;
                        break;
                }
        }

        /// <summary>
        /// A button that grows to fit its text but never shrinks below 64 × 26 at 96 DPI.
        /// </summary>
        private static Button Btn(string text)
        {
            return new Button
            {
                Text = text, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowOnly,
                MinimumSize = Sz(64, 26), Padding = P(4, 0, 4, 0), Margin = P(3, 3, 3, 3)
            };
        }

        /// <summary>A small arrow button for one side of a correction.</summary>
        private static Button Arrow(string text)
        {
            return new Button
            {
                Text = text, Size = Sz(28, 26), Margin = P(1, 3, 1, 3),
                Font = new Font("Segoe UI Symbol", 8)
            };
        }

        /// <summary>The heading of a correction row.</summary>
        private static Label Word(string text)
        {
            return new Label { Text = text, AutoSize = true, Margin = P(6, 8, 2, 3) };
        }

        /// <summary>The fixed field a correction's value sits in, as wide as the longest value, so the
        /// buttons keep their place.</summary>
        private static Label Value(string longest)
        {
            // Measured in the same Arial 9 as the correction column, plus 4 pixels.
            var f = new Font("Arial", 9);
            return new Label
            {
                AutoSize = false,
                TextAlign = ContentAlignment.MiddleCenter, Margin = P(0, 3, 0, 3),
                Size = new Size(TextRenderer.MeasureText(longest, f).Width + D(4), D(26))
            };
        }

        /// <summary>
        /// After OK, the checkboxes are set from the settings the dialog may have changed. A
        /// changed box saves itself and raises OptionsChanged through its own handler, and it is
        /// raised once more for everything else.
        /// </summary>
        private void OpenSettings()
        {
            using (var dlg = new SstvSettingsForm(_settings))
            {
                if (dlg.ShowDialog(FindForm()) != DialogResult.OK) return;
                _chkAfc.Checked = _settings.GetBool("sstv", "afc", true);
                _chkSlant.Checked = _settings.GetBool("sstv", "auto_slant", true);
                OptionsChanged?.Invoke();
            }
        }

        /// <summary>
        /// The correction tools only work on an analog picture decoded in this session, when no
        /// reception is running and a Redo delegate is wired. Reset needs a non-zero correction,
        /// and Save needs a change not yet saved.
        /// </summary>
        private void SetRxTools()
        {
            bool avail = !_rxBusy && _rxMode != null && Redo != null;
            foreach (var b in new[] { _btnSlantL, _btnSlantR, _btnShiftL, _btnShiftR })
                b.Enabled = avail;
            _btnReset.Enabled = avail && (_slantPpm != 0 || _shiftMs != 0);
            _btnSave.Enabled = avail && _rxCorrected;
            _lblSlant.Text = $"{_slantPpm:+0;-0;0} ppm";
            _lblShift.Text = $"{_shiftMs:+0.0;-0.0;0.0} ms";
        }

        /// <summary>
        /// Applies a correction change. Slant is rounded to a whole ppm and kept within ±5000, and
        /// shift is rounded to 0.1 ms within ±50, so 4990 + 100 ppm gives 5000.
        /// </summary>
        private void Correct(double dPpm, double dMs)
        {
            if (_rxBusy || Redo == null) return;
            _slantPpm = Math.Clamp(Math.Round(_slantPpm + dPpm), -5000, 5000);
            _shiftMs = Math.Clamp(Math.Round(_shiftMs + dMs, 1), -50, 50);
            // Redo redraws from the picture as decoded, with the totals, so repeated clicks never
            // stack resampling on resampling.
            Bitmap bmp = Redo(_slantPpm, _shiftMs);
            // A null redraw means the decode is no longer available, so the mode is cleared and
            // the tools switch off.
            if (bmp == null)
            {
                _rxMode = null;
                SetRxTools();
                return;
            }

            // The displayed bitmap is owned here and disposed before it is replaced.
            _picRx.Image?.Dispose();
            _picRx.Image = bmp;
            LayoutFrames();
            _rxCorrected = true;
            SetRxTools();
        }

        /// <summary>
        /// Writes the shown picture as PNG, over its saved file when it has one. Otherwise it makes
        /// a new file in the rx folder and remembers it, so the next Save writes over that file.
        /// </summary>
        private void SaveCorrected()
        {
            if (_picRx.Image is not { } img || _rxMode == null) return;
            try
            {
                string file = _rxPath;
                if (file == null)
                {
                    string dir = Folder?.Invoke("rx");
                    if (dir == null) return;
                    Directory.CreateDirectory(dir);
                    // Named as UTC date_time_mode with the spaces taken out of the mode, e.g.
                    // "Scottie S1" becomes "ScottieS1"; Label reads the same parts back.
                    file = Path.Combine(dir, $"{DateTime.UtcNow:yyyyMMdd_HHmmss}_{_rxMode.Name.Replace(" ", "")}.png");
                }

                // Saves a new bitmap made from the displayed image, disposed straight after.
                using (var bmp = new Bitmap(img)) bmp.Save(file, System.Drawing.Imaging.ImageFormat.Png);
                _rxPath = file;
                _rxCorrected = false;
                SetStatus("Corrected picture saved");
                GalleryChanged("rx");
            }
            catch (Exception ex)
            {
                AppLogger.App.Exception("SSTV save corrected", ex);
                SetStatus("Could not save: " + ex.Message);
            }

            SetRxTools();
        }

        /// <summary>The mode that is sent: the picker's, or the first of the list when nothing is picked.</summary>
        public SstvMode Mode
        {
            get
            {
                if (_cboMode.SelectedItem is SstvMode m) return m;
                return _kg ? SstvModes.Digital[0] : SstvModes.All[0];
            }
        }

        /// <summary>Where the chosen mode is saved: KG-STV keeps its own.</summary>
        private string ModeKey => _kg ? "kg_tx_mode" : "tx_mode";

        /// <summary>
        /// Rebuilds the picker for the current list and selects the mode saved under ModeKey, or
        /// the list's first when the saved name is not in it.
        /// </summary>
        private void FillModes()
        {
            _filling = true;
            try
            {
                var list = _kg ? SstvModes.Digital : SstvModes.All;
                _cboMode.BeginUpdate();
                _cboMode.Items.Clear();
                foreach (SstvMode m in list) _cboMode.Items.Add(m);
                SstvMode saved = SstvModes.ByName(_settings.Get(
                    "sstv", ModeKey, _kg ? "MSK" : "Scottie S1"));
                // A saved analog name under KG-STV, or the reverse, is not in the list and falls
                // back to its first entry.
                _cboMode.SelectedItem = list.Contains(saved) ? saved : list[0];
                _cboMode.EndUpdate();
                if (_cboMode.IsHandleCreated) _cboMode.DropDownWidth = UITheme.ComboDetailWidth(_cboMode);
            }
            finally
            {
                _filling = false;
            }
        }

        /// <summary>KG-STV's modes or regular SSTV's: the mode list changes, the text message row shows
        /// only under KG-STV, and the picture ready to send is drawn again for the new mode.</summary>
        public void SetKgStv(bool kg)
        {
            // Does nothing when the state is unchanged. Otherwise the list is refilled first, so
            // that Mode, TextTip, the render and TxModeChanged all see a mode of the new list.
            if (kg == _kg) return;
            _kg = kg;
            FillModes();
            _msgRow.Visible = kg;
            TextTip();
            ShowPicture(force: true);
            if (_txTabs?.SelectedIndex == 1) FillTemplates();
            LayoutFrames();
            TxModeChanged?.Invoke(Mode);
        }

        /// <summary>
        /// Read by the host when it builds what follows the picture.
        /// </summary>
        public bool CwIdOn => _chkCwId.Checked;

        public bool FskIdOn => _chkFskId.Checked;

        /// <summary>
        /// Raw text, macros not expanded; callers expand it.
        /// </summary>
        public string CwIdText => _settings.Get("sstv", "cw_id_text", "DE {MYCALL}");
        /// <summary>
        /// The tone is kept within 300–2700 Hz whatever is stored: 5000 gives 2700.
        /// </summary>
        public int CwIdHz => Math.Clamp(_settings.GetInt("sstv", "cw_id_hz", 1000), 300, 2700);
        /// <summary>
        /// The speed is kept within 10–40 WPM.
        /// </summary>
        public int CwIdWpm => Math.Clamp(_settings.GetInt("sstv", "cw_id_wpm", 25), 10, 40);

        /// <summary>
        /// The right-click menu of the CW ID box; each entry asks for one value and shows the
        /// current one in its text.
        /// </summary>
        private ContextMenuStrip CwIdMenu()
        {
            // Stores the trimmed answer only when it is not empty and passes the check. An empty
            // answer, which is what the input box gives on Cancel, keeps the old value.
            void Number(string key, string prompt, string current, Func<string, bool> ok)
            {
                string v = Microsoft.VisualBasic.Interaction.InputBox(prompt, "CW ID", current).Trim();
                if (v.Length == 0 || !ok(v)) return;
                _settings.Set("sstv", key, v);
                _settings.Save();
            }

            var menu = new ContextMenuStrip();
            var mText = menu.Items.Add("");
            var mTone = menu.Items.Add("");
            var mSpeed = menu.Items.Add("");
            mText.Click += (_, _) => Number("cw_id_text", "Text of the CW ID (macros such as {MYCALL} are filled in):",
                CwIdText, _ => true);
            mTone.Click += (_, _) => Number("cw_id_hz", "Tone of the CW ID, in Hz (300-2700):",
                CwIdHz.ToString(), v => int.TryParse(v, out int n) && n is >= 300 and <= 2700);
            mSpeed.Click += (_, _) => Number("cw_id_wpm", "Speed of the CW ID, in WPM (10-40):",
                CwIdWpm.ToString(), v => int.TryParse(v, out int n) && n is >= 10 and <= 40);
            // The entry texts are refreshed at every opening, so they show what is stored now.
            menu.Opening += (_, _) =>
            {
                mText.Text = "Text: " + CwIdText + "…";
                mTone.Text = $"Tone: {CwIdHz} Hz…";
                mSpeed.Text = $"Speed: {CwIdWpm} WPM…";
            };
            return menu;
        }

        /// <summary>Adds the identified call to the received picture's caption; a renamed file comes with
        /// the path it is at now.</summary>
        public void RxCwId(string call, string renamedTo = null, string kind = "CW ID")
        {
            // A received file that was renamed, for example with the call in its name, keeps the
            // Save and ReceivedPicture paths correct.
            if (renamedTo != null) _rxPath = renamedTo;
            // Only the first identification is added: " - CW ID CALL" and " - FSK ID CALL" both
            // contain " ID ", so a second one does not extend the caption.
            if (!_lblRx.Text.Contains(" ID "))
                _lblRx.Text += " - " + kind + " " + call;
            GalleryChanged("rx");
        }

        /// <summary>
        /// A black picture box that scales its bitmap to fit without distortion; DrawRowMarker
        /// relies on that Zoom scaling.
        /// </summary>
        private static PictureBox Pic()
        {
            return new PictureBox { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.Black };
        }

        /// <summary>
        /// A one-line caption under a picture, cut with an ellipsis when too long.
        /// </summary>
        private static Label Caption(string text)
        {
            return new Label
            {
                Dock = DockStyle.Bottom, Height = D(18), Font = new Font("Arial", 9),
                ForeColor = Color.DimGray, TextAlign = ContentAlignment.MiddleCenter, Text = text, AutoEllipsis = true
            };
        }

        /// <summary>
        /// The bold title is the group box's own; the contents are reset to regular Arial 9.
        /// </summary>
        private static GroupBox Frame(string title, Control inner)
        {
            var g = new GroupBox { Text = title, Dock = DockStyle.Fill, Font = new Font("Arial", 9, FontStyle.Bold) };
            inner.Font = new Font("Arial", 9);
            g.Controls.Add(inner);
            return g;
        }

        /// <summary>
        /// One tab page per (name, controls) pair, in the given order, so the tab indices match
        /// that order.
        /// </summary>
        private static TabControl Tabs(params (string Name, Control[] Body)[] pages)
        {
            var tabs = new TabControl { Dock = DockStyle.Fill };
            foreach ((string name, Control[] body) in pages)
            {
                var page = new TabPage(name) { UseVisualStyleBackColor = true, Padding = P(2, 2, 2, 2) };
                page.Controls.AddRange(body);
                tabs.TabPages.Add(page);
            }

            return tabs;
        }

        /// <summary>
        /// A dark large-icon list and its thumbnail image list, one selection at a time.
        /// </summary>
        private static (ListView List, ImageList Images) Gallery()
        {
            var images = new ImageList { ImageSize = ThumbSize, ColorDepth = ColorDepth.Depth32Bit };
            var list = new ListView
            {
                Dock = DockStyle.Fill, View = View.LargeIcon, LargeImageList = images, MultiSelect = false,
                BorderStyle = BorderStyle.None, BackColor = Color.FromArgb(30, 30, 30),
                ForeColor = Color.White, HideSelection = false, ShowItemToolTips = true
            };
            return (list, images);
        }

        /// <summary>
        /// The file path of the single selected item, or null when there is none.
        /// </summary>
        private static string Chosen(ListView lv)
        {
            return lv.SelectedItems.Count == 1 ? lv.SelectedItems[0].Tag as string : null;
        }

        /// <summary>
        /// Letterboxes a picture onto a black thumbnail without stretching. At 120 × 96, a 320 ×
        /// 240 picture scales by 0.375 to 120 × 90 and sits 3 pixels down.
        /// </summary>
        private static Bitmap Thumb(Image src)
        {
            var b = new Bitmap(ThumbSize.Width, ThumbSize.Height);
            using var g = Graphics.FromImage(b);
            g.Clear(Color.Black);
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            float s = Math.Min(ThumbSize.Width / (float)src.Width, ThumbSize.Height / (float)src.Height);
            float w = src.Width * s, h = src.Height * s;
            g.DrawImage(src, (ThumbSize.Width - w) / 2, (ThumbSize.Height - h) / 2, w, h);
            return b;
        }

        /// <summary>
        /// Reloads a gallery after a change on disk, but only if its tab is the one showing;
        /// otherwise the tab reloads when it is opened.
        /// </summary>
        public void GalleryChanged(string which)
        {
            if (which == "rx" && _rxTabs.SelectedIndex == 1) FillGallery(_galRx, _thumbsRx, "rx");
            if (which == "tx" && _txTabs.SelectedIndex == 2) FillGallery(_galTx, _thumbsTx, "tx");
        }

        /// <summary>
        /// Reloads a gallery with the newest 80 PNGs of its folder, newest first. Old thumbnails
        /// are disposed after they are taken out of the list, and files that do not load are
        /// skipped.
        /// </summary>
        private void FillGallery(ListView lv, ImageList il, string which)
        {
            lv.BeginUpdate();
            lv.Items.Clear();
            var old = il.Images.Cast<Image>().ToList();
            il.Images.Clear();
            foreach (Image i in old) i.Dispose();
            try
            {
                string dir = Folder?.Invoke(which);
                if (dir != null && Directory.Exists(dir))
                    foreach (string file in Directory.GetFiles(dir, "*.png")
                                 .OrderByDescending(File.GetLastWriteTimeUtc)
                                 .Take(80))
                    {
                        using Image img = SstvTemplate.LoadImage(file);
                        // Each item's image index is the thumbnail just added, so item and
                        // thumbnail stay paired.
                        if (img == null) continue;
                        il.Images.Add(Thumb(img));
                        lv.Items.Add(new ListViewItem(Label(file), il.Images.Count - 1)
                            { Tag = file, ToolTipText = Path.GetFileName(file) });
                    }
            }
            catch (Exception ex)
            {
                AppLogger.App.Exception("SSTV gallery", ex);
            }

            lv.EndUpdate();
        }

        /// <summary>A readable caption from the file name: the time, then the rest of its parts; the file
        /// name itself when it does not start with a date and time.</summary>
        private static string Label(string file)
        {
            // Splits the file name at '_': the date, the time, then the mode and any further
            // parts.
            string[] p = Path.GetFileNameWithoutExtension(file).Split('_');
            // At least three parts and a valid date and time are needed; anything else is shown as
            // the bare file name.
            if (p.Length >= 3 && DateTime.TryParseExact(p[0] + p[1], "yyyyMMddHHmmss", null,
                    System.Globalization.DateTimeStyles.None, out DateTime at))
            {
                // Gives day, month, time and mode, then the remaining parts: "partial" becomes "
                // (part)", and other parts have '-' turned into '/'.
                return at.ToString("d MMM HH:mm", System.Globalization.CultureInfo.InvariantCulture)
                       + " " + p[2]
                       + string.Concat(p.Skip(3).Select(x => x == "partial" ? " (part)" : " " + x.Replace('-', '/')));
            }

            return Path.GetFileNameWithoutExtension(file);
        }

        /// <summary>Show, reply with this picture, use it, copy, open the folder and delete.</summary>
        private ContextMenuStrip RxMenu()
        {
            var menu = new ContextMenuStrip();
            ToolStripItem show = menu.Items.Add("Show", null,
                (_, _) =>
                {
                    string f = Chosen(_galRx);
                    if (f != null) ShowReceived(f);
                });
            ToolStripItem reply = menu.Items.Add("Reply with this picture…", null,
                (_, _) =>
                {
                    string f = Chosen(_galRx);
                    if (f != null) Edit(_template, f);
                });
            ToolStripItem use = menu.Items.Add("Use as the picture to send", null,
                (_, _) =>
                {
                    string f = Chosen(_galRx);
                    if (f != null) UsePicture(f);
                });
            ToolStripItem copy = menu.Items.Add("Copy", null, (_, _) =>
            {
                string f = Chosen(_galRx);
                if (f != null) CopyPicture(f);
            });
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("Open folder", null, (_, _) => OpenFolder("rx"));
            ToolStripItem del = menu.Items.Add("Delete", null,
                (_, _) =>
                {
                    string f = Chosen(_galRx);
                    if (f != null)
                        DeleteFile(f, () => FillGallery(_galRx, _thumbsRx, "rx"));
                });
            // Entries that act on a picture need one selected; reply is also off while sending,
            // where Edit would refuse anyway.
            menu.Opening += (_, e) =>
            {
                bool any = Chosen(_galRx) != null;
                show.Enabled = reply.Enabled = use.Enabled = copy.Enabled = del.Enabled = any;
                reply.Enabled &= !_sending;
            };
            return menu;
        }

        /// <summary>
        /// Context menu of the sent gallery; its entries need one selected picture, except Open
        /// folder.
        /// </summary>
        private ContextMenuStrip TxMenu()
        {
            var menu = new ContextMenuStrip();
            ToolStripItem use = menu.Items.Add("Put it ready again", null, (_, _) =>
            {
                string f = Chosen(_galTx);
                if (f != null) UsePicture(f);
            });
            ToolStripItem copy = menu.Items.Add("Copy", null, (_, _) =>
            {
                string f = Chosen(_galTx);
                if (f != null) CopyPicture(f);
            });
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("Open folder", null, (_, _) => OpenFolder("tx"));
            ToolStripItem del = menu.Items.Add("Delete", null, (_, _) =>
            {
                string f = Chosen(_galTx);
                if (f != null) DeleteFile(f, () => FillGallery(_galTx, _thumbsTx, "tx"));
            });
            menu.Opening += (_, _) =>
            {
                bool any = Chosen(_galTx) != null;
                use.Enabled = copy.Enabled = del.Enabled = any;
            };
            return menu;
        }

        /// <summary>
        /// Loads the file, copies it and disposes the loaded image.
        /// </summary>
        private static void CopyPicture(string path)
        {
            using Image img = SstvTemplate.LoadImage(path);
            if (img != null) CopyImage(img);
        }

        /// <summary>
        /// A failed clipboard write is only logged.
        /// </summary>
        private static void CopyImage(Image img)
        {
            try
            {
                Clipboard.SetImage(img);
            }
            catch (Exception ex)
            {
                AppLogger.App.Warn("SSTV copy: " + ex.Message);
            }
        }

        /// <summary>
        /// Shows a gallery picture on the Live tab, with its file name read as a caption. The panel
        /// takes over the loaded image and disposes the previous one.
        /// </summary>
        private void ShowReceived(string path)
        {
            Image img = SstvTemplate.LoadImage(path);
            if (img == null) return;
            _picRx.Image?.Dispose();
            _picRx.Image = img;
            LayoutFrames();
            // A gallery picture has no row being received, so there is no marker.
            _rxRow = -1;
            _lblRx.Text = Label(path);
            _rxTabs.SelectedIndex = 0;
            // A picture from the gallery has no decode to correct.
            _rxMode = null;
            SetRxTools();
            _rxPath = path;
            // A template that shows the received picture now draws this one, since _rxPath points
            // to it.
            RefreshRxPicture();
        }

        private void OpenFolder(string which)
        {
            string dir = Folder?.Invoke(which);
            if (dir == null) return;
            // Creates the folder if needed before opening it; any failure is ignored.
            try
            {
                Directory.CreateDirectory(dir);
                MainForm.OpenFolder(dir);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Asks first, with No as default, then sends the file to the Recycle Bin. A PNG also takes
        /// its sidecar file with it. The refresh callback runs after a delete attempt, but not when
        /// the user says No.
        /// </summary>
        private void DeleteFile(string path, Action after)
        {
            if (MessageBox.Show(this, "Delete " + Path.GetFileName(path) + "? It goes to the Recycle Bin.",
                    "SSTV", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2)
                != DialogResult.Yes) return;
            try
            {
                Microsoft.VisualBasic.FileIO.FileSystem.DeleteFile(path,
                    Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs,
                    Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin);
                // The sidecar is only removed with a PNG and only when it exists.
                string side = SstvInfo.SidecarOf(path);
                if (path.EndsWith(".png", StringComparison.OrdinalIgnoreCase) && File.Exists(side))
                    Microsoft.VisualBasic.FileIO.FileSystem.DeleteFile(side,
                        Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs,
                        Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin);
            }
            catch (Exception ex)
            {
                AppLogger.App.Exception("SSTV delete", ex);
            }

            after();
        }

        /// <summary>
        /// Rebuilds the template gallery, rendering each template at the current mode's size over
        /// the test card. That is why a mode change refills it when the tab is open.
        /// </summary>
        internal void FillTemplates()
        {
            _galTemplates.BeginUpdate();
            _galTemplates.Items.Clear();
            var old = _thumbsTpl.Images.Cast<Image>().ToList();
            _thumbsTpl.Images.Clear();
            foreach (Image i in old) i.Dispose();
            foreach (string name in SstvTemplate.Names())
            {
                SstvTemplate t = SstvTemplate.Load(name);
                if (t == null) continue;
                using Bitmap pic = t.Render(Mode.ShowWidth, Mode.Lines, Expand,
                    (g, w, h) => DrawTestCard(g, w, h, t));
                // The full render is disposed once its thumbnail is made.
                _thumbsTpl.Images.Add(Thumb(pic));
                _galTemplates.Items.Add(new ListViewItem(name, _thumbsTpl.Images.Count - 1)
                    { Tag = name, ToolTipText = name });
            }

            _galTemplates.EndUpdate();
        }

        /// <summary>
        /// Send, Edit and Delete need one selected template and no transmission; New only needs no
        /// transmission.
        /// </summary>
        private ContextMenuStrip TemplateMenu()
        {
            var menu = new ContextMenuStrip();
            ToolStripItem send = menu.Items.Add("Send it now", null,
                (_, _) =>
                {
                    if (_galTemplates.SelectedItems.Count == 1)
                    {
                        UseTemplate((string)_galTemplates.SelectedItems[0].Tag);
                        SendNow();
                    }
                });
            ToolStripItem edit = menu.Items.Add("Edit…", null,
                (_, _) =>
                {
                    if (_galTemplates.SelectedItems.Count == 1)
                    {
                        var t = SstvTemplate.Load((string)_galTemplates.SelectedItems[0].Tag);
                        if (t != null) Edit(t, null);
                    }
                });
            ToolStripItem nw = menu.Items.Add("New template…", null,
                (_, _) => Edit(new SstvTemplate { Layers = { new SstvLayer { Text = "CQ de {MYCALL}" } } },
                    null));
            menu.Items.Add(new ToolStripSeparator());
            ToolStripItem del = menu.Items.Add("Delete", null,
                (_, _) =>
                {
                    if (_galTemplates.SelectedItems.Count != 1) return;
                    string name = (string)_galTemplates.SelectedItems[0].Tag;
                    // Templates are stored as their cleaned name plus ".json" in the template
                    // folder.
                    DeleteFile(Path.Combine(SstvTemplate.Folder, SstvTemplate.Clean(name) + ".json"),
                        FillTemplates);
                });
            menu.Opening += (_, _) =>
            {
                bool one = _galTemplates.SelectedItems.Count == 1;
                send.Enabled = edit.Enabled = del.Enabled = one && !_sending;
                nw.Enabled = !_sending;
            };
            return menu;
        }

        /// <summary>
        /// A template that no longer loads is ignored.
        /// </summary>
        private void UseTemplate(string name)
        {
            SstvTemplate t = SstvTemplate.Load(name);
            if (t == null) return;
            SetCurrent(t);
        }

        /// <summary>
        /// A picture file becomes a template with only that background, shown on the Picture tab.
        /// </summary>
        private void UsePicture(string path)
        {
            SetCurrent(new SstvTemplate { Background = path });
            _txTabs.SelectedIndex = 0;
        }

        /// <summary>
        /// Makes a template the one ready to send, saves it in the "_current" slot so it loads at
        /// the next start, and renders it at once.
        /// </summary>
        private void SetCurrent(SstvTemplate t)
        {
            _template = t;
            t.Save(CurrentName);
            ShowPicture(force: true);
        }

        /// <summary>
        /// Opens the editor on a template, optionally adding a picture, such as a received one to
        /// reply with, once the dialog is shown. An OK result becomes the current template.
        /// </summary>
        private void Edit(SstvTemplate template, string inset)
        {
            // Nothing can be edited while sending.
            if (_sending) return;
            using (var dlg = new SstvEditorForm(template, Mode, Expand,
                       (g, w, h) => DrawTestCard(g, w, h, null)))
            {
                dlg.CameraPicture = CameraToFile;
                if (inset != null) dlg.Shown += (_, _) => dlg.AddPicture(inset);
                if (dlg.ShowDialog(FindForm()) == DialogResult.OK) SetCurrent(dlg.Result);
                // The editor may have saved templates, so an open template gallery is refilled.
                if (_txTabs.SelectedIndex == 1) FillTemplates();
                if (dlg.DialogResult == DialogResult.OK) _txTabs.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Keeps the current template's layers and puts the chosen file behind them, with zoom and
        /// pan reset for the new picture.
        /// </summary>
        private void PickPicture()
        {
            using var dlg = new OpenFileDialog
            {
                Title = "Picture to send", Filter = "Pictures|*.png;*.jpg;*.jpeg;*.bmp;*.gif|All files|*.*"
            };
            if (dlg.ShowDialog(this) != DialogResult.OK) return;
            // Loaded only to check that the file is a picture; the template stores the path, not
            // the image.
            Image img = SstvTemplate.LoadImage(dlg.FileName);
            if (img == null)
            {
                SetStatus("That file is not a picture.");
                return;
            }

            img.Dispose();
            SstvTemplate t = _template.Clone();
            t.Background = dlg.FileName;
            t.Zoom = 1;
            t.PanX = t.PanY = 0;
            SetCurrent(t);
        }

        /// <summary>
        /// Takes a camera picture and uses it as the background. When the template has layers, the
        /// user chooses between keeping them over the photo and the photo alone; Cancel drops the
        /// photo from use.
        /// </summary>
        private void TakeCameraPicture()
        {
            string path = CameraToFile(FindForm());
            if (path == null) return;
            bool replaceLayers = false;
            if (_template.Layers.Count > 0)
            {
                var keep = new TaskDialogButton("Behind the template's text", true, true);
                var photoOnly = new TaskDialogButton("Only the photo", true, true);
                var dlg = new TaskDialogPage
                {
                    Caption = UITheme.WindowTitle("Camera"), Heading = "Where does the photo go?",
                    Text = "Behind the text of the template, or the photo alone.",
                    Buttons = { keep, photoOnly, TaskDialogButton.Cancel }, DefaultButton = keep
                };
                TaskDialogButton ans = TaskDialog.ShowDialog(FindForm() ?? (IWin32Window)this, dlg,
                    TaskDialogStartupLocation.CenterOwner);
                if (ans == TaskDialogButton.Cancel) return;
                // "Only the photo" clears the layers and the name, so the caption shows the
                // photo's file name instead of the old template's.
                replaceLayers = ans == photoOnly;
            }

            SstvTemplate t = _template.Clone();
            t.Background = path;
            t.Zoom = 1;
            t.PanX = t.PanY = 0; // The taken picture is its own frame; the zoom belongs to the old one.
            if (replaceLayers)
            {
                t.Layers.Clear();
                t.Name = "";
            }

            SetCurrent(t);
        }

        /// <summary>Takes a picture with a camera and saves it as a PNG; returns its path, or null when
        /// nothing was taken or nothing could be saved.</summary>
        private string CameraToFile(IWin32Window owner)
        {
            // Takes ownership of the dialog's bitmap and disposes it once it is saved as a PNG.
            using var dlg = new CameraForm(_settings);
            if (dlg.ShowDialog(owner) != DialogResult.OK) return null;
            Bitmap bmp = dlg.Picture;
            if (bmp is null) return null;
            using (bmp)
                try
                {
                    // With no folder from the host, a folder under the temp path is used.
                    string dir = Folder?.Invoke("camera")
                                 ?? Path.Combine(Path.GetTempPath(), "sstv-camera");
                    Directory.CreateDirectory(dir);
                    // Named as UTC date_time_camera, which Label reads back as a date with
                    // "camera" as the mode part.
                    string path = Path.Combine(dir, $"{DateTime.UtcNow:yyyyMMdd_HHmmss}_camera.png");
                    bmp.Save(path, System.Drawing.Imaging.ImageFormat.Png);
                    return path;
                }
                catch (Exception ex)
                {
                    AppLogger.App.Exception("SSTV camera picture", ex);
                    SetStatus("The camera picture could not be saved: " + ex.Message);
                    return null;
                }
        }

        /// <summary>
        /// Builds a template from the older single-picture setting, empty when that was never set.
        /// </summary>
        private SstvTemplate Migrate()
        {
            return new SstvTemplate { Background = _settings.Get("sstv", "picture", "") };
        }

        /// <summary>What will be transmitted for the chosen mode: the picture fitted to the picture area.
        /// A fresh bitmap, so the caller can keep it while the template changes behind its back.</summary>
        internal Bitmap Rendered()
        {
            // The test card is passed in as the drawing for a template with no background. Each
            // call returns a new bitmap that the caller must dispose.
            return _template.Render(Mode.ShowWidth, Mode.Lines, Expand,
                (g, w, h) => DrawTestCard(g, w, h, _template));
        }

        /// <summary>True when the call sign goes out with the picture - drawn in it, or in a CW ID or
        /// FSK ID.</summary>
        internal bool CarriesCall()
        {
            // With no call configured there is nothing to look for, so the check passes.
            string call = Station?.Invoke().Call?.Trim() ?? "";
            if (call.Length == 0) return true; // nothing to check
            if (_template.Background.Length == 0 && _template.Layers.Count == 0)
                return true; // it is the test card, with the call in it
            // A text layer passes when its expanded text contains the call, ignoring case.
            if (_template.Layers.Any(l => l.Kind == "text"
                && (Expand?.Invoke(l.Text) ?? l.Text).Contains(call, StringComparison.OrdinalIgnoreCase)))
                return true;
            // A ticked CW ID passes only when its expanded text contains the call.
            if (_chkCwId.Checked && (Expand?.Invoke(CwIdText) ?? CwIdText)
                    .Contains(call, StringComparison.OrdinalIgnoreCase)) return true;
            // A ticked FSK ID counts as carrying the call.
            return _chkFskId.Checked;
        }

        /// <summary>
        /// Sends the current picture in the current mode. When the call would not go out and the
        /// warning setting is on (the default), it asks first.
        /// </summary>
        private void SendNow()
        {
            if (_sending) return;
            if (_settings.GetBool("sstv", "warn_no_call", true) && !CarriesCall())
            {
                if (!AskSendAnyway("Your call (" + Station?.Invoke().Call +
                                   ") is not in the picture, and no CW ID or FSK ID sends it.\n\nSend anyway?"))
                    return;
            }

            // The bitmap is disposed as soon as SendRequested returns, so the handler must copy it
            // if it needs it later.
            using (Bitmap bmp = Rendered())
            {
                _txTabs.SelectedIndex = 0;
                SendRequested?.Invoke(Mode, bmp);
            }
        }

        /// <summary>The received picture's file for templates that show it: the one on display if it
        /// came off disk, else the newest in the folder.</summary>
        private string ReceivedPicture()
        {
            // The picture on display is used if it is still on disk. Otherwise the newest PNG,
            // JPEG or BMP in the rx folder is used, and any error gives null.
            if (_rxPath != null && File.Exists(_rxPath)) return _rxPath;
            try
            {
                string dir = Folder?.Invoke("rx");
                if (dir == null || !Directory.Exists(dir)) return null;
                return new DirectoryInfo(dir).EnumerateFiles()
                    .Where(f =>
                    {
                        string e = f.Extension.ToLowerInvariant();
                        return e == ".png" || e == ".jpg" || e == ".jpeg" || e == ".bmp";
                    })
                    .OrderByDescending(f => f.LastWriteTimeUtc)
                    .FirstOrDefault()?.FullName;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>When the template shows the received picture, a new one means drawing it again.</summary>
        private void RefreshRxPicture()
        {
            // Re-renders only when the background or an image layer refers to the received
            // picture.
            if (SstvTemplate.IsRxPicture(_template.Background)
                || _template.Layers.Any(l => l.Kind == "image" && SstvTemplate.IsRxPicture(l.ImagePath)))
                ShowPicture(force: true);
        }

        /// <summary>
        /// Renders the outgoing picture and sets its caption. Without force, the render is skipped
        /// when the signature is unchanged.
        /// </summary>
        private void ShowPicture(bool force)
        {
            // The signature covers the mode, background, expanded layer texts, layer geometry and
            // styling, zoom and pan, and the station. A macro such as {UTC} changing its expansion
            // therefore triggers a new render on the next timer tick.
            string sig = Mode.Name + "|" + _template.Background + "|"
                         + string.Join("|", _template.Layers.Select(l => Expand?.Invoke(l.Text) ?? l.Text)) + "|"
                         + string.Join("|", _template.Layers.Select(l =>
                             $"{l.X},{l.Y},{l.Size},{l.Scale},{l.Colour},{l.Font},{l.ImagePath}"))
                         + $"|{_template.Zoom},{_template.PanX},{_template.PanY}|{Station?.Invoke()}";
            if (!force && sig == _shownSignature) return;
            _shownSignature = sig;
            _picTx.Image?.Dispose();
            _picTx.Image = Rendered();
            LayoutFrames();
            // While a row is being sent, the caption shows the send progress instead.
            if (_txRow < 0)
                _lblTx.Text = $"{Mode.Name} - {Mode.Width} × {Mode.Lines}"
                              + (Mode.Layout == SstvLayout.Digital ? "" : ", " + Clock(Mode.Seconds))
                              + (_template.Name.Length > 0 && !_template.Name.StartsWith('_')
                                  ? $" - {_template.Name}"
                                  : _template.Background.Length == 0 ? " - test card"
                                  : _template.Background.StartsWith('#') ? ""
                                  : $" - {Path.GetFileName(_template.Background)}");
        }

        /// <summary>The test card: colour bars, a grey step wedge and, when the template has no layers of
        /// its own, the call sign, the location and the mode. Drawn, never a file.</summary>
        private void DrawTestCard(Graphics g, int w, int h, SstvTemplate of)
        {
            // Colour bars fill the third eighth of the height downwards from the middle, and an
            // eight-step grey wedge fills the rest. With h = 256: bars from 128, 96 high, and a
            // 32-high wedge.
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.Clear(Color.Black);
            Color[] bars = [Color.White, Color.Yellow, Color.Cyan, Color.Lime, Color.Magenta, Color.Red, Color.Blue, Color.Black];
            int star = h / 2;
            // Bar width is rounded up so eight bars cover the width: w = 320 gives 40.
            int bw = (int)Math.Ceiling(w / (double)bars.Length);
            for (int i = 0; i < bars.Length; i++)
                using (var b = new SolidBrush(bars[i]))
                    g.FillRectangle(b, i * bw, star, bw, h * 3 / 8);
            // Grey levels i × 255 / 7 in integer steps: 0, 36, 72 … 255.
            for (int i = 0; i < 8; i++)
                using (var b = new SolidBrush(Color.FromArgb(i * 255 / 7, i * 255 / 7, i * 255 / 7)))
                    g.FillRectangle(b, i * bw, star + h * 3 / 8, bw, h - star - h * 3 / 8);

            // A template with layers brings its own text, so the card shows only bars and wedge.
            if (of != null && of.Layers.Count > 0) return;
            var st = Station?.Invoke() ?? ("", "");
            string call = st.Call;
            string place = st.Location;
            // Font sizes follow the picture height in pixels, with lower limits so small renders
            // still get readable text.
            using var big = new Font("Arial", Math.Max(8, h / 7f), FontStyle.Bold, GraphicsUnit.Pixel);
            using var small =
                new Font("Arial", Math.Max(6, h / 16f), FontStyle.Bold, GraphicsUnit.Pixel);
            using var fmt = new StringFormat
                { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
            g.DrawString("CQ de " + (call.Length > 0 ? call : "SSTV"), big, Brushes.White,
                new RectangleF(0, 0, w, star * 0.62f), fmt);
            g.DrawString((place.Length > 0 ? place + "  ·  " : "") + Mode.Name, small, Brushes.LightGray,
                new RectangleF(0, star * 0.58f, w, star * 0.4f), fmt);
        }

        /// <summary>
        /// Whole minutes and zero-padded seconds: 114.3 s is "1:54".
        /// </summary>
        private static string Clock(double s)
        {
            return $"{(int)s / 60}:{(int)s % 60:00}";
        }

        /// <summary>Shows the recording button as recording or not.</summary>
        public void SetRecording(bool on)
        {
            // The recording timer overwrites this text every half second while recording.
            _btnRec.Text = on ? "● 0:00" : "● Rec";
            _btnRec.ForeColor = on ? Color.Firebrick : SystemColors.ControlText;
        }

        /// <summary>A WAV being decoded: the WAV button turns into its Stop.</summary>
        public void SetWavBusy(bool on)
        {
            _btnWav.Text = on ? "Stop WAV" : "WAV…";
        }

        /// <summary>
        /// Locks everything that would change the picture or mode during a transmission. BSR and
        /// Resend come back only when there is something to ask for or resend.
        /// </summary>
        public void SetSending(bool on)
        {
            _sending = on;
            _btnSend.Enabled = _btnEdit.Enabled = _btnPicture.Enabled = _btnSettings.Enabled = _cboMode.Enabled = !on;
            _btnStop.Enabled = on;
            // Uses the counts last given to SetBsr and SetResend.
            _btnBsr.Enabled = !on && _bsrMissing > 0;
            _btnResend.Enabled = !on && _resendBlocks > 0;
            _btnSendText.Enabled = !on;
            // The progress bar only shows while sending.
            _bar.Visible = on;
            if (!on) _bar.Value = 0;
        }

        /// <summary>
        /// Text of the status strip under the Send frame.
        /// </summary>
        public void SetStatus(string text)
        {
            _lblProgress.Text = text;
        }

        /// <summary>The line across a picture at the row being sent or received, with an arrow head at
        /// each end. Placed where PictureBox Zoom draws the bitmap inside the control.</summary>
        private static void DrawRowMarker(Graphics g, PictureBox box, int row, Color colour)
        {
            // A negative row or no picture means no marker.
            if (row < 0 || box.Image is not { Height: > 0 } img) return;
            // The same scale Zoom uses: the smaller of the two ratios, with the picture centred on
            // the other axis.
            float scale = Math.Min(box.ClientSize.Width / (float)img.Width,
                box.ClientSize.Height / (float)img.Height);
            float w = img.Width * scale, h = img.Height * scale;
            float left = (box.ClientSize.Width - w) / 2;
            // The line runs through the middle of the row, capped at the picture's bottom edge.
            // For a 256-line picture zoomed to 512 pixels, row 10 is at 21 pixels below the
            // picture's top.
            float y = (box.ClientSize.Height - h) / 2 + Math.Min(row + 0.5f, img.Height) * scale;
            using var pen = new Pen(colour, 2);
            g.DrawLine(pen, left, y, left + w, y);
            using var fill = new SolidBrush(colour);
            // Small filled triangles point inwards at both ends of the line.
            g.FillPolygon(fill, [new PointF(left, y - 5), new PointF(left + 7, y), new PointF(left, y + 5)]);
            g.FillPolygon(fill,
                [new PointF(left + w, y - 5), new PointF(left + w - 7, y), new PointF(left + w, y + 5)]);
        }

        /// <summary>
        /// Progress of an analog picture. Row −3 is calibration tones, −2 the CW ID, any other
        /// negative the VIS header, and 0 up is a picture line.
        /// </summary>
        public void SetTxLine(int row, int rows, double done, double total)
        {
            _txRow = row;
            // Lines are shown from 1 and capped at the row count, so the last row does not show
            // past the total.
            _lblTx.Text = row == -3 ? Mode.Name + " - calibration tones"
                : row == -2 ? Mode.Name + " - CW ID"
                : row < 0 ? Mode.Name + " - VIS header"
                : $"{Mode.Name} - line {Math.Min(row + 1, rows)} / {rows}";
            if (row <= -2) _txRow = -1; // The signals are not picture rows - the line is off.
            // Percent done, within 0–100; a zero total leaves the bar as it is.
            if (total > 0) _bar.Value = (int)Math.Clamp(done * 100 / total, 0, 100);
            _lblProgress.Text = $"Sending {Mode.Name}  {Clock(done)} / {Clock(total)}";
            _picTx.Invalidate();
        }

        /// <summary>Progress of a signal that is not a picture mode: the tones, the call.</summary>
        public void SetTxProgress(string what, double done, double total)
        {
            // Same percent and time text as SetTxLine, without touching the picture caption or
            // marker.
            if (total > 0) _bar.Value = (int)Math.Clamp(done * 100 / total, 0, 100);
            _lblProgress.Text = $"Sending {what}  {Clock(done)} / {Clock(total)}";
        }

        /// <summary>Progress of a KG-STV picture: block numbers instead of picture lines, and no line
        /// marker.</summary>
        public void SetTxBlock(int block, double done, double total)
        {
            // KG-STV sends blocks, not rows, so the marker stays off; −2 is the CW ID and other
            // negatives the call.
            _txRow = -1;
            _lblTx.Text = block == -2 ? Mode.Name + " - CW ID"
                : block < 0 ? Mode.Name + " - call"
                : $"{Mode.Name} - block {block + 1} / 300";
            if (total > 0) _bar.Value = (int)Math.Clamp(done * 100 / total, 0, 100);
            _lblProgress.Text = $"Sending {Mode.Name}  {Clock(done)} / {Clock(total)}";
            _picTx.Invalidate();
        }

        /// <summary>
        /// Clears the marker, and the forced render brings back the normal caption and any template
        /// change skipped while sending.
        /// </summary>
        public void TxDone()
        {
            _txRow = -1;
            _picTx.Invalidate();

            ShowPicture(force: true);
            GalleryChanged("tx");
        }

        /// <summary>
        /// Starts an analog reception: a blank bitmap of the mode's size, the marker on the first
        /// row, the Live tab shown and correction locked while busy.
        /// </summary>
        public void RxStarted(SstvMode mode, int rows, bool noHeader = false)
        {
            _rxNoHeader = noHeader;
            _picRx.Image?.Dispose();
            _picRx.Image = new Bitmap(mode.ShowWidth, mode.Lines);
            LayoutFrames();
            _rxRow = 0;
            _lblRx.Text = "Receiving " + mode.Name + (noHeader ? " (no header)" : "") +
                          $" - line 1 / {rows}";
            _rxTabs.SelectedIndex = 0;
            _rxBusy = true;
            SetRxTools();
        }

        /// <summary>
        /// AFC text is shown only with AFC ticked and at least 1 Hz of correction: 12.4 gives "
        /// AFC +12 Hz".
        /// </summary>
        private string Afc(double hz)
        {
            return _chkAfc.Checked && Math.Abs(hz) >= 1 ? $"  AFC {hz:+0;-0} Hz" : "";
        }

        /// <summary>
        /// Takes ownership of the given bitmap and disposes the previous one, so each call needs
        /// its own bitmap.
        /// </summary>
        public void RxProgress(Bitmap picture, int rows, SstvMode mode, double afcHz = 0)
        {
            _picRx.Image?.Dispose();
            _picRx.Image = picture;
            LayoutFrames();
            // The marker sits on the last row received, never past the mode's last line.
            _rxRow = Math.Min(rows, mode.Lines) - 1;
            _lblRx.Text = "Receiving " + mode.Name + (_rxNoHeader ? " (no header)" : "") +
                          $" - line {Math.Min(rows, mode.Lines)} / {mode.Lines}" + Afc(afcHz);
            _picRx.Invalidate();
        }

        /// <summary>
        /// Ends an analog reception. The panel takes the final bitmap, clears the marker and resets
        /// the correction to zero. Keeping the mode enables slant and shift, and the saved path, or
        /// null, is what Save writes to.
        /// </summary>
        public void RxDone(Bitmap picture, SstvMode mode, bool partial, string savedAs, double afcHz = 0)
        {
            _picRx.Image?.Dispose();
            _picRx.Image = picture;
            LayoutFrames();
            _rxRow = -1;
            _lblRx.Text = mode.Name + (partial ? " (incomplete)" : "") + $" at {DateTime.UtcNow:HH:mm} UTC" +
                          (savedAs != null ? " - saved" : " - not saved") + Afc(afcHz);
            _picRx.Invalidate();
            _rxBusy = false;
            _rxMode = mode;
            _rxPath = savedAs;
            _slantPpm = _shiftMs = 0;
            _rxCorrected = false;
            SetRxTools();
            GalleryChanged("rx");
            // A template showing the received picture is redrawn with the new one.
            RefreshRxPicture();
        }

        /// <summary>A KG-STV picture starting to come in, drawn into a 320×240 picture.</summary>
        public void KgStarted(string mode)
        {
            // KG-STV pictures are 320 × 240 and are not corrected, so the mode is cleared and
            // there is no row marker.
            _picRx.Image?.Dispose();
            _picRx.Image = new Bitmap(320, 240);
            LayoutFrames();
            _rxRow = -1;
            _lblRx.Text = "Receiving " + mode;
            _rxTabs.SelectedIndex = 0;
            _rxBusy = true;
            _rxMode = null;
            SetRxTools();
        }

        /// <summary>
        /// A BSR request coming in; the caption names the block count, singular for one.
        /// </summary>
        public void KgBsrIncoming(int blocks, string mode)
        {
            _rxRow = -1;
            _lblRx.Text = $"Receiving a BSR request ({mode}) - {blocks} block{(blocks == 1 ? "" : "s")} asked";
            _picRx.Invalidate();
        }

        /// <summary>
        /// Takes ownership of the bitmap like RxProgress, with the block count out of 300 in place
        /// of a line.
        /// </summary>
        public void KgProgress(Bitmap picture, int blocks, string mode)
        {
            _picRx.Image?.Dispose();
            _picRx.Image = picture;
            LayoutFrames();
            _rxRow = -1;
            _lblRx.Text = $"Receiving {mode} - block {blocks} / 300";
            _picRx.Invalidate();
        }

        /// <summary>
        /// Ends a KG-STV reception like RxDone, except the mode stays null so correction stays off.
        /// </summary>
        public void KgDone(Bitmap picture, bool complete, string mode, string savedAs)
        {
            _picRx.Image?.Dispose();
            _picRx.Image = picture;
            LayoutFrames();
            _rxRow = -1;
            _lblRx.Text = mode + (complete ? "" : " (incomplete)") + $" at {DateTime.UtcNow:HH:mm} UTC" +
                          (savedAs != null ? " - saved" : " - not saved");
            _picRx.Invalidate();
            _rxBusy = false;
            _rxMode = null;
            _rxPath = savedAs;
            _slantPpm = _shiftMs = 0;
            _rxCorrected = false;
            SetRxTools();
            GalleryChanged("rx");
            RefreshRxPicture();
        }

        /// <summary>The eye: a dotted centre line, one trace per received sector with the amplitude
        /// scaled so that ±420 fills the height, and the path text at the bottom.</summary>
        private void DrawEye(Graphics g, Size sz)
        {
            // The dotted line marks the middle of the eye.
            g.Clear(Color.Black);
            using (var dash = new Pen(Color.FromArgb(150, 150, 150)) { DashStyle =
                       System.Drawing.Drawing2D.DashStyle.Dot })
            {
                g.DrawLine(dash, sz.Width / 2, 0, sz.Width / 2, sz.Height);

                // Before any eye has arrived, a grey label says what the box will show.
                if (_eyeShown is not { } eye)
                {
                    using var empty = new Font("Arial", 8);
                    TextRenderer.DrawText(
                        g, "Eye (MSK / 4L-FSK)", empty, new Rectangle(Point.Empty, sz), Color.DimGray,
                        TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                    return;
                }

                var (sectors, path, _) = eye;
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                // One point per sample, up to KgStvDecoderEyeLength points a trace.
                var pt = new PointF[KgStvDecoderEyeLength];
                using var trace = new Pen(Color.FromArgb(70, 255, 255, 255), 1f);
                foreach (float[] row in sectors)
                {
                    // Samples are spread over the width, and each amplitude is clamped to ±420 and
                    // scaled to half the height less 2. With a height of 74, 210 lands at 37 − 0.5
                    // × 35 = 19.5.
                    for (int i = 0; i < row.Length && i < pt.Length; i++)
                        pt[i] = new PointF(i * (sz.Width - 1f) / (row.Length - 1),
                            sz.Height / 2f - Math.Clamp(row[i], -420f, 420f) / 420f * (sz.Height / 2f - 2));
                    g.DrawLines(trace, pt);
                }

                using var f = new Font("Arial", 8);
                if (path.Length > 0)
                    TextRenderer.DrawText(g, path, f, new Point(D(3), sz.Height - D(14)), Color.Gray);
            }
        }

        /// <summary>
        /// Keeps the missing count for SetSending, and puts it in the tooltip while it is above
        /// zero.
        /// </summary>
        public void SetBsr(int missing)
        {
            _bsrMissing = missing;
            _btnBsr.Enabled = missing > 0 && !_sending;
            _tips.Tip(_btnBsr, missing > 0
                ? $"Ask the sender to send the {missing} missing blocks again."
                : "Ask the sender to send the missing blocks of the last MSK / 4L-FSK picture again.");
        }

        /// <summary>How many blocks another station asked for again: the button carries the number and
        /// is hidden while there are none.</summary>
        public void SetResend(int blocks)
        {
            // Hiding or showing the button changes the column's height, so the layout is redone.
            _resendBlocks = blocks;
            _btnResend.Text = blocks > 0 ? $"Resend ({blocks})" : "Resend";
            _btnResend.Visible = blocks > 0;
            _btnResend.Enabled = blocks > 0 && !_sending;
            LayoutFrames();
        }

        /// <summary>The picker's mode when it can carry a text, MSK otherwise.</summary>
        internal SstvMode TextMode =>
            SstvModes.Digital.Contains(Mode) ? Mode : SstvModes.Digital[0];

        private void TextTip()
        {
            // Characters KG-STV cannot encode, listed in the tip; an empty result adds nothing.
            string missing = KgStvEncoder.Unsendable(_txtMsg.Text);
            string longTip = "Sent as a text message in " + TextMode.Name +
                             " (the TX mode when that is MSK or 4L-FSK, otherwise MSK), on its own - not with a picture." +
                             " At most 510 characters (255 Japanese). Macros like {MYCALL} work. Enter sends.";
            _tips.Tip(_txtMsg, longTip + (missing.Length > 0 ? "\nThese characters cannot go and arrive as '?': " + missing :
                ""));
            _tips.Tip(_btnSendText, longTip);
        }

        /// <summary>
        /// Expands macros, turns the typed two-character "\n" into a line break and trims. An empty
        /// result only puts the cursor back in the box; otherwise the message is saved and handed
        /// on with TextMode.
        /// </summary>
        private void SendText()
        {
            if (_sending) return;
            string text = (Expand?.Invoke(_txtMsg.Text) ?? _txtMsg.Text).Replace("\\n", "\r\n").Trim();
            if (text.Length == 0)
            {
                _txtMsg.Focus();
                return;
            }

            _settings.Save();
            TextSendRequested?.Invoke(text, TextMode);
        }

        /// <summary>A received KG-STV text: shown on one line over the received picture, with the full
        /// text as the tooltip.</summary>
        public void RxText(string text)
        {
            // Line breaks are folded into spaces for the one-line caption; the tooltip keeps the
            // original text.
            string one = string.Join(" ", text.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries));
            _lblRx.Text = "Text: " + one;
            _tips.Tip(_lblRx, text);
        }

        /// <summary>The reception ended without a picture: nothing left to correct.</summary>
        public void RxIdle()
        {
            // Unlocks correction after a reception that gave no picture; the earlier picture's
            // tools return if it still has a mode.
            _rxBusy = false;
            SetRxTools();
        }

        /// <summary>
        /// Logs the DPI and a few control sizes; a failure here is swallowed.
        /// </summary>
        private void LogDpi(string when)
        {
            try
            {
                AppLogger.App.Info($"SSTV panel DPI ({when}): built {_builtDpi}, now {DeviceDpi}, form {FindForm()?.DeviceDpi}, K {K:0.##}; " +
                                   $"BSR {_btnBsr.Size}, arrow {_btnSlantL.Size}, eye {_eye.Size}, Decoder column {_rxTools.Size}, font {Font.Height} px");
            }
            catch
            {
            }
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // Posted so the sizes logged are those after the first layout.
            BeginInvoke(new Action(() => LogDpi("shown")));
        }

        // Mono's controls never change DPI, so nothing calls this there.
        protected void OnDpiChangedAfterParent(EventArgs e)
        {
            // Scales every child by new DPI over the DPI they were built for; 96 to 144 gives 1.5.
            // Then it updates K so later D calls use the new scale, and lays out again.
            int dpi = DeviceDpi;
            if (dpi <= 0 || dpi == _builtDpi) return;
            float f = (float)dpi / _builtDpi;
            SuspendLayout();
            // Only the direct children are scaled here; Control.Scale scales each one's own
            // children as well.
            foreach (Control c in Controls) c.Scale(new SizeF(f, f));
            ResumeLayout(true);
            _builtDpi = dpi;
            K = dpi / 96f;
            LayoutFrames();
            LogDpi("DPI changed");
        }

        /// <summary>
        /// Disposes the timers, both displayed bitmaps, the thumbnail lists and the tooltips.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _refresh.Dispose();
                _statusTick.Dispose();
                _picTx.Image?.Dispose();
                _picRx.Image?.Dispose();
                _thumbsRx.Dispose();
                _thumbsTx.Dispose();
                _thumbsTpl.Dispose();
                _tips.Dispose();
            }

            base.Dispose(disposing);
        }

        /// <summary>The scale of the monitor the panel is on, 1 at 96 DPI.</summary>
        private static float K = 1f;

        /// <summary>The box keeps its modes' ratio: the narrowest mode on the air, so every one of them
        /// fits it and crops none.</summary>
        internal static readonly double BoxAspect =
            SstvModes.All.Min(m => (double)m.ShowWidth / m.Lines);

        /// <summary>1 step a click, 5 with shift.</summary>
        internal static int StepFactor()
        {
            // Read at click time, so holding Shift during the click gives the bigger step.
            return (ModifierKeys & Keys.Shift) == 0 ? 1 : 5;
        }
    }
}
