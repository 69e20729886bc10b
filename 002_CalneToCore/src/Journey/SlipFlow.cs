/*
 * A mutable state machine for the five slip screens, created fresh for each visit. On step 2 the
 * host calls Toggle, Pick and Write, and it moves between steps with Next and Back. On step 4 it
 * calls TakeFixAsync and Recheck. Leaving step 2 is the only point that records the answer through
 * the Slipped door, decides Reset and computes the Suggestion. Step 3 then goes to step 4 only
 * when there is a Suggestion, and Back from step 5 follows the same branch in reverse.
 */
namespace CalneTo.Core.Journey;

/// <summary>
/// The five steps of "I slipped", as a pure state machine: what the screens
/// can do, with every save and every platform call asked for.
///
/// The branch to the offer step is SlipLogic.Suggestion != null, and the
/// field Offers below exists only in this one line. No method on it touches
/// the filesystem, the clock, or a machine.
///
/// Go back keeps what was typed. Closing discards, because this object is
/// created per visit.
/// </summary>
public sealed class SlipFlow
{
    /// <summary>
    /// The things the flow must ask for, so the flow is unit-testable and
    /// the screen supplies the real ones:
    ///
    /// Slipped records the answer and says whether this actually reset a
    /// live spark.
    ///
    /// TurnOn turns the Fix on and says whether it worked.
    ///
    /// IsOn reads whether the Fix's thing is actually on right now, or null
    /// when that cannot be told. It backs the step-4 re-check.
    /// </summary>
    public sealed record Doors(
        Func<SlipAnswer, bool, bool> Slipped,
        Func<SlipFix, Task<bool>> TurnOn,
        Func<SlipFix, bool?> IsOn);

    private readonly Doors _doors;
    /// <summary>
    /// A set, so a trigger is either picked or not and the pick order is not kept. The answer gets
    /// its own array copy.
    /// </summary>
    private readonly HashSet<SlipTrigger> _triggers = [];

    /// <summary>Opens on step 1. No event between steps: Next does nothing
    /// past the last one, and Back returns false at the first, which tells
    /// the host to close.</summary>
    public SlipFlow(SlipFacts facts, Doors doors)
    {
        _doors = doors;
        Facts = facts;
    }

    /// <summary>What the screen reads, captured once when it opens.</summary>
    public SlipFacts Facts { get; }

    /// <summary>1..5, as SlipWords.StepsOf draws it.</summary>
    public int Step { get; private set; } = 1;

    /// <summary>Step 2's chips: any, or none.</summary>
    public IReadOnlyCollection<SlipTrigger> Triggers => _triggers;

    /// <summary>
    /// Holds the enum's default value until Pick is called, and a skipped step 2 still passes
    /// whatever is set.
    /// </summary>
    public SlipWhen When { get; private set; }

    /// <summary>The optional note, 500 characters at most.</summary>
    public string Note { get; private set; } = "";

    /// <summary>
    /// Whether leaving step 2 reset the spark (Slipped's answer, computed
    /// on entering step 3). It is known on step 3, not only on step 5: a
    /// member who taps Skip may never reach step 5.
    /// </summary>
    public bool Reset { get; private set; }

    /// <summary>The step-4 Fix for what you said, or null when the offer
    /// step is hidden. Fixed on entering step 3.</summary>
    public SlipSuggestion? Suggestion { get; private set; }

    /// <summary>Whether the Fix is on. Starts false on entering step 3;
    /// the offer step's button and re-check decide it.</summary>
    public bool FixOn { get; private set; }

    /// <summary>A click adds the trigger, a click again removes it: step 2
    /// allows any number of chips.</summary>
    public void Toggle(SlipTrigger t)
    {
        // Remove returns false when the trigger was absent, so this one call both removes and
        // adds.
        if (!_triggers.Remove(t)) _triggers.Add(t);
    }

    /// <summary>When the slip happened: step 2's radio group.</summary>
    public void Pick(SlipWhen w) => When = w;

    /// <summary>Keeps the note at 500 characters, so nobody writes an essay
    /// a screen cannot show back.</summary>
    public void Write(string text) =>
        Note = text.Length > SlipAnswer.NoteMax ? text[..SlipAnswer.NoteMax] : text;

    /// <summary>
    /// Whether the host should draw "Skip". Only the voluntary steps skip,
    /// and skipping step 2 still lands on step 3 (the reset is the point,
    /// and it is already recorded by then).
    /// </summary>
    public bool Skippable => Step is 2 or 4;

    /// <summary>False on the last step.</summary>
    public bool CanGoBack => Step < SlipLogic.Steps;

    /// <summary>
    /// Advances one step, recording as it goes. Does nothing past step 5.
    /// </summary>
    public void Next(bool skip = false)
    {
        // Step 5 matches no case, so Next does nothing there. The skip argument only matters on
        // step 2.
        switch (Step)
        {
            case 1: Step = 2; return;
            case 2: LeaveWhat(skip); return;
            // With no Suggestion the offer step is jumped over and step 3 goes straight to 5.
            case 3: Step = Offers ? 4 : 5; return;
            case 4: Step = 5; return;
        }
    }

    /// <summary>
    /// Back. From the result screen it returns to wherever the member came
    /// from (the offer step if there was one); otherwise one step.
    /// False at step 1, which the host takes as close.
    /// </summary>
    public bool Back()
    {
        // Step 1 returns false and Step is left unchanged.
        if (Step <= 1) return false;
        // Going back from step 3 to step 2 and pressing Next again runs LeaveWhat a second time.
        Step = Step == SlipLogic.Steps
            ? (Offers ? 4 : 3)
            : Step - 1;
        return true;
    }

    /// <summary>
    /// Leaving step 2. Records the answer (empty if skipped), decides
    /// whether a live spark is reset, and computes the Fix - all before
    /// step 3, because the reset is the one thing that must happen whether
    /// or not the member taps Next again.
    /// </summary>
    private void LeaveWhat(bool skip)
    {
        // Skipping drops the chips and the note but keeps When, and the note is trimmed before it
        // is recorded.
        var answer = skip
            ? new SlipAnswer(null, When, "")
            : new SlipAnswer([.. _triggers], When, Note.Trim());
        // This is true only when there is a day count and this visit has not reset yet. A second
        // pass through step 2 therefore records again without announcing.
        var announcing = Facts.Day is not null && !Reset;
        var slipped = _doors.Slipped(answer, announcing);
        // Reset only ever turns true here, when the door confirms a live reset, and it stays true
        // for the rest of the visit.
        if (announcing && slipped) Reset = true;
        // The Suggestion is recomputed on every exit from step 2, so changing the chips after
        // going back changes the offer.
        Suggestion = SlipLogic.Suggestion([.. answer.Triggers], Facts);
        // FixOn is cleared because the offer may have changed along with the triggers.
        FixOn = false;
        Step = 3;
    }

    /// <summary>Whether step 4 is a real screen: no suggestion, no offer,
    /// no empty card.</summary>
    private bool Offers => Suggestion is not null;

    /// <summary>True while the flip is in flight, a double-submit guard.</summary>
    public bool Turning { get; private set; }

    /// <summary>Step 4's action button. TurnOn is the real work and may
    /// fail: FixOn then stays false, so the failure is seen.</summary>
    public async Task TakeFixAsync()
    {
        var fix = Suggestion;
        // The guard ignores the call when there is no offer, when the Fix is already on, or when a
        // turn-on is still pending. This stops a double tap from calling the door twice.
        if (fix is null || FixOn || Turning) return;
        Turning = true;
        try
        {
            // FixOn takes the door's answer. If the door throws, FixOn keeps its old false value.
            FixOn = await _doors.TurnOn(fix.Fix);
        }
        finally
        {
            // The finally block clears the flag even after an exception, so the button can be
            // tried again.
            Turning = false;
        }
    }

    /// <summary>
    /// The re-check while step 4 is shown: reads whether the Fix is really
    /// on, not what the button said.
    ///
    /// Only step 4: every other step is a question, and re-reading the
    /// machine under a question the member is answering would be noise.
    /// </summary>
    public void Recheck()
    {
        var fix = Suggestion;
        // Once FixOn is true the re-check never sets it back to false.
        if (fix is null || Step != 4 || FixOn) return;
        // A null answer, meaning the state cannot be told, counts as not on.
        FixOn = _doors.IsOn(fix.Fix) == true;
    }
}
