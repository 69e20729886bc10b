/*
 * Builds the settings screen entirely in code: a header with a search field, a scrolling column of
 * grouped sections, a right-hand guide when the window is wide, and a row of chips when it is
 * narrow. DrawColumn is the single redraw path. It rebuilds every section from the current
 * account, reminder and protection state or, while the field holds text, draws search results
 * instead; search typing, change events and the leave buttons all feed into it. Three fields share
 * navigation state and ViewChanged reconciles them: _picked, _spied and _target. Sign-out and
 * delete first refresh the protection policy, then open a locked, unreadable or leave sheet
 * through Show.
 */
#pragma warning disable 0168, 0219

namespace CalneTo.App.You;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using global::Windows.ApplicationModel.DataTransfer;

/// <summary>You's settings: a column of grouped sections with a guide for where you are, chips for
/// narrow widths, and a search that answers from these settings and from protection.</summary>
public sealed partial class SettingsPage : UserControl
{
    /// <summary>
    /// Holds _layer, and above it any sheet or toast; both are added as later siblings of _layer so
    /// they draw on top of the page.
    /// </summary>
    private readonly Grid _root = new();
    /// <summary>
    /// Wraps the whole frame; Show marks it covered and stops it taking pointer input while a sheet
    /// is up, and CloseSheet undoes both.
    /// </summary>
    private readonly Slips.CoverableLayer _layer = new();
    private readonly StackPanel _column = new() { Spacing = 30 };
    private readonly ScrollViewer _scroll = new()
    {
        HorizontalScrollMode = ScrollMode.Disabled,
        HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
    };
    private readonly StackPanel _guide = new()
    {
        Spacing = 2,
        Width = 184,
        HorizontalAlignment = HorizontalAlignment.Right,
        VerticalAlignment = VerticalAlignment.Top,
        Margin = new Thickness(0, 14, 0, 0),
    };
    private readonly StackPanel _chips = new() { Orientation = Orientation.Horizontal, Spacing = 8 };
    /// <summary>
    /// Assigned in the constructor because its content is the _chips field, which a field
    /// initializer cannot refer to.
    /// </summary>
    private readonly ScrollViewer _chipsScroll;
    private readonly TextBox _search;
    /// <summary>
    /// Maps each drawn section to its group element. DrawColumn clears and refills it, and it stays
    /// empty while search results are shown, so Go and Spy have nothing to measure then.
    /// </summary>
    private readonly Dictionary<Section, FrameworkElement> _sections = [];
    /// <summary>
    /// Its top padding of 14 is the same 14 that Go subtracts, so a picked section lands with its
    /// heading just under the top edge of the viewport.
    /// </summary>
    private readonly Grid _columnFrame = new() { Padding = new Thickness(0, 14, 0, 56) };
    private readonly Services.Account _account;
    private readonly Services.ProtectionWatcher _watcher;
    private readonly SettingsDoors _doors;
    private readonly Services.MeLink _link;
    /// <summary>
    /// Section lit by scroll position, set only by Spy; used when nothing has been picked.
    /// </summary>
    private Section? _spied;
    /// <summary>
    /// Section chosen from the guide or chips; it outranks _spied in Current until the wheel turns
    /// or a settled scroll ends away from _target.
    /// </summary>
    private Section? _picked;
    /// <summary>
    /// Offset Go asked the scroller for; null when no programmatic scroll is pending, and cleared
    /// on every final view change.
    /// </summary>
    private double? _target;
    /// <summary>
    /// The one open sheet, if any; Show always closes the previous one first, so there is never
    /// more than one.
    /// </summary>
    private FrameworkElement? _sheet;
    /// <summary>
    /// Latest toast. Toast compares against it, so an older toast's timer never removes a newer
    /// toast.
    /// </summary>
    private Border? _toast;
    /// <summary>
    /// Leaving model for the delete flow: OpenExit creates it, and every stay, close or finish path
    /// sets it back to null.
    /// </summary>
    private Core.Me.LeavingModel? _asking;
    /// <summary>
    /// True while GateAsync runs; LeaveSection disables both leave buttons and Press ignores
    /// further presses until it clears.
    /// </summary>
    private bool _checking;
    private bool _rail = true;
    /// <summary>
    /// Static so the value outlives this instance: an appearance change stores the scroll offset
    /// here, and whichever page draws next consumes it once.
    /// </summary>
    private static double? s_keepOffset;
    /// <summary>
    /// Unread inbox count; InboxRow shows the badge and the item status only when it is above zero,
    /// so null and zero look the same.
    /// </summary>
    private int? _unread;

    internal SettingsPage(Services.Account account, Services.ProtectionWatcher watcher, SettingsDoors doors)
    {
        _account = account;
        _watcher = watcher;
        _doors = doors;
        // Used later for the delete flow's TellAsync and DeleteAccountAsync calls.
        _link = new(account);
        _search = Shell.Kit.Field(new TextBox
        {
            PlaceholderText = YouWords.SearchSettings, Width = 260, Height = 34, MinHeight = 34,
            FontFamily = (FontFamily)Application.Current.Resources["SXTextFont"], FontWeight = FontWeights.Bold, FontSize = 14,
            Padding = new Thickness(12, 6, 12, 6), CornerRadius = new CornerRadius(10),
            Background = SettingsKit.B("SXSunkBrush"), BorderBrush = SettingsKit.B("SXLineSoftBrush"), BorderThickness = new Thickness(1),
            VerticalAlignment = VerticalAlignment.Center,
        }, SettingsKit.B("SXSurfaceBrush"));
        // Gives the field's hover and focus visual states the page's brushes by WinUI resource
        // key, so hover keeps the sunk background and focus shows the brand border.
        Shell.Kit.State(_search, "TextControlBackgroundPointerOver", SettingsKit.B("SXSunkBrush"));
        Shell.Kit.State(_search, "TextControlBorderBrushFocused", SettingsKit.B("SXBrandBrush"));
        Shell.Kit.State(_search, "TextControlBorderBrushPointerOver", SettingsKit.B("SXLineBrush"));
        Shell.Kit.State(_search, "TextControlForegroundFocused", SettingsKit.B("SXTextBrush"));
        Shell.Kit.State(_search, "TextControlForegroundPointerOver", SettingsKit.B("SXTextBrush"));
        AutomationProperties.SetName(_search, YouWords.SearchSettings);
        ToolTipService.SetToolTip(_search, YouWords.SearchSettings + " (Ctrl+F)");
        // Every change of text rebuilds the column, and through Layout the guide and chips hide as
        // soon as the text is non-blank.
        _search.TextChanged += (_, _) => DrawColumn();
        _search.KeyDown += (_, e) =>
        {
            // Enter opens the first result in display order: the first match of the first group
            // Found returns. Section groups come in Shown order before the protection group. With
            // no match Enter is still marked handled and nothing opens.
            if (e.Key == global::Windows.System.VirtualKey.Enter)
            {
                e.Handled = true;
                Find? first = Found().SelectMany(g => g.Finds).FirstOrDefault();
                if (first is not null)
                {
                    first.Open();
                }
            }
            else if (e.Key == global::Windows.System.VirtualKey.Escape && _search.Text.Length > 0)
            {
                e.Handled = true;
                _search.Text = "";
            }
        };
        // Ctrl+F on the page focuses the field with keyboard focus and selects its text, so typing
        // replaces the previous query.
        Microsoft.UI.Xaml.Input.KeyboardAccelerator find = new()
        {
            Key = global::Windows.System.VirtualKey.F,
            Modifiers = global::Windows.System.VirtualKeyModifiers.Control,
        };
        find.Invoked += (_, e) =>
        {
            e.Handled = true;
            _search.Focus(FocusState.Keyboard);
            _search.SelectAll();
        };
        KeyboardAccelerators.Add(find);
        // Hidden placement keeps the accelerator out of automatic tooltips; the field's own
        // tooltip already names Ctrl+F.
        KeyboardAcceleratorPlacementMode = Microsoft.UI.Xaml.Input.KeyboardAcceleratorPlacementMode.Hidden;
        // The chips under the field — one tap to a section, for the width where the rail is off.
        _chipsScroll = new ScrollViewer { Content = _chips, HorizontalScrollMode = ScrollMode.Auto, HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden, VerticalScrollMode = ScrollMode.Disabled, VerticalScrollBarVisibility = ScrollBarVisibility.Disabled, Margin = new Thickness(0, 0, 0, 8) };
        Background = SettingsKit.B("SXPageBrush");

        _root.Children.Add(_layer);
        Content = _root;
        // Frame must run after _search and _chipsScroll exist, because it places both in the grid.
        Frame();
        // A pick or a key scrolls and changes the highlight together; don't let the spy fight it.
        _scroll.ViewChanged += (_, e) =>
        {
            // Once a scroll settles, an offset more than 2 px from the requested target means the
            // user moved it, so the pick is dropped and the spy decides. For example, Go targets
            // 600 and the user drags to 900: |900−600| = 300 > 2, so _picked is cleared. Landing
            // at 599.5 keeps the pick.
            if (!e.IsIntermediate && _target is { } t && Math.Abs(_scroll.VerticalOffset - t) > 2)
            {
                _picked = null;
            }
            if (!e.IsIntermediate)
            {
                _target = null;
            }
            // Runs on intermediate changes too, so _spied follows a live scroll; while _picked is
            // set it still wins in Current.
            Spy();
        };
        // A wheel turn is the user taking over, so the pick is dropped at once rather than waiting
        // for the scroll to settle.
        _scroll.PointerWheelChanged += (_, _) => _picked = null;
        SizeChanged += (_, e) =>
        {
            // 820 px is the switch between guide rail and chips; Layout runs only when the width
            // crosses it, not on every resize.
            bool rail = e.NewSize.Width >= 820;
            if (rail != _rail)
            {
                _rail = rail;
                Layout();
            }
        };
        Loaded += (_, _) =>
        {
            // Removing the handler before adding it keeps a second Loaded, after the page was
            // unloaded and shown again, from subscribing twice.
            _account.Changed -= OnChanged;
            _account.Changed += OnChanged;
            if (_doors.Reminders is { } center)
            {
                center.Changed -= OnChanged;
                center.Changed += OnChanged;
                // Asks the reminder center to re-read its permission each time the page appears,
                // so a change made in Windows Settings meanwhile is picked up.
                center.ReadPermission();
            }
            ReadPeopleAsync();
            _ = ReadUnreadAsync();
            // Restores the offset kept across an appearance switch. UpdateLayout runs first so the
            // extent is measured and the jump is not clamped to an unmeasured height; the slot is
            // emptied so it is used once.
            if (s_keepOffset is { } held)
            {
                s_keepOffset = null;
                _scroll.UpdateLayout();
                _scroll.ChangeView(null, held, null, disableAnimation: true);
            }
        };
        // Detaching on Unloaded stops a page that is off screen from redrawing on account or
        // reminder changes.
        Unloaded += (_, _) =>
        {
            _account.Changed -= OnChanged;
            if (_doors.Reminders is { } center)
            {
                center.Changed -= OnChanged;
            }
        };
        DrawColumn();
        // Not awaited: the column shows the plan it has now and redraws if the account raises
        // Changed.
        _ = _account.RefreshPlanAsync();
    }

    // ------------------------------------------------------------ The frame

    private void Frame()
    {
        // Three rows: header, chips, and a star row where the scroller and the guide share one
        // cell; MaxWidth caps the content on very wide windows.
        Grid frame = new() { Padding = new Thickness(32, 4, 32, 0), MaxWidth = 1184 };
        frame.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        frame.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        frame.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        Grid head = Shell.Kit.Header(YouWords.Settings, null, null, _search);
        head.Margin = new Thickness(0, 0, 0, 6);
        frame.Children.Add(head);
        Grid.SetRow(_chipsScroll, 1);
        frame.Children.Add(_chipsScroll);
        _columnFrame.Children.Add(_column);
        _scroll.Content = _columnFrame;
        Grid.SetRow(_scroll, 2);
        frame.Children.Add(_scroll);
        // The guide sits in the same cell as the scroller, aligned right at 184 px; Layout gives
        // the column a 224 px right margin so content never runs under it.
        Grid.SetRow(_guide, 2);
        frame.Children.Add(_guide);
        _layer.Children.Add(frame);
        Layout();
    }

    private void Layout()
    {
        // Guide and chips are never shown together, and while searching neither is. For example,
        // at 700 px wide and not searching: chips visible, guide collapsed, no right margin, field
        // 200 px wide.
        bool searching = Searching;
        _guide.Visibility = _rail && !searching ? Visibility.Visible : Visibility.Collapsed;
        _chipsScroll.Visibility = !_rail && !searching ? Visibility.Visible : Visibility.Collapsed;
        _columnFrame.Margin = new Thickness(0, 0, _rail && !searching ? 224 : 0, 0);
        _search.Width = _rail ? 260 : 200;
        DrawGuide();
    }

    /// <summary>
    /// Whitespace-only text does not count as a search, so the field can hold spaces without hiding
    /// the sections.
    /// </summary>
    private bool Searching => !string.IsNullOrWhiteSpace(_search.Text);

    /// <summary>
    /// Display order of sections, also used by Spy and the guide. Account, Appearance, More, About
    /// and Legal always appear. Notifications needs a reminder center or the inbox, Community needs
    /// the Longest door, and Leave needs exits or a Remove door.
    /// </summary>
    private IReadOnlyList<Section> Shown
    {
        get
        {
            List<Section> shown = [Section.Account];
            shown.AddRange(_doors.Reminders is not null || HasInbox ? new[] { Section.Notifications } : []);
            shown.AddRange(_doors.Longest is not null ? new[] { Section.Community } : []);
            shown.Add(Section.Appearance);
            shown.Add(Section.More);
            shown.Add(Section.About);
            shown.Add(Section.Legal);
            shown.AddRange(Exits || _doors.Remove is not null ? new[] { Section.Leave } : []);
            return shown;
        }
    }

    /// <summary>
    /// The inbox needs both its door and a signed-in account.
    /// </summary>
    private bool HasInbox => _doors.Inbox is not null && _account.SignedIn;

    /// <summary>
    /// People needs its door, an enabled social host and the viewer being a member; any of them
    /// missing hides the row and its search entry.
    /// </summary>
    private bool HasPeople => _doors.People is not null
        && Community.People.PeopleHost.Current?.Social is { Enabled: true } social
        && social.Viewer.Member;

    /// <summary>
    /// Reads the social status when it is not yet known, so HasPeople can answer; the column is
    /// drawn again once it is in.
    /// </summary>
    private async Task ReadPeopleAsync()
    {
        if (_doors.People is null || Community.People.PeopleHost.Current?.Social is not { Enabled: null } social) return;
        await social.RefreshStatusAsync();
        if (IsLoaded) DrawColumn();
    }

    /// <summary>
    /// Asks the inbox for its unread count, as Today's bell does, so InboxRow can show it; the
    /// column is drawn again once a new count is in. An answer that can't be read leaves the last
    /// count standing.
    /// </summary>
    private async Task ReadUnreadAsync()
    {
        if (!HasInbox) return;
        try
        {
            var the = await Community.People.PeopleLink.Live(_account)(Core.Community.People.InboxApi.UnreadCount());
            if (the is { Ok: true } && Core.Today.InboxBell.Read(the.Json) is { } unread && unread != _unread)
            {
                _unread = unread;
                if (IsLoaded) DrawColumn();
            }
        }
        catch (Exception e) when (e is System.Net.Http.HttpRequestException or TaskCanceledException) { }
    }

    private bool Exits => Core.Me.SettingsLogic.HasExits(_account.SignedIn, _account.User?.IsGuest ?? false);

    /// <summary>
    /// The default arm covers Leave. Its title depends on the Remove door: without it, the plain
    /// leave word; with it, a sign-out-or-remove title when there are exits, otherwise the this-PC
    /// title.
    /// </summary>
    private string Title(Section section) => section switch
    {
        Section.Account => YouWords.Account,
        Section.Notifications => Core.Reminders.ReminderWords.Notifications,
        Section.Community => SettingsWords.Community,
        Section.Appearance => YouWords.AppearanceTitle,
        Section.More => YouWords.More,
        Section.About => YouWords.About,
        Section.Legal => YouWords.Legal,
        _ => _doors.Remove is null ? YouWords.Leave : Exits ? Core.Protect.RemovalWords.SignOutOrRemove : Core.Protect.RemovalWords.ThisPc,
    };

    // ------------------------------------------------------------ Navigation

    private Section? Current => _picked ?? _spied ?? Shown.FirstOrDefault();

    /// <summary>
    /// Rebuilds both the guide and the chips from Shown every time, so a section appearing or
    /// vanishing and the lit item stay in step; both kinds of item call Go.
    /// </summary>
    private void DrawGuide()
    {
        _guide.Children.Clear();
        _chips.Children.Clear();
        TextBlock head = Shell.Kit.Text(YouWords.OnThisPage.ToUpperInvariant(), "SXOverline", "SXText3Brush");
        head.Margin = new Thickness(10, 0, 10, 6);
        // A real heading, so screen-reader heading navigation reaches the guide.
        AutomationProperties.SetHeadingLevel(head, AutomationHeadingLevel.Level2);
        _guide.Children.Add(head);
        foreach (Section section in Shown)
        {
            bool active = section == Current;
            // Each lambda captures its own iteration's section, so every item goes to its own
            // section.
            _guide.Children.Add(SettingsKit.GuideItem(Title(section), active, () => Go(section)));
            _chips.Children.Add(SettingsKit.GuideChip(Title(section), active, () => Go(section)));
        }
        _guide.Children.Add(SettingsKit.Note(YouWords.ShortcutNote));
        AutomationProperties.SetName(_guide, YouWords.OnThisPage);
    }

    /// <summary>
    /// Sets the pick, clears any search so the sections are drawn again, and relights the guide at
    /// once. The scroll itself is queued at low priority so the rebuilt column has laid out before
    /// the section's position is measured.
    /// </summary>
    private void Go(Section section)
    {
        _picked = section;
        if (Searching)
        {
            _search.Text = "";
        }
        DrawGuide();
        DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, () =>
        {
            if (!_sections.TryGetValue(section, out FrameworkElement? element))
            {
                // A section missing from the map, for example one hidden since the pick, makes the
                // jump do nothing.
                return;
            }
            // Section top within the column frame minus the 14 px padding, clamped to the
            // scrollable range. A section at Y 814 gives 800; with only 650 scrollable the target
            // becomes 650, and because the scroller lands there the pick survives in ViewChanged.
            _target = Math.Clamp(element.TransformToVisual(_columnFrame).TransformPoint(default).Y - 14, 0, _scroll.ScrollableHeight);
            _scroll.ChangeView(null, _target, null);
        });
    }

    /// <summary>Section by section; the last one scrolled up to is the lit one. At the bottom the
    /// last section is lit.</summary>
    private void Spy()
    {
        // No spying while results are shown or before any section exists.
        if (Searching || _sections.Count == 0)
        {
            return;
        }
        IReadOnlyList<Section> shown = Shown;
        double top = _scroll.VerticalOffset;
        Section chosen;
        // Within 4 px of the bottom, and scrolled at least a little, the last section is lit even
        // though a short last section can never reach the top. Viewport 600, extent 2000, offset
        // 1398: 1998 ≥ 1996, so the last one lights.
        if (top > 1 && top + _scroll.ViewportHeight >= _scroll.ExtentHeight - 4)
        {
            chosen = shown[^1];
        }
        else
        {
            // Otherwise the last section whose top is at or above offset + 60 wins. At offset 500
            // with tops at 0, 420 and 580, the line is 560, so the second section is chosen.
            chosen = shown[0];
            foreach (Section section in shown)
            {
                // Elements not in the live tree have no XamlRoot and are skipped, since they
                // cannot be measured against the frame.
                if (_sections.TryGetValue(section, out FrameworkElement? element) && element.XamlRoot is not null
                    && element.TransformToVisual(_columnFrame).TransformPoint(default).Y <= top + 60)
                {
                    chosen = section;
                }
            }
        }
        // The guide redraws only when the lit section really changes, not on every scroll tick.
        if (chosen == _spied)
        {
            return;
        }
        _spied = chosen;
        DrawGuide();
    }

    // --------------------------------------------------------- The sections

    private void DrawColumn()
    {
        // Full rebuild: children and the section map are cleared, and Layout runs first so the
        // guide, chips and margin match the search state before anything is drawn.
        _column.Children.Clear();
        _sections.Clear();
        Layout();
        if (Searching)
        {
            DrawResults();
            return;
        }
        foreach (Section section in Shown)
        {
            FrameworkElement group = section switch
            {
                Section.Account => AccountSection(),
                Section.Notifications => NotificationsSection(),
                Section.Community => CommunitySection(),
                Section.Appearance => AppearanceSection(),
                Section.More => MoreSection(),
                Section.About => AboutSection(),
                Section.Legal => LegalSection(),
                _ => LeaveSection(),
            };
            // Only the section view registers elements, which is what Go, Spy and OpenEveryDevice
            // look up later.
            _sections[section] = group;
            _column.Children.Add(group);
        }
    }

    /// <summary>
    /// A missing day count is treated as day 0.
    /// </summary>
    private Core.Journey.EmberStage Stage => Core.Journey.EmberStages.ForDay(_doors.Day() ?? 0);

    private FrameworkElement AccountSection()
    {
        // A guest counts as not signed in here, so it gets the sign-in title and button.
        bool signedIn = _account.SignedIn && _account.User is not { IsGuest: true };
        UIElement face = Shell.EmberFace.Disc((int)Stage, 60);
        StackPanel words = new() { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        // A signed-in account with an empty or missing name shows the generic named word rather
        // than a blank title.
        string title = signedIn
            ? _account.User?.Name is { Length: > 0 } name ? name : YouWords.Named
            : YouWords.SignIn;
        // ShownEmail may give null, in which case only the title is shown and the automation name
        // is just the title.
        string? line = signedIn ? Core.Me.SettingsLogic.ShownEmail(_account.User?.Email) : YouWords.SignInLine;
        words.Children.Add(Shell.Kit.Fredoka(title, 21, "SXTextBrush"));
        if (line is not null)
        {
            words.Children.Add(Shell.Kit.Nunito(line, 15, FontWeights.Bold, "SXText3Brush"));
        }
        Button cta = signedIn
            ? SettingsKit.Quiet(YouWords.YourProfile, _doors.Profile, null)
            : Shop.ShopKit.Sx(YouWords.SignIn, Shop.ShopKit.Look.Primary, _doors.SignIn);
        Grid top = new() { ColumnSpacing = 16, Padding = new Thickness(0, 18, 0, 18) };
        top.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        top.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        top.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        top.Children.Add(face);
        Grid.SetColumn(words, 1);
        top.Children.Add(words);
        if (cta is not null)
        {
            cta.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(cta, 2);
            top.Children.Add(cta);
        }
        // One automation name for the whole top row, so a screen reader hears the name and email
        // (or sign-in line) together.
        AutomationProperties.SetName(top, line is null ? title : $"{title}, {line}");

        // Below it, the Warrior row: the plan line for a signed-in account, "see plans" for a guest.
        string? warriorLine = signedIn && _account.WarriorMe is { } warrior
            ? YouWords.WarriorText(Core.Me.SettingsLogic.WarriorLine(warrior, DateTimeOffset.Now))
            : !signedIn
                ? YouWords.WarriorText(new Core.Me.WarriorLine.SeePlans())
                : null;
        Grid icon = new() { Width = 40, Height = 40 };
        icon.Children.Add(Learn.LearnKit.Crown(22, SettingsKit.WarriorInk, true));
        Button warriorRow = SettingsKit.Pressable(
            SettingsKit.Row(YouWords.Warrior, warriorLine, trailing: SettingsKit.Chevron(), lead: icon),
            () => Plans.PlansDoor.Open(), warriorLine is null ? YouWords.Warrior : $"{YouWords.Warrior}, {warriorLine}");
        return SettingsKit.Group(YouWords.Account, top, SettingsKit.Divider(), warriorRow);
    }

    private FrameworkElement NotificationsSection()
    {
        List<UIElement> rows = [];
        Services.ReminderCenter? center = _doors.Reminders;
        if (center is not null)
        {
            // The states, in order of what there is to say: allowed, not asked, blocked in Settings,
            // or unavailable.
            FrameworkElement? status = center.Permission switch
            {
                Core.Reminders.ReminderPermission.Allowed => Granted(),
                Core.Reminders.ReminderPermission.NotAsked => Shop.ShopKit.Sx(Core.Reminders.ReminderWords.TurnOn, Shop.ShopKit.Look.Secondary, center.Allow),
                Core.Reminders.ReminderPermission.Denied => Shop.ShopKit.Sx(Core.Reminders.ReminderWords.TurnOn, Shop.ShopKit.Look.Secondary, () => _ = global::Windows.System.Launcher.LaunchUriAsync(new Uri("ms-settings:notifications"))),
                _ => null,
            };
            // When reminders are not supported, ByPolicy picks the managed line over the
            // unavailable one; otherwise the line is described from the permission state.
            string? onLine = center.Permission == Core.Reminders.ReminderPermission.Managed
                ? center.ByPolicy ? Core.Reminders.ReminderWords.ManagedLine : Core.Reminders.ReminderWords.UnavailableLine
                : Core.Reminders.ReminderWords.DeviceLine(center.Permission);
            Grid on = SettingsKit.Row(Core.Reminders.ReminderWords.OnThisPc, onLine, "\uE7F4", trailing: status);
            StackPanel schedule = new() { Orientation = Orientation.Horizontal, Spacing = 8 };
            // The schedule row's value shows how many reminders per day are on, from the center's
            // settings.
            schedule.Children.Add(SettingsKit.Value(Core.Reminders.ReminderWords.PerDay(center.Settings.CountOn)));
            schedule.Children.Add(SettingsKit.Chevron());
            Button settings = SettingsKit.Pressable(
                SettingsKit.Row(Core.Reminders.ReminderWords.SettingsRow, Core.Reminders.ReminderWords.SettingsRowLine,
                    "\uE823", trailing: schedule),
                OpenReminders, Core.Reminders.ReminderWords.SettingsRow);
            rows.Add(on);
            rows.Add(SettingsKit.Divider());
            rows.Add(settings);
        }
        if (HasInbox)
        {
            // A divider goes before the inbox row only when reminder rows came first, so an
            // inbox-only group starts without one.
            if (rows.Count > 0)
            {
                rows.Add(SettingsKit.Divider());
            }
            rows.Add(InboxRow());
        }
        return SettingsKit.Group(Core.Reminders.ReminderWords.Notifications, [.. rows]);
    }

    /// <summary>The inbox row, with a badge for the unread count; a screen reader hears the count as
    /// the row's item status.</summary>
    private Button InboxRow()
    {
        StackPanel trailing = new() { Orientation = Orientation.Horizontal, Spacing = 6 };
        // The badge appears only for a positive count; null or zero leaves just the chevron.
        if (_unread is { } count && count > 0)
        {
            Border badge = new()
            {
                Background = SettingsKit.B("SXCoralBrush"), CornerRadius = new CornerRadius(10),
                MinWidth = 20, Height = 20, Padding = new Thickness(6, 0, 6, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock
                {
                    Text = CalneTo.Core.Today.InboxBell.Count(count),
                    FontFamily = (FontFamily)Application.Current.Resources["SXTextBlackFont"], FontWeight = FontWeights.Black, FontSize = 12,
                    Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.White),
                },
            };
            ((TextBlock)badge.Child).HorizontalAlignment = HorizontalAlignment.Center;
            ((TextBlock)badge.Child).VerticalAlignment = VerticalAlignment.Center;
            trailing.Children.Add(badge);
        }
        trailing.Children.Add(SettingsKit.Chevron());
        Button row = SettingsKit.Pressable(
            SettingsKit.Row(SettingsWords.Inbox, SettingsWords.InboxLine, "\uEA8F", trailing: trailing),
            () => _doors.Inbox?.Invoke(), SettingsWords.Inbox);
        if (_unread is { } n && n > 0)
        {
            // Item status carries the unread count for screen readers, since the badge text alone
            // would not be announced with the row.
            AutomationProperties.SetItemStatus(row, SettingsWords.Unread(n));
        }
        return row;
    }

    private static FrameworkElement Granted()
    {
        StackPanel row = new()
        {
            Orientation = Orientation.Horizontal, Spacing = 6,
            Children =
            {
                SettingsKit.Glyph("\uE73E", 14, SettingsKit.B("SXLeafBrush"), true),
                Shell.Kit.Nunito(Core.Reminders.ReminderWords.Granted, 14, FontWeights.ExtraBold, "SXLeafBrush"),
            },
        };
        // Naming the panel lets a screen reader read the check glyph and word as one label.
        AutomationProperties.SetName(row, Core.Reminders.ReminderWords.Granted);
        return row;
    }

    private void OpenReminders()
    {
        // Without a reminder center there is nothing to open, which also covers a search result
        // tapped after the center went away.
        if (_doors.Reminders is not { } center)
        {
            return;
        }
        Show(new Journey.JourneySheet(new RemindersView(center), CloseSheet, 520, 680,
            SettingsKit.B("SXPageBrush"), null, Core.Reminders.ReminderWords.ScreenTitle));
    }

    private FrameworkElement AppearanceSection()
    {
        // The picker hands back an index that is cast straight to the enum, so the picker's list
        // and the index line up only in GetValues order.
        Core.Me.Appearance mode = Services.AppearanceStore.Current;
        FrameworkElement picker = SettingsKit.AppearancePicker(
            Enum.GetValues<Core.Me.Appearance>().Select(YouWords.Mode).ToList(), (int)mode,
            i =>
            {
                Core.Me.Appearance next = (Core.Me.Appearance)i;
                // Choosing the mode already in force does nothing, so no redraw or offset save
                // happens.
                if (next == Services.AppearanceStore.Current)
                {
                    return;
                }
                // Remember where the page was, apply, and come back, so the page redraws under the
                // resources that are now set.
                s_keepOffset = _scroll.VerticalOffset;
                Services.AppearanceStore.Set(next);
                DispatcherQueue.TryEnqueue(() =>
                {
                    // No XamlRoot means the page has left the tree, so the redraw is skipped and
                    // the saved offset is left for the next Loaded.
                    if (XamlRoot is not null)
                    {
                        s_keepOffset = null;
                        DrawColumn();
                    }
                });
            });
        StackPanel column = new() { Spacing = 12, Padding = new Thickness(0, 16, 0, 16) };
        column.Children.Add(Shell.Kit.Text(YouWords.AppearanceLine, "SXBody", "SXText3Brush"));
        column.Children.Add(picker);

        StackPanel control = new() { Orientation = Orientation.Horizontal, Spacing = 8 };
        // Two 20 px dots in a 30 px box overlap; the right one gets a surface-coloured ring so it
        // reads as in front.
        Grid lilacs = new() { Width = 30, Height = 20 };
        lilacs.Children.Add(new Microsoft.UI.Xaml.Shapes.Ellipse
            { Width = 20, Height = 20, Fill = Shop.ShopKit.Fixed(0xA08CF3u, 1), HorizontalAlignment = HorizontalAlignment.Left });
        lilacs.Children.Add(new Microsoft.UI.Xaml.Shapes.Ellipse
            { Width = 20, Height = 20, Fill = Shop.ShopKit.Fixed(0x9BD13Fu, 1),
                HorizontalAlignment = HorizontalAlignment.Right, Stroke = SettingsKit.B("SXSurfaceBrush"), StrokeThickness = 2 });
        control.Children.Add(lilacs);
        TextBlock label = Shell.Kit.Nunito(YouWords.Lilac, 14, FontWeights.Black, "SXBrandInkBrush");
        label.VerticalAlignment = VerticalAlignment.Center;
        control.Children.Add(label);
        control.Children.Add(SettingsKit.Glyph("\uE73E", 11, SettingsKit.B("SXBrandInkBrush"), true));
        Border pill = new()
        {
            Child = control,
            Background = SettingsKit.B("SXBrandWashBrush"),
            BorderBrush = SettingsKit.B("SXBrandBrush"),
            BorderThickness = new Thickness(2),
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(8, 5, 12, 5),
            VerticalAlignment = VerticalAlignment.Center,
        };
        TextBlock hint = Shell.Kit.Text(YouWords.MoreColours, "SXBody", "SXText2Brush");
        hint.VerticalAlignment = VerticalAlignment.Center;
        StackPanel row = new()
        {
            Orientation = Orientation.Horizontal,
            Spacing = 12,
            Padding = new Thickness(0, 12, 0, 12),
        };
        row.Children.Add(pill);
        row.Children.Add(hint);

        // The language row receives Show and CloseSheet, so its picker opens as this page's single
        // sheet.
        return SettingsKit.Group(YouWords.AppearanceTitle, column, SettingsKit.Divider(), row, SettingsKit.Divider(),
            LanguageRow.Make(Show, CloseSheet));
    }

    private FrameworkElement CommunitySection()
    {
        Grid trophyIcon = new() { Width = 40, Height = 40 };
        FrameworkElement trophy = CalneTo.App.Community.Threads.ThreadsKit.Glyph(
            CalneTo.App.Community.Threads.ThreadsKit.Icon.Trophy, 20, SettingsKit.B("SXTextBrush"), 1.8);
        trophy.HorizontalAlignment = HorizontalAlignment.Center;
        trophy.VerticalAlignment = VerticalAlignment.Center;
        trophyIcon.Children.Add(trophy);
        // The Longest row is always present here, because Shown adds Community only when that door
        // exists.
        List<UIElement> rows = new()
        {
            SettingsKit.Pressable(
                SettingsKit.Row(SettingsWords.Longest, SettingsWords.LongestLine,
                    trailing: SettingsKit.Chevron(), lead: trophyIcon),
                () => _doors.Longest?.Invoke(), SettingsWords.Longest),
        };
        // Your-people row only when HasPeople holds, with a divider before it.
        if (HasPeople)
        {
            rows.Add(SettingsKit.Divider());
            rows.Add(SettingsKit.Pressable(
                SettingsKit.Row(SettingsWords.YourPeople, SettingsWords.YourPeopleLine, "\uE716",
                    trailing: SettingsKit.Chevron()),
                () => _doors.People?.Invoke(), SettingsWords.YourPeople));
        }
        return SettingsKit.Group(SettingsWords.Community, [.. rows]);
    }

    private FrameworkElement MoreSection()
    {
        return SettingsKit.Group(YouWords.More,
            SettingsKit.Pressable(SettingsKit.Row(YouWords.Learn, null, "\uE82D", trailing: SettingsKit.Chevron()), _doors.Learn, YouWords.Learn),
            SettingsKit.Divider(),
            SettingsKit.Pressable(SettingsKit.Row(YouWords.Share, null, "\uE72D", trailing: SettingsKit.Chevron()), Share, YouWords.Share),
            SettingsKit.Divider(),
            EveryDeviceRow());
    }

    /// <summary>One row with every store's mark beside a chevron; a tap opens the downloads card in a
    /// flyout.</summary>
    private Button EveryDeviceRow()
    {
        StackPanel marks = new() { Orientation = Orientation.Horizontal, Spacing = 8 };
        // One mark per store in Shell.GetApps.Stores; a tooltip with the store's name is added
        // only when the mark is a FrameworkElement.
        foreach ((Shell.StoreMark.Platform platform, string name) in Shell.GetApps.Stores)
        {
            UIElement mark = Shell.StoreMark.Draw(platform, 15, true);
            if (mark is FrameworkElement markElement)
            {
                markElement.VerticalAlignment = VerticalAlignment.Center;
                ToolTipService.SetToolTip(markElement, name);
            }
            marks.Children.Add(mark);
        }
        marks.Children.Add(SettingsKit.Chevron());
        // The click action is empty because the button's Flyout opens the downloads card on click.
        Button row = SettingsKit.Pressable(
            SettingsKit.Row(SettingsWords.EveryDevice, SettingsWords.EveryDeviceLine, "\uE8EA", trailing: marks),
            () => { }, SettingsWords.EveryDevice);
        row.Flyout = new Microsoft.UI.Xaml.Controls.Flyout
        {
            Placement = Microsoft.UI.Xaml.Controls.Primitives.FlyoutPlacementMode.BottomEdgeAlignedRight,
            Content = Shell.GetApps.Card("windows-settings"),
            FlyoutPresenterStyle = Shell.GetApps.PresenterStyle(),
        };
        // Every mark named where a screen reader reads the row — the marks carry tooltips for
        // sighted hover, which assistive tech does not speak.
        AutomationProperties.SetHelpText(row, string.Join(", ", Shell.GetApps.Stores.Select(s => s.Item2)));
        return row;
    }

    /// <summary>
    /// The flag picks help or feedback; the sheet opens through Show and closes with CloseSheet.
    /// </summary>
    private void OpenHelp(bool feedback) => Show(HelpSheet.Open(feedback, _account, CloseSheet));

    private FrameworkElement AboutSection()
    {
        Shell.EmberView mascot = new(64, Core.Journey.EmberMood.Happy, Core.Journey.EmberStage.Sun,
            Core.Journey.EmberPose.Idle, Core.Journey.EmberWear.None, false, 1.0, false)
            { VerticalAlignment = VerticalAlignment.Center };
        StackPanel words = new() { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        TextBlock wordmark = Shell.Kit.Fredoka("CalneTo", 22, "SXTextBrush");
        AutomationProperties.SetHeadingLevel(wordmark, AutomationHeadingLevel.Level3);
        words.Children.Add(wordmark);
        words.Children.Add(Shell.Kit.Text(YouWords.By, "SXLabel", "SXBrandInkBrush"));
        StackPanel version = new() { Orientation = Orientation.Horizontal, Spacing = 6 };
        version.Children.Add(SettingsKit.Glyph("\uE946", 12, SettingsKit.B("SXText2Brush"), false));
        version.Children.Add(Shell.Kit.Text(YouWords.Version(Services.AppInfo.Version), "SXCaption", "SXText2Brush"));
        Border board = new()
        {
            Background = SettingsKit.B("SXSunkBrush"),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(10, 4, 10, 5),
            Child = version,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid row = new() { ColumnSpacing = 16, Padding = new Thickness(0, 16, 0, 16) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(64) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.Children.Add(mascot);
        Grid.SetColumn(words, 1);
        row.Children.Add(words);
        Grid.SetColumn(board, 2);
        row.Children.Add(board);
        // Edition row with a fixed text label; the update button opens the download page through
        // Open, so it launches only if that address is https.
        Grid edition = SettingsKit.Row(YouWords.Edition, null, "\uE7B8",
            trailing: Shell.Kit.Text("product.example edition", "SXLabel", "SXText3Brush"));
        Button check = Shop.ShopKit.Sx(YouWords.UpdatesButton, Shop.ShopKit.Look.Secondary,
            () => Open(Core.Updates.WindowsDownload.For("win-about").AbsoluteUri));
        Grid updates = SettingsKit.Row(YouWords.Updates, Core.Updates.UpdateWords.AboutLine, "\uE896", trailing: check);
        // The whole About group is wrapped by AboutUpdate.Around rather than returned bare.
        return Updates.AboutUpdate.Around(SettingsKit.Group(YouWords.About, row, SettingsKit.Divider(), edition, SettingsKit.Divider(), updates));
    }

    /// <summary>Help, feedback, the links, the promise — grouped like every other section here.</summary>
    private FrameworkElement LegalSection()
    {
        // Help and feedback open sheets on the page; the website, terms and privacy rows open in
        // the browser through OpenRow.
        StackPanel group = SettingsKit.Group(YouWords.Legal,
            SettingsKit.Pressable(SettingsKit.Row(YouWords.Help, YouWords.HelpLine, "\uE897", trailing: SettingsKit.Chevron()),
                () => OpenHelp(false), YouWords.Help),
            SettingsKit.Divider(),
            SettingsKit.Pressable(SettingsKit.Row(SettingsWords.Feedback, SettingsWords.SendFeedbackLine, "\uE8BD",
                trailing: SettingsKit.Chevron()), () => OpenHelp(true), SettingsWords.Feedback),
            SettingsKit.Divider(), OpenRow(YouWords.Website, "product.example", "\uE774", "https://product.example"),
            SettingsKit.Divider(), OpenRow(YouWords.Terms, null, "\uE8A5", "https://product.example/terms-of-service?hl=en"),
            SettingsKit.Divider(), OpenRow(YouWords.Privacy, null, "\uED1A", "https://product.example/privacy-policy?hl=en"));
        TextBlock note = Shell.Kit.Text(YouWords.AboutText, "SXBody", "SXText2Brush");
        note.Margin = new Thickness(4, 4, 4, 0);
        TextBlock rights = Shell.Kit.Text(YouWords.Rights, "SXCaption", "SXText3Brush");
        rights.Margin = new Thickness(4, 0, 4, 0);
        // The about note and rights text sit under the card, outside the group.
        return new StackPanel { Spacing = 12, Children = { group, note, rights } };
    }

    /// <summary>A link row, spoken by its host.</summary>
    internal static Button OpenRow(string title, string? line, string glyph, string url)
    {
        // Shows the away mark rather than a chevron, because the row leaves the app.
        Grid row = SettingsKit.Row(title, line, glyph, trailing: SettingsKit.Away());
        // new Uri throws on a string that is not an absolute URI, so every url passed here must be
        // absolute.
        string host = new Uri(url).Host;
        // The host is spoken as the row's extra text; an empty host falls back to the full url.
        return SettingsKit.Pressable(row, () => Open(url), title, string.IsNullOrEmpty(host) ? url : host);
    }

    /// <summary>What holds leaving right now, or none: a lock with a date, or one that ends only with
    /// a key or a card.</summary>
    private Core.Me.ExitLock? LockNow()
    {
        // A lock counts only while UninstallUntil lies in the future; no policy or a past date
        // means nothing holds. A date one hour ahead gives Until with that date, and a date
        // IsNoDate flags gives ByKeyOrCard.
        DateTimeOffset now = DateTimeOffset.Now;
        return _watcher.Policy?.Locks.UninstallUntil is { } until && until > now
            ? Core.Policy.Locks.IsNoDate(until) ? new Core.Me.ExitLock.ByKeyOrCard() : new Core.Me.ExitLock.Until(until)
            : null;
    }

    private FrameworkElement LeaveSection()
    {
        // Read once per draw, so a lock that ends while the page is open still shows until the
        // next redraw.
        Core.Me.ExitLock? held = LockNow();
        string? line = held is null ? null : YouWords.ExitLine(held);
        // A local function, so each row gets its own glyph: one element cannot be the child of two
        // rows.
        UIElement? lockMark() =>
            held is null ? null
                : SettingsKit.Glyph("\uE72E", 15, SettingsKit.B("SXText3Brush"), true);

        Button signOut = SettingsKit.Pressable(SettingsKit.Row(YouWords.SignOut, line, "\uE72A",
            null, SettingsKit.B("SXBrandInkBrush"), lockMark()),
            () => Press(delete: false), YouWords.SignOut);

        Button delete = SettingsKit.Pressable(SettingsKit.Row(YouWords.Delete, line, "\uE74D",
            SettingsKit.B("SXText3Brush"), SettingsKit.B("SXText2Brush"), lockMark()),
            () => Press(delete: true), YouWords.Delete);
        // Both buttons stay disabled while the gate check is running; Press redraws before and
        // after to flip this.
        signOut.IsEnabled = delete.IsEnabled = !_checking;
        // Without a Remove door only sign-out and delete are offered; Shown adds Leave only when
        // exits exist or the door does.
        if (_doors.Remove is not { } remove)
        {
            return SettingsKit.Group(YouWords.Leave, signOut, SettingsKit.Divider(), delete);
        }
        // The uninstall row shows the lock line while held, otherwise the remove line, and a
        // chevron only when nothing holds.
        Button uninstall = SettingsKit.Pressable(
            SettingsKit.Row(Core.Protect.RemovalWords.Remove, line ?? Core.Protect.RemovalWords.RemoveLine, "",
                SettingsKit.B("SXText3Brush"), SettingsKit.B("SXCoralInkBrush"),
                held is null ? SettingsKit.Chevron() : lockMark()),
            remove, Core.Protect.RemovalWords.Remove);
        // With no exits, for example a signed-out or guest user, only the uninstall row remains,
        // under the section title.
        if (!Exits)
        {
            return SettingsKit.Group(Title(Section.Leave), uninstall);
        }
        StackPanel stack = new() { Spacing = 12 };
        // With both, sign-out and delete keep the titled card, and uninstall gets its own untitled
        // card below.
        stack.Children.Add(SettingsKit.Group(Title(Section.Leave), signOut, SettingsKit.Divider(), delete));
        stack.Children.Add(SettingsKit.Group(null, uninstall));
        return stack;
    }

    // -------------------------------------------------------- Search answers

    /// <summary>Everything the search can answer in a section: each row, and where it leads.</summary>
    private IReadOnlyList<Find> Everything(Section section)
    {
        // Entries that should land on their row in the page use this, which clears the search and
        // scrolls to the section.
        Action leave = () => Go(section);
        // Read once so all entries in one call agree; it decides whether the Account entry offers
        // the profile or sign-in.
        bool exits = Exits;
        return section switch
        {
            Section.Account =>
            [
                new Find(exits ? _account.User?.Name is { Length: > 0 } name ? name : YouWords.Named : YouWords.SignIn,
                    exits ? Core.Me.SettingsLogic.ShownEmail(_account.User?.Email) : YouWords.SignInLine,
                    "profile name photo picture email account me avatar sign in login",
                    exits ? _doors.Profile : _doors.SignIn),
                new Find(YouWords.Warrior, null, "plan plans subscription premium billing pro pay upgrade buy warrior",
                    () => Plans.PlansDoor.Open()),
            ],
            Section.Notifications =>
            [
                .. _doors.Reminders is not null
                    ? new Find[]
                    {
                        new(Core.Reminders.ReminderWords.OnThisPc, Core.Reminders.ReminderWords.DeviceLine(_doors.Reminders.Permission),
                            "notifications notification alerts allow permission turn on", leave),
                        new(Core.Reminders.ReminderWords.SettingsRow, Core.Reminders.ReminderWords.SettingsRowLine,
                            "reminders reminder morning evening night pledge check in nudge away quiet", OpenReminders),
                    }
                    : [],
                .. HasInbox ? new[] { new Find(SettingsWords.Inbox, SettingsWords.InboxLine,
                    "replies reactions messages", () => _doors.Inbox?.Invoke()) } : [],
            ],
            Section.Community =>
            [
                new Find(SettingsWords.Longest, SettingsWords.LongestLine,
                    "leaderboard board top ranking", () => _doors.Longest?.Invoke()),
                .. HasPeople ? new Find[] { new(SettingsWords.YourPeople, SettingsWords.YourPeopleLine,
                    "followers following friends", () => _doors.People?.Invoke()) } : [],
            ],
            Section.Appearance =>
            [
                new Find(YouWords.AppearanceTitle, YouWords.AppearanceLine,
                    "dark mode light theme auto night mode look", leave),
                new Find(YouWords.Lilac, YouWords.MoreColours,
                    "colours colors colour color palette accent theme", leave),
                new Find(Core.Languages.Lang.T("Language"),
                    Core.Languages.AppLanguage.Find(Core.Languages.Lang.Current)?.Native ?? "English",
                    "language languages translate translation english hindi spanish locale",
                    () => Show(LanguageRow.Picker(CloseSheet))),
            ],
            Section.More =>
            [
                new Find(YouWords.Learn, null, "lessons courses library read", _doors.Learn),
                new Find(YouWords.Share, null, "share invite friend link tell", Share),
                new Find(SettingsWords.EveryDevice, SettingsWords.EveryDeviceLine, "get apps app phone iphone android mac download devices device qr code store play extension chrome edge firefox", OpenEveryDevice),
            ],
            Section.About =>
            [
                new Find(YouWords.Version(Services.AppInfo.Version), "product.example edition",
                    "version build about edition", leave),
                new Find(YouWords.Updates, null,
                    "update upgrade download new version", leave),
            ],
            Section.Legal =>
            [
                new Find(YouWords.Help, YouWords.HelpLine, "support contact email problem bug", () => OpenHelp(false)),
                new Find(SettingsWords.Feedback, SettingsWords.SendFeedbackLine, "idea suggestion problem bug", () => OpenHelp(true)),
                new Find(YouWords.Website, "product.example", "site web", () => Open("https://product.example"), true),
                new Find(YouWords.Terms, null, "legal tos conditions", () => Open("https://product.example/terms-of-service?hl=en"), true),
                new Find(YouWords.Privacy, null, "data policy gdpr", () => Open("https://product.example/privacy-policy?hl=en"), true),
            ],
            _ =>
            [
                .. exits ? new Find[]
                {
                    new(YouWords.SignOut, null, "log out logout signout", leave),
                    new(YouWords.Delete, null, "erase close account", leave),
                } : [],
                .. _doors.Remove is not null ? new Find[]
                {
                    new(Core.Protect.RemovalWords.Remove, Core.Protect.RemovalWords.RemoveLine,
                        "remove uninstall delete calneto", _doors.Remove),
                } : [],
            ],
        };
    }

    /// <summary>
    /// Nothing when not searching. Otherwise sections come in Shown order with their matching
    /// entries, and sections with no match are dropped. Entries from Elsewhere that match form one
    /// last group under the protection title, marked Away.
    /// </summary>
    private IReadOnlyList<Group> Found()
    {
        if (!Searching)
        {
            return [];
        }
        string query = _search.Text;
        // Each entry matches through SettingsSearch.Matches on its title, line and keys against
        // the raw field text.
        List<Find> rest = Elsewhere().Where(f =>
            Core.Me.SettingsSearch.Matches(f.Title, f.Line, f.Keys, query)).ToList();
        List<Group> found = [];
        found.AddRange(Shown
            .Select(s => new Group(Title(s), [.. Everything(s).Where(f => Core.Me.SettingsSearch.Matches(f.Title, f.Line, f.Keys, query))]))
            .Where(g => g.Finds.Count > 0));
        found.AddRange(rest.Count > 0 ? new[] { new Group(SettingsWords.Protect, rest, true) } : []);
        return found;
    }

    /// <summary>Goes to the More section and opens the get-apps flyout after the list has laid out —
    /// a flyout can only open on a live, laid-out target, so the open is deferred one pass.</summary>
    private void OpenEveryDevice()
    {
        Go(Section.More);
        DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, () =>
        {
            // If the section or button is not found, for example because More was not drawn,
            // nothing opens.
            if (_sections.TryGetValue(Section.More, out FrameworkElement? section)
                && FindButton(section, SettingsWords.EveryDevice) is { Flyout: { } flyout } button)
            {
                flyout.ShowAt(button);
            }
        });
    }

    /// <summary>The settings list's get-apps row, found by its name so the search result opens the
    /// same card the row's click opens.</summary>
    private static Button? FindButton(DependencyObject root, string name)
    {
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
        {
            DependencyObject child = VisualTreeHelper.GetChild(root, i);
            if (child is Button button && AutomationProperties.GetName(button) == name)
            {
                return button;
            }
            if (FindButton(child, name) is { } found)
            {
                return found;
            }
        }
        return null;
    }

    private void DrawResults()
    {
        // The trimmed text is used for the empty message and highlighting, while Found matches on
        // the untrimmed text.
        string queryText = _search.Text.Trim();
        IReadOnlyList<Group> found = Found();
        // All is true on an empty list, so no matches at all shows the empty card. It also shows
        // when the only matches are from protection; that group is then drawn below the card.
        if (found.All(g => g.Away))
        {
            Shell.EmberView mascot = new(64, Core.Journey.EmberMood.Sleepy, Core.Journey.EmberStage.Sun,
                Core.Journey.EmberPose.Idle, Core.Journey.EmberWear.None, false, 1.0, false)
                { VerticalAlignment = VerticalAlignment.Center };
            StackPanel words = new() { Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
            TextBlock title = Shell.Kit.Fredoka(YouWords.NothingMatches(queryText), 20, "SXTextBrush");
            title.TextWrapping = TextWrapping.Wrap;
            words.Children.Add(title);
            words.Children.Add(Shell.Kit.Text(YouWords.TryAnother, "SXBody", "SXText3Brush"));
            Grid row = new() { ColumnSpacing = 16 };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(64) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.Children.Add(mascot);
            Grid.SetColumn(words, 1);
            row.Children.Add(words);
            Border empty = Shell.Kit.Card(row);
            empty.Padding = new Thickness(22);
            // Polite live setting, so a screen reader announces the no-match message without
            // cutting in.
            AutomationProperties.SetLiveSetting(empty, AutomationLiveSetting.Polite);
            _column.Children.Add(empty);
            // With a Protect door the empty card offers a button that opens protection, as matches
            // may be there.
            if (_doors.Protect is { } pledge)
            {
                Button open = Shop.ShopKit.Sx(SettingsWords.Open(SettingsWords.Protect), Shop.ShopKit.Look.Secondary, pledge);
                open.HorizontalAlignment = HorizontalAlignment.Left;
                open.Margin = new Thickness(0, 4, 0, 0);
                words.Children.Add(open);
            }
        }
        foreach (Group shown in found)
        {
            List<UIElement> rows = [];
            foreach (Find f in shown.Finds)
            {
                // Dividers only between rows, never before the first.
                if (rows.Count > 0)
                {
                    rows.Add(SettingsKit.Divider());
                }
                Grid row = SettingsKit.Row(f.Title, f.Line, trailing: f.Away ? SettingsKit.Away() : SettingsKit.Chevron());
                // When Lit gives a start and length for the title, the title TextBlock is split
                // into three runs with the middle one tinted. If Lit gave 5 and 3 for "Sign out",
                // the runs would be "Sign ", "out" and "". This relies on Row putting the title
                // first in its first StackPanel; otherwise the plain title stays.
                if (Core.Me.SettingsSearch.Lit(f.Title, queryText) is (int at, int length) && row.Children.OfType<StackPanel>().FirstOrDefault() is { } text
                    && text.Children[0] is TextBlock head)
                {
                    head.Text = "";
                    head.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Text = f.Title[..at] });
                    head.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Text = f.Title.Substring(at, length), Foreground = SettingsKit.B("SXBrandInkBrush") });
                    head.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Text = f.Title[(at + length)..] });
                }
                rows.Add(SettingsKit.Pressable(row, f.Open, f.Title));
            }
            _column.Children.Add(SettingsKit.Group(shown.Title, [.. rows]));
        }
    }

    /// <summary>Only HTTPS pages and mail open; nothing here asks the OS to launch anything else.</summary>
    private static void Open(string url)
    {
        // Only absolute https and mailto URIs are launched; anything else, or a string that does
        // not parse, is dropped silently, and the launch is not awaited.
        if (Uri.TryCreate(url, UriKind.Absolute, out Uri? uri) && (uri.Scheme == "https" || uri.Scheme == "mailto"))
        {
            _ = global::Windows.System.Launcher.LaunchUriAsync(uri);
        }
    }

    // ----------------------------------------------------------------- Share

    private void Share()
    {
        DataPackage package = new();
        package.SetText(Core.Me.GetCalneTo.For("windows").AbsoluteUri);
        try
        {
            // The toast shows only when the copy succeeds, since SetContent can throw.
            Clipboard.SetContent(package);
            Toast(YouWords.ShareCopied);
        }
        catch (Exception)
        {
            // The clipboard can refuse when another app holds it; nothing to report then.
        }
    }

    /// <summary>
    /// Async void with no await before the first removal, so a new toast replaces any showing one
    /// at once. A at 0 s and B at 1 s: B removes A, and at 2.5 s A's timer finds _toast is B and
    /// leaves it.
    /// </summary>
    private async void Toast(string text)
    {
        if (_toast is not null)
        {
            _root.Children.Remove(_toast);
        }
        Border toast = Shop.ShopKit.Toast(text);
        toast.HorizontalAlignment = HorizontalAlignment.Center;
        toast.VerticalAlignment = VerticalAlignment.Bottom;
        toast.Margin = new Thickness(0, 0, 0, 28);
        // A status, not an alert.
        AutomationProperties.SetLiveSetting(toast, AutomationLiveSetting.Polite);
        _toast = toast;
        _root.Children.Add(toast);
        await Task.Delay(2500);
        // Only the toast still current is removed, so a newer toast keeps its full 2.5 s.
        if (_toast == toast)
        {
            _root.Children.Remove(toast);
            _toast = null;
        }
    }

    // ------------------------------------------------------------- The sheet

    private void Show(FrameworkElement sheet)
    {
        // Closes any current sheet first, so only one is ever up. Cycle tab navigation keeps
        // keyboard focus inside the sheet while the layer below takes no input.
        CloseSheet();
        _sheet = sheet;
        sheet.TabFocusNavigation = KeyboardNavigationMode.Cycle;
        _layer.IsHitTestVisible = false;
        _layer.Covered = true;
        _root.Children.Add(sheet);
    }

    /// <summary>
    /// Safe to call with no sheet open: it just re-enables the layer, which is why every sheet gets
    /// it as its close action.
    /// </summary>
    private void CloseSheet()
    {
        if (_sheet is not null)
        {
            _root.Children.Remove(_sheet);
        }
        _sheet = null;
        _layer.IsHitTestVisible = true;
        _layer.Covered = false;
    }

    // ---------------------------------------------------------- The exit doors

    /// <summary>Refreshes the protection policy, then asks what leaving is allowed right now.</summary>
    private async Task<Core.Me.ExitGate> GateAsync()
    {
        // The policy is refreshed before the gate is computed, so a lock set or lifted elsewhere
        // is seen now, not at the last watcher update.
        await _watcher.RefreshAsync();
        DateTimeOffset now = DateTimeOffset.Now;
        // The gate is built from the uninstall date, whether any policy exists, whether the
        // watcher answered before, the current time and IsNoDate, then resolved against the same
        // time.
        return Core.Me.SettingsLogic.Exit(Core.Me.SettingsLogic.GateOf(
            _watcher.Policy?.Locks.UninstallUntil, _watcher.Policy is not null, _watcher.AnsweredBefore,
            now, Core.Policy.Locks.IsNoDate), now);
    }

    private async Task Press(bool delete)
    {
        // Ignored while a check is running or a sheet is open, so double presses never open two
        // gates.
        if (_checking || _sheet is not null)
        {
            return;
        }
        _checking = true;
        // First redraw disables the leave buttons; the one in finally re-enables them even if the
        // refresh throws. In that case the exception leaves Press and OpenExit is not reached.
        DrawColumn();
        Core.Me.ExitGate gate;
        try
        {
            gate = await GateAsync();
        }
        finally
        {
            _checking = false;
            DrawColumn();
        }
        OpenExit(gate, delete);
    }

    private void OpenExit(Core.Me.ExitGate gate, bool delete)
    {
        Core.Journey.EmberStage stage = Stage;
        // The lock is checked before anything else, so a held lock blocks sign-out and delete
        // alike. The locked sheet's extra action closes the sheet and then goes to the lock
        // through SeeLock.
        if (gate is Core.Me.ExitGate.Locked locked)
        {
            Show(LeaveSheets.Locked(locked.Lock, delete, stage, CloseSheet, () =>
            {
                CloseSheet();
                _doors.SeeLock();
            }));
            return;
        }
        // An unreadable gate shows its own sheet instead of either exit.
        if (gate is Core.Me.ExitGate.Unreadable)
        {
            Show(LeaveSheets.Unreadable(stage, CloseSheet));
            return;
        }
        // Sign-out opens its sheet with the day count and stage; the sheet's action signs out here
        // and closes.
        if (!delete)
        {
            Show(LeaveSheets.SignOut(_doors.Day(), stage, SignOutAsync, CloseSheet));
            return;
        }
        // The delete flow's model gets the day count, plan state, a typed-word check built from
        // YouWords.Word and "delete", the link's TellAsync, and the build, UI culture name and
        // device.
        _asking = new Core.Me.LeavingModel(_doors.Day(), _account.Warrior,
            new Core.Me.TypedWord(YouWords.Word, "delete"), _link.TellAsync, null,
            Services.MeLink.Build, System.Globalization.CultureInfo.CurrentUICulture.Name, Services.MeLink.Device);
        Core.Me.MeWarrior? delUser = _account.WarriorMe;
        Show(LeaveSheets.Delete(stage,
            delUser is not null && Core.Me.SettingsLogic.Renews(delUser),
            StayFromFirst, OpenDeleting));
    }

    /// <summary>
    /// Signing out is synchronous; a completed task is returned so it fits the sheet's async
    /// callback.
    /// </summary>
    private Task SignOutAsync()
    {
        _account.SignOutHere();
        CloseSheet();
        return Task.CompletedTask;
    }

    /// <summary>Keep my account, answered before the page had been opened — Stay, unsent.</summary>
    private void StayFromFirst()
    {
        // Records the stay only if a model exists, then clears it and closes, so a second call
        // does nothing harmful.
        _asking?.Stay(Core.Me.LeavingVia.Stop);
        _asking = null;
        CloseSheet();
    }

    private void OpenDeleting()
    {
        // Without a model from OpenExit there is nothing to continue.
        if (_asking is not { } asking)
        {
            return;
        }
        DeletePages pages = new(asking, Stage,
            () =>
            {
                // This path records a stay from the deleting page before clearing and closing.
                asking.Stay(Core.Me.LeavingVia.Back);
                _asking = null;
                CloseSheet();
            },
            async () =>
            {
                // Clears and closes, waits 450 ms, then shows the stayed sheet only if the page is
                // still in the tree.
                _asking = null;
                CloseSheet();
                await Task.Delay(450);
                if (XamlRoot is not null)
                {
                    Show(LeaveSheets.Stayed(Stage, CloseSheet));
                }
            },
            () => Open("mailto:support@product.example"),
            () =>
            {
                // Clears and closes without recording a stay.
                _asking = null;
                CloseSheet();
            })
        {
            // The pages' Leave action is the link's account deletion.
            Leave = _link.DeleteAccountAsync,
        };
        Show(new Journey.JourneySheet(pages, () =>
            {
                // Closing the sheet is ignored while the model is busy, so an operation in
                // progress can't be dismissed; otherwise closing counts as a stay from the
                // deleting page.
                if (!asking.Busy)
                {
                    asking.Stay(Core.Me.LeavingVia.Back);
                    _asking = null;
                    CloseSheet();
                }
            }, 520, 640,
            SettingsKit.B("SXPageBrush"), null, YouWords.Delete, false));
    }

    /// <summary>
    /// Queues the redraw on the page's dispatcher, so an event raised off the UI thread still
    /// redraws on it.
    /// </summary>
    private void OnChanged() => DispatcherQueue.TryEnqueue(DrawColumn);

    /// <summary>
    /// One search entry: the title and line are matched and shown, Keys adds hidden match words,
    /// and Away swaps the chevron for the away mark.
    /// </summary>
    private sealed record Find(string Title, string? Line, string Keys, Action Open, bool Away = false);

    /// <summary>
    /// A result group; Away marks the protection group, and DrawResults treats only-Away results as
    /// nothing found in settings.
    /// </summary>
    private sealed record Group(string Title, IReadOnlyList<Find> Finds, bool Away = false);

    /// <summary>
    /// Display order comes from Shown, not from this enum; the switches treat Leave as their
    /// default arm.
    /// </summary>
    private enum Section
    {
        Account,
        Notifications,
        Community,
        Appearance,
        More,
        About,
        Legal,
        Leave,
    }
}
