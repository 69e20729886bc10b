/*
 * Builds a borderless, always-on-top pane from a TrayGlance and an Ember stage, places it next to
 * the notification-area icon whose handle it is given, and sends every button to a TrayDoors
 * delegate. The constructor sets up the window, wires Escape, focus loss and Closed, and draws
 * once. Open places and activates the pane, and Redraw swaps in a new glance while the pane is
 * open. Draw rebuilds the whole content tree and Place measures that tree to size the window, so
 * Place always runs after Draw. Every door except turning protection on closes the pane first
 * through Leave.
 */
namespace CalneTo.App.Tray;

using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using CalneTo.App.Shell;
using CalneTo.App.Sos;
using CalneTo.App.Today;
using Windows.Foundation;
using Windows.Graphics;
using Windows.System;
using WinRT.Interop;

/// <summary>
/// The little window that opens where you can see it, with the Ember, one truth,
/// and the doors.
///
/// It is a Window rather than a balloon on purpose. A balloon is a notification:
/// you read it, or you miss it, and while it is up you cannot point at anything.
/// This asks things - "anywhere else?" - so it stays while you answer, and it is
/// dismissed the way a popup is dismissed, which is by losing the focus or by a
/// second look at the same icon.
///
/// It is frameless, always on top, never resizable, and it never takes the task bar.
/// It is not a place: the app is, and this is a door into it.
/// </summary>
internal sealed class TrayPanel : Window
{
    /// <summary>
    /// Width is in device-independent pixels, and Place multiplies it by the DPI scale: at 144 DPI
    /// the scale is 1.5, so the window is 510 physical pixels wide.
    /// </summary>
    public const double Width = 340;
    /// <summary>
    /// Gap is the margin kept from the working-area edges. It is scaled and then truncated, so at
    /// scale 1.25 it becomes 15 pixels.
    /// </summary>
    private const double Gap = 12;

    private readonly TrayDoors _doors;
    /// <summary>
    /// Place passes this handle to TrayNative.IconRect on every call, so the position follows
    /// wherever the icon is now.
    /// </summary>
    private readonly IntPtr _tray;
    private readonly Grid _root = new();

    private Core.Tray.TrayGlance _glance;
    /// <summary>
    /// Draw clamps the stage to 0 through 8 when it picks the Ember image.
    /// </summary>
    private int _stage;
    /// <summary>
    /// This stays false until the first activation, so a deactivation that arrives before the
    /// window has ever been active does not close it.
    /// </summary>
    private bool _shown;
    /// <summary>
    /// While this is set, Draw shows "…" and disables the action button, so TurnOn cannot be
    /// started a second time while the first call is still pending.
    /// </summary>
    private bool _turningOn;
    /// <summary>
    /// The Closed handler sets this, and Redraw, Place and the end of Act check it so they never
    /// touch a window that is gone.
    /// </summary>
    private bool _closed;

    /// <summary>Raised once when the window is gone. The owner keeps no reference to it.</summary>
    public event Action? Gone;

    public TrayPanel(Core.Tray.TrayGlance glance, int stage, TrayDoors doors, IntPtr tray)
    {
        _glance = glance;
        _stage = stage;
        _doors = doors;
        _tray = tray;

        Title = "CalneTo";
        // The theme is set on the root element, so every brush that Theme.Get resolves below
        // follows the stored appearance.
        _root.RequestedTheme = Services.AppearanceStore.Theme(Services.AppearanceStore.Current);
        _root.Background = Theme.Get("SXSurfaceBrush");
        Content = _root;

        // No border, no caption, no taskbar entry, and on top of a fullscreen screen.
        var presenter = OverlappedPresenter.Create();
        presenter.SetBorderAndTitleBar(false, false);
        presenter.IsResizable = false;
        presenter.IsMaximizable = false;
        presenter.IsMinimizable = false;
        presenter.IsAlwaysOnTop = true;
        AppWindow.SetPresenter(presenter);
        // Hiding the window from switchers keeps it out of Alt+Tab and off the taskbar.
        AppWindow.IsShownInSwitchers = false;
        TrayNative.RoundCorners(WindowNative.GetWindowHandle(this));

        // Escape is a close, and closing is not an answer.
        var escape = new KeyboardAccelerator { Key = VirtualKey.Escape };
        escape.Invoked += (_, e) => { e.Handled = true; Close(); };
        _root.KeyboardAccelerators.Add(escape);
        // Hidden placement stops a tooltip from advertising the shortcut.
        _root.KeyboardAcceleratorPlacementMode = KeyboardAcceleratorPlacementMode.Hidden;

        // Losing the focus is the dismissal. The first activation only confirms the
        // window is up; the one after it is the answer to "did they mean to leave".
        Activated += (_, e) =>
        {
            if (e.WindowActivationState == WindowActivationState.Deactivated)
            {
                if (_shown) Close();
            }
            else _shown = true;
        };

        // _closed is set before Gone is raised, so any handler of Gone already sees IsOpen as
        // false.
        Closed += (_, _) => { _closed = true; Gone?.Invoke(); };
        // Place runs again once the tree is loaded, because a measure taken before then can return
        // a height of zero.
        _root.Loaded += (_, _) => Place();
        Draw();
    }

    public bool IsOpen => !_closed;

    /// <summary>Place it, show it and take the focus.</summary>
    public void Open()
    {
        Place();
        Activate();
        // The window is forced to the foreground so that it holds the focus. Escape and the
        // focus-loss dismissal both depend on that.
        TrayNative.SetForegroundWindow(WindowNative.GetWindowHandle(this));
    }

    /// <summary>
    /// Replace what it says, where it stands.
    ///
    /// The owner keeps this in step with the things it watches, so that the glance
    /// it is offering the people is not a snapshot taken at the moment of the click.
    /// A glance that has gone stale is the one thing a glance is not allowed to be.
    /// </summary>
    public void Redraw(Core.Tray.TrayGlance glance, int stage)
    {
        // A redraw that arrives after closing is dropped.
        if (_closed) return;
        _glance = glance;
        _stage = stage;
        Draw();
        Place();
    }

    /// <summary>
    /// Above the icon, ending at it, centred on it, kept on the working area.
    ///
    /// Working area rather than screen: a click under the task bar can put the icon
    /// where nothing may be drawn, and then this would open on top of it.
    /// </summary>
    private void Place()
    {
        if (_closed) return;

        var icon = TrayNative.IconRect(_tray);
        // above and across are the x and y of the icon's centre, and they pick the monitor whose
        // working area is used.
        var above = (icon.Left + icon.Right) / 2;
        var across = (icon.Top + icon.Bottom) / 2;
        var area = TrayNative.WorkAreaAt(above, across);

        var hwnd = WindowNative.GetWindowHandle(this);
        // The window is moved onto that working area first, so that the DPI read next belongs to
        // the monitor where the pane will appear.
        AppWindow.Move(new PointInt32(Math.Clamp(above, area.Left, area.Right - 1),
                                      Math.Clamp(across, area.Top, area.Bottom - 1)));

        var scale = (double)Win32Shim.GetDpiForWindow(hwnd) / 96;
        // A DPI of zero would make every size zero, so it falls back to a scale of 1.
        if (scale <= 0) scale = 1;
        _root.Measure(new Size(Width, double.PositiveInfinity));
        // The pane is measured at its fixed width with no height limit. A height of zero falls
        // back to 480 device-independent pixels.
        var fullHeight = _root.DesiredSize.Height > 0 ? _root.DesiredSize.Height : 480;
        var wide = (int)Math.Ceiling(Width * scale);
        var tall = (int)Math.Ceiling(fullHeight * scale);
        var margin = (int)(Gap * scale);

        // The pane is centred on the icon and clamped inside the margins. Math.Max keeps the upper
        // bound from falling below the lower one when the pane is wider than the area. For
        // example, with an area of 0 to 1920, wide 340 and an icon at x 1900, 1730 is clamped to
        // 1568.
        var left = Math.Clamp(above - wide / 2, area.Left + margin, Math.Max(area.Left + margin, area.Right - wide - margin));
        // An icon below the working area, with the taskbar at the bottom, puts the pane's bottom
        // one margin above that edge: bottom 1040 and tall 400 give a top of 628. An icon above
        // the area puts the pane one margin below the top. An icon beside the area is centred on
        // vertically and clamped.
        var top = across >= area.Bottom ? area.Bottom - tall - margin
                : across < area.Top     ? area.Top + margin
                : Math.Clamp(across - tall / 2, area.Top + margin, Math.Max(area.Top + margin, area.Bottom - tall - margin));

        AppWindow.MoveAndResize(new RectInt32(left, top, wide, tall));
    }

    // MARK: - Drawing

    private void Draw()
    {
        // Each call builds a new tree from the current glance, stage and _turningOn, and swaps it
        // in at the end.
        var g = _glance;
        var stack = new StackPanel { Spacing = 14, Padding = new Thickness(16), Width = Width };

        // The Ember and what it says, side by side. The Ember is willing: a decoration
        // does not repeat words the labels already carry.
        var top = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 14 };
        // DecodePixelWidth 192 decodes the image at three times the 64-pixel width it is shown at.
        var ember = new Image
        {
            Source = new Microsoft.UI.Xaml.Media.Imaging.BitmapImage(new Uri($"ms-appx:///Assets/Ember/EmberStage{Math.Clamp(_stage, 0, 8)}.png"))
            { DecodePixelWidth = 192 },
            Width = 64,
            Height = 66,
            Stretch = Microsoft.UI.Xaml.Media.Stretch.Uniform,
        };
        AutomationProperties.SetAccessibilityView(ember, AccessibilityView.Raw);
        top.Children.Add(ember);

        var words = new StackPanel { Spacing = 4, VerticalAlignment = VerticalAlignment.Center };
        var title = Kit.Fredoka(g.Title, 30, "SXTextBrush");
        AutomationProperties.SetHeadingLevel(title, AutomationHeadingLevel.Level1);
        words.Children.Add(title);

        var tone = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        tone.Children.Add(new Ellipse { Width = 8, Height = 8, Fill = Dot(g.Tone), VerticalAlignment = VerticalAlignment.Center });
        var status = Kit.Nunito(g.Status, 13, Microsoft.UI.Text.FontWeights.ExtraBold, Ink(g.Tone), true);
        // The cap keeps a long status wrapping beside the Ember instead of widening the row.
        status.MaxWidth = 216;
        tone.Children.Add(status);
        words.Children.Add(tone);
        top.Children.Add(words);
        stack.Children.Add(top);

        // ACT is always first: it is the reason the window exists.
        if (g.ActionTitle is { } action)
        {
            // The lambda captures this glance's Door, so a click acts on the glance that was drawn
            // with the button.
            var button = TodayKit.SmallButton(_turningOn ? "…" : action, urge: false, () => Act(g.Door));
            button.HorizontalAlignment = HorizontalAlignment.Stretch;
            button.IsEnabled = !_turningOn;
            stack.Children.Add(button);
        }

        // The detail rows and the HoldBar appear only when the glance has rows.
        if (g.Rows.Count > 0)
        {
            var list = new StackPanel();
            for (var index = 0; index < g.Rows.Count; index++)
            {
                var row = g.Rows[index];
                // A separator goes between rows, never above the first one.
                if (index > 0)
                {
                    list.Children.Add(new Border { Height = 1, Background = Theme.Get("SXLineSoftBrush") });
                }

                var line = new Grid { Padding = new Thickness(0, 8, 0, 8), ColumnSpacing = 8 };
                line.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                line.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                line.Children.Add(Kit.Nunito(row.Label, 14, Microsoft.UI.Text.FontWeights.Bold, "SXTextBrush", wrap: false));
                var value = Kit.Nunito(row.Value, 14, Microsoft.UI.Text.FontWeights.Bold, Ink(row.Tone), wrap: false);
                value.TextAlignment = TextAlignment.End;
                Grid.SetColumn(value, 1);
                line.Children.Add(value);
                // The row is named with its label and value together, so a screen reader reads
                // them as one item.
                AutomationProperties.SetName(line, $"{row.Label}: {row.Value}");
                list.Children.Add(line);
            }
            stack.Children.Add(new Border
            {
                Background = Theme.Get("SXPageBrush"),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(12, 4, 12, 4),
                Child = list,
            });

            // SOS goes through Leave, so the pane closes before StartSos runs.
            stack.Children.Add(new HoldBar(Core.Tray.TrayGlance.HoldTitle,
                                           Core.Tray.TrayGlance.Holding,
                                           Core.Tray.TrayGlance.HoldAction,
                                           () => Leave(_doors.StartSos),
                                           g.SosLine,
                                           true));
        }

        // The two that always work, whatever the road is doing.
        var grid = new Grid { ColumnSpacing = 8 };
        // With a pledge there are two equal columns, Pledge on the left and Open on the right.
        // Without one, Open fills the single implicit column.
        if (g.ShowsPledge)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // _doors.Pledge is read only when the button is clicked.
            grid.Children.Add(Small(Core.Tray.TrayGlance.Pledge, () => Leave(_doors.Pledge!)));
        }
        var open = Small(Core.Tray.TrayGlance.OpenCalneTo, () => Leave(_doors.Open));
        Grid.SetColumn(open, g.ShowsPledge ? 1 : 0);
        grid.Children.Add(open);
        stack.Children.Add(grid);

        // Return is the same answer as the button, so the keyboard does not have to click.
        var enter = new KeyboardAccelerator { Key = VirtualKey.Enter };
        enter.Invoked += (_, e) => { e.Handled = true; Leave(_doors.Open); };
        open.KeyboardAccelerators.Add(enter);
        open.KeyboardAcceleratorPlacementMode = KeyboardAcceleratorPlacementMode.Hidden;

        if (g.Footnote is { } footnote)
        {
            var note = Kit.Text(footnote, "SXCaption", "SXText3Brush");
            note.TextAlignment = TextAlignment.Center;
            note.HorizontalAlignment = HorizontalAlignment.Center;
            stack.Children.Add(note);
        }

        // Clearing the root drops the previous tree together with the Enter accelerator that was
        // attached to it.
        _root.Children.Clear();
        _root.Children.Add(stack);
    }

    /// <summary>
    /// Builds a secondary-styled button that stretches to fill its cell and calls the action on
    /// each click.
    /// </summary>
    private static Button Small(string text, Action action)
    {
        var button = new Button
        {
            Style = (Style)Application.Current.Resources["SXSecondaryButton"],
            Content = text,
            MinHeight = 36,
            Padding = new Thickness(12, 6, 12, 6),
            FontSize = 14,
            CornerRadius = new CornerRadius(12),
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        button.Click += (_, _) => action();
        return button;
    }

    /// <summary>The one door that does not go through the app.</summary>
    private async void Act(Core.Tray.TrayDoor door)
    {
        // Only Fix and TurnOn are handled; any other door value does nothing.
        switch (door)
        {
            case Core.Tray.TrayDoor.Fix: Leave(_doors.Fix); break;
            case Core.Tray.TrayDoor.TurnOn:
                // Leaving the window here would take the answer with it; a dialog needs
                // somewhere to stand. So it stays until the protection is there, and the
                // label says what it is doing meanwhile.
                _turningOn = true;
                Draw();
                try { await _doors.TurnOn(); }
                finally
                {
                    _turningOn = false;
                    // The flag is reset even if TurnOn throws. Nothing is redrawn if the pane
                    // closed during the wait.
                    if (!_closed) { Draw(); Place(); }
                }
                break;
        }
    }

    private void Leave(Action then)
    {
        // Closing comes first, so the pane is gone and Gone has been raised before the door runs.
        Close();
        then();
    }

    // MARK: - What each tone means

    private static Brush Dot(Core.Tray.TrayTone tone) => tone switch
    {
        Core.Tray.TrayTone.Good => Theme.Get("SXLeafBrush"),
        Core.Tray.TrayTone.Problem => Theme.Get("SXCoralBrush"),
        _ => Theme.Get("SXLineBrush"),
    };

    /// <summary>
    /// This returns a resource key rather than a brush, because the Kit text helpers take a key.
    /// Any tone other than Good or Problem gets the neutral secondary ink.
    /// </summary>
    private static string Ink(Core.Tray.TrayTone tone) => tone switch
    {
        Core.Tray.TrayTone.Good => "SXLeafInkBrush",
        Core.Tray.TrayTone.Problem => "SXCoralInkBrush",
        _ => "SXText2Brush",
    };
}
