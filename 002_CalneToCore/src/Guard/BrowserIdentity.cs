/*
 * Sorts an executable into one of three outcomes: a supported browser, some other browser, or no
 * browser. It judges from the facts gathered about the file: its path, original name, product
 * line, signer, a broken-signature flag and whether an engine file sits beside it. Judge runs
 * IsNever first, then a fixed ladder of checks in which the first match wins, so a program that
 * passes an earlier rule never reaches a later one. HasEngine supplies the engine flag, while
 * FactsFromId and ExeInCommand recover facts or paths from stored ids and command lines. Channel
 * folds pre-release install folders into their channel names, and the tables at the end are read
 * in listed order.
 */
namespace CalneTo.Core.Guard;

/// <summary>
/// The browser identity (spec §7.7): tells a browser from a signed app that merely links a
/// Chromium/Gecko engine DLL, so the browser rules fire for browsers and not for an app that is no
/// browser at all.
/// </summary>
/// <remarks>
/// Companion of <see cref="BrowserVerdict"/>; the rule order inside <see cref="Judge"/> is the spec's
/// §7.7.1 step order — anything reordered classifies differently.
/// </remarks>
public static class BrowserIdentity
{
    /// <summary>
    /// The WebView2 runtime host: it ships the Chromium engine but is an embedding runtime, not a
    /// browser — never a browser whatever its signer.
    /// </summary>
    public const string WebView2 = "msedgewebview2.exe";

    /// <summary>
    /// Judges one executable (spec §7.7.1). Call order is the spec's: structural <c>IsNever</c> first,
    /// then Tor → the four Supported rows → the Other list and its prefix fallbacks → the Microsoft
    /// stop → a registered browser → the unsigned floor with an engine →
    /// <see cref="BrowserVerdict.NotBrowser"/>.
    /// </summary>
    public static BrowserVerdict Judge(ProgramFacts facts, bool registered,
        string installFolder, string windowsFolder)
    {
        ArgumentNullException.ThrowIfNull(facts);
        // IsNever outranks every identity rule, so even a supported signer and product line judge
        // as no browser when the file sits in the install folder or the Windows folder.
        if (IsNever(facts, installFolder, windowsFolder)) return BrowserVerdict.NotBrowser;
        // Only the file-name part is compared, lower-cased, so a path ending in \TOR.EXE yields
        // tor.exe for the checks below.
        string file = WindowsApps.FileName(facts.Path).ToLowerInvariant();
        // Both values are lower-cased here so the table lookups below can use plain ordinal
        // equality against the lower-case table lines.
        string? original = Lower(facts.OriginalFile), product = Lower(facts.Product);
        // The signer keeps its case; every comparison against it below is case-insensitive
        // instead.
        string? signer = WindowsApp.Blank(facts.Signer);

        // This check runs before the supported rows, so a file that matches it is judged here even
        // if its product line would also match a supported row.
        if (IsTor(file, original, product, signer))
            return new BrowserVerdict(BrowserKind.Tor, "Tor"); //§7.7.1 rule 4

        // A supported row needs both a signer and a product line: the signer must match
        // case-insensitively and the product exactly. A match whose path lies under a channel
        // folder is demoted to Other under that channel's name, so only a release install counts
        // as Supported.
        if (signer is not null && product is not null)
            foreach ((string want, string line, string name) in Supported) //rule 5 — the four supported browsers
                if (string.Equals(signer, want, StringComparison.OrdinalIgnoreCase) && product == line)
                    return Channel(facts.Path) is { } beta
                        ? new BrowserVerdict(BrowserKind.Other, beta)
                        : new BrowserVerdict(BrowserKind.Supported, name);

        // This is reached only when no supported row matched. For the three prefix products, a
        // product line made of the key, a space and a version still maps to the key's display
        // name.
        if (product is not null && Listed(product) is { } other) //rule 6 — the Other list, its channels folded in
            return new BrowserVerdict(BrowserKind.Other, other);

        // The stop sits after the lists, so a listed product with this signer is still recognized.
        // Any other file with this signer goes no further, even if it is registered or ships an
        // engine.
        if (IsMicrosoft(signer)) return BrowserVerdict.NotBrowser; //rule 7 — the stop
        // The registered flag comes from the caller; this rule checks nothing else about the file
        // beyond the rules already passed.
        if (registered) //rule 8 — a registered browser
            return new BrowserVerdict(BrowserKind.Other, Channel(facts.Path)); //a channel-folder path is a channel, else Unknown
        // Only a file with no signer, a signature not marked broken and an engine beside it counts
        // here. A file with a broken signature never reaches Other through this rule.
        if (signer is null && !facts.BrokenSignature && facts.HasEngine)
            return new BrowserVerdict(BrowserKind.Other, Channel(facts.Path)); //the unsigned floor WITH an engine — a launcher that ships none stays out
        return BrowserVerdict.NotBrowser; //rule 9 — judged, no evidence
    }

    /// <summary>
    /// The structural rule (spec §7.7.1 step 1).
    /// True = the file can never be a browser.
    /// </summary>
    public static bool IsNever(ProgramFacts facts, string installFolder, string windowsFolder)
    {
        ArgumentNullException.ThrowIfNull(facts);
        // A null from Normalize ends the judgment as never-a-browser, so an unusable path cannot
        // be matched by any later rule.
        string? path = WindowsApps.Normalize(facts.Path);
        if (path is null) return true; //not a usable absolute path
        // IsInside is used rather than a direct-parent test, so any executable anywhere below the
        // install folder is excluded.
        if (WindowsApps.IsInside(path, installFolder)) return true; //our own executable
        // The embedding runtime is caught both by its on-disk name and by its original file name,
        // so a renamed copy is still excluded.
        if (string.Equals(WindowsApps.FileName(path), WebView2, StringComparison.OrdinalIgnoreCase)
            || string.Equals(WindowsApp.Blank(facts.OriginalFile), WebView2, StringComparison.OrdinalIgnoreCase))
            return true;
        if (WindowsApps.IsInWindowsOwnFolder(path, windowsFolder)) return true; //Explorer and every other Windows executable (spec §7.7)
        // This file name is excluded wherever it lives, not only inside the Windows folder.
        if (string.Equals(WindowsApps.FileName(path), "svchost.exe", StringComparison.OrdinalIgnoreCase))
            return true;
        //a Microsoft-signed file inside the Windows folder is nobody's browser.
        return IsMicrosoft(facts.Signer) && WindowsApps.IsInside(path, windowsFolder);
    }

    /// <summary>Tor (spec §7.7.1 rule 4): its own binary name, its own original name, its own product
    /// line, or the Tor Project as the signer.</summary>
    private static bool IsTor(string file, string? original, string? product, string? signer)
        => file == "tor.exe" || original == "tor.exe"
        || file.StartsWith("tor-", StringComparison.Ordinal) && file.Contains("brave", StringComparison.Ordinal) && file.EndsWith(".exe", StringComparison.Ordinal) //the fork: tor-brave.exe
        || product is "tor browser" or "tor"
        || signer is not null && signer.Contains("Tor Project", StringComparison.OrdinalIgnoreCase);

    /// <summary>The Other list (spec §7.7.1 rule 6) looked up by product line, else the listed
    /// prefix fallback (a spelled version after the name).</summary>
    private static string? Listed(string product)
    {
        // Exact product lines are tried first over the whole table. A line that has its own row,
        // such as a key followed by further words, therefore gets its own name before the prefix
        // fallback could map it to the key's name.
        foreach ((string line, string name) in Others)
            if (product == line) return name;
        // Each key must be followed by a space, so a product that only shares the key's first
        // letters does not match. The display name is read from the key's own row in Others, so
        // every PrefixProducts entry must exist there or First throws.
        foreach (string key in PrefixProducts)
            if (product.StartsWith(key + " ", StringComparison.Ordinal)) return Others.First(o => o.line == key).name;
        return null;
    }

    /// <summary>The channel name for a launch path under a known channel folder, or null for the release
    /// channel (spec §7.7.2 Beta/Nightly rows). Folder match, case-insensitive, slashes forced to
    /// backslashes first; first match wins, Chrome's block before Edge's as listed.</summary>
    public static string? Channel(string path)
    {
        // Slashes are turned into backslashes so a forward-slash path still contains the
        // backslash-bounded patterns. Because the patterns carry both surrounding backslashes, a
        // folder whose name merely starts with a channel folder's name does not match.
        string windows = path.Replace('/', '\\');
        // The first listed folder found anywhere in the path wins. A path under no listed folder
        // returns null, which Judge reads as the release channel.
        foreach ((string folder, string name) in ChannelFolders)
            if (windows.Contains(folder, StringComparison.OrdinalIgnoreCase)) return name;
        return null;
    }

    /// <summary>Rule 7's subject: a signer that is Microsoft — trimmed, then "Microsoft Corporation" or a
    /// name starting with "Microsoft Windows", case-insensitive.</summary>
    public static bool IsMicrosoft(string? signer)
    {
        // When Blank returns null, the signer is never treated as this signer.
        string? s = WindowsApp.Blank(signer);
        return s is not null && (s.Equals("Microsoft Corporation", StringComparison.OrdinalIgnoreCase)
            || s.StartsWith("Microsoft Windows", StringComparison.OrdinalIgnoreCase)); //the companions share one signer, right-hand suffix varies
    }

    /// <summary>Spec §7.7.3: a file naming the Gecko (<c>xul.dll</c>) or Blink (<c>…_elf.dll</c>) renderer
    /// engine. Matched over the file NAMES of the folder the program launches from.</summary>
    public static bool HasEngine(IEnumerable<string> fileNames)
    {
        ArgumentNullException.ThrowIfNull(fileNames);
        // Inputs are reduced to file names and deduplicated case-insensitively, so full paths and
        // mixed-case names give the same set.
        var names = new HashSet<string>(fileNames.Select(WindowsApps.FileName), StringComparer.OrdinalIgnoreCase);
        // The Gecko marker alone is enough evidence.
        if (names.Contains("xul.dll")) return true;
        // A Blink marker counts only with a companion: for x_elf.dll, the set must also hold x.dll
        // or x_browser.dll.
        foreach (string name in names)
            if (name.EndsWith("_elf.dll", StringComparison.OrdinalIgnoreCase))
            {
                string stem = name[..^"_elf.dll".Length];
                // A bare _elf.dll has an empty stem and never counts.
                if (stem.Length > 0 && (names.Contains(stem + ".dll") || names.Contains(stem + "_browser.dll")))
                    return true;
            }
        return false;
    }

    /// <summary>The executable path out of a process' own command line (spec §7.6): a quoted head is the
    /// quoted part; otherwise the head up to and including the first <c>.exe</c>, case-insensitive;
    /// trimmed; <c>%</c> expanded; null when the result is not a fully qualified <c>.exe</c> path.</summary>
    public static string? ExeInCommand(string? command)
    {
        if (string.IsNullOrWhiteSpace(command)) return null;
        string c = command.Trim();
        string head;
        if (c.StartsWith('"'))
        {
            // A quoted head runs to the next quote, so any spaces inside it are kept; an unclosed
            // quote gives null.
            int close = c.IndexOf('"', 1);
            if (close < 0) return null;
            head = c[1..close];
        }
        else
        {
            // Unquoted, the head ends at the first .exe anywhere in the line. For example,
            // C:\Program Files\x.exe -a gives C:\Program Files\x.exe, with its inner space kept
            // because nothing splits on spaces.
            int end = c.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
            if (end < 0) return null;
            head = c[..(end + 4)];
        }
        // Variables are expanded after the head is cut. The result must still be fully qualified
        // and end in .exe, so a relative name, or a quoted head that ends otherwise, returns null.
        head = Environment.ExpandEnvironmentVariables(head);
        return Path.IsPathFullyQualified(head) && head.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? head : null;
    }

    /// <summary>True for a version-named folder — digits and dots only, at least one dot, ≥3 chars, first
    /// char a digit (spec §7.5: 138.0.3351.109 yes; Program-Files, virus, x86 no).</summary>
    public static bool IsVersionFolder(string folder)
    {
        // Trailing separators are trimmed first so the last segment is tested. For 138.0.3351.109,
        // the length, dot, leading-digit and digits-or-dots checks all pass; 1. fails on length,
        // x86 fails on the dot, and 1.2a fails on the character check.
        string name = WindowsApps.FileName(folder.TrimEnd('\\', '/'));
        return name.Length > 2 && name.Contains('.') && char.IsAsciiDigit(name[0])
            && name.All(ch => char.IsAsciiDigit(ch) || ch == '.');
    }

    /// <summary>Builds the program facts for a path from its <c>exe:</c> id (spec §7.5.4): the id's
    /// text after the prefix splits at its last two slashes into three segments.</summary>
    /// <remarks>
    /// Anything that is not a three-segment <c>exe:</c> id judges on the path-only card.
    /// </remarks>
    public static ProgramFacts FactsFromId(string path, string? id, bool hasEngine)
    {
        ArgumentNullException.ThrowIfNull(path);
        // A null id, or one without the exe: prefix, gives path-only facts with the three identity
        // fields null.
        if (id is null || !id.StartsWith("exe:", StringComparison.Ordinal))
            return new(path, null, null, null, hasEngine, default, 0, false);
        string meta = id["exe:".Length..]; //three '/'-separated segments
        // The two slashes are found from the right, so the first segment may itself contain
        // slashes: exe:A/B/C/D gives A/B, C and D.
        int last = meta.LastIndexOf('/');
        int middle = last > 0 ? meta.LastIndexOf('/', last - 1) : -1;
        // This rejects an id with fewer than two slashes and one whose first segment is empty; the
        // second and third segments may be empty.
        if (middle <= 0) return new(path, null, null, null, hasEngine, default, 0, false);
        return new(path, meta[..middle], meta[(middle + 1)..last], meta[(last + 1)..], hasEngine, default, 0, false);
    }

    /// <summary>Spec §7.6.1: the normalized form of a path, or the trimmed path when it cannot be
    /// normalized.</summary>
    public static string NormalPath(string path) => WindowsApps.Normalize(path) ?? path.Trim();

    /// <summary>
    /// NUL characters become spaces before WindowsApp.Blank and lower-casing, so a value carrying
    /// embedded NULs is handled as if they were spaces.
    /// </summary>
    private static string? Lower(string? value)
        => WindowsApp.Blank(value?.Replace('\0', ' '))?.ToLowerInvariant();

    /// <summary>Spec §7.7.1 rule 5's four supported browsers in judgment order: signer, lower-cased
    /// product line, display name.</summary>
    public static readonly IReadOnlyList<(string want, string line, string name)> Supported =
    [
        ("Google LLC", "google chrome", "Chrome"),
        ("Microsoft Corporation", "microsoft edge", "Edge"),
        ("Brave Software, Inc.", "brave browser", "Brave"),
        ("Mozilla Corporation", "firefox", "Firefox"),
    ];

    /// <summary>The channel folders (spec §7.7.2), in judgment order; matched case-insensitively.</summary>
    public static readonly IReadOnlyList<(string folder, string name)> ChannelFolders =
    [
        (@"\Google\Chrome Beta\", "Chrome Beta"),
        (@"\Google\Chrome Dev\", "Chrome Dev"),
        (@"\Google\Chrome SxS\", "Chrome Canary"),
        (@"\Microsoft\Edge Beta\", "Edge Beta"),
        (@"\Microsoft\Edge Dev\", "Edge Dev"),
        (@"\Microsoft\Edge SxS\", "Edge Canary"),
        (@"\BraveSoftware\Brave-Browser-Beta\", "Brave Beta"),
        (@"\BraveSoftware\Brave-Browser-Dev\", "Brave Dev"),
        (@"\BraveSoftware\Brave-Browser-Nightly\", "Brave Nightly"),
    ];

    /// <summary>The Other list (spec §7.7.1 rule 6): known browsers by lower-cased product line and
    /// display name, in judgment order.</summary>
    public static readonly IReadOnlyList<(string line, string name)> Others =
    [
        ("firefox nightly", "Firefox Nightly"), ("firefox developer edition", "Firefox Developer Edition"),
        ("google chrome beta", "Chrome Beta"), ("google chrome dev", "Chrome Dev"),
        ("google chrome canary", "Chrome Canary"),
        ("microsoft edge beta", "Edge Beta"), ("microsoft edge dev", "Edge Dev"),
        ("microsoft edge canary", "Edge Canary"),
        ("brave browser beta", "Brave Beta"), ("brave browser nightly", "Brave Nightly"),
        ("brave browser dev", "Brave Dev"),
        ("chromium", "Chromium"),
        ("opera internet browser", "Opera"), ("opera gx internet browser", "Opera GX"),
        ("opera air", "Opera Air"), ("opera", "Opera"),
        ("vivaldi", "Vivaldi"),
        ("yandex", "Yandex Browser"), ("yandex browser", "Yandex Browser"),
        ("arc", "Arc"), ("dia", "Dia"),
        ("duckduckgo", "DuckDuckGo"),
        ("waterfox", "Waterfox"), ("librewolf", "LibreWolf"), ("floorp", "Floorp"),
        ("zen", "Zen"), ("zen browser", "Zen"),
        ("mullvad browser", "Mullvad Browser"), ("pale moon", "Pale Moon"), ("basilisk", "Basilisk"),
        ("comet", "Comet"), ("thorium", "Thorium"), ("helium", "Helium"),
        ("epic privacy browser", "Epic"), ("aloha browser", "Aloha"), ("maxthon", "Maxthon"),
        ("slimjet", "Slimjet"), ("cent browser", "Cent Browser"), ("srware iron", "Iron"),
        ("uc browser", "UC Browser"),
        ("avast secure browser", "Avast Secure Browser"), ("avg secure browser", "AVG Secure Browser"),
        ("ccleaner browser", "CCleaner Browser"), ("norton private browser", "Norton Private Browser"),
        ("ecosia", "Ecosia"), ("ecosia browser", "Ecosia"),
        ("midori", "Midori"), ("seamonkey", "SeaMonkey"), ("k-meleon", "K-Meleon"),
        ("supermium", "Supermium"), ("ghost browser", "Ghost Browser"),
    ];

    /// <summary>Spec §7.7.1 rule 6's carve-out: only opera, yandex and maxthon accept a spelled version
    /// in their product line.</summary>
    private static readonly string[] PrefixProducts = { "opera", "yandex", "maxthon" };
}
