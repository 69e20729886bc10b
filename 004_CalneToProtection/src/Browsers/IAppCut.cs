namespace CalneTo.Protection.Browsers;

/// <summary>
/// What is set to block programs from the network.
/// </summary>
public interface IAppCut
{
    /// <summary>Sets the complete set of programs to block, replacing whatever set was there.</summary>
    void Set(IReadOnlyList<string> programs);
}
