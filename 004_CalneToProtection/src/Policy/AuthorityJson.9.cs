/*
 * Builds serializer metadata for the policy types so that JSON is read and written through fixed
 * handlers instead of reflection. Each Create_ method first asks the registered converters whether
 * one of them claims the type. If one does, that converter handles the whole type as a single
 * value. Otherwise object, dictionary, list or plain-value metadata is built for it. The write
 * handlers emit objects and arrays directly and call one another for nested rule types, but they
 * go back through the serializer for dates and daily windows. Every result is stamped with this
 * context as its origin, and nullable metadata is cached after its first lookup.
 */
#pragma warning disable CS0618 // Suppress warnings about [Obsolete] member usage in generated code.
#pragma warning disable CS0162 // Suppress warnings about unreachable code.

namespace CalneTo.Protection.Policy
{
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::CalneTo.Protection.Policy.PolicyProposal))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::CalneTo.Protection.Policy.PolicyDecision))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::CalneTo.Protection.Policy.PolicyAuthority.StoredDevice))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::CalneTo.Protection.Policy.PolicyAuthority.LockUnknownMarker))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::CalneTo.Protection.Policy.RemovalGateAnswer))]
    [global::System.Text.Json.Serialization.JsonSourceGenerationOptions(DefaultIgnoreCondition = global::System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull, Converters = [typeof(global::CalneTo.Core.Policy.EpochMillisecondsJsonConverter), typeof(global::CalneTo.Core.Policy.BoolOrNullJsonConverter), ])]
    [global::System.CodeDom.Compiler.GeneratedCode("System.Text.Json.SourceGeneration", "10.0.15.3008")]
    public sealed partial class AuthorityJson : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {

        /// <summary>
        /// Builds metadata for RemovalGateAnswer. Reads always go through its two-argument
        /// constructor, and writes go through RemovalGateAnswerSerializeHandler. A registered
        /// converter that reports it can convert RemovalGateAnswer replaces all of this, and the
        /// property and constructor metadata below is then never built.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::CalneTo.Protection.Policy.RemovalGateAnswer> Create_RemovalGateAnswer(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::CalneTo.Protection.Policy.RemovalGateAnswer>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::CalneTo.Protection.Policy.RemovalGateAnswer> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::CalneTo.Protection.Policy.RemovalGateAnswer>
                {
                    // No parameterless creator is given, so the serializer gathers the "kind" and
                    // "until" values first and then calls the constructor once with both. The
                    // argument order here must match the Position values in
                    // RemovalGateAnswerCtorParamInit, or a date would be cast to string.
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::CalneTo.Protection.Policy.RemovalGateAnswer(
                        (string)args[0],
                        (global::System.Nullable<global::System.DateTimeOffset>)args[1]),
                    PropertyMetadataInitializer = _ => RemovalGateAnswerPropInit(options),
                    ConstructorParameterMetadataInitializer = RemovalGateAnswerCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::CalneTo.Protection.Policy.RemovalGateAnswer).GetConstructor(
                        global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.DeclaredOnly,
                        binder: null,
                        [typeof(string), typeof(global::System.Nullable<global::System.DateTimeOffset>)],
                        modifiers: null),
                    SerializeHandler = RemovalGateAnswerSerializeHandler
                };
                // The property initializer above is a lambda that captures options, so the
                // property list is built against the same options as this type info.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::CalneTo.Protection.Policy.RemovalGateAnswer>(options, objectInfo);
                // Null means the object follows the options-wide number handling and does not
                // override it.
                jsonTypeInfo.NumberHandling = null;
            }

            // Set on both the converter path and the object path, so every returned type info
            // records this context as the resolver that produced it.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        /// <summary>
        /// Describes the two properties in the order Kind, then Until. The C# names map to the
        /// lower-case JSON names "kind" and "until", and incoming JSON is matched against those
        /// names.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] RemovalGateAnswerPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            const global::System.Reflection.BindingFlags bindingFlags =
                global::System.Reflection.BindingFlags.Instance |
                global::System.Reflection.BindingFlags.Public |
                global::System.Reflection.BindingFlags.NonPublic |
                global::System.Reflection.BindingFlags.DeclaredOnly;

            // The size must equal the number of properties filled in below. A third property would
            // need a larger array.
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[2];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CalneTo.Protection.Policy.RemovalGateAnswer),
                Converter = null,
                Getter = static obj => ((global::CalneTo.Protection.Policy.RemovalGateAnswer)obj).Kind,
                Setter = static (obj, value) =>
                {
                    throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode.");
                },
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Kind",
                JsonPropertyName = "kind",
                AttributeProviderFactory = static () => typeof(global::CalneTo.Protection.Policy.RemovalGateAnswer).GetProperty("Kind", bindingFlags, binder: null, returnType: typeof(string), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);
            // Marks Kind as non-nullable in both directions. The serializer enforces this only
            // when the options are set to respect nullable annotations.
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;

            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Nullable<global::System.DateTimeOffset>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CalneTo.Protection.Policy.RemovalGateAnswer),
                Converter = null,
                Getter = static obj => ((global::CalneTo.Protection.Policy.RemovalGateAnswer)obj).Until,
                Setter = static (obj, value) =>
                {
                    throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode.");
                },
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Until",
                JsonPropertyName = "until",
                AttributeProviderFactory = static () => typeof(global::CalneTo.Protection.Policy.RemovalGateAnswer).GetProperty("Until", bindingFlags, binder: null, returnType: typeof(global::System.Nullable<global::System.DateTimeOffset>), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            // Until keeps the default nullability, so a JSON null reads as no value.
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info1);

            return properties;
        }
        /// <summary>
        /// The direct write path for RemovalGateAnswer. It writes the properties in fixed order and
        /// leaves out absent ones. For example, Kind "x" with no Until gives {"kind":"x"}, and Kind
        /// null with no Until gives {}.
        /// </summary>
        private void RemovalGateAnswerSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::CalneTo.Protection.Policy.RemovalGateAnswer? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            {
                var typedValue = value.Kind;
                // A null Kind is skipped rather than written as null, which matches the
                // ignore-when-null setting on the context.
                if (typedValue != null)
                {
                    writer.WriteString(PropName_kind, typedValue);
                }

            }

            {
                var typedValue = value.Until;
                if (typedValue.HasValue)
                {
                    writer.WritePropertyName(PropName_until);
                    // The date goes through the NullableDateTimeOffset metadata rather than a
                    // direct string write, so any DateTimeOffset converter registered on the
                    // options decides the date's JSON form.
                    global::System.Text.Json.JsonSerializer.Serialize(writer, typedValue, NullableDateTimeOffset);
                }

            }

            writer.WriteEndObject();
        }
        /// <summary>
        /// Describes the constructor parameters for reads. Until has a default of null, so JSON
        /// without "until" still builds an answer with no date. Kind declares no default.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] RemovalGateAnswerCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new() { Name = "Kind", ParameterType = typeof(string), Position = 0, HasDefaultValue = false, DefaultValue = default, IsNullable = false },
            new() { Name = "Until", ParameterType = typeof(global::System.Nullable<global::System.DateTimeOffset>), Position = 1, HasDefaultValue = true, DefaultValue = null, IsNullable = true }
        };

        /// <summary>
        /// Metadata for a map from string keys to Cooldown values. Reads fill a newly created empty
        /// dictionary, and writes use DictionaryStringCooldownSerializeHandler.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.Dictionary<string, global::CalneTo.Core.Policy.Cooldown>> Create_DictionaryStringCooldown(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.Dictionary<string, global::CalneTo.Core.Policy.Cooldown>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.Dictionary<string, global::CalneTo.Core.Policy.Cooldown>> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.Dictionary<string, global::CalneTo.Core.Policy.Cooldown>>
                {
                    ObjectCreator = static () => new global::System.Collections.Generic.Dictionary<string, global::CalneTo.Core.Policy.Cooldown>(),
                    SerializeHandler = DictionaryStringCooldownSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateDictionaryInfo<global::System.Collections.Generic.Dictionary<string, global::CalneTo.Core.Policy.Cooldown>, string, global::CalneTo.Core.Policy.Cooldown>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        /// <summary>
        /// Writes a JSON object that has one property per entry, using the key as the property name
        /// without change. Each value is written by CooldownSerializeHandler directly, with no trip
        /// back through the serializer. An empty dictionary gives {}, and a null dictionary gives
        /// null.
        /// </summary>
        private void DictionaryStringCooldownSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::System.Collections.Generic.Dictionary<string, global::CalneTo.Core.Policy.Cooldown>? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            foreach (var entry in value)
            {
                writer.WritePropertyName(entry.Key);
                CooldownSerializeHandler(writer, entry.Value);
            }

            writer.WriteEndObject();
        }

        /// <summary>
        /// The creator is null because an interface cannot be constructed. For reads, the
        /// serializer supplies a concrete list for IReadOnlyList.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::CalneTo.Core.Policy.DailyWindow>> Create_IReadOnlyListDailyWindow(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.IReadOnlyList<global::CalneTo.Core.Policy.DailyWindow>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::CalneTo.Core.Policy.DailyWindow>> jsonTypeInfo))
            {
                var collectionInfo = new global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.IReadOnlyList<global::CalneTo.Core.Policy.DailyWindow>>
                {
                    ObjectCreator = null,
                    SerializeHandler = IReadOnlyListDailyWindowSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateIEnumerableInfo<global::System.Collections.Generic.IReadOnlyList<global::CalneTo.Core.Policy.DailyWindow>, global::CalneTo.Core.Policy.DailyWindow>(options, collectionInfo);
                jsonTypeInfo.NumberHandling = null;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        /// <summary>
        /// Walks the list through its enumerator and serializes each element with the DailyWindow
        /// metadata. Because of this, a converter registered for DailyWindow applies to each
        /// element, which is not the case for the app and site rule lists below.
        /// </summary>
        private void IReadOnlyListDailyWindowSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::System.Collections.Generic.IReadOnlyList<global::CalneTo.Core.Policy.DailyWindow>? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartArray();

            foreach (var element in value)
            {
                global::System.Text.Json.JsonSerializer.Serialize(writer, element, DailyWindow);
            }

            writer.WriteEndArray();
        }

        /// <summary>
        /// Metadata for a read-only list of strings. Like the daily-window list, it has no creator
        /// of its own and relies on the serializer's concrete list for reads.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<string>> Create_IReadOnlyListString(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.IReadOnlyList<string>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<string>> jsonTypeInfo))
            {
                var collectionInfo = new global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.IReadOnlyList<string>>
                {
                    ObjectCreator = null,
                    SerializeHandler = IReadOnlyListStringSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateIEnumerableInfo<global::System.Collections.Generic.IReadOnlyList<string>, string>(options, collectionInfo);
                jsonTypeInfo.NumberHandling = null;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        /// <summary>
        /// Writes a JSON array of strings and keeps null elements in place as JSON null. For
        /// example, ["a", null] is written as ["a",null], and an empty list is written as [].
        /// </summary>
        private void IReadOnlyListStringSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::System.Collections.Generic.IReadOnlyList<string>? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartArray();

            foreach (var element in value)
            {
                if (element is null)
                {
                    writer.WriteNullValue();
                }
                else
                {
                    writer.WriteStringValue(element);
                }
            }

            writer.WriteEndArray();
        }

        /// <summary>
        /// Metadata for a concrete List of AppRule. Reads append elements to a newly created empty
        /// list, and writes go through ListAppRuleSerializeHandler.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::CalneTo.Core.Policy.AppRule>> Create_ListAppRule(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.List<global::CalneTo.Core.Policy.AppRule>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::CalneTo.Core.Policy.AppRule>> jsonTypeInfo))
            {
                var collectionInfo = new global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.List<global::CalneTo.Core.Policy.AppRule>>
                {
                    ObjectCreator = static () => new global::System.Collections.Generic.List<global::CalneTo.Core.Policy.AppRule>(),
                    SerializeHandler = ListAppRuleSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateListInfo<global::System.Collections.Generic.List<global::CalneTo.Core.Policy.AppRule>, global::CalneTo.Core.Policy.AppRule>(options, collectionInfo);
                jsonTypeInfo.NumberHandling = null;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        /// <summary>
        /// Indexes the list instead of enumerating it. It hands each element straight to
        /// AppRuleSerializeHandler, so no converter registered for AppRule is consulted on this
        /// path.
        /// </summary>
        private void ListAppRuleSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::System.Collections.Generic.List<global::CalneTo.Core.Policy.AppRule>? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartArray();

            for (var i = 0; i < value.Count; i++)
            {
                AppRuleSerializeHandler(writer, value[i]);
            }

            writer.WriteEndArray();
        }

        /// <summary>
        /// Metadata for a concrete List of SiteRule, built the same way as the AppRule list.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::CalneTo.Core.Policy.SiteRule>> Create_ListSiteRule(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.List<global::CalneTo.Core.Policy.SiteRule>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::CalneTo.Core.Policy.SiteRule>> jsonTypeInfo))
            {
                var collectionInfo = new global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.List<global::CalneTo.Core.Policy.SiteRule>>
                {
                    ObjectCreator = static () => new global::System.Collections.Generic.List<global::CalneTo.Core.Policy.SiteRule>(),
                    SerializeHandler = ListSiteRuleSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateListInfo<global::System.Collections.Generic.List<global::CalneTo.Core.Policy.SiteRule>, global::CalneTo.Core.Policy.SiteRule>(options, collectionInfo);
                jsonTypeInfo.NumberHandling = null;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        /// <summary>
        /// Each element is written by SiteRuleSerializeHandler directly, in list order, inside one
        /// JSON array.
        /// </summary>
        private void ListSiteRuleSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::System.Collections.Generic.List<global::CalneTo.Core.Policy.SiteRule>? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartArray();

            for (var i = 0; i < value.Count; i++)
            {
                SiteRuleSerializeHandler(writer, value[i]);
            }

            writer.WriteEndArray();
        }

        /// <summary>
        /// Metadata for a concrete List of strings. Reads fill a new empty list.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<string>> Create_ListString(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.List<string>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<string>> jsonTypeInfo))
            {
                var collectionInfo = new global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.List<string>>
                {
                    ObjectCreator = static () => new global::System.Collections.Generic.List<string>(),
                    SerializeHandler = ListStringSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateListInfo<global::System.Collections.Generic.List<string>, string>(options, collectionInfo);
                jsonTypeInfo.NumberHandling = null;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        /// <summary>
        /// Works the same way as the read-only string list, but uses indexed access. Null entries
        /// become JSON null, so a list read back keeps its positions and its length.
        /// </summary>
        private void ListStringSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::System.Collections.Generic.List<string>? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartArray();

            for (var i = 0; i < value.Count; i++)
            {
                if (value[i] is null)
                {
                    writer.WriteNullValue();
                }
                else
                {
                    writer.WriteStringValue(value[i]);
                }
            }

            writer.WriteEndArray();
        }

        /// <summary>
        /// Uses the library's standard DateTimeOffset converter, which reads and writes ISO 8601
        /// text. This applies only when no registered converter claims DateTimeOffset. If the
        /// epoch-milliseconds converter named on the context reports that it can convert this type,
        /// that converter is used instead.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.DateTimeOffset> Create_DateTimeOffset(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.DateTimeOffset>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.DateTimeOffset> jsonTypeInfo))
            {
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::System.DateTimeOffset>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.DateTimeOffsetConverter);
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        /// <summary>
        /// Filled on the first read and reused after that. Concurrent first reads may each do the
        /// lookup before one result is stored. The lookup goes through Options, so it returns
        /// whatever Create_NullableDateTimeOffset or a registered converter produced.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Nullable<global::System.DateTimeOffset>> NullableDateTimeOffset
        {
            get => _NullableDateTimeOffset ?? (_NullableDateTimeOffset = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Nullable<global::System.DateTimeOffset>>)Options.GetTypeInfo(typeof(global::System.Nullable<global::System.DateTimeOffset>)));
        }
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Nullable<global::System.DateTimeOffset>> Create_NullableDateTimeOffset(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Nullable<global::System.DateTimeOffset>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Nullable<global::System.DateTimeOffset>> jsonTypeInfo))
            {
                // Resolves the DateTimeOffset converter through the options and wraps it. JSON
                // null then maps to no value, and any other token is passed to the inner date
                // converter.
                global::System.Text.Json.Serialization.JsonConverter<global::System.Nullable<global::System.DateTimeOffset>> converter = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.GetNullableConverter<global::System.DateTimeOffset>(options);
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::System.Nullable<global::System.DateTimeOffset>>(options, converter);
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        /// <summary>
        /// Plain 32-bit integer metadata. Values are written as JSON numbers unless a registered
        /// converter claims int.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<int> Create_Int32(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<int>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<int> jsonTypeInfo))
            {
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<int>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.Int32Converter);
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        /// <summary>
        /// A cached accessor for int? metadata, filled lazily in the same way as
        /// NullableDateTimeOffset.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Nullable<int>> NullableInt32
        {
            get => _NullableInt32 ?? (_NullableInt32 = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Nullable<int>>)Options.GetTypeInfo(typeof(global::System.Nullable<int>)));
        }
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Nullable<int>> Create_NullableInt32(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Nullable<int>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Nullable<int>> jsonTypeInfo))
            {
                // Wraps the int converter so that JSON null reads as no value and no value writes
                // as null.
                global::System.Text.Json.Serialization.JsonConverter<global::System.Nullable<int>> converter = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.GetNullableConverter<int>(options);
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::System.Nullable<int>>(options, converter);
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        /// <summary>
        /// Metadata for 64-bit integers. Reading a number outside the long range fails instead of
        /// wrapping around.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<long> Create_Int64(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<long>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<long> jsonTypeInfo))
            {
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<long>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.Int64Converter);
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        /// <summary>
        /// A cached accessor for long? metadata, filled on first read through the options.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Nullable<long>> NullableInt64
        {
            get => _NullableInt64 ?? (_NullableInt64 = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Nullable<long>>)Options.GetTypeInfo(typeof(global::System.Nullable<long>)));
        }
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Nullable<long>> Create_NullableInt64(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Nullable<long>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Nullable<long>> jsonTypeInfo))
            {
                // Wraps the long converter resolved from the options, so a registered long
                // converter also shapes nullable values.
                global::System.Text.Json.Serialization.JsonConverter<global::System.Nullable<long>> converter = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.GetNullableConverter<long>(options);
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::System.Nullable<long>>(options, converter);
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        /// <summary>
        /// String metadata, using the library's standard string converter unless one is registered
        /// on the options.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<string> Create_String(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<string>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<string> jsonTypeInfo))
            {
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<string>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.StringConverter);
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// A shared instance built on its own copy of the default options. Changes made later to
        /// that copy do not reach the shared defaults.
        /// </summary>
        public static global::CalneTo.Protection.Policy.AuthorityJson Default { get; } = new global::CalneTo.Protection.Policy.AuthorityJson(new global::System.Text.Json.JsonSerializerOptions(s_defaultOptions));

        /// <summary>
        /// The base class compares the context's options with these defaults. It uses the direct
        /// SerializeHandler paths only when the two are compatible and falls back to the metadata
        /// paths otherwise.
        /// </summary>
        protected override global::System.Text.Json.JsonSerializerOptions? GeneratedSerializerOptions { get; } = s_defaultOptions;

        /// <summary>
        /// The base constructor attaches this context to the given options as their type resolver.
        /// Callers that need different settings build a new instance this way instead of using
        /// Default.
        /// </summary>
        public AuthorityJson(global::System.Text.Json.JsonSerializerOptions options) : base(options)
        {
        }
        /// <summary>
        /// Returns true with a single-value type info when a registered converter claims the type.
        /// On false, the out value is null and the caller builds its own metadata. For example, if
        /// no registered converter accepts long, Create_Int64 falls through to the standard Int64
        /// converter.
        /// </summary>
        private static bool TryGetTypeInfoForRuntimeCustomConverter<TJsonMetadataType>(global::System.Text.Json.JsonSerializerOptions options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<TJsonMetadataType> jsonTypeInfo)
        {
            global::System.Text.Json.Serialization.JsonConverter? converter = GetRuntimeConverterForType(typeof(TJsonMetadataType), options);
            if (converter != null)
            {
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<TJsonMetadataType>(options, converter);
                return true;
            }

            jsonTypeInfo = null;
            return false;
        }
        /// <summary>
        /// Scans the converters in registration order, skips null entries, and returns the first
        /// one whose CanConvert accepts the type. An earlier converter therefore takes precedence
        /// over a later one for the same type.
        /// </summary>
        private static global::System.Text.Json.Serialization.JsonConverter? GetRuntimeConverterForType(global::System.Type type, global::System.Text.Json.JsonSerializerOptions options)
        {
            for (int i = 0; i < options.Converters.Count; i++)
            {
                global::System.Text.Json.Serialization.JsonConverter? bestFactory = options.Converters[i];
                if (bestFactory != null && bestFactory.CanConvert(type))
                {
                    // CanConvert has just been checked, so it is not checked again.
                    return ExpandConverter(type, bestFactory, options, validateCanConvert: false);
                }
            }

            return null;
        }
        /// <summary>
        /// Turns a converter into one that is ready to use for the type. A factory is asked for its
        /// concrete converter, and a plain converter is returned as it is.
        /// </summary>
        private static global::System.Text.Json.Serialization.JsonConverter ExpandConverter(global::System.Type type, global::System.Text.Json.Serialization.JsonConverter converter, global::System.Text.Json.JsonSerializerOptions options, bool validateCanConvert = true)
        {
            if (validateCanConvert && !converter.CanConvert(type))
            {
                throw new global::System.InvalidOperationException(string.Format("The converter '{0}' is not compatible with the type '{1}'.", converter.GetType(), type));
            }

            if (converter is global::System.Text.Json.Serialization.JsonConverterFactory factory)
            {
                converter = factory.CreateConverter(type, options);
                // A factory must return a concrete converter. Null, or another factory, would
                // leave nothing that can actually read or write, so either one raises an error.
                if (converter is null || converter is global::System.Text.Json.Serialization.JsonConverterFactory)
                {
                    throw new global::System.InvalidOperationException(string.Format("The converter '{0}' cannot return null or a JsonConverterFactory instance.", factory.GetType()));
                }
            }

            return converter;
        }
    }
}
#pragma warning restore CS0162
#pragma warning restore CS0618
