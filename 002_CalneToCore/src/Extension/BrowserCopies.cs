/*
 * Finds the extension's copies in a browser's profiles and reports each one as a CalneToCopy: its
 * profile, source, version, whether it runs, and whether it was paused because its permissions
 * grew. Read picks the data folder and sends Firefox to Firefox and every other browser to
 * Chromium. Both return null when the top-level data cannot be read, and an empty list when it can
 * be read but holds no copy. For Chromium, each profile's two preferences files are read once as
 * bytes and shared by ChromiumCopies, which checks unpacked folders against their manifest key
 * through LoadsAs and IdOfKey, and by ChromiumListedIds. Ids that are not yet listed are then
 * looked for as fresh version folders. For Firefox, each profile named in profiles.ini is checked
 * in extensions.json, with a freshly written install file as the fallback.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;

namespace CalneTo.Core.Extension;

/// <summary>
/// Finds copies of the CalneTo extension in the profiles of Chromium browsers and Firefox.
///
/// <para>
/// <b>Two ways to find one, in order</b>, because a browser can hold the evidence in either place.
/// The preferences list the extension with the folder it loads from; where they do not list it yet,
/// an install folder or file that arrived within <see cref="JustAddedWindow"/> is the sign.
/// </para>
/// </summary>
public static class BrowserCopies
{
    /// <summary>How recently an install folder or file must have been written to count as just added.</summary>
    public static readonly TimeSpan JustAddedWindow = TimeSpan.FromMinutes(10);

    /// <summary>
    /// The disable-reason bit Chromium sets when an extension's permissions grew.
    /// </summary>
    public const int PermissionsIncrease = 4;

    /// <summary>The folder a browser keeps its profiles in, given where its install puts them.</summary>
    public static string DataFolder(LockedBrowser browser, string localAppData, string appData) =>
        browser switch
        {
            LockedBrowser.Chrome => Path.Combine(localAppData, "Google", "Chrome", "User Data"),
            LockedBrowser.Edge => Path.Combine(localAppData, "Microsoft", "Edge", "User Data"),
            LockedBrowser.Brave => Path.Combine(localAppData, "BraveSoftware", "Brave-Browser", "User Data"),
            _ => Path.Combine(appData, "Mozilla", "Firefox"),
        };

    /// <summary>
    /// The copies of the extension a browser holds.
    /// <b>null</b> when the data cannot be read.
    /// </summary>
    public static List<CalneToCopy>? Read(LockedBrowser browser, string localAppData, string appData, DateTimeOffset now)
    {
        // Only Chrome, Edge and Brave have folders of their own; any other value, Firefox
        // included, maps to the Firefox folder under appData.
        var folder = DataFolder(browser, localAppData, appData);
        // Every browser other than Firefox is read as Chromium, so its folder must hold profiles
        // that each have a Preferences file.
        if (browser != LockedBrowser.Firefox)
        {
            return Chromium(folder, now);
        }

        return Firefox(folder, now);
    }

    /// <summary>
    /// The copies in each profile of a Chromium data folder, or <b>null</b> when the folder cannot be
    /// listed or holds no profile.
    /// </summary>
    /// <param name="folder">the browser's data folder</param>
    /// <param name="now">when "just now" is - injected so the tests do not have to wait ten minutes</param>
    public static List<CalneToCopy>? Chromium(string folder, DateTimeOffset now)
    {
        string[] names;
        try
        {
            // Only folder names are kept; OfType drops any name that comes back null.
            names = [.. Directory.EnumerateDirectories(folder).Select(Path.GetFileName).OfType<string>()];
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // A missing or unreadable data folder gives null rather than an empty list, so callers
            // can tell "cannot read" apart from "no copies".
            return null;
        }

        // Guest and System profiles are skipped, and the rest are sorted ordinally for a stable
        // profile order. A folder counts only if it has a Preferences file: Default and Profile 1
        // qualify, but a folder without one does not.
        var profiles = names
            .Where(n => n != "Guest Profile" && n != "System Profile")
            .Order(StringComparer.Ordinal)
            .Where(n => File.Exists(Path.Combine(folder, n, "Preferences")))
            .ToList();
        if (profiles.Count == 0)
        {
            // Having no profile at all is reported the same way as an unreadable folder.
            return null;
        }

        var copies = new List<CalneToCopy>();
        foreach (var profile in profiles)
        {
            var profileFolder = Path.Combine(folder, profile);

            // Both readings take the same preferences content: each file is opened once.
            List<byte[]> preferences = [];
            // Secure Preferences is read first, so when both files list an id, ChromiumCopies
            // keeps the Secure Preferences entry.
            foreach (var file in new[] { "Secure Preferences", "Preferences" })
            {
                // A missing or locked file is skipped; the profile is still read from the other
                // file, or gives nothing from preferences if both fail.
                try { preferences.Add(File.ReadAllBytes(Path.Combine(profileFolder, file))); }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
            }

            // This reader returns null for a missing manifest, which LoadsAs treats as not
            // belonging to the id.
            copies.AddRange(ChromiumCopies(profile, preferences,
                manifest => File.Exists(manifest) ? File.ReadAllBytes(manifest) : null));
            // Ids listed in either file are kept out of the just-added scan, so a listed store
            // copy is not reported twice for one profile.
            copies.AddRange(ChromiumJustAdded(profile, profileFolder, ChromiumListedIds(preferences), now));
        }

        return copies;
    }

    /// <summary>
    /// Returns extensions.settings, the map from extension id to entry. It gives null when the
    /// root, extensions or settings is missing or not an object, so malformed preferences are
    /// skipped rather than causing a throw.
    /// </summary>
    private static JsonElement? Settings(JsonDocument document) =>
        document.RootElement.ValueKind == JsonValueKind.Object
        && document.RootElement.TryGetProperty("extensions", out var extensions)
        && extensions.ValueKind == JsonValueKind.Object
        && extensions.TryGetProperty("settings", out var settings)
        && settings.ValueKind == JsonValueKind.Object
            ? settings
            : null;

    /// <summary>Parses a preferences file, or <b>null</b> for one that is not JSON.</summary>
    private static JsonDocument? Parse(byte[] data)
    {
        // Only malformed JSON is caught; callers treat null as a file with nothing to offer.
        try { return JsonDocument.Parse(data); }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Which of CalneTo's ids (<see cref="ChromiumSources"/>) the preferences list under their extension settings.
    /// </summary>
    public static HashSet<string> ChromiumListedIds(IEnumerable<byte[]> preferences)
    {
        // The set is ordinal, so ids match exactly and an id listed in both files is held only
        // once.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var data in preferences)
        {
            using var document = Parse(data);
            if (document is null
                || Settings(document) is not { } settings)
            {
                // Unparseable files, and files without extension settings, add no ids.
                continue;
            }

            foreach (var candidate in ChromiumSources.Keys)
            {
                // Having the key is enough here; the entry's contents are not checked, unlike in
                // ChromiumCopies.
                if (settings.TryGetProperty(candidate, out _))
                {
                    seen.Add(candidate);
                }
            }
        }

        return seen;
    }

    /// <summary>
    /// Keeps at most one copy per known id across the given files, reading each copy's version,
    /// enabled state and permissions pause from its entry. If readManifest is null, absolute paths
    /// are accepted without the manifest key check.
    /// </summary>
    public static List<CalneToCopy> ChromiumCopies(string profile, IEnumerable<byte[]> preferences, Func<string, byte[]?>? readManifest = null)
    {
        // Keyed by id, so the first file that lists an id wins and later files cannot add a
        // duplicate.
        var copies = new Dictionary<string, CalneToCopy>(StringComparer.Ordinal);
        foreach (var data in preferences)
        {
            using var document = Parse(data);
            if (document is null
                || Settings(document) is not { } settings)
            {
                continue;
            }

            foreach (var (id, reason) in ChromiumSources)
            {
                // Skips ids already taken, and entries that are not an object holding a string
                // path.
                if (copies.ContainsKey(id)
                    || !settings.TryGetProperty(id, out var entry)
                    || entry.ValueKind != JsonValueKind.Object
                    || !entry.TryGetProperty("path", out var path)
                    || path.ValueKind != JsonValueKind.String)
                {
                    continue;
                }

                var folder = path.GetString() ?? "";
                if (folder.Length == 0)
                {
                    // An empty path has no folder to load from and no version to read.
                    continue;
                }

                // An unpacked folder whose manifest does not derive this id is not a copy under it.
                if (IsAbsolute(folder)
                    && readManifest is not null
                    && !LoadsAs(id, SafeRead(readManifest, folder)))
                {
                    // Reached when the path is absolute, a reader was given, and the manifest's
                    // key does not derive this id; a missing manifest or one without a key also
                    // lands here. Relative store paths never take this check.
                    continue;
                }

                // An unpacked copy has no store version; a relative path is the store's version folder.
                var version = IsAbsolute(folder) ? null : StoreVersion(folder);
                // The version is read from relative paths only; for example, a recorded path of
                // 1.2.3_0 gives 1.2.3.
                copies[id] = new CalneToCopy(profile, reason, version, ChromiumEnabled(entry), ChromiumPausedForPermissions(entry));
            }
        }

        // Sorted by source name, so chromeWebStore comes before development, which comes before
        // edgeAddOns.
        return [.. copies.Values.OrderBy(c => c.Source, StringComparer.Ordinal)];
    }

    private static byte[]? SafeRead(Func<string, byte[]?> readManifest, string folder)
    {
        try { return readManifest(Path.Combine(folder, "manifest.json")); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            // When the reader throws one of these exception types, the folder counts as having no
            // manifest. LoadsAs then returns false and the entry is skipped, instead of the whole
            // read failing.
            return null;
        }
    }

    /// <summary>
    /// Whether the manifest at a remembered folder is the extension <i>at that folder</i>.
    ///
    /// <para>
    /// The manifest's <c>key</c> derives the id the browser assigns it, so a copy pointing home is
    /// one whose <c>key</c> names its own id; a manifest with no readable key does not count.
    /// </para>
    /// </summary>
    /// <param name="id">the id the remembered <c>path</c> sat under</param>
    /// <param name="manifest">the manifest at that folder, or <b>null</b> where there is no readable one</param>
    public static bool LoadsAs(string id, byte[]? manifest)
    {
        if (manifest is null)
        {
            return false;
        }

        using var document = Parse(manifest);
        if (document is null || document.RootElement.ValueKind != JsonValueKind.Object
            || !document.RootElement.TryGetProperty("key", out var key)
            || key.ValueKind != JsonValueKind.String)
        {
            // Unparseable, or with no key at all: nothing ties the folder to this id.
            return false;
        }

        // A key that does not decode makes IdOfKey return null, which never matches an id.
        return IdOfKey(key.GetString()) == id;
    }

    /// <summary>The hex digits <c>0-15</c> as the letters <c>a-p</c> an extension id is written in.</summary>
    private const string IdMap = "abcdefghijklmnop";

    /// <summary>
    /// The id a manifest <c>key</c> derives - SHA-256 of the decoded key, its first 16 bytes hex-mapped
    /// to <c>a-p</c> - or <b>null</b> for a key that is empty or not valid base64.
    /// </summary>
    public static string? IdOfKey(string? key)
    {
        // A blank key has no id.
        if (string.IsNullOrWhiteSpace(key))
        {
            return null;
        }

        byte[] der;
        // Whitespace, such as the line breaks in a wrapped key, is removed before decoding;
        // anything that is still not base64 gives null.
        try { der = Convert.FromBase64String(new string(key.Where(c => !char.IsWhiteSpace(c)).ToArray())); }
        catch (FormatException) { return null; }

        // Only the first 16 of the 32 digest bytes go into the id.
        var digest = SHA256.HashData(der);
        var chars = new char[32];
        for (var i = 0; i < 16; i++)
        {
            // Each byte gives two letters, high nibble first; byte 0x3c gives IdMap[3] = 'd', then
            // IdMap[12] = 'm'.
            chars[2 * i] = IdMap[digest[i] >> 4];
            chars[2 * i + 1] = IdMap[digest[i] & 0x0f];
        }

        // The result is always 32 letters from a to p.
        return new string(chars);
    }

    /// <summary>
    /// A leading slash or backslash, or a drive form like C:, counts as absolute; anything else,
    /// such as a store version folder name, is relative.
    /// </summary>
    private static bool IsAbsolute(string path) =>
        path.StartsWith('/') || path.StartsWith('\\') || path.Length >= 2 && path[1] == ':';

    /// <summary>
    /// The version a store folder is named for: the last segment of <paramref name="path"/> up to its
    /// first underscore (<c>&lt;version&gt;_&lt;n&gt;</c>), or <b>null</b> when that part is empty.
    /// </summary>
    /// <param name="path">a path the browser recorded</param>
    public static string? StoreVersion(string path)
    {
        ArgumentNullException.ThrowIfNull(path);
        // Takes the last non-empty segment, so a trailing separator is ignored:
        // Extensions/id/1.4.2_0/ gives the leaf 1.4.2_0.
        var leaf = path.Split('/', '\\').LastOrDefault(p => p.Length > 0) ?? "";

        // A leaf with no underscore is taken whole as the version.
        var at = leaf.Split('_')[0];
        // So 1.4.2_0 gives 1.4.2, while an empty path or a leaf starting with an underscore gives
        // null.
        return at.Length > 0 ? at : null;
    }

    /// <summary>
    /// The CalneTo add-on in each Firefox profile that <c>profiles.ini</c> names, or <b>null</b> when the
    /// ini cannot be read.
    /// </summary>
    public static List<CalneToCopy>? Firefox(string folder, DateTimeOffset now)
    {
        string ini;
        try { ini = File.ReadAllText(Path.Combine(folder, "profiles.ini")); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Can't read it: treat as "no signal" rather than as proof the data is wrong.
            return null;
        }

        var copies = new List<CalneToCopy>();
        // ProfilePaths has already dropped duplicate paths.
        foreach (var path in ProfilePaths(ini))
        {
            // Forward slashes from the ini become the platform separator before the path is
            // resolved against the data folder; GetFullPath folds any ".." segments.
            var profile = Path.GetFullPath(Path.Combine(folder, path.Replace('/', Path.DirectorySeparatorChar)));
            // Skips any resolved path that does not start with the data folder's full path, such
            // as one climbing out with ".."; the comparison ignores case.
            if (!profile.StartsWith(Path.GetFullPath(folder), StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // The copy reports the profile's folder name, not its full path.
            var name = Path.GetFileName(profile.TrimEnd(Path.DirectorySeparatorChar));
            CalneToCopy? copy = null;
            // A missing or unreadable extensions.json leaves copy null, so the install-file check
            // below still runs.
            try
            {
                copy = FirefoxCopy(name, File.ReadAllBytes(Path.Combine(profile, "extensions.json")));
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
            }

            // Where the database names no copy, a freshly arrived install file still counts.
            copy ??= FirefoxJustAdded(profile, name, now);
            // There is at most one copy per profile: the database entry if one exists, otherwise
            // the fresh install file.
            if (copy is not null)
            {
                copies.Add(copy);
            }
        }

        // When the ini is readable but no profile holds a copy, the result is empty, not null.
        return copies;
    }

    /// <summary>
    /// A Firefox copy that arrived just now: CalneTo's install file in the profile's extensions folder,
    /// written within <see cref="JustAddedWindow"/>.
    /// </summary>
    private static CalneToCopy? FirefoxJustAdded(string profile, string name, DateTimeOffset now)
    {
        var file = Path.Combine(profile, "extensions", "calneto@calneto.app.xpi");
        // The file must exist and must have been created or written within JustAddedWindow of now.
        if (!File.Exists(file) || !IsFresh(file, now))
        {
            return null;
        }

        // The install file alone tells no version.
        return new CalneToCopy(name, "firefoxAddOns", null, true, false);
    }

    /// <summary>
    /// The profile paths a <c>profiles.ini</c> names - one per section with a relative <c>Path=</c>.
    ///
    /// <para>
    /// Sections marked <c>IsRelative=0</c> are left out; what survives is confined to the data folder by
    /// <see cref="Firefox"/> rather than checked here.
    /// </para>
    /// </summary>
    public static List<string> ProfilePaths(string ini)
    {
        ArgumentNullException.ThrowIfNull(ini);
        var output = new List<string>();
        // These hold the state of the section being read; Flush commits that state and resets it.
        string? path = null;
        bool relative = true;
        void Flush()
        {
            // A section counts only if it has a Path line and no IsRelative=0 line; a path already
            // added is skipped, which keeps first-seen order.
            if (path is not null && relative && !output.Contains(path))
            {
                output.Add(path);
            }

            // Resetting here stops a section without its own Path line from inheriting the
            // previous one.
            path = null;
            relative = true;
        }

        // Splitting on newline and trimming each line also handles CRLF files.
        foreach (var raw in ini.Split('\n'))
        {
            var line = raw.Trim();
            // Any header ends the section before it, whatever its name, so a section with no Path
            // line adds nothing.
            if (line.StartsWith('['))
            {
                Flush();
            }
            else if (line.StartsWith("Path=", StringComparison.Ordinal))
            {
                // Everything after "Path=" is taken as written; a later Path line in the same
                // section replaces an earlier one.
                path = line[5..];
            }
            else if (line == "IsRelative=0")
            {
                // Only this exact line marks a section as absolute; IsRelative=1, or no such line,
                // leaves it relative.
                relative = false;
            }
        }

        // The last section has no header after it, so it is flushed here.
        Flush();
        return output;
    }

    /// <summary>
    /// Returns the CalneTo add-on entry from an extensions.json. It gives null when the file is not a
    /// JSON object with an addons array, or when no entry carries CalneTo's id; only the first
    /// matching entry is used.
    /// </summary>
    public static CalneToCopy? FirefoxCopy(string profile, byte[] extensionsJson)
    {
        using var document = Parse(extensionsJson);
        if (document is null
            || document.RootElement.ValueKind != JsonValueKind.Object
            || !document.RootElement.TryGetProperty("addons", out var addons)
            || addons.ValueKind != JsonValueKind.Array)
        {
            return null;
        }

        foreach (var addon in addons.EnumerateArray())
        {
            if (addon.ValueKind != JsonValueKind.Object
                || !addon.TryGetProperty("id", out var id)
                || id.ValueKind != JsonValueKind.String
                || id.GetString() != "calneto@calneto.app")
            {
                continue;
            }

            // Any one of these four flags set to true marks the add-on as not running; flags that
            // are missing or false leave it enabled.
            var disabled = new[] { "userDisabled", "appDisabled", "softDisabled", "embedderDisabled" }
                .Any(k => addon.TryGetProperty(k, out var flag) && flag.ValueKind == JsonValueKind.True);

            // A missing or non-string version is reported as null.
            string? reported = addon.TryGetProperty("version", out var documentedVersion)
                && documentedVersion.ValueKind == JsonValueKind.String
                    ? documentedVersion.GetString()
                    : null;
            // Firefox entries never report a permissions pause here.
            return new(profile, "firefoxAddOns", reported, !disabled, false);
        }

        return null;
    }

    /// <summary>
    /// Whether <paramref name="version"/> is strictly older than <paramref name="other"/> -
    /// dotted numbers compare component for component.
    /// </summary>
    public static bool IsOlder(string version, string other)
    {
        var mine = VersionParts(version);
        var theirs = VersionParts(other);
        if (mine is null || theirs is null)
        {
            // A version that does not parse is never older.
            return false;
        }

        for (int i = 0, n = Math.Max(mine.Length, theirs.Length); i < n; i++)
        {
            // The shorter version is padded with zeros, so 1.2 and 1.2.0 compare as equal.
            var (a, b) = (i < mine.Length ? mine[i] : 0, i < theirs.Length ? theirs[i] : 0);
            if (a != b)
            {
                // The first part that differs decides: 1.2 against 1.10 compares 2 with 10, so 1.2
                // is older.
                return a < b;
            }
        }

        // Equal versions are not older.
        return false;
    }

    /// <summary>The numbers of a dotted version, or <b>null</b> where a part is not a plain number.</summary>
    internal static int[]? VersionParts(string version)
    {
        var parts = version.Split('.');
        var numbers = new int[parts.Length];
        for (var i = 0; i < parts.Length; i++)
        {
            // NumberStyles.None accepts digits only, so a sign, a space, an empty part (as in 1..2
            // or 1.2.) or a part beyond int range makes the whole version unparseable.
            if (!int.TryParse(parts[i], NumberStyles.None, CultureInfo.InvariantCulture, out numbers[i]))
            {
                return null;
            }
        }

        return numbers.Length != 0 ? numbers : null;
    }

    /// <summary>
    /// CalneTo's Chromium extension ids -> the source <see cref="CalneToCopy.Source"/> names it by.
    /// <see cref="ChromiumJustAdded"/> skips the development id.
    /// </summary>
    internal static IReadOnlyDictionary<string, string> ChromiumSources { get; } = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["gnhpojlfpbcmdeakbncoafkhfkokcjah"] = "chromeWebStore",
        ["olgkfaojefofngmceomgkccnegaligkl"] = "edgeAddOns",
        ["padekmnhighjgohcccnkdecfkgdbkmic"] = "development",
    };

    /// <summary>
    /// Store copies that <i>arrived</i> just now: version folders under a store id the preferences do
    /// not list yet, written within <see cref="JustAddedWindow"/>. One copy per source, with the newest
    /// such version.
    /// </summary>
    public static List<CalneToCopy> ChromiumJustAdded(string profile, string baseFolder, IReadOnlySet<string> listed, DateTimeOffset now)
    {
        var copies = new List<CalneToCopy>();
        foreach (var (id, source) in ChromiumSources)
        {
            // The development id is never scanned, and ids already listed in preferences are left
            // to ChromiumCopies.
            if (source == "development" || listed.Contains(id))
            {
                continue;
            }

            // Looks for version folders under Extensions/<id> inside the profile.
            var folder = Path.Combine(baseFolder, "Extensions", id);
            string[] children;
            try
            {
                children = [.. Directory.EnumerateDirectories(folder).Select(Path.GetFileName).OfType<string>()];
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // No folder for this id, or one that cannot be listed, means no fresh install of
                // it.
                continue;
            }

            var installs = children.Where(name =>
                {
                    // A child counts only if its name holds an underscore, the part before it is a
                    // dotted version whose parts all parse as integers, and the folder is fresh.
                    // 1.4.2_0 qualifies; 1.4b_0 does not.
                    if (!name.Contains('_', StringComparison.Ordinal)
                        || StoreVersion(name) is not { } version
                        || !version.Split('.').All(p => int.TryParse(p, out _)))
                    {
                        return false;
                    }

                    return IsFresh(Path.Combine(folder, name), now);
                })
                .ToList();
            if (installs.Count == 0)
            {
                continue;
            }

            // Keeps the newer of each pair, and the earlier one on a tie: between 1.4.2_0 and
            // 1.10.0_0, the second wins because 4 < 10.
            var newest = installs.Aggregate(
                (a, b) => IsOlder(StoreVersion(a) ?? "0", StoreVersion(b) ?? "0") ? b : a);
            // Reported as running with no permissions pause, because no preferences entry exists
            // yet to say otherwise.
            copies.Add(new(profile, source, StoreVersion(newest), true, false));
        }

        return [.. copies.OrderBy(c => c.Source, StringComparer.Ordinal)];
    }

    /// <summary>Whether <paramref name="path"/> was written within <see cref="JustAddedWindow"/> of now.</summary>
    public static bool IsFresh(string path, DateTimeOffset now)
    {
        try
        {
            // Checks for a folder first and then a file, so the same method serves version folders
            // and the Firefox install file.
            var folder = new DirectoryInfo(path);
            DateTime written;
            if (folder.Exists)
            {
                // Uses the later of the creation and last-write times, so either a recent creation
                // or a recent write makes the item fresh.
                written = folder.LastWriteTimeUtc > folder.CreationTimeUtc ? folder.LastWriteTimeUtc : folder.CreationTimeUtc;
            }
            else if (File.Exists(path))
            {
                var file = new FileInfo(path);
                written = file.LastWriteTimeUtc > file.CreationTimeUtc ? file.LastWriteTimeUtc : file.CreationTimeUtc;
            }
            else
            {
                return false;
            }

            var age = now.UtcDateTime - written;
            // Up to 60 seconds in the future is accepted, and anything JustAddedWindow old or
            // older is rejected. With now at 12:00, a write at 11:51 counts, while writes at 11:50
            // and at 12:02 do not.
            return age >= TimeSpan.FromSeconds(-60) && age < JustAddedWindow;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // A timestamp that cannot be read counts as not fresh.
            return false;
        }
    }

    /// <summary>
    /// Whether a chromium entry runs: not when <c>state</c> is <c>0</c>, nor when <c>disable_reasons</c>
    /// is a non-empty list or a non-zero mask.
    /// </summary>
    public static bool ChromiumEnabled(JsonElement entry)
    {
        // A state of 0 means not running, whatever disable_reasons holds; any other state, or
        // none, falls through.
        if (entry.TryGetProperty("state", out var state)
            && state.ValueKind == JsonValueKind.Number
            && state.TryGetInt64(out var value)
            && value == 0)
        {
            return false;
        }

        if (!entry.TryGetProperty("disable_reasons", out var reasons))
        {
            // With no disable_reasons, the entry counts as enabled.
            return true;
        }

        // A list disables only when it has items, and a number only when it is non-zero; any other
        // shape, such as null or a string, leaves the entry enabled.
        return reasons.ValueKind switch
        {
            JsonValueKind.Array => reasons.GetArrayLength() == 0,
            JsonValueKind.Number => reasons is { } number && number.TryGetInt64(out var flags) && flags == 0,
            _ => true,
        };
    }

    /// <summary>
    /// Whether the entry was disabled because its permissions grew: <see cref="PermissionsIncrease"/>
    /// in <c>disable_reasons</c>, as a list item or as a mask bit.
    /// </summary>
    public static bool ChromiumPausedForPermissions(JsonElement entry) =>
        entry.TryGetProperty("disable_reasons", out var reasons)
        && (reasons.ValueKind switch
        {
            JsonValueKind.Array => reasons.EnumerateArray().Any(r => r.ValueKind == JsonValueKind.Number && r.TryGetInt64(out var v) && v == PermissionsIncrease),
            JsonValueKind.Number => reasons.TryGetInt64(out var flags) && (flags & PermissionsIncrease) != 0,
            _ => false,
        });
}
