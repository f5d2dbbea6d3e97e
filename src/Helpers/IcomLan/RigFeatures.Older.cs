/*
 * Holds the capability data for each supported Icom model: settings addresses as byte pairs,
 * input-source labels with their values, mode codes, power scale and feature flags. Known is the
 * table of models and Common is the fallback record. For turns a radio name into a model name
 * through IcomModel.For, then picks the Known entry with exactly that name, or Common when none
 * matches.
 */
using System.Linq;

namespace ShackAssistant.Helpers.IcomLan
{
    /// <summary>What each Icom model offers.</summary>
    public sealed record RigFeatures(
        string              Name,
        byte[]              ModOff,
        byte[]              ModData,
        (string Label, int Val)[] Inputs,     // ordered index → label
        byte[]?             AccLevel,         // null = unsupported
        byte[]?             UsbLevel,
        byte[]?             LanLevel,
        string              LanName,
        bool                IpPlus,
        bool                DataMode,
        int[]               Modes,
        bool                VfoAB,
        bool                MainSub,
        double              PowerFull,
        string              PowerUnit,
        int                 Antennas = 1,
        bool                RxAnt    = false,
        bool                Repeater = false,
        bool                Duplex   = true,
        bool                Tuner    = true)
    {
        /// <summary>
        /// Base mode list shared by the models. Entries with an extra mode call
        /// Append(...).ToArray(), which builds a new array and leaves this one unchanged. IC-7300,
        /// IC-7300MK2 and Common all hold this same array instance, so nothing may write into a
        /// Modes array.
        /// </summary>
        private static readonly int[] HfModes = [00, 01, 02, 03, 04, 05];

        /// <summary>Known rigs, matched by model name.</summary>
        public static readonly RigFeatures[] Known =
        {
            new("IC-7610",    [0x00, 0x91], [0x00, 0x92], [("MIC", 0), ("ACC", 1), ("MIC+ACC", 2), ("USB", 3), ("MIC+USB", 4), ("LAN", 5)],
                [0x00, 0x88], [0x00, 0x89], [0x00, 0x90], "LAN", IpPlus: true, DataMode: true,
                Modes: HfModes.Append(18).ToArray(), VfoAB: false, MainSub: true, 100, "%", Antennas: 2, RxAnt: true, Repeater: true),
            new("IC-7300",    [0x00, 0x66], [0x00, 0x67], [("MIC", 0), ("ACC", 1), ("MIC+ACC", 2), ("USB", 3), ("MIC+USB", 4)],
                [0x00, 0x64], [0x00, 0x65], null, "LAN", IpPlus: true, DataMode: true,
                Modes: HfModes, VfoAB: true, MainSub: false, 100, "%", Repeater: true, Tuner: true),
            new("IC-7300MK2", [0x00, 0x84], [0x00, 0x85], [("MIC", 0), ("ACC", 2), ("MIC+ACC", 4), ("USB", 1), ("MIC+USB", 3), ("LAN", 5)],
                [0x00, 0x82], [0x00, 0x81], [0x00, 0x83], "LAN", IpPlus: true, DataMode: true,
                Modes: HfModes, VfoAB: true, MainSub: false, 100, "%", Repeater: true, Duplex: false),
            new("IC-7760",    [0x01, 0x29], [0x01, 0x30], [("MIC", 0), ("USB", 1), ("LINE-IN", 2), ("ACC", 3), ("MIC+USB", 4),
                              ("MIC+LINE-IN", 5), ("MIC+ACC", 6), ("MIC+USB+ACC", 7), ("MIC+LINE-IN+ACC", 8), ("LAN", 9)],
                [0x01, 0x27], [0x01, 0x25], [0x01, 0x28], "LAN", IpPlus: true, DataMode: true,
                Modes: HfModes.Append(18).ToArray(), VfoAB: false, MainSub: true, 200, "W", Antennas: 4, RxAnt: true, Repeater: true, Duplex: false),
            new("IC-905",     [0x01, 0x26], [0x01, 0x27], [("MIC", 0), ("USB", 1), ("MIC+USB", 2), ("LAN", 3)],
                null, [0x01, 0x24], [0x01, 0x25], "LAN", IpPlus: false, DataMode: true,
                Modes: HfModes.Append(23).ToArray(), VfoAB: true, MainSub: false, 100, "%", Repeater: true, Tuner: false),
            new("IC-705",     [0x01, 0x18], [0x01, 0x19], [("MIC", 0), ("USB", 1), ("MIC+USB", 2), ("WLAN", 3)],
                null, [0x01, 0x16], [0x01, 0x17], "WLAN", IpPlus: false, DataMode: true,
                Modes: HfModes.Append(23).ToArray(), VfoAB: true, MainSub: false, 10, "W", Repeater: true),
            new("IC-9700",    [0x01, 0x15], [0x01, 0x16], [("MIC", 0), ("ACC", 1), ("MIC+ACC", 2), ("USB", 3), ("MIC+USB", 4), ("LAN", 5)],
                [0x01, 0x12], [0x01, 0x13], [0x01, 0x14], "LAN", IpPlus: true, DataMode: true,
                Modes: HfModes.Append(23).ToArray(), VfoAB: true, MainSub: true, 100, "%", Repeater: true),
        };

        /// <summary>
        /// Fallback for unmatched models. Inputs is empty and every level is null. ModOff and
        /// ModData are null despite their non-nullable types, so callers must check for Common, or
        /// for an empty Name, before using them.
        /// </summary>
        public static readonly RigFeatures Common = new(
            Name: "", ModOff: null!, ModData: null!, Inputs: [],
            AccLevel: null, UsbLevel: null, LanLevel: null, LanName: "LAN",
            IpPlus: false, DataMode: false, Modes: HfModes,
            VfoAB: false, MainSub: false, PowerFull: 100, PowerUnit: "%",
            Antennas: 1, RxAnt: false, Repeater: false, Duplex: true, Tuner: true);

        public static RigFeatures For(string radioName)
        {
            // A null name is replaced with "" before it reaches IcomModel.For, so this lookup
            // never receives null.
            var model = IcomModel.For(radioName ?? "").Name;
            // Uses case-sensitive ordinal equality, and the first match wins. For example,
            // "IC-7300MK2" matches only the third entry and not "IC-7300". With no match, every
            // call returns the same shared Common instance.
            return Known.FirstOrDefault(k => k.Name == model) ?? Common;
        }
    }
}
