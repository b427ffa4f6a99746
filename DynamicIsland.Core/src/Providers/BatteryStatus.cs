namespace DynamicIsland.Core.Providers;

/// <summary>Bentuk keadaan baterai yang diproyeksikan ke layar. "Tidak ada baterai" adalah
/// bendera tersendiri, bukan persen yang kosong — untuk PC tanpa baterai, kartu
/// baterai harus absen, bukan muncul sebagai nol.</summary>
public sealed record BatterySnapshot
{
    /// <summary>Di bawah ini dianggap "hampir habis".</summary>
    public const int LowPercent = 20;

    /// <summary>Di bawah ini dianggap mendesak.</summary>
    public const int CriticalPercent = 10;

    /// <summary><c>false</c> ketika sistem melapor tidak ada baterai, atau keadaannya belum
    /// diketahui. Kartu harus tidak tampil sama sekali.</summary>
    public bool IsAvailable { get; init; }

    /// <summary>Persen muatan, 0–100; <c>-1</c> berarti belum diketahui.</summary>
    public int Percent { get; init; } = -1;

    /// <summary><c>true</c> ketika sedang diisi.</summary>
    public bool IsCharging { get; init; }

    /// <summary><c>true</c> ketika tersambung ke catu daya (AC); <c>null</c> berarti
    /// tidak diketahui.</summary>
    public bool? IsPluggedIn { get; init; }

    /// <summary>Sisa waktu dalam detik; <c>null</c> bila tidak diketahui.</summary>
    public int? SecondsRemaining { get; init; }

    /// <summary>Hampir habis — hanya ketika tidak sedang diisi.</summary>
    public bool IsLow => IsAvailable && !IsCharging
        && Percent is >= 0 and < LowPercent;

    /// <summary>Mendesak — di bawah <see cref="CriticalPercent"/> dan tidak sedang diisi.</summary>
    public bool IsCritical => IsAvailable && !IsCharging
        && Percent is >= 0 and < CriticalPercent;

    /// <summary>Sisa waktu sebagai teks, "" bila belum tahu.</summary>
    public string RemainingText => SecondsRemaining is { } left && left > 0
        ? FormatSeconds(TimeSpan.FromSeconds(left))
        : "";

    public static BatterySnapshot Unknown { get; } = new() { IsAvailable = false };

    private static string FormatSeconds(TimeSpan span)
        => span.TotalHours >= 1
            ? $"{(int)span.TotalHours} jam {span.Minutes} menit"
            : $"{span.Minutes} menit";
}

/// <summary>Menerjemahkan bidang-bidang status daya sistem ke
/// <see cref="BatterySnapshot"/>.</summary>
public static class BatteryStatusParser
{
    /// <summary>
    /// Bit flags are tested by mask, so several may be set together, e.g. charging plus low; the
    /// low and critical bits are not read, since thresholds come from the percent.
    /// </summary>
    public const byte FlagNoBattery = 0x80;
    public const byte FlagCharging = 0x08;
    public const byte FlagLow = 0x02;
    public const byte FlagCritical = 0x04;

    /// <summary>Persen <c>255</c> berarti tidak diketahui.</summary>
    public const byte PercentUnknown = 255;

    /// <summary>Bendera <c>255</c> berarti status baterai tidak diketahui.</summary>
    public const byte FlagUnknown = 0xFF;

    public const byte AcOnline = 1;
    public const byte AcOffline = 0;
    public const byte AcUnknown = 255;

    /// <param name="acLineStatus">Status catu daya: 0 = lepas, 1 = tersambung,
    /// selain itu tidak diketahui.</param>
    /// <param name="batteryFlag">Bendera baterai.</param>
    /// <param name="percent">Persen muatan; <c>255</c> = tidak diketahui.</param>
    /// <param name="secondsRemaining">Sisa waktu dalam detik; ≤ 0 = tidak diketahui.</param>
    public static BatterySnapshot Parse(
        byte acLineStatus, byte batteryFlag, byte percent, int secondsRemaining)
    {
        // The all-ones value must be checked before any mask test, because it would otherwise
        // match the no-battery and charging bits too.
        bool known = batteryFlag != FlagUnknown;
        // An unknown percent alone hides the card, even when the flags report a battery.
        if (percent == PercentUnknown
            || !known || (batteryFlag & FlagNoBattery) != 0)
        {
            return BatterySnapshot.Unknown;
        }

        return new BatterySnapshot
        {
            IsAvailable = true,
            Percent = percent > 100 ? -1 : percent,
            IsCharging = known && (batteryFlag & FlagCharging) != 0,
            IsPluggedIn = acLineStatus switch
            {
                AcOffline => false,
                AcOnline => true,
                _ => null,
            },
            SecondsRemaining = secondsRemaining <= 0 ? null : secondsRemaining,
        };
    }
}
