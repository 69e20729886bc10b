/*
 * Builds two upgrade buttons that look like tinted cards: each constructor applies a plain button
 * style, lays out a crown and two lines of text in a grid inside a rounded Border, and makes that
 * Border the button's content. Both give the button a screen-reader name built from the same
 * strings they display. Both swap the Border's edge brush while the pointer is over them and call
 * PlansDoor.Open(null) on click. The two classes share no state, and each instance's hover
 * handlers capture only its own Border.
 */
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Media;
using CalneTo.App.FirstRun;
using CalneTo.App.Learn;
using CalneTo.App.Shell;
using CalneTo.Core.Billing;
using CalneTo.Core.Languages;

namespace CalneTo.App.Plans;

/// <summary>The door to Plans - the sidebar's offer. Clicking it opens Plans.</summary>
internal sealed class SidebarOffer : Button
{
    public SidebarOffer()
    {
        Style = (Style)Application.Current.Resources["SXPlainButton"];
        // Stretching both the button and its content lets the card fill the available width
        // instead of shrinking to fit its text.
        HorizontalAlignment = HorizontalAlignment.Stretch;
        HorizontalContentAlignment = HorizontalAlignment.Stretch;
        CornerRadius = new CornerRadius(12);
        // Column 0 is a fixed 20-wide slot for the crown, which lands there without Grid.SetColumn
        // because column 0 is the default; column 1 takes the remaining width for the text.
        var grid = new Grid { ColumnSpacing = 10 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(20) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.Children.Add(LearnKit.Crown(15, Theme.Get("SXSunBrush"), filled: true));
        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(Kit.Nunito(PlansWords.Warrior, 15, FontWeights.Black, "SXSunInkBrush"));
        text.Children.Add(Kit.Nunito(PlansWords.SidebarLine, 12, FontWeights.ExtraBold, "SXText2Brush"));
        Grid.SetColumn(text, 1);
        grid.Children.Add(text);
        var card = new Border
        {
            Background = Theme.Get("SXSunTintBrush"), BorderBrush = Theme.Get("SXSunEdgeBrush"),
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(12),
            Padding = new Thickness(12, 10, 12, 10), Child = grid,
        };
        Content = card;
        // Screen readers announce this name rather than the visual children, so it is built from
        // the same two strings shown on screen, joined with a comma.
        AutomationProperties.SetName(this, PlansWords.Warrior + ", " + PlansWords.SidebarLine);
        // The handlers recolour the inner Border rather than the button, because the Border draws
        // the visible edge; on exit the edge returns to the brush set at construction.
        PointerEntered += (_, _) => card.BorderBrush = Theme.Get("SXSunBrush");
        PointerExited += (_, _) => card.BorderBrush = Theme.Get("SXSunEdgeBrush");
        Click += (_, _) => PlansDoor.Open(null);
    }
}

/// <summary>Same door, as a card, on Settings' Warriors section.</summary>
internal sealed class WarriorCard : Button
{
    public WarriorCard()
    {
        Style = (Style)Application.Current.Resources["SXPlainButton"];
        HorizontalAlignment = HorizontalAlignment.Stretch;
        HorizontalContentAlignment = HorizontalAlignment.Stretch;
        CornerRadius = new CornerRadius(20);
        // Each string is translated once and reused for both the visible text and the accessible
        // name, so the two always match.
        string headline = Lang.T("Become a Warrior");
        string line = Lang.T("Uninstall lock, Strict and more powers for Ember.");
        var grid = new Grid { ColumnSpacing = 14 };
        // With Auto, star and Auto widths, the icon tile and chevron keep their natural size and
        // the middle text column takes the rest, wrapping when space is tight.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.Children.Add(new Border
        {
            Width = 44, Height = 44, CornerRadius = new CornerRadius(12), Background = Pieces.Paint(Pieces.Sun500),
            VerticalAlignment = VerticalAlignment.Top,
            Child = LearnKit.Crown(19, Pieces.Paint(Pieces.Hex(0x19171F, 1d)), filled: true),
        });
        var text = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(Kit.Nunito(headline, 16, FontWeights.Black, "SXSunInkBrush", wrap: true));
        text.Children.Add(Kit.Nunito(line, 14, FontWeights.ExtraBold, "SXText2Brush", wrap: true));
        Grid.SetColumn(text, 1);
        grid.Children.Add(text);
        // The glyph is picked from Lang.RightToLeft once, at construction, and is not updated if
        // the direction changes later.
        var chevron = Kit.Icon(Lang.RightToLeft ? "\uE76B" : "\uE76C", 12, "SXText3Brush");
        chevron.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(chevron, 2);
        grid.Children.Add(chevron);
        var card = new Border
        {
            Background = Theme.Get("SXSunTintBrush"), BorderBrush = Theme.Get("SXSunEdgeBrush"),
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(20),
            Padding = new Thickness(16, 14, 18, 14), Child = grid,
        };
        Content = card;
        // Here headline and line are joined with a period, unlike the sidebar's comma.
        AutomationProperties.SetName(this, headline + ". " + line);
        PointerEntered += (_, _) => card.BorderBrush = Theme.Get("SXSunBrush");
        PointerExited += (_, _) => card.BorderBrush = Theme.Get("SXSunEdgeBrush");
        Click += (_, _) => PlansDoor.Open(null);
    }
}
