// CW reading by weighed timing.
//
// Every stroke's length is measured with its level (mark / gap). A sift of the
// recent history against the standard proportions — mark = 1 or 3 dots,
// gap = 1, 3, or 7 — finds the dot length and the threshold bias that fit it
// best, in a coarse-then-fine sweep for the smallest weighted error.
//
// Characters come from segmentation: once the pending run holds enough marks and
// a gap longer than five dots ends it — or the run grows too long — a shortest-path
// dynamic program scores every split against the gap proportions and looks each
// segment up in the Morse table.
//
// The bias shows as marks running long and gaps short by the same amount (or the
// reverse), so it is taken off marks and added back to gaps.

using System.Linq;

namespace ShackAssistant.Helpers.Audio
{
    /// <summary>
    /// How the raw tone clock becomes marks, spaces, and letters.
    /// </summary>
    public enum CwReadMethod
    {
        Classic,
        Weighed
    }

    internal sealed class CwWeighedReader
    {
        /// <summary>
        /// Longest Morse character in marks; a run must hold at least this many marks before it is
        /// segmented, so no letter is cut mid-way.
        /// </summary>
        private const int MaxElements = 9;
        private const int FitWindow = 120;
        /// <summary>
        /// A run reaching this many marks is segmented without waiting for a word gap, bounding
        /// delay and the segmentation's cost.
        /// </summary>
        private const int Impatient = 24;

        private readonly System.Collections.Generic.List<(bool Mark, double Ms)> _history = new();
        private readonly System.Collections.Generic.List<(bool Mark, double Ms)> _pending = new();

        /// <summary>Dot length of the current fit.</summary>
        public double DotMs { get; private set; }

        /// <summary>Threshold bias of the current fit: weighed = measured ± BiasMs.</summary>
        public double BiasMs { get; private set; }

        /// <summary>Fires with decoded text as soon as segments are provable.</summary>
        public event System.Action<string>? TextDecoded;

        public void Reset()
        {
            _history.Clear();
            _pending.Clear();
            DotMs = BiasMs = 0;
        }

        /// <summary>Feed one stroke as measured: level at its start, milliseconds long.</summary>
        public void Feed(bool mark, double ms)
        {
            if (ms <= 0) return;
            _history.Add((mark, ms));
            // Only the latest FitWindow strokes feed the fit, so the speed follows the sender and
            // Misfit costs at most 120 strokes per sweep step.
            if (_history.Count > FitWindow) _history.RemoveRange(0, _history.Count - FitWindow);
            _pending.Add((mark, ms));
            Fit();

            if (DotMs <= 0) return;
            int marks = _pending.Count(r => r.Mark);
            // Five dots splits a three-unit letter gap from a seven-unit word gap; the bias is
            // added back because gaps read short by it.
            bool spaceTerminated = !mark && ms + BiasMs > 5 * DotMs; // seven-unit word gap
            // A long run is cut early only on a gap that reads as at least a letter gap.
            bool letterTerminated = !mark && ms + BiasMs > 2 * DotMs;
            if (marks >= MaxElements && (spaceTerminated || (marks >= Impatient && letterTerminated)))
            {
                Emit(spaceTerminated);
                _pending.Clear();
            }
        }

        /// <summary>Classify whatever remains before closing — a keying line can simply stop.</summary>
        public void Flush()
        {
            if (_pending.Count(r => r.Mark) > 0 && DotMs > 0) Emit(true);
            _pending.Clear();
        }

        // --- speed finding: least weighed error against the proportions ---

        private static readonly double[] MarkLengths = { 1, 3 };
        private static readonly double[] GapLengths = { 1, 3, 7 };

        private void Fit()
        {
            // With fewer than six marks the sift has too little to settle on, so the previous fit
            // stands (zero before the first fit, which keeps Feed from segmenting).
            if (_history.Count(r => r.Mark) < 6) return; // a few letters settle the sift

            double bestDot = 0, bestBias = 0, best = double.MaxValue;
            void Sweep(double d0, double d1, double dStep, double b0, double b1, double bStep)
            {
                for (double d = d0; d <= d1; d += dStep)
                    for (double b = b0; b <= b1; b += bStep)
                    {
                        double e = Misfit(d, b);
                        if (e < best) { best = e; bestDot = d; bestBias = b; }
                    }
            }

            // Coarse grid: dot 24–256 ms in 8 ms steps, bias ±50 ms in 10 ms steps; the fine pass
            // then sweeps ±8 ms and ±10 ms around the winner in 2 ms steps.
            Sweep(24, 260, 8, -50, 50, 10);
            if (bestDot <= 0) return;
            // The floor of 20 ms keeps the fine pass from reaching a zero or negative dot, which
            // would make sigma zero.
            Sweep(System.Math.Max(20, bestDot - 8), bestDot + 8, 2, bestBias - 10, bestBias + 10, 2);
            DotMs = bestDot;
            BiasMs = bestBias;
        }

        private double Misfit(double dot, double bias)
        {
            // Spread grows with dot length and, below, with the square root of the unit count, so
            // a dash may stray further than a dot; at dot 60, a dash allows 0.3·60·√3 ≈ 31 ms per
            // z.
            double sigma = 0.3 * dot, total = 0;
            foreach (var (mark, raw) in _history)
            {
                double ms = mark ? raw - bias : raw + bias;
                double best = double.MaxValue;
                foreach (double l in mark ? MarkLengths : GapLengths)
                {
                    double z = (ms - l * dot) / (sigma * System.Math.Sqrt(l));
                    best = System.Math.Min(best, z * z);
                }
                // Capping at 25 (five sigma) limits one bad stroke to a bounded share of the mean
                // error.
                total += System.Math.Min(best, 25); // a lost stroke should not dictate the speed
            }
            return total / _history.Count;
        }

        // --- segmentation: shortest path through symbol space ---

        private void Emit(bool endsWord)
        {
            var gauge = new System.Collections.Generic.List<char>();
            var gaps = new System.Collections.Generic.List<double>(); // weighed ms of gap i
            bool first = true;
            double lastGap = 0;
            foreach (var (mark, raw) in _pending)
            {
                double ms = mark ? raw - BiasMs : raw + BiasMs;
                if (mark)
                {
                    // Gap i is the one after mark i, so gaps holds one fewer entry than gauge; a
                    // leading gap is never counted.
                    if (!first) gaps.Add(lastGap);
                    // Two dots splits a one-unit dot from a three-unit dash.
                    gauge.Add(ms > 2 * DotMs ? '-' : '.');
                    first = false;
                }
                else
                {
                    lastGap = ms;
                }
            }
            if (gauge.Count == 0) return;

            // Squared, capped deviation of a gap from its expected length; the
            // closer the fit, the higher the score, so the path prefers the
            // splits under which more gaps fit.
            double sigma = 0.3 * DotMs;
            double Fits(double ms, double l)
            {
                double z = (ms - l * DotMs) / (sigma * System.Math.Sqrt(l));
                return -System.Math.Min(z * z, 25);
            }

            int n = gauge.Count;
            double[] score = new double[n + 1];
            int[] from = new int[n + 1];
            for (int i = 0; i <= n; i++) { score[i] = double.NegativeInfinity; from[i] = -1; }
            score[0] = 0;

            const int maxElements = 9; // longest legal Morse character
            for (int j = 1; j <= n; j++)
                for (int i = System.Math.Max(0, j - maxElements + 1); i < j; i++)
                {
                    if (double.IsNegativeInfinity(score[i])) continue;
                    if (!CwDecoder.TryLookup(new string(gauge.GetRange(i, j - i).ToArray()), out _)) continue;
                    double s = score[i];
                    // Gaps inside a letter should be one unit; the letter's last gap is scored by
                    // whichever split follows it.
                    for (int t = i; t < j - 1; t++) s += Fits(gaps[t], 1); // inter-symbol
                    // The gap before a letter is scored as whichever of three or seven units fits
                    // better, so word gaps inside the run are not penalised.
                    if (i > 0) s += System.Math.Max(Fits(gaps[i - 1], 3), Fits(gaps[i - 1], 7)); // inter-character or inter-word
                    if (s > score[j]) { score[j] = s; from[j] = i; }
                }

            if (double.IsNegativeInfinity(score[n])) return; // nothing decodable

            var letters = new System.Collections.Generic.List<(int start, string text)>();
            for (int j = n; j > 0; j = from[j])
            {
                CwDecoder.TryLookup(new string(gauge.GetRange(from[j], j - from[j]).ToArray()), out var text);
                letters.Insert(0, (from[j], text));
            }

            var sb = new System.Text.StringBuilder();
            for (int k = 0; k < letters.Count; k++)
            {
                sb.Append(letters[k].text);
                // Letter k+1 starts at mark start, and the gap before it is gaps[start - 1]; the
                // final letter has no following gap here.
                int g = k + 1 < letters.Count ? letters[k + 1].start - 1 : -1;
                if (g >= 0 && g < gaps.Count && gaps[g] > DotMs * 5) sb.Append(' ');
            }
            if (endsWord) sb.Append(' ');
            if (sb.Length > 0) TextDecoded?.Invoke(sb.ToString());
        }
    }
}
