/*
 * Holds the processed region and its measurements. TrimStart and the exclusive TrimEnd index the
 * filtered full-length buffer, and Duration is the region's length divided by the rate.
 */
namespace ShackAssistant.Helpers.Audio;

public sealed record ClipResult(
	float[] Samples,
	int SampleRate,
	int OriginalLength,
	int TrimStart,
	int TrimEnd,
	double GainDb,
	double OriginalPeakDb,
	double OutputPeakDb,
	double OutputLoudnessDb,
	bool SoundDetected,
	bool Limited,
	double CompressedDb = 0.0)
{
	public TimeSpan Duration => TimeSpan.FromSeconds((double)Samples.Length / SampleRate);
}
