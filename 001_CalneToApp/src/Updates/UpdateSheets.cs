/*
 * Builds the update sheets: the ask sheet in optional and required forms, the full-screen moment
 * after an update ran, and a toast for a leave that was kept. In Ask, `required` picks the
 * required title and line, a fixing Ember and an SOS button in place of Later. `waving` switches
 * Ember to a wave and shows a goodbye line instead of the tick row. It also turns off the Enter
 * shortcut, initial focus and dismissal as Later. Both builders hand back a JourneySheet for the
 * caller to show.
 */
using CalneTo.App.Journey;
using CalneTo.App.Shell;
using CalneTo.App.Shop;
using CalneTo.App.Today;
using CalneTo.Core.Journey;
using CalneTo.Core.Updates;
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Windows.System;

namespace CalneTo.App.Updates;

/// <summary>
/// Update sheets.
/// </summary>
internal static class UpdateSheets
{
    /// <summary>
    /// The sheet that asks, either kind.
    /// </summary>
    public static JourneySheet Ask(AppUpdateOffer offer, bool waving, Action update, Action later, Action sos)
    {
        bool required = offer.Required;
        string title = required ? UpdateWords.RequiredTitle : UpdateWords.Title;
        // Only the optional line names the latest version; an offer with Latest "2.4" and Required
        // false gets UpdateWords.Line("2.4").
        string line = required ? UpdateWords.RequiredLine : UpdateWords.Line(offer.Latest);

        StackPanel content = new() { Spacing = 16, Padding = new Thickness(24, 24, 24, 0) };

        Grid row = new() { ColumnSpacing = 16 };
        row.ColumnDefinitions.Add(new() { Width = new GridLength(84) });
        row.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });

        // Pose precedence: waving wins, then required shows the item pose, else presenting, so a
        // required offer that is waving still waves.
        EmberView ember = new(84, required ? EmberMood.Thinking : EmberMood.Joy, EmberStage.Bonfire,
            waving ? EmberPose.Wave : required ? EmberPose.Explain : EmberPose.Explain, EmberWear.None, false, 1, false)
        {
            VerticalAlignment = VerticalAlignment.Top,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        AutomationProperties.SetName(ember, required ? UpdateWords.Kind : UpdateWords.Cheering);
        row.Children.Add(ember);

        StackPanel words = new() { Spacing = 8 };

        TextBlock heading = Kit.Text(title, "SXTitle", "SXTextBrush");
        AutomationProperties.SetHeadingLevel(heading, AutomationHeadingLevel.Level1);
        words.Children.Add(heading);

        words.Children.Add(Kit.Text(line, "SXBody", "SXText2Brush"));

        Grid.SetColumn(words, 1);
        row.Children.Add(words);

        content.Children.Add(row);
        // While waving, the goodbye text takes the place of the tick row that says what stays.
        content.Children.Add(waving ? Kit.Text(UpdateWords.Bye, "SXLabel", "SXBrandInkBrush") : SideDialog.TickRow(UpdateWords.Stays));

        // The required SOS button always gets true as its last argument, while Later and Update
        // get !waving.
        Button side = required
            ? ShopKit.Sx(UpdateWords.Sos, ShopKit.Look.Secondary, sos, true, true)
            : ShopKit.Sx(UpdateWords.Later, ShopKit.Look.Secondary, later, true, !waving);
        Button go = ShopKit.Sx(UpdateWords.Update, ShopKit.Look.Primary, update, true, !waving);

        StackPanel buttons = new() { Orientation = Orientation.Horizontal, Spacing = 12, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(24) };
        buttons.Children.Add(side);
        buttons.Children.Add(go);

        StackPanel parts = new();
        parts.Children.Add(content);
        parts.Children.Add(buttons);

        // Dismissing calls later only for an optional offer that is not waving; every other
        // dismissal does nothing.
        JourneySheet sheet = new(parts,
                                 () => { if (!required && !waving) { later(); } }, // A non-dismissable Required prompt must not be closed by the scrim or Cancel.
                                 460,
                                 null,
                                 Theme.Get("SXSurfaceBrush"),
                                 null,
                                 title + ". " + line,
                                 true,
                                 !required);

        /// <summary>
        /// Return means update.
        /// </summary>
        KeyboardAccelerator enter = new() { Key = VirtualKey.Enter };
        // Enter means update anywhere in the sheet; while waving it is left unhandled and does
        // nothing here.
        enter.Invoked += (_, args) =>
        {
            if (waving) return;

            args.Handled = true;
            update();
        };
        sheet.KeyboardAccelerators.Add(enter);
        // Tab wraps around inside the sheet instead of leaving it.
        sheet.TabFocusNavigation = KeyboardNavigationMode.Cycle;

        // Update takes focus on load, except while waving, when no button is focused for the user.
        sheet.Loaded += (_, _) => { if (!waving) { go.Focus(FocusState.Programmatic); } };

        return sheet;
    }

    /// <summary>
    /// The full-screen moment after the build ran.
    /// </summary>
    public static JourneySheet Updated(string version, Action done)
    {
        // Builds the celebration after an update: a larger Ember, the updated title and line, a
        // tick row and a Go button on the page brush.
        EmberView ember = new(150, EmberMood.Pleased, EmberStage.Bonfire, EmberPose.Explain, EmberWear.None, false, 1, false) { Width = 150, Height = 150 };
        AutomationProperties.SetName(ember, UpdateWords.Unboxing);

        StackPanel body = new() { Spacing = 16, HorizontalAlignment = HorizontalAlignment.Center };
        FrameworkElement stays = SideDialog.TickRow(UpdateWords.UpdatedStays);
        stays.HorizontalAlignment = HorizontalAlignment.Center;
        body.Children.Add(stays);
        body.Children.Add(FirstRun.Pieces.MomentButton(UpdateWords.Go, done, returnKey: true));

        FirstRun.CentredMoment moment = new(ember, FirstRun.Pieces.Words(UpdateWords.UpdatedTitle(version), UpdateWords.UpdatedLine, hero: false), body);

        // Both the sheet's own close and the Go button call done, so either way ends the moment
        // the same way.
        return new(moment,
                   done,
                   560,
                   600,
                   Theme.Get("SXPageBrush"),
                   null,
                   UpdateWords.UpdatedTitle(version),
                   false,
                   true);
    }

    /// <summary>
    /// The small note over the shop, so a leave that was kept seems intended.
    /// </summary>
    public static Border KeptNote()
    {
        // Pinned to the bottom with a 28-pixel gap, the toast sits over the shop's lower edge.
        Border note = ShopKit.Toast(UpdateWords.Kept);
        note.VerticalAlignment = VerticalAlignment.Bottom;
        note.Margin = new Thickness(0, 0, 0, 28);
        return note;
    }
}
