/*
 * Shows a contest's running score from a tuple that a caller-supplied delegate computes, spread
 * over Score, Multipliers and Rules tabs. The constructor builds the controls and then calls
 * Refresh_, which runs the delegate once and passes its result through FillBands, FillMults and
 * FillRules; a null result blanks every tab. Refresh_ is public, so the owner can call it again
 * whenever the log changes. OnLoad scales and captures the band column widths that StretchBands
 * relies on, then restores the saved window bounds, which OnFormClosing writes back.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using ShackAssistant.Helpers;

namespace ShackAssistant.Forms;

/// <summary>
/// A running score with a breakdown by band and a list of the multipliers worked.
///
/// The number itself is the contest organiser's business — every contest programme
/// computes somewhat differently. This shows how ShackAssistant arrived at it, and the
/// Rules tab names what its arithmetic does not apply.
/// </summary>
public sealed class ScoreForm : Form
{
    /// <summary>
    /// Called on every Refresh_; a null return means there is nothing to score, and every field of
    /// the tuple is then ignored.
    /// </summary>
    readonly Func<(string Contest, string Definition, IReadOnlyList<string> Sections,
                   string SectionType, IReadOnlyList<string> Rules,
                   ContestScore Score)?> _compute;
    /// <summary>
    /// Used here only for the window bounds and the one-time size flag below.
    /// </summary>
    readonly AppSettings _settings;
    readonly ToolTip _tips = new();

    Label _lblContest, _lblScore, _lblSums;
    ListView _bands;
    RichTextBox _mults;
    TextBox _rules;
    /// <summary>
    /// Say switches between these two for normal text and block headings.
    /// </summary>
    Font _multFont, _multBold;
    Label _lblMultHead;
    /// <summary>
    /// Once this flag is stored as true, OnLoad no longer enlarges a saved window to the default
    /// size.
    /// </summary>
    const string SizeSection = "contest", SizeKey = "score_size_v2";
    /// <summary>
    /// Stays empty until OnLoad, so StretchBands does nothing on the Resize events raised while the
    /// form is still being built.
    /// </summary>
    int[] _bandCols = Array.Empty<int>();
    // Green is worked, red is needed.
    static readonly Color WorkedGreen = Color.FromArgb(20, 110, 20);
    static readonly Color NeededRed = Color.FromArgb(190, 30, 30);
    static readonly string nl = Environment.NewLine;

    public ScoreForm(AppSettings settings,
                     Func<(string Contest, string Definition, IReadOnlyList<string> Sections,
                           string SectionType, IReadOnlyList<string> Rules,
                           ContestScore Score)?> compute)
    {
        _settings = settings;
        _compute = compute;
        BuildUi();
        Refresh_();
        UITheme.Apply(this);
    }

    void BuildUi()
    {
        Text = UITheme.WindowTitle("Score");
        Icon = UITheme.AppIcon;
        SuspendLayout();
        AutoScaleDimensions = new SizeF(96f, 96f);
        AutoScaleMode = AutoScaleMode.Dpi;
        ClientSize = new Size(640, 560);
        MinimumSize = new Size(460, 380);
        StartPosition = FormStartPosition.Manual;
        Font = new Font("Arial", 9f);

        var tabs = new TabControl { Dock = DockStyle.Fill };
        var pScore = new TabPage("Score");
        var pMults = new TabPage("Multipliers");
        var pRules = new TabPage("Rules");
        tabs.TabPages.AddRange([pScore, pMults, pRules]);

        // ── score ──
        _lblContest = new Label
        {
            Dock = DockStyle.Top, Height = 22, AutoSize = false, AutoEllipsis = true,
            Padding = new Padding(4, 4, 4, 0), Font = new Font("Arial", 10f, FontStyle.Bold),
        };
        _lblScore = new Label
        {
            Dock = DockStyle.Top, Height = 48, AutoSize = false,
            Font = new Font("Arial", 26f, FontStyle.Bold),
            TextAlign = ContentAlignment.MiddleCenter,
        };
        _lblSums = new Label
        {
            Dock = DockStyle.Top, Height = 22, AutoSize = false,
            TextAlign = ContentAlignment.MiddleCenter, ForeColor = SystemColors.GrayText,
        };
        _bands = Grid();
        _bands.Columns.Add("Band", 90);
        _bands.Columns.Add("QSOs", 70, HorizontalAlignment.Right);
        _bands.Columns.Add("Points", 90, HorizontalAlignment.Right);
        _bands.Columns.Add("Mults", 80, HorizontalAlignment.Right);
        // Four columns at 90/70/90/80 sit left in a 640px window, leaving a dead
        // gutter at the right edge; growing them to the width removes it.
        _bands.Resize += (_, _) => StretchBands();
        // Docking lays out the last added control first, so this order stacks the contest name,
        // the score and the sums from the top and leaves the grid filling what remains.
        pScore.Controls.AddRange([_bands, _lblSums, _lblScore, _lblContest]);

        // ── multipliers: the list of what counts, and which of them are still needed ──
        _lblMultHead = new Label
        {
            Dock = DockStyle.Top, Height = 36, AutoSize = false,
            Padding = new Padding(4, 4, 4, 0), ForeColor = SystemColors.GrayText,
        };
        _multFont = new Font("Arial", 9f);
        _multBold = new Font("Arial", 9f, FontStyle.Bold);
        _mults = new RichTextBox
        {
            Dock = DockStyle.Fill, ReadOnly = true, WordWrap = true,
            BackColor = SystemColors.Window, Font = _multFont, ScrollBars = RichTextBoxScrollBars.Vertical,
        };
        pMults.Controls.AddRange([_mults, _lblMultHead]);

        // ── the rules, as the form understood them ──
        _rules = new TextBox
        {
            Dock = DockStyle.Fill, Multiline = true, ReadOnly = true,
            ScrollBars = ScrollBars.Vertical, BackColor = SystemColors.Window,
        };
        pRules.Controls.Add(_rules);

        var btnClose = new Button { Text = "Close", Width = 80, Height = 26, Top = 4 };
        btnClose.Click += (_, _) => Close();
        // Escape closes the form through this button.
        CancelButton = btnClose;
        var bottom = new Panel { Dock = DockStyle.Bottom, Height = 34 };
        bottom.Controls.Add(btnClose);
        // Keeps the button 8px from the right edge, but never less than 4px from the left in a
        // very narrow panel.
        bottom.Resize += (_, _) => btnClose.Left = Math.Max(4, bottom.ClientSize.Width - btnClose.Width - 8);

        // The bottom panel, added last, docks first, so the tabs fill the space above it.
        Controls.Add(tabs);
        Controls.Add(bottom);

        _tips.Tip(_lblScore, "Points multiplied by multipliers — what the organiser calls the claimed score.");
        _tips.Tip(_bands, "Per band, so you can see where the work still is.");
        _tips.Tip(_mults,
            "Every multiplier in the log, listed per band — a value worked on two bands appears in both lines, because during a contest the question is not whether you have it but whether you still need it HERE.\n\n"
            + "Red is still out there, and that only shows for a contest that ships a list of them.");
        _tips.Tip(_rules, "The category rules this contest states, and anything in its definition that ShackAssistant does not apply. While that last part says anything, the score is incomplete.");
        ResumeLayout(false);
        PerformLayout();
    }

    static ListView Grid() => new()
    {
        Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true,
        GridLines = true, HeaderStyle = ColumnHeaderStyle.Nonclickable,
    };

    public void Refresh_()
    {
        // Runs the computation again on every refresh; nothing is cached between calls.
        var r = _compute();
        if (r is null)
        {
            _lblContest.Text = "No contest logbook is open.";
            _lblScore.Text = "";
            _lblSums.Text = "";
            _bands.Items.Clear();
            _mults.Clear();
            _lblMultHead.Text = "";
            _rules.Text = "";
            return;
        }

        var (name, def, sections, sectionType, rules, s) = r.Value;

        _lblContest.Text = name;
        // The tooltip names the definition file, or says that none is recorded when the string is
        // empty.
        _tips.Tip(_lblContest, def.Length > 0
            ? $"Computed from the definition {def}.\n\nA definition is written by hand and need not implement the organiser's rules exactly. If a total looks wrong, this is the file to check."
            : "No definition file is recorded for this contest.");

        _lblScore.Text = s.Total.ToString("N0");

        // Counts detail entries flagged in each of the three multiplier slots; these counts are
        // not added up here, and the total shown is s.Multipliers as the score reports it.
        var kinds = new[] { s.Detail.Count(d => d.IsMultiplier), s.Detail.Count(d => d.IsMultiplier2), s.Detail.Count(d => d.IsMultiplier3) };
        var kinded = kinds.Count(n => n > 0);
        // With counts [30, 5, 0], two slots are in use and the text reads "30 + 5 = 35" when
        // s.Multipliers is 35; with a single slot in use, only the total is shown.
        var multText = kinded > 1
            ? $"{string.Join(" + ", kinds.Where(n => n > 0))} = {s.Multipliers}"
            : s.Multipliers.ToString();
        _lblSums.Text = $"{s.Qsos} QSOs  ·  {s.Points} points  ·  {multText} multipliers" +
            (s.Dupes > 0 ? $"  ·  {s.Dupes} dupe(s), 0 points" : "");

        FillBands(s);
        // More than one slot in use makes FillMults label each block "Multiplier n".
        FillMults(s, sections, sectionType, kinded > 1);
        FillRules(s, sections, sectionType, rules);
    }

    void FillBands(ContestScore s)
    {
        _bands.BeginUpdate();
        _bands.Items.Clear();
        // Sorts bands by frequency through BandOrder, then by name, so 40m, 20m and 2m come out in
        // that order and unknown bands follow alphabetically.
        foreach (var g in s.Detail.GroupBy(d => d.Qso.Band)
                                  .OrderBy(g => BandOrder(g.Key), Comparer<int>.Default)
                                  .ThenBy(g => g.Key, StringComparer.OrdinalIgnoreCase))
        {
            // An empty band is shown as a dash.
            var item = new ListViewItem(g.Key.Length > 0 ? g.Key : "—");
            item.SubItems.Add(g.Count().ToString());
            item.SubItems.Add(g.Sum(d => d.Points).ToString());
            // An entry flagged in two slots counts twice in this column.
            item.SubItems.Add((g.Count(d => d.IsMultiplier) + g.Count(d => d.IsMultiplier2) + g.Count(d => d.IsMultiplier3)).ToString());
            _bands.Items.Add(item);
        }
        _bands.EndUpdate();
    }

    void FillMults(ContestScore s, IReadOnlyList<string>? sections, string sectionType, bool twoKinds)
    {
        _mults.Clear();

        // ── what was worked, per band — one block for each of the three multiplier
        // slots that has any values. A value is listed once per band.
        var worked = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (int slot = 0; slot < 3; slot++)
        {
            // Takes the value held in this slot for each entry, together with its band; entries
            // whose value is empty are dropped.
            var rows = s.Detail
                .Select(d => (Value: slot == 0 ? d.MultiplierValue :
                                      slot == 1 ? d.Multiplier2Value :
                                                  d.Multiplier3Value, d.Qso.Band))
                .Where(x => x.Value.Length > 0).ToList();
            if (rows.Count == 0) continue;

            foreach (var (v, _) in rows) worked.Add(v);

            // The heading counts distinct values across all bands, so a value worked on two bands
            // counts once here but appears in both band lines below.
            Say((twoKinds ? $"Multiplier {slot + 1} — " : "") +
                $"{rows.Select(x => x.Value).Distinct(StringComparer.OrdinalIgnoreCase).Count()} worked" + nl, SystemColors.ControlText, bold: true);
            // Bands are trimmed and compared without regard to case; a blank band groups under a
            // dash.
            foreach (var g in rows.GroupBy(x => x.Band.Trim().Length > 0 ? x.Band.Trim() : "—",
                                           StringComparer.OrdinalIgnoreCase)
                                  .OrderBy(g => BandOrder(g.Key), Comparer<int>.Default)
                                  .ThenBy(g => g.Key, StringComparer.OrdinalIgnoreCase))
            {
                // Within a band each value is listed once, sorted alphabetically.
                var values = g.Select(x => x.Value).Distinct(StringComparer.OrdinalIgnoreCase)
                              .OrderBy(v => v, StringComparer.OrdinalIgnoreCase).ToList();
                Say($"   {g.Key} ({values.Count})  ", SystemColors.GrayText);
                Say(string.Join(", ", values) + nl, WorkedGreen);
            }
            Say(nl, SystemColors.ControlText);
        }

        // ── what is still needed: only for a contest that ships its list. Worked
        // values are matched against it without regard to case.
        _lblMultHead.Text = "";
        if (sections is { Count: > 0 })
        {
            // A section counts as worked if it appears in any of the three slots; with 80 sections
            // and 75 worked, the header reads "75 of 80 worked, 5 still to go".
            var needed = sections.Where(v => !worked.Contains(v))
                .OrderBy(v => v, StringComparer.OrdinalIgnoreCase).ToList();
            // A blank section type falls back to the word "section".
            var kind = sectionType.Trim().Length > 0 ? sectionType.Trim() : "section";
            _lblMultHead.Text = needed.Count == 0
                ? $"All {sections.Count} of the {kind} list are worked."
                : $"Counted against the {kind} list: {sections.Count - needed.Count} of {sections.Count} worked, {needed.Count} still to go.";
            if (needed.Count > 0)
            {
                Say($"Still to work — {needed.Count}" + nl, SystemColors.ControlText, bold: true);
                Say("   " + string.Join(", ", needed) + nl, NeededRed);
            }
        }

        // Moves the caret back to the start so the box opens scrolled to the top after all the
        // appending.
        _mults.SelectionStart = 0;
        _mults.ScrollToCaret();
    }

    void Say(string text, Color colour, bool bold = false)
    {
        // The caret goes to the end with an empty selection so the colour and font set next apply
        // only to the appended text; setting them after AppendText would not colour it.
        _mults.SelectionStart = _mults.TextLength;
        _mults.SelectionLength = 0;
        _mults.SelectionColor = colour;
        _mults.SelectionFont = bold ? _multBold : _multFont;
        _mults.AppendText(text);
    }

    // Amateur bands in frequency order; a band not in the list sorts after them.
    static int BandOrder(string band)
    {
        string[] known = ["160m", "80m", "60m", "40m", "30m", "20m", "17m", "15m", "12m", "10m", "6m", "4m", "2m", "70cm", "23cm", "13cm"];
        var i = Array.FindIndex(known, b => b.Equals(band, StringComparison.OrdinalIgnoreCase));
        // Any band not in the list gets the list length as its index, so all of them tie after
        // 13cm and are then ordered by the name sort.
        return i >= 0 ? i : known.Length;
    }

    /// <summary>
    /// Spread the band columns over the grid's own width, in proportion to the
    /// widths captured in OnLoad. Does nothing until those widths are captured,
    /// or while the grid is narrower than their sum.
    /// </summary>
    void StretchBands()
    {
        // Does nothing until OnLoad has captured one width for each column.
        if (_bandCols.Length != _bands.Columns.Count || _bandCols.Length == 0) return;
        int sum = _bandCols.Sum();
        // The scrollbar width is reserved so that a vertical scrollbar does not force a horizontal
        // one.
        int avail = _bands.ClientSize.Width - SystemInformation.VerticalScrollBarWidth;
        if (sum <= 0 || avail <= sum) return;
        int placed = 0;
        for (int i = 0; i < _bandCols.Length; i++)
        {
            // The last column takes the remainder to absorb rounding: widths 90/70/90/80 (sum 330)
            // in 660px become 180, 140, 180 and 660 − 500 = 160.
            int w = i == _bandCols.Length - 1
                ? avail - placed
                : (int)Math.Round(_bandCols[i] * (double)avail / sum);
            _bands.Columns[i].Width = w;
            placed += w;
        }
    }

    void FillRules(ContestScore s, IReadOnlyList<string>? sections, string sectionType, IReadOnlyList<string>? rules)
    {
        var text = new System.Text.StringBuilder();
        // The sections line appears only when a list is shipped, using the same fallback word as
        // the Multipliers tab.
        if (sections is { Count: > 0 })
        {
            var kind = sectionType.Trim().Length > 0 ? sectionType.Trim() : "section";
            text.Append($"Counted against the {kind} list ({sections.Count} values).").Append(nl).Append(nl);
        }
        if (rules is { Count: > 0 })
        {
            foreach (var r in rules) text.Append(r).Append(nl);
            text.Append(nl);
        }
        if (s.NotSupported.Count > 0)
        {
            text.Append("NOT APPLIED, so this score is incomplete:").Append(nl);
            foreach (var n in s.NotSupported)
                text.Append("  • ").Append(n).Append(nl);
        }
        // TrimEnd drops the trailing blank lines; if nothing at all was written, the fallback
        // message is shown instead.
        var shown = text.ToString().TrimEnd();
        _rules.Text = shown.Length > 0
            ? shown
            : "Nothing to report: this contest states no category rules, and every rule in its definition was applied.";
        // Anything not applied makes the score incomplete, so it shows in red.
        _rules.ForeColor = s.NotSupported.Count > 0 ? Color.Firebrick : SystemColors.ControlText;
    }

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);

        // Column widths scaled to the device, then captured as the baseline for StretchBands.
        foreach (ColumnHeader c in _bands.Columns) c.Width = this.LogicalToDeviceUnits(c.Width);
        // These device widths become the baseline proportions for StretchBands.
        _bandCols = _bands.Columns.Cast<ColumnHeader>().Select(c => c.Width).ToArray();
        StretchBands();

        // The saved entry carries the bounds together with the DPI they were saved at.
        if (_settings.LoadWindowBounds("ScoreWindow") is { } saved)
        {
            var (b, savedDpi) = saved;
            // Saved at another DPI: scale the size to this one.
            if (savedDpi > 0 && savedDpi != this.DeviceDpi)
            {
                // Bounds saved at 96 DPI and opened at 144 scale by 1.5, so a width of 800 becomes
                // 1200; the position is left unscaled.
                float scale = (float)this.DeviceDpi / savedDpi;
                b = new Rectangle(b.X, b.Y, (int)(b.Width * scale), (int)(b.Height * scale));
            }

            // A window saved before the current default size opens at least that size, once.
            if (!_settings.GetBool(SizeSection, SizeKey, false))
            {
                _settings.Set(SizeSection, SizeKey, true);
                _settings.Save();
                // Converts the default client size to the full window size, including border and
                // title bar.
                var min = SizeFromClientSize(new Size(640, 560));
                b = new Rectangle(b.X, b.Y, Math.Max(b.Width, min.Width), Math.Max(b.Height, min.Height));
            }

            // Keep the window on the screen it was saved on.
            var area = Screen.FromRectangle(b).WorkingArea;
            // The size is capped at the working area but never shrinks below MinimumSize.
            int w = Math.Max(MinimumSize.Width, Math.Min(b.Width, area.Width));
            int h = Math.Max(MinimumSize.Height, Math.Min(b.Height, area.Height));
            // The window is pulled left so its right edge stays 8px inside the area, but never
            // past the left edge: with an area 0–1920, w 700 and a saved X of 1500, x becomes
            // 1212.
            int x = Math.Max(area.Left, Math.Min(b.X, Math.Max(area.Left, area.Right - w - 8)));
            int y = Math.Max(area.Top, Math.Min(b.Y, Math.Max(area.Top, area.Bottom - h - 8)));
            Bounds = new Rectangle(x, y, w, h);
        } else {
            _settings.Set(SizeSection, SizeKey, true);
            _settings.Save();
            // With nothing saved, the window opens 40px in from the top-right corner of its
            // screen.
            var wa = Screen.FromControl(this).WorkingArea;
            Location = new Point(wa.Right - Width - 40, wa.Top + 40);
        }
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Saves the bounds with the current DPI on every close, so the next OnLoad can rescale
        // them.
        _settings.SaveWindowBounds("ScoreWindow", Bounds, this.DeviceDpi);
        _settings.Save();
        base.OnFormClosing(e);
    }
}
