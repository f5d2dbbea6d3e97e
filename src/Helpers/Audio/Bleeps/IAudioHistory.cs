namespace ShackAssistant.Helpers.Audio.Bleeps;

/// <summary>A stretch of received samples by absolute index, from <see cref="Begin"/> up to (not including) <see cref="End"/>.</summary>
public interface IAudioHistory
{
    long Begin { get; }
    long End { get; }
    float this[long i] { get; }
}
