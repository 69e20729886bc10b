/*
 * Stacks a stage, words and actions into one padded column inside a scroll viewer, and moves the
 * column whenever the viewport or the column changes size. Arrange turns the leftover height into
 * a top margin, so the column sits slightly above centre. It also pins the inner grid's minimum
 * height to the viewport so that margin has room to act. Once the column outgrows the viewport,
 * the grid grows with it and the vertical scroll bar appears.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace CalneTo.App.FirstRun;

/// <summary>
/// The slot every window-disappears step shares: a stage held above the words and buttons,
/// the column vertically centred while it fits, scrolling when the window is short.
/// </summary>
public sealed class CentredMoment : UserControl
{
    const double Lift = 34;
    const double EdgeMargin = 16;

    readonly Grid _room = new();
    readonly StackPanel _column;

    public CentredMoment(FrameworkElement stage, FrameworkElement words, FrameworkElement actions,
                         double wordsGap = 18, double actionsGap = 30, bool twinkles = false)
    {
        _column = new StackPanel { Padding = new Thickness(24, 0, 24, 0),
                                   HorizontalAlignment = HorizontalAlignment.Stretch,
                                   VerticalAlignment = VerticalAlignment.Top };
        var stageBox = new Grid { HorizontalAlignment = HorizontalAlignment.Center };
        stageBox.Children.Add(stage);
        if (twinkles)
        {
            // Swaps in a fresh twinkle layer sized to the stage, finding the old one again by its
            // tag, and adds it after the stage so it draws on top.
            void Refit()
            {
                stageBox.Children.Remove(stageBox.Children.OfType<Canvas>().FirstOrDefault(c => c.Tag as string == "twinkles"));
                var layer = Pieces.Twinkles(stage.Width, stage.Height);
                layer.Tag = "twinkles";
                stageBox.Children.Add(layer);
            }
            Refit();
            // A NaN width means the stage has no explicit size, so no layer is rebuilt.
            stage.SizeChanged += (_, _) => { if (!double.IsNaN(stage.Width)) Refit(); };
        }
        _column.Children.Add(stageBox);
        words.Margin = new Thickness(0, wordsGap, 0, 0);
        words.HorizontalAlignment = HorizontalAlignment.Center;
        _column.Children.Add(words);
        actions.Margin = new Thickness(0, actionsGap, 0, 0);
        actions.HorizontalAlignment = HorizontalAlignment.Center;
        _column.Children.Add(actions);

        _room.Children.Add(_column);
        var scroll = new ScrollViewer { Content = _room,
                                        HorizontalScrollMode = ScrollMode.Disabled,
                                        HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                                        VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        // Both sizes feed the free space, so a change in either one moves the column again.
        scroll.SizeChanged += (_, _) => Arrange(scroll.ActualHeight);
        _column.SizeChanged += (_, _) => Arrange(scroll.ActualHeight);
        Content = scroll;
    }

    void Arrange(double room)
    {
        double free = room - _column.ActualHeight;
        // Up to 204 px spare, a third goes above; beyond that it is centred with 68 px held back,
        // and both branches give 68 at 204, so the step is smooth. A viewport of 600 and a column
        // of 400 give free 200 and top 66.7; free 300 gives 116.
        double top = free <= 204 ? free / 3 : (free - 68) / 2;
        // When the column is taller than the viewport, free space is negative, and this still
        // leaves a 16 px top.
        top = Math.Max(top, EdgeMargin);
        // Sub-pixel differences are ignored, so the margin is not reassigned, and layout not
        // re-run, for no visible change.
        if (Math.Abs(_column.Margin.Top - top) > 0.5)
            _column.Margin = new Thickness(0, top, 0, EdgeMargin);
        _room.MinHeight = room;
    }
}
