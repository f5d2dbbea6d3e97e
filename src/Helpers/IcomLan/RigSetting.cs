namespace ShackAssistant.Helpers.IcomLan;

/// <summary>A setting of the radio that the rig strip shows and changes: over the Icom LAN
/// through <see cref="IcomLanControl"/>, on a Yaesu behind an SCU-LAN10 through ScuRemote.</summary>
public enum RigSetting
{
    Mode, Data, Agc, Nb, Nr, IpPlus, Split, Tuner, AfGain, RfPower, MicGain, Width, Shape,
    PbtIn, PbtOut, AutoNotch, ManualNotch, ModInput, DataModInput, AccModLevel, UsbModLevel,
    LanModLevel, Vfo, Antenna, Duplex, Tone, Tsql, ToneFreq, TsqlFreq, OtherFreq, Rit, Xit,
    RitFreq, Roofing, ScopeFixed, ScopeRef, ScopeVbw, ScopeHold, Filter, Preamp, Attenuator,
    RfGain, Squelch, RxAntenna, ScopeOn,
}

/// <summary>A meter of the radio, read in this order while the meters are wanted.</summary>
public enum RigMeter { S, Po, Swr, Comp, Vd, Id, Alc, IdMaj, VdDc }

/// <summary>A level of the receiver that the band meter shows and sets.</summary>
public enum RxLevel { RfGain, Squelch, Att, Preamp }
