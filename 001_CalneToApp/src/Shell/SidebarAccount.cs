/*
 * Builds the account row: a caller-supplied face beside a Black title and an optional second line.
 * Picked and the base's hover state feed Paint, which recolours background, title and line
 * together. Setting Picked to a new value repaints at once.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using CalneTo.Core.Languages;

namespace CalneTo.App.Shell;

/// <summary>
/// The account row: a face, the title in Black and an optional line
/// underneath in Heavy.
/// </summary>
public sealed class SidebarAccount : SidebarButton
{
  private readonly Grid _row;
  private readonly TextBlock _title;
  private readonly TextBlock? _line;
  private bool _picked;

  /// <summary>
  /// The face is added straight into the grid, so it must not already have a parent.
  /// </summary>
  public SidebarAccount(string title, string? line, UIElement face)
  {
    _title = Words(title, "SXTextBlackFont", 15);

    var words = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
    words.Children.Add(_title);

    // Without a line only the title is stacked, and _line stays null for Paint to skip.
    if (line is not null)
    {
      _line = Words(line, "SXTextHeavyFont", 12.5);
      words.Children.Add(_line);
    }

    _row = new Grid
    {
      Height = 52,
      Padding = new Thickness(8, 0, 8, 0),
      CornerRadius = new CornerRadius(12),
      ColumnSpacing = 10,
    };
    _row.ColumnDefinitions.Add(
      new ColumnDefinition { Width = GridLength.Auto });
    _row.ColumnDefinitions.Add(
      new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

    _row.Children.Add(face);
    Grid.SetColumn(words, 1);
    _row.Children.Add(words);

    Content = _row;
    ToolTipService.SetToolTip(this, Lang.T("Your profile"));
  }

  /// <summary>
  /// Whether the row is drawn as picked: tinted, with the line underneath
  /// brought up in contrast.
  /// </summary>
  public bool Picked
  {
    get => _picked;
    set
    {
      if (_picked == value)
      {
        return;
      }

      _picked = value;
      Paint();
    }
  }

  protected override void Paint()
  {
    bool active = WindowFront.Active;

    _row.Background = _picked
      ? active
        ? Theme.Brush(this, "SXBrandTintBrush")
        : Theme.Brush(this, "SXLineBrush")
      : Hovering
        ? Theme.Wash(this, "SXText", 0.06)
        : Theme.Clear;

    // The title takes the brand ink only when picked and WindowFront.Active both hold; otherwise
    // it keeps the plain text brush.
    _title.Foreground = _picked && active
      ? Theme.Brush(this, "SXBrandInkBrush")
      : Theme.Brush(this, "SXTextBrush");

    if (_line is not null)
    {
      _line.Foreground =
        Theme.Brush(this, _picked ? "SXText2Brush" : "SXText3Brush");
    }
  }
}
