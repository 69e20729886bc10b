/*
 * Two small helpers for building element trees in one expression: Tap sets up an element and
 * hands it back, Add puts a child in a grid and hands the grid back, so children chain.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace CalneTo.App.Journey;

/// <summary>Builds element trees in one expression.</summary>
internal static class Fluent
{
    /// <summary>Runs <paramref name="set"/> on the element and returns it.</summary>
    public static T Tap<T>(this T element, Action<T> set)
    {
        set(element);
        return element;
    }

    /// <summary>Adds a child to the grid and returns the grid.</summary>
    public static Grid Add(this Grid grid, UIElement child)
    {
        grid.Children.Add(child);
        return grid;
    }
}
