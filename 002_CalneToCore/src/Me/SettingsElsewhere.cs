using CalneTo.Core.Protect;

namespace CalneTo.Core.Me;

/// <summary>
/// What Settings finds when it loads: the protect rows, folded into one list, each keeping
/// its own route plus a hidden keyword line. Pure, so the search test runs without the UI
/// assembly.
/// </summary>
public static class SettingsElsewhere
{
    /// <summary>The hidden keywords a row is found by, for words its own title never holds.</summary>
    public static string Keys(ProtectRowId id) => id switch
    {
        ProtectRowId.AdultBlocker     => "adult porn filter block websites nsfw content",
        ProtectRowId.SafeSearch       => "dns safe search safesearch google bing youtube",
        ProtectRowId.EveryBrowser     => "browser browsers chrome firefox brave edge opera extension",
        ProtectRowId.UninstallLock    => "uninstall lock locked keep date key card",
        ProtectRowId.SleepMode        => "sleep night bedtime",
        ProtectRowId.AppSchedules     => "apps app schedule schedules limit limits time block websites site sites daily",
        ProtectRowId.Reels            => "reels shorts tiktok youtube instagram channels videos",
        ProtectRowId.Sites            => "sites site websites keywords words block",
        ProtectRowId.BlockNewApps     => "new apps install installs",
        ProtectRowId.PanicMode        => "panic sos urge",
        ProtectRowId.OtherBrowsers    => "browsers tor incognito private",
        ProtectRowId.VpnApps          => "vpn proxy",
        ProtectRowId.NetworkLock      => "network dns firewall lock",
        ProtectRowId.BackupGuard      => "backup guard watch",
        _                             => "",
    };

    /// <summary>The search's rows: every protect row that OPENS is findable in Settings, by its words or by its hidden keywords.</summary>
    public static IReadOnlyList<ProtectRow> Rows(
        IReadOnlyList<ProtectSection> sections, IReadOnlyList<ProtectRow>? alwaysOn = null) =>
        [.. sections.SelectMany(s => s.Rows).Concat(alwaysOn ?? []).Where(r => r.Opens)];
}
