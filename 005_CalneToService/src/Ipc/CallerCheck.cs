/*
 * Decides who the pipe serves and reads the facts that decision rests on: the image path of a
 * process and the verified signer of a file. A caller is served when its program lies inside
 * CalneTo's install folder and, where this service's own program carries a verified signer, the
 * caller's program is signed by the same one. Signatures are verified with Windows' trust check
 * (Authenticode); where that doesn't exist no file has a verified signer, so only the folder
 * counts, for the callers and for the service alike.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace CalneTo.Service.Ipc;

/// <summary>
/// Which programs may talk to the service, and what is known of a process or file to tell.
/// </summary>
internal static class CallerCheck
{
    /// <summary>The folder CalneTo is installed in (CALNETO_INSTALL_FOLDER here).</summary>
    public static string InstallFolder => ServiceSettings.InstallFolder;

    /// <summary>Whether the process may be served: its program in the install folder, signed as the service is.</summary>
    public static bool Accepts(uint pid)
    {
        if (pid == 0 || ImagePath(pid) is not { } path) return false;
        string folder = Path.TrimEndingDirectorySeparator(Path.GetFullPath(InstallFolder)) + Path.DirectorySeparatorChar;
        if (!Path.GetFullPath(path).StartsWith(folder, OperatingSystem.IsWindows()
                ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal))
            return false;
        string? own = Environment.ProcessPath is { } self ? VerifiedSigner(self) : null;
        return own is null || string.Equals(VerifiedSigner(path), own, StringComparison.Ordinal);
    }

    /// <summary>The full path of the program a process runs, or null when it can't be read.</summary>
    public static string? ImagePath(uint pid)
    {
        if (!OperatingSystem.IsWindows())
        {
            try
            {
                // The kernel's link to the running image; unreadable or gone gives null.
                return new FileInfo($"/proc/{pid}/exe").LinkTarget;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
        }
        IntPtr process = OpenProcess(QueryLimitedInformation, false, pid);
        if (process == IntPtr.Zero) return null;
        try
        {
            char[] buffer = new char[1024];
            uint size = (uint)buffer.Length;
            return QueryFullProcessImageNameW(process, 0, buffer, ref size) ? new string(buffer, 0, (int)size) : null;
        }
        finally { CloseHandle(process); }
    }

    /// <summary>
    /// The signer's name of a file whose Authenticode signature Windows trusts, or null: unsigned,
    /// untrusted, unreadable, or no trust check on this system.
    /// </summary>
    public static string? VerifiedSigner(string path)
    {
        if (!OperatingSystem.IsWindows() || !File.Exists(path)) return null;
        if (!Trusted(path)) return null;
        try
        {
            using var certificate = new X509Certificate2(X509Certificate.CreateFromSignedFile(path));
            return certificate.GetNameInfo(X509NameType.SimpleName, false);
        }
        catch (System.Security.Cryptography.CryptographicException) { return null; }
    }

    /// <summary>WinVerifyTrust with the Authenticode action, no UI and a revocation check of the whole chain.</summary>
    private static bool Trusted(string path)
    {
        var file = new WinTrustFileInfo { Size = (uint)Marshal.SizeOf<WinTrustFileInfo>(), FilePath = path };
        IntPtr fileInfo = Marshal.AllocHGlobal(Marshal.SizeOf<WinTrustFileInfo>());
        try
        {
            Marshal.StructureToPtr(file, fileInfo, false);
            var data = new WinTrustData
            {
                Size = (uint)Marshal.SizeOf<WinTrustData>(),
                UiChoice = 2,          // WTD_UI_NONE
                RevocationChecks = 1,  // WTD_REVOKE_WHOLECHAIN
                UnionChoice = 1,       // WTD_CHOICE_FILE
                File = fileInfo,
                StateAction = 0,
            };
            Guid action = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE"); // WINTRUST_ACTION_GENERIC_VERIFY_V2
            return WinVerifyTrust(IntPtr.Zero, ref action, ref data) == 0;
        }
        finally
        {
            Marshal.DestroyStructure<WinTrustFileInfo>(fileInfo);
            Marshal.FreeHGlobal(fileInfo);
        }
    }

    private const uint QueryLimitedInformation = 0x1000;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WinTrustFileInfo
    {
        public uint Size;
        [MarshalAs(UnmanagedType.LPWStr)] public string FilePath;
        public IntPtr File;
        public IntPtr KnownSubject;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct WinTrustData
    {
        public uint Size;
        public IntPtr PolicyCallbackData;
        public IntPtr SipClientData;
        public uint UiChoice;
        public uint RevocationChecks;
        public uint UnionChoice;
        public IntPtr File;
        public uint StateAction;
        public IntPtr StateData;
        public IntPtr UrlReference;
        public uint ProvFlags;
        public uint UiContext;
        public IntPtr SignatureSettings;
    }

    [DllImport("wintrust.dll", ExactSpelling = true)]
    private static extern int WinVerifyTrust(IntPtr window, ref Guid action, ref WinTrustData data);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr OpenProcess(uint access, bool inherit, uint pid);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool QueryFullProcessImageNameW(IntPtr process, uint flags, [Out] char[] name, ref uint size);

    [DllImport("kernel32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool CloseHandle(IntPtr handle);
}
