/*
 * Reads the sign-in start entry CalneTo writes into a person's Run key: a quoted path to
 * CalneTo.exe followed by its arguments.
 */
namespace CalneTo.Core.Tray;

/// <summary>The sign-in start entry: the Run value that opens CalneTo when a person signs in.</summary>
public static partial class SignInStart
{
    /// <summary>The program a Run value starts: the quoted first part, or the text up to the first space.</summary>
    public static string PathOf(string value)
    {
        var text = value.Trim();
        if (text.StartsWith('"'))
        {
            var end = text.IndexOf('"', 1);
            return end > 0 ? text[1..end] : text[1..];
        }
        var space = text.IndexOf(' ');
        return space > 0 ? text[..space] : text;
    }

    /// <summary>Whether a Run value starts a program named CalneTo.exe.</summary>
    public static bool IsCalneTo(string? value) =>
        value is not null && string.Equals(Path.GetFileName(PathOf(value)), "CalneTo.exe", StringComparison.OrdinalIgnoreCase);
}
