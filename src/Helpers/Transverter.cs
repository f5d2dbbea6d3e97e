using System.Globalization;

namespace ShackAssistant.Helpers;

/// <summary>
/// A transverter (or the QO-100 uplink) between the dial and the rig: the rig works in the IF
/// window <see cref="IfStartHz"/>..<see cref="IfEndHz"/>, and the dial shows and logs that window
/// moved up by the local oscillator, <see cref="UplinkLoHz"/>. <see cref="Off"/> passes every
/// frequency through.
/// </summary>
public sealed record Transverter(bool On, long UplinkLoHz, long IfStartHz, long IfEndHz)
{
    public static readonly Transverter Off = new(false, 0, 0, 0);

    /// <summary>The QO-100 layer: the dial shows the uplink, see <see cref="Qo100"/>.</summary>
    public bool IsQo100 { get; init; }

    /// <summary>The band the dial is in while the transverter applies, empty when not known.</summary>
    public string OutBand { get; set; } = "";

    /// <summary>On, with an IF window to translate; without one nothing is translated.</summary>
    public bool Applies => On && IfEndHz > IfStartHz;

    /// <summary>What is added to the rig's frequency to give the dial's.</summary>
    public long OffsetHz => UplinkLoHz;

    public long IfLowHz => IfStartHz;
    public long IfHighHz => IfEndHz;
    public long OutLowHz => IfStartHz + OffsetHz;
    public long OutHighHz => IfEndHz + OffsetHz;

    /// <summary>The mark beside the frequency box.</summary>
    public string Label => IsQo100 ? "QO-100" : "TRV " + FormatOffsetMhz(OffsetHz);

    /// <summary>The rig's frequency as the dial shows it; 0 (no reading yet) stays 0.</summary>
    public long Displayed(long rigHz) => Applies && rigHz > 0 ? rigHz + OffsetHz : rigHz;

    /// <summary>The dial's frequency as the rig gets it. The band check <paramref name="gate"/>
    /// sees the dial's frequency; while the transverter applies, a frequency outside its window
    /// is refused rather than sent to the rig untranslated.</summary>
    public TrvSend ToRig(long hz, Func<long, bool>? gate)
    {
        if (gate != null && !gate(hz))
            return new TrvSend(false, 0, $"{Mhz(hz)} MHz is outside every band", false);
        if (!Applies) return new TrvSend(true, hz, "", false);
        if (hz < OutLowHz || hz > OutHighHz)
            return new TrvSend(false, 0,
                $"{Mhz(hz)} MHz is outside the {(IsQo100 ? "QO-100" : "transverter")} window {Mhz(OutLowHz)} - {Mhz(OutHighHz)} MHz", false);
        return new TrvSend(true, hz - OffsetHz, "", true);
    }

    /// <summary>The IF window and the window the dial shows, for the settings page.</summary>
    public string WindowLine() =>
        $"{Mhz(IfLowHz)} - {Mhz(IfHighHz)}  \u2192  {Mhz(OutLowHz)} - {Mhz(OutHighHz)}";

    /// <summary>Hz as MHz with kHz resolution: 144300000 gives "144.300".</summary>
    public static string Mhz(long hz) => (hz / 1e6).ToString("0.000", CultureInfo.InvariantCulture);

    /// <summary>Hz as MHz to the hertz, with at least kHz: 144300125 gives "144.300125".</summary>
    public static string MhzExact(long hz) => (hz / 1_000_000m).ToString("0.000###", CultureInfo.InvariantCulture);

    /// <summary>An offset in MHz with its sign where it is negative, as the settings box takes it.</summary>
    public static string FormatOffsetMhz(long hz) => MhzExact(hz);

    /// <summary>An offset typed in MHz, "2256", "-1152.5" or "116,0"; false when it is no number.</summary>
    public static bool TryParseOffsetMhz(string? text, out long hz)
    {
        hz = 0;
        string t = (text ?? "").Trim().Replace(',', '.');
        if (!decimal.TryParse(t, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
                CultureInfo.InvariantCulture, out decimal mhz)) return false;
        hz = (long)decimal.Round(mhz * 1_000_000m);
        return true;
    }
}

/// <summary>What <see cref="Transverter.ToRig"/> decided: whether to send, the rig's frequency,
/// why not, and whether the frequency was translated.</summary>
public readonly record struct TrvSend(bool Send, long RigHz, string Refused, bool Translated);
