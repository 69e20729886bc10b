namespace CalneTo.Protection.Policy
{
    public sealed partial class AuthorityJson : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        private void PolicyDocumentSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::CalneTo.Core.Policy.PolicyDocument? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            if (value.Schema != null)
            {
                writer.WriteString(PropName_schema, value.Schema);
            }

            if (value.VersionOnWire is { } __prop_VersionOnWire)
            {
                writer.WritePropertyName(PropName_version);
                global::System.Text.Json.JsonSerializer.Serialize(writer, __prop_VersionOnWire, global::CalneTo.Protection.Policy.AuthorityJson.NullableInt64);
            }

            if (value.Op != null)
            {
                writer.WriteString(PropName_op, value.Op);
            }

            if (value.UpdatedAtOnWire is { } __prop_UpdatedAtOnWire)
            {
                writer.WritePropertyName(PropName_updatedAt);
                global::System.Text.Json.JsonSerializer.Serialize(writer, __prop_UpdatedAtOnWire, global::CalneTo.Protection.Policy.AuthorityJson.NullableDateTimeOffset);
            }

            if (value.Blocker is { } __prop_Blocker)
            {
                writer.WritePropertyName(PropName_blocker);
                BlockerSerializeHandler(writer, __prop_Blocker);
            }

            if (value.Lists is { } __prop_Lists)
            {
                writer.WritePropertyName(PropName_lists);
                ListsSerializeHandler(writer, __prop_Lists);
            }

            if (value.Apps is { } __prop_Apps)
            {
                writer.WritePropertyName(PropName_apps);
                ListAppRuleSerializeHandler(writer, __prop_Apps);
            }

            if (value.Workarounds is { } __prop_Workarounds)
            {
                writer.WritePropertyName(PropName_workarounds);
                WorkaroundsSerializeHandler(writer, __prop_Workarounds);
            }

            if (value.Sleep is { } __prop_Sleep)
            {
                writer.WritePropertyName(PropName_sleep);
                SleepSerializeHandler(writer, __prop_Sleep);
            }

            if (value.Morning is { } __prop_Morning)
            {
                writer.WritePropertyName(PropName_morning);
                MorningSerializeHandler(writer, __prop_Morning);
            }

            if (value.SosUntil is { } __prop_SosUntil)
            {
                writer.WritePropertyName(PropName_sosUntil);
                global::System.Text.Json.JsonSerializer.Serialize(writer, __prop_SosUntil, global::CalneTo.Protection.Policy.AuthorityJson.NullableDateTimeOffset);
            }

            if (value.AutoPanic is { } __prop_AutoPanic)
            {
                writer.WritePropertyName(PropName_autoPanic);
                AutoPanicSerializeHandler(writer, __prop_AutoPanic);
            }

            if (value.AIShield is { } __prop_AIShield)
            {
                writer.WritePropertyName(PropName_aiShield);
                AIShieldSerializeHandler(writer, __prop_AIShield);
            }

            if (value.Locks is { } __prop_Locks)
            {
                writer.WritePropertyName(PropName_locks);
                LocksSerializeHandler(writer, __prop_Locks);
            }

            if (value.Key is { } __prop_Key)
            {
                writer.WritePropertyName(PropName_key);
                MacKeySerializeHandler(writer, __prop_Key);
            }

            if (value.Browsers is { } __prop_Browsers)
            {
                writer.WritePropertyName(PropName_browsers);
                BrowsersSerializeHandler(writer, __prop_Browsers);
            }

            if (value.KnownApps is { } __prop_KnownApps)
            {
                writer.WritePropertyName(PropName_knownApps);
                ListStringSerializeHandler(writer, __prop_KnownApps);
            }

            if (value.Video is { } __prop_Video)
            {
                writer.WritePropertyName(PropName_video);
                VideoSerializeHandler(writer, __prop_Video);
            }

            if (value.YouTube is { } __prop_YouTube)
            {
                writer.WritePropertyName(PropName_youtube);
                YouTubeSerializeHandler(writer, __prop_YouTube);
            }

            if (value.Sites is { } __prop_Sites)
            {
                writer.WritePropertyName(PropName_sites);
                ListSiteRuleSerializeHandler(writer, __prop_Sites);
            }

            writer.WriteEndObject();
        }

        /// <summary>
        /// Gets metadata for the global::CalneTo.Core.Policy.RuleKind type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::CalneTo.Core.Policy.RuleKind> RuleKind
        {
            get => field ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::CalneTo.Core.Policy.RuleKind>)Options.GetTypeInfo(typeof(global::CalneTo.Core.Policy.RuleKind));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::CalneTo.Core.Policy.RuleKind> Create_RuleKind(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::CalneTo.Core.Policy.RuleKind>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::CalneTo.Core.Policy.RuleKind> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.JsonConverter customConverter = ExpandConverter(typeof(global::CalneTo.Core.Policy.RuleKind), new global::CalneTo.Core.Policy.RuleKindJsonConverter(), options, true);
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::CalneTo.Core.Policy.RuleKind>(options, customConverter);
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::CalneTo.Core.Policy.SignedUnlock> Create_SignedUnlock(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::CalneTo.Core.Policy.SignedUnlock>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::CalneTo.Core.Policy.SignedUnlock> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::CalneTo.Core.Policy.SignedUnlock> objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::CalneTo.Core.Policy.SignedUnlock>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::CalneTo.Core.Policy.SignedUnlock { Payload = (string)args[0], Sig = (string)args[1], Kid = (string)args[2] }
                    ,
                    PropertyMetadataInitializer = _ => SignedUnlockPropInit(options),
                    ConstructorParameterMetadataInitializer = SignedUnlockCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::CalneTo.Core.Policy.SignedUnlock).GetConstructor(global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, [], modifiers: null),
                    SerializeHandler = SignedUnlockSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] SignedUnlockPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[3];

            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CalneTo.Core.Policy.SignedUnlock),
                Converter = null,
                Getter = static obj => ((global::CalneTo.Core.Policy.SignedUnlock)obj).Payload,
                Setter = static (_, _) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Payload",
                JsonPropertyName = "payload",
                AttributeProviderFactory = static () => typeof(global::CalneTo.Core.Policy.SignedUnlock).GetProperty("Payload", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(string), [], null)
            }
            );
            properties[0].IsRequired = true;
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CalneTo.Core.Policy.SignedUnlock),
                Converter = null,
                Getter = static obj => ((global::CalneTo.Core.Policy.SignedUnlock)obj).Sig,
                Setter = static (_, _) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Sig",
                JsonPropertyName = "sig",
                AttributeProviderFactory = static () => typeof(global::CalneTo.Core.Policy.SignedUnlock).GetProperty("Sig", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(string), [], null)
            }
            );
            properties[1].IsRequired = true;
            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CalneTo.Core.Policy.SignedUnlock),
                Converter = null,
                Getter = static obj => ((global::CalneTo.Core.Policy.SignedUnlock)obj).Kid,
                Setter = static (_, _) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Kid",
                JsonPropertyName = "kid",
                AttributeProviderFactory = static () => typeof(global::CalneTo.Core.Policy.SignedUnlock).GetProperty("Kid", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(string), [], null)
            }
            );

            return properties;
        }

        private void SignedUnlockSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::CalneTo.Core.Policy.SignedUnlock? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            if (value.Payload != null)
            {
                writer.WriteString(PropName_payload, value.Payload);
            }

            if (value.Sig != null)
            {
                writer.WriteString(PropName_sig, value.Sig);
            }

            if (value.Kid != null)
            {
                writer.WriteString(PropName_kid, value.Kid);
            }

            writer.WriteEndObject();
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] SignedUnlockCtorParamInit() => [
            new()
            {
                Name = "Payload",
                ParameterType = typeof(string),
                Position = 0,
                IsNullable = false,
                IsMemberInitializer = true
            }
            ,
            new()
            {
                Name = "Sig",
                ParameterType = typeof(string),
                Position = 1,
                IsNullable = false,
                IsMemberInitializer = true
            }
            ,
            new()
            {
                Name = "Kid",
                ParameterType = typeof(string),
                Position = 2,
                IsNullable = true,
                IsMemberInitializer = true
            }

        ];

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::CalneTo.Core.Policy.SiteRule> Create_SiteRule(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::CalneTo.Core.Policy.SiteRule>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::CalneTo.Core.Policy.SiteRule> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::CalneTo.Core.Policy.SiteRule> objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::CalneTo.Core.Policy.SiteRule>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::CalneTo.Core.Policy.SiteRule { Host = (string)args[0], Kind = (global::CalneTo.Core.Policy.RuleKind)args[1], LimitMinutes = (int?)args[2], Windows = (global::System.Collections.Generic.IReadOnlyList<global::CalneTo.Core.Policy.DailyWindow>)args[3] }
                    ,
                    PropertyMetadataInitializer = _ => SiteRulePropInit(options),
                    ConstructorParameterMetadataInitializer = SiteRuleCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::CalneTo.Core.Policy.SiteRule).GetConstructor(global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, [], modifiers: null),
                    SerializeHandler = SiteRuleSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] SiteRulePropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[6];

            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CalneTo.Core.Policy.SiteRule),
                Converter = null,
                Getter = static obj => ((global::CalneTo.Core.Policy.SiteRule)obj).Host,
                Setter = static (_, _) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Host",
                JsonPropertyName = "host",
                AttributeProviderFactory = static () => typeof(global::CalneTo.Core.Policy.SiteRule).GetProperty("Host", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(string), [], null)
            }
            );
            properties[0].IsRequired = true;
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::CalneTo.Core.Policy.RuleKind>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CalneTo.Core.Policy.SiteRule),
                Converter = null,
                Getter = static obj => ((global::CalneTo.Core.Policy.SiteRule)obj).Kind,
                Setter = static (_, _) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Kind",
                JsonPropertyName = "kind",
                AttributeProviderFactory = static () => typeof(global::CalneTo.Core.Policy.SiteRule).GetProperty("Kind", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(global::CalneTo.Core.Policy.RuleKind), [], null)
            }
            );
            properties[1].IsRequired = true;
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CalneTo.Core.Policy.SiteRule),
                Converter = null,
                Getter = static obj => ((global::CalneTo.Core.Policy.SiteRule)obj).LimitMinutes,
                Setter = static (_, _) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "LimitMinutes",
                JsonPropertyName = "limitMinutes",
                AttributeProviderFactory = static () => typeof(global::CalneTo.Core.Policy.SiteRule).GetProperty("LimitMinutes", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(int?), [], null)
            }
            );
            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.IReadOnlyList<global::CalneTo.Core.Policy.DailyWindow>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CalneTo.Core.Policy.SiteRule),
                Converter = null,
                Getter = static obj => ((global::CalneTo.Core.Policy.SiteRule)obj).Windows,
                Setter = static (_, _) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Windows",
                JsonPropertyName = "windows",
                AttributeProviderFactory = static () => typeof(global::CalneTo.Core.Policy.SiteRule).GetProperty("Windows", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(global::System.Collections.Generic.IReadOnlyList<global::CalneTo.Core.Policy.DailyWindow>), [], null)
            }
            );
            properties[3].IsGetNullable = false;
            properties[3].IsSetNullable = false;
            properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CalneTo.Core.Policy.SiteRule),
                Converter = null,
                Getter = null,
                Setter = null,
                IgnoreCondition = global::System.Text.Json.Serialization.JsonIgnoreCondition.Always,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Key",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::CalneTo.Core.Policy.SiteRule).GetProperty("Key", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(string), [], null)
            }
            );
            properties[4].IsGetNullable = false;
            properties[5] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<object>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CalneTo.Core.Policy.SiteRule),
                Converter = null,
                Getter = null,
                Setter = null,
                IgnoreCondition = global::System.Text.Json.Serialization.JsonIgnoreCondition.Always,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ClosedMinutes",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => null
            }
            );

            return properties;
        }

        private void SiteRuleSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::CalneTo.Core.Policy.SiteRule? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            if (value.Host != null)
            {
                writer.WriteString(PropName_host, value.Host);
            }

            writer.WritePropertyName(PropName_kind);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.Kind, global::CalneTo.Protection.Policy.AuthorityJson.RuleKind);
            if (value.LimitMinutes is { } __prop_LimitMinutes)
            {
                writer.WritePropertyName(PropName_limitMinutes);
                global::System.Text.Json.JsonSerializer.Serialize(writer, __prop_LimitMinutes, global::CalneTo.Protection.Policy.AuthorityJson.NullableInt32);
            }

            if (value.Windows is { } __prop_Windows)
            {
                writer.WritePropertyName(PropName_windows);
                IReadOnlyListDailyWindowSerializeHandler(writer, __prop_Windows);
            }

            writer.WriteEndObject();
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] SiteRuleCtorParamInit() => [
            new()
            {
                Name = "Host",
                ParameterType = typeof(string),
                Position = 0,
                IsNullable = false,
                IsMemberInitializer = true
            }
            ,
            new()
            {
                Name = "Kind",
                ParameterType = typeof(global::CalneTo.Core.Policy.RuleKind),
                Position = 1,
                IsNullable = false,
                IsMemberInitializer = true
            }
            ,
            new()
            {
                Name = "LimitMinutes",
                ParameterType = typeof(int?),
                Position = 2,
                IsNullable = true,
                IsMemberInitializer = true
            }
            ,
            new()
            {
                Name = "Windows",
                ParameterType = typeof(global::System.Collections.Generic.IReadOnlyList<global::CalneTo.Core.Policy.DailyWindow>),
                Position = 3,
                IsNullable = false,
                IsMemberInitializer = true
            }

        ];
    }
}
