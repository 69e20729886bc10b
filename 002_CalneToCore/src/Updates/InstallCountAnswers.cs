namespace CalneTo.Core.Updates;

/// <summary>
/// Reads the install-count endpoint’s HTTP status.
/// </summary>
public static class InstallCountAnswers
{
    /// <summary>2xx: it counts, and the note is done. 400: the note was
    /// malformed, which a repeat never fixes, so it stops too. Anything
    /// else is tried again later.</summary>
    public static InstallCountAnswer Of(int status) => status switch
    {
        >= 200 and < 300 => InstallCountAnswer.Accepted,
        400 => InstallCountAnswer.Refused,
        _ => InstallCountAnswer.Later
    };
}
