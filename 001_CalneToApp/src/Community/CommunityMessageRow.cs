/*
 * Builds one chat row as a grid. The constructor chooses a column order by message direction and
 * places the bubble from BuildBubble inside a "pair" grid. That bubble stacks a header, an
 * optional quote, media, text with the time inline, and reaction chips. When CommunityMenu.Opens
 * allows it, the constructor also adds the chevron and smiley buttons, which the pointer handlers
 * show by changing their opacity. Every action a row starts goes through the IHost passed in,
 * except opening a profile, which goes through CommunityPlace.OpenPerson. Face, Shape and Speech
 * are public static helpers; Speech supplies the single accessible name set on the bubble.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using CalneTo.App.Community;
using CalneTo.App.Shell;
using CalneTo.Core.Community;
using CalneTo.Core.Languages;

namespace CalneTo.App.Community;

/// <summary>
/// A community timeline row: one bubble, flush under the one above when it belongs
/// to the same run, with the sender's face to its left where the run ends.
/// The menu opens from the bubble by right-click or keyboard, and from the chevron.
///
/// The chevron and the quick-reaction button only show while the row is hovered, and
/// both are always laid out — opacity only — so hovering costs a repaint and never
/// moves anything.
/// </summary>
sealed class CommunityMessageRow : Grid
{
    /// <summary>
    /// The row's source line; the chevron and smiley click handlers read it later, and it is
    /// assigned before either button is created.
    /// </summary>
    public ChatLine Line { get; }
    /// <summary>
    /// Public so a caller can reach the bubble; SetMaxWidth writes only to this element.
    /// </summary>
    public Border Bubble { get; }

    /// <summary>
    /// Both buttons stay null when CommunityMenu.Opens returns false, which is why Chrome checks
    /// each before touching it.
    /// </summary>
    readonly Button _chevron;
    readonly Button _smiley;

    public CommunityMessageRow(ChatLine line, double maxWidth, IHost host)
    {
        Line = line;
        // The first message of a run gets 8 px above it and later ones 2 px, so a run sits tight
        // while separate runs stand apart.
        Margin = new Thickness(0, line.First ? 8 : 2, 0, 0);

        // When this is false the row gets no buttons, no hover handlers, no right-click or key
        // handler, and the bubble is not a tab stop.
        var chrome = CommunityMenu.Opens(line);

        // Built before the columns because both branches place the same bubble.
        Bubble = BuildBubble(line, maxWidth, host);

        ColumnSpacing = 8;

        if (line.Outgoing)
        {
            // The spacer keeps a bubble clear of the middle of the page.
            ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // Outgoing column order is star spacer, smiley, bubble, so the smiley sits on the
            // inner side of the bubble.
            ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // The bubble and its chevron share this one cell; the chevron is top-right aligned
            // with a margin, so it overlays the bubble's corner instead of taking space.
            var pair = new Grid { HorizontalAlignment = HorizontalAlignment.Right };
            pair.Children.Add(Bubble);
            Grid.SetColumn(pair, 2);
            Children.Add(pair);

            if (chrome) {
                _smiley = Smiley(host);
                Grid.SetColumn(_smiley, 1);
                Children.Add(_smiley);

                _chevron = Chevron(host, outgoing: true);
                pair.Children.Add(_chevron);
            }
        }
        else
        {
            // Incoming messages keep a 32 px avatar gutter to the left of the bubble.
            // The column is always there, so a run broken by a day divider or a pill
            // does not cross the bubble edges between one message and the next.
            ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(32) });
            // Incoming order mirrors the outgoing one: gutter, bubble, smiley, then the star
            // spacer.
            ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // Only the last message of a run shows the face; earlier rows leave the 32 px gutter
            // empty but still sized.
            if (line.Last)
            {
                // Size 32 matches the gutter width, and bottom alignment lines the face up with
                // the bottom of the last bubble.
                var face = CommunityMessageRow.Face(line.Name, line.Initials, line.Hue, line.Photo, line.Streak, 32, line.Admin);
                face.VerticalAlignment = VerticalAlignment.Bottom;
                // No column is set, so the possibly wrapped face lands in column 0, the gutter.
                Children.Add(Person(face, line));
            }

            var pair = new Grid { HorizontalAlignment = HorizontalAlignment.Left };
            pair.Children.Add(Bubble);
            Grid.SetColumn(pair, 1);
            Children.Add(pair);

            if (chrome) {
                _smiley = Smiley(host);
                Grid.SetColumn(_smiley, 2);
                Children.Add(_smiley);

                _chevron = Chevron(host, outgoing: false);
                pair.Children.Add(_chevron);
            }
        }

        // A transparent background is what makes the whole row a hit target: a row with
        // no background only receives events on its opaque pixels.
        Background = Theme.Clear;

        if (chrome)
        {
            PointerEntered += (_, _) => Chrome(true);
            PointerExited  += (_, _) => Chrome(false);

            // Handled keeps the right-click from reaching outer handlers; the menu opens at the
            // pointer's position inside the bubble.
            Bubble.RightTapped += (_, e) => {
                e.Handled = true;
                host.OpenMenu(line, Bubble, e.GetPosition(Bubble), reactionsOnly: false);
            };

            // The bubble is focusable only when it has a menu, so the keyboard path below can
            // reach it.
            Bubble.IsTabStop = true;
            Bubble.UseSystemFocusVisuals = true;
            Bubble.KeyDown += (_, e) => {
                // The Application key or Shift+F10 opens the same menu; with no pointer, it
                // anchors 12 px in from the top-right corner, so a 300 px wide bubble opens at
                // (288, 12).
                if (e.Key == global::Windows.System.VirtualKey.Application
                    || (e.Key == global::Windows.System.VirtualKey.F10 && Shift()))
                {
                    e.Handled = true;
                    host.OpenMenu(line, Bubble, new global::Windows.Foundation.Point(Bubble.ActualWidth - 12, 12), false);
                }
            };
        }

        // Set for every row, whether or not it has a menu.
        AutomationProperties.SetName(Bubble, Speech(line));
    }

    /// <summary>
    /// KeyDown reports only the key pressed, so the Shift state is read separately at the moment of
    /// the event.
    /// </summary>
    static bool Shift() =>
        global::Microsoft.UI.Input.InputKeyboardSource.GetKeyStateForCurrentThread(global::Windows.System.VirtualKey.Shift)
            .HasFlag(global::Windows.UI.Core.CoreVirtualKeyStates.Down);

    /// <summary>
    /// The media width handed to ChatMedia.Block at construction is not recomputed here.
    /// </summary>
    public void SetMaxWidth(double width) => Bubble.MaxWidth = width;

    /// <summary>
    /// Called with true on pointer enter and false on exit; only opacity changes, so layout never
    /// shifts.
    /// </summary>
    void Chrome(bool on)
    {
        if (_chevron is not null) _chevron.Opacity = on ? 1 : 0;
        if (_smiley is not null) _smiley.Opacity = on ? 1 : 0;
    }

    /// <summary>
    /// Outgoing chevrons use on-bubble colours with a translucent white fill to stand out on the
    /// own-bubble colour; incoming ones use the surface brush.
    /// </summary>
    Button Chevron(IHost host, bool outgoing)
    {
        var button = new Button
        {
            Content             = new FontIcon { Glyph = "\uE70D", FontSize = 10,
                                                 Foreground = outgoing ? ChatColor.OnOwn : Theme.Get("SXText3Brush") },
            Width               = 22,
            Height              = 22,
            Padding             = new Thickness(0),
            CornerRadius        = new CornerRadius(11),
            Background          = outgoing ? ChatColor.Rgb(0xFFFFFF, 0.18) : Theme.Get("SXSurfaceBrush"),
            BorderThickness     = new Thickness(0),
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment   = VerticalAlignment.Top,
            Margin              = new Thickness(0, 5, 5, 0),
            Opacity             = 0,
        };

        // The accessible name and the tooltip share one localized string.
        AutomationProperties.SetName(button, Lang.T("Message options"));
        ToolTipService.SetToolTip(button, Lang.T("Message options"));

        // Opens the full menu anchored at the bottom centre of the button, which is (11, 22) for
        // its 22 px size.
        button.Click += (_, _) => host.OpenMenu(Line, button, new global::Windows.Foundation.Point(button.ActualWidth / 2, button.ActualHeight), reactionsOnly: false);

        return button;
    }

    /// <summary>
    /// The second row action: the menu with reactions only.
    ///
    /// A sibling of the bubble rather than a child of it, so it is never in the bubble's
    /// right-click or keyboard scope.
    /// </summary>
    Button Smiley(IHost host)
    {
        var button = new Button
        {
            Content             = new FontIcon { Glyph = "\uE76E", FontSize = 14, Foreground = Theme.Get("SXText2Brush") },
            Width               = 28,
            Height              = 28,
            Padding             = new Thickness(0),
            CornerRadius        = new CornerRadius(14),
            Background          = Theme.Get("SXSurfaceBrush"),
            BorderBrush         = Theme.Get("SXLineBrush"),
            BorderThickness     = new Thickness(1),
            VerticalAlignment   = VerticalAlignment.Center,
            Opacity             = 0,
        };

        AutomationProperties.SetName(button, Lang.T("React"));
        ToolTipService.SetToolTip(button, Lang.T("React"));

        // Passes reactionsOnly as true, anchored at the top centre of the 28 px button, so at (14,
        // 0).
        button.Click += (_, _) => host.OpenMenu(Line, button, new global::Windows.Foundation.Point(button.ActualWidth / 2, 0), true);

        return button;
    }

    /// <summary>
    /// Makes a row's face a way to that person's page, and only theirs.
    ///
    /// The face stays where it is and keeps its own look; the hit target is a
    /// transparent button around it.
    ///
    /// Returned unchanged where there is nowhere to go with it.
    /// </summary>
    static FrameworkElement Person(FrameworkElement content, ChatLine line)
    {
        // The content comes back plain when no profile opener is registered, the user id is empty,
        // the sender is an admin, or the message is the user's own.
        if (CommunityPlace.OpenPerson is null || line.UserId.Length == 0 || line.Admin || line.Outgoing)
        {
            return content;
        }

        // Zero padding and zero minimum sizes let the button shrink to its content; copying
        // VerticalAlignment keeps a bottom-aligned face at the bottom once wrapped.
        var button = new Button
        {
            Content             = content,
            Padding             = new Thickness(0),
            MinWidth            = 0,
            MinHeight           = 0,
            BorderThickness     = new Thickness(0),
            Background          = Theme.Clear,
            VerticalAlignment   = content.VerticalAlignment,
        };

        AutomationProperties.SetName(button, line.Name + ": " + Lang.T("View profile"));

        // The id and name are copied so the handler captures strings rather than the line;
        // OpenPerson is read again at click time, so a click does nothing if it has since become
        // null.
        var id = line.UserId;
        var name = line.Name;
        button.Click += (_, _) => CommunityPlace.OpenPerson?.Invoke(id, name);

        return button;
    }

    /// <summary>Rounded on every corner except the two that touch the speaker: that is what
    /// makes a run read as one thing instead of a stack of bubbles.</summary>
    public static CornerRadius Shape(bool outgoing, bool first, bool last)
    {
        // CornerRadius runs top-left, top-right, bottom-right, bottom-left. An incoming message
        // that is both first and last gets (18, 18, 18, 6), an incoming middle one gets (8, 18,
        // 18, 8), and an outgoing last but not first one gets (18, 8, 6, 18).
        if (!outgoing)
        {
            return new CornerRadius(first ? 18 : 8, 18, 18, last ? 6 : 8);
        }

        return new CornerRadius(18, first ? 18 : 8, last ? 6 : 8, 18);
    }

    static Border BuildBubble(ChatLine line, double maxWidth, IHost host)
    {
        var own = line.Outgoing;
        var panel = new StackPanel();

        // Only the first incoming message of a run carries a header: a localized badge for an
        // admin, otherwise the sender's name in their hue, linked to their profile where Person
        // allows.
        if (!own && line.First && line.Admin)
        {
            panel.Children.Add(new Border
            {
                Background          = Theme.Get("SXSunTintBrush"),
                CornerRadius        = new CornerRadius(6),
                Padding             = new Thickness(8, 1, 8, 1),
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin              = new Thickness(0, 0, 0, 4),
                Child               = ChatType.Text(Lang.T("Admin"), 13, Theme.Get("SXSunInkBrush"), bold: true),
            });
        }
        else if (!own && line.First)
        {
            var who = Person(
                ChatType.Text(line.Name, 13, ChatColor.Sender(line.Hue), bold: true),
                line);

            // The right margin leaves room for the chevron that overlays the bubble's top-right
            // corner.
            who.Margin = new Thickness(0, 0, 28, 4);
            who.HorizontalAlignment = HorizontalAlignment.Left;
            panel.Children.Add(who);
        }

        if (line.HasReply)
        {
            panel.Children.Add(Quote(line, own, host));
        }

        if (line.Media.Count > 0)
        {
            // Media width is capped at 560, less 24 for the bubble's 12 px side padding: a
            // maxWidth of 400 gives 376, and one of 800 gives 536.
            panel.Children.Add(ChatMedia.Block(line, Math.Min(maxWidth, 560) - 24, host));
        }

        // A normal message with any non-image media gets a right-aligned standalone time when it
        // has no text or its text is marked fallback. Every other case, deleted and hidden content
        // included, gets the text block with the time inline.
        if (line.Content == ChatContent.Text && line.Media.Any(m => m.Kind != CommunityMediaKind.Image)
            && (line.TextFallback || line.Text.Length == 0))
        {
            panel.Children.Add(Time(line, own, alone: true));
        }
        else
        {
            panel.Children.Add(Words(line, own));
        }

        if (line.Reactions.Count > 0)
        {
            panel.Children.Add(Chips(line, own, host));
        }

        // The own colour wins first, then the admin colour, then the plain surface brush.
        return new Border
        {
            Background          = own ? ChatColor.OwnBubble : line.Admin ? ChatColor.AdminBubble : Theme.Get("SXSurfaceBrush"),
            CornerRadius        = Shape(own, line.First, line.Last),
            Padding             = new Thickness(12, 8, 12, 8),
            MaxWidth            = maxWidth,
            HorizontalAlignment = own ? HorizontalAlignment.Right : HorizontalAlignment.Left,
            Child               = panel,
        };
    }

    static Border Quote(ChatLine line, bool own, IHost host)
    {
        var text = new StackPanel { Padding = new Thickness(8, 4, 10, 5) };
        // A missing reply name shows as "?" and a null preview as empty text.
        text.Children.Add(ChatType.Text(string.IsNullOrEmpty(line.ReplyName) ? "?" : line.ReplyName, 12,
                          own ? ChatColor.OnOwn : ChatColor.Sender(line.ReplyHue), bold: true));
        text.Children.Add(ChatType.Text(line.ReplyPreview ?? "", 12, own ? ChatColor.OnOwnMuted : Theme.Get("SXText2Brush")));

        // A 3 px coloured stripe on the left, with the name and preview to its right.
        var rule = new Grid();
        rule.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(3) });
        rule.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        rule.Children.Add(new Border { Background = own ? ChatColor.OnOwnMuted : ChatColor.Sender(line.ReplyHue) });
        Grid.SetColumn(text, 1);
        rule.Children.Add(text);

        var border = new Border
        {
            Background   = own ? ChatColor.OwnQuote : Theme.Get("SXLineSoftBrush"),
            CornerRadius = new CornerRadius(6),
            Margin       = new Thickness(0, 0, 0, 8),
            Child        = rule,
        };

        // Only a quote with a parent id is tappable and gets an accessible name; Handled stops the
        // tap from reaching outer handlers before the host jumps to the parent.
        if (line.ParentId is { } parent)
        {
            border.Tapped += (_, e) => { e.Handled = true; host.GoTo(parent); };
            AutomationProperties.SetName(border, Lang.F("Replying to {0}", line.ReplyName));
        }

        return border;
    }

    /// <summary>
    /// An edited message shows the edited word, two spaces, then the time; a pending one shows the
    /// localized "Sending" and an ellipsis in place of the time.
    /// </summary>
    static Run TimeRun(ChatLine line, bool own) => new()
    {
        Text       = (line.Edited ? CommunityWords.Edited + "  " : "") + (line.Pending ? Lang.T("Sending") + "…" : line.Time),
        FontSize   = 11,
        Foreground = own ? ChatColor.OnOwnMuted : Theme.Get("SXText3Brush"),
    };

    static TextBlock Words(ChatLine line, bool own)
    {
        var text = new TextBlock
        {
            FontFamily     = ChatType.Body,
            FontWeight     = FontWeights.Bold,
            FontSize       = 16,
            LineHeight     = 22,
            TextWrapping   = TextWrapping.Wrap,
            IsTextSelectionEnabled = false,
            Foreground     = own ? ChatColor.OnOwn : Theme.Get("SXTextBrush"),
        };

        if (line.Content == ChatContent.Text)
        {
            text.Inlines.Add(new Run { Text = line.Text });
        }
        else
        {
            // Any content other than Text and Deleted shows the hidden word, in italic and
            // muted.
            text.Inlines.Add(new Run
            {
                Text      = line.Content == ChatContent.Deleted ? CommunityWords.Deleted : CommunityWords.Hidden,
                FontStyle = Windows.UI.Text.FontStyle.Italic,
                Foreground = own ? ChatColor.OnOwnMuted : Theme.Get("SXText2Brush"),
            });
        }

        // The time is part of the text, not a separate line.
        text.Inlines.Add(new Run { Text = "  " });
        // Following two spaces, the time run flows as part of the text and wraps with it.
        text.Inlines.Add(TimeRun(line, own));

        return text;
    }

    /// <summary>
    /// The alone flag picks right alignment, which is how the media-only case places its time.
    /// </summary>
    static TextBlock Time(ChatLine line, bool own, bool alone) => new()
    {
        HorizontalAlignment = alone ? HorizontalAlignment.Right : HorizontalAlignment.Left,
        Margin              = new Thickness(0, 4, 0, 0),
        Inlines             = { TimeRun(line, own) },
    };

    static StackPanel Chips(ChatLine line, bool own, IHost host)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4,
                                   Margin = new Thickness(0, 4, 0, 0) };

        // A chip can only change a sent message that is still showing.
        var mutable = !line.Pending && line.Content == ChatContent.Text;

        // One button per reaction; when mutable is false the chips still show their counts but
        // cannot be clicked.
        foreach (var chip in line.Reactions)
        {
            var label = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
            label.Children.Add(new TextBlock
            {
                Text       = chip.Emoji,
                FontSize   = 14,
                FontFamily = new FontFamily("Segoe UI Emoji"),
            });
            // The count is formatted with the invariant culture, so digits do not change with the
            // user's locale.
            label.Children.Add(ChatType.Text(chip.Count.ToString(System.Globalization.CultureInfo.InvariantCulture), 12,
                              own ? ChatColor.OnOwn : chip.Mine ? Theme.Get("SXBrandInkBrush") : Theme.Get("SXText2Brush"),
                              bold: true));

            // A chip the user reacted with gets a 1 px border and a brand tint; on own bubbles
            // every chip uses the own-chip fill.
            var button = new Button
            {
                Content         = label,
                Padding         = new Thickness(8, 2, 8, 3),
                MinHeight       = 0,
                MinWidth        = 0,
                CornerRadius    = new CornerRadius(12),
                Background      = own ? ChatColor.OwnChip : chip.Mine ? Theme.Get("SXBrandTintBrush") : Theme.Get("SXLineSoftBrush"),
                BorderBrush     = chip.Mine ? own ? ChatColor.OnOwnMuted : Theme.Get("SXBrandInkBrush") : Theme.Clear,
                BorderThickness = new Thickness(chip.Mine ? 1 : 0),
                IsEnabled       = mutable,
            };

            // A chip with count 3 that is the user's own is named as the emoji, then "3", then a
            // comma and the localized "yours".
            AutomationProperties.SetName(button,
                $"{chip.Emoji} {chip.Count}{(chip.Mine ? ", " + Lang.T("yours") : "")}");

            // The emoji is copied so the click handler captures a string rather than the loop
            // variable.
            var emoji = chip.Emoji;
            button.Click += (_, _) => host.React(emoji, line);
            button.RightTapped += (_, e) =>
            {
                // The chip's own list, not the bubble's menu.
                e.Handled = true;
                host.ShowReactions(line);
            };

            row.Children.Add(button);
        }

        return row;
    }

    /// <summary>
    /// A face for a person: their initial on their colour, or their photo drawn over it
    /// when one could be fetched and decoded.
    ///
    /// The initials sit underneath the image: an avatar that fails to load shows the
    /// initial rather than an empty circle.
    /// </summary>
    public static FrameworkElement Face(string name, string initials, int? hue, string? photo, bool streak, double size, bool admin = false)
    {
        // Layers are stacked in order: a coloured circle with initials or an admin icon, an
        // optional photo ellipse, then an optional streak ring on top.
        var grid = new Grid { Width = size, Height = size };

        // Admins get the sun brush and an icon, a null hue gets the sunk brush, and any other hue
        // its sender colour. Initials scale with size, so a 32 px face uses about 12.2 pt.
        var background = new Border
        {
            Width         = size,
            Height        = size,
            CornerRadius  = new CornerRadius(size / 2),
            Background    = admin ? Theme.Get("SXSunBrush") : hue is null ? Theme.Get("SXSunkBrush")
                           : ChatColor.Sender(hue),
            Child         = admin ? (FrameworkElement?)new FontIcon { Glyph = "\uE706", FontSize = size * 0.5, Foreground = ChatColor.Rgb(0x1B1433, 1) }
                          : new TextBlock { Text = initials, FontSize = size * 0.38, FontFamily = ChatType.Bold, FontWeight = FontWeights.ExtraBold,
                                            Foreground = ChatColor.OnSender, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center },
        };

        grid.Children.Add(background);

        // The photo is drawn only for an absolute URI with an https or ms-appx scheme; anything
        // else, relative or malformed, leaves just the initials.
        if (!admin &&
            photo is not null &&
            Uri.TryCreate(photo, UriKind.Absolute, out var uri) &&
            (uri.Scheme is "https" or "ms-appx"))
        {
            // The bitmap decodes at twice the face size, so a 32 px face decodes 64 pixels wide.
            grid.Children.Add(new Microsoft.UI.Xaml.Shapes.Ellipse
            {
                Width = size,
                Height = size,
                Fill = new ImageBrush
                {
                    ImageSource = new Microsoft.UI.Xaml.Media.Imaging.BitmapImage(uri)
                    {
                        DecodePixelWidth = (int)(size * 2),
                    },
                    Stretch = Stretch.UniformToFill,
                },
            });
        }

        // Added last so the ring sits over the photo; admins never get one.
        if (streak && !admin)
        {
            grid.Children.Add(new Microsoft.UI.Xaml.Shapes.Ellipse
            {
                Width           = size,
                Height          = size,
                Stroke          = ChatColor.StreakRing,
                StrokeThickness = 2,
            });
        }

        // The face is not a control: the row already names the person.
        AutomationProperties.SetAccessibilityView(grid, global::Microsoft.UI.Xaml.Automation.Peers.AccessibilityView.Raw);
        return grid;
    }

    /// <summary>Everything a blind reader needs about a row, in one string: not just what was
    /// said but what it was attached to.</summary>
    public static string Speech(ChatLine line)
    {
        // Parts are joined with ". ", so an incoming edited reply reads as the name and time, then
        // the reply target, the text, and the edited word.
        var parts = new List<string>();

        var who = line.Outgoing ? Lang.T("You") : line.Admin ? Lang.T("CalneTo team") : line.Name;
        // With an empty time, only the sender is spoken.
        parts.Add(line.Time.Length == 0 ? who : who + ", " + line.Time);

        // Content values other than these three add nothing to the speech.
        switch (line.Content)
        {
            case ChatContent.Text:
                if (line.HasReply)
                    parts.Add(Lang.F("Replying to {0}", line.ReplyName));
                if (line.Media.Count > 0)
                    parts.Add(ChatMedia.Summary(line.Media));
                // Text marked fallback is left out of the speech.
                if (!line.TextFallback && line.Text.Length > 0)
                    parts.Add(line.Text);
                break;
            case ChatContent.Deleted:
                parts.Add(CommunityWords.Deleted);
                break;
            case ChatContent.Hidden:
                parts.Add(CommunityWords.Hidden);
                break;
        }

        if (line.Edited) parts.Add(CommunityWords.Edited);
        if (line.Pending) parts.Add(Lang.T("Sending"));
        // Each reaction is spoken as its emoji and count, with the pairs joined by commas.
        if (line.Reactions.Count > 0)
            parts.Add(Lang.F("Reactions: {0}", string.Join(", ", line.Reactions.Select(r => $"{r.Emoji} {r.Count}"))));

        return string.Join(". ", parts);
    }

    /// <summary>
    /// What a row hands its host, so this file never knows what a popup is.
    /// </summary>
    public interface IHost
    {
        /// <summary>
        /// The point is in the anchor's coordinates; reactionsOnly is true only when the smiley
        /// opens the menu.
        /// </summary>
        void OpenMenu(ChatLine line, FrameworkElement anchor, global::Windows.Foundation.Point at, bool reactionsOnly);
        void React(string emoji, ChatLine line);
        void GoTo(string messageId);
        /// <summary>
        /// Not called in this class itself; the host is passed on to ChatMedia.Block.
        /// </summary>
        void OpenMedia(ChatLine line, int index);
        /// <summary>
        /// Reached from a right-click on a reaction chip.
        /// </summary>
        void ShowReactions(ChatLine line);
    }
}
