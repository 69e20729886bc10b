/*
 * Shows the notifications held by InboxCenter. Draw rebuilds _list from the center's State,
 * grouping items into day sections with InboxLogic, and ends with a loading ring, a show-more
 * button or a hint. While loaded, Draw is hooked to the center's Changed event, and construction,
 * F5 and the retry button all call OpenAsync. A delete happens in two steps: Delete marks the item
 * at once, then commits five seconds later. ShowToast puts up the undo toast once per deleted Id,
 * along with any notice. Tapping a row opens a member directly or hands the landing to Land.
 */
using CalneTo.App.Shop;
using CalneTo.Core.Community.People;
using CalneTo.Core.Languages;
using CalneTo.Core.Journey;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Windows.System;
using static CalneTo.Core.Languages.Lang;

namespace CalneTo.App.Community.People;

/// <summary>
/// Your most recent notifications, grouped by day. Right-clicking a notification deletes it, with
/// an undo that stays open for a few seconds before the deletion is committed.
/// </summary>
internal sealed class InboxPage : PeoplePageBase
{
    private const double ColumnWidth = 680;

    private readonly InboxCenter _inbox;
    private readonly StackPanel _list = new() { Spacing = 8 };
    private readonly TimeZoneInfo _zone = TimeZoneInfo.Local;
    /// <summary>
    /// The last notice said, so the same text isn't said again on a redraw.
    /// </summary>
    private string? _shownNotice;
    /// <summary>
    /// Id of the item whose undo toast is showing, so redraws don't stack the toast again.
    /// </summary>
    private string? _undoFor;

    /// <summary>
    /// Asked with where a tapped notification points, for the landings this page does not open
    /// itself.
    /// </summary>
    public static Action<InboxLanding>? Land { get; set; }

    public InboxPage(PeopleHost host) : base(host)
    {
        _inbox = host.Inbox;
        SetBody(PeopleKit.Column(PeopleKit.Head(host.Back, T("Inbox")), _list, ColumnWidth, 8));

        Unloaded += (_, _) =>
        {
            _inbox.Changed -= Draw;
            // The center is told the page has closed each time the page unloads.
            _inbox.Closed();
        };

        // This page also cycles and survives inside a container, so Changed is unhooked first and
        // never left hooked once for every time someone came back.
        Loaded += (_, _) =>
        {
            _inbox.Changed -= Draw;
            _inbox.Changed += Draw;
            Draw();
        };

        var f5 = new KeyboardAccelerator
        {
            Key = VirtualKey.F5,
        };
        f5.Invoked += (sender, e) =>
        {
            e.Handled = true;
            _ = _inbox.OpenAsync();
        };
        KeyboardAccelerators.Add(f5);

        // Drawn once here so the body has content before OpenAsync, which runs without being
        // awaited.
        Draw();
        _ = _inbox.OpenAsync();
    }

    private void Draw()
    {
        _list.Children.Clear();

        // Loading and Failed return before ShowToast, so no toast or notice is raised from those
        // states.
        switch (_inbox.State)
        {
            case InboxCenter.Phase.Loading:
                _list.Children.Add(PeopleKit.InboxSkeleton());
                return;

            case InboxCenter.Phase.Failed:
                var why = _inbox.Failed switch
                {
                    InboxCenter.Failure.Offline => T("You’re offline. Check your connection and try again."),
                    InboxCenter.Failure.Session => T("Your session has ended. Sign in again to see your notifications."),
                    _ => T("Something went wrong on our side. Try again in a moment."),
                };
                _list.Children.Add(PeopleKit.Problem(T("Couldn’t load your inbox"), why, T("Try again"), () => _ = _inbox.OpenAsync(), true));
                return;
        }

        if (_inbox.Items.Count == 0)
        {
            _list.Children.Add(PeopleKit.Empty(T("Nothing here yet"), T("Replies, reactions and updates will show up here."), EmberMood.Wonder, EmberPose.Reassure));
            // ShowToast still runs here, so deleting the last notification still gets its undo
            // toast.
            ShowToast();
            return;
        }

        // One now is shared by the day grouping and every row time, so sections and times agree.
        var now = DateTimeOffset.Now;
        foreach (var (section, items) in InboxLogic.Days(_inbox.Items, now, _zone))
        {
            _list.Children.Add(PeopleKit.SectionHead(InboxLogic.Title(section)));

            List<UIElement> rows = [];
            rows.AddRange(items.Select(item => (UIElement)Row(item, section, now)));
            var card = PeopleKit.RowCard(rows, 14);
            card.Margin = new Thickness(0, 0, 0, 8);
            _list.Children.Add(card);
        }

        if (_inbox.LoadingMore)
        {
            _list.Children.Add(new ProgressRing { IsActive = true, Width = 24, Height = 24, HorizontalAlignment = HorizontalAlignment.Center });
        }
        else if (_inbox.HasMore)
        {
            var more = ShopKit.Sx(T("Show more"), ShopKit.Look.Ghost, () => _ = _inbox.MoreAsync(), true, true, null, false);
            more.HorizontalAlignment = HorizontalAlignment.Center;
            _list.Children.Add(more);
        }
        else
        {
            var hint = PeopleKit.LockFoot(T("Right-click a notification to delete it · you can undo"), "\uE8B0");
            hint.HorizontalAlignment = HorizontalAlignment.Center;
            _list.Children.Add(hint);
        }

        ShowToast();
    }

    private Grid Row(InboxItem item, InboxLogic.Section section, DateTimeOffset now)
    {
        // The dot shows for unread items and also for any Id in Dotted, even when read.
        var dot = !item.IsRead || _inbox.Dotted.Contains(item.Id);
        var time = InboxLogic.Time(item.CreatedMs, section, now, _zone);

        // A notification that names someone also opens that member from the person on its row.
        Action? tap = item.About is { } about
            ? () => Host.OpenPerson(about.Id, about.Name)
            : null;
        var row = PeopleKit.InboxRow(item, time, dot, () => Open(item), tap);
        Microsoft.UI.Xaml.Controls.MenuFlyout menu = new();
        menu.Items.Add(PeopleKit.MenuItem(T("Delete"), "\uE74D", () => Delete(item), danger: true));
        row.ContextFlyout = menu;
        return row;
    }

    private void Open(InboxItem item)
    {
        var landing = _inbox.Tapped(item);
        switch (landing.Kind)
        {
            case LandingKind.Profile:
                // The name comes from the landing, else from the member the notification names.
                if (landing.Id is { } memberId)
                {
                    // The name is empty when neither the landing nor the notification gives one.
                    Host.OpenPerson(memberId, landing.Name ?? item.About?.Name ?? "");
                    return;
                }
                break;

            // These are not opened from the inbox.
            case LandingKind.None or LandingKind.Chat:
                return;
        }

        Action<InboxLanding>? open = Land;
        if (open is null) return;
        open(landing);
    }

    private async void Delete(InboxItem item)
    {
        _inbox.Delete(item);

        // The commit follows the delay whatever happened in between. This method makes no check
        // for an undo.
        await Task.Delay(TimeSpan.FromSeconds(InboxCenter.UndoSeconds));
        await _inbox.CommitDelete(item);
    }

    private void ShowToast()
    {
        if (_inbox.Deleting is { } deleting)
        {
            // The toast is raised only when the deleting Id changes, and _undoFor then records
            // that Id.
            if (_undoFor != deleting.Id)
                SayWith(PeopleKit.UndoToast(T("Notification deleted"), _inbox.Undo));
            _undoFor = deleting.Id;
            return;
        }

        // Once nothing is being deleted, a toast still up is taken down.
        if (_undoFor is not null) Unsay();
        _undoFor = null;

        if (_inbox.Notice is { } notice && notice != _shownNotice)
        {
            _shownNotice = notice;
            // The notice is cleared on the center once taken, so it is said only once.
            _inbox.Notice = null;
            Say(notice);
        }
    }
}
