/*
 * Apps' own icons, by id: the program file each id was last seen with is remembered, and its
 * icon is read once through the shell's thumbnail and kept for the rest of the run. An id with no
 * known file, or a file that gives no picture, shows the name's first letter instead.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Storage;
using Windows.Storage.FileProperties;
using CalneTo.App.SleepMode;

namespace CalneTo.App.Shell;

/// <summary>Icons for apps and browsers, read from their program files.</summary>
internal static class AppIcons
{
    static readonly Dictionary<string, string> Files = new(StringComparer.OrdinalIgnoreCase);
    static readonly Dictionary<string, BitmapImage> Read = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Remembers where each listed app's icon comes from.</summary>
    public static void Know(IEnumerable<PickableApp> apps)
    {
        lock (Files)
            foreach (var app in apps)
                if (app.IconFrom is { Length: > 0 } from) Files[app.Id] = from;
    }

    /// <summary>Remembers the program file for one id.</summary>
    public static void KnowFile(string id, string path)
    {
        lock (Files) Files[id] = path;
    }

    /// <summary>The icon for id at size pixels: the letter tile until the picture has been read.</summary>
    public static FrameworkElement Icon(string? id, string name, double size = 64)
    {
        string? file = null;
        if (id is not null) lock (Files) Files.TryGetValue(id, out file);
        if (id is null || file is null) return SleepKit.LetterIcon(name, size);
        var holder = new Grid { Width = size, Height = size };
        holder.Children.Add(SleepKit.LetterIcon(name, size));
        if (Read.TryGetValue(id, out var known)) holder.Children.Add(new Image { Source = known, Width = size, Height = size });
        else _ = LoadAsync(id, file, holder, size);
        return holder;
    }

    /// <summary>Reads the file's icon and lays it over the letter; a file that can't be read keeps the letter.</summary>
    static async Task LoadAsync(string id, string file, Grid holder, double size)
    {
        try
        {
            var storage = await StorageFile.GetFileFromPathAsync(file);
            using var thumb = await storage.GetThumbnailAsync(ThumbnailMode.SingleItem, (uint)Math.Ceiling(size * 2));
            if (thumb is null) return;
            var image = new BitmapImage();
            await image.SetSourceAsync(thumb);
            Read[id] = image;
            holder.Children.Add(new Image { Source = image, Width = size, Height = size });
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or System.Runtime.InteropServices.COMException) { }
    }
}
