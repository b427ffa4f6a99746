namespace DynamicIsland.Core.Providers;

/// <summary>
/// Penanda privasi: apakah mikrofon dan/atau kamera sedang dipakai.
/// </summary>
public sealed record PrivacySnapshot
{
    /// <summary>Kamera (webcam) sedang diakses aplikasi.</summary>
    public bool CameraInUse { get; init; }

    /// <summary>Mikrofon sedang diakses aplikasi.</summary>
    public bool MicrophoneInUse { get; init; }

    /// <summary>Nama aplikasi yang memakai kamera. Kosong bila tidak ada.</summary>
    public string CameraApp { get; init; } = string.Empty;

    /// <summary>Nama aplikasi yang memakai mikrofon. Kosong bila tidak ada.</summary>
    public string MicrophoneApp { get; init; } = string.Empty;

    /// <summary>Ada perangkat input sensitif yang sedang aktif.</summary>
    public bool AnyInUse => CameraInUse || MicrophoneInUse;

    /// <summary>Snapshot kosong: tak ada kamera maupun mikrofon aktif.</summary>
    public static PrivacySnapshot None { get; } = new();
}
