/*
 * Covers every display with a window built from the same face for the current state, or, when
 * called again for the same process, swaps only the face on a state change and raises the covers
 * again. Any other call to Show first hides the old set and then builds a new one. Hide raises a
 * flag so the Closing handlers let its own closes through. Every other close is cancelled and
 * raised as CloseBrowser instead. Show and Raise both end by activating the main cover.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using CalneTo.Core.Extension;
using Windows.Graphics;
using WinRT.Interop;

namespace CalneTo.App.Agent;

// One cover window per display, always on top and kept out of the switchers.
// Every cover shows the same face for the current state; pressing its action
// is reported through Pressed. A cover is not closed by the person: trying to
// close it asks for the browser to be closed instead.
internal sealed class DoorCoverWindows
{
    /// <summary>
    /// Holds the open covers, so Showing is true exactly while this list has any.
    /// </summary>
    readonly List<Window> _windows = new();
    Window? _main;
    /// <summary>
    /// True only while Hide is closing the covers. At all other times a close is refused.
    /// </summary>
    bool _letGo;

    public event Action<DoorCoverAction>? Pressed;
    public event Action? CloseBrowser;
    public bool Showing => _windows.Count > 0;
    /// <summary>
    /// The process being covered. It is 0 after Hide.
    /// </summary>
    public uint Covered { get; private set; }
    public DoorCoverState? State { get; private set; }

    public void Show(uint process, DoorCoverState state)
    {
        if (Showing && Covered == process)
        {
            if (State != state)
            {
                State = state;
                foreach (var window in _windows)
                    window.Content = DoorFaces.Cover(state, Press);
            }
            Raise();   // already covering this process: keep it on top
            return;
        }

        // Hiding first lets the old covers close through the let-go path instead of asking for the
        // browser to be closed.
        Hide();
        Covered = process;
        State = state;

        var displays = AgentNative.Displays();
        // With no display reported, one 1920x1080 primary area stands in so that at least one
        // cover exists.
        if (displays.Count == 0) displays.Add(new AgentNative.Display(0, 0, 1920, 1080, true));

        Window? main = null;
        foreach (var d in displays)
        {
            // Each window needs its own face, because one XAML element cannot be the content of
            // two windows.
            var content = DoorFaces.Cover(state, Press);
            var window = new Window { Content = content, Title = "CalneTo" };
            var app = window.AppWindow;
            app.IsShownInSwitchers = false;
            AgentFrame.Keep(window, false);               // asked before it appears
            if (app.Presenter is OverlappedPresenter presenter)
                presenter.IsAlwaysOnTop = true;
            app.MoveAndResize(new RectInt32(d.X, d.Y, d.Width, d.Height));

            app.Closing += (_, e) =>
            {
                if (_letGo) return;
                e.Cancel = true;                 // a cover is not closed
                CloseBrowser?.Invoke();           // the browser is closed instead
            };

            _windows.Add(window);
            // The primary cover is left for the Activate below. The other covers appear without
            // taking activation.
            if (d.Primary) main = window; else app.Show(false);
        }

        // If no display is marked primary, the last cover becomes the main one.
        _main = main ?? _windows.LastOrDefault();
        _main?.Activate();
    }

    void Press(DoorCoverAction action) => Pressed?.Invoke(action);

    // Re-asserts the top for every cover and activates the main one.
    public void Raise()
    {
        foreach (var window in _windows)
        {
            var app = window.AppWindow;
            if (app.Presenter is OverlappedPresenter presenter)
            {
                // Turning the setting off and on again asserts the top afresh, even though it is
                // already set.
                presenter.IsAlwaysOnTop = false;
                presenter.IsAlwaysOnTop = true;
                AgentNative.Frameless(WindowNative.GetWindowHandle(window), false);
            }
        }
        _main?.Activate();
    }

    public void Hide()
    {
        // Cleared again after the closes, so any later close is refused and turned into
        // CloseBrowser.
        _letGo = true;
        foreach (var window in _windows) window.Close();
        _windows.Clear();
        _main = null;
        _letGo = false;
        Covered = 0;
        State = null;
    }
}
