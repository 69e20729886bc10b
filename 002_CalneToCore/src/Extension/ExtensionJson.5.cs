/*
 * Supplies the serialization metadata for the message types named in the attributes on the class,
 * and for the lists, dates, whole numbers and strings those messages hold. A caller asks Options
 * for a type, and the options reach the resolver method at the end of the class, which matches the
 * exact type and calls one Create_ method. Each Create_ method first looks through
 * options.Converters for a converter that accepts the type and wraps it if one is found. Otherwise
 * it builds list metadata around a handler that writes the array directly, or value metadata
 * around a built-in converter. Every result is marked with this context as its origin, and each
 * public property caches the options' answer in a field the first time it is read.
 */
using System;
using System.Buffers;
using System.Buffers.Text;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Converters;
using System.Text.Json.Serialization.Metadata;

namespace CalneTo.Core.Extension
{
    [JsonSerializable(typeof(global::CalneTo.Core.Extension.BeatAsk))]
    [JsonSerializable(typeof(global::CalneTo.Core.Extension.ExtensionView))]
    [JsonSerializable(typeof(global::CalneTo.Core.Extension.WatchAsk))]
    [JsonSerializable(typeof(global::CalneTo.Core.Extension.HostRequest))]
    [JsonSerializable(typeof(global::CalneTo.Core.Extension.SiteUsage))]
    [JsonSerializable(typeof(global::CalneTo.Core.Extension.CopiesReport))]
    [JsonSerializable(typeof(global::CalneTo.Core.Extension.BrowsersStatus))]
    [JsonSerializable(typeof(global::CalneTo.Core.Extension.TakenRequests))]
    [JsonSerializable(typeof(global::CalneTo.Core.Extension.AppliedRequests))]
    [JsonSourceGenerationOptions(
        DefaultIgnoreCondition = global::System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
        Converters = new global::System.Type[] {typeof(global::System.Text.Json.Serialization.JsonStringEnumConverter<global::CalneTo.Core.Extension.HostRequestKind>)})]
    public sealed partial class ExtensionJson : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        // Builds the contract for a read-only list of HostRequest; the resolver method below calls
        // it for exactly typeof(IReadOnlyList<HostRequest>), and the IReadOnlyListHostRequest
        // property reaches it through Options.
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::CalneTo.Core.Extension.HostRequest>> Create_IReadOnlyListHostRequest(global::System.Text.Json.JsonSerializerOptions options)
        {
            // A converter registered in options.Converters takes priority: if one accepts this
            // list type, its wrapped metadata is used as is and the collection setup below is
            // skipped.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.IReadOnlyList<global::CalneTo.Core.Extension.HostRequest>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::CalneTo.Core.Extension.HostRequest>> jsonTypeInfo))
            {
                // No creator is supplied because the declared type is an interface with no
                // constructor of its own; writing goes through the handler named here.
                global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.IReadOnlyList<global::CalneTo.Core.Extension.HostRequest>> collectionInfo = new()
                {
                    ObjectCreator = null,
                    SerializeHandler = IReadOnlyListHostRequestSerializeHandler
                };

                // Registers the list with HostRequest as its element type, so each element is
                // resolved through the same options when no fast handler is used.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateIEnumerableInfo<global::System.Collections.Generic.IReadOnlyList<global::CalneTo.Core.Extension.HostRequest>, global::CalneTo.Core.Extension.HostRequest>(options, collectionInfo);
                // Assigning default to this nullable setting leaves no per-type override, so the
                // number handling configured on the options applies to the list.
                jsonTypeInfo.NumberHandling = default;
            }
            // Set after both branches, so metadata built around a runtime converter is also tied
            // to this context as its resolver.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        // Writes the list straight to the writer without going through a converter, handing each
        // element to the HostRequest handler so the element's own rules, such as dropping null
        // properties, still apply.
        private void IReadOnlyListHostRequestSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::System.Collections.Generic.IReadOnlyList<global::CalneTo.Core.Extension.HostRequest>? value)
        {
            // A null list becomes the JSON literal null rather than an empty array; an empty list
            // falls through and becomes [].
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            // Start and end are paired around the loop so that a list of two requests writes "[
            // {...}, {...} ]" in the same order the list enumerates them.
            writer.WriteStartArray();

            // Enumerates through the interface, so the elements come out in the order the list's
            // enumerator gives them.
            foreach (global::CalneTo.Core.Extension.HostRequest item0 in value)
            {
                HostRequestSerializeHandler(writer, item0);
            }

            writer.WriteEndArray();
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract for <see cref="System.Collections.Generic.IReadOnlyList{SitesToday.Site}"/>.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::SitesToday.Site>> IReadOnlyListSite => _IReadOnlyListSite ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::SitesToday.Site>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.IReadOnlyList<global::SitesToday.Site>));

        // Same two-branch pattern as the HostRequest list, for lists of SitesToday.Site: a
        // registered converter wins, otherwise the list is written by the handler below.
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::SitesToday.Site>> Create_IReadOnlyListSite(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.IReadOnlyList<global::SitesToday.Site>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::SitesToday.Site>> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.IReadOnlyList<global::SitesToday.Site>> collectionInfo = new()
                {
                    ObjectCreator = null,
                    SerializeHandler = IReadOnlyListSiteSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateIEnumerableInfo<global::System.Collections.Generic.IReadOnlyList<global::SitesToday.Site>, global::SitesToday.Site>(options, collectionInfo);
                jsonTypeInfo.NumberHandling = default;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        // A null list writes null, an empty one writes [], and each Site is passed to the Site
        // handler in list order.
        private void IReadOnlyListSiteSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::System.Collections.Generic.IReadOnlyList<global::SitesToday.Site>? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartArray();

            foreach (global::SitesToday.Site item0 in value)
            {
                SiteSerializeHandler(writer, item0);
            }

            writer.WriteEndArray();
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract for <see cref="System.Collections.Generic.IReadOnlyList{CalneTo.Core.Extension.CalneToCopy}"/>.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::CalneTo.Core.Extension.CalneToCopy>> IReadOnlyListCalneToCopy => _IReadOnlyListCalneToCopy ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::CalneTo.Core.Extension.CalneToCopy>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.IReadOnlyList<global::CalneTo.Core.Extension.CalneToCopy>));

        // Contract for read-only lists of CalneToCopy, built the same way; a matching converter in
        // the options replaces the array handler entirely.
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::CalneTo.Core.Extension.CalneToCopy>> Create_IReadOnlyListCalneToCopy(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.IReadOnlyList<global::CalneTo.Core.Extension.CalneToCopy>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::CalneTo.Core.Extension.CalneToCopy>> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.IReadOnlyList<global::CalneTo.Core.Extension.CalneToCopy>> collectionInfo = new()
                {
                    ObjectCreator = null,
                    SerializeHandler = IReadOnlyListCalneToCopySerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateIEnumerableInfo<global::System.Collections.Generic.IReadOnlyList<global::CalneTo.Core.Extension.CalneToCopy>, global::CalneTo.Core.Extension.CalneToCopy>(options, collectionInfo);
                jsonTypeInfo.NumberHandling = default;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        // Writes null for a null list, otherwise one array whose elements come from the CalneToCopy
        // handler, one per list item.
        private void IReadOnlyListCalneToCopySerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::System.Collections.Generic.IReadOnlyList<global::CalneTo.Core.Extension.CalneToCopy>? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartArray();

            foreach (global::CalneTo.Core.Extension.CalneToCopy item0 in value)
            {
                CalneToCopySerializeHandler(writer, item0);
            }

            writer.WriteEndArray();
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract for <see cref="System.Collections.Generic.IReadOnlyList{string}"/>.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<string>> IReadOnlyListString => _IReadOnlyListString ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<string>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.IReadOnlyList<string>));

        // Contract for read-only string lists; elements need no nested handler, so the array
        // handler below writes them itself.
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<string>> Create_IReadOnlyListString(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.IReadOnlyList<string>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<string>> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.IReadOnlyList<string>> collectionInfo = new()
                {
                    ObjectCreator = null,
                    SerializeHandler = IReadOnlyListStringSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateIEnumerableInfo<global::System.Collections.Generic.IReadOnlyList<string>, string>(options, collectionInfo);
                jsonTypeInfo.NumberHandling = default;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        // For a list of "a" and "b" this writes ["a","b"]; a null list writes null and an empty
        // one writes [].
        private void IReadOnlyListStringSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::System.Collections.Generic.IReadOnlyList<string>? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartArray();

            foreach (string item0 in value)
            {
                // The writer escapes each string with its encoder, and a null element in the list
                // becomes a JSON null inside the array.
                writer.WriteStringValue(item0);
            }

            writer.WriteEndArray();
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract for <see cref="global::System.DateTimeOffset"/>.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.DateTimeOffset> DateTimeOffset => _DateTimeOffset ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.DateTimeOffset>)Options.GetTypeInfo(typeof(global::System.DateTimeOffset));

        // DateTimeOffset values use the library's built-in converter, which writes ISO 8601 text,
        // unless the options hold a converter that accepts DateTimeOffset.
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.DateTimeOffset> Create_DateTimeOffset(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.DateTimeOffset>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.DateTimeOffset> jsonTypeInfo))
            {
                // A value contract has no properties; the converter alone reads and writes the
                // whole value.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::System.DateTimeOffset>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.DateTimeOffsetConverter);
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract for <see cref="global::System.DateTimeOffset"/>.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.DateTimeOffset?> NullableDateTimeOffset => _NullableDateTimeOffset ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.DateTimeOffset?>)Options.GetTypeInfo(typeof(global::System.DateTimeOffset?));

        // Contract for a nullable DateTimeOffset, built by wrapping the non-null converter rather
        // than using a separate one.
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.DateTimeOffset?> Create_NullableDateTimeOffset(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.DateTimeOffset?>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.DateTimeOffset?> jsonTypeInfo))
            {
                // The nullable wrapper writes JSON null when there is no value and otherwise hands
                // the value to the DateTimeOffset converter resolved from these same options, so a
                // custom DateTimeOffset converter also governs the nullable form.
                global::System.Text.Json.Serialization.JsonConverter<global::System.DateTimeOffset?> nullableConverter = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.GetNullableConverter<global::System.DateTimeOffset>(options);
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::System.DateTimeOffset?>(options, nullableConverter);
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract for <see cref="int"/>.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<int> Int32 => _Int32 ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<int>)Options.GetTypeInfo(typeof(int));

        // Whole numbers of type int use the built-in converter, which writes them as JSON numbers
        // such as 42; a matching custom converter in the options replaces it.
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
        /// Defines the source generated JSON serialization contract for <see cref="int"/>.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<int?> NullableInt32 => _NullableInt32 ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<int?>)Options.GetTypeInfo(typeof(int?));

        // Nullable int wraps the int converter obtained from the options: a missing value writes
        // null and 7 writes 7.
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<int?> Create_NullableInt32(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<int?>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<int?> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.JsonConverter<int?> nullableConverter = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.GetNullableConverter<int>(options);
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<int?>(options, nullableConverter);
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract for <see cref="long"/>.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<long> Int64 => _Int64 ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<long>)Options.GetTypeInfo(typeof(long));

        // 64-bit counts use the built-in long converter unless the options supply one that accepts
        // long.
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
        /// Defines the source generated JSON serialization contract for <see cref="long"/>.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<long?> NullableInt64 => _NullableInt64 ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<long?>)Options.GetTypeInfo(typeof(long?));

        // Nullable long is the long converter with a null check in front, resolved through the
        // options so any replacement for long carries over.
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<long?> Create_NullableInt64(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<long?>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<long?> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.JsonConverter<long?> nullableConverter = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.GetNullableConverter<long>(options);
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<long?>(options, nullableConverter);
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract for <see cref="string"/>.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<string> String => _String ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<string>)Options.GetTypeInfo(typeof(string));

        // Plain strings use the built-in string converter unless the options hold a converter that
        // accepts string, which would then also be used wherever this contract is looked up.
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<string> Create_String(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<string>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<string> jsonTypeInfo))
            {
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<string>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.StringConverter);
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        // Exposes s_defaultOptions to the base class as the options the handlers in this class
        // were written against.
        protected override global::System.Text.Json.JsonSerializerOptions GeneratedSerializerOptions { get; } = s_defaultOptions;

        /// <summary>
        /// The default <see cref="global::System.Text.Json.JsonSerializerOptions"/> and <see cref="global::System.Text.Json.Serialization.JsonSerializerContext"/> instance.
        /// </summary>
        public ExtensionJson() : base(null)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="global::CalneTo.Core.Extension.ExtensionJson"/> class.
        /// </summary>
        /// <param name="options">Options to bind to the instance.</param>
        public ExtensionJson(global::System.Text.Json.JsonSerializerOptions options) : base(options)
        {
        }

        // Shared by every Create_ method: returns true with ready metadata when the options carry
        // a converter for the type, and false when the caller must build its own.
        private static bool TryGetTypeInfoForRuntimeCustomConverter<TJsonMetadataType>(global::System.Text.Json.JsonSerializerOptions options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<TJsonMetadataType> jsonTypeInfo)
        {
            // Looks only at converters registered on the options instance passed in, not at any
            // converter fixed on a property.
            global::System.Text.Json.Serialization.JsonConverter? converter = GetRuntimeConverterForType(typeof(TJsonMetadataType), options);
            if (converter != null)
            {
                // The found converter becomes the whole contract for the type, so no property or
                // element metadata from this class is used for it.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<TJsonMetadataType>(options, converter);
                return true;
            }
            // On false the out value is null, and every caller assigns its own metadata in the
            // false branch before touching it.
            jsonTypeInfo = null;
            return false;
        }

        // Returns the first converter in options.Converters that accepts the type, already
        // expanded if it is a factory, or null when none does.
        private static global::System.Text.Json.Serialization.JsonConverter? GetRuntimeConverterForType(global::System.Type type, global::System.Text.Json.JsonSerializerOptions options)
        {
            // Order matters: if two converters both accept a type, the one registered earlier
            // wins.
            for (int i = 0; i < options.Converters.Count; i++)
            {
                global::System.Text.Json.Serialization.JsonConverter? converter = options.Converters[i];
                // Null entries in the converter list are skipped instead of causing an exception.
                if (converter != null && converter.CanConvert(type))
                {
                    // CanConvert was just checked in the loop, so the expansion is told not to
                    // check it again.
                    return ExpandConverter(type, converter, options, validateCanConvert: false);
                }
            }

            // Reached with an empty converter list or when no entry accepts the type, as with a
            // list of [null, C] where C rejects typeof(int).
            return null;
        }

        // Turns a converter that may be a factory into one that handles exactly the given type,
        // throwing if that cannot be done.
        private static global::System.Text.Json.Serialization.JsonConverter ExpandConverter(global::System.Type type, global::System.Text.Json.Serialization.JsonConverter converter, global::System.Text.Json.JsonSerializerOptions options, bool validateCanConvert = true)
        {
            // Only called with validation on by other callers; the lookup above passes false
            // because it has already confirmed compatibility.
            if (validateCanConvert && !converter.CanConvert(type))
            {
                throw new global::System.InvalidOperationException(string.Format("The converter '{0}' is not compatible with the type '{1}'.", converter.GetType(), type));
            }

            // A factory cannot convert values by itself; for example the
            // JsonStringEnumConverter<HostRequestKind> named in the class attributes is a factory,
            // and for HostRequestKind it is asked here for a concrete converter.
            if (converter is global::System.Text.Json.Serialization.JsonConverterFactory factory)
            {
                // The factory receives the same options, so a converter it builds can look up
                // further converters consistently.
                converter = factory.CreateConverter(type, options);
                // A factory that returns null or yet another factory would leave no usable
                // converter, so both cases stop here with an error naming the factory.
                if (converter is null or global::System.Text.Json.Serialization.JsonConverterFactory)
                {
                    throw new global::System.InvalidOperationException(string.Format("The converter '{0}' cannot return null or a JsonConverterFactory instance.", factory.GetType()));
                }
            }

            // Either the original non-factory converter or the concrete one the factory produced.
            return converter;
        }

        /// <inheritdoc/>
        public override global::System.Text.Json.Serialization.Metadata.JsonTypeInfo? GetTypeInfo(global::System.Type type)
        {
            // Goes through Options so the answer comes from the options' own lookup and cache,
            // which in turn reaches the resolver method below.
            Options.TryGetTypeInfo(type, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo? typeInfo);
            // Returns null, rather than throwing, when the options cannot resolve the type.
            return typeInfo;
        }

        // Resolver entry point called by the options: each supported type is matched by exact
        // equality and sent to its Create_ method with the options doing the asking, and anything
        // else returns null.
        global::System.Text.Json.Serialization.Metadata.JsonTypeInfo? global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver.GetTypeInfo(global::System.Type type, global::System.Text.Json.JsonSerializerOptions options)
        {
            // Checks compare exact types, so their order does not change the result; bool and
            // bool? are separate entries because a nullable type is a distinct type.
            if (type == typeof(bool))
            {
                return Create_Boolean(options);
            }
            // The nullable form gets its own contract even though it shares the underlying bool
            // handling.
            if (type == typeof(bool?))
            {
                return Create_NullableBoolean(options);
            }
            if (type == typeof(global::CalneTo.Core.Extension.AppliedRequests))
            {
                return Create_AppliedRequests(options);
            }
            if (type == typeof(global::CalneTo.Core.Extension.Beat))
            {
                return Create_Beat(options);
            }
            if (type == typeof(global::CalneTo.Core.Extension.BeatAsk))
            {
                return Create_BeatAsk(options);
            }
            if (type == typeof(global::CalneTo.Core.Extension.BrowserCopiesEntry))
            {
                return Create_BrowserCopiesEntry(options);
            }
            if (type == typeof(global::CalneTo.Core.Extension.BrowserLinkStatus))
            {
                return Create_BrowserLinkStatus(options);
            }
            if (type == typeof(global::CalneTo.Core.Extension.BrowsersStatus))
            {
                return Create_BrowsersStatus(options);
            }
            if (type == typeof(global::CalneTo.Core.Extension.CopiesReport))
            {
                return Create_CopiesReport(options);
            }
            if (type == typeof(global::CalneTo.Core.Extension.ExtensionView))
            {
                return Create_ExtensionView(options);
            }
            if (type == typeof(global::CalneTo.Core.Extension.HostRequest))
            {
                return Create_HostRequest(options);
            }
            if (type == typeof(global::CalneTo.Core.Extension.HostRequestKind))
            {
                return Create_HostRequestKind(options);
            }
            // SitesToday is matched as a type in the global namespace, apart from the
            // CalneTo.Core.Extension message types above it.
            if (type == typeof(global::SitesToday))
            {
                return Create_SitesToday(options);
            }
            // The nested Site type is matched on its own, since list elements are resolved
            // separately from the type that contains them.
            if (type == typeof(global::SitesToday.Site))
            {
                return Create_Site(options);
            }
            if (type == typeof(global::CalneTo.Core.Extension.SiteUsage))
            {
                return Create_SiteUsage(options);
            }
            if (type == typeof(global::CalneTo.Core.Extension.CalneToCopy))
            {
                return Create_CalneToCopy(options);
            }
            if (type == typeof(global::CalneTo.Core.Extension.TakenRequests))
            {
                return Create_TakenRequests(options);
            }
            if (type == typeof(global::CalneTo.Core.Extension.WatchAsk))
            {
                return Create_WatchAsk(options);
            }
            // Only the interface type itself matches: typeof(List<BrowserCopiesEntry>) or an array
            // of the same element type falls through to null.
            if (type == typeof(global::System.Collections.Generic.IReadOnlyList<global::CalneTo.Core.Extension.BrowserCopiesEntry>))
            {
                return Create_IReadOnlyListBrowserCopiesEntry(options);
            }
            if (type == typeof(global::System.Collections.Generic.IReadOnlyList<global::CalneTo.Core.Extension.BrowserLinkStatus>))
            {
                return Create_IReadOnlyListBrowserLinkStatus(options);
            }
            if (type == typeof(global::System.Collections.Generic.IReadOnlyList<global::CalneTo.Core.Extension.HostRequest>))
            {
                return Create_IReadOnlyListHostRequest(options);
            }
            if (type == typeof(global::System.Collections.Generic.IReadOnlyList<global::SitesToday.Site>))
            {
                return Create_IReadOnlyListSite(options);
            }
            if (type == typeof(global::System.Collections.Generic.IReadOnlyList<global::CalneTo.Core.Extension.CalneToCopy>))
            {
                return Create_IReadOnlyListCalneToCopy(options);
            }
            if (type == typeof(global::System.Collections.Generic.IReadOnlyList<string>))
            {
                return Create_IReadOnlyListString(options);
            }
            // Date and number types follow the message types; each plain type is followed by its
            // nullable form.
            if (type == typeof(global::System.DateTimeOffset))
            {
                return Create_DateTimeOffset(options);
            }
            if (type == typeof(global::System.DateTimeOffset?))
            {
                return Create_NullableDateTimeOffset(options);
            }
            // Every number contract is built against the options passed in, so two options
            // instances can receive different metadata for int.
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
            // Null tells the options this resolver has nothing for the type, so a combined
            // resolver can try the next one or the lookup fails.
            return null;
        }
    }
}
