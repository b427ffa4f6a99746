/*
 * Checks the goo bridge geometry between the island and a torn-off pill: the residue shrinks with
 * tear progress, and the neck outline is one joined shape early, two separate stubs later, and
 * nothing when sizes are zero or the pill lies above the residue.
 */
using DynamicIsland.Core.Animation;

namespace DynamicIsland.Core.Tests;

public sealed class GooBridgeTests
{
    [Fact]
    public void ResidueShrinksWithTearProgress()
    {
        // At progress 0.25 a 180 × 36 residue shrinks to 135 × 27, three quarters of each side.
        Assert.Equal((135d, 27d), GooBridge.Residue(180, 36, 0.25));
    }

    [Fact]
    public void NeckJoinsThenSnapsIntoTwoStubsThenVanishes()
    {
        // At progress 0.2 the single outline spans from y = 36, the residue bottom, to y = 200,
        // the pill top.
        var joined = GooBridge.Neck(36, 500, 180, 36, 200, 560, 200, 0.2);
        var outline = Assert.Single(joined);
        Assert.Equal(36, outline.Min(p => p.Y), 6);
        Assert.Equal(200, outline.Max(p => p.Y), 6);

        // At 0.8 the neck has snapped, and the upper stub ends above where the lower one begins.
        var snapped = GooBridge.Neck(36, 500, 180, 36, 200, 560, 200, 0.8);
        Assert.Equal(2, snapped.Count);
        Assert.True(snapped[0].Max(p => p.Y) < snapped[1].Min(p => p.Y));

        Assert.Empty(GooBridge.Neck(0, 500, 0, 0, 200, 560, 200, 1));
        // A pill above the residue has no neck.
        Assert.Empty(GooBridge.Neck(36, 500, 180, 36, 20, 560, 200, 0.2));
    }
}
