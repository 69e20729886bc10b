using System;
using CalneTo.App.Services;
using CalneTo.Core.Protect;

namespace CalneTo.App.You;

/// <summary>The callbacks the Settings hub hands off to the sections and dialogs it opens.</summary>
/// <param name="SignIn">Sign in or sign back in.</param>
/// <param name="Profile">Your name (the "How you appear" card).</param>
/// <param name="Learn">The About row's Learn.</param>
/// <param name="SeeLock">The About row's "See the lock".</param>
/// <param name="Day">The week's first day; the period rows follow it.</param>
internal sealed record SettingsDoors(Action SignIn, Action Profile, Action Learn, Action SeeLock, Func<int?> Day)
{
    /// <summary>"Remove protection".</summary>
    public Action Remove { get; init; } = null!;

    /// <summary>Reminders.</summary>
    public ReminderCenter Reminders { get; init; } = null!;

    /// <summary>Invitations and requests.</summary>
    public Action Inbox { get; init; } = null!;

    /// <summary>The longest cravings logged.</summary>
    public Action Longest { get; init; } = null!;

    /// <summary>Your People.</summary>
    public Action People { get; init; } = null!;

    /// <summary>A protect row's page.</summary>
    public Action<ProtectRowId> ProtectRow { get; init; } = null!;

    /// <summary>Protect's page.</summary>
    public Action Protect { get; init; } = null!;
}
