namespace ShackAssistant.Helpers.Audio;

/// <summary>How a clip's level is brought up: to a peak level, or to a loudness.</summary>
public enum NormalizeMode { Peak, Loudness }
