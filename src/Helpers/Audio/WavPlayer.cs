namespace ShackAssistant.Helpers.Audio;

/// <summary>
/// Plays one clip at a time on a playback card (the voice recorder's preview, the main window's voice
/// messages), keying PTT around a file when asked.
/// </summary>
public sealed class WavPlayer : IDisposable
{
    private readonly object _lock = new();
    private WaveOutPlayer? _player;
    private short[] _pcm = [];
    private int _pos, _rate = WaveOutPlayer.DefaultSampleRate;
    private Action<bool>? _ptt;

    public bool IsPlaying { get { lock (_lock) return _player != null; } }

    /// <summary>How much of the clip has been heard so far, in ms.</summary>
    public int HeardMs
    {
        get
        {
            var p = _player;
            int ms = p?.PlayedMs ?? -1;
            // where the card cannot say, what has been handed over stands in
            return ms >= 0 ? Math.Min(ms, ClipMs) : (int)(1000L * _pos / Math.Max(1, _rate));
        }
    }

    /// <summary>True once the whole clip has been handed to the card and heard.</summary>
    public bool Finished => _pos >= _pcm.Length && HeardMs >= ClipMs;

    /// <summary>Time from now until the clip has played out, with what the card holds queued.</summary>
    public int PlayoutMs
    {
        get
        {
            var p = _player;
            return p == null ? 0 : Math.Max(0, ClipMs - HeardMs) + p.BufferedMs;
        }
    }

    private int ClipMs => (int)(1000L * _pcm.Length / Math.Max(1, _rate));

    /// <summary>Plays 16-bit mono samples on card <paramref name="device"/>; an error message, or null.</summary>
    public string? Play(short[] pcm, int rate, int device) => Start(pcm, rate, device, null);

    /// <summary>Plays a WAV file, keying <paramref name="ptt"/> for as long as it plays; an error message, or null.</summary>
    public string? Play(string path, int device, Action<bool>? ptt)
    {
        float[] mono;
        int rate;
        try { (mono, rate) = WavFile.Read(path); }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException or EndOfStreamException)
        {
            return $"Cannot play {Path.GetFileName(path)}: {ex.Message}";
        }
        var pcm = new short[mono.Length];
        for (int i = 0; i < pcm.Length; i++) pcm[i] = (short)Math.Clamp((int)Math.Round(mono[i] * 32767), short.MinValue, short.MaxValue);
        return Start(pcm, rate, device, ptt);
    }

    private string? Start(short[] pcm, int rate, int device, Action<bool>? ptt)
    {
        Stop();
        var player = new WaveOutPlayer(device, rate, 40);
        lock (_lock)
        {
            _pcm = pcm ?? [];
            _pos = 0;
            _rate = rate;
            _player = player;
            _ptt = ptt;
        }
        try
        {
            ptt?.Invoke(true);
            player.Start(Fill);
            return null;
        }
        catch (InvalidOperationException ex)
        {
            Stop();
            return ex.Message;
        }
    }

    private int Fill(short[] buffer, int count)
    {
        lock (_lock)
        {
            int n = Math.Max(0, Math.Min(count, _pcm.Length - _pos));
            Array.Copy(_pcm, _pos, buffer, 0, n);
            _pos += n;
            return n;
        }
    }

    /// <summary>Stops playing, and unkeys PTT if a file keyed it.</summary>
    public void Stop()
    {
        WaveOutPlayer? p;
        Action<bool>? ptt;
        lock (_lock)
        {
            p = _player;
            ptt = _ptt;
            _player = null;
            _ptt = null;
        }
        if (p == null) return;
        p.Stop();
        p.Dispose();
        ptt?.Invoke(false);
    }

    public void Dispose() => Stop();
}
