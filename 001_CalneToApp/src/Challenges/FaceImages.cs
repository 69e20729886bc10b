/*
 * Caches decoded photos in a dictionary keyed by decode width and absolute URI, with a linked list
 * ordering keys from most to least recently requested. Get either moves a hit to the front, or
 * creates an image, hooks its open and fail events, adds it at the front and trims the tail beyond
 * Most. Photo turns the size into a decode width and fills an ellipse with the shared image. If
 * the image has not opened yet, the ellipse is hidden until it opens.
 */
using System;
using System.Collections.Generic;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using CalneTo.App.Shell;

namespace CalneTo.App.Challenges;

/// <summary>
/// Profile photos for the challenge screen, kept in an app-level working set.
/// Each photo is decoded once per size and shared by every element that shows it;
/// the least recently requested ones are dropped once the set is full.
/// </summary>
internal static class FaceImages
{
    /// <summary>Most decoded faces held at once.</summary>
    public const int Most = 240;

    /// <summary>Number of held images.</summary>
    public static int Count => s_kept.Count;

    /// <summary>
    /// The dictionary and list change together: every held entry's Node sits in s_order under the
    /// same key, and Get and the failure handler always update both.
    /// </summary>
    private static readonly Dictionary<string, Entry> s_kept =
        new(StringComparer.Ordinal);
    private static readonly LinkedList<string> s_order = new();

    private sealed class Entry
    {
        public Entry(BitmapImage image) => Image = image;
        public BitmapImage Image { get; }
        /// <summary>
        /// Set by ImageOpened; Photo reads it to skip the fade for an image that is already open.
        /// </summary>
        public bool Opened { get; set; }
        public LinkedListNode<string>? Node { get; set; }
    }

    private static Entry Get(Uri url, int width)
    {
        // Size is part of the key. The same URL at a second size is a second
        // decode of a different shape, not a reuse of a wrong-sized one.
        var key = width + "|" + url.AbsoluteUri;

        if (s_kept.TryGetValue(key, out var held))
        {
            // Moving a hit to the front keeps the least recently requested key at the tail, which
            // is where eviction removes from.
            s_order.Remove(held.Node!);
            s_order.AddFirst(held.Node!);
            return held;
        }

        var image = new BitmapImage
        {
            DecodePixelWidth = width,
            DecodePixelType = DecodePixelType.Logical,
        };
        var entry = new Entry(image);
        image.ImageOpened += (_, _) => entry.Opened = true;
        // A failed image is dropped so a later Get can try again.
        image.ImageFailed += (_, _) =>
        {
            // After eviction, a newer entry may hold the same key, so a late failure from the
            // dropped image must not remove it.
            if (s_kept.TryGetValue(key, out var e) && ReferenceEquals(e, entry))
            {
                s_kept.Remove(key);
                s_order.Remove(entry.Node!);
            }
        };
        image.UriSource = url;
        entry.Node = s_order.AddFirst(key);
        s_kept[key] = entry;
        // With 240 held, adding a new key makes 241, so one tail key is removed, leaving 240.
        while (s_kept.Count > Most && s_order.Last is { } evicted)
        {
            s_kept.Remove(evicted.Value);
            s_order.RemoveLast();
        }
        return entry;
    }

    /// <summary>
    /// A circular face at the requested size. While the photo opens it stays at
    /// zero opacity and fades in from its ImageOpened event.
    /// </summary>
    public static Ellipse Photo(Uri url, double size)
    {
        var disc = new Ellipse();
        // Size 40.3 gives a width of ceil(80.6) = 81, and size 0 gives 1. Sizes that give the same
        // width share one decode.
        var held = Get(url, Math.Max(1, (int)Math.Ceiling(size * 2)));
        disc.Fill = new ImageBrush { ImageSource = held.Image, Stretch = Stretch.UniformToFill };

        if (held.Opened)
            return disc;

        disc.Opacity = 0;
        // reveal unhooks itself first, so each hookup fades the disc in at most once.
        void reveal(object sender, RoutedEventArgs e)
        {
            held.Image.ImageOpened -= reveal;
            SkeletonMotion.FadeIn(disc, 180);
        }
        held.Image.ImageOpened += reveal;
        // Unhook while off screen; on load, show at once if the photo opened
        // meanwhile, otherwise wait for it again.
        disc.Unloaded += (_, _) => held.Image.ImageOpened -= reveal;
        // Removing before re-adding keeps reveal hooked only once if Loaded fires twice. A photo
        // that opened while off screen is shown at once, with no fade.
        disc.Loaded += (_, _) =>
        {
            held.Image.ImageOpened -= reveal;
            if (held.Opened) disc.Opacity = 1;
            else held.Image.ImageOpened += reveal;
        };
        return disc;
    }
}
