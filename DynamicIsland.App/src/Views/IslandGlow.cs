using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using DynamicIsland.Core.Animation;
using Path = System.Windows.Shapes.Path;

namespace DynamicIsland.App.Views;

/// <summary>
/// The halo the Chat AI page shows while a turn is running: a soft, blurred band along the inner
/// edge of the island. It lives in the overlay's GlowHost, which is clipped to the island body,
/// so only the inward half of the glow shows. Level 0 hides it; higher levels burn brighter.
/// </summary>
public sealed class IslandGlow
{
    private const double BandThickness = 7;
    private static readonly Duration FadeDuration = new(TimeSpan.FromMilliseconds(260));

    private readonly Path _band;
    private double _level;
    private double _width;
    private double _height;
    private double _radius;

    public IslandGlow(Panel host)
    {
        var stroke = new LinearGradientBrush
        {
            StartPoint = new Point(0, 0),
            EndPoint = new Point(1, 1),
            GradientStops =
            {
                new GradientStop(Color.FromRgb(0x58, 0xA6, 0xFF), 0.0),
                new GradientStop(Color.FromRgb(0xB1, 0x8C, 0xFF), 0.5),
                new GradientStop(Color.FromRgb(0xFF, 0x8F, 0xB1), 1.0),
            },
        };
        stroke.Freeze();
        _band = new Path
        {
            Stroke = stroke,
            StrokeThickness = BandThickness,
            StrokeLineJoin = PenLineJoin.Round,
            Fill = null,
            Opacity = 0,
            Visibility = Visibility.Collapsed,
            IsHitTestVisible = false,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            Effect = new BlurEffect { Radius = 12, RenderingBias = RenderingBias.Performance },
        };
        host.Children.Add(_band);
        host.IsHitTestVisible = false;
    }

    /// <summary>Brightness 0..1; changes fade instead of jumping.</summary>
    public double Level
    {
        get => _level;
        set
        {
            double level = double.IsFinite(value) ? Math.Clamp(value, 0, 1) : 0;
            if (Math.Abs(level - _level) < 0.001)
            {
                return;
            }

            _level = level;
            if (level > 0)
            {
                _band.Visibility = Visibility.Visible;
            }

            var fade = new DoubleAnimation(level, FadeDuration) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } };
            if (level <= 0)
            {
                // Collapsed once dark, so an idle halo costs no blur pass.
                fade.Completed += (_, _) =>
                {
                    if (_level <= 0)
                    {
                        _band.Visibility = Visibility.Collapsed;
                    }
                };
            }

            _band.BeginAnimation(UIElement.OpacityProperty, fade);
        }
    }

    /// <summary>Fits the halo to the island body (width × height, bottom corner radius).</summary>
    public void SetGeometry(double width, double height, double radius)
    {
        if (Math.Abs(width - _width) < 0.01 && Math.Abs(height - _height) < 0.01 && Math.Abs(radius - _radius) < 0.01)
        {
            return;
        }

        _width = width;
        _height = height;
        _radius = radius;
        _band.Data = IslandShapeGeometry.Create(width, height, radius, 0, NotchAttachment.Attached);
    }
}
