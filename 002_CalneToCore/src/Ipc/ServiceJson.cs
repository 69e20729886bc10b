/*
 * Supplies ready-made System.Text.Json contract metadata for the service's IPC request and answer
 * types, the browsing status record and every type reachable from them, so reading and writing
 * need no reflection over members at run time. Each public property hands back typed metadata
 * taken from Options and keeps it in a matching cache field. The Create_ methods build one type's
 * metadata: they first let a converter registered on the options take over, and otherwise describe
 * the value or object themselves. Object types are read only through their constructors, because
 * their property setters refuse to run.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using CalneTo.Core;
using CalneTo.Core.Agent;
using CalneTo.Core.Extension;
using CalneTo.Core.Protect;
namespace CalneTo.Core.Ipc
{
    [global::System.Text.Json.Serialization.JsonSourceGenerationOptionsAttribute(DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::CalneTo.Core.Ipc.ServiceRequest))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::CalneTo.Core.Ipc.ServiceAnswer))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::CalneTo.Core.Protect.BrowsingStatus))]
    [global::System.CodeDom.Compiler.GeneratedCode("System.Text.Json.SourceGeneration", "10.0.15.3008")]
    internal sealed partial class ServiceJson : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
#pragma warning disable 0618 // Compat with obsolete JsonSerializerOptions.IgnoreNullValues
#pragma warning disable 0649 // Field is never assigned to, and will always have its default value 'null'
#pragma warning disable CA2211 // Non-constant fields should not be visible
#pragma warning disable IDE1006 // Naming styles
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool>? _Boolean;
        /// <summary>
        /// Each cache field stays null until its property is first read. After that it holds the
        /// metadata for this context instance, so later reads skip the Options lookup.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool?>? _NullableBoolean;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::CalneTo.Core.Agent.AgentState>? _AgentState;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::CalneTo.Core.Agent.AgentStatus>? _AgentStatus;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::CalneTo.Core.Extension.BrowserLinkStatus>? _BrowserLinkStatus;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::CalneTo.Core.Extension.BrowsersStatus>? _BrowsersStatus;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::CalneTo.Core.ProtectionStatus>? _ProtectionStatus;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::CalneTo.Core.Ipc.ServiceAnswer>? _ServiceAnswer;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::CalneTo.Core.Ipc.ServiceRequest>? _ServiceRequest;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::CalneTo.Core.Protect.BrowsingStatus>? _BrowsingStatus;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::CalneTo.Core.Protect.BrowsingStatus.Browser>? _Browser;
        /// <summary>
        /// List members are described through the IReadOnlyList interface type, so their metadata
        /// is cached separately from the element types above.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::CalneTo.Core.Extension.BrowserLinkStatus>>? _IReadOnlyListBrowserLinkStatus;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::CalneTo.Core.Protect.BrowsingStatus.Browser>>? _IReadOnlyListBrowser;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.DateTimeOffset>? _DateTimeOffset;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.DateTimeOffset?>? _NullableDateTimeOffset;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<int>? _Int32;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<int?>? _NullableInt32;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<long>? _Int64;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<string>? _String;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<ulong>? _UInt64;
#pragma warning restore IDE1006
#pragma warning restore CA2211
#pragma warning restore 0649
#pragma warning restore 0618

        /// <summary>
        /// Combines instance, public and non-public binding so that reflection lookups find a
        /// member whatever its access level.
        /// </summary>
        private const global::System.Reflection.BindingFlags InstanceMemberBindingFlags = global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic;

        /// <summary>
        /// Gets the <see cref="global::System.Text.Json.Serialization.Metadata.JsonTypeInfo{T}"/> for <see cref="bool"/>.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool> Boolean => _Boolean ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool>)Options.GetTypeInfo(typeof(bool));

        /// <summary>
        /// Builds metadata for bool. If the options carry a converter for bool, that metadata is
        /// kept. Otherwise the built-in Boolean converter reads and writes JSON true and false.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool> Create_Boolean(global::System.Text.Json.JsonSerializerOptions options)
        {
            // When this returns true, jsonTypeInfo is already filled in and the default branch
            // below is skipped entirely.
            if (!TryGetTypeInfoForRuntimeCustomConverter<bool>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool> jsonTypeInfo))
            {
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<bool>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.BooleanConverter);
            }
            // Set on both branches, so the metadata always records this context as the resolver it
            // came from.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Gets the <see cref="global::System.Text.Json.Serialization.Metadata.JsonTypeInfo{T}"/> for <see cref="bool?"/>.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool?> NullableBoolean => _NullableBoolean ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool?>)Options.GetTypeInfo(typeof(bool?));

        /// <summary>
        /// Builds metadata for bool? the same way. The only difference is the converter used when
        /// nothing custom is registered.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool?> Create_NullableBoolean(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<bool?>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool?> jsonTypeInfo))
            {
                // Wraps the options' bool converter so that JSON null reads as a null bool? and
                // true or false read as values.
                global::System.Text.Json.Serialization.JsonConverter converter = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.GetNullableConverter<bool>(options);
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<bool?>(options, converter);
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Gets the <see cref="global::System.Text.Json.Serialization.Metadata.JsonTypeInfo{T}"/> for <see cref="global::CalneTo.Core.Agent.AgentState"/>.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::CalneTo.Core.Agent.AgentState> AgentState => _AgentState ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::CalneTo.Core.Agent.AgentState>)Options.GetTypeInfo(typeof(global::CalneTo.Core.Agent.AgentState));

        /// <summary>
        /// Standalone AgentState metadata uses whatever enum converter the options resolve, which
        /// writes numbers by default. The State property of AgentStatus overrides this with a
        /// string-enum converter.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::CalneTo.Core.Agent.AgentState> Create_AgentState(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::CalneTo.Core.Agent.AgentState>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::CalneTo.Core.Agent.AgentState> jsonTypeInfo))
            {
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::CalneTo.Core.Agent.AgentState>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.GetEnumConverter<global::CalneTo.Core.Agent.AgentState>(options));
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Gets the <see cref="global::System.Text.Json.Serialization.Metadata.JsonTypeInfo{T}"/> for <see cref="global::CalneTo.Core.Agent.AgentStatus"/>.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::CalneTo.Core.Agent.AgentStatus> AgentStatus => _AgentStatus ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::CalneTo.Core.Agent.AgentStatus>)Options.GetTypeInfo(typeof(global::CalneTo.Core.Agent.AgentStatus));

        /// <summary>
        /// AgentStatus has no parameterless creation (ObjectCreator is null), so reading always
        /// goes through its two-argument constructor. With SerializeHandler null, writing walks the
        /// property metadata from AgentStatusPropInit. For example, {"state":…, "forSeconds":30}
        /// becomes new AgentStatus(state, 30L).
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::CalneTo.Core.Agent.AgentStatus> Create_AgentStatus(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::CalneTo.Core.Agent.AgentStatus>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::CalneTo.Core.Agent.AgentStatus> jsonTypeInfo))
            {
                // The creator casts args[0] to AgentState and args[1] to long. That index order
                // must match the Position values in AgentStatusCtorParamInit, or the arguments
                // land in the wrong slots and the casts fail.
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::CalneTo.Core.Agent.AgentStatus> objectInfo = new()
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::CalneTo.Core.Agent.AgentStatus((global::CalneTo.Core.Agent.AgentState)args[0], (long)args[1]),
                    PropertyMetadataInitializer = _ => AgentStatusPropInit(options),
                    ConstructorParameterMetadataInitializer = AgentStatusCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::CalneTo.Core.Agent.AgentStatus).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, [typeof(global::CalneTo.Core.Agent.AgentState), typeof(long)], null),
                    SerializeHandler = null
                };
                // Combines the creator, the property list and the constructor parameter list into
                // one object contract bound to these options.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::CalneTo.Core.Agent.AgentStatus>(options, objectInfo);
                // No type-level number handling, so forSeconds is read and written according to
                // the options alone. Under defaults, a quoted number such as "30" is rejected.
                jsonTypeInfo.NumberHandling = null;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Describes the two serialized properties. The array order sets the write order: state
        /// first, then forSeconds.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] AgentStatusPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[2];

            // State gets an explicit JsonStringEnumConverter, so it is written as the enum
            // member's name rather than a number. Its setter throws because State is init-only; on
            // reading, the value reaches the object through the constructor parameter of the same
            // name instead.
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::CalneTo.Core.Agent.AgentState> info0 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CalneTo.Core.Agent.AgentStatus),
                Converter = (global::System.Text.Json.Serialization.JsonConverter<global::CalneTo.Core.Agent.AgentState>)ExpandConverter(typeof(global::CalneTo.Core.Agent.AgentState), new global::System.Text.Json.Serialization.JsonStringEnumConverter<global::CalneTo.Core.Agent.AgentState>(), options, true),
                Getter = static obj => ((global::CalneTo.Core.Agent.AgentStatus)obj).State,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException(@"Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "State",
                JsonPropertyName = "state",
                AttributeProviderFactory = static () => typeof(global::CalneTo.Core.Agent.AgentStatus).GetProperty("State", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::CalneTo.Core.Agent.AgentState), global::System.Array.Empty<global::System.Type>(), null),
            };

            // Turns the description into live property metadata, resolving the expanded converter
            // against the same options.
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::CalneTo.Core.Agent.AgentState>(options, info0);

            // Converter is null here, so forSeconds uses the options' default converter for long.
            // Its setter throws for the same init-only reason as State.
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<long> info1 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CalneTo.Core.Agent.AgentStatus),
                Converter = null,
                Getter = static obj => ((global::CalneTo.Core.Agent.AgentStatus)obj).ForSeconds,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException(@"Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ForSeconds",
                JsonPropertyName = "forSeconds",
                AttributeProviderFactory = static () => typeof(global::CalneTo.Core.Agent.AgentStatus).GetProperty("ForSeconds", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(long), global::System.Array.Empty<global::System.Type>(), null),
            };

            // Stored in slot 1, so forSeconds is written after state.
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<long>(options, info1);

            // Both slots are always filled before the array is returned.
            return properties;
        }

        /// <summary>
        /// Lists the constructor parameters the reader fills from JSON. Each Name matches a
        /// property's PropertyName, which is how a JSON member such as "forSeconds" finds its
        /// argument. HasDefaultValue is false on both, and under default options a missing member
        /// passes the type's default, for example forSeconds 0.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] AgentStatusCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new()
            {
                // This name has to match the PropertyName "State" in AgentStatusPropInit, or the
                // JSON value cannot be matched to this argument.
                Name = "State",
                ParameterType = typeof(global::CalneTo.Core.Agent.AgentState),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "ForSeconds",
                ParameterType = typeof(long),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
        };

        /// <summary>
        /// Gets the <see cref="global::System.Text.Json.Serialization.Metadata.JsonTypeInfo{T}"/> for <see cref="global::CalneTo.Core.Extension.BrowserLinkStatus"/>.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::CalneTo.Core.Extension.BrowserLinkStatus> BrowserLinkStatus => _BrowserLinkStatus ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::CalneTo.Core.Extension.BrowserLinkStatus>)Options.GetTypeInfo(typeof(global::CalneTo.Core.Extension.BrowserLinkStatus));

        /// <summary>
        /// BrowserLinkStatus is also read only through its constructor, here one with eighteen
        /// parameters. Unlike AgentStatus it supplies BrowserLinkStatusSerializeHandler, which the
        /// serializer can use to write the object directly when the options allow it. Otherwise it
        /// falls back to the property metadata.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::CalneTo.Core.Extension.BrowserLinkStatus> Create_BrowserLinkStatus(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::CalneTo.Core.Extension.BrowserLinkStatus>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::CalneTo.Core.Extension.BrowserLinkStatus> jsonTypeInfo))
            {
                // The creator casts args[0] through args[17] by position. Slot 4 is
                // DateTimeOffset?, slots 9 and 10 are bool?, and slot 11 is int?, so a JSON null
                // there yields null. Slots typed bool or int cannot hold null; when such a member
                // is absent, the argument falls back to the type's default, false or 0.
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::CalneTo.Core.Extension.BrowserLinkStatus> objectInfo = new()
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::CalneTo.Core.Extension.BrowserLinkStatus((string)args[0], (bool)args[1], (string)args[2], (string)args[3], (global::System.DateTimeOffset?)args[4], (bool)args[5], (int)args[6], (string)args[7], (string)args[8], (bool?)args[9], (bool?)args[10], (int?)args[11], (int)args[12], (bool)args[13], (bool)args[14], (bool)args[15], (bool)args[16], (bool)args[17]),
                    PropertyMetadataInitializer = _ => BrowserLinkStatusPropInit(options),
                    ConstructorParameterMetadataInitializer = BrowserLinkStatusCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::CalneTo.Core.Extension.BrowserLinkStatus).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, [typeof(string), typeof(bool), typeof(string), typeof(string), typeof(global::System.DateTimeOffset?), typeof(bool), typeof(int), typeof(string), typeof(string), typeof(bool?), typeof(bool?), typeof(int?), typeof(int), typeof(bool), typeof(bool), typeof(bool), typeof(bool), typeof(bool)], null),
                    SerializeHandler = BrowserLinkStatusSerializeHandler
                };
                // Built from the same kind of object description as AgentStatus, but it carries
                // the extra serialize handler.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::CalneTo.Core.Extension.BrowserLinkStatus>(options, objectInfo);
                // Leaves number handling to the options, as AgentStatus does, so the int and int?
                // members follow the options' rules for quoted or named numbers.
                jsonTypeInfo.NumberHandling = null;
            }
            // Applied whether the metadata came from a runtime converter or was built above,
            // matching every other Create_ method.
            jsonTypeInfo.OriginatingResolver = this;
            // The caller receives one metadata object covering creation, properties, constructor
            // parameters and the write handler.
            return jsonTypeInfo;
        }
    }
}
