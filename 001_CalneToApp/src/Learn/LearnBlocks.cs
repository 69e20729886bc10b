/*
 * Turns parsed lesson blocks into WinUI elements for one column. Draw walks the block list and
 * yields one element per block, choosing a text style for each heading, paragraph, list item,
 * quote and callout. Text builds the RichTextBlock that every text-bearing block shares, using the
 * font, size, line spacing and brush that Of returns for the style. Paragraphs, list items and
 * quotes are passed through Linkable, which turns a block into a clickable card when its only link
 * is its target. Calls to action become buttons only when their key is in the caller's set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Windows.System;
using CalneTo.App.Shop;
using CalneTo.Core.Learn;
using static CalneTo.App.Shop.ShopKit;

namespace CalneTo.App.Learn;

/// <summary>
/// Block rendering. One function draws the whole course.
/// </summary>
internal static class LearnBlocks
{
    /// <summary>One rung on the ladder.</summary>
    /// <remarks>
    /// - <see cref="Heading"/>: a section heading (levels one and two). Display face.
    /// - <see cref="Subheading"/>: a deeper heading. The Text Black face.
    /// - <see cref="Lead"/>: the first paragraph of a lesson.
    /// - <see cref="Body"/>: everything else.
    /// - <see cref="Quote"/>: the words of a quote.
    /// - <see cref="Callout"/>: the words of a callout.
    /// </remarks>
    public enum Style { Heading, Subheading, Lead, Body, Quote, Callout }

    /// <summary>
    /// The look of one style: the regular and bold font resource keys, the font size, the line
    /// height as a multiple of that size, the brush resource key, and the regular and bold weights.
    /// </summary>
    private sealed record Spec(
        string Face,
        string BoldFace,
        double Size,
        double Line,
        string Ink,
        Windows.UI.Text.FontWeight Weight,
        Windows.UI.Text.FontWeight BoldWeight);

    /// <summary>
    /// Callout has no arm of its own, so it takes the default arm: the display face at 21 with 1.4
    /// line spacing.
    /// </summary>
    private static Spec Of(Style style) => style switch
    {
        Style.Heading
            => new("SXDisplayFont", "SXDisplayBoldFont",
                21, 1.2, "SXTextBrush", FontWeights.SemiBold, FontWeights.Bold),
        Style.Subheading
            => new("SXTextBlackFont", "SXTextBlackFont",
                17, 1.3, "SXTextBrush", FontWeights.Black, FontWeights.Black),
        Style.Lead
            => new("SXTextFont", "SXTextBlackFont",
                17, 1.5, "SXTextBrush", FontWeights.Bold, FontWeights.Black),
        Style.Body
            => new("SXTextFont", "SXTextBlackFont",
                16, 1.55, "SXText2Brush", FontWeights.Bold, FontWeights.Black),
        Style.Quote
            => new("SXTextFont", "SXTextBlackFont",
                15, 1.5, "SXTextBrush", FontWeights.Bold, FontWeights.Black),
        _
            => new("SXDisplayFont", "SXDisplayBoldFont",
                21, 1.4, "SXTextBrush", FontWeights.SemiBold, FontWeights.Bold),
    };

    /// <summary>
    /// Font keys are looked up in the application's resources, so every key named in Of must be
    /// defined there.
    /// </summary>
    private static FontFamily Font(string key) => (FontFamily)Application.Current.Resources[key];

    /// <summary>A run of spans at a rung of the ladder.</summary>
    public static RichTextBlock Text(IEnumerable<LearnMarkdown.Span> spans, Style style)
    {
        var spec = Of(style);
        var paragraph = new Paragraph();
        foreach (var span in spans)
        {
            // Each span becomes one Run. A bold span swaps both the face and the weight, so bold
            // text in Body uses the Text Black face at Black weight.
            var run = new Run
            {
                Text = span.Text,
                FontFamily = Font(span.Bold ? spec.BoldFace : spec.Face),
                FontWeight = span.Bold ? spec.BoldWeight : spec.Weight,
                FontStyle = Windows.UI.Text.FontStyle.Normal,
            };

            // A linked span is only underlined and tinted here and is not clickable by itself.
            // Clicks come from Linkable, which wraps the whole block when it holds a sole link.
            if (span.Url is not null)
            {
                run.Foreground = LearnKit.B("SXBrandInkBrush");
                var link = new Underline();
                link.Inlines.Add(run);
                paragraph.Inlines.Add(link);
            }
            else
            {
                paragraph.Inlines.Add(run);
            }
        }

        var block = new RichTextBlock
        {
            FontFamily = Font(spec.Face),
            FontWeight = spec.Weight,
            FontSize = spec.Size,
            LineHeight = spec.Size * spec.Line,
            LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
            Foreground = LearnKit.B(spec.Ink),
            TextWrapping = TextWrapping.Wrap,
            IsTextSelectionEnabled = false,
        };
        block.Blocks.Add(paragraph);
        // Both heading styles report heading level 3 to assistive technology, whatever level the
        // source heading had.
        if (style is Style.Heading or Style.Subheading)
            AutomationProperties.SetHeadingLevel(block, AutomationHeadingLevel.Level3);
        return block;
    }

    /// <summary>Plain text at a rung of the ladder.</summary>
    public static RichTextBlock Text(string text, Style style) =>
        Text(new[] { new LearnMarkdown.Span(text, false, false, null) }, style);

    /// <summary>
    /// Draws blocks into a column. The first paragraph of the lesson is the lead.
    /// </summary>
    /// <param name="ctas">The calls to action the caller wired; any other is dropped.</param>
    public static IEnumerable<FrameworkElement> Draw(
        IReadOnlyList<LearnMarkdown.Block> blocks, IReadOnlySet<string> ctas,
        Action<Uri> onLink, Action<string> onCta)
    {
        // A lesson's lead is its first paragraph.
        int lead = -1;
        // lead stays -1 when the lesson has no paragraph, so then no block gets the Lead style.
        // Only the first paragraph block counts, even if headings or lists come before it.
        for (int i = 0; i < blocks.Count; i++)
            if (blocks[i] is LearnMarkdown.Paragraph) { lead = i; break; }

        // Draw is an iterator, so elements are built only as the caller enumerates, and
        // enumerating twice builds them twice. A block with no matching case yields nothing.
        for (int i = 0; i < blocks.Count; i++)
            switch (blocks[i])
            {
                case LearnMarkdown.Heading heading:
                    // Levels one and two get the Heading style, and anything deeper gets the
                    // Subheading style.
                    var title = Text(heading.Spans, heading.Level <= 2 ? Style.Heading : Style.Subheading);
                    title.Margin = new(0, 6, 0, 0);
                    yield return title;
                    break;

                case LearnMarkdown.Paragraph p:
                    yield return Linkable(p.Spans,
                        Text(p.Spans, i == lead ? Style.Lead : Style.Body), onLink);
                    break;

                case LearnMarkdown.Bullets bullets:
                    var list = new StackPanel { Spacing = 8 };
                    // Ordered lists number from 1 by passing item + 1. Unordered lists pass null,
                    // which draws a dot instead.
                    for (int item = 0; item < bullets.Items.Count; item++)
                        list.Children.Add(Linkable(bullets.Items[item],
                            ListItem(bullets.Ordered ? item + 1 : null, bullets.Items[item]), onLink));

                    yield return list;
                    break;

                case LearnMarkdown.Quote quote:
                    yield return Linkable(quote.Spans, Quote(Text(quote.Spans, Style.Quote)), onLink);
                    break;

                // Callouts go straight to Callout without passing through Linkable, so a link
                // inside one stays underlined text.
                case LearnMarkdown.Callout callout:
                    yield return Callout(Text(callout.Spans, Style.Callout));
                    break;

                // A unit's exit onto another unit. Unknown keys are dropped here so a
                // lesson can never put a dead button on the page.
                case LearnMarkdown.Cta { Key: var key } cta when ctas.Contains(key):
                    yield return LearnKit.Sx(cta.Label,
                        Look.Secondary, () => onCta(key), false, true, null, true, true);
                    break;

                case LearnMarkdown.Divider:
                    yield return Divider();
                    break;
            }
    }

    /// <summary><c>•</c> or <c>1.</c> - and the space to its right for the text.</summary>
    private static FrameworkElement ListItem(int? number, IEnumerable<LearnMarkdown.Span> spans)
    {
        // The first column is sized to the marker and the second takes the rest of the width, so
        // wrapped lines stay under the first line of text rather than under the marker.
        var row = new Grid { ColumnSpacing = 10 };
        row.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });

        // The number takes the body text's line height so it sits on the first line.
        if (number is { } n)
        {
            var marker = LearnKit.Nunito($"{n}.", 16, FontWeights.Black, "SXBrandInkBrush", false, 16 * 1.55);
            // Each item is its own grid, so without a minimum width the text would start wherever
            // each number happens to end.
            marker.MinWidth = 22;
            row.Children.Add(marker);
        }
        else
            row.Children.Add(new Ellipse { Width = 7, Height = 7, Fill = LearnKit.Rule, VerticalAlignment = VerticalAlignment.Top, Margin = new(0, 9, 0, 0) });

        var text = Text(spans, Style.Body);
        Grid.SetColumn(text, 1);
        row.Children.Add(text);

        return row;
    }

    /// <summary>
    /// A quote: a brand wash rounded on its right, with a rule down its left edge.
    /// </summary>
    private static FrameworkElement Quote(FrameworkElement words)
    {
        // Both borders share the single cell: the wash fills it and the 4-wide rule is drawn over
        // its left edge, because children added later draw on top.
        var panel = new Grid
        {
            Children =
            {
                new Border
                {
                    // CornerRadius runs top-left, top-right, bottom-right, bottom-left, so only
                    // the right corners are rounded and the rule's edge stays square.
                    Background = LearnKit.B("SXBrandWashBrush"),
                    CornerRadius = new(0, 16, 16, 0),
                },
                new Border
                {
                    Width = 4,
                    Background = LearnKit.Rule,
                    HorizontalAlignment = HorizontalAlignment.Left,
                },
            },
        };

        // The words are added last so they draw above both borders, and the left margin of 18
        // clears the 4-wide rule.
        words.Margin = new(18, 12, 14, 12);
        panel.Children.Add(words);

        return panel;
    }

    /// <summary>
    /// A callout: a large quotation mark in its own column beside the words.
    /// </summary>
    public static FrameworkElement Callout(FrameworkElement words)
    {
        var panel = new Grid
        {
            ColumnSpacing = 14,
            Padding = new(0, 8, 0, 8),
        };
        panel.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        panel.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });

        // A line height equal to the font size, with BlockLineHeight, keeps the 44-size mark from
        // making its row taller than one 44 line.
        var mark = new TextBlock
        {
            Text = "“",
            FontFamily = Font("SXDisplayBoldFont"),
            FontWeight = FontWeights.Bold,
            FontSize = 44,
            LineHeight = 44,
            LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
            Foreground = LearnKit.B("SXBrandBrush"),
            Margin = new(0, 0, 0, 0),
        };
        // The mark is decorative, so the raw view keeps screen readers from announcing it and only
        // the words are read.
        AutomationProperties.SetAccessibilityView(mark, AccessibilityView.Raw);
        panel.Children.Add(mark);

        Grid.SetColumn(words, 1);
        panel.Children.Add(words);

        return panel;
    }

    private static FrameworkElement Divider() => new Border
    {
        Height = 2,
        CornerRadius = new(1),
        Background = LearnKit.B("SXLineSoftBrush"),
        Margin = new(0, 6, 0, 6),
    };

    /// <summary>Wraps a block in a button when its only link is what it points to.</summary>
    private static FrameworkElement Linkable(
        IEnumerable<LearnMarkdown.Span> spans, FrameworkElement content, Action<Uri> onLink)
    {
        // When SoleLink yields no URL, the block is returned unchanged and its underlined spans
        // stay unclickable.
        if (LearnLogic.SoleLink(spans) is not { } url) return content;

        var card = LearnKit.Plain(content, () => onLink(url), null);
        // The accessible name is the block's whole text, and the help text is the URL's host, so a
        // screen reader announces where the card leads.
        AutomationProperties.SetName(card, string.Concat(spans.Select(s => s.Text)));
        AutomationProperties.SetHelpText(card, url.Host);
        return card;
    }
}
