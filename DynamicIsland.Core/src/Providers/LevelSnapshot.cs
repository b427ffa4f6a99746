namespace DynamicIsland.Core.Providers;

/// <summary>
/// Snapshot level sistem (volume audio atau kecerahan layar).
/// </summary>
public sealed record LevelSnapshot
{
    /// <summary>
    /// Nilai sistem tersedia. Monitor kecerahan bisa gagal pada panel eksternal yang tak
    /// mendukung DDC/CI — pada kondisi itu ikon kecerahan tak ditampilkan. Volume jarang gagal.
    /// </summary>
    public bool IsAvailable { get; init; } = true;

    /// <summary>Nilai 0..100. Nilai yang ditampilkan, lihat <see cref="EffectivePercent"/>.</summary>
    public int Percent { get; init; }

    /// <summary>Muted — hanya bermakna untuk volume audio (monitor kecerahan: selalu false).</summary>
    public bool IsMuted { get; init; }

    /// <summary>Nama perangkat tempat level ini diukur. Kosong bila tak diketahui.</summary>
    public string DeviceName { get; init; } = string.Empty;

    /// <summary>Nilai yang ditampilkan: 0 saat dibisukan.</summary>
    public int EffectivePercent => IsMuted ? 0 : Percent;

    /// <summary>Snapshot saat nilai tak tersedia.</summary>
    public static LevelSnapshot Unknown { get; } = new() { IsAvailable = false };
}
