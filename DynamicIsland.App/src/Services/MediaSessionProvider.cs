/*
 * Tracks the Windows system media session and exposes it as a MediaSnapshot plus album art.
 * InitializeAsync gets the session manager, subscribes to its session events and attaches the
 * current session. AttachSession swaps per-session listeners, and each property or playback event
 * calls RefreshAsync, which lets only one refresh run at a time. A refresh re-checks the current
 * session, reads properties, playback status and timeline, and loads art keyed by title, artist
 * and album. It then publishes Current, CurrentArt and Changed, unless the session changed or the
 * provider was disposed during its awaits. Transport commands act on the attached session, and
 * Dispose detaches every handler and clears the art cache.
 */
namespace DynamicIsland.App.Services;

using DynamicIsland.Core.Providers;
using Windows.Media.Control;
using Windows.Media;
using Windows.Storage.Streams;
using System.IO;
using System.Runtime.InteropServices;

/// <summary>
/// Membungkus GlobalSystemMediaTransportControls (API resmi Windows, tanpa
/// polling). Seumur hidup aplikasi; stream thumbnail dibuang langsung setelah
/// didekode menjadi BitmapImage terfreeze.
/// </summary>
public sealed class MediaSessionProvider : IDisposable
{
    /// <summary>Batas ukuran gambar yang akan didekode; mencegah stream defect meledakkan memori.</summary>
    private const int MaxArtBytes = 8 * 1024 * 1024;

    private readonly AlbumArtCache _artCache;
    private GlobalSystemMediaTransportControlsSessionManager? _manager;
    private GlobalSystemMediaTransportControlsSession? _session;
    /// <summary>
    /// Set first in Dispose so that refreshes still awaiting drop their results and stop logging
    /// failures.
    /// </summary>
    private bool _disposed;
    /// <summary>Guard non-blok: refresh yang sudah berjalan tidak bertumpuk jika ada event datang beruntun.</summary>
    private int _refreshInFlight;
    // Art hasil pemuatan terakhir, dipakai ulang selama kuncinya untuk lagu yang sama.
    private System.Windows.Media.ImageSource? _lastArt;
    /// <summary>
    /// Paired with _lastArt; LoadArtAsync reuses the image only when both the key matches and
    /// _lastArt is non-null.
    /// </summary>
    private string _lastArtKey = string.Empty;

    public MediaSnapshot Current { get; private set; } = MediaSnapshot.Empty;
    public System.Windows.Media.ImageSource? CurrentArt { get; private set; }

    public MediaSessionProvider(AlbumArtCache artCache)
    {
        _artCache = artCache;
    }

    public event EventHandler<MediaSnapshot>? Changed;

    public async Task InitializeAsync()
    {
        if (_disposed) return;
        // After subscribing, attaching the current session starts the first refresh, so Current is
        // filled without waiting for a media event.
        _manager = await GlobalSystemMediaTransportControlsSessionManager.RequestAsync();
        _manager.CurrentSessionChanged += OnCurrentSessionChanged;
        _manager.SessionsChanged += OnSessionsChanged;
        AttachSession(_manager.GetCurrentSession());
    }

    public async Task RefreshAsync()
    {
        // Exchange writes 1 and returns the old value; an old value of 1 means a refresh is
        // already running, so this call returns without queueing. Events that arrive meanwhile are
        // dropped, not replayed.
        if (Interlocked.Exchange(ref _refreshInFlight, 1) == 1)
        {
            return;
        }

        try
        {
            await RefreshCoreAsync();
        }
        catch (Exception ex)
        {
            // Sesi bisa lenyap di tengah bacaan (aplikasi pemutar ditutup).
            if (!_disposed) Log.Warn($"Pembacaan media dilewati: {ex.GetType().Name}: {ex.Message}");
        }
        finally
        {
            // Resetting in finally reopens the guard even when RefreshCoreAsync throws.
            Volatile.Write(ref _refreshInFlight, 0);
        }
    }

    private async Task RefreshCoreAsync()
    {
        if (_disposed) return;

        // Jika sesi aktif manager sudah berganti tanpa event, pasang sesi baru.
        if (_manager != null)
        {
            GlobalSystemMediaTransportControlsSession? current;
            try
            {
                current = _manager.GetCurrentSession();
            }
            catch (Exception ex) when (ex is COMException or InvalidOperationException)
            {
                // If the manager cannot report a session, this refresh ends and the published
                // snapshot stays unchanged.
                return;
            }
            // The current session changed without an event. The refresh AttachSession starts is
            // dropped while this one is in flight, so this one goes on to read the new session.
            if (!IsSameSession(current, _session))
            {
                AttachSession(current);
            }
        }

        var session = _session;
        if (session is null) return;

        GlobalSystemMediaTransportControlsSessionMediaProperties props;
        try
        {
            props = await session.TryGetMediaPropertiesAsync();
        }
        catch (Exception ex) when (ex is COMException or UnauthorizedAccessException or InvalidOperationException)
        {
            // Failing to read properties is treated as the session having gone away, so an empty
            // snapshot is published.
            HandleSessionLost();
            return;
        }

        // Unreadable playback info only logs a warning; the refresh goes on and reports the track
        // as not playing.
        bool isPlaying = false;
        try
        {
            var playback = session.GetPlaybackInfo();
            isPlaying = playback?.PlaybackStatus == GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing;
        }
        catch (Exception ex) when (ex is COMException or InvalidOperationException)
        {
            Log.Warn($"Playback info tidak terbaca: {ex.Message}");
        }

        var position = TimeSpan.Zero;
        var duration = TimeSpan.Zero;
        try
        {
            var timeline = session.GetTimelineProperties();
            position = timeline.Position;
            // EndTime is reported as Duration; both values stay at zero if the timeline cannot be
            // read.
            duration = timeline.EndTime;
        }
        catch (Exception ex) when (ex is COMException or InvalidOperationException)
        {
            Log.Warn($"Timeline tidak terbaca: {ex.Message}");
        }

        // U+001F separates the fields so that, for example, title "AB" with artist "C" and title
        // "A" with artist "BC" give different keys; null fields become empty text.
        string artKey = $"{props.Title}\u001F{props.Artist}\u001F{props.AlbumTitle}";
        var art = await LoadArtAsync(props, artKey);

        // A session swap or Dispose during the awaits makes these results stale, so they are
        // discarded rather than published.
        if (_disposed || !ReferenceEquals(session, _session)) return;

        var snapshot = new MediaSnapshot
        {
            HasSession = true,
            IsPlaying = isPlaying,
            Title = props.Title ?? string.Empty,
            Artist = props.Artist ?? string.Empty,
            Album = props.AlbumTitle ?? string.Empty,
            SourceApp = session.SourceAppUserModelId ?? string.Empty,
            Position = position,
            Duration = duration
        };

        Current = snapshot;
        CurrentArt = art;
        Changed?.Invoke(this, snapshot);
    }

    public async Task PlayPauseAsync()
    {
        var session = _session;
        if (session is null) return;
        try
        {
            var playback = session.GetPlaybackInfo();
            // Any status other than Playing, including a null playback info, leads to a play
            // request, so this toggles.
            if (playback?.PlaybackStatus == GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing)
                await session.TryPauseAsync();
            else
                await session.TryPlayAsync();
        }
        catch (Exception ex) when (ex is COMException or InvalidOperationException)
        {
            HandleSessionLost();
        }
    }

    public async Task NextAsync()
    {
        var session = _session;
        if (session is null) return;
        try
        {
            await session.TrySkipNextAsync();
        }
        catch (Exception ex) when (ex is COMException or InvalidOperationException)
        {
            HandleSessionLost();
        }
    }

    public async Task PreviousAsync()
    {
        var session = _session;
        if (session is null) return;
        try
        {
            await session.TrySkipPreviousAsync();
        }
        catch (Exception ex) when (ex is COMException or InvalidOperationException)
        {
            HandleSessionLost();
        }
    }

    public async Task<bool> SeekAsync(TimeSpan position)
    {
        var session = _session;
        // Returns false without a session; otherwise it returns the session's own success result.
        if (session is null) return false;
        try
        {
            // TimeSpan ticks are 100-nanosecond units, so 90 seconds is passed as 900,000,000.
            return await session.TryChangePlaybackPositionAsync(position.Ticks);
        }
        catch (Exception ex) when (ex is COMException or InvalidOperationException)
        {
            HandleSessionLost();
            return false;
        }
    }

    private void OnCurrentSessionChanged(GlobalSystemMediaTransportControlsSessionManager sender, CurrentSessionChangedEventArgs args)
    {
        try { AttachSession(sender.GetCurrentSession()); }
        catch (Exception ex) when (ex is COMException or InvalidOperationException)
        {
            Log.Warn($"Sesi media berubah tapi tidak terbaca: {ex.Message}");
        }
    }

    private void OnSessionsChanged(GlobalSystemMediaTransportControlsSessionManager sender, SessionsChangedEventArgs args)
    {
        try
        {
            var current = sender.GetCurrentSession();
            // Re-attaches only when the current session's app id differs, since the session list
            // can change without the active session changing.
            if (!IsSameSession(current, _session)) AttachSession(current);
        }
        catch (Exception ex) when (ex is COMException or InvalidOperationException)
        {
            Log.Warn($"Daftar sesi media berubah tapi tidak terbaca: {ex.Message}");
        }
    }

    /// <summary>ReferenceEquals tak cukup untuk objek WinRT: akses yang sama bisa
    /// menghasilkan instance projection baru untuk identitas yang sama.
    /// AppUserModelId adalah identitas stabil sesi Windows.</summary>
    private static bool IsSameSession(
        GlobalSystemMediaTransportControlsSession? first, GlobalSystemMediaTransportControlsSession? second)
    {
        // Two nulls count as the same (nothing attached); one null against a session counts as
        // different.
        if (first is null || second is null) return first is null && second is null;
        try
        {
            return string.Equals(first.SourceAppUserModelId, second.SourceAppUserModelId, StringComparison.Ordinal);
        }
        catch (COMException)
        {
            // An unreadable id counts as different, so AttachSession replaces the session instead
            // of keeping one it cannot read.
            return false;
        }
    }

    /// <summary>Memasang listener pada sesi baru dan melepas listener sesi lama.</summary>
    private void AttachSession(GlobalSystemMediaTransportControlsSession? session)
    {
        // Returning here keeps a session from being subscribed twice when several events report
        // the same app.
        if (IsSameSession(session, _session)) return;

        if (_session != null)
        {
            try
            {
                _session.MediaPropertiesChanged -= OnMediaPropertiesChanged;
                _session.PlaybackInfoChanged -= OnPlaybackInfoChanged;
            }
            catch (COMException)
            {
            }
        }

        // When no session remains, an empty snapshot with no art is published at once, because no
        // refresh will run.
        _session = session;

        if (_session == null)
        {
            Current = MediaSnapshot.Empty;
            CurrentArt = null;
            Changed?.Invoke(this, Current);
            return;
        }

        _session.MediaPropertiesChanged += OnMediaPropertiesChanged;
        _session.PlaybackInfoChanged += OnPlaybackInfoChanged;
        // Not awaited; if a refresh is already running this call is dropped by the guard, and
        // RefreshCoreAsync picks up the new session itself.
        RefreshAsync();
    }

    private void OnMediaPropertiesChanged(GlobalSystemMediaTransportControlsSession sender, MediaPropertiesChangedEventArgs args)
    {
        RefreshAsync();
    }

    private void OnPlaybackInfoChanged(GlobalSystemMediaTransportControlsSession sender, PlaybackInfoChangedEventArgs args)
    {
        RefreshAsync();
    }

    private async Task<System.Windows.Media.ImageSource?> LoadArtAsync(
        GlobalSystemMediaTransportControlsSessionMediaProperties props, string artKey)
    {
        // Repeated refreshes of the same track, for example on each playback change, reuse the
        // decoded image without touching the cache or the stream.
        if (string.Equals(artKey, _lastArtKey, StringComparison.Ordinal) && _lastArt is not null)
        {
            return _lastArt;
        }

        // The factory here yields null, so this lookup creates no image itself; decoding happens
        // further down only when nothing non-null comes back.
        var art = _artCache.GetOrLoad(artKey, () => null);
        if (art is not null)
        {
            _lastArt = art;
            _lastArtKey = artKey;
            Note("dari cache");
            return art;
        }

        try
        {
            if (props.Thumbnail is null)
            {
                Note("thumbnail null");
                return null;
            }
            using var stream = await props.Thumbnail.OpenReadAsync();
            // Streams of zero bytes or above 8,388,608 bytes (8 MiB) are skipped and the snapshot
            // gets no art.
            if (stream.Size == 0 || stream.Size > (ulong)MaxArtBytes)
            {
                Note($"thumbnail ukuran tidak wajar: {stream.Size}");
                return null;
            }

            var bitmap = new System.Windows.Media.Imaging.BitmapImage();
            bitmap.BeginInit();
            // OnLoad reads the whole stream during EndInit, so the image stays usable after the
            // using declaration disposes the stream.
            bitmap.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            // Setting only the width decodes at 128 pixels wide and scales the height to keep the
            // aspect ratio.
            bitmap.DecodePixelWidth = 128;
            bitmap.StreamSource = stream.AsStreamForRead();
            bitmap.EndInit();
            // Freezing makes the bitmap read-only so it can be used from threads other than the
            // one that decoded it.
            bitmap.Freeze();

            Note($"thumbnail ok: {stream.Size} byte -> {bitmap.PixelWidth}x{bitmap.PixelHeight}");
            // Whatever the cache hands back for this key is published; if it gives null, the
            // freshly decoded bitmap is used.
            var published = _artCache.GetOrLoad(artKey, () => bitmap) ?? bitmap;
            _lastArt = published;
            _lastArtKey = artKey;
            return _lastArt;
        }
        catch (Exception ex) when (ex is IOException or COMException or NotSupportedException)
        {
            Note($"decode gagal: {ex.GetType().Name}: {ex.Message}");
            // A failed decode leaves _lastArt and _lastArtKey as they were and returns no art for
            // this track.
            return null;
        }
    }

    /// <summary>Jejak diagnostik artwork hanya jika DYNAMICISLAND_TRACE_MEDIA=1.</summary>
    private static void Note(string message)
    {
        // Only the exact value "1" enables the trace; any other value or an unset variable keeps
        // Note silent.
        if (Environment.GetEnvironmentVariable("DYNAMICISLAND_TRACE_MEDIA") == "1")
            Log.Info($"[MEDIA-ART] {message}");
    }

    /// <summary>
    /// Sesi hilang di tengah pembacaan atau perintah: kosongkan art terakhir
    /// dan umumkan snapshot kosong.
    /// </summary>
    private void HandleSessionLost()
    {
        // Clearing the key forces the next refresh to look the art up again rather than reuse the
        // old image.
        _lastArtKey = string.Empty;
        _lastArt = null;
        Current = MediaSnapshot.Empty;
        Changed?.Invoke(this, Current);
    }

    /// <summary>Snapshot sesi untuk log diagnostik.</summary>
    public string DescribeSessions()
    {
        if (_manager is null) return "manager belum siap";
        try
        {
            var all = _manager.GetSessions();
            var current = _manager.GetCurrentSession();
            // Each session is listed as its app id followed by its playback status in brackets,
            // with "?" when the status cannot be read.
            var list = all.Count == 0 ? "(kosong)" : string.Join(", ", all.Select(session =>
            {
                string status = "?";
                try { status = session.GetPlaybackInfo()?.PlaybackStatus.ToString() ?? "?"; }
                catch (COMException) { }
                return $"{session.SourceAppUserModelId}[{status}]";
            }));
            return $"sesi={all.Count} current={current?.SourceAppUserModelId ?? "(null)"} " +
                   $"daftar={list}";
        }
        catch (COMException ex)
        {
            // Diagnostic text is returned instead of throwing, so a logging call cannot break the
            // caller.
            return $"gagal membaca sesi: {ex.Message}";
        }
    }

    public void Dispose()
    {
        if (_disposed) return;
        // Because the flag is set before any handler is removed, a second Dispose call returns at
        // once.
        _disposed = true;
        if (_manager != null)
        {
            _manager.CurrentSessionChanged -= OnCurrentSessionChanged;
            _manager.SessionsChanged -= OnSessionsChanged;
        }
        if (_session != null)
        {
            try
            {
                _session.MediaPropertiesChanged -= OnMediaPropertiesChanged;
                _session.PlaybackInfoChanged -= OnPlaybackInfoChanged;
            }
            catch (COMException)
            {
            }
        }

        _session = null;
        _manager = null;
        _lastArt = null;
        // Clearing the shared cache after dropping _lastArt releases every decoded image held for
        // this provider.
        _artCache.Clear();
    }
}
