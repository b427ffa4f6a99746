namespace DynamicIsland.Core.Providers;

/// <summary>Keadaan baterai satu perangkat periferal yang diproyeksikan ke layar.</summary>
public sealed record DeviceBattery
{
    /// <summary>Nama perangkat.</summary>
    public required string Name { get; init; }
    /// <summary>Persen 0–100; -1 bila perangkat tidak melapor.</summary>
    public int Percent { get; init; } = -1;
    /// <summary>Perangkat sedang tersambung.</summary>
    public bool IsConnected { get; init; } = true;

    /// <summary>
    /// Out-of-range values such as 150 count as unreported, not as a full battery.
    /// </summary>
    public bool HasPercent => Percent is >= 0 and <= 100;
    /// <summary>Hampir habis: persen diketahui dan di bawah 20.</summary>
    public bool IsLow => HasPercent && Percent < BatterySnapshot.LowPercent;
}

/// <summary>Urutan tampil baterai perangkat periferal.</summary>
public static class DeviceBatteryOrder
{
    /// <summary>Urutan:
    /// 1) <see cref="DeviceBattery.IsLow"/> dahulu;
    /// 2) yang berpersen sebelum yang tidak;
    /// 3) persen terkecil dahulu, lalu nama tanpa membedakan huruf besar/kecil.</summary>
    public static IReadOnlyList<DeviceBattery> ForDisplay(IEnumerable<DeviceBattery> devices)
    {
        ArgumentNullException.ThrowIfNull(devices);
        // OrderBy is stable, so devices equal on all keys keep their input order; unreported
        // devices sort after all reported ones through the int.MaxValue key.
        return devices
            .OrderByDescending(device => device.IsLow)
            .ThenByDescending(device => device.HasPercent)
            .ThenBy(device => device.HasPercent ? device.Percent : int.MaxValue)
            .ThenBy(device => device.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Unlike ForDisplay, this does not reject a null sequence up front.
    /// </summary>
    public static bool AnyLow(IEnumerable<DeviceBattery> devices)
        => devices.Any(device => device.IsLow);
}
