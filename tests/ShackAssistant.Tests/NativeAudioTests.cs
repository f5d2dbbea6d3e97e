/*
 * Checks the two native sound jobs by pointing them at WAV files through environment variables.
 * The capture test writes a 16-bit mono 48 kHz file and expects the same samples back as floats.
 * The playback test feeds samples through a callback and then reads the header and data of the
 * file the player wrote. Each test sets its variable before it opens the device and clears it
 * afterwards, so a later test never finds a stale path.
 */
using System.Diagnostics;
using ShackAssistant.Helpers.Audio;

namespace ShackAssistant.Tests;

/// <summary>The sound card jobs, through the native stand-in's WAV-file devices (one test at a time: xunit.runner.json).</summary>
public class NativeAudioTests
{
    /// <summary>
    /// Builds a 700 Hz sine at 48 kHz with a peak of 10000, so the cast to short never overflows.
    /// For example, 9600 samples last 200 ms and 14400 samples last 300 ms.
    /// </summary>
    private static short[] Tone(int n)
    {
        var tone = new short[n];
        for (int i = 0; i < n; i++) tone[i] = (short)(10000 * Math.Sin(i * 2 * Math.PI * 700 / 48000));
        return tone;
    }

    [Fact]
    public void CaptureRecordsTheSamplesOfTheInputWav()
    {
        var tone = Tone(9600);
        string path = Path.Combine(Path.GetTempPath(), $"shack-in-{Guid.NewGuid():N}.wav");
        using (var w = new BinaryWriter(File.Create(path)))
        {
            // Writes the 44-byte PCM header: the RIFF size is 36 plus the data bytes, the fmt
            // chunk is 16 bytes long with format 1 and one channel at 48000 Hz, and the byte rate
            // is 96000 (48000 × 2 bytes).
            w.Write("RIFF".ToCharArray()); w.Write(36 + tone.Length * 2); w.Write("WAVEfmt ".ToCharArray());
            w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(48000); w.Write(96000);
            w.Write((short)2); w.Write((short)16); w.Write("data".ToCharArray()); w.Write(tone.Length * 2);
            foreach (var s in tone) w.Write(s);
        }
        // Must be set before WaveInCapture is built, because the capture reads its input file from
        // this variable.
        Environment.SetEnvironmentVariable("SHACK_WAVE_IN", path);
        var got = new List<float>();
        using (var capture = new WaveInCapture(0, 48000, 2400, 4))
        {
            // The handler can run on another thread while the loop below reads the count, so each
            // block is added under the lock.
            capture.SamplesAvailable += block => { lock (got) got.AddRange(block); };
            capture.Start();
            var clock = Stopwatch.StartNew();
            while (clock.ElapsedMilliseconds < 3000 && got.Count < tone.Length) Thread.Sleep(20);
            capture.Stop();
        }
        Environment.SetEnvironmentVariable("SHACK_WAVE_IN", null);
        File.Delete(path);

        Assert.True(got.Count >= tone.Length);
        // Every sample must equal short/32768 exactly and in the same order; for example 10000
        // becomes 0.30517578f. Any samples after the tone are ignored.
        for (int i = 0; i < tone.Length; i++) Assert.Equal(tone[i] / 32768f, got[i]);
    }

    [Fact]
    public void PlaybackWritesTheSamplesToTheOutputWavInRealTime()
    {
        var tone = Tone(14400);                                    // 300 ms
        string path = Path.Combine(Path.GetTempPath(), $"shack-out-{Guid.NewGuid():N}.wav");
        Environment.SetEnvironmentVariable("SHACK_WAVE_OUT", path);
        int next = 0;
        var clock = Stopwatch.StartNew();
        using (var player = new WaveOutPlayer(0, 48000, 40))
        {
            player.Start((buffer, count) =>
            {
                // Hands out the next slice of the tone; once the tone is used up this returns 0.
                int n = Math.Min(count, tone.Length - next);
                Array.Copy(tone, next, buffer, 0, n);
                next += n;
                return n;
            });
            while (clock.ElapsedMilliseconds < 3000 && player.PlayedMs < 300) Thread.Sleep(10);
            // Playback must be paced in real time, so 300 ms of audio cannot finish in much less
            // than 300 ms. The test allows 50 ms of slack.
            Assert.True(clock.ElapsedMilliseconds >= 250, $"played 300 ms in {clock.ElapsedMilliseconds} ms");
            player.Stop();
        }
        Environment.SetEnvironmentVariable("SHACK_WAVE_OUT", null);
        var wav = File.ReadAllBytes(path);
        File.Delete(path);

        // Byte 24 of a canonical WAV header holds the sample rate.
        Assert.Equal(48000, BitConverter.ToInt32(wav, 24));
        // Byte 40 holds the size of the data chunk in bytes; each 16-bit sample takes two of them.
        int samples = BitConverter.ToInt32(wav, 40) / 2;
        Assert.True(samples >= tone.Length, $"{samples} samples written");
        // Sample data starts right after the 44-byte header.
        for (int i = 0; i < tone.Length; i++) Assert.Equal(tone[i], BitConverter.ToInt16(wav, 44 + 2 * i));
    }
}
