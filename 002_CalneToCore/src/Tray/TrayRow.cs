/*
 * One safeguard row of the tray panel: its name, its value and the tone the value is drawn in.
 */
namespace CalneTo.Core.Tray;

/// <summary>One row of the tray panel, such as "Adult sites · Blocked".</summary>
public sealed record TrayRow(string Label, string Value, TrayTone Tone);
