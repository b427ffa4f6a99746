using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using DynamicIsland.App.Services;
using DynamicIsland.Core.ChatAi;
using DynamicIsland.Core.Settings;

namespace DynamicIsland.App.Views;

/// <summary>
///     Settings panel — every option changes the live island and is saved immediately.
///     Loading the values runs the same events the user triggers, so the window is built
///     with a guard flag: while true, handlers only record the values, nothing is applied
///     or written.
/// </summary>
public partial class SettingsWindow : Window
{
    private readonly Action<IslandSettings> _apply;
    private IslandSettings _settings;
    /// <summary>
    /// Set whenever code, not the user, moves a control. Every change handler returns early while
    /// it is true, so a programmatic write is never saved back as if the user made it.
    /// </summary>
    private bool _loading;
    private bool _chatTokenVisible;
    private bool _gatewayKeyVisible;
    private bool _autoStartDenied;
    private Func<TaskbarEffectStatus>? _taskbarStatus;

    /// <summary>
    ///     Raised when the user clicks the check button. The owner does the actual lookup
    ///     and answers through <see cref="ReportUpdateResult" />.
    /// </summary>
    public event EventHandler? UpdateCheckRequested;

    /// <summary>Raised when the user confirms installing a pending update.</summary>
    public event EventHandler? InstallUpdateRequested;

    public SettingsWindow(IslandSettings settings, Action<IslandSettings> apply)
    {
        _settings = settings;
        _apply = apply;
        // Guard against change-event side effects during initialization. LoadInto itself
        // manages _loading for its own programmatic sync passes.
        _loading = true;
        // The flag is raised before InitializeComponent because parsing the markup can already
        // fire Checked and ValueChanged handlers. At that point _settings holds the incoming
        // values, so no commit may run.
        InitializeComponent();
        // LoadInto clears the flag in its finally block, so after this line handlers respond to
        // the user again.
        LoadInto(settings);
        // Runs on Loaded because the monitor handle, DPI and ActualHeight are only meaningful once
        // the window has a native handle and a first layout.
        Loaded += (_, _) => FitToWorkArea();
        Activated += (_, _) =>
        {
            // Grants may have changed while this window was open.
            BuildAgentPermissions();
            // So may the full-access status.
            RefreshFullAccessUi();
        };

        // Verification aid (DYNAMICISLAND_SCROLL_BOTTOM=1): when the settings window
        // becomes visible, jump to the bottom and log where the scroller ended up.
        // Inert in normal use.
        if (Environment.GetEnvironmentVariable("DYNAMICISLAND_SCROLL_BOTTOM") == "1")
        {
            // Two dispatcher posts are used. The Loaded-priority scroll runs as soon as layout
            // exists, and the ApplicationIdle pass scrolls again after layout has settled, so the
            // logged offsets are the final ones.
            Loaded += (_, _) =>
            {
                Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
                {
                    SettingsScroll.ScrollToEnd();
                }));
                // Log after layout has settled.
                Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(() =>
                {
                    SettingsScroll.ScrollToEnd();
                    Log.Info($"[SETTINGS-SHOT] scrolled bottom " +
                             $"offset={SettingsScroll.VerticalOffset:F0} " +
                             $"scrollable={SettingsScroll.ScrollableHeight:F0} " +
                             $"viewport={SettingsScroll.ViewportHeight:F0} " +
                             $"extent={SettingsScroll.ExtentHeight:F0}");
                }));
            };
        }
    }

    private void LoadInto(IslandSettings settings)
    {
        _loading = true;
        try
        {
            // Controls are filled from the normalized copy, so out-of-range stored values never
            // reach a slider or radio group. _settings itself is left as passed in.
            var normalized = settings.Normalized();
            SizeSmall.IsChecked = normalized.IslandSize == IslandSizeChoice.Small;
            SizeMedium.IsChecked = normalized.IslandSize == IslandSizeChoice.Medium;
            SizeLarge.IsChecked = normalized.IslandSize == IslandSizeChoice.Large;
            SpringToggle.IsChecked = normalized.SpringAnimation;
            RimToggle.IsChecked = normalized.RimLight;
            BlinkToggle.IsChecked = normalized.BlinkEyes;
            MessageAlertToggle.IsChecked = normalized.MessageAlert;
            NotificationSoundToggle.IsChecked = normalized.NotificationSound;
            HomeMusic.IsChecked = normalized.HomePage == IslandHomePage.Music;
            HomeChat.IsChecked = normalized.HomePage == IslandHomePage.Chat;
            HomeNotifications.IsChecked = normalized.HomePage == IslandHomePage.Notifications;
            Battery30.IsChecked = normalized.BatteryInterval == BatteryCheckInterval.Seconds30;
            Battery1.IsChecked = normalized.BatteryInterval == BatteryCheckInterval.Minute1;
            Battery5.IsChecked = normalized.BatteryInterval == BatteryCheckInterval.Minutes5;
            BuildAccentSwatches(normalized.AccentColor);
            MochiToggle.IsChecked = normalized.MochiEnabled;
            ReducedMotionToggle.IsChecked = normalized.ReducedMotion;
            LevelOverlayToggle.IsChecked = normalized.ShowLevelOverlay;
            LevelDragToggle.IsChecked = normalized.AllowLevelDrag;
            HoverToggle.IsChecked = normalized.HoverToExpand;
            FullscreenToggle.IsChecked = normalized.HideOnFullscreen;
            AutoUpdateToggle.IsChecked = normalized.AutoUpdateCheck;
            ChatToggle.IsChecked = normalized.ChatEnabled;
            ChatAiToggle.IsChecked = normalized.ChatAiEnabled;
            ChatUrlBox.Text = normalized.ChatServerUrl;
            // Every load hides the secret again. The hidden flag, the visible editor and the
            // button caption are reset together so they cannot disagree.
            _chatTokenVisible = false;
            ChatTokenPlain.Visibility = Visibility.Collapsed;
            ChatTokenBox.Visibility = Visibility.Visible;
            ChatTokenReveal.Content = "Lihat";
            // Both editors get the same value. Whichever one is visible later, ReadControls and
            // the reveal toggle read a consistent secret.
            ChatTokenBox.Password = normalized.ChatToken;
            ChatTokenPlain.Text = normalized.ChatToken;
            UpdateChatHint(normalized.ChatEnabled, normalized.ChatServerUrl);
            UpdateChatAiSettingsHint(normalized);
            AiGatewayUrlBox.Text = normalized.AiGatewayUrl;
            _gatewayKeyVisible = false;
            AiGatewayKeyPlain.Visibility = Visibility.Collapsed;
            AiGatewayKeyBox.Visibility = Visibility.Visible;
            AiGatewayKeyReveal.Content = "Lihat";
            AiGatewayKeyBox.Password = normalized.AiGatewayApiKey;
            AiGatewayKeyPlain.Text = normalized.AiGatewayApiKey;
            AiGatewayModelBox.Text = normalized.AiGatewayModel;
            UpdateAiGatewayHint(normalized);
            // Autostart is read from the system, not from the settings record, so the toggle shows
            // what the system actually has.
            AutoStartToggle.IsChecked = AutoStart.IsEnabled();
            PaletteBlack.IsChecked = normalized.MochiPalette == MochiPaletteChoice.Black;
            PaletteCream.IsChecked = normalized.MochiPalette == MochiPaletteChoice.Cream;
            DensityCompact.IsChecked = normalized.Density == IslandDensity.Compact;
            DensityComfortable.IsChecked = normalized.Density == IslandDensity.Comfortable;
            DensityAired.IsChecked = normalized.Density == IslandDensity.Aired;
            TaskbarDefault.IsChecked = normalized.TaskbarStyle == TaskbarStyleMode.Default;
            TaskbarClear.IsChecked = normalized.TaskbarStyle == TaskbarStyleMode.Clear;
            TaskbarBlur.IsChecked = normalized.TaskbarStyle == TaskbarStyleMode.Blur;
            ClipboardSlider.Value = normalized.ClipboardCapacity;
            ClipboardValue.Text = normalized.ClipboardCapacity.ToString();
            ClipboardCountHint.Text = "Jumlah salinan yang disimpan (3–20).";
            UpdateAutoStartHint(AutoStart.IsEnabled());
            UpdateTaskbarHint();
            UpdateStatus();

            // Setting this can raise Checked, and so OnFullAccessChecked. The loading guard keeps
            // the warning dialog from appearing during a load.
            FullAccessToggle.IsChecked = normalized.ChatAiFullAccess;
            FullAccessLockToggle.IsChecked = normalized.ChatAiFullAccessAskLock;
            // Called here as well as on activation, because the status text depends on the toggle
            // value just set.
            RefreshFullAccessUi();
            BuildAgentPermissions();

            VersionHint.Text = "versi " + VersionText() + " · " + Environment.OSVersion.VersionString;
        }
        finally
        {
            _loading = false;
        }
    }

    /// <summary>
    ///     Called when settings change from outside this window. Without this, an ordinary
    ///     control change written from here would save the stale values the window was
    ///     opened with over the newer ones.
    /// </summary>
    public void SyncFromApp(IslandSettings values)
    {
        // Record equality compares every field. An identical snapshot skips the reload, so the
        // user's caret and focus are not disturbed.
        if (values == _settings)
            return;
        // _settings is replaced before LoadInto. Any handler that does run afterwards then builds
        // on the newer values, not the ones the window opened with.
        _settings = values;
        LoadInto(values);
    }

    private void OnSettingsChanged(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        Commit(ReadControls().Normalized());
    }

    /// <summary>
    /// Starts from _settings with a with-expression. Fields that have no control in this method,
    /// such as the accent colour, the gateway fields and autostart, carry over unchanged. The ??
    /// fallbacks only matter for an indeterminate check box; most pick the option's default, but
    /// hover, level drag and the full-access lock fall back to off although they default to on.
    /// </summary>
    private IslandSettings ReadControls() =>
        _settings with
        {
            IslandSize = ReadIslandSize(),
            SpringAnimation = SpringToggle.IsChecked ?? true,
            RimLight = RimToggle.IsChecked ?? true,
            BlinkEyes = BlinkToggle.IsChecked ?? true,
            MessageAlert = MessageAlertToggle.IsChecked ?? true,
            NotificationSound = NotificationSoundToggle.IsChecked ?? true,
            HomePage = ReadHomePage(),
            MochiEnabled = MochiToggle.IsChecked ?? true,
            MochiPalette = PaletteCream.IsChecked == true
                ? MochiPaletteChoice.Cream
                : MochiPaletteChoice.Black,
            BatteryInterval = ReadBatteryInterval(),
            ReducedMotion = ReducedMotionToggle.IsChecked ?? false,
            ShowLevelOverlay = LevelOverlayToggle.IsChecked ?? true,
            AllowLevelDrag = LevelDragToggle.IsChecked ?? false,
            HoverToExpand = HoverToggle.IsChecked ?? false,
            HideOnFullscreen = FullscreenToggle.IsChecked ?? true,
            ClipboardCapacity = (int)Math.Round(ClipboardSlider.Value),
            ChatEnabled = ChatToggle.IsChecked ?? false,
            ChatAiEnabled = ChatAiToggle.IsChecked ?? false,
            ChatAiFullAccess = FullAccessToggle.IsChecked ?? false,
            ChatAiFullAccessAskLock = FullAccessLockToggle.IsChecked ?? false,
            ChatServerUrl = ChatUrlBox.Text,
            ChatToken = _chatTokenVisible ? ChatTokenPlain.Text : ChatTokenBox.Password,
            AutoUpdateCheck = AutoUpdateToggle.IsChecked ?? true,
            Density = ReadDensity(),
            TaskbarStyle = ReadTaskbarStyle()
        };

    /// <summary>
    ///     Says where Chat AI gets its model from: the own gateway, the server, or
    ///     nowhere yet.
    /// </summary>
    private void UpdateChatAiSettingsHint(IslandSettings settings)
    {
        if (ChatAiSettingsHint is null) return;
        if (!settings.ChatAiEnabled)
        {
            ChatAiSettingsHint.Text = "Chat AI nonaktif.";
            return;
        }
        // Own gateway wins when all three fields are filled and the address is HTTPS (or
        // localhost); the agent ignores a plain HTTP gateway, as the gateway hint says.
        if (settings.AiGatewayUrl.Length > 0 && settings.AiGatewayApiKey.Length > 0 && settings.AiGatewayModel.Length > 0
            && IslandSettings.IsSecureServerUrl(settings.AiGatewayUrl))
        {
            ChatAiSettingsHint.Text = "Memakai gateway sendiri: " + settings.AiGatewayModel +
                                      ". Klik Mochi saat island diam untuk membuka chat.";
            return;
        }
        ChatAiSettingsHint.Text = string.IsNullOrEmpty(settings.ChatServerUrl)
            ? "Isi alamat server di bagian Chat, atau isi Base URL + API key + model di seksi AI Agent di bawah, lalu klik Mochi saat island diam."
            : "Kunci AI dan model diatur di server, kecuali seksi AI Agent di bawah diisi. Klik Mochi saat island diam untuk membuka chat.";
    }

    /// <summary>
    ///     An address cannot be tried on every keystroke the way volume is: it is
    ///     saved when the field loses focus or Enter is pressed, and normalized then
    ///     too.
    /// </summary>
    private void OnChatUrlChanged(object sender, RoutedEventArgs e)
    {
        if (_loading)
            return;
        // Only the three chat fields are taken from the controls. Everything else comes from
        // _settings, so a URL edit never drags other unsaved control state along.
        var changed = (_settings with
        {
            ChatEnabled = ChatToggle.IsChecked ?? false,
            ChatServerUrl = ChatUrlBox.Text,
            ChatToken = _chatTokenVisible ? ChatTokenPlain.Text : ChatTokenBox.Password
        }).Normalized();
        // The normalized address is written back under the guard. The field then shows what was
        // actually saved, and the write itself is not treated as a new edit.
        _loading = true;
        ChatUrlBox.Text = changed.ChatServerUrl;
        _loading = false;
        // The hint is updated before Commit. It is refreshed even when Commit finds nothing
        // changed and returns early.
        UpdateChatHint(changed.ChatEnabled, changed.ChatServerUrl);
        Commit(changed);
    }

    private void OnChatUrlKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
            return;
        // Enter reuses the lost-focus path, so both ways of finishing an edit save identically.
        // Handled stops the key from reaching the box.
        OnChatUrlChanged(sender, new RoutedEventArgs());
        e.Handled = true;
    }

    private void OnToggleChatTokenVisibility(object sender, RoutedEventArgs e)
    {
        _chatTokenVisible = !_chatTokenVisible;
        if (_chatTokenVisible)
        {
            // Copied before the swap, so the newly visible editor shows the current secret rather
            // than a stale one.
            ChatTokenPlain.Text = ChatTokenBox.Password;
            ChatTokenPlain.Visibility = Visibility.Visible;
            ChatTokenBox.Visibility = Visibility.Collapsed;
            ChatTokenReveal.Content = "Sembunyikan";
            ChatTokenPlain.Focus();
            ChatTokenPlain.CaretIndex = ChatTokenPlain.Text.Length;
            return;
        }
        // The reverse copy, so edits made in the plain box are kept when it is hidden again.
        ChatTokenBox.Password = ChatTokenPlain.Text;
        ChatTokenPlain.Visibility = Visibility.Collapsed;
        ChatTokenBox.Visibility = Visibility.Visible;
        ChatTokenReveal.Content = "Lihat";
        ChatTokenBox.Focus();
    }

    /// <summary>
    ///     Sends one small request to the gateway typed in the fields, without saving
    ///     anything, and shows whether it answered.
    /// </summary>
    private async void OnTestAiGateway(object sender, RoutedEventArgs e)
    {
        var url = AiGatewayUrlBox.Text.Trim();
        // The key is read from whichever editor is visible, because only that one holds the latest
        // typing.
        var key = (_gatewayKeyVisible ? AiGatewayKeyPlain.Text : AiGatewayKeyBox.Password).Trim();
        var model = AiGatewayModelBox.Text.Trim();
        AiGatewayTestResult.Visibility = Visibility.Visible;
        // The result line is made visible first, so each early return below still shows its
        // message.
        if (url.Length == 0 || key.Length == 0 || model.Length == 0)
        {
            AiGatewayTestResult.Text = "Isi Base URL, API key, dan model dulu.";
            return;
        }
        // The HTTPS check comes before any parsing or request, so a key is never sent to a plain
        // HTTP address, not even once for a test.
        if (!IslandSettings.IsSecureServerUrl(url))
        {
            AiGatewayTestResult.Text =
                "Alamat memakai HTTP, bukan HTTPS. Kunci akan dikirim tanpa perlindungan, jadi tes ini tidak dijalankan.";
            return;
        }
        if (!Uri.TryCreate(url, UriKind.Absolute, out var endpoint))
        {
            AiGatewayTestResult.Text = "Base URL bukan alamat yang sah.";
            return;
        }
        // Disabling the button prevents overlapping probes. The finally block re-enables it on
        // success, failure or exception.
        AiGatewayTestButton.IsEnabled = false;
        AiGatewayTestResult.Text = "Menguji…";
        try
        {
            // Nothing is committed here. The probe uses the typed values even if they were never
            // saved. ConfigureAwait(true) resumes on the UI thread, which the control writes below
            // require.
            var result = await AiGatewayClient.ProbeAsync(endpoint, key, model, CancellationToken.None)
                .ConfigureAwait(true);
            // Foreground is set on every outcome, so a red result from an earlier run does not
            // linger over a success.
            AiGatewayTestResult.Foreground = new SolidColorBrush(result.Ok
                ? Color.FromRgb(0x33, 0xE0, 0x7A)
                : Color.FromRgb(0xFF, 0x6B, 0x6B));
            AiGatewayTestResult.Text = result.Message;
        }
        catch (Exception ex)
        {
            AiGatewayTestResult.Foreground = new SolidColorBrush(Color.FromRgb(0xFF, 0x6B, 0x6B));
            AiGatewayTestResult.Text = "Tes gagal: " + ex.Message;
        }
        finally
        {
            AiGatewayTestButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Same reveal rule as <see cref="OnToggleChatTokenVisibility" />: one logical key,
    /// two editors, the plain one shown only while revealed — and keyboard focus
    /// follows the visible editor.
    /// </summary>
    private void OnToggleAiGatewayKeyVisibility(object sender, RoutedEventArgs e)
    {
        _gatewayKeyVisible = !_gatewayKeyVisible;
        if (_gatewayKeyVisible)
        {
            AiGatewayKeyPlain.Text = AiGatewayKeyBox.Password;
            AiGatewayKeyPlain.Visibility = Visibility.Visible;
            AiGatewayKeyBox.Visibility = Visibility.Collapsed;
            AiGatewayKeyReveal.Content = "Sembunyikan";
            AiGatewayKeyPlain.Focus();
            AiGatewayKeyPlain.CaretIndex = AiGatewayKeyPlain.Text.Length;
            return;
        }
        AiGatewayKeyBox.Password = AiGatewayKeyPlain.Text;
        AiGatewayKeyPlain.Visibility = Visibility.Collapsed;
        AiGatewayKeyBox.Visibility = Visibility.Visible;
        AiGatewayKeyReveal.Content = "Lihat";
        AiGatewayKeyBox.Focus();
    }

    private void OnAiGatewayChanged(object sender, RoutedEventArgs e)
    {
        if (_loading)
            return;
        // Same pattern as the chat URL: only the gateway fields come from the controls. Only the
        // URL box is rewritten, because the other two are shown as typed.
        var changed = (_settings with
        {
            AiGatewayUrl = AiGatewayUrlBox.Text,
            AiGatewayApiKey = _gatewayKeyVisible ? AiGatewayKeyPlain.Text : AiGatewayKeyBox.Password,
            AiGatewayModel = AiGatewayModelBox.Text
        }).Normalized();
        _loading = true;
        AiGatewayUrlBox.Text = changed.AiGatewayUrl;
        _loading = false;
        UpdateAiGatewayHint(changed);
        Commit(changed);
    }

    private void OnAiGatewayKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
            return;
        OnAiGatewayChanged(sender, new RoutedEventArgs());
        e.Handled = true;
    }

    /// <summary>
    /// "All three or none": a half-filled gateway names the missing field, and a
    /// gateway on a plain HTTP address is named as not in use.
    /// </summary>
    private void UpdateAiGatewayHint(IslandSettings settings)
    {
        // The hint may be called while InitializeComponent is still creating named elements, when
        // this one can still be null.
        if (AiGatewayHint is null) return;
        // Checks run in a fixed order: all empty, then each missing field, then the HTTP check.
        // The HTTP warning only appears once all three fields are filled.
        if (settings.AiGatewayUrl.Length == 0 && settings.AiGatewayApiKey.Length == 0 && settings.AiGatewayModel.Length == 0)
        {
            AiGatewayHint.Text =
                "Kosong: agent memakai server LOKA. Isi ketiganya untuk memakai gateway sendiri.";
            return;
        }
        if (settings.AiGatewayUrl.Length == 0)
        {
            AiGatewayHint.Text = "Base URL belum diisi.";
            return;
        }
        if (settings.AiGatewayApiKey.Length == 0)
        {
            AiGatewayHint.Text = "API key belum diisi.";
            return;
        }
        if (settings.AiGatewayModel.Length == 0)
        {
            AiGatewayHint.Text = "Model belum diisi.";
            return;
        }
        if (!IslandSettings.IsSecureServerUrl(settings.AiGatewayUrl))
        {
            AiGatewayHint.Text =
                "Base URL memakai HTTP, bukan HTTPS. API key bisa dibaca orang lain di jaringan. " +
                "Agent tidak memakai gateway ini sampai alamatnya diganti HTTPS (atau localhost).";
            return;
        }
        AiGatewayHint.Text = $"Siap: agent akan memakai {settings.AiGatewayModel} di {settings.AiGatewayUrl}.";
    }

    private void UpdateChatHint(bool enabled, string url)
    {
        // Order matters. A disabled chat reports only that, whatever the address is.
        if (!enabled)
        {
            ChatHint.Text = "Chat nonaktif.";
            return;
        }
        if (string.IsNullOrEmpty(url))
        {
            ChatHint.Text = "Alamat kosong: kartu chat hanya menampilkan keadaan kosong.";
            return;
        }
        // Say it here: with chat plainly on, a plain HTTP address would otherwise look
        // like a broken server.
        if (!IslandSettings.IsSecureServerUrl(url))
        {
            ChatHint.Text =
                "Alamat ini memakai HTTP, bukan HTTPS. Token dan isi chat bisa dibaca " +
                "orang lain di jaringan. Chat dimatikan sampai alamat diganti HTTPS (atau localhost).";
            return;
        }
        ChatHint.Text = "Tersambung ulang otomatis bila server sempat mati.";
    }

    /// <summary>
    /// A radio group with none checked falls back to its middle option, Comfortable here. The same
    /// holds for size and battery interval, and Music is the home page fallback.
    /// </summary>
    private IslandDensity ReadDensity() => DensityCompact.IsChecked == true
        ? IslandDensity.Compact
        : DensityAired.IsChecked == true
            ? IslandDensity.Aired
            : IslandDensity.Comfortable;

    private IslandSizeChoice ReadIslandSize() => SizeSmall.IsChecked == true
        ? IslandSizeChoice.Small
        : SizeLarge.IsChecked == true
            ? IslandSizeChoice.Large
            : IslandSizeChoice.Medium;

    private IslandHomePage ReadHomePage() => HomeChat.IsChecked == true
        ? IslandHomePage.Chat
        : HomeNotifications.IsChecked == true
            ? IslandHomePage.Notifications
            : IslandHomePage.Music;

    private BatteryCheckInterval ReadBatteryInterval() => Battery30.IsChecked == true
        ? BatteryCheckInterval.Seconds30
        : Battery5.IsChecked == true
            ? BatteryCheckInterval.Minutes5
            : BatteryCheckInterval.Minute1;

    private void BuildAccentSwatches(string activeHex)
    {
        // Swatches are rebuilt rather than restyled. Rebuilding is the only place the active
        // border is decided.
        AccentSwatches.Children.Clear();
        (string hex, string label)[] presets =
        {
            ("#58A6FF", "Biru"),
            ("#F5F1E8", "Krem"),
            ("#B18CFF", "Ungu")
        };
        foreach (var (hex, label) in presets)
        {
            // Matching ignores case, so "#58a6ff" still marks Blue as active. A colour outside the
            // presets leaves every swatch unmarked.
            var active = string.Equals(activeHex, hex, StringComparison.OrdinalIgnoreCase);
            var swatch = new System.Windows.Controls.Border
            {
                Width = 20,
                Height = 20,
                CornerRadius = new CornerRadius(10),
                Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex)),
                BorderBrush = active ? Brushes.White : Brushes.Transparent,
                BorderThickness = new Thickness(2),
                Margin = new Thickness(8, 0, 0, 0),
                Cursor = Cursors.Hand,
                ToolTip = label
            };
            swatch.MouseLeftButtonDown += (_, e) =>
            {
                // Handled stops the click from bubbling to parent elements.
                e.Handled = true;
                if (_loading) return;
                // The normalized value, not the raw preset, decides which swatch is marked. This
                // covers the case where Normalized changes the colour.
                var next = (_settings with { AccentColor = hex }).Normalized();
                _loading = true;
                // The rebuild removes the swatch whose handler is running. That is harmless,
                // because the handler captured hex and the rebuild happens under the guard.
                BuildAccentSwatches(next.AccentColor);
                _loading = false;
                Commit(next);
            };
            AccentSwatches.Children.Add(swatch);
        }
    }

    private TaskbarStyleMode ReadTaskbarStyle() => TaskbarClear.IsChecked == true
        ? TaskbarStyleMode.Clear
        : TaskbarBlur.IsChecked == true
            ? TaskbarStyleMode.Blur
            : TaskbarStyleMode.Default;

    private void Commit(IslandSettings next)
    {
        // Record equality makes repeated events, such as a radio button's Checked firing when it
        // was already checked, a no-op. Nothing is applied and the footer is left alone.
        if (next == _settings) return;
        _settings = next;
        // _settings is updated before _apply, so any sync the callback triggers compares against
        // the new value and stops at SyncFromApp's equality check.
        _apply(next);
        UpdateChatAiSettingsHint(next);
        UpdateTaskbarHint();
        FooterStatus.Text = "Tersimpan";
    }

    /// <summary>
    /// Lists every agent permission that has been granted — one row per scope, with
    /// its own revoke button.
    /// </summary>
    private void BuildAgentPermissions()
    {
        if (AgentPermissionList is null)
            return;
        AgentPermissionList.Children.Clear();
        // The store is reloaded on every rebuild, so grants made elsewhere while the window was
        // open appear on the next activation.
        var grants = AgentPermissionStore.Load().All;
        AgentPermissionEmpty.Visibility = grants.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        AgentPermissionClearButton.Visibility = grants.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        foreach (var permission in grants)
            AgentPermissionList.Children.Add(BuildAgentPermissionRow(permission));
    }

    private UIElement BuildAgentPermissionRow(AgentPermission permission)
    {
        var row = new Grid { Margin = new Thickness(0, 0, 0, 6) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var text = new StackPanel { Margin = new Thickness(0, 0, 12, 0) };
        text.Children.Add(new TextBlock
        {
            Text = permission.Label.Length > 0 ? permission.Label : AgentConsent.Display(permission.Scope),
            TextWrapping = TextWrapping.Wrap,
            FontSize = 12.5,
            Foreground = new SolidColorBrush(Color.FromRgb(0xEB, 0xEF, 0xED))
        });
        text.Children.Add(new TextBlock
        {
            Text = $"{permission.Scope} · sejak {permission.GrantedAt.ToLocalTime():d MMM yyyy}",
            TextWrapping = TextWrapping.Wrap,
            FontSize = 10.5,
            Foreground = new SolidColorBrush(Color.FromArgb(0x66, 0xEF, 0xED, 0xE8)),
            Margin = new Thickness(0, 2, 0, 0)
        });
        Grid.SetColumn(text, 0);
        row.Children.Add(text);

        var revoke = new System.Windows.Controls.Button
        {
            Content = "Cabut",
            Style = (Style)FindResource("GhostButton"),
            Padding = new Thickness(10, 4, 10, 4),
            FontSize = 11.5,
            VerticalAlignment = VerticalAlignment.Center,
            Tag = permission.Scope
        };
        revoke.Click += OnRevokeAgentPermission;
        Grid.SetColumn(revoke, 1);
        row.Children.Add(revoke);
        return row;
    }

    private void OnRevokeAgentPermission(object sender, RoutedEventArgs e)
    {
        if (sender is not System.Windows.Controls.Button { Tag: string scope })
            return;
        // When Revoke returns false the list is not redrawn and the footer stays as it was.
        if (!AgentPermissionStore.Revoke(scope))
            return;
        BuildAgentPermissions();
        FooterStatus.Text = "Izin dicabut";
    }

    /// <summary>
    ///     The moment the toggle turns on. The warning has to land here, while the
    ///     permission is being granted: once full access is set, the prompts for each
    ///     action no longer appear.
    /// </summary>
    private void OnFullAccessChecked(object sender, RoutedEventArgs e)
    {
        if (_loading)
            return;
        // Declining unticks the box under the guard. Unchecked is wired to OnSettingsChanged, so
        // without the guard it would run a commit.
        if (!ConfirmFullAccessWarning())
        {
            _loading = true;
            FullAccessToggle.IsChecked = false;
            _loading = false;
            return;
        }
        // The commit happens only after the user has confirmed.
        OnSettingsChanged(sender, e);
        RefreshFullAccessUi();
    }

    private bool ConfirmFullAccessWarning() =>
        MessageBox.Show(this,
            "Saat mode ini aktif, Mochi menjalankan tindakan yang biasanya meminta izin — " +
            "membuka tautan, membuka folder, menyalin teks — tanpa bertanya lebih dulu.\n\n" +
            "Risikonya: teks yang ditempel dari sumber lain bisa berisi instruksi tersembunyi " +
            "yang memicu tindakan itu. Validasi tautan dan penyaring teks tetap berjalan, " +
            "tetapi pertanyaan izinnya hilang.\n\nAktifkan?",
            "Mode Akses Penuh",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning,
            MessageBoxResult.No) == MessageBoxResult.Yes;

    /// <summary>
    ///     Turning the session switch on re-warns, the same as the persistent toggle.
    ///     Turning it off is immediate — it is the safer direction.
    /// </summary>
    private void OnSessionFullAccessClick(object sender, RoutedEventArgs e)
    {
        // The session flag lives in AgentPermissionStore, not in IslandSettings. It is never
        // written to the settings file, and the persistent toggle leaves it alone.
        if (!AgentPermissionStore.SessionFullAccess)
        {
            if (!ConfirmFullAccessWarning())
                return;
            AgentPermissionStore.SessionFullAccess = true;
        }
        else
        {
            AgentPermissionStore.SessionFullAccess = false;
        }
        RefreshFullAccessUi();
    }

    /// <summary>
    ///     Shows the persistent and session halves of full access. Refreshed on every
    ///     window activation, since either half can change while this window is open.
    /// </summary>
    private void RefreshFullAccessUi()
    {
        if (SessionFullAccessButton is null || FullAccessStatus is null)
            return;
        var session = AgentPermissionStore.SessionFullAccess;
        // The null-conditional covers calls made before the toggle exists. A missing toggle counts
        // as off.
        var persistent = FullAccessToggle?.IsChecked ?? false;
        SessionFullAccessButton.Content = session ? "Matikan mode sesi" : "Aktifkan untuk sesi ini";
        FullAccessStatus.Text = (persistent, session) switch
        {
            (true, true) => "Aktif — selalu dan sesi ini",
            (true, false) => "Aktif — selalu",
            (false, true) => "Aktif — sesi ini saja",
            _ => "Nonaktif"
        };
    }

    private void OnClearAgentPermissions(object sender, RoutedEventArgs e)
    {
        // The count is read fresh so the dialog names the current number. When there is nothing to
        // clear, no dialog appears.
        var count = AgentPermissionStore.Load().Count;
        if (count == 0)
            return;
        if (MessageBox.Show(this,
                $"Cabut {count} izin? Mochi akan bertanya lagi sebelum melakukan semuanya.",
                "Cabut semua izin",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question,
                MessageBoxResult.No) != MessageBoxResult.Yes)
        {
            return;
        }
        AgentPermissionStore.Clear();
        BuildAgentPermissions();
        FooterStatus.Text = "Semua izin dicabut";
    }

    private void OnClipboardCapacityChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (ClipboardValue is null) return; // fires during construction
        var capacity = (int)Math.Round(e.NewValue);
        ClipboardValue.Text = capacity.ToString();
        // The number label follows the slider even during loading. Only the commit is suppressed.
        if (_loading) return;
        // Rounding matches ReadControls, so both paths give the same capacity. For example, 7.6
        // becomes 8.
        Commit((_settings with { ClipboardCapacity = capacity }).Normalized());
    }

    private void OnAutoStartChanged(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        var want = AutoStartToggle.IsChecked == true;
        // SetEnabled reports whether the write went through. The toggle then tracks the system,
        // not the user's wish.
        var confirmed = AutoStart.SetEnabled(want);
        _autoStartDenied = !confirmed;
        if (!confirmed)
        {
            // Revert the toggle but keep the message visible — the user needs to know
            // the system stopped the write.
            var actual = AutoStart.IsEnabled();
            // The toggle is reverted under the guard, because the revert would raise Checked or
            // Unchecked and call this method again.
            _loading = true;
            AutoStartToggle.IsChecked = actual;
            _loading = false;
            UpdateAutoStartHint(actual);
            UpdateStatus();
            FooterStatus.Text = "Auto-start ditolak sistem";
            return;
        }
        UpdateAutoStartHint(want);
        UpdateStatus();
        // This path bypasses Commit. _settings and _apply are updated directly, and the AutoStart
        // field is recorded even though the registry is the source of truth.
        var next = (_settings with { AutoStart = want }).Normalized();
        _settings = next;
        _apply(next);
        FooterStatus.Text = "Tersimpan";
    }

    private void UpdateAutoStartHint(bool enabled)
    {
        // An enabled entry can point at a different executable. That case gets its own message
        // instead of a plain "active".
        if (enabled && !AutoStart.PointsToCurrentExecutable())
        {
            AutoStartHint.Text = "Aktif, tapi entri registry menunjuk lokasi lain. " +
                                 "Nyalakan ulang sakelar ini untuk memperbarui path.";
            return;
        }
        AutoStartHint.Text = enabled
            ? "Aktif. Island akan muncul saat Anda login."
            : "Menulis satu entri di registry pengguna (HKCU).";
    }

    private void UpdateStatus()
    {
        StatusText.Text = "versi " + VersionText() + " · " + Environment.OSVersion.VersionString;
        AutoStartStatusText.Text = "autostart: " + AutoStart.Describe() +
                                   (_autoStartDenied ? " · DITOLAK" : string.Empty);
        SavePathText.Text = ShortSettingsPath();
    }

    public void AttachTaskbarStatus(Func<TaskbarEffectStatus> status)
    {
        _taskbarStatus = status;
        UpdateTaskbarHint();
    }

    private void UpdateTaskbarHint()
    {
        if (TaskbarHint is null) return;
        // The hint stays empty until a status provider is attached.
        TaskbarHint.Text = _taskbarStatus is null ? string.Empty : _taskbarStatus().Describe();
    }

    private static string VersionText() =>
        typeof(SettingsWindow).Assembly.GetName().Version?.ToString(3) ?? "?";

    private static string ShortSettingsPath() =>
        // %LocalAppData% is the documented, user-facing location; the full path contains
        // the Windows username and this string is displayed rather than read from disk.
        @"%LOCALAPPDATA%\DynamicIsland\settings.json";

    private void OnOpenLogFolder(object sender, RoutedEventArgs e)
    {
        try
        {
            var folder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DynamicIsland");
            Directory.CreateDirectory(folder);
            Process.Start(new ProcessStartInfo { FileName = folder, UseShellExecute = true });
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or
                                   System.ComponentModel.Win32Exception)
        {
            FooterStatus.Text = "Folder log tidak bisa dibuka";
            Log.Warn("Membuka folder log gagal: " + ex.Message);
        }
    }

    /// <summary>
    /// Puts a compact, non-secret snapshot on the clipboard for a bug report.
    /// </summary>
    private void OnCopyDiagnostics(object sender, RoutedEventArgs e)
    {
        try
        {
            var report = new System.Text.StringBuilder();
            report.AppendLine("LOKA — ringkasan diagnosa");
            report.AppendLine($"versi      : {VersionText()}");
            report.AppendLine($"sistem     : {Environment.OSVersion.VersionString}");
            report.AppendLine($"executable : {AutoStart.ExecutablePath()}");
            report.AppendLine($"autostart  : {AutoStart.Describe()}");
            report.AppendLine($"settings   : {AppSettings.Path}");
            report.AppendLine($"nilai      : {DescribeSettings(_settings)}");
            Clipboard.SetText(report.ToString());
            FooterStatus.Text = "Ringkasan disalin ke clipboard";
        }
        catch (Exception ex) when (ex is System.Runtime.InteropServices.COMException or
                                   System.Runtime.InteropServices.ExternalException or
                                   InvalidOperationException)
        {
            // The clipboard is held by another application — the user can just press again.
            FooterStatus.Text = "Clipboard sedang dipakai aplikasi lain";
            Log.Warn("Menyalin diagnosa gagal: " + ex.Message);
        }
    }

    private static string DescribeSettings(IslandSettings settings) =>
        $"palette={settings.MochiPalette} mochi={settings.MochiEnabled} density={settings.Density} " +
        $"levelOverlay={settings.ShowLevelOverlay} allowDrag={settings.AllowLevelDrag} " +
        $"reducedMotion={settings.ReducedMotion} hover={settings.HoverToExpand} " +
        $"hideFullscreen={settings.HideOnFullscreen} clipboard={settings.ClipboardCapacity} " +
        $"autoStart={settings.AutoStart}";

    /// <summary>
    /// Pins the window to the work area of its own monitor — the full settings list is
    /// taller than a small laptop display, so its height is capped and the scroll area
    /// takes the rest.
    ///
    /// WorkingArea is in physical pixels while Left/Top/MaxHeight/ActualHeight are
    /// device-independent, so the work area is divided by the window's DPI scale first.
    /// </summary>
    private void FitToWorkArea()
    {
        var screen = System.Windows.Forms.Screen.FromHandle(new System.Windows.Interop.WindowInteropHelper(this).Handle);
        if (screen is null) return;
        var target = PresentationSource.FromVisual(this)?.CompositionTarget;
        // M11 is the horizontal device scale. At 150 % it is 1.5, so a working area 1080 pixels
        // tall becomes 720 device-independent units.
        var scale = target is null ? 1.0 : target.TransformToDevice.M11;
        if (scale <= 0) scale = 1.0;

        // Device-independent copies of the work area's edges.
        var workTop = screen.WorkingArea.Top / scale;
        var workHeight = screen.WorkingArea.Height / scale;
        var workLeft = screen.WorkingArea.Left / scale;
        var workWidth = screen.WorkingArea.Width / scale;

        // 24 top + 56 dock line are the island's own territory; 48 clears the bottom.
        // On a screen too short for that, only the bottom clearance is kept and the window starts
        // at the top of the work area.
        const double topClearance = 24 + 56;
        const double bottomClearance = 48;
        // Example for a work area 720 units tall: cap = 720 − 48 − 56 = 616. For a work area 300
        // units tall, 196 is below 240, so the cap becomes 300 − 48 = 252. MaxHeight is never
        // below 240.
        var capHeight = workHeight - bottomClearance - 56;
        var clearance = topClearance;
        if (capHeight < 240)
        {
            capHeight = workHeight - bottomClearance;
            clearance = 0;
        }
        MaxHeight = Math.Max(240, capHeight);
        // UpdateLayout forces a measure with the new MaxHeight, so ActualHeight below reflects the
        // cap. Before the first layout it can still be 0, so MaxHeight is used instead.
        UpdateLayout();
        var height = ActualHeight > 0 ? ActualHeight : MaxHeight;

        // Any space left under the cap is split evenly above and below. A window taller than the
        // cap is not pushed upward.
        Top = workTop + clearance + Math.Max(0, (capHeight - height) / 2);
        Left = workLeft + Math.Max(0, (workWidth - Width) / 2);

        // Briefly topmost to bring the window above the island.
        Topmost = true;
        Topmost = false;
        Activate();
        Log.Info($"[SETTINGS-POS] pos={Left:F0},{Top:F0} size={Width:F0}x{ActualHeight:F0}");
    }

    private void OnClose(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Starts a check. The result arrives later through ReportUpdateResult.
    /// </summary>
    private void OnCheckForUpdates(object sender, RoutedEventArgs e)
    {
        UpdateButton.Content = "Memeriksa...";
        UpdateButton.IsEnabled = false;
        UpdateCheckRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// "Atur ulang" with a confirmation: settings are written the moment a control
    /// changes, so this says what is reset and what is kept before doing it.
    /// </summary>
    private void OnResetAll(object sender, RoutedEventArgs e)
    {
        var stored = _settings.HasStoredSecrets;
        var detail = stored
            ? "Semua pengaturan kembali ke bawaan, termasuk token server dan API key gateway " +
              "yang tersimpan. Keduanya harus diisi ulang. Identitas instalasi dan izin " +
              "asisten yang sudah diingat tidak dihapus."
            : "Semua pengaturan kembali ke bawaan. Identitas instalasi dan izin asisten yang " +
              "sudah diingat tidak dihapus.";
        var answer = MessageBox.Show(this,
            $"{detail}\n\nLanjutkan?",
            "Atur Ulang Semua Pengaturan",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning,
            MessageBoxResult.No);
        if (answer != MessageBoxResult.Yes)
            return;
        // Commit runs first so _settings already holds the defaults. LoadInto then only refreshes
        // the controls, and its guard stops the loaded values from being committed a second time.
        var reset = _settings.ResetToDefaults();
        Commit(reset);
        LoadInto(reset);
        FooterStatus.Text = "Pengaturan dikembalikan ke bawaan";
    }

    /// <summary>
    /// Called back once the check finished: "update available" shows the Install
    /// button, everything else only updates the status line.
    /// </summary>
    public void ReportUpdateResult(string message, bool canInstall = false, bool busy = false)
    {
        // busy disables both buttons. A result with canInstall false hides Install again.
        UpdateButton.Content = busy ? "Memproses..." : "Cek pembaruan";
        UpdateButton.IsEnabled = !busy;
        InstallUpdateButton.Visibility = canInstall ? Visibility.Visible : Visibility.Collapsed;
        InstallUpdateButton.IsEnabled = !busy;
        FooterStatus.Text = message;
    }

    private void OnInstallUpdate(object sender, RoutedEventArgs e)
    {
        // Both buttons stay disabled until the owner answers through ReportUpdateResult.
        InstallUpdateButton.IsEnabled = false;
        UpdateButton.IsEnabled = false;
        FooterStatus.Text = "Menyiapkan unduhan…";
        InstallUpdateRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Selects an accent colour the same way a swatch click does, for verification runs.
    /// </summary>
    internal void SelectAccentForVerification(string hex)
    {
        // Follows the swatch click exactly, including the normalization and the guarded rebuild,
        // so verification exercises the same path.
        var next = (_settings with { AccentColor = hex }).Normalized();
        _loading = true;
        BuildAccentSwatches(next.AccentColor);
        _loading = false;
        Commit(next);
    }

    internal int AccentSwatchCount => AccentSwatches.Children.Count;
    internal IslandSettings SettingsForVerification => _settings;
    internal string AccentForVerification => _settings.AccentColor;

    /// <summary>
    ///     Dragging the header strip moves the borderless window; the rest of the
    ///     window keeps normal mouse input.
    /// </summary>
    private void OnHeaderDrag(object sender, MouseButtonEventArgs e)
    {
        // Only the left button starts a drag, because DragMove requires it to be pressed.
        if (e.ChangedButton != MouseButton.Left) return;
        try { DragMove(); }
        // DragMove throws when the mouse button is no longer down.
        catch (InvalidOperationException) { }
    }
}
