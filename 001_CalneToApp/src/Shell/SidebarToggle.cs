/*
 * Builds the show/hide sidebar button and its small window glyph. Shown drives both the wording
 * and the drawing. Its setter first refreshes the automation name and tooltip through Words, then
 * repaints. The constructor calls Words once, so the initial state is labelled before any change.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using CalneTo.Core.Languages;

namespace CalneTo.App.Shell;

/// <summary>
/// The two-state glyph for showing and hiding the sidebar: a window drawn as a
/// rounded frame with a divider on its lead edge, the pane behind the divider
/// filled while the sidebar is shown.
/// </summary>
public sealed class SidebarToggle : SidebarButton
{
  /// <summary>The shortcut as the tooltip shows it.</summary>
  public const string Keys = "Ctrl+Alt+S";

  private readonly Border _wash;
  private readonly Border _frame;
  private readonly Border _pane;
  private readonly Border _divider;
  /// <summary>
  /// Starts true, matching the label the constructor sets.
  /// </summary>
  private bool _shown = true;

  public SidebarToggle()
  {
    Width = 36;
    Height = 32;
    HorizontalAlignment = HorizontalAlignment.Left;
    VerticalAlignment = VerticalAlignment.Center;

    CornerRadius = new CornerRadius(8);

    // The frame and the divider are always drawn; the pane left of the
    // divider fills while the sidebar is shown.
    _pane = new Border
    {
      Width = 6,
      HorizontalAlignment = HorizontalAlignment.Left,
      CornerRadius = new CornerRadius(2, 0, 0, 2),
    };

    // The frame fills the 18 by 15 glyph, and the pane sits inside its 1.5 border, spanning x 1.5
    // to 7.5.
    _frame = new Border
    {
      CornerRadius = new CornerRadius(3.5),
      BorderThickness = new Thickness(1.5),
      Child = _pane,
    };

    // As the later child, the divider is drawn on top of the frame at x 6 to 7.5, covering the
    // pane's right edge.
    _divider = new Border
    {
      Width = 1.5,
      HorizontalAlignment = HorizontalAlignment.Left,
      Margin = new Thickness(6, 0, 0, 0),
    };

    var glyph = new Grid
    {
      Width = 18,
      Height = 15,
      HorizontalAlignment = HorizontalAlignment.Center,
      VerticalAlignment = VerticalAlignment.Center,
    };
    glyph.Children.Add(_frame);
    glyph.Children.Add(_divider);

    _wash = new Border
    {
      CornerRadius = new CornerRadius(8),
      Child = glyph,
    };

    Content = _wash;

    // This is only reported to automation; the class itself handles no keys.
    AutomationProperties.SetAcceleratorKey(this, "Control+Alt+S");
    Words();
  }

  /// <summary>True while the sidebar is shown: the label flips and so does the pane.</summary>
  public bool Shown
  {
    get => _shown;
    set
    {
      if (_shown == value)
      {
        return;
      }

      _shown = value;
      Words();
      Paint();
    }
  }

  /// <summary>
  /// The name and the tooltip follow the state.
  /// </summary>
  private void Words()
  {
    string word = _shown ? Lang.T("Hide sidebar") : Lang.T("Show sidebar");
    AutomationProperties.SetName(this, word);
    ToolTipService.SetToolTip(this, $"{word} ({Keys})");
  }

  protected override void Paint()
  {
    var ink = WindowFront.Active
      ? Theme.Brush(this, "SXText2Brush")
      : Theme.Brush(this, "SXText3Brush");

    _frame.BorderBrush = ink;
    _divider.Background = ink;

    // While hidden, the pane is cleared and only the outline and the divider remain.
    _pane.Background = _shown
      ? Theme.Wash(this, "SXText", 0.22)
      : Theme.Clear;

    _wash.Background = Hovering
      ? Theme.Wash(this, "SXText", 0.08)
      : Theme.Clear;
  }
}
