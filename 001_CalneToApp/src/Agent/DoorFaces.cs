/*
 * Builds the locked-browser cover and the protection step guide as WinUI element trees. Each
 * screen reports user choices only through the perform callback it is given, as a DoorCoverAction
 * or a DoorGuideAction, and keeps no state of its own. All wording comes from DoorWords, which is
 * imported statically, and fonts and primary and secondary buttons come from Kit. The palette
 * fields below override the foreground and background colours Kit would otherwise give. Both
 * screens force the dark theme, so the colours stay the same whatever the system theme is.
 */
using System;
using System.Globalization;
using CalneTo.App.Shell;
using CalneTo.Core.Extension;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.UI;
using static CalneTo.Core.Extension.DoorWords;

namespace CalneTo.App.Agent;

/// <summary>
/// The two faces of the door's content: the cover shown over a locked browser
/// and the step guide for protecting it. Dark palette; type and buttons come
/// from the shared kit.
/// </summary>
internal static class DoorFaces
{
    // Dark palette.
    private static readonly Windows.UI.Color Page = Windows.UI.Color.FromArgb(255, 28, 28, 31);
    /// <summary>
    /// Wash is only the top stop of the cover's gradient, and it fades into Page three quarters of
    /// the way down. Page also serves as the dark ink on the light step circles.
    /// </summary>
    private static readonly Windows.UI.Color Wash = Windows.UI.Color.FromArgb(255, 43, 39, 64);
    private static readonly Windows.UI.Color Card = Windows.UI.Color.FromArgb(255, 38, 36, 44);
    private static readonly Windows.UI.Color Line = Windows.UI.Color.FromArgb(255, 58, 54, 72);
    private static readonly Windows.UI.Color Text = Windows.UI.Color.FromArgb(255, 237, 235, 242);
    private static readonly Windows.UI.Color Text2 = Windows.UI.Color.FromArgb(255, 192, 189, 203);
    private static readonly Windows.UI.Color Text3 = Windows.UI.Color.FromArgb(255, 143, 139, 156);
    private static readonly Windows.UI.Color TagTint = Windows.UI.Color.FromArgb(255, 48, 42, 75);
    private static readonly Windows.UI.Color TagInk = Windows.UI.Color.FromArgb(255, 200, 187, 255);
    private static readonly Windows.UI.Color DoneInk = Windows.UI.Color.FromArgb(255, 126, 217, 155);

    /// <summary>The height the guide needs, per ask; no ask at all gets the
    /// shortest card.</summary>
    public static double GuideHeight(DoorGuideState state) => state.Ask switch
    {
        DoorAsk.Add => 470,
        DoorAsk.Connect => 390,
        null => 310,
        _ => 320,
    };

    /// <summary>A short local time for the line that says when the pass was
    /// last used.</summary>
    public static string Time(DateTimeOffset at) => at.ToLocalTime().ToString("t", CultureInfo.CurrentCulture);

    /// <summary>
    /// Lays out a single centered card with the art, the tag, the headline, the ask line, the
    /// action buttons and a closing note. Every button and the Enter key only call perform; the
    /// caller decides what each DoorCoverAction does.
    /// </summary>
    public static UIElement Cover(DoorCoverState state, Action<DoorCoverAction> perform)
    {
        var root = new Grid
        {
            RequestedTheme = ElementTheme.Dark,
            Background = new LinearGradientBrush
            {
                StartPoint = new Windows.Foundation.Point(0.5, 0),
                EndPoint = new Windows.Foundation.Point(0.5, 1),
                GradientStops =
                {
                    new GradientStop { Color = Wash, Offset = 0 },
                    new GradientStop { Color = Page, Offset = 0.75 },
                },
            },
        };

        // One centered flow for every ask; DoorWords owns the words.
        var card = new StackPanel
        {
            Spacing = 14,
            MaxWidth = 560,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        card.Children.Add(Ember(150));
        card.Children.Add(Tag(DoorWords.ProtectionTitle));
        // The cover has no guide state of its own. It builds a shut guide state from its ask, so
        // the cover and the guide take their heading from the same Title wording.
        var headline = Kit.Fredoka(Title(DoorGuideState.Shut(state.Ask), state.Browser), 34, "SXTextBrush");
        headline.Foreground = new SolidColorBrush(Text);
        headline.HorizontalAlignment = HorizontalAlignment.Center;
        headline.TextAlignment = TextAlignment.Center;
        headline.TextWrapping = TextWrapping.Wrap;
        // Marking the headline as a level-one heading lets screen reader users jump straight to
        // it.
        AutomationProperties.SetHeadingLevel(headline, AutomationHeadingLevel.Level1);
        card.Children.Add(headline);
        var ask = Kit.Nunito(CoverLine(state.Ask, state.Browser), 17, FontWeights.Bold, "SXText2Brush", true);
        ask.Foreground = new SolidColorBrush(Text2);
        ask.TextAlignment = TextAlignment.Center;
        ask.HorizontalAlignment = HorizontalAlignment.Center;
        card.Children.Add(ask);

        // The primary action protects the browser; bare Enter takes it too.
        var coverPrimary = Kit.Primary(CoverFix(state.Ask, state.Browser),
            (_, _) => perform(DoorCoverAction.Fix));
        // The pass button below gets the same 260 minimum width, so the stacked buttons line up at
        // one width.
        coverPrimary.MinWidth = 260;
        coverPrimary.HorizontalAlignment = HorizontalAlignment.Center;

        var actions = new StackPanel { Spacing = 10, Margin = new Thickness(0, 14, 0, 0), HorizontalAlignment = HorizontalAlignment.Center };
        actions.Children.Add(coverPrimary);
        // The pass button appears only when a pass is available. Otherwise the cover offers just
        // the primary action and the help link.
        if (state.PassAvailable)
        {
            var pass = Kit.Secondary(WayIn(state.Browser), (_, _) => perform(DoorCoverAction.WayIn));
            pass.MinWidth = 260;
            pass.HorizontalAlignment = HorizontalAlignment.Center;
            actions.Children.Add(pass);
        }
        // The help link is a plain-styled Ghost button, and clicking it sends the exit action.
        var lost = Ghost(NeedHelp, () => perform(DoorCoverAction.Help));
        lost.HorizontalAlignment = HorizontalAlignment.Center;
        actions.Children.Add(lost);
        card.Children.Add(actions);

        // Under the actions: when the pass was last used, or what the pass is.
        var last = Kit.Nunito(state.PassAgain is { } at ? PassUsed(Time(at)) : WayInLine, 13, FontWeights.Bold, "SXText3Brush", true);
        last.Foreground = new SolidColorBrush(Text3);
        last.TextAlignment = TextAlignment.Center;
        last.HorizontalAlignment = HorizontalAlignment.Center;
        card.Children.Add(last);

        root.Children.Add(card);

        // Bare Enter takes the one recommended move; a control that hands Enter to
        // itself (a focused button) keeps its own. Focus goes to the primary
        // action so the screen reader announces the dialog's one job.
        root.KeyDown += (_, e) =>
        {
            // A focused button already turns Enter into its own click. Skipping button sources
            // stops one key press from firing two actions.
            if (e.Key == Windows.System.VirtualKey.Enter && e.OriginalSource is not Button)
            {
                // Marking Enter handled stops it from reaching any outer handler after the cover
                // has acted on it.
                e.Handled = true;
                perform(DoorCoverAction.Fix);
            }
        };
        // Focus is requested on Loaded, because an element that is not yet in the live tree cannot
        // take focus.
        root.Loaded += (_, _) => coverPrimary.Focus(FocusState.Programmatic);

        return root;
    }

    /// <summary>
    /// Builds the bordered guide card in order: badge, headline, body line, the optional three-step
    /// path, the optional done note, then the footer buttons that Footer chooses for this state and
    /// browser. The card's height is not set here; GuideHeight gives the caller a height for each
    /// ask.
    /// </summary>
    public static UIElement Guide(
        LockedBrowser browser, DoorGuideState state, Action<DoorGuideAction> perform)
    {
        var root = new Border
        {
            RequestedTheme = ElementTheme.Dark,
            Background = new SolidColorBrush(Card), BorderBrush = new SolidColorBrush(Line), BorderThickness = new Thickness(1),
            Padding = new Thickness(20, 18, 20, 18),
        };
        var stack = new StackPanel { Spacing = 12 };

        // The badge: the art and the app's name above the title.
        var header = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        header.Children.Add(Ember(28));
        var badge = Kit.Nunito("CalneTo", 13, FontWeights.ExtraBold, "SXText3Brush");
        badge.Foreground = new SolidColorBrush(Text3);
        badge.VerticalAlignment = VerticalAlignment.Center;
        header.Children.Add(badge);
        stack.Children.Add(header);

        var headline = Kit.Fredoka(Title(state, browser), 21, "SXTextBrush");
        headline.Foreground = new SolidColorBrush(Text);
        headline.TextWrapping = TextWrapping.Wrap;
        AutomationProperties.SetHeadingLevel(headline, AutomationHeadingLevel.Level1);
        stack.Children.Add(headline);
        // The class name is written out because the palette field Line, a colour, would otherwise
        // hide the statically imported DoorWords.Line.
        var body = Kit.Nunito(DoorWords.Line(state, browser), 14, FontWeights.Bold, "SXText2Brush", true);
        body.Foreground = new SolidColorBrush(Text2);
        stack.Children.Add(body);

        // Marks returns null when the state has no path to show. When it does return marks, the
        // code reads exactly the first three, one for each fixed step.
        if (Marks(state) is { } path)
        {
            var steps = new StackPanel { Spacing = 10, Margin = new Thickness(0, 4, 0, 0) };
            // The step numbers 1 to 3 match the total of 3 that Step passes to StepSpoken. Adding
            // or removing a step means changing both.
            steps.Children.Add(Step(1, path[0], AddStep(browser), AddSay(browser)));
            steps.Children.Add(Step(2, path[1], ConnectStep, ConnectSay));
            steps.Children.Add(Step(3, path[2], ProtectedStep(browser), ProtectedSay));
            stack.Children.Add(steps);
        }

        // Once done, say so, and let the headline be announced.
        if (state.IsDone)
        {
            var done = Kit.Nunito(DoneStatus, 13, FontWeights.ExtraBold, "SXText3Brush");
            done.Foreground = new SolidColorBrush(DoneInk);
            stack.Children.Add(done);
            // The live setting is set only once the guide is done. A change to the headline in
            // that state is announced politely, while earlier states are not announced on their
            // own.
            AutomationProperties.SetLiveSetting(headline, AutomationLiveSetting.Polite);
        }

        // The footer: one button per offered move; all but the quiet kind stretch.
        var footer = new StackPanel { Spacing = 6, Margin = new Thickness(0, 4, 0, 0) };
        foreach (var button in Footer(state, browser))
        {
            var action = button.Action;
            // Primary maps to Kit's primary button and Secondary to Kit's secondary button. Every
            // other kind, Link included, becomes a Ghost button.
            var control = button.Kind switch
            {
                DoorGuideButtonKind.Primary => Kit.Primary(button.Text, (_, _) => perform(action)),
                DoorGuideButtonKind.Secondary => Kit.Secondary(button.Text, (_, _) => perform(action)),
                _ => Ghost(button.Text, () => perform(action)),
            };
            // Only Link keeps its natural width. Any other kind stretches across the card,
            // including a kind that fell through to Ghost.
            if (button.Kind != DoorGuideButtonKind.Link) control.HorizontalAlignment = HorizontalAlignment.Stretch;
            footer.Children.Add(control);
        }
        // An empty footer is left out, so the stack does not add its 12 spacing under the last
        // element.
        if (footer.Children.Count > 0) stack.Children.Add(footer);

        root.Child = stack;
        return root;
    }

    /// <summary>One path step: a numbered circle (filled for the current step,
    /// a check for done, a ring for pending), the step's title, and its detail
    /// underneath while it is not done.</summary>
    private static UIElement Step(int number, DoorStepMark mark, string title, string detail)
    {
        // The Auto column fits the 26-wide circle, and the Star column gives the title and detail
        // the remaining width so they can wrap.
        var row = new Grid { ColumnSpacing = 12 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        // A done step shows the glyph in Page ink on the DoneInk fill. The current and pending
        // steps show their number as text instead.
        UIElement marker = mark == DoorStepMark.Done
            ? new FontIcon { Glyph = "\uE73E", FontSize = 13, Foreground = new SolidColorBrush(Page) }
            : Kit.Nunito(number.ToString(CultureInfo.InvariantCulture), 13, FontWeights.ExtraBold, "SXTextBrush");
        if (marker is TextBlock numeral)
        {
            // The current step's numeral is dark Page ink on the light Text fill. A pending step's
            // numeral is Text2 on the Card fill.
            numeral.Foreground = new SolidColorBrush(mark == DoorStepMark.Current ? Page : Text2);
            numeral.HorizontalAlignment = HorizontalAlignment.Center;
            numeral.VerticalAlignment = VerticalAlignment.Center;
        }
        // Every circle keeps a 1.5 border, but only the pending one paints it, in Line. The
        // transparent border on the other states keeps all three circles the same size.
        Border circle = new()
        {
            Width = 26, Height = 26, CornerRadius = new CornerRadius(13),
            Background = new SolidColorBrush(mark switch { DoorStepMark.Current => Text, DoorStepMark.Done => DoneInk, _ => Card }),
            BorderBrush = new SolidColorBrush(mark == DoorStepMark.Later ? Line : Microsoft.UI.Colors.Transparent),
            BorderThickness = new Thickness(1.5),
            Child = marker,
            VerticalAlignment = VerticalAlignment.Top,
        };
        // The circle is hidden from assistive technology, because the row's name below already
        // speaks its number and state.
        AutomationProperties.SetAccessibilityView(circle, AccessibilityView.Raw);
        row.Children.Add(circle);

        var text = new StackPanel { Spacing = 2 };
        var name = Kit.Nunito(title, 14, FontWeights.ExtraBold, "SXTextBrush", true);
        name.Foreground = new SolidColorBrush(mark == DoorStepMark.Later ? Text2 : Text);
        text.Children.Add(name);
        // Once a step is done, its detail is dropped and only the title remains.
        if (mark != DoorStepMark.Done)
        {
            var say = Kit.Nunito(detail, 13, FontWeights.Bold, "SXText2Brush", true);
            say.Foreground = new SolidColorBrush(Text3);
            text.Children.Add(say);
        }
        Grid.SetColumn(text, 1);
        row.Children.Add(text);
        // The row is announced as StepSpoken's phrase for this number out of 3 and its mark,
        // followed by a period and the step title.
        AutomationProperties.SetName(row, $"{StepSpoken(number, 3, mark)}. {title}");

        return row;
    }

    /// <summary>The mascot art, hidden from the screen reader.</summary>
    private static Image Ember(double size)
    {
        // The ms-appx scheme loads the image from the app package's Assets folder. Every call,
        // large or small, uses the same picture.
        var image = new Image
        {
            Source = new Microsoft.UI.Xaml.Media.Imaging.BitmapImage(new Uri("ms-appx:///Assets/Ember/EmberStage2.png")),
            Width = size, Height = size, HorizontalAlignment = HorizontalAlignment.Center,
        };
        AutomationProperties.SetAccessibilityView(image, AccessibilityView.Raw);
        return image;
    }

    /// <summary>
    /// Builds the pill-shaped label above the cover headline: a glyph and text in TagInk on a
    /// TagTint fill.
    /// </summary>
    private static Border Tag(string text)
    {
        var inside = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        inside.Children.Add(new FontIcon { Glyph = "\uE774", FontSize = 14, Foreground = new SolidColorBrush(TagInk) });
        var label = Kit.Nunito(text, 14, FontWeights.ExtraBold, "SXTextBrush");
        label.Foreground = new SolidColorBrush(TagInk);
        inside.Children.Add(label);
        // A corner radius of 999 is larger than half of any height this pill will reach, so both
        // ends are always fully rounded.
        return new Border
        {
            Child = inside,
            Background = new SolidColorBrush(TagTint),
            CornerRadius = new CornerRadius(999),
            Padding = new Thickness(14, 6, 14, 6),
            HorizontalAlignment = HorizontalAlignment.Center,
        };
    }

    private static Button Ghost(string text, Action click)
    {
        // The button takes its look from the app-wide SXPlainButton style resource rather than
        // from Kit, which makes it the quieter text-like choice.
        var button = new Button
        {
            Content = Kit.Nunito(text, 14, FontWeights.ExtraBold, "SXTextBrush"),
            Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["SXPlainButton"],
            Padding = new Thickness(12, 8, 12, 8),
        };
        // The label is re-inked in Text2, so a ghost button reads softer than the full-white
        // primary text.
        if (button.Content is TextBlock label) label.Foreground = new SolidColorBrush(Text2);
        // The button's automation name is set to the plain text, so screen readers do not have to
        // read it out of the TextBlock content.
        AutomationProperties.SetName(button, text);
        // The click handler drops the sender and event arguments, so callers pass a plain Action.
        button.Click += (_, _) => click();
        return button;
    }
}
