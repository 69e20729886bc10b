/*
 * Coordinates a web purchase for the signed-in account. StartAsync asks the billing client for a
 * checkout, opens it in the browser and saves an OpenCheckout record through CheckoutWaitStore.
 * While the app is in front and the record is not overdue, Watch runs one polling loop that waits
 * PollDelay and then checks whether the account reads as warrior; when it does, Arrived clears the
 * record and sets Landed. Busy, Waiting, Paused and Landed are what the surface shows, and every
 * change to them goes out through Announce, with handler and loop errors sent to Noted. Nothing
 * polls until SetInFront(true), since _inFront starts false.
 */
using System.Globalization;

namespace CalneTo.Core.Billing;

/// <summary>
/// Buying a web plan, owned once: the prices the cards show, the
/// pending checkout against the account signed in, the wait and its
/// clock, the storefront's say-so, and opening a checkout and a portal
/// are all here.
/// </summary>
public sealed class WebSeller
{
    /// <summary>
    /// Google Play's own list of the wanderer's subscriptions, rather
    /// than any one of them.
    /// </summary>
    public static readonly Uri PlaySubscriptions =
        new("https://play.google.com/store/account/subscriptions");

    private readonly IWarriorAccount _account;
    private readonly IBillingClient _client;
    /// <summary>
    /// Opens a link in the browser; a false result is reported as Failed.
    /// </summary>
    private readonly Func<Uri, Task<bool>> _open;
    private readonly CheckoutWaitStore _waits;
    private readonly Func<string> _language;
    private readonly Func<DateTimeOffset> _now;
    /// <summary>
    /// Waits between polls, and defaults to Task.Delay; it receives the loop's token so Watch can
    /// end a pending wait.
    /// </summary>
    private readonly Func<TimeSpan, CancellationToken, Task> _pause;

    /// <summary>
    /// The pending checkout for the signed-in member, or null; Waiting is derived from it.
    /// </summary>
    private OpenCheckout? _record;
    private bool _inFront;
    /// <summary>
    /// Token for the one live poll loop; Watch and Arrived cancel and drop it before anything new
    /// starts.
    /// </summary>
    private CancellationTokenSource? _watching;

    public WebSeller(
        IWarriorAccount account,
        IBillingClient client,
        Func<Uri, Task<bool>> open,
        CheckoutWaitStore waits,
        Func<string> language,
        Func<DateTimeOffset>? now = null,
        Func<TimeSpan, CancellationToken, Task>? pause = null)
    {
        _account = account;
        _client = client;
        _open = open;
        _waits = waits;
        _language = language;
        _now = now ?? (() => DateTimeOffset.UtcNow);
        _pause = pause ?? ((delay, cancel) => Task.Delay(delay, cancel));
    }

    /// <summary>True while a checkout or portal is being opened.</summary>
    public bool Busy { get; private set; }

    /// <summary>What is still owed the browser, for the yellow line.</summary>
    public CheckoutWait? Waiting { get; private set; }

    /// <summary>While web sales are paused, the phone stores to buy from instead.</summary>
    public IReadOnlyList<StoreLink>? Paused { get; private set; }

    /// <summary>True from the moment the account is seen warrior on our word.</summary>
    public bool Landed { get; private set; }

    /// <summary>Every change the surface reprints on.</summary>
    public event Action? Changed;

    /// <summary>An error that would otherwise die silently, for the log.</summary>
    public event Action<Exception>? Noted;

    public IReadOnlyList<PlanOffer> Offers(NumberFormatInfo? format = null) =>
        WebPrices.Offers(format);

    /// <summary>Read the waiting record, then ask the storefront.</summary>
    public async Task LoadAsync()
    {
        ReadRecord();
        // A null storefront reply leaves Paused as it was; a reply that is not paused clears it.
        if (await _client.StorefrontAsync() is { } storefront)
            Paused = storefront.Paused ? storefront.Stores : null;

        Announce();
        // Resumes polling for a record read from the store, provided the app is in front.
        Watch();
    }

    /// <summary>Buy: nothing while one is already being opened.</summary>
    public Task<BuyOutcome> BuyAsync(Period plan) => StartAsync(plan, reopening: false);

    /// <summary>Reopen the owed checkout; fails when none is owed.</summary>
    public Task<BuyOutcome> ReopenAsync()
    {
        // With no owed checkout, this fails without calling the billing client.
        if (_record is not { } record)
            return Task.FromResult(BuyOutcome.Failed);

        return StartAsync(record.Plan, reopening: true);
    }

    public void StopWaiting()
    {
        // Clears the stored record before the one in memory; Publish then announces only if
        // Waiting changed, and Watch ends the loop because no record is left.
        _waits.Clear();
        _record = null;
        Publish();
        Watch();
    }

    public void Thanked()
    {
        // Resets only after an arrival has been shown, so repeated calls announce nothing.
        if (!Landed)
            return;

        Landed = false;
        Announce();
    }

    public void ForgetPaused()
    {
        if (Paused is null)
            return;

        Paused = null;
        Announce();
    }

    public async Task<ManageKind> ManageAsync(ManagedAt place)
    {
        switch (place)
        {
            case ManagedAt.Portal:
                // Busy is shared with buying, so a portal cannot open while a checkout is opening,
                // and the reverse holds too.
                if (Busy)
                    return ManageKind.Failed;

                SetBusy(true);
                try
                {
                    // A portal link takes precedence over any refusal.
                    var (portal, refusal) = await _client.PortalAsync();
                    if (portal is not null)
                        return await _open(portal) ? ManageKind.Opened : ManageKind.Failed;

                    // A null refusal or Unavailable ends as Failed.
                    return refusal switch
                    {
                        PortalRefusal.NothingToManage => ManageKind.Elsewhere,
                        PortalRefusal.Support => ManageKind.Support,
                        PortalRefusal.SignIn => ManageKind.SignIn,
                        _ => ManageKind.Failed,
                    };
                }
                finally
                {
                    // Busy is cleared even when the client call or the browser open throws.
                    SetBusy(false);
                }

            case ManagedAt.GooglePlay:
                // The Google Play page opens directly, without the billing client and without
                // setting Busy.
                return await _open(PlaySubscriptions) ? ManageKind.Opened : ManageKind.Failed;

            case ManagedAt.Support:
                return ManageKind.Support;

            default:
                // Any other place, including Nothing, is reported as Elsewhere.
                return ManageKind.Elsewhere;
        }
    }

    /// <summary>Watch only while in front; coming back rechecks a wait still running.</summary>
    public void SetInFront(bool inFront)
    {
        // Only a change from behind to in front counts as regained.
        var regained = inFront && !_inFront;
        _inFront = inFront;

        if (regained && _record is { } record)
        {
            /// <summary>
            /// Time passed while the app was behind, so the Overdue flag is recomputed first.
            /// </summary>
            Publish();
            /// <summary>
            /// A wait still in time is checked at once instead of after the first poll delay; its
            /// errors go to Noted.
            /// </summary>
            if (!CheckoutTiming.Overdue(record.OpenedAt, _now()))
                _ = CheckQuietlyAsync();
        }

        // Going behind stops the loop; coming back restarts it if the record is still in time.
        Watch();
    }

    public void AccountChanged()
    {
        // Records belong to one member, so arrival is forgotten and the record is reread for the
        // new MemberId.
        Landed = false;
        ReadRecord();
        Watch();
    }

    public async Task CheckAsync()
    {
        // With no pending checkout, the account is not read at all.
        if (_record is null)
            return;

        // False and null both count as not yet warrior, and the wait continues.
        if (await _account.ReadWarriorAsync() != true)
            return;

        // The wait may have been cleared while the account was being read.
        if (_record is null)
            return;

        Arrived();
    }

    private async Task CheckQuietlyAsync()
    {
        try
        {
            await CheckAsync();
        }
        catch (Exception error)
        {
            Noted?.Invoke(error);
        }
    }

    private async Task<BuyOutcome> StartAsync(Period plan, bool reopening)
    {
        // A second call while one is opening returns Ignored instead of queueing.
        if (Busy)
            return BuyOutcome.Ignored;

        // The member is captured so it can be compared after the await.
        if (_account.MemberId is not { } member)
            return BuyOutcome.SignInFirst;

        SetBusy(true);
        try
        {
            var (link, refusal) = await _client.CheckoutAsync(plan, _language());

            // They signed out or into someone else while the request was out.
            if (_account.MemberId != member)
                return BuyOutcome.Failed;

            if (link is not null)
            {
                // If the browser does not open, no record is written and nothing else changes.
                if (!await _open(link.Url))
                    return BuyOutcome.Failed;

                // Reopening the one they have changes the address, never
                // what they asked to buy.
                if (!reopening || _record is null || !link.Reused)
                {
                    // A new record restarts the overdue clock. A reopen that reuses the same
                    // checkout keeps the original plan and opening time.
                    _record = new OpenCheckout(plan, member, _now());
                    _waits.Write(_record);
                }

                // A successful open clears the paused list and any earlier arrival, then shows the
                // wait and starts polling.
                Paused = null;
                Landed = false;
                Publish();
                Watch();
                return BuyOutcome.Opened;
            }

            // A null refusal falls to default and gives Failed.
            switch (refusal?.Kind)
            {
                case CheckoutRefusalKind.SignIn:
                    return BuyOutcome.SignInFirst;

                case CheckoutRefusalKind.Already:
                    // Refresh the account before the surface is asked to
                    // act on this.
                    await _account.ReadWarriorAsync();
                    // Managed tells the surface where the existing plan lives, which is what
                    // ManageAsync takes.
                    return new BuyOutcome(BuyKind.AlreadyWarrior, Managed: refusal.Managed);

                case CheckoutRefusalKind.Paused:
                    // A missing store list becomes empty, so a non-null Paused still marks web
                    // sales as paused.
                    Paused = refusal.Stores ?? [];
                    Announce();
                    return new BuyOutcome(BuyKind.Paused, Stores: Paused);

                case CheckoutRefusalKind.Offline:
                    return BuyOutcome.Offline;

                default:
                    return BuyOutcome.Failed;
            }
        }
        finally
        {
            // Runs on every return path and on exceptions, so Busy cannot stay stuck at true.
            SetBusy(false);
        }
    }

    /// <summary>
    /// Reads the waiting record again for the account signed in.
    /// </summary>
    private void ReadRecord()
    {
        // Depends on the current MemberId, so a record saved under another member is not adopted
        // here.
        _record = _waits.Read(_account.MemberId, _now());
        Publish();
    }

    private void Publish()
    {
        // Waiting is rebuilt from the record and the clock, and is compared with the previous
        // value so an unchanged wait does not announce.
        var before = Waiting;
        Waiting = _record is { } record
            ? new CheckoutWait(record.Plan, record.OpenedAt, CheckoutTiming.Overdue(record.OpenedAt, _now()))
            : null;

        if (before != Waiting)
            Announce();
    }

    private void Watch()
    {
        // Any earlier loop is cancelled first, so at most one loop ever runs.
        _watching?.Cancel();
        _watching?.Dispose();
        _watching = null;

        // No loop runs while the app is behind, when nothing is pending, or once the wait is
        // overdue.
        if (!_inFront || _record is not { } record || CheckoutTiming.Overdue(record.OpenedAt, _now()))
            return;

        var source = new CancellationTokenSource();
        _watching = source;
        // Not awaited; LoopAsync catches its own errors and reports them.
        _ = LoopAsync(source.Token);
    }

    private async Task LoopAsync(CancellationToken cancel)
    {
        try
        {
            while (!cancel.IsCancellationRequested)
            {
                // The record is read again each turn, so StopWaiting or Arrived ends the loop.
                if (_record is not { } record)
                    break;

                // A null delay means the polling window has closed.
                if (CheckoutTiming.PollDelay(record.OpenedAt, _now()) is not { } delay)
                    break;

                // A cancelled Task.Delay throws and is caught below; the check after it covers a
                // pause that simply returns.
                await _pause(delay, cancel);
                if (cancel.IsCancellationRequested)
                    break;

                // On arrival, CheckAsync reaches Arrived, which cancels this token and ends the
                // loop.
                await CheckAsync();
            }
        }
        catch (OperationCanceledException)
        {
            return;
        }
        catch (Exception error)
        {
            // Any other error stops polling and is only reported.
            Noted?.Invoke(error);
        }

        // Cancellation means a decision was already taken; there is
        // nothing left to say about the clock.
        if (!cancel.IsCancellationRequested)
            Publish();
    }

    /// <summary>
    /// Marks the purchase as arrived: removes the stored record, clears the wait, sets Landed and
    /// stops any polling before announcing.
    /// </summary>
    private void Arrived()
    {
        // The record goes when the account is seen warrior; holding
        // it longer would readopt a purchase already paid for.
        _waits.Clear();
        _record = null;
        Waiting = null;
        Landed = true;

        _watching?.Cancel();
        _watching?.Dispose();
        _watching = null;
        Announce();
    }

    private void SetBusy(bool busy)
    {
        // Setting the same value again does not announce.
        if (Busy == busy)
            return;

        Busy = busy;
        Announce();
    }

    private void Announce()
    {
        // A failing handler cannot break a purchase or the poll loop; its error is only reported.
        try { Changed?.Invoke(); }
        catch (Exception error) { Noted?.Invoke(error); }
    }
}
