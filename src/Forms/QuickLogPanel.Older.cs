using ShackAssistant.Helpers;
using ShackAssistant.Models;

namespace ShackAssistant.Forms;

/// <summary>
/// A keyboard-driven pane for logging as you go. Type the callsign and press Enter, and
/// the QRZ name and locator turn up in the fields below. Log QSO writes the contact to the
/// logbook and clears the pane for the next one. Frequency and band follow the radio.
/// </summary>
internal sealed class QuickLogPanel : UserControl
{
  /// <summary>Looks a callsign up on QRZ; null result when nothing was found.</summary>
  internal Func<string, Task<QrzInfo?>>? QrzLookup;

  /// <summary>
  /// Writes the contact to the logbook; null on success, the error message otherwise.
  /// </summary>
  internal Func<CwLogEntry, string?>? LogQso;

  /// <summary>Current band and frequency (MHz), from the attached radio.</summary>
  internal Func<(string Band, string Frequency)>? BandInfo;

  /// <summary>Reports a lookup result or problem to the form's status bar.</summary>
  internal Action<string>? Status;

  /// <summary>Raised after a successful Log QSO, so the form can hand focus back to the CW keyer.</summary>
  internal Action? Logged;

  /// <summary>
  /// What the exchange field is set to for the contest running in the CW keyer — its
  /// serial number for the next contact; null when none is running.
  /// </summary>
  internal Func<string?>? ContestExchange;

  /// <summary>
  /// True while a contest is running: the name and locator rows are hidden and the
  /// fields below them move up, and the comment is hidden.
  /// </summary>
  internal Func<bool>? ContestOn;

  /// <summary>
  /// The sections already worked in the running contest, for the per-contact Section
  /// field's suggestions; null or empty when none is running.
  /// </summary>
  internal Func<IReadOnlyList<string>>? SectionValues;

  /// <summary>Raised when the call, an exchange or a contest field changes.</summary>
  internal Action? EntryChanged;

  internal readonly TextBox CallBox;
  internal readonly TextBox NameBox, LocatorBox, ExchSentBox, ExchRcvdBox, CommentBox, FreqBox;
  internal readonly ComboBox RstSentBox, RstRcvdBox, BandBox, ModeBox;
  internal readonly Button LogButton, ClearButton;
  internal readonly Label InfoLabel;
  private readonly Label _commentLabel;

  /// <summary>
  /// The contest's own exchange fields, each keyed by its label text without the colon.
  /// </summary>
  internal IReadOnlyList<(string Key, TextBox Box)> ContestBoxes =>
    _extra.Select(x => (x.Label.Text.TrimEnd(':'), x.Box)).ToList();

  /// <summary>
  /// The contest's own exchange fields with their labels, keys and the log column each feeds.
  /// </summary>
  internal IReadOnlyList<(Label Label, TextBox Box, string Key, string Feeds)> ExtraBoxes => _extra;

  /// <summary>
  /// What the contest's own exchange fields hold, keyed by the log column they feed, for
  /// those fields that feed one.
  /// </summary>
  internal List<(string Key, string Value)> NamedValues =>
    _extra.Where(x => x.Feeds.Length > 0).Select(x => (x.Feeds, (x.Box.Text ?? "").Trim())).ToList();

  /// <summary>
  /// The contact as it stands: call, sent and received exchange, and the text of each
  /// contest field in order.
  /// </summary>
  internal (string Call, string SentExch, string RcvdExch, List<string> RcvdExtra) CurrentEntry() => (
    CallBox.Text,
    ExchSentBox.Text,
    ExchRcvdBox.Text,
    _extra.Select(x => x.Box.Text).ToList()
  );

  /// <summary>
  /// Scales a design coordinate by how far the Log button has been stretched from its
  /// design size, so added controls line up with the ones already scaled.
  /// </summary>
  private int Sy(int design) => (int)Math.Round(design * (LogButton.Height / (float)LogDesignH));
  /// <summary>
  /// The ratio is read from the Log button's actual size after scaling. For example, at 165 px wide
  /// the ratio is 1.5, and Sx(86) gives 129.
  /// </summary>
  private int Sx(int design) => (int)Math.Round(design * (LogButton.Width / (float)LogDesignW));

  /// <summary>
  /// The Log button's design size, which is also the height of a row.
  /// </summary>
  private const int LogDesignW = 110;
  private const int LogDesignH = 28;

  /// <summary>The scrolling column the fields sit in.</summary>
  private Panel _box = null!;

  internal string DefaultMode = "CW";
  private readonly List<(Control Control, int TopDesign)> _tail = [],
    _nameRows = [],
    _middle = [];
  private readonly List<(Label Label, TextBox Box, string Key, string Feeds)> _extra = [];
  private readonly ToolTip _tips = new();
  private string _qsoCall = "",
    _lastLookedUp = "",
    // the frequency and band the rig last supplied, so a manual entry over them is
    // kept — while one that still shows its auto value, or is empty, is refollowed
    _freqAuto = "",
    _bandAuto = "";
  public QuickLogPanel()
  {
    Label Lb(string text, int top) =>
      new()
      {
        Text = text,
        Location = new(8, top + 4),
        Width = 74,
        Height = 16,
        AutoSize = false,
        Font = new("Arial", 9),
        TextAlign = ContentAlignment.MiddleLeft
      };

    // scaling follows the host; controls added later are scaled by hand through Sx and Sy
    AutoScaleMode = AutoScaleMode.Inherit;

    var column = new Panel { Dock = DockStyle.Fill, AutoScroll = true };
    Controls.Add(column);
    _box = column;

    // the design columns: labels at the left edge, fields beside them
    _lx = 8;
    _fx = 86;
    _fw = 136;
    _rowH = LogDesignH;

    // 22 leaves room above the Call row.
    int top = 22;
    column.Controls.Add(Lb("Call:", top));
    CallBox = MakeBox(top, 136, 86, CharacterCasing.Upper);
    CallBox.Font = new("Arial", 11, FontStyle.Bold);
    // Both Leave and Enter trigger a lookup. The length check and _lastLookedUp keep the second of
    // the two from repeating the lookup.
    CallBox.Leave += (_, _) => Lookup();
    CallBox.KeyDown += (_, e) =>
    {
      if (e.KeyCode != Keys.Enter)
        return;
      // Suppressing the key keeps Enter from reaching the box or the form, and Lookup runs exactly
      // as it would on Leave.
      e.Handled = e.SuppressKeyPress = true;
      Lookup();
    };

    CallBox.TextChanged += (_, _) => EntryChanged?.Invoke();
    column.Controls.Add(CallBox);
    top += 30;

    // name and locator are hidden while a contest runs
    var nameLabel = Lb("Name:", top);
    column.Controls.Add(nameLabel);
    NameBox = MakeBox(top, 136, 86);
    column.Controls.Add(NameBox);
    top += LogDesignH;
    var locLabel = Lb("Locator:", top);
    column.Controls.Add(locLabel);
    LocatorBox = MakeBox(top, 136, 86, CharacterCasing.Upper);
    column.Controls.Add(LocatorBox);
    top += LogDesignH;

    var freqLabel = Lb("Freq:", top);
    column.Controls.Add(freqLabel);
    FreqBox = MakeBox(top, 136, 86);
    column.Controls.Add(FreqBox);
    top += LogDesignH;
    var bandLabel = Lb("Band/Mode:", top);
    column.Controls.Add(bandLabel);
    BandBox = new()
    {
      Location = new(86, top),
      Width = 64,
      Font = new("Arial", 9)
    };
    ModeBox = new()
    {
      Location = new(158, top),
      Width = 64,
      Font = new("Arial", 9),
      Items = { "CW", "SSB", "AM", "FM", "RTTY", "PSK", "FT8", "FT4" },
      Text = DefaultMode
    };
    column.Controls.AddRange([BandBox, ModeBox]);
    top += LogDesignH;

    // sent and received side by side like this so a QSO reads across in one glance
    var rstLabel = Lb("RST s/r:", top);
    column.Controls.Add(rstLabel);
    RstSentBox = new() { Location = new(86, top), Width = 64, Font = new("Arial", 9) };
    RstRcvdBox = new() { Location = new(158, top), Width = 64, Font = new("Arial", 9) };
    foreach (var rst in new[] { RstSentBox, RstRcvdBox })
    {
      rst.Items.AddRange([
        "599",
        "589",
        "579",
        "569",
        "559",
        "549",
        "539",
        "529",
        "519",
        "479",
        "459",
        "439",
        "429",
        "339",
        "229"
      ]);
      rst.Text = "599";
      column.Controls.Add(rst);
    }
    top += LogDesignH;

    var exchLabel = Lb("Exch s/r:", top);
    column.Controls.Add(exchLabel);
    ExchSentBox = MakeBox(top, 64, 86, CharacterCasing.Upper);
    ExchRcvdBox = MakeBox(top, 64, 158, CharacterCasing.Upper);
    ExchSentBox.TextChanged += (_, _) => EntryChanged?.Invoke();
    ExchRcvdBox.TextChanged += (_, _) => EntryChanged?.Invoke();
    column.Controls.AddRange([ExchSentBox, ExchRcvdBox]);
    top += LogDesignH;

    // a label above the comment box rather than beside it
    _extraTop = top;
    _commentLabel = new Label
    {
      Text = "Comment:",
      Location = new(8, top + 4),
      Width = 120,
      Height = 16,
      AutoSize = false,
      Font = new Font("Arial", 9),
      TextAlign = ContentAlignment.MiddleLeft
    };
    column.Controls.Add(_commentLabel);
    // 20 is the label's own 16 px plus a small gap before the box.
    top += 20;
    CommentBox = new()
    {
      Location = new(8, top),
      Width = 212,
      Height = 42,
      Multiline = true,
      Font = new("Arial", 9)
    };
    column.Controls.Add(CommentBox);
    top += 48;

    LogButton = new Button
    {
      Text = "Log QSO",
      Location = new(8, top),
      Width = LogDesignW,
      Height = LogDesignH,
      Font = new("Arial", 9, FontStyle.Bold),
      BackColor = Color.FromArgb(120, 200, 120)
    };
    LogButton.Click += (_, _) => Save();
    column.Controls.Add(LogButton);
    ClearButton = new()
    {
      Text = "Clear",
      Location = new(126, top),
      Width = 90,
      Height = LogDesignH,
      Font = new("Arial", 9)
    };
    ClearButton.Click += (_, _) => Clear(focus: true);
    column.Controls.Add(ClearButton);
    top += 34;
    InfoLabel = new()
    {
      Location = new(8, top),
      Width = 212,
      Height = 16,
      AutoSize = false,
      Font = new("Arial", 8),
      ForeColor = SystemColors.GrayText,
      AutoEllipsis = true
    };
    column.Controls.Add(InfoLabel);

    // The design tops are recorded once here. Every later layout works from them rather than from
    // the current, already scaled positions.
    foreach (Control c in (Control[])[nameLabel, NameBox, locLabel, LocatorBox])
      _nameRows.Add((c, c.Top));
    foreach (
      Control c in (Control[])
      [
        freqLabel,
        FreqBox,
        bandLabel,
        BandBox,
        ModeBox,
        rstLabel,
        RstSentBox,
        RstRcvdBox,
        exchLabel,
        ExchSentBox,
        ExchRcvdBox
      ]
    )
      _middle.Add((c, c.Top));
    foreach (
      Control c in (Control[])
      [
        _commentLabel,
        CommentBox,
        LogButton,
        ClearButton,
        InfoLabel
      ]
    )
      _tail.Add((c, c.Top));

    _tips.Tip(
      CallBox,
      "Callsign to log. Leaving the field or pressing Enter looks it up on QRZ."
    );
    _tips.Tip(
      LogButton,
      "Log this contact with the mode, band and frequency shown above — the date and time are taken the moment you press it."
    );
    _tips.Tip(
      FreqBox,
      "Frequency to log. Follows the rig until you type something of your own; Clear hands it back."
    );
    _tips.Tip(BandBox, "BandBox to log. Follows the rig until you change it; Clear hands it back.");
    _tips.Tip(
      ModeBox,
      "ModeBox to log. The window's own mode unless you say otherwise — never whatever the main window happens to be set to."
    );
    _tips.Tip(ClearButton, "Empty these fields without logging anything.");
  }

  /// <summary>
  /// Design columns and row height for the contest's fields, and the design top where
  /// they start.
  /// </summary>
  private int _lx, _fx, _fw, _rowH, _extraTop;

  internal void SetContestFields(IReadOnlyList<ContestField> fields)
  {
    // Old fields are removed and disposed before the list is cleared. Otherwise they would stay in
    // the column behind the new set.
    foreach (var (label, box, _, _) in _extra)
    {
      _box.Controls.Remove(label);
      _box.Controls.Remove(box);
      label.Dispose();
      box.Dispose();
    }
    _extra.Clear();

    // The head must be laid out first, because the field rows start at _extraTop minus the same
    // lift that LayoutHead applies to the middle rows.
    LayoutHead();
    // The top is kept in design units. Each control is scaled through Sx and Sy only as it is
    // placed, so the rows stay evenly spaced at any scale.
    int top = _extraTop - Lift();
    foreach (var f in fields)
    {
      // A field with a blank label falls back to its key. Any trailing colon is removed before one
      // is added, so the label never ends in two colons and ContestBoxes can strip it back off.
      var label = f.Label.Trim().Length > 0 ? f.Label.Trim() : f.Key;
      var l = new Label
      {
        // design coordinates, scaled to the size the controls actually ended up at
        Text = label.TrimEnd(':') + ":",
        Location = new(Sx(_lx), Sy(top + 4)),
        Width = Sx(_fx - 4 - _lx),
        Height = Sy(16),
        AutoSize = false,
        AutoEllipsis = true,
        Font = new("Arial", 9),
        TextAlign = ContentAlignment.MiddleLeft
      };
      var t = new TextBox
      {
        Location = new(Sx(_fx), Sy(top)),
        Width = Sx(_fw),
        Font = new("Arial", 9),
        CharacterCasing = CharacterCasing.Upper
      };
      t.TextChanged += (_, _) => EntryChanged?.Invoke();
      _box.Controls.Add(l);
      _box.Controls.Add(t);
      _extra.Add((l, t, f.Key, f.Feeds));
      top += _rowH;
    }
    LayoutTail(top);
    // Suggestions are applied only after _extra holds the new boxes, because it works through that
    // list.
    ApplySectionSuggestions();
    EntryChanged?.Invoke();
  }

  /// <summary>
  /// How far the middle of the column is moved up: zero when no contest is on, the
  /// height of the hidden name and locator rows while one is.
  /// </summary>
  private int Lift()
  {
    // With no ContestOn supplied, the pane behaves as if no contest is running.
    if (!(ContestOn?.Invoke() ?? false))
      return 0;

    // The lift is the design distance from the Name row down to the Freq row, which is exactly the
    // two hidden rows. With the constructor's layout, Name sits at 52 and Freq at 108, so the lift
    // is 56, two rows of 28.
    return _middle[0].TopDesign - _nameRows[0].TopDesign;
  }

  /// <summary>Puts each head row back where the design has it, hiding name and locator during a contest.</summary>
  private void LayoutHead()
  {
    var contest = ContestOn?.Invoke() ?? false;
    var lift = Lift();
    foreach (var (c, top) in _nameRows)
    {
      // a label says so about its field, so hiding one has to take its fellow away too
      // rather than leaving a caption floating over the field above
      c.Visible = !contest;
      c.Top = Sy(top);
    }
    foreach (var (c, top) in _middle)
      c.Top = Sy(top - lift);
  }

  /// <summary>
  /// Offers the worked sections as suggestions in a contest's Section field, and turns
  /// suggestions off in every other field.
  /// </summary>
  private void ApplySectionSuggestions()
  {
    var sections = SectionValues?.Invoke();
    foreach (var (_, box, key, _) in _extra)
    {
      // Only a field keyed exactly "Section" gets suggestions. Every other field is reset
      // explicitly, so a box never keeps a stale list from an earlier call.
      if (key != "Section" || sections == null || sections.Count == 0)
      {
        box.AutoCompleteMode = AutoCompleteMode.None;
        box.AutoCompleteSource = AutoCompleteSource.None;
        box.AutoCompleteCustomSource = null;
        continue;
      }

      // A new collection is built on each call, so the suggestions match the sections worked at
      // that moment.
      var source = new AutoCompleteStringCollection();
      foreach (var s in sections)
        source.Add(s);
      box.AutoCompleteCustomSource = source;
      box.AutoCompleteSource = AutoCompleteSource.CustomSource;
      box.AutoCompleteMode = AutoCompleteMode.Suggest; // suggested as typed, never appended
    }
  }

  /// <summary>
  /// Lays the comment, buttons and info line out below the contest's fields, moving them
  /// up over the hidden comment while a contest runs.
  /// </summary>
  private void LayoutTail(int belowExtra)
  {
    var contest = ContestOn?.Invoke() ?? false;

    // the distance from the comment label down to the log button, which a contest leaves out
    int commentDesign = _tail.First(t => t.Control == _commentLabel).TopDesign,
      logDesign = _tail.First(t => t.Control == LogButton).TopDesign - commentDesign,
      below = belowExtra - _extraTop;

    foreach (var (c, top) in _tail)
    {
      // the contest has no use for a comment, so its label goes too
      bool hide = contest && (c == _commentLabel || c == CommentBox);
      c.Visible = !hide;
      // The tail keeps its design offsets, shifted by how far the contest fields ran past
      // _extraTop. In a contest it also moves up by the comment's span so the Log button lands
      // where the comment label was. For example, with a contest and three fields, belowExtra is
      // 220 - 56 + 84 = 248 and below is 28. The Log button then goes to 288 + 28 - 68 = 248,
      // directly under the last field.
      c.Top = Sy(top + below - (contest ? logDesign : 0));
    }
  }

  private static string Joined(string first, string rest)
  {
    first = (first ?? "").Trim();
    rest = (rest ?? "").Trim();
    // Empty parts are dropped, so there is never a leading, trailing or double space. For example,
    // "" and "42" give "42".
    return first.Length == 0 ? rest : rest.Length == 0 ? first : first + " " + rest;
  }

  /// <summary>
  /// The contest's own exchange fields as one value: the non-empty ones in order, joined by spaces.
  /// </summary>
  private string ExtraExchange() => string.Join(" ", _extra.Select(x => x.Box.Text.Trim()).Where(t => t.Length > 0));

  /// <summary>
  /// Looks the callsign in the box up on QRZ and fills in the name and locator. Called
  /// when the call box is left, or Enter pressed, once there are enough characters to
  /// be a callsign.
  /// </summary>
  internal async void Lookup()
  {
    string call = CallBox.Text.Trim().ToUpperInvariant();
    if (call.Length < 3)
      return;
    // A different call from the one in progress means a new station. Its details are cleared
    // before anything is filled in, while the sent exchange and the rig values are kept.
    if (_qsoCall.Length > 0 && call != _qsoCall)
      NewStation();
    // This is set before any early return or await, so a later Lookup on the same call does not
    // clear the fields again.
    _qsoCall = call; // before the awaits, however they turn out

    if (QrzLookup == null)
      return;
    if (ContestOn?.Invoke() ?? false)
      return; // no lookups while a contest runs
    // A repeat lookup is skipped only after an earlier one returned a result. A lookup that found
    // nothing leaves _lastLookedUp unchanged, so the call is tried again on the next Leave or
    // Enter.
    if (call == _lastLookedUp)
      return; // already looked this one up

    Status?.Invoke("QRZ: looking up " + call + "…");
    var info = await QrzLookup(call);
    // The control may have been disposed while the lookup was pending, and its boxes must not be
    // touched after that. A result for a call no longer in the box belongs to an earlier station.
    if (IsDisposed || info == null || call != _qsoCall || call != CallBox.Text.Trim().ToUpperInvariant())
      return;
    _lastLookedUp = call;
    // Only empty boxes are filled, so a name or locator typed during the lookup is kept.
    if (NameBox.TextLength == 0 && info.Name.Length > 0)
      NameBox.Text = info.Name;
    if (LocatorBox.TextLength == 0 && info.Grid.Length > 0)
      LocatorBox.Text = info.Grid;
    // When the name is empty, the trailing " —" is trimmed off, leaving just "QRZ: CALL".
    Status?.Invoke(("QRZ: " + info.Call + " — " + info.Name).TrimEnd([' ', '—']));
  }

  /// <summary>
  /// Hands the contact to the open logbook, then clears the pane for the next one.
  /// </summary>
  internal void Save()
  {
    if (LogQso == null)
    {
      Status?.Invoke("No logbook to write to.");
      return;
    }
    var entry = new CwLogEntry(
      CallBox.Text,
      NameBox.Text,
      LocatorBox.Text,
      RstSentBox.Text,
      RstRcvdBox.Text,
      ExchSentBox.Text,
      Joined(ExchRcvdBox.Text, ExtraExchange()),
      CommentBox.Text,
      BandBox.Text,
      ModeBox.Text,
      FreqBox.Text,
      "",
      null
    );
    string? err = LogQso(entry);
    // On failure the pane keeps everything, so the contact can be corrected and logged again.
    if (err != null)
    {
      Status?.Invoke(err);
      CallBox.Focus();
      return;
    }
    Status?.Invoke(
      "Logged "
        + entry.Callsign.Trim().ToUpperInvariant()
        + " as "
        + (entry.Mode.Trim().Length > 0 ? entry.Mode.Trim() : DefaultMode)
        + "."
    );
    // The pane is cleared before Logged is raised, so the host sees an empty pane with the next
    // serial already in place.
    Clear(false);
    Logged?.Invoke(); // so the host can hand focus back to the keyer
  }

  /// <summary>
  /// Clears everything about one contact — call, name, locator, reports, exchange,
  /// comment and the contest's own fields — and puts the mode back to its default and
  /// the frequency and band back to following the rig.
  /// </summary>
  internal void Clear(bool focus)
  {
    foreach (var t in new[] { CallBox, NameBox, LocatorBox, ExchSentBox, ExchRcvdBox, CommentBox })
      t.Clear();
    foreach (var (_, box, _, _) in _extra)
      box.Clear();
    RstSentBox.Text = "599";
    RstRcvdBox.Text = "599";
    ModeBox.Text = DefaultMode;
    // Resetting both the box and its auto value to empty marks the box as following the rig again.
    // UpdateInfo below then refills it.
    FreqBox.Text = _freqAuto = "";
    BandBox.Text = _bandAuto = "";
    _lastLookedUp = "";
    _qsoCall = "";

    // a running contest's next serial goes back in the sent exchange
    var serial = ContestExchange?.Invoke();
    if (!string.IsNullOrEmpty(serial))
      ExchSentBox.Text = serial;

    // This must come after the auto values are reset, or the boxes would stay empty until the next
    // update.
    UpdateInfo();
    if (focus)
      CallBox.Focus();
  }

  /// <summary>
  /// Clears what belongs to the station just worked — name, locator, received exchange,
  /// comment, the contest's own fields and the received report — keeping the call, the
  /// sent exchange, mode, band and frequency.
  /// </summary>
  internal void NewStation()
  {
    foreach (var t in new[] { NameBox, LocatorBox, ExchRcvdBox, CommentBox })
      t.Clear();
    foreach (var (_, box, _, _) in _extra)
      box.Clear();
    // Only the received report is reset. The sent report belongs to this station's side and stays.
    RstRcvdBox.Text = "599";
    // Without this, working the same call again straight after would skip its lookup.
    _lastLookedUp = ""; // a repeated contact must look up afresh
    UpdateInfo();
  }

  /// <summary>
  /// Clears the call as well as everything <see cref="NewStation"/> clears.
  /// </summary>
  internal void NewSignal()
  {
    CallBox.Clear();
    // This is cleared first so that Lookup treats the next call as the first, rather than
    // comparing it with the old one.
    _qsoCall = "";
    NewStation();
  }

  /// <summary>
  /// Reads the band and frequency the app supplies into the editable boxes, unless the
  /// user has typed their own, and shows mode, band and frequency in the info line.
  /// </summary>
  internal void UpdateInfo()
  {
    var (band, freq) = BandInfo?.Invoke() ?? ("", "");
    FollowStation(band, freq);
    // An empty mode shows as DefaultMode, which matches how Save reports it.
    var mode = ModeBox.Text.Trim().Length > 0 ? ModeBox.Text.Trim() : DefaultMode;
    List<string> parts = [mode];
    if (BandBox.Text.Trim().Length > 0)
      parts.Add(BandBox.Text.Trim());
    if (FreqBox.Text.Trim().Length > 0)
      parts.Add(FreqBox.Text.Trim() + " MHz");
    InfoLabel.Text = "Logs " + string.Join("  ·  ", parts);
  }

  /// <summary>
  /// Updates the editable frequency and band boxes to the rig's latest values, unless
  /// the user has typed their own or the box has focus.
  /// </summary>
  private void FollowStation(string band, string freq)
  {
    // a band the rig reports is added to the list, so it stays selectable
    if (band.Length > 0 && !BandBox.Items.Contains(band))
      BandBox.Items.Add(band);

    // A box whose text still matches the last value the rig supplied has not been edited, so it
    // follows the rig. An edited box keeps its text until Clear resets the auto value. A focused
    // box is skipped so the text is not replaced mid-typing.
    if (FreqBox.Text == _freqAuto && !FreqBox.Focused)
      FreqBox.Text = _freqAuto = freq;

    if (BandBox.Text == _bandAuto && !BandBox.Focused)
      BandBox.Text = _bandAuto = band;
  }

  protected override void Dispose(bool disposing)
  {
    if (disposing)
      _tips.Dispose();
    base.Dispose(disposing);
  }

  internal static TextBox MakeBox(int top, int width = 136, int left = 86, CharacterCasing casing = CharacterCasing.Normal) =>
    new()
    {
      Location = new(left, top),
      Width = width,
      Font = new("Arial", 9),
      CharacterCasing = casing
    };
}
