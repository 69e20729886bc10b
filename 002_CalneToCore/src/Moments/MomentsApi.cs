namespace CalneTo.Core.Moments;

using CalneTo.Core.Kip;

/// <summary>
/// One function per KIP key the host uses, so the host never spells a key name as a string.
/// </summary>
public static class MomentsApi
{
    /// <summary>GET moments/state</summary>
    public static KipRequest State() => new("GET", "moments/state", null);

    /// <summary>POST moments/ack</summary>
    public static KipRequest Ack(MomentsAck ack) => new("POST", "moments/ack", ack.ToJson().ToJsonString());
}
