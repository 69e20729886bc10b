/*
 * Holds an editable check-in answer, seeded from an earlier answer or a preselected pick, and
 * turns it into a CheckInAnswer for the host. Every mutator does nothing once Saved is set, so a
 * successful Save freezes the draft. Save runs the caller's isNewSlip check and then the caller's
 * save callback, and maps their results and known exceptions onto Outcome. Failed reflects only
 * the latest attempt; Pick or a later success clears it.
 */
namespace CalneTo.Core.Journey;

/// <summary>
/// What the answer drawer holds while it is open, with what may be done to it.
///
/// The window does the drawing and the round trip to the host; what comes out of here is the answer
/// the host gets.
/// </summary>
public sealed partial class CheckInDraft
{
    public CheckInDraft(CheckInAnswer? initial, bool? pick = null)
    {
        Initial = initial;
        // An earlier answer wins over pick, so pick only matters for a first answer. With neither,
        // Clean stays null.
        Clean   = initial?.Clean ?? pick;
        // -1 means no face is chosen. PressMood uses the same value to take a choice off.
        Mood    = initial?.Mood ?? -1;
        Urges   = initial?.Urges ?? 0;
        Note    = initial?.Note ?? "";
    }

    /// <summary>What there was when the drawer opened, or <c>null</c> for a first answer.</summary>
    public CheckInAnswer? Initial { get; }

    public bool?   Clean { get; private set; }
    public int     Mood { get; private set; }
    public int     Urges { get; private set; }
    public string  Note { get; private set; }

    /// <summary>Whether the day has been said, clean or not; until then there is nothing to save.</summary>
    public bool Answered => Clean is not null;

    /// <summary>Whether the last save did not take. The window decides what that looks like on its side.</summary>
    public bool Failed { get; private set; }

    /// <summary>Whether something was saved to the host. After that the answer is the host's word, not the
    /// drawer's, so nothing here is altered and the drawer is shut.</summary>
    public bool Saved { get; private set; }

    /// <summary>What would be saved. A day that has not been said out loud yet is a clean one; a slip
    /// carries no note.</summary>
    public CheckInAnswer Answer => new(Clean ?? true, Mood, Urges,
                                       Clean == false ? "" : Note.Trim());

    /// <summary>Picks the answer. <c>true</c> when it changed, which is what decides whether the whole card
    /// is drawn again rather than just its button being repainted.</summary>
    public bool Pick(bool clean)
    {
        if (Saved) return false;
        // Compared before assigning, so picking the same answer again returns false but still
        // clears Failed.
        var changed = Clean != clean;
        Clean = clean;
        Failed = false;
        return changed;
    }

    /// <summary>Pressing the face already chosen takes the choice off, not to zero.</summary>
    public void PressMood(int i)
    {
        // Only negative values are rejected here. They are ignored rather than clearing the mood.
        if (Saved || i < 0) return;
        // With mood 2, pressing 2 gives -1 and pressing 3 gives 3.
        Mood = Mood == i ? -1 : i;
    }

    public void StepUrges(int by)
    {
        if (Saved) return;
        // Clamped to 0–5, so from 4 a step of +3 lands on 5, in line with CanMore and the 5+ that
        // UrgesShown prints.
        Urges = Math.Clamp(Urges + by, 0, CheckInAnswer.UrgesMax);
    }

    public bool CanFewer => Urges > 0;
    public bool CanMore => Urges < CheckInAnswer.UrgesMax;

    /// <summary>The note as typed, before trimming; the text box keeps what is in it.</summary>
    public void SetNote(string? note)
    {
        if (Saved) return;
        note ??= "";
        // Cut to the first 500 characters. Trimming happens only in Answer, so spaces typed at the
        // ends stay in the box.
        Note = note.Length > CheckInAnswer.NoteMax ? note[..CheckInAnswer.NoteMax] : note;
    }

    /// <summary>Which button sends the drawer: "Continue" on the new slip's card, "Save" the first time an
    /// answer goes, "Save changes" every one after.</summary>
    public string SaveTitle(bool newSlip) =>
        Answered && newSlip ? CheckInWords.Continue
      : Initial is null     ? CheckInWords.Save
      :                       CheckInWords.SaveChanges;

    /// <summary>What happened when it was saved, so the window closes the drawer only when it should.</summary>
    public enum Outcome { NotAnswered, Failed, Saved, AlreadySaved }

    /// <summary>
    /// Sends the answer, and says whether it is a new slip, so the window can follow up once it has let
    /// the drawer close.
    /// </summary>
    public Outcome Save(Func<CheckInAnswer, bool> save, out bool newSlip,
                        Func<CheckInAnswer, bool>? isNewSlip = null)
    {
        // As an out parameter it must be set on every path. It stays false unless the save
        // succeeds.
        newSlip = false;
        // Checked first, so a second Save after a success never calls the callbacks again.
        if (Saved) return Outcome.AlreadySaved;
        if (!Answered) return Outcome.NotAnswered;
        // Taken once so the slip check and the save see the same answer.
        var answer = Answer;
        bool ok;
        try
        {
            // Read before the save, which may change what the answer would be read as.
            newSlip = isNewSlip?.Invoke(answer) == true;
            // A false return and a caught exception both lead to Failed. Other exception types
            // escape with Failed and Saved unchanged.
            ok = save(answer);
        }
        // The host died under it, not a reply that failed.
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidOperationException)
        { ok = false; }
        // newSlip is reset so the window never follows up on a slip that was not stored.
        if (!ok) { Failed = true; newSlip = false; return Outcome.Failed; }
        Failed = false;
        Saved = true;
        return Outcome.Saved;
    }
}
