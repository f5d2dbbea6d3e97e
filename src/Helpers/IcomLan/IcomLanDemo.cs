using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ShackAssistant.Helpers.IcomLan;

/// <summary>
/// Radio scope demo source. It sends fake sweeps so the panadapter can be tried
/// away from a real radio. It uses the same <see cref="ScopeSweep"/> hand-off
/// as the real sources, so the client handles it the same way.
///
/// FAKE SIGNALS: most of the band is a quiet grass-ish floor. Signals sit on
/// a 1.5 kHz grid, and a position-indexed hash decides which grid slots carry
/// one. Some are steady, some blink, and some are broad patches that come and
/// go. Because the hash is stateless and indexed by frequency, the signals
/// stay put while the span or centre changes. Span, frequency, levels and
/// settings are answered the way a real radio would answer them.
/// </summary>
public static class IcomLanDemo
{
    public const int Points = 475;
    public const int AmpMax = 160;
    public const int SweepMs = 50;

    public static readonly int[] UsedChannels = [1, 2, 3, 5, 8, 12, 20, 42];

    private static System.Threading.Timer? _timer;
    private static long _hz = 14074000;
    private static long _halfSpan = 25000; // 50 kHz
    private static readonly Random Rnd = new(7610);
    private static Func<long>? _rigHz;
    private static int _meterTick;

    private static readonly Dictionary<RxLevel, int> Levels = new()
    {
        [RxLevel.RfGain] = 255,
        [RxLevel.Squelch] = 0,
        [RxLevel.Att] = 0,
        [RxLevel.Preamp] = 1,
    };

    private static readonly Dictionary<RigSetting, int> Settings = new()
    {
        [RigSetting.Mode] = 257,
        [RigSetting.Agc] = 2,
        [RigSetting.Nb] = 0,
        [RigSetting.Nr] = 0,
        [RigSetting.Split] = 0,
        [RigSetting.Tuner] = 0,
        [RigSetting.AfGain] = 128,
        [RigSetting.RfPower] = 255,
        [RigSetting.ScopeFixed] = 0,
        [RigSetting.ScopeRef] = 0,
        [RigSetting.ScopeVbw] = 0,
        [RigSetting.ScopeHold] = 0,
        [RigSetting.Data] = 0,
        [RigSetting.IpPlus] = 0,
        [RigSetting.MicGain] = 128,
        [RigSetting.ModInput] = 0,
        [RigSetting.Width] = 34,
        [RigSetting.Shape] = 0,
        [RigSetting.PbtIn] = 128,
        [RigSetting.PbtOut] = 128,
        [RigSetting.AutoNotch] = 0,
        [RigSetting.ManualNotch] = 0,
        [RigSetting.Antenna] = 0,
        [RigSetting.Vfo] = 209,
        [RigSetting.Duplex] = 0,
        [RigSetting.Tone] = 0,
        [RigSetting.Tsql] = 0,
        [RigSetting.ToneFreq] = 885,
        [RigSetting.TsqlFreq] = 885,
        [RigSetting.OtherFreq] = 707400,
        [RigSetting.DataModInput] = 5,
        [RigSetting.AccModLevel] = 128,
        [RigSetting.UsbModLevel] = 128,
        [RigSetting.LanModLevel] = 128,
    };

    public static bool Running => _timer != null;

    /// <summary>Current centre, Hz.</summary>
    public static long Hz
    {
        get => Interlocked.Read(ref _hz);
        // A non-positive centre is ignored, and the previous one is kept.
        set { if (value > 0) Interlocked.Exchange(ref _hz, value); }
    }
    
    /// <summary>Start. rigHz gives "the rig's frequency right now", so the demo
    /// follows the rig around instead of parking its scope on one frequency.
    /// Null or a non-positive value means unknown, and the demo's own centre
    /// applies instead.
    /// </summary>
    public static string? Start(Func<long>? rigHz)
    {
        if (Running) return null;

        // A real radio on the network takes priority - starting up the
        // demo over the top of it would leave operators puzzled.
        if (IcomLanScope.IsAvailable)
            return "a radio on the network is connected - the demo is not needed";
            
        _rigHz = rigHz;

        IcomLanScope.SpanRequested += OnSpan;
        IcomLanScope.VfoRequested += OnVfo;
        IcomLanScope.MemoryRequested += OnMemory;
        IcomLanScope.BankRequested += OnBank;
        IcomLanScope.LevelRequested += OnLevel;
        IcomLanScope.LevelsReadRequested += OnLevelsRead;
        IcomLanControl.Requested += OnSetting;
        IcomLanControl.ReadRequested += OnSettingsRead;

        // Start off looking like an IC-7610 so the controls show that
        // radio's own labels. The client's own rig picker can still change it.
        IcomLanScope.Caps = RxCaps.For("IC-7610");
        // The first sweep comes after one period, then one every 50 ms, which is 20 per second.
        _timer = new System.Threading.Timer(_ => Tick(), null, SweepMs, SweepMs);
        // The handlers are attached before the scope is marked available, so requests that follow
        // availability reach the demo.
        IcomLanScope.SetAvailable(true);
        // This reports "no memory channel" so the client starts in VFO state.
        OnVfo();
        AppLogger.Hamlib.Info("Radio scope demo on");
        return null;
    }

    public static void Stop()
    {
        if (!Running) return;        
        // The handlers are detached on Stop so that a later Start does not attach them twice.
        _timer?.Dispose();
        _timer = null;
        IcomLanScope.SpanRequested -= OnSpan;
        IcomLanScope.VfoRequested -= OnVfo;
        IcomLanScope.MemoryRequested -= OnMemory;
        IcomLanScope.BankRequested -= OnBank;
        IcomLanScope.LevelRequested -= OnLevel;
        IcomLanScope.LevelsReadRequested -= OnLevelsRead;
        IcomLanControl.Requested -= OnSetting;
        IcomLanControl.ReadRequested -= OnSettingsRead;
        IcomLanScope.SetAvailable(false);
        AppLogger.Hamlib.Info("Radio scope demo off");
    }
    public static long CentreHz()
    {
        // A null provider, or a result of zero or less, falls back to the demo's own centre.
        long rigHz = _rigHz?.Invoke() ?? 0;
        return rigHz > 0 ? rigHz : Hz;
    }
    private static void OnLevel(RxLevel kind, int value)
    {
        // The lock is needed because OnLevelsRead snapshots this dictionary on a pool thread.
        lock (Levels) Levels[kind] = value;
    }

    /// The client asked for a fresh poll: hand every level back a beat later, as a
    /// radio would.
    private static void OnLevelsRead()
    {
        _ = Task.Run(async () =>
        {
            await Task.Delay(40);
            KeyValuePair<RxLevel, int>[] snapshot;
            lock (Levels) snapshot = Levels.ToArray();
            foreach (KeyValuePair<RxLevel, int> kv in snapshot)
                IcomLanScope.ReportLevel(kv.Key, kv.Value);
        });
    }
    private static void OnSetting(RigSetting s, int value)
    {
        _ = Task.Run(async () =>
        {
            await Task.Delay(30);
            // The short delay mimics the radio's answer arriving after the request, instead of
            // inside the caller's event.
            if (s == RigSetting.Vfo)
            {
                // Only these two values are stored for Vfo, but the request is echoed back
                // whatever its value.
                if (value is 0xD0 or 0xD1)
                {
                    lock (Settings) Settings[s] = value;
                }
            }
            else
            {
                lock (Settings) Settings[s] = value;
            }
            IcomLanControl.Report(s, value);
        });
    }
    private static void OnSettingsRead(RigSetting[]? only)
    {
        _ = Task.Run(async () =>
        {
            await Task.Delay(40);
            KeyValuePair<RigSetting, int>[] snapshot;
            lock (Settings)
                snapshot = Settings.Where(kv => only == null || only.Contains(kv.Key)).ToArray();
            foreach (KeyValuePair<RigSetting, int> kv in snapshot)
                IcomLanControl.Report(kv.Key, kv.Value);
        });
    }

    // The client's span request is only stored; the next sweep uses it.
    private static void OnSpan(long halfSpanHz)
    {
        // The value is taken as given. No range check is made here.
        Interlocked.Exchange(ref _halfSpan, halfSpanHz);
    }
    
    // Back to VFO: report a beat later that no memory channel is selected.
    private static void OnVfo()
    {
        _ = Task.Run(async () =>
        {
            await Task.Delay(40);
            IcomLanScope.ReportMemory(false, 0, "");
        });
    }

    // Channels listed in UsedChannels "exist". A step moves on to the next
    // used one in that direction, and the channel it lands on reports its
    // demo name.
    private static void OnMemory(int from, int step)
    {
        _ = Task.Run(async () =>
        {
            await Task.Delay(40);
            int dir = step < 0 ? -1 : 1;
            // A step of 0 checks the starting channel itself, and any other step moves one first.
            // The loop is bounded by MemLast, so a search that finds nothing gives up without a
            // report.
            int ch = IcomLanScope.WrapChannel(step == 0 ? from : from + dir);
            for (int i = 0; i < IcomLanScope.MemLast; i++)
            {
                if (Array.IndexOf(UsedChannels, ch) >= 0)
                {
                    IcomLanScope.ReportMemory(true, ch, DemoName(ch));
                    return;
                }
                ch = IcomLanScope.WrapChannel(ch + dir);
            }
        });
    }

    private static void OnBank(int bank)
    {
        _ = Task.Run(async () =>
        {
            await Task.Delay(40);
            IcomLanScope.ReportBank(bank);
            // Step 0 with MemFirst reports the first used channel at or after MemFirst.
            OnMemory(IcomLanScope.MemFirst, 0); // the first used channel of the new bank
        });
    }

    internal static string DemoName(int ch) => ch switch
    {
        1 => "FT8 20m",
        2 => "FT8 40m",
        5 => "CW QRP",
        8 => "PI2NOS",
        12 => "SSB 20m",
        20 => "Beacon",
        42 => "Net",
        _ => ""
    };

    private static void Tick()
    {
        // Same pump - the meters get a made-up steady state.
        if (IcomLanControl.MetersWanted)
        {
            int t = Interlocked.Increment(ref _meterTick);
            // The S meter swings between 45 and 95. At 50 ms per tick, one cycle takes about 1.3
            // s.
            IcomLanControl.ReportMeter(RigMeter.S, 70 + (int)(25 * Math.Sin(t / 4.0)));
            IcomLanControl.ReportMeter(RigMeter.Po, 0);
            IcomLanControl.ReportMeter(RigMeter.Alc, 0);
        }

        // The meter work above still runs when no scope is wanted. Only the sweep is skipped.
        if (!IcomLanScope.Wanted) return; // nobody's watching - don't bother
        try
        {
            // Errors are only logged, so a timer callback never throws and the sweeps keep coming.
            IcomLanScope.Deliver(Sweep(CentreHz(), Interlocked.Read(ref _halfSpan), Environment.TickCount64));
        }
        catch (Exception ex)
        {
            AppLogger.Hamlib.Warn($"Radio scope demo: {ex.Message}");
        }
    }

    /// <summary>The fake spectrum itself. It is exposed so the window can
    /// demonstrate its overlays without the timer running. The sweep covers
    /// centre ± half span in <see cref="Points"/> points. ms is a tick count
    /// that animates the blinking signals.</summary>
    public static ScopeSweep Sweep(long centreHz, long halfSpanHz, long ms)
    {
        long window_start = centreHz - halfSpanHz;
        long window_end = centreHz + halfSpanHz;
        // Example: a 25 kHz half span gives 50000 / 474, about 105.5 Hz per point, and the last
        // point lands exactly on the window end.
        double bin = (window_end - window_start) / (double)(Points - 1); // Hz per point
        byte[] data = new byte[Points];
        for (int i = 0; i < Points; i++)
        {
            double hz;
            // Random is not thread-safe, and Sweep can be called from the window while a timer
            // tick is running, so each draw is locked. The floor lands between 18 and 32.
            lock (Rnd) hz = 18 + Rnd.NextDouble() * 14; // the quiet floor
            long f = window_start + (long)(i * bin);
            // Signals sit on a 1.5 kHz grid; look at the neighbouring slots.
            for (long k = f / 1500 - 2; k <= f / 1500 + 2; k++)
            {
                uint h = Hash(k);
                // One slot in five carries a signal. The other hash bits then choose its offset,
                // height and kind independently.
                if (h % 5 != 0) continue;
                long sig = k * 1500 + (h >> 8) % 600;
                // The peak height runs from 40 to 129, which stays under AmpMax.
                double amp = 40 + ((h >> 16) % 90);
                double d = Math.Abs(f - sig);
                switch ((h >> 4) % 3) // steady; blinks; broad patch that comes and goes
                {
                    // Gaussian shape: it falls to 1/e of the peak about 85 Hz from the signal, and
                    // about 113 Hz for the wider blinking kind.
                    case 0: hz = Math.Max(hz, amp * Math.Exp(-d * d / 7200)); break;
                    case 1:
                        // The signal is hidden for one 120 ms step in three, with a per-signal
                        // phase from h, so blinkers do not flash together.
                        if ((ms / 120 + h) % 3 == 0) continue;
                        hz = Math.Max(hz, amp * Math.Exp(-d * d / 12800));
                        break;
                    default:
                        // This is a one-sided patch 2.4 kHz wide above sig. It swings between 20%
                        // and 100% of 0.7 × amp over a period of about 1.9 s.
                        if (f >= sig && f <= sig + 2400)
                            hz = Math.Max(hz, amp * 0.7 * (0.6 + 0.4 * Math.Sin(ms / 300.0 + h % 17)));
                        break;
                }
            }
            // Max-combining keeps the values non-negative, but the clamp still holds the byte
            // within the AmpMax scale the sweep declares.
            data[i] = (byte)Math.Clamp((int)hz, 0, AmpMax);
        }
        return new ScopeSweep(data, window_start, window_end, AmpMax, false, true);
    }

    // Stateless integer hash: same answer for the same input every time, no
    // state shared between threads.
    private static uint Hash(long x)
    {
        // The result depends only on x, so a slot's signal stays put however the window moves.
        // Overflow is intended and wraps.
        long z = x + unchecked((long)0x9E3779B97F4A7C15UL);
        z = (z ^ (z >>> 30)) * unchecked((long)0xBF58476D1CE4E5B9UL);
        z = (z ^ (z >>> 27)) * unchecked((long)0x94D049BB133111EBUL);
        return (uint)((z ^ (z >>> 31)) >>> 32);
    }
}
