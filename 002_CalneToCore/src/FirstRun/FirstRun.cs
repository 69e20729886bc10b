/*
 * Holds one person's place in the first-run flow as a small mutable object made of step, beat, a
 * returning flag and a backward flag, and moves that place with guarded transition methods.
 * Opening picks the starting place, either from a saved copy or from two facts about earlier
 * setup. After that the caller drives Start or HaveAccount, NextBeat, CarryOn, Back and the
 * install-path methods, and each one changes state only from the steps it names. Every move goes
 * through Go. Fraction maps the place to a progress-bar value, and ToJson and FromJson round-trip
 * it through a source-generated System.Text.Json context.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CalneTo.Core.FirstRun;

/// <summary>
/// Remember where the person stopped on the introduction, so that
/// coming back lands them on the page they had not finished instead of
/// at the very start. What is remembered is only the page: which step,
/// which beat inside the shared half, whether they came in as a
/// returning person, and whether they arrived by going back.
///
/// Kept small on purpose, and read and written as JSON.
/// </summary>
public sealed class FirstRunProgress : IEquatable<FirstRunProgress>
{
    /// <summary>
    /// Story beats run from 1 to StoryBeats, so NextBeat leaves Story after beat 4, and Back from
    /// Help beat 1 lands on beat 4.
    /// </summary>
    public const int StoryBeats = 4;
    /// <summary>
    /// Help beat 2 moves on to SwitchOn, and Back from SwitchOn lands on Help beat 2 for a person
    /// who is not returning.
    /// </summary>
    public const int HelpBeats = 2;

    /// <summary>
    /// Backward is not a parameter and always starts false; Copy and FromJson set it afterwards
    /// through an object initializer.
    /// </summary>
    public FirstRunProgress(
        FirstRunStep step = FirstRunStep.Welcome,
        int          beat = 1,
        bool         returning = false)
    {
        Step      = step;
        // Beats are numbered from 1, so a beat of 0 or below becomes 1, including a stored beat
        // read back by FromJson.
        Beat      = Math.Max(beat, 1);
        Returning = returning;
    }

    /// <summary>
    /// Where to start this time. A saved place is picked up again, but
    /// always as arriving forward. With nothing saved, somebody who already
    /// reached the guard, or was protected before, skips the introduction.
    /// </summary>
    public static FirstRunProgress Opening(
        FirstRunProgress saved, bool reachedOnGuard, bool protectedBefore)
    {
        // A saved place wins over both flags; reachedOnGuard and protectedBefore are read only
        // when saved is null.
        if (saved != null)
        {
            var opening = saved.Copy();

            // Ready and the test's result resolve themselves and carry the
            // person on. Reopened there, they would be carried somewhere they
            // never asked to go, so they get the page before instead.
            if (opening.Step == FirstRunStep.Ready)      opening.Step = FirstRunStep.SwitchOn;
            if (opening.Step == FirstRunStep.TestResult) opening.Step = FirstRunStep.Test;

            // Resuming always counts as arriving forward, even if the person last went back; Step,
            // Beat and Returning are kept as saved.
            opening.Backward = false;
            return opening;
        }

        // Nothing saved: someone already set up has nothing left to see.
        if (reachedOnGuard || protectedBefore)
            return new FirstRunProgress(FirstRunStep.Done);

        return new FirstRunProgress(FirstRunStep.Welcome);
    }

    /// <summary>
    /// The setters are private, so these values change only through the constructor, Opening, Copy,
    /// FromJson and the transition methods below.
    /// </summary>
    public FirstRunStep Step      { get; private set; }
    public int          Beat      { get; private set; }
    public bool         Returning { get; private set; }

    /// <summary>
    /// Whether the page was reached by going back rather than forward.
    ///
    /// So the page has to know which way it was walked into. Forward
    /// clears it.
    /// </summary>
    public bool Backward { get; private set; }

    /// <summary>
    /// Done is reached from OnGuard for a returning person, from Everywhere or Reminders, from
    /// SkipSwitchOn, or directly from Opening.
    /// </summary>
    public bool IsDone => Step == FirstRunStep.Done;

    // --- from the front door, onto the install path ---

    private void Go(FirstRunStep next, int beat = 1, bool backward = false)
    {
        // Go writes step, beat and direction together, so a forward call with the default
        // arguments resets the beat to 1 and clears Backward.
        Step = next;
        Beat = beat;
        Backward = backward;
    }

    public void Start()
    {
        // Clearing Returning sends a later Back from SwitchOn into Help, and lets OnGuard carry on
        // to Test instead of Done.
        Returning = false;
        Go(FirstRunStep.Story);
    }

    public void HaveAccount()
    {
        // Returning stays true from here on, so OnGuard finishes at Done and Back from SwitchOn
        // returns to the Returning page.
        Returning = true;
        Go(FirstRunStep.Returning);
    }

    /// <summary>
    /// They are in, from whichever page asked. Either way the next one is
    /// the switch.
    /// </summary>
    public void WelcomedBack() => Go(FirstRunStep.SwitchOn);

    // --- forward through the shared halves ---

    public void NextBeat()
    {
        // Only Story and Help have beats; on any other step nothing changes. For example, Story
        // beat 4 becomes Help beat 1, and Help beat 2 becomes SwitchOn.
        switch (Step)
        {
            case FirstRunStep.Story:
                // From the last story page the help half picks up.
                if (Beat < StoryBeats) Go(FirstRunStep.Story, Beat + 1);
                else Go(FirstRunStep.Help);
                break;

            case FirstRunStep.Help:
                if (Beat < HelpBeats) Go(FirstRunStep.Help, Beat + 1);
                else Go(FirstRunStep.SwitchOn);
                break;
        }
    }

    /// <summary>
    /// Step back one page, along the path — and the story and help are
    /// walked back through a page at a time too, so a person who went
    /// back by mistake lands back in the middle of what they took, not at
    /// the start of it. Does nothing where <see cref="CanGoBack"/> is false.
    /// </summary>
    public void Back(bool member = false)
    {
        // This guard turns Back into a no-op on Welcome, Ready, OnGuard, TestResult, Done and any
        // other step that CanGoBack does not list.
        if (!CanGoBack) return;

        switch (Step)
        {
            // Back out of signing-in and they are welcomed again, and
            // choose afresh.
            case FirstRunStep.Returning: Go(FirstRunStep.Welcome, backward: true); break;

            // For example, Story beat 3 goes back to beat 2, while Story beat 1 goes to Welcome
            // with the beat reset to 1.
            case FirstRunStep.Story:
                if (Beat > 1) Go(FirstRunStep.Story, Beat - 1, true);
                else Go(FirstRunStep.Welcome, backward: true);
                break;

            // Help beat 1 goes back into the last story beat, 4, rather than to Story beat 1.
            case FirstRunStep.Help:
                if (Beat > 1) Go(FirstRunStep.Help, Beat - 1, true);
                else Go(FirstRunStep.Story, StoryBeats, true);
                break;

            case FirstRunStep.SwitchOn:
                // A returning person reaches the switch from Returning,
                // and goes back to it — not through a help they skipped.
                if (Returning) Go(FirstRunStep.Returning, backward: true);
                else Go(FirstRunStep.Help, HelpBeats, true);
                break;

            // Test is reached forward from OnGuard, so going back lands there; TestResult is left
            // through Retest instead.
            case FirstRunStep.Test:
                Go(FirstRunStep.OnGuard, backward: true);
                break;

            case FirstRunStep.SaveStreak:
                Go(FirstRunStep.Test, backward: true);
                break;

            case FirstRunStep.Everywhere:
                // A member's forward path skipped the streak page, so back
                // goes to the test; everyone else goes back to the streak.
                if (member) Go(FirstRunStep.Test, backward: true);
                else Go(FirstRunStep.SaveStreak, backward: true);
                break;

            case FirstRunStep.Reminders:
                Go(FirstRunStep.Everywhere, backward: true);
                break;
        }
    }

    /// <summary>
    /// Whether the page has a page behind it on the path. Welcome, the
    /// pages that resolve themselves — Ready, On-guard, the test's result —
    /// and Done have none.
    /// </summary>
    public bool CanGoBack => Step switch
    {
        FirstRunStep.Returning
     or FirstRunStep.Story
     or FirstRunStep.Help
     or FirstRunStep.SwitchOn
     or FirstRunStep.Test
     or FirstRunStep.SaveStreak
     or FirstRunStep.Everywhere
     or FirstRunStep.Reminders => true,

        _ => false,
    };

    // --- the install path ---

    public void SwitchedOn() { if (Step == FirstRunStep.SwitchOn)    Go(FirstRunStep.Ready); }
    /// <summary>
    /// The addition did not take: from Ready back to the switch, walked
    /// into the way going back does.
    /// </summary>
    public void Fix() { if (Step == FirstRunStep.Ready)     Go(FirstRunStep.SwitchOn, backward: true); }
    /// <summary>
    /// The addition took: from Ready on to the guard's own page.
    /// </summary>
    public void Ready()        { if (Step == FirstRunStep.Ready)     Go(FirstRunStep.OnGuard); }

    /// <summary>
    /// Carry on along the path from the page they are on.
    /// </summary>
    public void CarryOn(bool member, bool notificationsAsked)
    {
        // Steps not listed here, such as Welcome, Story, Help, SwitchOn, Ready and Done, are left
        // unchanged. member matters only at Test or TestResult, and notificationsAsked only at
        // Everywhere.
        switch (Step)
        {
            // A returning person is finished at the guard; everyone else
            // goes on to the test.
            case FirstRunStep.OnGuard: Go(Returning ? FirstRunStep.Done : FirstRunStep.Test); break;

            // From the test a member goes straight to "Use on everywhere";
            // everyone else is offered to save the streak first.
            case FirstRunStep.Test:
            // Test and TestResult share this branch, so carrying on works whether or not the test
            // was run.
            case FirstRunStep.TestResult: Go(member ? FirstRunStep.Everywhere : FirstRunStep.SaveStreak); break;

            case FirstRunStep.SaveStreak:
                Go(FirstRunStep.Everywhere);
                break;

            // Notifications are carried on past once they have already
            // been asked for.
            case FirstRunStep.Everywhere:
                Go(notificationsAsked ? FirstRunStep.Done : FirstRunStep.Reminders);
                break;

            // The notifications page carries on, for whatever they answered.
            case FirstRunStep.Reminders: Go(FirstRunStep.Done); break;
        }
    }

    public void Tested()       { if (Step == FirstRunStep.Test)       Go(FirstRunStep.TestResult); }
    /// <summary>
    /// Retest marks Test as entered backward, the same way Back does.
    /// </summary>
    public void Retest()       { if (Step == FirstRunStep.TestResult) Go(FirstRunStep.Test, backward: true); }

    /// <summary>
    /// "Not now": nothing added, the switch left off — and the
    /// introduction is over.
    /// </summary>
    public void SkipSwitchOn() { if (Step == FirstRunStep.SwitchOn) Go(FirstRunStep.Done); }

    // ---- where it filled to, so far ------------------------------

    /// <summary>
    /// How far the bar has filled on the current page.
    ///
    /// | page              | bar   |
    /// |-------------------|-------|
    /// | Each story        |  0.25 ... 0.64 |
    /// | Each help page    |  0.82 ... 1.00 |
    /// | The switch        |  0.12 |
    /// | Ready             |  0.75 |
    /// | On-guard          |  1.00 |
    /// | The test          |  0.30 |
    /// | The test's result |  1.00 |
    /// | Saving the streak |  0.35 |
    /// | Use on everywhere |  0.65 |
    /// | Reminders         |  0.90 |
    /// | anything else     |  0    |
    /// </summary>
    public double Fraction => Step switch
    {
        FirstRunStep.Story       => 0.12 + 0.13 * Beat,
        FirstRunStep.Help        => 0.64 + 0.18 * Beat,
        FirstRunStep.SwitchOn    => 0.12,
        FirstRunStep.Ready       => 0.75,
        FirstRunStep.OnGuard     => 1.0,
        FirstRunStep.Test        => 0.30,
        FirstRunStep.TestResult  => 1.0,
        FirstRunStep.SaveStreak  => 0.35,
        FirstRunStep.Everywhere  => 0.65,
        FirstRunStep.Reminders   => 0.9,
        _ => 0,
    };

    // ---- what is kept across runs ---------------------------------

    public FirstRunProgress Copy() => new(Step, Beat, Returning) { Backward = Backward };

    /// <summary>
    /// The step is written as the string from FirstRunSteps.Key, and the typed FirstRunJson context
    /// does the serializing.
    /// </summary>
    public string ToJson() => JsonSerializer.Serialize(
        new Saved(FirstRunSteps.Key(Step), Beat, Returning, Backward),
        FirstRunJson.Default.Saved);

    /// <summary>
    /// Returns null instead of throwing when the text is a JSON null, when it holds a step key for
    /// which FirstRunSteps.FromKey returns no value, or when it fails to parse as JSON.
    /// </summary>
    public static FirstRunProgress FromJson(string json)
    {
        try
        {
            var saved = JsonSerializer.Deserialize(json, FirstRunJson.Default.Saved);
            if (saved is null) return null;

            var step = FirstRunSteps.FromKey(saved.Step);
            if (step is null) return null;

            return new FirstRunProgress(step.Value, saved.Beat, saved.Returning)
            { Backward = saved.Backward };
        }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Backward takes part in equality, so a saved place with Backward true is not equal to the
    /// place Opening returns from it.
    /// </summary>
    public bool Equals(FirstRunProgress other) =>
        other is not null
     && Step      == other.Step
     && Beat      == other.Beat
     && Returning == other.Returning
     && Backward  == other.Backward;

    public override bool Equals(object obj) => Equals(obj as FirstRunProgress);
    /// <summary>
    /// Hashes the same four fields that Equals compares, so equal objects always get equal hashes.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Step, Beat, Returning, Backward);

    /// <summary>
    /// The step is kept as its key rather than its number, so reordering
    /// the steps between builds does not move anybody onto another page.
    /// </summary>
    internal sealed record Saved(
        [property: JsonPropertyName("step")]      string Step,
        [property: JsonPropertyName("beat")]      int    Beat,
        [property: JsonPropertyName("returning")] bool   Returning,
        [property: JsonPropertyName("backward")]  bool   Backward);
}

[JsonSerializable(typeof(FirstRunProgress.Saved))]
internal sealed partial class FirstRunJson : JsonSerializerContext
{
}
