/*
 * MayHold is true only for a policy with sleep on or apps.
 */
namespace CalneTo.Core.Updates;

public static class UpdateDoorRule
{
    public static bool MayHold(CalneTo.Core.Policy.PolicyDocument policy)
    {
        return policy != null && (policy.Sleep.On || policy.Apps.Count > 0);
    }
}
