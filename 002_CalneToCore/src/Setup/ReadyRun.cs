/*
 * Turns repeated readiness snapshots into display frames in which rows switch on one at a time, in
 * list order. The caller passes each snapshot to Read, which records when each item became on,
 * then asks Frame for the rows to draw. Frame only turns on items with such a record, so Read must
 * see a state before Frame can show it. Items not on after GiveUp fail, and a sealed run finishes
 * after Hold; Hurry drops the row gap, the minimum and the hold.
 */
using System;
using System.Collections.Generic;

namespace CalneTo.Core.Setup;

// Paces a list of readiness items into frames: rows turn on one after another, at least RowTick apart,
// and the list seals no sooner than AtLeast after the start, unless hurried.
public sealed class ReadyRun
{
    /// <summary>
    /// Minimum gap between consecutive rows turning on, skipped when hurried.
    /// </summary>
    public static readonly TimeSpan RowTick = TimeSpan.FromSeconds(0.3);
    public static readonly TimeSpan AtLeast = TimeSpan.FromSeconds(2.5);
    /// <summary>
    /// How long a sealed frame is kept before Finished turns true; zero when hurried.
    /// </summary>
    public static readonly TimeSpan Hold = TimeSpan.FromSeconds(1.15);
    public static readonly TimeSpan GiveUp = TimeSpan.FromSeconds(20);

    // When each item was first seen on, since it last was not.
    private readonly Dictionary<ReadyItem, DateTimeOffset> _onSince = new();

    public ReadyRun(IReadOnlyList<ReadyItem> items, DateTimeOffset started)
    {
        Items = items;
        Started = started;
    }

    public IReadOnlyList<ReadyItem> Items { get; }
    public DateTimeOffset Started { get; }
    public bool Hurried { get; private set; }

    public void Read(IReadOnlyDictionary<ReadyItem, ReadyState> states, DateTimeOffset now)
    {
        foreach (var item in Items)
        {
            // TryAdd keeps the earliest time across reads; any read where the item is absent or
            // not on drops it, so its clock restarts.
            if (states.TryGetValue(item, out var state) && state == ReadyState.On)
                _onSince.TryAdd(item, now);
            else
                _onSince.Remove(item);
        }
    }

    public void Hurry() => Hurried = true;

    public ReadyFrame Frame(IReadOnlyDictionary<ReadyItem, ReadyState> states, DateTimeOffset now)
    {
        var rows = new Dictionary<ReadyItem, ReadyRow>();
        var failed = new List<ReadyItem>();
        var lastOn = Started;
        var held = false;   // an earlier row is still working, so later ones wait
        var allOn = true;

        foreach (var item in Items)
        {
            var state = states.TryGetValue(item, out var known) ? known : default;
            // Give-up is checked before held, so once GiveUp has passed, every item not on fails,
            // even ones waiting behind a working row.
            var gaveUp = state != ReadyState.On && now - Started >= GiveUp;

            // A failed row never sets held, so items after it can still turn on.
            if (state == ReadyState.Failed || gaveUp)
            {
                rows[item] = ReadyRow.Failed;
                failed.Add(item);
                allOn = false;
                continue;
            }

            if (held)
            {
                rows[item] = ReadyRow.Waiting;
                allOn = false;
                continue;
            }

            // An item that is on in states but not yet recorded by Read has no timestamp and falls
            // through to Working.
            if (_onSince.TryGetValue(item, out var since))
            {
                // Example with Started at 0: items on since 0.1 and 0.2 are due at max(0.1, 0.3) =
                // 0.3 and max(0.2, 0.6) = 0.6; hurried, they are due at 0.1 and 0.2.
                var due = Hurried ? Max(since, lastOn) : Max(since, lastOn + RowTick);
                if (due <= now)
                {
                    rows[item] = ReadyRow.On;
                    // lastOn takes the scheduled time, not now, so spacing follows the schedule
                    // even when frames are requested late.
                    lastOn = due;
                    continue;
                }
            }

            rows[item] = ReadyRow.Working;
            held = true;
            allOn = false;
        }

        var floor = Hurried ? Started : Started + AtLeast;
        // A failed row clears allOn, so a run with any failure never seals; an empty list never
        // seals either.
        DateTimeOffset? sealedAt = allOn && Items.Count > 0 ? Max(lastOn, floor) : null;
        var isSealed = sealedAt is { } at && at <= now;
        // Not hurried, a last row due at 0.9 seals at max(0.9, 2.5) = 2.5 and finishes at 3.65;
        // hurried, Finished turns true together with Sealed.
        var finished = sealedAt is { } from && now - from >= (Hurried ? TimeSpan.Zero : Hold);

        return new ReadyFrame(rows, failed, isSealed, finished);
    }

    private static DateTimeOffset Max(DateTimeOffset a, DateTimeOffset b) => a >= b ? a : b;
}

// One frame of a run: a row per item, the items that failed, and whether the run has sealed and finished.
public sealed record ReadyFrame
{
    public ReadyFrame(IReadOnlyDictionary<ReadyItem, ReadyRow> Rows, IReadOnlyList<ReadyItem> Failed,
                      bool Sealed, bool Finished)
    {
        this.Rows = Rows; this.Failed = Failed; this.Sealed = Sealed; this.Finished = Finished;
    }

    public IReadOnlyDictionary<ReadyItem, ReadyRow> Rows { get; init; }

    public IReadOnlyList<ReadyItem> Failed { get; init; }

    // Every row is on and the minimum time has passed.
    public bool Sealed { get; init; }

    // The sealed frame has been held long enough.
    public bool Finished { get; init; }

    // The row for an item; an item without a row is waiting.
    public ReadyRow Row(ReadyItem item) =>
        Rows.TryGetValue(item, out var row) ? row : ReadyRow.Waiting;

    public void Deconstruct(out IReadOnlyDictionary<ReadyItem, ReadyRow> Rows, out IReadOnlyList<ReadyItem> Failed,
                            out bool Sealed, out bool Finished)
    {
        Rows = this.Rows; Failed = this.Failed; Sealed = this.Sealed; Finished = this.Finished;
    }
}

public sealed record StepButton
{
    public StepButton(string Title, StepPress Press)
    {
        this.Title = Title;
        this.Press = Press;
    }

    public string Title { get; init; }
    public StepPress  Press { get; init; }

    public void Deconstruct(out string Title, out StepPress Press)
    {
        Title = this.Title;
        Press = this.Press;
    }
}

public sealed record StepStatusLine
{
    /// <summary>
    /// Hint and HintButton default to null, so a status line can carry text alone.
    /// </summary>
    public StepStatusLine(string Text, bool Busy, string Hint = null, StepButton HintButton = null)
    {
        this.Text = Text;
        this.Busy = Busy;
        this.Hint = Hint;
        this.HintButton = HintButton;
    }

    public string Text { get; init; }
    public bool Busy { get; init; }
    public string Hint { get; init; }
    public StepButton  HintButton { get; init; }

    public void Deconstruct(out string Text, out bool Busy, out string Hint, out StepButton HintButton)
    {
        Text = this.Text;
        Busy = this.Busy;
        Hint = this.Hint;
        HintButton = this.HintButton;
    }
}

public sealed record StepPage
{
    public StepPage(string Heading, string Body, StepButton Primary, StepButton Secondary,
                    StepStatusLine Status, StepEmber Ember)
    {
        this.Heading = Heading;
        this.Body = Body;
        this.Primary = Primary;
        this.Secondary = Secondary;
        this.Status = Status;
        this.Ember = Ember;
    }

    public string Heading { get; init; }
    public string Body  { get; init; }
    public StepButton   Primary   { get; init; }
    public StepButton Secondary { get; init; }
    public StepStatusLine   Status      { get; init; }
    public StepEmber Ember { get; init; }

    public void Deconstruct(out string Heading, out string Body, out StepButton Primary, out StepButton Secondary,
                            out StepStatusLine Status, out StepEmber Ember)
    {
        Heading = this.Heading;
        Body = this.Body;
        Primary = this.Primary;
        Secondary = this.Secondary;
        Status = this.Status;
        Ember = this.Ember;
    }
}
