/*
 * Handles reaching someone from the room. Reach tries to open a way out, and only if none opens
 * and the room is still open does ShowReach lay a card over the page saying what to do. HideReach
 * removes that card, and IndexOf maps a value to its option index for the pickers.
 */
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using CalneTo.Core.Journey;
using CalneTo.Core.Sos;
using CalneTo.App.Pages;
using CalneTo.App.Services;
using CalneTo.App.Shell;
using CalneTo.App.Today;

namespace CalneTo.App.Sos;

internal sealed partial class SosSheet : Grid
{
    /// <summary>Tries to open a way to reach someone; if none opens, a card says what to do.</summary>
    private async void Reach(bool call)
    {
        // A second press while the first is still awaiting is ignored; finally clears the flag
        // even after an exception.
        if (_reaching) return;
        _reaching = true;
        try
        {
            // When a way opens there is nothing more to show.
            if (await SosReachDoor.OpenAsync()) return;
            // The room may have closed during the await, and then no card is shown.
            if (_room.IsOpen) ShowReach(call);
        }
        catch (Exception ex) { AppErrors.Note(ex); }
        finally { _reaching = false; }
    }

    private void ShowReach(bool call)
    {
        // Only one card at a time.
        HideReach();
        var column = new StackPanel { Spacing = 12, Padding = new Microsoft.UI.Xaml.Thickness(28) };
        var head = new StackPanel { Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal, Spacing = 14 };
        head.Children.Add(new EmberView(60, EmberMood.Calm, _room.Stage, EmberPose.Hug, EmberWear.None));
        var title = Kit.Fredoka(call ? SosWords.ReachCallTitle : SosWords.ReachMessageTitle, 23, "SXTextBrush");
        title.VerticalAlignment = VerticalAlignment.Center;
        title.TextWrapping = TextWrapping.Wrap;
        AutomationProperties.SetHeadingLevel(title, AutomationHeadingLevel.Level1);
        head.Children.Add(title);
        column.Children.Add(head);
        column.Children.Add(SosKit.Wrapped(SosWords.ReachLine, 15, FontWeights.Bold, "SXText2Brush", 1.45));
        var back = SosKit.Key(SosWords.Back, null, "primary", HideReach);
        back.Margin = new Microsoft.UI.Xaml.Thickness(0, 6, 0, 0);
        column.Children.Add(back);

        var card = new Border
        {
            Width = 420,
            CornerRadius = new CornerRadius(16),
            Background = SosKit.B("SXPageBrush"),
            BorderBrush = SosKit.B("SXLineBrush"),
            BorderThickness = new Microsoft.UI.Xaml.Thickness(1),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Child = column,
            TabFocusNavigation = KeyboardNavigationMode.Cycle,
        };
        var root = new Grid();
        var shade = new Border { Background = new SolidColorBrush(Windows.UI.Color.FromArgb(102, 0, 0, 0)) };
        shade.Tapped += (_, _) => HideReach();
        root.Children.Add(shade);
        root.Children.Add(card);
        // The card's screen-reader name carries both title and line, read when it opens.
        AutomationProperties.SetName(root, $"{title.Text}. {SosWords.ReachLine}");
        // Focus goes to Back once the card is in the tree, so the keyboard starts inside the card.
        root.Loaded += (_, _) => back.Focus(FocusState.Programmatic);
        // Recorded so Escape and HideReach can find it.
        _reach = root;
        _inside.Children.Add(root);
        FadeIn(root, 200);
    }

    private void HideReach()
    {
        if (_reach is null) return;
        _inside.Children.Remove(_reach);
        _reach = null;
    }

    private static int IndexOf(IReadOnlyList<int> options, int value)
    {
        for (int i = 0; i < options.Count; i++) if (options[i] == value) return i;
        // When the value is missing, the second option is picked: options 5, 10, 20 with value 15
        // give index 1.
        return 1;
    }
}
