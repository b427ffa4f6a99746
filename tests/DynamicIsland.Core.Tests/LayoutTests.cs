/*
 * Checks the fullscreen detection rules and the layout audit rules as pure functions. Game builds
 * the facts of an ordinary visible, bordered window of another process that covers its monitor,
 * and each test changes one fact to show how Evaluate classifies it as Fullscreen, Covered or
 * Ignore. The audit checks cover text clipping, bounds overflow and minimum spacing.
 */
using DynamicIsland.Core.Layout;

namespace DynamicIsland.Core.Tests;

public sealed class LayoutTests
{
    /// <summary>
    /// Defaults describe a plain covering window without a caption bar; callers flip the caption or
    /// coverage, or change fields with a with expression.
    /// </summary>
    private static FullscreenWindowFacts Game(bool caption = false, bool coversMonitor = true) => new(
        IsOwnProcess: false, IsShellSurface: false, IsVisible: true, IsMinimized: false, IsCloaked: false,
        HasToolWindowStyle: false, HasAppWindowStyle: false, HasCaptionBar: caption, HasBorder: true,
        CoversMonitor: coversMonitor);

    [Fact]
    public void CoveringWindowIsFullscreenWithoutCaptionOrWhenForgiven()
    {
        // A window past the edges covers the area; 10 px short on the right is beyond the 2 px tolerance.
        Assert.True(FullscreenRules.CoversArea(-1, 0, 1921, 1080, 0, 0, 1920, 1080, 2));
        Assert.False(FullscreenRules.CoversArea(0, 0, 1910, 1080, 0, 0, 1920, 1080, 2));

        // A caption bar downgrades a covering window to Covered unless the notification state
        // forgives it, and a window that does not cover the monitor stays Covered even when
        // forgiven.
        Assert.Equal(FullscreenScan.Fullscreen, FullscreenRules.Evaluate(Game(), notificationForgiven: false));
        Assert.Equal(FullscreenScan.Covered, FullscreenRules.Evaluate(Game(caption: true), notificationForgiven: false));
        Assert.Equal(FullscreenScan.Fullscreen, FullscreenRules.Evaluate(Game(caption: true), notificationForgiven: true));
        Assert.Equal(FullscreenScan.Covered, FullscreenRules.Evaluate(Game(coversMonitor: false), notificationForgiven: true));
    }

    [Fact]
    public void WindowsThatNeverCountAreIgnored()
    {
        // Own-process, shell, minimized, cloaked and tool windows are ignored, but the app-window
        // style overrides the tool-window style.
        Assert.Equal(FullscreenScan.Ignore, FullscreenRules.Evaluate(Game() with { IsOwnProcess = true }, false));
        Assert.Equal(FullscreenScan.Ignore, FullscreenRules.Evaluate(Game() with { IsShellSurface = true }, false));
        Assert.Equal(FullscreenScan.Ignore, FullscreenRules.Evaluate(Game() with { IsMinimized = true }, false));
        Assert.Equal(FullscreenScan.Ignore, FullscreenRules.Evaluate(Game() with { IsCloaked = true }, false));
        Assert.Equal(FullscreenScan.Ignore, FullscreenRules.Evaluate(Game() with { HasToolWindowStyle = true }, false));
        Assert.Equal(FullscreenScan.Fullscreen,
            FullscreenRules.Evaluate(Game() with { HasToolWindowStyle = true, HasAppWindowStyle = true }, false));
    }

    [Fact]
    public void NotificationStatesForFullscreenApps()
    {
        Assert.True(FullscreenRules.NotificationStateMeansFullscreen(2));
        Assert.True(FullscreenRules.NotificationStateMeansFullscreen(3));
        Assert.True(FullscreenRules.NotificationStateMeansFullscreen(4));
        // QUNS_ACCEPTS_NOTIFICATIONS.
        Assert.False(FullscreenRules.NotificationStateMeansFullscreen(5));
    }

    [Fact]
    public void AuditRulesMatchTheSelfTest()
    {
        const string text = "TeksPanjangYangPastiMelebihiLebarYangTersediaTanpaElipsis";
        // With the same third argument the text clips at 40 but not at 400, and with trimming on
        // it never counts as clipped.
        Assert.True(LayoutRules.IsTextClipped(text, 40, 321, trimming: false));
        Assert.False(LayoutRules.IsTextClipped(text, 400, 321, trimming: false));
        Assert.False(LayoutRules.IsTextClipped(text, 40, 321, trimming: true));

        // At x = 10 a width of 120 runs past 100, while 90 ends exactly at 100; a negative left
        // edge overflows too.
        Assert.True(LayoutRules.OverflowsBounds(10, 5, 120, 30, 100, 40));
        Assert.False(LayoutRules.OverflowsBounds(10, 5, 90, 30, 100, 40));
        Assert.True(LayoutRules.OverflowsBounds(-4, 0, 20, 20, 100, 40));

        // 100 and 104 are 4 apart, under the gap of 8; 20 apart is far enough.
        Assert.True(LayoutRules.IsTooClose(100, 104, 8));
        Assert.False(LayoutRules.IsTooClose(100, 120, 8));
    }
}
