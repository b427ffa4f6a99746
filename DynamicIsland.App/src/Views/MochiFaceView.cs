/*
 * Builds and animates a WPF face: a Grid holds a Viewbox that scales a fixed-size head canvas,
 * which stacks a clipped body canvas, an outline and a face canvas of eyes and mouth. While
 * running, a render-priority DispatcherTimer calls OnFrame every 33 ms or so. Each frame steps the
 * shared motion model, eases the head tilt, advances any mood morph and writes the motion values
 * into the head and eye transforms. A mood change records from and target moods and resets the
 * morph to 0, and DrawExpression rebuilds the face children by blending the two catalog specs at
 * the current progress. With reduced motion on, the transforms stay at a rest pose and gaze and
 * gestures are ignored.
 */
using DynamicIsland.Core.ChatAi;
using DynamicIsland.Core.Robot;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Ink;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace DynamicIsland.App.Views;

/// <summary>
/// Mochi's face. Expressions morph between moods; gaze, blink and
/// gestures drive this element.
/// </summary>
public sealed class MochiFaceView
{
    /// <summary>
    /// Timer interval in milliseconds; 33 ms gives roughly 30 frames per second.
    /// </summary>
    private const int FrameMs = 33;

    private readonly Grid _root;
    private readonly Canvas _head;
    private readonly Canvas _face;
    private readonly Path _bodyPath;
    private readonly Path _shadePath;
    private readonly Path _outlinePath;
    private readonly Path _vignettePath;
    private readonly Path _rimPath;
    private readonly DispatcherTimer _timer;
    /// <summary>
    /// These transforms are created once and then mutated in place by ApplyMotion and
    /// ApplyRestPose, so the visual tree keeps referring to the same objects.
    /// </summary>
    private readonly ScaleTransform _headScale = new(1.0, 1.0);
    private readonly RotateTransform _headRotate = new(0);
    private readonly TranslateTransform _headTranslate = new(0, 0);
    private readonly TranslateTransform _eyesTranslate = new(0, 0);
    private readonly ScaleTransform _eyesScale = new(1.0, 1.0);
    /// <summary>
    /// Holds the gaze, blink, gesture, squash, lift and time values that OnFrame steps and
    /// ApplyMotion reads.
    /// </summary>
    private readonly MochiFaceMotion _motion = new(null);
    private MochiPalette _palette = MochiPalette.Black;
    private MochiMood _mood = MochiMood.Happy;
    /// <summary>
    /// _fromMood and _targetMood are the ends of the current morph and _morph is its progress from
    /// 0 to 1; a value of 1 means no morph is pending.
    /// </summary>
    private MochiMood _targetMood = MochiMood.Happy;
    private MochiMood _fromMood = MochiMood.Happy;
    private double _morph = 1;
    private double _width;
    /// <summary>
    /// Environment.TickCount64 value of the previous frame, used to derive the frame delta.
    /// </summary>
    private long _lastFrame;
    /// <summary>
    /// Head tilt in degrees, eased each frame toward -2 for Sleepy and toward 0 otherwise.
    /// </summary>
    private double _tilt;
    private double _rimLevel;
    private bool _running;
    private bool _reducedMotion;
    private bool _disposed;
    /// <summary>
    /// Screen-coordinate point to look at, or null; ComputeLook converts it every frame.
    /// </summary>
    private Point? _lookTarget;

    public MochiFaceView(double width = 108)
    {
        // The width is floored at 24, so a request of 10 gives a 24-wide element.
        _width = Math.Max(24, width);
        _bodyPath = new Path { Fill = Brushes.Transparent };
        _shadePath = new Path { Fill = Brushes.Transparent, Opacity = 0.30 };
        _vignettePath = MochiBody3D.CreateVignette(_palette);
        _rimPath = MochiBody3D.CreateRimLight(_palette);
        _outlinePath = new Path { StrokeThickness = MochiCatalog.OutlineThickness, Fill = Brushes.Transparent };
        _face = new Canvas
        {
            Width = MochiCatalog.CanvasWidth,
            Height = MochiCatalog.CanvasHeight,
            IsHitTestVisible = false,
            RenderTransformOrigin = new Point(0.5, 0.5),
            RenderTransform = new TransformGroup
            {
                Children = { _eyesScale, _eyesTranslate }
            }
        };
        // The origin sits at 62% of the height, so head scaling and rotation pivot below the
        // centre.
        _head = new Canvas
        {
            Width = MochiCatalog.CanvasWidth,
            Height = MochiCatalog.CanvasHeight,
            RenderTransformOrigin = new Point(0.5, 0.62),
            RenderTransform = new TransformGroup
            {
                Children = { _headScale, _headRotate, _headTranslate }
            }
        };
        // Clipping to the body outline keeps the shade, highlight, glint, vignette and rim layers
        // inside the silhouette; each child added later draws over the earlier ones.
        var body = new Canvas
        {
            Width = MochiCatalog.CanvasWidth,
            Height = MochiCatalog.CanvasHeight,
            Clip = Geometry.Parse(MochiCatalog.BodyPath)
        };
        body.Children.Add(_bodyPath);
        body.Children.Add(_shadePath);
        body.Children.Add(MochiBody3D.CreateHighlight());
        body.Children.Add(MochiBody3D.CreateGlint());
        body.Children.Add(_vignettePath);
        body.Children.Add(_rimPath);
        // The order body, outline, face puts the eyes and mouth on top of everything else.
        _head.Children.Add(body);
        _head.Children.Add(_outlinePath);
        _head.Children.Add(_face);
        // The root has the requested size, and the Viewbox scales the fixed catalog canvas
        // uniformly to fit it.
        _root = new Grid { IsHitTestVisible = false, Width = _width, Height = _width * MochiCatalog.AspectRatio };
        _root.Children.Add(new Viewbox
        {
            Child = _head,
            Stretch = Stretch.Uniform,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        });
        // The timer ticks on the dispatcher thread, so OnFrame can touch visuals directly; it
        // starts only through SetRunning.
        _timer = new DispatcherTimer(DispatcherPriority.Render) { Interval = TimeSpan.FromMilliseconds(FrameMs) };
        _timer.Tick += (_, _) => OnFrame();
        ApplyPalette();
        DrawExpression(MochiMood.Happy, MochiMood.Happy, 1);
    }

    public FrameworkElement Element => _root;

    /// <summary>
    /// The mood the face settled on most recently.
    /// </summary>
    public MochiMood Mood => _mood;

    public bool IsAnimating => _running;
    /// <summary>
    /// Ignored after Dispose or when the state is unchanged; stopping the timer also restarts the
    /// motion model.
    /// </summary>
    public void SetRunning(bool running)
    {
        if (_disposed || _running == running)
        {
            return;
        }

        _running = running;
        if (running)
        {
            // Resetting the stamp keeps the first tick's delta from including the whole paused
            // time.
            _lastFrame = Environment.TickCount64;
            _timer.Start();
        }
        else
        {
            _timer.Stop();
            _motion.Restart();
        }
    }

    public bool ReducedMotion
    {
        get => _reducedMotion;
        // Turning reduced motion on snaps to the rest pose at once; turning it off takes effect on
        // the next frame through ApplyMotion.
        set
        {
            _reducedMotion = value;
            if (value)
            {
                _motion.Restart();
                ApplyRestPose();
            }
        }
    }

    public void SetPalette(MochiPalette palette)
    {
        if (_palette == palette)
        {
            return;
        }

        _palette = palette;
        ApplyPalette();
    }

    /// <summary>
    /// Compared against the target rather than the settled mood, so repeating the same request
    /// during a morph does not restart it.
    /// </summary>
    public void SetMood(MochiMood mood)
    {
        if (mood == _targetMood)
        {
            return;
        }

        // _mood still holds the old from mood while a morph runs, so a change mid-morph starts
        // from it: during Happy to Sad at 0.5, SetMood(Angry) morphs Happy to Angry from 0.
        _fromMood = _mood;
        _targetMood = mood;
        _morph = 0;
        _motion.Drowsy = mood == MochiMood.Sleepy;
        if (!_reducedMotion)
        {
            // Every mood change starts a blink unless reduced motion is on.
            _motion.BlinkNow();
        }
    }

    public void SetGazePattern(MochiGazePattern pattern)
    {
        _motion.Pattern = pattern;
    }

    /// <summary>The body rim brightens toward the cursor.</summary>
    public void SetRimLight(double level)
    {
        // Clamped to [0, 1], so 1.5 becomes 1.
        _rimLevel = Math.Clamp(level, 0, 1);
    }

    public void PlayGesture(MochiGesture gesture)
    {
        if (_reducedMotion)
        {
            return;
        }

        // Gestures requested under reduced motion are dropped, not queued.
        _motion.PlayGesture(gesture);
    }

    public void LookAt(Point? screenPoint)
    {
        _lookTarget = screenPoint;
    }

    /// <summary>
    /// Normalises the target's offset from the root centre by 260 px horizontally and 180 px
    /// vertically and clamps each axis to [-1, 1]; a target 130 px right and 360 px above gives
    /// (0.5, -1).
    /// </summary>
    private (double X, double Y)? ComputeLook()
    {
        if (_lookTarget is not { } target || _reducedMotion)
        {
            return null;
        }

        try
        {
            var center = _root.PointToScreen(new Point(_root.ActualWidth / 2, _root.ActualHeight / 2));
            return (
                Math.Clamp((target.X - center.X) / 260, -1, 1),
                Math.Clamp((target.Y - center.Y) / 180, -1, 1));
        }
        catch (InvalidOperationException)
        {
            return null;
        }
    }

    private void OnFrame()
    {
        if (_disposed)
        {
            _timer.Stop();
            return;
        }

        var now = Environment.TickCount64;
        // The delta in seconds is clamped to [0, 0.1], so a 500 ms stall advances the motion by
        // only 0.1 s.
        var dt = Math.Clamp((now - _lastFrame) / 1000.0, 0, 0.1);
        _lastFrame = now;
        _motion.Step(dt, ComputeLook(), 0);
        var tiltTarget = _targetMood == MochiMood.Sleepy ? -2.0 : 0;
        // Exponential easing: at a 0.033 s delta each frame closes about 10% of the remaining gap.
        _tilt += (tiltTarget - _tilt) * Math.Min(1, dt * 3);
        if (_morph < 1)
        {
            // Progress grows by 10 per second, so at 0.033 s steps it goes 0.33, 0.66, 0.99, 1 and
            // a morph lasts about four ticks.
            _morph = Math.Min(1, _morph + dt * 10);
            _mood = _morph >= 1 ? _targetMood : _fromMood;
            // The face is rebuilt only while morphing; otherwise the face children stay as they
            // are.
            DrawExpression(_fromMood, _targetMood, _morph);
        }

        ApplyMotion();
    }

    private void ApplyMotion()
    {
        if (_reducedMotion)
        {
            ApplyRestPose();
            return;
        }

        var unit = 50.0;
        var gazeX = _motion.GazeX;
        var gazeY = _motion.GazeY;
        // At full gaze the eyes shift 6.5 units horizontally and 5 vertically.
        _eyesTranslate.X = gazeX * unit * 0.13;
        _eyesTranslate.Y = gazeY * unit * 0.10;
        // Sideways gaze narrows the eyes by up to 8%, so a gaze of 1 gives 0.92.
        var convergence = 1 - Math.Abs(gazeX) * 0.08;
        _eyesScale.ScaleX = convergence * _motion.ListeningBoost;
        // A full blink leaves 8% of the eye height.
        _eyesScale.ScaleY = (1 - _motion.Blink * 0.92) * _motion.ListeningBoost;
        // Sine of time times pi over 2 has a 4 s period; taking its absolute value means the head
        // only rises, by up to 0.9, twice per cycle, and lift adds 6 units per unit.
        var bob = Math.Sin(_motion.Time * Math.PI / 2) * 0.9;
        _headTranslate.Y = -Math.Abs(bob) - _motion.Lift * 6;
        _headRotate.Angle = _motion.GestureYaw * 0.45 + _tilt;
        _headTranslate.Y += _motion.GesturePitch * 0.22;
        // Squash trades height for width: a squash of 0.2 gives ScaleY 0.8 and ScaleX 1.1.
        var heightScale = 1 - _motion.Squash;
        _headScale.ScaleY = heightScale;
        _headScale.ScaleX = 1 + (1 - heightScale) * 0.5;
        // Opacity is 0.14 plus 0.42 per rim level; above 0 a shimmer factor between 0.85 and 1
        // with a 2.8 s period applies, so level 1 swings between about 0.48 and 0.56.
        _rimPath.Opacity = (0.14 + _rimLevel * 0.42) * (_rimLevel > 0 ? 0.85 + 0.15 * Math.Sin(_motion.Time * Math.PI * 5 / 7) : 1);
    }

    private void ApplyRestPose()
    {
        _eyesTranslate.X = 0;
        _eyesTranslate.Y = 0;
        _eyesScale.ScaleX = 1;
        _eyesScale.ScaleY = 1;
        _headTranslate.Y = 0;
        _headRotate.Angle = 0;
        _headScale.ScaleX = 1;
        _headScale.ScaleY = 1;
        // Matches the rim opacity ApplyMotion gives at level 0.
        _rimPath.Opacity = 0.14;
    }

    private void ApplyPalette()
    {
        var colors = MochiColors.For(_palette);
        _bodyPath.Fill = MochiBody3D.BodyBrush(_palette, colors);
        _shadePath.Fill = Brush(colors.Shade);
        // Fresh vignette and rim paths are built only to copy their brushes, so the paths already
        // in the tree keep their identity.
        _vignettePath.Fill = MochiBody3D.CreateVignette(_palette).Fill;
        _rimPath.Stroke = MochiBody3D.CreateRimLight(_palette).Stroke;
        _outlinePath.Stroke = Brush(colors.Outline);
        _outlinePath.Data = Geometry.Parse(
            MochiCatalog.BodyPath);
        // Eye, heart and mouth brushes come from the palette, so the face is redrawn at the
        // current morph state.
        DrawExpression(_fromMood, _targetMood, _morph);
    }

    /// <summary>
    /// Clears and rebuilds every face child: left eye layers, then right, then the mouth, which is
    /// omitted when the blend yields null.
    /// </summary>
    private void DrawExpression(MochiMood from, MochiMood to, double progress)
    {
        _face.Children.Clear();
        var fromSpec = MochiCatalog.For(from);
        var toSpec = MochiCatalog.For(to);
        var colors = MochiColors.For(_palette);
        var brush = Brush(colors.Eyes);
        DrawEyeLayers(MochiMorph.BlendLayers(fromSpec.Left, toSpec.Left, progress), brush, colors);
        DrawEyeLayers(MochiMorph.BlendLayers(fromSpec.Right, toSpec.Right, progress), brush, colors);
        var mouth = MochiMorph.BlendMouth(fromSpec.Mouth, toSpec.Mouth, progress);
        if (mouth is not null)
        {
            DrawMouth(mouth, MochiMorph.BlendThickness(fromSpec.MouthThickness, toSpec.MouthThickness, progress), brush, colors);
        }
    }

    /// <summary>
    /// Layers with opacity up to 0.001 are skipped; the child count taken before each DrawEye marks
    /// the children added for that layer, and only those receive a partial opacity below 0.999.
    /// </summary>
    private void DrawEyeLayers(IReadOnlyList<MochiMorph.EyeLayer> layers, Brush brush, MochiColors colors)
    {
        foreach (var layer in layers)
        {
            if (layer.Opacity <= 0.001)
            {
                continue;
            }

            var count = _face.Children.Count;
            DrawEye(layer.Eye, brush, colors);
            if (layer.Opacity < 0.999)
            {
                for (var index = count; index < _face.Children.Count; index++)
                {
                    _face.Children[index].Opacity = layer.Opacity;
                }
            }
        }
    }

    /// <summary>
    /// Circle draws a filled dot of radius Size at the first point of the first segment, Heart uses
    /// the palette's heart colour, and other kinds stroke each segment with Size as the line
    /// thickness.
    /// </summary>
    private void DrawEye(MochiEye eye, Brush brush, MochiColors colors)
    {
        switch (eye.Kind)
        {
            case EyeShape.Circle:
            {
                var center = eye.Segments[0][0];
                var dot = new Ellipse { Width = eye.Size * 2, Height = eye.Size * 2, Fill = brush };
                Canvas.SetLeft(dot, center[0] - eye.Size);
                Canvas.SetTop(dot, center[1] - eye.Size);
                _face.Children.Add(dot);
                break;
            }
            case EyeShape.Heart:
            {
                var center = eye.Segments[0][0];
                _face.Children.Add(MochiPortrait.CreateHeartShape(center[0], center[1], eye.Size, Brush(colors.Heart)));
                break;
            }
            default:
                foreach (var segment in eye.Segments)
                {
                    _face.Children.Add(new Path
                    {
                        Data = MochiPortrait.CreateEyeGeometry(segment, eye.Kind),
                        Stroke = brush,
                        StrokeThickness = eye.Size,
                        StrokeStartLineCap = PenLineCap.Round,
                        StrokeEndLineCap = PenLineCap.Round,
                        StrokeLineJoin = PenLineJoin.Round,
                        Fill = Brushes.Transparent
                    });
                }
                break;
        }
    }

    private void DrawMouth(IReadOnlyList<double[]> mouth, double thickness, Brush brush, MochiColors colors)
    {
        // A two-point mouth whose second point is (r, 0) acts as a ring: when r is at most 0.05
        // nothing is drawn.
        if (mouth.Count == 2 && mouth[1].Length == 2 && mouth[1][1] == 0 && mouth[1][0] <= 0.05)
        {
            return;
        }

        // For r above 0 a ring is centred on the first point, so [[x, y], [4, 0]] gives a ring 8
        // wide with 0.7 of the mouth thickness.
        if (mouth.Count == 2 && mouth[1].Length == 2 && mouth[1][0] > 0 && mouth[1][1] == 0)
        {
            var radius = mouth[1][0];
            var ring = new Ellipse
            {
                Width = radius * 2,
                Height = radius * 2,
                Stroke = brush,
                StrokeThickness = thickness * 0.7,
                Fill = Brushes.Transparent
            };
            Canvas.SetLeft(ring, mouth[0][0] - radius);
            Canvas.SetTop(ring, mouth[0][1] - radius);
            _face.Children.Add(ring);
            return;
        }

        // Three or more points draw a curve, and fewer draw a line.
        var kind = mouth.Count >= 3 ? EyeShape.Curve : EyeShape.Line;
        _face.Children.Add(new Path
        {
            Data = MochiPortrait.CreateEyeGeometry(mouth, kind),
            Stroke = brush,
            StrokeThickness = thickness,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            StrokeLineJoin = PenLineJoin.Round,
            Fill = Brushes.Transparent
        });
    }

    /// <summary>
    /// Renders a single interpolation frame synchronously and stops the timer.
    /// </summary>
    public void DrawMorphFrameForVerification(MochiMood from, MochiMood to, double progress)
    {
        // Stops the timer and clears _running, so a later SetRunning(true) starts the timer again.
        _timer.Stop();
        _running = false;
        _fromMood = from;
        _targetMood = to;
        _morph = Math.Clamp(progress, 0, 1);
        _mood = _morph >= 1 ? to : from;
        DrawExpression(from, to, _morph);
    }

    public FrameworkElement RootForVerification => _root;

    /// <summary>
    /// Only the root size changes; the Viewbox rescales the head canvas.
    /// </summary>
    public void Resize(double width)
    {
        _width = Math.Max(24, width);
        _root.Width = _width;
        _root.Height = _width * MochiCatalog.AspectRatio;
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // OnFrame also checks this flag and stops the timer, and SetRunning refuses to restart it.
        _disposed = true;
        _timer.Stop();
    }

    /// <summary>
    /// Parses a colour string with ColorConverter and freezes the brush, which makes it
    /// unmodifiable; each call returns a new brush.
    /// </summary>
    private static SolidColorBrush Brush(string hex)
    {
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        brush.Freeze();
        return brush;
    }
}
