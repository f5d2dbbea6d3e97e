/*
 * Runs the rig layer against a real Hamlib rigctld that serves its Dummy rig on a loopback port.
 * Each test class shares one rigctld through an xunit class fixture. The client is driven both
 * through rigctld as model 2 and through libhamlib's own Dummy rig as model 1. It sets frequency,
 * mode and PTT, then waits for each change to come back through its events. Other tests serve the
 * connected rig to Hamlib's rigctl through the program's own server, key PTT on a serial line or
 * by CAT, and send radio status XML over UDP. Waits poll up to a deadline rather than sleep a
 * fixed time.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using ShackAssistant.Helpers;

namespace ShackAssistant.Tests;

/// <summary>Hamlib's rigctld with its Dummy rig (model 1), PTT by CAT, on 127.0.0.1: the radio
/// the rig tests talk to.</summary>
public sealed class RigctldFixture : IDisposable
{
    private readonly Process _rigctld;
    /// <summary>
    /// The port is picked once per fixture, before the process starts, and passed to rigctld with
    /// -t.
    /// </summary>
    public int Port { get; } = FreePort();

    public RigctldFixture()
    {
        // -m 1 selects the Dummy rig, -P RIG keys PTT through the rig's CAT, and -T binds to
        // loopback.
        _rigctld = Process.Start(new ProcessStartInfo("rigctld", $"-m 1 -P RIG -T 127.0.0.1 -t {Port}")
            { UseShellExecute = false, RedirectStandardError = true })!;
        var until = DateTime.UtcNow.AddSeconds(10);
        // Retries the connect every 100 ms until rigctld accepts. After ten seconds the exception
        // filter no longer matches, and the connect error escapes the constructor.
        while (true)
        {
            try { using var c = new TcpClient("127.0.0.1", Port); return; }
            catch when (DateTime.UtcNow < until) { Thread.Sleep(100); }
        }
    }

    internal static int FreePort()
    {
        // Port 0 makes the OS assign a free port, and the listener stops at once so the caller can
        // bind it.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    public void Dispose()
    {
        // Errors from killing an already exited process are swallowed, so disposal never throws.
        try { _rigctld.Kill(); _rigctld.WaitForExit(3000); } catch { }
    }
}

public class HamlibTests(RigctldFixture rigctld) : IClassFixture<RigctldFixture>
{
    /// <summary>
    /// An empty port name at 9600 baud, passed wherever the client asks for serial settings.
    /// </summary>
    private static readonly HamlibSerialConfig NoPort = new("", 9600);

    /// <summary>
    /// Polls every 50 ms until done holds or the deadline passes, then asserts done once more, so a
    /// late success still passes.
    /// </summary>
    internal static void Until(Func<bool> done, int seconds = 10)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (!done() && DateTime.UtcNow < until) Thread.Sleep(50);
        Assert.True(done());
    }

    private HamlibClient Connect(int model)
    {
        // Model 2 reaches the fixture's rigctld by host and port, while model 1 drives libhamlib
        // with no host.
        var rig = model == 2 ? new HamlibClient(2, NoPort, "127.0.0.1", rigctld.Port, 50)
                             : new HamlibClient(1, NoPort, "", 0, 50);
        rig.Start();
        // Waits until the client is connected and has read a frequency above zero from the rig.
        Until(() => rig.IsConnected && rig.LastRigFrequencyHz > 0);
        return rig;
    }

    /// <summary>One command straight to rigctld, to see what the rig itself says.</summary>
    internal static string RigctldSays(int port, string cmd)
    {
        // Each command opens a new connection and reads only the first reply line, which is enough
        // for single-value replies such as t or f.
        using var c = new TcpClient("127.0.0.1", port);
        var s = c.GetStream();
        var b = Encoding.ASCII.GetBytes(cmd + "\n");
        s.Write(b, 0, b.Length);
        return new StreamReader(s, Encoding.ASCII).ReadLine() ?? "";
    }

    /// <summary>The frequency and mode round trip every rig connection has to make.</summary>
    private static void SetAndReadBack(HamlibClient rig)
    {
        long seen = 0;
        // The frequency is stored in Hz through Interlocked because the event may fire on another
        // thread. Only USB reports count, so a report in the earlier mode cannot end the wait.
        rig.FrequencyModeChanged += (mhz, mode) => { if (mode == "USB") Interlocked.Exchange(ref seen, (long)Math.Round(mhz * 1e6)); };
        Assert.True(rig.SetFrequency(14_074_000));
        Assert.True(rig.SetMode("USB"));
        // Waits for the rig to report 14.074 MHz in USB before checking the client's stored
        // frequency.
        Until(() => Interlocked.Read(ref seen) == 14_074_000);
        Assert.Equal(14_074_000, rig.LastFrequencyHz);
    }

    [Fact]
    public void RigctldThroughNetRigctlSetsAndReadsTheRig()
    {
        using var rig = Connect(2);
        SetAndReadBack(rig);
        rig.SetPtt(true);
        // PTT is checked from rigctld's side, over a separate connection.
        Until(() => RigctldSays(rigctld.Port, "t") == "1");
        rig.SetPtt(false);
        Until(() => RigctldSays(rigctld.Port, "t") == "0");
        Until(() => !rig.GetPtt());
    }

    [Fact]
    public void LibhamlibDummyRigSetsAndReadsTheRig()
    {
        Assert.True(HamlibNative.IsAvailable);
        Assert.True(HamlibNative.RigModels.Length > 150);   // Hamlib's own registry, not the short fallback list
        using var rig = Connect(1);
        SetAndReadBack(rig);
        rig.SetPtt(true);
        // A short fixed pause lets the set take effect before PTT is read back.
        Thread.Sleep(200);
        Assert.True(rig.GetPtt());
        rig.SetPtt(false);
        Thread.Sleep(200);
        Assert.False(rig.GetPtt());
    }

    [Fact]
    public void RecallingAMemoryPutsTheRigOnIt()
    {
        // A GUID file name in the temp folder keeps this memory book apart from other runs.
        var book = MemoryBook.Load(Path.Combine(Path.GetTempPath(), $"rig-mem-{Guid.NewGuid():N}.json"));
        book.Entries.Add(new MemoryEntry { Name = "Net", Hz = 3_760_000, Mode = "LSB" });
        book.Entries.Add(new MemoryEntry { Name = "FT8", Hz = 10_136_000, Mode = "PKTUSB" });
        using var rig = Connect(1);
        string reported = "";
        // Each report is formatted as whole hertz and mode, so the wait compares a single string.
        rig.FrequencyModeChanged += (mhz, mode) => reported = $"{Math.Round(mhz * 1e6)} {mode}";
        var e = book.Entries[1];
        // Recalling entry 1 sends its frequency and then its mode, and && skips the mode if the
        // frequency set fails.
        Assert.True(rig.SetFrequency(e.Hz) && rig.SetMode(e.Mode));
        Until(() => reported == "10136000 PKTUSB");
    }
}

public class RigctldServerTests(RigctldFixture rigctld) : IClassFixture<RigctldFixture>
{
    private static string Rigctl(int port, string args)
    {
        // Runs Hamlib's rigctl as a network client (-m 2) against the given port and fails the
        // test on a nonzero exit.
        var p = Process.Start(new ProcessStartInfo("rigctl", $"-m 2 -r 127.0.0.1:{port} {args}")
            { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true })!;
        string output = p.StandardOutput.ReadToEnd();
        p.WaitForExit(10000);
        Assert.Equal(0, p.ExitCode);
        return output.Trim();
    }

    [Fact]
    public void AnotherProgramReadsAndSetsTheConnectedRig()
    {
        using var rig = new HamlibClient(2, new HamlibSerialConfig("", 9600), "127.0.0.1", rigctld.Port, 50);
        rig.Start();
        HamlibTests.Until(() => rig.IsConnected);
        Assert.True(rig.SetFrequency(7_074_000));
        HamlibTests.Until(() => rig.LastFrequencyHz == 7_074_000);

        // A second free port, for the program's own server, apart from the fixture's rigctld.
        int port = RigctldFixture.FreePort();
        using var server = new RigctldServer(port);
        var counts = new List<int>();
        // The handler runs off the test thread, so the list is locked both here and in the wait.
        server.ClientCountChanged += n => { lock (counts) counts.Add(n); };
        server.Start(rig);

        // Reading through the server gives the frequency set through the client just before.
        Assert.Equal("7074000", Rigctl(port, "f"));
        Rigctl(port, "F 14074000");
        // A set made through the server reaches the real rigctld behind the client.
        Assert.Equal("14074000", HamlibTests.RigctldSays(rigctld.Port, "f"));
        // Hamlib 4.5 asks \get_lock_mode before a mode change; split is read from the rig.
        Rigctl(port, "M CW 500");
        Assert.Equal("CW", HamlibTests.RigctldSays(rigctld.Port, "m"));
        // SetSplit returns null here, and the server then reports split on with VFOB.
        Assert.Null(rig.SetSplit(true, 14_076_000));
        Assert.Equal("1\nVFOB", Rigctl(port, "s"));
        // Each rigctl run connects and then disconnects, so the count rises and falls. The wait
        // needs at least four changes that end at zero clients.
        HamlibTests.Until(() => { lock (counts) return counts.Count >= 4 && counts[^1] == 0; });
    }
}

public class PttAndStatusTests(RigctldFixture rigctld) : IClassFixture<RigctldFixture>
{
    private HamlibClient Connect()
    {
        var rig = new HamlibClient(2, new HamlibSerialConfig("", 9600), "127.0.0.1", rigctld.Port, 50);
        rig.Start();
        HamlibTests.Until(() => rig.IsConnected);
        return rig;
    }

    [Fact]
    public void PttKeysOnASerialLineOrThroughCat()
    {
        using var rig = Connect();
        var settings = new AppSettings();
        string? port = null;
        // Takes the first serial port that opens and releases, and without one the test falls back
        // to CAT PTT.
        foreach (var p in SerialLines.Ports())
            try { SerialLines.Release(SerialLines.Acquire(p)); port = p; break; } catch { }
        settings.Set("ptt_rigtest", "mode", port != null ? "rts" : "cat");
        settings.Set("ptt_rigtest", "port", port ?? "");
        var ptt = new PttController(settings, () => rig, "ptt_rigtest");

        // IsReady explains through its out parameter why it is not ready, and that text becomes
        // the failure message.
        Assert.True(ptt.IsReady(out string why), why);
        ptt.Set(true);
        // With CAT, the key is confirmed from rigctld's side, and a serial line cannot be read
        // back here.
        if (port == null) HamlibTests.Until(() => HamlibTests.RigctldSays(rigctld.Port, "t") == "1");
        ptt.Set(false);
        if (port == null) HamlibTests.Until(() => HamlibTests.RigctldSays(rigctld.Port, "t") == "0");
        ptt.Release();
        // TestKey returns null when the chosen method keys, and a message when it cannot.
        Assert.Null(ptt.TestKey(port != null ? PttMode.Rts : PttMode.Cat, port ?? "", 50));
        // A serial method without a port, or no method, is never ready.
        Assert.NotNull(ptt.TestKey(PttMode.Dtr, "", 50));
        // Setting the mode to none makes IsReady false.
        settings.Set("ptt_rigtest", "mode", "none");
        Assert.False(ptt.IsReady(out _));
    }

    [Fact]
    public void RadioInfoGoesToAUdpPortOnThisMachine()
    {
        using var rig = Connect();
        Assert.True(rig.SetFrequency(21_074_000));
        HamlibTests.Until(() => rig.LastFrequencyHz == 21_074_000);
        using var listener = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        // The five-second timeout makes Receive fail rather than hang if nothing arrives.
        listener.Client.ReceiveTimeout = 5000;
        int port = ((IPEndPoint)listener.Client.LocalEndPoint).Port;

        // The only destination is this listener's loopback port.
        using var status = new UdpRadioStatus([("127.0.0.1", port)], 1);
        status.UpdateStation("G4TST", "G4TST", "Dummy", "IO91");
        status.Start(rig);
        IPEndPoint? from = null;
        string xml = Encoding.UTF8.GetString(listener.Receive(ref from));
        // The frequency element carries 21.074 MHz as 2107400, that is, in tens of hertz.
        Assert.Contains("<Freq>2107400</Freq>", xml);
        Assert.Contains("<MyCall>G4TST</MyCall>", xml);
    }
}
