/*
 * Checks the robot face. Every mood's eye points must stay on the canvas. Eyes morph by blending
 * points when shapes match and by cross-fading layers when they differ. Mouths grow from a centre
 * point, events and island shapes pick moods, and gaze eases toward a clamped target. Each test
 * calls static catalog and morph helpers directly, except the gaze test, which drives one
 * MochiGaze instance through repeated Step calls.
 */
using DynamicIsland.Core.Events;
using DynamicIsland.Core.Robot;
using DynamicIsland.Core.State;

namespace DynamicIsland.Core.Tests;

public sealed class RobotTests
{
    [Fact]
    public void EveryMoodDrawsInsideTheCanvas()
    {
        foreach (var mood in Enum.GetValues<MochiMood>())
        {
            var spec = MochiCatalog.For(mood);
            // Both eyes' segments are flattened into one list of x,y pairs, and each pair is
            // checked against the canvas bounds inclusively.
            var points = spec.Left.Segments.Concat(spec.Right.Segments).SelectMany(s => s);
            Assert.All(points, p =>
            {
                Assert.InRange(p[0], 0, MochiCatalog.CanvasWidth);
                Assert.InRange(p[1], 0, MochiCatalog.CanvasHeight);
            });
            // Each mood must have a display label that differs from its enum name.
            Assert.NotEqual(mood.ToString(), MochiCatalog.LabelOf(mood));
        }

        Assert.True(MochiCatalog.HasMouth(MochiMood.Surprised));
        Assert.False(MochiCatalog.HasMouth(MochiMood.Happy));
        Assert.Equal(MochiMotion.Sway, MochiCatalog.For(MochiMood.Sleepy).Motion);
        // An out-of-range mood value still yields a spec, and its left eye is expected to be a
        // curve.
        Assert.Equal(EyeShape.Curve, MochiCatalog.For((MochiMood)99).Left.Kind);
    }

    [Fact]
    public void MorphBlendsSameShapesAndCrossFadesOthers()
    {
        var happy = MochiCatalog.For(MochiMood.Happy).Left;
        var sleepy = MochiCatalog.For(MochiMood.Sleepy).Left;
        var surprised = MochiCatalog.For(MochiMood.Surprised).Left;

        // Happy and sleepy left eyes share a shape, so a 0.5 blend yields a single set of
        // point-wise midpoints rather than layers.
        var mid = MochiMorph.Blend(happy, sleepy, 0.5);
        Assert.Equal(new[] { 33, 28.5, 40, 26.75, 47, 28.5 }, mid.Segments[0].SelectMany(p => p));

        var layers = MochiMorph.BlendLayers(happy, surprised, 0.25);
        // Different shapes at t = 0.25 give two layers: the outgoing one at 1 - 0.25 = 0.75
        // opacity and the incoming one at 0.25.
        Assert.Equal(new[] { 0.75, 0.25 }, layers.Select(l => l.Opacity));
        Assert.Single(MochiMorph.BlendLayers(happy, surprised, 0));
        // At t = 0 the cross-fade collapses to one layer, and with matching shapes even an
        // out-of-range t of 2 gives one layer.
        Assert.Single(MochiMorph.BlendLayers(happy, sleepy, 2));
        Assert.Equal(EyeShape.Curve, MochiMorph.Blend(happy, surprised, 0.4).Kind);
        // Thickness interpolates linearly: 4 + (3 - 4) × 0.5 = 3.5.
        Assert.Equal(3.5, MochiMorph.BlendThickness(4, 3, 0.5));
    }

    [Fact]
    public void MouthGrowsFromCentreAndSwapsCircleForLine()
    {
        var laugh = MochiCatalog.For(MochiMood.Laugh).Mouth!;
        var circle = MochiCatalog.For(MochiMood.Surprised).Mouth!;
        var sad = MochiCatalog.For(MochiMood.Sad).Mouth!;

        Assert.Null(MochiMorph.BlendMouth(null, null, 0.5));
        // A mouth appearing from none starts with every point on the centre (50, 42) at t = 0.
        var growing = MochiMorph.BlendMouth(null, laugh, 0)!;
        Assert.All(growing, p => Assert.Equal(new[] { 50, 42.0 }, p));
        // A circle mouth blending into a line is checked at one coordinate to six decimal places,
        // and at t = 1 the result must match the target's first point.
        Assert.Equal(2.4, MochiMorph.BlendMouth(circle, sad, 0.25)![1][0], 6);
        Assert.Equal(sad[0], MochiMorph.BlendMouth(circle, sad, 1)![0]);
    }

    [Fact]
    public void MoodFollowsEventsAndShape()
    {
        Assert.Equal(MochiMood.Love, MochiMoodMapper.FromEvent(new IslandEvent { Kind = IslandEventKind.SocialMessage }));
        Assert.Equal(MochiMood.Angry, MochiMoodMapper.FromEvent(new IslandEvent { Kind = IslandEventKind.PrivacyCamera }));
        Assert.Equal(MochiMood.Sleepy, MochiMoodMapper.FromShape(IslandShape.Hidden));
        Assert.Equal(MochiMood.Surprised, MochiMoodMapper.FromShape(IslandShape.Compact));
        Assert.Throws<ArgumentNullException>(() => MochiMoodMapper.FromEvent(null!));
        Assert.Equal("#F5F1E8", MochiColors.For(MochiPalette.Cream).Body);
        Assert.Equal(MochiColors.For(MochiPalette.Black), MochiColors.For((MochiPalette)9));
    }

    [Fact]
    public void GazeFollowsClampedTarget()
    {
        var gaze = new MochiGaze();
        // 120 steps of 1/60 s simulate two seconds, enough for the gaze to settle, and the x
        // target of 2 is expected to clamp to 1.
        for (var i = 0; i < 120; i++) gaze.Step(1 / 60.0, 2, -0.5);

        Assert.True(gaze.IsAtRest);
        Assert.Equal((1.0, -0.5), (gaze.X, gaze.Y));

        gaze.Snap(double.NaN, 5);
        // Snap maps NaN to 0 and clamps 5 to 1.
        Assert.Equal((0.0, 1.0), (gaze.X, gaze.Y));
        // The expected values fit each offset divided by its extent and clamped to -1..1: 50/100 =
        // 0.5, and -200/100 = -2 clamps to -1. A zero extent yields 0.
        Assert.Equal((0.5, -1.0), MochiGaze.Direction(50, -200, 100, 100));
        Assert.Equal((0.0, 1.0), MochiGaze.Direction(1, 1, 0, 1));
    }
}
