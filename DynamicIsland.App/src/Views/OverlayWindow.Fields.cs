using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using DynamicIsland.App.Platform;
using DynamicIsland.App.Services;
using DynamicIsland.Core.Animation;
using DynamicIsland.Core.Chat;
using DynamicIsland.Core.Music;
using DynamicIsland.Core.Providers;
using DynamicIsland.Core.Robot;
using DynamicIsland.Core.State;
using Forms = System.Windows.Forms;

namespace DynamicIsland.App.Views;

// The state the other OverlayWindow parts share: services, window placement, gesture and
// render-loop flags, timers and the tuning constants of the nav row, gaze and gestures.
public partial class OverlayWindow
{
    // Nav row: an idle dot slot is 10 wide, the active (16-wide) dot gets a wider slot, and a
    // slot showing its page icon is 30 wide; the row is 18 high.
    private const double NavDotSlotWidth = 10;
    private const double NavDotActiveSlotWidth = 22;
    private const double NavIconSlotWidth = 30;
    private const double NavRowHeight = 18;
    // Per-slot delay of the dots-to-icons run on its 0..1 timeline, and the largest delay.
    private const double NavStaggerStep = 0.05;
    private const double NavStaggerMax = 0.35;
    // How far a page slides in or out while the panel swaps pages.
    private const double PageSlideDistance = 28;
    // Cursor distance (DIP) at which the eyes look fully sideways or up/down.
    private const double GazeReachX = 600;
    private const double GazeReachY = 300;
    // Smallest gaze change worth rewriting the eye pose for.
    private const double GazeWriteThreshold = 0.01;
    // Vertical eye travel of the pet at full gaze.
    private const double PetGazeShiftY = 2.5;
    // A floating pill released this close to the top edge attaches again.
    private const double ReattachDistanceDip = 48;
    // Gesture physics steps at most 240 times a second.
    private const double MinGestureDeltaSeconds = 1.0 / 240;
    // The battery glyph turns to the warning colour below this level.
    private const int WeakBatteryThreshold = BatterySnapshot.CriticalPercent;
    private const string SystemBatteryName = "Baterai sistem";

    private readonly IslandStateManager _state;
    private bool _reducedMotion;
    private ProviderHost? _providers;
    private MochiView? _mochi;
    private MochiFaceView? _chatFace;
    private IslandGlow? _chatGlow;
    private MochiPalette _mochiPalette = MochiPalette.Black;
    private SystemControlsProvider? _controls;
    private TeleprompterHost? _teleprompter;
    private LyricsClient? _lyricsClient;
    private ChatProvider? _chatServer;
    private (EventHandler<ChatMessage> Message, EventHandler<bool> Connection)? _chatHandler;
    private LauncherService? _launcher;
    private EventHandler? _launcherCatalogHandler;
    private AgentRunner? _agentRunner;
    private ChatAiProvider? _chatAi;
    private ChatUploadClient? _uploadClient;
    private EventHandler? _mediaArtHandler;
    private EventHandler? _notificationHandler;
    private EventHandler? _clipboardHandler;
    private EventHandler? _batteryHandler;
    private EventHandler? _bluetoothBatteryHandler;

    // DirectComposition chrome and the window region.
    private IslandSurfaceHost? _surfaceHost;
    private bool _opaqueMode;
    private bool _dcompActive;
    private nint _contentHwnd;
    private (int, int)[]? _lastRegionPoints;
    private uint _showIslandMessage;

    // Placement on the target monitor, attached or floating.
    private Forms.Screen? _screen;
    private WindowPlacement _placement;
    private NotchAttachment _attachment = NotchAttachment.Attached;
    private double _floatingLeft;
    private double _floatingTop;
    private double _attachedOffsetX;
    private double _pendingOffsetX;
    private double _pressOffsetX;
    private double _pull;
    private double _pendingPull;
    private double _tuckOffsetPx;
    private double _lastTraceHeight = double.NaN;

    // Press, drag, tear-off and settle.
    private Point _pressPoint;
    private Vector _grabOffset;
    private bool _pressed;
    private bool _dragging;
    private bool _gestureMoved;
    private bool _pressOnExpandedPanel;
    private bool _clickToggleSuppressed;
    private bool _settling;
    private bool _settleReattach;
    private bool _tearActive;
    private bool _tearForward;
    private bool _gestureListening;
    private TimeSpan _gestureLast;

    // Render loop, placement and page swaps.
    private bool _isRendering;
    private bool _applyingPlacement;
    private bool _pageSwapInFlight;
    private bool _navRowAnimating;
    private TimeSpan _lastFrameTime;
    private FrameworkElement? _cachedPage;
    private IslandPage? _shownPage;
    private Geometry? _geometryCacheSilhouette;
    private Geometry? _geometryCacheClip;
    private NotchAttachment _geometryCacheAttachment = NotchAttachment.Attached;
    private int _navStaggerOrigin;
    private double? _navProximityOverride;

    // Hover versus pinned expansion, input and click-through.
    private bool _suppressHoverCollapse;
    private bool _isExpandedByHover;
    private bool _pinned;
    private bool _acceptsKeyboardInput;
    private bool _clickThroughApplied;
    private bool _hiddenShapeWantsClickThrough;
    private bool? _lastObstructionActive;
    private bool? _pointerInsideOverride;

    // Page state.
    private SmallView _smallView = SmallView.Pet;
    private LevelTrack _draggingLevel = LevelTrack.None;
    private LevelSnapshot? _levelVolumeSample;
    private LevelSnapshot? _levelBrightnessSample;
    private IReadOnlyList<ClipboardEntry>? _clipboardSample;
    private NotifPlatform? _notifFilter;
    private Brush? _lyricActiveBrush;
    private Brush? _lyricIdleBrush;
    private Version? _pendingVersion;
    private int _widgetTileCount;
    private long _gazeLastTick;
    private bool _lowBattery;
    private bool _chatBusy;
    private bool _teleprompterPlaying;
    private bool _teleEditing;
    private bool _settingsLoading;
    private bool _seekDragging;
    private bool _lyricsSynced;
    private bool _launcherCatalogRequested;

    private readonly DispatcherTimer _clockTimer;
    private readonly DispatcherTimer _expiryTimer;
    private readonly DispatcherTimer _hoverOpenTimer;
    private readonly DispatcherTimer _hoverCloseTimer;
    private readonly DispatcherTimer _hoverWatchdog;
    private readonly DispatcherTimer _navProximityTimer;
    private DispatcherTimer? _gazeTimer;
    private DispatcherTimer? _batteryTimer;
    private DispatcherTimer? _battBlinkTimer;
    private DispatcherTimer? _teleTimer;
    private DispatcherTimer? _widgetsTimer;
}
