/*
 * Plays one transmission at a time on a background thread. Start records the length and launches
 * Run. Run keys PTT, waits the lead, and streams samples scaled by Volume to a WaveOutPlayer
 * through a fill callback. It then waits for the end, a failure or Stop, lets the buffer drain,
 * holds the tail and unkeys. The volume, abort and peak fields are volatile because the caller and
 * the audio callback share them. Finished fires on the worker thread after IsRunning has become
 * false.
 */
namespace ShackAssistant.Helpers.Audio.Sstv;

/// <summary>Plays encoded SSTV audio on a sound card, keying PTT around it with a lead and a tail.</summary>
public sealed class SstvTransmitter : IDisposable
{
    private Thread? _thread;
    private WaveOutPlayer? _player;
    private volatile bool _abort;
    private volatile float _peak;
    private volatile float _volume = 1f;

    /// <summary>The argument is null when playback completed, otherwise the reason (error or "stopped").</summary>
    public event Action<string?>? Finished;

    public bool IsRunning => _thread != null;
    public double TotalSeconds { get; private set; }
    public double PlayedSeconds => Math.Min(TotalSeconds, Math.Max(0, _player?.PlayedMs ?? 0) / 1000.0);
    public double Volume { get => _volume; set => _volume = (float)Math.Clamp(value, 0, 1); }
    public double OutputPeak => _peak;

    public void Start(short[] samples, int deviceIndex, Action<bool>? ptt, int leadMs, int tailMs)
    {
        // A Start while a transmission is running is ignored.
        if (IsRunning) return;
        _abort = false;
        // Length assumes 48000 Hz, the rate Run opens the player with.
        TotalSeconds = samples.Length / 48000.0;
        _thread = new Thread(() => Run(samples, deviceIndex, ptt, leadMs, tailMs)) { IsBackground = true, Name = "SSTV TX" };
        _thread.Start();
    }

    /// <summary>
    /// Only sets the flag. The callback and the wait loop in Run notice it within one block or 50
    /// ms, and neither Stop nor Dispose waits for the thread.
    /// </summary>
    public void Stop() => _abort = true;

    private void Run(short[] samples, int deviceIndex, Action<bool>? ptt, int leadMs, int tailMs)
    {
        string? why = null;
        try
        {
            ptt?.Invoke(true);
            if (leadMs > 0) Thread.Sleep(leadMs);

            using var player = new WaveOutPlayer(deviceIndex, 48000, 100);
            _player = player;

            var done = new ManualResetEventSlim();
            player.Failed += m => { why = m; done.Set(); };
            int at = 0;
            player.Start((buf, count) =>
            {
                // After an abort or the last sample, the callback signals done and returns 0
                // without filling.
                if (_abort || at >= samples.Length) { done.Set(); return 0; }
                int n = Math.Min(count, samples.Length - at);
                float v = _volume;
                int peak = 0;
                for (int i = 0; i < n; i++)
                {
                    int s = (int)Math.Round(samples[at + i] * v);
                    buf[i] = (short)Math.Clamp(s, short.MinValue, short.MaxValue);
                    peak = Math.Max(peak, Math.Abs(s));
                }
                _peak = peak / 32767f;
                // The final partial block is padded with zeros.
                if (n < count) Array.Clear(buf, n, count - n);
                at += n;
                return count;
            });
            while (!done.Wait(50)) { if (_abort) break; }
            // Sleeps for the player's buffered time plus 50 ms, so queued audio finishes before
            // Stop.
            if (!_abort) Thread.Sleep(player.BufferedMs + 50);  // let the buffered audio drain
            player.Stop();
            // A failure message from the player takes precedence over "stopped".
            if (_abort && why == null) why = "stopped";
            if (tailMs > 0 && !_abort) Thread.Sleep(tailMs);    // keep PTT for the tail
        }
        catch (Exception ex)
        {
            AppLogger.App.Exception("SSTV transmit", ex);
            why = ex.Message;
        }
        finally
        {
            // PTT is released on every exit, and any exception from the callback is swallowed so
            // Finished still fires.
            try { ptt?.Invoke(false); } catch { }
            _peak = 0;
            _player = null;
            _thread = null;
            Finished?.Invoke(why);
        }
    }

    public void Dispose() => Stop();
}
