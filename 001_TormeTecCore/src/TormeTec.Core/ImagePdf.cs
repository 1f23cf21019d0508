using System.Globalization;
using System.IO.Compression;
using System.Text;
namespace TormeTec.Core;

/// <summary>A small hand-written PDF: one image per page, the pixels as deflated RGB.</summary>
public static class ImagePdf
{
    /// <param name="Rgb">Tightly packed, no row padding and no alpha: three bytes per pixel.</param>
    /// <param name="Width">Page size in PDF points, kept apart from the pixel size.</param>
    public sealed record Page(int PixelWidth, int PixelHeight, byte[] Rgb, double Width, double Height);

    /// <summary>
    /// Object numbers are fixed. 1 is the catalog and 2 the page tree. Each page then takes three
    /// in a row from 3: the page, its content and its image. Page i is 3+3i, so the second page
    /// (i=1) uses 6, 7 and 8.
    /// </summary>
    public static byte[] Write(IReadOnlyList<Page> pages)
    {
        // At most three decimals with a dot, so 595.2756 becomes 595.276; a locale comma would
        // break the PDF syntax.
        static string N(double d) => Math.Round(d, 3).ToString("0.###", CultureInfo.InvariantCulture);
        var o = new MemoryStream();
        var offsets = new List<long>();
        void Text(string s) { var b = Encoding.ASCII.GetBytes(s); o.Write(b, 0, b.Length); }
        // Records the byte offset where object n starts, at index n-1, so the xref table can list
        // objects in order.
        void Begin(int n) { while (offsets.Count < n) offsets.Add(0); offsets[n - 1] = o.Position; Text($"{n} 0 obj\n"); }
        Text("%PDF-1.4\n");
        o.Write([0x25, 0xE2, 0xE3, 0xCF, 0xD3, 0x0A]);   // binary comment: marks the file binary
        Begin(1); Text("<< /Type /Catalog /Pages 2 0 R >>\nendobj\n");
        Begin(2); Text($"<< /Type /Pages /Kids [{string.Join(" ", pages.Select((_, i) => $"{3 + 3 * i} 0 R"))}] /Count {pages.Count} >>\nendobj\n");
        for (var i = 0; i < pages.Count; i++)
        {
            var p = pages[i];
            var page = 3 + 3 * i; var content = page + 1; var image = page + 2;
            Begin(page);
            Text($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {N(p.Width)} {N(p.Height)}] " +
                 $"/Resources << /XObject << /Im{i} {image} 0 R >> >> /Contents {content} 0 R >>\nendobj\n");
            // Scales the unit-square image up to the whole page.
            var draw = Encoding.ASCII.GetBytes($"q {N(p.Width)} 0 0 {N(p.Height)} 0 0 cm /Im{i} Do Q\n");
            Begin(content);
            Text($"<< /Length {draw.Length} >>\nstream\n"); o.Write(draw); Text("endstream\nendobj\n");
            var data = Deflate(p.Rgb);
            Begin(image);
            Text($"<< /Type /XObject /Subtype /Image /Width {p.PixelWidth} /Height {p.PixelHeight} " +
                 $"/ColorSpace /DeviceRGB /BitsPerComponent 8 /Interpolate true " +
                 $"/Filter /FlateDecode /Length {data.Length} >>\nstream\n"); o.Write(data); Text("\nendstream\nendobj\n");
        }
        // startxref must give this exact byte offset of the xref keyword.
        var xref = o.Position;
        // Entry 0 is the required free entry, so the table and Size hold the object count plus
        // one.
        Text($"xref\n0 {offsets.Count + 1}\n0000000000 65535 f \n");
        foreach (var off in offsets) Text($"{off:D10} 00000 n \n");
        Text($"trailer\n<< /Size {offsets.Count + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        return o.ToArray();
    }

    private static byte[] Deflate(byte[] data)
    {
        var o = new MemoryStream();
        // Disposing the zlib stream flushes its last block; the buffer is read only after that.
        using (var z = new ZLibStream(o, CompressionLevel.Optimal, leaveOpen: true)) z.Write(data);
        return o.ToArray();
    }

    /// <summary>The exported file's name, from the date and time to the second.</summary>
    public static string FileName(DateTime when) => $"TormeTec {when:yyyy-MM-dd} at {when:HH.mm.ss}.pdf";
}
