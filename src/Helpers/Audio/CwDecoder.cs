using System.Text;
using System.Text.RegularExpressions;

namespace ShackAssistant.Helpers.Audio;

/// <summary>
/// CW receiver for one tone: mixes the tone down, filters it to the chosen bandwidth, follows the noise
/// floor and the signal level, keys marks and spaces on a level halfway between them (in dB) once the
/// signal clears the noise by <see cref="ThresholdDb"/>, and reads the strokes as Morse at the speed they
/// show. A pattern with no character prints as itself in angle brackets, e.g. &lt;..--..&gt;.
/// </summary>
public sealed class CwDecoder
{
    /// <summary>Pattern to text. A few prosigns print in angle brackets.</summary>
    private static readonly Dictionary<string, string> Table = BuildTable();

    private static Dictionary<string, string> BuildTable()
    {
        var t = new Dictionary<string, string>(StringComparer.Ordinal);
        const string letters = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
        string[] codes =
        [
            ".-", "-...", "-.-.", "-..", ".", "..-.", "--.", "....", "..", ".---", "-.-", ".-..", "--",
            "-.", "---", ".--.", "--.-", ".-.", "...", "-", "..-", "...-", ".--", "-..-", "-.--", "--..",
            "-----", ".----", "..---", "...--", "....-", ".....", "-....", "--...", "---..", "----.",
        ];
        for (int i = 0; i < letters.Length; i++) t[codes[i]] = letters[i].ToString();
        t[".-.-.-"] = "."; t["--..--"] = ","; t["..--.."] = "?"; t["-..-."] = "/"; t["-...-"] = "=";
        t["-....-"] = "-"; t["-.--.-"] = ")"; t[".----."] = "'"; t["---..."] = ":"; t["-.-.-."] = ";";
        t[".-..-."] = "\""; t[".--.-."] = "@"; t["-.-.--"] = "!"; t["..--.-"] = "_"; t["...-..-"] = "$";
        t[".-.-."] = "<AR>"; t["...-.-"] = "<SK>"; t["-.--."] = "<KN>"; t[".-..."] = "<AS>";
        t["-...-.-"] = "<BK>"; t["...---..."] = "<SOS>"; t["........"] = "<HH>";
        return t;
    }

    /// <summary>The characters a keyer can send, each with its pattern (prosigns left out).</summary>
    internal static IEnumerable<KeyValuePair<char, string>> Characters()
    {
        foreach (var kv in Table)
            if (kv.Value.Length == 1) yield return new(kv.Value[0], kv.Key);
        yield return new('+', ".-.-.");
        yield return new('(', "-.--.");
        yield return new('&', ".-...");
    }

    /// <summary>Looks a dot-dash pattern up; false when it stands for no character.</summary>
    public static bool TryLookup(string pattern, out string text)
    {
        if (Table.TryGetValue(pattern, out var found)) { text = found; return true; }
        text = "";
        return false;
    }

    private static readonly Regex Unresolved = new(@"<[.\-]+>", RegexOptions.Compiled);

    /// <summary>True for a token that is only an unread pattern such as &lt;.-.-..&gt;.</summary>
    public static bool IsUnresolvedSymbol(string token)
    {
        var m = Unresolved.Match(token ?? "");
        return m.Success && m.Index == 0 && m.Length == token!.Length;
    }

    /// <summary>The text with every unread pattern taken out.</summary>
    public static string WithoutUnresolved(string text) => Unresolved.Replace(text ?? "", "");

    // ---- settings ----------------------------------------------------------------------------------------
    public double ToneHz { get; set; } = 700;
    public double BandwidthHz { get; set; } = 150;
    /// <summary>How far the signal must stand above the noise before anything is keyed.</summary>
    public float ThresholdDb { get; set; } = 10f;
    /// <summary>A windowed-sinc filter; off, a plain moving average of the same width.</summary>
    public bool WindowedFilter { get; set; } = true;
    public CwReadMethod ReadMethod { get; set; } = CwReadMethod.Classic;

    public event Action<string>? TextDecoded;
    /// <summary>Every level reading (one a millisecond), for the analysis view.</summary>
    public Action<CwTrace>? Trace { get; set; }
    /// <summary>Each keyed edge: "mark" or "space", with its time in ms.</summary>
    public Action<string, double>? Marked { get; set; }
    /// <summary>Each printed piece of text, with its time in ms.</summary>
    public Action<string, double>? Printed { get; set; }

    // ---- what it measures ---------------------------------------------------------------------------------
    /// <summary>The speed the strokes show, once enough of them have been heard; 0 before.</summary>
    public double SteadyWpm => _strokes.Count >= 12 ? 1200 / _dotMs : 0;
    /// <summary>True once the noise floor has been measured.</summary>
    public bool HasLevel => _steps >= WarmSteps;
    /// <summary>The signal's margin over the noise.</summary>
    public float SquelchSnrDb => (float)(Db(_sig) - Db(_noise));
    /// <summary>The keying level's margin over the noise.</summary>
    public float DecideSnrDb => (float)(Db(Decide) - Db(_noise));

    // ---- state ----------------------------------------------------------------------------------------------
    private const int WarmSteps = 100;        // 100 ms of noise before keying
    private const double PriorDotMs = 80;     // 15 WPM until strokes are heard
    private int _rate, _perStep;
    private double _stepMs, _filterHz, _phase;
    private bool _filterWindowed;
    private double _accI, _accQ, _nextI, _nextQ;
    private int _accN;
    private double[] _taps = [1];
    private double[] _histI = [0], _histQ = [0];
    private int _histAt;
    private long _steps;
    private double _t;                        // ms since start
    private double _noise = 1e-12, _sig = 1e-12, _warm;
    private int _quiet;                       // steps in a row far under the noise level, and their sum
    private double _quietSum;

    private bool _raw, _mark;                 // raw level and debounced key
    private double _rawSince, _edgeAt;
    private readonly List<double> _strokes = [];
    private readonly List<double> _marks = [];
    private double _dotMs = PriorDotMs;
    private bool _wordDone = true, _pendingSpace, _printed, _heard;
    private CwWeighedReader? _weighed;

    private static double Db(double p) => 10 * Math.Log10(p + 1e-20);
    // Half the signal's amplitude, where a symmetric filter's rising and falling edges cross at equal delays;
    // never nearer the noise than half the threshold (in dB).
    private double Decide => Math.Max(_noise * Math.Pow(10, ThresholdDb / 20.0), _sig / 4);

    public void Process(float[] samples, int rate)
    {
        if (samples == null || samples.Length == 0 || rate <= 0) return;
        if (rate != _rate || BandwidthHz != _filterHz || WindowedFilter != _filterWindowed) Build(rate);
        // the oscillator turns by one step a sample; its phase is taken afresh each block
        double step = 2 * Math.PI * ToneHz / rate, c = Math.Cos(_phase), sn = Math.Sin(_phase);
        double dc = Math.Cos(step), ds = Math.Sin(step);
        foreach (float s in samples)
        {
            // Each sample counts in two steps, falling through this one and rising into the next: a
            // triangle two steps long, which keeps a tone a step rate (1 kHz) away from folding onto
            // this one.
            double up = (_accN + 0.5) / _perStep;
            _accI += s * c * (1 - up);
            _accQ -= s * sn * (1 - up);
            _nextI += s * c * up;
            _nextQ -= s * sn * up;
            (c, sn) = (c * dc - sn * ds, sn * dc + c * ds);
            if (++_accN < _perStep) continue;
            Step(_accI / _perStep, _accQ / _perStep);
            (_accI, _accQ, _nextI, _nextQ) = (_nextI, _nextQ, 0, 0);
            _accN = 0;
        }
        _phase = (_phase + step * samples.Length) % (2 * Math.PI);
    }

    /// <summary>The filter at the step rate (about 1 kHz) for the current bandwidth.</summary>
    private void Build(int rate)
    {
        _rate = rate;
        _perStep = Math.Max(1, rate / 1000);
        _stepMs = 1000.0 * _perStep / rate;
        _filterHz = BandwidthHz;
        _filterWindowed = WindowedFilter;
        double fs = 1000 / _stepMs, bw = Math.Clamp(BandwidthHz, 10, fs * 0.9);
        int n;
        if (WindowedFilter)
        {
            n = Math.Clamp((int)(4 * fs / bw), 9, 255) | 1;
            _taps = new double[n];
            double fc = bw / 2 / fs, sum = 0;
            for (int i = 0; i < n; i++)
            {
                int k = i - n / 2;
                double v = k == 0 ? 2 * fc : Math.Sin(2 * Math.PI * fc * k) / (Math.PI * k);
                double w = 0.42 - 0.5 * Math.Cos(2 * Math.PI * i / (n - 1)) + 0.08 * Math.Cos(4 * Math.PI * i / (n - 1));
                sum += _taps[i] = v * w;
            }
            for (int i = 0; i < n; i++) _taps[i] /= sum;
        }
        else
        {
            n = Math.Max(1, (int)Math.Round(fs / bw));
            _taps = Enumerable.Repeat(1.0 / n, n).ToArray();
        }
        _histI = new double[n];
        _histQ = new double[n];
        _histAt = 0;
    }

    private void Step(double i, double q)
    {
        int n = _taps.Length;
        _histI[_histAt] = i; _histQ[_histAt] = q;
        double yi = 0, yq = 0;
        for (int k = 0, j = _histAt; k < n; k++)
        {
            yi += _taps[k] * _histI[j]; yq += _taps[k] * _histQ[j];
            if (--j < 0) j = n - 1;
        }
        _histAt = (_histAt + 1) % n;
        double p = 4 * (yi * yi + yq * yq);
        _t += _stepMs;
        _steps++;

        if (_steps <= WarmSteps)
        {
            // the first 100 ms give the noise floor
            _warm += p;
            if (_steps == WarmSteps) _noise = Math.Max(1e-12, _warm / WarmSteps);
            return;
        }

        double thr = Math.Pow(10, ThresholdDb / 10.0);
        // A noise level taken on a signal (a decoder started during a mark) would never let it key: 50 ms in a
        // row far under that level, which noise does not give, measure it again.
        if (p < _noise / thr) { _quietSum += p; if (++_quiet >= 50) { _noise = Math.Max(1e-12, _quietSum / _quiet); _quiet = 0; _quietSum = 0; } }
        else { _quiet = 0; _quietSum = 0; }
        bool raw = _raw ? p > Decide / 1.4 : p > Math.Max(_noise * thr, Decide * 1.4);
        if (!_raw && !_mark && p < _noise * thr)
            _noise = Math.Max(1e-12, _noise + (p - _noise) / 500);
        // the signal level follows the marks and sinks back to the noise over a few seconds of silence
        _sig += _mark ? (p - _sig) / 20 : (_noise - _sig) / 3000;

        if (raw != _raw) { _raw = raw; _rawSince = _t; }
        // A level must hold for a quarter dot (5–15 ms) to count; the edge is dated back to its start.
        double hold = Math.Clamp(_dotMs / 4, 5, 15);
        if (_raw != _mark && _t - _rawSince >= hold) Edge(_raw, _rawSince);

        if (!_mark) InSpace(_t - _edgeAt);
        Trace?.Invoke(new CwTrace(_t, (float)Db(p), (float)Db(_noise), (float)Db(_sig), (float)Db(Decide),
            (float)(Db(_noise) + ThresholdDb), _mark));
    }

    private void Edge(bool mark, double at)
    {
        double len = at - _edgeAt;
        _mark = mark;
        _edgeAt = at;
        Marked?.Invoke(mark ? "mark" : "space", at);
        if (mark)
        {
            if (_sig < _noise * 2) _sig = Math.Max(_sig, _noise * Math.Pow(10, ThresholdDb / 10.0));
            // the gap that just ended
            if (_heard && len < 12 * _dotMs) AddStroke(len);
            if (ReadMethod == CwReadMethod.Weighed && _heard) Weighed().Feed(false, len);
        }
        else
        {
            _heard = true;
            AddStroke(len);
            if (ReadMethod == CwReadMethod.Weighed) Weighed().Feed(true, len);
            else _marks.Add(len);
        }
    }

    private void AddStroke(double ms)
    {
        _strokes.Add(ms);
        if (_strokes.Count > 40) _strokes.RemoveAt(0);
        if (_strokes.Count < 3) return;
        // One unit is the most common stroke (dots and the gaps inside letters): the lower fifth of
        // the strokes sits on it. Dashes and letter gaps, about three units, refine it.
        var sorted = _strokes.OrderBy(v => v).ToList();
        double unit = sorted[sorted.Count / 5], sum = 0;
        int n = 0;
        foreach (double v in sorted)
        {
            if (v >= unit * .5 && v <= unit * 1.8) { sum += v; n++; }
            else if (v >= unit * 2.2 && v <= unit * 4) { sum += v / 3; n++; }
        }
        if (n > 0) _dotMs = Math.Clamp(sum / n, 15, 400);
    }

    private void InSpace(double gap)
    {
        if (ReadMethod == CwReadMethod.Weighed) return;
        if (_marks.Count > 0 && gap > 2 * _dotMs) PrintLetter();
        if (!_wordDone && gap > 5 * _dotMs) { _wordDone = true; _pendingSpace = true; }
    }

    private void PrintLetter()
    {
        var pattern = new StringBuilder(_marks.Count);
        foreach (double m in _marks) pattern.Append(m > 2 * _dotMs ? '-' : '.');
        _marks.Clear();
        string text = TryLookup(pattern.ToString(), out var found) ? found : "<" + pattern + ">";
        if (_pendingSpace && _printed) text = " " + text;
        _pendingSpace = false;
        _wordDone = false;
        _printed = true;
        Print(text);
    }

    private void Print(string text)
    {
        Printed?.Invoke(text, _t);
        TextDecoded?.Invoke(text);
    }

    private CwWeighedReader Weighed()
    {
        if (_weighed != null) return _weighed;
        _weighed = new CwWeighedReader();
        _weighed.TextDecoded += Print;
        return _weighed;
    }

    /// <summary>Prints what is pending and starts the next read from a clean gap, keeping the speed and levels.</summary>
    public void Break()
    {
        if (ReadMethod == CwReadMethod.Classic && _marks.Count > 0) PrintLetter();
        _weighed?.Flush();
        _marks.Clear();
        _raw = _mark = false;
        _rawSince = _edgeAt = _t;
        _wordDone = true;
        _pendingSpace = _printed = _heard = false;
    }

    /// <summary>Forgets everything: levels, speed and any pending letter.</summary>
    public void Reset()
    {
        _marks.Clear();
        _strokes.Clear();
        _weighed?.Reset();
        _dotMs = PriorDotMs;
        _noise = _sig = 1e-12;
        _warm = _quietSum = 0;
        _quiet = 0;
        _steps = 0;
        _raw = _mark = false;
        _rawSince = _edgeAt = _t;
        _wordDone = true;
        _pendingSpace = _printed = _heard = false;
        _rate = 0;
        _accI = _accQ = _nextI = _nextQ = 0;
        _accN = 0;
    }
}
