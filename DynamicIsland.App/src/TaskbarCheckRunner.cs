/*
 * Steps the taskbar through four styles in order, ending by reapplying the default, and logs the
 * effect status after each change. Start logs the OS version, starts a 250 ms timer and applies
 * the first style right away. On each tick, once 1.5 s have passed since the last style was
 * applied, the runner logs that state as ready and applies the next one. When the queue is empty,
 * the timer stops, the styler is disposed and the shutdown callback runs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows.Threading;
using AppLog = DynamicIsland.App.Services.Log;
using DynamicIsland.App.Platform;
using DynamicIsland.Core.Settings;

namespace DynamicIsland.App;

/// <summary>
/// Verifikasi gaya taskbar (default, clear, blur, lalu kembali ke default)
/// lewat TaskbarStyler. Sengaja di belakang flag headless, tidak pernah
/// dipanggil untuk siklus hidup normal.
///
/// Setiap state ditahan sekitar 1,5 detik; status efek dan label state
/// ditulis ke log agar mudah dicocokkan dengan tangkapan layar.
/// </summary>
internal sealed class TaskbarCheckRunner
{
    private readonly Action _shutdown;
    private readonly DispatcherTimer _timer;
    /// <summary>
    /// Restarted by each Advance, so the 1.5 s hold is measured from the moment a style was
    /// applied.
    /// </summary>
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private readonly TaskbarStyler _styler = new();
    private readonly Queue<(string Label, TaskbarStyleMode Mode)> _steps = new();
    private string _currentLabel = string.Empty;

    public TaskbarCheckRunner(Action shutdown)
    {
        _shutdown = shutdown;
        _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        _timer.Tick += (_, _) => Pump();

        _steps.Enqueue(("default", TaskbarStyleMode.Default));
        _steps.Enqueue(("clear", TaskbarStyleMode.Clear));
        _steps.Enqueue(("blur", TaskbarStyleMode.Blur));
        // This last state is held and reported ready like the others before Finish runs.
        _steps.Enqueue(("restore", TaskbarStyleMode.Default));
    }

    public void Start()
    {
        AppLog.Info($"[TASKBARCHECK] build={Environment.OSVersion.Version}");
        _timer.Start();
        Advance();
    }

    private void Advance()
    {
        if (_steps.Count == 0)
        {
            Finish();
            return;
        }

        (string label, TaskbarStyleMode mode) = _steps.Dequeue();
        _currentLabel = label;
        _styler.Apply(mode);
        TaskbarEffectStatus status = _styler.Status;
        AppLog.Info($"[TASKBARCHECK] state={label} mode={mode} " +
                    $"active={status.IsActive} " +
                    $"energySaver={status.SuppressedByEnergySaver} " +
                    $"supported={status.PlatformSupported}");
        _clock.Restart();
    }

    private void Pump()
    {
        // Because this check only runs every 250 ms, each state is actually held between about 1.5
        // and 1.75 s.
        if (_clock.Elapsed < TimeSpan.FromMilliseconds(1500))
        {
            return;
        }

        AppLog.Info($"[TASKBARCHECK] state={_currentLabel} ready");
        Advance();
    }

    private void Finish()
    {
        _timer.Stop();
        _styler.Dispose();
        AppLog.Info("[TASKBARCHECK] selesai");
        _shutdown();
    }
}
