using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;

namespace ShackAssistant.Helpers.Audio
{
    /// <summary>
    /// Reads a whole band at once. A narrow decoder watches one frequency; the
    /// skimmer follows up to sixty-four, so everything under the spectrum display
    /// is read without being chosen first. Each signal gets its own slot that
    /// is taken when a tone is found, and stays until the tone has been gone long
    /// enough.
    /// </summary>
    internal sealed class CwSkimmer : IDisposable
    {
        /// <summary>
        /// One station's state. It is read and written only under _lock, and Stations() hands out
        /// copies rather than these objects.
        /// </summary>
        public sealed class Slot
        {
            public double Hz;
            public double Wpm;
            public double SnrDb;
            public int Score;
            public int CallEvidence;    // how much proof is behind Call; the strongest copy wins
            public bool Busy;       // a tone has been found at this frequency recently
            public bool Shown;      // the letters look like Morse rather than static
            public string Text = "";
            public string Call = "";       // the best callsign signs so far
            public DateTime Heard = DateTime.MinValue;  // characters last decoded
            public DateTime Seen = DateTime.MinValue;   // tone last present
        }

        /// <summary>
        /// _decoders[i] always serves _slots[i]; the pairing is fixed at construction and every
        /// loop below relies on the shared index.
        /// </summary>
        private readonly CwDecoder[] _decoders;
        private readonly Slot[] _slots;

        /// <summary>
        /// Per-bin peak hold that decays, with a slow noise floor underneath
        /// it, so quiet stations can be told apart from the noise.
        /// </summary>
        public sealed class BandWatch
        {
            private float[] _hold = Array.Empty<float>();
            private float[] _floor = Array.Empty<float>();

            /// <summary>
            /// dB pushed out of the hold per frame with nothing bigger holding
            /// it.
            /// </summary>
            public float DecayDbPerFrame { get; set; } = 0.35f;

            /// <summary>
            /// Folds in one frame. Rises latch at once; falls decay at a fixed
            /// rate per frame. The floor follows the trace slowly, faster on
            /// the way down than on the way up.
            /// </summary>
            public void Add(float[] db)
            {
                if (db == null || db.Length == 0) return;
                if (_hold.Length != db.Length)
                {
                    // On the first frame, or when the bin count changes, both hold and floor
                    // restart from this frame, because the old bins no longer line up.
                    _hold = (float[])db.Clone();
                    _floor = (float[])db.Clone();
                    return;
                }

                // Floor example: with the floor at -100 dB, a bin reading -80 lifts it 0.2 dB this
                // frame (1% of 20), while a bin reading -120 drops it 5 dB (25% of 20).
                for (int i = 0; i < db.Length; i++)
                {
                    // Latch any rise, otherwise decay.
                    _hold[i] = db[i] > _hold[i] ? db[i] : _hold[i] - DecayDbPerFrame;
                    // Chases the noise slowly rather than snapping, so a
                    // station does not drag the floor up under itself.
                    _floor[i] += (db[i] - _floor[i]) * (db[i] < _floor[i] ? 0.25f : 0.01f);
                }
            }

            /// <summary>
            /// What the band has held recently, in dB above each bin's own
            /// floor.
            /// </summary>
            public float[] Swing()
            {
                float[] s = new float[_hold.Length];
                // All zero after the first frame, because hold and floor start as the same copy.
                for (int i = 0; i < s.Length; i++) s[i] = _hold[i] - _floor[i];
                return s;
            }

            public bool Ready => _hold.Length > 0;
        }
        private readonly object _lock = new();
        private readonly Queue<(float[] Pcm, int Rate)> _work = new();
        private readonly AutoResetEvent _wake = new(false);
        private volatile bool _stop;
        private Thread _worker;

        /// <summary>
        /// Handed to the callsign finder to tell whether a prefix is known.
        /// </summary>
        public Func<string, bool> KnownPrefix { get; set; }

        public int Capacity => _slots.Length;

        /// <summary>How long a tone can be gone before its slot is given up.</summary>
        public TimeSpan Hold { get; set; } = TimeSpan.FromSeconds(20);

        public double MergeHz { get; private set; } = 60;

        private double _bandwidthHz;
        private float _thresholdDb;
        public CwSkimmer(int maxStations, double bandwidthHz, float thresholdDb)
        {
            // Asking for 0 slots gives 1 and asking for 200 gives 64.
            int n = Math.Clamp(maxStations, 1, 64);
            _bandwidthHz = bandwidthHz;
            _thresholdDb = thresholdDb;
            // Tones closer than this count as one station. It never goes below 60 Hz, so a 30 Hz
            // filter still merges within 60 Hz, while a 200 Hz filter merges within 200 Hz.
            MergeHz = Math.Max(60, bandwidthHz);
            _decoders = new CwDecoder[n];
            _slots = new Slot[n];
            for (int i = 0; i < n; i++)
            {
                _slots[i] = new Slot();
                // Declared inside the loop so each handler captures its own slot; capturing i
                // would leave every handler pointing past the end.
                var slot = _slots[i];
                var d = new CwDecoder
                {
                    ToneHz = 800,
                    BandwidthHz = bandwidthHz,
                    ThresholdDb = thresholdDb,
                    WindowedFilter = true,
                };
                d.TextDecoded += t => Append(slot, t);
                _decoders[i] = d;
            }

            // A background thread, so it does not keep the process alive if Dispose is never
            // called.
            _worker = new Thread(Work) { IsBackground = true, Name = "CW skimmer" };
            _worker.Start();
        }

        /// <summary>
        /// Pushes a new bandwidth and threshold into every decoder.
        /// </summary>
        public void Retune(double bandwidthHz, float thresholdDb)
        {
            // Under _lock, so slots that Retarget starts later take the same bandwidth and
            // threshold that are pushed here.
            lock (_lock)
            {
                _bandwidthHz = bandwidthHz;
                _thresholdDb = thresholdDb;
                MergeHz = Math.Max(60, bandwidthHz);
                foreach (var d in _decoders)
                {
                    d.BandwidthHz = bandwidthHz;
                    d.ThresholdDb = thresholdDb;
                }
            }
        }

        /// <summary>
        /// Local maxima above the band's own noise, strongest first, at least
        /// minSpacingHz apart, within the given range.
        ///
        /// The noise level is taken as the median of the whole range so that a
        /// single strong station cannot decide what counts as noise for it.
        /// </summary>
        public static List<double> FindPeaks(float[] db, Func<int, double> binToHz, Func<double, int> hzToBin, double fromHz, double toHz, double minAboveNoiseDb, double minSpacingHz, int max)
        {
            var result = new List<double>();
            if (db == null || db.Length < 8) return result;

            // The first and last bins are left out so that the neighbour test below can read i - 1
            // and i + 1.
            int lo = Math.Max(1, hzToBin(fromHz));
            int hi = Math.Min(db.Length - 2, hzToBin(toHz));
            if (hi <= lo) return result;

            var copy = new float[hi - lo + 1];
            Array.Copy(db, lo, copy, 0, copy.Length);
            Array.Sort(copy);
            // Median of the range: with 101 bins sorted, element 50.
            double noise = copy[copy.Length / 2];

            var candidates = new List<(double hz, float level)>();
            for (int i = lo; i <= hi; i++)
            {
                if (db[i] < noise + minAboveNoiseDb) continue;
                // Plateaus pass this test, since a bin equal to a neighbour still counts. Of two
                // equal bins closer than minSpacingHz, the spacing check keeps the first.
                if (db[i] < db[i - 1] || db[i] < db[i + 1]) continue;
                candidates.Add((binToHz(i), db[i]));
            }

            foreach (var c in candidates.OrderByDescending(c => c.level))
            {
                if (result.Count >= max) break;
                // Greedy from the strongest down: a weaker peak within minSpacingHz of one already
                // kept is dropped.
                if (result.Any(f => Math.Abs(f - c.hz) < minSpacingHz)) continue;
                result.Add(c.hz);
            }
            return result;
        }

        /// <summary>
        /// Matches the slots to what the band is showing now rather than only
        /// dropping quiet ones: marks that line up move their decoder along
        /// with the tone, so a station drifting across the display keeps its
        /// text instead of its slot timing out and starting again from
        /// nothing. Marks nothing is near are given to a free slot, and a
        /// slot that finds none of its own is left to wait out the hold.
        /// </summary>
        /// <param name="peaks">Tone positions in Hz, already checked above the noise.</param>
        public void Retarget(IReadOnlyList<double> peaks)
        {
            var now = DateTime.UtcNow;
            lock (_lock)
            {
                // Which marks are already with a signal...
                var claimed = new bool[peaks.Count];
                // kept marks the slots that found a mark this pass; the second loop serves only
                // the others.
                var kept = new bool[_slots.Length];
                for (int i = 0; i < _slots.Length; i++)
                {
                    var s = _slots[i];
                    if (!s.Busy) continue;
                    for (int p = 0; p < peaks.Count; p++)
                    {
                        // Takes the first unclaimed mark within MergeHz in list order, not the
                        // nearest one.
                        if (claimed[p] || Math.Abs(peaks[p] - s.Hz) >= MergeHz) continue;
                        claimed[p] = true;
                        kept[i] = true;
                        s.Seen = now;
                        double drift = peaks[p] - s.Hz;
                        // Within 2 Hz the decoder stays where it is, but the mark still counts as
                        // seen.
                        if (Math.Abs(drift) <= 2) break;

                        // Move only a fraction of the way, so one stray mark
                        // cannot carry the decoder off somewhere wrong.
                        s.Hz += drift * 0.25;
                        _decoders[i].ToneHz = s.Hz;
                        break;
                    }
                }

                // ...then give a mark to each slot that a signal drifted away
                // from. Done apart from the loop above so a mark taken by a
                // signal which stayed put is not handed to one which moved.
                for (int i = 0; i < _slots.Length; i++)
                {
                    var s = _slots[i];
                    if (!s.Busy || kept[i]) continue;
                    // The search reaches twice MergeHz, so with MergeHz at 60 a slot can follow a
                    // tone that moved up to 120 Hz.
                    int best = -1; double bestDist = MergeHz * 2;
                    for (int p = 0; p < peaks.Count; p++)
                    {
                        if (claimed[p]) continue;
                        double d = Math.Abs(peaks[p] - s.Hz);
                        if (d >= bestDist) continue;
                        bestDist = d; best = p;
                    }
                    if (best < 0) continue;
                    claimed[best] = true;
                    s.Seen = now;
                    // Half the gap here. A slot at 700 Hz with a mark at 790 Hz moves to 745 Hz.
                    s.Hz += (peaks[best] - s.Hz) * 0.5;
                    _decoders[i].ToneHz = s.Hz;
                }

                // Gone for longer than the hold: give the slot back.
                foreach (var s in _slots)
                {
                    if (!s.Busy) continue;
                    // The later of text and tone counts, so a slot stays while either keeps
                    // coming.
                    DateTime lastSign = s.Heard > s.Seen ? s.Heard : s.Seen;
                    if (now - lastSign <= Hold) continue;
                    s.Busy = false;
                    s.Shown = false;
                    s.Text = "";
                    s.Score = 0;
                    s.Call = "";
                    s.CallEvidence = 0;
                }

                // Duplicates are weeded out before new marks are handed out, so the slots Tidy
                // frees can be reused in this same pass.
                Tidy(now);

                for (int p = 0; p < peaks.Count; p++)
                {
                    if (claimed[p]) continue;
                    // Several peaks can lie inside MergeHz of one slot. Only
                    // the first of them may start a decoder.
                    if (_slots.Any(s => s.Busy && Math.Abs(s.Hz - peaks[p]) < MergeHz)) continue;
                    // With no free slot, the remaining marks wait for a later pass.
                    int free = Array.FindIndex(_slots, s => !s.Busy);
                    if (free < 0) break;
                    // A newly taken slot starts empty. Heard and Seen are set to now, so the hold
                    // is counted from this moment.
                    _slots[free].Hz = peaks[p];
                    _slots[free].Text = "";
                    _slots[free].Score = 0;
                    _slots[free].Call = "";
                    _slots[free].CallEvidence = 0;
                    _slots[free].Wpm = 0;
                    _slots[free].Busy = true;
                    _slots[free].Shown = false;
                    _slots[free].Seen = now;
                    _slots[free].Heard = now;
                    _decoders[free].Reset();
                    _decoders[free].ToneHz = peaks[p];
                    _decoders[free].BandwidthHz = _bandwidthHz;
                    _decoders[free].ThresholdDb = _thresholdDb;
                }
            }
        }

        /// <summary>
        /// Gets rid of what the slots do not need: a copy of a station sitting
        /// next to its own tone, and a copy whose words are a version of
        /// another's with the beginning cut off - two decoders listening to
        /// the same signal a few Hz apart are the usual cause.
        /// </summary>
        private void Tidy(DateTime now)
        {
            // Highest score first, so of two slots within MergeHz the better copy stays and the
            // other is freed. On a tie, the lower index wins.
            var busy = _slots.Where(s => s.Busy).OrderByDescending(s => s.Score).ToList();
            for (int a = 0; a < busy.Count; a++)
                for (int b = a + 1; b < busy.Count; b++)
                {
                    // Skips slots already freed earlier in this pass.
                    if (!busy[b].Busy) continue;
                    if (Math.Abs(busy[a].Hz - busy[b].Hz) >= MergeHz) continue;
                    busy[b].Busy = false; busy[b].Shown = false; busy[b].Text = ""; busy[b].Score = 0;
                }

            // Only slots with a positive score take part. When two tell the same story, the higher
            // score keeps its text.
            var words = _slots.Where(s => s.Busy && s.Score > 0).OrderByDescending(s => s.Score).ToList();
            for (int a = 0; a < words.Count; a++)
                for (int b = a + 1; b < words.Count; b++)
                {
                    if (!words[b].Busy) continue;
                    if (!SameStory(words[a].Text, words[b].Text)) continue;
                    words[b].Busy = false; words[b].Shown = false; words[b].Text = ""; words[b].Score = 0;
                    words[b].Call = ""; words[b].CallEvidence = 0;
                }
        }

        /// <summary>
        /// True when the last letters of the shorter text turn up near the end
        /// of the longer one. Only letters and digits are compared, and both
        /// texts need at least six of them before the comparison means
        /// anything.
        /// </summary>
        private static bool SameStory(string a, string b)
        {
            string x = Squash(a), y = Squash(b);
            // Fewer than six letters or digits on either side is too little to tell, so the texts
            // never match.
            if (x.Length < 6 || y.Length < 6) return false;
            string shortest = x.Length <= y.Length ? x : y;
            string longest = x.Length <= y.Length ? y : x;
            int take = Math.Min(6, shortest.Length);
            // The key is the last six characters of the shorter text: "CQ CQ TEST" squashes to
            // CQCQTEST, giving the key CQTEST.
            string key = shortest.Substring(shortest.Length - take);

            // The end of the longer slot, not all of it, so letters that came
            // round once long ago do not count.
            int scenes = Math.Min(24, longest.Length);
            // A longer text of 100 characters is searched only in its last 24.
            return longest.Substring(longest.Length - scenes).Contains(key, StringComparison.Ordinal);
        }

        /// <summary>
        /// Spaces, punctuation and the angle brackets themselves are dropped, so bracketed groups
        /// compare as plain letters.
        /// </summary>
        private static string Squash(string s)
        {
            var sb = new StringBuilder(s.Length);
            foreach (char c in s)
                if (char.IsLetterOrDigit(c)) sb.Append(c);
            return sb.ToString();
        }

        /// <summary>
        /// Queues a copy of a block of samples for the worker; the oldest block
        /// is dropped when too many are waiting.
        /// </summary>
        public void Feed(float[] samples, int rate)
        {
            lock (_work)
            {
                // The check runs before the enqueue, so at most nine blocks wait; the tenth push
                // drops the oldest.
                if (_work.Count > 8) _work.Dequeue();
                // Cloned so the caller can reuse its buffer while the worker still reads this one.
                _work.Enqueue(((float[])samples.Clone(), rate));
            }
            _wake.Set();
        }

        private void Work()
        {
            while (!_stop)
            {
                // Wakes on Feed or every 200 ms, so _stop is noticed even when no audio arrives.
                _wake.WaitOne(200);
                while (!_stop)
                {
                    (float[] Pcm, int Rate) item;
                    lock (_work)
                    {
                        // The queue lock is held only to take a block, so Feed does not wait on
                        // decoding.
                        if (_work.Count == 0) break;
                        item = _work.Dequeue();
                    }
                    for (int i = 0; i < _decoders.Length && !_stop; i++)
                    {
                        bool busy;
                        // Busy is read and Process runs under _lock, so Retarget, Tidy and Drop
                        // cannot reset, retune or hand on a slot in the middle of a decode.
                        lock (_lock)
                        {
                            busy = _slots[i].Busy;
                            if (!busy) continue;
                            // Every busy decoder gets the same whole block, each tuned to its own
                            // ToneHz.
                            _decoders[i].Process(item.Pcm, item.Rate);
                            _slots[i].Wpm = _decoders[i].SteadyWpm;
                            _slots[i].SnrDb = _decoders[i].SquelchSnrDb;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Keeps the trailing text of a slot, rescores it, shows or hides the
        /// slot by that score, and keeps the best-supported callsign found in
        /// the text.
        /// </summary>
        private const int KeepChars = 400;
        /// <summary>
        /// A slot is shown at a score of 3 or more and hidden only at -2 or less. In between it
        /// keeps its last state, so a copy hovering near zero does not flicker.
        /// </summary>
        private const int ShowAt = 3;
        private const int HideAt = -2;

        private void Append(Slot slot, string text)
        {
            lock (_lock)
            {
                slot.Text += text;
                // Only the last 400 characters are kept, so scoring and the callsign search look
                // at recent text.
                if (slot.Text.Length > KeepChars)
                    slot.Text = slot.Text.Substring(slot.Text.Length - KeepChars);
                slot.Heard = DateTime.UtcNow;
                // Rescored over the whole kept text, not just the new piece.
                slot.Score = ScoreOf(slot.Text);

                if (!slot.Shown && slot.Score >= ShowAt) slot.Shown = true;
                else if (slot.Shown && slot.Score <= HideAt) slot.Shown = false;

                var (call, ev) = CwCallsign.Find(slot.Text, KnownPrefix);
                // A callsign needs evidence of at least 4 and replaces the current one only with
                // strictly more; on a tie the earlier call stays.
                if (ev >= 4 && ev > slot.CallEvidence)
                {
                    slot.Call = call;
                    slot.CallEvidence = ev;
                }
            }
        }

        /// <summary>
        /// The slots that are on the air now, copies so the drawing code can
        /// read them without holding the same lock as the decoders.
        /// </summary>
        public IReadOnlyList<Slot> Stations()
        {
            lock (_lock)
                return _slots
                    .Where(s => s.Busy)
                    .Select(s => new Slot
                    {
                        Hz = s.Hz,
                        Text = s.Text,
                        Wpm = s.Wpm,
                        SnrDb = s.SnrDb,
                        Score = s.Score,
                        Heard = s.Heard,
                        Seen = s.Seen,
                        Busy = true,
                        Shown = s.Shown,
                        Call = s.Call,
                        CallEvidence = s.CallEvidence
                    })
                    .OrderBy(s => s.Hz)
                    .ToList();
        }

        public int ActiveCount { get { lock (_lock) return _slots.Count(s => s.Busy); } }

        /// <summary>
        /// Frees every busy slot at the given frequency.
        /// </summary>
        public void Drop(double hz)
        {
            // Matches within 1 Hz of a slot's Hz, such as a value taken from a Stations() copy.
            lock (_lock)
                foreach (var s in _slots)
                    if (s.Busy && Math.Abs(s.Hz - hz) < 1) { s.Busy = false; s.Shown = false; s.Text = ""; s.Score = 0; s.Call = ""; s.CallEvidence = 0; }
        }

        /// <summary>
        /// Right letters minus three times the wrong ones. A bracketed group
        /// made only of e and t counts as wrong; any other bracketed group
        /// counts its length. Negative once the copy is mostly nonsense.
        /// </summary>
        private static int ScoreOf(string text)
        {
            int good = 0, bad = 0;
            for (int i = 0; i < text.Length; i++)
            {
                if (text[i] == '<')
                {
                    // An unclosed bracket ends the count, and the rest of the text is not scored.
                    int close = text.IndexOf('>', i);
                    if (close < 0) break;
                    string inner = text[(i + 1)..close];
                    // Empty brackets count for nothing: spaces is false and zero letters are
                    // added.
                    bool spaces = inner.Length > 0;
                    foreach (char c in inner) if (c != 'e' && c != 't') { spaces = false; break; }
                    if (spaces) bad++; else good += inner.Length;
                    i = close;
                }
                else if (!char.IsWhiteSpace(text[i])) good++;
            }
            // Example: "CQ <ee> DE" has 4 good and 1 bad, scoring 4 - 3 = 1.
            return good - 3 * bad;
        }

        public void Dispose()
        {
            _stop = true;
            _wake.Set();
            // Waits at most half a second for the worker to see _stop; any exception from Join is
            // ignored.
            try { _worker?.Join(500); } catch { }
            _wake.Dispose();
        }
    }
}
