using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

using ContestField = ShackAssistant.Helpers.ContestField;
using ToolTipExtensions = ShackAssistant.Helpers.ToolTipExtensions;
using Rst = ShackAssistant.Helpers.Rst;

namespace ShackAssistant.Forms;

/// <summary>Log-entry boxes — callsign, name, locator, frequency, band/mode, RST, exchange and comment —
/// that sit on the side of another form and hand a finished QSO to the host's logbook. While a contest
/// runs, the contest's own exchange fields are added below the standard ones and the layout tightens.</summary>
internal sealed class QuickLogPanel : UserControl
{
    /// <summary>Looks a callsign up; null when nothing was found.</summary>
    internal System.Func<string, Task<Models.QrzInfo?>>? QrzLookup;
    /// <summary>Gives back whatever went wrong, or null when the entry reached the logbook.</summary>
    internal System.Func<Models.CwLogEntry, string?>? LogQso;
    /// <summary>Band and frequency to log, read from the transceiver — either may be empty.</summary>
    internal System.Func<(string Band, string Freq)>? BandInfo;
    /// <summary>Says what the panel did.</summary>
    internal Action<string>? Status;
    /// <summary>Raised after a QSO files, for whoever keeps a QSO count.</summary>
    internal Action? Logged;
    /// <summary>The exchange to send; empty outside a contest.</summary>
    internal Func<string>? ContestExchange;
    /// <summary>Whether a contest is running.</summary>
    internal Func<bool>? ContestOn;
    /// <summary>Values suggested in a contest's Section field — an empty list where none are loaded,
    /// which leaves plain entry.</summary>
    internal Func<IReadOnlyList<string>>? SectionValues;
    /// <summary>Raised when the callsign or an exchange box changes.</summary>
    internal Action? EntryChanged;

    internal readonly TextBox CallBox;
    internal readonly TextBox NameBox;
    internal readonly TextBox LocatorBox;
    internal readonly TextBox ExchSentBox;
    internal readonly TextBox ExchRcvdBox;
    internal readonly TextBox CommentBox;
    internal readonly TextBox FreqBox;
    internal readonly ComboBox RstSentBox;
    internal readonly ComboBox RstRcvdBox;
    internal readonly ComboBox BandBox;
    internal readonly ComboBox ModeBox;
    internal readonly Button LogButton;
    internal readonly Button ClearButton;
    internal readonly Label InfoLabel;
    private readonly Label _commentLabel;
    private int _extraTop;
    private int _lx;
    private int _fx;
    private int _fw;
    private int _rowH;
    private const int LogDesignW = 110;
    private const int LogDesignH = 28;
    private Panel _box;
    private bool _vBar;

    /// <summary>The contest's extra exchange boxes, each with its label.</summary>
    internal IReadOnlyList<(string Label, TextBox Box)> ContestBoxes =>
        _extra.Select(x => (x.Label.Text.TrimEnd(':'), x.Box)).ToList();

    /// <summary>The extras down their rows, with name, and what they feed.</summary>
    internal IReadOnlyList<(Label, TextBox, string, string)> ExtraBoxes => _extra;

    /// <summary>What each extra box feeds paired with its contents, boxes that feed nothing left out.</summary>
    internal List<(string Name, string Text)> NamedValues =>
        _extra.Where(x => x.Feeds.Length > 0).Select(x => (x.Feeds, (x.Box.Text ?? "").Trim())).ToList();

    /// <summary>What's on the line (callsign, sent and received exchange, extras), for the contest's
    /// score.</summary>
    internal (string Call, string Sent, string Received, List<string> Extras) CurrentEntry() =>
        (CallBox.Text, ExchSentBox.Text, ExchRcvdBox.Text,
            _extra.Select(x => x.Box.Text).ToList());

    /// <summary>
    /// Scales a design coordinate by how much the Log button has grown from its 110×28 design size,
    /// so it works only after LogButton exists. At 150% the button is 42 high and Sy(28) gives 42.
    /// </summary>
    private int Sy(int design) => (int)Math.Round(design * (LogButton.Height / (float)LogDesignH));
    private int Sx(int design) => (int)Math.Round(design * (LogButton.Width / (float)LogDesignW));

    public event Action? ContentHeightChanged;
    public event Action<bool>? VerticalBarChanged;
    public bool VerticalBarShown => _vBar;

    /// <summary>Full height of the boxes, for the window that contains this panel to size itself
    /// around.</summary>
    public int ContentHeight
    {
        get
        {
            int bottom = 0;
            foreach (Control c in _box.Controls)
                bottom = Math.Max(bottom, c.Bottom - _box.DisplayRectangle.Y);
            // Measured from DisplayRectangle.Y so the scroll position doesn't change the result.
            // Hidden controls count too, so the layout methods must move them along with the rest.
            return bottom + LogicalToDeviceUnits(4);
        }
    }

    /// <summary>
    /// Height at which the panel shows all boxes without scrolling: whatever surrounds the
    /// scrolling box, plus the content.
    /// </summary>
    public int NeededHeight => Height - _box.Height + ContentHeight;

    private readonly List<(Control c, int top)> _tail = new(), _nameRows = new(), _middle = new();
    private readonly List<(Label Label, TextBox Box, string Key, string Feeds)> _extra = new();
    private int _lastContentHeight = -1;
    private readonly ToolTip _tips = new();
    private string _qsoCall = "";
    internal string DefaultMode = "CW";
    private string _lastLookedUp = "", _freqAuto = "", _bandAuto = "";
    public QuickLogPanel()
    {
        AutoScaleMode = AutoScaleMode.Inherit;
        var box = new UpDownOnlyPanel { Dock = DockStyle.Fill, AutoScroll = true };
        Controls.Add(box);
        _box = box;
        box.Layout += (_, _) =>
        {
            // A vertical scroll bar is wider than 4 pixels, so a larger gap between outer and
            // client width means the bar is shown. Both handlers run this check, so a change is
            // noticed whichever event arrives.
            bool v = box.Width - box.ClientSize.Width > 4;
            if (v != _vBar)
            {
                _vBar = v;
                VerticalBarChanged?.Invoke(v);
            }
        };
        box.ClientSizeChanged += (_, _) =>
        {
            bool v = box.Width - box.ClientSize.Width > 4;
            if (v != _vBar)
            {
                _vBar = v;
                VerticalBarChanged?.Invoke(v);
            }
        };
        box.Layout += (_, _) =>
        {
            var h = ContentHeight;
            // Starts at -1, so the first layout always reports.
            if (h != _lastContentHeight)
            {
                _lastContentHeight = h;
                ContentHeightChanged?.Invoke();
            }
        };

        // Labels sit 4 pixels lower than their boxes so the text lines up with the box text.
        Label Lb(string text, int top) => new()
        {
            Text = text, Location = new Point(8, top + 4), Width = 74, Height = 16, AutoSize = false,
            Font = new Font("Arial", 9), TextAlign = ContentAlignment.MiddleLeft
        };

        // Design-pass coordinates for the contest's extra rows, scaled by Sx/Sy when they are built.
        _lx = 8;
        // Matches MakeBox's default left and width, so contest rows line up with the standard boxes.
        _fx = _lx + 78;
        _fw = 136;
        _rowH = LogDesignH;

        int y = 22;
        box.Controls.Add(Lb("Call:", y));
        CallBox = MakeBox(y, casing: CharacterCasing.Upper);
        CallBox.Font = new Font("Arial", 11, FontStyle.Bold);
        CallBox.Leave += (_, _) => Lookup();
        CallBox.KeyDown += (_, e) =>
        {
            if (e.KeyCode != Keys.Enter)
                return;
            e.Handled = e.SuppressKeyPress = true;
            Lookup();
        };
        CallBox.TextChanged += (_, _) => EntryChanged?.Invoke();
        box.Controls.Add(CallBox);

        y += 30;
        var nameLbl = Lb("Name:", y);
        box.Controls.Add(nameLbl);
        NameBox = MakeBox(y, casing: CharacterCasing.Normal);
        box.Controls.Add(NameBox);

        y += LogDesignH;
        var locatorLbl = Lb("Locator:", y);
        box.Controls.Add(locatorLbl);
        LocatorBox = MakeBox(y, casing: CharacterCasing.Upper);
        box.Controls.Add(LocatorBox);

        y += LogDesignH;
        var freqLbl = Lb("Freq:", y);
        box.Controls.Add(freqLbl);
        FreqBox = MakeBox(y, casing: CharacterCasing.Normal);
        box.Controls.Add(FreqBox);

        y += LogDesignH;
        var bandLbl = Lb("Band/Mode:", y);
        box.Controls.Add(bandLbl);
        BandBox = new ComboBox { Location = new Point(86, y), Width = 64, Font = new Font("Arial", 9) };
        ModeBox = new ComboBox { Location = new Point(158, y), Width = 64, Font = new Font("Arial", 9) };
        ModeBox.Items.AddRange(new object[] { "CW", "SSB", "AM", "FM", "RTTY", "PSK", "FT8", "FT4", "SSTV" });
        // DefaultMode is still "CW" here. A later change to it reaches the box only through Clear.
        ModeBox.Text = DefaultMode;
        box.Controls.AddRange(new Control[] { BandBox, ModeBox });

        y += LogDesignH;
        var rstLbl = Lb("RST s/r:", y);
        box.Controls.Add(rstLbl);
        RstSentBox = new ComboBox { Location = new Point(86, y), Width = 64, Font = new Font("Arial", 9) };
        RstRcvdBox = new ComboBox { Location = new Point(158, y), Width = 64, Font = new Font("Arial", 9) };
        foreach (var cb in new[] { RstSentBox, RstRcvdBox })
        {
            cb.Items.AddRange(new object[] { "599", "589", "579", "569", "559", "549", "539", "529", "519",
                                             "479", "459", "439", "429", "339", "229" });
            cb.Text = Rst.DefaultFor(DefaultMode);
            box.Controls.Add(cb);
        }

        y += LogDesignH;
        var exchLbl = Lb("Exch s/r:", y);
        box.Controls.Add(exchLbl);
        ExchSentBox = MakeBox(y, 64, 86, CharacterCasing.Upper);
        ExchRcvdBox = MakeBox(y, 64, 158, CharacterCasing.Upper);
        ExchSentBox.TextChanged += (_, _) => EntryChanged?.Invoke();
        ExchRcvdBox.TextChanged += (_, _) => EntryChanged?.Invoke();
        box.Controls.AddRange(new Control[] { ExchSentBox, ExchRcvdBox });

        y += LogDesignH;
        // Design top where the contest rows begin. LayoutTail measures its shift from here.
        _extraTop = y;
        _commentLabel = new Label
        {
            Text = "Comment:", Location = new Point(8, y + 4), Width = 120, Height = 16,
            AutoSize = false, Font = new Font("Arial", 9), TextAlign = ContentAlignment.MiddleLeft
        };
        box.Controls.Add(_commentLabel);

        y += 20;
        CommentBox = new TextBox
        {
            Location = new Point(8, y), Width = 212, Height = 42, Multiline = true,
            Font = new Font("Arial", 9)
        };
        box.Controls.Add(CommentBox);

        y += 48;
        LogButton = new Button
        {
            Text = "Log QSO", Location = new Point(8, y), Width = LogDesignW, Height = LogDesignH,
            Font = new Font("Arial", 9, FontStyle.Bold), BackColor = Color.FromArgb(120, 200, 120)
        };
        LogButton.Click += (_, _) => Save();
        box.Controls.Add(LogButton);
        ClearButton = new Button
        {
            Text = "Clear", Location = new Point(126, y), Width = 90, Height = LogDesignH,
            Font = new Font("Arial", 9)
        };
        ClearButton.Click += (_, _) => Clear(focus: true);
        box.Controls.Add(ClearButton);

        y += 34;
        InfoLabel = new Label
        {
            Location = new Point(8, y), Width = 212, Height = 16, AutoSize = false,
            Font = new Font("Arial", 8), ForeColor = SystemColors.GrayText, AutoEllipsis = true
        };
        box.Controls.Add(InfoLabel);

        // Design positions, so the layout can be rearranged for a contest and back.
        foreach (var c in new Control[] { _commentLabel, CommentBox, LogButton, ClearButton, InfoLabel })
            _tail.Add((c, c.Top));
        // Design tops, unscaled. Sy is applied whenever they are used. The first entry of
        // _nameRows and of _middle feeds Lift, so their order matters.
        foreach (var c in new Control[] { nameLbl, NameBox, locatorLbl, LocatorBox })
            _nameRows.Add((c, c.Top));
        foreach (var c in new Control[] { freqLbl, FreqBox, bandLbl, BandBox, ModeBox, rstLbl, RstSentBox, RstRcvdBox, exchLbl,
            ExchSentBox, ExchRcvdBox })
            _middle.Add((c, c.Top));

        ToolTipExtensions.Tip(_tips, CallBox, "Callsign to log. Leaving the field or pressing Enter looks it up on QRZ.");
        ToolTipExtensions.Tip(_tips, LogButton, "Log this contact with the mode, band and frequency shown above — the date " +
            "and time are taken the moment you press it.");
        ToolTipExtensions.Tip(_tips, FreqBox, "Frequency to log. Follows the rig until you type something of your own; Clear hands it back.");
        ToolTipExtensions.Tip(_tips, BandBox, "BandBox to log. Follows the rig until you change it; Clear hands it back.");
        ToolTipExtensions.Tip(_tips, ModeBox, "ModeBox to log. The window's own mode unless you say otherwise — " +
            "never whatever the main window happens to be set to.");
        ToolTipExtensions.Tip(_tips, ClearButton, "Empty these fields without logging anything.");
    }

    /// <summary>Builds one labelled box per field of the running contest below the exchange row,
    /// replacing any built before, and moves the rest of the panel around them.</summary>
    internal void SetContestFields(IReadOnlyList<ContestField> fields)
    {
        // Removing a control from the collection doesn't dispose it, so the old boxes are disposed
        // here.
        foreach (var (label, box, key, feeds) in _extra)
        {
            _box.Controls.Remove(label);
            _box.Controls.Remove(box);
            label.Dispose();
            box.Dispose();
        }
        _extra.Clear();
        // Must run first. The contest state is read from ContestOn each time, so it has to be
        // current before this is called.
        LayoutHead();
        // The contest rows start where the hidden Name row was. With two contest fields, y runs
        // 164 and 192 and ends at 220, which equals _extraTop. The tail then keeps its design
        // place, less the rise from LayoutTail.
        int y = _extraTop - Lift();
        foreach (var field in fields)
        {
            // A blank label falls back to the field's key. The colon is trimmed and added back so
            // the label ends in exactly one; ContestBoxes strips it again.
            string label = field.Label.Trim().Length > 0 ? field.Label.Trim() : field.Key;
            var l = new Label { Text = label.TrimEnd(':') + ":", Location = new Point(Sx(_lx), Sy(y + 4)),
                Width = Sx(_fx - _lx - 4), Height = Sy(16), AutoSize = false, AutoEllipsis = true,
                Font = new Font("Arial", 9), TextAlign = ContentAlignment.MiddleLeft };
            var b = new TextBox
            {
                Location = new Point(Sx(_fx), Sy(y)), Width = Sx(_fw), Font = new Font("Arial", 9),
                CharacterCasing = CharacterCasing.Upper
            };
            b.TextChanged += (_, _) => EntryChanged?.Invoke();
            _box.Controls.Add(l);
            _box.Controls.Add(b);
            _extra.Add((l, b, field.Key, field.Feeds));
            y += _rowH;
        }
        LayoutTail(y);
        // Runs after the rebuild, since suggestions attach to each new box.
        ApplySectionSuggestions();
        EntryChanged?.Invoke();
    }

    /// <summary>How far up the contest layout sits — zero outside a contest.</summary>
    private int Lift() => ContestOn?.Invoke() == true ? _middle[0].top - _nameRows[0].top : 0;

    /// <summary>In a contest Name and Locator are hidden and the middle rows move up into their
    /// place.</summary>
    private void LayoutHead()
    {
        bool contest = ContestOn?.Invoke() == true;
        int lift = Lift();
        foreach (var (c, top) in _nameRows)
        {
            c.Visible = !contest;
            c.Top = Sy(top);
        }
        foreach (var (c, top) in _middle)
            c.Top = Sy(top - lift);
    }

    /// <summary>Moves the comment, buttons and info line below the extra rows; in a contest the
    /// comment is hidden and the rest moves up into its place.</summary>
    private void LayoutTail(int belowExtra)
    {
        bool contest = ContestOn?.Invoke() == true;
        int left = _tail.First(t => t.c == _commentLabel).top;
        // Moving the tail up by this distance (288 − 224 = 64 in design pixels) puts the Log
        // button where the hidden comment label stood.
        int rise = _tail.First(t => t.c == LogButton).top - left;
        int shift = belowExtra - _extraTop;
        foreach (var (c, top) in _tail)
        {
            bool field = c == _commentLabel || c == CommentBox;
            c.Visible = !(contest && field);
            c.Top = Sy(top + shift - (contest ? rise : 0));
        }
    }

    /// <summary>Offers the host's section values as suggestions in a Section box; every other box,
    /// or a Section box with nothing loaded, gets plain entry.</summary>
    private void ApplySectionSuggestions()
    {
        var values = SectionValues?.Invoke();
        foreach (var (_, box, key, _) in _extra)
        {
            // The key must be exactly "Section". Matching is case-sensitive.
            if (key != "Section" || values == null || values.Count == 0)
            {
                // The mode is switched off before its source goes. In the other branch the
                // collection is set before the source points at it.
                box.AutoCompleteMode = AutoCompleteMode.None;
                box.AutoCompleteSource = AutoCompleteSource.None;
                box.AutoCompleteCustomSource = null;
                continue;
            }
            var source = new AutoCompleteStringCollection();
            foreach (var v in values)
                source.Add(v);
            box.AutoCompleteCustomSource = source;
            box.AutoCompleteSource = AutoCompleteSource.CustomSource;
            box.AutoCompleteMode = AutoCompleteMode.Suggest;
        }
    }

    private static string Joined(string first, string rest)
    {
        string f = (first ?? "").Trim();
        string r = (rest ?? "").Trim();
        // ("59", " 05 ") gives "59 05". If either side is empty, the other is returned alone, with
        // no stray space.
        return f.Length == 0 ? r : r.Length == 0 ? f : f + " " + r;
    }

    /// <summary>The non-empty extra boxes, space-joined in the fields' own order.</summary>
    private string ExtraExchange() => string.Join(" ", _extra.Select(x => x.Box.Text.Trim())
        .Where(t => t.Length > 0));
    /// <summary>Looks the call up once it has at least 3 characters, filling Name and Locator where
    /// they are still empty; a different call than the one being worked clears that station's
    /// fields first.</summary>
    internal async void Lookup()
    {
        string call = CallBox.Text.Trim().ToUpperInvariant();
        if (call.Length < 3)
            return;
        // A different call means a different station, so its name, locator and exchange must not
        // carry over. While _qsoCall is empty there is nothing to clear.
        if (_qsoCall.Length > 0 && call != _qsoCall)
            NewStation();
        // Recorded before the early returns, so a change of station is noticed even during a
        // contest or with no lookup attached.
        _qsoCall = call;
        if (QrzLookup == null)
            return;
        if (ContestOn?.Invoke() == true)
            return;    // no lookups during a contest
        // Leaving the box again with the same call doesn't repeat the lookup.
        if (call == _lastLookedUp)
            return;
        Status?.Invoke("QRZ: looking up " + call + "…");
        // The panel can be disposed while the lookup is awaited, so the check after the await must
        // stay before any box is touched. A result for a call no longer in the box belongs to an
        // earlier station.
        var info = await QrzLookup(call);
        if (IsDisposed || info == null || call != _qsoCall || call != CallBox.Text.Trim().ToUpperInvariant())
            return;
        // Set only after a successful lookup, so a call that found nothing is tried again on the
        // next Leave or Enter.
        _lastLookedUp = call;
        // Fill only what's empty.
        if (NameBox.TextLength == 0 && info.Name.Length > 0)
            NameBox.Text = info.Name;
        if (LocatorBox.TextLength == 0 && info.Grid.Length > 0)
            LocatorBox.Text = info.Grid;
        // With an empty name, "QRZ: K1ABC — " is trimmed to "QRZ: K1ABC".
        Status?.Invoke(("QRZ: " + info.Call + " — " + info.Name).TrimEnd(' ', '—'));
    }

    /// <summary>Logs whatever is on the line with the mode, band and frequency the fields show, then
    /// empties them for the next contact.</summary>
    internal void Save()
    {
        if (LogQso == null)
        {
            Status?.Invoke("No logbook to write to.");
            return;
        }
        Models.CwLogEntry entry = new(
            CallBox.Text, NameBox.Text, LocatorBox.Text, RstSentBox.Text, RstRcvdBox.Text,
            ExchSentBox.Text, Joined(ExchRcvdBox.Text, ExtraExchange()), CommentBox.Text,
            BandBox.Text, ModeBox.Text, FreqBox.Text, "", null);
        var error = LogQso(entry);
        // On failure the fields stay filled so the entry can be corrected and logged again.
        if (error != null)
        {
            Status?.Invoke(error);
            CallBox.Focus();
            return;
        }
        // A blank mode is reported as DefaultMode, as the info line shows it.
        Status?.Invoke($"Logged {entry.Callsign.Trim().ToUpperInvariant()} as " +
            (entry.Mode.Trim().Length > 0 ? entry.Mode.Trim() : DefaultMode) + ".");
        // Cleared before Logged fires, so handlers of Logged see an empty panel.
        Clear(focus: false);
        Logged?.Invoke();
    }

    /// <summary>Starts a contact with the given call: the previous station's fields are cleared
    /// and the call put in its box.</summary>
    internal void TakeCall(string call)
    {
        NewStation();
        CallBox.Text = call;
        // Recorded so the next Leave with this call doesn't count it as a new station.
        _qsoCall = call.Trim().ToUpperInvariant();
    }

    /// <summary>Follows the window's mode when its default RST changes; what's already set to
    /// either default follows, what's been typed stays.</summary>
    internal void FollowRstDefault()
    {
        string def = Rst.DefaultFor(DefaultMode);
        // This default switches to the second set of reports.
        bool numeric = def == "595";
        foreach (var cb in new[] { RstSentBox, RstRcvdBox })
        {
            // The text is read before the list is cleared, because clearing the items can blank
            // it.
            string v = cb.Text;
            cb.Items.Clear();
            cb.Items.AddRange(numeric
                ? new object[] { "595", "585", "575", "565", "555", "545", "535", "525", "515",
                                 "594", "593", "592", "591", "495", "395" }
                : new object[] { "599", "589", "579", "569", "559", "549", "539", "529", "519",
                                 "479", "459", "439", "429", "339", "229" });
            // A blank value, or one that is a default of either list, takes the new default.
            // Anything else was chosen by hand and stays.
            cb.Text = Rst.IsDefault(v) || v.Trim().Length == 0 ? def : v;
        }
    }

    /// <summary>Between stations: the worked station's name, locator, received exchange, extras and
    /// comment go; the call and the sent exchange stay.</summary>
    internal void NewStation()
    {
        foreach (var t in new[] { NameBox, LocatorBox, ExchRcvdBox, CommentBox })
            t.Clear();
        foreach (var (_, box, _, _) in _extra)
            box.Clear();
        // Only the received report resets. The sent report belongs to this side and stays.
        RstRcvdBox.Text = Rst.DefaultFor(DefaultMode);
        _lastLookedUp = "";          // so its call is looked up again when it's typed
        UpdateInfo();
    }

    /// <summary>Like NewStation, and the call clears too.</summary>
    internal void NewSignal()
    {
        CallBox.Clear();
        _qsoCall = "";
        NewStation();
    }

    /// <summary>Empty the boxes without logging anything. Both RSTs and the mode go back to their
    /// defaults, and the band and frequency are taken from the transceiver again.</summary>
    internal void Clear(bool focus)
    {
        foreach (var t in new[] { CallBox, NameBox, LocatorBox, ExchSentBox, ExchRcvdBox, CommentBox })
            t.Clear();
        foreach (var (_, box, _, _) in _extra)
            box.Clear();
        RstSentBox.Text = RstRcvdBox.Text = Rst.DefaultFor(DefaultMode);
        ModeBox.Text = DefaultMode;          // never what the main window happens to be set to
        // Setting the box and the remembered value to the same "" marks both boxes as untouched.
        // The UpdateInfo below then fills them from the rig.
        FreqBox.Text = _freqAuto = "";
        BandBox.Text = _bandAuto = "";
        _lastLookedUp = "";
        _qsoCall = "";
        // Clear emptied the sent exchange. In a contest it is refilled with the contest's
        // exchange; otherwise it stays empty.
        string? ex = ContestExchange?.Invoke();
        if (!string.IsNullOrEmpty(ex))
            ExchSentBox.Text = ex;
        UpdateInfo();
        if (focus)
            CallBox.Focus();
    }

    /// <summary>Takes band and frequency from the transceiver and shows the mode, band and frequency
    /// that will be logged.</summary>
    internal void UpdateInfo()
    {
        var (band, freq) = BandInfo?.Invoke() ?? ("", "");
        FollowStation(band, freq);
        // For example, mode "CW", band "20m" and frequency "14.025" read "Logs CW  ·  20m  ·
        // 14.025 MHz". Empty band or frequency parts are left out.
        string mode = ModeBox.Text.Trim().Length > 0 ? ModeBox.Text.Trim() : DefaultMode;
        var parts = new List<string> { mode };
        if (BandBox.Text.Trim().Length > 0)
            parts.Add(BandBox.Text.Trim());
        if (FreqBox.Text.Trim().Length > 0)
            parts.Add(FreqBox.Text.Trim() + " MHz");
        InfoLabel.Text = "Logs " + string.Join("  ·  ", parts);
    }

    /// <summary>Band and frequency follow the transceiver only while untouched — the box still shows
    /// the value this method last wrote and doesn't have the focus — so what's been typed or picked
    /// is never overwritten.</summary>
    private void FollowStation(string band, string freq)
    {
        // Add a newly seen rig band to the choice list.
        if (band.Length > 0 && !BandBox.Items.Contains(band))
            BandBox.Items.Add(band);
        // The box counts as untouched while it still equals the value last written here. Once the
        // operator types something else, it stops following until Clear resets both sides to "".
        // The focus check keeps the rig from writing into a box being edited.
        if (FreqBox.Text == _freqAuto && !FreqBox.Focused) FreqBox.Text = _freqAuto = freq;
        if (BandBox.Text == _bandAuto && !BandBox.Focused) BandBox.Text = _bandAuto = band;
    }

    protected override void Dispose(bool disposing)
    {
        // The ToolTip isn't a child control, so disposing the controls doesn't dispose it.
        if (disposing)
            _tips.Dispose();
        base.Dispose(disposing);
    }

    internal static TextBox MakeBox(int top,
        int width = 136, int left = 86, CharacterCasing casing = CharacterCasing.Normal)
        => new()
        {
            Location = new Point(left, top), Width = width, Font = new Font("Arial", 9),
            CharacterCasing = casing
        };
}
