/*
 * Exercises the animation helpers as pure functions and small state machines: the island morph
 * between geometries, the spring integrator, the cubic Bézier ease, outline point builders, notch
 * sizing, pill placement and the drag-to-detach physics. Each test drives time by hand with fixed
 * 1/60 s frames or explicit deltas, so results are deterministic and need no UI. Tolerances such
 * as 1e-9 and six decimal places absorb floating-point error from the curve math.
 */
using DynamicIsland.Core.Animation;

namespace DynamicIsland.Core.Tests;

public sealed class AnimationTests
{
    /// <summary>
    /// Steps at 60 frames per second until the morph reports rest, capped at 600 frames (10
    /// simulated seconds), so a spring that never settles fails the later assertions instead of
    /// looping forever.
    /// </summary>
    private static void Settle(IslandMorph morph)
    {
        for (var i = 0; i < 600 && !morph.IsAtRest; i++) morph.Step(1 / 60.0);
    }

    [Fact]
    public void MorphSpringsOpenToTargetAndSettles()
    {
        var morph = new IslandMorph();
        morph.SetTarget(IslandGeometry.Music);

        Assert.True(morph.IsOpening);
        Assert.False(morph.IsPageSwap);
        // After one frame the height must lie strictly inside the idle-to-music range, with 0.1 of
        // margin at each end, which shows the morph animates instead of jumping to the target.
        morph.Step(1 / 60.0);
        var first = morph.Current;
        Assert.InRange(first.Height, IslandGeometry.Idle.Height + 0.1, IslandGeometry.Music.Height - 0.1);

        Settle(morph);
        Assert.True(morph.IsAtRest);
        // Exact equality means the settled geometry must match the target with no leftover offset.
        Assert.Equal(IslandGeometry.Music, morph.Current);
    }

    [Fact]
    public void MorphDetectsPageSwapAndSnapsWithReducedMotion()
    {
        var morph = new IslandMorph();
        // SnapTo starts the morph already at Music, so the next SetTarget begins from an open page
        // and counts as a page swap.
        morph.SnapTo(IslandGeometry.Music);

        morph.SetTarget(IslandGeometry.ChatAi);
        Assert.True(morph.IsPageSwap);

        // With reducedMotion the new target is reached at once, so rest and the final geometry
        // hold without any Step.
        morph.SetTarget(IslandGeometry.Idle, reducedMotion: true);
        Assert.True(morph.IsAtRest);
        Assert.Equal(IslandGeometry.Idle, morph.Current);
    }

    [Fact]
    public void ContentAppearsOnlyLateInTheOpening()
    {
        // Readiness is 0 at the idle height and at the threshold height returned for a 226 open
        // height, and 1 at the full 226, so content fades in only above that threshold.
        Assert.Equal(0, IslandMorph.ContentReadiness(IslandGeometry.Idle.Height, 226));
        Assert.Equal(0, IslandMorph.ContentReadiness(IslandMorph.ContentReadinessMinHeight(226), 226), 6);
        Assert.Equal(1, IslandMorph.ContentReadiness(226, 226));
        // A degenerate range with both edges at 0.5 must still give 1 for an input on the edge.
        Assert.Equal(1, IslandMorph.SmoothStep(0.5, 0.5, 0.5));
    }

    [Fact]
    public void SpringReachesTargetAndCapsLongFrames()
    {
        var capped = new SpringValue(0);
        capped.SetTarget(100);
        // A 10 s frame and a 0.1 s frame give the same value, so Step limits long frames to at
        // most 0.1 s; that one step must land between 1 and 99, neither stuck nor at the target.
        capped.Step(10, SpringOptions.Snappy);
        var single = new SpringValue(0);
        single.SetTarget(100);
        single.Step(0.1, SpringOptions.Snappy);
        Assert.Equal(single.Value, capped.Value);
        Assert.InRange(capped.Value, 1, 99);

        // A hundred more 0.1 s steps (10 s in all) must leave the spring at rest on exactly 100.
        for (var i = 0; i < 100; i++) capped.Step(0.1, SpringOptions.Snappy);
        Assert.True(capped.IsAtRest);
        Assert.Equal(100, capped.Value);

        var still = new SpringValue(5);
        still.SetTarget(6);
        // A zero delta must not move the value, even with a target pending.
        still.Step(0, SpringOptions.Snappy);
        Assert.Equal(5, still.Value);
    }

    [Fact]
    public void BezierEaseClampsEnds()
    {
        Assert.Equal(0.3, CubicBezierEase.Linear.Evaluate(0.3), 5);
        // NaN and inputs below 0 give 0, inputs above 1 give 1, and the Opening curve sits above
        // the diagonal at the midpoint.
        Assert.Equal(0, CubicBezierEase.Opening.Evaluate(double.NaN));
        Assert.Equal(0, CubicBezierEase.Opening.Evaluate(-1));
        Assert.Equal(1, CubicBezierEase.Opening.Evaluate(2));
        Assert.True(CubicBezierEase.Opening.Evaluate(0.5) > 0.5);
    }

    [Fact]
    public void AttachedOutlineSpansBodyPlusFlares()
    {
        // Width 150, height 30, radius 14, flare 10: the attached outline adds a flare on each
        // side, so it spans 150 + 2 × 10 = 170, with the first two points at the top corners x = 0
        // and x = 170.
        var points = IslandShapePoints.Create(150, 30, 14, 10);

        Assert.Equal(170, IslandShapePoints.TotalWidth(150, 10));
        Assert.Equal(new IslandShapePoints.Point(0, 0), points[0]);
        Assert.Equal(new IslandShapePoints.Point(170, 0), points[1]);
        Assert.Equal(30, points.Max(p => p.Y), 6);
        Assert.All(points, p => Assert.InRange(p.X, -1e-9, 170 + 1e-9));
    }

    [Fact]
    public void FloatingOutlineClampsRadiusAndInsets()
    {
        // A radius of 50 on a 40-high floating pill is reduced; the first point at x = 20 matches
        // the EffectiveRadius result for the same inputs, and with no flare every x stays within
        // the 100 width.
        var points = IslandShapePoints.Create(100, 40, 50, 10, NotchAttachment.Floating);

        Assert.Equal(new IslandShapePoints.Point(20, 0), points[0]);
        Assert.All(points, p => Assert.InRange(p.X, -1e-9, 100 + 1e-9));

        // An inset of 2 shifts a floating outline by 2 on both axes and narrows it to 100 − 2 × 2
        // = 96, while an attached outline keeps OffsetY at 0.
        var inset = IslandShapePoints.CreateInset(100, 40, 20, 10, NotchAttachment.Floating, 2);
        Assert.Equal((2.0, 2.0), (inset.OffsetX, inset.OffsetY));
        Assert.All(inset.Points, p => Assert.InRange(p.X, -1e-9, 96 + 1e-9));
        Assert.Equal(0, IslandShapePoints.CreateInset(100, 40, 20, 10, NotchAttachment.Attached, 2).OffsetY);
    }

    [Fact]
    public void NotchShapeAndPlacementFollowHeight()
    {
        Assert.Equal(NotchShape.CompactRadius, NotchShape.RadiusFor(30));
        Assert.Equal(NotchShape.ExpandedFlare, NotchShape.FlareFor(500));
        // A NaN height falls back to the compact radius, and a floating pill gets no flare even
        // when tall.
        Assert.Equal(NotchShape.CompactRadius, NotchShape.RadiusFor(double.NaN));
        Assert.Equal(10, NotchShape.EffectiveFlare(40, 30, 22));
        Assert.Equal(20, NotchShape.EffectiveRadius(100, 40, 50, NotchAttachment.Floating));
        Assert.False(NotchShape.HasFlare(NotchAttachment.Floating, 300, 60));

        // A 150-wide pill in 400 starts at (400 − 150) / 2 = 125; a pill wider than its area pins
        // to 0 rather than going negative.
        Assert.Equal(125, PillPlacement.Left(400, 150));
        Assert.Equal(0, PillPlacement.Left(100, 150));
        // A half-pixel drift still counts as centred, but NaN never does.
        Assert.True(PillPlacement.IsCentered(200.5, 200));
        Assert.False(PillPlacement.IsCentered(double.NaN, 200));
        // A 400-wide window on a 1920 monitor at 0 starts at (1920 − 400) / 2 = 760; a zero width
        // returns the monitor left of 10 instead of a centred value.
        Assert.Equal(760, PillPlacement.CenteredWindowLeft(0, 1920, 400));
        Assert.Equal(10, PillPlacement.CenteredWindowLeft(10, 1920, 0));
    }

    [Fact]
    public void DetachPhysicsTearsFlingsAndClampsThrows()
    {
        // A negative pull gives no stretch, and a huge pull stays between 80 and PullStretch.
        Assert.Equal(0, DetachPhysics.StretchFor(-5));
        Assert.InRange(DetachPhysics.StretchFor(10_000), 80, DetachPhysics.PullStretch);
        // Detaching is inclusive at TearDistance, and 39.9 falls short.
        Assert.True(DetachPhysics.ShouldDetach(DetachPhysics.TearDistance));
        Assert.False(DetachPhysics.ShouldDetach(39.9));
        // A movement of (3, 4) still counts as a click, (5, 5) does not; a speed of 300 counts as
        // a fling.
        Assert.True(DetachPhysics.IsClick(3, 4));
        Assert.False(DetachPhysics.IsClick(5, 5));
        Assert.True(DetachPhysics.IsFling(300));

        // ClampThrow scales (6000, 8000), length 10000, down to (1800, 2400), length 3000, keeping
        // the 3:4 direction; one NaN component zeroes the whole throw.
        Assert.Equal((1800.0, 2400.0), DetachPhysics.ClampThrow(6000, 8000));
        Assert.Equal((0.0, 0.0), DetachPhysics.ClampThrow(double.NaN, 1));
        // Projecting from (0, 0) with velocity (100, 0) stops at x = 49.9.
        Assert.Equal(49.9, DetachPhysics.Project(0, 0, 100, 0).X, 6);
        // A throw of 300 from 0 is enough to reach an edge at 900.
        Assert.True(DetachPhysics.ReachesEdge(0, 300, 900));

        // At speed 3000 on the second axis the shape shortens to 1/1.05 and widens to 1.05; an
        // infinite speed falls back to the unstretched (1, 1).
        var (length, width) = DetachPhysics.StretchForSpeed(0, 3000);
        Assert.Equal((1 / 1.05, 1.05), (length, width));
        Assert.Equal((1.0, 1.0), DetachPhysics.StretchForSpeed(double.PositiveInfinity, 0));
    }
}
