/*
 * Holds the RTTY mode settings and moves them to and from the "rtty" section of AppSettings. Load
 * reads each key with the current field as its fallback, then resets any out-of-range value to its
 * default. Save writes the same keys back, with decimals in invariant form. Clone gives an
 * independent copy, because every instance field is a value type.
 */
using System.Globalization;

namespace ShackAssistant.Helpers.Audio;

public sealed class RttySettings
{
    /// <summary>
    /// These are preset lists. Load checks Bits against BitCounts, but checks baud, shift and stop
    /// bits only against ranges, so a stored baud of 60 is kept.
    /// </summary>
    public static readonly double[] Bauds = { 45, 45.45, 50, 56, 75, 100, 110, 150, 200, 300 };
    public static readonly double[] Shifts = { 23, 85, 160, 170, 182, 200, 240, 350, 425, 450, 850 };
    public static readonly int[] BitCounts = { 5, 7, 8 };
    public static readonly double[] Stops = { 1, 1.5, 2 };

    public const double MinBaud = 20, MaxBaud = 300;
    public const double MinShiftHz = 10, MaxShiftHz = 1000;

    public double Baud = 45.45;
    public double ShiftHz = 170;
    public int Bits = 5;
    public double StopBits = 1.5;
    public bool Reverse;
    public double SquelchDb = 10;
    public bool UnshiftOnSpace = true;
    public bool AddCrToLf = true;
    public bool SendCrCrLf = true;
    public bool StopCrCrLf = true;
    public bool CatTune { get; set; }
    public double CatPitchHz { get; set; } = 2125;

    private const string Section = "rtty";

    public void SetDefaults()
    {
        Baud = 45.45; ShiftHz = 170; Bits = 5; StopBits = 1.5; Reverse = false;
        SquelchDb = MinShiftHz; UnshiftOnSpace = true; AddCrToLf = true; SendCrCrLf = true;
        StopCrCrLf = true;
    }

    public RttySettings Clone() => (RttySettings)MemberwiseClone();

    /// <summary>
    /// "0.####" drops trailing zeros and keeps up to four decimals, with a dot in any locale: 45.45
    /// gives "45.45" and 170 gives "170".
    /// </summary>
    private static string Num(double v) => v.ToString("0.####", CultureInfo.InvariantCulture);
    /// <summary>
    /// Load passes "" as the default, so a missing key fails to parse and the field keeps its
    /// current value.
    /// </summary>
    private static double Num(string s, double fallback)
        => double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : fallback;

    public void Load(AppSettings s)
    {
        Baud = Num(s.Get(Section, "baud", ""), Baud);
        ShiftHz = Num(s.Get(Section, "shift_hz", ""), ShiftHz);
        Bits = s.GetInt(Section, "bits", Bits);
        StopBits = Num(s.Get(Section, "stop_bits", ""), StopBits);
        Reverse = s.GetBool(Section, "reverse", Reverse);
        SquelchDb = Num(s.Get(Section, "squelch_db", ""), SquelchDb);
        UnshiftOnSpace = s.GetBool(Section, "uos", UnshiftOnSpace);
        AddCrToLf = s.GetBool(Section, "add_cr_to_lf", AddCrToLf);
        SendCrCrLf = s.GetBool(Section, "send_cr_cr_lf", SendCrCrLf);
        StopCrCrLf = s.GetBool(Section, "stop_cr_cr_lf", StopCrCrLf);
        CatTune = s.GetBool(Section, "cat_tune", CatTune);
        CatPitchHz = Num(s.Get(Section, "cat_pitch_hz", ""), CatPitchHz);

        // a hand-edited value must not reach the engine and divide by zero
        if (Array.IndexOf(BitCounts, Bits) < 0) Bits = 5;
        // The bounds are inclusive, so a baud of exactly 20 or 300 is kept, while a stored 500
        // falls back to 45.45.
        if (Baud < MinBaud || Baud > MaxBaud) Baud = 45.45;
        if (ShiftHz < MinShiftHz || ShiftHz > MaxShiftHz) ShiftHz = 170;
        if (StopBits < 1 || StopBits > 2) StopBits = 1.5;
        if (SquelchDb < 0 || SquelchDb > 45) SquelchDb = MinShiftHz;
        if (CatPitchHz < MaxBaud || CatPitchHz > 3000) CatPitchHz = 2125;
    }

    public void Save(AppSettings s)
    {
        // These keys must match the ones Load reads, and doubles go through Num so a value like
        // 45.45 reads back unchanged.
        s.Set(Section, "baud", Num(Baud));
        s.Set(Section, "shift_hz", Num(ShiftHz));
        s.Set(Section, "bits", Bits);
        s.Set(Section, "stop_bits", Num(StopBits));
        s.Set(Section, "reverse", Reverse);
        s.Set(Section, "squelch_db", Num(SquelchDb));
        s.Set(Section, "uos", UnshiftOnSpace);
        s.Set(Section, "add_cr_to_lf", AddCrToLf);
        s.Set(Section, "send_cr_cr_lf", SendCrCrLf);
        s.Set(Section, "stop_cr_cr_lf", StopCrCrLf);
        s.Set(Section, "cat_tune", CatTune);
        s.Set(Section, "cat_pitch_hz", Num(CatPitchHz));
    }
}
