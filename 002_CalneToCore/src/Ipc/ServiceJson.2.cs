/*
 * Builds the property metadata System.Text.Json needs to write a
 * CalneTo.Core.Extension.BrowserLinkStatus as a JSON object, using typed getter delegates instead of
 * discovering members by reflection. BrowserLinkStatusPropInit fills one JsonPropertyInfo entry
 * per status property, and each entry pairs a getter with a camelCase JSON name and a deferred
 * reflection lookup for the property's attributes. The order of the array is the order in which
 * keys are written, from browser through twoCopies. ServiceJson derives from JsonSerializerContext
 * and implements IJsonTypeInfoResolver, the interface serializer options use to look up type
 * metadata. Every entry is tied to the JsonSerializerOptions passed in, so those options must
 * already exist when the method runs.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

#nullable disable annotations
#nullable disable warnings

namespace CalneTo.Core.Ipc
{
    internal sealed partial class ServiceJson : JsonSerializerContext,
        IJsonTypeInfoResolver
    {
        /// <summary>
        /// Returns the complete property list for BrowserLinkStatus, bound to the given options.
        /// Each entry follows the same steps: describe the property in a JsonPropertyInfoValues,
        /// turn it into a JsonPropertyInfo with JsonMetadataServices.CreatePropertyInfo, and store
        /// it at the next index. For an instance with Browser = "a", Running = true and Profiles =
        /// 2, the output starts {"browser":"a","running":true,... and places "profiles":2 in
        /// seventh position. Reordering the assignments changes the key order in the JSON; the keys
        /// are not sorted.
        /// </summary>
        private static JsonPropertyInfo[] BrowserLinkStatusPropInit(JsonSerializerOptions options)
        {
            // The length must equal the number of properties set below, indices 0 to 17. If a
            // property is added without growing the array, the new index throws
            // IndexOutOfRangeException. If the array is grown without filling the new slot, a null
            // entry is left in the list.
            var properties = new JsonPropertyInfo[18];
            // Entry 0, the string Browser. Setter throws InvalidOperationException whenever it is
            // called, so this metadata can read the value but cannot assign it. Converter,
            // IgnoreCondition and NumberHandling are null, so the converter for string and the
            // ignore and number rules come from the options rather than from this property.
            var propertyInfo = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(
                    CalneTo.Core.Extension.BrowserLinkStatus),
                Converter = null,
                Getter = static obj =>
                    ((CalneTo.Core.Extension.BrowserLinkStatus) obj).Browser,
                Setter = static (obj, value) =>
                    throw new System.InvalidOperationException(
                        "Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Browser",
                JsonPropertyName = "browser",
                AttributeProviderFactory = static () =>
                    typeof(CalneTo.Core.Extension.BrowserLinkStatus).GetProperty(
                        "Browser",
                        System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic,
                        null,
                        typeof(string),
                        System.Array.Empty<System.Type>(),
                        null),
            };
            // CreatePropertyInfo copies the description into a JsonPropertyInfo owned by these
            // options. The nullability flags are set on the result afterwards because they are not
            // part of JsonPropertyInfoValues.
            properties[0] = JsonMetadataServices.CreatePropertyInfo(options, propertyInfo);
            // Marks the Browser getter as non-nullable. When the options have
            // RespectNullableAnnotations turned on, writing a status whose Browser is null throws
            // instead of emitting "browser":null. With that option off, null is written normally.
            properties[0].IsGetNullable = false;
            // The same rule for reading: with RespectNullableAnnotations on, a JSON null for
            // "browser" is rejected. Only Browser and Door receive these two flags. Ask, Version
            // and State are left at the library default, so they may hold null.
            properties[0].IsSetNullable = false;
            // Entry 1, Running, is a non-nullable bool and is written as true or false. No
            // nullability flags are needed because a bool value cannot be null.
            var propertyInfo2 = new JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(
                    CalneTo.Core.Extension.BrowserLinkStatus),
                Converter = null,
                Getter = static obj =>
                    ((CalneTo.Core.Extension.BrowserLinkStatus) obj).Running,
                Setter = static (obj, value) =>
                    throw new System.InvalidOperationException(
                        "Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Running",
                JsonPropertyName = "running",
                AttributeProviderFactory = static () =>
                    typeof(CalneTo.Core.Extension.BrowserLinkStatus).GetProperty(
                        "Running",
                        System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic,
                        null,
                        typeof(bool),
                        System.Array.Empty<System.Type>(),
                        null),
            };
            // Stored at index 1, so "running" always comes directly after "browser".
            properties[1] = JsonMetadataServices.CreatePropertyInfo(options, propertyInfo2);
            // Entry 2, the string Door, configured the same way as Browser, including the getter
            // and the throwing setter.
            var propertyInfo3 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(
                    CalneTo.Core.Extension.BrowserLinkStatus),
                Converter = null,
                Getter = static obj =>
                    ((CalneTo.Core.Extension.BrowserLinkStatus) obj).Door,
                Setter = static (obj, value) =>
                    throw new System.InvalidOperationException(
                        "Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Door",
                JsonPropertyName = "door",
                AttributeProviderFactory = static () =>
                    typeof(CalneTo.Core.Extension.BrowserLinkStatus).GetProperty(
                        "Door",
                        System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic,
                        null,
                        typeof(string),
                        System.Array.Empty<System.Type>(),
                        null),
            };
            // Stored at index 2, so "door" is written as the third key.
            properties[2] = JsonMetadataServices.CreatePropertyInfo(options, propertyInfo3);
            // As with Browser, a null Door is rejected on write when RespectNullableAnnotations is
            // on.
            properties[2].IsGetNullable = false;
            properties[2].IsSetNullable = false;
            // Entry 3, the string Ask. Unlike Browser and Door, no nullability flags are set after
            // creation, so a null Ask is written as "ask":null unless the options ignore null
            // values.
            var propertyInfo4 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(
                    CalneTo.Core.Extension.BrowserLinkStatus),
                Converter = null,
                Getter = static obj =>
                    ((CalneTo.Core.Extension.BrowserLinkStatus) obj).Ask,
                Setter = static (obj, value) =>
                    throw new System.InvalidOperationException(
                        "Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Ask",
                JsonPropertyName = "ask",
                AttributeProviderFactory = static () =>
                    typeof(CalneTo.Core.Extension.BrowserLinkStatus).GetProperty(
                        "Ask",
                        System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic,
                        null,
                        typeof(string),
                        System.Array.Empty<System.Type>(),
                        null),
            };
            // Stored at index 3. Ask is the first string entry that keeps the default nullability.
            properties[3] = JsonMetadataServices.CreatePropertyInfo(options, propertyInfo4);
            // Entry 4, LastBeat, a nullable DateTimeOffset. With no converter set, a present value
            // is written in the library's ISO 8601 form, including the offset. A missing value is
            // written as null unless the options' ignore condition drops null values.
            var propertyInfo5 = new JsonPropertyInfoValues<System.DateTimeOffset?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(
                    CalneTo.Core.Extension.BrowserLinkStatus),
                Converter = null,
                Getter = static obj =>
                    ((CalneTo.Core.Extension.BrowserLinkStatus) obj).LastBeat,
                Setter = static (obj, value) =>
                    throw new System.InvalidOperationException(
                        "Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "LastBeat",
                JsonPropertyName = "lastBeat",
                AttributeProviderFactory = static () =>
                    typeof(CalneTo.Core.Extension.BrowserLinkStatus).GetProperty(
                        "LastBeat",
                        System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic,
                        null,
                        typeof(System.DateTimeOffset?),
                        System.Array.Empty<System.Type>(),
                        null),
            };
            // Stored at index 4. The reflection lookup in AttributeProviderFactory asks for a
            // property of type DateTimeOffset? with no index parameters, so the lookup only
            // matches if the property keeps that exact type.
            properties[4] = JsonMetadataServices.CreatePropertyInfo(options, propertyInfo5);
            // Entry 5, Talking, a plain bool, configured the same way as Running.
            var propertyInfo6 = new JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(
                    CalneTo.Core.Extension.BrowserLinkStatus),
                Converter = null,
                Getter = static obj =>
                    ((CalneTo.Core.Extension.BrowserLinkStatus) obj).Talking,
                Setter = static (obj, value) =>
                    throw new System.InvalidOperationException(
                        "Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Talking",
                JsonPropertyName = "talking",
                AttributeProviderFactory = static () =>
                    typeof(CalneTo.Core.Extension.BrowserLinkStatus).GetProperty(
                        "Talking",
                        System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic,
                        null,
                        typeof(bool),
                        System.Array.Empty<System.Type>(),
                        null),
            };
            // Stored at index 5, so "talking" follows "lastBeat".
            properties[5] = JsonMetadataServices.CreatePropertyInfo(options, propertyInfo6);
            // Entry 6, Profiles, a non-nullable int. NumberHandling is null, so the options decide
            // whether the number is written as a JSON number or as a quoted string.
            var propertyInfo7 = new JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(
                    CalneTo.Core.Extension.BrowserLinkStatus),
                Converter = null,
                Getter = static obj =>
                    ((CalneTo.Core.Extension.BrowserLinkStatus) obj).Profiles,
                Setter = static (obj, value) =>
                    throw new System.InvalidOperationException(
                        "Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Profiles",
                JsonPropertyName = "profiles",
                AttributeProviderFactory = static () =>
                    typeof(CalneTo.Core.Extension.BrowserLinkStatus).GetProperty(
                        "Profiles",
                        System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic,
                        null,
                        typeof(int),
                        System.Array.Empty<System.Type>(),
                        null),
            };
            // Stored at index 6. A value of 0 is still written as "profiles":0, because the ignore
            // rule comes from the options and the default writes default values.
            properties[6] = JsonMetadataServices.CreatePropertyInfo(options, propertyInfo7);
            // Entry 7, the string Version. It keeps the default nullability, so a null Version is
            // written as null, as with Ask.
            var propertyInfo8 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(
                    CalneTo.Core.Extension.BrowserLinkStatus),
                Converter = null,
                Getter = static obj =>
                    ((CalneTo.Core.Extension.BrowserLinkStatus) obj).Version,
                Setter = static (obj, value) =>
                    throw new System.InvalidOperationException(
                        "Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Version",
                JsonPropertyName = "version",
                AttributeProviderFactory = static () =>
                    typeof(CalneTo.Core.Extension.BrowserLinkStatus).GetProperty(
                        "Version",
                        System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic,
                        null,
                        typeof(string),
                        System.Array.Empty<System.Type>(),
                        null),
            };
            // Stored at index 7, so "version" comes after "profiles".
            properties[7] = JsonMetadataServices.CreatePropertyInfo(options, propertyInfo8);
            // Entry 8, the string State, also left nullable. Its value is passed through as a
            // string with no mapping to an enum.
            var propertyInfo9 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(
                    CalneTo.Core.Extension.BrowserLinkStatus),
                Converter = null,
                Getter = static obj =>
                    ((CalneTo.Core.Extension.BrowserLinkStatus) obj).State,
                Setter = static (obj, value) =>
                    throw new System.InvalidOperationException(
                        "Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "State",
                JsonPropertyName = "state",
                AttributeProviderFactory = static () =>
                    typeof(CalneTo.Core.Extension.BrowserLinkStatus).GetProperty(
                        "State",
                        System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic,
                        null,
                        typeof(string),
                        System.Array.Empty<System.Type>(),
                        null),
            };
            // Stored at index 8, the last of the string entries.
            properties[8] = JsonMetadataServices.CreatePropertyInfo(options, propertyInfo9);
            // Entry 9, SiteAccess, a nullable bool. The JSON can hold three values: true, false,
            // or null when no value is set.
            var propertyInfo10 = new JsonPropertyInfoValues<bool?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(
                    CalneTo.Core.Extension.BrowserLinkStatus),
                Converter = null,
                Getter = static obj =>
                    ((CalneTo.Core.Extension.BrowserLinkStatus) obj).SiteAccess,
                Setter = static (obj, value) =>
                    throw new System.InvalidOperationException(
                        "Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "SiteAccess",
                JsonPropertyName = "siteAccess",
                AttributeProviderFactory = static () =>
                    typeof(CalneTo.Core.Extension.BrowserLinkStatus).GetProperty(
                        "SiteAccess",
                        System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic,
                        null,
                        typeof(bool?),
                        System.Array.Empty<System.Type>(),
                        null),
            };
            // Stored at index 9. Because the type is bool?, a consumer can tell "false" apart from
            // a missing value, which a plain bool cannot do.
            properties[9] = JsonMetadataServices.CreatePropertyInfo(options, propertyInfo10);
            // Entry 10, IncognitoAllowed, another nullable bool, so it also has three possible
            // values.
            var propertyInfo11 = new JsonPropertyInfoValues<bool?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(
                    CalneTo.Core.Extension.BrowserLinkStatus),
                Converter = null,
                Getter = static obj =>
                    ((CalneTo.Core.Extension.BrowserLinkStatus) obj).IncognitoAllowed,
                Setter = static (obj, value) =>
                    throw new System.InvalidOperationException(
                        "Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "IncognitoAllowed",
                JsonPropertyName = "incognitoAllowed",
                AttributeProviderFactory = static () =>
                    typeof(CalneTo.Core.Extension.BrowserLinkStatus).GetProperty(
                        "IncognitoAllowed",
                        System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic,
                        null,
                        typeof(bool?),
                        System.Array.Empty<System.Type>(),
                        null),
            };
            // Stored at index 10, so "incognitoAllowed" directly follows "siteAccess".
            properties[10] = JsonMetadataServices.CreatePropertyInfo(options, propertyInfo11);
            // Entry 11, Copies, a nullable int. It is written as a number or as null, whereas
            // CopiesOn at the next index is a plain int and is never null.
            var propertyInfo12 = new JsonPropertyInfoValues<int?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(
                    CalneTo.Core.Extension.BrowserLinkStatus),
                Converter = null,
                Getter = static obj =>
                    ((CalneTo.Core.Extension.BrowserLinkStatus) obj).Copies,
                Setter = static (obj, value) =>
                    throw new System.InvalidOperationException(
                        "Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Copies",
                JsonPropertyName = "copies",
                AttributeProviderFactory = static () =>
                    typeof(CalneTo.Core.Extension.BrowserLinkStatus).GetProperty(
                        "Copies",
                        System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic,
                        null,
                        typeof(int?),
                        System.Array.Empty<System.Type>(),
                        null),
            };
            // Stored at index 11. If Copies is null and CopiesOn is 0, the output contains
            // "copies":null,"copiesOn":0.
            properties[11] = JsonMetadataServices.CreatePropertyInfo(options, propertyInfo12);
            // Entry 12, CopiesOn, a non-nullable int. Its number handling comes from the options,
            // as for Profiles.
            var propertyInfo13 = new JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(
                    CalneTo.Core.Extension.BrowserLinkStatus),
                Converter = null,
                Getter = static obj =>
                    ((CalneTo.Core.Extension.BrowserLinkStatus) obj).CopiesOn,
                Setter = static (obj, value) =>
                    throw new System.InvalidOperationException(
                        "Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "CopiesOn",
                JsonPropertyName = "copiesOn",
                AttributeProviderFactory = static () =>
                    typeof(CalneTo.Core.Extension.BrowserLinkStatus).GetProperty(
                        "CopiesOn",
                        System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic,
                        null,
                        typeof(int),
                        System.Array.Empty<System.Type>(),
                        null),
            };
            // Stored at index 12.
            properties[12] = JsonMetadataServices.CreatePropertyInfo(options, propertyInfo13);
            // Entry 13, PausedForPermissions, a plain bool. This entry starts the run of five bool
            // flags that closes the object.
            var propertyInfo14 = new JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(
                    CalneTo.Core.Extension.BrowserLinkStatus),
                Converter = null,
                Getter = static obj =>
                    ((CalneTo.Core.Extension.BrowserLinkStatus) obj).PausedForPermissions,
                Setter = static (obj, value) =>
                    throw new System.InvalidOperationException(
                        "Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "PausedForPermissions",
                JsonPropertyName = "pausedForPermissions",
                AttributeProviderFactory = static () =>
                    typeof(CalneTo.Core.Extension.BrowserLinkStatus).GetProperty(
                        "PausedForPermissions",
                        System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic,
                        null,
                        typeof(bool),
                        System.Array.Empty<System.Type>(),
                        null),
            };
            // Stored at index 13.
            properties[13] = JsonMetadataServices.CreatePropertyInfo(options, propertyInfo14);
            // Entry 14, TooOld, a plain bool, configured the same way as the other flags.
            var propertyInfo15 = new JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(
                    CalneTo.Core.Extension.BrowserLinkStatus),
                Converter = null,
                Getter = static obj =>
                    ((CalneTo.Core.Extension.BrowserLinkStatus) obj).TooOld,
                Setter = static (obj, value) =>
                    throw new System.InvalidOperationException(
                        "Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "TooOld",
                JsonPropertyName = "tooOld",
                AttributeProviderFactory = static () =>
                    typeof(CalneTo.Core.Extension.BrowserLinkStatus).GetProperty(
                        "TooOld",
                        System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic,
                        null,
                        typeof(bool),
                        System.Array.Empty<System.Type>(),
                        null),
            };
            // Stored at index 14.
            properties[14] = JsonMetadataServices.CreatePropertyInfo(options, propertyInfo15);
            // Entry 15, Shadowed, a plain bool. Its setter throws in the same way as every other
            // entry here.
            var propertyInfo16 = new JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(
                    CalneTo.Core.Extension.BrowserLinkStatus),
                Converter = null,
                Getter = static obj =>
                    ((CalneTo.Core.Extension.BrowserLinkStatus) obj).Shadowed,
                Setter = static (obj, value) =>
                    throw new System.InvalidOperationException(
                        "Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Shadowed",
                JsonPropertyName = "shadowed",
                AttributeProviderFactory = static () =>
                    typeof(CalneTo.Core.Extension.BrowserLinkStatus).GetProperty(
                        "Shadowed",
                        System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic,
                        null,
                        typeof(bool),
                        System.Array.Empty<System.Type>(),
                        null),
            };
            // Stored at index 15.
            properties[15] = JsonMetadataServices.CreatePropertyInfo(options, propertyInfo16);
            // Entry 16, KeptOut, a plain bool.
            var propertyInfo17 = new JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(
                    CalneTo.Core.Extension.BrowserLinkStatus),
                Converter = null,
                Getter = static obj =>
                    ((CalneTo.Core.Extension.BrowserLinkStatus) obj).KeptOut,
                Setter = static (obj, value) =>
                    throw new System.InvalidOperationException(
                        "Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "KeptOut",
                JsonPropertyName = "keptOut",
                AttributeProviderFactory = static () =>
                    typeof(CalneTo.Core.Extension.BrowserLinkStatus).GetProperty(
                        "KeptOut",
                        System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic,
                        null,
                        typeof(bool),
                        System.Array.Empty<System.Type>(),
                        null),
            };
            // Stored at index 16.
            properties[16] = JsonMetadataServices.CreatePropertyInfo(options, propertyInfo17);
            // Entry 17, TwoCopies, the last property. Its index is the final valid slot of the
            // 18-entry array.
            var propertyInfo18 = new JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(
                    CalneTo.Core.Extension.BrowserLinkStatus),
                Converter = null,
                Getter = static obj =>
                    ((CalneTo.Core.Extension.BrowserLinkStatus) obj).TwoCopies,
                Setter = static (obj, value) =>
                    throw new System.InvalidOperationException(
                        "Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "TwoCopies",
                JsonPropertyName = "twoCopies",
                AttributeProviderFactory = static () =>
                    typeof(CalneTo.Core.Extension.BrowserLinkStatus).GetProperty(
                        "TwoCopies",
                        System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic,
                        null,
                        typeof(bool),
                        System.Array.Empty<System.Type>(),
                        null),
            };
            // Fills the last slot. After this line every index from 0 to 17 holds an entry, so the
            // returned array has no null gaps.
            properties[17] = JsonMetadataServices.CreatePropertyInfo(options, propertyInfo18);
            // Returns the array that the caller passes to the serializer as the object's property
            // list. Its order is the order of the written keys, ending with "twoCopies".
            return properties;
        }
    }
}
