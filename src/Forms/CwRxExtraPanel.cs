/*
 * Shows two views over sources owned elsewhere: a checkbox list of CwLanes snapshots, and a list
 * of CwHeard entries no older than MaxAge, each annotated from a cached logbook lookup. RefreshNow
 * rebuilds both. The owner calls it, and so do the two filter check boxes. What the user does
 * leaves as events for the owner to act on. The _filling flag marks changes made by code, so their
 * change handlers raise no events.
 */
using System.Drawing;
using System.Windows.Forms;
using ShackAssistant.Helpers.Audio;

namespace ShackAssistant.Forms;

/// <summary>
/// The RX-extra sidebar beside the CW text: on top the parallel decoder lanes (narrow, wide, low
/// and high squelch...) with what each reads, below the callsigns heard, with what the logbook says
/// of them. A click on a heard call tunes to it, a double click takes it into the quick log; a
/// lane's menu turns it off or copies its filter and squelch to the main decoder.
/// </summary>
public sealed class CwRxExtraPanel : UserControl
{
    private readonly CwHeard _heard;
    private readonly SplitContainer _split = new() { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal };
    private readonly ListView _lanes = new() { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, CheckBoxes = true, HeaderStyle = ColumnHeaderStyle.None };
    private readonly ListView _calls = new() { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, MultiSelect = false };
    private readonly CheckBox _confirmed = new() { Text = "Confirmed only", AutoSize = true };
    private readonly CheckBox _callsOnly = new() { Text = "Calls only", AutoSize = true };
    /// <summary>
    /// Logbook answers are cached per call, with case ignored. A null answer is cached too, so a
    /// call the lookup knows nothing of is not asked again until ForgetStatus.
    /// </summary>
    private readonly Dictionary<string, CwHeardStatus?> _status = new(StringComparer.OrdinalIgnoreCase);
    private CwLanes? _laneSource;
    /// <summary>
    /// True while code sets the check boxes and lane items; every handler checks it, so those
    /// changes are not mistaken for user actions.
    /// </summary>
    private bool _filling;

    public CwRxExtraPanel(CwHeard heard)
    {
        _heard = heard;
        _lanes.Columns.Add("Lane", 90);
        _lanes.Columns.Add("Text", 600);
        foreach (var (name, width) in new[] { ("Call", 80), ("Hz", 50), ("WPM", 40), ("Age", 50), ("Country", 110), ("", 60) })
            _calls.Columns.Add(name, width);
        var bar = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = false };
        bar.Controls.Add(_confirmed);
        bar.Controls.Add(_callsOnly);
        _split.Panel1.Controls.Add(_lanes);
        _split.Panel2.Controls.Add(_calls);
        _split.Panel2.Controls.Add(bar);
        Controls.Add(_split);

        // A user toggle is reported to the owner and takes effect at once by rebuilding both
        // lists.
        _confirmed.CheckedChanged += (_, _) => { if (!_filling) { ConfirmedOnlyChanged?.Invoke(_confirmed.Checked); RefreshNow(); } };
        _callsOnly.CheckedChanged += (_, _) => { if (!_filling) { CallsOnlyChanged?.Invoke(_callsOnly.Checked); RefreshNow(); } };
        _split.SplitterMoved += (_, _) => SplitMoved?.Invoke();
        _lanes.ItemChecked += (_, e) =>
        {
            // The Tag holds the lane that RefreshNow set; items without one are ignored.
            if (!_filling && e.Item.Tag is CwLanes.Lane lane) LaneToggled?.Invoke(lane.Kind, e.Item.Checked);
        };
        var laneMenu = new ContextMenuStrip();
        laneMenu.Items.Add("Use this lane's settings", null, (_, _) =>
        {
            // Acts on the selected lane, or does nothing when no row is selected.
            if (_lanes.SelectedItems.Count > 0 && _lanes.SelectedItems[0].Tag is CwLanes.Lane lane) UseSettings?.Invoke(lane);
        });
        _lanes.ContextMenuStrip = laneMenu;
        // A single click tunes to the entry's tone, and a click off the rows finds no entry and
        // does nothing.
        _calls.MouseClick += (_, e) => { if (Picked(e.Location) is { } h) TuneTo?.Invoke(h.Hz); };
        _calls.MouseDoubleClick += (_, e) => { if (Picked(e.Location) is { } h) CallPicked?.Invoke(h.Call); };
    }

    public event Action<string>? CallPicked;
    public event Action<double>? TuneTo;
    public event Action<CwLanes.Kind, bool>? LaneToggled;
    public event Action<CwLanes.Lane>? UseSettings;
    public event Action<bool>? ConfirmedOnlyChanged;
    public event Action<bool>? CallsOnlyChanged;
    public event Action? SplitMoved;

    /// <summary>What the logbook says of a call; asked once a call until ForgetStatus.</summary>
    public Func<string, CwHeardStatus?>? Status { get; set; }
    public TimeSpan MaxAge { get; set; } = TimeSpan.FromMinutes(30);
    /// <summary>
    /// Setting a new source rebuilds both lists immediately.
    /// </summary>
    public CwLanes? Lanes { get => _laneSource; set { _laneSource = value; RefreshNow(); } }

    public bool ConfirmedOnly
    {
        get => _confirmed.Checked;
        // Sets the box without raising ConfirmedOnlyChanged and without refreshing the lists.
        set { _filling = true; _confirmed.Checked = value; _filling = false; }
    }

    public bool CallsOnly
    {
        get => _callsOnly.Checked;
        set { _filling = true; _callsOnly.Checked = value; _filling = false; }
    }

    /// <summary>The height the lanes want: one row each and the header.</summary>
    public int LanesHeight => (_laneSource?.Snapshot().Count ?? 6) * (Font.Height + 6) + 8;

    /// <summary>The split between lanes and calls, in 96-dpi units.</summary>
    public int SplitLogical
    {
        // Converts device pixels to 96-dpi units, so 300 px at 144 dpi reads as 200.
        get => (int)Math.Round(_split.SplitterDistance * 96d / DpiUnits.DeviceDpi);
        // Applies only when the container's height exceeds the value plus Panel2's minimum. The
        // distance is scaled to device pixels and kept at least Panel1's minimum.
        set { if (_split.Height > value + _split.Panel2MinSize) _split.SplitterDistance = Math.Max(_split.Panel1MinSize, LogicalToDeviceUnits(value)); }
    }

    /// <summary>The logbook changed: every call is looked up afresh.</summary>
    public void ForgetStatus() => _status.Clear();

    /// <summary>
    /// Returns the heard entry under a point, or null when the point is off the rows.
    /// </summary>
    private CwHeard.Entry? Picked(Point p) => _calls.GetItemAt(p.X, p.Y)?.Tag as CwHeard.Entry;

    /// <summary>
    /// Lane rows are updated in place: surplus rows are removed from the end, missing rows are
    /// appended, and every row is rewritten, so existing rows keep their selection. The calls list
    /// is cleared and rebuilt each time. The finally block drops _filling even if a logbook lookup
    /// throws.
    /// </summary>
    public void RefreshNow()
    {
        _filling = true;
        try
        {
            _lanes.BeginUpdate();
            var lanes = _laneSource?.Snapshot() ?? [];
            while (_lanes.Items.Count > lanes.Count) _lanes.Items.RemoveAt(_lanes.Items.Count - 1);
            for (int i = 0; i < lanes.Count; i++)
            {
                var lane = lanes[i];
                // Only the last 120 characters of a lane's text are shown.
                string text = lane.Text.Length > 120 ? lane.Text[^120..] : lane.Text;
                // With Calls only, just the words CwCallsign.LooksReal accepts are kept, joined
                // with single spaces.
                if (CallsOnly) text = string.Join(" ", text.Split(' ').Where(Helpers.CwCallsign.LooksReal));
                if (i >= _lanes.Items.Count) _lanes.Items.Add(new ListViewItem([lane.Name, text]));
                var item = _lanes.Items[i];
                item.Tag = lane;
                item.Text = lane.Name;
                item.SubItems[1].Text = text;
                // Setting Checked raises ItemChecked; _filling keeps that from being reported as a
                // user toggle.
                item.Checked = lane.On;
            }
            _lanes.EndUpdate();

            _calls.BeginUpdate();
            _calls.Items.Clear();
            // Entries older than MaxAge are not returned, and with Confirmed only set, unconfirmed
            // ones are skipped too.
            foreach (var e in _heard.Entries(MaxAge).Where(e => !ConfirmedOnly || e.Confirmed))
            {
                // Each call is looked up once and the answer cached, including a null answer.
                if (!_status.TryGetValue(e.Call, out var st)) _status[e.Call] = st = Status?.Invoke(e.Call);
                // The first matching flag wins, so a dupe reads "dupe" even when it is also a new
                // entity. A call with no logbook answer gets an empty note.
                string note = st is null ? "" : st.Dupe ? "dupe" : st.NewDxcc ? "new one" : st.WorkedBand ? "worked" : st.Worked ? "other band" : "new call";
                var item = new ListViewItem([e.Call, e.Hz.ToString("0"), e.Wpm.ToString("0"),
                    Age(DateTime.UtcNow - e.Last), st?.Country ?? "", note]) { Tag = e };
                // The colour is tested in a different order from the note. A dupe that is also a
                // new entity is painted red while its note says "dupe", and a dupe or a call
                // worked on this band is painted grey.
                if (st is { NewDxcc: true }) item.ForeColor = Color.Red;
                else if (st is { Dupe: true } or { WorkedBand: true }) item.ForeColor = Color.Gray;
                _calls.Items.Add(item);
            }
            _calls.EndUpdate();
        }
        finally { _filling = false; }
    }

    /// <summary>
    /// Under a minute shows seconds, otherwise whole minutes, both truncated: 59.9 s gives "59 s"
    /// and 125 s gives "2 min".
    /// </summary>
    private static string Age(TimeSpan t) => t.TotalMinutes >= 1 ? $"{(int)t.TotalMinutes} min" : $"{(int)t.TotalSeconds} s";
}
