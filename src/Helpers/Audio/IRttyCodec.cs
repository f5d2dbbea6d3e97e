namespace ShackAssistant.Helpers.Audio;

/// <summary>An RTTY character set: characters to codes and back, with any shift state it keeps.</summary>
public interface IRttyCodec
{
    /// <summary>Resets the receiving side's state.</summary>
    void Reset();
    /// <summary>Resets the sending side's state.</summary>
    void ResetEncoder();
    /// <summary>The code sent while nothing is queued.</summary>
    byte IdleCode { get; }
    /// <summary>The codes for one character, shift codes included; empty when it cannot be sent.</summary>
    List<byte> EncodeOne(char c);
    /// <summary>The text one received code stands for; empty for a shift or an unknown code.</summary>
    string Decode(byte code);
}
