using DynamicIsland.App.Interop;

namespace DynamicIsland.App.Services;

/// <summary>
/// Keeps one island per user session: the first launch holds a named mutex, and a later launch
/// asks the running island to show itself and exits.
/// </summary>
public static class SingleInstance
{
    /// <summary>
    /// The registered window message OverlayWindow listens for (it raises ActivationRequested).
    /// </summary>
    internal const string ShowIslandMessage = "LOKA.ShowIsland";

    private static Mutex? _mutex;

    /// <summary>
    /// True when this process now owns the lock. A mutex left by a crashed instance counts as
    /// acquired.
    /// </summary>
    public static bool TryAcquire()
    {
        if (_mutex is not null)
        {
            return true;
        }

        // "Local\" scopes the name to the session, and the user name keeps two users apart.
        var name = @"Local\DynamicIsland.SingleInstance." + Environment.UserName;
        var mutex = new Mutex(initiallyOwned: false, name);
        try
        {
            if (!mutex.WaitOne(0))
            {
                mutex.Dispose();
                return false;
            }
        }
        catch (AbandonedMutexException)
        {
            // The previous owner ended without releasing; the wait still gave this process the lock.
        }

        _mutex = mutex;
        return true;
    }

    public static void ActivateExisting()
    {
        var message = NativeMethods.RegisterWindowMessage(ShowIslandMessage);
        if (message == 0)
        {
            Log.Warn("Pesan aktivasi tidak bisa didaftarkan");
            return;
        }

        if (!NativeMethods.PostMessage(NativeMethods.HWND_BROADCAST, message, nint.Zero, nint.Zero))
        {
            Log.Warn("Instance yang berjalan tidak bisa dibangunkan");
        }
    }

    public static void Release()
    {
        if (_mutex is null)
        {
            return;
        }

        try
        {
            _mutex.ReleaseMutex();
        }
        catch (ApplicationException)
        {
            // Not owned by this thread any more; disposing still closes the handle.
        }

        _mutex.Dispose();
        _mutex = null;
    }
}
