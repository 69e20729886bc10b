/*
 * Reads the unread count out of the inbox summary JSON and turns it into the bell's badge text and
 * its accessibility name. Read gives null for anything it cannot use, and Count and Name both
 * treat null and zero as nothing unread. Count caps the badge, so 7 shows "7" and 150 shows "99+".
 * AskEvery sets how often the count is asked for.
 */
namespace CalneTo.Core.Today;

using System.Globalization;
using System.Text.Json.Nodes;
using CalneTo.Core.Languages;

/// <summary>
/// The bell's words and its one number: the read of the inbox summary, the cap on the number at 99,
/// and what the tooltip and the accessibility name say.
/// </summary>
public static class InboxBell
{
    /// <summary>
    /// The tooltip stays the same whatever the count.
    /// </summary>
    public static string Tip => Lang.T("Inbox");

    /// <summary>The number on the bell, or null when it stays bare: nothing unread, or nothing known.</summary>
    public static string? Count(int? unread) => unread is > 0 and var n ? n > 99 ? "99+" : n.ToString(CultureInfo.InvariantCulture) : null;

    /// <summary>
    /// The bell's accessibility name: whether something is unread.
    /// </summary>
    public static string Name(int? unread) => unread is > 0 ? Lang.T("Inbox, something unread") : Lang.T("Inbox");

    /// <summary>
    /// <c>unread_count</c> out of the summary's JSON, or null where it is not sent, is negative, or is not
    /// a whole number.
    /// </summary>
    public static int? Read(JsonNode? json)
    {
        // Reading a value that is not a whole number, or indexing a node that is not an object,
        // throws, and the catch turns that into null.
        try
        {
            // A missing key or a null JSON gives null through the null-conditional chain, and a
            // negative number fails the pattern: 3 gives 3, -2 gives null.
            return json?["unread_count"]?.GetValue<int>() is >= 0 and var n ? n : null;
        }
        catch (Exception ex) when (ex is InvalidOperationException or FormatException)
        {
            // Only the two exception types thrown by bad input are caught; anything else still
            // propagates.
            return null;
        }
    }

    /// <summary>
    /// How often the unread count is asked for.
    /// </summary>
    public static readonly TimeSpan AskEvery = TimeSpan.FromSeconds(45);
}
