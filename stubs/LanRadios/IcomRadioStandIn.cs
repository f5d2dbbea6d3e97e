// Stand-in for an Icom LAN radio (the radio cannot be had here), on 127.0.0.1 only, written from the
// project's own packets (IcomStream, IcomLanLink, IcomPasscode): the three UDP streams (control,
// CI-V, audio) with their handshake, the login (refused unless the user and password match), the
// capabilities and the stream grant; CI-V frequency, mode, PTT and the settings the rig strip sends,
// read and set; scope sweeps (CI-V 27 00) while the scope output is on. No audio is sent.
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;
using ShackAssistant.Helpers.IcomLan;

namespace ShackAssistant.Stubs;

public sealed class IcomRadioStandIn : IDisposable
{
    private readonly string _user, _password;
    private readonly Stream _control, _civ, _audio;
    private readonly Dictionary<string, byte[]> _values = new();
    private readonly object _lock = new();
    private volatile bool _stop;

    public string RadioName { get; }
    public byte Address { get; }
    public long FrequencyHz { get; private set; }
    public bool ScopeOn { get; private set; }
    public bool Transmitting { get; private set; }
    public int ControlPort => _control.Port;
    public int CivPort => _civ.Port;
    public int AudioPort => _audio.Port;

    /// <param name="controlPort">0 for free ports; else the CI-V and audio streams take the next two, as a radio's 50001-50003.</param>
    public IcomRadioStandIn(string user, string password, string radioName = "IC-7300", long frequencyHz = 14_074_000, int controlPort = 0)
    {
        _user = user; _password = password; RadioName = radioName; FrequencyHz = frequencyHz;
        Address = IcomModel.For(radioName).Address;
        _values["04"] = [0x01, 0x01];   // USB, filter 1
        _control = new Stream(this, "control", controlPort, OnControl);
        _civ = new Stream(this, "civ", controlPort > 0 ? controlPort + 1 : 0, OnCiv);
        _audio = new Stream(this, "audio", controlPort > 0 ? controlPort + 2 : 0, _ => { });
        new Thread(SweepLoop) { IsBackground = true, Name = "Icom stand-in scope" }.Start();
    }

    /// <summary>The value a setting frame last set, by its command bytes in hex ("1612" for AGC).</summary>
    public byte[]? Value(string key) { lock (_lock) return _values.TryGetValue(key, out var v) ? v : null; }

    /// <summary>One UDP stream of the radio: the handshake and pings, and its own sequence numbers.</summary>
    private sealed class Stream
    {
        private readonly IcomRadioStandIn _radio;
        private readonly UdpClient _udp;
        private readonly Action<byte[]> _packet;
        private IPEndPoint? _peer;
        private uint _peerSid;
        private readonly uint _sid = (uint)Random.Shared.Next();
        private ushort _seq = 1;
        public int Port => ((IPEndPoint)_udp.Client.LocalEndPoint!).Port;

        public Stream(IcomRadioStandIn radio, string name, int port, Action<byte[]> packet)
        {
            _radio = radio; _packet = packet;
            _udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
            new Thread(Receive) { IsBackground = true, Name = "Icom stand-in " + name }.Start();
        }

        public byte[] NewPacket(int length, ushort type)
        {
            var p = new byte[length];
            BinaryPrimitives.WriteUInt32LittleEndian(p.AsSpan(0), (uint)length);
            BinaryPrimitives.WriteUInt16LittleEndian(p.AsSpan(4), type);
            BinaryPrimitives.WriteUInt32BigEndian(p.AsSpan(8), _sid);
            BinaryPrimitives.WriteUInt32BigEndian(p.AsSpan(12), _peerSid);
            return p;
        }

        /// <summary>A packet under the stream's next sequence number.</summary>
        public void Send(byte[] p)
        {
            lock (this)
            {
                BinaryPrimitives.WriteUInt16LittleEndian(p.AsSpan(6), _seq++);
                SendRaw(p);
            }
        }

        private void SendRaw(byte[] p)
        {
            if (_peer == null) return;
            try { _udp.Send(p, p.Length, _peer); } catch (Exception ex) when (ex is SocketException or ObjectDisposedException) { }
        }

        private void Receive()
        {
            var from = new IPEndPoint(IPAddress.Any, 0);
            while (!_radio._stop)
            {
                byte[] r;
                try { r = _udp.Receive(ref from); }
                catch (Exception ex) when (ex is SocketException or ObjectDisposedException) { if (_radio._stop) return; continue; }
                if (r.Length < 16) continue;
                _peer = from;
                _peerSid = BinaryPrimitives.ReadUInt32BigEndian(r.AsSpan(8));
                ushort type = BinaryPrimitives.ReadUInt16LittleEndian(r.AsSpan(4));
                if (r.Length == 16 && type == 0x03) SendRaw(NewPacket(16, 0x04));          // here I am
                else if (r.Length == 16 && type == 0x06) SendRaw(NewPacket(16, 0x06));     // ready
                else if (r.Length == 21 && type == 0x07 && r[16] == 0)                     // ping: answered
                {
                    var p = NewPacket(21, 0x07);
                    p[6] = r[6]; p[7] = r[7]; p[16] = 1;
                    Array.Copy(r, 17, p, 17, 4);
                    SendRaw(p);
                }
                else if (type == 0) _packet(r);
            }
        }

        public void Close() { try { _udp.Close(); } catch (SocketException) { } }
    }

    private void OnControl(byte[] r)
    {
        if (r.Length == 0x80)                                                  // login
        {
            var a = _control.NewPacket(0x60, 0);
            bool ok = r.AsSpan(64, 16).SequenceEqual(IcomPasscode.Encode(_user))
                      && r.AsSpan(80, 16).SequenceEqual(IcomPasscode.Encode(_password));
            if (ok) Random.Shared.NextBytes(a.AsSpan(26, 6));
            else { a[48] = 0xFF; a[49] = 0xFF; a[50] = 0xFF; a[51] = 0xFE; }
            _control.Send(a);
        }
        else if (r.Length == 0x40 && r[21] == 0x05)                            // auth: confirmed, then the capabilities
        {
            var a = _control.NewPacket(0x40, 0);
            a[21] = 0x05;
            _control.Send(a);
            var caps = _control.NewPacket(0xA8, 0);
            Random.Shared.NextBytes(caps.AsSpan(66, 16));
            Encoding.ASCII.GetBytes(RadioName).CopyTo(caps, 82);
            _control.Send(caps);
        }
        else if (r.Length == 0x90)                                             // stream request: granted
        {
            var a = _control.NewPacket(0x90, 0);
            a[96] = 0x01;
            _control.Send(a);
        }
    }

    private void OnCiv(byte[] r)
    {
        if (r.Length < 22 || r[16] != 0xC1) return;
        int n = BinaryPrimitives.ReadUInt16LittleEndian(r.AsSpan(17));
        if (n < 6 || r.Length < 21 + n) return;
        var f = r.AsSpan(21, n).ToArray();
        if (f[0] != 0xFE || f[1] != 0xFE || f[n - 1] != 0xFD || (f[2] != Address && f[2] != 0)) return;
        var reply = Answer(f.AsSpan(4, n - 5).ToArray());
        if (reply != null) SendCiv(f[3], reply);
    }

    /// <summary>The radio's answer to one command (its bytes between the addresses and FD):
    /// data for a read, FB for a set it took, FA for one it does not know.</summary>
    private byte[]? Answer(byte[] c)
    {
        byte[] Ok = [0xFB], Ng = [0xFA];
        lock (_lock)
        {
            switch (c[0])
            {
                case 0x03: return [0x03, .. ScopeAssembler.FreqBcd(FrequencyHz)];
                case 0x05 when c.Length == 6: FrequencyHz = ScopeAssembler.BcdFreq(c.AsSpan(1, 5)); return Ok;
                case 0x25 when c.Length == 2 && c[1] == 0: return [0x25, 0x00, .. ScopeAssembler.FreqBcd(FrequencyHz)];
                case 0x25 when c.Length == 7 && c[1] == 0: FrequencyHz = ScopeAssembler.BcdFreq(c.AsSpan(2, 5)); return Ok;
                case 0x06 when c.Length >= 2: _values["04"] = [c[1], c.Length > 2 ? c[2] : (byte)1]; return Ok;
                // Mode, data mode and filter of a VFO in one (Hamlib's read and set for this radio).
                case 0x26 when c.Length == 2:
                    return [0x26, c[1], _values["04"][0], _values.TryGetValue("1A06", out var d) ? d[0] : (byte)0, _values["04"][1]];
                case 0x26 when c.Length == 5: _values["04"] = [c[2], c[4]]; _values["1A06"] = [c[3], c[3] != 0 ? c[4] : (byte)0]; return Ok;
                case 0x07 or 0x08 when c.Length <= 2: return Ok;
                case 0x1C when c.Length == 3 && c[1] == 0: Transmitting = c[2] != 0; return Ok;
                case 0x1C when c.Length == 2 && c[1] == 0: return [0x1C, 0x00, (byte)(Transmitting ? 1 : 0)];
                case 0x27 when c.Length == 3 && c[1] == 0x11: ScopeOn = c[2] != 0; return Ok;
                case 0x27 when c.Length == 3 && c[1] == 0x10: return Ok;
            }
            int head = c[0] switch
            {
                0x04 => 1,
                0x0F or 0x11 or 0x12 => 1,
                0x1A => c.Length > 1 && c[1] == 0x05 ? 4 : 2,
                0x14 or 0x15 or 0x16 or 0x1B or 0x1C or 0x21 or 0x25 => 2,
                0x27 => 3,
                _ => 0,
            };
            if (head == 0 || c.Length < head) return Ng;
            var key = Convert.ToHexString(c, 0, head);
            if (c.Length > head) { _values[key] = c.Skip(head).ToArray(); return Ok; }
            if (_values.TryGetValue(key, out var v)) return [.. c, .. v];
            return c[0] == 0x15 ? [.. c, 0x00, 0x00] : Ng;                        // meters read zero
        }
    }

    private void SendCiv(byte to, byte[] body)
    {
        byte[] frame = [0xFE, 0xFE, to, Address, .. body, 0xFD];
        var p = _civ.NewPacket(21 + frame.Length, 0);
        p[16] = 0xC1;
        BinaryPrimitives.WriteUInt16LittleEndian(p.AsSpan(17), (ushort)frame.Length);
        frame.CopyTo(p, 21);
        _civ.Send(p);
    }

    /// <summary>While the scope output is on, a centred ±25 kHz sweep every 100 ms in three
    /// divisions: a noise floor with the carrier of the radio's own frequency in the middle.</summary>
    private void SweepLoop()
    {
        const int points = 150, half = 25_000;
        while (!_stop)
        {
            Thread.Sleep(100);
            if (!ScopeOn) continue;
            var amp = new byte[points];
            for (int i = 0; i < points; i++) amp[i] = (byte)(10 + Random.Shared.Next(15) + Math.Max(0, 120 - 12 * Math.Abs(i - points / 2)));
            var first = new List<byte> { 0x27, 0x00, 0x00, 0x01, 0x03, 0x00 };
            first.AddRange(ScopeAssembler.FreqBcd(FrequencyHz));
            first.AddRange(ScopeAssembler.FreqBcd(half));
            first.Add(0x00);
            first.AddRange(amp.Take(50));
            SendCiv(0x00, [.. first]);
            SendCiv(0x00, [0x27, 0x00, 0x00, 0x02, 0x03, .. amp.Skip(50).Take(50)]);
            SendCiv(0x00, [0x27, 0x00, 0x00, 0x03, 0x03, .. amp.Skip(100)]);
        }
    }

    public void Dispose()
    {
        _stop = true;
        _control.Close(); _civ.Close(); _audio.Close();
    }
}
