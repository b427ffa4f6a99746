namespace DynamicIsland.Core.Settings;

/// <summary>
/// Parameter aksen untuk taskbar (status, flag, dan warna gradien), ditulis sebagai
/// integer supaya nilainya bisa dipagari pengujian.
/// </summary>
public readonly record struct TaskbarAccentSpec(
    int AccentState,
    int AccentFlags,
    int GradientColor)
{
    /// <summary>
    /// All zeros: IsEnabled is false, and this is the result for Default or any other unlisted mode.
    /// </summary>
    public static TaskbarAccentSpec Disabled => new(0, 0, 0);

    /// <summary>
    /// The numbers are passed through unchanged for the platform to interpret. Blur uses a nonzero
    /// gradient, while Clear uses 0.
    /// </summary>
    public static TaskbarAccentSpec For(TaskbarStyleMode mode) => mode switch
    {
        TaskbarStyleMode.Clear => new TaskbarAccentSpec(
            AccentState: 2,
            AccentFlags: 2,
            GradientColor: 0),
        TaskbarStyleMode.Blur => new TaskbarAccentSpec(
            AccentState: 4,
            AccentFlags: 2,
            GradientColor: unchecked((int)0x01000000)),
        _ => Disabled
    };

    /// <summary>AccentState 0 artinya Windows semestinya menggambar seperti semula.</summary>
    public bool IsEnabled => AccentState != 0;
}
