/*
 * Builds a pill button whose face sits over a lip that is drawn Depth pixels lower. Pressing
 * shifts the face down by Depth, onto the lip. Both layers carry a left-anchored sweep whose width
 * follows Playback's played fraction, so the fill crosses face and lip together. Once the beat
 * reaches FullAt, the label is nudged sideways. Draw runs every frame through Frames.Follow, on
 * resize and whenever Playback is set. Reduced motion shows the full fill and no nudge.
 */
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using CalneTo.App.Shell;
using CalneTo.Core.FirstRun;
using CalneTo.Core.Languages;

namespace CalneTo.App.FirstRun;

/// <summary>
/// The brand button: a flat lip under a layered face, rounded
/// all the way, the label with its arrow.
/// </summary>
public sealed class BeatButton : Button {
    const double Size = 64, Depth = 5;

    readonly Grid _face, _lip;
    readonly FrameworkElement _label;
    readonly Border _sweep = new() { HorizontalAlignment = HorizontalAlignment.Left };
    readonly Border _lipSweep = new() { HorizontalAlignment = HorizontalAlignment.Left };
    readonly TranslateTransform _nudge = new();
    readonly TranslateTransform _press = new();

    public BeatButton(string? label, Action action) {
        Style = (Style)Application.Current.Resources["SXPlainButton"];
        HorizontalAlignment = HorizontalAlignment.Center;
        Brush onBrand = Theme.Get("SXOnBrandBrush");

        // With no label the arrow glyph stands alone at size 24, and the accessible name falls
        // back to the localised "Next".
        if (label is null) {
            _label = Pieces.Glyph("\uE72A", 24, onBrand);
        } else {
            StackPanel content = new() {
                Orientation = Orientation.Horizontal,
                Spacing = 10,
                Padding = new Thickness(30, 0, 26, 0),
            };
            content.Children.Add(new TextBlock {
                Text = label,
                FontFamily = (FontFamily)Application.Current.Resources["SXTextBlackFont"],
                FontWeight = FontWeights.Black,
                FontSize = 18,
                Foreground = onBrand,
                VerticalAlignment = VerticalAlignment.Center,
            });
            content.Children.Add(Pieces.Glyph("\uE72A", 18, onBrand));
            _label = content;
        }
        _label.HorizontalAlignment = HorizontalAlignment.Center;
        _label.VerticalAlignment = VerticalAlignment.Center;
        _label.RenderTransform = _nudge;

        // The top margin shifts the lip down by Depth, so its lower edge shows under the face. The
        // stage is Size + Depth tall to fit both.
        _lip = new Grid {
            Height = Size,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, Depth, 0, 0),
            CornerRadius = new CornerRadius(Size / 2),
            Background = Theme.Get("SXBrandBrush"),
        };
        _lipSweep.Background = Theme.Get("SXBrandLipBrush");
        _lip.Children.Add(_lipSweep);

        // MinWidth equal to Size keeps a glyph-only button a full circle.
        _face = new Grid {
            Height = Size,
            MinWidth = Size,
            VerticalAlignment = VerticalAlignment.Top,
            CornerRadius = new CornerRadius(Size / 2),
            Background = Pieces.Paint(Pieces.Brand400),
            RenderTransform = _press,
        };
        _sweep.Background = Theme.Get("SXBrandBrush");
        _face.Children.Add(_sweep);
        _face.Children.Add(_label);

        Grid stage = new() { Height = Size + Depth, MinWidth = Size };
        stage.Children.Add(_lip);
        stage.Children.Add(_face);
        Content = stage;
        stage.SizeChanged += (_, _) => Draw(Frames.Now);

        AutomationProperties.SetName(this, label ?? Lang.T("Next"));
        Click += (_, _) => action();
        // The last argument is true because Button marks pointer presses as handled itself, so an
        // ordinary handler would not see them.
        AddHandler(PointerPressedEvent, new PointerEventHandler((_, _) => _press.Y = Depth), true);
        AddHandler(PointerReleasedEvent, new PointerEventHandler((_, _) => _press.Y = 0), true);
        // Leaving the button or losing capture also lifts the face, so it cannot stay pressed.
        PointerExited += (_, _) => _press.Y = 0;
        PointerCaptureLost += (_, _) => _press.Y = 0;
        Frames.Follow(this, Draw);
    }

    public BeatPlayback Playback {
        get; set {
            // Setting Playback redraws at once instead of waiting for the next frame.
            field = value;
            Draw(Frames.Now);
        }
    } = BeatPlayback.Done;

    void Draw(double now) {
        bool still = Frames.ReduceMotion;
        double progress = still ? 1 : Playback.Played(now);
        double width = _face.ActualWidth;
        // The lip sweep also uses the face's width, so both fill edges stay aligned.
        _sweep.Width = width * progress;
        _lipSweep.Width = width * progress;
        // The nudge is timed from the moment the beat became full. It is 0 when FullAt is null.
        _nudge.X = still || Playback.FullAt is not { } full ? 0 : BeatPlayback.Nudge(now - Playback.Start - full);
    }
}
