/*
 * Tests the Core rules the app's Protect, Sleep mode and app-schedule pages rest on: what an
 * uninstaller's exit makes of the Remove page, how support's code answer reads on the code sheet,
 * how a schedule's windows are added and merged, what Save on Sleep mode means under a lock, how a
 * site's schedule waits apart from the site, and what rests an app during an SOS.
 */
using CalneTo.Core.Guard;
using CalneTo.Core.Policy;
using CalneTo.Core.Protect;
using CalneTo.Core.SleepMode;

namespace CalneTo.Tests.Core;

/// <summary>Removal, emergency code, schedule and sleep-save rules, as the app's pages call them.</summary>
public sealed class ProtectRulesTests
{
    /// <summary>A refused prompt comes back Ready with the Cancelled note (the page's Try again),
    /// a failure over an open gate with Failed, and a finish that needs a restart carries the
    /// Restart note.</summary>
    [Fact]
    public void Removal_reads_the_uninstallers_exit()
    {
        var refused = RemovalModel.After(RemovalModel.End(RemovalModel.Cancelled), null, true);
        Assert.Equal((RemovalStage.Ready, RemovalNote.Cancelled), (refused.Stage, refused.Note));
        Assert.Equal(RemovalNote.Failed, RemovalModel.After(RemovalModel.End(RemovalModel.Failure), RemovalGate.Open, true).Note);
        Assert.Equal(HandOverEnd.Removed, RemovalModel.End(RemovalModel.RestartNeeded));
        Assert.Equal(RemovalNote.Restart, RemovalModel.Finished(RemovalModel.RestartNeeded).Note);
    }

    /// <summary>A wrong code can be typed again and marks the phrase wrong; too many wrong codes
    /// wait at least a minute and keep the sheet locked.</summary>
    [Fact]
    public void Emergency_answer_locks_only_what_ends_the_typing()
    {
        var now = DateTimeOffset.UnixEpoch;
        var wrong = EmergencyAnswer.After(new(EmergencyCodeAnswerKind.NotRight), null, now);
        Assert.False(wrong.Locked);
        Assert.Equal(EmergencyRefused.WrongPhrase, wrong.Reason);
        Assert.True(EmergencyCodeText.Wrong(wrong));

        var many = EmergencyAnswer.After(new(EmergencyCodeAnswerKind.Wait, now.AddSeconds(30)), null, now);
        Assert.Equal((EmergencyAnswerKind.TooMany, TimeSpan.FromSeconds(60)), (many.Kind, many.RetryAfter));
        Assert.True(many.Locked);
        Assert.Null(many.Reason);
        Assert.Equal("AB12CD", EmergencyCodeText.Normalize("ab-12 cd"));
    }

    /// <summary>A schedule takes at most three windows, and windows that touch count once.</summary>
    [Fact]
    public void Schedule_windows_cap_and_merge()
    {
        var draft = new ScheduleDraft("app", null) { Kind = RuleKind.BlockedAt };
        while (draft.CanAddWindow) draft.AddWindow();
        Assert.Equal(ScheduleDraft.MaxWindows, draft.Windows.Count);
        var merged = ScheduleDraft.Union([new(540, 600), new(600, 660), new(1380, 60)]);
        Assert.Equal([new DayPiece(0, 60), new DayPiece(540, 660), new DayPiece(1380, 1440)], merged);
    }

    /// <summary>Save on Sleep mode: nothing changed is ignored, turning it on saves now, and
    /// turning off a night made strict is held to the strict day.</summary>
    [Fact]
    public void Sleep_save_verdict_follows_the_lock()
    {
        var now = DateTimeOffset.UtcNow;
        var off = new PolicyDocument();
        Assert.Equal(SaveVerdictKind.Unchanged, SaveVerdict.Of(PolicyField.Sleep, off, off.Copy(), now).Kind);
        var on = off.Copy();
        on.Sleep.On = true;
        Assert.Equal(SaveVerdictKind.SavesNow, SaveVerdict.Of(PolicyField.Sleep, off, on, now).Kind);

        var strict = on.Copy();
        strict.Sleep.Locked = true;
        strict.Sleep.LockedUntil = now.AddDays(7);
        var turnedOff = strict.Copy();
        turnedOff.Sleep.On = false;
        var held = SaveVerdict.Of(PolicyField.Sleep, strict, turnedOff, now);
        Assert.Equal((SaveVerdictKind.Held, strict.Sleep.LockedUntil), (held.Kind, held.Until));
    }

    /// <summary>One site typed with a trailing separator is that one site.</summary>
    [Fact]
    public void One_site_with_a_trailing_comma_is_added()
    {
        var entry = SiteList.Of("example.com,", new PolicyDocument(), false)!;
        Assert.Equal(["example.com"], entry.Sites);
        Assert.Null(entry.Refusal);
    }

    /// <summary>A site's schedule and the same site on the blocked list wait apart while the lock is
    /// unknown: a finished wait on the schedule does not let the site off the list.</summary>
    [Fact]
    public void A_site_rule_wait_does_not_free_the_same_blocked_site()
    {
        var now = DateTimeOffset.UtcNow;
        var current = new PolicyDocument();
        current.Lists.Sites.Add("example.net");
        current.Sites.Add(new SiteRule("example.net", RuleKind.Always));
        var noRule = current.Copy();
        noRule.Sites.Clear();
        var waited = ((RatchetDecision.Wait)Ratchet.Evaluate(current, noRule, TrustedNow.Trusted(now), "rule-off", lockUnknown: true)).Next;

        var offList = waited.Copy();
        offList.Lists.Sites.Clear();
        var later = Ratchet.Evaluate(waited, offList, TrustedNow.Trusted(now + Ratchet.Cooldown + TimeSpan.FromHours(1)), "site-off", lockUnknown: true);
        Assert.IsType<RatchetDecision.Wait>(later);
    }

    /// <summary>During an SOS the phone app reaches out through the sleep window; other apps rest
    /// for the SOS.</summary>
    [Fact]
    public void Sos_reach_is_not_rested_for_sleep()
    {
        var now = new DateTimeOffset(2025, 3, 10, 23, 0, 0, TimeSpan.Zero);
        var policy = new PolicyDocument { SosUntil = now.AddHours(1) };
        policy.Sleep.On = true;
        policy.Sleep.Window = new DailyWindow(22 * 60, 6 * 60);
        var phone = new WindowsApp(WindowsApps.PhoneLink,
            @"C:\Program Files\WindowsApps\Microsoft.YourPhone_1.0_x64__8wekyb3d8bbwe\PhoneExperienceHost.exe",
            null, "Microsoft.YourPhone_8wekyb3d8bbwe");
        var other = new WindowsApp("path:game", @"C:\Games\game.exe", null, null);
        RestReason? Rest(WindowsApp app) => AppGuard.Rest(app, policy, new UsageLedger(), now, TimeZoneInfo.Utc,
            @"C:\Program Files\CalneTo", @"C:\Windows");

        Assert.Null(Rest(phone));
        Assert.Equal(RestKind.Sos, Rest(other)?.Kind);
    }
}
