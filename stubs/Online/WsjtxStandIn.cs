// Stand-in for WSJT-X on this machine: sends its UDP datagrams (big-endian, magic ADBCCBDA,
// schema 2) to 127.0.0.1 - Status (type 1), Decode (type 2) and Logged ADIF (type 12) - in the
// layout Wsjtx.ParseStatus/ParseDecodeFull read and the one UdpAdifListener reads.
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace ShackAssistant.Stubs;

public sealed class WsjtxStandIn : IDisposable
{
    private readonly UdpClient _udp = new(new IPEndPoint(IPAddress.Loopback, 0));
    public string Id { get; }

    public WsjtxStandIn(string id = "WSJT-X") => Id = id;

    private sealed class Writer
    {
        private readonly MemoryStream _ms = new();
        public Writer U32(uint v) { _ms.WriteByte((byte)(v >> 24)); _ms.WriteByte((byte)(v >> 16)); _ms.WriteByte((byte)(v >> 8)); _ms.WriteByte((byte)v); return this; }
        public Writer Str(string s) { var b = Encoding.UTF8.GetBytes(s); U32((uint)b.Length); _ms.Write(b, 0, b.Length); return this; }
        public Writer Bool(bool v) { _ms.WriteByte(v ? (byte)1 : (byte)0); return this; }
        public Writer Raw(int n) { _ms.Write(new byte[n], 0, n); return this; }
        public Writer Double(double v) { var b = BitConverter.GetBytes(v); if (BitConverter.IsLittleEndian) Array.Reverse(b); _ms.Write(b, 0, 8); return this; }
        public byte[] Bytes => _ms.ToArray();
    }

    private Writer Head(uint type) => new Writer().U32(0xADBCCBDA).U32(2).U32(type).Str(Id);

    public byte[] Status(string de, string deGrid, string dxCall, string dxGrid, long dialHz, string mode, bool transmitting, string txMessage) =>
        Head(1).U32((uint)(dialHz >> 32)).U32((uint)dialHz).Str(mode).Str(dxCall).Str("").Str(mode)
            .Bool(true).Bool(transmitting).Bool(false).Raw(8).Str(de).Str(deGrid).Str(dxGrid)
            .Bool(false).Str("").Bool(false).Raw(1).Raw(8).Str("Default").Str(txMessage).Bytes;

    /// <summary>
    /// The delta time of 0.1 s, the audio offset of 1500 Hz and the mode "~" are fixed here,
    /// whereas WSJT-X sends each decode's own values.
    /// </summary>
    public byte[] Decode(string message, int snr, bool isNew = true) =>
        Head(2).Bool(isNew).U32((uint)(DateTime.UtcNow.TimeOfDay.TotalMilliseconds)).U32((uint)snr)
            .Double(0.1).U32(1500).Str("~").Str(message).Bool(false).Bool(false).Bytes;

    public byte[] LoggedAdif(string adif) => Head(12).Str(adif).Bytes;

    public void Send(byte[] datagram, int port) => _udp.Send(datagram, datagram.Length, new IPEndPoint(IPAddress.Loopback, port));

    public void Dispose() => _udp.Close();
}
