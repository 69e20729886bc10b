/*
 * Streak sync contracts for sending requests and adopting a local streak, with enums for
 * protection readings, sync verdicts, local events and news.
 */
using System.Text.Json.Serialization;

namespace CalneTo.Core.Streak;

public interface ISyncTransport
{
    Task<SyncAccount> AccountAsync();

    /// <summary>
    /// Only SendAsync takes a CancellationToken; AccountAsync cannot be cancelled through this
    /// contract.
    /// </summary>
    Task<RawAnswer> SendAsync(StreakRequest request, CancellationToken cancellationToken);
}

public interface IStreakHost
{
    LocalStreak LocalStreak { get; }

    bool Adopt(LocalStreak next);
}

/// <summary>The device's read of whether guard is on, in the two states a streak may trust.</summary>
public enum ProtectionReading { On, Off, Unknown }

public enum SyncVerdict { Done, Retry, Drop }

public enum LocalStreakEventKind { Started, Reset, Ended, Undone }

/// <summary>
/// News kinds travel as the strings below through the generic converter, and unknown strings are
/// rejected when reading.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<StreakNewsKind>))]
public enum StreakNewsKind
{
    [JsonStringEnumMemberName("reset")]
    Reset,
    [JsonStringEnumMemberName("off")]
    Off,
    [JsonStringEnumMemberName("changed")]
    Changed,
    [JsonStringEnumMemberName("already")]
    Already,
    [JsonStringEnumMemberName("signedOut")]
    SignedOut,
}
