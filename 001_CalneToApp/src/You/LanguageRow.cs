/*
 * Builds the settings row that shows the current app language and the sheet it opens, where a
 * person either follows the phone's language or searches the shipped list and picks one. Make
 * opens Picker through the show callback. Picker keeps the picked tag and rebuilds the whole sheet
 * body through Content on every choice, so the selected dot moves at once. Content builds the list
 * through a local Fill that reruns on each search edit, and LanguageChoice builds each full-width
 * row. The chosen tag is pinned to LanguageStore only after a short delay, once close has run.
 */
using System;
using System.Linq;
using CalneTo.App.Journey;
using CalneTo.App.Shell;
using CalneTo.App.Services;
using CalneTo.Core.Languages;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;

namespace CalneTo.App.You;

// How the app talks to the person. The list is the shipped set and nothing else:
// new ones arrive with an app update, offline, same as every other message.
internal static class LanguageRow
{
    /// <summary>The You row that leads to it.</summary>
    public static FrameworkElement Make(Action<FrameworkElement> show, Action close)
    {
        // Shows "English" whenever Find returns null for the current language; the same text is
        // passed twice, as the row's visible value and again to Pressable.
        var chosen = AppLanguage.Find(Lang.Current)?.Native ?? "English";
        return SettingsKit.Pressable(
            SettingsKit.Row(Lang.T("Language"), null, "\uE775", null, null, SettingsKit.Value(chosen)),
            () => show(Picker(close)),
            Lang.T("Language"), chosen);
    }

    /// <summary>The sheet the row opens. A pick shows at once, then the sheet closes
    /// and the language is pinned once it is out of the way.</summary>
    public static FrameworkElement Picker(Action close)
    {
        // Declared before Pick so the local function can reach the sheet it lives in; Pick only
        // runs from a click, after the constructor below has assigned it.
        JourneySheet? sheet = null;
        // null means following the phone and a tag means a pinned language; starting from the
        // pinned value gives the current row its dot when the sheet opens.
        var picked = LanguageStore.Pinned;

        void Pick(string? tag)
        {
            // Rebuilds the body with the new choice so the dot moves before anything is saved;
            // Pick passes itself as the handler, so later picks in the rebuilt body keep working.
            picked = tag;
            sheet?.Show(Content(picked, Pick, close));
            // A one-shot 180 ms timer on the sheet's dispatcher queue delays closing so the moved
            // dot can be seen; with no sheet there is no timer, and nothing is closed or pinned.
            var timer = sheet?.DispatcherQueue.CreateTimer();
            if (timer is null) return;
            timer.Interval = TimeSpan.FromMilliseconds(180);
            timer.IsRepeating = false;
            timer.Tick += (_, _) =>
            {
                close();
                // Pinning comes after close, so the language changes once the sheet is gone. The
                // captured tag is compared, not picked, and picking what is already pinned (null
                // included) writes nothing.
                if (tag != LanguageStore.Pinned) LanguageStore.Pin(tag);
            };
            timer.Start();
        }

        sheet = new JourneySheet(Content(picked, Pick, close), close, 440, 600, SettingsKit.B("SXPageBrush"),
            null, Lang.T("App language"), false);
        return sheet;
    }

    private static FrameworkElement Content(string? current, Action<string?> pick, Action close)
    {
        var all = AppLanguage.All;
        var grid = new Grid { Padding = new Thickness(20, 16, 20, 0), RowSpacing = 14 };
        // Rows 0 to 3 hold the header, note, follow-phone card and search box at their natural
        // height; row 4 takes the rest, so only the list scrolls.
        for (var i = 0; i < 4; i++) grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

        var header = new Grid();
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var heading = Kit.Fredoka(Lang.T("App language"), 24, "SXTextBrush");
        // The button is shorter than this headline, so the heading has to ask for
        // the middle or it sits at their top and the row reads as two lines up.
        heading.VerticalAlignment = VerticalAlignment.Center;
        AutomationProperties.SetHeadingLevel(heading, AutomationHeadingLevel.Level1);
        header.Children.Add(heading);
        var closeButton = new Button();
        closeButton.Style = (Style)Application.Current.Resources["SXPlainButton"];
        closeButton.Content = new Border
        {
            Width = 32, Height = 32, CornerRadius = new CornerRadius(16),
            Background = SettingsKit.B("SXSunkBrush"),
            Child = SettingsKit.Glyph("\uE711", 12, SettingsKit.B("SXText2Brush"), true),
        };
        AutomationProperties.SetName(closeButton, Lang.T("Close"));
        ToolTipService.SetToolTip(closeButton, Lang.T("Close"));
        closeButton.Click += (_, _) => close();
        Grid.SetColumn(closeButton, 1);
        header.Children.Add(closeButton);
        grid.Children.Add(header);

        var note = Kit.Nunito(Lang.F("{0} speaks your phone’s language. Pick another one only if you want to.", "CalneTo"),
            15, FontWeights.Bold, "SXText2Brush", true);
        Grid.SetRow(note, 1);
        grid.Children.Add(note);

        // Before the search, on purpose: this is offered on every screen of the
        // app, and "english" finds nothing that would leave the path to it.
        var winTag = LanguageStore.Windows;
        // No Windows tag gives "English"; a tag missing from the shipped set gives null, and the
        // row then shows no second line.
        var winName = winTag is null ? "English" : AppLanguage.Find(winTag)?.Native;
        var follow = Kit.Card(LanguageChoice(Lang.T("Same as my phone"), winName,
            current == null, last: true, () => pick(null)));
        follow.Padding = new Thickness(16, 2, 16, 2);
        Grid.SetRow(follow, 2);
        grid.Children.Add(follow);

        var list = new StackPanel();
        // Assigned later. Fill captures the variables, not their values, and first runs only after
        // both are set, so it reads the final box returned by Kit.Field.
        TextBox search = null!;
        Border card = null!;

        // Search compares with the casing rule in mind, so İ/i, Unicode case folding
        // and the Turkish I are not special-cased anywhere here.
        void Fill()
        {
            var q = search.Text.Trim();
            // An empty or whitespace-only query shows everything; otherwise a language matches on
            // its native or English name, and a missing English name never matches. Example: with
            // three matches, only the third gets last = true and so has no divider under it.
            var shown = all.Where(l => q.Length == 0 ||
                l.Native.Contains(q, StringComparison.CurrentCultureIgnoreCase) ||
                (l.English?.Contains(q, StringComparison.CurrentCultureIgnoreCase) ?? false)).ToList();
            list.Children.Clear();
            for (var i = 0; i < shown.Count; i++)
            {
                var l = shown[i];
                list.Children.Add(LanguageChoice(l.Native, l.English, current == l.Tag, i == shown.Count - 1,
                    () => pick(l.Tag), tag: l.Tag));
            }
            // With no match the card is hidden rather than left as an empty box; the overline
            // above it stays.
            card.Visibility = shown.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        search = new TextBox
        {
            PlaceholderText = Lang.F("Search {0} languages", all.Count),
            Height = 52, MinHeight = 52,
            FontFamily = (FontFamily)Application.Current.Resources["SXTextFont"],
            FontWeight = FontWeights.Bold, FontSize = 16,
            Padding = new Thickness(16, 14, 16, 12), CornerRadius = new CornerRadius(16),
            Background = SettingsKit.B("SXSurfaceBrush"), BorderBrush = SettingsKit.B("SXLineBrush"),
            BorderThickness = new Thickness(2),
        };
        search = Kit.Field(search, SettingsKit.B("SXSurfaceBrush"));
        Kit.State(search, "TextControlBorderBrushFocused", SettingsKit.B("SXBrandBrush"));
        Kit.State(search, "TextControlBackgroundPointerOver", SettingsKit.B("SXSurfaceBrush"));
        AutomationProperties.SetName(search, Lang.T("Search languages"));
        Grid.SetRow(search, 3);
        grid.Children.Add(search);

        var below = new StackPanel { Spacing = 10, Padding = new Thickness(0, 0, 0, 16) };
        below.Children.Add(Kit.Overline(Lang.T("Or pick one")));
        card = Kit.Card(list);
        card.Padding = new Thickness(16, 2, 16, 2);
        below.Children.Add(card);

        var scroll = new ScrollViewer { Content = below, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        Grid.SetRow(scroll, 4);
        grid.Children.Add(scroll);

        // Hooked before the first Fill, so the list is built once now and again on every edit.
        search.TextChanged += (_, _) => Fill();
        Fill();
        return grid;
    }

    /// <summary>One language's line: its name above its English name, and which one
    /// is settled. The whole row answers, so the target is the width of the list
    /// rather than a glyph in its corner.</summary>
    private static Button LanguageChoice(string name, string? sub, bool selected, bool last, Action action, string? tag = null)
    {
        // The last row gets 8 of bottom padding instead of 10 and, below, no divider, so the card
        // ends flush.
        var grid = new Grid
        {
            MinHeight = 58, Padding = new Thickness(2, 8, 2, last ? 8 : 10), ColumnSpacing = 12,
            Background = Theme.Clear,
        };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var stack = new StackPanel { Spacing = 1, VerticalAlignment = VerticalAlignment.Center };
        // A right-to-left language's name runs in its own direction.
        var nameText = Kit.Nunito(name, 17, FontWeights.ExtraBold, "SXTextBrush");
        // Only rows built with a tag set a direction; the follow-phone row passes none and keeps
        // the inherited one.
        if (tag != null) nameText.FlowDirection = AppLanguage.IsRightToLeft(tag) ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        stack.Children.Add(nameText);
        // The English name under it, so someone picking by name in a language they
        // cannot type still has a way to look for it.
        if (sub != null) stack.Children.Add(Kit.Text(sub, "SXCaption", "SXText3Brush"));
        grid.Children.Add(stack);

        // A selected row gets a filled brand-coloured badge with a glyph, and any other row an
        // empty 24-pixel ring, both centred against the text.
        FrameworkElement dot = selected
            ? new Border
            {
                Width = 26, Height = 26, CornerRadius = new CornerRadius(13),
                Background = SettingsKit.B("SXBrandBrush"),
                Child = SettingsKit.Glyph("\uE73E", 13, SettingsKit.B("SXOnBrandBrush"), true),
            }
            : new Ellipse { Width = 24, Height = 24, Stroke = SettingsKit.B("SXLineBrush"), StrokeThickness = 2 };
        dot.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(dot, 1);
        grid.Children.Add(dot);

        var line = new Border
        {
            Child = grid,
            BorderBrush = SettingsKit.B("SXLineSoftBrush"), BorderThickness = new Thickness(0, 0, 0, last ? 0 : 2),
        };
        var pick = new Button();
        pick.Style = (Style)Application.Current.Resources["SXPlainButton"];
        pick.Content = line;
        pick.HorizontalAlignment = HorizontalAlignment.Stretch;
        pick.HorizontalContentAlignment = HorizontalAlignment.Stretch;
        // The dialect's tag is not worth saying twice: the name next to it is already
        // in that language.
        AutomationProperties.SetName(pick, sub == null ? name : $"{name}, {sub}");
        // Selection is also spoken as item status, since the dot alone only shows it visually.
        if (selected) AutomationProperties.SetItemStatus(pick, Lang.T("Selected"));
        pick.Click += (_, _) => action();
        return pick;
    }
}
