using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using CalneTo.Core.Policy;

namespace CalneTo.Protection.Policy
{
    [JsonSerializable(typeof(PolicyProposal))]
    [JsonSerializable(typeof(PolicyDecision))]
    [JsonSerializable(typeof(PolicyAuthority.StoredDevice))]
    [JsonSerializable(typeof(PolicyAuthority.LockUnknownMarker))]
    [JsonSerializable(typeof(RemovalGateAnswer))]
    [JsonSourceGenerationOptions(
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = new[] { typeof(EpochMillisecondsJsonConverter), typeof(BoolOrNullJsonConverter) }
    )]
    [GeneratedCode("System.Text.Json.SourceGeneration", "10.0.15.3008")]
    public sealed partial class AuthorityJson
        : JsonSerializerContext,
            IJsonTypeInfoResolver
    {
        private JsonTypeInfo<Sleep> Create_Sleep(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<Sleep>(options, out JsonTypeInfo<Sleep>? jsonTypeInfo))
            {
                JsonObjectInfoValues<Sleep> objectInfo =
                    new JsonObjectInfoValues<Sleep>
                    {
                        ObjectCreator = () => new Sleep(),
                        ObjectWithParameterizedConstructorCreator = null,
                        PropertyMetadataInitializer = _ => SleepPropInit(options),
                        ConstructorParameterMetadataInitializer = null,
                        ConstructorAttributeProviderFactory = () => typeof(Sleep).GetConstructor(
                            BindingFlags.Instance
                            | BindingFlags.Public
                            | BindingFlags.NonPublic,
                            binder: null,
                            Array.Empty<Type>(),
                            modifiers: null),
                        SerializeHandler = SleepSerializeHandler
                    };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<Sleep>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private static JsonPropertyInfo[] SleepPropInit(JsonSerializerOptions options)
        {
            JsonPropertyInfo[] properties = new JsonPropertyInfo[6];

            // Type: bool
            JsonPropertyInfoValues<bool> info0 = new JsonPropertyInfoValues<bool>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(Sleep),
                Converter = null,
                Getter = static obj => ((Sleep)obj).On,
                Setter = static (obj, value) => ((Sleep)obj).On = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "On",
                JsonPropertyName = "on",
                AttributeProviderFactory = static () => typeof(Sleep).GetProperty(
                    "On",
                    BindingFlags.Instance
                    | BindingFlags.Public
                    | BindingFlags.NonPublic,
                    binder: null,
                    typeof(bool),
                    Array.Empty<Type>(),
                    modifiers: null)
            };
            properties[0] = JsonMetadataServices.CreatePropertyInfo<bool>(options, info0);

            // Type: CalneTo.Core.Policy.DailyWindow
            JsonPropertyInfoValues<DailyWindow> info1 =
                new JsonPropertyInfoValues<CalneTo.Core.Policy.DailyWindow>
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(Sleep),
                    Converter = null,
                    Getter = null,
                    Setter = null,
                    IgnoreCondition = JsonIgnoreCondition.Always,
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = null,
                    PropertyName = "Window",
                    JsonPropertyName = null,
                    AttributeProviderFactory = static () => typeof(Sleep).GetProperty(
                        "Window",
                        BindingFlags.Instance
                        | BindingFlags.Public
                        | BindingFlags.NonPublic,
                        binder: null,
                        typeof(DailyWindow),
                        Array.Empty<Type>(),
                        modifiers: null)
                };
            properties[1] = JsonMetadataServices.CreatePropertyInfo(options, info1);

            // Type: CalneTo.Core.Policy.DailyWindow?
            JsonPropertyInfoValues<DailyWindow?> info2 =
                new JsonPropertyInfoValues<CalneTo.Core.Policy.DailyWindow?>
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(Sleep),
                    Converter = null,
                    Getter = static obj => ((Sleep)obj).WindowOnWire,
                    Setter = static (obj, value) => ((Sleep)obj).WindowOnWire = value,
                    IgnoreCondition = null,
                    HasJsonInclude = true,
                    IsExtensionData = false,
                    NumberHandling = null,
                    PropertyName = "WindowOnWire",
                    JsonPropertyName = "window",
                    AttributeProviderFactory = static () => typeof(Sleep).GetProperty(
                        "WindowOnWire",
                        BindingFlags.Instance
                        | BindingFlags.Public
                        | BindingFlags.NonPublic,
                        binder: null,
                        typeof(DailyWindow?),
                        Array.Empty<Type>(),
                        modifiers: null)
                };
            properties[2] = JsonMetadataServices.CreatePropertyInfo(options, info2);

            // Type: System.Collections.Generic.List<string>
            JsonPropertyInfoValues<List<string>> info3 =
                new JsonPropertyInfoValues<System.Collections.Generic.List<string>>
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(Sleep),
                    Converter = null,
                    Getter = static obj => ((Sleep)obj).AllowApps,
                    Setter = static (obj, value) => ((Sleep)obj).AllowApps = value,
                    IgnoreCondition = null,
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = null,
                    PropertyName = "AllowApps",
                    JsonPropertyName = "allowApps",
                    AttributeProviderFactory = static () => typeof(Sleep).GetProperty(
                        "AllowApps",
                        BindingFlags.Instance
                        | BindingFlags.Public
                        | BindingFlags.NonPublic,
                        binder: null,
                        typeof(List<string>),
                        Array.Empty<Type>(),
                        modifiers: null)
                };
            properties[3] = JsonMetadataServices.CreatePropertyInfo(options, info3);
            properties[3].IsGetNullable = false;
            properties[3].IsSetNullable = false;

            // Type: bool
            JsonPropertyInfoValues<bool> info4 = new JsonPropertyInfoValues<bool>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(Sleep),
                Converter = null,
                Getter = static obj => ((Sleep)obj).Locked,
                Setter = static (obj, value) => ((Sleep)obj).Locked = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Locked",
                JsonPropertyName = "locked",
                AttributeProviderFactory = static () => typeof(Sleep).GetProperty(
                    "Locked",
                    BindingFlags.Instance
                    | BindingFlags.Public
                    | BindingFlags.NonPublic,
                    binder: null,
                    typeof(bool),
                    Array.Empty<Type>(),
                    modifiers: null)
            };
            properties[4] = JsonMetadataServices.CreatePropertyInfo<bool>(options, info4);

            // Type: System.DateTimeOffset?
            JsonPropertyInfoValues<DateTimeOffset?> info5 =
                new JsonPropertyInfoValues<System.DateTimeOffset?>
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(Sleep),
                    Converter = null,
                    Getter = static obj => ((Sleep)obj).LockedUntil,
                    Setter = static (obj, value) => ((Sleep)obj).LockedUntil = value,
                    IgnoreCondition = null,
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = null,
                    PropertyName = "LockedUntil",
                    JsonPropertyName = "lockedUntil",
                    AttributeProviderFactory = static () => typeof(Sleep).GetProperty(
                        "LockedUntil",
                        BindingFlags.Instance
                        | BindingFlags.Public
                        | BindingFlags.NonPublic,
                        binder: null,
                        typeof(DateTimeOffset?),
                        Array.Empty<Type>(),
                        modifiers: null)
                };
            properties[5] = JsonMetadataServices.CreatePropertyInfo(options, info5);

            return properties;
        }

        private void SleepSerializeHandler(Utf8JsonWriter writer, Sleep? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            writer.WriteBoolean(PropName_on, value.On);

            if (value.WindowOnWire is DailyWindow __value_WindowOnWire)
            {
                writer.WritePropertyName(PropName_window);
                JsonSerializer.Serialize(writer, __value_WindowOnWire, NullableDailyWindow);
            }

            if (value.AllowApps is System.Collections.Generic.List<string> __value_AllowApps)
            {
                writer.WritePropertyName(PropName_allowApps);
                ListStringSerializeHandler(writer, __value_AllowApps);
            }

            writer.WriteBoolean(PropName_locked, value.Locked);

            if (value.LockedUntil is DateTimeOffset __value_LockedUntil)
            {
                writer.WritePropertyName(PropName_lockedUntil);
                JsonSerializer.Serialize(writer, __value_LockedUntil, NullableDateTimeOffset);
            }

            writer.WriteEndObject();
        }

        private JsonTypeInfo<Video> Create_Video(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<Video>(options, out JsonTypeInfo<Video>? jsonTypeInfo))
            {
                JsonObjectInfoValues<Video> objectInfo =
                    new JsonObjectInfoValues<Video>
                    {
                        ObjectCreator = () => new Video(),
                        ObjectWithParameterizedConstructorCreator = null,
                        PropertyMetadataInitializer = _ => VideoPropInit(options),
                        ConstructorParameterMetadataInitializer = null,
                        ConstructorAttributeProviderFactory = () => typeof(Video).GetConstructor(
                            BindingFlags.Instance
                            | BindingFlags.Public
                            | BindingFlags.NonPublic,
                            binder: null,
                            Array.Empty<Type>(),
                            modifiers: null),
                        SerializeHandler = VideoSerializeHandler
                    };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<Video>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private static JsonPropertyInfo[] VideoPropInit(JsonSerializerOptions options)
        {
            JsonPropertyInfo[] properties = new JsonPropertyInfo[4];

            // Type: bool
            JsonPropertyInfoValues<bool> info0 = new JsonPropertyInfoValues<bool>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(Video),
                Converter = null,
                Getter = static obj => ((Video)obj).YoutubeShorts,
                Setter = static (obj, value) => ((Video)obj).YoutubeShorts = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "YoutubeShorts",
                JsonPropertyName = "youtubeShorts",
                AttributeProviderFactory = static () => typeof(Video).GetProperty(
                    "YoutubeShorts",
                    BindingFlags.Instance
                    | BindingFlags.Public
                    | BindingFlags.NonPublic,
                    binder: null,
                    typeof(bool),
                    Array.Empty<Type>(),
                    modifiers: null)
            };
            properties[0] = JsonMetadataServices.CreatePropertyInfo<bool>(options, info0);

            // Type: bool
            JsonPropertyInfoValues<bool> info1 = new JsonPropertyInfoValues<bool>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(Video),
                Converter = null,
                Getter = static obj => ((Video)obj).InstagramReels,
                Setter = static (obj, value) => ((Video)obj).InstagramReels = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "InstagramReels",
                JsonPropertyName = "instagramReels",
                AttributeProviderFactory = static () => typeof(Video).GetProperty(
                    "InstagramReels",
                    BindingFlags.Instance
                    | BindingFlags.Public
                    | BindingFlags.NonPublic,
                    binder: null,
                    typeof(bool),
                    Array.Empty<Type>(),
                    modifiers: null)
            };
            properties[1] = JsonMetadataServices.CreatePropertyInfo<bool>(options, info1);

            // Type: bool
            JsonPropertyInfoValues<bool> info2 = new JsonPropertyInfoValues<bool>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(Video),
                Converter = null,
                Getter = static obj => ((Video)obj).Tiktok,
                Setter = static (obj, value) => ((Video)obj).Tiktok = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Tiktok",
                JsonPropertyName = "tiktok",
                AttributeProviderFactory = static () => typeof(Video).GetProperty(
                    "Tiktok",
                    BindingFlags.Instance
                    | BindingFlags.Public
                    | BindingFlags.NonPublic,
                    binder: null,
                    typeof(bool),
                    Array.Empty<Type>(),
                    modifiers: null)
            };
            properties[2] = JsonMetadataServices.CreatePropertyInfo<bool>(options, info2);

            // Type: bool
            JsonPropertyInfoValues<bool> info3 = new JsonPropertyInfoValues<bool>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(Video),
                Converter = null,
                Getter = null,
                Setter = null,
                IgnoreCondition = JsonIgnoreCondition.Always,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "AnyOn",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(Video).GetProperty(
                    "AnyOn",
                    BindingFlags.Instance
                    | BindingFlags.Public
                    | BindingFlags.NonPublic,
                    binder: null,
                    typeof(bool),
                    Array.Empty<Type>(),
                    modifiers: null)
            };
            properties[3] = JsonMetadataServices.CreatePropertyInfo<bool>(options, info3);

            return properties;
        }

        private void VideoSerializeHandler(Utf8JsonWriter writer, Video? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            writer.WriteBoolean(PropName_youtubeShorts, value.YoutubeShorts);

            writer.WriteBoolean(PropName_instagramReels, value.InstagramReels);

            writer.WriteBoolean(PropName_tiktok, value.Tiktok);

            writer.WriteEndObject();
        }

        private JsonTypeInfo<Workarounds> Create_Workarounds(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<Workarounds>(
                options,
                out JsonTypeInfo<Workarounds>? jsonTypeInfo
            ))
            {
                JsonObjectInfoValues<Workarounds> objectInfo =
                    new JsonObjectInfoValues<Workarounds>
                    {
                        ObjectCreator = () => new Workarounds(),
                        ObjectWithParameterizedConstructorCreator = null,
                        PropertyMetadataInitializer = _ => WorkaroundsPropInit(options),
                        ConstructorParameterMetadataInitializer = null,
                        ConstructorAttributeProviderFactory = () => typeof(Workarounds).GetConstructor(
                            BindingFlags.Instance
                            | BindingFlags.Public
                            | BindingFlags.NonPublic,
                            binder: null,
                            Array.Empty<Type>(),
                            modifiers: null),
                        SerializeHandler = WorkaroundsSerializeHandler
                    };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<Workarounds>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
