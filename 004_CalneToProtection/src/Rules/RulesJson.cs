/*
 * The source-generated JSON context for the rules download: the manifest the mirror serves and
 * the download state kept beside the bundle.
 */
using System.Text.Json.Serialization;

namespace CalneTo.Protection.Rules;

/// <summary>Serializer metadata for <see cref="RulesManifest"/> and <see cref="RulesDownloadState"/>.</summary>
[JsonSerializable(typeof(RulesManifest))]
[JsonSerializable(typeof(RulesDownloadState))]
internal sealed partial class RulesJson : JsonSerializerContext;
