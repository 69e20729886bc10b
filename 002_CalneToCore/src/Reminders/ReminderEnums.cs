/*
 * Reminder enums: line kinds, moments of the day, the screen a reminder opens, permission states,
 * skip reasons and the Windows notification setting.
 */
namespace CalneTo.Core.Reminders;

public enum ReminderLine { Usual, Progress, NewSpark, StageDay, StageEve, Off }

public enum ReminderMoment { Morning, Evening, Night }

public enum ReminderOpen { Pledge, Journey, CheckIn, Today }

public enum ReminderPermission { Unknown, Allowed, NotAsked, Denied, Managed }

public enum ReminderSkip
{
    PowerLost,
    OffQuiet,
    Away,
    Pledged,
    CheckedIn,
    JustOpened,
    NotOn,
}

/// <summary>
/// Unsupported, the last member, is the one name outside the enabled and disabled states.
/// </summary>
public enum WindowsNotificationSetting
{
    Enabled,
    DisabledForApplication,
    DisabledForUser,
    DisabledByGroupPolicy,
    DisabledByManifest,
    Unsupported,
}
