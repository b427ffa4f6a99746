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
            using var state = Registry.CurrentUser.OpenSubKey(NightLightStatePath, writable: true);
            if (state?.GetValue("Data") is not byte[] data || data.Length < 4) return false;

            var at = NightLightStateIndex(data);
            if (at < 0) return false;

            var on = data[at] == 0x00;
            data[at] = on ? (byte)0x01 : (byte)0x00;
            state.SetValue("Data", data, RegistryValueKind.Binary);
            state.Flush();
            Log.Info($"Cahaya malam: {(on ? "aktif" : "nonaktif")}");
            return true;
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or SecurityException or IOException)
        {
            Log.Warn($"Cahaya malam tidak bisa diubah: {ex.Message}");
            return false;
        }
    }
}
