/*
 * Settings for one pass of clip processing, with default levels in decibels and durations in
 * milliseconds. Every property is init-only, so a changed setting is made with a new instance, for
 * example through a with-expression on Default.
 */
namespace ShackAssistant.Helpers.Audio;

public sealed record ClipOptions
{
	public static ClipOptions Default { get; } = new();

	public double SilenceThresholdDb { get; init; } = -40.0;
	public double MinSoundMs { get; init; } = 30.0;
	public double PaddingMs { get; init; } = 80.0;
	public double FadeMs { get; init; } = 5.0;

	public bool HighPassEnabled { get; init; } = true;
	public double HighPassHz { get; init; } = 80.0;

	public NormalizeMode NormalizeMode { get; init; } = NormalizeMode.Peak;
	public double PeakTargetDb { get; init; } = -1.0;
	public double LoudnessTargetDb { get; init; } = -18.0;

	public double CompressThresholdDb { get; init; } = -20.0;
	public double CompressRatio { get; init; } = 1.0;

	/// <summary>
	/// Manual trimming is used only when both ManualTrimStart and ManualTrimEnd are set; otherwise
	/// sound detection chooses the bounds.
	/// </summary>
	public int? ManualTrimStart { get; init; }
	public int? ManualTrimEnd { get; init; }
}
