namespace ShackAssistant.Forms;

/// <summary>The seven ways Mode Master keys the radio; the names are saved in the cw/key_mode setting.</summary>
public enum KeyMode { Cw, CwAfsk, Rtty, RttyAfsk, Sstv, KgStv, Bleeps }

/// <summary>The family a key mode belongs to: it decides which panels, keyer and settings section are used.
/// CW and RTTY are the text families (the receive pane and the send box); Digital is CW's own
/// family under the name the text checks use.</summary>
public enum ModeFamily { Cw, Rtty, Sstv, Bleeps, Digital = Cw }
