/*
 * Plays 16-bit mono audio pulled from a FillCallback, either through a waveOut device or, when the
 * index equals the device count, to the radio via IcomLanAudio. The device path opens a mono
 * stream, prepares four unmanaged buffers and runs Pump. Pump fills and queues the buffers, then
 * refills each one the driver marks done, waking on the driver's event. The network path runs
 * LanPump instead, which pulls 20 ms frames, paces them against a stopwatch and resamples to 48
 * kHz when needed. Playback winds down when the callback returns zero or less, or when Stop is
 * called; PlayedMs reports progress on either path.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using ShackAssistant.Helpers.IcomLan;

namespace ShackAssistant.Helpers.Audio
{
    public sealed class WaveOutPlayer : IDisposable
    {
        public const int DefaultSampleRate = 48000;
        /// <summary>
        /// _bufferSamples is the length of each device buffer, and also how many samples the
        /// callback is asked for per buffer.
        /// </summary>
        private readonly int _deviceIndex, _bufferSamples;
        public const int BuffersInFlight = 4;
        private const int BufferCount = BuffersInFlight;
        private readonly bool _lan;
        /// <summary>
        /// LanPrimeFrames is how many 20 ms frames LanPump keeps ahead of the clock.
        /// </summary>
        private const int LanFrameMs = 20, LanPrimeFrames = 3;
        /// <summary>
        /// Samples at SampleRate handed to the radio so far. LanPump writes it and PlayedMs reads
        /// it through Interlocked.
        /// </summary>
        private long _lanSent;
        public const int MinBufferMs = 40;
        public event Action<string> Failed;
        public int SampleRate { get; }
        public bool IsRunning { get; private set; }

        /// <summary>Audio queued but not yet played, in ms.</summary>
        public int BufferedMs => _lan ? 60 + IcomLanLink.TxBufferMs : (int)(4000L * _bufferSamples / Math.Max(1, SampleRate));

        private nint _handle = nint.Zero;
        private nint _event = nint.Zero;
        private Thread _worker;
        private volatile bool _stop;
        /// <summary>
        /// Unmanaged WAVEHDR blocks and their sample memory, one pair per buffer. They live from
        /// Start until Stop frees them.
        /// </summary>
        private readonly nint[] _headers = new nint[BufferCount];
        private readonly nint[] _data = new nint[BufferCount];
        /// <summary>
        /// The callback fills the buffer with up to count samples and returns how many it wrote.
        /// Zero or less ends playback, and a short count is padded with silence.
        /// </summary>
        public delegate int FillCallback(short[] buffer, int count);
        private FillCallback _fill;
        /// <summary>
        /// Guards _handle and the headers against use by the pump thread, PlayedMs and Stop at
        /// once.
        /// </summary>
        private readonly object _lock = new object();

        public WaveOutPlayer(int deviceIndex, int sampleRate = DefaultSampleRate, int bufferMs = 40)
        {
            // The network entry is listed after the hardware devices, so its index equals the
            // waveOut device count.
            _lan = deviceIndex == waveOutGetNumDevs();
            _deviceIndex = deviceIndex; SampleRate = sampleRate;
            // 40 ms at 48000 Hz gives 1920 samples, and BufferedMs then reports four such buffers:
            // 4000 × 1920 / 48000 = 160 ms. Small results are raised to 256, so 8000 Hz at 20 ms
            // (160) becomes 256.
            _bufferSamples = Math.Max(256, sampleRate * bufferMs / 1000);
        }

        public static List<string> Devices()
        {
            var list = new List<string>();
            int n = waveOutGetNumDevs();
            for (int i = 0; i < n; i++)
            {
                WAVEOUTCAPS c = default;
                // A device whose caps query fails is left out of the list.
                if (waveOutGetDevCapsW(i, ref c, Marshal.SizeOf<WAVEOUTCAPS>()) == 0) list.Add(c.szPname ?? $"Device {i}");
            }
            list.Add("Icom LAN (radio)");
            return list;
        }

        public int PlayedMs
        {
            get
            {
                if (_lan)
                {
                    // -1 means no position is available.
                    if (!IsRunning) return -1;
                    int played = (int)(1000L * System.Threading.Interlocked.Read(ref _lanSent) / Math.Max(1, SampleRate));
                    // _lanSent counts samples at SampleRate, so 96000 sent at 48000 Hz is 2000 ms.
                    // BufferedMs is then subtracted as still queued: 60 (three 20 ms frames of
                    // lead) plus the link's transmit buffer, floored at 0.
                    return Math.Max(0, played - BufferedMs);
                }
                lock (_lock)
                {
                    if (_handle == nint.Zero) return -1;
                    // The driver is asked for a sample count. If it answers in bytes, halving
                    // converts, since each mono sample is two bytes; any other unit yields -1.
                    var t = new MMTIME { wType = TimeSamples };
                    if (waveOutGetPosition(_handle, ref t, Marshal.SizeOf<MMTIME>()) != 0) return -1;
                    long samples = t.wType == TimeSamples ? t.u : t.wType == TimeBytes ? (long)(t.u / 2) : -1;
                    return samples < 0 ? -1 : (int)(1000L * samples / Math.Max(1, SampleRate));
                }
            }
        }

        public void Start(FillCallback fill)
        {
            if (IsRunning) return;
            // _stop is cleared before either thread starts, so Start works again after Stop.
            _fill = fill; _stop = false;
            if (_lan)
            {
                // Throws before any thread starts when the radio's audio link is down.
                if (!IcomLanAudio.IsUp) throw new InvalidOperationException(
                    "The radio's network audio is not connected. Connect the rig with Network (Icom LAN) in Settings, Rig Control, first.");
                // Resets the sent counter so PlayedMs starts from zero.
                _lanSent = 0;
                IsRunning = true;
                _worker = new Thread(LanPump) { IsBackground = true, Name = "ShackAssistant Icom LAN out", Priority = ThreadPriority.AboveNormal };
                _worker.Start();
                return;
            }

            var fmt = new WAVEFORMATEX { wFormatTag = 1, nChannels = 1, nSamplesPerSec = (uint)SampleRate,
                wBitsPerSample = 16, nBlockAlign = 2, nAvgBytesPerSec = (uint)(SampleRate * 2), cbSize = 0 };
            // An auto-reset event that the driver signals as each buffer finishes, via
            // CallbackEvent.
            _event = CreateEventW(IntPtr.Zero, false, false, null);
            int rc = waveOutOpen(out _handle, _deviceIndex, ref fmt, _event, IntPtr.Zero, CallbackEvent);
            // The event is closed on failure, so a failed Start leaves no handle open.
            if (rc != 0) { CloseEvent(); throw new InvalidOperationException(OpenFailure(rc, _deviceIndex)); }

            // Two bytes per mono 16-bit sample.
            int bytes = _bufferSamples * 2;
            for (int i = 0; i < BufferCount; i++)
            {
                _data[i] = Marshal.AllocHGlobal(bytes);
                _headers[i] = Marshal.AllocHGlobal(Marshal.SizeOf<WAVEHDR>());
                Marshal.StructureToPtr(new WAVEHDR { lpData = _data[i], dwBufferLength = (uint)bytes }, _headers[i], false);
                // Buffers are only prepared here; Pump fills and queues them.
                waveOutPrepareHeader(_handle, _headers[i], Marshal.SizeOf<WAVEHDR>());
            }
            IsRunning = true;
            _worker = new Thread(Pump) { IsBackground = true, Name = "ShackAssistant waveOut", Priority = ThreadPriority.AboveNormal };
            _worker.Start();
        }

        /// <summary>
        /// MMSYSERR_ALLOCATED means another program holds the card; unhelpiest message in Windows
        /// made only marginally less so by naming the card instead of guessing which one failed.
        /// </summary>
        private static string OpenFailure(int code, int index)
        {
            var names = Devices();
            // The index is looked up in Devices() to name the card. An out-of-range index falls
            // back to its number.
            string who = index >= 0 && index < names.Count ? $"\"{names[index]}\"" : $"card {index}";
            return code switch
            {
                2 => $"Cannot open {who}: that card is not there.",
                4 => $"Cannot open {who}: another program has it.",
                32 => $"Cannot open {who}: it will not take 48 kHz mono.",
                _ => $"Cannot open {who} (waveOutOpen returned {code}).",
            };
        }

        /// <summary>
        /// Sends the fill callback's audio to the radio over the network in 20 ms frames of 16 bit mono
        /// PCM, converting to 48 kHz when the player runs at another rate.
        /// </summary>
        private void LanPump()
        {
            // Samples per frame at SampleRate: 960 at 48000 Hz, 320 at 16000 Hz.
            int n = Math.Max(1, SampleRate * LanFrameMs / 1000);
            var frame = new short[n];
            var tx = new List<short>(964);
            // phase and last carry across frames, so interpolation stays continuous at frame
            // edges.
            double phase = 0;
            short last = 0;
            double step = SampleRate / 48000.0;     // < 1 means upsampling to 48 kHz for the wire
            using var _hr = new PreciseTimer.Period();              // 1 ms cadence or the audio runs short
            var clock = System.Diagnostics.Stopwatch.StartNew();
            long frames = 0;
            try
            {
                while (!_stop)
                {
                    // Pace against the clock, staying LanPrimeFrames frames ahead: nothing else
                    // rate-limits the fill callback on this path.
                    long ahead = (frames - LanPrimeFrames) * LanFrameMs - clock.ElapsedMilliseconds;
                    // ahead = (frames − 3) × 20 − elapsed, so the first three frames go at once
                    // and frame 10 waits until 140 ms have passed. Sleeps are capped at 50 ms so
                    // _stop is checked often.
                    if (ahead > 0) { Thread.Sleep((int)Math.Min(ahead, 50)); continue; }
                    int got = _fill?.Invoke(frame, n) ?? 0;
                    // A callback that returns nothing ends the pump; IsRunning stays true until
                    // Stop.
                    if (got <= 0) break;
                    // Short frames are padded with silence so every frame carries n samples.
                    for (int i = got; i < n; i++) frame[i] = 0;
                    if (SampleRate == DefaultSampleRate)
                        IcomLanAudio.Send(frame, n);
                    else
                    {
                        tx.Clear();
                        for (int i = 0; i < n; i++)
                        {
                            // With step 1/3 (16000 Hz), each input emits three outputs at phases
                            // 0, 1/3 and 2/3 between last and the new sample, so 320 inputs become
                            // about 960.
                            while (phase < 1.0) { tx.Add((short)(last + (frame[i] - last) * phase)); phase += step; }
                            phase -= 1.0; last = frame[i];
                        }
                        var w = tx.ToArray();
                        IcomLanAudio.Send(w, w.Length);
                    }
                    // Counted at the player's rate before resampling, so PlayedMs stays in
                    // SampleRate units.
                    Interlocked.Add(ref _lanSent, n);
                    frames++;
                }
            }
            catch (Exception e) { Failed?.Invoke(e.Message); }
        }

        public void Stop()
        {
            if (_lan)
            {
                // Only the pump thread is stopped; this path has no device to close.
                _stop = true;
                var t = _worker; _worker = null;
                try { t?.Join(500); } catch { }
                IsRunning = false;
                return;
            }
            // Teardown still runs after Pump has ended on its own, as long as the device is open.
            if (!IsRunning && _handle == nint.Zero) return;
            _stop = true;
            // Wakes Pump from its wait so it sees _stop without waiting out the timeout.
            if (_event != nint.Zero) SetEvent(_event);
            var w = _worker;
            _worker = null;
            try { w?.Join(500); } catch { }
            // The lock keeps Write and PlayedMs off the handle while it is torn down.
            lock (_lock)
            {
                if (_handle != nint.Zero)
                {
                    // waveOutReset returns every queued buffer, so the headers can then be
                    // unprepared and freed.
                    waveOutReset(_handle);
                    for (int i = 0; i < BufferCount; i++)
                    {
                        if (_headers[i] != nint.Zero)
                        {
                            waveOutUnprepareHeader(_handle, _headers[i], Marshal.SizeOf<WAVEHDR>());
                            Marshal.FreeHGlobal(_headers[i]); _headers[i] = nint.Zero;
                            Marshal.FreeHGlobal(_data[i]); _data[i] = nint.Zero;
                        }
                    }
                    waveOutClose(_handle);
                    _handle = nint.Zero;
                }
            }
            CloseEvent();
            IsRunning = false;
        }

        private void CloseEvent()
        {
            if (_event == nint.Zero) return;
            CloseHandle(_event);
            _event = nint.Zero;
        }

        private void Pump()
        {
            var scratch = new short[_bufferSamples];
            var beingServed = new bool[BufferCount];
            try
            {
                // All four buffers are filled and queued up front; beingServed marks those the
                // driver holds.
                for (int i = 0; i < BufferCount; i++) beingServed[i] = Write(i, scratch);
                while (!_stop)
                {
                    // The 100 ms timeout lets the loop notice _stop even if a signal is missed.
                    WaitForSingleObject(_event, 100);
                    if (_stop) break;
                    bool any = false;
                    for (int i = 0; i < BufferCount; i++)
                    {
                        if (!beingServed[i]) continue;
                        var h = Marshal.PtrToStructure<WAVEHDR>(_headers[i]);
                        // A buffer that is still playing keeps the loop alive.
                        if ((h.dwFlags & WhdrDone) == 0) { any = true; continue; }
                        // A finished buffer is refilled at once. If the callback has run dry, the
                        // buffer drops out.
                        beingServed[i] = Write(i, scratch);
                        any |= beingServed[i];
                    }
                    // Ends once no buffer is queued: the callback has stopped supplying audio and
                    // every queued buffer has come back done.
                    if (!any) break;
                }
            }
            catch (Exception e) { Failed?.Invoke(e.Message); }
        }

        private bool Write(int i, short[] scratch)
        {
            // Pulls one buffer's worth from the callback and queues it. The result tells Pump
            // whether the driver accepted it.
            int got = _fill?.Invoke(scratch, scratch.Length) ?? 0;
            if (got <= 0) return false;
            // Short reads are padded with silence, so the full buffer length is always queued.
            for (int k = got; k < scratch.Length; k++) scratch[k] = 0;
            lock (_lock)
            {
                // Checked under the lock so a concurrent Stop cannot have freed the buffer.
                if (_handle == nint.Zero || _headers[i] == nint.Zero) return false;
                Marshal.Copy(scratch, 0, _data[i], scratch.Length);
                var h = Marshal.PtrToStructure<WAVEHDR>(_headers[i]);
                // Clearing the done flag makes Pump treat the buffer as playing until the driver
                // sets the flag again.
                h.dwFlags &= ~WhdrDone;
                h.dwBufferLength = (uint)(scratch.Length * 2);
                Marshal.StructureToPtr(h, _headers[i], false);
                return waveOutWrite(_handle, _headers[i], Marshal.SizeOf<WAVEHDR>()) == 0;
            }
        }

        private const uint TimeSamples = 2, TimeBytes = 4, WhdrDone = 1;
        private const int CallbackEvent = 0x00050000;
        [StructLayout(LayoutKind.Sequential)] private struct WAVEFORMATEX
        {
            public ushort wFormatTag, nChannels; public uint nSamplesPerSec, nAvgBytesPerSec;
            public ushort nBlockAlign, wBitsPerSample, cbSize;
        }
        [StructLayout(LayoutKind.Sequential)] private struct WAVEHDR
        {
            public nint lpData; public uint dwBufferLength, dwBytesRecorded;
            public nint dwUser; public uint dwFlags, dwLoops; public nint lpNext, reserved;
        }
        /// <summary>
        /// wType selects the unit; u receives the sample or byte count, and pad1 fills out the rest
        /// of the union.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)] private struct MMTIME { public uint wType; public uint u; public uint pad1; }
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)] private struct WAVEOUTCAPS
        {
            public ushort wMid, wPid; public uint vDriverVersion;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string szPname;
            public uint dwFormats; public ushort wChannels, wReserved1; public uint dwSupport;
        }
        [DllImport("winmm.dll")] private static extern int waveOutGetPosition(nint hwo, ref MMTIME pmmt, int cbmmt);

        [DllImport("winmm.dll")] private static extern int waveOutGetNumDevs();
        [DllImport("winmm.dll", CharSet = CharSet.Unicode)] private static extern int waveOutGetDevCapsW(int id, ref WAVEOUTCAPS caps, int size);
        [DllImport("winmm.dll")] private static extern int waveOutOpen(out nint h, int deviceId, ref WAVEFORMATEX fmt, nint callback, nint instance, int flags);
        [DllImport("winmm.dll")] private static extern int waveOutPrepareHeader(nint h, nint hdr, int size);
        [DllImport("winmm.dll")] private static extern int waveOutUnprepareHeader(nint h, nint hdr, int size);
        [DllImport("winmm.dll")] private static extern int waveOutWrite(nint h, nint hdr, int size);
        [DllImport("winmm.dll")] private static extern int waveOutReset(nint h);
        [DllImport("winmm.dll")] private static extern int waveOutClose(nint h);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] private static extern nint CreateEventW(nint attr, bool manualReset, bool initial, string name);
        [DllImport("kernel32.dll")] private static extern bool SetEvent(nint h);
        [DllImport("kernel32.dll")] private static extern uint WaitForSingleObject(nint h, uint ms);
        [DllImport("kernel32.dll")] private static extern bool CloseHandle(nint h);
        public void Dispose() => Stop();
    }
}
