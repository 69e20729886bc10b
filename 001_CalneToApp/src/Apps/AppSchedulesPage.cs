/*
 * Builds a page of cards for every scheduled app and website, sorted by name, then tiles for
 * unscheduled apps and a website tile, all filtered by the search box. Draw rebuilds the notices
 * and body from the watcher's policy, the account's plan, the loaded apps and the usage map. It
 * skips the rebuild when a signature of those inputs matches the last one, so any path that
 * changes an input clears _drawn first. Open and AddSite check the free-plan cap, then lay one
 * overlay over the page in _root. Propose sends the sheet's edits through the watcher, then
 * reloads policy and usage.
 */
using System.Globalization;
using System.Text.Json;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using CalneTo.App.Plans;
using CalneTo.App.Services;
using CalneTo.App.Shell;
using CalneTo.App.SleepMode;
using CalneTo.Core.Guard;
using CalneTo.Core.Ipc;
using CalneTo.Core.Policy;
using CalneTo.Core.Protect;
using CalneTo.Core.SleepMode;
using Windows.System;
using static CalneTo.App.Shell.Kit;
namespace CalneTo.App.Apps;

// The full schedule list: a card for every app and every website that has a schedule, then a tile
// for each app that hasn't one yet and one to add a website. Cards and tiles open the schedule
// sheet over this page, and edits are proposed to the service through the watcher.
public sealed partial class AppSchedulesPage : UserControl
{
    private const string SearchGlyph = "\uE721";

    private readonly ProtectionWatcher _watcher;
    private readonly Account _account;
    private readonly Action _back;
    private readonly Action _openSites;
    /// <summary>
    /// Set when the website tile is clicked without a website typed, which shows a hint callout.
    /// AddSite clears it, and it is part of the draw signature.
    /// </summary>
    private bool _askedForSite;

    private readonly Grid _root = new();
    private readonly StackPanel _column = new() { MaxWidth = 1120, Spacing = 0 };
    private readonly StackPanel _notice = new() { Spacing = 8 };
    private readonly StackPanel _body = new() { Spacing = 24 };
    /// <summary>
    /// Holds the free-plan count pill beside the search box. It is empty for Warrior accounts and
    /// while there is no policy.
    /// </summary>
    private readonly ContentControl _free = new() { IsTabStop = false, VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBox _search;
    /// <summary>
    /// Ticks once a minute while the page is loaded, so use and the minute-based parts of the cards
    /// stay current.
    /// </summary>
    private readonly Microsoft.UI.Dispatching.DispatcherQueueTimer _minute;
    private IReadOnlyList<PickableApp> _apps;
    /// <summary>
    /// Seconds used today by id, with websites under "site:" ids. Null means use is unknown, which
    /// UsedSeconds passes on as null rather than zero.
    /// </summary>
    private IReadOnlyDictionary<string, double> _usage;
    /// <summary>
    /// The schedule sheet now up, kept so fresh usage can be pushed into it. CloseOver clears it.
    /// </summary>
    private ScheduleSheet _sheet;
    /// <summary>
    /// The overlay now on top in _root. While it is set, Alt+Left and Ctrl+F do nothing.
    /// </summary>
    private FrameworkElement _over;
    /// <summary>
    /// The last waiting outcome from Propose, shown as a callout until an accepted edit clears it.
    /// </summary>
    private SleepOutcome _outcome;
    /// <summary>
    /// Signature of the last render. Null forces the next Draw to rebuild.
    /// </summary>
    private string _drawn;

    public AppSchedulesPage(ProtectionWatcher watcher, Account account, Action back, Action openSites = null)
    {
        _watcher = watcher;
        _account = account;
        _back = back;
        _openSites = openSites;
        // Made before Header runs, because Header places this box in the header row.
        _search = SearchField();
        _column.Children.Add(Header());
        _column.Children.Add(_notice);
        _column.Children.Add(_body);
        _notice.Margin = new Thickness(0, 0, 0, 16);
        var pad = new Grid { Padding = Kit.FramePadding(0) };
        pad.Children.Add(_column);
        _root.Children.Add(new ScrollViewer { Content = pad, HorizontalScrollMode = ScrollMode.Disabled,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        Content = _root;
        // Alt+Left goes back while no sheet is up; Ctrl+F puts the cursor in search.
        var goBack = new KeyboardAccelerator { Key = VirtualKey.Left, Modifiers = VirtualKeyModifiers.Menu };
        goBack.Invoked += (_, e) => { e.Handled = true; if (_over is null) _back(); };
        KeyboardAccelerators.Add(goBack);
        var find = new KeyboardAccelerator { Key = VirtualKey.F, Modifiers = VirtualKeyModifiers.Control };
        find.Invoked += (_, e) => { e.Handled = true; if (_over is null) { _search.Focus(FocusState.Keyboard); _search.SelectAll(); } };
        KeyboardAccelerators.Add(find);
        // The timer comes from this thread's queue, so Tick runs on the UI thread and may touch
        // controls.
        _minute = Microsoft.UI.Dispatching.DispatcherQueue.GetForCurrentThread().CreateTimer();
        _minute.Interval = TimeSpan.FromMinutes(1);
        _minute.Tick += (_, _) => RefreshUsageAsync();
        // Handlers are added on every load and removed on unload, so a page shown again doesn't
        // draw twice per change. The plan refresh and LoadAsync aren't awaited; they redraw
        // through Changed or at their end.
        Loaded += (_, _) =>
        {
            _watcher.Changed += Draw;
            _account.Changed += Draw;
            _minute.Start();
            _drawn = null;
            Draw();
            _account.RefreshPlanAsync();
            LoadAsync();
        };
        Unloaded += (_, _) => { _watcher.Changed -= Draw; _account.Changed -= Draw; _minute.Stop(); };
    }

    private async Task LoadAsync()
    {
        // Demo.Apps returns null here, so the list comes from SleepApps. Usage is fetched before
        // the redraw, so the first full draw already shows each card's use.
        _apps = Demo.Apps() ?? await SleepApps.LoadAsync();
        await RefreshUsageAsync();
        _drawn = null;
        Draw();
        await Demo.StartAsync(this);
    }

    private FrameworkElement Header()
    {
        var title = PushedHeader(Kit.Header(ScheduleWords.Title), _back);

        var line = Text(ScheduleWords.PageLine, "SXBody", "SXText2Brush");
        line.TextWrapping = TextWrapping.Wrap;
        line.Margin = new Thickness(0, 8, 0, 0);

        var controls = new Grid { ColumnSpacing = 12, Margin = new Thickness(0, 16, 0, 0) };
        controls.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        controls.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // The pill sits in the auto-width column and the search box fills the star column on its
        // left.
        Grid.SetColumn(_free, 1);
        controls.Children.Add(_free);

        var box = new Grid();
        box.Children.Add(_search);
        var magnifier = SleepKit.Glyph(SearchGlyph, 13, SleepKit.B("SXText2Brush"), bold: false);
        magnifier.HorizontalAlignment = HorizontalAlignment.Left;
        magnifier.VerticalAlignment = VerticalAlignment.Center;
        magnifier.Margin = new Thickness(12, 0, 0, 0);
        // Clicks on the magnifier fall through to the text box beneath it.
        magnifier.IsHitTestVisible = false;
        box.Children.Add(magnifier);
        controls.Children.Add(box);

        return new StackPanel { Spacing = 0, Margin = new Thickness(0, 0, 0, 16), Children = { title, line, controls } };
    }

    // The free plan's count of schedules, tinted once it's full.
    private static FrameworkElement FreePill(string text, bool full)
    {
        var label = Text(text, "SXLabel", full ? "SXSunInkBrush" : "SXText2Brush");
        label.VerticalAlignment = VerticalAlignment.Center;
        var pill = new Border { Height = 44, Padding = new Thickness(16, 0, 16, 0), CornerRadius = new CornerRadius(22),
            Background = SleepKit.B(full ? "SXSunTintBrush" : "SXSunkBrush"), BorderBrush = SleepKit.B("SXLineSoftBrush"),
            BorderThickness = new Thickness(1), Child = label };
        // Gives screen readers the same count text the pill shows.
        AutomationProperties.SetName(pill, text);
        return pill;
    }

    // The search box, with room on the left for the magnifier drawn over it.
    private TextBox SearchField()
    {
        // The 38 left padding keeps typed text clear of the magnifier, which is drawn 12 in from
        // the left.
        var field = Field(new TextBox { PlaceholderText = ScheduleWords.Search, CornerRadius = new CornerRadius(12),
            Padding = new Thickness(38, 11, 12, 0), Height = 44, IsSpellCheckEnabled = false, IsTextPredictionEnabled = false });
        AutomationProperties.SetName(field, ScheduleWords.SearchLabel);
        // Typed text is part of the signature, so each change of it rebuilds the lists.
        field.TextChanged += (_, _) => Draw();
        // Esc clears what's typed; Enter on text that reads as a website opens that site's sheet.
        field.KeyDown += (_, e) =>
        {
            // Escape is handled only when there is text, so on an empty box it passes on to other
            // handlers.
            if (e.Key == VirtualKey.Escape && field.Text.Length > 0) { e.Handled = true; field.Text = ""; }
            else if (e.Key == VirtualKey.Enter && ScheduleDraft.TypedSite(field.Text) is { } site)
            {
                e.Handled = true;
                AddSite(site);
            }
        };
        return field;
    }

    // The watcher's policy, only while the service answers.
    private PolicyDocument Policy() => Inputs().Reach == ProtectReach.Ready ? _watcher.Policy : null;

    // Asks the service for today's use of every scheduled app and time-limited site, then redraws with it.
    private async Task RefreshUsageAsync()
    {
        // Asks for each scheduled app's id plus the usage ids of every time-limited site.
        // Duplicates are dropped case-insensitively and the list is capped at 300. The list is
        // null when the service isn't answering.
        var doc = Policy();
        var ids = doc is null ? null : doc.Apps.Select(r => r.BundleID).Concat(doc.Sites
            .Where(s => s.Kind == RuleKind.Limit).SelectMany(s => ScheduleDraft.SiteUsageIds(s.Host)))
            .Distinct(StringComparer.OrdinalIgnoreCase).Take(300).ToList();
        IReadOnlyDictionary<string, double> usage = null;
        // The demo usage is checked before the service is asked.
        if (Demo.Usage() is { } demo) usage = demo;
        else if (ids is { Count: > 0 })
        {
            // The ask runs on a thread-pool thread with a four-second limit, and only Item1 of its
            // result is read.
            var body = JsonSerializer.Serialize(new UsageAsk(ids), AgentJson.Default.UsageAsk);
            var answer = (await Task.Run(() => ServiceClient.AskAsync("usage", body, TimeSpan.FromSeconds(4)))).Item1;
            if (answer is { Ok: true, Body: { } raw })
            {
                // A reply is kept only if it has one value per id, paired by position. For
                // example, ids [a, site:x] with Seconds [120, 30] give a:120 and site:x:30. A
                // reply with three values is dropped and leaves usage null.
                try { if (JsonSerializer.Deserialize<UsageAnswer>(raw, AgentJson.Default.UsageAnswer) is
                    { Seconds.Count: var n } used && n == ids.Count)
                    usage = ids.Zip(used.Seconds).ToDictionary(p => p.First, p => p.Second, StringComparer.OrdinalIgnoreCase); }
                catch (JsonException) { }
            }
        }
        else if (ids is not null) usage = new Dictionary<string, double>();
        // Assigned even when null, so a failed ask turns the old numbers to unknown instead of
        // keeping them. An open sheet gets the same map.
        _usage = usage;
        _drawn = null;
        Draw();
        _sheet?.UsageChanged(usage);
    }

    /// <summary>
    /// Null while use is unknown. An id missing from a known map counts as zero seconds.
    /// </summary>
    private double? UsedSeconds(string id) => _usage is null ? null
        : _usage.TryGetValue(id, out var s) ? s : 0;

    /// <summary>
    /// Lookup ignores case and returns null until the app list has loaded.
    /// </summary>
    private PickableApp App(string id) => _apps?.FirstOrDefault(a => string.Equals(a.Id, id, StringComparison.OrdinalIgnoreCase));
    private string NameOf(string id) => App(id)?.Name ?? SleepWords.FallbackName(id);

    /// <summary>What the page is drawn from: the watcher's status and policy, the plan and the clock now.</summary>
    ProtectInputs Inputs() => new(_watcher.Status, _watcher.Asked, AppInfo.Installed, _watcher.Policy,
        _account.Warrior, OnGuardMemory.Reached() is not null, DateTimeOffset.Now);

    private void Draw()
    {
        // One read of the inputs and the clock; the signature below skips the redraw when nothing changed.
        var inputs = Inputs();
        // The clock is read once, so the lock check, callout and minute all agree.
        var now = DateTimeOffset.Now;
        var doc = inputs.Reach == ProtectReach.Ready ? inputs.Policy : null;
        var warrior = _account.Warrior;
        var typed = _search.Text.Trim();
        // Minute of the day, for example 14:35 gives 875. Being in the signature, it lets the
        // clock alone force at most one redraw a minute.
        var minute = now.Hour * 60 + now.Minute;
        var callout = SleepWords.Outcome(_outcome, now);
        var locked = doc?.Locks.IsLocked(now) ?? false;
        // Use enters the signature in whole minutes, so 61 and 119 seconds both give 1 and cause
        // no redraw. The callout text is included so a waiting outcome that changes with time
        // redraws.
        var sig = $"{inputs.Reach}|{doc?.Version}|{warrior}|{locked}|{typed}|{_askedForSite}|{_apps?.Count}|{minute}|{callout?.Text}|" +
            (_usage is null ? "-" : string.Join(",", _usage.Select(p => $"{p.Key}:{(int)(p.Value / 60)}")));
        if (sig == _drawn) return;
        _drawn = sig;
        // The count passed is capped at 2, and the pill is tinted once there are 2 or more
        // schedules. For example, 3 schedules pass 2 of 2, marked full.
        _free.Content = doc is { } page && !warrior
            ? FreePill(ScheduleWords.FreeCount(Math.Min(page.ScheduleCount, 2), 2),
                page.ScheduleCount >= 2)
            : null;
        _notice.Children.Clear();
        if (inputs.Reach == ProtectReach.Unreachable) _notice.Children.Add(SleepKit.Callout(
            new Core.SleepMode.SleepCallout($"{ProtectWords.NotAnsweringTitle}. {ProtectWords.NotAnsweringLine}", CalloutHue.Sun, SleepGlyph.Alert)));
        else if (inputs.Reach == ProtectReach.CantRead)
            _notice.Children.Add(SleepKit.Callout(new Core.SleepMode.SleepCallout(ProtectWords.CantReadLine, CalloutHue.Coral, SleepGlyph.Alert)));
        // The doc! is sound because locked is false whenever doc is null. The lock note shows only
        // when there is something scheduled to hold.
        if (locked && doc!.ScheduleCount > 0) _notice.Children.Add(SleepKit.Callout(
            new Core.SleepMode.SleepCallout(ScheduleWords.LockCallout, CalloutHue.Brand, SleepGlyph.Clock)));
        if (callout is not null) _notice.Children.Add(SleepKit.Callout(callout));
        _notice.Visibility = _notice.Children.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

        _body.Children.Clear();
        // Without policy or apps, the body holds placeholders only for reach values at or before
        // Ready; other reach values leave it empty under their callout.
        if (doc is null || _apps is null)
        {
            if (inputs.Reach <= ProtectReach.Ready) _body.Children.Add(Placeholders());
            return;
        }
        // An empty search matches everything; otherwise the match is a culture-aware substring
        // test that ignores case.
        bool Matches(string name) => typed.Length == 0 || name.Contains(typed, StringComparison.CurrentCultureIgnoreCase);
        // Scheduled apps and sites in one list by name; an app that isn't on this PC shows only while nothing is typed.
        IEnumerable<(string, FrameworkElement)> mine =
            doc.Apps.Select(r => (r, App: App(r.BundleID))).Where(p => Matches(p.App?.Name ?? SleepWords.FallbackName(p.r.BundleID)))
                .Where(p => p.App is not null || typed.Length == 0).Select(p => (p.App?.Name ?? SleepWords.FallbackName(p.r.BundleID), Card(p.r, p.App, minute)));
        var sites = doc.Sites.Where(r => Matches(r.Host)).Select(r => (r.Host, Card: SiteCard(r, minute)));
        // Apps and sites share one list, sorted by the shown name or host.
        var cards = mine.Concat(sites).OrderBy(p => p.Item1, StringComparer.CurrentCultureIgnoreCase).Select(p => p.Item2).ToList();
        var cardsBox = new StackPanel { Spacing = 12 };
        cardsBox.Children.Add(SleepKit.SectionLabel(ScheduleWords.WithSchedule(cards.Count)));
        if (cards.Count == 0) cardsBox.Children.Add(Text(typed.Length == 0 ? ScheduleWords.NothingScheduled
            : ScheduleWords.NothingScheduledMatches(typed), "SXBody", "SXText2Brush"));
        else cardsBox.Children.Add(ScheduleKit.CardGrid(cards));
        // Shown whenever any website has a time limit.
        if (doc.Sites.Any(s => s.Kind == RuleKind.Limit)) cardsBox.Children.Add(Protect.PowerPage.Footnote(BrowsingWords.BudgetNote, "\uE946"));
        _body.Children.Add(cardsBox);

        // Apps already scheduled, by id ignoring case, are left out of the tile list.
        var scheduled = new HashSet<string>(doc.Apps.Select(r => r.BundleID), StringComparer.OrdinalIgnoreCase);
        var everythingElse = _apps.Where(a => !scheduled.Contains(a.Id) && Matches(a.Name)).ToList();
        // When a new schedule would need Warrior, tiles that would hit the offer get a crown.
        // NeverRested apps are not crowned, and neither is the website tile for a site already
        // scheduled, matching what Open and AddSite do.
        var crowned = WarriorCaps.RefusalFor(WarriorCaps.ListKind.Schedules, doc.ScheduleCount, warrior) == WarriorCaps.Refusal.NeedsWarrior;
        var elseBox = new StackPanel { Spacing = 12 };
        elseBox.Children.Add(SleepKit.SectionLabel(ScheduleWords.EverythingElse(everythingElse.Count)));
        var site = ScheduleDraft.TypedSite(typed);
        // The hint shows only after the website tile was clicked while the typed text isn't a
        // website.
        if (_askedForSite && site is null) elseBox.Children.Add(SleepKit.Callout(new Core.SleepMode.SleepCallout(ScheduleWords.TypeAWebsite, CalloutHue.Brand, SleepGlyph.Alert)));
        // The website tile first, then every app without a schedule.
        FrameworkElement add = SleepKit.AddIcon();
        if (crowned && (site is null || ScheduleDraft.ExistingSite(doc, site) is null)) add = ScheduleKit.Crowned(add);
        var tiles = new List<FrameworkElement> { SleepKit.AppTile(site is null ? ScheduleWords.AddWebsite : ScheduleWords.AddSite(site), add,
            ScheduleWords.Website, false, false, () =>
            {
                // Reads the box again at click time, not the typed value from this draw, since the
                // text may have changed since.
                if (ScheduleDraft.TypedSite(_search.Text) is { } swept) AddSite(swept);
                else { _askedForSite = true; _drawn = null; Draw(); _search.Focus(FocusState.Programmatic); }
            }) };
        tiles.AddRange(everythingElse.Select(app =>
        {
            FrameworkElement icon = SleepKit.AppIcon(app.Id, app.Name, 64);
            if (crowned && !app.NeverRested) icon = ScheduleKit.Crowned(icon);
            return SleepKit.AppTile(app.Name, icon, app.NeverRested ? ScheduleWords.AlwaysOpen : null, app.NeverRested,
                false, () => Open(app.Id));
        }));
        elseBox.Children.Add(SleepKit.TileGrid(tiles));
        if (everythingElse.Count == 0) elseBox.Children.Add(Text(typed.Length == 0 ? ScheduleWords.NoOtherApps : ScheduleWords.NoAppsMatch(typed), "SXBody", "SXText2Brush"));
        _body.Children.Add(elseBox);
    }

    // A website with a schedule; its use is read under the "site:" id. Click opens its sheet.
    private FrameworkElement SiteCard(SiteRule rule, int minute)
    {
        // Site use is read under "site:" plus the host, the same id AddSite passes to its sheet.
        var card = ScheduleCard.OfSite(rule, minute, CultureInfo.CurrentCulture, UsedSeconds("site:" + rule.Host));
        return ScheduleKit.Card(rule.Host, card.Line, SleepKit.LetterIcon(rule.Host, ScheduleKit.CardIcon), card.RestingNow ? ScheduleWords.Resting : null,
            false, card.RestingNow, ScheduleKit.DayBar(card.Bar, card.Used, card.Rests, card.NowMinute, ScheduleKit.CardBar), card.FootLeading, card.FootTrailing, () => AddSite(rule.Host), ScheduleWords.Website);
    }

    private FrameworkElement Card(AppRule rule, PickableApp app, int minute)
    {
        var name = app?.Name ?? SleepWords.FallbackName(rule.BundleID);
        // An app missing from this PC gets a letter icon and an Unknown day bar with zero use and
        // no rests; clicking it still opens its sheet.
        if (app is null) return ScheduleKit.Card(name, ScheduleWords.Line(rule), SleepKit.LetterIcon(name, ScheduleKit.CardIcon),
            ScheduleWords.NotOnThisPc, true, true, ScheduleKit.DayBar(ScheduleCard.BarKind.Unknown, 0, Array.Empty<DayPiece>(), null, ScheduleKit.CardBar), ScheduleWords.HoldsAgain, "", () => Open(rule.BundleID));
        var card = ScheduleCard.Of(rule, UsedSeconds(rule.BundleID), minute, app.NeverRested);
        return ScheduleKit.Card(name, card.Line, SleepKit.AppIcon(rule.BundleID, name, ScheduleKit.CardIcon), card.RestingNow ? ScheduleWords.Resting : null,
            false, card.RestingNow, ScheduleKit.DayBar(card.Bar, card.Used, card.Rests, card.NowMinute, ScheduleKit.CardBar), card.FootLeading, card.FootTrailing, () => Open(rule.BundleID));
    }

    // Faded placeholders in the shape of the cards and tiles, while the page has nothing to show yet.
    private static FrameworkElement Placeholders()
    {
        static Border Block(double height, double radius) => new()
        {
            Height = height, CornerRadius = new CornerRadius(radius), Background = SleepKit.B("SXSunkBrush"),
        };
        var stack = new StackPanel { Spacing = 24, Opacity = 0.6 };
        AutomationProperties.SetName(stack, ScheduleWords.LoadingApps);
        // Two card blocks and sixteen tiles roughly match the layout that replaces them.
        stack.Children.Add(ScheduleKit.CardGrid([Block(150, 20), Block(150, 20)]));
        stack.Children.Add(SleepKit.TileGrid([.. Enumerable.Range(0, 16).Select(_ => (FrameworkElement)new StackPanel
        {
            Spacing = 8, Padding = new Thickness(4, 10, 4, 10), Children =
            {
                new Border { Width = 64, Height = 64, CornerRadius = new CornerRadius(16), Background = SleepKit.B("SXSunkBrush") },
                new Border { Width = 70, Height = 10, CornerRadius = new CornerRadius(5), Background = SleepKit.B("SXSunkBrush") },
            },
        })]));
        return stack;
    }

    // Opens an app's schedule sheet, or the plan offer when a new schedule would go over the cap.
    internal void Open(string id, RuleKind? show = null)
    {
        var doc = Policy();
        // Without an answered policy nothing opens.
        if (doc is null) return;
        var rule = ScheduleDraft.Existing(doc, id);
        // Only a new schedule is capped; an existing one always opens. A NeverRested app in the
        // list skips the offer, but an id not in the list always gets it.
        if (rule is null && WarriorCaps.RefusalFor(WarriorCaps.ListKind.Schedules, doc.ScheduleCount, _account.Warrior) == WarriorCaps.Refusal.NeedsWarrior)
        {
            var pick = App(id);
            if (pick is null || !pick.NeverRested)
            {
                Show(SleepSheet.WarriorOffer(() => { CloseOver(); PlansDoor.Open("apps"); }, CloseOver,
                    ScheduleWords.OfferTitle, ScheduleWords.OfferLine));
                return;
            }
        }
        var app = App(id) ?? new PickableApp(rule?.BundleID ?? id, NameOf(id), false, false);
        var draft = new ScheduleDraft(app.Id, rule, app.NeverRested);
        // A requested kind overrides the draft's own kind.
        if (show is { } kind) draft.Kind = kind;
        // The sheet gets every other app rule and every site, with sites turned into rules by
        // AsRule, sorted by name.
        var others = doc.Apps.Where(r => !string.Equals(r.BundleID, id, StringComparison.OrdinalIgnoreCase))
            .Select(r => (r, NameOf(r.BundleID))).Concat(doc.Sites.Select(r => (ScheduleDraft.AsRule(r), r.Host)))
            .OrderBy(p => p.Item2, StringComparer.CurrentCultureIgnoreCase).ToList();
        _sheet = new ScheduleSheet(app.Name, draft, rule, others, _watcher, _account.Warrior, UsedSeconds(app.Id), _usage is not null, Propose, AskRemove, CloseOver);
        Show(_sheet);
    }

    // Opens a website's schedule sheet, or the plan offer when a new schedule would go over the cap.
    // Time-limited rules are listed beside it only when the browsing limits carried.
    internal void AddSite(string typed)
    {
        var doc = Policy();
        if (doc is null) return;
        // Takes the parsed host, or else the trimmed text in lower case, so the same site always
        // maps to one key.
        var host = SiteRule.HostOf(typed) ?? typed.Trim().ToLowerInvariant();
        _askedForSite = false;
        var existing = ScheduleDraft.ExistingSite(doc, host);
        if (existing is null && WarriorCaps.RefusalFor(WarriorCaps.ListKind.Schedules, doc.ScheduleCount, _account.Warrior) == WarriorCaps.Refusal.NeedsWarrior)
        {
            Show(SleepSheet.WarriorOffer(() => { CloseOver(); PlansDoor.Open("apps"); }, CloseOver,
                ScheduleWords.OfferTitle, ScheduleWords.OfferLine));
            return;
        }
        // Whether browsing limits carried. When they didn't, time-limited rules are left out of
        // the list beside the sheet and the sheet gets no use.
        var limits = BrowsingLink.Read(_watcher).Carried;
        var draft = ScheduleDraft.ForSite(host, existing, limits);
        var others = doc.Apps.Select(r => (r, NameOf(r.BundleID)))
            .Concat(doc.Sites.Where(r => r.Host != draft.AppId).Select(r => (ScheduleDraft.AsRule(r), r.Host)))
            .Where(p => limits || p.Item1.Kind != RuleKind.Limit)
            .OrderBy(p => p.Item2, StringComparer.CurrentCultureIgnoreCase).ToList();
        _sheet = new ScheduleSheet(draft.AppId, draft, existing is null ? null : ScheduleDraft.AsRule(existing), others,
            _watcher, _account.Warrior, UsedSeconds("site:" + draft.AppId), _usage is not null && limits, Propose, AskRemove, CloseOver, _openSites);
        Show(_sheet);
        // Pushes usage right after the sheet shows, or null when limits didn't carry.
        _sheet.UsageChanged(limits ? _usage : null);
    }

    private void AskRemove(string name, bool waits, Func<Task> remove)
    {
        // The sheet is captured so either answer returns _over to it. The confirm goes on top
        // without removing the sheet. The remove task isn't awaited.
        var back = _sheet;
        var confirm = SleepSheet.ConfirmOff(ScheduleWords.RemoveAsk(name),
            waits ? ScheduleWords.RemoveWaits : ScheduleWords.WontRest(name), ScheduleWords.RemoveSchedule, ScheduleWords.KeepIt,
            () => { _root.Children.Remove(_over); _over = back; remove(); },
            () => { _root.Children.Remove(_over); _over = back; });
        _over = confirm;
        _root.Children.Add(confirm);
    }

    // One sheet at a time over the page: a new one replaces the one that was up.
    private void Show(FrameworkElement over)
    {
        // Removes only the tracked overlay; a sheet left under a confirm is still in _root.
        if (_over is not null) _root.Children.Remove(_over);
        _over = over;
        _root.Children.Add(over);
    }

    private void CloseOver()
    {
        // Removes every SleepSheet and ScheduleSheet child, not only _over, so anything stacked
        // under it goes too.
        foreach (var child in _root.Children.OfType<FrameworkElement>().Where(c => c is SleepSheet or ScheduleSheet).ToList())
            _root.Children.Remove(child);
        _over = null;
        _sheet = null;
        // Forces a rebuild so the page shows what the sheet changed.
        _drawn = null;
        Draw();
    }

    // Proposes an edit through the watcher, trying again up to three times while the policy it
    // edited was stale. A waiting answer stays as this page's callout.
    private async Task<SleepOutcome> Propose(Func<PolicyDocument, PolicyDocument> edit)
    {
        // Stays Unreachable when there is no policy or all three tries came back stale.
        SleepOutcome outcome = new SleepOutcome.Unreachable();
        for (var tries = 0; tries < 3; tries++)
        {
            var doc = _watcher.Policy;
            if (doc is null) break;
            // Each try applies the edit to the latest policy and sends it with a fresh id, so a
            // retry rebuilds the edit on the newer version.
            var d = await _watcher.ProposeAsync(edit(doc), $"protect-schedules-{Guid.NewGuid():N}");
            if (d?.Outcome == "stale") continue;
            outcome = d?.Outcome switch
            {
                null => new SleepOutcome.Unreachable(),
                "accepted" => new SleepOutcome.Accepted(),
                "waiting" => new SleepOutcome.Waiting(d.Until),
                _ => new SleepOutcome.Refused(d.Until),
            };
            break;
        }
        if (outcome is SleepOutcome.Accepted or SleepOutcome.Waiting)
        {
            // An accepted edit clears the waiting callout; refused or unreachable ones leave it.
            // The watcher refreshes before usage so new rules' ids are asked for.
            _outcome = outcome is SleepOutcome.Waiting ? outcome : null;
            await _watcher.RefreshAsync();
            RefreshUsageAsync();
        }
        return outcome;
    }

    private static class Demo
    {
        /// <summary>
        /// Each member returns null or does nothing, so loading and usage take the app list and
        /// service paths.
        /// </summary>
        public static IReadOnlyList<PickableApp> Apps() => null;
        public static IReadOnlyDictionary<string, double> Usage() => null;
        public static async Task StartAsync(AppSchedulesPage page) { await Task.CompletedTask; }
    }
}
