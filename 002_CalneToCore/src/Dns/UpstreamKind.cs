namespace CalneTo.Core.Dns;

/// <summary>Which side of the pair an upstream is on, kept out of the view model so it can be reasoned about.</summary>
public enum UpstreamKind
{
    /// <summary>The Family upstream — the website and dashboard DNS, and this app's status readback. Never
    /// the system catch-all on its own.</summary>
    Family,

    /// <summary>The network upstream — the catch-all catching the rest. Also the name the status file gives
    /// the Family one.</summary>
    Network,
}
