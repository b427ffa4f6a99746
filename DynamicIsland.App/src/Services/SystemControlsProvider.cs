using System;
using System.Collections.Generic;
using System.IO;
using System.Security;
using System.Windows;
using DynamicIsland.App.Interop;
using DynamicIsland.Core.Controls;
using Microsoft.Win32;

namespace DynamicIsland.App.Services;

/// <summary>
/// Provider kontrol cepat. Setiap kontrol di katalog selalu punya implementasi di sini
/// dan dibaca dari lapisan yang memang memegang nilainya:
/// - senyap        → CoreAudio, dibaca lewat <see cref="VolumeProvider"/> yang sudah ada;
/// - mode gelap    → HKCU\…\Themes\Personalize;
/// - cahaya malam  → CloudStore blob biner.
///
/// Kunci yang tidak bisa dibuka membuat kontrolnya tidak ditawarkan — tidak ada tombol yang pura-pura.
/// </summary>
public sealed partial class SystemControlsProvider : IDisposable
{
    private readonly VolumeProvider? _volume;

    private const string PersonalizePath =
        @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";
    private const string NightLightSettingsPath =
        @"Software\Microsoft\Windows\CurrentVersion\CloudStore\Store\DefaultAccount\Current\" +
        @"default$windows.data.bluelightreduction.settings\windows.data.bluelightreduction.settings";
    private const string NightLightStatePath =
        @"Software\Microsoft\Windows\CurrentVersion\CloudStore\Store\DefaultAccount\Current\" +
        @"default$windows.data.bluelightreduction.bluelightreductionstate\windows.data.bluelightreduction.bluelightreductionstate";

    // Nilai dicari dengan memindai pasangan marker.
    private const byte MarkerFirst = 14;
    private const byte MarkerSecond = 0x15;

    public SystemControlsProvider(VolumeProvider? volume = null)
    {
        _volume = volume;
    }

    /// <summary>Didukung bila kunci status cahaya malam bisa dibuka.</summary>
    public bool NightLightSupported
    {
        get
        {
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(NightLightStatePath);
                // Only openability is checked; the blob itself may still read as null later.
                return key != null;
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException or SecurityException)
            {
                return false;
            }
        }
    }

    /// <summary>Kontrol yang saat ini punya implementasi nyata dan bisa dibaca.</summary>
    public IReadOnlyList<SystemToggle> Available => SystemToggles.Available(kind => kind switch
    {
        SystemToggleKind.Mute => _volume is not null,
        SystemToggleKind.DarkMode => true,
        SystemToggleKind.NightLight => NightLightSupported,
        _ => false,
    });

    /// <summary>Nilai nyata dari sistem — null bila tidak bisa dibaca (jangan dipaksa satu arah).</summary>
    public bool? IsOn(SystemToggleKind kind) => kind switch
    {
        SystemToggleKind.Mute => _volume?.Current.IsMuted,
        SystemToggleKind.DarkMode => ReadDarkMode(),
        SystemToggleKind.NightLight => ReadNightLight(),
        _ => null,
    };

    /// <summary>
    /// Returns whether the change was attempted; for mute that is true whenever a volume provider
    /// exists.
    /// </summary>
    public bool Toggle(SystemToggleKind kind) => kind switch
    {
        SystemToggleKind.Mute => ToggleMute(),
        SystemToggleKind.DarkMode => WriteDarkMode(!(ReadDarkMode() ?? false)),
        SystemToggleKind.NightLight => ToggleNightLight(),
        _ => false,
    };

    private bool ToggleMute()
    {
        if (_volume is null) return false;
        _volume.ToggleMute();
        return true;
    }

    // ---- Mode gelap -------------------------------------------------------------

    /// <summary>AppsUseLightTheme = 0 → mode gelap. Null bila nilai tidak bisa dibaca.</summary>
    private static bool? ReadDarkMode()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(PersonalizePath);
            if (key?.GetValue("AppsUseLightTheme") is int value) return value == 0;
            return null;
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or SecurityException or IOException)
        {
            return null;
        }
    }

    /// <summary>
    /// Mode aplikasi dan mode sistem diset bersama. Perubahan disiarkan agar Explorer
    /// dan aplikasi lain menyusul.
    /// </summary>
    private static bool WriteDarkMode(bool dark)
    {
        try
        {
            // CreateSubKey makes the key if it is missing, so writing works even where reading
            // returned null.
            using (var key = Registry.CurrentUser.CreateSubKey(PersonalizePath, writable: true)!)
            {
                key.SetValue("AppsUseLightTheme", dark ? 0 : 1, RegistryValueKind.DWord);
                // Both the app and the system theme get the same value; with only
                // AppsUseLightTheme set, the taskbar and Explorer would keep the old theme.
                key.SetValue("SystemUsesLightTheme", dark ? 0 : 1, RegistryValueKind.DWord);
                key.Flush();
            }
            // This runs only after the key is flushed and disposed, so listeners that reread the
            // registry see the new values.
            BroadcastThemeChange();
            Log.Info($"Mode gelap: {(dark ? "aktif" : "nonaktif")}");
            return true;
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or SecurityException or IOException)
        {
            Log.Warn($"Mode gelap tidak bisa diubah: {ex.Message}");
            return false;
        }
    }

    /// <summary>Siaran resmi perubahan tema; tanpanya nilai registry berubah diam-diam.</summary>
    private static void BroadcastThemeChange()
    {
        try
        {
            // SMTO_ABORTIFHUNG with a 1000 ms timeout keeps a hung window from blocking the caller
            // for long.
            NativeMethods.SendMessageTimeout(
                NativeMethods.HWND_BROADCAST,
                NativeMethods.WM_SETTINGCHANGE,
                IntPtr.Zero,
                "ImmersiveColorSet",
                NativeMethods.SMTO_ABORTIFHUNG,
                1000u,
                out _);
        }
        catch (Exception ex) when (ex is EntryPointNotFoundException or DllNotFoundException)
        {
            Log.Warn($"Siaran perubahan tema gagal: {ex.Message}");
        }
    }

    // ---- Cahaya malam -----------------------------------------------------------

    /// <summary>
    /// Memindai <c>Data</c> dari belakang mencari pasangan penanda; byte sesudahnya
    /// 1 berarti aktif, 0 berarti nonaktif. Null bila tidak ditemukan atau tidak terbaca.
    /// </summary>
    private bool? ReadNightLight()
    {
        try
        {
            using var state = Registry.CurrentUser.OpenSubKey(NightLightStatePath, false);
            // A missing key, a non-binary value or a blob under 4 bytes gives null, not off, so
            // the switch never claims a state it could not read.
            if (state?.GetValue("Data") is not byte[] data || data.Length < 4) return null;

            var at = NightLightStateIndex(data);
            return at < 0 ? null : data[at] == 0x01;
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or SecurityException or IOException)
        {
            return null;
        }
    }

    /// <summary>
    /// Index of the state byte (0x00 or 0x01) after the last marker pair in the blob; -1 when
    /// there is none. The read and the toggle both use it, so the byte flipped is the one read.
    /// </summary>
    private static int NightLightStateIndex(byte[] data)
    {
        // Scanning backwards from the end finds the last marker pair first. Starting at Length
        // - 3 keeps i + 2 inside the array; a 4-byte blob gives i = 1 and 0.
        for (var i = data.Length - 3; i >= 0; i--)
        {
            if (data[i] != MarkerFirst || data[i + 1] != MarkerSecond) continue;
            // Any byte other than 0x01 or 0x00 after a marker pair is skipped, and the scan
            // goes on to earlier pairs.
            if (data[i + 2] is 0x00 or 0x01) return i + 2;
        }
        return -1;
    }

    public void Dispose() { }
}
