/*
 * Reads the embedded seed JSON and decodes it through the same parse-then-read path as fetched
 * content. A missing resource and a bad payload both end in null.
 */
namespace CalneTo.Core.Learn;

// The Learn tab's compiled-in content — the fallback shown when nothing fresher
// has been fetched.

public static class LearnSeed
{
    // Embedded resource name; the assembly's default namespace is `CalneTo`, so
    // MSBuild derives exactly this logical name for the Resources/ file.
    public const string ResourceName = "CalneTo.learn_seed.json";

    // The stored payload's exact bytes.
    public static byte[]? Bytes()
    {
        using var stream = typeof(LearnSeed).Assembly.GetManifestResourceStream(ResourceName);
        // GetManifestResourceStream returns null when no resource has this name.
        if (stream == null) return null;
        using var ms = new MemoryStream();
        stream.CopyTo(ms);
        return ms.ToArray();
    }

    /// <summary>The compiled-in content, or null if it never made the payload.</summary>
    public static LearnContent? Load()
    {
        var bytes = Bytes();
        return bytes == null ? null : Decode(bytes);
    }

    public static LearnContent? Decode(ReadOnlySpan<byte> data)
    {
        var json = LearnJson.Parse(data);
        // Try wraps the whole read, so a wrong-typed field anywhere, including a non-object root,
        // yields null instead of an exception.
        return json == null ? null : LearnJson.Try(() => LearnContent.From(LearnJson.Object(json)));
    }

    public static LearnContent? Decode(string text) => Decode(System.Text.Encoding.UTF8.GetBytes(text));
}
