using System.Collections.Generic;
using System.Linq;

namespace DynamicIsland.Core.Robot;

/// <summary>How one eye is drawn.</summary>
public enum EyeShape
{
    /// A fully rounded <see cref="MochiEye.Size"/>-wide stroke.
    Line,

    /// One stroke curved through a control point.
    Curve,

    /// Several strokes joined as one jagged run with round joins — a zigzag.
    Polyline,

    /// A dot of <see cref="MochiEye.Size"/> radius around one anchor point.
    Circle,

    /// A heart centred on one anchor point.
    Heart,
}

/// One eye's shape and geometry, kept in box space.
public readonly record struct MochiEye(
    EyeShape Kind,

    /// Anchor points in box coordinates; each inner list is one stroke.
    IReadOnlyList<IReadOnlyList<double[]>> Segments,

    /// The shape's size: the pen width for strokes, the radius for <see cref="EyeShape.Circle"/>
    /// and a scale for <see cref="EyeShape.Heart"/>.
    double Size);

/// Everything that varies by mood; the head outline stays fixed.
public readonly record struct MochiMoodSpec(
    MochiEye Left,
    MochiEye Right,

    /// The whole-head motion held for the mood.
    MochiMotion Motion,

    /// How long the mood is held before returning to neutral.
    double DurationSeconds,

    /// One stroke in box space; null when the mood has no mouth.
    IReadOnlyList<double[]>? Mouth = null,

    /// The mouth's own pen width.
    double MouthThickness = 4);
