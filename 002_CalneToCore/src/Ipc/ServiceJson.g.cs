#nullable disable annotations
#nullable enable warnings
#pragma warning disable CS0162
#pragma warning disable CS0219
#pragma warning disable CS0419
#pragma warning disable CS8524

namespace CalneTo.Core.Ipc
{
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::CalneTo.Core.Ipc.ServiceRequest))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::CalneTo.Core.Ipc.ServiceAnswer))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::CalneTo.Core.Protect.BrowsingStatus))]
    [global::System.Text.Json.Serialization.JsonSourceGenerationOptions(DefaultIgnoreCondition = global::System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    [global::System.CodeDom.Compiler.GeneratedCode("System.Text.Json.SourceGeneration", "10.0.15.3008")]
    internal sealed partial class ServiceJson : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] ProtectionStatusPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[21];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Boolean>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CalneTo.Core.Ipc.ProtectionStatus),
                Converter = null,
                Getter = static obj => ((global::CalneTo.Core.Ipc.ProtectionStatus)obj).ResolverListening,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "ResolverListening",
                JsonPropertyName = "resolverListening",
                AttributeProviderFactory = static () => typeof(global::CalneTo.Core.Ipc.ProtectionStatus).GetProperty("ResolverListening", global::System.Reflection.BindingFlags.Public|global::System.Reflection.BindingFlags.NonPublic|global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.Boolean), global::System.Array.Empty<global::System.Type>(), null)!,
            };
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Boolean>(options, info0);
            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.String>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CalneTo.Core.Ipc.ProtectionStatus),
                Converter = null,
                Getter = static obj => ((global::CalneTo.Core.Ipc.ProtectionStatus)obj).Routing,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Routing",
                JsonPropertyName = "routing",
                AttributeProviderFactory = static () => typeof(global::CalneTo.Core.Ipc.ProtectionStatus).GetProperty("Routing", global::System.Reflection.BindingFlags.Public|global::System.Reflection.BindingFlags.NonPublic|global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.String), global::System.Array.Empty<global::System.Type>(), null)!,
            };
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.String>(options, info1);
            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;
            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Nullable<global::System.DateTimeOffset>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CalneTo.Core.Ipc.ProtectionStatus),
                Converter = null,
                Getter = static obj => ((global::CalneTo.Core.Ipc.ProtectionStatus)obj).RoutingVerifiedAt,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "RoutingVerifiedAt",
                JsonPropertyName = "routingVerifiedAt",
                AttributeProviderFactory = static () => typeof(global::CalneTo.Core.Ipc.ProtectionStatus).GetProperty("RoutingVerifiedAt", global::System.Reflection.BindingFlags.Public|global::System.Reflection.BindingFlags.NonPublic|global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.Nullable<global::System.DateTimeOffset>), global::System.Array.Empty<global::System.Type>(), null)!,
            };
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Nullable<global::System.DateTimeOffset>>(options, info2);
            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Int32>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CalneTo.Core.Ipc.ProtectionStatus),
                Converter = null,
                Getter = static obj => ((global::CalneTo.Core.Ipc.ProtectionStatus)obj).FirewallFilters,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "FirewallFilters",
                JsonPropertyName = "firewallFilters",
                AttributeProviderFactory = static () => typeof(global::CalneTo.Core.Ipc.ProtectionStatus).GetProperty("FirewallFilters", global::System.Reflection.BindingFlags.Public|global::System.Reflection.BindingFlags.NonPublic|global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.Int32), global::System.Array.Empty<global::System.Type>(), null)!,
            };
            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Int32>(options, info3);
            var info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.UInt64>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CalneTo.Core.Ipc.ProtectionStatus),
                Converter = null,
                Getter = static obj => ((global::CalneTo.Core.Ipc.ProtectionStatus)obj).RulesVersion,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "RulesVersion",
                JsonPropertyName = "rulesVersion",
                AttributeProviderFactory = static () => typeof(global::CalneTo.Core.Ipc.ProtectionStatus).GetProperty("RulesVersion", global::System.Reflection.BindingFlags.Public|global::System.Reflection.BindingFlags.NonPublic|global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.UInt64), global::System.Array.Empty<global::System.Type>(), null)!,
            };
            properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.UInt64>(options, info4);
            var info5 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.String>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CalneTo.Core.Ipc.ProtectionStatus),
                Converter = null,
                Getter = static obj => ((global::CalneTo.Core.Ipc.ProtectionStatus)obj).RulesCheck,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "RulesCheck",
                JsonPropertyName = "rulesCheck",
                AttributeProviderFactory = static () => typeof(global::CalneTo.Core.Ipc.ProtectionStatus).GetProperty("RulesCheck", global::System.Reflection.BindingFlags.Public|global::System.Reflection.BindingFlags.NonPublic|global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.String), global::System.Array.Empty<global::System.Type>(), null)!,
            };
            properties[5] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.String>(options, info5);
            properties[5].IsGetNullable = false;
            properties[5].IsSetNullable = false;
            var info6 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Int64>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CalneTo.Core.Ipc.ProtectionStatus),
                Converter = null,
                Getter = static obj => ((global::CalneTo.Core.Ipc.ProtectionStatus)obj).Blocked,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Blocked",
                JsonPropertyName = "blocked",
                AttributeProviderFactory = static () => typeof(global::CalneTo.Core.Ipc.ProtectionStatus).GetProperty("Blocked", global::System.Reflection.BindingFlags.Public|global::System.Reflection.BindingFlags.NonPublic|global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.Int64), global::System.Array.Empty<global::System.Type>(), null)!,
            };
            properties[6] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Int64>(options, info6);
            var info7 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Int64>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CalneTo.Core.Ipc.ProtectionStatus),
                Converter = null,
                Getter = static obj => ((global::CalneTo.Core.Ipc.ProtectionStatus)obj).FamilyUnavailable,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "FamilyUnavailable",
                JsonPropertyName = "familyUnavailable",
                AttributeProviderFactory = static () => typeof(global::CalneTo.Core.Ipc.ProtectionStatus).GetProperty("FamilyUnavailable", global::System.Reflection.BindingFlags.Public|global::System.Reflection.BindingFlags.NonPublic|global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.Int64), global::System.Array.Empty<global::System.Type>(), null)!,
            };
            properties[7] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Int64>(options, info7);
            var info8 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Int64>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CalneTo.Core.Ipc.ProtectionStatus),
                Converter = null,
                Getter = static obj => ((global::CalneTo.Core.Ipc.ProtectionStatus)obj).NoUpstream,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "NoUpstream",
                JsonPropertyName = "noUpstream",
                AttributeProviderFactory = static () => typeof(global::CalneTo.Core.Ipc.ProtectionStatus).GetProperty("NoUpstream", global::System.Reflection.BindingFlags.Public|global::System.Reflection.BindingFlags.NonPublic|global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.Int64), global::System.Array.Empty<global::System.Type>(), null)!,
            };
            properties[8] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Int64>(options, info8);
            var info9 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Boolean>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CalneTo.Core.Ipc.ProtectionStatus),
                Converter = null,
                Getter = static obj => ((global::CalneTo.Core.Ipc.ProtectionStatus)obj).WatchRunning,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "WatchRunning",
                JsonPropertyName = "watchRunning",
                AttributeProviderFactory = static () => typeof(global::CalneTo.Core.Ipc.ProtectionStatus).GetProperty("WatchRunning", global::System.Reflection.BindingFlags.Public|global::System.Reflection.BindingFlags.NonPublic|global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.Boolean), global::System.Array.Empty<global::System.Type>(), null)!,
            };
            properties[9] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Boolean>(options, info9);
            var info10 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Int64>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CalneTo.Core.Ipc.ProtectionStatus),
                Converter = null,
                Getter = static obj => ((global::CalneTo.Core.Ipc.ProtectionStatus)obj).PolicyVersion,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "PolicyVersion",
                JsonPropertyName = "policyVersion",
                AttributeProviderFactory = static () => typeof(global::CalneTo.Core.Ipc.ProtectionStatus).GetProperty("PolicyVersion", global::System.Reflection.BindingFlags.Public|global::System.Reflection.BindingFlags.NonPublic|global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.Int64), global::System.Array.Empty<global::System.Type>(), null)!,
            };
            properties[10] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Int64>(options, info10);
            var info11 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Boolean>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CalneTo.Core.Ipc.ProtectionStatus),
                Converter = null,
                Getter = static obj => ((global::CalneTo.Core.Ipc.ProtectionStatus)obj).AdultBlocker,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "AdultBlocker",
                JsonPropertyName = "adultBlocker",
                AttributeProviderFactory = static () => typeof(global::CalneTo.Core.Ipc.ProtectionStatus).GetProperty("AdultBlocker", global::System.Reflection.BindingFlags.Public|global::System.Reflection.BindingFlags.NonPublic|global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.Boolean), global::System.Array.Empty<global::System.Type>(), null)!,
            };
            properties[11] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Boolean>(options, info11);
            var info12 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Boolean>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CalneTo.Core.Ipc.ProtectionStatus),
                Converter = null,
                Getter = static obj => ((global::CalneTo.Core.Ipc.ProtectionStatus)obj).LockHolds,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "LockHolds",
                JsonPropertyName = "lockHolds",
                AttributeProviderFactory = static () => typeof(global::CalneTo.Core.Ipc.ProtectionStatus).GetProperty("LockHolds", global::System.Reflection.BindingFlags.Public|global::System.Reflection.BindingFlags.NonPublic|global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.Boolean), global::System.Array.Empty<global::System.Type>(), null)!,
            };
            properties[12] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Boolean>(options, info12);
            var info13 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Boolean>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CalneTo.Core.Ipc.ProtectionStatus),
                Converter = null,
                Getter = static obj => ((global::CalneTo.Core.Ipc.ProtectionStatus)obj).TimeTrusted,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "TimeTrusted",
                JsonPropertyName = "timeTrusted",
                AttributeProviderFactory = static () => typeof(global::CalneTo.Core.Ipc.ProtectionStatus).GetProperty("TimeTrusted", global::System.Reflection.BindingFlags.Public|global::System.Reflection.BindingFlags.NonPublic|global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.Boolean), global::System.Array.Empty<global::System.Type>(), null)!,
            };
            properties[13] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Boolean>(options, info13);
            var info14 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.String>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CalneTo.Core.Ipc.ProtectionStatus),
                Converter = null,
                Getter = static obj => ((global::CalneTo.Core.Ipc.ProtectionStatus)obj).TimeCheck,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "TimeCheck",
                JsonPropertyName = "timeCheck",
                AttributeProviderFactory = static () => typeof(global::CalneTo.Core.Ipc.ProtectionStatus).GetProperty("TimeCheck", global::System.Reflection.BindingFlags.Public|global::System.Reflection.BindingFlags.NonPublic|global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.String), global::System.Array.Empty<global::System.Type>(), null)!,
            };
            properties[14] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.String>(options, info14);
            properties[14].IsGetNullable = false;
            properties[14].IsSetNullable = false;
            var info15 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Boolean>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CalneTo.Core.Ipc.ProtectionStatus),
                Converter = null,
                Getter = static obj => ((global::CalneTo.Core.Ipc.ProtectionStatus)obj).FamilyDown,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "FamilyDown",
                JsonPropertyName = "familyDown",
                AttributeProviderFactory = static () => typeof(global::CalneTo.Core.Ipc.ProtectionStatus).GetProperty("FamilyDown", global::System.Reflection.BindingFlags.Public|global::System.Reflection.BindingFlags.NonPublic|global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.Boolean), global::System.Array.Empty<global::System.Type>(), null)!,
            };
            properties[15] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Boolean>(options, info15);
            var info16 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::CalneTo.Core.Agent.AgentStatus>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CalneTo.Core.Ipc.ProtectionStatus),
                Converter = null,
                Getter = static obj => ((global::CalneTo.Core.Ipc.ProtectionStatus)obj).Agent,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Agent",
                JsonPropertyName = "agent",
                AttributeProviderFactory = static () => typeof(global::CalneTo.Core.Ipc.ProtectionStatus).GetProperty("Agent", global::System.Reflection.BindingFlags.Public|global::System.Reflection.BindingFlags.NonPublic|global::System.Reflection.BindingFlags.Instance, null, typeof(global::CalneTo.Core.Agent.AgentStatus), global::System.Array.Empty<global::System.Type>(), null)!,
            };
            properties[16] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::CalneTo.Core.Agent.AgentStatus>(options, info16);
            var info17 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::CalneTo.Core.Extension.BrowsersStatus>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CalneTo.Core.Ipc.ProtectionStatus),
                Converter = null,
                Getter = static obj => ((global::CalneTo.Core.Ipc.ProtectionStatus)obj).Browsers,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Browsers",
                JsonPropertyName = "browsers",
                AttributeProviderFactory = static () => typeof(global::CalneTo.Core.Ipc.ProtectionStatus).GetProperty("Browsers", global::System.Reflection.BindingFlags.Public|global::System.Reflection.BindingFlags.NonPublic|global::System.Reflection.BindingFlags.Instance, null, typeof(global::CalneTo.Core.Extension.BrowsersStatus), global::System.Array.Empty<global::System.Type>(), null)!,
            };
            properties[17] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::CalneTo.Core.Extension.BrowsersStatus>(options, info17);
            var info18 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::CalneTo.Core.Protect.BrowsingStatus>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CalneTo.Core.Ipc.ProtectionStatus),
                Converter = null,
                Getter = static obj => ((global::CalneTo.Core.Ipc.ProtectionStatus)obj).Browsing,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Browsing",
                JsonPropertyName = "browsing",
                AttributeProviderFactory = static () => typeof(global::CalneTo.Core.Ipc.ProtectionStatus).GetProperty("Browsing", global::System.Reflection.BindingFlags.Public|global::System.Reflection.BindingFlags.NonPublic|global::System.Reflection.BindingFlags.Instance, null, typeof(global::CalneTo.Core.Protect.BrowsingStatus), global::System.Array.Empty<global::System.Type>(), null)!,
            };
            properties[18] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::CalneTo.Core.Protect.BrowsingStatus>(options, info18);
            var info19 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Nullable<global::System.Int32>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CalneTo.Core.Ipc.ProtectionStatus),
                Converter = null,
                Getter = static obj => ((global::CalneTo.Core.Ipc.ProtectionStatus)obj).LockFilters,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "LockFilters",
                JsonPropertyName = "lockFilters",
                AttributeProviderFactory = static () => typeof(global::CalneTo.Core.Ipc.ProtectionStatus).GetProperty("LockFilters", global::System.Reflection.BindingFlags.Public|global::System.Reflection.BindingFlags.NonPublic|global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.Nullable<global::System.Int32>), global::System.Array.Empty<global::System.Type>(), null)!,
            };
            properties[19] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Nullable<global::System.Int32>>(options, info19);
            var info20 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Nullable<global::System.DateTimeOffset>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CalneTo.Core.Ipc.ProtectionStatus),
                Converter = null,
                Getter = static obj => ((global::CalneTo.Core.Ipc.ProtectionStatus)obj).CheckedAt,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "CheckedAt",
                JsonPropertyName = "checkedAt",
                AttributeProviderFactory = static () => typeof(global::CalneTo.Core.Ipc.ProtectionStatus).GetProperty("CheckedAt", global::System.Reflection.BindingFlags.Public|global::System.Reflection.BindingFlags.NonPublic|global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.Nullable<global::System.DateTimeOffset>), global::System.Array.Empty<global::System.Type>(), null)!,
            };
            properties[20] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Nullable<global::System.DateTimeOffset>>(options, info20);
            return properties;
        }
    }
}
#pragma warning restore CS0162
#pragma warning restore CS0219
#pragma warning restore CS0419
#pragma warning restore CS8524
#nullable restore
