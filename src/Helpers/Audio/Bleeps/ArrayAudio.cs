using System.Collections.Generic;

namespace ShackAssistant.Helpers.Audio.Bleeps;

/// <summary>Wraps a plain sample list for the offline receive path (whole buffer at once).</summary>
public sealed class ArrayAudio : IAudioHistory
{
    private readonly IReadOnlyList<float> _a;
    public ArrayAudio(IReadOnlyList<float> a) => _a = a;
    public long Begin => 0;
    public long End => _a.Count;
    /// <summary>
    /// Indices outside the list read as silence, so the decoder may look before the start or past
    /// the end.
    /// </summary>
    public float this[long i] => i < 0 || i >= _a.Count ? 0f : _a[(int)i];
}
