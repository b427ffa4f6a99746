namespace DynamicIsland.Core.Providers;

/// <summary>
/// &quot;Now Playing&quot; dan posisi lagu.
/// </summary>
public sealed record MediaSnapshot
{
    /// <summary>
    /// Unit Separator (U+001F) joins the key parts because it practically never occurs in titles or
    /// artist names, so "A"+"BC" and "AB"+"C" give distinct keys. Position is left out, so a seek
    /// or tick never looks like a track change.
    /// </summary>
    private const string TrackKeySeparator = "\u001F";

    /// <summary>Ada sesi media yang terdeteksi.</summary>
    public bool HasSession { get; init; }

    /// <summary>Sedang diputar (bukan jeda).</summary>
    public bool IsPlaying { get; init; }

    /// <summary>Judul; kosong bila belum ada konten.</summary>
    public string Title { get; init; } = string.Empty;

    /// <summary>Artis/penerbit.</summary>
    public string Artist { get; init; } = string.Empty;

    /// <summary>Nama album bila tersedia.</summary>
    public string Album { get; init; } = string.Empty;

    /// <summary>
    /// AUMID sesi pemutar.
    /// </summary>
    public string SourceApp { get; init; } = string.Empty;

    /// <summary>Posisi saat ini dalam lagu — dipakai menghitung progres bar.</summary>
    public TimeSpan Position { get; init; }

    /// <summary>Durasi total lagu; nol bila tak diketahui.</summary>
    public TimeSpan Duration { get; init; }

    /// <summary>
    /// Kunci pengenal lagu stabil — mengabaikan posisi.
    /// </summary>
    public string TrackKey => $"{SourceApp}{TrackKeySeparator}{Title}{TrackKeySeparator}{Artist}";

    /// <summary>Fraksi 0..1 progres lagu. 0 bila durasi tak diketahui.</summary>
    public double Progress =>
        Duration > TimeSpan.Zero
            ? Math.Clamp(Position.TotalSeconds / Duration.TotalSeconds, 0d, 1d)
            : 0d;

    /// <summary>Kartu lagu nyata bisa digambar.</summary>
    public bool HasTrack => HasSession && !string.IsNullOrWhiteSpace(Title);

    /// <summary>Snapshot hampa: tanpa sesi media terdeteksi.</summary>
    public static MediaSnapshot Empty { get; } = new();
}
