using ShackAssistant.Helpers.Audio;
namespace ShackAssistant.Helpers.IcomLan;

/// <summary>
/// Radio audio over Icom's own LAN channels. Nothing resampled —
/// <see cref="IcomLanAudio"/> does the Opus and the channel framing.
/// </summary>
public sealed class LanRemoteAudio : IDisposable
{
    public const int PrimeMs = 80;
    public const int MaxQueueMs = 300;
    public const int HoldMarginMs = 60;
    private const int Rate = 48000;

    public event Action<string>? Problem;

    private readonly object _lock = new();
    private string _speaker = "", _mic = "";
    private readonly List<Sink> _sinks = [];
    private WaveInCapture? _capture;

    private volatile bool _live, _external;

    public LanRemoteAudio()
    {
        IcomLanAudio.AvailabilityChanged += OnAvailability;
    }

    /// <summary>Our speakers. 0–1, the volume slider. Gamma 2.</summary>
    public float Volume
    {
        get => _volume;
        set => _volume = Math.Clamp(value, 0f, 1f);
    }
    private volatile float _volume = 1f;

    /// <summary>Our speakers go quiet; the radio's transmit is untouched.</summary>
    public bool Mute { get => _mute; set => _mute = value; }
    private volatile bool _mute;
    internal static float GainFor(float v) => v * v;

    public bool Live { get => _live; set => Key(ref _live, value); }
    public bool ExternalPtt { get => _external; set => Key(ref _external, value); }

    private bool Keyed => _live || _external;
    /// <summary>Flips one of the flags that gate the whole transmit path. On the rising edge, any
    /// audio already received into the player has to be dumped and the mic gate started: what is
    /// already in the device buffer still plays, the mic would pick it up and send it to the
    /// radio, and the remote end would hear our own received audio.</summary>
    private void Key(ref bool flag, bool on)
    {
        // Taken before the flip so only the not-keyed to keyed edge dumps audio. Going from one
        // flag to both does nothing.
        bool was = Keyed;
        flag = on;
        if (!was && Keyed)
        {
            // Copied under the lock so Clear and BufferedMs run without holding it.
            Sink[] sinks; lock (_lock) sinks = [.. _sinks];
            int held = 0;
            foreach (var s in sinks)
            {
                // The ring is emptied first so nothing more reaches the device. Only the device's
                // own buffer is left to wait out.
                s.Clear();
                // What is already in the device buffer still plays; the mic waits that long.
                if (s.Player != null) held = Math.Max(held, s.Player.BufferedMs);
            }
            // Read by the mic thread through InHoldOff, so written atomically. Example: 120 ms
            // still in the device buffer gives a 180 ms hold.
            Interlocked.Exchange(ref _holdUntil, Environment.TickCount64 + HoldFor(held));
        }
    }

    private long _holdUntil;
    /// <summary>How long the sink will keep emitting after keying: what was in the device
    /// buffer at that moment, plus margin. Zero when there's nothing to wait for.</summary>
    internal static int HoldFor(int speakerBufferedMs)
        => speakerBufferedMs <= 0 ? 0 : speakerBufferedMs + HoldMarginMs;
    internal bool InHoldOff
        => Environment.TickCount64 < Interlocked.Read(ref _holdUntil);

    public bool MicReady { get { lock (_lock) return _capture != null; } }

    /// <summary>Switch the ends, without tearing the link down.</summary>
    public void Configure(string speaker, string mic)
    {
        lock (_lock)
        {
            speaker = (speaker ?? "").Trim();
            mic = (mic ?? "").Trim();
            // Unchanged names (after trimming; null counts as empty) leave the running devices
            // alone.
            if (speaker == _speaker && mic == _mic) return;
            _speaker = speaker; _mic = mic;
        }
        Restart();
    }

    private void OnAvailability(bool up)
    {
        if (up) Restart();
        else StopAll();
    }

    private void Restart()
    {
        // Stopping first also unsubscribes Received, so a restart never subscribes the handler
        // twice.
        StopAll();
        // With the link down everything stays stopped. AvailabilityChanged restarts it when the
        // link comes up.
        if (!IcomLanAudio.IsUp) return;

        string s, m;
        lock (_lock) { s = _speaker; m = _mic; }
        if (s.Length > 0) { StartSpeaker(s); IcomLanAudio.Received += OnRadioAudio; }
        if (m.Length > 0) StartMic(m);
    }

    private void StartSpeaker(string name)
    {
        // This has to go through the same rule as the devices list, or we can hand WinMM our
        // own playback channel to play into: it accepts the name, and then the radio's audio
        // comes out of its own speakers.
        int device = IndexOf(WaveOutPlayer.Devices(), name);
        if (device < 0) { Problem?.Invoke($"Icom LAN speakers: \"{name}\" is not there"); return; }
        try
        {
            var sink = new Sink
            {
                Muted = () => Keyed,
                Gain = () => _mute ? 0f : GainFor(_volume),
            };
            var player = new WaveOutPlayer(device, Rate, 20);
            player.Failed += why => Problem?.Invoke($"Icom LAN speakers: {why}");
            sink.Player = player;
            lock (_lock) _sinks.Add(sink);
            player.Start(sink.Fill);
            AppLogger.Hamlib.Info($"Icom LAN: radio audio on {name}");
        }
        catch (Exception ex) { Problem?.Invoke($"Icom LAN speakers: {ex.Message}"); }
    }

    private void StartMic(string name)
    {
        // A capture started on the radio's own LAN channel is refused, same as the speakers.
        int device = IndexOf(WaveInCapture.Devices(), name);
        if (device < 0) { Problem?.Invoke($"Icom LAN microphone: \"{name}\" is not there"); return; }
        try
        {
            // The card is left running, and what to do with its audio is our business. 20 ms units,
            // the whole voice frame at once.
            var capture = new WaveInCapture(device, Rate, 960, 8); // 960 samples, eight buffers
            capture.SamplesAvailable += OnMic;
            capture.Failed += why => Problem?.Invoke($"Icom LAN microphone: {why}");
            capture.Start();
            // Stored only after Start succeeds, so MicReady means capture is actually running.
            lock (_lock) _capture = capture;
            AppLogger.Hamlib.Info($"Icom LAN: microphone {name} ready (goes out only with PTT)");
        }
        catch (Exception ex) { Problem?.Invoke($"Icom LAN microphone: {ex.Message}"); }
    }

    private void StopAll()
    {
        Sink[] sinks; WaveInCapture? cap;
        lock (_lock) { sinks = [.. _sinks]; _sinks.Clear(); cap = _capture; _capture = null; }
        IcomLanAudio.Received -= OnRadioAudio;
        // Each stop swallows its own error so one failing device doesn't leave the rest running.
        foreach (var s in sinks) { try { s.Player?.Stop(); } catch { } }
        try { cap?.Stop(); } catch { }
    }

    private void OnRadioAudio(short[] pcm)
    {
        Sink[] sinks; lock (_lock) sinks = [.. _sinks];
        // Read once so every sink gets the same decision for this block.
        bool k = Keyed;
        foreach (var s in sinks)
            // Keyed is decided again at every block — the packet stream runs all the way
            // through a transmission, so a decoded block has to stop dead rather than build up.
            if (k) s.Clear(); else s.Push(pcm);
    }

    private short[] _micBuf = [];
    private void OnMic(float[] block)
    {
        // Mic blocks are dropped unless keyed and the speaker hold-off has run out.
        if (!Keyed || InHoldOff) return;
        // The buffer only grows and is reused. Send is given block.Length because the buffer can
        // be longer.
        if (_micBuf.Length < block.Length) _micBuf = new short[block.Length];
        for (int i = 0; i < block.Length; i++)
        {
            float v = block[i] * 32767f;
            // Clamped before the cast so samples past ±1.0 saturate instead of wrapping.
            _micBuf[i] = (short)(v > 32767f ? 32767f : v < -32768f ? -32768f : v);
        }
        IcomLanAudio.Send(_micBuf, block.Length);
    }

    /// <summary>
    /// The same name lookup as <see cref="AudioDeviceName.IndexIn"/>, plus one rule:
    /// the radio's own LAN channels are in the device list as normal playback and capture
    /// devices, and they aren't our audio.
    /// </summary>
    internal static int IndexOf(List<string> devices, string name)
    {
        int i = AudioDeviceName.IndexIn(devices, name);
        // A name that resolves to one of the radio's LAN channels counts as not found.
        return i >= 0 && IcomLanAudio.IsLanName(devices[i]) ? -1 : i;
    }

    public void Dispose()
    {
        // Set directly rather than through Key, so disposing starts no hold-off.
        _live = false; _external = false;
        IcomLanAudio.AvailabilityChanged -= OnAvailability;
        StopAll();
    }

    /// <summary>
    /// One radio, one pair of speakers. Fill() is called on our playback thread; Muted()
    /// sits the device out while transmitting rather than playing into a rig that's keyed.
    /// </summary>
    internal sealed class Sink
    {
        public WaveOutPlayer? Player;
        public Func<bool>? Muted;
        public Func<float>? Gain;
        public int Count { get { lock (_l) return _count; } }
        public void Clear()
        {
            lock (_l) { _head = 0; _count = 0; _primed = false; }
        }

        public void Push(short[] pcm)
        {
            lock (_l)
            {
                foreach (short s in pcm)
                {
                    // The ring holds 48000 samples. A full ring drops its oldest sample for each
                    // new one.
                    _ring[(_head + _count) % _ring.Length] = s;
                    if (_count < _ring.Length) _count++;
                    else _head = (_head + 1) % _ring.Length; // overwrote the oldest
                }
                // Over 300 ms (14400 samples at 48 kHz), the queue is cut back to its newest 80 ms
                // (3840 samples). This bounds latency without emptying the queue.
                if (_count > MaxQueueMs * Rate / 1000)
                {
                    int drop = _count - PrimeMs * Rate / 1000;
                    _head = (_head + drop) % _ring.Length;
                    _count -= drop;
                }
            }
        }

        public int Fill(short[] buffer, int count)
        {
            // Checked outside _l because Clear takes _l itself.
            if (Muted?.Invoke() ?? false)
            {
                Clear();
                Array.Clear(buffer, 0, count);
                return count;
            }
            lock (_l)
            {
                // Nothing plays until 3840 samples (80 ms) are queued. Until then the device gets
                // silence.
                if (!_primed && _count >= PrimeMs * Rate / 1000) _primed = true;
                int n = _primed ? Math.Min(count, _count) : 0;
                for (int i = 0; i < n; i++) buffer[i] = _ring[(_head + i) % _ring.Length];
                _head = (_head + n) % _ring.Length;
                _count -= n;
                // Running dry puts the sink back to waiting for a full 80 ms, so it doesn't play
                // scraps.
                if (_count == 0 && n < count) _primed = false; // underrun: re-prime
                for (int i = n; i < count; i++) buffer[i] = 0;
            }
            // Speaker-volume gain, after the drain.
            float g = Gain?.Invoke() ?? 1f;
            // Gain below 1 scales samples down. Volume 0.5 gives gain 0.25, and Mute gives 0.
            if (g < 0.9999f) for (int i = 0; i < count; i++) buffer[i] = (short)(buffer[i] * g);
            return count;
        }

        private readonly object _l = new();
        private readonly short[] _ring = new short[Rate * 1]; // one second is plenty
        private int _head, _count;
        private bool _primed;
    }
}
