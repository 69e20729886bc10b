/*
 * Why support's emergency code was turned down, as the code sheet reads it from an answer.
 */
namespace CalneTo.Core.Protect;

/// <summary>Why a typed code was refused: a code that isn't right, or one longer than a code can be.</summary>
public enum EmergencyRefused { WrongPhrase, PhraseTooLong }
