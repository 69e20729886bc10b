/*
 * Result records for submitting a reply or a report, each with optional problem and refusal
 * details.
 */
using System.Text.Json.Serialization;

namespace CalneTo.Core.Community.Threads;

/// <summary>The outcome of submitting a reply.</summary>
public sealed record ReplyOutcome(
    ReplyOutcomeKind Kind,
    bool Crisis = false,
    ThreadTextProblem? Problem = null,
    ThreadsWait? Wait = null,
    ThreadsRefusal? Refusal = null);

/// <summary>
/// Reported is the only required member; the others default to false or null.
/// </summary>
public sealed record ReportOutcome(
    bool Reported,
    bool Already = false,
    ThreadsRefusal? Refusal = null,
    ThreadTextProblem? Problem = null);
