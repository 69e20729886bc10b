/*
 * The machine's boot clock: seconds since boot from the system tick count, which keeps counting
 * through sleep and ignores wall-clock changes, and a name for this boot. Windows counts its boots
 * in the registry's BootId; elsewhere the kernel gives each boot its own id.
 */
using Microsoft.Win32;
using CalneTo.Core.Policy;

namespace CalneTo.Service.Windows;

/// <summary>
/// Uptime in seconds and the boot it counts within, for the trusted clock and the usage book.
/// </summary>
internal sealed class WindowsBootClock : IBootClock
{
    /// <summary>Read once: the boot does not change while the service runs.</summary>
    private readonly Lazy<string> _session = new(Read);

    public double SecondsSinceBoot() => Environment.TickCount64 / 1000d;

    public string BootSession() => _session.Value;

    private static string Read()
    {
        if (!OperatingSystem.IsWindows())
            return File.ReadAllText("/proc/sys/kernel/random/boot_id").Trim();
        using var key = Registry.LocalMachine.OpenSubKey(
            @"SYSTEM\CurrentControlSet\Control\Session Manager\Memory Management\PrefetchParameters");
        // Without the counter, the boot's wall time to the minute names it instead.
        return key?.GetValue("BootId") is int id
            ? "boot-" + id
            : "at-" + (DateTimeOffset.UtcNow - TimeSpan.FromMilliseconds(Environment.TickCount64)).ToString("yyyyMMddHHmm");
    }
}
