/*
 * Builds small modal sheets over the community page. Each public method follows the same steps: it
 * stacks a title, text and right-aligned buttons in a padded column, then hands that column to the
 * page's ShowSheet. Every button closes the sheet through CloseSheet, and buttons that confirm an
 * action close it before running the caller's callback. The blocked-people sheet redraws itself in
 * place from the store after each unblock. SaveMediaAsync is the one async path: for each picture
 * or video it asks the user for a target file, downloads it over HTTPS and writes the bytes,
 * reporting the outcome through the page.
 */
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using CalneTo.App.Shell;
using CalneTo.Core.Community;
using CalneTo.Core.Languages;
using Windows.Storage;
using Windows.Storage.Pickers;

namespace CalneTo.App.Community;

// Small decision sheets that open over whatever is on screen.
internal static class CommunitySheets
{
    /// <summary>
    /// Shared layout for every sheet: 12 spacing between children, with slightly more padding at
    /// the top than at the bottom.
    /// </summary>
    private static StackPanel Column() => new() { Spacing = 12, Padding = new Thickness(24, 22, 24, 20) };

    /// <summary>
    /// Sheet headings wrap instead of clipping long localized or name-bearing titles, and are
    /// marked as level-one headings so assistive technology can land on them.
    /// </summary>
    private static TextBlock Title(string text)
    {
        var title = Kit.Fredoka(text, 22, "SXTextBrush");
        title.TextWrapping = TextWrapping.Wrap;
        AutomationProperties.SetHeadingLevel(title, AutomationHeadingLevel.Level1);
        return title;
    }

    private static TextBlock Line(string text) => Kit.Nunito(text, 14, FontWeights.Bold, "SXText2Brush", true);

    /// <summary>
    /// Lays the given buttons out left to right in the order passed, pushed to the right edge;
    /// callers put Cancel first, so it sits left of the confirming button.
    /// </summary>
    private static StackPanel Buttons(params Button[] buttons)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 8, 0, 0) };
        foreach (var button in buttons) row.Children.Add(button);
        return row;
    }

    /// <summary>
    /// Starts from the primary button and replaces its background, text and border colors, so
    /// destructive actions look different from ordinary confirmations.
    /// </summary>
    private static Button Danger(string text, RoutedEventHandler click)
    {
        var button = Kit.Primary(text, click);
        button.Background = Theme.Get("SXCoralBrush");
        button.Foreground = ChatColor.Rgb(0xFFFFFF);
        button.BorderBrush = ChatColor.Rgb(0xB42A31);
        return button;
    }

    public static void Why(CommunityPage page, string title, string body)
    {
        var column = Column();
        column.Children.Add(Title(title));
        column.Children.Add(Line(body));
        column.Children.Add(Buttons(Kit.Primary(Lang.T("OK"), (_, _) => page.CloseSheet())));
        page.ShowSheet(column, 440, title);
    }

    /// <summary>
    /// The delete callback runs only from the Delete button, after the sheet has closed; Cancel
    /// just closes.
    /// </summary>
    public static void Delete(CommunityPage page, Func<Task> delete)
    {
        var column = Column();
        column.Children.Add(Title(CommunityWords.DeleteTitle));
        column.Children.Add(Line(CommunityWords.DeleteBody));
        column.Children.Add(Buttons(
            Kit.Secondary(Lang.T("Cancel"), (_, _) => page.CloseSheet()),
            Danger(Lang.T("Delete"), (_, _) => { page.CloseSheet(); delete(); })));
        page.ShowSheet(column, 420, CommunityWords.DeleteTitle);
    }

    /// <summary>
    /// Offers one full-width button per value of CommunityReportReason, in the enum's declared
    /// order, so a new enum value gets a button with no change here.
    /// </summary>
    public static void Report(CommunityPage page, Func<CommunityReportReason, Task> report)
    {
        var column = Column();
        column.Children.Add(Title(CommunityWords.ReportTitle));
        column.Children.Add(Line(Lang.T("Why are you reporting it? It’s hidden for you at once, and our team will look at it.")));
        var reasons = new StackPanel { Spacing = 6 };
        foreach (var reason in Enum.GetValues<CommunityReportReason>())
        {
            var button = new Button
            {
                Content = Kit.Nunito(CommunityWords.Reason(reason), 15, FontWeights.ExtraBold, "SXTextBrush", false),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Padding = new Thickness(16, 12, 16, 12),
                CornerRadius = new CornerRadius(14),
                Background = Theme.Get("SXPageBrush"),
                BorderBrush = Theme.Get("SXLineBrush"),
                BorderThickness = new Thickness(1),
            };
            // The reason is the loop variable of this iteration, so each button reports its own
            // reason; the sheet closes before the report callback starts.
            button.Click += (_, _) => { page.CloseSheet(); report(reason); };
            reasons.Children.Add(button);
        }
        column.Children.Add(reasons);
        column.Children.Add(Buttons(Kit.Secondary(Lang.T("Cancel"), (_, _) => page.CloseSheet())));
        page.ShowSheet(column, 440, CommunityWords.ReportTitle);
    }

    /// <summary>
    /// The name appears both in the heading and in the title passed to ShowSheet, formatted through
    /// the localized template each time.
    /// </summary>
    public static void Block(CommunityPage page, string name, Action block)
    {
        var column = Column();
        column.Children.Add(Title(Lang.F("Block {0}?", name)));
        column.Children.Add(Line(CommunityWords.BlockBodyHere + " " + Lang.T("They aren’t told.")));
        column.Children.Add(Buttons(
            Kit.Secondary(Lang.T("Cancel"), (_, _) => page.CloseSheet()),
            Danger(Lang.T("Block"), (_, _) => { page.CloseSheet(); block(); })));
        page.ShowSheet(column, 420, Lang.F("Block {0}?", name));
    }

    public static void Rules(CommunityPage page)
    {
        var column = Column();
        column.Children.Add(Title(Lang.T("Community rules")));
        column.Children.Add(Line(Lang.T("Three things, and that’s the whole list.")));
        (string mark, string head, string body)[] rules =
        [
            ("\uE8F8", Lang.T("No abusive language"), Lang.T("Insults, slurs, and harassment aren’t allowed here.")),
            ("\uE716", Lang.T("No racist or hateful remarks"), Lang.T("Nothing targeting anyone’s race, religion, or nationality.")),
            ("\uE71B", Lang.T("Keep the conversation here"), Lang.T("No moving members to WhatsApp, Telegram, or Instagram.")),
        ];
        // Each rule becomes a two-column grid: the badge takes only its own width and the heading
        // and body take the rest, so long text wraps beside the badge.
        foreach (var (mark, head, body) in rules)
        {
            var row = new Grid { ColumnSpacing = 14 };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.Children.Add(Kit.Badge(mark, "SXBrandTintBrush", "SXBrandInkBrush", 40));
            var text = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
            text.Children.Add(Kit.Nunito(head, 15, FontWeights.Black, "SXTextBrush", true));
            text.Children.Add(Kit.Nunito(body, 13, FontWeights.Bold, "SXText2Brush", true));
            Grid.SetColumn(text, 1);
            row.Children.Add(text);
            column.Children.Add(row);
        }
        column.Children.Add(Kit.Nunito(Lang.T("Breaking these can get you banned from the community chat."), 13, FontWeights.ExtraBold, "SXText3Brush", true));
        column.Children.Add(Buttons(Kit.Primary(Lang.T("Got it"), (_, _) => page.CloseSheet())));
        page.ShowSheet(column, 520, Lang.T("Community rules"));
    }

    public static void Blocked(CommunityPage page, CommunityStore store)
    {
        var column = Column();
        column.Children.Add(Title(Lang.T("Blocked people")));

        // Redraws everything below the title from the store's current blocked list; it runs once
        // on open and again after every unblock, so the list always matches the store.
        void Rebuild()
        {
            while (column.Children.Count > 1) column.Children.RemoveAt(1);
            if (store.Hidden.People.Count == 0) column.Children.Add(Line(Lang.T("No one is blocked.")));
            // Rows are sorted by the stored display name, not by id, so people appear
            // alphabetically and the order stays the same between redraws.
            foreach (var (id, who) in store.Hidden.People.OrderBy(p => p.Value))
            {
                var row = new Grid { ColumnSpacing = 12 };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                row.Children.Add(CommunityMessageRow.Face(who, CommunityLogic.Initials(who), CommunityLogic.Hue(id), null, false, 32, false));
                var name = Kit.Nunito(who, 15, FontWeights.ExtraBold, "SXTextBrush", false);
                name.VerticalAlignment = VerticalAlignment.Center;
                Grid.SetColumn(name, 1);
                row.Children.Add(name);
                // Unblocking writes to the store first and then rebuilds, so the row disappears
                // and, when it was the last one, the empty message takes its place.
                var undo = Kit.Secondary(Lang.T("Unblock"), (_, _) => { store.Unblock(id); Rebuild(); });
                Grid.SetColumn(undo, 2);
                row.Children.Add(undo);
                column.Children.Add(row);
            }
            column.Children.Add(Kit.Nunito(Lang.T("Blocked on this PC only. They aren’t told."), 12, FontWeights.ExtraBold, "SXText3Brush", true));
            column.Children.Add(Buttons(Kit.Primary(Lang.T("Done"), (_, _) => page.CloseSheet())));
        }

        Rebuild();
        page.ShowSheet(column, 440, Lang.T("Blocked people"));
    }

    public static void Pinned(CommunityPage page, IReadOnlyList<CommunityMessage> pins, Action<string> go)
    {
        var column = Column();
        // One pin gets a singular heading; any other count shows it, e.g. three pins give the
        // "Pinned · {0}" template filled with 3.
        column.Children.Add(Title(pins.Count == 1 ? Lang.T("Pinned message") : Lang.F("Pinned · {0}", pins.Count)));
        foreach (var pin in pins)
        {
            var row = new StackPanel { Spacing = 4 };
            // Messages from ids in AdminIds show the team label instead of the sender's own name.
            row.Children.Add(Kit.Nunito(CommunityLogic.AdminIds.Contains(pin.UserId) ? Lang.T("CalneTo team") : pin.UserName, 13, FontWeights.Black, "SXBrandInkBrush", false));
            // A pin with no text falls back to a summary of its media, so picture-only pins still
            // get a line.
            row.Children.Add(Kit.Nunito(pin.Text.Length > 0 ? pin.Text : CommunityLogic.MediaSummary(pin.AllMedia), 14, FontWeights.Bold, "SXTextBrush", true));
            var button = new Button
            {
                Content = row,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Padding = new Thickness(16, 12, 16, 12),
                CornerRadius = new CornerRadius(14),
                Background = Theme.Get("SXPageBrush"),
                BorderBrush = Theme.Get("SXLineBrush"),
                BorderThickness = new Thickness(1),
            };
            var id = pin.Id;
            // Closes the sheet and then passes the pinned message's id to the callback.
            button.Click += (_, _) => { page.CloseSheet(); go(id); };
            column.Children.Add(button);
        }
        column.Children.Add(Buttons(Kit.Primary(Lang.T("Done"), (_, _) => page.CloseSheet())));
        page.ShowSheet(column, 480, Lang.T("Pinned messages"));
    }

    // Who reacted with what, most used reaction first.
    public static void Reactions(CommunityPage page, CommunityStore store, ChatLine line)
    {
        var column = Column();
        column.Children.Add(Title(Lang.T("Reactions")));
        // Reactions from blocked people are left out; when Held finds no message for this id the
        // list is empty and the sheet shows the "No reactions yet" line.
        var people = store.Room.Held(line.Id)?.Reactions.Where(r => !store.Hidden.People.ContainsKey(r.UserId)).ToList() ?? [];
        // Groups by emoji and sorts groups by size, e.g. three of one emoji and one of another
        // lists the three first; OrderByDescending is stable, so equal-sized groups keep the order
        // in which they first appear.
        foreach (var emoji in people.GroupBy(r => r.Emoji).OrderByDescending(g => g.Count()))
        {
            foreach (var reaction in emoji)
            {
                // Your own reaction reads "You"; a reaction with an empty user name falls back to
                // "Someone" instead of a blank row.
                var name = reaction.UserId == store.Who.Id ? Lang.T("You") : reaction.UserName.Length > 0 ? reaction.UserName : Lang.T("Someone");
                var row = new Grid { ColumnSpacing = 12 };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                row.Children.Add(CommunityMessageRow.Face(name, CommunityLogic.Initials(name), CommunityLogic.Hue(reaction.UserId), reaction.UserPhoto, false, 32, false));
                var who = Kit.Nunito(name, 15, FontWeights.ExtraBold, "SXTextBrush", false);
                who.VerticalAlignment = VerticalAlignment.Center;
                Grid.SetColumn(who, 1);
                row.Children.Add(who);
                var mark = new TextBlock { Text = reaction.Emoji, FontSize = 20, FontFamily = new FontFamily("Segoe UI Emoji"), VerticalAlignment = VerticalAlignment.Center };
                Grid.SetColumn(mark, 2);
                row.Children.Add(mark);
                column.Children.Add(row);
            }
        }
        if (people.Count == 0) column.Children.Add(Line(Lang.T("No reactions yet")));
        column.Children.Add(Buttons(Kit.Primary(Lang.T("Done"), (_, _) => page.CloseSheet())));
        page.ShowSheet(column, 400, Lang.T("Reactions"));
    }

    // Saves every picture and video on the message, in the order they were sent.
    public static async Task SaveMediaAsync(CommunityPage page, ChatLine line)
    {
        // Audio is skipped, so numbering and the single-or-many checks below count only pictures
        // and videos.
        var media = line.Media.Where(m => m.Kind != CommunityMediaKind.Audio).ToList();
        var saved = 0;
        foreach (var (item, number) in media.Select((m, i) => (m, i)))
        {
            var source = ChatMedia.Source(item.Url);
            // Items whose source is not an https URL, or cannot be resolved at all, are skipped
            // without a prompt, but they still count in the numbering, so with three items and the
            // middle one skipped the suggested names end in 1 and 3.
            if (source?.Scheme != "https") continue;

            // With one item the suggested name has no number; otherwise the one-based position is
            // appended using invariant digits so it does not change with the user's locale.
            var picker = new FileSavePicker
            {
                SuggestedFileName = media.Count <= 1
                    ? Lang.T("CalneTo photo")
                    : Lang.T("CalneTo photo") + " " + (number + 1).ToString(System.Globalization.CultureInfo.InvariantCulture),
            };
            var extension = Path.GetExtension(source.AbsolutePath);
            // Keeps the URL's own extension when it has at least one character after the dot, e.g.
            // ".png" for "/x/a.png"; "/x/a" or "/x/a." falls back to ".mp4" for video or ".jpg"
            // for anything else.
            var suffix = extension is { Length: > 1 } ? extension : item.Kind == CommunityMediaKind.Video ? ".mp4" : ".jpg";
            picker.FileTypeChoices.Add(item.Kind == CommunityMediaKind.Video ? Lang.T("Video") : Lang.T("Picture"), new List<string> { suffix });
            // In a desktop WinUI app a picker needs an owner window handle before it can show, so
            // it is bound to this process's main window.
            WinRT.Interop.InitializeWithWindow.Initialize(picker, System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle);

            var file = await picker.PickSaveFileAsync();
            // Cancelling any picker ends the whole run, so later items are not offered.
            if (file is null) return;
            try
            {
                // A fresh client per item, with a 60-second limit; a timeout surfaces as
                // TaskCanceledException and is handled below.
                using var http = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(60) };
                var bytes = await http.GetByteArrayAsync(source);
                await FileIO.WriteBytesAsync(file, bytes);
                saved++;
            }
            catch (Exception error) when (error is System.Net.Http.HttpRequestException or TaskCanceledException or IOException or UnauthorizedAccessException)
            {
                // The first network, timeout or file-write failure shows an error and stops, so
                // any remaining items are not attempted.
                page.Say(media.Count == 1 ? Lang.T("Couldn’t download it.") : Lang.T("Couldn’t download them."), false);
                return;
            }
        }
        // Reports only when at least one file was written: one save shows "Saved", more show the
        // count, e.g. "Saved 2".
        if (saved > 0) page.Say(saved == 1 ? Lang.T("Saved") : Lang.F("Saved {0}", saved), false);
    }

}
