/*
 * Strips a window's frame and keeps it stripped. The overlapped presenter loses its border, title
 * bar, resizing, maximising and minimising. AgentNative.Frameless is applied to the native handle
 * at once, then again on every activation and on every visibility, presenter, size or position
 * change.
 */
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using WinRT.Interop;

namespace CalneTo.App.Agent;

/// <summary>
/// Keeps the agent's windows frameless, with or without rounded corners.
/// </summary>
internal static class AgentFrame
{
    /// <summary>
    /// Makes a window frameless and keeps it that way. The border and title bar are removed,
    /// the window cannot be resized, maximised or minimised, and the frame is applied again
    /// whenever the window is activated or its visibility, presenter, size or position changes.
    /// </summary>
    public static void Keep(Window window, bool round)
    {
        var app = window.AppWindow;
        // Only an overlapped presenter has these settings; with any other presenter only the
        // native step runs.
        if (app.Presenter is OverlappedPresenter presenter)
        {
            presenter.SetBorderAndTitleBar(hasBorder: false, hasTitleBar: false);
            presenter.IsResizable = false;
            presenter.IsMaximizable = false;
            presenter.IsMinimizable = false;
        }
        // The handle is taken once and captured by both handlers below.
        var handle = WindowNative.GetWindowHandle(window);
        AgentNative.Frameless(handle, round);
        window.Activated += (_, _) => AgentNative.Frameless(handle, round);
        app.Changed += (_, change) =>
        {
            if (change.DidVisibilityChange || change.DidPresenterChange ||
                change.DidSizeChange || change.DidPositionChange)
                AgentNative.Frameless(handle, round);
        };
    }
}
