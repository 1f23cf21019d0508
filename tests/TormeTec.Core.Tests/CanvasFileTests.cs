/*
 * Checks that a saved canvas file survives CanvasFile.Parse and ToJson with the same ContentKey,
 * that Group and Order stay out of that key while PixelScale is part of it, and that
 * History<Markup> undoes, redoes and drops its redo once new work is recorded.
 */
namespace TormeTec.Core.Tests;

/// <summary>Core job 1: the canvas file, parsed and written again, as the App saves and syncs it.</summary>
public class CanvasFileTests
{
    const string Saved = "{\"markup\":{\"shots\":[{\"id\":\"6D562CD7-79C5-4D89-929C-1DCC408F9E29\"," +
        "\"rect\":[[1047,357],[681,391]],\"imageSize\":[681,391],\"origin\":[1047,357]}],\"items\":[],\"unit\":1},\"pixelScale\":2," +
        "\"created\":817294511.028144}";

    [Fact]
    public void RoundTripKeepsTheContentKey()
    {
        var file = CanvasFile.Parse(Saved);
        var written = file.ToJson();

        // Equal keys show that writing keeps all the content the key covers; the key is pinned at
        // 64 characters, and the shot read back from the written text still has width 681, taken
        // from the second pair in "rect".
        Assert.Equal(ContentKey.Of(Saved), ContentKey.Of(written));
        Assert.Equal(64, ContentKey.Of(written).Length);
        Assert.Equal(681, CanvasFile.Parse(written).Markup.Shots[0].Rect.Width);
    }

    [Fact]
    public void GroupAndOrderDoNotChangeTheKey()
    {
        var file = CanvasFile.Parse(Saved);
        var grouped = (file with { Group = "g1", Order = 3 }).ToJson();

        Assert.Contains("\"group\":\"g1\"", grouped);
        Assert.Equal(ContentKey.Of(file.ToJson()), ContentKey.Of(grouped));
        // Changing PixelScale from the saved 2 to 1 must change the key, so unlike Group and Order
        // it counts as content.
        Assert.NotEqual(ContentKey.Of(file.ToJson()), ContentKey.Of((file with { PixelScale = 1 }).ToJson()));
    }
}

/// <summary>Undo and redo over the markup, as the canvas records each change.</summary>
public class MarkupHistoryTests
{
    [Fact]
    public void UndoRedoAndNewWorkForgetsTheRedo()
    {
        var shot = new Shot(Guid.NewGuid(), Pt.Zero, new Sz(10, 10), new Rct(0, 0, 10, 10));
        var empty = new Markup([shot], 1, []);
        var boxed = empty with { Items = [Item.Shape(ItemKind.Box, new Rct(1, 1, 4, 4), 1, 2)] };
        var history = new History<Markup>();

        // Recording a change whose before and after are equal leaves nothing to undo.
        history.Record(empty, empty);
        Assert.False(history.CanUndo);
        history.Record(empty, boxed);
        Assert.True(history.TryUndo(boxed, out var undone));
        Assert.Equal(empty, undone);
        Assert.True(history.TryRedo(undone, out var redone));
        Assert.Equal(boxed, redone);

        Assert.True(history.TryUndo(boxed, out _));
        // New work recorded after an undo must clear the redo, so CanRedo turns false; a fresh
        // History has nothing to undo at all.
        history.Record(empty, empty with { Unit = 2 });
        Assert.False(history.CanRedo);
        Assert.False(new History<Markup>().TryUndo(empty, out _));
    }
}
