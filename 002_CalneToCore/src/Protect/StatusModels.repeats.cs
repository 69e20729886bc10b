/*
 * Repeat of BlockList (the one built is in SiteList.cs), cut from StatusModels.cs so the type is
 * declared once; kept in the tree, out of the build (README).
 */
namespace CalneTo.Core.Protect;

/// <summary>Which list a line is for.</summary>
public enum BlockList { Sites, Words }
