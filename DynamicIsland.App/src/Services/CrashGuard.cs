using System.Windows;

namespace DynamicIsland.App.Services;

/// <summary>
/// Sends every unhandled exception (UI thread, other threads, unobserved tasks) to the log, so a
/// crash leaves a trace in the log folder instead of vanishing.
/// </summary>
public static class CrashGuard
{
    private static bool _installed;

    public static void Install(Application app)
    {
        if (_installed)
        {
            return;
        }

        _installed = true;
        app.DispatcherUnhandledException += (_, e) =>
            Log.Error("Exception tak tertangani di UI thread", e.Exception);
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            if (e.ExceptionObject is Exception ex)
            {
                Log.Error($"Exception tak tertangani (terminating={e.IsTerminating})", ex);
            }
            else
            {
                Log.Error($"Exception tak tertangani: {e.ExceptionObject}");
            }

            // The process is about to end, so the file is closed while it still can be.
            if (e.IsTerminating)
            {
                Log.Shutdown();
            }
        };
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            Log.Error("Task gagal tanpa ditunggu", e.Exception);
            e.SetObserved();
        };
    }
}
