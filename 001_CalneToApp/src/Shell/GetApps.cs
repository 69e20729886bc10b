/*
 * Assembles the "get the app" card as a tree of WinUI elements built in code. Card derives one
 * campaign-tagged download address and uses it for the QR hero and the footer. It then adds one
 * row per entry from Apps, and AppRow turns each entry into a plain dimmed row or a button,
 * depending on whether it has a link. The row and footer buttons share Follow, which starts the
 * browser launch and then closes every open popup on the same XamlRoot. PresenterStyle supplies
 * the flyout frame the card is shown in.
 */
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using CalneTo.Core.Languages;
using CalneTo.Core.Me;

namespace CalneTo.App.Shell;

/// <summary>
/// The "get the app" card: a headline, a QR code for the download page, one row per platform that opens
/// its store in the browser, and a footer link to the full device list.
/// </summary>
public static class GetApps {
  /// <summary>The label of the entry that opens the card.</summary>
  public static string Row => Lang.T("Get the phone app");

  /// <summary>CalneTo on every device.</summary>
  public static string Title => Lang.T("CalneTo on every device");
  /// <summary>Sign in with the same account and your streak comes along.</summary>
  public static string Line => Lang.T("Sign in with the same account and your streak comes along.");

  /// <summary>
  /// These captions are used only inside the card, and each goes through Lang.T every time it is
  /// read rather than once.
  /// </summary>
  static string ScanTitle => Lang.T("Scan with your phone");
  static string ScanLine => Lang.T("Your phone’s camera opens the right store.");
  static string Soon => Lang.T("Coming soon");
  static string Opens => Lang.T("Opens in your browser");
  static string IPhone => Lang.T("iPhone");

  /// <summary>The phone stores, each with its display name.</summary>
  public static (StoreMark.Platform platform, string name)[] Stores =>
    [(StoreMark.Platform.Android, "Android"), (StoreMark.Platform.IPhone, IPhone)];

  /// <summary>
  /// The card itself: an optional headline, the QR code with its caption, one row per platform and the footer link,
  /// all tagged with the given campaign.
  /// </summary>
  public static UIElement Card(string campaign = "windows-sidebar", bool head = true) {
    // One address feeds both the QR code and the footer, so both carry the same campaign tag; the
    // platform rows build their own links from the campaign in Apps.
    var site = GetCalneTo.For(campaign);

    var stack = new StackPanel {
      Width = 352,
      Padding = new Thickness(8)
    };

    // Headline and the line under it.
    var headText = new StackPanel {
      Spacing = 5,
      Padding = new Thickness(10, 10, 10, 8)
    };
    headText.Children.Add(Kit.Nunito(Title, 19, FontWeights.Black, "SXTextBrush", false));
    headText.Children.Add(Kit.Nunito(Line, 13, FontWeights.Bold, "SXText3Brush", true));
    // The headline is always built but only attached when head is true; otherwise the card starts
    // with the QR hero.
    if (head) {
      stack.Children.Add(headText);
    }

    var scan = new StackPanel {
      Spacing = 4,
      VerticalAlignment = VerticalAlignment.Center
    };
    scan.Children.Add(Kit.Nunito(ScanTitle, 15, FontWeights.Black, "SXTextBrush", false));
    scan.Children.Add(Kit.Nunito(ScanLine, 12.5, FontWeights.Bold, "SXText3Brush", true));

    // The QR plate sits in an auto-width first column, and the scan captions take the star column
    // with whatever width the card leaves.
    var hero = new Grid {
      ColumnSpacing = 14,
      Padding = new Thickness(12),
      CornerRadius = new CornerRadius(14),
      Margin = new Thickness(4, 4, 4, 6),
      Background = Theme.Get("SXPageBrush")
    };
    hero.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
    hero.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
    // The code encodes the full campaign address, while its accessible name reads the short
    // download address; the 108-square plate stays in column 0 by default.
    hero.Children.Add(QRCode.Draw(site.AbsoluteUri, 108, Lang.F("A code that opens {0}", "download.example/get")));
    Grid.SetColumn(scan, 1);
    hero.Children.Add(scan);
    stack.Children.Add(hero);

    // Rows come out in the order Apps lists them, and the footer is always added last, under its
    // own top border.
    foreach (var app in Apps(campaign)) {
      stack.Children.Add(AppRow(app));
    }
    stack.Children.Add(Foot(site));
    return stack;
  }

  /// <summary>The four platform rows, each with its store mark or icon, its place and its link.</summary>
  static App[] Apps(string campaign) => [
    new App(Mark: StoreMark.Platform.Android, Glyph: null, Name: "Android", Place: "Google Play", GetCalneTo.Play(campaign)),
    new App(Mark: StoreMark.Platform.IPhone, Glyph: null, Name: IPhone, Place: "App Store", GetCalneTo.AppStore(campaign)),
    new App(Mark: null, Glyph: "\uE774", Name: Lang.T("Other computers"), Place: Lang.T("Chrome, Edge and Firefox"), GetCalneTo.For(campaign)),
    new App(Mark: null, Glyph: "\uE7F8", Name: "Mac", Place: Lang.T("Desktop app"), GetCalneTo.For(campaign)),
  ];

  /// <summary>One platform row: a store mark or an icon glyph, its name, where it comes from, and its link.</summary>
  sealed record App(StoreMark.Platform? Mark, string? Glyph, string Name, string Place, Uri Link);

  /// <summary>Opens the link in the browser and closes any open popups.</summary>
  static void Follow(FrameworkElement from, Uri link) {
    // The launch is started and not awaited, so the popups close at once rather than after the
    // browser opens, and the launch result is dropped.
    _ = Windows.System.Launcher.LaunchUriAsync(link);

    // Dismiss the card once the link is opened.
    foreach (var popup in VisualTreeHelper.GetOpenPopupsForXamlRoot(from.XamlRoot)) {
      // Every open popup on the element's XamlRoot is closed, not only the one holding the card,
      // so from must still be in the visual tree at click time for XamlRoot to be set.
      popup.IsOpen = false;
    }
  }

  /// <summary>
  /// One row: the mark on a plate, the name and place, and an arrow when it has a link or a "Coming soon" badge
  /// when it has none. A row with a link is a button that opens it.
  /// </summary>
  static UIElement AppRow(App app) {
    // A row counts as live only when it has a link; this one flag picks the mark's colour, the
    // plate's border and fill, the name's brush, arrow or badge, and whether the row becomes a
    // button.
    var live = app.Link != null;

    // A store mark for a known platform, otherwise an icon glyph.
    UIElement mark;
    // Mark takes precedence over Glyph: an entry with a platform ignores its glyph, and one
    // without uses the glyph in Segoe Fluent Icons, falling back to Segoe MDL2 Assets.
    if (app.Mark is StoreMark.Platform platform) {
      // A Windows mark is drawn at 17 and every other platform at 19, both inside the 36 by 36
      // plate.
      mark = StoreMark.Draw(platform, platform == StoreMark.Platform.Windows ? 17 : 19, live);
    }
    else {
      mark = new FontIcon {
        Glyph = app.Glyph,
        FontSize = 16,
        FontWeight = FontWeights.SemiBold,
        FontFamily = new FontFamily("Segoe Fluent Icons,Segoe MDL2 Assets"),
        Foreground = Theme.Get(live ? "SXText2Brush" : "SXDisabledBrush")
      };
    }

    var plate = new Border {
      Width = 36,
      Height = 36,
      CornerRadius = new CornerRadius(10),
      BorderThickness = new Thickness(live ? 1 : 0),
      BorderBrush = Theme.Get("SXLineBrush"),
      Background = Theme.Get(live ? "SXSurfaceBrush" : "SXSunkBrush"),
      Child = mark
    };
    // Centred so the mark keeps its own size inside the plate instead of taking the Border's
    // default stretch.
    if (mark is FrameworkElement centred) {
      centred.HorizontalAlignment = HorizontalAlignment.Center;
      centred.VerticalAlignment = VerticalAlignment.Center;
    }

    var words = new StackPanel {
      Spacing = 2,
      VerticalAlignment = VerticalAlignment.Center
    };
    // Only the name dims when the row is not live; the place line uses the same brush either way.
    words.Children.Add(Kit.Nunito(app.Name, 15, FontWeights.Black, live ? "SXTextBrush" : "SXText2Brush", false));
    words.Children.Add(Kit.Nunito(app.Place, 12.5, FontWeights.ExtraBold, "SXText3Brush", false));

    FrameworkElement badge;
    // A live row ends in an arrow in the brand ink; a row without a link ends in a "Coming soon"
    // pill, fully rounded because a radius of 99 exceeds half its height.
    if (live) {
      badge = new FontIcon {
        Glyph = "\uE8A7",
        FontSize = 15,
        FontWeight = FontWeights.SemiBold,
        FontFamily = new FontFamily("Segoe Fluent Icons,Segoe MDL2 Assets"),
        Foreground = Theme.Get("SXBrandInkBrush"),
        Margin = new Thickness(0, 0, 4, 0)
      };
    }
    else {
      badge = new Border {
        CornerRadius = new CornerRadius(99),
        Padding = new Thickness(9, 5, 9, 5),
        Background = Theme.Get("SXSunkBrush"),
        Child = Kit.Nunito(Soon, 12, FontWeights.ExtraBold, "SXText2Brush", false)
      };
    }
    if (badge is FrameworkElement badgeElement) {
      badgeElement.VerticalAlignment = VerticalAlignment.Center;
    }

    // Plate and badge size to their content and the words take the remaining star width, so a
    // longer name changes only the middle column.
    var row = new Grid {
      ColumnSpacing = 12,
      Padding = new Thickness(8, 7, 8, 7),
      MinHeight = 52,
      CornerRadius = new CornerRadius(12)
    };
    row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
    row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
    row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
    row.Children.Add(plate);
    Grid.SetColumn(words, 1);
    row.Children.Add(words);
    Grid.SetColumn(badge, 2);
    row.Children.Add(badge);

    // A row without a link is returned as the bare grid, so it takes no clicks, hover tint or
    // tooltip.
    if (!live) {
      return row;
    }

    var button = new Button {
      Style = (Style)Application.Current.Resources["SXPlainButton"],
      Content = row,
      HorizontalAlignment = HorizontalAlignment.Stretch
    };
    // Hover tints the inner row grid rather than the button, with SXText washed at 0.06, and
    // leaving sets it back to Theme.Clear.
    button.PointerEntered += (_, _) => row.Background = Theme.Wash(row, "SXText", 0.06);
    button.PointerExited += (_, _) => row.Background = Theme.Clear;
    // The link is non-null here because only live rows get past the early return.
    button.Click += (_, _) => Follow(button, app.Link!);
    ToolTipService.SetToolTip(button, Opens);
    // A screen reader hears the name and place together, for example "Android, Google Play", with
    // the browser note as help text.
    AutomationProperties.SetName(button, $"{app.Name}, {app.Place}");
    AutomationProperties.SetHelpText(button, Opens);
    return button;
  }

  /// <summary>The footer link to the full device list, with an arrow; it underlines on hover.</summary>
  static UIElement Foot(Uri every) {
    // The visible text names the short download address, while a click opens every, the campaign
    // address Card passes in.
    var words = Kit.Nunito(Lang.F("See every device at {0}", "download.example/get"), 14, FontWeights.ExtraBold, "SXBrandInkBrush", true);
    var arrow = new FontIcon {
      Glyph = "\uE8A7",
      FontSize = 14,
      FontWeight = FontWeights.SemiBold,
      FontFamily = new FontFamily("Segoe Fluent Icons,Segoe MDL2 Assets"),
      Foreground = Theme.Get("SXBrandInkBrush")
    };

    var inner = new Grid {
      ColumnSpacing = 8,
      Padding = new Thickness(10, 12, 10, 12),
      BorderThickness = new Thickness(0, 1, 0, 0),
      BorderBrush = Theme.Get("SXLineSoftBrush")
    };
    inner.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
    inner.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
    inner.Children.Add(words);
    Grid.SetColumn(arrow, 1);
    inner.Children.Add(arrow);

    var foot = new Button {
      Style = (Style)Application.Current.Resources["SXPlainButton"],
      Content = inner,
      HorizontalAlignment = HorizontalAlignment.Stretch,
      Margin = new Thickness(0, 4, 0, 0)
    };
    // Hover underlines only the text, not the arrow, and leaving removes the underline.
    foot.PointerEntered += (_, _) => words.TextDecorations = Windows.UI.Text.TextDecorations.Underline;
    foot.PointerExited += (_, _) => words.TextDecorations = Windows.UI.Text.TextDecorations.None;
    foot.Click += (_, _) => Follow(foot, every);
    ToolTipService.SetToolTip(foot, Opens);
    return foot;
  }

  /// <summary>
  /// The flyout presenter style the card is shown in: no padding, the surface background, a thin border,
  /// rounded corners and a maximum width.
  /// </summary>
  public static Style PresenterStyle() {
    // A new style is built on each call; the 400 cap leaves room for the card's fixed 352 width
    // plus the 1-pixel border on each side.
    var style = new Style(typeof(FlyoutPresenter));
    style.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(0)));
    style.Setters.Add(new Setter(Control.BackgroundProperty, Theme.Get("SXSurfaceBrush")));
    style.Setters.Add(new Setter(Control.BorderBrushProperty, Theme.Get("SXLineBrush")));
    style.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(1)));
    style.Setters.Add(new Setter(Control.CornerRadiusProperty, new CornerRadius(12)));
    style.Setters.Add(new Setter(FrameworkElement.MaxWidthProperty, 400d));
    return style;
  }
}
