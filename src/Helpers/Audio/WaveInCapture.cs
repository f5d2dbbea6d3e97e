/*
 * Captures live audio as float blocks raised through SamplesAvailable. The source is either a
 * waveIn device or, when the index equals the device count, packets delivered by
 * IcomLanAudio.Received. For a device, Start opens it in 16-bit mono or else stereo, queues a ring
 * of unmanaged buffers and starts DrainLoop. DrainLoop waits on the driver's event, converts each
 * filled buffer to mono floats and hands the buffer back to the driver. For the network,
 * OnLanAudio resamples the radio's 48 kHz stream to SampleRate and posts blocks of framesPerBuffer
 * samples; Stop undoes either path.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using ShackAssistant.Helpers.IcomLan;

namespace ShackAssistant.Helpers.Audio
{
    /// <summary>
    /// Live microphone capture through the classic waveIn API. Event callbacks are used, so no
    /// message loop is needed. The last entry of <see cref="Devices"/> is the radio's network audio.
    /// </summary>
    public sealed class WaveInCapture : IDisposable
    {
        public const int DefaultSampleRate = 48000;
        /// <summary>
        /// _bufferSamples is frames per buffer, so a stereo buffer holds twice as many shorts.
        /// _bufferCount is how many buffers the driver has queued.
        /// </summary>
        private readonly int _deviceIndex, _bufferSamples, _bufferCount;
        private Thread _worker;
        private volatile bool _stop;
        /// <summary>
        /// True when the index is one past the last waveIn device, the slot Devices fills with the
        /// network entry.
        /// </summary>
        private readonly bool _lan;
        /// <summary>
        /// Next write position in _lanBuf.
        /// </summary>
        private int _lanFill;
        /// <summary>
        /// Fractional position between the previous and current network sample. It is kept across
        /// calls so packet boundaries do not disturb the resampling.
        /// </summary>
        private double _lanPhase;
        /// <summary>
        /// The last network sample, used as the left end of the interpolation.
        /// </summary>
        private float _lanPrev;
        /// <summary>
        /// Each block is a new array that handlers may keep. It is raised on the capture thread, or
        /// on whichever thread raises IcomLanAudio.Received.
        /// </summary>
        public event Action<float[]> SamplesAvailable;
        /// <summary>
        /// Raised from the capture thread with the exception message when DrainLoop fails.
        /// </summary>
        public event Action<string> Failed;
        public int SampleRate { get; }
        public bool IsRunning { get; private set; }

        private nint _hWaveIn = nint.Zero;
        private nint _hEvent = nint.Zero;
        private nint[] _headers = System.Array.Empty<nint>();
        private nint[] _buffers = System.Array.Empty<nint>();
        /// <summary>
        /// The channel count actually opened, 1 or 2, which sizes the buffers and decides how
        /// frames are mixed.
        /// </summary>
        private int _channels = 1;

        public WaveInCapture(int deviceIndex, int sampleRate = DefaultSampleRate, int framesPerBuffer = 4096, int buffers = 4)
        {
            // Devices lists the network entry after the hardware ones, so its index equals the
            // count of waveIn devices.
            _lan = deviceIndex == waveInGetNumDevs();
            _deviceIndex = deviceIndex; SampleRate = sampleRate;
            _bufferSamples = framesPerBuffer; _bufferCount = buffers;
        }

        public static List<string> Devices()
        {
            var list = new List<string>();
            int n = waveInGetNumDevs();
            for (int i = 0; i < n; i++)
            {
                WAVEINCAPS c = default;
                // A device whose caps query fails still gets a placeholder name, keeping list
                // positions equal to device ids.
                if (waveInGetDevCapsW(i, ref c, Marshal.SizeOf<WAVEINCAPS>()) == MMSYSERR_NOERROR) list.Add(c.szPname);
                else list.Add($"Device {i}");
            }
            list.Add("Icom LAN (radio)");
            return list;
        }

        public void Start()
        {
            if (IsRunning) return;
            if (_lan)
            {
                // A fresh buffer of framesPerBuffer samples. Subscribing is all the network path
                // needs, with no device or thread.
                _lanBuf = new float[_bufferSamples]; _lanFill = 0;
                IcomLanAudio.Received += OnLanAudio;
                IsRunning = true;
                AppLogger.App.Info($"Audio capture started: Icom LAN, {SampleRate} Hz");
                return;
            }
            // Mono is tried first and stereo second, for devices that refuse one channel. If both
            // fail, Start throws.
            if (!TryOpen(1) && !TryOpen(2)) throw new System.InvalidOperationException(
                $"Could not open the selected audio device at {SampleRate} Hz. Another program may be using it.");

            _headers = new nint[_bufferCount]; _buffers = new nint[_bufferCount];
            // Bytes per buffer: for example, 4096 frames × 2 channels × 2 bytes = 16384 for
            // stereo.
            int size = _bufferSamples * _channels * 2;
            for (int i = 0; i < _bufferCount; i++)
            {
                _buffers[i] = Marshal.AllocHGlobal(size);
                // Headers and data live in unmanaged memory because the driver writes to them
                // after these calls return.
                var h = new WAVEHDR { lpData = _buffers[i], dwBufferLength = (uint)size };
                _headers[i] = Marshal.AllocHGlobal(Marshal.SizeOf<WAVEHDR>());
                Marshal.StructureToPtr(h, _headers[i], false);
                // Each header is prepared and queued before waveInStart, so the device has
                // somewhere to record from the start.
                Check(waveInPrepareHeader(_hWaveIn, _headers[i], Marshal.SizeOf<WAVEHDR>()), "prepare");
                Check(waveInAddBuffer(_hWaveIn, _headers[i], Marshal.SizeOf<WAVEHDR>()), "addBuffer");
            }
            _stop = false; IsRunning = true;
            // The worker starts before waveInStart, so completed buffers are drained as they
            // appear.
            _worker = new Thread(DrainLoop) { IsBackground = true, Name = "ShackAssistant audio capture", Priority = ThreadPriority.AboveNormal };
            _worker.Start();
            Check(waveInStart(_hWaveIn), "start");
            AppLogger.App.Info($"Audio capture started: device {_deviceIndex}, {SampleRate} Hz, {_channels} ch");
        }

        private bool TryOpen(int channels)
        {
            var fmt = new WAVEFORMATEX { wFormatTag = WAVE_FORMAT_PCM, nChannels = (ushort)channels,
                nSamplesPerSec = (uint)SampleRate, wBitsPerSample = 16, nBlockAlign = (ushort)(channels * 2),
                nAvgBytesPerSec = (uint)(SampleRate * channels * 2), cbSize = 0 };
            // One auto-reset event serves both open attempts. CALLBACK_EVENT makes the driver
            // signal it whenever a buffer finishes.
            if (_hEvent == nint.Zero) _hEvent = CreateEvent(nint.Zero, false, false, null);
            int rc = waveInOpen(out _hWaveIn, _deviceIndex, ref fmt, _hEvent, nint.Zero, CALLBACK_EVENT);
            // The handle is zeroed on failure so later code sees no open device.
            if (rc != MMSYSERR_NOERROR) { _hWaveIn = nint.Zero; return false; }
            _channels = channels;
            return true;
        }

        private float[] _lanBuf = System.Array.Empty<float>();

        private void OnLanAudio(short[] pcm)
        {
            // Put appends one sample. When the buffer fills, Put hands it off and starts a new
            // one, so every posted block holds exactly framesPerBuffer samples.
            void Put(float x)
            {
                _lanBuf[_lanFill++] = x;
                if (_lanFill < _lanBuf.Length) return;
                var full = _lanBuf;                            // post the full buffer and start a fresh one
                _lanBuf = new float[full.Length];
                _lanFill = 0;
                try { SamplesAvailable?.Invoke(full); } catch (System.Exception e) { AppLogger.App.Warn("Icom LAN capture: " + e.Message); }
            }
            // The radio's audio is taken as 48 kHz. step is input samples per output sample, for
            // example 3 at 16000 Hz.
            double step = 48000.0 / SampleRate;
            foreach (var s in pcm)
            {
                float x = s / 32768f;
                // At 48000 Hz samples pass straight through, with _lanPrev still kept current.
                if (SampleRate == DefaultSampleRate) { Put(x); _lanPrev = x; continue; }
                // Outputs come at each phase below 1 between _lanPrev and x. With step 3, one
                // output comes every third input; at 96000 Hz (step 0.5), each input yields two,
                // at phases 0 and 0.5.
                while (_lanPhase < 1) { Put(_lanPrev + (x - _lanPrev) * (float)_lanPhase); _lanPhase += step; }
                _lanPhase -= 1; _lanPrev = x;
            }
        }

        public void Stop()
        {
            if (!IsRunning) return;
            // This only unsubscribes; a partly filled _lanBuf is not posted.
            if (_lan) { IcomLanAudio.Received -= OnLanAudio; IsRunning = false; return; }
            IsRunning = false;
            _stop = true;
            if (_hEvent != nint.Zero) SetEvent(_hEvent);            // wake the blocked drain so it notices the stop
            // waveInReset hands back every queued buffer, so the driver holds none of them when
            // they are freed below.
            try { if (_hWaveIn != nint.Zero) { waveInStop(_hWaveIn); waveInReset(_hWaveIn); } } catch { }
            // Waits up to a second for DrainLoop before the headers it reads are freed.
            try { _worker?.Join(1000); } catch { }
            _worker = null;
            for (int i = 0; i < _headers.Length; i++)
            {
                if (_headers[i] != nint.Zero)
                {
                    // Headers are unprepared before their memory is released.
                    try { waveInUnprepareHeader(_hWaveIn, _headers[i], Marshal.SizeOf<WAVEHDR>()); } catch { }
                    Marshal.FreeHGlobal(_headers[i]);
                    if (_buffers[i] != nint.Zero) Marshal.FreeHGlobal(_buffers[i]);
                }
            }
            _headers = System.Array.Empty<nint>(); _buffers = System.Array.Empty<nint>();
            if (_hWaveIn != nint.Zero) { try { waveInClose(_hWaveIn); } catch { } _hWaveIn = nint.Zero; }
            // The event is closed last because DrainLoop waits on it.
            if (_hEvent != nint.Zero) { CloseHandle(_hEvent); _hEvent = nint.Zero; }
            AppLogger.App.Info("Audio capture stopped");
        }

        private void DrainLoop()
        {
            int s = Marshal.SizeOf<WAVEHDR>();
            float[] scratch = new float[_bufferSamples];
            try
            {
                while (!_stop)
                {
                    // The 200 ms timeout lets the loop notice _stop even without a signal.
                    WaitForSingleObject(_hEvent, 200);
                    if (_stop) break;
                    // Every header is scanned because one auto-reset signal can stand for several
                    // finished buffers.
                    for (int i = 0; i < _headers.Length && !_stop; i++)
                    {
                        var h = Marshal.PtrToStructure<WAVEHDR>(_headers[i]);
                        if ((h.dwFlags & WHDR_DONE) == 0) continue;
                        // Frames are bytes / (2 × channels), so 8192 recorded bytes of stereo give
                        // 2048 frames.
                        int frames = (int)h.dwBytesRecorded / (2 * _channels);
                        if (frames > 0)
                        {
                            if (scratch.Length < frames) scratch = new float[frames];
                            unsafe
                            {
                                short* p = (short*)h.lpData;
                                // Stereo frames are averaged: (L + R) / 65536 equals the mean of L
                                // / 32768 and R / 32768.
                                if (_channels == 1) for (int f = 0; f < frames; f++) scratch[f] = p[f] / 32768f;
                                else for (int f = 0; f < frames; f++) scratch[f] = (p[f * 2] + p[f * 2 + 1]) / 65536f;
                            }
                            // A fresh copy goes out because scratch is reused for the next buffer.
                            var copy = new float[frames];
                            System.Array.Copy(scratch, copy, frames);
                            // Handler exceptions are swallowed so the loop keeps draining buffers.
                            try { SamplesAvailable?.Invoke(copy); } catch { }
                        }
                        // The done flag and byte count are cleared and written back before
                        // requeueing, so the next scan does not read this buffer again.
                        h.dwFlags &= ~WHDR_DONE;
                        h.dwBytesRecorded = 0;
                        Marshal.StructureToPtr(h, _headers[i], false);
                        // Once stopping, buffers are not requeued; Stop resets and frees them.
                        if (!_stop) waveInAddBuffer(_hWaveIn, _headers[i], s);
                    }
                }
            }
            catch (System.Exception ex)
            {
                AppLogger.App.Exception("Audio capture loop", ex);
                // A failure in the loop leaves IsRunning false and reports the message through
                // Failed.
                IsRunning = false;
                try { Failed?.Invoke(ex.Message); } catch { }
            }
        }

        private static void Check(int rc, string what)
        {
            // Turns any nonzero winmm result into an exception naming the step and the code.
            if (rc != MMSYSERR_NOERROR) throw new System.InvalidOperationException($"waveIn {what} failed (MMSYSERR {rc}).");
        }

        private const int MMSYSERR_NOERROR = 0, CALLBACK_EVENT = 0x00050000;
        private const uint WHDR_DONE = 1;
        private const ushort WAVE_FORMAT_PCM = 1;

        /// <summary>
        /// Field order and the 32-character name follow the winmm capability structure.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WAVEINCAPS
        {
            public ushort wMid, wPid;
            public uint vDriverVersion;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string szPname;
            public uint dwFormats;
            public ushort wChannels, wReserved1;
        }
        [StructLayout(LayoutKind.Sequential)]
        private struct WAVEFORMATEX
        {
            public ushort wFormatTag, nChannels;
            public uint nSamplesPerSec, nAvgBytesPerSec;
            public ushort nBlockAlign, wBitsPerSample, cbSize;
        }
        [StructLayout(LayoutKind.Sequential)]
        private struct WAVEHDR
        {
            public nint lpData; public uint dwBufferLength, dwBytesRecorded;
            public nint dwUser; public uint dwFlags, dwLoops; public nint lpNext, reserved;
        }

        [DllImport("winmm.dll")] private static extern int waveInGetNumDevs();
        [DllImport("winmm.dll", CharSet = CharSet.Unicode)] private static extern int waveInGetDevCapsW(nint device, ref WAVEINCAPS caps, int size);
        [DllImport("winmm.dll")] private static extern int waveInOpen(out nint hWaveIn, nint device, ref WAVEFORMATEX fmt, nint callback, nint instance, int flags);
        [DllImport("winmm.dll")] private static extern int waveInPrepareHeader(nint h, nint hdr, int size);
        [DllImport("winmm.dll")] private static extern int waveInUnprepareHeader(nint h, nint hdr, int size);
        [DllImport("winmm.dll")] private static extern int waveInAddBuffer(nint h, nint hdr, int size);
        [DllImport("winmm.dll")] private static extern int waveInStart(nint h);
        [DllImport("winmm.dll")] private static extern int waveInStop(nint h);
        [DllImport("winmm.dll")] private static extern int waveInReset(nint h);
        [DllImport("winmm.dll")] private static extern int waveInClose(nint h);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] private static extern nint CreateEvent(nint attrs, bool manualReset, bool initialState, string name);
        [DllImport("kernel32.dll")] private static extern bool SetEvent(nint h);
        [DllImport("kernel32.dll")] private static extern bool CloseHandle(nint h);
        [DllImport("kernel32.dll")] private static extern uint WaitForSingleObject(nint h, uint ms);

        /// <inheritdoc />
        public void Dispose() => Stop();
    }
}
