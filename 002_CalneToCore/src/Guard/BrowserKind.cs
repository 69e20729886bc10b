namespace CalneTo.Core.Guard;

/// <summary>Which family a named browser belongs to — four answers, never a question left open.</summary>
public enum BrowserKind
{
    /// <summary>Not a browser at all — a bare email client, a download manager, any other ordinary app: nothing to say.</summary>
    NotBrowser,

    /// <summary>One the extension works in.</summary>
    Supported,

    /// <summary>A browser this app cannot work a tab in — said about, never drawn.</summary>
    Other,

    /// <summary>Tor Browser — not in the table, not opened, not drawn.</summary>
    Tor,
}
