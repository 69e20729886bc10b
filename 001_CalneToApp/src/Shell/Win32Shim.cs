/*
 * The few user32 calls the windows make directly: a window's DPI, and bringing a window to the
 * front (restored first when minimised).
 */
using System;
using System.Runtime.InteropServices;

namespace CalneTo.App.Shell;

/// <summary>Direct user32 calls for window DPI and bringing a window forward.</summary>
internal static class Win32Shim
{
    private const int SW_RESTORE = 9;

    /// <summary>The window's dots per inch; 96 is 100 % scaling.</summary>
    [DllImport("user32.dll")]
    public static extern uint GetDpiForWindow(IntPtr hwnd);

    [DllImport("user32.dll")]
    private static extern bool IsIconic(IntPtr hwnd);

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(IntPtr hwnd, int command);

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr hwnd);

    /// <summary>Restores the window when minimised and makes it the foreground window.</summary>
    public static void ComeForward(IntPtr hwnd)
    {
        if (hwnd == IntPtr.Zero) return;
        if (IsIconic(hwnd)) ShowWindow(hwnd, SW_RESTORE);
        SetForegroundWindow(hwnd);
    }
}
