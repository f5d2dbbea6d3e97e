/*
 * Round-trip tests for the audio modes. Each test encodes or keys known content into samples, then
 * feeds them to the matching decoder in fixed blocks. SSTV and KG-STV pictures are compared with
 * Difference, a sampled mean channel error. CW, RTTY and Bleeps text and calls are compared
 * exactly or by containment. The voice clip and WAV player tests check lengths, levels and PTT
 * keying. Silence is appended before the decoders are flushed or ended.
 */
using System.Drawing;
using ShackAssistant.Helpers.Audio;
using ShackAssistant.Helpers.Audio.Bleeps;
using ShackAssistant.Helpers.Audio.Sstv;
using ShackAssistant.Helpers.Audio.Sstv.KgStv;

namespace ShackAssistant.Tests;

public class AudioTests
{
    /// <summary>Four colour bars over a grey ramp, easy to compare after a trip through the air.</summary>
    private static Bitmap TestPicture(int w, int h)
    {
        var bmp = new Bitmap(w, h);
        Color[] bars = [Color.Red, Color.Lime, Color.Blue, Color.White];
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
                bmp.SetPixel(x, y, y < h / 2 ? bars[x * 4 / w] : Color.FromArgb(x * 255 / w, x * 255 / w, x * 255 / w));
        return bmp;
    }

    /// <summary>Mean absolute difference per channel, 0–255, after scaling <paramref name="b"/> to <paramref name="a"/>'s size.</summary>
    private static double Difference(Bitmap a, Bitmap b)
    {
        // Scaling lets a decoded picture of a different size from the one sent still be compared.
        using var s = new Bitmap(b, a.Width, a.Height);
        double sum = 0;
        // Samples every third pixel from 2, skipping a 2-pixel border on each side.
        for (int y = 2; y < a.Height - 2; y += 3)
            for (int x = 2; x < a.Width - 2; x += 3)
            {
                Color p = a.GetPixel(x, y), q = s.GetPixel(x, y);
                sum += Math.Abs(p.R - q.R) + Math.Abs(p.G - q.G) + Math.Abs(p.B - q.B);
            }
        // (size-4+2)/3 counts the x values 2, 5, 8, … below size-2; for example, width 320 gives
        // 106, covering x from 2 to 317.
        return sum / (3.0 * ((a.Height - 4 + 2) / 3) * ((a.Width - 4 + 2) / 3));
    }

    /// <summary>
    /// Converts 16-bit PCM to floats from -1 up to just under 1 by dividing by 32768.
    /// </summary>
    private static float[] Floats(short[] s) => s.Select(v => v / 32768f).ToArray();

    private static void Feed(Action<float[]> process, float[] audio, int block = 4800)
    {
        // The last block is whatever remains, so it is shorter when the length is not a multiple
        // of block.
        for (int i = 0; i < audio.Length; i += block)
            process(audio.Skip(i).Take(block).ToArray());
    }

    [Theory]
    [InlineData("Martin M2")]
    [InlineData("PD50")]
    public void SstvPictureSurvivesEncodeAndDecode(string name)
    {
        var mode = SstvModes.ByName(name);
        using var picture = TestPicture(mode.Width, mode.Lines);
        var audio = Floats(SstvEncoder.Encode(mode, picture));
        var decoder = new SstvDecoder();
        Bitmap? got = null;
        SstvMode? heard = null;
        decoder.Finished += (bmp, m, partial) => { got = bmp; heard = m; };
        // One extra second of silence follows the picture and is fed in one-second blocks, before
        // EndNow is called.
        Feed(decoder.Process, audio.Concat(new float[48000]).ToArray(), 48000);
        decoder.EndNow();

        // The decoder is never told the mode, so this checks that the mode was recognised from the
        // audio alone.
        Assert.Equal(mode, heard);
        Assert.NotNull(got);
        Assert.True(Difference(picture, got!) < 20, $"picture differs by {Difference(picture, got!):0.0}");
    }

    [Fact]
    public void KgStvPictureAndCallSurviveEncodeAndDecode()
    {
        using var picture = TestPicture(320, 240);
        var sent = KgStvEncoder.Encode(picture, "N0CALL", conv: true);
        var decoder = new KgStvDecoder();
        Bitmap? got = null;
        decoder.Finished += (bmp, complete, call) => got = bmp;
        // Two seconds of silence follow the transmission, fed in the default 4800-sample blocks, a
        // tenth of a second each at 48 kHz.
        Feed(decoder.Process, Floats(sent.Samples).Concat(new float[48000 * 2]).ToArray());
        decoder.Flush();

        Assert.NotNull(got);
        Assert.Equal("N0CALL", decoder.Call);
        Assert.Equal(300, decoder.BlocksIn);
        Assert.True(Difference(picture, got!) < 20, $"picture differs by {Difference(picture, got!):0.0}");
    }

    [Fact]
    public void VoiceClipIsTrimmedAndNormalised()
    {
        // half a second of quiet, one second of a 440 Hz tone at −20 dBFS, half a second of quiet
        var clip = new float[96000];
        // Samples 24000 to 71999 make exactly one second of tone at 48 kHz.
        for (int i = 24000; i < 72000; i++) clip[i] = (float)(0.1 * Math.Sin(2 * Math.PI * 440 * i / 48000));
        var r = ClipProcessor.Process(clip, 48000);

        // The allowed length is the 48000-sample tone plus up to 80 ms on each side (2*48*80 =
        // 7680 samples) and 4800 samples of slack, so most of the surrounding quiet must be
        // trimmed.
        Assert.InRange(r.Samples.Length, 48000, 48000 + 2 * 48 * 80 + 4800);
        // The peak must land within half a dB of -1 dBFS.
        Assert.InRange(ClipProcessor.ToDb(ClipProcessor.Peak(r.Samples)), -1.5, -0.5);
    }

    [Fact]
    public void BleepsMessageArrivesWithTheSendersCall()
    {
        var wave = BleepsModem.Modulate(BleepsCode.Encode("n0call", "hello from the test bench 73", BleepsSpeed.Normal), 1000, 0.5, BleepsSpeed.Normal);
        // A fixed seed makes the noise, and so the test, repeatable.
        var rnd = new Random(7);
        var air = new float[48000 + wave.Length + 48000 * 3];
        // Band noise, the message, then the silence of a recording that has ended.
        for (int i = 0; i < air.Length; i++)
            air[i] = i < 48000 + wave.Length ? (float)(0.05 * (rnd.NextDouble() - 0.5)) + (i >= 48000 ? wave[i - 48000] : 0) : 0;
        var rx = new BleepsReceiver(30) { Threads = 1, Speeds = [BleepsSpeed.Normal] };
        Feed(rx.Feed, air);
        rx.Flush();

        // Exactly one message must carry a call; other messages without a call are allowed.
        var m = Assert.Single(rx.Messages, x => x.Call != null);
        // The call was sent as lowercase n0call and must come back in uppercase.
        Assert.Equal("N0CALL", m.Call);
        Assert.Equal("hello from the test bench 73", m.Text);
        Assert.True(m.Complete);
        // The centre frequency must be within 3 Hz of the 1000 Hz carrier plus the speed's offset.
        Assert.InRange(m.CenterHz, 1000 + BleepsSpeed.Normal.CenterOffset - 3, 1000 + BleepsSpeed.Normal.CenterOffset + 3);
    }

    private static string DecodeCw(float[] audio)
    {
        var decoder = new CwDecoder { ToneHz = 700, BandwidthHz = 100 };
        var text = new System.Text.StringBuilder();
        decoder.TextDecoded += t => text.Append(t);
        Feed(a => decoder.Process(a, 48000), audio);
        // Trim keeps leading or trailing spaces in the output from failing the comparison.
        return text.ToString().Trim();
    }

    [Theory]
    [InlineData(15)]
    [InlineData(32)]
    public void CwKeyedTextDecodesBack(int wpm)
    {
        using var keyer = new CwKeyer { Wpm = wpm, ToneHz = 700, PttLeadMs = 300 };
        Assert.Equal("CQ TEST DE N0CALL K", DecodeCw(Floats(keyer.RenderSamples("CQ TEST DE N0CALL K"))));
    }

    [Fact]
    public void CwDecoderPrintsNothingFromNoise()
    {
        var rnd = new Random(3);
        var noise = new float[48000 * 8];
        // Box–Muller: sqrt(-2 ln U1)·cos(2πU2) is standard normal, scaled here to σ 0.3. 1 -
        // NextDouble lies in (0,1], so the log never sees zero.
        for (int i = 0; i < noise.Length; i++) noise[i] = (float)(0.3 * Math.Sqrt(-2 * Math.Log(1 - rnd.NextDouble())) * Math.Cos(2 * Math.PI * rnd.NextDouble()));
        // Nothing at all may be printed, not even a single letter.
        Assert.Equal("", DecodeCw(noise));
    }

    [Fact]
    public void RttyKeyedTextIsReceivedBack()
    {
        using var keyer = new RttyKeyer();
        var audio = Floats(keyer.RenderSamples("RYRY CQ DE N0CALL 599 TU\r\n"));
        var rx = new RttyReceiver();
        // The receiver is tuned to the keyer's own mark tone, with default settings.
        rx.Apply(new RttySettings(), keyer.MarkHz);
        var text = new System.Text.StringBuilder();
        rx.TextDecoded += t => text.Append(t);
        Feed(a => rx.Process(a, 48000), audio.Concat(new float[24000]).ToArray());
        // Contains is used, so the RYRY lead and the line end are not checked.
        Assert.Contains("CQ DE N0CALL 599 TU", text.ToString());
    }

    [Fact]
    public void WavPlayerPlaysAFileToThePlaybackCard()
    {
        // Uses a fresh folder for each run, deleted at the end.
        string dir = Path.Combine(Path.GetTempPath(), "shack-wavplayer-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        string clip = Path.Combine(dir, "cq.wav"), played = Path.Combine(dir, "out.wav");
        // 12000 samples make a quarter second of 1 kHz at 48 kHz, with amplitude 0.5.
        var tone = Enumerable.Range(0, 12000).Select(i => (float)(0.5 * Math.Sin(2 * Math.PI * 1000 * i / 48000))).ToArray();
        WavFile.Write(clip, tone, 48000);
        // Set before the player is created and cleared after it is disposed; the test then reads
        // this file as what was played.
        Environment.SetEnvironmentVariable("SHACK_WAVE_OUT", played);
        var keyed = new List<bool>();
        using (var player = new WavPlayer())
        {
            // A null result means playback started; the last test shows a non-null result for a
            // bad file.
            Assert.Null(player.Play(clip, 0, on => keyed.Add(on)));
            var until = DateTime.UtcNow.AddSeconds(5);
            while (!player.Finished && DateTime.UtcNow < until) Thread.Sleep(20);
            Assert.True(player.Finished);
            player.Stop();
        }
        Environment.SetEnvironmentVariable("SHACK_WAVE_OUT", null);

        // PTT must be keyed exactly once on and once off.
        Assert.Equal([true, false], keyed);
        var (heard, rate) = WavFile.Read(played);
        Assert.Equal(48000, rate);
        Assert.True(heard.Length >= tone.Length);
        // The output may be longer than the tone, but its peak must stay near the 0.5 that was
        // written.
        Assert.InRange(heard.Max(), 0.45f, 0.55f);
        Directory.Delete(dir, true);
    }

    [Fact]
    public void BleepsMendsAWrongToneInAWord()
    {
        var tones = BleepsCode.Encode("N0CALL", "mended", BleepsSpeed.Fast).ToArray();
        // the first data symbol one tone off: one wrong bit in its Hamming word
        tones[12] = tones[12] ^ 1;
        var wave = BleepsModem.Modulate(tones, 1200, 0.5, BleepsSpeed.Fast);
        var audio = new float[24000].Concat(wave).Concat(new float[24000]).ToArray();
        // Reception starts half a symbol into the signal, after the 24000-sample lead.
        var found = BleepsModem.Receive(audio, 24000 + BleepsSpeed.Fast.SamplesPerSymbol / 2, 1200, speed: BleepsSpeed.Fast);

        // Receive's result is nullable, and the ! asserts that a message was found.
        Assert.Equal("N0CALL", found!.Message.Call);
        Assert.Equal("mended", found.Message.Text);
        Assert.True(found.Message.Complete);
        Assert.True(found.EndSeen);
    }

    [Fact]
    public void WavPlayerRefusesAFileThatIsNoWavAndLeavesPttAlone()
    {
        string bad = Path.GetTempFileName();
        // GetTempFileName creates an empty file, which is then filled with text that is not a WAV.
        File.WriteAllText(bad, "not audio");
        var keyed = new List<bool>();
        using var player = new WavPlayer();
        Assert.NotNull(player.Play(bad, 0, on => keyed.Add(on)));
        Assert.False(player.IsPlaying);
        // Play returns a message instead of throwing, and PTT is never keyed.
        Assert.Empty(keyed);
        File.Delete(bad);
    }
}
