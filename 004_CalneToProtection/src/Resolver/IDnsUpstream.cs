namespace CalneTo.Protection.Resolver;

/// <summary>
/// Hands a DNS question to an upstream server.
/// </summary>
public interface IDnsUpstream
{
    /// <summary>Asks the question and returns the raw answer.</summary>
    Task<byte[]> AskAsync(ReadOnlyMemory<byte> query, CancellationToken cancellation);
}
