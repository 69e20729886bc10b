/*
 * Draws the home screen of a protection app from a set of slots that are built once and refilled
 * on every draw. The redraws are driven by change events from the watcher, account, streak and
 * Kip, by a 30-second clock and by an inbox poll. Draw folds any number of requests into one
 * dispatcher callback that runs DrawNow, which takes a fresh reading from Read() and refills the
 * header, banner, stage, tiles, undo toast, news and small moments. The streak reset is kept by
 * TodayReset, and the page plays its phases on timed steps; _playedId, _dimRun and _visit let late
 * steps, tweens and delayed callbacks see that they are stale and stop. Sheets overlay _root one
 * at a time through Show and CloseSheet. Switching protection sends a policy proposal through the
 * watcher and maps its outcome to a sheet.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using CalneTo.App.FirstRun;
using CalneTo.App.Plans;
using CalneTo.App.Services;
using CalneTo.App.Shell;
using CalneTo.App.Sos;
using CalneTo.App.Today;
using CalneTo.Core.Community.People;
using CalneTo.Core.Extension;
using CalneTo.Core.FirstRun;
using CalneTo.Core.Ipc;
using CalneTo.Core.Journey;
using CalneTo.Core.Languages;
using CalneTo.Core.Policy;
using CalneTo.Core.Streak;
using CalneTo.Core.Today;
using System.Diagnostics;
using System.Net.Http;

namespace CalneTo.App.Pages;

// The Today page: header, banner, the ember on his stage, the big switch and
// the tiles of what runs on this machine.
//
// Everything that touches protection comes from the shell's ProtectionWatcher.
public sealed partial class TodayPage : UserControl
{
    /// <summary>
    /// Source of the policy and status that Select and the turn-on and turn-off calls read, and the
    /// channel their proposals go through; its Changed event redraws the page.
    /// </summary>
    private readonly ProtectionWatcher _watcher;
    private readonly Account _account;
    private readonly PcStreak _streak;
    /// <summary>
    /// Navigation callback, used for the Journey page from the pill and for Protect wherever no
    /// door of its own is given.
    /// </summary>
    private readonly Action<Place> _go;
    /// <summary>
    /// The optional callbacks and services for other pages; any of them may be null, and every use
    /// checks before calling.
    /// </summary>
    private readonly TodayDoors _doors;
    /// <summary>
    /// The one overlay on _root at present. Show replaces it and CloseSheet removes it; psst, news
    /// and the strict steps also read it to know whether something covers Today.
    /// </summary>
    private FrameworkElement? _sheet;
    /// <summary>
    /// True while a banner action waits for the watcher to refresh; it is passed into the banner so
    /// the banner can show that it is busy.
    /// </summary>
    private bool _retrying;

    // The slots the page redraws into.
    private readonly ContentControl _headerSlot = Slot();
    private readonly ContentControl _bannerSlot = Slot();
    private readonly ContentControl _glowSlot = Slot();
    private readonly ContentControl _bubbleSlot = Slot();
    private readonly ContentControl _statusSlot = Slot();
    private readonly ContentControl _toggleSlot = Slot();
    private readonly ContentControl _powersSlot = Slot();

    /// <summary>
    /// The hero area, 210 by 220. The ember button is 190 wide and sits at the bottom, and the z
    /// canvas position in SetUpMoments is worked out from these sizes.
    /// </summary>
    private readonly Grid _heroGrid = new() { Width = 210, Height = 220, HorizontalAlignment = HorizontalAlignment.Center };
    /// <summary>
    /// Filled by Boop with the burst of facts; it never takes pointer input, so clicks still reach
    /// the ember button.
    /// </summary>
    private readonly ContentControl _burstSlot = new() { IsTabStop = false, IsHitTestVisible = false, HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Stretch };

    /// <summary>
    /// Holds the scrolling page and, on top of it, the current sheet, the fix screen and the undo
    /// toast.
    /// </summary>
    private readonly Grid _root = new();
    private readonly ContentControl _page = new()
    {
        HorizontalContentAlignment = HorizontalAlignment.Stretch,
        VerticalContentAlignment = VerticalAlignment.Stretch
    };
    private readonly EmberView _ember = new(190, EmberMood.Calm, EmberStage.Spark, EmberPose.Idle, EmberWear.None);

    /// <summary>
    /// The shrink and fade of a reset moment. _dimTo is the last target set, so redraws with the
    /// same phase do not restart the tween.
    /// </summary>
    private readonly ScaleTransform _dim = new();
    private ResetDim _dimTo = ResetDim.Of(CeremonyPhase.Done);
    /// <summary>
    /// Used by the morning stretch (ScaleY) and the paused shiver (TranslateX), apart from the
    /// reset dim.
    /// </summary>
    private readonly CompositeTransform _motion = new();
    private readonly Canvas _zzz = new() { Width = 60, Height = 80, IsHitTestVisible = false };
    /// <summary>
    /// The three z glyphs on _zzz, placed every frame by DrawZzz while he sleeps.
    /// </summary>
    private readonly TextBlock[] _zs = new TextBlock[3];

    private readonly TodayReset _reset;
    /// <summary>
    /// The phase Play has reached. Ceremony trusts it only while _playedId matches the live moment.
    /// </summary>
    private CeremonyPhase _phase = CeremonyPhase.Done;
    /// <summary>
    /// Id of the moment being played. Skip and ResetWentWrong set it to the current id along with
    /// phase Done, so Ceremony reads Done for that moment instead of Before.
    /// </summary>
    private long? _playedId;
    private FrameworkElement? _toast;
    /// <summary>
    /// One-shot timer that settles the reset when the undo window runs out; SyncToast arms it and
    /// UndoReset stops it.
    /// </summary>
    private readonly DispatcherQueueTimer _settle;

    private Grid? _hero;
    /// <summary>
    /// Count shown on the bell; null while signed out or before any answer has come.
    /// </summary>
    private int? _unread;
    private readonly DispatcherQueueTimerHolder _inboxTimer;
    /// <summary>
    /// Set while a DrawNow is queued, so further Draw calls in the same turn add nothing.
    /// </summary>
    private bool _drawQueued;
    /// <summary>
    /// Null until Build has run; DrawNow uses it as the "already built" flag.
    /// </summary>
    private ScrollViewer? _scrollView;

    /// <summary>
    /// A short-lived mood and optional pose that override the reading while no reset moment plays;
    /// _flashEnd clears it.
    /// </summary>
    private (EmberMood Mood, EmberPose? Pose)? _flash;
    private readonly DispatcherQueueTimer _flashEnd;
    /// <summary>
    /// Ends the speech bubble CompanionWords.BubbleFor after Say.
    /// </summary>
    private readonly DispatcherQueueTimer _hush;
    /// <summary>
    /// Redraws every 30 seconds, so the streak time and the header date move on with no event.
    /// </summary>
    private readonly DispatcherQueueTimerHolder _clock;
    /// <summary>
    /// Stays false until the first DressEmber. The outfit set on that first call arrives silently,
    /// and only later changes make him jump.
    /// </summary>
    private bool _woreOnce;

    // What the ember says. Nothing by default; it says something only when
    // something has happened.
    private string? _line;
    /// <summary>
    /// _saying is whether a bubble should show. _said is the last text TodayWords.Bubble gave, kept
    /// so a change can be noticed.
    /// </summary>
    private bool _saying;
    private string? _said;

    /// <summary>
    /// Set when a long press opened the tray, so the Click that follows the release is swallowed
    /// instead of poking.
    /// </summary>
    private bool _held;
    private Button? _emberButton;
    /// <summary>
    /// The pill currently in the header, kept so UpdateCeremony can swap it in place.
    /// </summary>
    private FrameworkElement? _pill;
    /// <summary>
    /// Guards ConfirmReset against running twice and keeps AskReset from opening a sheet while a
    /// confirm is in progress.
    /// </summary>
    private bool _confirming;
    private FrameworkElement? _sparks;
    /// <summary>
    /// Generation counter for dim tweens; raising it makes every running tween callback return
    /// without touching the ember.
    /// </summary>
    private int _dimRun;

    /// <summary>
    /// The first browser ask from the current banner, read by the browserAsk action.
    /// </summary>
    private ExtensionRow? _ask;
    /// <summary>
    /// True from the moment news is queued until its sheet is closed, so the same news is not
    /// queued twice.
    /// </summary>
    private bool _telling;

    // The small moments: a "psst" once after a spell of not touching the
    // page, a "good morning" with a little stretch once a day, a shiver
    // while protection is paused, and z's while he sleeps.
    private DispatcherQueueTimer _psstTimer = null!;
    private bool _psstSaid;
    private bool _morningAsked;
    private bool _wantedCall;
    private bool _zzzRunning;
    /// <summary>
    /// Counts arrivals on Today. Delayed morning, stretch and shiver callbacks compare it with the
    /// value they captured and drop out after the page was left and shown again.
    /// </summary>
    private int _visit;

    /// <summary>
    /// Wires state, timers and event handlers. It draws once at the end, so the page has content
    /// before its first layout, and then starts the background refreshes, whose answers come back
    /// through Changed events.
    /// </summary>
    public TodayPage(
        ProtectionWatcher watcher, Account account, PcStreak streak,
        Action<Place> go, Action signIn, TodayDoors doors)
    {
        _watcher = watcher;
        _account = account;
        _streak = streak;
        _go = go;
        _doors = doors;

        _root.Children.Add(_page);
        Content = _root;

        // The reset is handed KeepSafe and the streak's own reset and undo, and every change it
        // reports redraws the page.
        _reset = new TodayReset(
            () => KeepSafe(),
            _streak.Reset, _streak.Undo);
        _reset.Changed += Draw;

        _settle = DispatcherQueue.CreateTimer();
        _settle.IsRepeating = false;
        _settle.Tick += (_, _) => _reset.Settle();
        _hush = DispatcherQueue.CreateTimer();
        _hush.IsRepeating = false;
        _hush.Tick += (_, _) => Hush();
        _flashEnd = DispatcherQueue.CreateTimer();
        _flashEnd.IsRepeating = false;
        // The end of a flash updates only the ember and the pill, not the whole page.
        _flashEnd.Tick += (_, _) => { _flash = null; UpdateCeremony(); };

        _watcher.Changed += Draw;
        _account.Changed += Draw;
        _streak.Changed += Draw;
        _streak.Adopted += Draw;
        // Kip is optional; the null-conditional event assignment subscribes only when it exists.
        _doors.Kip?.Changed += Draw;
        _clock = new DispatcherQueueTimerHolder(
            DispatcherQueue, TimeSpan.FromSeconds(30), Draw);
        // The inbox is polled every InboxBell.AskEvery, but only while the window is in front.
        _inboxTimer = new DispatcherQueueTimerHolder(
            DispatcherQueue, InboxBell.AskEvery, () => { if (WindowFront.Active) AskInboxAsync(); });
        // Leaving the page unhooks every handler, stops every timer and settles any pending reset,
        // so an undo window does not outlive the page.
        Unloaded += (_, _) =>
        {
            _watcher.Changed -= Draw;
            _account.Changed -= Draw;
            _streak.Changed -= Draw;
            _streak.Adopted -= Draw;
            _doors.Kip?.Changed -= Draw;
            _clock.Stop();
            _inboxTimer.Stop();
            _hush.Stop();
            _flashEnd.Stop();
            _reset.Changed -= Draw;
            _settle.Stop();
            _reset.Settle();
        };

        // DrawNow runs before SetUpMoments, so its call to Moments finds no psst timer and the
        // page not yet loaded, and returns.
        DrawNow();
        SetUpMoments();
        _account.RefreshStreakAsync();
        AskInboxAsync();
        _doors.Kip?.RefreshAsync(false);
        // Each load shows the bubble with the default text that Stage works out.
        Loaded += (_, _) => Say(null);
        _account.RefreshPlanAsync();
    }

    // The unread count for the bell; nothing while nobody is signed in.
    private async Task AskInboxAsync()
    {
        // The inbox is only asked while someone is signed in; otherwise the count is cleared.
        var inbox = _account.SignedIn ? _doors.Inbox : null;
        if (inbox is null)
        {
            SetUnread(null);
            return;
        }
        try
        {
            var the = await inbox(InboxApi.UnreadCount());
            // Only a successful answer that InboxBell.Read can parse changes the count; any other
            // answer leaves the last count standing.
            if (the is { Ok: true } && InboxBell.Read(the.Json) is { } unread)
            {
                SetUnread(unread);
            }
        }
        catch (Exception e) when (
            e is HttpRequestException or TaskCanceledException)
        {
        }
    }

    private void SetUnread(int? n)
    {
        // An unchanged count causes no redraw.
        if (_unread == n) return;
        _unread = n;
        Draw();
    }

    private void Draw()
    {
        // Coalesces redraws: if the watcher and the streak both change in one dispatcher turn, one
        // DrawNow runs.
        if (_drawQueued) return;
        _drawQueued = true;

        DispatcherQueue.TryEnqueue(() =>
        {
            // The flag is cleared before drawing, so a Draw asked for during DrawNow queues one
            // more pass instead of being lost.
            _drawQueued = false;
            DrawNow();
        });
    }

    private void DrawNow()
    {
        if (_scrollView is null) Build();
        var reading = Read();
        var now = DateTimeOffset.Now;
        // Kept in _pill so UpdateCeremony can replace it without a full draw.
        var pill = Pill(reading, now);
        _pill = pill;
        var right = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 12,
        };
        right.Children.Add(pill);
        // The bell and the SOS chip appear only when their doors were given.
        if (_doors.OpenInbox is { } openInbox)
        {
            right.Children.Add(TodayCompanionKit.Bell(_unread, openInbox));
        }

        if (_doors.OpenSos is { } openSos)
        {
            right.Children.Add(SosKit.Chip(openSos));
        }

        // The subtitle is today's weekday, month and day in the user's culture.
        _headerSlot.Content = Kit.Header(Lang.T("Today"),
            now.ToString("dddd, MMMM d", System.Globalization.CultureInfo.CurrentCulture), null, right);

        _bannerSlot.Content = Banner(reading);
        Stage(reading, now);
        _powersSlot.Content = Powers(reading);
        // The toast is synced before news, and TellNews skips news while a moment is pending; the
        // small moments run last on the same reading.
        SyncToast();
        TellNews();
        Moments(reading);
    }

    /// <summary>
    /// Each slot stretches to its container and never takes keyboard focus itself.
    /// </summary>
    private static ContentControl Slot() => new()
    {
        HorizontalContentAlignment = HorizontalAlignment.Stretch,
        VerticalContentAlignment = VerticalAlignment.Stretch,
        HorizontalAlignment = HorizontalAlignment.Stretch,
        IsTabStop = false
    };

    // The page itself, built once; the slots are refilled on every draw.
    private void Build()
    {
        _ember.HorizontalAlignment = HorizontalAlignment.Center;
        _ember.VerticalAlignment = VerticalAlignment.Bottom;
        // The order of children is the stacking order: burst behind the ember, the clickable
        // button over him, the bubble on top. SetUpMoments later inserts the z canvas just after
        // the ember, and Spark adds sparks at the very top.
        _heroGrid.Children.Add(_burstSlot);
        _heroGrid.Children.Add(_ember);
        _heroGrid.Children.Add(EmberButton());
        _bubbleSlot.HorizontalAlignment = HorizontalAlignment.Left;
        _bubbleSlot.VerticalAlignment = VerticalAlignment.Top;
        _bubbleSlot.HorizontalContentAlignment = HorizontalAlignment.Left;
        // A left margin of 182 puts the bubble just past the right edge of the ember. The right
        // margin of -300 lets it run wider than the 210-wide hero grid.
        _bubbleSlot.Margin = new Thickness(182, 6, -300, 0);
        _heroGrid.Children.Add(_bubbleSlot);
        _hero = _heroGrid;

        // The stage is a little shorter on narrow widths.
        var stage = new Grid { Height = 420 };
        // Below 636 wide the stage drops from 420 to 384 high.
        stage.SizeChanged += (_, e) =>
            stage.Height = e.NewSize.Width < 636 ? 384 : 420;
        stage.Children.Add(_glowSlot);
        var sky = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        sky.Children.Add(_heroGrid);
        _statusSlot.HorizontalAlignment = HorizontalAlignment.Center;
        sky.Children.Add(_statusSlot);
        _toggleSlot.HorizontalAlignment = HorizontalAlignment.Center;
        _toggleSlot.Margin = new Thickness(0, 18, 0, 0);
        sky.Children.Add(_toggleSlot);
        stage.Children.Add(sky);
        _powersSlot.Margin = new Thickness(0, 24, 0, 0);

        var head = new Grid();
        head.Children.Add(_headerSlot);
        _scrollView = Kit.Page(head,
            0,
            _bannerSlot, stage, _powersSlot);
        _page.Content = _scrollView;
    }

    // The ember's stage, mood, pose and outfit for the current reading and
    // ceremony phase.
    private void DressEmber(TodayReading reading, int days, bool sleeping)
    {
        var phase = Ceremony;
        var moment = _reset.Moment;
        _ember.Stage = moment is not null && (phase is CeremonyPhase.Nod or CeremonyPhase.Dimming)
            ? EmberStages.ForDay(moment.EndedDays)
            : EmberStages.ForDay(days);

        // A flash counts only outside a reset moment, so the ceremony always wins.
        var flash = phase == CeremonyPhase.Done ? _flash : null;
        // Mood priority: ceremony phase first, then the flash, then the status. Off wobbles, and
        // On while asleep is sleepy.
        _ember.Mood = phase switch
        {
            CeremonyPhase.Nod => EmberMood.Sad,
            CeremonyPhase.Dimming => EmberMood.Sleepy,
            CeremonyPhase.Ember => EmberMood.Worried,
            CeremonyPhase.Rekindled => EmberMood.Happy,
            _ when flash is { } f => f.Mood,
            _ => reading.Status switch
            {
                TodayStatus.Off => EmberMood.Worried,
                TodayStatus.OnGuard when sleeping => EmberMood.Sleepy,
                _ => EmberMood.Calm,
            }
        };
        // Poses follow the same priority. The Strict hide applies only in Done and only when no
        // flash pose is set.
        _ember.Pose = phase switch
        {
            CeremonyPhase.Nod => EmberPose.Idle,
            CeremonyPhase.Rekindled => EmberPose.Cheer,
            _ when flash is { Pose: not null } p => p.Pose.Value,
            _ when phase == CeremonyPhase.Done && reading.Status == TodayStatus.Strict => EmberPose.Shrug,
            _ => EmberPose.Idle,
        };

        // When the outfit changes after the first dressing, he jumps with a curious flash.
        var wear = Closet().Wear;
        if (_ember.Wear != wear)
        {
            var changed = _woreOnce;
            _ember.Wear = wear;
            if (changed) Dressed();
        }
        _woreOnce = true;
    }

    // What he has to wear. Nothing known reads as nothing on.
    private TodayCloset Closet() =>
        _doors.Kip is { } kip ? TodayCloset.Of(kip) : TodayCloset.Empty;

    // He shows a feeling for a moment, then the reading decides again.
    private void Flash(EmberMood mood, EmberPose? pose, double seconds)
    {
        _flash = (mood, pose);
        _flashEnd.Stop();
        _flashEnd.Interval = TimeSpan.FromSeconds(seconds);
        _flashEnd.Start();
        UpdateCeremony();
    }

    /// <summary>
    /// The clickable area over the ember. Its height is 190 times the same factor ScaleEmber uses
    /// for its pivot height, so it matches the ember's frame.
    /// </summary>
    private Button EmberButton()
    {
        var b = new Button
        {
            Style = (Style)Application.Current.Resources["SXPlainButton"],
            Width = 190,
            Height = 197.30769230769232,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Bottom,
            Background = Theme.Clear,
            Padding = new Thickness(0),
            CornerRadius = new CornerRadius(40),
        };
        AutomationProperties.SetName(b, Lang.T("Ember"));
        // After a long press has opened the tray, the release's Click is swallowed once.
        b.Click += (_, _) => { if (_held) { _held = false; return; } Boop(); };
        var flyout = new MenuFlyout();
        var dress = new MenuFlyoutItem { Text = TrayWords.Dress };
        dress.Click += (_, _) => Dress();
        flyout.Items.Add(dress);
        // Dressing is offered only when no reset moment is on.
        flyout.Opening += (_, _) => dress.IsEnabled = Ceremony == CeremonyPhase.Done;
        b.ContextFlyout = flyout;
        var hold = DispatcherQueue.CreateTimer();
        hold.IsRepeating = false;
        hold.Interval = CompanionWords.HoldToDress;
        hold.Tick += (_, _) => { _held = true; Dress(); };
        // Registered with handledEventsToo set to true, because the Button itself handles pointer
        // presses and would otherwise hide them.
        b.AddHandler(
            UIElement.PointerPressedEvent,
            new Microsoft.UI.Xaml.Input.PointerEventHandler((_, e) =>
            {
                // Only a left press starts the hold that opens the tray after
                // CompanionWords.HoldToDress.
                if (e.GetCurrentPoint(b).Properties.IsLeftButtonPressed)
                {
                    _held = false;
                    hold.Start();
                }
            }),
            true
        );
        b.AddHandler(
            UIElement.PointerReleasedEvent,
            new Microsoft.UI.Xaml.Input.PointerEventHandler((_, _) => hold.Stop()),
            true
        );
        // Leaving the button or losing capture cancels the hold before it fires.
        b.PointerExited += (_, _) => hold.Stop();
        b.PointerCaptureLost += (_, _) => hold.Stop();
        _emberButton = b;
        return b;
    }

    // A click is a poke; during a reset moment it skips the moment.
    private void Boop()
    {
        // During a moment a poke skips to its end instead.
        if (Ceremony != CeremonyPhase.Done)
        {
            Skip();
            return;
        }

        Touched();
        var reading = Read();
        // While asleep he only yawns and says he was woken; there is no jump and no facts.
        if (reading.Banner?.Kind == TodayBannerKind.Sleeping)
        {
            Flash(EmberMood.Sleepy, null, 1.3);
            Say(CompanionWords.Woken);
            return;
        }

        Hush();
        _ember.Jump();
        Flash(EmberMood.Happy, EmberPose.Idle, 1.6);
        var rows = Facts(reading);
        // With no facts the bubble shows the default line instead.
        if (rows.Count == 0) { Say(null); return; }
        // The burst is sized to the 210 by 220 hero grid and the 190-wide ember.
        _burstSlot.Content = TodayCompanionKit.Burst(
            rows, 210, 220, 190, 32, 132);
    }

    // The facts the poke bursts out.
    private IReadOnlyList<TodayFact> Facts(TodayReading reading)
    {
        var now = DateTimeOffset.Now;
        // Days only count when a start exists and the reading shows the streak; a start later than
        // now counts as zero elapsed time. The same formula appears in several places here.
        var days = _streak.Start is { } started && reading.ShowsStreak
            ? StreakMath.Days((long)Math.Max((now - started).TotalMilliseconds, 0))
            : (int?)null;
        var best = _streak.BestDays;
        var closet = Closet();
        // A best of 0 is passed as null, and the guard level is passed as 0 unless the reading
        // allows switching.
        return TodayFacts.Of(
            reading.Status is TodayStatus.Off or TodayStatus.Unreachable or TodayStatus.NotSetUp,
            days,
            best > 0 ? best : null,
            reading.CanSwitch ? reading.GuardOn : 0,
            closet.Goal);
    }

    /// <summary>Today's whole reading, from the watcher's latest answer and policy, this
    /// install, the streak and the account, as they stand now.</summary>
    private TodayReading Read() => TodayReading.Read(new TodayInputs(_watcher.Status, _watcher.Asked,
        _watcher.AnsweredBefore, AppInfo.Installed, _watcher.Policy, KeepSafe(), _account.Warrior,
        OnGuardMemory.Reached() is not null, DateTimeOffset.Now, TimeZoneInfo.Local));

    /// <summary>Whether a streak runs now, so a reset has one to end.</summary>
    private bool KeepSafe() => _streak.Start is not null;

    private void Dressed()
    {
        _ember.Jump();
        Flash(EmberMood.Wonder, null, 1.4);
    }

    private void Dress()
    {
        // No tray during a reset moment.
        if (Ceremony != CeremonyPhase.Done) return;
        Touched();
        var closet = Closet();
        var days = _streak.Start is { } started && Read().ShowsStreak
            ? StreakMath.Days((long)Math.Max((DateTimeOffset.Now - started).TotalMilliseconds, 0))
            : 0;
        Show(TodaySheet.Tray(
            closet.Outfits, closet.Wearing, EmberStages.ForDay(days),
            Wear,
            () => { CloseSheet(); _doors.OpenShop?.Invoke(); },
            CloseSheet));
    }

    // Puts on the item with this id, or takes everything off for none.
    private async Task<bool> Wear(string id)
    {
        // Returns false without Kip; a null id asks Kip to take everything off.
        if (_doors.Kip is not { } kip) return false;
        if (id is null) return await kip.WearAsync(null);
        // An id missing from the catalogue, or a missing catalogue, gives false without calling
        // Kip.
        var it = kip.Catalogue?.Items.FirstOrDefault(i => i.Id == id);
        return it is not null && await kip.WearAsync(it);
    }

    /// <summary>
    /// A null line leaves the bubble to Stage's default text (_line ?? said). Each call restarts
    /// the hush timer for the full bubble time.
    /// </summary>
    private void Say(string? line = null)
    {
        _line = line;
        _saying = true;
        _hush.Stop();
        _hush.Interval = CompanionWords.BubbleFor;
        _hush.Start();
        Draw();
    }

    private void Hush()
    {
        _hush.Stop();
        // Nothing to hide means no redraw.
        if (!_saying && _line is null) return;
        _saying = false;
        _line = null;
        Draw();
    }

    // The ember and the pill follow the ceremony the moment it changes,
    // without waiting for a full redraw.
    private void UpdateCeremony()
    {
        var reading = Read();
        var now = DateTimeOffset.Now;
        var days = _streak.Start is { } started && reading.ShowsStreak
            ? StreakMath.Days((long)Math.Max((now - started).TotalMilliseconds, 0))
            : 0;
        DressEmber(reading, days, reading.Banner?.Kind == TodayBannerKind.Sleeping);
        // The dim only runs once the ember is in a live tree.
        if (_ember.XamlRoot is not null) ScaleEmber(Ceremony);
        // The new pill takes the old one's index and grid column in the same panel, so the header
        // layout does not shift.
        if (_pill?.Parent is Panel panel)
        {
            var fresh = Pill(reading, now);
            fresh.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(fresh, Grid.GetColumn(_pill));
            var i = panel.Children.IndexOf(_pill);
            panel.Children.RemoveAt(i);
            panel.Children.Insert(i, fresh);
            _pill = fresh;
        }
    }

    // The streak pill. While a reset moment shows the run that ended, the
    // pill shows that run; otherwise the current one. Reset is offered once
    // a run is ten minutes old and no moment is pending.
    private FrameworkElement Pill(TodayReading reading, DateTimeOffset now)
    {
        var local = _streak.LocalStreak;
        var began = _streak.Start;
        var week = TodayWeek.Week(
            began,
            local.Past,
            reading.Guarding,
            now,
            TimeZoneInfo.Local);

        (long Since, long Till)? before = _reset.Moment is { } moment && ShowsBefore
            ? moment.Before
            : reading.ShowsStreak && began is { } showing
                ? (showing.ToUnixTimeMilliseconds(),
                   Math.Max(now.ToUnixTimeMilliseconds(), showing.ToUnixTimeMilliseconds()))
                : null;

        if (before is { } span)
        {
            // For example, 90,061,000 ms gives hours 3,661,000 / 3,600,000 = 1 and minutes 61,000
            // / 60,000 = 1, with days taken from StreakMath.Days. Young means under one minute.
            var ms = Math.Max(span.Till - span.Since, 0);
            var days = StreakMath.Days(ms);
            var hours = (int)(ms % 86_400_000 / 3_600_000);
            var minutes = (int)(ms % 3_600_000 / 60_000);
            var young = ms < 60_000;
            var line = TodayWords.StreakLine(days, Kept(now));
            var spoken = TodayWords.Spoken(days, hours, minutes, young);
            // Fresh means under ten minutes (600,000 ms). The reset button is offered only past
            // that, with no moment pending and _reset.CanAsk true.
            var fresh = ms < 600_000;
            var onReset = _reset.Moment is null && !fresh && _reset.CanAsk ? AskReset : (Action?)null;
            // The eve highlight is dropped while any moment exists.
            return TodayKit.StreakPill(
                EmberStages.ForDay(days), week.Days,
                TodayWords.StreakEve(days) && _reset.Moment is null,
                line,
                $"{TodayWeek.Open(spoken)}. {line}",
                TodayKit.PillTime(days, hours, minutes, young),
                onReset,
                () => _go(Place.Journey));
        }

        // With no span the pill shows day 0 and the off-card line, and offers no reset.
        return TodayKit.StreakPill(
            null, week.Days,
            false,
            TodayWords.OffCardLine,
            $"{TodayWords.Day0}. {TodayWords.OffCardLine}",
            TodayKit.PillTime(0, 0, 0, true),
            null,
            () => _go(Place.Journey));
    }

    // The length of the run that was kept, for the streak line.
    private int? Kept(DateTimeOffset now)
    {
        // During a moment the kept length is null while the ended run is still shown or when it
        // lasted under a day; after that it is the ended days.
        if (_reset.Moment is { } live)
        {
            return ShowsBefore || live.EndedDays < 1 ? null : live.EndedDays;
        }

        var local = _streak.LocalStreak;
        return TodayReset.KeptDays(local.StartMs, local.Past, now.ToUnixTimeMilliseconds());
    }

    // The playing phase while this moment is being played; a pending moment
    // that is not playing reads as before; no moment reads as done.
    private CeremonyPhase Ceremony =>
        _reset.Moment is not { } moment
            ? CeremonyPhase.Done
            : _reset.Playing && _playedId == moment.Id ? _phase : CeremonyPhase.Nod;

    private bool ShowsBefore => Ceremony is CeremonyPhase.Nod or CeremonyPhase.Dimming or CeremonyPhase.Ember;

    // Asks before the run is reset.
    private void AskReset()
    {
        try
        {
            if (!_reset.CanAsk || _confirming) return;
            // Unlike the pill, this counts days whenever a start exists, whether or not the
            // reading shows the streak.
            var days = _streak.Start is { } started
                ? StreakMath.Days((long)Math.Max((DateTimeOffset.Now - started).TotalMilliseconds, 0))
                : 0;
            Show(ResetPieces.Sheet(days, ConfirmReset, CloseSheet));
        }
        catch (Exception e) { ResetWentWrong(e); }
    }

    // Confirmed once, and twice is not asked for.
    private void ConfirmReset()
    {
        if (_confirming) return;
        _confirming = true;
        try
        {
            CloseSheet();
            // With reduced motion the reset is confirmed as not played, and Play is never started.
            var playing = !EmberView.ReduceMotion;
            // A false result from Confirm means nothing was reset, and the failure sheet is shown.
            if (!_reset.Confirm(playing, DateTimeOffset.Now)) { ResetDidNotHappen(); return; }
            if (playing) Play();
        }
        catch (Exception e) { ResetWentWrong(e); }
        finally { _confirming = false; }
    }

    // The reset did not go through; say so.
    private void ResetDidNotHappen()
    {
        var days = StreakDays(Read()) ?? 0;
        Show(TodaySheet.News(ResetWords.FailedTitle, ResetWords.FailedLine,
            EmberStages.ForDay(days), CloseSheet));
    }

    // An exception escaping a handler would tear the app down, so every
    // entry above catches into here: the moment is ended and the page
    // redrawn.
    private void ResetWentWrong(Exception e)
    {
        AppErrors.Note(e);
        try
        {
            _phase = CeremonyPhase.Done;
            _playedId = _reset.Moment?.Id;
            _dimRun++;
            _dim.ScaleX = _dim.ScaleY = 1;
            _ember.Opacity = 1;

            // With no moment the reset never took hold, so the failure sheet is shown; otherwise
            // the moment is marked done.
            if (_reset.Moment is null)
            {
                ResetDidNotHappen();
            }
            else
            {
                _reset.CeremonyDone(DateTimeOffset.Now);
            }
            Draw();
        }
        catch (Exception e2) { AppErrors.Note(e2); }
    }

    // Plays the reset moment step by step.
    private async void Play()
    {
        try
        {
            // Runs only for a live moment that TodayReset says is playing.
            if (_reset.Moment is not { } moment || !_reset.Playing) return;
            var id = moment.Id;

            _phase = CeremonyPhase.Nod;
            _playedId = id;
            UpdateCeremony();

            double at = 0;
            foreach (var (time, next) in ResetCeremonyTimes.Steps)
            {
                await Task.Delay(TimeSpan.FromSeconds(time - at));
                at = time;

                // Stops after any wait if the moment was skipped, replaced or ended, or if the
                // page left the tree.
                if (_playedId != id || _phase == CeremonyPhase.Done
                    || _reset.Moment?.Id != id || XamlRoot is null) return;

                // A step with a phase advances the ember and the pill, and Rekindled adds sparks; a
                // step without a phase ends the ceremony.
                if (next is { } phase)
                {
                    _phase = phase;
                    UpdateCeremony();
                    if (phase == CeremonyPhase.Rekindled) Spark();
                }
                else
                {
                    _reset.CeremonyDone(DateTimeOffset.Now);
                }
            }
        }
        catch (Exception e) { ResetWentWrong(e); }
    }

    // Sparks over the hero as the fresh start begins.
    private void Spark()
    {
        var sparks = ResetPieces.Sparks(90);
        // Only one set of sparks is kept; a new set replaces the old one.
        if (_sparks is not null) _heroGrid.Children.Remove(_sparks);
        _sparks = sparks;
        _heroGrid.Children.Add(sparks);
    }

    // Ends the moment at once.
    private void Skip()
    {
        try
        {
            _playedId = _reset.Moment?.Id;
            _phase = CeremonyPhase.Done;
            _reset.CeremonyDone(DateTimeOffset.Now);
            Draw();
        }
        catch (Exception e) { ResetWentWrong(e); }
    }

    private void UndoReset()
    {
        // The settle timer is stopped first, so it cannot settle right after the undo.
        _settle.Stop();
        try { _reset.Undo(); }
        catch (Exception e) { ResetWentWrong(e); }
    }

    private void ScaleEmber(CeremonyPhase phase)
    {
        var to = ResetDim.Of(phase);
        // The same target as last time does nothing, so redraws do not restart the tween.
        if (to == _dimTo) return;
        _dimTo = to;

        var run = ++_dimRun;
        // Tweens from the current scale and opacity, so a tween cut short by a new phase carries
        // on from where it stood.
        var fromScale = _dim.ScaleX;
        var fromOpacity = _ember.Opacity;
        // The pivot is the bottom centre of the ember frame: half its width across, and its width
        // times the frame's height-to-width factor down.
        _dim.CenterX = _ember.FrameWidth / 2;
        _dim.CenterY = _ember.FrameWidth * 1.0384615384615385;
        Tween.Run(to.Seconds * 1000, phase == CeremonyPhase.Dimming ? Curve.InOut : Curve.Out, p =>
        {
            // A newer dim or ResetWentWrong has raised _dimRun, so this tween stops changing the
            // ember.
            if (run != _dimRun) return;
            _dim.ScaleX = _dim.ScaleY = fromScale + (to.Scale - fromScale) * p;
            _ember.Opacity = fromOpacity + (to.Opacity - fromOpacity) * p;
        });
    }

    // The undo toast comes with the reset and leaves with it; once its time
    // is up the reset settles.
    private void SyncToast()
    {
        // One toast per undo window. The settle timer gets the time left, or 1 ms if the window
        // has already passed.
        if (_reset.UndoUntil is { } until)
        {
            if (_toast is null)
            {
                _toast = ResetPieces.UndoToast(until, 10, UndoReset);
                _root.Children.Add(_toast);
                _settle.Interval = until - DateTimeOffset.Now is { } wait && wait > TimeSpan.Zero
                    ? wait : TimeSpan.FromMilliseconds(1);
                _settle.Start();
            }
        }
        else if (_toast is not null)
        {
            _root.Children.Remove(_toast);
            _toast = null;
            _settle.Stop();
            _phase = CeremonyPhase.Done;
        }
    }

    // The banner above the stage, if the reading has one.
    private FrameworkElement? Banner(TodayReading reading)
    {
        // Icons go by banner id; browserAsk and browserProtectionLost override the table's
        // default.
        if (reading.Banner is not { } banner) return null;
        var w = TodayWords.Banner(banner, reading.CantAsk);
        var icon = w.Id switch
        {
            "fixRouting" or "fixAgent" => "\uE7BA",
            "sleep" => "\uE708",
            "retry" => "\uE895",
            "setUp" => "\uEA18",
            _ => "\uE946"                              // Info
        };
        if (w.Id == "browserAsk") icon = "\uE774";     // Globe
        else if (w.Id == "browserProtectionLost") icon = "\uE72E"; // Lock
        // Stored as a side effect of drawing, for the browserAsk action.
        _ask = banner.Ask is { Count: > 0 } a ? a[0] : null;
        return TodayKit.Banner(w.Tone, icon, w.Title, w.Line, w.Action, _retrying,
            () => BannerAction(w.Id));
    }

    // Every banner option says what it actually does.
    private async void BannerAction(string id)
    {
        switch (id)
        {
            case "fixRouting":
            case "setUp":
                ShowFix();
                break;
            // Opens the ask's link in that browser's program only when the ask has a primary link;
            // a failed launch is ignored.
            case "browserAsk" when _ask is { Browser: var b, Primary: { } open }:
                try
                {
                    Process.Start(new ProcessStartInfo(
                            LockedBrowsers.Program(b), ExtensionBoard.Link(open, b))
                        { UseShellExecute = true });
                }
                catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException)
                {
                }
                break;
            case "browserProtectionLost":
            case "fixAgent":
            {
                _retrying = true;
                Draw();
                // Ask the service to check again before reading it anew.
                await Task.Run(() => ServiceClient.AskAsync("recheck", null, TimeSpan.FromSeconds(10)));
                await _watcher.RefreshAsync();
                _retrying = false;
                Draw();
                break;
            }
            case "retry":
                _retrying = true;
                Draw();
                await _watcher.RefreshAsync();
                _retrying = false;
                Draw();
                break;
        }
    }

    private void Stage(TodayReading reading, DateTimeOffset now)
    {
        // The stage wash follows the status; any other status gets the Off wash.
        var wash = reading.Status switch
        {
            TodayStatus.Off => StageWash.Off,
            TodayStatus.OnGuard => StageWash.On,
            TodayStatus.Strict => StageWash.Strict,
            TodayStatus.Paused => StageWash.Paused,
            _ => StageWash.Off
        };
        _glowSlot.Content = TodayKit.Glow(wash, this);

        var days = _streak.Start is { } started && reading.ShowsStreak
            ? StreakMath.Days((long)Math.Max((now - started).TotalMilliseconds, 0))
            : 0;

        var sleeping = reading.Banner?.Kind == TodayBannerKind.Sleeping;
        DressEmber(reading, days, sleeping);
        ScaleEmber(Ceremony);

        // The bubble's words are also the button's help text.
        var said = TodayWords.Bubble(reading.Status, sleeping, false, Kept(now), days);
        // A new default line is shown as a bubble once the page is loaded. The Say is queued to a
        // later dispatcher turn, outside the draw under way.
        if (said != _said)
        {
            _said = said;
            if (said is not null && IsLoaded)
            {
                DispatcherQueue.TryEnqueue(() => Say());
            }
        }
        if (_emberButton is not null)
        {
            // Screen readers get the bubble text as help text, even when no bubble is visible.
            AutomationProperties.SetHelpText(_emberButton, said ?? "");
        }

        // A spoken line grows in when it changes and fades out when it ends.
        if (_reset.Moment is null && _saying && (_line ?? said) is { } line)
        {
            // The bubble's Tag holds its line, so redraws with the same line keep it and do not
            // replay the grow.
            if (_bubbleSlot.Content is not FrameworkElement { Tag: string bubbled } || bubbled != line)
            {
                var bubble = TodayKit.Bubble(line);
                bubble.Width = 160;
                bubble.Tag = line;
                AutomationProperties.SetAccessibilityView(bubble, AccessibilityView.Raw);
                _bubbleSlot.Content = bubble;

                if (!Frames.ReduceMotion)
                {
                    bubble.Opacity = 0;
                    var grow = new ScaleTransform { ScaleX = 0.85, ScaleY = 0.85 };
                    bubble.RenderTransform = grow;
                    bubble.RenderTransformOrigin = new Windows.Foundation.Point(0, 0.5);
                    Tween.Run(260, Curve.Out, p =>
                    {
                        bubble.Opacity = p;
                        grow.ScaleX = grow.ScaleY = 0.85 + 0.15 * p;
                    });
                }
            }
        }
        else if (_bubbleSlot.Content is FrameworkElement { Tag: string } gone)
        {
            gone.Tag = null;
            if (Frames.ReduceMotion || _reset.Moment is not null)
            {
                _bubbleSlot.Content = null;
            }
            else
            {
                // Clears the slot only if no newer bubble took it during the 360 ms fade.
                Tween.Run(360, Curve.Out, p => gone.Opacity = 1 - p,
                    () => { if (_bubbleSlot.Content == gone) _bubbleSlot.Content = null; });
            }
        }

        var title = TodayWords.StatusTitle(reading.Status);
        // Paused and Unreachable show their title in the coral ink.
        var statusTitle = Kit.Fredoka(title, 32,
            reading.Status is TodayStatus.Paused or TodayStatus.Unreachable ? "SXCoralInkBrush" : "SXTextBrush");
        statusTitle.HorizontalAlignment = HorizontalAlignment.Center;
        var sub = Kit.Nunito(TodayWords.StatusLine(reading.Status), 14, FontWeights.ExtraBold,
            "SXText2Brush", true);
        sub.TextAlignment = TextAlignment.Center;
        sub.HorizontalAlignment = HorizontalAlignment.Center;
        sub.MaxLines = 2;
        var statusStack = new StackPanel
        {
            Spacing = 2,
            MaxWidth = 420,
            Margin = new Thickness(0, 4, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Center
        };
        statusStack.Children.Add(statusTitle);
        statusStack.Children.Add(sub);
        AutomationProperties.SetLiveSetting(statusStack, AutomationLiveSetting.Polite);
        _statusSlot.Content = statusStack;

        var mode = reading.Mode switch
        {
            TodayMode.Off => SwitchMode.Off,
            TodayMode.Strict => SwitchMode.Strict,
            _ => SwitchMode.On
        };
        var switchFree = !_account.Warrior;
        // Gets the mode from the previous draw along with the new one; Select receives the user's
        // choice.
        _toggleSlot.Content = TodayKit.MainSwitch(
            mode, switchFree, reading.Status == TodayStatus.Paused, reading.CanSwitch, Select,
            _shownMode);
        _shownMode = mode;
    }

    private SwitchMode? _shownMode;

    // What runs on this machine, a tile each, and a way to open each thing
    // that has a page of its own.
    private FrameworkElement Powers(TodayReading reading)
    {
        var header = new Grid { Margin = new Thickness(4, 0, 4, 0) };
        var overline = Kit.Overline(TodayWords.PowersTitle);
        overline.VerticalAlignment = VerticalAlignment.Center;
        header.Children.Add(overline);
        // The guard meter chip is left out while protection is off or changing state.
        if (reading.Status is not (TodayStatus.Off or TodayStatus.Unreachable or TodayStatus.Checking or TodayStatus.NotSetUp))
        {
            var chip = TodayCompanionKit.MeterButton(
                TodayKit.GuardMeter(reading.GuardOn, reading.WarriorLocked, TodayWords.GuardLabel(reading.GuardOn)),
                reading.GuardOn,
                ShowLevel);
            chip.HorizontalAlignment = HorizontalAlignment.Right;
            header.Children.Add(chip);
        }

        var free = !_account.Warrior;
        var rows = reading.Rows.Select(row =>
        {
            var words = TodayWords.Row(row, reading.Status, free);
            // The badge is a tuple of text, on flag and mark style; the on flag is passed to the
            // tile twice.
            var badge = words.Badge switch
            {
                PowerBadge.On => (TodayWords.On, true, TodayKit.PowerMarkStyle.Plain),
                PowerBadge.Warrior => (TodayWords.Warrior, false, TodayKit.PowerMarkStyle.Plain),
                PowerBadge.Note => (words.BadgeText!, false, TodayKit.PowerMarkStyle.Note),
                PowerBadge.Act => (words.BadgeText!, false, TodayKit.PowerMarkStyle.Act),
                PowerBadge.Fix => (words.BadgeText!, false, TodayKit.PowerMarkStyle.Fix),
                _ => (null as string, false, TodayKit.PowerMarkStyle.Plain),
            };
            var icon = row.Id switch
            {
                TodayRowId.UninstallLock => "\uE72E",     // Lock
                TodayRowId.Sites => "\uE8D2",
                TodayRowId.Sleep => "\uE708",
                _ => "\uE7BE"
            };
            if (row.Id == TodayRowId.BlockApps) icon = "\uF0E2";
            else if (row.Id == TodayRowId.Browsers) icon = "\uE774"; // Globe
            // Rows whose door is missing, or that have no door, become plain tiles that cannot be
            // clicked.
            var open = row.Id switch
            {
                TodayRowId.UninstallLock => _doors.OpenLock,
                TodayRowId.BlockApps => _doors.OpenApps,
                TodayRowId.Sites => _doors.OpenSites,
                TodayRowId.Sleep => _doors.OpenSleep,
                TodayRowId.Browsers => _doors.OpenBrowsers,
                TodayRowId.Learn => _doors.OpenLearn,
                _ => null
            };
            var tile = TodayKit.PowerTile(words.Title, words.Line, icon, badge.Item1, badge.Item2, badge.Item2,
                open is not null, badge.Item3);
            if (open is null) return tile;
            var door = new Button
            {
                Style = (Style)Application.Current.Resources["SXPlainButton"],
                Content = tile,
                CornerRadius = new CornerRadius(18),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch
            };
            // The button takes the tile's accessible name. The hover code treats the tile as a
            // Border.
            AutomationProperties.SetName(door, AutomationProperties.GetName(tile));
            // The tile's border lights up while the pointer is over it.
            door.PointerEntered += (_, _) => ((Microsoft.UI.Xaml.Controls.Border)tile).BorderBrush = Theme.Wash(door, "SXBrand", 0.35);
            door.PointerExited += (_, _) => ((Microsoft.UI.Xaml.Controls.Border)tile).BorderBrush = Theme.Get("SXLineSoftBrush");
            // Opening a tile also counts as a touch for the psst.
            door.Click += (_, _) => { Touched(); open(); };
            return (FrameworkElement)door;
        }).ToList();

        return new StackPanel
        {
            Spacing = 12,
            Children = { header, TodayKit.PowerGrid(rows) }
        };
    }

    private void Select(SwitchMode mode)
    {
        // Without the service there is nothing to write to.
        var policy = _watcher.Policy;
        if (policy is null || _watcher.Status is null)
        {
            // Without a policy or status only asking for On does something, and it opens the fix
            // screen.
            if (mode == SwitchMode.On) ShowFix();
            return;
        }

        var reading = Read();

        // Leaving Strict goes through the lock.
        if (reading.Mode == TodayMode.Strict && mode != SwitchMode.Strict)
        {
            Show(TodaySheet.LeaveStrict(policy.Locks.ShownUntil,
                () =>
                {
                    CloseSheet();
                    OpenLockOrProtect();
                },
                CloseSheet));
            return;
        }

        switch (mode)
        {
            // Off does something only when not already off; the sheet gets the lock date when the
            // lock holds, and offers a reset when one can be asked.
            case SwitchMode.Off
                when reading.Mode != TodayMode.Off:
            {
                var days = _streak.Start is { } started
                    ? StreakMath.Days((long)Math.Max((DateTimeOffset.Now - started).TotalMilliseconds, 0))
                    : (int?)null;
                Show(TodaySheet.TurnOff(days, EmberStages.ForDay(days ?? 0),
                    reading.LockHolds ? new TurnOffAnswer.Locked(policy.Locks.ShownUntil) : null,
                    TurnOffAsync,
                    CloseSheet, _reset.CanAsk ? () => { CloseSheet(); AskReset(); } : null));
                break;
            }
            // On does something only from Off; other combinations, such as On while already On,
            // fall through and do nothing.
            case SwitchMode.On when reading.Mode == TodayMode.Off:
                _ = TurnOnAsync();
                break;
            // Strict leads to the steps for Warrior accounts and to the plans upsell for everyone
            // else.
            case SwitchMode.Strict:
                if (_account.Warrior) ShowStrictSteps();
                else Show(TodaySheet.StrictUpsell(
                    () => { CloseSheet(); PlansDoor.Open("strict"); }, CloseSheet));
                break;
        }
    }

    // A fresh operation id for each request.
    private static string Op(string what) => $"today-{what}-{Guid.NewGuid():N}";

    /// <summary>
    /// No decision, or an unknown outcome, reads as unreachable. Rejected uses the decision's date,
    /// or else the lock's shown date.
    /// </summary>
    private async Task<TurnOffAnswer> TurnOffAsync()
    {
        if (_watcher.Policy?.Copy() is not { } policy) return new TurnOffAnswer.Unreachable();
        policy.Blocker.Adult = false;
        return await _watcher.ProposeAsync(policy, Op("off")) is not { } d
            ? new TurnOffAnswer.Unreachable()
            : d.Outcome switch
            {
                "accepted" => null,
                "waiting" => new TurnOffAnswer.Waiting(d.Until),
                "rejected" => new TurnOffAnswer.Locked(d.Until
                    ?? _watcher.Policy?.Locks.ShownUntil),
                _ => new TurnOffAnswer.Unreachable(),
            };
    }

    private async Task TurnOnAsync()
    {
        if (_watcher.Policy?.Copy() is not { } policy) { ShowFix(); return; }
        policy.Blocker.Adult = true;
        var d = await _watcher.ProposeAsync(policy, Op("on"));
        // Any outcome other than accepted, including no decision at all, opens the fix screen.
        if (d?.Outcome != "accepted") ShowFix();
    }

    // The steps to Strict: turn protection on, then put the lock on.
    private void ShowStrictSteps()
    {
        var reading = Read();
        // After turning on, the steps are shown again if the sheet is still open, so they reflect
        // the new reading.
        Show(TodaySheet.StrictSteps(
            reading.Mode != TodayMode.Off,
            reading.LockHolds,
            async () => { await TurnOnAsync(); if (_sheet is not null) ShowStrictSteps(); },
            () => { CloseSheet(); OpenLockOrProtect(); },
            CloseSheet));
    }

    // The lock's own page when there is one, Protect otherwise.
    private void OpenLockOrProtect()
    {
        if (_doors.OpenLock is { } open) { open(); return; }
        _go(Place.Protect);
    }

    private void ShowLevel()
    {
        Touched();
        var reading = Read();
        var words = TodayWords.Level(reading, !_account.Warrior);
        Show(TodaySheet.Level(words, EmberStages.ForDay(StreakDays(reading) ?? 0), LevelRow, CloseSheet));
    }

    // Each level row goes to whichever page changes the thing.
    private void LevelRow(LevelId id)
    {
        switch (id)
        {
            case LevelId.Adult:
                // A paused switch opens the fix screen; otherwise the adult page, or else a direct
                // turn-on.
                if (Read().Status == TodayStatus.Paused) ShowFix();
                else if (_doors.OpenAdult is { } open) open();
                else _ = TurnOnAsync();
                break;
            case LevelId.SafeSearch:
                if (_doors.OpenSafeSearch is { } safe) safe();
                else _go(Place.Protect);
                break;
            case LevelId.EveryBrowser:
                if (_doors.OpenBrowsers is { } browsers) browsers();
                else ShowFix();
                break;
            case LevelId.Sleep:
                if (_doors.OpenSleep is { } sleep) sleep();
                else _go(Place.Protect);
                break;
            default:
                OpenLockOrProtect();
                break;
        }
    }

    // The streak day, so the sheets can match his look. Null when nothing measures.
    private int? StreakDays(TodayReading reading)
    {
        // Null when no start exists or the reading does not show the streak; the sheets then use
        // day 0.
        if (_streak.Start is not { } started || !reading.ShowsStreak) return null;
        return StreakMath.Days((long)Math.Max((DateTimeOffset.Now - started).TotalMilliseconds, 0));
    }

    // Streak news is shown once, in a sheet, when nothing else is in the way.
    private void TellNews()
    {
        // Waits until Today is loaded with no sheet and no moment, and until the news source has
        // something to tell.
        if (_telling || _doors.News is not { } news) return;
        if (!TodayNewsWords.ToTell(
                IsLoaded,
                _sheet is not null,
                false,
                _reset.Moment is not null)) return;

        var telling = news();
        if (telling is null) return;

        _telling = true;
        // Shown at low priority, so the draw finishes first; the news is marked seen only when its
        // sheet is closed.
        DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, () =>
        {
            // A sheet opened in the meantime: the news is not shown behind it.
            if (_sheet is not null) { _telling = false; return; }

            var reading = Read();
            var (title, line) = TodayNewsWords.Say(telling.Kind, DeviceWords.InSentence(telling.Device),
                DeviceWords.WhenText(telling.AtMs, DateTimeOffset.Now), reading.Mode != TodayMode.Off);
            Show(TodaySheet.News(title, line,
                EmberStages.ForDay(StreakDays(reading) ?? 0),
                () => { _doors.NewsSeen?.Invoke(); _telling = false; CloseSheet(); }));
        });
    }

    private void Show(FrameworkElement sheet)
    {
        // Only one sheet at a time: a new one replaces the old.
        if (_sheet is not null) _root.Children.Remove(_sheet);
        _sheet = sheet;
        _root.Children.Add(sheet);
    }

    private void CloseSheet()
    {
        if (_sheet is null) return;
        _root.Children.Remove(_sheet);
        _sheet = null;
    }

    // The fix screen, as a sheet above Today.
    internal void ShowFix()
    {
        // A fix screen already open is kept. The watcher is told to hurry while it shows, and
        // CloseFix tells it to stop.
        if (_fix is not null) return;
        CloseSheet();
        _fix = new FixScreen(_watcher, CloseFix);
        var sheet = new Grid
        {
            Background = Theme.Get("SXPageBrush"),
            Padding = new Thickness(32),
            Children = { _fix }
        };
        _sheet = sheet;
        _root.Children.Add(sheet);
        _watcher.Hurry(true);
    }

    private void CloseFix()
    {
        _watcher.Hurry(false);
        _fix = null;
        CloseSheet();
        Draw();
    }

    private FixScreen? _fix;

    // The day the morning was last wished.
    private static string MorningFile =>
        Path.Combine(AppInfo.DataFolder, "today-morning.txt");

    // The transforms and the z's, and the timer and events the moments run on.
    private void SetUpMoments()
    {
        // The dim of a reset and the stretch and shiver ride the view; the
        // z's sit on a canvas just above him.
        _ember.RenderTransform = new TransformGroup { Children = { _dim, _motion } };
        AutomationProperties.SetAccessibilityView(_zzz, AccessibilityView.Raw);
        var sleep = new SolidColorBrush(Windows.UI.Color.FromArgb(0xFF, 0xFF, 0xD7, 0x6A));
        for (var i = 0; i < _zs.Length; i++)
        {
            _zs[i] = new TextBlock
            {
                Text = "z",
                FontFamily = (Microsoft.UI.Xaml.Media.FontFamily)Application.Current.Resources["SXDisplayFont"],
                Foreground = sleep,
                Opacity = 0
            };
            _zzz.Children.Add(_zs[i]);
        }
        _zzz.Visibility = Visibility.Collapsed;
        _zzz.HorizontalAlignment = HorizontalAlignment.Left;
        _zzz.VerticalAlignment = VerticalAlignment.Top;
        // With these sizes, at = 220 - 197.3 ≈ 22.7 (the top of the ember frame) and left = (210 +
        // 190) / 2 = 200 (its right edge). The 60-wide canvas ends 8 past that edge, so its margin
        // is about (148, 12.7).
        var at = _heroGrid.Height - 197.30769230769232;
        var left = (_heroGrid.Width + 190) / 2;
        _zzz.Margin = new Thickness(left + 8 - 60, at - 10, 0, 0);
        // Placed just above the ember but below the button, so the z's never catch clicks.
        _heroGrid.Children.Insert(_heroGrid.Children.IndexOf(_ember) + 1, _zzz);

        _psstTimer = DispatcherQueue.CreateTimer();
        _psstTimer.IsRepeating = false;
        _psstTimer.Tick += (_, _) => PlanPsst(fire: true);
        // Each load counts as a new visit; leaving stops the psst, the front tracking and the z's.
        Loaded += (_, _) => Arrived();
        Unloaded += (_, _) =>
        {
            _psstTimer.Stop();
            WindowFront.Changed -= FrontChanged;
            StopZzz();
        };
    }

    // Coming (back) to Today starts a fresh visit.
    private void Arrived()
    {
        _visit++;
        // Per-visit flags are reset, so psst and morning can happen again on a new visit.
        _psstSaid = _morningAsked = _wantedCall = false;
        _lastTouch = DateTimeOffset.Now;
        // Removing before adding keeps one handler, however often the page loads.
        WindowFront.Changed -= FrontChanged;
        WindowFront.Changed += FrontChanged;
        Moments(Read());
    }

    private void FrontChanged() { if (IsLoaded) Moments(Read()); }

    private DateTimeOffset _lastTouch = DateTimeOffset.Now;

    // Any touch restarts the wait for the psst.
    private void Touched()
    {
        _lastTouch = DateTimeOffset.Now;
        PlanPsst(fire: false);
    }

    private bool Sleeping(TodayReading reading) => reading.Banner?.Kind == TodayBannerKind.Sleeping;

    // What every small moment turns on, once Today is on screen.
    private void Moments(TodayReading reading)
    {
        // Does nothing before SetUpMoments has run or while the page is off screen.
        if (!IsLoaded || _psstTimer is null) return;
        PlanPsst(fire: false);
        TryMorning(reading);
        CallForHelp(reading);
        SyncZzz(reading);
    }

    // Today is up and in front, nothing is paused, asleep, resetting or
    // covered by a sheet.
    private bool PsstFree(TodayReading reading) =>
        IsLoaded && WindowFront.Active && reading.Status != TodayStatus.Paused
        && !Sleeping(reading) && _reset.Moment is null && _sheet is null && _fix is null;

    // Keeps one timer standing for the psst, and says it when it falls due.
    private void PlanPsst(bool fire)
    {
        // PsstIn gives null when no psst should come; then the timer simply stays stopped.
        if (_psstTimer is null) return;
        _psstTimer.Stop();
        var reading = Read();
        if (TodayMoments.PsstIn(_lastTouch, DateTimeOffset.Now,
            PsstFree(reading), _psstSaid) is not { } wait) return;
        // A wait still ahead, or a call that is not from the tick, sets the timer 100 ms past the
        // due time. Only a tick at or past due says the psst.
        if (wait > TimeSpan.Zero || !fire) { _psstTimer.Interval = wait + TimeSpan.FromMilliseconds(100); _psstTimer.Start(); return; }

        SayPsst();
    }

    // The psst, once a visit.
    private void SayPsst()
    {
        _psstSaid = true;
        _ember.Wave();
        Flash(EmberMood.Calm, EmberPose.Wave, TodayMoments.PsstHold.TotalSeconds);
        Say(TodayMoments.Psst);
    }

    // Good morning, once a day, and the day is only noted once it has
    // really been wished.
    private void TryMorning(TodayReading reading)
    {
        // Asked at most once per visit; the flag is cleared again if the wish has to be dropped.
        if (_morningAsked) return;
        var standing = WindowFront.Active && TodayMoments.MorningStatus(reading.Status)
            && !Sleeping(reading) && _reset.Moment is null;
        // Due is decided from now, the day stored in the file, and whether Today stands ready.
        if (!TodayMoments.MorningDue(DateTimeOffset.Now, SaidMorningOn(), standing)) return;

        _morningAsked = true;
        var visit = _visit;
        // After the delay it runs only if the same visit is still on screen, and the status is
        // checked again before the wish.
        Tween.After(TodayMoments.MorningDelay.TotalMilliseconds, () => IsLoaded && _visit == visit, () =>
        {
            var current = Read();
            if (!TodayMoments.MorningStatus(current.Status) || Sleeping(current)
                || _reset.Moment is not null) { _morningAsked = false; return; }

            // The day is written only when the wish really happens, so a dropped wish is tried
            // again later.
            NoteMorning(TodayMoments.DayKey(DateTimeOffset.Now));
            Touched();
            Flash(EmberMood.Calm, EmberPose.Cheer, TodayMoments.MorningHold.TotalSeconds);
            Say(TodayMoments.Morning(StreakDays(current) ?? 0));
            Stretch();
        });
    }

    // A slow stretch up and back with the morning wish.
    private void Stretch()
    {
        if (Frames.ReduceMotion) return;
        // Scales about the bottom of the ember frame, so he stretches upward.
        _motion.CenterY = 197.30769230769232;
        var up = TodayMoments.StretchTo - 1;
        Tween.Run(TodayMoments.StretchUp.TotalMilliseconds, Curve.InOut,
            p => _motion.ScaleY = 1 + up * p);
        var visit = _visit;
        // The way back starts at StretchBackAt on the same visit and always ends at exactly 1.
        Tween.After(TodayMoments.StretchBackAt.TotalMilliseconds, () => _visit == visit, () =>
            Tween.Run(400, Curve.Pop, p => _motion.ScaleY = TodayMoments.StretchTo - up * p,
                () => _motion.ScaleY = 1));
    }

    private static string? SaidMorningOn()
    {
        // A file that is missing or cannot be read counts as never wished.
        try { return File.Exists(MorningFile) ? File.ReadAllText(MorningFile).Trim() : null; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
    }
    private static void NoteMorning(string day)
    {
        try { Directory.CreateDirectory(AppInfo.DataFolder); File.WriteAllText(MorningFile, day); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    // A little shiver when protection turns paused while Today is in front.
    private void CallForHelp(TodayReading reading)
    {
        // Reacts only to the change into paused-and-in-front, not to every draw while paused.
        var wants = reading.Status == TodayStatus.Paused && WindowFront.Active;
        var rose = wants && !_wantedCall;
        _wantedCall = wants;
        if (!rose) return;
        var visit = _visit;
        Tween.After(TodayMoments.CallAfter.TotalMilliseconds,
            () => IsLoaded && _visit == visit && _wantedCall,
            () =>
            {
                // Shivers for 2400 ms only if still paused when the delay ends and TodayCall.Take
                // agrees.
                if (Read().Status != TodayStatus.Paused || !TodayCall.Take(DateTimeOffset.Now)) return;
                Tween.Run(2400, Linear,
                    p => _motion.TranslateX = Shiver.OffsetAt(p * 2400),
                    () => _motion.TranslateX = 0);
            });
    }

    // The z's drift while he sleeps; with reduced motion two stand still.
    private void SyncZzz(TodayReading reading)
    {
        if (!Sleeping(reading)) { StopZzz(); return; }
        _zzz.Visibility = Visibility.Visible;
        // With reduced motion the frame loop stops, two z's stand still and the third is hidden.
        if (Frames.ReduceMotion)
        {
            StopZzz(keepShown: true);
            PlaceZ(_zs[0], new Zzz.Z(12, 0, 0, 0.5));
            PlaceZ(_zs[1], new Zzz.Z(16, 14, -8, 0.4));
            _zs[2].Opacity = 0;
            return;
        }
        // The per-frame handler is added only once.
        if (_zzzRunning) return;
        _zzzRunning = true;
        Microsoft.UI.Xaml.Media.CompositionTarget.Rendering += DrawZzz;
    }

    private void StopZzz(bool keepShown = false)
    {
        if (_zzzRunning) Microsoft.UI.Xaml.Media.CompositionTarget.Rendering -= DrawZzz;
        _zzzRunning = false;
        if (!keepShown) _zzz.Visibility = Visibility.Collapsed;
    }

    private void DrawZzz(object? sender, object e)
    {
        // When EmberView.Awake is false the frame is skipped, and the z's stay as they were.
        if (!EmberView.Awake) return;
        // The z's hide while a flash or a reset moment plays.
        if (_flash is not null || Ceremony != CeremonyPhase.Done) { foreach (var z in _zs) z.Opacity = 0; return; }
        // Frames.Now divided by 1000 goes to Zzz.Phase with each z's index, so the three are
        // offset from one another.
        var now = Frames.Now / 1000;
        for (var i = 0; i < _zs.Length; i++) PlaceZ(_zs[i], Zzz.At(Zzz.Phase(now, i)));
    }

    private static void PlaceZ(TextBlock z, Zzz.Z at)
    {
        z.FontSize = at.Size;
        z.Opacity = at.Opacity;
        Canvas.SetLeft(z, at.X);
        // The top counts from the bottom of the 80-high canvas, less the glyph's height; for
        // example size 12 at Y 0 gives top 80 - 15 = 65.
        Canvas.SetTop(z, 80 + at.Y - at.Size * 1.25);
    }

    // A constant-speed easing for the shiver.
    private static readonly Ease Linear = new(0, 0, 1, 1);
}
