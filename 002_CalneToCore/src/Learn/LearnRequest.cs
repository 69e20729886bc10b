/*
 * Declares the request a caller passes in: method, path, optional body and If-None-Match tag.
 */
namespace CalneTo.Core.Learn;

public sealed record LearnRequest(string Method, string Path, string? Body = null, string? IfNoneMatch = null);
