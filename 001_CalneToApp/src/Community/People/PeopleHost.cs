/*
 * Keeps a stack of page factories, each with the place it was opened from, and shows pages through
 * delegates the caller supplies. OpenPerson, OpenPeople and OpenInbox push a factory and show a
 * freshly built page. Back rebuilds the page below, or hands the saved origin to the leave
 * delegate. Every page gets the same account, social actions, inbox and follower-seen pair, all
 * built from one live link. PeoplePageBase gives each page a root grid holding the body, at most
 * one sheet above it, and one message.
 */
using Microsoft.UI.Xaml; using Microsoft.UI.Xaml.Controls; using Microsoft.UI.Xaml.Input;
using CalneTo.App.Services; using CalneTo.App.Shell; using CalneTo.Core.Community.People;
using CalneTo.Core.Kip; using CalneTo.Core.Navigation;

namespace CalneTo.App.Community.People;

/// <summary>People, opened from anywhere: a person’s page, the following/followers list, and the
/// request inbox.</summary>
public sealed class PeopleHost
{
    /// <summary>The live one.</summary>
    public static PeopleHost? Current { get; private set; }

    internal Account Account { get; }

    internal Action SignIn { get; }

    internal PeopleSocial Social { get; }

    internal InboxCenter Inbox { get; }

    /// <summary>The follower count already acted on, and how to mark more — see
    /// <see cref="PeopleLink.FollowersSeen"/>.</summary>
    internal (Func<long> Count, Action<long> Mark) Seen { get; }

    /// <summary>
    /// Factories are stored instead of built pages, so Back and Redraw call the factory again and
    /// get a new element each time.
    /// </summary>
    readonly PageStack<Func<UIElement>, PageOrigin> _stack = new();

    /// <summary>
    /// _show puts a page on screen. _here is handed to the stack on every push. _leave receives the
    /// origin when Back has no page to return to.
    /// </summary>
    readonly Action<UIElement> _show;
    readonly Func<PageOrigin> _here;
    readonly Action<PageOrigin> _leave;

    public PeopleHost(
        Account account, Action<UIElement> show, Func<PageOrigin> here, Action<PageOrigin> leave, Action signIn)
    {
        Account = account;
        SignIn = signIn;
        _show = show;
        _here = here;
        _leave = leave;
        // One link for both, and one viewer for everything that asks who is looking.
        var live = PeopleLink.Live(account);
        // A function, not a value, so each caller asks PeopleLink for the viewer at the moment it
        // needs one.
        Func<PeopleViewer> viewer = () => PeopleLink.Viewer(account);
        Social = new(live, viewer);
        Inbox = new(live);
        // The viewer's Id is read through the lambda each time, so the seen count follows whoever
        // is viewing then.
        Seen = PeopleLink.FollowersSeen(() => viewer().Id);
        // Set last. A newly constructed host replaces the previous one, and nothing shown here
        // clears it.
        Current = this;
    }

    /// <summary>Back one page, or out to where the stack was opened from.</summary>
    internal void Back()
    {
        // If the stack cannot step back, or the page under the top is null, control leaves through
        // _leave with the origin the stack gives back.
        if (_stack.Back(out var page, out var origin) && page is not null) _show(page()); else _leave(origin);
    }

    public bool Showing => _stack.Count > 0;

    /// <summary>
    /// Null when the stack is empty or the stack has no origin.
    /// </summary>
    public Place? From => _stack.Count > 0 ? _stack.Origin?.Place : null;

    /// <summary>
    /// The factory runs once here to show the page, and again on every later Back or Redraw that
    /// lands on it.
    /// </summary>
    void Push(string key, Func<UIElement> page) { _stack.Push(key, page, _here); _show(page()); }

    /// <summary>Opens a person’s page.</summary>
    public void OpenPerson(string userId, string name = "") =>
        Push("person:" + userId, () => new PersonPage(this, userId, name));

    /// <summary>
    /// Followers unless following is true. Both lists push under the same key "people".
    /// </summary>
    public void OpenPeople(bool following = false) =>
        Push("people", () => new PeoplePage(this, following ? SocialList.Following : SocialList.Followers));

    public void OpenInbox() => Push("inbox", () => new InboxPage(this));

    /// <summary>Shows the page on top of the stack again.</summary>
    public void Redraw() { if (_stack.Top is { } page) _show(page()); }

    public void Forget() => _stack.Forget();
}

/// <summary>The frame every people page sits in: a body, one sheet over it at a time, and a
/// passing message.</summary>
internal abstract class PeoplePageBase : UserControl
{
    protected PeopleHost Host { get; }

    /// <summary>
    /// NotFollowable and Gone share one message, and any unlisted refusal gets the generic connection
    /// message.
    /// </summary>
    public static string Refusal(SocialRefusal r) => r switch
    {
        // A brake, so it says how long rather than that it’s broken.
        SocialRefusal.TooMany => Core.Languages.Lang.T("You’ve done that a lot just now. Try again in a few minutes."),
        SocialRefusal.FollowingLimit => Core.Languages.Lang.T("You follow 2,000 people, the most there can be. Unfollow someone first."),
        SocialRefusal.NotFollowable or SocialRefusal.Gone => Core.Languages.Lang.T("You can’t follow this person."),
        SocialRefusal.NotBlockable => Core.Languages.Lang.T("This account can’t be blocked."),
        SocialRefusal.Unavailable => Core.Languages.Lang.T("This isn’t available right now. Try again later."),
        SocialRefusal.SignIn => Core.Languages.Lang.T("Sign in to do that."),
        _ => Core.Languages.Lang.T("Couldn’t do that. Check your connection and try again."),
    };

    /// <summary>What happened, named afterwards — <paramref name="nowFriends"/> only mattering for a follow.</summary>
    public static string Done(SocialChange change, string name, bool nowFriends) => change switch
    {
        SocialChange.Follow => nowFriends ? Core.Languages.Lang.F("You and {0} are friends", name) : Core.Languages.Lang.F("You follow {0}", name),
        SocialChange.Unfollow => Core.Languages.Lang.F("You unfollowed {0}", name),
        SocialChange.RemoveFollower => Core.Languages.Lang.F("{0} no longer follows you", name),
        SocialChange.Block => Core.Languages.Lang.F("{0} is blocked", name),
        _ => Core.Languages.Lang.F("{0} is unblocked", name),
    };

    /// <summary>Asks before a change to someone, in a sheet, and runs it once they agree.</summary>
    protected void Ask(PersonAsk ask, string name, Action<SocialChange> run)
    {
        // Only Remove and Block are marked destructive. The default arm covers Unblock and any
        // other value.
        var (title, body, action, destructive, change) = ask switch
        {
            PersonAsk.Unfollow => (Core.Languages.Lang.F("Unfollow {0}?", name),
                Core.Languages.Lang.T("They aren’t told."),
                Core.Languages.Lang.T("Unfollow"), false, SocialChange.Unfollow),
            PersonAsk.UnfollowFriends => (Core.Languages.Lang.F("Unfollow {0}?", name),
                Core.Languages.Lang.T("You won’t be friends anymore, so you can’t mention each other. They aren’t told."),
                Core.Languages.Lang.T("Unfollow"), false, SocialChange.Unfollow),
            PersonAsk.Remove => (Core.Languages.Lang.F("Remove {0} from your followers?", name),
                Core.Languages.Lang.T("They stop following you and aren’t told. They can follow you again. To stop that, block them."),
                Core.Languages.Lang.T("Remove"), true, SocialChange.RemoveFollower),
            PersonAsk.Block => (Core.Languages.Lang.F("Block {0}?", name),
                Core.Languages.Lang.T("You won’t see their messages or reactions, on any device. You stop following each other and can’t mention each other. They can’t open your profile.\n\nThey aren’t told. You can unblock them in Settings."),
                Core.Languages.Lang.T("Block"), true, SocialChange.Block),
            _ => (Core.Languages.Lang.F("Unblock {0}?", name),
                Core.Languages.Lang.T("Their messages show again. You won’t follow each other unless you both choose to again."),
                Core.Languages.Lang.T("Unblock"), false, SocialChange.Unblock),
        };
        // Confirming passes the change chosen above to run. Cancelling only closes the sheet.
        ShowSheet(PeopleKit.Dialog(title, body, action, destructive, () => run(change), CloseSheet));
    }

    protected PeoplePageBase(PeopleHost host)
    {
        Host = host;
        // The body layer goes in first, so sheets and messages added to _root later sit above it.
        _root.Children.Add(_layer);
        Content = _root;
        Background = Theme.Get("SXPageBrush");
        // Back closes an open sheet first, and only calls host.Back when no sheet is showing.
        PeopleKit.BackKey(this, () => _sheet is not null, CloseSheet, () => host.Back());
    }

    /// <summary>
    /// Replaces only the body, so an open sheet or message stays.
    /// </summary>
    protected void SetBody(UIElement body) { _layer.Children.Clear(); _layer.Children.Add(body); }

    readonly Grid _root = new(), _layer = new();
    FrameworkElement? _sheet;
    Border? _toast;

    /// <summary>One at a time.</summary>
    protected bool SheetOpen => _sheet is not null;

    protected void ShowSheet(FrameworkElement sheet)
    {
        // Closing first keeps the rule of one sheet at a time, so a second ShowSheet replaces the
        // first.
        CloseSheet();
        _sheet = sheet;
        sheet.TabFocusNavigation = KeyboardNavigationMode.Cycle;
        // The body ignores pointer input while a sheet is up. CloseSheet turns it back on.
        _layer.IsHitTestVisible = false;
        _root.Children.Add(sheet);
    }

    protected void CloseSheet()
    {
        // Safe to call with no sheet open: it still resets the body to take input.
        if (_sheet is not null) _root.Children.Remove(_sheet);
        _sheet = null;
        _layer.IsHitTestVisible = true;
    }

    /// <summary>
    /// Async void, so callers do not wait for it. The message is removed 2600 ms later, but only if
    /// it is still the current one.
    /// </summary>
    protected async void Say(string text)
    {
        if (_toast is not null) _root.Children.Remove(_toast);
        var m = Shop.ShopKit.Toast(text);
        m.VerticalAlignment = VerticalAlignment.Bottom;
        m.Margin = new Thickness(0, 0, 0, 24);
        _toast = m;
        _root.Children.Add(m);
        await Task.Delay(2600);
        // If Say("A") is followed 1 s later by Say("B"), A's timer finds B in _toast at 2.6 s and
        // leaves B on screen. B goes at 3.6 s.
        if (_toast == m) { _root.Children.Remove(m); _toast = null; }
    }

    /// <summary>Shows a ready-made message, until it is taken away — <see cref="Unsay"/>
    /// does that.</summary>
    protected void SayWith(Border toast)
    {
        // No timer here. The message stays until Unsay, another SayWith, or a Say replaces it.
        if (_toast is not null) _root.Children.Remove(_toast);
        _toast = toast;
        _root.Children.Add(toast);
    }

    /// <summary>Takes the message away — see <see cref="SayWith"/>.</summary>
    protected void Unsay()
    {
        // Removes whichever message is current, including one shown by Say. That message's later
        // timer then finds _toast changed and does nothing.
        if (_toast is not null) _root.Children.Remove(_toast);
        _toast = null;
    }
}
