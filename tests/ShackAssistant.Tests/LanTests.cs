/*
 * These tests run the radio LAN links end to end. Each test starts an in-process radio object on
 * loopback ports and connects the program's client, link or bridge to it. It then polls the
 * radio's own state until the command shows up there, so a passing test proves the bytes crossed
 * the link. IcomLanScope and IcomLanControl are static hubs that every test here shares, so each
 * test unhooks its event handlers and resets Wanted or MetersWanted in a finally block. The last
 * two tests check the sweep assembler and the SCU frame codec on plain byte arrays, with no
 * sockets.
 */
using System.Net.Sockets;
using System.Drawing;
using System.Text;
using ShackAssistant.Helpers;
using ShackAssistant.Forms;
using ShackAssistant.Helpers.IcomLan;
using ShackAssistant.Helpers.YaesuLan;
using ShackAssistant.Stubs;

namespace ShackAssistant.Tests;

/// <summary>The Icom LAN and SCU-LAN10 bridges against their radio stand-ins, and the scope.</summary>
[Collection("LAN radios")]
public class LanTests
{
    [Fact]
    public void IcomRadioIsControlledThroughHamlibAndTheBridge()
    {
        // The radio accepts only this user and password pair, and the client below must present
        // the same pair.
        using var radio = new IcomRadioStandIn("op", "secret");
        // Debian's Hamlib opens the bridge's path as UDP, as the program's rig connection does.
        using var rig = new HamlibClient(3073, new HamlibSerialConfig("", 9600), "", 0, 50)
            { Lan = new IcomLanConfig("127.0.0.1", radio.ControlPort, "op", "secret", radio.CivPort, radio.AudioPort) };
        // Start connects in the background, so the test polls IsConnected with a long limit before
        // it sends anything.
        rig.Start();
        HamlibTests.Until(() => rig.IsConnected, 30);
        // True only means the client accepted the call; the poll on the next line shows the
        // radio's FrequencyHz really changed.
        Assert.True(rig.SetFrequency(7_074_000));
        HamlibTests.Until(() => radio.FrequencyHz == 7_074_000);
        Assert.True(rig.SetMode("CW"));
        // Value("04") returns what the radio stored under that key, and SetMode("CW") must leave
        // 0x03 as its first byte.
        HamlibTests.Until(() => radio.Value("04")?[0] == 0x03);
        // SetPtt returns nothing to check, so the only evidence of keying is radio.Transmitting.
        rig.SetPtt(true);
        HamlibTests.Until(() => radio.Transmitting);
    }

    [Fact]
    public async Task IcomLoginWithAWrongPasswordIsRefused()
    {
        using var radio = new IcomRadioStandIn("op", "secret");
        // The link is opened without audio, and no audio port is passed to it, so the login
        // exchange is the only thing under test.
        using var link = new IcomLanLink { WithAudio = false };
        var err = await link.OpenAsync("127.0.0.1", radio.ControlPort, "op", "guess", null, radio.CivPort);
        // A refused login comes back as an error message and does not throw.
        Assert.Contains("refused the user name or password", err);
        // After a refusal the link must not count as open.
        Assert.False(link.IsOpen);
    }

    /// <summary>One CAT exchange through the SCU bridge's loopback port; a set gets no answer.</summary>
    private static string Cat(NetworkStream s, string cmd, bool answered = true)
    {
        // CAT text is plain ASCII, for example "FA;" asks for the VFO A frequency.
        var b = Encoding.ASCII.GetBytes(cmd);
        s.Write(b, 0, b.Length);
        // A set gets no reply, so waiting here would block until the read timeout.
        if (!answered) return "";
        var got = new StringBuilder();
        // The 5000 ms timeout makes a missing reply throw instead of hanging the test.
        s.ReadTimeout = 5000;
        while (got.Length == 0 || got[got.Length - 1] != ';') got.Append((char)s.ReadByte());
        // The loop above reads one byte at a time until the reply ends in ';', so "FA;" comes back
        // as "FA014074000;".
        return got.ToString();
    }

    [Fact]
    public void ScuBridgeReadsAndSetsTheFrequency()
    {
        using var radio = new ScuRadioStandIn("op", "secret");
        using var bridge = new YaesuLanBridge(new ScuConfig("127.0.0.1", radio.BasePort, "op", "secret",
            CatPort: radio.CatPort, AudioPort: radio.AudioPort, ScopePort: radio.ScopePort));
        // WaitUp returns false if the bridge is not up within 10 seconds, and LastError then
        // serves as the failure message.
        Assert.True(bridge.WaitUp(TimeSpan.FromSeconds(10)), bridge.LastError);
        // bridge.Port is a local TCP port that speaks CAT text, so this socket plays the part of
        // Hamlib.
        using var hamlib = new TcpClient("127.0.0.1", bridge.Port);
        var s = hamlib.GetStream();
        // The radio starts at 14,074,000 Hz, which the reply gives as nine digits with a leading
        // zero.
        Assert.Equal("FA014074000;", Cat(s, "FA;"));
        // Sent with answered: false because the set has no reply.
        Cat(s, "FA007074000;", answered: false);
        Assert.Equal("FA007074000;", Cat(s, "FA;"));
        // The bridge tracks the frequency it saw set: 007074000 gives 7,074,000 Hz.
        Assert.Equal(7_074_000, bridge.OperatingHz);
        // The ATT menu offers the FTDX10's own steps, and a step reaches the radio.
        HamlibTests.Until(() => IcomLanScope.Caps.AttDb.SequenceEqual([0, 6, 12, 18]));
        // The steps arrive from the radio asynchronously, so the poll above must finish before a
        // step is requested.
        IcomLanScope.RequestLevel(RxLevel.Att, 12);
        // 12 dB is at index 2 of [0, 6, 12, 18], so the radio reports RA02 once the step has
        // reached it.
        HamlibTests.Until(() => Cat(s, "RA0;") == "RA02;");
    }

    /// <summary>The first sweep the scope hub hands on while <paramref name="start"/> runs.</summary>
    private static ScopeSweep FirstSweep(Action start)
    {
        var got = new TaskCompletionSource<ScopeSweep>();
        // TrySetResult lets later sweeps fire without throwing once the first one has been taken.
        Action<ScopeSweep> take = sw => got.TrySetResult(sw);
        // The handler is hooked before start runs, so a sweep raised during start is not missed.
        IcomLanScope.Sweep += take;
        try
        {
            start();
            // Fails with "no sweep" if nothing arrives within 5000 ms.
            Assert.True(got.Task.Wait(5000), "no sweep");
            // The finally block unhooks the handler because Sweep is static and would otherwise
            // keep firing into later tests.
            return got.Task.Result;
        }
        finally { IcomLanScope.Sweep -= take; }
    }

    [Fact]
    public void IcomScopeSweepIsAssembledAndShownInTheScopeWindow()
    {
        // The radio sits on 7,074,000 Hz, which the sweep's centre and the panel checks below rely
        // on.
        using var radio = new IcomRadioStandIn("op", "secret", frequencyHz: 7_074_000);
        using var bridge = new IcomLanBridge(new IcomLanConfig("127.0.0.1", radio.ControlPort, "op", "secret", radio.CivPort, radio.AudioPort));
        Assert.True(bridge.WaitUp(TimeSpan.FromSeconds(10)), bridge.LastError);
        ScopeSweep sweep;
        // Setting Wanted asks the hub for sweeps, and it is cleared in the finally block so the
        // scope is not left running for other tests.
        try { sweep = FirstSweep(() => IcomLanScope.Wanted = true); }
        finally { IcomLanScope.Wanted = false; }
        // Three divisions, centred on the dial: ±25 kHz and all 150 points.
        Assert.True(sweep.Centre);
        // Centred on the dial: 7,074,000 − 25,000 = 7,049,000 and 7,074,000 + 25,000 = 7,099,000.
        Assert.Equal((7_049_000, 7_099_000, 150), (sweep.LoHz, sweep.HiHz, sweep.Amp.Length));
        Assert.Equal(7_074_000, IcomLanScope.RigHz);

        using var window = new ScopeWindow();
        // Fill docking gives the panel the window body's size, and the RigHz delegate lets the
        // panel read the dial from the hub.
        var panel = new ScopePanel { Dock = System.Windows.Forms.DockStyle.Fill, RigHz = () => IcomLanScope.RigHz };
        window.Body.Controls.Add(panel);
        panel.LoadSweep(sweep);
        // In a centred sweep the middle pixel must map to within 100 Hz of the dial.
        Assert.InRange(panel.HzAt(panel.Width / 2), 7_073_900, 7_074_100);
        using var bmp = new Bitmap(panel.Width, panel.Height);
        // The panel is drawn off screen, so its pixels can be read without showing it.
        panel.DrawToBitmap(bmp, new Rectangle(0, 0, panel.Width, panel.Height));
        // The carrier at the dial is the highest point of the spectrum line.
        int top = int.MaxValue, topX = -1;
        // For each column the scan finds the first ForeColor pixel from the top. It only looks
        // above the best row found so far, so top ends as the smallest y, the spectrum's peak, and
        // topX is that peak's column.
        for (int x = 0; x < bmp.Width; x++)
            for (int y = 0; y < top; y++)
                if (bmp.GetPixel(x, y).ToArgb() == panel.ForeColor.ToArgb()) { top = y; topX = x; break; }
        // The peak must lie within a twentieth of the width on either side of the centre.
        Assert.InRange(topX, bmp.Width / 2 - bmp.Width / 20, bmp.Width / 2 + bmp.Width / 20);
    }

    [Fact]
    public void ScopeDemoSweepsWithNoRadio()
    {
        try
        {
            // Sweeps are only handed on while something wants them, so Wanted is set before the
            // demo starts.
            IcomLanScope.Wanted = true;
            // Start returns null when it succeeds, and the delegate gives it a dial of 0.
            var sweep = FirstSweep(() => Assert.Null(IcomLanDemo.Start(() => 0)));
            // While the demo runs, the hub reports a scope as available even though no radio
            // exists.
            Assert.True(IcomLanScope.IsAvailable);
            Assert.Equal(IcomLanDemo.Points, sweep.Amp.Length);
            Assert.True(sweep.HiHz > sweep.LoHz);
        }
        finally { IcomLanDemo.Stop(); IcomLanScope.Wanted = false; }
        // Stop in the finally block must also clear the hub's availability.
        Assert.False(IcomLanScope.IsAvailable);
    }

    [Fact]
    public void RigStripAgcButtonSendsItsCivCommand()
    {
        using var radio = new IcomRadioStandIn("op", "secret");
        using var bridge = new IcomLanBridge(new IcomLanConfig("127.0.0.1", radio.ControlPort, "op", "secret", radio.CivPort, radio.AudioPort));
        Assert.True(bridge.WaitUp(TimeSpan.FromSeconds(10)), bridge.LastError);
        var taken = new TaskCompletionSource<int>();
        // Other settings may be read back too, so the handler takes only the AGC value.
        Action<RigSetting, int> read = (s, v) => { if (s == RigSetting.Agc) taken.TrySetResult(v); };
        IcomLanControl.Read += read;
        try
        {
            // Request sends the setting, and Read fires with the value the radio took back.
            IcomLanControl.Request(RigSetting.Agc, 3);
            // Fails if the radio does not confirm AGC within 5000 ms.
            Assert.True(taken.Task.Wait(5000), "the radio did not take AGC");
        }
        finally { IcomLanControl.Read -= read; }
        Assert.Equal(3, taken.Task.Result);
        // The radio object stores the data byte it received under its command key.
        Assert.Equal(new byte[] { 3 }, radio.Value("1612"));   // CI-V 16 12 03: AGC slow
    }

    [Fact]
    public void MetersWantedBeforeTheRadioIsUpAreRead()
    {
        using var radio = new IcomRadioStandIn("op", "secret");
        var read = new TaskCompletionSource<RigMeter>();
        Action<RigMeter, int> meter = (m, _) => read.TrySetResult(m);
        IcomLanControl.MeterRead += meter;
        // The meter wish is set before the bridge exists, which proves the wish is kept and acted
        // on once the radio comes up.
        IcomLanControl.MetersWanted = true;
        try
        {
            // The bridge is built inside the try block, so the meter handler and the wish are
            // cleared even if connecting fails.
            using var bridge = new IcomLanBridge(new IcomLanConfig("127.0.0.1", radio.ControlPort, "op", "secret", radio.CivPort, radio.AudioPort));
            Assert.True(read.Task.Wait(10000), "no meter was read");
        }
        finally { IcomLanControl.MeterRead -= meter; IcomLanControl.MetersWanted = false; }
    }

    [Fact]
    public void ScopeAssemblerDropsDivisionsWithoutTheirFirstAndReadsFixedEdges()
    {
        var asm = new ScopeAssembler();
        // Div wraps the given payload in a CI-V frame whose division byte is seq: 0x01 opens a
        // sweep and 0x02 ends it in these tests.
        byte[] Div(byte seq, params byte[] rest) => [0xFE, 0xFE, 0xE1, 0x94, 0x27, 0x00, 0x00, seq, 0x02, .. rest, 0xFD];
        // The opening division carries the lower and upper edges as FreqBcd values ahead of its
        // first amplitudes, 10 and 20.
        byte[] first = [0x01, .. ScopeAssembler.FreqBcd(14_000_000), .. ScopeAssembler.FreqBcd(14_100_000), 0x00, 10, 20];
        // A last division with no first one before it, and a first one cut short, give nothing.
        Assert.Null(asm.Take(Div(0x02, 30, 40), 160));
        // An opening division cut short is dropped rather than kept as a start.
        Assert.Null(asm.Take(Div(0x01, 0x01, 0x00), 160));
        // Because of that, the same last division still finds no start and gives nothing.
        Assert.Null(asm.Take(Div(0x02, 30, 40), 160));
        // An opening division on its own is an unfinished sweep, so Take still returns null.
        Assert.Null(asm.Take(Div(0x01, first), 160));
        // The last division completes the sweep, so its 30 and 40 follow the opener's 10 and 20.
        var sweep = asm.Take(Div(0x02, 30, 40), 160);
        Assert.NotNull(sweep);
        // The edges come from the frame itself, so the sweep is fixed rather than centred on the
        // dial.
        Assert.False(sweep!.Centre);
        Assert.Equal((14_000_000L, 14_100_000L), (sweep.LoHz, sweep.HiHz));
        Assert.Equal(new byte[] { 10, 20, 30, 40 }, sweep.Amp);
    }

    [Fact]
    public void ScuFrameOpensToWhatWasFramedAndRefusesADamagedOne()
    {
        var body = ScuCodec.CatBody(0x21, 7, "FA;");
        var frame = ScuCodec.Frame(9, ScuCodec.Cat, ScuCodec.Data, body, 0x5C);
        // TryOpen must give back the sequence, channel, type and body that went into Frame.
        Assert.True(ScuCodec.TryOpen(frame, out var seq, out var channel, out var type, out var opened));
        Assert.Equal((9, ScuCodec.Cat, ScuCodec.Data), (seq, channel, type));
        Assert.Equal(body, opened);
        // Flipping one bit inside the frame must make TryOpen refuse it.
        frame[9] ^= 1;
        Assert.False(ScuCodec.TryOpen(frame, out _, out _, out _, out _));
        // A frame one byte short is refused as well.
        Assert.False(ScuCodec.TryOpen(frame.AsSpan(0, frame.Length - 1).ToArray(), out _, out _, out _, out _));
    }
}
