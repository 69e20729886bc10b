namespace CalneTo.Core.Languages;

/// <summary>Ported from LanguageCatalog.swift — how many parts a count is.</summary>
public enum PluralCategory { Zero, One, Two, Few, Many, Other }
