/*
 * Defines the rows of the chat list, a day divider or a message line, each giving the list a
 * stable Id.
 */
namespace CalneTo.Core.Community;

/// <summary>One row of the chat list — a day divider or a message line.</summary>
public abstract record ChatRow
{
    public abstract string Id { get; }

    /// <summary>A day divider.</summary>
    public sealed record Day(string DayId, string Label) : ChatRow
    {
        /// <summary>
        /// The day- prefix keeps a divider's id apart from a message row whose RowId equals the
        /// bare DayId.
        /// </summary>
        public override string Id => "day-" + DayId;
    }

    /// <summary>A message line.</summary>
    public sealed record Line(ChatLine Value) : ChatRow
    {
        public override string Id => Value.RowId;
    }
}
