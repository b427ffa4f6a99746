/*
 * Tests ShelfBoard, a capped list of items keyed by label without regard to case. It also covers
 * the static rules for which kinds can be opened and which glyph each kind gets.
 */
using DynamicIsland.Core.Shelf;

namespace DynamicIsland.Core.Tests;

public sealed class ShelfTests
{
    [Fact]
    public void BoardHoldsFiveUniqueLabels()
    {
        var board = new ShelfBoard();
        for (var i = 0; i < ShelfBoard.MaxItems; i++)
        {
            Assert.True(board.Add(new ShelfItem($"item{i}", "v", ShelfKind.Text)));
        }

        // A sixth new label is refused. A label matching an existing one in different case
        // replaces that item in place, even when the board is full.
        Assert.False(board.Add(new ShelfItem("extra", "v", ShelfKind.Text)));
        Assert.True(board.Add(new ShelfItem("ITEM0", "https://x", ShelfKind.Url)));
        Assert.Equal(new ShelfItem("ITEM0", "https://x", ShelfKind.Url), board.Items[0]);
        // A whitespace-only value is rejected.
        Assert.False(board.Add(new ShelfItem("kosong", " ", ShelfKind.Text)));

        // Removal matches labels regardless of case and reports false once the item is gone.
        Assert.True(board.Remove("Item1"));
        Assert.False(board.Remove("Item1"));
        Assert.Equal(ShelfBoard.MaxItems - 1, board.Count);
        board.Clear();
        Assert.Empty(board.Items);
    }

    [Fact]
    public void OnlyPathsAndUrlsOpen()
    {
        Assert.True(ShelfBoard.IsOpenable(ShelfKind.Path));
        Assert.True(ShelfBoard.IsOpenable(ShelfKind.Url));
        Assert.False(ShelfBoard.IsOpenable(ShelfKind.Script));
        Assert.NotEqual(ShelfBoard.GlyphFor(ShelfKind.Url), ShelfBoard.GlyphFor(ShelfKind.Path));
        // An unknown kind falls back to the text glyph.
        Assert.Equal(ShelfBoard.GlyphFor(ShelfKind.Text), ShelfBoard.GlyphFor((ShelfKind)99));
    }
}
