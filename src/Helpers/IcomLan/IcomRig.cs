namespace ShackAssistant.Helpers.IcomLan;

/// <summary>The connected radio's meter scales that the rig strip reads.</summary>
public static class IcomRig
{
    /// <summary>The drain-current meter's full scale, in tenths of an ampere.</summary>
    public static int CurrentMaxDa => (int)Math.Round(IcomLanControl.FullScale(RigMeter.Id, IcomLanScope.Caps.Radio) * 10);
}
