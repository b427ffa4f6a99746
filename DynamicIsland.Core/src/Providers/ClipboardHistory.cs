namespace DynamicIsland.Core.Providers;

/// <summary>
/// Bentuk satu entri salinan yang diproyeksikan ke layar: teks, atau gambar beserta
/// ukurannya dan PNG-nya bila tersimpan.
/// </summary>
public sealed record ClipboardEntry(
    string Text, bool IsImage,
    (int Width, int Height)? ImageSize, DateTimeOffset CapturedAt,
    byte[]? ImagePng = null)
{
    /// <summary>Pratinjau satu baris: gambar dengan ukurannya, teks dilipat menjadi
    /// satu baris dan dipotong bila terlalu panjang.</summary>
    public string Preview => IsImage
        ? (ImageSize is { } size ? $"Gambar {size.Width}x{size.Height}" : "Gambar")
        : Collapse(Text);

    /// <summary>
    /// Folds all line breaks and runs of spaces to single spaces; e.g. text of 100 characters shows
    /// as its first 77 plus "...", exactly 80.
    /// </summary>
    private static string Collapse(string text)
    {
        var flat = text.Replace("\r\n", " ").Replace('\r', ' ').Replace('\n', ' ').Trim();
        while (flat.Contains("  ", StringComparison.Ordinal))
            flat = flat.Replace("  ", " ", StringComparison.Ordinal);
        // Whitespace-only text still gets a visible placeholder, though the history never accepts
        // such text.
        if (flat.Length == 0) return "(kosong)";
        if (flat.Length > 80) return flat[..77] + "...";
        return flat;
    }

    /// <summary>
    /// Records built directly may carry null text despite the non-nullable type, so this guards
    /// with zero.
    /// </summary>
    public int Length => Text?.Length ?? 0;

    /// <summary>Bisa disalin kembali. Baris gambar tanpa PNG tersimpan
    /// membawa <see cref="ImagePng"/> kosong — tampil, tak bisa disalin ulang.</summary>
    public bool CanCopy => IsImage
        ? ImagePng is { Length: > 0 }
        : !string.IsNullOrEmpty(Text);
}

/// <summary>
/// Riwayat salinan, terbaru di depan. Teks yang sama dengan entri yang sudah ada
/// dipindah ke depan; salinan ulang teks #1 dalam <see cref="DuplicateWindow"/>
/// dibuang. Gambar tidak pernah di-dedup.
/// </summary>
public sealed class ClipboardHistory
{
    public static readonly TimeSpan DuplicateWindow = TimeSpan.FromMilliseconds(500);

    /// <summary>
    /// Mutable so the limit can change at runtime; SetCapacity trims the oldest entries
    /// immediately.
    /// </summary>
    private int _capacity;
    private readonly List<ClipboardEntry> _entries = new();

    public ClipboardHistory(int capacity = 10)
    {
        if (capacity < 1) throw new ArgumentOutOfRangeException(nameof(capacity));
        _capacity = capacity;
    }

    public int Capacity => _capacity;

    public void SetCapacity(int capacity)
    {
        if (capacity < 1) throw new ArgumentOutOfRangeException(nameof(capacity));
        _capacity = capacity;
        while (_entries.Count > _capacity) _entries.RemoveAt(_entries.Count - 1);
    }

    public IReadOnlyList<ClipboardEntry> Entries => _entries;
    public int Count => _entries.Count;

    /// <summary>True bila entri diterima; false bila dibuang (kosong atau duplikat-beruntun).</summary>
    public bool Add(ClipboardEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        if (!entry.IsImage && string.IsNullOrWhiteSpace(entry.Text)) return false;

        if (!entry.IsImage)
        {
            // Ordinal, case-sensitive match: texts differing only in case or culture are kept as
            // separate entries.
            int existing = _entries.FindIndex(stored =>
                !stored.IsImage && string.Equals(stored.Text, entry.Text, StringComparison.Ordinal));
            if (existing >= 0)
            {
                // Only a re-copy of the current top entry within 500 ms is dropped; an older
                // duplicate, or one outside the window, is moved to the front with the new
                // timestamp.
                if (existing == 0 && entry.CapturedAt - _entries[0].CapturedAt < DuplicateWindow)
                    return false; // salinan ulang #1 dalam jendela duplikat
                _entries.RemoveAt(existing);
            }
        }
        // Gambar selalu ditambahkan apa adanya.

        _entries.Insert(0, entry);
        while (_entries.Count > _capacity) _entries.RemoveAt(_entries.Count - 1);
        return true;
    }

    public void Clear() => _entries.Clear();
}
