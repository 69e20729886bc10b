/*
 * Builds the native-messaging manifest text a browser reads to find the helper, lists the registry
 * keys that point browsers at those manifests and which browsers each key reaches, and judges
 * whether a manifest on disk names the expected helper. Manifest only produces a string for some
 * writer to save, and IsShadow reads nothing itself except through the readFile function it is
 * given, so neither touches the registry. Shadows picks browsers by a substring of the key path,
 * and any key that is neither Chrome's nor Edge's falls to the Firefox family.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace CalneTo.Core.Extension;

/// <summary>
/// What registering the Windows native host names each browser (the keys) and the files inside it (the values), and
/// the pure reads and writes of that: the whole manifest, and who its key points at.
/// </summary>
/// <remarks>Two sides, and they must say the same. The manifest names the host — <c>allowed_origins</c> for
/// Chromium, <c>allowed_extensions</c> for Firefox — and the key holds the manifest's own path. Neither side
/// reads the other: each builds or takes a string.</remarks>
public static class NativeHostRegistration
{
    /// <summary>The folder the manifests and the host sit in, under <c>%LOCALAPPDATA%</c>.</summary>
    public const string Folder = "Browsers";

    /// <summary>The host's file name, beside its manifests.</summary>
    public const string HostFile = "calneto-nmh.exe";

    /// <summary>The manifest a Chromium browser reads, and its file name.</summary>
    public const string ChromiumManifest = "in.brideza.calneto.chromium.json";

    /// <summary>The manifest Firefox reads, and its file name.</summary>
    public const string FirefoxManifest = "in.brideza.calneto.firefox.json";

    /// <summary>What the host says it is, in <c>about:webextensions</c>.</summary>
    public const string Description = "CalneTo for Windows";

    /// <summary>
    /// Every key registration may write, HKLM then HKCU (§47.8) — the whole list, for the reader; a write names one
    /// arch view (§47.12). Chrome's key is the folder every Chromium browser reads (Brave, Vivaldi); Edge keeps its
    /// own; Mozilla's is Gecko's (Zen too).
    /// </summary>
    public static IReadOnlyList<(string Key, string Manifest)> Keys { get; } =
    [
        ("SOFTWARE\\Google\\Chrome\\NativeMessagingHosts\\in.brideza.calneto", ChromiumManifest),
        ("SOFTWARE\\Microsoft\\Edge\\NativeMessagingHosts\\in.brideza.calneto", ChromiumManifest),
        ("SOFTWARE\\Mozilla\\NativeMessagingHosts\\in.brideza.calneto", FirefoxManifest),
    ];

    /// <summary>The key paths of <see cref="Keys"/>, in the same order — what HKCU-only removes (§47.9).</summary>
    public static IReadOnlyList<string> UserKeys { get; } = [.. Keys.Select(k => k.Key)];

    /// <summary>
    /// The browsers one key's manifest would reach (§47.10): Chrome's key carries Brave too, Edge stands alone, the
    /// Gecko family rides Firefox.
    /// </summary>
    public static IReadOnlyList<LockedBrowser> Shadows(string key) =>
        key.Contains(@"\Google\Chrome\", StringComparison.OrdinalIgnoreCase)
            ? [LockedBrowser.Chrome, LockedBrowser.Brave]
            : key.Contains(@"\Microsoft\Edge\", StringComparison.OrdinalIgnoreCase)
                ? [LockedBrowser.Edge]
                : [LockedBrowser.Firefox];

    /// <summary>
    /// The manifest the host registers (spec §47.5) — one set of strings, so the installer and the app cannot drift.
    /// Chromium names the extension's ids (§47.11) by origin; Firefox names its one id. No comment keys: JSON has
    /// none, and the installer says where the host came from.
    /// </summary>
    public static string Manifest(bool firefox, string path = HostFile, bool includeDevelopment = false)
    {
        // JsonObject keeps insertion order, so the serialized keys always come out as the
        // allow-list first, then description, name, path and type.
        var object_ = new JsonObject();
        if (firefox)
            object_["allowed_extensions"] = new JsonArray((JsonNode)"calneto@calneto.app");
        else
            object_["allowed_origins"] = new JsonArray([.. CalneToExtension.ChromiumIds(includeDevelopment)
                .Select(id => (JsonNode)$"chrome-extension://{id}/")]);
        object_["description"] = Description;
        object_["name"] = "in.brideza.calneto";
        // The default is the bare host file name, a relative path resolved against the manifest's
        // own folder, which is the same rule IsShadow uses when it checks a manifest.
        object_["path"] = path;
        object_["type"] = "stdio";
        // Indentation, a fixed "\n" line break and a trailing newline make the output text
        // identical on every run for the same arguments.
        return object_.ToJsonString(new JsonSerializerOptions { WriteIndented = true, NewLine = "\n" }) + "\n";
    }

    /// <summary>
    /// True when the manifest at <paramref name="manifestPath"/> does not point at <paramref name="hostPath"/> — an
    /// absolute path is compared as is, a relative one against the manifest's own folder; a missing file, or one
    /// with no host to judge, is a shadow too.
    /// </summary>
    public static bool IsShadow(string manifestPath, Func<string, string?> readFile, string hostPath)
    {
        // A null readFile is a caller error and throws, unlike every other bad input here, which
        // answers true.
        ArgumentNullException.ThrowIfNull(readFile);
        if (string.IsNullOrWhiteSpace(manifestPath)) return true;                 // no manifest, so nothing points at the host
        var text = readFile(manifestPath);
        if (text is null) return true;                                            // the key outlived its file
        try
        {
            // A top-level array or scalar, or a path that is missing, null, a number or an object,
            // all end here as shadows.
            if (JsonNode.Parse(text) is not JsonObject document
                || document["path"]?.GetValueKind() != JsonValueKind.String) return true; // no host to judge
            var said = document["path"]!.GetValue<string>();
            // GetDirectoryName gives null for a root or bare name; with "" the Combine leaves the
            // relative path alone, and GetFullPath then resolves it against the process's current
            // directory.
            var folder = Path.GetDirectoryName(manifestPath) ?? "";
            // Both sides go through GetFullPath, so dot segments and separators are normalized
            // before an ordinal case-insensitive compare; a manifest at C:\A\Browsers\x.json
            // saying "calneto-nmh.exe" resolves to C:\A\Browsers\calneto-nmh.exe, which equals
            // c:\a\browsers\CALNETO-NMH.EXE, so it is no shadow.
            return !string.Equals(Path.GetFullPath(Path.IsPathRooted(said) ? said : Path.Combine(folder, said)),
                                  Path.GetFullPath(hostPath), StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (ex is JsonException or ArgumentException or NotSupportedException)
        {
            // Malformed JSON, or a path that GetFullPath rejects, is reported as a shadow instead
            // of escaping to the caller.
            return true;                                                          // not a manifest at all
        }
    }
}
