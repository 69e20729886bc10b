/*
 * The JSON the service writes for itself: the lists of programs cut, kept as found.json in each
 * category's folder.
 */
using System.Text.Json.Serialization;

namespace CalneTo.Service;

/// <summary>The source-generated JSON for the saved lists of cut programs.</summary>
[JsonSourceGenerationOptions(WriteIndented = true)]
[JsonSerializable(typeof(List<string>))]
internal sealed partial class BrowsersJson : JsonSerializerContext;
