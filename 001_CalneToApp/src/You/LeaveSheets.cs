/*
 * Builds the confirmation sheets around leaving the account, all through one Dialog layout: an
 * ember figure beside a title and line, optional extra content, then a right-aligned row of
 * answers. Each public method picks the words, mood and pose, and passes an escape action that the
 * sheet also runs on Enter. In every sheet here the answer built with Safe goes last, so it takes
 * focus when the sheet loads and leads where Enter does. SignOut adds a shared leaving flag so
 * sign-out runs once and staying is refused once it has begun.
 */
using System;
using System.Threading.Tasks;
using CalneTo.App.Journey;
using CalneTo.App.Shell;
using CalneTo.App.Shop;
using CalneTo.Core.Journey;
using CalneTo.Core.Me;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.System;
using VirtualKey = Windows.System.VirtualKey;

namespace CalneTo.App.You;

/// <summary>The questions around leaving: signing out, a held account, a file
/// that will not read, and delete, plus the answer to staying. Ember on the left,
/// title beside it. Every blocked sheet has a way home that is not the one it refuses.</summary>
internal static class LeaveSheets
{
    /// <summary>Between ember and title, beside them rather than under: ember, title
    /// and the first words read as one message, not as a header over a paragraph.</summary>
    private static CalneTo.App.Journey.JourneySheet Dialog(string title, string line, EmberMood mood, EmberStage stage,
        EmberPose pose, string emberName, UIElement? content, Action escape, params Button[] answers)
    {
        var inner = new StackPanel
        {
            Spacing = 16, Padding = new Thickness(24, 24, 24, 0),
        };

        var header = new Grid { ColumnSpacing = 16 };
        // The fixed 84-pixel column matches the 84 passed to EmberView, and the words take the
        // rest of the width.
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(84) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var figure = new CalneTo.App.Shell.EmberView(84, mood, stage, pose) { VerticalAlignment = VerticalAlignment.Top, HorizontalAlignment = HorizontalAlignment.Center };
        AutomationProperties.SetName(figure, emberName);
        header.Children.Add(figure);

        var words = new StackPanel { Spacing = 8 };
        var heading = Kit.Text(title, "SXTitle", "SXTextBrush");
        AutomationProperties.SetHeadingLevel(heading, AutomationHeadingLevel.Level1);
        words.Children.Add(heading);
        words.Children.Add(Kit.Text(line, "SXBody", "SXText2Brush"));
        Grid.SetColumn(words, 1);
        header.Children.Add(words);

        inner.Children.Add(header);
        // Only Delete passes content, which sits between the header and the answers.
        if (content != null) inner.Children.Add(content);

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 12,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(24, 24, 24, 24),
        };
        foreach (var b in answers) buttons.Children.Add(b);

        var shell = new StackPanel();
        shell.Children.Add(inner);
        shell.Children.Add(buttons);

        var sheet = new CalneTo.App.Journey.JourneySheet(shell, escape, 440, null, SettingsKit.B("SXSurfaceBrush"), name: title);

        // Enter takes the way home, and does nothing while the last answer is off:
        // that is "not this yet", not a third hit target.
        var page = new KeyboardAccelerator { Key = VirtualKey.Enter };
        page.Invoked += (_, e) =>
        {
            // answers[^1] is the last, focused answer. In SignOut that is stay, disabled once
            // signing out begins, so Enter then neither keeps nor signs out; with no answers Enter
            // is left unhandled.
            if (answers.Length == 0 || !answers[^1].IsEnabled) return;
            e.Handled = true;
            escape();
        };
        sheet.KeyboardAccelerators.Add(page);

        // Focus is set on Loaded, once the sheet is in the visual tree, so keyboard users start on
        // the answer that keeps things as they are.
        sheet.Loaded += (_, _) => { if (answers.Length > 0) answers[^1].Focus(FocusState.Programmatic); };
        return sheet;
    }

    /// <summary>The answer that keeps things as they are, in the primary look; it
    /// goes last, so it is the one that takes focus.</summary>
    private static Button Safe(string text, Action action) =>
        ShopKit.Sx(text, ShopKit.Look.Primary, action);

    public static CalneTo.App.Journey.JourneySheet SignOut(int? day, EmberStage stage, Func<Task> signOut, Action keep)
    {
        // Shared by both buttons and the escape action: once set, keep is ignored and a second
        // press of go returns at once, so signOut runs only once per sheet.
        var leaving = false;
        Button go = null!;
        var stay = Safe(YouWords.SignOutKeep, () => { if (!leaving) keep(); });
        go = SettingsKit.SecondaryDanger(YouWords.SignOut, async () =>
        {
            if (leaving) return;
            leaving = true;
            // Both buttons are disabled before the await, so neither can be pressed while signing
            // out is under way.
            go.IsEnabled = false;
            stay.IsEnabled = false;
            await signOut();
        });
        // go is passed before stay, so stay is last and takes focus.
        return Dialog(YouWords.SignOutTitle, YouWords.SignOutLine(day), EmberMood.Sad, stage, EmberPose.Hug,
            YouWords.SignOutEmber, null, () => { if (!leaving) keep(); }, go, stay);
    }

    /// <summary>
    /// ok is both the escape and the primary answer, so Enter and that button do the same; delete
    /// only changes the title, and see is the other way out.
    /// </summary>
    public static CalneTo.App.Journey.JourneySheet Locked(ExitLock held, bool delete, EmberStage stage, Action ok, Action see) =>
        Dialog(delete ? YouWords.LockedDelete : YouWords.LockedSignOut, YouWords.LockedLine(held), EmberMood.Excited, stage,
            EmberPose.Hug, YouWords.LockedEmber, null, ok,
            ShopKit.Sx(YouWords.LockedSee, ShopKit.Look.Secondary, see), Safe(YouWords.LockedOk, ok));

    /// <summary>The saved data is there but cannot be read, so leaving is held back
    /// rather than guessed at.</summary>
    public static CalneTo.App.Journey.JourneySheet Unreadable(EmberStage stage, Action ok) =>
        Dialog(YouWords.LockUnreadableTitle, YouWords.LockUnreadableLine, EmberMood.Sleepy, stage,
            EmberPose.Idle, YouWords.LockedEmber, null, ok, Safe(YouWords.LockedOk, ok));

    /// <summary>The first step of deleting the account. A renewing subscription gets
    /// its own note about billing.</summary>
    public static CalneTo.App.Journey.JourneySheet Delete(EmberStage stage, bool renews, Action keep, Action next)
    {
        UIElement? panel = null;
        // Without a renewing subscription, panel stays null and the sheet has no extra content.
        if (renews)
        {
            var row = SettingsKit.Row(YouWords.DeleteBilling, YouWords.DeleteBillingLine, null, null, null, null,
                Kit.Badge("\uE734", "SXSunTintBrush", "SXSunInkBrush", 40));
            panel = new Border
            {
                Background = SettingsKit.B("SXSurfaceBrush"),
                BorderBrush = SettingsKit.B("SXLineBrush"), BorderThickness = new Thickness(2),
                CornerRadius = new CornerRadius(24), Padding = new Thickness(12, 0, 12, 0),
                Child = row,
            };
        }
        return Dialog(YouWords.DeleteTitle, YouWords.DeleteLine, EmberMood.Sleepy, stage, EmberPose.Idle,
            YouWords.DeleteEmber, panel, keep,
            SettingsKit.SecondaryDanger(YouWords.DeleteContinue, next),
            Safe(YouWords.DeleteKeep, keep));
    }

    /// <summary>After someone chose to stay.</summary>
    public static CalneTo.App.Journey.JourneySheet Stayed(EmberStage stage, Action done) =>
        Dialog(YouWords.StayedTitle, YouWords.StayedLine, EmberMood.Happy, stage, EmberPose.Cheer,
            YouWords.StayedEmber, null, done, Safe(YouWords.StayedDone, done));
}
