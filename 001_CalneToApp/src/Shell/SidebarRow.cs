/*
 * Builds one navigation row and the thin divider placed between row groups. The constructor lays
 * out a three-column grid of icon tile, name and optional shortcut badge once. After that, only
 * Paint changes brushes, fonts and the badge's opacity. Paint reads Selected, Hovering and
 * WindowFront.Active, so every visual state is recomputed together. Setting Selected to a new
 * value repaints at once.
 */
using System;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using CalneTo.Core.Languages;

namespace CalneTo.App.Shell;

/// <summary>
/// One place in the sidebar: an icon tile, the place's name and, when it has
/// one, its keyboard shortcut.
/// </summary>
public sealed class SidebarRow : SidebarButton
{
  /// <summary>
  /// The grid that carries the row's background; Paint recolours it for the selected and hover
  /// states.
  /// </summary>
  private readonly Grid _row;
  private readonly Border _tile;
  private readonly FontIcon _icon;
  private readonly TextBlock _name;
  /// <summary>
  /// Null when the row was built without keys, so Paint must check it before touching the badge.
  /// </summary>
  private readonly Border? _keys;
  private bool _selected;

  public Place Place { get; }

  public SidebarRow(Place place, string? keys = null)
  {
    Place = place;
    Margin = new Thickness(0, 2, 0, 2);

    _icon = new FontIcon
    {
      Glyph = Places.Glyph(place),
      FontSize = 14,
      FontWeight = FontWeights.SemiBold,
      FontFamily = new FontFamily("Segoe Fluent Icons,Segoe MDL2 Assets"),
      HorizontalAlignment = HorizontalAlignment.Center,
      VerticalAlignment = VerticalAlignment.Center,
    };

    _tile = new Border
    {
      Width = 26,
      Height = 26,
      CornerRadius = new CornerRadius(7),
      Child = _icon,
      VerticalAlignment = VerticalAlignment.Center,
    };

    _name = Words(Places.Title(place), "SXTextHeavyFont", 15.5);

    _row = new Grid
    {
      Height = 40,
      Padding = new Thickness(7, 0, 7, 0),
      CornerRadius = new CornerRadius(10),
      ColumnSpacing = 11,
    };
    // The tile and the badge take their own width and the name gets whatever width remains between
    // them.
    _row.ColumnDefinitions.Add(
      new ColumnDefinition { Width = GridLength.Auto });
    _row.ColumnDefinitions.Add(
      new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
    _row.ColumnDefinitions.Add(
      new ColumnDefinition { Width = GridLength.Auto });

    _row.Children.Add(_tile);
    Grid.SetColumn(_name, 1);
    _row.Children.Add(_name);

    // The shortcut lives to the right of the name.
    if (keys is not null)
    {
      _keys = new Border
      {
        Height = 20,
        Padding = new Thickness(5, 0, 5, 0),
        CornerRadius = new CornerRadius(6),
        BorderThickness = new Thickness(1),
        VerticalAlignment = VerticalAlignment.Center,
        // Hidden until the row is hovered, fading in and out over 150ms.
        Opacity = 0,
        OpacityTransition =
          new ScalarTransition { Duration = TimeSpan.FromMilliseconds(150) },
        Child = Words(keys, "SXTextHeavyFont", 12),
      };
      Grid.SetColumn(_keys, 2);
      _row.Children.Add(_keys);

      // With keys "Ctrl+1" the tooltip reads the title followed by " (Ctrl+1)"; a row without keys
      // gets no tooltip at all.
      ToolTipService.SetToolTip(this, $"{Places.Title(place)} ({keys})");
    }

    Content = _row;
    // The automation name is the bare title, without the shortcut.
    AutomationProperties.SetName(this, Places.Title(place));
  }

  /// <summary>
  /// The selected row gets a tinted background and its name in Black.
  /// </summary>
  public bool Selected
  {
    get => _selected;
    set
    {
      // Skipping an unchanged value avoids a needless repaint.
      if (_selected == value)
      {
        return;
      }

      _selected = value;
      Paint();
    }
  }

  protected override void Paint()
  {
    // When WindowFront.Active is false, a selected row swaps the brand brushes for neutral ones.
    bool active = WindowFront.Active;
    Brush ink = active
      ? Theme.Brush(this, "SXBrandInkBrush")
      : Theme.Brush(this, "SXTextBrush");

    // Selection wins over hover. A selected row gets the brand tint, or SXLineBrush when not
    // active. An unselected row gets a 0.06 SXText wash while hovered, else Theme.Clear.
    _row.Background = _selected
      ? active
        ? Theme.Brush(this, "SXBrandTintBrush")
        : Theme.Brush(this, "SXLineBrush")
      : Hovering
        ? Theme.Wash(this, "SXText", 0.06)
        : Theme.Clear;

    _tile.Background = _selected
      ? active
        ? Theme.Wash(this, "SXBrand", 0.24)
        : Theme.Wash(this, "SXText", 0.08)
      : Theme.Brush(this, "SXLineSoftBrush");

    _icon.Foreground = _selected ? ink : Theme.Brush(this, "SXText2Brush");
    _name.Foreground = _selected ? ink : Theme.Brush(this, "SXTextBrush");

    // The selected name is written in Black.
    _name.FontFamily = (FontFamily)Application.Current.Resources[
      _selected ? "SXTextBlackFont" : "SXTextHeavyFont"];
    _name.FontWeight = _selected ? FontWeights.Black : FontWeights.ExtraBold;

    if (_keys is not null)
    {
      _keys.BorderBrush = Theme.Brush(this, "SXLineBrush");
      ((TextBlock)_keys.Child).Foreground = Theme.Brush(this, "SXText3Brush");
      // Changing opacity here is what runs the 150ms transition, so the badge fades rather than
      // snapping.
      _keys.Opacity = Hovering ? 1 : 0;
    }
  }
}

/// <summary>
/// The 1px line between groups of sidebar rows.
/// </summary>
public static class SidebarHairline
{
  public static Border Make()
  {
    var line = new Border
    {
      Height = 1,
      Margin = new Thickness(8, 6, 8, 6),
      Background = Theme.Get("SXLineSoftBrush"),
    };

    // The Raw view keeps this decorative line out of the control and content views that screen
    // readers walk.
    AutomationProperties.SetAccessibilityView(line, AccessibilityView.Raw);
    return line;
  }
}
