/*
 * Drives the overlay through real clicks and keystrokes, records a PASS or FAIL entry per check,
 * then logs the tally and calls the shutdown callback. A 600 ms timer runs one queued step per
 * tick, so each action has that long to take effect before the next step checks it. WaitForCatalog
 * pauses that timer until the launcher catalog has entries.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using DynamicIsland.App.Interop;
using DynamicIsland.App.Services;
using DynamicIsland.App.Views;

namespace DynamicIsland.App;

/// <summary>
/// Verifikasi end-to-end jalur input nyata: klik, fokus, pengetikan perangkat-keras, dan
/// tombol kontrol.
///
/// Mekanisme pengetikan yang dipakai memakai SendInput + KEYEVENTF_UNICODE, yaitu jalur
/// yang sama persis dengan keyboard fisik: masuk ke antrian input thread, bukan ke
/// pesan WM_KEYDOWN langsung. Itu sebabnya test ini benar-benar membuktikan fokus dan
/// pengetikan nyata.
/// </summary>
internal sealed class InputCheckRunner
{
    private readonly OverlayWindow _overlay;
    private readonly Action _openTeleprompter;
    private readonly Action _shutdown;
    private readonly DispatcherTimer _timer;
    private readonly List<string> _results = new();
    private readonly Queue<Action> _steps = new();
    private string _typedBefore = string.Empty;

    public InputCheckRunner(OverlayWindow overlay, Action openTeleprompter, Action shutdown)
    {
        _overlay = overlay;
        _openTeleprompter = openTeleprompter;
        _shutdown = shutdown;
        _timer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(600) };
        _timer.Tick += (_, _) => RunNext();
    }

    public void Start()
    {
        _overlay.HoverEnabled = false;
        _overlay.GazeTrackingEnabled = false;

        // WaitForCatalog stops the step timer right after the launcher opens, so the focus and
        // typing checks wait for indexing.
        _steps.Enqueue(() => { _overlay.ShowLauncherPanel(); WaitForCatalog(); });

        _steps.Enqueue(() =>
        {
            Record("window-accepts-keyboard", _overlay.AcceptsKeyboardInput);
            Record("window-is-foreground", IsOverlayForeground());
            TextBox? box = _overlay.LauncherQueryBox;
            Record("launcher-box-exists", box is not null);
            Record("launcher-box-has-keyboard-focus", box?.IsKeyboardFocusWithin == true);
            // Cleared so the later exact match against "calc" is not spoiled by leftover text;
            // _typedBefore stays empty if there is no box.
            if (box is not null) { box.Text = string.Empty; _typedBefore = box.Text; }
        });

        _steps.Enqueue(() =>
        {
            Record("still-foreground-before-typing", IsOverlayForeground());
            uint sent = SendUnicode("calc");
            // Each character sends a key-down and a key-up event, so "calc" gives 8; SendInput
            // returns how many events it inserted, and any other count fails the check.
            Record("sendinput-accepted(count=" + sent + ")", sent == 8);
        });

        _steps.Enqueue(() =>
        {
            string after = _overlay.LauncherQueryBox?.Text ?? string.Empty;
            Record("typed-text-arrived(got=\"" + after + "\")", after == "calc");
            Record("typed-text-changed-from", after != _typedBefore);
            Record("search-ran-on-typed-input", _overlay.LauncherResultCount > 0);
        });

        // Collapsing and its check are separate steps, so the collapse gets one 600 ms tick to
        // apply before AcceptsKeyboardInput is read.
        _steps.Enqueue(() => _overlay.CollapsePanel());

        _steps.Enqueue(() => Record("collapsed-ignores-keyboard", !_overlay.AcceptsKeyboardInput));

        _steps.Enqueue(() => _overlay.ShowTeleprompterPanelForVerification());

        _steps.Enqueue(() =>
        {
            if (!_overlay.TryGetEditButtonScreenPoint(out int x, out int y))
            {
                Record("edit-button-visible", false);
                return;
            }
            Record("edit-button-visible", true);
            // ClickLeft sends no coordinates, so the cursor is placed first and the click lands
            // there.
            NativeMethods.SetCursorPos(x, y);
            ClickLeft();
        });

        _steps.Enqueue(() => Record("teleprompter-window-opened", IsAnyWindowTitled("Prompter")));

        _steps.Enqueue(Finish);

        _timer.Start();
    }

    private void RunNext()
    {
        // Finish, the last step, stops the timer itself; this guard covers a tick that arrives
        // with nothing queued.
        if (_steps.Count == 0) { _timer.Stop(); return; }
        _steps.Dequeue()();
    }

    // Pengetikan ke hasil pencarian butuh katalog terisi dulu: pengindeksan jalan di
    // thread latar, dan kueri berbasis-nama bisa tidak punya hasil selama masih kosong.
    private void WaitForCatalog()
    {
        _timer.Stop();
        int waited = 0;
        var poll = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(200) };
        poll.Tick += (_, _) =>
        {
            // 200 ms per poll and a 10000 ms cap give at most 50 polls; on timeout the steps
            // resume anyway and the typing checks may fail against an empty catalog.
            waited += 200;
            if (_overlay.LauncherCatalogCount > 0 || waited >= 10000)
            {
                poll.Stop();
                // The calling step was already dequeued, so restarting resumes with the step after
                // it.
                _timer.Start();
            }
        };
        poll.Start();
    }

    // --- SendInput unicode, jalur input nyata yang sama dengan keyboard fisik ---

    private static uint SendUnicode(string text)
    {
        var inputs = new List<NativeMethods.INPUT>();
        foreach (char character in text)
        {
            inputs.Add(KeyInput(character, NativeMethods.KEYEVENTF_UNICODE));
            inputs.Add(KeyInput(character, NativeMethods.KEYEVENTF_UNICODE | NativeMethods.KEYEVENTF_KEYUP));
        }
        return NativeMethods.SendInput((uint)inputs.Count, inputs.ToArray(), Marshal.SizeOf<NativeMethods.INPUT>());
    }

    /// <summary>
    /// With KEYEVENTF_UNICODE the virtual-key code stays 0 and the character itself goes in the
    /// scan-code field.
    /// </summary>
    private static NativeMethods.INPUT KeyInput(char character, uint flags) => new()
    {
        type = NativeMethods.INPUT_KEYBOARD,
        u = new NativeMethods.INPUTUNION
        {
            ki = new NativeMethods.KEYBDINPUT { wVk = 0, wScan = character, dwFlags = flags, dwExtraInfo = IntPtr.Zero }
        }
    };

    private static void ClickLeft()
    {
        // No move flag and zero offsets, so the press and release happen at the current cursor
        // position.
        var inputs = new[]
        {
            new NativeMethods.INPUT { type = NativeMethods.INPUT_MOUSE, u = new NativeMethods.INPUTUNION { mi = new NativeMethods.MOUSEINPUT { dwFlags = NativeMethods.MOUSEEVENTF_LEFTDOWN } } },
            new NativeMethods.INPUT { type = NativeMethods.INPUT_MOUSE, u = new NativeMethods.INPUTUNION { mi = new NativeMethods.MOUSEINPUT { dwFlags = NativeMethods.MOUSEEVENTF_LEFTUP } } },
        };
        NativeMethods.SendInput((uint)inputs.Length, inputs, Marshal.SizeOf<NativeMethods.INPUT>());
    }

    private bool IsOverlayForeground()
    {
        nint hwnd = new System.Windows.Interop.WindowInteropHelper(_overlay).Handle;
        // A window with no native handle yet gives zero and counts as not foreground.
        return hwnd != IntPtr.Zero && NativeMethods.GetForegroundWindow() == hwnd;
    }

    private static bool IsAnyWindowTitled(string fragment)
    {
        foreach (Window window in Application.Current.Windows)
        {
            // Matches case-insensitively and only windows already loaded, so a window still being
            // built does not pass.
            if (window.Title?.Contains(fragment, StringComparison.OrdinalIgnoreCase) == true && window.IsLoaded)
            {
                return true;
            }
        }
        return false;
    }

    private void Record(string name, bool ok) => _results.Add(name + "=" + (ok ? "PASS" : "FAIL"));

    private void Finish()
    {
        // Each entry ends in =PASS or =FAIL whatever values its name embeds, so the suffix alone
        // classifies it; with all 12 checks recorded and 2 failing, the summary reads 10 lulus, 2
        // gagal.
        int fails = _results.Count(result => result.EndsWith("FAIL", StringComparison.Ordinal));
        Log.Info("[INPUTCHECK] " + string.Join(" ", _results));
        Log.Info(string.Create(CultureInfo.InvariantCulture, $"[INPUTCHECK] selesai: {_results.Count - fails} lulus, {fails} gagal"));
        Console.WriteLine("[INPUTCHECK] " + string.Join(" ", _results));
        _timer.Stop();
        _shutdown();
    }
}
