namespace ShackAssistant.Helpers.Audio.Bleeps;

/// <summary>
/// One Bleeps speed: symbol length at 48 kHz and the tone spacing that goes with it (one tone per
/// symbol rate, so the four tones are orthogonal), with the 4-tone Costas sync pattern.
/// </summary>
public sealed class BleepsSpeed
{
    public static readonly BleepsSpeed Normal = new("Normal", BleepsModem.N);
    public static readonly BleepsSpeed Fast = new("Fast", BleepsModem.N / 2);
    public static readonly BleepsSpeed[] All = [Normal, Fast];

    private BleepsSpeed(string name, int samplesPerSymbol)
    {
        Name = name;
        SamplesPerSymbol = samplesPerSymbol;
    }

    public string Name { get; }
    public int SamplesPerSymbol { get; }
    public double ToneSpacing => 48000.0 / SamplesPerSymbol;
    /// <summary>From tone 0 to the middle of the four tones.</summary>
    public double CenterOffset => 1.5 * ToneSpacing;
    /// <summary>Bandwidth the signal takes up.</summary>
    public double WidthHz => 5 * ToneSpacing;
    /// <summary>The sync pattern: a 4-tone Costas array (every shift and step between two of its tones differs).</summary>
    public int[] Costas { get; } = [0, 2, 3, 1];

    public override string ToString() => Name;
}
