/*
 * Maps island events and shapes to the mochi's mood and eye colour, applies accent colours, and
 * wires provider and chat events into the overlay. It also drives the settings page, the update
 * row, the shelf page and the teleprompter page. Settings flow in through ApplySettings, and edits
 * on the page return through Commit, which reapplies them and raises SettingsChanged. A
 * _settingsLoading flag stops the page's own repopulation from committing again. Popup-opening
 * actions first collapse the island through CollapseForPopup or CollapseForSettingsPopup so the
 * expanded island does not cover the new window.
 */
using System.Diagnostics;
using System.IO;
using System.Media;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Interop;
using DynamicIsland.App.Services;
using DynamicIsland.Core.Settings;
using DynamicIsland.Core.State;
using DynamicIsland.Core.Events;
using DynamicIsland.Core.Chat;
using DynamicIsland.Core.Providers;
using DynamicIsland.Core.Robot;
using DynamicIsland.Core.Shelf;
using System.Runtime.InteropServices;
using System.Windows.Media.Effects;
using FontStretch = System.Windows.FontStretch;
using IOPath = System.IO.Path;
using Key = System.Windows.Input.Key;

namespace DynamicIsland.App.Views;

public partial class OverlayWindow
{
    /// <summary>Ekspresi mochi mengikuti konteks konten; saat tersembunyi selalu Sleepy.</summary>
    private void ApplyExpressionFor(IslandEvent? evt, IslandShape shape)
    {
        // Hidden always wins over event and shape. The event-based mood is used only when an
        // event exists; otherwise the mood follows the shape.
        var mood = shape == IslandShape.Hidden
            ? MochiMood.Sleepy
            : evt is not null
                ? MochiMoodMapper.FromEvent(evt)
                : MochiMoodMapper.FromShape(shape);
        // _mochi may be null. The mood is still computed because the eye colour below depends on
        // it.
        _mochi?.SetMood(mood);
        // Sleepy eyes get alpha 0xB0, so they are partly transparent. Every mood not listed here,
        // for example the default ones, gets plain white.
        var eyeColor = mood switch
        {
            MochiMood.Sleepy => Color.FromArgb(0xB0, 0xF5, 0xF1, 0xE8),
            MochiMood.Surprised => Color.FromRgb(0xF5, 0xA5, 0x24),
            MochiMood.Thinking => Color.FromRgb(0xF5, 0x48, 0x4D),
            MochiMood.Sad => Color.FromRgb(0xF5, 0xF1, 0xE8),
            _ => Colors.White
        };
        // One brush instance is shared by both eyes. Each eye is null-checked separately.
        var eyeBrush = new SolidColorBrush(eyeColor);
        if (PetEyeL is not null) PetEyeL.Background = eyeBrush;
        if (PetEyeR is not null) PetEyeR.Background = eyeBrush;
        // Bernapas kecuali saat tersembunyi.
        _mochi?.SetBreathing(shape != IslandShape.Hidden);
    }

    /// <summary>
    /// Recolours the accent pill and text for an event. It also refreshes the global accent fills,
    /// but only when the pill's colour actually changes.
    /// </summary>
    private void ApplyAccent(IslandEvent? evt)
    {
        // hex is the global accent. It is used for the fills and as the pill fallback.
        var hex = AccentColor;
        // Skips work only when the pill and text already show the accent this event asks for: its
        // own seven-character accent, or else the global accent.
        var pillHex = evt?.Accent is { Length: 7 } own ? own : hex;
        // The cache key is only the pill colour. For example, an event with "#FF0000" after
        // another "#FF0000" event returns here, even if the global accent changed in between.
        // ApplyAccentColor refreshes the fills on that path.
        if (_pillAccentHex == pillHex) return;
        _pillAccentHex = pillHex;
        _lastAccentHex = hex;
        // The progress fills always use the global accent, never the event's own accent.
        var color = IslandTheme.ParseAccent(hex);
        _accent = color;
        ApplyAccentBrush(color);
        var evtAccent = evt?.Accent;
        if (evtAccent is { Length: 7 })
        {
            var evtColor = IslandTheme.ParseAccent(evtAccent);
            // The pill background is the event colour at alpha 0x24, a faint tint. The text is the
            // same colour lightened 45% toward white.
            ExpandedAccentPill.Background = new SolidColorBrush(Color.FromArgb(0x24, evtColor.R, evtColor.G, evtColor.B));
            ExpandedAccentText.Foreground = new SolidColorBrush(Lighten(evtColor, 0.45));
        }
        else
        {
            ExpandedAccentPill.Background = new SolidColorBrush(Color.FromArgb(0x24, color.R, color.G, color.B));
            ExpandedAccentText.Foreground = new SolidColorBrush(Lighten(color, 0.45));
        }
    }

    /// <summary>
    /// Builds a left-to-right gradient from a fixed milk tone at offset 0 to the accent at offset
    /// 1. The single brush instance is assigned to all four fill bars.
    /// </summary>
    private void ApplyAccentBrush(Color accent)
    {
        var milk = Color.FromRgb(0xF5, 0xF1, 0xE8);
        var brush = new LinearGradientBrush
        {
            StartPoint = new Point(0, 0),
            EndPoint = new Point(1, 0)
        };
        brush.GradientStops.Add(new GradientStop(milk, 0));
        brush.GradientStops.Add(new GradientStop(accent, 1));
        MusicFill.Background = brush;
        LyricsFill.Background = brush;
        VolumeFill.Background = brush;
        BrightnessFill.Background = brush;
    }

    /// <summary>
    /// Updates the global accent state and the fills without touching the pill, the text or the
    /// _pillAccentHex cache.
    /// </summary>
    private void ApplyAccentColor(string hex)
    {
        var color = IslandTheme.ParseAccent(hex);
        _lastAccentHex = hex;
        _accent = color;
        ApplyAccentBrush(color);
    }

    /// <summary>
    /// Moves each channel toward 255 by the given fraction. For example, R = 64 with amount 0.45
    /// gives 64 + 191 × 0.45 = 149.95, which the byte cast truncates to 149. An amount of 0 leaves
    /// the colour unchanged, and 1 gives white.
    /// </summary>
    private static Color Lighten(Color color, double amount)
    {
        return Color.FromRgb(
            (byte)(color.R + (255 - color.R) * amount),
            (byte)(color.G + (255 - color.G) * amount),
            (byte)(color.B + (255 - color.B) * amount));
    }

    /// <summary>Pasang provider-provider nyata; sebelumnya ini harus lewat stdin (shim).</summary>
    public void AttachProviders(ProviderHost providers)
    {
        // Detaching first keeps a second attach from subscribing every handler twice. The lambdas
        // are stored in fields because removing them later needs the same delegate instances.
        DetachProviders();
        _providers = providers;
        // Album-art changes only matter while the music page can be seen, so they are ignored
        // unless the island is expanded.
        _mediaArtHandler = (_, _) => { if (_lastAppliedShape == IslandShape.Expanded) UpdateMusicPage(); };
        _notificationHandler = (_, _) =>
        {
            // The sound plays whatever the shape. Only the page refresh depends on the
            // notifications page being visible.
            if (NotificationSoundEnabled) PlayNotificationSound();
            if (_lastAppliedShape == IslandShape.Expanded && NotificationsPage.Visibility == Visibility.Visible)
                UpdateNotificationsPage();
        };
        _clipboardHandler = (_, _) => { if (_lastAppliedShape == IslandShape.Expanded && ClipboardPage.Visibility == Visibility.Visible) UpdateClipboardPage(); };
        _batteryHandler = (_, _) => RefreshBattery();
        _bluetoothBatteryHandler = (_, _) => RefreshBattery();
        providers.MediaArtChanged += _mediaArtHandler;
        providers.NotificationChanged += _notificationHandler;
        providers.ClipboardChanged += _clipboardHandler;
        // This handler is a method group rather than a stored lambda. DetachProviders removes it
        // the same way, because delegates with the same target and method compare equal.
        providers.LevelChanged += OnLevelChangedFromProvider;
        providers.BatteryChanged += _batteryHandler;
        providers.BluetoothBatteryChanged += _bluetoothBatteryHandler;
        // The immediate RefreshBattery shows a value without waiting for the first timer tick.
        StartBatteryTimer();
        RefreshBattery();
    }

    private void DetachProviders()
    {
        // With no provider host, no handler was ever subscribed. The handler fields are cleared
        // only on the path that unsubscribes them.
        if (_providers is null) return;
        if (_mediaArtHandler is not null) _providers.MediaArtChanged -= _mediaArtHandler;
        if (_notificationHandler is not null) _providers.NotificationChanged -= _notificationHandler;
        if (_clipboardHandler is not null) _providers.ClipboardChanged -= _clipboardHandler;
        if (_batteryHandler is not null) _providers.BatteryChanged -= _batteryHandler;
        if (_bluetoothBatteryHandler is not null) _providers.BluetoothBatteryChanged -= _bluetoothBatteryHandler;
        _providers.LevelChanged -= OnLevelChangedFromProvider;
        _mediaArtHandler = null;
        _notificationHandler = null;
        _clipboardHandler = null;
        _batteryHandler = null;
        _bluetoothBatteryHandler = null;
    }
    /// <summary>
    /// The mood is recorded in LastForcedMood even when no mochi exists yet.
    /// </summary>
    public void ForceMood(MochiMood mood)
    {
        _mochi?.SetMood(mood);
        LastForcedMood = mood;
    }

    /// <summary>Mood terakhir yang disetel lewat <see cref="ForceMood"/>. <c>null</c>
    /// bila belum pernah dipanggil.</summary>
    public MochiMood? LastForcedMood { get; private set; }

    /// <summary>
    /// Forwards the palette unchanged to SetMochiPalette.
    /// </summary>
    public void ForcePalette(MochiPalette palette) => SetMochiPalette(palette);

    /// <summary>Hubungkan server chat ke overlay. Pesan masuk akan muncul di card
    /// sekalipun LOKA sedang collapsed.</summary>
    public void AttachChat(ChatProvider chat)
    {
        // Re-attaching the same provider is a no-op. Without this check, its events would be
        // detached and subscribed again.
        if (ReferenceEquals(_chatServer, chat) && _chatHandler is not null) return;
        DetachChat();
        _chatServer = chat;
        chat.MessageArrived += ChatServer_MessageReceived;
        chat.ConnectionChanged += ChatServer_ConnectionChanged;
        // The tuple keeps the exact subscribed delegates, so DetachChat can remove them from the
        // server stored at that time.
        _chatHandler = (ChatServer_MessageReceived, ChatServer_ConnectionChanged);
    }

    private void DetachChat()
    {
        // If either the server or the stored handler pair is missing, there is nothing to
        // unsubscribe; only the handler field is reset.
        if (_chatServer is null || _chatHandler is not { } handler)
        {
            _chatHandler = null;
            return;
        }
        _chatServer.MessageArrived -= handler.Message;
        _chatServer.ConnectionChanged -= handler.Connection;
        _chatHandler = null;
    }

    /// <summary>
    /// Routes an incoming chat message by island shape. It is added to the notification list in any
    /// shape except Hidden, the open notifications page is refreshed, and a popup alert appears
    /// only in Idle.
    /// </summary>
    private void OnServerChatMessage(ChatMessage message)
    {
        // While hidden nothing is shown; the chat provider keeps the message for the notifications
        // page.
        if (_lastAppliedShape == IslandShape.Hidden) return;
        AddServerNotification(message);
        if (_lastAppliedShape == IslandShape.Expanded && NotificationsPage.Visibility == Visibility.Visible)
            UpdateNotificationsPage();
        // The alert appears only in the Idle shape. In expanded shape the message already shows on
        // the notifications page.
        if (!MessageAlertEnabled || _lastAppliedShape != IslandShape.Idle) return;
        // The title joins platform label and author with a middle dot. Discord messages use
        // Discord's blue, and all other platforms share a single second colour.
        ShowAlert(
            message.PlatformLabel + " · " + message.Author,
            message.Text,
            message.Platform == ChatPlatform.Discord ? Color.FromRgb(0x58, 0x65, 0xF2) : Color.FromRgb(0x22, 0x9E, 0xD9),
            autoHide: true);
    }

    /// <summary>
    /// Raised by Commit after the settings are applied locally, carrying the normalized copy.
    /// </summary>
    public event EventHandler<IslandSettings>? SettingsChanged;

    /// <summary>Pemohon menekan Pasang — App mengunduh dan menggantikan diri sendiri.</summary>
    public event EventHandler? InstallUpdateRequested;
    /// <summary>
    /// Raised by SettingsAll_Click only after the island has been collapsed.
    /// </summary>
    public event EventHandler? FullSettingsRequested;

    /// <summary>Terapkan settings ke seluruh state + visual. Dipanggil saat startup dan
    /// setiap kali user mengubah sesuatu di halaman Opsi.</summary>
    public void ApplySettings(IslandSettings settings)
    {
        // Every field below reads from the normalized copy, not from the argument.
        _settings = settings.Normalized();
        _springAnimation = _settings.SpringAnimation;
        // Reduced motion is on if either the user setting or ReducedMotionForced asks for it.
        _reducedMotion = _settings.ReducedMotion || ReducedMotionForced;
        _rimLight = _settings.RimLight;
        _blinkEyes = _settings.BlinkEyes;
        _islandSize = _settings.IslandSize;
        _density = _settings.Density;
        // Any palette choice other than Cream maps to Black.
        _mochiPalette = _settings.MochiPalette == MochiPaletteChoice.Cream ? MochiPalette.Cream : MochiPalette.Black;
        MessageAlertEnabled = _settings.MessageAlert;
        NotificationSoundEnabled = _settings.NotificationSound;
        HomePage = IslandSettings.PageFor(_settings.HomePage);
        // The battery timer is restarted only when the interval actually changes and providers
        // exist. Without providers, AttachProviders starts the timer later with this interval.
        var batteryIntervalSeconds = IslandSettings.SecondsFor(_settings.BatteryInterval);
        if (batteryIntervalSeconds != _batteryIntervalSeconds)
        {
            _batteryIntervalSeconds = batteryIntervalSeconds;
            // A new interval applies at once while the battery is polled; StartBatteryTimer leaves
            // an event-driven provider unpolled.
            if (_providers is not null) StartBatteryTimer();
        }
        ChatAiEnabled = _settings.ChatAiEnabled;
        ObstructionMode = _settings.ObstructionMode;
        ObstructionZoneDip = _settings.ObstructionZoneDip;
        _robotEnabled = _settings.MochiEnabled;
        if (_mochi is not null) _mochi.Enabled = _robotEnabled;
        // The order matters: state fields first, then accent and visuals, the page, the shape
        // target and finally the render loop and gaze tracking, which read that state.
        RefreshPageMochi();
        ApplyAccentColor(_settings.AccentColor);
        ApplySettingsVisuals();
        UpdateSettingsPage();
        // Recomputing the target for the current shape lets size or density changes take effect.
        // StartRenderLoop then animates toward the new target.
        SetTargetForShape(_lastAppliedShape);
        StartRenderLoop();
        SyncGazeTracking();
    }

    /// <summary>
    /// _settingsLoading is raised while the controls are filled in. Setting IsChecked fires the
    /// Checked handlers, and CommitIfLoaded ignores them during loading instead of committing
    /// again.
    /// </summary>
    private void UpdateSettingsPage()
    {
        _settingsLoading = true;
        SettingsVersion.Text = "LOKA " + AppVersion();
        SettingsHover.IsChecked = _settings.HoverToExpand;
        SettingsSpring.IsChecked = _settings.SpringAnimation;
        SettingsRim.IsChecked = _settings.RimLight;
        SettingsBlink.IsChecked = _settings.BlinkEyes;
        SettingsMessageAlert.IsChecked = _settings.MessageAlert;
        SettingsSound.IsChecked = _settings.NotificationSound;
        SettingsAutoStart.IsChecked = _settings.AutoStart;
        // A label's position is cast straight to the enum. "Kecil" at index 0 becomes
        // (IslandSizeChoice)0, so the label order must follow the enum's values.
        BuildSegment(SettingsSizePanel, new[] { "Kecil", "Sedang", "Besar" }, (int)_settings.IslandSize,
            index => Commit(_settings with { IslandSize = (IslandSizeChoice)index }));
        BuildSegment(SettingsObstructionPanel, new[] { "Biasa", "Tembus klik", "Menyusup" }, (int)_settings.ObstructionMode,
            index => Commit(_settings with { ObstructionMode = (IslandObstructionMode)index }));
        UpdateAiStatus();
        _settingsLoading = false;
    }

    /// <summary>
    /// Chooses the AI status text by precedence. A custom gateway is shown only when the URL, key
    /// and model are all non-empty. Otherwise a chat server URL shows "Server LOKA", and anything
    /// else shows "Belum diatur".
    /// </summary>
    private void UpdateAiStatus()
    {
        if (SettingsAiStatus is null) return;
        if (_settings.AiGatewayUrl.Length > 0 && _settings.AiGatewayApiKey.Length > 0 && _settings.AiGatewayModel.Length > 0)
        {
            SettingsAiStatus.Text = "Gateway sendiri · " + _settings.AiGatewayModel;
        }
        else if (_settings.ChatServerUrl.Length > 0)
        {
            SettingsAiStatus.Text = "Server LOKA";
        }
        else
        {
            SettingsAiStatus.Text = "Belum diatur";
        }
    }

    /// <summary>
    /// Formats the assembly version as Major.Minor.Build, for example 2.3.1, dropping the revision.
    /// It falls back to "1.0.0" when the version is null or reading it throws.
    /// </summary>
    private static string AppVersion()
    {
        try
        {
            var version = typeof(OverlayWindow).Assembly.GetName().Version;
            return version is null ? "1.0.0" : $"{version.Major}.{version.Minor}.{version.Build}";
        }
        catch
        {
            return "1.0.0";
        }
    }

    /// <summary>
    /// Rebuilds the segment buttons from scratch each time. The active index gets the CreamButton
    /// style, and every other button gets DarkButton.
    /// </summary>
    private void BuildSegment(StackPanel panel, string[] labels, int active, Action<int> onSelect)
    {
        panel.Children.Clear();
        for (var i = 0; i < labels.Length; i++)
        {
            // The copy matters because all iterations of a for loop share one variable. Without
            // it, every closure would see labels.Length.
            var index = i;
            var button = new Button
            {
                Content = labels[i],
                Style = (Style)FindResource(i == active ? "CreamButton" : "DarkButton"),
                Padding = new Thickness(11, 5, 11, 5),
                FontSize = 12,
                Margin = i == 0 ? new Thickness(0) : new Thickness(2, 0, 0, 0)
            };
            // Clicks during loading are dropped. A committed click leads to ApplySettings, which
            // rebuilds this panel and replaces the clicked button.
            button.Click += (_, _) => { if (!_settingsLoading) onSelect(index); };
            panel.Children.Add(button);
        }
    }

    /// <summary>
    /// Applies the normalized settings locally first and raises SettingsChanged afterward, so
    /// listeners receive the same copy the window now uses.
    /// </summary>
    private void Commit(IslandSettings settings)
    {
        _settings = settings.Normalized();
        ApplySettings(_settings);
        SettingsChanged?.Invoke(this, _settings);
    }

    /// <summary>
    /// Each handler copies the current settings with one property changed. IsChecked == true turns
    /// an indeterminate (null) state into false.
    /// </summary>
    private void SettingsHover_Checked(object sender, RoutedEventArgs e) => CommitIfLoaded(_settings with { HoverToExpand = SettingsHover.IsChecked == true });
    private void SettingsSpring_Checked(object sender, RoutedEventArgs e) => CommitIfLoaded(_settings with { SpringAnimation = SettingsSpring.IsChecked == true });
    private void SettingsRim_Checked(object sender, RoutedEventArgs e) => CommitIfLoaded(_settings with { RimLight = SettingsRim.IsChecked == true });
    private void SettingsBlink_Checked(object sender, RoutedEventArgs e) => CommitIfLoaded(_settings with { BlinkEyes = SettingsBlink.IsChecked == true });
    private void SettingsMessageAlert_Checked(object sender, RoutedEventArgs e) => CommitIfLoaded(_settings with { MessageAlert = SettingsMessageAlert.IsChecked == true });
    private void SettingsSound_Checked(object sender, RoutedEventArgs e) => CommitIfLoaded(_settings with { NotificationSound = SettingsSound.IsChecked == true });
    private void SettingsAutoStart_Checked(object sender, RoutedEventArgs e) => CommitIfLoaded(_settings with { AutoStart = SettingsAutoStart.IsChecked == true });
    private void CommitIfLoaded(IslandSettings settings)
    {
        if (!_settingsLoading) Commit(settings);
    }

    /// <summary>
    /// Collapsing before raising the event stops the expanded island from covering the settings
    /// window.
    /// </summary>
    private void SettingsAll_Click(object sender, RoutedEventArgs e)
    {
        CollapseForSettingsPopup();
        FullSettingsRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Popup Opsi Lengkap adalah app-window penuh yang otomatis muncul tepat di
    /// atas LOKA. Expanded (mis. dari image-viewer/NEOChat) membuat LOKA membesar dan
    /// menutupi jendela tersebut; collapse dulu, lalu tahan collapsed selama pointer
    /// masih di area LOKA agar dot tidak melar lagi.</summary>
    private void CollapseForSettingsPopup()
    {
        // Hover and pin states are cleared so nothing expands the island again. The hold flag is
        // set in every shape, but Collapse is called only when the island is expanded.
        _isExpandedByHover = false;
        _pinned = false;
        _suppressHoverCollapse = false;
        _holdCollapsedUntilPointerLeaves = true;
        if (_lastAppliedShape == IslandShape.Expanded)
            _state.Collapse();
    }

    /// <summary>Tahan collapsed sampai pointer keluar (issue popup buka→collapse→expand-lagi).</summary>
    private bool _holdCollapsedUntilPointerLeaves;

    /// <summary>
    /// A null version hides the update row. Both paths re-enable the install button, releasing the
    /// lock set by SettingsInstall_Click.
    /// </summary>
    public void ShowUpdate(Version? version)
    {
        _pendingVersion = version;
        if (version is null)
        {
            SettingsUpdateRow.Visibility = Visibility.Collapsed;
            SettingsInstallButton.IsEnabled = true;
            return;
        }
        SettingsUpdateStatus.Text = $"LOKA {version} tersedia";
        SettingsUpdateRow.Visibility = Visibility.Visible;
        SettingsInstallButton.IsEnabled = true;
    }

    public void SetUpdateBusy(bool busy)
    {
        SettingsInstallButton.IsEnabled = !busy;
        // When not busy, the status shows the pending version again, or stays empty if there is
        // none.
        SettingsUpdateStatus.Text = busy ? "Mengunduh…" : (_pendingVersion is { } v ? $"LOKA {v} tersedia" : string.Empty);
    }

    public void ShowSettingsPanel() => ShowPage(IslandPage.Settings);

    private void SettingsInstall_Click(object sender, RoutedEventArgs e)
    {
        // The button is disabled at once so repeated clicks raise only one request. ShowUpdate or
        // SetUpdateBusy(false) re-enables it.
        SettingsInstallButton.IsEnabled = false;
        InstallUpdateRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Self-Test: tekan Opsi Lengkap langsung, mem-port tepatnya jalur klik.</summary>
    internal bool PressAllSettingsForVerification()
    {
        // Returns false if the button has not been created, and otherwise runs the same handler a
        // real click would.
        if (AllSettingsButton is null) return false;
        SettingsAll_Click(AllSettingsButton, new RoutedEventArgs());
        return true;
    }

    /// <summary>
    /// Lets verification code read the hold-collapsed flag and the update row's visibility without
    /// exposing the fields.
    /// </summary>
    internal bool HoldsCollapsedForVerification => _holdCollapsedUntilPointerLeaves;

    internal bool UpdateRowVisibleForVerification => SettingsUpdateRow.Visibility == Visibility.Visible;

    public void ShowAllSettings() => ShowSettingsPanel();

    // MARK: Shelf

    /// <summary>Rak benda digital.</summary>
    public DynamicIsland.Core.Shelf.ShelfBoard Shelf => _shelf;

    /// <summary>
    /// If the shelf rejects the item, nothing else changes. Otherwise the deck's available pages
    /// are rebuilt, and an open shelf page is re-rendered and re-targeted to Expanded so the island
    /// can resize.
    /// </summary>
    public bool PinToShelf(DynamicIsland.Core.Shelf.ShelfItem item)
    {
        if (!_shelf.Add(item)) return false;
        _deck.SetAvailable(BuildAvailablePages());
        if (ShelfPage.Visibility == Visibility.Visible)
        {
            UpdateShelfPage();
            SetTargetForShape(IslandShape.Expanded);
            StartRenderLoop();
        }
        return true;
    }

    /// <summary>
    /// Each row uses the item's label as both title and label, and its value as both detail and
    /// value. The remove handler looks items up by the label.
    /// </summary>
    private void UpdateShelfPage()
    {
        var items = _shelf.Items;
        ShelfList.ItemsSource = items.Select(item => new ShelfRow
        {
            Title = item.Label,
            Detail = item.Value,
            Kind = item.Kind,
            Label = item.Label,
            Value = item.Value
        }).ToList();
        // The displayed limit is the shelf's fixed capacity.
        ShelfCount.Text = $"{items.Count}/{ShelfBoard.MaxItems}";
        // With an empty shelf, the hint changes from usage instructions to an "empty" message.
        ShelfHint.Text = items.Count == 0
            ? "Belum ada yang disematkan."
            : "Klik untuk membuka · klik kanan untuk melepas";
    }

    /// <summary>
    /// Handles a left click by item kind. Teleprompter items open the external editor if one is
    /// subscribed and otherwise do nothing. Kinds the shelf cannot open are copied to the
    /// clipboard, and the rest go to the shell.
    /// </summary>
    private void ShelfRow_Click(object sender, MouseButtonEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: ShelfRow row }) return;
        e.Handled = true;
        if (row.Kind == ShelfKind.Teleprompter)
        {
            if (RequestTeleprompterEditor is not null)
            {
                CollapseForPopup();
                RequestTeleprompterEditor?.Invoke(this, EventArgs.Empty);
            }
            return;
        }
        if (!ShelfBoard.IsOpenable(row.Kind))
        {
            try
            {
                // Clipboard access can throw when another process holds the clipboard. That case
                // is caught below and reported in the hint.
                System.Windows.Clipboard.SetText(row.Value);
                ShelfHint.Text = "Disalin: " + Truncate(row.Value, 48);
            }
            catch (Exception ex) when (ex is COMException or InvalidOperationException)
            {
                // Clipboard bisa kosong / diproses aplikasi lain. Itu bukan cacat rak.
                ShelfHint.Text = "Clipboard sedang dipakai aplikasi lain";
            }
            return;
        }
        try
        {
            // UseShellExecute lets the shell choose the handler for the stored path or link.
            Process.Start(new ProcessStartInfo { FileName = row.Value, UseShellExecute = true });
            ShelfHint.Text = "Dibuka: " + Truncate(row.Value, 48);
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException or FileNotFoundException)
        {
            // Ada file/situs yang sudah tidak ada; sampaikan, jangan telan dalam diam.
            ShelfHint.Text = "Tidak bisa dibuka: " + ex.Message;
            // Failures are shown in the hint and also logged with the value that could not be
            // opened.
            Log.Warn($"Shelf tidak bisa membuka {row.Value}: {ex.Message}");
        }
    }

    private void ShelfRow_RightClick(object sender, MouseButtonEventArgs e)
    {
        // Removal goes by label. The page and deck are refreshed only when something was actually
        // removed.
        if (sender is not FrameworkElement { DataContext: ShelfRow row }) return;
        e.Handled = true;
        if (_shelf.Remove(row.Label))
        {
            ShelfHint.Text = "Dilepas: " + row.Title;
            UpdateShelfPage();
            _deck.SetAvailable(BuildAvailablePages());
        }
    }

    /// <summary>
    /// A 60-character value with max 48 keeps its first 47 characters plus an ellipsis, 48 in all.
    /// Values of 48 characters or fewer are returned unchanged.
    /// </summary>
    private static string Truncate(string value, int max) => value.Length <= max ? value : value[..(max - 1)] + "…";

    public void ShowShelfPanel() => ShowPage(IslandPage.Shelf);

    /// <summary>Uji jalan: daftar isi rak sekarang (kosong atau tidak).</summary>
    public string DescribeShelf()
        => "shelf=" + (_shelf.Count == 0 ? "(kosong)" : string.Join(",", _shelf.Items.Select(item => $"{item.Label}:{item.Kind}")));

    /// <summary>Uji jalan: segarkan halaman rak lalu tampilkan, mem-port klik manusia.</summary>
    public void ShowSampleShelfPanel()
    {
        // Re-renders the rows first, so the page reflects the current shelf when it is shown.
        UpdateShelfPage();
        ShowPage(IslandPage.Shelf);
    }

    // MARK: Teleprompter

    private void UpdateTeleprompterPage()
    {
        // While editing, only the word count is refreshed, so the text being typed is never
        // overwritten.
        if (_teleEditing)
        {
            RefreshTeleCount();
            return;
        }
        // A blank or whitespace-only script shows a placeholder text in a different brush, with a
        // count of 0.
        if (string.IsNullOrWhiteSpace(_teleScript))
        {
            TeleText.Text = "Belum ada naskah. Tekan Teks untuk menulis atau menempel naskah.";
            TeleText.Foreground = Brush(191, 255, 255, 255);
            TeleCount.Text = "0 kata";
            TeleStartLabel.Text = "Mulai";
            return;
        }
        TeleText.Text = _teleScript;
        TeleText.Foreground = Brush(255, 255, 255, 255);
        TeleCount.Text = $"{TeleWordCount(_teleScript)} kata";
        // The button label follows the state: "Jeda" while playing, "Lanjut" when stopped partway
        // down, and "Mulai" at the top.
        TeleStartLabel.Text = _teleprompterPlaying ? "Jeda" : TeleScroll.VerticalOffset > 0 ? "Lanjut" : "Mulai";
    }

    private void RefreshTeleCount()
    {
        TeleCount.Text = $"{TeleWordCount(TeleEdit.Text)} kata";
    }

    /// <summary>
    /// A null separator array splits on any whitespace, and RemoveEmptyEntries skips runs of it.
    /// For example, "  halo   dunia \n ok " counts 3.
    /// </summary>
    private static int TeleWordCount(string text)
        => string.IsNullOrWhiteSpace(text)
            ? 0
            : text.Trim().Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Length;

    /// <summary>
    /// Prefers the external editor window when a listener exists. Otherwise it switches to inline
    /// editing: playback stops, the script scrolls to the top, keyboard input is enabled and the
    /// editor replaces the read-only text.
    /// </summary>
    private void TeleText_Click(object sender, RoutedEventArgs e)
    {
        if (RequestTeleprompterEditor is not null)
        {
            CollapseForPopup();
            RequestTeleprompterEditor.Invoke(this, EventArgs.Empty);
            return;
        }
        TeleStop();
        TeleScroll.ScrollToVerticalOffset(0);
        // The flag is set before TeleEdit.Text is assigned, so the TextChanged event that
        // assignment raises already updates the count.
        _teleEditing = true;
        AcceptsKeyboardInput = true;
        CaptureKeyboardFocusForInput();
        TeleEdit.Text = _teleScript;
        TeleEdit.Visibility = Visibility.Visible;
        TeleText.Visibility = Visibility.Collapsed;
        TeleMainBtns.Visibility = Visibility.Collapsed;
        TeleEditBtns.Visibility = Visibility.Visible;
        TeleSettings.Visibility = Visibility.Collapsed;
        TeleEdit.Focus();
    }

    /// <summary>
    /// Saves the edited text to storage and to any live teleprompter, then leaves edit mode and
    /// re-renders the read view.
    /// </summary>
    private void TeleSave_Click(object sender, RoutedEventArgs e)
    {
        _teleScript = TeleEdit.Text;
        TeleprompterStore.Save(_teleScript);
        _teleprompter?.SetScript(_teleScript);
        TeleExitEdit();
        UpdateTeleprompterPage();
    }

    /// <summary>
    /// Cancelling discards the editor's text, because the next edit reloads it from _teleScript.
    /// </summary>
    private void TeleCancel_Click(object sender, RoutedEventArgs e) => TeleExitEdit();

    private void TeleExitEdit()
    {
        _teleEditing = false;
        // Keyboard input is switched off again so the overlay stops taking typed keys once editing
        // ends.
        AcceptsKeyboardInput = false;
        TeleEdit.Visibility = Visibility.Collapsed;
        TeleText.Visibility = Visibility.Visible;
        TeleEditBtns.Visibility = Visibility.Collapsed;
        TeleMainBtns.Visibility = Visibility.Visible;
    }

    /// <summary>Collapse sebelum membuka jendela popup teleprompter agar LOKA tidak menutupinya.</summary>
    private void CollapseForPopup()
    {
        // Unlike CollapseForSettingsPopup, this also stops teleprompter playback and does not set
        // the hold-until-pointer-leaves flag.
        _isExpandedByHover = false;
        _pinned = false;
        _suppressHoverCollapse = false;
        TeleStop();
        if (_lastAppliedShape == IslandShape.Expanded)
            _state.Collapse();
    }

    private void TeleEdit_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_teleEditing) RefreshTeleCount();
    }

    /// <summary>
    /// Opens the external reading view if a listener exists, and otherwise starts inline playback
    /// through the same path as the start button.
    /// </summary>
    private void TeleLayar_Click(object sender, RoutedEventArgs e)
    {
        if (RequestTeleprompterReading is not null)
        {
            CollapseForPopup();
            RequestTeleprompterReading.Invoke(this, EventArgs.Empty);
            return;
        }
        TeleStart_Click(sender, e);
    }

    /// <summary>
    /// Uses the external settings window when a listener exists. Otherwise it toggles the inline
    /// settings panel.
    /// </summary>
    private void TeleSet_Click(object sender, RoutedEventArgs e)
    {
        if (RequestTeleprompterSettings is not null)
        {
            CollapseForPopup();
            RequestTeleprompterSettings.Invoke(this, EventArgs.Empty);
            return;
        }
        TeleSettings.Visibility = TeleSettings.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
        // The card shrinks from 150 to 118 while the inline settings panel is visible.
        TeleCard.Height = TeleSettings.Visibility == Visibility.Visible ? 118 : 150;
    }
}
