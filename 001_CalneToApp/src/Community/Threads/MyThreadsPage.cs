/*
 * Builds the page of the member's own posts from Hub.Mine. Draw turns the list's phase into
 * placeholder rows, a notice, an exit when signed out, or the two lists of threads and replies.
 * Section stacks rows into a bordered card, and MineRow lays out each row as a tappable body that
 * opens the thread, with a menu beside it that deletes the post. The Loaded handler starts the
 * loads, and the callback handed to Scroll asks Hub.Mine for more while HasMore holds. A delete
 * goes through Ask, then Hub.Mine.DeleteAsync, and the outcome decides between Answer and Say.
 */
using CalneTo.App.Community.People;
using CalneTo.App.Shell;
using CalneTo.Core.Community.Threads;
using CalneTo.Core.Journey;
using CalneTo.Core.Kip;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;

namespace CalneTo.App.Community.Threads;

/// <summary>
/// Everything you have posted, threads and the replies you have given, in one place. The two
/// lists stand one after the other, and a row opens the thread it belongs to.
/// </summary>
internal sealed class MyThreadsPage : ThreadsPageBase
{
    public MyThreadsPage(ThreadsHost host) : base(host) =>
        Loaded += (_, _) =>
        {
            // The load already running is the one these rows would be drawn from, so this only ever
            // asks for the first screen. A container can cycle back to this page more than once.
            Hub.Mine.LoadIfNeededAsync();

            // The community names shown on the rows come from this list.
            if (Hub.Communities.Phase is not ThreadsPhase.Ready)
                _ = Hub.Communities.LoadAsync();
        };

    /// <summary>
    /// Each call builds a fresh column and hands it to SetBody, replacing the whole body. Hub.Mine
    /// is read once into mine, so the retry and scroll callbacks work on that same object.
    /// </summary>
    protected override void Draw()
    {
        Microsoft.UI.Xaml.Controls.StackPanel column = new();
        column.Children.Add(PeopleKit.Back(Host.Back));

        Microsoft.UI.Xaml.Controls.StackPanel head = new() { Spacing = 6, Margin = new Microsoft.UI.Xaml.Thickness(0, 12, 0, 0) };
        var title = Kit.Fredoka(ThreadsWords.MyThreads, 26, "SXTextBrush");
        // Marking the title as a level 1 heading lets screen readers jump straight to it.
        AutomationProperties.SetHeadingLevel(title, AutomationHeadingLevel.Level1);
        head.Children.Add(title);
        head.Children.Add(ThreadsKit.T(ThreadsWords.MineLine, 15, ThreadsKit.Weight.Regular, ThreadsKit.B("SXText2Brush"), wrap: true));
        column.Children.Add(head);

        var mine = Hub.Mine;
        switch (mine.Phase)
        {
            case ThreadsPhase.Loading:
                var skeleton = new Microsoft.UI.Xaml.Controls.StackPanel { Margin = new Microsoft.UI.Xaml.Thickness(0, 16, 0, 0) };
                // Three placeholder rows stand in for the list until the first load settles.
                for (var i = 0; i < 3; i++) skeleton.Children.Add(ThreadsKit.RowSkeleton(excerpt: false));
                column.Children.Add(skeleton);
                break;

            case ThreadsPhase.Empty:
                column.Children.Add(ThreadsKit.Notice(ThreadsWords.MineEmptyTitle, ThreadsWords.MineEmptyLine, EmberMood.Oops, null, null, EmberPose.Idle, 40));
                break;

            case ThreadsPhase.Failed:
                // Retry calls LoadAsync, the full load, not LoadIfNeededAsync.
                column.Children.Add(ThreadsKit.Notice(ThreadsWords.FailedMine, ThreadsWords.CheckConnection, EmberMood.Worried, ThreadsWords.TryAgain, () => mine.LoadAsync(), EmberPose.Idle, 40));
                break;

            // Threads went off from elsewhere, so the page goes and this is said on the way out.
            case ThreadsPhase.Off:
                // Leaving is queued on the dispatcher rather than done inside Draw, so the note
                // and Back run after this draw has finished. Until then the body still gets the
                // header-only column.
                DispatcherQueue.TryEnqueue(() =>
                {
                    Hub.NoteOff();
                    Host.Back();
                });
                break;

            // Every other phase, Ready included, lands here.
            default:
                if (mine.Trouble is { } trouble)
                {
                    // The lists are left where they are. A failed top-up is no reason to take away
                    // what already loaded.
                    var banner = ThreadsKit.Banner(ThreadsWords.Refusal(trouble), ThreadsWords.TryAgain, () => mine.LoadAsync());
                    banner.Margin = new Microsoft.UI.Xaml.Thickness(0, 16, 0, 0);
                    column.Children.Add(banner);
                }

                Section(column, ThreadsWords.ThreadsCount(mine.Threads.Count), mine.Threads);
                Section(column, ThreadsWords.RepliesCount(mine.Replies.Count), mine.Replies);
                var hint = ThreadsKit.T(ThreadsWords.MineHint, 13, ThreadsKit.Weight.Regular, ThreadsKit.B("SXText3Brush"), wrap: true);
                hint.Margin = new Microsoft.UI.Xaml.Thickness(4, 16, 4, 0);
                column.Children.Add(hint);
                break;
        }

        // HasMore is read when the callback fires, so once the last page is in, further calls
        // start nothing.
        SetBody(Scroll(InColumn(column, 4, Column), () =>
        {
            if (mine.HasMore) _ = mine.LoadMoreAsync();
        }));
    }

    private void Section(Microsoft.UI.Xaml.Controls.StackPanel column, string label, IReadOnlyList<ThreadMineItem> items)
    {
        // An empty list adds nothing, not even its header. With zero replies, for example, only
        // the threads card appears.
        if (items.Count == 0) return;

        var header = ThreadsKit.SectionLabel(label);
        header.Margin = new Microsoft.UI.Xaml.Thickness(4, 24, 4, 10);
        column.Children.Add(header);

        Microsoft.UI.Xaml.Controls.StackPanel card = new();
        for (var i = 0; i < items.Count; i++)
        {
            // A divider goes before every row but the first, so three items give row, divider,
            // row, divider, row.
            if (i > 0) card.Children.Add(ThreadsKit.Divider());
            card.Children.Add(MineRow(items[i]));
        }
        column.Children.Add(new Microsoft.UI.Xaml.Controls.Border
        {
            Background = ThreadsKit.B("SXSurfaceBrush"),
            BorderBrush = ThreadsKit.B("SXLineBrush"),
            BorderThickness = new Microsoft.UI.Xaml.Thickness(1),
            CornerRadius = new Microsoft.UI.Xaml.CornerRadius(16),
            Child = card,
        });
    }

    private FrameworkElement MineRow(ThreadMineItem item)
    {
        // The column the line wraps in is the one that keeps the overflow open clear of the words.
        Microsoft.UI.Xaml.Controls.Grid row = new()
        {
            Padding = new Microsoft.UI.Xaml.Thickness(16, 14, 8, 14),
            ColumnSpacing = 8,
        };
        // The star column takes all the width the menu button in the Auto column leaves.
        row.ColumnDefinitions.Add(new Microsoft.UI.Xaml.Controls.ColumnDefinition { Width = new Microsoft.UI.Xaml.GridLength(1, Microsoft.UI.Xaml.GridUnitType.Star) });
        row.ColumnDefinitions.Add(new Microsoft.UI.Xaml.Controls.ColumnDefinition { Width = Microsoft.UI.Xaml.GridLength.Auto });

        Microsoft.UI.Xaml.Controls.StackPanel core = new() { Spacing = 4 };

        // Where it is said and when.
        List<string> marks = [];
        // Each part is added only when its formatter returns a value. Both give "place · when",
        // one gives just that part, and neither leaves the line out.
        if (Hub.CommunityName(item.Topic) is { } place) marks.Add(place);
        if (ThreadsFormat.Time(WireTime.Parse(item.CreatedAt), DateTimeOffset.UtcNow) is { } when) marks.Add(when);
        if (marks.Count > 0)
            core.Children.Add(ThreadsKit.T(string.Join(" · ", marks), 13, ThreadsKit.Weight.Regular, ThreadsKit.B("SXText3Brush")));

        // A thread row shows its title. A reply shows its own excerpt, then the title of the
        // thread it was posted in.
        if (item.Kind is ThreadMineKind.Thread)
        {
            core.Children.Add(ThreadsKit.T(item.ThreadTitle, 16, ThreadsKit.Weight.Semibold, ThreadsKit.B("SXTextBrush"), wrap: true, lines: 2, lineHeight: 21));
        }
        else
        {
            core.Children.Add(ThreadsKit.T(item.Excerpt, 15, ThreadsKit.Weight.Regular, ThreadsKit.B("SXTextBrush"), wrap: true, lines: 2, lineHeight: 21));
            core.Children.Add(ThreadsKit.T("In “" + item.ThreadTitle + "”", 13, ThreadsKit.Weight.Medium, ThreadsKit.B("SXText2Brush")));
        }

        Microsoft.UI.Xaml.Controls.StackPanel meta = new() { Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal, Spacing = 10 };

        Microsoft.UI.Xaml.Controls.StackPanel byline = new() { Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal, Spacing = 5 };
        byline.Children.Add(ThreadsKit.AliasMark(item.Alias, 16));
        byline.Children.Add(ThreadsKit.T(ThreadsWords.AsAlias(item.Alias), 13, ThreadsKit.Weight.Medium, ThreadsKit.B("SXText2Brush")));
        meta.Children.Add(byline);

        // A post that is still being checked says so in place of its visibility.
        if (item.State is ThreadPostState.Pending or ThreadPostState.Held)
        {
            meta.Children.Add(ThreadsKit.Pill(ThreadsWords.BeingChecked, ThreadsKit.Icon.Clock, "SXSunkBrush", "SXText2Brush"));
        }
        else if (item.Visibility is not ThreadVisibility.Public)
        {
            // Only when it says anything. A public thread is the default and earns no mark.
            meta.Children.Add(ThreadsKit.Pill(ThreadsWords.MembersOnly, ThreadsKit.Icon.Lock, "SXSunkBrush", "SXText2Brush"));
        }
        // Each count is shown only when its formatter returns a string. On null, nothing is added.
        if (ThreadsFormat.Helpful(item.HelpfulCount) is { } helpful)
            meta.Children.Add(ThreadsKit.T(helpful, 13, ThreadsKit.Weight.Medium, ThreadsKit.B("SXText3Brush")));
        if (ThreadsFormat.Replies(item.ReplyCount) is { } replies)
            meta.Children.Add(ThreadsKit.T(replies, 13, ThreadsKit.Weight.Medium, ThreadsKit.B("SXText3Brush")));

        // Meta holds words mixed with pills. Left alone, a pill stretches to the height of the
        // line it sits in, so everything in the line is centred.
        foreach (var line in meta.Children.OfType<FrameworkElement>())
            line.VerticalAlignment = VerticalAlignment.Center;

        meta.Margin = new Microsoft.UI.Xaml.Thickness(0, 2, 0, 0);
        core.Children.Add(meta);

        // Both kinds open the thread by ThreadId. The last argument is the thread title for a
        // thread and the excerpt for a reply.
        row.Children.Add(ThreadsKit.Plain(core, () => Host.Open(ThreadsRoute.OneThread(item.ThreadId)), item.Kind is ThreadMineKind.Thread ? item.ThreadTitle : item.Excerpt));

        // Delete sits beside the row rather than inside its tap.
        var menu = PeopleKit.More(new MenuFlyout { Items = { ThreadsKit.MenuItem(item.Kind is ThreadMineKind.Thread ? ThreadsWords.DeleteThread : ThreadsWords.DeleteReply, ThreadsKit.Icon.Trash, () =>
        {
            Ask(
                item.Kind is ThreadMineKind.Thread ? ThreadsWords.DeleteThreadTitle : ThreadsWords.DeleteReplyTitle,
                ThreadsWords.DeleteLine,
                ThreadsWords.Delete,
                async () =>
                {
                    // When the outcome is neither a refusal nor done, nothing is said.
                    var outcome = await Hub.Mine.DeleteAsync(item);
                    // On a refusal the row is still here for the retry.
                    if (outcome.Refusal is { } went) Answer(went);
                    else if (outcome.IsDone)
                    {
                        // A deleted thread leaves every open page of threads.
                        if (item.Kind is ThreadMineKind.Thread) Hub.RemoveThread(item.Id);
                        Say(item.Kind is ThreadMineKind.Thread ? ThreadsWords.ThreadDeleted : ThreadsWords.ReplyDeleted);
                    }
                });
        }, danger: true) } });
        menu.VerticalAlignment = VerticalAlignment.Top;
        // The menu is greyed while item.Key is in Deleting, so a second delete can't start on the
        // same row. This is read at draw time, so it changes only on the next Draw.
        menu.IsEnabled = !Hub.Mine.Deleting.Contains(item.Key);
        // The menu goes in the Auto column, right of the words.
        Microsoft.UI.Xaml.Controls.Grid.SetColumn(menu, 1);
        row.Children.Add(menu);

        return row;
    }
}
