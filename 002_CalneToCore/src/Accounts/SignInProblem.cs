/*
 * Reasons a sign-in fails, which SignInAnswers maps server errors onto; None is the default value.
 */
namespace CalneTo.Core.Accounts;

public enum SignInProblem
{
    None,
    Cancelled,
    Offline,
    NotConfirmed,
    NotReady,
    AccountConflict,
    InvalidEmail,
    RateLimited,
    SendFailed,
    WrongCode,
    CodeExpired,
    TooManyTries,
    TimedOut,
    Failed,
}
