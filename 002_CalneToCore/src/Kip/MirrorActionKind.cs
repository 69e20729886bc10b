/*
 * Lists the kinds of mirror action in a fixed order; the first, TakeOff, is the default value.
 */
namespace CalneTo.Core.Kip;

public enum MirrorActionKind
{
    /// <summary>Strict off, or this one while the lock holds another.</summary>
    TakeOff,
    /// <summary>This warrior is worn by another account — Free falls back now.</summary>
    Wear,
    /// <summary>Free cannot carry Instant Wake, Hide OS Apps, Standard, or four sites.</summary>
    Warrior,
    /// <summary>Free ends at seven — unlock is the one answer that gets it back to Lifetime.</summary>
    Opens,
    /// <summary>Free ends with no date to open it.</summary>
    Gate,
    /// <summary>Lifetime ended; nothing here runs.</summary>
    Closed,
    /// <summary>A promise it makes, on the mark that asks for it.</summary>
    Save,

    /// <summary>
    /// Buy is the only member without its own summary; because it follows Save, its value is 7.
    /// </summary>
    Buy,
}
