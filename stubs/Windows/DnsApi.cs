/*
 * Stands in for dnsapi.dll, which DnsRouting binds by its own DllImport to flush the DNS Client's
 * cache. This machine has no DNS Client cache to flush: at load, the service's assembly has
 * "dnsapi.dll" resolved to the running program itself, which exports no DnsFlushResolverCache, so
 * the call takes the code's own path for a DLL without that export (EntryPointNotFoundException,
 * swallowed) instead of failing to find the DLL at all.
 */
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace CalneTo.Stubs.WindowsHost;

/// <summary>Resolves dnsapi.dll for the service's assembly.</summary>
internal static class DnsApi
{
    [ModuleInitializer]
    internal static void Resolve() => NativeLibrary.SetDllImportResolver(typeof(DnsApi).Assembly, Find);

    /// <summary>The running program for dnsapi.dll; every other library is found as usual.</summary>
    private static IntPtr Find(string name, Assembly assembly, DllImportSearchPath? path) =>
        string.Equals(name, "dnsapi.dll", StringComparison.OrdinalIgnoreCase) ? NativeLibrary.GetMainProgramHandle() : IntPtr.Zero;
}
