/*
 * Renders a guardian-facing card for a channel filter and turns each mode switch, add or removal
 * into a policy proposal sent through the watcher. Draw is the single render path: it rebuilds the
 * mode area, the list and the outcome callout, but skips the work when nothing it depends on has
 * changed. Edits go through Change, which marks the card busy, awaits Propose and then clears busy
 * and redraws. Draw must run before the handlers do anything, because they rely on the _canChange
 * flag that Draw sets.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using CalneTo.App.Challenges;
using CalneTo.App.Services;
using CalneTo.App.Shell;
using CalneTo.App.SleepMode;
using CalneTo.Core.Policy;
using CalneTo.Core.Protect;
using CalneTo.Core.SleepMode;

namespace CalneTo.App.Protect;

/// <summary>The YouTube channel policy on Browsing, seeded from what the device was last sent.</summary>
public sealed class ChannelsCard : UserControl
{
  /// <summary>
  /// Caps the width of the mode selector's column at 440, so it does not stretch across wide
  /// windows.
  /// </summary>
  private const double SegmentedMax = 440;

  private readonly ProtectionWatcher _watcher;
  private readonly Account _account;

  /// <summary>
  /// Holds the lead line, the mode selector, the mode description row and, when relevant, the
  /// empty-allow warning; DrawMode rebuilds it on every real draw.
  /// </summary>
  private readonly StackPanel _top = new() { Spacing = 12 };
  /// <summary>
  /// Holds the problem callout, the count label, the channel rows and the show-all link; DrawList
  /// rebuilds it.
  /// </summary>
  private readonly StackPanel _listRest = new() { Spacing = 12 };
  /// <summary>
  /// Holds only the outcome callout and collapses when there is none.
  /// </summary>
  private readonly StackPanel _after = new() { Spacing = 12 };
  private readonly TextBox _field;
  private readonly Button _add;
  /// <summary>
  /// Text of the last refused add, shown in a coral callout until the next add or removal.
  /// </summary>
  private string? _problem;
  /// <summary>
  /// True while a proposal is in flight; it feeds ChannelList.CanChange, so controls lock during
  /// the round trip.
  /// </summary>
  private bool _busy;
  /// <summary>
  /// Cached by Draw and read by every handler, so input is ignored until the first Draw has run.
  /// </summary>
  private bool _canChange;
  /// <summary>
  /// Whether the full list is expanded rather than trimmed by ChannelList.Shown.
  /// </summary>
  private bool _all;
  private SleepOutcome? _outcome;
  /// <summary>
  /// Key of the last rendered state; setting it to null forces the next Draw to rebuild.
  /// </summary>
  private string? _drawn;

  public ChannelsCard(ProtectionWatcher watcher, Account account)
  {
    _watcher = watcher;
    _account = account;
    _field = Kit.Field<TextBox>(new TextBox
    {
      PlaceholderText = BrowsingWords.HandlePlaceholder,
      Height = 42,
      CornerRadius = new(14),
      Padding = new(14, 10, 12, 0),
      FontSize = 15,
      FontWeight = FontWeights.SemiBold,
      IsSpellCheckEnabled = false,
      IsTextPredictionEnabled = false,
    });
    // The field takes the brand colour while focused.
    Kit.State(_field, "TextControlBorderBrushFocused", SleepKit.B("SXBrandBrush"));
    AutomationProperties.SetName(_field, BrowsingWords.HandleLabel);
    // Trimming means a draft of only spaces, such as "   ", leaves Add disabled.
    _field.TextChanged += (_, _) => _add.IsEnabled = _canChange && _field.Text.Trim().Length > 0;
    _field.KeyDown += (_, e) =>
    {
      // Return adds; Escape clears the draft.
      if (e.Key == Windows.System.VirtualKey.Enter)
      {
        e.Handled = true;
        Add();
      }
      else if (e.Key == Windows.System.VirtualKey.Escape && _field.Text.Length > 0)
      {
        e.Handled = true;
        _field.Text = "";
      }
    };
    _add = SleepKit.Primary(BrowsingWords.Add, Add);
    _add.VerticalAlignment = VerticalAlignment.Bottom;
    // Starts disabled because the field starts empty.
    _add.IsEnabled = false;

    var draft = new Grid { ColumnSpacing = 8 };
    draft.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
    draft.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
    draft.Children.Add(_field);
    Grid.SetColumn(_add, 1);
    draft.Children.Add(_add);

    var card = new StackPanel
    {
      Spacing = 12,
      Children = { _top, draft, _listRest, BrowsingKit.Divider(), BrowsingKit.ListRow(BrowsingKit.GlyphTile("\uE785"), BrowsingWords.NeverLocked, BrowsingWords.NeverLockedLine) },
    };

    Content = new StackPanel
    {
      Spacing = 12,
      Children = { SleepKit.SectionLabel(BrowsingWords.Channels), SleepKit.Section(card, new(16, 14, 16, 6)), _after },
    };
  }

  /// <summary>True when the guardian is drafting; the view puts the caret there on demand.</summary>
  public bool HasFocus => XamlRoot != null && FocusManager.GetFocusedElement(XamlRoot) is TextBox { } box && box == _field;

  /// <summary>
  /// Queued on the dispatcher so focus is set after any pending layout, not during the caller's
  /// work.
  /// </summary>
  public void TakeFocus() => DispatcherQueue.TryEnqueue(() => _field.Focus(FocusState.Programmatic));

  /// <summary>
  /// Exposes the policy only when protection reach is Ready; otherwise every handler treats the
  /// card as unmanaged and does nothing.
  /// </summary>
  private PolicyDocument? Policy() =>
    new ProtectInputs(_watcher.Status, _watcher.Asked, AppInfo.Installed, _watcher.Policy, _account.Warrior, false, DateTimeOffset.Now).Reach == ProtectReach.Ready
      ? _watcher.Policy
      : null;

  public void Draw()
  {
    var policy = Policy();
    var browsing = BrowsingLink.Read(_watcher);
    var youtube = policy?.YouTube;
    var outcome = SleepWords.Outcome(_outcome, DateTimeOffset.Now);
    // Joins everything the visuals depend on, for example
    // "False|Block|a,b|True|False||…|False"; the channel list is part of the key, so
    // an edit to it redraws even when the mode is unchanged.
    var key = $"{policy is null}|{youtube?.ChannelMode}|{(youtube is null ? "" : string.Join(",", youtube.Channels))}|{browsing.Carried}|{_busy}|{_problem}|{outcome}|{_all}";
    if (key == _drawn) return;
    _drawn = key;

    // Stores the result for the handlers and passes it down, so all controls agree on whether
    // editing is allowed.
    var change = _canChange = ChannelList.CanChange(youtube, _busy, browsing.Carried);
    DrawMode(youtube, change);
    DrawList(youtube, change);

    _after.Children.Clear();
    // An Accepted outcome has already been cleared in Change, so only waiting, refused or
    // unreachable results reach this callout.
    if (outcome is { } mark) _after.Children.Add(SleepKit.Callout(mark));
    _after.Visibility = _after.Children.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
  }

  private void DrawMode(YouTube? youtube, bool canChange)
  {
    // With no channel policy the card falls back to the enum's default mode for both the selector
    // and the description.
    var mode = youtube?.ChannelMode ?? default;
    _top.Children.Clear();
    var lead = Kit.Text(BrowsingWords.ChannelsLine, "SXBody", "SXText2Brush");
    _top.Children.Add(lead);

    var modes = ChannelList.Modes;
    var segmented = ChallengesKit.Segmented(
      [.. modes.Select(BrowsingWords.Mode)],
      modes.ToList().IndexOf(mode),
      i => SetMode(modes[i]),
      BrowsingWords.WhichChannels);
    // Locked segments are made inert and dimmed rather than disabled, so they still show the
    // current choice.
    if (!canChange)
    {
      segmented.IsHitTestVisible = false;
      segmented.Opacity = 0.5;
    }
    var bar = new Grid();
    bar.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star), MaxWidth = SegmentedMax });
    bar.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
    bar.Children.Add(segmented);
    _top.Children.Add(bar);

    _top.Children.Add(BrowsingKit.ListRow(
      BrowsingKit.GlyphTile(mode switch
      {
        ChannelMode.Block => "\uE73E",
        ChannelMode.Allow => "\uE711",
        _ => "\uE768",
      }),
      BrowsingWords.ModeTitle(mode),
      BrowsingWords.ModeLine(mode)));

    // Warns when ChannelList.AllowEmpty judges the current allow setup to be empty.
    if (youtube is not null && ChannelList.AllowEmpty(youtube))
      _top.Children.Add(SleepKit.Callout(new(BrowsingWords.AllowEmpty, CalloutHue.Sun, SleepGlyph.Check)));
  }

  private void DrawList(YouTube? youtube, bool canChange)
  {
    var channels = youtube?.Channels ?? [];
    var mode = youtube?.ChannelMode ?? default;

    _field.IsEnabled = canChange;
    // Recomputed here as well as on TextChanged, because a draft typed while locked must become
    // addable once the card unlocks.
    _add.IsEnabled = canChange && _field.Text.Trim().Length > 0;

    _listRest.Children.Clear();
    if (_problem is { } problem) _listRest.Children.Add(SleepKit.Callout(new(problem, CalloutHue.Coral, SleepGlyph.Check)));
    var count = SleepKit.SectionLabel(BrowsingWords.Count(channels.Count));
    count.Margin = new(0, 8, 0, 0);
    _listRest.Children.Add(count);

    var list = new StackPanel();
    if (channels.Count == 0)
    {
      var none = Kit.Text(BrowsingWords.NoChannels, "SXBody", "SXText3Brush");
      none.Margin = new(0, 0, 0, 12);
      list.Children.Add(none);
    }

    // Shown trims the list unless _all is set; the count label above still uses the full count.
    var shown = ChannelList.Shown(channels, _all);
    for (var i = 0; i < shown.Count; i++)
    {
      if (i > 0) list.Children.Add(BrowsingKit.Divider());
      list.Children.Add(ChannelRow(shown[i], mode, canChange));
    }
    _listRest.Children.Add(list);

    // The extra clause keeps the "show fewer" link while the list is expanded with more than five
    // channels.
    if (ChannelList.OffersShowAll(channels.Count, _all) || (_all && channels.Count > 5))
    {
      var link = BrowsingKit.Link(
        _all ? BrowsingWords.ShowFewer : BrowsingWords.ShowAll(channels.Count),
        () => { _all = !_all; Draw(); });
      link.HorizontalAlignment = HorizontalAlignment.Left;
      _listRest.Children.Add(link);
    }
  }

  private FrameworkElement ChannelRow(string handle, ChannelMode mode, bool canRemove)
  {
    // handle[..1] below needs a non-empty handle; "kidsnews" gives the label "@kidsnews" and the
    // avatar letter "K".
    var label = $"@{handle}";

    var avatar = new Border
    {
      Width = 32,
      Height = 32,
      CornerRadius = new(9),
      Background = SleepKit.B("SXBrandWashBrush"),
      Child = new TextBlock
      {
        Text = handle[..1].ToUpperInvariant(),
        FontWeight = FontWeights.Black,
        FontSize = 14,
        Foreground = SleepKit.B("SXBrandInkBrush"),
        HorizontalAlignment = HorizontalAlignment.Center,
        VerticalAlignment = VerticalAlignment.Center,
      },
    };

    var badge = new Border
    {
      Background = SleepKit.B(mode switch
      {
        ChannelMode.Block => "SXLeafTintBrush",
        ChannelMode.Allow => "SXCoralTintBrush",
        _ => "SXLineSoftBrush",
      }),
      CornerRadius = new(10),
      Padding = new(9, 3, 9, 4),
      Child = Kit.Nunito(
        BrowsingWords.Pill(mode),
        13,
        FontWeights.Black,
        mode switch
        {
          ChannelMode.Block => "SXLeafInkBrush",
          ChannelMode.Allow => "SXCoralInkBrush",
          _ => "SXText2Brush",
        }),
    };

    var remove = new Button
    {
      Style = (Style)Application.Current.Resources["SXPlainButton"],
      Width = 28,
      Height = 28,
      CornerRadius = new(14),
      Content = SleepKit.Glyph("\uE711", 11, SleepKit.B("SXText3Brush"), true),
      IsEnabled = canRemove,
    };
    AutomationProperties.SetName(remove, BrowsingWords.RemoveChannel(label));
    ToolTipService.SetToolTip(remove, BrowsingWords.RemoveChannel(label));
    // Each row captures its own handle, so a click removes that entry even after the list has been
    // redrawn.
    remove.Click += (_, _) => Remove(handle);

    var tail = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12, VerticalAlignment = VerticalAlignment.Center };
    tail.Children.Add(badge);
    tail.Children.Add(remove);

    var row = new Grid { ColumnSpacing = 12, MinHeight = 48 };
    row.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
    row.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
    row.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
    avatar.VerticalAlignment = VerticalAlignment.Center;
    row.Children.Add(avatar);

    var text = Kit.Text(label, "SXLabel", "SXTextBrush");
    text.VerticalAlignment = VerticalAlignment.Center;
    text.TextTrimming = TextTrimming.CharacterEllipsis;
    Grid.SetColumn(text, 1);
    row.Children.Add(text);

    Grid.SetColumn(tail, 2);
    row.Children.Add(tail);
    AutomationProperties.SetName(row, $"{label}, {BrowsingWords.Pill(mode)}");
    return row;
  }

  private void SetMode(ChannelMode mode)
  {
    var policy = Policy();
    // Picking the mode that is already active sends nothing.
    if (!_canChange || policy is null || policy.YouTube.ChannelMode == mode) return;
    _ = Change(ChannelList.Setting(mode));
  }

  private void Add()
  {
    var policy = Policy();
    if (!_canChange || policy is null) return;

    // ChannelList.Add parses the draft against the current policy and the account, and returns
    // either a handle or a refusal reason.
    var (handle, refusal) = ChannelList.Add(_field.Text, policy, _account.Warrior);
    if (refusal is { } why)
    {
      _problem = ChannelList.Refusal(why);
      // Clears the cached key so the refusal callout is drawn at once.
      _drawn = null;
      Draw();
      return;
    }

    _problem = null;
    // The draft is cleared before the proposal goes out; after a refusal it is kept so the
    // guardian can correct it.
    _field.Text = "";
    _ = Change(ChannelList.Adding(handle));
  }

  private void Remove(string handle)
  {
    // Does not check Policy; if the policy has gone, Propose reports Unreachable instead.
    if (!_canChange) return;
    _problem = null;
    _ = Change(ChannelList.Removing(handle));
  }

  private async Task Change(System.Action<PolicyDocument> edit)
  {
    // The first Draw shows the locked, busy state and clears any earlier outcome before the
    // network wait.
    _busy = true;
    _outcome = null;
    _drawn = null;
    Draw();
    _outcome = await Propose(edit);
    // Success shows no callout, so only non-accepted outcomes remain visible.
    if (_outcome is SleepOutcome.Accepted) _outcome = null;
    _busy = false;
    _drawn = null;
    Draw();
  }

  // Accepted, waiting, stale (retried once), refused and unanswered —
  // computed over a copy of the policy with the edit applied.
  private async Task<SleepOutcome> Propose(System.Action<PolicyDocument> edit)
  {
    // At most two attempts: a "stale" reply retries once with a fresh copy of the latest policy,
    // and a second stale reply falls through to Unreachable.
    for (var attempt = 0; attempt < 2; attempt++)
    {
      // Each attempt copies the current policy, so the edit is applied to the newest version
      // rather than to the one that went stale.
      var draft = _watcher.Policy?.Copy();
      if (draft is null) return new SleepOutcome.Unreachable();
      edit(draft);
      // Every attempt carries a new id of the form "channels-" followed by 32 hex digits.
      var decision = await _watcher.ProposeAsync(draft, $"channels-{Guid.NewGuid():N}");
      switch (decision?.Outcome)
      {
        case "accepted": return new SleepOutcome.Accepted();
        case "waiting": return new SleepOutcome.Waiting(decision.Until);
        case "stale": continue;
        // Any other non-null outcome string counts as a refusal, while a null decision or outcome
        // counts as unreachable.
        case { }: return new SleepOutcome.Refused(decision.Until);
        default: return new SleepOutcome.Unreachable();
      }
    }
    return new SleepOutcome.Unreachable();
  }
}
