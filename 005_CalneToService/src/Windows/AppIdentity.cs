/*
 * Builds a WindowsApp for a process or a file. For a process, the image path and package family
 * come from its pid. The signer, product name and original file name are always read from the file
 * itself. These file details are cached per path and reused while the file's last write time and
 * length stay the same.
 */
using CalneTo.Core.Guard;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.InteropServices;
using CalneTo.Service.Ipc;
using Windows.Win32;
using Windows.Win32.System.Threading;

namespace CalneTo.Service.Windows;

/// <summary>
/// Who a process is: its package family, if it runs in one, and its file's verified signer, product name
/// and original name. The file's part is read from the file itself.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows10.0.19041")]
internal static class AppIdentity
{
    public static WindowsApp? OfProcess(uint pid)
    {
        var path = CallerCheck.ImagePath(pid);
        // A process whose image path cannot be read yields null rather than an identity.
        return path == null ? default : OfFile(path, PackageFamily(pid));
    }

    public static WindowsApp OfFile(string path, string? packageFamily = null)
    {
        var signature = SignatureOf(path);
        return WindowsApp.Of(path, signature.Signer, packageFamily, signature.Product, signature.OriginalFile);
    }

    /// <summary>Whose code it is, what it calls itself, and what its build calls itself (which survives renaming).</summary>
    internal sealed record Signature(string? Signer, string? Product, string? OriginalFile)
    {
        public static readonly Signature None = new(null, null, null);
    }

    /// <summary>What we last read of this path, keyed on when and how big it was, so a file's identity is read once rather than once per process it has.</summary>
    private static readonly ConcurrentDictionary<string, Known> s_known = new(StringComparer.OrdinalIgnoreCase);
    private sealed record Known(DateTime Written, long Length, Signature Signature);

    public static Signature SignatureOf(string path)
    {
        try
        {
            var file = new FileInfo(path);
            if (!file.Exists)
            {
                return Signature.None;
            }
            // A rewritten file changes its write time or length, so it is read again.
            if (s_known.TryGetValue(path, out var known) && known.Written == file.LastWriteTimeUtc && known.Length == file.Length)
            {
                return known.Signature;
            }
            var signature = Read(path);
            // The cache is emptied whole once it holds more than 512 paths, so the new entry
            // starts a fresh cache.
            if (s_known.Count > 512)
            {
                s_known.Clear();
            }
            s_known[path] = new Known(file.LastWriteTimeUtc, file.Length, signature);
            return signature;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return Signature.None; }
    }

    private static Signature Read(string path)
    {
        var signer = CallerCheck.VerifiedSigner(path);
        // Without a verified signer nothing is reported, not even a product or original name, so
        // those are never taken from unsigned files.
        if (signer == null)
        {
            return Signature.None;
        }
        var info = FileVersionInfo.GetVersionInfo(path);
        return new Signature(signer, info.ProductName, info.OriginalFilename);
    }

    /// <summary>The package family a process runs in, or <c>null</c> if it does not run in one.</summary>
    private static unsafe string? PackageFamily(uint pid)
    {
        var process = PInvoke.OpenProcess(PROCESS_ACCESS_RIGHTS.PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
        if (process.IsNull)
        {
            return null;
        }
        try
        {
            var buffer = stackalloc char[256];
            var length = 256u;
            // Zero is success. The returned length counts the terminating null, so a 20-character
            // family gives 21 and 20 characters are kept. A length of 1 or less means an empty
            // name and gives null.
            return PInvoke.GetPackageFamilyName(process, &length, buffer) == 0 && length > 1 ? new string(buffer, 0, (int)length - 1) : null;
        }
        finally
        {
            _ = PInvoke.CloseHandle(process);
        }
    }
}
