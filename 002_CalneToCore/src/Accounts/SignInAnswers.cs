namespace CalneTo.Core.Accounts;

/// <summary>What the server's sign-in answers mean, written once for every app.</summary>
public static class SignInAnswers
{
    /// <summary>What a failed answer is telling you, by the word the server sent.</summary>
    public static SignInProblem Of(int status, string? error) => error switch
    {
        "invalid_email" => SignInProblem.InvalidEmail,
        "rate_limited" or "rate_limit_exceeded" => SignInProblem.RateLimited,
        "email_send_failed" => SignInProblem.SendFailed,
        "email_unavailable" or "apple_unavailable" => SignInProblem.NotReady,
        "invalid_code" => SignInProblem.WrongCode,
        "code_expired" => SignInProblem.CodeExpired,
        "too_many_attempts" => SignInProblem.TooManyTries,
        "account_conflict" => SignInProblem.AccountConflict,
        "auth_failed" => SignInProblem.NotConfirmed,
        _ => status switch
        {
            401 => SignInProblem.NotConfirmed,
            404 or 503 => SignInProblem.NotReady,
            429 => SignInProblem.RateLimited,
            _ => SignInProblem.Failed,
        },
    };
}
