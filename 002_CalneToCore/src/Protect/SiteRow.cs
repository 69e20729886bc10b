using System.Linq;

using CalneTo.Core.Policy;
using CalneTo.Core.SleepMode;

namespace CalneTo.Core.Protect;

/// <summary>
/// One row of the Sites page, the same list the pause and remove sheets take
/// their choices from.
/// </summary>
public sealed record SiteRow(string Item, TurnOff Removal, bool Fresh, bool Lit)
{
    /// Which list the row belongs to.
    public BlockList Kind { get; init; }

    /// The row's key, as the site list matches it.
    public string Key => SiteList.Key(Item);

    /// Whether the per-row pause and remove buttons fire.
    public bool CanPick => Removal.Kind is TurnOffKind.AtOnce or TurnOffKind.StartsWait or TurnOffKind.Ready;

    /// Whether the row belongs in the sheet's "take away" pick rather than
    /// its waits list.
    public bool Removes => Removal.Kind is TurnOffKind.AtOnce or TurnOffKind.StartsWait;
}
