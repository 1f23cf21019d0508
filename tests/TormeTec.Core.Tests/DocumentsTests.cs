/*
 * Tests the office-package readers, the import kinds and the video rotation, with every input
 * built in memory. Zip packs named XML parts into a zip stream, and Rels writes a relationships
 * part, so each case holds just the parts its reader needs. The asserts pin the text, geometry and
 * cell grid that come out.
 */
using System.IO.Compression;
using System.Text;

namespace TormeTec.Core.Tests;

/// <summary>Core job 4: Word, OpenDocument, PowerPoint and Excel files read into pages, made here as the apps write them.</summary>
public class DocumentsTests
{
    /// <summary>
    /// Namespace names of the word-processing, presentation, drawing, relationships, spreadsheet
    /// and package-relationships vocabularies, interpolated into the parts below.
    /// </summary>
    const string W = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
    const string P = "http://schemas.openxmlformats.org/presentationml/2006/main";
    const string A = "http://schemas.openxmlformats.org/drawingml/2006/main";
    const string R = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
    const string S = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
    const string PR = "http://schemas.openxmlformats.org/package/2006/relationships";

    static MemoryStream Zip(params (string Path, string Text)[] parts)
    {
        var file = new MemoryStream();
        // leaveOpen is true, so disposing the archive, which finishes writing the zip, leaves the
        // stream usable. Position is then rewound so the reader starts at the beginning.
        using (var zip = new ZipArchive(file, ZipArchiveMode.Create, true))
            foreach (var (path, text) in parts)
                using (var s = zip.CreateEntry(path).Open()) s.Write(Encoding.UTF8.GetBytes(text));
        file.Position = 0;
        return file;
    }

    static string Rels(params (string Id, string Target)[] rels) =>
        $"<Relationships xmlns=\"{PR}\">" + string.Concat(rels.Select(r => $"<Relationship Id=\"{r.Id}\" Target=\"{r.Target}\"/>")) + "</Relationships>";

    [Fact]
    public void OfficeAndOpenDocumentFilesAreRead()
    {
        var docx = OfficeXml.ReadDocx(Zip(("word/document.xml",
            $"<w:document xmlns:w=\"{W}\"><w:body><w:p><w:r><w:t>Release notes</w:t></w:r></w:p>" +
            "<w:p><w:r><w:t xml:space=\"preserve\">Second </w:t></w:r><w:r><w:t>line</w:t></w:r></w:p></w:body></w:document>")));
        // Runs within a paragraph join with nothing between them, and paragraphs join with a
        // newline. The preserved trailing space is what keeps "Second line" apart.
        Assert.Equal("Release notes\nSecond line", docx.Text);

        var odt = OfficeXml.ReadOdt(Zip(("content.xml",
            "<office:document-content xmlns:office=\"urn:oasis:names:tc:opendocument:xmlns:office:1.0\" " +
            "xmlns:text=\"urn:oasis:names:tc:opendocument:xmlns:text:1.0\"><office:body><office:text>" +
            "<text:p>Minutes</text:p></office:text></office:body></office:document-content>")));
        Assert.Contains("Minutes", odt.Text);

        // A list inside a list item, and a table inside a cell, each read once.
        var nested = OfficeXml.ReadOdt(Zip(("content.xml",
            "<office:document-content xmlns:office=\"urn:oasis:names:tc:opendocument:xmlns:office:1.0\" " +
            "xmlns:text=\"urn:oasis:names:tc:opendocument:xmlns:text:1.0\" xmlns:table=\"urn:oasis:names:tc:opendocument:xmlns:table:1.0\">" +
            "<office:body><office:text><text:list><text:list-item><text:list><text:list-item><text:p>Inner</text:p></text:list-item></text:list>" +
            "</text:list-item></text:list><table:table><table:table-row><table:table-cell><table:table><table:table-row><table:table-cell>" +
            "<text:p>Cell</text:p></table:table-cell></table:table-row></table:table></table:table-cell></table:table-row></table:table>" +
            "</office:text></office:body></office:document-content>")));
        // The nested list item comes out with a bullet and two spaces, and the nested table's cell
        // comes out as plain text on its own line.
        Assert.Equal("•  Inner\nCell", nested.Text);

        var slides = OfficeXml.ReadPptx(Zip(
            ("ppt/presentation.xml", $"<p:presentation xmlns:p=\"{P}\" xmlns:r=\"{R}\"><p:sldIdLst><p:sldId id=\"256\" r:id=\"rId2\"/>" +
                "<p:sldId id=\"257\" r:id=\"rId3\" show=\"0\"/></p:sldIdLst><p:sldSz cx=\"12192000\" cy=\"6858000\"/></p:presentation>"),
            ("ppt/_rels/presentation.xml.rels", Rels(("rId2", "slides/slide1.xml"), ("rId3", "slides/slide2.xml"))),
            ("ppt/slides/slide1.xml", $"<p:sld xmlns:p=\"{P}\" xmlns:a=\"{A}\"><p:cSld><p:spTree><p:sp><p:spPr><a:xfrm><a:off x=\"12700\" y=\"25400\"/>" +
                "<a:ext cx=\"1270000\" cy=\"635000\"/></a:xfrm></p:spPr><p:txBody><a:p><a:r><a:t>Quarterly plan</a:t></a:r></a:p></p:txBody></p:sp></p:spTree></p:cSld></p:sld>"),
            ("ppt/slides/slide2.xml", $"<p:sld xmlns:p=\"{P}\"><p:cSld><p:spTree/></p:cSld></p:sld>")));
        // Only slide 1 comes back, because slide 2 is marked show="0".
        var slide = Assert.Single(slides);
        // Sizes are stored in EMU and come back divided by 12700. So 12192000 gives 960, and the
        // shape's offset 12700, 25400 and extent 1270000, 635000 give 1, 2, 100 and 50.
        Assert.Equal(960, slide.Width);
        Assert.Equal("Quarterly plan", slide.Text);
        Assert.Equal((1, 2, 100, 50), (slide.Items[0].X, slide.Items[0].Y, slide.Items[0].Width, slide.Items[0].Height));

        var sheets = OfficeXml.ReadXlsx(Zip(
            ("xl/workbook.xml", $"<workbook xmlns=\"{S}\" xmlns:r=\"{R}\"><sheets><sheet name=\"Costs\" r:id=\"rId1\"/>" +
                "<sheet name=\"Secret\" r:id=\"rId1\" state=\"hidden\"/></sheets></workbook>"),
            ("xl/_rels/workbook.xml.rels", Rels(("rId1", "worksheets/sheet1.xml"), ("rId9", "sharedStrings.xml"))),
            ("xl/sharedStrings.xml", $"<sst xmlns=\"{S}\"><si><t>Item</t></si><si><t>Total</t></si></sst>"),
            ("xl/worksheets/sheet1.xml", $"<worksheet xmlns=\"{S}\"><sheetData>" +
                "<row r=\"1\"><c r=\"A1\" t=\"s\"><v>0</v></c><c r=\"B1\"><v>2.5</v></c></row>" +
                "<row r=\"3\"><c r=\"A3\" t=\"s\"><v>1</v></c><c r=\"B3\"><f>B1*4</f></c><c r=\"C3\"><f>SUM(A3, B1)</f></c></row></sheetData></worksheet>")));
        // The hidden sheet points at the same part yet is left out, so it is dropped by its state,
        // not by its target.
        var sheet = Assert.Single(sheets);
        Assert.Equal("Costs", sheet.Name);
        // Cells with t="s" index the shared strings, the absent row 2 comes back blank, and every
        // row is padded to three columns. B3 = B1*4 = 10, and C3 = SUM(A3, B1) = 2.5 because the
        // text in A3 is skipped.
        Assert.Equal([["Item", "2.5", ""], ["", "", ""], ["Total", "10", "2.5"]], sheet.Rows);
    }

    [Fact]
    public void AFileImportsAsItsKind()
    {
        // Extension matching ignores case, and an image file gets null because it has no import
        // kind.
        Assert.Equal(ImportKind.Pdf, ImportKinds.Of("report.PDF"));
        Assert.Equal(ImportKind.Slides, ImportKinds.Of("deck.pptx"));
        Assert.Equal(ImportKind.Sheets, ImportKinds.Of("costs.xlsx"));
        Assert.Equal(ImportKind.Document, ImportKinds.Of("notes.odt"));
        Assert.Equal(ImportKind.Video, ImportKinds.Of("clip.mp4"));
        Assert.Null(ImportKinds.Of("photo.png"));
        Assert.Equal("3 slides", ImportKind.Slides.Count(3));
    }

    [Fact]
    public void AVideosRotationIsReadFromItsTrackMatrix()
    {
        Assert.Equal(90, Mp4Rotation.Degrees(0, 1));
        Assert.Equal(180, Mp4Rotation.Degrees(-1, 0));
        Assert.Equal(270, Mp4Rotation.Degrees(0, -1));
        // A stream holding only one empty box, size 8 and type free, has no track, so no rotation
        // is read.
        Assert.Null(Mp4Rotation.Read(new MemoryStream([0, 0, 0, 8, (byte)'f', (byte)'r', (byte)'e', (byte)'e'])));
    }
}
