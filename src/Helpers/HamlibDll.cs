using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;

namespace ShackAssistant.Helpers
{
    /// <summary>
    /// Hand-declared P/Invoke bindings for libhamlib-4.dll — only the handful of
    /// functions this app needs (init/open/close, set/get mode+freq, PTT, split,
    /// rig enumeration) are bound here against the C API.
    ///
    /// The DLL is loaded from <see cref="HamlibFolder"/> by the import resolver
    /// registered in the static constructor. The resolver also points the DLL
    /// search directory at that folder, so the backend plugin DLLs that sit next
    /// to the main DLL can resolve their plain "libhamlib-4.dll" dependency.
    /// </summary>
    public static class HamlibNative
    {
        /// <summary>
        /// Where Hamlib is installed:
        ///   {exe dir}\hamlib\           — used when it holds libhamlib-4.dll;
        ///   otherwise whichever of {CommonApplicationData}\ShackAssistant\hamlib\
        ///   and {LocalApplicationData}\ShackAssistant\hamlib\ holds the newer DLL
        ///   (the common folder wins ties).
        /// </summary>
        public static readonly string HamlibFolder = LocateFolder();

        // virtual (non-hardware) radios, used for testing without hardware
        public const int ModelDummy       = 1;      // "Dummy"
        /// <summary>
        /// Used with the dummy model and model 4 as the synthetic rows that LoadRigModels sorts
        /// last.
        /// </summary>
        public const int ModelNetRigCtl   = 2;      // "NET rigctl"

        // vfo select bits (Hamlib's RIG_VFO_A / B / CURR macros)
        public const int RIG_VFO_A    = 1 << 0;
        public const int RIG_VFO_B    = 1 << 1;
        /// <summary>
        /// Bit 29, which equals 536870912. It selects whichever VFO is current instead of a fixed
        /// one.
        /// </summary>
        public const int RIG_VFO_CURR = 1 << 29;
        public const int RIG_VFO_CURRENT = RIG_VFO_CURR;

        /// <summary>RIG_FUNC_SATMODE, bit 26 of Hamlib's setting_t.</summary>
        public const ulong RIG_FUNC_SATMODE = 1UL << 26;

        /// <summary>
        /// Hamlib calls return this on success. The negative codes are translated by ErrorText.
        /// </summary>
        public const int RIG_OK = 0;

        // ── DLL resolution (see Resolver below) ─────────────────────────────
        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool SetDllDirectory(string? lpPathName);

        /// <summary>
        /// Must match the libraryName tested in Resolver. The ".dll" suffix is added when the full
        /// path is built there.
        /// </summary>
        private const string DllName = "libhamlib-4";

        static HamlibNative()
        {
            // The static constructor runs before the first call into any member of this class,
            // including the extern methods, so the resolver is always registered before the first
            // P/Invoke tries to load libhamlib-4.
            NativeLibrary.SetDllImportResolver(typeof(HamlibNative).Assembly, Resolver);
        }

        // Loads libhamlib-4 from HamlibFolder and makes that folder the DLL search
        // directory, so the backend plugins next to it resolve as well.
        private static nint Resolver(string libraryName, Assembly assembly, DllImportSearchPath? searchPath)
        {
            // Returning zero for any other name hands it back to the runtime's default probing,
            // which is how kernel32.dll is still found.
            if (libraryName != DllName) return IntPtr.Zero;
            string path = Path.Combine(HamlibFolder, "libhamlib-4.dll");
            // With the DLL missing the runtime falls back to its default search, and a Hamlib call
            // can then fail with DllNotFoundException. Callers that must not throw check
            // IsAvailable first.
            if (!File.Exists(path)) return IntPtr.Zero;
            // Must run before Load, so the main DLL's dependencies and the backend plugins beside
            // it are found in HamlibFolder.
            SetDllDirectory(HamlibFolder);
            return NativeLibrary.Load(path);
        }

        // Hamlib's own build stamp, e.g. "Hamlib 4.7.0 20250621 git45b0872..95f9ade". No init()
        // or handle needed.
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        private static extern nint rig_version();

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern nint rig_init(int rig_model);      // rig_model_t

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int rig_open(nint rig);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int rig_close(nint rig);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int rig_cleanup(nint rig);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int rig_set_freq(nint rig, int vfo, double freq);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int rig_get_freq(nint rig, int vfo, out double freq);

        // pbwidth_t and token_t are C longs: 64 bits on Linux, 32 on Windows; nint carries both.
        public static int rig_set_mode(nint rig, int vfo, ulong mode, int width) => rig_set_mode_native(rig, vfo, mode, width);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "rig_set_mode")]
        private static extern int rig_set_mode_native(nint rig, int vfo, ulong mode, nint width);

        public static int rig_get_mode(nint rig, int vfo, out ulong mode, out int width)
        {
            int r = rig_get_mode_native(rig, vfo, out mode, out nint w);
            width = (int)w;
            return r;
        }

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "rig_get_mode")]
        private static extern int rig_get_mode_native(nint rig, int vfo, out ulong mode, out nint width);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int rig_get_func(nint rig, int vfo, ulong func, out int status);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int rig_set_ptt(nint rig, int vfo, int ptt);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int rig_get_ptt(nint rig, int vfo, out int ptt);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int rig_get_vfo(nint rig, out int vfo);

        /// <summary>
        /// The token returned here is what rig_set_conf expects as its token argument.
        /// </summary>
        public static int rig_token_lookup(nint rig, string name) => (int)rig_token_lookup_native(rig, name);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "rig_token_lookup")]
        private static extern nint rig_token_lookup_native(nint rig, [MarshalAs(UnmanagedType.LPStr)] string name);

        public static int rig_set_conf(nint rig, int token, string val) => rig_set_conf_native(rig, token, val);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "rig_set_conf")]
        private static extern int rig_set_conf_native(nint rig, nint token, [MarshalAs(UnmanagedType.LPStr)] string val);

        /// <summary>A setting's value as text, into a buffer of the given length.</summary>
        public static int rig_get_conf2(nint rig, int token, System.Text.StringBuilder val, int valLen) => rig_get_conf2_native(rig, token, val, valLen);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "rig_get_conf2")]
        private static extern int rig_get_conf2_native(nint rig, nint token, [MarshalAs(UnmanagedType.LPStr)] System.Text.StringBuilder val, int valLen);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void rig_set_cache_timeout_ms(nint rig, int hctype, int ms);

        /// <summary>
        /// Arbitrary CAT command → raw reply bytes.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int rig_send_raw(nint rig, byte[] send, int sendLen,
                                              byte[] reply, int replyLen, byte[] term);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int rig_stop_voice_mem(nint rig, int vfo);

        // ── split ───────────────────────────────────────────────────────────
        // RIG_OK = 0; any negative code is a Hamlib error (see ErrorText).

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int rig_set_split_vfo(nint rig, int rxVfo, int split, int txVfo);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int rig_get_split_vfo(nint rig, int rxVfo, out int split, out int txVfo);

        /// <summary>
        /// Sets the transmit frequency used while split is active. Split itself is switched with
        /// rig_set_split_vfo.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int rig_set_split_freq(nint rig, int vfo, double txFreq);

        // ── backend loading + rig enumeration ───────────────────────────────
        // Hamlib's backend registry has to be populated by loading the backend
        // plugins before rig_list_foreach_model can enumerate any models.
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        private static extern int rig_load_all_backends();

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        private static extern int rig_list_foreach_model(
            RigListCallback cfunc, nint data);

        // Read individual fields of a model's caps.
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        private static extern ulong rig_get_caps_int(uint rigModel, int caps);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        private static extern nint rig_get_caps_cptr(uint rigModel, int caps);   // field_index: 1 = mfg_name, 2 = model_name

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int RigListCallback(uint rigModel, nint data);

        /// <summary>
        /// Every rig Hamlib can actually control, enumerated by walking Hamlib's own
        /// backend registry at runtime, so the picker covers every model the bundled
        /// DLL and its backend plugins support without a hand-maintained list.
        ///
        /// Correctness notes:
        ///  - the registry is empty until rig_load_all_backends() has run.
        ///  - the strings are copied out during the callback, while the caps
        ///    pointers are still valid.
        ///
        /// Cached after the first enumeration so later openings of the picker
        /// don't repeat the registry scan.
        /// </summary>
        // shown when the hamlib DLL is missing or enumeration fails
        private static readonly RigEntry[] FallbackRigModels =
        [
            new RigEntry(3009, "Icom IC-706"),   new RigEntry(3010, "Icom IC-706MkII"), new RigEntry(3011, "Icom IC-706MkIIG"),
            new RigEntry(3013, "Icom IC-718"),   new RigEntry(3055, "Icom IC-703"),
            new RigEntry(3023, "Icom IC-746"),   new RigEntry(3046, "Icom IC-746Pro"),  new RigEntry(3027, "Icom IC-756Pro"),
            new RigEntry(3047, "Icom IC-756ProII"), new RigEntry(3057, "Icom IC-756ProIII"),
            new RigEntry(3044, "Icom IC-910H"),
            new RigEntry(3060, "Icom IC-7000"),  new RigEntry(3070, "Icom IC-7100"),  new RigEntry(3061, "Icom IC-7200"),
            new RigEntry(3073, "Icom IC-7300"),  new RigEntry(3094, "Icom IC-7300 MK2"),
            new RigEntry(3067, "Icom IC-7410"),  new RigEntry(3063, "Icom IC-7600"),  new RigEntry(3078, "Icom IC-7610"),
            new RigEntry(3062, "Icom IC-7700"),  new RigEntry(3056, "Icom IC-7800"), new RigEntry(3092, "Icom IC-7760"),
            new RigEntry(3085, "Icom IC-705"),
            new RigEntry(3090, "Icom IC-905"),   new RigEntry(3068, "Icom IC-9100"),
            new RigEntry(3081, "Icom IC-9700"),  new RigEntry(3079, "Icom IC-R8600"),
            new RigEntry(1021, "Yaesu FT-100(D)"), new RigEntry(1027, "Yaesu FT-450"), new RigEntry(1046, "Yaesu FT-450D"),
            new RigEntry(1020, "Yaesu FT-817(ND)"), new RigEntry(1041, "Yaesu FT-818(ND)"),
            new RigEntry(1001, "Yaesu FT-847"),  new RigEntry(1011, "Yaesu FT-840"), new RigEntry(1015, "Yaesu FT-890"),
            new RigEntry(1022, "Yaesu FT-857(D)"), new RigEntry(1036, "Yaesu FT-891"), new RigEntry(1023, "Yaesu FT-897(D)"),
            new RigEntry(1013, "Yaesu FT-900"), new RigEntry(1014, "Yaesu FT-920"), new RigEntry(1028, "Yaesu FT-950"),
            new RigEntry(1016, "Yaesu FT-990"), new RigEntry(1035, "Yaesu FT-991(A)"), new RigEntry(1029, "Yaesu FT-2000"),
            new RigEntry(1049, "Yaesu FT-710"), new RigEntry(1030, "Yaesu FT-9000"), new RigEntry(1003, "Yaesu FT-1000D"),
            new RigEntry(1024, "Yaesu FT-1000MP"), new RigEntry(1004, "Yaesu FT-1000MP MkV"),
            new RigEntry(1034, "Yaesu FTDX-1200"), new RigEntry(1037, "Yaesu FTDX-3000"), new RigEntry(1032, "Yaesu FTDX-5000"),
            new RigEntry(1042, "Yaesu FTDX-10"), new RigEntry(1040, "Yaesu FTDX-101D"), new RigEntry(1044, "Yaesu FTDX-101MP"),
            new RigEntry(2001, "Kenwood TS-50S"), new RigEntry(2002, "Kenwood TS-440S"), new RigEntry(2003, "Kenwood TS-450S"),
            new RigEntry(2004, "Kenwood TS-570D"), new RigEntry(2016, "Kenwood TS-570S"), new RigEntry(2005, "Kenwood TS-690S"),
            new RigEntry(2009, "Kenwood TS-850"), new RigEntry(2010, "Kenwood TS-870S"), new RigEntry(2011, "Kenwood TS-940S"),
            new RigEntry(2013, "Kenwood TS-950SDX"), new RigEntry(2014, "Kenwood TS-2000"), new RigEntry(2028, "Kenwood TS-480"),
            new RigEntry(2031, "Kenwood TS-590S"), new RigEntry(2037, "Kenwood TS-590SG"), new RigEntry(2039, "Kenwood TS-990S"),
            new RigEntry(2041, "Kenwood TS-890S"),
            new RigEntry(2021, "Elecraft K2"),   new RigEntry(2029, "Elecraft K3"),   new RigEntry(2043, "Elecraft K3S"),
            new RigEntry(2047, "Elecraft K4"),   new RigEntry(2044, "Elecraft KX2"), new RigEntry(2045, "Elecraft KX3"),
            new RigEntry(1, "Hamlib Dummy (no hardware)"),
            new RigEntry(4, "FLRig (FLRig CAT server)"),
            new RigEntry(2, "Network rig (rigctld proxy)"),
            new RigEntry(2048, "PowerSDR / HPSDR"),
            new RigEntry(2054, "Thetis / Apache Labs ANAN"),
            new RigEntry(2055, "TruSDX"),
            new RigEntry(2050, "Lab599 TX-500"),
        ];

        private static RigEntry[]? _rigModels;
        private static readonly object _rigModelsLock = new();

        public static RigEntry[] RigModels
        {
            get
            {
                // Once the list is cached, readers skip the lock. The ??= inside the lock makes
                // sure only one thread runs the native enumeration.
                if (_rigModels is not null) return _rigModels;
                lock (_rigModelsLock)
                    return _rigModels ??= LoadRigModels();
            }
        }


        private static RigEntry[] LoadRigModels()
        {
            // When the DLL is absent, this returns before touching any native entry point, so no
            // load failure can be raised here.
            if (!IsAvailable) return FallbackRigModels;
            try
            {
                // MANDATORY before enumerating: populates the backend registry.
                // Without it, rig_list_foreach_model enumerates zero rows.
                rig_load_all_backends();
                var list = new System.Collections.Generic.List<RigEntry>();
                // Runs once per registered model on the calling thread. It appends to list and
                // must return non-zero to continue.
                RigListCallback cb = (model, _) =>
                {
                    // An exception must not unwind through the native enumeration frames. A row
                    // that fails to read is skipped instead.
                    try
                    {
                        int tgt = (int)rig_get_caps_int(model, 2);
                        // Only models whose caps field 2 reads as 1, 2 or 9 are listed. Every
                        // other value is skipped.
                        if (tgt != 1 && tgt != 2 && tgt != 9)
                            return 1;
                        // copy the strings out NOW, while the caps pointer is still valid
                        string mfg = Marshal.PtrToStringAnsi(rig_get_caps_cptr(model, 1)) ?? "";
                        // Index 2 here asks rig_get_caps_cptr for the model name, per the index
                        // note on its declaration.
                        string mod = Marshal.PtrToStringAnsi(rig_get_caps_cptr(model, 2)) ?? "";
                        // Rows with no model name are dropped. A missing manufacturer is
                        // tolerated.
                        if (string.IsNullOrWhiteSpace(mod)) return 1;
                        // For example, "Icom " and " IC-7300" become "Icom IC-7300". With a blank
                        // manufacturer the name is just the trimmed model.
                        string name = string.IsNullOrWhiteSpace(mfg)
                            ? mod.Trim()
                            : $"{mfg.Trim()} {mod.Trim()}";
                        list.Add(new RigEntry((int)model, name));
                    }
                    catch { /* skip entries we can't fully read */ }
                    // Returning zero would stop rig_list_foreach_model early.
                    return 1; // non-zero = keep iterating (hamlib convention)
                };
                rig_list_foreach_model(cb, IntPtr.Zero);
                // Keeps the delegate reachable until rig_list_foreach_model returns, so the
                // garbage collector cannot reclaim it while native code is still calling back
                // through its function pointer.
                GC.KeepAlive(cb);
                // ensure the testing-only entries are always present (they're useful for verifying the
                // chain without hardware)
                RigEntry[] special =
                [
                    new(ModelDummy, "Hamlib Dummy (no hardware)"),
                    new(4, "FLRig (FLRig CAT server)"),
                ];
                // These rows are added only when the registry lacks those model numbers, so no
                // duplicates appear.
                foreach (var s in special)
                    if (!list.Any(r => r.Model == s.Model)) list.Add(s);
                // Real rigs sorted by name first, then the synthetic rows
                // (dummy / rigctld / FLRig) by model number.
                var others = list
                    .Where(r => r.Model is not (ModelDummy or ModelNetRigCtl or 4))
                    .OrderBy(r => r.Name, StringComparer.OrdinalIgnoreCase);
                // Synthetic rows come out as 1, 2, 4, in model order, below the name-sorted real
                // rigs.
                var synthetic = list
                    .Where(r => r.Model is ModelDummy or ModelNetRigCtl or 4)
                    .OrderBy(r => r.Model);
                RigEntry[] result = [.. others, .. synthetic];
                // An empty enumeration gives the fallback list, so the picker is never empty.
                return result.Length != 0 ? result : FallbackRigModels;
            }
            catch
            {
                // Any failure, including a failure to load the DLL or bind an entry point, yields
                // the fallback list instead of an exception.
                return FallbackRigModels;   // enumeration failed — fall back rather than leave the combo empty
            }
        }

        /// <summary>True if libhamlib-4.dll is present in <see cref="HamlibFolder"/>, or the
        /// library the program's dllmap names for it (Mono) loads.</summary>
        public static bool IsAvailable => File.Exists(Path.Combine(HamlibFolder, "libhamlib-4.dll")) || MappedLoads.Value;

        private static readonly Lazy<bool> MappedLoads = new(() =>
        {
            try { return rig_version() != IntPtr.Zero; }
            catch { return false; }
        });

        /// <summary>Locate the hamlib folder: the exe's own hamlib folder when it holds
        /// the DLL, otherwise the newer of the common and the per-user folder.</summary>
        private static string LocateFolder()
        {
            // When the exe's own hamlib folder holds the DLL, it wins outright, whatever its
            // version.
            string exeHamlib = Path.Combine(AppContext.BaseDirectory, "hamlib");
            if (File.Exists(Path.Combine(exeHamlib, "libhamlib-4.dll")))
                return exeHamlib;
            string fixedHamlib = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "ShackAssistant", "hamlib");
            string legacyPerUser = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "ShackAssistant", "hamlib");
            // The common folder goes first because NewerOf keeps its first argument on a tie.
            return NewerOf(fixedHamlib, legacyPerUser);
        }

        /// <summary>The folder whose DLL carries the higher
        /// FileMajor.Minor.Build.Private — <paramref name="a"/> wins ties, and a
        /// side with no readable DLL loses outright.</summary>
        private static string NewerOf(string a, string b)
        {
            Version? va = FileVersionOf(a), vb = FileVersionOf(b);
            if (vb is null) return a;
            if (va is null) return b;
            return vb > va ? b : a;
        }

        /// <summary>Four-part numeric version of a folder's libhamlib-4.dll, or null when
        /// missing/unreadable.</summary>
        private static Version? FileVersionOf(string folder)
        {
            try
            {
                string path = Path.Combine(folder, "libhamlib-4.dll");
                // A missing DLL gives null, so that folder loses in NewerOf.
                if (!File.Exists(path)) return null;
                var fv = System.Diagnostics.FileVersionInfo.GetVersionInfo(path);
                // Version's constructor throws on negative parts. Clamping each part to zero keeps
                // a malformed resource from throwing.
                return new Version(Math.Max(fv.FileMajorPart, 0), Math.Max(fv.FileMinorPart, 0),
                    Math.Max(fv.FileBuildPart, 0), Math.Max(fv.FilePrivatePart, 0));
            }
            catch { return null; }
        }

        /// <summary>Full path of libhamlib-4.dll inside <see cref="HamlibFolder"/>.</summary>
        public static string DllPath => Path.Combine(HamlibFolder, "libhamlib-4.dll");

        /// <summary>
        /// The Hamlib build in use, e.g. "Hamlib 4.7.0 20250621 git45b0872..95f9ade",
        /// as reported by the DLL itself; falls back to the DLL's file version.
        /// Empty when the DLL isn't available, "unknown" when neither source answers.
        /// </summary>
        public static string VersionString()
        {
            // Returns before any native call, so showing the version never triggers the DLL load
            // when the DLL is absent.
            if (!IsAvailable) return "";
            try
            {
                nint p = rig_version();
                // A null pointer from rig_version is treated as no answer rather than marshalled.
                string? s = p != 0 ? Marshal.PtrToStringAnsi(p) : null;
                if (!string.IsNullOrWhiteSpace(s)) return s.Trim();
            }
            catch { /* swallow — version display must never crash startup */ }
            // Fall back to the version resource of the DLL file.
            try
            {
                string? v = System.Diagnostics.FileVersionInfo
                    .GetVersionInfo(DllPath).FileVersion;
                // Adds the same "Hamlib " prefix the native build stamp carries, so both sources
                // read alike.
                if (!string.IsNullOrWhiteSpace(v)) return "Hamlib " + v.Trim();
            }
            catch { /* swallow */ }
            // Only reached when the DLL exists but neither rig_version nor the file's version
            // resource gives a non-blank value.
            return "unknown";
        }

        // native CAT error codes → plain english
        public static string ErrorText(int code) => code switch
        {
            -1  => "invalid parameter",
            -2  => "invalid configuration",
            -3  => "out of memory",
            -4  => "not implemented",
            -5  => "communication timed out",
            -6  => "IO error (port busy or gone?)",
            -7  => "internal Hamlib error",
            -8  => "protocol error",
            -9  => "command rejected by the radio",
            -10 => "answer truncated",
            -11 => "function not available",
            -12 => "VFO not targetable",
            -13 => "bus error (CI-V collision)",
            -14 => "bus busy",
            -15 => "invalid argument",
            -16 => "invalid VFO",
            -17 => "argument out of domain",
            -18 => "function deprecated",
            -19 => "security error",
            -20 => "the radio is switched off",
            -21 => "limit exceeded",
            -22 => "port in use by another program (access denied)",
            _   => $"Hamlib error {code}",
        };
    }

    /// <summary>A downloadable Hamlib release.</summary>
    public sealed record HamlibRelease(
        string Version,
        string AssetName,
        string Url,          // download link
        long SizeBytes);
}
