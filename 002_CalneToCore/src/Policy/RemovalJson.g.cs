#nullable disable annotations

#pragma warning disable CS0162 // Unreachable code
#pragma warning disable CS0219 // Variable assigned but never used
#pragma warning disable CS8604 // Possible null reference argument.
#pragma warning disable CS8632 // Annotation for nullable reference types should only be used in code within a '#nullable' annotations context.

namespace CalneTo.Core.Policy
{
    using global::System;
    using global::System.Collections.Generic;
    using global::System.IO;
    using global::System.Text.Encodings.Web;
    using global::System.Text.Json;
    using global::System.Text.Json.Serialization;
    using global::System.Text.Json.Serialization.Metadata;

    internal sealed partial class RemovalJson : JsonSerializerContext, IJsonTypeInfoResolver
    {
        private static JsonPropertyInfo[] SleepPropInit(JsonSerializerOptions options)
        {
            JsonPropertyInfo[] properties = new JsonPropertyInfo[6];

            var info0 = new JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(CalneTo.Core.Policy.Sleep),
                Converter = null,
                Getter = static obj => ((CalneTo.Core.Policy.Sleep)obj).On,
                Setter = static (obj, value) => ((CalneTo.Core.Policy.Sleep)obj).On = value,
                IgnoreCondition = default(global::System.Text.Json.Serialization.JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "On",
                JsonPropertyName = "on",
                AttributeProviderFactory = static () => typeof(CalneTo.Core.Policy.Sleep).GetProperty("On", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(bool), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[0] = JsonMetadataServices.CreatePropertyInfo(options, info0);

            var info1 = new JsonPropertyInfoValues<CalneTo.Core.Policy.DailyWindow>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(CalneTo.Core.Policy.Sleep),
                Converter = null,
                Getter = null,
                Setter = null,
                IgnoreCondition = JsonIgnoreCondition.Always,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "Window",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(CalneTo.Core.Policy.Sleep).GetProperty("Window", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(CalneTo.Core.Policy.DailyWindow), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[1] = JsonMetadataServices.CreatePropertyInfo(options, info1);

            var info2 = new JsonPropertyInfoValues<CalneTo.Core.Policy.DailyWindow?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(CalneTo.Core.Policy.Sleep),
                Converter = null,
                Getter = static obj => ((CalneTo.Core.Policy.Sleep)obj).WindowOnWire,
                Setter = static (obj, value) => ((CalneTo.Core.Policy.Sleep)obj).WindowOnWire = value,
                IgnoreCondition = default(global::System.Text.Json.Serialization.JsonIgnoreCondition?),
                HasJsonInclude = true,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "WindowOnWire",
                JsonPropertyName = "window",
                AttributeProviderFactory = static () => typeof(CalneTo.Core.Policy.Sleep).GetProperty("WindowOnWire", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(CalneTo.Core.Policy.DailyWindow?), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[2] = JsonMetadataServices.CreatePropertyInfo(options, info2);

            var info3 = new JsonPropertyInfoValues<global::System.Collections.Generic.List<string>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(CalneTo.Core.Policy.Sleep),
                Converter = null,
                Getter = static obj => ((CalneTo.Core.Policy.Sleep)obj).AllowApps,
                Setter = static (obj, value) => ((CalneTo.Core.Policy.Sleep)obj).AllowApps = value,
                IgnoreCondition = default(global::System.Text.Json.Serialization.JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "AllowApps",
                JsonPropertyName = "allowApps",
                AttributeProviderFactory = static () => typeof(CalneTo.Core.Policy.Sleep).GetProperty("AllowApps", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(global::System.Collections.Generic.List<string>), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[3] = JsonMetadataServices.CreatePropertyInfo(options, info3);
            properties[3].IsGetNullable = false;

            var info4 = new JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(CalneTo.Core.Policy.Sleep),
                Converter = null,
                Getter = static obj => ((CalneTo.Core.Policy.Sleep)obj).Locked,
                Setter = static (obj, value) => ((CalneTo.Core.Policy.Sleep)obj).Locked = value,
                IgnoreCondition = default(global::System.Text.Json.Serialization.JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "Locked",
                JsonPropertyName = "locked",
                AttributeProviderFactory = static () => typeof(CalneTo.Core.Policy.Sleep).GetProperty("Locked", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(bool), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[4] = JsonMetadataServices.CreatePropertyInfo(options, info4);

            var info5 = new JsonPropertyInfoValues<global::System.DateTimeOffset?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(CalneTo.Core.Policy.Sleep),
                Converter = null,
                Getter = static obj => ((CalneTo.Core.Policy.Sleep)obj).LockedUntil,
                Setter = static (obj, value) => ((CalneTo.Core.Policy.Sleep)obj).LockedUntil = value,
                IgnoreCondition = default(global::System.Text.Json.Serialization.JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "LockedUntil",
                JsonPropertyName = "lockedUntil",
                AttributeProviderFactory = static () => typeof(CalneTo.Core.Policy.Sleep).GetProperty("LockedUntil", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(global::System.DateTimeOffset?), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[5] = JsonMetadataServices.CreatePropertyInfo(options, info5);

            return properties;
        }

        private void SleepSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, CalneTo.Core.Policy.Sleep value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WriteBoolean(PropName_on, value.On);
            CalneTo.Core.Policy.DailyWindow? __value_WindowOnWire = value.WindowOnWire;
            if (__value_WindowOnWire.HasValue)
            {
                writer.WritePropertyName(PropName_window);
                global::System.Text.Json.JsonSerializer.Serialize(writer, __value_WindowOnWire, NullableDailyWindow);
            }
            global::System.Collections.Generic.List<string> __value_AllowApps = value.AllowApps;
            if (__value_AllowApps != null)
            {
                writer.WritePropertyName(PropName_allowApps);
                ListStringSerializeHandler(writer, __value_AllowApps);
            }
            writer.WriteBoolean(PropName_locked, value.Locked);
            global::System.DateTimeOffset? __value_LockedUntil = value.LockedUntil;
            if (__value_LockedUntil.HasValue)
            {
                writer.WritePropertyName(PropName_lockedUntil);
                global::System.Text.Json.JsonSerializer.Serialize(writer, __value_LockedUntil, NullableDateTimeOffset);
            }
            writer.WriteEndObject();
        }

        public JsonTypeInfo<CalneTo.Core.Policy.Video> Video => _Video ??= (JsonTypeInfo<CalneTo.Core.Policy.Video>)Options.GetTypeInfo(typeof(CalneTo.Core.Policy.Video));

        private JsonTypeInfo<CalneTo.Core.Policy.Video> Create_Video(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<CalneTo.Core.Policy.Video>(options, out JsonTypeInfo<CalneTo.Core.Policy.Video> jsonTypeInfo))
            {
                JsonObjectInfoValues<CalneTo.Core.Policy.Video> objectInfo = new JsonObjectInfoValues<CalneTo.Core.Policy.Video>
                {
                    ObjectCreator = static () => new CalneTo.Core.Policy.Video(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => RemovalJson.VideoPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(CalneTo.Core.Policy.Video).GetConstructor(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, global::System.Array.Empty<global::System.Type>(), null),
                    SerializeHandler = VideoSerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<CalneTo.Core.Policy.Video>(options, objectInfo);
                jsonTypeInfo.NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?);
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private static JsonPropertyInfo[] VideoPropInit(JsonSerializerOptions options)
        {
            JsonPropertyInfo[] properties = new JsonPropertyInfo[4];

            var info0 = new JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(CalneTo.Core.Policy.Video),
                Converter = null,
                Getter = static obj => ((CalneTo.Core.Policy.Video)obj).YoutubeShorts,
                Setter = static (obj, value) => ((CalneTo.Core.Policy.Video)obj).YoutubeShorts = value,
                IgnoreCondition = default(global::System.Text.Json.Serialization.JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "YoutubeShorts",
                JsonPropertyName = "youtubeShorts",
                AttributeProviderFactory = static () => typeof(CalneTo.Core.Policy.Video).GetProperty("YoutubeShorts", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(bool), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[0] = JsonMetadataServices.CreatePropertyInfo(options, info0);

            var info1 = new JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(CalneTo.Core.Policy.Video),
                Converter = null,
                Getter = static obj => ((CalneTo.Core.Policy.Video)obj).InstagramReels,
                Setter = static (obj, value) => ((CalneTo.Core.Policy.Video)obj).InstagramReels = value,
                IgnoreCondition = default(global::System.Text.Json.Serialization.JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "InstagramReels",
                JsonPropertyName = "instagramReels",
                AttributeProviderFactory = static () => typeof(CalneTo.Core.Policy.Video).GetProperty("InstagramReels", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(bool), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[1] = JsonMetadataServices.CreatePropertyInfo(options, info1);

            var info2 = new JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(CalneTo.Core.Policy.Video),
                Converter = null,
                Getter = static obj => ((CalneTo.Core.Policy.Video)obj).Tiktok,
                Setter = static (obj, value) => ((CalneTo.Core.Policy.Video)obj).Tiktok = value,
                IgnoreCondition = default(global::System.Text.Json.Serialization.JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "Tiktok",
                JsonPropertyName = "tiktok",
                AttributeProviderFactory = static () => typeof(CalneTo.Core.Policy.Video).GetProperty("Tiktok", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(bool), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[2] = JsonMetadataServices.CreatePropertyInfo(options, info2);

            var info3 = new JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(CalneTo.Core.Policy.Video),
                Converter = null,
                Getter = null,
                Setter = null,
                IgnoreCondition = JsonIgnoreCondition.Always,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "AnyOn",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(CalneTo.Core.Policy.Video).GetProperty("AnyOn", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(bool), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[3] = JsonMetadataServices.CreatePropertyInfo(options, info3);

            return properties;
        }

        private void VideoSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, CalneTo.Core.Policy.Video value)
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

        public JsonTypeInfo<CalneTo.Core.Policy.Workarounds> Workarounds => _Workarounds ??= (JsonTypeInfo<CalneTo.Core.Policy.Workarounds>)Options.GetTypeInfo(typeof(CalneTo.Core.Policy.Workarounds));

        private JsonTypeInfo<CalneTo.Core.Policy.Workarounds> Create_Workarounds(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<CalneTo.Core.Policy.Workarounds>(options, out JsonTypeInfo<CalneTo.Core.Policy.Workarounds> jsonTypeInfo))
            {
                JsonObjectInfoValues<CalneTo.Core.Policy.Workarounds> objectInfo = new JsonObjectInfoValues<CalneTo.Core.Policy.Workarounds>
                {
                    ObjectCreator = static () => new CalneTo.Core.Policy.Workarounds(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => RemovalJson.WorkaroundsPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(CalneTo.Core.Policy.Workarounds).GetConstructor(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, global::System.Array.Empty<global::System.Type>(), null),
                    SerializeHandler = WorkaroundsSerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<CalneTo.Core.Policy.Workarounds>(options, objectInfo);
                jsonTypeInfo.NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?);
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
#pragma warning restore CS8632 // Annotation for nullable reference types should only be used in code within a '#nullable' annotations context.
#pragma warning restore CS8604 // Possible null reference argument.
#pragma warning restore CS0219 // Variable assigned but never used
#pragma warning restore CS0162 // Unreachable code
#nullable restore
