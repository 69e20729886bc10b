/*
 * Builds the Sleep mode dialogs as static factories that return a SleepSheet grid: confirming a
 * wait, unlocking, turning a protected toggle off, offering Warrior and choosing allowed apps.
 * Each factory lays out a title, text, an Ember figure, a body and action buttons through Make or
 * Fill, and passes the caller's close or cancel delegate in as the dismiss action. Policy changes
 * are never made here directly. Buttons hand an edit of PolicyDocument to the caller's propose
 * delegate and act once its task finishes. Buttons that refer to themselves in their own click
 * handler are declared null first and then assigned, so the lambda can capture the variable.
 */
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using CalneTo.Core.SleepMode;
using CalneTo.App.Shell;
using CalneTo.App.Today;
using CalneTo.Core.Journey;
using CalneTo.Core.Languages;
using CalneTo.Core.Protect;
using CalneTo.Core.Policy;

namespace CalneTo.App.SleepMode;

internal sealed partial class SleepSheet : Grid
{
  /// <summary>Step one of a lock: tell the user what pressing means, before anything arms.</summary>
  public static SleepSheet StartWait(Action start, Action cancel) => Make(width: 460,
    title: Lang.T("Start the 72-hour wait?"),
    text: Lang.T("Sleep mode is locked, so a shorter night or another app waits 72 hours first. Until then, the night stays as it is."),
    mark: null, lead: Ember(EmberMood.Sleepy, 72), big: false, body: System.Array.Empty<UIElement>(), actions: [
      SleepKit.Secondary(Lang.T("Not now"), cancel),
      SleepKit.Primary(Lang.T("Start the 72-hour wait"), start)], close: cancel);

  /// <summary>The unlock dialog. While the wait runs it offers to keep the lock; otherwise it starts
  /// the wait.</summary>
  public static SleepSheet Unlock(WaitPhase phase, DateTimeOffset now, Func<Action<PolicyDocument>, Task> propose, Action close)
  {
    // The keep-locked layout is used only when the phase is Running and also carries an end time;
    // any other phase, including Running without EndsAt, falls through to the start-the-wait
    // layout.
    if (phase.Kind == WaitPhaseKind.Running && phase.EndsAt is { } ends)
    {
      Button? keep = null;
      // keep is assigned before any click can run, so the lambda sees the real button rather than
      // null.
      keep = SleepKit.Primary(Lang.T("Keep it locked"), async () =>
      {
        Busy(started: true, keep);
        // The dialog closes only after the proposed CancelWait on the Sleep key has finished,
        // whatever its outcome.
        await propose(policy => SleepModeRules.CancelWait(policy, PolicyField.Sleep.Key));
        close();
      });
      return Make(width: 460, title: Lang.F("Unlocking in {0}", SleepWords.Left(ends - now)),
        text: Lang.F("Sleep mode stays locked until {0}.", SleepWords.ShortWithTime(ends, now)),
        mark: null, lead: Ember(EmberMood.Determined, 72), big: false, body: System.Array.Empty<UIElement>(),
        actions: [SleepKit.Secondary(Lang.T("Close"), close), keep], close: close);
    }

    Button? start = null;
    start = SleepKit.Primary(Lang.T("Start the 72-hour wait"), async () =>
    {
      Busy(started: true, start);
      // Starting the wait is proposed as clearing Sleep.Locked on the policy. The sheet then
      // closes once that task completes.
      await propose(policy => policy.Sleep.Locked = false);
      close();
    });
    return Make(width: 460, title: Lang.T("Unlock Sleep mode?"),
      text: Lang.T("Unlocking takes a 72-hour wait. Sleep mode stays on and locked until it ends, and you can cancel any time."),
      mark: null, lead: Ember(EmberMood.Sleepy, 72), big: false, body: System.Array.Empty<UIElement>(),
      actions: [SleepKit.Secondary(Lang.T("Keep it locked"), close), start], close: close);
  }

  /// <summary>Turning a toggle off under a lock: waiting to become ready, ready, or asking why
  /// before the wait starts.</summary>
  public static SleepSheet OffWait(WaitPhase phase, bool uninstallLocked, DateTimeOffset now,
    Func<Action<PolicyDocument>, Task<bool>> propose, Action close, string? name = null, PolicyField? field = null, Action<PolicyDocument>? offEdit = null)
  {
    // The sheet is built empty here and filled per branch, because the reason picker below needs
    // the instance before its buttons exist.
    var sheet = new SleepSheet(width: 460, close: close);
    // When no field is given, the wait phase, cancel and off edits all target the Sleep key, and
    // turnOff falls back to SleepModeRules.Off.
    string key = (field ?? PolicyField.Sleep).Key;
    Action<PolicyDocument> turnOff = offEdit ?? SleepModeRules.Off;
    name ??= SleepWords.Title; // the sheet speaks for whatever it's turning off; the default reads as it did
    // The cancel below goes through OffFlow, which cancels the wait on key and then closes.
    var flow = new OffFlow { propose = propose, key = key, close = close, turnOff = turnOff };
    switch (phase.Kind)
    {
      // Running needs an end time to show a countdown; without one, the switch drops through to
      // the reason picker.
      case WaitPhaseKind.Running when phase.EndsAt is { } endsAt:
        {
          Button? cancel = null;
          // Progress is the share of Ratchet.Cooldown already used. With a 72-hour cooldown and 18
          // hours left, the value is 1 − 18/72 = 0.75. Time already past the end is clamped to
          // zero remaining, which gives a full bar.
          var bar = new ProgressBar()
          {
            Minimum = 0,
            Maximum = 1,
            Value = 1 - System.Math.Max((endsAt - now).TotalSeconds, 0) / Ratchet.Cooldown.TotalSeconds,
            Height = 8,
            CornerRadius = new(4),
            Foreground = SleepKit.B("SXBrandBrush"),
          };
          var prompt = new CancelPrompt { flow = flow };
          cancel = prompt.cancel = SleepKit.Primary(Lang.T("Changed your mind? Cancel"), prompt.Cancel);
          sheet.Fill(SleepWords.TurningOffIn(SleepWords.Left(endsAt - now)),
            Lang.F("Ready to turn off on {0}", SleepWords.ShortWithTime(endsAt, now)),
            null, Ember(EmberMood.Determined, 72), big: false,
            new UIElement[] { bar, Note(Lang.T("Until then, it stays on"), Lang.T("If the urge passes, and it usually does, cancel with one tap. Nothing else changes."), "\uEA18", SleepKit.Hue.Leaf) },
            [SleepKit.Secondary(Lang.T("Close"), close), cancel], close);
          return sheet;
        }
      // Ready shows the final choice only when a lapse time is known, which is what ReadyUntil
      // displays.
      case WaitPhaseKind.Ready when phase.LapsesAt is { } lapsesAt:
        {
          Button? off = null, keep = null;
          // OffPrompt keeps both buttons busy while the proposal runs, closes the sheet when it
          // succeeds and releases them when it fails, so a failed attempt can be retried.
          var prompt = new OffPrompt { flow = flow };
          off = prompt.off = SleepKit.Danger(Lang.F("Turn off {0}", name), prompt.TurnOff);
          // The phase is checked again against the policy being edited, so the wait is cancelled
          // only if it is still Ready when the edit applies. The check uses the time captured when
          // the sheet was built, not the moment of the click.
          keep = prompt.keep = SleepKit.Primary(Lang.T("Keep it on"), async () => { Busy(started: true, off, keep); await propose(policy => { if (WaitPhase.Of(key, policy, now).Kind == WaitPhaseKind.Ready) SleepModeRules.CancelWait(policy, key); }); close(); });
          sheet.Fill(Lang.T("72 hours are up"), Lang.F("{0} can be turned off now. Still want to?", name),
            null, Ember(EmberMood.Watch, 72), big: false, new UIElement[]
            {
              Kit.Text(SleepWords.ReadyUntil(lapsesAt, now), "SXCaption", "SXText3Brush"),
              Kit.Text(Lang.T("If you keep it on, nothing changes. If you turn it off, you can turn it back on any time in one tap."), "SXBody", "SXText2Brush"),
            },
            [off, keep], close);
          return sheet;
        }
    }

    // Every other phase ends up here, including Lapsed, a Running phase with no end, and a Ready
    // phase with no lapse time. The reason chosen decides which edit is proposed.
    Reason? reason = null;
    Button? start = null;
    // The reason chooses the edit: DontNeed cancels the wait on the field's key, TooRestrictive
    // clears the Sleep lock whichever field is shown, and every other reason applies turnOff. The
    // sheet closes once the proposal has finished, whatever its outcome.
    start = SleepKit.Primary(Lang.T("Start the 72-hour wait"),
      async () => { Busy(started: true, start); await propose(reason == Reason.DontNeed ? policy => SleepModeRules.CancelWait(policy, key) : reason == Reason.TooRestrictive ? policy => policy.Sleep.Locked = false : turnOff); close(); });
    // Start stays disabled until a tile is picked. Refresh below keeps it in step with reason.
    start.IsEnabled = false;
    var answer = new Grid { ColumnSpacing = 12 };
    answer.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
    answer.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
    answer.Children.Add(Ember(EmberMood.Sleepy, CodeBoxHeight));
    var bubble = TodayKit.Bubble(Lang.T("No wrong answers. What’s going on?"));
    bubble.VerticalAlignment = VerticalAlignment.Center;
    bubble.Margin = new(12, 0, 0, 0);
    Grid.SetColumn(bubble, 1);
    answer.Children.Add(bubble);

    // Six plain tiles in two columns, one tap each.
    var grid = new Grid { ColumnSpacing = 10, RowSpacing = 10 };
    grid.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
    grid.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
    (Reason Kind, string Title, string Glyph)[] options =
    [
      (Reason.NeedForWork, Lang.T("Need for work"), "\uE8A5"),
      (Reason.TooRestrictive, Lang.T("Too restrictive"), "\uE9E9"),
      (Reason.FalseBlocking, Lang.T("False blocking"), "\uE7C1"),
      (Reason.TakingABreak, Lang.T("Taking a break"), "\uE769"),
      (Reason.DontNeed, Lang.T("Don’t need anymore"), "\uE73E"),
      (Reason.Other, Lang.T("Other"), "\uE712"),
    ];
    var buttons = new List<Button>();
    for (int i = 0; i < options.Length; i++)
    {
      // The tuple is copied into a per-iteration local, so each click handler captures its own
      // option.
      var option = options[i];
      var chip = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
      chip.Children.Add(SleepKit.Glyph(option.Glyph, 14, SleepKit.B("SXBrandInkBrush")));
      chip.Children.Add(Kit.Text(option.Title, "SXLabel", "SXTextBrush"));
      var row = new Button { Style = (Style)Application.Current.Resources["SXPlainButton"], Content = chip, Padding = new(14, 12, 14, 12), CornerRadius = new(14), HorizontalAlignment = HorizontalAlignment.Stretch };
      AutomationProperties.SetName(row, option.Title);
      row.Click += (_, _) =>
      {
        reason = option.Kind;
        Refresh();
      };
      // Tiles fill two columns row by row. For example, i = 3 lands in column 1 of row 1, and i =
      // 4 adds a third row and lands in column 0 of row 2.
      Grid.SetColumn(row, i % 2);
      if (i % 2 == 0) grid.RowDefinitions.Add(new() { Height = GridLength.Auto });
      Grid.SetRow(row, i / 2);
      grid.Children.Add(row);
      buttons.Add(row);
    }
    // Runs once before showing, so every tile starts with no border and start stays disabled.
    Refresh();

    // The subtitle puts the lapsed wait first, then the uninstall lock, and otherwise the Sleep
    // lock.
    sheet.Fill(Lang.F("Turn off {0}?", name),
      phase.Kind == WaitPhaseKind.Lapsed ? SleepWords.WaitLapsed : uninstallLocked ? Lang.T("Uninstall lock is on") : Lang.T("Lock Sleep mode is on"),
      null, answer, big: false, new UIElement[]
      {
        grid,
        Note(Lang.T("Ember waits 72 hours first"), Lang.T("That’s long enough for an urge to pass. If it was something else, it’ll still be true in three days."), "\uE916", SleepKit.Hue.Brand),
      }, [SleepKit.Secondary(Lang.T("Keep it on"), close), start], close);
    return sheet;

    void Refresh()
    {
      start!.IsEnabled = reason is not null;
      for (int i = 0; i < buttons.Count; i++)
      {
        // buttons and options share indices because both were filled in the same loop. Only the
        // chosen tile gets the 2-pixel brand border.
        bool chosen = options[i].Kind == reason;
        buttons[i].BorderBrush = chosen ? SleepKit.B("SXBrandBrush") : null;
        buttons[i].BorderThickness = new(chosen ? 2 : 0);
      }
    }
  }

  /// <summary>An icon tile beside a title and a line, on a sunken card.</summary>
  static FrameworkElement Note(string title, string line, string glyph, SleepKit.Hue hue)
  {
    // The icon column sizes to the tile, and the text takes the rest of the width. The tile is
    // pinned to the top so it stays level with the title when the line wraps.
    var grid = new Grid { ColumnSpacing = 12 };
    grid.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
    grid.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
    var tile = SleepKit.IconTile(glyph, hue);
    tile.VerticalAlignment = VerticalAlignment.Top;
    grid.Children.Add(tile);
    var words = Kit.Stack(2, Kit.Text(title, "SXLabel", "SXTextBrush"), Kit.Text(line, "SXCaption", "SXText2Brush"));
    Grid.SetColumn(words, 1);
    grid.Children.Add(words);
    return new Border { Background = SleepKit.B("SXSunkBrush"), CornerRadius = new(16), Padding = new(14, 12, 14, 12), Child = grid };
  }

  /// <summary>Offers Warrior: what it adds, in words, and nothing changed until yes.</summary>
  public static SleepSheet WarriorOffer(Action seeWarrior, Action close,
    string? title = null, string? line = null)
  {
    // Callers can replace the title and the line. Null falls back to the default Sleep-mode pitch.
    title ??= Lang.T("Protect your nights");
    line ??= Lang.T("Sleep mode rests every app you haven’t allowed, all night.");
    // Each summary row gets an empty Border as its trailing content.
    var rows = SleepKit.Summary(Lang.T("Also with Warrior"), [
      SleepKit.SummaryRow(Lang.T("Uninstall lock"), "\uEA18", SleepKit.Hue.Night, new Border()),
      SleepKit.SummaryRow(Lang.T("Strict"), "\uE72E", SleepKit.Hue.Brand, new Border()),
      SleepKit.SummaryRow(Lang.T("Bigger lists"), "\uE8A5", SleepKit.Hue.Brand, new Border()),
    ]);
    Button[] actions = [SleepKit.Secondary(Lang.T("Not now"), close), SleepKit.Primary(Lang.T("See Warrior"), seeWarrior)];
    return Make(width: 440, title: title, text: line, mark: Lang.T("Warrior"),
      lead: new EmberView(120, EmberMood.Calm, EmberStage.Flame) { HorizontalAlignment = HorizontalAlignment.Center },
      big: false, body: [rows], actions: actions, close: close);
  }

  /// <summary>Picks apps without typing an executable name: the search filters by the name a person
  /// sees, and the choice is what the allow-list stores.</summary>
  public static SleepSheet Chooser(
    Task<IReadOnlyList<PickableApp>> loading, IReadOnlySet<string> chosen,
    Action<IReadOnlySet<string>> done, Action cancel)
  {
    // The caller's set is copied with ordinal comparison, so ticks change only this copy. Cancel
    // leaves chosen untouched, and Done hands over the copy.
    var picked = new HashSet<string>(chosen, StringComparer.Ordinal);
    var search = Kit.Field(new TextBox { PlaceholderText = Lang.T("Search apps…"), CornerRadius = new(12) });
    Kit.State(search, "TextControlBorderBrushFocused", SleepKit.B("SXBrandBrush"));
    AutomationProperties.SetName(search, Lang.T("Search apps"));
    var list = new StackPanel { Spacing = 4 };
    var scroll = new ScrollViewer { Content = list, Height = 320, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    var frame = new Grid();
    frame.Children.Add(scroll);
    var ring = new ProgressRing { IsActive = true, Width = 28, Height = 28, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
    frame.Children.Add(ring);

    // apps stays empty until loading completes, so typing before then renders an empty list.
    IReadOnlyList<PickableApp> apps = [];
    search.TextChanged += (_, _) => Render();

    var sheet = Make(width: 480, title: Lang.T("Let apps through at night"), text: null, mark: null, lead: null, big: false, body: [search, frame],
      actions: [SleepKit.Secondary(Lang.T("Cancel"), cancel), SleepKit.Primary(Lang.T("Done"), () => done(picked))], close: cancel);
    sheet.Loaded += async (_, _) =>
    {
      // A load that throws is treated as an empty app list rather than leaving the spinner
      // running.
      try { apps = await loading; }
      catch { apps = []; }
      {
        ring.IsActive = false;
        Render();
      }
    };
    return sheet;

    void Render()
    {
      // The list is rebuilt on every keystroke. Ticks survive filtering because each box reads its
      // state from picked by Key.
      list.Children.Clear();
      string query = search.Text.Trim();
      foreach (var app in apps)
      {
        // Only the display name is matched, ignoring case in the current culture. A query that is
        // blank after trimming shows every app.
        if (query.Length > 0 && !app.Name.Contains(query, StringComparison.CurrentCultureIgnoreCase)) continue;
        var box = new CheckBox { Content = app.Name, IsChecked = picked.Contains(app.Id) };
        // Adding a key that is already present, or removing one that is absent, leaves picked
        // unchanged.
        box.Checked += (_, _) => picked.Add(app.Id);
        box.Unchecked += (_, _) => picked.Remove(app.Id);
        list.Children.Add(box);
      }
    }
  }

  internal static string? NoNote() => null;

  internal static FrameworkElement LockedPill() => SleepKit.Pill(Lang.T("Locked"), SleepKit.Hue.Brand, "\uE72E");

  sealed record KeyFieldHooks(Action? Changed, Action? Enter);
}
