namespace CalneTo.Protection.Extension;

/// <summary>What came of a request for a pass.</summary>
public enum PassOutcome
{
    /// <summary>It was given.</summary>
    Granted,

    /// <summary>One was already open.</summary>
    AlreadyOpen,

    /// <summary>It was already used up.</summary>
    Used,

    /// <summary>It was refused.</summary>
    Refused,
}
