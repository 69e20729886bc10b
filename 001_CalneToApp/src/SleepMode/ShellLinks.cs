/*
 * Creates an in-process COM shell link object, loads the shortcut into it through IPersistFile,
 * and reads the target through IShellLinkW. The raw pointer is released on every path after
 * creation.
 */
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.Marshalling;

namespace CalneTo.App.SleepMode;

// Resolves a .lnk shortcut to its target path.
internal static partial class ShellLinks
{
    private static readonly Guid ShellLinkClass = new("00021401-0000-0000-C000-000000000046");
    private static readonly StrategyBasedComWrappers Wrappers = new();

    [LibraryImport("ole32.dll")]
    private static partial int CoCreateInstance(in Guid clsid, nint outer, uint context, in Guid iid, out nint instance);

    public static unsafe string? Target(string link)
    {
        Guid iid = typeof(IShellLinkW).GUID;
        // A negative HRESULT or a zero pointer means no object was made, so null is returned
        // before there is anything to release.
        if (CoCreateInstance(in ShellLinkClass, 0, 1 /*CLSCTX_INPROC_SERVER*/, in iid, out nint instance) < 0 || instance == 0)
        {
            return null;
        }

        try
        {
            // UniqueInstance gives a wrapper that is not shared with other lookups, so it can be
            // disposed below.
            object shellLink = Wrappers.GetOrCreateObjectForComInstance(instance, CreateObjectFlags.UniqueInstance);
            try
            {
                ((IPersistFile)shellLink).Load(link, 0 /*STGM_READ*/);

                char* buffer = stackalloc char[1024];
                ((IShellLinkW)shellLink).GetPath(buffer, 1024, 0, 0);

                // Reads characters up to the first null that GetPath wrote into the buffer.
                string path = new(buffer);
                return path.Length == 0 ? null : Environment.ExpandEnvironmentVariables(path);
            }
            finally
            {
                (shellLink as IDisposable)?.Dispose();
            }
        }
        catch (Exception failure) when (failure is COMException or InvalidCastException
            or ArgumentException or FileNotFoundException or UnauthorizedAccessException)
        {
            return null;
        }
        finally
        {
            // Drops the reference that CoCreateInstance returned, whether the lookup succeeded or
            // one of the caught exceptions was turned into null.
            Marshal.Release(instance);
        }
    }
}
