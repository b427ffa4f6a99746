namespace DynamicIsland.Core.Settings;

/// <summary>
/// Hasil nyata pemasangan efek ke taskbar, supaya Settings tidak menjanjikan apa pun
/// yang tidak Windows izinkan.
/// </summary>
public readonly record struct TaskbarEffectStatus(
    TaskbarStyleMode Mode,
    bool IsActive,
    bool SuppressedByEnergySaver,
    bool PlatformSupported)
{
    /// <summary>
    /// The checks run in priority order. Platform support is checked first, then Default mode, then
    /// energy saver, and only after that does IsActive decide the text.
    /// </summary>
    public string Describe()
    {
        if (!PlatformSupported)
        {
            return "Hanya tersedia di Windows 11.";
        }
        if (Mode == TaskbarStyleMode.Default)
        {
            return "Taskbar memakai tampilan bawaan Windows.";
        }
        // Energy saver takes precedence over IsActive, so a suppressed effect is never reported as
        // refused.
        if (SuppressedByEnergySaver)
        {
            return "Efek ditahan battery saver. Colokkan charger atau matikan hemat daya untuk melihatnya.";
        }

        return IsActive
            ? "Efek aktif. Digambar oleh Windows, bukan oleh LOKA."
            : "Windows menolak efek pada sesi ini. Taskbar dibiarkan bawaan.";
    }
}
