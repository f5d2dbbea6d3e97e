using System.Diagnostics;
using System.Runtime.InteropServices;

namespace ShackAssistant.Helpers.Audio;

/// <summary>Fine waiting for keying and audio pacing: a 1 ms system timer period, and sleep-then-spin waits.</summary>
public static class PreciseTimer
{
    [DllImport("winmm.dll")] private static extern int timeBeginPeriod(int ms);
    [DllImport("winmm.dll")] private static extern int timeEndPeriod(int ms);

    /// <summary>Holds the system timer at 1 ms while it lives; where the call is missing it does nothing.</summary>
    public sealed class Period : IDisposable
    {
        private bool _held;

        public Period()
        {
            try { _held = timeBeginPeriod(1) == 0; }
            catch (DllNotFoundException) { }
            catch (EntryPointNotFoundException) { }
        }

        public void Dispose()
        {
            if (!_held) return;
            _held = false;
            try { timeEndPeriod(1); } catch (DllNotFoundException) { } catch (EntryPointNotFoundException) { }
        }
    }

    /// <summary>
    /// Waits until <paramref name="clock"/> reads <paramref name="targetMs"/>: sleeps while more than 2 ms
    /// are left, then spins. Returns early once <paramref name="abort"/> says so.
    /// </summary>
    public static void WaitUntil(Stopwatch clock, double targetMs, Func<bool> abort)
    {
        while (!abort())
        {
            double left = targetMs - clock.Elapsed.TotalMilliseconds;
            if (left <= 0) return;
            if (left > 2) Thread.Sleep((int)Math.Min(left - 1, 50));
            else Thread.SpinWait(50);
        }
    }
}
