/*
 * Tests the journey's own rules in Core: the check-in drawer's save, the day's strip, the trail's
 * next paying stop, the first-run step order and its saved place, the streak brought back on first
 * run, and the compiled-in Learn seed.
 */
using CalneTo.Core.FirstRun;
using CalneTo.Core.Journey;
using CalneTo.Core.Learn;

namespace CalneTo.Tests.Core;

/// <summary>Journey, first-run and Learn rules, through the calls the app makes.</summary>
public sealed class JourneyRulesTests
{
    private static readonly DateTimeOffset Day = new(2025, 3, 10, 0, 0, 0, TimeSpan.Zero);

    /// <summary>Nothing is sent before the day is said; a slip keeps no note.</summary>
    [Fact]
    public void Check_in_saves_only_once_answered()
    {
        var draft = new CheckInDraft(null);
        var sent = new List<CheckInAnswer>();

        var early = draft.Save(a => { sent.Add(a); return true; }, out _);
        draft.SetNote("rough evening");
        draft.Pick(false);
        var saved = draft.Save(a => { sent.Add(a); return true; }, out _);

        Assert.Equal(CheckInDraft.Outcome.NotAnswered, early);
        Assert.Equal(CheckInDraft.Outcome.Saved, saved);
        Assert.Equal([new CheckInAnswer(false, -1, 0, "")], sent);
    }

    /// <summary>Pledged and read: the check-in waits for its window, then turns late.</summary>
    [Fact]
    public void Strip_waits_for_check_in_then_turns_late()
    {
        var afternoon = new JourneyFacts(Day.AddHours(15), 3, 3, Pledged: true, ReadToday: true);
        var lateNight = afternoon with { Now = Day.AddHours(23).AddMinutes(30) };

        var wait = JourneyLogic.StripOf(afternoon);
        var late = JourneyLogic.StripOf(lateNight);

        Assert.Equal((Next.CheckInLater, Slot.Later), (wait.Next, wait.CheckIn));
        Assert.Equal((Next.CheckInLate, Slot.Next), (late.Next, late.CheckIn));
    }

    /// <summary>A streak's golden days are its own days with all three in from its start, not the
    /// last streak's and not a day with a check-in alone.</summary>
    [Fact]
    public void Golden_days_count_from_the_streak_start()
    {
        var start = Day.AddDays(2);
        static DailyLog Golden(DailyLog log, DateTimeOffset at, long startMs, int day) => log
            .Pledge(at, startMs, day, TimeZoneInfo.Utc)
            .ReadOne("psalm-23", at, startMs, day, TimeZoneInfo.Utc)
            .CheckIn(new CheckInAnswer(true), at, startMs, day, TimeZoneInfo.Utc);
        var log = Golden(new DailyLog(), Day.AddHours(9), Day.AddDays(-5).ToUnixTimeMilliseconds(), 5);
        log = Golden(log, start.AddDays(1).AddHours(9), start.ToUnixTimeMilliseconds(), 1)
            .CheckIn(new CheckInAnswer(true), start.AddDays(2).AddHours(9), start.ToUnixTimeMilliseconds(), 2, TimeZoneInfo.Utc);

        Assert.Equal([1], log.GoldenDays(start.ToUnixTimeMilliseconds()));
    }

    /// <summary>The next paying stop is the coming gate, or the badge once that gate has paid.</summary>
    [Fact]
    public void Next_pay_skips_a_gate_already_paid()
    {
        var facts = new JourneyFacts(Day.AddHours(9), 5, 5, Coins: 100);
        var paid = facts with { TrailPay = new TrailPay(GatesPaid: new HashSet<int> { 7 }) };

        var gate = JourneyLogic.NextPay(JourneyLogic.Model(facts));
        var badge = JourneyLogic.NextPay(JourneyLogic.Model(paid));

        Assert.Equal(new Node(7, Stop.Gate, EmberStage.Glow, 30), gate);
        Assert.Equal(new Node(10, Stop.Badge, null, 40), badge);
    }

    /// <summary>Story's four beats, then help's two, then the switch; a saved Ready reopens a page back.</summary>
    [Fact]
    public void First_run_walks_story_then_help_and_resumes_before_ready()
    {
        var run = FirstRunProgress.Opening(null!, reachedOnGuard: false, protectedBefore: false);
        run.Start();
        var seen = new List<(FirstRunStep, int)>();
        for (int i = 0; i < 6; i++) { seen.Add((run.Step, run.Beat)); run.NextBeat(); }
        var reopened = FirstRunProgress.Opening(
            FirstRunProgress.FromJson(new FirstRunProgress(FirstRunStep.Ready).ToJson()), false, false);

        Assert.Equal([(FirstRunStep.Story, 1), (FirstRunStep.Story, 2), (FirstRunStep.Story, 3),
            (FirstRunStep.Story, 4), (FirstRunStep.Help, 1), (FirstRunStep.Help, 2)], seen);
        Assert.Equal(FirstRunStep.SwitchOn, run.Step);
        Assert.Equal(FirstRunStep.SwitchOn, reopened.Step);
    }

    /// <summary>The service's streak start, once synced.</summary>
    private sealed class SyncedStart(DateTimeOffset start) : IStreakBackSync
    {
        public void LocalChanged() { }
        public Task SyncAsync(CancellationToken cancel) => Task.CompletedTask;
        public bool Pending => false;
        public DateTimeOffset? Start => start;
    }

    /// <summary>With nothing known here, a streak the service began days ago carries on.</summary>
    [Fact]
    public async Task First_run_carries_on_the_services_older_streak()
    {
        var back = await StreakBackAsk.AskAsync(new SyncedStart(Day), null, now: () => Day.AddDays(3));

        Assert.Equal(new StreakBack.Resumed(Day), back);
    }

    /// <summary>The embedded seed decodes and maps to courses of stepped lessons.</summary>
    [Fact]
    public void Learn_seed_loads_as_courses()
    {
        var content = LearnSeed.Load();

        Assert.NotNull(content);
        var mapped = LearnV1Fallback.Map(content);
        Assert.Equal(["urges", "nights"], mapped.Catalog.Courses.Select(c => c.Key));
        Assert.Equal(3, mapped.Lessons["what-an-urge-is"].StepCount);
    }
}
