/*
 * Turns a string into a QR code drawn as a single vector Path of square modules on a white plate
 * of fixed size. The generator's module matrix is trimmed of an outer band, scaled to a
 * whole-pixel step and centred. The plate carries the label for accessibility.
 */
using QRCoder;
using CalneTo.Core.Languages;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;

namespace CalneTo.App.Shell;

/// <summary>
/// Draws a QR code as vector geometry on a white rounded plate, so a phone camera can read it.
/// </summary>
public static class QRCode {
  /// <summary>
  /// Encodes the text with medium error correction and draws the modules as squares, centred on a plate
  /// of the given size, with the label as its accessible name.
  /// </summary>
  public static UIElement Draw(string text, double size, string label) {
    using var generator = new QRCodeGenerator();
    using var data = generator.CreateQrCode(text, QRCodeGenerator.ECCLevel.M);
    var modules = data.ModuleMatrix.Count;

    // Skip the quiet zone the generator adds around the code; the plate supplies its own.
    const int margin = 3;
    // With margin 3, a matrix of 31 modules leaves 25 cells to draw.
    var cells = modules - 2 * margin;

    // Whole-pixel module size so the squares stay crisp, centred on the plate.
    var step = Math.Max(1, Math.Floor((size - 8) / cells));
    // For size 108 and 25 cells, step is floor(100 / 25) = 4, span 100 and offset round(8 / 2) =
    // 4; step never drops below 1, however long the text.
    var span = step * cells;
    var offset = Math.Round((size - span) / 2);

    var group = new GeometryGroup { FillRule = FillRule.Nonzero };
    for (var row = 0; row < cells; row++) {
      for (var col = 0; col < cells; col++) {
        // Indices are shifted by margin to read the inner part of the matrix, and every dark
        // module goes into one geometry group drawn by one Path.
        if (data.ModuleMatrix[row + margin][col + margin]) {
          group.Children.Add(new RectangleGeometry {
            Rect = new Windows.Foundation.Rect(offset + col * step, offset + row * step, step, step)
          });
        }
      }
    }

    // A white plate keeps the code readable in dark mode too.
    var plate = new Grid {
      Width = size,
      Height = size,
      CornerRadius = new CornerRadius(10),
      Background = new SolidColorBrush(Colors.White),
      BorderThickness = new Thickness(1),
      BorderBrush = Theme.Get("SXLineBrush")
    };
    plate.Children.Add(new Microsoft.UI.Xaml.Shapes.Path {
      Data = group,

      // Dark ink for the modules.
      Fill = new SolidColorBrush(Windows.UI.Color.FromArgb(0xFF, 0x19, 0x17, 0x1F))
    });

    // The name is set on the returned plate, the element the caller adds, so the whole code is
    // announced once.
    AutomationProperties.SetName(plate, label);
    return plate;
  }
}
