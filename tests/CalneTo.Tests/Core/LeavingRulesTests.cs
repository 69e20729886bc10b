/*
 * Tests the leaving ask the app's delete-account pages run on: each showing of the form reports once.
 */
using CalneTo.Core.Me;

namespace CalneTo.Tests.Core;

/// <summary>The leaving ask's reports, as the delete pages call them.</summary>
public sealed class LeavingRulesTests
{
    /// <summary>A stay door pressed while the leaving report is still out sends no second report.</summary>
    [Fact]
    public async Task A_stay_during_the_leave_reports_nothing_more()
    {
        var sent = new List<string>();
        var answered = new TaskCompletionSource<bool>();
        var asking = new LeavingModel(3, false, null!, answer => { sent.Add(answer.Outcome); return answered.Task; })
        {
            Reason = LeavingReason.NotNeeded,
        };

        var leaving = asking.LeaveAsync(() => Task.FromResult<string?>(null), TimeSpan.FromMilliseconds(200));
        asking.Stay(LeavingVia.Back);
        answered.SetResult(true);

        Assert.True(await leaving);
        Assert.Single(sent);
    }
}
