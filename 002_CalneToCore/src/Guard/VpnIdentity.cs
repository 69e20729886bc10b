/*
 * Classifies programs and network adapters against a fixed table of consumer VPN makers and a list
 * of work VPN words. Judge runs one program through exclusions, then a work check, then each maker
 * in table order. Installed matches a display name against product names, and Connected scans live
 * adapters. Inputs are lowercased and compared ordinally against lowercase table entries. Every
 * search returns on its first hit, so the order of Makers decides ties.
 */
namespace CalneTo.Core.Guard;

/// <summary>
/// Each list is matched in its own way: Signers as substrings of the signer, Products by IsName,
/// Folders as whole path segments, and Adapters by HasWord. SignerAlone lets a signer hit decide on
/// its own. Entries must be lowercase, since the text they meet is lowered and compared ordinally.
/// </summary>
public sealed record VpnMaker(string Name, string[] Signers, string[] Products, string[] Folders, string[] Adapters, bool SignerAlone = false);

/// <summary>
/// Which installed programs and open adapters belong to a consumer VPN maker, kept apart from work and enterprise VPNs.
/// </summary>
public static class VpnIdentity
{
    /// <summary>
    /// Order matters because Judge and Installed take the first maker that matches. Several entries
    /// share a signer and leave SignerAlone off, so the product name or install folder tells them
    /// apart.
    /// </summary>
    public static readonly IReadOnlyList<VpnMaker> Makers =
    [
        new("NordVPN",
            ["nordvpn", "tefincom", "nord security"], ["nordvpn"], ["nordvpn"],
            ["nordlynx", "tap-nordvpn", "nordvpn"]),
        new("ExpressVPN",
            ["exprsvpn", "expressvpn", "express vpn"], ["expressvpn"], ["expressvpn"],
            ["expressvpn"]),
        new("Surfshark",
            ["surfshark"], ["surfshark"], ["surfshark"],
            ["surfshark"], SignerAlone: true),
        new("Proton VPN",
            ["proton ag", "proton technologies"], ["proton vpn", "protonvpn"],
            [@"proton\vpn", "protonvpn"],
            ["protonvpn", "proton vpn"]),
        new("Windscribe",
            ["windscribe"], ["windscribe"], ["windscribe"],
            ["windscribe"], SignerAlone: true),
        new("Hotspot Shield",
            ["pango", "anchorfree"], ["hotspot shield", "hotspotshield"],
            ["hotspot shield", "hotspotshield"],
            ["hotspot shield", "hotspotshield", "hss"]),
        new("Betternet",
            ["pango"], ["betternet"], ["betternet"],
            ["betternet"]),
        new("Touch VPN",
            ["pango"], ["touch vpn", "touchvpn"], ["touch vpn", "touchvpn"],
            ["touch vpn", "touchvpn"]),
        new("TunnelBear",
            ["tunnelbear"], ["tunnelbear"], ["tunnelbear"],
            ["tunnelbear"], SignerAlone: true),
        new("CyberGhost",
            ["cyberghost"], ["cyberghost", "cyberghost vpn"],
            ["cyberghost", "cyberghost 8", "cyberghost 7", "cyberghost vpn"],
            ["cyberghost"], SignerAlone: true),
        new("Private Internet Access",
            ["private internet access"], ["private internet access", "pia vpn"],
            ["private internet access"],
            ["private internet access", "wgpia"], SignerAlone: true),
        new("hide.me",
            ["eventure"], ["hide.me", "hide.me vpn"],
            ["hide.me vpn", "hide.me"],
            ["hide.me"], SignerAlone: true),
        new("Mullvad VPN",
            ["mullvad"], ["mullvad vpn", "mullvad-daemon", "mullvad daemon"],
            ["mullvad vpn"],
            ["mullvad"]),
        new("IPVanish",
            ["ipvanish", "mudhook"], ["ipvanish"], ["ipvanish"],
            ["ipvanish"], SignerAlone: true),
        new("VyprVPN",
            ["golden frog"], ["vyprvpn"], ["vyprvpn"],
            ["vyprvpn"], SignerAlone: true),
        new("PureVPN",
            ["gaditek", "purevpn"], ["purevpn"], ["purevpn"],
            ["purevpn"]),
        new("PrivadoVPN",
            ["privado"], ["privadovpn", "privado vpn"],
            ["privadovpn", "privado vpn"],
            ["privado"]),
        new("Atlas VPN",
            ["atlas vpn", "peakstar"], ["atlas vpn", "atlasvpn"],
            ["atlas vpn", "atlasvpn"],
            ["atlas vpn", "atlasvpn"]),
        new("ZenMate",
            ["zenguard", "zenmate"], ["zenmate"], ["zenmate"],
            ["zenmate"], SignerAlone: true),
        new("Astrill",
            ["astrill"], ["astrill", "astrillvpn"], ["astrill"],
            ["astrill"], SignerAlone: true),
        new("Urban VPN",
            ["urban cyber security"], ["urban vpn", "urbanvpn"],
            ["urban vpn", "urbanvpn"],
            ["urban vpn", "urbanvpn"], SignerAlone: true),
        new("Hola",
            ["hola networks"], ["hola", "hola vpn"], ["hola"],
            ["hola"], SignerAlone: true),
        new("X-VPN",
            ["free connected"], ["x-vpn"], ["x-vpn"],
            ["x-vpn"]),
        new("Psiphon",
            ["psiphon"], ["psiphon", "psiphon 3", "psiphon3"], ["psiphon"],
            ["psiphon"], SignerAlone: true),
        new("Lantern",
            ["brave new software"], ["lantern"], ["lantern"],
            ["lantern"], SignerAlone: true),
        new("Avast SecureLine VPN",
            ["avast"], ["avast secureline", "avast secureline vpn"],
            [@"avast software\secureline"],
            ["secureline"]),
        new("AVG Secure VPN",
            ["avg technologies"], ["avg secure vpn"],
            [@"avg\secure vpn"],
            ["avg secure vpn"]),
        new("Norton VPN",
            ["gen digital", "nortonlifelock", "symantec"],
            ["norton secure vpn", "norton vpn"], ["norton secure vpn", "norton vpn"],
            ["norton secure vpn", "norton vpn"]),
        new("Bitdefender VPN",
            ["bitdefender"], ["bitdefender vpn"], [@"bitdefender\bitdefender vpn", "bitdefender vpn"],
            ["bitdefender vpn"]),
        new("Kaspersky VPN",
            ["kaspersky", "ao kaspersky"],
            ["kaspersky vpn", "kaspersky secure connection", "kaspersky vpn secure connection"],
            ["kaspersky vpn", @"kaspersky lab\kaspersky vpn"],
            ["kaspersky vpn", "kaspersky secure connection"]),
        new("McAfee VPN",
            ["mcafee"], ["mcafee vpn", "mcafee safe connect"],
            ["mcafee vpn", "mcafee safe connect"],
            ["mcafee vpn", "mcafee safe connect"]),
    ];

    /// <summary>
    /// Words of work and enterprise VPNs: a signer, product or adapter holding one of these is not a consumer VPN.
    /// </summary>
    public static readonly IReadOnlyList<string> WorkWords =
    [
        "cisco", "anyconnect", "palo alto networks", "globalprotect", "fortinet", "forticlient", "zscaler",
        "check point", "checkpoint", "perimeter 81", "harmony sase", "ivanti", "pulse secure", "citrix",
        "f5 networks", "f5, inc", "big-ip", "juniper", "sonicwall", "watchguard", "barracuda", "sophos",
        "netskope", "twingate", "netmotion", "absolute software", "aruba", "hewlett packard enterprise",
        "nordlayer", "wireguard", "openvpn", "tailscale", "zerotier", "cloudflare", "azure vpn", "array networks",
        "pritunl", "openconnect",
    ];

    /// <summary>
    /// These tunnel words are also in WorkWords, and only Connected sets them aside; Judge, IsWork
    /// and Installed still treat them as work.
    /// </summary>
    private static readonly HashSet<string> GenericTunnels = ["wireguard", "openvpn", "openconnect"];

    /// <summary>Judges whether a program is a work VPN, a consumer VPN or neither.</summary>
    public static VpnVerdict Judge(ProgramFacts facts, string installFolder, string windowsFolder)
    {
        ArgumentNullException.ThrowIfNull(facts);

        // The browser test runs before any other, so it overrides work and maker matches.
        if (BrowserIdentity.IsNever(facts, installFolder, windowsFolder))
        {
            return VpnVerdict.NotVpn;
        }

        // Lower turns NUL into spaces, trims, and makes whitespace-only text null, so a blank
        // signer counts as unsigned below.
        string? signer = Lower(facts.Signer);
        string? product = Lower(facts.Product);

        // This test takes the raw signer, not the lowered one.
        if (BrowserIdentity.IsMicrosoft(facts.Signer))
        {
            return VpnVerdict.NotVpn;
        }

        // Work words are checked before any maker, so a work product from a signer that also sells
        // a consumer VPN is judged Work rather than matched by that signer.
        if (IsWork(signer) || IsWork(product))
        {
            return new VpnVerdict(VpnKind.Work);
        }

        // The path is lowered and given backslashes so InFolder can look for lowercase folder
        // segments; when Normalize returns null the raw path is used.
        string path = (WindowsApps.Normalize(facts.Path) ?? facts.Path).Replace('/', '\\').ToLowerInvariant();

        foreach (VpnMaker maker in Makers)
        {
            bool asked = signer is not null && maker.Signers.Any(signer.Contains);

            if (asked && maker.SignerAlone)
            {
                return new VpnVerdict(VpnKind.Consumer, maker.Name);
            }

            // A product-name hit needs a signer, though not this maker's own, while an unsigned
            // program can only be matched by its folder below.
            if (product is not null && signer is not null &&
                (maker.Products.Any(p => IsName(product, p))))
            {
                return new VpnVerdict(VpnKind.Consumer, maker.Name);
            }

            bool unsigned = signer is null;

            // A folder names the maker only when the file is unsigned or signed by this maker;
            // under another signer the folder is passed over.
            if (InFolder(path, maker) && (unsigned || asked))
            {
                return new VpnVerdict(VpnKind.Consumer, maker.Name);
            }
        }

        return VpnVerdict.NotVpn;
    }

    /// <summary>True when the name holds one of the work VPN words.</summary>
    public static bool IsWork(string? name)
    {
        string? value = Lower(name);

        return value is not null && WorkWords.Any(value.Contains);
    }

    /// <summary>The consumer VPN maker an installed program's display name belongs to, if any.</summary>
    public static string? Installed(string? displayName, string? publisher)
    {
        // The display name must be present, and neither it nor the publisher may hold a work word;
        // the publisher is not used otherwise.
        if (Lower(displayName) is not { } name || IsWork(name) || IsWork(publisher))
        {
            return null;
        }

        // Example: display name "abc vpn 2" matches a product "abc vpn" because a space follows
        // the prefix, but "abcvpn" would not match "abc".
        return Makers.FirstOrDefault(m => m.Products.Any(p => IsName(name, p)))?.Name;
    }

    /// <summary>One row of the adapter set: its adapter name and its full description.</summary>
    public sealed record Adapter(string Name, string Description, bool Up);

    /// <summary>The maker an open adapter is on, judged on both its description and its name.</summary>
    public static string? Connected(IEnumerable<Adapter> adapters)
    {
        ArgumentNullException.ThrowIfNull(adapters);

        foreach (Adapter adapter in adapters)
        {
            if (!adapter.Up)
            {
                continue;
            }

            // Name and description are joined with a space so a word cannot run across the join,
            // and each maker's adapter words are matched against both at once.
            string words = (adapter.Name + " " + adapter.Description).ToLowerInvariant();

            // A generic tunnel word alone does not mark an adapter as a work VPN; any other work word does.
            if (WorkWords.Where(w => !GenericTunnels.Contains(w)).Any(words.Contains))
            {
                // An adapter with a work word is skipped rather than ending the search, so a later
                // adapter can still name a maker.
                continue;
            }

            foreach (VpnMaker maker in Makers)
            {
                // Makers are tried in table order, and the first up adapter in the given order to
                // match decides.
                if (maker.Adapters.Any(w => HasWord(words, w)))
                {
                    return maker.Name;
                }
            }
        }

        return null;
    }

    // The value is the name itself, or starts with it followed by something other than a letter or a digit.
    private static bool IsName(string value, string name) =>
        value == name || value.StartsWith(name, StringComparison.Ordinal) &&
            (value.Length == name.Length || !char.IsLetterOrDigit(value[name.Length]));

    /// <summary>
    /// Checks every occurrence of the word, restarting one character later so overlapping hits are
    /// seen. A hit counts when no letter or digit comes before it and no letter comes after it, so
    /// digits may trail. Example: "abc" is found in "tap abc2" but not in "xabc" or "abcd".
    /// </summary>
    private static bool HasWord(string words, string word)
    {
        for (int i = words.IndexOf(word, StringComparison.Ordinal); i >= 0; i = words.IndexOf(word, i + 1, StringComparison.Ordinal))
        {
            bool before = i == 0 || !char.IsLetterOrDigit(words[i - 1]);
            int end = i + word.Length;
            bool after = end == words.Length || !char.IsLetter(words[end]);

            if (before && after)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Each folder must sit between two backslashes, so "\abc\" matches "c:\program
    /// files\abc\app.exe" but not a folder named "abcd". Multi-part entries such as "a\b" match the
    /// same way.
    /// </summary>
    private static bool InFolder(string path, VpnMaker maker) =>
        maker.Folders.Any(folder => path.Contains("\\" + folder + "\\", StringComparison.Ordinal));

    private static string? Lower(string? value) => WindowsApp.Blank(value?.Replace('\0', ' '))?.ToLowerInvariant();
}
