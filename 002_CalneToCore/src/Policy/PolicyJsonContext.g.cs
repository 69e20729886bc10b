#pragma warning disable CS8632

#pragma warning disable CS8618 // Non-nullable field is uninitialized.

#pragma warning disable CS8601 // Possible null reference assignment.

namespace CalneTo.Core.Policy 
{
    using System;
    using System.Reflection;
    using System.Text.Json;
    using System.Text.Json.Serialization;
    using System.Text.Json.Serialization.Converters;
    using System.Text.Json.Serialization.Metadata;

    public sealed partial class PolicyJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::CalneTo.Core.Policy.AutoPanic> Create_AutoPanic(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::CalneTo.Core.Policy.AutoPanic>(options, out JsonTypeInfo<global::CalneTo.Core.Policy.AutoPanic> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::CalneTo.Core.Policy.AutoPanic> objectInfo = new()
                {
                    ObjectCreator = () => new global::CalneTo.Core.Policy.AutoPanic(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => AutoPanicPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = () => typeof(global::CalneTo.Core.Policy.AutoPanic).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, global::System.Array.Empty<global::System.Type>(), modifiers: null),
                    SerializeHandler = AutoPanicSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] AutoPanicPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[5];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CalneTo.Core.Policy.AutoPanic),
                Converter = null,
                Getter = static obj => ((global::CalneTo.Core.Policy.AutoPanic)obj).On,
                Setter = static (obj, value) => ((global::CalneTo.Core.Policy.AutoPanic)obj).On = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "On",
                JsonPropertyName = "on",
                AttributeProviderFactory = static () => typeof(global::CalneTo.Core.Policy.AutoPanic).GetProperty("On", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, typeof(bool), global::System.Array.Empty<global::System.Type>(), modifiers: null)
            };
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);

            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CalneTo.Core.Policy.AutoPanic),
                Converter = null,
                Getter = null,
                Setter = null,
                IgnoreCondition = global::System.Text.Json.Serialization.JsonIgnoreCondition.Always,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Threshold",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::CalneTo.Core.Policy.AutoPanic).GetProperty("Threshold", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, typeof(int), global::System.Array.Empty<global::System.Type>(), modifiers: null)
            };
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info1);

            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Nullable<int>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CalneTo.Core.Policy.AutoPanic),
                Converter = null,
                Getter = static obj => ((global::CalneTo.Core.Policy.AutoPanic)obj).ThresholdOnWire,
                Setter = static (obj, value) => ((global::CalneTo.Core.Policy.AutoPanic)obj).ThresholdOnWire = value,
                IgnoreCondition = null,
                HasJsonInclude = true,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ThresholdOnWire",
                JsonPropertyName = "threshold",
                AttributeProviderFactory = static () => typeof(global::CalneTo.Core.Policy.AutoPanic).GetProperty("ThresholdOnWire", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, typeof(global::System.Nullable<int>), global::System.Array.Empty<global::System.Type>(), modifiers: null)
            };
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info2);

            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CalneTo.Core.Policy.AutoPanic),
                Converter = null,
                Getter = null,
                Setter = null,
                IgnoreCondition = global::System.Text.Json.Serialization.JsonIgnoreCondition.Always,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "WindowMinutes",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::CalneTo.Core.Policy.AutoPanic).GetProperty("WindowMinutes", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, typeof(int), global::System.Array.Empty<global::System.Type>(), modifiers: null)
            };
            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info3);

            var info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Nullable<int>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CalneTo.Core.Policy.AutoPanic),
                Converter = null,
                Getter = static obj => ((global::CalneTo.Core.Policy.AutoPanic)obj).WindowMinutesOnWire,
                Setter = static (obj, value) => ((global::CalneTo.Core.Policy.AutoPanic)obj).WindowMinutesOnWire = value,
                IgnoreCondition = null,
                HasJsonInclude = true,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "WindowMinutesOnWire",
                JsonPropertyName = "windowMinutes",
                AttributeProviderFactory = static () => typeof(global::CalneTo.Core.Policy.AutoPanic).GetProperty("WindowMinutesOnWire", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, typeof(global::System.Nullable<int>), global::System.Array.Empty<global::System.Type>(), modifiers: null)
            };
            properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info4);

            return properties;
        }

        private void AutoPanicSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::CalneTo.Core.Policy.AutoPanic? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WriteBoolean(PropName_on, value.On);
            {
                var __v = value.ThresholdOnWire;
                if (__v is not null) 
                {
                    writer.WritePropertyName(PropName_threshold);
                    global::System.Text.Json.JsonSerializer.Serialize(writer, __v, NullableInt32);
                }
            }
            {
                var __v = value.WindowMinutesOnWire;
                if (__v is not null) 
                {
                    writer.WritePropertyName(PropName_windowMinutes);
                    global::System.Text.Json.JsonSerializer.Serialize(writer, __v, NullableInt32);
                }
            }
            writer.WriteEndObject();
        }

        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::CalneTo.Core.Policy.Blocker> Blocker
        {
            get => _Blocker ?? (_Blocker = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::CalneTo.Core.Policy.Blocker>)Options.GetTypeInfo(typeof(global::CalneTo.Core.Policy.Blocker)));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::CalneTo.Core.Policy.Blocker> Create_Blocker(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::CalneTo.Core.Policy.Blocker>(options, out JsonTypeInfo<global::CalneTo.Core.Policy.Blocker> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::CalneTo.Core.Policy.Blocker> objectInfo = new()
                {
                    ObjectCreator = () => new global::CalneTo.Core.Policy.Blocker(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => BlockerPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = () => typeof(global::CalneTo.Core.Policy.Blocker).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, global::System.Array.Empty<global::System.Type>(), modifiers: null),
                    SerializeHandler = BlockerSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] BlockerPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[5];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CalneTo.Core.Policy.Blocker),
                Converter = null,
                Getter = static obj => ((global::CalneTo.Core.Policy.Blocker)obj).Adult,
                Setter = static (obj, value) => ((global::CalneTo.Core.Policy.Blocker)obj).Adult = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Adult",
                JsonPropertyName = "adult",
                AttributeProviderFactory = static () => typeof(global::CalneTo.Core.Policy.Blocker).GetProperty("Adult", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, typeof(bool), global::System.Array.Empty<global::System.Type>(), modifiers: null)
            };
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);

            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CalneTo.Core.Policy.Blocker),
                Converter = null,
                Getter = static obj => ((global::CalneTo.Core.Policy.Blocker)obj).Strict,
                Setter = static (obj, value) => ((global::CalneTo.Core.Policy.Blocker)obj).Strict = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Strict",
                JsonPropertyName = "strict",
                AttributeProviderFactory = static () => typeof(global::CalneTo.Core.Policy.Blocker).GetProperty("Strict", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, typeof(bool), global::System.Array.Empty<global::System.Type>(), modifiers: null)
            };
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info1);

            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CalneTo.Core.Policy.Blocker),
                Converter = null,
                Getter = static obj => ((global::CalneTo.Core.Policy.Blocker)obj).SafeDns,
                Setter = static (obj, value) => ((global::CalneTo.Core.Policy.Blocker)obj).SafeDns = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "SafeDns",
                JsonPropertyName = "safeDNS",
                AttributeProviderFactory = static () => typeof(global::CalneTo.Core.Policy.Blocker).GetProperty("SafeDns", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, typeof(bool), global::System.Array.Empty<global::System.Type>(), modifiers: null)
            };
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info2);

            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CalneTo.Core.Policy.Blocker),
                Converter = null,
                Getter = static obj => ((global::CalneTo.Core.Policy.Blocker)obj).SafeSearch,
                Setter = static (obj, value) => ((global::CalneTo.Core.Policy.Blocker)obj).SafeSearch = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "SafeSearch",
                JsonPropertyName = "safeSearch",
                AttributeProviderFactory = static () => typeof(global::CalneTo.Core.Policy.Blocker).GetProperty("SafeSearch", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, typeof(bool), global::System.Array.Empty<global::System.Type>(), modifiers: null)
            };
            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info3);

            var info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CalneTo.Core.Policy.Blocker),
                Converter = null,
                Getter = static obj => ((global::CalneTo.Core.Policy.Blocker)obj).YouTubeStrict,
                Setter = static (obj, value) => ((global::CalneTo.Core.Policy.Blocker)obj).YouTubeStrict = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "YouTubeStrict",
                JsonPropertyName = "youTubeStrict",
                AttributeProviderFactory = static () => typeof(global::CalneTo.Core.Policy.Blocker).GetProperty("YouTubeStrict", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, typeof(bool), global::System.Array.Empty<global::System.Type>(), modifiers: null)
            };
            properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info4);

            return properties;
        }

        private void BlockerSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::CalneTo.Core.Policy.Blocker? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WriteBoolean(PropName_adult, value.Adult);
            writer.WriteBoolean(PropName_strict, value.Strict);
            writer.WriteBoolean(PropName_safeDNS, value.SafeDns);
            writer.WriteBoolean(PropName_safeSearch, value.SafeSearch);
            writer.WriteBoolean(PropName_youTubeStrict, value.YouTubeStrict);
            writer.WriteEndObject();
        }

        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::CalneTo.Core.Policy.Browsers> Browsers
        {
            get => _Browsers ?? (_Browsers = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::CalneTo.Core.Policy.Browsers>)Options.GetTypeInfo(typeof(global::CalneTo.Core.Policy.Browsers)));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::CalneTo.Core.Policy.Browsers> Create_Browsers(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::CalneTo.Core.Policy.Browsers>(options, out JsonTypeInfo<global::CalneTo.Core.Policy.Browsers> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::CalneTo.Core.Policy.Browsers> objectInfo = new()
                {
                    ObjectCreator = () => new global::CalneTo.Core.Policy.Browsers(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => BrowsersPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = () => typeof(global::CalneTo.Core.Policy.Browsers).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, global::System.Array.Empty<global::System.Type>(), modifiers: null),
                    SerializeHandler = BrowsersSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] BrowsersPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[2];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CalneTo.Core.Policy.Browsers),
                Converter = null,
                Getter = static obj => ((global::CalneTo.Core.Policy.Browsers)obj).LockIn,
                Setter = static (obj, value) => ((global::CalneTo.Core.Policy.Browsers)obj).LockIn = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "LockIn",
                JsonPropertyName = "lockIn",
                AttributeProviderFactory = static () => typeof(global::CalneTo.Core.Policy.Browsers).GetProperty("LockIn", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, typeof(bool), global::System.Array.Empty<global::System.Type>(), modifiers: null)
            };
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);

            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CalneTo.Core.Policy.Browsers),
                Converter = null,
                Getter = static obj => ((global::CalneTo.Core.Policy.Browsers)obj).RequireCalneTo,
                Setter = static (obj, value) => ((global::CalneTo.Core.Policy.Browsers)obj).RequireCalneTo = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "RequireCalneTo",
                JsonPropertyName = "requireCalneTo",
                AttributeProviderFactory = static () => typeof(global::CalneTo.Core.Policy.Browsers).GetProperty("RequireCalneTo", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, typeof(bool), global::System.Array.Empty<global::System.Type>(), modifiers: null)
            };
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info1);

            return properties;
        }

        private void BrowsersSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::CalneTo.Core.Policy.Browsers? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WriteBoolean(PropName_lockIn, value.LockIn);
            writer.WriteBoolean(PropName_requireCalneTo, value.RequireCalneTo);
            writer.WriteEndObject();
        }

        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::CalneTo.Core.Policy.ChannelMode> ChannelMode
        {
            get => _ChannelMode ?? (_ChannelMode = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::CalneTo.Core.Policy.ChannelMode>)Options.GetTypeInfo(typeof(global::CalneTo.Core.Policy.ChannelMode)));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::CalneTo.Core.Policy.ChannelMode> Create_ChannelMode(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::CalneTo.Core.Policy.ChannelMode>(options, out JsonTypeInfo<global::CalneTo.Core.Policy.ChannelMode> jsonTypeInfo))
            {
                var valueConverter = ExpandConverter(typeof(global::CalneTo.Core.Policy.ChannelMode), new global::CalneTo.Core.Policy.ChannelModeJsonConverter(), options, isNonNullableValueType: true);
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::CalneTo.Core.Policy.ChannelMode>(options, valueConverter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::CalneTo.Core.Policy.Cooldown> Cooldown
        {
            get => _Cooldown ?? (_Cooldown = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::CalneTo.Core.Policy.Cooldown>)Options.GetTypeInfo(typeof(global::CalneTo.Core.Policy.Cooldown)));
        }
    }
}
