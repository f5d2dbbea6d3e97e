namespace ShackAssistant.Helpers.Audio;

/// <summary>A keyer that sends typed text character by character (CW or RTTY).</summary>
public interface ITextKeyer
{
    bool IsSending { get; }
    int PendingCount { get; }
    /// <summary>True once no queued character has anything left to send.</summary>
    bool Drained { get; }
    /// <summary>Peak output level of the audio, for display.</summary>
    double OutputPeak { get; }

    event Action? Finished;
    event Action<string>? Failed;

    void Enqueue(string text);
    void Start();
    void ClearPending();
    void Abort();
}
