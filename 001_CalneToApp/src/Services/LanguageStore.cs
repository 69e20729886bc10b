/*
 * Decides the interface language: the person's pinned tag from a text file, or else the best match
 * for the Windows preference list. It then sets the process cultures and loads the string table.
 * The pin is read from disk once and cached; Pin updates the cache and the file together. The
 * startup culture is captured before any change, so culture choices are always based on what the
 * system started with.
 */
using Windows.System.UserProfile;
using CalneTo.Core.Languages;
using static System.StringComparison;

namespace CalneTo.App.Services;

/// <summary>Which language the app shows: the person's pinned choice, or the device's.</summary>
public static class LanguageStore
{
    private static string? _pinned;
    private static bool _read;
    private static bool _applied;

    private static string File => System.IO.Path.Combine(AppInfo.DataFolder, "language.txt");

    /// <summary>The person's own choice, if they've made one. Null is "follow the device".</summary>
    public static string? Pinned
    {
        get
        {
            if (_read) return _pinned;
            _read = true;
            // A tag in the file that AppLanguage does not know becomes null, meaning follow the
            // device.
            try { _pinned = System.IO.File.Exists(File) ? AppLanguage.Find(System.IO.File.ReadAllText(File).Trim())?.Tag : null; }
            catch (System.IO.IOException) { _pinned = null; }
            catch (System.UnauthorizedAccessException) { _pinned = null; }
            return _pinned;
        }
    }

    /// <summary>The shipped language the Windows preference list matches to.</summary>
    public static string Windows => AppLanguage.Match(WindowsList());

    /// <summary>Apply on launch: the pinned choice, else what the Windows list picks.</summary>
    public static void Start()
    {
        Apply(AppLanguage.Pick(Pinned, WindowsList()));
    }

    /// <summary>Pin one, or none (back to the device), and apply it at once.</summary>
    public static void Pin(string? tag)
    {
        // Unknown tags become null, which deletes the file and returns to the device language.
        tag = AppLanguage.Find(tag)?.Tag;
        _pinned = tag;
        _read = true;
        try
        {
            if (tag is null)
                System.IO.File.Delete(File);
            else
                Files.WriteWhole(File, tag);
        }
        catch (System.IO.IOException) { }
        catch (System.UnauthorizedAccessException) { }
        Apply(AppLanguage.Pick(tag, WindowsList()));
    }

    private static void Apply(string tag)
    {
        // The first call always applies, even when Lang.Current already matches, so cultures get
        // set at least once.
        if (tag == Lang.Current && _applied) return;
        _applied = true;
        var culture = CultureFor(tag);
        // Both the defaults for new threads and the current thread's cultures are set, so they
        // agree.
        System.Globalization.CultureInfo.DefaultThreadCurrentCulture = culture;
        System.Globalization.CultureInfo.DefaultThreadCurrentUICulture = culture;
        System.Globalization.CultureInfo.CurrentCulture = culture;
        System.Globalization.CultureInfo.CurrentUICulture = culture;
        var assembly = typeof(LanguageStore).Assembly;
        // String tables are read from embedded resources named "CalneTo.lang." plus the file name.
        Lang.Use(LangTable.Load(tag, name => assembly.GetManifestResourceStream("CalneTo.lang." + name)));
    }

    private static System.Collections.Generic.IEnumerable<string> WindowsList()
    {
        IReadOnlyList<string>? list = null;
        try { list = GlobalizationPreferences.Languages; }
        catch (System.Runtime.InteropServices.COMException) { }
        catch (System.InvalidCastException) { }
        catch (System.TypeLoadException) { }
        // If Windows gives no list, fall back to the installed UI culture, then the startup
        // culture.
        return list is { Count: > 0 } ? list : [System.Globalization.CultureInfo.InstalledUICulture.Name, Now.Name];
    }

    /// <summary>The culture for a shipped tag: the system's own culture when it maps to that tag, else the tag in the system's region when that exists, else the tag itself. A culture whose default calendar isn't Gregorian gets its Gregorian one when it offers it.</summary>
    private static System.Globalization.CultureInfo CultureFor(string tag)
    {
        // When the startup culture already maps to this tag, it is reused as it is.
        if (AppLanguage.Shipped(Now.Name) == tag)
            return Now;
        System.Globalization.CultureInfo basic;
        try
        {
            // For example, starting in en-GB with tag "fr" tries "fr-GB", but only as a predefined
            // culture. It falls back to "fr" alone.
            var region = Now.Name.Contains('-', Ordinal) ? new System.Globalization.RegionInfo(Now.Name).TwoLetterISORegionName : "";
            basic = (region.Length > 0 ? Known(tag + "-" + region) : null) ?? System.Globalization.CultureInfo.GetCultureInfo(tag);
        }
        catch (System.Globalization.CultureNotFoundException) { basic = System.Globalization.CultureInfo.InvariantCulture; }
        catch (System.ArgumentException) { basic = System.Globalization.CultureInfo.GetCultureInfo(tag); }
        if (basic.Calendar is System.Globalization.GregorianCalendar) return basic;
        var calendar = basic.OptionalCalendars.OfType<System.Globalization.GregorianCalendar>().FirstOrDefault();
        if (calendar is null) return basic;
        var generic = (System.Globalization.CultureInfo)basic.Clone(); // shared (DefaultThreadCurrentCulture); never mutated in place
        generic.DateTimeFormat.Calendar = calendar;
        return generic;
    }

    private static System.Globalization.CultureInfo? Known(string name)
    {
        try { return System.Globalization.CultureInfo.GetCultureInfo(name, true); }
        catch (System.Globalization.CultureNotFoundException) { return null; }
    }

    /// <summary>The culture the system started the app in, before any language was applied.</summary>
    private static readonly System.Globalization.CultureInfo Now = System.Globalization.CultureInfo.CurrentCulture;
}
