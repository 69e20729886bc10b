/*
 * Maps the removal-lock policy types to and from JSON without reflection-based discovery, so that
 * reading and writing go through fixed metadata and direct writer code. Callers ask the typed
 * properties (Morning, MacKey, PolicyDocument) for a JsonTypeInfo; each one resolves through the
 * context's Options and is cached on first use. The Create_ methods build object metadata whose
 * property lists come from the matching PropInit method, and that metadata drives reading. Writing
 * goes through a matching SerializeHandler that emits each member straight to the Utf8JsonWriter,
 * skips empty optional members and hands nested values to other type infos. The JSON names are
 * camelCase forms of the property names, and members marked Ignore never appear in JSON in either
 * direction.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace CalneTo.Core.Policy
{
    internal sealed partial class RemovalJson : JsonSerializerContext, IJsonTypeInfoResolver
    {

        /// <summary>
        /// Gives the metadata for the morning on/off switch. Pass it to JsonSerializer calls so the
        /// switch is read and written through this context's metadata and not through runtime
        /// discovery.
        /// </summary>
        public JsonTypeInfo<global::CalneTo.Core.Policy.Morning> Morning
        {
            // The ??= makes only the first get go through Options.GetTypeInfo; later gets return
            // the cached field. The cast holds because the Options of this context resolve Morning
            // to a typed JsonTypeInfo<Morning>.
            get => _Morning ??= (JsonTypeInfo<global::CalneTo.Core.Policy.Morning>)Options.GetTypeInfo(typeof(global::CalneTo.Core.Policy.Morning));
        }

/// <summary>
/// Builds the Morning metadata when Options first asks for it. A custom converter registered for
/// Morning at runtime takes priority over everything set up here.
/// </summary>
private JsonTypeInfo<global::CalneTo.Core.Policy.Morning> Create_Morning(JsonSerializerOptions options)
        {
            // When the options carry a converter for Morning, that converter's type info is used
            // as it is, and neither the property list nor MorningSerializeHandler is ever reached.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::CalneTo.Core.Policy.Morning>(options, out JsonTypeInfo<global::CalneTo.Core.Policy.Morning> jsonTypeInfo))
            {
                // Reading creates the object with the parameterless constructor and then assigns
                // each matched property through its setter, so a JSON object with no "on" key
                // leaves On at the value a new instance gives it. The property list is built
                // lazily on the first call that needs it.
                JsonObjectInfoValues<global::CalneTo.Core.Policy.Morning> objectInfo = new()
                {
                    ObjectCreator = static () => new global::CalneTo.Core.Policy.Morning(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => MorningPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = () => typeof(global::CalneTo.Core.Policy.Morning).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, global::System.Type.EmptyTypes, modifiers: null),
                    SerializeHandler = MorningSerializeHandler
                };
                // The SerializeHandler set above lets writes skip the generic property loop when
                // the options allow the fast path.
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::CalneTo.Core.Policy.Morning>(options, objectInfo);
                // A null here means the type adds no number-handling rule of its own, so the rule
                // in the options applies.
                jsonTypeInfo.NumberHandling = null;
            }
            // Set on both branches, so a converter-backed info is tied to this context as well.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        /// <summary>
        /// Lists the single JSON member of Morning. The getter and setter cast obj to Morning, so
        /// they are only valid on Morning instances, which the metadata guarantees.
        /// </summary>
        private static JsonPropertyInfo[] MorningPropInit(JsonSerializerOptions options)
        {
            // The array length must equal the number of entries filled below; a slot left empty
            // would leave a null entry in the property list.
            JsonPropertyInfo[] properties = new JsonPropertyInfo[1];

            // On is a plain bool, so it has no null state and the writer always emits it, false
            // included.
            JsonPropertyInfoValues<bool> info0 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CalneTo.Core.Policy.Morning),
                Converter = null,
                Getter = static obj => ((global::CalneTo.Core.Policy.Morning)obj).On,
                Setter = static (obj, value) => ((global::CalneTo.Core.Policy.Morning)obj).On = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "On",
                JsonPropertyName = "on",
                AttributeProviderFactory = static () => typeof(global::CalneTo.Core.Policy.Morning).GetProperty("On", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(bool), types: global::System.Type.EmptyTypes, modifiers: null),
            };
            // The property name "on" here must match PropName_on, which MorningSerializeHandler
            // writes; otherwise written JSON would not bind back to On on read.
            properties[0] = JsonMetadataServices.CreatePropertyInfo<bool>(options, info0);

            return properties;
        }

        /// <summary>
        /// Writes a Morning by hand. For example, a Morning with On set to true becomes
        /// {"on":true}, and one with On false becomes {"on":false}.
        /// </summary>
        private void MorningSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::CalneTo.Core.Policy.Morning value)
        {
            // A null Morning is written as the JSON literal null and not as an empty object, so
            // reading it back yields null.
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            // Written unconditionally, unlike the nullable members of the other types, so every
            // serialized Morning carries the key.
            writer.WriteBoolean(PropName_on, value.On);
            writer.WriteEndObject();
        }

        /// <summary>
        /// Lists the seven members of Locks. Five are mapped to JSON names. Two are always ignored
        /// and have no getter or setter, so they never reach or leave JSON.
        /// </summary>
        private static JsonPropertyInfo[] LocksPropInit(JsonSerializerOptions options)
        {
            // The order of entries sets the order the metadata path writes them in.
            // LocksSerializeHandler writes the same five mapped members in the same order.
            JsonPropertyInfo[] properties = new JsonPropertyInfo[7];

            // The end of the uninstall window. On read, JSON null or a missing key leaves the
            // value empty. The handler omits the key when it has no value.
            JsonPropertyInfoValues<global::System.DateTimeOffset?> info0 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CalneTo.Core.Policy.Locks),
                Converter = null,
                Getter = static obj => ((global::CalneTo.Core.Policy.Locks)obj).UninstallUntil,
                Setter = static (obj, value) => ((global::CalneTo.Core.Policy.Locks)obj).UninstallUntil = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "UninstallUntil",
                JsonPropertyName = "uninstallUntil",
                AttributeProviderFactory = static () => typeof(global::CalneTo.Core.Policy.Locks).GetProperty("UninstallUntil", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(global::System.DateTimeOffset?), types: global::System.Type.EmptyTypes, modifiers: null),
            };
            properties[0] = JsonMetadataServices.CreatePropertyInfo<global::System.DateTimeOffset?>(options, info0);

            // When an uninstall was started. Like uninstallUntil, it is written only when it has a
            // value.
            JsonPropertyInfoValues<global::System.DateTimeOffset?> info1 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CalneTo.Core.Policy.Locks),
                Converter = null,
                Getter = static obj => ((global::CalneTo.Core.Policy.Locks)obj).UninstallStartedAt,
                Setter = static (obj, value) => ((global::CalneTo.Core.Policy.Locks)obj).UninstallStartedAt = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "UninstallStartedAt",
                JsonPropertyName = "uninstallStartedAt",
                AttributeProviderFactory = static () => typeof(global::CalneTo.Core.Policy.Locks).GetProperty("UninstallStartedAt", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(global::System.DateTimeOffset?), types: global::System.Type.EmptyTypes, modifiers: null),
            };
            properties[1] = JsonMetadataServices.CreatePropertyInfo<global::System.DateTimeOffset?>(options, info1);

            // The owner string. It is omitted on write when null, so a missing "owner" key on read
            // means no owner was set.
            JsonPropertyInfoValues<string?> info2 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CalneTo.Core.Policy.Locks),
                Converter = null,
                Getter = static obj => ((global::CalneTo.Core.Policy.Locks)obj).Owner,
                Setter = static (obj, value) => ((global::CalneTo.Core.Policy.Locks)obj).Owner = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Owner",
                JsonPropertyName = "owner",
                AttributeProviderFactory = static () => typeof(global::CalneTo.Core.Policy.Locks).GetProperty("Owner", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(string), types: global::System.Type.EmptyTypes, modifiers: null),
            };
            properties[2] = JsonMetadataServices.CreatePropertyInfo<string?>(options, info2);

            // The per-item cooldowns, keyed by string. Key comparison follows the default
            // Dictionary the reader creates, so keys are matched case-sensitively.
            JsonPropertyInfoValues<Dictionary<string, global::CalneTo.Core.Policy.Cooldown>?> info3 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CalneTo.Core.Policy.Locks),
                Converter = null,
                Getter = static obj => ((global::CalneTo.Core.Policy.Locks)obj).Cooldowns,
                Setter = static (obj, value) => ((global::CalneTo.Core.Policy.Locks)obj).Cooldowns = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Cooldowns",
                JsonPropertyName = "cooldowns",
                AttributeProviderFactory = static () => typeof(global::CalneTo.Core.Policy.Locks).GetProperty("Cooldowns", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(Dictionary<string, global::CalneTo.Core.Policy.Cooldown>), types: global::System.Type.EmptyTypes, modifiers: null),
            };
            properties[3] = JsonMetadataServices.CreatePropertyInfo<Dictionary<string, global::CalneTo.Core.Policy.Cooldown>?>(options, info3);
            // Marks the getter as non-nullable. When the options respect nullable annotations, the
            // metadata path rejects a null Cooldowns on write. The fast handler simply skips a
            // null instead.
            properties[3].IsGetNullable = false;

            // Says how a lock can be opened. Nested values are written through the LockOpener type
            // info, so that type's own metadata decides its shape.
            JsonPropertyInfoValues<global::CalneTo.Core.Policy.LockOpener> info4 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CalneTo.Core.Policy.Locks),
                Converter = null,
                Getter = static obj => ((global::CalneTo.Core.Policy.Locks)obj).Opener,
                Setter = static (obj, value) => ((global::CalneTo.Core.Policy.Locks)obj).Opener = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Opener",
                JsonPropertyName = "opener",
                AttributeProviderFactory = static () => typeof(global::CalneTo.Core.Policy.Locks).GetProperty("Opener", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(global::CalneTo.Core.Policy.LockOpener), types: global::System.Type.EmptyTypes, modifiers: null),
            };
            properties[4] = JsonMetadataServices.CreatePropertyInfo<global::CalneTo.Core.Policy.LockOpener>(options, info4);

            // OpensWithProof is always ignored. With no getter or setter, it has no JSON name and
            // nothing to bind, so any "opensWithProof" key on input is treated as unknown.
            JsonPropertyInfoValues<bool> info5 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CalneTo.Core.Policy.Locks),
                Converter = null,
                Getter = null,
                Setter = null,
                IgnoreCondition = global::System.Text.Json.Serialization.JsonIgnoreCondition.Always,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "OpensWithProof",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::CalneTo.Core.Policy.Locks).GetProperty("OpensWithProof", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(bool), types: global::System.Type.EmptyTypes, modifiers: null),
            };
            properties[5] = JsonMetadataServices.CreatePropertyInfo<bool>(options, info5);

            // ShownUntil is ignored in the same way, so it is neither stored nor restored by this
            // context.
            JsonPropertyInfoValues<global::System.DateTimeOffset?> info6 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CalneTo.Core.Policy.Locks),
                Converter = null,
                Getter = null,
                Setter = null,
                IgnoreCondition = global::System.Text.Json.Serialization.JsonIgnoreCondition.Always,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "ShownUntil",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::CalneTo.Core.Policy.Locks).GetProperty("ShownUntil", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(global::System.DateTimeOffset?), types: global::System.Type.EmptyTypes, modifiers: null),
            };
            properties[6] = JsonMetadataServices.CreatePropertyInfo<global::System.DateTimeOffset?>(options, info6);

            return properties;
        }

        /// <summary>
        /// Writes a Locks object member by member, skipping every member that is null or has no
        /// value. For example, a Locks with only Owner set to admin and the rest null becomes
        /// {"owner":"admin"}.
        /// </summary>
        private void LocksSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::CalneTo.Core.Policy.Locks value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            // A non-null Locks always produces an object, even one with every member empty, which
            // writes as {}.
            writer.WriteStartObject();
            {
                // Copying into a local reads the property once, so the HasValue check and the
                // value written come from the same read.
                global::System.DateTimeOffset? value_UninstallUntil = value.UninstallUntil;
                if (value_UninstallUntil.HasValue)
                {
                    writer.WritePropertyName(PropName_uninstallUntil);
                    // The date goes through the NullableDateTimeOffset type info, so the format
                    // follows that info and the options, not hand-written code.
                    JsonSerializer.Serialize(writer, value_UninstallUntil, NullableDateTimeOffset);
                }
            }
            {
                global::System.DateTimeOffset? value_UninstallStartedAt = value.UninstallStartedAt;
                if (value_UninstallStartedAt.HasValue)
                {
                    writer.WritePropertyName(PropName_uninstallStartedAt);
                    JsonSerializer.Serialize(writer, value_UninstallStartedAt, NullableDateTimeOffset);
                }
            }
            {
                // The owner is written with WriteString, which escapes the text as the writer's
                // encoder requires.
                string? value_Owner = value.Owner;
                if (value_Owner != null)
                {
                    writer.WriteString(PropName_owner, value_Owner);
                }
            }
            {
                // A null dictionary is skipped entirely, while an empty one is written as {}, so
                // the two cases stay distinct when read back.
                Dictionary<string, global::CalneTo.Core.Policy.Cooldown>? value_Cooldowns = value.Cooldowns;
                if (value_Cooldowns != null)
                {
                    writer.WritePropertyName(PropName_cooldowns);
                    // The property name must be written first, because this handler writes only
                    // the dictionary value.
                    DictionaryStringCooldownSerializeHandler(writer, value_Cooldowns);
                }
            }
            {
                // Checked with is not null before writing, so an absent opener leaves out the
                // "opener" key rather than writing null.
                global::CalneTo.Core.Policy.LockOpener? value_Opener = value.Opener;
                if (value_Opener is not null)
                {
                    writer.WritePropertyName(PropName_opener);
                    JsonSerializer.Serialize(writer, value_Opener, LockOpener);
                }
            }
            // Closes the object that was opened even when every member was skipped.
            writer.WriteEndObject();
        }
        /// <summary>
        /// Gives the metadata for the sealed key record. It is resolved once through Options and
        /// cached, like Morning.
        /// </summary>
        public JsonTypeInfo<global::CalneTo.Core.Policy.MacKey> MacKey
        {
            get => _MacKey ??= (JsonTypeInfo<global::CalneTo.Core.Policy.MacKey>)Options.GetTypeInfo(typeof(global::CalneTo.Core.Policy.MacKey));
        }

/// <summary>
/// Builds the MacKey metadata. A runtime converter for MacKey takes priority, and the tag to this
/// context is set on both branches.
/// </summary>
private JsonTypeInfo<global::CalneTo.Core.Policy.MacKey> Create_MacKey(JsonSerializerOptions options)
        {
            // Only when no such converter exists are the property list and MacKeySerializeHandler
            // wired in.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::CalneTo.Core.Policy.MacKey>(options, out JsonTypeInfo<global::CalneTo.Core.Policy.MacKey> jsonTypeInfo))
            {
                JsonObjectInfoValues<global::CalneTo.Core.Policy.MacKey> objectInfo = new()
                {
                    ObjectCreator = static () => new global::CalneTo.Core.Policy.MacKey(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => MacKeyPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = () => typeof(global::CalneTo.Core.Policy.MacKey).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, global::System.Type.EmptyTypes, modifiers: null),
                    SerializeHandler = MacKeySerializeHandler
                };
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::CalneTo.Core.Policy.MacKey>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        /// <summary>
        /// Lists the five members of MacKey. Four are mapped: holder, kind, sealedAt and account.
        /// IsHeld is always ignored.
        /// </summary>
        private static JsonPropertyInfo[] MacKeyPropInit(JsonSerializerOptions options)
        {
            JsonPropertyInfo[] properties = new JsonPropertyInfo[5];

            // Holder is a nullable value type, as the HasValue check in the write handler shows. A
            // missing or null "holder" leaves it empty on read.
            JsonPropertyInfoValues<global::CalneTo.Core.Policy.KeyHolder?> info0 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CalneTo.Core.Policy.MacKey),
                Converter = null,
                Getter = static obj => ((global::CalneTo.Core.Policy.MacKey)obj).Holder,
                Setter = static (obj, value) => ((global::CalneTo.Core.Policy.MacKey)obj).Holder = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Holder",
                JsonPropertyName = "holder",
                AttributeProviderFactory = static () => typeof(global::CalneTo.Core.Policy.MacKey).GetProperty("Holder", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(global::CalneTo.Core.Policy.KeyHolder?), types: global::System.Type.EmptyTypes, modifiers: null),
            };
            properties[0] = JsonMetadataServices.CreatePropertyInfo<global::CalneTo.Core.Policy.KeyHolder?>(options, info0);

            // Kind is a string. The writer omits it when null.
            JsonPropertyInfoValues<string?> info1 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CalneTo.Core.Policy.MacKey),
                Converter = null,
                Getter = static obj => ((global::CalneTo.Core.Policy.MacKey)obj).Kind,
                Setter = static (obj, value) => ((global::CalneTo.Core.Policy.MacKey)obj).Kind = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Kind",
                JsonPropertyName = "kind",
                AttributeProviderFactory = static () => typeof(global::CalneTo.Core.Policy.MacKey).GetProperty("Kind", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(string), types: global::System.Type.EmptyTypes, modifiers: null),
            };
            properties[1] = JsonMetadataServices.CreatePropertyInfo<string?>(options, info1);
            // Marks Kind's getter as non-nullable, so under options that respect nullable
            // annotations the metadata path refuses a null Kind on write. The fast handler just
            // leaves it out.
            properties[1].IsGetNullable = false;

            // The time the key was sealed. It is written through the NullableDateTimeOffset type
            // info only when it has a value.
            JsonPropertyInfoValues<global::System.DateTimeOffset?> info2 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CalneTo.Core.Policy.MacKey),
                Converter = null,
                Getter = static obj => ((global::CalneTo.Core.Policy.MacKey)obj).SealedAt,
                Setter = static (obj, value) => ((global::CalneTo.Core.Policy.MacKey)obj).SealedAt = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "SealedAt",
                JsonPropertyName = "sealedAt",
                AttributeProviderFactory = static () => typeof(global::CalneTo.Core.Policy.MacKey).GetProperty("SealedAt", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(global::System.DateTimeOffset?), types: global::System.Type.EmptyTypes, modifiers: null),
            };
            properties[2] = JsonMetadataServices.CreatePropertyInfo<global::System.DateTimeOffset?>(options, info2);

            // The account tied to the key. It is omitted on write when null.
            JsonPropertyInfoValues<string?> info3 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CalneTo.Core.Policy.MacKey),
                Converter = null,
                Getter = static obj => ((global::CalneTo.Core.Policy.MacKey)obj).Account,
                Setter = static (obj, value) => ((global::CalneTo.Core.Policy.MacKey)obj).Account = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Account",
                JsonPropertyName = "account",
                AttributeProviderFactory = static () => typeof(global::CalneTo.Core.Policy.MacKey).GetProperty("Account", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(string), types: global::System.Type.EmptyTypes, modifiers: null),
            };
            properties[3] = JsonMetadataServices.CreatePropertyInfo<string?>(options, info3);

            // IsHeld has no getter or setter and is always ignored, so it is never serialized and
            // any "isHeld" key on input is not bound.
            JsonPropertyInfoValues<bool> info4 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CalneTo.Core.Policy.MacKey),
                Converter = null,
                Getter = null,
                Setter = null,
                IgnoreCondition = global::System.Text.Json.Serialization.JsonIgnoreCondition.Always,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "IsHeld",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::CalneTo.Core.Policy.MacKey).GetProperty("IsHeld", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(bool), types: global::System.Type.EmptyTypes, modifiers: null),
            };
            properties[4] = JsonMetadataServices.CreatePropertyInfo<bool>(options, info4);

            return properties;
        }

        /// <summary>
        /// Writes a MacKey by hand. Null becomes the literal null, and each empty member is
        /// skipped. For example, a MacKey with only Kind and Account set writes just those two
        /// keys, in the order holder, kind, sealedAt, account.
        /// </summary>
        private void MacKeySerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::CalneTo.Core.Policy.MacKey? value)
        {
            // The branches are inverted compared with the Locks handler, but the effect is the
            // same: an object for a value and null for none.
            if (value is not null)
            {
                writer.WriteStartObject();
                {
                    // Reading Holder once into a local keeps the HasValue test and the written
                    // value consistent.
                    global::CalneTo.Core.Policy.KeyHolder? value_Holder = value.Holder;
                    if (value_Holder.HasValue)
                    {
                        writer.WritePropertyName(PropName_holder);
                        // The holder value is written through the NullableKeyHolder type info, so
                        // its JSON form (number or name) depends on that info and the options.
                        JsonSerializer.Serialize(writer, value_Holder, NullableKeyHolder);
                    }
                }
                {
                    // Kind is emitted whenever it is non-null, including an empty string.
                    string? value_Kind = value.Kind;
                    if (value_Kind != null)
                    {
                        writer.WriteString(PropName_kind, value_Kind);
                    }
                }
                {
                    // Skipped when empty, so sealedAt appears only for a key that carries a seal
                    // time.
                    global::System.DateTimeOffset? value_SealedAt = value.SealedAt;
                    if (value_SealedAt.HasValue)
                    {
                        writer.WritePropertyName(PropName_sealedAt);
                        JsonSerializer.Serialize(writer, value_SealedAt, NullableDateTimeOffset);
                    }
                }
                {
                    // Account is written last, matching its place in MacKeyPropInit.
                    string? value_Account = value.Account;
                    if (value_Account != null)
                    {
                        writer.WriteString(PropName_account, value_Account);
                    }
                }
                writer.WriteEndObject();
            }
            else
            {
                // A null MacKey becomes JSON null, which reads back as a null MacKey.
                writer.WriteNullValue();
            }
        }
        /// <summary>
        /// Gives the metadata for the top-level policy document. Use this property when the whole
        /// policy is read or written, so the nested lock and key types are resolved through this
        /// same context.
        /// </summary>
        public JsonTypeInfo<global::CalneTo.Core.Policy.PolicyDocument> PolicyDocument
        {
            get => _PolicyDocument ??= (JsonTypeInfo<global::CalneTo.Core.Policy.PolicyDocument>)Options.GetTypeInfo(typeof(global::CalneTo.Core.Policy.PolicyDocument));
        }
    }
}
