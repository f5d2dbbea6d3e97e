using System.Net.Sockets;

namespace ShackAssistant.Helpers.YaesuLan;

public sealed partial class ScuSession
{
    /// <summary>
    /// One frame out on a port (0 control, 1 CAT, 2 audio, 3 scope), at that port's next sequence
    /// number and under a fresh key. A reliable frame - a channel opening, which the unit does not
    /// acknowledge as such - goes out twice.
    /// </summary>
    void Send(int port, byte channel, byte type, byte[] body, bool reliable)
    {
        var s = _sock[port];
        if (s == null || _disposed) return;
        byte[] frame;
        lock (_sendLock) frame = ScuCodec.Frame(++_seq[port], channel, type, body, (byte)Random.Shared.Next(256));
        try
        {
            s.Send(frame, frame.Length);
            if (reliable) s.Send(frame, frame.Length);
        }
        catch (Exception ex) when (ex is SocketException or ObjectDisposedException) { }
    }
}
