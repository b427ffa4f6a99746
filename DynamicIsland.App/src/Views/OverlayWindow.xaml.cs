/*
 * Manages four parts of the overlay window: battery and device status, the low-battery blink on
 * the pet, eyes that follow the cursor, and the pull and tear gestures on the island. Battery data
 * comes from the provider, either pushed by it or polled on a timer. It is stored in
 * _batterySnapshot and _lowBattery, which UpdatePetIndicators and the devices page read. Gaze
 * ticks step the _gaze model and write eye offsets only when the change passes a threshold. A
 * gesture runs press, then move, then release: the press captures the mouse and seeds _trail;
 * moves set _pendingOffsetX and _pendingPull, which StartGestureLoop consumes. The public
 * Simulate* and *ForVerification members drive or read the same fields without real mouse input.
 */
using System;
using System.IO;
using System.Linq;
using System.IO.Packaging;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using ShapePath = System.Windows.Shapes.Path;
using DynamicIsland.App.Interop;
using DynamicIsland.App.Platform;
using Core = DynamicIsland.Core;
using DynamicIsland.Core.Animation;
using DynamicIsland.Core.Providers;
using DynamicIsland.Core.Robot;
using DynamicIsland.Core.State;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using Rectangle = System.Windows.Shapes.Rectangle;

namespace DynamicIsland.App.Views;

public partial class OverlayWindow : Window
{
    // MARK: Battery


    private void StartBatteryTimer()
    {
        // A null provider counts as not event-driven, so polling still starts; only a provider
        // that reports BatteryIsEventDriven skips the timer and stops any timer already running.
        if (_providers?.BatteryIsEventDriven ?? false)
        {
            _batteryTimer?.Stop(); // the provider pushes updates itself, so no polling is needed
            return;
        }
        // The timer is created once and reused; the handler is removed before it is added so
        // repeated calls attach it exactly once instead of stacking ticks.
        _batteryTimer ??= new DispatcherTimer(DispatcherPriority.Background);
        _batteryTimer.Tick -= BatteryTimer_Tick;
        _batteryTimer.Tick += BatteryTimer_Tick;
        // The interval is floored at 10 seconds: a configured 3 gives 10 s, while 60 stays 60 s.
        _batteryTimer.Interval = TimeSpan.FromSeconds(Math.Max(10, _batteryIntervalSeconds));
        _batteryTimer.Start();
    }

    private void BatteryTimer_Tick(object sender, EventArgs e) => RefreshBattery();

    /// <summary>Reads the battery snapshot and updates the low-battery flag and pet indicators.</summary>
    private void ReadBattery(bool pollNow = false)
    {
        // Only explicit refreshes ask the provider for a fresh reading; timer ticks take whatever
        // snapshot the provider last stored.
        if (pollNow)
        {
            _providers?.PollBatteryNow();
        }
        _batterySnapshot = _providers?.Battery ?? BatterySnapshot.Unknown;
        // The low flag is recomputed from the new snapshot before UpdatePetIndicators reads it, so
        // the pet sign never lags one reading behind.
        _lowBattery = IsAnyDeviceLow();
        UpdatePetIndicators();
    }

    /// <summary>Timer tick: keeps the devices page's numbers live while it is on screen.</summary>
    private void RefreshBattery()
    {
        ReadBattery();
        // Re-renders only when the expanded island is showing the devices page, and passes refresh
        // false so a tick never triggers another poll or a Bluetooth refresh.
        if (_lastAppliedShape == IslandShape.Expanded && DevicesPage.Visibility == Visibility.Visible)
        {
            UpdateDevicesPage(refresh: false);
        }
    }

    // MARK: Devices page

    /// <summary>True when the system battery is below the low threshold and not charging,
    /// or when any Bluetooth device reports a low battery.</summary>
    private bool IsAnyDeviceLow()
    {
        // A negative Percent is excluded, so an unknown level never counts as low; charging also
        // suppresses the system warning and control falls through to the Bluetooth check.
        if (_batterySnapshot.IsAvailable && _batterySnapshot.Percent >= 0 &&
            _batterySnapshot.Percent < BatterySnapshot.LowPercent && !_batterySnapshot.IsCharging)
        {
            return true;
        }
        // With no provider the Bluetooth list is treated as empty, so only the system battery can
        // make this true.
        return DeviceBatteryOrder.AnyLow(_providers?.BluetoothBatteries ?? Array.Empty<DeviceBattery>());
    }

    private void UpdateDevicesPage()
    {
        // The parameterless overload always polls before drawing.
        UpdateDevicesPage(refresh: true);
    }

    /// <summary>refresh true: polls the battery and Bluetooth devices before rendering.
    /// false: only re-renders with cached data.</summary>
    private void UpdateDevicesPage(bool refresh)
    {
        if (refresh)
        {
            ReadBattery(pollNow: true);
            // The rows below read the provider's Bluetooth list right after this call returns,
            // without waiting on it here.
            _providers?.RefreshBluetoothBatteriesAsync();
        }

        // Rows are rebuilt from scratch on every call, so a device that disappeared leaves no
        // stale row.
        DevicesList.Children.Clear();
        var deviceCount = 0;

        if (_batterySnapshot.IsAvailable)
        {
            // The system row appears only when the snapshot is available, and its detail turns to
            // the warning colour from the snapshot's own IsLow.
            DevicesList.Children.Add(CreateDeviceRow("\uE7F8", SystemBatteryName,
                DeviceDetail(_batterySnapshot), _batterySnapshot.IsLow, _batterySnapshot.Percent,
                _batterySnapshot.IsCharging, hasPercent: true));
            deviceCount += 1;
        }
        foreach (var device in _providers?.BluetoothBatteries ?? Array.Empty<DeviceBattery>())
        {
            // A device without a level passes 0 with hasPercent false, so the glyph stays empty
            // and the number shows a dash; charging is always false because no charging state is
            // passed for Bluetooth rows.
            DevicesList.Children.Add(CreateDeviceRow("\uE702", device.Name,
                BluetoothDetail(device), device.IsLow,
                device.HasPercent ? device.Percent : 0, false, hasPercent: device.HasPercent));
            deviceCount += 1;
        }

        // The placeholder appears only when neither the system battery nor any Bluetooth device
        // produced a row.
        if (deviceCount == 0)
        {
            DevicesList.Children.Add(new TextBlock
            {
                Text = "Tidak ada data baterai di perangkat ini.",
                FontSize = 13,
                Foreground = Brush(128, 255, 255, 255),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 4, 0, 0),
            });
            DevicesCount.Text = "0 perangkat";
        }
        else
        {
            DevicesCount.Text = deviceCount == 1 ? "1 perangkat" : $"{deviceCount} perangkat";
        }
    }

    /// <summary>Detail line for a Bluetooth row: low battery wins over the connection state, and an
    /// unavailable level says so instead of showing a made-up percentage.</summary>
    private static string BluetoothDetail(DeviceBattery device)
    {
        // A missing level is checked first, then low, then connection, so a connected low device
        // shows the low warning rather than the connected text.
        if (!device.HasPercent)
        {
            return device.IsConnected ? "Terhubung · perangkat tidak melaporkan level" : "Tidak terhubung · level tidak tersedia";
        }
        if (device.IsLow)
        {
            return "Baterai lemah · segera isi daya";
        }
        return device.IsConnected ? "Terhubung" : "Tidak terhubung";
    }

    private static string DeviceDetail(BatterySnapshot battery)
    {
        // Precedence is charging, plugged and full, plugged but not charging, low, then on
        // battery. Plugged in at 100 and not charging gives the full text; plugged in at 80 and
        // not charging gives the charging-stopped text. IsPluggedIn is compared with true, so a
        // null value falls through as not plugged.
        if (battery.IsCharging)
        {
            var remaining = string.IsNullOrEmpty(battery.RemainingText) ? string.Empty : " · " + battery.RemainingText;
            return "Mengisi daya" + remaining;
        }
        if (battery.IsPluggedIn == true && battery.Percent >= 100)
        {
            return "Terhubung listrik · baterai penuh";
        }
        if (battery.IsPluggedIn == true)
        {
            return "Terhubung listrik · pengisian berhenti";
        }
        if (battery.IsLow)
        {
            return "Baterai lemah · sambungkan charger";
        }
        return string.IsNullOrEmpty(battery.RemainingText) ? "Memakai baterai" : "Memakai baterai · " + battery.RemainingText;
    }

    /// <summary>Device row: glyph · name + detail on the left; optional bolt, battery glyph and number on the right.</summary>
    private Grid CreateDeviceRow(string glyph, string name, string detail, bool detailIsWarning,
        int percent, bool charging, bool hasPercent = true)
    {
        // The font list lets WPF fall back to the second icon font when the first is absent.
        var glyphText = new TextBlock
        {
            Text = glyph,
            FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
            FontSize = 18,
            Foreground = Brush(224, 255, 255, 255),
            Width = 22,
            TextAlignment = TextAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        var text = new StackPanel { Margin = new Thickness(13, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(new TextBlock { Text = name, FontSize = 14.5, Foreground = Brush(255, 255, 255, 255) });
        text.Children.Add(new TextBlock
        {
            Text = detail,
            FontSize = 11.5,
            Foreground = detailIsWarning ? Brush(255, 245, 165, 36) : Brush(128, 255, 255, 255),
            Margin = new Thickness(0, 2, 0, 0),
        });
        // The left and right panels share the Grid's single cell; the right panel's right
        // alignment is what keeps them apart, since no columns are defined.
        var left = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        left.Children.Add(glyphText);
        left.Children.Add(text);

        var right = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
        // The bolt is drawn only when charging and sits left of the battery glyph because it is
        // added first.
        if (charging)
        {
            right.Children.Add(new ShapePath
            {
                Data = Geometry.Parse("M13 2 4.5 13.5H11L9.8 22 19 10h-6.5L13 2z"),
                Width = 11,
                Height = 14,
                Stretch = Stretch.Uniform,
                Fill = Brush(255, 88, 166, 255),
                Margin = new Thickness(0, 0, 9, 0),
                VerticalAlignment = VerticalAlignment.Center,
            });
        }
        // The glyph's fill turns to the warning colour below WeakBatteryThreshold, which is
        // separate from the BatterySnapshot.LowPercent behind the detail warning. An unknown level never
        // draws that colour.
        right.Children.Add(CreateBatteryGlyph(percent, hasPercent && percent < WeakBatteryThreshold, hasPercent));
        // The fixed width of 34 with right alignment keeps percentages lined up across rows of
        // differing digit counts.
        right.Children.Add(new TextBlock
        {
            Text = hasPercent ? $"{percent}%" : "—", // unknown level, never a fake 0% or 100%
            FontSize = 13,
            Foreground = Brush(224, 255, 255, 255),
            Width = 34,
            TextAlignment = TextAlignment.Right,
            Margin = new Thickness(9, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
        });

        // Every row is 52 high, so the list height grows linearly with the device count.
        var row = new Grid { Height = 52 };
        row.Children.Add(left);
        row.Children.Add(right);
        return row;
    }

    /// <summary>Battery glyph: 27×13 rounded body with a fill bar (floored at 1.5) and a nub on the right.</summary>
    /// <param name="showFill">False when the level is unknown; the body is then drawn empty.</param>
    private static StackPanel CreateBatteryGlyph(int percent, bool low, bool showFill = true)
    {
        // 22.5 is the full fill width: the 27-wide body minus 1.5 border on each side leaves 24,
        // of which 1.5 goes to the left margin. 50% gives 11.25, while 0% or a negative value
        // floors at 1.5 and 120% caps at 22.5.
        var fillWidth = Math.Clamp(percent / 100.0 * 22.5, 1.5, 22.5);
        var body = new Border
        {
            Width = 27,
            Height = 13,
            BorderBrush = Brush(97, 255, 255, 255),
            BorderThickness = new Thickness(1.5),
            CornerRadius = new CornerRadius(4),
        };
        // The fill is 7 high inside the 10 units left after the 13-high body loses its 1.5
        // borders, so it sits centred with a small gap above and below.
        body.Child = new Border
        {
            Width = showFill ? fillWidth : 0,
            Height = 7,
            Background = low ? Brush(255, 245, 165, 36) : Brush(255, 245, 241, 232),
            CornerRadius = new CornerRadius(2),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(1.5, 0, 0, 0),
        };
        // The nub is added after the body in a horizontal panel, which places it on the right.
        var nub = new Border
        {
            Width = 2.5,
            Height = 5,
            Background = Brush(97, 255, 255, 255),
            CornerRadius = new CornerRadius(0, 1.5, 1.5, 0), // rounded only on the right
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(1.5, 0, 0, 0), // gap 1.5
        };
        var panel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        panel.Children.Add(body);
        panel.Children.Add(nub);
        return panel;
    }

    private void StartBattBlink()
    {
        // A second call while blinking does nothing, so there is never more than one blink timer.
        if (_battBlinkTimer != null)
        {
            return;
        }
        _battBlinkTimer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(550) };
        // Every 550 ms the opacity flips: anything above 0.5 drops to 0.2, otherwise it returns to
        // 1.
        _battBlinkTimer.Tick += (_, _) => PetBatt.Opacity = PetBatt.Opacity > 0.5 ? 0.2 : 1;
        _battBlinkTimer.Start();
    }

    private void StopBattBlink()
    {
        // The timer is discarded so the next StartBattBlink builds a fresh one, and opacity
        // returns to 1 so the sign is never left faded.
        _battBlinkTimer?.Stop();
        _battBlinkTimer = null;
        PetBatt.Opacity = 1;
    }

    private void PetBatt_Click(object sender, MouseButtonEventArgs e)
    {
        // Marking the event handled keeps other handlers on the route from acting on the same
        // click. Stopping both hover timers keeps a pending hover open or close from overriding
        // the page just shown.
        e.Handled = true;
        _hoverOpenTimer.Stop();
        _hoverCloseTimer.Stop();
        ShowPage(IslandPage.Devices);
    }

    /// <summary>External entry point that opens the devices page.</summary>
    public void ShowDevicesPanel() => ShowPage(IslandPage.Devices);

    // MARK: Live-state test seams (prove the UI actually consumes the shared state)

    /// <summary>True while the pet's low-battery sign is shown.</summary>
    public bool LowBatteryIndicatorVisible => PetBatt.Visibility == Visibility.Visible;

    /// <summary>True when any tracked device is low on battery.</summary>
    public bool AnyDeviceLow => _lowBattery;

    /// <summary>Evaluates the pet's battery sign for a given system battery level, then restores the state.
    /// True when both the shown sign and the low flag match `percent >= 0 && percent < BatterySnapshot.LowPercent` (and not charging).</summary>
    public bool EvaluateLowBatteryIndicator(int percent) => EvaluateLowBatteryIndicator(percent, false);

    public bool EvaluateLowBatteryIndicator(int percent, bool charging)
    {
        // The three fields this check overrides are saved first and restored afterwards, so the
        // window keeps its real battery state and view.
        var lowBatteryBefore = _lowBattery;
        var snapshotBefore = _batterySnapshot;
        var smallViewBefore = _smallView;
        _smallView = SmallView.Pet;
        // Only availability, percent and charging are replaced; other snapshot fields and the
        // Bluetooth devices still feed IsAnyDeviceLow. For example, percent 5 with LowPercent
        // above 5 and not charging should show the sign, and the same percent while charging
        // should not.
        _batterySnapshot = _batterySnapshot with { IsAvailable = true, Percent = percent, IsCharging = charging };
        _lowBattery = IsAnyDeviceLow();
        SmallLayerVisibility(IslandShape.Idle);
        UpdatePetIndicators();
        var signShown = PetBatt.Visibility == Visibility.Visible;
        var backendDecision = _lowBattery;

        _batterySnapshot = snapshotBefore;
        _lowBattery = lowBatteryBefore;
        _smallView = smallViewBefore;
        // The layers are restored to the last applied shape, not to Idle, which this method only
        // forced for the check.
        SmallLayerVisibility(_lastAppliedShape);
        UpdatePetIndicators();
        // Returns true only when the shown sign, the backend flag and the expected formula all
        // agree.
        return signShown == backendDecision && signShown == (percent >= 0 && percent < BatterySnapshot.LowPercent && !charging);
    }

    // MARK: Gaze tracking

    private bool GazeActive =>
        GazeTrackingEnabled && _robotEnabled && !_reducedMotion && _lastAppliedShape != IslandShape.Hidden && IsVisible;

    /// <summary>
    /// Setting the same value does nothing; any change starts or stops the gaze timer through
    /// SyncGazeTracking.
    /// </summary>
    public bool GazeTrackingEnabled
    {
        get => _gazeTrackingEnabled;
        set
        {
            if (_gazeTrackingEnabled == value)
            {
                return;
            }
            _gazeTrackingEnabled = value;
            SyncGazeTracking();
        }
    }

    internal bool GazeActiveForVerification => GazeActive;

    internal double PetEyeShiftXForVerification => PetEyesShift.X;

    internal double? PageEyeShiftXForVerification
    {
        get
        {
            // Reports the first visible page face, or null when none is visible.
            foreach (var (host, face) in _pageFaces)
            {
                if (host.IsVisible)
                {
                    return face.ShiftXForVerification;
                }
            }
            return null;
        }
    }

    private void SyncGazeTracking()
    {
        if (GazeActive)
        {
            if (_gazeTimer == null)
            {
                // The timer is created lazily once, at Render priority with a 33 ms interval,
                // about 30 ticks per second.
                _gazeTimer = new DispatcherTimer(DispatcherPriority.Render) { Interval = TimeSpan.FromMilliseconds(33) };
                _gazeTimer.Tick += OnGazeTick;
            }
            if (!_gazeTimer.IsEnabled)
            {
                // The tick clock is reset on each start so the first delta does not include the
                // time tracking was stopped.
                _gazeLastTick = Environment.TickCount64;
                _gazeTimer.Start();
            }
            return;
        }
        // When tracking turns off, the gaze resets and the pose is written with force, so the eyes
        // return to rest even if the change is below the write threshold.
        _gazeTimer?.Stop();
        _gaze.Reset();
        RefreshGazePose(force: true);
    }

    private void OnGazeTick(object sender, EventArgs e)
    {
        // A tick that finds tracking no longer allowed shuts it down through the same sync path
        // instead of stepping.
        if (!GazeActive)
        {
            SyncGazeTracking();
            return;
        }
        // A failed cursor read or a missing origin skips the frame without advancing
        // _gazeLastTick, so the next delta covers the gap; the clamp below caps it.
        if (!NativeMethods.GetCursorPos(out POINT cursor))
        {
            return;
        }
        var origin = GazeOriginPixels();
        if (!origin.HasValue)
        {
            return;
        }
        var now = Environment.TickCount64;
        // The step is capped at 0.1 s: a 33 ms tick gives 0.033, while a 250 ms stall gives 0.1,
        // which keeps the model from jumping after a hitch.
        var deltaSeconds = Math.Clamp((now - _gazeLastTick) / 1000.0, 0, 0.1);
        _gazeLastTick = now;
        // The reach values are scaled by DeviceScale() so they are compared in the same pixel
        // units as the cursor offset from the eye origin.
        var scale = DeviceScale();
        var (dirX, dirY) = MochiGaze.Direction(cursor.X - origin.Value.X, cursor.Y - origin.Value.Y,
            GazeReachX * scale, GazeReachY * scale);
        _gaze.Step(deltaSeconds, dirX, dirY);
        RefreshGazePose(force: false);
    }

    /// <summary>Screen-pixel centre of the visible eyes: the pet's, or else the first visible page face.</summary>
    private Point? GazeOriginPixels()
    {
        FrameworkElement anchor;
        // The pet's eyes take precedence; page faces are used only when the pet layer or its eyes
        // are hidden.
        if (PetLayer.Visibility == Visibility.Visible && PetEyesHost.IsVisible)
        {
            anchor = PetEyesHost;
        }
        else
        {
            anchor = _pageFaces.Where(face => face.Host.IsVisible).Select(face => face.Host).FirstOrDefault();
        }
        if (anchor == null)
        {
            return null;
        }
        // PointToScreen throws InvalidOperationException when the element is not connected to a
        // presentation source; returning null makes that tick skip.
        try
        {
            return anchor.PointToScreen(new Point(anchor.ActualWidth / 2, anchor.ActualHeight / 2));
        }
        catch (InvalidOperationException)
        {
            return null;
        }
    }

    private void RefreshGazePose(bool force)
    {
        var gazeX = _gaze.X;
        var gazeY = _gaze.Y;
        // A write is skipped only when a value was applied before (not NaN) and both axes moved
        // less than GazeWriteThreshold since then; force always writes.
        if (!force && !double.IsNaN(_appliedGazeX) &&
            Math.Abs(gazeX - _appliedGazeX) < GazeWriteThreshold &&
            Math.Abs(gazeY - _appliedGazeY) < GazeWriteThreshold)
        {
            return;
        }
        _appliedGazeX = gazeX;
        _appliedGazeY = gazeY;
        if (PetLayer.Visibility == Visibility.Visible)
        {
            // The pet's horizontal offset is gazeX times 5, so a gaze of 0.4 moves the eyes 2
            // units; the vertical offset uses PetGazeShiftY instead.
            PetEyesShift.X = gazeX * 5;
            PetEyesShift.Y = gazeY * PetGazeShiftY;
        }
        // Only visible page faces are updated; hidden faces keep their last look until they become
        // visible.
        foreach (var (host, face) in _pageFaces)
        {
            if (host.IsVisible)
            {
                face.Look(gazeX, gazeY);
            }
        }
    }

    internal (double X, double Y) SimulateGazeForVerification(double x, double y)
    {
        // Snap places the gaze directly, and force bypasses the threshold, so the returned pair is
        // exactly what was written.
        _gaze.Snap(x, y);
        RefreshGazePose(force: true);
        return (_appliedGazeX, _appliedGazeY);
    }

    // MARK: Pull / tear gestures

    internal bool IsFloating => _attachment == NotchAttachment.Floating;

    internal double CurrentPull => _pull;

    /// <summary>
    /// A gesture counts as active while pressed, while the pull exceeds 0.01, while settling or
    /// tearing, or until the pull spring comes to rest.
    /// </summary>
    private bool GestureActive => _pressed || _pull > 0.01 || _settling || _tearActive || !_pullSpring.IsAtRest;

    public void SimulatePull(double pullDip)
    {
        // A floating island is first reset to attached so the pull starts from the notch.
        if (IsFloating)
        {
            ResetToAttachedInstantly();
        }
        _pressed = pullDip > 0;
        // The gesture counts as moved only past ClickSlop, mirroring how a real press decides
        // between a click and a drag.
        _gestureMoved = pullDip > DetachPhysics.ClickSlop;
        _pullSpring.SnapTo(0);
        _pull = Math.Max(0, pullDip);
        // A pull deep enough to detach hands over to Detach and skips the idle snap below.
        if (DetachPhysics.ShouldDetach(_pull))
        {
            Detach();
            return;
        }
        var target = TargetGeometryFor(IslandShape.Idle);
        _morph.SnapTo(target);
        _lastAppliedShape = IslandShape.Idle;
        UpdateLayerVisibility(IslandShape.Idle);
        // The window is grown to fit the target before geometry and placement are applied, so the
        // shape is not clipped by a smaller window.
        GrowWindowToFit(target);
        ApplyGeometry(_morph.Current);
        ApplyPlacement();
    }

    public void SimulateFloatingAt(double screenLeft, double screenTop)
    {
        _pressed = false;
        _gestureMoved = false;
        _pull = 0;
        _pullSpring.SnapTo(0);
        _settling = false;
        var target = TargetGeometryFor(IslandShape.Idle);
        _morph.SnapTo(target);
        _lastAppliedShape = IslandShape.Idle;
        UpdateLayerVisibility(IslandShape.Idle);
        GrowWindowToFit(target);
        _attachment = NotchAttachment.Floating;
        ApplyGeometry(_morph.Current);
        // UpdateLayout forces layout now so placement below works with current sizes.
        UpdateLayout();

        var startLeft = _floatingLeft;
        var startTop = _floatingTop;
        // Moves toward the target in 12 even steps with a layout pass each, as a drag would: from
        // 100 to 220, step 6 lands at 160. The final assignment sets the exact target.
        for (var step = 1; step <= 12; step++)
        {
            var t = step / 12.0;
            _floatingLeft = startLeft + (screenLeft - startLeft) * t;
            _floatingTop = startTop + (screenTop - startTop) * t;
            ApplyPlacement();
            UpdateLayout();
        }
        _floatingLeft = screenLeft;
        _floatingTop = screenTop;
        ApplyPlacement();
        UpdateLayout();
    }

    public void SimulateReturnHome() => ReturnHome();

    public void SimulateAttachedDrag(double offsetX, double pullDip)
    {
        _pressed = true;
        _gestureMoved = true;
        // Both the pending and the current offset and pull are written, so the first frame already
        // reflects the drag before the gesture loop takes over.
        _pendingOffsetX = ClampAttachedOffset(offsetX);
        _pendingPull = Math.Max(0, pullDip);
        _attachedOffsetX = _pendingOffsetX;
        _pull = _pendingPull;
        ApplyGeometry(_morph.Current);
        ApplyPlacement();
        StartGestureLoop();
    }

    private void ResetToAttachedInstantly()
    {
        // Clears every tear, pull and settle field and hides the goo shapes, so no stretch from a
        // previous detach remains on screen.
        _attachment = NotchAttachment.Attached;
        _tearActive = false;
        _tearProgress = 1;
        _tearSpring.SnapTo(1);
        _pressed = false;
        _pull = 0;
        _pullSpring.SnapTo(0);
        _settling = false;
        _settleReattach = false;
        _attachedOffsetX = 0;
        _pendingOffsetX = 0;
        _pendingPull = 0;
        _tearOriginX = double.NaN;
        GooResidue.Visibility = Visibility.Collapsed;
        GooNeck1.Visibility = Visibility.Collapsed;
        GooNeck2.Visibility = Visibility.Collapsed;
        // The target screen is resolved again and the window geometry taken from the current morph
        // before placement, so the island lands on the current monitor.
        _screen = MonitorLayout.ResolveTargetScreen();
        _windowGeometry = _morph.Current;
        ApplyGeometry(_morph.Current);
        ApplyPlacement();
    }

    public void SimulateTearAt(double progress)
    {
        _pressed = false;
        _pull = 0;
        _pullSpring.SnapTo(0);
        // A tear that starts from attached first places the island floating, horizontally centred
        // at top 90, in the idle shape.
        if (_attachment != NotchAttachment.Floating)
        {
            _floatingLeft = CenteredWindowLeft();
            _floatingTop = 90;
            _attachment = NotchAttachment.Floating;
            _morph.SnapTo(TargetGeometryFor(IslandShape.Idle));
            _lastAppliedShape = IslandShape.Idle;
            UpdateLayerVisibility(IslandShape.Idle);
            ApplyGeometry(_morph.Current);
        }
        _tearActive = true;
        // Progress is clamped to 0..1 (1.4 becomes 1) and the spring snaps to it, so there is no
        // animation toward the value.
        _tearProgress = Math.Clamp(progress, 0, 1);
        _tearSpring.SnapTo(_tearProgress);
        ApplyPlacement();
    }

    public void SimulatePullStart(double offsetX = 0)
    {
        if (IsFloating)
        {
            ResetToAttachedInstantly();
        }
        // A press on the expanded panel keeps the panel; any other shape is snapped to idle first.
        var onPanel = _lastAppliedShape == IslandShape.Expanded;
        if (!onPanel)
        {
            var target = TargetGeometryFor(IslandShape.Idle);
            _morph.SnapTo(target);
            _lastAppliedShape = IslandShape.Idle;
            UpdateLayerVisibility(IslandShape.Idle);
            GrowWindowToFit(target);
            ApplyGeometry(_morph.Current);
            ApplyPlacement();
        }
        _pressed = true;
        _gestureMoved = true;
        _dragging = true;
        _hoverOpenTimer.Stop();
        _pressOnExpandedPanel = onPanel;
        _pressOffsetX = _attachedOffsetX;
        _pendingOffsetX = _attachedOffsetX;
        _pendingPull = 0;
        // The simulated press point is the window's horizontal centre at the island surface's
        // mid-height, and the trail is seeded with that single sample.
        _pressPoint = new Point(Left + Width / 2, Top + IslandSurface.Height / 2);
        _grabOffset = new Vector(Width / 2, IslandSurface.Height / 2);
        _trail.Clear();
        _trail.Add((_frameClock.Elapsed, _pressPoint));
        StartGestureLoop();
    }

    public void SimulatePullFromHoverPanel()
    {
        // Expands the panel as a hover would: not pinned and hover collapse allowed, then sets the
        // same press state a real press on the panel records.
        ExpandPanel();
        _pinned = false;
        _suppressHoverCollapse = false;
        _isExpandedByHover = true;
        _pressed = true;
        _gestureMoved = true;
        _dragging = true;
        _pressOnExpandedPanel = true;
        _pressOffsetX = _attachedOffsetX;
        _pendingOffsetX = _attachedOffsetX;
        _pendingPull = 0;
        _pressPoint = new Point(Left + Width / 2, Top + IslandSurface.Height / 2);
        _trail.Clear();
        _trail.Add((_frameClock.Elapsed, _pressPoint));
        StartGestureLoop();
    }

    public bool SimulatePullDownFromPanel(double dip)
    {
        var point = new Point(_pressPoint.X, _pressPoint.Y + dip);
        var pulled = TryPullDownFromOpenPanel(point);
        // On success the press point and offset are re-based to the new point, so later movement
        // is measured from there.
        if (pulled)
        {
            _pressPoint = point;
            _pressOffsetX = _attachedOffsetX;
        }
        StartGestureLoop();
        return pulled;
    }

    public void SimulatePullTo(double pullDip, double offsetX = 0)
    {
        _pendingPull = Math.Max(0, pullDip);
        _pendingOffsetX = ClampAttachedOffset(offsetX);
        // The pointer position is derived from the press point: offsetX 40 with a press offset of
        // 10 puts it 30 to the right and pullDip below.
        var point = new Point(_pressPoint.X + (offsetX - _pressOffsetX), _pressPoint.Y + pullDip);
        _trail.Add((_frameClock.Elapsed, point));
        // The trail keeps at most 10 samples by dropping the oldest.
        if (_trail.Count > 10)
        {
            _trail.RemoveAt(0);
        }
        StartGestureLoop();
    }

    public void SimulateReleaseGesture(double vx, double vy)
    {
        var now = _frameClock.Elapsed;
        var center = new Point(_floatingLeft + Width / 2, _floatingTop + Height / 2);
        _trail.Clear();
        // Two samples 60 ms apart whose positions differ by v times 0.06 give a velocity of
        // exactly vx, vy: vx 1000 moves 60 units in 60 ms.
        _trail.Add((now - TimeSpan.FromMilliseconds(60), center));
        _trail.Add((now, new Point(center.X + vx * 0.06, center.Y + vy * 0.06)));
        _pressed = false;
        _gestureMoved = true;
        ReleaseGesture();
    }

    private void OnIslandPressed(MouseButtonEventArgs e)
    {
        var point = ToScreenDip(e);
        // A double-click while floating sends the island home; a double-click while attached only
        // marks the release not to toggle the panel.
        if (IsFloating && e.ClickCount >= 2)
        {
            ReturnHome();
            return;
        }
        _clickToggleSuppressed = !IsFloating && e.ClickCount >= 2;
        _pressed = true;
        _gestureMoved = false;
        _dragging = false;
        _pressPoint = point;
        // The grab offset is the pointer's position relative to the window's top-left.
        _grabOffset = new Vector(point.X - Left, point.Y - Top);
        _hoverOpenTimer.Stop();
        _pressOnExpandedPanel = _lastAppliedShape == IslandShape.Expanded;
        _pressOffsetX = _attachedOffsetX;
        _pendingOffsetX = _attachedOffsetX;
        _pendingPull = 0;
        _trail.Clear();
        _trail.Add((_frameClock.Elapsed, point));
        // Capturing the mouse keeps move and release events arriving even when the pointer leaves
        // the island during a drag.
        CaptureMouse();
        StartGestureLoop();
    }

    private void OnIslandMoved(MouseEventArgs e)
    {
        if (!_pressed)
        {
            return;
        }
        var point = ToScreenDip(e);
        var delta = point - _pressPoint;
        _trail.Add((_frameClock.Elapsed, point));
        if (_trail.Count > 10)
        {
            _trail.RemoveAt(0);
        }
        // Until the pointer leaves the click slop the press stays a click; once it does, it
        // becomes a drag and hover collapse is held off.
        if (!_gestureMoved)
        {
            if (DetachPhysics.IsClick(delta.X, delta.Y))
            {
                return;
            }
            _gestureMoved = true;
            _dragging = true;
            _suppressHoverCollapse = true;
        }
        if (IsFloating)
        {
            MoveFloating(point);
            return;
        }
        // When the press began on the open panel, only a downward pull moves it; otherwise the
        // offset stays at the press offset and the pull stays 0.
        if (_pressOnExpandedPanel)
        {
            if (TryPullDownFromOpenPanel(point))
            {
                _pressPoint = point;
                _pressOffsetX = _attachedOffsetX;
            }
            else
            {
                _pendingOffsetX = _pressOffsetX;
                _pendingPull = 0;
            }
            StartGestureLoop();
            return;
        }
        // Attached drags follow the horizontal delta, clamped, and only the downward part counts
        // as pull: delta (30, -12) gives the press offset plus 30 and a pull of 0.
        _pendingOffsetX = ClampAttachedOffset(_pressOffsetX + delta.X);
        _pendingPull = Math.Max(0, delta.Y);
        StartGestureLoop();
    }

    private void OnIslandReleased(MouseButtonEventArgs e)
    {
        if (!_pressed)
        {
            return;
        }
        _pressed = false;
        _pressOnExpandedPanel = false;
        // The suppression flag is copied, then cleared, so it affects only this release and never
        // the next press.
        var toggleSuppressed = _clickToggleSuppressed;
        _clickToggleSuppressed = false;
        ReleaseMouseCapture();
        if (_gestureMoved)
        {
            ReleaseGesture();
            return;
        }
        // A still click first gives the Mochi chat click a chance; only if that does not act, and
        // no double-click suppressed it, does the panel toggle.
        if (!TryOpenChatAiOnMochiClick(e) && !toggleSuppressed)
        {
            TogglePanelFromClick();
        }
        StopGestureIfIdle();
    }
}
