namespace ShackAssistant.Helpers.IcomLan;

/// <summary>A LAN radio's audio stream that takes the program's transmit audio (48 kHz mono).</summary>
public interface ILanAudioLink
{
    void SendAudio(short[] pcm, int count);
}

/// <summary>
/// Where the LAN radio's audio meets the sound devices: the link that is up attaches itself,
/// radio audio is handed on to <see cref="Received"/>, transmit audio goes to the link.
/// The device lists show one entry for it, named after the radio family of the rig chosen.
/// </summary>
public static class IcomLanAudio
{
    public const string IcomName = "Icom LAN (radio)";
    public const string YaesuName = "Yaesu LAN (radio)";

    static volatile ILanAudioLink? _link;

    /// <summary>Radio audio, 48 kHz mono.</summary>
    public static event Action<short[]>? Received;
    public static event Action<bool>? AvailabilityChanged;

    public static bool IsUp => _link != null;

    /// <summary>The name the device lists show for the radio's audio.</summary>
    public static string ListName { get; private set; } = IcomName;

    public static void FollowRig(bool yaesu) => ListName = yaesu ? YaesuName : IcomName;

    public static bool IsLanName(string? name) => name == IcomName || name == YaesuName;

    public static void Attach(ILanAudioLink link)
    {
        _link = link;
        AvailabilityChanged?.Invoke(true);
    }

    public static void Detach(ILanAudioLink link)
    {
        if (Interlocked.CompareExchange(ref _link, null, link) != link) return;
        AvailabilityChanged?.Invoke(false);
    }

    public static void Deliver(short[] pcm) => Received?.Invoke(pcm);

    public static void Send(short[] pcm, int count) => _link?.SendAudio(pcm, count);
}
