namespace ShackAssistant.Helpers;

/// <summary>How a transmitter is keyed: not at all, by a CAT command, or by a serial line.</summary>
public enum PttMode { None, Cat, Rts, Dtr }
