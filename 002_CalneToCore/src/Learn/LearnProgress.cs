/*
 * Defines one lesson's progress row and the pure functions that build and merge it. Record and
 * Complete turn a reader's intent into a row, WithServer merges a local row with the server's
 * field by field, and Request clamps a row into the update body. When nothing moves, Record and
 * Complete hand back the existing instance, and LearnModel compares by equality to skip the save.
 */
namespace CalneTo.Core.Learn;

// One lesson's progress row: the exact wire shape, every row independent in
// both directions. Every field explains itself; Dirty is local bookkeeping, not wire.
public sealed record LearnProgressRow(
    string Slug,
    int LastStep,
    int StepCount,
    long StartedAt,
    long? CompletedAt,
    int QuizCorrect,
    int QuizTotal,
    long UpdatedAt,
    bool Dirty)
{
    public bool Completed => CompletedAt != null;
    public bool InProgress => !Completed && LastStep > 0;

    // The library's bar: watching and reading both count, because both live in the step.
    public double Fraction => Completed ? 1.0 : StepCount > 0 ? Math.Clamp((double)LastStep / StepCount, 0.0, 1.0) : 0.0;
}

// The clamps and the greater-key rule of the positive ledger, per-lesson field by field.
public static class LearnProgressMerge
{
    /// <summary>
    /// Upper bounds for step counts and quiz totals, applied on every write and again in Request.
    /// </summary>
    public const int MaxSteps = 200;
    public const int MaxQuiz = 10;

    // A watched step or a hand-forward: the step only advances, and the write — which
    // also pins the step count for the minute log's diff — happens only when it moved.
    public static LearnProgressRow Record(LearnProgressRow? existing, string slug, int step, int stepCount, long now)
    {
        // Example: a stepCount of 250 with an existing count of 12 clamps to 200 and keeps the
        // greater, 200; a negative count with no row gives 0. The count never shrinks.
        var steps = Math.Max(Math.Min(Math.Max(stepCount, 0), MaxSteps), existing?.StepCount ?? 0);
        // Example: step 15 against 12 steps caps at 12; a negative step becomes 0.
        var capped = Math.Min(Math.Max(step, 0), steps);
        if (existing == null)
            return new LearnProgressRow(slug, capped, steps, StartedAt: now, CompletedAt: null,
                QuizCorrect: 0, QuizTotal: 0, UpdatedAt: now, Dirty: true);
        var moved = existing with
        {
            LastStep = Math.Max(existing.LastStep, capped),
            StepCount = steps
        };
        // The copy equals the existing row only when neither step nor count grew, and then the
        // very same instance comes back.
        return moved == existing ? existing : moved with { UpdatedAt = now, Dirty = true };
    }

    // The final page's verdict: last step to the end, the finish first reached kept,
    // and the hand-in's final answer when it carried one — never a zero over a score.
    public static LearnProgressRow Complete(LearnProgressRow? existing, string slug, int stepCount, int quizCorrect, int quizTotal, long now)
    {
        // Recording stepCount as the step first advances the step and pins the count through the
        // same clamps.
        var row = Record(existing, slug, stepCount, stepCount, now);
        var total = Math.Min(Math.Max(quizTotal, 0), MaxQuiz);
        // Keeps the first completion time; a repeat finish does not move it.
        row = row with { LastStep = row.StepCount, CompletedAt = row.CompletedAt ?? now };
        // A quizTotal of zero keeps any earlier score; quizCorrect 12 of quizTotal 15 becomes 10
        // of 10.
        if (total > 0) row = row with { QuizCorrect = Math.Min(Math.Max(quizCorrect, 0), total), QuizTotal = total };
        return existing != null && row == existing ? existing : row with { UpdatedAt = now, Dirty = true };
    }

    // Field by field: the later-written quiz pair, the earliest start and finish, and
    // the greater steps and write time of the two rows.
    public static LearnProgressRow WithServer(LearnProgressRow? local, LearnProgressRow server)
    {
        // A row known only to the server is taken as clean.
        if (local == null) return server with { Dirty = false };
        // When both rows carry a quiz, the later UpdatedAt wins, and local wins a tie; otherwise
        // the local pair wins only if it has one.
        var localQuiz = local.QuizTotal > 0 && server.QuizTotal > 0
            ? local.UpdatedAt >= server.UpdatedAt
            : local.QuizTotal > 0;
        long? completed = local.CompletedAt is long a && server.CompletedAt is long b
            ? Math.Min(a, b)
            : local.CompletedAt ?? server.CompletedAt;
        // The local half is still ahead of the server's — a save still in the air, or
        // one whose rewrite failed on the way out — and it keeps its marking.
        var dirty = local.LastStep > server.LastStep || local.StepCount > server.StepCount
            || (local.Completed && !server.Completed)
            || (localQuiz && (local.QuizCorrect != server.QuizCorrect || local.QuizTotal != server.QuizTotal));
        // The result stays dirty only if the local row was dirty and is still ahead, so a server
        // that has caught up clears the mark.
        return new LearnProgressRow(local.Slug,
            Math.Max(local.LastStep, server.LastStep), Math.Max(local.StepCount, server.StepCount),
            Math.Min(local.StartedAt, server.StartedAt), completed,
            localQuiz ? local.QuizCorrect : server.QuizCorrect,
            localQuiz ? local.QuizTotal : server.QuizTotal,
            Math.Max(local.UpdatedAt, server.UpdatedAt),
            local.Dirty & dirty);
    }

    // A merged row's body: clamped, and every field present, quiz defaults included.
    public static LearnProgressUpdate Request(LearnProgressRow row)
    {
        // Clamped again because rows merged from the server never pass through Record's clamps;
        // LastStep is capped at the clamped count.
        var steps = Math.Min(Math.Max(row.StepCount, 0), MaxSteps);
        var quiz = Math.Min(Math.Max(row.QuizTotal, 0), MaxQuiz);
        return new LearnProgressUpdate(Math.Min(Math.Max(row.LastStep, 0), steps), steps,
            row.Completed, Math.Min(Math.Max(row.QuizCorrect, 0), quiz), quiz);
    }
}
