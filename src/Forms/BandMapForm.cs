/*
 * Hosts a BandMapPanel under a one-line toolbar and passes new spots and colour ranges straight
 * through to it. The panel starts with the saved age limit and centre-on-VFO choice, and the
 * toolbar changes both through the panel's setters. The window's bounds come from the settings
 * when it opens and are written back, with the screen's DPI, when it closes.
 */
using ShackAssistant.Helpers;

namespace ShackAssistant.Forms;

/// <summary>The band-map window of the DX cluster: a <see cref="BandMapPanel"/> round the rig's
/// frequency, with the spot age limit, centre-on-VFO and the colour-range editor above it.</summary>
internal sealed class BandMapForm : Form
{
    /// <summary>
    /// These are the age limits offered in the drop-down, in minutes, in the same order as its
    /// entries; 0 means no limit and is shown as "all".
    /// </summary>
    private static readonly int[] Ages = [0, 5, 10, 15, 30, 60, 120];

    private readonly BandMapPanel _panel;
    private readonly AppSettings _settings;

    public BandMapForm(Func<long>? getFrequency, Action<DxSpot> onSpotClicked, Func<DxSpot, Color> spotColor,
        AppSettings settings, List<BandMapColorEntry> colors, Action openColorEditor)
    {
        _settings = settings;
        Text = UITheme.WindowTitle("Band Map");
        Icon = UITheme.AppIcon;
        Font = new Font("Arial", 9f);
        Size = new Size(300, 700);
        MinimumSize = new Size(220, 300);
        // Manual placement lets restored Bounds take effect; with nothing saved, the default size
        // and location stay.
        StartPosition = FormStartPosition.Manual;
        var saved = settings.LoadWindowBounds("BandMapWindow");
        if (saved.HasValue) Bounds = saved.Value.Bounds;

        // When there is no frequency source, the panel gets one that always returns 0.
        _panel = new BandMapPanel(getFrequency ?? (() => 0L), onSpotClicked, spotColor, settings, colors,
            settings.GetInt("bandmap", "spot_age_min", 30), settings.GetBool("bandmap", "center_fix", true))
        { Dock = DockStyle.Fill };

        var bar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 30, WrapContents = false, Padding = new Padding(2) };
        var age = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 80 };
        foreach (int a in Ages) age.Items.Add(a == 0 ? "all" : a + " min");
        // A saved age that is not in the list, say 45, finds no index, so "all" is shown. The
        // handler is attached only after this, so the panel keeps 45 until the user picks an
        // entry.
        int at = Array.IndexOf(Ages, _panel.MaxAgeMin);
        age.SelectedIndex = at >= 0 ? at : 0;
        age.SelectedIndexChanged += (_, _) => _panel.SetMaxAgeMin(Ages[age.SelectedIndex]);
        var centre = new CheckBox { Text = "Centre on VFO", AutoSize = true, Checked = _panel.CenterFix };
        centre.CheckedChanged += (_, _) => _panel.SetCenterFix(centre.Checked);
        var edit = new Button { Text = "Colors…", AutoSize = true };
        edit.Click += (_, _) => openColorEditor();
        bar.Controls.AddRange(new Control[] { new Label { Text = "Age:", AutoSize = true, Margin = new Padding(3, 7, 0, 0) }, age, centre, edit });

        // The fill panel goes in before the top bar. Docking runs from the last added control, so
        // the bar takes its strip first and the panel fills the rest.
        Controls.Add(_panel);
        Controls.Add(bar);
        // Bounds are stored together with the DPI they were taken at, and the whole settings file
        // is saved at once.
        FormClosing += (_, _) => { _settings.SaveWindowBounds("BandMapWindow", Bounds, DeviceDpi); _settings.Save(); };
        UITheme.Apply(this);
    }

    public void UpdateSpots(IEnumerable<DxSpot> spots) => _panel.UpdateSpots(spots);

    public void SetBandColors(List<BandMapColorEntry> colors) => _panel.UpdateColorEntries(colors);
}
