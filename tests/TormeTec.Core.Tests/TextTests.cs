/*
 * Tests how text recognised on a shot becomes canvas lines. Tesseract TSV rows are read into
 * words, grouped into lines in canvas coordinates, and written and read back through `ShotText`.
 * Other tests cover which language models get fetched and which fallback fonts follow a script.
 */
namespace TormeTec.Core.Tests;

/// <summary>Core job 13: text read off a shot (Tesseract's TSV for other scripts), placed on the canvas and kept.</summary>
public class TextTests
{
    /// <summary>
    /// The first word row has conf 91. The row with conf 30 is dropped, and so is the "--" row
    /// despite conf 90, while the leading U+200F mark is stripped from the second word.
    /// </summary>
    const string Tsv = "level\tpage_num\tblock_num\tpar_num\tline_num\tword_num\tleft\ttop\twidth\theight\tconf\ttext\n" +
        "5\t1\t1\t1\t1\t1\t10\t20\t40\t10\t91\tשלום\n" +
        "5\t1\t1\t1\t1\t2\t60\t20\t30\t10\t88\t\u200Fעולם\n" +
        "5\t1\t1\t1\t2\t1\t10\t40\t30\t10\t30\tblur\n" +
        "5\t1\t1\t1\t2\t2\t50\t40\t30\t10\t90\t--\n" +
        "5\t1\t1\t1\t3\t1\t10\t60\t50\t10\t95\tThird\n";

    [Fact]
    public void RecognisedWordsBecomeLinesOnTheCanvasAndAreKept()
    {
        var words = OtherScripts.Words(Tsv);
        Assert.Equal(["שלום", "עולם", "Third"], words.Select(w => w.Text));

        var shot = new Shot(Guid.NewGuid(), new Pt(100, 200), new Sz(50, 40), new Rct(100, 200, 50, 40));
        var lines = OtherScripts.Lines(words, shot, pixelScale: 2);
        Assert.Equal(["שלום עולם", "Third"], lines.Select(l => l.Text));
        // Trace: the first line runs from left 10 to 60+30=90, top 20, height 10. At pixelScale 2
        // this is offset (5, 10), width 40 and height 5, and added to the shot origin (100, 200)
        // it gives (105, 210, 40, 5).
        Assert.Equal(new Rct(105, 210, 40, 5), lines[0].Rect);

        var kept = ShotText.Parse(ShotText.Write(lines))!;
        Assert.Equal(lines.Select(l => (l.Text, l.Rect)), kept.Select(l => (l.Text, l.Rect)));
        Assert.Equal(lines[0].Words, kept[0].Words);
        // JSON that is not in the lines shape parses to null rather than to an empty list.
        Assert.Null(ShotText.Parse("{\"not\":\"lines\"}"));
        Assert.True(TextScript.IsRightToLeft(kept[0].Text));
    }

    [Fact]
    public void OnlyTheLanguagesWindowsCannotReadAreFetched()
    {
        // "he-IL" and "iw" both map to "heb", listed only once, and "en-US" is left out because
        // "en" is already readable.
        Assert.Equal(["heb", "amh"], OtherScripts.Wanted(["he-IL", "en-US", "iw", "am-ET"], new HashSet<string> { "en" }));
        Assert.Empty(OtherScripts.Wanted(["he-IL"], new HashSet<string> { "he" }));
        var (sha, size) = OcrModels.Files["amh"];
        // Three zero bytes fail against the listed hash and size.
        Assert.False(OtherScripts.Verify(new byte[3], sha, size));
    }

    [Fact]
    public void FallbackFacesFollowTheScript()
    {
        Assert.Equal(ScriptFonts.JapaneseBold, ScriptFonts.Fallbacks("カメラ", bold: true)[0]);
        Assert.Equal(ScriptFonts.KoreanRegular, ScriptFonts.Fallbacks("한국", bold: false)[^1]);
        Assert.Equal(ScriptFonts.ChineseRegular, ScriptFonts.Fallbacks("中文", bold: false)[^1]);
        Assert.Equal(3, ScriptFonts.Fallbacks("plain", bold: false).Count);
    }
}
