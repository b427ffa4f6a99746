using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using DynamicIsland.App.Interop;
using DynamicIsland.App.Platform;
using DynamicIsland.Core.Animation;
using DynamicIsland.Core.Providers;
using DynamicIsland.Core.Robot;
using DynamicIsland.Core.Settings;
using DynamicIsland.Core.State;

namespace DynamicIsland.App.Views;

// The dynamic-island window. One morphing surface answers to every state: the
// quiet pet, the expanded widgets, and an incoming alert all flow through the
// same spring-driven geometry.
public partial class OverlayWindow : Window
{
    private bool _obstructionWantsClickThrough;

    protected override void OnMouseMove(System.Windows.Input.MouseEventArgs e)
    {
        base.OnMouseMove(e);
        OnIslandMoved(e);
    }

    protected override void OnMouseLeftButtonUp(System.Windows.Input.MouseButtonEventArgs e)
    {
        base.OnMouseLeftButtonUp(e);
        OnIslandReleased(e);
    }

    // ESC inside a text box belongs to the text box. Otherwise the expanded pages get
    // the first look at the key; a leftover ESC sends a floating island home or
    // collapses the expanded panel.
    protected override void OnKeyDown(System.Windows.Input.KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // This is checked before the page handlers, so ESC in a text box never collapses the panel
        // or sends a floating island home.
        if (e.OriginalSource is System.Windows.Controls.TextBox && e.Key == System.Windows.Input.Key.Escape)
            return;
        // The pages may claim any key, including ESC, before the window's own ESC handling.
        if (HandlePageKeys(e))
        {
            e.Handled = true;
            return;
        }
        if (e.Key != System.Windows.Input.Key.Escape) return;
        if (IsFloating)
        {
            ReturnHome();
            return;
        }
        // Only an expanded panel collapses on ESC; other shapes ignore it. Focus is released first
        // so keys stop arriving at the collapsed window.
        if (_lastAppliedShape == IslandShape.Expanded)
        {
            ReleaseKeyboardFocus();
            CollapsePanel();
        }
    }

    internal void StartBlinkLoop() => ApplySettingsVisuals();

    public void ShowSampleClipboardPanel()
    {
        // Clearing the sample before updating lets the clipboard page rebuild its content from
        // scratch.
        _clipboardSample = null;
        UpdateClipboardPage();
        // Available pages are rebuilt before Clipboard is selected, so the selection targets a
        // page the deck knows about.
        _deck.SetAvailable(BuildAvailablePages());
        _deck.Select(IslandPage.Clipboard);
        _lastAppliedShape = IslandShape.Expanded;
        UpdateLayerVisibility(IslandShape.Expanded);
        ShowOnly(IslandPage.Clipboard);
        UpdatePageDots();
        SetTargetForShape(IslandShape.Expanded);
        StartRenderLoop();
        ExpandPanel();
    }

    public void SetMochiPalette(MochiPalette palette)
    {
        _mochi?.SetPalette(palette);
        _mochiPalette = palette;
        RefreshPageMochi();
    }

    public void SetLevelBarEnabled(bool enabled) => _levelBarEnabled = enabled;

    // Kill switch for the robot glyph.
    public bool RobotEnabled
    {
        get => _robotEnabled;
        set
        {
            if (_robotEnabled == value)
                return;
            _robotEnabled = value;
            // The pet may not exist yet. The flag is kept in the field so it can be applied when
            // the pet appears.
            if (_mochi != null)
                _mochi.Enabled = value;
            RefreshPageMochi();
            SetTargetForShape(_lastAppliedShape);
            StartRenderLoop();
            SyncGazeTracking();
        }
    }

    public bool HoverEnabled
    {
        get => _hoverEnabled;
        set
        {
            if (_hoverEnabled == value)
                return;
            _hoverEnabled = value;
            // Disabling stops all three hover timers, so a pending open or close cannot fire after
            // hover is turned off.
            if (!value)
            {
                _hoverOpenTimer.Stop();
                _hoverCloseTimer.Stop();
                _hoverWatchdog.Stop();
                return;
            }
            // The watchdog restarts only when the island is visible and loaded, as OnStateChanged
            // keeps it; a hidden island has nothing to watch.
            if (_lastAppliedShape != IslandShape.Hidden && IsLoaded)
                _hoverWatchdog.Start();
        }
    }

    public IslandObstructionMode ObstructionMode
    {
        get => _obstructionMode;
        set
        {
            if (_obstructionMode == value)
                return;
            _obstructionMode = value;
            // Leaving a tuck mode drops the tuck at once, before the zone is re-evaluated.
            if (!ObstructionZone.IsTuck(value))
                ApplyTuckOffset(false);
            // Clearing the last state makes the update below re-apply for the new mode even if the
            // cursor has not moved.
            _lastObstructionActive = null;
            UpdateObstructionState();
        }
    }

    public int ObstructionZoneDip
    {
        get => _obstructionZoneDip;
        set
        {
            if (_obstructionZoneDip == value)
                return;
            _obstructionZoneDip = value;
            _lastObstructionActive = null;
            UpdateObstructionState();
        }
    }

    // Whether the cursor was inside the zone on the last obstruction update.
    internal bool ObstructionActiveForVerification => _lastObstructionActive == true;

    internal bool IsClickThroughForVerification
    {
        get
        {
            nint hwnd = new WindowInteropHelper(this).Handle;
            return hwnd != nint.Zero
                && (NativeMethods.GetWindowLongSafe(hwnd, NativeMethods.GWL_EXSTYLE).ToInt64()
                    & NativeMethods.WS_EX_TRANSPARENT) != 0;
        }
    }

    // The island box in device pixels, exactly as the obstruction check computes it.
    internal (double Left, double Top, double Width, double Height) IslandBoxPixelsForVerification =>
        IslandBoxPixels();

    // Forces the obstruction update to run now, so a verify case reads obstruction
    // state off a cursor it just pinned.
    internal void PumpObstructionForVerification()
    {
        _lastObstructionActive = null;
        UpdateObstructionState();
    }

    // Obstruction state and geometry as one line, for verification reports.
    internal string DescribeObstructionForVerification()
    {
        if (_screen == null) return "screen=null";
        var (islandLeft, _, islandW, _) = IslandBoxPixels();
        var cursor = System.Windows.Forms.Cursor.Position;
        return string.Create(System.Globalization.CultureInfo.InvariantCulture,
            $"screenTop={_screen.Bounds.Top} screenBottom={_screen.Bounds.Bottom} " +
            $"scale={DeviceScale():F2} zoneDip={_obstructionZoneDip} " +
            $"zonePx={ObstructionZone.ClampZoneDip(_obstructionZoneDip) * DeviceScale():F1} " +
            $"mode={_obstructionMode} visible={IsVisible} " +
            $"inZone={ObstructionZone.IsCursorInZone(cursor.X, cursor.Y, _screen.Bounds.Top, islandLeft, islandW, ObstructionZone.ClampZoneDip(_obstructionZoneDip) * DeviceScale(), ObstructionZone.WidthMultiplier)} " +
            $"last={_lastObstructionActive?.ToString() ?? "null"}");
    }

    // Decides whether the cursor sits in the obstruction zone around the island and,
    // on a change, tucks the host and updates click-through accordingly.
    private void UpdateObstructionState()
    {
        if (_screen == null)
            return;
        // The stored dip value goes through ClampZoneDip before use. A clamped size of zero
        // disables the zone, so the state settles to inactive and any tuck or click-through from
        // the zone is released.
        var zoneDip = ObstructionZone.ClampZoneDip(_obstructionZoneDip);
        bool active = false;
        if (zoneDip > 0
            && _obstructionMode != IslandObstructionMode.Off
            && IsVisible)
        {
            var (islandLeft, _, islandW, _) = IslandBoxPixels();
            // The zone is sized in dips but compared with the cursor in device pixels. At a scale
            // of 1.5, a 40 dip zone spans 60 px.
            var zonePx = zoneDip * DeviceScale();
            var cursor = System.Windows.Forms.Cursor.Position;
            active = ObstructionZone.IsCursorInZone(
                cursor.X, cursor.Y, _screen.Bounds.Top,
                islandLeft, islandW,
                zonePx, ObstructionZone.WidthMultiplier);
        }
        // Reacts only to a change. A null last value never equals true or false, so clearing it
        // forces the next call to re-apply the tuck and click-through.
        if (_lastObstructionActive == active)
            return;
        _lastObstructionActive = active;
        // Tuck applies only when the zone is active and the mode is a tuck mode; any other
        // combination puts the host back at its placed top.
        ApplyTuckOffset(active && ObstructionZone.IsTuck(_obstructionMode));
        ApplyClickThroughForObstruction(active);
    }

    // Tuck slides the host up by the surface height (less 4 dips), in device pixels.
    // Cleared the moment the zone releases.
    private void ApplyTuckOffset(bool tucked)
    {
        // Example: a 32 dip surface at scale 2 gives -(32 - 4) * 2 = -56 px, which leaves a 4 dip
        // sliver showing. A surface shorter than 4 dips yields no offset.
        double offsetPx = tucked
            ? -Math.Max(0, IslandSurface.ActualHeight - 4) * DeviceScale()
            : 0d;
        // The offset is stored even when it is not applied. A floating island or a missing screen
        // keeps its position, and the value is still read back for verification.
        _tuckOffsetPx = offsetPx;
        if (IsFloating || _screen == null)
            return;
        var top = _placement.Top + offsetPx;
        // The half-pixel tolerance keeps Top from being rewritten on every call when rounding is
        // all that differs.
        if (Math.Abs(Top - top) > 0.5)
            Top = top;
        // The composition surface follows the window's new top; without this it would stay at the
        // old position.
        _surfaceHost?.SyncBounds();
    }

    internal double TuckOffsetForVerification => _tuckOffsetPx;

    private void ApplyClickThroughForObstruction(bool active)
    {
        // Whether clicks pass through depends on the mode, the zone state and whether the panel is
        // expanded, so an expanded panel can keep receiving clicks.
        _obstructionWantsClickThrough = ObstructionZone.ShouldPassClicks(
            _obstructionMode, active, _lastAppliedShape == IslandShape.Expanded);
        RefreshClickThrough();
    }

    // One writer for WS_EX_TRANSPARENT: the hidden shape and obstruction each state what they
    // want, and the window passes clicks through while either of them asks for it.
    private void RefreshClickThrough()
    {
        var wantThrough = _hiddenShapeWantsClickThrough || _obstructionWantsClickThrough;
        // Exits when the requested style is already applied. The applied flag is set only after a
        // window handle exists, so a request made before the handle exists is retried on the next
        // refresh.
        if (wantThrough == _clickThroughApplied)
            return;
        nint hwnd = new WindowInteropHelper(this).Handle;
        if (hwnd == nint.Zero)
            return;
        _clickThroughApplied = wantThrough;
        WindowStyler.MakeClickThrough(hwnd, wantThrough);
    }

    // Verify-only reads.
    internal IslandShape ShapeForVerification => _lastAppliedShape;

    // The actual DispatcherTimer interval, not a restated literal.
    internal int HoverOpenDelayMs => (int)_hoverOpenTimer.Interval.TotalMilliseconds;

    internal TransitionSample CaptureTransitionSample()
    {
        return new TransitionSample(
            Height: _morph.Current.Height,
            MarginLeft: IslandSurface.Margin.Left,
            ContentOpacity: ExpandedLayer.Opacity,
            TargetHeight: TargetGeometryFor(IslandShape.Expanded).Height);
    }

    internal IReadOnlyList<(double Height, double DeltaSeconds)> FrameTrace => _frameTrace;

    internal void ResetFrameTrace()
    {
        _frameTrace.Clear();
        // NaN marks that no height has been recorded yet.
        _lastTraceHeight = double.NaN;
    }

    internal double MaxFrameJump()
    {
        var max = 0.0;
        // Starts at 1 because each step compares neighbours. With fewer than two frames the result
        // is 0.
        for (var i = 1; i < _frameTrace.Count; i++)
            max = Math.Max(max, Math.Abs(_frameTrace[i].Height - _frameTrace[i - 1].Height));
        return max;
    }

    private void RecordFrameTrace(double deltaSeconds)
    {
        var height = _morph.Current.Height;
        _frameTrace.Add((height, deltaSeconds));
        _lastTraceHeight = height;
    }

    // Verify-only. Drives the overlay window itself into the expanded panel.
    internal void ExpandPanelForVerification()
    {
        // Marks the expansion as hover-owned and unpinned, so the hover watchdog may collapse it
        // again like a real hover.
        _suppressHoverCollapse = false;
        _pinned = false;
        _isExpandedByHover = true;
        _hoverWatchdog.Start();
        _state.Expand();
    }

    // Verify-only. Expands pinned, with the hover timers stopped, so a trace sees
    // only the animation and the render loop.
    internal void ExpandPanelForTrace()
    {
        // Pinned with hover-collapse suppressed, so no hover path can collapse the panel while a
        // trace is being recorded.
        _suppressHoverCollapse = true;
        _pinned = true;
        _isExpandedByHover = false;
        _hoverWatchdog.Stop();
        _hoverCloseTimer.Stop();
        _state.Expand();
    }

    internal void SelectPageForTrace(IslandPage page) => ShowPage(page);

    // Verify-only, the mirror image of ExpandPanelForVerification.
    internal void CollapseForVerification()
    {
        _isExpandedByHover = false;
        _suppressHoverCollapse = false;
        _pinned = false;
        _hoverWatchdog.Stop();
        _hoverCloseTimer.Stop();
        _state.Collapse();
    }

    // Verify-only. Overrides the pointer-inside reading of the hover watchdog.
    internal void SimulatePointerOutsideForVerification(bool outside)
        => _pointerInsideOverride = !outside;

    internal void PumpHoverForVerification()
    {
        TryExpandFromHover();
        // A pointer still inside leaves any expansion standing; only a pointer outside lets a
        // hover-owned expansion collapse.
        if (IsPointerInsideIsland())
            return;
        CollapseIfHoverOwned();
    }

    /// <summary>Set from a command-line flag: reduced motion then stays on whatever the settings say.</summary>
    public bool ReducedMotionForced { get; init; }

    public bool ReducedMotion
    {
        get => _reducedMotion;
        set
        {
            value |= ReducedMotionForced;
            if (_reducedMotion == value)
                return;
            _reducedMotion = value;
            // Entering reduced motion snaps the spring to where it is now and applies that
            // geometry. This freezes the morph in place instead of leaving it mid-flight.
            if (value)
            {
                _morph.SnapTo(_morph.Current);
                ApplyGeometry(_morph.Current);
                StopRenderLoop();
            }
            // The target is re-set in both directions. Leaving reduced motion resumes the
            // animation toward the current shape.
            SetTargetForShape(_lastAppliedShape);
            StartRenderLoop();
            SyncGazeTracking();
        }
    }

    // Where the pill sits in dips. Falls back to the placement and the morph's current
    // geometry while the layout has no explicit size yet.
    internal PillSnapshot DescribePillPlacement()
    {
        var hostLeft = Left;
        var hostWidth = Width;
        var pillWidth = IslandSurface.Width;
        var pillHeight = IslandSurface.Height;
        // Width and Height are NaN until set explicitly, so the placement and then the actual size
        // stand in. The morph's current size fills in for the pill.
        if (double.IsNaN(hostWidth) || hostWidth <= 0)
            hostWidth = _placement.Width > 0 ? _placement.Width : ActualWidth;
        if (double.IsNaN(pillWidth) || pillWidth <= 0)
            pillWidth = _morph.Current.Width;
        if (double.IsNaN(pillHeight) || pillHeight <= 0)
            pillHeight = _morph.Current.Height;
        var marginLeft = IslandSurface.Margin.Left;
        var centerX = hostLeft + marginLeft + pillWidth / 2;
        return new PillSnapshot(pillWidth, pillHeight, centerX, hostLeft, hostWidth,
            _attachment, PillTopDip(), PillBottomDip());
    }

    internal double PillTopDip()
    {
        var marginTop = IslandSurface.Margin.Top;
        // A NaN or negative margin counts as zero, so the top never sits above the window.
        if (double.IsNaN(marginTop) || marginTop < 0)
            marginTop = 0;
        return Top + marginTop;
    }

    internal double PillBottomDip()
    {
        var height = IslandSurface.Height;
        if (double.IsNaN(height) || height <= 0)
            height = _morph.Current.Height;
        return PillTopDip() + height;
    }

    internal double ScreenCenterXDip()
    {
        var (left, _, width, _) = ScreenBoundsDip();
        return left + width / 2;
    }

    internal double ExpectedAttachedCenterXDip() => ScreenCenterXDip() + AttachedOffset;

    public bool IsAnimating => !_morph.IsAtRest;

    public bool AlertVisible => AlertLayer.Visibility == Visibility.Visible;

    // Verify-only. Puts the compact strip into ambient-pet mode.
    public void ShowPetForVerification()
    {
        ShowSmallView(SmallView.Pet);
        _lastAppliedShape = IslandShape.Idle;
        UpdateLayerVisibility(IslandShape.Idle);
        SetTargetForShape(IslandShape.Idle);
        StartRenderLoop();
    }

    public void ShowClockForVerification()
    {
        ShowSmallView(SmallView.Clock);
        _lastAppliedShape = IslandShape.Idle;
        UpdateLayerVisibility(IslandShape.Idle);
        SetTargetForShape(IslandShape.Idle);
        StartRenderLoop();
    }

    public void ShowLowBatteryIconForVerification(bool visible)
    {
        _smallView = SmallView.Pet;
        _lowBattery = visible;
        ShowSmallView(SmallView.Pet);
        SmallLayerVisibility(IslandShape.Idle);
        PetBatt.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        if (visible)
        {
            StartBattBlink();
        }
        else
        {
            StopBattBlink();
        }
    }

    public double TargetIslandWidthForVerification => TargetGeometryFor(_lastAppliedShape).Width;

    // Verify-only: one greppable line of where the island actually is — window rect from
    // GetWindowRect, DPI scale, morph size, and the semantic shape.
    internal string DescribeLayout(string label)
    {
        var hwnd = new WindowInteropHelper(this).Handle;
        var windowRect = default(System.Drawing.Rectangle);
        // The rect stays empty when there is no handle yet, and the window coordinates read as
        // zero.
        if (hwnd != nint.Zero)
        {
            NativeMethods.GetWindowRect(hwnd, out var nativeRect);
            windowRect = new System.Drawing.Rectangle(nativeRect.Left, nativeRect.Top,
                nativeRect.Width, nativeRect.Height);
        }
        var source = PresentationSource.FromVisual(this) as HwndSource;
        // Falls back to scale 1 when there is no composition target or the scale is not positive,
        // which keeps the divisions below defined.
        var scale = source?.CompositionTarget?.TransformToDevice.M11 ?? 1.0;
        if (scale <= 0) scale = 1.0;
        var geometry = _morph.Current;
        // `drawn` is what the surface is actually laid out at.
        return
            $"{label}: shape={_lastAppliedShape} attach={_attachment} " +
            $"windowDip=({windowRect.Left / scale:F0},{windowRect.Top / scale:F0},{windowRect.Width / scale:F0},{windowRect.Height / scale:F0}) " +
            $"island=({geometry.Width:F1}x{geometry.Height:F1}) flare={geometry.Flare:F1} " +
            $"drawn=({IslandSurface.ActualWidth:F1}x{IslandSurface.ActualHeight:F1}) " +
            $"compactOpacity={geometry.CompactOpacity:F2} expandedOpacity={geometry.ExpandedOpacity:F2} " +
            $"atRest={_morph.IsAtRest} scale={scale:F2} " +
            $"screen={_screen?.Bounds.ToString() ?? "?"}";
    }
}
