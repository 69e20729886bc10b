/*
 * Holds the sign-in wording, the browser reply pages picked by outcome, and the messages for each
 * sign-in problem, then builds the first-run screens that show them. StageScreen centres a
 * fixed-size scene above a foot of dots and a button, and scales it with a render transform as the
 * window changes. StoryScreen and HelpScreen turn saved progress into a beat index, hand it to
 * their scene and rebuild the foot for it. Each subclass constructor calls Show before Foot, and
 * Lay does nothing until a scene is shown. Playback the scene reports reaches the button through
 * Played. TestItScreen swaps between an offer and a busy state through SetChecking.
 */
using System;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using CalneTo.App.Shell;
using CalneTo.Core.Accounts;
using CalneTo.Core.FirstRun;
using CalneTo.Core.Journey;
using CalneTo.Core.Languages;
using Windows.Foundation;

namespace CalneTo.App.FirstRun;

// The words for a sign-in that isn't finished in the app.
public static class SignInWords
{
    /// <summary>
    /// The only constant here; every other entry is a property, so each read builds its text again.
    /// </summary>
    public const string EmailPlaceholder = "you@example.com";

    public static string Apple => Lang.T("Continue with Apple");
    public static string Google => Lang.T("Continue with Google");
    public static string Email => Lang.T("Continue with email");
    public static string OtherWays => Lang.T("Other ways to sign in");
    public static string EmailMe => Lang.T("Email me a code");
    public static string EmailLabel => Lang.T("Email");
    public static string CodePlaceholder => Lang.T("6-digit code");
    public static string SignIn => Lang.T("Sign in");
    public static string OneMoment => Lang.T("One moment…");
    public static string AnotherEmail => Lang.T("Use another email");

    public static string CodeSent(string email) =>
        Lang.F("We sent a code to {0}. It works for 10 minutes.", email);

    public static string Spam => Lang.T("Not there? Check your spam folder.");

    public static string SendNew => Lang.T("Send a new code");

    /// <summary>
    /// The seconds left are first passed through EmailCode.Clock, and that result fills the
    /// brackets.
    /// </summary>
    public static string SendNewIn(int seconds) =>
        Lang.F("Send a new code ({0})", EmailCode.Clock(seconds));

    public static string Cancel => Lang.T("Cancel");
    public static string TryAgain => Lang.T("Try again");

    public static string InBrowser =>
        Lang.T("Google’s page is open in your browser. Finish there, and I’ll wait here.");

    public static string InAppleWindow => Lang.T("Finish in the Apple window. I’ll wait here.");
    public static string AppleWindowTitle => Lang.T("Sign in with Apple");

    public static string OpeningApple => Lang.T("Opening Apple’s page…");
    public static string AppleDidntOpen => Lang.T("Apple’s page didn’t open");
    public static string CheckConnection => Lang.T("Check your connection and try again.");

    // The page Google sends someone to after the browser, in its own voice: back in the app
    // it belongs to, or goodbye.
    public static string BackToCalneTo => Lang.T("Go back to CalneTo");
    public static string Finishing => Lang.T("You can close this tab. CalneTo is finishing your sign-in.");
    public static string Cancelled => Lang.T("Sign-in cancelled");
    public static string CloseTab => Lang.T("You can close this tab and go back to CalneTo.");
    public static string Ended => Lang.T("This sign-in has ended");
    public static string StartAgain => Lang.T("Go back to CalneTo and try again.");
    public static string NotSignedIn => Lang.T("Couldn’t sign you in");

    /// <summary>
    /// Each outcome picks a heading and a line for AnswerPage: success uses BackToCalneTo as its
    /// heading, and any outcome not listed falls back to NotSignedIn with CloseTab.
    /// </summary>
    public static byte[] BrowserPage(GoogleDesktop.Outcome outcome) => outcome switch
    {
        GoogleDesktop.Outcome.Code => GoogleDesktop.AnswerPage(BackToCalneTo, Finishing),
        GoogleDesktop.Outcome.Cancelled => GoogleDesktop.AnswerPage(Cancelled, CloseTab),
        GoogleDesktop.Outcome.Mismatch => GoogleDesktop.AnswerPage(Ended, StartAgain),
        _ => GoogleDesktop.AnswerPage(NotSignedIn, CloseTab)
    };

    // What someone needs to hear when a sign-in didn't happen; null for the ones
    // that need no words.
    public static string Say(SignInProblem problem) => problem switch
    {
        SignInProblem.Cancelled => null,
        SignInProblem.None => null,
        SignInProblem.Offline => Lang.T("You’re offline. Connect and try again."),
        SignInProblem.NotConfirmed => Lang.T("We couldn’t confirm that sign-in. Please try again."),
        SignInProblem.NotReady => Lang.T("This way to sign in isn’t switched on yet. Try another, or continue as a guest."),
        SignInProblem.AccountConflict => Lang.T("This email already belongs to an account with a different Apple ID. Sign in the way you did before."),
        SignInProblem.InvalidEmail => Lang.T("That doesn’t look like an email address."),
        SignInProblem.RateLimited => Lang.T("Too many codes asked for. Try again in a while."),
        SignInProblem.SendFailed => Lang.T("Couldn’t send it. Try again."),
        SignInProblem.WrongCode => Lang.T("That code isn’t right. Check it and try again."),
        SignInProblem.CodeExpired => Lang.T("That code has expired. Send a new code."),
        SignInProblem.TooManyTries => Lang.T("Too many tries. Send a new code."),
        SignInProblem.TimedOut => Lang.T("That took too long. Try again."),
        _ => Lang.T("Couldn’t sign you in. Please try again.")
    };
}

// A screen with a scene of a set size above its dots and button, grown to fit the window.
public abstract class StageScreen : UserControl, IFirstRunScreen
{
    /// <summary>
    /// The action passed in at construction; the foot's button calls through this property, so
    /// pressing it and invoking Default run the same thing.
    /// </summary>
    public System.Action Default { get; }
    /// <summary>
    /// The scene's unscaled size, given by each subclass; SceneScale measures the room against it.
    /// </summary>
    protected abstract Size Stage { get; }

    private readonly ScrollViewer _scroll;
    private FrameworkElement? _scene;

    // The box the words are laid out in: the column stretches across the window, and the
    // scene and the foot are centred in it at their natural size.
    private readonly StackPanel _column = new() { HorizontalAlignment = HorizontalAlignment.Stretch };
    private readonly Grid _sceneBox = new() { HorizontalAlignment = HorizontalAlignment.Center };
    private readonly ContentControl _foot = new() { HorizontalAlignment = HorizontalAlignment.Center, IsTabStop = false };

    // Growing a scene must not grow its layout too — growing a layout gives each word more
    // width to wrap within and the wrapping changes into a different picture at every size.
    // So a RenderTransform: the words stay wrapped exactly as the scene was built, and the
    // column only makes room for what they'll draw outside of their own box.
    private readonly ScaleTransform _grow = new();
    /// <summary>
    /// The scale the scene was built at; Lay divides by it, so the transform only adds the
    /// difference between then and now.
    /// </summary>
    private double _builtAt = 1;

    protected StageScreen(System.Action next)
    {
        Default = next;
        _column.Children.Add(_sceneBox);
        _column.Children.Add(_foot);
        // TopMargin is reused here as room on the left and right sides of the column.
        _column.Padding = new Thickness(TopMargin, 0, TopMargin, 0);
        // With horizontal scrolling off, the column is held to the window's width, while a window
        // too short for scene and foot scrolls vertically.
        _scroll = new ScrollViewer
        {
            Content = _column,
            HorizontalScrollMode = ScrollMode.Disabled,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        };
        Content = _scroll;
        // A size change in the scroller, the scene box or the foot each runs Lay again, because
        // each one feeds the margins it works out.
        _scroll.SizeChanged += (_, _) => Lay();
        _sceneBox.SizeChanged += (_, _) => Lay();
        _foot.SizeChanged += (_, _) => Lay();
    }

    // How much the scene grows to fill the room: what's left of the height once the words
    // around it are taken, or its share of the width, whichever is less — never below 1
    // and never above the ceiling.
    public static double SceneScale(Size stage, Size room, double most = 1.5, double share = 0.62)
    {
        // Any size of zero or less gives 1, which also keeps a division by zero out of the next
        // lines.
        if (stage.Width <= 0 || stage.Height <= 0 || room.Width <= 0 || room.Height <= 0) return 1;
        // Example: stage 393×320 in a 1000×700 room gives (700−238)/320 ≈ 1.44 by height and
        // 1000×0.62/393 ≈ 1.58 by width, so 1.44, inside the 1 to 1.5 range.
        double fittedHeight = (room.Height - Around) / stage.Height;
        double fittedWidth = room.Width * share / stage.Width;
        return Math.Min(Math.Max(Math.Min(fittedHeight, fittedWidth), 1), most);
    }

    // The height the words and the foot around the scene take up.
    public const double Around = 238;

    public const double Gap = 32;
    public const double FootMargin = 44;
    public const double TopMargin = 24;

    /// <summary>
    /// Lay returns until this has set a scene; every call also adds another SizeChanged handler to
    /// the scene it is given.
    /// </summary>
    protected void Show(FrameworkElement scene, double scale)
    {
        _scene = scene;
        // The scene owns its own box: it sets the size the story is drawn to, and growing
        // it is this column's concern, not the scene's.
        _builtAt = scale;
        // Every scene shown by this screen shares the one _grow transform that Lay adjusts.
        scene.RenderTransform = _grow;
        scene.SizeChanged += (_, _) => Lay();
        _sceneBox.Children.Clear();
        _sceneBox.Children.Add(scene);
    }

    /// <summary>
    /// Kept here because a scene can report playback before Foot has made a button; Foot gives each
    /// new button the latest value.
    /// </summary>
    private BeatPlayback _playback = BeatPlayback.Done;

    // The foot: the dots and the button that moves on.
    protected void Foot(int count, int current, string? label)
    {
        // Each call replaces the whole foot and makes a new button, and _button then points to
        // that new one.
        StackPanel foot = new() { Spacing = 22, HorizontalAlignment = HorizontalAlignment.Center };
        foot.Children.Add(Pieces.Dots(count, current));
        _button = new BeatButton(label, () => Default());
        _button.Playback = _playback;
        foot.Children.Add(_button);
        _foot.Content = foot;
    }
    private BeatButton? _button;

    // What playback settled, passed on to the button if there is one.
    protected void Played(BeatPlayback playback)
    {
        _playback = playback;
        if (_button is not null) _button.Playback = playback;
    }


    private void Lay()
    {
        double viewport = _scroll.ActualHeight;
        if (viewport <= 0 || _scene is null) return;

        // The scale for the window that's on now, relative to the one the scene was built at.
        double scale = SceneScale(Stage, new Size(_scroll.ActualWidth, viewport)) / _builtAt;
        _grow.ScaleX = _grow.ScaleY = scale;
        // Centring on half the width grows the scene equally to both sides; CenterY stays at its
        // default of 0, so the growth all goes downward.
        _grow.CenterX = _scene.ActualWidth / 2;
        // The transform doesn't change the scene's layout size, so the extra height it draws is
        // added to the foot's top margin instead. Example: 320 high at 1.25 grows by 80.
        double growth = _scene.ActualHeight * (scale - 1);
        double sceneHeight = _scene.ActualHeight + growth;

        // Half the height left over goes above the scene, so the scene and the foot sit in
        // the middle. Nothing can be below zero here: it leaves at least TopMargin above and
        // Gap + FootMargin under.
        double lift = Math.Max(viewport - TopMargin - sceneHeight - Gap - _foot.ActualHeight - FootMargin, 0) / 2;
        Thickness sceneMargin = new(0, TopMargin + lift, 0, 0);
        // Written only when it differs, so a pass that lands on the same margins writes nothing.
        if (_sceneBox.Margin != sceneMargin) _sceneBox.Margin = sceneMargin;
        Thickness footMargin = new(0, Gap + lift + growth, 0, FootMargin);
        if (_foot.Margin != footMargin) _foot.Margin = footMargin;
    }
}

// The story, told in four beats.
public sealed class StoryScreen : StageScreen
{
    private readonly BrainScene _scene;

    // The scale is computed once, against the window that was on when the screen was
    // built, and the scene is built at that size for the rest of the screen's life.
    public StoryScreen(FirstRunProgress progress, ReadingBox reading, Size room, System.Action next, BrainBeat? playFrom = null) : base(next)
    {
        double scale = SceneScale(Stage, room);
        int index = Index(progress);
        // The clamped index is cast straight to BrainBeat, so the enum's first four values are the
        // four beats.
        _scene = new BrainScene(scale, FirstRunWords.Story, reading, p => Played(p), (BrainBeat)index, playFrom);
        Show(_scene, scale);
        // The foot is built after Show, and the button it makes picks up any playback stored so
        // far.
        Beat(index);
    }

    protected override Size Stage => new(393, 320);

    /// <summary>
    /// Example: beat 1 gives 0, beat 5 gives 3, beat 0 gives 0.
    /// </summary>
    private static int Index(FirstRunProgress p) => Math.Clamp(p.Beat - 1, 0, 3);

    /// <summary>
    /// Moves the existing scene and rebuilds the foot; the scale fixed at construction is kept.
    /// </summary>
    public void GoTo(FirstRunProgress progress)
    {
        int index = Index(progress);
        _scene.GoTo((BrainBeat)index);
        Beat(index);
    }

    /// <summary>
    /// Only the last of the four beats gets a labelled button; the earlier ones pass null.
    /// </summary>
    private void Beat(int index) => Foot(FirstRunProgress.StoryBeats, index, index == 3 ? FirstRunWords.ShowMeHow : null);
}

// How to switch the helper on, in two beats.
public sealed class HelpScreen : StageScreen
{
    private readonly HelpScene _scene;

    public HelpScreen(FirstRunProgress progress, ReadingBox reading, Size room, System.Action next, HelpBeat? playFrom = null) : base(next)
    {
        double scale = SceneScale(Stage, room);
        int index = Index(progress);
        _scene = new HelpScene(scale, FirstRunWords.Help, reading, p => Played(p), (HelpBeat)index, playFrom);
        Show(_scene, scale);
        Beat(index);
    }

    protected override Size Stage => new(360, 356);

    /// <summary>
    /// Example: beat 1 gives 0; beat 2 or any later beat gives 1.
    /// </summary>
    private static int Index(FirstRunProgress p) => p.Beat >= 2 ? 1 : 0;

    public void GoTo(FirstRunProgress progress)
    {
        int index = Index(progress);
        _scene.GoTo((HelpBeat)index);
        Beat(index);
    }

    /// <summary>
    /// Only the second beat carries the SwitchMeOn label.
    /// </summary>
    private void Beat(int index) => Foot(FirstRunProgress.HelpBeats, index, index == 1 ? FirstRunWords.SwitchMeOn : null);
}

// Offer to open the test, with Ember, and the wait while it's being checked.
public sealed class TestItScreen : UserControl, IFirstRunScreen
{
    // Enter opens the test, unless the check is already under way.
    public System.Action Default => () => { if (!_checking) _open(); };

    private readonly System.Action _open;
    private readonly TextBlock _line;
    private readonly Button _button;

    // The check's under way: the button can't be pressed and the line says so.
    private bool _checking;

    private readonly EmberView _ember = new(196, EmberMood.Neutral, EmberStage.Spark,
        EmberPose.Idle);

    private readonly Grid _face = new();

    public TestItScreen(bool checking, System.Action open, System.Action skip)
    {
        _open = open;
        StackPanel words = Pieces.Words(FirstRunWords.TestTitle, FirstRunWords.TestLine);
        // Takes the first TextBlock in the last Grid among the words' children; First and Last
        // throw if no such element is there.
        _line = words.Children.OfType<Grid>().Last().Children
            .OfType<TextBlock>().First();

        StackPanel column = new() { Spacing = 12d, HorizontalAlignment = HorizontalAlignment.Center };
        column.Children.Add(words);
        column.Children.Add(Note(FirstRunWords.TestNote, "\uEA18", "SXLeafInkBrush", 440));
        // The click checks _checking too, besides the hit-test switch SetChecking sets.
        _button = Pieces.MomentButton(FirstRunWords.OpenTest, () => { if (!_checking) _open(); });
        StackPanel footer = new() { Spacing = 12d, HorizontalAlignment = HorizontalAlignment.Center };
        footer.Children.Add(_button);
        footer.Children.Add(Pieces.Link(FirstRunWords.SkipTest, skip));
        Content = new CentredMoment(_ember, column, footer, actionsGap: 22,
            wordsGap: 28, twinkles: false);

        KeyboardAccelerator escape = new() { Key = Windows.System.VirtualKey.Escape };
        // Marked handled so the key goes no further, then skip runs.
        escape.Invoked += (_, e) => { e.Handled = true; skip(); };
        KeyboardAccelerators.Add(escape);
        // Hidden keeps the Escape shortcut out of the screen's tooltips while it still works.
        KeyboardAcceleratorPlacementMode = KeyboardAcceleratorPlacementMode.Hidden;
        // Run from the constructor too, so the screen opens in the state it was given.
        SetChecking(checking);
    }

    // The check starting, and coming back.
    public void SetChecking(bool checking)
    {
        _checking = checking;
        _ember.Mood = checking ? EmberMood.Thinking : EmberMood.Neutral;
        _ember.Pose = checking ? EmberPose.Hug : EmberPose.Idle;
        _line.Text = checking ? FirstRunWords.Opening : FirstRunWords.TestLine;
        _button.IsHitTestVisible = !checking;
        _button.Opacity = checking ? 0.8 : 1;

        // While the check runs, the button's own content fades and busy dots take its place.
        if (_button.Content is Grid pressed)
        {
            foreach (UIElement child in pressed.Children) child.Opacity = checking ? 0 : 1;
            // Found by its Tag, so repeated calls reuse one set of dots rather than adding more.
            StackPanel? busy = pressed.Children.OfType<StackPanel>()
                .FirstOrDefault(c => c.Tag as string == "busy");
            if (checking && busy is null)
            {
                busy = Dots.Make(6, 4);
                busy.Tag = "busy";
                pressed.Children.Add(busy);
            }
            if (busy is not null) busy.Opacity = checking ? 1 : 0;
        }
        // The name read out follows the state, as the visible content is hidden while checking.
        AutomationProperties.SetName(_button, checking ? FirstRunWords.Opening : FirstRunWords.OpenTest);
    }

    // A note: a glyph in the given brush, and the words after it.
    public static StackPanel Note(string text, string glyph, string brush, double maxWidth)
    {
        StackPanel note = new() { Orientation = Orientation.Horizontal, Spacing = 6,
            HorizontalAlignment = HorizontalAlignment.Center, MaxWidth = maxWidth };
        FontIcon mark = Pieces.Glyph(glyph, 12, Shell.Theme.Get(brush));
        mark.VerticalAlignment = VerticalAlignment.Top;
        mark.Margin = new Thickness(0, 3, 0, 0);
        // Raw keeps the glyph out of what a screen reader reads, so only the words are announced.
        AutomationProperties.SetAccessibilityView(mark, Microsoft.UI.Xaml.Automation.Peers.AccessibilityView.Raw);
        note.Children.Add(mark);
        TextBlock words = Pieces.Note(text, brush);
        // 18 is the 12-wide glyph plus the 6 of spacing; a maxWidth of 440 leaves 422 for the
        // words.
        words.MaxWidth = maxWidth - 18;
        note.Children.Add(words);
        return note;
    }
}
