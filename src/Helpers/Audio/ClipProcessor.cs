/*
 * Cleans and levels a mono float clip. Process copies the input, removes the DC offset and
 * optionally high-passes the copy. It then takes manual bounds or finds the loud region, and cuts
 * that region into a new array. The region is compressed, normalized by peak or by loudness
 * (loudness also runs the limiter), faded at both ends and measured. The helpers each work in
 * place on the array they are given, and the caller's span is never written.
 */
using System.Runtime.CompilerServices;

namespace ShackAssistant.Helpers.Audio;

public static class ClipProcessor
{
	internal const double WindowMs = 10.0;
	private const double LimiterLookaheadMs = 5.0;
	private const double LimiterReleaseMs = 80.0;

	public static ClipResult Process(ReadOnlySpan<float> input, int sampleRate, ClipOptions? options = null)
	{
		ArgumentOutOfRangeException.ThrowIfNegativeOrZero(sampleRate);
		options ??= ClipOptions.Default;

		var samples = input.ToArray();
		var originalPeakDb = ToDb(Peak(samples));

		RemoveDcOffset(samples);
		if (options.HighPassEnabled)
		{
			HighPass(samples, sampleRate, options.HighPassHz);
		}

		var silenceFloor = FromDb(options.SilenceThresholdDb);
		var bounds = ManualBounds(samples.Length, options) ?? FindSoundBounds(samples, sampleRate, options);
		// No loud window was found, so the whole filtered buffer is returned unscaled, with a trim
		// that covers all of it.
		if (bounds is not var (start, end))
		{
			return new(
				samples, sampleRate, samples.Length, 0, samples.Length,
				GainDb: 0, originalPeakDb, ToDb(Peak(samples)), ToDb(ActiveRms(samples, sampleRate, silenceFloor)),
				SoundDetected: false, Limited: false);
		}

		// Slicing an array with a range copies it, so every later in-place step changes only the
		// region; OriginalLength and the trim indices still refer to the full buffer.
		var region = samples[start..end];
		var compressedDb = Compressor.Apply(region, sampleRate, options.CompressThresholdDb, options.CompressRatio);

		double gain;
		var limited = false;
		if (options.NormalizeMode == NormalizeMode.Loudness)
		{
			(gain, limited) = NormalizeLoudness(region, sampleRate, options);
		}
		else
		{
			gain = NormalizePeak(region, options.PeakTargetDb);
		}

		ApplyFades(region, sampleRate, options.FadeMs);

		var outputPeakDb = ToDb(Peak(region));
		// The silence floor is scaled by the gain so that it follows the level change when
		// deciding which windows count as active.
		var outputLoudnessDb = ToDb(ActiveRms(region, sampleRate, silenceFloor * gain));

		return new(
			region, sampleRate, samples.Length, start, end,
			GainDb: ToDb(gain), OriginalPeakDb: originalPeakDb, OutputPeakDb: outputPeakDb, OutputLoudnessDb: outputLoudnessDb,
			SoundDetected: true, Limited: limited, CompressedDb: compressedDb);
	}

	internal static (int Start, int End)? FindSoundBounds(float[] samples, int sampleRate, ClipOptions options)
	{
		if (samples.Length == 0)
		{
			return null;
		}

		var win = WindowLength(sampleRate);
		var loud = LoudWindows(samples, win, FromDb(options.SilenceThresholdDb));
		// With 10 ms windows, MinSoundMs of 30 needs 3 consecutive loud windows, and 25 rounds up
		// to 3 as well.
		var minRun = Math.Max(1, (int)Math.Ceiling(options.MinSoundMs / WindowMs));

		var first = FirstRunStart(loud, minRun);
		int last;
		if (first >= 0)
		{
			last = LastRunEnd(loud, minRun);
		}
		else
		{
			// No run is long enough, so any single loud window is accepted rather than calling the
			// clip silent.
			first = FirstRunStart(loud, 1);
			if (first < 0)
			{
				return null;
			}
			last = LastRunEnd(loud, 1);
		}

		// At 48000 Hz a window is 480 samples and 80 ms of padding is 3840. If the first loud
		// window is 10, start = 4800 − 3840 = 960. End is exclusive and clamped to the length.
		var padding = (int)Math.Round(sampleRate * options.PaddingMs / 1000.0);
		var start = Math.Max(0, first * win - padding);
		var end = Math.Min(samples.Length, (last + 1) * win + padding);
		return (start, end);
	}

	private static (int Start, int End)? ManualBounds(int length, ClipOptions options)
	{
		if (options.ManualTrimStart is not { } start || options.ManualTrimEnd is not { } end || length == 0)
		{
			return null;
		}

		// For example, with length 1000 and a start of 2000, start becomes 999 and end becomes
		// 1000. An end at or before start is raised to start + 1, so the region is never empty.
		start = Math.Clamp(start, 0, length - 1);
		end = Math.Clamp(end, start + 1, length);
		return (start, end);
	}

	private static int WindowLength(int sampleRate) => Math.Max(1, (int)Math.Round(sampleRate * WindowMs / 1000.0));

	private static bool[] LoudWindows(float[] samples, int win, double threshold)
	{
		// Ceiling division lets a final partial window count, and its mean uses its real sample
		// count.
		var count = (samples.Length + win - 1) / win;
		var loud = new bool[count];
		var thresholdSquared = threshold * threshold;
		for (var w = 0; w < count; w++)
		{
			var from = w * win;
			var to = Math.Min(samples.Length, from + win);
			double sum = 0;
			for (var i = from; i < to; i++)
			{
				sum += (double)samples[i] * samples[i];
			}

			// Comparing the mean square with the squared threshold is the same test as comparing
			// RMS with the threshold, without taking a square root.
			loud[w] = sum / (to - from) >= thresholdSquared;
		}

		return loud;
	}

	private static int FirstRunStart(bool[] loud, int minRun)
	{
		var run = 0;
		for (var w = 0; w < loud.Length; w++)
		{
			run = loud[w] ? run + 1 : 0;
			if (run >= minRun)
			{
				return w - run + 1;
			}
		}

		return -1;
	}

	private static int LastRunEnd(bool[] loud, int minRun)
	{
		var run = 0;
		for (var w = loud.Length - 1; w >= 0; w--)
		{
			run = loud[w] ? run + 1 : 0;
			if (run >= minRun)
			{
				// Scanning backwards, w is the run's lowest index, so w + run − 1 is the last
				// window of the latest qualifying run.
				return w + run - 1;
			}
		}

		return -1;
	}

	internal static void RemoveDcOffset(float[] samples)
	{
		if (samples.Length == 0)
		{
			return;
		}

		double sum = 0;
		foreach (var s in samples)
		{
			sum += s;
		}
		var mean = (float)(sum / samples.Length);

		for (var i = 0; i < samples.Length; i++)
		{
			samples[i] -= mean;
		}
	}

	internal static void HighPass(float[] samples, int sampleRate, double cutoffHz)
	{
		// A cutoff outside the range (0, Nyquist) leaves the samples untouched.
		if (cutoffHz is <= 0 || cutoffHz >= sampleRate / 2.0)
		{
			return;
		}

		// RBJ cookbook biquad high-pass, Q = sqrt(0.5), processed in Direct Form I.
		var w0 = 2 * Math.PI * cutoffHz / sampleRate;
		var cos = Math.Cos(w0);
		var alpha = Math.Sin(w0) / (2 * Math.Sqrt(0.5));

		var a0 = 1 + alpha;
		var b0 = (1 + cos) / 2 / a0;
		var b1 = -(1 + cos) / a0;
		var b2 = b0;
		// num and den are the normalized feedback coefficients a1 and a2, subtracted in the
		// difference equation below.
		var num = -2 * cos / a0;
		var den = (1 - alpha) / a0;

		double x1 = 0, x2 = 0, y1 = 0, y2 = 0;
		for (var i = 0; i < samples.Length; i++)
		{
			var x = samples[i];
			var y = b0 * x + b1 * x1 + b2 * x2 - num * y1 - den * y2;
			x2 = x1;
			x1 = x;
			y2 = y1;
			y1 = y;
			samples[i] = (float)y;
		}
	}

	// Returns the gain applied.
	internal static double NormalizePeak(float[] samples, double targetDb)
	{
		var peak = Peak(samples);
		// For an all-zero region the gain is 1 and nothing is scaled.
		if (peak <= 0)
		{
			return 1.0;
		}

		var gain = FromDb(targetDb) / peak;
		Scale(samples, gain);
		return gain;
	}

	internal static (double Gain, bool Limited) NormalizeLoudness(float[] samples, int sampleRate, ClipOptions options)
	{
		var rms = ActiveRms(samples, sampleRate, FromDb(options.SilenceThresholdDb));
		if (rms <= 0)
		{
			// With no loud window there is no loudness to match, so peak normalization is used and
			// the limiter is skipped.
			return (NormalizePeak(samples, options.PeakTargetDb), false);
		}

		var gain = FromDb(options.LoudnessTargetDb) / rms;
		Scale(samples, gain);
		// Loudness gain can push peaks past PeakTargetDb; the limiter pulls them back to that
		// ceiling.
		var limited = Limit(samples, sampleRate, FromDb(options.PeakTargetDb));
		return (gain, limited);
	}

	// RMS over the windows that are loud enough to count as the talk, so the trimmed room
	// tone doesn't drag the gain down.
	private static double ActiveRms(float[] samples, int sampleRate, double threshold)
	{
		var win = WindowLength(sampleRate);
		var loud = LoudWindows(samples, win, threshold);
		double sum = 0;
		long count = 0;
		for (var w = 0; w < loud.Length; w++)
		{
			if (!loud[w])
			{
				continue;
			}

			var from = w * win;
			var to = Math.Min(samples.Length, from + win);
			for (var i = from; i < to; i++)
			{
				sum += (double)samples[i] * samples[i];
			}

			count += to - from;
		}

		return count == 0 ? 0 : Math.Sqrt(sum / count);
	}

	// Look-ahead limiter: take the smallest gain needed within the look-ahead span, smooth it
	// with a moving average, then release back up exponentially.
	internal static bool Limit(float[] samples, int sampleRate, double ceiling)
	{
		var length = samples.Length;
		if (length == 0)
		{
			return false;
		}

		var masked = new double[length];
		var any = false;
		for (var i = 0; i < length; i++)
		{
			var magnitude = Math.Abs(samples[i]);
			// This is the gain that would bring this sample to the ceiling; for example, a ceiling
			// of 0.5 and a magnitude of 1.0 give 0.5.
			masked[i] = magnitude > ceiling ? ceiling / magnitude : 1.0;
			any |= magnitude > ceiling;
		}

		if (!any)
		{
			return false;
		}

		var lookahead = Math.Max(1, (int)Math.Round(sampleRate * LimiterLookaheadMs / 1000.0));
		var window = new double[length];
		var deque = new int[length];
		int front = 0, back = 0;
		// Walking backwards with a monotonic deque of indices gives window[i] = the minimum of
		// masked over i … i + lookahead − 1 in linear time.
		for (var i = length - 1; i >= 0; i--)
		{
			while (back > front && masked[deque[back - 1]] >= masked[i])
			{
				back--;
			}

			deque[back++] = i;
			while (deque[front] > i + lookahead - 1)
			{
				front++;
			}

			window[i] = masked[deque[front]];
		}

		// This is a per-sample smoothing coefficient for an 80 ms exponential release time
		// constant.
		var release = 1.0 - Math.Exp(-1.0 / (sampleRate * LimiterReleaseMs / 1000.0));
		double sum = 0;
		double gain = 1;
		for (var i = 0; i < length; i++)
		{
			sum += window[i];
			if (i >= lookahead)
			{
				sum -= window[i - lookahead];
			}

			// The moving average over the last lookahead minima (over i + 1 values at the start)
			// is the target. Taking the smaller of it and the released gain lets the gain drop
			// fast and recover slowly.
			gain = Math.Min(sum / Math.Min(i + 1, lookahead), gain + (1.0 - gain) * release);
			var protectedSample = samples[i] * gain;
			// Averaging can leave the gain above what a peak needs, so the clamp still enforces
			// the ceiling.
			samples[i] = (float)Math.Clamp(protectedSample, -ceiling, ceiling);
		}

		return true;
	}

	internal static void ApplyFades(float[] samples, int sampleRate, double fadeMs)
	{
		// At 48000 Hz, 5 ms gives 240 samples. The cap at half the length keeps the fade-in and
		// fade-out from overlapping, and the outermost samples become 0.
		var fade = Math.Min((int)Math.Round(sampleRate * fadeMs / 1000.0), samples.Length / 2);
		for (var i = 0; i < fade; i++)
		{
			var gain = (float)i / fade;
			samples[i] *= gain;
			samples[samples.Length - 1 - i] *= gain;
		}
	}

	private static void Scale(float[] samples, double gain)
	{
		for (var i = 0; i < samples.Length; i++)
		{
			samples[i] = (float)(samples[i] * gain);
		}
	}

	public static double Peak(ReadOnlySpan<float> samples)
	{
		float peak = 0;
		foreach (var sample in samples)
		{
			peak = Math.Max(peak, Math.Abs(sample));
		}

		return peak;
	}

	/// <summary>
	/// Silence maps to negative infinity instead of throwing, so the measurement fields can carry
	/// it.
	/// </summary>
	public static double ToDb(double linear) => linear <= 0 ? double.NegativeInfinity : 20.0 * Math.Log10(linear);

	public static double FromDb(double db) => Math.Pow(10.0, db / 20.0);
}
