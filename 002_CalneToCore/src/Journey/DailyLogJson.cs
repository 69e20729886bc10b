/*
 * The journal's JSON context: DailyLogJson is a source-generated serializer context for DailyLog
 * (DailyLog.cs; the day records are in CheckInAnswer.cs) that writes enums as strings and omits
 * null properties, so days without a check-in or slip stay small.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CalneTo.Core.Journey;

[JsonSourceGenerationOptions(
    UseStringEnumConverter = true,
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
[JsonSerializable(typeof(DailyLog))]
internal sealed partial class DailyLogJson : JsonSerializerContext;
