/*
 * Shows the closing first-run screen: an excited ember beside a card about other platforms, a
 * title and a line, and a Continue button. The button calls the carry-on action, which is also the
 * screen's default.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using CalneTo.App.Shell;
using CalneTo.Core.Journey;

namespace CalneTo.App.FirstRun;

/// Where else CalneTo lives.
public sealed class EverywhereScreen : UserControl, IFirstRunScreen
{
    private readonly Action _carryOn;

    public EverywhereScreen(Action carryOn)
    {
        _carryOn = carryOn;
        var ember = new EmberView(150, pose: EmberPose.Cheer)
        {
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 20, 0)
        };
        // The ember is decorative, so it is kept out of the control and content views of the
        // accessibility tree.
        AutomationProperties.SetAccessibilityView(ember, AccessibilityView.Raw);
        var card = new Border
        {
            Background = Theme.Get("SXSurfaceBrush"),
            BorderBrush = Theme.Get("SXLineBrush"),
            BorderThickness = new(1),
            CornerRadius = new(18),
            VerticalAlignment = VerticalAlignment.Center,
            Child = GetApps.Card("windows-onboarding", false)
        };
        // The negative left margin pulls the ember-and-card row 170 px left of where centring
        // alone would place it.
        var tour = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(-170, 0, 0, 0),
            Children = { ember, card }
        };
        Content = new CentredMoment(tour, Pieces.Words(GetApps.Title, GetApps.Line),
            Pieces.MomentButton(FirstRunWords.Continue, carryOn), 22, 28);
        // The title is announced politely each time the screen loads.
        Loaded += (_, _) => Announce.Polite(this, GetApps.Title);
    }

    public Action Default => _carryOn;
}
