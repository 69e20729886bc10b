/*
 * Names each way the plan row on the settings screen can read. SettingsLogic.WarriorLine picks one
 * and the page words it.
 */
namespace CalneTo.Core.Me;

/// <summary>The right-hand line of the plan row: one case for each way it can read.</summary>
public abstract record WarriorLine
{
    /// <summary>No plan in force: the row offers the plans.</summary>
    public sealed record SeePlans : WarriorLine;

    /// <summary>Active, with no plan named.</summary>
    public sealed record Active : WarriorLine;

    /// <summary>A lifetime plan.</summary>
    public sealed record Lifetime : WarriorLine;

    /// <summary>A plan with no day ahead to show.</summary>
    public sealed record Plan(MePlan Name) : WarriorLine;

    /// <summary>A plan that renews by itself at At.</summary>
    public sealed record Renews(MePlan Name, DateTimeOffset At) : WarriorLine;

    /// <summary>A plan that stops at At without renewing.</summary>
    public sealed record Ends(MePlan Name, DateTimeOffset At) : WarriorLine;

    /// <summary>A plan that ended at At.</summary>
    public sealed record Ended(DateTimeOffset At) : WarriorLine;
}
