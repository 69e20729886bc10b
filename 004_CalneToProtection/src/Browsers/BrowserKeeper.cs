using CalneTo.Core.Guard;

namespace CalneTo.Protection.Browsers;

/// <summary>
/// The keeper for browsers. Each program is judged by what its file is, and the cut set follows
/// the browser cut plan.
/// </summary>
public sealed class BrowserKeeper : ProgramCutKeeper
{
    /// <summary>
    /// Creates the keeper. It is bound to the block filter, the program reader, and the install and
    /// Windows folders the judgement is made against.
    /// </summary>
    public BrowserKeeper(IProgramReader reader, IAppCut cut, string installFolder, string windowsFolder)
        : base(reader, cut, BrowserCutPlan.Set, (facts, registered) => BrowserIdentity.Judge(facts, registered, installFolder, windowsFolder).Blocked, installFolder, windowsFolder)
    {
    }
}
