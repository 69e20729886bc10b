/*
 * Tracks the survey shown before account deletion and sends each outcome through the supplied tell
 * callback. Stay and LeaveAsync share the Settled flag, so only the first of them reports.
 * LeaveAsync sends the stepped-aside report, waits a bounded time for it and then runs the delete.
 * A refused delete rolls Settled and Busy back, so the form can be used again. Every report is
 * built from the current Reason, Note and clock, and its errors are swallowed.
 */
namespace CalneTo.Core.Me;

public enum LeavingReason { Urge, BlocksTooMuch, Slow, NotWorking, Privacy, Price, NotNeeded, Other }

public enum LeavingOutcome { Stayed, Wrote, SteppedAside }

public enum LeavingVia { Stop, Back, Write }

/// <summary>
/// The leaving ask's view state: the typed word to confirm, the chosen
/// reason and note, and the outcomes to report. A stay is reported once,
/// whichever door got there first.
/// </summary>
public sealed class LeavingModel
{
    /// <summary>
    /// The callback's bool result is never read, and anything it throws is caught in Guarded.
    /// </summary>
    readonly Func<LeavingAnswer, Task<bool>> _tell;
    readonly int _build;
    readonly string _locale;
    readonly string _device;

    /// <summary>
    /// A new id is made for each model, so every report from one showing of the form carries the
    /// same id.
    /// </summary>
    public Guid Ask { get; } = Guid.NewGuid();

    public int? Day { get; }

    public bool Premium { get; }

    public TypedWord Word { get; }

    /// <summary>What the keyboard is still composing, checked along with what was typed.</summary>
    public string? Composing { get; set; }

    public string Typed { get; set; } = "";

    public LeavingReason? Reason { get; set; }

    public string Note { get; set; } = "";

    public bool Busy { get; private set; }

    public string? Failed { get; set; }

    public bool Settled { get; private set; }

    public LeavingModel(
        int? day,
        bool premium,
        TypedWord word,
        Func<LeavingAnswer, Task<bool>> tell,
        Func<DateTimeOffset>? now = null,
        int build = 0,
        string locale = "en",
        string device = "Windows")
    {
        Day = day;
        Premium = premium;
        Word = word;
        _tell = tell;
        // With no clock given, timestamps come from UTC now.
        _now = now ?? (static () => DateTimeOffset.UtcNow);
        _build = build;
        _locale = locale;
        _device = device;
    }

    readonly Func<DateTimeOffset> _now;

    /// <summary>
    /// Recomputed on every read from the current Typed and Composing text.
    /// </summary>
    public TypedWordCheck Check => Word.Check(Typed, Composing);

    /// <summary>A door, back or Stay: report once and close this way.</summary>
    public void Stay(LeavingVia via)
    {
        // A second Stay, or a Stay after LeaveAsync has passed its report, sends nothing.
        if (Settled) return;
        Settled = true;
        // The report is started and not awaited, so the caller returns at once.
        _ = Send(Answer(LeavingOutcome.Stayed, via: via));
    }

    /// <summary>A message to the admin went out: report it.</summary>
    public void Wrote() => _ = Send(Answer(LeavingOutcome.Wrote));

    /// <summary>
    /// A chosen reason: report the leaving — waiting at most
    /// <paramref name="patience"/> for that report — then delete the account.
    /// A message back from the delete is its refusal and is kept in Failed.
    /// False when no reason is chosen, a run is already going, or the delete
    /// refused; the form then stays up for a retry.
    /// </summary>
    public async Task<bool> LeaveAsync(Func<Task<string?>> delete, TimeSpan? patience = null)
    {
        // A call made while another is running, or before a reason is picked, changes nothing and
        // returns false.
        if (Busy || Reason is not { } reason) return false;
        Busy = true;
        // A refusal from an earlier attempt is cleared before the new attempt starts.
        Failed = null;
        // Set before the report, so a Stay pressed while the report or the delete runs reports
        // nothing.
        Settled = true;
        Task sent = Send(Answer(LeavingOutcome.SteppedAside));
        // Waits for whichever comes first, the report or the patience (4 seconds by default). A
        // slow report keeps sending in the background while the delete goes ahead. The wait itself
        // cannot fault, because Send never throws.
        await Task.WhenAny(sent, Task.Delay(patience ?? TimeSpan.FromSeconds(4)));

        string? message = await delete();
        if (message is not null)
        {
            // A refusal reopens the form: a later Stay reports again, and a retry sends a second
            // stepped-aside report.
            Settled = false;
            Busy = false;
            Failed = message;
            return false;
        }
        Busy = false;
        return true;
    }

    /// <summary>
    /// Reports one answer; anything the send throws is swallowed, so a dead
    /// network never holds the form back.
    /// </summary>
    Task Send(LeavingAnswer answer) => Guarded(_tell, answer);

    /// <summary>
    /// Reason and Note are read when the report is built. A stay therefore carries whatever reason
    /// and note are chosen at that moment.
    /// </summary>
    LeavingAnswer Answer(
        LeavingOutcome outcome,
        LeavingVia? via = null) =>
        LeavingLogic.Answer(
            Ask, outcome, via, Reason, Note, Day, Premium, _now(), _build, _locale, _device);

    static async Task Guarded(Func<LeavingAnswer, Task<bool>> tell, LeavingAnswer answer)
    {
        // Every exception is caught and dropped, so a failed report leaves the form's state as it
        // was.
        try { await tell(answer); }
        catch (Exception) { }
    }
}
