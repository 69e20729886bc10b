/*
 * Shows one note for one browser. A later call for the same browser refreshes the face only if the
 * state changed, then places the note again. Place either puts the note beside the browser's top
 * frame or, once the person has dragged it, keeps the dragged spot clamped to the work area.
 * _placed remembers the last box applied, so an unchanged box never moves the window. SetFace
 * hooks a pointer handler that starts a native move and records a drag only when the frame
 * actually shifted. Hide and the Closed handler both reset the shared state; the handler does so
 * only if the closed window is still the current one.
 */
using System;
using CalneTo.Core.Extension;
using Windows.Graphics;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml.Input;
using WinRT.Interop;
using Microsoft.UI.Xaml;

namespace CalneTo.App.Agent;

// The note beside the browser. An always-on-top window kept out of the
// switchers and shown without taking the front. It is placed beside the
// browser's frame; once the person drags it, it stays where it was put and is
// only kept inside the work area.
internal sealed class DoorGuideWindow
{
    /// <summary>
    /// Both values are in view units and are multiplied by the window's display scale in Place.
    /// </summary>
    const double Width = 360, Margin = 16;

    Window? _window;
    (LockedBrowser, DoorGuideState)? _shown;
    /// <summary>
    /// The last box applied, in pixels, which Place compares against to avoid moving the window for
    /// nothing.
    /// </summary>
    GuidePlacement.Box? _placed;
    bool _userMoved;       // dragged: stay where the person put it

    public event Action<LockedBrowser, DoorGuideAction>? Pressed;
    public bool Showing => _window is not null;

    public void Show(LockedBrowser browser, DoorGuideState state, IntPtr beside)
    {
        // For the same browser the window is kept, and with it _userMoved, so a drag survives
        // state changes.
        if (_window is not null && _shown is { } s && s.Item1 == browser)
        {
            if (_shown != (browser, state))
            {
                _shown = (browser, state);
                SetFace(_window, browser, state);
            }
            Place(_window, state, beside);
            return;
        }

        // A different browser starts fresh: the old note closes and its drag is forgotten.
        Hide();
        var window = new Window { Title = DoorWords.GuideName };
        SetFace(window, browser, state);
        var app = window.AppWindow;
        app.IsShownInSwitchers = false;
        AgentFrame.Keep(window, true);    // asked before it appears
        if (app.Presenter is OverlappedPresenter presenter)
            presenter.IsAlwaysOnTop = true;
        window.Closed += (_, _) =>
        {
            // Hide clears _window before closing, so this handler only resets state when the
            // window closes some other way while still current.
            if (_window == window) { _window = null; _shown = null; _placed = null; _userMoved = false; }
        };
        _window = window;
        _shown = (browser, state);
        _userMoved = false;
        Place(window, state, beside);
        // Placed before it is shown, so it appears in its final spot.
        app.Show(false);              // shown without taking the front
    }

    void SetFace(Window window, LockedBrowser browser, DoorGuideState state)
    {
        // The callback captures this browser, so presses report the browser the face was built
        // for.
        var face = DoorFaces.Guide(browser, state, a => Pressed?.Invoke(browser, a));
        face.AddHandler(UIElement.PointerPressedEvent, new PointerEventHandler((_, e) =>
        {
            if (_window != window) return;        // hidden since: not ours anymore
            if (!e.GetCurrentPoint(face).Properties.IsLeftButtonPressed) return;
            // A left press not taken by a control drags the note.
            var handle = WindowNative.GetWindowHandle(window);
            var before = AgentNative.FrameOf(handle);
            AgentNative.StartMove(handle);
            var after = AgentNative.FrameOf(handle);
            // A shift of more than one pixel on either axis counts as a drag. For example, a frame
            // moving from (100,200) to (101,202) counts because Y moved by 2.
            if (before is { } b && after is { } a && (Math.Abs(a.X - b.X) > 1 || Math.Abs(a.Y - b.Y) > 1))
            {
                _userMoved = true;
                _placed = new GuidePlacement.Box(a.X, a.Y, a.Width, a.Height);
            }
        }), handledEventsToo: false);
        window.Content = face;
    }

    void Place(Window window, DoorGuideState state, IntPtr beside)
    {
        var handle = WindowNative.GetWindowHandle(window);
        if (_userMoved)
        {
            // If the current frame cannot be read, the note is left where it is.
            if (AgentNative.FrameOf(handle) is not { } current) return;
            var work = AgentNative.WorkAreaOf(handle) is { } w ? w : new AgentNative.Display(0, 0, 1920, 1040, true);
            // Height follows the state's face at the current scale, capped at the work area's
            // height, while the dragged width is kept.
            var currentHeight = (int)Math.Min(Math.Round(DoorFaces.GuideHeight(state) * AgentNative.Scale(handle)), work.Height);
            var placed = GuidePlacement.Clamp(new GuidePlacement.Box(current.X, current.Y, current.Width, currentHeight), new GuidePlacement.Box(work.X, work.Y, work.Width, work.Height));
            if (_placed is { } p && !GuidePlacement.Moved(p, placed)) return;
            _placed = placed;
            window.AppWindow.MoveAndResize(new RectInt32(placed.X, placed.Y, placed.Width, placed.Height));
            return;
        }

        var top = AgentNative.TopFrameOf(beside);
        // The browser's top frame, when one is found, also decides which work area is used;
        // otherwise the given window decides it.
        var scope = top is { } t ? t.Item1 : beside;
        var area = AgentNative.WorkAreaOf(scope) is { } wa ? wa : new AgentNative.Display(0, 0, 1920, 1040, true);
        var scale = AgentNative.Scale(handle);
        // At scale 1.5 the width becomes 540 and the margin 24.
        var width = (int)Math.Round(Width * scale);
        var height = (int)Math.Min(Math.Round(DoorFaces.GuideHeight(state) * scale), area.Height);
        var margin = (int)Math.Round(Margin * scale);

        var fallback = new GuidePlacement.Box(area.X, area.Y, area.Width, area.Height);
        var browserFrame = top is { } f
            ? new GuidePlacement.Box(f.Item2.X, f.Item2.Y, f.Item2.Width, f.Item2.Height)
            : (GuidePlacement.Box?)null;
        var frame = GuidePlacement.Frame(width, height, browserFrame, fallback, margin, false);
        if (_placed is { } prev && !GuidePlacement.Moved(prev, frame)) return;   // no flicker
        _placed = frame;
        window.AppWindow.MoveAndResize(new RectInt32(frame.X, frame.Y, frame.Width, frame.Height));
    }

    public void Hide()
    {
        // Fields are cleared before Close, so the Closed handler sees a different window and
        // leaves the next Show a clean start.
        var window = _window;
        _window = null;
        _shown = null;
        _placed = null;
        _userMoved = false;
        window?.Close();
    }
}
