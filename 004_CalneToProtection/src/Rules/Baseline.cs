/*
 * Reads the bundle embedded in the assembly and returns it through RuleBundle.FromSealedBaseline.
 * It throws when the resource is missing.
 */
using System.Reflection;
using CalneTo.Core.Rules;

namespace CalneTo.Protection.Rules;

/// <summary>
/// The baseline rule bundle compiled into the assembly — a <c>.sxrb</c> bundle,
/// embedded and sealed at load.
///
/// It is what fills in when nothing better has: a box with no downloaded bundle,
/// or one older than this.
/// </summary>
public static class Baseline
{
    public static RuleBundle Load()
    {
        using var stream = typeof(Baseline).Assembly.GetManifestResourceStream("CalneTo.baseline.sxrb")
            ?? throw new InvalidOperationException("The baseline rule bundle isn't built into this assembly.");
        // The buffer is sized from the stream's length up front, so the copy doesn't reallocate.
        using var buffer = new MemoryStream((int)stream.Length);
        stream.CopyTo(buffer);
        return RuleBundle.FromSealedBaseline(buffer.ToArray());
    }
}
