/*
 * Checks ImagePdf output by reading its bytes back as Latin-1 text: the header and trailer, the
 * page count, media boxes with fractional sizes, the first image stream inflated with ZLibStream,
 * and the cross-reference offsets. It then checks the export file name, ExportSize.Ratio and the
 * SafeName rules.
 */
using System.IO.Compression;
using System.Text;

namespace TormeTec.Core.Tests;

/// <summary>Core job 3: a marked-up canvas exported as a PDF of its pictures, with a safe name.</summary>
public class ExportTests
{
    [Fact]
    public void APdfHoldsEveryPageWithItsPicture()
    {
        // Twelve pixels, 4 by 3, each three bytes of 255, 0, 0, so the first image stream must
        // inflate to exactly these 36 bytes.
        var red = Enumerable.Range(0, 4 * 3).SelectMany(_ => new byte[] { 255, 0, 0 }).ToArray();
        var pdf = ImagePdf.Write([new ImagePdf.Page(4, 3, red, 200, 150), new ImagePdf.Page(4, 3, red, 100.5, 75)]);
        var text = Encoding.Latin1.GetString(pdf);

        Assert.StartsWith("%PDF-1.4", text);
        Assert.EndsWith("%%EOF\n", text);
        Assert.Contains("/Count 2", text);
        Assert.Contains("/MediaBox [0 0 200 150]", text);
        Assert.Contains("/MediaBox [0 0 100.5 75]", text);
        Assert.Contains("/Width 4 /Height 3", text);

        // The picture's pixels come back out of the first image stream.
        var start = text.IndexOf("stream\n", text.IndexOf("/Subtype /Image")) + "stream\n".Length;
        using var z = new ZLibStream(new MemoryStream(pdf, start, pdf.Length - start), CompressionMode.Decompress);
        var pixels = new byte[red.Length];
        z.ReadExactly(pixels);
        Assert.Equal(red, pixels);

        // The cross-reference table points at each object.
        var xref = int.Parse(text[(text.LastIndexOf("startxref\n") + 10)..].Split('\n')[0]);
        Assert.StartsWith("xref", text[xref..]);
        var second = long.Parse(text[xref..].Split('\n')[4][..10]);
        Assert.StartsWith("2 0 obj", text[(int)second..]);
    }

    [Fact]
    public void NamesAndSizes()
    {
        Assert.Equal("TormeTec 2026-12-10 at 09.05.03.pdf", ImagePdf.FileName(new DateTime(2026, 12, 10, 9, 5, 3)));
        Assert.Equal(1.0, ExportSize.Ratio(2, half: true));
        Assert.True(SafeName.File("shot-1.png"));
        Assert.False(SafeName.File("../escape"));
        Assert.False(SafeName.File("-starts-with-a-dash"));
        Assert.False(SafeName.Id("a/b"));
    }
}
