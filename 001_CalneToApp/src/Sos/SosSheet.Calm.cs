/*
 * Builds the breathing page. It has a chip showing when the lock or room ends, a ring that shrinks
 * with the time left and breathes around the ember, the breathing cue, the room's lines, and three
 * doors to call, message or see reasons. Two local functions drive it. Apply takes each refresh's
 * facts and updates the chip, ring and time left. Animate runs per frame through Frames.Follow and
 * moves the breath, the cue and the lines. Both share the facts variable, so Animate always reads
 * what the latest refresh set.
 */
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using CalneTo.Core.Journey;
using CalneTo.Core.Sos;
using CalneTo.App.FirstRun;
using CalneTo.App.Pages;
using CalneTo.App.Shell;
using CalneTo.App.Today;
using Windows.Foundation;

namespace CalneTo.App.Sos;

internal sealed partial class SosSheet : Grid
{
    private Microsoft.UI.Xaml.FrameworkElement CalmPage(SosRoomFacts first)
    {
        // Starts as the facts the page was built with; Apply replaces it.
        var facts = first;
        // Both are assigned just before Animate is registered, so it never sees them unset.
        double start;
        int shownLine;

        // chipWords is the label itself, updated in place on every tick.
        var (chip, chipWords, chipMark) = SosKit.RoomChip();
        chip.Margin = new Microsoft.UI.Xaml.Thickness(0, 22, 0, 0);

        var ember = new EmberView(128, EmberMood.Caring, first.Stage, EmberPose.Breathe, EmberWear.None)
            // The scale goes under the ember's lower middle.
            { RenderTransformOrigin = new Point(0.53, 0.94) };
        var emberScale = new ScaleTransform();
        ember.RenderTransform = emberScale;
        AutomationProperties.SetName(ember, SosWords.EmberBreathing);
        // The ring is sized from the space the page actually has.
        var ring = new SosKit.BreathRing(ember) { HorizontalAlignment = HorizontalAlignment.Center, Margin = new Microsoft.UI.Xaml.Thickness(0, 24, 0, 0) };

        var phase = SosKit.Centered(Kit.Fredoka(SosWords.BreatheIn, 32, "SXTextBrush"));
        AutomationProperties.SetHeadingLevel(phase, AutomationHeadingLevel.Level1);
        var left = SosKit.Centered(Kit.Nunito("", 16, FontWeights.Black, "SXText3Brush", wrap: false));
        left.Margin = new Microsoft.UI.Xaml.Thickness(0, 6, 0, 0);
        // What the room says. The slot is always full height, not collapsed until a
        // line arrives, so the page does not jump when the first line shows up.
        var said = SosKit.Centered(SosKit.Wrapped("", 16, FontWeights.Bold, "SXText2Brush", 1.45));
        said.MaxWidth = 340;
        said.MinHeight = 46;
        said.Margin = new Microsoft.UI.Xaml.Thickness(0, 14, 0, 0);
        var (dots, setDot) = SosKit.LineDots(4);
        dots.Margin = new Microsoft.UI.Xaml.Thickness(0, 10, 0, 0);
        var words = new StackPanel();
        words.Children.Add(phase);
        words.Children.Add(left);
        words.Children.Add(said);
        words.Children.Add(dots);

        // The total length is rounded to whole minutes: 290000 ms is 4.83 minutes, shown as 5.
        var autoTitle = SosKit.Centered(Kit.Fredoka(SosWords.AutoTitle((int)Math.Round(first.TotalMs / 60000.0)), 24, "SXTextBrush"));
        // Room for every language's word.
        autoTitle.TextWrapping = TextWrapping.Wrap;
        var autoLine = SosKit.Centered(SosKit.Wrapped(SosWords.AutoLine, 15, FontWeights.Bold, "SXText2Brush", 0));
        var auto = new StackPanel
        {
            Spacing = 8,
            MaxWidth = 360,
            MinHeight = 140,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        auto.Children.Add(autoTitle);
        auto.Children.Add(autoLine);

        // Both panels share one cell; Animate shows exactly one of them.
        var actionArea = new Grid { Margin = new Microsoft.UI.Xaml.Thickness(0, 22, 0, 0) };
        actionArea.Children.Add(words);
        actionArea.Children.Add(auto);

        var cycle = new Grid { ColumnSpacing = 10 };
        for (int i = 0; i < 3; i++) cycle.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var doors = new[]
        {
            SosKit.RoomDoor("\uE717", SosWords.Call, () => Reach(true)),
            SosKit.RoomDoor("\uE8BD", SosWords.Message, () => Reach(false)),
            SosKit.RoomDoor("\uEB51", SosWords.Reasons, () => _room.Go(SosPlace.Reasons)),
        };
        for (int i = 0; i < doors.Length; i++) { Grid.SetColumn(doors[i], i); cycle.Children.Add(doors[i]); }

        var page = new Grid { Padding = new Microsoft.UI.Xaml.Thickness(36, 0, 36, 30) };
        page.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        page.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        // The star row, with its 20-pixel floor, pushes the doors to the bottom of the page.
        page.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star), MinHeight = 20 });
        page.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        page.Children.Add(ring);
        Grid.SetRow(actionArea, 1);
        page.Children.Add(actionArea);
        Grid.SetRow(cycle, 3);
        page.Children.Add(cycle);
        page.SizeChanged += (_, e) =>
        {
            // Proportional to the height this page actually has, clamped.
            var size = Math.Clamp(e.NewSize.Height - 300, 150, 280);
            // The ring size is the page height minus 300, kept between 150 and 280. A height of
            // 560 gives 260, 700 gives 280, and 400 gives 150. Changes under half a pixel are
            // skipped, and the ember scales with the ring, reaching 128 wide at 280.
            if (Math.Abs(ring.Width - size) < 0.5) return;
            ring.Size(size);
            ember.FrameWidth = size * 128 / 280;
        };
        // A first size before the page has been measured.
        ring.Size(220);

        var screen = new Grid();
        screen.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        screen.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        screen.Children.Add(chip);
        Grid.SetRow(page, 1);
        screen.Children.Add(page);

        // `facts` is a closure variable and reassigned on every tick, so
        // this handler reads the newest value each time it fires rather
        // than being handed a snapshot once and never updated.
        void Apply(SosRoomFacts f)
        {
            facts = f;
            chipWords.Text = f.Locked
                ? SosWords.LockedUntil(ClockTime(f.LockEndsAt))
                : SosWords.Until(ClockTime(f.LockEndsAt));
            chipMark.Glyph = f.Locked ? "\uE72E" : "\uE823";
            // The chip's name is its words.
            AutomationProperties.SetName(chip, chipWords.Text);

            // Apply runs on each refresh through _tick, not on every frame.
            ring.Set(SosLogic.TimeLeft(f.RemainingMs, f.TotalMs));
            AutomationProperties.SetName(ring, SosWords.TimeLeft(SosLogic.Clock(f.RemainingMs)));
            left.Text = SosWords.TimeLeft(SosLogic.Clock(f.RemainingMs));
            // The stage can change while the page is open.
            ember.Stage = f.Stage;
        }

        void Animate(double now)
        {
            // Elapsed time since the page was built, in Frames.Now's units, as a whole number for
            // the breath functions.
            var t = (long)(now - start);
            bool reduce = Frames.ReduceMotion;

            // Under reduced motion the ring stays at 0.9 instead of breathing.
            ring.Breathe(reduce ? 0.9 : SosBreath.Ring(t));

            // The ember breathes on a real ScaleTransform. Under Reduce motion it holds still.
            var (sx, sy) = reduce ? (1.0, 1.0) : SosBreath.Ember(t);
            emberScale.ScaleX = sx;
            emberScale.ScaleY = sy;

            // Under Reduce motion the headline counts instead.
            bool inBreath = SosLogic.BreathingIn(t);
            phase.Text = reduce
                ? (inBreath ? SosWords.BreatheInCount(SosLogic.Cue(t)) : SosWords.BreatheOutCount(SosLogic.Cue(t)))
                : (inBreath ? SosWords.BreatheIn : SosWords.BreatheOut);

            // Which line to show is chosen from the breaths so far and the time left.
            var idx = SosLogic.Line(SosLogic.Breaths(t), facts.RemainingMs);
            // The first line is written in from nothing; later lines fade in.
            if (idx != shownLine)
            {
                // shownLine starts at -1, so the first frame always sets a line, and only later
                // changes fade.
                bool first = shownLine < 0;
                shownLine = idx;
                said.Text = SosWords.Lines[idx];
                setDot(SosLogic.Dot(idx));
                if (!first) FadeIn(said, 600);
            }

            // An automatic room shows its own words for the first ten seconds.
            bool rush = facts.Auto && facts.ElapsedMs < 10_000;
            // For an automatic room, the auto words show at 9500 ms elapsed; from 10000 ms the
            // breathing words return.
            auto.Visibility = rush ? Visibility.Visible : Visibility.Collapsed;
            words.Visibility = rush ? Visibility.Collapsed : Visibility.Visible;
        }

        // Filled once before any refresh so the chip and ring are right on first show. _tick then
        // takes over, and start and shownLine are set just before frames begin.
        Apply(first);
        _tick = Apply;
        start = Frames.Now;
        shownLine = -1;
        Frames.Follow(screen, Animate);
        return screen;
    }
}
