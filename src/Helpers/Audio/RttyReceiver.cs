using System.Text;

namespace ShackAssistant.Helpers.Audio;

/// <summary>Characters out of the demodulator, onto the decode log.</summary>
public sealed class RttyReceiver
{
    public RttyDemodulator Demod { get; } = new();

    private IRttyCodec _codec = RttyCodec.For(5);
    private int _bits = 5;
    private bool _addCrToLf = true;

    /// <summary>True at the start of a line, so consecutive line breaks collapse into one.</summary>
    private bool _inBreak = true;

    public event Action<string>? TextDecoded;

    public RttyReceiver()
    {
        Demod.CodeReceived += OnCode;
    }

    public void Apply(RttySettings s, double markHz, bool flip = false)
    {
        Demod.MarkHz = markHz;
        Demod.ShiftHz = s.ShiftHz;
        Demod.Baud = s.Baud;
        Demod.Bits = s.Bits;
        Demod.StopBits = s.StopBits;
        // flip inverts the configured Reverse, swapping the tones once more.
        Demod.Reverse = s.Reverse ^ flip;
        Demod.SquelchDb = (float)s.SquelchDb;
        // The codec is replaced only when the width changes, keeping Baudot shift state across
        // other setting changes.
        if (s.Bits != _bits) { _bits = s.Bits; _codec = RttyCodec.For(_bits); }
        if (_codec is BaudotCodec b) b.UnshiftOnSpace = s.UnshiftOnSpace;
        _addCrToLf = s.AddCrToLf;
    }

    public void Reset()
    {
        Demod.Reset();
        _codec.Reset();
        _inBreak = true;
    }

    public void Process(float[] samples, int rate) => Demod.Process(samples, rate);

    private void OnCode(byte code)
    {
        string text = _codec.Decode(code);
        if (text.Length == 0) return;

        var sb = new StringBuilder();
        foreach (char c in text)
        {
            // CR and LF are alternate spellings of a line feed, not two of them.
            if (c == '\n' || c == '\r')
            {
                // With AddCrToLf off, CR is dropped completely and only LF breaks a line.
                if (c == '\r' && !_addCrToLf) continue;        // as if it had never been sent
                // Several CR or LF in a row give a single line break, and none at the very start
                // of a line.
                if (!_inBreak) sb.Append('\n');
                _inBreak = true;
            }
            else if (c == '\a') continue;             // bell: nothing to show
            else { sb.Append(c); _inBreak = false; }
        }
        if (sb.Length > 0) TextDecoded?.Invoke(sb.ToString());
    }
}
