namespace ShackAssistant.Forms;

/// <summary>The seven ways Mode Master keys the radio; the names are saved in the cw/key_mode setting.</summary>
public enum KeyMode { Cw, CwAfsk, Rtty, RttyAfsk, Sstv, KgStv, Bleeps }

/// <summary>The family a key mode belongs to: it decides which panels, keyer and settings section are used.</summary>
public enum ModeFamily { Cw, Rtty, Digital, Sstv, Bleeps }
