/*
 * Builds one sheet and swaps its contents between three views: the profile form, a confirm prompt
 * and a picture-adjust screen, all drawn into the same _host grid. _over records whether anything
 * other than the form is showing, so Back returns to the form before it closes the sheet. A picked
 * file is decoded upright and capped in size, turned into an image source for the canvases, and
 * adjusted through a placement value that CropMath replaces on every move and draw() applies to
 * the ring and the previews. Using it encodes that same placement to a square JPEG and hands it to
 * the profile link, while _busy and _saving stop a second request or a close from starting during
 * one.
 */
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using CalneTo.App.Journey;
using CalneTo.App.Services;
using CalneTo.App.Shell;
using CalneTo.App.Shop;
using CalneTo.App.Slips;
using CalneTo.Core.Journey;
using CalneTo.Core.Me;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;

namespace CalneTo.App.You;

/// <summary>
/// Change your name or photo. Its own screen so text, photo and show choice are
/// all set in one place.
/// </summary>
internal sealed class EditProfile
{
    /// <summary>
    /// The sheet that hosts _host; Back is handed to it in the constructor as its back action, so
    /// the sheet's own close goes through the same unsaved-name and busy checks.
    /// </summary>
    public JourneySheet Sheet { get; }

    /// <summary>
    /// Sheet width; the form and adjust screen pad 24 on each side, which leaves the 432 used as
    /// the adjust room's width.
    /// </summary>
    private const double Width = 480;
    /// <summary>
    /// Diameter of the photo or ember disc on the form.
    /// </summary>
    private const double PhotoSize = 120;

    // The guide ring, and the room it sits in.
    private const double Circle = 210;
    /// <summary>
    /// With the ring centred in this height and its top margin of -20, the ring's middle sits at y
    /// = 116, not 126; that 116 is repeated wherever the ring centre is needed.
    /// </summary>
    private const double RoomHeight = 252;

    // The plus and minus keys of the main keyboard.
    private const Windows.System.VirtualKey OemPlus = (Windows.System.VirtualKey)187;
    /// <summary>
    /// Both are matched in the adjust screen's KeyDown alongside the numeric-pad Add and Subtract
    /// keys.
    /// </summary>
    private const Windows.System.VirtualKey OemMinus = (Windows.System.VirtualKey)189;

    /// <summary>
    /// Carries every server call here: saving the name, setting whether the photo is shown,
    /// uploading and removing the photo.
    /// </summary>
    private readonly ProfileLink _link;
    private readonly AccountIdentity? _me;
    /// <summary>
    /// The name as it was when the sheet opened; the name check compares _typed against it, so only
    /// a changed valid name enables Save or triggers the discard prompt.
    /// </summary>
    private readonly string _saved;
    private readonly string _email;
    /// <summary>
    /// The ember stage used for the fallback disc, the prompt's ember and the preview marks.
    /// </summary>
    private readonly EmberStage _stage;
    private readonly System.Action _close;
    /// <summary>
    /// Called on success; the name save and photo removal pass null, the photo upload passes a
    /// message.
    /// </summary>
    private readonly System.Action<string> _done;
    private readonly System.Action<string> _toast;

    /// <summary>
    /// Single grid whose children are cleared and rebuilt for whichever view is current.
    /// </summary>
    private readonly Grid _host = new();

    /// <summary>
    /// Current name after cleaning; starts as the saved name so an untouched form counts as
    /// unchanged.
    /// </summary>
    private string _typed;
    /// <summary>
    /// _saving covers a name save, _busy a photo upload or removal, and _shown the show setting as
    /// last confirmed by the server, not the switch's live state.
    /// </summary>
    private bool _saving, _busy, _shown;

    // Photo checks draw over the form, one at a time.
    private FrameworkElement? _over;

    public EditProfile(ProfileLink link, AccountIdentity? me, string name, string email, EmberStage stage,
        System.Action close, System.Action<string> saved, System.Action<string> toast)
    {
        _link = link; _me = me; _saved = name; _typed = name; _email = email;
        _stage = stage; _close = close; _done = saved; _toast = toast;
        // A missing identity or unknown setting is treated as shown.
        _shown = me?.PhotoShown ?? true;

        _host.Background = SettingsKit.B("SXPageBrush");
        Sheet = new(_host, Back, Width, null, SettingsKit.B("SXPageBrush"), null, YouWords.EditTitle);
        Form();
    }

    /// <summary>
    /// Null when there is no identity or no photo of its own; this decides the fallback disc, the
    /// chip labels and whether remove and the show card appear.
    /// </summary>
    private string? PhotoUrl => _me?.OwnPhoto;

    /// <summary>Close, asking when there is something typed yet unsaved.</summary>
    private void Back()
    {
        // While a request is running the back action does nothing, so the sheet cannot close under
        // it.
        if (_busy || _saving)
        {
            return;
        }
        // A prompt or the adjust screen is up, so back returns to the form instead of closing.
        if (_over is not null)
        {
            Form();
            return;
        }
        // Ok means the typed name is valid and differs from the saved one, which is exactly the
        // case where closing would lose an edit; keeping returns to the form, going closes.
        if (EditLogic.Check(_typed, _saved) == NameCheck.Ok)
        {
            Ask(YouWords.DiscardTitle, YouWords.DiscardLine, YouWords.DiscardKeep, Form,
                YouWords.DiscardGo, _close, EmberMood.Teary);
            return;
        }
        // Nothing savable was typed, so the sheet closes without asking.
        _close();
    }

    /// <summary>
    /// Rebuilds the whole form from the current fields, which is how every other view returns to
    /// it; _typed and _shown survive the rebuild, so nothing typed is lost.
    /// </summary>
    private void Form()
    {
        // Marks the form as the current view for Back.
        _over = null;
        _host.Background = SettingsKit.B("SXPageBrush");
        _host.Children.Clear();
        _host.RowDefinitions.Clear();
        // Row 0 holds the scrolling body and takes the free height; row 1 is the footer, sized to
        // its buttons.
        _host.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        _host.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        StackPanel body = new() { Spacing = 20, Padding = new Thickness(24) };
        TextBlock title = Kit.Text(YouWords.EditTitle, "SXTitle", "SXTextBrush");
        AutomationProperties.SetHeadingLevel(title, AutomationHeadingLevel.Level1);
        body.Children.Add(title);

        body.Children.Add(PhotoArea());
        // The show switch appears only with a photo of its own, a known show setting, and
        // PhotoHeld not set to true.
        if (PhotoUrl is not null && _me?.PhotoShown is not null && _me.PhotoHeld != true)
        {
            body.Children.Add(ShowCard());
        }

        // The name can be saved only once it passes its check, so an empty name
        // never reaches the record.
        TextBox nameBox = Field(_typed, YouWords.NameHint, YouWords.Name);
        // Holds the captions under the box: the empty warning on the left and the character count
        // on the right.
        Grid nameLine = new();
        Button? save = null;
        // Rebuilds the captions from _typed each time the text changes.
        void name()
        {
            nameLine.Children.Clear();
            NameCheck check = EditLogic.Check(_typed, _saved);
            if (check == NameCheck.Empty)
            {
                nameLine.Children.Add(Kit.Text(YouWords.NameEmpty, "SXCaption", "SXCoralInkBrush"));
            }
            if (EditLogic.ShowCount(_typed))
            {
                // Counts text elements of the trimmed name, so a combined character or emoji
                // counts as one; for example "Ana " counts 3 against the limit of 50.
                int count = new StringInfo(_typed.Trim()).LengthInTextElements;
                TextBlock tally = Kit.Text(YouWords.Count(count, 50), "SXCaption",
                    check == NameCheck.TooLong ? "SXCoralInkBrush" : "SXText3Brush");
                tally.HorizontalAlignment = HorizontalAlignment.Right;
                nameLine.Children.Add(tally);
            }
        }
        // save is assigned further down, before any user edit can raise this event, because the
        // box's initial Text was set before the handler was attached.
        nameBox.TextChanged += (_, _) =>
        {
            string typed = EditLogic.Clean(nameBox.Text);
            // When cleaning changes the text, setting Text raises TextChanged again, and that
            // second pass, with the cleaned text, is the one that records it.
            if (typed != nameBox.Text)
            {
                nameBox.Text = typed;
                return;
            }
            _typed = typed;
            name();
            // Save stays off during a name save even if the name is valid.
            Enable(save!, EditLogic.Check(_typed, _saved) == NameCheck.Ok && !_saving);
        };
        nameBox.KeyDown += (_, e) =>
        {
            if (e.Key != Windows.System.VirtualKey.Enter)
            {
                return;
            }
            // Handled so Enter does nothing else in the box; it saves only a valid changed name,
            // and SaveAsync checks again.
            e.Handled = true;
            if (EditLogic.Check(_typed, _saved) == NameCheck.Ok)
            {
                _ = SaveAsync();
            }
        };
        // Draws the captions once for the starting name, before any typing.
        name();
        body.Children.Add(Kit.Stack(8, SettingsKit.Head(YouWords.Name), nameBox, nameLine));

        // Email comes from the account and cannot be changed, so it is shaped
        // like a field but without one.
        Border emailBox = new()
        {
            Background = SettingsKit.B("SXSunkBrush"),
            CornerRadius = new(14),
            Padding = new(16, 12, 16, 12),
            Child = Kit.Nunito(SettingsLogic.ShownEmail(_email), 16, FontWeights.Bold, "SXTextBrush", false),
        };
        // The email is plain text rather than a field, so its label and value are given together
        // as the automation name.
        AutomationProperties.SetName(emailBox, YouWords.Email + ": " + SettingsLogic.ShownEmail(_email));
        body.Children.Add(Kit.Stack(8, SettingsKit.Head(YouWords.Email), emailBox,
            Kit.Text(YouWords.EmailLine, "SXCaption", "SXText3Brush")));

        // The body scrolls inside at most 560 high while the footer in row 1 stays in view.
        _host.Children.Add(new ScrollViewer
        {
            Content = body,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            MaxHeight = 560,
        });

        // Cancel goes through Back, so it asks before dropping a changed name.
        Button cancel = ShopKit.Sx(YouWords.Cancel, ShopKit.Look.Secondary, Back, true);

        // Filled when on and muted until the name passes its checks, because a
        // light fill under light pink on white was missed.
        save = ShopKit.Sx(YouWords.Save, ShopKit.Look.Primary, () => _ = SaveAsync());
        // Sets the starting state, since TextChanged has not run yet.
        Enable(save, EditLogic.Check(_typed, _saved) == NameCheck.Ok && !_saving);

        StackPanel footer = new() { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };
        footer.Children.Add(cancel);
        footer.Children.Add(save);
        Border rim = new()
        {
            BorderBrush = SettingsKit.B("SXLineSoftBrush"),
            BorderThickness = new(0, 1, 0, 0),
            Padding = new(24, 12, 24, 12),
            Child = footer,
        };
        // Row 1, so the footer sits below the scrolling body.
        Grid.SetRow(rim, 1);
        _host.Children.Add(rim);

        // Focus waits for Loaded because the box cannot take focus before it is in the tree.
        nameBox.Loaded += (_, _) => nameBox.Focus(FocusState.Programmatic);
    }

    /// <summary>A button shows its fill only while it is on, because a disabled
    /// button keeps its brushes and the muted copy needs to register.</summary>
    private static void Enable(Button key, bool on)
    {
        // Only a Border content gets the recolouring; any other content just has its enabled state
        // set.
        key.IsEnabled = on;
        if (key.Content is not Border body)
        {
            return;
        }
        body.Background = SettingsKit.B(on ? "SXBrandBrush" : "SXSunkBrush");
        // The outer button's fill, named as a lip, shows only while on; off it is cleared.
        key.Background = on ? SettingsKit.B("SXBrandLipBrush") : Theme.Clear;
        if (body.Child is TextBlock label)
        {
            label.Foreground = SettingsKit.B(on ? "SXOnBrandBrush" : "SXDisabledBrush");
        }
    }

    /// <summary>
    /// Builds a name box in the app's field style, with one brush per visual state so hover and
    /// focus do not swap in theme defaults.
    /// </summary>
    private static TextBox Field(string text, string hint, string name)
    {
        // MaxLength caps raw input at 120 characters; the limit of 50 is enforced by the name
        // check, not by the box.
        TextBox box = Kit.Field(new TextBox
        {
            Text = text,
            PlaceholderText = hint,
            FontSize = 16,
            FontFamily = (FontFamily)Microsoft.UI.Xaml.Application.Current.Resources["SXTextFont"],
            FontWeight = FontWeights.Bold,
            Padding = new Thickness(16, 12, 16, 12),
            CornerRadius = new(14),
            Background = SettingsKit.B("SXSurfaceBrush"),
            BorderBrush = SettingsKit.B("SXLineBrush"),
            BorderThickness = new(2),
            MaxLength = 120,
        }, SettingsKit.B("SXSurfaceBrush"));
        Kit.State(box, "TextControlBackgroundPointerOver", SettingsKit.B("SXSurfaceBrush"));
        Kit.State(box, "TextControlBorderBrushFocused", SettingsKit.B("SXBrandBrush"));
        Kit.State(box, "TextControlBorderBrushPointerOver", SettingsKit.B("SXLineBrush"));
        Kit.State(box, "TextControlForegroundFocused", SettingsKit.B("SXTextBrush"));
        Kit.State(box, "TextControlForegroundPointerOver", SettingsKit.B("SXTextBrush"));
        // The visible label is a separate heading, so the box is given its name for screen
        // readers.
        AutomationProperties.SetName(box, name);
        return box;
    }

    /// <summary>
    /// Saves the trimmed name, ignoring calls while one is under way or the name is not valid and
    /// changed.
    /// </summary>
    private async Task SaveAsync()
    {
        if (_saving || EditLogic.Check(_typed, _saved) != NameCheck.Ok)
        {
            return;
        }
        _saving = true;
        // The link returns null on success or a message to show.
        string? failed = await _link.SaveNameAsync(_typed.Trim(), _email);
        _saving = false;
        if (failed is null)
        {
            // Success hands over null, so no toast message is shown for a name save.
            _done(null!);
        }
        else
        {
            // On failure the sheet stays open with the typed name intact.
            _toast(failed);
        }
    }

    /// <summary>The preview of the picture as it will be saved, with the
    /// buttons to change or drop it below.</summary>
    private FrameworkElement PhotoArea()
    {
        // Uses the saved portrait only when the address parses as absolute; anything else falls
        // back to the ember disc.
        FrameworkElement shown = PhotoUrl is { } url && Uri.TryCreate(url, UriKind.Absolute, out Uri? uri)
            ? ProfilePage.Portrait(uri, PhotoSize, _stage)
            : Disc();

        // A 36-across round badge with a 3-wide page-coloured ring, drawn at the bottom left of
        // the 140 square so it overlaps the 120 photo's edge.
        Border brush = new()
        {
            Width = 36,
            Height = 36,
            CornerRadius = new(18),
            Background = SettingsKit.B("SXPageBrush"),
            Padding = new(3),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Bottom,
            Child = new Border
            {
                CornerRadius = new(15),
                Background = SettingsKit.B("SXBrandBrush"),
                Child = SettingsKit.Glyph("\uE722", 13, SettingsKit.B("SXOnBrandBrush"), true),
            },
        };
        Grid badge = new() { Width = 140, Height = 140 };
        shown.HorizontalAlignment = HorizontalAlignment.Center;
        shown.VerticalAlignment = VerticalAlignment.Center;
        badge.Children.Add(shown);
        badge.Children.Add(brush);
        // The whole badge is one button that opens the picker, with the tooltip matching whether a
        // photo exists.
        Button change = SlipKit.Pressable(badge, () => _ = PickAsync(), YouWords.PhotoLabel);
        ToolTipService.SetToolTip(change, PhotoUrl is null ? YouWords.AddPhoto : YouWords.ChangePhoto);

        StackPanel buttons = new() { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Center };
        // The labelled chip and the file chip both open the same picker.
        buttons.Children.Add(Chip(PhotoUrl is null ? YouWords.AddPhoto : YouWords.ChangePhoto, "\uEB9F", true, () => _ = PickAsync()));
        buttons.Children.Add(Chip(YouWords.ChooseFile, "\uE8B7", false, () => _ = PickAsync()));
        // Remove is offered under the same photo and setting conditions as the show card, minus
        // the held check, and always asks first.
        if (PhotoUrl is not null && _me?.PhotoShown is not null)
        {
            buttons.Children.Add(Chip(YouWords.RemovePhoto, "\uE74D", false,
                () => Ask(YouWords.RemoveTitle, YouWords.RemoveLine, YouWords.RemoveKeep, Form,
                    YouWords.RemoveGo, () => _ = RemoveAsync(), EmberMood.Teary)));
        }

        StackPanel stack = new() { Spacing = 12, HorizontalAlignment = HorizontalAlignment.Center };
        change.HorizontalAlignment = HorizontalAlignment.Center;
        stack.Children.Add(change);
        stack.Children.Add(buttons);
        return stack;
    }

    /// <summary>The ember on the journey's field, shown when there is no photo
    /// yet or the one there is cannot be read.</summary>
    private FrameworkElement Disc()
    {
        // Same size and round shape as the portrait, so the form's layout does not shift between
        // the two.
        Grid disc = new()
        {
            Width = PhotoSize,
            Height = PhotoSize,
            CornerRadius = new(PhotoSize / 2),
            Background = SettingsKit.B("SXBrandTintBrush"),
        };
        // The ember is 0.78 of the disc, about 94 of 120, sitting on the bottom edge.
        disc.Children.Add(new EmberView(PhotoSize * 0.78, EmberMood.Neutral, _stage)
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Bottom,
        });
        // The disc is a drawing, so it is given a name for screen readers.
        AutomationProperties.SetName(disc, YouWords.YourEmber);
        return disc;
    }

    /// <summary>
    /// Builds a pill button with an icon and label; brand picks the tinted look over the sunk one.
    /// </summary>
    private static Button Chip(string text, string glyph, bool brand, System.Action action)
    {
        StackPanel row = new() { Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Center };
        string face = brand ? "SXBrandInkBrush" : "SXTextBrush";
        row.Children.Add(SettingsKit.Glyph(glyph, 14, SettingsKit.B(face), false));
        TextBlock label = Kit.Nunito(text, 14, FontWeights.Black, face, false);
        label.VerticalAlignment = VerticalAlignment.Center;
        row.Children.Add(label);
        Border pill = new()
        {
            Background = SettingsKit.B(brand ? "SXBrandTintBrush" : "SXSunkBrush"),
            CornerRadius = new(16),
            Height = 32,
            Padding = new(12, 0, 14, 0),
            Child = row,
        };
        // The plain style lets the pill be the whole look.
        Button button = new()
        {
            Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["SXPlainButton"],
            Content = pill,
        };
        // The icon carries no meaning of its own, so the label text names the button.
        AutomationProperties.SetName(button, text);
        button.Click += (_, _) => action();
        return button;
    }

    /// <summary>
    /// A switch row that writes the show setting straight away instead of waiting for Save.
    /// </summary>
    private FrameworkElement ShowCard()
    {
        // Starts from the confirmed setting.
        ToggleSwitch toggle = Kit.Switch(new() { IsOn = _shown, HorizontalAlignment = HorizontalAlignment.Right });
        AutomationProperties.SetName(toggle, YouWords.ShowTitle);
        toggle.Toggled += async (_, _) =>
        {
            // Setting IsOn back after a failure raises Toggled again; since it then equals _shown,
            // this return makes that reset do nothing.
            if (toggle.IsOn == _shown)
            {
                return;
            }
            // Captured before the await, since the switch can change again while the request runs.
            bool want = toggle.IsOn;
            string? failed = await _link.SetShownAsync(want);
            if (failed is null)
            {
                // Only a confirmed change updates _shown, which is what later toggles and resets
                // compare against.
                _shown = want;
            }
            else
            {
                // On failure the switch is put back to the confirmed setting and the message
                // shown.
                toggle.IsOn = _shown;
                _toast(failed);
            }
        };
        Grid row = SettingsKit.Row(YouWords.ShowTitle, YouWords.ShowLine, null, null, null, toggle);
        return new Border
        {
            Background = SettingsKit.B("SXSurfaceBrush"),
            BorderBrush = SettingsKit.B("SXLineBrush"),
            BorderThickness = new Thickness(2),
            CornerRadius = new CornerRadius(18),
            Padding = new Thickness(16, 0, 12, 0),
            Child = row,
        };
    }

    /// <summary>
    /// Removes the photo after the user confirmed in the prompt.
    /// </summary>
    private async Task RemoveAsync()
    {
        // Leaves the prompt first, so the form is showing while the request runs and Back is
        // blocked by _busy.
        Form();
        _busy = true;
        string? failed = await _link.RemovePhotoAsync();
        _busy = false;
        if (failed is null)
        {
            // Success closes through the done callback with no message.
            _done(null!);
        }
        else
        {
            _toast(failed);
        }
    }

    /// <summary>A prompt over the form, with the safe choice focused.</summary>
    private void Ask(string title, string line, string keep, System.Action onKeep,
        string go, System.Action onGo, EmberMood mood)
    {
        // Replaces the form entirely; both row definitions go, so the panel sits in a single row.
        _host.Children.Clear();
        _host.RowDefinitions.Clear();
        Grid saying = new() { ColumnSpacing = 16, Padding = new Thickness(24, 24, 24, 0) };
        saying.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(84) });
        saying.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // An 84-wide column for the ember beside the words.
        saying.Children.Add(new EmberView(84, mood, _stage, default, default, false) { VerticalAlignment = VerticalAlignment.Top });
        StackPanel words = Kit.Stack(8, Kit.Text(title, "SXTitle", "SXTextBrush"), Kit.Text(line, "SXBody", "SXText2Brush"));
        Grid.SetColumn(words, 1);
        saying.Children.Add(words);

        StackPanel answers = new()
        {
            Orientation = Orientation.Horizontal, Spacing = 12, HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(24),
        };
        // The destructive choice comes first and in the danger style; the keep choice is the
        // primary button.
        answers.Children.Add(SettingsKit.SecondaryDanger(go, onGo, true));
        Button safe = ShopKit.Sx(keep, ShopKit.Look.Primary, onKeep);
        answers.Children.Add(safe);

        StackPanel panel = new();
        panel.Children.Add(saying);
        panel.Children.Add(answers);
        _host.Children.Add(panel);
        // Marks a prompt as showing, so Back returns to the form instead of closing.
        _over = panel;
        // Focus waits until the button is in the tree, so Enter or Space takes the keep choice by
        // default.
        safe.Loaded += (_, _) => safe.Focus(FocusState.Programmatic);
    }

    // Adjusting the photo.

    /// <summary>Choose a picture, then adjust it on the same sheet.</summary>
    private async Task PickAsync()
    {
        // No new pick during an upload or removal.
        if (_busy)
        {
            return;
        }
        FileOpenPicker picker = new() { SuggestedStartLocation = PickerLocationId.PicturesLibrary };
        foreach (string type in new[] { ".jpg", ".jpeg", ".png", ".heic", ".webp", ".bmp", ".gif" })
        {
            picker.FileTypeFilter.Add(type);
        }
        // A desktop picker needs a window handle; it is found through the sheet's root, and with
        // no root the pick silently does nothing.
        Microsoft.UI.Content.ContentIslandEnvironment? islands = Sheet.XamlRoot?.ContentIslandEnvironment;
        if (islands is null)
        {
            return;
        }
        WinRT.Interop.InitializeWithWindow.Initialize(picker, Microsoft.UI.Win32Interop.GetWindowFromWindowId(islands.AppWindowId));
        StorageFile? file = await picker.PickSingleFileAsync();
        if (file is null)
        {
            return;
        }
        // Read, access and decode failures of these kinds become one unreadable-picture toast; the
        // form stays as it was.
        try
        {
            using IRandomAccessStreamWithContentType stream = await file.OpenReadAsync();
            // The decoded pixels are a separate bitmap, so the file stream can be closed once the
            // adjust screen is built.
            SoftwareBitmap bitmap = await Upright(stream);
            await PlaceAsync(bitmap);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or COMException or System.ArgumentException)
        {
            _toast(YouWords.Unreadable);
        }
    }

    /// <summary>Decodes a picture at a size that keeps the adjust screen quick,
    /// and turns it with its own notes so it reads the same on any device.</summary>
    private static async Task<SoftwareBitmap> Upright(IRandomAccessStream stream)
    {
        BitmapDecoder decoder = await BitmapDecoder.CreateAsync(stream);
        // Caps the longer upright side at 2048 and never enlarges; a 4032 by 3024 photo gets scale
        // 2048/4032 ≈ 0.508 and decodes at 2048 by 1536, while a 1200-wide one stays at 1.
        double scale = System.Math.Min(1, 2048d / System.Math.Max(decoder.OrientedPixelWidth, decoder.OrientedPixelHeight));
        BitmapTransform transform = new()
        {
            ScaledWidth = (uint)System.Math.Max(1, System.Math.Round(decoder.PixelWidth * scale)),
            ScaledHeight = (uint)System.Math.Max(1, System.Math.Round(decoder.PixelHeight * scale)),
            InterpolationMode = BitmapInterpolationMode.Fant,
        };
        // The orientation tag is applied and colours converted to sRGB, so w and h later are the
        // upright decoded size.
        return await decoder.GetSoftwareBitmapAsync(
            BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied, transform,
            ExifOrientationMode.RespectExifOrientation, ColorManagementMode.ColorManageToSRgb);
    }

    /// <summary>Adjusts a picture on the sheet inside a ring, and saves what
    /// is seen.</summary>
    private async Task PlaceAsync(SoftwareBitmap bitmap)
    {
        ImageSource source = await Picture(bitmap);
        // w and h are the decoded bitmap size before any turn; every CropMath call is given them
        // so it can work in the turned frame.
        double w = bitmap.PixelWidth, h = bitmap.PixelHeight;
        // The placement is replaced, never changed in place, by each CropMath call; every handler
        // below captures this one local.
        Placement placement = new();
        _host.Children.Clear();
        _host.RowDefinitions.Clear();
        // The adjust screen is always dark; the background is set back to the page brush after a
        // successful or failed use.
        _host.Background = OnDark("SXPageBrush");

        StackPanel stack = new() { Spacing = 10, Padding = new Thickness(24, 20, 24, 20) };

        // The title and the turn, so a sideways phone picture does not have to
        // leave the screen to fix.
        Grid head = new();
        TextBlock title = Kit.Text(YouWords.CropTitle, "SXTitle");
        title.Foreground = OnDark("SXTextBrush");
        AutomationProperties.SetHeadingLevel(title, AutomationHeadingLevel.Level1);
        head.Children.Add(title);
        // Declared before the buttons and handlers that call it and assigned once draw exists, so
        // the ?. covers the gap.
        System.Action? redraw = null;
        Button turn = SlipKit.Pressable(new Border
        {
            Width = 36,
            Height = 36,
            Child = SettingsKit.Glyph("\uE7AD", 17, OnDark("SXText2Brush"), false),
        }, () =>
        {
            // A turn goes through CropMath so it can keep the placement valid for the new
            // orientation before the redraw.
            placement = CropMath.Turn(placement, w, h);
            redraw?.Invoke();
        }, YouWords.CropTurn);
        ToolTipService.SetToolTip(turn, YouWords.CropTurn);
        turn.HorizontalAlignment = HorizontalAlignment.Right;
        head.Children.Add(turn);
        stack.Children.Add(head);

        // Only what is shown moves, so the files the rest of the app reads do
        // not change. The ring is where the head lands.
        const double roomWidth = 432;
        // Focusable so the arrow and zoom keys reach it.
        Grid frame = new()
        {
            Height = RoomHeight,
            Background = ShopKit.Fixed(0x0d0d0f),
            CornerRadius = new(16),
            IsTabStop = true,
            UseSystemFocusVisuals = true,
        };
        AutomationProperties.SetName(frame, YouWords.CropHint);
        Canvas room = new()
        {
            Width = roomWidth,
            Height = RoomHeight,
            Clip = new RectangleGeometry { Rect = new Rect(0, 0, roomWidth, RoomHeight) },
        };
        // The picture is drawn at its own pixel size with its centre as the transform origin; the
        // scale, turn and offset all come from the render transform set in Place.
        Rectangle image = new()
        {
            Fill = new ImageBrush { ImageSource = source, Stretch = Stretch.Fill },
            Width = w,
            Height = h,
            RenderTransformOrigin = new Point(0.5, 0.5),
        };
        room.Children.Add(image);
        frame.Children.Add(room);

        // Outside the ring the picture is shaded, so the head is the lit part.
        Microsoft.UI.Xaml.Shapes.Path shade = new()
        {
            Fill = ShopKit.Fixed(0x000000, 0.55),
            Data = new GeometryGroup
            {
                FillRule = FillRule.EvenOdd,
                Children =
                {
                    new RectangleGeometry { Rect = new Rect(0, 0, roomWidth, RoomHeight) },
                    new EllipseGeometry { Center = new Point(roomWidth / 2, 116), RadiusX = Circle / 2, RadiusY = Circle / 2 },
                },
            },
            IsHitTestVisible = false,
        };
        frame.Children.Add(shade);
        frame.Children.Add(new Ellipse
        {
            Width = Circle,
            Height = Circle,
            Stroke = ShopKit.Fixed(0xffffff),
            StrokeThickness = 2,
            Margin = new Thickness(0, -20, 0, 0),
            IsHitTestVisible = false,
        });
        // A hint under the ring.
        TextBlock sign = Kit.Nunito(YouWords.CropHint, 12.5, FontWeights.ExtraBold, "SXText2Brush", false);
        sign.Foreground = OnDark("SXText2Brush");
        sign.HorizontalAlignment = HorizontalAlignment.Center;
        sign.VerticalAlignment = VerticalAlignment.Bottom;
        sign.Margin = new Thickness(0, 0, 0, 8);
        // The hint, like the shade and ring, lets pointer input through to the frame underneath.
        sign.IsHitTestVisible = false;
        frame.Children.Add(sign);
        stack.Children.Add(frame);

        // 0 to 1 in steps of 0.01; the mapping between slider position and zoom belongs to
        // CropMath.
        Slider slider = new() { Minimum = 0, Maximum = 1, StepFrequency = 0.01, Value = 0, VerticalAlignment = VerticalAlignment.Center };
        AutomationProperties.SetName(slider, YouWords.CropZoom);

        // A white thumb on a brand-coloured track.
        foreach (string key in new[] { "SliderThumbBackground", "SliderThumbBackgroundPointerOver", "SliderThumbBackgroundPressed" })
        {
            slider.Resources[key] = ShopKit.Fixed(0xffffff);
        }
        foreach (string key in new[] { "SliderTrackValueFill", "SliderTrackValueFillPointerOver", "SliderTrackValueFillPressed" })
        {
            slider.Resources[key] = SettingsKit.B("SXBrandBrush");
        }
        // Set while draw writes the slider from the placement, so that write does not come back
        // through ValueChanged as a user change and loop.
        bool sliding = false;
        slider.ValueChanged += (_, e) =>
        {
            if (sliding)
            {
                return;
            }
            placement = CropMath.FromSlider(placement, e.NewValue, w, h);
            redraw?.Invoke();
        };

        // Minus and plus on either side of the bar.
        Grid zoom = new() { ColumnSpacing = 12, Padding = new Thickness(12, 0, 12, 0) };
        zoom.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        zoom.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        zoom.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // The minus and plus buttons move the slider by 0.1 within 0 to 1, so they zoom through
        // the same ValueChanged path as a drag of the thumb.
        Button away = SlipKit.Pressable(SettingsKit.Glyph("\uE738", 16, OnDark("SXTextBrush"), true), () => slider.Value = System.Math.Max(0, slider.Value - 0.1), YouWords.CropOut);
        Button near = SlipKit.Pressable(SettingsKit.Glyph("\uE710", 16, OnDark("SXTextBrush"), true), () => slider.Value = System.Math.Min(1, slider.Value + 0.1), YouWords.CropIn);
        zoom.Children.Add(away);
        Grid.SetColumn(slider, 1);
        zoom.Children.Add(slider);
        Grid.SetColumn(near, 2);
        zoom.Children.Add(near);
        stack.Children.Add(zoom);

        // What comes of it, with the ember so the size reads against a person.
        TextBlock previewed = Kit.Text(YouWords.CropPreview.ToUpperInvariant(), "SXOverline");
        previewed.Foreground = OnDark("SXText3Brush");
        stack.Children.Add(previewed);
        Grid row = new() { Padding = new Thickness(12), Background = OnDark("SXSurfaceBrush"), CornerRadius = new(16) };
        // Each preview's picture with the circle size it is placed in, for draw to update.
        List<(FrameworkElement Image, double Diameter)> shots = new();
        (string Label, double Diameter)[] sizes =
        {
            (YouWords.CropProfile, 64),
            (YouWords.CropLists, 36),
            (YouWords.CropGroups, 22),
        };
        // Three previews: 64, 36 and 22 across.
        for (int i = 0; i < sizes.Length; i++)
        {
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            (string label, double diameter) = sizes[i];
            // Each preview has its own copy of the picture, placed with the same transform rules
            // at its own diameter.
            Rectangle shot = new()
            {
                Fill = new ImageBrush { ImageSource = source, Stretch = Stretch.Fill },
                Width = w,
                Height = h,
                RenderTransformOrigin = new Point(0.5, 0.5),
            };
            // The canvas clip keeps the picture inside the square; the border's rounding around it
            // gives the circle.
            Canvas mask = new()
            {
                Width = diameter,
                Height = diameter,
                Clip = new RectangleGeometry { Rect = new Rect(0, 0, diameter, diameter) },
                Children = { shot },
            };
            // A circle like the photo every surface shows, so zero zoom reads
            // the way it will be saved.
            Border medallion = new()
            {
                Width = diameter,
                Height = diameter,
                CornerRadius = new CornerRadius(diameter / 2),
                Child = mask,
            };
            shots.Add((shot, diameter));
            // The extra 14 across and 8 down leave room for the ember mark at the bottom right.
            Grid portrait = new() { Width = diameter + 14, Height = diameter + 8 };
            medallion.HorizontalAlignment = HorizontalAlignment.Center;
            portrait.Children.Add(medallion);
            // The ember about a name's height, so a dot reads as more than a dot.
            if (i < 2 && EmberFace.Disc((int)_stage, diameter * 0.42) is FrameworkElement mark)
            {
                mark.HorizontalAlignment = HorizontalAlignment.Right;
                mark.VerticalAlignment = VerticalAlignment.Bottom;
                portrait.Children.Add(mark);
            }
            TextBlock word = Kit.Nunito(label, 12.5, FontWeights.ExtraBold, "SXText2Brush", false);
            word.Foreground = OnDark("SXText2Brush");
            word.HorizontalAlignment = HorizontalAlignment.Center;
            StackPanel column = new() { Spacing = 8, VerticalAlignment = VerticalAlignment.Bottom };
            portrait.HorizontalAlignment = HorizontalAlignment.Center;
            column.Children.Add(portrait);
            column.Children.Add(word);
            Grid.SetColumn(column, i);
            row.Children.Add(column);
        }
        // These only say what the circle will look like, and spoke it for every
        // move besides.
        AutomationProperties.SetAccessibilityView(row, AccessibilityView.Raw);
        // The row goes under the zoom bar, before the buttons.
        stack.Children.Add(row);

        // Writing is one write at a time, so a second tap does nothing while
        // the first is under way.
        bool rendering = false;
        // Cancel rebuilds the form.
        Button cancel = ShopKit.Sx(YouWords.Cancel, ShopKit.Look.Secondary, Form);
        Button? use = null;
        use = ShopKit.Sx(YouWords.CropUse, ShopKit.Look.Primary, async () =>
        {
            if (rendering)
            {
                return;
            }
            rendering = true;
            // The button also turns off while the write runs.
            use!.IsEnabled = false;
            string? failed;
            try
            {
                // The JPEG is built from the full decoded bitmap and the crop box CropMath derives
                // from the placement, not from what is on screen.
                byte[] jpeg = await Jpeg(bitmap, CropMath.Box(placement, w, h));
                // _busy is set only once the JPEG exists, just for the upload, and cleared after
                // either outcome, including a caught failure.
                _busy = true;
                // The upload keeps the current show setting, treating an unknown one as shown.
                failed = await _link.PutPhotoAsync(jpeg, _shown);
            }
            catch (Exception e) when (e is COMException or System.ArgumentException)
            {
                // An encode or argument failure is shown as an unreadable picture.
                failed = YouWords.Unreadable;
            }
            _busy = false;
            rendering = false;
            _host.Background = SettingsKit.B("SXPageBrush");
            if (failed is null)
            {
                _done(YouWords.PhotoUp);
            }
            else
            {
                // On failure the form comes back before the message, so the toast is not shown
                // over a stale adjust screen.
                Form();
                _toast(failed);
            }
        });
        StackPanel buttons = new()
        {
            Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 4, 0, 0),
        };
        buttons.Children.Add(cancel);
        buttons.Children.Add(use);
        stack.Children.Add(buttons);

        _host.Children.Add(stack);
        // Marks the adjust screen as showing, so Back returns to the form.
        _over = stack;

        // Sets a picture where a move has put it, with the same numbers the
        // render uses.
        void Place(FrameworkElement image, double diameter, double cx, double cy)
        {
            (double shown_w, double shown_h) = CropMath.Turned(w, h, placement.Turns);
            // At zoom 1 the shorter side of the turned picture spans the circle; a 2048 by 1536
            // picture in the 210 ring scales by 210/1536 ≈ 0.137.
            double zoom = placement.Zoom * diameter / System.Math.Min(shown_w, shown_h);
            // The rectangle sits at 0,0 on its canvas with its centre as origin; subtracting half
            // its size moves that centre to cx, cy, and X and Y, measured in circle diameters,
            // shift it from there.
            image.RenderTransform = new CompositeTransform
            {
                ScaleX = zoom,
                ScaleY = zoom,
                Rotation = placement.Turns * 90,
                TranslateX = cx - w / 2 + placement.X * diameter,
                TranslateY = cy - h / 2 + placement.Y * diameter,
            };
        }

        // Draws every view from the one placement: the ring at (216, 116), each preview around its
        // own centre, and the slider to match.
        void draw()
        {
            Place(image, Circle, roomWidth / 2, 116);
            foreach ((FrameworkElement shot, double diameter) in shots)
            {
                Place(shot, diameter, diameter / 2, diameter / 2);
            }
            sliding = true;
            // Written with sliding set, so this does not feed back into the placement.
            slider.Value = CropMath.Slider(placement);
            sliding = false;
        }

        redraw = draw;
        // First draw, so the picture opens placed before any input.
        redraw();

        // Drag to slide, wheel or the zoom keys to scale.
        Point? last = null;
        // Capturing the pointer keeps moves arriving when a drag leaves the frame, and focusing
        // the frame lets the keys work after a drag.
        frame.PointerPressed += (s, e) => { last = e.GetCurrentPoint(frame).Position; frame.CapturePointer(e.Pointer); frame.Focus(FocusState.Pointer); };
        frame.PointerMoved += (s, e) =>
        {
            if (last is not Point from)
            {
                return;
            }
            Point at = e.GetCurrentPoint(frame).Position;
            // Pointer distance is divided by the ring's 210 to give a move in ring diameters; a
            // drag of 21 across is 0.1.
            placement = CropMath.Pan(placement, (at.X - from.X) / Circle, (at.Y - from.Y) / Circle, w, h);
            last = at;
            redraw();
        };
        // Clearing last ends the drag; a move with no press is ignored above.
        frame.PointerReleased += (s, e) => { last = null; frame.ReleasePointerCapture(e.Pointer); };
        // A lost capture also ends the drag, so later moves do not pan the picture.
        frame.PointerCaptureLost += (s, e) => last = null;
        frame.PointerWheelChanged += (s, e) =>
        {
            Microsoft.UI.Input.PointerPoint at = e.GetCurrentPoint(frame);
            // One standard wheel notch is 120, so one notch up multiplies the zoom by 1.12 and one
            // down divides by it.
            double clicks = at.Properties.MouseWheelDelta / 120d;
            // The pointer's offset from the ring centre, in ring diameters, so the zoom is held
            // around the point under the pointer.
            double x = (at.Position.X - roomWidth / 2) / Circle;
            double y = (at.Position.Y - 116) / Circle;
            placement = CropMath.ZoomTo(placement, placement.Zoom * System.Math.Pow(1.12, clicks), x, y, w, h);
            redraw();
            // Handled so the wheel does not also reach anything behind the frame.
            e.Handled = true;
        };
        frame.KeyDown += (s, e) =>
        {
            // Holding shift for a larger step.
            bool held = Microsoft.UI.Input.InputKeyboardSource.GetKeyStateForCurrentThread(
                Windows.System.VirtualKey.Shift).HasFlag(Windows.UI.Core.CoreVirtualKeyStates.Down);
            // A step is 0.02 of the ring, about 4 of its 210, or 0.1 with Shift held.
            double move = held ? 0.1 : 0.02;
            switch (e.Key)
            {
                case Windows.System.VirtualKey.Left: placement = CropMath.Pan(placement, -move, 0, w, h); break;
                case Windows.System.VirtualKey.Right: placement = CropMath.Pan(placement, move, 0, w, h); break;
                case Windows.System.VirtualKey.Up: placement = CropMath.Pan(placement, 0, -move, w, h); break;
                case Windows.System.VirtualKey.Down: placement = CropMath.Pan(placement, 0, move, w, h); break;
                case Windows.System.VirtualKey.Add:
                case OemPlus:
                    // Keyboard zoom uses the ring centre as its anchor, with the same 1.12 step as
                    // one wheel notch.
                    placement = CropMath.ZoomTo(placement, placement.Zoom * 1.12, 0, 0, w, h); break;
                case Windows.System.VirtualKey.Subtract:
                case OemMinus:
                    placement = CropMath.ZoomTo(placement, placement.Zoom / 1.12, 0, 0, w, h); break;
                // Other keys are left unhandled and cause no redraw.
                default: return;
            }
            e.Handled = true;
            redraw();
        };
        // Focus on load so the keys work without a click first.
        frame.Loaded += (_, _) => frame.Focus(FocusState.Programmatic);
    }

    /// <summary>
    /// Renders what is in the square to a jpeg, turned and cut to the crop box,
    /// so square in keeps square out.
    /// </summary>
    private static async Task<byte[]> Jpeg(SoftwareBitmap bitmap, CropBox box, uint side = 512)
    {
        (double width, double height) = CropMath.Turned(bitmap.PixelWidth, bitmap.PixelHeight, box.Turns);
        // box.Width is a fraction of the turned width, so scale makes the crop exactly side
        // across: a box 0.5 of a 2048-wide picture covers 1024, giving scale 0.5.
        double scale = side / (box.Width * width);
        using InMemoryRandomAccessStream stream = new();
        BitmapEncoder encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.JpegEncoderId, stream,
            new[] { new System.Collections.Generic.KeyValuePair<string, BitmapTypedValue>("ImageQuality", new(0.85, Windows.Foundation.PropertyType.Single)) });
        // JPEG carries no alpha, so the copy marks its alpha as ignored.
        encoder.SetSoftwareBitmap(SoftwareBitmap.Convert(bitmap, BitmapPixelFormat.Bgra8, BitmapAlphaMode.Ignore));

        // The crop is taken with the downscale, so the photo is only resized once.
        encoder.BitmapTransform.ScaledWidth = (uint)System.Math.Max(1, System.Math.Round(bitmap.PixelWidth * scale));
        encoder.BitmapTransform.ScaledHeight = (uint)System.Math.Max(1, System.Math.Round(bitmap.PixelHeight * scale));
        // Turns beyond four wrap, and zero gives no rotation.
        encoder.BitmapTransform.Rotation = (box.Turns % 4) switch
        {
            1 => Windows.Graphics.Imaging.BitmapRotation.Clockwise90Degrees,
            2 => Windows.Graphics.Imaging.BitmapRotation.Clockwise180Degrees,
            3 => Windows.Graphics.Imaging.BitmapRotation.Clockwise270Degrees,
            _ => Windows.Graphics.Imaging.BitmapRotation.None,
        };
        // The crop is computed in the turned, scaled frame; with the numbers above, across is
        // 1024.
        long across = (long)System.Math.Round(width * scale);
        long down = (long)System.Math.Round(height * scale);
        // Left is clamped so the square stays inside the image; it can be at most across minus
        // side, here 1024 − 512 = 512.
        long left = System.Math.Clamp((long)System.Math.Round(box.Left * width * scale), 0L, System.Math.Max(0L, across - side));
        long top = System.Math.Clamp((long)System.Math.Round(box.Top * height * scale), 0L, System.Math.Max(0L, down - side));
        // The size is at most side, cut short only when the scaled image is smaller, and never
        // below 1.
        encoder.BitmapTransform.Bounds = new BitmapBounds
        {
            X = (uint)left,
            Y = (uint)top,
            Width = (uint)System.Math.Max(1L, System.Math.Min((long)side, across - left)),
            Height = (uint)System.Math.Max(1L, System.Math.Min((long)side, down - top)),
        };
        encoder.BitmapTransform.InterpolationMode = BitmapInterpolationMode.Fant;

        // The scale, turn and crop all apply in this write.
        await encoder.FlushAsync();

        // Read back what the encoder wrote.
        byte[] head = new byte[stream.Size];
        using DataReader reader = new(stream.GetInputStreamAt(0));
        await reader.LoadAsync((uint)stream.Size);
        reader.ReadBytes(head);
        return head;
    }

    /// <summary>
    /// Brushes for the adjust screen come through here, so they all come from the same
    /// ElementTheme.Dark lookup whatever theme the app is in.
    /// </summary>
    internal static Brush OnDark(string key)
    {
        return Theme.In(ElementTheme.Dark, key);
    }

    /// <summary>
    /// The chosen picture to the bitmap the canvases draw, so any format the
    /// picker takes shows up without a codec per one.
    /// </summary>
    private static async Task<ImageSource> Picture(SoftwareBitmap bitmap)
    {
        // The stream stays with the image as its source.
        InMemoryRandomAccessStream stream = new();
        // Re-encoding the decoded pixels as PNG gives the image a format it can always load,
        // whatever the original file was.
        BitmapEncoder encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.PngEncoderId, stream);
        encoder.SetSoftwareBitmap(bitmap);
        await encoder.FlushAsync();
        // The flush leaves the position at the end, so it is reset before the image reads.
        stream.Seek(0);
        BitmapImage image = new();
        await image.SetSourceAsync(stream);
        return image;
    }
}
