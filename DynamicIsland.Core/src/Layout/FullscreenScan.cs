/*
 * The three possible results of a fullscreen check: ignore, fullscreen or covered.
 */
namespace DynamicIsland.Core.Layout;

public enum FullscreenScan
{
    Ignore,

    Fullscreen,

    Covered,
}
