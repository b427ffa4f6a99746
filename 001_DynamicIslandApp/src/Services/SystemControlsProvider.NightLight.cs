using System.IO;
using System.Security;
using Microsoft.Win32;

namespace DynamicIsland.App.Services;

public sealed partial class SystemControlsProvider
{
    /// <summary>
    /// Membalik byte status sesudah pasangan penanda terakhir di blob <c>Data</c> yang sama yang
    /// dibaca <see cref="ReadNightLight"/>, lalu menulisnya kembali. False bila blob tidak ada,
    /// tidak memuat penanda, atau tidak bisa ditulis.
    /// </summary>
    private bool ToggleNightLight()
    {
        try
        {
            using var settings = Registry.CurrentUser.OpenSubKey(NightLightSettingsPath, writable: true);
            if (settings?.GetValue("Data") is not byte[] data || data.Length < 4) return false;

            // The same backwards scan as the read, so the byte flipped is the one the read reports.
            for (var i = data.Length - 3; i >= 0; i--)
            {
                if (data[i] != MarkerFirst || data[i + 1] != MarkerSecond) continue;
                if (data[i + 2] is not (0x00 or 0x01)) continue;

                var on = data[i + 2] == 0x00;
                data[i + 2] = on ? (byte)0x01 : (byte)0x00;
                settings.SetValue("Data", data, RegistryValueKind.Binary);
                settings.Flush();
                Log.Info($"Cahaya malam: {(on ? "aktif" : "nonaktif")}");
                return true;
            }
            return false;
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or SecurityException or IOException)
        {
            Log.Warn($"Cahaya malam tidak bisa diubah: {ex.Message}");
            return false;
        }
    }
}
