namespace CalneTo.Core.Setup;

// The answer to a single page load: Answered (Status) or Failed (Domain, Code).
public abstract record ProbeAnswer
{
    // The page answered. Any status counts as reached.
    public sealed record Answered(int Status) : ProbeAnswer;

    // The load failed for Domain with the given Code.
    public sealed record Failed(string Domain, int Code) : ProbeAnswer;
}
