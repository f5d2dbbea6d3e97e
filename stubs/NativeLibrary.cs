// Stand-in: System.Runtime.InteropServices.NativeLibrary of .NET Core 3+, which net48 and Mono lack.
// Mono finds a P/Invoke library through the <dllmap> of the program's .config, not through an
// import resolver, so SetDllImportResolver leaves the load to the dllmap and never stops it.
using System.Reflection;

namespace System.Runtime.InteropServices
{
    public delegate IntPtr DllImportResolver(string libraryName, Assembly assembly, DllImportSearchPath? searchPath);

    public static class NativeLibrary
    {
        public static void SetDllImportResolver(Assembly assembly, DllImportResolver resolver) { }

        public static IntPtr Load(string libraryPath)
        {
            IntPtr h = dlopen(libraryPath, 2 /* RTLD_NOW */);
            if (h == IntPtr.Zero) throw new DllNotFoundException(libraryPath);
            return h;
        }

        [DllImport("libdl.so.2")]
        private static extern IntPtr dlopen(string file, int mode);
    }
}
