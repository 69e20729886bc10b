/*
 * Drives what the app shows about updates. VisitAsync and TickAsync ask the source when due,
 * AppUpdateJudge turns the answer into a verdict, and an offer appears only after the awaited
 * clear callback reports true. Changed is raised as Showing, Waving, Kept or Waiting change,
 * including through UpdateAsync, Later and UpdatedDone. A fixture swaps in a canned source and an
 * in-memory store, so the memory passed in is then never used.
 */
using System;
using System.Threading.Tasks;

namespace CalneTo.Core.Updates;

/// <summary>The one about telling you about a version of CalneTo.Core newer than the one you are running.</summary>
public sealed class AppUpdates
{
    /// <summary>How long before a copy of CalneTo.Core goes on asking where its update is, by default.</summary>
    public static readonly TimeSpan DefaultRecheck = TimeSpan.FromHours(4);

    /// <summary>How long it waits before trying again after it has not been able to ask.</summary>
    public static readonly TimeSpan Retry = TimeSpan.FromMinutes(5);

    /// <summary>How long a put-off update stays noted as kept for later.</summary>
    public static readonly TimeSpan KeptFor = TimeSpan.FromMilliseconds(3600);

    /// <summary>The pause before the door is asked to go.</summary>
    public static readonly TimeSpan Bye = TimeSpan.FromMilliseconds(650);

    private readonly IUpdateSource _source;
    private readonly IUpdateDoor _door;
    private readonly UpdateMemory _memory;
    private readonly UpdateFixture _fixture;
    private readonly string _os;
    private readonly Func<DateTimeOffset> _now;
    private readonly Func<TimeSpan, Task> _delay;

    /// <summary>
    /// Set on every answered ask; once it is set, Due measures Recheck from it and ignores
    /// _lastTry.
    /// </summary>
    private DateTimeOffset? _lastAnswer;
    /// <summary>
    /// Set before every ask, failed or not, so Retry spaces attempts until a first answer comes.
    /// </summary>
    private DateTimeOffset? _lastTry;
    private Task<AppUpdateVerdict> _inFlight;
    /// <summary>
    /// Counts Later calls so only the newest put-off timer clears Kept.
    /// </summary>
    private int _keptTurn;
    /// <summary>
    /// An offer fetched while clear said no, kept so a later non-fresh visit can still show it.
    /// </summary>
    private AppUpdateOffer _pending;

    /// <param name="source">Where to ask what came out since the last build.</param>
    /// <param name="door">What lets the update go ahead.</param>
    /// <param name="memory">Where what was answered is remembered.</param>
    /// <param name="build">The copy running right now, which the answer is weighed against and never altered.</param>
    /// <param name="now">The current time, for the recheck allowance; real usage is <c>DateTimeOffset.UtcNow</c>.</param>
    /// <param name="delay">How to wait; tests need not wait for real.</param>
    /// <param name="fixture">A made-up answer used instead of asking the site.</param>
    public AppUpdates(IUpdateSource source, IUpdateDoor door, UpdateMemory memory, AppBuild build, string os, Func<DateTimeOffset> now = null, Func<TimeSpan, Task> delay = null, UpdateFixture fixture = null)
    {
        if (build is null) throw new ArgumentNullException(nameof(build));

        _fixture  = fixture;
        _source   = fixture is null ? source : new FixtureSource(fixture);
        _door     = door;
        _memory   = fixture is null ? memory : UpdateMemory.InMemory();
        Build     = build;
        _os       = os;
        _now      = now    ?? (() => DateTimeOffset.UtcNow);
        _delay    = delay  ?? Task.Delay;

        Waiting   = fixture is null ? _memory.Waiting(build.Version) : null;
    }

    public TimeSpan Recheck { get; private set; } = DefaultRecheck;

    public AppBuild Build { get; }

    public string Current => Build.Version;

    public UpdateShowing Showing { get; private set; }

    public bool Waving { get; private set; }

    public bool Kept { get; private set; }

    public string Waiting { get; private set; }

    public event Action Changed;

    public async Task VisitAsync(bool cold, Func<Task<bool>> clear)
    {
        if (clear is null) throw new ArgumentNullException(nameof(clear));

        // The updated note goes first; while it shows, a new offer waits in _pending instead of
        // replacing it.
        await UnboxIfDueAsync(clear);

        // cold forces a fresh ask; otherwise one is made only when Due, and the pending offer is
        // reused.
        await AskIfAnyAsync(cold || Due(), clear);
    }

    public async Task TickAsync(Func<Task<bool>> clear)
    {
        if (clear is null) throw new ArgumentNullException(nameof(clear));

        if (!Due()) return;

        await AskIfAnyAsync(true, clear);
    }

    /// <summary>Whether it is time to ask the site again.</summary>
    public bool Due()
    {
        // A required offer on screen makes every tick ask again, so it can be withdrawn once the
        // site stops requiring it.
        if (Showing is UpdateShowing.Ask { Offer: { Required: true } }) return true;

        // For example, an answer at 10:00 with a four-hour Recheck makes the next ask due at
        // 14:00.
        if (_lastAnswer is { } answered) return _now() - answered >= Recheck;

        if (_lastTry is { } tried) return _now() - tried >= Retry;

        return true;
    }

    private async Task UnboxIfDueAsync(Func<Task<bool>> clear)
    {
        // A fixture claiming an update unboxes without consulting the judge and records nothing.
        var (unbox, show) = _fixture?.Updated is true
            ? (true, false)
            : AppUpdateJudge.Updated(Current, _memory.Celebrated);

        if (show) _memory.Celebrate(Current, Build.Build);

        if (!unbox || !await clear()) return;

        // Anything already showing wins; the note is then not shown, and the celebrate call below
        // is skipped.
        if (Showing != null) return;

        if (_fixture is null) _memory.Celebrate(Current, Build.Build);

        Start(UpdateShowing.Updated.Now);
    }

    private async Task AskIfAnyAsync(bool fresh, Func<Task<bool>> clear)
    {
        AppUpdateOffer offer;

        if (fresh)
        {
            var answered = await CheckAsync();
            if (answered is null) return;

            // A required offer that the new answer no longer requires is taken down first, so the
            // new offer goes through the clear path below.
            if (Showing is UpdateShowing.Ask { Offer: { Required: true } } && answered.Offer?.Required != true) Start(null);

            offer    = answered.Offer;
            _pending = offer;
        }
        else offer = _pending;

        if (offer is null) return;

        if (Showing is UpdateShowing.Ask now)
        {
            if (now.Offer != offer) Start(new UpdateShowing.Ask(offer));

            _pending = null;
            return;
        }

        // clear is awaited, so another call may show something or fetch a newer offer in the
        // meantime; the second check lets that win.
        if (Showing != null || !await clear()) return;
        if (Showing != null || _pending != offer) return;
        _pending = null;
        Start(new UpdateShowing.Ask(offer));
    }

    /// <summary>Asks the site, sharing one question between callers that ask at the same time.</summary>
    public async Task<AppUpdateVerdict> CheckAsync()
    {
        if (_inFlight is { } running) return await running;

        var check = CheckOnceAsync();
        if (check.IsCompleted) return await check;

        _inFlight = check;
        try { return await check; }
        finally { _inFlight = null; }
    }

    /// <returns>What was found out, or <c>null</c> when this copy could not be asked about at all.</returns>
    private async Task<AppUpdateVerdict> CheckOnceAsync()
    {
        // Recorded before awaiting, so a failed ask still counts toward Retry.
        _lastTry = _now();

        var asked = await _source.AnswerAsync(Current, Build.Build);
        if (asked is null) return null;

        var (answer, hours) = asked.Value;

        _lastAnswer = _now();
        // Only 1 to 168 hours are accepted; 12 gives twelve hours, while 0, 200 or a null fall
        // back to DefaultRecheck.
        Recheck = hours is >= 1 and <= 168
            ? TimeSpan.FromHours(hours.Value)
            : DefaultRecheck;

        var verdict = AppUpdateJudge.Verdict(answer, new ReleaseOffer(answer.Latest, null), Current, _os, null);

        // Without an open door, a required offer is downgraded to suggested, so it can be put off
        // and does not force asks; fixtures skip this.
        if (verdict.Offer is { Required: true } offer && _fixture is null && !_door.IsOpen())
            verdict = verdict with { Offer = offer with { Required = false } };

        string waiting;
        if (_fixture is null)
        {
            _memory.KeepWaiting(verdict.Waiting);
            // Read back from memory, so Waiting is what memory holds for this version rather than
            // the raw verdict.
            waiting = _memory.Waiting(Current);
        }
        else waiting = verdict.Waiting;

        if (Waiting != waiting)
        {
            Waiting = waiting;
            Changed?.Invoke();
        }

        return verdict;
    }

    private void Start(UpdateShowing shown)
    {
        Waving  = false;
        Showing = shown;

        Changed?.Invoke();
    }

    public async Task UpdateAsync()
    {
        if (Showing is not UpdateShowing.Ask ask || Waving)
            return;

        Waving = true;
        Changed?.Invoke();

        await _delay(Bye);

        var went = await _door.GoAsync();

        // If Showing was replaced during the wait, the call that replaced it has already reset
        // Waving and raised Changed.
        if (Showing != ask)
            return;

        // A required offer stays on screen even after the door goes, and a failed go keeps the
        // offer so it can be tried again.
        if (ask.Offer.Required || !went)
        {
            Waving = false;
        }
        else
        {
            Showing = null;
            Waving = false;
        }

        Changed?.Invoke();
    }

    public async Task UpdateFromAboutAsync()
    {
        var name = Waiting;
        if (name is null) return;

        if (Showing is null)
            Start(new UpdateShowing.Ask(new AppUpdateOffer(name, false)));

        await UpdateAsync();
    }

    public void Later()
    {
        if (Showing is not UpdateShowing.Ask { Offer: { Required: false } })
            return;

        Showing = null;
        Waving = false;
        Kept = true;

        var turn = ++_keptTurn;
        _ = PutKeptAwayAsync(turn);

        Changed?.Invoke();
    }

    private async Task PutKeptAwayAsync(int turn)
    {
        await _delay(KeptFor);

        // For example, two Later calls make turns 1 and 2; the first timer finds _keptTurn at 2
        // and leaves Kept alone.
        if (turn != _keptTurn || !Kept) return;
        Kept = false;
        Changed?.Invoke();
    }

    public void UpdatedDone()
    {
        if (Showing is not UpdateShowing.Updated) return;
        Start(null);
    }

    private sealed class FixtureSource : IUpdateSource
    {
        private readonly UpdateFixture _fixture;

        public FixtureSource(UpdateFixture fixture) => _fixture = fixture;

        /// <summary>
        /// With no answer, the fixture reports none for the running version, and null hours keep
        /// DefaultRecheck.
        /// </summary>
        public Task<(AppVersionAnswer, int?)?> AnswerAsync(string version, int build)
            => Task.FromResult<(AppVersionAnswer, int?)?>(
                (_fixture.Answer ?? new AppVersionAnswer("none", version), null));
    }
}
