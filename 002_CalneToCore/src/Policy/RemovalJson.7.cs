namespace CalneTo.Core.Policy {
    using System;
    using System.Text.Json;
    using System.Text.Json.Serialization;
    using System.Text.Json.Serialization.Metadata;
    
    
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::CalneTo.Core.Policy.RemovalMarker))]
    [global::System.Text.Json.Serialization.JsonSourceGenerationOptionsAttribute(DefaultIgnoreCondition=global::System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull, Converters=new global::System.Type[] {
            typeof(global::CalneTo.Core.Policy.EpochMillisecondsJsonConverter),
            typeof(global::CalneTo.Core.Policy.BoolOrNullJsonConverter)})]
    internal sealed partial class RemovalJson : global::System.Text.Json.Serialization.JsonSerializerContext {
    }
}
