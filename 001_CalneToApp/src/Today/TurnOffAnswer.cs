namespace CalneTo.App.Today;

/// <summary>
/// The agent's answer to a turn-off request that it did not carry out right away.
/// </summary>
public abstract record TurnOffAnswer
{
    /// <summary>
    /// The agent replied that the control surface is locked; <see cref="Until"/> is the expiry
    /// when the agent shares it and null when it does not.
    /// </summary>
    public sealed record Locked(DateTimeOffset? Until) : TurnOffAnswer;

    /// <summary>
    /// The agent kept the request while the surface is locked;
    /// <see cref="Until"/> carries the same semantics as on <see cref="Locked"/>.
    /// </summary>
    public sealed record Waiting(DateTimeOffset? Until) : TurnOffAnswer;

    /// <summary>
    /// The agent cannot be reached.
    /// </summary>
    public sealed record Unreachable : TurnOffAnswer;
}
