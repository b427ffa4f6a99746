/*
 * Checks settings persistence against a real file in a per-instance temp folder, which Dispose
 * deletes recursively. A missing file loads as first run, a saved value loads back, and unreadable
 * JSON yields the default values without counting as first run.
 */
using DynamicIsland.Core.Settings;

namespace DynamicIsland.Core.Tests;

public sealed class AppSettingsTests : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "di-settings-" + Guid.NewGuid().ToString("N"));

    private string File => Path.Combine(_dir, "settings.json");

    public void Dispose()
    {
        if (Directory.Exists(_dir))
        {
            Directory.Delete(_dir, recursive: true);
        }
    }

    [Fact]
    public void FirstRunSavesAndLoadsBack()
    {
        var settings = AppSettings.Load(File);
        Assert.True(settings.IsFirstRun);

        // The record copy changes only ChatServerUrl, and Save writes to the path passed to Load,
        // so the second Load reads it back.
        settings.With(settings.Values with { ChatServerUrl = "https://chat.example" }).Save();
        var loaded = AppSettings.Load(File);

        Assert.False(loaded.IsFirstRun);
        Assert.Equal("https://chat.example", loaded.Values.ChatServerUrl);
    }

    [Fact]
    public void BrokenFileLoadsDefaults()
    {
        Directory.CreateDirectory(_dir);
        // Invalid JSON in an existing file is not first run, yet every value equals the defaults.
        System.IO.File.WriteAllText(File, "{ not json");

        var loaded = AppSettings.Load(File);

        Assert.False(loaded.IsFirstRun);
        Assert.Equal(IslandSettings.Default, loaded.Values);
    }
}
