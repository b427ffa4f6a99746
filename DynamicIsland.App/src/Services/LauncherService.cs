using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using DynamicIsland.Core.Launcher;

namespace DynamicIsland.App.Services;

/// <summary>
/// Finds the apps on the Start Menu for the launcher panel and the agent's open_app action, and
/// opens them through the shell. The scan runs in the background, because walking the Start Menu
/// can take a moment on a full machine.
/// </summary>
public sealed class LauncherService : IDisposable
{
    private static readonly string[] Extensions = { ".lnk", ".url", ".appref-ms" };

    private readonly object _gate = new();
    private CancellationTokenSource? _scan;
    private volatile LauncherCatalog _catalog = new(Array.Empty<LauncherEntry>());
    private bool _disposed;

    /// <summary>The latest finished scan; empty until the first scan ends.</summary>
    public LauncherCatalog Catalog => _catalog;

    public bool IsScanning
    {
        get { lock (_gate) return _scan is not null; }
    }

    /// <summary>Raised after a scan replaced the catalog; fires off the UI thread.</summary>
    public event EventHandler? CatalogChanged;

    /// <summary>Starts a background scan unless one is already running.</summary>
    public void Refresh()
    {
        CancellationTokenSource scan;
        lock (_gate)
        {
            if (_disposed || _scan is not null)
            {
                return;
            }
            scan = _scan = new CancellationTokenSource();
        }

        _ = Task.Run(() =>
        {
            try
            {
                var entries = Scan(scan.Token);
                if (scan.IsCancellationRequested)
                {
                    return;
                }
                _catalog = new LauncherCatalog(entries);
                Log.Info($"Launcher: {entries.Count} aplikasi ditemukan");
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or OperationCanceledException)
            {
                Log.Warn($"Pemindaian Start Menu gagal: {ex.Message}");
            }
            finally
            {
                lock (_gate)
                {
                    if (ReferenceEquals(_scan, scan))
                    {
                        _scan = null;
                    }
                }
                scan.Dispose();
            }
            CatalogChanged?.Invoke(this, EventArgs.Empty);
        });
    }

    /// <summary>Opens the entry through the shell; false when Windows refused.</summary>
    public bool Launch(LauncherEntry entry)
    {
        try
        {
            Process.Start(new ProcessStartInfo(entry.Target) { UseShellExecute = true });
            Log.Info($"Launcher membuka {entry.CleanName}");
            return true;
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or FileNotFoundException)
        {
            Log.Warn($"Launcher gagal membuka {entry.CleanName}: {ex.Message}");
            return false;
        }
    }

    private static List<LauncherEntry> Scan(CancellationToken cancellationToken)
    {
        // The user's own Start Menu comes first, so its shortcut wins over a same-named shared one.
        var roots = new[]
        {
            (Folder: Environment.GetFolderPath(Environment.SpecialFolder.Programs), Source: "Start Menu"),
            (Folder: Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms), Source: "Start Menu (semua pengguna)"),
        };
        var options = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true };
        var byName = new Dictionary<string, LauncherEntry>(StringComparer.OrdinalIgnoreCase);
        foreach (var (folder, source) in roots)
        {
            if (folder.Length == 0 || !Directory.Exists(folder))
            {
                continue;
            }

            foreach (var file in Directory.EnumerateFiles(folder, "*", options))
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (!Extensions.Contains(Path.GetExtension(file), StringComparer.OrdinalIgnoreCase))
                {
                    continue;
                }

                var name = Path.GetFileNameWithoutExtension(file).Trim();
                if (name.Length == 0 || byName.ContainsKey(name))
                {
                    continue;
                }

                // The folder path ("Accessories", "Visual Studio 2022") is searchable too.
                var group = Path.GetDirectoryName(Path.GetRelativePath(folder, file)) ?? string.Empty;
                var searchText = (name + " " + group.Replace(Path.DirectorySeparatorChar, ' ')).Trim().ToLowerInvariant();
                byName[name] = new LauncherEntry(name, file, source, searchText);
            }
        }

        return byName.Values.OrderBy(entry => entry.CleanName, StringComparer.OrdinalIgnoreCase).ToList();
    }

    public void Dispose()
    {
        lock (_gate)
        {
            _disposed = true;
            _scan?.Cancel();
        }
        CatalogChanged = null;
    }
}
