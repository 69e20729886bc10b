/*
 * Builds the small WinUI pieces that the challenge sheets are assembled from, styling everything
 * through theme brush keys resolved by ChallengesKit, Kit and ShopKit. The class is static and
 * holds no state, so each call returns a new element tree. FootLine creates an empty announced row
 * that SetFoot later fills and refills. FormRow hands back its value block for the caller to fill.
 * Copy and PasteAsync wrap the system clipboard so that its COM and access failures come back as
 * false or null instead of exceptions.
 */
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using CalneTo.App.Learn;
using CalneTo.App.Shell;
using CalneTo.App.Shop;
using Windows.ApplicationModel.DataTransfer;
using WinRT;
using WinRT.Interop;

namespace CalneTo.App.Challenges;

/// <summary>
/// The shared pieces of the challenge sheets — the six code boxes, the quiet field, the bordered well and the
/// one-line feedback. It builds on ChallengesKit.
/// </summary>
internal static class SheetPieces
{
    /// <summary>
    /// Icon-font glyph strings that callers pass to FormRow, Stepper and SetFoot.
    /// </summary>
    public const string MinusGlyph = "\uE738", TicketGlyph = "\uE8EC", PasteGlyph = "\uE77F",
        PencilGlyph = "\uE70F", WarningGlyph = "\uE7BA", LinkGlyph = "\uE71B";

#pragma warning disable CA1416
    /// <summary>
    /// Always draws exactly six boxes: characters past the sixth are dropped, and missing ones
    /// leave a box empty. For example, code "AB" with caret 2 fills boxes 0 and 1 and gives box 2 a
    /// 2px brand border. A caret that is null or outside 0–5 highlights nothing. With the default
    /// box of 44, each box is 52.8 tall and the glyph size is 22.
    /// </summary>
    public static FrameworkElement CodeBoxes(string code, bool problem = false, int? caret = null, double box = 44)
    {
        StackPanel row = new() { Orientation = Orientation.Horizontal, Spacing = 6, HorizontalAlignment = HorizontalAlignment.Center };
        for (int i = 0; i < ChallengeCodesView.Length; i++)
        {
            // The short dash goes in before the fourth box, so the row reads as three boxes, a
            // dash, then three boxes.
            if (i == 3) row.Children.Add(new Border { Width = 10, Height = 3, CornerRadius = new CornerRadius(1.5), Background = ChallengesKit.B("SXText3Brush"), VerticalAlignment = VerticalAlignment.Center });
            string s = i < code.Length ? code[i].ToString() : "";
            bool active = caret == i;
            TextBlock glyph = Kit.Fredoka(s, box * 0.5, problem ? "SXCoralInkBrush" : "SXTextBrush");
            glyph.HorizontalAlignment = HorizontalAlignment.Center; glyph.VerticalAlignment = VerticalAlignment.Center;
            row.Children.Add(new Border
            {
                Width = box, Height = box * 1.2, CornerRadius = new CornerRadius(12),
                Background = problem ? ChallengesKit.B("SXCoralTintBrush") : ChallengesKit.B("SXSunkBrush"),
                BorderBrush = active ? ChallengesKit.B("SXBrandBrush") : problem ? ChallengesKit.B("SXCoralBrush") : ChallengesKit.B("SXLineSoftBrush"),
                BorderThickness = new Thickness(active ? 2 : 1), Child = glyph
            });
        }
        // The Raw view keeps the row and its boxes out of the screen reader's element tree, so the
        // characters are not read out box by box.
        AutomationProperties.SetAccessibilityView(row, AccessibilityView.Raw);
        return row;
    }

    public static TextBox Field(string placeholder)
    {
        // AcceptsReturn false keeps the field to a single line.
        TextBox f = Kit.Field(new TextBox { PlaceholderText = placeholder, FontSize = 16, AcceptsReturn = false });
        Kit.State(f, "TextControlBorderBrushFocused", ChallengesKit.B("SXBrandBrush"));
        // SelectionHighlightColor takes only a SolidColorBrush, so it is set only when the brand
        // resource is one; otherwise the default highlight is kept.
        if (ChallengesKit.B("SXBrandBrush") is SolidColorBrush b) f.SelectionHighlightColor = b;
        return f;
    }

    /// <summary>
    /// Padding defaults to 6 on every side when none is given.
    /// </summary>
    public static Border Well(UIElement child, Thickness? padding = null) => new()
    {
        Background = ChallengesKit.B("SXPageBrush"), BorderBrush = ChallengesKit.B("SXLineSoftBrush"),
        BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(16), Padding = padding ?? new Thickness(6), Child = child
    };

    /// <summary>
    /// A quiet tappable form row — glyph · name · current value · chevron. A real Button, so it focuses, acts
    /// and speaks like one; the value block is handed back for the caller to fill.
    /// </summary>
    public static (Button row, TextBlock value) FormRow(string glyph, string label, Action open)
    {
        // Four columns: the glyph tile and the name size to their content, and the star column
        // gives the value all the remaining width. The value is right-aligned and ends in an
        // ellipsis when it is too long.
        Grid g = new() { ColumnSpacing = 12, Padding = new Thickness(10, 8, 10, 8), MinHeight = 52 };
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Border t = ChallengesKit.GlyphTile(glyph, "SXBrandTintBrush", "SXBrandInkBrush", 32); t.VerticalAlignment = VerticalAlignment.Center;
        g.Children.Add(t);
        TextBlock name = ChallengesKit.Words(label, 15, FontWeights.Black, "SXTextBrush", false); name.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(name, 1); g.Children.Add(name);
        TextBlock value = ChallengesKit.Words("", 14, FontWeights.ExtraBold, "SXText2Brush", false);
        value.VerticalAlignment = VerticalAlignment.Center; value.HorizontalAlignment = HorizontalAlignment.Right; value.TextTrimming = TextTrimming.CharacterEllipsis;
        Grid.SetColumn(value, 2); g.Children.Add(value);
        FontIcon c = ChallengesKit.Chevron(); c.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(c, 3); g.Children.Add(c);
        Button b = Learn.LearnKit.Plain(g, open, label);
        // Hover paints a 5% wash of the text colour on the grid, and leaving the row restores a
        // clear background.
        b.PointerEntered += (_, _) => g.Background = Theme.Wash(g, "SXText", .05);
        b.PointerExited += (_, _) => g.Background = Theme.Clear;
        return (b, value);
    }

    /// <summary>
    /// A thin pass-through, so challenge sheets can ask for an icon button under this name.
    /// </summary>
    public static Button Stepper(string glyph, string name, Action act) => ChallengesKit.QuietIcon(glyph, name, act);

    /// <summary>The feedback line — glyph and one line of words, announced politely.</summary>
    public static StackPanel FootLine()
    {
        StackPanel s = new() { Orientation = Orientation.Horizontal, Spacing = 8 };
        // The Polite live setting makes later changes to the row announced once the screen reader
        // is idle, without cutting off current speech.
        AutomationProperties.SetLiveSetting(s, AutomationLiveSetting.Polite);
        return s;
    }

    public static void SetFoot(StackPanel row, string glyph, string text, bool warning)
    {
        // Clearing first means the row only ever holds one glyph and one line, however often it is
        // called.
        row.Children.Clear();
        // A single brush key colours both the icon and the words, coral ink for warnings and ink 3
        // otherwise.
        string brush = warning ? "SXCoralInkBrush" : "SXText3Brush";
        FontIcon i = ShopKit.Glyph(glyph, 14, ChallengesKit.B(brush), bold: true); i.VerticalAlignment = VerticalAlignment.Center; row.Children.Add(i);
        TextBlock t = ChallengesKit.Words(text, 14, FontWeights.ExtraBold, brush);
        t.VerticalAlignment = VerticalAlignment.Center; row.Children.Add(t);
        // Setting the row's name to the text makes the live region announce the words rather than
        // the icon glyph.
        AutomationProperties.SetName(row, text);
    }

    /// <summary>
    /// The wrong-token screen — warm, with the worried ember beside a title and one line.
    /// </summary>
    public static FrameworkElement Problem(string title, string line)
    {
        Grid g = new() { ColumnSpacing = 14, Padding = new Thickness(16) };
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // The ember is fixed at size 48 in a worried, standing pose and is pinned to the top so it
        // sits beside the title.
        EmberView e = new(48, Core.Journey.EmberMood.Worried, Core.Journey.EmberStage.Flicker, Core.Journey.EmberPose.Idle, Core.Journey.EmberWear.None) { VerticalAlignment = VerticalAlignment.Top };
        g.Children.Add(e);
        StackPanel words = new() { Spacing = 4 };
        words.Children.Add(ChallengesKit.Words(title, 16, FontWeights.Black, "SXTextBrush"));
        words.Children.Add(ChallengesKit.Words(line, 14, FontWeights.ExtraBold, "SXText2Brush"));
        Grid.SetColumn(words, 1); g.Children.Add(words);
        Border card = new() { Background = ChallengesKit.B("SXCoralTintBrush"), CornerRadius = new CornerRadius(16), Child = g };
        // Joining the title and line with a period makes the card read as two sentences.
        AutomationProperties.SetName(card, title + ". " + line);
        AutomationProperties.SetLiveSetting(card, AutomationLiveSetting.Polite);
        return card;
    }

    /// <summary>The quiet supporting line under a title — 15 ExtraBold, ink 2 or ink 3, selectable when asked.</summary>
    public static TextBlock Text(string text, bool quiet = false, bool centred = false, bool selectable = false)
    {
        TextBlock t = ChallengesKit.Words(text, 15, FontWeights.ExtraBold, quiet ? "SXText3Brush" : "SXText2Brush");
        t.IsTextSelectionEnabled = selectable;
        if (centred) { t.TextAlignment = TextAlignment.Center; t.HorizontalAlignment = HorizontalAlignment.Center; }
        return t;
    }
#pragma warning restore CA1416

    /// <summary>Copy — the clipboard can refuse (a guest account, another app holding it), and the caller owns that.</summary>
    public static bool Copy(string text)
    {
        try
        {
            // True means SetContent returned without error. Only COM and access failures become
            // false; any other exception reaches the caller.
            DataPackage d = new(); d.SetText(text); Clipboard.SetContent(d);
            return true;
        }
        catch (System.Runtime.InteropServices.COMException) { return false; }
        catch (System.UnauthorizedAccessException) { return false; }
    }

    /// <summary>
    /// Paste — read the clipboard once, return the text or null. A clipboard that is not text simply returns
    /// null rather than throwing into the tap.
    /// </summary>
    public static async Task<string?> PasteAsync()
    {
        try
        {
            DataPackageView v = Clipboard.GetContent();
            // Checking for text first returns null at once for non-text content. The await sits
            // inside the try, so a failure while reading the text is also turned into null.
            return v.Contains(StandardDataFormats.Text) ? await v.GetTextAsync() : null;
        }
        catch (System.Runtime.InteropServices.COMException) { return null; }
        catch (System.UnauthorizedAccessException) { return null; }
    }
}
