#pragma warning disable CS0612, CS0618, CS1591, CS3021, CS8669, SYSLIB1219
namespace CalneTo.Core.Extension
{
    public sealed partial class ExtensionJson
        : global::System.Text.Json.Serialization.JsonSerializerContext,
            global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        /// <summary>
        /// Writes a BrowserLinkStatus straight to the writer as one JSON object. Reference-typed
        /// and nullable members are written only when they hold a value, while plain bool and int
        /// members are always written. For example, a status whose Ask and Copies are null yields
        /// an object with no PropName_ask or PropName_copies key, yet a CopiesOn of 0 is still
        /// written as a number.
        /// </summary>
        private void BrowserLinkStatusSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::CalneTo.Core.Extension.BrowserLinkStatus? value)
        {
            // A null status becomes a JSON null literal rather than an empty object, and nothing
            // else is written.
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            
            // Each member is read once into a local, so the null check and the write see the same
            // value.
            string? __value_Browser = value.Browser;
            if (__value_Browser != null)
            {
                writer.WriteString(PropName_browser, __value_Browser);
            }

            // Running is a plain bool and is always written, false included, unlike the optional
            // members around it.
            writer.WriteBoolean(PropName_running, value.Running);
            
            string? __value_Door = value.Door;
            if (__value_Door != null)
            {
                writer.WriteString(PropName_door, __value_Door);
            }

            string? __value_Ask = value.Ask;
            if (__value_Ask != null)
            {
                writer.WriteString(PropName_ask, __value_Ask);
            }

            // LastBeat goes through the context's type info for a nullable DateTimeOffset rather
            // than a direct writer call, so its text form is whatever that type info's converter
            // produces. Only a non-null value reaches the write, so an absent beat leaves out the
            // key instead of writing null.
            global::System.DateTimeOffset? __value_LastBeat = value.LastBeat;
            if (__value_LastBeat != null)
            {
                writer.WritePropertyName(PropName_lastBeat);
                global::System.Text.Json.JsonSerializer.Serialize(writer, __value_LastBeat, NullableDateTimeOffset);
            }

            writer.WriteBoolean(PropName_talking, value.Talking);
            // Profiles is written as a JSON number every time, 0 included.
            writer.WriteNumber(PropName_profiles, value.Profiles);
            
            // Version and State follow the same rule as Door and Ask: they are left out when null
            // and written as strings otherwise, so an empty string still produces a key.
            string? __value_Version = value.Version;
            if (__value_Version != null)
            {
                writer.WriteString(PropName_version, __value_Version);
            }

            string? __value_State = value.State;
            if (__value_State != null)
            {
                writer.WriteString(PropName_state, __value_State);
            }

            // SiteAccess and IncognitoAllowed are three-state. Null omits the key, while true or
            // false is written through the nullable bool type info, so a receiver can tell an
            // unknown value from an explicit false.
            bool? __value_SiteAccess = value.SiteAccess;
            if (__value_SiteAccess != null)
            {
                writer.WritePropertyName(PropName_siteAccess);
                global::System.Text.Json.JsonSerializer.Serialize(writer, __value_SiteAccess, NullableBoolean);
            }

            bool? __value_IncognitoAllowed = value.IncognitoAllowed;
            if (__value_IncognitoAllowed != null)
            {
                writer.WritePropertyName(PropName_incognitoAllowed);
                global::System.Text.Json.JsonSerializer.Serialize(writer, __value_IncognitoAllowed, NullableBoolean);
            }

            // Copies is likewise omitted when null, whereas CopiesOn below is a plain int and
            // always written. A status with Copies null and CopiesOn 0 therefore carries only the
            // CopiesOn key of the two.
            int? __value_Copies = value.Copies;
            if (__value_Copies != null)
            {
                writer.WritePropertyName(PropName_copies);
                global::System.Text.Json.JsonSerializer.Serialize(writer, __value_Copies, NullableInt32);
            }

            writer.WriteNumber(PropName_copiesOn, value.CopiesOn);
            // The five trailing flags are always written, in this fixed order, after CopiesOn.
            writer.WriteBoolean(PropName_pausedForPermissions, value.PausedForPermissions);
            writer.WriteBoolean(PropName_tooOld, value.TooOld);
            writer.WriteBoolean(PropName_shadowed, value.Shadowed);
            writer.WriteBoolean(PropName_keptOut, value.KeptOut);
            writer.WriteBoolean(PropName_twoCopies, value.TwoCopies);

            writer.WriteEndObject();
        }

        /// <summary>
        /// Describes the eighteen constructor parameters of BrowserLinkStatus for reading. Each
        /// Position is the index at which the bound value lands in the argument array handed to the
        /// constructor, so the order here must follow the constructor's own parameter order. Only
        /// Browser, Running and Door have no declared default. Every other parameter takes the
        /// DefaultValue listed for it when the JSON omits it; for example, a missing Profiles
        /// becomes 0 and a missing TooOld becomes false.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] BrowserLinkStatusCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new()
            {
                // Browser is declared non-nullable and without a default, so under options that
                // respect nullable annotations a JSON null for it is rejected rather than passed
                // to the constructor.
                Name = "Browser",
                ParameterType = typeof(string),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            },
            new()
            {
                Name = "Running",
                ParameterType = typeof(bool),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            },
            new()
            {
                Name = "Door",
                ParameterType = typeof(string),
                Position = 2,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            },
            new()
            {
                Name = "Ask",
                ParameterType = typeof(string),
                Position = 3,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true
            },
            new()
            {
                Name = "LastBeat",
                ParameterType = typeof(global::System.DateTimeOffset?),
                Position = 4,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true
            },
            new()
            {
                Name = "Talking",
                ParameterType = typeof(bool),
                Position = 5,
                HasDefaultValue = true,
                DefaultValue = false,
                IsNullable = false
            },
            new()
            {
                Name = "Profiles",
                ParameterType = typeof(int),
                Position = 6,
                HasDefaultValue = true,
                DefaultValue = 0,
                IsNullable = false
            },
            new()
            {
                Name = "Version",
                ParameterType = typeof(string),
                Position = 7,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true
            },
            new()
            {
                Name = "State",
                ParameterType = typeof(string),
                Position = 8,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true
            },
            new()
            {
                Name = "SiteAccess",
                ParameterType = typeof(bool?),
                Position = 9,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true
            },
            new()
            {
                Name = "IncognitoAllowed",
                ParameterType = typeof(bool?),
                Position = 10,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true
            },
            new()
            {
                Name = "Copies",
                ParameterType = typeof(int?),
                Position = 11,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true
            },
            new()
            {
                Name = "CopiesOn",
                ParameterType = typeof(int),
                Position = 12,
                HasDefaultValue = true,
                DefaultValue = 0,
                IsNullable = false
            },
            new()
            {
                Name = "PausedForPermissions",
                ParameterType = typeof(bool),
                Position = 13,
                HasDefaultValue = true,
                DefaultValue = false,
                IsNullable = false
            },
            new()
            {
                Name = "TooOld",
                ParameterType = typeof(bool),
                Position = 14,
                HasDefaultValue = true,
                DefaultValue = false,
                IsNullable = false
            },
            new()
            {
                Name = "Shadowed",
                ParameterType = typeof(bool),
                Position = 15,
                HasDefaultValue = true,
                DefaultValue = false,
                IsNullable = false
            },
            new()
            {
                Name = "KeptOut",
                ParameterType = typeof(bool),
                Position = 16,
                HasDefaultValue = true,
                DefaultValue = false,
                IsNullable = false
            },
            new()
            {
                Name = "TwoCopies",
                ParameterType = typeof(bool),
                Position = 17,
                HasDefaultValue = true,
                DefaultValue = false,
                IsNullable = false
            }
        };

        /// <summary>
        /// Returns the type info for BrowsersStatus. It looks the type info up through Options on
        /// first use and keeps it in _BrowsersStatus afterwards, so later calls skip the lookup.
        /// The cast holds because the lookup is keyed by the same type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::CalneTo.Core.Extension.BrowsersStatus> BrowsersStatus => _BrowsersStatus ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::CalneTo.Core.Extension.BrowsersStatus>)Options.GetTypeInfo(typeof(global::CalneTo.Core.Extension.BrowsersStatus));

        /// <summary>
        /// Builds the object metadata for BrowsersStatus from the options it is given. Writing goes
        /// through BrowsersStatusSerializeHandler. Reading collects values for the seven parameters
        /// described by BrowsersStatusCtorParamInit and passes them to the constructor in one call.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::CalneTo.Core.Extension.BrowsersStatus> Create_BrowsersStatus(global::System.Text.Json.JsonSerializerOptions options)
        {
            // If the options supply a converter for BrowsersStatus, the type info built around
            // that converter is kept, and none of the object metadata below is created.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::CalneTo.Core.Extension.BrowsersStatus>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::CalneTo.Core.Extension.BrowsersStatus> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::CalneTo.Core.Extension.BrowsersStatus>
                {
                    // With no parameterless creator, an instance only ever comes from the
                    // seven-argument constructor. args is indexed by the Position values of the
                    // parameter table, so args[4] is the Browsers list and args[6] is Requests,
                    // and each cast must match that parameter's type.
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::CalneTo.Core.Extension.BrowsersStatus((bool)args[0], (bool)args[1], (bool)args[2], (bool)args[3], (global::System.Collections.Generic.IReadOnlyList<global::CalneTo.Core.Extension.BrowserLinkStatus>)args[4], (bool)args[5], (int)args[6]),
                    PropertyMetadataInitializer = _ => BrowsersStatusPropInit(options),
                    ConstructorParameterMetadataInitializer = BrowsersStatusCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::CalneTo.Core.Extension.BrowsersStatus).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, [typeof(bool), typeof(bool), typeof(bool), typeof(bool), typeof(global::System.Collections.Generic.IReadOnlyList<global::CalneTo.Core.Extension.BrowserLinkStatus>), typeof(bool), typeof(int)], modifiers: null),
                    SerializeHandler = BrowsersStatusSerializeHandler
                };

                // Turns the collected delegates and tables into the finished type info.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo(options, objectInfo);
                // Null means this type adds no number handling of its own, so the setting on the
                // options applies.
                jsonTypeInfo.NumberHandling = null;
            }

            // Both paths, converter or object metadata, record this context as the resolver that
            // produced the type info.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Builds the seven property descriptors of BrowsersStatus, mapping each property to the
        /// JSON name in JsonPropertyName, such as RequireCalneTo to requireCalneTo. The getters read
        /// the property for any metadata-driven write. Every setter throws, because the properties
        /// are init-only and values reach the object through the constructor instead. The array
        /// length must equal the number of descriptors filled, indexes 0 to 6 here.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] BrowsersStatusPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[7];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
            {
                // Marks a public, non-virtual instance property with no converter, ignore
                // condition or JsonInclude override, so the defaults on the options govern it.
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CalneTo.Core.Extension.BrowsersStatus),
                Converter = null,
                Getter = static obj => ((global::CalneTo.Core.Extension.BrowsersStatus)obj).RequireCalneTo,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "RequireCalneTo",
                JsonPropertyName = "requireCalneTo",
                AttributeProviderFactory = static () => typeof(global::CalneTo.Core.Extension.BrowsersStatus).GetProperty("RequireCalneTo", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(bool), global::System.Array.Empty<global::System.Type>(), modifiers: null)
            };

            // Each descriptor is turned into a property info bound to the options passed in, and
            // stored at the slot matching its order.
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(options, info0);

            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CalneTo.Core.Extension.BrowsersStatus),
                Converter = null,
                Getter = static obj => ((global::CalneTo.Core.Extension.BrowsersStatus)obj).LockIn,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "LockIn",
                JsonPropertyName = "lockIn",
                AttributeProviderFactory = static () => typeof(global::CalneTo.Core.Extension.BrowsersStatus).GetProperty("LockIn", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(bool), global::System.Array.Empty<global::System.Type>(), modifiers: null)
            };

            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(options, info1);

            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CalneTo.Core.Extension.BrowsersStatus),
                Converter = null,
                Getter = static obj => ((global::CalneTo.Core.Extension.BrowsersStatus)obj).LockInHolds,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "LockInHolds",
                JsonPropertyName = "lockInHolds",
                AttributeProviderFactory = static () => typeof(global::CalneTo.Core.Extension.BrowsersStatus).GetProperty("LockInHolds", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(bool), global::System.Array.Empty<global::System.Type>(), modifiers: null)
            };

            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(options, info2);

            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CalneTo.Core.Extension.BrowsersStatus),
                Converter = null,
                Getter = static obj => ((global::CalneTo.Core.Extension.BrowsersStatus)obj).DoorsGuard,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "DoorsGuard",
                JsonPropertyName = "doorsGuard",
                AttributeProviderFactory = static () => typeof(global::CalneTo.Core.Extension.BrowsersStatus).GetProperty("DoorsGuard", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(bool), global::System.Array.Empty<global::System.Type>(), modifiers: null)
            };

            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(options, info3);

            // Browsers is the only property that is not a scalar; its elements are
            // BrowserLinkStatus values.
            var info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.IReadOnlyList<global::CalneTo.Core.Extension.BrowserLinkStatus>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CalneTo.Core.Extension.BrowsersStatus),
                Converter = null,
                Getter = static obj => ((global::CalneTo.Core.Extension.BrowsersStatus)obj).Browsers,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Browsers",
                JsonPropertyName = "browsers",
                AttributeProviderFactory = static () => typeof(global::CalneTo.Core.Extension.BrowsersStatus).GetProperty("Browsers", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::System.Collections.Generic.IReadOnlyList<global::CalneTo.Core.Extension.BrowserLinkStatus>), global::System.Array.Empty<global::System.Type>(), modifiers: null)
            };

            properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Collections.Generic.IReadOnlyList<global::CalneTo.Core.Extension.BrowserLinkStatus>>(options, info4);
            // Both directions of Browsers are marked non-nullable. When the options respect
            // nullable annotations, a null list is rejected on write and a JSON null is rejected
            // on read.
            properties[4].IsGetNullable = false;
            properties[4].IsSetNullable = false;

            var info5 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CalneTo.Core.Extension.BrowsersStatus),
                Converter = null,
                Getter = static obj => ((global::CalneTo.Core.Extension.BrowsersStatus)obj).HostRegistered,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "HostRegistered",
                JsonPropertyName = "hostRegistered",
                AttributeProviderFactory = static () => typeof(global::CalneTo.Core.Extension.BrowsersStatus).GetProperty("HostRegistered", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(bool), global::System.Array.Empty<global::System.Type>(), modifiers: null)
            };

            properties[5] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(options, info5);

            // Requests is the only numeric property and is written as an int.
            var info6 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CalneTo.Core.Extension.BrowsersStatus),
                Converter = null,
                Getter = static obj => ((global::CalneTo.Core.Extension.BrowsersStatus)obj).Requests,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Requests",
                JsonPropertyName = "requests",
                AttributeProviderFactory = static () => typeof(global::CalneTo.Core.Extension.BrowsersStatus).GetProperty("Requests", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(int), global::System.Array.Empty<global::System.Type>(), modifiers: null)
            };

            properties[6] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<int>(options, info6);

            return properties;
        }

        /// <summary>
        /// Writes a BrowsersStatus directly: the four flags, then the browsers list when present,
        /// then HostRegistered and Requests, with keys taken from the PropName_ fields. For
        /// example, a status with four false flags, a non-null list, HostRegistered true and
        /// Requests 3 yields the four flags as false, the browsers key followed by the list
        /// handler's output, then true and 3.
        /// </summary>
        private void BrowsersStatusSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::CalneTo.Core.Extension.BrowsersStatus? value)
        {
            // A null status is written as JSON null.
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            writer.WriteBoolean(PropName_requireCalneTo, value.RequireCalneTo);
            writer.WriteBoolean(PropName_lockIn, value.LockIn);
            writer.WriteBoolean(PropName_lockInHolds, value.LockInHolds);
            writer.WriteBoolean(PropName_doorsGuard, value.DoorsGuard);
            // A null list leaves out the browsers key entirely instead of writing null. A non-null
            // list, even an empty one, is handed to the list handler after its key is written.
            global::System.Collections.Generic.IReadOnlyList<global::CalneTo.Core.Extension.BrowserLinkStatus> __value_Browsers = value.Browsers;
            if (__value_Browsers != null)
            {
                writer.WritePropertyName(PropName_browsers);
                IReadOnlyListBrowserLinkStatusSerializeHandler(writer, __value_Browsers);
            }

            // HostRegistered and Requests are plain values and are always written, after the list.
            writer.WriteBoolean(PropName_hostRegistered, value.HostRegistered);
            writer.WriteNumber(PropName_requests, value.Requests);

            writer.WriteEndObject();
        }

        /// <summary>
        /// Lists the seven constructor parameters of BrowsersStatus in the order the creator reads
        /// args. The first five, the four flags and Browsers, carry no default, so the JSON is
        /// expected to supply them. HostRegistered defaults to true and Requests to 0 when absent.
        /// For example, JSON holding only the first five keys yields a status with HostRegistered
        /// true and Requests 0.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] BrowsersStatusCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new()
            {
                Name = "RequireCalneTo",
                ParameterType = typeof(bool),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            },
            new()
            {
                Name = "LockIn",
                ParameterType = typeof(bool),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            },
            new()
            {
                Name = "LockInHolds",
                ParameterType = typeof(bool),
                Position = 2,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            },
            new()
            {
                Name = "DoorsGuard",
                ParameterType = typeof(bool),
                Position = 3,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            },
            new()
            {
                Name = "Browsers",
                ParameterType = typeof(global::System.Collections.Generic.IReadOnlyList<global::CalneTo.Core.Extension.BrowserLinkStatus>),
                Position = 4,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            },
            new()
            {
                Name = "HostRegistered",
                ParameterType = typeof(bool),
                Position = 5,
                HasDefaultValue = true,
                DefaultValue = true,
                IsNullable = false
            },
            new()
            {
                Name = "Requests",
                ParameterType = typeof(int),
                Position = 6,
                HasDefaultValue = true,
                DefaultValue = 0,
                IsNullable = false
            }
        };

        /// <summary>
        /// Returns the type info for CopiesReport, using the same cached lookup as BrowsersStatus
        /// but kept in _CopiesReport.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::CalneTo.Core.Extension.CopiesReport> CopiesReport => _CopiesReport ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::CalneTo.Core.Extension.CopiesReport>)Options.GetTypeInfo(typeof(global::CalneTo.Core.Extension.CopiesReport));

        /// <summary>
        /// Builds CopiesReport metadata the same way as Create_BrowsersStatus, but for a
        /// two-argument constructor that takes a list of BrowserCopiesEntry and a DateTimeOffset.
        /// Its property table, parameter table and writer are CopiesReportPropInit,
        /// CopiesReportCtorParamInit and CopiesReportSerializeHandler.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::CalneTo.Core.Extension.CopiesReport> Create_CopiesReport(global::System.Text.Json.JsonSerializerOptions options)
        {
            // A converter found on the options takes precedence here too, and skips the object
            // metadata.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::CalneTo.Core.Extension.CopiesReport>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::CalneTo.Core.Extension.CopiesReport> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::CalneTo.Core.Extension.CopiesReport>
                {
                    // args[0] must hold the entry list and args[1] the DateTimeOffset, following
                    // the Position order of CopiesReportCtorParamInit. The cast on args[1] unboxes
                    // to a non-nullable DateTimeOffset, so that slot must always hold a value.
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::CalneTo.Core.Extension.CopiesReport((global::System.Collections.Generic.IReadOnlyList<global::CalneTo.Core.Extension.BrowserCopiesEntry>)args[0], (global::System.DateTimeOffset)args[1]),
                    PropertyMetadataInitializer = _ => CopiesReportPropInit(options),
                    ConstructorParameterMetadataInitializer = CopiesReportCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::CalneTo.Core.Extension.CopiesReport).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, [typeof(global::System.Collections.Generic.IReadOnlyList<global::CalneTo.Core.Extension.BrowserCopiesEntry>), typeof(global::System.DateTimeOffset)], modifiers: null),
                    SerializeHandler = CopiesReportSerializeHandler
                };

                // Creates the type info from these values; NumberHandling null again leaves number
                // handling to the options.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            // Marks this context as the origin of the type info, as the BrowsersStatus path does.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
