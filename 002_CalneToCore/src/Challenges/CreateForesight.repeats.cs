/*
 * Repeat of StartPick (the one built is in NewChallengeEngine.cs), cut from CreateForesight.cs so
 * the type is declared once; kept in the tree, out of the build (README).
 */
namespace CalneTo.Core.Challenges;

public enum StartPick { Now, Custom }
