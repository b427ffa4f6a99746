/*
 * Checks the navigation row that switches between dots and icons by pointer distance with
 * hysteresis, and that every page has a glyph. Step returns true only on the call that flips the
 * mode, and elapsed time accumulates so a far pointer must stay away for a while before the icons
 * fold.
 */
using DynamicIsland.Core.Navigation;
using DynamicIsland.Core.State;

namespace DynamicIsland.Core.Tests;

public sealed class NavigationTests
{
    [Fact]
    public void NearPointerShowsIconsAndFarPointerReturnsDots()
    {
        var row = new NavRowState();
        // A distance of 8 is near enough to show icons at once.
        Assert.True(row.Step(8, onStage: true, elapsedMs: 16));
        Assert.True(row.IconsVisible);

        var flips = 0;
        for (var i = 0; i < 20; i++)
        {
            // Twenty far frames of 16 ms (320 ms) fold the row exactly once.
            if (row.Step(400, onStage: true, elapsedMs: 16)) flips++;
        }

        Assert.Equal(1, flips);
        Assert.False(row.IconsVisible);
    }

    [Fact]
    public void HysteresisHoldsModeUntilFarForLongOrOffStage()
    {
        var row = new NavRowState();
        // Between the thresholds the mode holds, dots or icons.
        Assert.False(row.Step(40, onStage: true, elapsedMs: 500));
        Assert.False(row.IconsVisible);
        row.Step(4, onStage: true, elapsedMs: 16);
        Assert.False(row.Step(40, onStage: true, elapsedMs: 500));

        // A brief trip far away does not fold the row, and coming back near restarts the hold.
        Assert.False(row.Step(400, onStage: true, elapsedMs: 100));
        row.Step(4, onStage: true, elapsedMs: 16);
        Assert.False(row.Step(400, onStage: true, elapsedMs: 100));
        Assert.True(row.IconsVisible);

        // Leaving the stage folds the icons at once, even with zero elapsed time and a near
        // pointer.
        Assert.True(row.Step(4, onStage: false, elapsedMs: 0));
        Assert.False(row.IconsVisible);
    }

    [Fact]
    public void EveryPageHasAGlyph()
    {
        // Every value of the enum, including any added later, must map to a non-empty glyph.
        foreach (var page in Enum.GetValues<IslandPage>())
        {
            Assert.False(string.IsNullOrEmpty(NavRowIcons.Glyph(page)));
        }

        Assert.NotEqual(NavRowIcons.Glyph(IslandPage.Music), NavRowIcons.Glyph(IslandPage.Settings));
    }
}
