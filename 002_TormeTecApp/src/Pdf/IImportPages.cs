/*
 * A contract for a disposable set of import pages, each addressed by an int index alongside Count
 * and Sizes. Per-page members return bitmaps, sizes, labels and import pictures, some of them as
 * tasks.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using TormeTec.Core;
using SkiaSharp;

namespace TormeTec.App.Pdf;

internal interface IImportPages : IDisposable
{
    string Name { get; }

    int Count { get; }

    ImportKind Kind { get; }

    IReadOnlyList<(double Width, double Height)> Sizes { get; }

    /// <summary>
    /// Made returns at once, while Thumbnail must be awaited; both take the same optional sharp
    /// flag, which defaults to false.
    /// </summary>
    BitmapSource Made(int index, bool sharp = false);

    Task<BitmapSource> Thumbnail(int index, bool sharp = false);

    Sz ImportSize(int index);

    Task<SKBitmap> StandIn(int index);

    Task<Capture.Importer.Picture> ForImport(int index);

    string Label(int index);

    string Spoken(int index);

    string SourcePage(int index);

    int ImportAtOnce { get; }
}
