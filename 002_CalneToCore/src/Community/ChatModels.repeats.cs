/*
 * Repeat of CommunityMutationKind (the one built is in Community.cs), cut from ChatModels.cs so
 * the type is declared once; kept in the tree, out of the build (README).
 */
namespace CalneTo.Core.Community;

/// <summary>How a message already shown was changed.</summary>
public enum CommunityMutationKind { Edited, Tombstoned, Hidden, Deleted }
