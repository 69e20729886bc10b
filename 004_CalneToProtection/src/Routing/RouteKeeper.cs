/*
 * Two-state keeper for the name-resolution route: it is routed while _record is null and handed
 * back while a record exists. Repeated CheckAsync calls drive the state changes. IRouteWorld does
 * the probing, taking, handing back and persisting. HandBack creates a record and each failed
 * retake increases its failure count, which picks a longer Backoff step. A successful retake
 * clears the record and saves null. HandBackRecord carries the persisted form as a three-number
 * text.
 */
using System.Globalization;

namespace CalneTo.Protection.Routing;

/// <summary>A hand-back in force: how many takes have failed, when the route may be taken again, and when it was last taken.</summary>
public sealed record HandBackRecord(int Failures, DateTimeOffset Due, DateTimeOffset LastTake)
{
	/// <summary>What the state file holds: `{Failures};{Due};{LastTake}`, the times as whole Unix seconds.</summary>
	public string Encode() => string.Join(';', Failures.ToString(CultureInfo.InvariantCulture), Due.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture), LastTake.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture));

	/// <summary>Reads what <see cref="Encode"/> wrote, or `null` when the text is not three numbers in range.</summary>
	public static HandBackRecord? Decode(string text)
	{
		// Null text becomes empty text, which splits into one part and is rejected.
		var parts = (text ?? "").Split(';');

		// Failures accept digits only, with no sign or spaces. The times allow a sign but are then
		// rejected if negative. For example, "2;600;540" decodes to 2 failures, due at 600 s and
		// last take at 540 s after the epoch.
		if (parts.Length != 3
			|| !int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out var failures)
			|| !long.TryParse(parts[1], NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var due)
			|| !long.TryParse(parts[2], NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var last)
			|| failures < 0 || failures > 10000
			|| due < 0 || due > MaxUnixSeconds
			|| last < 0 || last > MaxUnixSeconds)
			return null;

		return new HandBackRecord(failures, DateTimeOffset.FromUnixTimeSeconds(due), DateTimeOffset.FromUnixTimeSeconds(last));
	}

	/// <summary>The last second of the year 9999.</summary>
	private const long MaxUnixSeconds = 253402300799;
}

/// <summary>Holds the route this machine was handed, and says when it may have it back.</summary>
/// <remarks>
/// While routed, a check probes the route and, when it does not answer, either retakes it or hands it
/// back to the system. While handed back, a check waits for the due time and the system's resolver
/// to answer before trying to take the route again; each failed take waits longer, up to the last step
/// of <see cref="Backoff"/>.
/// </remarks>
public sealed class RouteKeeper(IRouteWorld world, Func<DateTimeOffset> now, HandBackRecord? saved = null)
{
	/// <summary>How long the route stays handed back after each failed take; the last step repeats.</summary>
	public static readonly IReadOnlyList<TimeSpan> Backoff = [TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(2), TimeSpan.FromMinutes(5), TimeSpan.FromMinutes(10), TimeSpan.FromMinutes(15)];

	/// <summary>How long to wait before asking again when the system's resolver does not answer.</summary>
	public static readonly TimeSpan ShutRecheck = TimeSpan.FromMinutes(1);

	/// <summary>The smallest gap after the last take that a nudge may bring the due time down to.</summary>
	public static readonly TimeSpan TakeSpacing = TimeSpan.FromMinutes(1);

	private readonly IRouteWorld _world = world;
	private readonly Func<DateTimeOffset> _now = now;

	// A saved due time further away than the longest step is not believed.
	private HandBackRecord? _record = saved is not null && saved.Due - now() > Backoff[Backoff.Count - 1] ? saved with { Due = now() } : saved;

	/// <summary>
	/// Set once a probe or take succeeds in this instance, and passed to TakeAsync when retaking
	/// from the handed-back state.
	/// </summary>
	private bool _provenThisRun;

	public RouteState State => _record is null ? RouteState.Routed : RouteState.HandedBack;

	public HandBackRecord? Record => _record;

	public int HandBacks { get; private set; }

	public int Retakes { get; private set; }

	public HandBackReason? LastReason { get; private set; }

	/// <summary>Brings the due time forward to now, but no closer than <see cref="TakeSpacing"/> after the last take.</summary>
	public void Nudge()
	{
		// Nudge does nothing while routed and can only move the due time earlier. For example,
		// with the last take at 10:00, now at 10:00:20 and due at 10:05, the due time becomes
		// 10:01.
		if (_record is null) return;

		var due = Max(_now(), _record.LastTake + TakeSpacing);

		if (due < _record.Due) _record = _record with { Due = due };
	}

	public Task<RouteEvent> CheckAsync(CancellationToken cancellation) =>
		_record is { } record ? CheckHandedBackAsync(record, cancellation) : CheckRoutedAsync(cancellation);

	private async Task<RouteEvent> CheckRoutedAsync(CancellationToken cancellation)
	{
		var started = _now();
		// This count is snapshotted so Busy can measure the rate of questions arriving during this
		// check.
		var before = _world.QuestionsReceived;

		if (await _world.ProbeAsync(cancellation).ConfigureAwait(false))
		{
			_provenThisRun = true;
			return RouteEvent.None;
		}

		// When busy, the resolver check is skipped and the route is retaken directly.
		var busy = Busy(before, started);

		// The route is handed back with failures 0, which stores a record with 1 failure and a
		// one-minute wait.
		if (!busy && !await _world.ResolverAnswersAsync(cancellation).ConfigureAwait(false))
			return HandBack(HandBackReason.LoopbackShut, 0);

		if (await _world.TakeAsync(false, cancellation).ConfigureAwait(false))
		{
			_provenThisRun = true;
			return RouteEvent.Retaken;
		}

		// Busy is measured again because the failed take adds time and questions to the window.
		if (busy || Busy(before, started)) return RouteEvent.Busy;

		return HandBack(HandBackReason.RouteNotProven, 0);
	}

	private async Task<RouteEvent> CheckHandedBackAsync(HandBackRecord record, CancellationToken cancellation)
	{
		var at = _now();

		// This repeats the constructor's limit, since the clock may have moved back since then.
		if (record.Due - at > Backoff[Backoff.Count - 1])
			_record = record = record with { Due = at };

		if (at < record.Due)
		{
			_world.KeepHandedBack();
			return RouteEvent.StillHandedBack;
		}

		// The due time moves one minute ahead, the failure count stays, and nothing is saved
		// through the world.
		if (!await _world.ResolverAnswersAsync(cancellation).ConfigureAwait(false))
		{
			_record = record with { Due = _now() + ShutRecheck };
			_world.KeepHandedBack();
			return RouteEvent.StillHandedBack;
		}

		// Taken before the attempt, so LastTake records when the take began.
		var took = _now();

		if (await _world.TakeAsync(_provenThisRun, cancellation).ConfigureAwait(false))
		{
			_provenThisRun = true;
			_record = null;
			_world.Flush();
			_world.Save(null);
			Retakes++;
			return RouteEvent.Retaken;
		}

		return HandBack(HandBackReason.RouteNotProven, record.Failures + 1, took);
	}

	private RouteEvent HandBack(HandBackReason reason, int failures, DateTimeOffset? took = null)
	{
		_world.HandBack();

		var at = _now();
		// With 0 failures the wait is Backoff[0]; with n failures it is Backoff[min(n, 5) - 1].
		// For example, 3 failures wait 5 minutes and 7 failures wait 15. A first hand-back is
		// stored as 1 failure, so the next failed take makes 2 and waits 2 minutes.
		var wait = failures == 0 ? Backoff[0] : Backoff[Math.Min(failures, Backoff.Count) - 1];

		_record = new HandBackRecord(Math.Max(failures, 1), at + wait, took ?? at);
		_world.Save(_record);

		HandBacks++;
		LastReason = reason;

		return RouteEvent.HandedBack;
	}

	/// <summary>Whether questions have arrived at fifty a second or more since <paramref name="started"/>.</summary>
	private bool Busy(long before, DateTimeOffset started)
	{
		// The time is floored at one second. So 40 questions in half a second give a rate of 40
		// (not busy), while 120 questions in 2 seconds give 60 (busy).
		var seconds = Math.Max((_now() - started).TotalSeconds, 1);

		return (_world.QuestionsReceived - before) / seconds >= 50;
	}

	private static DateTimeOffset Max(DateTimeOffset a, DateTimeOffset b) => a > b ? a : b;
}
