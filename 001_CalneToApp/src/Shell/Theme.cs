/*
 * Looks up the app's themed brushes by key. App.xaml holds a Light and a Dark theme dictionary
 * with the SX* brushes; Get reads the one for the theme the app is showing now (Current), Brush
 * and In read the one for a given element or theme, and Wash mixes a brush's colour down to a
 * given opacity for hover and glow fills. Clear is the transparent fill that still takes taps.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;

namespace CalneTo.App.Shell;

/// <summary>The app's themed brushes, read from App.xaml's theme dictionaries by key.</summary>
public static class Theme
{
    /// <summary>The theme the window shows; set by MainWindow when the theme flips.</summary>
    public static ElementTheme Current { get; set; } = ElementTheme.Light;

    /// <summary>A transparent fill: draws nothing but still takes pointer input.</summary>
    public static Brush Clear => new SolidColorBrush(Colors.Transparent);

    /// <summary>The brush under key in the current theme.</summary>
    public static Brush Get(string key) => In(Current, key);

    /// <summary>The same as Get, under the short name some kits use.</summary>
    public static Brush B(string key) => Get(key);

    /// <summary>The brush under key in the theme the element is showing.</summary>
    public static Brush Brush(FrameworkElement element, string key) => In(element.ActualTheme, key);

    /// <summary>The brush under key in the given theme's dictionary; a key found in neither theme
    /// dictionary is read from the application resources themselves.</summary>
    public static Brush In(ElementTheme theme, string key)
    {
        var resources = Application.Current.Resources;
        var name = theme == ElementTheme.Dark ? "Dark" : "Light";
        if (resources.ThemeDictionaries.TryGetValue(name, out var found)
            && found is ResourceDictionary dictionary && dictionary.TryGetValue(key, out var brush))
            return (Brush)brush;
        return (Brush)resources[key];
    }

    /// <summary>A flat fill of the key's colour at the given opacity, in the element's theme.
    /// The key may be given with or without its "Brush" ending.</summary>
    public static Brush Wash(FrameworkElement element, string key, double opacity = 1)
    {
        var full = key.EndsWith("Brush", System.StringComparison.Ordinal) ? key : key + "Brush";
        var colour = ((SolidColorBrush)Brush(element, full)).Color;
        return new SolidColorBrush(colour) { Opacity = opacity };
    }
}
