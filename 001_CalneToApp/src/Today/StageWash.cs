namespace CalneTo.App.Today;

/// <summary>The Stage's wash.</summary>
public enum StageWash { On, Off, Paused, Strict }

/// <summary>The Switch's modes.</summary>
public enum SwitchMode { Off, On, Strict }
