/*
 * Wraps the About column in a stack whose top slot shows an update card while the shared update
 * checker reports a waiting version. On load it subscribes to the checker's change event, redraws
 * and starts a check. On unload it drops the subscription. The card's button and the check both
 * run through a wrapper that notes exceptions instead of letting them escape.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using CalneTo.App.Services;
using CalneTo.App.Shell;
using CalneTo.App.Shop;
using CalneTo.Core.Updates;
using System;
using System.Threading.Tasks;

namespace CalneTo.App.Updates;

/// <summary>
/// The update card about.
/// </summary>
internal static class AboutUpdate
{
    /// <summary>
    /// Returns the `(version, update)` card above the About column.
    /// </summary>
    public static FrameworkElement Around(FrameworkElement group)
    {
        AppUpdates? updates = UpdateLink.Current;
        // With no shared checker, the group comes back unchanged, with no slot and no
        // subscription.
        if (updates is null) return group;

        ContentControl slot = new() { HorizontalContentAlignment = HorizontalAlignment.Stretch, IsTabStop = false };
        StackPanel column = new() { Spacing = 12 };
        column.Children.Add(slot);
        column.Children.Add(group);

        // `drawn` holds the version last shown and `once` marks that a draw happened, so the first
        // draw always runs even when nothing is waiting.
        string? drawn = null;
        bool once = false;

        void Draw()
        {
            // Skips rebuilding while the waiting version is unchanged, so a repeat Changed with
            // Waiting still "2.1" keeps the existing card.
            if (once && updates.Waiting == drawn) return;

            once = true;
            drawn = updates.Waiting;
            slot.Content = drawn is null ? null : Card(drawn, () => _ = Run(updates.UpdateFromAboutAsync));
            slot.Visibility = drawn is null ? Visibility.Collapsed : Visibility.Visible;
        }

        // Draw touches UI elements, so Changed only queues it on the column's dispatcher; with no
        // dispatcher queue the event is dropped.
        void Changed() => column.DispatcherQueue?.TryEnqueue(Draw);

        // Pairing this with Unloaded keeps the shared checker from holding the column after it
        // leaves the tree; every load also starts a fresh check.
        column.Loaded += (_, _) =>
        {
            updates.Changed += Changed;
            Draw();
            _ = Run(updates.CheckAsync);
        };
        column.Unloaded += (_, _) => updates.Changed -= Changed;

        // Draws once now, so a version already waiting shows before load.
        Draw();

        return column;
    }

    /// <summary>
    /// The card.
    /// </summary>
    private static Border Card(string version, Action update)
    {
        /// <summary>
        /// The tinted badge the card leads with.
        /// </summary>
        Border badge = new()
        {
            Width = 40,
            Height = 40,
            CornerRadius = new CornerRadius(13),
            Background = Theme.Get("SXBrandTintBrush"),
            Child = ShopKit.Glyph("\uE7B8", 20, Theme.Get("SXBrandInkBrush"))
        };
        AutomationProperties.SetAccessibilityView(badge, AccessibilityView.Raw);

        /// <summary>
        /// The words beside the badge.
        /// </summary>
        StackPanel words = new() { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };

        words.Children.Add(Kit.Nunito(UpdateWords.Waiting(version), 16, FontWeights.ExtraBold, "SXTextBrush", wrap: true));
        words.Children.Add(Kit.Text(UpdateWords.WaitingLine, "SXCaption", "SXText3Brush"));

        Button go = ShopKit.Sx(UpdateWords.WaitingButton, ShopKit.Look.Primary, update, true, true);
        go.VerticalAlignment = VerticalAlignment.Center;

        Grid row = new() { ColumnSpacing = 12 };
        row.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new() { Width = GridLength.Auto });

        row.Children.Add(badge);
        Grid.SetColumn(words, 1);
        row.Children.Add(words);
        Grid.SetColumn(go, 2);
        row.Children.Add(go);

        // One accessible name for title and line lets a screen reader read them together, since
        // the badge is hidden from automation.
        AutomationProperties.SetName(words, UpdateWords.Waiting(version) + ". " + UpdateWords.WaitingLine);

        Border card = Kit.Card(row);
        card.Padding = new Thickness(12);
        return card;
    }

    /// <summary>
    /// Runs `work`, owning its errors.
    /// </summary>
    private static async Task Run(Func<Task> work)
    {
        try { await work(); }
        catch (Exception e) { AppErrors.Note(e); }
    }
}
