/*
 * Tests UsageBook as the service's "rest" op feeds it: the agent reports the app in front every
 * few seconds, and the time between reports is counted to that app, split at local midnight
 * between the two days; idle time and long gaps count nothing.
 */
using CalneTo.Core.Policy;
using CalneTo.Protection.Usage;

namespace CalneTo.Tests.Protection;

/// <summary>UsageBook's minutes per app.</summary>
public sealed class UsageBookTests
{
    /// <summary>A boot clock the test moves by hand.</summary>
    private sealed class Boot : IBootClock
    {
        public double Seconds = 1000;
        public double SecondsSinceBoot() => Seconds;
        public string BootSession() => "test-boot";
    }

    [Fact]
    public void Minutes_count_per_app_across_midnight()
    {
        var boot = new Boot();
        var book = new UsageBook(boot);
        var midnight = new DateTimeOffset(2025, 3, 11, 0, 0, 0, TimeSpan.Zero);
        var start = midnight - TimeSpan.FromSeconds(30);
        // Reports every 10 s from 23:59:30 to 00:00:30 for one app, then one report after a gap.
        for (var i = 0; i <= 6; i++)
        {
            boot.Seconds = 1000 + i * 10;
            book.Front(1, "app:editor", TimeSpan.Zero, TrustedNow.Trusted(start + TimeSpan.FromSeconds(i * 10)), TimeZoneInfo.Utc);
        }
        boot.Seconds += 60;
        book.Front(1, "app:editor", TimeSpan.Zero, TrustedNow.Trusted(midnight + TimeSpan.FromSeconds(90)), TimeZoneInfo.Utc);
        boot.Seconds += 5;
        book.Front(1, "app:other", TimeSpan.FromMinutes(10), TrustedNow.Trusted(midnight + TimeSpan.FromSeconds(95)), TimeZoneInfo.Utc);

        var before = book.Today(["app:editor", "app:other"], midnight - TimeSpan.FromSeconds(1), TimeZoneInfo.Utc);
        var after = book.Today(["app:editor", "app:other"], midnight + TimeSpan.FromMinutes(5), TimeZoneInfo.Utc);

        Assert.Equal(30, before["app:editor"]);
        Assert.Equal(30, after["app:editor"]);
        Assert.Equal(0, after["app:other"]);
        Assert.True(book.Dirty);
    }
}
