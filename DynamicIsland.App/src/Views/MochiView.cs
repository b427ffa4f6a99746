using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using DynamicIsland.Core.Robot;
using Path = System.Windows.Shapes.Path;

namespace DynamicIsland.App.Views;

/// <summary>
/// WPF renderer for Mochi (robot). The UI thread draws the chosen mood's shape table, runs the
/// breathing/blinking loops, the autonomous motion channels (sway/pulse/jitter/shake), and brief
/// automatic reactions. It exposes mood/palette/reaction/enable seams; all policy (when to emote,
/// randomization, auto/palette/custom, reduced motion) stays with the host.
/// </summary>
public sealed class MochiView : IMochiView
{

    private const int BlinkClosedMs = 110;
    private const int BlinkIntervalMs = 4200;

    private readonly Canvas _canvas;
    private readonly Grid _bodyHost;
    private readonly Canvas _faceLayer;
    private readonly Path _bodyPath;
    private readonly Path _shadePath;
    private readonly Path _outlinePath;
    private readonly DispatcherTimer _breathTimer;
    private readonly DispatcherTimer _blinkTimer;
    private MochiPalette _palette;
    private MochiMood _mood;
    private MochiMood? _reaction;
    private MochiMood _restoreTo;
    private DispatcherTimer? _reactionTimer;
    private readonly ScaleTransform _bodyScale = new(1, 1);
    private readonly TranslateTransform _bodyTranslate = new(0, 0);
    private readonly RotateTransform _bodyRotate = new(0);
    private readonly ScaleTransform _motionScale = new(1, 1);
    private readonly RotateTransform _motionRotate = new(0);
    private readonly TranslateTransform _motionTranslate = new(0, 0);
    private readonly Path _vignettePath;
    private readonly Path _rimPath;

    // Autonomous motion state.
    private double _motionPhase;
    private double _breathPhase;
    private bool _blinking;
    private readonly Random _blinkRandom = new();

    // Host-controlled switches.
    private bool _breathing = true;
    private bool _enabled = true;
    private bool _blinkEnabled = true;

    public MochiView(FrameworkElement region)
    {
        _canvas = new Canvas
        {
            Width = MochiCatalog.CanvasWidth,
            Height = MochiCatalog.CanvasHeight,
            IsHitTestVisible = false,
        };

        _bodyHost = new Grid
        {
            Width = MochiCatalog.CanvasWidth,
            Height = MochiCatalog.CanvasHeight,
            RenderTransformOrigin = new Point(0.5, 0.86),
            RenderTransform = new TransformGroup { Children = { _bodyScale, _bodyTranslate, _bodyRotate } },
        };

        // The shade band covers the right side of the canvas. Only the part inside the body clip
        // is visible.
        _shadePath = new Path
        {
            Data = Geometry.Parse(MochiCatalog.ShadePath),
            Opacity = 0.30,
        };

        _bodyPath = new Path
        {
            Data = Geometry.Parse(MochiCatalog.BodyPath),
        };

        _vignettePath = MochiBody3D.CreateVignette(MochiPalette.Black);
        _rimPath = MochiBody3D.CreateRimLight(MochiPalette.Black);

        _outlinePath = new Path
        {
            Data = Geometry.Parse(MochiCatalog.BodyPath),
            StrokeThickness = MochiCatalog.OutlineThickness,
            Fill = Brushes.Transparent,
        };

        // Clip the lit body to its rounded-dome shape so the 3-D shading never spills outside
        // the outline.
        var clippedBody = new Grid
        {
            Width = MochiCatalog.CanvasWidth,
            Height = MochiCatalog.CanvasHeight,
            Clip = Geometry.Parse(MochiCatalog.BodyPath),
        };
        // Children are added back to front. Later layers paint over the base body, and all of them
        // are clipped to the dome.
        clippedBody.Children.Add(_bodyPath);
        clippedBody.Children.Add(_shadePath);
        clippedBody.Children.Add(MochiBody3D.CreateHighlight());
        clippedBody.Children.Add(MochiBody3D.CreateGlint());
        clippedBody.Children.Add(_vignettePath);
        clippedBody.Children.Add(_rimPath);

        _faceLayer = new Canvas
        {
            Width = MochiCatalog.CanvasWidth,
            Height = MochiCatalog.CanvasHeight,
            IsHitTestVisible = false,
            RenderTransformOrigin = new Point(0.5, 0.5),
            RenderTransform = new TransformGroup { Children = { _motionScale, _motionRotate, _motionTranslate } },
        };

        // The outline sits above the clipped body, and the face sits above both. The face layer is
        // not clipped.
        _bodyHost.Children.Add(clippedBody);
        _bodyHost.Children.Add(_outlinePath);
        _bodyHost.Children.Add(_faceLayer);
        _canvas.Children.Add(_bodyHost);

        if (region is Panel panel)
        {
            // The view takes over the region: any existing children are removed.
            panel.Children.Clear();
            panel.Children.Add(_canvas);
            // Bounds clipping is turned off so the lift and face motion may draw slightly past the
            // region.
            panel.ClipToBounds = false;
        }

        // Breathing: lifts the body by up to ~0.9 px and drives the motion channels.
        _breathTimer = new DispatcherTimer(DispatcherPriority.Loaded) { Interval = TimeSpan.FromMilliseconds(125) };
        _breathTimer.Tick += (_, _) => StepBreath();

        // Blink: an independent timer; DrawFace shows closed lids while a blink is in progress.
        _blinkTimer = new DispatcherTimer(DispatcherPriority.Loaded) { Interval = NextBlinkInterval() };
        _blinkTimer.Tick += (_, _) => TriggerBlink();

        ApplyPalette();
        // Draw the base mood's face.
        ApplyMood(MochiMood.Happy);
        if (_breathing) _breathTimer.Start();
    }

    /// <summary>
    /// An active reaction takes precedence over the base mood.
    /// </summary>
    public MochiMood Mood => _reaction ?? _mood;
    public MochiPalette Palette => _palette;

    // MARK: - IMochiView (host passes resolved UI values in; no policy here)

    /// <summary>Whether Mochi gently bobs up and down (breathing). Default <c>true</c>.</summary>
    public void SetBreathing(bool enabled)
    {
        if (enabled == _breathing) return;
        _breathing = enabled;
        if (!enabled)
        {
            // Face motion is stepped only from the breath tick, and blinking is tied to breathing.
            // Turning breathing off therefore also freezes blinks and returns the body and face to
            // rest.
            _breathTimer.Stop();
            _blinkTimer.Stop();
            _bodyTranslate.Y = 0;
            ResetMotion();
        }
        else if (_enabled)
        {
            _breathTimer.Start();
            SyncBlinkTimer();
        }
    }

    /// <summary>Whether the eyes periodically close for a brief blink. Default <c>true</c>.</summary>
    public bool BlinkEnabled
    {
        get => _blinkEnabled;
        set
        {
            if (_blinkEnabled == value) return;
            _blinkEnabled = value;
            if (!value)
            {
                _blinkTimer.Stop();
                _blinking = false;
                DrawFace(); // open now
            }
            else
            {
                SyncBlinkTimer();
            }
        }
    }

    /// <summary>Globally enable or disable Mochi. Default <c>true</c>.</summary>
    public bool Enabled
    {
        get => _enabled;
        set
        {
            // There is no early return: each assignment re-syncs the timers and visibility.
            _enabled = value;
            _canvas.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
            if (value)
            {
                // This restarts the breath timer only if breathing is on, then re-syncs blinking.
                SyncMotionTimer(MochiCatalog.For(Mood).Motion);
                SyncBlinkTimer();
            }
            else
            {
                _breathTimer.Stop();
                _blinkTimer.Stop();
            }
        }
    }

    public void SetMood(MochiMood mood)
    {
        if (mood == _mood) return;
        _mood = mood;
        // A reaction still playing restores to this new base mood when it ends.
        _restoreTo = mood;
        ApplyMood(mood);
    }

    public void PlayReaction(MochiMood reaction)
    {
        // Stop any running reaction first, so its timer cannot end this newer reaction early.
        _reactionTimer?.Stop();
        // The restore target is the base mood at the moment this reaction starts. It is never the
        // reaction that was playing before.
        _restoreTo = _mood;
        _reaction = reaction;
        ApplyMood(reaction);

        // A reaction always lasts at least one second. A catalog duration of 0.4 s still plays for
        // 1.0 s, and 2.5 s plays as 2.5 s.
        double seconds = Math.Max(1.0, MochiCatalog.For(reaction).DurationSeconds);
        _reactionTimer = new DispatcherTimer(DispatcherPriority.Loaded) { Interval = TimeSpan.FromSeconds(seconds) };
        _reactionTimer.Tick += (_, _) =>
        {
            _reactionTimer?.Stop();
            // Clear the reaction before redrawing, so Mood reports the restored base mood while
            // the face is rebuilt.
            _reaction = null;
            ApplyMood(_restoreTo);
        };
        _reactionTimer.Start();
    }

    public void SetPalette(MochiPalette palette)
    {
        _palette = palette;
        ApplyPalette();
    }

    /// Scales Mochi to the real mascot region size. The drawing is authored on a
    /// 100×56 canvas; this uniformly stretches it to fill the region width.
    public void FitTo(double regionWidthDip)
    {
        // The scale never drops below 0.1, so a zero or negative width still leaves a tiny
        // drawing. A width of 200 DIP gives a scale of 2.
        double scale = Math.Max(0.1, regionWidthDip / MochiCatalog.CanvasWidth);
        _canvas.Width = MochiCatalog.CanvasWidth * scale;
        _canvas.Height = MochiCatalog.CanvasHeight * scale;
        var transformGroup = new TransformGroup();
        transformGroup.Children.Add(new ScaleTransform(scale, scale));
        _canvas.RenderTransform = transformGroup;
        _canvas.RenderTransformOrigin = new Point(0, 0);
    }

    // MARK: - Autonomous animation

    private void StepBreath()
    {
        if (!_enabled) return;
        // The breath only LIFTS the body (never sinks): a gentle ~0.9 px lift, with the
        // motion channels stepped on the same tick.
        _breathPhase += 0.1;
        // _breathPhase grows by 0.1 per 125 ms tick, so angle grows by π/20 per tick. |sin| repeats
        // every π, which is 20 ticks, or one breath every 2.5 s.
        double angle = _breathPhase * (Math.PI / 2);
        // The offset stays between -0.9 and 0. Negative Y lifts the body, and it never sinks below
        // its rest position.
        _bodyTranslate.Y = -Math.Abs(Math.Sin(angle)) * 0.9;
        StepMotionOnly();
    }

    // MARK: - Drawing

    private void ApplyPalette()
    {
        MochiColors colors = MochiColors.For(_palette);
        _bodyPath.Fill = MochiBody3D.BodyBrush(_palette, colors);
        _shadePath.Fill = Brush(colors.Shade);
        _outlinePath.Stroke = Brush(colors.Outline);
        // Fill and stroke are copied from freshly built paths, so the existing elements keep their
        // place in the tree.
        _vignettePath.Fill = MochiBody3D.CreateVignette(_palette).Fill;
        _rimPath.Stroke = MochiBody3D.CreateRimLight(_palette).Stroke;
        _rimPath.Opacity = MochiBody3D.StaticRimOpacity(_palette);
        DrawFace();
    }

    private void ApplyMood(MochiMood mood)
    {
        MochiMoodSpec spec = MochiCatalog.For(mood);
        AnimateFace(() => DrawFace(spec));
        SyncMotionTimer(spec.Motion);
    }

    /// <summary>
    /// The parameterless overload redraws the current Mood, or the sleeping lids during a blink.
    /// Palette and blink changes use it.
    /// </summary>
    private void DrawFace() => DrawFace(MochiCatalog.For(_blinking ? MochiMood.Sleepy : Mood));

    private void DrawFace(MochiMoodSpec spec)
    {
        // The face is rebuilt from scratch on every draw. Nothing is kept between moods.
        _faceLayer.Children.Clear();
        // Blink: while blinking the sleeping face's closed lids are drawn instead.
        if (_blinking) spec = MochiCatalog.For(MochiMood.Sleepy);

        MochiColors colors = MochiColors.For(_palette);
        var brush = Brush(colors.Eyes);
        DrawEye(spec.Left, brush, colors);
        DrawEye(spec.Right, brush, colors);
        if (spec.Mouth != null) DrawMouth(spec.Mouth, spec.MouthThickness, brush);
    }

    private void DrawEye(MochiEye eye, SolidColorBrush brush, MochiColors colors)
    {
        switch (eye.Kind)
        {
            case EyeShape.Circle:
                {
                    // Dots and hearts read only the first point of the first segment, so Segments
                    // must hold at least one point. Size is the radius.
                    double[] center = eye.Segments[0][0];
                    // Size 2.5 gives a 5×5 dot centred on that point.
                    var dot = new Ellipse { Width = eye.Size * 2, Height = eye.Size * 2, Fill = brush };
                    Canvas.SetLeft(dot, center[0] - eye.Size);
                    Canvas.SetTop(dot, center[1] - eye.Size);
                    _faceLayer.Children.Add(dot);
                    break;
                }
            case EyeShape.Heart:
                {
                    double[] center = eye.Segments[0][0];
                    _faceLayer.Children.Add(CreateHeart(center[0], center[1], eye.Size, Brush(colors.Heart)));
                    break;
                }
            case EyeShape.Polyline:
            case EyeShape.Line:
            case EyeShape.Curve:
                foreach (IReadOnlyList<double[]> seg in eye.Segments)
                {
                    // For strokes, Size is the line thickness, not a radius.
                    var fig = BuildFigure(seg, eye.Kind);
                    var geo = new PathGeometry();
                    geo.Figures.Add(fig);
                    _faceLayer.Children.Add(new Path
                    {
                        Data = geo,
                        Stroke = brush,
                        StrokeThickness = eye.Size,
                        StrokeStartLineCap = PenLineCap.Round,
                        StrokeEndLineCap = PenLineCap.Round,
                        StrokeLineJoin = PenLineJoin.Round,
                        Fill = Brushes.Transparent,
                    });
                }
                break;
            default:
                break;
        }
    }

    private void DrawMouth(IReadOnlyList<double[]> mouth, double thickness, SolidColorBrush brush)
    {
        // Small circle `o` mouth.
        if (mouth.Count == 2 && mouth[1].Length == 2 && mouth[1][0] > 0 && mouth[1][1] == 0)
        {
            double radius = mouth[1][0];
            var ring = new Ellipse
            {
                Width = radius * 2,
                Height = radius * 2,
                Stroke = brush,
                StrokeThickness = thickness * 0.7,
                Fill = Brushes.Transparent,
            };
            Canvas.SetLeft(ring, mouth[0][0] - radius);
            Canvas.SetTop(ring, mouth[0][1] - radius);
            _faceLayer.Children.Add(ring);
            return;
        }

        // A mouth with three or more points is drawn as one quadratic curve. With fewer points it
        // is drawn as straight segments.
        EyeShape kind = mouth.Count >= 3 ? EyeShape.Curve : EyeShape.Polyline;
        PathFigure fig = BuildFigure(mouth, kind);
        var geo = new PathGeometry();
        geo.Figures.Add(fig);
        _faceLayer.Children.Add(new Path
        {
            Data = geo,
            Stroke = brush,
            StrokeThickness = thickness,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            StrokeLineJoin = PenLineJoin.Round,
            Fill = Brushes.Transparent,
        });
    }

    private static PathFigure BuildFigure(IReadOnlyList<double[]> points, EyeShape kind)
    {
        var fig = new PathFigure
        {
            StartPoint = new Point(points[0][0], points[0][1]),
            IsClosed = false,
            IsFilled = false,
        };
        // A smile uses only the first three points (start, control, end). Any further points are
        // ignored.
        if (kind == EyeShape.Curve && points.Count >= 3)
        {
            fig.Segments.Add(new QuadraticBezierSegment(
                new Point(points[1][0], points[1][1]),
                new Point(points[2][0], points[2][1]), isStroked: true));
        }
        else
        {
            // Each remaining point adds a straight segment. A single point yields an empty stroke
            // that draws nothing visible.
            for (int i = 1; i < points.Count; i++)
                fig.Segments.Add(new LineSegment(new Point(points[i][0], points[i][1]), isStroked: true));
        }
        return fig;
    }

    /// <summary>
    /// The heart's outline spans about ±6.3·scale horizontally and -4·scale to +4.9·scale
    /// vertically around (cx, cy). The shape is symmetric about cx.
    /// </summary>
    private static Path CreateHeart(double cx, double cy, double scale, Brush brush)
    {
        var geo = new PathGeometry();
        var fig = new PathFigure
        {
            StartPoint = new Point(cx, cy + (4.9 * scale)),
            IsClosed = true,
            IsFilled = true,
        };
        fig.Segments.Add(new BezierSegment(
            new Point(cx - (1.2 * scale), cy + (2.9 * scale)),
            new Point(cx - (4.4 * scale), cy + (3.7 * scale)),
            new Point(cx - (5.4 * scale), cy + (1.7 * scale)), true));
        fig.Segments.Add(new BezierSegment(
            new Point(cx - (6.3 * scale), cy - (0.2 * scale)),
            new Point(cx - (5.2 * scale), cy - (2.3 * scale)),
            new Point(cx - (3.4 * scale), cy - (4.0 * scale)), true));
        fig.Segments.Add(new LineSegment(new Point(cx, cy - (1.4 * scale)), true));
        fig.Segments.Add(new LineSegment(new Point(cx + (3.4 * scale), cy - (4.0 * scale)), true));
        fig.Segments.Add(new BezierSegment(
            new Point(cx + (5.2 * scale), cy - (2.3 * scale)),
            new Point(cx + (6.3 * scale), cy - (0.2 * scale)),
            new Point(cx + (5.4 * scale), cy + (1.7 * scale)), true));
        fig.Segments.Add(new BezierSegment(
            new Point(cx + (4.4 * scale), cy + (3.7 * scale)),
            new Point(cx + (1.2 * scale), cy + (2.9 * scale)),
            new Point(cx, cy + (4.9 * scale)), true));
        geo.Figures.Add(fig);
        return new Path { Data = geo, Fill = brush };
    }

    /// <summary>
    /// Crossfades the face on a mood change: quick fade, redraw at the midpoint, fade back in.
    /// </summary>
    private void AnimateFace(Action redraw)
    {
        var fadeOut = new DoubleAnimation
        {
            To = 0.0,
            Duration = TimeSpan.FromMilliseconds(90),
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn },
        };
        fadeOut.Completed += (_, _) =>
        {
            // The redraw runs only once the fade-out completes, so the old face never changes
            // while it is still visible.
            redraw();
            var fadeIn = new DoubleAnimation
            {
                To = 1.0,
                Duration = TimeSpan.FromMilliseconds(150),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
            };
            _faceLayer.BeginAnimation(UIElement.OpacityProperty, fadeIn);
        };
        _faceLayer.BeginAnimation(UIElement.OpacityProperty, fadeOut);
    }

    // MARK: - Helpers

    /// <summary>One eye blink: show closed lids, then reopen a moment later.</summary>
    private void TriggerBlink()
    {
        // This ignores ticks that arrive while switched off or while the lids are already closed,
        // so blinks never overlap.
        if (!_blinkEnabled || !_enabled || _blinking) return;
        _blinking = true;
        DrawFace();
        var open = new DispatcherTimer(DispatcherPriority.Loaded) { Interval = TimeSpan.FromMilliseconds(BlinkClosedMs) };
        // This one-shot timer reopens the eyes after BlinkClosedMs (110 ms) and then stops itself.
        open.Tick += (_, _) => { open.Stop(); _blinking = false; DrawFace(); };
        open.Start();
        // Each blink picks a fresh wait so the blinks never fall into a fixed rhythm.
        _blinkTimer.Interval = NextBlinkInterval(); // re-randomize between blinks
    }

    /// <summary>Random interval between blinks — slower for a sleepy face.</summary>
    private TimeSpan NextBlinkInterval()
    {
        // Blink waits are uniform: 3.5–6.5 s for Sleepy (the drowsy wait of MochiFaceMotion) and
        // 1.9–4.6 s for every other mood.
        // The current Mood is read each time, so a reaction also affects the next wait.
        return TimeSpan.FromSeconds(Mood == MochiMood.Sleepy
            ? 3.5 + (_blinkRandom.NextDouble() * 3.0)
            : 1.9 + (_blinkRandom.NextDouble() * 2.7));
    }

    private void SyncBlinkTimer()
    {
        // Blinks require all three switches: blink, enabled and breathing.
        if (_blinkEnabled && _enabled && _breathing)
        {
            // A running blink timer is left alone, so a re-sync never shortens a pending wait.
            if (!_blinkTimer.IsEnabled)
            {
                _blinkTimer.Interval = NextBlinkInterval();
                _blinkTimer.Start();
            }
        }
        else
        {
            _blinkTimer.Stop();
        }
    }

    /// <summary>
    /// Per-tick Motion evaluator: jitter tilts side to side, pulse scales the face, sway slowly
    /// tilts, shake hops the face up and down. Driven directly off the breath tick for zero
    /// extra timers. Only the face layer's motion transforms change.
    /// </summary>
    private void StepMotionOnly()
    {
        MochiMotion motion = MochiCatalog.For(Mood).Motion;
        // A mood without motion snaps the face back to its neutral transforms on every tick.
        if (motion == MochiMotion.None) { ResetMotion(); return; }
        // Motion advances 0.08 per breath tick (125 ms). Jitter moves 1.32 rad per tick, a sway of
        // about 0.6 s at ±2.4°. Pulse moves 0.632 rad per tick, a pulse of about 1.24 s with scale
        // between 0.93 and 1.07. Sway moves 0.456 rad per tick, a tilt of about 1.7 s at ±5°.
        // Shake moves 1.68 rad per tick, a hop of about 0.47 s at ±0.9 px.
        _motionPhase += 0.08;
        double phase = _motionPhase;
        switch (motion)
        {
            case MochiMotion.Jitter:
                _motionRotate.Angle = Math.Sin(phase * 16.5) * 2.4;
                break;
            case MochiMotion.Pulse:
                {
                    double scale = 1.0 + Math.Sin(phase * 7.9) * 0.07;
                    _motionScale.ScaleX = scale;
                    _motionScale.ScaleY = scale;
                    break;
                }
            case MochiMotion.Sway:
                _motionRotate.Angle = Math.Sin(phase * 5.7) * 5.0;
                break;
            case MochiMotion.Shake:
                _motionTranslate.Y = Math.Sin(phase * 21.0) * 0.9;
                break;
        }
    }

    private void ResetMotion()
    {
        _motionScale.ScaleX = 1; _motionScale.ScaleY = 1;
        _motionRotate.Angle = 0;
        _motionTranslate.X = 0; _motionTranslate.Y = 0;
    }

    private void SyncMotionTimer(MochiMotion motion)
    {
        // The previous motion's tilt, scale or hop is dropped; the next breath tick sets the
        // current motion's channel.
        ResetMotion();
        // Starting breathing also drives the motion channels, which have no timer of their own.
        if (_enabled && _breathing && !_breathTimer.IsEnabled) _breathTimer.Start();
        SyncBlinkTimer();
    }

    private static SolidColorBrush Brush(string hex)
    {
        // The brush is frozen because it is never modified afterwards. An unparseable colour
        // string makes ConvertFromString throw.
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        brush.Freeze();
        return brush;
    }
}
