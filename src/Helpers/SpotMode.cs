namespace ShackAssistant.Helpers;

/// <summary>What a spot's mode means for the rig: the rig mode to set (<see cref="ForRig"/>) and,
/// with the AFSK tone offset, the dial that puts the signal on the receive cursor (<see cref="DialHz"/>).</summary>
public static class SpotMode
{
    /// <summary>The Hamlib mode for a spot mode word (CW, SSB, FM, AM, RTTY, DATA/Digital, FT8...) at
    /// <paramref name="mhz"/>: sideband by band (LSB below 10 MHz, but USB on 60 m), data as PKTUSB or
    /// plain USB on every band, RTTY as the rig's RTTY mode (FSK) or, when <paramref name="rttyAfsk"/>, as
    /// AFSK data on the side <paramref name="rttyAfskUsb"/> picks (PKTUSB/PKTLSB, or USB/LSB).</summary>
    public static string ForRig(string spotMode, double mhz, bool dataAsPkt, bool cwReverse, bool rttyAfsk, bool rttyAfskUsb, bool rttyReverse)
    {
        string m = (spotMode ?? "").Trim().ToUpperInvariant();
        bool lower = mhz < 10 && !(mhz >= 5.25 && mhz <= 5.45);
        string side = lower ? "LSB" : "USB";
        string pkt = dataAsPkt ? "PKT" : "", data = pkt + "USB";
        return m switch
        {
            "CW" => cwReverse ? "CWR" : "CW",
            "RTTY" => rttyAfsk ? pkt + (rttyAfskUsb ? "USB" : "LSB") : rttyReverse ? "RTTYR" : "RTTY",
            "FM" => "FM",
            "AM" => "AM",
            "SSB" or "PHONE" or "" => side,
            _ => data,
        };
    }

    /// <summary>The dial for a spot at <paramref name="freqHz"/> when the rig is on a sideband mode, so
    /// the signal sounds at the cursor tone: a CW spot at <paramref name="cwToneHz"/>, an RTTY spot (its
    /// mark when <paramref name="spotIsMark"/>, else its centre) at <paramref name="rttyToneHz"/>.
    /// Other spots, and rigs on CW, RTTY, FM or AM, keep the spot frequency.</summary>
    public static long DialHz(string kind, string mode, long freqHz, double cwToneHz, double rttyToneHz,
        double shiftHz, bool spotIsMark)
    {
        string m = (mode ?? "").Trim().ToUpperInvariant();
        bool usb = m is "USB" or "PKTUSB" or "DATA-U" or "USB-D";
        bool lsb = m is "LSB" or "PKTLSB" or "DATA-L" or "LSB-D";
        if (!usb && !lsb) return freqHz;
        string k = (kind ?? "").Trim().ToUpperInvariant();
        double signal, tone;
        if (k == "CW") { signal = freqHz; tone = cwToneHz; }
        else if (k == "RTTY") { signal = spotIsMark ? freqHz - shiftHz / 2 : freqHz; tone = rttyToneHz; }
        else return freqHz;
        return (long)Math.Round(usb ? signal - tone : signal + tone);
    }

    /// <summary>The other way round: where a CW or RTTY signal heard at the cursor tone sits when the
    /// rig's dial is <paramref name="dialHz"/> on a sideband mode (the RTTY centre). Anything else is
    /// the dial.</summary>
    public static long SignalHz(string kind, string mode, long dialHz, double cwToneHz, double rttyToneHz)
    {
        string m = (mode ?? "").Trim().ToUpperInvariant();
        bool usb = m is "USB" or "PKTUSB" or "DATA-U" or "USB-D";
        bool lsb = m is "LSB" or "PKTLSB" or "DATA-L" or "LSB-D";
        string k = (kind ?? "").Trim().ToUpperInvariant();
        double tone = k == "CW" ? cwToneHz : k == "RTTY" ? rttyToneHz : 0;
        if ((!usb && !lsb) || tone == 0) return dialHz;
        return (long)Math.Round(usb ? dialHz + tone : dialHz - tone);
    }
}
