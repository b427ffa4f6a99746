using System.Runtime.InteropServices;
using DynamicIsland.Core.Providers;
using Windows.Devices.Enumeration;

namespace DynamicIsland.App.Services;

/// <summary>
/// Baterai perangkat Bluetooth yang dipasangkan (headset, mouse, keyboard), dibaca lewat
/// Windows.Devices.Enumeration: tiap perangkat dipasangkan dicari node perangkatnya lewat
/// ContainerId, lalu properti baterai Bluetooth yang ditulis Windows dibaca dari sana.
/// </summary>
public sealed class BluetoothBatteryProvider
{
    // DEVPKEY_Bluetooth_Battery: the percent Windows itself shows under Settings > Bluetooth.
    private const string BatteryKey = "{104EA319-6EE2-4701-BD47-8DDBF425BBE5} 2";
    private const string IsConnectedKey = "System.Devices.Aep.IsConnected";
    private const string ContainerIdKey = "System.Devices.Aep.ContainerId";

    // Paired classic Bluetooth and Bluetooth LE association endpoints.
    private const string PairedDevices =
        "(System.Devices.Aep.ProtocolId:=\"{e0cbf06c-cd8b-4647-bb8a-263b43f0f974}\" OR " +
        "System.Devices.Aep.ProtocolId:=\"{bb7bb05e-5972-42b5-94fc-76eaa7084d49}\") AND " +
        "System.Devices.Aep.IsPaired:=System.StructuredQueryType.Boolean#True";

    private IReadOnlyList<DeviceBattery> _devices = Array.Empty<DeviceBattery>();
    private int _refreshing;

    /// <summary>Raised on the refreshing thread when the listed devices or their levels change.</summary>
    public event EventHandler? Changed;

    /// <summary>True once an enumeration has succeeded.</summary>
    public bool IsAvailable { get; private set; }

    /// <summary>Devices in display order (<see cref="DeviceBatteryOrder.ForDisplay"/>).</summary>
    public IReadOnlyList<DeviceBattery> Devices => Volatile.Read(ref _devices);

    public async Task RefreshAsync()
    {
        // A refresh already running is not repeated; its result arrives through Changed.
        if (Interlocked.Exchange(ref _refreshing, 1) == 1)
            return;
        try
        {
            var endpoints = await DeviceInformation.FindAllAsync(
                PairedDevices, new[] { IsConnectedKey, ContainerIdKey }, DeviceInformationKind.AssociationEndpoint);
            var found = new List<DeviceBattery>();
            foreach (var endpoint in endpoints)
            {
                var connected = endpoint.Properties.TryGetValue(IsConnectedKey, out var connectedValue) && connectedValue is true;
                var percent = endpoint.Properties.TryGetValue(ContainerIdKey, out var container) && container is Guid id
                    ? await ReadBatteryAsync(id)
                    : -1;
                found.Add(new DeviceBattery
                {
                    Name = string.IsNullOrWhiteSpace(endpoint.Name) ? "Perangkat Bluetooth" : endpoint.Name,
                    Percent = percent,
                    IsConnected = connected,
                });
            }

            IsAvailable = true;
            var ordered = DeviceBatteryOrder.ForDisplay(found);
            if (!ordered.SequenceEqual(Devices))
            {
                Volatile.Write(ref _devices, ordered);
                Changed?.Invoke(this, EventArgs.Empty);
            }
        }
        catch (Exception ex) when (ex is COMException or ArgumentException or UnauthorizedAccessException)
        {
            IsAvailable = false;
            Log.Warn($"Baterai Bluetooth tidak terbaca: {ex.Message}");
        }
        finally
        {
            Volatile.Write(ref _refreshing, 0);
        }
    }

    /// <summary>The battery percent on any device node of the container, or -1 when none reports one.</summary>
    private static async Task<int> ReadBatteryAsync(Guid containerId)
    {
        var nodes = await DeviceInformation.FindAllAsync(
            $"System.Devices.ContainerId:=\"{{{containerId}}}\"", new[] { BatteryKey }, DeviceInformationKind.Device);
        foreach (var node in nodes)
        {
            if (node.Properties.TryGetValue(BatteryKey, out var level) && level is byte percent)
                return percent;
        }
        return -1;
    }
}
