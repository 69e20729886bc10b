/*
 * Problems the thread and reply composers find in written text, and the kinds of refusal when
 * sending fails.
 */
namespace CalneTo.Core.Community.Threads;

public enum ThreadTextProblem
{
    /// <summary>No community picked yet — the screen should not have let it submit.</summary>
    NoCommunity,

    TitleTooShort,
    TitleTooLong,
    BodyTooLong,
    ReplyEmpty,
    ReplyTooLong,
    NoteTooLong,
}
