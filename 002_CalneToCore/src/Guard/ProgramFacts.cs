using System;

namespace CalneTo.Core.Guard;

/// <summary>
/// A program as Windows describes it.
/// </summary>
/// <param name="Written">
/// When the file was last written, in universal time.
/// </param>
/// <param name="BrokenSignature">
/// The signature of the file fails to hold.
/// </param>
public sealed record ProgramFacts(
    string Path,
    string Signer,
    string Product,
    string OriginalFile,
    bool HasEngine,
    DateTime Written = default,
    long Length = 0,
    bool BrokenSignature = false);
