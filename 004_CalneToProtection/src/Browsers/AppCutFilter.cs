namespace CalneTo.Protection.Browsers;

/// <summary>One block filter: a program's path on one layer, at a weight.</summary>
public sealed record AppCutFilter(string Path, AppCutLayer Layer, bool ExceptLoopback, byte Weight);
