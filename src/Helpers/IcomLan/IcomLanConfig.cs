namespace ShackAssistant.Helpers.IcomLan;

/// <summary>
/// Where an Icom LAN radio is and how to log in: host, control port, the radio's network user,
/// and the CI-V and audio ports (0 means the control port plus one and plus two).
/// </summary>
public sealed record IcomLanConfig(string Host, int Port, string User, string Password,
    int CivPort = 0, int AudioPort = 0, IcomLanAudioSetup? Audio = null)
{
    public int CivPortOrDefault => CivPort > 0 ? CivPort : Port + 1;
    public int AudioPortOrDefault => AudioPort > 0 ? AudioPort : Port + 2;
}
