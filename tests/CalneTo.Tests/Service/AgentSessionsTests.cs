/*
 * The account of a session away from Windows: a session whose leader has exited (a shell that
 * started a program and left) is still the account of the processes left in it, so what its
 * programs ask for is kept for that person.
 */
using System.Diagnostics;
using CalneTo.Service.Ipc;
using Xunit;

namespace CalneTo.Tests.Service;

public sealed class AgentSessionsTests
{
    private static string Run(string program, params string[] arguments)
    {
        using var process = Process.Start(new ProcessStartInfo(program, arguments) { RedirectStandardOutput = true })!;
        string line = process.StandardOutput.ReadLine()!.Trim();
        process.WaitForExit();
        return line;
    }

    [Fact]
    public void ASessionWhoseLeaderHasGoneIsTheAccountOfWhatIsLeftInIt()
    {
        // setsid's shell leads a new session, starts a sleeper in it and exits; setsid waits for it.
        var sleeper = Process.GetProcessById(int.Parse(Run("setsid", "-w", "sh", "-c", "sleep 30 >/dev/null & echo $!")));
        try
        {
            uint session = AgentSessions.SessionOf((uint)sleeper.Id)!.Value;
            Assert.False(Directory.Exists($"/proc/{session}"));
            Assert.Equal("S-1-22-1-" + Run("id", "-u"), AgentSessions.UserOf(session));
        }
        finally { sleeper.Kill(); }
    }
}
