using System.Text.Json.Serialization;

namespace CalneTo.Protection.Usage
{
    /// <summary>
    /// Provides source-generated JSON metadata for <see cref="UsageBook.Saved"/> and the types it contains.
    /// </summary>
    [JsonSourceGenerationOptions(DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
    [JsonSerializable(typeof(UsageBook.Saved))]
    internal sealed partial class UsageJson : JsonSerializerContext
    {
    }
}
