/*
 * Centers the island inside its window and the window on a screen, falling back to fixed values
 * when a width is NaN, infinite or not positive.
 */
namespace DynamicIsland.Core.Animation;

public static class PillPlacement
{
    public static double Left(double windowWidth, double islandWidth)
    {
        if (!IsUsable(windowWidth) || !IsUsable(islandWidth))
        {
            return 0;
        }

        // An island wider than the window is pinned at 0 instead of getting a negative left.
        return Math.Max(0, (windowWidth - islandWidth) / 2);
    }

    public static bool IsCentered(double pillCenterX, double windowCenterX, double tolerance = 1)
    {
        // A center at 0 or below counts as unusable, so the result is false there even when both
        // centers match.
        if (!IsUsable(pillCenterX) || !IsUsable(windowCenterX) || !IsUsable(tolerance))
        {
            return false;
        }

        return Math.Abs(pillCenterX - windowCenterX) <= tolerance;
    }

    public static double CenteredWindowLeft(double screenLeft, double screenWidth, double windowWidth)
    {
        if (double.IsNaN(screenWidth) || double.IsInfinity(screenWidth) || screenWidth <= 0)
        {
            return 0;
        }

        if (double.IsNaN(windowWidth) || double.IsInfinity(windowWidth) || windowWidth <= 0)
        {
            return screenLeft;
        }

        // Not clamped, so a window wider than the screen starts left of screenLeft; screenLeft 0,
        // screen 1920 and window 600 give 660.
        return screenLeft + (screenWidth - windowWidth) / 2;
    }

    private static bool IsUsable(double value) => !double.IsNaN(value) && !double.IsInfinity(value) && value > 0;
}
