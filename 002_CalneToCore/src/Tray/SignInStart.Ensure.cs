/*
 * Keeps the sign-in start entry in place. The installed app always keeps its Run value (its own
 * path with --tray, so it starts hidden in the tray) and notes that it wrote it; a portable copy
 * writes nothing. Task Manager's StartupApproved choice is the person's and is only read: its
 * first byte odd means they turned the entry off.
 */
namespace CalneTo.Core.Tray;

public static partial class SignInStart
{
    /// <summary>What the sign-in start is left as: no entry, on, or turned off by the person.</summary>
    public enum State { Off, On, Disabled }

    /// <summary>The Run value, the StartupApproved bytes and whether the note is there.</summary>
    public sealed record Reading(string? Run, byte[]? Approved, bool Noted);

    /// <summary>Where the entry lives: read both values, write the Run value, write the note.</summary>
    public interface IStore
    {
        Reading Read();
        void WriteRun(string data);
        void Note();
    }

    /// <summary>The Run value that starts this program hidden in the tray.</summary>
    public static string RunValue(string program) => $"\"{program}\" --tray";

    /// <summary>Writes the Run value when the installed app's is missing or stale, and returns the
    /// state left behind. A portable copy (installed false) only reads.</summary>
    public static State Ensure(IStore store, bool installed, string program)
    {
        var reading = store.Read();
        if (installed && reading.Run != RunValue(program))
        {
            store.WriteRun(RunValue(program));
            store.Note();
            reading = reading with { Run = RunValue(program) };
        }
        if (!IsCalneTo(reading.Run)) return State.Off;
        return reading.Approved is { Length: > 0 } approved && approved[0] % 2 == 1 ? State.Disabled : State.On;
    }
}
