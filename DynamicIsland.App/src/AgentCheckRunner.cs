using System.Windows.Threading;
// Uji agen satu putaran lewat CLI: jalan dengan argumen --agentcheck (permintaan dari variabel lingkungan).
// Agen sungguhan dijalankan, hasil dicatat ke log, lalu keluar.
namespace DynamicIsland.App;

using DynamicIsland.App.Services;
using DynamicIsland.App.Views;
using DynamicIsland.Core.ChatAi;

/// <summary>
/// Runs the real agent once on one request, polls until it stops or the wait runs out, logs PASS or
/// FAIL, then calls the shutdown action.
/// </summary>
internal sealed class AgentCheckRunner
{
    private readonly AgentRunner _runner;
    private readonly OverlayWindow _overlay;
    private readonly Action _shutdown;
    private readonly DispatcherTimer _wait;
    private readonly string _request;
    private int _ticks;

    public AgentCheckRunner(AgentRunner runner, OverlayWindow overlay, Action shutdown, string request)
    {
        _runner = runner;
        _overlay = overlay;
        _shutdown = shutdown;
        _request = request;
        // Ticks every 500 ms on the UI dispatcher, so with the 180-tick limit in Poll the wait is
        // about 90 seconds.
        _wait = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(500) };
        _wait.Tick += (_, _) => Poll();
    }

    public void Start()
    {
        // Hover and gaze are turned off so the overlay does not react to the pointer while the
        // check runs.
        _overlay.HoverEnabled = false;
        _overlay.GazeTrackingEnabled = false;
        Console.WriteLine("[AGENT] mulai: " + _request);
        Log.Info("[AGENT] mulai: " + _request);
        // Not awaited: completion is read from IsRunning by the timer, not from this task.
        _ = _runner.RunAsync(_request);
        _wait.Start();
    }

    private void Poll()
    {
        _ticks++;
        var done = !_runner.IsRunning;
        // After 180 ticks of 500 ms (about 90 s) the check ends even if the agent is still
        // running.
        var timedOut = _ticks > 180;
        if (!done && !timedOut) return;
        _wait.Stop();

        var session = _runner.Session;
        var reply = session.Draft.ToString();
        var steps = string.Join(" | ", session.Steps.Select(step => $"{step.State}:{step.Text.TrimEnd('…', '.')}"));
        var err = session.Error.Length > 0 ? $" error=\"{session.Error}\"" : string.Empty;
        var detail = $"phase={session.Phase} steps=[{steps}] reply=\"{(reply.Length > 160 ? reply[..160] : reply)}\"{err}" +
                     (timedOut ? " (WAKTU HABIS)" : string.Empty);
        // A timeout always fails; otherwise it passes only when the phase is back at Ready and the
        // reply is not empty.
        var pass = done && session.Phase == AgentPhase.Ready && reply.Length > 0;
        Log.Info("[AGENT] " + (pass ? "PASS" : "FAIL") + " " + detail);
        Console.WriteLine("[AGENT] " + (pass ? "PASS" : "FAIL") + " " + detail);
        Console.WriteLine("[AGENT] selesai");
        _shutdown();
    }
}
