/*
 * Finds the process that really owns a Store app window. IsFrame decides whether a foreground
 * window is the system frame: its class must be the frame class and its image must be exactly the
 * host executable under the Windows folder's System32. The caller passes that answer and the
 * window's children to AppProcess. AppProcess returns the first content-class child owned by
 * another process, or the window's own process when the window is no frame. A zero result means no
 * app process could be named.
 */
namespace CalneTo.Core.Guard;

/// <summary>
/// The hosted-window problem of UWP/WinUI 3 apps (spec §7.6): a Store app's window is not owned by the
/// app's process but by ApplicationFrameHost — the app actually running is the process of a child
/// window. These are the three steps spec §7.6 names, as pure judgments.
/// </summary>
public static class FrameHost
{
    /// <summary>The frame window's class (step 1); the Store apps' own host.</summary>
    public const string FrameClass = "ApplicationFrameWindow";

    /// <summary>
    /// The window class of the genuine content window (step 2).
    /// </summary>
    public const string HostedClass = "Windows.UI.Core.CoreWindow";

    /// <summary>ApplicationFrameHost's own file name (step 3).</summary>
    public const string HostFile = "ApplicationFrameHost.exe";

    /// <summary>
    /// Step 1+3: a foreground frame window only when its OWN image path is
    /// <c>%WINDIR%\System32\ApplicationFrameHost.exe</c>. An ABSENT image (undetermined) is no host.
    /// <paramref name="windowsFolder"/> is <c>%WINDIR%</c>, caller-supplied.
    /// </summary>
    public static bool IsFrame(string windowClass, string? programPath, string windowsFolder)
    {
        // The class must match exactly and case-sensitively; a null image path is never a frame.
        if (!string.Equals(windowClass, FrameClass, StringComparison.Ordinal) || programPath is null) return false;
        // The file-name test runs before normalizing, so most images that are not the host leave
        // here.
        if (!string.Equals(WindowsApps.FileName(programPath), HostFile, StringComparison.OrdinalIgnoreCase)) return false;
        string? path = WindowsApps.Normalize(programPath), system = WindowsApps.Normalize(windowsFolder);
        // Only the exact System32 location counts. A host-named copy elsewhere, including
        // SysWOW64, is no frame, and a Windows folder that does not normalize makes every window a
        // non-frame.
        return system is not null && string.Equals(path, system + @"\System32\ApplicationFrameHost.exe", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The whole step-2/3 judgment: the window's own <paramref name="process"/> when the pass is not a
    /// frame; for a frame, the first <see cref="HostedClass"/> child's own process that is someone
    /// else's; <c>0</c> when no such child is found.
    /// </summary>
    public static uint AppProcess(uint process, bool isFrame, IEnumerable<Child> children)
    {
        ArgumentNullException.ThrowIfNull(children);
        if (!isFrame) return process; //step 1 negative: the pass judges the window's own process
        // Children are read in the walker's order and the first qualifying one wins; a child with
        // process 0 or the frame's own process is skipped.
        foreach ((string childClass, uint childProcess) in children)
            if (childProcess != 0 && childProcess != process //the host's own children are not the app either
                && string.Equals(childClass, HostedClass, StringComparison.Ordinal)) return childProcess;
        // Zero tells the caller that a frame was seen but its app could not be named, which
        // differs from returning the host's own id.
        return 0;
    }

    /// <summary>One hosted-window child as the walker read it: its window class and process id.</summary>
    public readonly record struct Child(string Class, uint Process);
}
