/*
 * Holds the chosen light or dark look. Current reads the file once and caches the result, Set
 * caches and saves a new look and then raises Changed, and Theme maps a look to a WinUI element
 * theme.
 */
using Microsoft.UI.Xaml;
using CalneTo.Core.Me;

namespace CalneTo.App.Services;

/// <summary>Keeps the chosen look on disk and in memory.</summary>
public static class AppearanceStore
{
    private static string File => Path.Combine(AppInfo.DataFolder, "appearance.txt");
    private static Appearance? _current;

    /// <summary>The look you chose, read from disk once.</summary>
    public static Appearance Current
    {
        get
        {
            // Once the look is cached, reads never touch the disk again. A failed read caches
            // Appearance.Auto, so the read is not retried.
            if (_current is { } mode) return mode;
            try { _current = Appearances.Parse(System.IO.File.Exists(File) ? System.IO.File.ReadAllText(File) : null); }
            catch (IOException) { _current = Appearance.Auto; }
            catch (UnauthorizedAccessException) { _current = Appearance.Auto; }
            return _current.Value;
        }
    }

    /// <summary>Raised when the look changes.</summary>
    public static event Action? Changed;

    public static void Set(Appearance mode)
    {
        // Choosing the current look again writes nothing and raises no event.
        if (mode == Current) return;
        _current = mode;
        Files.WriteWhole(File, Appearances.Raw(mode));
        // Raised after the cache and the file are updated, so handlers that read Current see the
        // new look.
        Changed?.Invoke();
    }

    /// <summary>The element theme a look asks for; any other look follows Windows.</summary>
    public static ElementTheme Theme(this Appearance mode) => mode switch
    {
        Appearance.Light => ElementTheme.Light,
        Appearance.Dark => ElementTheme.Dark,
        _ => ElementTheme.Default,
    };
}
