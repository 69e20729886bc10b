/*
 * Shows the uninstall lock and rebuilds its content whenever what it depends on changes. Draw
 * reads the watcher's policy and clock status, the account's plan and the unlock inbox, asks
 * LockModel for a phase, and fills _content with one view: checking, not connected, unreadable,
 * free offers, locked, ended or picking. A key string of everything shown skips rebuilds that
 * would change nothing, and setting _drawn to null forces one. Buttons open one sheet at a time
 * over the page. The sheets call back into SealAsync, OpenWithKeyAsync or LockAsync, which edit a
 * copy of the policy, propose it to the watcher, retry once if it was stale, and then redraw.
 */
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using CalneTo.App.Learn;
using CalneTo.App.Plans;
using CalneTo.App.Protect.Card;
using CalneTo.App.Services;
using CalneTo.App.Shell;
using CalneTo.App.Shop;
using CalneTo.App.SleepMode;
using CalneTo.Core.Billing;
using CalneTo.Core.Journey;
using CalneTo.Core.Policy;
using CalneTo.Core.Protect;
using CalneTo.Core.SleepMode;
using Windows.System;
using ProtectionOutcome = CalneTo.App.Services.ProtectionWatcher.Decision;

namespace CalneTo.App.Protect;

/// <summary>The uninstall lock page: locking until a day, or with a key or a card, and opening again.</summary>
public sealed partial class UninstallLockPage : UserControl
{
    /// <summary>
    /// Width in pixels from which the page uses its wide layout. At 900 the page is wide, but the
    /// offers are still stacked because OfferColumnsFrom is higher.
    /// </summary>
    const double WideFrom = 820;
    /// <summary>
    /// Width from which the free-state offers sit in columns. Below it they stack in rows.
    /// </summary>
    const double OfferColumnsFrom = 1000;

    readonly ProtectionWatcher _watcher;
    readonly Account _account;
    readonly Action _back;
    /// <summary>
    /// Null when no inbox was given. Emergency codes then count as unsigned, and every use of the
    /// inbox is skipped.
    /// </summary>
    readonly UnlockInbox? _unlocks;
    /// <summary>
    /// Holds the scroll viewer first, with any open sheet added after it so the sheet is drawn on
    /// top.
    /// </summary>
    readonly Grid _root = new();
    readonly StackPanel _content = new() { Spacing = 24 };
    /// <summary>
    /// The one open sheet, or null. Show replaces it and CloseSheet removes it.
    /// </summary>
    FrameworkElement? _sheet;
    /// <summary>
    /// The day chosen for a new lock. It stays null until a day is picked, and Foot keeps the Lock
    /// button disabled while it is null.
    /// </summary>
    DateTimeOffset? _picked;
    /// <summary>
    /// Error text from the last OpenAsync, shown in the ended view. It is null when there is
    /// nothing to report.
    /// </summary>
    string? _problem;
    /// <summary>
    /// True while a proposal is in flight. Action buttons read it when drawn and are disabled while
    /// it is set.
    /// </summary>
    bool _busy;
    bool _wide = true;
    /// <summary>Offers side by side only when the page is wide enough for them.</summary>
    bool _offerColumns = true;
    /// <summary>
    /// Key of the last drawn state. Null means the next Draw must rebuild whatever the key says.
    /// </summary>
    string? _drawn;
    LockWay _way;
    /// <summary>
    /// Null until a camera search has run. FindCameraAsync sets it to true and then to whether any
    /// camera was found.
    /// </summary>
    bool? _cameraFound;

    public UninstallLockPage(ProtectionWatcher watcher, Account account, Action back, Action? signIn = null, UnlockInbox? unlocks = null)
    {
        _watcher   = watcher;
        _account   = account;
        _back      = back;
        _unlocks   = unlocks;

        // Caps the page width, so on very wide windows the content does not stretch past 1120.
        var page = new StackPanel { MaxWidth = 1120, Spacing = 0 };
        var head = Header();
        head.Margin = new Thickness(0, 0, 0, 16);
        page.Children.Add(head);
        page.Children.Add(_content);

        var frame = new Grid { Padding = Kit.FramePadding(0) };
        frame.Children.Add(page);
        // Horizontal scrolling is turned off, so content narrower than the window wraps instead of
        // scrolling sideways.
        _root.Children.Add(new ScrollViewer
        {
            Content = frame, HorizontalScrollMode = ScrollMode.Disabled,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        });
        Content = _root;

        // Alt+Left goes back, the same as the header's back arrow. Marking the event handled keeps
        // it from reaching other handlers.
        var goBack = new KeyboardAccelerator { Key = VirtualKey.Left, Modifiers = VirtualKeyModifiers.Menu };
        goBack.Invoked += (_, e) => { e.Handled = true; _back(); };
        KeyboardAccelerators.Add(goBack);

        // Redraws only when the width crosses one of the two thresholds. A resize that leaves both
        // flags as they were does nothing, because the layout would not change.
        SizeChanged += (_, e) =>
        {
            var wide = e.NewSize.Width >= WideFrom;
            var columns = e.NewSize.Width >= OfferColumnsFrom;
            if (wide == _wide && columns == _offerColumns) return;
            _wide = wide;
            _offerColumns = columns;
            // Clears the key so the new layout is built even though the flags are also part of the
            // key.
            _drawn = null;
            Draw();
        };
        // Subscriptions are made on Loaded and undone on Unloaded in matching pairs. The page then
        // stops reacting once it is off screen and resumes cleanly if it is shown again.
        Loaded += (_, _) =>
        {
            // Watcher changes call Draw directly. Account and inbox changes go through Redraw,
            // which queues the work on the page's dispatcher.
            _watcher.Changed += Draw;
            _account.Changed += Redraw;
            if (_unlocks is not null)
            {
                _unlocks.Changed += Redraw;
                // Asks the inbox to fetch without waiting for it. The inbox's Changed event
                // triggers the redraw when the fetch finishes.
                _unlocks.PullAsync();
            }
            _drawn = null;
            Draw();
        };
        Unloaded += (_, _) =>
        {
            _watcher.Changed -= Draw;
            _account.Changed -= Redraw;
            if (_unlocks is not null) _unlocks.Changed -= Redraw;
        };
    }

    /// <summary>
    /// Clears the key inside the queued action, so the redraw always rebuilds. Whether the
    /// dispatcher accepted the action is not checked.
    /// </summary>
    void Redraw() => DispatcherQueue.TryEnqueue(() => { _drawn = null; Draw(); });

    /// <summary>The page's back arrow and title.</summary>
    Grid Header() => Kit.PushedHeader(Kit.Header(ProtectWords.UninstallLock), _back);

    WarriorPlan? Plan() => _account.Plan;

    /// <summary>Whether the clock is trusted, and how it stands.</summary>
    (bool, LockTime) Time()
    {
        // Status can be null before the watcher has read anything. Both values then pass to
        // LockModel.TimeOf as null.
        var status = _watcher.Status;
        var time = LockModel.TimeOf(status?.TimeTrusted, status?.TimeCheck);
        // The first item says whether the clock counts as trusted. The second keeps the full
        // LockTime so the messages can say why it does not.
        return (time == LockTime.Trusted, time);
    }

    /// <summary>Why a lock cannot be changed from here, for the Lock button and anything typed into it.</summary>
    static string? Refusal() => LockModel.DebugRefusal(false, Environment.GetEnvironmentVariable("CALNETO_SETUP_DEMO"));

    /// <summary>What the page is drawn from: the watcher's status and policy, the plan and the clock now.</summary>
    ProtectInputs Inputs() => new(_watcher.Status, _watcher.Asked, AppInfo.Installed, _watcher.Policy,
        _account.Warrior, OnGuardMemory.Reached() is not null, DateTimeOffset.Now);

    /// <summary>Lays out the whole page, only when something it shows has changed.</summary>
    void Draw()
    {
        // The camera is looked for once, as soon as the card lock is offered. It starts before the
        // key is read, so a search that answers at once has drawn its own result by then.
        if (_cameraFound is null && CardOffered) _ = FindCameraAsync();
        var inputs    = Inputs();
        var now       = inputs.Now;
        // The policy is used only when the watcher is connected. Otherwise it is treated as
        // absent, so the phase and the waits never come from a policy that could not be reached.
        var policy    = inputs.Reach == ProtectReach.Ready ? inputs.Policy : null;
        var plan      = Plan();
        var time      = Time();
        var phase     = LockModel.Phase(inputs.Reach, policy, plan, _account.SignedIn, time.Item1, now);
        IReadOnlyList<LockWait> waits = policy is null ? [] : LockModel.Waits(policy, now);
        // The countdown text is part of the key only for a lock that ends on a fixed day. Each
        // watcher change that moves the countdown then rebuilds the view, and other phases ignore
        // the clock.
        var countdown = phase.Until is { } countdownEnds && phase.Kind == LockPhaseKind.Locked
            ? LockModel.Countdown(countdownEnds, now).ToString()
            : "";
        // Every value the views read goes into this key. Any new state that changes what is drawn
        // must be added here, or Draw will keep the old content.
        var key = $"{phase}|{policy?.Version}|{countdown}|{string.Join(",", waits.Select(w => $"{w.Key}:{w.Phase.Kind}"))}|{_picked}|{_busy}|{_problem}|{_account.SignedIn}|{time.Item2}|{_wide}|{_offerColumns}|{plan}|{Refusal()}|{Codes}|{_way}|{KeyOffered}|{CardOffered}|{_cameraFound}";
        if (key == _drawn) return;
        _drawn = key;

        // Views are rebuilt from scratch each time. Nothing in _content survives a redraw, so
        // state that must last lives in fields.
        _content.Children.Clear();
        switch (phase.Kind)
        {
            case LockPhaseKind.Loading:
                _content.Children.Add(SleepKit.Section(Kit.Text(ProtectWords.Checking, "SXBody", "SXText3Brush"), new(20, 18, 20, 18)));
                break;
            case LockPhaseKind.NotConnected:
                _content.Children.Add(NotConnected(LockWords.NotConnectedTitle, LockWords.NotConnectedLine));
                break;
            case LockPhaseKind.CantRead:
                _content.Children.Add(NotConnected(ProtectWords.CantReadTitle, ProtectWords.CantReadLine));
                break;
            case LockPhaseKind.Offer:
                Free(now);
                break;
            case LockPhaseKind.Locked:
            case LockPhaseKind.LockedBy:
                // Only a connected policy can put the phase in a locked state, which is why the
                // non-null assertion on the policy holds here.
                LockedView(phase, policy!, waits, now);
                break;
            case LockPhaseKind.Ended:
                // A passed lock always has the day it ended, so Until is read without a check.
                Ended(phase.Until!.Value, waits, time.Item1, now);
                break;
            case LockPhaseKind.Picking:
            // Pick is also used for any phase kind not listed above.
            default:
                Pick(phase, plan, time.Item2, now);
                break;
        }
    }

    /// <summary>A card saying the lock cannot be shown, with what went wrong.</summary>
    FrameworkElement NotConnected(string title, string line)
    {
        var mark = new Border
        {
            Width = 40, Height = 40, CornerRadius = new(12),
            Background = SleepKit.B("SXCoralTintBrush"), VerticalAlignment = VerticalAlignment.Top,
            Child = SleepKit.Glyph("\uE783", 17, SleepKit.B("SXCoralInkBrush"), true)
        };
        var text = Kit.Stack(4, Kit.Text(title, "SXSubtitle", "SXTextBrush"), Kit.Text(line, "SXBody", "SXText2Brush"));
        var grid = new Grid { ColumnSpacing = 16 };
        grid.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        grid.Children.Add(mark);
        Grid.SetColumn(text, 1);
        grid.Children.Add(text);
        // The same padding is used for the Loading card, so the two states line up.
        return SleepKit.Section(grid, new(20, 18, 20, 18));
    }

    /// <summary>A line of copy under the big headline, kept to one place so both states measure themselves the same way.</summary>
    static TextBlock Centered(string text, string style, string brush, double maxWidth = 620)
    {
        var block = Kit.Text(text, style, brush);
        block.TextAlignment = TextAlignment.Center;
        block.HorizontalAlignment = HorizontalAlignment.Center;
        block.MaxWidth = maxWidth;
        return block;
    }

    /// <summary>No policy in force. The offers underneath give the choosing somewhere to go.</summary>
    void Free(DateTimeOffset now)
    {
        var head = new StackPanel { Spacing = 8, Margin = new(0, 16, 0, 0) };
        // The overline is upper-cased in code, so the same text can be used elsewhere in its
        // normal case.
        head.Children.Add(Centered(LockWords.FreeOverline.ToUpperInvariant(), "SXOverline", "SXBrandInkBrush"));
        var title = Centered(LockWords.FreeTitle, "SXDisplay", "SXTextBrush");
        AutomationProperties.SetHeadingLevel(title, AutomationHeadingLevel.Level2);
        head.Children.Add(title);
        head.Children.Add(Centered(LockWords.FreeLine, "SXBody", "SXText2Brush", 720));
        _content.Children.Add(head);

        // True when there is at least one offer besides the day lock and the page is wide enough
        // for columns. Every layout choice below follows from it.
        var two = (KeyOffered || CardOffered) && _offerColumns;
        // Shows the calendar leaf for the day 30 days from now, as a sample date.
        var calendarLeaf = LockKit.CalendarLeaf(now.AddDays(30));

        var dayText = Kit.Stack(6, OfferTitle(LockWords.FreeDayTitle), Kit.Text(LockWords.FreeDayLine, "SXBody", "SXText2Brush"));
        FrameworkElement dayBody;
        // In columns there is little room, so the calendar sits above its text. In rows the
        // calendar and text are placed side by side in a two-column grid.
        if (two)
        {
            calendarLeaf.HorizontalAlignment = HorizontalAlignment.Left;
            dayBody = Kit.Stack(16, calendarLeaf, dayText);
        }
        else
        {
            calendarLeaf.VerticalAlignment = VerticalAlignment.Center;
            dayText.VerticalAlignment = VerticalAlignment.Center;
            var row = new Grid { ColumnSpacing = 24 };
            row.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
            row.Children.Add(calendarLeaf);
            Grid.SetColumn(dayText, 1);
            row.Children.Add(dayText);
            dayBody = row;
        }
        var day = SleepKit.Section(dayBody, new(28, 20, 28, 20));
        // Limits the day card to 640 when it is the only offer. The limit is lifted below when
        // other offers join it.
        day.MaxWidth = 640;
        day.HorizontalAlignment = HorizontalAlignment.Center;

        var offers = new List<FrameworkElement> { day };

        if (KeyOffered)
        {
            // The sample face shown with the key offer; the text is fixed and shown as it stands.
            var keyPicture = LockKit.KeyFace("KJ7Q-4MX9-2D");
            keyPicture.Width = 210;
            keyPicture.VerticalAlignment = VerticalAlignment.Center;
            var keyText = Kit.Stack(6, OfferTitle(KeyLockWords.FreeKeyTitle), Kit.Text(KeyLockWords.FreeKeyLine, "SXBody", "SXText2Brush"));
            offers.Add(SleepKit.Section(Kit.Stack(16, keyPicture, keyText), new(28, 20, 28, 20)));
        }
        if (CardOffered)
        {
            // A plain sample card scaled to 60 percent.
            var cardPicture = SampleCard(CardLook.Plain, 0.60);
            cardPicture.HorizontalAlignment = HorizontalAlignment.Left;
            var cardText = Kit.Stack(6, OfferTitle(CardWords.FreeCardTitle), Kit.Text(CardWords.FreeCardLine, "SXBody", "SXText2Brush"));
            offers.Add(SleepKit.Section(Kit.Stack(16, cardPicture, cardText), new(28, 20, 28, 20)));
        }

        // With a key and a card offered, a width of 1100 gives three equal star columns, and a
        // width of 900 gives three auto rows. With only the day offer, the card is added alone and
        // keeps its 640 limit.
        if (offers.Count > 1)
        {
            var grid = new Grid { ColumnSpacing = 16, RowSpacing = 16 };
            day.MaxWidth = double.PositiveInfinity;
            for (var i = 0; i < offers.Count; i++)
            {
                if (two)
                {
                    grid.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
                    Grid.SetColumn(offers[i], i);
                }
                else
                {
                    grid.RowDefinitions.Add(new() { Height = GridLength.Auto });
                    Grid.SetRow(offers[i], i);
                }
                // Stretches each card so the offers in one grid share a width, whether in columns
                // or in rows.
                offers[i].HorizontalAlignment = HorizontalAlignment.Stretch;
                grid.Children.Add(offers[i]);
            }
            _content.Children.Add(grid);
        }
        else _content.Children.Add(day);
        // The hold strip and the premium bar always end the free view, whatever offers are shown.
        _content.Children.Add(LockKit.HoldStrip(_wide));
        _content.Children.Add(OfferBar());
    }

    /// <summary>
    /// Picking a lock: the title and line, the way switch when a key or card is offered too, then
    /// for a day lock the day picker (and the time row once a day is picked) under step heads, and
    /// Foot's button and caption, over a new lock's plan; the hold strip ends the view.
    /// </summary>
    void Pick(LockPhase phase, WarriorPlan? warrior, LockTime check, DateTimeOffset now)
    {
        var plan = LockModel.NewPlan(warrior, now);
        var head = new StackPanel { Spacing = 8, Margin = new(0, 16, 0, 0) };
        var title = Centered(LockWords.Title, "SXDisplay", "SXTextBrush");
        AutomationProperties.SetHeadingLevel(title, AutomationHeadingLevel.Level2);
        head.Children.Add(title);
        head.Children.Add(Centered(LockWords.Line, "SXBody", "SXText2Brush"));
        _content.Children.Add(head);
        var ways = new List<LockWay> { LockWay.Date };
        if (KeyOffered) ways.Add(LockWay.Key);
        if (CardOffered) ways.Add(LockWay.Card);
        if (ways.Count > 1) _content.Children.Add(LockKit.WaySwitch(ways, _way, SetWay));
        var steps = new StackPanel { Spacing = 12 };
        if (_way == LockWay.Date)
        {
            steps.Children.Add(LockKit.StepHead(1, LockWords.PickTheDay, _picked is null));
            steps.Children.Add(LockKit.DayPicker(plan, _picked, PickDay));
            if (_picked is { } day) steps.Children.Add(LockKit.TimeRow(plan, day, now, ChooseDay));
            steps.Children.Add(LockKit.StepHead(2, LockWords.LockItHead, _picked is not null));
        }
        steps.Children.Add(Foot(phase, plan, check, now));
        _content.Children.Add(SleepKit.Section(steps, new(20, 18, 20, 18)));
        _content.Children.Add(LockKit.HoldStrip(_wide));
    }

    static TextBlock OfferTitle(string text)
    {
        var title = Kit.Fredoka(text, 24, "SXTextBrush");
        title.TextWrapping = TextWrapping.Wrap;
        // Wraps long titles instead of trimming them, so narrow columns never cut a title short.
        title.TextTrimming = TextTrimming.None;
        return title;
    }

    /// <summary>The free state ends in the premium offer, kept to one line.</summary>
    FrameworkElement OfferBar()
    {
        var icon = new Border
        {
            Width = 44, Height = 44, CornerRadius = new(12), Background = SleepKit.B("SXSunBrush"),
            VerticalAlignment = VerticalAlignment.Center,
            Child = LearnKit.Crown(22, FirstRun.Pieces.Paint(FirstRun.Pieces.Hex(0x6B4A00))!, true)
        };
        var text = Kit.Stack(2,
            Kit.Text(LockWords.OfferTitle, "SXSubtitle", "SXSunInkBrush"),
            Kit.Text(PlansWords.OfferPrice(WebPrices.Offers()), "SXCaption", "SXText2Brush"));
        text.VerticalAlignment = VerticalAlignment.Center;
        var grid = new Grid { ColumnSpacing = 16 };
        grid.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        grid.Children.Add(icon);
        Grid.SetColumn(text, 1);
        grid.Children.Add(text);
        // The "uninstallLock" argument is what this page passes to PlansDoor.Open.
        var button = ShopKit.Sx(PlansWords.GetWarrior, ShopKit.Look.Premium, () => PlansDoor.Open("uninstallLock"), false, true);
        button.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(button, 2);
        grid.Children.Add(button);
        return new Border
        {
            Background = SleepKit.B("SXSunTintBrush"), BorderBrush = SleepKit.B("SXSunEdgeBrush"),
            BorderThickness = new(1), CornerRadius = new(20), Padding = new(20, 16, 20, 16), Child = grid
        };
    }

    /// <summary>The button and caption under the day picker, or what stands in for them while the plan is checked, payment fails, or a key or card is chosen.</summary>
    FrameworkElement Foot(LockPhase phase, LockPlan plan, LockTime check, DateTimeOffset now)
    {
        var foot = new StackPanel { Spacing = 8, Margin = new(0, 8, 0, 0) };

        // While the plan is being checked, the button is shown disabled with an action that does
        // nothing. The layout then stays the same once the real button appears.
        if (phase.Kind == LockPhaseKind.CheckingPlan)
        {
            foot.Children.Add(Wide(LockWords.CheckingPlan, false, () => { }));
            foot.Children.Add(Caption(LockWords.CheckingPlanLine));
            return foot;
        }
        if (phase.Kind == LockPhaseKind.PaymentProblem)
        {
            foot.Children.Add(SleepKit.Callout(new(LockWords.PaymentProblem, CalloutHue.Brand, SleepGlyph.Alert)));
            foot.Children.Add(Caption(LockWords.PaymentProblemLine));
            foot.Children.Add(Wide(PlansWords.Manage, true, PlansDoor.Manage));
            return foot;
        }

        // A chosen key or card replaces the day button, both when picking and when the choice is
        // TooSoon. The button needs the way to be offered, KeyLockModel.CanMake on the current
        // plan, no refusal and nothing in flight.
        if (phase.Kind is LockPhaseKind.TooSoon or LockPhaseKind.Picking)
        {
            if (_way == LockWay.Key)
            {
                if (Refusal() is { } refusalKey) foot.Children.Add(SleepKit.Callout(new(refusalKey, CalloutHue.Coral, SleepGlyph.Alert)));
                foot.Children.Add(Wide(KeyLockWords.MakeKey, KeyOffered && KeyLockModel.CanMake(Plan(), now) && Refusal() is null && !_busy, ShowMakeKey));
                foot.Children.Add(Caption(KeyLockWords.PlanEnds));
                return foot;
            }
            if (_way == LockWay.Card)
            {
                if (Refusal() is { } refusalCard) foot.Children.Add(SleepKit.Callout(new(refusalCard, CalloutHue.Coral, SleepGlyph.Alert)));
                // With no camera the card is still offered, since a picture of it opens the lock too.
                if (_cameraFound == false) foot.Children.Add(SleepKit.Callout(new(CardWords.NoCameraSetup, CalloutHue.Brand, SleepGlyph.Alert)));
                // The card path also uses KeyLockModel.CanMake for its plan check.
                foot.Children.Add(Wide(CardWords.MakeCard, CardOffered && KeyLockModel.CanMake(Plan(), now) && Refusal() is null && !_busy, ShowMakeCard));
                foot.Children.Add(Caption(KeyLockWords.PlanEnds));
                return foot;
            }
        }

        var refusal = Refusal();
        // The clock warning appears only in the Pick phase when locking is not allowed. The
        // LockTime passed in chooses the wording.
        if (!phase.CanLock && phase.Kind == LockPhaseKind.Picking)
            foot.Children.Add(SleepKit.Callout(new(LockWords.NeedsTime(check), CalloutHue.Brand, SleepGlyph.Check)));

        if (refusal is not null) foot.Children.Add(SleepKit.Callout(new(refusal, CalloutHue.Coral, SleepGlyph.Alert)));
        // Enabling requires a picked day that the plan fits, a phase that allows locking, no
        // refusal and nothing in flight. The click checks Fits again against the day picked at
        // that moment.
        LockChoice? choice = _picked is { } day ? LockChoice.Date(day) : null;
        var button = Wide(_picked is { } at ? LockWords.LockUntil(SleepWords.Short(at, now)) : LockWords.PickADay,
            phase.CanLock && choice is { } picked && plan.Fits(picked) && refusal is null && !_busy,
            () => { if (_picked is { } date && plan.Fits(LockChoice.Date(date))) ShowConfirm(date, false); });
        foot.Children.Add(button);
        // Tells the user about the earliest day before a day is picked, and that a lock can be
        // extended later once one is.
        foot.Children.Add(Caption(_picked is null ? LockWords.Earliest : LockWords.ExtendLater));
        return foot;

        // Every foot button is made full width here, so the different feet keep the same shape.
        Button Wide(string text, bool enabled, Action action)
        {
            var button = SleepKit.Primary(text, action);
            button.HorizontalAlignment = HorizontalAlignment.Stretch;
            button.IsEnabled = enabled;
            return button;
        }
        TextBlock Caption(string text) => Kit.Text(text, "SXCaption", "SXText3Brush");
    }

    /// <summary>Locked, until a day or until the key or card is shown: the padlock, when, and the way out.</summary>
    void LockedView(LockPhase phase, PolicyDocument policy, IReadOnlyList<LockWait> waits, DateTimeOffset now)
    {
        var head = new StackPanel { Spacing = 8, Margin = new(0, 24, 0, 0) };
        head.Children.Add(LockKit.Padlock());
        // The "locked on" line is shown only when the phase knows when the lock began.
        if (phase.Since is { } since)
        {
            var lockedOn = Centered(LockWords.LockedOn(SleepWords.Short(since, now)).ToUpperInvariant(), "SXOverline", "SXBrandInkBrush");
            lockedOn.Margin = new(0, 8, 0, 0);
            head.Children.Add(lockedOn);
        }
        var heading = Centered(LockWords.LockedTitle, "SXDisplay", "SXTextBrush");
        AutomationProperties.SetHeadingLevel(heading, AutomationHeadingLevel.Level2);
        head.Children.Add(heading);
        // A fixed lock says when it opens by itself. A sealed lock says that only the card, named
        // by its tag, or the key opens it.
        head.Children.Add(Centered(phase.Kind == LockPhaseKind.Locked && phase.Until is { } fixedEnd
            ? LockWords.OpensByItself(LockKit.Full(fixedEnd))
            : phase.Form == OpenerForm.Card ? LockWords.OnlyCardOpens(phase.Tag) : LockWords.OnlyKeyOpens, "SXBody", "SXText2Brush", 560));
        if (phase.Kind == LockPhaseKind.Locked && phase.Until is { } ends)
        {
            // The countdown gives units and amount, which are shown in that order inside the pill.
            var (units, amount) = LockModel.Countdown(ends, now);
            var countdown = SleepKit.Pill($"{units} {amount}", SleepKit.Hue.Brand, "\uE916");
            countdown.HorizontalAlignment = HorizontalAlignment.Center;
            countdown.Margin = new(0, 4, 0, 0);
            head.Children.Add(countdown);
            // Extending starts from the current end day. Passing false marks it as a lock that has
            // not ended.
            var extend = SleepKit.Primary(LockWords.ExtendLock, () => ShowExtend(ends, false));
            extend.HorizontalAlignment = HorizontalAlignment.Center;
            extend.Margin = new(0, 12, 0, 0);
            extend.IsEnabled = !_busy;
            head.Children.Add(extend);
        }
        else if (phase.Kind == LockPhaseKind.LockedBy && phase.Form == OpenerForm.Key)
        {
            var manual = SleepKit.Primary(KeyLockWords.EnterKey, () => ShowOpenKey());
            manual.HorizontalAlignment = HorizontalAlignment.Center;
            manual.Margin = new(0, 12, 0, 0);
            manual.IsEnabled = !_busy;
            head.Children.Add(manual);
        }
        else if (phase.Kind == LockPhaseKind.LockedBy && phase.Form == OpenerForm.Card)
        {
            var scan = SleepKit.Primary(CardWords.ShowCard, () => ShowOpenCard());
            scan.HorizontalAlignment = HorizontalAlignment.Center;
            scan.Margin = new(0, 12, 0, 0);
            scan.IsEnabled = !_busy;
            head.Children.Add(scan);
        }
        _content.Children.Add(head);

        var lower = new StackPanel { Spacing = 14, MaxWidth = 860, Margin = new(0, 24, 0, 0) };
        var waitsCard = WaitsCard(waits, now);
        if (waitsCard is not null) lower.Children.Add(waitsCard);
        lower.Children.Add(LockKit.HoldStrip(_wide));
        var emergency = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, HorizontalAlignment = HorizontalAlignment.Center };
        // With signed codes the lines point to entering a code. Without them they point to writing
        // to support. The line also differs for a fixed lock, a lost card and a lost key.
        var lostLine = Kit.Text(Codes
            ? phase.Kind == LockPhaseKind.Locked ? EmergencyWords.EmergencyLine
              : phase.Form == OpenerForm.Card ? EmergencyWords.LostCardLine : EmergencyWords.LostKeyLine
            : phase.Kind == LockPhaseKind.Locked ? LockWords.EmergencyLine
              : phase.Form == OpenerForm.Card ? LockWords.LostCardLine : LockWords.LostKeyLine, "SXCaption", "SXText3Brush");
        lostLine.VerticalAlignment = VerticalAlignment.Center;
        emergency.Children.Add(lostLine);
        // The link matches the line above it: a code sheet when codes are signed, otherwise the
        // support mail.
        emergency.Children.Add(Codes ? LockKit.Link(EmergencyWords.UseCode, ShowCode) : LockKit.Link(LockWords.WriteToSupport, WriteToSupport));
        lower.Children.Add(emergency);
        _content.Children.Add(lower);
    }

    /// <summary>The waits still counting in the policy, each with how it stands.</summary>
    static FrameworkElement? WaitsCard(IReadOnlyList<LockWait> waits, DateTimeOffset now)
    {
        // Returns null with no waits, and callers then leave the card out rather than showing an
        // empty heading.
        if (waits.Count == 0) return null;
        var panel = new StackPanel { Spacing = 8 };
        var heading = Kit.Fredoka(LockWords.WaitingTitle, 20, "SXTextBrush");
        AutomationProperties.SetHeadingLevel(heading, AutomationHeadingLevel.Level3);
        panel.Children.Add(heading);
        // Each wait is titled by its field name, with SleepWords.FallbackName passed as the
        // default, and valued by its phase relative to now.
        foreach (var wait in waits) panel.Children.Add(Line(FieldNames.Title(wait.Key, SleepWords.FallbackName), LockModel.WaitValue(wait.Phase, now), "SXSunInkBrush"));
        panel.Children.Add(Kit.Text(LockWords.WaitsCancel, "SXCaption", "SXText3Brush"));
        return SleepKit.Section(panel, new(20, 16, 20, 16));
    }

    /// <summary>One line: what it is and the figure beside it. Read as one line, so it is named as one.</summary>
    static FrameworkElement Line(string what, string value, string valueBrush)
    {
        var grid = new Grid { ColumnSpacing = 12 };
        grid.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        grid.Children.Add(Kit.Text(what, "SXLabel", "SXTextBrush"));
        var figure = Kit.Text(value, "SXLabel", valueBrush);
        figure.TextAlignment = TextAlignment.Right;
        Grid.SetColumn(figure, 1);
        grid.Children.Add(figure);
        // Screen readers read the label and the figure as one item, for example a wait name
        // followed by a comma and its value.
        AutomationProperties.SetName(grid, what + ", " + value);
        return grid;
    }

    /// <summary>The lock's day has passed: open it or lock again once the clock is trusted, with what stays on and the way out in an emergency.</summary>
    void Ended(DateTimeOffset at, IReadOnlyList<LockWait> waits, bool trusted, DateTimeOffset now)
    {
        var head = new StackPanel { Spacing = 8, Margin = new(0, 16, 0, 0) };
        head.Children.Add(new EmberView(150, EmberMood.Thinking, EmberStage.Bonfire, EmberPose.Idle, EmberWear.None) { HorizontalAlignment = HorizontalAlignment.Center });
        var heading = Centered(LockWords.EndedTitle, "SXHeadline", "SXTextBrush");
        AutomationProperties.SetHeadingLevel(heading, AutomationHeadingLevel.Level2);
        head.Children.Add(heading);

        // Opening or locking again is offered only on a trusted clock. Otherwise a note says the
        // lock opens once the time is checked.
        if (trusted)
        {
            head.Children.Add(Centered(LockWords.EndedLine, "SXBody", "SXText2Brush", 400));
            // The open task is discarded. OpenAsync reports failure through _problem and a redraw,
            // not by throwing to the button.
            var open = SleepKit.Secondary(LockWords.OpenTheLock, () => _ = OpenAsync());
            // Locking again starts from the day the lock ended. Passing true makes the confirm
            // sheet treat it as a new lock, not an extension.
            var again = SleepKit.Primary(LockWords.LockAgain, () => ShowExtend(at, true));
            // Both buttons share the same enabled state, so neither can start while a proposal is
            // running.
            open.IsEnabled = again.IsEnabled = !_busy;
            var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12, HorizontalAlignment = HorizontalAlignment.Center, Margin = new(0, 8, 0, 0) };
            actions.Children.Add(open);
            actions.Children.Add(again);
            head.Children.Add(actions);
        }
        else
        {
            var note = SleepKit.Callout(new(SleepWords.OpensOnceTimeChecked, CalloutHue.Brand, SleepGlyph.Check));
            note.MaxWidth = 420;
            note.HorizontalAlignment = HorizontalAlignment.Center;
            head.Children.Add(note);
        }
        // Shown in both branches, so an error from opening stays visible even if the clock then
        // stops being trusted.
        if (_problem is { } reason)
        {
            var note = SleepKit.Callout(new(reason, CalloutHue.Coral, SleepGlyph.Alert));
            note.MaxWidth = 420;
            note.HorizontalAlignment = HorizontalAlignment.Center;
            head.Children.Add(note);
        }
        _content.Children.Add(head);

        var column = new StackPanel { Spacing = 14 };
        var top = new StackPanel { Spacing = 8 };
        var heldHeading = Kit.Fredoka(LockWords.StaysOn, 20, "SXTextBrush");
        AutomationProperties.SetHeadingLevel(heldHeading, AutomationHeadingLevel.Level3);
        top.Children.Add(heldHeading);
        // Lists what stays on after the lock, each valued against the day the lock ended.
        foreach (var item in LockModel.Holds()) top.Children.Add(Line(item.What, LockModel.HoldValue(item, at), "SXText3Brush"));
        column.Children.Add(SleepKit.Section(top, new(20, 16, 20, 16)));
        var waitsCard = WaitsCard(waits, now);
        if (waitsCard is not null) column.Children.Add(waitsCard);
        var emergency = EmergencyCard();
        var grid = new Grid { ColumnSpacing = 16, RowSpacing = 14 };
        // Wide pages put the emergency card in a second equal column. Narrow pages move it to a
        // second row below.
        if (_wide)
        {
            grid.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
            Grid.SetColumn(emergency, 1);
        }
        else
        {
            grid.RowDefinitions.Add(new() { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new() { Height = GridLength.Auto });
            Grid.SetRow(emergency, 1);
        }
        emergency.VerticalAlignment = VerticalAlignment.Top;
        grid.Children.Add(column);
        grid.Children.Add(emergency);
        _content.Children.Add(grid);
    }

    FrameworkElement EmergencyCard()
    {
        var text = Kit.Stack(4, Kit.Text(LockWords.InAnEmergency, "SXSubtitle", "SXTextBrush"),
            Kit.Text(Codes ? EmergencyWords.CardLine : LockWords.EmergencyCardLine, "SXBody", "SXText2Brush"));
        // Like the locked view, this offers a code when the server signs codes and the support
        // mail otherwise.
        var link = Codes ? SleepKit.Secondary(EmergencyWords.UseCode, ShowCode) : SleepKit.Secondary(LockWords.WriteToSupport, WriteToSupport);
        link.VerticalAlignment = VerticalAlignment.Top;
        var grid = new Grid { ColumnSpacing = 16 };
        grid.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        grid.Children.Add(text);
        Grid.SetColumn(link, 1);
        grid.Children.Add(link);
        return SleepKit.Section(grid, new(20, 16, 20, 16));
    }

    /// <summary>
    /// Opens the default mail client on the support address. The launch is not awaited and its
    /// result is discarded.
    /// </summary>
    static void WriteToSupport() => _ = Launcher.LaunchUriAsync(new("mailto:support@helpdesk.example"));

    /// <summary>Whether the server signs emergency codes.</summary>
    bool Codes => _unlocks?.ServerSigns ?? false;

    /// <summary>The typing page, with whatever was already typed and what came back still on it.</summary>
    void ShowCodeFor(string? typed, EmergencyAnswer? shown)
    {
        // Copied to a local, so the null check and the use read the same inbox.
        var unlocks = _unlocks;
        if (unlocks is null) return;
        // The typed text and the last answer are passed back in, so the sheet can be reopened
        // where it left off.
        Show(SleepSheet.EmergencyCode(unlocks.SendCodeAsync, CloseSheet, typed, shown));
    }

    void ShowCode() => ShowCodeFor(null, null);

    /// <summary>Whether a key lock can be offered here.</summary>
    bool KeyOffered => KeyLockModel.Offered(UnlockInbox.Live, Codes);

    void ShowMakeKey() => ShowMakeKey(KeyStep.Save, null);

    void ShowMakeKey(KeyStep start, Func<string, string?>? fill)
    {
        // Checked again when the sheet is about to open, since the offer may have lapsed since the
        // button was drawn.
        if (!KeyOffered) return;
        Show(SleepSheet.KeyLock(SealAsync, CloseSheet, start, fill));
    }

    /// <summary>Puts a key or card into the policy. The plan is looked up again here: it may have changed while the sheet was open.</summary>
    async Task<string?> SealAsync(LockOpener opener)
    {
        // Returns null on success and a message otherwise, which the sheet shows. The refusal, the
        // offer and the plan are all checked before anything is sent.
        if (Refusal() is { } refusal) return refusal;
        var card = opener.Form == OpenerForm.Card;
        if (!(card ? CardOffered : KeyOffered) || !KeyLockModel.CanMake(Plan(), DateTimeOffset.Now)) return LockWords.DidntLock;
        _busy = true;

        // The edit runs against a fresh copy of the policy inside Ask. The tag, "card" or "key",
        // becomes part of the request id.
        var outcome = await Ask(policy => KeyLockModel.Sealing(policy, opener, DateTimeOffset.Now), card ? "card" : "key");
        // Acceptance alone is not enough. The sealed opener must also appear in the watcher's
        // policy, which ReadsBackAsync polls for.
        var stored = outcome is { Outcome: "accepted" } && await ReadsBackAsync(() => KeyLockModel.IsSealed(_watcher.Policy, opener));
        _busy = false;
        // Clears the key so the page shows the sealed state, or shows the buttons enabled again
        // after a failure.
        _drawn = null;
        Draw();
        if (stored) return null;
        // No outcome at all means the watcher could not be reached. Any other failure, including
        // an accepted change that never read back, counts as not locked.
        return outcome is null ? LockWords.NotAnswering : LockWords.DidntLock;
    }

    /// <summary>Whether the change just written reads back, refreshing a few times before giving up.</summary>
    async Task<bool> ReadsBackAsync(Func<bool> done)
    {
        // Checks, refreshes and waits 200 ms up to 15 times, about three seconds plus refresh
        // time. A final check after the loop gives 16 checks in all.
        for (var n = 0; n < 15; n++)
        {
            if (done()) return true;
            await _watcher.RefreshAsync();
            await Task.Delay(200);
        }
        return done();
    }

    void ShowOpenKey(OpenKeyPage page = OpenKeyPage.Open, string? typed = null, ProofAnswer? shown = null)
    {
        // Offers the code sheet when codes are signed and support mail otherwise. Choosing a code
        // closes this sheet before opening that one.
        Show(SleepSheet.OpenKeyLock(OpenWithKeyAsync, Codes,
            () => { CloseSheet(); ShowCode(); },
            WriteToSupport, CloseSheet, page, typed, shown));
    }

    /// <summary>What a proof that was sent did, said in words this account holder can act on.</summary>
    async Task<ProofAnswer> OpenWithKeyAsync(string proof)
    {
        // A refusal is answered as NotOpened without sending the proof.
        if (Refusal() is not null) return ProofAnswer.NotOpened;
        _busy = true;
        // Sends the proof with the opening edit under the "key-open" tag. The card sheet uses this
        // same method.
        var outcome = await Ask(KeyLockModel.Opening, "key-open", proof);
        _busy = false;
        _drawn = null;
        Draw();
        // The outcome string and fields pass to KeyLockModel.Answer, as null when there was no
        // answer.
        return KeyLockModel.Answer(outcome?.Outcome, outcome?.Fields);
    }

    /// <summary>Whether a card lock can be offered here.</summary>
    bool CardOffered => CardLockModel.Offered(UnlockInbox.Live, Codes);
    async Task FindCameraAsync()
    {
        // Set to true before the search. It is replaced by whether any camera came back, and the
        // key includes it, so the redraw reflects the result.
        _cameraFound = true;
        var found = await ((ICardFrames)new CardCamera()).CamerasAsync();
        _cameraFound = found.Count > 0;
        _drawn = null;
        Draw();
    }

    /// <summary>A sample card, scaled down for the offer.</summary>
    static FrameworkElement SampleCard(CardLook look, double scale)
    {
        // A sample card with masked digits and today's date. The module string is fixed and only
        // drawn.
        var card = CardArt.Card(look, "• • • •", DateTimeOffset.Now, CardCode.Modules("KIP1:7F3K:ABCDEFGHJKLMNPQRSTUVWXYZ2"));
        card.RenderTransform = new ScaleTransform { ScaleX = scale, ScaleY = scale };
        // A render transform does not change layout size, so the canvas is sized to the scaled
        // card, which is 326 by 211 at full size. At 0.60 that is 195.6 by 126.6.
        return new Canvas { Width = 326 * scale, Height = 211 * scale, HorizontalAlignment = HorizontalAlignment.Left, Children = { card } };
    }

    void ShowMakeCard() => ShowMakeCard(CardStep.Make, CardLook.Ember);

    void ShowMakeCard(CardStep start, CardLook look)
    {
        if (!CardOffered) return;
        // Offers a way over to the key sheet only when a key lock is offered. That choice closes
        // this sheet first.
        Show(SleepSheet.CardLock(SealAsync, CloseSheet, KeyOffered ? () => { CloseSheet(); ShowMakeKey(); } : null, start, look));
    }

    void ShowOpenCard(OpenCardPage page = OpenCardPage.Open, ProofAnswer? shown = null)
    {
        // Passes a getter, so the sheet reads the current opener from the live policy each time
        // rather than a copy taken now.
        Show(SleepSheet.OpenCardLock(OpenWithKeyAsync, () => _watcher.Policy?.Locks.Opener, Codes,
            () => { CloseSheet(); ShowCode(); },
            WriteToSupport, CloseSheet, page, shown));
    }

    /// <summary>Proposes an edit of the policy, re-read and re-edited once if the copy it was made from was stale.</summary>
    async Task<ProtectionOutcome?> Ask(Func<PolicyDocument, PolicyDocument?> edit, string what, string? proof = null)
    {
        ProtectionOutcome? outcome = null;
        // Tries at most twice. Each attempt copies the latest policy, so a stale copy is edited
        // again, and an outcome other than stale returns at once.
        for (var attempt = 0; attempt < 2; attempt++)
        {
            var draft = _watcher.Policy?.Copy();
            // Returns null when there is no policy or the edit refuses it. Callers treat that like
            // no answer.
            if (draft is null || edit(draft) is not { } edited) return null;
            // Each attempt gets its own request id, made from the tag and a new GUID written as 32
            // hex digits.
            outcome = await _watcher.ProposeAsync(edited, $"protect-lock-{what}-{Guid.NewGuid():N}", null, proof);
            if (outcome?.Outcome != "stale") return outcome;
        }
        return outcome;
    }

    void ShowConfirm(DateTimeOffset end, bool extending) =>
        Show(SleepSheet.LockConfirm(end, extending, DateTimeOffset.Now, () => LockAsync(end), CloseSheet));

    void ShowExtend(DateTimeOffset until, bool ended)
    {
        var now = DateTimeOffset.Now;
        // The extend plan is worked out from the current end day and the plan as it stands now.
        var plan = LockModel.ExtendPlan(until, Plan(), now);
        // The chosen day goes to the confirm sheet. It counts as extending only when the lock has
        // not ended.
        Show(SleepSheet.LockExtend(plan, until, ended, now, Refusal(), at => ShowConfirm(at, !ended), CloseSheet));
    }

    async Task<string?> LockAsync(DateTimeOffset end)
    {
        if (Refusal() is { } refusalLockAsync) return refusalLockAsync;
        var now = DateTimeOffset.Now;
        if (_watcher.Policy is not { } current) return LockWords.NotAnswering;
        // A policy that is not locked now gets a new-lock plan. A locked one gets an extend plan
        // from its current end day, which must be set when IsLocked is true.
        var plan = !current.Locks.IsLocked(now) ? LockModel.NewPlan(Plan(), now) : LockModel.ExtendPlan(current.Locks.UninstallUntil!.Value, Plan(), now);
        // A dry run against the current policy, so a day the plan does not allow fails at once
        // without sending anything.
        if (LockModel.Locking(LockChoice.Date(end), plan, current, now) is null) return LockWords.DidntLock;
        _busy = true;
        // The edit runs again on the fresh copy inside Propose, with its own now, since the policy
        // may have moved since the dry run.
        var onward = await Propose(policy => LockModel.Locking(LockChoice.Date(end), plan, policy, DateTimeOffset.Now), "lock");
        _busy = false;
        _drawn = null;
        Draw();
        // Only acceptance counts as success. Waiting and refused both report that the lock did not
        // take.
        return onward switch { SleepOutcome.Accepted => null, SleepOutcome.Unreachable => LockWords.NotAnswering, _ => LockWords.DidntLock };
    }

    async Task OpenAsync()
    {
        // A refusal is shown in the ended view through _problem instead of starting a proposal.
        if (Refusal() is { } refusalOpenAsync) { _problem = refusalOpenAsync; _drawn = null; Draw(); return; }
        _busy = true;
        _problem = null;
        _drawn = null;
        // Redraws before awaiting, so the buttons are disabled and any old error is gone while the
        // proposal runs.
        Draw();
        var outcome = await Propose(policy => LockModel.Opening(policy, DateTimeOffset.Now), "open");
        _busy = false;
        // SleepWords.Outcome turns the outcome into text, and its Text is read only when it is not
        // null. A null result clears the error.
        _problem = SleepWords.Outcome(outcome, DateTimeOffset.Now)?.Text;
        _drawn = null;
        Draw();
    }

    async Task<SleepOutcome> Propose(Func<PolicyDocument, PolicyDocument?> edit, string what)
    {
        // A refusal returns Refused with no end time.
        if (Refusal() is not null) return new SleepOutcome.Refused(null);
        for (var attempt = 0; attempt < 2; attempt++)
        {
            var draft = _watcher.Policy?.Copy();
            // A missing policy or an edit that declines it is reported as unreachable.
            if (draft is null || edit(draft) is not { } edited) return new SleepOutcome.Unreachable();
            var result = await _watcher.ProposeAsync(edited, $"protect-lock-{what}-{Guid.NewGuid():N}", null);
            switch (result?.Outcome)
            {
                case "accepted": return new SleepOutcome.Accepted();
                // Waiting and refused both carry the end time the watcher returned.
                case "waiting": return new SleepOutcome.Waiting(result.Until);
                // On stale, the loop copies the latest policy and tries again. Two stale answers
                // end as unreachable.
                case "stale": continue;
                case null: return new SleepOutcome.Unreachable();
                default: return new SleepOutcome.Refused(result.Until);
            }
        }
        return new SleepOutcome.Unreachable();
    }

    void Show(FrameworkElement sheet)
    {
        // Only one sheet is shown at a time. A new one replaces the old one rather than stacking
        // on it.
        if (_sheet is not null) _root.Children.Remove(_sheet);
        _sheet = sheet;
        _root.Children.Add(sheet);
    }

    void CloseSheet()
    {
        // Does nothing when no sheet is open, so closing twice is harmless.
        if (_sheet is null) return;
        _root.Children.Remove(_sheet);
        _sheet = null;
    }

    void SetWay(LockWay way)
    {
        _way = way;
        // Draw is called without clearing _drawn. This works because _way is in the key, so a new
        // way always rebuilds.
        Draw();
    }

    void PickDay(DateTimeOffset at)
    {
        // _picked is in the draw key, so setting it changes the key and Draw rebuilds.
        _picked = at;
        Draw();
    }

    void ChooseDay(DateTimeOffset chosen)
    {
        // Does the same as PickDay, setting the day and redrawing.
        _picked = chosen;
        Draw();
    }
}
