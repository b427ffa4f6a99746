using System.IO;
using DynamicIsland.Core.ChatAi;

namespace DynamicIsland.App.Services;

/// <summary>
/// Keeps the agent permissions the user granted with "always allow" across restarts, so the
/// consent dialog is not asked again for the same scope. The session-wide full access flag is
/// deliberately kept in memory only.
/// </summary>
public static class AgentPermissionStore
{
    private static readonly object Gate = new();
    private static AgentPermissionSet? _cache;

    /// <summary>Location of the permission file.</summary>
    public static string Path =>
        System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "DynamicIsland", "agent-permissions.json");

    /// <summary>Full access for this run only; never saved.</summary>
    public static bool SessionFullAccess { get; set; }

    /// <summary>The stored permissions, read from the file on first use.</summary>
    public static AgentPermissionSet Load()
    {
        lock (Gate)
        {
            return _cache ??= ReadFile();
        }
    }

    /// <summary>Drops the in-memory copy so the next access reads the file again.</summary>
    public static void ResetCache()
    {
        lock (Gate)
        {
            _cache = null;
        }
    }

    public static bool Allows(AgentAction action) => Load().Allows(action);

    /// <summary>Grants the action's scope and saves at once; null when the action has no scope.</summary>
    public static string? Grant(AgentAction action)
    {
        lock (Gate)
        {
            var set = Load();
            var scope = set.Grant(action);
            if (scope is not null)
            {
                Save(set);
            }
            return scope;
        }
    }

    public static bool Revoke(string scope)
    {
        lock (Gate)
        {
            var set = Load();
            var removed = set.Revoke(scope);
            if (removed)
            {
                Save(set);
            }
            return removed;
        }
    }

    public static void Clear()
    {
        lock (Gate)
        {
            var set = Load();
            set.Clear();
            Save(set);
        }
    }

    private static AgentPermissionSet ReadFile()
    {
        try
        {
            var file = Path;
            if (File.Exists(file) && AgentPermissionFile.TryRead(File.ReadAllText(file), out var stored))
            {
                return AgentPermissionSet.From(stored.Permissions);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Warn($"Izin agen tidak terbaca: {ex.Message}");
        }
        return AgentPermissionSet.Empty;
    }

    private static void Save(AgentPermissionSet set)
    {
        try
        {
            var file = Path;
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(file)!);
            File.WriteAllText(file, new AgentPermissionFile(AgentPermissionFile.CurrentVersion, set.All).Write());
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Warn($"Izin agen tidak bisa disimpan: {ex.Message}");
        }
    }
}
