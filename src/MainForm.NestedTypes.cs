using System.Collections.Concurrent;
using FluentFTP;
using MySqlConnector;
using Newtonsoft.Json;
using ShackAssistant.Helpers;
using ShackAssistant.Helpers.IcomLan;
using ShackAssistant.Models;
using Renci.SshNet;
using SshFtpClient = Renci.SshNet.SftpClient;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;

namespace ShackAssistant {
    public partial class MainForm : Form {
        // Flags are PNGs in AppSettings.FlagsFolder, named by CTY code
        // ("4X.png", "EA.png"), and are cached once loaded.
        private Image? FlagFor(string code) {
            // Only images that loaded are cached; a missing or unreadable file is looked for again
            // on every call.
            if (_flagCache.TryGetValue(code, out var hit))
                return hit;
            var path = Path.Combine(AppSettings.FlagsFolder, code + ".png");
            if (!File.Exists(path))
                return null;
            try {
                // Image.FromFile keeps the file open for as long as the image lives, and here that
                // is the life of the cache.
                var img = Image.FromFile(path);
                _flagCache[code] = img;
                return img;
            } catch {
                // An unreadable image is no flag, not a reason to stop naming the country.
                return null;
            }
        }

        // The base part of a slashed callsign, and the call itself otherwise.
        internal static string BaseCall(string cs) => QsoRecord.BaseOf(cs);

        /// <summary>
        /// With Width 0 and AutoSize off, the label shows nothing until the caller gives it a
        /// width.
        /// </summary>
        internal static Label FieldLabel(string text, int left, int top) => new()
        {
            Text = text,
            Left = left,
            Top = top,
            Width = 0,
            Height = 22,
            AutoSize = false,
            AutoEllipsis = true,
            Font = new Font("Arial", 9F),
            TextAlign = ContentAlignment.MiddleRight
        };

        internal static Label ValueLabel(int left, int top, int width) => new()
        {
            Left = left,
            Top = top,
            Width = width,
            Height = 22,
            AutoSize = false,
            AutoEllipsis = true,
            Font = new Font("Arial", 10F, FontStyle.Bold),
            TextAlign = ContentAlignment.MiddleLeft
        };

        internal static Button ValueButton(int left, int top, int width) => new()
        {
            Left = left,
            Top = top,
            Width = width,
            Height = 22,
            Font = new Font("Arial", 10F, FontStyle.Bold),
            TextAlign = ContentAlignment.MiddleLeft,
            FlatStyle = FlatStyle.Flat,
            AutoEllipsis = true,
            TabStop = false,
            Cursor = Cursors.Hand,
            Padding = new Padding(0),
            FlatAppearance = { BorderColor = SystemColors.ControlDark, BorderSize = 1, MouseOverBackColor = SystemColors.ControlLight }
        };

        internal static Label RowLabel(string text, int left, int top, int lw) => new()
        {
            Text = text,
            Left = left,
            Top = top,
            Width = lw,
            Height = 20,
            AutoSize = false,
            Font = new Font("Arial", 9F),
            TextAlign = ContentAlignment.MiddleRight
        };

        /// <summary>
        /// FillWeight is relative: weights 1 and 3 give a quarter and three quarters of the free
        /// width.
        /// </summary>
        internal static DataGridViewTextBoxColumn FillColumn(string name, int weight) => new()
        {
            Name = name,
            HeaderText = name,
            AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill,
            FillWeight = weight
        };

        private void OnFirstShown(object? s, EventArgs e) {
            // Detaching makes this run on the first Shown only; BeginInvoke runs the prompt after
            // this handler returns, once the window is already up.
            Shown -= OnFirstShown;
            BeginInvoke(AskStillActivating);
        }

        private bool TryGetRig(RigSetting k, out int v) => _rig.TryGetValue(k, out v);


        // What the worker read off the store this cycle — records, tombs and
        // what is held — plus the settings in force at that moment.
        private sealed record Shared(
            List<QsoRecord> Records,
            List<Tomb> Gone,
            Dictionary<string, string> Station,
            ContestProfile Contest,
            string LogbookId,
            Dictionary<string, long> Have
        );

        private sealed class ToastForm : Form
        {
            protected override bool ShowWithoutActivation => true;
            protected override CreateParams CreateParams {
                get {
                    var cp = base.CreateParams;
                    cp.ExStyle |= 0x08000008; // WS_EX_NOACTIVATE | WS_EX_TOPMOST
                    return cp;
                }
            }
        }

        // One automatable QSO-panel text field: shows the derived value until the
        // operator takes it over, then keeps theirs until the record moves on.
        // "Editable" is the text box itself; "automatable" is SetAuto.
        private sealed class AutoText {
            public readonly TextBox Box;
            private bool _setting;
            public bool Manual { get; private set; }

            public AutoText(TextBox box) {
                Box = box;
                box.TextChanged += (s, e) => {
                    // Show writes Box.Text, which raises this same event; without the flag, every
                    // derived value put in would count as the operator's own typing and set
                    // Manual.
                    if (_setting)
                        return;
                    // Whitespace-only text counts as empty, so it hands the field back to the
                    // derivation.
                    Manual = box.Text.Trim().Length > 0;
                    if (!Manual && !box.Focused)
                        Show(); // back to blank, without yanking the focus they're leaving
                    else
                        Paint();
                };
                // Taking the field back empty hands it back to the derivation, rather
                // than leaving it frozen on whatever it last said mid-editing.
                box.Leave += (s, e) => { if (!Manual) Show(); };
                Paint();
            }

            // What gets logged: theirs when they've typed, else the last value this
            // was told.
            public string Value => Manual ? Box.Text.Trim() : _auto;

            public void SetAuto(string v) {
                _auto = v;
                // While the box has focus the text is left alone so the operator is not
                // overwritten mid-edit; Value still returns the new derived value as long as
                // nothing has been typed.
                if (!Manual && !Box.Focused)
                    Show();
            }

            // A new record: back to the derivation, whatever was being typed.
            public void Reset(string v) {
                // Manual is cleared before Show so the text is also painted grey, and it is
                // written even if the box has focus.
                Manual = false;
                _auto = v;
                Show();
            }

            private string _auto = "";

            private void Show() {
                _setting = true;
                Box.Text = _auto;
                _setting = false;
                Paint();
            }

            private void Paint() => Box.ForeColor = Manual ? SystemColors.WindowText : SystemColors.GrayText;
        }

        private sealed record CountryItem(string Code, string Name)
        {
            /// <summary>
            /// A list control shows the Name, and the Code stays with the item.
            /// </summary>
            public override string ToString() => Name;
        }

        // Ends the form's freeze when disposed, once.
        private sealed class Thaw : IDisposable
        {
            private MainForm? _form;
            public Thaw(MainForm form) => _form = form;
            /// <summary>
            /// Clearing _form makes a second Dispose do nothing, so EndFreeze is called once.
            /// </summary>
            public void Dispose() { _form?.EndFreeze(); _form = null; }
        }

        // Non-activating hint box, reusing the ToastForm no-activate idiom for a plain caller.
        internal sealed class RefPopup : Form {
            private const int WS_EX_NOACTIVATE = 0x08000000, WS_EX_TOOLWINDOW = 0x00000080;
            private readonly Label _text = new() { AutoSize = true, Padding = new Padding(6, 4, 6, 4), Font = new Font("Arial", 9F) };

            public RefPopup() {
                FormBorderStyle = FormBorderStyle.None; ShowInTaskbar = false; StartPosition = FormStartPosition.Manual;
                AutoSize = true; AutoSizeMode = AutoSizeMode.GrowAndShrink; BackColor = SystemColors.Info; Padding = new Padding(1);
                Controls.Add(_text);
                Paint += (s, e) => ControlPaint.DrawBorder(e.Graphics, ClientRectangle, SystemColors.ControlDark, ButtonBorderStyle.Solid);
            }

            protected override bool ShowWithoutActivation => true;
            protected override CreateParams CreateParams {
                get { var cp = base.CreateParams; cp.ExStyle |= WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW; return cp; }
            }

            public string Lines => _text.Text;

            public void ShowLines(List<(string Text, bool Red)> lines, Control under, Form owner) {
                _text.Text = string.Join("\n", lines.Select(l => l.Text));
                // The whole text shares one colour, so a single red line turns every line red.
                _text.ForeColor = lines.Any(l => l.Red) ? Color.Firebrick : SystemColors.InfoText;
                var p = under.PointToScreen(new Point(0, under.Height + 2));        // drop below the field
                // The working area of the monitor holding the field, with the taskbar left out.
                var wa = Screen.FromControl(under).WorkingArea;                      // flip above if it won't fit
                var ps = GetPreferredSize(Size.Empty);
                // When it would run past the bottom, it goes above the field instead: field top
                // minus popup height minus the same 2-pixel gap.
                if (p.Y + ps.Height > wa.Bottom) p.Y = under.PointToScreen(Point.Empty).Y - ps.Height - 2;
                // Keeps the popup inside the screen horizontally: with Right 1920, width 300 and X
                // 1800, X becomes 1620.
                p.X = Math.Max(wa.Left, Math.Min(p.X, wa.Right - ps.Width));
                Location = p;
                // Show happens only the first time; later calls just move and repaint the open
                // popup.
                if (!Visible) Show(owner);
                Invalidate();
            }
        }

        internal sealed record ScopeBand(string Label, long Low, long High, long Default);
    }
}
