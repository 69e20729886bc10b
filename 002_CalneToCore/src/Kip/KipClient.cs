/*
 * Refusal kinds, and a delegate that sends a KipRequest and returns an awaited KipAnswer.
 */
namespace CalneTo.Core.Kip;

public enum RefusalKind
{
    Offline, Server, Unsure, PriceChanged, NotEnough, Paused, Gone,
    Locked, Owned, Failed,
}

public delegate Task<KipAnswer> KipTransport(KipRequest request);
