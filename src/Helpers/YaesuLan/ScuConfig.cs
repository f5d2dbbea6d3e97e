namespace ShackAssistant.Helpers.YaesuLan;

/// <summary>
/// Connection settings for one SCU-LAN10: host, base port and login, plus optional per-channel
/// ports. Channel 1 is CAT/control, channel 2 audio and channel 3 spectrum. A per-channel port
/// of 0 means <see cref="BasePort"/> + channel.
/// </summary>
public sealed record ScuConfig(
    string Host,
    int BasePort,
    string User,
    string Password,
    bool RelativeMode = false,
    ScuAudioFormat Format = ScuAudioFormat.Pcm16k,
    int SendBufferMs = 200,
    int ReceiveBufferMs = 100,
    int CatPort = 0,
    int AudioPort = 0,
    int ScopePort = 0)
{
    /// <summary>
    /// Channel 0 is the control port and always uses BasePort itself. With BasePort 50000 and
    /// AudioPort 0, channel 2 resolves to 50002. Channels above 3 also fall back to BasePort plus
    /// the channel number.
    /// </summary>
    public int PortFor(int channel) => channel switch
    {
        1 => CatPort > 0 ? CatPort : BasePort + channel,
        2 => AudioPort > 0 ? AudioPort : BasePort + channel,
        3 => ScopePort > 0 ? ScopePort : BasePort + channel,
        _ => BasePort + channel,
    };
    /// <summary>
    /// This shows the resolved ports and leaves the password out.
    /// </summary>
    public override string ToString() =>
        $"{User}@{Host}:{BasePort}/{PortFor(1)}/{PortFor(2)}/{PortFor(3)}";
}
