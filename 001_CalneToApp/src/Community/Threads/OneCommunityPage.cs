/*
 * Shows one community by slug: a header with its icon, name, member count, intro and actions, then
 * a sort and language line, an optional top-of-the-week strip, and the paged thread feed. The page
 * reads everything from the shared hub's community list and two per-slug feed stores. Draw
 * rebuilds the whole body from their current state each time it runs. Loading starts when the page
 * is loaded. While the community list is not ready, the header falls back to a placeholder, a
 * retry banner or nothing.
 */
using System.Collections.Generic;
using System.Linq;

using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;

using CalneTo.App.Community.People;
using CalneTo.App.Shell;
using CalneTo.Core.Community.Threads;
using CalneTo.Core.Languages;

namespace CalneTo.App.Community.Threads;

/// <summary>One community open, its threads in cards below the intro.</summary>
internal sealed class OneCommunityPage : ThreadsPageBase
{
    private readonly string _slug;
    /// <summary>
    /// True while the language flyout is open, so the pop-up button is drawn in its open state.
    /// </summary>
    private bool _languages;

    public OneCommunityPage(ThreadsHost host, string slug) : base(host)
    {
        _slug = slug;
        // The community list reloads whenever it is not Ready, so a failed or idle list is fetched
        // again. The feed and the top-week store load only from Loading, so returning to a page that
        // already loaded does not refetch them.
        Loaded += (_, _) =>
        {
            if (Hub.Communities.Phase != ThreadsPhase.Ready)
            {
                Hub.Communities.LoadAsync();
            }

            if (List.Phase == ThreadsPhase.Loading)
            {
                List.LoadAsync();
            }

            if (Top.Phase == ThreadsPhase.Loading)
            {
                Top.LoadAsync();
            }
        };
    }

    private ThreadsFeedStore List => Hub.FeedOf(_slug);
    private ThreadsFeedStore Top => Hub.TopWeekOf(_slug);
    private ThreadTopic? Topic => Hub.Communities.Community(_slug);

    /// <summary>A window that loaded but no longer carries the topic: misspelled,
    /// or retired since the card was made. Held apart from still-arriving (so the
    /// person is not told a topic is gone while the answer is in flight), from
    /// failing (which has its own banner) and from having one to show.</summary>
    private bool Gone => Topic is null && Hub.Communities.Phase == ThreadsPhase.Ready;

    protected override void Draw()
    {
        var stack = new StackPanel();
        stack.Children.Add(People.PeopleKit.Back(Host.Back));
        stack.Children.Add(Head());

        // When the topic is gone, only the back button, header and notice are shown; sorting, top
        // threads and the feed are all skipped.
        if (Gone)
        {
            stack.Children.Add(ThreadsKit.Notice(
                ThreadsWords.NoCommunity, "", mood: CalneTo.Core.Journey.EmberMood.Watch, top: 40));
        }
        else
        {
            var sort = SortLine();
            sort.Margin = new Thickness(0, 24, 0, 0);
            stack.Children.Add(sort);

            var topWeek = TopWeek();
            if (topWeek is not null)
            {
                topWeek.Margin = new Thickness(0, 16, 0, 0);
                stack.Children.Add(topWeek);
            }

            var feed = Feed(List, false, (ThreadsWords.EmptyTitle, ThreadsWords.EmptyLine), null);
            feed.Margin = new Thickness(-16, 8, -16, 0);
            stack.Children.Add(feed);
        }

        // The scroll's callback asks the list store for more, so paging always follows this
        // community's feed.
        SetBody(Scroll(InColumn(stack, 4, Column), () => More(List)));
    }

    private FrameworkElement Head()
    {
        var topic = Topic;
        if (topic is null)
        {
            // With no topic yet, Loading shows a placeholder bar, Failed a retry banner, and any
            // other phase an empty border; Ready with no topic is covered by the Gone notice drawn
            // below.
            return Hub.Communities.Phase switch
            {
                ThreadsPhase.Loading => ThreadsKit.Bar(null, 56, 0.5),
                ThreadsPhase.Failed => ThreadsKit.Banner(
                    ThreadsWords.FailedCommunities, ThreadsWords.TryAgain,
                    () => Hub.Communities.LoadAsync()),
                _ => new Border(),
            };
        }

        // Three columns: the fixed 56 by 56 icon tile, the text taking the remaining width, and
        // the New thread button sized to its content.
        var head = new Grid { ColumnSpacing = 16, Margin = new Thickness(0, 16, 0, 0) };
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        head.Children.Add(new Border
        {
            Width = 56, Height = 56,
            CornerRadius = new CornerRadius(16),
            Background = ThreadsKit.B("SXBrandTintBrush"),
            VerticalAlignment = VerticalAlignment.Top,
            Child = ThreadsKit.Glyph(ThreadsKit.CommunityIcon(_slug), 28, ThreadsKit.B("SXBrandInkBrush")),
        });

        var text = new StackPanel { Spacing = 2 };
        var name = Kit.Fredoka(topic.Name, 26, "SXTextBrush");
        AutomationProperties.SetHeadingLevel(name, AutomationHeadingLevel.Level1);
        text.Children.Add(name);

        // Members may return null, in which case no count line is drawn.
        var members = ThreadsFormat.Members(topic.MemberCount);
        if (members is not null)
        {
            text.Children.Add(ThreadsKit.T(members, 14, ThreadsKit.Weight.Regular, ThreadsKit.B("SXText3Brush")));
        }

        if (topic.Intro.Length > 0)
        {
            var intro = ThreadsKit.T(topic.Intro, 15, ThreadsKit.Weight.Regular, ThreadsKit.B("SXText2Brush"), true, 0, 21);
            intro.Margin = new Thickness(0, 6, 0, 0);
            text.Children.Add(intro);
        }

        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(0, 12, 0, 0) };
        // Joining is open to a guest, so it sits here whether or not the member has
        // joined.
        actions.Children.Add(JoinButton(topic));

        // The bell shows only for a signed-in member who has joined. Joined and Notify are
        // nullable, so null counts as not joined and alerts off. Pressing the bell asks for the
        // opposite of the current state.
        if (Hub.IsMember && topic.Joined == true)
        {
            var on = topic.Notify == true;
            actions.Children.Add(ThreadsKit.QuietIcon(
                on ? ThreadsKit.Icon.BellOn : ThreadsKit.Icon.Bell,
                on ? Lang.T("Turn off new-thread alerts") : Lang.T("Get new-thread alerts"),
                () => Bell(topic, !on)));
        }

        actions.Children.Add(ThreadsKit.QuietIcon(
            ThreadsKit.Icon.Copy, Lang.T("Copy Link"), () =>
            {
                ThreadsKit.Copy(ThreadsFormat.Link(_slug));
                Say(ThreadsWords.Copied);
            }));
        text.Children.Add(actions);

        Grid.SetColumn(text, 1);
        head.Children.Add(text);

        var compose = ThreadsKit.Primary(
            ThreadsWords.NewThread, ThreadsKit.Icon.Pencil, () => Compose(_slug),
            ThreadsWords.NewThread + " (Ctrl+N)");
        compose.VerticalAlignment = VerticalAlignment.Top;
        Grid.SetColumn(compose, 2);
        head.Children.Add(compose);

        return head;
    }

    /// <summary>
    /// A refusal from the server is passed to Answer. A success is announced only when alerts were
    /// turned on, so turning them off stays silent.
    /// </summary>
    private async void Bell(ThreadTopic topic, bool on)
    {
        var outcome = await Hub.Communities.SetBellAsync(_slug, on);
        if (outcome.Refusal is { } refused)
        {
            Answer(refused);
        }
        else if (outcome.IsDone && on)
        {
            Say(Lang.F("You’ll hear about new threads in {0}", topic.Name));
        }
    }

    /// <summary>Sorting put above language: the sort pills on the
    /// left, the language filter's dropdown on the right.</summary>
    private FrameworkElement SortLine()
    {
        var grid = new Grid { ColumnSpacing = 12 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // Segment ids map both ways through the two switches. Any sort other than New or Top shows
        // as active, and any unknown id sets Active.
        grid.Children.Add(ThreadsKit.Segmented(
            [("active", ThreadsWords.SortName(ThreadSort.Active)),
             ("new", ThreadsWords.SortName(ThreadSort.New)),
             ("top", ThreadsWords.SortName(ThreadSort.TopWeek))],
            Hub.Sort switch { ThreadSort.New => "new", ThreadSort.TopWeek => "top", _ => "active" },
            id => Hub.SetSort(id switch { "new" => ThreadSort.New, "top" => ThreadSort.TopWeek, _ => ThreadSort.Active }),
            false));

        var popUp = ThreadsKit.PopUp(
            ThreadsFormat.Languages(Hub.Languages), ThreadsKit.Icon.Globe,
            ThreadsWords.Languages, _languages, () => { });
        // A fresh flyout is built on each click. Its Opened and Closed handlers flip the flag and
        // call Draw, so the button reflects whether the language panel is open.
        popUp.Click += (_, _) =>
        {
            var flyout = new Flyout { Placement = FlyoutPlacementMode.BottomEdgeAlignedRight };
            flyout.Content = ThreadsHome.SortPanel(Hub, false);
            flyout.Opened += (_, _) => { _languages = true; Draw(); };
            flyout.Closed += (_, _) => { _languages = false; Draw(); };
            flyout.ShowAt(popUp);
        };
        Grid.SetColumn(popUp, 1);
        grid.Children.Add(popUp);

        return grid;
    }

    private FrameworkElement? TopWeek()
    {
        // Held threads are dropped before the first three are taken, so a held thread never uses
        // up a slot. For example, five threads with one held leave four, and three columns are
        // drawn.
        var top = Top.Threads.Where(t => !ThreadsRules.ShowsHeld(t)).Take(3).ToList();
        // The strip is left out when the feed is already sorted by top, or until the store has
        // finished without trouble. It is also left out when fewer than two visible threads
        // remain, so a lone card is never shown.
        if (Hub.Sort == ThreadSort.TopWeek || Top.Phase != ThreadsPhase.Ready || Top.Trouble is not null || top.Count < 2)
        {
            return null;
        }

        var stack = new StackPanel { Spacing = 10 };
        stack.Children.Add(ThreadsKit.SectionLabel(ThreadsWords.TopThisWeek));

        var row = new Grid { ColumnSpacing = 10 };
        // Each card gets an equal star column, so two or three cards share the width evenly.
        for (var column = 0; column < top.Count; column++)
        {
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var thread = top[column];

            var body = new StackPanel { Spacing = 8 };
            body.Children.Add(ThreadsKit.T(
                thread.Title, 14, ThreadsKit.Weight.Semibold, ThreadsKit.B("SXTextBrush"),
                true, 2, 18));

            if (thread.HelpfulCount > 0)
            {
                var helpful = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5 };
                helpful.Children.Add(ThreadsKit.Glyph(ThreadsKit.Icon.Helpful, 14, ThreadsKit.B("SXText3Brush")));
                helpful.Children.Add(ThreadsKit.T(ThreadsFormat.Count(thread.HelpfulCount), 13, ThreadsKit.Weight.Medium, ThreadsKit.B("SXText3Brush")));
                body.Children.Add(helpful);
            }

            // The accessible name joins the title and the helpful label with a comma;
            // OfType<string> drops a null helpful label so no trailing comma appears.
            var card = ThreadsKit.Plain(
                new Border
                {
                    Padding = new Thickness(14, 12, 14, 12),
                    CornerRadius = new CornerRadius(16),
                    Background = ThreadsKit.B("SXSurfaceBrush"),
                    BorderBrush = ThreadsKit.B("SXLineSoftBrush"),
                    BorderThickness = new Thickness(1),
                    Child = body,
                    MinHeight = 84,
                },
                () => Host.Open(thread),
                string.Join(", ", new[] { thread.Title, ThreadsFormat.Helpful(thread.HelpfulCount) }.OfType<string>()));
            Grid.SetColumn(card, column);
            row.Children.Add(card);
        }

        stack.Children.Add(row);
        return stack;
    }
}
