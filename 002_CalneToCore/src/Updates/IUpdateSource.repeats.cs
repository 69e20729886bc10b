/*
 * Repeat of InstallCountAnswer and InstallCountKind (the ones built are in InstallCountReport.cs),
 * cut from IUpdateSource.cs so the type is declared once; kept in the tree, out of the build
 * (README).
 */
namespace CalneTo.Core.Updates;

public enum InstallCountAnswer { Accepted, Refused, Later, Offline }

public enum InstallCountKind { Install, Protected }
