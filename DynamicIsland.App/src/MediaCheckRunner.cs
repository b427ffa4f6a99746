/*
 * Starts the real media session provider with an album-art cache, then polls its current snapshot
 * every 500 ms while a second 1-second timer asks the provider to refresh. The first snapshot with
 * a track is logged once, with its art details. Until then, every fourth poll logs the raw
 * snapshot and the provider's session description. Twelve seconds after construction, or
 * immediately if initialization fails, Finish stops both timers, disposes the provider, clears the
 * cache and calls the shutdown callback.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows.Threading;
using DynamicIsland.App.Services;

namespace DynamicIsland.App;

/// <summary>
/// Pemeriksa media: menyalakan penyedia media nyata, menunggu paling lama 12 detik
/// sampai ada lagu, lalu mencatat judul, artis, album, dan sampul albumnya ke log.
/// </summary>
internal sealed class MediaCheckRunner
{
    private readonly Action _shutdown;
    private readonly DispatcherTimer _timer;
    private readonly DispatcherTimer _refresh;
    /// <summary>
    /// Starts when the runner is constructed, not when StartAsync runs, so the 12-second limit
    /// includes the time spent in InitializeAsync.
    /// </summary>
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private MediaSessionProvider? _media;
    private AlbumArtCache? _cache;
    /// <summary>
    /// Set on the first snapshot that has a track. After that, neither the track log nor the
    /// diagnostic log runs again.
    /// </summary>
    private DynamicIsland.Core.Providers.MediaSnapshot? _reported;
    private bool _finished;
    private int _ticks;

    public MediaCheckRunner(Action shutdown)
    {
        _shutdown = shutdown;
        _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
        _timer.Tick += (_, _) => Pump();

        _refresh = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _refresh.Tick += async (_, _) =>
        {
            if (_media is not null)
            {
                await _media.RefreshAsync();
            }
        };
    }

    public async Task StartAsync()
    {
        Log.Info("[MEDIACHECK] mulai trace=" +
            (Environment.GetEnvironmentVariable("DYNAMICISLAND_TRACE_MEDIA") ?? "(null)"));

        _cache = new AlbumArtCache();
        _media = new MediaSessionProvider(_cache);
        try
        {
            await _media.InitializeAsync();
            Log.Info("[MEDIACHECK] provider siap");
        }
        catch (Exception ex)
        {
            Log.Error("[MEDIACHECK] inisialisasi gagal", ex);
            Finish();
            return;
        }

        _timer.Start();
        _refresh.Start();
    }

    private void Pump()
    {
        // Before the provider exists, MediaSnapshot.Empty stands in for the current snapshot.
        var snapshot = _media?.Current ?? DynamicIsland.Core.Providers.MediaSnapshot.Empty;

        if (snapshot.HasTrack && _reported is null)
        {
            var art = _media?.CurrentArt;
            Log.Info(
                $"[MEDIACHECK] judul=\"{snapshot.Title}\" " +
                $"artis=\"{snapshot.Artist}\" album=\"{snapshot.Album}\" " +
                $"app=\"{snapshot.SourceApp}\" playing={snapshot.IsPlaying} " +
                $"posisi={snapshot.Position:mm\\:ss} durasi={snapshot.Duration:mm\\:ss}");
            Log.Info(art is null
                ? "[MEDIACHECK] album art=TIDAK ADA"
                : $"[MEDIACHECK] album art=ADA {art.Width:F0}x{art.Height:F0} " +
                  $"frozen={art.IsFrozen} cache={_cache?.Count}");
            _reported = snapshot;
        }
        else if (_reported is null && _ticks++ % 4 == 0)
        {
            Log.Info(
                $"[MEDIACHECK] snapshot hasSession={snapshot.HasSession} " +
                $"judul=\"{snapshot.Title}\" app=\"{snapshot.SourceApp}\"");
            Log.Info("[MEDIACHECK] " + (_media?.DescribeSessions() ?? "provider null"));
        }

        // This check also runs after a track has been reported, so the runner lasts about 12
        // seconds unless initialization fails.
        if (_clock.Elapsed > TimeSpan.FromSeconds(12))
        {
            if (_reported is null)
            {
                Log.Info("[MEDIACHECK] tidak ada sesi media aktif");
            }

            Finish();
        }
    }

    private void Finish()
    {
        // The guard makes repeated calls do nothing, so the provider is disposed and shutdown is
        // called only once.
        if (_finished)
        {
            return;
        }

        _finished = true;
        _timer.Stop();
        _refresh.Stop();
        _media?.Dispose();
        _cache?.Clear();
        Log.Info("[MEDIACHECK] selesai");
        _shutdown();
    }
}
