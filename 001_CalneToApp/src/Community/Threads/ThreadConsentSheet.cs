/*
 * Builds a consent panel with a title, an explanation, an adult checkbox and a row of buttons,
 * then shows it either directly in this grid or wrapped in a sheet. The primary button always
 * calls answer with true. The quiet button either calls answer with false or only closes,
 * depending on offersMembersOnly. Ticking or unticking the box swaps in a freshly built primary
 * button so its look follows the box.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using CalneTo.App.Journey;
using CalneTo.App.Shop;
using CalneTo.Core.Community.Threads;

namespace CalneTo.App.Community.Threads;

/// <summary>Asks for consent before a thread is posted publicly: the user
/// confirms being an adult, then posts publicly, keeps the thread
/// members-only, or cancels. The answer is reported back.</summary>
internal sealed class ThreadConsentSheet : Grid
{
    public ThreadConsentSheet(ConsentStore consent, bool offersMembersOnly,
        Action close, Action<bool> answer, bool inline = false)
    {
        var panel = new StackPanel
        {
            Spacing = 10,
            Padding = new Thickness(28, 26, 28, 24),
        };
        panel.Children.Add(Txt(ThreadsWords.ConsentTitle, 22,
            ThreadsKit.Weight.Semibold, "SXTextBrush"));
        panel.Children.Add(Txt(ThreadsWords.ConsentLine, 15,
            ThreadsKit.Weight.Regular, "SXText2Brush"));
        CheckBox adult = new CheckBox
        {
            Content = ThreadsKit.T(ThreadsWords.Adult, 15,
                ThreadsKit.Weight.Medium, ThreadsKit.B("SXTextBrush"), false),
            IsChecked = consent.Profile?.Adult == true,
            Margin = new Thickness(0, 6, 0, 0),
        };
        panel.Children.Add(adult);
        StackPanel keys = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 12,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 10, 0, 0),
        };
        // With no members-only option, the quiet button calls close and never reports an answer.
        if (offersMembersOnly)
            keys.Children.Add(ShopKit.Sx(ThreadsWords.KeepMembersOnly,
                ShopKit.Look.Quiet, () => answer(false), true, true, null, false));
        else
            keys.Children.Add(ShopKit.Sx(ThreadsWords.Cancel, ShopKit.Look.Quiet,
                close, true, true, null, false));
        Button post = ShopKit.Sx(ThreadsWords.PostPublicly,
            ShopKit.Look.Primary, () => answer(true), true,
            adult.IsChecked == true, null, false);
        keys.Children.Add(post);
        adult.Checked += (_, _) => Repaint(true);
        adult.Unchecked += (_, _) => Repaint(false);

        void Repaint(bool on)
        {
            // The button is rebuilt in the same slot rather than changed in place. Reassigning
            // post lets the next toggle find the current button by its index.
            int spot = keys.Children.IndexOf(post);
            keys.Children.RemoveAt(spot);
            post = ShopKit.Sx(ThreadsWords.PostPublicly, ShopKit.Look.Primary,
                () => answer(true), true, on, null, false);
            keys.Children.Insert(spot, post);
        }
        panel.Children.Add(keys);
        // Inline mode returns early, so the close callback is not wired to any sheet here.
        if (inline) { Children.Add(panel); return; }
        Children.Add(new JourneySheet(panel, close, 520.0, null,
            ThreadsKit.B("SXSurfaceBrush"), null,
            ThreadsWords.ConsentTitle, true, true, null));
    }

    /// <summary>
    /// Resolves the brush key through ThreadsKit.B so callers can pass plain resource names.
    /// </summary>
    internal static TextBlock Txt(string text, double size,
        ThreadsKit.Weight weight, string ink) =>
        ThreadsKit.T(text, size, weight, ThreadsKit.B(ink), true);
}
