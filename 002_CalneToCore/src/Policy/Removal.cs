/*
 * Builds a copy of a policy with every blocking setting off and the uninstall lock cleared, and
 * checks whether a policy already has nothing on. The allow list, the known apps and the sleep
 * window are left as they were.
 */
using System;
using System.Collections.Generic;

namespace CalneTo.Core.Policy;

/// <summary>
/// Builds the proposal that removes all blocking, and tells whether a policy
/// has no blocking left.
/// </summary>
public static class Removal
{
    public static readonly TimeSpan Window = TimeSpan.FromMinutes(30);

    public static PolicyDocument Proposal(PolicyDocument current)
    {
        // Starts from a copy so the current policy is not changed, then resets each blocking group
        // to a fresh default.
        var proposed = current.Copy();
        proposed.Blocker = new Blocker();
        proposed.Lists.Sites = new List<string>();
        proposed.Lists.Keywords = new List<string>();
        proposed.Apps = new List<AppRule>();
        proposed.Workarounds = new Workarounds();
        proposed.Sleep.On = false;
        proposed.Sleep.Locked = false;
        proposed.Sleep.LockedUntil = null;
        proposed.Morning = new Morning();
        proposed.AutoPanic.On = false;
        proposed.AIShield.On = false;
        proposed.Browsers.LockIn = false;
        proposed.Video = new Video();
        proposed.Sites = new List<SiteRule>();
        proposed.Locks.UninstallUntil = null;
        proposed.Locks.UninstallStartedAt = null;
        proposed.Locks.Owner = null;
        return proposed;
    }

    /// <summary>
    /// Each group is compared with a fresh default, and each list must be empty; the allow list is
    /// not checked.
    /// </summary>
    public static bool IsOff(PolicyDocument policy) =>
        policy.Blocker == new Blocker() &&
        policy.Workarounds == new Workarounds() &&
        policy.Lists.Sites.Count == 0 &&
        policy.Lists.Keywords.Count == 0 &&
        policy.Apps.Count == 0 &&
        policy.Sites.Count == 0 &&
        !policy.Video.AnyOn && !policy.Sleep.On && !policy.Sleep.Locked && !policy.Morning.On &&
        !policy.AutoPanic.On && !policy.AIShield.On && !policy.Browsers.LockIn &&
        policy.Locks.UninstallUntil is null;
}
