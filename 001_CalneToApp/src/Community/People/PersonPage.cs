/*
 * Shows another member's profile and keeps it in step with what its store and the social service
 * report. The constructor builds a fixed frame and starts a load. Each change event then runs
 * Draw, which rebuilds the header menu, the creature-and-photo stage and everything below the
 * stage from the store's facts and relation state. Buttons send follow, unfollow and unblock
 * requests through Change, or open confirmation and report sheets. A guest who taps follow is sent
 * to sign in, and SignedIn finishes that follow once the account reports a signed-in user.
 */
using System.Globalization;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;

using CalneTo.App.Journey;
using CalneTo.App.Shell;
using CalneTo.App.Shop;
using CalneTo.Core.Community.People;
using CalneTo.Core.Journey;
using static CalneTo.App.Shell.Kit;
using Windows.ApplicationModel.DataTransfer;
using static CalneTo.Core.Community.People.PersonLogic;
using Lang = CalneTo.Core.Languages.Lang;

namespace CalneTo.App.Community.People;

/// <summary>
/// Another person’s full profile: their Ember beside their photo, their name, their
/// streaks and whether you follow each other, with a menu to share the profile, report
/// the photo or block them. A profile that’s gone shows as unavailable.
/// </summary>
internal sealed partial class PersonPage : PeoplePageBase
{
    /// <summary>
    /// Used as the max width of the content column and passed again to PeopleKit.Column for the
    /// page layout.
    /// </summary>
    public const double ColumnWidth = 760;

    readonly PersonStore store;
    /// <summary>
    /// Starts at size 170, which matches the layout Place uses when no photo is shown, so the first
    /// draw doesn't jump.
    /// </summary>
    readonly EmberView ember = new(170, EmberMood.Neutral, EmberStage.Spark, default, EmberWear.None, true, 1, false);
    /// <summary>
    /// Place positions the photo and the creature on this 300 by 214 canvas. Its height matches the
    /// stage Grid built in Frame.
    /// </summary>
    readonly Canvas pair = new() { Width = 300, Height = 214, HorizontalAlignment = HorizontalAlignment.Center };
    /// <summary>
    /// Stays collapsed until the photo's bitmap has opened. DrawStage and Place read this
    /// visibility to decide between the side-by-side layout and the centred one.
    /// </summary>
    readonly Grid photo = new() { Width = 142, Height = 142, Visibility = Visibility.Collapsed };
    readonly string name;
    readonly StackPanel column = new() { MaxWidth = ColumnWidth };

    /// <summary>
    /// The URL the photo was last built from, or null if none was. DrawStage compares against it so
    /// redraws don't rebuild or reload the same image.
    /// </summary>
    string photoShown;
    /// <summary>
    /// Set when a guest taps follow, and cleared by SignedIn when it finishes that follow.
    /// </summary>
    bool followAfterSignIn;
    /// <summary>
    /// Assigned in Frame. DrawHead returns early while this is still null.
    /// </summary>
    Grid head;

    public PersonPage(PeopleHost host, string userId, string name) : base(host)
    {
        this.name = name;
        store = new(userId, host.Social);
        pair.Children.Add(photo);
        pair.Children.Add(ember);
        SetBody(Frame());
        // Detaching on unload stops store, social and account events from redrawing a page that is
        // off screen.
        Unloaded += (_, _) =>
        {
            store.Changed -= Draw;
            host.Social.Changed -= Draw;
            host.Account.Changed -= SignedIn;
        };
        // Each handler is removed before it is added, so a page that is loaded more than once
        // keeps exactly one subscription per event. The Draw call then picks up any changes missed
        // while the page was unloaded.
        Loaded += (_, _) =>
        {
            store.Changed -= Draw;
            store.Changed += Draw;
            host.Social.Changed -= Draw;
            host.Social.Changed += Draw;
            host.Account.Changed -= SignedIn;
            host.Account.Changed += SignedIn;
            Draw();
        };
        // Draws placeholders at once. The load is fire-and-forget, and its result arrives through
        // store.Changed.
        Draw();
        _ = store.LoadAsync();
    }

    UIElement Frame()
    {
        // The header is kept in head so DrawHead can add the overflow menu to it later.
        Grid top = PeopleKit.Head(Host.Back, "", null);
        head = top;
        Grid glow = new();
        glow.Children.Add(Glow());
        Grid stage = new() { Height = 214, Margin = new(0, 4, 0, 0) };
        stage.Children.Add(pair);
        glow.Children.Add(stage);
        // The glow and stage always sit at index 0 of column. Draw clears only the children after
        // it.
        column.Children.Add(glow);
        return PeopleKit.Column(top, column, ColumnWidth);
    }

    /// <summary>
    /// A radial tint that fades from partly opaque (alpha 38 in dark theme, 51 in light) to fully
    /// transparent at its edge. The negative top margin lifts it above the stage. It ignores hit
    /// tests, so clicks reach what lies beneath it.
    /// </summary>
    static Microsoft.UI.Xaml.Controls.Border Glow() => new()
    {
        Width = 560,
        Height = 300,
        Margin = new(0, -40, 0, 0),
        HorizontalAlignment = HorizontalAlignment.Center,
        IsHitTestVisible = false,
        Background = new RadialGradientBrush
        {
            GradientStops =
            {
                new() { Color = Microsoft.UI.ColorHelper.FromArgb(PeopleKit.Dark ? (byte)38 : (byte)51, 160, 140, 243), Offset = 0 },
                new() { Color = Microsoft.UI.ColorHelper.FromArgb(0, 160, 140, 243), Offset = 1 },
            }
        },
    };

    /// <summary>
    /// Ignores account changes unless a guest tapped follow and is now signed in.
    /// </summary>
    void SignedIn()
    {
        if (!followAfterSignIn || !Host.Account.SignedIn) return;
        DispatcherQueue.TryEnqueue(async () =>
        {
            // The flag is cleared before the await, so another account change during the reload
            // can't queue a second follow.
            followAfterSignIn = false;
            // Reloads so the facts and relation describe the newly signed-in viewer.
            await store.LoadAsync();
            // Follows only when the viewer is no longer a guest and doesn't already follow or
            // block this person.
            if (store.Follows && store.Facts is { ViewerGuest: false } facts && store.Relation.Item2 is { YouFollow: false, YouBlocked: false })
                Change(SocialChange.Follow);
        });
    }

    void Draw()
    {
        PersonFacts facts = store.Facts;
        Person p = facts?.Person;
        bool gone = facts?.Gone ?? false;
        // A failed load counts as failed only when the profile isn't also gone, so gone takes
        // priority.
        bool failed = facts is { PersonState: Known.Unavailable, Gone: false };
        DrawHead(facts);
        DrawStage(p, gone, failed);
        while (column.Children.Count > 1) column.Children.RemoveAt(1);
        // The states are checked in this order: gone, then not yet loaded, then failed or missing
        // person, then the full profile.
        if (gone)
        {
            DrawName(Lang.T("This profile isn’t available"), Lang.T("Go back to keep reading the room."));
            return;
        }
        if (facts is null || facts.PersonState == Known.Loading)
        {
            // Not loaded yet: placeholders that keep their height until the profile is there.
            column.Children.Add(Bar(180, 22, new(0, 22, 0, 8)));
            column.Children.Add(Bar(150, 12, new(0, 4, 0, 4)));
            // Held to 300–340 wide by Narrow, like the real follow button.
            if (Follows) column.Children.Add(Narrow(PeopleKit.FollowSkeleton(false), 14));
            return;
        }
        if (failed || p is null)
        {
            // The retry reloads through the store. Its Changed event then redraws the page.
            column.Children.Add(PeopleKit.Problem(Lang.T("Couldn’t load this profile"), Lang.T("Check your connection and try again."), Lang.T("Try again"), () => store.LoadAsync()));
            return;
        }
        // The joined line is shown only when the person has a SinceMs value.
        DrawName(p.Name, p.SinceMs is { } since ? Since(since, TimeZoneInfo.Local) : null);
        if (facts.IsYou)
        {
            TextBlock you = Nunito(Lang.T("This is how others see you."), 13, Microsoft.UI.Text.FontWeights.ExtraBold, "SXBrandInkBrush");
            you.HorizontalAlignment = HorizontalAlignment.Center;
            you.Margin = new(0, 10, 0, 0);
            column.Children.Add(you);
        }
        // Follow comes first, with whether you’re friends.
        RelationBlock(p.Name);
        // Hidden while signed out, never shown as a blank 0 day / 0 badges.
        if (p.Streak is { } streak)
        {
            // A missing day counts as 0 for the disc's stage. A zero streak gets sun colours and
            // every other streak gets leaf colours.
            Border tile = PeopleKit.StatTile(EmberFace.Disc((int)EmberStages.ForDay(streak.Day ?? 0), 34), streak.Day == 0 ? "SXSunTintBrush" : "SXLeafTintBrush");
            // Only an explicit 0 takes the "New spark today" branch. A null day falls to the other
            // branch and shows "0" with "day streak". Counts use invariant grouping, so 1234 shows
            // as "1,234".
            Grid days = streak.Day == 0
                ? PeopleKit.Stat(tile, "0", Lang.T("New spark today"), null, "SXSunInkBrush")
                : PeopleKit.Stat(tile, (streak.Day ?? 0).ToString("N0", CultureInfo.InvariantCulture), Lang.T("day streak"), null, null);
            Grid best = PeopleKit.Stat(PeopleKit.StatTile(PeopleKit.Glyph("\uE734", 19, PeopleKit.B("SXSunInkBrush")), "SXSunTintBrush"),
                             streak.Best.ToString("N0", CultureInfo.InvariantCulture), Lang.T("best streak"), null, null);
            Border strip = PeopleKit.Strip(days, best);
            strip.Margin = new(0, 24, 0, 0);
            column.Children.Add(strip);
        }
        else if (facts.ViewerGuest)
        {
            Grid nest = new() { ColumnSpacing = 16, Padding = new(20, 16, 20, 16) };
            nest.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
            nest.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
            TextBlock line = Nunito(Lang.T("Their streak shows once you sign in."), 15, Microsoft.UI.Text.FontWeights.ExtraBold, "SXText2Brush", true);
            line.VerticalAlignment = VerticalAlignment.Center;
            nest.Children.Add(line);
            // Host.SignIn is called directly here, so unlike the follow button in RelationBlock
            // this does not queue a follow after sign-in.
            Button signIn = ShopKit.Sx(Lang.T("Sign in"), ShopKit.Look.Secondary, Host.SignIn, true);
            Microsoft.UI.Xaml.Controls.Grid.SetColumn(signIn, 1);
            nest.Children.Add(signIn);
            column.Children.Add(new Microsoft.UI.Xaml.Controls.Border
            {
                Child = nest,
                Background = PeopleKit.B("SXSurfaceBrush"),
                BorderBrush = PeopleKit.B("SXLineSoftBrush"),
                BorderThickness = new(1),
                CornerRadius = new(20),
                Margin = new(0, 24, 0, 0),
            });
        }
        StackPanel note = new() { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Center, Margin = new(12, 24, 12, 0) };
        note.Children.Add(PeopleKit.Glyph("\uEA18", 13, PeopleKit.B("SXText3Brush")));
        TextBlock noteLine = Nunito(Lang.T("Every profile shows an Ember, a streak and badges. Never what Ember blocked, or when."), 13, Microsoft.UI.Text.FontWeights.Bold, "SXText3Brush", true);
        noteLine.TextAlignment = TextAlignment.Center;
        note.Children.Add(noteLine);
        column.Children.Add(note);
    }

    /// <summary>
    /// When this is false, neither the follow skeleton nor the relation block is drawn.
    /// </summary>
    bool Follows => store.Follows;

    /// <summary>
    /// A grey pill used as a loading placeholder. A corner radius of half the height rounds the
    /// ends fully: height 22 gives radius 11.
    /// </summary>
    static Microsoft.UI.Xaml.Controls.Border Bar(double width, double height, Thickness margin) => new()
    {
        Width = width,
        Height = height,
        CornerRadius = new(height / 2),
        Background = PeopleKit.B("SXLineSoftBrush"),
        HorizontalAlignment = HorizontalAlignment.Center,
        Margin = margin
    };

    /// <summary>
    /// Clears any fixed width on the element (NaN means automatic) so it stretches inside a centred
    /// holder between 300 and 340 wide.
    /// </summary>
    static FrameworkElement Narrow(FrameworkElement e, double top)
    {
        e.MaxWidth = 340;
        e.Width = double.NaN;
        e.HorizontalAlignment = HorizontalAlignment.Stretch;
        return new Grid
        {
            MaxWidth = 340,
            Margin = new(0, top, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Center,
            MinWidth = 300,
            Children = { e }
        };
    }

    /// <summary>
    /// Also used for the unavailable message, where since carries the explanation line instead of a
    /// date.
    /// </summary>
    void DrawName(string name, string since)
    {
        TextBlock title = Fredoka(name, 32, "SXTextBrush");
        title.TextWrapping = TextWrapping.Wrap;
        // Long names wrap to at most two lines.
        title.MaxLines = 2;
        title.TextAlignment = TextAlignment.Center;
        title.HorizontalAlignment = HorizontalAlignment.Center;
        title.Margin = new(16, 14, 16, 0);
        // Marks the name as the page's top heading for screen readers.
        AutomationProperties.SetHeadingLevel(title, AutomationHeadingLevel.Level1);
        column.Children.Add(title);
        if (since is not null)
        {
            TextBlock line = Nunito(since, 14, Microsoft.UI.Text.FontWeights.ExtraBold, "SXText3Brush", true);
            line.HorizontalAlignment = HorizontalAlignment.Center;
            line.TextAlignment = TextAlignment.Center;
            line.Margin = new(0, 2, 0, 0);
            column.Children.Add(line);
        }
    }

    void DrawStage(Person person, bool gone, bool failed)
    {
        // Sleepy for a profile that’s gone, and oops if it couldn’t be loaded.
        ember.Mood = gone ? EmberMood.Sleepy : failed ? EmberMood.Oops : EmberMood.Neutral;
        // A missing streak or day counts as day 0.
        ember.Stage = EmberStages.ForDay(person?.Streak?.Day ?? 0);
        ember.Wear = (EmberWear)(person?.Wear ?? 0);
        // Nothing to pair with until the profile itself is there.
        ember.Pose = person is null || gone ? EmberPose.Idle : EmberPose.Breathe;
        // No photo for a profile that’s gone.
        string url = gone ? null : person?.Photo;
        // The image is rebuilt only when the URL changes, since Draw runs on every store and
        // social change.
        if (url != photoShown)
        {
            photoShown = url;
            photo.Children.Clear();
            // Strings that don't parse as absolute URIs are treated as no photo.
            if (url is not null && Uri.TryCreate(url, UriKind.Absolute, out Uri uri))
            {
                // Whether the photo loads decides if it stands beside the creature.
                photo.Children.Add(new Microsoft.UI.Xaml.Controls.Border
                {
                    CornerRadius = new(71),
                    BorderBrush = PeopleKit.B("SXBrandBrush"),
                    BorderThickness = new(3),
                });
                // Decodes at 256 pixels wide, twice the 128 pixel circle it is shown in. The 142
                // grid minus the 128 clip leaves a 7 pixel gap inside the ring.
                BitmapImage bitmap = new() { DecodePixelWidth = 256 };
                Microsoft.UI.Xaml.Controls.Border clip = new() { Width = 128, Height = 128, CornerRadius = new(64) };
                Microsoft.UI.Xaml.Controls.Image shown = new() { Stretch = Microsoft.UI.Xaml.Media.Stretch.UniformToFill };
                bitmap.ImageOpened += (_, _) =>
                {
                    photo.Visibility = Visibility.Visible;
                    Place(true);
                };
                bitmap.ImageFailed += (_, _) =>
                {
                    photo.Visibility = Visibility.Collapsed;
                    Place(false);
                };
                // The source is set after both handlers are attached, so neither outcome is
                // missed.
                bitmap.UriSource = uri;
                shown.Source = bitmap;
                clip.Child = shown;
                photo.Children.Add(clip);
            }
            else photo.Visibility = Visibility.Collapsed;
        }
        // Runs on every draw, so the layout always follows the photo's current visibility even
        // when the URL is unchanged.
        Place(photo.Visibility == Visibility.Visible);
    }

    /// <summary>
    /// Lays out the stage. With a photo the creature shrinks to 100 and sits to the right; without
    /// one it is 170 and centred. For example, together: groundY = 208 − 5 = 203, so the photo's
    /// top is 203 − 142 = 61 at left 79, and the creature's left is 230 − 50 = 180 with its top at
    /// 208 − 103.85 ≈ 104.2. Apart: the creature's left is 150 − 85 = 65 and its top is 208 − 176.5
    /// ≈ 31.5.
    /// </summary>
    void Place(bool together)
    {
        double size = together ? 100 : 170;
        ember.Width = size;
        ember.Height = size * 1.0384615384615385;
        // The creature's bottom edge always lands at 208, and the photo's bottom rises 5 percent
        // of the creature's size above that line.
        const double feetY = 208;
        double groundY = feetY - 0.05 * size;
        if (together)
        {
            Canvas.SetLeft(photo, 79);
            Canvas.SetTop(photo, groundY - 142);
            Canvas.SetLeft(ember, 230 - size / 2);
        }
        else Canvas.SetLeft(ember, 150 - size / 2);
        Canvas.SetTop(ember, feetY - size * 1.0384615384615385);
    }

    void RelationBlock(string name)
    {
        // Draws nothing when store.Follows is false or the facts aren't loaded.
        if (!Follows || store.Facts is not { } facts) return;
        StackPanel stack = new() { Spacing = 8, Margin = new(0, 12, 0, 0), HorizontalAlignment = HorizontalAlignment.Center, MinWidth = 300, MaxWidth = 340 };
        // A guest signs in first; the follow goes through once they have.
        if (facts.ViewerGuest)
        {
            // The button only sets the flag and opens sign-in. SignedIn sends the follow
            // afterwards.
            stack.Children.Add(PeopleKit.Follow(FollowState.Follow, false, () => { followAfterSignIn = true; Host.SignIn(); }, true));
            stack.Children.Add(Hint(Lang.T("You’ll sign in first.")));
            column.Children.Add(stack);
            return;
        }
        // While checking, the button keeps its height on a skeleton; a check that
        // failed offers retrying.
        (Known known, Relationship result) = store.Relation;
        switch (known)
        {
            case Known.Loading:
                stack.Children.Add(PeopleKit.FollowSkeleton(false));
                break;
            case Known.Unavailable:
                stack.Children.Add(Hint(Lang.T("Couldn’t check whether you follow each other.")));
                // Retries only the relation check, not the whole profile.
                Button retry = ShopKit.Sx(Lang.T("Try again"), ShopKit.Look.Ghost, () => store.RetryRelationAsync());
                retry.HorizontalAlignment = HorizontalAlignment.Center;
                stack.Children.Add(retry);
                break;
            case Known.Ready:
            {
                if (result is { YouBlocked: true })
                {
                    // A person the viewer has blocked: unblocking is the only button left.
                    StackPanel stamped = new() { Spacing = 10 };
                    stamped.Children.Add(Text(Lang.F("You blocked {0}. You don’t see their messages, and you can’t follow each other.", name), "SXLabel", "SXText2Brush"));
                    // Unblocking goes through the Ask confirmation before Change runs.
                    Button unblock = ShopKit.Sx(Lang.T("Unblock"), ShopKit.Look.Secondary, () => Ask(PersonAsk.Unblock, name, Change));
                    unblock.HorizontalAlignment = HorizontalAlignment.Left;
                    stamped.Children.Add(unblock);
                    Border card = Kit.Card(stamped, null, null);
                    card.Padding = new(14);
                    // Widened from 340 so the blocked card has room for its sentence.
                    stack.MaxWidth = 420;
                    stack.Children.Add(card);
                }
                else if (result is not null)
                {
                    // The chip is skipped for friends, because being friends already implies they
                    // follow you.
                    if (result.FollowsYou && !result.Friends) stack.Children.Add(PeopleKit.Chip(Lang.T("Follows you"), "\uE77B"));
                    // The button is disabled while the social service has a change pending for
                    // this person, so repeated taps can't send the same change twice.
                    bool busy = Host.Social.Busy.Contains(facts.Id);
                    stack.Children.Add(PeopleKit.Follow(State(result), false, () =>
                    {
                        // Unfollowing or removing a friend asks for confirmation first, while
                        // following is sent straight away.
                        if (result.YouFollow) Ask(result.Friends ? PersonAsk.UnfollowFriends : PersonAsk.Unfollow, name, Change);
                        else Change(SocialChange.Follow);
                    }, !busy));
                    // The hint uses only the first space-separated word of the name: "Sam Lee"
                    // becomes "Sam".
                    if (result.Friends) stack.Children.Add(Hint(Lang.T("You can mention each other in the community.")));
                    else if (result.YouFollow) stack.Children.Add(Hint(Lang.F("Once {0} follows you back, you’re friends and can mention each other.", name.Split(' ')[0])));
                }
                break;
            }
        }
        column.Children.Add(stack);
    }

    static TextBlock Hint(string words)
    {
        TextBlock line = Text(words, "SXCaption", "SXText3Brush");
        line.TextAlignment = TextAlignment.Center;
        line.HorizontalAlignment = HorizontalAlignment.Center;
        return line;
    }

    /// <summary>
    /// async void, so nothing awaits it. The result reaches the user only through Say.
    /// </summary>
    async void Change(SocialChange change)
    {
        if (store.Facts is not { } facts) return;
        // Falls back to the name given to the constructor when the person hasn't loaded.
        string name = facts.Person?.Name ?? this.name;
        // Read before the change is applied, so Done can word its message from the relationship as
        // it was before.
        bool wasFollowedBy = store.Relation.Item2?.FollowsYou ?? false;
        SocialRefusal? refusal = await Host.Social.ApplyAsync(change, facts.Id);
        Say(refusal is { } stopped ? Refusal(stopped) : Done(change, name, wasFollowedBy));
    }

    void DrawHead(PersonFacts facts)
    {
        // Does nothing until Frame has built the header.
        if (head is null) return;
        while (head.Children.Count > 2) head.Children.RemoveAt(2);
        // Children past the first two are removed before this point, so each redraw replaces the
        // earlier menu. A missing or gone person gets no menu at all.
        if (facts is not { Person: { } p, Gone: false }) return;
        MenuFlyout more = new();
        string share = PersonLogic.ShareText(p.Name, facts.Id);
        more.Items.Add(PeopleKit.MenuItem(Lang.T("Share profile"), "\uE72D", () =>
        {
            DataPackage package = new();
            package.SetText(share);
            // Copies the share text to the clipboard rather than opening a share dialog, which is
            // why the toast says the link was copied.
            Clipboard.SetContent(package);
            Say(Lang.T("Link copied"));
        }));
        // Someone else’s photo only, and only for a signed-in viewer.
        if (p.Photo is not null && !facts.IsYou && !facts.ViewerGuest)
            more.Items.Add(PeopleKit.MenuItem(Lang.T("Report photo"), "\uE7C1", OpenReport));
        // PersonLogic.MenuRows picks which follow and block rows appear, and the separator is
        // added only when there are any.
        IReadOnlyList<PersonAsk> rows = PersonLogic.MenuRows(Follows, facts.ViewerGuest, store.Relation.Item2);
        if (rows.Count > 0) more.Items.Add(new MenuFlyoutSeparator());
        foreach (PersonAsk ask in rows)
        {
            (string text, string icon, bool destructive) = ask switch
            {
                PersonAsk.Unfollow or PersonAsk.UnfollowFriends => (Lang.T("Unfollow"), "\uE8FA", false),
                PersonAsk.Remove => (Lang.T("Remove follower"), "\uE8F8", false),
                PersonAsk.Block => (Lang.F("Block {0}", p.Name), "\uE8F8", true),
                _ => (Lang.F("Unblock {0}", p.Name), "\uE8F8", false),
            };
            // Every row confirms through Ask before Change applies it.
            more.Items.Add(PeopleKit.MenuItem(text, icon, () => Ask(ask, p.Name, Change), destructive));
        }
        Button menu = PeopleKit.More(more);
        menu.Width = 40;
        menu.HorizontalAlignment = HorizontalAlignment.Right;
        Microsoft.UI.Xaml.Controls.Grid.SetColumn(menu, 1);
        head.Children.Add(menu);
    }

    /// <summary>
    /// Pairs a report reason with the label shown on its radio button.
    /// </summary>
    sealed record Reason(PhotoReportReason Value, string Text);

    void OpenReport()
    {
        if (store.Facts?.Person is not { } p) return;
        StackPanel body = new() { Spacing = 10, Padding = new(24) };
        body.Children.Add(Text(Lang.T("Report this photo"), "SXTitle", "SXTextBrush"));
        body.Children.Add(Text(Lang.F("{0} won’t know it was you. If three people report it, the photo goes back to Ember while we look.", p.Name), "SXBody", "SXText2Brush"));
        PhotoReportReason? picked = null;
        // Created with no action, so Report does nothing until a reason is picked.
        Button send = ShopKit.Sx(Lang.T("Report"), ShopKit.Look.Danger, null, true, false);
        RadioButtons reasons = new();
        foreach (Reason r in new Reason[]
        {
            new(PhotoReportReason.Sexual, Lang.T("Nudity or sexual")),
            new(PhotoReportReason.NotPerson, Lang.T("Not a person, or someone else")),
            new(PhotoReportReason.Hateful, Lang.T("Hateful or violent")),
            new(PhotoReportReason.Other, Lang.T("Something else")),
        })
            reasons.Items.Add(new RadioButton { Content = r.Text, Tag = r.Value });
        body.Children.Add(reasons);
        StackPanel buttons = new() { Orientation = Orientation.Horizontal, Spacing = 12, HorizontalAlignment = HorizontalAlignment.Right };
        buttons.Children.Add(ShopKit.Sx(Lang.T("Cancel"), ShopKit.Look.Quiet, CloseSheet));
        Grid holder = new();
        holder.Children.Add(send);
        buttons.Children.Add(holder);
        body.Children.Add(buttons);
        // Each selection replaces the button in holder with one wired to the picked reason, which
        // the closure reads when the button is clicked.
        reasons.SelectionChanged += (_, _) =>
        {
            picked = (reasons.SelectedItem as RadioButton)?.Tag as PhotoReportReason?;
            holder.Children.Clear();
            holder.Children.Add(ShopKit.Sx(Lang.T("Report"), ShopKit.Look.Danger, async () =>
            {
                if (picked is not { } reason) return;
                // The sheet closes before the report is sent, and the result is reported through
                // Say.
                CloseSheet();
                bool ok = await store.ReportAsync(reason);
                Say(ok ? Lang.T("Thanks. We’ll take a look.") : Lang.T("Couldn’t send that. Try again."));
            }));
        };
        ShowSheet(new JourneySheet(body, CloseSheet, 440, background: Theme.Get("SXSurfaceBrush"), name: Lang.T("Report this photo")));
    }
}
