/*
 * Covers the settings layer: the JSON codec's round trip and per-field fallback, reset rules,
 * server URL and install id validation, and auto-start command parsing. It also covers small pure
 * helpers for density width, the obstruction zone, the taskbar accent and the level slider. Each
 * test feeds literal inputs to static members or to immutable records built with with-expressions,
 * so no test shares state with another.
 */
using DynamicIsland.Core.Settings;

namespace DynamicIsland.Core.Tests;

public sealed class SettingsTests
{
    [Fact]
    public void CodecRoundTripsNormalizedSettingsAsNamedEnums()
    {
        // The accent color is given padded and lower-case and the URL with a trailing slash, so
        // the round trip also proves that normalization happens on the way through.
        var settings = IslandSettings.Default with
        {
            Density = IslandDensity.Aired,
            TaskbarStyle = TaskbarStyleMode.Blur,
            AccentColor = " #b18cff ",
            ChatServerUrl = "https://chat.example.com/api/",
            InstallId = "install-1234",
            ChatAiFullAccess = true,
            ChatAiFullAccessAskLock = false,
        };

        var json = SettingsCodec.Serialize(settings);

        // The output carries a schema version and writes enums by name, and ChatToken does not
        // appear in it.
        Assert.Contains("\"Version\": 1", json);
        Assert.Contains("\"Density\": \"Aired\"", json);
        Assert.DoesNotContain("ChatToken", json);
        Assert.True(SettingsCodec.TryDeserialize(json, out var read, out var error));
        Assert.Null(error);
        // What is read back equals the normalized input, not the raw one: the accent is trimmed
        // and upper-cased, and the URL loses its trailing slash.
        Assert.Equal(settings.Normalized(), read);
        Assert.Equal("#B18CFF", read.AccentColor);
        Assert.Equal("https://chat.example.com/api", read.ChatServerUrl);
    }

    [Fact]
    public void CodecFallsBackPerFieldOnBadValues()
    {
        // Each field here is bad in its own way, so one read proves that a bad value resets only
        // its own field while the rest still load.
        const string json = """
            { "Density": "Nope", "IslandSize": 7, "HomePage": 2, "ClipboardCapacity": 99,
              "AccentColor": "#E9C46A", "ChatServerUrl": "ftp://x", "ObstructionMode": "tuck" }
            """;

        Assert.True(SettingsCodec.TryDeserialize(json, out var read, out _));

        // An unknown enum name and an out-of-range number both fall back to defaults. A valid
        // number (2) and a lower-case name ("tuck") are accepted.
        Assert.Equal(IslandDensity.Comfortable, read.Density);
        Assert.Equal(IslandSizeChoice.Medium, read.IslandSize);
        Assert.Equal(IslandHomePage.Notifications, read.HomePage);
        Assert.Equal(IslandObstructionMode.Tuck, read.ObstructionMode);
        // A capacity of 99 is clamped to the maximum, and a non-HTTP(S) server URL is cleared to
        // empty.
        Assert.Equal(IslandSettings.MaxClipboardCapacity, read.ClipboardCapacity);
        Assert.Equal(IslandSettings.DefaultAccentColor, read.AccentColor);
        Assert.Equal("", read.ChatServerUrl);
    }

    [Theory]
    [InlineData("", "berkas kosong")]
    [InlineData("null", "isi berkas null")]
    [InlineData("{ broken", null)]
    public void CodecRejectsUnreadableFilesWithDefaults(string json, string? expected)
    {
        // A failed read still hands back the defaults and a non-null error. For the malformed JSON
        // case, only the error's presence is checked, not its text.
        Assert.False(SettingsCodec.TryDeserialize(json, out var read, out var error));
        Assert.Equal(IslandSettings.Default, read);
        Assert.NotNull(error);
        if (expected is not null) Assert.Equal(expected, error);
    }

    [Fact]
    public void ResetKeepsInstallIdAndDropsSecrets()
    {
        var settings = IslandSettings.Default with { InstallId = "install-1234", ChatToken = "t", Density = IslandDensity.Aired };
        // A chat token counts as a stored secret.
        Assert.True(settings.HasStoredSecrets);

        // Reset returns the defaults but carries over the install id and drops secrets.
        var reset = settings.ResetToDefaults();

        Assert.Equal("install-1234", reset.InstallId);
        Assert.False(reset.HasStoredSecrets);
        Assert.Equal(IslandDensity.Comfortable, reset.Density);
        // IsDefault ignores accent case, so a lower-case spelling of the default accent still
        // counts as default.
        Assert.True((IslandSettings.Default with { AccentColor = "#e9c46a" }).IsDefault);
    }

    [Theory]
    [InlineData("", true)]
    [InlineData("https://chat.example.com", true)]
    [InlineData("http://localhost:5000", true)]
    [InlineData("http://chat.example.com", false)]
    [InlineData("ws://localhost", false)]
    public void OnlyHttpsOrLoopbackServersAreSecure(string url, bool secure)
    {
        // Empty counts as secure, as do HTTPS and plain HTTP to localhost. HTTP to another host
        // and a ws scheme do not.
        Assert.Equal(secure, IslandSettings.IsSecureServerUrl(url));
    }

    [Fact]
    public void InstallIdentityAcceptsOnlyPlainIds()
    {
        Assert.True(InstallIdentity.IsValid(InstallIdentity.Create()));
        // Surrounding whitespace is trimmed, while a five-character id and an id with inner spaces
        // both normalize to empty.
        Assert.Equal("abc-12345", InstallIdentity.Normalize("  abc-12345 "));
        Assert.Equal("", InstallIdentity.Normalize("short"));
        Assert.Equal("", InstallIdentity.Normalize("has space inside"));
    }

    [Fact]
    public void AutoStartCommandPointsBackToExecutable()
    {
        // Quote trims the path and wraps it so the space in the folder name survives, and the flag
        // is appended outside the quotes.
        var command = AutoStartEntry.Quote(@" C:\Apps\Island App\island.exe ") + " --tray";

        // Path comparison ignores case.
        Assert.True(AutoStartEntry.PointsTo(command, @"c:\apps\island app\ISLAND.exe"));
        // Without quotes, the executable is the text before the first space.
        Assert.True(AutoStartEntry.TryExtractExecutable(@"C:\island.exe --tray", out var bare));
        Assert.Equal(@"C:\island.exe", bare);
        // A path containing a quote mark cannot be quoted and gives empty, and an empty quoted
        // path is rejected.
        Assert.Equal("", AutoStartEntry.Quote("bad\"path"));
        Assert.False(AutoStartEntry.TryExtractExecutable("\"\" --tray", out _));
    }

    [Fact]
    public void DensityScalesWidthWithFloor()
    {
        // Aired scales width by 1.07, so 300 becomes 321. Compact at 120 falls below the floor and
        // returns MinWidth, and NaN yields 0.
        Assert.Equal(321.0, DensitySpec.For(IslandDensity.Aired).Width(300));
        Assert.Equal(DensitySpec.MinWidth, DensitySpec.For(IslandDensity.Compact).Width(120));
        Assert.Equal(0, DensitySpec.For(IslandDensity.Comfortable).Width(double.NaN));
    }

    [Fact]
    public void ObstructionZoneIsCenteredOnIsland()
    {
        // Island 100..300 -> zone 500 wide from -50 to 450, 34 px tall.
        Assert.True(ObstructionZone.IsCursorInZone(-50, 10, 0, 100, 200, 34));
        Assert.True(ObstructionZone.IsCursorInZone(450, 34, 0, 100, 200, 34));
        Assert.False(ObstructionZone.IsCursorInZone(-51, 10, 0, 100, 200, 34));
        Assert.False(ObstructionZone.IsCursorInZone(200, 35, 0, 100, 200, 34));
        Assert.False(ObstructionZone.IsCursorInZone(double.NaN, 10, 0, 100, 200, 34));
        // Zone sizes above 120 are capped at 120.
        Assert.Equal(120, ObstructionZone.ClampZoneDip(500));
    }

    [Fact]
    public void ObstructionModesDecideClicksAndHover()
    {
        // Click-through passes clicks only while the third flag is false, and Off does not pass
        // them.
        Assert.True(ObstructionZone.ShouldPassClicks(IslandObstructionMode.ClickThrough, true, false));
        Assert.False(ObstructionZone.ShouldPassClicks(IslandObstructionMode.ClickThrough, true, true));
        Assert.False(ObstructionZone.ShouldPassClicks(IslandObstructionMode.Off, true, false));
        // Click-through blocks hover-to-open, which Off allows.
        Assert.False(ObstructionZone.AllowsHoverOpen(IslandObstructionMode.ClickThrough, true));
        Assert.True(ObstructionZone.AllowsHoverOpen(IslandObstructionMode.Off, true));
        Assert.True(ObstructionZone.IsTuck(IslandObstructionMode.Tuck));
    }

    [Fact]
    public void TaskbarAccentAndStatusFollowMode()
    {
        // Each style maps to a fixed accent tuple: Blur adds a non-zero color value, and Default
        // is disabled.
        Assert.Equal(new TaskbarAccentSpec(4, 2, 0x01000000), TaskbarAccentSpec.For(TaskbarStyleMode.Blur));
        Assert.Equal(new TaskbarAccentSpec(2, 2, 0), TaskbarAccentSpec.For(TaskbarStyleMode.Clear));
        Assert.False(TaskbarAccentSpec.For(TaskbarStyleMode.Default).IsEnabled);

        // Different combinations of the three flags select different status messages, which are
        // checked only by their opening words.
        Assert.StartsWith("Hanya tersedia", new TaskbarEffectStatus(TaskbarStyleMode.Blur, true, false, false).Describe());
        Assert.StartsWith("Efek ditahan", new TaskbarEffectStatus(TaskbarStyleMode.Blur, true, true, true).Describe());
        Assert.StartsWith("Windows menolak", new TaskbarEffectStatus(TaskbarStyleMode.Clear, false, false, true).Describe());
    }

    [Fact]
    public void LevelSliderMapsPositionAndSteps()
    {
        // 110 in a 200-wide track with 20 of padding lands at 56. A position past the end clamps
        // to 100, and a track no wider than its padding yields 0.
        Assert.Equal(56, LevelSliderMath.PercentFromPosition(110, 200, 20));
        Assert.Equal(100, LevelSliderMath.PercentFromPosition(500, 200, 20));
        Assert.Equal(0, LevelSliderMath.PercentFromPosition(50, 20, 20));
        // Stepping clamps to 0..100, even with int.MinValue as the step.
        Assert.Equal(100, LevelSliderMath.Step(99, LevelSliderMath.WheelStep));
        Assert.Equal(0, LevelSliderMath.Step(1, int.MinValue));
        Assert.Equal(0.42, LevelSliderMath.FractionFor(42));
        // Labels clamp values above 100, show Mute when muted, and show a dash when the third flag
        // is false.
        Assert.Equal("100%", LevelSliderMath.Label(150, false, true));
        Assert.Equal("Mute", LevelSliderMath.Label(40, true, true));
        Assert.Equal("—", LevelSliderMath.Label(40, true, false));
    }
}
