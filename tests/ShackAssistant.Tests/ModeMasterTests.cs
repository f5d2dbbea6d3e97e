/*
 * Drives the CwWindow through its own controls and private members, reached by reflection. Audio
 * moves through WAV files named by the process-wide SHACK_WAVE_IN and SHACK_WAVE_OUT variables,
 * which every test clears in finally. Receive tests render a signal with the app's own keyer or
 * encoder, wrap it in a second of seeded noise on each side and wait for the decoded result. Send
 * tests let the window write its playback WAV and run that through a decoder. Until pumps messages
 * while waiting, and modal dialogs are answered from WinForms timers whose ticks run inside the
 * dialog's message loop.
 */
using System.Diagnostics;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using ShackAssistant.Forms;
using ShackAssistant.Helpers;
using ShackAssistant.Helpers.Audio;
using ShackAssistant.Helpers.Audio.Bleeps;
using ShackAssistant.Helpers.Audio.Sstv;
using ShackAssistant.Helpers.Audio.Sstv.KgStv;
using ShackAssistant.Models;

namespace ShackAssistant.Tests;

/// <summary>Mode Master's jobs, through its window and the sound-card stand-in's WAV devices.</summary>
public class ModeMasterTests
{
    /// <summary>
    /// Reads a private instance field declared on the object's runtime type; an unknown name
    /// throws, so a renamed field fails the test instead of passing quietly.
    /// </summary>
    private static T Field<T>(object o, string name) =>
        (T)o.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(o)!;

    /// <summary>
    /// Writes the key mode and afsk_alc_seen into the settings before the window is constructed,
    /// and gives it two PttControllers whose factory returns null.
    /// </summary>
    private static CwWindow Open(AppSettings s, KeyMode mode, Func<CwLogEntry, string?>? logQso = null, Func<string, bool>? knownPrefix = null,
        Func<(bool, long, string)>? rigState = null, Action<string>? setRigMode = null)
    {
        s.Set("cw", "key_mode", mode.ToString());
        s.Set("cw", "afsk_alc_seen", true);
        var w = new CwWindow(s, new PttController(s, () => null, "ptt_cw"), new PttController(s, () => null, "ptt_rtty"), logQso,
            knownPrefix: knownPrefix, rigState: rigState, setRigMode: setRigMode);
        w.Show();
        // One pump lets the newly shown window process its first queued messages before the caller
        // touches it.
        Application.DoEvents();
        return w;
    }

    /// <summary>Pumps the window's timers until the condition holds or the time is up.</summary>
    private static bool Until(Func<bool> done, int ms)
    {
        var clock = Stopwatch.StartNew();
        // Polls every 10 ms while letting timers and events run on this thread.
        while (!done() && clock.ElapsedMilliseconds < ms) { Application.DoEvents(); Thread.Sleep(10); }
        // The condition is checked once more after the deadline, so a result reached on the last
        // pump still counts.
        return done();
    }

    /// <summary>
    /// Writes a 16-bit mono PCM WAV at 48 kHz, the standard 44-byte header followed by the samples.
    /// </summary>
    private static string Wav(short[] samples)
    {
        string path = Path.Combine(Path.GetTempPath(), $"mm-{Guid.NewGuid():N}.wav");
        using var w = new BinaryWriter(File.Create(path));
        // Tags go out as char arrays because BinaryWriter.Write(string) would add a length prefix;
        // the RIFF size is 36 header bytes plus two bytes per sample.
        w.Write("RIFF".ToCharArray()); w.Write(36 + samples.Length * 2); w.Write("WAVEfmt ".ToCharArray());
        // fmt chunk of 16 bytes: format 1 (PCM), one channel, 48000 samples per second and 96000
        // bytes per second.
        w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(48000); w.Write(96000);
        w.Write((short)2); w.Write((short)16); w.Write("data".ToCharArray()); w.Write(samples.Length * 2);
        foreach (var v in samples) w.Write(v);
        // The using declaration closes the file as the method returns, before any caller opens it.
        return path;
    }

    [Fact]
    public void OpensFromTheMainWindowAndShowsEachOfItsSevenModes()
    {
        var s = new AppSettings();
        s.Set("cw", "afsk_alc_seen", true);
        // Saved first so the MainForm built next reads afsk_alc_seen as true.
        s.Save();
        var main = new MainForm();
        try
        {
            main.Show();
            Application.DoEvents();
            Field<ToolStripMenuItem>(main, "mnuCwMaster").PerformClick();
            var w = Field<CwWindow>(main, "_cwWindow");
            Assert.True(w.Visible);
            var box = Field<ComboBox>(w, "_cboMode");
            foreach (KeyMode mode in Enum.GetValues(typeof(KeyMode)))
            {
                // Items are matched through a public Mode property read by reflection, so any item
                // type that carries one will do.
                box.SelectedItem = box.Items.Cast<object>().First(i => i.GetType().GetProperty("Mode")?.GetValue(i) is KeyMode m && m == mode);
                Application.DoEvents();
                Assert.Equal(mode, Field<KeyMode>(w, "_mode"));
                Assert.Equal(mode is KeyMode.Sstv or KeyMode.KgStv, Field<SstvPanel>(w, "_sstvPanel").Visible);
                Assert.Equal(mode == KeyMode.Bleeps, Field<BleepsPanel>(w, "_bleepsPanel").Visible);
                // Relies on enum order: every mode up to and including RttyAfsk shows the split
                // text panes.
                Assert.Equal(mode <= KeyMode.RttyAfsk, Field<SplitContainer>(w, "_split").Visible);
            }
            w.Close();
        }
        finally { main.Dispose(); }
    }

    [Fact]
    public void AfskModesPutTheRigInTheirDataMode()
    {
        var set = new List<string>();
        string rig = "USB";
        // The rig reports 3.58 MHz and whatever mode was last set, since setRigMode updates rig as
        // well as recording the call.
        var w = Open(new AppSettings(), KeyMode.Cw, rigState: () => (true, 3_580_000L, rig), setRigMode: m => set.Add(rig = m));
        try
        {
            var box = Field<ComboBox>(w, "_cboMode");
            // The window opens in plain CW, which changes nothing, so only these two switches may
            // appear in the list.
            foreach (var mode in new[] { KeyMode.CwAfsk, KeyMode.RttyAfsk })
            {
                box.SelectedItem = box.Items.Cast<object>().First(i => i.GetType().GetProperty("Mode")?.GetValue(i) is KeyMode m && m == mode);
                Application.DoEvents();
            }
            // On 80 m too: CW-AFSK in the data mode, RTTY-AFSK in its own (PKTLSB by default), not the FSK mode RTTY.
            Assert.Equal(new[] { "PKTUSB", "PKTLSB" }, set);
        }
        finally { w.Close(); }
    }

    /// <summary>A second of quiet band noise, then the signal: the window skips the first half
    /// second of a device and measures the noise after that.</summary>
    private static short[] OnAir(short[] signal)
    {
        // Seed 5 makes the noise identical on every run; it stays within plus or minus 60 of
        // 32767.
        var rnd = new Random(5);
        // 48000 samples at 48 kHz is one second of noise before the signal and one after.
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
        // The cursor is set to 700 Hz, the keyer's tone, so the receiver listens at the signal's
        // pitch.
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

    [Fact]
    public void SkimmerTabListsEachStationWithItsCallAtItsPitch()
    {
        using var one = new CwKeyer { Wpm = 22, ToneHz = 700, PttLeadMs = 300 };
        using var two = new CwKeyer { Wpm = 25, ToneHz = 1200, PttLeadMs = 300 };
        // Two stations at different pitches and speeds, each sending its call four times over so
        // the skimmer has time to pick it out.
        var a = one.RenderSamples(string.Concat(Enumerable.Repeat("CQ CQ DE DL1ABC DL1ABC K ", 4)));
        var b = two.RenderSamples(string.Concat(Enumerable.Repeat("CQ TEST K1XYZ K1XYZ TEST ", 4)));
        // Each sample is the sum halved, so the mix cannot overflow a short; the shorter signal is
        // padded with zeros.
        string path = Wav(OnAir(Enumerable.Range(0, Math.Max(a.Length, b.Length))
            .Select(i => (short)(((i < a.Length ? a[i] : 0) + (i < b.Length ? b[i] : 0)) / 2)).ToArray()));
        Environment.SetEnvironmentVariable("SHACK_WAVE_IN", path);
        // Only these two calls pass the known-prefix check.
        var w = Open(new AppSettings(), KeyMode.CwAfsk, knownPrefix: call => call is "DL1ABC" or "K1XYZ");
        try
        {
            // Tab index 2 is the skimmer page.
            Field<TabControl>(w, "_view").SelectedIndex = 2;
            Application.DoEvents();
            // The skimmer page takes the place of the mode panels, which step aside.
            Assert.False(Field<SplitContainer>(w, "_split").Parent!.Visible);
            var skim = Field<CwSkimmer>(w, "_skimmer");
            // A station counts when it lies within 15 Hz of the expected pitch and carries the
            // expected call.
            bool Heard(double hz, string call) => skim.Stations().Any(s => Math.Abs(s.Hz - hz) < 15 && s.Call == call);
            // On failure the message lists every station heard, with pitch, call and text.
            Assert.True(Until(() => Heard(700, "DL1ABC") && Heard(1200, "K1XYZ"), 45000),
                string.Join(" | ", skim.Stations().Select(s => $"{s.Hz:0} {s.Call} {s.Text}")));
        }
        finally
        {
            // The tab is saved: the next window opens on the waterfall again.
            Field<TabControl>(w, "_view").SelectedIndex = 0;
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
        // The setup runs before Open, so the window is built with those settings in place.
        setup?.Invoke(s);
        var w = Open(s, mode);
        try
        {
            Field<RichTextBox>(w, "_txtSend").Text = text;
            var send = Field<Button>(w, "_btnTxSend");
            send.PerformClick();
            // One click of RX/TX must start transmitting at once.
            Assert.True(Field<bool>(w, "_txActive"));
            var keyer = mode == KeyMode.RttyAfsk ? (ITextKeyer)Field<RttyKeyer>(w, "_rttyKeyer") : Field<CwKeyer>(w, "_keyer");
            // CW lets go by itself once the box has gone out; RTTY stays keyed until RX is pressed.
            if (mode == KeyMode.RttyAfsk)
            {
                // RTTY is done when the sent count reaches the text length and the keyer queue is
                // empty; the second click returns it to receive.
                Assert.True(Until(() => Field<int>(w, "_txSentCount") >= text.Length && keyer.PendingCount == 0, 30000), "not all sent");
                send.PerformClick();
            }
            // Both the window's flag and the keyer must be idle before the window is closed.
            Assert.True(Until(() => !Field<bool>(w, "_txActive") && !keyer.IsSending, 30000), "still sending");
        }
        finally { w.Close(); Environment.SetEnvironmentVariable("SHACK_WAVE_OUT", null); }
        // Half a second of pumped messages after Close passes before the playback WAV is read.
        Until(() => false, 500);
        var (audio, _) = WavFile.Read(path);
        File.Delete(path);
        return audio;
    }

    [Fact]
    public void CwTypedAndSentComesOutAsCwOnThePlaybackCard()
    {
        // The window sends at 18 WPM on a 700 Hz cursor, and the decoder below listens at 700 Hz
        // within 100 Hz.
        var audio = SendThroughPlayback(KeyMode.CwAfsk, "TEST DE N0CALL", s => { s.Set("cw", "cursor_hz", "700"); s.Set("cw", "tx_wpm", 18); });
        var decoder = new CwDecoder { ToneHz = 700, BandwidthHz = 100 };
        var text = new System.Text.StringBuilder();
        decoder.TextDecoded += t => text.Append(t);
        // Feeds the audio in 4800-sample blocks, a tenth of a second at 48 kHz.
        for (int i = 0; i < audio.Length; i += 4800) decoder.Process(audio.Skip(i).Take(4800).ToArray(), 48000);
        // Trim drops spaces the decoder adds around words, so only the letters are compared.
        Assert.Equal("TEST DE N0CALL", text.ToString().Trim());
    }

    [Fact]
    public void RttyFromTheCaptureCardShowsInTheReceivePane()
    {
        using var keyer = new RttyKeyer();
        string path = Wav(OnAir(keyer.RenderSamples("RYRY CQ DE N0CALL K\r\n")));
        Environment.SetEnvironmentVariable("SHACK_WAVE_IN", path);
        var s = new AppSettings();
        // The centre goes 85 Hz above the keyer's mark tone, written with the invariant culture so
        // the decimal point is always a dot.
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
            // Together with a 2210 Hz centre; the receiver below is set to 2125 Hz with the same
            // false flag, 85 Hz below the centre, as in the capture test.
            s.RttyAfskUsb = false;
        });
        var rx = new RttyReceiver();
        rx.Apply(new RttySettings(), 2125, false);
        var text = new System.Text.StringBuilder();
        rx.TextDecoded += t => text.Append(t);
        for (int i = 0; i < audio.Length; i += 4800) rx.Process(audio.Skip(i).Take(4800).ToArray(), 48000);
        // Contains, so other characters decoded around the message do not fail the test.
        Assert.Contains("CQ DE N0CALL K", text.ToString());
    }

    /// <summary>Colour bars over a grey ramp.</summary>
    private static Bitmap Bars(int w, int h)
    {
        var bmp = new Bitmap(w, h);
        Color[] bars = [Color.Red, Color.Lime, Color.Blue, Color.White];
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
                bmp.SetPixel(x, y, y < h / 2 ? bars[x * 4 / w] : Color.FromArgb(x * 255 / w, x * 255 / w, x * 255 / w));
        return bmp;
    }

    /// <summary>Red, green and blue of the top bars' middles, which a picture that came through keeps.</summary>
    private static void AssertBars(Bitmap got)
    {
        // A quarter of the height lies in the middle of the bars' half.
        int y = got.Height / 4;
        // Samples at one, three and five eighths of the width, the middles of the red, green and
        // blue bars; only the main channel is checked, so colour drift in decoding is tolerated.
        Assert.True(got.GetPixel(got.Width / 8, y).R > 150, "red bar");
        Assert.True(got.GetPixel(got.Width * 3 / 8, y).G > 150, "green bar");
        Assert.True(got.GetPixel(got.Width * 5 / 8, y).B > 150, "blue bar");
    }

    [Fact]
    public void SstvPictureSentLandsInThePlaybackWav()
    {
        var mode = SstvModes.ByName("Robot 36");
        string path = Path.Combine(Path.GetTempPath(), $"mm-sstv-{Guid.NewGuid():N}.wav");
        Environment.SetEnvironmentVariable("SHACK_WAVE_OUT", path);
        var w = Open(new AppSettings(), KeyMode.Sstv);
        try
        {
            using var picture = Bars(mode.Width, mode.Lines);
            // SendRequested is called directly with the mode and picture, as the panel's send
            // would, and the transmitter must be running straight after.
            Field<SstvPanel>(w, "_sstvPanel").SendRequested(mode, picture);
            var tx = Field<SstvTransmitter>(w, "_sstvTx");
            Assert.True(tx.IsRunning);
            Assert.True(Until(() => !tx.IsRunning, 60000), "still sending");
        }
        finally { w.Close(); Environment.SetEnvironmentVariable("SHACK_WAVE_OUT", null); }
        var (audio, _) = WavFile.Read(path);
        File.Delete(path);
        var decoder = new SstvDecoder();
        Bitmap? got = null;
        // Finished may fire more than once; the last bitmap it hands over is the one checked.
        decoder.Finished += (bmp, m, partial) => got = bmp;
        // One-second blocks of 48000 samples, then EndNow so a picture still in progress is handed
        // over.
        for (int i = 0; i < audio.Length; i += 48000) decoder.Process(audio.Skip(i).Take(48000).ToArray());
        decoder.EndNow();
        Assert.NotNull(got);
        AssertBars(got!);
    }

    // The gallery file is there before the decoder has finished writing it.
    private static bool Written(string png)
    {
        // Loading a PNG that is still being written throws ArgumentException, which here means not
        // yet complete.
        try { using var b = new Bitmap(png); return true; }
        catch (ArgumentException) { return false; }
    }

    // Decodes the WAV through the window's own file decoder, waits for the new picture that fits
    // the pattern in the gallery, and hands it to the check.
    private static void DecodeIntoGallery(KeyMode mode, string path, string pattern, Action<string> check)
    {
        string gallery = CwWindow.SstvFolder("rx");
        // Files already in the gallery are recorded, so only pictures added by this decode are
        // counted.
        var before = Directory.Exists(gallery) ? Directory.GetFiles(gallery, pattern) : [];
        var w = Open(new AppSettings(), mode);
        try
        {
            typeof(CwWindow).GetMethod("DecodeSstvWavFile", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(w, [path]);
            string[] Added() => Directory.Exists(gallery) ? Directory.GetFiles(gallery, pattern).Except(before).ToArray() : [];
            // Waits up to 30 s until a new file matching the pattern exists and can be loaded.
            Assert.True(Until(() => Added() is { Length: > 0 } a && Written(a[0]), 30000), "nothing in the gallery");
            check(Added()[0]);
            // Every added file is deleted; finally removes the input WAV too.
            foreach (var f in Added()) File.Delete(f);
        }
        finally { w.Close(); File.Delete(path); }
    }

    [Fact]
    public void SstvWavDecodesIntoTheGallery()
    {
        var mode = SstvModes.ByName("Robot 36");
        using var picture = Bars(mode.Width, mode.Lines);
        DecodeIntoGallery(KeyMode.Sstv, Wav(OnAir(SstvEncoder.Encode(mode, picture))), "*_wav.png", png =>
        {
            using var got = new Bitmap(png);
            AssertBars(got);
        });
    }

    [Fact]
    public void KgStvWavDecodesIntoTheGalleryNamedWithTheSendersCall()
    {
        using var picture = Bars(320, 240);
        // The KG-STV encoding carries the call, and the gallery file is named with it.
        DecodeIntoGallery(KeyMode.KgStv, Wav(OnAir(KgStvEncoder.Encode(picture, "N0CALL", conv: true).Samples)), "*_N0CALL.png", png =>
        {
            Assert.Contains("_wav_N0CALL", png);
            using var got = new Bitmap(png);
            AssertBars(got);
        });
    }

    [Fact]
    public void BleepsSendsAMessageAndReceivesOne()
    {
        var s = new AppSettings { StationCallsign = "N0CALL" };
        string sent = Path.Combine(Path.GetTempPath(), $"mm-bleeps-{Guid.NewGuid():N}.wav");
        Environment.SetEnvironmentVariable("SHACK_WAVE_OUT", sent);
        var w = Open(s, KeyMode.Bleeps);
        try
        {
            // Sends through the panel's send delegate, as its button would; Bleeps uses an
            // SstvTransmitter of its own.
            Field<BleepsPanel>(w, "_bleepsPanel").SendRequested!("hello from the bench");
            var tx = Field<SstvTransmitter>(w, "_bleepsTx");
            Assert.True(tx.IsRunning);
            Assert.True(Until(() => !tx.IsRunning, 60000), "still sending");
        }
        finally { w.Close(); Environment.SetEnvironmentVariable("SHACK_WAVE_OUT", null); }

        // What went out comes back in through the capture card, after a second of band noise.
        var (audio, _) = WavFile.Read(sent);
        File.Delete(sent);
        // The floats read back are scaled to 16-bit shorts before the noise is wrapped around
        // them.
        string heard = Wav(OnAir(audio.Select(v => (short)(v * 32767)).ToArray()));
        Environment.SetEnvironmentVariable("SHACK_WAVE_IN", heard);
        // A second window with the same settings receives what the first sent.
        w = Open(s, KeyMode.Bleeps);
        try
        {
            var seen = Field<Dictionary<BleepsReceiver.Message, (long, DateTime, string, bool)>>(w, "_bleepsSeen");
            Assert.True(Until(() => seen.Keys.Any(m => m.Complete && m.Text == "hello from the bench"), 60000),
                "heard: " + string.Join(" | ", seen.Keys.Select(m => m.Text)));
            // The first complete message must carry the callsign from the settings, so the
            // sender's call travels with the text.
            Assert.Equal("N0CALL", seen.Keys.First(m => m.Complete).Call);
        }
        finally
        {
            w.Close();
            Environment.SetEnvironmentVariable("SHACK_WAVE_IN", null);
            File.Delete(heard);
        }
    }

    [Fact]
    public void QuickLogHandsTheQsoToTheLogbook()
    {
        var logged = new List<CwLogEntry>();
        var w = Open(new AppSettings(), KeyMode.Cw, e => { logged.Add(e); return null; });
        try
        {
            // A lookup that answers after another call was typed fills nothing in.
            var answer = new TaskCompletionSource<QrzInfo?>();
            var panel = Field<QuickLogPanel>(w, "_quickLog");
            // The lookup returns a task held open until SetResult, so the call box can change
            // while it is still pending.
            panel.QrzLookup = _ => answer.Task;
            Field<TextBox>(w, "_qCall").Text = "G4ABC";
            panel.Lookup();
            Field<TextBox>(w, "_qCall").Text = "DL1ABC";
            answer.SetResult(new QrzInfo("G4ABC", "John", "IO91", "", "", "", ""));
            // Pumps 200 ms so the late answer has been handled before the name is checked.
            Until(() => false, 200);
            Assert.Equal("", Field<TextBox>(w, "_qName").Text);
            Field<TextBox>(w, "_qName").Text = "Hans";
            Field<ComboBox>(w, "_qRstS").Text = "599";
            Field<ComboBox>(w, "_qRstR").Text = "579";
            Field<ComboBox>(w, "_qBand").Text = "20m";
            Field<Button>(w, "_qLog").PerformClick();
            Application.DoEvents();
        }
        finally { w.Close(); }
        // Read after the window is closed, and exactly one entry must have been handed over.
        var e = Assert.Single(logged);
        // The mode comes out as CW because the window was opened in CW mode.
        Assert.Equal(("DL1ABC", "Hans", "599", "579", "20m", "CW"), (e.Callsign, e.Name, e.RstSent, e.RstReceived, e.Band, e.Mode));
    }

    [Fact]
    public void MacroEditorSavesTheMacroItWasOpenedOn()
    {
        var w = Open(new AppSettings(), KeyMode.Cw);
        // The editor is modal: a timer answers it the way an operator would, and presses Save.
        var answer = new System.Windows.Forms.Timer { Interval = 100 };
        answer.Tick += (_, _) =>
        {
            if (Application.OpenForms.OfType<CwMacroForm>().FirstOrDefault() is not { } f) return;
            // Stopping at once makes the timer answer the editor only once.
            answer.Stop();
            Field<TextBox>(f, "_text").Text = "CQ MM TEST {MYCALL} K";
            // Only the form's direct child controls are searched for the Save button.
            f.Controls.Cast<Control>().OfType<Button>().First(b => b.Text == "Save").PerformClick();
        };
        try
        {
            answer.Start();
            // EditMacros blocks until the modal editor closes, so the timer does its work inside
            // this call.
            typeof(CwWindow).GetMethod("EditMacros", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(w, [3]);
        }
        finally { answer.Dispose(); w.Close(); }
        // Reloading from storage proves that macro 3, the one the editor was opened on, was saved.
        Assert.Equal("CQ MM TEST {MYCALL} K", CwMacros.Load().ActiveSet.Macros[3].Text);
    }

    [Fact]
    public void ADamagedMacroFileIsKeptAsideBeforeTheDefaultsAreSaved()
    {
        string path = AppSettings.UserCwMacroFile();
        // The user's current macro file is kept so finally can put it back, or delete the test's
        // copy when there was none.
        string? before = File.Exists(path) ? File.ReadAllText(path) : null;
        // Truncated JSON that cannot be parsed.
        const string damaged = "{ \"Active\": \"Mine\", \"Sets\": [ { \"Name\": \"Mine\", ";
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, damaged);
            // Loading falls back to the default sets, which include one named Contest, and the
            // damaged text is copied beside the file first.
            Assert.Contains(CwMacros.Load().Sets, s => s.Name == "Contest");
            Assert.Equal(damaged, File.ReadAllText(path + ".damaged"));
        }
        finally
        {
            if (before != null) File.WriteAllText(path, before);
            else File.Delete(path);
            File.Delete(path + ".damaged");
        }
    }

    [Fact]
    public void DriveSliderIsOffAtTheBottomFullAtTheTopAndATenthOfADecibelAStep()
    {
        var w = Open(new AppSettings(), KeyMode.CwAfsk);
        try
        {
            var drive = Field<TrackBar>(w, "_tbDrive");
            double Gain() => (double)typeof(CwWindow).GetProperty("DriveGain", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(w)!;
            drive.Value = 0;
            // At zero the gain is exactly 0, not a small decibel value.
            Assert.Equal(0, Gain());
            drive.Value = drive.Maximum;
            // Full scale gives unity gain to six decimals.
            Assert.Equal(1, Gain(), 6);
            drive.Value = drive.Maximum - 60;
            // Sixty steps below the top is -6 dB, a gain of 10^(-6/20), about 0.501, so each step
            // is a tenth of a decibel.
            Assert.Equal(Math.Pow(10, -6 / 20.0), Gain(), 6);
            Assert.Equal("-6.0 dB", Field<Label>(w, "_lblDrive").Text);
        }
        finally { w.Close(); }
    }

    [Fact]
    public void CameraPictureBecomesThePictureToSendAlone()
    {
        var w = Open(new AppSettings(), KeyMode.Sstv);
        var panel = Field<SstvPanel>(w, "_sstvPanel");
        // Both dialogs are modal: a timer takes the picture once the camera gives one, then
        // answers that the photo goes alone.
        var answer = new System.Windows.Forms.Timer { Interval = 100 };
        answer.Tick += (_, _) =>
        {
            // While the camera form is open, the tick presses Take only once the button is
            // enabled, and does nothing else that tick.
            if (Application.OpenForms.OfType<CameraForm>().FirstOrDefault() is { } cam)
            {
                var take = Field<Button>(cam, "_btnTake");
                if (take.Enabled) take.PerformClick();
                return;
            }
            var ask = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text.Contains("Camera"));
            // After that, the question form whose title contains Camera is searched a few levels
            // deep for the Only the photo button; ticks go on until finally disposes the timer.
            var alone = ask?.Controls.Cast<Control>().SelectMany(c => c.Controls.Cast<Control>()).SelectMany(c => c.Controls.Cast<Control>().Prepend(c))
                .OfType<Button>().FirstOrDefault(b => b.Text == "Only the photo");
            alone?.PerformClick();
        };
        try
        {
            // The template starts with a text layer, so the test shows that choosing the photo
            // alone drops it.
            Field<SstvTemplate>(panel, "_template").Layers.Add(new SstvLayer { Text = "CQ" });
            answer.Start();
            // TakeCameraPicture blocks until both modal dialogs have closed.
            typeof(SstvPanel).GetMethod("TakeCameraPicture", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(panel, null);
            var now = Field<SstvTemplate>(panel, "_template");
            Assert.EndsWith("_camera.png", now.Background);
            Assert.True(File.Exists(now.Background));
            Assert.Empty(now.Layers);
        }
        finally { answer.Dispose(); w.Close(); }
    }
}
