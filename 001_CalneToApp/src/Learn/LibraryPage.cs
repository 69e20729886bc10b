/*
 * Builds the learning library screen as a new visual tree on every Draw call. From what the model
 * returns for the current day, it picks the full library, a centered empty state or a loading
 * placeholder. Library adds each section only when its data is present: an offline banner, the
 * up-next card, course rows, a legend, renderable playlists and an offer. Lesson and course
 * navigation leaves through the open and back callbacks given to the constructor, while playlist
 * and video tiles pass their URLs to Browse. Both retry buttons call the model's RetryAsync, and
 * Model.Refreshing decides what the empty state and the banner show.
 */
using System;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.System;
using CalneTo.App.Shop;
using CalneTo.App.Shell;
using CalneTo.Core.Learn;
using CalneTo.Core.Journey;

namespace CalneTo.App.Learn;

/// <summary>
/// The page keeps no view state beyond the two navigation callbacks; everything else is read from
/// Model and Doors each time Draw runs.
/// </summary>
internal sealed class LibraryPage : LearnPage
{
    private Action<LearnRoute> open;
    private Action back;

    public LibraryPage(LearnModel model, LearnDoors doors, Action<LearnRoute> open, Action back)
        : base(model, doors) { this.open = open; this.back = back; }

    /// <summary>
    /// Starts the model's appearance work without awaiting it.
    /// </summary>
    protected override void Appeared() => Model.AppearAsync();

    public override void Draw()
    {
        var column = new StackPanel();
        var head = Shell.Kit.Header(LearnWords.Title);
        // Header row: the back button sits in the auto-width column 0, and the title fills the
        // star column 1.
        var grid = new Grid { ColumnSpacing = 12 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.Children.Add(LearnKit.BackButton(back));
        Grid.SetColumn(head, 1);
        grid.Children.Add(head);
        column.Children.Add(grid);

        var body = new StackPanel { Margin = new Thickness(0, 18, 0, 32) };
        // A non-empty shelf draws the library. An empty shelf, or an Idle phase, shows the empty
        // state. A null shelf in any other phase shows the loading placeholder.
        var shelf = Model.Library(Doors.Day());
        if (shelf is { IsEmpty: false })
        {
            Library(body, shelf);
        }
        else if (Model.Phase == LearnModel.Phases.Empty || shelf is { IsEmpty: true })
        {
            // The empty state replaces the whole body and is passed as the fill, so it is laid out
            // below the header in the remaining height instead of inside the scroll wrapper.
            Content = Frame(column, Empty());
            return;
        }
        else
        {
            body.Children.Add(LearnKit.Ghost(LearnWords.Loading));
        }
        column.Children.Add(body);
        Content = Frame(column, null);
    }

    /// <summary>
    /// Limits content to an 820-wide reading column. With no fill it returns a scrolling page. With
    /// a fill it puts the column in an auto-height row above a star row, so the fill gets exactly
    /// the leftover space.
    /// </summary>
    private FrameworkElement Frame(StackPanel column, FrameworkElement? fill)
    {
        var reading = new ReadingColumn(LearnKit.Shelf, new Thickness(LearnKit.Gutter, 4, LearnKit.Gutter, 0));
        reading.Children.Add(column);
        reading.VerticalAlignment = VerticalAlignment.Top;
        if (fill is null) return LearnPage.Scroll(reading);
        var grid = new Grid();
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        grid.Children.Add(reading);
        Grid.SetRow(fill, 1);
        grid.Children.Add(fill);
        return grid;
    }

    private void Library(StackPanel body, LibraryFacts facts)
    {
        if (facts.Offline)
        {
            // The banner gets Model.Refreshing so it can show a retry in progress; the lambda
            // drops the task returned by RetryAsync.
            var offline = LearnKit.OfflineBanner(LearnWords.Offline, LearnWords.Retry, Model.Refreshing, () => { Model.RetryAsync(); });
            offline.Margin = new Thickness(0, 0, 0, 14);
            body.Children.Add(offline);
        }
        var card = LearnShelf.UpNext(facts);
        if (card is not null)
        {
            // Finds the course of the lead lesson for its artwork; course is null when no course
            // key matches.
            var course = facts.Courses.FirstOrDefault(c => c.Key == card.Lead.Course);
            // Slugs are copied into locals so the click handlers open the lessons chosen at draw
            // time. The second action exists only when the card has an Inside lesson, and null is
            // passed otherwise.
            var lead = card.Lead.Slug;
            var inside = card.Inside?.Lesson.Slug;
            body.Children.Add(LearnKit.UpNext(card,
                LearnKit.LessonArt(card.Lead, course, 132), () => open(LearnRoute.Lesson(lead)),
                inside is null ? null : () => open(LearnRoute.Lesson(inside))));
        }
        var heading = LearnKit.Section(LearnWords.Courses);
        heading.Margin = new Thickness(0, 36, 0, 4);
        body.Children.Add(heading);
        var rows = new StackPanel();
        // Each iteration captures its own course key, so every row goes to its own course and not
        // to the last one.
        foreach (var row in LearnShelf.Contents(facts))
        {
            var key = row.Course.Key;
            rows.Children.Add(LearnKit.ContentsRow(row, () => open(LearnRoute.Course(key))));
        }
        // A closing hairline is drawn after the last course row, even when there are no rows.
        rows.Children.Add(LearnKit.Hairline("SXLineSoftBrush"));
        body.Children.Add(rows);
        var legend = LearnShelf.Legend(facts);
        // The legend block is left out entirely when there are no legend entries.
        if (legend.Count > 0)
        {
            var l = LearnKit.Legend(legend);
            l.Margin = new Thickness(0, 14, 0, 0);
            body.Children.Add(l);
        }
        // Only playlists flagged IsRenderable count; if none are, the Watch heading is left out
        // too.
        var playlists = facts.Playlists.Where(p => p.IsRenderable).ToList();
        if (playlists.Count > 0)
        {
            var watch = LearnKit.Section(LearnWords.Watch);
            watch.Margin = new Thickness(0, 24, 0, 0);
            body.Children.Add(watch);
            foreach (var playlist in playlists) body.Children.Add(Playlist(playlist));
        }
        var offer = LearnShelf.WarriorOffer(facts);
        // Zero or a negative value means no offer card; a positive value is put into the offer
        // title text.
        if (offer > 0)
        {
            var o = LearnKit.QuietOffer(LearnWords.OfferTitle(offer));
            o.Margin = new Thickness(0, 24, 0, 0);
            body.Children.Add(o);
        }
    }

    private FrameworkElement Empty()
    {
        var column = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Padding = new Thickness(32, 0, 32, 0),
        };
        var ember = new EmberView(LearnKit.EmberEmpty, EmberMood.Calm, Stage, EmberPose.Idle, EmberWear.None, active: false) { HorizontalAlignment = HorizontalAlignment.Center };
        column.Children.Add(ember);
        // While refreshing, the title switches to the fetching text, and the explanation line and
        // retry button are left out, so no second retry can start from here during a refresh.
        var title = LearnKit.Heading(Model.Refreshing ? LearnWords.EmptyFetching : LearnWords.EmptyTitle, "SXTitle");
        title.TextAlignment = TextAlignment.Center;
        title.Margin = new Thickness(0, 18, 0, 0);
        column.Children.Add(title);
        if (!Model.Refreshing)
        {
            var line = LearnKit.Styled(LearnWords.EmptyLine, "SXBody", "SXText2Brush");
            line.TextAlignment = TextAlignment.Center;
            line.Margin = new Thickness(0, 8, 0, 0);
            column.Children.Add(line);
            var retry = LearnKit.Sx(LearnWords.Retry, ShopKit.Look.Secondary, () => { Model.RetryAsync(); }, false, true, LearnKit.RefreshGlyph, true, false);
            retry.HorizontalAlignment = HorizontalAlignment.Center;
            retry.Margin = new Thickness(0, 20, 0, 0);
            column.Children.Add(retry);
        }
        return column;
    }

    /// <summary>
    /// Builds one playlist block: a header with an optional title, subtitle and See all button.
    /// Below it comes either a single card that opens the playlist, when there are no videos, or a
    /// sideways-scrolling strip of video tiles.
    /// </summary>
    private static FrameworkElement Playlist(LearnPlaylist playlist)
    {
        var column = new StackPanel { Spacing = 10, Margin = new Thickness(0, 10, 0, 0) };
        var head = new Grid();
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var words = new StackPanel { Spacing = 2 };
        if (!string.IsNullOrWhiteSpace(playlist.Title)) words.Children.Add(LearnKit.Styled(playlist.Title, "SXSubtitle", "SXTextBrush"));
        if (!string.IsNullOrWhiteSpace(playlist.Subtitle)) words.Children.Add(LearnKit.Styled(playlist.Subtitle, "SXCaption", "SXText3Brush"));
        head.Children.Add(words);
        // See all needs both an external playlist and at least one video; with zero videos, the
        // fallback card below opens the same URL.
        if (playlist.HasExternalPlaylist && playlist.Videos.Count > 0)
        {
            var see = LearnKit.Sx(LearnWords.SeeAll, ShopKit.Look.Ghost, () => Browse(playlist.PlaylistUrl), true, true, null, false, false);
            see.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(see, 1);
            head.Children.Add(see);
        }
        column.Children.Add(head);
        // With no videos, the whole card is one click target that calls Browse with PlaylistUrl.
        // That is the icon badge, the two text lines and the chevron, and HasExternalPlaylist is
        // not checked on this path.
        if (playlist.Videos.Count == 0)
        {
            var open = new Grid { ColumnSpacing = 12, Padding = new Thickness(16, 12, 16, 12) };
            open.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            open.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            open.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            open.Children.Add(new Border
            {
                Width = 40,
                Height = 40,
                CornerRadius = new CornerRadius(12),
                Background = LearnKit.B("SXCoralTintBrush"),
                Child = LearnKit.Glyph(LearnKit.PlayGlyph, 16, LearnKit.B("SXCoralInkBrush"), bold: true),
            });
            var openWords = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            openWords.Children.Add(LearnKit.Styled(LearnWords.OpenPlaylist, "SXSubtitle", "SXTextBrush"));
            openWords.Children.Add(LearnKit.Styled(LearnWords.OpensYouTube, "SXCaption", "SXText3Brush"));
            Grid.SetColumn(openWords, 1);
            open.Children.Add(openWords);
            var chevron = LearnKit.Glyph(LearnKit.ExternalGlyph, 16, LearnKit.B("SXText3Brush"), bold: true);
            chevron.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(chevron, 2);
            open.Children.Add(chevron);
            column.Children.Add(LearnKit.Plain(LearnKit.Card(open, 0), () => Browse(playlist.PlaylistUrl), name: LearnWords.OpenPlaylist));
            return column;
        }
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12, Padding = new Thickness(0, 0, 0, 4) };
        foreach (var video in playlist.Videos) row.Children.Add(Video(video));
        // Both vertical scroll mode and scroll bar are disabled, so the strip of tiles scrolls
        // only sideways.
        column.Children.Add(new ScrollViewer
        {
            Content = row,
            HorizontalScrollMode = Microsoft.UI.Xaml.Controls.ScrollMode.Enabled,
            HorizontalScrollBarVisibility = Microsoft.UI.Xaml.Controls.ScrollBarVisibility.Auto,
            VerticalScrollMode = Microsoft.UI.Xaml.Controls.ScrollMode.Disabled,
            VerticalScrollBarVisibility = Microsoft.UI.Xaml.Controls.ScrollBarVisibility.Disabled,
        });
        return column;
    }

    private static FrameworkElement Video(LearnVideo video)
    {
        // The thumbnail area has a fixed height of 117 and a sunk background behind the image;
        // UniformToFill scales the image to cover it, cropping any overflow.
        var art = new Grid { Height = 117, Background = LearnKit.B("SXSunkBrush") };
        art.Children.Add(new Image { Source = new BitmapImage(new Uri(video.ThumbnailUrl)), Stretch = Stretch.UniformToFill });
        // A centered, translucent round badge with a white glyph is laid over the thumbnail.
        art.Children.Add(new Border
        {
            Width = 40,
            Height = 40,
            CornerRadius = new CornerRadius(20),
            Background = LearnKit.Fixed(0, 0.55),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Child = LearnKit.Glyph(LearnKit.PlayGlyph, 16, LearnKit.Fixed(0xFFFFFF, 1), bold: true),
        });
        // The duration badge is added at the bottom-right only when DurationLabel is not null.
        if (video.DurationLabel is { } duration)
        {
            art.Children.Add(new Border
            {
                Background = LearnKit.Fixed(0, 0.72),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(6, 2, 6, 2),
                Margin = new Thickness(6),
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Bottom,
                Child = new TextBlock
                {
                    Text = duration,
                    FontSize = 11,
                    FontWeight = Microsoft.UI.Text.FontWeights.ExtraBold,
                    FontFamily = (FontFamily)Application.Current.Resources["SXTextHeavyFont"],
                    Foreground = LearnKit.Fixed(0xFFFFFF, 1),
                },
            });
        }
        var cover = new Border { CornerRadius = new CornerRadius(16), Child = art };
        var words = new StackPanel { Spacing = 2, Padding = new Thickness(6, 10, 6, 6) };
        var line = new Grid { ColumnSpacing = 6 };
        line.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        line.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // A blank title falls back to LearnWords.Untitled and shows at most two lines; the
        // accessible name below still uses the raw video.Title.
        var title = LearnKit.Nunito(string.IsNullOrWhiteSpace(video.Title) ? LearnWords.Untitled : video.Title, 14, Microsoft.UI.Text.FontWeights.Black, "SXTextBrush", true, null);
        title.MaxLines = 2;
        line.Children.Add(title);
        var chevron = LearnKit.Glyph(LearnKit.ExternalGlyph, 14, LearnKit.B("SXText3Brush"), bold: true);
        Grid.SetColumn(chevron, 1);
        line.Children.Add(chevron);
        words.Children.Add(line);
        if (!string.IsNullOrWhiteSpace(video.Channel)) words.Children.Add(LearnKit.Styled(video.Channel, "SXCaption", "SXText3Brush").Also(t => t.MaxLines = 1));
        var frame = LearnKit.Card(new StackPanel { Children = { cover, words } }, 6);
        // Every tile is a fixed 220 wide, so the strip keeps an even rhythm whatever the title
        // lengths.
        frame.Width = 220;
        return LearnKit.Plain(frame, () => Browse(video.WatchUrl), name: video.Title);
    }

    internal static void Browse(string url)
    {
        if (Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Scheme == "https")
        {
            Launcher.LaunchUriAsync(uri);
        }
    }

}
