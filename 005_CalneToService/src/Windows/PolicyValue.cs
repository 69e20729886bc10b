/*
 * One browser policy value: the key it sits under, its name and the value written, a number or a
 * text.
 */
using System.Globalization;

namespace CalneTo.Service.Windows;

/// <summary>A policy value under HKLM: a DWORD when the value is a number, a string otherwise.</summary>
internal sealed record PolicyValue(string Key, string Name, object Value)
{
    /// <summary>Whether it is written as a DWORD.</summary>
    public bool IsNumber => Value is int;

    /// <summary>The value as text, as the registry's value reads back through ToString.</summary>
    public string Text => Convert.ToString(Value, CultureInfo.InvariantCulture) ?? "";
}
