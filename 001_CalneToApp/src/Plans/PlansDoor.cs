/*
 * A static hook: Open and Manage do nothing until the host sets Opener.
 */
using System;

namespace CalneTo.App.Plans;

/// <summary>
/// Lets any page ask for the plans sheet without holding the host.
/// </summary>
public static class PlansDoor
{
    internal static Action<string?>? Opener;

    public static void Open(string? marked = null) => Opener?.Invoke(marked);

    public static void Manage() => Opener?.Invoke(null);
}
