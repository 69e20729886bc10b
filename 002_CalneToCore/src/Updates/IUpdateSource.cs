/*
 * An update contract whose AnswerAsync yields a nullable pair of an answer and an optional cached
 * build, plus install-count enums.
 */
namespace CalneTo.Core.Updates;

/// <summary>What the named channel should carry once; null if the asking itself failed.</summary>
public interface IUpdateSource
{
    Task<(AppVersionAnswer Answer, int? CachedBuild)?> AnswerAsync(string version, int build);
}

public enum InstallCountAnswer { Accepted, Refused, Later, Offline }

public enum InstallCountKind { Install, Protected }
