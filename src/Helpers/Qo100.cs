using System.Globalization;
using ShackAssistant.Models;

namespace ShackAssistant.Helpers;

/// <summary>
/// QO-100 narrowband transponder constants & helpers.
/// Transponder: 2400.000–2400.500 MHz uplink, 10489.500–10490.000 MHz downlink
/// (downlink = uplink + 8089.5 MHz).
/// A QSO via QO-100 is logged as uplink frequency + ADIF PROP_MODE=SAT + SAT_NAME=QO-100.
/// </summary>
internal static class Qo100
{
    internal const string Name = "QO-100"; // SAT_NAME
    internal const long UplinkLowHz = 2_400_000_000;  // 2400.000 MHz
    internal const long UplinkHighHz = 2_400_500_000; // 2400.500 MHz
    internal const long ToDownlinkHz = 8_089_500_000; // downlink = uplink + this
    internal const string BandRx = "3cm"; // band of the downlink

    /// The 500 kHz transponder window on the downlink.
    internal static long DownlinkLowHz => UplinkLowHz + ToDownlinkHz;  // 10489.500 MHz
    /// <summary>
    /// Inclusive upper edge: 2400.500 + 8089.5 = 10490.000 MHz.
    /// </summary>
    internal static long DownlinkHighHz => UplinkHighHz + ToDownlinkHz; // 10490.000 MHz
    /// <summary>
    /// 2400.500 − 2400.000 MHz = 500 kHz, which also sets the IF end in For.
    /// </summary>
    internal static long WidthHz => UplinkHighHz - UplinkLowHz; // 500 kHz

    /// Downlink for an uplink (QO-100 translation).
    internal static long DownlinkFor(long uplinkHz) => uplinkHz + ToDownlinkHz;

    /// Uplink for a downlink (reverse).
    internal static long UplinkFor(long downlinkHz) => downlinkHz - ToDownlinkHz;

    /// <summary>
    /// On the QO-100 layer: if the spot's frequency is a DOWNLINK value, convert it to the uplink
    /// for tuning. uplink = downlink − 8089.5 MHz. Only on the QO-100 layer, only within the
    /// downlink window — otherwise it is the spot's own frequency, unchanged.
    /// </summary>
    internal static long SpotToUplink(long spotHz, Transverter layer)
    {
        // Pass-through unless the layer is a QO-100 layer that applies, so other transverter
        // layers keep their own conversion of the spot.
        if (layer == null || !layer.IsQo100 || !layer.Applies) return spotHz;
        // Inclusive window check on the downlink: 10489.500–10490.000 MHz. A spot of 10489.750 MHz
        // maps to 2400.250 MHz; a 10489.400 MHz spot is returned as is.
        if (spotHz < DownlinkLowHz || spotHz > DownlinkHighHz) return spotHz;
        return UplinkFor(spotHz);
    }

    /// <summary>
    /// Completes a QSO record made on the QO-100 layer: the logged frequency is the UPLINK,
    /// FREQ_RX/BAND_RX are set to the matching downlink. PROP_MODE/SAT_NAME are written only
    /// when the uplink lies within the transponder.
    /// </summary>
    internal static bool StampLog(QsoRecord rec, Transverter layer)
    {
        if (layer == null || !layer.Applies || !layer.IsQo100) return false;
        // Both "2400.25" and "2400,25" are accepted; an empty or null frequency fails the parse
        // and nothing is stamped.
        var ds = (rec.Frequency ?? "").Trim().Replace(',', '.');
        if (!decimal.TryParse(ds, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture,
                out var uplinkMhz)) return false;
        // Zero or negative uplinks are rejected before any RX field is written.
        if (uplinkMhz <= 0) return false;
        // computation in exact decimal MHz
        var downlinkMhz = uplinkMhz + ToDownlinkHz / 1_000_000m;
        rec.FrequencyRx = downlinkMhz.ToString(CultureInfo.InvariantCulture);
        rec.BandRx = BandRx;

        // PROP_MODE=SAT + SAT_NAME=QO-100 only when the uplink is within the transponder.
        if (!InTransponder((long)decimal.Round(uplinkMhz * 1_000_000m)))
            return false;

        rec.Propagation = "SAT";
        rec.Satellite = Name;
        return true;
    }

    /// <summary>
    /// Uplink in the transponder (inclusive bounds).
    /// </summary>
    internal static bool InTransponder(long uplinkHz) =>
        uplinkHz >= UplinkLowHz && uplinkHz <= UplinkHighHz;

    /// <summary>
    /// Convenience constructor of a QO-100 layer.
    /// ifStartHz = IF value of the SDR at the lower edge of the 500 kHz transponder;
    /// without it the layer has no conversion.
    /// </summary>
    internal static Transverter For(bool on, long ifStartHz) =>
        ifStartHz > 0
            ? new Transverter(on,
                UplinkLoHz: UplinkLowHz - ifStartHz,
                IfStartHz: ifStartHz,
                IfEndHz: ifStartHz + WidthHz) { IsQo100 = true } // +500 kHz
            : new Transverter(on, UplinkLoHz: 0, IfStartHz: 0, IfEndHz: 0) { IsQo100 = true };
}
