/*
 * Repeat of FriendsKind (the one built is in FriendsModels.cs), cut from FriendsState.cs so the
 * type is declared once; kept in the tree, out of the build (README).
 */
namespace CalneTo.Core.Journey.Friends;

/// <summary>The four soft-launch facts; only On ever connects (§14.6.5).</summary>
public enum FriendsKind { Off, Unknown, Guest, On }
