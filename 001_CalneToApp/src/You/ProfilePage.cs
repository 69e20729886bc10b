/*
 * Builds the member's profile screen entirely in code and keeps it current as data arrives. The
 * constructor assembles a fixed frame: a header slot, a hero made of a glow, a stage where the
 * photo and flame are placed by hand on a canvas, and the name block. Draw then rebuilds
 * everything below the hero from the page's fields. ReadAsync starts the identity, badges, people,
 * garden and best-streak reads together and calls Draw after each one. Each piece of data is held
 * as a Known value (Loading, Ready or Unavailable), so the cards can show placeholders first.
 * Sheets and toasts are laid over the page by adding them to the root grid, and account changes
 * trigger a fresh draw and read through Bump.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using Windows.ApplicationModel.DataTransfer;
using CalneTo.App.Community.People;
using CalneTo.App.FirstRun;
using CalneTo.App.Journey;
using CalneTo.App.Learn;
using CalneTo.App.Plans;
using CalneTo.App.Shell;
using CalneTo.App.Shop;
using CalneTo.App.Slips;
using CalneTo.App.Services;
using CalneTo.App.Today;
using CalneTo.Core.Billing;
using CalneTo.Core.Community.People;
using CalneTo.Core.Garden;
using CalneTo.Core.Journey;
using CalneTo.Core.Me;
using T = CalneTo.App.Shell.Kit;

namespace CalneTo.App.You;

/// <summary>
/// The member's own profile: who they are, their streaks and badges, and the doors to editing,
/// sharing and choosing what others see.
/// </summary>
public sealed class ProfilePage : UserControl
{
    // The stage: a fixed-size pair holding the flame and, when there is one, the photograph.
    const double StageHeight = 214, PairWidth = 300, PhotoSide = 128, Portrait142 = 142;
    /// <summary>
    /// Flame frame widths when the flame stands alone and when it sits at the photo's corner, the
    /// corner's horizontal offset from the stage centre, and how far the flame's foot sits above
    /// the stage bottom; Place uses all four.
    /// </summary>
    const double EmberAlone = 170, EmberCorner = 100, CornerAt = 80, Lift = 6;
    /// <summary>
    /// HeldRoom is the extra stage height Place adds when the held pill has to fit under the pair.
    /// </summary>
    const double Feet = 0.05, HeldRoom = 26;

    /// <summary>
    /// Collaborators passed in by the constructor: account state, the profile service calls, the
    /// garden store and the navigation doors.
    /// </summary>
    readonly Services.Account _account;
    readonly ProfileLink _link;
    readonly GardenStore _garden;
    readonly ProfileDoors _doors;

    /// <summary>
    /// _root holds the page layer plus any sheet or toast laid over it. _photo is the
    /// ring-and-picture grid, kept collapsed until an image actually opens.
    /// </summary>
    readonly Grid _root = new(), _photo = new() { Width = Portrait142, Height = Portrait142, Visibility = Visibility.Collapsed };
    /// <summary>
    /// The layer holding all page content; Show and CloseSheet flip its Covered flag and hit
    /// testing while a sheet is up.
    /// </summary>
    readonly CoverableLayer _layer = new();
    /// <summary>
    /// Child 0 is the header slot and child 1 is the hero; Draw replaces child 0 and rebuilds
    /// everything after child 1.
    /// </summary>
    readonly StackPanel _column = new() { MaxWidth = 1120 };
    /// <summary>
    /// Starts at the standalone width and the seed stage; DrawStage sets the real stage and mood,
    /// and Place sets the width.
    /// </summary>
    readonly EmberView _ember = new(EmberAlone, EmberMood.Calm, EmberStage.Spark);
    /// <summary>
    /// The photo and flame are positioned absolutely inside this canvas by Place.
    /// </summary>
    readonly Canvas _pair = new() { Width = PairWidth, Height = StageHeight, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Top };
    /// <summary>
    /// Child 0 is always _pair; any later child is the held pill, which Place removes and re-adds.
    /// </summary>
    readonly Grid _stage = new() { Height = StageHeight };
    readonly StackPanel _heroWords = new() { Spacing = 2, Margin = new(16, 14, 16, 0) };

    /// <summary>
    /// The photo address the ring was last built for, or null for none, so the picture is only
    /// rebuilt when the address changes.
    /// </summary>
    string? _photoShown;
    /// <summary>
    /// Identity and badges start as Loading and become Ready or Unavailable in ReadAsync.
    /// </summary>
    Known<AccountIdentity> _me = new Known<AccountIdentity>.Loading();
    Known<BadgesPage> _badges = new Known<BadgesPage>.Loading();
    FrameworkElement? _sheet;
    Border? _toast;
    ProfilePeople? _people;
    /// <summary>
    /// _gardenFailed records that a live garden read came back empty; _longestRead records that the
    /// best-streak refresh finished; _compact is the last layout decision from SizeChanged.
    /// </summary>
    bool _gardenFailed, _longestRead, _compact;

    /// <summary>
    /// Path data for the best-streak cell's mark, handed to Shape.
    /// </summary>
    const string Trophy = "M4,1.5 L12,1.5 L12,3 L14.8,3 L14.8,5 C14.8,7.2 13.4,8.6 11.6,8.9 " +
        "C10.9,10.3 9.8,11.1 8.8,11.3 L8.8,13 L11,13 L11,14.8 L5,14.8 L5,13 L7.2,13 L7.2,11.3 " +
        "C6.2,11.1 5.1,10.3 4.4,8.9 C2.6,8.6 1.2,7.2 1.2,5 L1.2,3 L4,3 Z " +
        "M12,4.4 L12,7.2 C12.9,6.9 13.4,6.1 13.4,5 L13.4,4.4 Z M4,4.4 L2.6,4.4 L2.6,5 " +
        "C2.6,6.1 3.1,6.9 4,7.2 Z";
    /// <summary>
    /// Path data for the badges cell's mark, handed to Shape.
    /// </summary>
    const string Rosette = "M8,0.6 L9.4,1.8 L11.2,1.4 L11.8,3.1 L13.5,3.8 L13.3,5.6 L14.5,7 " +
        "L13.3,8.4 L13.5,10.2 L11.8,10.9 L11.2,12.6 L9.4,12.2 L8,13.4 L6.6,12.2 L4.8,12.6 " +
        "L4.2,10.9 L2.5,10.2 L2.7,8.4 L1.5,7 L2.7,5.6 L2.5,3.8 L4.2,3.1 L4.8,1.4 L6.6,1.8 Z " +
        "M8,4 A3,3 0 1 0 8,10 A3,3 0 1 0 8,4 Z M4.6,12.4 L3.4,15.6 L5.4,15 L6.4,16 L7.2,13.6 Z " +
        "M11.4,12.4 L12.6,15.6 L10.6,15 L9.6,16 L8.8,13.6 Z";

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so demo mode always counts as a member. Otherwise the
    /// account must be signed in and its user must not be a guest, and a signed-in account with a
    /// null User still counts.
    /// </summary>
    bool Member => ProfileLink.Demo || _account.SignedIn && _account.User?.IsGuest != true;
    /// <summary>
    /// Demo mode always reports 23 days; otherwise the doors supply the day, which can be null.
    /// </summary>
    int? Day => ProfileLink.Demo ? 23 : _doors.Day();
    /// <summary>
    /// A null day maps to the day-0 stage.
    /// </summary>
    EmberStage Stage => EmberStages.ForDay(Day ?? 0);
    /// <summary>
    /// Null until the identity read has produced a Ready value.
    /// </summary>
    AccountIdentity? Me => (_me as Known<AccountIdentity>.Ready)?.Value;

    internal ProfilePage(Services.Account account, ProfileLink link, GardenStore garden, ProfileDoors doors)
    {
        _account = account;
        _link = link;
        _garden = garden;
        _doors = doors;
        // The page brush also fills the gap ring around the photo in DrawStage, so the gap matches
        // the page.
        Background = SettingsKit.B("SXPageBrush");
        _root.Children.Add(_layer);
        Content = _root;
        // The photo is added before the flame, so the flame draws over the portrait's corner.
        _pair.Children.Add(_photo);
        _pair.Children.Add(_ember);
        // Opening your picture shows what others see, never edits it.
        _photo.Tapped += (_, _) => OpenSeen();
        AutomationProperties.SetName(_ember, ProfileWords.Ember);
        _stage.Children.Add(_pair);
        // The glow and the stage-plus-words stack share one grid cell, so the glow sits behind the
        // hero.
        var heroPair = new Grid { Margin = new Thickness(0, 4, 0, 0) };
        heroPair.Children.Add(Glow());
        heroPair.Children.Add(T.Stack(0, _stage, _heroWords));
        // Placeholder for the header; Draw swaps in a real header at index 0 on every pass.
        _column.Children.Add(new Grid());
        _column.Children.Add(heroPair);
        var frame = new Grid { Padding = T.FramePadding() };
        frame.Children.Add(_column);
        // Horizontal scrolling is off, so the column is laid out to the viewport width and narrows
        // with it.
        _layer.Children.Add(new ScrollViewer { Content = frame, HorizontalScrollMode = ScrollMode.Disabled,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        // Redraws only when the compact decision flips, not on every size change.
        SizeChanged += (_, e) =>
        {
            bool c = ProfileLayout.Compact(e.NewSize.Width);
            if (c == _compact) return;
            _compact = c;
            Draw();
        };
        // Removing before adding keeps a second Loaded from attaching Bump twice.
        Loaded += (_, _) => { _account.Changed -= Bump; _account.Changed += Bump; };
        Unloaded += (_, _) => _account.Changed -= Bump;
        // The first Draw shows loading states at once; ReadAsync runs without being awaited and
        // redraws as results come in.
        Draw();
        _ = ReadAsync();
    }

    /// <summary>Asks for the identity, badges, people, garden and best streak together, and
    /// redraws as each answer lands.</summary>
    async Task ReadAsync()
    {
        // Non-members read nothing; the fields go back to Loading or null and the page keeps its
        // guest form.
        if (!Member)
        {
            _me = new Known<AccountIdentity>.Loading();
            _badges = new Known<BadgesPage>.Loading();
            _people = null;
            Draw();
            return;
        }
        // All five reads start before any await, so they run together. They are then awaited in a
        // fixed order, so the redraws follow that order even when a later read finishes first.
        var account = _link.IdentityAsync();
        var badges = _link.BadgesAsync(Day);
        var people = PeopleAsync();
        // Demo mode skips the garden and the best-streak refresh, using already-completed tasks.
        var garden = ProfileLink.Demo ? Task.FromResult(new GardenRead(null, false)) : _garden.FreshAsync();
        var longest = ProfileLink.Demo ? Task.CompletedTask : _account.RefreshBestAsync();
        // A null identity becomes Unavailable rather than staying Loading, so the join-date
        // placeholder goes away.
        _me = await account is { } me ? new Known<AccountIdentity>.Ready(me) : new Known<AccountIdentity>.Unavailable();
        Draw();
        // An exception from any awaited read ends ReadAsync at that point, and the fields after it
        // keep their earlier values.
        _badges = await badges is { } b ? new Known<BadgesPage>.Ready(b) : new Known<BadgesPage>.Unavailable();
        Draw();
        _people = await people;
        Draw();
        // Demo mode is never marked as a failed garden read.
        _gardenFailed = !ProfileLink.Demo && (await garden).Got is null;
        await longest;
        // Set only after the refresh completes, so the best cell shows Loading until then.
        _longestRead = true;
        Draw();
    }

    /// <summary>The follower counts for the people cell. <c>null</c> when signed out, a guest,
    /// or when the social features are off.</summary>
    static async Task<ProfilePeople?> PeopleAsync()
    {
        // Demo mode returns fixed counts without touching the people host.
        if (ProfileLink.Demo) return new(new Known<int>.Ready(12), new Known<int>.Ready(8), 2);
        var host = PeopleHost.Current;
        // Returning null hides the people cell: there is no host, the host account is signed out,
        // or its user is a guest.
        if (host is null || !host.Account.SignedIn || host.Account.User?.IsGuest == true) return null;
        // An unknown social status is fetched once before deciding.
        if (host.Social.Enabled is null) await host.Social.RefreshStatusAsync();
        // Still null after the refresh counts as off.
        if (host.Social.Enabled is not true) return null;
        // Both lists are requested before either is awaited, so they load together.
        var followers = host.Social.ListAsync(SocialList.Followers, null, null);
        var following = host.Social.ListAsync(SocialList.Following, null, null);
        var fans = (await followers).Page;
        // Builds the cell's figures from the first page of each list and the host's count of new
        // followers.
        return ProfilePeople.From(fans, (await following).Page, host.Seen.Count());
    }

    (IReadOnlyList<StreakSpan> Spans, IReadOnlyList<int> Shelf, int? Best)? History()
    {
        var now = DateTimeOffset.Now;
        if (ProfileLink.Demo)
        {
            var d = ProfileLink.DemoHistory(now);
            // In demo mode the shelf is every span but the first, as whole days; the int cast
            // drops the fraction, so a span of 10.7 days shows 10.
            return (d.Spans, d.Spans.Skip(1).Select(s => (int)(s.End - s.Start).TotalDays).ToList(), d.Best);
        }
        // Non-members and an empty kept-garden result both give null, which the cards read as no
        // history.
        if (!Member || _garden.Kept(now) is not { } g) return null;
        // Only plants with a start become spans, and a plant still growing gets now as its end.
        var spans = g.Plants.Where(p => p.StartedAt is not null).Select(p => new StreakSpan(p.StartedAt!.Value, p.EndedAt ?? now)).ToList();
        // The shelf takes the day counts of plants with no end.
        var shelf = g.Plants.Where(p => p.EndedAt is null).Select(p => p.Days).ToList();
        // Best is the days of the first unended plant, or null when every plant has ended.
        int? best = g.Plants.FirstOrDefault(p => p.EndedAt is null)?.Days;
        return (spans, shelf, best);
    }

    /// <summary>
    /// Rebuilds the page below the hero from the current fields; it is called after every data
    /// change, so it clears what it added last time before adding again.
    /// </summary>
    void Draw()
    {
        // The header is rebuilt each pass, so its buttons follow membership changes.
        var top = T.Header(ProfileWords.Title, null, null, Actions());
        top.Margin = new(0, 0, 0, 16);
        _column.Children[0] = top;
        while (_column.Children.Count > 2) _column.Children.RemoveAt(2);
        // The stage and name block are updated in place rather than re-added.
        DrawStage();
        DrawWords();

        var history = History();
        // Badges feed the strip and their card only once the page is Ready.
        var badges = (_badges as Known<BadgesPage>.Ready)?.Value is { } page ? BadgesLogic.Shelf(page, Day) : null;
        var strip = Strip(history, badges);
        strip.Margin = new(0, 20, 0, 0);
        _column.Children.Add(strip);

        // The calendar appears only when the merged spans hold at least one entry up to now.
        if (history is { } hc && CalendarLogic.Merge(hc.Spans, DateTimeOffset.Now).Count > 0)
        {
            var calendar = Section(ProfileWords.Calendar, Calendar(hc.Spans));
            calendar.Margin = new(0, 28, 0, 0);
            _column.Children.Add(calendar);
        }

        // ProfileLogic.Garden can return null, and then the kept card is left out.
        var shelf = history is { } hd ? ProfileLogic.Garden(hd.Shelf, hd.Best) : null;
        var blocks = new List<FrameworkElement>();
        if (shelf is not null) blocks.Add(Section(ProfileWords.Streaks, Kept(shelf)));
        if (badges is not null) blocks.Add(Section(ProfileWords.Badges, BadgeCard(badges), (ProfileWords.SeeAll, OpenBadges)));
        // The two cards are paired only when at least one exists; Pair stacks a lone card.
        if (blocks.Count > 0)
        {
            var pair = Pair(blocks);
            pair.Margin = new(0, 28, 0, 0);
            _column.Children.Add(pair);
        }
        // The Warrior card shows only for a live signed-in account on a free standing.
        if (!ProfileLink.Demo && _account.SignedIn && _account.Standing.Kind is StandingKind.Free)
            _column.Children.Add(new WarriorCard { Margin = new(0, 28, 0, 0) });
    }

    /// <summary>
    /// Passes the loaded badges page, or null while it is still loading or unavailable.
    /// </summary>
    void OpenBadges() => _doors.Badges((_badges as Known<BadgesPage>.Ready)?.Value);

    /// <summary>The header's buttons: edit and share for members, sign-in for guests, and
    /// settings for everyone.</summary>
    UIElement Actions()
    {
        // The header's buttons, in order: edit and share for members, sign-in for others, then
        // settings for everyone.
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        if (Member)
        {
            row.Children.Add(QuietAction("\uE70F", ProfileWords.Edit, OpenEdit, ProfileWords.EditHelp));
            // The share button appears only when ShareLink returns a link for this user id;
            // clicking it copies the link and confirms with a toast.
            if (ProfileLogic.ShareLink(_account.User?.Id, Member, null) is { } link)
                row.Children.Add(QuietAction("\uE72D", ProfileWords.Share, () => Copy(link, ProfileWords.ProfileCopied), ProfileWords.ShareHelp));
        }
        else
        {
            // Guests get one primary sign-in button with its help text as a tooltip.
            var signIn = ShopKit.Sx(ProfileWords.SignIn, ShopKit.Look.Primary, _doors.SignIn, true, true, null, false);
            ToolTipService.SetToolTip(signIn, ProfileWords.SignInHelp);
            row.Children.Add(signIn);
        }
        // Settings is glyph-only, so without the next line its spoken name would fall back to the
        // help text.
        var preferences = QuietAction("\uE713", null, _doors.Settings, ProfileWords.SettingsHelp);
        AutomationProperties.SetName(preferences, ProfileWords.Settings);
        row.Children.Add(preferences);
        return row;
    }

    /// <summary>
    /// A compact glyph button with an optional label, shared outside this page as well.
    /// </summary>
    internal static Button QuietAction(string glyph, string? text, Action action, string help)
    {
        var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Center };
        content.Children.Add(SettingsKit.Glyph(glyph, 15, SettingsKit.B("SXTextBrush")));
        if (text is not null)
        {
            var label = T.Nunito(text, 14, FontWeights.ExtraBold, "SXTextBrush");
            label.VerticalAlignment = VerticalAlignment.Center;
            content.Children.Add(label);
        }
        var face = new Border { Background = SettingsKit.B("SXSunkBrush"), CornerRadius = new(10),
            Padding = new(text is null ? 10 : 12, 0, text is null ? 10 : 14, 0), Height = 34, Child = content };
        var button = new Button { Style = (Style)Application.Current.Resources["SXPlainButton"], Content = face };
        // Screen readers hear the label when there is one, otherwise the help text; the help text
        // is always the tooltip.
        AutomationProperties.SetName(button, text ?? help); ToolTipService.SetToolTip(button, help);
        button.Click += (_, _) => action();
        // Hovering tints the face with the text colour at 0.10 strength, and leaving restores the
        // sunk brush.
        button.PointerEntered += (_, _) => face.Background = Theme.Wash(button, "SXText", 0.10);
        button.PointerExited += (_, _) => face.Background = SettingsKit.B("SXSunkBrush");
        return button;
    }

    /// <summary>A soft radial glow behind the stage, fading toward the edges.</summary>
    static Border Glow() => new()
    {
        Width = 560, Height = PairWidth, Margin = new(-200, -40, -200, 0),
        HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Top,
        IsHitTestVisible = false,
        Background = new RadialGradientBrush { GradientStops =
        {
            new GradientStop { Color = ColorHelper.FromArgb(Theme.Current == ElementTheme.Dark ? (byte)38 : (byte)51, 160, 140, 243), Offset = 0 },
            new GradientStop { Color = ColorHelper.FromArgb(0, 160, 140, 243), Offset = 1 },
        } },
    };

    /// <summary>The member's own photo, only as an absolute https address.</summary>
    Uri? PhotoUri() => Member && Me?.OwnPhoto is { } link && Uri.TryCreate(link, UriKind.Absolute, out var u) && u.Scheme is "https" ? u : null;

    /// <summary>
    /// Sets the flame's stage and mood, rebuilds the photo ring only when the photo address
    /// changes, then places everything.
    /// </summary>
    void DrawStage()
    {
        _ember.Stage = Stage;
        // Only a day of exactly 0 gets the newborn mood; an unknown day stays resting.
        _ember.Mood = Day is 0 ? EmberMood.Wonder : EmberMood.Calm;
        var photo = PhotoUri();
        var key = photo?.ToString();
        // Comparing addresses means a redraw with the same photo does not reload the picture.
        if (key != _photoShown)
        {
            _photoShown = key;
            _photo.Children.Clear();
            // The ring stays hidden until the image opens; if loading fails it stays hidden, and
            // either outcome places the flame again.
            _photo.Visibility = Visibility.Collapsed;
            if (photo is not null)
            {
                // The mint ring, a page-coloured gap, then the picture itself.
                var mint = EmberStages.Palette(Stage).Rim;
                // A 142-pixel mint disc, a 136-pixel page-coloured disc (128 + 8) leaving a
                // 4-pixel gap, then the 128-pixel picture.
                _photo.Children.Add(new Ellipse { Width = Portrait142, Height = Portrait142, Fill = ShopKit.Fixed(mint, 1) });
                _photo.Children.Add(new Ellipse { Width = PhotoSide + 8, Height = PhotoSide + 8, Fill = SettingsKit.B("SXPageBrush") });
                // Decodes at 256 pixels, twice the 128-pixel circle it fills.
                var image = new BitmapImage { DecodePixelWidth = 256 };
                image.ImageOpened += (_, _) => { _photo.Visibility = Visibility.Visible; Place(); };
                image.ImageFailed += (_, _) => { _photo.Visibility = Visibility.Collapsed; Place(); };
                // The handlers are attached before the source is set, so they are in place when
                // loading starts.
                image.UriSource = photo;
                _photo.Children.Add(new Ellipse { Width = PhotoSide, Height = PhotoSide,
                    Fill = new ImageBrush { ImageSource = image, Stretch = Stretch.UniformToFill } });
                AutomationProperties.SetName(_photo, ProfileWords.YourPhoto);
            }
        }
        // Runs on every pass, even with the same photo, so the held pill follows the latest
        // identity.
        Place();
    }

    /// <summary>Alone, the flame stands centred; beside the picture it shrinks and moves to the
    /// portrait's lower-right corner.</summary>
    void Place()
    {
        // The flame moves beside the photo only once the image has opened, not merely when an
        // address exists.
        bool beside = _photo.Visibility is Visibility.Visible;
        double lo = beside ? EmberCorner : EmberAlone;
        // Changing the frame width only when it differs avoids re-laying out the flame on every
        // pass.
        if (_ember.FrameWidth != lo) _ember.FrameWidth = lo;
        const double shoreGap = 11;
        // Treats the flame's height as 27/26 of its width and lifts its foot 6 above the stage
        // bottom. Alone: 170 × 27/26 ≈ 176.5, so the top is 214 − 6 − 176.5 ≈ 31.5; beside the
        // photo: 100 gives a top of about 104.2.
        Canvas.SetTop(_ember, StageHeight - Lift - lo * (27.0 / 26));
        if (beside)
        {
            // Centres the 142 portrait in the 300-wide canvas at left 79, with top 214 − 11 − 142
            // = 61.
            Canvas.SetLeft(_photo, PairWidth / 2 - Portrait142 / 2);
            Canvas.SetTop(_photo, StageHeight - shoreGap - Portrait142);
            // Beside the photo the flame's centre sits at 150 + 80 = 230, so its left is 180;
            // alone, its left is 150 − 85 = 65.
            Canvas.SetLeft(_ember, PairWidth / 2 + CornerAt - lo / 2);
        }
        else Canvas.SetLeft(_ember, PairWidth / 2 - lo / 2);
        // The held pill shows only when the photo is visible, the viewer is a member and the
        // identity says the photo is held.
        bool held = beside && Member && (Me?.PhotoHeld ?? false);
        while (_stage.Children.Count > 1) _stage.Children.RemoveAt(1);
        // The stage is 214 high, or 240 with room for the pill.
        _stage.Height = StageHeight + (held ? HeldRoom : 0);
        if (held)
        {
            var pill = T.Pill(ProfileWords.Held, "SXSunTintBrush", "SXSunInkBrush"); pill.HorizontalAlignment = HorizontalAlignment.Center; pill.VerticalAlignment = VerticalAlignment.Bottom;
            _stage.Children.Add(pill);
        }
    }

    /// <summary>
    /// Rebuilds the name, the join line or its placeholder, and the row of links under the hero.
    /// </summary>
    void DrawWords()
    {
        _heroWords.Children.Clear();
        // Guests see the guest word. Members see the fixed demo name in demo mode, else the
        // identity's name, else the account user's name, else the no-name word; empty names are
        // skipped.
        string? raw = Member ? ProfileLink.Demo ? "Arjun" : Me?.Name is { Length: > 0 } own ? own : _account.User?.Name is { Length: > 0 } held ? held : ProfileWords.NoName : ProfileWords.Guest;
        var name = T.Fredoka(raw, 32, "SXTextBrush");
        name.TextWrapping = Microsoft.UI.Xaml.TextWrapping.Wrap; name.MaxLines = 2;
        name.TextAlignment = TextAlignment.Center; name.HorizontalAlignment = HorizontalAlignment.Center;
        AutomationProperties.SetHeadingLevel(name, AutomationHeadingLevel.Level2);
        _heroWords.Children.Add(name);
        // The join date shows only once the identity carries a creation time.
        if (Member && Me?.CreatedAt is { } since)
        {
            var joined = T.Nunito(ProfileWords.Since(since), 14, FontWeights.ExtraBold, "SXText3Brush");
            joined.HorizontalAlignment = HorizontalAlignment.Center;
            _heroWords.Children.Add(joined);
        }
        else if (Member && _me is Known<AccountIdentity>.Loading)
            // A placeholder band until the join date lands, so the rows below don't jump.
            _heroWords.Children.Add(new Border { Width = 150, Height = 12, CornerRadius = new(6),
                Background = SettingsKit.B("SXLineSoftBrush"), Margin = new(0, 4, 0, 4), HorizontalAlignment = HorizontalAlignment.Center });
        // Members get the links to what others see and to adding a photo; guests get the sign-in hint.
        var links = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4,
            HorizontalAlignment = HorizontalAlignment.Center, Margin = new(0, 10, 0, 0) };
        // Members get the what-others-see link, plus an add-photo link when there is no usable
        // photo. The add-photo link needs demo mode or an identity that carries a PhotoShown
        // value.
        if (Member)
        {
            links.Children.Add(HeroLink("\uE890", ProfileWords.SeenTitle, OpenSeen));
            if (PhotoUri() is null && (ProfileLink.Demo || Me?.PhotoShown is not null))
                links.Children.Add(HeroLink("\uE722", ProfileWords.AddPhoto, OpenEdit));
        }
        else links.Children.Add(T.Nunito(ProfileWords.SignInHelp, 13, FontWeights.ExtraBold, "SXText3Brush"));
        _heroWords.Children.Add(links);
    }

    /// <summary>A small link under the name: a glyph and a caption, washed on hover.</summary>
    static Button HeroLink(string glyph, string text, Action action)
    {
        var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Padding = new(10, 0, 10, 0), Height = 28 };
        var icon = SettingsKit.Glyph(glyph, 13, SettingsKit.B("SXBrandInkBrush")); icon.VerticalAlignment = VerticalAlignment.Center;
        content.Children.Add(icon);
        var label = T.Nunito(text, 13, FontWeights.Black, "SXBrandInkBrush"); label.VerticalAlignment = VerticalAlignment.Center;
        content.Children.Add(label);
        var face = new Border { CornerRadius = new(14), Background = Theme.Clear, Child = content };
        var door = SlipKit.Pressable(face, action, text);
        // Hovering tints the face with the brand colour at 0.10 strength, and leaving clears it.
        door.PointerEntered += (_, _) => face.Background = Theme.Wash(door, "SXBrand", 0.10);
        door.PointerExited += (_, _) => face.Background = Theme.Clear;
        return door;
    }

    /// <summary>The stats card: today's streak, the best streak, badges earned and people,
    /// laid out in one or more rows depending on the width.</summary>
    FrameworkElement Strip((IReadOnlyList<StreakSpan> Spans, IReadOnlyList<int> Shelf, int? Best)? history, BadgeShelf? shelf)
    {
        int? day = Day;
        // The shelf is Ready when there is history, Unavailable when the garden read failed or the
        // viewer is not a member, and Loading otherwise.
        var hist = history is { } h ? (Known<IReadOnlyList<int>>)new Known<IReadOnlyList<int>>.Ready(h.Shelf)
            : _gardenFailed || !Member ? new Known<IReadOnlyList<int>>.Unavailable() : new Known<IReadOnlyList<int>>.Loading();
        // The best streak is Unavailable for non-members, Loading until the refresh completes,
        // then the account's best days; demo mode uses 46.
        var longest = !Member ? (Known<int>)new Known<int>.Unavailable() : !_longestRead ? new Known<int>.Loading() : new Known<int>.Ready(_account.BestDays);
        var best = ProfileLogic.Best(day, hist, ProfileLink.Demo ? new Known<int>.Ready(46) : longest);

        // Cells picks the cells from the day, the best value, and whether badges and people exist;
        // Rows groups them by the compact flag.
        var rows = ProfileLayout.Rows(ProfileLayout.Cells(day, best, shelf is not null, _people is not null)
            .Select(cell => cell switch
            {
                ProfileCell.NewSpark => Stat(Shape("M8,0.8 C8.6,3.6 12.8,5.8 12.8,10 C12.8,13 10.6,15.2 8,15.2 C5.4,15.2 3.2,13 3.2,10.2 C3.2,8.2 4.2,6.9 5.3,5.9 C5.3,7.6 6,8.7 7.1,9 C6.4,6.2 7.1,3.1 8,0.8 Z", "SXSunInkBrush"), "SXSunTintBrush", "0",
                    null, ProfileWords.NewSpark, "SXSunInkBrush"),
                ProfileCell.Day => Stat(Shape("M8,0.8 C8.6,3.6 12.8,5.8 12.8,10 C12.8,13 10.6,15.2 8,15.2 C5.4,15.2 3.2,13 3.2,10.2 C3.2,8.2 4.2,6.9 5.3,5.9 C5.3,7.6 6,8.7 7.1,9 C6.4,6.2 7.1,3.1 8,0.8 Z", "SXLeafInkBrush"), "SXLeafTintBrush", Count(day ?? 0),
                    null, ProfileWords.DayStreak, "SXText3Brush"),
                ProfileCell.Best => Stat(Shape(Trophy, "SXSunInkBrush"), "SXSunTintBrush",
                    best is Known<int>.Ready v ? Count(v.Value) : null, null, ProfileWords.BestStreak, "SXText3Brush"),
                ProfileCell.Badges => Stat(Shape(Rosette, "SXBrandInkBrush"), "SXBrandTintBrush",
                    Count(shelf!.Earned), shelf.Total is { } total ? "/ " + Count(total) : null, ProfileWords.BadgesEarned, "SXText3Brush", null, (OpenBadges, ProfileWords.SeeAll)),
                _ => People(_people!),
            }).ToList(), _compact);
        // One hairline between the rows; a thin divider between the cells of a row.
        var content = new StackPanel();
        // Rows after the first get a 1-pixel hairline above them, inset 20 on each side.
        for (int r = 0; r < rows.Count; r++)
        {
            if (r > 0) content.Children.Add(new Border { Height = 1, Background = SettingsKit.B("SXLineSoftBrush"), Margin = new(20, 0, 20, 0) });
            var row = new Grid { MinHeight = 94 };
            for (int i = 0; i < rows[r].Count; i++)
            {
                // Every cell after the first gets a 1-pixel column with a 52-high divider first.
                // Three cells give star, 1, star, 1, star, and each cell takes the last column
                // added.
                if (i > 0)
                {
                    row.ColumnDefinitions.Add(new() { Width = new GridLength(1) });
                    var line = new Border { Width = 1, Height = 52, Background = SettingsKit.B("SXLineSoftBrush"), VerticalAlignment = VerticalAlignment.Center };
                    Grid.SetColumn(line, row.ColumnDefinitions.Count - 1); row.Children.Add(line);
                }
                row.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
                var cell = rows[r][i];
                Grid.SetColumn(cell, row.ColumnDefinitions.Count - 1); row.Children.Add(cell);
            }
            content.Children.Add(row);
        }
        return new Border
        {
            Background = SettingsKit.B("SXSurfaceBrush"), BorderBrush = SettingsKit.B("SXLineSoftBrush"),
            BorderThickness = new(1), CornerRadius = new(20), Child = content,
        };
    }

    /// <summary>A count in the current culture's digit grouping.</summary>
    static string Count(int n) => n.ToString("N0", CultureInfo.CurrentCulture);

    /// <summary>The people cell: the follower count, a line naming how many you follow, a pill
    /// for new followers, and a door to the people screen.</summary>
    FrameworkElement People(ProfilePeople people)
    {
        // The figure stays blank until the follower count is Ready.
        string? fans = people.Followers is Known<int>.Ready f ? Count(f.Value) : null;
        // The following line needs both counts Ready; otherwise the cell falls back to the generic
        // people caption.
        string line = people.Followers is Known<int>.Ready && people.Following is Known<int>.Ready fg
            ? ProfileWords.FollowersLine(fg.Value) : ProfileWords.YourPeople;
        // The new-followers pill shows only for a positive count. The cell opens the people screen
        // through the current host and does nothing when there is none.
        return Stat(SettingsKit.Glyph("\uE716", 19, SettingsKit.B("SXSkyInkBrush"), true), "SXSkyTintBrush", fans,
            null, line, "SXText3Brush", people.New > 0 ? ProfileWords.NewCount(people.New) : null,
            (() => PeopleHost.Current?.OpenPeople(false), ProfileWords.YourPeople));
    }

    /// <summary>One cell of the stats card: its mark in a small tinted square, the figure above
    /// its caption, an optional pill, and, when it opens something, a chevron and a hover wash.</summary>
    static FrameworkElement Stat(FrameworkElement mark, string tint, string? value,
        string? extra, string line, string lineInk = "SXText3Brush", string? pill = null,
        (Action Open, string Help)? open = null)
    {
        // A 42-pixel tinted square holds the mark beside the text.
        var plate = new Border { Width = 42, Height = 42, CornerRadius = new(12), Background = SettingsKit.B(tint), Child = mark, VerticalAlignment = VerticalAlignment.Center };
        var figure = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        // A single space stands in for a missing value, so the figure line keeps its height and
        // the cell doesn't jump when the value lands.
        figure.Children.Add(T.Fredoka(value ?? " ", 27, "SXTextBrush"));
        // The extra text shows only alongside a value, so a blank figure never shows a bare total.
        if (extra is not null && value is not null)
        {
            // The total sits smaller, bottoming under the count.
            var grand = T.Fredoka(extra, 16, "SXText3Brush");
            grand.VerticalAlignment = VerticalAlignment.Bottom; grand.Margin = new(0, 0, 0, 5);
            figure.Children.Add(grand);
        }
        if (pill is not null)
        {
            var tag = new Border
            {
                Background = SettingsKit.B("SXBrandTintBrush"), CornerRadius = new(10),
                Height = 20, Padding = new(8, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center,
                Margin = new(4, 0, 0, 0), Child = new TextBlock
                {
                    Text = pill, FontSize = 11.5, FontFamily = (FontFamily)Application.Current.Resources["SXTextBlackFont"],
                    FontWeight = FontWeights.Black, Foreground = SettingsKit.B("SXBrandInkBrush"),
                    VerticalAlignment = VerticalAlignment.Center,
                },
            };
            figure.Children.Add(tag);
        }
        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(figure);
        var caption = T.Nunito(line, 13, FontWeights.ExtraBold, lineInk, true);
        caption.MaxLines = 2;
        text.Children.Add(caption);
        var content = new Grid { ColumnSpacing = 12, Padding = new(20, 14, 16, 14), MinHeight = 94 };
        content.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        content.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        content.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        content.Children.Add(plate);
        Grid.SetColumn(text, 1); content.Children.Add(text);
        // The spoken name joins the figure (value and extra), the caption and the pill, skipping
        // nulls. Value 3, extra "/ 12" and caption L give "3 / 12 L".
        string name = string.Join(" ", new[] { value is null ? null : extra is null ? value : value + " " + extra, line, pill }.Where(s => s is not null));
        // Cells that open nothing are returned as a plain named grid, with no chevron or hover.
        if (open is not (var run, var help)) { AutomationProperties.SetName(content, name); return content; }
        var chevron = SettingsKit.Chevron(); chevron.VerticalAlignment = VerticalAlignment.Center; Grid.SetColumn(chevron, 2); content.Children.Add(chevron);
        // The hover wash is inset 6 pixels, so the tint sits inside the card's edges rather than
        // at its rim.
        var wash = new Border { CornerRadius = new(14), Margin = new(6), Background = Theme.Clear };
        var face = new Grid { Background = Theme.Clear }; face.Children.Add(wash); face.Children.Add(content);
        var go = new Button { Style = (Style)Application.Current.Resources["SXPlainButton"], Content = face,
            HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch, VerticalContentAlignment = VerticalAlignment.Stretch };
        AutomationProperties.SetName(go, name); ToolTipService.SetToolTip(go, help);
        // Clicking runs the open action; hovering tints the wash with the text colour at 0.04
        // strength.
        go.Click += (_, _) => run();
        go.PointerEntered += (_, _) => wash.Background = Theme.Wash(go, "SXText", 0.04);
        go.PointerExited += (_, _) => wash.Background = Theme.Clear;
        return go;
    }

    /// <summary>
    /// Parses the path data into a 19-pixel uniformly stretched mark in the given ink.
    /// </summary>
    static Microsoft.UI.Xaml.Shapes.Path Shape(string data, string ink) => new()
    { Data = Pieces.Geometry(data), Fill = SettingsKit.B(ink), Stretch = Stretch.Uniform, Width = 19, Height = 19 };

    /// <summary>
    /// A titled section: a heading with an optional right-aligned link above a card that fills the
    /// rest of the height.
    /// </summary>
    static FrameworkElement Section(string title, FrameworkElement card, (string Word, Action Open)? link = null)
    {
        var head = new Grid { Margin = new(0, 0, 0, 12), MinHeight = 20 };
        var label = SettingsKit.Head(title); label.VerticalAlignment = VerticalAlignment.Center; head.Children.Add(label);
        if (link is (var word, var open))
        {
            var linkButton = SlipKit.Pressable(T.Nunito(word, 14, FontWeights.ExtraBold, "SXBrandInkBrush"), open, word); linkButton.HorizontalAlignment = HorizontalAlignment.Right;
            head.Children.Add(linkButton);
        }
        var pair = new Grid();
        pair.RowDefinitions.Add(new() { Height = GridLength.Auto });
        pair.RowDefinitions.Add(new() { Height = new GridLength(1, GridUnitType.Star) });
        pair.Children.Add(head);
        // The card stretches to fill its star row, so cards placed side by side can share the row
        // height.
        card.VerticalAlignment = VerticalAlignment.Stretch; Grid.SetRow(card, 1);
        pair.Children.Add(card);
        return pair;
    }

    /// <summary>Side-by-side columns when the room allows, one stacked panel when it cannot.</summary>
    FrameworkElement Pair(IReadOnlyList<FrameworkElement> blocks)
    {
        // Compact widths and a lone block stack with 28 spacing; otherwise each block gets an
        // equal star column.
        if (_compact || blocks.Count is 1)
        {
            var stack = new StackPanel { Spacing = 28 };
            foreach (var b in blocks) stack.Children.Add(b);
            return stack;
        }
        var wide = new Grid { ColumnSpacing = 20 };
        for (int i = 0; i < blocks.Count; i++)
        {
            wide.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
            Grid.SetColumn(blocks[i], i); wide.Children.Add(blocks[i]);
        }
        return wide;
    }

    /// <summary>The calendar card: day cells shaded by how much of each day was covered, today
    /// ringed, month captions above, weekday letters down a side strip that stays still while the
    /// span scrolls, and a Less…More legend.</summary>
    static FrameworkElement Calendar(IReadOnlyList<StreakSpan> spans)
    {
        // The week starts on the current culture's first day, which also orders the weekday
        // letters.
        var culture = CultureInfo.CurrentCulture;
        var firstDay = culture.DateTimeFormat.FirstDayOfWeek;
        // CalendarLogic lays the spans out as week columns of seven days in local time, along with
        // month starts, the focus column and the span's range.
        var grid = CalendarLogic.Grid(spans, DateTimeOffset.Now, TimeZoneInfo.Local, firstDay);
        var today = SettingsKit.Dynamic(0x5957BC, 0xC8BBFF);

        var canvas = new Canvas();                                  // the whole span, never bent to fit
        var weekdays = new Canvas { Width = 22 };
        var scroll = new ScrollViewer
        {
            Content = canvas, HorizontalScrollMode = ScrollMode.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden,
            VerticalScrollMode = ScrollMode.Disabled, VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
        };
        // The cell size of the last drawing; Draw returns early while the size is unchanged.
        double drawn = 0;
        void Draw(double width)
        {
            // The cell size comes from the available width and the number of columns.
            double cell = ProfileLayout.CalendarCell(width, grid.Columns.Count);
            if (cell == drawn) return;                              // one geometry per cell size
            drawn = cell;
            // A 3-pixel gap between cells. With cell 12, pitch is 15, so 26 columns give width 390
            // and height 18 + 105 − 3 = 120.
            double pitch = cell + 3;
            canvas.Children.Clear();
            canvas.Width = grid.Columns.Count * pitch;
            canvas.Height = 18 + 7 * pitch - 3;                     // a caption row above the seven day rows
            // Months starting in the last two columns get no caption.
            foreach (var (column, first) in grid.Months.Where(m => m.Column < grid.Columns.Count - 2))
            {
                var caption = T.Nunito(first.ToString("MMM", culture), 11, FontWeights.ExtraBold, "SXText3Brush");
                Canvas.SetLeft(caption, column * pitch);
                canvas.Children.Add(caption);
            }
            for (int c = 0; c < grid.Columns.Count; c++)
            for (int r = 0; r < 7; r++)
            {
                var d = grid.Columns[c][r];
                // Null entries have no day and are left empty.
                if (d is null) continue;
                Border box;
                if (!d.Today)
                {
                    box = new Border(); box.Width = cell; box.Height = cell;
                    box.CornerRadius = new(3); box.Background = Shade(d.Level);
                }
                else
                {
                    // Today: a ring in the today colour around the day's own shade.
                    box = new Border(); box.Width = cell; box.Height = cell;
                    // Today has a 2-pixel ring, with its own shade inset 1.5 inside it.
                    box.CornerRadius = new(2.5); box.BorderBrush = today; box.BorderThickness = new(2);
                    box.Child = new Border { CornerRadius = new(1.5), Background = Shade(d.Level), Margin = new(1.5) };
                }
                // The tooltip gives the local date and whether any part of the day was covered.
                ToolTipService.SetToolTip(box, d.Start.ToLocalTime().ToString("MMM d", culture) + ": " + (d.Covered > TimeSpan.Zero ? ProfileWords.DayOn : ProfileWords.DayOff));
                Canvas.SetLeft(box, c * pitch); Canvas.SetTop(box, 18 + r * pitch);
                canvas.Children.Add(box);
            }
            // The day letters down the strip's own side, so they stay still while the span scrolls.
            weekdays.Children.Clear();
            weekdays.Height = canvas.Height;
            var names = culture.DateTimeFormat.ShortestDayNames;
            // Only rows 0, 2, 4 and 6 get letters. With Monday first (1), row 0 uses name 1 and
            // row 2 uses name 3, wrapping through % 7.
            for (int r = 0; r < 7; r += 2)
            {
                // Every other row gets its letter, on the same pitch as the day cells.
                var letter = T.Nunito(names[((int)firstDay + r) % 7][..1], 10, FontWeights.ExtraBold, "SXText3Brush");
                // The letter's line height equals the cell, so each letter centres on its row.
                letter.Height = cell; letter.LineHeight = cell;
                Canvas.SetTop(letter, 18 + r * pitch); weekdays.Children.Add(letter);
            }
            // Scroll so the focused day is in view once layout has settled.
            scroll.DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, () =>
                scroll.ChangeView(Math.Max(0, (grid.Focus + 1) * pitch - scroll.ViewportWidth),
                    null, null, disableAnimation: true));
        }
        var body = new Grid();
        body.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        body.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        body.Children.Add(weekdays);
        Grid.SetColumn(scroll, 1); body.Children.Add(scroll);
        // Nothing is drawn until the body gets its first size, and every later resize redraws only
        // if the cell size changes.
        body.SizeChanged += (_, e) => Draw(e.NewSize.Width);

        var legend = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, VerticalAlignment = VerticalAlignment.Center };
        var less = SwatchLabel(ProfileWords.Less); less.Margin = new(0, 0, 2, 0); legend.Children.Add(less);
        // One swatch for each level from 0 to 4, drawn with the same shades as the cells.
        for (int level = 0; level <= 4; level++)
            legend.Children.Add(new Border { Width = 12, Height = 12, CornerRadius = new(3), Background = Shade(level), VerticalAlignment = VerticalAlignment.Center });
        var more = SwatchLabel(ProfileWords.More); more.Margin = new(2, 0, 0, 0); legend.Children.Add(more);
        legend.Children.Add(new Border
        {
            Width = 12, Height = 12, CornerRadius = new(3), BorderBrush = today, BorderThickness = new(2),
            Margin = new(16, 0, 2, 0), VerticalAlignment = VerticalAlignment.Center,
        });
        legend.Children.Add(SwatchLabel(ProfileWords.Today));
        // Part of the picture, not a second reading: the card carries one description for it.
        AutomationProperties.SetAccessibilityView(legend, Microsoft.UI.Xaml.Automation.Peers.AccessibilityView.Raw);

        // The card names its span once, over the swatches that belong to it.
        var header = new Grid { ColumnSpacing = 16 };
        header.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        var span = T.Nunito(ProfileWords.Span(grid.From, grid.To), 15, FontWeights.Black, "SXTextBrush");
        span.VerticalAlignment = VerticalAlignment.Center; header.Children.Add(span);
        Grid.SetColumn(legend, 1); header.Children.Add(legend);
        var stack = new StackPanel { Spacing = 14 };
        stack.Children.Add(header);
        stack.Children.Add(body);
        var card = new Border
        {
            Background = SettingsKit.B("SXSurfaceBrush"), BorderBrush = SettingsKit.B("SXLineSoftBrush"),
            BorderThickness = new(1), CornerRadius = new(20), Padding = new(22, 18, 22, 20), Child = stack,
        };
        // The card's spoken name carries the span and the streak day count in place of the cells.
        AutomationProperties.SetName(card, ProfileWords.Span(grid.From, grid.To) + ". " + ProfileWords.StreakDays(grid.StreakDays));
        return card;
    }

    /// <summary>
    /// A 13-point caption used beside the legend swatches.
    /// </summary>
    static TextBlock SwatchLabel(string text)
    {
        var label = T.Nunito(text, 13, FontWeights.ExtraBold, "SXText3Brush");
        label.VerticalAlignment = VerticalAlignment.Center;
        return label;
    }

    /// <summary>The calendar's five shades, from an empty day to a fully covered one.</summary>
    internal static Brush Shade(int level) => level switch
    {
        1 => SettingsKit.Dynamic(0xC4F28C, 0x3F6B0E),
        2 => SettingsKit.Dynamic(0x66CC74, 0x6A9E25),
        3 => ShopKit.Fixed(0x7DB82F, 1),
        4 => SettingsKit.Dynamic(0x6A9E25, 0xC4F28C),
        _ => SettingsKit.Dynamic(0xE8E6F0, 0x37363C),
    };

    /// <summary>The kept shelf: up to five flames at one baseline with their ages under them,
    /// the first crowned, and a line about what was kept; the whole card opens the garden.</summary>
    FrameworkElement Kept(KeptShelf shelf)
    {
        // Five columns are always made, so the flames keep the same width however many there are.
        var flames = new Grid { Height = 86 };
        var ages = new Grid();
        for (int i = 0; i < 5; i++)
        {
            flames.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
            ages.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
            // Columns beyond the shelf's count stay empty.
            if (i >= shelf.Shelf.Count) continue;
            int age = shelf.Shelf[i];
            // An age of 0 is drawn with the day-1 stage.
            var flame = TodayKit.Flame(EmberStages.ForDay(Math.Max(age, 1)), 48);
            flame.VerticalAlignment = VerticalAlignment.Bottom;
            flame.HorizontalAlignment = HorizontalAlignment.Center;
            flame.Margin = new(0, 0, 0, 2);
            AutomationProperties.SetName(flame, ProfileWords.ShelfFlame(age));
            Grid.SetColumn(flame, i); flames.Children.Add(flame);
            var ageRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 3, HorizontalAlignment = HorizontalAlignment.Center };
            // Only the first flame gets the crown, and its age is drawn in sun ink.
            if (i is 0)
                ageRow.Children.Add(LearnKit.Crown(11, SettingsKit.B("SXSunInkBrush"), true));
            ageRow.Children.Add(T.Fredoka(Count(age), 17, i is 0 ? "SXSunInkBrush" : "SXTextBrush"));
            var unit = T.Nunito(ProfileWords.Unit(age), 11, FontWeights.ExtraBold, "SXText2Brush");
            unit.HorizontalAlignment = HorizontalAlignment.Center;
            var pair = T.Stack(0, ageRow, unit);
            pair.HorizontalAlignment = HorizontalAlignment.Center;
            Grid.SetColumn(pair, i); ages.Children.Add(pair);
        }
        // The negative top margin tucks the ground strip under the flames' feet.
        var ground = new Border
        {
            Height = 8, CornerRadius = new(4), Margin = new(2, -6, 2, 6),
            Background = SettingsKit.Dynamic(0xE9DFC9, 0x37363C),
        };
        var line = T.Nunito(ProfileWords.Kept(shelf.Kept, shelf.Grown), 14, FontWeights.ExtraBold, "SXText2Brush", true);
        var voice = new Grid { Margin = new(0, 10, 0, 0), ColumnSpacing = 8 };
        voice.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        voice.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        voice.Children.Add(line);
        var chevron = SettingsKit.Chevron(); chevron.VerticalAlignment = VerticalAlignment.Center; Grid.SetColumn(chevron, 1); voice.Children.Add(chevron);
        var column = new Grid();
        // The star row on top pushes the flames down onto the ground strip, with the ages and
        // caption below in auto rows.
        column.RowDefinitions.Add(new() { Height = new GridLength(1, GridUnitType.Star) });
        column.RowDefinitions.Add(new() { Height = GridLength.Auto });
        column.RowDefinitions.Add(new() { Height = GridLength.Auto });
        column.RowDefinitions.Add(new() { Height = GridLength.Auto });
        flames.VerticalAlignment = VerticalAlignment.Bottom;
        column.Children.Add(flames);
        Grid.SetRow(ground, 1); column.Children.Add(ground);
        Grid.SetRow(ages, 2); column.Children.Add(ages);
        Grid.SetRow(voice, 3); column.Children.Add(voice);
        // The whole card is one button that opens the garden, named by its title and its caption.
        return Pressed(column, _doors.Garden, ProfileWords.Streaks + ". " + ProfileWords.Kept(shelf.Kept, shelf.Grown));
    }

    /// <summary>Up to five badge faces over the shelf's caption; the whole card opens the
    /// badges page.</summary>
    FrameworkElement BadgeCard(BadgeShelf shelf)
    {
        // Five equal columns of 62-pixel badge faces, bottom-aligned, filled from the shelf's
        // picks.
        var row = new Grid { ColumnSpacing = 4, VerticalAlignment = VerticalAlignment.Bottom };
        for (int i = 0; i < 5; i++)
        {
            row.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
            if (i >= shelf.Picks.Count) continue;
            var pick = shelf.Picks[i];
            var b = BadgeFace.Of(pick.Cell, 62, pick.Earned);
            b.VerticalAlignment = VerticalAlignment.Bottom;
            // With nothing earned the cells lean left, toward the words beside them.
            b.HorizontalAlignment = shelf.Earned == 0 ? HorizontalAlignment.Left : HorizontalAlignment.Center;
            Grid.SetColumn(b, i); row.Children.Add(b);
        }

        var copy = new Grid { Margin = new(0, 12, 0, 0), ColumnSpacing = 8 };
        copy.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        copy.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        // The caption wraps to at most two lines beside a chevron.
        var line = T.Nunito(BadgesLogic.Caption(shelf), 14, FontWeights.ExtraBold, "SXText2Brush", true);
        line.MaxLines = 2;
        copy.Children.Add(line);
        var chevron = SettingsKit.Chevron(); chevron.VerticalAlignment = VerticalAlignment.Center; Grid.SetColumn(chevron, 1); copy.Children.Add(chevron);

        var column = new Grid();
        column.RowDefinitions.Add(new() { Height = new GridLength(1, GridUnitType.Star) });
        column.RowDefinitions.Add(new() { Height = GridLength.Auto });
        column.Children.Add(row);
        Grid.SetRow(copy, 1); column.Children.Add(copy);
        // The whole card opens the badges page, named by its title and caption.
        return Pressed(column, OpenBadges, ProfileWords.BadgesOpen + ". " + BadgesLogic.Caption(shelf));
    }

    /// <summary>A whole card as one button; its rim darkens on hover.</summary>
    static Button Pressed(FrameworkElement content, Action open, string name)
    {
        // A bordered card face with 20-pixel corners that the button stretches to fill.
        var face = new Border
        {
            Background = SettingsKit.B("SXSurfaceBrush"), BorderBrush = SettingsKit.B("SXLineSoftBrush"),
            BorderThickness = new(1), CornerRadius = new(20), Padding = new(20, 16, 20, 16), Child = content,
        };
        var door = new Button
        {
            Style = (Style)Application.Current.Resources["SXPlainButton"], Content = face,
            HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch, VerticalContentAlignment = VerticalAlignment.Stretch,
        };
        AutomationProperties.SetName(door, name);
        door.Click += (_, _) => open();
        // Hovering swaps the border to the stronger line brush, and leaving restores the soft one.
        door.PointerEntered += (_, _) => face.BorderBrush = SettingsKit.B("SXLineBrush");
        door.PointerExited += (_, _) => face.BorderBrush = SettingsKit.B("SXLineSoftBrush");
        return door;
    }

    /// <summary>A portrait ringed by its stage's mint, with the stage's flame disc over its
    /// lower-right edge when there is one.</summary>
    internal static FrameworkElement Portrait(Uri photo, double size, EmberStage stage, ImageSource? source = null)
    {
        // The ring is 12 pixels wider than the picture, so 6 shows on each side, and the picture
        // carries a 3-pixel surface-coloured stroke.
        var pair = new Grid { Width = size + 12, Height = size + 12 };
        var mint = EmberStages.Palette(stage).Rim;
        pair.Children.Add(new Ellipse { Width = size + 12, Height = size + 12, Fill = ShopKit.Fixed(mint, 1) });
        // A given source is used as is; otherwise the photo is decoded at twice the drawn size.
        pair.Children.Add(new Ellipse
        {
            Width = size, Height = size,
            Fill = new ImageBrush { ImageSource = source ?? new BitmapImage(photo) { DecodePixelWidth = (int)(size * 2) }, Stretch = Stretch.UniformToFill },
            Stroke = SettingsKit.B("SXSurfaceBrush"), StrokeThickness = 3,
        });
        // The flame disc is 36% of the size (14.4 for a 40 portrait), pushed 4 pixels past the
        // corner; no disc is added when Disc returns none.
        if (EmberFace.Disc((int)stage, size * 0.36) is FrameworkElement flame)
        {
            flame.HorizontalAlignment = HorizontalAlignment.Right; flame.VerticalAlignment = VerticalAlignment.Bottom;
            pair.Children.Add(new Border
            {
                CornerRadius = new(size), Padding = new(3), Background = SettingsKit.B("SXSurfaceBrush"),
                Child = flame, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new(0, 0, -4, -4),
            });
        }
        AutomationProperties.SetName(pair, ProfileWords.YourPhoto);
        return pair;
    }

    /// <summary>
    /// Only one sheet is up at a time: any current sheet is removed first. Tab then cycles inside
    /// the new sheet, and the page below stops taking hits.
    /// </summary>
    void Show(FrameworkElement sheet)
    {
        CloseSheet();
        _sheet = sheet;
        sheet.TabFocusNavigation = KeyboardNavigationMode.Cycle;
        _layer.IsHitTestVisible = false;
        _layer.Covered = true;
        // The sheet is added last to the root, so it draws over the page layer.
        _root.Children.Add(sheet);
    }

    /// <summary>
    /// Safe to call with no sheet open; it always restores hit testing on the page.
    /// </summary>
    void CloseSheet()
    {
        if (_sheet is not null) _root.Children.Remove(_sheet);
        _sheet = null;
        _layer.IsHitTestVisible = true;
        _layer.Covered = false;
    }

    /// <summary>
    /// Does nothing for non-members. The name and email fall back from the identity to the account
    /// user to an empty string, and demo mode uses fixed values.
    /// </summary>
    public void OpenEdit()
    {
        if (!Member) return;
        var identity = Me;
        // The second-to-last callback closes the sheet, toasts any message it receives and reads
        // everything again; the last lets the sheet show toasts of its own.
        var edit = new EditProfile(_link, identity, ProfileLink.Demo ? "Arjun" : identity?.Name ?? _account.User?.Name ?? "",
            ProfileLink.Demo ? "arjun.m@example.com" : identity?.Email ?? _account.User?.Email ?? "", Stage,
            CloseSheet,
            words => { CloseSheet(); if (words is not null) Toast(words); _ = ReadAsync(); },
            Toast);
        Show(edit.Sheet);
    }

    /// <summary>The "what others see" sheet: how the member appears to others, a switch for
    /// showing the photo (or a door to add one), and a line on what is always shown.</summary>
    void OpenSeen()
    {
        // Builds the what-others-see sheet; does nothing for non-members.
        if (!Member) return;
        var identity = Me;
        var stack = new StackPanel { Spacing = 14, Padding = new(24) };
        var title = T.Fredoka(ProfileWords.SeenTitle, 22, "SXTextBrush");
        AutomationProperties.SetHeadingLevel(title, AutomationHeadingLevel.Level1);
        var pitch = T.Nunito(ProfileWords.SeenLine, 14, FontWeights.Bold, "SXText3Brush", true);
        stack.Children.Add(T.Stack(4, title, pitch));

        // The member's portrait when it is shown and not held, the flame otherwise.
        bool shown = identity?.PhotoShown ?? true;
        var photo = PhotoUri();
        // The portrait appears only with a usable photo that is shown and not held; otherwise the
        // preview shows the flame.
        FrameworkElement figure = photo is not null && shown && identity?.PhotoHeld is not true
            ? Portrait(photo, 40, Stage)
            : new EmberView(52, EmberMood.Calm, Stage, default, default, true, 1, true);
        figure.VerticalAlignment = VerticalAlignment.Center;
        var named = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        string name = ProfileLink.Demo ? "Arjun" : identity?.Name is { Length: > 0 } own ? own : _account.User?.Name is { Length: > 0 } signedAs ? signedAs : ProfileWords.NoName;
        named.Children.Add(T.Nunito(name, 16, FontWeights.Black, "SXTextBrush"));
        // The days line appears only when the day is known.
        if (Day is { } day) named.Children.Add(T.Nunito(ProfileWords.SeenDays(day), 13, FontWeights.Bold, "SXText3Brush"));
        var read = new Grid { ColumnSpacing = 12, Padding = new(14, 10, 14, 10) };
        read.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        read.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        read.Children.Add(figure);
        Grid.SetColumn(named, 1); read.Children.Add(named);
        stack.Children.Add(new Border
        {
            Background = SettingsKit.B("SXSurfaceBrush"), BorderBrush = SettingsKit.B("SXLineSoftBrush"),
            BorderThickness = new(1), CornerRadius = new(16), Child = read,
        });

        var switchRow = new StackPanel();
        if (photo is not null)
        {
            bool held = identity?.PhotoHeld is true;
            // A held photo's switch is disabled and dimmed to 0.45, and its line explains the
            // hold.
            var toggle = T.Switch(new Microsoft.UI.Xaml.Controls.ToggleSwitch { IsOn = shown, IsEnabled = !held, Opacity = held ? 0.45 : 1 });
            AutomationProperties.SetName(toggle, ProfileWords.SeenPhoto);
            var line = T.Nunito(held ? ProfileWords.SeenPhotoHeld : shown ? ProfileWords.SeenPhotoOn : ProfileWords.SeenPhotoOff, 13, FontWeights.Bold, "SXText3Brush", true);
            // Putting the switch back after a refusal fires Toggled again. The want == shown check
            // makes that second call return without calling the service.
            toggle.Toggled += async (_, _) =>
            {
                bool want = toggle.IsOn;
                if (want == shown) return;
                // A null reply means the change was accepted; any text is the refusal message
                // shown in a toast.
                string? refused = ProfileLink.Demo ? null : await _link.SetShownAsync(want);
                if (refused is null)
                {
                    shown = want;
                    line.Text = shown ? ProfileWords.SeenPhotoOn : ProfileWords.SeenPhotoOff;
                    // Reads again so the page picks up the new setting; demo mode only updates the
                    // sheet.
                    if (!ProfileLink.Demo) _ = ReadAsync();
                }
                else { toggle.IsOn = shown; Toast(refused); }
            };
            switchRow.Children.Add(SeenRow("\uE722", ProfileWords.SeenPhoto, line, toggle, divider: true));
        }
        else
        {
            // No photo yet: the row offers to add one rather than a switch with nothing to show.
            var addLink = SlipKit.Pressable(T.Nunito(ProfileWords.AddPhoto, 14, FontWeights.Black, "SXBrandInkBrush"), () => { CloseSheet(); OpenEdit(); }, ProfileWords.AddPhoto);
            switchRow.Children.Add(SeenRow("\uE722", ProfileWords.SeenPhoto, T.Nunito(ProfileWords.SeenPhotoOff, 13, FontWeights.Bold, "SXText3Brush", true), addLink, divider: true));
        }
        switchRow.Children.Add(SeenRow("\uE890", ProfileWords.SeenAlways,
            T.Nunito(ProfileWords.SeenAlwaysLine, 13, FontWeights.Bold, "SXText3Brush", true), null, divider: false));
        stack.Children.Add(switchRow);
        var done = ShopKit.Sx(ProfileWords.Done, ShopKit.Look.Primary, CloseSheet, false, true, null, true);
        done.HorizontalAlignment = HorizontalAlignment.Stretch;
        stack.Children.Add(done);
        // The stack is wrapped in a JourneySheet whose close action is CloseSheet.
        Show(new JourneySheet(stack, CloseSheet, 440, null,
            SettingsKit.B("SXPageBrush"), null, ProfileWords.SeenTitle, true, true, null));
    }

    /// <summary>One row of the sheet: a glyph, a title over its line, and an optional control at
    /// the end, with a hairline below when asked.</summary>
    static FrameworkElement SeenRow(string glyph, string title, TextBlock line, FrameworkElement? end, bool divider)
    {
        // Three columns: a 28-pixel glyph, the title over its line, and an optional control, with
        // a 1-pixel bottom border when divider is set.
        var row = new Grid { ColumnSpacing = 12, Padding = new(0, 12, 0, 12),
            BorderBrush = SettingsKit.B("SXLineSoftBrush"), BorderThickness = new(0, 0, 0, divider ? 1 : 0) };
        row.ColumnDefinitions.Add(new() { Width = new GridLength(28) });
        row.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        var icon = SettingsKit.Glyph(glyph, 18, SettingsKit.B("SXText2Brush")); icon.VerticalAlignment = VerticalAlignment.Center;
        row.Children.Add(icon);
        var copy = T.Stack(2, T.Nunito(title, 16, FontWeights.Black, "SXTextBrush"), line); copy.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(copy, 1); row.Children.Add(copy);
        if (end is not null)
        {
            end.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(end, 2); row.Children.Add(end);
        }
        return row;
    }

    /// <summary>
    /// A clipboard failure is swallowed, and the toast shows only after the copy succeeds.
    /// </summary>
    void Copy(string link, string done)
    {
        var package = new DataPackage();
        package.SetText(link);
        try { Clipboard.SetContent(package); Toast(done); }
        catch (Exception) { }
    }

    /// <summary>A short confirmation at the bottom of the page that leaves after three seconds.</summary>
    async void Toast(string text)
    {
        // A new toast replaces any toast still showing.
        if (_toast is not null) _root.Children.Remove(_toast);
        var toast = ShopKit.Toast(text);
        toast.HorizontalAlignment = HorizontalAlignment.Center;
        toast.VerticalAlignment = VerticalAlignment.Bottom;
        toast.Margin = new(0, 0, 0, 28);
        // Polite live setting, so screen readers announce the text without interrupting.
        AutomationProperties.SetLiveSetting(toast, AutomationLiveSetting.Polite);
        _toast = toast;
        _root.Children.Add(toast);
        await Task.Delay(TimeSpan.FromSeconds(3));
        // A newer toast may have replaced this one during the wait. Only the current toast removes
        // itself: if A is followed by B, A's timer finds _toast is B and leaves it.
        if (_toast != toast) return;
        _root.Children.Remove(toast);
        _toast = null;
    }

    /// <summary>
    /// Runs the redraw and the fresh read on the page's dispatcher queue, whatever thread raised
    /// Changed.
    /// </summary>
    void Bump() => DispatcherQueue.TryEnqueue(() => { Draw(); _ = ReadAsync(); });
}
