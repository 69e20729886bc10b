/*
 * Settings search reaches past Settings: the Protect page's rows that open a page of their own are
 * findable here too, by their title, line and the hidden keywords SettingsElsewhere gives each,
 * and a found one opens that row on the Protect page.
 */
using System.Linq;
using CalneTo.App.Services;
using CalneTo.Core.Me;
using CalneTo.Core.Protect;

namespace CalneTo.App.You;

public sealed partial class SettingsPage
{
    /// <summary>The Protect page's rows as search entries, each opening its row there.</summary>
    private IReadOnlyList<Find> Elsewhere()
    {
        var inputs = new ProtectInputs(_watcher.Status, _watcher.Asked, AppInfo.Installed, _watcher.Policy,
            _account.Warrior, OnGuardMemory.Reached() is not null, DateTimeOffset.Now);
        return [.. SettingsElsewhere.Rows(ProtectRows.Sections(inputs), ProtectRows.AlwaysOn(inputs))
            .Select(row => new Find(row.Title, row.Line, SettingsElsewhere.Keys(row.Id), () => _doors.ProtectRow(row.Id), true))];
    }
}
