using System.Diagnostics;
using System.Threading;

namespace ShackAssistant.Helpers.Audio;

/// <summary>
/// A clear tone for tuning, played on its own thread with its own device so
/// UI controls stay responsive. PTT is switched on through Ptt before the
/// tone and off when it ends; the tone stops by itself after MaxSeconds.
/// </summary>
public sealed class TuneTone : IDisposable
{
    public const int MaxSeconds = 10;

    public double ToneHz { set; get; } = 700;
    public double Volume { set; get; } = 0.5;
    public int DeviceIndex { set; get; }
    public Action<bool> Ptt { set; get; }

    public event Action Finished;
    /// <summary>The device could not keep playing. PTT is then released and
    /// Finished follows, so the button resets and nothing stays on a key.</summary>
    public event Action<string> Failed;

    private const int RampMs = 5; // soft edges, no key clicks

    private Thread _thread;
    private volatile bool _stop;
    private readonly ManualResetEventSlim _done = new(false);
    private readonly Stopwatch _clock = new();
    private double _phase;
    private int _in, _out;

    /// <summary>Peak level of the last block written, 0..1; the meter follows this.</summary>
    public double OutputPeak { private set; get; }
    /// <summary>
    /// The count starts at Start, before the device has opened.
    /// </summary>
    public int SecondsLeft => _thread != null ? System.Math.Max(0, MaxSeconds - (int)_clock.Elapsed.TotalSeconds) : 0;
    public bool IsRunning => _thread != null;

    public void Start()
    {
        // A second Start while playing does nothing. It becomes possible again only once Run has
        // cleared _thread.
        if (_thread != null) return;
        // The ramp counters are reset so every tone fades in again from silence.
        _stop = false; _in = _out = 0; _phase = 0;
        _done.Reset();
        _clock.Restart();
        _thread = new Thread(Run) { IsBackground = true, Name = "tune tone" };
        _thread.Start();
    }

    public void Stop() => _stop = true;

    private void Run()
    {
        try
        {
            // Keying happens before the device opens so the first part of the tone is transmitted.
            Ptt?.Invoke(true);
            const int rate = 48000;
            using (var player = new WaveOutPlayer(DeviceIndex, rate, 40))
            {
                string failure = null;
                // On a device failure the wait ends at once, not after the 10 second limit.
                player.Failed += m => { failure = m; _stop = true; _done.Set(); };
                player.Start(Fill);
                // Polls every 100 ms so the time limit applies even if Fill stops being called.
                while (!_done.Wait(100))
                {
                    if (_clock.Elapsed.TotalSeconds >= MaxSeconds) _stop = true; // safety
                }
                // Waits until the fade-out queued on the device has played, so the tone does not
                // cut off with a click.
                Thread.Sleep(player.BufferedMs + 60); // let the ramp-out drain
                player.Stop();
                if (failure != null) Failed?.Invoke(failure);
            }
        }
        catch (Exception ex)
        {
            AppLogger.App.Exception("tune tone", ex);
            Failed?.Invoke(ex.Message);
        }
        finally
        {
            // PTT is released on every exit path, including exceptions.
            Ptt?.Invoke(false);
            OutputPeak = 0;
            _thread = null;
            // Raised on the tone thread, so UI handlers must marshal to the UI thread.
            Finished?.Invoke();
        }
    }

    // A clear sine with a continuous phase so the pitch never steps, ramped in at
    // the start and out at the end. Returns how many frames this block covers.
    private int Fill(short[] buffer, int count)
    {
        const int rate = 48000;
        // At 48 kHz a 5 ms ramp is 240 frames.
        var rampFrames = Math.Max(1, RampMs * rate / 1000);
        // Clamps the pitch to between 50 Hz and the Nyquist limit of 24 kHz. A 700 Hz tone
        // advances the phase by about 0.0916 rad per frame.
        var delta = 2 * Math.PI * Math.Clamp(ToneHz, 50, rate / 2.0) / rate;
        var gain = Math.Clamp(Volume, 0, 1);
        var written = 0;
        for (var i = 0; i < count; i++)
        {
            double env;
            if (_stop)
            {
                // A fade-out that has finished ends the block early, and Run sees _done.
                if (_out >= rampFrames) { _done.Set(); break; }
                env = 0.5 * (1 + Math.Cos(Math.PI * _out / rampFrames));
                _out++;
            }
            else
            {
                env = _in < rampFrames ? 0.5 * (1 - Math.Cos(Math.PI * _in / rampFrames)) : 1;
                if (_in < rampFrames) _in++;
            }
            _phase += delta;
            if (_phase > 2 * Math.PI) _phase -= 2 * Math.PI;
            // Scaled to 30000 instead of 32767 to leave headroom at full volume.
            buffer[i] = (short)(Math.Sin(_phase) * env * gain * 30000);
            written++;
        }
        double peak = 0;
        for (var i = 0; i < written; i++)
        {
            var a = Math.Abs(buffer[i]) / 32768.0;
            if (a > peak) peak = a;
        }
        OutputPeak = peak;
        return written;
    }

    public void Dispose()
    {
        Stop();
        // A thread that has not stopped after two seconds is left running, and _done is still
        // disposed.
        _thread?.Join(2000);
        _done.Dispose();
    }
}
