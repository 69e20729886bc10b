namespace CalneTo.Core.Updates;

/// <summary>What the update site answered about the copy running here.</summary>
/// <param name="UpdateType">What the answer means about the copy here: <c>"suggested"</c>, <c>"mandatory"</c> or <c>"none"</c>.</param>
/// <param name="Latest">The build the site names as latest, like <c>"1.0.31.0"</c> or <c>"1.0.29"</c>.</param>
public sealed record AppVersionAnswer(string UpdateType, string Latest);
