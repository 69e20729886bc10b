/*
 * The lock-extend sheet's state: the plan, the current end, the refusal from the last try and the
 * first day picked. Body hands them to the day-picking step, which draws the picker and calls
 * next with the chosen day.
 */
using CalneTo.Core.Policy;

namespace CalneTo.App.SleepMode;

internal sealed partial class SleepSheet
{
    /// <summary>What LockExtend hands to its day-picking step.</summary>
    private sealed class LockExtendFlow
    {
        public SleepSheet sheet;
        public LockPlan plan;
        public DateTimeOffset until, now;
        /// <summary>Whether the lock has already opened; the step reads it from until and now.</summary>
        public bool ended;
        public string? refusal;
        public Action<DateTimeOffset> next;
        public Action close;
        /// <summary>The day the picker starts on, or null for no pick.</summary>
        public DateTimeOffset? picked;

        /// <summary>Draws the day-picking step with the refusal under the picker.</summary>
        public void Body() => sheet.ShowExtendStep(plan, until, now, refusal, picked, next, close);
    }
}
