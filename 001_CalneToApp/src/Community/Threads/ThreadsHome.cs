/*
 * Builds the Threads home page as one three-row grid: the shared header, a filter line of feed and
 * community chips with a sort and language button, and a scroller holding the body for the chosen
 * feed. Loading starts once the page is loaded. Draw rebuilds only while the tab is on screen;
 * otherwise it marks the page stale, and OnShow redraws it when the tab returns. Shown picks the
 * body from the selected feed and the communities' phase, with a first-visit view of suggested
 * communities while nothing is joined. The sort panel and its rows are static so they can be built
 * without this page.
 */
namespace CalneTo.App.Community.Threads;

using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using CalneTo.App.Journey;
using CalneTo.App.Shop;
using CalneTo.Core.Community.Threads;
using CalneTo.Core.Journey;
using CalneTo.Core.Languages;
using static CalneTo.App.Community.Threads.ThreadsKit;

/// <summary>
/// The home page of Threads: the choice of feed on top, the chosen feed underneath, and —
/// until you have joined a community — the first visit, which puts the way in under you instead.
/// </summary>
internal sealed class ThreadsHome : ThreadsPageBase {
    // Set while joining from the first visit, so its suggestions stay on screen until the
    // reader picks a feed or refreshes.
    bool _keepStarters;
    /// <summary>
    /// True while the sort flyout is open. The flyout's Opened and Closed handlers set it and
    /// redraw, and every draw passes it to the pop-up button.
    /// </summary>
    bool _sorting;
    /// <summary>
    /// Whether the tab is on screen, as last reported by OnShow. It is false until the first
    /// OnShow(true), so until then Draw only marks the page stale.
    /// </summary>
    bool _onShow;
    /// <summary>
    /// Ensures the joined feed is requested at most once by this page, however often Shown runs
    /// while that feed is still Loading.
    /// </summary>
    bool _joinedAsked;
    /// <summary>
    /// The page's single root, kept across draws. Row 0 is the header, row 1 the filter line and
    /// row 2 the feed scroller.
    /// </summary>
    readonly Grid _frame = new();
    readonly Border _filterHost = new();
    /// <summary>
    /// Starts true so the first OnShow(true) draws even if no answer has landed yet.
    /// </summary>
    bool _stale = true;

    /// <summary>
    /// The header gets no row set, so it sits in row 0.
    /// </summary>
    public ThreadsHome(ThreadsHost host, FrameworkElement header) : base(host) {
        _frame.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        _frame.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        // The third row holds the scroller with the feed.
        _frame.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        // The shared header on top, then the filter line capped to the reading column.
        _frame.Children.Add(header);
        var filterWrap = new Grid {
            Padding = new Thickness(32, 16, 32, 8),
        };
        _filterHost.MaxWidth = Column;
        filterWrap.Children.Add(_filterHost);
        Grid.SetRow(filterWrap, 1);
        _frame.Children.Add(filterWrap);
        // Loading waits for Loaded. If Loaded fires again, the Loading checks in LoadOnce keep it
        // from starting a second load.
        Loaded += (_, _) => LoadOnce();
    }

    void LoadOnce() {
        // The communities are where a stranger starts, so they are read the moment the page is
        // open, together with the home feed.
        if (Hub.Communities.Phase == ThreadsPhase.Loading && !Hub.Communities.Reading) {
            Hub.Communities.LoadAsync();
        }
        if (Hub.HomeFeed.Phase == ThreadsPhase.Loading) {
            Hub.HomeFeed.LoadAsync();
        }
    }

    /// <summary>
    /// Clears _keepStarters so the first-visit view drops if communities are now joined.
    /// Communities are reloaded unconditionally and the home feed is refreshed, but the joined feed
    /// is not asked again because _joinedAsked stays set.
    /// </summary>
    public void Refresh() {
        // The server is asked afresh for the communities and the home feed.
        _keepStarters = false;
        Hub.Communities.LoadAsync();
        Hub.HomeFeed.RefreshAsync();
    }

    /// <summary>
    /// On your communities with none joined (or signed out): the page puts the way in under
    /// you instead.
    /// </summary>
    bool FirstVisit => Hub.Feed == ThreadFeed.Joined && (!Hub.IsMember || Hub.Communities.JoinedNone || _keepStarters);

    /// <summary>
    /// Keeps FirstVisit true after a join, so the suggestions do not vanish the moment JoinedNone
    /// turns false.
    /// </summary>
    protected override void Joining() => _keepStarters = true;

    /// <summary>
    /// Answers that land WHILE the tab is off-screen are only kept — they re-draw together the
    /// moment this tab shows.
    /// </summary>
    public void OnShow(bool shown) {
        _onShow = shown;
        if (shown && _stale) Draw();
    }

    protected override void Draw() {
        // While hidden, nothing is built. The flag makes the next OnShow(true) catch up in one
        // draw.
        if (!_onShow) {
            _stale = true;
            return;
        }
        _stale = false;
        // When tracing is on, the same DrawNow is timed under a label carrying the home feed's
        // phase and row count.
        if (CommunityTrace.On) CommunityTrace.Time(
            $"threads drawn: {Hub.HomeFeed.Phase}, {Hub.HomeFeed.Threads.Count} rows", DrawNow);
        else DrawNow();
    }

    void DrawNow() {
        // The filter line is rebuilt on every draw, so chip states, joined rooms and the sort
        // button always follow the hub.
        _filterHost.Child = FilterLine();
        var shown = Shown();
        var scroll = Scroll(InColumn(shown), () => More(Hub.HomeFeed));
        // The Contains check keeps a scroller already in the frame from being added a second time.
        if (!_frame.Children.Contains(scroll)) {
            Grid.SetRow(scroll, 2);
            _frame.Children.Add(scroll);
        }
        SetBody(_frame);
    }

    /// <summary>
    /// The filter line: the feeds, the rooms the reader is in, the way to all communities —
    /// and beside the line the sort and language choice.
    /// </summary>
    FrameworkElement FilterLine() {
        // Chips take the stretching column, and the sort button takes only the width it needs.
        var line = new Grid { ColumnSpacing = 12, MinHeight = 34 };
        line.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        line.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var chips = new StackPanel {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
            Padding = new Thickness(0, 1, 0, 1),
        };
        // The three fixed feeds. A chip is marked on only when it is the hub's current feed, and
        // picking it goes through Select.
        chips.Children.Add(
            Chip(ThreadsWords.ForYou, Hub.Feed == ThreadFeed.ForYou, () => Select(ThreadFeed.ForYou)));
        chips.Children.Add(
            Chip(ThreadsWords.MyCommunities, Hub.Feed == ThreadFeed.Joined, () => Select(ThreadFeed.Joined)));
        chips.Children.Add(
            Chip(ThreadsWords.All, Hub.Feed == ThreadFeed.All, () => Select(ThreadFeed.All)));
        // The rooms themselves read as plain chips — the mark on the chip is what sets them
        // apart from Threads' own feeds — after a divider that sets them off.
        if (Hub.IsMember && Hub.Communities.Phase == ThreadsPhase.Ready
            && Hub.Communities.Joined.Count > 0) {
            chips.Children.Add(new Border {
                Width = 1,
                Height = 18,
                Background = B("SXLineBrush"),
                Margin = new Thickness(6, 0, 6, 0),
                VerticalAlignment = VerticalAlignment.Center,
            });
            foreach (var community in Hub.Communities.Joined) {
                // The slug is read into a local so each chip's action and icon use that
                // community's slug.
                var slug = community.Slug;
                chips.Children.Add(Chip(community.Name, false,
                    () => Host.Open(ThreadsRoute.OneCommunity(slug)),
                    icon: ThreadsKit.CommunityIcon(slug), name: ThreadsWords.OpenCommunity(community.Name)));
            }
        }
        // The plus lives INSIDE the group, after the rooms, so as long as the rooms and the
        // feeds are what there is to see, everything reads in one line and one gesture.
        var plus = PlusChip(ThreadsWords.Communities, () => Host.Open(ThreadsRoute.AllCommunities));
        plus.Margin = new Thickness(4, 0, 0, 0);
        chips.Children.Add(plus);
        // Chips scroll sideways with the bar hidden. Vertical scrolling is disabled, so the line
        // keeps one height.
        var scroller = new ScrollViewer {
            Content = chips,
            HorizontalScrollMode = ScrollMode.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden,
            VerticalScrollMode = ScrollMode.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
        };
        line.Children.Add(scroller);
        // No sort button on the first visit, where there is no feed to sort.
        if (!FirstVisit) {
            // For You offers only languages: withSort is false, and the icon and label switch to
            // Language. On All or your communities, both sort and language show.
            var forYou = Hub.Feed == ThreadFeed.ForYou;
            var sort = ThreadsKit.PopUp(ThreadsFormat.Control(Hub.Sort, Hub.Languages, !forYou),
                forYou ? ThreadsKit.Icon.Globe : ThreadsKit.Icon.ChevronUpDown,
                forYou ? ThreadsWords.Languages : ThreadsWords.SortAndLanguage, _sorting,
                () => { });
            sort.Click += (_, _) => OpenSort(sort, !forYou);
            Grid.SetColumn(sort, 1);
            line.Children.Add(sort);
        }
        return line;
    }

    /// <summary>
    /// Cleared even when the feed is unchanged. That case returns without drawing, so it only shows
    /// at the next draw.
    /// </summary>
    void Select(ThreadFeed feed) {
        _keepStarters = false;
        if (Hub.Feed == feed) return;
        Hub.Feed = feed;
        // LoadOnce starts the communities or home feed if either is still Loading. Draw then rebuilds
        // for the new feed.
        LoadOnce();
        Draw();
    }

    /// <summary>
    /// Sorting and languages in one panel, sort first — they are the same choice of what is
    /// shown, and which half it touches is only on it.
    /// </summary>
    void OpenSort(FrameworkElement anchor, bool withSort) {
        // A new flyout is built on every open, so the panel always reflects the current sort and
        // languages.
        var flyout = new Flyout { Placement = FlyoutPlacementMode.BottomEdgeAlignedRight };
        flyout.Content = SortPanel(Hub, withSort);
        // Both edges redraw, so the filter line follows the flyout's open state and any choice
        // made in it.
        flyout.Opened += (_, _) => { _sorting = true; Draw(); };
        flyout.Closed += (_, _) => { _sorting = false; Draw(); };
        flyout.ShowAt(anchor);
    }

    /// <summary>
    /// The panel itself — sort and languages — built on its own so it can be shown outside
    /// this page too.
    /// </summary>
    internal static FrameworkElement SortPanel(ThreadsHub hub, bool withSort) {
        var panel = new StackPanel { Spacing = 2, Width = 300, Padding = new Thickness(4) };
        TextBlock Heading(string text) {
            var label = SectionLabel(text);
            label.Margin = new Thickness(10, 6, 10, 4);
            return label;
        }

        // Without sort, the panel is only the language part: the sort heading, its three rows and
        // the divider are left out.
        if (withSort) {
            panel.Children.Add(Heading(ThreadsWords.Sort));
            // Rows always come in this order. Each row's check is hub.Sort == sort, and picking a
            // row calls SetSort.
            foreach (var sort in new[] { ThreadSort.New, ThreadSort.Active, ThreadSort.TopWeek }) {
                panel.Children.Add(Row(ThreadsWords.SortName(sort), ThreadsWords.SortLine(sort),
                    hub.Sort == sort, () => hub.SetSort(sort)));
            }
            panel.Children.Add(new Border {
                Height = 1,
                Background = B("SXLineSoftBrush"),
                Margin = new Thickness(8, 8, 8, 8),
            });
        }
        panel.Children.Add(Heading(ThreadsWords.Languages));
        // English is the only language offered, as a toggle. Ticked, picking it sets the list to
        // empty, which the note below says means every language shows. Unticked, it sets ["en"].
        var english = hub.Languages.Contains("en");
        panel.Children.Add(Row(ThreadsFormat.NativeName("en"), null, english,
            () => hub.SetLanguages(english ? [] : ["en"])));
        var note = ThreadsKit.T(Lang.T("With none ticked, threads in every language show."), 12,
            ThreadsKit.Weight.Regular, B("SXText3Brush"));
        note.Margin = new Thickness(10, 8, 10, 4);
        panel.Children.Add(note);
        return panel;
    }

    /// <summary>
    /// What the body shows on a feed: For You and All show their rows; on your communities,
    /// the first visit until you have joined any, and otherwise the joined rooms' threads once
    /// the rooms have been read.
    /// </summary>
    FrameworkElement Shown() {
        // For You and All show their rows whatever phase the communities are in.
        if (Hub.Feed == ThreadFeed.ForYou) return Feed(Hub.ForYouFeed, showsCommunity: true,
            (ThreadsWords.EmptyTitle, ThreadsWords.EmptyLine));
        if (Hub.Feed == ThreadFeed.All) return Feed(Hub.AllFeed, showsCommunity: true,
            (ThreadsWords.EmptyTitle, ThreadsWords.EmptyLine));
        // The first visit is checked before the communities' phase, so its own view handles
        // loading and failure.
        if (FirstVisit) return FirstVisitView();
        switch (Hub.Communities.Phase) {
            // Loading shows skeleton rows.
            case ThreadsPhase.Loading:
                return ThreadsKit.RowSkeletons();
            // Failure shows the notice only when the joined feed has no rows. Otherwise it falls
            // through and the rows already held stay visible. The notice's retry calls Refresh.
            case ThreadsPhase.Failed when Hub.JoinedFeed.Threads.Count == 0:
                return ThreadsKit.Notice(ThreadsWords.FailedThreads,
                    ThreadsWords.CheckConnection,
                    EmberMood.Confused,
                    ThreadsWords.TryAgain,
                    Refresh);
            case ThreadsPhase.Off:
                // NoteOff is queued on the dispatcher rather than called while this draw is still
                // building, and the body stays empty.
                DispatcherQueue.TryEnqueue(Hub.NoteOff);
                return new Border();
        }
        // The rooms have arrived: their own threads follow them below, asked once.
        if (Hub.JoinedFeed.Phase == ThreadsPhase.Loading && !_joinedAsked) {
            _joinedAsked = true;
            Hub.JoinedFeed.LoadAsync();
        }
        return Feed(Hub.JoinedFeed, showsCommunity: true, (ThreadsWords.EmptyJoinedTitle, ThreadsWords.EmptyJoinedLine));
    }

    /// <summary>
    /// The first visit: the greeting notice, a few communities to start in, and the way to
    /// the full catalogue.
    /// </summary>
    FrameworkElement FirstVisitView() {
        var panel = new StackPanel { HorizontalAlignment = HorizontalAlignment.Stretch };
        panel.Children.Add(ThreadsKit.Notice(
            ThreadsWords.FirstTitle,
            ThreadsWords.FirstLine,
            EmberMood.Happy, null, null,
            EmberPose.Wave, 24));
        // The suggestions are capped to a narrower column than the page.
        var column = new StackPanel { MaxWidth = 540, HorizontalAlignment = HorizontalAlignment.Stretch };
        switch (Hub.Communities.Phase) {
            // While communities are loading, five placeholder bars stand in, the first with no gap
            // above it.
            case ThreadsPhase.Loading:
                for (var i = 0; i < 5; i++)
                    column.Children.Add(ThreadsKit.Bar(null, 40, 0.6, i == 0 ? 0 : 12));
                break;
            case ThreadsPhase.Failed:
                // The suggestions and the catalogue both come from the same request.
                column.Children.Add(ThreadsKit.Banner(ThreadsWords.FailedCommunities,
                    ThreadsWords.TryAgain, () => Hub.Communities.LoadAsync()));
                break;
            case ThreadsPhase.Off:
                // Handled as in Shown: NoteOff is queued and the column stays empty.
                DispatcherQueue.TryEnqueue(Hub.NoteOff);
                break;
            default:
                // The starters come first, in their own order, then the rest.
                var all = Hub.Communities.Communities;
                // Starter slugs come first in their own order, and any not in the catalogue drop
                // out through OfType. The rest follow in catalogue order, five in all. With
                // Starters [a, b] and catalogue [c, a, d, e, f, g], the result is a, c, d, e, f.
                var starters = ThreadsFormat.Starters.Select(s => all.FirstOrDefault(t => t.Slug == s))
                    .OfType<ThreadTopic>().Concat(all.Where(t => !ThreadsFormat.Starters.Contains(t.Slug)))
                    .Take(5).ToList();
                var rooms = new StackPanel();
                for (var i = 0; i < starters.Count; i++) {
                    // Dividers go only between rows, never before the first.
                    if (i > 0)
                        rooms.Children.Add(new Border {
                            Height = 1,
                            Background = B("SXLineSoftBrush"),
                            Margin = new Thickness(EmberMotion.CardPadding, 0, EmberMotion.CardPadding, 0),
                        });
                    rooms.Children.Add(CommunityRow(starters[i]));
                }
                column.Children.Add(new Border {
                    Background = B("SXSurfaceBrush"),
                    BorderBrush = B("SXLineBrush"),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(16),
                    Child = rooms,
                });
                // The label counts the whole catalogue, not the five shown.
                var catalogue = ShopKit.Sx(ThreadsWords.SeeAll(all.Count), ShopKit.Look.Ghost,
                    () => Host.Open(ThreadsRoute.AllCommunities), false, true, null, false);
                catalogue.HorizontalAlignment = HorizontalAlignment.Left;
                catalogue.Margin = new Thickness(-6, 6, 0, 0);
                column.Children.Add(catalogue);
                break;
        }
        panel.Children.Add(column);
        return panel;
    }

    /// <summary>Toolbar "+": a thread without naming a room.</summary>
    public void NewThread() => Compose(null);

    /// <summary>
    /// One line in the sort panel: its name, one thing it does, and — when it is the one on —
    /// a check, so the panel says which one it is without opening them all.
    /// </summary>
    internal static FrameworkElement Row(string title, string? line, bool on, System.Action pick) {
        // The text stretches in the first column, and the check sits in the auto column.
        var grid = new Grid { ColumnSpacing = 10, Padding = new Thickness(10, 8, 10, 8) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var text = new StackPanel { Spacing = 1 };
        text.Children.Add(T(title, 15, ThreadsKit.Weight.Medium, B("SXTextBrush"), false));
        // A null line leaves the title alone in the row.
        if (line is not null) text.Children.Add(T(line, 13, ThreadsKit.Weight.Regular, B("SXText3Brush")));
        grid.Children.Add(text);
        // The check is added only to the chosen row.
        if (on) {
            var check = Glyph(ThreadsKit.Icon.Check, 18, B("SXBrandInkBrush"), 2.2);
            Grid.SetColumn(check, 1);
            grid.Children.Add(check);
        }
        var row = Plain(grid, pick, name: title);
        // The check is visual only, so the chosen row is also announced as Selected through its
        // item status.
        if (on) AutomationProperties.SetItemStatus(row, Lang.T("Selected"));
        return row;
    }
}
