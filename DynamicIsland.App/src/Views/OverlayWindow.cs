/*
 * Drives the overlay island window: it wires timers and state events, sets up the native window
 * and shows the expanded pages, small views and alerts. The constructor creates the timers and
 * subscribes to state changes. Source initialization styles the window, hooks the message
 * procedure, places it and starts the composition surface. Loading starts the clocks and snaps to
 * the idle geometry. Every state change from the manager runs through OnStateChanged, which resets
 * expanded-only state, shows alerts, picks the small view and retargets the shape. ShowAlert can
 * promote the resting pill to Compact on its own, so both paths share _lastAppliedShape and
 * _smallView.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using DynamicIsland.App.Interop;
using DynamicIsland.App.Platform;
using DynamicIsland.App.Services;
using DynamicIsland.Core.Animation;
using DynamicIsland.Core.ChatAi;
using DynamicIsland.Core.Events;
using DynamicIsland.Core.Navigation;
using DynamicIsland.Core.Providers;
using DynamicIsland.Core.Robot;
using DynamicIsland.Core.Settings;
using DynamicIsland.Core.Widgets;
using DynamicIsland.Core.State;
using DynamicIsland.Core.Shelf;

namespace DynamicIsland.App.Views;

public partial class OverlayWindow : Window
{
    private void TeleFont_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // TeleText can still be null when the slider raises ValueChanged while the XAML is
        // loading, before later named elements are assigned.
        if (TeleText != null) TeleText.FontSize = e.NewValue;
    }
    private void TeleStart_Click(object sender, RoutedEventArgs e)
    {
        // The Start button toggles, so pressing it while the script scrolls pauses instead.
        if (_teleprompterPlaying) { TeleStop(); return; }
        // With no script, the page shows a hint for 1.6 seconds, and UpdateTeleprompterPage then
        // restores the normal page text.
        if (string.IsNullOrWhiteSpace(_teleScript))
        {
            TeleText.Text = "Tulis dulu naskahnya lewat tombol Teks, baru tekan Mulai.";
            TeleText.Foreground = Brush(255, 255, 255, 255);
            // One-shot timer: it stops itself on its first tick, so the restore runs once.
            var restore = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1.6) };
            restore.Tick += (_, _) => { restore.Stop(); UpdateTeleprompterPage(); };
            restore.Start();
            return;
        }
        _teleprompterPlaying = true;
        TeleStartLabel.Text = "Jeda";
        // Stopping the old timer first keeps two timers from scrolling the same view at once; each
        // start builds a fresh timer.
        _teleTimer?.Stop();
        _teleTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(40) };
        _teleTimer.Tick += (_, _) =>
        {
            // If the text fits without scrolling, the tick does nothing.
            if (TeleScroll.ScrollableHeight <= 0) return;
            // The step is 0.55 DIP per speed unit every 40 ms; at speed 2 that is 1.1 DIP per
            // tick, about 27.5 DIP per second.
            var next = TeleScroll.VerticalOffset + 0.55 * TeleSpeed.Value;
            // Reaching the end wraps to the top: with ScrollableHeight 300 and offset 299.5, the
            // next value 300.6 is past the end, so the offset becomes 0 and the script loops.
            TeleScroll.ScrollToVerticalOffset(next >= TeleScroll.ScrollableHeight ? 0 : next);
        };
        _teleTimer.Start();
    }
    private void TeleStop()
    {
        _teleprompterPlaying = false;
        _teleTimer?.Stop();
        // The label reads as a resume when the view has scrolled and as a fresh start at the top;
        // a stop right after a wrap therefore shows the start label.
        TeleStartLabel.Text = TeleScroll.VerticalOffset > 0
            ? "Lanjut" : "Mulai";
    }
    public void AttachTeleprompter(TeleprompterHost host)
    {
        _teleprompter = host;
        // The script is copied now, and the handler below keeps the copy current on later host
        // changes.
        _teleScript = host.Script;
        // The editor window saves into the host, so the island page follows the host's script
        // however the page is reached.
        host.Changed += (_, _) => _teleScript = host.Script;
    }
    public event EventHandler RequestTeleprompterEditor;
    public event EventHandler RequestTeleprompterSettings;
    public event EventHandler RequestTeleprompterReading;
    public void ShowTeleprompterPanel()
    {
        ShowPage(IslandPage.Teleprompter);
    }
    /// <summary>Jalur verifikasi: tampilkan teleprompter dengan naskah asli dari host.</summary>
    public void ShowTeleprompterPanelForVerification()
    {
        // Shows the panel with whatever script is already held, which is the host's when
        // AttachTeleprompter has run.
        ShowTeleprompterPanel();
    }
    /// <summary>Verifikasi: koordinat layar tombol "Teks" di halaman teleprompter.</summary>
    public bool TryGetEditButtonScreenPoint(out int x, out int y)
    {
        x = 0; y = 0;
        // The button is found by its literal content string, so renaming that content makes this
        // lookup fail and the method return false.
        var editButton = FindDescendants<Button>(TeleprompterPage).FirstOrDefault(b => b.Content as string == "Teks");
        // A missing or hidden button leaves both coordinates at zero.
        if (editButton == null || !editButton.IsVisible) return false;
        // PointToScreen maps the button's centre from DIPs to screen pixels, and the result is
        // rounded to whole pixels.
        var center = editButton.PointToScreen(new Point(editButton.ActualWidth / 2, editButton.ActualHeight / 2));
        x = (int)Math.Round(center.X); y = (int)Math.Round(center.Y);
        // A button with zero width or height reports false even though the coordinates were
        // written.
        return editButton.ActualWidth > 0 && editButton.ActualHeight > 0;
    }
    /// <summary>Verifikasi: tampilkan halaman teleprompter dengan naskah contoh.</summary>
    public void ShowSampleTeleprompterPanel()
    {
        // The sample text replaces the current script until the host raises Changed again.
        _teleScript = string.Join(Environment.NewLine,
            "Teleprompter was designed to make video recording smoother,",
            "easier, and more natural. The app helps users read scripts",
            "comfortably while recording videos directly on screen.");
        // Stopping first halts any running scroll timer and resets the Start label before the page
        // is rebuilt.
        TeleStop();
        UpdateTeleprompterPage();
        ShowPage(IslandPage.Teleprompter);
    }

    /// <summary>
    /// Freezing makes the brush immutable, so WPF skips change tracking and the brush can be shared
    /// across threads.
    /// </summary>
    internal static SolidColorBrush Brush(byte a, byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromArgb(a, r, g, b));
        brush.Freeze();
        return brush;
    }

    internal static SolidColorBrush Opaque(byte r, byte g, byte b) => Brush(255, r, g, b);

    private void UpdateWidgetsPage()
    {
        // Battery is polled right away so the tiles show a current reading.
        ReadBattery(pollNow: true);
        // A value of -1 tells WidgetBoard.Build that a reading is unavailable; volume and
        // brightness use the same rule below.
        var level = _batterySnapshot.IsAvailable ? _batterySnapshot.Percent : -1;
        var tiles = WidgetBoard.Build(DateTimeOffset.Now, level, _batterySnapshot.IsCharging,
            _batterySnapshot.SecondsRemaining,
            _providers?.Volume.IsAvailable == true ? _providers.Volume.Percent : -1,
            _providers?.Volume.IsMuted == true,
            _providers?.Brightness.IsAvailable == true ? _providers.Brightness.Percent : -1);
        _widgetTileCount = tiles.Count;
        // Each tile is copied into a WidgetRow for binding; DescribeWidgets relies on the items
        // being of that type.
        WidgetsList.ItemsSource = tiles.Select(t => new WidgetRow { Label = t.Label, Value = t.Value, Detail = t.Detail }).ToList();
        WidgetsHint.Text = $"{tiles.Count} petak";
    }

    private void StartWidgetsClock()
    {
        // The timer is created once and reused across openings of the page.
        _widgetsTimer ??= new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
        // If the timer is already running, no second Tick handler is added.
        if (_widgetsTimer.IsEnabled) return;
        _widgetsTimer.Tick += (_, _) =>
        {
            // The timer stops itself once the widgets page is no longer visible, so refreshes
            // happen only while the page shows; reopening the page starts it again.
            if (WidgetsPage.Visibility != Visibility.Visible) { _widgetsTimer.Stop(); return; }
            UpdateWidgetsPage();
        };
        _widgetsTimer.Start();
    }

    public void ShowWidgetsPanel()
    {
        ShowPage(IslandPage.Widgets);
        // This path does not rebuild the tiles itself, while the sample path below refreshes them
        // before showing the page.
        StartWidgetsClock();
    }

    /// <summary>Ringkasan isi tampilan widget.</summary>
    public string DescribeWidgets()
    {
        var items = WidgetsList.ItemsSource;
        // A null ItemsSource means the page has never been built.
        if (items is null) return "widgets=(kosong)";
        return "widgets=" + string.Join(",", items.Cast<WidgetRow>().Select(r => r.Label + ":" + r.Value));
    }

    public void ShowSampleWidgetsPanel()
    {
        UpdateWidgetsPage();
        ShowPage(IslandPage.Widgets);
        StartWidgetsClock();
    }

    private static void SetSizeIfChanged(FrameworkElement element, double width, double height)
    {
        // A NaN size (Auto) always counts as changed. The 0.01 tolerance ignores rounding jitter,
        // so a target of 120.004 against a current 120 writes nothing and starts no layout pass.
        bool widthChanged = double.IsNaN(element.Width) || Math.Abs(element.Width - width) > 0.01;
        bool heightChanged = double.IsNaN(element.Height) || Math.Abs(element.Height - height) > 0.01;
        if (!widthChanged && !heightChanged) return;
        if (widthChanged) element.Width = width;
        if (heightChanged) element.Height = height;
    }

    /// <summary>WS_EX_NOACTIVATE diterapkan saat panel tidak menerima input keyboard.</summary>
    public bool AcceptsKeyboardInput
    {
        get => _acceptsKeyboardInput;
        set
        {
            // An unchanged value returns early, so no repeated native style calls are made.
            if (_acceptsKeyboardInput == value) return;
            _acceptsKeyboardInput = value;
            var hwnd = new WindowInteropHelper(this).Handle;
            // Before the native handle exists it is zero, and only the field changes here.
            if (hwnd != IntPtr.Zero) WindowStyler.SetNoActivate(hwnd, !value);
            // Turning input off also drops any keyboard focus the window holds.
            if (!value) ReleaseKeyboardFocus();
        }
    }

    private readonly List<ChatTurnData> _turns = new();
    private string _conversationId = Guid.NewGuid().ToString("D");
    private readonly List<ChatAttachment> _pendingAttachments = new();
    private Color _agentStateColor = Color.FromRgb(51, 224, 122);
    private int _liveTurnIndex = -1;
    private string _compactCoverKey = string.Empty;
    private string _compactLyricKey = string.Empty;
    /// <summary>
    /// int.MinValue lies outside any valid lyric index, so it never matches a real line.
    /// </summary>
    private int _compactLyricIndex = int.MinValue;
    private BatterySnapshot _batterySnapshot = BatterySnapshot.Unknown;
    private int _batteryIntervalSeconds = 60;
    private readonly MochiGaze _gaze = new();
    private readonly List<(FrameworkElement Host, MochiPortraitView Face)> _pageFaces = new();
    /// <summary>
    /// NaN compares unequal to every value, including itself, so any equality check against these
    /// fails until a real gaze is stored.
    /// </summary>
    private double _appliedGazeX = double.NaN;
    private double _appliedGazeY = double.NaN;
    private bool _gazeTrackingEnabled = true;
    private readonly List<(TimeSpan At, Point Point)> _trail = new();
    private readonly SpringValue _settleX = new(0);
    private readonly SpringValue _settleY = new(0);
    private readonly SpringValue _pullSpring = new(0);
    private double _tearOriginX = double.NaN;
    private double _tearProgress = 1;
    private readonly SpringValue _tearSpring = new(0);
    private bool _allowLevelDrag = true;
    private bool _levelRetryQueued;
    private readonly List<ListBoxItem> _lyricItems = new();
    private int _activeLyric = -1;
    private string _lyricKey = string.Empty;
    private readonly ExpandedDeck _deck = new();
    private readonly WheelScrollGate _wheelGate = new();
    private TimeSpan _lastWheelAt = TimeSpan.MinValue;
    private int _pageDotCount = -1;
    private string _pageAnnouncement = string.Empty;
    /// <summary>
    /// Only the exact value "1" turns navigation tracing on; any other value or an unset variable
    /// leaves it off.
    /// </summary>
    private bool _navTrace = Environment.GetEnvironmentVariable("DYNAMICISLAND_TRACE_NAV") == "1";
    private readonly List<NavSlot> _navSlots = new();
    private readonly SpringValue _navRowSpring = new(0);
    private readonly NavRowState _navRow = new();
    private TimeSpan _navTickAt = TimeSpan.MinValue;
    /// <summary>
    /// Positive infinity is larger than any real cursor distance.
    /// </summary>
    private double _navCursorOffsetDip = double.PositiveInfinity;
    /// <summary>
    /// Ordinal comparison matches keys case-sensitively, character by character.
    /// </summary>
    private readonly HashSet<string> _readNotifications = new(StringComparer.Ordinal);

    public bool MessageAlertEnabled { get; set; } = true;
    public bool NotificationSoundEnabled { get; set; } = true;
    public IslandPage HomePage { get; set; } = IslandPage.ChatAi;

    private IslandSettings _settings = IslandSettings.Default;
    private readonly ShelfBoard _shelf = new();
    private string _teleScript = string.Empty;
    private readonly IslandMorph _morph = new();
    /// <summary>
    /// The clock starts with the window and is never reset here.
    /// </summary>
    private readonly Stopwatch _frameClock = Stopwatch.StartNew();
    private bool _springAnimation = true;
    private bool _rimLight = true;
    private bool _blinkEyes = true;
    private IslandSizeChoice _islandSize = IslandSizeChoice.Medium;
    private Color _accent = Color.FromRgb(88, 166, 255);
    private IslandDensity _density = IslandDensity.Comfortable;
    private IslandGeometry _windowGeometry = IslandGeometry.Idle;
    private bool _robotEnabled = true;
    private bool _levelBarEnabled = true;
    private double _geometryCacheWidth = double.NaN;
    private double _geometryCacheHeight = double.NaN;
    private double _geometryCacheRadius = double.NaN;
    private double _geometryCacheFlare = double.NaN;
    private IslandShape _lastAppliedShape = IslandShape.Idle;
    private string _lastAccentHex = string.Empty;
    private string? _pillAccentHex;
    private bool _hoverEnabled = true;
    private IslandObstructionMode _obstructionMode = IslandObstructionMode.ClickThrough;
    private int _obstructionZoneDip = 34;
    private readonly List<(double Height, double DeltaSeconds)> _frameTrace = new();

    public OverlayWindow(IslandStateManager state, bool reducedMotion = false)
    {
        _state = state;
        _reducedMotion = reducedMotion;
        InitializeComponent();
        // The composited surface is tried only when the renderer mode asks for it; if creation
        // fails, the transparent WPF path stays.
        if (RendererMode.UseDirectComposition)
        {
            _surfaceHost = IslandSurfaceHost.TryCreate();
            if (_surfaceHost != null)
            {
                // AllowsTransparency can only change before the window is shown, so opaque mode
                // must be chosen in the constructor.
                _opaqueMode = true;
                AllowsTransparency = false;
                Background = Brushes.Black;
            }
        }
        _mochi = null;
        _clockTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _clockTimer.Tick += (_, _) => UpdateClock();
        _expiryTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
        // Each tick advances the state by a fixed 100 ms, whatever time actually passed between
        // dispatcher ticks.
        _expiryTimer.Tick += (_, _) => _state.Tick(TimeSpan.FromMilliseconds(100));
        // Hover opening waits 120 ms and closing waits 300 ms, so a brief pass over the island
        // neither opens nor closes it.
        _hoverOpenTimer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Normal) { Interval = TimeSpan.FromMilliseconds(120) };
        _hoverOpenTimer.Tick += OnHoverOpenElapsed;
        _hoverCloseTimer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Normal) { Interval = TimeSpan.FromMilliseconds(300) };
        _hoverCloseTimer.Tick += OnHoverCloseElapsed;
        _hoverWatchdog = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Normal) { Interval = TimeSpan.FromMilliseconds(90) };
        _hoverWatchdog.Tick += OnHoverWatchdogTick;
        _navProximityTimer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Normal) { Interval = TimeSpan.FromMilliseconds(60) };
        _navProximityTimer.Tick += OnNavProximityTick;
        _state.Changed += OnStateChanged;
        SourceInitialized += OnSourceInitialized;
        Loaded += OnLoaded;
        Closed += OnClosed;
        // The composited surface follows every window move.
        LocationChanged += (_, _) => _surfaceHost?.SyncBounds();
        SizeChanged += (_, _) =>
        {
            // While ApplyPlacement is resizing the window, SizeChanged must not start another
            // reposition on top of it.
            if (!_applyingPlacement) RepositionIfNeeded();
        };
    }

    public void Reposition()
    {
        // The target screen is resolved again first, so a monitor change picks up the new screen.
        _screen = MonitorLayout.ResolveTargetScreen();
        ApplyPlacement();
    }

    public void ExpandPanel()
    {
        // An explicit expand pins the panel and stops hover from collapsing it; CollapsePanel
        // below clears both flags.
        _suppressHoverCollapse = true;
        _pinned = true;
        _isExpandedByHover = false;
        _state.Expand();
    }

    public void CollapsePanel()
    {
        _suppressHoverCollapse = false;
        _pinned = false;
        _isExpandedByHover = false;
        _state.Collapse();
    }

    public void SetSystemHidden(bool hidden)
    {
        if (hidden)
        {
            _isExpandedByHover = false;
            // Hiding also clears the hover-expanded flag, so showing again does not start from a
            // hover-expanded state.
            _state.Hide();
            return;
        }
        _state.Show();
    }

    private void TryStartSurfaceHost()
    {
        if (_surfaceHost == null) return;
        // The fallback handler is subscribed before Attach runs.
        _surfaceHost.BecameUnavailable += OnSurfaceHostUnavailable;
        if (_surfaceHost.Attach(_contentHwnd))
        {
            _dcompActive = true;
            // Once attached, the native surface draws the chrome, so the WPF fill and stroke are
            // collapsed to avoid drawing it twice.
            IslandFill.Visibility = Visibility.Collapsed;
            IslandStroke.Visibility = Visibility.Collapsed;
            _surfaceHost.SyncBounds();
            // An immediate frame at the current morph geometry keeps the new surface from showing
            // empty until the next render tick.
            SyncChromeFrame(_morph.Current, _morph.Current.Width, _morph.Current.Height);
        }
    }

    private void OnSurfaceHostUnavailable()
    {
        _dcompActive = false;
        // Without the native surface, the WPF fill and stroke take over drawing the island again.
        IslandFill.Visibility = Visibility.Visible;
        IslandStroke.Visibility = Visibility.Visible;
    }

    private void SyncChromeFrame(IslandGeometry geometry, double width, double height)
    {
        // The window region is updated whether or not the native surface is active; that method
        // returns early outside opaque mode.
        UpdateContentRegion(width, height, geometry.CornerRadius, geometry.Flare);
        if (!_dcompActive || _surfaceHost == null) return;
        _surfaceHost.SyncBounds();
        _surfaceHost.RenderFrame(width, height, geometry.CornerRadius, geometry.Flare, _attachment,
            IslandSurface.Margin.Left, IslandSurface.Margin.Top, DeviceScale(), geometry.SurfaceOpacity);
    }

    private void UpdateContentRegion(double width, double height, double radius, double flare)
    {
        // A region is needed only in opaque mode, where the black window would otherwise show
        // outside the island shape, and only once a handle exists.
        if (!_opaqueMode || _contentHwnd == IntPtr.Zero) return;
        var inset = IslandShapePoints.CreateInset(width, height, radius, flare, _attachment, 1.5);
        var scale = DeviceScale();
        var left = IslandSurface.Margin.Left + inset.OffsetX;
        var top = IslandSurface.Margin.Top + inset.OffsetY;
        var points = new (int, int)[inset.Points.Count];
        for (int i = 0; i < points.Length; i++)
        {
            // DIP coordinates become device pixels: with a scale of 1.5, a left of 10 plus a point
            // X of 20 gives 30 DIP, which becomes 45 pixels.
            points[i] = ((int)Math.Round((left + inset.Points[i].X) * scale),
                         (int)Math.Round((top + inset.Points[i].Y) * scale));
        }
        // An unchanged outline skips the native region call.
        if (_lastRegionPoints != null && _lastRegionPoints.SequenceEqual(points)) return;
        _lastRegionPoints = points;
        IslandWindowRegion.Apply(_contentHwnd, points);
    }

    private void OnSourceInitialized(object sender, EventArgs e)
    {
        var hwnd = new WindowInteropHelper(this).Handle;
        // The handle first exists at SourceInitialized, so styles, the message hook and the region
        // handle are all set up here.
        _contentHwnd = hwnd;
        WindowStyler.ApplyOverlayStyles(hwnd);
        HwndSource.FromHwnd(hwnd).AddHook(WndProc);
        // RegisterWindowMessage returns 0 on failure, and WndProc then ignores this message.
        _showIslandMessage = NativeMethods.RegisterWindowMessage(SingleInstance.ShowIslandMessage);
        _screen = MonitorLayout.ResolveTargetScreen();
        ApplyPlacement();
        // The surface host starts only after placement so it attaches to an already sized and
        // positioned window.
        TryStartSurfaceHost();
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        RenderOptions.SetBitmapScalingMode(this, BitmapScalingMode.HighQuality);
        _clockTimer.Start();
        _expiryTimer.Start();
        UpdateClock();
        // Snapping rather than animating gives the first frame the idle shape at once.
        _morph.SnapTo(TargetGeometryFor(IslandShape.Idle));
        ApplyGeometry(_morph.Current);
        ShowSmallView(SmallView.Pet);
        ApplyExpressionFor(null, IslandShape.Idle);
        ApplySettingsVisuals();
        InstallPageMochi();
        InstallChatFace();
        SyncGazeTracking();
        // The render loop starts only after geometry, views and faces are in place.
        StartRenderLoop();
        _hoverWatchdog.Start();
    }

    private void OnClosed(object sender, EventArgs e)
    {
        // Closing undoes the setup: the native surface, the state subscription, the render hook
        // and every timer are released or stopped.
        _surfaceHost?.Dispose();
        _state.Changed -= OnStateChanged;
        CompositionTarget.Rendering -= OnRenderTick;
        _clockTimer.Stop();
        _expiryTimer.Stop();
        _hoverOpenTimer.Stop();
        _hoverCloseTimer.Stop();
        _hoverWatchdog.Stop();
        _navProximityTimer.Stop();
        _gazeTimer?.Stop();
        _teleTimer?.Stop();
        StopBattBlink();
        _chatFace?.SetRunning(false);
        _mochi?.SetBreathing(false);
        _chatFace?.Dispose();
        _lyricsClient?.Dispose();
        _lyricsClient = null;
    }

    public event EventHandler ActivationRequested;

    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        const int WM_MOUSEACTIVATE = 0x0021;
        const int WM_DISPLAYCHANGE = 0x007E;
        const int WM_DPICHANGED = 0x02E0;
        const int MA_NOACTIVATE = 3;

        // The registered message is raised as ActivationRequested and marked handled, so default
        // processing does not run.
        if (_showIslandMessage != 0 && msg == (int)_showIslandMessage)
        {
            handled = true;
            ActivationRequested?.Invoke(this, EventArgs.Empty);
            return IntPtr.Zero;
        }
        switch (msg)
        {
            case WM_DISPLAYCHANGE:
                // A display change can move or resize the target monitor, so the island is placed
                // again.
                Log.Info($"WM_DISPLAYCHANGE bits={wParam} size={lParam}");
                Reposition();
                break;
            case WM_MOUSEACTIVATE:
                // When keyboard input is accepted, activation follows the default behaviour.
                if (AcceptsKeyboardInput) break;
                handled = true;
                // MA_NOACTIVATE keeps a click from activating the window while the click itself is
                // still delivered.
                return new IntPtr(MA_NOACTIVATE);
            case WM_DPICHANGED:
                Reposition();
                break;
        }
        return IntPtr.Zero;
    }

    private void OnStateChanged(object sender, IslandStateChangedEventArgs e)
    {
        // State changes can arrive off the UI thread, so the handler re-queues itself onto the
        // dispatcher before touching any element.
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(new Action(() => OnStateChanged(sender, e)));
            return;
        }
        var shape = e.Shape;
        if (shape != IslandShape.Expanded)
        {
            // The previous shape is read before _lastAppliedShape is overwritten further down.
            bool wasExpanded = _lastAppliedShape == IslandShape.Expanded;
            AcceptsKeyboardInput = false;
            if (wasExpanded)
            {
                SaveConversation();
                HideHistoryOverlay();
            }
            CancelPageTransitions();
            _deck.Reset();
            _wheelGate.Reset();
            _lastWheelAt = TimeSpan.MinValue;
            // Stopping, not just clearing the flag, halts the hidden scroll timer too.
            TeleStop();
            _chatFace?.SetRunning(false);
            _isExpandedByHover = false;
            _pinned = false;
            _suppressHoverCollapse = false;
            // The hold flag is set only when leaving Expanded while the pointer is still over the
            // island.
            if (wasExpanded && IsPointerInsideIsland()) _holdCollapsedUntilPointerLeaves = true;
        }
        // Only an Expanded shape rebuilds the expanded content, using the event now current.
        if (shape == IslandShape.Expanded) RefreshExpandedContent(e.Current);
        if (shape == IslandShape.Compact && e.Current != null)
        {
            // A Compact shape that ends a hide shows its event; only alerts raised while hidden
            // are dropped.
            if (_lastAppliedShape == IslandShape.Hidden) _lastAppliedShape = IslandShape.Idle;
            ShowAlertFor(e.Current);
        }
        if (shape == IslandShape.Idle)
        {
            // Leaving the alert for the resting pill returns to media when real media exists and
            // to the pet otherwise. Any other small view is kept.
            ShowSmallView(_smallView == SmallView.Alert
                ? (HasRealMedia ? SmallView.Media : SmallView.Pet)
                : _smallView);
            // Alert text is cleared once the island is resting, so a later alert view never shows
            // stale text.
            if (!string.IsNullOrEmpty(AlertTitle.Text))
            {
                // Both lines are cleared together so the title and subtitle never come from
                // different alerts.
                AlertTitle.Text = string.Empty;
                AlertSub.Text = string.Empty;
            }
        }
        ApplyAccent(e.Current);
        ApplyExpressionFor(e.Current, e.Shape);
        // Provider polling pauses while the island is hidden and resumes in any other shape.
        _providers?.SetPollingEnabled(shape != IslandShape.Hidden);
        _lastAppliedShape = shape;
        if (shape == IslandShape.Expanded)
        {
            // Once expanded, a pending hover-open is cancelled and any press state is cleared.
            _hoverOpenTimer.Stop();
            _pressed = false;
        }
        else
        {
            // Outside Expanded, no hover-close is pending.
            _hoverCloseTimer.Stop();
        }
        // The watchdog runs in every visible shape when hover is enabled and stops while the
        // island is hidden.
        if (shape != IslandShape.Hidden && HoverEnabled && !_hoverWatchdog.IsEnabled) _hoverWatchdog.Start();
        else if (shape == IslandShape.Hidden) _hoverWatchdog.Stop();
        UpdateLayerVisibility(shape);
        UpdatePageDots();
        SetTargetForShape(shape);
        StartRenderLoop();
        RepositionIfNeeded();
        // Clearing the cached obstruction flag makes UpdateObstructionState treat the state as
        // unknown and apply it fresh.
        _lastObstructionActive = null;
        UpdateObstructionState();
    }

    private void ShowAlertFor(IslandEvent evt)
    {
        // Social-message alerts are dropped while message alerts are turned off; other kinds
        // always go through.
        if (evt.Kind == IslandEventKind.SocialMessage && !MessageAlertEnabled) return;
        var title = string.IsNullOrWhiteSpace(evt.Title) ? evt.Kind.ToString() : evt.Title;
        var detail = evt.Detail ?? string.Empty;
        var accent = evt.Accent;
        // Only a 7-character accent such as "#12AB34" is parsed; any other length, or null, falls
        // back to the default dot colour.
        var color = accent != null && accent.Length == 7
            ? IslandTheme.ParseAccent(accent)
            : Color.FromRgb(51, 224, 122);
        // State-driven alerts never auto-hide here; the state manager's expiry ends them.
        ShowAlert(title, detail, color, false);
    }

    internal void ShowAlert(string title, string detail, Color? dotColor = null, bool autoHide = true)
    {
        // No alert is shown while the system hides the island or the last applied shape is Hidden.
        if (_state.IsHiddenBySystem || _lastAppliedShape == IslandShape.Hidden) return;
        AlertTitle.Text = title;
        AlertSub.Text = detail;
        // A null colour leaves the dot's current fill unchanged.
        if (dotColor is Color color) AlertDot.Fill = new SolidColorBrush(color);
        ShowSmallView(SmallView.Alert);
        // Only the resting pill is promoted to the alert peek. An Expanded panel keeps its shape,
        // and only the small view underneath switches to the alert.
        if (_lastAppliedShape == IslandShape.Idle)
        {
            _lastAppliedShape = IslandShape.Compact;
            UpdateLayerVisibility(IslandShape.Compact);
            SetTargetForShape(IslandShape.Compact);
            StartRenderLoop();
        }
        if (!autoHide) return;
        // Auto-hiding alerts revert after 2.4 seconds through a one-shot timer.
        var back = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(2.4) };
        back.Tick += (_, _) =>
        {
            back.Stop();
            // The dot always goes back to its default colour, even if the shape has moved on.
            AlertDot.Fill = new SolidColorBrush(Color.FromRgb(51, 224, 122));
            // The pill reverts only if it is still the promoted Compact peek; an expansion in the
            // meantime is left alone.
            if (_lastAppliedShape == IslandShape.Compact)
            {
                ShowSmallView(HasRealMedia ? SmallView.Media : SmallView.Pet);
                _lastAppliedShape = IslandShape.Idle;
                UpdateLayerVisibility(IslandShape.Idle);
                SetTargetForShape(IslandShape.Idle);
                StartRenderLoop();
            }
        };
        back.Start();
    }

    private void ShowSmallView(SmallView view)
    {
        _smallView = view;
        // Exactly one of the four layers is visible at a time.
        ClockLayer.Visibility = view == SmallView.Clock ? Visibility.Visible : Visibility.Collapsed;
        PetLayer.Visibility = view == SmallView.Pet ? Visibility.Visible : Visibility.Collapsed;
        AlertLayer.Visibility = view == SmallView.Alert ? Visibility.Visible : Visibility.Collapsed;
        MediaLayer.Visibility = view == SmallView.Media ? Visibility.Visible : Visibility.Collapsed;
        UpdatePetIndicators();
        // The clock text is refreshed at once so the clock view never shows a stale time until the
        // next tick.
        if (view == SmallView.Clock) UpdateClock();
    }

    private void UpdatePetIndicators()
    {
        // The low-battery indicator belongs to the pet view only; other views hide it and stop its
        // blinking.
        if (_smallView != SmallView.Pet)
        {
            PetBatt.Visibility = Visibility.Collapsed;
            StopBattBlink();
            return;
        }
        PetBatt.Visibility = _lowBattery ? Visibility.Visible : Visibility.Collapsed;
        if (_lowBattery)
        {
            StartBattBlink();
            return;
        }
        StopBattBlink();
    }
}
