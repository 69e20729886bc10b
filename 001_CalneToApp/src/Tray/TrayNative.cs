/*
 * The Win32 side of the tray: a hidden window (class "CalneTo.Tray") whose messages go to
 * TrayIcon.Handle, the notification-area entry on it (add, modify, delete), the icon made from a
 * BGRA picture, the right-click menu, where the icon sits and the work area around it, and the
 * hand-off a second copy of the app makes: AskRunning finds the running copy's hidden window and
 * posts it a command (show, SOS, remove, or a page from Core's fixed page list), which TrayIcon
 * turns into ShowAsked, RemoveAsked or PageAsked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using CalneTo.Core.Extension;

namespace CalneTo.App.Tray;

/// <summary>Win32 calls for the tray icon, its hidden window and the single-copy hand-off.</summary>
internal static class TrayNative
{
    /// <summary>A rectangle by its edges, in pixels.</summary>
    public readonly record struct Edges(int Left, int Top, int Right, int Bottom);

    private const string ClassName = "CalneTo.Tray";

    /// <summary>The message the tray sends for clicks on the icon.</summary>
    public const uint CallbackMessage = 0x8000 + 1;   // WM_APP + 1
    /// <summary>The message another copy of the app posts to hand over its request.</summary>
    public const uint CommandMessage = 0x8000 + 2;    // WM_APP + 2

    /// <summary>Command codes carried in w: just show; show and open SOS (a launch with --sos);
    /// remove; pages from PageBase on.</summary>
    public const nint Show = 1, Program = 2, Remove = 3;
    private const nint PageBase = 100;
    private static readonly string[] s_pages = HostRequest.Pages.OrderBy(p => p, StringComparer.Ordinal).ToArray();

    /// <summary>The message Explorer broadcasts when the taskbar is rebuilt; 0 if it can't be had.</summary>
    public static readonly uint TaskbarCreated = RegisterWindowMessage("TaskbarCreated");

    private const uint NIM_ADD = 0, NIM_MODIFY = 1, NIM_DELETE = 2, NIM_SETVERSION = 4;
    private const uint NIF_MESSAGE = 1, NIF_ICON = 2, NIF_TIP = 4, NOTIFYICON_VERSION_4 = 4;
    private const uint TPM_RETURNCMD = 0x0100, TPM_RIGHTBUTTON = 0x0002, MF_STRING = 0;
    private const int SM_CXSMICON = 49, ASFW_ANY = -1;
    private const uint MONITOR_DEFAULTTONEAREST = 2;
    private const int DWMWA_WINDOW_CORNER_PREFERENCE = 33, DWMWCP_ROUND = 2;

    private delegate nint WndProc(nint hwnd, uint message, nint w, nint l);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WNDCLASSEX
    {
        public int Size; public uint Style; public WndProc Proc; public int ClassExtra, WindowExtra;
        public nint Instance, Icon, Cursor, Background; public string? MenuName; public string ClassName; public nint SmallIcon;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct NOTIFYICONDATA
    {
        public int Size; public nint Window; public uint Id, Flags, CallbackMessage; public nint Icon;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string Tip;
        public uint State, StateMask;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string Info;
        public uint Version;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string InfoTitle;
        public uint InfoFlags; public Guid Item; public nint BalloonIcon;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct NOTIFYICONIDENTIFIER { public int Size; public nint Window; public uint Id; public Guid Item; }

    [StructLayout(LayoutKind.Sequential)] private struct RECT { public int Left, Top, Right, Bottom; }
    [StructLayout(LayoutKind.Sequential)] private struct POINT { public int X, Y; }
    [StructLayout(LayoutKind.Sequential)] private struct MONITORINFO { public int Size; public RECT Monitor, Work; public uint Flags; }

    [StructLayout(LayoutKind.Sequential)]
    private struct ICONINFO { public bool IsIcon; public int HotX, HotY; public nint Mask, Colour; }

    [StructLayout(LayoutKind.Sequential)]
    private struct BITMAPINFOHEADER
    {
        public int Size, Width, Height; public short Planes, BitCount; public int Compression, SizeImage, XPels, YPels, Used, Important;
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern uint RegisterWindowMessage(string name);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern ushort RegisterClassEx(ref WNDCLASSEX cls);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern nint CreateWindowEx(uint exStyle, string cls, string name, uint style, int x, int y, int w, int h, nint parent, nint menu, nint instance, nint param);
    [DllImport("user32.dll")] private static extern nint DefWindowProc(nint hwnd, uint message, nint w, nint l);
    [DllImport("user32.dll")] private static extern bool DestroyWindow(nint hwnd);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern nint FindWindow(string cls, string? name);
    [DllImport("user32.dll")] private static extern bool PostMessage(nint hwnd, uint message, nint w, nint l);
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(nint hwnd, out uint process);
    [DllImport("user32.dll")] private static extern bool AllowSetForegroundWindow(int process);
    [DllImport("user32.dll")] public static extern bool SetForegroundWindow(nint hwnd);
    [DllImport("user32.dll")] private static extern int GetSystemMetrics(int index);
    [DllImport("user32.dll")] private static extern nint CreatePopupMenu();
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern bool AppendMenu(nint menu, uint flags, nint id, string text);
    [DllImport("user32.dll")] private static extern int TrackPopupMenuEx(nint menu, uint flags, int x, int y, nint hwnd, nint parameters);
    [DllImport("user32.dll")] private static extern bool DestroyMenu(nint menu);
    [DllImport("user32.dll")] private static extern bool GetCursorPos(out POINT point);
    [DllImport("user32.dll")] private static extern nint CreateIconIndirect(ref ICONINFO info);
    [DllImport("user32.dll")] private static extern bool DestroyIcon(nint icon);
    [DllImport("user32.dll")] private static extern nint MonitorFromPoint(POINT point, uint flags);
    [DllImport("user32.dll")] private static extern bool GetMonitorInfo(nint monitor, ref MONITORINFO info);
    [DllImport("gdi32.dll")] private static extern nint CreateDIBSection(nint dc, ref BITMAPINFOHEADER info, uint usage, out nint bits, nint section, uint offset);
    [DllImport("gdi32.dll")] private static extern nint CreateBitmap(int w, int h, uint planes, uint bits, byte[]? data);
    [DllImport("gdi32.dll")] private static extern bool DeleteObject(nint obj);
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)] private static extern bool Shell_NotifyIcon(uint message, ref NOTIFYICONDATA data);
    [DllImport("shell32.dll")] private static extern int Shell_NotifyIconGetRect(ref NOTIFYICONIDENTIFIER id, out RECT rect);
    [DllImport("dwmapi.dll")] private static extern int DwmSetWindowAttribute(nint hwnd, int attribute, ref int value, int size);

    /// <summary>Window procedures held here so their delegates outlive the windows.</summary>
    private static readonly Dictionary<nint, WndProc> s_procs = new();
    private static bool s_registered;
    private static Func<uint, nint, nint, bool>? s_pending;

    /// <summary>Makes the hidden tray window; handle answers its messages (true when it took one).</summary>
    public static nint MakeWindow(Func<uint, nint, nint, bool> handle)
    {
        WndProc proc = (hwnd, message, w, l) => handle(message, w, l) ? 0 : DefWindowProc(hwnd, message, w, l);
        if (!s_registered)
        {
            // One class for the process; each window's own procedure is looked up by handle.
            var cls = new WNDCLASSEX { Size = Marshal.SizeOf<WNDCLASSEX>(), Proc = Route, ClassName = ClassName };
            s_registered = RegisterClassEx(ref cls) != 0;
        }
        s_pending = handle;
        var window = CreateWindowEx(0, ClassName, "CalneTo", 0, 0, 0, 0, 0, 0, 0, 0, 0);
        s_pending = null;
        if (window != 0) s_procs[window] = proc;
        return window;
    }

    private static readonly WndProc Route = (hwnd, message, w, l) =>
        s_procs.TryGetValue(hwnd, out var proc) ? proc(hwnd, message, w, l)
        : s_pending is { } early && early(message, w, l) ? 0 : DefWindowProc(hwnd, message, w, l);

    /// <summary>Destroys the hidden window.</summary>
    public static void Destroy(nint window)
    {
        if (window == 0) return;
        DestroyWindow(window);
        s_procs.Remove(window);
    }

    /// <summary>Hands this launch's request to the running copy: true when its window took it.</summary>
    public static bool AskRunning(bool sos, bool remove, string? page)
    {
        var window = FindWindow(ClassName, null);
        if (window == 0) return false;
        // The running copy may bring itself forward only with this copy's leave.
        GetWindowThreadProcessId(window, out var process);
        AllowSetForegroundWindow(process != 0 ? (int)process : ASFW_ANY);
        var code = remove ? Remove : sos ? Program
                 : page is not null && Array.IndexOf(s_pages, page) is var i and >= 0 ? PageBase + i : Show;
        return PostMessage(window, CommandMessage, code, 0);
    }

    /// <summary>The page a command code names; null when it names none.</summary>
    public static string? PageOf(nint code) =>
        code >= PageBase && code - PageBase < s_pages.Length ? s_pages[code - PageBase] : null;

    /// <summary>Adds the icon to the notification area.</summary>
    public static bool Add(nint window, nint icon, string tip)
    {
        var data = Data(window, icon, tip);
        if (!Shell_NotifyIcon(NIM_ADD, ref data)) return false;
        data.Version = NOTIFYICON_VERSION_4;
        Shell_NotifyIcon(NIM_SETVERSION, ref data);
        return true;
    }

    /// <summary>Changes the icon and tip of the entry already there.</summary>
    public static bool Modify(nint window, nint icon, string tip)
    {
        var data = Data(window, icon, tip);
        return Shell_NotifyIcon(NIM_MODIFY, ref data);
    }

    /// <summary>Takes the entry off the notification area.</summary>
    public static void Delete(nint window)
    {
        var data = Data(window, 0, "");
        Shell_NotifyIcon(NIM_DELETE, ref data);
    }

    private static NOTIFYICONDATA Data(nint window, nint icon, string tip) => new()
    {
        Size = Marshal.SizeOf<NOTIFYICONDATA>(), Window = window, Id = 1,
        Flags = NIF_MESSAGE | NIF_ICON | NIF_TIP, CallbackMessage = CallbackMessage, Icon = icon,
        Tip = tip.Length > 127 ? tip[..127] : tip, Info = "", InfoTitle = "",
    };

    /// <summary>The small-icon size the tray draws at, in pixels.</summary>
    public static int IconSize() => GetSystemMetrics(SM_CXSMICON) is var s and > 0 ? s : 16;

    /// <summary>An icon from a square straight-alpha BGRA picture; 0 when it can't be made.</summary>
    public static nint MakeIcon(byte[] bgra, int size)
    {
        var header = new BITMAPINFOHEADER { Size = Marshal.SizeOf<BITMAPINFOHEADER>(), Width = size, Height = -size, Planes = 1, BitCount = 32 };
        var colour = CreateDIBSection(0, ref header, 0, out var bits, 0, 0);
        if (colour == 0) return 0;
        Marshal.Copy(bgra, 0, bits, Math.Min(bgra.Length, size * size * 4));
        var mask = CreateBitmap(size, size, 1, 1, null);
        var info = new ICONINFO { IsIcon = true, Mask = mask, Colour = colour };
        var icon = CreateIconIndirect(ref info);
        DeleteObject(colour);
        DeleteObject(mask);
        return icon;
    }

    /// <summary>Frees an icon handle; 0 is ignored.</summary>
    public static void FreeIcon(nint icon)
    {
        if (icon != 0) DestroyIcon(icon);
    }

    /// <summary>Shows the menu at the cursor and returns the id picked, or 0.</summary>
    public static int Menu(nint window, params (int Id, string Text)[] items)
    {
        var menu = CreatePopupMenu();
        foreach (var (id, text) in items) AppendMenu(menu, MF_STRING, id, text);
        GetCursorPos(out var at);
        // The owner must be in front, or the menu would not close when the user clicks elsewhere.
        SetForegroundWindow(window);
        var picked = TrackPopupMenuEx(menu, TPM_RETURNCMD | TPM_RIGHTBUTTON, at.X, at.Y, window, 0);
        DestroyMenu(menu);
        return picked;
    }

    /// <summary>Where the icon sits on screen; the cursor's spot when the tray won't say.</summary>
    public static Edges IconRect(nint window)
    {
        var id = new NOTIFYICONIDENTIFIER { Size = Marshal.SizeOf<NOTIFYICONIDENTIFIER>(), Window = window, Id = 1 };
        if (Shell_NotifyIconGetRect(ref id, out var r) == 0) return new Edges(r.Left, r.Top, r.Right, r.Bottom);
        GetCursorPos(out var p);
        return new Edges(p.X, p.Y, p.X, p.Y);
    }

    /// <summary>The work area of the display under the point.</summary>
    public static Edges WorkAreaAt(int x, int y)
    {
        var info = new MONITORINFO { Size = Marshal.SizeOf<MONITORINFO>() };
        var monitor = MonitorFromPoint(new POINT { X = x, Y = y }, MONITOR_DEFAULTTONEAREST);
        if (!GetMonitorInfo(monitor, ref info)) return new Edges(0, 0, 1920, 1040);
        return new Edges(info.Work.Left, info.Work.Top, info.Work.Right, info.Work.Bottom);
    }

    /// <summary>Asks for rounded corners on the window.</summary>
    public static void RoundCorners(nint hwnd)
    {
        var round = DWMWCP_ROUND;
        DwmSetWindowAttribute(hwnd, DWMWA_WINDOW_CORNER_PREFERENCE, ref round, sizeof(int));
    }
}
