/*
 * The server side of Learn, with every call asynchronous; catalog and lesson fetches take an
 * optional ifNoneMatch value.
 */
namespace CalneTo.Core.Learn;

/// <summary>Reads the catalog, one lesson, the record, and whether Warrior spoke from there.</summary>
public interface ILearnRemote
{
    /// <summary>
    /// ifNoneMatch is nullable, so a caller with no earlier value for this language can pass null.
    /// </summary>
    Task<LearnFetched> CatalogAsync(string lang, string? ifNoneMatch);

    Task<LearnFetched> LessonAsync(string slug, string lang, string? ifNoneMatch);

    /// <summary>The whole record the server holds right now.</summary>
    Task<IReadOnlyList<LearnProgressRow>> ProgressAsync(long now);

    Task<LearnSent> SendAsync(LearnProgressRow row, long now);

    /// <summary>The same answer the check-in already gets while it is closed.</summary>
    Task<LearnAccount> AccountAsync();
}
