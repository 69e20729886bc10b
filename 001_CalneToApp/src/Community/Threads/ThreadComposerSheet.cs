/*
 * Presents a writing sheet over the hub's ThreadComposer and keeps the composer as the only model.
 * Every edit, focus change, audience or community choice writes into the composer and then calls
 * Checked, which recomputes the counts, shows either the privacy line or a notice, and rebuilds
 * the Post strip. Post starts PublishAsync and hands the outcome to Answered. Answered either
 * closes the sheet, swaps in a consent or crisis body, or stores a refusal for Checked to explain.
 * A one-second timer re-runs Checked only while a not-yet refusal is on screen, and the
 * _consenting flag stops Draw and Ctrl+Enter while the consent body occupies the sheet.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI.Input;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using CalneTo.App.Journey;
using CalneTo.App.Shell;
using CalneTo.App.Shop;
using CalneTo.Core.Community.Threads;
using CalneTo.Core.Languages;
using VirtualKey = Windows.System.VirtualKey;

namespace CalneTo.App.Community.Threads;

/// <summary>
/// Threads composer: a sheet with title and body fields, a community
/// picker and a visibility choice, one privacy line, and a Post that is
/// dimmed exactly when <see cref="ThreadsComposerChecks.CanPost"/> is
/// false, with the reason beside it. Closing it keeps the draft.
/// </summary>
sealed class ThreadComposerSheet : Grid
{
    /// <summary>
    /// SheetWidth also sizes the community picker: its grid is 600 − 2 × 24 = 552 wide, and the
    /// flyout presenter is capped at 600 so that grid plus padding fits. SheetMaxHeight goes to
    /// JourneySheet.
    /// </summary>
    private const double SheetWidth = 600, SheetMaxHeight = 720;
    /// <summary>
    /// Side is the left and right padding of the form and the left padding of the footer.
    /// FieldRadius sets field corners and vertical padding. The audience rows use FieldRadius − 1
    /// so their corners sit inside the 1px outer border.
    /// </summary>
    private const double Side = 24, FieldRadius = 12;

    private readonly ThreadsHub _hub;
    private readonly ThreadComposer _composer;
    private readonly Action _close;
    private readonly Action<PostOutcome> _posted;
    /// <summary>
    /// Read once in the constructor, so the Draft tag says whether text was already there when the
    /// sheet opened; typing afterwards never adds or removes it.
    /// </summary>
    private readonly bool _keptDraft;

    /// <summary>
    /// _host shows the form column, or in its place the consent or crisis body. _placeHost's child
    /// is replaced on every DrawPlace. _foot's child is rebuilt on every Checked.
    /// </summary>
    private readonly Border _host = new(), _placeHost = new(), _foot = new();
    /// <summary>
    /// Created once and re-parented by Field on each Draw, so Checked keeps updating the same two
    /// TextBlocks across redraws.
    /// </summary>
    private readonly TextBlock _titleCount = Count(), _bodyCount = Count();
    private readonly StackPanel _audience = new();
    /// <summary>
    /// These rows are built once in the constructor and moved into each new notes panel by Draw.
    /// Checked toggles them so exactly one of the privacy row and the answer row is visible.
    /// </summary>
    private readonly StackPanel _privacyRow;
    private readonly StackPanel _answerRow;
    private readonly TextBlock _answerText;
    private readonly Button _seeIt;
    /// <summary>
    /// Runs only while Checked sees a not-yet refusal with a notice showing, and Unloaded stops it.
    /// </summary>
    private readonly DispatcherQueueTimer _tick;
    /// <summary>
    /// Assigned by Draw, which the constructor calls, so it is set before Loaded tries to focus it.
    /// A later Draw replaces it with the new title box.
    /// </summary>
    private TextBox _title = null!;
    /// <summary>
    /// The last refusal from the service, built against the text as it was sent. Answered clears it
    /// on success, and Notice reads it on every Checked.
    /// </summary>
    private ComposerRefusal? _refusal;
    /// <summary>
    /// _titleFocused is fed to Notice. _picking holds the brand border on the place button while
    /// the flyout is open. _consenting is true while the consent body replaces the form.
    /// </summary>
    private bool _titleFocused, _picking, _consenting;
    /// <summary>
    /// The notice text last announced. Comparing against it means a live-region event fires once
    /// per new message, not on every keystroke or timer tick.
    /// </summary>
    private string? _said;

    public ThreadComposerSheet(ThreadsHub hub, Action close,
        Action<PostOutcome> posted)
    {
        _hub = hub;
        _composer = hub.Composer;
        _close = close;
        _posted = posted;
        _keptDraft = !_composer.IsEmpty;
        // Starts a load only when the list is neither ready nor already being read, so reopening
        // the sheet never doubles a request. The task is not awaited; the Changed handler redraws
        // once it lands.
        if (hub.Communities.Phase != ThreadsPhase.Ready && !hub.Communities.Reading)
            _ = hub.Communities.LoadAsync();

        _privacyRow = Hint(ThreadsWords.PrivacyHint, ThreadsKit.Icon.Shield);
        // Notice text wraps without a line cap. Assertive live setting makes a screen reader
        // interrupt to read a new refusal or warning.
        _answerText = ThreadsKit.T("", 14, ThreadsKit.Weight.Medium,
            ThreadsKit.B("SXCoralInkBrush"), wrap: true, lines: 0, lineHeight: 20);
        _answerText.TextTrimming = TextTrimming.None;
        AutomationProperties.SetLiveSetting(_answerText,
            Microsoft.UI.Xaml.Automation.Peers.AutomationLiveSetting.Assertive);
        // Closes the sheet and opens the writer's own threads. Checked shows it only when the
        // current notice carries a Link.
        _seeIt = ThreadsKit.Plain(ThreadsKit.T(ThreadsWords.SeeIt, 14,
            ThreadsKit.Weight.Semibold, ThreadsKit.B("SXBrandInkBrush")),
            SeeMine, ThreadsWords.SeeMyThreads, ThreadsWords.SeeMyThreads);
        _seeIt.VerticalAlignment = VerticalAlignment.Top;
        // Three columns: a fixed info glyph, the wrapping notice text taking the rest, and the
        // link button at the end. The glyph is nudged 2px down to line up with the first text
        // line.
        var answer = new Grid { ColumnSpacing = 8 };
        answer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        answer.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        answer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var info = ThreadsKit.Glyph(ThreadsKit.Icon.Info, 16, ThreadsKit.B("SXCoralInkBrush"), 1.8);
        info.VerticalAlignment = VerticalAlignment.Top;
        info.Margin = new Thickness(0, 2, 0, 0);
        answer.Children.Add(info);
        Grid.SetColumn(_answerText, 1); answer.Children.Add(_answerText);
        Grid.SetColumn(_seeIt, 2);      answer.Children.Add(_seeIt);
        // Starts collapsed; the constructor's Draw, through Checked, settles which row shows.
        _answerRow = new StackPanel { Children = { answer }, Visibility = Visibility.Collapsed };

        // Row 0 scrolls the form and row 1 holds the footer, so Post stays in view however long
        // the body grows. The close button is added last with no row set, so it sits in row 0 at
        // the top right, above the scrolled content.
        var body = new Grid();
        body.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        body.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        body.Children.Add(new ScrollViewer
        {
            Content = _host, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollMode = ScrollMode.Disabled,
        });
        Grid.SetRow(_foot, 1); body.Children.Add(_foot);
        // Close can never be disabled: a writer may always close, and
        // the draft is kept.
        var closeButton = ThreadsKit.QuietIcon(ThreadsKit.Icon.Close,
            Lang.T("Close") + " (Esc). " + Lang.T("Your draft is kept."), close);
        AutomationProperties.SetName(closeButton, Lang.T("Close"));
        closeButton.HorizontalAlignment = HorizontalAlignment.Right;
        closeButton.VerticalAlignment = VerticalAlignment.Top;
        closeButton.Margin = new Thickness(0, 16, 16, 0);
        body.Children.Add(closeButton);

        // The same close action goes to JourneySheet as to the overlaid button and Cancel, so
        // every way out ends in the same call.
        var sheet = new JourneySheet(body, close, SheetWidth, null,
            ThreadsKit.B("SXSurfaceBrush"), null, ThreadsWords.NewThread,
            false, false, SheetMaxHeight);
        Children.Add(sheet);

        // The composer's clock: a consent window ends exactly while the
        // sheet is open. One-second ticks, only while needed.
        _tick = DispatcherQueue.CreateTimer();
        _tick.Interval = TimeSpan.FromSeconds(1);
        // A tick changes nothing itself. Checked reads DateTimeOffset.UtcNow through Notice, so
        // the notice can end when its time runs out, and Checked then stops the timer.
        _tick.Tick += (_, _) => Checked();
        Draw();
        hub.Communities.Changed += CommunitiesChanged;
        // Focus is queued at low priority so it lands after the first layout pass; focusing during
        // Loaded alone can be lost.
        Loaded += (_, _) => DispatcherQueue.TryEnqueue(
            DispatcherQueuePriority.Low, () => _title?.Focus(FocusState.Programmatic));
        // Without the unsubscribe, the hub's Changed event would keep this sheet alive and keep
        // queueing redraws into a detached tree.
        Unloaded += (_, _) =>
        {
            hub.Communities.Changed -= CommunitiesChanged;
            _tick.Stop();
        };
        // PreviewKeyDown reaches the sheet before either text box. Ctrl+Enter posts from anywhere
        // in the form, and because it is marked handled the body gets no newline and the title's
        // own Enter handler does not run. Plain Enter passes through. It is ignored while the
        // consent body is up, since there is no form to post.
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key != VirtualKey.Enter || _consenting) return;
            if (!InputKeyboardSource.GetKeyStateForCurrentThread(VirtualKey.Control)
                .HasFlag(Windows.UI.Core.CoreVirtualKeyStates.Down)) return;
            e.Handled = true;
            Post();
        };
    }

    /// <summary>
    /// Changed is not assumed to arrive on the UI thread, so both the place button redraw and
    /// Checked are queued onto it. The redraw is what turns the loading placeholder into the
    /// community name.
    /// </summary>
    private void CommunitiesChanged() =>
        DispatcherQueue.TryEnqueue(() => { DrawPlace(); Checked(); });

    // -- sheet -----------------------------------------------------------

    private void Draw()
    {
        // Returns while the consent body is up so a redraw cannot replace it. Both consent
        // callbacks clear _consenting before calling Draw.
        if (_consenting) return;
        var col = new StackPanel { Padding = new Thickness(Side, 22, Side, 20) };
        // The 44px right margin keeps the heading clear of the close button overlaid at the top
        // right.
        var title = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10,
            Margin = new Thickness(0, 0, 44, 0) };
        var heading = ThreadsKit.T(ThreadsWords.NewThread, 22,
            ThreadsKit.Weight.Semibold, ThreadsKit.B("SXTextBrush"));
        heading.VerticalAlignment = VerticalAlignment.Center;
        AutomationProperties.SetHeadingLevel(heading, AutomationHeadingLevel.Level1);
        title.Children.Add(heading);
        if (_keptDraft) title.Children.Add(DraftTag(ThreadsWords.Draft));
        col.Children.Add(title);

        _placeHost.Margin = new Thickness(0, 18, 0, 0);
        col.Children.Add(_placeHost);
        DrawPlace();

        // Fields start from the composer's text, so a redraw after consent, or a reopened sheet,
        // shows the kept draft.
        var (titleField, titleBox) = Field(_composer.Title,
            ThreadsWords.TitleLabel, ThreadsWords.TitlePrompt, title: true);
        // The −4 margins cancel the 4px halo border that Field wraps around each box, so the
        // visible boxes line up with the column edges.
        titleField.Margin = new Thickness(-4, 8, -4, -4);
        col.Children.Add(titleField);
        _title = titleBox;
        var (body, bodyBox) = Field(_composer.Body,
            ThreadsWords.BodyLabel, ThreadsWords.BodyLabel, title: false);
        body.Margin = new Thickness(-4, 6, -4, -4);
        col.Children.Add(body);

        // Each keystroke writes straight into the composer and re-runs Checked, so counts, notice
        // and the Post state follow the text with no copy held here.
        titleBox.TextChanged += (_, _) =>
        {
            _composer.Title = titleBox.Text;
            Checked();
        };
        bodyBox.TextChanged += (_, _) =>
        {
            _composer.Body = bodyBox.Text;
            Checked();
        };
        // Focus is tracked because Notice takes it into account.
        titleBox.GotFocus += (_, _) => { _titleFocused = true; Checked(); };
        titleBox.LostFocus += (_, _) => { _titleFocused = false; Checked(); };
        // The title does not accept returns, so Enter moves the caret to the end of the body
        // instead.
        titleBox.KeyDown += (_, e) =>
        {
            if (e.Key != VirtualKey.Enter) return;
            e.Handled = true;
            bodyBox.Focus(FocusState.Keyboard);
            bodyBox.Select(bodyBox.Text.Length, 0);
        };
        // e.Handled is set before the first await, so the default paste never runs; the handler is
        // async void and finishes after the event returns.
        titleBox.Paste += async (_, e) =>
        {
            // A title takes one paragraph: the pasted text goes in at
            // the caret as one.
            e.Handled = true;
            try
            {
                var content = Windows.ApplicationModel.DataTransfer.Clipboard.GetContent();
                if (!content.Contains(Windows.ApplicationModel.DataTransfer.StandardDataFormats.Text)) return;
                var text = ThreadsComposerChecks.OneParagraph(await content.GetTextAsync());
                // The selection start is read before replacing, because setting SelectedText moves
                // the selection. For example, caret at 5 and 7 pasted characters leave the caret
                // at 12.
                var at = titleBox.SelectionStart;
                titleBox.SelectedText = text;
                titleBox.Select(at + text.Length, 0);
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException or
                                           System.Runtime.InteropServices.COMException) { }
        };

        _audience.Margin = new Thickness(0, 20, 0, 0);
        col.Children.Add(_audience);
        DrawAudience();

        var notes = new StackPanel { Spacing = 7, Margin = new Thickness(0, 16, 0, 0) };
        notes.Children.Add(Hint(ThreadsWords.AliasHint, ThreadsKit.Icon.Flame));
        // A XAML element can have only one parent, so the long-lived rows are detached from the
        // previous Draw's notes panel before being added to the new one.
        if (_privacyRow.Parent is Panel hadPrivacy) hadPrivacy.Children.Remove(_privacyRow);
        if (_answerRow.Parent is Panel hadAnswer) hadAnswer.Children.Remove(_answerRow);
        notes.Children.Add(_privacyRow);
        notes.Children.Add(_answerRow);
        col.Children.Add(notes);

        _host.Child = col;
        // Shown again because the consent and crisis paths collapse the footer.
        _foot.Visibility = Visibility.Visible;
        // Builds the footer and counts for the new form; without it the Post strip would stay as
        // it was before the redraw.
        Checked();
    }

    /// <summary>
    /// Returns the outer halo border to place in the layout and the inner TextBox to wire events
    /// on.
    /// </summary>
    private (FrameworkElement, TextBox) Field(string text, string label, string prompt,
        bool title)
    {
        var field = Kit.Field<TextBox>(new TextBox
        {
            Text = text, PlaceholderText = prompt, TextWrapping = TextWrapping.Wrap,
            AcceptsReturn = !title, FontFamily = title ? ChatType.Bold : ChatType.Body,
            FontWeight = title ? FontWeights.ExtraBold : FontWeights.Bold,
            FontSize = title ? 22 : 16, Padding = new Thickness(0),
            MinHeight = 0, BorderThickness = new Thickness(0),
            Background = Theme.Clear,
        }, null);
        if (!title)
        {
            // The body grows from 104 to 296 pixels high and scrolls inside past that; the title
            // grows with its wrapped lines.
            field.MinHeight = 104; field.MaxHeight = 296;
            ScrollViewer.SetVerticalScrollBarVisibility(field, ScrollBarVisibility.Auto);
        }
        Bare(field);
        AutomationProperties.SetName(field, label);

        // Each field reuses its count TextBlock, detached first from the previous Draw's stack.
        var count = title ? _titleCount : _bodyCount;
        if (count.Parent is Panel had) had.Children.Remove(count);
        var stack = new StackPanel { Spacing = 4 };
        stack.Children.Add(field);
        stack.Children.Add(count);
        var box = new Border
        {
            Background = ThreadsKit.B("SXSunkBrush"),
            BorderBrush = ThreadsKit.B("SXLineSoftBrush"), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(FieldRadius),
            Padding = new Thickness(14, FieldRadius, 14, FieldRadius), Child = stack,
        };
        // A transparent 4px halo set 4px outward, with radius FieldRadius + 4 so its curve stays
        // concentric. Colouring it on focus draws a glow without moving anything.
        var glow = new Border
        {
            CornerRadius = new CornerRadius(FieldRadius + 4),
            BorderThickness = new Thickness(4), BorderBrush = Theme.Clear,
            Margin = new Thickness(-4), Child = box,
        };
        // A tap on the padding around the text still focuses the field.
        box.Tapped += (_, _) => field.Focus(FocusState.Pointer);
        field.GotFocus += (_, _) => Glow(true);
        field.LostFocus += (_, _) => Glow(false);
        void Glow(bool on)
        {
            box.BorderBrush = ThreadsKit.B(on ? "SXBrandBrush" : "SXLineSoftBrush");
            box.BorderThickness = new Thickness(on ? 1.5 : 1);
            // Padding shrinks by exactly what the border grows, so the text does not shift on
            // focus: 14 − 0.5 = 13.5 across, 12 − 0.5 = 11.5 down, as the border goes from 1 to
            // 1.5.
            box.Padding = new Thickness(on ? 13.5 : 14, on ? 11.5 : FieldRadius,
                on ? 13.5 : 14, on ? 11.5 : FieldRadius);
            glow.BorderBrush = on ? Theme.Wash(glow, "SXBrand", 0.16) : Theme.Clear;
        }

        return (glow, field);
    }

    /// <summary>
    /// Same resource keys in every state: a field never gains a box of
    /// its own on focus.
    /// </summary>
    private static void Bare(TextBox field)
    {
        // The empty suffix is the base resource key. The four suffixes cover the normal, hover,
        // focused and disabled looks, so the field stays transparent with the same text colours in
        // every state.
        foreach (var state in new[] { "", "PointerOver", "Focused", "Disabled" })
        {
            Kit.State(field, "TextControlBackground" + state, Theme.Clear);
            Kit.State(field, "TextControlBorderBrush" + state, Theme.Clear);
            Kit.State(field, "TextControlForeground" + state, ThreadsKit.B("SXTextBrush"));
            Kit.State(field, "TextControlPlaceholderForeground" + state, ThreadsKit.B("SXText3Brush"));
        }
        // Border thickness and padding are zeroed for normal and focused alike; the outer box
        // supplies both.
        Kit.State(field, "TextControlBorderThemeThickness", new Thickness(0));
        Kit.State(field, "TextControlBorderThemeThicknessFocused", new Thickness(0));
        Kit.State(field, "TextControlThemePadding", new Thickness(0));
    }

    /// <summary>
    /// Starts collapsed; Counted shows it only when it is given text.
    /// </summary>
    private static TextBlock Count()
    {
        var t = ThreadsKit.T("", 12, ThreadsKit.Weight.Medium,
            ThreadsKit.B("SXText3Brush"));
        t.HorizontalAlignment = HorizontalAlignment.Right;
        t.Visibility = Visibility.Collapsed;
        return t;
    }

    private static Border DraftTag(string text) => new()
    {
        Height = 20, Padding = new Thickness(7, 0, 7, 0),
        CornerRadius = new CornerRadius(5), Background = ThreadsKit.B("SXBrandTintBrush"),
        VerticalAlignment = VerticalAlignment.Center,
        Child = new TextBlock
        {
            Text = text, FontSize = 12, FontFamily = ChatType.Bold, FontWeight = FontWeights.ExtraBold,
            Foreground = ThreadsKit.B("SXBrandInkBrush"), VerticalAlignment = VerticalAlignment.Center,
        },
    };

    /// <summary>
    /// The glyph is nudged 1px down to sit level with the first line of text that may wrap.
    /// </summary>
    private static StackPanel Hint(string text, ThreadsKit.Icon icon)
    {
        var line = new Grid { ColumnSpacing = 8 };
        line.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        line.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var glyph = ThreadsKit.Glyph(icon, 15, ThreadsKit.B("SXText3Brush"), 1.8);
        glyph.VerticalAlignment = VerticalAlignment.Top;
        glyph.Margin = new Thickness(0, 1, 0, 0);
        line.Children.Add(glyph);
        var words = ThreadsKit.T(text, 13, ThreadsKit.Weight.Regular,
            ThreadsKit.B("SXText3Brush"), wrap: true, lines: 0, lineHeight: 18);
        words.TextTrimming = TextTrimming.None;
        Grid.SetColumn(words, 1); line.Children.Add(words);
        return new StackPanel { Children = { line } };
    }

    // -- audience, community, place -------------------------------------

    private void DrawAudience()
    {
        // The whole group is rebuilt from the composer's Visibility on every choice, so the dots,
        // colours and Selected status always match the model.
        _audience.Children.Clear();
        var group = new StackPanel();
        group.Children.Add(Audience(true, ThreadsWords.PublicOnCalneTo,
            ThreadsWords.VisibilityPublicLine, ThreadsKit.Icon.Globe));
        group.Children.Add(new Border { Height = 1, Background = ThreadsKit.B("SXLineBrush") });
        group.Children.Add(Audience(false, ThreadsWords.MembersOnly,
            ThreadsWords.VisibilityMembersLine, ThreadsKit.Icon.Lock));
        _audience.Children.Add(new Border
        {
            Background = ThreadsKit.B("SXSunkBrush"),
            BorderBrush = ThreadsKit.B("SXLineSoftBrush"), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(FieldRadius), Child = group,
        });
    }

    private Button Audience(bool isPublic, string title, string line, ThreadsKit.Icon icon)
    {
        // True when this row matches the model. Public with isPublic true gives true; members-only
        // with isPublic false gives true. Any value other than the public one selects the lower
        // row.
        bool on = (_composer.Visibility == ThreadVisibility.Public) == isPublic;
        var grid = new Grid
        {
            ColumnSpacing = FieldRadius, Padding = new Thickness(14, 10, 14, 10),
            MinHeight = 46, Background = Theme.Clear,
            CornerRadius = isPublic
                ? new CornerRadius(FieldRadius - 1, FieldRadius - 1, 0, 0)
                : new CornerRadius(0, 0, FieldRadius - 1, FieldRadius - 1),
        };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // A radio-style dot. The 10px inner fill and 2px ring appear only on the selected row.
        var dot = new Border
        {
            Width = 20, Height = 20, CornerRadius = new CornerRadius(10),
            BorderThickness = new Thickness(on ? 2 : 1.5), VerticalAlignment = VerticalAlignment.Center,
            BorderBrush = ThreadsKit.B(on ? "SXBrandBrush" : "SXLineBrush"),
            Background = Theme.Clear,
            Child = on ? new Border
            {
                Width = 10, Height = 10, CornerRadius = new CornerRadius(5),
                Background = ThreadsKit.B("SXBrandBrush"),
            } : null,
        };
        grid.Children.Add(dot);
        var glyph = ThreadsKit.Glyph(icon, 16,
            ThreadsKit.B(on ? "SXTextBrush" : "SXText2Brush"), 1.8);
        glyph.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(glyph, 1);
        grid.Children.Add(glyph);
        var copy = ThreadsKit.T("", 15, ThreadsKit.Weight.Medium,
            ThreadsKit.B(on ? "SXTextBrush" : "SXText2Brush"), wrap: true, lines: 0);
        copy.TextTrimming = TextTrimming.None;
        copy.VerticalAlignment = VerticalAlignment.Center;
        copy.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Text = title });
        // One TextBlock carries both title and description as runs, so they wrap together. The
        // description comes after three spaces in smaller, fainter type.
        copy.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run
        {
            Text = "   " + line, FontSize = 13, FontFamily = ChatType.Body,
            FontWeight = FontWeights.Bold, Foreground = ThreadsKit.B("SXText3Brush"),
        });
        Grid.SetColumn(copy, 2); grid.Children.Add(copy);

        // A click writes the model, redraws both rows so the dot moves, then runs Checked so the
        // footer follows.
        var button = ThreadsKit.Plain(grid, () =>
        {
            _composer.Visibility = isPublic ? ThreadVisibility.Public : ThreadVisibility.Members;
            DrawAudience();
            Checked();
        }, title);
        AutomationProperties.SetHelpText(button, line);
        // Selected is also given to assistive technology, since otherwise only the filled dot
        // shows it.
        if (on) AutomationProperties.SetItemStatus(button, Lang.T("Selected"));
        button.PointerEntered += (_, _) => grid.Background = Theme.Wash(grid, "SXText", 0.04);
        button.PointerExited += (_, _) => grid.Background = Theme.Clear;
        return button;
    }

    /// <summary>
    /// The place button: a chosen community or a prompt to pick one,
    /// never a forced or default choice (<see cref="ThreadComposer.Community"/>).
    /// </summary>
    private void DrawPlace()
    {
        string? slug = _composer.Community;
        // Three cases follow. No slug shows a plus icon and the pick prompt. A slug without a
        // resolved name shows a placeholder bar. A slug with a name shows the name.
        string? name = slug == null ? null : _hub.CommunityName(slug);
        var face = new Grid
        {
            ColumnSpacing = 10, Padding = new Thickness(8, 0, FieldRadius, 0), MinHeight = 42,
        };
        face.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        face.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        face.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        face.Children.Add(new Border
        {
            Width = 26, Height = 26, CornerRadius = new CornerRadius(8),
            Background = ThreadsKit.B("SXBrandTintBrush"), VerticalAlignment = VerticalAlignment.Center,
            Child = ThreadsKit.Glyph(slug == null ? ThreadsKit.Icon.Plus : ThreadsKit.CommunityIcon(slug),
                16, ThreadsKit.B("SXBrandInkBrush"), 1.8),
        });
        FrameworkElement label;
        if (slug != null && name == null)
        {
            // The community's name is still loading: a quiet placeholder.
            label = new Border { Width = 96, Height = 12, CornerRadius = new CornerRadius(6),
                Background = ThreadsKit.B("SXLineBrush") };
        }
        else
        {
            label = ThreadsKit.T(name ?? ThreadsWords.PickCommunity, 15, ThreadsKit.Weight.Medium,
                ThreadsKit.B(slug == null ? "SXBrandInkBrush" : "SXTextBrush"));
        }
        label.VerticalAlignment = VerticalAlignment.Center;
        label.HorizontalAlignment = HorizontalAlignment.Left;
        Grid.SetColumn(label, 1);
        face.Children.Add(label);
        var chev = ThreadsKit.Glyph(ThreadsKit.Icon.ChevronUpDown, 14,
            ThreadsKit.B("SXText3Brush"), 2.2);
        chev.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(chev, 2);
        face.Children.Add(chev);
        var frame = new Border
        {
            CornerRadius = new CornerRadius(FieldRadius), Background = ThreadsKit.B("SXSunkBrush"),
            Child = face, BorderBrush = ThreadsKit.B(_picking ? "SXBrandBrush" : "SXLineSoftBrush"),
            BorderThickness = new Thickness(_picking ? 1.5 : 1),
        };
        // The no-op action leaves opening to the Click handler below, which passes this button as
        // the flyout's anchor.
        var button = ThreadsKit.Plain(frame, () => { }, ThreadsWords.CommunityLabel, ThreadsWords.CommunityLabel);
        button.HorizontalAlignment = HorizontalAlignment.Stretch;
        AutomationProperties.SetHelpText(button, name ?? ThreadsWords.PickCommunity);
        button.PointerEntered += (_, _) =>
        {
            // Hover tints the border only while the picker is closed, so the brand border stays
            // while picking.
            if (!_picking) frame.BorderBrush = Theme.Wash(frame, "SXBrand", 0.5);
        };
        button.PointerExited += (_, _) =>
        {
            if (!_picking) frame.BorderBrush = ThreadsKit.B("SXLineSoftBrush");
        };
        button.Click += (_, _) => PickCommunity(button);
        _placeHost.Child = button;
    }

    /// <summary>
    /// The community picker: a small stock flyout with two-up rows, a
    /// check on the chosen one, and no "none" row. The keyboard walks it
    /// and Esc closes it, as a flyout does.
    /// </summary>
    private void PickCommunity(FrameworkElement anchor)
    {
        var flyout = new Flyout
        {
            Placement = FlyoutPlacementMode.BottomEdgeAlignedLeft,
        };
        // Two equal columns at sheet width minus both side paddings: 600 − 48 = 552.
        var grid = new Grid { Width = SheetWidth - 2 * Side, ColumnSpacing = 4, RowSpacing = 2 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var topics = _hub.Communities.Communities;
        // Until the list is Ready the flyout shows one note across both columns. A Failed phase
        // gets a banner whose button calls LoadAsync again; any other phase gets a loading bar.
        if (_hub.Communities.Phase != ThreadsPhase.Ready)
        {
            // Not loaded yet: a retry banner after a failure, a loading
            // bar otherwise.
            FrameworkElement note = _hub.Communities.Phase == ThreadsPhase.Failed
                ? ThreadsKit.Banner(ThreadsWords.FailedCommunities, ThreadsWords.TryAgain,
                    () => _ = _hub.Communities.LoadAsync())
                : ThreadsKit.Bar(null, 36);
            Grid.SetColumnSpan(note, 2);
            grid.Children.Add(note);
        }
        else
        {
        // A row is added at each even index. Items 0 and 1 share row 0, and item 2 starts row 1.
        // An odd count leaves the last right cell empty.
        for (int i = 0; i < topics.Count; i++)
        {
            if (i % 2 == 0) grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var topic = topics[i];
            // The chosen row gets a brand background and on-brand ink. The check stays in the
            // layout at opacity 0 on other rows, so every name starts at the same x.
            bool on = topic.Slug == _composer.Community;
            string ink = on ? "SXOnBrandBrush" : "SXTextBrush";
            var line = new Grid
            {
                ColumnSpacing = 8, Padding = new Thickness(10, 0, 10, 0), MinHeight = 36,
                CornerRadius = new CornerRadius(8),
                Background = on ? ThreadsKit.B("SXBrandBrush") : Theme.Clear,
            };
            line.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            line.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            line.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var check = ThreadsKit.Glyph(ThreadsKit.Icon.Check, 14, ThreadsKit.B(ink), 2.4);
            check.Opacity = on ? 1 : 0;
            check.VerticalAlignment = VerticalAlignment.Center;
            line.Children.Add(check);
            var glyph = ThreadsKit.Glyph(ThreadsKit.CommunityIcon(topic.Slug), 16,
                ThreadsKit.B(on ? ink : "SXText2Brush"), 1.8);
            glyph.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(glyph, 1); line.Children.Add(glyph);
            var label = ThreadsKit.T(topic.Name, 15, ThreadsKit.Weight.Medium,
                ThreadsKit.B(ink));
            label.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(label, 2); line.Children.Add(label);

            // A copy of i for the closure: the for loop's variable is shared across iterations, so
            // using i directly would place every button at the final index.
            var index = i;
            // Picking writes the model, hides the flyout, redraws the place button and re-runs
            // Checked. Focus then returns to the title, or nothing is focused if it is unset.
            var button = ThreadsKit.Plain(line, () =>
            {
                _composer.Community = topic.Slug;
                flyout.Hide();
                DrawPlace();
                Checked();
                _title?.Focus(FocusState.Programmatic);
            }, topic.Name);
            // The chosen row keeps its brand fill with no hover change; only other rows tint on
            // hover.
            if (on) AutomationProperties.SetItemStatus(button, Lang.T("Selected"));
            else
            {
                button.PointerEntered += (_, _) =>
                    line.Background = Theme.Wash(line, "SXBrand", 0.12);
                button.PointerExited += (_, _) => line.Background = Theme.Clear;
            }
            Grid.SetRow(button, index / 2); Grid.SetColumn(button, index % 2);
            grid.Children.Add(button);
        }
        }
        flyout.Content = grid;
        // A FlyoutPresenter caps its width by default. Raising MaxWidth to 600 lets the 552-wide
        // grid plus 6px padding on each side (564) show without clipping.
        var style = new Style(typeof(FlyoutPresenter));
        style.Setters.Add(new Setter(Control.BackgroundProperty, ThreadsKit.B("SXSurfaceBrush")));
        style.Setters.Add(new Setter(Control.BorderBrushProperty, ThreadsKit.B("SXLineBrush")));
        style.Setters.Add(new Setter(Control.CornerRadiusProperty, new CornerRadius(14)));
        style.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(6)));
        style.Setters.Add(new Setter(MaxWidthProperty, SheetWidth));
        flyout.FlyoutPresenterStyle = style;
        // _picking is set before ShowAt so DrawPlace paints the brand border while open. Closed,
        // by pick, Esc or light dismiss, clears it and redraws.
        flyout.Closed += (_, _) => { _picking = false; DrawPlace(); };
        _picking = true;
        DrawPlace();
        flyout.ShowAt(anchor);
    }

    // -- notice and the command strip -----------------------------------

    private ComposerNotice? Notice() => ThreadsComposerChecks.Notice(
        _refusal, _composer.Title, _composer.Body, _composer.Community,
        _composer.Check, _titleFocused, _composer.Limits, DateTimeOffset.UtcNow);

    /// <summary>
    /// The composer's single source of truth: counts, the notice, the
    /// command strip, the consent clock. No second model is kept.
    /// </summary>
    private void Checked()
    {
        // Every visible consequence of the model is recomputed here. The footer grid is rebuilt on
        // each call instead of patched.
        var c = _composer.Check;
        var limits = _composer.Limits;
        // The title count is coloured as over when the TitleTooLong problem is present, and the body
        // count when BodyTooLong is present. A null text from CountNear hides the count.
        Counted(_titleCount, ThreadComposer.CountNear(c.TitleCount, limits.TitleMax),
            c.Problems.Contains(ThreadTextProblem.TitleTooLong));
        Counted(_bodyCount, ThreadComposer.CountNear(c.BodyCount, limits.BodyMax),
            c.Problems.Contains(ThreadTextProblem.BodyTooLong));

        var notice = Notice();
        // When there is no notice the privacy line shows; otherwise the notice row shows in its
        // place.
        _privacyRow.Visibility = notice == null ? Visibility.Visible : Visibility.Collapsed;
        _answerRow.Visibility = notice == null ? Visibility.Collapsed : Visibility.Visible;
        _answerText.Text = notice?.Text ?? "";
        _seeIt.Visibility = notice?.Link == null ? Visibility.Collapsed : Visibility.Visible;
        // Announced only when the text changes. A change to null clears _said without an event, so
        // a returning message is read again.
        if (notice?.Text != _said)
        {
            _said = notice?.Text;
            if (_said != null)
                (FrameworkElementAutomationPeer.FromElement(_answerText)
                 ?? FrameworkElementAutomationPeer.CreatePeerForElement(_answerText))
                    ?.RaiseAutomationEvent(Microsoft.UI.Xaml.Automation.Peers
                        .AutomationEvents.LiveRegionChanged);
        }

        // The timer runs only for a wait refusal whose notice still shows. Once the notice ends
        // or the refusal changes, the next Checked stops it.
        bool waiting = _refusal?.Kind == ComposerRefusalKind.Wait && notice != null;
        if (waiting && !_tick.IsRunning) _tick.Start();
        else if (!waiting && _tick.IsRunning) _tick.Stop();

        var problems = _composer.Problems;
        // The same CanPost test guards Post, so the button state and the keyboard shortcut cannot
        // disagree.
        bool ready = ThreadsComposerChecks.CanPost(notice, problems);
        var foot = new Grid { ColumnSpacing = 10, Padding = new Thickness(Side, 14, 20, 14),
            BorderBrush = ThreadsKit.B("SXLineSoftBrush"), BorderThickness = new Thickness(0, 1, 0, 0) };
        foot.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        foot.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        foot.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var hint = ThreadsKit.T(ThreadsWords.PostsHint, 13, ThreadsKit.Weight.Regular,
            ThreadsKit.B("SXText3Brush"));
        hint.VerticalAlignment = VerticalAlignment.Center;
        // Decorative only: kept out of the accessible tree.
        AutomationProperties.SetAccessibilityView(hint,
            Microsoft.UI.Xaml.Automation.Peers.AccessibilityView.Raw);
        foot.Children.Add(hint);
        // Cancel always closes: the draft is kept.
        var cancel = ShopKit.Sx(ThreadsWords.Cancel, ShopKit.Look.Secondary, _close,
            true, true, null, false);
        ToolTipService.SetToolTip(cancel, Lang.T("Cancel") + " (Esc). " + Lang.T("Your draft is kept."));
        Grid.SetColumn(cancel, 1); foot.Children.Add(cancel);
        bool posting = _composer.Posting;
        // Post stays enabled while posting so it does not grey out mid-send. Hit testing is turned
        // off instead, and Post itself returns early while Posting is true.
        var post = ShopKit.Sx(ThreadsWords.Post, ShopKit.Look.Primary, Post,
            true, ready || posting, null, false);
        post.MinWidth = 88;
        AutomationProperties.SetName(post, ThreadsWords.Post);
        if (posting)
        {
            // Waiting on the service: say so, hold still, repeat nothing.
            post.IsHitTestVisible = false;
            // The label is moved into a row beside a spinner inside the button's own border, and
            // only when the content has that border-and-text shape.
            if (post.Content is Border b && b.Child is TextBlock t)
            {
                b.Child = null;
                t.Text = Lang.T("Posting…");
                var inRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8,
                    HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
                inRow.Children.Add(new ProgressRing { IsActive = true, Width = 16, Height = 16,
                    Foreground = ThreadsKit.B("SXOnBrandBrush") });
                inRow.Children.Add(t);
                b.Child = inRow;
            }
            AutomationProperties.SetItemStatus(post, Lang.T("Posting…"));
        }
        else if (!ready)
        {
            // Dimmed supplies the reason Post cannot be used. It becomes both the tooltip and the
            // accessible help text; with no reason the tooltip just gives the shortcut.
            string? help = ThreadsComposerChecks.Dimmed(notice, problems, _composer.Limits);
            // The reason, said on hover.
            if (help != null)
            {
                ToolTipService.SetToolTip(post, help);
                AutomationProperties.SetHelpText(post, help);
            }
            else ToolTipService.SetToolTip(post, Lang.T("Post") + " (Ctrl+Enter)");
        }
        else ToolTipService.SetToolTip(post, Lang.T("Post") + " (Ctrl+Enter)");
        Grid.SetColumn(post, 2);
        foot.Children.Add(post);
        _foot.Child = foot;
    }

    /// <summary>
    /// A null text hides the count. The over flag switches it from the faint colour to the coral
    /// warning colour.
    /// </summary>
    private static void Counted(TextBlock count, string? text, bool over)
    {
        count.Text = text ?? "";
        count.Visibility = text == null ? Visibility.Collapsed : Visibility.Visible;
        count.Foreground = ThreadsKit.B(over ? "SXCoralInkBrush" : "SXText3Brush");
    }

    // -- posting --------------------------------------------------------

    private async void Post()
    {
        // Repeats the button's checks because Ctrl+Enter reaches here without the button,
        // including while a post is in flight.
        if (_composer.Posting || !ThreadsComposerChecks.CanPost(
                Notice(), _composer.Problems)) return;
        // The text as sent, so a refusal is answered against what it
        // is about.
        string title = _composer.Title, body = _composer.Body;
        // Checked runs once after the call starts and again after it ends, so the footer can show
        // the in-flight state and then drop it.
        var work = _composer.PublishAsync(DateTimeOffset.UtcNow);
        Checked();
        var outcome = await work;
        Checked();
        Answered(outcome, title, body);
    }

    private void Answered(PostOutcome outcome, string title, string body)
    {
        // Successes close or show help, consent swaps in the consent body, some refusals close the
        // sheet, and the rest stay on screen as a notice.
        switch (outcome.Kind)
        {
            case PostOutcomeKind.Posted:
            case PostOutcomeKind.Held:
                // Success clears any earlier refusal so its notice cannot linger.
                _refusal = null;
                // A crisis flag hides the footer and shows the help body; _posted is only called
                // when Done is chosen.
                if (outcome.Crisis)
                {
                    // Do not rush the writer away: the help sheet stays
                    // until they choose Done.
                    _foot.Visibility = Visibility.Collapsed;
                    _host.Child = CrisisSheetBody(() => _posted(outcome));
                    break;
                }
                _posted(outcome);
                break;
            case PostOutcomeKind.NeedsConsent:
                // Set before the body swap so a Draw, from a community change for example, cannot
                // overwrite the consent body.
                _consenting = true;
                _foot.Visibility = Visibility.Collapsed;
                // Both callbacks clear _consenting and redraw the form first. Agreeing then awaits
                // AnswerConsentAsync and feeds its outcome back into Answered with the composer's
                // current text, so a second consent request or a refusal is handled the same way.
                _host.Child = new ThreadConsentSheet(_composer.Consent, true,
                    () => { _consenting = false; Draw(); },
                    async (bool agree) =>
                    {
                        _consenting = false; Draw();
                        var after = await _composer.AnswerConsentAsync(agree, DateTimeOffset.UtcNow);
                        Answered(after, _composer.Title, _composer.Body);
                    },
                    true);
                break;
            case PostOutcomeKind.Invalid:
            // Nothing is stored; Checked refreshes so the picker and notice show what is missing.
            case PostOutcomeKind.Busy:
                // The picker and the notice already say it.
                Checked();
                break;
            default:
                // A moderation refusal closes the sheet without storing a refusal.
                if (outcome.Refusal?.Kind is ThreadsRefusalKind.ContentRefused)
                {
                    // Nothing for the writer to fix here: the sheet closes.
                    _close();
                    break;
                }
                // Unavailable closes the sheet first and then calls NoteOff on the hub.
                if (outcome.Refusal?.Kind == ThreadsRefusalKind.Unavailable)
                {
                    // Posting is unavailable: close and let the hub note it.
                    _close();
                    _hub.NoteOff();
                    break;
                }
                // Every other refusal is stored with the snapshot of the text as sent, and Checked
                // turns it into the notice and the dimmed Post.
                _refusal = ThreadsComposerChecks.Refusal(outcome, title, body);
                Checked();
                break;
        }
    }

    private void SeeMine()
    {
        // The sheet closes before the route opens. With no current host, nothing opens after the
        // close.
        _close();
        ThreadsHost.Current?.Open(ThreadsRoute.MyThreads);
    }

    // -- the self-help sheet --------------------------------------------

    /// <summary>
    /// The crisis sheet as a full sheet of its own: a few kind words, a
    /// helpline link, and a way out.
    /// </summary>
    internal static FrameworkElement CrisisSheet(Action close)
    {
        // The same close action serves as the sheet's close and as the Done button inside the
        // body.
        return new JourneySheet(CrisisSheetBody(close), close, 520, null,
            ThreadsKit.B("SXSurfaceBrush"), null,
            Lang.T("You don’t have to carry this alone"),
            true, true, null);
    }

    /// <summary>
    /// Static and free of composer state, so it serves both inside the composer after a sensitive
    /// post and as a standalone sheet. The link button opens the helpline site through the system
    /// launcher without awaiting it.
    /// </summary>
    private static FrameworkElement CrisisSheetBody(Action close)
    {
        var col = new StackPanel { Spacing = 10, Padding = new Thickness(28, 26, 28, 24) };
        col.Children.Add(ThreadsKit.T(Lang.T("You don’t have to carry this alone"), 22,
            ThreadsKit.Weight.Semibold, ThreadsKit.B("SXTextBrush"), wrap: true));
        col.Children.Add(ThreadsKit.T(Lang.T("If things feel heavy, talk to someone today."), 15,
            ThreadsKit.Weight.Regular, ThreadsKit.B("SXText2Brush"), wrap: true));
        var link = ShopKit.Sx(Lang.T("findahelpline.com lists free lines near you"),
            ShopKit.Look.Secondary,
            () => _ = Windows.System.Launcher.LaunchUriAsync(
                new Uri("https://findahelpline.com")),
            true, true, null, false);
        link.HorizontalAlignment = HorizontalAlignment.Left;
        AutomationProperties.SetHelpText(link, Lang.T("Opens findahelpline.com"));
        col.Children.Add(link);
        col.Children.Add(ThreadsKit.T(Lang.T("Only you see this. Nobody is told you opened it."),
            13, ThreadsKit.Weight.Regular, ThreadsKit.B("SXText3Brush"), wrap: true));
        var done = ShopKit.Sx(Lang.T("Done"), ShopKit.Look.Primary, close, true, true, null, false);
        done.Margin = new Thickness(0, 8, 0, 0);
        col.Children.Add(done);
        return col;
    }
}
