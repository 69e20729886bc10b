/*
 * Tests PolicyAuthority.Propose as the service's "propose" op reaches it: on a fresh folder the
 * authority starts with the adult blocker on; adding a site of one's own is a tightening and is
 * kept and written, and so is an uninstall lock; while that lock holds, taking the site off
 * without a proof is refused and switching the blocker off only waits.
 */
using CalneTo.Core.Policy;
using CalneTo.Protection.Policy;

namespace CalneTo.Tests.Protection;

/// <summary>The authority's ratchet on proposals.</summary>
public sealed class PolicyAuthorityTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("calneto-policy-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    /// <summary>One boot session, an hour in.</summary>
    private sealed class Boot : IBootClock
    {
        public double SecondsSinceBoot() => 3600;
        public string BootSession() => "test-boot";
    }

    [Fact]
    public void Tightening_and_a_lock_are_kept_and_loosening_inside_the_lock_is_not()
    {
        var authority = new PolicyAuthority(_folder, new Boot());
        authority.Load();
        Assert.True(authority.Policy.Blocker.Adult);

        var tighter = authority.Policy.Copy();
        tighter.Lists.Sites.Add("example.net");
        var kept = authority.Propose(new PolicyProposal(tighter, "add-site"));

        var locked = authority.Policy.Copy();
        locked.Locks.UninstallUntil = DateTimeOffset.UtcNow.AddDays(7);
        var lockKept = authority.Propose(new PolicyProposal(locked, "lock"));

        var fewer = authority.Policy.Copy();
        fewer.Lists.Sites.Remove("example.net");
        var refused = authority.Propose(new PolicyProposal(fewer, "remove-site"));
        var looser = authority.Policy.Copy();
        looser.Blocker.Adult = false;
        var loosened = authority.Propose(new PolicyProposal(looser, "adult-off"));

        Assert.Equal("accepted", kept.Outcome);
        Assert.Equal("accepted", lockKept.Outcome);
        var reread = new PolicyAuthority(_folder, new Boot());
        reread.Load();
        Assert.Contains("example.net", reread.Policy.Lists.Sites);
        Assert.Equal("rejected", refused.Outcome);
        Assert.Equal("waiting", loosened.Outcome);
        Assert.True(authority.Policy.Blocker.Adult);
    }

    /// <summary>A lock date with a tick past the millisecond comes back from disk unchanged.</summary>
    [Fact]
    public void A_lock_date_is_read_back_from_disk_to_the_tick()
    {
        var authority = new PolicyAuthority(_folder, new Boot());
        authority.Load();
        var until = DateTimeOffset.FromUnixTimeMilliseconds(DateTimeOffset.UtcNow.AddDays(7).ToUnixTimeMilliseconds()).AddTicks(1);
        var locked = authority.Policy.Copy();
        locked.Locks.UninstallUntil = until;
        Assert.Equal("accepted", authority.Propose(new PolicyProposal(locked, "lock")).Outcome);

        var reread = new PolicyAuthority(_folder, new Boot());
        reread.Load();
        Assert.Equal(until, reread.Policy.Locks.UninstallUntil);
    }

    /// <summary>A lock copy that will not read, with no policy or last good beside it, is not a
    /// first run.</summary>
    [Fact]
    public void An_unreadable_lock_copy_alone_is_not_a_first_run()
    {
        File.WriteAllText(Path.Combine(_folder, "lock.json"), "{");
        var authority = new PolicyAuthority(_folder, new Boot());
        authority.Load();
        Assert.Equal(PolicyRecovery.Source.Unknown, authority.LoadedFrom);
    }
}
