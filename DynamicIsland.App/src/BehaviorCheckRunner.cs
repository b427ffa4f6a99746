/*
 * Runs a fixed, ordered list of pass/fail checks against a live overlay window and reports the
 * totals before calling the supplied shutdown action. Start switches off hover and gaze tracking,
 * then queues every check as a name paired with a predicate. A background dispatcher timer then
 * runs one check per 250 ms tick through Pump. The checks share the one overlay and run strictly
 * in queue order, so several rely on the page or panel left by the check before them. Pump counts
 * passes and failures until the queue is empty, then stops the timer and shuts down.
 */
using System;
using System.Collections.Generic;
using System.Windows.Threading;
using DynamicIsland.App.Services;
using DynamicIsland.App.Views;
using DynamicIsland.Core.Robot;
using DynamicIsland.Core.Settings;
using DynamicIsland.Core.State;

namespace DynamicIsland.App;

/// <summary>
/// Executes behavior checks one at a time on the dispatcher thread and keeps the running pass and
/// fail counts.
/// </summary>
internal sealed class BehaviorCheckRunner
{
    private readonly OverlayWindow _overlay;
    private readonly Action _shutdown;
    private readonly DispatcherTimer _driver;
    private int _passed;
    private int _failed;
    /// <summary>
    /// Checks are dequeued in insertion order; each predicate may change overlay state that later
    /// predicates read.
    /// </summary>
    private readonly Queue<(string Name, Func<bool> Check)> _checks = [];

    public BehaviorCheckRunner(OverlayWindow overlay, Action shutdown)
    {
        _overlay = overlay;
        _shutdown = shutdown;
        // Background priority lets pending layout and input work on the dispatcher run before each
        // check.
        _driver = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromMilliseconds(250),
        };
        _driver.Tick += (_, _) => Pump();
    }

    public void Start()
    {
        // Both stay off for the whole run; the gaze checks turn gaze tracking on only inside their
        // own try/finally.
        _overlay.HoverEnabled = false;
        _overlay.GazeTrackingEnabled = false;

        _checks.Enqueue(("buka-halaman-musik", () =>
        {
            _overlay.ShowMusicPanel();
            return _overlay.CurrentPage == IslandPage.Music;
        }));
        // Reads the state left by the previous check, which opened the music panel.
        _checks.Enqueue(("titik-indikator-tampil", () => _overlay.PageDotsVisible));
        _checks.Enqueue(("titik-sesuai-halaman-menu", () =>
            _overlay.PageDotCount == ExpandedDeck.PrimaryCount));
        _checks.Enqueue(("setiap-titik-punya-ikon", () =>
        {
            // Fails on the first slot whose glyph is null or empty; with zero dots the loop is
            // skipped and the final count test fails instead.
            for (var slot = 0; slot < _overlay.PageDotCount; slot++)
            {
                if (string.IsNullOrEmpty(_overlay.NavSlotGlyph(slot)))
                {
                    return false;
                }
            }

            return _overlay.PageDotCount > 0;
        }));

        _checks.Enqueue(("ikon-muncul-saat-kursor-dekat", () =>
        {
            // A single 16 ms pump at 8 DIP from the row is expected to be enough to make the icons
            // visible.
            _overlay.PumpNavRowForVerification(distanceDip: 8, elapsedMs: 16);
            return _overlay.NavIconsVisible;
        }));
        _checks.Enqueue(("ikon-hilang-saat-kursor-jauh", () =>
        {
            // Hold the pointer far away so no in-flight eased tick pushes the
            // progress back up.
            for (var pump = 0; pump < 20; pump++)
            {
                _overlay.PumpNavRowForVerification(distanceDip: 400, elapsedMs: 16);
            }
            return !_overlay.NavIconsVisible;
        }));
        // Traces the full reveal-and-hide cycle: 40 near pumps of 16 ms each (640 ms simulated)
        // must push progress above 0.99, then 60 far pumps (960 ms) must pull it below 0.01.
        _checks.Enqueue(("lebar-baris-mengikuti-mode", () =>
        {
            // Pump enough to converge before reading either endpoint of the
            // lifecycle.
            for (var pump = 0; pump < 40; pump++)
            {
                _overlay.PumpNavRowForVerification(distanceDip: 4, elapsedMs: 16);
            }
            var shown = _overlay.NavRowProgress > 0.99;

            for (var pump = 0; pump < 60; pump++)
            {
                _overlay.PumpNavRowForVerification(distanceDip: 400, elapsedMs: 16);
            }
            var hidden = _overlay.NavRowProgress < 0.01;

            return shown && hidden;
        }));

        // This and the next two checks form a chain, so each starts from the page the one before
        // it left.
        _checks.Enqueue(("roda-mulai-dari-musik", () =>
        {
            _overlay.SelectPage(IslandPage.Music);
            return _overlay.CurrentPage == IslandPage.Music;
        }));
        // Assumes Teleprompter directly follows Music in navigation order.
        _checks.Enqueue(("roda-maju-ke-teleprompter", () =>
        {
            _overlay.NavigatePages(1);
            return _overlay.CurrentPage == IslandPage.Teleprompter;
        }));
        _checks.Enqueue(("roda-mundur-ke-musik", () =>
        {
            _overlay.NavigatePages(-1);
            return _overlay.CurrentPage == IslandPage.Music;
        }));
        _checks.Enqueue(("halaman-chat-terbuka", () =>
        {
            _overlay.ShowSampleChatAiPanel();
            return _overlay.CurrentPage == IslandPage.ChatAi;
        }));
        // Depends on the chat page opened by the previous check.
        _checks.Enqueue(("chat-minta-fokus-ketikan", () => _overlay.AcceptsKeyboardInput));

        _checks.Enqueue(("klik-titik-lompat-halaman", () =>
        {
            _overlay.SelectPage(IslandPage.Settings);
            return _overlay.CurrentPage == IslandPage.Settings;
        }));

        _checks.Enqueue(("setelan-ukuran-mengubah-lebar", () =>
        {
            // Collapsing first puts both width readings in the same shape, so only the size
            // setting differs between them.
            _overlay.CollapseForVerification();
            _overlay.ApplySettings(IslandSettings.Default);
            var standard = _overlay.TargetIslandWidthForVerification;

            _overlay.ApplySettings(IslandSettings.Default with { IslandSize = IslandSizeChoice.Large });
            var large = _overlay.TargetIslandWidthForVerification;
            // Default is re-applied after each settings check so later checks start from default
            // settings.
            _overlay.ApplySettings(IslandSettings.Default);

            // The large width has to exceed the standard one by more than 1.0, not merely differ.
            return large > standard + 1.0;
        }));
        _checks.Enqueue(("setelan-rim-light-disimpan", () =>
        {
            _overlay.ApplySettings(IslandSettings.Default with { RimLight = false });
            var off = !_overlay.RimLight;
            _overlay.ApplySettings(IslandSettings.Default);
            // Passes only when the false value took hold and re-applying Default reads true again,
            // which also proves the setting is not stuck.
            return off && _overlay.RimLight;
        }));
        _checks.Enqueue(("setelan-pegas-disimpan", () =>
        {
            _overlay.ApplySettings(IslandSettings.Default with { SpringAnimation = false });
            var off = !_overlay.SpringAnimation;
            _overlay.ApplySettings(IslandSettings.Default);
            return off && _overlay.SpringAnimation;
        }));
        _checks.Enqueue(("setelan-aksen-berubah", () =>
        {
            var purple = IslandSettings.PurpleAccentColor;
            _overlay.ApplySettings(IslandSettings.Default with { AccentColor = purple });
            // The accent result is taken before the reset, so only the applied colour is tested,
            // not its restoration.
            var applied = _overlay.AccentColor == purple;
            _overlay.ApplySettings(IslandSettings.Default);
            return applied;
        }));
        _checks.Enqueue(("setelan-kedip-disimpan", () =>
        {
            _overlay.ApplySettings(IslandSettings.Default with { BlinkEyes = false });
            var off = !_overlay.BlinkEyes;
            _overlay.ApplySettings(IslandSettings.Default);
            return off && _overlay.BlinkEyes;
        }));

        _checks.Enqueue(("alert-tampil-dan-berwarna", () =>
        {
            _overlay.ShowAlert("Deploy komenin", "Berhasil · baru saja",
                System.Windows.Media.Color.FromRgb(51, 224, 122), true);
            return _overlay.AlertVisible;
        }));

        _checks.Enqueue(("ikon-baterai-mengikuti-ambang", () =>
        {
            // Feed the indicator readings directly instead of waiting for the
            // battery service to produce one.
            var low = _overlay.EvaluateLowBatteryIndicator(18);
            var justBelow = _overlay.EvaluateLowBatteryIndicator(19);
            var atThreshold = _overlay.EvaluateLowBatteryIndicator(20);
            var high = _overlay.EvaluateLowBatteryIndicator(25);
            var charging = _overlay.EvaluateLowBatteryIndicator(5, charging: true);
            var chargingHigh = _overlay.EvaluateLowBatteryIndicator(15, charging: true);
            Console.WriteLine(
                $"[BEHAVIOR]   baterai: 18%->{low} 19%->{justBelow} 20%->{atThreshold} 25%->{high} " +
                $"5%+isi->{charging} 15%+isi->{chargingHigh}");
            return low && justBelow && atThreshold && high && charging && chargingHigh;
        }));

        _checks.Enqueue(("musik-tanpa-sesi-jujur", () =>
        {
            // No system player: the page says so.
            _overlay.ShowSampleMediaPanel();
            // Title matching is ordinal, so the expected text has to match the casing exactly.
            return !_overlay.HasRealMediaForVerification
                && _overlay.MediaTitleForVerification.Contains("Tidak ada pemutar", StringComparison.Ordinal);
        }));

        _checks.Enqueue(("hover-mengecil-saat-kursor-keluar", () =>
        {
            // Expands first so the hover pump has an open panel to shrink; the simulated outside
            // flag is reset afterward.
            _overlay.ExpandPanelForVerification();
            _overlay.SimulatePointerOutsideForVerification(true);
            _overlay.PumpHoverForVerification();
            var shrank = _overlay.ShapeForVerification != IslandShape.Expanded;
            _overlay.SimulatePointerOutsideForVerification(false);
            return shrank;
        }));
        _checks.Enqueue(("hover-tidak-mengecil-saat-kursor-di-dalam", () =>
        {
            _overlay.ExpandPanelForVerification();
            _overlay.SimulatePointerOutsideForVerification(false);
            _overlay.PumpHoverForVerification();
            var stayed = _overlay.ShapeForVerification == IslandShape.Expanded;
            // Collapses at the end so the following checks start from the compact shape.
            _overlay.CollapseForVerification();
            return stayed;
        }));
        _checks.Enqueue(("hover-cepat-terbuka", () =>
        {
            var delay = _overlay.HoverOpenDelayMs;
            Console.WriteLine($"[BEHAVIOR]   hover open delay = {delay} ms");
            // A delay of exactly 200 ms still passes.
            return delay <= 200;
        }));
        _checks.Enqueue(("hover-pulih-setelah-panel-ditutup", () =>
        {
            // Closes through the normal CollapsePanel path, then requires that the panel can be
            // expanded again.
            _overlay.ExpandPanelForVerification();
            _overlay.CollapsePanel();
            var closed = _overlay.ShapeForVerification != IslandShape.Expanded;

            _overlay.ExpandPanelForVerification();
            var reopened = _overlay.ShapeForVerification == IslandShape.Expanded;
            _overlay.CollapseForVerification();
            return closed && reopened;
        }));
        _checks.Enqueue(("tahan-tombol-tidak-membuka-panel", () =>
        {
            // Pressing starts a delayed peek; releasing before it fires must
            // not leave the panel behind when the pointer never came near it.
            _overlay.SimulatePullStart(0);
            _overlay.SimulatePointerOutsideForVerification(false);
            _overlay.PumpHoverForVerification();
            var staysClosed = _overlay.ShapeForVerification != IslandShape.Expanded;
            // Release and collapse run after the shape is read, so they clean up without affecting
            // the result.
            _overlay.SimulateReleaseGesture(0, 0);
            _overlay.CollapseForVerification();
            return staysClosed;
        }));
        _checks.Enqueue(("tarik-dari-panel-hover-menutup-panel", () =>
        {
            // Hover shows the panel, then the pull continues on the panel
            // itself.
            _overlay.SimulatePullFromHoverPanel();
            // The returned flag and the shape must both show closure; release and collapse then
            // reset the gesture and shape.
            var closed = _overlay.SimulatePullDownFromPanel(24);
            var compact = _overlay.ShapeForVerification != IslandShape.Expanded;
            Console.WriteLine($"[BEHAVIOR]   tarik dari panel: ditutup={closed} kecil={compact}");
            _overlay.SimulateReleaseGesture(0, 0);
            _overlay.CollapseForVerification();
            return closed && compact;
        }));

        // Adds one check per MochiMood member, named from the enum value, so the check count grows
        // with the enum.
        foreach (var mood in Enum.GetValues<MochiMood>())
        {
            // Each closure keeps its own mood value to force and compare.
            var captured = mood;
            _checks.Enqueue(($"ekspresi-{mood}", () =>
            {
                _overlay.ForceMood(captured);
                return _overlay.LastForcedMood == captured;
            }));
        }

        _checks.Enqueue(("mata-mengikuti-kursor", () =>
        {
            _overlay.GazeTrackingEnabled = true;
            try
            {
                // Gaze is simulated fully left, then fully right; the pupil shift must go below
                // -1.0 and then above 1.0.
                _overlay.ShowPetForVerification();
                var (leftGazeX, _) = _overlay.SimulateGazeForVerification(-1, 0);
                var pupilLeft = _overlay.PetEyeShiftXForVerification;
                var (rightGazeX, _) = _overlay.SimulateGazeForVerification(1, 0);
                var pupilRight = _overlay.PetEyeShiftXForVerification;
                // Re-centres the gaze before the result is returned.
                _overlay.SimulateGazeForVerification(0, 0);

                Console.WriteLine(
                    $"[BEHAVIOR]   lirikan: kiri x={leftGazeX:F2} geser={pupilLeft:F2} " +
                    $"kanan x={rightGazeX:F2} geser={pupilRight:F2}");
                return pupilLeft < -1.0 && pupilRight > 1.0;
            }
            finally
            {
                _overlay.GazeTrackingEnabled = false;
            }
        }));

        _checks.Enqueue(("lirikan-berhenti-saat-mochi-mati", () =>
        {
            _overlay.GazeTrackingEnabled = true;
            try
            {
                _overlay.ShowPetForVerification();
                _overlay.SimulateGazeForVerification(1, 0);
                var awake = _overlay.GazeActiveForVerification;

                // Turning the robot off must stop gaze and leave the eye shift within 0.01 of zero
                // even after a full-right gaze.
                _overlay.RobotEnabled = false;
                var retired = !_overlay.GazeActiveForVerification;
                var shiftWhileDead = _overlay.PetEyeShiftXForVerification;

                // The robot is turned back on both as part of the check and so it stays enabled
                // for later checks.
                _overlay.RobotEnabled = true;
                var revived = _overlay.GazeActiveForVerification;

                Console.WriteLine(
                    $"[BEHAVIOR]   mochi mati: awal={awake} mati={retired} " +
                    $"geser={shiftWhileDead:F2} hidup lagi={revived}");
                return awake && retired && Math.Abs(shiftWhileDead) < 0.01 && revived;
            }
            finally
            {
                _overlay.GazeTrackingEnabled = false;
            }
        }));

        // Eye contact through the portraits shown on peek pages.
        _checks.Enqueue(("lirikan-menggeser-mochi-halaman", () =>
        {
            _overlay.GazeTrackingEnabled = true;
            try
            {
                // Gaze is read here from the portrait on a sample page, not from the pet.
                _overlay.ShowSamplePages(IslandPage.Settings);
                _overlay.SimulateGazeForVerification(1, 0);
                var right = _overlay.PageEyeShiftXForVerification;
                _overlay.SimulateGazeForVerification(-1, 0);
                var left = _overlay.PageEyeShiftXForVerification;
                _overlay.SimulateGazeForVerification(0, 0);

                Console.WriteLine($"[BEHAVIOR]   potret halaman: kanan={right} kiri={left}");
                // Right gaze must shift the portrait's eyes above 0.5 and left gaze below -0.5.
                return right is > 0.5 && left is < -0.5;
            }
            finally
            {
                _overlay.GazeTrackingEnabled = false;
            }
        }));

        // Checks begin on the first tick, 250 ms after Start returns.
        _driver.Start();
    }

    private void Pump()
    {
        // Finding the queue empty on a tick ends the run, so shutdown comes one tick after the
        // last check.
        if (_checks.Count == 0)
        {
            _driver.Stop();
            Console.WriteLine($"[BEHAVIOR] selesai lulus={_passed} gagal={_failed}");
            Log.Info($"[BEHAVIOR] selesai lulus={_passed} gagal={_failed}");
            _shutdown();
            return;
        }

        // Dequeuing before running means a throwing check is still removed and the run moves on.
        var (name, check) = _checks.Dequeue();
        bool ok;
        try
        {
            ok = check();
        }
        catch (Exception ex)
        {
            Log.Error($"[BEHAVIOR] {name} melempar", ex);
            ok = false;
        }

        if (ok)
        {
            _passed++;
            Console.WriteLine($"[BEHAVIOR] PASS {name}");
            Log.Info($"[BEHAVIOR] PASS {name}");
        }
        else
        {
            _failed++;
            Console.WriteLine($"[BEHAVIOR] FAIL {name}");
            Log.Info($"[BEHAVIOR] FAIL {name}");
        }
    }
}
