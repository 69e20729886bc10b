/*
 * One running service for the operation tests of a class: started against the stand-ins and
 * handed over once its first protection check has ended.
 */
using CalneTo.Core.Ipc;
using Xunit;

namespace CalneTo.Tests.Service;

/// <summary>The service program, started once for a test class.</summary>
public sealed class ServiceFixture : IAsyncLifetime
{
    internal ServiceRun Run { get; private set; } = null!;

    /// <summary>The status the first check left.</summary>
    public ProtectionStatus First { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        Run = ServiceRun.Start();
        First = await Run.FirstCheckAsync();
    }

    public async Task DisposeAsync() => await Run.DisposeAsync();
}
