/*
 * Supplies System.Text.Json metadata for the parts of the removal record: Cooldown, DailyWindow,
 * KeyHolder, Lists, LockOpener and Locks. Each public property looks up the JsonTypeInfo for its
 * type through Options.GetTypeInfo once and keeps it in a backing field. The Create_ methods build
 * that info. If the options hold a converter for the type, that converter's info is used.
 * Otherwise they wrap a dedicated converter (DailyWindow, KeyHolder, LockOpener) or describe an
 * object (Lists, Locks). Cooldown and Lists also get property tables and writer handlers that
 * write their JSON directly.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

#pragma warning disable 219, 162

namespace CalneTo.Core.Policy
{
    internal sealed partial class RemovalJson : JsonSerializerContext, IJsonTypeInfoResolver
    {
        #region Property Metadata Initialization
        /// <summary>
        /// Builds the property table for Cooldown in a fixed order: startedAt, endsAt, provisional.
        /// That order must match the positions given in CooldownCtorParamInit.
        /// </summary>
        private static JsonPropertyInfo[] CooldownPropInit(JsonSerializerOptions options)
        {
            // Exactly three slots, one per Cooldown property. Adding a property means growing this
            // array and adding a matching constructor parameter entry.
            var properties = new JsonPropertyInfo[3];

            // StartedAt is init-only, so its setter throws InvalidOperationException. Reading JSON
            // into a Cooldown therefore cannot assign it after creation; the value has to come
            // through the member-initializer parameters. The JSON name is camelCase "startedAt",
            // while the CLR name stays "StartedAt".
            var info0 = new JsonPropertyInfoValues<global::System.DateTimeOffset>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CalneTo.Core.Domain.Cooldown),
                Converter = null,
                Getter = static obj => ((global::CalneTo.Core.Domain.Cooldown)obj).StartedAt,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "StartedAt",
                JsonPropertyName = "startedAt",
                AttributeProviderFactory = static () => typeof(global::CalneTo.Core.Domain.Cooldown).GetProperty("StartedAt", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::System.DateTimeOffset), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[0] = JsonMetadataServices.CreatePropertyInfo<global::System.DateTimeOffset>(options, info0);
            // Marking startedAt as required makes deserialization fail with a JsonException when
            // the key is absent, rather than leaving a default DateTimeOffset.
            properties[0].IsRequired = true;

            var info1 = new JsonPropertyInfoValues<global::System.DateTimeOffset>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CalneTo.Core.Domain.Cooldown),
                Converter = null,
                Getter = static obj => ((global::CalneTo.Core.Domain.Cooldown)obj).EndsAt,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "EndsAt",
                JsonPropertyName = "endsAt",
                AttributeProviderFactory = static () => typeof(global::CalneTo.Core.Domain.Cooldown).GetProperty("EndsAt", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::System.DateTimeOffset), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[1] = JsonMetadataServices.CreatePropertyInfo<global::System.DateTimeOffset>(options, info1);
            // endsAt is required for the same reason, so a record with only one of the two
            // timestamps is rejected when read.
            properties[1].IsRequired = true;

            // Provisional uses JsonIgnoreCondition.WhenWritingDefault. It is omitted from output
            // when false, and it is not marked required, so a missing key reads back as false.
            var info2 = new JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CalneTo.Core.Domain.Cooldown),
                Converter = null,
                Getter = static obj => ((global::CalneTo.Core.Domain.Cooldown)obj).Provisional,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = JsonIgnoreCondition.WhenWritingDefault,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Provisional",
                JsonPropertyName = "provisional",
                AttributeProviderFactory = static () => typeof(global::CalneTo.Core.Domain.Cooldown).GetProperty("Provisional", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(bool), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[2] = JsonMetadataServices.CreatePropertyInfo<bool>(options, info2);

            return properties;
        }

        /// <summary>
        /// Writes a Cooldown straight to the Utf8JsonWriter without going through the property
        /// table. Its output must stay consistent with CooldownPropInit: the same names, and the
        /// same rule for leaving out provisional.
        /// </summary>
        private void CooldownSerializeHandler(Utf8JsonWriter writer, global::CalneTo.Core.Domain.Cooldown? value)
        {
            // A null Cooldown becomes a JSON null literal rather than an empty object.
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            // Utf8JsonWriter writes a DateTimeOffset as an ISO 8601 string that includes the
            // offset, so both timestamps keep their time zone offset.
            writer.WriteString(PropName_startedAt, value.StartedAt);
            writer.WriteString(PropName_endsAt, value.EndsAt);

            var __value_Provisional = value.Provisional;
            // provisional is written only when it differs from default(bool). Provisional = false
            // gives {"startedAt":…,"endsAt":…}, while true adds "provisional":true. This mirrors
            // WhenWritingDefault in the metadata.
            if (!global::System.Collections.Generic.EqualityComparer<bool>.Default.Equals(default, __value_Provisional))
            {
                writer.WritePropertyName(PropName_provisional);
                writer.WriteBooleanValue(__value_Provisional);
            }

            writer.WriteEndObject();
        }

        /// <summary>
        /// Lists the three Cooldown values as member-initializer parameters at positions 0 to 2.
        /// This lets the object be built with its init-only properties set at creation. None of
        /// them is nullable, and their positions follow the property table order.
        /// </summary>
        private static JsonParameterInfoValues[] CooldownCtorParamInit() => [
            new()
            {
                Name = "StartedAt",
                ParameterType = typeof(global::System.DateTimeOffset),
                Position = 0,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "EndsAt",
                ParameterType = typeof(global::System.DateTimeOffset),
                Position = 1,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "Provisional",
                ParameterType = typeof(bool),
                Position = 2,
                IsNullable = false,
                IsMemberInitializer = true,
            },
        ];
        #endregion

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public JsonTypeInfo<global::CalneTo.Core.Domain.DailyWindow> DailyWindow
        {
            // The first access resolves the info through Options and stores it. Later accesses
            // return the stored instance, so the lookup cost is paid once per context.
            get => _DailyWindow ??= (JsonTypeInfo<global::CalneTo.Core.Domain.DailyWindow>)Options.GetTypeInfo(typeof(global::CalneTo.Core.Domain.DailyWindow));
        }

        /// <summary>
        /// Builds the DailyWindow type info. A converter registered in the options at runtime takes
        /// priority. Otherwise DailyWindowJsonConverter handles the whole value.
        /// </summary>
        private JsonTypeInfo<global::CalneTo.Core.Domain.DailyWindow> Create_DailyWindow(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::CalneTo.Core.Domain.DailyWindow>(options, out JsonTypeInfo<global::CalneTo.Core.Domain.DailyWindow> jsonTypeInfo))
            {
                // The isNonNullableStructHint argument tells ExpandConverter that DailyWindow is a
                // non-nullable value type. That is consistent with the Nullable<DailyWindow> entry
                // below.
                JsonConverter converter = ExpandConverter(typeof(global::CalneTo.Core.Domain.DailyWindow), new DailyWindowJsonConverter(), options, isNonNullableStructHint: true);
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<global::CalneTo.Core.Domain.DailyWindow>(options, converter);
            }
            // OriginatingResolver is set on both branches, so info that came from a runtime
            // converter is also attributed to this context.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public JsonTypeInfo<global::CalneTo.Core.Domain.DailyWindow?> NullableDailyWindow
        {
            // DailyWindow? is handled separately from DailyWindow. This property caches its own
            // info in the same lazy way.
            get => _NullableDailyWindow ??= (JsonTypeInfo<global::CalneTo.Core.Domain.DailyWindow?>)Options.GetTypeInfo(typeof(global::CalneTo.Core.Domain.DailyWindow?));
        }

        private JsonTypeInfo<global::CalneTo.Core.Domain.DailyWindow?> Create_NullableDailyWindow(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::CalneTo.Core.Domain.DailyWindow?>(options, out JsonTypeInfo<global::CalneTo.Core.Domain.DailyWindow?> jsonTypeInfo))
            {
                // The nullable converter writes and reads JSON null for a missing value. Anything
                // else is handed to the DailyWindow converter in the options. The call requires
                // DailyWindow to be a struct.
                JsonConverter converter = JsonMetadataServices.GetNullableConverter<global::CalneTo.Core.Domain.DailyWindow>(options);
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<global::CalneTo.Core.Domain.DailyWindow?>(options, converter);
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public JsonTypeInfo<global::CalneTo.Core.Domain.KeyHolder> KeyHolder
        {
            get => _KeyHolder ??= (JsonTypeInfo<global::CalneTo.Core.Domain.KeyHolder>)Options.GetTypeInfo(typeof(global::CalneTo.Core.Domain.KeyHolder));
        }

        /// <summary>
        /// KeyHolder follows the DailyWindow pattern: an option-supplied converter wins, and
        /// otherwise KeyHolderJsonConverter is wrapped as a value converter.
        /// </summary>
        private JsonTypeInfo<global::CalneTo.Core.Domain.KeyHolder> Create_KeyHolder(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::CalneTo.Core.Domain.KeyHolder>(options, out JsonTypeInfo<global::CalneTo.Core.Domain.KeyHolder> jsonTypeInfo))
            {
                // The same non-nullable struct hint as DailyWindow is passed here, which matches
                // the Nullable<KeyHolder> entry that follows.
                JsonConverter converter = ExpandConverter(typeof(global::CalneTo.Core.Domain.KeyHolder), new KeyHolderJsonConverter(), options, isNonNullableStructHint: true);
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<global::CalneTo.Core.Domain.KeyHolder>(options, converter);
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public JsonTypeInfo<global::CalneTo.Core.Domain.KeyHolder?> NullableKeyHolder
        {
            get => _NullableKeyHolder ??= (JsonTypeInfo<global::CalneTo.Core.Domain.KeyHolder?>)Options.GetTypeInfo(typeof(global::CalneTo.Core.Domain.KeyHolder?));
        }

        private JsonTypeInfo<global::CalneTo.Core.Domain.KeyHolder?> Create_NullableKeyHolder(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::CalneTo.Core.Domain.KeyHolder?>(options, out JsonTypeInfo<global::CalneTo.Core.Domain.KeyHolder?> jsonTypeInfo))
            {
                // KeyHolder? maps null to JSON null and leaves present values to the KeyHolder
                // converter taken from the options.
                JsonConverter converter = JsonMetadataServices.GetNullableConverter<global::CalneTo.Core.Domain.KeyHolder>(options);
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<global::CalneTo.Core.Domain.KeyHolder?>(options, converter);
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public JsonTypeInfo<global::CalneTo.Core.Domain.Lists> Lists
        {
            get => _Lists ??= (JsonTypeInfo<global::CalneTo.Core.Domain.Lists>)Options.GetTypeInfo(typeof(global::CalneTo.Core.Domain.Lists));
        }

        #region Property Metadata Initialization
        /// <summary>
        /// Builds the Lists property table: sites, keywords and allow, each a List&lt;string&gt;.
        /// Unlike Cooldown, these properties have ordinary setters, so the deserializer assigns
        /// them after creating the object with its parameterless constructor.
        /// </summary>
        private static JsonPropertyInfo[] ListsPropInit(JsonSerializerOptions options)
        {
            var properties = new JsonPropertyInfo[3];

            // The setter uses the null-forgiving operator. If the JSON holds "sites": null, the
            // property is assigned null without any check here.
            var info0 = new JsonPropertyInfoValues<global::System.Collections.Generic.List<string>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CalneTo.Core.Domain.Lists),
                Converter = null,
                Getter = static obj => ((global::CalneTo.Core.Domain.Lists)obj).Sites,
                Setter = static (obj, value) => ((global::CalneTo.Core.Domain.Lists)obj).Sites = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Sites",
                JsonPropertyName = "sites",
                AttributeProviderFactory = static () => typeof(global::CalneTo.Core.Domain.Lists).GetProperty("Sites", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::System.Collections.Generic.List<string>), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[0] = JsonMetadataServices.CreatePropertyInfo<global::System.Collections.Generic.List<string>>(options, info0);
            // Marks the getter as non-nullable. When the options enforce nullable annotations,
            // serializing a Lists whose Sites is null through this metadata then throws rather
            // than writing null.
            properties[0].IsGetNullable = false;

            var info1 = new JsonPropertyInfoValues<global::System.Collections.Generic.List<string>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CalneTo.Core.Domain.Lists),
                Converter = null,
                Getter = static obj => ((global::CalneTo.Core.Domain.Lists)obj).Keywords,
                Setter = static (obj, value) => ((global::CalneTo.Core.Domain.Lists)obj).Keywords = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Keywords",
                JsonPropertyName = "keywords",
                AttributeProviderFactory = static () => typeof(global::CalneTo.Core.Domain.Lists).GetProperty("Keywords", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::System.Collections.Generic.List<string>), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[1] = JsonMetadataServices.CreatePropertyInfo<global::System.Collections.Generic.List<string>>(options, info1);
            // The same non-nullable getter rule applies to Keywords.
            properties[1].IsGetNullable = false;

            var info2 = new JsonPropertyInfoValues<global::System.Collections.Generic.List<string>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CalneTo.Core.Domain.Lists),
                Converter = null,
                Getter = static obj => ((global::CalneTo.Core.Domain.Lists)obj).Allow,
                Setter = static (obj, value) => ((global::CalneTo.Core.Domain.Lists)obj).Allow = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Allow",
                JsonPropertyName = "allow",
                AttributeProviderFactory = static () => typeof(global::CalneTo.Core.Domain.Lists).GetProperty("Allow", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::System.Collections.Generic.List<string>), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[2] = JsonMetadataServices.CreatePropertyInfo<global::System.Collections.Generic.List<string>>(options, info2);
            // The same non-nullable getter rule applies to Allow.
            properties[2].IsGetNullable = false;

            return properties;
        }

        /// <summary>
        /// Writes a Lists object directly, checking each list for null and delegating its contents
        /// to ListStringSerializeHandler. The property order written is sites, keywords, allow.
        /// </summary>
        private void ListsSerializeHandler(Utf8JsonWriter writer, global::CalneTo.Core.Domain.Lists? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            var __value_Sites = value.Sites;
            // Only a null list is skipped; an empty list is still written. For example, Sites =
            // ["a"], Keywords = null and Allow = [] produce the sites and allow properties and no
            // keywords key.
            if (__value_Sites != null)
            {
                writer.WritePropertyName(PropName_sites);
                ListStringSerializeHandler(writer, __value_Sites);
            }

            var __value_Keywords = value.Keywords;
            if (__value_Keywords != null)
            {
                writer.WritePropertyName(PropName_keywords);
                ListStringSerializeHandler(writer, __value_Keywords);
            }

            var __value_Allow = value.Allow;
            if (__value_Allow != null)
            {
                writer.WritePropertyName(PropName_allow);
                ListStringSerializeHandler(writer, __value_Allow);
            }

            writer.WriteEndObject();
        }


        #endregion

        /// <summary>
        /// Builds the Lists type info from an object description when no runtime converter for
        /// Lists is present in the options.
        /// </summary>
        private JsonTypeInfo<global::CalneTo.Core.Domain.Lists> Create_Lists(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::CalneTo.Core.Domain.Lists>(options, out JsonTypeInfo<global::CalneTo.Core.Domain.Lists> jsonTypeInfo))
            {
                // The property initializer ignores its argument and uses the options captured from
                // this call. The property table is therefore built against the same options as the
                // type info.
                var objectInfo = new JsonObjectInfoValues<global::CalneTo.Core.Domain.Lists>
                {
                    // Lists is created through its public parameterless constructor. No
                    // constructor parameter metadata is given, so all values come through the
                    // property setters.
                    ObjectCreator = static () => new global::CalneTo.Core.Domain.Lists(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => ListsPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(global::CalneTo.Core.Domain.Lists).GetConstructor(global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, global::System.Array.Empty<global::System.Type>(), null),
                    SerializeHandler = ListsSerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::CalneTo.Core.Domain.Lists>(options, objectInfo);
                // A null NumberHandling means Lists sets no number-handling rule of its own, and
                // the options' setting applies.
                jsonTypeInfo.NumberHandling = null;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public JsonTypeInfo<global::CalneTo.Core.Domain.LockOpener> LockOpener
        {
            get => _LockOpener ??= (JsonTypeInfo<global::CalneTo.Core.Domain.LockOpener>)Options.GetTypeInfo(typeof(global::CalneTo.Core.Domain.LockOpener));
        }

        /// <summary>
        /// LockOpener gets a value-style info wrapped around LockOpenerJsonConverter unless the
        /// options supply a converter for it. Unlike DailyWindow and KeyHolder, there is no
        /// separate nullable entry for it here.
        /// </summary>
        private JsonTypeInfo<global::CalneTo.Core.Domain.LockOpener> Create_LockOpener(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::CalneTo.Core.Domain.LockOpener>(options, out JsonTypeInfo<global::CalneTo.Core.Domain.LockOpener> jsonTypeInfo))
            {
                JsonConverter converter = ExpandConverter(typeof(global::CalneTo.Core.Domain.LockOpener), new LockOpenerJsonConverter(), options, isNonNullableStructHint: true);
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<global::CalneTo.Core.Domain.LockOpener>(options, converter);
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public JsonTypeInfo<global::CalneTo.Core.Domain.Locks> Locks
        {
            get => _Locks ??= (JsonTypeInfo<global::CalneTo.Core.Domain.Locks>)Options.GetTypeInfo(typeof(global::CalneTo.Core.Domain.Locks));
        }

        /// <summary>
        /// Locks is described as an object in the same way as Lists. It uses a parameterless
        /// constructor, a property table from LocksPropInit built with the captured options, and
        /// LocksSerializeHandler as the direct writer.
        /// </summary>
        private JsonTypeInfo<global::CalneTo.Core.Domain.Locks> Create_Locks(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::CalneTo.Core.Domain.Locks>(options, out JsonTypeInfo<global::CalneTo.Core.Domain.Locks> jsonTypeInfo))
            {
                var objectInfo = new JsonObjectInfoValues<global::CalneTo.Core.Domain.Locks>
                {
                    ObjectCreator = static () => new global::CalneTo.Core.Domain.Locks(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => LocksPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(global::CalneTo.Core.Domain.Locks).GetConstructor(global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, global::System.Array.Empty<global::System.Type>(), null),
                    SerializeHandler = LocksSerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::CalneTo.Core.Domain.Locks>(options, objectInfo);
                // As with Lists, no type-level number handling is set, so the options decide how
                // numbers inside Locks are read and written.
                jsonTypeInfo.NumberHandling = null;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}

#pragma warning restore 219, 162
