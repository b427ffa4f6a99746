using System;

namespace DynamicIsland.Core.Chat;

/// <summary>
/// Membedakan galat konfigurasi (konfigurasi salah—jangan retry—
/// vs sementara/transport—retry) berdasarkan kode status HTTP.
/// </summary>
public static class RetryDecision
{
    /// <summary>
    /// Apakah kode status HTTP menandakan galat konfigurasi (4xx, kecuali 408 dan 429 yang sementara).
    /// </summary>
    public static bool IsConfigurationError(int statusCode) =>
        statusCode is >= 400 and < 500 and not 408 and not 429;

    /// <summary>
    /// Apakah percobaan ulang diteruskan ke backoff;
    /// 4xx selain 408 dan 429 dianggap galat konfigurasi dan menghentikan percobaan ulang.
    /// </summary>
    public static bool ShouldRetry(int? statusCode) =>
        statusCode is null || !IsConfigurationError(statusCode.Value);

    /// <summary>Pesan galat terpadu untuk ditampilkan ke pengguna.</summary>
    public static string Describe(int? statusCode) =>
        statusCode is null
            ? "Koneksi ke server chat terputus"
            : IsConfigurationError(statusCode.Value)
                ? $"Server menolak konfigurasi chat (HTTP {statusCode.Value}). " +
                  "Periksa alamat server dan token di Pengaturan."
                : $"Server chat sedang bermasalah (HTTP {statusCode.Value})";
}

/// <summary>
/// Backoff bertambah-lipat untuk koneksi ulang SSE dengan batasan dan jitter;
/// reset pada koneksi berhasil.
/// </summary>
/// <example>
/// <code>
/// var policy = new ReconnectPolicy();
/// var delay = policy.NextDelay(random); // ~1 dtk
/// policy.RecordFailure();
/// delay = policy.NextDelay(random);    // ~2 dtk
/// // Server memberi 400/401/403/404:
/// if (!RetryDecision.ShouldRetry(statusCode)) { /* tampilkan dan berhenti */ }
/// // Sukses menerima pesan pertama:
/// policy.Reset();
/// </code>
/// </example>
public sealed class ReconnectPolicy
{
    /// <summary>Galat berturut-turut sejak terakhir <see cref="Reset"/>.</summary>
    public int Attempt { get; private set; }

    /// <summary>
    /// Jeda deterministik sebelum jitter diterapkan, dibatasi oleh
    /// <see cref="MaxDelay"/>.
    /// </summary>
    public TimeSpan CurrentDelay =>
        TimeSpan.FromMilliseconds(
            Math.Min(
                InitialDelay.TotalMilliseconds * Math.Pow(Multiplier, Math.Min(Attempt, 16)),
                MaxDelay.TotalMilliseconds));

    /// <summary>
    /// Sampel jeda percobaan berikutnya dengan jitter.
    /// </summary>
    public TimeSpan NextDelay(Random? random = null)
    {
        // With the defaults, Attempt 0, 1, 2 gives 1, 2 and 4 seconds; from Attempt 6 onward 64
        // seconds is capped to 60.
        var delay = CurrentDelay;
        // A Jitter of zero or less makes the delay deterministic and leaves random unused.
        if (Jitter <= 0)
        {
            return delay;
        }

        random ??= Random.Shared;
        // The factor lies between 1.0 and 1.0 plus Jitter, so jitter only lengthens a delay; 4 s
        // with 0.20 becomes 4 to 4.8 s.
        var factor = 1.0 + random.NextDouble() * Jitter;
        // The cap is applied again after jitter, so at the ceiling every sample is exactly
        // MaxDelay.
        return TimeSpan.FromMilliseconds(Math.Min(delay.TotalMilliseconds * factor, MaxDelay.TotalMilliseconds));
    }

    /// <summary>Catat kegagalan; naikkan backoff.</summary>
    public void RecordFailure() => Attempt++;

    /// <summary>Kembalikan percobaan ke awal setelah koneksi berhasil.</summary>
    public void Reset() => Attempt = 0;

    /// <summary>Apakah jeda backoff telah mencapai batas <see cref="MaxDelay"/>.</summary>
    public bool IsAtCeiling => CurrentDelay >= MaxDelay;

    /// <summary>Jeda percobaan pertama.</summary>
    public TimeSpan InitialDelay { get; init; } = TimeSpan.FromSeconds(1);

    /// <summary>Batas atas jeda backoff (ceiling jadwal bertambah-lipat).</summary>
    public TimeSpan MaxDelay { get; init; } = TimeSpan.FromSeconds(60);

    /// <summary>Faktor pelipatan per kegagalan.</summary>
    public double Multiplier { get; init; } = 2.0;

    /// <summary>
    /// Jitter proporsional: jeda diperpanjang acak hingga +fraksi ini; batas
    /// maksimum tetap dipertahankan. Default 20%.
    /// </summary>
    public double Jitter { get; init; } = 0.20;
}
