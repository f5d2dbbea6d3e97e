/*
 * Receives WSJT-X status, decode and clear events and keeps the band, mode group, own call and
 * instance id from the latest status. Each decode is judged with those values, and Clear and Halt
 * TX are sent with that id. The worked index is built on the first decode after construction or
 * after LogbookChanged. Each shown row keeps the decode, its sender and the parsed message in its
 * Tag, so a double-click can reply or pick without parsing again. Every option change is saved to
 * DecodeAlertSettings at once, and the UDP port is opened through the owner's callback.
 */
using System.Net;
using ShackAssistant.Helpers;
using ShackAssistant.Helpers.Audio.Bleeps;
using ShackAssistant.Helpers.Awards;
using ShackAssistant.Models;

namespace ShackAssistant.Forms;

/// <summary>Tools > Decode Alert: WSJT-X's decodes, each judged by <see cref="DecodeAlertEngine"/>
/// against the logbook (new DXCC, zone, grid, call, wanted...) and coloured by the first rule it
/// fires. A double-click picks the caller into the entry, or answers it in WSJT-X.</summary>
public sealed class DecodeAlertForm : Form
{
    /// <summary>The own calls as the parser takes them.</summary>
    private sealed class CallSet : HashSet<string>, IReadOnlySet<string>
    {
        /// <summary>
        /// Copies the calls into a case-insensitive set, so "w1abc" and "W1ABC" are the same own
        /// call.
        /// </summary>
        public CallSet(IEnumerable<string> calls) : base(calls, StringComparer.OrdinalIgnoreCase) { }
    }

    private readonly AppSettings _settings;
    /// <summary>
    /// Loaded once per window; each toggle below writes its change back at once.
    /// </summary>
    private readonly DecodeAlertSettings _set = DecodeAlertSettings.Load();
    private readonly AwardContext _ctx;
    private readonly Func<List<QsoRecord>> _records;
    private readonly Func<HashSet<string>> _ownCalls;
    private readonly Func<string> _myLocator;
    private readonly Action<string, string> _pick;
    private readonly Func<WsjtxDecode, IPEndPoint, bool> _reply;
    private readonly Func<byte[], bool> _send;
    private readonly Func<int, bool> _setPort;
    private readonly DataGridView _grid;
    private readonly Label _status;
    private readonly NumericUpDown _port;
    private readonly CheckBox _onlyCq, _onlyAlerts;
    /// <summary>
    /// Null until the first decode, and set back to null by LogbookChanged so the next decode
    /// builds it again from the current records.
    /// </summary>
    private DecodeAlertIndex? _index;
    /// <summary>
    /// All empty until the first status arrives; until then Clear and Halt TX go out with an empty
    /// id and decodes are judged with an empty band.
    /// </summary>
    private string _band = "", _group = "", _de = "", _id = "";

    public DecodeAlertForm(AppSettings settings, DxccHelper dxcc, Func<List<QsoRecord>> records, Func<HashSet<string>> ownCalls,
        Func<string> myLocator, Action<string, string> pick, Func<WsjtxDecode, IPEndPoint, bool> reply,
        Func<byte[], bool> send, Func<int, bool> setPort)
    {
        _settings = settings; _ctx = new AwardContext(dxcc); _records = records; _ownCalls = ownCalls;
        _myLocator = myLocator; _pick = pick; _reply = reply; _send = send; _setPort = setPort;
        Text = UITheme.WindowTitle("Decode Alert");
        Icon = UITheme.AppIcon;
        Font = new Font("Arial", 9f);
        Size = new Size(720, 520);
        TopMost = _set.TopMost;

        var bar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 30, WrapContents = false, Padding = new Padding(2) };
        // Clamps the stored port because NumericUpDown throws when Value lies outside
        // Minimum..Maximum: a setting of 0 shows 1, and 70000 shows 65535.
        _port = new NumericUpDown { Minimum = 1, Maximum = 65535, Value = Math.Max(1, Math.Min(65535, settings.WsjtxFollowPort)), Width = 70 };
        // The callback reports whether the port could be opened, and the status line says which.
        _port.ValueChanged += (_, _) => _status.Text = _setPort((int)_port.Value) ? $"Listening on port {_port.Value}" : $"Port {_port.Value} could not be opened";
        _onlyCq = new CheckBox { Text = "Only CQ", AutoSize = true, Checked = _set.OnlyCq };
        _onlyAlerts = new CheckBox { Text = "Only alerts", AutoSize = true, Checked = _set.OnlyAlerts };
        _onlyCq.CheckedChanged += (_, _) => { _set.OnlyCq = _onlyCq.Checked; _set.Save(); };
        _onlyAlerts.CheckedChanged += (_, _) => { _set.OnlyAlerts = _onlyAlerts.Checked; _set.Save(); };
        // Clear empties this list and WSJT-X's band activity; Halt TX stops WSJT-X transmitting.
        var clear = new Button { Text = "Clear", AutoSize = true };
        // The local list is emptied first, then WSJT-X is told to clear its own band activity.
        clear.Click += (_, _) => { OnClear(); _send(Wsjtx.BuildClear(_id, 0)); };
        var halt = new Button { Text = "Halt TX", AutoSize = true };
        halt.Click += (_, _) => _send(Wsjtx.BuildHaltTx(_id, false));
        _status = new Label { AutoSize = true, Margin = new Padding(8, 7, 0, 0), Text = "Waiting for WSJT-X..." };
        bar.Controls.AddRange(new Control[] { new Label { Text = "UDP port:", AutoSize = true, Margin = new Padding(3, 7, 0, 0) }, _port, _onlyCq, _onlyAlerts, clear, halt, _status });

        _grid = new DataGridView
        {
            Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, RowHeadersVisible = false,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
        };
        foreach (var c in new[] { "UTC", "dB", "DT", "DF", "Message", "Country", "Alert" }) _grid.Columns.Add(c, c);
        _grid.Columns["Message"].FillWeight = 220;
        _grid.Columns["Alert"].FillWeight = 160;
        // Names in the settings that match no column are skipped rather than throwing.
        foreach (var hidden in _set.HiddenColumns) if (_grid.Columns.Contains(hidden)) _grid.Columns[hidden].Visible = false;
        // RowIndex is -1 for the header row, which carries no decode.
        _grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) Answer(_grid.Rows[e.RowIndex]); };

        Controls.Add(_grid);
        Controls.Add(bar);
        UITheme.Apply(this);
    }

    /// <summary>WSJT-X's status: band and mode of the decodes, and who we are.</summary>
    public void OnStatus(WsjtxStatus s)
    {
        string band = BleepsFrequencies.BandOf(s.Frequency);
        // Only a real change of band clears the list. The first status has _band empty, so going
        // from "" to "20m" clears nothing, while a later "20m" to "40m" does when
        // ClearOnBandChange is set.
        if (band != _band && _band.Length > 0 && _set.ClearOnBandChange) OnClear();
        _band = band;
        _group = ModeGroups.Of(s.Mode);
        _de = s.De;
        _id = s.Id;
        _status.Text = $"{s.Id}: {s.De} on {band} {s.Mode}";
    }

    /// <summary>A decode: judged, then shown unless the filters hide it. Returns its verdict.</summary>
    public DecodeVerdict? OnDecode(WsjtxDecode d, IPEndPoint from)
    {
        // An empty message gives no verdict and no row.
        if (d.Message.Length == 0) return null;
        // The own calls are read again on every decode, so changes in Settings apply to the very
        // next one.
        var own = new CallSet(_ownCalls());
        var info = DecodeMessage.Parse(d.Message, own);
        // Source ids that ConfirmSources.ById does not know are dropped before the index is built.
        _index ??= new DecodeAlertIndex(_records(), _ctx, _set.Sources.Select(ConfirmSources.ById).Where(x => x != null).ToList());
        // A continent set in the options wins. Otherwise it comes from a lookup of WSJT-X's DE
        // call, or of any own call when no status has been seen. When the lookup finds nothing it
        // is empty.
        string myContinent = _set.Continent.Length > 0 ? _set.Continent
            : (_ctx.Lookup(_de.Length > 0 ? _de : own.FirstOrDefault() ?? "")?.Continent ?? "").ToUpperInvariant();
        // The verdict is worked out before the filters, so the caller gets it even for a decode
        // that is not shown.
        var verdict = DecodeAlertEngine.Evaluate(info, _band, _group, _index, _ctx, _set, myContinent);
        // Only CQ still shows messages addressed to one of the own calls.
        if (_onlyCq.Checked && info.Kind != DecodeKind.Cq && !info.ToMe) return verdict;
        if (_onlyAlerts.Checked && verdict.Matched.Count == 0) return verdict;

        // Shown as HHMMSS: 45,296,000 ms gives 12 h 34 min 56 s, shown as "123456".
        var t = TimeSpan.FromMilliseconds(d.TimeMs);
        // New rows go to the top when NewestOnTop is set, otherwise to the end.
        int at = _set.NewestOnTop ? 0 : _grid.Rows.Count;
        _grid.Rows.Insert(at, $"{t.Hours:00}{t.Minutes:00}{t.Seconds:00}", d.Snr, d.Dt.ToString("0.0"), d.Df, d.Message,
            verdict.Country ?? "", string.Join(", ", verdict.Matched.Select(r => r.Name)));
        var row = _grid.Rows[at];
        row.Tag = (d, from, info);
        // Only the first matched rule colours the row; the others are only named in the Alert
        // column.
        if (verdict.Matched.FirstOrDefault() is { } rule)
        {
            row.DefaultCellStyle.ForeColor = Colour(rule.Fore, Color.Black);
            row.DefaultCellStyle.BackColor = Colour(rule.Back, Color.White);
            var style = (rule.Bold ? FontStyle.Bold : FontStyle.Regular) | (rule.Strike ? FontStyle.Strikeout : FontStyle.Regular);
            // A new font is made only when bold or strikeout is asked for; plain rows keep the
            // grid's font.
            if (style != FontStyle.Regular) row.DefaultCellStyle.Font = new Font(_grid.Font, style);
        }
        while (_grid.Rows.Count > _set.MaxRows) _grid.Rows.RemoveAt(_set.NewestOnTop ? _grid.Rows.Count - 1 : 0);
        return verdict;
    }

    private static Color Colour(string hex, Color fallback)
    {
        // Any text that FromHtml rejects gives the fallback colour instead of an exception.
        try { return ColorTranslator.FromHtml(hex); } catch (Exception) { return fallback; }
    }

    /// <summary>A double-clicked decode: answered in WSJT-X, or its caller picked into the entry.</summary>
    private void Answer(DataGridViewRow row)
    {
        // Rows without a parsed call (and any row without this Tag) do nothing.
        if (row.Tag is not (WsjtxDecode d, IPEndPoint from, DecodeInfo info) || info.Call == null) return;
        // A reply is tried first when enabled; the caller is picked into the entry only when
        // replies are off or the reply callback returns false.
        if (_set.ReplyOnDoubleClick && _reply(d, from)) return;
        _pick(info.Call, info.Grid);
    }

    /// <summary>WSJT-X cleared its band activity.</summary>
    public void OnClear() => _grid.Rows.Clear();

    /// <summary>Another WSJT-X also sends to this port; only the kept one is shown.</summary>
    public void OtherWsjtx(string other, int port) =>
        _status.Text = $"'{other}' also sends to port {port} and is left out - give each WSJT-X its own port";

    /// <summary>The logbook changed: the worked index is built again with the next decode.</summary>
    public void LogbookChanged() => _index = null;

    /// <summary>The WSJT-X instances in Settings changed: the port box follows the follow port.</summary>
    public void RefreshInstances()
    {
        int p = _settings.WsjtxFollowPort;
        // Only a valid port that differs from the box is taken; setting Value fires ValueChanged,
        // which opens that port through the callback.
        if (p >= 1 && p <= 65535 && _port.Value != p) _port.Value = p;
    }
}
