/*
 * Maps some onboarding steps (FirstRunStep, in FirstRunFlow.cs) to a progress part, and converts
 * each step to and from a string key. Keys come from the enum names, so renaming a member changes its key.
 */
using System.Linq;

namespace CalneTo.Core.FirstRun;

public static class FirstRunSteps
{
    /// <summary>
    /// Steps not listed here belong to no progress part and give null.
    /// </summary>
    public static int? Part(this FirstRunStep step) => step switch
    {
        FirstRunStep.Story or FirstRunStep.Help => 0,
        FirstRunStep.SwitchOn or FirstRunStep.Ready or FirstRunStep.OnGuard => 1,
        FirstRunStep.Test or FirstRunStep.TestResult => 2,
        FirstRunStep.SaveStreak or FirstRunStep.Everywhere or FirstRunStep.Reminders => 3,
        _ => null
    };

    /// <summary>
    /// Lowercases only the first letter, so ChooseMap gives "chooseMap" and Family10 gives
    /// "family10".
    /// </summary>
    public static string Key(this FirstRunStep step)
    {
        var name = step.ToString();
        return char.ToLowerInvariant(name[0]) + name[1..];
    }

    /// <summary>
    /// Casting to nullable makes an unmatched key return null instead of the first step. The match
    /// is exact and case-sensitive, and the method builds each key while it scans.
    /// </summary>
    public static FirstRunStep? FromKey(string key) =>
        Enum.GetValues<FirstRunStep>().Cast<FirstRunStep?>()
            .FirstOrDefault(s => s!.Value.Key() == key);
}
