/*
 * Builds the two-tab people screen on two PeopleList objects, one per list, and redraws everything
 * from their state. Draw is the only render path: it rebuilds the tab strip and the list panel
 * from the open list's phase, people, paging flags and query. It runs whenever either list raises
 * Changed, when the page loads and when a tab is picked. Typing is debounced through one shared
 * cancellation source, so only the last text is searched. Row actions go through Ask and Apply,
 * and a change that succeeds reloads the other list if it was already loaded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using CalneTo.App.Shell;
using CalneTo.App.Shop;
using CalneTo.Core.Community.People;
using CalneTo.Core.Journey;
using CalneTo.Core.Languages;

namespace CalneTo.App.Community.People;

/// <summary>
/// *Your people* — who follows you and who you follow, each in its own tab
/// with a search box above the list. Only you can see these lists.
/// </summary>
internal sealed class PeoplePage : PeoplePageBase
{
    internal PeoplePage(PeopleHost host, SocialList start) : base(host)
    {
        // Any start value other than Following opens the Followers tab.
        _tab = start == SocialList.Following ? SocialList.Following : SocialList.Followers;
        // Only the followers list gets the host's seen-time read and write pair, and the following
        // list is built without it.
        _followers = new(SocialList.Followers, host.Social, host.Seen.Item1, host.Seen.Item2);
        _following = new(SocialList.Following, host.Social);
        // SearchField reads Prompt, which depends on _tab, so _tab has to be set before this line.
        _search = SearchField();

        _column.Children.Add(_tabs);
        _column.Children.Add(_search);
        _column.Children.Add(_list);
        SetBody(PeopleKit.Column(PeopleKit.Head(host.Back, Lang.T("Your people")), _column, 680, 12));
        // Handlers come off on unload so a page kept in memory stops redrawing. On load they are
        // removed before being added, so loading the page again never attaches Draw twice.
        Unloaded += (_, _) => { _followers.Changed -= Draw; _following.Changed -= Draw; };
        Loaded += (_, _) => { _followers.Changed -= Draw; _followers.Changed += Draw; _following.Changed -= Draw; _following.Changed += Draw; Draw(); };
        // Draws right away so the page has content before Loaded attaches the Changed handlers.
        Draw();
        // Only the open tab loads at start, with no query; the other list loads when its tab is
        // first picked. The task is not awaited, so the constructor returns at once.
        List.LoadAsync("");
    }

    /// <summary>The list behind the open tab.</summary>
    private PeopleList List => _tab == SocialList.Following ? _following : _followers;

    private readonly StackPanel _column = new() { Spacing = 12 };
    private readonly Grid _tabs = new() { ColumnSpacing = 4, Padding = new(3), CornerRadius = new(12) };
    private readonly PeopleList _followers, _following;
    private SocialList _tab;
    private readonly TextBox _search;
    /// <summary>
    /// The pending debounce for the latest keystroke; the next keystroke cancels it.
    /// </summary>
    private CancellationTokenSource? _typing;
    private readonly StackPanel _list = new() { Spacing = 12 };

    private string Prompt => _tab == SocialList.Following ? Lang.T("Search who you follow") : Lang.T("Search followers");

    private void Pick(SocialList tab)
    {
        if (_tab == tab) return;
        _tab = tab;
        _search.PlaceholderText = Prompt;
        Draw();
        // Reloads only when the list isn't Ready or was last searched with other text. For
        // example, typing "ann" on Followers and then switching to Following loads Following with
        // "ann". Switching back reuses Followers if it still holds "ann".
        if (List.State != PeopleList.Phase.Ready || List.Query != _search.Text.Trim()) List.LoadAsync(_search.Text.Trim());
    }

    /// <summary>The search box above the list.</summary>
    private TextBox SearchField()
    {
        var box = Kit.Field(new TextBox
        {
            PlaceholderText = Prompt, FontSize = 14,
            FontFamily = (FontFamily)Application.Current.Resources["SXTextFont"], FontWeight = FontWeights.Bold,
            Height = 34, Padding = new(12, 6, 12, 6), CornerRadius = new(10),
            Background = Theme.Get("SXSunkBrush"), BorderThickness = new(0),
        }, Theme.Get("SXSunkBrush")); Kit.State(box, "TextControlBackgroundPointerOver", Theme.Get("SXSunkBrush")); Kit.State(box, "TextControlBorderBrushFocused", Theme.Get("SXBrandBrush")); Kit.State(box, "TextControlForegroundFocused", Theme.Get("SXTextBrush"));
        AutomationProperties.SetName(box, Prompt);
        box.TextChanged += async (_, _) =>
        {
            _typing?.Cancel();
            var cts = _typing = new();
            // A short pause, then one question — and the one typed last.
            try { await Task.Delay(300, cts.Token); } catch (TaskCanceledException) { return; }
            // The text is read after the pause, not when the event fired, and it is trimmed.
            // Adding only a trailing space therefore matches the current query and sends no
            // request.
            var now = box.Text.Trim();
            if (List.Query != now) await List.LoadAsync(now);
        };
        return box;
    }

    private void Draw()
    {
        DrawTabs();
        _list.Children.Clear();
        var list = List;
        switch (list.State)
        {
            case PeopleList.Phase.Loading:
                // Five placeholder rows in one card stand in while the first page loads.
                _list.Children.Add(PeopleKit.RowCard([.. Enumerable.Range(0, 5).Select(i => PeopleKit.RowSkeleton(i))]));
                break;
            case PeopleList.Phase.Failed:
                // Try again reloads with the box's current text, not the list's last query.
                _list.Children.Add(PeopleKit.Problem(list.Kind == SocialList.Followers ? Lang.T("Couldn’t load your followers") : Lang.T("Couldn’t load who you follow"), Lang.T("Check your connection and try again."), Lang.T("Try again"), () => list.LoadAsync(_search.Text.Trim()), true));
                break;
            // Every other phase, Ready included, draws the people. An empty result goes to
            // DrawEmpty instead.
            default:
                if (list.People.Count == 0) { DrawEmpty(list); break; }
                var rows = list.People.Select<SocialPerson, UIElement>(p => Row(p, list)).ToList();
                if (list.LoadingMore) rows.Add(PeopleKit.RowSkeleton(1)); // the next page, arriving
                _list.Children.Add(PeopleKit.RowCard(rows));
                // Show more is hidden while a page is already arriving, so this button can't start
                // MoreAsync a second time.
                if (list.HasMore && !list.LoadingMore)
                {
                    var more = ShopKit.Sx(Lang.T("Show more"), ShopKit.Look.Ghost, () => list.MoreAsync());
                    more.HorizontalAlignment = HorizontalAlignment.Center;
                    _list.Children.Add(more);
                }
                _list.Children.Add(PeopleKit.LockFoot(Lang.T("Only you can see this list. Nobody else sees who follows you."), "\uE72E"));
                break;
        }
    }

    /// <summary>
    /// The empty list: a welcome when nothing was searched, and a plain line
    /// when a search finds no one.
    /// </summary>
    private void DrawEmpty(PeopleList list)
    {
        // An empty query means the whole list, so the welcome text for that tab is shown instead
        // of a no-match line.
        if (list.Query.Length == 0) { _list.Children.Add(list.Kind == SocialList.Followers ? PeopleKit.Empty(Lang.T("No followers yet"), Lang.T("When someone follows you, they show here. Only you can see this list."), EmberMood.Happy) : PeopleKit.Empty(Lang.T("You don’t follow anyone yet"), Lang.T("Tap a face in the community, then Follow."), EmberMood.Happy)); return; }
        var none = Kit.Text(list.Kind == SocialList.Followers ? Lang.F("No one called “{0}” in your followers.", list.Query) : Lang.F("No one called “{0}” among who you follow.", list.Query), "SXBody", "SXText2Brush");
        none.HorizontalAlignment = HorizontalAlignment.Center;
        none.Margin = new(0, 24, 0, 0);
        _list.Children.Add(none);
    }

    private void DrawTabs()
    {
        // The strip is rebuilt from nothing on every Draw, so column definitions are cleared along
        // with the children.
        _tabs.Children.Clear(); _tabs.ColumnDefinitions.Clear();
        _tabs.Background = Theme.Get("SXSunkBrush");
        _tabs.HorizontalAlignment = HorizontalAlignment.Stretch;
        var items = new (SocialList Tab, string Text, PeopleList List)[]
        {
            (SocialList.Followers, Lang.T("Followers"), _followers),
            (SocialList.Following, Lang.T("Following"), _following),
        };
        for (var i = 0; i < items.Length; i++)
        {
            var (tab, word, group) = items[i];
            _tabs.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // A known total is shown with group separators, so 1234 reads "Followers 1,234" in the
            // current culture. A null total shows the word alone.
            var text = group.Total is { } count ? $"{word} {count:N0}" : word;
            var open = tab == _tab;
            var block = Kit.Nunito(text, 14, FontWeights.ExtraBold, open ? "SXTextBrush" : "SXText2Brush");
            block.HorizontalAlignment = HorizontalAlignment.Center;
            // Pressing the open tab does nothing, because Pick returns early.
            var chip = PeopleKit.Pressable(new Border { Height = 30, CornerRadius = new(9), Child = block, Background = open ? Theme.Get("SXSurfaceBrush") : Theme.Clear, BorderBrush = open ? Theme.Get("SXLineSoftBrush") : Theme.Clear, BorderThickness = new(1) }, () => Pick(tab), text);
            AutomationProperties.SetItemStatus(chip, open ? Lang.T("Selected") : "");
            Grid.SetColumn(chip, i);
            _tabs.Children.Add(chip);
        }
    }

    private Grid Row(SocialPerson p, PeopleList list)
    {
        // NewIds marks people as new. Only the followers note uses the "new" wording, but the row
        // gets the flag on either tab.
        var fresh = list.NewIds.Contains(p.UserId);
        // Friends takes precedence over the list kind when choosing the note.
        var note = p.Friends ? Lang.T("Friends")
                 : list.Kind == SocialList.Followers ? (fresh ? Lang.T("Follows you · new") : Lang.T("Follows you"))
                 : Lang.T("You follow");
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        // On Followers, the inline button is a follow-back, shown only when you don't follow them
        // yet. On Following, it is an unfollow behind a confirmation, shown only for people who
        // aren't friends. Friends unfollow from the menu.
        if (list.Kind == SocialList.Followers && !p.YouFollow)
            actions.Children.Add(PeopleKit.Follow(FollowState.FollowBack, true, () => Apply(SocialChange.Follow, p, list)));
        else if (list.Kind == SocialList.Following && !p.Friends)
            actions.Children.Add(PeopleKit.Follow(FollowState.Following, true, () => Ask(PersonAsk.Unfollow, p.Name, c => Apply(c, p, list))));
        var menu = new MenuFlyout();
        menu.Items.Add(PeopleKit.MenuItem(Lang.T("View profile"), "\uE77B", () => Host.OpenPerson(p.UserId, p.Name), false));
        // Unfollowing a friend asks with PersonAsk.UnfollowFriends rather than PersonAsk.Unfollow.
        if (p.YouFollow) menu.Items.Add(PeopleKit.MenuItem(Lang.T("Unfollow"), "\uE8FA", () => Ask(p.Friends ? PersonAsk.UnfollowFriends : PersonAsk.Unfollow, p.Name, c => Apply(c, p, list)), false));
        if (list.Kind == SocialList.Followers) menu.Items.Add(PeopleKit.MenuItem(Lang.T("Remove follower"), "\uE8F8", () => Ask(PersonAsk.Remove, p.Name, c => Apply(c, p, list)), false));
        menu.Items.Add(PeopleKit.MenuItem(Lang.F("Block {0}", p.Name), "\uE8F8", () => Ask(PersonAsk.Block, p.Name, c => Apply(c, p, list)), true));
        actions.Children.Add(PeopleKit.More(menu));
        return PeopleKit.PersonRow(p, note, p.Friends, fresh, () => Host.OpenPerson(p.UserId, p.Name), actions);
    }

    private async void Apply(SocialChange change, SocialPerson p, PeopleList list)
    {
        // A non-null result is a refusal: it is shown, and the other list is left alone.
        if (await list.ApplyAsync(change, p) is { } refusal) { Say(Refusal(refusal)); return; }
        Say(Done(change, p.Name, p.FollowsYou));
        // What you do in one list is readable from the other: following someone
        // may make them a friend, and you may follow someone who already follows
        // you. If the other list has been read, it can no longer be right, so it
        // is refreshed rather than shown stale.
        var other = list.Kind == SocialList.Followers ? _following : _followers;
        // Only a Ready list reloads, keeping its own last query. A list in any other phase is left
        // as it is.
        if (other.State == PeopleList.Phase.Ready) await other.LoadAsync(other.Query);
    }
}
