/*
 * Byte-level file access by path: nullable reads, writes that return success, existence checks,
 * removal and folder listing.
 */
namespace CalneTo.Core.Learn;

public interface ILearnDisk
{
    byte[]? Read(string path);

    bool Write(string path, byte[] data);

    bool Exists(string path);

    void Remove(string path);

    IReadOnlyList<LearnDiskFile> List(string folder);
}
