/*
 * Builds the sleep page as a scrolling column with a dock pinned over its bottom edge, and redraws
 * every part from the watcher's policy whenever the policy, the account or a 30-second clock
 * changes. Edits from the band, the typed-time flyouts, the app tiles and the chooser each produce
 * a SleepDraft, which is shown in place of the saved rule until it is saved or dropped. Commit
 * asks SaveVerdict whether the draft can be saved now, is held, or must wait, and Save sends it
 * through Propose, which retries once on a stale answer. Dock requests go through confirmation
 * sheets and Change instead, and do not touch the draft. Only one sheet overlays the page at a
 * time.
 */
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using CalneTo.App.Pages;
using CalneTo.App.Shell;
using CalneTo.App.Services;
using CalneTo.Core.Journey;
using CalneTo.Core.Languages;
using CalneTo.Core.Policy;
using CalneTo.Core.SleepMode;

namespace CalneTo.App.SleepMode;

/// <summary>
/// The sleep mode page: the heading, the night's sentence, the band with the sleeping
/// Ember, the dock's switch, and the apps let through at night.
/// </summary>
public sealed class SleepPage : UserControl
{
    private readonly ProtectionWatcher _watcher;
    private readonly Account _account;
    private readonly Action _back;
    /// <summary>
    /// Started once in the constructor. Both the Loaded handler and the chooser sheet await this
    /// same task, so the app list is fetched a single time.
    /// </summary>
    private readonly Task<IReadOnlyList<PickableApp>> _loading;
    private readonly Grid _root = new();
    private readonly ContentControl _header = new() { HorizontalContentAlignment = HorizontalAlignment.Stretch };
    private readonly ContentControl _sentence = new() { HorizontalContentAlignment = HorizontalAlignment.Stretch };
    private readonly TextBlock _status;
    private readonly StackPanel _rules = new();
    private readonly StackPanel _answers = new();
    private readonly ContentControl _allowed = new() { HorizontalContentAlignment = HorizontalAlignment.Stretch };
    private readonly StackPanel _content = new();
    private readonly TextBlock _waiting;
    /// <summary>
    /// Shared with the band, which shows it; DrawBand sets its mood on every draw.
    /// </summary>
    private readonly EmberView _sleeper = new(92, EmberMood.Sleepy, EmberStage.Bonfire);
    private readonly Border _bandCard;
    private readonly NightBand _band;
    /// <summary>
    /// Added to _root after the scroll viewer, so it sits above the scrolling content.
    /// </summary>
    private readonly ContentControl _dock = new() { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(0, 0, 0, 20) };
    /// <summary>
    /// Calls Draw every 30 seconds so the band's "now" marker and the status line follow the clock.
    /// It is stopped on Unloaded.
    /// </summary>
    private readonly DispatcherQueueTimerHolder _clock;

    /// <summary>
    /// Empty until _loading completes. Until then, names fall back to SleepWords.FallbackName and
    /// no suggestions pass the filter in DrawAllowed.
    /// </summary>
    private IReadOnlyList<PickableApp> _apps = [];
    /// <summary>
    /// The one overlay currently on _root. Show replaces it and CloseSheet removes it.
    /// </summary>
    private FrameworkElement? _sheet;

    /// <summary>The rule in hand while someone edits it; null is the rule itself.</summary>
    private SleepDraft? _draft;
    /// <summary>What a drop or a typed time did not keep, and why.</summary>
    private SleepNote? _note;
    /// <summary>What the last request answered.</summary>
    private SleepOutcome? _outcome;
    /// <summary>
    /// True while a Save request is in flight. It disables the band and the tile grid, and keeps
    /// PolicyChanged from dropping the draft being saved.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// True while Change runs; the dock is drawn disabled during that time.
    /// </summary>
    private bool _dockBusy;
    /// <summary>
    /// The last sleep rule taken from the policy. Only a rule that differs from it by Equals counts
    /// as a change, so other policy updates leave the draft alone.
    /// </summary>
    private Core.Policy.Sleep? _seen;
    /// <summary>
    /// Cache key for the sentence. The sentence is rebuilt only when either time, the on state or
    /// the theme changes.
    /// </summary>
    private string? _sentenceKey;

    public SleepPage(ProtectionWatcher watcher, Account account, Action back)
    {
        _watcher = watcher;
        _account = account;
        _back = back;
        _status = new TextBlock
        { Style = (Style)Application.Current.Resources["SXBody"], FontSize = 17, LineHeight = 26, Foreground = SleepKit.B("SXText3Brush") };
        _waiting = new TextBlock
        { Style = (Style)Application.Current.Resources["SXBody"], FontSize = 17, LineHeight = 26, Foreground = SleepKit.B("SXText3Brush"), Text = Lang.T("Every app rests at night, except the ones you let through.") };

        // Dragged follows the handles live without saving; Released saves.
        _band = new NightBand(_sleeper, Dragged, Released);
        var hint = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(16, 0, 0, 0) };
        hint.Children.Add(SleepKit.Glyph("\uE8AB", 12, SleepKit.B("SXText3Brush"), true));
        hint.Children.Add(Kit.Text(Lang.T("Drag the moon or the sun, or click a time to type it. It saves when you let go."), "SXCaption", "SXText3Brush"));
        _bandCard = SleepKit.Section(Kit.Stack(8, _band, hint), new Thickness(12, 12, 12, 24));
        _bandCard.Margin = new Thickness(0, 28, 0, 0);

        _rules.Spacing = 12;
        _answers.Spacing = 0;
        _allowed.Margin = new Thickness(0, 40, 0, 0);

        _content.Children.Add(new StackPanel { Spacing = 8, Children = { _sentence, _status } });
        _content.Children.Add(_rules);
        _content.Children.Add(_bandCard);
        _content.Children.Add(_answers);
        _content.Children.Add(_allowed);

        var column = new StackPanel { MaxWidth = 1120 };
        _header.Margin = new Thickness(0, 0, 0, 16);
        column.Children.Add(_header);
        column.Children.Add(_waiting);
        column.Children.Add(_content);

        var frame = new Grid { Padding = Kit.FramePadding(94) };
        frame.Children.Add(column);
        _root.Children.Add(new ScrollViewer { Content = frame, HorizontalScrollMode = ScrollMode.Disabled, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        _root.Children.Add(_dock);

        Content = _root;

        // Alt+Left goes back. The event is marked handled so it does not travel further.
        var accelerator = new KeyboardAccelerator { Key = Windows.System.VirtualKey.Left, Modifiers = Windows.System.VirtualKeyModifiers.Menu };
        accelerator.Invoked += (_, e) => { e.Handled = true; _back(); };
        KeyboardAccelerators.Add(accelerator);

        watcher.Changed += PolicyChanged;
        account.Changed += Draw;
        _clock = new DispatcherQueueTimerHolder(DispatcherQueue, TimeSpan.FromSeconds(30), Draw);
        // All three subscriptions made above are undone when the page unloads.
        Unloaded += (_, _) => { watcher.Changed -= PolicyChanged; account.Changed -= Draw; _clock.Stop(); };

        _loading = SleepApps.LoadAsync();
        // The first Draw below runs with no apps loaded; this second Draw fills in names, icons
        // and suggestions once the load finishes.
        Loaded += async (_, _) => { _apps = await _loading; Draw(); };
        Draw();
        // Fire and forget. Draw is hooked to account.Changed, so the page redraws whenever the
        // account reports a change.
        _ = account.RefreshPlanAsync();
    }

    private Core.Policy.Sleep? Held => _watcher.Policy?.Sleep;

    /// <summary>
    /// The draft while an edit is in hand, otherwise a fresh draft built from the saved rule. It is
    /// null only when there is neither a draft nor a policy.
    /// </summary>
    private SleepDraft? Latest => _draft ?? (_watcher.Policy is { } policy ? SleepDraft.Of(policy.Sleep) : null);

    private void PolicyChanged()
    {
        if (Held is { } held && (_seen is null || !_seen.Equals(held)))
        {
            // The stored copy is used only for the comparison above.
            _seen = held.Copy();
            // A save in flight keeps showing its edited values; Save clears the draft itself once
            // the answer arrives.
            if (!_busy) _draft = null;
        }
        Draw();
    }

    // ----- drawing ---------------------------------------------------------------------

    private void Draw()
    {
        var policy = _watcher.Policy;
        var now = DateTimeOffset.Now;

        _header.Content = Header(policy);
        // Without a policy, only the header and the waiting line show.
        _waiting.Visibility = policy is null ? Visibility.Visible : Visibility.Collapsed;
        _content.Visibility = policy is null ? Visibility.Collapsed : Visibility.Visible;

        // The mode is null without a policy. The second argument is true for accounts without
        // Warrior, and the switch is enabled only when there is a policy and no dock change is
        // running.
        _dock.Content = SleepKit.Dock(
            policy is null ? null : SleepModeRules.Mode(policy.Sleep, now),
            !_account.Warrior,
            policy is not null && !_dockBusy,
            Request);

        if (policy is null) return;

        // Every part below draws the draft when one exists, so unsaved edits show everywhere at
        // once.
        var current = _draft ?? SleepDraft.Of(policy.Sleep);
        DrawWords(policy, current, now);
        DrawRules(policy, now);
        DrawBand(policy, current, now);
        DrawAnswers(policy, now);
        DrawAllowed(current);
    }

    private FrameworkElement Header(PolicyDocument? policy)
    {
        FrameworkElement? badge = null;
        // A missing policy counts as not on, because the test is "!= true". The badge therefore
        // shows for non-Warrior accounts until sleep is switched on.
        if (!_account.Warrior && policy?.Sleep.On != true)
        {
            var stars = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5 };
            stars.Children.Add(new Microsoft.UI.Xaml.Shapes.Path
            {
                Data = FirstRun.Pieces.Geometry("M1.5,4.5 L5,8 L8,2.5 L11,8 L14.5,4.5 L13.3,12 L2.7,12 Z M2.7,13 L13.3,13 L13.3,14.8 L2.7,14.8 Z"),
                Fill = SleepKit.B("SXSunInkBrush"), Stretch = Stretch.Uniform, Width = 11, Height = 11,
                VerticalAlignment = VerticalAlignment.Center
            });
            stars.Children.Add(Kit.Nunito(Lang.T("Warrior"), 13, FontWeights.Black, "SXSunInkBrush", false));
            badge = new Border
            {
                Background = SleepKit.B("SXSunTintBrush"), CornerRadius = new CornerRadius(10),
                Padding = new Thickness(9, 3, 9, 4),
                Child = stars
            };
            AutomationProperties.SetName(badge, Lang.T("A Warrior power"));
        }
        return Kit.PushedHeader(Kit.Header(SleepWords.Title, trailing: badge), _back);
    }

    private void DrawWords(PolicyDocument policy, SleepDraft current, DateTimeOffset now)
    {
        var from = SleepWords.Minute(current.From);
        var to = SleepWords.Minute(current.To);
        // Built from the formatted times, so two minutes that format alike do not trigger a
        // rebuild.
        var key = $"{from}|{to}|{policy.Sleep.On}|{Theme.Current}";
        if (key != _sentenceKey)
        {
            _sentenceKey = key;
            _sentence.Content = SleepKit.Sentence(Lang.T("Every night, {0} to {1}"),
                [
                    ("bedtime", from, Lang.F("Bedtime, {0}. Type a time", from)),
                    ("wake", to, Lang.F("Wake up, {0}. Type a time", to))
                ],
                44,
                SleepKit.B(policy.Sleep.On ? "SXBrandInkBrush" : "SXText2Brush"),
                id => Editor(id == "wake" ? Edge.Wake : Edge.Bedtime, id == "wake" ? current.To : current.From));
        }
        // Updated on every draw, even when the sentence is reused from the cache.
        _status.Text = SleepWords.StatusLine(policy.Sleep, current, now);
    }

    private void DrawRules(PolicyDocument policy, DateTimeOffset now)
    {
        _rules.Children.Clear();
        // The top margin is set only when a callout is shown, so an empty section leaves no gap.
        _rules.Margin = new Thickness(0);
        if (SleepWords.Rules(policy, now) is { } rules)
        {
            _rules.Margin = new Thickness(0, 16, 0, 0);
            _rules.Children.Add(SleepKit.Callout(rules));
        }
    }

    private void DrawBand(PolicyDocument policy, SleepDraft current, DateTimeOffset now)
    {
        _sleeper.Mood = policy.Sleep.On ? EmberMood.Happy : EmberMood.Sleepy;
        var from = SleepWords.Minute(current.From);
        var to = SleepWords.Minute(current.To);
        // Tick labels run every 180 minutes from 720 (noon) through 0 (midnight) and back to 720.
        // The band thus covers one noon-to-noon day with the night in the middle.
        _band.Update(
            current.From, current.To, policy.Sleep.On,
            SleepModeRules.MinuteOfDay(now),
            Lang.F("Now {0}", SleepWords.Time(now)),
            [.. new[] { 720, 900, 1080, 1260, 0, 180, 360, 540, 720 }.Select(m => SleepWords.Hour(m))],
            Lang.F("The night on a band of the day, from {0} to {1}", from, to),
            Lang.T("Bedtime"), Lang.T("Wake up"), m => SleepWords.Minute(m));
        // The handles cannot be moved while a save is running.
        _band.Enabled = !_busy;
    }

    private void DrawAnswers(PolicyDocument policy, DateTimeOffset now)
    {
        _answers.Children.Clear();
        // Callouts appear in a fixed order: the note, then the last outcome, then a live wait.
        // Answer skips any that are null.
        if (_note is { } note) Answer(SleepWords.Note(note, now));
        Answer(SleepWords.Outcome(_outcome, now));
        var pending = WaitPhase.Of(PolicyField.Sleep, policy, now);
        if (pending.IsLive) Answer(SleepWords.Wait(pending, now));
    }

    /// <summary>
    /// Uses a linear lookup over the loaded apps. An id that is not loaded, or not known, gets the
    /// fallback name.
    /// </summary>
    private string AppName(string id) => _apps.FirstOrDefault(a => a.Id == id)?.Name ?? SleepWords.FallbackName(id);

    private void DrawAllowed(SleepDraft current)
    {
        // Suggestions are limited to apps that are not yet allowed and are present among the
        // loaded apps, so none show before the load finishes.
        var suggestions = SleepDraft.Suggested.Where(id => !current.AllowApps.Contains(id) && _apps.Any(a => a.Id == id)).ToList();
        var tiles = new List<FrameworkElement>();
        foreach (var app in current.AllowApps)
            tiles.Add(SleepKit.AppTile(AppName(app), SleepKit.AppIcon(app, AppName(app), 64), null, false, false,
                null, () => Toggle(app), Lang.T("Stop letting it through"), null));
        foreach (var app in suggestions)
            tiles.Add(SleepKit.AppTile(AppName(app), SleepKit.AppIcon(app, AppName(app), 64), Lang.T("Suggested"), true, true,
                () => Toggle(app), null, "", Lang.T("Lets it through at night")));
        // Always the last tile; it opens the chooser.
        tiles.Add(SleepKit.AppTile(Lang.T("Add an app"), SleepKit.AddIcon(64), null, false, false, ShowChooser, null, ""));

        var grid = SleepKit.TileGrid(tiles, 120, 4);
        // Blocks taps on the tiles while a save is in flight.
        grid.IsHitTestVisible = !_busy;
        var section = new StackPanel { Spacing = 16, Children =
        {
            SleepKit.SectionLabel(SleepWords.AllowedTitle(current.AllowApps.Count)),
            grid
        } };
        // Shown only when there is nothing allowed and nothing to suggest.
        if (current.AllowApps.Count == 0 && suggestions.Count == 0)
            section.Children.Add(Kit.Text(Lang.T("No apps allowed yet. Calls and messages wait till morning unless you add them."), "SXCaption", "SXText3Brush"));
        section.Children.Add(Kit.Text(SleepWords.AlwaysOpen, "SXBody", "SXText3Brush"));
        _allowed.Content = section;
    }

    // ----- editing ---------------------------------------------------------------------

    private void Dragged(int from, int to)
    {
        // A drag only updates the draft, the words and the answers. The band moves by itself,
        // nothing is saved, and any earlier note is cleared.
        if (Latest is not { } current || _watcher.Policy is not { } policy) return;
        _draft = current.WithNight(from, to);
        _note = null;
        DrawWords(policy, _draft, DateTimeOffset.Now);
        DrawAnswers(policy, DateTimeOffset.Now);
    }

    private void Released(int from, int to)
    {
        if (Latest is not { } current) return;
        // Commits the same conversion that Dragged shows, built from the latest rule.
        Commit(current.WithNight(from, to));
    }

    private enum Edge { Bedtime, Wake }

    private Flyout Editor(Edge edge, int minute)
    {
        var name = edge == Edge.Bedtime ? Lang.T("Bedtime") : Lang.T("Wake up");
        // The value stays at the starting minute until the picker reports a new time. The changed
        // flag then makes closing the flyout commit it.
        var typed = minute;
        var changed = false;
        var picker = new TimePicker
        {
            Time = TimeSpan.FromMinutes(minute),
            MinuteIncrement = 1,
            ClockIdentifier = System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.ShortTimePattern.Contains('t', StringComparison.Ordinal)
                ? "12HourClock" : "24HourClock",
            MinWidth = 0
        };
        AutomationProperties.SetName(picker, name);
        picker.SelectedTimeChanged += (_, e) =>
        {
            if (e.NewTime is not { } time) return;
            // Whole minutes wrapped into one day; for example, 23:30 gives 1410.
            typed = (int)time.TotalMinutes % 1440;
            changed = true;
        };
        var flyout = new Flyout();
        // Done only hides the flyout. The Closed handler commits the time, so dismissing the
        // flyout any other way commits it too.
        var done = SleepKit.Primary(Lang.T("Done"), flyout.Hide);
        flyout.Content = new StackPanel { Spacing = 12, Padding = new Thickness(4), Children =
        {
            Kit.Text(name, "SXLabel", "SXText2Brush"),
            new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12, Children = { picker, done } }
        } };
        flyout.Closed += (_, _) => { if (changed) Typed(edge, typed); };
        return flyout;
    }

    private void Typed(Edge edge, int minute)
    {
        if (Latest is not { } current) return;
        // Only the edited edge moves; the other keeps its value from the latest rule.
        var next = edge == Edge.Bedtime
            ? current.WithNight(minute, current.To)
            : current.WithNight(current.From, minute);
        // A night whose length does not fit is not saved. It leaves a Length note and the current
        // draft unchanged.
        if (!next.LengthFits)
        {
            _note = new SleepNote.Length();
            Draw();
            return;
        }
        Commit(next);
    }

    private void Toggle(string id)
    {
        if (Latest is not { } current) return;
        Commit(current.Toggle(id));
    }

    // ----- the chooser -----------------------------------------------------------------

    private void ShowChooser()
    {
        if (Latest is not { } current) return;
        void addPicked(IReadOnlySet<string> picked)
        {
            CloseSheet();
            if (Latest is not { } latest) return;
            // Rereads Latest at pick time, because the rule may have changed while the sheet was
            // open.
            Commit(latest with { AllowApps = SleepDraft.Chosen(latest.AllowApps, picked, AppName) });
        }
        // The chooser receives an ordinal set of the ids already allowed.
        Show(SleepSheet.Chooser(_loading, current.AllowApps.ToHashSet(StringComparer.Ordinal), addPicked, CloseSheet));
    }

    // ----- saving ----------------------------------------------------------------------

    private void Commit(SleepDraft next)
    {
        if (_watcher.Policy is not { } policy)
        {
            // Without a policy there is nothing to compare against, so the edit is dropped.
            _draft = null;
            Draw();
            return;
        }
        // Clears the answers from earlier attempts before judging this one.
        _note = null;
        _outcome = null;
        var now = DateTimeOffset.Now;
        // Judges the policy as it is against the same policy with this draft applied.
        var verdict = SaveVerdict.Of(PolicyField.Sleep, policy, next.Applied(policy), now);
        switch (verdict.Kind)
        {
            case SaveVerdictKind.Unchanged:
                _draft = null;
                break;
            case SaveVerdictKind.SavesNow:
                _ = Save(next);
                return;
            case SaveVerdictKind.Held:
                _draft = null;
                var until = verdict.Until ?? now;
                // The note is Strict when the hold ends exactly when the sleep rule's own hold
                // ends at trusted time, and Held otherwise. A missing Until falls back to now.
                _note = policy.Sleep.HeldUntil(TrustedNow.Trusted(now)) == until
                    ? new SleepNote.Strict(until)
                    : new SleepNote.Held(until);
                break;
            case SaveVerdictKind.Waits:
                var phase = WaitPhase.Of(PolicyField.Sleep, policy, now);
                // A finished wait saves straight away. A running wait drops the edit and notes
                // when it ends.
                if (phase.Kind == WaitPhaseKind.Ready)
                {
                    _ = Save(next);
                    return;
                }
                if (phase.Kind == WaitPhaseKind.Running && phase.EndsAt is { } endsAt)
                {
                    _draft = null;
                    _note = new SleepNote.WaitRuns(endsAt);
                    break;
                }
                // With no wait under way, the draft stays visible behind a sheet that asks whether
                // to start one. Confirming saves it; cancelling drops it and redraws.
                _draft = next;
                Show(SleepSheet.StartWait(
                    () => { CloseSheet(); _ = Save(next); },
                    () => { CloseSheet(); _draft = null; Draw(); }));
                break;
        }
        // Reached by every path that does not save immediately.
        Draw();
    }

    private async Task Save(SleepDraft next)
    {
        _draft = next;
        _busy = true;
        Draw();
        // The draft is applied to a copy of the policy inside Propose.
        var outcome = await Propose(next.Apply, "night");
        _busy = false;
        // The draft is cleared whatever the answer; the saved rule returns through PolicyChanged.
        _draft = null;
        // An accepted save shows nothing. Waiting becomes a WaitStarted note, and any other
        // outcome becomes the outcome callout.
        if (outcome is not SleepOutcome.Accepted)
            if (outcome is SleepOutcome.Waiting waiting) _note = new SleepNote.WaitStarted(waiting.Until);
            else _outcome = outcome;
        Draw();
    }

    /// <summary>One write; a stale answer is tried once more before it gives up.</summary>
    private async Task<SleepOutcome> Propose(Action<PolicyDocument> edit, string what)
    {
        // At most two attempts. Each one copies the watcher's current policy, so a retry after
        // "stale" builds on the newer document. Two stale answers in a row end as Unreachable.
        for (var attempt = 0; attempt < 2; attempt++)
        {
            if (_watcher.Policy?.Copy() is not { } proposal) return new SleepOutcome.Unreachable();
            edit(proposal);
            // Each attempt sends its own request id: "sleep-", the kind of change, "-", then a
            // fresh Guid as 32 hex digits.
            var decision = await _watcher.ProposeAsync(proposal, $"sleep-{what}-{Guid.NewGuid():N}");
            switch (decision?.Outcome)
            {
                case "accepted": return new SleepOutcome.Accepted();
                case "waiting": return new SleepOutcome.Waiting(decision.Until);
                case "stale": continue;
                // No decision at all is treated as unreachable; any outcome word not listed above
                // counts as a refusal.
                case null: return new SleepOutcome.Unreachable();
                default: return new SleepOutcome.Refused(decision.Until);
            }
        }
        return new SleepOutcome.Unreachable();
    }

    // ----- the dock --------------------------------------------------------------------

    private void Request(SleepModeSwitch to)
    {
        if (_watcher.Policy is not { } policy) return;
        var now = DateTimeOffset.Now;
        var mode = SleepModeRules.Mode(policy.Sleep, now);
        // Choosing the mode that is already in force does nothing.
        if (to == mode) return;
        // Without Warrior, a move to Strict and any move away from Off open the upgrade offer
        // instead. Such an account can only turn sleep off or step down from Strict to On.
        if (!_account.Warrior && (to == SleepModeSwitch.Strict || mode == SleepModeSwitch.Off))
        {
            Show(SleepSheet.WarriorOffer(() => { CloseSheet(); CalneTo.App.Plans.PlansDoor.Open("sleep"); }, CloseSheet));
            return;
        }

        var summary = SleepSummary.Of(policy.Sleep, _apps);
        switch (to)
        {
            case SleepModeSwitch.Strict:
                // The plan is Unknown while the account has not reported one.
                var asks = LockPlan.New(now, _account.Plan ?? WarriorPlan.Unknown);
                Show(SleepSheet.Strict(summary, asks, now,
                    until => { CloseSheet(); _ = Change(p => SleepModeRules.Strict(p, until), "strict"); },
                    CloseSheet));
                break;
            case SleepModeSwitch.On when mode == SleepModeSwitch.Off:
                // Off to On goes through a confirmation sheet and then simply sets On.
                Show(SleepSheet.TurnOn(summary, () => { CloseSheet(); _ = Change(p => p.Sleep.On = true, "on"); }, CloseSheet));
                break;
            case SleepModeSwitch.On:
                // Leaving Strict for On is tried on a copy first, so SaveVerdict can say whether
                // it may be applied directly.
                var proposed = policy.Copy();
                SleepModeRules.PlainOn(proposed);
                var check = SaveVerdict.Of(PolicyField.Sleep, policy, proposed, now);
                switch (check.Kind)
                {
                    case SaveVerdictKind.Unchanged:
                    case SaveVerdictKind.SavesNow:
                        _ = Change(SleepModeRules.PlainOn, "on");
                        break;
                    case SaveVerdictKind.Held:
                        ShowHeld(check.Until ?? now, policy, now);
                        break;
                    default:
                        // Any other verdict opens the unlock sheet. Its edit goes through Propose,
                        // and the answer is shown as the outcome.
                        Show(SleepSheet.Unlock(WaitPhase.Of(PolicyField.Sleep, policy, now), now, async edit =>
                        {
                            _outcome = await Propose(edit, "unlock");
                            Draw();
                        }, CloseSheet));
                        break;
                }
                break;
            case SleepModeSwitch.Off:
                var off = TurnOff.Of(PolicyField.Sleep, policy, now);
                switch (off.Kind)
                {
                    case TurnOffKind.AtOnce:
                        Show(SleepSheet.TurnOff(() => { CloseSheet(); _ = Change(SleepModeRules.Off, "off"); }, CloseSheet));
                        break;
                    case TurnOffKind.Held:
                        ShowHeld(off.Until ?? now, policy, now);
                        break;
                    default:
                        // The sheet is told whether the policy is locked now. Its callback reports
                        // whether the request was accepted.
                        Show(SleepSheet.OffWait(WaitPhase.Of(PolicyField.Sleep, policy, now), policy.Locks.IsLocked(now), now, async edit =>
                        {
                            _outcome = await Propose(edit, "off");
                            Draw();
                            return _outcome is SleepOutcome.Accepted;
                        }, CloseSheet));
                        break;
                }
                break;
        }
    }

    private void ShowHeld(DateTimeOffset until, PolicyDocument policy, DateTimeOffset now)
        => Show(SleepSheet.Held(SleepModeRules.HeldBy(until, policy, now), until, now, CloseSheet));

    /// <summary>
    /// Changes made from the dock go through Propose directly. They leave the night draft and its
    /// notes alone and only replace the outcome.
    /// </summary>
    private async Task Change(Action<PolicyDocument> edit, string what)
    {
        _dockBusy = true;
        _outcome = null;
        Draw();
        _outcome = await Propose(edit, what);
        _dockBusy = false;
        Draw();
    }

    // ----- sheets and answers ----------------------------------------------------------

    private void Show(FrameworkElement sheet)
    {
        // Removes any sheet already shown, so at most one sheet is on the page. Added last, it
        // sits above the dock.
        if (_sheet is not null) _root.Children.Remove(_sheet);
        _sheet = sheet;
        _root.Children.Add(sheet);
    }

    private void CloseSheet()
    {
        // Safe to call twice; the second call finds no sheet and returns.
        if (_sheet is null) return;
        _root.Children.Remove(_sheet);
        _sheet = null;
    }

    private void Answer(SleepCallout? callout)
    {
        if (callout is null) return;
        var element = SleepKit.Callout(callout);
        // Each callout gets the same top gap, so the answers stack evenly under the band.
        element.Margin = new Thickness(0, 12, 0, 0);
        _answers.Children.Add(element);
    }
}
