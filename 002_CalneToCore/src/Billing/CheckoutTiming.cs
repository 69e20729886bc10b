/*
 * Decides how often a pending checkout is polled and when it is dropped, and keeps it in one JSON
 * file between launches. CheckoutWaitStore.Read loads the file and deletes it if it is unreadable,
 * belongs to another account or is older than KeepFor. It also moves an opening time that lies in
 * the future to the current clock. The caller then passes OpenedAt to PollDelay, Overdue and
 * Stale. Every timing answer comes from the stored opening time and the caller's now, so no timer
 * or counter lives in memory.
 */
namespace CalneTo.Core.Billing;

/// <summary>
/// The one timing rule for a pending checkout — "ask again at the frequency of
/// the waiting window, back off past the first five minutes, stop after 2 h" —
/// so the launch question, the status line and the expiry warning can never
/// disagree about how long a checkout may lie in wait.
/// </summary>
public static class CheckoutTiming
{
    /// <summary>How often a checkout opened less than <see cref="FastFor"/> ago is asked about.</summary>
    public static readonly TimeSpan Fast = TimeSpan.FromSeconds(10);

    /// <summary>How often a checkout opened more than <see cref="FastFor"/> ago is asked about.</summary>
    public static readonly TimeSpan Slow = TimeSpan.FromSeconds(30);

    /// <summary>The backoff boundary — measured from when the checkout was opened.</summary>
    public static readonly TimeSpan FastFor = TimeSpan.FromMinutes(5);

    /// <summary>The waiting window — <see cref="WaitFor"/> or later, a checkout is <see cref="CheckoutWait.Overdue"/>.</summary>
    public static readonly TimeSpan WaitFor = TimeSpan.FromHours(2);

    /// <summary>
    /// How long a pending checkout is kept at all, measured from when it was
    /// opened; older ones are forgotten.
    /// </summary>
    public static readonly TimeSpan KeepFor = TimeSpan.FromHours(24);

    /// <summary>
    /// The pause before the next poll — <see cref="Fast"/>, or past
    /// <see cref="FastFor"/> <see cref="Slow"/> — or <c>null</c> past
    /// <see cref="WaitFor"/>, where asking again has nothing left to say: the
    /// checkout has expired and the purchase is over. Everything derives from
    /// the one <c>openedAt</c>, so it holds across relaunches.
    /// </summary>
    public static TimeSpan? PollDelay(DateTimeOffset openedAt, DateTimeOffset now)
    {
        // Example: opened 3 min ago gives 10 s until the next poll, 20 min ago gives 30 s, and 2 h
        // or more ago gives null.
        var since = now - openedAt;
        if (since < TimeSpan.Zero)
            since = TimeSpan.Zero;                       // a clock hopping backwards should not poll at megahertz
        // This is checked before the backoff split, so a wait of exactly WaitFor already stops
        // polling.
        if (since >= WaitFor)
            return null;
        return since < FastFor ? Fast : Slow;
    }

    /// <summary>
    /// Whether <paramref name="openedAt"/> has waited <see cref="WaitFor"/> or
    /// more — the portal has expired the checkout by then, so its answer will
    /// never say the browser is still paying.
    /// </summary>
    public static bool Overdue(DateTimeOffset openedAt, DateTimeOffset now)
        => now - openedAt >= WaitFor;

    /// <summary>
    /// Whether <paramref name="openedAt"/> has waited <see cref="KeepFor"/> or
    /// more — calneto stops holding on to the checkout.
    /// </summary>
    public static bool Stale(DateTimeOffset openedAt, DateTimeOffset now)
        => now - openedAt >= KeepFor;
}

/// <summary>
/// The open checkout on disk. Deleted when it belongs to another account, cannot
/// be read back, or <see cref="CheckoutTiming.KeepFor"/> has passed.
/// </summary>
/// <remarks>
/// Plain file. Unreadable → as if nothing is pending.
/// </remarks>
public sealed class CheckoutWaitStore
{
    /// <summary>
    /// Path of the single JSON file; Write stages its content in a sibling file with .tmp appended.
    /// </summary>
    private readonly string _path;

    public CheckoutWaitStore(string path) => _path = path;

    /// <summary>
    /// A pending wait that still concerns <paramref name="account"/> and has not
    /// passed <see cref="CheckoutTiming.KeepFor"/>; anything else — another
    /// account's, or a forgotten one — is discarded and treated as nothing pending.
    /// </summary>
    public OpenCheckout? Read(string account, DateTimeOffset now)
    {
        OpenCheckout? wait;
        // Only file-system failures are caught here; malformed content is handled inside Parse,
        // which returns null instead of throwing.
        try
        {
            if (!File.Exists(_path))
                return null;
            wait = Parse(File.ReadAllText(_path));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return null;
        }
        // A null parse result means the content could not be used, so it is deleted just like
        // another account's entry or a stale one. A null account also deletes it, since no stored
        // account can match it.
        if (wait is null || account is null || wait.Account != account
            || CheckoutTiming.Stale(wait.OpenedAt, now))
        {
            Clear();
            return null;
        }
        if (wait.OpenedAt > now)
        {
            // Opened "in the future": no honest origin for the 2 h window, and
            // the backoff needs one too. Anchoring on this launch's clock
            // resets the wait by however far the clock jumped and keeps both
            // schedules working.
            wait = wait with { OpenedAt = now };
            // Saving the rebased time means later launches see a past time and do not rebase
            // again.
            Write(wait);
        }
        return wait;
    }

    public void Write(OpenCheckout open)
    {
        // The opening time is stored as Unix milliseconds, which Parse reads back as a long, so
        // anything finer than a millisecond is lost on the round trip.
        var json = new System.Text.Json.Nodes.JsonObject
        {
            ["plan"] = Periods.Wire(open.Plan),
            ["account"] = open.Account,
            ["opened_at"] = open.OpenedAt.ToUnixTimeMilliseconds(),
        };
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            // The full text is written to the side file first and moved over the path only once
            // complete, so a failed write leaves the earlier file in place rather than a partial
            // one.
            var tmp = _path + ".tmp";
            File.WriteAllText(tmp, json.ToJsonString());
            File.Move(tmp, _path, overwrite: true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Losing the write loses the recovery, not the purchase.
        }
    }

    /// <summary>
    /// File.Delete does not fail on a missing file, so Clear can be called whether or not a wait is
    /// stored. Other failures are ignored, and the file is dealt with again on the next Read.
    /// </summary>
    public void Clear()
    {
        try { File.Delete(_path); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    private static OpenCheckout? Parse(string text)
    {
        try
        {
            // Every missing or mistyped field gives null, never an exception, and Read then
            // deletes the file.
            if (System.Text.Json.Nodes.JsonNode.Parse(text) is not System.Text.Json.Nodes.JsonObject o)
                return null;
            var plan = Periods.FromWire(WebBilling.Text(o["plan"]));
            if (plan is null)
                return null;
            var account = WebBilling.Text(o["account"]);
            if (account is null)
                return null;
            // A non-integer opened_at fails TryGetValue. A value outside the range DateTimeOffset
            // supports makes FromUnixTimeMilliseconds throw ArgumentOutOfRangeException, which is
            // caught below.
            if (o["opened_at"] is not System.Text.Json.Nodes.JsonValue v || !v.TryGetValue(out long millis))
                return null;
            return new OpenCheckout(plan.Value, account, DateTimeOffset.FromUnixTimeMilliseconds(millis));
        }
        catch (Exception e) when (e is System.Text.Json.JsonException
                                    or ArgumentOutOfRangeException
                                    or FormatException
                                    or InvalidOperationException)
        {
            return null;
        }
    }
}
