/*
 * An update contract whose AnswerAsync yields a nullable pair of an answer and an optional cached
 * build. (The install-count enums are in InstallCountReport.cs.)
 */
namespace CalneTo.Core.Updates;

/// <summary>What the named channel should carry once; null if the asking itself failed.</summary>
public interface IUpdateSource
{
    Task<(AppVersionAnswer Answer, int? CachedBuild)?> AnswerAsync(string version, int build);
}
