using System.Text.Json;
using System.Text.Json.Serialization;
using CalneTo.Core.Ipc;

namespace CalneTo.Core.Ipc;

/// JSON contract types used across the unlock-app IPC boundary.
///
/// <see cref="DeviceAnswer"/> is the response that carries a device id.
[JsonSerializable(typeof(DeviceAnswer))]
[JsonSourceGenerationOptions(DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
public sealed partial class UnlockIpcJson : JsonSerializerContext { }
