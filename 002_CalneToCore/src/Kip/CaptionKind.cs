/*
 * Names eight caption kinds; On, listed first, is the default value. Out is a piece no longer
 * on offer.
 */
namespace CalneTo.Core.Kip;

public enum CaptionKind { On, Yours, Free, Price, Opens, Gate, Warrior, Out }
