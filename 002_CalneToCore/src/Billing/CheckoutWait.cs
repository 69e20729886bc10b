namespace CalneTo.Core.Billing;

/// <summary>
/// A calneto checkout the user has opened but not resolved yet. Written once, when
/// "Choose plan" is pressed; read by every later launch, which asks the portal
/// whether the checkout has closed — and reopens it if it has not.
///
/// This is calneto's own state rather than anything on the portal. The portal keeps
/// its draft checkout server-side (a webportal/portal operation, out of scope
/// here): calneto never learns its id nor the key that would act on it, so the only
/// thing calneto can do with a checkout is ask whether it is still open.
/// </summary>
/// <param name="Period">The plan being bought.</param>
/// <param name="OpenedAt">
/// When "Choose plan" was pressed — the only recovery path, so the one time the
/// user may have moved on to other browser tabs. Everything derives from it:
/// when to ask, when to give up waiting, when to forget the whole thing.
/// </param>
/// <param name="Overdue">
/// <c>true</c> once the 2 h waiting window has ended. The portal expires the
/// draft at 2 h, so a portal answer saying "not open" will never be wrong after
/// that — it stays true once set and is never cleared.
///
/// Persisted rather than recomputed: the window is measured from the Choose-plan
/// click, i.e. in real time, while the poll backoff counts launches — the two
/// diverge whenever calneto is not running.
/// </param>
public sealed record CheckoutWait(Period Period, DateTimeOffset OpenedAt, bool Overdue = false);
