namespace ShackAssistant.Helpers.YaesuLan;

/// <summary>The audio the SCU-LAN10 is asked for: 16-bit PCM or µ-law, at 8 or 16 kHz.</summary>
public enum ScuAudioFormat { Pcm8k, Pcm16k, ULaw8k, ULaw16k }
