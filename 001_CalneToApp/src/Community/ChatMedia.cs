/*
 * Builds the media part of chat message bubbles and the full-window viewer that opens when a tile
 * is pressed. Block splits a message's media into visual items and voice notes. One visual item
 * becomes a single fitted tile, and two or more form a two-column grid of at most four tiles.
 * Voice notes become rows that all share one static MediaPlayer. Each tile passes its raw index in
 * the message's media list to the host, and ChatMediaViewer maps that index back into its own list
 * of visual items, pages through them with wrap-around, and keeps at most one video playing.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using CalneTo.App.Shell;
using CalneTo.Core.Community;
using CalneTo.Core.Languages;
using System;
using System.Collections.Generic;
using System.Linq;
using Windows.Media.Core;
using Windows.Media.Playback;

namespace CalneTo.App.Community
{
    /// <summary>
    /// Presentation for community media and voice messages. Only https and ms-appx
    /// sources are accepted; the controls here are inert presentation and nothing in
    /// this file parses or renders peer-supplied markup.
    /// </summary>
    internal static class ChatMedia
    {
        /// <summary>
        /// Created lazily on the first press of a play button and shared by every voice row, so
        /// starting a different note replaces the one that was loaded.
        /// </summary>
        private static MediaPlayer? _player;
        /// <summary>
        /// The URL currently loaded into _player; an empty string means nothing has been loaded
        /// yet.
        /// </summary>
        private static string _playing = "";

        /// <summary>A one-line summary of a message's media.</summary>
        public static string Summary(IReadOnlyList<CommunityMedia> items) =>
            CommunityLogic.MediaSummary(items);

        /// <summary>
        /// Only an absolute https or ms-appx URI passes; null, relative or unparsable input and any
        /// other scheme give null, so callers skip the image or disable playback.
        /// </summary>
        public static Uri? Source(string? url) =>
            url is not null && Uri.TryCreate(url, UriKind.Absolute, out var u)
            && u.Scheme is "https" or "ms-appx" ? u : null;

        /// <summary>
        /// The collage for a message's media. One attachment keeps its own aspect with its
        /// height capped; two or more form a square grid of up to four tiles, and the fourth
        /// tile carries a +N for the rest.
        /// </summary>
        public static FrameworkElement? Block(ChatLine line, double width, CommunityMessageRow.IHost host)
        {
            // The negative side margins widen the media 8 pixels past each side of the bubble's
            // text width, which is why the sizes below add 16.
            var stack = new StackPanel { Spacing = 6, Margin = new Thickness(-8, -4, -8, 6) };
            // Keeps each item's index in the full media list, voice notes included, because the
            // host and viewer use that raw index.
            var items = line.Media.Select((m, i) => (m, i)).Where(x => x.m.Kind != CommunityMediaKind.Audio).ToList();
            if (items.Count == 1)
            {
                var (m, i) = items[0];
                // Aspect acts as width divided by height here, since height is width divided by
                // it; a missing value means 4:3, and clamping to 0.5–2.5 stops extreme shapes.
                var heightOverWidth = Math.Clamp(m.Aspect ?? 4.0 / 3.0, 0.5, 2.5);
                var fittedWidth = width + 16;
                // Example: width 284 gives a fitted width of 300; with aspect 4/3 the height is
                // 225, but with aspect 0.5 it would be 600, so it is capped at 360.
                var fittedHeight = Math.Min(360, fittedWidth / heightOverWidth);
                // When the cap applies, the width shrinks to keep the aspect, so an aspect of 0.5
                // ends up as a 180 by 360 tile.
                if (fittedHeight >= 360) fittedWidth = fittedHeight * heightOverWidth;
                stack.Children.Add(Tile(line, m, i, fittedWidth, fittedHeight, host, 0));
            }
            else if (items.Count > 1)
            {
                // Two square columns with a 4-pixel gap share the widened width, so width 284
                // gives cells of floor(296 / 2) = 148.
                var cell = Math.Floor((width + 16 - 4) / 2);
                var grid = new Grid { ColumnSpacing = 4, RowSpacing = 4 };
                grid.ColumnDefinitions.Add(new() { Width = new(cell) });
                grid.ColumnDefinitions.Add(new() { Width = new(cell) });
                // Only four tiles are drawn, whatever the count; the rest are counted on the
                // fourth tile.
                var shown = items.Take(4).ToList();
                for (var t = 0; t < shown.Count; t++)
                {
                    // A row is added before each even tile, so three items give two rows and leave
                    // the last cell empty.
                    if (t % 2 == 0) grid.RowDefinitions.Add(new() { Height = new(cell) });
                    // Only the fourth tile gets a badge number: six visual items show "+2" there,
                    // and four items pass 0, so no badge appears.
                    var tile = Tile(line, shown[t].m, shown[t].i, cell, cell, host,
                                    t == 3 ? items.Count - 4 : 0);
                    Grid.SetRow(tile, t / 2); Grid.SetColumn(tile, t % 2);
                    grid.Children.Add(tile);
                }
                stack.Children.Add(grid);
            }
            // Voice notes always go below the pictures, in their original order, whether or not
            // any visual items exist.
            foreach (var v in line.Media.Where(m => m.Kind == CommunityMediaKind.Audio))
                stack.Children.Add(Voice(v, line.Outgoing));
            return stack;
        }

        /// <summary>
        /// Draws one pressable tile: a sunken background, the picture if its URL passes Source,
        /// video overlays, and the optional count badge.
        /// </summary>
        private static FrameworkElement Tile(ChatLine line, CommunityMedia m, int index,
                                             double w, double h, CommunityMessageRow.IHost host, int more)
        {
            var canvas = new Grid { Width = w, Height = h, Background = Theme.Get("SXSunkBrush") };
            // For a video the tile shows the poster image, never the video itself.
            var src = Source(m.Kind == CommunityMediaKind.Video ? m.PosterUrl : m.Url);
            if (src is not null)
                canvas.Children.Add(new Image
                {
                    Source = new Microsoft.UI.Xaml.Media.Imaging.BitmapImage(src)
                    { DecodePixelWidth = (int)Math.Min(1600, w * 2) },
                    Stretch = Microsoft.UI.Xaml.Media.Stretch.UniformToFill,
                });

            if (m.Kind == CommunityMediaKind.Video)
            {
                canvas.Children.Add(new Border
                {
                    Width = 48, Height = 48, CornerRadius = new(24),
                    Background = ChatColor.Rgb(0, 0.5),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    Child = new FontIcon { Glyph = "\uF5B0", FontSize = 20,
                        Foreground = ChatColor.Rgb(0xFFFFFF, 1) },
                });
                // The duration label appears only when the media reports a length.
                if (m.DurationMs is { } d)
                    canvas.Children.Add(new Border
                    {
                        Background = ChatColor.Rgb(0, 0.55), CornerRadius = new(8),
                        Padding = new(6, 1, 6, 2),
                        HorizontalAlignment = HorizontalAlignment.Left,
                        VerticalAlignment = VerticalAlignment.Bottom,
                        Margin = new(8),
                        Child = ChatType.Text(Length(d), 11, ChatColor.Rgb(0xFFFFFF, 1), bold: true),
                    });
            }
            // A dark layer over the whole tile carries the count of items that are not shown.
            if (more > 0)
                canvas.Children.Add(new Border
                {
                    Background = ChatColor.Rgb(0, 0.45),
                    Child = new TextBlock
                    {
                        Text = $"+{more}", FontSize = 24, FontFamily = ChatType.Bold,
                        Foreground = ChatColor.Rgb(0xFFFFFF, 1),
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center,
                    },
                });

            var tile = new Border
            {
                CornerRadius = new(14), Child = canvas,
                HorizontalAlignment = HorizontalAlignment.Left,
            };
            var press = new Button
            {
                Content = tile, Padding = new(0), BorderThickness = new(0),
                Background = Theme.Clear, CornerRadius = new(14),
            };
            // Screen readers hear the media's alt text, or a translated "Video" or "Photo" when it
            // has none.
            AutomationProperties.SetName(press, m.Alt
                ?? (m.Kind == CommunityMediaKind.Video ? Lang.T("Video") : Lang.T("Photo")));
            // index is the raw media index, so the host must pass it on unchanged for the viewer
            // to map it.
            press.Click += (_, _) => host.OpenMedia(line, index);
            return press;
        }

        /// <summary>
        /// Rounds to whole seconds and formats as minutes and zero-padded seconds: 65400 ms gives
        /// 65 s and "1:05", and 59600 ms gives "1:00".
        /// </summary>
        public static string Length(int ms)
        {
            var total = (int)Math.Round(ms / 1000.0);
            return $"{total / 60}:{total % 60:00}";
        }

        /// <summary>
        /// Builds one voice-note row: a round play button, a bar track drawn from the waveform
        /// samples, and an optional duration.
        /// </summary>
        private static FrameworkElement Voice(CommunityMedia m, bool own)
        {
            var icon = new FontIcon { Glyph = "\uF5B0", FontSize = 14,
                Foreground = own ? ChatColor.Rgb(0x5957BC, 1) : ChatColor.Rgb(0xFFFFFF, 1) };
            var play = new Button
            {
                Content = icon, Width = 36, Height = 36, CornerRadius = new(18),
                Padding = new(0), BorderThickness = new(0),
                Background = own ? ChatColor.Rgb(0xFFFFFF, 1) : ChatColor.Rgb(0x5957BC, 1),
            };
            AutomationProperties.SetName(play, Lang.T("Play voice note"));

            // A drawn track instead of a control you drag; the profile is decorative.
            var wave = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
            // With no samples, 28 flat bars of value 40, each 12 pixels tall, are drawn; otherwise
            // at most 40 samples are used, and a sample of 100 makes a 24-pixel bar.
            foreach (var sample in (m.Waveform.Count > 0 ? m.Waveform : Enumerable.Repeat(40, 28).ToList()).Take(40))
                wave.Children.Add(new Border
                {
                    Width = 3, Height = 4 + sample * 0.2, CornerRadius = new(1.5),
                    Background = own ? ChatColor.OnOwnMuted : Theme.Get("SXText3Brush"),
                    VerticalAlignment = VerticalAlignment.Center,
                });

            var row = new StackPanel
            {
                Orientation = Orientation.Horizontal, Spacing = 10,
                Margin = new(8, 4, 8, 0),
            };
            row.Children.Add(play);
            row.Children.Add(wave);
            if (m.DurationMs is { } d)
                row.Children.Add(ChatType.Text(Length(d), 12,
                    own ? ChatColor.OnOwnMuted : Theme.Get("SXText3Brush")));
            // Only https sources can be played here, so an ms-appx or rejected URL leaves the
            // button disabled.
            play.IsEnabled = Source(m.Url) is { Scheme: "https" };
            play.Click += (_, _) =>
            {
                var uri = Source(m.Url);
                if (uri is null) return;
                _player ??= new MediaPlayer();
                // Pressing the note that is already playing pauses it and restores the starting
                // glyph.
                if (_playing == m.Url && _player.PlaybackSession.PlaybackState == MediaPlaybackState.Playing)
                {
                    _player.Pause();
                    icon.Glyph = "\uF5B0";
                    return;
                }
                // The source is replaced only for a different URL, so pressing a paused note again
                // resumes from where it stopped.
                if (_playing != m.Url)
                {
                    _player.Source = MediaSource.CreateFromUri(uri);
                    _playing = m.Url;
                }
                _player.Play();
                icon.Glyph = "\uF8AE";
            };
            return row;
        }

        /// <summary>
        /// Pauses whichever note the shared player holds; it does nothing if no note was ever
        /// played.
        /// </summary>
        public static void StopVoice() => _player?.Pause();
    }

    /// <summary>The media viewer: a scrim, the sender and time, and the round arrows.</summary>
    internal sealed class ChatMediaViewer : Grid
    {
        /// <summary>
        /// The message's visual items in their original order; _at indexes into this list, not into
        /// the raw media list.
        /// </summary>
        private readonly IReadOnlyList<CommunityMedia> _items;
        private readonly Action _close;
        private readonly TextBlock _counter;
        private readonly Grid _stage = new();
        private int _at;
        /// <summary>
        /// The video element on the stage, if any, kept so its player can be paused before the
        /// stage changes or the viewer closes.
        /// </summary>
        private MediaPlayerElement? _video;

        public ChatMediaViewer(ChatLine line, int start, Action close)
        {
            _items = [.. line.Media.Where(m => m.Kind != CommunityMediaKind.Audio)];
            // The clicked index is the raw media index (voice notes included when the
            // message is mixed), so translate through the visible list.
            var visible = line.Media.Select((m, i) => (m, i))
                .Where(x => x.m.Kind != CommunityMediaKind.Audio).Select(x => x.i).ToList();
            // If start is a voice index or out of range, IndexOf returns -1 and the viewer opens
            // on the first item.
            _at = Math.Max(0, visible.IndexOf(start));
            _close = close;
            // Three rows: the top bar, the stage that takes all remaining height, and the bottom
            // counter and caption.
            Background = ChatColor.Rgb(0x0B0A0E, 0.92);
            RowDefinitions.Add(new() { Height = GridLength.Auto });
            RowDefinitions.Add(new() { Height = new(1, GridUnitType.Star) });
            RowDefinitions.Add(new() { Height = GridLength.Auto });

            // Top bar: the sender and time, and the close control.
            var top = new Grid { Padding = new(20, 14, 20, 8) };
            var head = new StackPanel();
            // Admin messages show the translated team name instead of the sender's name.
            head.Children.Add(ChatType.Text(line.Admin ? Lang.T("CalneTo team") : line.Name,
                15, ChatColor.Rgb(0xFFFFFF, 1), bold: true));
            head.Children.Add(ChatType.Text(line.Time, 12, ChatColor.Rgb(0xFFFFFF, 0.7)));
            top.Children.Add(head);
            var closeButton = Round("\uE711", Lang.T("Close"), Close);
            closeButton.HorizontalAlignment = HorizontalAlignment.Right;
            top.Children.Add(closeButton);
            Children.Add(top);

            // The wide side margins leave room for the arrow buttons that share the stage's row.
            _stage.Margin = new(72, 8, 72, 8);
            Grid.SetRow(_stage, 1);
            Children.Add(_stage);

            var prev = Round("\uE76B", Lang.T("Previous"), () => Move(-1));
            prev.HorizontalAlignment = HorizontalAlignment.Left;
            prev.Margin = new(16, 0, 0, 0);
            Grid.SetRow(prev, 1);
            var next = Round("\uE76C", Lang.T("Next"), () => Move(1));
            next.HorizontalAlignment = HorizontalAlignment.Right;
            next.Margin = new(0, 0, 16, 0);
            Grid.SetRow(next, 1);
            // The arrows are built every time but added only when there is something to page to;
            // Move has the same guard for the keyboard.
            if (_items.Count > 1)
            {
                Children.Add(prev);
                Children.Add(next);
            }

            var bottom = new StackPanel { Padding = new(20, 6, 20, 18), HorizontalAlignment = HorizontalAlignment.Center, Spacing = 4 };
            _counter = ChatType.Text("", 12, ChatColor.Rgb(0xFFFFFF, 0.7));
            _counter.HorizontalAlignment = HorizontalAlignment.Center;
            bottom.Children.Add(_counter);
            // A caption, when the message has one.
            if (line.Content == ChatContent.Text && !line.TextFallback && line.Text.Length > 0)
            {
                var caption = ChatType.Text(line.Text, 14, ChatColor.Rgb(0xFFFFFF, 1), wrap: true);
                caption.MaxWidth = 640;
                caption.TextAlignment = TextAlignment.Center;
                bottom.Children.Add(caption);
            }
            Grid.SetRow(bottom, 2);
            Children.Add(bottom);

            // Keyboard: Escape closes, the arrows navigate (the viewer takes focus).
            IsTabStop = true;
            // Marking these keys handled stops them from also reaching controls behind the viewer.
            KeyDown += (_, e) =>
            {
                switch (e.Key)
                {
                    case Windows.System.VirtualKey.Escape: e.Handled = true; Close(); break;
                    case Windows.System.VirtualKey.Left: e.Handled = true; Move(-1); break;
                    case Windows.System.VirtualKey.Right: e.Handled = true; Move(1); break;
                }
            };
            // IsTabStop above lets the viewer take focus when it loads, so the arrow and Escape
            // keys reach it without a click first.
            Loaded += (_, _) => Focus(FocusState.Programmatic);
            AutomationProperties.SetName(this, Lang.T("Media"));

            // Shows the starting item right away, so the stage and counter are set before the
            // first paint.
            Show();
        }

        /// <summary>
        /// Makes a round overlay button whose name serves as both its screen-reader name and its
        /// tooltip.
        /// </summary>
        private static Button Round(string glyph, string name, Action act)
        {
            var button = new Button
            {
                Content = new FontIcon { Glyph = glyph, FontSize = 14,
                    Foreground = ChatColor.Rgb(0xFFFFFF, 1) },
                Width = 40, Height = 40, CornerRadius = new(20), Padding = new(0), BorderThickness = new(0),
                Background = ChatColor.Rgb(0xFFFFFF, 0.14), VerticalAlignment = VerticalAlignment.Center,
            };
            AutomationProperties.SetName(button, name);
            ToolTipService.SetToolTip(button, name);
            button.Click += (_, _) => act();
            return button;
        }

        private void Move(int by)
        {
            if (_items.Count < 2) return;
            // Wraps at both ends: with three items, moving back from index 0 gives (0 - 1 + 3) % 3
            // = 2.
            _at = (_at + by + _items.Count) % _items.Count;
            Show();
        }

        private void Show()
        {
            // Pauses any running video before its element is removed; otherwise its audio could
            // keep playing off screen.
            StopVideo();
            _stage.Children.Clear();
            // The counter reads like "2 of 5" and stays empty for a single item.
            _counter.Text = _items.Count > 1 ? Lang.F("{0} of {1}", _at + 1, _items.Count) : "";
            if (_items.Count == 0) return;
            var m = _items[_at];
            // Only an https video is played inline; any other video falls back to its poster
            // image.
            if (m.Kind == CommunityMediaKind.Video && ChatMedia.Source(m.Url) is { Scheme: "https" } video)
            {
                _video = new MediaPlayerElement
                {
                    AreTransportControlsEnabled = true,
                    Stretch = Microsoft.UI.Xaml.Media.Stretch.Uniform,
                    AutoPlay = true,
                };
                _video.Source = MediaSource.CreateFromUri(video);
                _stage.Children.Add(_video);
            }
            else if (ChatMedia.Source(m.Kind == CommunityMediaKind.Video ? m.PosterUrl : m.Url) is { } src)
                _stage.Children.Add(new Image
                {
                    Source = new Microsoft.UI.Xaml.Media.Imaging.BitmapImage(src),
                    Stretch = Microsoft.UI.Xaml.Media.Stretch.Uniform,
                });
            if (m.Alt is { } alt) AutomationProperties.SetName(_stage, alt);
        }

        private void StopVideo()
        {
            var player = _video?.MediaPlayer;
            // Pauses rather than disposes, and dropping the reference lets the next Show start
            // clean.
            if (player is not null) player.Pause();
            _video = null;
        }

        private void Close()
        {
            // The video is stopped before the host's callback runs, so closing never leaves sound
            // behind.
            StopVideo();
            _close();
        }
    }
}
