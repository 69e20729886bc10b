/*
 * Serialization context for RemovalMarker with System.Text.Json: it supplies type metadata for the
 * marker and every type reachable from it, from policy sections down to int, long, string and
 * DateTimeOffset. A serializer asks the context's options for a type, and those options route the
 * request to the explicit IJsonTypeInfoResolver.GetTypeInfo, which picks a Create_ method by exact
 * type. Each Create_ method first looks for a converter registered in the options, falls back to a
 * built-in converter only when none claims the type, and then stamps the result with this context
 * as its resolver. The property-name fields hold pre-encoded JSON names for the writers to share.
 * s_defaultOptions fixes the configuration that Default copies: null properties are left out, and
 * the two custom converters are registered.
 */
#nullable enable

namespace CalneTo.Core.Policy
{
    /// <summary>Source-generated STJ contracts for <see cref="RemovalMarker"/> (and everything under it).</summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Text.Json.SourceGeneration", "10.0.15.3008")]
    [global::System.Text.Json.Serialization.JsonSourceGenerationOptionsAttribute(DefaultIgnoreCondition = global::System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull, Converters = [typeof(global::CalneTo.Core.Policy.EpochMillisecondsJsonConverter),typeof(global::CalneTo.Core.Policy.BoolOrNullJsonConverter)])]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::CalneTo.Core.Policy.RemovalMarker))]
    internal sealed partial class RemovalJson : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        /// <summary>The default <see cref="global::System.Text.Json.JsonSerializerOptions"/> associated with the default instance of <see cref="global::CalneTo.Core.Policy.RemovalJson"/>.</summary>
        private static readonly global::System.Text.Json.JsonSerializerOptions s_defaultOptions = new() { Converters = { new global::CalneTo.Core.Policy.EpochMillisecondsJsonConverter(), new global::CalneTo.Core.Policy.BoolOrNullJsonConverter() }, DefaultIgnoreCondition = global::System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull };
        /// <summary>
        /// Defines the default <see cref="global::System.Text.Json.JsonSerializerOptions"/> and its associated default <see cref="global::System.Text.Json.Serialization.JsonSerializerContext"/>.
        /// </summary>
        public static global::CalneTo.Core.Policy.RemovalJson Default { get; } = new global::CalneTo.Core.Policy.RemovalJson(new global::System.Text.Json.JsonSerializerOptions(s_defaultOptions));
        /// <summary>Initializes a new instance of the <see cref="RemovalJson" /> class.</summary>
        public RemovalJson() : base(null) { }

        /// <summary>Initializes a new instance of the <see cref="RemovalJson" /> class with the specified options.</summary>
        /// <param name="options">The runtime options to use when generating type metadata.</param>
        public RemovalJson(global::System.Text.Json.JsonSerializerOptions options) : base(options) { }

        /// <summary>Gets the default <see cref="global::System.Text.Json.JsonSerializerOptions"/> used by this context.</summary>
        protected override global::System.Text.Json.JsonSerializerOptions? GeneratedSerializerOptions { get; } = s_defaultOptions;

        /// <summary>
        /// Gives converters registered in the options priority over the built-in ones. If any
        /// registered converter claims TJsonMetadataType, a type info wrapping it comes back
        /// through the out parameter with true. Otherwise the out value is null, the result is
        /// false, and the caller supplies its own default. For example, if
        /// EpochMillisecondsJsonConverter reported CanConvert(typeof(long)), Create_Int64 would
        /// wrap it instead of Int64Converter.
        /// </summary>
        private static bool TryGetTypeInfoForRuntimeCustomConverter<TJsonMetadataType>(global::System.Text.Json.JsonSerializerOptions options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<TJsonMetadataType> jsonTypeInfo)
        {
            // Searches the converters in list order; a type that no registered converter handles
            // yields null here.
            global::System.Text.Json.Serialization.JsonConverter? converter = GetRuntimeConverterForType(typeof(TJsonMetadataType), options);
            if (converter != null)
            {
                // CreateValueInfo treats the type as a single value that the converter reads and
                // writes whole, so no per-property metadata is built for it.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<TJsonMetadataType>(options, converter);
                return true;
            }

            // The out parameter must be assigned on every path; callers overwrite this null
            // whenever false comes back.
            jsonTypeInfo = null;
            return false;
        }

        /// <summary>
        /// Returns the first converter in options.Converters whose CanConvert accepts the type,
        /// expanded to a concrete converter, or null when none does. Order matters: when two
        /// converters claim the same type, the earlier one in the list wins.
        /// </summary>
        private static global::System.Text.Json.Serialization.JsonConverter? GetRuntimeConverterForType(global::System.Type type, global::System.Text.Json.JsonSerializerOptions options)
        {
            for (int i = 0; i < options.Converters.Count; i++)
            {
                global::System.Text.Json.Serialization.JsonConverter? converter = options.Converters[i];
                // The null-conditional skips null entries in the list, and comparing with true
                // turns the resulting bool? into a plain test.
                if (converter?.CanConvert(type) == true)
                {
                    // CanConvert has just been checked, so ExpandConverter is told not to check it
                    // again.
                    return ExpandConverter(type, converter, options, validateCanConvert: false);
                }
            }

            // No registered converter handles this type, and the caller falls back to its own
            // default.
            return null;
        }

        /// <summary>
        /// Turns a converter into one usable for a single type: it optionally confirms CanConvert,
        /// then, if the converter is a factory, asks it for the concrete converter. A factory that
        /// returns null or another factory is rejected with InvalidOperationException, so the
        /// result is never null and never a factory.
        /// </summary>
        private static global::System.Text.Json.Serialization.JsonConverter ExpandConverter(global::System.Type type, global::System.Text.Json.Serialization.JsonConverter converter, global::System.Text.Json.JsonSerializerOptions options, bool validateCanConvert = true)
        {
            // Only callers passing validateCanConvert as true reach this check, so an incompatible
            // converter fails here rather than later during reading or writing.
            if (validateCanConvert && !converter.CanConvert(type))
            {
                throw new global::System.InvalidOperationException(string.Format("The converter '{0}' is not compatible with the type '{1}'.", converter.GetType(), type));
            }

            if (converter is global::System.Text.Json.Serialization.JsonConverterFactory factory)
            {
                // The factory builds the converter for this exact type and is given the same
                // options.
                converter = factory.CreateConverter(type, options);
                if (converter is null || converter is global::System.Text.Json.Serialization.JsonConverterFactory)
                {
                    throw new global::System.InvalidOperationException(string.Format("The converter '{0}' cannot return null or a JsonConverterFactory instance.", factory.GetType()));
                }
            }

            // This is either the converter passed in, when it was not a factory, or the one the
            // factory made.
            return converter;
        }

        /// <inheritdoc/>
        public override global::System.Text.Json.Serialization.Metadata.JsonTypeInfo? GetTypeInfo(global::System.Type type)
        {
            // Options routes the request to the resolver bound to it and caches the result per
            // type, so repeated calls for one type reuse one instance. The boolean is discarded
            // because a null info already signals an unsupported type.
            _ = Options.TryGetTypeInfo(type, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo? info);
            return info;
        }

        /// <summary>
        /// The resolver entry point the options call when they lack metadata for a type. Types are
        /// matched by exact Type equality, so a subclass or an unlisted type falls through to null,
        /// which tells the caller this context has nothing for it. Each branch builds fresh
        /// metadata from the options passed in, not from this context's Options property.
        /// </summary>
        global::System.Text.Json.Serialization.Metadata.JsonTypeInfo? global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver.GetTypeInfo(global::System.Type type, global::System.Text.Json.JsonSerializerOptions options)
        {
            // The order of these checks does not change the outcome, because each one compares
            // against a single distinct Type.
            if (type == typeof(bool))
            {
                return Create_Boolean(options);
            }

            if (type == typeof(global::CalneTo.Core.Policy.AIShield))
            {
                return Create_AIShield(options);
            }

            if (type == typeof(global::CalneTo.Core.Policy.AppRule))
            {
                return Create_AppRule(options);
            }

            if (type == typeof(global::CalneTo.Core.Policy.AutoPanic))
            {
                return Create_AutoPanic(options);
            }

            if (type == typeof(global::CalneTo.Core.Policy.Blocker))
            {
                return Create_Blocker(options);
            }

            if (type == typeof(global::CalneTo.Core.Policy.Browsers))
            {
                return Create_Browsers(options);
            }

            if (type == typeof(global::CalneTo.Core.Policy.ChannelMode))
            {
                return Create_ChannelMode(options);
            }

            if (type == typeof(global::CalneTo.Core.Policy.Cooldown))
            {
                return Create_Cooldown(options);
            }

            if (type == typeof(global::CalneTo.Core.Policy.DailyWindow))
            {
                return Create_DailyWindow(options);
            }

            // DailyWindow? gets its own entry because a nullable form is a different Type.
            // typeof(T?) compiles only when T is a value type, so DailyWindow and KeyHolder are
            // structs.
            if (type == typeof(global::CalneTo.Core.Policy.DailyWindow?))
            {
                return Create_NullableDailyWindow(options);
            }

            if (type == typeof(global::CalneTo.Core.Policy.KeyHolder))
            {
                return Create_KeyHolder(options);
            }

            if (type == typeof(global::CalneTo.Core.Policy.KeyHolder?))
            {
                return Create_NullableKeyHolder(options);
            }

            if (type == typeof(global::CalneTo.Core.Policy.Lists))
            {
                return Create_Lists(options);
            }

            if (type == typeof(global::CalneTo.Core.Policy.LockOpener))
            {
                return Create_LockOpener(options);
            }

            if (type == typeof(global::CalneTo.Core.Policy.Locks))
            {
                return Create_Locks(options);
            }

            if (type == typeof(global::CalneTo.Core.Policy.MacKey))
            {
                return Create_MacKey(options);
            }

            if (type == typeof(global::CalneTo.Core.Policy.Morning))
            {
                return Create_Morning(options);
            }

            if (type == typeof(global::CalneTo.Core.Policy.PolicyDocument))
            {
                return Create_PolicyDocument(options);
            }

            if (type == typeof(global::CalneTo.Core.Policy.RemovalMarker))
            {
                return Create_RemovalMarker(options);
            }

            if (type == typeof(global::CalneTo.Core.Policy.RuleKind))
            {
                return Create_RuleKind(options);
            }

            if (type == typeof(global::CalneTo.Core.Policy.SiteRule))
            {
                return Create_SiteRule(options);
            }

            if (type == typeof(global::CalneTo.Core.Policy.Sleep))
            {
                return Create_Sleep(options);
            }

            if (type == typeof(global::CalneTo.Core.Policy.Video))
            {
                return Create_Video(options);
            }

            if (type == typeof(global::CalneTo.Core.Policy.Workarounds))
            {
                return Create_Workarounds(options);
            }

            if (type == typeof(global::CalneTo.Core.Policy.YouTube))
            {
                return Create_YouTube(options);
            }

            // Collection types are matched in their exact declared form: Dictionary<string,
            // Cooldown> resolves here, but an IDictionary or a dictionary with another key type
            // does not.
            if (type == typeof(global::System.Collections.Generic.Dictionary<string, global::CalneTo.Core.Policy.Cooldown>))
            {
                return Create_DictionaryStringCooldown(options);
            }

            // The interface type IReadOnlyList<DailyWindow> itself is the key; a List<DailyWindow>
            // is a different Type and is not listed.
            if (type == typeof(global::System.Collections.Generic.IReadOnlyList<global::CalneTo.Core.Policy.DailyWindow>))
            {
                return Create_IReadOnlyListDailyWindow(options);
            }

            if (type == typeof(global::System.Collections.Generic.List<global::CalneTo.Core.Policy.AppRule>))
            {
                return Create_ListAppRule(options);
            }

            if (type == typeof(global::System.Collections.Generic.List<global::CalneTo.Core.Policy.SiteRule>))
            {
                return Create_ListSiteRule(options);
            }

            if (type == typeof(global::System.Collections.Generic.List<string>))
            {
                return Create_ListString(options);
            }

            // DateTimeOffset and DateTimeOffset? are separate Types, so each needs its own entry,
            // the same as int and long below.
            if (type == typeof(global::System.DateTimeOffset))
            {
                return Create_DateTimeOffset(options);
            }

            if (type == typeof(global::System.DateTimeOffset?))
            {
                return Create_NullableDateTimeOffset(options);
            }

            if (type == typeof(int))
            {
                return Create_Int32(options);
            }

            if (type == typeof(int?))
            {
                return Create_NullableInt32(options);
            }

            if (type == typeof(long))
            {
                return Create_Int64(options);
            }

            if (type == typeof(long?))
            {
                return Create_NullableInt64(options);
            }

            if (type == typeof(string))
            {
                return Create_String(options);
            }

            // Any other type, such as double or a list of an unlisted element type, gets null.
            return null;
        }

        /// <summary>The <see cref="global::System.Text.Json.Serialization.Metadata.JsonTypeInfo{T}"/> for <see cref="int"/>.</summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<int> Int32
        {
            // Built on first read and then kept. Options.GetTypeInfo asks the resolver bound to
            // these options, which for this context reaches Create_Int32. The cast holds because
            // that method returns JsonTypeInfo<int>.
            get => _Int32 ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<int>)Options.GetTypeInfo(typeof(int));
        }

        /// <summary>
        /// Metadata for int: a converter registered in the options wins, and the built-in
        /// Int32Converter is used only when none claims int.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<int> Create_Int32(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<int>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<int> jsonTypeInfo))
            {
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<int>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.Int32Converter);
            }
            // Stamping this context as the originating resolver records where the metadata came
            // from. It is set on both paths, including when a registered converter supplied the
            // info.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>The <see cref="global::System.Text.Json.Serialization.Metadata.JsonTypeInfo{T}"/> for <see cref="int?"/>.</summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<int?> NullableInt32
        {
            // Same lazy pattern as Int32; the first read reaches Create_NullableInt32 through the
            // options.
            get => _NullableInt32 ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<int?>)Options.GetTypeInfo(typeof(int?));
        }

        /// <summary>
        /// int? gets its own metadata. A converter that claims int? directly wins; otherwise a
        /// nullable wrapper is built around whatever converter the options hold for int.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<int?> Create_NullableInt32(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<int?>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<int?> jsonTypeInfo))
            {
                // GetNullableConverter<int> wraps the options' converter for int so that a JSON
                // null maps to a null int?, which means a registered converter for int also shapes
                // int? values.
                global::System.Text.Json.Serialization.JsonConverter jsonConverter = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.GetNullableConverter<int>(options);
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<int?>(options, jsonConverter);
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>The <see cref="global::System.Text.Json.Serialization.Metadata.JsonTypeInfo{T}"/> for <see cref="long"/>.</summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<long> Int64
        {
            // Cached on first read like Int32; the first read resolves through Create_Int64.
            get => _Int64 ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<long>)Options.GetTypeInfo(typeof(long));
        }

        /// <summary>
        /// Metadata for long, preferring a registered converter over the built-in Int64Converter.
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

        /// <summary>The <see cref="global::System.Text.Json.Serialization.Metadata.JsonTypeInfo{T}"/> for <see cref="long?"/>.</summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<long?> NullableInt64
        {
            // Cached on first read; it resolves through Create_NullableInt64.
            get => _NullableInt64 ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<long?>)Options.GetTypeInfo(typeof(long?));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<long?> Create_NullableInt64(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<long?>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<long?> jsonTypeInfo))
            {
                // As with int?, the nullable wrapper is built over the options' converter for
                // long, so a null in JSON becomes a null long?.
                global::System.Text.Json.Serialization.JsonConverter jsonConverter = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.GetNullableConverter<long>(options);
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<long?>(options, jsonConverter);
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>The <see cref="global::System.Text.Json.Serialization.Metadata.JsonTypeInfo{T}"/> for <see cref="string"/>.</summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<string> String
        {
            // Cached string metadata, resolved through Create_String on first read.
            get => _String ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<string>)Options.GetTypeInfo(typeof(string));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<string> Create_String(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<string>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<string> jsonTypeInfo))
            {
                // StringConverter is the fallback only when no registered converter claims string.
                // No nullable wrapper is needed because string is a reference type.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<string>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.StringConverter);
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

    /// <summary>
    /// JSON property names, each encoded once when the class is initialized so writers can emit it
    /// without escaping it again. The spellings are the names written to JSON, so changing one
    /// changes the format and stops matching data that used the old name.
    /// </summary>
    private static readonly global::System.Text.Json.JsonEncodedText PropName_on = global::System.Text.Json.JsonEncodedText.Encode("on"u8);
    private static readonly global::System.Text.Json.JsonEncodedText PropName_bundleID = global::System.Text.Json.JsonEncodedText.Encode("bundleID"u8);
    private static readonly global::System.Text.Json.JsonEncodedText PropName_teamID = global::System.Text.Json.JsonEncodedText.Encode("teamID"u8);
    private static readonly global::System.Text.Json.JsonEncodedText PropName_kind = global::System.Text.Json.JsonEncodedText.Encode("kind"u8);
    private static readonly global::System.Text.Json.JsonEncodedText PropName_limitMinutes = global::System.Text.Json.JsonEncodedText.Encode("limitMinutes"u8);
    private static readonly global::System.Text.Json.JsonEncodedText PropName_windows = global::System.Text.Json.JsonEncodedText.Encode("windows"u8);
    private static readonly global::System.Text.Json.JsonEncodedText PropName_threshold = global::System.Text.Json.JsonEncodedText.Encode("threshold"u8);
    private static readonly global::System.Text.Json.JsonEncodedText PropName_windowMinutes = global::System.Text.Json.JsonEncodedText.Encode("windowMinutes"u8);
    private static readonly global::System.Text.Json.JsonEncodedText PropName_adult = global::System.Text.Json.JsonEncodedText.Encode("adult"u8);
    private static readonly global::System.Text.Json.JsonEncodedText PropName_strict = global::System.Text.Json.JsonEncodedText.Encode("strict"u8);
    private static readonly global::System.Text.Json.JsonEncodedText PropName_safeDNS = global::System.Text.Json.JsonEncodedText.Encode("safeDNS"u8);
    private static readonly global::System.Text.Json.JsonEncodedText PropName_safeSearch = global::System.Text.Json.JsonEncodedText.Encode("safeSearch"u8);
    private static readonly global::System.Text.Json.JsonEncodedText PropName_youTubeStrict = global::System.Text.Json.JsonEncodedText.Encode("youTubeStrict"u8);
    private static readonly global::System.Text.Json.JsonEncodedText PropName_lockIn = global::System.Text.Json.JsonEncodedText.Encode("lockIn"u8);
    private static readonly global::System.Text.Json.JsonEncodedText PropName_requireCalneTo = global::System.Text.Json.JsonEncodedText.Encode("requireCalneTo"u8);
    private static readonly global::System.Text.Json.JsonEncodedText PropName_startedAt = global::System.Text.Json.JsonEncodedText.Encode("startedAt"u8);
    private static readonly global::System.Text.Json.JsonEncodedText PropName_endsAt = global::System.Text.Json.JsonEncodedText.Encode("endsAt"u8);
    private static readonly global::System.Text.Json.JsonEncodedText PropName_provisional = global::System.Text.Json.JsonEncodedText.Encode("provisional"u8);
    private static readonly global::System.Text.Json.JsonEncodedText PropName_sites = global::System.Text.Json.JsonEncodedText.Encode("sites"u8);
    private static readonly global::System.Text.Json.JsonEncodedText PropName_keywords = global::System.Text.Json.JsonEncodedText.Encode("keywords"u8);
    private static readonly global::System.Text.Json.JsonEncodedText PropName_allow = global::System.Text.Json.JsonEncodedText.Encode("allow"u8);
    /// <summary>
    /// Names are compared exactly as spelled: uninstallUntil and uninstallStartedAt are distinct
    /// keys, as are lockIn, locked and lockedUntil further down.
    /// </summary>
    private static readonly global::System.Text.Json.JsonEncodedText PropName_uninstallUntil = global::System.Text.Json.JsonEncodedText.Encode("uninstallUntil"u8);
    private static readonly global::System.Text.Json.JsonEncodedText PropName_uninstallStartedAt = global::System.Text.Json.JsonEncodedText.Encode("uninstallStartedAt"u8);
    private static readonly global::System.Text.Json.JsonEncodedText PropName_owner = global::System.Text.Json.JsonEncodedText.Encode("owner"u8);
    private static readonly global::System.Text.Json.JsonEncodedText PropName_cooldowns = global::System.Text.Json.JsonEncodedText.Encode("cooldowns"u8);
    private static readonly global::System.Text.Json.JsonEncodedText PropName_opener = global::System.Text.Json.JsonEncodedText.Encode("opener"u8);
    private static readonly global::System.Text.Json.JsonEncodedText PropName_holder = global::System.Text.Json.JsonEncodedText.Encode("holder"u8);
    private static readonly global::System.Text.Json.JsonEncodedText PropName_sealedAt = global::System.Text.Json.JsonEncodedText.Encode("sealedAt"u8);
    private static readonly global::System.Text.Json.JsonEncodedText PropName_account = global::System.Text.Json.JsonEncodedText.Encode("account"u8);
    private static readonly global::System.Text.Json.JsonEncodedText PropName_schema = global::System.Text.Json.JsonEncodedText.Encode("schema"u8);
    private static readonly global::System.Text.Json.JsonEncodedText PropName_version = global::System.Text.Json.JsonEncodedText.Encode("version"u8);
    private static readonly global::System.Text.Json.JsonEncodedText PropName_op = global::System.Text.Json.JsonEncodedText.Encode("op"u8);
    private static readonly global::System.Text.Json.JsonEncodedText PropName_updatedAt = global::System.Text.Json.JsonEncodedText.Encode("updatedAt"u8);
    private static readonly global::System.Text.Json.JsonEncodedText PropName_blocker = global::System.Text.Json.JsonEncodedText.Encode("blocker"u8);
    private static readonly global::System.Text.Json.JsonEncodedText PropName_lists = global::System.Text.Json.JsonEncodedText.Encode("lists"u8);
    private static readonly global::System.Text.Json.JsonEncodedText PropName_apps = global::System.Text.Json.JsonEncodedText.Encode("apps"u8);
    private static readonly global::System.Text.Json.JsonEncodedText PropName_workarounds = global::System.Text.Json.JsonEncodedText.Encode("workarounds"u8);
    private static readonly global::System.Text.Json.JsonEncodedText PropName_sleep = global::System.Text.Json.JsonEncodedText.Encode("sleep"u8);
    private static readonly global::System.Text.Json.JsonEncodedText PropName_morning = global::System.Text.Json.JsonEncodedText.Encode("morning"u8);
    /// <summary>
    /// sosUntil keeps its mixed casing exactly, because JsonEncodedText stores the spelling it is
    /// given and no naming policy is applied to these fields.
    /// </summary>
    private static readonly global::System.Text.Json.JsonEncodedText PropName_sosUntil = global::System.Text.Json.JsonEncodedText.Encode("sosUntil"u8);
    private static readonly global::System.Text.Json.JsonEncodedText PropName_autoPanic = global::System.Text.Json.JsonEncodedText.Encode("autoPanic"u8);
    private static readonly global::System.Text.Json.JsonEncodedText PropName_aiShield = global::System.Text.Json.JsonEncodedText.Encode("aiShield"u8);
    private static readonly global::System.Text.Json.JsonEncodedText PropName_locks = global::System.Text.Json.JsonEncodedText.Encode("locks"u8);
    private static readonly global::System.Text.Json.JsonEncodedText PropName_key = global::System.Text.Json.JsonEncodedText.Encode("key"u8);
    private static readonly global::System.Text.Json.JsonEncodedText PropName_browsers = global::System.Text.Json.JsonEncodedText.Encode("browsers"u8);
    private static readonly global::System.Text.Json.JsonEncodedText PropName_knownApps = global::System.Text.Json.JsonEncodedText.Encode("knownApps"u8);
    private static readonly global::System.Text.Json.JsonEncodedText PropName_video = global::System.Text.Json.JsonEncodedText.Encode("video"u8);
    /// <summary>
    /// youtube here and youtubeShorts below differ in case from the YouTube type name; only the
    /// literal in each field is encoded.
    /// </summary>
    private static readonly global::System.Text.Json.JsonEncodedText PropName_youtube = global::System.Text.Json.JsonEncodedText.Encode("youtube"u8);
    private static readonly global::System.Text.Json.JsonEncodedText PropName_product = global::System.Text.Json.JsonEncodedText.Encode("product"u8);
    private static readonly global::System.Text.Json.JsonEncodedText PropName_at = global::System.Text.Json.JsonEncodedText.Encode("at"u8);
    private static readonly global::System.Text.Json.JsonEncodedText PropName_before = global::System.Text.Json.JsonEncodedText.Encode("before"u8);
    private static readonly global::System.Text.Json.JsonEncodedText PropName_host = global::System.Text.Json.JsonEncodedText.Encode("host"u8);
    private static readonly global::System.Text.Json.JsonEncodedText PropName_window = global::System.Text.Json.JsonEncodedText.Encode("window"u8);
    private static readonly global::System.Text.Json.JsonEncodedText PropName_allowApps = global::System.Text.Json.JsonEncodedText.Encode("allowApps"u8);
    private static readonly global::System.Text.Json.JsonEncodedText PropName_locked = global::System.Text.Json.JsonEncodedText.Encode("locked"u8);
    private static readonly global::System.Text.Json.JsonEncodedText PropName_lockedUntil = global::System.Text.Json.JsonEncodedText.Encode("lockedUntil"u8);
    private static readonly global::System.Text.Json.JsonEncodedText PropName_youtubeShorts = global::System.Text.Json.JsonEncodedText.Encode("youtubeShorts"u8);
    private static readonly global::System.Text.Json.JsonEncodedText PropName_instagramReels = global::System.Text.Json.JsonEncodedText.Encode("instagramReels"u8);
    private static readonly global::System.Text.Json.JsonEncodedText PropName_tiktok = global::System.Text.Json.JsonEncodedText.Encode("tiktok"u8);
    private static readonly global::System.Text.Json.JsonEncodedText PropName_privateWindows = global::System.Text.Json.JsonEncodedText.Encode("privateWindows"u8);
    private static readonly global::System.Text.Json.JsonEncodedText PropName_newBrowsers = global::System.Text.Json.JsonEncodedText.Encode("newBrowsers"u8);
    private static readonly global::System.Text.Json.JsonEncodedText PropName_vpnApps = global::System.Text.Json.JsonEncodedText.Encode("vpnApps"u8);
    private static readonly global::System.Text.Json.JsonEncodedText PropName_virtualMachines = global::System.Text.Json.JsonEncodedText.Encode("virtualMachines"u8);
    private static readonly global::System.Text.Json.JsonEncodedText PropName_newApps = global::System.Text.Json.JsonEncodedText.Encode("newApps"u8);
    private static readonly global::System.Text.Json.JsonEncodedText PropName_mirroring = global::System.Text.Json.JsonEncodedText.Encode("mirroring"u8);
    private static readonly global::System.Text.Json.JsonEncodedText PropName_channelMode = global::System.Text.Json.JsonEncodedText.Encode("channelMode"u8);
    /// <summary>
    /// Each distinct name is held in one field, so any type with a property of that name can reuse
    /// the same encoded text.
    /// </summary>
    private static readonly global::System.Text.Json.JsonEncodedText PropName_channels = global::System.Text.Json.JsonEncodedText.Encode("channels"u8);
    }
}
