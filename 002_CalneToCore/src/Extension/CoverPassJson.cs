/*
 * The source-generated CoverPassJson context for the cover-pass records (CoverPassFile and
 * PassGrant in Claim.cs, PassAsk and PassAnswer in PassAsk.cs, DoorFrontView.cs). It
 * serializes them as compact, unindented JSON, reaching PassGrant through CoverPassFile's list,
 * and leaves out any property whose value is null.
 */
using System.Text.Json.Serialization;

namespace CalneTo.Core.Extension;

[JsonSerializable(typeof(CoverPassFile))]
[JsonSerializable(typeof(PassAsk))]
[JsonSerializable(typeof(PassAnswer))]
[JsonSerializable(typeof(DoorFrontView))]
[JsonSourceGenerationOptions(
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    WriteIndented = false)]
public sealed partial class CoverPassJson : JsonSerializerContext;
