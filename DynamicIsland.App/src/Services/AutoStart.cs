using System.IO;
using DynamicIsland.Core.Settings;
using Microsoft.Win32;

namespace DynamicIsland.App.Services;

/// <summary>
/// Starts the island at logon through one value under HKCU\...\Run. The command format lives in
/// Core's <see cref="AutoStartEntry"/>; this class only reads and writes the registry.
/// </summary>
public static class AutoStart
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";

    /// <summary>
    /// True when the Run value exists, wherever it points.
    /// </summary>
    public static bool IsEnabled() => ReadCommand() is { Length: > 0 };

    /// <summary>
    /// Writes or deletes the Run value; false when Windows refuses (policy, permissions) or the
    /// path cannot be quoted.
    /// </summary>
    public static bool SetEnabled(bool enabled)
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(RunKeyPath, writable: true);
            if (key is null)
            {
                return false;
            }

            if (enabled)
            {
                var command = AutoStartEntry.Quote(ExecutablePath());
                if (command.Length == 0)
                {
                    return false;
                }

                key.SetValue(AutoStartEntry.ValueName, command, RegistryValueKind.String);
            }
            else
            {
                key.DeleteValue(AutoStartEntry.ValueName, throwOnMissingValue: false);
            }

            return IsEnabled() == enabled;
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException or IOException)
        {
            Log.Warn($"Registry auto-start ditolak: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Makes the registry match the wanted state. An enabled entry pointing at another copy of the
    /// app is rewritten to this one. True when the registry matches afterwards.
    /// </summary>
    public static bool Sync(bool wanted)
    {
        if (wanted)
        {
            return PointsToCurrentExecutable() || SetEnabled(true);
        }

        return !IsEnabled() || SetEnabled(false);
    }

    public static bool PointsToCurrentExecutable() =>
        ReadCommand() is { Length: > 0 } command && AutoStartEntry.PointsTo(command, ExecutablePath());

    public static string ExecutablePath() => Environment.ProcessPath ?? string.Empty;

    /// <summary>
    /// A short status for the settings window and the log.
    /// </summary>
    public static string Describe()
    {
        var command = ReadCommand();
        if (command is not { Length: > 0 })
        {
            return "nonaktif";
        }

        return AutoStartEntry.PointsTo(command, ExecutablePath())
            ? "aktif"
            : $"aktif, menunjuk lokasi lain ({command})";
    }

    private static string? ReadCommand()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: false);
            return key?.GetValue(AutoStartEntry.ValueName) as string;
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException or IOException)
        {
            return null;
        }
    }
}
