namespace ShackAssistant.Helpers.Audio;

/// <summary>Where the CW keyer puts its keying: a tone on the sound card, or a serial port's DTR or RTS line.</summary>
public enum CwKeyOutput { AfskAudio, DtrKey, RtsKey }

/// <summary>Where the RTTY keyer puts its FSK: tones on the sound card, or a serial port's DTR or RTS line.</summary>
public enum RttyKeyOutput { AfskAudio, DtrFsk, RtsFsk }
