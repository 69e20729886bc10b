/*
 * Holds the Journey page's state: the local daily log, the card store's figures and the account's
 * streak, merged into the facts the page shows. Every action first writes its new log to disk.
 * Only after that write succeeds does it adopt the result, send the card update and raise Changed.
 * A streak reset made here is kept in _resetAt, so the counts follow it until the account reports
 * a later start. A watched stage is kept in its own file.
 */
using System.Collections.Concurrent;
using CalneTo.Core.Journey;
using System.Linq;
using System.Text.Json.Nodes;
using CalneTo.Core.Kip;
using CalneTo.Core.Garden;

namespace CalneTo.App.Services;

/// <summary>Everything the Journey page shows and does, as the desktop has it.</summary>
public sealed class JourneyStore
{
    private readonly Account _account;
    private readonly KipStore _kip;
    private readonly DailyLogStore _log;
    /// <summary>
    /// The day's log as last written to disk; it is replaced only after a write succeeds.
    /// </summary>
    private DailyLog _today;
    /// <summary>
    /// When a reset was confirmed here; it stays set for the store's lifetime.
    /// </summary>
    private DateTimeOffset? _resetAt;
    public bool Loaded { get; private set; }
    public event System.Action? Changed;

    public CollectQueue Collects { get; } = new();

    public JourneyStore(Account account, KipStore kip)
    {
        _account = account; _kip = kip;
        _log = new DailyLogStore(System.IO.Path.Combine(AppInfo.DataFolder, "daily-log.json"));
        _today = _log.Read();
        // Card store changes are passed on, so the page has one event to listen to.
        _kip.Changed += () => Changed?.Invoke();
    }

    /// <summary>
    /// OnBoard is always false here, so the marks file is always read and written.
    /// </summary>
    public static bool OnBoard => false;

    private static bool Sends => true;

    public KipStore Kip => _kip;

    /// <summary>"Now" for what the journey records.</summary>
    public static DateTimeOffset Now() => DateTimeOffset.Now;

    /// <summary>The streak's start this view should use: a reset just made here, unless the account's streak started later.</summary>
    private long? StreakStartMs(DateTimeOffset now)
    {
        // The local reset wins while the account has no streak or one that started before it. For
        // example, a reset at 10:00 beats an account start from last week, but an account start of
        // 10:01 after a refresh replaces it.
        var moment = _resetAt;
        if (moment is { } at && (_account.Streak is not { } streak || streak.Start < at))
            return at.ToUnixTimeMilliseconds();
        return _account.Streak?.Start.ToUnixTimeMilliseconds();
    }

    private int? StreakDay(DateTimeOffset now)
    {
        // The same rule as StreakStartMs, so the day count and the start always describe the same
        // streak.
        var moment = _resetAt;
        if (moment is { } at && (_account.Streak is not { } streak || streak.Start < at))
            return new Streak(at).Days(now);
        return _account.Streak?.Days(now);
    }

    public JourneyFacts Facts(DateTimeOffset now)
    {
        var entry = _today.Entry(now);
        var day = StreakDay(now);
        var key = _kip.DayKey(now);
        var pledged = _kip.Done("pledge", entry.Pledged, key);
        var clean = _kip.Done("checkin", entry.CheckedIn, key);
        var read = _kip.Done("read", entry.ReadToday, key);
        var startMs = StreakStartMs(now);
        // Golden days from the card store and from the local log are joined, each counted from the
        // same streak start.
        var golden = _kip.GoldenDays(startMs).Union(_today.GoldenDays(startMs)).ToHashSet();
        var coins = _kip.Coins;
        // Best is the larger of the account's best and today's day: best 12 with day 15 gives 15,
        // and no streak counts as 0. The flag before the coin rules is true when either a streak
        // day or coins exist.
        return new JourneyFacts(now, day, System.Math.Max(_account.BestDays, day ?? 0), pledged, clean, read, golden, coins?.Balance, day is not null || coins is not null, _kip.State?.CoinRules, _kip.State?.Trail);
    }

    public CoinsGlance? Coins() => _kip.Coins is { } c ? new CoinsGlance(c.Balance, c.Goal?.Price, c.GoalName) : null;

    public CollectFacts CollectFacts(DateTimeOffset now)
    {
        var j = Facts(now);
        return new CollectFacts(j.Pledged, j.CheckedIn, j.ReadToday, Coins()?.Balance);
    }

    public bool Earning => _kip.Coins is { Earning: true };

    /// <summary>The plot the page shows (today's, grown from the streak). The host supplies it so the store never reads the local database itself.</summary>
    public System.Func<DateTimeOffset, GardenFacts?>? GardenFacts { get; set; }

    public GardenGlance? Garden
    {
        get
        {
            var f = GardenFacts?.Invoke(System.DateTimeOffset.Now);
            // An empty plot gives 0 for the longest days, because Max would throw on an empty
            // list.
            return f is null ? null : new GardenGlance(f.Plants.Count, f.Plants.Count == 0 ? 0 : f.Plants.Max(p => p.Days));
        }
    }

    /// <summary>Save today's pledge. Null when it's kept; a message when it didn't take, left to try again.</summary>
    public string? Pledge()
    {
        var now = Now();
        // The streak start and day are stamped into the entry as they stand at this moment.
        var next = _today.Pledge(now, StreakStartMs(now), StreakDay(now))!;
        // On a failed write, _today stays as it was, so the person can pledge again and the card
        // is not told.
        if (!_log.Write(next)) return PledgeWords.Failed;
        _today = next;
        if (Sends)
            _kip.RecordAsync("pledge", null, now);
        Changed?.Invoke();
        return null;
    }

    /// <summary>Mark a ritual read today, and tell the card.</summary>
    public void Read(string slug)
    {
        var now = Now();
        // The same write-then-adopt order as Pledge, but a failed write is dropped silently with
        // no message.
        var next = _today.ReadOne(slug, now, StreakStartMs(now), StreakDay(now));
        if (!_log.Write(next)) return;
        _today = next;
        if (Sends)
            _kip.RecordAsync("read", slug, now);
        Changed?.Invoke();
    }

    /// <summary>The answer already down for the morning this view opened on, if any.</summary>
    public CheckInAnswer? CheckIn(DateTimeOffset opened) => _today.Entry(JourneyLogic.CheckInMoment(opened, Now())).CheckIn;

    /// <summary>Whether saving <paramref name="answer"/> for a morning this view opened on starts a fresh slip: a clean answer never does; a slip does unless the morning already holds one.</summary>
    public bool IsNewSlip(CheckInAnswer answer, DateTimeOffset opened)
    {
        // For a slip: no answer yet gives true, and an earlier clean answer gives true. An earlier
        // slip gives false, so one morning holds one slip.
        if (!answer.Clean)
            return CheckIn(opened)?.Clean ?? true;
        return false;
    }

    /// <summary>Save the morning's answer; the card is told only when the morning had none yet.</summary>
    public bool SaveCheckIn(CheckInAnswer answer, DateTimeOffset opened)
    {
        var now = Now();
        // The entry and the streak facts are taken at the check-in moment, not at the current
        // time.
        var moment = JourneyLogic.CheckInMoment(opened, now);
        // Read before the entry is overwritten; changing an existing answer sends nothing to the
        // card.
        var wasNew = _today.Entry(moment).CheckIn is null;
        var next = _today.CheckIn(answer, moment, StreakStartMs(moment), StreakDay(moment));
        if (!_log.Write(next)) return false;
        _today = next;
        if (wasNew && Sends)
            _kip.RecordAsync("checkin", null, moment);
        Changed?.Invoke();
        return true;
    }

    /// <summary>What the slip card shows, as the journey has them right now. Past days and the sleep plan come from the host.</summary>
    public SlipFacts SlipFacts()
    {
        var now = Now();
        var day = StreakDay(now);

        IReadOnlyList<int>? past = null;
        var fixes = new Dictionary<SlipFix, bool>();
        // Fallback sleep window, in minutes, used when the host offers no sleep plan.
        var sleepStart = 1380;
        var sleepEnd = 360;
        if (Slip is { } slip)
        {
            // Past streaks shorter than one day are dropped further down.
            past = slip.PastDays();
            if (slip.Sleep() is { } sleep)
            {
                // The fixes map gets a Sleep entry only when the host reports a plan.
                fixes[SlipFix.Sleep] = sleep.On;
                sleepStart = sleep.StartMinute;
                sleepEnd = sleep.EndMinute;
            }
        }

        return new SlipFacts(
            day,
            Best: System.Math.Max(_account.BestDays, day ?? 0),
            Kept: past?.Where(d => d >= 1).ToArray() ?? [],
            Urges: _today.UrgesBeaten,
            Fixes: fixes,
            SleepStart: sleepStart,
            SleepEnd: sleepEnd);
    }

    /// <summary>Record a slip; when asked, reset the streak through the host, and from then on count from now.</summary>
    public bool Slipped(SlipAnswer answer, bool reset)
    {
        var now = Now();
        var next = _today.Slipped(answer, now);
        // A failed write keeps the old log but does not stop the reset.
        if (_log.Write(next))
            _today = next;
        var didReset = false;
        if (reset)
        {
            // _resetAt moves only when the host confirms the reset; with no host, nothing is
            // reset.
            didReset = Slip?.Reset() ?? false;
            if (didReset)
                _resetAt = now;
        }
        Changed?.Invoke();
        return didReset;
    }

    /// <summary>The host's hooks for the slip card: resetting the streak, the past streaks, and the sleep plan.</summary>
    public SlipHost? Slip { get; set; }

    /// <summary>Turn a fix on, by the system's own tools. True only once the system confirms it, so the card keeps the offer until then.</summary>
    public Task<bool> TurnOnAsync(SlipFix fix)
    {
        // Sleep is the only fix that can be turned on; any other fix gives false.
        if (fix != SlipFix.Sleep)
            return Task.FromResult(false);
        return Slip is { } slip ? slip.TurnOnSleep() : Task.FromResult(false);
    }

    /// <summary>Whether an offered fix is already on.</summary>
    public bool? IsOn(SlipFix fix)
    {
        // Null means unknown: a fix other than Sleep, no host, or no sleep plan.
        if (fix != SlipFix.Sleep) return null;
        var slip = Slip;
        return slip is null ? null : slip.Sleep()?.On;
    }

    /// <summary>A stage that's due and not yet watched; null when there's nothing.</summary>
    public StageUpShow? StageUpDue(DateTimeOffset now)
    {
        var day = StreakDay(now);
        // A stage is shown only when both a due stage and a streak day exist.
        return StageUpLogic.Due(StreakStartMs(now), day, _seen) is { } stage && day is { } d
            ? new StageUpShow(d, stage)
            : null;
    }

    /// <summary>The last stage marked watched.</summary>
    private StageUpMark? _seen = ReadMark();

    /// <summary>Raised with the streak's start and the day once a stage is marked watched.</summary>
    public event Action<long, int>? StageWatched;

    public void StageUpSeen(StageUpShow show)
    {
        var start = StreakStartMs(Now());
        // With no streak start there is nothing to key the mark on, so nothing is saved and no
        // event is raised.
        if (start is not { } s)
            return;
        _seen = new StageUpMark(s, show.Day);
        if (!OnBoard)
            WriteMark(_seen);
        StageWatched?.Invoke(s, show.Day);
    }

    private static string MarksFile => System.IO.Path.Combine(AppInfo.DataFolder, "journey-marks.json");

    private static StageUpMark? ReadMark()
    {
        try
        {
            if (OnBoard || !System.IO.File.Exists(MarksFile))
                return null;
            // Any read, parse or wrong-type failure gives null, which counts as no stage watched
            // yet.
            var mark = JsonNode.Parse(System.IO.File.ReadAllText(MarksFile))?["stageUpSeen"];
            var start = mark?["streakStartMs"]?.GetValue<long>();
            var day = mark?["day"]?.GetValue<int>();
            return start is { } s && day is { } d ? new StageUpMark(s, d) : null;
        }
        catch (System.Exception e) when
            (e is System.IO.IOException or System.UnauthorizedAccessException or System.Text.Json.JsonException or System.InvalidOperationException or System.FormatException) { return null; }
    }

    private static void WriteMark(StageUpMark mark)
    {
        // Same shape that ReadMark expects: an object under stageUpSeen with streakStartMs and
        // day.
        var file = new JsonObject { ["stageUpSeen"] = new JsonObject { ["streakStartMs"] = mark.StreakStartMs, ["day"] = mark.Day } };
        Files.WriteWhole(MarksFile, file.ToJsonString());
    }

    public async Task RefreshAsync()
    {
        // A signed-out person gets Loaded at once, with no calls made.
        if (OnBoard || !_account.SignedIn) { Loaded = true; Changed?.Invoke(); return; }
        // The three refreshes run at the same time. If any of them throws, WhenAll passes the
        // error on and Loaded stays false.
        var tasks = new[] { _account.RefreshStreakAsync(), _account.RefreshBestAsync(), _kip.RefreshAsync() };
        await Task.WhenAll(tasks);
        Loaded = true;
        Changed?.Invoke();
    }
}

/// <summary>What the host lends the slip card: resetting the streak, the past streaks' days, the sleep plan, and turning that plan on.</summary>
public sealed record SlipHost(
    Func<bool> Reset,
    Func<IReadOnlyList<int>> PastDays,
    Func<(bool On, int StartMinute, int EndMinute)?> Sleep,
    Func<Task<bool>> TurnOnSleep);
