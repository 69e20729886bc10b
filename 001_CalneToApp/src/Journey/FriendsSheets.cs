/*
 * Builds the friends band's sheets as fresh WinUI element trees, with no bindings. Each public
 * method takes friends data that has already been read, plus a Doors record of callbacks, and
 * returns a new panel. Crew stacks a title, a count of friends who are not away, the shared Ruler
 * on the full walk, one row per friend and a foot for turning sharing on or off. Invite offers
 * sign-in or finding friends, and Waving returns a chip or null. Every user action leaves through
 * a Doors callback, so the sheets keep no state between builds.
 */
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using CalneTo.App.Shell;
using CalneTo.Core.Journey;
using CalneTo.Core.Journey.Friends;

namespace CalneTo.App.Journey;

/// <summary>
/// The sheets of the friends band: the crew on the walk with their shared ruler, the sign-in invite and the
/// wave from friends who walked while you were away.
/// </summary>
internal static partial class FriendsSheets
{
    /// <summary>
    /// The callbacks a sheet fires when it is tapped. In this code only Walk, SignIn and Community
    /// are invoked directly; the whole record is also handed on to each crew row.
    /// </summary>
    public sealed record Doors(
        Action<string> Spark,
        Action<TrailFriend> Profile,
        Action<string, bool> Hide,
        Action<TrailFriend> Card,
        Action<bool> Walk,
        Action Community,
        Action SignIn,
        Action Close);

    // ── The crew: faces climbing out of the walk, one ruler for them and you ─────────────────────────────────

    public static UIElement Crew(
        int? day, IReadOnlySet<string>? only, JourneyFriends friends,
        int myDay, EmberStage myStage, Doors doors)
    {
        // With no read available yet, a read with an empty friends list is used instead, so the
        // count below is zero, no ruler is drawn and the crew shows the none-yet line.
        var read = friends.Read ?? new FriendsRead(Array.Empty<TrailFriend>(), true, true, 10);
        var here = FriendsLogic.List(read.Friends, myDay);
        // A null filter keeps every listed friend. A non-null set keeps only friends whose Id it
        // contains, so an empty set leaves no rows.
        var shown = only == null ? here : [.. here.Where(f => only.Contains(f.Id))];
        // This counts every friend who is not away, hidden ones included, while the ruler below
        // also drops hidden friends.
        var walking = read.Friends.Count(f => !f.Away);
        var stack = new StackPanel { Spacing = 4, Padding = new Thickness(20, 24, 20, 20) };

        // A null day means the whole walk; a value titles the sheet for that single day.
        stack.Children.Add(Title(day == null ? FriendsWords.WalkingTitle : FriendsWords.OnDayTitle(day.Value), false));
        stack.Children.Add(Line(FriendsWords.WalkingCount(walking), 14, "SXText3Brush", false));

        // On the full walk, every friend on one board beneath the glow.
        if (day == null && walking > 0)
        {
            // The ruler is fixed at 420 wide and only receives friends who are neither away nor
            // hidden.
            var ruler = Ruler([.. read.Friends.Where(f => !f.Away && !f.Hidden)], myDay, myStage, 420);
            ruler.Margin = new Thickness(0, 10, 0, 10);
            stack.Children.Add(ruler);
        }

        // The crew.
        var rows = new StackPanel();
        foreach (var f in shown)
            rows.Children.Add(Row(f, read.SparksLeft, friends, doors));
        // When the filter leaves nobody, a centred note takes the rows' place, so the sheet never
        // ends in an empty gap.
        if (shown.Count == 0)
        {
            var none = Line(FriendsWords.NoneYet, 14, "SXText2Brush", true, true);
            none.Margin = new Thickness(20);
            rows.Children.Add(none);
        }
        stack.Children.Add(rows);

        stack.Children.Add(Foot(read.Walking, doors));
        return stack;
    }

    /// <summary>
    /// One friend on the crew: their face and name, their day and stage (or that they are hidden),
    /// and buttons to send a spark and to hide or show them; the face and name open their card.
    /// A spark can go once a day while today's sparks last and none is on its way.
    /// </summary>
    private static UIElement Row(TrailFriend f, int sparksLeft, JourneyFriends friends, Doors doors)
    {
        var row = new Grid { ColumnSpacing = 10, Padding = new Thickness(0, 6, 0, 6) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var day = f.Day ?? 0;
        var line = FriendsWords.DayStage(day, EmberStages.Title(EmberStages.ForDay(day)));
        if (f.Hidden) line = FriendsWords.RowHidden(line);
        var who = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        who.Children.Add(FriendsKit.Face(f, 40));
        var words = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        words.Children.Add(Line(f.Name, 15, "SXTextBrush", center: false));
        words.Children.Add(Line(line, 12, "SXText3Brush", center: false, bold: true));
        who.Children.Add(words);
        var card = new Button
        {
            Style = (Style)Application.Current.Resources["SXPlainButton"],
            Content = who,
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        card.Click += (_, _) => doors.Card(f);
        AutomationProperties.SetName(card, f.Name + ", " + line);
        row.Children.Add(card);

        var sentToday = f.SparkSentAt is { } sent && sent.ToLocalTime().Date == DateTimeOffset.Now.Date;
        var spark = Ghost(sentToday ? FriendsWords.SparkSent : FriendsWords.SendSpark, "\uE945", () => doors.Spark(f.Id));
        spark.IsEnabled = !sentToday && sparksLeft > 0 && !friends.Sending.Contains(f.Id);
        AutomationProperties.SetName(spark, sentToday ? FriendsWords.SparkSentTo(f.Name) : FriendsWords.SparkTo(f.Name));
        Grid.SetColumn(spark, 1);
        row.Children.Add(spark);

        var hide = Ghost(f.Hidden ? FriendsWords.Show : FriendsWords.Hide, f.Hidden ? FriendsKit.Eye : FriendsKit.EyeOff, () => doors.Hide(f.Id, !f.Hidden));
        Grid.SetColumn(hide, 2);
        row.Children.Add(hide);
        return row;
    }

    // ── One friend's card ────────────────────────────────────────────────────────────────────────────────────

    /// <summary>
    /// A friend's card: their face and name, their day and stage (or away, or hidden), a spark
    /// with the line that says what it does or why none can go, their profile, and hide or show.
    /// </summary>
    public static UIElement Card(TrailFriend f, JourneyFriends friends, Doors doors)
    {
        var read = friends.Read;
        var stack = new StackPanel { Spacing = 8, Padding = new Thickness(20, 24, 20, 20) };
        var face = FriendsKit.Face(f, 72);
        face.HorizontalAlignment = HorizontalAlignment.Center;
        stack.Children.Add(face);
        stack.Children.Add(Title(f.Name, true));
        var line = f.Day is { } day ? FriendsWords.DayStage(day, EmberStages.Title(EmberStages.ForDay(day))) : FriendsWords.Away;
        stack.Children.Add(Line(f.Hidden ? FriendsWords.RowHidden(line) : line, 15, "SXText2Brush", true, true));
        if (f.Away) stack.Children.Add(Line(FriendsWords.AwayLine(f.Name), 13, "SXText3Brush", true, true));
        stack.Children.Add(new Border { Height = 6 });

        var sentToday = f.SparkSentAt is { } sent && sent.ToLocalTime().Date == DateTimeOffset.Now.Date;
        var left = read?.SparksLeft ?? 0;
        var spark = Kit.Primary(sentToday ? FriendsWords.SparkSent : FriendsWords.SendSpark, (_, _) => doors.Spark(f.Id));
        spark.Content = Labelled(sentToday ? FriendsWords.SparkSent : FriendsWords.SendSpark, "\uE945");
        AutomationProperties.SetName(spark, sentToday ? FriendsWords.SparkSentTo(f.Name) : FriendsWords.SparkTo(f.Name));
        spark.IsEnabled = !sentToday && !f.Away && left > 0 && !friends.Sending.Contains(f.Id);
        spark.HorizontalAlignment = HorizontalAlignment.Stretch;
        stack.Children.Add(spark);
        if (!sentToday) stack.Children.Add(Line(left > 0 ? FriendsWords.SparkLine : FriendsWords.SparkNoneLeftLine, 12, "SXText3Brush", true, true));

        var more = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Center };
        more.Children.Add(Ghost(FriendsWords.ViewProfile, FriendsKit.Person, () => doors.Profile(f)));
        more.Children.Add(Ghost(f.Hidden ? FriendsWords.Show : FriendsWords.Hide, f.Hidden ? FriendsKit.Eye : FriendsKit.EyeOff, () => doors.Hide(f.Id, !f.Hidden)));
        stack.Children.Add(more);
        return stack;
    }

    private static UIElement Foot(bool walking, Doors doors)
    {
        var foot = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                new ColumnDefinition { Width = GridLength.Auto },
            },
            ColumnSpacing = 10,
            Padding = new Thickness(14),
            CornerRadius = new CornerRadius(16),
            Margin = new Thickness(0, 8, 0, 0),
        };
        // When sharing is off, the foot becomes a sunken card holding a button that calls
        // Walk(true), and the method returns before the switch is built.
        if (!walking)
        {
            foot.Background = JourneyColors.B("SXSunkBrush");
            var off = Line(FriendsWords.WalkOffLine, 13, "SXText2Brush", false, false);
            off.VerticalAlignment = VerticalAlignment.Center;
            foot.Children.Add(off);
            var turnOn = Kit.Primary(FriendsWords.TurnOn, (_, _) => doors.Walk(true));
            Grid.SetColumn(turnOn, 1);
            foot.Children.Add(turnOn);
            return foot;
        }

        // This replaces the 14-unit padding set above, so the switch row sits flush with the list.
        foot.Padding = new Thickness(0, 4, 0, 0);
        var privacy = Line(FriendsWords.PrivacyLine, 12, "SXText3Brush", false, true);
        privacy.VerticalAlignment = VerticalAlignment.Center;
        foot.Children.Add(privacy);
        var toggle = Kit.Switch(new ToggleSwitch { IsOn = true, VerticalAlignment = VerticalAlignment.Center });
        AutomationProperties.SetName(toggle, FriendsWords.WalkSwitch);
        ToolTipService.SetToolTip(toggle, FriendsWords.WalkSwitch);
        // Only switching off reaches Walk(false). Turning the switch back on within the same panel
        // fires nothing.
        toggle.Toggled += (_, _) => { if (!toggle.IsOn) doors.Walk(false); };
        Grid.SetColumn(toggle, 1);
        foot.Children.Add(toggle);
        return foot;
    }

    // ── The ruler ────────────────────────────────────────────────────────────────────────────────────────────

    /// <summary>
    /// One ruler across the whole walk: the chapters washed along it, every friend raised above it by when they
    /// walk, your ember where you are. Friends close together climb onto the next open level, at most three high.
    /// </summary>
    public static FrameworkElement Ruler(IReadOnlyList<TrailFriend> friends, int myDay, EmberStage myStage, double w)
    {
        // PAD keeps faces off the canvas edges. H is the canvas height, and emberTop is the top of
        // your ember; faces stack upward from there and the washes sit 24 below it.
        const int PAD = 14, H = 92;
        const int emberTop = 46;
        // A friend with no day counts as day 0. Your own day is included, so the scale always
        // reaches you.
        var top = friends.Select(f => f.Day ?? 0).Append(myDay).Max();
        // The ruler ends one day past the first chapter whose last day is at least two beyond the
        // furthest walker, capped at 400. Casting to nullable makes "no such chapter" come out as
        // null rather than a default value, and then the end is that furthest day plus 10. The
        // result is never below 14. For example, if the furthest walker is on day 20 and the first
        // chapter lasting to day 22 or later ends on day 29, the end is 30.
        var end = Math.Max(Chapters.All.Where(c => Chapters.Last(c) >= top + 2).Cast<Chapter?>().FirstOrDefault()
                      is { } found ? Math.Min(Chapters.Last(found) + 1, 400) : top + 10, 14);
        // This maps a day onto x: it clamps the day into 0..end, then scales it across the width
        // between the two pads. With w 420 and end 30, day 15 gives 15/30×392+14 = 210.
        double Px(int d) => (double)Math.Clamp(d, 0, end) / end * (w - PAD * 2) + PAD;

        var canvas = new Canvas { Width = w, Height = H, IsHitTestVisible = false };

        // Chapter washes along the rule, each in its hill's face colour.
        var chapters = Chapters.All.Where(c => Chapters.First(c) <= end).ToList();
        for (var i = 0; i < chapters.Count; i++)
        {
            var c = chapters[i];
            // The first wash always starts at day 0, so the rule has no bare stretch on its left.
            var x0 = Px(i == 0 ? 0 : Chapters.First(c));
            var x1 = Px(Math.Min(Chapters.Last(c) + 1, end));
            // Subtracting 2 leaves a small gap between neighbouring washes, and the width never
            // drops below 2.
            var wash = new Border
            {
                Width = Math.Max(x1 - x0 - 2, 2),
                Height = 8,
                CornerRadius = new CornerRadius(4),
                Background = JourneyColors.P(JourneyColors.Hue.Of(Chapters.Number(c)).Face),
            };
            Canvas.SetLeft(wash, x0);
            Canvas.SetTop(wash, emberTop + 24);
            canvas.Children.Add(wash);
        }

        // Everyone, offset by when they walk.
        var placed = new List<(TrailFriend Friend, double X, int Level)>();
        // Friends are placed in day order. Each takes the lowest level with no face already within
        // 20 pixels on that level. Anyone who would need a fourth level is skipped and not drawn.
        // For example, three friends on the same day fill levels 0, 1 and 2, and a fourth is left
        // out.
        foreach (var f in friends.OrderBy(f => f.Day ?? 0))
        {
            var x = Px(f.Day ?? 0);
            var level = 0;
            while (placed.Any(p => p.Level == level && Math.Abs(p.X - x) < 20)) level++;
            if (level >= 3) continue;
            placed.Add((f, x, level));
        }
        foreach (var (f, x, level) in placed)
        {
            var face = FriendsKit.Face(f, 22);
            // The face is 22 wide, so shifting it by 11 centres it on its day. Each level lifts it
            // 18, putting tops at 42, 24 and 6.
            Canvas.SetLeft(face, x - 11);
            Canvas.SetTop(face, emberTop - 4 - level * 18);
            canvas.Children.Add(face);
        }

        // You, who walk this line too.
        var me = new EmberView(28, EmberMood.Calm, myStage, EmberPose.Idle, EmberWear.None, true, 1.0);
        Canvas.SetLeft(me, Px(myDay) - 14);
        Canvas.SetTop(me, emberTop);
        canvas.Children.Add(me);
        // The canvas takes no hits and is hidden from the automation tree; the crew rows and the
        // count carry that information instead.
        AutomationProperties.SetAccessibilityView(canvas, AccessibilityView.Raw);
        return canvas;
    }

    private static TextBlock Title(string text, bool center)
    {
        var t = Kit.Fredoka(text, 24, "SXTextBrush");
        t.TextWrapping = TextWrapping.Wrap;
        t.TextTrimming = TextTrimming.None;
        if (center)
        {
            t.TextAlignment = TextAlignment.Center;
            t.HorizontalAlignment = HorizontalAlignment.Center;
        }
        // Each sheet's title is marked as a top-level heading for screen-reader navigation.
        AutomationProperties.SetHeadingLevel(t, AutomationHeadingLevel.Level1);
        return t;
    }

    private static TextBlock Line(string text, double size, string brush, bool center = true, bool bold = false)
    {
        // A true flag selects Bold; otherwise the text uses ExtraBold.
        var t = Kit.Nunito(text, size, bold ? FontWeights.Bold : FontWeights.ExtraBold, brush);
        if (center)
        {
            t.TextAlignment = TextAlignment.Center;
            t.HorizontalAlignment = HorizontalAlignment.Center;
        }
        return t;
    }

    private static UIElement Labelled(string text, string icon, TrailIcon? trail = null)
    {
        var p = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Center };
        // A trail glyph takes precedence over the string icon. With neither, only the text is
        // shown.
        if (trail is { } mark)
            p.Children.Add(new ContentPresenter
            {
                Content = Art.Glyph(mark, 16, 2.4, JourneyColors.B("SXTextBrush")),
                VerticalAlignment = VerticalAlignment.Center,
            });
        else if (icon != null)
            p.Children.Add(FriendsKit.Glyph(icon, 15, JourneyColors.B("SXTextBrush")));
        p.Children.Add(new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center });
        return p;
    }

    private static Button Ghost(string text, string icon, Action action)
    {
        // The button's content is replaced with an icon-and-text panel, so the text is set again
        // as the automation name.
        var c = Kit.Secondary(text, (_, _) => action());
        c.Content = Labelled(text, icon);
        AutomationProperties.SetName(c, text);
        return c;
    }

    // ── Sign in ──────────────────────────────────────────────────────────────────────────────────────────────

    public static UIElement Invite(bool guest, Doors doors)
    {
        var stack = new StackPanel { Spacing = 8, Padding = new Thickness(20, 24, 20, 20) };
        // Negative spacing overlaps the three embers, and the taller middle one stands
        // bottom-aligned between the other two.
        var crew = new StackPanel { Orientation = Orientation.Horizontal, Spacing = -14, HorizontalAlignment = HorizontalAlignment.Center };
        crew.Children.Add(new EmberView(64, EmberMood.Calm, EmberStage.Beacon, EmberPose.Wave, EmberWear.None, true, 1.0) { VerticalAlignment = VerticalAlignment.Bottom });
        crew.Children.Add(new EmberView(84, EmberMood.Calm, EmberStage.Starfire, EmberPose.Point, EmberWear.None, true, 1.0) { VerticalAlignment = VerticalAlignment.Bottom });
        crew.Children.Add(new EmberView(64, EmberMood.Calm, EmberStage.Bonfire, EmberPose.Wave, EmberWear.None, true, 1.0) { VerticalAlignment = VerticalAlignment.Bottom });
        stack.Children.Add(crew);
        stack.Children.Add(Title(FriendsWords.InviteTitle, true));
        stack.Children.Add(Line(guest ? FriendsWords.InviteLineGuest : FriendsWords.InviteLine, 15, "SXText2Brush", true, true));
        stack.Children.Add(new Border { Height = 6 });
        // Guests are sent to sign in; signed-in users are sent to find friends in the community.
        var go = guest ? Kit.Primary(FriendsWords.SignIn, (_, _) => doors.SignIn()) : Kit.Primary(FriendsWords.Find, (_, _) => doors.Community());
        go.Content = Labelled(guest ? FriendsWords.SignIn : FriendsWords.Find, guest ? FriendsKit.Person : FriendsKit.People);
        AutomationProperties.SetName(go, guest ? FriendsWords.SignIn : FriendsWords.Find);
        go.HorizontalAlignment = HorizontalAlignment.Stretch;
        stack.Children.Add(go);
        return stack;
    }

    // ── Journeys that waved while you were away ────────────────────────────────────────────────────────────

    public static FrameworkElement? Waving(IReadOnlyList<TrailFriend> past)
    {
        // Returning null when nobody waved lets the caller leave the chip out entirely.
        if (past.Count == 0) return null;
        var chip = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(24, 16, 24, 0),
        };
        var faces = new StackPanel { Orientation = Orientation.Horizontal, Spacing = -10 };
        // At most three faces are drawn, overlapping by 10, even when more friends waved.
        foreach (var f in past.Take(3))
            faces.Children.Add(FriendsKit.Face(f, 34));
        chip.Children.Add(faces);
        // Only the first friend is named, and the rest are counted. For example, four waving
        // friends give the first name plus 3.
        var said = past.Count == 1 ? FriendsWords.WavingOne(past[0].First) : FriendsWords.WavingMore(past[0].First, past.Count - 1);
        var text = Kit.Nunito(said, 13, FontWeights.ExtraBold, "SXText3Brush");
        text.VerticalAlignment = VerticalAlignment.Center;
        text.MaxWidth = 300;
        chip.Children.Add(text);
        // The chip is read aloud as its sentence, since its faces carry no text.
        AutomationProperties.SetName(chip, said);
        return chip;
    }
}
