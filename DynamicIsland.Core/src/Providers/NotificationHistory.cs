namespace DynamicIsland.Core.Providers;

/// <summary>
/// Deretan notifikasi terkini berkapasitas tetap — notifikasi masuk di depan (terbaru dulu),
/// yang paling lama dipotong saat penuh. Notifikasi yang sama persis dengan entri yang sudah ada
/// dipindah ke depan, sehingga notifikasi berulang tak bertumpuk jadi beberapa kartu.
/// </summary>
public sealed class NotificationHistory
{
    private const int DefaultCapacity = 8;

    private readonly int _capacity;
    private readonly List<NotificationEntry> _entries = [];

    /// <summary>Buat riwayat dengan kapasitas <paramref name="capacity"/> (lebih dari nol).</summary>
    public NotificationHistory(int capacity = DefaultCapacity)
    {
        // Capacity zero or below is rejected because Add always inserts before trimming, which
        // would leave the list never holding anything.
        if (capacity < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(capacity));
        }

        _capacity = capacity;
    }

    /// <summary>Kapasitas maksimum.</summary>
    public int Capacity => _capacity;

    /// <summary>Notifikasi, paling baru pertama.</summary>
    public IReadOnlyList<NotificationEntry> Entries => _entries;

    /// <summary>Jumlah notifikasi sekarang.</summary>
    public int Count => _entries.Count;

    /// <summary>
    /// Catat notifikasi masuk. Entri yang sama persis (App+Title+Detail sama) dibuang dari posisi
    /// lamanya dan entri baru ditaruh di depan. Entri yang tak punya judul maupun isi diabaikan
    /// (tak ada yang layak dirender).
    /// </summary>
    public bool Add(NotificationEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);

        // Blank entries return false and leave the list untouched, so callers can tell whether
        // anything changed.
        if (string.IsNullOrWhiteSpace(entry.Title) && string.IsNullOrWhiteSpace(entry.Detail))
        {
            return false;
        }

        // Duplicates use exact ordinal matching on App, Title and Detail and ignore ReceivedAt, so
        // a repeat moves to the front with its new time. At most one earlier match exists because
        // each Add removes it.
        int duplicate = _entries.FindIndex(stored =>
            string.Equals(stored.App, entry.App, StringComparison.Ordinal)
            && string.Equals(stored.Title, entry.Title, StringComparison.Ordinal)
            && string.Equals(stored.Detail, entry.Detail, StringComparison.Ordinal));
        if (duplicate >= 0)
        {
            _entries.RemoveAt(duplicate);
        }

        // Removing the duplicate before inserting keeps the entry count from briefly exceeding
        // capacity for a repeat and preserves newest-first order.
        _entries.Insert(0, entry);
        while (_entries.Count > _capacity)
        {
            // The oldest entries sit at the end, so trimming from the tail drops them.
            _entries.RemoveAt(_entries.Count - 1);
        }

        return true;
    }

    /// <summary>Kosongkan riwayat.</summary>
    public void Clear() => _entries.Clear();
}
