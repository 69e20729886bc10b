/*
 * Builds the sleep mode's modal sheets, each a Grid holding a dimmed scrim and a card. Every
 * factory creates a sheet through the constructor and then fills the card, either through Make or
 * directly, with a title, an optional line, an ember badge, content rows and a row of buttons.
 * Escape and a tap on the scrim both run the sheet's current escape action, and each fill replaces
 * that action. The emergency code sheet keeps its state in closure variables (the answer and a
 * busy flag). It lays a see-through text box over painted boxes, repaints them on every edit and
 * focus change, and sends the trimmed text through the send delegate.
 */
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Shapes;
using CalneTo.App.Shell;
using CalneTo.Core.Guard;
using CalneTo.Core.Journey;
using CalneTo.Core.Languages;
using CalneTo.Core.Policy;
using CalneTo.Core.Protect;
using CalneTo.Core.SleepMode;
using Windows.System;
using Windows.UI;
using XamlControl = Microsoft.UI.Xaml.Controls;
using Lang = CalneTo.Core.Languages.Lang;
using Kit = CalneTo.App.Shell.Kit;

namespace CalneTo.App.SleepMode;

/// <summary>
/// The sleep mode sheets: the strict lock, the turn on and turn off
/// confirmations, the held explanation, the asks for other browsers, VPN
/// apps and new apps, and the emergency code. Every sheet is a card over a
/// dimmed layer with one ember per dialog.
/// </summary>
internal sealed partial class SleepSheet : Grid
{
    /// <summary>The emergency code: six boxes under a nearly invisible field
    /// whose text is painted with a clear brush, so the boxes show the code.
    /// Enter sends it and the answer is shown on the same sheet.</summary>
    public static SleepSheet EmergencyCode(Func<string, Task<EmergencyAnswer>> send, Action close,
        string? typed = null, EmergencyAnswer? shown = null)
    {
        // The answer and the busy flag live only in these closures, so every handler below reads
        // and writes the same pair for the life of this sheet.
        var sheet = new SleepSheet(480, close);
        EmergencyAnswer? answer = shown;
        bool busy = false;

        // The field gets near-zero opacity and a clear foreground, so it still takes keys, paste
        // and the caret while the boxes behind it paint the characters.
        var field = Kit.Field(new XamlControl.TextBox
        {
            Text = EmergencyCodeText.Boxes(typed),
            Opacity = 0.01,
            Height = CodeBoxHeight,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            CharacterCasing = CharacterCasing.Upper,
            AcceptsReturn = false,
            IsSpellCheckEnabled = false,
            IsTextPredictionEnabled = false,
        });
        AutomationProperties.SetName(field, EmergencyWords.FieldLabel);
        field.Foreground = Theme.Clear;
        Kit.State(field, "TextControlForegroundFocused", Theme.Clear);
        Kit.State(field, "TextControlForegroundPointerOver", Theme.Clear);
        // Puts the caret after any pre-filled code, so typing continues at the end instead of at
        // the start.
        field.SelectionStart = field.Text.Length;

        var boxesHost = new Border();
        var boxes = new Grid();
        // The boxes host is added first and the field second, so the field lies on top and
        // receives the pointer, with the painted boxes showing through it.
        boxes.Children.Add(boxesHost);
        boxes.Children.Add(field);
        boxes.Tapped += (_, _) => field.Focus(FocusState.Programmatic);
        sheet._code = boxes;                                                  // what Fill(answer) lays out

        void RefreshBoxes()
        {
            // The caret index is passed only while the field has focus, so without focus no box is
            // highlighted. For example, with "AB3" typed and the caret at 3, the fourth box gets
            // the highlight.
            boxesHost.Child = CodeBoxes(EmergencyCodeText.Normalize(field.Text), EmergencyCodeText.Wrong(answer),
                field.FocusState != FocusState.Unfocused ? field.SelectionStart : null);
        }

        field.GotFocus += (_, _) => RefreshBoxes();
        field.LostFocus += (_, _) => RefreshBoxes();

        void Editing()
        {
            // A shown answer that is not locked is dropped on any edit, so the wrong-code marks
            // clear and Enter, which needs a null answer, works again. A locked answer stays in
            // place, so Enter stays blocked and only the boxes repaint.
            if (answer is { Locked: false })
            {
                answer = null;
                sheet.Fill(answer);
            }
            else
            {
                RefreshBoxes();
            }
        }

        // Paste, undo and the drag that moves text arrive only as events:
        // a key handler sees none of them, so the boxes went stale after
        // exactly those edits. The text box's own automation name rides
        // along, so a screen reader announces the live content on every
        // edit instead of falling back to the placeholder.
        string? go = null;
        string autoSent = field.Text;
        field.TextChanged += (_, _) =>
        {
            Editing();
            var clean = EmergencyCodeText.Normalize(field.Text);
            // The painted boxes are hidden from assistive technology (see CodeBoxes), so the
            // field's automation name carries the label plus the spoken form of the current code.
            AutomationProperties.SetName(field, EmergencyWords.FieldLabel + ". " + EmergencyCodeText.BoxesName(clean));
            if (!EmergencyCodeText.Enter(go, clean))
            {
                go = clean;
            }

            if (!EmergencyCodeText.EnterAutoSubmit(autoSent, clean))
            {
                autoSent = clean;
            }
        };
        field.KeyDown += (_, e) =>
        {
            // Enter is always marked handled, even when nothing is sent, so the key does not
            // travel further.
            if (e.Key == VirtualKey.Enter)
            {
                e.Handled = true;
                // A send starts only when no answer is on screen, no send is in flight and the
                // words check accepts the raw text.
                if (answer == null && !busy && EmergencyWords.Valid(field.Text))
                {
                    Submit();
                }
            }
        };

        async void Submit()
        {
            busy = true;                                                      // Enter then the Send click send once
            var clean = EmergencyCodeText.Normalize(field.Text);
            // The trimmed text is what gets sent. After the await it is compared with the field
            // again, to tell whether the field changed while the send was in flight.
            string phrase = field.Text.Trim();
            answer = await send(phrase);
            busy = false;
            if (!answer.Value.Locked && phrase != field.Text.Trim())
            {
                return;                                                       // the field changed while this ran
            }

            // Only a not-locked answer refused for a wrong or too-long phrase rewrites the field
            // to its normalized form, so the boxes can show which characters were wrong.
            if (!answer.Value.Locked
                && answer.Value.Reason is EmergencyRefused.WrongPhrase or EmergencyRefused.PhraseTooLong)
            {
                field.Text = clean;                                           // mark the wrong boxes
            }

            sheet.Fill(answer);
        }

        // Fills the sheet once with the starting answer, which may come from a sheet shown
        // earlier.
        sheet.Fill(answer);
        sheet.Loaded += (_, _) => field.Focus(FocusState.Programmatic);      // or one press lands absent
        return sheet;
    }

    /// <summary>The emergency code's boxes and field, set by EmergencyCode; null on every other sheet.</summary>
    FrameworkElement? _code;

    /// <summary>
    /// Draws the emergency code sheet for the answer on screen: once the lock opened, the opened
    /// view with Done; otherwise the code boxes with the answer's callout, if any, under them and
    /// Cancel. The sheet's close action stays the one it was built with.
    /// </summary>
    void Fill(EmergencyAnswer? answer)
    {
        var close = _escape;
        if (answer?.Kind == EmergencyAnswerKind.Opened)
        {
            Fill(EmergencyWords.OpenedTitle, EmergencyWords.OpenedLine, null, Ember(EmberMood.Relieved, 84), true,
                [], [SleepKit.Primary(EmergencyWords.Done, close)], close);
            return;
        }
        // The same boxes are laid out on every fill, so they leave the last fill's panel first.
        (_code?.Parent as Panel)?.Children.Remove(_code);
        var content = new List<UIElement> { _code! };
        if (EmergencyWords.Callout(answer) is { } callout) content.Add(SleepKit.Callout(callout));
        Fill(EmergencyWords.Title, EmergencyWords.Line, null, Ember(EmberMood.Caring, 84), true, content,
            [SleepKit.Secondary(EmergencyWords.Cancel, close)], close);
    }

    /// <summary>The boxes themselves: filled characters centred, the focus
    /// highlight on the caret's box, the borders coral when the code came
    /// out wrong.</summary>
    static FrameworkElement CodeBoxes(string code, bool failed, int? caret)
    {
        // Always draws exactly six equal star columns, whatever the code's length. Positions past
        // the code's end show an empty character.
        var row = new Grid { ColumnSpacing = 8 };
        for (int i = 0; i < 6; i++)
        {
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            bool highlighted = caret == i;
            var character = Kit.Fredoka(i < code.Length ? code[i].ToString() : "", 26, "SXTextBrush");
            character.HorizontalAlignment = HorizontalAlignment.Center;
            character.VerticalAlignment = VerticalAlignment.Center;
            var box = new Border
            {
                Height = CodeBoxHeight,
                CornerRadius = new CornerRadius(14),
                Background = SleepKit.B("SXSurfaceBrush"),
                BorderBrush = failed ? SleepKit.B("SXCoralInkBrush")
                              : highlighted ? SleepKit.B("SXBrandInkBrush")
                              : SleepKit.B("SXLineBrush"),
                BorderThickness = new Thickness(highlighted || failed ? 2.5 : 2),
                Child = character,
            };
            Grid.SetColumn(box, i);
            row.Children.Add(box);
        }

        // Raw view keeps screen readers from reading the six boxes one by one, since the field's
        // name already speaks the whole code.
        AutomationProperties.SetAccessibilityView(row, AccessibilityView.Raw);
        return row;
    }

    /// <summary>New apps: the steps that keep a newly installed app resting
    /// at night, one ask with Not now and Turn on.</summary>
    public static SleepSheet NewAppsAsk(int apps, bool locked, Action turnOn, Action cancel)
    {
        // Picks the glyph by step position: the first and second steps each have their own, and
        // the third and every later step share the last one. Each row's value is an empty Border.
        var ways = NewApps.Steps.Select((step, n) => SleepKit.SummaryRow(
            step,
            n == 0 ? "\uE73E" : n == 1 ? "\uE72E" : "\uEA18",
            SleepKit.Hue.Brand,
            new Border())).ToArray();
        var content = new List<UIElement> { SleepKit.Summary(NewApps.HowTitle, ways) };
        // The locked note is added only when the caller says a lock is on.
        if (locked)
        {
            content.Add(SleepKit.Callout(new SleepCallout(NewApps.LockedAllow, CalloutHue.Brand, SleepGlyph.Lock)));
        }

        return Make(500, NewApps.AskTitle, NewApps.AskLine(apps),
            null, Ember(EmberMood.Wink, 84), true, content,
            [SleepKit.Secondary(NewApps.NotNow, cancel), SleepKit.Primary(NewApps.TurnOn, turnOn)], cancel);
    }

    /// <summary>Other browsers: the ones found on this PC, the default
    /// browser warning with its button, then Not now and Turn on.</summary>
    public static SleepSheet OtherBrowsersAsk(IReadOnlyList<FoundBrowser> found, string? defaultWarning,
        Action turnOn, Action cancel, Action chooseDefault)
    {
        var content = new List<UIElement>();
        // When no browsers are found, the found-browsers summary is left out, and the content may
        // end up with no rows at all.
        if (found.Count > 0)
        {
            var rows = found.Select(b => SleepKit.SummaryRow(
                b.Name, b.Kind == BrowserKind.Supported ? "\uEA18" : "\uE783",
                SleepKit.Hue.Sun, OtherBrowsers.NoInternet)).ToArray();
            content.Add(SleepKit.Summary(OtherBrowsers.OnThisPc, rows));
        }

        // The choose-default button appears only together with a warning, and it is left-aligned
        // so it sits under the callout rather than with the bottom buttons.
        if (defaultWarning is not null)
        {
            content.Add(SleepKit.Callout(new SleepCallout(defaultWarning, CalloutHue.Sun, SleepGlyph.Alert)));
            var pick = SleepKit.Secondary(OtherBrowsers.ChooseDefault, chooseDefault);
            pick.HorizontalAlignment = HorizontalAlignment.Left;
            content.Add(pick);
        }

        return Make(500, OtherBrowsers.AskTitle, OtherBrowsers.AskLine(found),
            null, Ember(EmberMood.Wink, 84), true, content,
            [SleepKit.Secondary(OtherBrowsers.NotNow, cancel), SleepKit.Primary(OtherBrowsers.TurnOn, turnOn)],
            cancel);
    }

    /// <summary>Other VPN apps: the ones found on this PC, the kill switch
    /// line and any warning, then Not now and Turn on.</summary>
    public static SleepSheet VpnAppsAsk(IReadOnlyList<FoundVpn> found, Action turnOn, Action cancel)
    {
        // One dialog always: the found rows when there are any, then the
        // always-on paragraph either way.
        var content = new List<UIElement>();
        if (found.Count > 0)
        {
            var rows = found.Select(v => SleepKit.SummaryRow(
                v.Name, "\uEA18", SleepKit.Hue.Sun, VpnApps.NoInternet)).ToArray();
            content.Add(SleepKit.Summary(VpnApps.OnThisPc, rows));
        }

        content.Add(SleepKit.Callout(new SleepCallout(
            VpnApps.KillSwitchLine,
            CalloutHue.Brand, SleepGlyph.Alert)));
        // The extra warning callout is shown only when the VPN words offer one.
        if (VpnApps.AskWarning is { } warning)
        {
            content.Add(SleepKit.Callout(new SleepCallout(warning, CalloutHue.Sun, SleepGlyph.Alert)));
        }

        return Make(500, VpnApps.AskTitle, VpnApps.AskLine(found),
            null, Ember(EmberMood.Wink, 84), true, content,
            [SleepKit.Secondary(VpnApps.NotNow, cancel), SleepKit.Primary(VpnApps.TurnOn, turnOn)], cancel);
    }

    /// <summary>The refusal: another VPN app holds the route, so these
    /// switches changed nothing. One OK that closes.</summary>
    public static SleepSheet VpnAppsRefused(string? connected, Action close)
    {
        // The OK button and Escape both run the same close action, so there is no way to dismiss
        // this sheet without closing it.
        return Make(460, VpnApps.RefusedTitle(connected), VpnApps.RefusedLine(connected),
            null, Ember(EmberMood.Wink, 84), true, [], [SleepKit.Primary(VpnApps.Ok, close)], close);
    }

    SleepSheet(double width, Action close)
    {
        _escape = close;
        // An alpha of 0x66 is 102 of 255, about 40 percent black over whatever lies behind the
        // sheet.
        var scrim = new Border { Background = new SolidColorBrush(Color.FromArgb(0x66, 0, 0, 0)) };
        // The scrim and Escape handlers read the _escape field at the moment they fire, not a
        // captured value, so a later Fill that swaps the action takes effect without new handlers.
        scrim.Tapped += (_, _) => _escape();
        Children.Add(scrim);
        _card = Kit.SheetCard(width, 680);
        Children.Add(_card);
        KeyDown += (_, e) =>
        {
            if (e.Key == Windows.System.VirtualKey.Escape)
            {
                e.Handled = true;
                _escape();
            }
        };
        // The emergency code sheet adds its own Loaded handler after this one, so that handler's
        // field focus runs after this first-focusable focus.
        Loaded += (_, _) =>
        {
            // Focus lands on the card's first control.
            (Microsoft.UI.Xaml.Input.FocusManager
                .FindFirstFocusableElement(_card) as Microsoft.UI.Xaml.Controls.Control)
                ?.Focus(FocusState.Programmatic);
        };
        // A generic automation name that stays in place until Fill replaces it with the title and
        // line.
        AutomationProperties.SetName(this, Lang.T("Sheet"));
    }

    /// <summary>The shared sheet: eyebrow, title and line on the left, an
    /// ember badge turned to face the dialog on the right, content, then
    /// the buttons. Escape and the scrim always mean "not now".</summary>
    void Fill(string title, string? line, string? eyebrow, FrameworkElement? lead, bool big,
        IReadOnlyList<UIElement> content, IReadOnlyList<Button> buttons, Action escape)
    {
        // Each call resets the escape action and swaps the card's whole child, so filling again
        // rebuilds the sheet from nothing rather than adding to it.
        _escape = escape;
        var text = new XamlControl.StackPanel { Spacing = 8 };
        if (eyebrow is not null)
        {
            text.Children.Add(SleepKit.SectionLabel(eyebrow));
        }

        var titleText = Kit.Text(title, "SXTitle", "SXTextBrush");
        AutomationProperties.SetHeadingLevel(titleText, AutomationHeadingLevel.Level1);
        text.Children.Add(titleText);
        if (line is not null)
        {
            text.Children.Add(Kit.Text(line, "SXBody", "SXText2Brush"));
        }

        var stack = new XamlControl.StackPanel { Spacing = 16 };
        // When the lead sits beside the text, it goes in a fixed 84-pixel, top-aligned column next
        // to a star-width text column. Otherwise the lead, if any, is stacked above the text.
        if (lead is not null && big)
        {
            var head = new Grid { ColumnSpacing = 16 };
            head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(84) });
            head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var holder = new Grid { Width = 84, Height = 84, VerticalAlignment = VerticalAlignment.Top };
            holder.Children.Add(lead);
            head.Children.Add(holder);
            Grid.SetColumn(text, 1);
            head.Children.Add(text);
            stack.Children.Add(head);
        }
        else
        {
            if (lead is not null)
            {
                stack.Children.Add(lead);
            }

            stack.Children.Add(text);
        }

        foreach (var item in content)
        {
            stack.Children.Add(item);
        }

        var row = new XamlControl.StackPanel
        {
            Orientation = XamlControl.Orientation.Horizontal,
            Spacing = 12,
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        foreach (var button in buttons)
        {
            row.Children.Add(button);
        }

        // Content sits in a star row inside a scroll viewer and the buttons sit in an auto row, so
        // long content scrolls while the buttons stay pinned at the bottom of the card.
        var root = new Grid { Padding = new Thickness(24) };
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.Children.Add(new XamlControl.ScrollViewer
        {
            Content = stack, VerticalScrollBarVisibility = XamlControl.ScrollBarVisibility.Auto,
        });
        row.Margin = new Thickness(0, 24, 0, 0);
        Grid.SetRow(row, 1);
        root.Children.Add(row);
        _card.Child = root;
        // The sheet's automation name joins title and line with ". ", or uses the title alone when
        // there is no line.
        AutomationProperties.SetName(this, line is null ? title : title + ". " + line);
    }

    static SleepSheet Make(double width, string title, string? text, string? mark, FrameworkElement? lead,
        bool big, IReadOnlyList<UIElement> body, IReadOnlyList<Button> actions, Action close)
    {
        // Passes the same close action to both the constructor and Fill, so the scrim, Escape and
        // the stored action all agree from the start.
        var sheet = new SleepSheet(width, close);
        sheet.Fill(title, text, mark, lead, big, body, actions, close);
        return sheet;
    }

    static FrameworkElement Ember(EmberMood mood, double size) => new EmberView(
        size, mood, EmberStage.Flame, EmberPose.Idle, EmberWear.None, false, 1, false)
    {
        HorizontalAlignment = HorizontalAlignment.Left,
        VerticalAlignment = VerticalAlignment.Top,
    };

    /// <summary>
    /// Sets every given button's IsEnabled to the opposite of started: true disables them all, false
    /// enables them again.
    /// </summary>
    static void Busy(bool started, params Button[] buttons)
    {
        foreach (var button in buttons)
        {
            button.IsEnabled = !started;
        }
    }

    /// <summary>The tonight card: the time, the rest and the allowed apps as
    /// their icons under the kit's Allowed row (no face, the sheet's single
    /// one belongs to the ember).</summary>
    static FrameworkElement NightCard(SleepSummary night)
    {
        UIElement apps;
        // An empty allowed list shows the word None in place of icons.
        if (night.Apps.Count == 0)
        {
            apps = SleepKit.SummaryValue(Lang.T("None"));
        }
        else
        {
            var icons = new XamlControl.StackPanel
            {
                Orientation = XamlControl.Orientation.Horizontal, Spacing = 5,
            };
            // Shows at most six icons, then a "+N" label for the rest. For example, nine apps give
            // six icons and "+3".
            foreach (var app in night.Apps.Take(6))
            {
                var icon = SleepKit.AppIcon(app.Id, app.Name, 26);
                ToolTipService.SetToolTip(icon, app.Name);
                icons.Children.Add(icon);
            }

            if (night.Apps.Count > 6)
            {
                var more = Kit.Text("+" + (night.Apps.Count - 6), "SXLabel", "SXText2Brush");
                more.Margin = new Thickness(3, 0, 0, 0);
                more.VerticalAlignment = VerticalAlignment.Center;
                icons.Children.Add(more);
            }

            // The automation name lists every allowed app, including those past the sixth that
            // have no icon.
            AutomationProperties.SetName(icons, string.Join(", ", night.Apps.Select(a => a.Name)));
            apps = icons;
        }

        var card = SleepKit.Summary(null,
            SleepKit.SummaryRow(Lang.T("Sleep time"), "\uE708", SleepKit.Hue.Night, night.Times),
            SleepKit.SummaryRow(Lang.T("Rest each night"), "\uE823", SleepKit.Hue.Sky, night.Rest),
            SleepKit.SummaryRow(Lang.T("Allowed apps"), "\uE73E", SleepKit.Hue.Leaf, apps));
        var always = Kit.Text(SleepWords.AlwaysOpen, "SXCaption", "SXText3Brush");
        always.Margin = new Thickness(2, 0, 0, 0);
        return Kit.Stack(8, card, always);
    }

    /// <summary>
    /// Not now and Escape both run cancel. The summary card of the night is the only content.
    /// </summary>
    public static SleepSheet TurnOn(SleepSummary night, Action turnOn, Action cancel) => Make(
        480, Lang.T("Turn on Sleep mode?"),
        Lang.T("Every night, your apps rest except the ones you allow."),
        null, Ember(EmberMood.Sleepy, 84), true,
        [NightCard(night)],
        [SleepKit.Secondary(Lang.T("Not now"), cancel), SleepKit.Primary(Lang.T("Turn on"), turnOn)],
        cancel);

    /// <summary>
    /// Escape runs keep, and Turn off is the secondary button while Keep it on is the primary one.
    /// </summary>
    public static SleepSheet TurnOff(Action turnOff, Action keep) => Make(
        480, Lang.T("Turn off Sleep mode?"),
        Lang.T("Apps will open at night like any other hour. Your sleep time and allowed apps stay saved for next time."),
        null, Ember(EmberMood.Wink, 84), true, [],
        [SleepKit.Secondary(Lang.T("Turn off"), turnOff), SleepKit.Primary(Lang.T("Keep it on"), keep)],
        keep);

    /// <summary>A confirmation: the danger button to turn it off with the
    /// primary keep button right of it; Escape keeps it.</summary>
    public static SleepSheet ConfirmOff(string title, string line, string turnOffText, string keepText,
        Action turnOff, Action keep) => Make(
        480, title, line, null, Ember(EmberMood.Wink, 84), true, [],
        [SleepKit.Danger(turnOffText, turnOff), SleepKit.Primary(keepText, keep)], keep);

    /// <summary>The held explanation: Sleep mode (or the uninstall lock) is
    /// strict until a day and time already chosen. Copy only, one OK; the
    /// lock's own name when one is given.</summary>
    public static SleepSheet Held(SleepHeldBy by, DateTimeOffset until, DateTimeOffset now,
        Action close, string? name = null)
    {
        // With no name given, the title falls back to the sleep mode title.
        name ??= SleepWords.Title;
        // A lock with no date shows the key-or-card text instead of a time and leaves out the Time
        // left row.
        bool never = Locks.IsNoDate(until);
        var rows = new List<FrameworkElement>
        {
            SleepKit.SummaryRow(by == SleepHeldBy.Strict ? Lang.T("Strict until") : Lang.T("Locked until"),
                "\uE72E", SleepKit.Hue.Brand,
                never ? Lang.T("Your key or card opens it")
                      : SleepWords.ShortWithTime(until, now)),
        };
        if (!never)
        {
            rows.Add(SleepKit.SummaryRow(Lang.T("Time left"), "\uE916", SleepKit.Hue.Sun,
                SleepWords.DaysLeft(until, now)));
        }

        rows.Add(SleepKit.SummaryRow(Lang.T("After that"), "\uE785", SleepKit.Hue.Leaf,
            Lang.T("Turn it off or keep it on")));
        return Make(
            480, Lang.F("{0} stays on", name), by == SleepHeldBy.Strict
                ? Lang.T("You made it strict on a strong day, so a hard night can’t undo it.")
                : Lang.T("Uninstall lock is on. You chose it on a strong day, so a hard night can’t undo it."),
            null, Ember(EmberMood.Wink, 84), true, [SleepKit.Summary(null, [.. rows])],
            [SleepKit.Primary(Lang.T("OK"), close)], close);
    }

    /// <summary>Strict until: the lock sheet, opened on the first monthly
    /// choice when the plan has one.</summary>
    public static SleepSheet Strict(SleepSummary night, LockPlan plan, DateTimeOffset now,
        Action<DateTimeOffset> onLock, Action cancel)
    {
        var sheet = new SleepSheet(480, cancel);
        // Starts the picker at the end of the plan's first monthly choice, or at no pick when the
        // plan has no monthly choice.
        DateTimeOffset? picked = plan.FirstChoice(CalneTo.Core.Policy.LockLength.Month) is { } first
            ? plan.End(first)
            : null;
        sheet.ShowLockPreambleStep(now, night, plan, picked, cancel, onLock);
        return sheet;
    }

    /// <summary>
    /// Returns the start when at falls before it, the end when at falls after it, and at itself
    /// otherwise. Both bounds are inclusive.
    /// </summary>
    static DateTimeOffset Clamp(DateTimeOffset at, (DateTimeOffset start, DateTimeOffset end) range)
        => at < range.start ? range.start : at > range.end ? range.end : at;
}
