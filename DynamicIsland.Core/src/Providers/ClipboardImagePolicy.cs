namespace DynamicIsland.Core.Providers;

/// <summary>
/// Keputusan simpan/buang gambar salinan. PNG yang lebih besar dari
/// <see cref="MaxStoredBytes"/> tidak disimpan dan tampil sebagai baris yang tak bisa
/// disalin ulang.
/// </summary>
public static class ClipboardImagePolicy
{
    /// <summary>8 MiB.</summary>
    public const int MaxStoredBytes = 8 * 1024 * 1024;

    /// <summary>
    /// Zero bytes is rejected as well as anything above 8388608 bytes; exactly 8 MiB is still
    /// stored.
    /// </summary>
    public static bool IsStorable(long byteCount) => byteCount > 0 && byteCount <= MaxStoredBytes;

    /// <summary>Pesan untuk gambar yang tidak disimpan — tampil di kartu.</summary>
    public static string NotStoredMessage(string preview)
        => $"{preview} tidak disimpan — terlalu besar untuk disalin ulang";
}
