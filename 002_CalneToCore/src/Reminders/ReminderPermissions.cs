/*
 * Combines the system notification setting with the app's own allowance into one permission.
 */
namespace CalneTo.Core.Reminders;

/// <summary>Maps the Windows notification setting and the app's own allowance to a permission.</summary>
public static class ReminderPermissions
{
    /// <summary>
    /// Only Enabled with the allowance grants; explicit disables deny, and any other setting counts
    /// as Managed.
    /// </summary>
    public static ReminderPermission Read(WindowsNotificationSetting windows, bool allowed) => windows switch
    {
        WindowsNotificationSetting.Enabled => allowed ? ReminderPermission.Allowed : ReminderPermission.Denied,
        WindowsNotificationSetting.DisabledForApplication
            or WindowsNotificationSetting.DisabledForUser => ReminderPermission.Denied,
        _ => ReminderPermission.Managed,
    };
}
