using CalneTo.Core.Guard;

namespace CalneTo.Protection.Browsers;

/// <summary>
/// Reads what a program is from its file.
/// </summary>
public interface IProgramReader
{
    /// <summary>The stamp of a program's file, or <c>null</c> where the file is unusable, so that nothing is decided on it.</summary>
    FileStamp? Stamp(string path);

    /// <summary>What a program's file holds, or <c>null</c> where it cannot be read.</summary>
    ProgramFacts? Read(string path);
}
