namespace CalneTo.Protection.Routing;

/// <summary>
/// What the route keeper acts on: the network's control of the resolver route and its facts, so
/// the keeper's rules can be tested without a network.
/// </summary>
public interface IRouteWorld
{
    /// <summary>Probes whether the route is available.</summary>
    Task<bool> ProbeAsync(CancellationToken cancellation);

    /// <summary>Whether the resolver has been shown to answer queries over the route.</summary>
    Task<bool> ResolverAnswersAsync(CancellationToken cancellation);

    /// <summary>How many questions the resolver has received.</summary>
    long QuestionsReceived { get; }

    /// <summary>
    /// Takes the resolver entries for the product, and returns whether they are now in place.
    /// </summary>
    Task<bool> TakeAsync(bool lastWayOnly, CancellationToken cancellation);

    /// <summary>Hands the resolver entries back to the system.</summary>
    void HandBack();

    /// <summary>Keeps the resolver entries handed back.</summary>
    void KeepHandedBack();

    /// <summary>Empties the resolver caches.</summary>
    void Flush();

    /// <summary>Saves what is remembered of a hand-back.</summary>
    void Save(HandBackRecord record);
}
