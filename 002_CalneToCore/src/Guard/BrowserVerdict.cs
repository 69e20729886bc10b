namespace CalneTo.Core.Guard;

/// <summary>
/// What one program found to say about whether it is a browser, and on what basis.
/// </summary>
public sealed record BrowserVerdict(BrowserKind Kind, string? Name = null)
{
    /// <summary>Not a browser.</summary>
    public static readonly BrowserVerdict NotBrowser = new(BrowserKind.NotBrowser);

    /// <summary>Whether the verdict is against it.</summary>
    public bool Blocked => Kind is BrowserKind.Other
        or BrowserKind.Tor;
}
