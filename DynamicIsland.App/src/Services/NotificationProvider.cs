using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using DynamicIsland.Core.Events;
using DynamicIsland.Core.Providers;
using Windows.UI.Notifications;
using Windows.UI.Notifications.Management;

namespace DynamicIsland.App.Services;

/// <summary>
/// Notifikasi global sistem. Memakai UserNotificationListener — satu-satunya
/// Windows API yang bisa membaca notifikasi aplikasi lain — yang aksesnya
/// harus disetujui pengguna sekali.
/// Tiap notifikasi BARU yang muncul diumpankan ke suara pulau.
/// </summary>
public sealed class NotificationProvider : IDisposable
{
    private const int MaxBatch = 10;

    private UserNotificationListener? _listener;
    private readonly Dictionary<uint, string> _seen = new();
    private readonly NotificationHistory _history = new(capacity: 8);
    private bool _disposed;

    // Status izin diperiksa SETIAP POLL, bukan hanya sekali: izin bisa telat
    // aktif (pengguna mengaktifkan toggle setelah pemeriksaan awal).
    // Panggil ulang RequestAccessAsync kalau belum Allowed, dan throttle retry
    // minimum 1 menit supaya polling tidak meminta izin setiap kali gagal.
    private bool _initialized;
    private DateTimeOffset _accessRetryAt;

    /// <summary>Notifikasi yang benar-benar baru terdeteksi.</summary>
    public event EventHandler<IslandEvent>? NotificationReceived;

    /// <summary>Riwayat terstruktur untuk halaman Log.</summary>
    public event EventHandler<NotificationEntry>? EntryAdded;

    public IReadOnlyList<NotificationEntry> Entries => _history.Entries;

    public async Task<bool> InitializeAsync()
    {
        if (_disposed)
        {
            return false;
        }

        try
        {
            _listener = UserNotificationListener.Current;
            AccessStatus = await _listener.RequestAccessAsync();
            // Only Allowed counts as initialized. Denied or Unspecified leaves the listener set,
            // so PollAsync keeps retrying.
            _initialized = AccessStatus == UserNotificationListenerAccessStatus.Allowed;

            // Notifikasi yang SUDAH ada saat pemantauan dimulai jangan dianggap
            // baru — tandai sebagai sudah-dilihat dulu. Gagal menandai hanya mungkin
            // berarti notifikasi lama muncul sebagai baru, jadi perlu dicatat.
            if (_initialized)
            {
                try { await MarkExistingAsSeenAsync(); }
                catch (Exception ex) when (ex is COMException or NotImplementedException or InvalidOperationException)
                { Log.Warn("Menandai notifikasi lama gagal: " + ex.Message); }
            }
            return _initialized;
        }
        catch (Exception ex) when (ex is COMException or UnauthorizedAccessException or NotImplementedException)
        {
            // If Current itself threw, _listener stays null and PollAsync returns early from then
            // on.
            AccessStatus = UserNotificationListenerAccessStatus.Denied;
            return false;
        }
    }

    /// <summary>Status akses pemantauan notifikasi lintas aplikasi.</summary>
    public UserNotificationListenerAccessStatus AccessStatus { get; private set; } =
        UserNotificationListenerAccessStatus.Unspecified;

    public async Task PollAsync()
    {
        if (_disposed || _listener is null)
        {
            return;
        }

        // Every poll passes through here until access is Allowed.
        if (!_initialized)
        {
            if (!await RetryAccessIfDueAsync())
            {
                return;
            }
        }

        try
        {
            var current = await _listener.GetNotificationsAsync(NotificationKinds.Toast);
            var scanned = 0;

            foreach (var notification in current)
            {
                if (_seen.ContainsKey(notification.Id))
                {
                    continue;
                }

                var key = BuildKey(notification);
                if (string.IsNullOrEmpty(key))
                {
                    continue;
                }

                // The counter rises only for new notifications, not for ones already seen or
                // skipped, so each poll takes in no more than MaxBatch new entries.
                if (scanned++ >= MaxBatch)
                {
                    // Sisanya untuk siklus berikut, agar tidak ada ledakan suara.
                    break;
                }

                // The id is recorded before conversion, so a notification whose text can't be read
                // is not tried again. One with an empty key is not recorded, so it is tried again
                // on every poll.
                _seen[notification.Id] = key;

                var islandEvent = ToIslandEvent(notification);
                if (islandEvent is not null)
                {
                    var entry = ToEntry(notification, islandEvent);
                    // Add can return false, and EntryAdded then stays silent. NotificationReceived
                    // is still raised for every converted notification.
                    if (_history.Add(entry))
                    {
                        EntryAdded?.Invoke(this, entry);
                    }
                    NotificationReceived?.Invoke(this, islandEvent);
                }
            }

            // Pruning works against the full list from the listener and not just the scanned
            // batch, so ids beyond MaxBatch are kept.
            PruneSeen(current);
        }
        catch (COMException)
        {
            // Notifikasi sesekali gagal dibaca; polling berikutnya mencoba lagi.
        }
        catch (UnauthorizedAccessException)
        {
            // Access was withdrawn while reading. Polling falls back to the throttled retry path,
            // and the first new request is made a minute from now.
            _initialized = false;
            _accessRetryAt = DateTimeOffset.UtcNow.AddMinutes(1);
        }
    }

    private async Task MarkExistingAsSeenAsync()
    {
        if (_listener is null)
        {
            return;
        }

        try
        {
            foreach (var notification in await _listener.GetNotificationsAsync(NotificationKinds.Toast))
            {
                // Existing ids are recorded even when their key is empty, because the poll checks
                // only the id and not the key.
                _seen[notification.Id] = BuildKey(notification);
            }
        }
        catch (COMException ex)
        {
            // Tanpa daftar awal pun polling tetap berjalan.
            Log.Warn("Menandai notifikasi lama gagal: " + ex.Message);
        }
    }

    /// <summary>
    /// Pemeriksaan status izin + retry ber-throttle. Dipanggil tiap poll
    /// sampai akses benar-benar Allowed. Mengembalikan apakah siklus ini
    /// sudah aktif.
    /// </summary>
    private async Task<bool> RetryAccessIfDueAsync()
    {
        if (_initialized || _disposed || _listener is null)
        {
            return _initialized;
        }
        // _accessRetryAt starts at its default value, so the first retry after a refused
        // InitializeAsync runs at once.
        if (DateTimeOffset.UtcNow < _accessRetryAt)
        {
            return false;
        }
        // The next retry time is set before the request, so a request that throws or is refused
        // also waits a minute before the next attempt.
        _accessRetryAt = DateTimeOffset.UtcNow.AddMinutes(1);

        try
        {
            AccessStatus = await _listener.RequestAccessAsync();
            _initialized = AccessStatus == UserNotificationListenerAccessStatus.Allowed;
            // Notifications already there when access arrives late are not new either.
            if (_initialized)
            {
                await MarkExistingAsSeenAsync();
            }
        }
        catch (Exception ex) when (ex is COMException or UnauthorizedAccessException)
        {
            _initialized = false;
        }
        return _initialized;
    }

    /// <summary>Kunci unik: gabungan aplikasi + teks. Aplikasi yang memperbarui
    /// notifikasi persis sama (tombol ditekan berkali-kali) tidak dianggap baru.</summary>
    private static string BuildKey(UserNotification notification)
    {
        try
        {
            var binding = notification.Notification?.Visual?.GetBinding(KnownNotificationBindings.ToastGeneric);
            if (binding is null)
            {
                return string.Empty;
            }

            // The unit separator keeps text boundaries distinct, so "ab"+"c" and "a"+"bc" produce
            // different keys.
            var texts = string.Join("\u001F", binding.GetTextElements()
                .Select(element => element.Text ?? string.Empty));
            // The key is only stored next to its id. New notifications are found by id, not by
            // comparing keys.
            return AppNameOf(notification) + "\u001F" + texts;
        }
        catch (COMException)
        {
            return string.Empty;
        }
        catch (NotImplementedException)
        {
            return string.Empty;
        }
    }

    /// <summary>Buang kunci notifikasi yang sudah tak ada, supaya ukuran
    /// dictionary tidak tumbuh tanpa batas selama berjam pakai.</summary>
    private void PruneSeen(IReadOnlyList<UserNotification> current)
    {
        // Pruning starts only above 40 entries. Ids that are no longer present are then removed
        // until 20 remain. Ids still present are never removed, even if that leaves more than 20.
        if (_seen.Count <= 40)
        {
            return;
        }

        var currentIds = new HashSet<uint>();
        foreach (var notification in current)
        {
            currentIds.Add(notification.Id);
        }

        foreach (var id in _seen.Keys.ToArray())
        {
            if (!currentIds.Contains(id) && _seen.Count > 20)
            {
                _seen.Remove(id);
            }
        }
    }

    /// <summary>Baris riwayat untuk satu notifikasi yang sudah terbaca.</summary>
    private static NotificationEntry ToEntry(UserNotification notification, IslandEvent evt)
    {
        var content = ReadNotification(notification);
        // The fallback applies if the second read fails after ToIslandEvent succeeded. It takes
        // the title and detail from the event instead.
        var (title, detail, app) = content ?? new NotificationContent(
            evt.Title, evt.Detail, AppNameOf(notification));
        return new NotificationEntry(app, title, detail, DateTimeOffset.UtcNow);
    }

    private static string AppNameOf(UserNotification notification)
    {
        try
        {
            // Every failure gives the same "Notifikasi" fallback, so no exception reaches the
            // caller from here.
            return notification.AppInfo?.DisplayInfo?.DisplayName ?? "Notifikasi";
        }
        catch (NotImplementedException)
        {
            // Aplikasi desktop klasik tertentu tak menyediakan properti ini.
            return "Notifikasi";
        }
        catch (COMException)
        {
            return "Notifikasi";
        }
        catch (InvalidOperationException)
        {
            return "Notifikasi";
        }
    }

    private readonly record struct NotificationContent(string Title, string Detail, string App);

    private static IslandEvent? ToIslandEvent(UserNotification notification)
    {
        if (ReadNotification(notification) is not { } content)
        {
            return null;
        }

        var (title, detail, app) = content;

        // An empty detail is replaced by the app name, so the alert always has a second line.
        return new IslandEvent
        {
            Kind = IslandEventKind.Notification,
            Source = EventSource.Notification,
            Priority = EventPriority.UserInteraction,
            Title = title,
            Detail = string.IsNullOrWhiteSpace(detail) ? app : detail,
            Glyph = "\uEA8F",
            Accent = "#F5A623",
            Duration = TimeSpan.FromSeconds(6),
        };
    }

    /// <summary>
    /// Membaca isi notifikasi: aplikasi, judul (teks pertama), dan detail
    /// (sisa teksnya) dari binding toast.
    /// </summary>
    private static NotificationContent? ReadNotification(UserNotification notification)
    {
        try
        {
            var binding = notification.Notification?.Visual?.GetBinding(KnownNotificationBindings.ToastGeneric);
            if (binding is null)
            {
                return null;
            }

            // Blank text elements are dropped here, unlike in BuildKey, so the title is the first
            // non-blank text.
            var texts = binding.GetTextElements()
                .Select(element => element.Text ?? string.Empty)
                .Where(text => !string.IsNullOrWhiteSpace(text))
                .ToList();

            if (texts.Count == 0)
            {
                return null;
            }

            var app = AppNameOf(notification);
            var title = texts[0];
            // For texts ["Ana", "Hi", "there"] the title is "Ana" and the detail is "Hi there". A
            // single text gives an empty detail.
            var detail = texts.Count > 1 ? string.Join(" ", texts.Skip(1)) : string.Empty;
            return new NotificationContent(string.IsNullOrWhiteSpace(title) ? app : title, detail, app);
        }
        catch (COMException)
        {
            return null;
        }
        catch (NotImplementedException)
        {
            return null;
        }
        catch (InvalidOperationException)
        {
            return null;
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // The flag is set first, so InitializeAsync and PollAsync return early from then on. A
        // poll that is already awaiting can still write to _seen.
        _disposed = true;
        _seen.Clear();
        _listener = null;
    }
}
