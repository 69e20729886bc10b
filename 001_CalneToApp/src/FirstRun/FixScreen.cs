/*
 * Turns the protection watcher's reading into a full-window page: a heading and short line on the
 * left, and a card with one row per protection layer on the right. Loaded subscribes Read to the
 * watcher's Changed event and asks for a fresh check, and Unloaded undoes both, so the two
 * handlers must stay paired. Each Read builds a key from what would be drawn and redraws both
 * sides only when that key changes. Clicking a row stores its layer and reads again. The open row
 * shows guidance and may set the action that Enter runs, while Escape and the Close link both call
 * the close action passed in.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using CalneTo.App.Services;
using CalneTo.App.Shell;
using CalneTo.Core.Journey;
using CalneTo.Core.Setup;
using Windows.System;
using Grid = Microsoft.UI.Xaml.Controls.Grid;

namespace CalneTo.App.FirstRun;

/// <summary>
/// The protection page, words on the left and the rows on the right.
/// 
/// It covers the whole window and reads the same watcher the sidebar
/// does, so it always says what is true on this computer.
/// </summary>
public sealed class FixScreen : Grid, IFirstRunScreen
{
    private readonly ProtectionWatcher _watcher;
    private readonly Action _close;
    /// <summary>Called once every power is on, when this page is the first run's switch-on step; null as the fix.</summary>
    private Action? _on;
    /// <summary>
    /// The layer the user last clicked. Read passes it to FixWords.Open together with the states,
    /// and that call decides which row actually opens, so this is a choice and not a guarantee.
    /// </summary>
    private SetupLayer? _opened;
    /// <summary>
    /// Cleared at the start of every DrawCard and set again only when the open row draws a Check
    /// again button, so it always matches the card on screen.
    /// </summary>
    private Action? _default;
    private readonly ContentControl _words = new() { HorizontalContentAlignment = HorizontalAlignment.Stretch };
    private readonly StackPanel _card = new();
    /// <summary>
    /// The key of the last drawing. It starts empty, and a built key always contains "|", so the
    /// first reading always draws.
    /// </summary>
    private string _key = "";

    public FixScreen(ProtectionWatcher watcher, Action close, Action? on = null)
    {
        _watcher = watcher;
        _close = close;
        _on = on;
        Background = Theme.Get("SXPageBrush");

        Grid layout = new()
        {
            ColumnSpacing = 40, Padding = new Thickness(48, 32, 48, 32),
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        // Caps the layout at 1040 wide and centres it. A 900-wide window gives 900, and a
        // 1400-wide window gives 1040.
        SizeChanged += (_, e) => layout.Width = Math.Min(1040, e.NewSize.Width);
        // The words column is fixed at 300 and the card takes the rest.
        layout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(300) });
        layout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        layout.Children.Add(_words);

        Border card = new()
        {
            Child = _card,
            Background = Theme.Get("SXSurfaceBrush"),
            BorderBrush = Theme.Get("SXLineSoftBrush"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(20),
            Padding = new Thickness(0),
            VerticalAlignment = VerticalAlignment.Top,
        };
        Grid.SetColumn(card, 1);
        layout.Children.Add(card);

        // With horizontal scrolling off, the text wraps to the page width and only vertical
        // scrolling is possible.
        Children.Add(new ScrollViewer
        {
            Content = layout,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        });

        // Escape leaves the page. The accelerator's tooltip stays hidden.
        KeyboardAccelerator leave = new() { Key = VirtualKey.Escape };
        leave.Invoked += (_, e) =>
        {
            e.Handled = true;
            _close();
        };
        KeyboardAccelerators.Add(leave);
        KeyboardAcceleratorPlacementMode = KeyboardAcceleratorPlacementMode.Hidden;

        Loaded += (_, _) =>
        {
            // Every Changed event redraws through Read. Unloaded removes the handler, so a page
            // that has left the window stops following the watcher.
            _watcher.Changed += Read;

            // While this page is on screen the watcher checks more often.
            _watcher.Hurry(true);
            // The refresh is not awaited. Read runs at once on what the watcher already holds, and
            // any later Changed event redraws.
            _watcher.RefreshAsync();
            Read();
        };
        Unloaded += (_, _) =>
        {
            _watcher.Changed -= Read;
            // Undoes the Hurry(true) that Loaded set.
            _watcher.Hurry(false);
        };
    }

    // What Enter does: checks again, when the open row offers that.
    public Action? Default => _default;

    private void Read()
    {
        IReadOnlyDictionary<SetupLayer, SetupStatus> states =
            WindowsSetup.Read(_watcher.Status, _watcher.Asked, AppInfo.Installed);
        if (!_watcher.Asked)
        {
            // Until the watcher has asked, every row says Checking.
            states = WindowsSetup.Layers.ToDictionary(l => l, _ => SetupStatus.Checking);
        }
        IReadOnlyList<StepItem> rows = FixWords.Rows(states);
        SetupLayer? open = FixWords.Open(states, _opened);
        FixHeading heading = FixWords.Heading(states);
        // Every power on ends the switch-on step, once.
        if (heading.Cheering && _watcher.Asked && _on is { } on) { _on = null; on(); return; }

        // The key holds everything that is drawn, so an unchanged
        // reading draws nothing.
        string key = $"{heading.Heading}|{open}|"
            + string.Join("|", rows.Select(r => $"{r.Mark}{r.StateWord}"));
        if (key == _key)
        {
            return;
        }
        // A sentence saying exactly what the one before it said is not
        // news, and is not spoken.
        bool sameHeading = _key.StartsWith(heading.Heading + "|", StringComparison.Ordinal);
        // The old key has to be compared before it is replaced. If the old heading was "A" and the
        // new one is also "A", nothing is spoken, even when rows changed.
        _key = key;
        DrawWords(heading);
        DrawCard(rows, open, states);
        // The all-Checking state before the watcher has asked is never spoken.
        if (!sameHeading && _watcher.Asked)
        {
            Announce.Polite(this, heading.Heading);
        }
    }

    private void DrawWords(FixHeading heading)
    {
        StackPanel panel = new() { Spacing = 14 };
        // Decorative. The words under it say the same thing.
        EmberView face = new(130, StepPageView.Mood(heading.Ember)) { HorizontalAlignment = HorizontalAlignment.Left };
        // Cheering overrides whatever mood heading.Ember gave.
        if (heading.Cheering)
        {
            face.Mood = EmberMood.Happy;
        }
        AutomationProperties.SetAccessibilityView(face, AccessibilityView.Raw);
        panel.Children.Add(face);
        TextBlock h = Kit.Text(heading.Heading, "SXHeadline");
        h.TextWrapping = TextWrapping.Wrap;
        // Level 1 lets screen reader users jump to the heading.
        AutomationProperties.SetHeadingLevel(h, AutomationHeadingLevel.Level1);
        panel.Children.Add(h);
        TextBlock body = Kit.Text(heading.Line, "SXBody", "SXText2Brush");
        body.TextWrapping = TextWrapping.Wrap;
        panel.Children.Add(body);
        // Same close action as the Escape key.
        Button close = Pieces.Link(FixWords.Close, _close);
        close.HorizontalAlignment = HorizontalAlignment.Left;
        close.Margin = new Thickness(0, 14, 0, 0);
        panel.Children.Add(close);
        _words.Content = panel;
    }

    private void DrawCard(IReadOnlyList<StepItem> rows, SetupLayer? open, IReadOnlyDictionary<SetupLayer, SetupStatus> states)
    {
        // The card is rebuilt from scratch on every drawing.
        _card.Children.Clear();
        _default = null;
        for (int i = 0; i < rows.Count; i++)
        {
            // Dividers go only between rows, never above the first one.
            if (i > 0)
            {
                _card.Children.Add(new Border
                {
                    Height = 1,
                    Background = Theme.Get("SXLineSoftBrush"),
                });
            }
            StepItem row = rows[i];
            bool isOpen = row.Layer == open;
            // Only the open row needs its real status. Row uses that status only for the open
            // content, so closed rows just get Checking.
            Border rowCard = Row(row, isOpen, isOpen ? states.GetValueOrDefault(row.Layer) : SetupStatus.Checking);
            // Corners go top-left, top-right, bottom-right, bottom-left. The first row rounds its
            // top and the last row its bottom, and a single row rounds all four. 19 is the card's
            // 20 radius less its 1 border.
            rowCard.CornerRadius = new CornerRadius(i == 0 ? 19 : 0, i == 0 ? 19 : 0, i == rows.Count - 1 ? 19 : 0, i == rows.Count - 1 ? 19 : 0);
            _card.Children.Add(rowCard);
        }
    }

    private Border Row(StepItem row, bool open, SetupStatus status)
    {
        Grid head = new() { ColumnSpacing = 12 };
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        head.Children.Add(StepList.Disc(row.Number, row.Mark, 28));

        TextBlock title = Kit.Text(row.Title, "SXBody");
        title.FontSize = 16;
        title.FontWeight = FontWeights.Black;
        title.VerticalAlignment = VerticalAlignment.Center;
        title.TextWrapping = TextWrapping.Wrap;
        Grid.SetColumn(title, 1);
        head.Children.Add(title);

        // The sign of Tone picks the colour: above zero is leaf, below zero is coral, and zero is
        // a muted, bold word instead of black.
        int tone = FixWords.Tone(row.Mark);
        TextBlock say = Kit.Text(row.StateWord, "SXBody",
            tone > 0 ? "SXLeafInkBrush" : tone < 0 ? "SXCoralInkBrush" : "SXText3Brush");
        say.FontSize = 14;
        say.FontWeight = tone == 0 ? FontWeights.Bold : FontWeights.Black;
        say.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(say, 2);
        head.Children.Add(say);

        StackPanel inner = new() { Spacing = 12 };
        // The whole header is one button, so a click anywhere on the row opens it.
        Button button = new()
        {
            Content = head,
            Background = new SolidColorBrush(Colors.Transparent),
            BorderThickness = new Thickness(0),
            Padding = new Thickness(0),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            // An open row is already open, so its button takes no clicks.
            IsHitTestVisible = !open,
        };
        // Screen readers hear row.Spoken instead of the grid's separate disc, title and state
        // word.
        AutomationProperties.SetName(button, row.Spoken);
        button.Click += (_, _) =>
        {
            // The key includes the open layer, so opening another row always redraws.
            _opened = row.Layer;
            Read();
        };
        inner.Children.Add(button);
        if (open)
        {
            inner.Children.Add(OpenContent(row.Layer, status));
        }
        return new Border
        {
            Child = inner,
            Padding = new Thickness(20, open ? 16 : 14, 20, open ? 16 : 14),
            Background = open ? Theme.Get(row.Mark == StepMark.Denied ? "SXCoralTintBrush" : "SXBrandWashBrush") : null,
        };
    }

    private FrameworkElement OpenContent(SetupLayer layer, SetupStatus status)
    {
        StackPanel inner = new() { Spacing = 10, Margin = new Thickness(40, 0, 0, 0) };
        StepPage page = SetupWords.Page(layer, status, false);
        // A layer that is on shows FixWords.OnLine in place of the page body, and Checking then
        // overrides both.
        string line = status == SetupStatus.On ? FixWords.OnLine(layer) : page.Body;
        if (status == SetupStatus.Checking)
        {
            line = SetupWords.Checking.Body;
        }
        TextBlock body = Kit.Text(line, "SXBody", "SXText2Brush");
        body.TextWrapping = TextWrapping.Wrap;
        inner.Children.Add(body);
        // Rows that are On get no check button and no status note.
        if (status == SetupStatus.On)
        {
            return inner;
        }
        StackPanel actions = new() { Orientation = Orientation.Horizontal, Spacing = 14 };
        // A check button appears when the page's main action is Check, or when the status is Off
        // or Starting. The button and Enter both start an unawaited refresh.
        if ((page.Primary is not null && page.Primary.Press == StepPress.CheckAgain)
            || status is SetupStatus.Off or SetupStatus.Starting)
        {
            // Enter checks again too.
            Button check = Kit.Primary(SetupWords.CheckAgain, (_, _) => _watcher.RefreshAsync());
            actions.Children.Add(check);
            _default = () => _watcher.RefreshAsync();
        }
        // The page's status note, with moving dots while it is busy.
        if (page.Status is { } note)
        {
            StackPanel said = new() { Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Center };
            if (note.Busy)
            {
                said.Children.Add(Dots.Make());
            }
            TextBlock words = Kit.Text(note.Text, "SXCaption", "SXText2Brush");
            words.VerticalAlignment = VerticalAlignment.Center;
            said.Children.Add(words);
            actions.Children.Add(said);
        }
        // The actions row is added only when it holds something, so an empty row adds no spacing.
        if (actions.Children.Count > 0)
        {
            inner.Children.Add(actions);
        }
        return inner;
    }
}
