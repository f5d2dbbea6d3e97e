using System.Diagnostics;
using System.Reflection;
using System.Windows.Forms;
using ShackAssistant.Forms;
using ShackAssistant.Helpers;
using ShackAssistant.Helpers.Audio;
using ShackAssistant.Models;

namespace ShackAssistant.Tests;

/// <summary>Mode Master's jobs, through its window and the sound-card stand-in's WAV devices.</summary>
public class ModeMasterTests
{
    private static T Field<T>(object o, string name) =>
        (T)o.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(o)!;

    private static CwWindow Open(AppSettings s, KeyMode mode, Func<CwLogEntry, string?>? logQso = null)
    {
        s.Set("cw", "key_mode", mode.ToString());
        s.Set("cw", "afsk_alc_seen", true);
        var w = new CwWindow(s, new PttController(s, () => null, "ptt_cw"), new PttController(s, () => null, "ptt_rtty"), logQso);
        w.Show();
        Application.DoEvents();
        return w;
    }

    /// <summary>Pumps the window's timers until the condition holds or the time is up.</summary>
    private static bool Until(Func<bool> done, int ms)
    {
        var clock = Stopwatch.StartNew();
        while (!done() && clock.ElapsedMilliseconds < ms) { Application.DoEvents(); Thread.Sleep(10); }
        return done();
    }

    private static string Wav(short[] samples)
    {
        string path = Path.Combine(Path.GetTempPath(), $"mm-{Guid.NewGuid():N}.wav");
        using var w = new BinaryWriter(File.Create(path));
        w.Write("RIFF".ToCharArray()); w.Write(36 + samples.Length * 2); w.Write("WAVEfmt ".ToCharArray());
        w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(48000); w.Write(96000);
        w.Write((short)2); w.Write((short)16); w.Write("data".ToCharArray()); w.Write(samples.Length * 2);
        foreach (var v in samples) w.Write(v);
        return path;
    }

    [Fact]
    public void WindowOpensInEachOfItsSevenModes()
    {
        var s = new AppSettings();
        foreach (KeyMode mode in Enum.GetValues(typeof(KeyMode)))
        {
            var w = Open(s, mode);
            try
            {
                Assert.Equal(mode, Field<KeyMode>(w, "_mode"));
                Assert.Contains("Mode Master", w.Text);
            }
            finally { w.Close(); }
        }
    }

    /// <summary>A second of quiet band noise, then the signal: the window skips the first half
    /// second of a device and measures the noise after that.</summary>
    private static short[] OnAir(short[] signal)
    {
        var rnd = new Random(5);
        var air = new short[48000 + signal.Length + 48000];
        for (int i = 0; i < air.Length; i++)
            air[i] = (short)Math.Clamp(rnd.Next(-60, 61) + (i >= 48000 && i < 48000 + signal.Length ? signal[i - 48000] : 0), -32768, 32767);
        return air;
    }

    [Fact]
    public void CwFromTheCaptureCardShowsInTheReceivePane()
    {
        using var keyer = new CwKeyer { Wpm = 20, ToneHz = 700, PttLeadMs = 300 };
        string path = Wav(OnAir(keyer.RenderSamples("CQ CQ DE N0CALL K")));
        Environment.SetEnvironmentVariable("SHACK_WAVE_IN", path);
        var s = new AppSettings();
        s.Set("cw", "cursor_hz", "700");
        var w = Open(s, KeyMode.Cw);
        try
        {
            var rx = Field<RichTextBox>(w, "_txtDecoded");
            Assert.True(Until(() => rx.Text.Contains("CQ CQ DE N0CALL K"), 15000), "received: " + rx.Text);
        }
        finally
        {
            w.Close();
            Environment.SetEnvironmentVariable("SHACK_WAVE_IN", null);
            File.Delete(path);
        }
    }

    /// <summary>Types the text into the send box, presses RX/TX and waits until it has all gone
    /// out; returns what the playback card wrote.</summary>
    private static float[] SendThroughPlayback(KeyMode mode, string text, Action<AppSettings>? setup = null)
    {
        string path = Path.Combine(Path.GetTempPath(), $"mm-out-{Guid.NewGuid():N}.wav");
        Environment.SetEnvironmentVariable("SHACK_WAVE_OUT", path);
        var s = new AppSettings();
        setup?.Invoke(s);
        var w = Open(s, mode);
        try
        {
            Field<RichTextBox>(w, "_txtSend").Text = text;
            var send = Field<Button>(w, "_btnTxSend");
            send.PerformClick();
            Assert.True(Field<bool>(w, "_txActive"));
            var keyer = mode == KeyMode.RttyAfsk ? (ITextKeyer)Field<RttyKeyer>(w, "_rttyKeyer") : Field<CwKeyer>(w, "_keyer");
            // CW lets go by itself once the box has gone out; RTTY stays keyed until RX is pressed.
            if (mode == KeyMode.RttyAfsk)
            {
                Assert.True(Until(() => Field<int>(w, "_txSentCount") >= text.Length && keyer.PendingCount == 0, 30000), "not all sent");
                send.PerformClick();
            }
            Assert.True(Until(() => !Field<bool>(w, "_txActive") && !keyer.IsSending, 30000), "still sending");
        }
        finally { w.Close(); Environment.SetEnvironmentVariable("SHACK_WAVE_OUT", null); }
        Until(() => false, 500);
        var (audio, _) = WavFile.Read(path);
        File.Delete(path);
        return audio;
    }

    [Fact]
    public void CwTypedAndSentComesOutAsCwOnThePlaybackCard()
    {
        var audio = SendThroughPlayback(KeyMode.CwAfsk, "TEST DE N0CALL", s => { s.Set("cw", "cursor_hz", "700"); s.Set("cw", "tx_wpm", 18); });
        var decoder = new CwDecoder { ToneHz = 700, BandwidthHz = 100 };
        var text = new System.Text.StringBuilder();
        decoder.TextDecoded += t => text.Append(t);
        for (int i = 0; i < audio.Length; i += 4800) decoder.Process(audio.Skip(i).Take(4800).ToArray(), 48000);
        Assert.Equal("TEST DE N0CALL", text.ToString().Trim());
    }

    [Fact]
    public void RttyFromTheCaptureCardShowsInTheReceivePane()
    {
        using var keyer = new RttyKeyer();
        string path = Wav(OnAir(keyer.RenderSamples("RYRY CQ DE N0CALL K\r\n")));
        Environment.SetEnvironmentVariable("SHACK_WAVE_IN", path);
        var s = new AppSettings();
        s.Set("rtty", "centre_hz", (keyer.MarkHz + 85).ToString(System.Globalization.CultureInfo.InvariantCulture));
        var w = Open(s, KeyMode.Rtty);
        try
        {
            var rx = Field<RichTextBox>(w, "_txtDecoded");
            Assert.True(Until(() => rx.Text.Contains("CQ DE N0CALL K"), 15000), "received: " + rx.Text);
        }
        finally
        {
            w.Close();
            Environment.SetEnvironmentVariable("SHACK_WAVE_IN", null);
            File.Delete(path);
        }
    }

    [Fact]
    public void RttyTypedAndSentComesOutOnThePlaybackCard()
    {
        var audio = SendThroughPlayback(KeyMode.RttyAfsk, "CQ DE N0CALL K", s =>
        {
            s.Set("rtty", "centre_hz", "2210");
            s.RttyAfskUsb = false;
        });
        var rx = new RttyReceiver();
        rx.Apply(new RttySettings(), 2125, false);
        var text = new System.Text.StringBuilder();
        rx.TextDecoded += t => text.Append(t);
        for (int i = 0; i < audio.Length; i += 4800) rx.Process(audio.Skip(i).Take(4800).ToArray(), 48000);
        Assert.Contains("CQ DE N0CALL K", text.ToString());
    }
}
