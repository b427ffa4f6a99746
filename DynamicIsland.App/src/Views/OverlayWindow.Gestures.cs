/*
 * Runs the drag-and-throw behaviour of the island pill. While attached, a press-and-drag stretches
 * the pill downward and shifts it sideways. Past the threshold in DetachPhysics.ShouldDetach it
 * tears off into a floating window that follows the cursor. On release it snaps back, stays put,
 * reattaches near the top edge, or is thrown by a settle spring. Every animation advances from
 * OnGestureTick, which StartGestureLoop hooks to CompositionTarget.Rendering and StopGestureIfIdle
 * unhooks. The shared fields (_pull, _pendingPull, _attachedOffsetX, the _floating and _settle
 * values, the tear spring) are the state those per-frame steps read and write.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using DynamicIsland.App.Platform;
using DynamicIsland.App.Services;
using DynamicIsland.Core.Animation;
using DynamicIsland.Core.State;

namespace DynamicIsland.App.Views;

public partial class OverlayWindow
{
    /// <summary>
    /// Saat panel sedang terbuka, tarik pill untuk menutup panel dan memulai
    /// tarikan pill dalam satu gerakan.
    /// </summary>
    private bool TryPullDownFromOpenPanel(Point screen)
    {
        // Applies only to a hover-expanded, unpinned panel, and only after the pointer has moved
        // at least 18 DIP below the press point; smaller movements stay ordinary panel
        // interaction.
        if (_pinned || !_isExpandedByHover) return false;
        if (screen.Y - _pressPoint.Y < 18) return false;

        // Clearing _pressOnExpandedPanel matters because OnGestureTick forces the pull to zero
        // while that flag is set; once it is cleared, the next ticks copy the pending offset and
        // pull like a normal pill drag.
        _pressOnExpandedPanel = false;
        _isExpandedByHover = false;
        _suppressHoverCollapse = false;
        _dragging = true;
        ReleaseKeyboardFocus();
        _state.Collapse();

        // Resize harus menunggu state kembali ke kapsul, agar tidak ada frame
        // panel lalu pill ukuran besar.
        IslandGeometry shapeGeometry = TargetGeometryFor(_lastAppliedShape);
        // The morph is snapped rather than animated, and the window is grown to the target
        // geometry before placement is applied.
        _morph.SnapTo(shapeGeometry);
        UpdateLayerVisibility(_lastAppliedShape);
        GrowWindowToFit(shapeGeometry);

        // Tahap tarikan idle harus persis posisi yang sama pada tarikan awalnya.
        _attachedOffsetX = ClampAttachedOffset(_pressOffsetX);
        _pendingOffsetX = _attachedOffsetX;
        _pull = 0;
        _pendingPull = 0;
        ApplyGeometry(_morph.Current);
        ApplyPlacement();
        Log.Info("[GESTURE] tarik dari panel terbuka: panel ditutup, tarikan dimulai");
        return true;
    }

    /// <summary>
    /// An attached pill springs its pull back to zero from the current stretch, driven by the
    /// gesture loop; a floating pill is handed to ReleaseFloating instead.
    /// </summary>
    private void ReleaseGesture()
    {
        if (!IsFloating)
        {
            _pullSpring.SnapTo(_pull);
            _pullSpring.SetTarget(0);
            StartGestureLoop();
            return;
        }

        // Pill sedang melayang — alih-alih kembali, ia meluncur/menempel/diletakkan.
        ReleaseFloating();
    }

    protected override void OnLostMouseCapture(MouseEventArgs e)
    {
        base.OnLostMouseCapture(e);
        if (!_pressed) return;

        // Kehilangan capture (mis. dialog modal terbuka) harus membatalkan
        // gesture, kalau tidak state menggantung dan input lain terhalang.
        _pressed = false;
        _pressOnExpandedPanel = false;
        _clickToggleSuppressed = false;
        // The pull is only sprung back when attached and actually stretched; _pendingPull is
        // zeroed so a later press does not resume the stale stretch.
        if (!IsFloating && _pull > 0)
        {
            _pullSpring.SnapTo(_pull);
            _pullSpring.SetTarget(0);
        }
        _pendingPull = 0;
        _dragging = false;
        // Hover-collapse suppression falls back to the pin state, matching what StopGestureIfIdle
        // does at the end of a drag.
        _suppressHoverCollapse = _pinned;
        StartGestureLoop();
        Log.Info("[GESTURE] capture hilang, gesture dibatalkan");
    }

    private void Detach()
    {
        // The old pill centre in screen DIP is the window left plus the surface margin plus half
        // the surface width; the floating window is centred on it below.
        double oldCenter = Left + IslandSurface.Margin.Left + IslandSurface.Width / 2;
        IslandGeometry pillGeo = TargetGeometryFor(IslandShape.Expanded);
        _windowGeometry = pillGeo;

        // Without a resolved screen, the window width falls back to the pill width plus 32 DIP of
        // padding.
        double windowWidth = _screen is { } screen ? MonitorLayout.Compute(pillGeo, screen).Width : pillGeo.Width + 32;
        var bounds = ScreenBoundsDip();

        _attachment = NotchAttachment.Floating;
        // Example: old centre 960 and window width 400 give a floating left of 760.
        _floatingLeft = oldCenter - windowWidth / 2;
        // Titik mulai melayang di tepi atas layar, ditambah regangan tarikan.
        double dragStretch = DetachPhysics.StretchFor(_pull);
        _floatingTop = bounds.topDip + dragStretch;
        // Jarak kursor-ke-pill saat detach dipertahankan.
        Point cursorAtDetach = _trail.Count > 0
            ? _trail[^1].Point
            : new Point(oldCenter, _floatingTop + pillGeo.Height / 2);
        _grabOffset = new Vector(cursorAtDetach.X - _floatingLeft, cursorAtDetach.Y - _floatingTop);
        // The stretch is now represented by the floating top, so the attached pull is zeroed to
        // avoid counting it twice.
        _pull = 0;
        _pullSpring.SnapTo(0);

        // The tear animation starts from the old centre so the filament grows from where the pill
        // left the edge.
        _tearOriginX = oldCenter;
        ApplyGeometry(_morph.Current);
        StartTear(forward: true);
        Log.Info($"[DETACH] pill melayang di ({_floatingLeft:F0}, {_floatingTop:F0})");
    }

    /// <summary>
    /// The tear spring runs 0→1 when detaching and 1→0 when reattaching. Progress is read
    /// immediately so the first ApplyPlacement already matches the spring, and the loop is started
    /// so the spring advances each frame.
    /// </summary>
    private void StartTear(bool forward)
    {
        // forward == true → mulai melayang
        // forward == false → kembali menempel ke atas
        _tearForward = forward;
        _tearActive = true;
        _tearSpring.SnapTo(forward ? 0 : 1);
        _tearSpring.SetTarget(forward ? 1 : 0);
        _tearProgress = _tearSpring.Value;
        ApplyPlacement();
        StartGestureLoop();
    }

    private void MoveFloating(Point screen)
    {
        // Pill melayang mengikuti kursor mentah. Batas layar dijamin oleh
        // ClampFloatingToScreen.
        _floatingLeft = screen.X - _grabOffset.X;
        _floatingTop = screen.Y - _grabOffset.Y;
        ClampFloatingToScreen();
        ApplyPlacement();
    }

    private void ClampFloatingToScreen()
    {
        // Without a resolved screen the position is left unclamped.
        if (_screen is null) return;
        var bounds = ScreenBoundsDip();
        // Keeps an 8 DIP margin on every side; if the window is larger than the screen, Clamp
        // returns the minimum, pinning the window to the top-left margin.
        _floatingLeft = Clamp(_floatingLeft, bounds.leftDip + 8, bounds.leftDip + bounds.widthDip - Width - 8);
        _floatingTop = Clamp(_floatingTop, bounds.topDip + 8, bounds.topDip + bounds.heightDip - Height - 8);
    }

    private void ReleaseFloating()
    {
        // The release velocity is measured from the pointer trail and limited by ClampThrow; speed
        // is the length of that clamped vector.
        var vel = MeasureVelocity();
        var clamped = DetachPhysics.ClampThrow(vel.vx, vel.vy);
        double speed = Math.Sqrt(clamped.Vx * clamped.Vx + clamped.Vy * clamped.Vy);

        var bounds = ScreenBoundsDip();
        double distFromTop = _floatingTop - bounds.topDip;

        // Dilepas dekat tepi atas: menempel kembali.
        if (distFromTop <= ReattachDistanceDip)
        {
            // Reattaching keeps the current horizontal position, clamped inside the 8 DIP margin,
            // and seeds the spring with the throw velocity.
            double left = Clamp(_floatingLeft, bounds.leftDip + 8, bounds.leftDip + bounds.widthDip - Width - 8);
            StartSettle(left, bounds.topDip, reattach: true, vx: clamped.Vx, vy: clamped.Vy);
            Log.Info($"[DETACH] menempel kembali (jarak {distFromTop:F0} DIP dari tepi atas)");
            return;
        }

        // A slow release simply leaves the pill where it is; the loop stops unless another
        // animation is still running.
        if (!DetachPhysics.IsFling(speed))
        {
            StopGestureIfIdle();
            Log.Info($"[DETACH] diletakkan di ({_floatingLeft:F0}, {_floatingTop:F0})");
            return;
        }

        bounds = ScreenBoundsDip();
        // Proyeksi dari PUSAT pill.
        var proj = DetachPhysics.Project(_floatingLeft + Width / 2, _floatingTop + Height / 2, clamped.Vx, clamped.Vy);
        // Coordinates are passed relative to the screen origin. If the projected landing reaches
        // the top edge, the pill glides there and reattaches at the projected x; otherwise it
        // lands at the projected point kept 8 DIP inside the screen.
        if (DetachPhysics.ReachesEdge(proj.X - bounds.leftDip, proj.Y - bounds.topDip, bounds.heightDip))
        {
            double left = Clamp(proj.X - Width / 2, bounds.leftDip + 8, bounds.leftDip + bounds.widthDip - Width - 8);
            StartSettle(left, bounds.topDip, reattach: true, vx: clamped.Vx, vy: clamped.Vy);
            Log.Info($"[DETACH] meluncur ke tepi atas, x={left:F0}");
        }
        else
        {
            double x = Clamp(proj.X - Width / 2, bounds.leftDip + 8, bounds.leftDip + bounds.widthDip - Width - 8);
            double y = Clamp(proj.Y - Height / 2, bounds.topDip + 8, bounds.topDip + bounds.heightDip - Height - 8);
            StartSettle(x, y, reattach: false, vx: clamped.Vx, vy: clamped.Vy);
        }
    }

    /// <summary>
    /// Menempel dan posisi landing memakai spring yang sama.
    /// <paramref name="vx"/>/<paramref name="vy"/> adalah kecepatan rilis
    /// yang di-seed ke spring.
    /// </summary>
    private void StartSettle(double left, double top, bool reattach, double vx = 0, double vy = 0)
    {
        _settling = true;
        _settleReattach = reattach;
        _settleX.Launch(_floatingLeft, vx, left);
        _settleY.Launch(_floatingTop, vy, top);
        Log.Info(string.Create(CultureInfo.InvariantCulture, $"[SETTLE] target=({left:F0}, {top:F0}) throw=({vx:F0}, {vy:F0}) reattach={reattach}"));
        StartGestureLoop();
    }

    /// <summary>
    /// Posisi kiri jendela yang memusatkan pill di layar.
    /// </summary>
    private double CenteredWindowLeft()
    {
        var bounds = ScreenBoundsDip();
        // Before a width has been set, Width is NaN or zero, so the idle pill width plus 32 DIP of
        // padding is used.
        double windowWidth = Width > 0 && !double.IsNaN(Width)
            ? Width
            : IslandGeometry.Idle.Width + 32;
        return PillPlacement.CenteredWindowLeft(bounds.leftDip, bounds.widthDip, windowWidth);
    }

    /// <summary>
    /// Pill melayang meluncur kembali ke tengah atas lewat spring settle.
    /// </summary>
    private void ReturnHome()
    {
        // Does nothing while attached, so repeated calls are harmless.
        if (!IsFloating) return;
        StartSettle(CenteredWindowLeft(), ScreenBoundsDip().topDip, reattach: true);
        Log.Info("[DETACH] kembali ke tepi atas");
    }

    /// <summary>
    /// Pill melayang ditempel kembali ke tengah tepi atas dan animasi
    /// filamen diputar mundur.
    /// </summary>
    private void Reattach()
    {
        // Already attached means there is nothing to reverse.
        if (_attachment == NotchAttachment.Attached) return;
        // The pill keeps the left where it settled; only its top is pinned to the edge.
        _floatingTop = ScreenBoundsDip().topDip;
        // Animasi kembali ke atas dihitung dari posisi pill saat ini.
        _tearOriginX = _floatingLeft + Width / 2;

        // When the reverse tear spring reaches rest, OnGestureTick calls FinishReattach rather
        // than EndTear.
        StartTear(forward: false);
    }

    /// <summary>
    /// Ends a forward tear: the goo elements are hidden and the window geometry follows the current
    /// morph.
    /// </summary>
    private void EndTear()
    {
        _tearActive = false;
        _tearProgress = 1;
        GooResidue.Visibility = Visibility.Collapsed;
        GooNeck1.Visibility = Visibility.Collapsed;
        GooNeck2.Visibility = Visibility.Collapsed;
        _windowGeometry = _morph.Current;
        ApplyPlacement();
    }

    /// <summary>
    /// Restores the attached rest state: offset zero (centred), no pull, no settle, no tear origin
    /// (NaN). It then re-resolves the target screen, since the pill may have been dropped on a
    /// different monitor, and re-applies geometry and placement.
    /// </summary>
    private void FinishReattach()
    {
        _attachment = NotchAttachment.Attached;
        _tearActive = false;
        _tearProgress = 1;
        _attachedOffsetX = 0;
        _pendingOffsetX = 0;
        _pendingPull = 0;
        GooResidue.Visibility = Visibility.Collapsed;
        GooNeck1.Visibility = Visibility.Collapsed;
        GooNeck2.Visibility = Visibility.Collapsed;

        _pull = 0;
        _pullSpring.SnapTo(0);
        _settling = false;
        _settleReattach = false;
        _tearOriginX = double.NaN;

        _screen = MonitorLayout.ResolveTargetScreen();
        _windowGeometry = _morph.Current;
        ApplyGeometry(_morph.Current);
        ApplyPlacement();
        _dragging = false;
        Log.Info("[DETACH] menempel kembali di tepi atas");
    }

    private (double vx, double vy) MeasureVelocity()
    {
        // At least two trail samples are needed. A newest sample older than 60 ms means the
        // pointer had stopped before release, so no throw is produced.
        if (_trail.Count < 2) return (0, 0);
        var newest = _trail[^1];
        if ((_frameClock.Elapsed - newest.At).TotalMilliseconds > 60) return (0, 0);

        TimeSpan window = TimeSpan.FromMilliseconds(80);
        TimeSpan referenceAt = newest.At;
        Point referencePoint = newest.Point;
        // Walks back from the newest sample to the oldest one still within 80 ms of it. Example:
        // newest at x 500, t 1.000 s and reference at x 420, t 0.940 s give dt 0.06 and vx ≈ 1333
        // DIP/s.
        for (int i = _trail.Count - 1; i >= 0; i--)
        {
            if (newest.At - _trail[i].At > window) break;
            referenceAt = _trail[i].At;
            referencePoint = _trail[i].Point;
        }

        double dt = (newest.At - referenceAt).TotalSeconds;
        // Spans of 1 ms or less are rejected so a near-zero dt cannot produce an enormous
        // velocity.
        if (dt <= 0.001) return (0, 0);
        return ((newest.Point.X - referencePoint.X) / dt, (newest.Point.Y - referencePoint.Y) / dt);
    }

    private void StartGestureLoop()
    {
        // The flag prevents the handler from being subscribed twice. _gestureLast is reset so the
        // first tick does not see a large dt spanning the idle time.
        if (_gestureListening) return;
        _gestureListening = true;
        _gestureLast = _frameClock.Elapsed;
        CompositionTarget.Rendering += OnGestureTick;
    }

    private void OnGestureTick(object? sender, EventArgs e)
    {
        TimeSpan now = _frameClock.Elapsed;
        double dt = (now - _gestureLast).TotalSeconds;

        // Tick yang belum mencapai interval minimum dilewati, sehingga
        // langkah fisika tetap konstan.
        if (dt < MinGestureDeltaSeconds) return;
        _gestureLast = now;
        // Guards against a clock that has not advanced or has gone backwards.
        if (dt <= 0) return;

        if (!IsFloating)
        {
            // Saat panel terbuka, pill memakai offset dan tarikan yang
            // dijepret di titik press.
            if (_pressed || _pull > 0)
            {
                // While pressed, the values recorded by the move handling are applied once per
                // frame. A press that began on the expanded panel holds the pill at its press
                // offset with no pull.
                if (_pressed)
                {
                    if (_pressOnExpandedPanel)
                    {
                        _attachedOffsetX = _pressOffsetX;
                        _pull = 0;
                        _pendingOffsetX = _pressOffsetX;
                        _pendingPull = 0;
                    }
                    else
                    {
                        _attachedOffsetX = _pendingOffsetX;
                        _pull = _pendingPull;
                    }
                }

                // Detaching returns straight away, so no other step runs in this frame; the new
                // tear drives subsequent ticks.
                if (DetachPhysics.ShouldDetach(_pull)) { Detach(); return; }
                ApplyGeometry(_morph.Current);
                ApplyPlacement();
            }
        }

        // After release, the pull spring steps toward zero. Negative overshoot is clamped to zero,
        // since a negative pull has no meaning here.
        if (!_pressed && _pull > 0)
        {
            _pullSpring.Step(dt, SpringOptions.Close);
            _pull = Math.Max(0, _pullSpring.Value);
            if (_pullSpring.IsAtRest)
            {
                // Settle harus mutlak kembali ke nol.
                _pullSpring.SnapTo(0);
                _pull = 0;
            }
            ApplyGeometry(_morph.Current);
            ApplyPlacement();
        }

        if (_tearActive)
        {
            _tearSpring.Step(dt, SpringOptions.Close);
            _tearProgress = _tearSpring.Value;
            ApplyPlacement();
            if (_tearSpring.IsAtRest)
            {
                _tearProgress = _tearSpring.Target;
                // A forward tear ends in EndTear; a reverse tear ends in FinishReattach, which
                // restores the attached state.
                if (!_tearForward) FinishReattach();
                else EndTear();
            }
        }

        if (_settling)
        {
            var moverSettle = new SpringOptions(280, 26.8);
            _settleX.Step(dt, moverSettle);
            _settleY.Step(dt, moverSettle);
            _floatingLeft = _settleX.Value;
            _floatingTop = _settleY.Value;
            ApplyPlacement();
            if (_settleX.IsAtRest && _settleY.IsAtRest)
            {
                _settling = false;
                // A reattach settle starts the reverse tear, which keeps GestureActive true so the
                // loop continues.
                if (_settleReattach) Reattach();
            }
        }

        // Unsubscribes once nothing is animating, so ticks stop until the next StartGestureLoop.
        StopGestureIfIdle();
    }

    private void StopGestureIfIdle()
    {
        // While any gesture animation is active, nothing is torn down. Once it is idle, the
        // per-frame handler is removed, and a finished drag clears _dragging and restores hover
        // suppression to the pin state.
        if (GestureActive) return;
        if (_gestureListening)
        {
            _gestureListening = false;
            CompositionTarget.Rendering -= OnGestureTick;
        }
        if (_dragging)
        {
            _dragging = false;
            _suppressHoverCollapse = _pinned;
        }
    }

    private bool TryOpenChatAiOnMochiClick(MouseButtonEventArgs e)
    {
        // Only the idle, attached pill responds, and only when chat is enabled.
        if (_lastAppliedShape != IslandShape.Idle || IsFloating)
        {
            return false;
        }

        if (!ChatAiEnabled)
        {
            return false;
        }

        Point insidePet = e.GetPosition(PetEyesHost);
        // The hit box is always 56×56 DIP centred on PetEyesHost. Example: a 40 DIP wide host gets
        // 8 DIP of padding on each side, so x from -8 to 48 counts; a host wider than 56 gets
        // negative padding, which narrows the box back to 56.
        double horizontalPadding = (56 - PetEyesHost.ActualWidth) / 2;
        double verticalPadding = (56 - PetEyesHost.ActualHeight) / 2;
        bool hitsPet = insidePet.X >= -horizontalPadding
            && insidePet.X <= PetEyesHost.ActualWidth + horizontalPadding
            && insidePet.Y >= -verticalPadding
            && insidePet.Y <= PetEyesHost.ActualHeight + verticalPadding;
        if (!hitsPet)
        {
            return false;
        }

        ShowChatAiPanel();
        return true;
    }
}
