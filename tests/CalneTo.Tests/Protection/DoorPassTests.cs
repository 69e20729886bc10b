/*
 * Tests the browser's 3-minute way in as the service's "browser-pass" op asks CoverPassBook for
 * it: a shut door is given one pass, the same person asking again within the hour is refused, and
 * an open door needs none.
 */
using CalneTo.Core.Extension;
using CalneTo.Protection.Extension;

namespace CalneTo.Tests.Protection;

/// <summary>CoverPassBook's grant and its hourly limit.</summary>
public sealed class DoorPassTests
{
    private const string Person = "S-1-5-21-1000";
    private static readonly DateTimeOffset Wall = new(2025, 3, 10, 9, 0, 0, TimeSpan.Zero);

    private static PassNow At(TimeSpan later) => new("boot", 600 + later.TotalSeconds, Wall + later);

    [Fact]
    public void A_pass_is_given_once_and_refused_too_soon()
    {
        var book = new CoverPassBook(null);

        var given = book.Ask(Person, LockedBrowser.Chrome, shut: true, At(TimeSpan.Zero), out var saved);
        var again = book.Ask(Person, LockedBrowser.Chrome, shut: true, At(TimeSpan.FromMinutes(10)), out _);
        var open = book.Ask(Person, LockedBrowser.Edge, shut: false, At(TimeSpan.FromMinutes(10)), out _);

        Assert.Equal(PassOutcome.Granted, given.Outcome);
        Assert.True(given.Open && saved);
        Assert.Equal(CoverPass.Length, given.Closes);
        Assert.Equal(PassOutcome.Used, again.Outcome);
        Assert.False(again.Open);
        Assert.Equal(PassOutcome.Refused, open.Outcome);
    }
}
