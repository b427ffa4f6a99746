using System;
using System.Collections.Generic;
using System.Windows.Threading;
using DynamicIsland.App.Services;
using DynamicIsland.App.Views;
using DynamicIsland.Core.State;

namespace DynamicIsland.App;

/// <summary>
/// Checks the settings popup from the process that renders it: the gear
/// collapses the island first, then the full menu still appears. This is a
/// focused, repeatable route; the broader visual sweep stays in
/// ScreenshotRunner because it captures layouts rather than operating the
/// popup control.
/// </summary>
internal sealed class SettingsPopupCheckRunner
{
    private readonly OverlayWindow _overlay;
    private readonly Action _openSettings;
    private readonly Func<bool> _settingsOpen;
    private readonly Func<SettingsWindow?> _settingsWindowProbe;
    private readonly Action _shutdown;
    private readonly Action<bool> _applyFromOutside;
    private readonly DispatcherTimer _driver;
    private readonly Queue<(string Name, Action Action)> _steps = new();
    private DateTimeOffset _holdUntil;
    private string? _active;

    public SettingsPopupCheckRunner(
        OverlayWindow overlay,
        Action openSettings,
        Func<bool> settingsOpen,
        Func<SettingsWindow?> settingsWindowProbe,
        Action<bool> applyFromOutside,
        Action shutdown)
    {
        _overlay = overlay;
        _openSettings = openSettings;
        _settingsOpen = settingsOpen;
        _settingsWindowProbe = settingsWindowProbe;
        _applyFromOutside = applyFromOutside;
        _shutdown = shutdown;
        // Background priority lets pending layout and render work run before each step.
        _driver = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromMilliseconds(120),
        };
        _driver.Tick += (_, _) => Pump();
    }

    public void Start()
    {
        _overlay.HoverEnabled = false;
        _overlay.GazeTrackingEnabled = false;
        _steps.Enqueue(("panel-terbuka", () => _overlay.ShowSettingsPanel()));
        // Presses every control on the open panel: the full settings window
        // must open and the island must collapse.
        _steps.Enqueue(("tombol-semua-pengaturan", () =>
        {
            // Shape is read before the press, to confirm the open panel had the island expanded.
            Record("island-sebelum-terbuka", _overlay.ShapeForVerification == IslandShape.Expanded);
            Record("tombol-ditekan", _overlay.PressAllSettingsForVerification());
            Record("panel-lengkap-terbuka", _settingsOpen());
            Record("island-mengecil",
                _overlay.ShapeForVerification != IslandShape.Expanded);
        }));
        // While settings are open the island must hold collapsed, so hover
        // cannot reopen it.
        _steps.Enqueue(("hover-tidak-membuka-lagi", () =>
        {
            Record("penahan-hover-aktif", _overlay.HoldsCollapsedForVerification);
            Record("island-tetap-mengecil",
                _overlay.ShapeForVerification != IslandShape.Expanded);
        }));
        _steps.Enqueue(("setelan-baru-berfungsi", () =>
        {
            var window = _settingsWindowProbe();
            if (window is null)
            {
                Record("panel-untuk-setelan", false);
                return;
            }

            Record("swatch-aksen-tampil", window.AccentSwatchCount == 3);
            var accentBefore = window.AccentForVerification;
            window.SelectAccentForVerification(Core.Settings.IslandSettings.PurpleAccentColor);
            Record("aksen-tersimpan",
                string.Equals(window.AccentForVerification, Core.Settings.IslandSettings.PurpleAccentColor, StringComparison.OrdinalIgnoreCase));
            // Sets the original accent back so the check does not change the user's setting.
            window.SelectAccentForVerification(accentBefore);
        }));
        // A value that changes while the popup is open must show up in the
        // open popup.
        _steps.Enqueue(("setelan-dari-luar-tidak-hilang", () =>
        {
            var window = _settingsWindowProbe();
            if (window is null)
            {
                Record("panel-untuk-setelan-luar", false);
                return;
            }

            var before = _overlay.RobotEnabled;
            var target = !before;
            _applyFromOutside(target);
            Record("nilai-terbawa-ke-panel", window.SettingsForVerification.MochiEnabled == target);
            Record("aplikasi-menerima-nilai", _overlay.RobotEnabled == target);
            // Sets the original value back so the check does not change the user's setting.
            _applyFromOutside(before);
        }));
        _steps.Enqueue(("pembaruan-tampil-di-island", () =>
        {
            _overlay.ShowSettingsPanel();
            Record("baris-unduh-awal-tersembunyi", !_overlay.UpdateRowVisibleForVerification);
            // Any non-null version shows the row; null hides it again.
            _overlay.ShowUpdate(new Version(9, 9, 9));
            Record("baris-unduh-tampil-setelah-kabar", _overlay.UpdateRowVisibleForVerification);
            _overlay.ShowUpdate(null);
            Record("baris-unduh-tersembunyi-lagi", !_overlay.UpdateRowVisibleForVerification);
        }));
        _driver.Start();
    }

    private void Pump()
    {
        // The empty queue is checked first, so shutdown comes one tick after the last step's
        // action, not 1.6 s later.
        if (_steps.Count == 0)
        {
            _driver.Stop();
            Console.WriteLine("[SETTINGSPOPUP] selesai");
            Log.Info("[SETTINGSPOPUP] selesai");
            _shutdown();
            return;
        }

        // Each step holds 1.6 s so the popup and animations can settle before the next step runs.
        if (_active is not null && DateTimeOffset.UtcNow < _holdUntil)
        {
            return;
        }

        var (name, action) = _steps.Dequeue();
        _active = name;
        _holdUntil = DateTimeOffset.UtcNow.AddSeconds(1.6);
        try
        {
            action();
        }
        catch (Exception exception)
        {
            Log.Error("[SETTINGSPOPUP] gagal " + name, exception);
            Record(name + "-gagal", false);
            // A failure is logged and the run goes on with the next step, so one bad step never
            // stops the check.
            return;
        }
        Console.WriteLine("[SETTINGSPOPUP] " + name);
    }

    private static void Record(string name, bool ok)
    {
        // Each result prints as name=PASS or name=FAIL on stdout.
        Console.WriteLine("[SETTINGSPOPUP] " + name + "=" + (ok ? "PASS" : "FAIL"));
    }
}
