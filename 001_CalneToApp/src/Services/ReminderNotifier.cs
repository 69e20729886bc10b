/*
 * Carries reminders to Windows' notifications and brings their taps back. Register signs the app up
 * with the Windows App SDK's notification manager, FromLaunch reads the screen a launch by
 * notification asks for, and LaunchedForClick tells a notification-click command line apart. Show
 * posts one planned reminder, its screen carried as the "open" argument, and Clicked reports taps
 * while the app runs. UnregisterAll drops the app's registration and its notifications.
 */
using Microsoft.Windows.AppLifecycle;
using Microsoft.Windows.AppNotifications;
using Microsoft.Windows.AppNotifications.Builder;
using CalneTo.Core.Reminders;

namespace CalneTo.App.Services;

/// <summary>Windows' notifications for reminders: posting them and hearing their taps.</summary>
internal static class ReminderNotifier
{
    /// <summary>The argument a notification carries its screen in.</summary>
    private const string OpenKey = "open";

    /// <summary>What Windows puts on the command line when it starts the app for a notification.</summary>
    private const string ClickArgument = "----AppNotificationActivated:";

    private static bool _registered;

    /// <summary>A notification was tapped while the app ran; carries the screen it asks for.</summary>
    public static event Action<ReminderOpen>? Clicked;

    /// <summary>Signs the app up for notifications; false when Windows can't have them.</summary>
    public static bool Register()
    {
        if (_registered) return true;
        try
        {
            if (!AppNotificationManager.IsSupported()) return false;
            // The handler goes on before Register, as the manager asks, so no tap is lost.
            AppNotificationManager.Default.NotificationInvoked += (_, e) => Clicked?.Invoke(OpenOf(e));
            AppNotificationManager.Default.Register();
            _registered = true;
            return true;
        }
        catch (Exception e) { AppErrors.Note(e); return false; }
    }

    /// <summary>The screen this launch was started for by a notification, or null for any other launch.</summary>
    public static ReminderOpen? FromLaunch()
    {
        try
        {
            var launch = AppInstance.GetCurrent().GetActivatedEventArgs();
            return launch.Kind == ExtendedActivationKind.AppNotification
                   && launch.Data is AppNotificationActivatedEventArgs e
                ? OpenOf(e)
                : null;
        }
        catch (Exception e) { AppErrors.Note(e); return null; }
    }

    /// <summary>Whether the command line is the one Windows gives a notification click.</summary>
    public static bool LaunchedForClick(IEnumerable<string> args) =>
        args.Any(a => a.StartsWith(ClickArgument, StringComparison.OrdinalIgnoreCase));

    /// <summary>The Windows setting for this app's notifications.</summary>
    public static WindowsNotificationSetting Setting()
    {
        try { return (WindowsNotificationSetting)(int)AppNotificationManager.Default.Setting; }
        catch (Exception e) { AppErrors.Note(e); return WindowsNotificationSetting.Unsupported; }
    }

    /// <summary>Posts one reminder now, tagged with its id so it never shows twice.</summary>
    public static void Show(PlannedReminder reminder, bool journey, TimeZoneInfo zone)
    {
        if (!_registered) return;
        try
        {
            var note = new AppNotificationBuilder()
                .AddArgument(OpenKey, reminder.Open.Key())
                .AddText(ReminderWords.Title(reminder))
                .AddText(ReminderWords.Body(reminder, journey))
                .AddButton(new AppNotificationButton(ReminderWords.Action(reminder.Open))
                    .AddArgument(OpenKey, reminder.Open.Key()))
                .BuildNotification();
            note.Tag = reminder.Id(zone);
            AppNotificationManager.Default.Show(note);
        }
        catch (Exception e) { AppErrors.Note(e); }
    }

    /// <summary>Drops the app's registration and every notification it left; used on forget and removal.</summary>
    public static void UnregisterAll()
    {
        try
        {
            if (!AppNotificationManager.IsSupported()) return;
            AppNotificationManager.Default.RemoveAllAsync().AsTask().Wait(TimeSpan.FromSeconds(5));
            AppNotificationManager.Default.UnregisterAll();
            _registered = false;
        }
        catch (Exception e) { AppErrors.Note(e); }
    }

    /// <summary>The screen a tap asks for; a tap without one opens Today.</summary>
    private static ReminderOpen OpenOf(AppNotificationActivatedEventArgs e) =>
        e.Arguments.TryGetValue(OpenKey, out var key) && ReminderOpens.FromKey(key) is { } open
            ? open
            : ReminderOpen.Today;
}
