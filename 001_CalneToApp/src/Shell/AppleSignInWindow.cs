/*
 * Shows the sign-in provider's page in a small window of its own and hands back what the
 * provider's callback said, together with the attempt's nonce. The constructor builds a grid with
 * the web view under a cover, places the window and shows the loading screen; once the content
 * loads, OpenAsync sets up the web view and sends every navigation through Steer. Steer ends the
 * attempt on the callback, shows allowed pages and sends everything else to the browser. EndAsync
 * is the one way out: it completes _done, clears the browsing data and then closes. The user's own
 * close is first cancelled and routed through EndAsync, so that clean-up always runs before the
 * window goes.
 */
using System.Diagnostics;

using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.Web.WebView2.Core;

using Windows.Graphics;
using Windows.System;

using WinRT.Interop;

using CalneTo.App.FirstRun;
using CalneTo.App.Services;
using CalneTo.Core.Accounts;
using static CalneTo.Core.Accounts.AppleWeb;

namespace CalneTo.App.Shell;

/// <summary>
/// A real window for signing in to Apple: Apple's own page, loaded into a little
/// window of its own, all inside CalneTo.
///
/// It opens on the screen the main window is on, centred on the main window.
/// </summary>
internal sealed class AppleSignInWindow : Window
{
    // The environment we create over the shared WebView2 runtime, created once per
    // process. Dropped again if creating it failed, so a later attempt can build it
    // anew rather than failing fast from a cached error.
    private static Task<CoreWebView2Environment>? s_environment;

    private bool _shown;     // Apple's page has shown at least once; a later failed load doesn't replace it.
    private bool _closing;   // End once.
    private bool _ready;     // The web view's settings and handlers are in place.

    /// <summary>
    /// One attempt per window: its Url is loaded on open and on retry, Read checks the callback
    /// against it, and its Nonce is returned by SignInAsync.
    /// </summary>
    private readonly Attempt _attempt = AppleWeb.CalneTo.Begin();
    /// <summary>
    /// Continuations run asynchronously, so the code awaiting in SignInAsync does not run inline
    /// inside EndAsync or the Closed handler.
    /// </summary>
    private readonly TaskCompletionSource<Reading> _done = new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>
    /// Stays collapsed under the cover until a navigation succeeds.
    /// </summary>
    private readonly WebView2 _web = new() { Visibility = Visibility.Collapsed };
    private readonly ContentControl _cover = new()
    {
        HorizontalContentAlignment = HorizontalAlignment.Center,
        VerticalContentAlignment = VerticalAlignment.Center,
        HorizontalAlignment = HorizontalAlignment.Stretch,
        VerticalAlignment = VerticalAlignment.Stretch,
    };

    private AppleSignInWindow()
    {
        Title = SignInWords.AppleWindowTitle;

        // _cover is added after _web, so it draws on top of the web view while loading or after a
        // failure.
        Grid content = new()
        {
            RequestedTheme = Theme.Current,
            Background = Theme.Get("SXPageBrush"),
            Children = { _web, _cover },
        };
        Content = content;

        string shipped = Path.Combine(AppContext.BaseDirectory, "Assets", "Icon", "CalneTo.ico");
        if (File.Exists(shipped)) AppWindow.SetIcon(shipped);
        Place();
        Loading();

        // The first close is cancelled so that EndAsync can clear data first; EndAsync sets
        // _closing, so its own Close() passes straight through here.
        AppWindow.Closing += async (_, e) =>
        {
            if (_closing) return;
            e.Cancel = true;
            await EndAsync(new Reading(Outcome.Cancelled, null));
        };
        // A backstop for any other way the window ends; TrySetResult does nothing if EndAsync
        // already set a result.
        Closed += (_, _) => _done.TrySetResult(new Reading(Outcome.Cancelled, null));

        content.Loaded += async (_, _) => await OpenAsync();
    }

    /// Open the sign-in window and come back with what Apple said.
    /// The nonce comes back with it: the exchange needs it because Apple's token is
    /// signed over it.
    public static async Task<(Reading Reading, string Nonce)> SignInAsync(CancellationToken cancel)
    {
        // Declared before the registration so the callback sees the assigned window; a cancel that
        // arrives before assignment finds null and does nothing.
        AppleSignInWindow? window = null;
        // Cancelling closes the window on its own thread; a late cancel, once the
        // window has gone, is ignored.
        using CancellationTokenRegistration abort = cancel.Register(() =>
        {
            // Close is queued onto the window's thread and passes through the Closing handler, so
            // a cancel ends as Cancelled through EndAsync.
            try { window?.DispatcherQueue.TryEnqueue(() => window.Close()); }
            catch { }
        });

        window = new();
        window.Activate();

        Reading decided = await window._done.Task;
        // If only the Closed backstop completed _done, EndAsync still runs here so the browsing
        // data is cleared.
        if (!window._closing) await window.EndAsync(decided);
        return (decided, window._attempt.Nonce);
    }

    /// <summary>
    /// _closing makes this run once; it is set before the awaits so a second close request arriving
    /// meanwhile passes through the Closing handler.
    /// </summary>
    private async Task EndAsync(Reading reading)
    {
        if (_closing) return;
        _closing = true;
        _done.TrySetResult(reading);
        await ForgetAsync();
        try { Close(); } catch (Exception e) { AppErrors.Note(e); }
    }

    private void Place()
    {
        nint main = Process.GetCurrentProcess().MainWindowHandle;
        // DPI of the main window, or of this one if there is no main window, over 96 gives the
        // scale; at 144 DPI the scale is 1.5.
        double scale = Win32Shim.GetDpiForWindow(main != 0 ? main : WindowNative.GetWindowHandle(this)) / 96d;
        // A DPI of 0 would make the window zero-sized, so the scale falls back to 1.
        if (scale <= 0d) scale = 1d;
        RectInt32 work = DisplayArea.GetFromWindowId(AppWindow.Id, DisplayAreaFallback.Primary).WorkArea;

        // At scale 1.5 on a 1920×1040 work area this gives 780×1040, because the height of 1050 is
        // capped, centred at x = 570, y = 0.
        int width = Math.Min((int)(520 * scale), work.Width);
        int height = Math.Min((int)(700 * scale), work.Height);
        int x = work.X + (work.Width - width) / 2;
        int y = work.Y + (work.Height - height) / 2;

        // Centred on the main window, on whichever screen that is.
        if (main != 0 && AppWindow.GetFromWindowId(Microsoft.UI.Win32Interop.GetWindowIdFromWindow(main)) is { } anchor)
        {
            // The clamp keeps the window fully inside the work area: with the main window at x
            // 1500 and 800 wide, 1510 is clamped to 1920 − 780 = 1140.
            x = Math.Clamp(anchor.Position.X + (anchor.Size.Width - width) / 2, work.X, work.X + work.Width - width);
            y = Math.Clamp(anchor.Position.Y + (anchor.Size.Height - height) / 2, work.Y, work.Y + work.Height - height);
        }

        AppWindow.MoveAndResize(new RectInt32(x, y, width, height));
        if (AppWindow.Presenter is OverlappedPresenter presenter)
        {
            presenter.IsMinimizable = false;
            presenter.IsMaximizable = false;
        }
    }

    // ---- Apple's own page -------------------------------------------------------

    private async Task OpenAsync()
    {
        try
        {
            // One environment task is shared by every sign-in window in the process.
            s_environment ??= MakeEnvironmentAsync();
            WebView2 web = _web;
            await web.EnsureCoreWebView2Async(await s_environment);

            // Clear anything a previous sign-in left, so no cookie carries over
            // into this attempt.
            CoreWebView2 core = web.CoreWebView2;
            // Cleared before the first navigation, so nothing from an earlier attempt is sent with
            // this one.
            await core.Profile.ClearBrowsingDataAsync();
            CoreWebView2Settings settings = core.Settings;
            settings.AreDevToolsEnabled = false;
            settings.AreDefaultContextMenusEnabled = false;
            settings.AreHostObjectsAllowed = false;
            settings.IsWebMessageEnabled = false;
            settings.IsStatusBarEnabled = false;
            settings.IsPasswordAutosaveEnabled = false;
            settings.IsGeneralAutofillEnabled = false;

            // Every navigation is judged by Steer, and a new window never opens
            // here: its link goes to the user's browser.
            core.NavigationStarting += (_, e) => e.Cancel = Steer(e.Uri);
            // External schemes are never launched directly, but Steer still sees them, so a
            // callback that arrives this way can end the attempt.
            core.LaunchingExternalUriScheme += (_, e) => { e.Cancel = true; Steer(e.Uri); };
            core.NewWindowRequested += (_, e) => { e.Handled = true; OpenInBrowser(e.Uri); };

            core.NavigationCompleted += (_, e) =>
            {
                // Once a result exists, late completions change nothing while the window closes.
                if (_done.Task.IsCompleted) return;
                // Only a failure before any success brings up the retry screen; after that, a
                // failed load leaves the shown page in place.
                if (e.IsSuccess)
                {
                    _shown = true;
                    _web.Visibility = Visibility.Visible;
                    _cover.Visibility = Visibility.Collapsed;
                }
                else if (!_shown)
                    Failed();
            };
            _ready = true;
            core.Navigate(_attempt.Url.AbsoluteUri);
        }
        catch (Exception e)
        {
            AppErrors.Note(e);
            // Only a faulted environment task is dropped; one that built successfully is kept even
            // if a later step threw.
            Task<CoreWebView2Environment>? built = s_environment;
            if (built is { IsFaulted: true }) s_environment = null;
            Failed();
        }
    }

    /// Make the WebView2 environment: background networking off, in our own data
    /// folder rather than the machine's default one.
    private static async Task<CoreWebView2Environment> MakeEnvironmentAsync()
    {
        CoreWebView2EnvironmentOptions options = new() { AdditionalBrowserArguments = "--disable-background-networking" };
        // A separate data folder keeps the sign-in profile apart, so clearing it touches only
        // sign-in data.
        return await CoreWebView2Environment.CreateWithOptionsAsync("", Path.Combine(AppInfo.DataFolder, "WebView2-SignIn"), options);
    }

    /// <summary>
    /// Returns true to cancel the navigation.
    /// </summary>
    private bool Steer(string? address)
    {
        if (AppleWeb.IsCallback(address))
        {
            // The callback is never shown. With or without a code, what it says ends the attempt.
            Reading reading = AppleWeb.Read(address!, _attempt);
            _ = DispatcherQueue.TryEnqueue(() => _ = EndAsync(reading));
            return true;
        }
        // Pages that MayShow allows load here; every other address is cancelled and handed to the
        // browser.
        if (AppleWeb.CalneTo.MayShow(address)) return false;
        OpenInBrowser(address);
        return true;
    }

    private static void OpenInBrowser(string? address)
    {
        // Only absolute https addresses are launched; anything else is dropped without a word.
        if (Uri.TryCreate(address, UriKind.Absolute, out Uri? uri) && uri.Scheme == Uri.UriSchemeHttps)
            _ = Launcher.LaunchUriAsync(uri);
    }

    /// <summary>
    /// Does nothing when the web view never started; errors are noted and not thrown, so EndAsync
    /// still closes the window.
    /// </summary>
    private async Task ForgetAsync()
    {
        try
        {
            CoreWebView2? core = _web.CoreWebView2;
            if (core is null) return;
            // Loading is stopped before the profile is cleared.
            core.Stop();
            await core.Profile.ClearBrowsingDataAsync();
        }
        catch (Exception e) { AppErrors.Note(e); }
    }

    /// <summary>
    /// Only the cover changes; the web view keeps whatever visibility it had underneath.
    /// </summary>
    private void Loading()
    {
        _cover.Content = new StackPanel
        {
            Spacing = 14,
            HorizontalAlignment = HorizontalAlignment.Center,
            Children =
            {
                new ProgressRing { IsActive = true, Width = 28, Height = 28 },
                Kit.Text(SignInWords.OpeningApple, "SXBody", "SXText2Brush"),
            },
        };
        _cover.Visibility = Visibility.Visible;
    }

    private void Failed()
    {
        _web.Visibility = Visibility.Collapsed;
        StackPanel panel = new()
        {
            Spacing = 12,
            MaxWidth = 360,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        TextBlock headline = Kit.Text(SignInWords.AppleDidntOpen, "SXHeadline", null);
        headline.TextAlignment = TextAlignment.Center;
        TextBlock hint = Kit.Text(SignInWords.CheckConnection, "SXBody", "SXText2Brush");
        hint.TextAlignment = TextAlignment.Center;
        panel.Children.Add(headline);
        panel.Children.Add(hint);
        // If the web view was fully set up, only the navigation is repeated; if not, OpenAsync runs the
        // whole setup again, building a new environment when the faulted one was dropped.
        Button retry = Kit.Primary(SignInWords.TryAgain, (_, _) =>
        {
            Loading();
            CoreWebView2? core = _web.CoreWebView2;
            if (_ready && core is not null) core.Navigate(_attempt.Url.AbsoluteUri);
            else _ = OpenAsync();
        });
        retry.HorizontalAlignment = HorizontalAlignment.Center;
        panel.Children.Add(retry);
        _cover.Content = panel;
        _cover.Visibility = Visibility.Visible;
    }
}
