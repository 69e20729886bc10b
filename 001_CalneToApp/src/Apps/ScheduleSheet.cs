/*
 * Shows a modal sheet for one app or site schedule and saves or removes that schedule through a
 * proposal callback. The layout is built once: a scrim, and a card that holds a scrolling body and
 * a fixed footer. Draw then rebuilds the body and footer from scratch every time the draft, the
 * watched policy or the usage changes. Draw recomputes the save verdict, the warnings and which
 * buttons are enabled on each pass. Save and remove each hand the injected propose delegate a
 * function from policy to policy. The sheet closes on Accepted or Waiting; any other outcome is
 * kept and shown in the body, and _busy blocks a second attempt while one is pending.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CalneTo.Core.Guard;
using CalneTo.Core.Policy;
using CalneTo.Core.Protect;
using CalneTo.Core.SleepMode;
using CalneTo.App.Services;
using CalneTo.App.SleepMode;
using CalneTo.App.Shell;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Windows.System;

namespace CalneTo.App.Apps;

// The schedule sheet, one place for everything about a schedule: which app or
// site, how it blocks, and the times.
sealed class ScheduleSheet : Grid
{
    /// <summary>
    /// Passed to SheetCard as the card width, with 760 beside it.
    /// </summary>
    const double SheetWidth = 640;
    /// <summary>
    /// Fixed widths in the time rows for the number disc, each of the two time buttons and the
    /// remove button. The other columns size to their content or take what is left.
    /// </summary>
    const double DiscColumn = 28, TimeColumn = 104, RemoveColumn = 32;

    readonly string _name;
    /// <summary>
    /// Mutable working copy that every control edits before calling Draw. Undo of a copy replaces
    /// it with the earlier snapshot.
    /// </summary>
    ScheduleDraft _draft;
    /// <summary>
    /// Null means a new schedule. This decides whether a remove button appears, whether the warrior
    /// check runs and which id Field uses for apps.
    /// </summary>
    readonly AppRule? _existing;
    /// <summary>
    /// Schedules offered in the Copy from menu, each with the name shown beside it.
    /// </summary>
    readonly IReadOnlyList<(AppRule Rule, string Name)> _others;
    readonly ProtectionWatcher _watcher;
    readonly bool _warrior;
    /// <summary>
    /// Seconds used today for this app or site. It is null when usage could not be read.
    /// </summary>
    double? _used;
    /// <summary>
    /// When this is false, LimitPart shows the unreadable-usage note instead of today's progress.
    /// </summary>
    bool _usageRead;
    /// <summary>
    /// Both save and remove call this with a transformation of the policy document, and the sheet
    /// closes only on Accepted or Waiting.
    /// </summary>
    readonly Func<Func<PolicyDocument, PolicyDocument>, Task<SleepOutcome>> _propose;
    /// <summary>
    /// Called with the name, whether removal would start a wait, and RemoveAsync to run once the
    /// user confirms.
    /// </summary>
    readonly Action<string, bool, Func<Task>> _askRemove;
    readonly Action _close;
    readonly Action? _openSites;
    /// <summary>
    /// Per-browser seconds for a site. Only UsageChanged fills it, and it stays empty for apps.
    /// </summary>
    IReadOnlyList<(string Browser, double Seconds)> _shares = [];

    readonly ScrollViewer _scroll;
    /// <summary>
    /// Emptied and refilled on every Draw.
    /// </summary>
    readonly StackPanel _body = new() { Spacing = 16 };
    readonly Grid _foot = new() { ColumnSpacing = 12 };

    (ScheduleDraft Was, string Source)? _copied;
    /// <summary>
    /// Result of the last save or remove that did not close the sheet. Draw shows it until the next
    /// attempt clears it.
    /// </summary>
    SleepOutcome? _outcome;
    /// <summary>
    /// True while a proposal is awaited. Cancel, Escape, save and remove are ignored or disabled
    /// meanwhile.
    /// </summary>
    bool _busy;
    /// <summary>
    /// Kept so the Enter handler can check whether saving is enabled right now.
    /// </summary>
    Button? _save;

    public ScheduleSheet(
        string name, ScheduleDraft draft, AppRule? existing,
        IReadOnlyList<(AppRule Rule, string Name)> others, ProtectionWatcher watcher,
        bool warrior, double? usedSeconds, bool usageRead,
        Func<Func<PolicyDocument, PolicyDocument>, Task<SleepOutcome>> propose,
        Action<string, bool, Func<Task>> askRemove, Action close, Action? openSites = null)
    {
        _name = name; _draft = draft; _existing = existing; _others = others;
        _watcher = watcher; _warrior = warrior; _used = usedSeconds;
        _usageRead = usageRead;
        _propose = propose; _askRemove = askRemove; _close = close;
        _openSites = openSites;

        // A click on the scrim discards a half finished schedule.
        var scrim = new Border
        {
            Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(
                Windows.UI.Color.FromArgb(0x66, 0, 0, 0))
        };
        // Routed through Cancel, so a tap does nothing while a proposal is pending.
        scrim.Tapped += (_, _) => Cancel();
        Children.Add(scrim);

        var card = new Grid();
        // The star row gives the scroller the remaining height, and the auto row holds the footer.
        card.RowDefinitions.Add(new() { Height = new GridLength(1, GridUnitType.Star) });
        card.RowDefinitions.Add(new() { Height = GridLength.Auto });

        _scroll = new ScrollViewer
        {
            Content = _body, Padding = new(24, 24, 24, 16),
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        };
        card.Children.Add(_scroll);

        // The footer is not a panel inside the scroll, so its buttons are
        // never clipped by the scroller.
        var foot = new Border
        {
            BorderBrush = SleepKit.B("SXLineSoftBrush"),
            BorderThickness = new(0, 1, 0, 0),
            Padding = new(24, 16, 24, 16),
            Child = _foot
        };
        Grid.SetRow(foot, 1);
        card.Children.Add(foot);

        var bordered = Shell.Kit.SheetCard(SheetWidth, 760);
        bordered.Child = card;
        Children.Add(bordered);

        // Escape cancels, Return saves when saving is possible.
        KeyDown += (_, e) =>
        {
            if (e.Key == VirtualKey.Escape)
            {
                e.Handled = true;
                Cancel();
            }
            else if (e.Key == VirtualKey.Enter &&
                     e.OriginalSource is not ButtonBase &&
                     _save is { IsEnabled: true })
            {
                e.Handled = true;
                // Not awaited here; SaveAsync guards itself against re-entry with _busy.
                _ = SaveAsync();
            }
        };

        Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(this, _name);
        // Policy, locks and waits are read from the watcher, so any change to it redraws the
        // sheet. The handler is removed on Unloaded so the watcher stops calling into a closed
        // sheet.
        _watcher.Changed += Draw;
        Unloaded += (_, _) => _watcher.Changed -= Draw;

        // Focus starts inside the card, not behind the scrim.
        Loaded += (_, _) =>
        {
            (Microsoft.UI.Xaml.Input.FocusManager.FindFirstFocusableElement(card) as Control)?.Focus(FocusState.Programmatic);
        };
        // The first draw happens before Loaded, so the body and footer exist when focus is placed.
        Draw();
    }

    /// The page hands the sheet what has been measured. Null means the usage
    /// could not be read.
    public void UsageChanged(IReadOnlyDictionary<string, double>? usage)
    {
        _usageRead = usage is not null;
        // Usage keys for sites carry a "site:" prefix, and app keys are the bare id.
        var id = _draft.IsSite ? "site:" + _draft.AppId : _draft.AppId;
        // If usage was read but has no entry for this id, the value counts as 0 seconds rather
        // than unknown. In that case LimitPart shows the whole limit as left.
        _used = usage is null ? null : usage.TryGetValue(id, out var s) ? s : 0;
        _shares = _draft.IsSite
            ? ScheduleDraft.SiteShares(_draft.AppId, usage)
            : [];
        Draw();
    }

    void Cancel()
    {
        // The sheet cannot be closed while a save or removal is still pending.
        if (!_busy)
        {
            _close();
        }
    }

    /// <summary>
    /// Field is what verdicts and waits are judged against. For an app it prefers the existing
    /// rule's BundleID over the draft's AppId.
    /// </summary>
    PolicyField Field => _draft.IsSite
        ? _draft.Field
        : PolicyField.App(_existing?.BundleID ?? _draft.AppId);

    /// <summary>
    /// For apps this dereferences _existing. DrawFoot and RemoveAsync only reach it when _existing
    /// is set.
    /// </summary>
    PolicyDocument? Removed(PolicyDocument policy) => _draft.IsSite
        ? ScheduleDraft.RemovingSite(policy, _draft.AppId)
        : ScheduleDraft.Removing(policy, _existing!.BundleID);

    /// <summary>
    /// Rebuilds the whole sheet in a fixed order: verdict and checks, then the body sections, then
    /// the footer, then the restored scroll offset.
    /// </summary>
    void Draw()
    {
        var now = DateTimeOffset.Now;
        // Minutes since midnight, passed to the day strip. For example, 14:35 gives 875.
        var current = now.Hour * 60 + now.Minute;
        var policy = _watcher.Policy;
        // True only when a policy is loaded and its locks are active now.
        var locked = policy?.Locks.IsLocked(now) == true;

        // An edit that leaves the schedule as it is on disk has nothing to save.
        var verdict = policy is null
            ? new SaveVerdict(SaveVerdictKind.Unchanged, null)
            : SaveVerdict.Of(Field, policy, _draft.Applying(policy), now);
        // A draft equal to the existing schedule is forced to Unchanged, whatever SaveVerdict.Of
        // returned.
        if (_existing is not null && _draft.SameSchedule(_existing))
        {
            verdict = new SaveVerdict(SaveVerdictKind.Unchanged, null);
        }

        // Only a new schedule can run into the warrior limit.
        var atWarrior = _existing is null && policy is not null &&
            WarriorCaps.RefusalFor(WarriorCaps.ListKind.Schedules, policy.ScheduleCount, _warrior)
                == WarriorCaps.Refusal.Full;

        // A site already on the block list gets no schedule here.
        var missing = _draft.IsSite && policy is not null &&
            ScheduleDraft.OnBlockList(_draft.AppId, policy);
        // Read before the body is cleared, because the rebuild would otherwise lose the scroll
        // position.
        var scroll = _scroll.VerticalOffset;
        _body.Children.Clear();
        _body.Children.Add(Head());

        // The reason comes before anything else is offered.
        if (missing)
        {
            var note = new Grid { ColumnSpacing = 12 };
            note.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
            note.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
            note.Children.Add(SleepKit.Callout(new(
                ScheduleWords.OnYourList(_name),
                CalloutHue.Brand, SleepGlyph.Lock)));
            if (_openSites is not null)
            {
                // Closes the sheet before opening the sites page.
                var button = SleepKit.Secondary(ScheduleWords.OpenSites, () =>
                {
                    _close();
                    _openSites();
                });
                button.VerticalAlignment = VerticalAlignment.Center;
                Grid.SetColumn(button, 1);
                note.Children.Add(button);
            }
            _body.Children.Add(note);
        }

        // A copied schedule can be undone, so a misclick on "Copy from" never
        // destroys a setup.
        if (_copied is { } copied)
        {
            // Restores the pre-copy snapshot and clears _copied, so the callout and this button
            // disappear on the redraw.
            var undo = SleepKit.Secondary(ScheduleWords.Undo, () =>
            {
                _draft = copied.Was;
                _copied = null;
                Draw();
            });
            var copy = new Grid { ColumnSpacing = 12 };
            copy.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
            copy.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
            copy.Children.Add(SleepKit.Callout(new(
                ScheduleWords.Copied(copied.Source),
                CalloutHue.Brand, SleepGlyph.Check)));
            undo.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(undo, 1);
            copy.Children.Add(undo);
            _body.Children.Add(copy);
        }

        // Picking a kind only changes the draft. The redraw swaps in that kind's editor below.
        _body.Children.Add(ScheduleKit.ChoiceCards(
            ScheduleWords.HowBlocked(_name), _draft.Kind,
            enabled: !_draft.NeverRested,
            pick: kind => { _draft.Kind = kind; Draw(); },
            kinds: _draft.Kinds));

        // A site whose limit cannot be counted yet says so rather than
        // pretending the limit blocks.
        if (_draft.IsSite && !_draft.SiteLimits &&
            _existing?.Kind == RuleKind.Limit)
        {
            _body.Children.Add(SleepKit.Callout(new(
                BrowsingWords.NotConnectedYet,
                CalloutHue.Sun, SleepGlyph.Alert)));
        }

        // NeverRested replaces the kind editor with a note. It also hides the copy menu and the
        // lock note, and it disables saving.
        if (_draft.NeverRested)
        {
            _body.Children.Add(SleepKit.Callout(new(ScheduleWords.NeverRestedNote,
                CalloutHue.Brand, SleepGlyph.Lock)));
        }
        else switch (_draft.Kind)
        {
            case RuleKind.Always:
                _body.Children.Add(AlwaysPart());
                break;
            case RuleKind.Limit:
                _body.Children.Add(LimitPart());
                break;
            // Every kind other than always-blocked and time-limited uses the hours editor.
            // TimesPart tells blocked hours from open hours.
            default:
                _body.Children.Add(TimesPart(current));
                break;
        }

        // Only three problems get a callout here, but any problem at all keeps Save disabled
        // through the Count check below.
        var problems = _draft.Problems;
        if (problems.Contains(ScheduleRules.Problem.LimitOutOfRange))
        {
            _body.Children.Add(SleepKit.Callout(new(ScheduleWords.PickFive,
                CalloutHue.Sun, SleepGlyph.Alert)));
        }
        if (problems.Contains(ScheduleRules.Problem.NoWindows))
        {
            _body.Children.Add(SleepKit.Callout(new(ScheduleWords.AddTimeFirst,
                CalloutHue.Sun, SleepGlyph.Alert)));
        }
        if (problems.Contains(ScheduleRules.Problem.SameAsAlways))
        {
            _body.Children.Add(SleepKit.Callout(new(ScheduleWords.WholeDay,
                CalloutHue.Sun, SleepGlyph.Alert)));
        }
        // Open all day is checked apart from Problems and also blocks saving.
        if (_draft.OpensAllDay)
        {
            _body.Children.Add(SleepKit.Callout(new(
                ScheduleWords.OpenAllDay(_name),
                CalloutHue.Sun, SleepGlyph.Alert)));
        }
        if (atWarrior)
        {
            _body.Children.Add(SleepKit.Callout(new(
                _draft.IsSite ? ScheduleWords.SiteFull : ScheduleWords.WarriorFull,
                CalloutHue.Sun, SleepGlyph.Alert)));
        }
        if (locked && !_draft.NeverRested)
        {
            _body.Children.Add(Note(ScheduleWords.LockNote(_draft.Kind),
                "\uE72E", "SXText2Brush"));
        }

        // The wait sits on the page before anything is pressed.
        if (policy is not null)
        {
            // Wait yields null when no waiting period applies to this field, and then nothing is
            // shown.
            var handoff = SleepWords.Wait(WaitPhase.Of(Field, policy, now), now);
            if (handoff is not null)
            {
                _body.Children.Add(SleepKit.Callout(handoff));
            }
        }

        // A Waits verdict means saving starts a waiting period; the footer relabels Save to
        // match.
        if (verdict.Kind == SaveVerdictKind.Waits)
        {
            _body.Children.Add(Note(ScheduleWords.SavingWaits, "\uE916",
                "SXSunInkBrush"));
        }

        // The answer to the last save attempt stays where it happened, never
        // on a dialog.
        if (verdict.Kind == SaveVerdictKind.Held && verdict.Until is { } refused)
        {
            _body.Children.Add(SleepKit.Callout(SleepWords.Outcome(
                new SleepOutcome.Refused(refused), now)!));
        }
        // Shown only when Outcome turns the last attempt's result into a callout. It is cleared at
        // the start of every attempt.
        if (SleepWords.Outcome(_outcome, now) is { } outcome)
        {
            _body.Children.Add(SleepKit.Callout(outcome));
        }

        // Saving needs a loaded policy, a valid draft, no blocking warnings and a verdict of
        // SavesNow or Waits. Unchanged and Held never allow it.
        var canSave = !_busy && policy is not null &&
            !_draft.NeverRested && problems.Count == 0 &&
            !_draft.OpensAllDay && !atWarrior && !missing &&
            verdict.Kind is SaveVerdictKind.SavesNow or SaveVerdictKind.Waits;
        DrawFoot(policy, now, canSave, verdict.Kind == SaveVerdictKind.Waits);
        // Layout is updated first so the rebuilt content's extent exists before the old offset is
        // restored without animation.
        _scroll.UpdateLayout();
        _scroll.ChangeView(null, scroll, null, disableAnimation: true);
    }

    /// <summary>
    /// A small glyph and caption in one ink brush. The row's accessible name is the text, so it is
    /// read as one item.
    /// </summary>
    static FrameworkElement Note(string text, string glyph, string ink)
    {
        var row = new Grid { ColumnSpacing = 8 };
        row.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        var icon = SleepKit.Glyph(glyph, 12, SleepKit.B(ink), true);
        icon.VerticalAlignment = VerticalAlignment.Top;
        icon.Margin = new(0, 3, 0, 0);
        row.Children.Add(icon);
        var words = Shell.Kit.Text(text, "SXCaption", ink);
        Grid.SetColumn(words, 1);
        row.Children.Add(words);
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(row, text);
        return row;
    }

    /// <summary>
    /// Builds the header: the icon, the name as a level-one heading, a sub line, and the Copy from
    /// menu when it applies.
    /// </summary>
    FrameworkElement Head()
    {
        var row = new Grid { ColumnSpacing = 16 };
        row.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        row.Children.Add(_draft.IsSite
            ? SleepKit.LetterIcon(_name, 52)
            : SleepKit.AppIcon(_draft.AppId, _name, 52));

        var words = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        var name = Shell.Kit.Text(_name, "SXTitle", "SXTextBrush");
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetHeadingLevel(
            name, Microsoft.UI.Xaml.Automation.Peers.AutomationHeadingLevel.Level1);
        words.Children.Add(name);
        // Apps describe their existing rule. Sites use the counted line only when site limits work
        // and the kind is time-limited.
        var under = !_draft.IsSite
            ? ScheduleWords.HeadLine(_existing)
            : _draft.SiteLimits && _draft.Kind == RuleKind.Limit
                ? BrowsingWords.SiteHeadCounted
                : ScheduleWords.SiteHead;
        words.Children.Add(Shell.Kit.Text(under, "SXCaption", "SXText2Brush"));
        Grid.SetColumn(words, 1);
        row.Children.Add(words);

        // A time does not have to be retyped for a second schedule.
        if (_others.Count > 0 && !_draft.NeverRested)
        {
            var menu = new MenuFlyout { Placement = FlyoutPlacementMode.BottomEdgeAlignedRight };
            // A disabled first item that serves as the menu heading.
            menu.Items.Add(new MenuFlyoutItem
            {
                Text = ScheduleWords.CopyHead, IsEnabled = false
            });
            menu.Items.Add(new MenuFlyoutSeparator());
            foreach (var (rule, otherName) in _others)
            {
                var item = new MenuFlyoutItem
                {
                    Text = otherName + " · " + ScheduleWords.Line(rule)
                };
                // Entries whose schedule already equals the draft get a check mark.
                if (_draft.SameSchedule(rule))
                {
                    item.Icon = new FontIcon
                    {
                        Glyph = "\uE73E",
                        FontFamily = new Microsoft.UI.Xaml.Media.FontFamily(
                            "Segoe Fluent Icons,Segoe MDL2 Assets")
                    };
                }
                item.Click += (_, _) =>
                {
                    // Snapshot taken before copying, so Undo returns to exactly this state.
                    var was = _draft.Snapshot();
                    _draft.Copy(rule);
                    _copied = (was, otherName);
                    Draw();
                };
                menu.Items.Add(item);
            }

            // The click handler does nothing, because the attached flyout opens on click.
            var copy = Shell.Kit.Secondary(ScheduleWords.CopyFrom, (_, _) => {});
            copy.Flyout = menu;
            copy.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(copy, 2);
            row.Children.Add(copy);
        }
        return row;
    }

    FrameworkElement AlwaysPart()
    {
        if (!_draft.IsSite)
        {
            return ScheduleKit.Crossed(
                SleepKit.AppIcon(_draft.AppId, _name, 96),
                ScheduleWords.WontOpen(_name),
                ScheduleWords.AlwaysLine);
        }
        // A site has no icon of its own, so its letter stands in.
        return ScheduleKit.Crossed(
            SleepKit.LetterIcon(_name, 96),
            ScheduleWords.SiteNeverOpens(_name),
            ScheduleWords.SiteAlwaysLine);
    }

    FrameworkElement LimitPart()
    {
        var panel = new StackPanel { Spacing = 16 };
        // CanLess and CanMore disable the stepper's ends. The draft decides the size of one step.
        panel.Children.Add(ScheduleKit.Stepper(
            SleepWords.Duration(_draft.LimitMinutes), ScheduleWords.ADay,
            _draft.CanLess, _draft.CanMore,
            () => { _draft.StepLimit(-1); Draw(); },
            () => { _draft.StepLimit(1); Draw(); }));

        var quick = new Grid { ColumnSpacing = 8, RowSpacing = 8 };
        // Four equal columns and two rows, so up to eight quick limits fit.
        for (var c = 0; c < 4; c++)
        {
            quick.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        }
        quick.RowDefinitions.Add(new() { Height = GridLength.Auto });
        quick.RowDefinitions.Add(new() { Height = GridLength.Auto });
        for (var i = 0; i < ScheduleDraft.QuickLimits.Count; i++)
        {
            var minutes = ScheduleDraft.QuickLimits[i];
            var chip = ScheduleKit.Chip(SleepWords.Duration(minutes),
                _draft.LimitMinutes == minutes, () => { _draft.LimitMinutes = minutes; Draw(); });
            // Chip i goes to column i % 4 and row i / 4. For example, the sixth chip (i = 5) lands
            // in column 1, row 1.
            Grid.SetColumn(chip, i % 4);
            Grid.SetRow(chip, i / 4);
            quick.Children.Add(chip);
        }
        panel.Children.Add(quick);

        // Today's usage is shown only when usage was read and a value exists.
        if (_usageRead && _used is { } seconds)
        {
            // Seconds are truncated to whole minutes, so 125 seconds gives 2. With a 30-minute
            // limit that leaves 28.
            var used = (int)(seconds / 60);
            var left = _draft.LimitMinutes - used;
            var card = new StackPanel { Spacing = 8 };
            var line = new Grid();
            line.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
            line.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
            line.Children.Add(Shell.Kit.Text(ScheduleWords.Today, "SXLabel", "SXTextBrush"));
            var status = Shell.Kit.Text(left > 0 ? ScheduleWords.Left(left) : ScheduleWords.UsedUp,
                "SXLabel", left > 0 ? "SXText2Brush" : "SXSunInkBrush");
            Grid.SetColumn(status, 1);
            line.Children.Add(status);
            card.Children.Add(line);
            // A zero limit gives an empty bar instead of dividing by zero. Usage over the limit
            // gives a fraction above 1, for example 45 of 30 gives 1.5, and marks the bar full.
            card.Children.Add(ScheduleKit.Progress(
                _draft.LimitMinutes > 0 ? 1.0 * used / _draft.LimitMinutes : 0, left <= 0));
            card.Children.Add(Shell.Kit.Text(
                _draft.IsSite
                    ? BrowsingWords.UsedAcross(used, _draft.LimitMinutes)
                    : ScheduleWords.UsedToday(used),
                "SXCaption", "SXText2Brush"));
            if (_draft.IsSite)
            {
                card.Children.Add(Shares());
            }
            panel.Children.Add(ScheduleKit.Well(card));

            // Warns only when the limit is already used up and saving would change something. An
            // existing time limit with the same minutes gets no warning.
            if (left <= 0 && (_existing?.Kind != RuleKind.Limit ||
                _existing?.LimitMinutes != _draft.LimitMinutes))
            {
                panel.Children.Add(SleepKit.Callout(new(
                    ScheduleWords.BlockedOnSave(used, _name),
                    CalloutHue.Sun, SleepGlyph.Clock)));
            }
        }
        else
        {
            panel.Children.Add(ScheduleKit.Well(Shell.Kit.Text(
                ScheduleWords.UseUnreadableLimit, "SXCaption", "SXText2Brush")));
        }
        panel.Children.Add(Shell.Kit.Text(
            _draft.IsSite
                ? BrowsingWords.SiteLimitLine(_name)
                : ScheduleWords.LimitLine(_name),
            "SXCaption", "SXText3Brush"));
        return panel;
    }

    /// <summary>
    /// Lists per-browser minutes for a site, each rounded to the nearest minute. When there are no
    /// shares it shows a placeholder instead.
    /// </summary>
    FrameworkElement Shares()
    {
        if (_shares.Count == 0)
        {
            return Shell.Kit.Text(BrowsingWords.NothingYet, "SXCaption", "SXText3Brush");
        }
        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 12
        };
        foreach (var (browser, seconds) in _shares)
        {
            row.Children.Add(Shell.Kit.Text(
                BrowsingWords.BrowserShare(BrowsingWords.BrowserName(browser),
                    (int)Math.Round(seconds / 60)),
                "SXCaption", "SXText2Brush"));
        }
        return row;
    }

    FrameworkElement TimesPart(int now)
    {
        // BlockedAt windows are blocked hours; for the other kind, the windows are open hours.
        var blocks = _draft.Kind == RuleKind.BlockedAt;
        var windows = _draft.Windows;
        // The union keeps overlapping windows from being counted twice. For example, 9:00 to 12:00
        // and 11:00 to 13:00 give 240 minutes.
        var marked = ScheduleDraft.Union(windows).Sum(p => p.Length);
        // The total is blocked minutes or open minutes. From the example above, blocked gives 240
        // and open gives 1440 − 240 = 1200.
        var day = blocks ? marked : 1440 - marked;

        var panel = new StackPanel { Spacing = 16 };
        // Dragging on the strip sets window i. The add callback is null once the draft allows no
        // more windows.
        panel.Children.Add(new DayStrip(windows, blocks, now, ScheduleWords.Total(day),
            (i, window) => { _draft.SetWindow(i, window); Draw(); },
            _draft.CanAddWindow ? m => { _draft.AddWindow(m); Draw(); } : null));
        panel.Children.Add(Shell.Kit.Text(
            blocks ? ScheduleWords.StripBlockedHow : ScheduleWords.StripAllowedHow,
            "SXCaption", "SXText3Brush"));

        var timesHeader = new Grid();
        timesHeader.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        timesHeader.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        var label = SleepKit.SectionLabel(blocks
            ? ScheduleWords.BlockedTimes(windows.Count)
            : ScheduleWords.OpenTimes(windows.Count));
        label.VerticalAlignment = VerticalAlignment.Center;
        timesHeader.Children.Add(label);
        // When no more windows are allowed, the add button becomes a caption.
        FrameworkElement add = _draft.CanAddWindow
            ? SleepKit.Secondary(ScheduleWords.AddATime, () => { _draft.AddWindow(); Draw(); })
            : Shell.Kit.Text(ScheduleWords.UpTo, "SXCaption", "SXText3Brush");
        add.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(add, 1);
        timesHeader.Children.Add(add);
        panel.Children.Add(timesHeader);

        if (windows.Count > 0)
        {
            panel.Children.Add(TimeRows(windows));
        }
        if (_draft.Overlapping is { } overlap)
        {
            // Overlapping returns zero-based indexes. Adding one matches the numbers drawn on the
            // rows.
            panel.Children.Add(SleepKit.Callout(new(ScheduleWords.Overlap(overlap.Item1 + 1, overlap.Item2 + 1),
                CalloutHue.Brand, SleepGlyph.Alert)));
        }
        if (windows.Count > 0)
        {
            panel.Children.Add(Shell.Kit.Text(
                ScheduleWords.Sentence(_name, blocks, ScheduleDraft.Joined(windows)),
                "SXBody", "SXTextBrush"));
        }
        if (_draft.IsSite)
        {
            panel.Children.Add(Shell.Kit.Text(
                ScheduleWords.SiteHoursLine,
                "SXCaption", "SXText3Brush"));
        }
        return panel;
    }

    /// <summary>
    /// Seven columns per row: the disc, From, the start time, To, the end time, the length, and
    /// remove.
    /// </summary>
    FrameworkElement TimeRows(IReadOnlyList<DailyWindow> windows)
    {
        var grid = new Grid { ColumnSpacing = 8, RowSpacing = 8 };
        foreach (var width in new[]
        {
            new GridLength(DiscColumn), GridLength.Auto,
            new GridLength(TimeColumn), GridLength.Auto, new GridLength(TimeColumn),
            new GridLength(1, GridUnitType.Star), new GridLength(RemoveColumn)
        })
        {
            grid.ColumnDefinitions.Add(new() { Width = width });
        }

        // Centres an element vertically and puts it at a cell of this grid.
        void Place(FrameworkElement e, int column, int row)
        {
            e.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(e, column);
            Grid.SetRow(e, row);
            grid.Children.Add(e);
        }

        // The remove button appears only when more than one window exists, so the last window
        // cannot be removed here.
        var removable = windows.Count > 1;
        for (var i = 0; i < windows.Count; i++)
        {
            var row = i;
            grid.RowDefinitions.Add(new() { Height = GridLength.Auto });
            var window = windows[i];

            var dot = Shell.Kit.Nunito((i + 1).ToString(System.Globalization.CultureInfo.CurrentCulture),
                13, Microsoft.UI.Text.FontWeights.Black, "SXBrandInkBrush", false);
            dot.HorizontalAlignment = HorizontalAlignment.Center;
            dot.VerticalAlignment = VerticalAlignment.Center;
            Place(new Border
            {
                Width = 26, Height = 26, CornerRadius = new(13),
                Background = SleepKit.B("SXBrandTintBrush"),
                HorizontalAlignment = HorizontalAlignment.Left,
                Child = dot
            }, 0, row);
            Place(Shell.Kit.Text(ScheduleWords.From, "SXLabel", "SXText2Brush"), 1, row);
            // A for loop shares one variable across iterations. Without this per-iteration copy,
            // every handler would see the final i.
            var index = i;
            Place(TimeButton(window.From, ScheduleWords.TimeStarts(i + 1,
                SleepWords.Minute(window.From)),
                m => _draft.SetWindow(index, new DailyWindow(m, window.To))), 2, row);
            Place(Shell.Kit.Text(ScheduleWords.To, "SXLabel", "SXText2Brush"), 3, row);
            Place(TimeButton(window.To, ScheduleWords.TimeEnds(i + 1,
                SleepWords.Minute(window.To)),
                m => _draft.SetWindow(index, new DailyWindow(window.From, m))), 4, row);
            var tail = new StackPanel { Spacing = 0 };
            var length = Shell.Kit.Text(SleepWords.Duration(ScheduleDraft.Length(window)),
                "SXCaption", "SXText3Brush");
            length.TextWrapping = TextWrapping.NoWrap;
            tail.Children.Add(length);
            // Windows that cross midnight are labelled as ending the next day.
            if (ScheduleDraft.CrossesMidnight(window))
            {
                var leap = Shell.Kit.Text(ScheduleWords.NextDay, "SXCaption", "SXText3Brush");
                leap.TextWrapping = TextWrapping.NoWrap;
                leap.TextTrimming = TextTrimming.CharacterEllipsis;
                tail.Children.Add(leap);
            }
            Place(tail, 5, row);
            if (removable)
            {
                // The remove button's accessible name and tooltip carry the row number.
                var remove = new Button
                {
                    Style = (Style)Application.Current.Resources["SXPlainButton"],
                    Width = 30, Height = 30, CornerRadius = new(15),
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Content = SleepKit.Glyph("\uE894", 10,
                        SleepKit.B("SXText2Brush"), true)
                };
                Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(remove, ScheduleWords.RemoveTime(i + 1));
                ToolTipService.SetToolTip(remove, ScheduleWords.RemoveTime(i + 1));
                remove.Click += (_, _) => { _draft.RemoveWindow(index); Draw(); };
                Place(remove, 6, row);
            }
        }
        return grid;
    }

    /// <summary>
    /// Wraps a time in a button that opens a five-minute time picker and calls set with the picked
    /// minute.
    /// </summary>
    Button TimeButton(int minute, string label, Action<int> set)
    {
        var flyout = new TimePickerFlyout
        {
            // Five minute steps.
            MinuteIncrement = 5,
            Time = TimeSpan.FromMinutes(minute % 1440)
        };
        flyout.TimePicked += (_, e) =>
        {
            // Picking the same minute again changes nothing and does not redraw.
            var m = (int)e.NewTime.TotalMinutes % 1440;
            if (m != minute)
            {
                set(m);
                Draw();
            }
        };
        var time = Shell.Kit.Nunito(SleepWords.Minute(minute),
            14, Microsoft.UI.Text.FontWeights.Black,
            "SXTextBrush", false);
        time.HorizontalAlignment = HorizontalAlignment.Center;
        time.VerticalAlignment = VerticalAlignment.Center;
        var face = new Border
        {
            Height = 36, CornerRadius = new(10),
            Background = SleepKit.B("SXSunkBrush"),
            BorderBrush = SleepKit.B("SXLineBrush"), BorderThickness = new(1),
            Child = time
        };
        var button = new Button
        {
            Style = (Style)Application.Current.Resources["SXPlainButton"],
            Content = face,
            Padding = new(0), CornerRadius = new(10),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Flyout = flyout
        };
        // The sunk face carries the outline, and it is swapped on hover.
        button.PointerEntered += (_, _) => face.BorderBrush = SleepKit.B("SXBrandBrush");
        button.PointerExited += (_, _) => face.BorderBrush = SleepKit.B("SXLineBrush");
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(button, label);
        return button;
    }

    /// <summary>
    /// Footer columns from left to right: remove, a stretching spacer, cancel, then save.
    /// </summary>
    void DrawFoot(PolicyDocument? policy, DateTimeOffset now, bool canSave, bool waits)
    {
        _foot.Children.Clear();
        _foot.ColumnDefinitions.Clear();
        _foot.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        _foot.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        _foot.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        _foot.ColumnDefinitions.Add(new() { Width = GridLength.Auto });

        if (_existing is not null && policy is not null)
        {
            // Removal is judged on its own verdict. The button is enabled only when removal is
            // SavesNow or Waits, and the confirmation is told whether removal would wait.
            var removal = SaveVerdict.Of(Field, policy, Removed(policy), now);
            var remove = SleepKit.Danger(ScheduleWords.RemoveSchedule,
                () => _askRemove(_name, removal.Kind == SaveVerdictKind.Waits, RemoveAsync));
            remove.IsEnabled = !_busy && removal.Kind is SaveVerdictKind.SavesNow
                or SaveVerdictKind.Waits;
            _foot.Children.Add(remove);
        }

        var cancel = SleepKit.Secondary(ScheduleWords.Cancel, Cancel);
        cancel.IsEnabled = !_busy;
        Grid.SetColumn(cancel, 2);
        _foot.Children.Add(cancel);

        // Relabelled when saving would start a waiting period.
        _save = SleepKit.Primary(waits ? ScheduleWords.StartWait : ScheduleWords.Save,
            () => _ = SaveAsync());
        _save.IsEnabled = canSave;
        Grid.SetColumn(_save, 3);
        _foot.Children.Add(_save);
    }

    /// <summary>
    /// Sets _busy and clears the old outcome, then redraws so every button is disabled before the
    /// await.
    /// </summary>
    async Task SaveAsync()
    {
        if (_busy)
        {
            return;
        }
        _busy = true;
        _outcome = null;
        Draw();
        // Snapshotted now, so what is applied is the state the user pressed
        // Save on.
        var intended = _draft.Snapshot();
        // The snapshot's Applying is handed over, so edits made during the await cannot change
        // what gets applied.
        var outcome = await _propose(intended.Applying);
        _busy = false;
        // Accepted and Waiting close the sheet. Any other result stays on the sheet and is drawn
        // where the user saved.
        if (outcome is SleepOutcome.Accepted or SleepOutcome.Waiting)
        {
            _close();
            return;
        }
        _outcome = outcome;
        Draw();
    }

    /// <summary>
    /// Follows the same flow as SaveAsync. It returns early for a new schedule because Removed
    /// needs _existing.
    /// </summary>
    async Task RemoveAsync()
    {
        if (_busy || _existing is null)
        {
            return;
        }
        _busy = true;
        _outcome = null;
        Draw();
        // The propose delegate receives Removed, which drops this schedule from whatever policy it
        // is given.
        var outcome = await _propose(Removed);
        _busy = false;
        if (outcome is SleepOutcome.Accepted or SleepOutcome.Waiting)
        {
            _close();
            return;
        }
        _outcome = outcome;
        Draw();
    }
}
