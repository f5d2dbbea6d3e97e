using System.Net.Sockets;
using ShackAssistant.Helpers.IcomLan;
using ShackAssistant.Stubs;

namespace ShackAssistant.Tests;

/// <summary>The Icom LAN and SCU-LAN10 bridges against their radio stand-ins, and the scope.</summary>
[Collection("LAN radios")]
public class LanTests
{
    /// <summary>One CI-V exchange through the bridge's loopback port, as Hamlib makes it.</summary>
    private static byte[] Civ(NetworkStream s, params byte[] body)
    {
        byte[] frame = [0xFE, 0xFE, 0x94, 0xE0, .. body, 0xFD];
        s.Write(frame, 0, frame.Length);
        var got = new List<byte>();
        s.ReadTimeout = 3000;
        while (got.Count == 0 || got[^1] != 0xFD) got.Add((byte)s.ReadByte());
        return [.. got];
    }

    [Fact]
    public void IcomBridgeReadsAndSetsTheFrequency()
    {
        using var radio = new IcomRadioStandIn("op", "secret");
        using var bridge = new IcomLanBridge(new IcomLanConfig("127.0.0.1", radio.ControlPort, "op", "secret", radio.CivPort, radio.AudioPort));
        Assert.True(bridge.WaitUp(TimeSpan.FromSeconds(10)), bridge.LastError);
        Assert.Equal("IC-7300", bridge.RadioName);
        using var hamlib = new TcpClient("127.0.0.1", bridge.Port);
        var s = hamlib.GetStream();
        var read = Civ(s, 0x03);
        Assert.Equal(14_074_000, ScopeAssembler.BcdFreq(read.AsSpan(5, 5)));
        Assert.Equal(0xFB, Civ(s, [0x05, .. ScopeAssembler.FreqBcd(7_074_000)])[4]);
        Assert.Equal(7_074_000, ScopeAssembler.BcdFreq(Civ(s, 0x03).AsSpan(5, 5)));
    }

    [Fact]
    public async Task IcomLoginWithAWrongPasswordIsRefused()
    {
        using var radio = new IcomRadioStandIn("op", "secret");
        using var link = new IcomLanLink { WithAudio = false };
        var err = await link.OpenAsync("127.0.0.1", radio.ControlPort, "op", "guess", null, radio.CivPort);
        Assert.Contains("refused the user name or password", err);
        Assert.False(link.IsOpen);
    }
}
