namespace CalneTo.Core.Ipc
{
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::CalneTo.Core.Ipc.AgentBeat))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::CalneTo.Core.Ipc.UsageAsk))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::CalneTo.Core.Ipc.UsageAnswer))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::CalneTo.Core.Ipc.RestAsk))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::CalneTo.Core.Ipc.RestAnswer))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::CalneTo.Core.Ipc.IdentifyAsk))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::CalneTo.Core.Ipc.IdentifyAnswer))]
    public sealed partial class AgentJson : global::System.Text.Json.Serialization.JsonSerializerContext
    {
    }
}
