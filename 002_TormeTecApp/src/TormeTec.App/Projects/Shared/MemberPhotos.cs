using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using TormeTec.App.Canvas;
using TormeTec.App.History;
using TormeTec.Core;
using SkiaSharp;

namespace TormeTec.App.Projects.Shared;

/// <summary>
/// Who is someone from what the track has for them: a photo, fetched once
/// and kept from its own address, may stand in place of the initials —
/// in the views and in drawn shots. Where no photo is kept, the letters
/// stand.
/// </summary>
static class MemberPhotos
{
	static readonly System.Net.Http.HttpClient http = new() { Timeout = TimeSpan.FromSeconds(20) };
	public static readonly MemberPhotoCache Cache = new(
		() => Path.Combine(Recents.ProfileRoot, "MemberPhotos"), Download);
	static readonly Dictionary<string, (byte[] bytes, BitmapSource banner, SKImage skia)> decoded = new();

	// Faces that were still describing a stand-in when their picture
	// arrived, by what they said they wanted.
	static readonly List<(WeakReference<Border> face, string picture)> waiting = new();

	/// <summary>A photo a face was waiting on came in: the people shown
	/// again, so the letters go.</summary>
	public static event Action? Arrived;

	static async Task<byte[]?> Download(Uri url)
	{
		if (url.Scheme != Uri.UriSchemeHttps) return null;
		using var answer = await http.GetAsync(url, System.Net.Http.HttpCompletionOption.ResponseHeadersRead);
		if (!answer.IsSuccessStatusCode || answer.RequestMessage?.RequestUri?.Scheme != Uri.UriSchemeHttps)
			return null;
		if (answer.Content.Headers.ContentLength > 4 << 20) return null;
		await using var body = await answer.Content.ReadAsStreamAsync();
		using var kept = new MemoryStream();
		var piece = new byte[16 << 10];
		int N;
		while ((N = await body.ReadAsync(piece)) > 0)
		{
			if (kept.Length + N > 4 << 20) return null;
			kept.Write(piece, 0, N);
		}
		return kept.ToArray();
	}

	/// <summary>The kept photo's picture as views read it, converted
	/// once: a banner per window would cost more than keeping one.</summary>
	static (BitmapSource banner, SKImage skia)? Decoded(string picture)
	{
		var bytes = Cache.Get(picture);
		if (bytes == null) return null;
		var key = picture.Trim();
		lock (decoded)
			if (decoded.TryGetValue(key, out var kept) && kept.bytes == bytes)
				return (kept.banner, kept.skia);
		using var held = Pictures.Decode(bytes);
		if (held == null) return null;
		// Face-sized: a banner the size of the area would be decoded and
		// kept for a quarter-size circle.
		var scale = (double)Math.Min(128, Math.Min(held.Width, held.Height)) / Math.Min(held.Width, held.Height);
		using var small = held.Resize(new SKImageInfo(
			Math.Max(1, (int)Math.Round(held.Width * scale)), Math.Max(1, (int)Math.Round(held.Height * scale))),
			new SKSamplingOptions(SKCubicResampler.Mitchell)) ?? held.Copy();
		var banner = Pictures.ToSource(small);
		if (banner == null) return null;
		var skia = SKImage.FromBitmap(small);
		lock (decoded) decoded[key] = (bytes, banner, skia);
		return (banner, skia);
	}

	public static BitmapSource? Image(string picture) => Decoded(picture)?.banner;

	public static SKImage? Skia(string picture) => Decoded(picture)?.skia;

	public static void Dress(Border face, string picture)
	{
		if (MemberPhotoCache.Address(picture) == null) return;
		var image = Image(picture);
		if (image != null) { Show(face, image); return; }
		waiting.RemoveAll(w => !w.face.TryGetTarget(out _));
		waiting.Add((new(face), picture.Trim()));
	}

	static void Show(Border face, BitmapSource image)
	{
		face.Background = new ImageBrush(image) { Stretch = Stretch.UniformToFill, AlignmentX = AlignmentX.Center, AlignmentY = AlignmentY.Center };
		if (face.Child is TextBlock letters) letters.Visibility = Visibility.Collapsed;
		System.Windows.Automation.AutomationProperties.SetItemStatus(face, "photo");
	}

	public static bool Shows(Border face) => face.Background is ImageBrush;

	/// <summary>A member's photo, drawn circle-clipped at its centre — when
	/// one is kept. Nothing is drawn when there is no kept photo, and false
	/// is returned.</summary>
	public static bool Draw(SKCanvas c, string picture, float cx, float cy, float radius)
	{
		var photo = Skia(picture);
		if (photo == null) return false;
		// Cropped to fill the circle whole, like the member's face beside it.
		var scale = Math.Max(2 * radius / photo.Width, 2 * radius / photo.Height);
		var w = photo.Width * scale;
		var h = photo.Height * scale;
		c.Save();
		using (var path = new SKPath()) { path.AddCircle(cx, cy, radius); c.ClipPath(path, antialias: true); }
		c.DrawImage(photo, SKRect.Create(cx - w / 2, cy - h / 2, w, h), new SKSamplingOptions(SKCubicResampler.Mitchell));
		c.Restore();
		return true;
	}

	public static void ForgetForTest()
	{
		lock (decoded) decoded.Clear();
		Cache.ForgetMemory();
	}

	static MemberPhotos()
	{
		Cache.Arrived += picture => Sharing.OnMain(() =>
		{
			AppLog.Write("projects: a member's photo came in");
			// A face still describing a stand-in gets the photo, real
			// and kept once — a refused photo stays the letters.
			foreach (var w in waiting.ToList())
			{
				if (!w.face.TryGetTarget(out var face)) { waiting.Remove(w); continue; }
				if (w.picture != picture) continue;
				var image = Image(picture);
				if (image != null) { Show(face, image); waiting.Remove(w); }
			}
			Arrived?.Invoke();
		});
	}
}
