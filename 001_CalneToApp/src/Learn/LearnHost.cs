/*
 * Hosts the Learn section as a stack of routes, with the page for the top route as its only
 * content. Open pushes a route and Back pops one, and each then builds a fresh page for the new
 * top through PageFor. An empty stack shows the library, and Back on an empty stack hands control
 * to the doors' Leave. Pages receive Open and Back as callbacks, so all movement goes through this
 * stack, and Alt+Left calls Back too.
 */
using System.Collections.Generic;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using CalneTo.App.Shop;
using Windows.System;
using CalneTo.Core.Learn;

namespace CalneTo.App.Learn;

/// <summary>
/// The Learn mode's one surface. It holds the navigation stack and shows the page for
/// the top of it.
/// <para>
/// Back walks the stack. When the stack is empty it calls <see cref="LearnDoors.Leave"/>.
/// <see cref="Open"/> ignores a move onto what is already on top, so the same room is
/// never stacked twice.
/// </para>
/// </summary>
internal sealed class LearnHost : UserControl
{
    private readonly LearnModel _model;
    private readonly LearnDoors _doors;
    private LearnPage? _page;
    /// <summary>
    /// The last element is the top, which is the page on screen. The library is never stored and
    /// appears whenever the list is empty.
    /// </summary>
    private readonly List<LearnRoute> _stack = [];

    public LearnHost(
        LearnModel model, LearnDoors doors,
        IEnumerable<LearnRoute>? stack = null, LessonPage? page = null)
    {
        (_model, _doors) = (model, doors);

        // Alt+Left steps back.
        IsTabStop = false;
        // Menu is the Alt key, so this fires on Alt+Left anywhere inside the host.
        var back = new KeyboardAccelerator
        {
            Key = VirtualKey.Left,
            Modifiers = VirtualKeyModifiers.Menu,
        };
        back.Invoked += (_, e) =>
        {
            // Marking the event handled stops the key press from being processed further.
            e.Handled = true;
            Back();
        };
        KeyboardAccelerators.Add(back);
        // Hidden placement keeps the shortcut from being shown in tooltips.
        KeyboardAcceleratorPlacementMode = KeyboardAcceleratorPlacementMode.Hidden;

        // A held stack reopens where the learner was; a lesson on top opens at the
        // page they were on.
        if (stack is not null) _stack.AddRange(stack);
        // Only this first page of a unit receives the held page. A unit opened later through
        // PageFor passes null and starts fresh.
        var shown = _stack.Count > 0 ? _stack[^1] : (LearnRoute?)null;
        Show(shown is { Kind: LearnRoute.Kinds.Lesson } unit
            ? new LessonView(unit.Key, model, doors, Back, page, null, null)
            : PageFor(shown));
    }

    /// <summary>
    /// Moves to a course or a lesson. Opening what is already on top does nothing.
    /// </summary>
    public void Open(LearnRoute route)
    {
        // Same room twice is one room.
        if (_stack.Count > 0 && _stack[^1] == route) return;

        // Only the top is compared, so a route already lower in the stack can still be pushed
        // again.
        _stack.Add(route);
        Show(PageFor(route));
    }

    /// <summary>
    /// Steps back a page; with nothing left on the stack, leaves Learn.
    /// </summary>
    public void Back()
    {
        // An empty stack means the library is on screen, so Back from the library leaves Learn.
        if (_stack.Count == 0)
        {
            _doors.Leave();
            return;
        }

        _stack.RemoveAt(_stack.Count - 1);
        // Popping the last route shows the library rather than leaving. A second Back then leaves.
        Show(PageFor(_stack.Count > 0 ? _stack[^1] : null));
    }

    /// <summary>Draws the page on screen again.</summary>
    public void Redraw() => _page?.Draw();

    /// <summary>The app resumed: the model catches up.</summary>
    public void Resumed() => _model.ResumeAsync();

    /// <summary>
    /// A null route, or one of any other kind, falls to the library page. Course and library pages
    /// get both Open and Back, while lesson views get only Back.
    /// </summary>
    private LearnPage PageFor(LearnRoute? route) => route switch
    {
        { Kind: LearnRoute.Kinds.Course } c =>
            new CoursePage(c.Key, _model, _doors, Open, Back),

        { Kind: LearnRoute.Kinds.Lesson, Key: var key } =>
            new LessonView(key, _model, _doors, Back, null, null, null),

        _ => new LibraryPage(_model, _doors, Open, Back),
    };

    private void Show(LearnPage page)
    {
        _page = page;
        // Replacing Content drops the previous page, because every move builds a new page instead
        // of reusing one.
        Content = page;

        // Once the page is loaded, focus its first focusable control.
        page.Loaded += (_, _) =>
        {
            // Only a Control can take focus here. If the first focusable element is not one, focus
            // stays where it was.
            if (FocusManager.FindFirstFocusableElement(page) is Control first)
                first.Focus(FocusState.Programmatic);
        };
    }
}
