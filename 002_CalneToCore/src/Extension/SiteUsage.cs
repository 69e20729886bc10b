using System.Text.Json;
using System.Text.Json.Serialization;

namespace CalneTo.Core.Extension;

/// <summary>One site's usage for today, a snapshot pushed at most once a minute while usage continues.</summary>
public sealed record SiteUsage(int Group, string Day, string Domain, int Seconds, long At);
