/*
 * The lock-confirm sheet's state: the title, line and tile LockConfirm works out, and the commit
 * that locks or extends. Body hands them to the hold-to-lock step, which draws the hold bar, the
 * spinner while commit runs and any refusal.
 */
using Microsoft.UI.Xaml.Controls;

namespace CalneTo.App.SleepMode;

internal sealed partial class SleepSheet
{
    /// <summary>What LockConfirm hands to its hold-to-lock step.</summary>
    private sealed class LockConfirmFlow
    {
        public SleepSheet sheet;
        public bool extending;
        /// <summary>Locks or extends; null back means it went through, any text is the refusal.</summary>
        public Func<Task<string>> commit;
        public Action close;
        public string title;
        public string? line;
        public Border tile;
        /// <summary>True while commit runs; the step keeps its own from the first draw on.</summary>
        public bool busy;

        /// <summary>Draws the step; it starts with no refusal and shows each one commit gives back.</summary>
        public void Body(string? problem) =>
            sheet.ShowProofExtendStep(title, line, tile, extending, async () => await commit(), close);
    }
}
