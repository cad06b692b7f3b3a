// Minimal shim of .NET's NativeLibrary, which net48 lacks. Mono finds native libraries by its own
// search (beside the program, then LD_LIBRARY_PATH), so a resolver set here is kept but never asked.
namespace System.Runtime.InteropServices;

public delegate IntPtr DllImportResolver(string libraryName, System.Reflection.Assembly assembly, DllImportSearchPath? searchPath);

public static class NativeLibrary
{
    public static void SetDllImportResolver(System.Reflection.Assembly assembly, DllImportResolver resolver) { }

    public static IntPtr Load(string libraryPath) => IntPtr.Zero;
}
