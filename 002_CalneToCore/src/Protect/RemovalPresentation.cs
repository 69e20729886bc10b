/*
 * Turns the removal flow into screen state. RemovalModel.Read maps a gate and the uninstallable
 * flag to a stage. End sorts an uninstaller's exit code into an outcome, and After combines that
 * outcome with a fresh gate read to give the next view. RemovalParts.Marks shows the four parts'
 * progress from what is still found on the device. RemovalGateWire decodes the gate message from
 * JSON and returns null for anything malformed, which Read then shows as Checking.
 */
using CalneTo.Core.Policy;

namespace CalneTo.Core.Protect;

/// <summary>
/// The screen's state for removal: the stage it stands in, the gate that was read and a note on how
/// the last attempt went.
/// </summary>
public sealed record RemovalView(
    RemovalStage Stage,
    RemovalGate? Gate = null,
    RemovalNote Note = RemovalNote.None);

/// <summary>
/// The screen's stance toward removal, pure: where a device stands, what an uninstaller's answer says,
/// and what a gate that is still standing means.
/// </summary>
public static class RemovalModel
{
    // The uninstaller's exit codes this screen tells apart.
    public const int Success = 0;
    public const int Cancelled = 1223;
    public const int UserExit = 1602;
    /// <summary>
    /// End never names Failure, OwnRefused or InstallerHolds, so those exits take its default
    /// ReadAgain branch. After then shows them as Failed unless the gate read again holds.
    /// </summary>
    public const int Failure = 1603;
    public const int AnotherInstall = 1618;
    public const int RestartStarted = 1641;
    public const int RestartNeeded = 3010;
    public const int OwnRefused = 3;
    public const int InstallerHolds = 4;

    /// <summary>Where it stands once its gate has been read.</summary>
    public static RemovalView Read(
        RemovalGate? gate, bool uninstallable, RemovalNote note = RemovalNote.None) =>
        gate is not { } g ? new(RemovalStage.Checking)
        : g.Kind != RemovalGateKind.Open ? new(RemovalStage.Held, g)
        : !uninstallable ? new(RemovalStage.NotInstalled, g)
        : new(RemovalStage.Ready, g, note);

    /// <summary>
    /// Where the screen goes on the strength of an uninstaller's answer. No answer at all is a cancel
    /// when the start error says the prompt was refused, and otherwise a reason to read again.
    /// </summary>
    public static HandOverEnd End(int? exit, int startError = 0) => exit switch
    {
        // A clean finish, or a restart already started or needed.
        Success or RestartStarted or RestartNeeded => HandOverEnd.Removed,
        // A refused prompt arrives as one of two codes.
        Cancelled or UserExit => HandOverEnd.Cancelled,
        AnotherInstall => HandOverEnd.Busy,
        null => startError == Cancelled ? HandOverEnd.Cancelled : HandOverEnd.ReadAgain,
        _ => HandOverEnd.ReadAgain,
    };

    /// <summary>
    /// The stage is always Removed with an open gate. Only the two restart codes add the Restart
    /// note, so exit 3010 reads as removed and restarting, while exit 0 or null carries no note.
    /// </summary>
    public static RemovalView Finished(int? exit) => new(
        RemovalStage.Removed, RemovalGate.Open,
        exit is RestartStarted or RestartNeeded ? RemovalNote.Restart : RemovalNote.None);

    /// <summary>Where the screen stands once the removal has been attempted and the status read again.</summary>
    public static RemovalView After(HandOverEnd end, RemovalGate? again, bool uninstallable) =>
        end switch
        {
            // A refusal or a busy installer: the gate read again, or an open one, with the note saying which.
            HandOverEnd.Cancelled => Read(again ?? RemovalGate.Open, uninstallable, RemovalNote.Cancelled),
            HandOverEnd.Busy => Read(again ?? RemovalGate.Open, uninstallable, RemovalNote.Busy),
            HandOverEnd.Removed => new(RemovalStage.Removed),
            // A gate read again that holds stands as a hold; anything else is a failure.
            _ => again is { } held && held.Kind != RemovalGateKind.Open
                ? Read(held, uninstallable)
                : Read(again ?? new RemovalGate(RemovalGateKind.Unreadable, null),
                    uninstallable, RemovalNote.Failed),
        };
}

/// <summary>What was still left on the device once removal had been attempted.</summary>
public readonly record struct RemovalSight(
    bool ServiceRunning,
    bool RuleLeft,
    bool HostKeysLeft,
    bool ServicesLeft);

/// <summary>The State panel's four parts for one moment of a removal.</summary>
public static class RemovalParts
{
    /// <summary>
    /// For example, a started removal with the service stopped and the rule gone but host keys left
    /// gives enforcement true, hosts false and services false. That marks the parts Done, Working,
    /// Waiting, Waiting.
    /// </summary>
    public static IReadOnlyList<PartMark> Marks(RemovalSight sight, bool started, bool finished)
    {
        // Finished is checked before started, so a finished removal shows all four parts done
        // whatever the sight reports.
        if (finished) return [PartMark.Done, PartMark.Done, PartMark.Done, PartMark.Done];
        // Before the removal starts, only the first part asks for approval and the other three
        // wait.
        if (!started) return
        [
            PartMark.WaitingForOk, PartMark.Waiting, PartMark.Waiting, PartMark.Waiting,
        ];
        // Each part counts as done only once the parts before it are.
        var enforcement = !sight.ServiceRunning && !sight.RuleLeft;
        var hosts = enforcement && !sight.HostKeysLeft;
        var services = hosts && !sight.ServicesLeft;
        // The first part not yet done is the one working; the rest wait.
        bool[] which = { enforcement, hosts, services, false };
        var marks = new PartMark[which.Length];
        var working = false;
        // The working flag ensures exactly one part is marked Working: the first false entry.
        // Every later false entry waits.
        for (var i = 0; i < which.Length; i++)
        {
            if (which[i]) marks[i] = PartMark.Done;
            else if (!working) { marks[i] = PartMark.Working; working = true; }
            else marks[i] = PartMark.Waiting;
        }
        return marks;
    }
}

public static class RemovalGateWire
{
    /// <summary>
    /// Decodes the removal gate's wire form: <c>{ "kind": string, "until": optional number of ms since
    /// the Unix epoch }</c>. A payload that does not decode is <c>null</c>.
    /// </summary>
    public static RemovalGate? Read(string? body)
    {
        // An empty or whitespace body gives null without parsing, which RemovalModel.Read shows as
        // Checking.
        if (string.IsNullOrWhiteSpace(body)) return null;
        try
        {
            // The document is disposed on return, so only values taken out of it go into the
            // result.
            using var document = System.Text.Json.JsonDocument.Parse(body);
            var root = document.RootElement;
            // A non-object root, a missing kind, or a kind that is not a string each give null
            // rather than an exception.
            if (root.ValueKind != System.Text.Json.JsonValueKind.Object
                || !root.TryGetProperty("kind", out var kindElement)
                || kindElement.ValueKind != System.Text.Json.JsonValueKind.String)
                return null;

            // Matching is case-sensitive. IsDefined also rejects numeric strings such as "7",
            // which Enum.TryParse accepts even when no member has that value.
            if (!Enum.TryParse<RemovalGateKind>(kindElement.GetString(), ignoreCase: false, out var kind)
                || !Enum.IsDefined(kind))
                return null;

            DateTimeOffset? until = null;
            // A missing until, or one that is not a JSON number, leaves the gate without a time
            // rather than rejecting it. A number is read as milliseconds since the Unix epoch
            // through the shared policy converter.
            if (root.TryGetProperty("until", out var untilElement)
                && untilElement.ValueKind == System.Text.Json.JsonValueKind.Number
                && untilElement.TryGetDouble(out var milliseconds))
                until = Policy.EpochMillisecondsJsonConverter.FromMilliseconds(milliseconds);

            return new RemovalGate(kind, until);
        }
        catch (System.Text.Json.JsonException)
        {
            // Malformed JSON counts as no gate, the same as a body with the wrong shape.
            return null;
        }
    }
}
