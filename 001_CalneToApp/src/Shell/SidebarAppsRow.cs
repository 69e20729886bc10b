/*
 * Builds the sidebar row that offers the app's other versions, and draws the small store marks it
 * shows. The constructor stacks a title over one mark-and-name pair per entry in GetApps.Stores.
 * It also attaches a flyout holding GetApps' install card. The flyout's Opened and Closed events
 * set _open and repaint, so the row keeps its wash while the card is showing. StoreMark turns each
 * platform's stored 24-unit path data into filled shapes scaled into a square of the requested
 * size.
 */
using System.Collections.Generic;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Path = Microsoft.UI.Xaml.Shapes.Path;
using Windows.UI;

namespace CalneTo.App.Shell;

/// <summary>
/// The account-box "Get App" row - a phone icon tile and the store names -
/// opening the install-card flyout.
/// </summary>
public sealed class SidebarAppsRow : SidebarButton
{
  private readonly Grid _row;
  private readonly Border _tile;
  private readonly FontIcon _phone;
  private readonly TextBlock _title;
  /// <summary>
  /// Holds every store-name text block so Paint can recolour them; the marks keep their fixed
  /// colours and are not repainted.
  /// </summary>
  private readonly List<TextBlock> _names = new();
  private bool _open;

  public SidebarAppsRow()
  {
    _phone = new FontIcon
    {
      Glyph = "\uE8EA",
      FontSize = 16,
      FontWeight = FontWeights.SemiBold,
      FontFamily = new FontFamily("Segoe Fluent Icons,Segoe MDL2 Assets"),
    };

    _tile = new Border
    {
      Width = 32,
      Height = 32,
      CornerRadius = new CornerRadius(9),
      Child = _phone,
      VerticalAlignment = VerticalAlignment.Center,
    };

    _title = Words(GetApps.Row, "SXTextBlackFont", 15);

    var marks = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 9 };

    // One pair per store entry. An empty list leaves the title above an empty marks panel.
    foreach ((StoreMark.Platform platform, string name) in GetApps.Stores)
    {
      // Each store's mark in its own colours, beside its name.
      var mark = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
      // Because live is true, the mark uses its own colours and the null ink is never read.
      mark.Children.Add(StoreMark.Draw(platform, 13, live: true, ink: null));

      var store = Words(name, "SXTextHeavyFont", 12.5);
      _names.Add(store);
      mark.Children.Add(store);

      marks.Children.Add(mark);
    }

    var words = new StackPanel { Spacing = 3, VerticalAlignment = VerticalAlignment.Center };
    words.Children.Add(_title);
    words.Children.Add(marks);

    _row = new Grid
    {
      Height = 52,
      Padding = new Thickness(8, 0, 8, 0),
      CornerRadius = new CornerRadius(12),
      ColumnSpacing = 10,
    };
    _row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
    _row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

    _row.Children.Add(_tile);
    Grid.SetColumn(words, 1);
    _row.Children.Add(words);

    Content = _row;
    ToolTipService.SetToolTip(this, GetApps.Title);
    AutomationProperties.SetName(this, GetApps.Row);

    // The flyout opens beside the row's right edge, aligned with its bottom.
    Flyout = new Flyout
    {
      Placement = FlyoutPlacementMode.RightEdgeAlignedBottom,
      Content = GetApps.Card("windows-sidebar", true),
      FlyoutPresenterStyle = GetApps.PresenterStyle(),
    };
    // Repainting on both events is what brings the wash on and off with the card; without them the
    // row would follow only the pointer.
    Flyout.Opened += (_, _) => { _open = true; Paint(); };
    Flyout.Closed += (_, _) => { _open = false; Paint(); };
  }

  protected override void Paint()
  {
    // Open and hovered give the same 0.06 SXText wash; the other brushes do not depend on either
    // state.
    _row.Background = _open || Hovering ? Theme.Wash(this, "SXText", 0.06) : Theme.Clear;
    _tile.Background = Theme.Brush(this, "SXLineSoftBrush");
    _phone.Foreground = Theme.Brush(this, "SXText2Brush");
    _title.Foreground = Theme.Brush(this, "SXTextBrush");

    foreach (var store in _names)
    {
      store.Foreground = Theme.Brush(this, "SXText3Brush");
    }
  }
}

/// <summary>
/// The store marks, drawn from 24-unit paths: in their brand colours while
/// live, otherwise in a single ink.
/// </summary>
public static class StoreMark
{
  /// <summary>
  /// Every member has an entry in Art; any other value cast to Platform makes the lookup in Draw
  /// throw KeyNotFoundException.
  /// </summary>
  public enum Platform { Android, IPhone, Windows }

  /// <summary>
  /// size is the side of the drawn square; a size of 13 scales the 24-unit art by 13/24, about
  /// 0.54.
  /// </summary>
  public static UIElement Draw(Platform platform, double size, bool live, Brush? ink = null)
  {
    // The 24 by 24 grid fixes the coordinate space the path data is written in, so the Viewbox
    // scales all paths together.
    var art = new Grid { Width = 24, Height = 24 };

    // Paths are added in array order, so a later path paints over an earlier one where they
    // overlap.
    foreach ((string data, uint rgb) in Art[platform])
    {
      // Each string is parsed into a fresh Geometry. When live, the 0xRRGGBB value is split by
      // shifting and cutting to the low byte: 0xAABBCC gives red 0xAA, green 0xBB and blue 0xCC,
      // at full alpha. When not live, every path gets ink, or SXDisabledBrush if ink is null.
      art.Children.Add(new Path
      {
        Data = (Geometry)XamlBindingHelper.ConvertValue(typeof(Geometry), data),
        Fill = live
          ? new SolidColorBrush(Color.FromArgb(255, (byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb))
          : ink ?? Theme.Get("SXDisabledBrush"),
      });
    }

    // The Viewbox's default Uniform stretch keeps the square art undistorted at any size.
    var mark = new Viewbox
    {
      Width = size,
      Height = size,
      Child = art,
      VerticalAlignment = VerticalAlignment.Center,
    };

    AutomationProperties.SetAccessibilityView(mark, AccessibilityView.Raw);
    return mark;
  }

  /// Each mark's paths with their colours: Google Play 4285F4/34A853/FBBC04/
  /// EA4335, App Store 0D96F6, Windows 0078D4.
  private static readonly Dictionary<Platform, (string Data, uint Rgb)[]> Art = new()
  {
    [Platform.Android] = new[]
    {
      ("M1.337.924a1.486 1.486 0 0 0-.112.568v21.017c0 .217.045.419.124.6l11.155-11.087L1.337.924z", 0x4285F4u),
      ("M13.544 10.989l3.258-3.238L3.45.195a1.466 1.466 0 0 0-.946-.179l11.04 10.973z", 0x34A853u),
      ("M22.018 13.298l-3.919 2.218-3.515-3.493 3.543-3.521 3.891 2.202a1.49 1.49 0 0 1 0 2.594z", 0xFBBC04u),
      ("M13.544 13.056l-11 10.933c.298.036.612-.016.906-.183l13.324-7.54-3.23-3.21z", 0xEA4335u),
    },
    [Platform.IPhone] = new[]
    {
      ("M8.8086 14.9194l6.1107-11.0368c.0837-.1513.1682-.302.2437-.4584.0685-.142.1267-.2854.1646-.4403.0803-.3259.0588-.6656-.066-.9767-.1238-.3095-.3417-.5678-.6201-.7355a1.4175 1.4175 0 0 0-.921-.1924c-.3207.043-.6135.1935-.8443.4288-.1094.1118-.1996.2361-.2832.369-.092.1463-.175.2979-.259.4492l-.3864.6979-.3865-.6979c-.0837-.1515-.1667-.303-.2587-.4492-.0837-.1329-.1739-.2572-.2835-.369-.2305-.2353-.5233-.3857-.844-.429a1.4181 1.4181 0 0 0-.921.1926c-.2784.1677-.4964.426-.6203.7355-.1246.311-.1461.6508-.066.9767.038.155.0962.2984.1648.4403.0753.1564.1598.307.2437.4584l1.248 2.2543-4.8625 8.7825H2.0295c-.1676 0-.3351-.0007-.5026.0092-.1522.009-.3004.0284-.448.0714-.3108.0906-.5822.2798-.7783.548-.195.2665-.3006.5929-.3006.9279 0 .3352.1057.6612.3006.9277.196.2683.4675.4575.7782.548.1477.043.296.0623.4481.0715.1675.01.335.009.5026.009h13.0974c.0171-.0357.059-.1294.1-.2697.415-1.4151-.6156-2.843-2.0347-2.843zM3.113 18.5418l-.7922 1.5008c-.0818.1553-.1644.31-.2384.4705-.067.1458-.124.293-.1611.452-.0785.3346-.0576.6834.0645 1.0029.1212.3175.3346.583.607.7549.2727.172.5891.2416.9013.1975.3139-.044.6005-.1986.8263-.4402.1072-.1148.1954-.2424.2772-.3787.0902-.1503.1714-.3059.2535-.4612L6 19.4636c-.0896-.149-.9473-1.4704-2.887-.9218m20.5861-3.0056a1.4707 1.4707 0 0 0-.779-.5407c-.1476-.0425-.2961-.0616-.4483-.0705-.1678-.0099-.3352-.0091-.503-.0091H18.648l-4.3891-7.817c-.6655.7005-.9632 1.485-1.0773 2.1976-.1655 1.0333.0367 2.0934.546 3.0004l5.2741 9.3933c.084.1494.167.299.2591.4435.0837.131.1739.2537.2836.364.231.2323.5238.3809.8449.4232.3192.0424.643-.0244.9217-.1899.2784-.1653.4968-.4204.621-.7257.1246-.3072.146-.6425.0658-.9641-.0381-.1529-.0962-.2945-.165-.4346-.0753-.1543-.1598-.303-.2438-.4524l-1.216-2.1662h1.596c.1677 0 .3351.0009.5029-.009.1522-.009.3007-.028.4483-.0705a1.4707 1.4707 0 0 0 .779-.5407A1.5386 1.5386 0 0 0 24 16.452a1.539 1.539 0 0 0-.3009-.9158Z", 0x0D96F6u),
    },
    [Platform.Windows] = new[]
    {
      ("M2.5 2.5h9v9h-9zM12.5 2.5h9v9h-9zM2.5 12.5h9v9h-9zM12.5 12.5h9v9h-9z", 0x0078D4u),
    },
  };
}
