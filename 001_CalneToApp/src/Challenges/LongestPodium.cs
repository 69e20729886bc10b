/*
 * Builds a three-column podium for the top streak holders, reading the rows from a list where
 * index 0 is first place. A fixed placement table maps each column to a list index, rank, stone
 * height and face size, and one loop turns every entry into a bottom-aligned cell of head, name,
 * streak and stone. Missing entries become grey placeholders with no text. Rows marked as openable
 * and given a callback become buttons that pass that row to the callback.
 */
using System;
using System.Collections.Generic;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace CalneTo.App.Challenges;

/// <summary>
/// The top three as a leaderboard podium (design) - rank 2 stands left, rank 1
/// stands tallest between them, rank 3 right, rank 1 crowned.
/// </summary>
internal static class LongestPodium
{
    /// <summary>
    /// Top may be null or hold fewer than three rows; each absent slot is drawn as a placeholder,
    /// so the grid always has three cells.
    /// </summary>
    public static FrameworkElement Podium(IReadOnlyList<CalneTo.Core.Challenges.LeaderRow>? top, Action<CalneTo.Core.Challenges.LeaderRow> open)
    {
        var grid = new Grid { ColumnSpacing = 10, Height = 290 };
        // Three equal star columns keep the podium symmetric whatever the name lengths.
        for (var i = 0; i < 3; i++) grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        // Left holds rank 2, centre rank 1 (tallest, crowned), right rank 3 - each
        // a stone block whose height follows the rank.
        var order = (new[] { (Slot: 1, Rank: 2, Stone: 72.0, Face: 56.0), (Slot: 0, Rank: 1, Stone: 102.0, Face: 76.0), (Slot: 2, Rank: 3, Stone: 52.0, Face: 56.0) });

        // A blank placeholder must stay out of the accessibility tree entirely.
        if (top is null) AutomationProperties.SetAccessibilityView(grid, AccessibilityView.Raw);

        // Columns are filled in loop order, not by Slot, so the array order alone puts rank 2
        // left, rank 1 centre and rank 3 right.
        var column = 0;
        foreach (var (Slot, Rank, Stone, Face) in order)
        {
            // Slot indexes into top; with two rows, Slot 2 gives null, so the right column becomes
            // a placeholder.
            var row = Slot < (top?.Count ?? 0) ? top![Slot] : null;
            var cell = new StackPanel { VerticalAlignment = VerticalAlignment.Bottom, Spacing = 4 };

            // Rank 1 is crowned above their face, so the eye finds them first.
            var head = new StackPanel { Spacing = 4 };
            if (Rank == 1 && row is not null)
            {
                // The crown only appears over a real first-place row, never over an empty centre
                // slot.
                var crown = Learn.LearnKit.Crown(24, ChallengesKit.B("SXSunBrush"), filled: true);
                crown.HorizontalAlignment = HorizontalAlignment.Center;
                head.Children.Add(crown);
            }

            // The placeholder circle matches the face size so empty and filled slots line up; a
            // real face is keyed by UserId, or by Key when UserId is empty.
            var avatar = row is null
                ? new Microsoft.UI.Xaml.Shapes.Ellipse { Width = Face, Height = Face, Fill = ChallengesKit.B("SXSunkBrush") } as FrameworkElement
                : ChallengesKit.PersonFace(new CalneTo.Core.Challenges.Face(row.Photo, false), row.Name, row.UserId.Length > 0 ? row.UserId : row.Key, Face);

            // Rank 1 wears a gold ring.
            if (Rank == 1 && row is not null)
            {
                // A corner radius equal to the face size is at least half the ring's width, so the
                // ring stays fully round.
                avatar = new Border
                {
                    Child = avatar,
                    BorderBrush = ChallengesKit.B("SXSunBrush"),
                    BorderThickness = new Thickness(3),
                    CornerRadius = new CornerRadius(Face),
                    Padding = new Thickness(2)
                };
            }

            avatar.HorizontalAlignment = HorizontalAlignment.Center;
            head.Children.Add(avatar);

            // Name and the longest streak, so who holds the board reads at a glance.
            if (row is not null)
            {
                var name = ChallengesKit.Words(row.Name, 14, Microsoft.UI.Text.FontWeights.Black);
                name.HorizontalAlignment = HorizontalAlignment.Center;
                name.TextTrimming = TextTrimming.CharacterEllipsis;
                // Long names are ellipsized at 140 pixels so one entry cannot widen its column.
                name.MaxWidth = 140;

                // The viewer's own row carries a marker on the same line as the name.
                if (row.You)
                {
                    var line = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5, HorizontalAlignment = HorizontalAlignment.Center };
                    line.Children.Add(name);
                    line.Children.Add(LongestBoard.YouPill());
                    head.Children.Add(line);
                }
                else head.Children.Add(name);

                // First place's streak uses the sun ink brush to match its crown and ring; the
                // others use the muted text brush.
                var days = ChallengesKit.Words(CalneTo.Core.Challenges.TopStreaksLogic.Days(row.Days), 13, Microsoft.UI.Text.FontWeights.ExtraBold,
                    Rank == 1 ? "SXSunInkBrush" : "SXText3Brush");
                days.HorizontalAlignment = HorizontalAlignment.Center;
                head.Children.Add(days);
            }

            // A real person links to their profile.
            if (row is not null && row.Opens && open is not null)
            {
                // Only rows that open and have a callback become buttons; the card carries the
                // padding and hover wash.
                var card = new Border
                {
                    CornerRadius = new CornerRadius(14),
                    Padding = new Thickness(4, 4, 4, 6),
                    Background = Shell.Theme.Clear,
                    Child = head
                };
                // SXPlainButton supplies the ghost template.
                var button = new Button { Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["SXPlainButton"], Content = card, CornerRadius = new CornerRadius(14), HorizontalAlignment = HorizontalAlignment.Center };
                // Narrator reads the row label instead of the nested name and streak text.
                AutomationProperties.SetName(button, CalneTo.Core.Challenges.TopStreaksLogic.Label(row));
                ToolTipService.SetToolTip(button, row.You ? CalneTo.Core.Languages.Lang.T("View your profile") : CalneTo.Core.Languages.Lang.T("View profile"));
                LongestBoard.Wash(button, card, Shell.Theme.Clear);
                // The handler passes this iteration's row to the callback.
                var picked = row;
                button.Click += (_, _) => open(picked);
                cell.Children.Add(button);
            }
            else
            {
                // Rows that do not open and empty slots carry no destination.
                head.Padding = new Thickness(4, 4, 4, 6);
                // The label is built from a copy with Opens cleared, so a non-button entry is
                // described as a row that does not open.
                if (row is not null) AutomationProperties.SetName(head, CalneTo.Core.Challenges.TopStreaksLogic.Label(row with { Opens = false }));
                cell.Children.Add(head);
            }

            // Stone heights of 102, 72 and 52 under bottom-aligned cells give the stepped podium;
            // the ordinal is drawn only when a row exists.
            var stone = new Border
            {
                Height = Stone,
                CornerRadius = new CornerRadius(14, 14, 0, 0),
                Background = Rank == 1 && row is not null ? ChallengesKit.B("SXSunTintBrush") : ChallengesKit.B("SXSunkBrush"),
                Margin = new Thickness(0, 2, 0, 0),
                Child = row is null ? null : new TextBlock
                {
                    Text = (Rank).ToString(System.Globalization.CultureInfo.InvariantCulture),
                    FontSize = 26,
                    FontFamily = (FontFamily)Microsoft.UI.Xaml.Application.Current.Resources["SXDisplayFont"],
                    FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                    Foreground = ChallengesKit.B(Rank == 1 ? "SXSunInkBrush" : "SXText2Brush"),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new Thickness(0, 10, 0, 0)
                }
            };

            // Where the ordinal is painted is not where Narrator should start.
            // A nameless block otherwise becomes the next scan's start point.
            AutomationProperties.SetAccessibilityView(stone, AccessibilityView.Raw);
            cell.Children.Add(stone);
            // The counter advances once per entry, placing cells in columns 0, 1 and 2.
            Grid.SetColumn(cell, column++);
            grid.Children.Add(cell);
        }
        // The grid has a fixed height of 290, so cells sit at its bottom edge.
        return grid;
    }
}
