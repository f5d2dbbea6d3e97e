namespace ShackAssistant.Helpers.IcomLan;

/// <summary>
/// One radio's receive-side switches — the attenuator's dB values and the preamp readings.
/// </summary>
public sealed record RxCaps(string Radio, int[] AttDb, string[] Preamps)
{

    /// <summary>The radio's caps, matched on the radio's name.</summary>
    public static RxCaps For(string radioName) => IcomModel.For(radioName ?? "").Caps with { Radio = radioName ?? "" };

    /// <summary>
    /// Zero dB means the attenuator is off.
    /// </summary>
    public static string AttText(int db) => db == 0 ? "Off" : db + " dB";
}
