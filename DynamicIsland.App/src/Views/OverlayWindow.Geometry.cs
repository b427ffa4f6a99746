using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using DynamicIsland.App.Platform;
using DynamicIsland.App.Interop;
using DynamicIsland.Core.Animation;
using DynamicIsland.Core.State;
using DynamicIsland.Core.Settings;
using Point = System.Windows.Point;
using WinForms = System.Windows.Forms;

namespace DynamicIsland.App.Views;

public partial class OverlayWindow
{
    /// <summary>
    /// Connects the geometry model to the visible layers.
    /// </summary>
    private void UpdateLayerVisibility(IslandShape shape)
    {
        SmallLayerVisibility(shape);
        ExpandedLayer.Visibility = shape == IslandShape.Expanded ? Visibility.Visible : Visibility.Collapsed;
        SyncGazeTracking();
    }

    private void SmallLayerVisibility(IslandShape shape)
    {
        // The alert peek reuses the resting-pill layers, so the clock, pet, alert and media views
        // stay visible while it is shown.
        bool small = shape is IslandShape.Idle or IslandShape.Compact;
        ClockLayer.Visibility = small && _smallView == SmallView.Clock ? Visibility.Visible : Visibility.Collapsed;
        PetLayer.Visibility = small && _smallView == SmallView.Pet ? Visibility.Visible : Visibility.Collapsed;
        AlertLayer.Visibility = small && _smallView == SmallView.Alert ? Visibility.Visible : Visibility.Collapsed;
        MediaLayer.Visibility = small && _smallView == SmallView.Media ? Visibility.Visible : Visibility.Collapsed;
        SyncAgentPillDot();
    }

    /// <summary>Target dimensions for a shape, scaled by the size and density settings.</summary>
    private IslandGeometry TargetGeometryFor(IslandShape shape)
    {
        IslandGeometry baseGeometry = shape switch
        {
            IslandShape.Hidden => IslandGeometry.Hidden,
            IslandShape.Idle => _smallView == SmallView.Media
                ? IslandGeometry.MediaCompact
                : _smallView == SmallView.Clock
                    ? IslandGeometryFor.ClockWith(_robotEnabled)
                    : IslandGeometryFor.CompactWith(_robotEnabled),
            IslandShape.Compact => IslandGeometry.Alert with { RobotScale = _robotEnabled ? 1 : 0 },
            IslandShape.Expanded => GeometryForPage(_deck.Current),
            _ => IslandGeometry.Idle
        };
        double sizeScale = IslandSettings.ScaleFor(_islandSize);
        double widthScale = DensitySpec.For(_density).WidthScale;
        // The size choice scales the whole footprint, while density only contributes a width
        // factor.
        return IslandGeometryFor.ScaledForShape(baseGeometry, shape, sizeScale, widthScale);
    }

    private static IslandGeometry GeometryForPage(IslandPage page) => page switch
    {
        IslandPage.Music => IslandGeometry.Music,
        IslandPage.Lyrics => IslandGeometry.Lyrics,
        IslandPage.Clipboard => IslandGeometry.Clipboard,
        IslandPage.Teleprompter => IslandGeometry.Teleprompter,
        IslandPage.Controls => IslandGeometry.Controls,
        IslandPage.Devices => IslandGeometry.Devices,
        IslandPage.ChatAi => IslandGeometry.ChatAi,
        IslandPage.Notifications => IslandGeometry.Notifications,
        IslandPage.Settings => IslandGeometry.Settings,
        _ => IslandGeometry.TextPanel
    };

    /// <summary>Visual density (affects the expanded page width).</summary>
    public IslandDensity Density
    {
        get => _density;
        set
        {
            if (_density == value)
            {
                return;
            }
            _density = value;
            // A new target is set before the loop starts so the first tick already morphs toward
            // the rescaled shape. Placement is then checked against the new window size.
            SetTargetForShape(_lastAppliedShape);
            StartRenderLoop();
            RepositionIfNeeded();
        }
    }

    /// <summary>Overall footprint multiplier (small island and expanded page).</summary>
    public IslandSizeChoice IslandSize
    {
        get => _islandSize;
        set
        {
            if (_islandSize == value)
            {
                return;
            }
            _islandSize = value;
            SetTargetForShape(_lastAppliedShape);
            StartRenderLoop();
            RepositionIfNeeded();
        }
    }

    /// <summary>If false, the island snaps between shapes instead of morphing.</summary>
    public bool SpringAnimation
    {
        get => _springAnimation;
        set
        {
            if (_springAnimation == value)
            {
                return;
            }
            _springAnimation = value;
            // Live transitions pick up this flag via SetTarget's reducedMotion argument.
        }
    }

    public bool RimLight
    {
        get => _rimLight;
        set
        {
            if (_rimLight == value)
            {
                return;
            }
            _rimLight = value;
            ApplySettingsVisuals();
        }
    }

    public bool BlinkEyes
    {
        get => _blinkEyes;
        set
        {
            if (_blinkEyes == value)
            {
                return;
            }
            _blinkEyes = value;
            ApplySettingsVisuals();
        }
    }

    public string AccentColor
    {
        get => _lastAccentHex;
        set
        {
            ApplyAccentColor(value);
            ApplySettingsVisuals();
        }
    }

    private void ApplySettingsVisuals()
    {
        var blink = (Storyboard)FindResource("BlinkStoryboard");
        if (_blinkEyes)
        {
            // The storyboard is begun as controllable because only then can Stop(this) halt it
            // later.
            blink.Begin(this, isControllable: true);
        }
        else
        {
            blink.Stop(this);
            // With the blink loop stopped the eyes must be reopened explicitly.
            if (PetEyeLScale is not null)
            {
                PetEyeLScale.ScaleY = 1;
                PetEyeRScale.ScaleY = 1;
            }
        }
    }

    private void SetTargetForShape(IslandShape shape)
    {
        IslandGeometry target = TargetGeometryFor(shape);
        // Snapping happens under reduced motion or when spring animation is off.
        _morph.SetTarget(target, reducedMotion: _reducedMotion || !_springAnimation);
        UpdateLayerVisibility(shape);
        GrowWindowToFit(target);
        UpdatePageMochiSize(target.Height);
        // The click-through decision must follow the new shape immediately.
        SyncClickThrough(shape);
    }

    /// <summary>
    /// Grows the window around both the target and the current animated
    /// silhouette, so an overshooting morph is never clipped.
    /// </summary>
    private void GrowWindowToFit(IslandGeometry target)
    {
        IslandGeometry current = _morph.Current;
        // Never shrink below the current silhouette while animating.
        IslandGeometry want = target with
        {
            Width = Math.Max(target.Width, current.Width),
            Height = Math.Max(target.Height, current.Height)
        };
        // The 0.5 DIP tolerance keeps a settling morph from re-placing the window on every frame
        // over rounding noise. Only a change of half a unit or more triggers ApplyPlacement.
        if (Math.Abs(want.Width - _windowGeometry.Width) < 0.5 &&
            Math.Abs(want.Height - _windowGeometry.Height) < 0.5)
        {
            return;
        }
        _windowGeometry = want;
        ApplyPlacement();
    }

    // MARK: Render loop

    private void StartRenderLoop()
    {
        if (_isRendering)
        {
            return;
        }
        // The flag keeps the handler from being attached to CompositionTarget.Rendering more than
        // once. A second attachment would step the morph twice per frame.
        _isRendering = true;
        // The frame clock is read on start so the first delta does not include the time the loop
        // was idle.
        _lastFrameTime = _frameClock.Elapsed;
        CompositionTarget.Rendering += OnRenderTick;
    }

    private void StopRenderLoop()
    {
        _isRendering = false;
        CompositionTarget.Rendering -= OnRenderTick;
        // The timestamp is reset on stop so a later restart cannot measure from the last frame.
        // The page cache is released too, because nothing is animating.
        _lastFrameTime = _frameClock.Elapsed;
        ClearPageRenderCache();
    }

    /// <summary>
    /// Keeps exactly one visible page layer cache-backed.
    /// </summary>
    private void SyncPageRenderCache()
    {
        var visiblePage = AllPages().FirstOrDefault(p => p.Visibility == Visibility.Visible);
        if (ReferenceEquals(visiblePage, _cachedPage))
        {
            return;
        }
        ClearPageRenderCache();
        if (visiblePage is null)
        {
            return;
        }
        // The cache renders at the device scale so the snapshot stays sharp on high-DPI monitors.
        visiblePage.CacheMode = new BitmapCache
        {
            RenderAtScale = DeviceScale(),
            SnapsToDevicePixels = true
        };
        _cachedPage = visiblePage;
    }

    private void ClearPageRenderCache()
    {
        if (_cachedPage is not null)
        {
            _cachedPage.CacheMode = null;
            _cachedPage = null;
        }
    }

    /// <summary>
    /// Moves the cache to an explicitly given page.
    /// </summary>
    private void CachePageForRender(FrameworkElement page)
    {
        ClearPageRenderCache();
        page.CacheMode = new BitmapCache
        {
            RenderAtScale = DeviceScale(),
            SnapsToDevicePixels = true
        };
        _cachedPage = page;
    }

    private void ReleaseCacheExcept(FrameworkElement? keep)
    {
        foreach (var page in AllPages())
        {
            // Every page except the kept one drops its cache, including pages the single cached
            // reference does not track.
            if (!ReferenceEquals(page, keep) && page.CacheMode is not null)
            {
                page.CacheMode = null;
            }
        }
    }

    private void WarmPageLayout()
    {
        UpdateLayout();
    }

    private void RefreshPageRenderCache()
    {
        var page = _cachedPage;
        if (page is null)
        {
            return;
        }
        // A BitmapCache is an immutable snapshot; clearing first makes the
        // next frame recapture the current visible page.
        page.CacheMode = null;
        page.CacheMode = new BitmapCache
        {
            RenderAtScale = DeviceScale(),
            SnapsToDevicePixels = true
        };
    }

    private void OnRenderTick(object? sender, EventArgs e)
    {
        TimeSpan now = _frameClock.Elapsed;
        // A zero or negative frame delta is skipped, so the morph is never stepped by a
        // non-positive time.
        double dt = (now - _lastFrameTime).TotalSeconds;
        _lastFrameTime = now;
        if (dt <= 0)
        {
            return;
        }

        // The morph is told whether the island is expanded and whether reduced motion is on. It
        // therefore decides its own spring behaviour from the shape last applied, not from the
        // target geometry.
        _morph.Step(dt, expanded: _lastAppliedShape == IslandShape.Expanded, reducedMotion: _reducedMotion);
        ApplyGeometry(_morph.Current);
        if (_pageSwapInFlight)
        {
            // A page swap ends once the morph rests or the island leaves the expanded shape. Until
            // then, the body keeps its page layout size and full content readiness.
            if (_morph.IsAtRest || _lastAppliedShape != IslandShape.Expanded)
            {
                _pageSwapInFlight = false;
            }
        }

        if (_frameTraceEnabled)
        {
            RecordFrameTrace(dt);
        }

        // The nav row's dots-to-icons run is stepped on the same frame clock.
        StepNavRow(dt);

        // The halo hugs the chat silhouette as it animates.
        if (_chatGlow is not null && ChatPage.Visibility == Visibility.Visible)
        {
            _chatGlow.SetGeometry(_morph.Current.Width, _morph.Current.Height, NotchRadiusForGlow());
        }

        // At rest, the settled target may still be larger than the window, for example after a
        // settings change during the morph. The window is grown before the loop stops so the final
        // silhouette is not clipped.
        if (_morph.IsAtRest)
        {
            IslandGeometry rest = TargetGeometryFor(_lastAppliedShape);
            if (rest.Width > _windowGeometry.Width + 0.5 || rest.Height > _windowGeometry.Height + 0.5)
            {
                GrowWindowToFit(rest);
            }
            // The pill is recentered against the real window width when it is known. The placed or
            // own width is only a fallback before the first layout.
            CenterIslandInWindow(IslandSurface.Width, ActualWidth > 0 ? ActualWidth : WindowWidthForLayout());
            // Stop ticking when geometry has settled.
            if (!_navRowAnimating)
            {
                StopRenderLoop();
            }
            return;
        }
    }

    private void ApplyGeometry(IslandGeometry geometry)
    {
        // Pulling on the island stretches it vertically by a physics-derived amount. A pull of
        // zero adds no height.
        double stretch = _pull > 0 ? DetachPhysics.StretchFor(_pull) : 0;
        double width = geometry.Width;

        double height = geometry.Height + stretch;

        // Only an island attached at the top center gets a flare. Every other attachment draws a
        // plain rounded pill.
        double flare = _attachment == NotchAttachment.Attached
            ? NotchShape.EffectiveFlare(width, height, geometry.Flare)
            : 0;
        double totalWidth = IslandShapeGeometry.TotalWidth(width, flare);
        SetSizeIfChanged(IslandSurface, totalWidth, height);
        CenterIslandInWindow(totalWidth, ActualWidth > 0 ? ActualWidth : WindowWidthForLayout());

        // Geometry only changes while a morph or pull-stretch is running, so
        // rebuilding the path per frame is wasted work.
        if (_geometryCacheSilhouette is null
            || Math.Abs(width - _geometryCacheWidth) > 0.01
            || Math.Abs(height - _geometryCacheHeight) > 0.01
            || Math.Abs(geometry.CornerRadius - _geometryCacheRadius) > 0.01
            || Math.Abs(geometry.Flare - _geometryCacheFlare) > 0.01
            || _geometryCacheAttachment != _attachment)
        {
            _geometryCacheWidth = width;
            _geometryCacheHeight = height;
            _geometryCacheRadius = geometry.CornerRadius;
            _geometryCacheFlare = geometry.Flare;
            _geometryCacheAttachment = _attachment;
            _geometryCacheSilhouette = IslandShapeGeometry.Create(width, height, geometry.CornerRadius, geometry.Flare, _attachment);
            // The clip is built without the flare because SurfaceRoot is offset right by the flare
            // width. Content is clipped to the body, not to the flared shoulders.
            _geometryCacheClip = IslandShapeGeometry.Create(width, height, geometry.CornerRadius, 0, _attachment);
        }

        IslandFill.Data = _geometryCacheSilhouette;
        IslandStroke.Data = _geometryCacheSilhouette;
        SetSizeIfChanged(SurfaceRoot, width, height);
        // Glow host tracks the expanded silhouette so the chat halo stays flush
        // with the page edge.
        if (_chatGlow is not null)
        {
            SetSizeIfChanged(GlowHost, width, height);
        }

        if (!ReferenceEquals(SurfaceRoot.Clip, _geometryCacheClip))
        {
            SurfaceRoot.Clip = _geometryCacheClip;
        }
        // The flare is added to the left margin so the body sits between the two flared shoulders
        // of the silhouette.
        SurfaceRoot.Margin = new Thickness(flare, 0, 0, 0);
        SurfaceRoot.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
        SurfaceRoot.VerticalAlignment = System.Windows.VerticalAlignment.Top;
        BodyHost.Margin = new Thickness(0);

        // Keep the body's layout size on the target page while the expanded
        // page is shown or a page swap is in flight.
        if (_pageSwapInFlight || _lastAppliedShape == IslandShape.Expanded)
        {
            IslandGeometry pageGeometry = TargetGeometryFor(IslandShape.Expanded);
            SetSizeIfChanged(ExpandedLayer, pageGeometry.Width, pageGeometry.Height);
        }
        else
        {
            SetSizeIfChanged(ExpandedLayer, width, height);
        }
        // The expanded body stays hidden until the silhouette has grown enough
        // for its controls.
        double contentReadiness = _pageSwapInFlight
            ? 1
            : IslandMorph.ContentReadiness(height, TargetGeometryFor(IslandShape.Expanded).Height);
        ExpandedLayer.Opacity = geometry.ExpandedOpacity * contentReadiness;
        PageDots.Opacity = contentReadiness;
        IslandSurface.Opacity = geometry.SurfaceOpacity;
        // A surface faded below 5% opacity stops taking hits, so a near-invisible island does not
        // catch clicks.
        IslandSurface.IsHitTestVisible = geometry.SurfaceOpacity > 0.05;

        // The compact layers fade out exactly as the expanded layer fades in. The expanded opacity
        // is clamped to the 0..1 range first.
        double compactOpacity = 1 - Math.Clamp(geometry.ExpandedOpacity, 0, 1);
        ClockLayer.Opacity = compactOpacity;
        PetLayer.Opacity = compactOpacity;
        AlertLayer.Opacity = compactOpacity;
        MediaLayer.Opacity = compactOpacity;

        SyncChromeFrame(geometry, width, height);
    }

    private void UpdatePageMochiSize(double panelHeight)
    {
        // Taller pages get larger mochi hosts. At a height of 250 or more the size is 70, which
        // gives a 70 by 39.2 host, and otherwise it is 56 by 31.36.
        double size = panelHeight >= 250 ? 70 : 56;
        foreach (var host in PageMochiHosts())
        {
            host.Width = size;
            host.Height = size * 0.56;
        }
    }

    /// <summary>
    /// Recomputes placement when the computed placement drifts from what
    /// ApplyPlacement last applied.
    /// </summary>
    private void RepositionIfNeeded()
    {
        // A floating window keeps the position the user gave it, so monitor-based placement is
        // skipped.
        if (_screen is null || IsFloating)
        {
            return;
        }
        WindowPlacement candidate = MonitorLayout.Compute(_windowGeometry, _screen);
        if (Math.Abs(candidate.Left - _placement.Left) < 0.5 &&
            Math.Abs(candidate.Top - _placement.Top) < 0.5 &&
            Math.Abs(candidate.Width - _placement.Width) < 0.5 &&
            Math.Abs(candidate.Height - _placement.Height) < 0.5)
        {
            return;
        }
        ApplyPlacement();
    }

    /// <summary>
    /// Applies the window placement, ignoring reentrant calls made while a
    /// placement pass is already running.
    /// </summary>
    private void ApplyPlacement()
    {
        // The flag stops reentrant placement passes. A size change made while placing can call
        // back into ApplyPlacement, and that call is ignored.
        if (_screen is null || _applyingPlacement)
        {
            return;
        }
        _applyingPlacement = true;
        try
        {
            ApplyPlacementCore();
        }
        finally
        {
            _applyingPlacement = false;
        }
    }

    private void ApplyPlacementCore()
    {
        if (_screen is null)
        {
            return;
        }

        if (_tearActive)
        {
            ApplyTearPlacement();
            return;
        }

        double islandWidth = Sanitize(IslandSurface.Width, _morph.Current.Width);
        double islandHeight = Sanitize(IslandSurface.Height, _morph.Current.Height);
        IslandGeometry window = _windowGeometry with
        {
            Width = Math.Max(Sanitize(_windowGeometry.Width, islandWidth), islandWidth),
            Height = Math.Max(Sanitize(_windowGeometry.Height, islandHeight), islandHeight)
        };
        _placement = MonitorLayout.Compute(window, _screen);
        Width = _placement.Width;
        Height = _placement.Height;
        _windowGeometry = window;
        if (IsFloating)
        {
            Left = _floatingLeft;
            Top = _floatingTop;
        }
        else
        {
            // Attached to the top edge, shifted by the attach and tuck offsets.
            Left = _placement.CenteredLeft(_placement.Width) + AttachedOffset;
            Top = _placement.Top + _tuckOffsetPx;
        }

        CenterIslandInWindow();
        // Topmost is applied again after each move so the overlay stays above other topmost
        // windows.
        WindowStyler.SetTopmost(new System.Windows.Interop.WindowInteropHelper(this).Handle);
        _surfaceHost?.SyncBounds();
    }

    /// <summary>
    /// Non-finite and non-positive sizes are replaced by the fallback, which is itself raised to at
    /// least 1. A NaN width with a fallback of 0 yields 1.
    /// </summary>
    private static double Sanitize(double value, double fallback)
        => (double.IsNaN(value) || double.IsInfinity(value) || value <= 0) ? Math.Max(1, fallback) : value;

    /// <summary>
    /// Positions the island pill inside the window, falling back to the
    /// animated width before the surface has been measured.
    /// </summary>
    private void CenterIslandInWindow()
    {
        double islandWidth = IslandSurface.Width;
        double windowWidth = _placement.Width;
        if (double.IsNaN(islandWidth) || islandWidth <= 0)
        {
            islandWidth = _morph.Current.Width;
        }
        if (double.IsNaN(windowWidth) || windowWidth <= 0)
        {
            // With no placed width yet, a window 32 DIP wider than the pill is assumed, which
            // leaves 16 on each side.
            windowWidth = islandWidth + 32;
        }
        CenterIslandInWindow(islandWidth, windowWidth);
    }

    /// <summary>
    /// Window width used for layout: the placed width, else the window's own
    /// width, else zero.
    /// </summary>
    private double WindowWidthForLayout()
    {
        if (_placement.Width > 0 && !double.IsNaN(_placement.Width))
        {
            return _placement.Width;
        }
        return Width > 0 && !double.IsNaN(Width) ? Width : 0;
    }

    private void CenterIslandInWindow(double islandWidth, double windowWidth)
    {
        if (double.IsNaN(islandWidth) || islandWidth <= 0)
        {
            islandWidth = _morph.Current.Width;
        }
        if (double.IsNaN(windowWidth) || windowWidth <= 0)
        {
            windowWidth = islandWidth + 32;
        }
        double left = PillPlacement.Left(windowWidth, islandWidth);
        // Skip sub-pixel changes to avoid layout jitter.
        if (Math.Abs(IslandSurface.Margin.Left - left) < 0.1)
        {
            return;
        }
        IslandSurface.Margin = new Thickness(left, 0, 0, 0);
    }

    /// <summary>
    /// Places the window to span from the tear's anchor point to the free pill
    /// (both within a small margin) and draws the connector between
    /// them. Strictly scoped by _tearActive
    /// </summary>
    private void ApplyTearPlacement()
    {
        if (_screen is null)
        {
            return;
        }
        var (monX, monY, monWidth, _) = ScreenBoundsDip();
        double residueW = GooBridge.Residue(IslandGeometry.Idle.Width, IslandGeometry.Idle.Height, _tearProgress).Width;
        // The anchor is the point of the notch that the cursor grabbed; falls
        // back to the top-center only if it was never recorded.
        double anchorX = double.IsNaN(_tearOriginX) ? monX + monWidth / 2 : _tearOriginX;
        const double margin = 16;
        double contentW = IslandSurface.Width;
        // The free width is what the placed window would be for the current silhouette. The pill's
        // left edge is derived from it the same way as when not tearing.
        double freeWidth = _screen is null ? contentW + 2 * margin : MonitorLayout.Compute(_morph.Current, _screen).Width;
        double freePillLeft = _floatingLeft + PillPlacement.Left(freeWidth, contentW);
        // Window spans from the further-left end of the bridge to the further-right end
        double windowLeft = Math.Min(anchorX - IslandGeometry.Idle.Width / 2, freePillLeft) - margin;
        double windowRight = Math.Max(anchorX + IslandGeometry.Idle.Width / 2, freePillLeft + contentW) + margin;
        double windowBottom = _floatingTop + IslandSurface.Height + margin;
        Left = windowLeft;
        // While tearing, the window starts at the monitor top so the residue at the notch stays
        // inside it.
        Top = monY;
        // The window is kept at least 64 DIP wide and tall, even when the anchor and the pill
        // nearly overlap.
        Width = Math.Max(64, windowRight - windowLeft);
        Height = Math.Max(64, windowBottom - monY);
        // The margins are clamped at zero because the pill cannot sit left of or above the window
        // origin.
        IslandSurface.Margin = new Thickness(Math.Max(0, freePillLeft - windowLeft), Math.Max(0, _floatingTop - monY), 0, 0);

        DrawGoo(anchorX - windowLeft, residueW, freePillLeft - windowLeft, _floatingTop - monY, IslandSurface.Width, _morph.Current.Height);
        WindowStyler.SetTopmost(new System.Windows.Interop.WindowInteropHelper(this).Handle);
    }

    /// <summary>
    /// Draws the residue left at the notch and the necks connecting it to the
    /// free pill, in window-local coordinates.
    /// </summary>
    private void DrawGoo(double residueCenterX, double residueWidth, double pillLeft, double pillTop, double pillWidth, double pillHeight)
    {
        double residueH = GooBridge.Residue(IslandGeometry.Idle.Width, IslandGeometry.Idle.Height, _tearProgress).Height;
        // Residue shorter than half a DIP is hidden instead of drawn as a degenerate shape.
        if (residueH > 0.5)
        {
            Geometry residueGeometry = IslandShapeGeometry.Create(residueWidth, residueH, NotchShape.RadiusFor(residueH), NotchShape.FlareFor(residueH), NotchAttachment.Attached);
            // The residue is shifted left by half its total width, flare included, so it is
            // centered on the anchor.
            var residueTransform = new TranslateTransform(residueCenterX - IslandShapeGeometry.TotalWidth(residueWidth, NotchShape.FlareFor(residueH)) / 2, 0);
            GooResidue.Data = residueGeometry;
            GooResidue.RenderTransform = residueTransform;
            GooResidue.Visibility = Visibility.Visible;
        }
        else
        {
            GooResidue.Visibility = Visibility.Collapsed;
        }

        // Only up to two neck outlines are drawn. Any neck without points is collapsed, so a fully
        // torn bridge shows nothing.
        var outlines = GooBridge.Neck(residueH, residueCenterX, residueWidth, residueH, pillTop, pillLeft + pillWidth / 2, pillWidth, _tearProgress);
        var necks = new[] { GooNeck1, GooNeck2 };
        for (int i = 0; i < necks.Length; i++)
        {
            if (i >= outlines.Count)
            {
                necks[i].Visibility = Visibility.Collapsed;
                continue;
            }
            necks[i].Data = CreateOutline(outlines[i]);
            necks[i].Visibility = Visibility.Visible;
        }
    }

    private static Geometry CreateOutline(IReadOnlyList<GooPoint> points)
    {
        var geometry = new StreamGeometry();
        using (StreamGeometryContext context = geometry.Open())
        {
            // The figure is filled and closed, and its segments are unstroked. The neck is drawn
            // as a solid shape.
            context.BeginFigure(new Point(points[0].X, points[0].Y), true, true);
            for (int index = 1; index < points.Count; index++)
            {
                context.LineTo(new Point(points[index].X, points[index].Y), isStroked: false, isSmoothJoin: false);
            }
        }
        // The geometry is frozen because a fresh one is built every frame and is never changed
        // after creation.
        geometry.Freeze();
        return geometry;
    }

    private void UpdateClock()
    {
        ClockText.Text = DateTime.Now.ToString("HH:mm");
        if (_lastAppliedShape == IslandShape.Expanded && LyricsPage.Visibility == Visibility.Visible)
        {
            RenderLyricHighlight();
        }
        SyncMediaSmallView();
        if (_smallView == SmallView.Media)
        {
            UpdateCompactMedia();
        }
    }

    // MARK: Expand-on-hover watcher

    /// <summary>
    /// A short hover dwell expands the island, and leaving it after a short
    /// grace collapses it again.
    /// </summary>
    protected override void OnMouseEnter(MouseEventArgs e)
    {
        base.OnMouseEnter(e);
        if (!HoverEnabled || _suppressHoverCollapse || _isExpandedByHover)
        {
            return;
        }
        // A held pointer must not start the dwell.
        if (PointerIsHeld)
        {
            _hoverOpenTimer.Stop();
            return;
        }
        _hoverCloseTimer.Stop();
        // A dwell that is already running keeps its original start, so jittery enter events cannot
        // postpone it.
        if (!_hoverOpenTimer.IsEnabled)
        {
            _hoverOpenTimer.Start();
        }
    }

    protected override void OnMouseLeave(MouseEventArgs e)
    {
        base.OnMouseLeave(e);
        if (!HoverEnabled)
        {
            return;
        }
        _hoverOpenTimer.Stop();
        // A close is only armed when the island is expanded, and a timer that is already running
        // is not restarted.
        if (_lastAppliedShape == IslandShape.Expanded && !_hoverCloseTimer.IsEnabled)
        {
            _hoverCloseTimer.Start();
        }
    }

    private void OnHoverOpenElapsed(object? sender, EventArgs e)
    {
        _hoverOpenTimer.Stop();
        TryExpandFromHover();
    }

    private void TryExpandFromHover()
    {
        if (!HoverEnabled || _suppressHoverCollapse || _isExpandedByHover)
        {
            return;
        }
        if (PointerIsHeld)
        {
            return;
        }
        if (!IsPointerInsideIsland())
        {
            return;
        }
        // A hover expansion is not pinned, so leaving the island can close it again.
        _isExpandedByHover = true;
        _pinned = false;
        _state.Expand();
    }

    private void OnHoverCloseElapsed(object? sender, EventArgs e)
    {
        _hoverCloseTimer.Stop();
        // The pointer is checked again at the end of the grace period. Moving back in before it
        // elapses cancels the collapse.
        if (IsPointerInsideIsland())
        {
            return;
        }
        CollapseIfHoverOwned();
    }

    /// <summary>
    /// Runtime watchdog for hover: WPF's enter and leave edges can be missed,
    /// so this samples the physical pointer against the island's pixel box on
    /// a modest cadence and closes only hover-owned states.
    /// </summary>
    private void OnHoverWatchdogTick(object? sender, EventArgs e)
    {
        UpdateObstructionState();
        if (!HoverEnabled || _suppressHoverCollapse)
        {
            _hoverOpenTimer.Stop();
            _hoverCloseTimer.Stop();
            return;
        }

        bool inside = IsPointerInsideIsland();
        // After a forced collapse, the dwell stays off until the pointer has left the island once.
        // Without this, the island would reopen under a resting pointer.
        if (_holdCollapsedUntilPointerLeaves)
        {
            if (inside)
            {
                _hoverOpenTimer.Stop();
                _hoverCloseTimer.Stop();
                return;
            }
            _holdCollapsedUntilPointerLeaves = false;
        }
        // An expanded island only ever schedules a close here. Opening is handled by the compact
        // branch below.
        if (_lastAppliedShape == IslandShape.Expanded)
        {
            if (inside)
            {
                _hoverCloseTimer.Stop();
                return;
            }
            if (!_hoverCloseTimer.IsEnabled)
            {
                _hoverCloseTimer.Start();
            }
            return;
        }

        // A hidden island never starts a dwell.
        if (_lastAppliedShape == IslandShape.Hidden)
        {
            return;
        }

        if (PointerIsHeld)
        {
            _hoverOpenTimer.Stop();
            _hoverCloseTimer.Stop();
            return;
        }

        if (inside)
        {
            // If the platform dropped its enter edge, the current physical
            // position is enough to start the dwell without waiting for motion.
            if (!_isExpandedByHover && !_hoverOpenTimer.IsEnabled && !IsFloating)
            {
                _hoverOpenTimer.Start();
            }
        }
        else
        {
            _hoverOpenTimer.Stop();
        }
    }

    private bool PointerIsHeld => _pressed;

    private void CollapseIfHoverOwned()
    {
        if (_lastAppliedShape != IslandShape.Expanded)
        {
            return;
        }
        // Typing, pressing, pulling, dragging, pinning or a suppressed collapse all keep the page
        // open. Only a hover-owned expansion with none of these is closed.
        if (_acceptsKeyboardInput || _pressed || _pull > 0 || _dragging || _pinned || _suppressHoverCollapse)
        {
            return;
        }
        _isExpandedByHover = false;
        _pinned = false;
        _state.Collapse();
    }

    private bool IsPointerInsideIsland()
    {
        // A forced value, when set, replaces the real pointer test.
        if (_pointerInsideOverride is bool forced)
        {
            return forced;
        }
        if (_screen is null || !IsVisible)
        {
            return false;
        }

        var (left, top, width, height) = IslandBoxPixels();
        if (width <= 0 || height <= 0)
        {
            return false;
        }
        // A couple of device pixels of padding forgives the gap between the
        // window edge and the pill's own surface corners.
        var cursor = WinForms.Cursor.Position;
        double x = cursor.X;
        double y = cursor.Y;
        // Padding of two device pixels scales with DPI. At a scale of 1.5 the box grows by 3
        // pixels on each side.
        double inset = 2 * DeviceScale();
        return x >= left - inset && x <= left + width + inset && y >= top - inset && y <= top + height + inset;
    }

    /// <summary>The surface's on-screen pixel rect. Prefers its rendered
    /// size; falls back to the animated silhouette before the first layout.</summary>
    private (double left, double top, double width, double height) IslandBoxPixels()
    {
        double width = IslandSurface.ActualWidth;
        double height = IslandSurface.ActualHeight;
        if (width <= 0 || height <= 0)
        {
            IslandGeometry current = _morph.Current;
            width = IslandShapeGeometry.TotalWidth(current.Width, NotchShape.EffectiveFlare(current.Width, current.Height, current.Flare));
            height = current.Height;
        }
        Point topLeft;
        try
        {
            // PointToScreen throws when the surface has no presentation source. An empty box is
            // returned, so the pointer counts as outside.
            topLeft = IslandSurface.PointToScreen(new Point(0, 0));
        }
        catch (InvalidOperationException)
        {
            // Not connected to a presentation source right now.
            return (0, 0, 0, 0);
        }
        double scale = DeviceScale();
        // The width and height are converted from DIPs to device pixels to match the screen
        // coordinates of the cursor and the top-left corner.
        return (topLeft.X, topLeft.Y, width * scale, height * scale);
    }

    private double DeviceScale()
    {
        var source = PresentationSource.FromVisual(this);
        if (source?.CompositionTarget is null)
        {
            return 1;
        }
        // M11 is the horizontal DIP-to-pixel factor. A missing source or a non-positive value
        // falls back to 1.
        double scale = source.CompositionTarget.TransformToDevice.M11;
        return scale > 0 ? scale : 1;
    }

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        base.OnMouseLeftButtonDown(e);
        OnIslandPressed(e);
    }
}
