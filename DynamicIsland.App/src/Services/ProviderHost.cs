using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using DynamicIsland.Core.Events;
using DynamicIsland.Core.Providers;

namespace DynamicIsland.App.Services;

/// <summary>
/// Satu pintu ke semua provider sistem (media, volume, kecerahan, baterai, notifikasi,
/// clipboard, baterai Bluetooth). Overlay dan agen membaca keadaan dari sini; setiap
/// perubahan diumumkan lewat event di dispatcher UI dan, bila layak tampil, sebagai
/// <see cref="IslandEvent"/> di bus.
/// </summary>
public sealed class ProviderHost : IDisposable
{
    private static readonly TimeSpan NotificationPollInterval = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan MediaRefreshInterval = TimeSpan.FromSeconds(1);

    private readonly IEventBus _bus;
    private readonly Dispatcher _dispatcher;
    private readonly Window _owner;
    private readonly MediaSessionProvider _media = new(new AlbumArtCache());
    private readonly VolumeProvider _volume = new();
    private readonly BrightnessProvider _brightness = new();
    private readonly NotificationProvider _notifications = new();
    private readonly BatteryProvider _battery;
    private readonly ClipboardProvider _clipboard = new();
    private readonly BluetoothBatteryProvider _bluetooth = new();
    private readonly DispatcherTimer _notificationTimer;
    private readonly DispatcherTimer _mediaTimer;
    private MediaSnapshot _lastMedia = MediaSnapshot.Empty;
    private BatterySnapshot _lastBattery = BatterySnapshot.Unknown;
    private bool _mediaAvailable;
    private bool _volumeAvailable;
    private bool _brightnessAvailable;
    private bool _notificationsAvailable;
    private bool _clipboardAvailable;
    private bool _pollingEnabled = true;
    private bool _polling;
    private bool _started;
    private bool _disposed;

    public ProviderHost(IEventBus bus, Dispatcher dispatcher, Window owner)
    {
        _bus = bus;
        _dispatcher = dispatcher;
        _owner = owner;
        _battery = new BatteryProvider(owner);
        _notificationTimer = new DispatcherTimer(DispatcherPriority.Background, dispatcher)
        {
            Interval = NotificationPollInterval,
        };
        _notificationTimer.Tick += async (_, _) => await PollNotificationsAsync();
        // The session reports no change while a track plays, so its position is read once a second.
        _mediaTimer = new DispatcherTimer(DispatcherPriority.Background, dispatcher)
        {
            Interval = MediaRefreshInterval,
        };
        _mediaTimer.Tick += async (_, _) => await _media.RefreshAsync();
    }

    public event EventHandler? MediaArtChanged;
    public event EventHandler? NotificationChanged;
    public event EventHandler? ClipboardChanged;
    public event EventHandler? LevelChanged;
    public event EventHandler? BatteryChanged;
    public event EventHandler? BluetoothBatteryChanged;

    public MediaSnapshot Media => _media.Current;
    public ImageSource? MediaArt => _media.CurrentArt;
    public LevelSnapshot Volume => _volumeAvailable ? _volume.Current : LevelSnapshot.Unknown;
    public LevelSnapshot Brightness => _brightness.Current;

    /// <summary>Without power notifications every read polls, so the overlay's battery timer stays live.</summary>
    public BatterySnapshot Battery => _battery.IsEventDriven || !_started ? _battery.Current : _battery.Poll();

    public bool BatteryIsEventDriven => _battery.IsEventDriven;
    public IReadOnlyList<NotificationEntry> NotificationEntries => _notifications.Entries;
    public IReadOnlyList<ClipboardEntry> ClipboardEntries => _clipboard.Entries;
    public IReadOnlyList<DeviceBattery> BluetoothBatteries => _bluetooth.Devices;

    public IEnumerable<(string Name, bool Available)> Status => new[]
    {
        ("Media", _mediaAvailable),
        ("Volume", _volumeAvailable),
        ("Kecerahan", _brightnessAvailable),
        ("Baterai", _battery.Current.IsAvailable),
        ("Notifikasi", _notificationsAvailable),
        ("Clipboard", _clipboardAvailable),
        ("Bluetooth", _bluetooth.IsAvailable),
    };

    /// <summary>Null when no audio endpoint could be opened, so mute and volume are not offered.</summary>
    public VolumeProvider? GetVolumeProvider() => _volumeAvailable ? _volume : null;

    /// <summary>Starts every provider; a provider that fails stays unavailable without stopping the rest.</summary>
    public async Task StartAsync()
    {
        if (_started || _disposed)
            return;
        _started = true;

        // Window-bound parts first, on the UI thread that owns the window.
        _battery.Changed += OnBatteryChanged;
        _battery.Start();
        _clipboard.Changed += (_, _) => RaiseOnDispatcher(() => ClipboardChanged);
        _clipboardAvailable = _clipboard.Start(_owner);

        // Endpoint setup blocks for up to about a second (Core Audio, WMI), so it runs off the UI thread.
        _volumeAvailable = await Task.Run(_volume.Initialize);
        _volume.Changed += OnVolumeChanged;
        // Every mute toggle (island, quick toggles, agent) is reported once it has run, so the
        // level and controls pages show the new state.
        _volume.MuteToggled += (_, _) => RaiseOnDispatcher(() => LevelChanged);
        _brightnessAvailable = await Task.Run(_brightness.Initialize);
        _brightness.Changed += OnBrightnessChanged;

        _media.Changed += OnMediaChanged;
        try
        {
            await _media.InitializeAsync();
            _mediaAvailable = true;
        }
        catch (Exception ex)
        {
            Log.Warn($"Sesi media tidak tersedia: {ex.GetType().Name}: {ex.Message}");
        }

        _notifications.NotificationReceived += (_, evt) => _bus.Publish(evt);
        _notifications.EntryAdded += (_, _) => RaiseOnDispatcher(() => NotificationChanged);
        try
        {
            _notificationsAvailable = await _notifications.InitializeAsync();
        }
        catch (Exception ex)
        {
            // Some systems refuse the listener outright; the other providers keep running.
            Log.Warn($"Notifikasi tidak tersedia: {ex.GetType().Name}: {ex.Message}");
        }
        SetPollingEnabled(_pollingEnabled);

        _bluetooth.Changed += (_, _) => RaiseOnDispatcher(() => BluetoothBatteryChanged);
        _ = _bluetooth.RefreshAsync();
    }

    public Task PlayPauseAsync() => _media.PlayPauseAsync();
    public Task NextAsync() => _media.NextAsync();
    public Task PreviousAsync() => _media.PreviousAsync();
    public Task SeekAsync(TimeSpan position) => _media.SeekAsync(position);

    public void SetVolume(int percent)
    {
        if (_volumeAvailable)
            _volume.SetPercent(percent);
    }

    public void SetBrightness(int percent) => _brightness.SetPercent(percent);

    public void ToggleMute()
    {
        if (!_volumeAvailable)
            return;
        _volume.ToggleMute();
    }

    public void SetClipboardCapacity(int capacity) => _clipboard.SetCapacity(capacity);

    /// <summary>Pauses notification polling and the media position refresh while the island is hidden.</summary>
    public void SetPollingEnabled(bool enabled)
    {
        _pollingEnabled = enabled;
        if (!_started || _disposed)
            return;
        _notificationTimer.IsEnabled = enabled;
        _mediaTimer.IsEnabled = enabled && _mediaAvailable;
    }

    public void PollBatteryNow() => _battery.Poll();

    public Task RefreshBluetoothBatteriesAsync() => _bluetooth.RefreshAsync();

    private async Task PollNotificationsAsync()
    {
        // A slow poll is not overlapped by the next tick.
        if (_polling || _disposed)
            return;
        _polling = true;
        try
        {
            await _notifications.PollAsync();
        }
        finally
        {
            _polling = false;
        }
    }

    private void OnVolumeChanged(object? sender, LevelSnapshot level)
    {
        _bus.Publish(new IslandEvent
        {
            Kind = IslandEventKind.VolumeChanged,
            Source = EventSource.Volume,
            Priority = EventPriority.Passive,
            Title = level.IsMuted ? "Senyap" : $"Volume {level.Percent}%",
            Detail = level.DeviceName,
            Glyph = level.IsMuted ? "\uE74F" : "\uE767",
            Accent = "#5B8CFF",
        });
        RaiseOnDispatcher(() => LevelChanged);
    }

    private void OnBrightnessChanged(object? sender, LevelSnapshot level)
    {
        _bus.Publish(new IslandEvent
        {
            Kind = IslandEventKind.BrightnessChanged,
            Source = EventSource.Brightness,
            Priority = EventPriority.Passive,
            Title = $"Kecerahan {level.Percent}%",
            Detail = level.DeviceName,
            Glyph = "\uE706",
            Accent = "#FFC83D",
        });
        RaiseOnDispatcher(() => LevelChanged);
    }

    private void OnMediaChanged(object? sender, MediaSnapshot media)
    {
        var previous = _lastMedia;
        _lastMedia = media;
        IslandEventKind? kind = null;
        if (media.HasTrack && media.IsPlaying)
        {
            if (previous.HasTrack && previous.TrackKey != media.TrackKey)
                kind = IslandEventKind.MediaTrackChanged;
            else if (!previous.IsPlaying)
                kind = IslandEventKind.MediaStarted;
        }
        else if (media.HasTrack && previous.IsPlaying && previous.TrackKey == media.TrackKey)
        {
            kind = IslandEventKind.MediaPaused;
        }

        if (kind is { } eventKind)
        {
            _bus.Publish(new IslandEvent
            {
                Kind = eventKind,
                Source = EventSource.Media,
                Priority = EventPriority.Passive,
                Title = media.Title,
                Detail = string.IsNullOrWhiteSpace(media.Album) ? media.Artist : $"{media.Artist} · {media.Album}",
                Accent = "#C86BFF",
            });
        }
        RaiseOnDispatcher(() => MediaArtChanged);
    }

    private void OnBatteryChanged(object? sender, BatterySnapshot battery)
    {
        var previous = _lastBattery;
        _lastBattery = battery;
        if (battery.IsCharging && previous.IsAvailable && !previous.IsCharging)
        {
            _bus.Publish(new IslandEvent
            {
                Kind = IslandEventKind.BatteryCharging,
                Source = EventSource.Battery,
                Priority = EventPriority.Passive,
                Title = "Mengisi daya",
                Detail = $"{battery.Percent}%",
                Glyph = "\uE83E",
                Accent = "#34C759",
            });
        }
        else if (battery.IsLow && !previous.IsLow)
        {
            _bus.Publish(new IslandEvent
            {
                Kind = IslandEventKind.BatteryLow,
                Source = EventSource.Battery,
                Priority = EventPriority.SystemAlert,
                Title = battery.IsCritical ? "Baterai kritis" : "Baterai lemah",
                Detail = string.IsNullOrEmpty(battery.RemainingText)
                    ? $"{battery.Percent}%"
                    : $"{battery.Percent}% · sisa {battery.RemainingText}",
                Glyph = "\uE850",
                Accent = "#F05B5B",
            });
        }
        RaiseOnDispatcher(() => BatteryChanged);
    }

    /// <summary>
    /// The overlay handlers touch WPF without CheckAccess, so every event is raised on the
    /// dispatcher; the handler is read there, after any unsubscribe that came first.
    /// </summary>
    private void RaiseOnDispatcher(Func<EventHandler?> handler)
    {
        if (_disposed)
            return;
        _dispatcher.InvokeAsync(() =>
        {
            if (!_disposed)
                handler()?.Invoke(this, EventArgs.Empty);
        });
    }

    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        _notificationTimer.Stop();
        _mediaTimer.Stop();
        _battery.Changed -= OnBatteryChanged;
        _volume.Changed -= OnVolumeChanged;
        _brightness.Changed -= OnBrightnessChanged;
        _media.Changed -= OnMediaChanged;
        _media.Dispose();
        _volume.Dispose();
        _brightness.Dispose();
        _notifications.Dispose();
        _battery.Dispose();
        _clipboard.Dispose();
    }
}
