namespace DynamicIsland.Core.State;

// Perangkat putar yang halus bisa mengirim satu notch sebagai deretan delta kecil.
// Delta dikumpulkan sampai threshold; yang kita butuhkan: pindah SAAT input
// datang, tapi tidak sekali lagi kalau input-nya berderet-deret.
//
// Cukup logika ini tanpa platform — yang handler WPF-nya cuma menerapkan hasilnya —
// supaya bisa diuji tanpa UI (Domain aturan: tidak ada P/Invoke, tidak ada thread UI).
public sealed class WheelScrollGate
{
    public int Threshold { get; init; } = 120;
    public TimeSpan Cooldown { get; init; } = TimeSpan.FromMilliseconds(120);
    // Seberapa lama jeda sebelum satu notch dianggap aksi baru (bukan kelanjutan deret).
    public TimeSpan IdleReset { get; init; } = TimeSpan.FromMilliseconds(400);

    public double SinceLastFeed { get; private set; }
    public int Accumulated { get; private set; }
    public double CooldownRemaining { get; private set; }

    public bool IsCoolingDown => CooldownRemaining > 0;

    public void Advance(TimeSpan elapsed)
    {
        if (elapsed <= TimeSpan.Zero) return;
        var seconds = elapsed.TotalSeconds;
        SinceLastFeed += seconds;
        // Lebih lama dari jeda maksimum antar-notch berarti jari sudah berhenti.
        if (SinceLastFeed >= IdleReset.TotalSeconds)
        {
            CooldownRemaining = 0;
            Accumulated = 0;
            return;
        }
        if (CooldownRemaining > 0)
            CooldownRemaining = Math.Max(0, CooldownRemaining - seconds);
    }

    // Balikan = kategori yang boleh digerakkan sekarang: -1, 0, atau +1.
    public int Feed(int delta)
    {
        // Returns -1, 0 or +1; zero delta leaves all state untouched.
        if (delta == 0) return 0;
        // Lawan arah menghapus sisa arah lama; tanpa ini notch melawan bakal ketahan
        // di bawah threshold oleh saldo arah sebelumnya.
        if (Accumulated != 0 && Math.Sign(delta) != Math.Sign(Accumulated)) Accumulated = 0;
        Accumulated += delta;
        SinceLastFeed = 0;
        if (IsCoolingDown)
        {
            // Cukup untuk TIDAK mengulang seluruh putaran (yang lalu membalik arah),
            // tapi tidak sebanyak itu sampai deretan notch membuat tampilan lari.
            Accumulated = Math.Clamp(Accumulated, -Threshold * 2, Threshold * 2);
            return 0;
        }
        // Small deltas add up, e.g. four 30-unit steps reach 120 and move once.
        if (Math.Abs(Accumulated) < Threshold) return 0;

        var direction = Math.Sign(Accumulated);
        // The balance is cleared after a move so the same notch cannot trigger again, and the
        // cooldown blocks further moves for 120 ms.
        Accumulated = 0;
        CooldownRemaining = Cooldown.TotalSeconds;
        return direction;
    }

    public void Reset()
    {
        Accumulated = 0;
        CooldownRemaining = 0;
        SinceLastFeed = 0;
    }
}
