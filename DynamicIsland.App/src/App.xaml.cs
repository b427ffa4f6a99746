/*
 * Boots the overlay application and connects its services. OnStartup takes a single-instance lock
 * unless a probe flag is present, loads settings, builds the event bus and state manager, shows
 * the overlay, and hooks tray, fullscreen and overlay events to handlers. It then checks each
 * diagnostic flag in turn; the first match starts a check or capture runner and returns, and a
 * normal run ends by starting providers asynchronously. Runtime settings changes from the tray,
 * overlay and settings window go through ApplySettings, which normalizes, saves only on change and
 * pushes values to every surface through ApplyToSurfaces. Chat, chat AI, agent, teleprompter and
 * timer objects are created on demand, and OnExit disposes whichever exist.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using DynamicIsland.App.Platform;
using DynamicIsland.App.Services;
using DynamicIsland.App.Views;
using DynamicIsland.Core.Events;
using DynamicIsland.Core.Providers;
using DynamicIsland.Core.Robot;
using DynamicIsland.Core.Settings;
using DynamicIsland.Core.State;

namespace DynamicIsland.App;

public partial class App : Application
{
    /// <summary>
    /// These non-nullable fields start as null! and are assigned during startup. _providers is set
    /// only once StartProvidersAsync runs, and many diagnostic modes never call it, which is why
    /// later code reads it with ?. despite its type.
    /// </summary>
    private EventBus _bus = null!;
    private IslandStateManager _state = null!;
    private OverlayWindow _overlay = null!;
    private FullscreenWatcher _fullscreen = null!;
    private TaskbarStyler _taskbar = null!;
    private TrayService _tray = null!;
    private HotkeyService _hotkeys = null!;
    private ProviderHost _providers = null!;
    /// <summary>
    /// Optional services stay null until some start path creates them; OnExit disposes only the
    /// ones that were created.
    /// </summary>
    private ChatProvider? _chat;
    private ChatAiProvider? _chatAi;
    private AgentRunner? _agentRunner;
    private TeleprompterHost? _teleprompter;
    private TeleprompterWindow? _teleprompterWindow;
    private TeleprompterReaderWindow? _teleprompterReader;
    private LauncherService? _launcher;
    private SystemControlsProvider? _controls;
    private TimerHost? _timer;
    private SettingsWindow? _settingsWindow;
    /// <summary>
    /// Holds defaults until AppSettings.Load replaces it in OnStartup. Changes never mutate it;
    /// they reassign it through With, so current values are read from _settings.Values at the
    /// moment of use.
    /// </summary>
    private AppSettings _settings = new();
    /// <summary>
    /// Set by the tray and hotkey toggle. Whether the overlay is hidden depends on this flag and on
    /// the fullscreen watcher together, so every SetSystemHidden call combines both.
    /// </summary>
    private bool _userHidden;
    /// <summary>
    /// The chat server URL, token and enabled flag last applied through a synced ApplyToSurfaces
    /// call; RestartChat runs only when one of them differs. They start empty and false, so the
    /// first synced apply that carries a configured chat server restarts chat once.
    /// </summary>
    private string _chatServerUrl = string.Empty;
    private string _chatToken = string.Empty;
    private bool _chatEnabled;
    /// <summary>
    /// Gateway URL, key and model read from environment variables; only ConfigureAgentCheckGateway
    /// fills them, and ConfigureChatAi uses each one only when the matching saved field is empty.
    /// </summary>
    private string _envGatewayUrl = string.Empty;
    private string _envGatewayKey = string.Empty;
    private string _envGatewayModel = string.Empty;
    /// <summary>
    /// Manifest from the last check that found a newer version. It is cleared when a check finds
    /// none and is read by InstallPendingUpdateAsync and by a freshly opened settings window.
    /// </summary>
    private Core.Update.UpdateManifest? _pendingUpdate;
    /// <summary>
    /// Blocks a second install from starting while a download or installer launch is still in
    /// progress.
    /// </summary>
    private bool _installingUpdate;
    
    /// <summary>
    /// Step order matters: logging and the crash guard come first so later failures are recorded,
    /// settings load before the overlay exists so its motion and palette values are known, and
    /// providers start last because they attach to the overlay.
    /// </summary>
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        Log.Initialize();
        CrashGuard.Install(this);
        Log.Info("Startup. args=" + string.Join(' ', e.Args));

        // Instance uji boleh berjalan paralel, supaya tes tidak
        // bentrok dengan BRADAVAN yang sedang dipakai.
        bool isProbe = e.Args.Any(a =>
            a.Equals("--batterycheck", StringComparison.OrdinalIgnoreCase) ||
            a.Equals("--controlscheck", StringComparison.OrdinalIgnoreCase) ||
            a.Equals("--launchcheck", StringComparison.OrdinalIgnoreCase) ||
            a.Equals("--shapepng", StringComparison.OrdinalIgnoreCase) ||
            a.Equals("--mediacheck", StringComparison.OrdinalIgnoreCase) ||
            a.Equals("--autostart", StringComparison.OrdinalIgnoreCase));
        // The probe modes listed above skip the single-instance lock so they can run beside a live
        // copy; a normal launch that loses the lock hands focus to the running instance and exits
        // before any window or provider is created.
        if (!isProbe && !SingleInstance.TryAcquire())
        {
            SingleInstance.ActivateExisting();
            // Shutdown only requests the exit; the return is what stops OnStartup from building
            // windows, providers or a second tray icon.
            Shutdown();
            return;
        }

        // Settings dibaca lebih dulu agar mode kinerja tersedia sebelum
        // komponen visual dibuat.
        _settings = AppSettings.Load();
        // Reduced motion is on when either command-line flag is given or the saved setting asks
        // for it; a flag can switch it on but never off, and keeps it on for the whole run.
        bool reducedMotionFlag = e.Args.Any(a =>
            a.Equals("--reduced-motion", StringComparison.OrdinalIgnoreCase) ||
            a.Equals("--no-animation", StringComparison.OrdinalIgnoreCase));
        bool reducedMotion = reducedMotionFlag || _settings.Values.ReducedMotion;

        _bus = new EventBus();
        // The state manager exists before the bus subscription below, which forwards every event
        // to it.
        _state = new IslandStateManager(32);

        // Logging runs at once on the publishing thread, while state handling is queued on the
        // dispatcher at Input priority, so IslandStateManager is only touched from the UI thread.
        _bus.Subscribe(evt =>
        {
            Log.Info($"[EVENT] {evt.Kind} from {evt.Source}: {evt.Title} | {evt.Detail}");
            // Subscriber dipanggil di thread pemanggil Publish; dorong ke UI thread.
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input,
                new Action(() => _state?.Handle(evt)));
        });

        // The overlay receives the combined reduced-motion value; ReducedMotionForced tells it
        // whether a command-line flag, rather than the saved setting, is responsible.
        _overlay = new OverlayWindow(_state, reducedMotion) { ReducedMotionForced = reducedMotionFlag };
        // The overlay is shown before any runner, provider or service is created, because all of
        // them take it or call into it.
        MainWindow = _overlay;
        _overlay.Show();

        _overlay.StartBlinkLoop();
        // Runs once per start, before any chat history is written in this session.
        SweepOrphanAttachments();
        // Settings edited on the overlay take the same ApplySettings path as tray and
        // settings-window changes, so saving and surface updates behave alike.
        _overlay.SettingsChanged += (_, values) => ApplySettings(values);
        // The returned task is discarded; InstallPendingUpdateAsync reports its own progress and
        // failures.
        _overlay.InstallUpdateRequested += (_, _) => _ = InstallPendingUpdateAsync();
        _overlay.FullSettingsRequested += (_, _) => OpenSettingsWindow();
        // An explicit activation clears the user's hide, but the overlay stays hidden while the
        // fullscreen watcher reports fullscreen; the watcher's later change event will show it.
        _overlay.ActivationRequested += (_, _) =>
        {
            _userHidden = false;
            if (_fullscreen?.IsFullscreen != true)
            {
                _overlay.SetSystemHidden(false);
            }
        };

        // The watcher gets a handle factory instead of a handle, so it reads the overlay's current
        // window handle each time and gets IntPtr.Zero if there is no overlay.
        _fullscreen = new FullscreenWatcher(() =>
            _overlay is null
                ? IntPtr.Zero
                : new System.Windows.Interop.WindowInteropHelper(_overlay).Handle);
        _fullscreen.FullscreenChanged += (_, isFullscreen) =>
        {
            Log.Info($"Fullscreen changed: {isFullscreen} deciding={_fullscreen?.LastDecision}");
            // Leaving fullscreen does not show the overlay if the user hid it; the two reasons are
            // combined with OR.
            _overlay?.SetSystemHidden(isFullscreen || _userHidden);
        };
        _fullscreen.Start();

        _launcher = new LauncherService();
        // The launcher is attached now but only scanned when a panel, check or agent asks for its
        // catalog.
        _overlay.AttachLauncher(_launcher);

        // Each tray action either opens an overlay page or calls ApplySettings with a copy of the
        // current values in which one field changed, so ApplySettings sees exactly that
        // difference.
        _tray = new TrayService();
        _tray.ExpandRequested += (_, _) => _overlay?.ExpandPanel();
        _tray.ToggleRequested += (_, _) => ToggleIsland();
        _tray.LevelPanelRequested += (_, _) => _overlay?.ShowLevelPanel();
        _tray.TeleprompterRequested += (_, _) => _overlay?.ShowTeleprompterPanel();
        _tray.ControlsRequested += (_, _) => _overlay?.ShowControlsPanel();
        _tray.WidgetsRequested += (_, _) => _overlay?.ShowWidgetsPanel();
        _tray.ShelfRequested += (_, _) => _overlay?.ShowShelfPanel();
        _tray.DevicesRequested += (_, _) => _overlay?.ShowDevicesPanel();
        _tray.NotificationsRequested += (_, _) => _overlay?.ShowNotificationsPanel();
        _tray.SettingsPanelRequested += (_, _) => _overlay?.ShowSettingsPanel();
        _tray.MediaRequested += (_, _) =>
        {
            _overlay?.ShowMusicPanel();
            Log.Info("[TRAY] halaman musik dibuka");
        };
        // Tray-initiated checks are manual, so they report the result even when no update exists.
        _tray.UpdateCheckRequested += (_, _) => _ = CheckForUpdatesAsync(manual: true);
        _tray.LauncherRequested += (_, _) =>
        {
            _overlay?.ShowLauncherPanel();
            _overlay?.EnsureLauncherCatalog();
        };
        // The tray sends the new checked state; an unchanged value is dropped by ApplySettings'
        // equality check but still resyncs the tray.
        _tray.RobotToggled += enabled => ApplySettings(_settings.Values with { MochiEnabled = enabled });
        _tray.PaletteSelected += isCream => ApplySettings(_settings.Values with
        {
            MochiPalette = isCream ? MochiPaletteChoice.Cream : MochiPaletteChoice.Black
        });
        _tray.VolumeOverlayToggled += enabled => ApplySettings(_settings.Values with
        {
            ShowLevelOverlay = enabled
        });
        _tray.LevelDragToggled += enabled => ApplySettings(_settings.Values with
        {
            AllowLevelDrag = enabled
        });
        _tray.TaskbarStyleSelected += mode => ApplySettings(_settings.Values with
        {
            TaskbarStyle = mode
        });
        // The tray passes whole minutes; TimeSpan.FromMinutes turns 5 into a five-minute
        // countdown.
        _tray.TimerStartRequested += minutes => StartTimer(TimeSpan.FromMinutes(minutes));
        _tray.TimerCancelRequested += CancelTimer;
        _tray.SettingsRequested += (_, _) => OpenSettingsWindow();
        // Pemeriksaan pembaruan otomatis periodik (sekali sehari).
        Dispatcher.BeginInvoke(new Action(() => _ = CheckForUpdatesIfDueAsync()),
            System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        // The registry write is tried first. If it is refused, the saved settings stay as they
        // were and SyncTray puts the tray check back to the real registry state; only on success
        // is the flag stored, and the later autostart sync in ApplyToSurfaces then finds the
        // registry already matching and writes nothing.
        _tray.AutoStartToggleRequested += enabled =>
        {
            bool ok = AutoStart.SetEnabled(enabled);
            if (!ok)
            {
                SyncTray();
                _tray.ShowInfo("Auto-start ditolak", "Sistem menolak perubahan registry.");
                return;
            }
            ApplySettings(_settings.Values with { AutoStart = enabled });
        };
        // Shutdown leads to OnExit, which releases the instance lock and disposes services.
        _tray.ExitRequested += (_, _) => Shutdown();

        // Identity and default server URL are saved before ApplySavedSettings so the first apply,
        // and ConfigureChatAi inside it, already sees them.
        EnsureInstallIdentity();
        ApplyDefaultServerUrl();
        ApplySavedSettings();
        // Hotkeys are installed after settings so their actions run against configured surfaces.
        TryInstallHotkeys();

        // From here each diagnostic flag is checked in order; the first match starts its mode and
        // returns, so later flags and the normal StartProvidersAsync call are skipped. When
        // several flags are given, the earlier check in this list decides the mode.
        if (e.Args.Any(a => a.Equals("--selftest", StringComparison.OrdinalIgnoreCase)))
        {
            // Hiding the tray icon keeps a check run from leaving a second icon beside a live
            // copy.
            _tray.Visible = false;
            var selfTest = new SelfTestRunner(_overlay, _state, _bus, Shutdown);
            selfTest.Start();
            return;
        }

        if (e.Args.Any(a => a.Equals("--shots", StringComparison.OrdinalIgnoreCase)))
        {
            var shots = new ScreenshotRunner(_overlay, _state, _bus, Shutdown);
            shots.Start();
            return;
        }

        if (e.Args.Any(a => a.Equals("--expressions", StringComparison.OrdinalIgnoreCase)))
        {
            var expressions = new ExpressionRunner(_overlay, _bus, Shutdown);
            expressions.Start();
            return;
        }

        if (e.Args.Any(a => a.Equals("--mediacheck", StringComparison.OrdinalIgnoreCase)))
        {
            _tray.Visible = false;
            // Unlike most checks, the overlay window itself is hidden here, not just the tray
            // icon.
            _overlay.Hide(); // jangan biarkan overlay menghalangi pemilihan sesi
            var media = new MediaCheckRunner(Shutdown);
            _ = media.StartAsync();
            return;
        }

        if (e.Args.Any(a => a.Equals("--smallcheck", StringComparison.OrdinalIgnoreCase)))
        {
            _tray.Visible = false;
            var small = new SmallStateCheckRunner(_overlay, Shutdown);
            small.Start();
            return;
        }

        if (e.Args.Any(a => a.Equals("--behaviorcheck", StringComparison.OrdinalIgnoreCase)))
        {
            _tray.Visible = false;
            var behavior = new BehaviorCheckRunner(_overlay, Shutdown);
            behavior.Start();
            return;
        }

        // Two spellings select the same transition trace.
        if (e.Args.Any(a => a.Equals("--tracetrace", StringComparison.OrdinalIgnoreCase)) ||
            e.Args.Any(a => a.Equals("--transitiontrace", StringComparison.OrdinalIgnoreCase)))
        {
            _tray.Visible = false;
            var trace = new TransitionTraceRunner(_overlay, Shutdown);
            trace.Start();
            return;
        }

        if (e.Args.Any(a => a.Equals("--pageshot", StringComparison.OrdinalIgnoreCase)))
        {
            _tray.Visible = false;
            // This mode needs live provider data, so providers start first and the render runner
            // is created only after they finish.
            _ = StartProvidersThenRenderAsync();
            return;
        }

        if (e.Args.Any(a => a.Equals("--navrowshot", StringComparison.OrdinalIgnoreCase)))
        {
            _tray.Visible = false;
            var navRow = new NavRowShotRunner(_overlay, Shutdown, "screenshots/navrow");
            navRow.Start();
            return;
        }

        if (e.Args.Any(a => a.Equals("--layoutaudit", StringComparison.OrdinalIgnoreCase)))
        {
            _tray.Visible = false;
            _ = StartProvidersThenAuditLayoutAsync();
            return;
        }

        if (e.Args.Any(a => a.Equals("--designcheck", StringComparison.OrdinalIgnoreCase)))
        {
            _tray.Visible = false;
            var design = new DesignCheckRunner(_overlay, Shutdown);
            design.Start();
            return;
        }

        // Opens just the settings window: no providers start and nothing calls Shutdown, so the
        // process lives until it is exited some other way.
        if (e.Args.Any(a => a.Equals("--settings", StringComparison.OrdinalIgnoreCase)))
        {
            _tray.Visible = false;
            OpenSettingsWindow();
            return;
        }

        if (e.Args.Any(a => a.Equals("--consentcheck", StringComparison.OrdinalIgnoreCase)))
        {
            _tray.Visible = false;
            _overlay.Hide();
            var consent = new AgentConsentCheckRunner(Shutdown);
            consent.Start();
            return;
        }

        if (e.Args.Any(a => a.Equals("--settingspopupcheck", StringComparison.OrdinalIgnoreCase)))
        {
            _tray.Visible = false;
            _overlay.HoverEnabled = false;
            // The runner gets delegates instead of the window, because the settings window is
            // created only when OpenSettingsWindow runs; the IsLoaded test tells it when the
            // window is really up.
            var settingsPopup = new SettingsPopupCheckRunner(
                _overlay,
                OpenSettingsWindow,
                () => _settingsWindow is { IsLoaded: true },
                () => _settingsWindow,
                enabled => ApplySettings(_settings.Values with { MochiEnabled = enabled }),
                Shutdown);
            settingsPopup.Start();
            return;
        }

        if (e.Args.Any(a => a.Equals("--taskbarcheck", StringComparison.OrdinalIgnoreCase)))
        {
            _tray.Visible = false;
            _overlay.Hide();
            var taskbar = new TaskbarCheckRunner(Shutdown);
            taskbar.Start();
            return;
        }

        // Any argument equal to off, in any case, turns autostart off; otherwise it is turned on.
        // For example, --autostart off gives on=false, while --autostart alone gives on=true. The
        // result goes to both the log and the console before exit.
        if (e.Args.Any(a => a.Equals("--autostart", StringComparison.OrdinalIgnoreCase)))
        {
            bool on = !e.Args.Any(a => a.Equals("off", StringComparison.OrdinalIgnoreCase));
            bool ok = AutoStart.SetEnabled(on);
            Log.Info($"[AUTOSTART] set={on} ok={ok} {AutoStart.Describe()} " +
                     $"exe={AutoStart.ExecutablePath()}");
            Console.WriteLine($"[AUTOSTART] set={on} ok={ok} {AutoStart.Describe()}");
            Shutdown();
            return;
        }

        if (e.Args.Any(a => a.Equals("--shapepng", StringComparison.OrdinalIgnoreCase)))
        {
            // These image modes render synchronously and exit right after, without waiting on the
            // dispatcher.
            ShapeRunner.Run("screenshots/shape-render.png");
            Shutdown();
            return;
        }

        if (e.Args.Any(a => a.Equals("--morphpng", StringComparison.OrdinalIgnoreCase)))
        {
            MorphRunner.Run("screenshots/morph-strip.png");
            Shutdown();
            return;
        }

        if (e.Args.Any(a => a.Equals("--mediapanel", StringComparison.OrdinalIgnoreCase)))
        {
            _tray.Visible = false;
            // Hover and gaze are switched off in this and the following visual modes so pointer
            // movement cannot change the page being inspected.
            _overlay.HoverEnabled = false; // hover tak boleh membatalkan lihat-halaman
            _overlay.GazeTrackingEnabled = false;
            _ = RunMediaPanelCheckAsync();
            return;
        }

        if (e.Args.Any(a => a.Equals("--mediashot", StringComparison.OrdinalIgnoreCase)))
        {
            _tray.Visible = false;
            _overlay.HoverEnabled = false;
            _overlay.GazeTrackingEnabled = false;
            _ = StartMediaShotAsync();
            return;
        }

        if (e.Args.Any(a => a.Equals("--levelshot", StringComparison.OrdinalIgnoreCase)))
        {
            _tray.Visible = false;
            _overlay.HoverEnabled = false;
            _overlay.GazeTrackingEnabled = false;
            _ = StartLevelShotAsync();
            return;
        }

        if (e.Args.Any(a => a.Equals("--chatshot", StringComparison.OrdinalIgnoreCase)))
        {
            _tray.Visible = false;
            _overlay.HoverEnabled = false;
            _overlay.GazeTrackingEnabled = false;
            _ = StartChatShotAsync();
            return;
        }

        if (e.Args.Any(a => a.Equals("--navlive", StringComparison.OrdinalIgnoreCase)))
        {
            _tray.Visible = false;
            _overlay.HoverEnabled = false;
            _overlay.GazeTrackingEnabled = false;
            // Shows sample pages and limits navigation to three; there is no timer or Shutdown, so
            // the window stays for manual scrolling.
            _overlay.ShowSamplePages(IslandPage.Music);
            _overlay.SetPagesForVerification(new[]
            {
                IslandPage.Music,
                IslandPage.ChatAi,
                IslandPage.Clipboard,
            });
            _overlay.CaptureFocusForVerification();
            Log.Info("[NAVLIVE] siap: roda mouse atau panah atas/bawah");
            return;
        }

        if (e.Args.Any(a => a.Equals("--obstructioncheck", StringComparison.OrdinalIgnoreCase)))
        {
            _tray.Visible = false;
            var obstruction = new ObstructionCheckRunner(_overlay, Shutdown);
            obstruction.Start();
            return;
        }

        if (e.Args.Any(a => a.Equals("--tpcheck", StringComparison.OrdinalIgnoreCase)))
        {
            _tray.Visible = false;
            _overlay.HoverEnabled = false; // hover tak boleh menjatuhkan expand
            _overlay.GazeTrackingEnabled = false;
            _ = RunTeleprompterCheckAsync();
            return;
        }

        if (e.Args.Any(a => a.Equals("--ailive", StringComparison.OrdinalIgnoreCase)))
        {
            _tray.Visible = false;
            _overlay.HoverEnabled = false; // hover tak boleh menjatuhkan expand
            _overlay.GazeTrackingEnabled = false;
            _overlay.ShowChatAiPanel();
            // EnsureChatAi is enough here; chat AI was already configured by ApplySavedSettings
            // through ConfigureChatAi.
            var ai = EnsureChatAi();
            _ = RunAiLiveShotAsync(ai);
            return;
        }

        if (e.Args.Any(a => a.Equals("--aishot", StringComparison.OrdinalIgnoreCase)))
        {
            _tray.Visible = false;
            _overlay.HoverEnabled = false; // hover tak boleh menjatuhkan expand
            _overlay.GazeTrackingEnabled = false;
            _overlay.ShowSampleChatAiPanel();
            Log.Info("[AISHOT] kartu chat AI terbuka");
            // The timer checks once per second and shuts down on the first tick at or after 45
            // seconds, so the real run is 45 to 46 seconds.
            var timer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(1),
            };
            var watch = System.Diagnostics.Stopwatch.StartNew();
            timer.Tick += (_, _) =>
            {
                if (watch.Elapsed < TimeSpan.FromSeconds(45)) return;
                timer.Stop();
                Shutdown();
            };
            timer.Start();
            return;
        }

        if (e.Args.Any(a => a.Equals("--aicheck", StringComparison.OrdinalIgnoreCase)))
        {
            _tray.Visible = false;
            _overlay.HoverEnabled = false; // hover tak boleh menjatuhkan expand
            _overlay.GazeTrackingEnabled = false;
            var ai = EnsureChatAi();
            // StartAgent is called directly, without StartProvidersAsync, so the agent runs with
            // no provider host.
            StartAgent();
            var check = new ChatAiCheckRunner(_overlay, ai, _bus, Shutdown);
            check.Start();
            return;
        }

        if (e.Args.Any(a => a.Equals("--agentcheck", StringComparison.OrdinalIgnoreCase)))
        {
            _tray.Visible = false;
            _overlay.HoverEnabled = false; // hover tak boleh menjatuhkan expand
            _overlay.GazeTrackingEnabled = false;
            _overlay.ShowChatAiPanel();
            // Gateway values from the environment are loaded before providers start, so the
            // StartAgent call inside StartProvidersAsync builds its runner on an already
            // configured chat AI.
            ConfigureAgentCheckGateway();
            _ = StartProvidersAsync();
            // The environment variable overrides the built-in request; when it is unset, a fixed
            // question is sent.
            string request =
                Environment.GetEnvironmentVariable("BRADAVAN_AGENT_REQUEST") ??
                "Berapa volume sistem sekarang? Jawab singkat.";

            // Runner dibuat SESUDAH gateway terpasang, supaya memakai
            // instance Chat AI yang sudah dikonfigurasi.
            var agentRunner = EnsureAgentRunner();
            // A one-shot one-second wait: the first tick stops the timer before creating the
            // runner, so only one runner is ever started.
            var agentWait = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(1),
            };
            agentWait.Tick += (_, _) =>
            {
                agentWait.Stop();
                var agent = new AgentCheckRunner(agentRunner, _overlay, Shutdown, request);
                agent.Start();
            };
            agentWait.Start();
            return;
        }

        if (e.Args.Any(a => a.Equals("--shutdown-after", StringComparison.OrdinalIgnoreCase)))
        {
            // Providers start inside ShutdownAfterAsync; this mode keeps the tray and overlay
            // visible.
            _ = ShutdownAfterAsync();
            return;
        }

        if (e.Args.Any(a => a.Equals("--widgetslive", StringComparison.OrdinalIgnoreCase)))
        {
            _tray.Visible = false;
            _overlay.HoverEnabled = false;
            _overlay.GazeTrackingEnabled = false;
            _ = StartWidgetsLiveAsync();
            return;
        }

        if (e.Args.Any(a => a.Equals("--controlslive", StringComparison.OrdinalIgnoreCase)))
        {
            _tray.Visible = false;
            _overlay.HoverEnabled = false;
            _overlay.GazeTrackingEnabled = false;
            _ = StartControlsLiveAsync();
            return;
        }

        if (e.Args.Any(a => a.Equals("--updatecheck", StringComparison.OrdinalIgnoreCase)))
        {
            _tray.Visible = false;
            _overlay.Hide();
            // The full argument array is passed so the method can find the URL given alongside the
            // flag.
            _ = RunUpdateCheckAsync(e.Args);
            return;
        }

        if (e.Args.Any(a => a.Equals("--controlscheck", StringComparison.OrdinalIgnoreCase)))
        {
            _tray.Visible = false;
            _overlay.Hide();
            _ = StartProvidersThenRunControlsCheckAsync();
            return;
        }

        if (e.Args.Any(a => a.Equals("--batterycheck", StringComparison.OrdinalIgnoreCase)))
        {
            _tray.Visible = false;
            _overlay.Hide();
            // Runs synchronously and exits; providers are never started.
            RunBatteryCheck();
            return;
        }

        if (e.Args.Any(a => a.Equals("--launchcheck", StringComparison.OrdinalIgnoreCase)))
        {
            _tray.Visible = false;
            _overlay.HoverEnabled = false; // hover tak boleh membatalkan lihat-halaman
            _overlay.GazeTrackingEnabled = false;
            // The launcher check scans on its own, so providers are not started.
            RunLauncherCheck();
            return;
        }

        if (e.Args.Any(a => a.Equals("--navcheck", StringComparison.OrdinalIgnoreCase)))
        {
            _tray.Visible = false;
            var navigation = new NavigationCheckRunner(_overlay, _bus, Shutdown);
            navigation.Start();
            return;
        }

        // --motioncheck berjalan walau overlay fullscreen memang ditutup.
        if (e.Args.Any(a => a.Equals("--motioncheck", StringComparison.OrdinalIgnoreCase)))
        {
            // The watcher is disabled before the runner starts so a fullscreen window cannot hide
            // the overlay during the check.
            _fullscreen?.SetEnabled(false);
            _tray.Visible = false;
            var motion = new MotionCheckRunner(_overlay, _bus, Shutdown);
            motion.Start();
            return;
        }

        if (e.Args.Any(a => a.Equals("--inputcheck", StringComparison.OrdinalIgnoreCase)))
        {
            _tray.Visible = false;
            // The teleprompter host is created early because the runner opens its editor through
            // OpenTeleprompterEditor.
            EnsureTeleprompter();
            _launcher?.Refresh();
            var input = new InputCheckRunner(
                _overlay,
                OpenTeleprompterEditor,
                Shutdown);
            input.Start();
            return;
        }

        // Normal launch: provider startup runs without blocking OnStartup, and its failures are
        // logged inside StartProvidersAsync.
        _ = StartProvidersAsync();
        Log.Info("Startup complete");
    }

    /// <summary>
    /// Prints one line with three results, for example panel-tampil=PASS halaman-media=PASS plus a
    /// media entry, then exits. The 900 ms delay gives the panel time to show before its visibility
    /// and current page are read.
    /// </summary>
    private async Task RunMediaPanelCheckAsync()
    {
        await StartProvidersAsync();
        var results = new System.Collections.Generic.List<string>();

        // Halaman musik harus muncul dan punya judul (sesi aktif, mis. Spotify).
        _overlay?.ShowMusicPanel();
        await Task.Delay(900);
        bool showing = _overlay?.MediaPanelVisible ?? false;
        IslandPage? page = _overlay?.CurrentPage;
        results.Add(showing ? "panel-tampil=PASS" : "panel-tampil=FAIL");
        results.Add(page == IslandPage.Music
            ? "halaman-media=PASS" : $"halaman-media=FAIL({page})");

        // An empty title is reported separately from a failure, since it only means no player
        // session was found.
        string title = _providers?.Media.Title ?? "";
        results.Add(string.IsNullOrEmpty(title)
            ? "sesi-media=KOSONG(tidak ada pemutar aktif)"
            : "sesi-media=PASS(" + title + ")");

        string summary = string.Join(" ", results);
        Log.Info("[MEDIAPANEL] " + summary);
        Console.WriteLine("[MEDIAPANEL] " + summary);
        Console.WriteLine("[MEDIAPANEL] selesai");
        Shutdown();
    }

    /// <summary>
    /// Expands the panel and refreshes it from providers every 700 ms; after 60 seconds the timer
    /// stops and the media title and whether artwork exists are logged.
    /// </summary>
    private async Task StartMediaShotAsync()
    {
        await StartProvidersAsync();
        _overlay?.ExpandPanel();
        var timer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(700),
        };
        var watch = System.Diagnostics.Stopwatch.StartNew();
        timer.Tick += (_, _) =>
        {
            _overlay?.RefreshFromProviders();
            if (watch.Elapsed < TimeSpan.FromSeconds(60)) return;
            timer.Stop();
            Log.Info("[MEDIASHOT] judul=" + (_providers?.Media.Title ?? "(kosong)") +
                     " art=" + (_providers?.MediaArt is null ? "tidak ada" : "ada"));
            // Tetap hidup agar screenshot akhir bisa diambil.
        };
        timer.Start();
    }

    /// <summary>
    /// Refreshes the level panel every 500 ms and exits at the first tick at or after 30 seconds.
    /// When there is no provider host, each value is logged as a question mark.
    /// </summary>
    private async Task StartLevelShotAsync()
    {
        await StartProvidersAsync();
        _overlay?.ShowLevelPanel();
        _overlay?.PrimeLevelPanel();
        var timer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(500),
        };
        var watch = System.Diagnostics.Stopwatch.StartNew();
        timer.Tick += (_, _) =>
        {
            _overlay?.RefreshLevelPanelIfVisible();
            if (watch.Elapsed < TimeSpan.FromSeconds(30)) return;
            timer.Stop();
            Log.Info("[LEVELSHOT] volume=" + (_providers?.Volume.Percent.ToString() ?? "?") +
                     "% mute=" + (_providers?.Volume.IsMuted.ToString() ?? "?") +
                     " brightness=" + (_providers?.Brightness.Percent.ToString() ?? "?") +
                     "% available=" + (_providers?.Brightness.IsAvailable.ToString() ?? "?"));
            Shutdown();
        };
        timer.Start();
    }

    /// <summary>
    /// The 45-second timer starts only after SendAsync returns, so a slow answer makes the whole
    /// run longer.
    /// </summary>
    private async Task RunAiLiveShotAsync(ChatAiProvider provider)
    {
        // Beri sesi masuk sempat selesai, lalu ajukan satu pertanyaan nyata.
        await Task.Delay(800);
        // The environment variable overrides the default question.
        string question = Environment.GetEnvironmentVariable("BRADAVAN_AILIVE_QUESTION")
                          ?? "Jelaskan Dynamic Island dalam dua kalimat.";
        Log.Info("[AILIVE] bertanya: " + question);
        bool ok = await provider.SendAsync(question);
        Log.Info($"[AILIVE] selesai ok={ok} state={provider.State} " +
                 $"pesan={provider.Messages.Count}");
        var timer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(1),
        };
        var watch = System.Diagnostics.Stopwatch.StartNew();
        timer.Tick += (_, _) =>
        {
            if (watch.Elapsed < TimeSpan.FromSeconds(45)) return;
            timer.Stop();
            Shutdown();
        };
        timer.Start();
    }

    /// <summary>
    /// The panel opens only after the first chat message appears; until then ticks do nothing. The
    /// stopwatch starts with the method, so if the first message arrives at 40 seconds, the panel
    /// is shown for only about 5 seconds.
    /// </summary>
    private async Task StartChatShotAsync()
    {
        await StartProvidersAsync();
        var timer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(600),
        };
        var watch = System.Diagnostics.Stopwatch.StartNew();
        bool opened = false;
        timer.Tick += (_, _) =>
        {
            if (!opened && _chat?.Latest is not null)
            {
                opened = true;
                _overlay?.ShowChatAiPanel();
            }
            if (!opened) return;
            _overlay?.RefreshFromProviders();
            if (watch.Elapsed < TimeSpan.FromSeconds(45)) return;
            timer.Stop();
            Log.Info("[CHATSHOT] pesan=" + (_chat?.Entries.Count.ToString() ?? "0") +
                     " tersambung=" + (_chat?.IsConnected.ToString() ?? "?") +
                     " terbaru=" + (_chat?.Latest?.Author ?? "(kosong)"));
            Shutdown();
        };
        timer.Start();
    }

    /// <summary>
    /// Starts providers, publishes one synthetic volume event a second later, then calls Shutdown
    /// five seconds after that.
    /// </summary>
    private async Task ShutdownAfterAsync()
    {
        await StartProvidersAsync();
        await Task.Delay(1000);
        _bus?.Publish(new IslandEvent
        {
            Kind = IslandEventKind.VolumeChanged,
            Source = EventSource.System,
            Priority = EventPriority.Passive,
            Title = "Volume 50%",
            Detail = "uji shutdown",
        });
        await Task.Delay(5000);
        Log.Info("[SHUTDOWN-TEST] memanggil Shutdown()");
        Shutdown();
    }

    /// <summary>
    /// Opens the widgets page and logs its description after 600 ms; the process keeps running.
    /// </summary>
    private async Task StartWidgetsLiveAsync()
    {
        await StartProvidersAsync();
        _overlay?.ShowWidgetsPanel();
        await Task.Delay(600);
        Log.Info("[WIDGETSLIVE] " + _overlay?.DescribeWidgets());
    }

    private async Task StartControlsLiveAsync()
    {
        await StartProvidersAsync();
        _overlay?.ShowControlsPanel();
        Log.Info("[CONTROLSLIVE] siap: " + _overlay?.DescribeControls());
        // Tidak shutdown: pengguna memeriksa tampilan dan kontrol langsung.
    }

    /// <summary>
    /// Takes the first argument that begins with http, in any case, as the manifest address; a
    /// missing or non-absolute value logs an error and exits.
    /// </summary>
    private async Task RunUpdateCheckAsync(string[] args)
    {
        // URL kanal pengujian dari argumen (<url> sesudah --updatecheck).
        string? url = args.FirstOrDefault(a => a.StartsWith("http", StringComparison.OrdinalIgnoreCase));
        if (url is null || !Uri.TryCreate(url, UriKind.Absolute, out var manifestUri))
        {
            Log.Error("[UPDATECHECK] URL tidak diberikan");
            Shutdown();
            return;
        }
        using var checker = new UpdateChecker();
        // ConfigureAwait(true) resumes on the dispatcher thread, so the log line and Shutdown run
        // on the UI thread.
        var manifest = await checker.CheckAsync(manifestUri).ConfigureAwait(true);
        Log.Info($"[UPDATECHECK] current={UpdateChecker.CurrentVersion} " +
                 $"hasil={(manifest is null ? "tidak ada pembaruan" : $"versi {manifest.Version} di {manifest.InstallerUrl}")}");
        Shutdown();
    }

    /// <summary>
    /// The half-second wait after providers start lets the overlay take in their data before the
    /// audit runner inspects the layout.
    /// </summary>
    private async Task StartProvidersThenAuditLayoutAsync()
    {
        await StartProvidersAsync();
        await Task.Delay(500);
        var audit = new LayoutAuditRunner(_overlay, Shutdown);
        audit.Start();
    }

    private async Task StartProvidersThenRenderAsync()
    {
        await StartProvidersAsync();
        await Task.Delay(500);
        var render = new PageRenderRunner(_overlay, Shutdown, "screenshots/pages");
        render.Start();
    }

    private async Task StartProvidersThenRunControlsCheckAsync()
    {
        await StartProvidersAsync();
        RunControlsCheck();
    }

    /// <summary>
    /// _controls is still null if StartProvidersAsync failed before creating it, and that case
    /// exits with an error.
    /// </summary>
    private void RunControlsCheck()
    {
        if (_controls is null)
        {
            Log.Error("[CONTROLSCHECK] provider tidak siap");
            Shutdown();
            return;
        }
        Log.Info($"[CONTROLSCHECK] tersedia={_controls.Available.Count}");
        foreach (var toggle in _controls.Available)
        {
            Log.Info($"[CONTROLSCHECK] {toggle.Kind} \"{toggle.Label}\" on={_controls.IsOn(toggle.Kind)}");
        }
        Log.Info("[CONTROLSCHECK] deskripsi=" + _overlay?.DescribeControls());
        // Uji toggle dilakukan manual karena mengubah status sistem pengguna.
        Shutdown();
    }

    /// <summary>
    /// Reads the snapshot right after Start, logs it to both the log and the console, then disposes
    /// the provider and exits.
    /// </summary>
    private void RunBatteryCheck()
    {
        // --batterycheck: provider baterai + overlay.
        var provider = new BatteryProvider(_overlay);
        provider.Start();
        var snapshot = provider.Current;
        Log.Info($"[BATTERY] tersedia={snapshot.IsAvailable} persen={snapshot.Percent} " +
                 $"mengisi={snapshot.IsCharging} sisa={snapshot.SecondsRemaining} " +
                 $"lemah={snapshot.IsLow} kritis={snapshot.IsCritical} " +
                 $"notifikasi={provider.IsEventDriven} teks=\"{snapshot.RemainingText}\"");
        Console.WriteLine($"[BATTERY] tersedia={snapshot.IsAvailable} persen={snapshot.Percent} " +
                          $"mengisi={snapshot.IsCharging} sisa={snapshot.SecondsRemaining} " +
                          $"notifikasi={provider.IsEventDriven}");
        provider.Dispose();
        Shutdown();
    }

    /// <summary>
    /// Polls every 400 ms until scanning ends, giving up after 25 ticks, about 10 seconds, then
    /// logs the catalog size, up to 25 entries and the hit count and top result of five sample
    /// queries.
    /// </summary>
    private void RunLauncherCheck()
    {
        // --launchcheck: katalog + pencarian + launcher.
        if (_launcher is null || _overlay is null)
        {
            Log.Error("[LAUNCHCHECK] service tidak siap");
            Shutdown();
            return;
        }
        var timer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(400),
        };
        int ticks = 0;
        timer.Tick += (_, _) =>
        {
            ticks++;
            // When the cap is hit, the checks run on a catalog that may still be incomplete.
            if (_launcher.IsScanning && ticks < 25) return; // tunggu pemindaian
            timer.Stop();
            Log.Info($"[LAUNCHCHECK] katalog={_launcher.Catalog.Count}");
            foreach (var entry in _launcher.Catalog.Entries.Take(25))
            {
                Log.Info($"[LAUNCHCHECK] ada: {entry.CleanName} <- {entry.Source}");
            }
            foreach (var query in new[] { "code", "notepad", "calc", "term", "zzz" })
            {
                var results = Core.Launcher.LauncherSearch.Search(
                    _launcher.Catalog.Entries, query, limit: 20);
                string top = results.Count == 0 ? "(tidak ada)" : results[0].Entry.CleanName;
                Log.Info($"[LAUNCHCHECK] \"{query}\" -> {results.Count} hasil, teratas: {top}");
            }
            // Satu uji luncurkan nyata (notepad) hanya bila --launch diberikan.
            if (Environment.GetCommandLineArgs()
                .Any(a => a.Equals("--launch", StringComparison.OrdinalIgnoreCase)))
            {
                var results = Core.Launcher.LauncherSearch.Search(
                    _launcher.Catalog.Entries, "notepad", limit: 20);
                if (results.Count > 0)
                {
                    bool ok = _launcher.Launch(results[0].Entry);
                    Log.Info($"[LAUNCHCHECK] launch {results[0].Entry.CleanName} -> {ok}");
                }
            }
            Shutdown();
        };
        // Refresh is called after the Tick handler is attached but before the timer starts, so the
        // first tick already sees IsScanning.
        _launcher.Refresh();
        timer.Start();
    }

    /// <summary>
    /// Loads a long sample script, applies 400 WPM with no countdown, starts reading, then logs
    /// scroll offset and progress once per second; it exits after 20 ticks unless --hold was given.
    /// </summary>
    private async Task RunTeleprompterCheckAsync()
    {
        // --tpcheck: naskah panjang + playback 400 WPM, posisi gulir dicatat per detik.
        EnsureTeleprompter();
        // Both the host and the overlay must exist, because EnsureTeleprompter does nothing when
        // there is no overlay.
        if (_teleprompter is null || _overlay is null)
        {
            Log.Error("[TPCHECK] host tidak siap");
            Shutdown();
            return;
        }
        // 40 copies of a 7-word sentence make a 280-word script; at 400 WPM that is about 42
        // seconds, longer than the 20-second check window.
        string sample = string.Join(' ', Enumerable.Repeat(
            "Ini adalah naskah contoh untuk menguji teleprompter.", 40));
        _teleprompter.SetScript(sample);
        // A zero-second countdown lets scrolling start at once, so the first logged offsets
        // already move.
        _teleprompter.ApplySettings(new Core.Teleprompter.TeleprompterSettings
        {
            WordsPerMinute = 400,
            TextSizeDip = 30,
            CountdownSeconds = 0,
        });
        Log.Info($"[TPCHECK] kata={_teleprompter.WordCount} " +
                 $"estimasi={Core.Teleprompter.TeleprompterScript.FormatDuration(_teleprompter.EstimatedDuration)} " +
                 $"laju={_teleprompter.Player.ScrollSpeedDipPerSecond:F0} DIP/dtk");
        StartTeleprompterReading();
        Log.Info($"[TPCHECK] setelah play: state={_teleprompter.State} " +
                 $"layout={_teleprompter.Player.ContentHeight:F0}/{_teleprompter.Player.ViewportHeight:F0} " +
                 $"max={_teleprompter.Player.MaxScroll:F0} " +
                 $"reader={_teleprompterReader is not null}");

        var timer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(1),
        };
        int ticks = 0;
        timer.Tick += (_, _) =>
        {
            ticks++;
            Log.Info($"[TPCHECK] t={ticks}s offset={_teleprompter.Player.ScrollOffset:F0} " +
                     $"progress={_teleprompter.Player.Progress:P0} state={_teleprompter.State}");
            // Dengan --hold layar tetap hidup; tutup secara manual.
            if (Environment.GetCommandLineArgs()
                .Any(a => a.Equals("--hold", StringComparison.OrdinalIgnoreCase)) || ticks < 20)
            {
                return;
            }
            timer.Stop();
            Shutdown();
        };
        timer.Start();
        await Task.CompletedTask;
    }

    // Lampiran chat yatim (tanpa entri di riwayat) dibersihkan sekali di startup.
    private static void SweepOrphanAttachments()
    {
        try
        {
            Services.ChatAttachmentStore.Sweep(Services.ChatHistoryStore.KnownIds());
        }
        catch (Exception e)
        {
            Services.Log.Warn("Sapuan lampiran dilewati: " + e.Message);
        }
    }

    /// <summary>
    /// Creates the host only once; the null check also keeps the three overlay event subscriptions
    /// below from being added twice. It does nothing before the overlay exists.
    /// </summary>
    private void EnsureTeleprompter()
    {
        if (_teleprompter is not null || _overlay is null) return;
        // The host starts with the saved teleprompter settings and the saved script.
        _teleprompter = new TeleprompterHost(_settings.Values.Teleprompter);
        _teleprompter.SetScript(TeleprompterStore.Load());
        _overlay.AttachTeleprompter(_teleprompter);
        // Naskah yang tersimpan tampil di rak seperti item lain yang disematkan.
        if (_teleprompter.HasScript)
        {
            _overlay.PinToShelf(new Core.Shelf.ShelfItem(
                "Naskah",
                $"Teleprompter · {_teleprompter.WordCount} kata",
                Core.Shelf.ShelfKind.Teleprompter));
        }
        _overlay.RequestTeleprompterEditor += (_, _) => OpenTeleprompterEditor();
        _overlay.RequestTeleprompterSettings += (_, _) => OpenTeleprompterEditor();
        _overlay.RequestTeleprompterReading += (_, _) => StartTeleprompterReading();
        Log.Info($"Teleprompter siap: {_teleprompter.WordCount} kata");
    }

    /// <summary>
    /// Reuses an editor window that is still loaded instead of opening a second one.
    /// </summary>
    public void OpenTeleprompterEditor()
    {
        EnsureTeleprompter();
        if (_teleprompter is null) return;
        if (_teleprompterWindow is { IsLoaded: true })
        {
            _teleprompterWindow.Activate();
            return;
        }
        var window = new TeleprompterWindow(
            _teleprompter,
            ApplyTeleprompterSettings,
            StartTeleprompterReading);
        _teleprompterWindow = window;
        // When the editor closes, the overlay returns to the teleprompter panel unless the user
        // chose to start reading or a reader window is already open, so the panel does not appear
        // behind the reader.
        window.Closed += (_, _) =>
        {
            _teleprompterWindow = null;
            if (!window.RequestedReading &&
                _teleprompterReader is not { IsLoaded: true })
            {
                _overlay?.ShowTeleprompterPanel();
            }
        };
        window.Show();
        window.Activate();
    }

    /// <summary>
    /// Editor and reader changes are stored through ApplySettings, so they are saved and pushed to
    /// the host like any other setting.
    /// </summary>
    private void ApplyTeleprompterSettings(Core.Teleprompter.TeleprompterSettings settings)
    {
        ApplySettings(_settings.Values with { Teleprompter = settings });
    }

    /// <summary>
    /// One reader window at a time: a loaded one is brought to the front, and closing it clears the
    /// field and shows the teleprompter panel again.
    /// </summary>
    public void StartTeleprompterReading()
    {
        EnsureTeleprompter();
        if (_teleprompter is null) return;
        if (_teleprompterReader is { IsLoaded: true })
        {
            _teleprompterReader.Activate();
            return;
        }
        _teleprompterReader = new TeleprompterReaderWindow(
            _teleprompter,
            ApplyTeleprompterSettings);
        _teleprompterReader.Closed += (_, _) =>
        {
            _teleprompterReader = null;
            _overlay?.ShowTeleprompterPanel();
        };
        _teleprompterReader.Show();
    }

    /// <summary>
    /// Called from StartProvidersAsync. Chat starts only when it is enabled and has a server URL; a
    /// failed Start leaves it unattached to the overlay.
    /// </summary>
    private void StartChat()
    {
        var values = _settings.Values;
        if (!values.ChatEnabled || string.IsNullOrEmpty(values.ChatServerUrl))
        {
            Log.Info("Chat tidak aktif (belum diatur)");
            return;
        }
        try
        {
            _chat ??= new ChatProvider(_bus);
            // Removing the handler before adding it keeps a single subscription when StartChat
            // runs more than once on the same provider.
            _chat.ConfigurationError -= OnChatConfigurationError;
            _chat.ConfigurationError += OnChatConfigurationError;
            if (_chat.Start(values.ChatServerUrl, values.ChatToken))
                _overlay?.AttachChat(_chat);
        }
        catch (Exception ex)
        {
            Log.Error("Chat gagal dimulai", ex);
        }
    }

    /// <summary>
    /// The provider may raise this off the UI thread; the handler re-posts itself to the dispatcher
    /// before touching the tray.
    /// </summary>
    private void OnChatConfigurationError(object? sender, string message)
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(() => OnChatConfigurationError(sender, message));
            return;
        }
        _tray?.ShowInfo("Chat tidak tersambung", message);
    }


    // Pengaturan tersimpan diterapkan saat start. Auto-start di sini TIDAK
    // menulis settings.json kecuali status registry berbeda pada sesi pertama.
    private void ApplySavedSettings()
    {
        // Applies the loaded values at startup; on the first run the registry's autostart state
        // replaces the saved flag and is saved straight away.
        if (_overlay is null) return;
        var values = _settings.Values;

        // Sesi pertama mengikuti status auto-start di registry.
        bool autoStartSynced;
        if (_settings.IsFirstRun)
        {
            bool detected = AutoStart.PointsToCurrentExecutable();
            if (detected != values.AutoStart)
            {
                Log.Info($"Sesi pertama: auto-start mengikuti registry ({detected})");
                values = values with { AutoStart = detected };
                _settings = _settings.With(values);
                _settings.Save();
            }
        }
        // Sync runs on every start with the flag now in force; a failure is only logged.
        autoStartSynced = AutoStart.Sync(values.AutoStart);
        if (!autoStartSynced)
        {
            Log.Warn("Auto-start tidak bisa diselaraskan: " + AutoStart.Describe());
        }

        // Passing syncAutoStart false skips the registry check and the chat restart here, so chat
        // first starts later through StartChat in StartProvidersAsync.
        ApplyToSurfaces(values, save: false, syncAutoStart: false);
        // The tray check marks start unset; without this sync a tray switch would first send the
        // value already in force.
        SyncTray();

        Log.Info($"Settings dimuat: palette={values.MochiPalette} mochi={values.MochiEnabled} " +
                 $"size={values.IslandSize} spring={values.SpringAnimation} rim={values.RimLight} " +
                 $"blink={values.BlinkEyes} accent={values.AccentColor} home={values.HomePage} " +
                 $"batt={values.BatteryInterval} levelOverlay={values.ShowLevelOverlay} " +
                 $"allowDrag={values.AllowLevelDrag} density={values.Density} " +
                 $"reducedMotion={values.ReducedMotion} autoStart={values.AutoStart}/{autoStartSynced} " +
                 $"clipboard={values.ClipboardCapacity}");
    }


    // Satu pintu penerapan: dipakai settings tersimpan maupun panel ekstensi
    // (tray). Settings hanya ditulis bila BERUBAH nilai.
    private void ApplySettings(IslandSettings values, bool save = true)
    {
        // Normalized values are compared with the current ones by value. If the tray sends the
        // value already in force, nothing is saved or applied, but SyncTray still runs so the tray
        // check matches.
        var applied = values.Normalized();
        if (applied != _settings.Values)
        {
            _settings = _settings.With(applied);
            if (save) _settings.Save();
            // Surfaces are updated with syncAutoStart true, so autostart and chat are reconciled
            // with the new values.
            ApplyToSurfaces(applied, save, syncAutoStart: true);
            // Panel yang sedang terbuka ikut tersinkron.
            if (_settingsWindow is { IsLoaded: true })
                _settingsWindow.SyncFromApp(applied);
            Log.Info($"Settings berubah: palette={applied.MochiPalette} mochi={applied.MochiEnabled} " +
                     $"size={applied.IslandSize} spring={applied.SpringAnimation} rim={applied.RimLight} " +
                     $"blink={applied.BlinkEyes} accent={applied.AccentColor} " +
                     $"hover={applied.HoverToExpand} alert={applied.MessageAlert} sound={applied.NotificationSound} " +
                     $"home={applied.HomePage} batt={applied.BatteryInterval} " +
                     $"levelOverlay={applied.ShowLevelOverlay} allowDrag={applied.AllowLevelDrag} " +
                     $"density={applied.Density} reducedMotion={applied.ReducedMotion} " +
                     $"clipboard={applied.ClipboardCapacity}");
        }
        // Runs even when nothing changed, which undoes a tray click the settings rejected or
        // normalized.
        SyncTray();
    }

    // Menerapkan satu nilai settings ke semua permukaan. syncAutoStart=true saat
    // perubahan berasal dari TOMBOL (bukan saat startup: registry sudah benar).
    private void ApplyToSurfaces(IslandSettings values, bool save, bool syncAutoStart)
    {
        // Overlay properties are set before ApplySettings on the overlay, which gets the full
        // value set.
        if (_overlay is not null)
        {
            _overlay.RobotEnabled = values.MochiEnabled;
            _overlay.ReducedMotion = values.ReducedMotion;
            _overlay.HoverEnabled = values.HoverToExpand;
            _overlay.Density = values.Density;
            _overlay.AllowLevelDrag = values.AllowLevelDrag;
            _overlay.SetMochiPalette(PaletteOf(values.MochiPalette));
            _overlay.SetLevelBarEnabled(values.ShowLevelOverlay);
            _overlay.ApplySettings(values);
            // Indikator akses penuh di bilah diperbarui dari mode yang berlaku.
            _overlay.SetFullAccessIndicator(values.ChatAiFullAccess);
        }
        // Turning HideOnFullscreen off disables the watcher, so fullscreen no longer hides the
        // overlay.
        _fullscreen?.SetEnabled(values.HideOnFullscreen);
        _providers?.SetClipboardCapacity(values.ClipboardCapacity);
        // The taskbar styler is created on the first apply and reused after that.
        _taskbar ??= new TaskbarStyler();
        _taskbar.Apply(values.TaskbarStyle);
        // Every apply makes sure the teleprompter host exists, so it is created during startup's
        // first apply whenever the overlay is present.
        EnsureTeleprompter();
        _teleprompter?.ApplySettings(values.Teleprompter);

        // The registry is written only when its state differs from the wanted flag.
        if (syncAutoStart && values.AutoStart != AutoStart.IsEnabled())
        {
            AutoStart.SetEnabled(values.AutoStart);
        }

        // Chat restarts only when the server URL, token or enabled flag differs from what was last
        // applied; other settings changes leave the connection alone.
        if (syncAutoStart &&
            (_chatServerUrl != values.ChatServerUrl || _chatToken != values.ChatToken ||
             _chatEnabled != values.ChatEnabled))
        {
            _chatServerUrl = values.ChatServerUrl;
            _chatToken = values.ChatToken;
            _chatEnabled = values.ChatEnabled;
            RestartChat(values);
        }

        // Runs on every apply, so gateway and chat AI settings follow each change.
        ConfigureChatAi(values);
    }

    /// <summary>
    /// Stops the current provider, then starts the same instance again with the new values; when
    /// chat is now disabled or has no URL, it stays stopped.
    /// </summary>
    private void RestartChat(IslandSettings values)
    {
        try
        {
            var previous = _chat;
            if (previous != null)
            {
                // Stop only cancels the stream and returns at once, so it runs here, before Start
                // may reuse the same instance; errors are logged by type name only.
                try { previous.Stop(); }
                catch (Exception e)
                { Services.Log.Warn("Dispose klien chat gagal: " + e.GetType().Name); }
            }
            if (values.ChatEnabled && !string.IsNullOrEmpty(values.ChatServerUrl))
            {
                _chat ??= new ChatProvider(_bus);
                if (_chat.Start(values.ChatServerUrl, values.ChatToken))
                    _overlay?.AttachChat(_chat);
            }
        }
        catch (Exception ex)
        {
            Log.Error("Chat gagal disambung ulang", ex);
        }
    }

    // Alamat server default dari DefaultServerUrl. Hanya mengisi bila
    // pengguna belum mengatur (string kosong).
    private void ApplyDefaultServerUrl()
    {
        // Fills the server URL only when the saved one is empty and a default exists; an empty
        // default leaves settings unchanged.
        var values = _settings.Values;
        if (!string.IsNullOrEmpty(values.ChatServerUrl)) return;
        string url = AppSettings.DefaultServerUrl();
        if (url.Length == 0) return;
        // The new value is kept in memory before saving, so a failed save still uses it for this
        // session.
        _settings = _settings.With(values with { ChatServerUrl = url });
        try
        {
            _settings.Save();
            Log.Info("Alamat server default dipakai: " + url);
        }
        catch (Exception ex)
        {
            // Penyimpanan gagal tidak boleh menjatuhkan start: default tetap
            // dipakai pada sesi ini.
            Log.Warn("Alamat server default tidak tersimpan: " + ex.Message);
        }
    }

    // Instalasi baru mendapat pengenal acak NON-AUTENTIKASI dan disimpan sendiri.
    private void EnsureInstallIdentity()
    {
        // A saved id that passes IsValid is kept; otherwise a new one is created and saved.
        if (Core.Settings.InstallIdentity.IsValid(_settings.Values.InstallId)) return;
        string id = Core.Settings.InstallIdentity.Create();
        _settings = _settings.With(_settings.Values with { InstallId = id });
        // Only the first eight characters of the id are logged.
        try { _settings.Save(); Log.Info("[IDENTITY] instalasi baru: " + id[..8] + "…"); }
        catch (Exception ex)
        {
            // Satu sesi tanpa id tersimpan bisa mendaftarkan identitas baru lagi;
            // itu bukan hilangnya fitur.
            Log.Warn("Identitas instalasi tidak tersimpan: " + ex.Message);
        }
    }

    /// <summary>
    /// Creates the provider once and attaches it to the overlay, when there is one, at creation
    /// time; later calls return the same instance.
    /// </summary>
    private ChatAiProvider EnsureChatAi()
    {
        if (_chatAi is null)
        {
            _chatAi = new ChatAiProvider(_bus);
            _overlay?.AttachChatAi(_chatAi);
        }
        return _chatAi;
    }

    /// <summary>
    /// Each gateway field falls back to its environment value on its own, so a saved URL can be
    /// paired with an environment key. The gateway counts as ready only when the URL passes the
    /// security check, parses as absolute and the key and model are both non-empty; otherwise the
    /// gateway is cleared with null and empty strings.
    /// </summary>
    private void ConfigureChatAi(IslandSettings values)
    {
        if (_overlay is not null) _overlay.ChatAiEnabled = values.ChatAiEnabled;
        var chatAi = EnsureChatAi();
        // Alamat/kunci/model tersimpan menang atas variabel lingkungan;
        // variabel lingkungan tetap dipakai sebagai fallback.
        string gatewayUrl = values.AiGatewayUrl.Length > 0 ? values.AiGatewayUrl : _envGatewayUrl;
        string gatewayKey = values.AiGatewayApiKey.Length > 0 ? values.AiGatewayApiKey : _envGatewayKey;
        string gatewayModel = values.AiGatewayModel.Length > 0 ? values.AiGatewayModel : _envGatewayModel;
        // Alamat gateway harus lolos pemeriksaan yang sama dengan alamat server.
        if (!IslandSettings.IsSecureServerUrl(gatewayUrl))
        {
            Log.Warn("Gateway AI ditolak: alamat memakai HTTP dan bukan loopback");
            gatewayUrl = string.Empty;
        }
        bool gatewayReady = Uri.TryCreate(gatewayUrl, UriKind.Absolute, out var gatewayUri)
                            && gatewayUri is not null
                            && gatewayKey.Length > 0 && gatewayModel.Length > 0;
        chatAi.ConfigureGateway(gatewayReady ? gatewayUri : null,
            gatewayReady ? gatewayKey : string.Empty,
            gatewayReady ? gatewayModel : string.Empty);
        // The server path has its own conditions: chat AI enabled, a server URL, the same security
        // check and an absolute parse. Failing any of them returns without calling Configure,
        // while the gateway set above stays in effect.
        if (!values.ChatAiEnabled || string.IsNullOrEmpty(values.ChatServerUrl)) return;
        if (!IslandSettings.IsSecureServerUrl(values.ChatServerUrl))
        {
            Log.Warn("Chat AI tidak diaktifkan: alamat server memakai HTTP dan bukan loopback");
            return;
        }
        if (!Uri.TryCreate(values.ChatServerUrl, UriKind.Absolute, out var uri)) return;
        chatAi.Configure(uri, values.ChatToken, values.InstallId);
    }

    /// <summary>
    /// The tray reads autostart from the registry, not from settings, so it shows the real state.
    /// </summary>
    private void SyncTray()
    {
        _tray?.SyncTo(_settings.Values, AutoStart.IsEnabled());
    }

    /// <summary>
    /// Any choice other than Cream maps to the black palette.
    /// </summary>
    private static Core.Robot.MochiPalette PaletteOf(MochiPaletteChoice choice) =>
        choice == MochiPaletteChoice.Cream
            ? Core.Robot.MochiPalette.Cream
            : Core.Robot.MochiPalette.Black;

    /// <summary>
    /// One settings window at a time. A pending update found earlier is shown as soon as the window
    /// opens, and any failure while building it is logged and shown in the tray instead of being
    /// thrown.
    /// </summary>
    private void OpenSettingsWindow()
    {
        try
        {
            if (_settingsWindow is { IsLoaded: true })
            {
                _settingsWindow.Activate();
                return;
            }
            // The window's changes go through ApplySettings, which also calls SyncFromApp on this
            // window while it is loaded.
            _settingsWindow = new SettingsWindow(_settings.Values, values =>
                ApplySettings(values));
            _settingsWindow.UpdateCheckRequested += (_, _) => _ = CheckForUpdatesAsync(manual: true);
            _settingsWindow.InstallUpdateRequested += (_, _) => _ = InstallPendingUpdateAsync();
            // Hasil pemeriksaan sebelumnya tetap terlihat saat panel dibuka kembali.
            if (_pendingUpdate is { } pendingManifest)
            {
                _settingsWindow.ReportUpdateResult(
                    $"Versi {pendingManifest.Version} tersedia — klik \"Unduh & pasang\" untuk memperbarui.",
                    canInstall: true);
            }
            _settingsWindow.Closed += (_, _) => _settingsWindow = null;
            // Status taskbar dibaca dari styler yang aktif.
            if (_taskbar is { } taskbar)
                _settingsWindow.AttachTaskbarStatus(() => taskbar.Status);
            _settingsWindow.Show();
            _settingsWindow.Activate();
        }
        catch (Exception ex)
        {
            Log.Error("Panel settings gagal dibuka", ex);
            _tray?.ShowInfo("Pengaturan gagal dibuka", ex.Message);
        }
    }

    /// <summary>
    /// Builds a new ProviderHost and waits for it to start, then attaches providers, primes the
    /// level panel, builds system controls on the volume provider, and starts chat and the agent.
    /// An exception at any step is logged and skips the steps after it.
    /// </summary>
    private async Task StartProvidersAsync()
    {
        try
        {
            _providers = new ProviderHost(_bus, Dispatcher, _overlay);
            await _providers.StartAsync();
            _overlay?.AttachProviders(_providers);
            _overlay?.PrimeLevelPanel();
            _controls = new SystemControlsProvider(_providers.GetVolumeProvider());
            _overlay?.AttachControls(_controls);
            StartChat();
            StartAgent();
            // The clipboard capacity is set here because ApplyToSurfaces ran before the host
            // existed.
            _providers.SetClipboardCapacity(_settings.Values.ClipboardCapacity);
            foreach (var (name, available) in _providers.Status)
            {
                Log.Info($"Provider {name}: {(available ? "aktif" : "tidak tersedia")}");
            }
        }
        catch (Exception ex)
        {
            Log.Error("Provider host gagal", ex);
        }
    }

    // Hotkey hanya didaftarkan di sini: gagal didaftarkan (konflik) diteruskan ke
    // tray sebagai info, bukan exception.
    private void TryInstallHotkeys()
    {
        try
        {
            _hotkeys = new HotkeyService(_overlay);
            bool toggle = _hotkeys.Register(2,
                ModifierKeys.Control | ModifierKeys.Alt, System.Windows.Input.Key.D, ToggleIsland);
            // Ctrl+Alt+T always starts a five-minute timer, and Ctrl+Alt+Shift+T cancels it.
            bool timer = _hotkeys.Register(3,
                ModifierKeys.Control | ModifierKeys.Alt, System.Windows.Input.Key.T,
                () => StartTimer(TimeSpan.FromMinutes(5)));
            bool cancel = _hotkeys.Register(4,
                ModifierKeys.Control | ModifierKeys.Alt | ModifierKeys.Shift, System.Windows.Input.Key.T, CancelTimer);
            bool level = _hotkeys.Register(5,
                ModifierKeys.Control | ModifierKeys.Alt, System.Windows.Input.Key.V,
                () => _overlay?.ShowLevelPanel());
            bool launcher = _hotkeys.Register(6,
                ModifierKeys.Control | ModifierKeys.Alt, System.Windows.Input.Key.A,
                () =>
                {
                    _overlay?.ShowLauncherPanel();
                    _overlay?.EnsureLauncherCatalog();
                });
            bool assistant = _hotkeys.Register(7,
                ModifierKeys.Control | ModifierKeys.Alt, System.Windows.Input.Key.M,
                () => _overlay?.ShowChatAiPanel());
            Log.Info($"Hotkeys: toggle={toggle} timer={timer} " +
                     $"cancel={cancel} level={level} launcher={launcher} " +
                     $"assistant={assistant}");
            if (!toggle)
                _tray?.ShowInfo("Hotkey tidak tersedia", "Ctrl+Alt+D sudah dipakai aplikasi lain.");
        }
        catch (Exception ex)
        {
            Log.Error("Gagal memasang hotkey", ex);
        }
    }

    /// <summary>
    /// The timer host is created on first use and reused for every later start.
    /// </summary>
    private void StartTimer(TimeSpan duration)
    {
        _timer ??= new TimerHost(_bus, Dispatcher);
        _timer.Start(duration);
        Log.Info($"Timer dimulai: {duration}");
    }

    private void CancelTimer()
    {
        _timer?.Cancel();
        Log.Info("Timer dibatalkan");
    }

    /// <summary>
    /// The executor gets getter delegates instead of values, so it sees providers, launcher and
    /// controls created after this call. The cancel delegate returns false when no timer is
    /// running. For consent, agentcheck runs approve automatically; otherwise the overlay asks.
    /// </summary>
    private void StartAgent()
    {
        if (_overlay is null) return;
        var executor = new AgentExecutor(
            () => _providers,
            () => _launcher,
            () => _controls,
            duration =>
            {
                StartTimer(duration);
                return true;
            },
            () =>
            {
                if (_timer?.IsRunning != true) return false;
                CancelTimer();
                return true;
            },
            ShowAgentPage,
            // Persetujuan otomatis hanya untuk agentcheck (headless).
            action => AgentCheckAutoConfirm ? LogAgentCheckConsent(action) : _overlay.ConfirmAgentAction(action),
            action =>
            {
                if (AgentPermissionStore.Allows(action)) return true;
                var settings = _settings.Values;
                bool fullAccess = settings.ChatAiFullAccess || AgentPermissionStore.SessionFullAccess;
                if (!Core.ChatAi.AgentAccess.BypassesConsent(
                        action, fullAccess, settings.ChatAiFullAccessAskLock))
                {
                    return false;
                }
                Log.Info($"[AGENT] {action.Kind} lolos tanpa tanya: mode akses penuh");
                return true;
            });
        // Each call builds a new executor and runner on the shared chat AI and attaches the runner
        // to the overlay.
        _agentRunner = new AgentRunner(EnsureChatAi(), executor);
        _overlay.AttachAgentRunner(_agentRunner);
        _launcher?.Refresh(); // katalog launcher diperlukan open_app
        Log.Info("Asisten: runner terpasang");
    }

    /// <summary>
    /// Returns the existing runner or builds one; it stays null when there is no overlay, since
    /// StartAgent returns early then.
    /// </summary>
    private AgentRunner EnsureAgentRunner()
    {
        if (_agentRunner is null)
            StartAgent();
        return _agentRunner!;
    }

    /// <summary>
    /// Reads the process arguments on each access, so it holds only in runs started with
    /// --agentcheck.
    /// </summary>
    private static bool AgentCheckAutoConfirm =>
        Environment.GetCommandLineArgs()
            .Any(a => a.Equals("--agentcheck", StringComparison.OrdinalIgnoreCase));

    private static bool LogAgentCheckConsent(Core.ChatAi.AgentAction action)
    {
        Log.Info($"[AGENT] izin otomatis (agentcheck): {action.Kind} {action.Target}");
        Console.WriteLine($"[AGENT] izin otomatis (agentcheck): {action.Kind}");
        return true;
    }

    // --agentcheck: muat gateway OpenAI-kompatibel dari BRADAVAN_AI_* sebelum
    // persiapan Chat AI. Bila variabelnya tidak lengkap, jalur server yang dipakai.
    // Kunci TIDAK dicetak; alamat dicetak tanpa query.
    private void ConfigureAgentCheckGateway()
    {
        _envGatewayUrl = Environment.GetEnvironmentVariable("BRADAVAN_AI_URL") ?? string.Empty;
        _envGatewayKey = Environment.GetEnvironmentVariable("BRADAVAN_AI_KEY") ?? string.Empty;
        _envGatewayModel = Environment.GetEnvironmentVariable("BRADAVAN_AI_MODEL") ?? string.Empty;
        if (_envGatewayUrl.Length > 0 && _envGatewayKey.Length > 0 && _envGatewayModel.Length > 0)
        {
            if (Uri.TryCreate(_envGatewayUrl, UriKind.Absolute, out var gatewayUri))
            {
                EnsureChatAi().ConfigureGateway(gatewayUri, _envGatewayKey, _envGatewayModel);
                // GetLeftPart(UriPartial.Path) drops the query string and fragment from the logged
                // address.
                Log.Info("[AGENT] gateway: " + gatewayUri.GetLeftPart(UriPartial.Path) +
                         " model=" + _envGatewayModel);
            }
        }
        else
        {
            Log.Warn("[AGENT] BRADAVAN_AI_URL / BRADAVAN_AI_KEY / BRADAVAN_AI_MODEL tidak lengkap; memakai jalur server");
        }
    }

    // Alias kemampuan -> halaman; false bila kemampuannya memang belum ada.
    private bool ShowAgentPage(string page)
    {
        if (_overlay is null) return false;
        IslandPage? target = page switch
        {
            "music" => IslandPage.Music,
            "clipboard" => IslandPage.Clipboard,
            "notifications" => IslandPage.Notifications,
            "settings" => IslandPage.Settings,
            "teleprompter" => IslandPage.Teleprompter,
            "controls" => IslandPage.Controls,
            "devices" => IslandPage.Devices,
            "widgets" => IslandPage.Widgets,
            "shelf" => IslandPage.Shelf,
            "lyrics" => IslandPage.Lyrics,
            "chatai" => IslandPage.ChatAi,
            _ => null,
        };
        if (target is null) return false;
        _overlay.OpenPageForAudit(target.Value);
        return true;
    }

    /// <summary>
    /// Each call flips the user's hide; the overlay also stays hidden while fullscreen is reported.
    /// </summary>
    private void ToggleIsland()
    {
        _userHidden = !_userHidden;
        _overlay?.SetSystemHidden(_userHidden || _fullscreen?.IsFullscreen == true);
    }

    // Memeriksa manifest rilis. Hasil pemeriksaan manual dilaporkan ke tray
    // dan panel pengaturan; pemeriksaan otomatis hanya memberi tahu bila ada versi baru.
    private async Task CheckForUpdatesAsync(bool manual)
    {
        const string manifestSource = "https://updates.example/latest.json";
        if (manifestSource.Length == 0)
        {
            Log.Info("Pemeriksaan pembaruan: belum ada sumber rilis");
            if (manual)
            {
                _tray?.ShowInfo("Pembaruan",
                    $"Versi {UpdateChecker.CurrentVersion}. Sumber rilis belum diatur.");
                _settingsWindow?.ReportUpdateResult(
                    $"Versi {UpdateChecker.CurrentVersion}. Sumber rilis belum diatur.", canInstall: false);
            }
            return;
        }
        // An address that does not parse returns without marking the check time.
        if (!Uri.TryCreate(manifestSource, UriKind.Absolute, out var manifestUri))
            return;
        MarkUpdateChecked();
        using var checker = new UpdateChecker();
        var manifest = await checker.CheckAsync(manifestUri).ConfigureAwait(true);
        if (manifest is null)
        {
            _pendingUpdate = null;
            _overlay?.ShowUpdate(null);
            if (manual)
            {
                _tray?.ShowInfo("Pembaruan",
                    $"Sudah versi terbaru ({UpdateChecker.CurrentVersion}).");
                _settingsWindow?.ReportUpdateResult(
                    $"Sudah versi terbaru ({UpdateChecker.CurrentVersion}).", canInstall: false);
            }
            return;
        }
        _pendingUpdate = manifest;
        _overlay?.ShowUpdate(manifest.Version);
        if (manual)
        {
            _tray?.ShowInfo($"Versi {manifest.Version} tersedia",
                "Buka Pengaturan → Periksa pembaruan untuk memasang.");
            _settingsWindow?.ReportUpdateResult(
                $"Versi {manifest.Version} tersedia — klik \"Unduh & pasang\" untuk memperbarui.",
                canInstall: true);
        }
        else
        {
            // Pemeriksaan otomatis hanya memberi tahu; pemasangan tetap lewat tombol.
            Log.Info($"Pembaruan tersedia: {manifest.Version} → {manifest.InstallerUrl}");
            _tray?.ShowInfo($"BRADAVAN {manifest.Version} tersedia",
                "Tombol \"Unduh & pasang\" sudah ada di panel Pengaturan. Pengaturan dan data Anda tetap utuh.");
        }
    }

    // Pemeriksaan otomatis paling banyak sekali sehari, senyap; pengguna yang
    // mematikannya tidak akan pernah diperiksa.
    private async Task CheckForUpdatesIfDueAsync()
    {
        if (!_settings.Values.AutoUpdateCheck)
        {
            Log.Info("Pemeriksaan pembaruan otomatis dimatikan pengguna");
            return;
        }
        if (!Core.Update.UpdateSchedule.IsDue(
                _settings.Values.UpdateCheckedAtUtc, DateTimeOffset.UtcNow))
        {
            Log.Info("Pemeriksaan pembaruan otomatis belum waktunya");
            return;
        }
        await Task.Delay(TimeSpan.FromSeconds(20)).ConfigureAwait(true);
        await CheckForUpdatesAsync(manual: false).ConfigureAwait(true);
    }

    // Dicatat SEBELUM permintaan jaringan, supaya jadwal tetap maju walau
    // pemeriksaan gagal.
    private void MarkUpdateChecked()
    {
        // Goes through ApplySettings, so the timestamp is saved and all surfaces are re-applied
        // like any other change.
        ApplySettings(_settings.Values with { UpdateCheckedAtUtc = DateTimeOffset.UtcNow });
    }

    // Unduh dari sumber resmi → cek SHA-256 → jalankan installer resmi, lalu
    // tutup aplikasi supaya berkas bisa diganti. Pengaturan & data diurus installer.
    private async Task InstallPendingUpdateAsync()
    {
        var manifest = _pendingUpdate;
        if (manifest is null)
        {
            _settingsWindow?.ReportUpdateResult(
                "Belum ada pembaruan yang terdeteksi. Klik \"Periksa pembaruan\" lebih dulu.", canInstall: false);
            return;
        }
        if (_installingUpdate) return;
        _installingUpdate = true;
        _overlay?.SetUpdateBusy(true);
        try
        {
            _settingsWindow?.ReportUpdateResult($"Mengunduh BRADAVAN {manifest.Version}…", canInstall: false, busy: true);
            _tray?.ShowInfo("Pembaruan", $"Mengunduh BRADAVAN {manifest.Version}…");
            using var installer = new UpdateInstaller();
            // A null path means the download or its verification failed; the user is told that
            // nothing was installed.
            string? path = await installer.DownloadVerifiedAsync(manifest).ConfigureAwait(true);
            if (path is null)
            {
                _settingsWindow?.ReportUpdateResult(
                    "Unduhan gagal atau berkas tidak lolos verifikasi. Tidak ada yang dipasang.", canInstall: false);
                _tray?.ShowInfo("Pembaruan gagal", "Berkas tidak lolos verifikasi keamanan dan sudah dihapus.");
                return;
            }
            _settingsWindow?.ReportUpdateResult(
                $"BRADAVAN {manifest.Version} terverifikasi. Memasang…", canInstall: false);
            // If the installer cannot be started, its downloaded path is shown so it can be run by
            // hand.
            if (!UpdateInstaller.RunInstaller(path))
            {
                _settingsWindow?.ReportUpdateResult(
                    $"Installer terunduh di {path}, tetapi gagal dijalankan. Buka berkas itu secara manual.",
                    canInstall: false);
                return;
            }
            Log.Info($"Pembaruan {manifest.Version} dipasang; aplikasi akan ditutup oleh installer");
            _installingUpdate = false;
            Shutdown();
        }
        finally
        {
            _installingUpdate = false;
            _overlay?.SetUpdateBusy(false);
        }
    }

    /// <summary>
    /// The instance lock is released first so a new launch can take it. Services are then disposed
    /// roughly in reverse of their creation, with the event bus last.
    /// </summary>
    protected override void OnExit(ExitEventArgs e)
    {
        Log.Info("Shutdown");
        SingleInstance.Release();
        Log.Shutdown();
        _timer?.Dispose();
        _chat?.Dispose();
        _chatAi?.Dispose();
        _teleprompterReader?.Close();
        _teleprompter?.Dispose();
        _launcher?.Dispose();
        _controls?.Dispose();
        _providers?.Dispose();
        _hotkeys?.Dispose();
        _tray?.Dispose();
        _fullscreen?.Dispose();
        _taskbar?.Dispose();
        _bus?.Dispose();
        base.OnExit(e);
    }
}
