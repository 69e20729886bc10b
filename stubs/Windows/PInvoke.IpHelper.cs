/*
 * Stands in for CsWin32's IP Helper DNS settings functions (GetInterfaceDnsSettings,
 * SetInterfaceDnsSettings, FreeInterfaceDnsSettings) and DNS_INTERFACE_SETTINGS, declared by hand
 * in the shapes CsWin32 generates since CsWin32 is not served off Windows. They keep each
 * adapter's static DNS servers, IPv4 and IPv6 apart, in a table in memory; an adapter nothing was
 * set for has none.
 */
using System.Collections.Concurrent;
using CalneTo.Stubs.WindowsHost;
using Windows.Win32.Foundation;
using Windows.Win32.NetworkManagement.IpHelper;

namespace Windows.Win32
{
    internal static unsafe partial class PInvoke
    {
        internal const ulong DNS_SETTING_IPV6 = 0x1;
        internal const ulong DNS_SETTING_NAMESERVER = 0x2;

        /// <summary>The adapter's static servers of the family the flags name, in a string the caller frees with FreeInterfaceDnsSettings.</summary>
        internal static WIN32_ERROR GetInterfaceDnsSettings(Guid Interface, ref DNS_INTERFACE_SETTINGS Settings)
        {
            if (Settings.Version != 1) return WIN32_ERROR.ERROR_INVALID_PARAMETER;
            if ((Settings.Flags & DNS_SETTING_NAMESERVER) != 0)
            {
                var set = new NativeBlocks.Set();
                Settings.NameServer = set.Hand(set.Text(DnsSettingsTable.Read(Interface, (Settings.Flags & DNS_SETTING_IPV6) != 0)));
            }
            return WIN32_ERROR.ERROR_SUCCESS;
        }

        /// <summary>Sets (or, with an empty string, clears) the adapter's static servers of the family the flags name.</summary>
        internal static WIN32_ERROR SetInterfaceDnsSettings(Guid Interface, in DNS_INTERFACE_SETTINGS Settings)
        {
            if (Settings.Version != 1) return WIN32_ERROR.ERROR_INVALID_PARAMETER;
            if ((Settings.Flags & DNS_SETTING_NAMESERVER) != 0)
                DnsSettingsTable.Write(Interface, (Settings.Flags & DNS_SETTING_IPV6) != 0, Settings.NameServer.ToString() ?? string.Empty);
            return WIN32_ERROR.ERROR_SUCCESS;
        }

        internal static void FreeInterfaceDnsSettings(ref DNS_INTERFACE_SETTINGS Settings)
        {
            NativeBlocks.Free(Settings.NameServer.Value);
            Settings.NameServer = default;
        }
    }
}

namespace Windows.Win32.NetworkManagement.IpHelper
{
    /// <summary>One adapter's DNS settings; the flags say which fields count.</summary>
    internal struct DNS_INTERFACE_SETTINGS
    {
        internal uint Version;
        internal ulong Flags;
        internal PWSTR NameServer;
    }
}

namespace CalneTo.Stubs.WindowsHost
{
    /// <summary>Each adapter's static DNS servers, per address family, as set.</summary>
    internal static class DnsSettingsTable
    {
        private static readonly ConcurrentDictionary<(Guid Adapter, bool Ipv6), string> s_servers = new();

        internal static string Read(Guid adapter, bool ipv6) => s_servers.GetValueOrDefault((adapter, ipv6), string.Empty);

        internal static void Write(Guid adapter, bool ipv6, string servers) => s_servers[(adapter, ipv6)] = servers;
    }
}
