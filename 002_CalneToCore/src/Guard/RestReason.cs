using System;
using CalneTo.Core.Policy;

namespace CalneTo.Core.Guard;

/// <summary>
/// Why an app is blocked right now.
/// </summary>
/// <param name="Until">
/// When the block lifts by itself. <c>null</c> when the block has no end of its own.
/// </param>
public sealed record RestReason(RestKind Kind, DateTimeOffset? Until);
