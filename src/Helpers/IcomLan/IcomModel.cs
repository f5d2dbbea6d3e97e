namespace ShackAssistant.Helpers.IcomLan;

/// <summary>
/// What the LAN protocol needs to know about a radio, in one place: which
/// column of the address book it answers to, how much data its meters send,
/// where its memories start and end, and what its receive block holds.
/// </summary>
public sealed record IcomModel(string Name, byte Address, int AmpMax, int NameLen, int GroupBytes, int[] Groups, RxCaps Caps, int MemFirst = 1, int MemLast = 99, bool BankSelect = false)
{
    /// <summary>
    /// Attenuator steps of 0, 3, 6 … 45 dB, sixteen in all, shared by the radios that offer them.
    /// </summary>
    private static readonly int[] Att3 = Enumerable.Range(0, 16).Select(i => i * 3).ToArray();
    private static readonly string[] TwoPre = { "Off", "P.AMP 1", "P.AMP 2" };

    /// <summary>
    /// Order matters: For returns the first match, so the MK2 entry must stay ahead of IC-7300,
    /// whose digits it also contains.
    /// </summary>
    public static readonly IcomModel[] Known =
    {
        new("IC-7300MK2", 0xB6, 160, 16, 0, [], new RxCaps("", [0, 20], TwoPre)),
        new("IC-7300",    0x94, 160, 10, 0, [], new RxCaps("", [0, 20], TwoPre)),
        new("IC-7610",    0x98, 200, 10, 0, [], new RxCaps("", Att3, TwoPre)),
        new("IC-7760",    0xB2, 200, 10, 0, [], new RxCaps("", Att3, TwoPre)),
        new("IC-9700",    0xA2, 160, 16, 1, [1, 2, 3], new RxCaps("", [0, 10], ["Off", "INT", "EXT", "INT + EXT"])),
        new("IC-705",     0xA4, 160, 16, 2, Enumerable.Range(0, 100).ToArray(), new RxCaps("", [0, 20], TwoPre), MemFirst: 0, BankSelect: true),
        new("IC-905",     0xAC, 160, 16, 2, Enumerable.Range(0, 100).ToArray(), new RxCaps("", [0, 10], ["Off", "P.AMP"]), MemFirst: 0, BankSelect: true),
    };

    /// <summary>The <see cref="IcomModel"/> used when no known radio matches.</summary>
    public static readonly IcomModel Unknown = new("", 0, 160, 10, 0, [], new RxCaps("", [0, 20], TwoPre));


    /// <summary>
    /// Which column of the address book answers for this radio, by the saved Hamlib name.
    ///
    /// <see cref="Unknown"/> when nothing matches.
    /// </summary>
    public static IcomModel For(string? radioName)
    {
        // Dashes and spaces go and case is folded, so "ic-7300 mk2", "IC7300MK2" and "IC 7300" all
        // compare alike.
        string name = (radioName ?? "").Replace("-", "").Replace(" ", "").ToUpperInvariant();
        foreach (IcomModel m in Known)
        {
            string k = m.Name.Replace("-", "").ToUpperInvariant();
            // The "IC" prefix is dropped and the rest matched anywhere in the name; the MK2 is
            // matched on "7300MK" so a name without the trailing 2 still finds it.
            if (k == "IC7300MK2" ? name.Contains("7300MK") : name.Contains(k[2..]))
                return m;
        }
        // A null, empty or unmatched name lands here rather than throwing.
        return Unknown;
    }
}
