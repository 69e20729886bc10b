/*
 * The window message numbers the tray's hidden window answers.
 */
namespace CalneTo.App.Tray;

/// <summary>Win32 window message numbers the tray window handles.</summary>
internal static class WM
{
    public const uint CLOSE = 0x0010;
    public const uint CONTEXTMENU = 0x007B;
}
