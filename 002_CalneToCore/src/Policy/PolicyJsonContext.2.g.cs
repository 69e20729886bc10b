#pragma warning disable
namespace CalneTo.Core.Policy
{
    using global::CalneTo.Core.Policy;
    using global::System;
    using global::System.Buffers;
    using global::System.Collections;
    using global::System.Collections.Generic;
    using global::System.Collections.Immutable;
    using global::System.Reflection;
    using global::System.Runtime.CompilerServices;
    using global::System.Text.Encodings.Web;
    using global::System.Text.Json;
    using global::System.Text.Json.Nodes;
    using global::System.Text.Json.Serialization;
    using global::System.Text.Json.Serialization.Converters;
    using global::System.Text.Json.Serialization.Metadata;

    public sealed partial class PolicyJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        private JsonTypeInfo<global::CalneTo.Core.Policy.Cooldown> Create_Cooldown(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::CalneTo.Core.Policy.Cooldown>(options, out JsonTypeInfo<global::CalneTo.Core.Policy.Cooldown> jsonTypeInfo))
            {
                JsonObjectInfoValues<global::CalneTo.Core.Policy.Cooldown> objectInfo = new JsonObjectInfoValues<global::CalneTo.Core.Policy.Cooldown>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::CalneTo.Core.Policy.Cooldown()
                    {
                        StartedAt = (global::System.DateTimeOffset)args[0],
                        EndsAt = (global::System.DateTimeOffset)args[1],
                        Provisional = (bool)args[2]
                    },
                    PropertyMetadataInitializer = _ => CooldownPropInit(options),
                    ConstructorParameterMetadataInitializer = CooldownCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::CalneTo.Core.Policy.Cooldown).GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, binder: null, global::System.Array.Empty<global::System.Type>(), modifiers: null),
                    SerializeHandler = CooldownSerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::CalneTo.Core.Policy.Cooldown>(options, objectInfo);
                jsonTypeInfo.NumberHandling = default;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private static JsonPropertyInfo[] CooldownPropInit(JsonSerializerOptions options)
        {
            var properties = new JsonPropertyInfo[3];

            var info0 = new JsonPropertyInfoValues<System.DateTimeOffset>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CalneTo.Core.Policy.Cooldown),
                Converter = null,
                Getter = static obj => ((global::CalneTo.Core.Policy.Cooldown)obj).StartedAt,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "StartedAt",
                JsonPropertyName = "startedAt",
                AttributeProviderFactory = static () => typeof(global::CalneTo.Core.Policy.Cooldown).GetProperty("StartedAt", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, typeof(System.DateTimeOffset), global::System.Array.Empty<global::System.Type>(), null),
            };

            properties[0] = JsonMetadataServices.CreatePropertyInfo<System.DateTimeOffset>(options, info0);
            properties[0].IsRequired = true;

            var info1 = new JsonPropertyInfoValues<System.DateTimeOffset>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CalneTo.Core.Policy.Cooldown),
                Converter = null,
                Getter = static obj => ((global::CalneTo.Core.Policy.Cooldown)obj).EndsAt,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "EndsAt",
                JsonPropertyName = "endsAt",
                AttributeProviderFactory = static () => typeof(global::CalneTo.Core.Policy.Cooldown).GetProperty("EndsAt", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, typeof(System.DateTimeOffset), global::System.Array.Empty<global::System.Type>(), null),
            };

            properties[1] = JsonMetadataServices.CreatePropertyInfo<System.DateTimeOffset>(options, info1);
            properties[1].IsRequired = true;

            var info2 = new JsonPropertyInfoValues<System.Boolean>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CalneTo.Core.Policy.Cooldown),
                Converter = null,
                Getter = static obj => ((global::CalneTo.Core.Policy.Cooldown)obj).Provisional,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = JsonIgnoreCondition.WhenWritingDefault,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Provisional",
                JsonPropertyName = "provisional",
                AttributeProviderFactory = static () => typeof(global::CalneTo.Core.Policy.Cooldown).GetProperty("Provisional", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, typeof(System.Boolean), global::System.Array.Empty<global::System.Type>(), null),
            };

            properties[2] = JsonMetadataServices.CreatePropertyInfo<System.Boolean>(options, info2);

            return properties;
        }

        private void CooldownSerializeHandler(Utf8JsonWriter writer, global::CalneTo.Core.Policy.Cooldown? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WriteString(PropName_startedAt, value.StartedAt);
            writer.WriteString(PropName_endsAt, value.EndsAt);

            if (System.Collections.Generic.EqualityComparer<System.Boolean>.Default.Equals(false, value.Provisional) == false)
            {
                writer.WriteBoolean(PropName_provisional, value.Provisional);
            }

            writer.WriteEndObject();
        }

        private static JsonParameterInfoValues[] CooldownCtorParamInit() => new JsonParameterInfoValues[]
        {
            new()
            {
                Name = "StartedAt",
                ParameterType = typeof(System.DateTimeOffset),
                Position = 0,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "EndsAt",
                ParameterType = typeof(System.DateTimeOffset),
                Position = 1,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "Provisional",
                ParameterType = typeof(System.Boolean),
                Position = 2,
                IsNullable = false,
                IsMemberInitializer = true,
            }
        };

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public JsonTypeInfo<global::CalneTo.Core.Policy.DailyWindow> DailyWindow
        {
            get => _DailyWindow ??= (JsonTypeInfo<global::CalneTo.Core.Policy.DailyWindow>)Options.GetTypeInfo(typeof(global::CalneTo.Core.Policy.DailyWindow))!;
        }

        private JsonTypeInfo<global::CalneTo.Core.Policy.DailyWindow> Create_DailyWindow(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::CalneTo.Core.Policy.DailyWindow>(options, out JsonTypeInfo<global::CalneTo.Core.Policy.DailyWindow> jsonTypeInfo))
            {
                JsonConverter converter = ExpandConverter(
                    typeof(global::CalneTo.Core.Policy.DailyWindow),
                    new global::CalneTo.Core.Policy.DailyWindowJsonConverter(),
                    options,
                    true);
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<global::CalneTo.Core.Policy.DailyWindow>(options, converter);
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public JsonTypeInfo<global::CalneTo.Core.Policy.DailyWindow?> NullableDailyWindow
        {
            get => _NullableDailyWindow ??= (JsonTypeInfo<global::CalneTo.Core.Policy.DailyWindow?>)Options.GetTypeInfo(typeof(global::CalneTo.Core.Policy.DailyWindow?))!;
        }

        private JsonTypeInfo<global::CalneTo.Core.Policy.DailyWindow?> Create_NullableDailyWindow(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::CalneTo.Core.Policy.DailyWindow?>(options, out JsonTypeInfo<global::CalneTo.Core.Policy.DailyWindow?> jsonTypeInfo))
            {
                JsonConverter converter = JsonMetadataServices.GetNullableConverter<global::CalneTo.Core.Policy.DailyWindow>(options);
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<global::CalneTo.Core.Policy.DailyWindow?>(options, converter);
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public JsonTypeInfo<global::CalneTo.Core.Policy.KeyHolder> KeyHolder
        {
            get => _KeyHolder ??= (JsonTypeInfo<global::CalneTo.Core.Policy.KeyHolder>)Options.GetTypeInfo(typeof(global::CalneTo.Core.Policy.KeyHolder))!;
        }

        private JsonTypeInfo<global::CalneTo.Core.Policy.KeyHolder> Create_KeyHolder(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::CalneTo.Core.Policy.KeyHolder>(options, out JsonTypeInfo<global::CalneTo.Core.Policy.KeyHolder> jsonTypeInfo))
            {
                JsonConverter converter = ExpandConverter(
                    typeof(global::CalneTo.Core.Policy.KeyHolder),
                    new global::CalneTo.Core.Policy.KeyHolderJsonConverter(),
                    options,
                    true);
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<global::CalneTo.Core.Policy.KeyHolder>(options, converter);
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public JsonTypeInfo<global::CalneTo.Core.Policy.KeyHolder?> NullableKeyHolder
        {
            get => _NullableKeyHolder ??= (JsonTypeInfo<global::CalneTo.Core.Policy.KeyHolder?>)Options.GetTypeInfo(typeof(global::CalneTo.Core.Policy.KeyHolder?))!;
        }

        private JsonTypeInfo<global::CalneTo.Core.Policy.KeyHolder?> Create_NullableKeyHolder(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::CalneTo.Core.Policy.KeyHolder?>(options, out JsonTypeInfo<global::CalneTo.Core.Policy.KeyHolder?> jsonTypeInfo))
            {
                JsonConverter converter = JsonMetadataServices.GetNullableConverter<global::CalneTo.Core.Policy.KeyHolder>(options);
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<global::CalneTo.Core.Policy.KeyHolder?>(options, converter);
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public JsonTypeInfo<global::CalneTo.Core.Policy.Lists> Lists
        {
            get => _Lists ??= (JsonTypeInfo<global::CalneTo.Core.Policy.Lists>)Options.GetTypeInfo(typeof(global::CalneTo.Core.Policy.Lists))!;
        }

        private JsonTypeInfo<global::CalneTo.Core.Policy.Lists> Create_Lists(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::CalneTo.Core.Policy.Lists>(options, out JsonTypeInfo<global::CalneTo.Core.Policy.Lists> jsonTypeInfo))
            {
                JsonObjectInfoValues<global::CalneTo.Core.Policy.Lists> objectInfo = new JsonObjectInfoValues<global::CalneTo.Core.Policy.Lists>
                {
                    ObjectCreator = () => new global::CalneTo.Core.Policy.Lists(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => ListsPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(global::CalneTo.Core.Policy.Lists).GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, binder: null, global::System.Array.Empty<global::System.Type>(), modifiers: null),
                    SerializeHandler = ListsSerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::CalneTo.Core.Policy.Lists>(options, objectInfo);
                jsonTypeInfo.NumberHandling = default;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private static JsonPropertyInfo[] ListsPropInit(JsonSerializerOptions options)
        {
            var properties = new JsonPropertyInfo[3];

            var info0 = new JsonPropertyInfoValues<System.Collections.Generic.List<System.String>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CalneTo.Core.Policy.Lists),
                Converter = null,
                Getter = static obj => ((global::CalneTo.Core.Policy.Lists)obj).Sites,
                Setter = static (obj, value) => ((global::CalneTo.Core.Policy.Lists)obj).Sites = value!,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Sites",
                JsonPropertyName = "sites",
                AttributeProviderFactory = static () => typeof(global::CalneTo.Core.Policy.Lists).GetProperty("Sites", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, typeof(System.Collections.Generic.List<System.String>), global::System.Array.Empty<global::System.Type>(), null),
            };

            properties[0] = JsonMetadataServices.CreatePropertyInfo<System.Collections.Generic.List<System.String>>(options, info0);
            properties[0].IsGetNullable = false;

            var info1 = new JsonPropertyInfoValues<System.Collections.Generic.List<System.String>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CalneTo.Core.Policy.Lists),
                Converter = null,
                Getter = static obj => ((global::CalneTo.Core.Policy.Lists)obj).Keywords,
                Setter = static (obj, value) => ((global::CalneTo.Core.Policy.Lists)obj).Keywords = value!,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Keywords",
                JsonPropertyName = "keywords",
                AttributeProviderFactory = static () => typeof(global::CalneTo.Core.Policy.Lists).GetProperty("Keywords", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, typeof(System.Collections.Generic.List<System.String>), global::System.Array.Empty<global::System.Type>(), null),
            };

            properties[1] = JsonMetadataServices.CreatePropertyInfo<System.Collections.Generic.List<System.String>>(options, info1);
            properties[1].IsGetNullable = false;

            var info2 = new JsonPropertyInfoValues<System.Collections.Generic.List<System.String>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CalneTo.Core.Policy.Lists),
                Converter = null,
                Getter = static obj => ((global::CalneTo.Core.Policy.Lists)obj).Allow,
                Setter = static (obj, value) => ((global::CalneTo.Core.Policy.Lists)obj).Allow = value!,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Allow",
                JsonPropertyName = "allow",
                AttributeProviderFactory = static () => typeof(global::CalneTo.Core.Policy.Lists).GetProperty("Allow", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, typeof(System.Collections.Generic.List<System.String>), global::System.Array.Empty<global::System.Type>(), null),
            };

            properties[2] = JsonMetadataServices.CreatePropertyInfo<System.Collections.Generic.List<System.String>>(options, info2);
            properties[2].IsGetNullable = false;

            return properties;
        }

        private void ListsSerializeHandler(Utf8JsonWriter writer, global::CalneTo.Core.Policy.Lists? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            System.Collections.Generic.List<System.String>? sitesValue = value.Sites;
            if (sitesValue != null)
            {
                writer.WritePropertyName(PropName_sites);
                ListStringSerializeHandler(writer, sitesValue);
            }

            System.Collections.Generic.List<System.String>? keywordsValue = value.Keywords;
            if (keywordsValue != null)
            {
                writer.WritePropertyName(PropName_keywords);
                ListStringSerializeHandler(writer, keywordsValue);
            }

            System.Collections.Generic.List<System.String>? allowValue = value.Allow;
            if (allowValue != null)
            {
                writer.WritePropertyName(PropName_allow);
                ListStringSerializeHandler(writer, allowValue);
            }

            writer.WriteEndObject();
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public JsonTypeInfo<global::CalneTo.Core.Policy.LockCopy> LockCopy
        {
            get => _LockCopy ??= (JsonTypeInfo<global::CalneTo.Core.Policy.LockCopy>)Options.GetTypeInfo(typeof(global::CalneTo.Core.Policy.LockCopy))!;
        }

        private JsonTypeInfo<global::CalneTo.Core.Policy.LockCopy> Create_LockCopy(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::CalneTo.Core.Policy.LockCopy>(options, out JsonTypeInfo<global::CalneTo.Core.Policy.LockCopy> jsonTypeInfo))
            {
                JsonObjectInfoValues<global::CalneTo.Core.Policy.LockCopy> objectInfo = new JsonObjectInfoValues<global::CalneTo.Core.Policy.LockCopy>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::CalneTo.Core.Policy.LockCopy()
                    {
                        Version = (long)args[0],
                        Locks = (global::CalneTo.Core.Policy.Locks)args[1]
                    },
                    PropertyMetadataInitializer = _ => LockCopyPropInit(options),
                    ConstructorParameterMetadataInitializer = LockCopyCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::CalneTo.Core.Policy.LockCopy).GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, binder: null, global::System.Array.Empty<global::System.Type>(), modifiers: null),
                    SerializeHandler = LockCopySerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::CalneTo.Core.Policy.LockCopy>(options, objectInfo);
                jsonTypeInfo.NumberHandling = default;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private static JsonPropertyInfo[] LockCopyPropInit(JsonSerializerOptions options)
        {
            var properties = new JsonPropertyInfo[2];

            var info0 = new JsonPropertyInfoValues<System.Int64>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CalneTo.Core.Policy.LockCopy),
                Converter = null,
                Getter = static obj => ((global::CalneTo.Core.Policy.LockCopy)obj).Version,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Version",
                JsonPropertyName = "version",
                AttributeProviderFactory = static () => typeof(global::CalneTo.Core.Policy.LockCopy).GetProperty("Version", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, typeof(System.Int64), global::System.Array.Empty<global::System.Type>(), null),
            };

            properties[0] = JsonMetadataServices.CreatePropertyInfo<System.Int64>(options, info0);
            properties[0].IsRequired = true;

            var info1 = new JsonPropertyInfoValues<global::CalneTo.Core.Policy.Locks>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CalneTo.Core.Policy.LockCopy),
                Converter = null,
                Getter = static obj => ((global::CalneTo.Core.Policy.LockCopy)obj).Locks,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Locks",
                JsonPropertyName = "locks",
                AttributeProviderFactory = static () => typeof(global::CalneTo.Core.Policy.LockCopy).GetProperty("Locks", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, typeof(global::CalneTo.Core.Policy.Locks), global::System.Array.Empty<global::System.Type>(), null),
            };

            properties[1] = JsonMetadataServices.CreatePropertyInfo<global::CalneTo.Core.Policy.Locks>(options, info1);
            properties[1].IsRequired = true;
            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;

            return properties;
        }

        private void LockCopySerializeHandler(Utf8JsonWriter writer, global::CalneTo.Core.Policy.LockCopy? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WriteNumber(PropName_version, value.Version);

            global::CalneTo.Core.Policy.Locks? locksValue = value.Locks;
            if (locksValue != null)
            {
                writer.WritePropertyName(PropName_locks);
                LocksSerializeHandler(writer, locksValue);
            }

            writer.WriteEndObject();
        }

        private static JsonParameterInfoValues[] LockCopyCtorParamInit() => new JsonParameterInfoValues[]
        {
            new()
            {
                Name = "Version",
                ParameterType = typeof(System.Int64),
                Position = 0,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "Locks",
                ParameterType = typeof(global::CalneTo.Core.Policy.Locks),
                Position = 1,
                IsNullable = false,
                IsMemberInitializer = true,
            }
        };

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public JsonTypeInfo<global::CalneTo.Core.Policy.LockOpener> LockOpener
        {
            get => _LockOpener ??= (JsonTypeInfo<global::CalneTo.Core.Policy.LockOpener>)Options.GetTypeInfo(typeof(global::CalneTo.Core.Policy.LockOpener))!;
        }
    }
}
