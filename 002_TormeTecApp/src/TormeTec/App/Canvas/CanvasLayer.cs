using SkiaSharp;
using TormeTec.Core;

namespace TormeTec.App.Canvas;

/// <summary>
/// A retained-frame cache for the canvas. A frame whose key repeats the previous one is
/// drawn once into an offscreen surface and replayed from there as one blit while the key
/// stays the same; a key seen only once is drawn live.
/// </summary>
internal sealed class CanvasLayer : IDisposable
{
    public int Hits { get; private set; }
    public int Misses { get; private set; }

    /// <summary>The offscreen surface, created lazily at the layer's info and reused
    /// across frames.</summary>
    private SKSurface? surface;
    private SKImageInfo surfaceInfo;

    private Key? kept;               // key of the frame the retained state was recorded under
    private Key? lastSeen;           // key of the previous frame (for change detection)
    private int version;

    // Src blend: the blit replaces whatever is under it.
    private static readonly SKPaint copy = new() { BlendMode = SKBlendMode.Src };

    /// Drops the retained state outright, so the next frame is drawn from scratch.
    /// <see cref="version"/> goes up with every call.
    public void Invalidate()
    {
        version++;      // kept-instance null + version++ = full render next frame
        kept = null;
        lastSeen = null;
    }

    /// <summary>One frame of the canvas <paramref name="c"/>, drawing
    /// <paramref name="scene"/> on the <b>SKImageInfo</b> grid as seen through the matrix
    /// <paramref name="c"/> carries. <paramref name="under"/> draws the frame itself.</summary>
    public void Draw(SKCanvas c, SKImageInfo info, Scene scene, bool sharp, Action<SKCanvas> under)
    {
        // The version is part of the key, so every Invalidate makes all earlier keys unequal.
        var key = Key.Of(info, c.TotalMatrix, scene, sharp, version);
        if (kept is not null && surface is not null && key.Equals(kept))
        {
            Hits++;
            Blit(c);                 // the item grid, as the retained frame was recorded under
            return;
        }
        Misses++;
        // Retain only on a key the previous frame already had: the first occurrence is
        // drawn live.
        if (!key.Equals(lastSeen))
        {
            lastSeen = key;
            // When the frame changes, the retained frame is dropped, and the next repeat of this
            // key records it again.
            kept = null;
            under(c);
            return;
        }
        // The surface is rebuilt whenever the output info changes, for example the size.
        if (surface is null || surfaceInfo != info)
        {
            surface?.Dispose();
            surface = SKSurface.Create(info);     // lazily; null if it somehow fails
            surfaceInfo = info;
        }

        // If creation failed, the frame is drawn live and kept stays unset, so the next repeat
        // tries to create the surface again.
        if (surface is null)
        {
            under(c);
            return;
        }

        var sc = surface.Canvas;
        sc.ResetMatrix();
        sc.Clear(SKColors.Transparent);
        // The recording uses the caller's full matrix, so the surface holds device pixels that
        // Blit can copy at identity.
        sc.SetMatrix(c.TotalMatrix);
        under(sc);
        sc.ResetMatrix();
        // Kept is set only after a successful recording, so a hit never blits an empty or stale
        // surface.
        kept = key;
        // The first repeat both records and shows the frame through the surface.
        Blit(c);
    }

    private void Blit(SKCanvas c)
    {
        // Blit the retained frame in device pixels.
        c.Save();
        // Save and Restore give the caller its matrix back, and the clip still applies.
        c.ResetMatrix();
        // Transparent pixels of the retained frame also overwrite the destination.
        surface!.Draw(c, 0, 0, copy);
        c.Restore();
    }

    public void Dispose()
    {
        surface?.Dispose();
        surface = null;
        // After Dispose, the next Draw starts over and creates a new surface.
        kept = lastSeen = null;
    }

    /// <summary>The key a frame is recorded under: the output surface, the view's matrix,
    /// and everything the bottom items draw with (<paramref name="scene"/> and the version).</summary>
    private sealed class Key : IEquatable<Key>
    {
        private SKImageInfo info;
        private SKMatrix matrix;
        private bool sharp;
        private int version;
        private Shot[] shots = [];
        private (SKBitmap? Image, bool)[] images = [];
        private Item[] items = [];
        private double unit;
        private int leading;

        public static Key Of(SKImageInfo info, SKMatrix matrix, Scene scene, bool sharp, int version)
        {
            var m = scene.Markup;
            return new()
            {
                info = info, matrix = matrix, sharp = sharp, version = version,
                unit = m.Unit, leading = Renderer.LeadingEdges(m), shots = [.. m.DrawOrder],
                images = [.. m.DrawOrder.Select(s => scene.Images.TryGetValue(s.Id, out var si)
                                                          ? (si.Image, si.Alive) : ((SKBitmap?)null, false))],
                items = [.. m.Items.Where(i => i.Kind is ItemKind.Redaction or ItemKind.Spotlight or ItemKind.Magnifier)],
            };
        }

        /// <summary>
        /// Bitmaps are compared by reference together with their alive flag, and unit is compared
        /// exactly.
        /// </summary>
        public bool Equals(Key? o) => o is not null && info == o.info && matrix.Equals(o.matrix)
                                     && sharp == o.sharp && version == o.version
                                     && unit.Equals(o.unit) && leading == o.leading
                                     && shots.AsSpan().SequenceEqual(o.shots)
                                     && items.AsSpan().SequenceEqual(o.items)
                                     && images.Length == o.images.Length
                                     && Enumerable.Zip(images, o.images).All(p => p.First.Image == p.Second.Image && p.First.Item2 == p.Second.Item2);
        public override bool Equals(object? obj) => Equals(obj as Key);
        /// <summary>
        /// The hash uses a subset of the fields that Equals compares, so equal keys always hash
        /// alike.
        /// </summary>
        public override int GetHashCode() =>
            HashCode.Combine(info.Width, info.Height, matrix.ScaleX, matrix.TransX, matrix.TransY,
                             shots.Length, items.Length);
    }
}
