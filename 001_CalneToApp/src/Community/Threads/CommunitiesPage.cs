/*
 * Builds the communities screen as a new view tree on each Draw, choosing content from the shared
 * store's phase. While loading it shows placeholder bars and on failure a retry notice. When
 * unauthorized it calls Hub.NoteOff and goes back; otherwise it lays out joined and remaining
 * communities in grids. The constructor starts a load unless data is already loaded, and it also
 * redraws when the width crosses the column threshold.
 */
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using CalneTo.App.Community.People;
using CalneTo.App.Shell;
using CalneTo.Core.Community.Threads;
using CalneTo.Core.Journey;

namespace CalneTo.App.Community.Threads;

internal sealed class CommunitiesPage : ThreadsPageBase
{
    // Frozen at the first draw of the list so joining or leaving doesn't
    // reshuffle the sections.
    private HashSet<string>? _split;

    public CommunitiesPage(ThreadsHost host) : base(host)
    {
        // LoadAsync is not awaited, so the first Draw can still see Loading; an already loaded
        // store is reused instead of fetched again.
        if (Hub.Communities.Phase is not ThreadsPhase.Ready)
            Hub.Communities.LoadAsync();
        SizeChanged += (_, e) =>
        {
            // Redraws only when the width crosses 820, since only the column count depends on it:
            // 900 to 800 redraws, but 900 to 850 does not.
            if ((e.PreviousSize.Width < 820) != (e.NewSize.Width < 820)) Draw();
        };
    }

    protected override void Draw()
    {
        var stack = new StackPanel { MaxWidth = 1120 };
        stack.Children.Add(PeopleKit.Back(Host.Back));
        var head = new StackPanel { Spacing = 6, Margin = new Thickness(0, 12, 0, 0) };
        var title = Kit.Fredoka(ThreadsWords.Communities, 26, "SXTextBrush");
        AutomationProperties.SetHeadingLevel(title, AutomationHeadingLevel.Level1);
        head.Children.Add(title);
        head.Children.Add(ThreadsKit.T(ThreadsWords.CommunitiesLine, 15, ThreadsKit.Weight.Regular,
            ThreadsKit.B("SXText2Brush")));
        stack.Children.Add(head);

        // A width of 0, before layout, gives two columns.
        var columns = ActualWidth is > 0 and < 820 ? 1 : 2;
        var store = Hub.Communities;
        switch (store.Phase)
        {
            case ThreadsPhase.Loading:
                var skel = new StackPanel { Spacing = 12, Margin = new Thickness(0, 24, 0, 0) };
                // i % 2 * 0.1 alternates the bar opacities 0.5, 0.6, 0.5, 0.6.
                for (var i = 0; i < 4; i++) skel.Children.Add(new Border { Opacity = 0.5 + i % 2 * 0.1, Child = ThreadsKit.Bar(null, 44) });
                stack.Children.Add(skel);
                break;
            case ThreadsPhase.Failed:
                stack.Children.Add(ThreadsKit.Notice(ThreadsWords.FailedCommunities, ThreadsWords.CheckConnection,
                    EmberMood.Oops, button: ThreadsWords.TryAgain,
                    action: () => store.LoadAsync(), top: 40));
                break;
            case ThreadsPhase.Off:
                // Queued on the dispatcher so it runs after this Draw returns, not while the body
                // is being built.
                DispatcherQueue.TryEnqueue(() => { Hub.NoteOff(); Host.Back(); });
                break;
            default:
                var all = store.Communities;
                // Joined == true counts a null value as not joined.
                _split ??= [..all.Where(t => t.Joined == true).Select(t => t.Slug)];
                var mine = all.Where(t => _split.Contains(t.Slug)).ToList();
                var rest = all.Where(t => !_split.Contains(t.Slug)).ToList();
                // With data already present, a problem shows as a banner above the lists instead
                // of replacing them; Offline gets its own text, and any other kind gets the
                // generic failure text.
                if (store.Trouble is { } trouble)
                {
                    var banner = ThreadsKit.Banner(
                        trouble.Kind == ThreadsRefusalKind.Offline
                            ? ThreadsWords.OfflineShown : ThreadsWords.FailedCommunities,
                        ThreadsWords.TryAgain, () => store.LoadAsync());
                    banner.Margin = new Thickness(0, 24, 0, 0);
                    stack.Children.Add(banner);
                }
                if (mine.Count > 0)
                {
                    // The count comes from store.Joined, so after joining or leaving it can differ
                    // from the number of cards in mine.
                    stack.Children.Add(Label(ThreadsWords.JoinedCount(store.Joined.Count)));
                    stack.Children.Add(CommunityGrid(mine, columns));
                }
                if (rest.Count > 0)
                {
                    // With no joined section, a 24-high spacer replaces the label so the grid
                    // keeps the same top gap.
                    stack.Children.Add(mine.Count > 0
                        ? Label(ThreadsWords.MoreCommunities)
                        : new Border { Height = 24 });
                    stack.Children.Add(CommunityGrid(rest, columns));
                }
                break;
        }
        var page = new Grid { Padding = Kit.FramePadding(0) };
        page.Children.Add(stack);
        SetBody(Scroll(page));
    }

    private static TextBlock Label(string text)
    {
        var label = ThreadsKit.SectionLabel(text);
        // The 24 top margin matches the spacer used when the label is left out.
        label.Margin = new Thickness(4, 24, 4, 12);
        return label;
    }
}
