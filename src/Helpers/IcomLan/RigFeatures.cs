/*
 * Describes what each supported radio model can do: command bytes, modulation input choices, level
 * names, supported modes, power scale and optional switches. Radios are looked up by name in a
 * static table, falling back to a generic profile. Receiver preamp and attenuator steps come from
 * RxCaps on each read.
 */
using System.Linq;

namespace ShackAssistant.Helpers.IcomLan;

/// <summary>
/// The table below passes the optional flags by position (Antennas, RxAnt, Repeater, Duplex, Tuner,
/// Transmit, IpPlus1A07), so reordering or inserting parameters here silently reassigns those flags
/// in every entry.
/// </summary>
public sealed record RigFeatures(string Name, byte[] ModOff, byte[] ModData,
    (string Name, int Value)[] Inputs, byte[] AccLevel, byte[] UsbLevel, byte[] LanLevel, string LanName,
    bool IpPlus, bool DataMode, int[] Modes, bool VfoAB, bool MainSub, double PowerFull, string PowerUnit,
    int Antennas = 1, bool RxAnt = false, bool Repeater = false, bool Duplex = true,
    bool Tuner = true, bool Transmit = true, bool IpPlus1A07 = false, RigSetting[] Only = null,
    string AccLevelName = "ACC", string UsbLevelName = "USB",
    (string Name, int Value)[] Roofings = null, string[] ScopeModes = null)
{
    /// <summary>
    /// Entries that pass HfModes directly share this one array instance. Appending with ToArray
    /// gives a separate copy, so changing one radio's Modes then leaves the others alone.
    /// </summary>
    private static readonly int[] HfModes = [0, 1, 2, 3, 4, 5];

    /// <summary>
    /// Example of a positional trace for IC-R8600: after "%" come Antennas 1, then RxAnt, Repeater,
    /// Duplex, Tuner and Transmit all false, then IpPlus1A07 true.
    /// </summary>
    public static readonly RigFeatures[] Known = new[]
    {
        new RigFeatures("IC-7610", [0, 0x91], [0, 0x92], [("MIC", 0x00), ("ACC", 0x01), ("MIC+ACC", 0x02), ("USB", 0x03), ("MIC+USB", 0x04), ("LAN", 0x05)], [0, 0x88], [0, 0x89], [0, 0x90], "LAN", true, true, HfModes.Append(18).ToArray(), false, true, 100, "%", 2, true, true, true, true, true),
        new RigFeatures("IC-7300", [0, 0x66], [0, 0x67], [("MIC", 0x00), ("ACC", 0x01), ("MIC+ACC", 0x02), ("USB", 0x03), ("MIC+USB", 0x04)], [0, 0x64], [0, 0x65], null, "LAN", true, true, HfModes, true, false, 100, "%", 1, false, true, true, true, true),
        new RigFeatures("IC-7300MK2", [0, 0x84], [0, 0x85], [("MIC", 0x00), ("ACC", 0x02), ("MIC+ACC", 0x04), ("USB", 0x01), ("MIC+USB", 0x03), ("LAN", 0x05)], [0, 0x82], [0, 0x81], [0, 0x83], "LAN", true, true, HfModes, true, false, 100, "%", 1, false, true, false),
        new RigFeatures("IC-7760", [1, 0x29], [1, 0x30], [("MIC", 0x00), ("USB", 0x01), ("LINE-IN", 0x02), ("ACC", 0x03), ("MIC+USB", 0x04), ("MIC+LINE-IN", 0x05), ("MIC+ACC", 0x06), ("MIC+USB+ACC", 0x07), ("MIC+LINE-IN+ACC", 0x08), ("LAN", 0x09)], [1, 0x27], [1, 0x25], [1, 0x28], "LAN", true, true, HfModes.Append(18).ToArray(), false, true, 200, "W", 4, true, true, false),
        new RigFeatures("IC-905", [1, 0x26], [1, 0x27], [("MIC", 0x00), ("USB", 0x01), ("MIC+USB", 0x02), ("LAN", 0x03)], null, [1, 0x24], [1, 0x25], "LAN", false, true, HfModes.Append(23).ToArray(), true, false, 100, "%", 1, false, true, true, false, true),
        new RigFeatures("IC-705", [1, 0x18], [1, 0x19], [("MIC", 0x00), ("USB", 0x01), ("MIC+USB", 0x02), ("WLAN", 0x03)], null, [1, 0x16], [1, 0x17], "WLAN", false, true, HfModes.Append(23).ToArray(), true, false, 10, "W", 1, false, true),
        new RigFeatures("IC-9700", [1, 0x15], [1, 0x16], [("MIC", 0x00), ("ACC", 0x01), ("MIC+ACC", 0x02), ("USB", 0x03), ("MIC+USB", 0x04), ("LAN", 0x05)], [1, 0x12], [1, 0x13], [1, 0x14], "LAN", true, true, HfModes.Append(23).ToArray(), true, true, 100, "%", 1, false, true),
        new RigFeatures("IC-R8600", null, null, [], null, null, null, "LAN", true, false, HfModes.Append(6).ToArray(), false, false, 0, "%", 1, false, false, false, false, false, true),
        new RigFeatures("FTDX10", null, null, [("MIC", 0x00), ("DATA", 0x01), ("USB", 0x02)], null, null, null, "LAN", false, true, HfModes.Append(18).ToArray(), true, false, 100, "W", 1, false, false, false, true, true, false,
            Only: [RigSetting.Mode, RigSetting.Data, RigSetting.Vfo, RigSetting.Agc, RigSetting.Nb, RigSetting.Nr, RigSetting.AutoNotch, RigSetting.ManualNotch, RigSetting.AfGain, RigSetting.RfPower, RigSetting.MicGain, RigSetting.ModInput, RigSetting.DataModInput, RigSetting.AccModLevel, RigSetting.UsbModLevel, RigSetting.Split, RigSetting.Tuner, RigSetting.Rit, RigSetting.Xit, RigSetting.RitFreq, RigSetting.Roofing, RigSetting.ScopeFixed],
            AccLevelName: "SSB rear", UsbLevelName: "DATA rear",
            Roofings: [("12 kHz", 1), ("3 kHz", 2), ("500 Hz", 4), ("300 Hz", 5)], ScopeModes: ["CENTER", "CURSOR", "FIX"])
    };

    /// <summary>
    /// The fallback for unmatched names. It has no modulation or level command bytes and only the
    /// base modes, but keeps Duplex, Tuner and Transmit true.
    /// </summary>
    public static readonly RigFeatures Common = new("", null, null, [], null, null, null, "LAN", false, false, HfModes, false, false, 100, "%", 1, false, false, true, true, true);

    /// <summary>The preamp steps and the attenuator steps (as text) of this radio's receiver.</summary>
    public string[] Preamps => RxCaps.For(Name).Preamps;
    /// <summary>
    /// This is rebuilt on every access, with each dB value turned into text by RxCaps.AttText.
    /// </summary>
    public string[] Attenuators => RxCaps.For(Name).AttDb.Select(RxCaps.AttText).ToArray();

    public static RigFeatures For(string radioName)
    {
        // A null name becomes an empty string before IcomModel.For resolves it to a model name.
        var model = IcomModel.For(radioName ?? "").Name;
        // The match is an exact, case-sensitive string comparison against the table names. Any
        // miss returns the shared Common instance.
        return Known.FirstOrDefault(k => k.Name == model) ?? Common;
    }
}
