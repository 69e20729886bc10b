/*
 * Builds a challenge page as a fresh tree of WinUI elements from a model that the store computes
 * from the current streaks and the local time zone. Each call to Draw replaces Content completely,
 * choosing among a loading or problem state, a finished layout (result, ribbon, next step beside
 * the final ranking) and a live or upcoming layout (status, join note, ribbon, then one or two
 * columns). The only state that survives between draws is the ranking filter, so a slice that was
 * picked stays picked on redraw. Buttons hand their work to the store (load, join, leave) or to
 * the doors object (sheets, toasts, sign-in, navigation).
 */
using CalneTo.App.Learn;
using CalneTo.App.Shell;
using CalneTo.App.Shop;
using CalneTo.Core.Challenges;
using CalneTo.Core.Journey;
using CalneTo.Core.Languages;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Control = Microsoft.UI.Xaml.Controls.Control;
using Path = Microsoft.UI.Xaml.Shapes.Path;
using TextBlock = Microsoft.UI.Xaml.Controls.TextBlock;
using TextBox = Microsoft.UI.Xaml.Controls.TextBox;
using UserControl = Microsoft.UI.Xaml.Controls.UserControl;

namespace CalneTo.App.Challenges;

/// <summary>
/// One challenge's hub. Home → this is where someone goes to read or change a
/// challenge, so it has to show every state the server can send us, in plain words.
///
/// It draws from the store, never mints a page itself — see
/// <see cref="ChallengePageStore"/>. And it never invents a number: a place we
/// haven't been told is not "18th", it's absent.
/// </summary>
internal sealed class ChallengeView : UserControl
{
    /// <summary>
    /// Supplies the page model, the load, join and leave calls, and the Unavailable and JoinPhase
    /// flags that Draw reads.
    /// </summary>
    readonly ChallengePageStore _store;
    /// <summary>
    /// Called on every Draw and whenever the manage sheet asks for a model, so each model is built
    /// from the streaks as they are at that moment.
    /// </summary>
    readonly Func<ChallengeStreaks> _streaks;
    /// <summary>
    /// The page's route outward: sheets, toasts, sign-in, turning Ember on, opening another
    /// challenge and leaving.
    /// </summary>
    readonly ChallengeDoors _doors;
    /// <summary>
    /// Optional. When it is null the title is plain text with no chevron. It is invoked on each
    /// click, so every opening gets the flyout the factory returns at that time.
    /// </summary>
    readonly Func<Flyout>? _switcher;
    /// <summary>
    /// Read once when the view is made, then passed to every day and date calculation on the page
    /// so that all of them agree on where a day starts.
    /// </summary>
    readonly TimeZoneInfo _zone = TimeZoneInfo.Local;

    /// <summary>
    /// Which slice of a long ranking is on, if one is chosen. null — the default
    /// — keeps the ranking exactly as it's always shown.
    /// </summary>
    MemberStatus? _filter;

    // --- shape ------------------------------------------------------------------

    public ChallengeView(ChallengePageStore store, Func<ChallengeStreaks> streaks, ChallengeDoors doors,
                         Func<Flyout>? switcher = null)
    {
        _store = store;
        _streaks = streaks;
        _doors = doors;
        _switcher = switcher;
        // Drawing before the load starts means Content exists at once, either from data the store
        // already holds or as the skeleton. The load is not awaited, so the constructor returns
        // straight away.
        Draw();
        _store.LoadAsync();
    }

    /// <summary>
    /// A forced load goes back to the source even when the store already has a page.
    /// </summary>
    public void Refresh() => _store.LoadAsync(force: true);

    /// <summary>The whole page, once anything changes the store.</summary>
    public void Draw()
    {
        // A null model means there is nothing real to draw yet, so one of the fallback states
        // below is shown instead.
        var m = _store.Model(_streaks(), _zone);
        if (m is null)
        {
            // Unavailable has three states. null shows the loading skeleton. true means the
            // challenge isn't available and offers no retry. false means the open failed and
            // offers Try again, which forces a reload.
            Content = _store.Unavailable is null
                ? ChallengesKit.Skeleton(Lang.T("Loading the challenge"))
                : ChallengesKit.Problem(
                    _store.Unavailable == true
                        ? Lang.T("This challenge isn’t available")
                        : Lang.T("Couldn’t open this challenge"),
                    _store.Unavailable == true
                        ? Lang.T("It may have been removed, or it’s private.")
                        : Lang.T("Check your connection and try again."),
                    _store.Unavailable == true
                        ? null
                        : (Lang.T("Try again"), () => _store.LoadAsync(force: true)));
            // Returning here keeps Shown from being told about a skeleton or a problem card.
            return;
        }
        // Called only after a real model is in hand and before any element for it is built.
        _store.Shown(m);

        var col = new StackPanel();
        col.Children.Add(Head(m));
        // The offline callout sits directly under the head, so it comes before the status or
        // result card.
        if (m.Offline)
            col.Children.Add(Spaced(ChallengesKit.Callout(Lang.T("Offline. Showing what was read last."),
                                                          "SXSunkBrush", "SXText3Brush", "\uE701"), 14));

        // A finished challenge always gets two columns, even when Solo. The status card and the
        // outside note are never shown here.
        if (m.Stage is Stage.Finished)
        {
            col.Children.Add(Spaced(ResultCard(m), 26));
            col.Children.Add(Spaced(Ribbon(m), 24));
            col.Children.Add(Spaced(Columns(Finished(m), RankingColumn(m, finished: true)), 36));
        }
        else
        {
            col.Children.Add(Spaced(Status(m), 26));
            // Shown only to someone viewing a challenge they are not in, between the status and
            // the ribbon.
            if (m.Outside) col.Children.Add(Spaced(OutsideNote(m), 16));
            col.Children.Add(Spaced(Ribbon(m), 24));
            // In a solo challenge there is no ranking or who's-in column, so the left column is
            // placed alone at full width.
            col.Children.Add(Spaced(
                m.Solo ? Left(m) : Columns(Left(m), Right(m)), 36));
        }
        Content = col;
    }

    /// <summary>
    /// Replaces the element's whole margin and returns the same instance. Spaced(x, 0) therefore
    /// clears any margin set earlier, and the last call wins.
    /// </summary>
    static FrameworkElement Spaced(FrameworkElement e, double top)
    {
        e.Margin = new Thickness(0, top, 0, 0);
        return e;
    }

    // --- head -------------------------------------------------------------------

    FrameworkElement Head(ChallengePageModel m)
    {
        // Three columns: the tile at its own size, the title taking all the remaining width, and
        // the actions at their own size.
        var grid = new Grid { ColumnSpacing = 16, MinHeight = 56 };
        grid.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new() { Width = GridLength.Auto });

        var tile = ChallengesKit.Tile(m.Challenge.Official, m.Challenge.Hue, 52);
        tile.VerticalAlignment = VerticalAlignment.Center;
        grid.Children.Add(tile);

        var mid = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        // The title is wrapped and capped at two lines, and it is marked as a level 2 heading for
        // screen readers.
        var titleRow = CalneTo.App.Shell.Kit.Fredoka(ChallengeFormat.KeepTogether(m.Challenge.Title),
                                                   30, "SXTextBrush");
        titleRow.TextWrapping = TextWrapping.Wrap;
        titleRow.MaxLines = 2;
        AutomationProperties.SetHeadingLevel(titleRow, AutomationHeadingLevel.Level2);
        if (_switcher is not null)
        {
            // The title doubling as a switcher is what makes it worth a fast
            // path: without one, finding another challenge to look at means a
            // trip back to Home for someone already reading one page.
            var chevron = new Border
            {
                Width = 28, Height = 28, CornerRadius = new(14), VerticalAlignment = VerticalAlignment.Center,
                Margin = new(12, 4, 0, 0), Background = ChallengesKit.B("SXSurfaceBrush"),
                BorderBrush = ChallengesKit.B("SXLineSoftBrush"), BorderThickness = new(1),
                Child = ShopKit.Glyph(ChallengesKit.DownGlyph, 11, ChallengesKit.B("SXText2Brush")),
            };
            var face = new StackPanel { Orientation = Orientation.Horizontal };
            face.Children.Add(titleRow);
            face.Children.Add(chevron);
            // The click is wired further down rather than here because the handler needs the
            // button itself for ShowAt, and the button cannot be referred to inside its own
            // initialising call. The accessible name includes the title.
            var button = LearnKit.Plain(face, () => { }, Lang.F("Switch challenge: {0}", m.Challenge.Title));
            button.HorizontalAlignment = HorizontalAlignment.Left;
            ToolTipService.SetToolTip(button, Lang.T("Switch challenge"));
            button.Click += (_, _) => _switcher().ShowAt(button);
            // Hovering recolours only the chevron's ring, and leaving the button restores the soft
            // line colour.
            button.PointerEntered += (_, _) => chevron.BorderBrush = ChallengesKit.B("SXBrandBrush");
            button.PointerExited += (_, _) => chevron.BorderBrush = ChallengesKit.B("SXLineSoftBrush");
            mid.Children.Add(button);
        }
        else mid.Children.Add(titleRow);
        var kindRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        // The glyph is the only part of this row that depends on IsPublic. The words come from
        // KindLine.
        kindRow.Children.Add(ShopKit.Glyph(m.IsPublic ? ChallengesKit.GlobeGlyph : ChallengesKit.LockGlyph, 12, ChallengesKit.B("SXText3Brush")));
        kindRow.Children.Add(ChallengesKit.Words(KindLine(m), 13, FontWeights.ExtraBold, "SXText3Brush", false));
        mid.Children.Add(kindRow);
        grid.Children.Add(mid);
        Grid.SetColumn(mid, 1);

        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Center };
        // The invite icon appears only when the viewer may invite. More is always present.
        if (m.CanInvite)
            actions.Children.Add(ChallengesKit.QuietIcon(ChallengesKit.ShareGlyph, Lang.T("Invite people"), () => CopyInvite(m)));
        actions.Children.Add(More(m));
        grid.Children.Add(actions);
        Grid.SetColumn(actions, 2);
        return grid;
    }

    /// <summary>"Challenge · Public · 183 in" — the kind line under the name.</summary>
    string KindLine(ChallengePageModel m)
    {
        // For a finished challenge the span ends at the earlier of the cancellation time and End,
        // less 1, so a cancellation recorded after End never stretches the span. For the other
        // stages the headcount is appended only when People is known.
        var kind = ChallengeFormat.Kind(m.Challenge);
        var rest = m.Stage switch
        {
            Stage.Finished => ChallengeFormat.ShortSpan(m.Challenge.Start,
                                Math.Min(m.Challenge.CancelledAt ?? m.Challenge.End, m.Challenge.End) - 1, _zone),
            Stage.Upcoming => m.People is { } pu ? Lang.F("{0} in so far", ChallengeFormat.Number(pu)) : null,
            _ => m.People is { } pa ? Lang.F("{0} in", ChallengeFormat.Number(pa)) : null,
        };
        // When nothing follows the kind, it stands alone without a trailing separator.
        return rest is null ? kind : kind + " · " + rest;
    }

    Button More(ChallengePageModel m)
    {
        // The menu always holds How It Works. Copy code needs both invite rights and a code.
        // Manage needs ownership and invite rights. Leave needs CanLeave and is set apart below a
        // separator in coral.
        var button = ChallengesKit.QuietIcon(ChallengesKit.MoreGlyph, Lang.T("More"));
        var flyout = new MenuFlyout { Placement = Microsoft.UI.Xaml.Controls.Primitives.FlyoutPlacementMode.BottomEdgeAlignedRight };

        var how = new MenuFlyoutItem { Text = Lang.T("How It Works") };
        how.Click += (_, _) => ShowRules();
        flyout.Items.Add(how);

        if (m.CanInvite && m.Code is { } code)
        {
            var copy = new MenuFlyoutItem { Text = Lang.T("Copy Invite Code") };
            copy.Click += (_, _) => Copy(ChallengeFormat.Pretty(code), Lang.T("Code copied"));
            flyout.Items.Add(copy);
        }
        if (m.Mine && m.CanInvite)
        {
            var manage = new MenuFlyoutItem { Text = Lang.T("Manage Challenge…") };
            // The manage sheet receives a function rather than m, so it can rebuild the model from
            // the store whenever it needs one instead of keeping this draw's snapshot.
            manage.Click += (_, _) => _doors.Show(new ManageChallengeSheet(
                _store, () => _store.Model(_streaks(), _zone), _doors.Close, _doors.Toast).View);
            flyout.Items.Add(manage);
        }
        if (m.CanLeave)
        {
            flyout.Items.Add(new MenuFlyoutSeparator());
            var leave = new MenuFlyoutItem { Text = Lang.T("Leave Challenge…"), Foreground = ChallengesKit.B("SXCoralInkBrush") };
            leave.Click += (_, _) => AskLeave(m);
            flyout.Items.Add(leave);
        }

        button.Flyout = flyout;
        return button;
    }

    // --- the three cards --------------------------------------------------------

    /// <summary>
    /// What the first card puts in its big line and its caption.
    /// </summary>
    (string Headline, string Caption) DayFace(ChallengePageModel m) => m.Stage switch
    {
        Stage.Active a => (Lang.F("Day {0}", a.Day),
            (a.Left == 0 ? Lang.F("of {0} · ends tonight", m.Days) : Lang.F("of {0} · {1} to go", m.Days, a.Left))
            + (m.Solo && m.Run.Current is { } held && m.Run.Best > held
               ? " · " + Lang.F("your best {0}", ChallengeFormat.Days(m.Run.Best)) : "")),
        Stage.Upcoming up => (ChallengeFormat.Soon(up.InDays)
                              ?? (up.InDays == 1 ? Lang.T("In 1 day") : Lang.F("In {0} days", up.InDays)),
                              Lang.F("Day 1 · {0}", ChallengeFormat.WeekdayDate(m.Challenge.Start, _zone))),
        _ => ("", ""),
    };

    /// <summary>
    /// The standing place next to the clock.
    /// </summary>
    static (string Headline, string Caption) PlaceFace(ChallengePageModel m, int rank)
    {
        var c = m.Challenge;
        if (rank == 1)
        {
            // Tied at the top.
            var others = c.SharedWith is { } n
                ? (c.SharedAtLeast
                       ? Lang.F("with {0}+ others", ChallengeFormat.Number(n - 1))
                       : n - 1 == 1 ? Lang.T("with 1 other")
                       : n - 1 > 1 ? Lang.F("with {0} others", ChallengeFormat.Number(n - 1))
                       : Lang.T("so far, just you"))
                : Lang.T("place");
            return (ChallengeFormat.Ordinal(rank), others);
        }
        // Below first place the caption uses the viewer's own member row when it carries hours, so
        // the run length is shown in the same form as the ranking. Otherwise it falls back to the
        // best run in days.
        var you = m.Members?.FirstOrDefault(x => x.You);
        return (ChallengeFormat.Ordinal(rank),
            you?.BestHours is { } hrs ? Lang.F("place · best {0}", ChallengeFormat.RunLength(you.Best, hrs))
            : Lang.F("place · best {0}", ChallengeFormat.Days(m.Run.Best)));
    }

    FrameworkElement Status(ChallengePageModel m)
    {
        var grid = new Grid { ColumnSpacing = 24 };
        grid.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new() { Width = GridLength.Auto });

        // The day stat always appears. Everything else in this row is skipped for a solo
        // challenge.
        var stats = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 44 };
        var day = DayFace(m);
        stats.Children.Add(ChallengesKit.BigStat(day.Headline, day.Caption));
        if (!m.Solo)
        {
            // A place is shown only to a member while the challenge is running and the rank is
            // known. In every other case the headcount stands in its place, and first place is
            // drawn in sun ink.
            if (!m.Outside && m.Stage is Stage.Active && m.Challenge.Rank is { } rank)
            {
                var (head, caption) = PlaceFace(m, rank);
                stats.Children.Add(ChallengesKit.BigStat(head, caption, rank == 1 ? "SXSunInkBrush" : "SXTextBrush"));
            }
            else if (m.People is { } people)
                stats.Children.Add(ChallengesKit.BigStat(ChallengeFormat.Number(people),
                    // "So far", not "here now": people, not people online.
                    m.Stage is Stage.Upcoming ? Lang.T("in so far") : Lang.T("in it"),
                    lead: m.Challenge.FaceList.Count > 0 ? ChallengesKit.Faces(m.Challenge.FaceList) : null));
        }
        grid.Children.Add(stats);

        // Action may return null, for example for a PageYou state it doesn't match. The right-hand
        // column then stays empty.
        var action = Action(m);
        if (action is not null)
        {
            action.VerticalAlignment = VerticalAlignment.Bottom;
            Grid.SetColumn(action, 1);
            grid.Children.Add(action);
        }
        return grid;
    }

    /// <summary>What being here means, and the one thing it makes you do.</summary>
    FrameworkElement? Action(ChallengePageModel m)
    {
        if (m.Outside)
        {
            var joinName = ChallengeFormat.KeepTogether(m.Challenge.Title);
            var label = Lang.F("Join {0}", joinName);
            // SpotsLeft of exactly 0 means the challenge is full, so a join button is built with
            // no action. A null SpotsLeft counts as not full and gets the live join key, which
            // follows the store's JoinPhase and goes through Gate.
            return m.SpotsLeft is 0
                ? ShopKit.Sx(label, ShopKit.Look.Primary, null, false, false, null, false)
                : ChallengesKit.JoinKey(label, _store.JoinPhase, Join);
        }
        // When Ember is off, the one action offered is turning it back on. That case is handled
        // before the pills below.
        if (m.You is PageYou.Off)
        {
            var off = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 14 };
            var said = ChallengesKit.Words(Lang.T("Ember was off"), 15, FontWeights.Black, "SXText2Brush", false);
            said.VerticalAlignment = VerticalAlignment.Center;
            off.Children.Add(said);
            off.Children.Add(ShopKit.Sx(Lang.T("Turn on Ember"), ShopKit.Look.Primary, _doors.TurnOn, true, true, null, false));
            return off;
        }
        // Ready shows how many clean days carry in when there are any. With none, it shows the
        // date of day 1 instead. For example, Clean = 3 reads "You’re in · 3 days carry in".
        return m.You switch
        {
            PageYou.Standing s => ChallengesKit.StatusPill(
                s.Days == 1
                    ? Lang.T("Standing · 1 day")
                    : Lang.F("Standing · {0} days", s.Days),
                ChallengesKit.Tone.Leaf),
            PageYou.Seed s => ChallengesKit.StatusPill(
                Lang.F("New seed · day {0}", s.Day) + " · "
                + Lang.F("your best {0}", ChallengeFormat.Days(s.Best)),
                ChallengesKit.Tone.Sun, ChallengesKit.Sprout(17, ChallengesKit.B("SXSunInkBrush"))),
            PageYou.Ready r => ChallengesKit.StatusPill(
                Lang.F("You’re in · {0}", r.Clean is >0 and var clean
                    ? (clean == 1 ? Lang.T("1 day carries in") : Lang.F("{0} days carry in", clean))
                    : Lang.F("Day 1 · {0}", ChallengeFormat.WeekdayDate(m.Challenge.Start, _zone))),
                ChallengesKit.Tone.Brand),
            _ => null,
        };
    }

    FrameworkElement OutsideNote(ChallengePageModel m)
    {
        // The full message needs a known cap. If SpotsLeft is 0 but Cap is null, the code falls
        // through to the notes below. The creator is named only when known.
        if (m.SpotsLeft is 0 && m.Challenge.Cap is { } cap)
        {
            var creator = m.Challenge.Creator;
            var why = creator is not null
                ? Lang.F("It’s capped at {0} people. Ask {1} to raise it, or start your own.", cap, creator)
                : Lang.F("It’s capped at {0} people. Start your own instead.", cap);
            return ChallengesKit.Callout(
                Lang.F("{0} is full", m.Challenge.Title) + " · " + why,
                "SXBrandTintBrush", "SXBrandInkBrush", ChallengesKit.PeopleGlyph);
        }
        // A failed join takes priority over the streak note so the failure is what the viewer
        // sees.
        if (_store.JoinPhase == JoinPhase.Failed)
            return ChallengesKit.Callout(Lang.T("That didn’t go through. Try again."),
                "SXCoralTintBrush", "SXCoralInkBrush", SheetPieces.WarningGlyph);

        // Nothing has been promised yet when this runs, so it says what is true
        // either way: after the join goes through, your days are already yours.
        var counted = m.StreakDay is { } n && n > 0;
        // The same StreakDay test decides both the text and the colours. For example, 4 clean days
        // reads "your 4 clean days are already in" in leaf tones, while null or 0 gives the
        // start-today note in brand tones.
        var text = m.StreakDay is { } d && d > 0
            ? (d == 1
                ? Lang.T("Your streak counts from the day it began, so your 1 clean day is already in.")
                : Lang.F("Your streak counts from the day it began, so your {0} clean days are already in.", d))
            : Lang.T("Start today. Every clean day from here counts.");
        return ChallengesKit.Callout(text,
            counted ? "SXLeafTintBrush" : "SXBrandTintBrush",
            counted ? "SXLeafInkBrush" : "SXBrandInkBrush",
            counted ? "\uE8BE" : ChallengesKit.StarGlyph);
    }

    FrameworkElement Ribbon(ChallengePageModel m)
    {
        // The title names the current day only while the challenge is active, for example "Your
        // days, day 5 of 30".
        var mine = ChallengeRibbon.Of(m, _zone);
        var title = m.Stage is Stage.Active a
            ? Lang.F("Your days, day {0} of {1}", a.Day, m.Days)
            : Lang.T("Your days");
        // A missing StreakDay is treated as day 0 when the Ember stage is chosen, and Ember is
        // shown asleep only when the viewer's Ember is off.
        return new RibbonView(mine,
            m.You is PageYou.Off ? EmberMood.Sleepy : EmberMood.Caring,
            EmberStages.ForDay(m.StreakDay ?? 0),
            title);
    }

    // --- columns ----------------------------------------------------------------

    static Grid Columns(FrameworkElement left, FrameworkElement right)
    {
        // Two equal star columns, so the left and right halves always split the width evenly,
        // whatever their content.
        var grid = new Grid { ColumnSpacing = 24 };
        grid.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        grid.Children.Add(left);
        Grid.SetColumn(right, 1);
        grid.Children.Add(right);
        return grid;
    }

    FrameworkElement Left(ChallengePageModel m)
    {
        var col = new StackPanel();
        if (m.Outside)
        {
            // An outsider sees the field only when cohort statistics exist. The rules header is
            // pushed down 20 only when the field sits above it.
            if (m.Cohort is { } c)
            {
                col.Children.Add(ChallengesKit.ListHeader(Lang.T("The field")));
                col.Children.Add(Spaced(ChallengesKit.Crowd(c, m.Challenge.Official
                    ? Lang.T("Rankings update every few hours") : null), 0));
            }
            col.Children.Add(Spaced(ChallengesKit.ListHeader(Lang.T("How it works")),
                m.Cohort is null ? 0 : 20));
            // The rules are drawn inline here instead of behind a row, because an outsider has no
            // ranking beside them.
            col.Children.Add(Rules());
            return col;
        }
        // Before the start, an inviter gets the invite card. The doors card below therefore leaves
        // out its own invite row so the invite isn't offered twice.
        if (m.Stage is Stage.Upcoming && m.CanInvite)
        {
            col.Children.Add(ChallengesKit.ListHeader(Lang.T("Invite friends"),
                m.SpotsLeft is { } s
                    ? (s == 1 ? Lang.T("1 spot left") : Lang.F("{0} spots left", s)) : null));
            col.Children.Add(InviteCard(m));
            col.Children.Add(Spaced(DoorsCard(m, invite: false), 20));
            return col;
        }
        if (m.Cohort is { } cohort)
        {
            col.Children.Add(ChallengesKit.ListHeader(Lang.T("The field")));
            col.Children.Add(ChallengesKit.Crowd(cohort, m.Challenge.Official
                ? Lang.T("Rankings update every few hours") : null));
        }
        // The doors card carries the invite row only when the viewer may invite, and it drops its
        // top gap when no field is shown above it.
        col.Children.Add(Spaced(DoorsCard(m, invite: m.CanInvite), m.Cohort is null ? 0 : 20));
        return col;
    }

    /// <summary>
    /// Before the start there is no ranking to show, so the right column lists who has joined
    /// instead.
    /// </summary>
    FrameworkElement Right(ChallengePageModel m)
        => m.Stage is Stage.Upcoming ? WhosIn(m) : RankingColumn(m, finished: false);

    // --- rules -------------------------------------------------------------------

    /// <summary>Where the rules live once the score sits beside them.</summary>
    FrameworkElement DoorsCard(ChallengePageModel m, bool invite)
    {
        var rows = new StackPanel { Spacing = 2 };
        rows.Children.Add(ChallengesKit.ListRow(Lang.T("How it works"),
            Lang.T("Ranks, new seeds, joining late"),
            ChallengesKit.GlyphTile(ChallengesKit.BookGlyph, "SXBrandTintBrush", "SXBrandInkBrush"),
            ChallengesKit.Chevron(), ShowRules));
        // The invite row shows the formatted code when there is one. Either way, tapping it copies
        // the full invite.
        if (invite)
            rows.Children.Add(ChallengesKit.ListRow(Lang.T("Invite people"),
                m.Code is { } code ? Lang.F("Code {0} · copy the invite", ChallengeFormat.Pretty(code)) : Lang.T("Copy the invite"),
                ChallengesKit.GlyphTile(ChallengesKit.ShareGlyph, "SXSkyTintBrush", "SXSkyInkBrush"),
                ChallengesKit.Chevron(), () => CopyInvite(m)));
        return ChallengesKit.Surface(rows, new Thickness(8), 20);
    }

    /// <summary>
    /// The array is built again, with Lang.T called again, on every read of this property.
    /// </summary>
    static (string Icon, string Text)[] RuleRows =>
    [
        (ChallengesKit.StarGlyph, Lang.T("Ranked by the longest clean run inside the dates. Ties share a place.")),
        ("\uE8BE", Lang.T("A slip starts a new seed. You stay in, and your best run still counts.")),
        (ChallengesKit.ClockGlyph, Lang.T("Joined late? If you were clean before Day 1, every day counts.")),
        ("\uED1A", Lang.T("Others see your name, your face and your run. Never what was blocked.")),
    ];

    /// <summary>
    /// Returns a new Border on each call. An element can have only one parent, so both the outsider
    /// column and the rules sheet need their own copy.
    /// </summary>
    static Border Rules()
    {
        var stack = new StackPanel { Spacing = 14 };
        foreach (var (icon, text) in RuleRows)
        {
            var row = new Grid { ColumnSpacing = 12 };
            row.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
            row.Children.Add(ChallengesKit.GlyphTile(icon, "SXBrandTintBrush", "SXBrandInkBrush", 32));
            var line = ChallengesKit.Words(text, 14, FontWeights.ExtraBold, "SXText2Brush");
            line.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(line, 1);
            row.Children.Add(line);
            stack.Children.Add(row);
        }
        return ChallengesKit.Surface(stack, new Thickness(20));
    }

    FrameworkElement InviteCard(ChallengePageModel m)
    {
        var stack = new StackPanel { Spacing = 14 };
        if (m.Code is { } code)
        {
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
            var keys = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            // One keycap for each character of the raw code, while the accessible name and the
            // copy button use the formatted form, so a screen reader hears the code once rather
            // than key by key.
            foreach (var c in code)
                keys.Children.Add(new Border { Width = 36, Height = 44, CornerRadius = new(10),
                    Background = ChallengesKit.B("SXSunkBrush"),
                    Child = Center(CalneTo.App.Shell.Kit.Fredoka(c.ToString(), 22, "SXTextBrush")) });
            AutomationProperties.SetName(keys, Lang.F("Invite code {0}", ChallengeFormat.Pretty(code)));
            grid.Children.Add(keys);
            var copy = ChallengesKit.QuietIcon(ChallengesKit.CopyGlyph, Lang.T("Copy the code"), () => Copy(ChallengeFormat.Pretty(code), Lang.T("Code copied")));
            Grid.SetColumn(copy, 1);
            grid.Children.Add(copy);
            stack.Children.Add(grid);
        }
        // The hint changes with whether a code exists: a code is typed into Join with a code,
        // while without one only the invite itself lets a friend in.
        stack.Children.Add(ChallengesKit.Words(
            m.Code is not null ? Lang.T("A friend types the code into Join with a code, or opens the link.")
                               : Lang.T("Anyone you send the invite to can join until the last day."),
            14, FontWeights.ExtraBold, "SXText3Brush"));
        var btn = ShopKit.Sx(Lang.T("Copy the invite"), ShopKit.Look.Primary, () => CopyInvite(m), false, true, ChallengesKit.ShareGlyph, false);
        btn.HorizontalAlignment = HorizontalAlignment.Stretch;
        stack.Children.Add(btn);
        return ChallengesKit.Surface(stack, new Thickness(22, 20, 22, 20));
    }

    /// <summary>A keycap glyph needs its text centred in its own cap.</summary>
    static FrameworkElement Center(FrameworkElement e)
    {
        e.HorizontalAlignment = HorizontalAlignment.Center;
        e.VerticalAlignment = VerticalAlignment.Center;
        return e;
    }

    (string Title, string Tint) StatusOf(Member member, ChallengePageModel m, bool finished)
    {
        // Standing reads "Held every day" only on the final ranking. Every status other than
        // Standing and Quiet falls through to the new seed wording.
        switch (member.Status)
        {
            case MemberStatus.Standing:
                return finished
                    ? (Lang.T("Held every day"), "SXLeafInkBrush")
                    : (Lang.T("Standing"), "SXLeafInkBrush");
            case MemberStatus.Quiet:
                return (Lang.T("Quiet"), "SXText3Brush");
            default:
                // When this is the viewer's own row, the seed day is read from
                // the same figure the first card uses, so both agree.
                int? seedDay = member.You
                    ? (m.You as PageYou.Seed)?.Day
                    : member.Streaks is { } spans
                        ? ChallengesLogic.RunOf(m.Challenge, m.Days, spans, m.Now, _zone).Current
                        : null;
                return (seedDay is { } d ? Lang.F("New seed · day {0}", d) : Lang.T("New seed"), "SXSunInkBrush");
        }
    }

    /// <summary>
    /// Everyone, ranked, with their own row always visible. A challenge of two
    /// hundred people does not need a list of two hundred rows on a card, so
    /// this is a window: the visible slice plus the viewer no matter how far
    /// down the board they sit.
    /// </summary>
    FrameworkElement RankingColumn(ChallengePageModel m, bool finished)
    {
        var col = new StackPanel();
        col.Children.Add(ChallengesKit.ListHeader(
            finished ? Lang.T("Final ranking") : Lang.T("Ranking"),
            Lang.T("Longest clean run · ties share a place")));

        // Only ranked members are listed, in rank order. Among members who share a place, the
        // viewer's row comes first.
        var ranked = (m.Members ?? System.Array.Empty<Member>())
                     .Where(x => x.Rank is not null)
                     .OrderBy(x => x.Rank)
                     .ThenBy(x => x.You ? 0 : 1)
                     .ToList();
        var card = new StackPanel { Spacing = 0 };

        // Long rankings are sliced. Challenges of 12 people or fewer show the
        // plain ranking, no control at all.
        var people = m.People ?? ranked.Count;
        if (!finished && people > 12 && m.Cohort is { } cohortStats)
        {
            // The positions in this array match the three segment labels, so the index clicked
            // maps straight to a filter. A null _filter is found at index 0, which is All.
            MemberStatus?[] filters = [null, MemberStatus.Standing, MemberStatus.Seed];
            var control = ChallengesKit.Segmented(new[]
            {
                Lang.F("All · {0}", ChallengeFormat.Number(people)),
                Lang.F("Standing · {0}", ChallengeFormat.Number(cohortStats.Standing)),
                Lang.F("New seed · {0}", ChallengeFormat.Number(cohortStats.Seeds)),
            }, Array.IndexOf(filters, _filter),
            // Re-drawn from the store — the click can never disagree with
            // what's already there, and nothing refetches to answer it.
            i => { _filter = filters[i]; Draw(); }, Lang.T("Ranking"));
            control.Margin = new(0, 0, 0, 12);
            card.Children.Add(control);
        }
        // The slice is taken from the ranked list, so the ranks each member shows are still their
        // places in the whole field.
        var shown = _filter is { } f
            ? ranked.Where(x => x.Status == f).ToList()
            : ranked;
        // The two empty messages tell apart a board with nobody ranked yet and a chosen slice that
        // happens to be empty.
        if (shown.Count == 0)
            card.Children.Add(ChallengesKit.Words(ranked.Count == 0 ? Lang.T("The ranking shows once people are on the board.") : Lang.T("Nobody here right now."), 14, FontWeights.ExtraBold, "SXText3Brush"));
        var band = new StackPanel();
        for (var i = 0; i < shown.Count; i++)
        {
            var member = shown[i];
            var (title, tint) = StatusOf(member, m, finished);
            // The top flag is false only for the first row of the band.
            band.Children.Add(ChallengesKit.PersonRow(member.Rank, member, title, tint,
                ChallengeFormat.RunLength(member.Best, member.BestHours), divider: i > 0));
        }
        // The band scrolls once it grows past the height cap, so a long field never stretches the
        // card.
        card.Children.Add(new ScrollViewer { Content = band, MaxHeight = 460, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });

        // Your own row, marked you, whenever it isn't already on screen.
        // Outside, there is no own place. With a filter on, the viewer's own
        // row shows only when it belongs to the slice that's chosen.
        if (!m.Outside && m.Challenge.Rank is { } ownRank
            && (_filter is null || _filter == (m.You is PageYou.Seed ? MemberStatus.Seed : MemberStatus.Standing))
            && !shown.Any(x => x.You))
        {
            // The pinned row is made from the viewer's own figures, using the rank from the
            // challenge and the best run from the model. Its status is decided by the same PageYou
            // test that the filter condition uses, so it always belongs to the slice that let it
            // show.
            var me = new Member("me", Lang.T("You"), Face.Nobody, ownRank, m.Run.Best,
                            // The rank was ours, so the status says something
                            // true: off today, you carry a new seed.
                            m.You is PageYou.Seed ? MemberStatus.Seed : MemberStatus.Standing,
                            0, true, false, null, null, m.BestHours);
            var (title, tint) = StatusOf(me, m, finished);
            var row = ChallengesKit.PersonRow(ownRank, me, title, tint,
                ChallengeFormat.RunLength(me.Best, me.BestHours), divider: false);
            // The gap sets the pinned row apart from the scrolling list above it.
            row.Margin = new(0, 10, 0, 0);
            card.Children.Add(row);
        }
        var surface = ChallengesKit.Surface(card, new Thickness(18, 16, 18, 16));
        col.Children.Add(surface);
        return col;
    }

    /// <summary>Who is in, oldest first. Names and faces only, as always.</summary>
    FrameworkElement WhosIn(ChallengePageModel m)
    {
        // Members are listed oldest join first. A null member list gives an empty list rather than
        // an error.
        var people = (m.Members ?? System.Array.Empty<Member>()).OrderBy(x => x.JoinedAt).ToList();
        // The header count is the larger of the challenge's own count and the rows listed, so it
        // never shows fewer than appear below. For example, People 40 with 12 rows gives "Who’s in
        // · 40", or "40 of 50" when Cap is 50.
        var head = Math.Max(m.Challenge.People ?? 0, people.Count);
        var title = m.Challenge.Cap is { } cap
            ? Lang.F("Who’s in · {0} of {1}", ChallengeFormat.Number(head), ChallengeFormat.Number(cap))
            : Lang.F("Who’s in · {0}", ChallengeFormat.Number(head));
        var col = new StackPanel();
        col.Children.Add(ChallengesKit.ListHeader(title));
        var band = new StackPanel();
        // Only a Ready viewer has a clean-day count here. For any other PageYou state the viewer's
        // run is null.
        var days = (m.You as PageYou.Ready)?.Clean;
        foreach (var member in people)
        {
            // Made it / Joined first, then the clean run where it is known.
            var line1 = member.Creator ? Lang.T("Made it") : member.JoinedAt > 0 ? Lang.F("Joined {0}", ChallengeFormat.MonthDay(member.JoinedAt, _zone)) : null;
            int? run = member.You
                ? days
                : member.Streaks is { } spans ? ChallengePageLogic.CurrentDays(spans, m.Now, _zone) : null;
            // The second line appears only when a run can be known at all, meaning the viewer's
            // own row or a member with streak spans. A null or zero run then reads "Day 0 for
            // now".
            string? line2 = (member.You || member.Streaks is not null)
                ? (run is > 0 ? (run == 1 ? Lang.T("1 day clean") : Lang.F("{0} days clean", run.Value)) : Lang.T("Day 0 for now")) : null;
            // The two lines are joined with a dot when both exist. Otherwise whichever one exists
            // is used, and the line may be null.
            var line = line1 is not null && line2 is not null ? line1 + " · " + line2 : line1 ?? line2;
            band.Children.Add(ChallengesKit.ListRow(member.You ? Lang.F("{0} (you)", member.Name) : member.Name, line,
                ChallengesKit.PersonFace(member.Face, member.Name, member.Id, 40)));
        }
        if (people.Count == 0)
            band.Children.Add(ChallengesKit.Words(Lang.T("Nobody else yet."), 14, FontWeights.ExtraBold, "SXText3Brush", false));
        col.Children.Add(ChallengesKit.Surface(
            new ScrollViewer { Content = band, MaxHeight = 460, VerticalScrollBarVisibility = ScrollBarVisibility.Auto },
            new Thickness(12, 8, 12, 8)));
        return col;
    }

    // --- after the end -----------------------------------------------------------

    FrameworkElement ResultCard(ChallengePageModel m)
    {
        var grid = new Grid { ColumnSpacing = 44 };
        var left = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 44 };
        // The cast holds because Draw reaches ResultCard only in its Finished branch.
        var stage = (Stage.Finished)m.Stage;

        // Outsiders and the Member role get the challenge-wide outcome. For everyone else it is
        // the viewer's own outcome: all days held if they held every day, or otherwise their best
        // run when a result exists.
        if (m.Outside || m.Challenge.Role == ChallengeRole.Member)
        {
            left.Children.Add(ChallengesKit.BigStat(
                stage.EndedOnDay is { } dayOut ? Lang.F("Ended on day {0}", dayOut) : Lang.T("It’s over"),
                Lang.F("{0} · {1} took part", ChallengeFormat.Days(m.Days), ChallengeFormat.Number(m.People ?? 0))));
        }
        else if (stage.Held)
        {
            left.Children.Add(ChallengesKit.BigStat(Lang.F("All {0} days", m.Days), Lang.T("held every day"),
                "SXLeafInkBrush"));
        }
        else if (m.Result is { } r)
        {
            left.Children.Add(ChallengesKit.BigStat(ChallengeFormat.Days(r.Best),
                stage.EndedOnDay is { } dayMine
                    ? Lang.F("your best run · ended early on day {0}", dayMine)
                    : Lang.F("your best run of {0}", m.Days)));
        }
        // The final place next to the run, when there is one.
        if (m.Result is { Rank: { } myRank } result && m.Challenge.Role != ChallengeRole.Member)
        {
            // SharedWith includes the viewer, so 3 reads "place, shared with 2". A value of 1 or
            // none reads just "place".
            var ofThem = result.SharedWith is { } sw && sw > 1
                ? Lang.F("place, shared with {0}", ChallengeFormat.Number(sw - 1)) : Lang.T("place");
            left.Children.Add(ChallengesKit.BigStat(
                ChallengeFormat.Ordinal(myRank), ofThem,
                myRank == 1 ? "SXSunInkBrush" : "SXTextBrush"));
        }
        // The count of people who held every day is added only when it is positive and the
        // challenge is not solo.
        if (m.Result?.HeldEveryDay is { } held && held > 0 && !m.Solo)
            left.Children.Add(ChallengesKit.BigStat(ChallengeFormat.Number(held), Lang.T("held every day")));

        grid.Children.Add(left);
        return grid;
    }

    /// <summary>You and what you proved, and behind it the next door.</summary>
    FrameworkElement Finished(ChallengePageModel m)
    {
        var col = new StackPanel();
        // With a next challenge, its row leads and opens that challenge by its id, and the doors
        // card follows 20 below. Without one, the doors card starts at the top.
        if (m.Next is { } next)
        {
            col.Children.Add(ChallengesKit.ListHeader(Lang.T("What’s next")));
            var c = next.Challenge;
            col.Children.Add(ChallengesKit.Surface(ChallengesKit.ListRow(
                ChallengeFormat.KeepTogether(c.Title), Lang.F("Starts {0}", ChallengeFormat.WeekdayDate(c.Start, _zone)),
                ChallengesKit.Tile(c.Official, c.Hue, 36), ChallengesKit.Chevron(),
                () => _doors.Open(c.Id)), new Thickness(8), 20));
            col.Children.Add(Spaced(DoorsCard(m, invite: false), 20));
        }
        else col.Children.Add(DoorsCard(m, invite: false));
        return col;
    }

    // --- sheets ------------------------------------------------------------------

    void Gate(Action then)
    {
        // The action runs only when the viewer is already a member. Otherwise sign-in is shown,
        // and this code does not run the action afterwards.
        if (_doors.Member()) then();
        else _doors.SignIn();
    }

    /// <summary>
    /// The join task is not awaited. Its progress and failure are read back through JoinPhase by
    /// the join key and the outside note on later draws.
    /// </summary>
    void Join() => Gate(() => _ = _store.JoinAsync());

    void CopyInvite(ChallengePageModel m)
        => Copy(ChallengeFormat.Invite(m.Challenge.Title, m.Challenge.Id, m.Code), Lang.T("Invite copied"));

    void Copy(string text, string said)
        => _doors.Toast(SheetPieces.Copy(text) ? said : Lang.T("That didn’t go through. Try again."));

    void ShowRules()
    {
        var panel = new StackPanel { Spacing = 16, Padding = new(24) };
        panel.Children.Add(CalneTo.App.Shell.Kit.Text(Lang.T("How it works"), "SXTitle", "SXTextBrush"));
        panel.Children.Add(Rules());
        var close = ShopKit.Sx(Lang.T("Done"), ShopKit.Look.Primary, _doors.Close, true, true, null, false);
        panel.Children.Add(close);
        // Done and the sheet's own dismissal both close the sheet through the same door.
        _doors.Show(new CalneTo.App.Journey.JourneySheet(panel, _doors.Close, 480,
            background: ChallengesKit.B("SXSurfaceBrush"), name: Lang.T("How it works")));
    }

    void AskLeave(ChallengePageModel m)
    {
        var panel = new StackPanel { Spacing = 12, Padding = new(24) };
        panel.Children.Add(CalneTo.App.Shell.Kit.Text(Lang.F("Leave {0}?", m.Challenge.Title), "SXTitle", "SXTextBrush"));
        panel.Children.Add(CalneTo.App.Shell.Kit.Text(
            Lang.T("Your run stops counting here. You can join again while it’s still open. Your streak and Ember don’t change."),
            "SXBody", "SXText2Brush"));
        var row = new Grid { Margin = new(0, 16, 0, 0) };
        var leave = ShopKit.Sx(Lang.T("Leave"), ShopKit.Look.Ghost, async () =>
        {
            // The sheet is closed before the leave request is awaited, so a success or failure
            // message appears after it has gone rather than behind it.
            _doors.Close();
            if (await _store.LeaveAsync()) _doors.Left();
            else _doors.Toast(Lang.T("That didn’t go through. Try again."));
        }, true, true, null, false);
        leave.HorizontalAlignment = HorizontalAlignment.Left;
        // The one word on this sheet that is the destructive act itself, so it
        // alone reads coral rather than sharing Primary's brand look with Stay in.
        if (leave.Content is Border { Child: TextBlock lt }) lt.Foreground = ChallengesKit.B("SXCoralInkBrush");
        row.Children.Add(leave);
        // Stay in only closes the sheet, and nothing is sent to the store.
        row.Children.Add(ShopKit.Sx(Lang.T("Stay in"), ShopKit.Look.Primary, _doors.Close, true, true, null, false));
        panel.Children.Add(row);
        _doors.Show(new CalneTo.App.Journey.JourneySheet(panel, _doors.Close, 520,
            background: ChallengesKit.B("SXSurfaceBrush"), name: Lang.T("Leave challenge")));
    }
}
