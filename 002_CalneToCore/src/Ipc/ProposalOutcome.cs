using System.Globalization;
using CalneTo.Core.Policy;

namespace CalneTo.Core.Ipc;

/// <summary>
/// The words of a decision, and telling an unlock's refusal out of the rest. No framework type, no
/// client platform: every client reads the same reasons.
/// </summary>
public static class ProposalOutcome
{
    /// <summary>The policy was written, and the command applied.</summary>
    public const string Accepted = "accepted";

    /// <summary>The proposal is waiting; nothing has changed yet.</summary>
    public const string Waiting = "waiting";

    /// <summary>The command was refused.</summary>
    public const string Rejected = "rejected";

    /// <summary>The command was based on an older policy and changed nothing.</summary>
    public const string Stale = "stale";

    /// <summary>An unlock refused; its reason word is the first of the fields.</summary>
    public const string RefusedUnlock = "refusedUnlock";

    /// <summary>The refusal a reason word names; a word with an underscore or a number is none.</summary>
    public static UnlockRefusal? RefusalOf(string? field) => field is not null &&
                                                             !field.Contains('_', StringComparison.Ordinal) &&
                                                             !int.TryParse(field, NumberStyles.Integer,
                                                                 CultureInfo.InvariantCulture, out _) &&
                                                             Enum.TryParse<UnlockRefusal>(field, true, out var refusal)
        ? refusal
        : null;
}

/// <summary>
/// What a client says to the service about another device: only its id.
/// </summary>
public sealed record DeviceAnswer([property: System.Text.Json.Serialization.JsonPropertyName("id")] string Id);
