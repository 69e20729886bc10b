/*
 * Names seven caption kinds; On, listed first, is the default value.
 */
namespace CalneTo.Core.Kip;

public enum CaptionKind { On, Yours, Free, Price, Opens, Gate, Warrior }
