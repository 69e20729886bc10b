/*
 * Picks exactly one account view by precedence: a just-landed checkout wins, then a warrior's
 * status (or Thanks while a fresh wait is pending), then sign-in, then a fresh wait, then the
 * paused stores, and last a view chosen from the standing kind. Only Status carries Held, only
 * Waiting carries the wait, and only Paused carries stores.
 */
namespace CalneTo.Core.Billing;

/// <summary>
/// The one view the patient account page renders, resolved off a
/// <see cref="WarriorStanding" />, a pending checkout, whether a checkout has
/// just landed, and the stores shown while web sales are paused.
///
/// <para>A warrior with a fresh checkout still waiting sees "Thanks"; a warrior
/// without one sees the status panel, which alone carries <c>Held</c>. An
/// overdue <see cref="CheckoutWait" /> is treated as no wait at all.</para>
/// </summary>
public sealed record PlansPage(
    PlansPageKind Kind,
    CheckoutWait? Wait = null,
    IReadOnlyList<StoreLink>? Stores = null,
    WarriorHeld? Held = null
)
{
    public static PlansPage Of(
        WarriorStanding standing,
        CheckoutWait? waiting,
        bool landed,
        IReadOnlyList<StoreLink>? paused,
        bool signingIn = false
    )
    {
        if (landed)
        {
            return new PlansPage(PlansPageKind.Thanks);
        }

        // An overdue wait is dropped here, so a warrior with one sees Status, and a free user
        // falls through to Paused or Plans.
        CheckoutWait? fresh = waiting is { Overdue: false } ? waiting : null;

        // Both conditions must hold, so a Warrior without Held falls through like a non-warrior.
        if (standing is { Kind: StandingKind.Warrior, Held: { } held })
        {
            return fresh is null
                ? new PlansPage(PlansPageKind.Status, Held: held)
                : new PlansPage(PlansPageKind.Thanks);
        }

        if (signingIn)
        {
            return new PlansPage(PlansPageKind.SignIn);
        }

        return fresh is not null ? new PlansPage(PlansPageKind.Waiting, fresh)
            : paused is not null ? new PlansPage(PlansPageKind.Paused, Stores: paused)
            : standing.Kind switch
            {
                StandingKind.Checking => new PlansPage(PlansPageKind.Checking),
                StandingKind.Unreadable => new PlansPage(PlansPageKind.CheckFailed),
                _ => new PlansPage(PlansPageKind.Plans),
            };
    }
}
