/*
 * Reads and sets a capture device's recording level as a 0–1 fraction through the winmm mixer API.
 * With does the shared work: it maps the device name to a wave-in index, opens that device's mixer
 * and finds the wave-in destination line and its volume control. It reads the control's id,
 * minimum and maximum and hands them to a callback, and it always frees its buffer and closes the
 * mixer afterwards. TryGet and TrySet are such callbacks: they convert between 0–1 and the
 * control's own range and call Details to get or set the raw value. Any failing step returns
 * false.
 */
using System.Runtime.InteropServices;

namespace ShackAssistant.Helpers.Audio;

/// <summary>
/// A capture card's recording level, 0–1, through winmm's mixer: the volume control on the card's
/// wave-in line. False where the card has no such control (or is the radio's network audio).
/// </summary>
public static class CaptureVolume
{
    public static bool TryGet(string device, out float level)
    {
        float got = 0;
        bool ok = With(device, (mixer, id, min, max) =>
        {
            uint v = 0;
            if (!Details(mixer, id, ref v, set: false)) return false;
            // Scales the raw value into 0–1: with min 0, max 65535 and a raw 32768, the level is
            // about 0.5; a range where max isn't above min gives 0.
            got = max > min ? (float)(v - min) / (max - min) : 0;
            return true;
        });
        // On every false path, got is still 0, so level is 0.
        level = got;
        return ok;
    }

    public static bool TrySet(string device, float level) => With(device, (mixer, id, min, max) =>
    {
        // The level is clamped first: 1.5 becomes max, and 0.25 on 0..65535 gives round(16383.75)
        // = 16384.
        uint v = (uint)Math.Round(min + Math.Clamp(level, 0f, 1f) * (max - min));
        return Details(mixer, id, ref v, set: true);
    });

    private const int ObjectWaveIn = 0x20000000, ObjectHandle = unchecked((int)0x80000000);
    private const int LineByComponent = 3, ControlByType = 2, DestinationWaveIn = 7;
    private const uint ControlVolume = 0x50030001;
    private const int ControlSize = 228, ControlIdAt = 4, MinimumAt = 180, MaximumAt = 184;

    private static bool With(string device, Func<IntPtr, uint, uint, uint, bool> use)
    {
        try
        {
            // The index from the device-name list is used as a winmm wave-in id, so it is also
            // checked against winmm's own device count.
            int index = AudioDeviceName.IndexIn(WaveInCapture.Devices(), device);
            if (index < 0 || index >= waveInGetNumDevs()) return false;
            // The mixer is opened by wave-in id; if that fails, the method returns before
            // allocating, so the finally never closes an unopened mixer.
            if (mixerOpen(out IntPtr mixer, (IntPtr)index, IntPtr.Zero, IntPtr.Zero, ObjectWaveIn) != 0) return false;
            // Unmanaged buffer of ControlSize bytes that receives one control's description; it is
            // read at raw offsets below.
            IntPtr control = Marshal.AllocHGlobal(ControlSize);
            try
            {
                var line = new MIXERLINE { cbStruct = (uint)Marshal.SizeOf<MIXERLINE>(), dwComponentType = DestinationWaveIn };
                // The line is looked up by its component type (the wave-in destination) on the
                // open mixer handle.
                if (mixerGetLineInfoW(mixer, ref line, ObjectHandle | LineByComponent) != 0) return false;
                var lc = new MIXERLINECONTROLS
                {
                    cbStruct = (uint)Marshal.SizeOf<MIXERLINECONTROLS>(), dwLineID = line.dwLineID,
                    dwControlType = ControlVolume, cControls = 1, cbmxctrl = ControlSize, pamxctrl = control,
                };
                if (mixerGetLineControlsW(mixer, ref lc, ObjectHandle | ControlByType) != 0) return false;
                // Id, minimum and maximum are read at the offsets named by the constants; the
                // callback runs while the mixer is still open.
                return use(mixer, (uint)Marshal.ReadInt32(control, ControlIdAt),
                    (uint)Marshal.ReadInt32(control, MinimumAt), (uint)Marshal.ReadInt32(control, MaximumAt));
            }
            finally
            {
                Marshal.FreeHGlobal(control);
                mixerClose(mixer);
            }
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            return false;
        }
    }

    private static bool Details(IntPtr mixer, uint controlId, ref uint value, bool set)
    {
        // A 4-byte buffer for one unsigned value; with cChannels 1, that single value covers all
        // channels of the control.
        IntPtr v = Marshal.AllocHGlobal(4);
        try
        {
            Marshal.WriteInt32(v, (int)value);
            var d = new MIXERCONTROLDETAILS
            {
                cbStruct = (uint)Marshal.SizeOf<MIXERCONTROLDETAILS>(), dwControlID = controlId, cChannels = 1,
                cbDetails = 4, paDetails = v,
            };
            int rc = set ? mixerSetControlDetails(mixer, ref d, ObjectHandle) : mixerGetControlDetailsW(mixer, ref d, ObjectHandle);
            // The value is read back after either call, so a get returns the level and a set
            // returns what was written.
            value = (uint)Marshal.ReadInt32(v);
            return rc == 0;
        }
        finally { Marshal.FreeHGlobal(v); }
    }

    /// <summary>
    /// Sequential layouts matching winmm's mixer structures: field order and sizes must stay as
    /// they are, and each cbStruct is filled from Marshal.SizeOf so the API can check the size.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct MIXERLINE
    {
        public uint cbStruct, dwDestination, dwSource, dwLineID, fdwLine;
        public IntPtr dwUser;
        public uint dwComponentType, cChannels, cConnections, cControls;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)] public string szShortName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string szName;
        public uint dwType, dwDeviceID;
        public ushort wMid, wPid;
        public uint vDriverVersion;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string szPname;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MIXERLINECONTROLS
    {
        public uint cbStruct, dwLineID, dwControlType, cControls, cbmxctrl;
        public IntPtr pamxctrl;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MIXERCONTROLDETAILS
    {
        public uint cbStruct, dwControlID, cChannels;
        public IntPtr hwndOwner;
        public uint cbDetails;
        public IntPtr paDetails;
    }

    [DllImport("winmm.dll")] private static extern int waveInGetNumDevs();
    [DllImport("winmm.dll")] private static extern int mixerOpen(out IntPtr mixer, IntPtr id, IntPtr callback, IntPtr instance, int flags);
    [DllImport("winmm.dll")] private static extern int mixerClose(IntPtr mixer);
    [DllImport("winmm.dll", CharSet = CharSet.Unicode)] private static extern int mixerGetLineInfoW(IntPtr mixer, ref MIXERLINE line, int flags);
    [DllImport("winmm.dll")] private static extern int mixerGetLineControlsW(IntPtr mixer, ref MIXERLINECONTROLS controls, int flags);
    [DllImport("winmm.dll")] private static extern int mixerGetControlDetailsW(IntPtr mixer, ref MIXERCONTROLDETAILS details, int flags);
    [DllImport("winmm.dll")] private static extern int mixerSetControlDetails(IntPtr mixer, ref MIXERCONTROLDETAILS details, int flags);
}
