/*
 * Puts a lesson picture into an Image, trying a list of URLs in order. Show applies a
 * memory-cached picture at once; otherwise, when the Image loads, FetchAsync tries memory, the
 * disk copy, a local file or an HTTP download. It then decodes, caches and fades the picture in.
 * Memory and Missing are shared by all calls, so a URL found bad is skipped afterwards, while 5xx
 * replies and network failures are not recorded and get retried.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Storage.Streams;
using CalneTo.App.Services;

namespace CalneTo.App.Learn;

// Dersin resmi: önce bellekten, olmazsa diske kaydedilmiş kopyadan, olmazsa internetten; sunucu yanıt vermezse boş kalır.
internal static class LearnPictures
{
	static readonly Dictionary<Uri, BitmapImage> Memory = new();
	static readonly HashSet<Uri> Missing = new();
	static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };
	static string Folder => Path.Combine(LearnLink.Folder, "learn", "pictures");

	public static void Show(Image image, IReadOnlyList<Uri> urls, Action shown)
	{
		if (urls.Count == 0) return;
		foreach (var url in urls.Select(Resolve))
		{
			if (Missing.Contains(url)) continue;
			// Only the first URL not marked missing is checked in memory; if it is not cached,
			// loading waits for the Image's Loaded event.
			if (!Memory.TryGetValue(url, out var cached)) break;
			image.Source = cached;
			shown();
			return;
		}
		image.Loaded += async (_, _) =>
		{
			if (image.Source != null) return;
			var picture = await FetchAsync(urls);
			if (picture == null) return;
			image.Opacity = 0;
			image.Source = picture;
			shown();
			var fade = new DoubleAnimation { To = 1, Duration = TimeSpan.FromMilliseconds(250) };
			var board = new Storyboard();
			Storyboard.SetTarget(fade, image);
			Storyboard.SetTargetProperty(fade, "Opacity");
			board.Children.Add(fade);
			board.Begin();
		};
	}

	static async Task<BitmapImage?> FetchAsync(IReadOnlyList<Uri> urls)
	{
		foreach (var url in urls.Select(Resolve))
		{
			if (Missing.Contains(url)) continue;
			if (Memory.TryGetValue(url, out var hit)) return hit;
			var bytes = await Task.Run(() => Kept(url));
			if (bytes == null)
			{
				try
				{
					if (url.IsFile)
					{
						bytes = File.Exists(url.LocalPath) ? await File.ReadAllBytesAsync(url.LocalPath) : null;
						if (bytes == null) { Missing.Add(url); continue; }
					}
					else
					{
						using var answer = await Http.GetAsync(url);
						// A 5xx status ends the whole search without marking the URL, unlike other
						// failed statuses, which move on to the next URL.
						if ((int)answer.StatusCode >= 500) return null; // sunucu yok
						if (!answer.IsSuccessStatusCode) { Missing.Add(url); continue; }
						bytes = await answer.Content.ReadAsByteArrayAsync();
					}
				}
				catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException or UnauthorizedAccessException) { return null; }
			}
			var picture = await DecodeAsync(bytes);
			// Undecodable bytes mark the URL missing and delete any disk copy.
			if (picture == null) { Missing.Add(url); await Task.Run(() => Forget(url)); continue; }
			Memory[url] = picture;
			if (!url.IsFile) await Task.Run(() => Keep(url, bytes));
			return picture;
		}
		return null;
	}

	static async Task<BitmapImage?> DecodeAsync(byte[] bytes)
	{
		try
		{
			using var stream = new InMemoryRandomAccessStream();
			using (var writer = new Windows.Storage.Streams.DataWriter(stream.GetOutputStreamAt(0)))
			{
				writer.WriteBytes(bytes);
				await writer.StoreAsync();
				await writer.FlushAsync();
				// Detaching stops the writer's disposal from closing the stream, which is rewound
				// so the decoder reads from the start.
				writer.DetachStream();
			}
			stream.Seek(0);
			var picture = new BitmapImage();
			await picture.SetSourceAsync(stream);
			// A zero pixel width counts as failure, as does any exception.
			return picture.PixelWidth > 0 ? picture : null;
		}
		catch (Exception) { return null; }
	}

	static Uri Resolve(Uri url) => url;

	/// <summary>
	/// Flattens the URL path into one name, so /lessons/a/b.png becomes lessons_a_b.png; host and
	/// query play no part.
	/// </summary>
	static string FileOf(Uri url) => Path.Combine(Folder, url.AbsolutePath.Trim('/').Replace('/', '_'));

	static byte[]? Kept(Uri url)
	{
		if (url.IsFile) return null;
		try { var path = FileOf(url); return File.Exists(path) ? File.ReadAllBytes(path) : null; }
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
	}

	static void Keep(Uri url, byte[] bytes)
	{
		try
		{
			Directory.CreateDirectory(Folder);
			var path = FileOf(url);
			var fresh = path + ".new";
			// Writing to a .new file and moving it over the target means an interrupted write
			// never leaves half a picture under the real name.
			File.WriteAllBytes(fresh, bytes);
			File.Move(fresh, path, true);
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
	}

	static void Forget(Uri url)
	{
		if (url.IsFile) return;
		try { File.Delete(FileOf(url)); }
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
	}
}
