/*
 * Holds what the account says about its Warrior plan: whether it is active, which plan, the day it
 * runs to and whether it renews. SettingsLogic reads it into the plan row's line.
 */
namespace CalneTo.Core.Me;

/// <summary>The account's Warrior plan as the settings screen reads it.</summary>
/// <param name="Active">Whether the plan is in force now.</param>
/// <param name="Plan">Which plan, or null when the account names none.</param>
/// <param name="Until">The day the plan runs to, or null when it names none.</param>
/// <param name="Renews">Whether the plan renews by itself at Until.</param>
public sealed record MeWarrior(bool Active, MePlan? Plan, DateTimeOffset? Until, bool Renews);
