/*
 * Keeps a stack of routes for the Threads section and turns the top one into a page through Make,
 * handing it to the show callback from the parent. When Back empties the stack, the leave callback
 * runs instead. Make builds a fresh page on every Open, Redraw and Back, so each view is built
 * against the hub of the account's current session. The newest host registers itself as Current
 * when it is constructed.
 */
namespace CalneTo.App.Community.Threads;

using System;
using System.Collections.Generic;
using Microsoft.UI.Xaml;
using CalneTo.App.Services;
using CalneTo.Core.Community.Threads;

/// <summary>
/// The Threads section's navigation: one surface that re-draws from a stack of views — the
/// communities, one room, your threads and one thread. Back pops the stack, then leaves for
/// the page Threads was entered from.
/// </summary>
/// <remarks>
/// The parent shows whatever <b>Make</b> built and leaves when there is nowhere left to go.
/// Every view is built against <see cref="ThreadsHub" /> as it is at that moment.
/// </remarks>
public sealed class ThreadsHost {
    readonly Action<UIElement> _show;
    readonly Action _leave;
    /// <summary>
    /// Set by every constructor, so the last host built wins. Nothing here clears it.
    /// </summary>
    public static ThreadsHost? Current { get; private set; }
    internal Account Account { get; }
    internal Action SignIn { get; }

    /// <summary>
    /// The reader the host is CURRENTLY about — always the account's current session, so a
    /// view built now can never show the reader who asked for it before.
    /// </summary>
    internal ThreadsHub Hub => ThreadsLink.Hub(Account);

    /// <summary>
    /// Holds routes, not pages, with the innermost view last. Pages are rebuilt from it each time.
    /// </summary>
    readonly List<ThreadsRoute> _stack = new();

    public ThreadsHost(Account account, Action<UIElement> show, Action leave, Action signIn) {
        Account = account;
        SignIn = signIn;
        _show = show;
        _leave = leave;
        Current = this;
    }

    /// <summary>Pushes a route and shows it.</summary>
    public void Open(ThreadsRoute route) {
        // Routes are pushed as they come. Opening the same route twice takes two Backs to undo.
        _stack.Add(route);
        _show(Make(route));
    }

    /// <summary>Opens one thread, telling the hub it is being opened first.</summary>
    internal void Open(CommunityThread thread) {
        // The hub hears of the thread before its route is pushed and the page is built.
        Hub.Opening(thread);
        Open(ThreadsRoute.OneThread(thread.Id));
    }

    /// <summary>Whether a view inside Threads is on the stack.</summary>
    public bool Showing => _stack.Count > 0;

    /// <summary>Re-draws the innermost view, if there is one.</summary>
    public void Redraw() {
        // Builds a new page instance for the top route, not a refresh of the old one.
        if (_stack.Count > 0) _show(Make(_stack[^1]));
    }

    /// <summary>Discards the stack, so back then means "leave".</summary>
    public void Forget() => _stack.Clear();

    /// <summary>Backs out of the innermost room or thread; with nothing left inside it, leaves
    /// for the page Threads was entered from.</summary>
    internal void Back() {
        // On an empty stack, nothing is popped and the host leaves at once.
        if (_stack.Count > 0) _stack.RemoveAt(_stack.Count - 1);
        if (_stack.Count > 0) _show(Make(_stack[^1]));
        else _leave();
    }

    /// <summary>
    /// Any kind not listed, including the one-thread route, builds a ThreadPage from the route's
    /// Id.
    /// </summary>
    UIElement Make(ThreadsRoute route) => route.Kind switch {
        ThreadsRouteKind.Communities => new CommunitiesPage(this),
        ThreadsRouteKind.Community => new OneCommunityPage(this, route.Id),
        ThreadsRouteKind.Mine => new MyThreadsPage(this),
        _ => new ThreadPage(this, route.Id),
    };
}
