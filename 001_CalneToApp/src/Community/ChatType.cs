/*
 * Makes text labels in the chat's two type roles, reading the fonts from application resources
 * each time they are used.
 */
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace CalneTo.App.Community;

/// <summary>The conversation's two type roles: Body and Bold.</summary>
internal static class ChatType
{
    public static FontFamily Body => (FontFamily)Application.Current.Resources["SXTextFont"];
    public static FontFamily Bold => (FontFamily)Application.Current.Resources["SXTextHeavyFont"];

    /// <summary>
    /// Bold text gets the heavy font at ExtraBold, and other text gets the body font at Bold, so no
    /// label uses normal weight. Text that does not wrap is cut with an ellipsis, and wrapping text
    /// is never trimmed.
    /// </summary>
    public static TextBlock Text(string text, double size, Brush brush, bool bold = false, bool wrap = false) => new()
    {
        Text = text, FontSize = size,
        FontFamily = bold ? Bold : Body,
        FontWeight = bold ? FontWeights.ExtraBold : FontWeights.Bold,
        Foreground = brush,
        TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap,
        TextTrimming = wrap ? TextTrimming.None : TextTrimming.CharacterEllipsis,
    };
}
